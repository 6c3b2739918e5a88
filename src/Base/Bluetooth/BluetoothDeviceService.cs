/*
 * Reads device-information strings from a Bluetooth LE device over GATT. The abstract base defines
 * a Connect/Disconnect contract and supplies shared helpers that look up a service, look up one of
 * its characteristics, read a characteristic's value, or switch its notifications on or off. Each
 * helper throws when the lookup or operation does not succeed. The information subclass runs these
 * in order: service, then its seven characteristics, then reads. It exposes each value as a UTF-8
 * string property.
 */
using System;
using System.Linq;
using System.Runtime.InteropServices.WindowsRuntime;
using System.Text;
using System.Threading.Tasks;

using Windows.Devices.Bluetooth;
using Windows.Devices.Bluetooth.GenericAttributeProfile;
using Windows.Storage.Streams;

namespace LorbeLio.Base.Bluetooth
{
    /// <summary>
    /// Subclasses implement Connect to open the GATT services they need, and Disconnect to release
    /// them.
    /// </summary>
    public abstract class BluetoothDeviceService
    {
        public abstract Task Connect(BluetoothLEDevice device);
        public abstract Task Disconnect();

        /// <summary>
        /// Returns the device's only service with the given UUID.
        /// </summary>
        protected async Task<GattDeviceService> GetService(BluetoothLEDevice device, Guid guid)
        {
            if (device == null) throw new ArgumentException(nameof(device));
            GattDeviceServicesResult result = await device.GetGattServicesForUuidAsync(guid);
            // Exactly one match is required, so zero or several matches both throw. A null result
            // also throws, because the null-propagated count is compared with 1 and is not equal.
            if (result?.Services.Count != 1) throw new Exception("Service not available");
            return result.Services.First();
        }

        /// <summary>
        /// Same lookup rule as GetService, applied to a characteristic within an already resolved
        /// service.
        /// </summary>
        protected async Task<GattCharacteristic> GetCharacteristic(GattDeviceService service, Guid guid)
        {
            if (service == null) throw new ArgumentException(nameof(service));
            GattCharacteristicsResult result = await service.GetCharacteristicsForUuidAsync(guid);
            if (result?.Characteristics.Count != 1) throw new Exception("Characteristic not available");
            return result.Characteristics.First();
        }

        protected async Task<byte[]> ReadCharacteristic(GattCharacteristic characteristic)
        {
            if (characteristic == null) throw new ArgumentException(nameof(characteristic));
            // Uncached asks the device itself for the current value rather than returning a value
            // the system has cached.
            GattReadResult result = await characteristic.ReadValueAsync(BluetoothCacheMode.Uncached);
            if (result.Status != GattCommunicationStatus.Success) throw new Exception("Could not read characteristic");
            // ToArray here is the WindowsRuntime extension that copies the IBuffer into a managed
            // byte array.
            return result.Value.ToArray();
        }

        /// <summary>
        /// Writes the characteristic's client configuration descriptor: Notify when set is true,
        /// None when false.
        /// </summary>
        protected async Task SetCharacteristicConfigurationNotify(GattCharacteristic characteristic, bool set)
        {
            if (characteristic == null) throw new ArgumentException(nameof(characteristic));
            GattClientCharacteristicConfigurationDescriptorValue value = set ? GattClientCharacteristicConfigurationDescriptorValue.Notify : GattClientCharacteristicConfigurationDescriptorValue.None;
            GattWriteResult result = await characteristic.WriteClientCharacteristicConfigurationDescriptorWithResultAsync(value);
            if (result.Status != GattCommunicationStatus.Success) throw new Exception("Could not write characteristic configuration");
        }
    }

