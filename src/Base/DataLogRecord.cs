/*
 * Turns one raw data-log record into a time and 122 values, checks a raw record by length and CRC,
 * and writes records as CSV lines under a matching header; records sort by time. FromArray itself
 * checks neither length nor CRC; IsValidDataLogRecord does both.
 */
using System;
using System.Globalization;
using System.Linq;

namespace LorbeLio.Base
{
    /// <summary>
    /// One 250-byte log record: a 4-byte time (seconds since 1970 UTC), 122 16-bit values, all
    /// high byte first, and a Modbus CRC over the first 248 bytes, low byte first.
    /// </summary>
    public class DataLogRecord : IComparable<DataLogRecord>
    {
        private const int RecordSize = 250;
        private const int ValueCount = 122;

        private readonly DateTime _time;
        private readonly ushort[] _values;

        private DataLogRecord(DateTime time, ushort[] values)
        {
            _time = time;
            _values = values;
        }

        public static bool IsValidDataLogRecord(byte[] data)
        {
            // The length test comes first, so a short array never reaches data[248]. CRC bytes
            // 0x34 at 248 and 0x12 at 249 compare equal to 0x1234.
            return data.Length == RecordSize &&
                   Checksum.ModbusCrcCalc(0xFFFF, data, RecordSize - 2) == (data[248] | data[249] << 8);
        }

        public static DataLogRecord FromArray(byte[] data)
        {
            // Bytes 00 00 00 3C give 60 seconds, which is 1970-01-01 00:01:00 UTC.
            uint seconds = (uint) (data[0] << 24 | data[1] << 16 | data[2] << 8 | data[3]);
            ushort[] values = new ushort[ValueCount];
            for (int i = 0; i < ValueCount; ++i)
            {
                // Value i sits at bytes 4+2i and 5+2i; the last, i = 121, ends at byte 247, just
                // before the CRC.
                values[i] = (ushort) (data[4 + i * 2] << 8 | data[5 + i * 2]);
            }

            return new DataLogRecord(DateTime.UnixEpoch.AddSeconds(seconds), values);
        }

        public static string GetCsvHeader()
        {
            return "Time," + string.Join(",", Enumerable.Range(1, ValueCount).Select(i => "Value" + i));
        }

        public override string ToString()
        {
            // The invariant culture keeps the date digits and separators the same on every
            // machine, to match the header's column order.
            return _time.ToString("yyyy-MM-dd HH:mm:ss", CultureInfo.InvariantCulture) + "," + string.Join(",", _values);
        }

        public int CompareTo(DataLogRecord other)
        {
            return _time.CompareTo(other._time);
        }
    }
}
