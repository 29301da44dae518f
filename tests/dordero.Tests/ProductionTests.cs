using System.Linq;
using Stubs;
using Xunit;

namespace dordero.Tests
{
	public class ProductionTests
	{
		[Theory]
		[InlineData(true)]
		[InlineData(false)]
		public void WritesTheProductionRecordKeepingTheCalibration(bool sixteen)
		{
			using (var device = new Device(sixteen))
			{
				byte[] calibration = CalibrationTests.DeviceBytes(sixteen);
				device.Amplifier.Set(Uuids.Calib, calibration);
				// A record with no model set, to be replaced.
				device.Amplifier.Set(Uuids.Prod, Device.Bytes(new Production { Model = Model.MODEL_NOT_SET, SerialNumber = 1 }));
				device.Opened();

				var production = new Production { Model = sixteen ? Model.NB2_EEG16 : Model.NB2_EEG21, SerialNumber = 1234, Date = new t_nb2Date { Year = 2025, Month = 11, Day = 3 } };
				Assert.Equal(Dll.Result.ErrOk, Dll.nb2SetProduction(device.Id, ref production));
				// Written as the Production structure's marshalled bytes.
				Assert.Equal(Device.Bytes(production), device.Amplifier.Get(Uuids.Prod));
				var read = new Production();
				Assert.Equal(Dll.Result.ErrOk, Dll.nb2GetProduction(device.Id, ref read));
				Assert.Equal(production, read);

				// The 21-channel device is reset first, which erases its calibration; the library
				// writes it back to memory page 1.
				Assert.Equal(!sixteen, device.Command(4) != null);
				Assert.Equal(calibration, device.Amplifier.Get(Uuids.Calib));
				// Page 1 begins at byte 56; the protection test places page n at n * 56.
				if (!sixteen) Assert.Equal(calibration, device.Amplifier.Memory.Skip(56).Take(calibration.Length));
			}
		}
	}
}
