/*
 * Bridges a TCP connection to the cloud host with a Bluetooth LE GATT service, relaying bytes both
 * ways and tagging them with stream offsets so each side can acknowledge what it received. Connect
 * caches the service's characteristics, reads the host URI and subscribes to Transmit
 * notifications. CloudMode then opens the socket on port 443 and loops until cancellation, an
 * error or socket close. Device bytes arrive in CloudTransmit_ValueChanged and go straight to the
 * socket. Socket bytes arrive in SocketReceive, are buffered, and the loop sends them to Receive
 * in offset-tagged packets. One lock guards the counters, buffer and client shared by these three
 * paths, and a one-slot semaphore wakes the loop.
 */
using System;
using System.Collections.Generic;
using System.Net.Sockets;
using System.Runtime.InteropServices.WindowsRuntime;
using System.Text;
using System.Threading;
using System.Threading.Tasks;
using Windows.Devices.Bluetooth;
using Windows.Devices.Bluetooth.GenericAttributeProfile;



namespace LorbeLio.Base.Bluetooth
{
    // Cloud = 0xC99D7D368991
    public class BluetoothDeviceServiceCloud : BluetoothDeviceService
    {
        /// <summary>
        /// Set by Connect and cleared by Disconnect; CloudMode uses these characteristics, so it
        /// needs Connect to have run first.
        /// </summary>
        private GattDeviceService _cloud;
        private GattCharacteristic _cloudState;
        private GattCharacteristic _cloudReceiveOffset;
        /// <summary>
        /// Bound to the Transmit Sequence characteristic; CloudMode writes the acknowledged
        /// device-to-cloud offset here.
        /// </summary>
        private GattCharacteristic _cloudTransmitOffset;
        private GattCharacteristic _cloudReceive;
        private GattCharacteristic _cloudTransmit;

        private const Byte StateDisabled = 0;
        private const Byte StateEnabled = 1;
        private const UInt16 CloudPort = 443;
        /// <summary>
        /// Cap on payload per Receive write; with the 4-byte offset header, a packet is at most 20
        /// bytes.
        /// </summary>
        private const Int32 MaxBytesPerPacket = 16;
        /// <summary>
        /// More unacknowledged bytes than this, or more than _maxUnverifiedTimeSpan since the
        /// matching time stamp, makes CloudMode send or fetch an acknowledgement offset.
        /// </summary>
        private const UInt32 MaxUnverifiedBytes = 512;
        private readonly TimeSpan _maxUnverifiedTimeSpan = TimeSpan.FromSeconds(1);
        private readonly TimeSpan _connectionCheckTimeSpan = TimeSpan.FromSeconds(5);

        /// <summary>
        /// Serializes the GATT notification handler, the socket read callback and the CloudMode
        /// loop over the counters, _socketRxData and _client.
        /// </summary>
        private readonly Object _transmitReceiveLock = new Object();
        /// <summary>
        /// Starts empty with a maximum of one, so it works as a wake-up flag; signalers call
        /// Wait(0) before Release so that a second signal cannot exceed the maximum and throw
        /// SemaphoreFullException.
        /// </summary>
        private readonly SemaphoreSlim _semaphore = new SemaphoreSlim(0, 1);
        /// <summary>
        /// True after an in-order Transmit packet was forwarded and cleared on the first
        /// out-of-order one, so a run of bad packets wakes the loop only once.
        /// </summary>
        private Boolean _bluetoothRxSync;
        /// <summary>
        /// Device-to-cloud position already acknowledged to the device; adding
        /// _bluetoothTxUnverified gives the offset the next notification must carry.
        /// </summary>
        private UInt32 _bluetoothTxOffset;
        private UInt32 _bluetoothTxUnverified;
        private DateTime _bluetoothTxTime;
        /// <summary>
        /// Stream position of _socketRxData[0]; _bluetoothRxUnverified counts buffer bytes already
        /// written to Receive but not yet confirmed by the device.
        /// </summary>
        private UInt32 _bluetoothRxOffset;
        private UInt32 _bluetoothRxUnverified;
        private DateTime _bluetoothRxTime;

        private TcpClient _client;
        /// <summary>
        /// Cloud-to-device bytes from position _bluetoothRxOffset onward, kept until the device
        /// confirms them.
        /// </summary>
        private readonly List<Byte> _socketRxData = new List<Byte>();



