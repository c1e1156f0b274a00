namespace Plugins.CustomTitle
{
    public static class Resource
    {
        /// <summary>
        /// The text of a new rule file: only lines the loader skips, naming the tab-separated columns it
        /// reads.
        /// </summary>
        public const string EmptyFileContent =
            "Plugins.CustomTitle rules: one rule a line, columns separated by tabs.\n" +
            "Plugins.CustomTitle columns: 1 process name, 2 title pattern, 6 title replacement, 8 document pattern, 9 document replacement; columns 3, 4, 5 and 7 are not read.\n";
    }
}
