using Stubs;
using Xunit;

namespace dordero.Tests
{
	public class StatusTests
	{
		[Fact]
		public void ReadsBatteryAndAcquisitionStatus()
		{
			// Battery information and acquisition status exist only on the model without sixteen.
			// The sixteen-channel one answers ErrSupport to them.
			using (var device = new Device(false).Opened())
			{
				var properties = new t_nb2BatteryProperties { Level = 87, Voltage = 3950 };
				var information = new t_nb2BatteryInformation { Time = 412, State = 87 };
				var status = new t_nb2AcquisitionStatus { RecordingErrors = 5 };
				// Each struct is stored as raw bytes under its own UUID, and what is read back
				// must equal it field for field.
				device.Amplifier.Set(Uuids.BattProperties, Device.Bytes(properties));
				device.Amplifier.Set(Uuids.BattInfo, Device.Bytes(information));
				device.Amplifier.Set(Uuids.AcqStatus, Device.Bytes(status));

				var readProperties = new t_nb2BatteryProperties();
				Assert.Equal(Dll.Result.ErrOk, Dll.nb2GetBattery(device.Id, ref readProperties));
				Assert.Equal(properties, readProperties);
				var readInformation = new t_nb2BatteryInformation();
				Assert.Equal(Dll.Result.ErrOk, Dll.nb2GetBatteryInformation(device.Id, ref readInformation));
				Assert.Equal(information, readInformation);
				var readStatus = new t_nb2AcquisitionStatus();
				Assert.Equal(Dll.Result.ErrOk, Dll.nb2GetAcquisitionStatus(device.Id, ref readStatus));
				Assert.Equal(status, readStatus);
			}
		}

		[Fact]
		public void ReadsUsageStats()
		{
			// Usage stats are only read from the sixteen-channel model. The other answers
			// ErrSupport.
			using (var device = new Device(true).Opened())
			{
				var stats = new t_nb2UsageStats { PowerOnTime = 360000, AcquisitionTime = 7200 };
				device.Amplifier.Set(Uuids.UsageStats, Device.Bytes(stats));
				var read = new t_nb2UsageStats();
				Assert.Equal(Dll.Result.ErrOk, Dll.nb2GetUsageStats(device.Id, ref read));
				Assert.Equal(stats, read);
			}
		}

		/// <summary>Each model answers ErrSupport to the calls of the other.</summary>
		[Fact]
		public unsafe void AnswersErrSupportToWhatTheModelLacks()
		{
			// The sixteen-channel model has no battery information, acquisition status, recording,
			// memory card or UART.
			using (var device = new Device(true).Opened())
			{
				var battery = new t_nb2BatteryInformation();
				var status = new t_nb2AcquisitionStatus();
				var record = new t_nb2Record();
				var card = new t_nb2MemoryCardInformation();
				var uart = new t_nb2UartParameters();
				uint count = 0;
				// The buffer's content does not matter, since every call here is expected to
				// answer ErrSupport.
				byte* buffer = stackalloc byte[8];
				Assert.Equal(Dll.Result.ErrSupport, Dll.nb2GetBatteryInformation(device.Id, ref battery));
				Assert.Equal(Dll.Result.ErrSupport, Dll.nb2GetAcquisitionStatus(device.Id, ref status));
				Assert.Equal(Dll.Result.ErrSupport, Dll.nb2RecordStart(device.Id, ref record));
				Assert.Equal(Dll.Result.ErrSupport, Dll.nb2RecordStop(device.Id));
				Assert.Equal(Dll.Result.ErrSupport, Dll.nb2RecordInformation(device.Id, ref record));
				Assert.Equal(Dll.Result.ErrSupport, Dll.nb2GetMemoryCardInformation(device.Id, ref card));
				Assert.Equal(Dll.Result.ErrSupport, Dll.nb2MemoryCardFormat(device.Id));
				Assert.Equal(Dll.Result.ErrSupport, Dll.nb2SetUartParameters(device.Id, ref uart));
				Assert.Equal(Dll.Result.ErrSupport, Dll.nb2GetUartParameters(device.Id, ref uart));
				Assert.Equal(Dll.Result.ErrSupport, Dll.nb2UartWrite(device.Id, buffer, 8));
				Assert.Equal(Dll.Result.ErrSupport, Dll.nb2UartRead(device.Id, buffer, 8, ref count));
			}
			// The other model lacks impedance frequency, user data and usage stats.
			using (var device = new Device(false).Opened())
			{
				var stats = new t_nb2UsageStats();
				byte* buffer = stackalloc byte[8];
				Assert.Equal(Dll.Result.ErrSupport, Dll.nb2SetImpedanceFrequency(device.Id, 1000));
				Assert.Equal(Dll.Result.ErrSupport, Dll.nb2SetUserData(device.Id, buffer, 8));
				Assert.Equal(Dll.Result.ErrSupport, Dll.nb2GetUserData(device.Id, buffer, 8));
				Assert.Equal(Dll.Result.ErrSupport, Dll.nb2GetUsageStats(device.Id, ref stats));
				// Formatting the card is refused by both models, including this one, which does
				// read card information.
				Assert.Equal(Dll.Result.ErrSupport, Dll.nb2MemoryCardFormat(device.Id));
			}
		}
	}
}
