/*
 * Works out which document a Revu or Bluebeam window shows. It pulls a name out of the window
 * title with two regexes and looks that name up in a per-version table of recent files. The table
 * is parsed from a Settings.dat in the user's Documents folder and is rebuilt only when that
 * file's last write time changes. Any exception during a lookup is logged, and the lookup returns
 * null.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Text;
using System.Text.RegularExpressions;
using ManicTime.Client.Tracker.EventTracking.Publishers.ApplicationTracking;
using ManicTime.Client.Tracker.Win.EventTracking.Publishers.ApplicationTracking.Handlers.DocumentTracking;
using Finkit.ManicTime.Shared.Helpers;
using Finkit.ManicTime.Shared.Logging;
using System.Collections.ObjectModel;

namespace Plugins.BluebeamRevu
{
    [DocumentRetreiver(DocumentCacheOption = DocumentCacheOption.CacheIfLoaded)]
    public class BluebeamRevuRetriever : DocumentRetreiverBase
    {
        /// <summary>
        /// Keyed by product major version; holds the UTC last write time of the list file at its
        /// last parse, so unchanged files are not read again.
        /// </summary>
        private readonly Dictionary<int, DateTime> _lastReadTimes = new();
        /// <summary>
        /// Per version, maps a file name without extension to its newest record; an empty table is
        /// stored when the list file is missing, so that error is logged once per version.
        /// </summary>
        private readonly Dictionary<int, IReadOnlyDictionary<string, DocumentRecord>> _recentFiles = new();

        protected override bool CheckForProcess(ApplicationInfo application)
        {
            var processName = application.ProcessName;
            // The name is compared ignoring case; a null process name never matches.
            return processName != null && processName.IsAnyOfIgnoringCase("Revu.Exe", "Bluebeam.Exe");
        }

        protected override DocumentInfo? GetDocumentInfo(ApplicationInfo application)
        {
            // The major version picks the settings folder, so without it no lookup is possible.
            if (application.ProductMajorPart == null)
            {
                return null;
            }

            try
            {
                var fileName = GetFileName(application.WindowTitle);

                if (fileName == null)
                {
                    return null;
                }

                // The table is refreshed before each lookup, so files opened since the last parse
                // can be found.
                UpdateFileDictionary(application.ProductMajorPart.Value);

                // Trailing asterisks are stripped, e.g. "Plan A*" becomes "Plan A". A hit needs
                // the title text to equal a recent file's name without its extension.
                var info = _recentFiles.GetValueOrDefault(application.ProductMajorPart.Value)?.GetValueOrDefault(fileName.TrimEnd('*'));

                if (info == null)
                {
                    ApplicationLog.WriteInfo($"Wont support {fileName} as combining GPS with day to day tasks is gonna cause miss match hours that is hard to handle (yet)");
                    return null;
                }

                return RecentFile(info);
            }
            catch (Exception ex)
            {
                ApplicationLog.WriteError(ex);
                return null;
            }
        }

        private string? GetFileName(string input)
        {
            if (string.IsNullOrEmpty(input))
            {
                return null;
            }

            // WindowPart2 is tried first; WindowPart1 is used only when that yields null.
            return GetFileNameFromTitle(RegularExpressions.WindowPart2) ?? GetFileNameFromTitle(RegularExpressions.WindowPart1);

            string? GetFileNameFromTitle(Regex regex)
            {
                Match match;
                try
                {
                    // An exception thrown while matching is logged and treated as no name.
                    match = regex.Match(input);
                }
                catch (Exception ex)
                {
                    ApplicationLog.WriteError(ex);
                    return null;
                }

                if (!match.Success && match.Groups.Count < 4)
                {
                    return null;
                }

                // Group 0, the whole match, is skipped, so the first capture group gives the name,
                // trimmed; with no capture groups FirstOrDefault gives null.
                return match.Groups.Cast<Group>().Skip(1).Select(x => x.ToString().Trim())
                    .FirstOrDefault();
            }
        }

        private void UpdateFileDictionary(int version)
        {
            var file = new FileInfo(GetRecentFileListFile(version));

            if (!file.Exists)
            {
                if (!_recentFiles.ContainsKey(version))
                {
                    ApplicationLog.WriteError($@"Did not find recent file list at path {file.FullName}");
                    _recentFiles.Add(version, ReadOnlyDictionary<string, DocumentRecord>.Empty);
                }

                return;
            }

            // A stored empty table is not null, so it does not force a reload here. If the missing
            // file appears later, the stored time is still DateTime's default, which differs from
            // the real write time, so the next check reparses.
            var forceReload = _recentFiles.GetValueOrDefault(version) == null;

            if (!forceReload && file.LastWriteTimeUtc == _lastReadTimes.GetValueOrDefault(version))
            {
                return;
            }

            // Entries are grouped by name without extension, and the most recently modified one
            // wins. For example, Plan.pdf modified Monday in one folder and Tuesday in another
            // keeps Tuesday's record. Grouping keeps keys unique, so ToDictionary cannot throw on
            // duplicates.
            _recentFiles[version] = RecentFiles(file).Select(x => new { name = Path.GetFileNameWithoutExtension(x.FileName), value = x }).GroupBy(x => x.name).Select(x => x.OrderByDescending(y => y.value.Modified).First()).ToDictionary(x => x.name, x => x.value);
            // The time is stamped even when reading failed and gave an empty array, so no retry
            // happens until the file changes again.
            _lastReadTimes[version] = file.LastWriteTimeUtc;
        }

        private DocumentRecord[] RecentFiles(FileInfo file)
        {
            try
            {
                // The stream and reader are disposed on return and on exception.
                using var fileStream = file.OpenRead();
                // UTF-8 decodes the length-prefixed strings that ReadRecords reads.
                using var binaryReader = new BinaryReader(fileStream, Encoding.UTF8);
                return binaryReader.ReadRecords();
            }
            catch (Exception ex)
            {
                ApplicationLog.WriteError($"Was not able to read recent list from Revu for file ({file.FullName}).", ex);
                // An empty result makes every lookup for this version miss.
                return Array.Empty<DocumentRecord>();
            }
        }

        private DocumentInfo RecentFile(DocumentRecord info)
        {
            // The group is the bare file name, and the document name is the full path joined from
            // directory and file name.
            return new()
            {
                DocumentGroupName = info.FileName,
                DocumentName = Path.Combine(info.Directory, info.FileName),
                DocumentType = "File"
            };
        }

        private string GetRecentFileListFile(int version)
        {
            var myDocumentFolder = Environment.GetFolderPath(Environment.SpecialFolder.MyDocuments);
            // For version 20 this gives Documents\.020\Settings.dat.
            return Path.Combine(Path.Combine(myDocumentFolder, $".0{version}"), "Settings.dat");
        }
    }
}
