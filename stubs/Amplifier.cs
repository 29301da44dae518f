// Stand-in for the amplifier itself: a simulated NB2-EEG16 or NB2-EEG21 that a caller puts in
// range. It holds its GATT table, the values that its caller gave it or that the library wrote,
// its memory pages, the commands it received, and while acquisition runs it streams the samples
// that its caller gave it. It answers nothing that it was not given.
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Linq;
using System.Text;
using System.Threading;
using Windows.Devices.Bluetooth;
using Windows.Devices.Bluetooth.Advertisement;
using Windows.Devices.Bluetooth.GenericAttributeProfile;

namespace Stubs
{
	/// <summary>The amplifier's services and characteristics.</summary>
	public static class Uuids
	{
		public const string GenericAccess = "00001800-0000-1000-8000-00805f9b34fb";
		public const string GenericAttribute = "00001801-0000-1000-8000-00805f9b34fb";
		public const string DeviceInformation = "0000180a-0000-1000-8000-00805f9b34fb";
		public const string Battery = "0000180f-0000-1000-8000-00805f9b34fb";
		public const string Main = "5775ab91-ee53-57e1-a77b-1c87183bd78c";
		public const string Dfu = "a183c5a7-1e93-8deb-a113-e8d5bb5581db";
		public const string Acquisition = "1d14d6ee-fd63-4fa1-bfa4-8f47b42119f0";

		public const string DeviceName = "00002a00-0000-1000-8000-00805f9b34fb";
		public const string Appearance = "00002a01-0000-1000-8000-00805f9b34fb";
		public const string ConnectionParameters = "00002a04-0000-1000-8000-00805f9b34fb";
		public const string ServiceChanged = "00002a05-0000-1000-8000-00805f9b34fb";
		public const string BatteryLevel = "00002a19-0000-1000-8000-00805f9b34fb";
		public const string ModelNumber = "00002a24-0000-1000-8000-00805f9b34fb";
		public const string SerialNumber = "00002a25-0000-1000-8000-00805f9b34fb";
		public const string FirmwareRevision = "00002a26-0000-1000-8000-00805f9b34fb";
		public const string HardwareRevision = "00002a27-0000-1000-8000-00805f9b34fb";
		public const string Manufacturer = "00002a29-0000-1000-8000-00805f9b34fb";

		public const string Prod = "ae9d7315-73b3-5375-9ad5-b58c11d7c353";
		public const string Calib = "13553757-7d95-5fd9-91b3-87cf759abc79";
		public const string Command = "7395ca15-5997-5a1b-a138-75a7a573b8e5";
		public const string UserMemory = "7589b935-13d1-15b7-a187-ab5117c75e7a";
		public const string UsageStats = "57553c58-d573-5ab5-93aa-f3a17cac1559";
		public const string DevReason = "a9b157a1-5827-5553-9ba5-5f5ff8f8e173";
		public const string BattProperties = "5c979c9f-a1ac-5715-9a1b-f81a581179d9";
		public const string BattInfo = "f9a811a9-dae3-5bb3-81c8-a11893c8e817";
		public const string AcqData = "75851135-953a-7739-c781-5a935531397a";
		public const string AcqEvents = "f553739f-9f1f-538d-a7d3-cd987b395eb5";
		public const string AcqImpedance = "7cece531-5773-5598-b885-5c193377de57";
		public const string AcqStatus = "a397cc38-e8c3-5d7c-9353-31bae53881ff";
		public const string AcqInfo = "5a9d117e-cc13-5335-bcc1-815ad175588c";
		public const string MassStorageRecords = "53cb1a59-779a-5373-8ed5-5a1e18efb39f";
		public const string MemoryCard = "c591755e-9773-518c-a58d-f7198e93a357";
		public const string UartParameters = "adc71e59-a177-553f-87c8-5a5351ccd515";
		public const string UartRead = "713319ac-cb37-5c87-987d-8ba753793155";
		public const string UartWrite = "751ae5a3-837e-5a5f-9fd8-1f1ec35771ae";
	}

	public class Amplifier
	{
		const int PageSize = 56;
		const int PagesCount = 256;
		/// <summary>Length of the signature that the library appends to every write.</summary>
		const int SignLen = 32;
		/// <summary>The 21-channel model keeps its calibration record in memory from page 1.</summary>
		const int CalibrationPage21 = 1;
		const int CalibrationSize21 = 240;

