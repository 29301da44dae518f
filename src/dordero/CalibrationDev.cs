using System;
using System.Runtime.InteropServices;

namespace dordero
{
  /// <summary>
  /// Calibration as the 16-channel device keeps it: values as 3 big-endian bytes a channel,
  /// offsets scaled down (/4 at 150 mV, /2 at 300 mV), impedances in units of 100 ohms.
  /// </summary>
  [StructLayout(LayoutKind.Sequential, Pack = 1)]
  public unsafe struct CalibrationDev
  {
    [StructLayout(LayoutKind.Sequential, Pack = 1)]
    public struct RangeData
    {
      public fixed byte Data[16 * 3];
      public fixed short Offset[16];
    }

    [StructLayout(LayoutKind.Sequential, Pack = 1)]
    public struct ImpedanceData
    {
      public fixed byte Value[16];
    }

    public t_nb2Date Date;
    public float Voltage;
    public byte Impedance;
    public RangeData Range150mV;
    public RangeData Range300mV;
    public ImpedanceData ImpDev;
  }

  /// <summary>
  /// The same for the 21-channel device, which keeps it in memory from page 1 (240 bytes).
  /// </summary>
  [StructLayout(LayoutKind.Sequential, Pack = 1)]
  public unsafe struct CalibrationDev21
  {
    [StructLayout(LayoutKind.Sequential, Pack = 1)]
    public struct RangeData
    {
      public fixed byte Data[21 * 3];
      public fixed short Offset[21];
    }

    [StructLayout(LayoutKind.Sequential, Pack = 1)]
    public struct ImpedanceData
    {
      public fixed byte Value[21];
    }

    public t_nb2Date Date;
    public float Voltage;
    public byte Impedance;
    public RangeData Range150mV;
    public RangeData Range300mV;
    public ImpedanceData ImpDev;
  }
}
