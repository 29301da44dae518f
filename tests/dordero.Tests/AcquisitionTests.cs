using System;
using System.Linq;
using Xunit;

namespace dordero.Tests
{
	public class AcquisitionTests
	{
		/// <summary>
		/// Differences between samples that the device sends as 8-bit and 16-bit differences and
		/// as 24-bit values.
		/// </summary>
		static int[][] Signal(int channels)
		{
			// Successive samples differ by 5, -105, 1100, -31000, 230000 and -8200000, so the
			// signal needs 8-bit and 16-bit differences as well as full 24-bit values.
			int[] steps = { 0, 5, -100, 1000, -30000, 200000, -8000000 };
			return steps.Select(step => Enumerable.Range(0, channels).Select(ch => ch * 100 + step).ToArray()).ToArray();
		}

		[Theory]
		[InlineData(true, 16, new byte[] { 1, 0, 1, 3, 1, 0xF7, 0xFF, 0, 0, 3, 7, 25, 30, 0, 1, 0 })]
		[InlineData(false, 21, new byte[] { 1, 0, 1, 3, 1, 0xF7, 0xFF, 0x1F, 0, 3, 7, 1, 0 })]
		public unsafe void StartsWithTheSettingsAndReadsTheSamplesTheDeviceSent(bool sixteen, int channels, byte[] startCommand)
		{
			using (var device = new Device(sixteen).Opened())
			{
				int[][] signal = Signal(channels);
				device.Amplifier.Samples = signal;

				var mode = new t_nb2Mode { Mode = Dll.Const.ModeAcquisition };
				Assert.Equal(Dll.Result.ErrOk, Dll.nb2SetMode(device.Id, ref mode));
				// The Count constants are one past the last valid value and are refused.
				var settings = new t_nb2DataSettings { DataRate = Dll.Const.DataRatesCount, InputRange = Dll.Const.InputRange300mV };
				Assert.Equal(Dll.Result.ErrParam, Dll.nb2SetDataSettings(device.Id, ref settings));
				settings = new t_nb2DataSettings { DataRate = Dll.Const.DataRate1000Hz, InputRange = Dll.Const.InputRangesCount };
				Assert.Equal(Dll.Result.ErrParam, Dll.nb2SetDataSettings(device.Id, ref settings));
				// Clearing bit 3 disables channel 3, which then reads int.MaxValue. The 16-channel
				// command carries only the low 16 bits (F7 FF 00 00).
				settings = new t_nb2DataSettings { DataRate = Dll.Const.DataRate1000Hz, InputRange = Dll.Const.InputRange300mV, EnabledChannels = 0x1FFFF7 };
				Assert.Equal(Dll.Result.ErrOk, Dll.nb2SetDataSettings(device.Id, ref settings));
				var read = new t_nb2DataSettings();
				Assert.Equal(Dll.Result.ErrOk, Dll.nb2GetDataSettings(device.Id, ref read));
				// Read back unmasked on both devices.
				Assert.Equal(settings, read);
				var events = new t_nb2EventSettings { EnabledEvents = 3, ActivityThreshold = 7 };
				Assert.Equal(Dll.Result.ErrOk, Dll.nb2SetEventSettings(device.Id, ref events));
				var adjustment = new t_nb2Adjustment { Boost = 1, Dithering = 0 };
				Assert.Equal(Dll.Result.ErrOk, Dll.nb2SetAdjustment(device.Id, ref adjustment));
				var adcRef = new t_nb2AdcRef { Ref = 1 };
				Assert.Equal(Dll.Result.ErrOk, Dll.nb2SetAdcRef(device.Id, ref adcRef));

				Assert.Equal(Dll.Result.ErrOk, Dll.nb2Start(device.Id));
				Assert.Equal(startCommand, device.Command(1));

				// Records of the channels, a zero and the sample counter.
				int record = channels + 2;
				var data = new int[record * 200];
				// A buffer one byte short of a record yields nothing: only whole records are
				// copied.
				fixed (int* p = data) Assert.Equal(0, Dll.nb2GetData(device.Id, (byte*)p, (uint)(record * 4 - 1)));
				Assert.Equal(data.Length * 4, Device.ReadData(device.Id, data));
				// The device counts packets from 1, and the library numbers samples from packet * samples.
				int first = sixteen ? 4 : 3;
				for (int r = 0; r < 200; r++)
				{
					int[] values = data.Skip(r * record).Take(record).ToArray();
					// The counter, less first, picks which of the seven signal rows this record
					// carries.
					int[] sent = signal[(values[record - 1] - first) % signal.Length];
					for (int ch = 0; ch < channels; ch++)
						Assert.Equal(ch == 3 ? int.MaxValue : (int)(sent[ch] * Dll.Const.AdcGain), values[ch]);
					Assert.Equal(0, values[channels]);
				}

				var status = new t_nb2DataStatus();
				// The rate can read zero at first, so it is polled until positive.
				Assert.True(Device.WaitFor(() => Dll.nb2GetDataStatus(device.Id, ref status) == Dll.Result.ErrOk && status.Rate > 0));
				Assert.InRange(status.Rate, 500f, 1500f);

				Assert.Equal(Dll.Result.ErrOk, Dll.nb2Stop(device.Id));
				Assert.False(device.Amplifier.Streaming);
				Assert.Equal(Dll.Result.ErrOk, Dll.nb2GetDataStatus(device.Id, ref status));
				Assert.Equal(new t_nb2DataStatus(), status);
			}
		}
	}
}
