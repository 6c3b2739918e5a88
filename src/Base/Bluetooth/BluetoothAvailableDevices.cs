using System;
using System.Collections.ObjectModel;
using System.Linq;
using System.Threading;
using Windows.Devices.Bluetooth;
using Windows.Devices.Enumeration;

namespace LorbeLio.Base.Bluetooth
{
    /// <summary>
    /// Follows the unpaired Bluetooth LE devices that Windows reports. Changes to Devices go
    /// through the SynchronizationContext of the creator, when there is one, so a UI may bind to
    /// it.
    /// </summary>
    public class BluetoothAvailableDevices
    {
        public ObservableCollection<BluetoothDeviceConfig> Devices { get; } = new ObservableCollection<BluetoothDeviceConfig>();

        private readonly SynchronizationContext _context = SynchronizationContext.Current;
        private readonly DeviceWatcher _watcher;

        public BluetoothAvailableDevices()
        {
            _watcher = DeviceInformation.CreateWatcher(BluetoothLEDevice.GetDeviceSelectorFromPairingState(false),
                new string[0], DeviceInformationKind.AssociationEndpoint);
            _watcher.Added += (sender, information) =>
                Post(() => Devices.Add(new BluetoothDeviceConfig(information.Id, information.Name)));
            _watcher.Removed += (sender, update) =>
                Post(() => Devices.Remove(Devices.FirstOrDefault(device => device.Address == update.Id)));
            // Windows reports additions after the first enumeration only to a watcher that also
            // handles Updated.
            _watcher.Updated += (sender, update) => { };
            _watcher.Start();
        }

        private void Post(Action change)
        {
            if (_context != null)
            {
                _context.Post(state => change(), null);
            }
            else
            {
                change();
            }
        }
    }
}
