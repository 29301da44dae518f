using System;
using System.Runtime.InteropServices;

namespace dordero
{
  /// <summary>
  /// Model numbers, as Device Information's model number and the advertisement give them.
  /// </summary>
  public enum Model : uint
  {
    MODEL_NOT_SET = 0,
    NB2_EEG16 = 1900,
    NB2_EEG16PB = 1901,
    NB2_EEG21 = 2100
  }

  /// <summary>
  /// The device's production record.
  /// </summary>
  [StructLayout(LayoutKind.Sequential, Pack = 1)]
  public struct Production
  {
    public Model Model;
    public uint SerialNumber;
    public t_nb2Date Date;
  }
}
