using System;
using System.Linq;
using Stubs;
using Xunit;

namespace dordero.Tests
{
	public class EventTests
	{
		/// <summary>An event record as the device notifies it.</summary>
		static byte[] Record(byte type, byte value, ushort number, uint counter, short x, short y, short z)
		{
			// 14 bytes: type, value, a 2-byte number, a 4-byte counter and three 2-byte axes, each
			// in BitConverter's byte order.
			return new[] { type, value }.Concat(BitConverter.GetBytes(number)).Concat(BitConverter.GetBytes(counter))
				.Concat(BitConverter.GetBytes(x)).Concat(BitConverter.GetBytes(y)).Concat(BitConverter.GetBytes(z)).ToArray();
		}

		[Fact]
		public unsafe void ReturnsTheEventRecordsTheDeviceNotifiedWithAccelerationScaled()
		{
			using (var device = new Device(false).Opened())
			{
				// Two records and the start of a third, which is left out.
				device.Amplifier.Notify(Uuids.AcqEvents, Record(1, 2, 3, 1000, 1000, -2000, 0).Concat(Record(4, 0, 5, 2000, 0, 0, 16384)).Concat(new byte[5]).ToArray());

				var events = new t_nb2Event[3];
				// The result counts bytes, and the buffer has room for three records.
				Assert.Equal(2 * sizeof(t_nb2Event), Dll.nb2GetEvent(device.Id, ref events[0], (uint)(3 * sizeof(t_nb2Event))));
				Assert.Equal(new byte[] { 1, 4 }, events.Take(2).Select(e => e.Type));
				Assert.Equal(new byte[] { 2, 0 }, events.Take(2).Select(e => e.Value));
				Assert.Equal(new ushort[] { 3, 5 }, events.Take(2).Select(e => e.Number));
				Assert.Equal(new uint[] { 1000, 2000 }, events.Take(2).Select(e => e.Counter));
				Assert.Equal((float)(1000 * Dll.Const.AccResolution), events[0].Acceleration.X);
				Assert.Equal((float)(-2000 * Dll.Const.AccResolution), events[0].Acceleration.Y);
				Assert.Equal((float)(16384 * Dll.Const.AccResolution), events[1].Acceleration.Z);
				// The third slot is left as it was.
				Assert.Equal(new t_nb2Event(), events[2]);

				// Whole records only, and each once.
				device.Amplifier.Notify(Uuids.AcqEvents, Record(1, 1, 6, 3000, 0, 0, 0));
				// The buffer is too small for one event, so nothing is copied and the record stays
				// for the next call.
				Assert.Equal(0, Dll.nb2GetEvent(device.Id, ref events[0], (uint)sizeof(t_nb2Event) - 1));
				Assert.Equal(sizeof(t_nb2Event), Dll.nb2GetEvent(device.Id, ref events[0], (uint)(3 * sizeof(t_nb2Event))));
				// Records already returned are not returned again.
				Assert.Equal(0, Dll.nb2GetEvent(device.Id, ref events[0], (uint)(3 * sizeof(t_nb2Event))));
			}
		}
	}
}
