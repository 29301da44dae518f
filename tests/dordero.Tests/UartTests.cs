using System.Linq;
using Stubs;
using Xunit;

namespace dordero.Tests
{
	public class UartTests
	{
		[Fact]
		public unsafe void PassesBytesAndParametersThroughTheUart()
		{
			using (var device = new Device(false).Opened())
			{
				var parameters = new t_nb2UartParameters { BaudRate = 115200, StopBits = 1, ParityType = 2 };
				Assert.Equal(Dll.Result.ErrOk, Dll.nb2SetUartParameters(device.Id, ref parameters));
				// The parameters reach the UartParameters characteristic as the struct's raw
				// bytes.
				Assert.Equal(Device.Bytes(parameters), device.Amplifier.Get(Uuids.UartParameters));
				var read = new t_nb2UartParameters();
				Assert.Equal(Dll.Result.ErrOk, Dll.nb2GetUartParameters(device.Id, ref read));
				Assert.Equal(parameters, read);
				// The analog supply goes on first.
				Assert.Equal(new byte[] { 9, 0, 1 }, device.Command(9));

				byte[] data = Enumerable.Range(1, 128).Select(i => (byte)i).ToArray();
				fixed (byte* p = data)
				{
					Assert.Equal(Dll.Result.ErrOk, Dll.nb2UartWrite(device.Id, p, 3));
					// A write is one length byte followed by the data. 128 bytes is the most one
					// write takes, and 129 or a null pointer give ErrParam.
					Assert.Equal(new byte[] { 3, 1, 2, 3 }, device.Amplifier.Get(Uuids.UartWrite));
					Assert.Equal(Dll.Result.ErrOk, Dll.nb2UartWrite(device.Id, p, 128));
					Assert.Equal(new byte[] { 128 }.Concat(data), device.Amplifier.Get(Uuids.UartWrite));
					Assert.Equal(Dll.Result.ErrParam, Dll.nb2UartWrite(device.Id, p, 129));
					Assert.Equal(Dll.Result.ErrParam, Dll.nb2UartWrite(device.Id, null, 3));
				}

				device.Amplifier.Set(Uuids.UartRead, new byte[] { 10, 20, 30, 40, 50 });
				var buffer = new byte[5];
				uint count = 0;
				fixed (byte* p = buffer)
				{
					Assert.Equal(Dll.Result.ErrOk, Dll.nb2UartRead(device.Id, p, 5, ref count));
					Assert.Equal(5u, count);
					Assert.Equal(new byte[] { 10, 20, 30, 40, 50 }, buffer);
					count = 0;
					// A buffer smaller than the 5 pending bytes gives ErrParam, yet count still
					// reports all 5.
					Assert.Equal(Dll.Result.ErrParam, Dll.nb2UartRead(device.Id, p, 4, ref count));
					Assert.Equal(5u, count);
				}
			}
		}
	}
}
