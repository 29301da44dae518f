using System;
using System.Linq;
using Stubs;
using Xunit;

namespace dordero.Tests
{
	public class ImpedanceTests
	{
		/// <summary>Ohms from the 16-channel device's code: a 4.7 µA current, 24100 ohms taken off.</summary>
		public static int Ohms(uint code)
		{
			// The full-scale step 1.2 / (2^24 - 1) is computed in float before it widens to
			// double.
			double volts = code * Dll.Const.AdcGain * (1.2f / (float)((1 << 24) - 1));
			// Abs folds results below 24100 ohms to positive ones.
			return (int)Math.Abs(Math.Round(volts / 4.7e-6, MidpointRounding.AwayFromZero) - 24100);
		}

		[Theory]
		[InlineData(true, 16)]
		[InlineData(false, 21)]
		public unsafe void ReadsImpedanceInImpedanceModeOnly(bool sixteen, int channels)
		{
			using (var device = new Device(sixteen).Opened())
			{
				uint[] codes = Enumerable.Range(0, channels).Select(ch => (uint)(1500000 + 1000 * ch)).ToArray();
				// A code of uint.MaxValue stands for no reading and comes back as -1.
				codes[1] = uint.MaxValue;
				device.Amplifier.Set(Uuids.AcqImpedance, codes.SelectMany(BitConverter.GetBytes).ToArray());
				var impedance = new int[channels];

				var mode = new t_nb2Mode { Mode = Dll.Const.ModeAcquisition };
				Assert.Equal(Dll.Result.ErrOk, Dll.nb2SetMode(device.Id, ref mode));
				// Impedance is refused in acquisition mode.
				fixed (int* p = impedance) Assert.Equal(Dll.Result.ErrFail, Dll.nb2GetImpedance(device.Id, (byte*)p));
				mode.Mode = Dll.Const.ModesCount;
				Assert.Equal(Dll.Result.ErrParam, Dll.nb2SetMode(device.Id, ref mode));
				mode.Mode = Dll.Const.ModeImpedance;
				Assert.Equal(Dll.Result.ErrOk, Dll.nb2SetMode(device.Id, ref mode));
				fixed (int* p = impedance) Assert.Equal(Dll.Result.ErrOk, Dll.nb2GetImpedance(device.Id, (byte*)p));

				// Ohms computed on the 16-channel model, passed on from the 21-channel one; -1 for no reading.
				Assert.Equal(codes.Select(c => c == uint.MaxValue ? -1 : sixteen ? Ohms(c) : (int)c), impedance);
				mode.Mode = Dll.Const.ModeAcquisition;
				Dll.nb2SetMode(device.Id, ref mode);
			}
		}

		[Fact]
		public void SetsTheImpedanceFrequencyWithinItsBounds()
		{
			using (var device = new Device(true).Opened())
			{
				// 29 and 3001 are refused, and 1000 is accepted.
				Assert.Equal(Dll.Result.ErrParam, Dll.nb2SetImpedanceFrequency(device.Id, 29));
				Assert.Equal(Dll.Result.ErrParam, Dll.nb2SetImpedanceFrequency(device.Id, 3001));
				Assert.Equal(Dll.Result.ErrOk, Dll.nb2SetImpedanceFrequency(device.Id, 1000));
				// Command 8, then 1000 as the bytes E8 03.
				Assert.Equal(new byte[] { 8, 0xE8, 0x03 }, device.Command(8));
			}
		}
	}
}
