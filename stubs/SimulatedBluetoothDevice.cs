// Stand-in for the air handling unit's controller seen over Bluetooth LE, for the tests on Linux:
// it serves the information, read, write and cloud services the way src/Base/Bluetooth expects
// them, behind the Windows stand-in in WindowsBluetooth.cs. It is no part of the program.
using System;
using System.Collections.Generic;
using System.Linq;
using System.Text;
using System.Threading.Tasks;
using LorbeLio.Base.Bluetooth;
using Windows.Devices.Bluetooth.GenericAttributeProfile;

namespace LorbeLio.Stubs
{
    public sealed class SimulatedBluetoothDevice : IDisposable
    {
        private const int NotifyPayload = 16;

        private static readonly List<SimulatedBluetoothDevice> Present = new List<SimulatedBluetoothDevice>();
        private static event Action<SimulatedBluetoothDevice> Appeared;
        private static event Action<SimulatedBluetoothDevice> Disappeared;

        public string Id { get; }
        public string Name { get; }
        public string MacAddress { get; set; } = "A4:C1:38:00:00:01";
        public string CloudUri { get; set; } = "localhost";
        /// <summary>Files by id; a file written in full replaces the one held.</summary>
        public Dictionary<uint, byte[]> Files { get; } = new Dictionary<uint, byte[]>();
        public Dictionary<uint, string> FileNames { get; } = new Dictionary<uint, string>();
        public List<GattDeviceService> Services { get; }

        private readonly object _lock = new object();
        private readonly GattCharacteristic _readData;
        private readonly GattCharacteristic _cloudTransmit;
        private uint _readId;
        private uint _readOffset;
        private uint _writeId;
        private byte[] _writeData = new byte[0];
        private uint _writeOffset;
        private byte _cloudState;
        private readonly List<byte> _cloudOut = new List<byte>();
        private readonly List<byte> _cloudIn = new List<byte>();
        private uint _cloudOutBase;
        private uint _cloudOutSent;

        /// <summary>Makes the device present: watchers report it and it can be connected.</summary>
        public SimulatedBluetoothDevice(string id, string name)
        {
            Id = id;
            Name = name;
            _readData = new GattCharacteristic(BluetoothDeviceServiceRead.CharacteristicReadData);
            _cloudTransmit = new GattCharacteristic(BluetoothDeviceServiceCloud.CharacteristicCloudTransmit);
            Services = new List<GattDeviceService>
            {
                new GattDeviceService(BluetoothDeviceServiceInformation.ServiceInformation,
                    Text(BluetoothDeviceServiceInformation.CharacteristicInformationServiceVersion, () => "1"),
                    Text(BluetoothDeviceServiceInformation.CharacteristicInformationApplicationVersion, () => "2.4.0"),
                    Text(BluetoothDeviceServiceInformation.CharacteristicInformationHardwareVersion, () => "B"),
                    Text(BluetoothDeviceServiceInformation.CharacteristicInformationSerialNumber, () => "SN-" + id),
                    Text(BluetoothDeviceServiceInformation.CharacteristicInformationDistributorIdentifier, () => "7"),
                    Text(BluetoothDeviceServiceInformation.CharacteristicInformationMacAddress, () => MacAddress),
                    Text(BluetoothDeviceServiceInformation.CharacteristicInformationProductIdentifier, () => "AHU")),
                new GattDeviceService(BluetoothDeviceServiceRead.ServiceRead,
                    new GattCharacteristic(BluetoothDeviceServiceRead.CharacteristicReadId, null, value => _readId = Number(value)),
                    Text(BluetoothDeviceServiceRead.CharacteristicReadName, () => FileNames.GetValueOrDefault(_readId, "")),
                    new GattCharacteristic(BluetoothDeviceServiceRead.CharacteristicReadSize,
                        () => BitConverter.GetBytes((uint) Files.GetValueOrDefault(_readId, new byte[0]).Length)),
                    new GattCharacteristic(BluetoothDeviceServiceRead.CharacteristicReadOffset, null, value => _readOffset = Number(value)),
                    new GattCharacteristic(BluetoothDeviceServiceRead.CharacteristicReadLimit, null, ReadLimit),
                    _readData),
                new GattDeviceService(BluetoothDeviceServiceWrite.ServiceWrite,
                    new GattCharacteristic(BluetoothDeviceServiceWrite.CharacteristicWriteId, () => BitConverter.GetBytes(_writeId), WriteId),
                    new GattCharacteristic(BluetoothDeviceServiceWrite.CharacteristicWriteName),
                    new GattCharacteristic(BluetoothDeviceServiceWrite.CharacteristicWriteSize, null, value => _writeData = new byte[Number(value)]),
                    new GattCharacteristic(BluetoothDeviceServiceWrite.CharacteristicWriteOffset, () => BitConverter.GetBytes(_writeOffset)),
                    new GattCharacteristic(BluetoothDeviceServiceWrite.CharacteristicWriteData, null, WriteData)),
                new GattDeviceService(BluetoothDeviceServiceCloud.ServiceCloud,
                    Text(BluetoothDeviceServiceCloud.CharacteristicCloudProtocolVersion, () => "1"),
                    Text(BluetoothDeviceServiceCloud.CharacteristicCloudUri, () => CloudUri),
                    new GattCharacteristic(BluetoothDeviceServiceCloud.CharacteristicCloudState, () => new[] { _cloudState }, CloudState),
                    new GattCharacteristic(BluetoothDeviceServiceCloud.CharacteristicCloudReceiveOffset,
                        () => { lock (_lock) return BitConverter.GetBytes((uint) _cloudIn.Count); }),
                    new GattCharacteristic(BluetoothDeviceServiceCloud.CharacteristicCloudTransmitSequence, null, CloudTransmitSequence),
                    new GattCharacteristic(BluetoothDeviceServiceCloud.CharacteristicCloudReceive, null, CloudReceive),
                    _cloudTransmit)
            };

            lock (Present)
            {
                Present.Add(this);
                Appeared?.Invoke(this);
            }
        }

