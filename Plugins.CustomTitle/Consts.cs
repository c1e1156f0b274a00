namespace Plugins.CustomTitle
{
    public static class Consts
    {
        /// <summary>The local rule file's name in the data folder, where older versions kept it.</summary>
        public const string DeprecatedLocalRuleFileName = "ct_rules.csv";

        /// <summary>The settings key that turns the recent-file (jump list) lookup on.</summary>
        public const string CustomTitlePluginEnabled = "CustomTitlePluginEnabled";

        /// <summary>Log format; {0} is the path of the rule file that was created.</summary>
        public const string TemporaryRulesFilePathDirectoryExists = "Created an empty custom title rule file at {0}";
    }
}
