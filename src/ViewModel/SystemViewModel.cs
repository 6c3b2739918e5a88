/*
 * Drives the device screen: it lists serial Modbus devices and, optionally, Bluetooth LE devices,
 * connects the selected one, and runs file transfers to and from it. The active device is stored
 * in AppState. This view model subscribes to that device's StateChanged event, and the handler is
 * where most command enable flags, visibility flags and status texts are set. Status text travels
 * through AppState.AppMessage and comes back in MessageReceived. A one-second timer polls the
 * Windows internet connection state. Transfers report progress through one shared Progress<int>,
 * which makes the progress bar visible.
 */
using LorbeLio.Base;
using LorbeLio.Base.Bluetooth;
using LorbeLio.Base.Modbus;
using LorbeLio.Model;
using System;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.ComponentModel;
using System.IO;
using System.IO.Ports;
using System.Linq;
using System.Runtime.InteropServices;
using System.Threading.Tasks;
using System.Timers;
using System.Windows;
using System.Windows.Media;

namespace LorbeLio.ViewModel
{
    public class SystemViewModel : INotifyPropertyChanged
    {
        // Events
        //
        public event PropertyChangedEventHandler PropertyChanged;
        //
        // Basic commands
        //
        public Command ConnectWiredCommand { get; }
        public Command ConnectWirelessCommand { get; }
        public Command DisconnectCommand { get; }
        public Command CloudModeCommand { get; }
        public Command TerminateCommand { get; }
        public Command TransmitUpgradeCommand { get; }
        public Command TransmitConfigurationCommand { get; }
        public Command ReceiveConfigurationCommand { get; }
        public Command ReceiveDataLogCommand { get; }
        public Command ActivationKeyRequestCommand { get; }
        //
        // Private variables
        //
        private readonly AppState _model;
        /// <summary>
        /// Created only when the constructor's le flag is true. Otherwise it stays null, and
        /// LeDevices must not be read.
        /// </summary>
        private readonly BluetoothAvailableDevices _leAvailableDevices;
        private readonly ModbusAvailableDevices _mbAvailableDevices;
        /// <summary>
        /// A System.Timers.Timer that ticks every second on a thread-pool thread. Its handler
        /// marshals the work to the UI dispatcher.
        /// </summary>
        private readonly Timer _timer;
        /// <summary>
        /// Created with the view model, so Progress&lt;T&gt; captures the constructing thread's
        /// synchronization context and raises ProgressChanged there. The same instance is passed to
        /// every transfer.
        /// </summary>
        private readonly Progress<int> _taskProgress = new Progress<int>();
        //
        private BluetoothDeviceConfig _selectedLeDevice;
        private ModbusDeviceConfig _selectedMbDevice;
        /// <summary>
        /// Starts true, so Connect uses the Modbus selection until the user switches to wireless.
        /// </summary>
        private bool _wiredChecked = true;
        private bool _wirelessEnabled;
        private bool _internetConnected;
        private bool _cloudConnected;
        private string _deviceIdentifier;
        private string _cloudKey;
        private bool _cloudKeySet;
        //
        private string _statusMessage = null;
        private Brush _statusMsgColor = Brushes.White;
        //
        private bool _connectEnabled = true;
        private bool _progressVisible = false;
        private bool _progressUnknown = false;
        private int _progressValue = 0;
        private bool _actionsEnabled = false;
        private bool _cloudDataVisible = false;
        private bool _cloudTermsAccepted;
        /// <summary>
        /// Set once per connection by UpdateDeviceData so that file names, terms and identifier are
        /// read only on the first Connected state. The Disconnected handler clears it.
        /// </summary>
        private bool _deviceDataSet = false;
        private string _dataLogDefaultName;
        private string _configurationDataDefaultName;
        //
        [DllImport("wininet.dll")]
        private static extern bool InternetGetConnectedState(out int description, int reservedValue);
        //
        //  ===============  constructor/destructor  =================
        //
        public SystemViewModel(AppState model, bool le)
        {
            _model = model;

            // WirelessEnabled gates WiredChecked: while wireless is disabled, wired cannot be
            // unchecked.
            WirelessEnabled = le;

            if (le)
            {
                _leAvailableDevices = new BluetoothAvailableDevices();
                // The handler auto-selects the first device and disconnects the active Bluetooth
                // device when it disappears from the list.
                _leAvailableDevices.Devices.CollectionChanged += LeDevicesChanged;
            }

            _mbAvailableDevices = new ModbusAvailableDevices();
            // The handler gives serial ports the same treatment: auto-selection and disconnect on
            // removal.
            _mbAvailableDevices.Devices.CollectionChanged += MbDevicesChanged;

            // Every AppMessage, from this class or elsewhere, ends up in StatusMessage through
            // this handler.
            model.AppMessageReceived += MessageReceived;
            _taskProgress.ProgressChanged += TaskProgressOnProgressChanged;

            _timer = new Timer(1000);
            _timer.Elapsed += TimerElapsedEvent;
            _timer.AutoReset = true;
            _timer.Start();

            // Both connect commands run the same Connect, which reads WiredChecked at execution
            // time to choose the wired or the wireless selection.
            ConnectWiredCommand = new Command(async e => await Connect(), false);
            ConnectWirelessCommand = new Command(async e => await Connect(), false);
            DisconnectCommand = new Command(async e => await Disconnect(), false);
            CloudModeCommand = new Command(async e =>
            {
                // The null check covers a device that was cleared between the command being
                // enabled and being run.
                if (ActiveDevice != null)
                {
                    await ActiveDevice.CloudMode();
                }
            }, false);
            TerminateCommand = new Command(async e =>
            {
                if (ActiveDevice != null)
                {
                    await ActiveDevice.CancelAsync();
                }
            }, false);
            // The file commands take the path as the command parameter. A parameter that is not a
            // string does nothing.
            TransmitUpgradeCommand = new Command(async e =>
            {
                if (e is string path)
                {
                    await TransmitUpgrade(path);
                }

            }, true);
            TransmitConfigurationCommand = new Command(async e =>
            {
                if (e is string path)
                {
                    await TransmitConfiguration(path);
                }

            }, true);
            ReceiveConfigurationCommand = new Command(async e =>
            {
                if (e is string path)
                {
                    await ReceiveConfiguration(path);
                }

            }, true);
            ReceiveDataLogCommand = new Command(async e =>
            {
                if (e is string path)
                {
                    await ReceiveDataLog(path);
                }

            }, true);
            ActivationKeyRequestCommand = new Command(async e =>
            {
                if (ActiveDevice == null)
                {
                    return;
                }

                // Shows a placeholder while the request is in flight. Because the placeholder is
                // non-empty, CloudKeySet turns true for it as well.
                CloudKey = "...";
                CloudKey = await ActiveDevice.GetCloudKey();
            }, true);

            // Reads the internet state once right away, so the first value does not wait for the
            // first timer tick.
            UpdateConnectionState();
        }

