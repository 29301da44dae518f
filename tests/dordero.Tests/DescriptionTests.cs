using System.Reflection;
using Stubs;
using Xunit;

namespace dordero.Tests
{
	public class DescriptionTests
	{
		[Theory]
		[InlineData(true, Model.NB2_EEG16, 16u, 168u)]
		[InlineData(false, Model.NB2_EEG21, 21u, 0u)]
		public void DescribesVersionInformationPossibilityAndProperty(bool sixteen, Model model, uint channels, uint userMemory)
		{
			using (var device = new Device(sixteen, serial: 1234))
			{
				var production = new Production { Model = model, SerialNumber = 1234, Date = new t_nb2Date { Year = 2024, Month = 5, Day = 17 } };
				device.Amplifier.Set(Uuids.Prod, Device.Bytes(production));
				device.Amplifier.Set(Uuids.FirmwareRevision, "2.7.13");
				device.Opened();

				var version = new t_nb2Version();
				Assert.Equal(Dll.Result.ErrOk, Dll.nb2GetVersion(device.Id, ref version));
				var dll = typeof(Dll).Assembly.GetName().Version;
				Assert.Equal(((ulong)dll.Major << 48) | ((ulong)dll.Minor << 32) | ((ulong)dll.Build << 16) | (ulong)dll.Revision, version.Dll);
				// Firmware "2.7.13" has three parts, and the third lands in the lowest 16 bits:
				// 0x000200070000000D.
				Assert.Equal((2ul << 48) | (7ul << 32) | 13ul, version.Firmware);

				var information = new t_nb2Information();
				Assert.Equal(Dll.Result.ErrOk, Dll.nb2GetInformation(device.Id, ref information));
				Assert.Equal((uint)model, information.Model);
				Assert.Equal(1234u, information.SerialNumber);
				Assert.Equal(production.Date, information.ProductionDate);

				var possibility = new t_nb2Possibility();
				Assert.Equal(Dll.Result.ErrOk, Dll.nb2GetPossibility(device.Id, ref possibility));
				Assert.Equal(channels, possibility.ChannelsCount);
				Assert.Equal(userMemory, possibility.UserMemorySize);

				var settings = new t_nb2DataSettings { DataRate = Dll.Const.DataRate1000Hz, InputRange = Dll.Const.InputRange300mV, EnabledChannels = 1 };
				Assert.Equal(Dll.Result.ErrOk, Dll.nb2SetDataSettings(device.Id, ref settings));
				var property = new t_nb2Property();
				Assert.Equal(Dll.Result.ErrOk, Dll.nb2GetProperty(device.Id, ref property));
				Assert.Equal(1000f, property.Rate);
				// InputRange300mV reports a 0.6 V range, and 1.2 / (2^24 - 1) / 2 is about 3.58e-8
				// V per bit.
				Assert.Equal(0.6f, property.Range);
				Assert.Equal(1.2f / ((1 << 24) - 1) / 2, property.Resolution);
			}
		}

		[Fact]
		public void InformationFailsWithoutAProductionRecord()
		{
			using (var device = new Device(false).Opened())
			{
				var information = new t_nb2Information();
				// No production record was set on this amplifier.
				Assert.Equal(Dll.Result.ErrFail, Dll.nb2GetInformation(device.Id, ref information));
			}
		}
	}
}
