// Stand-in for the Windows Runtime's Windows.Devices.Bluetooth types that the library calls.
// A BluetoothLEDevice is a handle on a simulated amplifier (Amplifier.cs) that is in range;
// asking it for GATT services connects it.
using System;
using System.Collections.Generic;
using System.Threading;
using Windows.Devices.Bluetooth.GenericAttributeProfile;
using Windows.Foundation;
using Stubs;

namespace Windows.Devices.Bluetooth
{
	public enum BluetoothConnectionStatus { Disconnected, Connected }

	public enum BluetoothCacheMode { Cached, Uncached }

	public class BluetoothLEDevice : IDisposable
	{
		internal readonly Amplifier Amplifier;
		List<GattDeviceService> services;

		BluetoothLEDevice(Amplifier amplifier)
		{
			Amplifier = amplifier;
		}

		/// <summary>Answers null when no amplifier with that address is in range.</summary>
		public static IAsyncOperation<BluetoothLEDevice> FromBluetoothAddressAsync(ulong bluetoothAddress)
		{
			Amplifier amplifier = Amplifier.Find(bluetoothAddress);
			return new AsyncOperation<BluetoothLEDevice>(amplifier == null ? null : new BluetoothLEDevice(amplifier));
		}

		public string Name { get { return Amplifier.Name; } }

		public BluetoothConnectionStatus ConnectionStatus
		{
			get { return Amplifier.IsConnected(this) ? BluetoothConnectionStatus.Connected : BluetoothConnectionStatus.Disconnected; }
		}

		public event TypedEventHandler<BluetoothLEDevice, object> ConnectionStatusChanged;

		internal void RaiseConnectionStatusChanged()
		{
			ConnectionStatusChanged?.Invoke(this, null);
		}

		public IAsyncOperation<GattDeviceServicesResult> GetGattServicesForUuidAsync(Guid serviceUuid, BluetoothCacheMode cacheMode)
		{
			var result = new GattDeviceServicesResult { Status = GattCommunicationStatus.Unreachable, Services = new List<GattDeviceService>() };
			if (Amplifier.Connect(this))
			{
				if (services == null) services = Amplifier.CreateServices(this);
				// A service that the device lacks is not an error: the list comes back empty.
				result = new GattDeviceServicesResult { Status = GattCommunicationStatus.Success, Services = services.FindAll(s => s.Uuid == serviceUuid) };
			}
			return new AsyncOperation<GattDeviceServicesResult>(result);
		}

		internal GattCharacteristic FindCharacteristic(Guid uuid)
		{
			if (services == null) return null;
			foreach (var service in services)
				foreach (var characteristic in service.Characteristics)
					if (characteristic.Uuid == uuid) return characteristic;
			return null;
		}

		/// <summary>Disposing the connected handle drops the link without an event.</summary>
		public void Dispose()
		{
			Amplifier.Disconnect(this, false);
		}
	}
}

namespace Windows.Devices.Bluetooth.Advertisement
{
	public enum BluetoothLEScanningMode { Passive, Active }

	public class BluetoothSignalStrengthFilter
	{
		public short? InRangeThresholdInDBm { get; set; }
		public short? OutOfRangeThresholdInDBm { get; set; }
		public TimeSpan? OutOfRangeTimeout { get; set; }
		public TimeSpan? SamplingInterval { get; set; }
	}

	public class BluetoothLEAdvertisementDataSection
	{
		public byte DataType { get; set; }
		public Windows.Storage.Streams.IBuffer Data { get; set; }
	}

	public class BluetoothLEAdvertisement
	{
		public byte? Flags { get; set; }
		public IList<BluetoothLEAdvertisementDataSection> DataSections { get; } = new List<BluetoothLEAdvertisementDataSection>();
	}

	public class BluetoothLEAdvertisementFilter
	{
		public BluetoothLEAdvertisement Advertisement { get; set; }
	}

	public class BluetoothLEAdvertisementReceivedEventArgs
	{
		public ulong BluetoothAddress { get; set; }
		public short RawSignalStrengthInDBm { get; set; }
		public BluetoothLEAdvertisement Advertisement { get; set; }
	}

	/// <summary>
	/// While started, reports every amplifier in range again and again from its own thread,
	/// each report 20 ms after the one before (more than the system tick), as separate radios advertise.
	/// </summary>
	public class BluetoothLEAdvertisementWatcher
	{
		readonly object sync = new object();
		int generation;

		public BluetoothLEScanningMode ScanningMode { get; set; }
		public BluetoothSignalStrengthFilter SignalStrengthFilter { get; } = new BluetoothSignalStrengthFilter();
		public BluetoothLEAdvertisementFilter AdvertisementFilter { get; } = new BluetoothLEAdvertisementFilter();

		public event TypedEventHandler<BluetoothLEAdvertisementWatcher, BluetoothLEAdvertisementReceivedEventArgs> Received;

		public void Start()
		{
			int current;
			lock (sync) current = ++generation;
			var thread = new Thread(() => Report(current)) { IsBackground = true };
			thread.Start();
		}

		/// <summary>Returns when no report is under way, so none follows the stop.</summary>
		public void Stop()
		{
			lock (sync) generation++;
		}

		void Report(int current)
		{
			while (true)
			{
				lock (sync)
				{
					if (generation != current) return;
				}
				foreach (Amplifier amplifier in Amplifier.InRange())
				{
					lock (sync)
					{
						if (generation != current) return;
						Received?.Invoke(this, amplifier.Advertise());
					}
					Thread.Sleep(20);
				}
				Thread.Sleep(20);
			}
		}
	}
}