        private void TaskProgressOnProgressChanged(object sender, int e)
        {
            // Any report also shows the bar. Nothing here hides it: only the Disconnected state,
            // or leaving cloud mode, sets ProgressVisible back to false.
            ProgressValue = e;
            ProgressVisible = true;
        }

        ~SystemViewModel()
        {
            _timer.Elapsed -= TimerElapsedEvent;
            _timer.Dispose();
        }
        #region Properties
        //
        // Properties
        //

        public ObservableCollection<BluetoothDeviceConfig> LeDevices
        {
            get { return _leAvailableDevices.Devices; }
        }
        public ObservableCollection<ModbusDeviceConfig> MbDevices
        {
            get { return _mbAvailableDevices.Devices; }
        }

        public bool WiredChecked
        {
            get { return _wiredChecked; }
            set
            {
                if (_wiredChecked == value)
                {
                    return;
                }

                // Wired cannot be cleared when wireless is unavailable, so Connect never takes the
                // Bluetooth path without Bluetooth support. The rejected value raises no
                // notification.
                if (!WirelessEnabled && !value)
                {
                    return;
                }

                _wiredChecked = value;
                PropertyChanged?.Invoke(this, new PropertyChangedEventArgs("WiredChecked"));
            }
        }
        public bool WirelessEnabled
        {
            get { return _wirelessEnabled; }
            set
            {
                if (_wirelessEnabled == value)
                {
                    return;
                }

                _wirelessEnabled = value;
                PropertyChanged?.Invoke(this, new PropertyChangedEventArgs("WirelessEnabled"));
            }
        }
        public BluetoothDeviceConfig SelectedLeDevice
        {
            get { return _selectedLeDevice; }
            set
            {
                if (_selectedLeDevice == value)
                {
                    return;
                }

                _selectedLeDevice = value;
                PropertyChanged?.Invoke(this, new PropertyChangedEventArgs("SelectedLeDevice"));

                // Wireless connecting is possible only with a selected device and nothing active.
                ConnectWirelessCommand.ExecuteEnabled = (value != null && ActiveDevice == null);
            }
        }
        public ModbusDeviceConfig SelectedMbDevice
        {
            get { return _selectedMbDevice; }
            set
            {
                // The selection is locked while an active device exists in any state other than
                // Disconnected. The assignment is dropped without notification.
                if (ActiveDevice != null && ActiveDevice.State != Device.DeviceState.Disconnected)
                {
                    return;
                }

                // A value not in the current list, null included, clears the selection, so a port
                // that has vanished cannot stay selected.
                _selectedMbDevice = null;
                if (_mbAvailableDevices.Devices.Contains(value))
                {
                    _selectedMbDevice = value;
                }

                PropertyChanged?.Invoke(this, new PropertyChangedEventArgs("SelectedMbDevice"));

                // Tests the stored selection, so a value missing from the list leaves the command
                // disabled.
                ConnectWiredCommand.ExecuteEnabled = (_selectedMbDevice != null && ActiveDevice == null);
            }
        }