    /// <summary>
    /// Reads seven information characteristics once, during Connect, and keeps them as strings.
    /// </summary>
    public class BluetoothDeviceServiceInformation : BluetoothDeviceService
    {
        /// <summary>
        /// Each getter builds a new Guid from a fixed string, so every access returns the same
        /// value.
        /// </summary>
        public static Guid ServiceInformation { get { return new Guid("cba851e8-79b8-442a-a4da-e58fe05628ca"); } }
        public static Guid CharacteristicInformationServiceVersion { get { return new Guid("93a973f8-b556-4ba3-9141-9405a41e9630"); } }
        public static Guid CharacteristicInformationApplicationVersion { get { return new Guid("c5968358-88b8-4bef-a9ad-78e40b34c61a"); } }
        public static Guid CharacteristicInformationHardwareVersion { get { return new Guid("a990f156-4e24-488a-af3e-bbb6e8213e6f"); } }
        public static Guid CharacteristicInformationSerialNumber { get { return new Guid("e4ead8ed-3eec-4144-b1f8-eaa06c658c95"); } }
        public static Guid CharacteristicInformationDistributorIdentifier { get { return new Guid("5ac85fe3-a864-45c1-a2a2-9688e0b2bbce"); } }
        public static Guid CharacteristicInformationMacAddress { get { return new Guid("fcca1548-53bc-4be4-9ac5-bb09cec70f45"); } }
        public static Guid CharacteristicInformationProductIdentifier { get { return new Guid("5557f560-9739-4b02-bbfc-9986094544f1"); } }

        /// <summary>
        /// These stay null until Connect has read them, and only Connect sets them.
        /// </summary>
        public String ServiceVersion { get; private set; }
        public String ApplicationVersion { get; private set; }
        public String HardwareVersion { get; private set; }
        public String SerialNumber { get; private set; }
        public String DistributorIdentifier { get; private set; }
        public String MacAddress { get; private set; }
        public String ProductIdentifier { get; private set; }

        public override async Task Connect(BluetoothLEDevice device)
        {
            // The service is disposed when the block ends, so all characteristic lookups and reads
            // must happen inside it.
            using (GattDeviceService information = await this.GetService(device, BluetoothDeviceServiceInformation.ServiceInformation))
            {
                // All seven characteristics are resolved before any read. A missing characteristic
                // therefore throws before any property has changed.
                GattCharacteristic informationServiceVersion = await this.GetCharacteristic(information, BluetoothDeviceServiceInformation.CharacteristicInformationServiceVersion);
                GattCharacteristic informationApplicationVersion = await this.GetCharacteristic(information, BluetoothDeviceServiceInformation.CharacteristicInformationApplicationVersion);
                GattCharacteristic informationHardwareVersion = await this.GetCharacteristic(information, BluetoothDeviceServiceInformation.CharacteristicInformationHardwareVersion);
                GattCharacteristic informationSerialNumber = await this.GetCharacteristic(information, BluetoothDeviceServiceInformation.CharacteristicInformationSerialNumber);
                GattCharacteristic informationDistributorIdentifier = await this.GetCharacteristic(information, BluetoothDeviceServiceInformation.CharacteristicInformationDistributorIdentifier);
                GattCharacteristic informationMacAddress = await this.GetCharacteristic(information, BluetoothDeviceServiceInformation.CharacteristicInformationMacAddress);
                GattCharacteristic informationProductIdentifier = await this.GetCharacteristic(information, BluetoothDeviceServiceInformation.CharacteristicInformationProductIdentifier);

                // Reads run one after another. If, for example, the third read fails,
                // ServiceVersion and ApplicationVersion already hold new values, while the rest
                // keep their previous ones.
                this.ServiceVersion = Encoding.UTF8.GetString(await this.ReadCharacteristic(informationServiceVersion));
                this.ApplicationVersion = Encoding.UTF8.GetString(await this.ReadCharacteristic(informationApplicationVersion));
                this.HardwareVersion = Encoding.UTF8.GetString(await this.ReadCharacteristic(informationHardwareVersion));
                this.SerialNumber = Encoding.UTF8.GetString(await this.ReadCharacteristic(informationSerialNumber));
                this.DistributorIdentifier = Encoding.UTF8.GetString(await this.ReadCharacteristic(informationDistributorIdentifier));
                this.MacAddress = Encoding.UTF8.GetString(await this.ReadCharacteristic(informationMacAddress));
                this.ProductIdentifier = Encoding.UTF8.GetString(await this.ReadCharacteristic(informationProductIdentifier));
            }
        }

        /// <summary>
        /// Connect already disposed the service, so nothing is held here, and the method returns a
        /// task that has already completed.
        /// </summary>
        public override Task Disconnect()
        {
            return Task.FromResult(false);
        }
    }
}
