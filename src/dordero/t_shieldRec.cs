/*
 * Defines a fixed binary record layout that can be marshalled byte for byte between managed and
 * unmanaged memory.
 */
using System;
using System.Text;
using System.Runtime.InteropServices;

namespace dordero
{
  /// <summary>
  /// Pack = 1 removes alignment padding, so the marshalled size is 6+1+8+4+4+1+1+2+64 = 91 bytes.
  /// </summary>
  [StructLayout(LayoutKind.Sequential, Pack = 1)]
  public struct t_shieldRec
  {
    /// <summary>
    /// ByValArray stores the array inline in the record, with SizeConst elements.
    /// </summary>
    [MarshalAs(UnmanagedType.ByValArray, SizeConst = 6)]
    public byte[] Head;
    public byte Version;
    public double Date;
    public uint Model;
    public uint SerialNumber;
    public byte ModulesCount;
    public byte Encoding;
    public ushort VarSize;
    [MarshalAs(UnmanagedType.ByValArray, SizeConst = 64)]
    public byte[] Sign;
  }
}
