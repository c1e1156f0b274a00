using System.Diagnostics;
using Finkit.ManicTime.Shared.Logging;
using JumpList.Automatic;

namespace Plugins.CustomTitle
{
    /// <summary>
    /// Finds the full path of a recent file by its name in the Windows jump lists; each jump-list file is
    /// read again only when it changed.
    /// </summary>
    public class JumpListRecentFileRetriever
    {
        private readonly Dictionary<string, AutomaticDestinationWithTimestamp> _jumpLists = new();

        public bool IsEnabled { get; private set; }

        public void SetIsEnabled(bool isEnabled) => IsEnabled = isEnabled;

        /// <summary>
        /// The path of the most recently used jump-list entry named <paramref name="fileName"/> (or null),
        /// and whether the process <paramref name="processId"/> still exists.
        /// </summary>
        public (string? Path, bool ProcessExists) GetRecentFilePathDocument(string fileName, int processId)
        {
            var directory = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.ApplicationData), "Microsoft", "Windows", "Recent", "AutomaticDestinations");
            var files = Directory.Exists(directory) ? Directory.GetFiles(directory, "*.automaticDestinations-ms") : [];
            var path = files.SelectMany(file => GetAutomaticDestination(file)?.DestListEntries ?? [])
                .Where(entry => string.Equals(entry.Path.Split('\\', '/').Last(), fileName, StringComparison.OrdinalIgnoreCase))
                .OrderByDescending(entry => entry.LastModified)
                .Select(entry => entry.Path)
                .FirstOrDefault();
            return (path, ProcessExists(processId));
        }

        private AutomaticDestination? GetAutomaticDestination(string file)
        {
            try
            {
                var timestamp = File.GetLastWriteTimeUtc(file);
                if (!_jumpLists.TryGetValue(file, out var jumpList) || jumpList.Timestamp != timestamp)
                    _jumpLists[file] = jumpList = new AutomaticDestinationWithTimestamp(new AutomaticDestination(file), timestamp);
                return jumpList.AutomaticDestination;
            }
            catch (Exception ex)
            {
                ApplicationLog.WriteError($"Was not able to read jump list {file}.", ex);
                return null;
            }
        }

        private static bool ProcessExists(int processId)
        {
            try
            {
                using var process = Process.GetProcessById(processId);
                return !process.HasExited;
            }
            catch (ArgumentException)
            {
                return false;
            }
        }
    }
}