		enum Command : byte { AcquisitionStart = 1, AcquisitionStop = 2, ConnectionClose = 3, FactoryReset = 4 }

		static readonly List<Amplifier> inRange = new List<Amplifier>();

		readonly object sync = new object();
		readonly Dictionary<Guid, byte[]> values = new Dictionary<Guid, byte[]>();
		readonly HashSet<Guid> refused = new HashSet<Guid>();
		readonly HashSet<Guid> hidden = new HashSet<Guid>();
		readonly List<byte[]> commands = new List<byte[]>();
		byte[] memoryRequest = new byte[3];
		BluetoothLEDevice connection;
		// Odd while streaming.
		int streamGeneration;
		uint enabledChannels;
		int dataRateHz;
		int sampleIndex;
		ushort packetCounter;
		int[] previous;

		/// <param name="name">"NB2-EEG21-serial" or "NB2-EEG16-serial"</param>
		/// <param name="modelNumber">What Device Information's model number and the advertisement hold.</param>
		public Amplifier(string name, ulong address, string modelNumber)
		{
			Name = name;
			Address = address;
			Set(Uuids.DeviceName, name);
			Set(Uuids.ModelNumber, modelNumber);
			Set(Uuids.SerialNumber, name.Substring(name.LastIndexOf('-') + 1));
			// No connection has closed yet.
			Set(Uuids.DevReason, new byte[4]);
		}

		public string Name { get; }
		public ulong Address { get; }
		bool Is16Channel { get { return Name.Contains("NB2-EEG16"); } }
		int ChannelsCount { get { return Is16Channel ? 16 : 21; } }
		int SamplesPerPacket { get { return Is16Channel ? 4 : 3; } }

		/// <summary>Memory pages; erased flash reads 0xFF.</summary>
		public byte[] Memory { get; } = Enumerable.Repeat((byte)0xFF, PagesCount * PageSize).ToArray();

		/// <summary>The samples streamed during acquisition, one value per channel, repeated in turn.</summary>
		public int[][] Samples { get; set; } = new int[0][];

		public void PutInRange()
		{
			lock (inRange) if (!inRange.Contains(this)) inRange.Add(this);
		}

		public static void ClearRange()
		{
			lock (inRange) inRange.Clear();
		}

		internal static Amplifier[] InRange()
		{
			lock (inRange) return inRange.ToArray();
		}

		internal static Amplifier Find(ulong address)
		{
			return InRange().FirstOrDefault(a => a.Address == address);
		}

		public void Set(string uuid, byte[] value)
		{
			lock (sync) Store(new Guid(uuid), value);
		}

		public void Set(string uuid, string text)
		{
			Set(uuid, Encoding.UTF8.GetBytes(text));
		}

		public byte[] Get(string uuid)
		{
			lock (sync) return Load(new Guid(uuid));
		}

		/// <summary>Writes to this characteristic are refused from now on.</summary>
		public void Refuse(string uuid)
		{
			lock (sync) refused.Add(new Guid(uuid));
		}

		/// <summary>Leaves the characteristic or service out of the GATT table of later connections.</summary>
		public void Hide(string uuid)
		{
			lock (sync) hidden.Add(new Guid(uuid));
		}

		/// <summary>The commands received, each without its signature.</summary>
		public byte[][] Commands
		{
			get { lock (sync) return commands.ToArray(); }
		}

		public bool Streaming
		{
			get { lock (sync) return streamGeneration % 2 == 1; }
		}

		public void Notify(string uuid, byte[] value)
		{
			lock (sync) connection?.FindCharacteristic(new Guid(uuid))?.Notify(value);
		}

		/// <summary>The link drops: acquisition stops and the connected handle reports it.</summary>
		public void DropLink()
		{
			BluetoothLEDevice device;
			lock (sync) device = connection;
			if (device != null) Disconnect(device, true);
		}

		internal BluetoothLEAdvertisementReceivedEventArgs Advertise()
		{
			var advertisement = new BluetoothLEAdvertisement();
			advertisement.DataSections.Add(new BluetoothLEAdvertisementDataSection
			{
				DataType = 8,
				Data = new Windows.Storage.Streams.Buffer(Get(Uuids.ModelNumber))
			});
			return new BluetoothLEAdvertisementReceivedEventArgs { BluetoothAddress = Address, RawSignalStrengthInDBm = -60, Advertisement = advertisement };
		}

