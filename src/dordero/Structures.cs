using System;
using System.Runtime.InteropServices;

namespace dordero
{
  [StructLayout(LayoutKind.Sequential, Pack = 1)]
  public struct t_nb2Date
  {
    public ushort Year;
    public byte Month;
    public byte Day;
  }

  [StructLayout(LayoutKind.Sequential, Pack = 1)]
  public struct t_nb2Version
  {
    public ulong Dll;
    public ulong Firmware;
  }

  [StructLayout(LayoutKind.Sequential, Pack = 1)]
  public struct t_nb2DataStatus
  {
    /// <summary>
    /// Samples per second.
    /// </summary>
    public float Rate;
    /// <summary>
    /// kB per second.
    /// </summary>
    public float Speed;
    /// <summary>
    /// Bytes received against the bytes of uncompressed samples, in percent.
    /// </summary>
    public float Ratio;
    /// <summary>
    /// Share of the link's capacity, in percent.
    /// </summary>
    public float Utilization;
  }

  [StructLayout(LayoutKind.Sequential, Pack = 1)]
  public struct t_nb2AcquisitionStatus
  {
    public uint RecordingErrors;
  }

  [StructLayout(LayoutKind.Sequential, Pack = 1)]
  public struct t_nb2BatteryProperties
  {
    /// <summary>
    /// Charge in percent.
    /// </summary>
    public byte Level;
    /// <summary>
    /// Millivolts.
    /// </summary>
    public ushort Voltage;
  }

  [StructLayout(LayoutKind.Sequential, Pack = 1)]
  public struct t_nb2BatteryInformation
  {
    /// <summary>
    /// Minutes left.
    /// </summary>
    public ushort Time;
    /// <summary>
    /// Percent.
    /// </summary>
    public byte State;
  }

  [StructLayout(LayoutKind.Sequential, Pack = 1)]
  public struct t_nb2Information
  {
    public uint Model;
    public uint SerialNumber;
    public t_nb2Date ProductionDate;
  }

  [StructLayout(LayoutKind.Sequential, Pack = 1)]
  public struct t_nb2MemoryCardInformation
  {
    /// <summary>
    /// kB.
    /// </summary>
    public uint Capacity;
    /// <summary>
    /// kB.
    /// </summary>
    public uint Available;
  }

  [StructLayout(LayoutKind.Sequential, Pack = 1)]
  public struct t_nb2Possibility
  {
    public uint ChannelsCount;
    public uint UserMemorySize;
  }

  [StructLayout(LayoutKind.Sequential, Pack = 1)]
  public struct t_nb2Property
  {
    /// <summary>
    /// Hz.
    /// </summary>
    public float Rate;
    /// <summary>
    /// Volts.
    /// </summary>
    public float Range;
    /// <summary>
    /// Volts a bit.
    /// </summary>
    public float Resolution;
  }

  [StructLayout(LayoutKind.Sequential, Pack = 1)]
  public struct t_nb2Mode
  {
    public byte Mode;
  }

  [StructLayout(LayoutKind.Sequential, Pack = 1)]
  public struct t_nb2DataSettings
  {
    public byte DataRate;
    public byte InputRange;
    public uint EnabledChannels;
  }

  [StructLayout(LayoutKind.Sequential, Pack = 1)]
  public struct t_nb2EventSettings
  {
    public byte EnabledEvents;
    public byte ActivityThreshold;
  }

  [StructLayout(LayoutKind.Sequential, Pack = 1)]
  public struct t_nb2Adjustment
  {
    public byte Boost;
    public byte Dithering;
  }

  [StructLayout(LayoutKind.Sequential, Pack = 1)]
  public struct t_nb2AdcRef
  {
    public byte Ref;
  }

  [StructLayout(LayoutKind.Sequential, Pack = 1)]
  public struct t_nb2Record
  {
    /// <summary>
    /// Start, seconds since 1970.
    /// </summary>
    public uint Time;
    /// <summary>
    /// Seconds.
    /// </summary>
    public uint Duration;
  }

  /// <summary>
  /// Unmanaged, so that nb2GetEvent can copy records by sizeof.
  /// </summary>
  [StructLayout(LayoutKind.Sequential, Pack = 1)]
  public struct t_nb2Event
  {
    [StructLayout(LayoutKind.Sequential, Pack = 1)]
    public struct Axes
    {
      public float X;
      public float Y;
      public float Z;
    }

    public byte Type;
    public byte Value;
    public ushort Number;
    public uint Counter;
    public Axes Acceleration;
  }

  [StructLayout(LayoutKind.Sequential, Pack = 1)]
  public unsafe struct t_nb2Calibration
  {
    [StructLayout(LayoutKind.Sequential, Pack = 1)]
    public struct RangeValues
    {
      public fixed int Value[Dll.Const.ChannelsCountMax];
      public fixed int Offset[Dll.Const.ChannelsCountMax];
    }

    [StructLayout(LayoutKind.Sequential, Pack = 1)]
    public struct ImpedanceValues
    {
      /// <summary>
      /// Ohms.
      /// </summary>
      public fixed ushort Value[Dll.Const.ChannelsCountMax];
      public fixed short Offset[Dll.Const.ChannelsCountMax];
    }

    public t_nb2Date Date;
    /// <summary>
    /// Volts of the calibration signal.
    /// </summary>
    public float Voltage;
    /// <summary>
    /// Ohms of the reference impedance.
    /// </summary>
    public ushort Impedance;
    public RangeValues Range150mV;
    public RangeValues Range300mV;
    public ImpedanceValues CalImpedance;
  }

  [StructLayout(LayoutKind.Sequential, Pack = 1)]
  public struct t_nb2UsageStats
  {
    /// <summary>
    /// Seconds switched on.
    /// </summary>
    public uint PowerOnTime;
    /// <summary>
    /// Seconds of acquisition.
    /// </summary>
    public uint AcquisitionTime;
  }

  [StructLayout(LayoutKind.Sequential, Pack = 1)]
  public struct t_nb2UartParameters
  {
    public uint BaudRate;
    public byte StopBits;
    public byte ParityType;
  }
}
