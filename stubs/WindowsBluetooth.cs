// Stand-in for the Windows Runtime types that src/Base/Bluetooth calls (Bluetooth LE, GATT, device
// enumeration, buffers), for the tests on Linux, where Windows is not there. Task stands where
// Windows returns IAsyncOperation. The devices behind it are the simulated ones in
// SimulatedBluetoothDevice.cs. It is no part of the program.
using System;
using System.Collections.Generic;
using System.Linq;
using System.Runtime.InteropServices.WindowsRuntime;
using System.Threading.Tasks;
using LorbeLio.Stubs;
using Windows.Devices.Bluetooth;
using Windows.Devices.Bluetooth.GenericAttributeProfile;
using Windows.Foundation;
using Windows.Storage.Streams;

namespace Windows.Foundation
{
    public delegate void TypedEventHandler<TSender, TResult>(TSender sender, TResult args);
}

namespace Windows.Storage.Streams
{
    public interface IBuffer
    {
        uint Length { get; }
    }
}

namespace System.Runtime.InteropServices.WindowsRuntime
{
    public static class WindowsRuntimeBufferExtensions
    {
        public static IBuffer AsBuffer(this byte[] source)
        {
            return new ArrayBuffer(source);
        }

        public static byte[] ToArray(this IBuffer source)
        {
            // Only buffers made by AsBuffer in this stub can be turned back into arrays, because
            // any other IBuffer fails the cast. Windows accepts any buffer here.
            return ((ArrayBuffer) source).Data.ToArray();
        }

        private sealed class ArrayBuffer : IBuffer
        {
            public byte[] Data { get; }
            public uint Length => (uint) Data.Length;

            public ArrayBuffer(byte[] data)
            {
                Data = data;
            }
        }
    }
}

namespace Windows.Devices.Enumeration
{
    public enum DeviceInformationKind
    {
        AssociationEndpoint = 5
    }

    public class DeviceInformation
    {
        public string Id { get; }
        public string Name { get; }

        internal DeviceInformation(string id, string name)
        {
            Id = id;
            Name = name;
        }

        /// <summary>
        /// The filter, extra properties and kind are ignored in this stub, so the watcher reports
        /// every simulated device. Windows reports only the devices that match the query.
        /// </summary>
        public static DeviceWatcher CreateWatcher(string aqsFilter, IEnumerable<string> additionalProperties,
            DeviceInformationKind kind)
        {
            return new DeviceWatcher();
        }
    }

    public class DeviceInformationUpdate
    {
        public string Id { get; }

        internal DeviceInformationUpdate(string id)
        {
            Id = id;
        }
    }

    /// <summary>
    /// Reports the simulated devices there are at Start, and those added or removed later.
    /// </summary>
    public class DeviceWatcher
    {
        public event TypedEventHandler<DeviceWatcher, DeviceInformation> Added;
        public event TypedEventHandler<DeviceWatcher, DeviceInformationUpdate> Removed;
        /// <summary>The simulated devices never change, so Updated is never raised.</summary>
        public event TypedEventHandler<DeviceWatcher, DeviceInformationUpdate> Updated
        {
            add { }
            remove { }
        }

        public void Start()
        {
            SimulatedBluetoothDevice.Watch(
                device => Added?.Invoke(this, new DeviceInformation(device.Id, device.Name)),
                device => Removed?.Invoke(this, new DeviceInformationUpdate(device.Id)));
        }
    }
}

namespace Windows.Devices.Bluetooth
{
    public enum BluetoothCacheMode
    {
        Cached,
        Uncached
    }

    public sealed class BluetoothLEDevice : IDisposable
    {
        private readonly SimulatedBluetoothDevice _device;

        private BluetoothLEDevice(SimulatedBluetoothDevice device)
        {
            _device = device;
        }

        public static string GetDeviceSelectorFromPairingState(bool pairingState)
        {
            return "System.Devices.Aep.IsPaired:=" + pairingState;
        }

        public static Task<BluetoothLEDevice> FromIdAsync(string deviceId)
        {
            SimulatedBluetoothDevice device = SimulatedBluetoothDevice.Find(deviceId);
            return Task.FromResult(device == null ? null : new BluetoothLEDevice(device));
        }

        public Task<GattDeviceServicesResult> GetGattServicesForUuidAsync(Guid serviceUuid)
        {
            return Task.FromResult(new GattDeviceServicesResult(
                _device.Services.Where(service => service.Uuid == serviceUuid).ToList()));
        }

        public void Dispose()
        {
        }
    }
}

namespace Windows.Devices.Bluetooth.GenericAttributeProfile
{
    public enum GattCommunicationStatus
    {
        Success,
        Unreachable,
        ProtocolError,
        AccessDenied
    }

