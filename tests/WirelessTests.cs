/*
 * Runs the Bluetooth device class against a simulated device that discovery lists. Each test gets
 * a simulator with id BluetoothLE#1 serving a 5000-byte configuration file and an empty log, and a
 * device created from the discovered entry whose address matches that id. DisposeAsync disconnects
 * before disposing the simulator. The tests cover discovery, connecting, reading and writing
 * files, progress on a large write, cloud mode, disconnecting and a missing service.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Threading.Tasks;
using LorbeLio.Base;
using LorbeLio.Base.Bluetooth;
using LorbeLio.Stubs;
using Windows.Devices.Bluetooth.GenericAttributeProfile;
using Xunit;

namespace LorbeLio.Tests
{
    /// <summary>
    /// The wireless jobs, through BluetoothDevice as SystemViewModel joins it, against a simulated
    /// device behind the Windows stand-in.
    /// </summary>
    public sealed class WirelessTests : IAsyncLifetime
    {
        private readonly SimulatedBluetoothDevice _simulated = new SimulatedBluetoothDevice("BluetoothLE#1", "AHU 1");
        private readonly BluetoothAvailableDevices _available = new BluetoothAvailableDevices();
        private readonly BluetoothDevice _device;

        public WirelessTests()
        {
            _simulated.Files[(uint) Device.FileId.ConfigurationData] = WiredTests.Bytes(5000);
            _simulated.FileNames[(uint) Device.FileId.ConfigurationData] = "Config.dat";
            _simulated.Files[(uint) Device.FileId.DataLog] = new byte[0];
            _simulated.FileNames[(uint) Device.FileId.DataLog] = "Log_2026";
            // Single throws unless discovery lists exactly one entry with this address, so the
            // constructor fails if the simulator is not found.
            _device = _available.Devices.Single(config => config.Address == _simulated.Id).CreateDevice();
        }

        public Task InitializeAsync()
        {
            return Task.CompletedTask;
        }

        public async Task DisposeAsync()
        {
            await _device.DisconnectAsync();
            _simulated.Dispose();
        }

        [Fact]
        public void DiscoveryFollowsTheDevices()
        {
            Assert.Equal("AHU 1", Assert.Single(_available.Devices).Name);

            // Creating a second simulator adds it to the list and disposing it removes it again,
            // leaving only the first address.
            using (new SimulatedBluetoothDevice("BluetoothLE#2", "AHU 2"))
            {
                Assert.Equal(new[] { "AHU 1", "AHU 2" }, _available.Devices.Select(config => config.Name));
            }

            Assert.Equal(new[] { "BluetoothLE#1" }, _available.Devices.Select(config => config.Address));
        }

        [Fact]
        public async Task ConnectAndReadTheDeviceData()
        {
            var states = new List<Device.DeviceState>();
            _device.StateChanged += (sender, e) => states.Add(e.State);

            await _device.ConnectAsync();

            // The listener is added before connecting so Connecting is recorded as well as
            // Connected.
            Assert.Equal(new[] { Device.DeviceState.Connecting, Device.DeviceState.Connected }, states);
            Assert.Equal("A4:C1:38:00:00:01", await _device.GetDeviceIdentifier());
            Assert.Equal("Log_2026", await _device.FileReadNameAsync(Device.FileId.DataLog));
            Assert.Equal("Config.dat", await _device.FileReadNameAsync(Device.FileId.ConfigurationData));
        }

        [Fact]
        public async Task ReceiveAFile()
        {
            await _device.ConnectAsync();
            var stream = new MemoryStream();

            await _device.FileReadDataAsync(Device.FileId.ConfigurationData, stream, null);

            // 5000 bytes must come back unchanged.
            Assert.Equal(WiredTests.Bytes(5000), stream.ToArray());
        }

        [Fact]
        public async Task TransmitAFile()
        {
            await _device.ConnectAsync();

            await _device.FileWriteDataAsync(Device.FileId.ConfigurationData, new MemoryStream(WiredTests.Bytes(3000, 3)), null);

            // Unlike the wired write, the held file is exactly the 3000 bytes written, with
            // nothing left over from the 5000-byte original.
            Assert.Equal(WiredTests.Bytes(3000, 3), _simulated.Files[(uint) Device.FileId.ConfigurationData]);
        }

        /// <summary>
        /// Records each progress value in the order the device reports it.
        /// </summary>
        private sealed class Reports : IProgress<int>
        {
            public List<int> Values { get; } = new List<int>();

            public void Report(int value)
            {
                Values.Add(value);
            }
        }

        [Fact]
        public async Task ProgressOfALargeFileDoesNotWrap()
        {
            await _device.ConnectAsync();
            var reports = new Reports();

            // 45,000,000 × 100 is 4.5 billion, past int.MaxValue of 2,147,483,647, so a percentage
            // from that product in int arithmetic would wrap negative.
            await _device.FileWriteDataAsync(Device.FileId.DataLog, new MemoryStream(new byte[45_000_000]), reports);

            // Comparing with the sorted copy checks that progress never goes down, and the last
            // value must be 100.
            Assert.Equal(reports.Values.OrderBy(value => value), reports.Values);
            Assert.Equal(100, reports.Values.Last());
        }

        [Fact]
        public async Task CloudModeRelaysToTheHost()
        {
            using var host = new CloudHost();
            byte[] sent = WiredTests.Bytes(700);
            _simulated.SendToCloud(sent);
            await _device.ConnectAsync();

            // Unlike the wired test, cloud mode starts without accepting terms first; the task
            // runs until cancelled.
            Task cloud = _device.CloudMode();
            // Polls at most 200 times 50 ms, about 10 s, until all 700 bytes have come back to the
            // simulator.
            for (int i = 0; i < 200 && _simulated.ReceivedFromCloud().Length < sent.Length; ++i)
            {
                await Task.Delay(50);
            }
            Assert.Equal(Device.DeviceState.CloudMode, _device.State);
            Assert.Equal(sent, _simulated.ReceivedFromCloud());

            await _device.CancelAsync();
            // Awaiting the task surfaces any exception from cloud mode before the state is
            // checked.
            await cloud;
            Assert.Equal(Device.DeviceState.Connected, _device.State);
        }

        [Fact]
        public async Task DisconnectEndsTheLink()
        {
            await _device.ConnectAsync();

            await _device.DisconnectAsync();

            Assert.Equal(Device.DeviceState.Disconnected, _device.State);
        }

        [Fact]
        public async Task ConnectFailsWithoutAService()
        {
            // Removing the cloud service before connecting must make the connection fail; any
            // exception type passes.
            _simulated.Services.RemoveAll(service => service.Uuid == BluetoothDeviceServiceCloud.ServiceCloud);

            await Assert.ThrowsAnyAsync<Exception>(() => _device.ConnectAsync());
        }
    }
}
