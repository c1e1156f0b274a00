/*
 * Tests the custom-title plug-in, whose tab-separated rules map a process name and a title pattern
 * to a group name and, if given, a document name. The local rule file is watched, so an edit
 * replaces the loaded rules. One class writes rules while the host runs. Another starts the host
 * on a DATA folder prepared in advance, to check that a rule file in DATA's root moves into the
 * plug-in's folder and that a name found in the jump lists becomes a full path. A further test
 * checks that stopping the watcher does not hang on a handler blocked by the stopper's lock.
 */
using OpenMcdf;
using Xunit;

namespace Tests;

public class CustomTitleTests(HostFixture host) : IClassFixture<HostFixture>
{
    private string LocalRuleFile => Path.Combine(host.DataDir, "Plugins.CustomTitle", "ct_rules.csv");

    /// <summary>Writes the local rule file and gives its watcher time to clear the loaded rules.</summary>
    private void WriteRules(params string[] lines)
    {
        // The lines are joined by newlines, with one after the last, so the last rule ends like
        // the others.
        File.WriteAllText(LocalRuleFile, string.Join("\n", lines) + "\n");
        Thread.Sleep(500);
    }

    /// <summary>
    /// Nine columns: process, pattern, three empty ones, the title replacement sixth, one empty
    /// one, then the document pattern and its replacement eighth and ninth. A null leaves its
    /// column empty.
    /// </summary>
    private static string Rule(string process, string pattern, string? titleReplacement = null, string? documentPattern = null, string? documentReplacement = null) =>
        string.Join('\t', process, pattern, "", "", "", titleReplacement ?? "", "", documentPattern ?? "", documentReplacement ?? "");

    [Fact]
    public void LocalRuleNamesGroupAndDocumentAndAnEditTakesEffect()
    {
        WriteRules(Rule("editor", "(.*) - Editor", "$1"));
        // In "editor 1 - a.txt - Editor" the title is "a.txt - Editor". $1 gives a.txt, and with
        // no document pattern the name equals the group.
        Assert.Equal("document CustomTitleRetreiver: name=a.txt group=a.txt type=CustomTitleRetreiver\n", host.Run("document editor 1 - a.txt - Editor"));

        // The rewrite must replace the rule, so b.txt comes out with the new "Project " prefix.
        WriteRules(Rule("editor", "(.*) - Editor", "Project $1"));
        Assert.Contains("name=Project b.txt group=Project b.txt", host.Run("document editor 2 - b.txt - Editor"));
        Assert.Equal("", host.Run("document other 3 - b.txt - Editor"));
    }

    /// <summary>
    /// Example: for "Book [Chapter 1] - Tool", "^(.+) - (Tool)$" has only two groups and is passed
    /// over. The next rule captures "", "Book [Chapter 1]" and "Tool", so the group is "Book
    /// [Chapter 1]". Its document pattern captures "", "Chapter 1" and "Tool", so the name is
    /// "Chapter 1".
    /// </summary>
    [Fact]
    public void RuleBranches()
    {
        // The first line has only three columns and none of the results come from it. For "x -
        // Other", the "^(\d+)?(.+) - (Other)$" rule is never reached.
        WriteRules(
            "Plugins.CustomTitle\tskipped\tline",
            Rule("viewer", "(.*) - Viewer", "$1", @"^(\w+)\.pdf - Viewer$", "doc $1"),
            Rule("viewer", "(.*) - Other", "first $1"),
            Rule("viewer", @"^(\d+)?(.+) - (Other)$"),
            Rule("tool", "^(.+) - (Tool)$"),
            Rule("tool", @"^(\d+)?(.+) - (Tool)$", documentPattern: @"^(\d+)?.+ \[(.+)\] - (Tool)$"));

        // Title and document replacements; the process name is compared ignoring case.
        Assert.Contains("name=doc plan group=plan.pdf", host.Run("document VIEWER 10 - plan.pdf - Viewer"));
        // A rule whose replacement pattern does not match is passed over; the first that matches wins.
        Assert.Contains("name=first x group=first x", host.Run("document viewer 11 - x - Other"));
        // Without a replacement, fewer than three capture groups give nothing and the next rule is tried;
        // the first non-empty capture is the name, and the document pattern's likewise.
        Assert.Contains("name=Chapter 1 group=Book [Chapter 1]", host.Run("document tool 12 - Book [Chapter 1] - Tool"));
    }

