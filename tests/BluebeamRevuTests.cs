/*
 * Tests the retriever that turns a window title into a full path by matching the title against the
 * recent-file list kept for each major version. WriteRecentList writes that list with a
 * BinaryWriter under a temporary home, and Run points HOME there only while one command runs. The
 * home is static and shared by every test of the class, so each test uses its own version number
 * and the lists stay apart.
 */
using Xunit;

namespace Tests;

public class BluebeamRevuTests(HostFixture host) : IClassFixture<HostFixture>
{
    private static readonly string Home = Directory.CreateTempSubdirectory("revu-home").FullName;

    /// <summary>Writes Revu's recent-file list for a major version under the test's documents folder.</summary>
    private static string WriteRecentList(int version, params (string Directory, string FileName, DateTime Modified)[] records)
    {
        // For version 21 the folder is ".021", because the interpolation puts a zero before the
        // number.
        var file = Path.Combine(Home, "Documents", $".0{version}", "Settings.dat");
        Directory.CreateDirectory(Path.GetDirectoryName(file)!);
        using (var writer = new BinaryWriter(File.Create(file)))
        {
            // Header: a uint, a long and the record count as a uint.
            writer.Write(1u);
            writer.Write(0L);
            writer.Write((uint)records.Length);
            // Each record: a long, a bool, the length-prefixed file name and then the directory,
            // the ticks of its time, an int and two strings.
            foreach (var (directory, fileName, modified) in records)
            {
                writer.Write(0L);
                writer.Write(true);
                writer.Write(fileName);
                writer.Write(directory);
                writer.Write(modified.Ticks);
                writer.Write(1);
                writer.Write("");
                writer.Write(" ");
            }
        }
        return file;
    }

    /// <summary>Runs a command with the documents folder of the test's own home.</summary>
    private string Run(string line)
    {
        var home = Environment.GetEnvironmentVariable("HOME");
        Environment.SetEnvironmentVariable("HOME", Home);
        try
        {
            return host.Run(line);
        }
        finally
        {
            // This runs in finally, so a failing command does not leave HOME pointing at the test
            // folder for later tests.
            Environment.SetEnvironmentVariable("HOME", home);
        }
    }

    [Fact]
    public void TitleNamingARecentFileGivesItsFullPath()
    {
        // Two entries share the name Plan.pdf, and the one in /new has the later time, so a title
        // naming Plan.pdf resolves to it.
        WriteRecentList(21,
            ("/plans", "Site.pdf", new DateTime(2026, 3, 1)),
            ("/old", "Plan.pdf", new DateTime(2026, 3, 1)),
            ("/new", "Plan.pdf", new DateTime(2026, 5, 1)));

        Assert.Equal("document BluebeamRevuRetriever: name=/new/Plan.pdf group=Plan.pdf type=File\n", Run("document Revu.exe 10 21 Plan - Bluebeam Revu x64"));
        // The process name is upper-case and the name comes after the separator with a trailing
        // asterisk, yet it still resolves to Site.pdf.
        Assert.Equal("document BluebeamRevuRetriever: name=/plans/Site.pdf group=Site.pdf type=File\n", Run("document BLUEBEAM.EXE 10 21 Bluebeam Revu x64 - Site*"));
        Assert.Equal("", Run("document Revu.exe 10 21 Other - Bluebeam Revu x64"));
    }

    [Fact]
    public void OtherProcessesMissingVersionAndMissingListGiveNothing()
    {
        WriteRecentList(20, ("/plans", "Site.pdf", new DateTime(2026, 3, 1)));

        Assert.Equal("", Run("document notepad.exe 10 20 Site - Bluebeam Revu"));
        // The token after the process id selects the list's version. "-" gives no version, and no
        // list is written for 19.
        Assert.Equal("", Run("document Revu.exe 10 - Site - Bluebeam Revu"));
        Assert.Equal("", Run("document Revu.exe 10 19 Site - Bluebeam Revu"));
    }

    [Fact]
    public void ListIsReadAgainOnlyWhenItsWriteTimeChanged()
    {
        var file = WriteRecentList(22, ("/a", "Plan.pdf", new DateTime(2026, 3, 1)));
        var writeTime = File.GetLastWriteTimeUtc(file);
        Assert.Contains("name=/a/Plan.pdf", Run("document Revu.exe 10 22 Revu 22 - Plan"));

        WriteRecentList(22, ("/b", "Plan.pdf", new DateTime(2026, 3, 1)));
        // Restoring the old write time hides the rewrite, so the cached /a list is still used.
        // Only the time a minute later makes the retriever read /b.
        File.SetLastWriteTimeUtc(file, writeTime);
        Assert.Contains("name=/a/Plan.pdf", Run("document Revu.exe 10 22 Revu 22 - Plan"));

        File.SetLastWriteTimeUtc(file, writeTime.AddMinutes(1));
        Assert.Contains("name=/b/Plan.pdf", Run("document Revu.exe 10 22 Revu 22 - Plan"));
    }
}