        // Cloud = 0xC99D7D368991
        public static Guid ServiceCloud
        {
            get { return new Guid("c99d7d36-8991-48a7-83d7-659098e71e46"); }
        }

        // Cloud Protocol Version = 0x060D
        public static Guid CharacteristicCloudProtocolVersion
        {
            get { return new Guid("060dfe74-658a-4e70-93c1-aa44b6382c5c"); }
        }

        // Cloud Uri = 0xDD3B
        public static Guid CharacteristicCloudUri
        {
            get { return new Guid("dd3b2c26-339b-4918-a3a7-f9fd3985aaee"); }
        }

        // Cloud State = 0x8E11
        public static Guid CharacteristicCloudState
        {
            get { return new Guid("8e110fc4-bdbb-417a-8bee-d48f401db14c"); }
        }

        // Cloud Receive Offset = 0xA6E0
        public static Guid CharacteristicCloudReceiveOffset
        {
            get { return new Guid("a6e07da9-91e9-457e-90aa-38d1c81e7eb8"); }
        }

        // Cloud Transmit Sequence = 0x221E
        public static Guid CharacteristicCloudTransmitSequence
        {
            get { return new Guid("221ed669-5ce4-463b-b2ca-4d35d4b93b2e"); }
        }

        // Cloud Receive = 0x1303
        public static Guid CharacteristicCloudReceive
        {
            get { return new Guid("1303d4ba-06c6-4903-993b-01bc3b46e2dd"); }
        }

        // Cloud Transmit = 0x4298
        public static Guid CharacteristicCloudTransmit
        {
            get { return new Guid("4298fe99-90c1-42fd-a061-cd5149ab821e"); }
        }



        public String CloudProtocolVersion { get; private set; }
        public String CloudUri { get; private set; }



        private void CloudTransmit_ValueChanged(GattCharacteristic sender, GattValueChangedEventArgs args)
        {
            lock (_transmitReceiveLock)
            {
                // Each notification is a 4-byte offset in machine byte order followed by payload;
                // a value shorter than 4 bytes makes BitConverter throw.
                var value = args.CharacteristicValue.ToArray();
                var offset = BitConverter.ToUInt32(value, 0);

                if (_client != null)
                {
                    // Only a packet starting at the next expected position is forwarded: with 100
                    // acknowledged and 20 unverified, offset 120 is accepted, and 10 payload bytes
                    // raise unverified to 30. Duplicates and gaps are dropped.
                    if (_client.Connected && offset == (_bluetoothTxOffset + _bluetoothTxUnverified))
                    {
                        var count = value.Length - 4;
                        if (count > 0)
                        {
                            _bluetoothRxSync = true;
                            _bluetoothTxUnverified += (UInt32)count;
                            _client?.GetStream().Write(value, 4, count);
                        }
                    }
                    else if (_bluetoothRxSync)
                    {
                        // The first mismatch after in-order data wakes the loop.
                        _bluetoothRxSync = false;
                        _semaphore.Wait(0);
                        _semaphore.Release();
                    }
                }
            }
        }