        public bool ConnectEnabled
        {
            get { return _connectEnabled; }
            set
            {
                if (_connectEnabled == value)
                {
                    return;
                }

                _connectEnabled = value;
                PropertyChanged?.Invoke(this, new PropertyChangedEventArgs("ConnectEnabled"));
            }
        }

        public bool ActionsEnabled
        {
            get { return _actionsEnabled; }
            set
            {
                if (_actionsEnabled == value)
                {
                    return;
                }

                _actionsEnabled = value;
                PropertyChanged?.Invoke(this, new PropertyChangedEventArgs("ActionsEnabled"));
            }
        }

        public bool CloudDataVisible
        {
            get { return _cloudDataVisible; }
            set
            {
                if (_cloudDataVisible == value)
                {
                    return;
                }

                _cloudDataVisible = value;
                PropertyChanged?.Invoke(this, new PropertyChangedEventArgs("CloudDataVisible"));
            }
        }

        public bool CloudTermsAccepted
        {
            get { return _cloudTermsAccepted; }
            set
            {
                if (_cloudTermsAccepted == value)
                    return;

                // The field is not set here. The value is written to the device and read back
                // asynchronously, so the property changes only after the setter has returned and
                // shows what the device reports.
                SetAcceptedValue(value);
            }
        }

        async private void SetAcceptedValue(bool value)
        {
            if (ActiveDevice != null)
            {
                await ActiveDevice.SetTermsAndConditionsAccepted(value);
                // Checked again because the device can be disconnected during the await, which
                // clears ActiveDevice. In that case the field keeps its old value.
                if (ActiveDevice != null)
                {
                    _cloudTermsAccepted = await ActiveDevice.GetTermsAndConditionsAccepted();
                }
            }
            else
            {
                // With no device, the box is forced back to unchecked whatever was requested. A
                // notification still goes out so the bound control resets.
                _cloudTermsAccepted = false;
            }
            PropertyChanged?.Invoke(this, new PropertyChangedEventArgs("CloudTermsAccepted"));
        }

        public bool InternetConnected
        {
            get { return _internetConnected; }
            set
            {
                if (_internetConnected == value)
                {
                    return;
                }

                _internetConnected = value;
                PropertyChanged?.Invoke(this, new PropertyChangedEventArgs("InternetConnected"));
            }
        }
        public bool CloudConnected
        {
            get { return _cloudConnected; }
            set
            {
                if (_cloudConnected == value)
                {
                    return;
                }

                _cloudConnected = value;
                PropertyChanged?.Invoke(this, new PropertyChangedEventArgs("CloudConnected"));
            }
        }
        public string DeviceIdentifier
        {
            get { return _deviceIdentifier; }
            set
            {
                if (_deviceIdentifier == value)
                {
                    return;
                }

                _deviceIdentifier = value;
                PropertyChanged?.Invoke(this, new PropertyChangedEventArgs("DeviceIdentifier"));
            }
        }
        public string CloudKey
        {
            get { return _cloudKey; }
            set
            {
                if (_cloudKey == value)
                {
                    return;
                }

                _cloudKey = value;
                // Null and empty both count as no key. The Disconnected and Connecting handlers
                // assign string.Empty to clear it.
                CloudKeySet = !string.IsNullOrEmpty(value);
                PropertyChanged?.Invoke(this, new PropertyChangedEventArgs("CloudKey"));
            }
        }
        public bool CloudKeySet
        {
            get { return _cloudKeySet; }
            set
            {
                if (_cloudKeySet == value)
                {
                    return;
                }

                _cloudKeySet = value;
                PropertyChanged?.Invoke(this, new PropertyChangedEventArgs("CloudKeySet"));
            }
        }

