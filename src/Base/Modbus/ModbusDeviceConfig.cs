/*
 * Holds a serial port name and builds a ModbusDevice on that port with the baud rate, parity, stop
 * bits and slave address given.
 */
using System.IO.Ports;

namespace LorbeLio.Base.Modbus
{
    public class ModbusDeviceConfig : DeviceConfig
    {
        public string PortName { get; }

        public ModbusDeviceConfig(string name)
        {
            PortName = name;
        }

        public ModbusDevice CreateDevice(int baud, Parity parity, StopBits stopBits, byte address)
        {
            return new ModbusDevice(PortName, baud, parity, stopBits, address);
        }
    }
}