    [Fact]
    public void StoppingTheWatcherWhileItsHandlerWaitsForTheStoppersLockDoesNotDeadlock()
    {
        // As the retriever does: its change handler takes the rules lock, and it stops the watcher under that lock.
        var file = Path.Combine(Directory.CreateTempSubdirectory("ct-watch").FullName, "local", "ct_rules.csv");
        Directory.CreateDirectory(Path.GetDirectoryName(file)!);
        var watcher = new Plugins.CustomTitle.CustomTitleFileWatcher(file);
        var rulesLock = new object();
        using var handlerEntered = new ManualResetEventSlim();
        // The handler signals once it has started, then blocks on the lock that the test thread
        // holds until Stop has returned.
        watcher.Changed += (_, _) => { handlerEntered.Set(); lock (rulesLock) { } };
        watcher.Start();
        lock (rulesLock)
        {
            File.WriteAllText(file, "");
            Assert.True(handlerEntered.Wait(5000));
            // Stop runs on its own thread. If it waited for the blocked handler, Join would time
            // out and fail the test instead of hanging it.
            var stopping = new Thread(watcher.Stop);
            stopping.Start();
            Assert.True(stopping.Join(5000));
        }
    }
}

public class CustomTitleStartAndRecentFileTests(CustomTitleStartAndRecentFileTests.Fixture host) : IClassFixture<CustomTitleStartAndRecentFileTests.Fixture>
{
    public class Fixture() : HostFixture(dataDir =>
    {
        /// <summary>
        /// The rule file goes in DATA's root, not the plug-in's folder, so the first test can check
        /// where the host put it.
        /// </summary>
        File.WriteAllText(Path.Combine(dataDir, "ct_rules.csv"), "notepad\t(.*) - Notepad\t\t\t\t$1\n");
        File.WriteAllText(Path.Combine(dataDir, "settings.json"), """{"CustomTitlePluginEnabled": true}""");
    });

    [Fact]
    public void DeprecatedRuleFileBecomesTheLocalRuleFile()
    {
        Assert.False(File.Exists(Path.Combine(host.DataDir, "ct_rules.csv")));
        // The file reaches the plug-in's folder with its content unchanged.
        Assert.Equal("notepad\t(.*) - Notepad\t\t\t\t$1\n", File.ReadAllText(Path.Combine(host.DataDir, "Plugins.CustomTitle", "ct_rules.csv")));
    }

    [Fact]
    public void RecentFileFromTheJumpListsGivesTheFullPath()
    {
        var config = Directory.CreateTempSubdirectory("jumplists").FullName;
        var directory = Path.Combine(config, "Microsoft", "Windows", "Recent", "AutomaticDestinations");
        Directory.CreateDirectory(directory);
        // Two entries are named report.txt, and the one in C:\Docs has the later day, so its path
        // is the one given.
        WriteJumpList(Path.Combine(directory, "1b4dd67f29cb1962.automaticDestinations-ms"), (@"C:\Old\report.txt", 1), (@"C:\Docs\report.txt", 2), (@"C:\Docs\other.txt", 3));
        var previous = Environment.GetEnvironmentVariable("XDG_CONFIG_HOME");
        Environment.SetEnvironmentVariable("XDG_CONFIG_HOME", config);
        try
        {
            // The command uses this test process's own id.
            Assert.Equal(@"document CustomTitleRetreiver: name=C:\Docs\report.txt group=report.txt type=CustomTitleRetreiver" + "\n",
                host.Run($"document notepad {Environment.ProcessId} - report.txt - Notepad"));
            // A title that names no jump-list entry gives just the rule's capture.
            Assert.Contains("name=new.txt group=new.txt", host.Run($"document notepad {Environment.ProcessId} - new.txt - Notepad"));
        }
        finally
        {
            // This runs in finally, so later tests see the earlier XDG_CONFIG_HOME.
            Environment.SetEnvironmentVariable("XDG_CONFIG_HOME", previous);
        }
    }

    /// <summary>Writes a jump list (DestList version 4) whose entries were last used on the given days.</summary>
    private static void WriteJumpList(string file, params (string Path, int Day)[] entries)
    {
        using var root = RootStorage.Create(file);
        using var stream = root.CreateStream("DestList");
        using var writer = new BinaryWriter(stream, System.Text.Encoding.Unicode);
        // The header is the version, the count and 24 zero bytes: 32 bytes in all, the size the
        // reader skips.
        writer.Write(4);
        writer.Write(entries.Length);
        writer.Write(new byte[24]);
        foreach (var (path, day) in entries)
        {
            // Version 4 means 128 fixed bytes per entry, with the last-use time as a FILETIME at
            // offset 100. The path follows as a UTF-16 character count and its bytes, then 4
            // trailing bytes.
            var fixedPart = new byte[128];
            // Every Day falls in one fixed month, so a larger Day is a later use.
            BitConverter.GetBytes(new DateTime(2026, 1, day, 0, 0, 0, DateTimeKind.Utc).ToFileTimeUtc()).CopyTo(fixedPart, 100);
            writer.Write(fixedPart);
            writer.Write((ushort)path.Length);
            writer.Write(System.Text.Encoding.Unicode.GetBytes(path));
            writer.Write(0);
        }
    }
}