        public string DataLogDefaultName
        {
            get
            {
                return _dataLogDefaultName;
            }

            set
            {
                if (_dataLogDefaultName == value)
                {
                    return;
                }

                _dataLogDefaultName = value;
                PropertyChanged?.Invoke(this, new PropertyChangedEventArgs("DataLogDefaultName"));
            }
        }

        public string ConfigurationDataDefaultName
        {
            get
            {
                return _configurationDataDefaultName;
            }

            set
            {
                if (_configurationDataDefaultName == value)
                {
                    return;
                }

                _configurationDataDefaultName = value;
                PropertyChanged?.Invoke(this, new PropertyChangedEventArgs("ConfigurationDataDefaultName"));
            }
        }
        /// <summary>
        /// Moves the StateChanged subscription from the old device to the new one, so only the
        /// current device's events reach DeviceStateChanged. It then recomputes both connect
        /// commands and ConnectEnabled, which are enabled only while nothing is active.
        /// </summary>
        private Device ActiveDevice
        {
            get
            {
                return _model.ActiveDevice;
            }
            set
            {
                if (_model.ActiveDevice == value)
                {
                    return;
                }

                // Unsubscribing before replacing the device stops a discarded device from still
                // driving the UI.
                if (_model.ActiveDevice != null)
                {
                    _model.ActiveDevice.StateChanged -= DeviceStateChanged;
                }

                _model.ActiveDevice = value;
                if (_model.ActiveDevice != null)
                {
                    _model.ActiveDevice.StateChanged += DeviceStateChanged;
                }

                ConnectWiredCommand.ExecuteEnabled = (SelectedMbDevice != null && value == null);
                ConnectWirelessCommand.ExecuteEnabled = (SelectedLeDevice != null && value == null);
                ConnectEnabled = (value == null);
                
                PropertyChanged?.Invoke(this, new PropertyChangedEventArgs("ActiveDevice"));
            }
        }

        public string StatusMessage
        {
            get
            {
                return _statusMessage;
            }

            private set
            {
                // There is no equality check, so sending the same text twice still raises a
                // notification and refreshes the colour pairing.
                _statusMessage = value;
                PropertyChanged?.Invoke(this, new PropertyChangedEventArgs("StatusMessage"));
            }
        }

        public Brush StatusMessageColor
        {
            get
            {
                return _statusMsgColor;
            }

            set
            {
                _statusMsgColor = value;
                PropertyChanged?.Invoke(this, new PropertyChangedEventArgs("StatusMessageColor"));
            }
        }

        public bool ProgressVisible
        {
            get
            {
                return _progressVisible;
            }

            private set
            {
                if (_progressVisible == value)
                {
                    return;
                }

                _progressVisible = value;
                PropertyChanged?.Invoke(this, new PropertyChangedEventArgs("ProgressVisible"));
            }
        }

        public bool ProgressUnknown
        {
            get
            {
                return _progressUnknown;
            }

            private set
            {
                if (_progressUnknown == value)
                {
                    return;
                }

                _progressUnknown = value;
                PropertyChanged?.Invoke(this, new PropertyChangedEventArgs("ProgressUnknown"));
            }
        }

        public int ProgressValue
        {
            get
            {
                return _progressValue;
            }

            set
            {
                if (_progressValue == value)
                {
                    return;
                }

                _progressValue = value;
                PropertyChanged?.Invoke(this, new PropertyChangedEventArgs("ProgressValue"));
            }
        }
        #endregion
        //
        // Event Handler for Device StateChanged
        //

