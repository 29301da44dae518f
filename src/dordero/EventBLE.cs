using System;
using System.Threading;

namespace dordero
{
  /// <summary>
  /// A reply slot: signalled when the reply arrives, with its object and result.
  /// </summary>
  struct EventBLE
  {
    public ManualResetEvent ev;
    public object obj;
    public elririo.BleResult result;
  }

  /// <summary>
  /// A device that a scan found.
  /// </summary>
  class DeviceInfo
  {
    public string Name;
    public string Model;
    public ulong Address;
  }
}
