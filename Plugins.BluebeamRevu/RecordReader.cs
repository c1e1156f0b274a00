/*
 * Parses the binary recent-file list into DocumentRecord objects. After a header and a record
 * count, each record has skipped leading fields followed by its file details.
 */
using System;
using System.IO;
using System.Linq;
using Finkit.ManicTime.Shared.Logging;

namespace Plugins.BluebeamRevu
{
    internal static class RecordReader
    {
        public static DocumentRecord[] ReadRecords(this BinaryReader binaryReader)
        {
            // These header values are read only to advance the stream.
            binaryReader.ReadUInt32();
            binaryReader.ReadInt64();
            var recordCount = binaryReader.ReadUInt32();

            // ToArray forces every read now, while the caller's stream is still open. A count of 0
            // gives an empty array. A count above int.MaxValue turns negative in the cast, and
            // Range then throws.
            return Enumerable.Range(1, (int)recordCount).Select(_ =>
            {
                // These per-record leading fields are read and discarded.
                binaryReader.ReadInt64();
                binaryReader.ReadBoolean();

                return binaryReader.ReadFileInformation();
            }).ToArray();
        }

        private static DocumentRecord ReadFileInformation(this BinaryReader binaryReader)
        {
            var fileName = binaryReader.ReadString();
            var directory = binaryReader.ReadString();
            // The stored value is taken as ticks; the resulting DateTime has Unspecified kind.
            var lastWriteTime = new DateTime(binaryReader.ReadInt64());
            var sequence = binaryReader.ReadInt32();
            var category = binaryReader.ReadString();
            // Only the tag is trimmed; the category is kept as read.
            var tag = binaryReader.ReadString().Trim();

            return new DocumentRecord(directory, fileName, lastWriteTime, sequence, category, tag);
        }
    }
}
