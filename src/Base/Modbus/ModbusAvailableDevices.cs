using System.Collections.ObjectModel;
using System.IO.Ports;
using System.Linq;
using System.Threading;
using System.Timers;

namespace LorbeLio.Base.Modbus
{
    /// <summary>
    /// Follows the serial ports of the machine once a second. Changes to Devices go through the
    /// SynchronizationContext of the creator, when there is one, so a UI may bind to it.
    /// </summary>
    public class ModbusAvailableDevices
    {
        public ObservableCollection<ModbusDeviceConfig> Devices { get; } = new ObservableCollection<ModbusDeviceConfig>();

        private readonly SynchronizationContext _context = SynchronizationContext.Current;
        private readonly System.Timers.Timer _timer;

        public ModbusAvailableDevices()
        {
            // The first look comes with the first tick, after the creator has subscribed.
            _timer = new System.Timers.Timer(1000);
            _timer.Elapsed += TimerElapsed;
            _timer.AutoReset = true;
            _timer.Start();
        }

        private void TimerElapsed(object sender, ElapsedEventArgs e)
        {
            string[] names = SerialPort.GetPortNames();
            if (_context != null)
            {
                _context.Post(state => Update(names), null);
            }
            else
            {
                Update(names);
            }
        }

        /// <summary>
        /// Entries that stay keep their instance, so a selection made from the list stays valid.
        /// </summary>
        private void Update(string[] names)
        {
            foreach (ModbusDeviceConfig device in Devices.Where(device => !names.Contains(device.PortName)).ToList())
            {
                Devices.Remove(device);
            }

            foreach (string name in names.Where(name => Devices.All(device => device.PortName != name)))
            {
                Devices.Add(new ModbusDeviceConfig(name));
            }
        }
    }
}
