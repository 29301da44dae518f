using System;
using System.Runtime.InteropServices;

namespace dordero
{
  /// <summary>
  /// One protected module: Pack = 1 gives 1+255+8+32 = 296 bytes, with the date and code at
  /// offset 256, where Bin.DataToStruct puts them.
  /// </summary>
  [StructLayout(LayoutKind.Sequential, Pack = 1)]
  public struct t_shieldModule
  {
    public byte NameLen;
    [MarshalAs(UnmanagedType.ByValArray, SizeConst = 255)]
    public byte[] Name;
    /// <summary>
    /// OLE Automation date the module expires; 0 for none.
    /// </summary>
    public double Date;
    [MarshalAs(UnmanagedType.ByValArray, SizeConst = 32)]
    public byte[] SwCode;
  }
}
