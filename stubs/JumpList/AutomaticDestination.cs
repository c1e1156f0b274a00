// Stand-in for the JumpList library (not served by NuGet), written from the file format: reads the
// entries of a Windows automatic-destinations jump list. Only what the custom-title plug-in calls.
using System.Text;
using OpenMcdf;

namespace JumpList.Automatic
{
    /// <summary>One entry of a jump list's DestList stream: the file's path and when it was last used.</summary>
    public class DestListEntry
    {
        public DestListEntry(string path, DateTime lastModified)
        {
            Path = path;
            LastModified = lastModified;
        }

        public string Path { get; }
        public DateTime LastModified { get; }
    }

    /// <summary>
    /// An <c>*.automaticDestinations-ms</c> file: a compound file whose <c>DestList</c> stream holds a
    /// 32-byte header (version, entry count, …) and then the entries.
    /// </summary>
    public class AutomaticDestination
    {
        private const int HeaderSize = 32;

        public AutomaticDestination(string sourceFile)
        {
            using var root = RootStorage.OpenRead(sourceFile);
            using var stream = root.OpenStream("DestList");
            using var reader = new BinaryReader(stream, Encoding.Unicode);
            var header = reader.ReadBytes(HeaderSize);
            var version = BitConverter.ToInt32(header, 0);
            var count = BitConverter.ToInt32(header, 4);
            var entries = new List<DestListEntry>(count);
            for (var i = 0; i < count; i++)
            {
                // Each entry: checksum, four object ids, host name, entry number, two counters, the
                // last-modified FILETIME at offset 100, pin status; from version 3 on, 20 more bytes.
                var fixedPart = reader.ReadBytes(version >= 3 ? 128 : 112);
                var lastModified = DateTime.FromFileTimeUtc(BitConverter.ToInt64(fixedPart, 100));
                var pathLength = reader.ReadUInt16();
                var path = Encoding.Unicode.GetString(reader.ReadBytes(pathLength * 2));
                if (version >= 3)
                    reader.ReadBytes(4);
                entries.Add(new DestListEntry(path, lastModified));
            }
            DestListEntries = entries;
        }

        public IReadOnlyList<DestListEntry> DestListEntries { get; }
    }
}