        async private void DeviceStateChanged(object sender, Device.StateChangedEventArgs e)
        {
            // Events from a device that has already been replaced are ignored.
            if (!ReferenceEquals(sender, ActiveDevice))
            {
                return;
            }
            switch (e.State)
            {
                case Device.DeviceState.Disconnected:
                    // Clearing ActiveDevice also unsubscribes this handler and re-enables the
                    // connect commands.
                    ActiveDevice = null;
                    ProgressVisible = false;
                    ActionsEnabled = false;
                    CloudDataVisible = false;
                    CloudConnected = false;
                    CloudModeCommand.ExecuteEnabled = false;
                    DisconnectCommand.ExecuteEnabled = false;
                    TerminateCommand.ExecuteEnabled = false;
                    ProgressUnknown = false;
                    // Cleared so that the next connection reads the names, terms and identifier
                    // again.
                    _deviceDataSet = false;
                    CloudKey = string.Empty;
                    _model.AppMessage("Disconnected");
                    break;
                case Device.DeviceState.Connecting:
                    CloudConnected = false;
                    CloudModeCommand.ExecuteEnabled = false;
                    DisconnectCommand.ExecuteEnabled = false;
                    TerminateCommand.ExecuteEnabled = false;
                    ProgressUnknown = false;
                    CloudKey = string.Empty;
                    _model.AppMessage("Connecting...");
                    break;
                case Device.DeviceState.Connected:
                    ActionsEnabled = true;
                    CloudConnected = false;
                    // Cloud data is shown only for wired connections.
                    CloudDataVisible = WiredChecked;
                    CloudModeCommand.ExecuteEnabled = true;
                    DisconnectCommand.ExecuteEnabled = true;
                    TerminateCommand.ExecuteEnabled = false;

                    // Awaited before the status message, so "Connected to AHU" appears only after
                    // the device data has loaded. On later Connected states, such as after
                    // Working, it returns at once.
                    await UpdateDeviceData();

                    // Leaving cloud mode hides the indeterminate bar shown there. After a normal
                    // transfer ProgressUnknown is already false, so the bar stays visible with its
                    // last value.
                    if (ProgressUnknown)
                    {
                        ProgressVisible = false;
                    }
                    ProgressUnknown = false;
                    _model.AppMessage("Connected to AHU");
                    break;
                case Device.DeviceState.Working:
                    ActionsEnabled = false;
                    CloudConnected = false;
                    CloudModeCommand.ExecuteEnabled = false;
                    DisconnectCommand.ExecuteEnabled = false;
                    TerminateCommand.ExecuteEnabled = true;
                    ProgressUnknown = false;
                    _model.AppMessage("Working...");
                    break;
                case Device.DeviceState.CloudMode:
                    ActionsEnabled = false;
                    CloudConnected = true;
                    CloudModeCommand.ExecuteEnabled = false;
                    DisconnectCommand.ExecuteEnabled = false;
                    TerminateCommand.ExecuteEnabled = true;
                    
                    // Cloud mode reports no measurable progress, so the bar is reset and shown as
                    // indeterminate.
                    ProgressValue = 0;
                    ProgressVisible = true;
                    ProgressUnknown = true;

                    _model.AppMessage("Cloud mode active");
                    break;
            }
        }

        async private Task UpdateDeviceData()
        {
            if(_deviceDataSet == false)
            {
                // The flag is set before the awaits, so a second Connected event arriving during
                // them does not start a second read.
                _deviceDataSet = true;
                DataLogDefaultName = await ActiveDevice.FileReadNameAsync(Device.FileId.DataLog);
                ConfigurationDataDefaultName = await ActiveDevice.FileReadNameAsync(Device.FileId.ConfigurationData);
                // A null name from the device falls back to a fixed default file name.
                if (DataLogDefaultName == null)
                {
                    DataLogDefaultName = "DataLog";
                }
                if(ConfigurationDataDefaultName == null)
                {
                    ConfigurationDataDefaultName = "ConfigurationData";
                }

                // Goes through the CloudTermsAccepted setter. When the read value differs from the
                // field, the setter writes it back to the device and reads it again; when it is
                // equal, nothing happens.
                CloudTermsAccepted = await ActiveDevice.GetTermsAndConditionsAccepted();
                DeviceIdentifier = await ActiveDevice.GetDeviceIdentifier();
            }
        }

        //
        // Event Handler for AppMessageReceived
        //
        private void MessageReceived(object sender, AppState.AppMessageEventArgs e)
        {
            StatusMessage = e.Message;
            // Errors are shown in light red (RGB FF, C0, C0), and all other messages in white.
            StatusMessageColor = e.Error ? new SolidColorBrush(Color.FromRgb(0xFF, 0xC0, 0xC0)) : Brushes.White;
        }

