using System.Linq;
using System.Threading;
using Stubs;
using Xunit;

namespace dordero.Tests
{
	public class ScanningTests
	{
		[Fact]
		public void AutomaticScanningListsEachDeviceInRangeUnderAnIdWithSerialAndModelFromItsKey()
		{
			// A second amplifier without sixteen, serial 77, is put in range. It is reported as
			// model 2100, the sixteen-channel device as 1900.
			Device.NewAmplifier(false, 77).PutInRange();
			using (new Device(sixteen: true, automatic: true, serial: 4321))
			{
				Assert.True(Device.WaitFor(() => Dll.nb2GetCount() == 2), "second device not listed");
				int[] ids = { Dll.nb2GetId(0), Dll.nb2GetId(1) };
				int id = ids.Single(i => Dll.nb2GetSerialNumber(i) == 4321);
				Assert.Equal(1900, Dll.nb2GetModel(id));
				Assert.Equal(2100, Dll.nb2GetModel(ids.Single(i => i != id)));
				Assert.Equal(77, Dll.nb2GetSerialNumber(ids.Single(i => i != id)));
				// An index past the list gives ErrParam, while an id no device has gives ErrId.
				Assert.Equal(Dll.Result.ErrParam, Dll.nb2GetId(2));
				Assert.Equal(Dll.Result.ErrId, Dll.nb2GetSerialNumber(ids.Max() + 1));
				Assert.Equal(Dll.Result.ErrId, Dll.nb2GetModel(ids.Max() + 1));
				// Scanning is the library's own in this mode.
				Assert.Equal(Dll.Result.ErrFail, Dll.nb2StartScanning());
				Assert.Equal(Dll.Result.ErrFail, Dll.nb2StopScanning());

				Assert.Equal(Dll.Result.ErrOk, Dll.nb2ClearDeviceList());
				Assert.Equal(0u, Dll.nb2GetCount());
				// Clearing empties the list at once, and automatic scanning fills it again.
				Assert.True(Device.WaitFor(() => Dll.nb2GetCount() == 2, 10000), "devices not listed again");

				// Ending the library closes the open device; started again, it opens a device again.
				Assert.Equal(Dll.Result.ErrOk, Dll.nb2Open(Dll.nb2GetId(0)));
				Dll.nb2ApiDone();
				Dll.nb2ApiInit();
				Assert.Equal(Dll.Result.ErrOk, Dll.nb2Open(Device.FindId()));
			}
		}

		[Fact]
		public void ManualScanningFindsADeviceOnlyOnceStarted()
		{
			Device.NewAmplifier(false, 77).PutInRange();
			try
			{
				Dll.nb2ApiInitExt();
				// The wait gives a scan time to list the device, so a count of 0 shows none runs
				// before nb2StartScanning.
				Thread.Sleep(300);
				Assert.Equal(0u, Dll.nb2GetCount());

				Assert.Equal(Dll.Result.ErrOk, Dll.nb2StartScanning());
				int id = Device.FindId();
				Assert.Equal(Dll.Result.ErrOk, Dll.nb2StopScanning());
				Assert.Equal(77, Dll.nb2GetSerialNumber(id));
				Assert.Equal(2100, Dll.nb2GetModel(id));
			}
			finally
			{
				Dll.nb2ApiDone();
				// The amplifier is taken out of range even on failure, so it cannot be listed in
				// other tests.
				Amplifier.ClearRange();
			}
		}
	}
}
