using System.Text.RegularExpressions;

namespace Plugins.BluebeamRevu
{
    /// <summary>
    /// Revu's window-title forms; each pattern's one capture group holds the document name as the
    /// title shows it (without extension, with a trailing '*' when modified).
    /// </summary>
    internal static class RegularExpressions
    {
        /// <summary>The name first: "Plan* - Bluebeam Revu x64".</summary>
        public static readonly Regex WindowPart1 = new(@"^(.+) - (?:Bluebeam )?Revu\b");

        /// <summary>The program first: "Bluebeam Revu x64 - Plan*" or "Revu 21 - Plan".</summary>
        public static readonly Regex WindowPart2 = new(@"^(?:Bluebeam )?Revu\b[^-]* - (.+)$");
    }
}
