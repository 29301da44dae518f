using System;
using System.Runtime.InteropServices;

namespace dordero
{
  /// <summary>
  /// The settings that the 16-channel device takes in the acquisition start command.
  /// </summary>
  [StructLayout(LayoutKind.Sequential, Pack = 1)]
  public struct AcquisitionSettings
  {
    /// <summary>
    /// Pack = 1 lays the fields out back to back in this order, which is the order of the start
    /// command's bytes after its command code. Reordering or adding fields changes what the device
    /// receives.
    /// </summary>
    public byte Mode;
    public byte Ref;
    public t_nb2DataSettings DataSettings;
    public t_nb2EventSettings EventSettings;
    /// <summary>
    /// kOhm.
    /// </summary>
    public byte ImpedanceThreshold;
    /// <summary>
    /// Hz.
    /// </summary>
    public ushort ImpedanceFrequency;
    public t_nb2Adjustment Adjustment;

    public AcquisitionSettings(byte mode, byte adcRef, byte dataRate, byte inputRange, uint enabledChannels,
      byte enabledEvents, byte activityThreshold, byte impedanceThreshold, ushort impedanceFrequency, byte boost, byte dithering)
    {
      Mode = mode;
      Ref = adcRef;
      DataSettings = new t_nb2DataSettings { DataRate = dataRate, InputRange = inputRange, EnabledChannels = enabledChannels };
      EventSettings = new t_nb2EventSettings { EnabledEvents = enabledEvents, ActivityThreshold = activityThreshold };
      ImpedanceThreshold = impedanceThreshold;
      ImpedanceFrequency = impedanceFrequency;
      Adjustment = new t_nb2Adjustment { Boost = boost, Dithering = dithering };
    }
  }

  /// <summary>
  /// The settings that the 21-channel device takes in the acquisition start command.
  /// </summary>
  [StructLayout(LayoutKind.Sequential, Pack = 1)]
  public struct AcquisitionSettings21
  {
    /// <summary>
    /// The same layout without the two impedance fields, so the 21-channel command is three bytes
    /// shorter.
    /// </summary>
    public byte Mode;
    public byte Ref;
    public t_nb2DataSettings DataSettings;
    public t_nb2EventSettings EventSettings;
    public t_nb2Adjustment Adjustment;

    public AcquisitionSettings21(byte mode, byte adcRef, byte dataRate, byte inputRange, uint enabledChannels,
      byte enabledEvents, byte activityThreshold, byte boost, byte dithering)
    {
      Mode = mode;
      Ref = adcRef;
      DataSettings = new t_nb2DataSettings { DataRate = dataRate, InputRange = inputRange, EnabledChannels = enabledChannels };
      EventSettings = new t_nb2EventSettings { EnabledEvents = enabledEvents, ActivityThreshold = activityThreshold };
      Adjustment = new t_nb2Adjustment { Boost = boost, Dithering = dithering };
    }
  }
}
