/*
 * Sets up a custom-title plugin. The configurator builds one jump-list retriever and one title
 * retriever that holds it. Each is registered as a ready-made singleton, so the plugin is injected
 * with those same objects. When the plugin is constructed, it moves a legacy local rules file to
 * the retriever's rules path and creates that file with the default rules if it is missing. It
 * then applies the jump-list setting now and again on each settings change it is subscribed to.
 * Disposal ends that subscription and disposes the title retriever.
 */
using Finkit.ManicTime.Shared;
using Finkit.ManicTime.Shared.AppSettings;
using Finkit.ManicTime.Shared.Logging;
using Finkit.ManicTime.Shared.Plugins;
using Finkit.ManicTime.Shared.Plugins.ServiceProviders.Manager;
using ManicTime;
using ManicTime.Client.Tracker.EventTracking.Publishers.ApplicationTracking;
using Microsoft.Extensions.DependencyInjection;

using System;
using System.Diagnostics.CodeAnalysis;
using System.IO;

namespace Plugins.CustomTitle;

[Plugin]
public class CustomTitlePlugin : IDisposable
{
    private readonly CustomTitleRetreiver customTitleRetreiver;
    private readonly JumpListRecentFileRetriever jumpListRecentFileRetriever;
    private readonly IDisposable settingsSubscription;

    public CustomTitlePlugin(
        GlobalAppSettings appSettings,
        JumpListRecentFileRetriever jumpListRecentFileRetriever,
        CustomTitleRetreiver customTitleRetreiver)
    {
        this.jumpListRecentFileRetriever = jumpListRecentFileRetriever;
        this.customTitleRetreiver = customTitleRetreiver;

        var settings = appSettings.GetSnapshot();

        // Migration runs before the default file is written, so a customised legacy file can take
        // its place without first replacing a freshly created default.
        MigrateLegacyRuleFile(
            Path.Combine(settings.DataDir(), "custom_rules_local.txt"),
            this.customTitleRetreiver.GetLocalRulesFilePath());

        EnsureLocalRulesFile(this.customTitleRetreiver.GetLocalRulesFilePath());

        // The current snapshot is applied directly, so the retriever is configured before the
        // constructor returns.
        SetupSettings(settings);

        settingsSubscription = appSettings.SafeSubscribe<IGlobalAppSettingsSnapshot>(SetupSettings);
    }

    private void SetupSettings(IGlobalAppSettingsSnapshot settings)
    {
        // A missing or null setting becomes false through GetValueOrDefault, so jump-list support
        // stays off unless the setting is true.
        bool? isJumpListEnabled = settings.Get<bool?>("jump_list_app_support_enabled");

        bool enabled = isJumpListEnabled.GetValueOrDefault();
        this.jumpListRecentFileRetriever.SetIsEnabled(enabled);
    }

    /// <summary>
    /// Outcomes are as follows: no legacy file does nothing, and a default legacy file is deleted.
    /// With no destination file, the legacy file is moved there. A customised destination leaves
    /// the legacy file untouched, and a default destination is replaced by it. Any exception is
    /// logged and swallowed, so plugin construction continues.
    /// </summary>
    private void MigrateLegacyRuleFile(
        string legacyPath,
        string newPath)
    {
        try
        {
            if (!File.Exists(legacyPath))
            {
                return;
            }

            // Legacy content that is still the default carries nothing worth keeping.
            if (File.ReadAllText(legacyPath) == Resource.InitialCustomRules)
            {
                File.Delete(legacyPath);
                return;
            }

            if (!File.Exists(newPath))
            {
                // File.Move needs the target directory to exist, so the directory is created
                // first.
                EnsureDirectory(newPath);
                File.Move(legacyPath, newPath);
                return;
            }

            // Only a destination that still holds the default content is replaced.
            if (File.ReadAllText(newPath) != Resource.InitialCustomRules)
            {
                return;
            }

            // File.Move without an overwrite flag fails when the target exists, so the default
            // destination is deleted first.
            File.Delete(newPath);
            File.Move(legacyPath, newPath);
        }
        catch (Exception e)
        {
            ApplicationLog.WriteError(e);
        }
    }

    private void EnsureLocalRulesFile(
        string filePath)
    {
        try
        {
            if (File.Exists(filePath))
            {
                return;
            }

            EnsureDirectory(filePath);
            File.WriteAllText(filePath, Resource.InitialCustomRules);
            ApplicationLog.WriteInfo("Created local custom rules file {0}", filePath);
        }
        catch (Exception e)
        {
            ApplicationLog.WriteError(e);
        }
    }

    private static void EnsureDirectory(string filePath)
    {
        string directory = Path.GetDirectoryName(filePath);

        if (directory != null && !Directory.Exists(directory))
        {
            Directory.CreateDirectory(directory);
        }
    }

    public void Dispose()
    {
        settingsSubscription.Dispose();
        customTitleRetreiver.Dispose();
    }
}

public class CustomTitlePluginServiceConfigurator : IServiceConfigurator
{
    private readonly PluginContext pluginContext;

    public CustomTitlePluginServiceConfigurator(PluginContext pluginContext)
    {
        this.pluginContext = pluginContext;
    }

    public void ConfigureServices(IServiceCollection services)
    {
        // Because this single instance is both handed to the title retriever and registered, the
        // plugin's SetIsEnabled calls reach the instance the title retriever uses.
        JumpListRecentFileRetriever jumpListRecentFileRetriever = new JumpListRecentFileRetriever();

        CustomTitleRetreiver customTitleRetreiver = new CustomTitleRetreiver(
            pluginContext.AssemblyDir,
            pluginContext.ContentDir,

            jumpListRecentFileRetriever);

        // The same object is registered under the interface and its concrete type, so both resolve
        // to the instance the plugin disposes.
        services.AddSingleton<IDocumentRetreiver>(customTitleRetreiver);
        services.AddSingleton(jumpListRecentFileRetriever);
        services.AddSingleton(customTitleRetreiver);
    }
}
