/*
 * Computes a Modbus CRC-16 over a byte sequence. Each byte is folded in and then shifted out bit
 * by bit with the reflected polynomial 0xA001, and the loop can optionally stop after a given
 * count of bytes.
 */
using System.Collections.Generic;

namespace LorbeLio.Base
{
    public class Checksum
    {
        /// <summary>
        /// Calulate a Modbus CRC from the buffer
        /// </summary>
        public static ushort ModbusCrcCalc(ushort init, IEnumerable<byte> buf, int length = -1)
        {
            var crc = init;
            int processed = 0;

            foreach (byte data in buf)
            {
                crc ^= data;
                for (int i = 0; i < 8; i++)
                {
                    bool carry = (crc & 1) != 0;
                    crc >>= 1;
                    if (carry)
                    {
                        crc ^= 0xA001;
                    }
                }
                processed++;
                // Checked after the increment, so the default -1, and also zero, never match and
                // the whole sequence is processed.
                if (processed == length)
                {
                    break;
                }
            }
            return crc;
        }
    }
}
