// Stand-in for the Windows Runtime's Windows.Devices.Bluetooth.GenericAttributeProfile types that
// the library calls. Reads, writes and notifications go to the simulated amplifier (Amplifier.cs).
using System;
using System.Collections.Generic;
using Windows.Foundation;
using Windows.Storage.Streams;
using Stubs;

namespace Windows.Devices.Bluetooth.GenericAttributeProfile
{
	public enum GattCommunicationStatus { Success, Unreachable, ProtocolError, AccessDenied }

	public enum GattSessionStatus { Closed, Active }

	[Flags]
	public enum GattCharacteristicProperties { None = 0, Read = 2, Write = 8, Notify = 16 }

	public enum GattClientCharacteristicConfigurationDescriptorValue { None, Notify, Indicate }

	public class GattDeviceServicesResult
	{
		public GattCommunicationStatus Status { get; internal set; }
		public IReadOnlyList<GattDeviceService> Services { get; internal set; }
	}

	public class GattCharacteristicsResult
	{
		public GattCommunicationStatus Status { get; internal set; }
		public IReadOnlyList<GattCharacteristic> Characteristics { get; internal set; }
	}

	public class GattReadResult
	{
		public GattCommunicationStatus Status { get; internal set; }
		public IBuffer Value { get; internal set; }
	}

	public class GattWriteResult
	{
		public GattCommunicationStatus Status { get; internal set; }
	}

	public class GattValueChangedEventArgs
	{
		public IBuffer CharacteristicValue { get; internal set; }
	}

	public class GattSession : IDisposable
	{
		public GattSessionStatus SessionStatus { get; internal set; } = GattSessionStatus.Active;

		public void Dispose()
		{
			SessionStatus = GattSessionStatus.Closed;
		}
	}

	public class GattDeviceService : IDisposable
	{
		internal readonly List<GattCharacteristic> Characteristics = new List<GattCharacteristic>();

		internal GattDeviceService(Guid uuid)
		{
			Uuid = uuid;
		}

		public Guid Uuid { get; }
		public GattSession Session { get; } = new GattSession();

		public IAsyncOperation<GattCharacteristicsResult> GetCharacteristicsAsync()
		{
			return new AsyncOperation<GattCharacteristicsResult>(new GattCharacteristicsResult
			{
				Status = GattCommunicationStatus.Success,
				Characteristics = Characteristics.ToArray()
			});
		}

		public void Dispose()
		{
		}
	}

	public class GattCharacteristic
	{
		readonly BluetoothLEDevice device;

		internal GattCharacteristic(BluetoothLEDevice device, Guid uuid)
		{
			this.device = device;
			Uuid = uuid;
		}

		public Guid Uuid { get; }

		public GattCharacteristicProperties CharacteristicProperties
		{
			// The same three flags for every characteristic, unlike the Windows Runtime, which
			// reports each one's own.
			get { return GattCharacteristicProperties.Read | GattCharacteristicProperties.Write | GattCharacteristicProperties.Notify; }
		}

		public event TypedEventHandler<GattCharacteristic, GattValueChangedEventArgs> ValueChanged;

		internal void Notify(byte[] value)
		{
			ValueChanged?.Invoke(this, new GattValueChangedEventArgs { CharacteristicValue = new Storage.Streams.Buffer(value) });
		}

		public IAsyncOperation<GattReadResult> ReadValueAsync(BluetoothCacheMode cacheMode)
		{
			var result = new GattReadResult { Status = GattCommunicationStatus.Unreachable };
			if (device.ConnectionStatus == BluetoothConnectionStatus.Connected)
			{
				result.Status = GattCommunicationStatus.Success;
				result.Value = new Storage.Streams.Buffer(device.Amplifier.Read(Uuid));
			}
			return new AsyncOperation<GattReadResult>(result);
		}

		public IAsyncOperation<GattWriteResult> WriteValueWithResultAsync(IBuffer value)
		{
			var status = GattCommunicationStatus.Unreachable;
			if (device.ConnectionStatus == BluetoothConnectionStatus.Connected)
				status = device.Amplifier.Write(Uuid, ((Storage.Streams.Buffer)value).Bytes);
			return new AsyncOperation<GattWriteResult>(new GattWriteResult { Status = status });
		}

		/// <summary>
		/// Always Success, and the value is ignored; in the Windows Runtime this writes the
		/// device's descriptor and can fail.
		/// </summary>
		public IAsyncOperation<GattCommunicationStatus> WriteClientCharacteristicConfigurationDescriptorAsync(GattClientCharacteristicConfigurationDescriptorValue clientCharacteristicConfigurationDescriptorValue)
		{
			return new AsyncOperation<GattCommunicationStatus>(GattCommunicationStatus.Success);
		}
	}
}
