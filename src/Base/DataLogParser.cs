/*
 * Splits a raw data-log dump into consecutive 250-byte records. It keeps only the records that
 * pass DataLogRecord validation and converts each one, preserving their order in the dump.
 */
using System;
using System.Collections.Generic;

namespace LorbeLio.Base
{
    public class DataLogParser
    {
        public static List<DataLogRecord> Translate(byte[] data)
        {
            var returns = new List<DataLogRecord>();

            for(int i = 0; i < data.Length; i += 250)
            {
                // A trailing partial chunk is dropped. For example, 620 bytes yield chunks at 0
                // and 250, and the last 120 bytes at 500 are ignored. Invalid chunks are skipped
                // without shifting the 250-byte alignment.
                if((data.Length - i) >= 250)
                {
                    byte[] dataLogRecordBytes = new byte[250];
                    Array.Copy(data, i, dataLogRecordBytes, 0, 250);

                    if (DataLogRecord.IsValidDataLogRecord(dataLogRecordBytes))
                    {
                        returns.Add(DataLogRecord.FromArray(dataLogRecordBytes));
                    }
                }
            }

            return returns;
        }
    }
}
