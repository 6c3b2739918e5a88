// Stand-in for the air handling unit's controller on a serial Modbus RTU line, for the tests on
// Linux: it opens one end of a socat pty pair and answers functions 3, 4, 6 and 16 with the
// register map that ModbusDevice uses (files, write lock, terms, key, identifier, cloud relay).
// It is no part of the program.
using System;
using System.Collections.Generic;
using System.IO.Ports;
using System.Linq;
using System.Text;
using System.Threading;
using LorbeLio.Base;

namespace LorbeLio.Stubs
{
    public sealed class SimulatedModbusDevice : IDisposable
    {
        private const int RegVersion = 1;
        private const int RegCloudState = 832;
        private const int RegKey = 833;
        private const int RegIdentifier = 838;
        private const int RegLock1 = 2001;
        private const int RegLock2 = 2004;
        private const int RegTerms = 2013;
        private const int RegKeyRequest = 2016;
        private const int RegCloudEnable = 2022;
        private const int RegCloudWrite = 2025;
        private const int RegCloudRead = 2028;
        private const ushort CodeLock1 = 0x43B4;
        private const ushort CodeLock2 = 0x5B4B;
        private const int CloudChunk = 240;

        public ushort[] Holding { get; } = new ushort[65536];
        public ushort[] Input { get; } = new ushort[65536];
        /// <summary>Files by id (1 to 7), each at register id &lt;&lt; 13.</summary>
        public Dictionary<int, byte[]> Files { get; } = new Dictionary<int, byte[]>();
        public Dictionary<int, string> FileNames { get; } = new Dictionary<int, string>();
        public string Key { get; set; } = "ABCDEFGHJK";
        public string CloudHost { get; set; } = "localhost";
        /// <summary>Answers a lock code for register 2004 with an exception.</summary>
        public bool RefusesUnlock { get; set; }

        private readonly SerialPort _port;
        private readonly byte _slave;
        private readonly Thread _thread;
        private readonly List<byte> _cloudOut = new List<byte>();
        private readonly List<byte> _cloudIn = new List<byte>();
        private ushort _cloudSendOffset;
        private ushort _cloudReceived;

        public SimulatedModbusDevice(string portName, byte slave = 1)
        {
            _slave = slave;
            Input[RegVersion] = 0x0100;
            for (int i = 0; i < 6; ++i)
            {
                Input[RegIdentifier + i] = (ushort) (0xA500 + i + 1);
            }

            _port = new SerialPort(portName, 115200, Parity.None, 8, StopBits.One) { ReadTimeout = 200 };
            _port.Open();
            _thread = new Thread(Serve) { IsBackground = true };
            _thread.Start();
        }

        /// <summary>Queues bytes that the device sends to its cloud host.</summary>
        public void SendToCloud(byte[] data)
        {
            lock (_cloudOut)
            {
                _cloudOut.AddRange(data);
            }
        }

        /// <summary>The bytes the device has received from its cloud host.</summary>
        public byte[] ReceivedFromCloud()
        {
            lock (_cloudOut)
            {
                return _cloudIn.ToArray();
            }
        }

        public void Dispose()
        {
            _port.Dispose();
            _thread.Join();
        }

        private void Serve()
        {
            while (_port.IsOpen)
            {
                try
                {
                    ServeRequest();
                }
                catch (TimeoutException)
                {
                    // No whole request came in time; the part that came has been read and is
                    // dropped.
                }
                catch (Exception)
                {
                    // The port was closed.
                    return;
                }
            }
        }

        private void ServeRequest()
        {
            List<byte> frame = Receive(2);
            // Reads and single writes carry 4 bytes; a multiple write adds a byte count and its
            // data.
            frame.AddRange(Receive(frame[1] == 16 ? 5 : 4));
            if (frame[1] == 16)
            {
                frame.AddRange(Receive(frame[6]));
            }

            List<byte> crc = Receive(2);
            if (frame[0] != _slave || Checksum.ModbusCrcCalc(0xFFFF, frame) != (crc[0] | crc[1] << 8))
            {
                _port.DiscardInBuffer();
                return;
            }

            List<byte> reply = new List<byte> { _slave };
            reply.AddRange(Answer(frame));
            ushort replyCrc = Checksum.ModbusCrcCalc(0xFFFF, reply);
            reply.Add((byte) replyCrc);
            reply.Add((byte) (replyCrc >> 8));
            _port.Write(reply.ToArray(), 0, reply.Count);
        }

        private List<byte> Receive(int count)
        {
            byte[] data = new byte[count];
            for (int read = 0; read < count;)
            {
                read += _port.Read(data, read, count - read);
            }
            return data.ToList();
        }

