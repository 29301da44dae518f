/*
 * Connects to a Bluetooth LE device by address, discovers a fixed list of GATT services and caches
 * their characteristics by UUID. It then offers reads, signed writes and notification streams to
 * callers through the single UpdateEventHandler event. Open takes the address from the device
 * name, and DeviceOpen walks the services, passing each characteristic to AddCharacteristic.
 * AddCharacteristic stores it, subscribes to the data and events notifications, and starts the
 * identity reads that set the model and packet layout. Every write goes through SetCharacteristic,
 * which appends a signature, and every read goes through GetCharacteristic, which decodes by
 * format and name and raises an event. ReceiveData unpacks delta-compressed sample packets, and
 * record download chains reads until the device returns an empty value.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using System.Runtime.InteropServices;
using System.Security.Cryptography;
using System.Threading.Tasks;
using Windows.Storage.Streams;
using System.IO;
using System.Diagnostics;
using System.Threading;
using dordero;
using nb2log;
using Windows.Devices.Bluetooth.Advertisement;
using System.Net.NetworkInformation;
using Windows.Devices.Bluetooth;
using Windows.Devices.Bluetooth.GenericAttributeProfile;
using Windows.Storage;

namespace elririo
{
	/// <summary>
	/// Holds at most one device connection; the state below is shared by the async read/write
	/// helpers, the GATT notification handlers and the record-download thread.
	/// </summary>
	class BluetoothLE
	{
		/// <summary>
		/// A value's numeric code is sent as the first byte of a command write, so the order of
		/// members matters; CmdTurnOff is 5.
		/// </summary>
		enum Command       { CmdSetLed, CmdAcquisitionStart, CmdAcquisitionStop, CmdConnectionClose, CmdFactoryReset, CmdTurnOff, CmdClearStats, CmdUnprotect, CmdSetWaveformFreq };
		/// <summary>
		/// Command set used when IsInitialModel is false; members are cast to Command before
		/// sending, so CmdUnprotect goes out as byte 128 and CmdSetWaveformFreq as 10.
		/// </summary>
		enum Command21     { CmdSetLed, CmdAcquisitionStart, CmdAcquisitionStop, CmdConnectionClose, CmdFactoryReset, CmdTurnOff, CmdSetScheme, CmdRecordStart, CmdRecordStop, CmdPowerManagement, CmdSetWaveformFreq = 10, CmdUnprotect = 128 };
		enum AdditionalInformation { NoInformation, CheckElectrodes, GetReady };
		enum AcquisitionState      { Wait, Acquisition };
		enum CharacteristicPart    { FullOrPart1, Part2};
		enum MemoryMode            { MemoryRead, MemoryWrite };

		public  bool Calibrated = false;
		/// <summary>
		/// Filled from the Firmware revision read; GetVersion needs at least three dot-separated
		/// numeric parts.
		/// </summary>
		string Version = "0.0.0";

		/// <summary>
		/// Replaced on each AcquisitionStart and refreshed by ReceiveData about every 1.5 s.
		/// </summary>
		public t_nb2DataStatus DataStatus = new t_nb2DataStatus();

		public event EventHandler<UpdateEventArgs> UpdateEventHandler;

		/// <summary>
		/// Bit n enables channel n; a cleared bit makes ReceiveData consume no bytes for that
		/// channel and output int.MaxValue. All bits are set by default.
		/// </summary>
		uint EnabledChannels = 0xFFFFFFFF;

		/// <summary>
		/// DeviceOpen queries these in order and splits its open timeout evenly across them; its
		/// success check also expects this many services.
		/// </summary>
		private static readonly Guid[] servicesGuids = {
			new Guid("00001800-0000-1000-8000-00805f9b34fb"), // Generic Access
			new Guid("00001801-0000-1000-8000-00805f9b34fb"), // Generic Attribute
			new Guid("0000180a-0000-1000-8000-00805f9b34fb"), // Device Information
			new Guid("0000180f-0000-1000-8000-00805f9b34fb"),
			new Guid("5775ab91-ee53-57e1-a77b-1c87183bd78c"),
			new Guid("a183c5a7-1e93-8deb-a113-e8d5bb5581db"), // DFU
			new Guid("1d14d6ee-fd63-4fa1-bfa4-8f47b42119f0")
		};

		/// <summary>
		/// All characteristic UUIDs are lowercase because AddCharacteristic keys the dictionary by
		/// the lowercased UUID string, and lookups must match exactly.
		/// </summary>
		private static string characteristicProd             = "ae9d7315-73b3-5375-9ad5-b58c11d7c353";
		private static string characteristicCalib            = "13553757-7d95-5fd9-91b3-87cf759abc79";
		private static string characteristicCommand          = "7395ca15-5997-5a1b-a138-75a7a573b8e5";
		private static string characteristicUserMemory       = "7589b935-13d1-15b7-a187-ab5117c75e7a";
		private static string characteristicUsageStats       = "57553c58-d573-5ab5-93aa-f3a17cac1559";
		private static string characteristicDevReason        = "a9b157a1-5827-5553-9ba5-5f5ff8f8e173";
		private static string characteristicBattProperties   = "5c979c9f-a1ac-5715-9a1b-f81a581179d9";
		private static string characteristicBattInfo         = "f9a811a9-dae3-5bb3-81c8-a11893c8e817";
		private static string characteristicAcqData          = "75851135-953a-7739-c781-5a935531397a";
		private static string characteristicAcqEvents        = "f553739f-9f1f-538d-a7d3-cd987b395eb5";
		private static string characteristicAcqImpedance     = "7cece531-5773-5598-b885-5c193377de57";
		private static string characteristicAcqStatus        = "a397cc38-e8c3-5d7c-9353-31bae53881ff";
		private static string characteristicAcqInfo          = "5a9d117e-cc13-5335-bcc1-815ad175588c";
		private static string characteristicMassStorageRecords = "53cb1a59-779a-5373-8ed5-5a1e18efb39f";
		private static string characteristicMemoryCard       = "c591755e-9773-518c-a58d-f7198e93a357";
		private static string characteristicUartParameters   = "adc71e59-a177-553f-87c8-5a5351ccd515";
		private static string characteristicUartRead         = "713319ac-cb37-5c87-987d-8ba753793155";
		private static string characteristicUartWrite        = "751ae5a3-837e-5a5f-9fd8-1f1ec35771ae";

		/// <summary>
		/// Keyed by lowercase UUID string; filled during DeviceOpen and emptied by
		/// ClearCollections.
		/// </summary>
		private Dictionary<string, GattCharacteristic> characteristics = new Dictionary<string, GattCharacteristic>();

		private BluetoothLEAdvertisementWatcher Watcher { get; set; }

		string deviceName = String.Empty;

		/// <summary>
		/// Set by every Info read; its Size gates DataStart and is the denominator of the download
		/// progress percentage.
		/// </summary>
		RecordInfo CurrentRecordInfo = new RecordInfo();
		NumberFormatInfo nfi = new NumberFormatInfo();
		/// <summary>
		/// Created per WaitEventThread call and set by the Info branch of GetCharacteristic to wake
		/// that thread.
		/// </summary>
		AutoResetEvent signalEvent;
		public Production Production = new Production();
		public Pkts pkts = new Pkts();
		/// <summary>
		/// hiCounter extends the 16-bit packet counter; bytesCount and samplesCount accumulate only
		/// between rate reports; recordBytesCount counts downloaded record bytes.
		/// </summary>
		uint hiCounter, pktCounter, bytesCount, samplesCount, errorsCount, recordBytesCount;
		BluetoothConnectionStatus ConnectionStatus;
		/// <summary>
		/// Guards against subscribing ConnectionStatusChanged twice and tells
		/// ClearBluetoothLEDevice whether to unsubscribe.
		/// </summary>
		bool ConnectionStatusChangedEvent = false;
		List<GattDeviceService> ServiceCollection = new List<GattDeviceService>();
		BluetoothLEDevice bluetoothLeDevice = null;
		Stopwatch recordStartTime;
		MemoryStream recordData;
		int recordId;
		/// <summary>
		/// Last decoded value per channel, kept across packets, used as the base for 1- and 2-byte
		/// deltas.
		/// </summary>
		int[] prev = new int[Dll.Const.ChannelsCountMax];
		/// <summary>
		/// Times the rate window; restarted by AcquisitionStart and after each report.
		/// </summary>
		Stopwatch watch = new Stopwatch();

		/// <summary>
		/// Picks the first layout: these models use Command, CalibrationDev, 16 channels with 4
		/// samples per packet and 32-bit delta maps. The others use Command21, CalibrationDev21, 21
		/// channels with 3 samples and 64-bit maps.
		/// </summary>
		public bool IsInitialModel()
		{
			switch (Production.Model)
			{
				case Model.NB2_EEG16:
				case Model.NB2_EEG16PB:
					return true;
			}
			return false;
		}

		protected virtual void OnUpdate(UpdateEventArgs e)
		{
			var handler = UpdateEventHandler;
			if (UpdateEventHandler != null)
			{
				// While disconnected, every event except Disconnected is dropped, so late async
				// results do not reach listeners after the link is lost.
				if (ConnectionStatus != BluetoothConnectionStatus.Disconnected || e.eventType == EventType.Disconnected) handler(this, e);
			}
		}

		/// <summary>
		/// Runs data through the transform in one pass; FlushFinalBlock is required before ToArray,
		/// or the last block would never be written to the stream.
		/// </summary>
		private byte[] PerformCryptography(byte[] data, ICryptoTransform cryptoTransform)
		{
			using (var memoryStream = new MemoryStream())
			using (var cryptoStream = new System.Security.Cryptography.CryptoStream(memoryStream, cryptoTransform, System.Security.Cryptography.CryptoStreamMode.Write))
			{
				cryptoStream.Write(data, 0, data.Length);
				cryptoStream.FlushFinalBlock();

				return memoryStream.ToArray();
			}
		}

		/// <summary>
		/// Builds the signature appended to each write: SHA-256 of data (32 bytes) encrypted with
		/// AES-CBC and a zero IV. Since 32 bytes are exactly two 16-byte blocks, zero padding adds
		/// nothing and sign always comes out 32 bytes long. The passed-in array is replaced, so its
		/// initial length is irrelevant.
		/// </summary>
		private void SignData(byte[] data, ref byte[] sign)
		{
			// Key
			byte[] Key = new byte[16]; // placeholder for the 128-bit signing key

			// Calculate SHA256
			byte[] SHA256array;
			using (SHA256 sha = SHA256.Create()) SHA256array = sha.ComputeHash(data);

			// set the key
			using (var aes = Aes.Create())
			{
				aes.Mode = CipherMode.CBC;
				aes.KeySize = Key.Length * 8;
				aes.BlockSize = 128;
				aes.FeedbackSize = 128;
				aes.Padding = PaddingMode.Zeros; // Default: PKCS7
				aes.Key = Key;
				// Initialization Vector equal to zero vector
				byte[] IV = new byte[aes.BlockSize / 8];
				aes.IV = IV;

				using (var cryptoTransform = aes.CreateEncryptor(aes.Key, aes.IV))
				{
					sign = PerformCryptography(SHA256array, cryptoTransform);
				}
			}
		}

		public void SetDeviceName (string DeviceName)
		{
			deviceName = DeviceName;
		}

		/// <summary>
		/// Despite being async void, it blocks on Wait until DeviceOpen finishes, so discovery
		/// completes before Open returns.
		/// </summary>
		public async void Open()
		{
			UpdateEventArgs args;
			// The address is the fifth dash-separated token read as a decimal ulong. For
			// "a-b-c-d-123456" s[4] is "123456"; with fewer than five tokens or a non-numeric
			// token num stays 0.
			string[] s = deviceName.Split(new[] { '-' }, StringSplitOptions.RemoveEmptyEntries);
			ulong num = 0;

			if (s.Length > 4 && !UInt64.TryParse(s[4], out num)) num = 0;
			if (num != 0)
			{
				Task.Run(async () =>
				{
					await DeviceOpen(num);
				}).Wait();
			}
			else
			{
				// A name without a usable address is reported at once as a failed Open event.
				ConnectionStatus = BluetoothConnectionStatus.Disconnected;
				args = new UpdateEventArgs();
				args.eventType = EventType.Open;
				args.result = BleResult.Error;
				OnUpdate(args);
			}
		} // Open

		/// <summary>
		/// Tears down without sending the close command; exceptions from teardown are swallowed.
		/// </summary>
		public void Clear()
		{
			if (Watcher != null) Watcher.Stop();
			try { ClearBluetoothLEDevice(); }
			catch { }
		}

		public void Close()
		{
			if (Watcher != null) Watcher.Stop();
			// SetCharacteristic returns at its first await, so teardown below starts without
			// waiting for this write's result.
			SendCommand(Command.CmdConnectionClose);

			try { ClearBluetoothLEDevice(); }
			catch { }
		} // Close

		/// <summary>
		/// The names array is indexed by the MessageType value, so its order must match that enum:
		/// Log, Error, Warning, Information.
		/// </summary>
		private void BluetoothMessage(string str, MessageType mt)
		{
			string[] names = new string[] { "Log", "Error", "Warning", "Information" };
			Log.Put(1, "BLE " + names[(int)mt] + ", " + str);
		} // BluetoothMessage

		public void BluetoothLog(string str)
		{
			BluetoothMessage(str, MessageType.Log);
		} // BluetoothLog

		public void BluetoothWarn(string str)
		{
			BluetoothMessage(str, MessageType.Warning);
		} // BluetoothWarn

		public void BluetoothError(string str)
		{
			BluetoothMessage(str, MessageType.Error);
		} // BluetoothError

		/// <summary>
		/// Maps the display names used by callers to the event type a read raises; any other name,
		/// such as "Model number" or "Reason", yields EventType.Empty.
		/// </summary>
		private EventType GetEventTypeFromCharacteristicName(string characteristicName)
		{
			var eventType = EventType.Empty;
			switch (characteristicName)
			{
				case "Production":
				eventType = EventType.Production;
				break;
				case "Calibration":
				eventType = EventType.Calibration;
				break;
				case "UsageStats":
				eventType = EventType.UsageStats;
				break;
				case "Records":
				eventType = EventType.Record;
				break;
				case "Impedance":
				eventType = EventType.Imp;
				break;
				case "Memory":
				eventType = EventType.Memory;
				break;
				case "Battery properties":
				eventType = EventType.Batt;
				break;
				case "Acquisition status":
				eventType = EventType.AcqStatus;
				break;
				case "Acquisition information":
				eventType = EventType.AcqInfo;
				break;
				case "Battery info":
				case "MemoryCard":
				case "UartParameters":
				case "UartRead":
				eventType = EventType.Result;
				break;
			}
			return eventType;
		}

		/// <summary>
		/// Reads a cached characteristic uncached and decodes it according to format and, for Hex,
		/// characteristicName. Most branches raise one event with Error preset and switch it to
		/// Success only when the byte count matches the target structure. Missing or non-readable
		/// characteristics return without any event. The String, Int8, UInt8, UInt16, UInt32 and
		/// Reason formats only log or update fields.
		/// </summary>
		private async void GetCharacteristic(string charact, string characteristicName, OutFormat format)
		{
			UpdateEventArgs Event;

			// Returns early only when the link is not connected while Dll.DeviceOpened is set;
			// otherwise the read is attempted regardless of status.
			if (ConnectionStatus != BluetoothConnectionStatus.Connected && Dll.DeviceOpened) return;
			Event = new UpdateEventArgs();
			Event.result = BleResult.Error;
			Event.eventType = GetEventTypeFromCharacteristicName(characteristicName);

			var characteristic = default(GattCharacteristic);
			if (characteristics.ContainsKey(charact)) characteristic = characteristics[charact];
			if (characteristic == null) return;

			var properties = characteristic.CharacteristicProperties;
			if (properties.HasFlag(GattCharacteristicProperties.Read))
			{
				GattReadResult result = null;
				try
				{
					result = await characteristic.ReadValueAsync(BluetoothCacheMode.Uncached);
				}
				catch (Exception ex)
				{
					BluetoothLog("Exception: characteristic.ReadValueAsync() error. " + ex.Message);
					OnUpdate(Event);
				}

				if (result != null)
				{
					if (result.Status == GattCommunicationStatus.Success)
					{
						var reader = DataReader.FromBuffer(result.Value);
						var input = new byte[reader.UnconsumedBufferLength];
						reader.ReadBytes(input);
						switch (format)
						{
							case OutFormat.Hex:
							{
								// Expects 4 bytes per channel, so with 21 channels an 84-byte
								// value becomes a uint[21]; any other length gives an Error event.
								if (characteristicName.Equals("Impedance"))
								{
									var arr = new uint[pkts.ChannelsCount];
									Event.result = BleResult.Error;
									if (input.Length == arr.Length * 4)
									{
										System.Buffer.BlockCopy(input, 0, arr, 0, input.Length);
										Event.obj = arr;
										Event.result = BleResult.Success;
									}
									OnUpdate(Event);
								}
								if (characteristicName.Equals("Production"))
								{
									// The raw bytes are mapped into a new Production only when the
									// length equals its marshalled size; the public Production
									// field is not changed here.
									var Prod = new Production();
									var arr = new Byte[Marshal.SizeOf(Prod)];
									if (input.Length == arr.Length)
									{
										Array.Copy(input, 0, arr, 0, arr.Length);
										object obj = Prod;
										Utils.ByteArrayToStructure(arr, ref obj);
										Event.obj = obj;
										Event.result = BleResult.Success;
									}
									else
									{
										BluetoothWarn(characteristicName + ": not read");
									}
									OnUpdate(Event);
								}
								if (characteristicName.Equals("Calibration"))
								{
									// The expected calibration layout depends on the model read
									// earlier, so Model number must be read before Calibration to
									// size the check correctly.
									object obj;
									Calibrated = false;
									if (IsInitialModel())
									{
										obj = new CalibrationDev();
									}
									else
									{
										obj = new CalibrationDev21();
									}
									if (input.Length == Marshal.SizeOf(obj))
									{
										Utils.ByteArrayToStructure(input, ref obj);
										Event.obj = obj;
										Event.result = BleResult.Success;
									}
									else
									{
										BluetoothWarn(characteristicName + ": not read");
									}
									OnUpdate(Event);
								}
								if (characteristicName.Equals("UsageStats"))
								{
									t_nb2UsageStats stats = new t_nb2UsageStats();
									if (input.Length == Marshal.SizeOf(stats))
									{
										object obj = stats;
										Utils.ByteArrayToStructure(input, ref obj);
										Event.obj = obj;
										Event.result = BleResult.Success;
									}
									else
									{
										BluetoothWarn(characteristicName + ": not read");
									}
									OnUpdate(Event);
								}
								// Each non-empty chunk is appended to recordData and immediately
								// triggers another DataRead, so the download keeps reading until
								// the device returns an empty value.
								if (characteristicName.Equals("Records"))
								{
									if (input.Length > 0)
									{
										recordBytesCount += (uint)input.Length;
										// Progress is logged only when the running byte total is
										// an exact multiple of 2420.
										if (recordBytesCount % 2420 == 0)
										{
											BluetoothLog((100 * recordBytesCount / CurrentRecordInfo.Size).ToString() + " %");
										}
        								recordData.Write(input, 0, input.Length);
										DataRead();
									}
									else
									{
										// An empty read ends the download: throughput is computed
										// from the record's stated Size, and the whole stream is
										// reported with the id saved by GetInfo.
										recordStartTime.Stop();
										double deltaTime = recordStartTime.Elapsed.TotalMilliseconds / 1000.0;
										BluetoothLog("100 %");
										BluetoothLog((CurrentRecordInfo.Size / 1024.0 / deltaTime).ToString("F02") + " kBps");
        								Event.obj = recordData;
										Event.id = recordId;
        								Event.result = BleResult.Success;
        								OnUpdate(Event);
										// Leaves the format switch at once, skipping the Memory
										// and UartRead checks.
										break;
									}
								}
								if (characteristicName.Equals("Memory"))
								{
									// The reply carries its payload length in byte 2 and the
									// payload from byte 3. For example, 10 bytes with input[2] ==
									// 7 yields 7 bytes; a declared length longer than the bytes
									// present gives an Error event.
									if (input.Length > 2 && input.Length - 3 >= input[2])
									{
										var arr = new Byte[input[2]];
										System.Buffer.BlockCopy(input, 3, arr, 0, arr.Length);
										Event.obj = arr;
										Event.result = BleResult.Success;
									}
									else
									{
										Event.result = BleResult.Error;
									}
									OnUpdate(Event);
								}
								// UART reads are passed through unparsed and always reported as
								// Success.
								if (characteristicName.Equals("UartRead"))
								{
									Event.obj = input;
									Event.result = BleResult.Success;
									OnUpdate(Event);
								}
							}
							break;
							case OutFormat.Int8:			BluetoothLog(characteristicName + ":" + Utils.ByteArrayToStr(input, format)); break;
							// Reads a 32-bit value from the first four bytes of the reply.
							case OutFormat.Reason:
							{
								UInt32 conn_close_reason = BitConverter.ToUInt32(input, 0);
								BluetoothLog("Reason for closing the previous connection: " + conn_close_reason.ToString());
							}
							break;
							case OutFormat.UInt8:			BluetoothLog(characteristicName + ":" + Utils.ByteArrayToStr(input, format)); break;
							// Only an exactly two-byte value is decoded; anything else is logged
							// as not set.
							case OutFormat.UInt16:			if (input.Length == 2) BluetoothLog(characteristicName + ": " + BitConverter.ToUInt16(input, 0)); else BluetoothLog(characteristicName + ": not set"); break;
							case OutFormat.UInt32:			BluetoothLog(characteristicName + ": " + BitConverter.ToUInt32(input, 0)); break;
							case OutFormat.String:
							{
								// The model arrives as decimal text and is cast to Model. An empty
								// value gives MODEL_NOT_SET, which is not an initial model and so
								// selects the 21-channel, 3-sample layout.
								if (characteristicName.Equals("Model number"))
								{
									if (input.Length > 0)
									{
										Production.Model = (Model)uint.Parse(System.Text.Encoding.UTF8.GetString(input));
									}
									else
									{
										Production.Model = Model.MODEL_NOT_SET;
									}
									if (IsInitialModel())
									{
										pkts.ChannelsCount = 16;
										pkts.SamplesCount = 4;
									}
									else
									{
										pkts.ChannelsCount = 21;
										pkts.SamplesCount = 3;
									}
								}
								if (characteristicName.Equals("Serial number"))
								{
									// Serial number is decimal text parsed as UInt32.
									Production.SerialNumber = UInt32.Parse(System.Text.Encoding.UTF8.GetString(input));
								}
								if (characteristicName.Equals("Firmware revision"))
								{
                                    Version = System.Text.Encoding.UTF8.GetString(input);
								}
								BluetoothLog(characteristicName + ": " + System.Text.Encoding.UTF8.GetString(input));
							}
							break;
							case OutFormat.BattProperties:
							{
								t_nb2BatteryProperties battProperties = new t_nb2BatteryProperties();
								object obj = battProperties;
								if (input.Length == Marshal.SizeOf(battProperties))
								{
									Utils.ByteArrayToStructure(input, ref obj);
									battProperties = (t_nb2BatteryProperties)obj;
									Event.obj = battProperties;
									Event.result = BleResult.Success;
									BluetoothWarn(characteristicName + ": read");
								}
								else
								{
									BluetoothWarn(characteristicName + ": not read");
								}
								OnUpdate(Event);
							}
							break;
							case OutFormat.BattInfo:
							{
								t_nb2BatteryInformation battInfo = new t_nb2BatteryInformation();
								object obj = battInfo;
								if (input.Length == Marshal.SizeOf(battInfo))
								{
									Utils.ByteArrayToStructure(input, ref obj);
									battInfo = (t_nb2BatteryInformation)obj;
									BluetoothLog(characteristicName + ":");
									BluetoothLog("  Time = " + battInfo.Time + " min");
									BluetoothLog("  State = " + battInfo.State + " %");
									Event.obj = battInfo;
									Event.result = BleResult.Success;
									BluetoothWarn(characteristicName + ": read");
								}
								else
								{
									BluetoothWarn(characteristicName + ": not read");
								}
								OnUpdate(Event);
							}
							break;
							case OutFormat.AcqSatus:
							{
								t_nb2AcquisitionStatus acqSatus = new t_nb2AcquisitionStatus();
								object obj = acqSatus;
								if (input.Length == Marshal.SizeOf(acqSatus))
								{
									Utils.ByteArrayToStructure(input, ref obj);
									acqSatus = (t_nb2AcquisitionStatus)obj;
									Event.obj = acqSatus;
									Event.result = BleResult.Success;
									BluetoothWarn(characteristicName + ": read");
								}
								else
								{
									BluetoothWarn(characteristicName + ": not read");
								}
								OnUpdate(Event);
							}
							break;
							case OutFormat.AcqInfo:
							{
								t_nb2Record Record = new t_nb2Record();
								object obj = Record;
								if (input.Length == Marshal.SizeOf(Record))
								{
									Utils.ByteArrayToStructure(input, ref obj);
									Record = (t_nb2Record)obj;
									Event.obj = Record;
									Event.result = BleResult.Success;
									BluetoothWarn(characteristicName + ": read");
								}
								else
								{
									BluetoothWarn(characteristicName + ": not read");
								}
								OnUpdate(Event);
							}
							break;
							case OutFormat.UartParameters:
							{
								t_nb2UartParameters uartParameters = new t_nb2UartParameters();
								object obj = uartParameters;
								if (input.Length == Marshal.SizeOf(uartParameters))
								{
									Utils.ByteArrayToStructure(input, ref obj);
									uartParameters = (t_nb2UartParameters)obj;
									BluetoothLog(characteristicName + ":");
									BluetoothLog("  BaudRate = " + uartParameters.BaudRate);
									BluetoothLog("  StopBits = " + uartParameters.StopBits);
									BluetoothLog("  ParityType = " + uartParameters.ParityType);
									Event.obj = uartParameters;
									Event.result = BleResult.Success;
									BluetoothWarn(characteristicName + ": read");
								}
								else
								{
									BluetoothWarn(characteristicName + ": not read");
								}
								OnUpdate(Event);
							}
							break;
							case OutFormat.MemoryCard:
							{
								t_nb2MemoryCardInformation memCard = new t_nb2MemoryCardInformation();
								object obj = memCard;
								if (input.Length == Marshal.SizeOf(memCard))
								{
									Utils.ByteArrayToStructure(input, ref obj);
									memCard = (t_nb2MemoryCardInformation)obj;
									BluetoothLog(characteristicName + ":");
									BluetoothLog("  Capacity = " + (memCard.Capacity / 1024.0 / 1024.0).ToString("F01") + " GB");
									BluetoothLog("  Available = " + (memCard.Available / 1024.0 / 1024.0).ToString("F01") + " GB");
									Event.obj = obj;
									Event.result = BleResult.Success;
								}
								else
								{
									BluetoothWarn(characteristicName + ": not read");
								}
								OnUpdate(Event);
							}
							break;
							// Record information read after a Records action. The waiting thread
							// is signalled even on a size mismatch, and CurrentRecordInfo is then
							// replaced by a freshly constructed RecordInfo.
							case OutFormat.Info:
							{
								RecordInfo info = new RecordInfo();
								object obj = info;
								if (input.Length == Marshal.SizeOf(info))
								{
									Utils.ByteArrayToStructure(input, ref obj);
									info = (RecordInfo)obj;
									// Time holds seconds since the Unix epoch.
									DateTime date = new DateTime(1970, 1, 1).AddSeconds(info.Time);
									BluetoothLog(characteristicName + ":");
									BluetoothLog("  Size = " + (info.Size / 1024.0).ToString("F02") + " kB");
									BluetoothLog("  Date = " + date.ToString("yyyy.MM.dd HH:mm:ss"));
								}
								else
								{
									BluetoothWarn(characteristicName + ": not read");
								}
								CurrentRecordInfo = info;
								recordBytesCount = 0;
								if (signalEvent != null) signalEvent.Set();
							}
							break;
						}
					}
					else
					{
						OnUpdate(Event);
					}
				}
			}
		}

		/// <summary>
		/// Writes data followed by its 32-byte signature, so a one-byte command goes out as 33
		/// bytes. Nothing is sent unless the link is Connected. A Result event follows only when
		/// the characteristic exists and is writable; a thrown or failed write raises it with
		/// Error.
		/// </summary>
		private async void SetCharacteristic(string charact, string characteristicName, byte[] data)
		{
			UpdateEventArgs Event;

			if (ConnectionStatus != BluetoothConnectionStatus.Connected) return;
			var cmd = new byte[1];
			var writer = new DataWriter();
			var characteristic = default(GattCharacteristic);

			if (characteristics.ContainsKey(charact)) characteristic = characteristics[charact];
			if (characteristic != null)
			{
				var properties = characteristic.CharacteristicProperties;
				if (properties.HasFlag(GattCharacteristicProperties.Write))
				{
					SignData(data, ref cmd);
					writer.WriteBytes(data);
					writer.WriteBytes(cmd);
					GattWriteResult result = null;
					try
					{
						result = await characteristic.WriteValueWithResultAsync(writer.DetachBuffer());
					}
					catch (Exception ex)
					{
						BluetoothLog("Exception: characteristic.WriteValueWithResultAsync() error. " + ex.Message);
					}
					Event = new UpdateEventArgs();
					Event.eventType = EventType.Result;
					Event.result = BleResult.Error;
					if (result != null)
					{
						if (result.Status == GattCommunicationStatus.Success)
						{
							Event.result = BleResult.Success;
						}
						else
						{
							BluetoothLog("Characteristic \"" + characteristicName + "\" write error, status = " + result.Status.ToString());
						}
					}
					OnUpdate(Event);
				}
			}
			else
			{
				BluetoothLog("Characteristic \"" + characteristicName + "\" not present");
			}
		}

		/// <summary>
		/// Sends the bare command code as a one-byte payload.
		/// </summary>
		private void SendCommand(Command cmd)
		{
			var data = new Byte[] { (Byte)cmd };
			SetCharacteristic(characteristicCommand, "Command", data);
		}

		/// <summary>
		/// Payload is the command byte then the parameters; TurnOff(10) sends {5, 10} plus the
		/// signature.
		/// </summary>
		private void SendCommandExt(Command cmd, byte[] param)
		{
			var data = new Byte[param.Length + 1];
			data[0] = (Byte)cmd;
			Array.Copy(param, 0, data, 1, param.Length);
			SetCharacteristic(characteristicCommand, "Command", data);
		}

		/// <summary>
		/// Mirrors the device's status into ConnectionStatus, which every read and write checks,
		/// and raises Disconnected only for that state.
		/// </summary>
		private void BluetoothLEDevice_ConnectionStatusChanged(BluetoothLEDevice sender, object args)
		{
			var Event = new UpdateEventArgs();
			ConnectionStatus = sender.ConnectionStatus;
			BluetoothLog("ConnectionStatusChanged: ConnectionStatus " + ConnectionStatus.ToString());
			if (ConnectionStatus == BluetoothConnectionStatus.Disconnected)
			{
				Event.eventType = EventType.Disconnected;
				OnUpdate(Event);
			}
		}

		/// <summary>
		/// Disposes the device, so after this a new DeviceOpen must run before any read or write
		/// finds a characteristic.
		/// </summary>
		private void ClearCollections()
		{
			characteristics.Clear();
			ServiceCollection.Clear();
			if (bluetoothLeDevice != null)
			{
				bluetoothLeDevice.Dispose();
				bluetoothLeDevice = null;
			}
			GC.Collect();
		}

		/// <summary>
		/// Unsubscribes from connection and notification events, closes active GATT sessions and
		/// disposes services before dropping the caches.
		/// </summary>
		private void ClearBluetoothLEDevice()
		{
			if (bluetoothLeDevice != null && ConnectionStatusChangedEvent)
			{
				bluetoothLeDevice.ConnectionStatusChanged -= BluetoothLEDevice_ConnectionStatusChanged;
				ConnectionStatusChangedEvent = false;
			}
			// For initial models with Dll.DeviceOpened set, only the status handler is removed;
			// services, characteristics and notifications stay in place.
			if (IsInitialModel() && Dll.DeviceOpened) return;
			BluetoothLog("ClearBluetoothLEDevice");
			if (characteristics.ContainsKey(characteristicAcqData)) characteristics[characteristicAcqData].ValueChanged -= ReceiveData;
			if (characteristics.ContainsKey(characteristicAcqEvents)) characteristics[characteristicAcqEvents].ValueChanged -= ReceiveEvents;
			try
			{
				foreach (GattDeviceService service in ServiceCollection.ToArray())
				{
					if (service != null)
					{
						BluetoothLog("Service " + service.Uuid.ToString() + ": " + service.Session.SessionStatus.ToString());
						if (service.Session.SessionStatus == GattSessionStatus.Active) service.Session.Dispose();
						service.Dispose();
					}
				}
			}
			catch (Exception ex)
			{
				BluetoothLog("Exception: ClearBluetoothLEDevice() error. " + ex.Message);
			}
			ClearCollections();
		}

		/// <summary>
		/// Packs major, minor and patch into one number as major &lt;&lt; 48 | minor &lt;&lt; 32 |
		/// patch, so "1.2.3" gives 0x0001000200000003.
		/// </summary>
		public ulong GetVersion()
		{
			string[] mas = Version.Split('.');
			BluetoothLog("GetVersion: " + mas[0] + ", " + mas[1] + ", " + mas[2]);
			return (Convert.ToUInt64(mas[0]) << 48) | (Convert.ToUInt64(mas[1]) << 32) | Convert.ToUInt64(mas[2]);
		}

		public void TurnOff(byte time)
		{
			var param = new Byte[] { time };
			SendCommandExt(Command.CmdTurnOff, param);
		}

		public void SetLed(byte led)
		{
			var param = new Byte[] { led };
			SendCommandExt(Command.CmdSetLed, param);
		}

		/// <summary>
		/// The frequency is sent as two bytes in machine byte order after the model-specific
		/// command code, 8 or 10.
		/// </summary>
		public void SetImpedanceFrequency(UInt16 freq)
		{
			if (IsInitialModel()) SendCommandExt(Command.CmdSetWaveformFreq, BitConverter.GetBytes(freq));
			else                  SendCommandExt((Command)Command21.CmdSetWaveformFreq, BitConverter.GetBytes(freq));
		}

		/// <summary>
		/// Always uses the Command21 power-management code 9 with parameters {0, state}, whatever
		/// the model.
		/// </summary>
		public void SetAvdd(byte state)
		{
			var param = new Byte[]{0,state};
			SendCommandExt((Command)Command21.CmdPowerManagement, param);
		}

		public void FactoryReset()
		{
			BluetoothLog("Factory reset started");
			SendCommand(Command.CmdFactoryReset);
		}

		public void GetBattery()
		{
			GetCharacteristic(characteristicBattProperties, "Battery properties", OutFormat.BattProperties);
		}

		public void GetBatteryInfo()
		{
			GetCharacteristic(characteristicBattInfo, "Battery info", OutFormat.BattInfo);
		}

		public void GetAcquisitionStatus()
		{
			GetCharacteristic(characteristicAcqStatus, "Acquisition status", OutFormat.AcqSatus);
		}

		public void GetRecordInformation()
		{
			GetCharacteristic(characteristicAcqInfo, "Acquisition information", OutFormat.AcqInfo);
		}

		public void GetImpedance()
		{
			GetCharacteristic(characteristicAcqImpedance, "Impedance", OutFormat.Hex);
		}

		public void GetProd()
		{
			GetCharacteristic(characteristicProd, "Production", OutFormat.Hex);
		}

		public void SetProd(byte[] prod)
		{
			SetCharacteristic(characteristicProd, "Production", prod);
		}

		public void GetCalibration()
		{
			GetCharacteristic(characteristicCalib, "Calibration", OutFormat.Hex);
		}

		public void SetCalibration(byte[] calib)
		{
			SetCharacteristic(characteristicCalib, "Calibration", calib);
		}

		/// <summary>
		/// Sends a read request for page 0, then reads the reply. The size field is one byte, so
		/// requests are capped at 168 bytes.
		/// </summary>
		public void GetUserMemory(UInt32 size)
		{
			DeviceMemory mem = new DeviceMemory((Byte)MemoryMode.MemoryRead, 0, (Byte)Math.Min(size, 168u));
			SetCharacteristic(characteristicUserMemory, "Memory", Utils.StructureToByteArray(mem));
			GetCharacteristic(characteristicUserMemory, "Memory", OutFormat.Hex);
		}

		public void SetUserMemory(Byte[] buff)
		{
			// Frame is three header bytes (mode, page, size) followed by the data; the size byte
			// holds buff.Length cast to Byte.
			DeviceMemory mem = new DeviceMemory((Byte)MemoryMode.MemoryWrite, 0, (Byte)buff.Length);
			var buf = new Byte[mem.Size + Marshal.SizeOf(mem)];
			buf[0] = mem.Mode;
			buf[1] = mem.Page;
			buf[2] = mem.Size;
			buff.CopyTo(buf, 3);
			SetCharacteristic(characteristicUserMemory, "Memory", buf);
		}

		/// <summary>
		/// Same as GetUserMemory but for a chosen page; page and size are truncated to one byte
		/// each.
		/// </summary>
		public void GetDevMemory(UInt32 page, UInt32 size)
		{
			DeviceMemory mem = new DeviceMemory((Byte)MemoryMode.MemoryRead, (Byte)page, (Byte)Math.Min(size, 168u));
			SetCharacteristic(characteristicUserMemory, "Memory", Utils.StructureToByteArray(mem));
			GetCharacteristic(characteristicUserMemory, "Memory", OutFormat.Hex);
		}

		/// <summary>
		/// Copies exactly size bytes from buff after the header, so buff must hold at least that
		/// many.
		/// </summary>
		public void SetDevMemory(Byte[] buff, UInt32 size, UInt32 page)
		{
			DeviceMemory mem = new DeviceMemory((Byte)MemoryMode.MemoryWrite, (Byte)page, (Byte)size);
			var buf = new Byte[mem.Size + Marshal.SizeOf(mem)];
			buf[0] = mem.Mode;
			buf[1] = mem.Page;
			buf[2] = mem.Size;
			for (int i = 0; i < mem.Size; i++)
			{
				buf[i + Marshal.SizeOf(mem)] = buff[i];
			}
			SetCharacteristic(characteristicUserMemory, "Memory", buf);
		}

		public void GetUsageStats()
		{
			GetCharacteristic(characteristicUsageStats, "UsageStats", OutFormat.Hex);
		}

		/// <summary>
		/// Sends the default RecordAction, then logs the reply as unsigned bytes without raising an
		/// event.
		/// </summary>
		public void GetList()
		{
			var act = new RecordAction();
			SetCharacteristic(characteristicMassStorageRecords, "Records", Utils.StructureToByteArray(act));
			GetCharacteristic(characteristicMassStorageRecords, "Records", OutFormat.UInt8);
		}

		/// <summary>
		/// Action 1 asks for one record's information. recordId is kept so the Record event at the
		/// end of a download carries it.
		/// </summary>
		public void GetInfo(int id)
		{
			var act = new RecordAction();
			recordId = id;
			act.Id = (byte)id;
			act.Action = 1;
			SetCharacteristic(characteristicMassStorageRecords, "Records", Utils.StructureToByteArray(act));
			GetCharacteristic(characteristicMassStorageRecords, "Records", OutFormat.Info);
		}

		/// <summary>
		/// Runs on its own thread so DataStart can block; waits at most 1000 ms for the Info read
		/// to signal.
		/// </summary>
		private void WaitEventThread(int id)
		{
			signalEvent = new AutoResetEvent(false);
			GetInfo(id);
			signalEvent.WaitOne(1000);
		}

		/// <summary>
		/// Fetches the record's information first and starts the transfer (action 2) only if its
		/// Size is positive. The returned flag tells the caller whether a download was started.
		/// </summary>
		public bool DataStart(int id)
		{
			var act = new RecordAction();
			act.Id = (byte)id;
			act.Action = 2;
			var thread = new Thread(() => { WaitEventThread(id); });
			thread.Start();
			// Polls every 100 ms until the info thread ends, either signalled or after its 1000 ms
			// timeout.
			while (thread.ThreadState != System.Threading.ThreadState.Stopped)
			{
				Thread.Sleep(100);
			}
			if (CurrentRecordInfo.Size > 0)
			{
				// A fresh stream and timer per download; the Records branch appends to this stream
				// and reports it when the transfer ends.
				recordData = new MemoryStream();
				recordStartTime = Stopwatch.StartNew();
				SetCharacteristic(characteristicMassStorageRecords, "Records", Utils.StructureToByteArray(act));
				return true;
			}
			return false;
		}

		/// <summary>
		/// Each call reads one chunk; the Records branch calls this again after every non-empty
		/// chunk.
		/// </summary>
		public void DataRead()
		{
			GetCharacteristic(characteristicMassStorageRecords, "Records", OutFormat.Hex);
		}

		/// <summary>
		/// Action 3 deletes; the following Info read also refreshes CurrentRecordInfo.
		/// </summary>
		public void Delete(int id)
		{
			var act = new RecordAction();
			act.Id = (byte)id;
			act.Action = 3;
			SetCharacteristic(characteristicMassStorageRecords, "Records", Utils.StructureToByteArray(act));
			GetCharacteristic(characteristicMassStorageRecords, "Records", OutFormat.Info);
		}

		public void GetMemoryCard()
		{
			GetCharacteristic(characteristicMemoryCard, "MemoryCard", OutFormat.MemoryCard);
		}

		public void GetUartParameters()
		{
			GetCharacteristic(characteristicUartParameters, "UartParameters", OutFormat.UartParameters);
		}

		public void SetUartParameters(t_nb2UartParameters uartParameters)
		{
			SetCharacteristic(characteristicUartParameters, "UartParameters", Utils.StructureToByteArray(uartParameters));
		}

		public void UartRead()
		{
			GetCharacteristic(characteristicUartRead, "UartRead", OutFormat.Hex);
		}

		public void UartWrite(byte[] data)
		{
			SetCharacteristic(characteristicUartWrite, "UartWrite", data);
		}

		public void SetEnabledChannels(uint enabled)
		{
			EnabledChannels = enabled;
		}

		/// <summary>
		/// Resets the packet and throughput counters before starting, so the first packet is
		/// expected to carry counter 1.
		/// </summary>
		public void AcquisitionStart(byte[] settings)
		{
			hiCounter = 0;
			pktCounter = 0;
			bytesCount = 0;
			samplesCount = 0;
			errorsCount = 0;
			DataStatus = new t_nb2DataStatus();
			watch.Restart();
			SendCommandExt(Command.CmdAcquisitionStart, settings);
		}

		/// <summary>
		/// Stops the rate timer first, so no new throughput report is computed from the time after
		/// the stop.
		/// </summary>
		public void AcquisitionStop()
		{
			watch.Stop();
			SendCommand(Command.CmdAcquisitionStop);
		}

		public void RecordStart(byte[] record)
		{
			// Logs the settings length before sending.
			Log.Put("RecordStart, len = {0}", record.Length);

			SendCommandExt((Command)Command21.CmdRecordStart, record);
		}

		public void RecordStop()
		{
			SendCommand((Command)Command21.CmdRecordStop);
		}

		/// <summary>
		/// Same payload for both models; only the command code differs, 7 or 128.
		/// </summary>
		public void Unprotect(byte[] data)
		{
			if (IsInitialModel()) SendCommandExt(Command.CmdUnprotect, data);
			else                  SendCommandExt((Command)Command21.CmdUnprotect, data);
		}

		/// <summary>
		/// Adds the characteristic to the dictionary before its first await, so DeviceOpen's count
		/// check sees every added characteristic. It then enables notifications for the data and
		/// events characteristics and starts identity and calibration reads.
		/// </summary>
		private async void AddCharacteristic(GattDeviceService service, GattCharacteristic characteristic)
		{
			if (ConnectionStatus != BluetoothConnectionStatus.Connected) return;
			characteristics[characteristic.Uuid.ToString().ToLower()] = characteristic;
			Log.Put("Add: " + characteristic.Uuid.ToString().ToLower());
			if (characteristic.Uuid.ToString().ToLower().Equals(characteristicAcqData))
			{
				var descriptorResult = await characteristics[characteristicAcqData].WriteClientCharacteristicConfigurationDescriptorAsync(GattClientCharacteristicConfigurationDescriptorValue.Notify);
				// The handler is attached only after the device accepts the Notify descriptor
				// write.
				if (descriptorResult == GattCommunicationStatus.Success) characteristics[characteristicAcqData].ValueChanged += ReceiveData;
			}
			if (characteristic.Uuid.ToString().ToLower().Equals(characteristicAcqEvents))
			{
				var descriptorResult = await characteristics[characteristicAcqEvents].WriteClientCharacteristicConfigurationDescriptorAsync(GattClientCharacteristicConfigurationDescriptorValue.Notify);
				if (descriptorResult == GattCommunicationStatus.Success) characteristics[characteristicAcqEvents].ValueChanged += ReceiveEvents;
			}
			// Service 0x180A is Device Information; the three prefixes are read as model, serial
			// and firmware strings.
			if (service.Uuid.ToString().ToUpper().StartsWith("0000180A"))
			{
				if (characteristic.Uuid.ToString().ToUpper().StartsWith("00002A24"))
				{
					GetCharacteristic(characteristic.Uuid.ToString(), "Model number", OutFormat.String);
				}
				if (characteristic.Uuid.ToString().ToUpper().StartsWith("00002A25"))
				{
					GetCharacteristic(characteristic.Uuid.ToString(), "Serial number", OutFormat.String);
				}
				if (characteristic.Uuid.ToString().ToUpper().StartsWith("00002A26"))
				{
					GetCharacteristic(characteristic.Uuid.ToString(), "Firmware revision", OutFormat.String);
				}
			}
			if (characteristic.Uuid.ToString().ToLower().Equals(characteristicDevReason.ToLower()))
			{
				GetCharacteristic(characteristicDevReason, "Reason", OutFormat.Reason);
			}

			if (characteristic.Uuid.ToString().ToLower().Equals(characteristicCalib.ToLower()))
			{
				// Refreshes ConnectionStatus from the device so the calibration read is skipped if
				// the link has dropped during discovery.
				if (bluetoothLeDevice != null) ConnectionStatus = bluetoothLeDevice.ConnectionStatus;
				else                           ConnectionStatus = BluetoothConnectionStatus.Disconnected;
				if (ConnectionStatus == BluetoothConnectionStatus.Connected) GetCharacteristic(characteristic.Uuid.ToString(), "Calibration", OutFormat.Hex);
			}
		}


		/// <summary>
		/// Opens the device by address and queries each service GUID in turn, each attempt
		/// cancelled after its share of the timeout. Only the first matching service is kept and
		/// its characteristics are added. The connection handler is then attached, and one Open
		/// event reports whether the expected service and characteristic counts were reached.
		/// </summary>
		private async Task DeviceOpen(ulong BluetoothAddress)
		{
			var args = new UpdateEventArgs();
			var gattServiceResult = default(GattDeviceServicesResult);

			bluetoothLeDevice = await BluetoothLEDevice.FromBluetoothAddressAsync(BluetoothAddress);
			if (bluetoothLeDevice != null)
			{
				var serv = default(GattDeviceService);
				ServiceCollection.Clear();
				{
					// Per-service timeout in milliseconds; for example, with Dll.OpenTimeoutS = 14
					// and seven GUIDs each query may take 2000 ms.
					long TimeOut = 1000 * Dll.OpenTimeoutS / servicesGuids.Length;
					BluetoothLog("Cancellation time = " + TimeOut + " ms");
					for (int j = 0; j < servicesGuids.Length; j++)
					{
						Task<Windows.Foundation.IAsyncOperation<GattDeviceServicesResult>> task;
						CancellationTokenSource cts = new CancellationTokenSource((int)TimeOut);
						CancellationToken ct = cts.Token;
						Guid guid = servicesGuids[j];
						gattServiceResult = null;
						serv = null;
						try
						{
							task = Task.Run(() => bluetoothLeDevice.GetGattServicesForUuidAsync(guid, BluetoothCacheMode.Uncached), ct);
							gattServiceResult = await task.Result.AsTask(ct);
							// A failed or null result gets one retry with a fresh timeout before
							// the service is given up.
							if (gattServiceResult == null || gattServiceResult.Status != GattCommunicationStatus.Success)
							{
								BluetoothLog("GetGattServicesAsyncTask start again");
								CancellationTokenSource cts1 = new CancellationTokenSource((int)TimeOut);
								CancellationToken ct1 = cts1.Token;
								var task1 = Task.Run(() => bluetoothLeDevice.GetGattServicesForUuidAsync(guid, BluetoothCacheMode.Uncached), ct1);
								gattServiceResult = await task1.Result.AsTask(ct1);
							}
						}
						catch (Exception ex)
						{
							BluetoothLog("Exception: GetGattService error. " + ex.Message);
						}
						if (gattServiceResult != null && gattServiceResult.Status == GattCommunicationStatus.Success && gattServiceResult.Services.Count > 0) serv = gattServiceResult.Services[0];
						if (serv != null)
						{
							ConnectionStatus = bluetoothLeDevice.ConnectionStatus;
							BluetoothLog("Service " + serv.Uuid.ToString() + ": " + serv.Session.SessionStatus);
							// Dll.OpenTimeOut is checked before, during and after each service so
							// discovery stops as soon as it is set.
							if (!Dll.OpenTimeOut)
							{
								var result = default(GattCharacteristicsResult);
								ServiceCollection.Add(serv);
								try
								{
									result = await serv.GetCharacteristicsAsync();
									if (result != null && result.Status == GattCommunicationStatus.Success && !Dll.OpenTimeOut)
									{
										IReadOnlyList<GattCharacteristic> chars = result.Characteristics;
										foreach (GattCharacteristic c in chars.ToArray())
										{
											if (Dll.OpenTimeOut) break;
											AddCharacteristic(serv, c);
										}
									}
								}
								catch (Exception ex)
								{
									Log.Put("Exception: service.GetCharacteristicsAsync() error. " + ex.Message);
								}
							}
						}
						if (Dll.OpenTimeOut) break;
					}
				}
				if (bluetoothLeDevice != null)
				{
					ConnectionStatus = bluetoothLeDevice.ConnectionStatus;
					// Subscribes only once even if DeviceOpen runs again without a clear.
					if (!ConnectionStatusChangedEvent)
					{
						bluetoothLeDevice.ConnectionStatusChanged += BluetoothLEDevice_ConnectionStatusChanged;
						ConnectionStatusChangedEvent = true;
					}
				}
				else
				{
					ConnectionStatus = BluetoothConnectionStatus.Disconnected;
				}
				Log.Put("Characteristics count = {0}", characteristics.Count);
				Log.Put("Services count = {0}", ServiceCollection.Count);
				// Initial models must expose 19 characteristics across 7 services and the others
				// 28 across 7; otherwise the Open event carries
				// ServiceOrCharacteristicNotObtained.
				if (IsInitialModel())
				{
					if (characteristics.Count != 19 || ServiceCollection.Count != 7)
					{
						args.result = BleResult.ServiceOrCharacteristicNotObtained;
						Log.Put("Warning: service or characteristic not obtained");
					}
				}
				else
				{
					if (characteristics.Count != 28 || ServiceCollection.Count != 7)
					{
						args.result = BleResult.ServiceOrCharacteristicNotObtained;
						Log.Put("Warning: service or characteristic not obtained");
					}
				}
				// The Open event is raised on both outcomes; result is set here only when the
				// counts differ.
				args.eventType = EventType.Open;
				OnUpdate(args);
			}
			else
			{
				ConnectionStatus = BluetoothConnectionStatus.Disconnected;
				BluetoothLog("bluetoothLeDevice == null");
			}
		}

		/// <summary>
		/// Counts a truncated packet as an error; callers return right after, so no data event is
		/// raised for it.
		/// </summary>
		private void ReportShortPacket(int length)
		{
			errorsCount++;
			BluetoothError("Pkt too short, size = " + length);
		}

		/// <summary>
		/// Decodes one notification into SamplesCount rows of ChannelsCount values plus a sample
		/// index, sent as a little-endian int array in a Data event. The first sample holds
		/// absolute 24-bit values. Each later sample starts with a bitmap giving, per channel, how
		/// its value is encoded.
		/// </summary>
		private void ReceiveData(GattCharacteristic sender, GattValueChangedEventArgs args)
		{
		    int tmp, i = 0, j = 0;
	    	uint cntr = 0, dt32 = 0;
		    UInt64 dt64 = 0;
		    var reader = DataReader.FromBuffer(args.CharacteristicValue);
			var input = new byte[reader.UnconsumedBufferLength];
			reader.ReadBytes(input);
			var output = new Int32[(pkts.ChannelsCount + 1) * pkts.SamplesCount];
			int idx = 0;
			UpdateEventArgs Event;
			bool disabled;

			if (input.Length < 2)
			{
				ReportShortPacket(input.Length);
				return;
			}
			// The last two bytes hold a 16-bit counter, extended by hiCounter. With cntr 0xFFFF
			// and hiCounter 0 the counter is 65535, and the next packet's 0 becomes 65536.
			cntr = BitConverter.ToUInt16(input, input.Length - 2);
			var counter = cntr | (hiCounter << 16);
			if (cntr == 0xFFFF) hiCounter++;

			pktCounter++;
			if (input.Length == 242) BluetoothError("Max packet length received");
			// On a gap the error is logged and pktCounter jumps to the received counter, so one
			// loss is reported once, not on every later packet.
			if (pktCounter != counter)
			{
				errorsCount++;
				BluetoothError("pktCounter != counter, " + pktCounter.ToString() + " != " + counter.ToString());
				BluetoothError("Pkt errors = " + errorsCount);
				BluetoothError("Pkt size = " + input.Length);
				pktCounter = counter;
			}
			bytesCount += (uint)input.Length;
			samplesCount += (uint)pkts.SamplesCount;
    		for (i = 0; i < pkts.SamplesCount; i++)
			{
				if (i != 0)
				{
					// The bitmap is 4 bytes for initial models (16 channels × 2 bits) and 8 bytes
					// otherwise (21 × 2 = 42 bits).
					if (j + (IsInitialModel() ? 4 : 8) > input.Length)
					{
						ReportShortPacket(input.Length);
						return;
					}
					if (IsInitialModel())
					{
    					dt32 = BitConverter.ToUInt32(input, j);
    					j += 4;
		    			dt64 = dt32;
					}
					else
					{
    					dt64 = BitConverter.ToUInt64(input, j);
						j += 8;
					}
				}
				for (var idc = 0; idc < pkts.ChannelsCount; idc++)
				{
					disabled = ((EnabledChannels >> idc) & 1) == 0;
					if (i == 0)
					{
						if (!disabled)
						{
							if (j + 3 > input.Length)
							{
								ReportShortPacket(input.Length);
								return;
							}
							// A 24-bit big-endian value is placed in the top three bytes and
							// divided by 256 to sign-extend; bytes FF FF FE give 0xFFFFFE00 =
							// -512, then -2.
							tmp = (input[j + 2] << 8) | (input[j + 1] << 16) | (input[j + 0] << 24);
							tmp /= 256;
							j += 3;
						}
						else
						{
							tmp = int.MaxValue;
						}
					}
					else
					{
						if (!disabled)
						{
							// Two bits per channel: 0 is a 1-byte signed delta, 1 a 2-byte delta,
							// 2 a 3-byte absolute value, and 3 uses no bytes and yields
							// int.MaxValue.
							var ch = (dt64 >> (idc * 2)) & 0x3;
							int size = ch == 0 ? 1 : ch == 1 ? 2 : ch == 2 ? 3 : 0;
							if (j + size > input.Length)
							{
								ReportShortPacket(input.Length);
								return;
							}
							switch (ch)
							{
								// Deltas are added to the channel's previous value, which may come
								// from the preceding packet.
								case 0: tmp = prev[idc] + (SByte)input[j]; j += 1; break;
								case 1: tmp = prev[idc] +   BitConverter.ToInt16(input, j); j += 2; break;
								case 2: tmp = (input[j + 2] << 8) | (input[j + 1] << 16) | (input[j + 0] << 24); tmp /= 256;
										j += 3; break;
								default: tmp = int.MaxValue; break;
							}
						}
						else
						{
							tmp = int.MaxValue;
						}
					}
					output[idx] = tmp;
					prev[idc] = tmp;
					idx++;
				}
				// The extra column numbers samples continuously: counter × SamplesCount + i, so
				// packet 10 with 3 samples gives 30, 31 and 32.
				output[idx] = (int)(((long)counter * pkts.SamplesCount) + i);
				idx++;
			}
	    	long Time = watch.ElapsedMilliseconds;
			// After more than 1.5 s the window's figures are turned into samples per second, kB/s,
			// and the ratio of received bytes to an uncompressed 3 bytes per channel plus 2.
			// Utilization is capped at 100 %. The window then restarts.
			if (Time > 1500)
			{
				watch.Stop();
				DataStatus.Rate = (float)samplesCount / ((float)Time / 1000.0f);
				DataStatus.Speed = (float)bytesCount / ((float)Time / 1000.0f) / 1000.0f;
				// With 21 channels an uncompressed sample is 65 bytes, so 13000 bytes for 400
				// samples gives 50.
				DataStatus.Ratio = 100 * bytesCount / (samplesCount * ((pkts.ChannelsCount * 3) + 2));
				if (IsInitialModel())  DataStatus.Utilization = DataStatus.Speed * 100 / 33.75f;
				else                   DataStatus.Utilization = DataStatus.Speed * 100 / 158.7f;
				DataStatus.Utilization = Math.Min(DataStatus.Utilization, 100f);
				bytesCount = 0;
				samplesCount = 0;
				BluetoothLog(Math.Round(DataStatus.Rate) + " sps, Speed = " + Math.Round(DataStatus.Speed) + " KB/s, Delta = " + Math.Round((double)DataStatus.Ratio) + "%, BLE = " + Math.Round(DataStatus.Utilization) + "%");
				watch.Restart();
			}
	    	// Ints are copied as raw bytes in machine order; a 21-channel, 3-sample packet yields
	    	// 66 ints or 264 bytes.
	    	var bytes = new Byte[(output.Length * 4)];
	    	System.Buffer.BlockCopy(output, 0, bytes, 0, bytes.Length);
			Event = new UpdateEventArgs();
			Event.eventType = EventType.Data;
			Event.obj = bytes;
			OnUpdate(Event);
		}

		/// <summary>
		/// Forwards each event notification's raw bytes unchanged as an Event update.
		/// </summary>
		private void ReceiveEvents(GattCharacteristic sender, GattValueChangedEventArgs args)
		{
			var reader = DataReader.FromBuffer(args.CharacteristicValue);
			var input = new byte[reader.UnconsumedBufferLength];
			reader.ReadBytes(input);
			var Event = new UpdateEventArgs();
			Event.eventType = EventType.Event;
			Event.obj = input;
			OnUpdate(Event);
		}
	} // BluetoothLE
} // elririo