    public enum GattWriteOption
    {
        WriteWithResponse,
        WriteWithoutResponse
    }

    public enum GattClientCharacteristicConfigurationDescriptorValue
    {
        None = 0,
        Notify = 1
    }

    public class GattDeviceServicesResult
    {
        public IReadOnlyList<GattDeviceService> Services { get; }

        internal GattDeviceServicesResult(IReadOnlyList<GattDeviceService> services)
        {
            Services = services;
        }
    }

    public class GattCharacteristicsResult
    {
        public IReadOnlyList<GattCharacteristic> Characteristics { get; }

        internal GattCharacteristicsResult(IReadOnlyList<GattCharacteristic> characteristics)
        {
            Characteristics = characteristics;
        }
    }

    public class GattReadResult
    {
        public GattCommunicationStatus Status { get; }
        public IBuffer Value { get; }

        internal GattReadResult(GattCommunicationStatus status, IBuffer value)
        {
            Status = status;
            Value = value;
        }
    }

    public class GattWriteResult
    {
        public GattCommunicationStatus Status { get; }

        internal GattWriteResult(GattCommunicationStatus status)
        {
            Status = status;
        }
    }

    public class GattValueChangedEventArgs
    {
        public IBuffer CharacteristicValue { get; }

        internal GattValueChangedEventArgs(IBuffer value)
        {
            CharacteristicValue = value;
        }
    }

    public sealed class GattDeviceService : IDisposable
    {
        public Guid Uuid { get; }
        internal List<GattCharacteristic> Characteristics { get; }

        internal GattDeviceService(Guid uuid, params GattCharacteristic[] characteristics)
        {
            Uuid = uuid;
            Characteristics = characteristics.ToList();
        }

        public Task<GattCharacteristicsResult> GetCharacteristicsForUuidAsync(Guid characteristicUuid)
        {
            return Task.FromResult(new GattCharacteristicsResult(
                Characteristics.Where(characteristic => characteristic.Uuid == characteristicUuid).ToList()));
        }

        public void Dispose()
        {
        }
    }

    /// <summary>
    /// A characteristic whose reads and writes go to the simulated device; a characteristic with
    /// no read or no write answers those with ProtocolError. Notifications reach ValueChanged only
    /// while the client has them switched on.
    /// </summary>
    public sealed class GattCharacteristic
    {
        public Guid Uuid { get; }
        public event TypedEventHandler<GattCharacteristic, GattValueChangedEventArgs> ValueChanged;

        private readonly Func<byte[]> _read;
        private readonly Action<byte[]> _write;
        private bool _notifying;

        internal GattCharacteristic(Guid uuid, Func<byte[]> read = null, Action<byte[]> write = null)
        {
            Uuid = uuid;
            _read = read;
            _write = write;
        }

        /// <summary>
        /// The cache mode is ignored in this stub, and every read calls the simulated device.
        /// </summary>
        public Task<GattReadResult> ReadValueAsync(BluetoothCacheMode cacheMode)
        {
            return Task.FromResult(_read == null
                ? new GattReadResult(GattCommunicationStatus.ProtocolError, null)
                : new GattReadResult(GattCommunicationStatus.Success, _read().AsBuffer()));
        }

        public Task<GattCommunicationStatus> WriteValueAsync(IBuffer value)
        {
            return WriteValueAsync(value, GattWriteOption.WriteWithResponse);
        }

        /// <summary>
        /// The write option is ignored in this stub, so both options give the same result.
        /// </summary>
        public Task<GattCommunicationStatus> WriteValueAsync(IBuffer value, GattWriteOption writeOption)
        {
            _write?.Invoke(value.ToArray());
            return Task.FromResult(_write == null ? GattCommunicationStatus.ProtocolError : GattCommunicationStatus.Success);
        }

        /// <summary>
        /// This stub reports Success for any value without reaching the device. Windows writes the
        /// descriptor to the device and can return a failure status.
        /// </summary>
        public Task<GattWriteResult> WriteClientCharacteristicConfigurationDescriptorWithResultAsync(
            GattClientCharacteristicConfigurationDescriptorValue clientCharacteristicConfigurationDescriptorValue)
        {
            _notifying = clientCharacteristicConfigurationDescriptorValue ==
                         GattClientCharacteristicConfigurationDescriptorValue.Notify;
            return Task.FromResult(new GattWriteResult(GattCommunicationStatus.Success));
        }

        internal void Notify(byte[] value)
        {
            if (_notifying)
            {
                ValueChanged?.Invoke(this, new GattValueChangedEventArgs(value.AsBuffer()));
            }
        }
    }
}
