/*
 * Drives a device over Modbus on a serial port: it probes the device to connect, reads and writes
 * files as blocks of registers, and bridges a TCP connection to a cloud host through two register
 * windows. Every request goes through ModbusMaster with the same port and slave address. The loop
 * in ProcessCloudModeAsync also serves key requests started by ProcessGetCloudKeyAsync, handing
 * over through two flags, _cloudKey and a semaphore, so a key is obtained only while cloud mode
 * runs and the device reports itself registered. The socket callback and that loop share
 * _socketRxData and _client under _transmitReceiveLock.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.IO.Ports;
using System.Linq;
using System.Net.Sockets;
using System.Runtime.ExceptionServices;
using System.Text;
using System.Threading;
using System.Threading.Tasks;

namespace LorbeLio.Base.Modbus
{
    public class ModbusDevice : Device
    {
        /// <summary>
        /// Input register read as a liveness probe when connecting.
        /// </summary>
        private const ushort RegInputVersion = 1;

        /// <summary>
        /// Holding register set to 1 to start the cloud bridge and to 0 to stop it; the cloud loop
        /// ends when it no longer reads back as 1.
        /// </summary>
        private const ushort RegCloudEnable = 2022;
        /// <summary>
        /// Start of the 123-register block written to the device: sequence, acknowledge and length
        /// words, then up to 240 payload bytes.
        /// </summary>
        private const ushort RegCloudWrite = 2025;
        /// <summary>
        /// Start of the 125-register block read from the device with the same three-word header; on
        /// startup its payload holds the host name.
        /// </summary>
        private const ushort RegCloudRead = 2028;

        private const ushort CloudPort = 443;
        /// <summary>
        /// Both write-lock registers must read back their codes before a file write begins, and
        /// both are reset to 0 afterwards.
        /// </summary>
        private const ushort RegHoldingWriteLock1 = 2001;
        private const ushort RegHoldingWriteLock2 = 2004;

        private const ushort RegTermsAndConditions = 2013;

        private const ushort RegKeyRequestControl = 2016;
        private const ushort RegCloudState = 832;
        private const ushort RegKeyData = 833;
        private const ushort RegDeviceIdentifier = 838;

        private const ushort CodeLock1 = 0x43B4;
        private const ushort CodeLock2 = 0x5B4B;
        public string PortName => _port.PortName;

        /// <summary>
        /// Longest time a file write may go without an accepted packet before it gives up; the read
        /// limit below works the same way for file reads.
        /// </summary>
        private readonly TimeSpan _maxWriteTimeSpan = TimeSpan.FromSeconds(20.0);
        private readonly TimeSpan _maxReadTimeSpan = TimeSpan.FromSeconds(10.0);
        /// <summary>
        /// Interval between checks that the cloud enable register still reads 1.
        /// </summary>
        private readonly TimeSpan _connectionCheckTimeSpan = TimeSpan.FromSeconds(5.0);

        private SerialPort _port;
        private readonly byte _slaveId;
        private TcpClient _client;
        /// <summary>
        /// Guards _client and _socketRxData, which the socket callback and the cloud loop both
        /// touch.
        /// </summary>
        private readonly object _transmitReceiveLock = new object();
        private readonly SemaphoreSlim _semaphore = new SemaphoreSlim(0, 1);
        /// <summary>
        /// Starts empty with a maximum count of one, so a waiting ProcessGetCloudKeyAsync resumes
        /// when KeyRequest releases it.
        /// </summary>
        private readonly SemaphoreSlim _semaphoreKeyRequest = new SemaphoreSlim(0, 1);
        /// <summary>
        /// Bytes received from the socket and waiting to go to the device; they stay queued until
        /// the device acknowledges them.
        /// </summary>
        private readonly List<byte> _socketRxData = new List<byte>();

        /// <summary>
        /// _keyRequestSent marks that the current request has been triggered; _keyRequestActive
        /// asks the cloud loop to work on it.
        /// </summary>
        private bool _keyRequestSent;
        private bool _keyRequestActive;
        private string _cloudKey;

        /// <summary>
        /// Payload bytes per file packet: 246 bytes fill 123 registers on write, and 250 bytes
        /// match the 125 registers read on each step.
        /// </summary>
        private const byte WritePacketSize = 0xF6;
        private const byte ReadPacketSize = 0xFA;

        /// <summary>
        /// Values of the cloud state input register; only Connected is acted on.
        /// </summary>
        private enum CloudState : int
        {
            NotConnected = 0,
            Connecting = 1,
            Connected = 2,
            AccessDenied = 3,
            ErrorState = 4
        }

        /// <summary>
        /// Values of the key request control register, which is both written with TriggerRequest
        /// and polled.
        /// </summary>
        private enum KeyRequestControl : int
        {
            NotSet = 0,
            TriggerRequest = 1,
            RequestProcessRunning = 2,
            RequestDenied = 3,
            KeySet = 4
        }

        public ModbusDevice(string name, int baud, Parity parity, StopBits stop, byte address)
        {
            // Eight data bits and a one-second timeout for each serial read.
            _port = new SerialPort(name, baud, parity, 8, stop)
            {
                ReadTimeout = 1000
            };
            _slaveId = address;
        }

        protected override Task ProcessDisconnectAsync()
        {
            // The port is closed but kept, so the same device can connect again.
            _port.Close();
            return Task.FromResult(false);
        }

        protected override async Task<bool> ProcessConnectAsync(CancellationToken ct)
        {
            bool connected = false;
            try
            {
                _port.Open();

                // Up to five probes; the first reply counts as connected, and cancellation stops
                // further probes.
                int retry = 0;
                while (retry < 5)
                {
                    if (ct.IsCancellationRequested)
                        break;
                    var rx = await ModbusMaster.ReadInputAsync(_port, _slaveId, RegInputVersion, 1);
                    if (rx != null)
                    {
                        connected = true;
                        break;
                    }
                    ++retry;
                }
            }
            catch
            {
                // Any exception, such as a port that cannot be opened, closes the port and reports
                // not connected.
                await ProcessDisconnectAsync();
            }

            return connected;
        }

        /// <summary>
        /// Unpacks two bytes per register and stops at the first zero byte; registers 0x4142 and
        /// 0x4300 yield the bytes 0x41, 0x42, 0x43 before UTF-8 decoding.
        /// </summary>
        private static string ModbusDataToString(IReadOnlyList<ushort> data)
        {
            List<byte> name = new List<byte>();
            for (int i = 0; i < data.Count * 2; ++i)
            {
                // The shift is 8 for even i and 0 for odd i, so the high byte of each register
                // comes first.
                byte c = (byte) (data[i / 2] >> ((~i & 1) << 3));
                if (c == 0)
                    break; // String termination
                name.Add(c);
            }

            return Encoding.UTF8.GetString(name.ToArray());
        }

        protected override async Task<string> ProcessFileReadNameAsync(FileId id)
        {
            // Each file has its own register range of 0x2000; id 3 starts at 0x6000, and the cast
            // to ushort wraps ids above 7.
            ushort fileAddress = (ushort) ((int) id << 13);
            var rx = await ModbusMaster.ReadInputAsync(_port, _slaveId, fileAddress, 63); // 2 length + 61 name
            // The first two registers hold the file size, so only the remaining 61 registers are
            // decoded as the name.
            return rx == null ? null : ModbusDataToString(rx.Skip(2).ToArray());
        }

        protected override async Task<bool> ProcessFileReadDataAsync(FileId id, Stream stream,
            IProgress<int> progress, CancellationToken ct)
        {
            bool result = true;
            progress?.Report(0);
            DateTime lastOkTime = DateTime.Now;
            int offset = 0;
            ushort fileAddress = (ushort) ((int) id << 13);
            var rx = await ModbusMaster.ReadInputAsync(_port, _slaveId, fileAddress, 63); // 2 length + 61 name
            if (rx == null)
                return false;
            // The size is a 32-bit value in two registers, high word first; 0x0001 and 0x2345 give
            // 74565 bytes.
            int size = rx.ElementAt(0) * 0x10000 + rx.ElementAt(1);
            int received = 0;
            while (offset < size)
            {
                if (ct.IsCancellationRequested)
                {
                    result = false;
                    break;
                }

                // The register advances by one for each 250-byte packet, so offset 500 reads at
                // fileAddress + 2.
                ushort register = (ushort) (fileAddress + offset / ReadPacketSize);
                // Retries the same packet until a reply arrives or ten seconds pass since the last
                // success.
                while (DateTime.Now - lastOkTime < _maxReadTimeSpan)
                {
                    var rxRead = await ModbusMaster.ReadInputAsync(_port, _slaveId, register, 125);
                    if (rxRead != null)
                    {
                        foreach (ushort word in rxRead)
                        {
                            // On a little-endian host this puts the high byte first; the size
                            // checks below drop the bytes past the end in the last packet.
                            byte[] dataBytes = BitConverter.GetBytes(word).Reverse().ToArray();
                            if (received < size)
                            {
                                stream.Write(dataBytes, 0, 1);
                                received++;
                            }

                            if (received < size)
                            {
                                stream.Write(dataBytes, 1, 1);
                                received++;
                            }
                        }

                        // Offset moves by a full packet even when fewer bytes were left, which
                        // ends the outer loop after the last packet.
                        offset += ReadPacketSize;
                        lastOkTime = DateTime.Now;
                        progress?.Report((offset * 100) / size);
                        break;
                    }
                }

                // Reached only when the retry loop ran out of time without a reply.
                if (DateTime.Now - lastOkTime > _maxReadTimeSpan)
                {
                    result = false;
                    break;
                }
            }

            if (result)
            {
                progress?.Report(100);
            }


            return result;
        }

        protected override async Task<bool> ProcessFileWriteDataAsync(FileId id, Stream stream, IProgress<int> progress,
            CancellationToken ct)
        {
            bool result = true;
            // The whole source is buffered so packets can be cut at any offset and the length is
            // known for progress.
            MemoryStream ms = new MemoryStream();
            stream.CopyTo(ms);
            var data = ms.ToArray();
            progress?.Report(0);

            await ModbusMaster.WriteSingleAsync(_port, _slaveId, RegHoldingWriteLock1, CodeLock1);
            await ModbusMaster.WriteSingleAsync(_port, _slaveId, RegHoldingWriteLock2, CodeLock2);

            var writeLock1 = await ModbusMaster.ReadHoldingAsync(_port, _slaveId, RegHoldingWriteLock1, 1);
            var writeLock2 = await ModbusMaster.ReadHoldingAsync(_port, _slaveId, RegHoldingWriteLock2, 1);

            // A missing reply yields null, which fails the comparison, so both locks are cleared
            // and the write aborts with an exception.
            if (writeLock1?.First() != CodeLock1 || writeLock2?.First() != CodeLock2)
            {
                await ModbusMaster.WriteSingleAsync(_port, _slaveId, RegHoldingWriteLock1, 0);
                await ModbusMaster.WriteSingleAsync(_port, _slaveId, RegHoldingWriteLock2, 0);
                throw new Exception("Could not initialize write process");
            }

            DateTime lastOkTime = DateTime.Now;
            int offset = 0;
            ushort fileAddress = (ushort) ((int) id << 13);
            int size = data.Length;
            while (offset < size)
            {
                if (ct.IsCancellationRequested)
                {
                    result = false;
                    break;
                }

                ushort register = (ushort) (fileAddress + offset / WritePacketSize);

                // Prepare packet contents
                List<ushort> packetData = new List<ushort>();
                // Packs 246 bytes into 123 registers, high byte first on a little-endian host;
                // bytes past the end of the data are filled with 0xFF.
                for (int i = 0; i < WritePacketSize; i += 2)
                {
                    ushort word = BitConverter.ToUInt16(new[]
                    {
                        offset + i + 1 >= data.Length ? (byte) 0xFF : data[offset + i + 1],
                        offset + i >= data.Length ? (byte) 0xFF : data[offset + i]
                    }, 0);
                    packetData.Add(word);
                }

                // Repeats the write until the device accepts it or twenty seconds pass since the
                // last accepted packet.
                while (DateTime.Now - lastOkTime < _maxWriteTimeSpan)
                {
                    // Write data
                    if (await ModbusMaster.WriteMultipleAsync(_port, _slaveId, register, packetData.ToArray()))
                    {
                        offset += WritePacketSize;
                        lastOkTime = DateTime.Now;
                        progress?.Report((offset * 100) / size);
                        break;
                    }
                }

                if (DateTime.Now - lastOkTime > _maxWriteTimeSpan)
                {
                    result = false;
                    break;
                }
            }

            // The locks are cleared whether the loop finished, was cancelled or timed out.
            await ModbusMaster.WriteSingleAsync(_port, _slaveId, RegHoldingWriteLock1, 0);
            await ModbusMaster.WriteSingleAsync(_port, _slaveId, RegHoldingWriteLock2, 0);

            if (result)
                progress?.Report(100);
            return result;
        }

        protected override async Task<bool> ProcessCloudModeAsync(CancellationToken ct)
        {
            bool result = true;
            try
            {
                bool socketConnected = false;
                // txSequence counts bytes forwarded from the device to the socket and rxSequence
                // the socket bytes the device has acknowledged; both are 16-bit and wrap.
                ushort txSequence = 0;
                ushort rxSequence = 0;

                List<byte> rxData = new List<byte>(250);
                List<byte> txData = new List<byte>(250);
                bool registered = false;
                // Set in the past so the first loop pass checks the enable register at once.
                DateTime lastRegCheckTime = DateTime.Now - _connectionCheckTimeSpan;

                // Disable cloud mode
                await ModbusMaster.WriteSingleAsync(_port, _slaveId, RegCloudEnable, 0);
                var rx = await ModbusMaster.ReadHoldingAsync(_port, _slaveId, RegCloudRead, 125);
                if (rx == null)
                    throw new Exception("Connection error");

                // Enable cloud mode
                await ModbusMaster.WriteSingleAsync(_port, _slaveId, RegCloudEnable, 1);

                lock (_transmitReceiveLock)
                {
                    _socketRxData.Clear();
                    _client?.Close();
                    // The host name follows the three header words; an empty name leaves
                    // socketConnected false, so the loop never runs.
                    string host = ModbusDataToString(rx.Skip(3).ToArray());
                    if (!string.IsNullOrEmpty(host))
                    {
                        _client = new TcpClient(host, CloudPort);
                        socketConnected = _client.Connected;
                        if (socketConnected)
                        {
                            TcpUserReadState state = new TcpUserReadState(_client);
                            // Starts the socket receive chain, which SocketReceive keeps going.
                            _client.GetStream().BeginRead(state.Data, 0, state.Data.Length, SocketReceive,
                                state);
                        }
                    }
                }

                // Each pass polls registration, serves any key request, checks the enable register
                // every five seconds, then exchanges one read block and one write block with the
                // device.
                while (socketConnected && !ct.IsCancellationRequested)
                {
                    if (!registered)
                    {
                        if ((await CheckRegistered()) == CloudState.Connected)
                            registered = true;
                    }

                    if (registered && _keyRequestActive)
                        await KeyRequest(ct);

                    if (DateTime.Now - lastRegCheckTime >= _connectionCheckTimeSpan)
                    {
                        lastRegCheckTime = DateTime.Now;

                        // Verify Enable
                        var rx2 = await ModbusMaster.ReadHoldingAsync(_port, _slaveId, RegCloudEnable, 1);
                        if (rx2 == null || rx2[0] != 1)
                            break;
                    }

                    // Get Data
                    rx = await ModbusMaster.ReadHoldingAsync(_port, _slaveId, RegCloudRead, 125);
                    if (rx == null)
                        break;

                    ushort ack = rx[0];
                    ushort rxSeq = rx[1];
                    ushort rxLength = rx[2];

                    rxData.Clear();
                    // Payload is taken only when the block's first word equals txSequence; with
                    // txSequence 100, ack 100 and length 20, the 20 bytes are forwarded and
                    // txSequence becomes 120.
                    if (txSequence == ack)
                    {
                        // The block carries 122 payload words, so at most 244 bytes are taken even
                        // if the length word claims more.
                        int available = Math.Max(0, (rx.Length - 3) * 2);
                        int count = Math.Min(rxLength, available);
                        if (count > 0)
                        {
                            for (int i = 0; i < count; ++i)
                                rxData.Add((byte) (rx[i / 2 + 3] >> ((~i & 1) << 3)));
                        }
                    }

                    // Send Ack
                    short seqDiff = (short) (rxSeq - rxSequence);
                    txData.Clear();
                    lock (_transmitReceiveLock)
                    {
                        if (rxData.Count > 0)
                        {
                            _client.GetStream().Write(rxData.ToArray(), 0, rxData.Count);
                            txSequence += (ushort) rxData.Count;
                        }

                        // seqDiff is cast to short so wraparound works: rxSequence 65530 and rxSeq
                        // 4 give 10, and those 10 bytes are dropped from the front of the socket
                        // queue.
                        if (seqDiff > 0)
                        {
                            _socketRxData.RemoveRange(0, seqDiff);
                            rxSequence = rxSeq;
                        }

                        socketConnected = _client.Connected;

                        // Data for transmit
                        int count = Math.Min(250 - 10, _socketRxData.Count);
                        // At most 240 socket bytes are offered per block; they are copied, not
                        // removed, until a later rxSeq acknowledges them.
                        txData.AddRange(_socketRxData.Take(count));
                    }

                    if (socketConnected)
                    {
                        ushort[] txWords = new ushort[123]; // 240 data bytes + 6 header bytes
                        // Header words are txSequence, rxSequence and the payload length; payload
                        // bytes are packed high byte first into the remaining 120 registers, and
                        // unused ones stay 0.
                        txWords[0] = txSequence;
                        txWords[1] = rxSequence;
                        txWords[2] = (ushort) txData.Count;
                        for (int i = 0; i < txData.Count; ++i)
                            txWords[3 + i / 2] |= (ushort) (txData[i] << ((~i & 1) << 3));

                        // Write data
                        await ModbusMaster.WriteMultipleAsync(_port, _slaveId, RegCloudWrite, txWords);
                    }
                }
            }
            catch
            {
                // Ignore errors
            }
            finally
            {
                // Any exception above ends the session without changing result; only a failed
                // disable here reports false and closes the serial port.
                try
                {
                    await ModbusMaster.WriteSingleAsync(_port, _slaveId, RegCloudEnable, 0);
                }
                catch
                {
                    result = false;
                    await ProcessDisconnectAsync();
                }

                lock (_transmitReceiveLock)
                {
                    _client?.Close();
                    _client = null;
                }
            }

            return result;
        }

        private async Task<CloudState> CheckRegistered()
        {
            // A missing or empty reply counts as NotConnected, so the loop keeps polling.
            var state = await ModbusMaster.ReadInputAsync(_port, _slaveId, RegCloudState, 1);
            return state == null || state.Length == 0 ? CloudState.NotConnected : (CloudState) state[0];
        }

        private async Task<KeyRequestControl> GetRequestState()
        {
            var state = await ModbusMaster.ReadHoldingAsync(_port, _slaveId, RegKeyRequestControl, 1);
            // A missing or empty reply counts as RequestDenied, which ends the request.
            return state == null || state.Length == 0 ? KeyRequestControl.RequestDenied : (KeyRequestControl) state[0];
        }

        /// <summary>
        /// Runs once per cloud-loop pass while a request is active: the first call triggers the
        /// request if the terms are accepted and no key is set, and later calls poll the control
        /// register until it reports a key or an error.
        /// </summary>
        private async Task KeyRequest(CancellationToken ct)
        {
            bool release = false;
            if (!_keyRequestSent)
            {
                if (!await ProcessGetTermsAndConditionsAcceptedAsync(ct))
                {
                    release = true;
                }
                else
                {
                    // Can request only if T&Cs accepted
                    var state = await GetRequestState();

                    if (state != KeyRequestControl.KeySet)
                    {
                        await ModbusMaster.WriteSingleAsync(_port, _slaveId, RegKeyRequestControl,
                            (ushort) KeyRequestControl.TriggerRequest);
                    }
                }

                _keyRequestSent = true;
            }

            bool readKey = false;
            switch (await GetRequestState())
            {
                case KeyRequestControl.TriggerRequest:
                case KeyRequestControl.RequestProcessRunning:
                    // Not done yet
                    break;
                case KeyRequestControl.KeySet:
                    readKey = true;
                    release = true;
                    break;
                case KeyRequestControl.NotSet:
                case KeyRequestControl.RequestDenied:
                default:
                    // Error
                    release = true;
                    break;
            }

            if (readKey)
            {
                // Five registers give up to ten bytes of key text.
                var key = await ModbusMaster.ReadInputAsync(_port, _slaveId, RegKeyData, 5);
                _cloudKey = (key == null || key.Length == 0)
                    ? null
                    : ModbusDataToString(key);
                // Keys longer than six characters are grouped in threes with dashes, so abcdefghi
                // becomes abc-def-ghi.
                if (_cloudKey?.Length > 6)
                    _cloudKey = _cloudKey.Substring(0, 3) + "-" + _cloudKey.Substring(3, 3) + "-" +
                                _cloudKey.Substring(6);
            }

            if (release)
            {
                _keyRequestActive = false;
                // Taking any pending count first keeps the count at one, because Release on a full
                // SemaphoreSlim with maximum one would throw.
                _semaphoreKeyRequest.Wait(0);
                _semaphoreKeyRequest.Release();
            }
        }

        protected override async Task<bool> ProcessGetTermsAndConditionsAcceptedAsync(CancellationToken ct)
        {
            var state = await ModbusMaster.ReadHoldingAsync(_port, _slaveId, RegTermsAndConditions, 1);
            return state != null && state.Length != 0 && state[0] == 1;
        }

        protected override async Task<bool> ProcessSetTermsAndConditionsAcceptedAsync(CancellationToken ct,
            bool accepted)
        {
            return await ModbusMaster.WriteSingleAsync(_port, _slaveId, RegTermsAndConditions,
                (ushort) (accepted ? 1 : 0));
        }

        protected override async Task<string> ProcessGetDeviceIdentifierAsync(CancellationToken ct)
        {
            var state = await ModbusMaster.ReadInputAsync(_port, _slaveId, RegDeviceIdentifier, 6);
            // Uses the low byte of each of the six registers as colon-separated uppercase hex;
            // registers 0x0012 and 0x00AB give 12:AB.
            return state == null
                ? null
                : BitConverter.ToString(state.Select(value => (byte) value).ToArray()).Replace("-", ":");
        }

        protected override async Task<string> ProcessGetCloudKeyAsync(CancellationToken ct)
        {
            // A release left by an earlier request that timed out is dropped first.
            _semaphoreKeyRequest.Wait(0);
            _cloudKey = null;
            _keyRequestSent = false;
            _keyRequestActive = true;
            // Waits up to five seconds for KeyRequest to release; on timeout the key stays null,
            // and a cancelled token ends the wait with an exception. Only the cloud loop, after
            // registration, serves the request.
            await _semaphoreKeyRequest.WaitAsync(5000, ct);
            return _cloudKey;
        }

        /// <summary>
        /// Completion callback for socket reads, run under the same lock as the cloud loop.
        /// </summary>
        protected void SocketReceive(IAsyncResult ar)
        {
            lock (_transmitReceiveLock)
            {
                TcpUserReadState state = (TcpUserReadState) ar.AsyncState;
                try
                {
                    if (!state.Client.Connected)
                        return;

                    int bytes = state.Client.GetStream().EndRead(ar);
                    // A zero-byte read means the peer closed the connection, so the client is
                    // closed and the read chain stops.
                    if (bytes > 0)
                    {
                        _socketRxData.Add(state.Data[0]);
                        _client.GetStream().BeginRead(state.Data, 0, state.Data.Length, SocketReceive, state);
                        _semaphore.Wait(0);
                        _semaphore.Release();
                    }
                    else
                    {
                        state.Client.Close();
                    }
                }
                catch
                {
                    // Any failure while ending or restarting the read closes the client.
                    state.Client.Close();
                }
            }
        }
    }
}
