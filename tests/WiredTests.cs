/*
 * Runs the wired device class against a simulated Modbus device across a serial port pair. xUnit
 * builds a fresh instance per test, so each test gets its own simulator serving three files, a
 * device created at 115200 baud with no parity and one stop bit, and a list recording each state
 * change. DisposeAsync disconnects the device before disposing the simulator and the port pair.
 * The tests cover connecting, reading names and files, writing files and upgrade packages, the
 * terms flag, cloud mode, reconnecting, the port list, failures, and the master's rejection of bad
 * replies; the assembly attribute runs them one at a time.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.IO.Ports;
using System.Linq;
using System.Text;
using System.Threading;
using System.Threading.Tasks;
using LorbeLio.Base;
using LorbeLio.Base.Modbus;
using LorbeLio.Stubs;
using Xunit;

[assembly: CollectionBehavior(DisableTestParallelization = true)]

namespace LorbeLio.Tests
{
    /// <summary>
    /// The wired jobs, through ModbusDevice as SystemViewModel joins it, against the simulated
    /// device on a pty pair.
    /// </summary>
    public sealed class WiredTests : IAsyncLifetime
    {
        private readonly Pty _pty = new Pty();
        private readonly SimulatedModbusDevice _simulated;
        private readonly ModbusDevice _device;
        private readonly List<Device.DeviceState> _states = new List<Device.DeviceState>();

        public WiredTests()
        {
            // The simulator is built on B and the device on A, so every request from the device
            // reaches the simulator.
            _simulated = new SimulatedModbusDevice(_pty.B);
            // A 600-byte configuration file gives the write tests something to overwrite and
            // compare against.
            _simulated.Files[(int) Device.FileId.ConfigurationData] = Bytes(600);
            _simulated.FileNames[(int) Device.FileId.ConfigurationData] = "Config.dat";
            // The log and firmware files start empty; tests that need log data replace it before
            // connecting.
            _simulated.Files[(int) Device.FileId.DataLog] = new byte[0];
            _simulated.FileNames[(int) Device.FileId.DataLog] = "Log_2026";
            _simulated.Files[(int) Device.FileId.Firmware] = new byte[0];
            _simulated.FileNames[(int) Device.FileId.Firmware] = "Firmware";
            _device = new ModbusDeviceConfig(_pty.A).CreateDevice(115200, Parity.None, StopBits.One, 1);
            // Subscribing before any call lets _states catch the Connecting state as well as
            // Connected.
            _device.StateChanged += (sender, e) => _states.Add(e.State);
        }

        public Task InitializeAsync()
        {
            return Task.CompletedTask;
        }

        public async Task DisposeAsync()
        {
            await _device.DisconnectAsync();
            _simulated.Dispose();
            _pty.Dispose();
        }

        /// <summary>
        /// Adding i / 256 shifts each 256-byte block, since i * 7 alone repeats every 256 bytes:
        /// byte 0 is 0, byte 256 is 1793, which is 1 as a byte. A different seed gives content that
        /// can be told apart from the file already held.
        /// </summary>
        public static byte[] Bytes(int count, int seed = 7)
        {
            return Enumerable.Range(0, count).Select(i => (byte) (i * seed + i / 256)).ToArray();
        }

        [Fact]
        public async Task ConnectAndReadTheDeviceData()
        {
            await _device.ConnectAsync();
            Assert.Equal(new[] { Device.DeviceState.Connecting, Device.DeviceState.Connected }, _states);

            // Clearing leaves only the states caused by the name read: Working, then back to
            // Connected.
            _states.Clear();
            Assert.Equal("Log_2026", await _device.FileReadNameAsync(Device.FileId.DataLog));
            Assert.Equal(new[] { Device.DeviceState.Working, Device.DeviceState.Connected }, _states);
            Assert.Equal("Config.dat", await _device.FileReadNameAsync(Device.FileId.ConfigurationData));
            // The simulator starts with the terms not accepted.
            Assert.False(await _device.GetTermsAndConditionsAccepted());
            Assert.Equal("01:02:03:04:05:06", await _device.GetDeviceIdentifier());
            Assert.Equal(Device.DeviceState.Connected, _device.State);
        }

        [Fact]
        public async Task ReceiveConfigurationData()
        {
            await _device.ConnectAsync();
            var stream = new MemoryStream();

            // A null progress argument is accepted; the whole 600 bytes must arrive unchanged.
            await _device.FileReadDataAsync(Device.FileId.ConfigurationData, stream, null);

            Assert.Equal(Bytes(600), stream.ToArray());
        }

        [Fact]
        public async Task ReceiveTheDataLogAsCsvRows()
        {
            // Log of three records at 3600 s, 60 s with a spoiled CRC, and 60 s again, so after
            // parsing only one row at one minute and one at one hour remain.
            _simulated.Files[(int) Device.FileId.DataLog] = RecordTests.Record(3600)
                .Concat(RecordTests.Record(60, false)).Concat(RecordTests.Record(60)).ToArray();
            await _device.ConnectAsync();
            var stream = new MemoryStream();

            await _device.FileReadDataAsync(Device.FileId.DataLog, stream, null);
            var records = DataLogParser.Translate(stream.ToArray());
            records.Sort();

            Assert.Equal(new[] { "1970-01-01 00:01:00", "1970-01-01 01:00:00" },
                records.Select(record => record.ToString().Split(',')[0]));
        }

        [Fact]
        public async Task TransmitConfigurationData()
        {
            await _device.ConnectAsync();

            await _device.FileWriteDataAsync(Device.FileId.ConfigurationData, new MemoryStream(Bytes(500, 3)), null);

            // Writing 500 bytes over the 600-byte file leaves the bytes past 500 reading as 0xFF,
            // not the old content.
            byte[] held = _simulated.Files[(int) Device.FileId.ConfigurationData];
            Assert.Equal(Bytes(500, 3), held.Take(500));
            Assert.All(held.Skip(500), b => Assert.Equal(0xFF, b));
            // Registers 2001 and 2004 must read 0 again once the write is done, as the
            // refused-unlock test also checks.
            Assert.Equal(0, _simulated.Holding[2001]);
            Assert.Equal(0, _simulated.Holding[2004]);
        }

        [Fact]
        public async Task TransmitAnUpgradePackage()
        {
            await _device.ConnectAsync();
            var package = new PackageHelper(PackageTests.Zip("Firmware.bin", "ConfigurationData.bin"));

            // Each zip entry yields a file id and a stream, written in turn, so the file an entry
            // lands in depends on its name.
            for (int i = 0; i < package.NumberOfFilesInZip(); i++)
            {
                var entry = package.GetZipEntry(i);
                await _device.FileWriteDataAsync(entry.Item1, entry.Item2, null);
            }

            // Latin1 maps each byte to one character, so the 0xFF after the entry's content shows
            // as \xFF.
            Assert.StartsWith("data of Firmware.bin\xFF",
                Encoding.Latin1.GetString(_simulated.Files[(int) Device.FileId.Firmware]));
            Assert.StartsWith("data of ConfigurationData.bin\xFF",
                Encoding.Latin1.GetString(_simulated.Files[(int) Device.FileId.ConfigurationData]));
        }

        [Fact]
        public async Task SetAndReadTheCloudTerms()
        {
            await _device.ConnectAsync();

            await _device.SetTermsAndConditionsAccepted(true);
            Assert.True(await _device.GetTermsAndConditionsAccepted());
            await _device.SetTermsAndConditionsAccepted(false);
            Assert.False(await _device.GetTermsAndConditionsAccepted());
        }

        [Fact]
        public async Task CloudModeRelaysToTheHostAndGivesTheKey()
        {
            // The host is disposed at the end of the test, after cloud mode has been cancelled.
            using var host = new CloudHost();
            byte[] sent = Bytes(700);
            // 700 bytes are queued before connecting so the simulator sends them as soon as cloud
            // mode starts.
            _simulated.SendToCloud(sent);
            await _device.ConnectAsync();
            await _device.SetTermsAndConditionsAccepted(true);
            // A key asked for outside cloud mode times out and leaves the next request unharmed.
            Assert.Null(await _device.GetCloudKey());

            // CloudMode is not awaited: it keeps running until CancelAsync ends it.
            Task cloud = _device.CloudMode();
            // Polls at most 200 times 50 ms, about 10 s, until the simulator has received as many
            // bytes back from the cloud side as it sent.
            for (int i = 0; i < 200 && _simulated.ReceivedFromCloud().Length < sent.Length; ++i)
            {
                await Task.Delay(50);
            }
            Assert.Equal(Device.DeviceState.CloudMode, _device.State);
            Assert.Equal(sent, _simulated.ReceivedFromCloud());
            // Inside cloud mode the same request that gave null before now returns the key.
            Assert.Equal("ABC-DEF-GHJK", await _device.GetCloudKey());

            await _device.CancelAsync();
            // Awaiting the task surfaces any exception thrown while cloud mode ran or ended.
            await cloud;
            Assert.Equal(Device.DeviceState.Connected, _device.State);
            // Register 2022 must read 0 once cloud mode has ended.
            Assert.Equal(0, _simulated.Holding[2022]);
        }

        [Fact]
        public async Task DisconnectFreesThePort()
        {
            await _device.ConnectAsync();

            await _device.DisconnectAsync();

            Assert.Equal(Device.DeviceState.Disconnected, _device.State);
            // Reconnecting the same object and then opening a second device on the same port name
            // only succeed if the disconnect closed the port.
            await _device.ConnectAsync();
            Assert.Equal("Config.dat", await _device.FileReadNameAsync(Device.FileId.ConfigurationData));
            await _device.DisconnectAsync();
            var again = new ModbusDeviceConfig(_pty.A).CreateDevice(115200, Parity.None, StopBits.One, 1);
            await again.ConnectAsync();
            await again.DisconnectAsync();
        }

        [Fact]
        public async Task TheSerialPortListFollowsTheMachine()
        {
            var ports = new ModbusAvailableDevices();
            var ticked = new TaskCompletionSource();
            ports.Devices.CollectionChanged += (sender, e) => ticked.TrySetResult();

            // Waits for the first change of the list or 3 s, whichever comes first; with no ports
            // and no event both sides are empty.
            await Task.WhenAny(ticked.Task, Task.Delay(3000));

            // The listed names must match the machine's ports in the same order.
            Assert.Equal(SerialPort.GetPortNames(), ports.Devices.Select(device => device.PortName));
        }

        [Fact]
        public async Task ConnectFailsWhereNoDeviceAnswers()
        {
            // With the simulator gone nothing answers, so connecting must throw; any exception
            // type passes.
            _simulated.Dispose();

            await Assert.ThrowsAnyAsync<Exception>(() => _device.ConnectAsync());
        }

        [Fact]
        public async Task ARefusedUnlockFailsTheWriteAndClearsTheLock()
        {
            // The simulator refuses the unlock step, so the write must fail before any data lands.
            _simulated.RefusesUnlock = true;
            await _device.ConnectAsync();

            await Assert.ThrowsAnyAsync<Exception>(() =>
                _device.FileWriteDataAsync(Device.FileId.ConfigurationData, new MemoryStream(Bytes(10)), null));

            // The configuration file still holds its original 600 bytes, the registers are 0 and
            // the device is back at Connected.
            Assert.Equal(Bytes(600), _simulated.Files[(int) Device.FileId.ConfigurationData]);
            Assert.Equal(0, _simulated.Holding[2001]);
            Assert.Equal(0, _simulated.Holding[2004]);
            Assert.Equal(Device.DeviceState.Connected, _device.State);
        }

        [Fact]
        public async Task TransfersFailPlainlyWhenTheDeviceStopsAnswering()
        {
            await _device.ConnectAsync();
            _simulated.Dispose();

            // ThrowsAsync demands the exact Exception type, not a subclass, and the messages are
            // checked below.
            var read = await Assert.ThrowsAsync<Exception>(() =>
                _device.FileReadDataAsync(Device.FileId.ConfigurationData, new MemoryStream(), null));
            var write = await Assert.ThrowsAsync<Exception>(() =>
                _device.FileWriteDataAsync(Device.FileId.ConfigurationData, new MemoryStream(Bytes(10)), null));

            Assert.Equal("The file was not received", read.Message);
            Assert.Equal("Could not initialize write process", write.Message);
            Assert.Equal(Device.DeviceState.Connected, _device.State);
        }

        [Fact]
        public async Task ModbusMasterRefusesExceptionRepliesAndBadCrcs()
        {
            _simulated.Dispose();
            // The simulator is disposed so this test drives the master directly and plays the
            // slave on the other end itself; both ends give up reads after 1 s.
            using var port = new SerialPort(_pty.A) { ReadTimeout = 1000 };
            using var slave = new SerialPort(_pty.B) { ReadTimeout = 1000 };
            port.Open();
            slave.Open();

            // An exception reply with its right CRC, then a data reply with a broken one.
            foreach (var (reply, crcError) in new[] { (new byte[] { 1, 0x84, 2 }, 0), (new byte[] { 1, 4, 2, 0x12, 0x34 }, 1) })
            {
                // The read is started first so its request is on the line before the slave reads
                // it.
                Task<ushort[]> read = ModbusMaster.ReadInputAsync(port, 1, 1, 1);
                var request = new byte[8];
                // A serial read can return fewer bytes than asked, so reading loops until the 8
                // request bytes are in.
                for (int n = 0; n < 8;)
                {
                    n += slave.Read(request, n, 8 - n);
                }
                ushort crc = (ushort) (Checksum.ModbusCrcCalc(0xFFFF, reply) ^ crcError);
                // The CRC is appended low byte first, as in the frame of the checksum test.
                byte[] frame = reply.Concat(new[] { (byte) crc, (byte) (crc >> 8) }).ToArray();
                slave.Write(frame, 0, frame.Length);

                // Both replies must end in null rather than data or an exception.
                Assert.Null(await read);
            }
        }
    }
}
