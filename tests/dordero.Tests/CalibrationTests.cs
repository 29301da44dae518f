using System;
using System.Linq;
using System.Runtime.InteropServices;
using Stubs;
using Xunit;

namespace dordero.Tests
{
	public class CalibrationTests
	{
		/// <summary>A calibration record in the device's own layout.</summary>
		public static byte[] DeviceBytes(bool sixteen)
		{
			int size = Marshal.SizeOf(sixteen ? typeof(CalibrationDev) : typeof(CalibrationDev21));
			// Byte i is i * 3 cut to a byte (byte 86 is 2), so bytes out of place show up.
			return Enumerable.Range(0, size).Select(i => (byte)(i * 3)).ToArray();
		}

		/// <summary>Values that the device's layout keeps whole.</summary>
		static unsafe t_nb2Calibration Sample()
		{
			var calibration = new t_nb2Calibration { Date = new t_nb2Date { Year = 2025, Month = 1, Day = 2 }, Voltage = 0.1f, Impedance = 10000 };
			for (int i = 0; i < Dll.Const.ChannelsCountMax; i++)
			{
				calibration.Range150mV.Value[i] = 1000000 + 1000 * i;
				calibration.Range150mV.Offset[i] = -400 + 4 * i;
				calibration.Range300mV.Value[i] = -500000 - 500 * i;
				calibration.Range300mV.Offset[i] = 200 - 2 * i;
				calibration.CalImpedance.Value[i] = (ushort)(9000 + 100 * i);
			}
			return calibration;
		}

		[Theory]
		[InlineData(true, 16)]
		[InlineData(false, 21)]
		public unsafe void CalibratesAndScalesDataAndImpedanceByItsGains(bool sixteen, int channels)
		{
			using (var device = new Device(sixteen))
			{
				byte[] production = Device.Bytes(new Production { Model = sixteen ? Model.NB2_EEG16 : Model.NB2_EEG21, SerialNumber = 1234 });
				device.Amplifier.Set(Uuids.Prod, production);
				device.Opened();
				bool calibrated = true;
				Assert.Equal(Dll.Result.ErrOk, Dll.nb2GetCalibrated(device.Id, ref calibrated));
				// Starts true so that a call leaving it untouched fails the check.
				Assert.False(calibrated);

				t_nb2Calibration calibration = Sample();
				Assert.Equal(Dll.Result.ErrOk, Dll.nb2SetCalibration(device.Id, ref calibration));
				var read = new t_nb2Calibration();
				Assert.Equal(Dll.Result.ErrOk, Dll.nb2GetCalibration(device.Id, ref read));
				// Only the device's channels come back.
				for (int i = channels; i < Dll.Const.ChannelsCountMax; i++)
				{
					// Channels past the device's are copied from the input, so the byte comparison
					// checks only the device's channels.
					read.Range150mV.Value[i] = calibration.Range150mV.Value[i];
					read.Range150mV.Offset[i] = calibration.Range150mV.Offset[i];
					read.Range300mV.Value[i] = calibration.Range300mV.Value[i];
					read.Range300mV.Offset[i] = calibration.Range300mV.Offset[i];
					read.CalImpedance.Value[i] = calibration.CalImpedance.Value[i];
				}
				Assert.Equal(Device.Bytes(calibration), Device.Bytes(read));
				Assert.Equal(Dll.Result.ErrOk, Dll.nb2GetCalibrated(device.Id, ref calibrated));
				Assert.True(calibrated);
				// The 21-channel device's production record outlives the reset.
				Assert.Equal(production, device.Amplifier.Get(Uuids.Prod));

				Assert.Equal(Dll.Result.ErrOk, Dll.nb2CalibrationDataEnable(device.Id, 1));
				// Calibrated scaling is turned off again even when an assertion fails.
				try
				{
					int[] sample = Enumerable.Range(0, channels).Select(ch => 20000 + 10 * ch).ToArray();
					device.Amplifier.Samples = new[] { sample };
					var settings = new t_nb2DataSettings { DataRate = Dll.Const.DataRate500Hz, InputRange = Dll.Const.InputRange150mV, EnabledChannels = 0x1FFFFF };
					Dll.nb2SetDataSettings(device.Id, ref settings);
					var mode = new t_nb2Mode { Mode = Dll.Const.ModeAcquisition };
					Dll.nb2SetMode(device.Id, ref mode);
					Assert.Equal(Dll.Result.ErrOk, Dll.nb2Start(device.Id));
					var data = new int[channels + 2];
					Assert.Equal(data.Length * 4, Device.ReadData(device.Id, data));
					Dll.nb2Stop(device.Id);
					// Volts per bit on the 150 mV range: 1.2 / (2^24 - 1) / 4, about 1.79e-8.
					float resolution = 1.2f / (float)((1 << 24) - 1) / 4;
					for (int ch = 0; ch < channels; ch++)
					{
						int value = calibration.Range150mV.Value[ch], offset = calibration.Range150mV.Offset[ch];
						// For channel 0, 0.1 V / 1.79e-8 is about 5592405; divided by 1000000 -
						// (-400) = 1000400, this gives a gain of about 5.59.
						double gain = calibration.Voltage / resolution / (value - offset);
						Assert.Equal((int)Math.Round(((int)(sample[ch] * Dll.Const.AdcGain) - offset) * gain, MidpointRounding.AwayFromZero), data[ch]);
					}

					uint[] codes = Enumerable.Range(0, channels).Select(ch => (uint)(1500000 + 1000 * ch)).ToArray();
					device.Amplifier.Set(Uuids.AcqImpedance, codes.SelectMany(BitConverter.GetBytes).ToArray());
					mode.Mode = Dll.Const.ModeImpedance;
					Dll.nb2SetMode(device.Id, ref mode);
					var impedance = new int[channels];
					fixed (int* p = impedance) Assert.Equal(Dll.Result.ErrOk, Dll.nb2GetImpedance(device.Id, (byte*)p));
					mode.Mode = Dll.Const.ModeAcquisition;
					Dll.nb2SetMode(device.Id, ref mode);
					for (int ch = 0; ch < channels; ch++)
					{
						// The 16-channel code goes through Ohms first; the 21-channel code is
						// already in ohms.
						int ohms = sixteen ? ImpedanceTests.Ohms(codes[ch]) : (int)codes[ch];
						// For channel 0 this is 10000 / 9000, about 1.11.
						double gain = (double)calibration.Impedance / calibration.CalImpedance.Value[ch];
						Assert.Equal((int)Math.Round(ohms * gain, MidpointRounding.AwayFromZero), impedance[ch]);
					}
				}
				finally
				{
					Dll.nb2CalibrationDataEnable(device.Id, 0);
				}
			}
		}
	}
}
