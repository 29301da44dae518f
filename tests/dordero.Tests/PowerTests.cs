using Xunit;

namespace dordero.Tests
{
	public class PowerTests
	{
		[Fact]
		public void PowerOffSendsTheTurnOffCommandWithItsWaitTime()
		{
			using (var device = new Device(false).Opened())
			{
				Assert.Equal(Dll.Result.ErrOk, Dll.nb2PowerOff(device.Id, 10));
				// Command 5 followed by the wait-time byte.
				Assert.Equal(new byte[] { 5, 10 }, device.Command(5));
			}
		}
	}
}