        /// <summary>Takes the device away: watchers report it removed.</summary>
        public void Dispose()
        {
            lock (Present)
            {
                Present.Remove(this);
                Disappeared?.Invoke(this);
            }
        }

        internal static SimulatedBluetoothDevice Find(string id)
        {
            lock (Present)
            {
                return Present.FirstOrDefault(device => device.Id == id);
            }
        }

        /// <summary>Reports the devices present now to added, and later changes to both.</summary>
        internal static void Watch(Action<SimulatedBluetoothDevice> added, Action<SimulatedBluetoothDevice> removed)
        {
            lock (Present)
            {
                Present.ForEach(added);
                Appeared += added;
                Disappeared += removed;
            }
        }

        /// <summary>Queues bytes that the device sends to its cloud host.</summary>
        public void SendToCloud(byte[] data)
        {
            lock (_lock)
            {
                _cloudOut.AddRange(data);
            }
            Task.Run(CloudTransmit);
        }

        /// <summary>The bytes the device has received from its cloud host.</summary>
        public byte[] ReceivedFromCloud()
        {
            lock (_lock)
            {
                return _cloudIn.ToArray();
            }
        }

        private static GattCharacteristic Text(Guid uuid, Func<string> value)
        {
            return new GattCharacteristic(uuid, () => Encoding.UTF8.GetBytes(value()));
        }

        private static uint Number(byte[] value)
        {
            return BitConverter.ToUInt32(value, 0);
        }

        private static byte[] Packet(uint offset, IEnumerable<byte> data)
        {
            return BitConverter.GetBytes(offset).Concat(data).ToArray();
        }

        /// <summary>
        /// The limit starts the data: notifications of [offset][bytes] from the offset written,
        /// up to the limit's count of bytes, sent after the write has returned.
        /// </summary>
        private void ReadLimit(byte[] value)
        {
            byte[] file = Files.GetValueOrDefault(_readId, new byte[0]);
            uint start = _readOffset;
            uint end = Math.Min(start + Number(value), (uint) file.Length);
            Task.Run(() =>
            {
                for (uint offset = start; offset < end; offset += NotifyPayload)
                {
                    _readData.Notify(Packet(offset, file.Skip((int) offset).Take((int) Math.Min(NotifyPayload, end - offset))));
                }
            });
        }

        /// <summary>A file id starts a transfer and is read back; 0 ends it. Unknown ids read 0.</summary>
        private void WriteId(byte[] value)
        {
            uint id = Number(value);
            _writeId = Files.ContainsKey(id) ? id : 0;
            _writeOffset = 0;
        }

        /// <summary>Takes [offset][bytes] in order only; the file is replaced once all has come.</summary>
        private void WriteData(byte[] value)
        {
            uint offset = Number(value);
            int count = value.Length - 4;
            if (_writeId == 0 || offset != _writeOffset || offset + count > _writeData.Length)
            {
                return;
            }

            Array.Copy(value, 4, _writeData, offset, count);
            _writeOffset += (uint) count;
            if (_writeOffset == _writeData.Length)
            {
                Files[_writeId] = _writeData.ToArray();
            }
        }

        /// <summary>Enabling starts the relay afresh: both directions count from 0.</summary>
        private void CloudState(byte[] value)
        {
            lock (_lock)
            {
                _cloudState = value[0];
                _cloudOutSent = _cloudOutBase = 0;
                _cloudIn.Clear();
            }
            if (_cloudState == 1)
            {
                Task.Run(CloudTransmit);
            }
        }

        /// <summary>Sends the queued bytes not yet sent as notifications of [offset][bytes].</summary>
        private void CloudTransmit()
        {
            lock (_lock)
            {
                while (_cloudState == 1 && _cloudOutSent < _cloudOutBase + _cloudOut.Count)
                {
                    int from = (int) (_cloudOutSent - _cloudOutBase);
                    byte[] packet = Packet(_cloudOutSent, _cloudOut.Skip(from).Take(NotifyPayload));
                    _cloudOutSent += (uint) (packet.Length - 4);
                    _cloudTransmit.Notify(packet);
                }
            }
        }

        /// <summary>The host has taken the bytes before this offset; from there on is sent again.</summary>
        private void CloudTransmitSequence(byte[] value)
        {
            uint taken = Number(value);
            lock (_lock)
            {
                if (taken > _cloudOutBase && taken <= _cloudOutBase + _cloudOut.Count)
                {
                    _cloudOut.RemoveRange(0, (int) (taken - _cloudOutBase));
                    _cloudOutBase = taken;
                }
                _cloudOutSent = _cloudOutBase;
            }
            Task.Run(CloudTransmit);
        }

        /// <summary>Keeps [offset][bytes] from the host when it follows what was received.</summary>
        private void CloudReceive(byte[] value)
        {
            lock (_lock)
            {
                if (Number(value) == _cloudIn.Count)
                {
                    _cloudIn.AddRange(value.Skip(4));
                }
            }
        }
    }
}
