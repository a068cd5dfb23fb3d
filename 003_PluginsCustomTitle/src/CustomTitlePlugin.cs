/*
 * Sets up the custom-title plugin: the constructor applies the current enable setting to the
 * jump-list retriever, moves a user's local rules file from the data directory to the path the
 * title retriever reports, and writes the bundled default rules text there if no file exists. It
 * then subscribes to settings changes so each later snapshot toggles the retriever again. Dispose
 * ends that subscription and disposes the title retriever.
 */
using System;
using System.Collections.Generic;
using System.IO;
using Finkit.ManicTime.Shared;
using Finkit.ManicTime.Shared.AppSettings;
using Finkit.ManicTime.Shared.Logging;
using Finkit.ManicTime.Shared.Plugins;
using ManicTime.Client.Tracker.EventTracking.Publishers.ApplicationTracking;
namespace Plugins.CustomTitle;

/// <summary>
/// Plugin that allows to specify custom name that is displayed in timeline instead of raw title (for example powershell
/// and services.msc).
/// </summary>
[Plugin]
public class CustomTitlePlugin: IDisposable
{
    private readonly CustomTitleRetreiver customTitleRetreiver;
    private readonly JumpListRecentFileRetriever jumpListRecentFileRetriever;
    private readonly IDisposable settingsSubscription;
    public CustomTitlePlugin(GlobalAppSettings appSettings, JumpListRecentFileRetriever jumpListRecentFileRetriever, CustomTitleRetreiver customTitleRetreiver)
    {
        // jump list retreiver
        this.jumpListRecentFileRetriever = jumpListRecentFileRetriever;

        var settings = appSettings.GetSnapshot();

        // custom title
        this.customTitleRetreiver = customTitleRetreiver;

        // The move runs before the existence check, so an edited rules file is moved into place
        // rather than replaced by a freshly written default.
        UpdateTitleRetreivingSettings(settings);
        MoveLocalRulesFile(Path.Combine(settings.DataDir(), UpgradeManager.UserLocalRulesFileName), this.customTitleRetreiver.GetLocalRulesFilePath());
        EnsureLocalRulesFileExists(this.customTitleRetreiver.GetLocalRulesFilePath());

        // The subscription handle is kept so Dispose can end it.
        this.settingsSubscription = appSettings.SafeSubscribe<IGlobalAppSettingsSnapshot>(UpdateTitleRetreivingSettings);
    }

    private void UpdateTitleRetreivingSettings(IGlobalAppSettingsSnapshot appSettings)
    {
        // A missing setting gives null, which GetValueOrDefault turns into false, so the retriever
        // stays disabled.
        var isEnabled = appSettings.Get<bool?>(SettingNames.IsCustomTitlePluginEnabled);
        this.jumpListRecentFileRetriever.SetIsEnabled(isEnabled.GetValueOrDefault());
    }

    private void MoveLocalRulesFile(string filePath, string targetFilePath)
    {
        // Any IO failure is logged and swallowed, so plugin construction continues.
        try 
        {
            if (File.Exists(filePath))
            {
                // An old file that still matches the bundled default holds no user edits, so it is
                // only deleted.
                if (File.ReadAllText(filePath) == Resource.Text)
                {
                    File.Delete(filePath);
                }
                else if (!File.Exists(targetFilePath))
                {
                    CreateDirectoryForFile(targetFilePath);
                    File.Move(filePath, targetFilePath);
                }
                else if (File.ReadAllText(targetFilePath) == Resource.Text)
                {
                    File.Delete(targetFilePath); 
                    File.Move(filePath, targetFilePath);
                }
            }
        }
        catch (Exception ex)
        {
            ApplicationLog.WriteError(ex);
        }
    }

    private void EnsureLocalRulesFileExists(string filePath)
    {
        try
        {
            if (!File.Exists(filePath))
            {
                CreateDirectoryForFile(filePath);
                File.WriteAllText(filePath, Resource.Text);
                ApplicationLog.WriteInfo("Found original local rules file: {0}", filePath);
            }
        }
        catch (Exception ex)
        {
            ApplicationLog.WriteError(ex);
        }
    }

    private static void CreateDirectoryForFile(string filePath)
    {
        var directoryPath = Path.GetDirectoryName(filePath);
        // Path.GetDirectoryName returns null for a root path, and then no directory is created.
        if (directoryPath != null)
        {
            if (!Directory.Exists(directoryPath))
            {
                Directory.CreateDirectory(directoryPath);
            }
        }
    }

    public void Dispose()
    {
        this.settingsSubscription.Dispose();
        this.customTitleRetreiver.Dispose();
    }
}
