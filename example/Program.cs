// Drives dordero.dll through its nb2 calls against the simulated 21-channel amplifier in stubs/.
using System;
using System.Linq;
using System.Runtime.InteropServices;
using System.Threading;
using dordero;
using Stubs;

static class Program
{
	/// <summary>
	/// Pins a new array of Marshal.SizeOf bytes so StructureToPtr can write the structure's
	/// marshalled layout into it. False is passed because the array holds nothing to free.
	/// </summary>
	static byte[] Bytes(object structure)
	{
		var bytes = new byte[Marshal.SizeOf(structure)];
		var handle = GCHandle.Alloc(bytes, GCHandleType.Pinned);
		Marshal.StructureToPtr(structure, handle.AddrOfPinnedObject(), false);
		handle.Free();
		return bytes;
	}

	static unsafe int Main()
	{
		// The amplifier in range: its firmware, production record and a signal on each channel.
		var amplifier = new Amplifier("NB2-EEG21-1234", 0xC0FFEE000021, "2100");
		amplifier.Set(Uuids.FirmwareRevision, "1.4.2");
		amplifier.Set(Uuids.Prod, Bytes(new Production { Model = Model.NB2_EEG21, SerialNumber = 1234, Date = new t_nb2Date { Year = 2024, Month = 5, Day = 17 } }));
		// Channel ch at sample k is 1000 * (ch + 1) + 50 * (k % 10), which repeats every 10
		// samples; channel 2 at sample 13 is 3150.
		amplifier.Samples = Enumerable.Range(0, 100).Select(k => Enumerable.Range(0, 21).Select(ch => 1000 * (ch + 1) + 50 * (k % 10)).ToArray()).ToArray();
		amplifier.PutInRange();

		// The loop below polls every 50 ms until the library lists a device, with no time limit.
		Dll.nb2ApiInit();
		while (Dll.nb2GetCount() == 0) Thread.Sleep(50);
		int id = Dll.nb2GetId(0);
		Console.WriteLine("Found id {0}: serial {1}, model {2}", id, Dll.nb2GetSerialNumber(id), Dll.nb2GetModel(id));
		int rc = Dll.nb2Open(id);
		Console.WriteLine("nb2Open = {0}", rc);
		if (rc != Dll.Result.ErrOk) return 1;

		var version = new t_nb2Version();
		Dll.nb2GetVersion(id, ref version);
		Console.WriteLine("Version: dll 0x{0:X16}, firmware 0x{1:X16}", version.Dll, version.Firmware);
		var information = new t_nb2Information();
		Dll.nb2GetInformation(id, ref information);
		Console.WriteLine("Information: model {0}, serial {1}, produced {2}-{3:D2}-{4:D2}", information.Model, information.SerialNumber,
			information.ProductionDate.Year, information.ProductionDate.Month, information.ProductionDate.Day);
		var possibility = new t_nb2Possibility();
		Dll.nb2GetPossibility(id, ref possibility);
		Console.WriteLine("Possibility: {0} channels, {1} bytes of user memory", possibility.ChannelsCount, possibility.UserMemorySize);

		var settings = new t_nb2DataSettings { DataRate = Dll.Const.DataRate500Hz, InputRange = Dll.Const.InputRange300mV, EnabledChannels = 0x1FFFFF };
		Dll.nb2SetDataSettings(id, ref settings);
		var property = new t_nb2Property();
		Dll.nb2GetProperty(id, ref property);
		Console.WriteLine("Property: {0} Hz, range {1} V, resolution {2:E3} V/bit", property.Rate, property.Range, property.Resolution);

		Dll.nb2Start(id);
		Thread.Sleep(2000);
		// Each record is 23 ints: the 21 channels, then a zero and the sample counter. Five
		// records ask for 460 bytes.
		int record = 23;
		var data = new int[record * 5];
		fixed (int* p = data)
		{
			int bytes = Dll.nb2GetData(id, (byte*)p, (uint)(data.Length * 4));
			Console.WriteLine("nb2GetData: {0} bytes", bytes);
		}
		// Prints each record's counter at index 22, then its first six values.
		for (int i = 0; i < 5; i++)
			Console.WriteLine("  sample {0}: {1} ...", data[i * record + 22], string.Join(" ", data.Skip(i * record).Take(6)));
		var status = new t_nb2DataStatus();
		Dll.nb2GetDataStatus(id, ref status);
		Console.WriteLine("Data status: {0:F0} sps, {1:F1} kB/s, ratio {2:F0} %, link {3:F0} %", status.Rate, status.Speed, status.Ratio, status.Utilization);
		Dll.nb2Stop(id);
		Dll.nb2Close(id);
		Dll.nb2ApiDone();
		return 0;
	}
}
