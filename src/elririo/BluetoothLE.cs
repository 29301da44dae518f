/*
 * Scans for Bluetooth LE advertisements and reports matching devices to subscribers through
 * UpdateEventHandler. StartScan clears the per-scan address list, builds the watcher once, and
 * starts it. Each advertisement then runs Watcher_Received_Scan one at a time under a semaphore.
 * That handler skips repeats, opens the device, and keeps only names containing the two EEG model
 * strings. It then raises a DevInfo event whose model comes from GetModel. StopScan halts the
 * watcher but keeps it for the next StartScan.
 */
using System;
using System.Linq;
using Windows.Devices.Bluetooth;
using Windows.Devices.Bluetooth.GenericAttributeProfile;
using Windows.Storage.Streams;
using Windows.Devices.Bluetooth.Advertisement;
using System.Collections.Generic;
using nb2log;
using System.Threading;

namespace elririo
{
	// событие для UI
	public class UpdateEventArgs : EventArgs
	{
		public int						id;
		public EventType				eventType { get; set; }
		public object					obj { get; set; }
		public BleResult				result;
	}

	// Класс для работы с Bluetooth LE
	class BluetoothLEList
	{
		// custom events
		public event EventHandler<UpdateEventArgs> UpdateEventHandler;

		protected virtual void OnUpdate(UpdateEventArgs e)
		{
			EventHandler<UpdateEventArgs> handler = UpdateEventHandler;
			if (handler != null)
			{
				handler(this, e);
			}
		}

		/// <summary>
		/// Set by StartScan and cleared by StopScan; nothing here reads it.
		/// </summary>
		public bool Scanning;

		static int predId = 0;
		/// <summary>
		/// Lets only one advertisement handler run at a time, so the address list and the shared
		/// device field are never touched concurrently.
		/// </summary>
		static SemaphoreSlim mySemaphoreSlim = new SemaphoreSlim(1);

		public void StartScan()
		{
			Scanning = true;

			// Clearing here means each scan reports every matching device again, even if an
			// earlier scan already saw it.
			BluetoothAddresses.Clear();

			// create BluetoothLEAdvertisementWatcher if not already created
			if (Watcher == null)
			{
				try
				{
					Watcher = new BluetoothLEAdvertisementWatcher
					{
						ScanningMode = BluetoothLEScanningMode.Active
					};

					// A device counts as in range at -90 dBm or stronger and is dropped after 2
					// seconds below -91 dBm.
					Watcher.SignalStrengthFilter.InRangeThresholdInDBm = -90;
					Watcher.SignalStrengthFilter.OutOfRangeThresholdInDBm = -91;
					Watcher.SignalStrengthFilter.OutOfRangeTimeout = TimeSpan.FromSeconds(2);
					Watcher.SignalStrengthFilter.SamplingInterval = TimeSpan.FromSeconds(2);

					Watcher.AdvertisementFilter.Advertisement = new BluetoothLEAdvertisement { };

					// Register callback for when we see an advertisements
					Watcher.Received += Watcher_Received_Scan;
				}
				catch (Exception ex)
				{
					Log.Put("Error: " + ex.Message);
				}
			}

			// Start the watcher.
			if (Watcher != null)
			{
				try
				{
					Watcher.Start();
				}
				catch (Exception ex)
				{
					Log.Put("Watcher.Start() Error: " + ex.Message);

				}
			}
			Log.Put("StartScan");
		}

		private async void Watcher_Received_Scan(BluetoothLEAdvertisementWatcher sender, BluetoothLEAdvertisementReceivedEventArgs args)
		{
			// The handler is async void, so the wait must happen inside it; the release in finally
			// runs even on early returns.
			await mySemaphoreSlim.WaitAsync();

			try
			{
				// The masked tick count is non-negative; an advertisement arriving in the same
				// millisecond as the previous one is dropped, e.g. two events at tick 1000 report
				// only the first.
				int id = System.Environment.TickCount & Int32.MaxValue;
				if (id == predId)
				{
					predId = id;
					return;
				}
				else
				{
					predId = id;
				}
				if (BluetoothAddresses.Contains(args.BluetoothAddress))
				{
					return;
				}
				BluetoothAddresses.Add(args.BluetoothAddress);
				// The previous device is disposed before the shared field is replaced.
				if (device != null) device.Dispose();
				device = await BluetoothLEDevice.FromBluetoothAddressAsync(args.BluetoothAddress);

				if (device != null)
				{
					if (device.Name.Contains("NB2-EEG16") || device.Name.Contains("NB2-EEG21"))
					{
						Log.Put("Found device {0}, RSSI = {1} dBm", device.Name, args.RawSignalStrengthInDBm);
						Log.Put("args.BluetoothAddress = {0}", args.BluetoothAddress);
						if (args.Advertisement.DataSections.Count == 0)
						{
							// Removing the address lets a later advertisement from this device,
							// one that carries data sections, be tried again.
							BluetoothAddresses.Remove(args.BluetoothAddress);
							return;
						}
						UpdateEventArgs e = new UpdateEventArgs();
						e.eventType = EventType.DevInfo;
						dordero.DeviceInfo di = new dordero.DeviceInfo();
						di.Name = device.Name;
						di.Model = GetModel(args);
						di.Address = args.BluetoothAddress;
						e.obj = di;
						// Subscribers get the tick-derived id with the device info.
						e.id = id;
						OnUpdate(e);
					}
				}
			}
			finally
			{
				mySemaphoreSlim.Release();
			}
		}

		private string GetModel(BluetoothLEAdvertisementReceivedEventArgs args)
		{
			// Returned unchanged when the advertisement has no section of type 8.
			string model = "1900";
			Log.Put("Advertisement.Flags = {0}", args.Advertisement.Flags);
			Log.Put("Advertisement.DataSections.Count = {0}", args.Advertisement.DataSections.Count);
			for (int i = 0; i < args.Advertisement.DataSections.Count; i++)
			{
				Log.Put("Advertisement.DataSections[{0}].DataType = {1}", i, args.Advertisement.DataSections[i].DataType);
				// Types 8 and 9 are the Bluetooth shortened and complete local name; both are
				// logged, but only the shortened name becomes the model, and the last one found
				// wins.
				if (args.Advertisement.DataSections[i].DataType == 8 || args.Advertisement.DataSections[i].DataType == 9)
				{
					Windows.Storage.Streams.DataReader reader = Windows.Storage.Streams.DataReader.FromBuffer(args.Advertisement.DataSections[i].Data);
					string str = reader.ReadString((uint)args.Advertisement.DataSections[i].Data.Length);
					Log.Put(str);

					if (args.Advertisement.DataSections[i].DataType == 8)
					{
						model = str;
					}
				}
			}
			return model;
		}

		public void StopScan()
		{
			Scanning = false;

			//// Cancel the watcher.
			if (Watcher != null)
			{
				// Stop errors are ignored, so StopScan always logs and returns.
				try
				{
					Watcher.Stop();
				}
				catch
				{
				}
			}
			Log.Put("StopScan");
		}

		private BluetoothLEAdvertisementWatcher	Watcher { get; set; } = null;

		private List<UInt64> BluetoothAddresses = new List<ulong>();

		static BluetoothLEDevice device = null;
	}
}