		internal bool IsConnected(BluetoothLEDevice device)
		{
			lock (sync) return connection == device;
		}

		/// <summary>A new connection takes over from an earlier one.</summary>
		internal bool Connect(BluetoothLEDevice device)
		{
			if (Find(Address) != this) return false;
			lock (sync)
			{
				if (connection != device) StopStream();
				connection = device;
			}
			return true;
		}

		internal void Disconnect(BluetoothLEDevice device, bool report)
		{
			lock (sync)
			{
				if (connection != device) return;
				StopStream();
				connection = null;
			}
			if (report) device.RaiseConnectionStatusChanged();
		}

		internal List<GattDeviceService> CreateServices(BluetoothLEDevice device)
		{
			var table = new List<string[]>
			{
				new[] { Uuids.GenericAccess, Uuids.DeviceName, Uuids.Appearance, Uuids.ConnectionParameters },
				new[] { Uuids.GenericAttribute, Uuids.ServiceChanged },
				new[] { Uuids.DeviceInformation, Uuids.ModelNumber, Uuids.SerialNumber, Uuids.FirmwareRevision, Uuids.Manufacturer },
				new[] { Uuids.Battery, Uuids.BatteryLevel, Uuids.BattProperties },
				new[] { Uuids.Main, Uuids.Prod, Uuids.Calib, Uuids.Command, Uuids.UserMemory, Uuids.UsageStats, Uuids.DevReason },
				new[] { Uuids.Dfu },
				new[] { Uuids.Acquisition, Uuids.AcqData, Uuids.AcqEvents, Uuids.AcqImpedance }
			};
			if (!Is16Channel)
			{
				table[2] = table[2].Append(Uuids.HardwareRevision).ToArray();
				table[3] = table[3].Append(Uuids.BattInfo).ToArray();
				table[6] = table[6].Concat(new[] { Uuids.AcqStatus, Uuids.AcqInfo, Uuids.MassStorageRecords,
					Uuids.MemoryCard, Uuids.UartParameters, Uuids.UartRead, Uuids.UartWrite }).ToArray();
			}
			var services = new List<GattDeviceService>();
			lock (sync)
			{
				foreach (string[] row in table.Where(row => !hidden.Contains(new Guid(row[0]))))
				{
					var service = new GattDeviceService(new Guid(row[0]));
					foreach (string uuid in row.Skip(1))
						if (!hidden.Contains(new Guid(uuid))) service.Characteristics.Add(new GattCharacteristic(device, new Guid(uuid)));
					services.Add(service);
				}
			}
			return services;
		}

		internal byte[] Read(Guid uuid)
		{
			lock (sync)
			{
				if (uuid == new Guid(Uuids.UserMemory))
				{
					// The header of the last read request, then the bytes that it asked for.
					int start = memoryRequest[1] * PageSize;
					return memoryRequest.Concat(Memory.Skip(start).Take(memoryRequest[2])).ToArray();
				}
				return Load(uuid);
			}
		}

		internal GattCommunicationStatus Write(Guid uuid, byte[] signed)
		{
			byte[] value = signed.Take(Math.Max(0, signed.Length - SignLen)).ToArray();
			lock (sync)
			{
				if (refused.Contains(uuid)) return GattCommunicationStatus.ProtocolError;
				if (uuid == new Guid(Uuids.Command)) Execute(value);
				else if (uuid == new Guid(Uuids.UserMemory))
				{
					// Mode (1: write), page, size, then the bytes to write.
					if (value[0] == 1) Array.Copy(value, 3, Memory, value[1] * PageSize, value[2]);
					else memoryRequest = value.Take(3).ToArray();
				}
				else Store(uuid, value);
			}
			return GattCommunicationStatus.Success;
		}

		bool InMemory(Guid uuid)
		{
			return uuid == new Guid(Uuids.Calib) && !Is16Channel;
		}

		byte[] Load(Guid uuid)
		{
			if (InMemory(uuid))
			{
				byte[] record = Memory.Skip(CalibrationPage21 * PageSize).Take(CalibrationSize21).ToArray();
				return record.All(b => b == 0xFF) ? new byte[0] : record;
			}
			byte[] value;
			return values.TryGetValue(uuid, out value) ? value : new byte[0];
		}

