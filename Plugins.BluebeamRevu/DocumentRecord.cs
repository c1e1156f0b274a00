/*
 * Holds one recent-file entry read from the settings file: directory, file name, modified time,
 * sequence number, category and tag. All values are set once in the constructor and exposed
 * read-only.
 */
using System;

namespace Plugins.BluebeamRevu
{
    internal class DocumentRecord
    {
        private readonly string _directory;
        private readonly string _fileName;
        /// <summary>
        /// BluebeamRevuRetriever uses this to pick the newest of several entries sharing a name.
        /// </summary>
        private readonly DateTime _modified;
        private readonly int _sequence;
        private readonly string? _category;
        private readonly string? _tag;
        public string Directory => _directory;
        public string FileName => _fileName;
        public DateTime Modified => _modified;
        public int Sequence => _sequence;
        public string? Category => _category;
        public string? Tag => _tag;

        /// <summary>
        /// Values are stored as given, with no checks.
        /// </summary>
        public DocumentRecord(string directory, string fileName, DateTime modified, int sequence, string? category, string? tag)
        {
            _directory = directory;
            _fileName = fileName;
            _modified = modified;
            _sequence = sequence;
            _category = category;
            _tag = tag;
        }
    }
}
