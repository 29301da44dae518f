using System;

namespace dordero
{
  static class Crypt
  {
    /// <summary>
    /// Checks the protection record's 64-byte signature with the vendor's public key. That key
    /// is not in these sources, so no signature verifies.
    /// </summary>
    public static bool ShieldVerify(byte[] data, int dataLen, byte[] sign, int signLen)
    {
      nb2log.Log.Put("ShieldVerify: no vendor key, {0} bytes not verified", dataLen);
      return false;
    }
  }
}
