using System;
using System.Diagnostics;
using System.Linq;
using System.Runtime.InteropServices;
using System.Threading;
using dordero;
using Stubs;
using Xunit;

// The Dll class is all static state: one test at a time.
[assembly: CollectionBehavior(DisableTestParallelization = true)]

namespace dordero.Tests
{
	/// <summary>
	/// A simulated amplifier in range and the library started in manual scanning mode with the
	/// amplifier found; disposing closes, ends the library and takes the amplifier out of range.
	/// </summary>
	sealed class Device : IDisposable
	{
		public readonly Amplifier Amplifier;
		public readonly int Id;

		public Device(bool sixteen, bool automatic = false, uint serial = 1234)
		{
			Amplifier = NewAmplifier(sixteen, serial);
			Amplifier.PutInRange();
			if (automatic)
				Dll.nb2ApiInit();
			else
			{
				Dll.nb2ApiInitExt();
				Dll.nb2StartScanning();
			}
			Id = FindId();
		}

		public static Amplifier NewAmplifier(bool sixteen, uint serial)
		{
			var amplifier = sixteen
				? new Amplifier("NB2-EEG16-" + serial, 0xC0FFEE000016, "1900")
				: new Amplifier("NB2-EEG21-" + serial, 0xC0FFEE000021, "2100");
			amplifier.Set(Uuids.FirmwareRevision, "1.4.2");
			return amplifier;
		}

		public static int FindId()
		{
			Assert.True(WaitFor(() => Dll.nb2GetCount() > 0), "device not found");
			return Dll.nb2GetId(0);
		}

		public Device Opened()
		{
			Assert.Equal(Dll.Result.ErrOk, Dll.nb2Open(Id));
			return this;
		}

		public static bool WaitFor(Func<bool> condition, int milliseconds = 5000)
		{
			var watch = Stopwatch.StartNew();
			while (!condition())
			{
				if (watch.ElapsedMilliseconds > milliseconds) return false;
				Thread.Sleep(10);
			}
			return true;
		}

		/// <summary>Reads samples until the buffer is full or five seconds pass; the bytes read.</summary>
		public static unsafe int ReadData(int id, int[] data)
		{
			int bytes = 0;
			fixed (int* p = data)
				for (int tries = 0; bytes < data.Length * 4 && tries < 500; tries++, Thread.Sleep(10))
					bytes += Dll.nb2GetData(id, (byte*)p + bytes, (uint)(data.Length * 4 - bytes));
			return bytes;
		}

		public static byte[] Bytes(object structure)
		{
			var bytes = new byte[Marshal.SizeOf(structure)];
			var handle = GCHandle.Alloc(bytes, GCHandleType.Pinned);
			Marshal.StructureToPtr(structure, handle.AddrOfPinnedObject(), false);
			handle.Free();
			return bytes;
		}

		/// <summary>The last command with this code that the amplifier received.</summary>
		public byte[] Command(byte code)
		{
			return Amplifier.Commands.LastOrDefault(c => c[0] == code);
		}

		public void Dispose()
		{
			Dll.nb2Stop(Id);
			Dll.nb2Close(Id);
			Dll.nb2ApiDone();
			Amplifier.ClearRange();
		}
	}
}
