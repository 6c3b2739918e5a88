/*
 * Checks the Modbus CRC helper and the data-log parser on records built in memory. Record builds a
 * 250-byte block whose last two bytes hold the CRC of the first 248, and it can spoil that CRC;
 * WiredTests reuses it to fill the simulated device's log.
 */
using System;
using System.Linq;
using LorbeLio.Base;
using Xunit;

namespace LorbeLio.Tests
{
    public class RecordTests
    {
        /// <summary>
        /// A 250-byte log record: time high byte first, value i = i * 3, CRC low byte first.
        /// </summary>
        public static byte[] Record(uint seconds, bool validCrc = true)
        {
            byte[] data = new byte[250];
            data[0] = (byte) (seconds >> 24);
            data[1] = (byte) (seconds >> 16);
            data[2] = (byte) (seconds >> 8);
            data[3] = (byte) seconds;
            for (int i = 0; i < 122; ++i)
            {
                data[4 + i * 2] = (byte) ((i * 3) >> 8);
                data[5 + i * 2] = (byte) (i * 3);
            }
            // The CRC covers bytes 0 to 247: the 4 time bytes plus 122 two-byte values end at byte
            // 247.
            ushort crc = Checksum.ModbusCrcCalc(0xFFFF, data, 248);
            // With validCrc false only the low byte is inverted, which is enough to make the
            // stored CRC mismatch.
            data[248] = (byte) (validCrc ? crc : ~crc);
            data[249] = (byte) (crc >> 8);
            return data;
        }

        [Fact]
        public void ChecksumGivesTheModbusCrc()
        {
            // Read one holding register at 0 from slave 1: the frame ends 0x84 0x0A.
            Assert.Equal(0x0A84, Checksum.ModbusCrcCalc(0xFFFF, new byte[] { 1, 3, 0, 0, 0, 1 }));
            // The length 6 limits the CRC to the request bytes, so the trailing CRC bytes do not
            // enter it.
            Assert.Equal(0x0A84, Checksum.ModbusCrcCalc(0xFFFF, new byte[] { 1, 3, 0, 0, 0, 1, 0x84, 0x0A }, 6));
        }

        [Fact]
        public void ValidRecordGivesItsCsvRow()
        {
            // 86400 + 3661 seconds is one day plus 1 h 1 min 1 s past the epoch, as the expected
            // row shows.
            var records = DataLogParser.Translate(Record(86400 + 3661));

            string values = string.Join(",", Enumerable.Range(0, 122).Select(i => i * 3));
            Assert.Equal("1970-01-02 01:01:01," + values, Assert.Single(records).ToString());
            Assert.Equal("Time,Value1,Value2", string.Join(",", DataLogRecord.GetCsvHeader().Split(',').Take(3)));
            Assert.Equal(123, DataLogRecord.GetCsvHeader().Split(',').Length);
            Assert.EndsWith(",Value122", DataLogRecord.GetCsvHeader());
        }

        [Fact]
        public void BadBlocksAreSkippedAndRecordsSortByTime()
        {
            // Only 300 and 100 should survive: 200 has a spoiled CRC and the fourth block stops
            // after 100 of its 250 bytes.
            byte[] log = Record(300).Concat(Record(200, false)).Concat(Record(100))
                .Concat(Record(50).Take(100)).ToArray();

            var records = DataLogParser.Translate(log);
            // Sort orders by time, so 100 s (00:01:40) comes before 300 s (00:05:00).
            records.Sort();

            Assert.Equal(new[] { "1970-01-01 00:01:40", "1970-01-01 00:05:00" },
                records.Select(record => record.ToString().Split(',')[0]));
        }
    }
}