        //
        // Methods
        //
        
        async public Task Connect()
        {
            // Any existing device is disconnected and dropped first, so the new device is the only
            // one subscribed to StateChanged.
            if (ActiveDevice != null) 
            {
                await ActiveDevice.DisconnectAsync();
            }
            ActiveDevice = null;

            if (WiredChecked)
            {
                // The wired link uses fixed serial settings: 115200 baud, no parity and one stop
                // bit. With no selection, ActiveDevice stays null.
                ActiveDevice = _selectedMbDevice?.CreateDevice(115200, Parity.None, StopBits.One, 1);
            }
            else
            {
                ActiveDevice = _selectedLeDevice?.CreateDevice();
            }

            try
            {
                // With no device, the method just returns with nothing active and no message.
                if(ActiveDevice != null)
                    await ActiveDevice.ConnectAsync();
            }
            catch
            {
                // A failed connect disconnects and clears the half-made device before reporting
                // the error.
                await Disconnect();
                _model.AppMessage("Error connecting to the device", true);
            }
        }

        async private Task Disconnect()
        {
            if (ActiveDevice != null)
                await ActiveDevice.DisconnectAsync();

            // Cleared here and also by the Disconnected state handler. Setting null a second time
            // is a no-op in the setter.
            ActiveDevice = null;
        }

        private void LeDevicesChanged(object sender, System.Collections.Specialized.NotifyCollectionChangedEventArgs e)
        {
            // Auto-selects the first device whenever nothing is selected.
            if (SelectedLeDevice == null && _leAvailableDevices.Devices.Count > 0)
            {
                SelectedLeDevice = _leAvailableDevices.Devices.First();
            }

            // An active Bluetooth device whose address is no longer listed is disconnected. The
            // handler is synchronous, so the returned task is started without being awaited.
            if (ActiveDevice is BluetoothDevice bluetoothDevice)
            {
                bool found = false;
                foreach (var device in _leAvailableDevices.Devices)
                {
                    if (device.Address == bluetoothDevice.Address)
                    {
                        found = true;
                        break;
                    }
                }
                if (!found)
                {
                    Disconnect();
                }
            }
        }
        private void MbDevicesChanged(object sender, System.Collections.Specialized.NotifyCollectionChangedEventArgs e)
        {
            if (SelectedMbDevice == null && _mbAvailableDevices.Devices.Count > 0)
            {
                // This can be rejected by the SelectedMbDevice setter while a device is active and
                // not Disconnected.
                SelectedMbDevice = _mbAvailableDevices.Devices.First();
            }

            // An active serial device whose port name is no longer listed is disconnected, started
            // without awaiting.
            if (ActiveDevice is ModbusDevice modbusDevice)
            {
                bool found = false;
                foreach (var device in _mbAvailableDevices.Devices)
                {
                    if (device.PortName == modbusDevice.PortName)
                    {
                        found = true;
                        break;
                    }
                }
                if (!found)
                {
                    Disconnect();
                }
            }
        }

        private void TimerElapsedEvent(object sender, ElapsedEventArgs e)
        {
            // Invoke runs the update synchronously on the UI thread. The null checks skip it when
            // there is no current application or dispatcher.
            Application.Current?.Dispatcher?.Invoke(UpdateConnectionState);
        }

        public static bool CheckConnected()
        {
            // Calls the wininet InternetGetConnectedState API, which returns true when Windows
            // reports a connection. The connection flags it outputs are discarded.
            return InternetGetConnectedState(out var _, 0);
        }

        private void UpdateConnectionState()
        {
            InternetConnected = CheckConnected();
        }