        /// <summary>
        /// Gives the reply after the slave address: the function and its data, or an exception.
        /// </summary>
        private IEnumerable<byte> Answer(List<byte> frame)
        {
            byte function = frame[1];
            int register = frame[2] << 8 | frame[3];
            int count = frame[4] << 8 | frame[5];
            lock (_cloudOut)
            {
                switch (function)
                {
                    case 3:
                    case 4:
                        ushort[] values = Read(function, register, count);
                        if (values == null)
                        {
                            return Exception(function, 2);
                        }
                        return new[] { function, (byte) (count * 2) }.Concat(Bytes(values));
                    case 6:
                        return WriteSingle(register, (ushort) count) ? frame.Skip(1).Take(5) : Exception(function, 3);
                    case 16:
                        return WriteMultiple(register, Words(frame.Skip(7), count)) ? frame.Skip(1).Take(5) : Exception(function, 4);
                    default:
                        return Exception(function, 1);
                }
            }
        }

        private static byte[] Exception(byte function, byte code)
        {
            return new[] { (byte) (function | 0x80), code };
        }

        private ushort[] Read(byte function, int register, int count)
        {
            int id = register >> 13;
            int k = register & 0x1FFF;
            if (function == 4 && Files.ContainsKey(id) && k == 0 && count == 63)
            {
                int size = Files[id].Length;
                return new[] { (ushort) (size >> 16), (ushort) size }.Concat(Words(FileNames[id], 61)).ToArray();
            }
            if (function == 4 && Files.ContainsKey(id) && count == 125)
            {
                return Words(Files[id].Skip(k * 250).Take(250), 125);
            }
            if (function == 3 && register == RegCloudRead && count == 125)
            {
                return CloudRead();
            }
            if (register + count > 65536)
            {
                return null;
            }
            return (function == 3 ? Holding : Input).Skip(register).Take(count).ToArray();
        }

        private bool WriteSingle(int register, ushort value)
        {
            if (register == RegLock2 && RefusesUnlock && value != 0)
            {
                return false;
            }

            Holding[register] = value;
            if (register == RegKeyRequest && value == 1)
            {
                // The key is granted at once, but only with the terms accepted.
                Holding[RegKeyRequest] = (ushort) (Holding[RegTerms] == 1 ? 4 : 3);
                Words(Holding[RegTerms] == 1 ? Key : "", 5).CopyTo(Input, RegKey);
            }
            if (register == RegCloudEnable)
            {
                Input[RegCloudState] = (ushort) (value == 1 ? 2 : 0);
                _cloudSendOffset = 0;
                _cloudReceived = 0;
            }
            return true;
        }

        private bool WriteMultiple(int register, ushort[] words)
        {
            int id = register >> 13;
            if (register == RegCloudWrite && words.Length == 123)
            {
                CloudWrite(words);
                return true;
            }
            if (!Files.ContainsKey(id) || words.Length != 123)
            {
                words.CopyTo(Holding, register);
                return true;
            }
            if (Holding[RegLock1] != CodeLock1 || Holding[RegLock2] != CodeLock2)
            {
                return false;
            }

            int k = register & 0x1FFF;
            Files[id] = Files[id].Take(k * 246).Concat(Bytes(words)).ToArray();
            return true;
        }

        /// <summary>
        /// Disabled: three zero words and the host name. Enabled: the sequence number of the first
        /// queued byte, the count of bytes received, the length and the queued bytes.
        /// </summary>
        private ushort[] CloudRead()
        {
            if (Holding[RegCloudEnable] != 1)
            {
                return new ushort[3].Concat(Words(CloudHost, 122)).ToArray();
            }

            byte[] data = _cloudOut.Take(CloudChunk).ToArray();
            return new[] { _cloudSendOffset, _cloudReceived, (ushort) data.Length }.Concat(Words(data, 122)).ToArray();
        }

        /// <summary>
        /// [bytes of device data taken, offset of this data, length, data]: taken bytes leave the
        /// queue, and data is kept from the first byte not yet received.
        /// </summary>
        private void CloudWrite(ushort[] words)
        {
            short taken = (short) (words[0] - _cloudSendOffset);
            if (taken > 0 && taken <= _cloudOut.Count)
            {
                _cloudOut.RemoveRange(0, taken);
                _cloudSendOffset = words[0];
            }

            int length = Math.Min((int) words[2], CloudChunk);
            short known = (short) (_cloudReceived - words[1]);
            if (known >= 0 && known < length)
            {
                _cloudIn.AddRange(Bytes(words.Skip(3)).Skip(known).Take(length - known));
                _cloudReceived += (ushort) (length - known);
            }
        }

        private static IEnumerable<byte> Bytes(IEnumerable<ushort> words)
        {
            return words.SelectMany(word => new[] { (byte) (word >> 8), (byte) word });
        }

        private static ushort[] Words(string text, int count)
        {
            return Words(Encoding.UTF8.GetBytes(text), count);
        }

        /// <summary>Two bytes a register, high byte first, zero-padded to count registers.</summary>
        private static ushort[] Words(IEnumerable<byte> bytes, int count)
        {
            byte[] data = bytes.Concat(new byte[count * 2]).Take(count * 2).ToArray();
            return Enumerable.Range(0, count).Select(i => (ushort) (data[i * 2] << 8 | data[i * 2 + 1])).ToArray();
        }
    }
}
