using System;
using System.Collections.Generic;
using System.IO.Ports;
using System.Linq;
using System.Threading.Tasks;

namespace LorbeLio.Base.Modbus
{
    /// <summary>
    /// Modbus RTU master: each call sends one request frame and waits for its reply on a worker
    /// thread. A time-out, a bad CRC, a reply from another slave or function, or an exception reply
    /// gives null (reads) or false (writes).
    /// </summary>
    public static class ModbusMaster
    {
        private const byte FunctionReadHolding = 3;
        private const byte FunctionReadInput = 4;
        private const byte FunctionWriteSingle = 6;
        private const byte FunctionWriteMultiple = 16;

        public static Task<ushort[]> ReadHoldingAsync(SerialPort port, byte slave, ushort register, ushort count)
        {
            return ReadAsync(port, slave, FunctionReadHolding, register, count);
        }

        public static Task<ushort[]> ReadInputAsync(SerialPort port, byte slave, ushort register, ushort count)
        {
            return ReadAsync(port, slave, FunctionReadInput, register, count);
        }

        public static async Task<bool> WriteSingleAsync(SerialPort port, byte slave, ushort register, ushort value)
        {
            return await ExchangeAsync(port, slave, FunctionWriteSingle, Words(register, value), 4) != null;
        }

        public static async Task<bool> WriteMultipleAsync(SerialPort port, byte slave, ushort register, ushort[] values)
        {
            List<byte> request = Words(new[] { register, (ushort) values.Length }.Concat(values).ToArray());
            request.Insert(4, (byte) (values.Length * 2));
            return await ExchangeAsync(port, slave, FunctionWriteMultiple, request, 4) != null;
        }

        private static async Task<ushort[]> ReadAsync(SerialPort port, byte slave, byte function, ushort register,
            ushort count)
        {
            // The reply holds a byte count, then two bytes a register.
            byte[] reply = await ExchangeAsync(port, slave, function, Words(register, count), 1 + count * 2);
            if (reply == null || reply[0] != count * 2)
            {
                return null;
            }

            ushort[] values = new ushort[count];
            for (int i = 0; i < count; ++i)
            {
                values[i] = (ushort) (reply[1 + i * 2] << 8 | reply[2 + i * 2]);
            }
            return values;
        }

        /// <summary>
        /// Sends slave, function and data with the CRC appended, and gives the reply's data, of
        /// replyLength bytes, without slave, function and CRC.
        /// </summary>
        private static Task<byte[]> ExchangeAsync(SerialPort port, byte slave, byte function, List<byte> data,
            int replyLength)
        {
            return Task.Run(() =>
            {
                try
                {
                    List<byte> frame = new List<byte> { slave, function };
                    frame.AddRange(data);
                    AppendCrc(frame);
                    port.DiscardInBuffer();
                    port.Write(frame.ToArray(), 0, frame.Count);

                    byte[] head = Receive(port, 2);
                    // An exception reply sets the function's high bit and carries one code byte.
                    bool exception = (head[1] & 0x80) != 0;
                    byte[] rest = Receive(port, (exception ? 1 : replyLength) + 2);
                    List<byte> reply = head.Concat(rest).ToList();
                    ushort crc = (ushort) (reply[reply.Count - 2] | reply[reply.Count - 1] << 8);
                    if (exception || head[0] != slave || head[1] != function ||
                        Checksum.ModbusCrcCalc(0xFFFF, reply, reply.Count - 2) != crc)
                    {
                        return null;
                    }

                    return rest.Take(replyLength).ToArray();
                }
                catch (Exception)
                {
                    // Time-outs and port errors read as no reply.
                    return null;
                }
            });
        }

        private static byte[] Receive(SerialPort port, int count)
        {
            byte[] data = new byte[count];
            for (int read = 0; read < count;)
            {
                read += port.Read(data, read, count - read);
            }
            return data;
        }

        private static List<byte> Words(params ushort[] words)
        {
            return words.SelectMany(word => new[] { (byte) (word >> 8), (byte) word }).ToList();
        }

        private static void AppendCrc(List<byte> frame)
        {
            ushort crc = Checksum.ModbusCrcCalc(0xFFFF, frame);
            frame.Add((byte) crc);
            frame.Add((byte) (crc >> 8));
        }
    }
}
