/*
 * Turns an application's window title into a document group and document name, using tab-separated
 * rules read from a local and a common rules file. GetDocument first asks a recent-file cache,
 * then tries each rule for the process in turn, extracting the names by regex replacement or by
 * the first non-empty capture group. The rules are loaded lazily on first use, and a watcher on
 * the local file clears them so the next call reloads both files. All rule access and reloading
 * happen under one lock shared by GetDocument, the change handler and Dispose.
 */
using Finkit.ManicTime.Shared.Helpers;
using Finkit.ManicTime.Shared.Logging;
using ManicTime.Client.Tracker.EventTracking.Publishers.ApplicationTracking;
using System;
using System.IO;
using System.Linq;
using System.Text;
using System.Text.RegularExpressions;

namespace Plugins.CustomTitle;

/// <summary>
/// For given active application name and window, customized document name
/// groupping and filtering.
/// </summary>
[DocumentRetreiverAttribute(
 DocumentCacheOption = DocumentCacheOption.Always,
 CallOrder = 11)]
public class CustomTitleRetreiver : IDocumentRetreiver, IDisposable
{
    private readonly string _commonRulesDir;
    private readonly string _localRulesDir;
    private readonly object _rulesLock = new object();
    private readonly JumpListRecentFileRetriever _jumpListRecentFileRetriever;

    private readonly RecentFileCache _recentFileCache;
    private CustomTitleFileWatcher _rulesFileWatcher;

    /// <summary>
    /// Stays null until first read; that first read also starts the file watcher.
    /// </summary>
    private string _localRulesFilePath;
    private string _commonRulesFilePath;
    private TitleRule[] _loadedRules;

    private string LocalRulesFilePath
    {
        get
        {
            if (_localRulesFilePath == null)
            {
                // The field must be set before StartFileWatcher runs, because that method reads
                // this property again and would otherwise start the watcher a second time.
                _localRulesFilePath = GetLocalRulesFilePath();
                StartFileWatcher();
            }
            return _localRulesFilePath;
        }
    }

    private string CommonRulesFilePath => _commonRulesFilePath ??= GetCommonRulesFilePath();

    /// <summary>
    /// Local rules come first, so when both files have a matching rule for a process, the local
    /// rule is tried first.
    /// </summary>
    private TitleRule[] LoadedRules =>
      _loadedRules ??= LoadRuleFile(LocalRulesFilePath).Union(LoadRuleFile(CommonRulesFilePath)).ToArray();

    public CustomTitleRetreiver(
      string commonRulesDir,
      string localRulesDir,
      JumpListRecentFileRetriever jumpListRecentFileRetriever)
    {
        this._commonRulesDir = commonRulesDir;
        this._localRulesDir = localRulesDir;
        this._jumpListRecentFileRetriever = jumpListRecentFileRetriever;
        this._recentFileCache = new RecentFileCache();
    }

    public string GetCommonRulesFilePath() => Path.Combine(this._commonRulesDir, "ct_rules.csv");

    public string GetLocalRulesFilePath() => Path.Combine(this._localRulesDir, "ct_rules.csv");

    public DocumentInfo GetDocument(ApplicationInfo application)
    {
        lock (this._rulesLock)
        {
            if (this.LoadedRules != null)
            {
                // A cached result for this application is returned before any regex work is done.
                var document = _recentFileCache.GetOrClearFromCache(application);
                if (document != null)
                    return document;

                // Rules are tried in load order, and the process name is compared
                // case-insensitively; the first rule that yields a non-empty group name wins.
                foreach (TitleRule loadedRule in LoadedRules.Where(rule =>
                    string.Equals(application.ProcessName, rule.ProcessName, StringComparison.OrdinalIgnoreCase)))
                {
                    string groupNameGroup = "";
                    string documentNameGroup = "";
                    if (loadedRule.TitleReplacement != null)
                    {
                        // Replacement mode keeps the text around each match: for the title "Foo -
                        // App", pattern " - App" and an empty replacement, the group name becomes
                        // "Foo". If nothing matches, the rule is skipped.
                        if (!this.CheckValueMatches(application.WindowTitle, loadedRule.TitlePattern,
                          loadedRule.TitleReplacement, out groupNameGroup))
                            continue;
                    }
                    else
                    {
                        // Without a replacement, the pattern needs group 0 plus at least three
                        // capture groups. The first capture that is non-empty after trimming
                        // becomes the name, so "(a)|(b)|(c)" on the title "b" gives "b".
                        Match match = Regex.Match(application.WindowTitle, loadedRule.TitlePattern);
                        if (match.Success && match.Groups.Count >= 4)
                        {
                            for (int index = 1; index < match.Groups.Count; ++index)
                            {
                                groupNameGroup = match.Groups[index].ToString().Trim();
                                if (!string.IsNullOrEmpty(groupNameGroup))
                                    break;
                            }
                        }
                    }
                    // With no document pattern, the document name is the group name. A document
                    // pattern that has no replacement and does not match leaves the name empty,
                    // but the rule still produces a document.
                    if (loadedRule.DocumentPattern != null)
                    {
                        if (loadedRule.DocumentReplacement != null)
                        {
                            if (!this.CheckValueMatches(application.WindowTitle, loadedRule.DocumentPattern,
                              loadedRule.DocumentReplacement, out documentNameGroup))
                                continue;
                        }
                        else
                        {
                            Match match = Regex.Match(application.WindowTitle, loadedRule.DocumentPattern);
                            if (match.Success && match.Groups.Count >= 4)
                            {
                                for (int index = 1; index < match.Groups.Count; ++index)
                                {
                                    documentNameGroup = match.Groups[index].ToString().Trim();
                                    if (!string.IsNullOrEmpty(documentNameGroup))
                                        break;
                                }
                            }
                        }
                    }
                    else
                        documentNameGroup = groupNameGroup;
                    if (!string.IsNullOrEmpty(groupNameGroup))
                    {
                        // With jump lists enabled, a recent file path found for the group name
                        // replaces the document name. The result is cached only when the file's
                        // process exists and either a path was found or the cache reports that its
                        // retries are used up.
                        if (this._jumpListRecentFileRetriever.IsEnabled)
                        {
                            var (recentFilePath, fileProcessExists) =
                              this._jumpListRecentFileRetriever.GetRecentFilePathDocument(groupNameGroup,
                              application.ProcessId.Value);
                            document = new DocumentInfo()
                            {
                                DocumentGroupName = groupNameGroup,
                                DocumentName = recentFilePath ?? documentNameGroup,
                                DocumentType = "CustomTitleRetreiver",
                            };
                            if (fileProcessExists)
                            {
                                if (recentFilePath != null || this._recentFileCache.CheckJumpListFileRetryExceeded(true))
                                    this._recentFileCache.Cache(application, document);
                            }
                        }
                        else
                        {
                            // Without jump lists, every result is cached.
                            document = new DocumentInfo()
                            {
                                DocumentGroupName = groupNameGroup,
                                DocumentName = documentNameGroup,
                                DocumentType = "CustomTitleRetreiver",
                            };
                            _recentFileCache.Cache(application, document);
                        }

                        return document;
                    }
                }
                return null;
            }

            return null;
        }
    }

