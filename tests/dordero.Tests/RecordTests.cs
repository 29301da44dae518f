using System.Linq;
using Stubs;
using Xunit;

namespace dordero.Tests
{
	public class RecordTests
	{
		[Fact]
		public void RecordsOnTheCardAndReadsRecordAndCardInformation()
		{
			using (var device = new Device(false).Opened())
			{
				var record = new t_nb2Record { Time = 1700000000, Duration = 3600 };
				Assert.Equal(Dll.Result.ErrOk, Dll.nb2RecordStart(device.Id, ref record));
				// Starting a record sends command byte 7, followed by the record struct's bytes.
				Assert.Equal(new byte[] { 7 }.Concat(Device.Bytes(record)), device.Command(7));
				Assert.Equal(Dll.Result.ErrOk, Dll.nb2RecordStop(device.Id));
				// Stopping sends the bare command byte 8.
				Assert.Equal(new byte[] { 8 }, device.Command(8));

				// Record information is read back from AcqInfo as the struct's raw bytes.
				device.Amplifier.Set(Uuids.AcqInfo, Device.Bytes(record));
				var information = new t_nb2Record();
				Assert.Equal(Dll.Result.ErrOk, Dll.nb2RecordInformation(device.Id, ref information));
				Assert.Equal(record, information);
				var card = new t_nb2MemoryCardInformation { Capacity = 31250000, Available = 20000000 };
				device.Amplifier.Set(Uuids.MemoryCard, Device.Bytes(card));
				var readCard = new t_nb2MemoryCardInformation();
				Assert.Equal(Dll.Result.ErrOk, Dll.nb2GetMemoryCardInformation(device.Id, ref readCard));
				Assert.Equal(card, readCard);
			}
		}

		[Fact]
		public void ARefusedStartTellsAnExistingRecordFromOtherErrors()
		{
			using (var device = new Device(false).Opened())
			{
				var record = new t_nb2Record { Time = 1700000000, Duration = 60 };
				// With the command write refused, the acquisition status decides the error.
				// RecordingErrors 8 gives ErrRecordExists, while 2 gives plain ErrFail.
				device.Amplifier.Refuse(Uuids.Command);
				device.Amplifier.Set(Uuids.AcqStatus, Device.Bytes(new t_nb2AcquisitionStatus { RecordingErrors = 8 }));
				Assert.Equal(Dll.Result.ErrRecordExists, Dll.nb2RecordStart(device.Id, ref record));
				device.Amplifier.Set(Uuids.AcqStatus, Device.Bytes(new t_nb2AcquisitionStatus { RecordingErrors = 2 }));
				Assert.Equal(Dll.Result.ErrFail, Dll.nb2RecordStart(device.Id, ref record));
			}
		}
	}
}
