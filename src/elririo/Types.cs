using System.Runtime.InteropServices;

namespace elririo
{
	public enum EventType { Empty, DevInfo, Open, Disconnected, Data, Event, Result, Batt, AcqStatus, AcqInfo, Imp, Production, Calibration, UsageStats, Memory, Record, FactoryReset }

	// BluetoothLE reports Success and Dll waits for Ok: one result under two names, and the default.
	public enum BleResult { Ok, Success = Ok, Error, ServiceOrCharacteristicNotObtained }

	// In the order of BluetoothMessage's names.
	public enum MessageType { Log, Error, Warning, Information }

	public enum OutFormat { Hex, Int8, UInt8, UInt16, UInt32, String, Reason, BattProperties, BattInfo, AcqSatus, AcqInfo, UartParameters, MemoryCard, Info }

	// Channels and samples of one acquisition packet, set when the model is read.
	class Pkts
	{
		public int ChannelsCount;
		public int SamplesCount;
	}

	// A record on the memory card.
	[StructLayout(LayoutKind.Sequential, Pack = 1)]
	struct RecordInfo
	{
		public uint Size;
		// Seconds since 1970.
		public uint Time;
	}

	// Action on a record: 0 list, 1 information, 2 data, 3 delete.
	[StructLayout(LayoutKind.Sequential, Pack = 1)]
	struct RecordAction
	{
		public byte Id;
		public byte Action;
	}

	// Header of a device memory request.
	[StructLayout(LayoutKind.Sequential, Pack = 1)]
	struct DeviceMemory
	{
		public byte Mode;
		public byte Page;
		public byte Size;

		public DeviceMemory(byte mode, byte page, byte size)
		{
			Mode = mode;
			Page = page;
			Size = size;
		}
	}

	// An event record as the device notifies it.
	[StructLayout(LayoutKind.Sequential, Pack = 1)]
	struct t_Event
	{
		[StructLayout(LayoutKind.Sequential, Pack = 1)]
		public struct Axes
		{
			public short X;
			public short Y;
			public short Z;
		}

		public byte Type;
		public byte Value;
		public ushort Number;
		public uint Counter;
		public Axes Acceleration;
	}
}