    /// <summary>
    /// The evaluator counts matches while each match is expanded through Match.Result, so
    /// "$1"-style references in the replacement work. It returns false when the pattern matches
    /// nothing.
    /// </summary>
    private bool CheckValueMatches(
      string value,
      string valueRegex,
      string checkValue,
      out string resultValue)
    {
        int matchCount = 0;
        resultValue = Regex.Replace(value, valueRegex, m =>
        {
            matchCount++;
            return m.Result(checkValue);
        });
        return matchCount > 0;
    }

    public void Dispose()
    {
        // Taking the lock means the watcher is not stopped while a lookup or a reload is running.
        lock (this._rulesLock)
        {
            this.StopFileWatcher();
        }
    }

    private void StartFileWatcher()
    {
        try
        {
            // Any earlier watcher is stopped first, so at most one instance holds the change
            // handler. Errors are only logged; rules still load, but edits are not picked up. Only
            // the local file is watched.
            this.StopFileWatcher();
            this._rulesFileWatcher = new CustomTitleFileWatcher(this.LocalRulesFilePath);
            this._rulesFileWatcher.Start();
            this._rulesFileWatcher.Changed += this.OnRulesFileChange;
        }
        catch (Exception ex)
        {
            ApplicationLog.WriteError(ex);
        }
    }

    private void StopFileWatcher()
    {
        if (this._rulesFileWatcher == null)
            return;
        this._rulesFileWatcher.Stop();
        this._rulesFileWatcher.Changed -= this.OnRulesFileChange;
        this._rulesFileWatcher = null;
    }

    /// <summary>
    /// Clearing the array under the lock makes the next GetDocument reload both files in full.
    /// </summary>
    private void OnRulesFileChange(object sender, EventArgs e)
    {
        lock (this._rulesLock)
        {
            this._loadedRules = null;
        }
    }

    private static TitleRule[] LoadRuleFile(string filePath)
    {
        try
        {
            string content = "";
            // A missing file leaves the content empty; that single empty line is filtered out, so
            // the result is an empty rule set.
            IOHelper.PerformIOActionWithRetry(() =>
            {
                if (File.Exists(filePath))
                    content = File.ReadAllText(filePath, Encoding.UTF8);
            });
            // Lines that start with the header text are skipped, as are lines with no tab after
            // the first character. Columns 0 and 1 are required, and columns 5, 7 and 8 are
            // optional.
            return (from m in content.Split(new[] { Environment.NewLine }, StringSplitOptions.None)
                    where !m.StartsWith(@"Plugins.CustomTitle") && m.IndexOfAny(new[] { '\t' }) > 0
                    select m.Split('\t')
                into args
                    select new TitleRule()
                    {
                        ProcessName = args[0].Trim(),
                        TitlePattern = args[1].Trim(),
                        TitleReplacement = GetOptionalField(args, 5),
                        DocumentReplacement = GetOptionalField(args, 8),
                        DocumentPattern = GetOptionalField(args, 7)
                    }).ToArray();
        }
        catch (Exception ex)
        {
            // Any failure while reading or parsing yields no rules instead of throwing to the
            // caller.
            ApplicationLog.WriteError(ex);
            return new TitleRule[0];
        }
    }

    /// <summary>
    /// Returns null for a missing column, or for one that is blank after trimming, so GetDocument
    /// takes its branch for a column that is not set.
    /// </summary>
    internal static string GetOptionalField(string[] args, int index)
    {
        if (args.Length <= index)
            return null;
        string value = args[index]?.Trim();
        return string.IsNullOrEmpty(value) ? null : value;
    }

    private class TitleRule
    {
        public string ProcessName { get; set; }

        public string TitlePattern { get; set; }

        public string DocumentPattern { get; set; }

        public string TitleReplacement { get; set; }

        public string DocumentReplacement { get; set; }
    }
}
