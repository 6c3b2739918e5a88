/*
 * Connects to a Bluetooth LE device by its Windows Id and hands the Device base's Process members
 * to four service objects. Connect looks the device up, then opens the information, read, write
 * and cloud services in that order. Disconnect closes them in the same order and then releases the
 * device. File calls go to the read or write service with the file id as a number, and cloud mode
 * goes to the cloud service. The device identifier is the MAC address that the information service
 * holds.
 */
using System;
using System.IO;
using System.Threading;
using System.Threading.Tasks;
using Windows.Devices.Bluetooth;

namespace LorbeLio.Base.Bluetooth
{
    /// <summary>
    /// Bluetooth LE implementation of Device: files go through the read and write services, cloud
    /// traffic through the cloud service. The services carry no terms or activation key.
    /// </summary>
    public class BluetoothDevice : Device
    {
        /// <summary>
        /// The Windows device Id that the watcher reported, used by FromIdAsync. It is not the MAC
        /// address, which comes from the information service.
        /// </summary>
        public string Address { get; }

        /// <summary>
        /// Null until a connect finds the device, and null again after a disconnect.
        /// </summary>
        private BluetoothLEDevice _device;
        private readonly BluetoothDeviceServiceInformation _information = new BluetoothDeviceServiceInformation();
        private readonly BluetoothDeviceServiceRead _read = new BluetoothDeviceServiceRead();
        private readonly BluetoothDeviceServiceWrite _write = new BluetoothDeviceServiceWrite();
        private readonly BluetoothDeviceServiceCloud _cloud = new BluetoothDeviceServiceCloud();

        public BluetoothDevice(string address)
        {
            Address = address;
        }

        /// <summary>
        /// Builds a new array on each use, in connect order; disconnect walks the same order.
        /// </summary>
        private BluetoothDeviceService[] Services => new BluetoothDeviceService[] { _information, _read, _write, _cloud };

        protected override async Task<bool> ProcessConnectAsync(CancellationToken ct)
        {
            // A null result returns false, which makes Device.ConnectAsync throw.
            _device = await BluetoothLEDevice.FromIdAsync(Address);
            if (_device == null)
            {
                return false;
            }

            // A missing service or characteristic throws, which fails the connect.
            foreach (BluetoothDeviceService service in Services)
            {
                // The services connect one after another; a throw leaves the earlier ones
                // connected and _device set until DisconnectAsync releases them.
                await service.Connect(_device);
            }
            return true;
        }

        protected override async Task ProcessDisconnectAsync()
        {
            foreach (BluetoothDeviceService service in Services)
            {
                try
                {
                    await service.Disconnect();
                }
                catch
                {
                    // A device that is gone cannot take its notifications off; the rest is still
                    // released.
                }
            }
            _device?.Dispose();
            _device = null;
        }

        protected override Task<string> ProcessFileReadNameAsync(FileId id)
        {
            // The cast gives the enum value, 1 to 3, which the read service takes as the file
            // number.
            return _read.ProcessFileReadName((uint) id);
        }

        protected override Task<bool> ProcessFileReadDataAsync(FileId id, Stream stream, IProgress<int> progress,
            CancellationToken ct)
        {
            return _read.ProcessFileReadData((uint) id, stream, progress, ct);
        }

        protected override Task<bool> ProcessFileWriteDataAsync(FileId id, Stream stream, IProgress<int> progress,
            CancellationToken ct)
        {
            return _write.ProcessFileWriteData((uint) id, stream, progress, ct);
        }

        protected override async Task<bool> ProcessCloudModeAsync(CancellationToken ct)
        {
            try
            {
                await _cloud.CloudMode(ct);
            }
            catch
            {
                // Any end of the relay, cancellation included, ends cloud mode; the link stays.
            }
            // The result is always true, so Device.CloudMode does not set Disconnected, and
            // RunAsync then goes back to Connected.
            return true;
        }

        protected override Task<bool> ProcessGetTermsAndConditionsAcceptedAsync(CancellationToken ct)
        {
            return Task.FromResult(false);
        }

        /// <summary>
        /// This also gives false without any traffic; the accepted value and the token are not
        /// used.
        /// </summary>
        protected override Task<bool> ProcessSetTermsAndConditionsAcceptedAsync(CancellationToken ct, bool accepted)
        {
            return Task.FromResult(false);
        }

        protected override Task<string> ProcessGetDeviceIdentifierAsync(CancellationToken ct)
        {
            // Gives whatever _information holds in MacAddress, synchronously; the token is not
            // used.
            return Task.FromResult(_information.MacAddress);
        }

        protected override Task<string> ProcessGetCloudKeyAsync(CancellationToken ct)
        {
            // Device.GetCloudKey passes this null on, so no cloud key comes over this link.
            return Task.FromResult<string>(null);
        }
    }
}