        public async Task CloudMode(CancellationToken ct)
        {
            Exception exception = null;

            try
            {
                Boolean isConnected;
                lock (_transmitReceiveLock)
                {
                    // Both streams restart at offset 0 and the buffer is emptied before the new
                    // socket exists.
                    _bluetoothTxOffset = 0;
                    _bluetoothTxUnverified = 0;
                    _bluetoothTxTime = DateTime.Now;

                    _bluetoothRxOffset = 0;
                    _bluetoothRxUnverified = 0;
                    _bluetoothRxTime = DateTime.Now;
                    _socketRxData.Clear();

                    _client?.Close();
                    // The constructor connects synchronously; a failure throws, is caught below
                    // and is rethrown after cleanup.
                    _client = new TcpClient(CloudUri, CloudPort);

                    isConnected = _client.Connected;
                    if (isConnected)
                    {
                        var readState = new TcpUserReadState(_client);
                        // SocketReceive re-arms each read itself, so this single call starts the
                        // whole receive chain.
                        _client.GetStream().BeginRead(readState.Data, 0, readState.Data.Length, SocketReceive, readState);
                    }
                }

                // Back-dated by one check interval so the first loop pass reads the state at once.
                var connectionTime = DateTime.Now - _connectionCheckTimeSpan;
                // Writing Disabled and then Enabled restarts the device's cloud process; either
                // failed write aborts.
                var data = new Byte[] { StateDisabled };
                if (await _cloudState.WriteValueAsync(data.AsBuffer()) != GattCommunicationStatus.Success)
                    throw new Exception("Could not initialize cloud process");
                data[0] = StateEnabled;
                if (await _cloudState.WriteValueAsync(data.AsBuffer()) != GattCommunicationStatus.Success)
                    throw new Exception("Could not initialize cloud process");

                while (isConnected && !ct.IsCancellationRequested)
                {
                    if ((DateTime.Now - connectionTime) >= _connectionCheckTimeSpan)
                    {
                        connectionTime = DateTime.Now;
                        var result = await _cloudState.ReadValueAsync(BluetoothCacheMode.Uncached);
                        if (result.Status != GattCommunicationStatus.Success)
                            throw new Exception("Could not read characteristic");
                        if (result.Value.ToArray()[0] != StateEnabled)
                            throw new Exception("Cloud over Modbus disabled");
                    }

                    Boolean isSocketRxEmpty;
                    lock (_transmitReceiveLock)
                    {
                        isConnected = _client.Connected;
                        // Count minus unverified is the number of buffered bytes not yet sent to
                        // the device.
                        isSocketRxEmpty = (_socketRxData.Count - _bluetoothRxUnverified) <= 0;
                    }

                    if (isConnected)
                    {
                        if (isSocketRxEmpty)
                            await _semaphore.WaitAsync(1000, ct);

                        Byte[] receive = null;
                        Boolean transmitTimeout;
                        Boolean receiveTimeout;
                        lock (_transmitReceiveLock)
                        {
                            transmitTimeout = _bluetoothTxUnverified > MaxUnverifiedBytes || (DateTime.Now - _bluetoothTxTime) > _maxUnverifiedTimeSpan;
                            receiveTimeout = _bluetoothRxUnverified > MaxUnverifiedBytes || (DateTime.Now - _bluetoothRxTime) > _maxUnverifiedTimeSpan;

                            // Example: 40 buffered, 16 unverified, offset 1000 gives 24 unsent,
                            // capped to 16; the header is 1016, bytes 16 to 31 follow, and
                            // unverified becomes 32.
                            var count = _socketRxData.Count - (Int32)_bluetoothRxUnverified;
                            if (count > 0)
                            {
                                if (count > MaxBytesPerPacket)
                                    count = MaxBytesPerPacket;

                                var offset = BitConverter.GetBytes(_bluetoothRxOffset + _bluetoothRxUnverified);
                                receive = new Byte[offset.Length + count];
                                Array.Copy(offset, receive, offset.Length);
                                for (var i = 0; i < count; i++)
                                    receive[offset.Length + i] = _socketRxData[(Int32)_bluetoothRxUnverified + i];
                                _bluetoothRxUnverified += (UInt32)count;
                            }
                        }

                        if (receive != null)
                        {
                            // Sent without response; delivery is confirmed only later through the
                            // Receive Offset characteristic.
                            await _cloudReceive.WriteValueAsync(receive.AsBuffer(), GattWriteOption.WriteWithoutResponse);
                        }

                        if (transmitTimeout)
                        {
                            UInt32 transmitOffset;
                            lock (_transmitReceiveLock)
                            {
                                // Every forwarded byte counts as accepted, and the new total is
                                // reported to the device.
                                _bluetoothTxOffset += _bluetoothTxUnverified;
                                transmitOffset = _bluetoothTxOffset;
                                _bluetoothTxUnverified = 0;
                            }

                            var result = await _cloudTransmitOffset.WriteValueAsync(BitConverter.GetBytes(transmitOffset).AsBuffer());
                            if (result != GattCommunicationStatus.Success)
                                throw new Exception("Could not write characteristic");
                        }

                        if (receiveTimeout)
                        {
                            // Reads the position up to which the device confirms cloud-to-device
                            // data.
                            var result = await _cloudReceiveOffset.ReadValueAsync(BluetoothCacheMode.Uncached);
                            if (result.Status != GattCommunicationStatus.Success)
                                throw new Exception("Could not read characteristic");
                            var offset = BitConverter.ToUInt32(result.Value.ToArray(), 0);

                            lock (_transmitReceiveLock)
                            {
                                // Unsigned subtraction: with rxOffset 1000 and a reported 1010,
                                // remove is 10. A reported offset below rxOffset wraps to a huge
                                // value and fails the range check.
                                var remove = offset - _bluetoothRxOffset;
                                if (remove > 0 && remove <= (UInt32)_socketRxData.Count)
                                {
                                    _socketRxData.RemoveRange(0, (Int32)remove);

                                    _bluetoothRxOffset = offset;
                                    // Resetting unverified makes the next packet start at the
                                    // confirmed offset, so bytes sent but not confirmed are sent
                                    // again.
                                    _bluetoothRxUnverified = 0;
                                }
                            }
                        }
                    }
                }
            }
            catch(Exception ex)
            {
                // Held so cleanup runs before the error reaches the caller.
                exception = ex;
            }

            try
            {

                // Once _client is null, the notification handler ignores further data.
                lock (_transmitReceiveLock)
                {
                    _client?.Close();
                    _client = null;
                }

                // Best-effort disable; any error here is swallowed so the loop's exception is the
                // one rethrown.
                var data = new Byte[] { StateDisabled };
                if (await _cloudState.WriteValueAsync(data.AsBuffer()) != GattCommunicationStatus.Success)
                    throw new Exception("Could not initialize cloud process");
            }
            catch { }

            if (exception != null)
                throw exception;
        }

