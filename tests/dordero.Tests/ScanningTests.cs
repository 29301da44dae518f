using System.Threading;
using Stubs;
using Xunit;

namespace dordero.Tests
{
	public class ScanningTests
	{
		[Fact]
		public void AutomaticScanningListsTheDeviceUnderAnIdWithSerialAndModelFromItsKey()
		{
			using (var device = new Device(sixteen: true, automatic: true, serial: 4321))
			{
				Assert.Equal(1u, Dll.nb2GetCount());
				Assert.Equal(4321, Dll.nb2GetSerialNumber(device.Id));
				Assert.Equal(1900, Dll.nb2GetModel(device.Id));
				Assert.Equal(Dll.Result.ErrParam, Dll.nb2GetId(1));
				Assert.Equal(Dll.Result.ErrId, Dll.nb2GetSerialNumber(device.Id + 1));
				Assert.Equal(Dll.Result.ErrId, Dll.nb2GetModel(device.Id + 1));
				// Scanning is the library's own in this mode.
				Assert.Equal(Dll.Result.ErrFail, Dll.nb2StartScanning());
				Assert.Equal(Dll.Result.ErrFail, Dll.nb2StopScanning());

				Assert.Equal(Dll.Result.ErrOk, Dll.nb2ClearDeviceList());
				Assert.Equal(0u, Dll.nb2GetCount());
			}
		}

		[Fact]
		public void ManualScanningFindsADeviceOnlyOnceStarted()
		{
			Device.NewAmplifier(false, 77).PutInRange();
			try
			{
				Dll.nb2ApiInitExt();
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
				Amplifier.ClearRange();
			}
		}
	}
}
