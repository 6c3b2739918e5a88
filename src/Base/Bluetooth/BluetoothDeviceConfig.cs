namespace LorbeLio.Base.Bluetooth
{
    /// <summary>
    /// A discovered Bluetooth LE device: its Windows device Id and its name.
    /// </summary>
    public class BluetoothDeviceConfig : DeviceConfig
    {
        public string Address { get; }
        public string Name { get; }

        public BluetoothDeviceConfig(string address, string name)
        {
            Address = address;
            Name = name;
        }

        public BluetoothDevice CreateDevice()
        {
            return new BluetoothDevice(Address);
        }
    }
}