        /// <summary>
        /// Completion callback for BeginRead; it runs under the lock so buffer appends cannot
        /// interleave with the loop's packet building or trimming.
        /// </summary>
        protected void SocketReceive(IAsyncResult ar)
        {
            lock (_transmitReceiveLock)
            {
                var state = (TcpUserReadState)ar.AsyncState;
                try
                {
                    // Returning without re-arming ends the read chain for this client.
                    if (!state.Client.Connected)
                        return;

                    if (state.Client.GetStream().EndRead(ar) > 0)
                    {
                        // Appends only the byte at index 0 of the read buffer.
                        _socketRxData.Add(state.Data[0]);
                        // Re-arms the read on the current _client and then signals the loop that
                        // data is waiting.
                        _client.GetStream().BeginRead(state.Data, 0, state.Data.Length, SocketReceive, state);
                        _semaphore.Wait(0);
                        _semaphore.Release();
                    }
                    else
                    {
                        // A zero-byte read means the peer closed; closing makes Connected false,
                        // and the loop exits.
                        state.Client.Close();
                    }
                }
                catch
                {
                    state.Client.Close();
                }
            }
        }




        /// <summary>
        /// Must complete before CloudMode, which needs CloudUri and the cached characteristics;
        /// both strings are decoded as UTF-8.
        /// </summary>
        public override async Task Connect(BluetoothLEDevice device)
        {
            _cloud = await GetService(device, ServiceCloud);
            CloudProtocolVersion = Encoding.UTF8.GetString(await ReadCharacteristic(await GetCharacteristic(_cloud, CharacteristicCloudProtocolVersion)));
            CloudUri = Encoding.UTF8.GetString(await ReadCharacteristic(await GetCharacteristic(_cloud, CharacteristicCloudUri)));
            _cloudState = await GetCharacteristic(_cloud, CharacteristicCloudState);
            _cloudReceiveOffset = await GetCharacteristic(_cloud, CharacteristicCloudReceiveOffset);
            _cloudTransmitOffset = await GetCharacteristic(_cloud, CharacteristicCloudTransmitSequence);
            _cloudReceive = await GetCharacteristic(_cloud, CharacteristicCloudReceive);
            _cloudTransmit = await GetCharacteristic(_cloud, CharacteristicCloudTransmit);
            // Notifications are enabled on the device before the handler is attached.
            await SetCharacteristicConfigurationNotify(_cloudTransmit, true);
            _cloudTransmit.ValueChanged += CloudTransmit_ValueChanged;
        }

        /// <summary>
        /// Reverses Connect; after this, CloudMode would fail on the null state characteristic.
        /// </summary>
        public override async Task Disconnect()
        {
            if (_cloudTransmit != null)
            {
                await SetCharacteristicConfigurationNotify(_cloudTransmit, false);
                _cloudTransmit.ValueChanged -= CloudTransmit_ValueChanged;
            }

            _cloud?.Dispose();
            System.GC.Collect();

            _cloudState = null;
            _cloudReceiveOffset = null;
            _cloudTransmitOffset = null;
            _cloudReceive = null;
            _cloudTransmit = null;
        }
    }
}
