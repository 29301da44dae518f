using System.Linq;
using Xunit;

namespace dordero.Tests
{
	public class ReconnectionTests
	{
		[Theory]
		[InlineData(true, 16)]
		[InlineData(false, 21)]
		public void ReopensAndRestartsAcquisitionWhenTheLinkDrops(bool sixteen, int channels)
		{
			using (var device = new Device(sixteen, automatic: true).Opened())
			{
				device.Amplifier.Samples = new[] { Enumerable.Repeat(1000, channels).ToArray() };
				var settings = new t_nb2DataSettings { DataRate = Dll.Const.DataRate500Hz, InputRange = Dll.Const.InputRange150mV, EnabledChannels = 0x1FFFFF };
				Dll.nb2SetDataSettings(device.Id, ref settings);
				Assert.Equal(Dll.Result.ErrOk, Dll.nb2Start(device.Id));
				// Each of the 10 rows holds one int per channel plus two more, so 21 channels give
				// 230 ints, read back as 920 bytes.
				var data = new int[(channels + 2) * 10];
				Assert.Equal(data.Length * 4, Device.ReadData(device.Id, data));

				int[] after = Enumerable.Repeat(-2000, channels).ToArray();
				device.Amplifier.DropLink();
				device.Amplifier.Samples = new[] { after };
				Assert.True(Device.WaitFor(() => device.Amplifier.Streaming, 15000), "acquisition not restarted");
				// Command 1 starts acquisition. It is sent once by nb2Start and once more when the
				// link is reopened.
				Assert.Equal(2, device.Amplifier.Commands.Count(c => c[0] == 1));

				Assert.Equal(data.Length * 4, Device.ReadData(device.Id, data));
				// Only the leading channel values of each row are compared. The two trailing ints
				// are skipped.
				for (int r = 0; r < 10; r++)
					Assert.Equal(after.Select(v => (int)(v * Dll.Const.AdcGain)), data.Skip(r * (channels + 2)).Take(channels));
			}
		}
	}
}