        public async Task TransmitUpgrade(string path)
        {
            try
            {
                // A null or empty path returns without any status message.
                if (string.IsNullOrEmpty(path))
                {
                    return;
                }

                AppState.Instance.AppMessage("Transmitting Upgrade Package...");

                using var stream = new FileStream(path, FileMode.Open, FileAccess.Read, FileShare.Read);

                // Treats the file as a zip package. Each entry yields a file id and a data stream,
                // which are sent one after another in entry order.
                var packHelper = new PackageHelper(stream);
                var fileCount = packHelper.NumberOfFilesInZip();

                for(int i = 0; i < fileCount; i++)
                {
                    var packFileStream = packHelper.GetZipEntry(i);
                    // The transfer task starts before the status line is posted, so "file i of n"
                    // appears while that file is being sent.
                    var task = AppState.Instance.ActiveDevice.FileWriteDataAsync(packFileStream.Item1, packFileStream.Item2, _taskProgress);
                    AppState.Instance.AppMessage(string.Format("Transmitting file {0} of {1}", (i+1), fileCount));
                    await task;
                    packFileStream.Item2.Close();

                    // A device lost during a transfer stops the loop, and the catch below reports
                    // the error.
                    if (AppState.Instance.ActiveDevice == null)
                    {
                        throw new Exception("Device disconnected");
                    }
                }
                AppState.Instance.AppMessage("Task complete");
            }
            catch (Exception ex)
            {
                AppState.Instance.AppMessage("Could not transmit Upgrade Package. " + ex.Message, true);

                // Every failure becomes a red status message. The full exception is shown in a
                // dialog only when DebugFlagSet is on.
                if (AppState.Instance.DebugFlagSet)
                {
                    MessageBox.Show(ex.ToString());
                }
            }
        }

        public async Task TransmitConfiguration(string path)
        {
            try
            {
                AppState.Instance.AppMessage("Transmitting Configuration Data...");

                // There is no empty-path check here. An invalid path or a missing device throws
                // and ends in the error message below.
                using var stream = new FileStream(path, FileMode.Open, FileAccess.Read, FileShare.Read);
                await AppState.Instance.ActiveDevice.FileWriteDataAsync(Device.FileId.ConfigurationData, stream, _taskProgress);
                stream.Close();
                AppState.Instance.AppMessage("Task complete");
            }
            catch (Exception ex)
            {
                AppState.Instance.AppMessage("Could not transmit Configuration Data. " + ex.Message, true);

                if (AppState.Instance.DebugFlagSet)
                {
                    MessageBox.Show(ex.ToString());
                }
            }
        }

        public async Task ReceiveConfiguration(string path)
        {
            try
            {
                AppState.Instance.AppMessage("Receiving Configuration Data...");

                // FileMode.Create truncates any existing file before reading starts, so a failed
                // read leaves the target partly written or empty.
                using var stream = new FileStream(path, FileMode.Create, FileAccess.Write, FileShare.None);

                await AppState.Instance.ActiveDevice.FileReadDataAsync(Device.FileId.ConfigurationData, stream, _taskProgress);

                stream.Close();

                AppState.Instance.AppMessage("Task complete");
            }
            catch (Exception ex)
            {
                AppState.Instance.AppMessage("Could not receive Configuration Data. " + ex.Message, true);

                if (AppState.Instance.DebugFlagSet)
                {
                    MessageBox.Show(ex.ToString());
                }
            }
        }

        public async Task ReceiveDataLog(string path)
        {
            try
            {
                AppState.Instance.AppMessage("Receiving Data Log...");

                using var fileStream = new FileStream(path, FileMode.Create, FileAccess.Write, FileShare.None);
                // The raw log is buffered in memory because it has to be split into 250-byte
                // records before any CSV is written.
                var tempStream = new MemoryStream();

                await AppState.Instance.ActiveDevice.FileReadDataAsync(Device.FileId.DataLog, tempStream, _taskProgress);

                AppState.Instance.AppMessage("Parsing Data Log...");

                List<DataLogRecord> records = DataLogParser.Translate(tempStream.ToArray());
                // A UTF-8 CSV header line is written first, followed by one row per valid record.
                byte[] header = System.Text.Encoding.UTF8.GetBytes(DataLogRecord.GetCsvHeader() + Environment.NewLine);
                fileStream.Write(header, 0, header.Length);
                // Records are sorted by DataLogRecord's own ordering. Before this they are in dump
                // order.
                records.Sort();

                foreach (var record in records)
                {
                    // Each row is the record's string form plus a newline.
                    byte[] row = System.Text.Encoding.UTF8.GetBytes(record + Environment.NewLine);
                    fileStream.Write(row, 0, row.Length);
                }
                fileStream.Close();

                AppState.Instance.AppMessage("Task complete");
            }
            catch (Exception ex)
            {
                AppState.Instance.AppMessage("Could not receive Data Log. " + ex.Message, true);

                if (AppState.Instance.DebugFlagSet)
                {
                    MessageBox.Show(ex.ToString());
                }
            }
        }
    }
}