		void Store(Guid uuid, byte[] value)
		{
			if (InMemory(uuid))
			{
				byte[] record = Enumerable.Repeat((byte)0xFF, CalibrationSize21).ToArray();
				Array.Copy(value, record, Math.Min(value.Length, record.Length));
				Array.Copy(record, 0, Memory, CalibrationPage21 * PageSize, record.Length);
			}
			else values[uuid] = value;
		}

		void Execute(byte[] command)
		{
			commands.Add(command);
			switch ((Command)command[0])
			{
				case Command.AcquisitionStart:
					StartStream(command.Skip(1).ToArray());
					break;
				case Command.AcquisitionStop:
				case Command.ConnectionClose:
					StopStream();
					break;
				case Command.FactoryReset:
					// Production and calibration are erased.
					values.Remove(new Guid(Uuids.Prod));
					Store(new Guid(Uuids.Calib), new byte[0]);
					break;
			}
		}

		/// <summary>
		/// The settings of the start command: mode, reference, data rate (0..3 for 125..1000 Hz),
		/// input range, then the mask of enabled channels (32 bits).
		/// </summary>
		void StartStream(byte[] settings)
		{
			StopStream();
			dataRateHz = 125 << settings[2];
			enabledChannels = BitConverter.ToUInt32(settings, 4);
			sampleIndex = 0;
			packetCounter = 0;
			previous = new int[ChannelsCount];
			int generation = ++streamGeneration;
			// A new or dropped connection stops the stream, so its characteristic stays the same.
			GattCharacteristic data = connection?.FindCharacteristic(new Guid(Uuids.AcqData));
			new Thread(() => Stream(generation, data)) { IsBackground = true }.Start();
		}

		void StopStream()
		{
			if (streamGeneration % 2 == 1) streamGeneration++;
		}

		void Stream(int generation, GattCharacteristic data)
		{
			var watch = Stopwatch.StartNew();
			long sent = 0;
			while (true)
			{
				long due = (long)(watch.Elapsed.TotalSeconds * dataRateHz / SamplesPerPacket);
				lock (sync)
				{
					for (; sent < due; sent++)
					{
						if (streamGeneration != generation) return;
						byte[] packet = EncodePacket();
						if (packet != null) data?.Notify(packet);
					}
					if (streamGeneration != generation) return;
				}
				Thread.Sleep(5);
			}
		}

		/// <summary>
		/// A packet: the first sample as 24-bit big-endian values; each later sample as a mask of
		/// two bits a channel (0: 8-bit difference, 1: 16-bit difference, 2: 24-bit value), 32 bits
		/// on the 16-channel model and 64 on the 21-channel one, then its values; the packet
		/// counter last. Only the enabled channels carry values.
		/// </summary>
		byte[] EncodePacket()
		{
			if (Samples.Length == 0) return null;
			var packet = new List<byte>();
			for (int i = 0; i < SamplesPerPacket; i++)
			{
				int[] sample = Samples[sampleIndex++ % Samples.Length];
				ulong mask = 0;
				var body = new List<byte>();
				for (int ch = 0; ch < ChannelsCount; ch++)
				{
					if (((enabledChannels >> ch) & 1) == 0) continue;
					int value = sample[ch];
					int delta = value - previous[ch];
					ulong code = i == 0 ? 2u : delta >= sbyte.MinValue && delta <= sbyte.MaxValue ? 0u : delta >= short.MinValue && delta <= short.MaxValue ? 1u : 2u;
					mask |= code << (ch * 2);
					if (code == 0) body.Add((byte)(sbyte)delta);
					else if (code == 1) body.AddRange(BitConverter.GetBytes((short)delta));
					else body.AddRange(new[] { (byte)(value >> 16), (byte)(value >> 8), (byte)value });
					previous[ch] = value;
				}
				if (i > 0) packet.AddRange(Is16Channel ? BitConverter.GetBytes((uint)mask) : BitConverter.GetBytes(mask));
				packet.AddRange(body);
			}
			packet.AddRange(BitConverter.GetBytes(++packetCounter));
			return packet.ToArray();
		}
	}
}
