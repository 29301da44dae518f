using System.Linq;
using Xunit;

namespace dordero.Tests
{
	public class MemoryTests
	{
		[Fact]
		public unsafe void WritesAndReadsTheUserArea()
		{
			using (var device = new Device(true).Opened())
			{
				byte[] data = Enumerable.Range(0, Dll.Const.UserAreaSize).Select(i => (byte)(i * 7)).ToArray();
				// One byte longer than the area, so bytes past the 100 read stay zero.
				var read = new byte[Dll.Const.UserAreaSize + 1];
				fixed (byte* p = data)
				{
					Assert.Equal(Dll.Result.ErrOk, Dll.nb2SetUserData(device.Id, p, (uint)data.Length));
					// One byte past UserAreaSize is refused.
					Assert.Equal(Dll.Result.ErrParam, Dll.nb2SetUserData(device.Id, p, (uint)data.Length + 1));
				}
				Assert.Equal(data, device.Amplifier.Memory.Take(data.Length));
				fixed (byte* p = read)
				{
					Assert.Equal(Dll.Result.ErrOk, Dll.nb2GetUserData(device.Id, p, 100));
					Assert.Equal(Dll.Result.ErrParam, Dll.nb2GetUserData(device.Id, p, (uint)data.Length + 1));
				}
				Assert.Equal(data.Take(100), read.Take(100));
				// Only the 100 requested bytes are written.
				Assert.All(read.Skip(100), b => Assert.Equal(0, b));
			}
		}
	}
}
