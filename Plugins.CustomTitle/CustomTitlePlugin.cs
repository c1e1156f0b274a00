/*
 * Ties the plugin's title and jump-list retrievers to the global app settings and prepares the
 * local rules file when the plugin is constructed. The constructor subscribes to settings changes
 * and then applies the current snapshot directly, so the jump-list retriever's enabled flag is set
 * before any change arrives. It then tries to move a rules file from a deprecated location in the
 * data directory to the path the title retriever reports. After that it writes the empty template
 * to that path if no file is there yet. Dispose ends the settings subscription and disposes the
 * title retriever.
 */
using System;
using System.Diagnostics.CodeAnalysis;
using System.IO;
using Finkit.ManicTime.Shared;
using Finkit.ManicTime.Shared.AppSettings;
using Finkit.ManicTime.Shared.Logging;
using Finkit.ManicTime.Shared.Plugins;
using JetBrains.Annotations;

namespace Plugins.CustomTitle
{
    [Plugin]
    [PublicAPI]
    [SuppressMessage("Minor Bug", "S3885:\"Assembly.Load\" should be used", Justification = "This is plugin initialization, no need to check if assembly is (not) signed.")]
    public class CustomTitlePlugin : IDisposable
    {
        private readonly CustomTitleRetreiver _customTitleRetreiver;
        private readonly JumpListRecentFileRetriever _jumpListRecentFileRetriever;
        private readonly IDisposable _appSettingsSubscription;

        public CustomTitlePlugin(GlobalAppSettings appSettings, JumpListRecentFileRetriever jumpListRecentFileRetriever, CustomTitleRetreiver customTitleRetreiver)
        {
            _jumpListRecentFileRetriever = jumpListRecentFileRetriever;
            _customTitleRetreiver = customTitleRetreiver;

            _appSettingsSubscription = appSettings.SafeSubscribe(OnAppSettingsChanged);

            IGlobalAppSettingsSnapshot appSettingsSnapshot = appSettings.GetSnapshot();
            // The subscription only reacts to later changes, so the current value is applied here
            // explicitly.
            OnAppSettingsChanged(appSettingsSnapshot);

            MigrateDeprecatedLocalRuleFile(Path.Combine(appSettingsSnapshot.DataDir(), Consts.DeprecatedLocalRuleFileName), _customTitleRetreiver.GetLocalRulesFilePath());
            EnsureLocalRuleFileExists(_customTitleRetreiver.GetLocalRulesFilePath());
        }

        private void OnAppSettingsChanged(IGlobalAppSettingsSnapshot appSettings)
        {
            // A missing setting reads as null, which GetValueOrDefault turns into false, so the
            // retriever stays disabled unless the setting is explicitly true.
            var enabled = appSettings.Get<bool?>(Consts.CustomTitlePluginEnabled);
            _jumpListRecentFileRetriever.SetIsEnabled(enabled.GetValueOrDefault());
        }

        /// <summary>
        /// Cases in order: no deprecated file does nothing; a deprecated file holding only the
        /// empty template is deleted; no current file means the deprecated one is moved in; a
        /// current file holding only the template is replaced by the deprecated one. Any exception
        /// is logged rather than thrown, so plugin construction continues.
        /// </summary>
        private void MigrateDeprecatedLocalRuleFile(string deprecatedLocalRuleFilePath, string localRuleFilePath)
        {
            try
            {
                if (!File.Exists(deprecatedLocalRuleFilePath))
                    return;

                if (File.ReadAllText(deprecatedLocalRuleFilePath) == Resource.EmptyFileContent)
                {
                    File.Delete(deprecatedLocalRuleFilePath);
                    return;
                }

                if (!File.Exists(localRuleFilePath))
                {
                    MoveDeprecatedLocalRuleFile();
                    return;
                }

                if (File.ReadAllText(localRuleFilePath) == Resource.EmptyFileContent)
                {
                    File.Delete(localRuleFilePath);
                    MoveDeprecatedLocalRuleFile();
                    return;
                }

                // Both files hold non-template content, so both are left untouched and the current
                // file keeps its rules.
                return;

                void MoveDeprecatedLocalRuleFile()
                {
                    // The target directory may not exist yet, and File.Move throws in that case.
                    EnsureDirectoryExists(localRuleFilePath);
                    File.Move(deprecatedLocalRuleFilePath, localRuleFilePath);
                }
            }
            catch (Exception ex)
            {
                ApplicationLog.WriteError(ex);
            }
        }

        private void EnsureLocalRuleFileExists(string localRuleFilePath)
        {
            try
            {
                if (File.Exists(localRuleFilePath))
                    return;

                EnsureDirectoryExists(localRuleFilePath);
                File.WriteAllText(localRuleFilePath, Resource.EmptyFileContent);
                // This runs only when a new template file was actually written.
                ApplicationLog.WriteInfo(Consts.TemporaryRulesFilePathDirectoryExists, localRuleFilePath);
            }
            catch (Exception ex)
            {
                ApplicationLog.WriteError(ex);
            }
        }

        private static void EnsureDirectoryExists(string filePath)
        {
            string? directory = Path.GetDirectoryName(filePath);
            // GetDirectoryName returns null for a root path, and then there is no directory to
            // create.
            if (directory == null || Directory.Exists(directory))
                return;
            Directory.CreateDirectory(directory);
        }

        public void Dispose()
        {
            _appSettingsSubscription.Dispose();
            _customTitleRetreiver.Dispose();
        }
    }
}
