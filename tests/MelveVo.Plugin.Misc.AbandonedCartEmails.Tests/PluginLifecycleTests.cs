using AutoMapper;
using MelveVo.Plugin.Misc.AbandonedCartEmails.Domain;
using MelveVo.Plugin.Misc.AbandonedCartEmails.Models;
using Nop.Core.Domain.Configuration;
using Nop.Core.Domain.Localization;
using Nop.Core.Domain.Messages;
using Nop.Core.Domain.ScheduleTasks;
using Nop.Data;
using Nop.Services.Plugins;

namespace MelveVo.Plugin.Misc.AbandonedCartEmails.Tests;

public class PluginLifecycleTests
{
    /// <summary>
    /// Table name as the plug-in creates it, passed as the $table parameter of every query.
    /// </summary>
    private const string Table = "ZENDATRA_AbandonedCartItem";
    /// <summary>
    /// sql IS NOT NULL leaves out SQLite's automatic indexes for primary-key and unique
    /// constraints, keeping only explicitly created ones. Ordering by name lets the result be
    /// compared directly with a sorted array.
    /// </summary>
    private const string IndexesSql = "SELECT name FROM sqlite_master WHERE type = 'index' AND tbl_name = $table AND sql IS NOT NULL ORDER BY name";

    private static async Task<int> CountAsync<T>(TestHost host, Func<T, bool> where) where T : Nop.Core.BaseEntity =>
        (await host.Repository<T>().Table.ToListAsync()).Count(where);

    [Fact]
    public async Task Install_CreatesTableSettingsTaskTemplatesAndResources()
    {
        using var host = await TestHost.StartAsync();

        var columns = host.Query("SELECT name FROM pragma_table_info($table)", Table);
        Assert.Equal(new[] { "AbandonedCartSinceUtc", "AbandonedCartStatusId", "Attempts", "CreatedOnUtc", "CustomerId", "Id", "Message1Id", "Message2Id",
            "Message3Id", "OrderId", "ProductId", "RuleSequenceId", "ShoppingCartItemId", "Status", "StoreId" }, columns.Order());
        // Four explicit indexes. The upgrade test drops the two IX_ZENDATRA_ACI ones together with
        // the "add indexes" migration record and expects both back after a restart.
        Assert.Equal(new[] { "IX_AbandonedCartEmail_CustomerId_AbandonedCartSinceUtc", "IX_AbandonedCartEmail_StoreId_RuleSequenceId_CustomerId",
            "IX_ZENDATRA_ACI_Customer_Since", "IX_ZENDATRA_ACI_Rule_Customer_Product" }, host.Query(IndexesSql, Table));

        // Used here only to read the installed settings. The delegate changes nothing, so the save
        // writes the same values back.
        await host.ChangeSettingsAsync(settings =>
        {
            // Enabled is false by default, so no reminder is sent until an administrator switches
            // the plug-in on.
            Assert.Equal((104, 60, false), (settings.Version, settings.ClearMessageDays, settings.Enabled));
            Assert.Equal((4, PeriodTime.Hours, 1, PeriodTime.Days, 3, PeriodTime.Days),
                (settings.WaitTime1, settings.PeriodTime1, settings.WaitTime2, settings.PeriodTime2, settings.WaitTime3, settings.PeriodTime3));
        });

        // The install adds exactly one schedule task, running every 900 seconds, which is 15
        // minutes.
        var task = Assert.Single(await host.Repository<ScheduleTask>().Table.ToListAsync());
        Assert.Equal(("Abandoned cart resending task", 900, AbandonedCartEmailsDefaults.TaskType, true), (task.Name, task.Seconds, task.Type, task.Enabled));
        // The three active templates are listed in insertion order and must match the plug-in's
        // three template names in slot order.
        Assert.Equal(new[] { AbandonedCartEmailsDefaults.MessageTemplateName1, AbandonedCartEmailsDefaults.MessageTemplateName2, AbandonedCartEmailsDefaults.MessageTemplateName3 },
            (await host.Repository<MessageTemplate>().Table.ToListAsync()).Where(t => t.IsActive).Select(t => t.Name));
        Assert.Equal("Abandoned cart emails", await host.Resolve<Nop.Services.Localization.ILocalizationService>().GetResourceAsync("MelveVo.Plugin.Misc.AbandonedCartEmails"));
    }

    [Fact]
    public async Task StartAfterUpdate_RunsIndexMigrationAndRaisesSettingsVersion()
    {
        string databasePath;
        using (var host = await TestHost.StartAsync(databasePath: Path.Combine(Path.GetTempPath(), $"ace-update-{Guid.NewGuid():N}.db")))
        {
            databasePath = host.DatabasePath;
            // as a database of release 1.00: no Update migration applied, version 100, no resources
            host.Query("DROP INDEX IX_ZENDATRA_ACI_Customer_Since", Table);
            host.Query("DROP INDEX IX_ZENDATRA_ACI_Rule_Customer_Product", Table);
            // FluentMigrator records applied migrations in VersionInfo. Deleting the "add indexes"
            // entry makes that migration count as not applied.
            host.Query("DELETE FROM VersionInfo WHERE Description LIKE '%add indexes'", Table);
            await host.ChangeSettingsAsync(settings => settings.Version = 100);
            var record = await host.Repository<InstalledPlugin>().Table.FirstOrDefaultAsync();
            record.Version = "1.00";
            await host.Repository<InstalledPlugin>().UpdateAsync(record);
            // Removes the enum resources. The second host is expected to have seven of them.
            await host.Repository<LocaleStringResource>().DeleteAsync(await host.Repository<LocaleStringResource>().Table.Where(r => r.ResourceName.StartsWith("enums.")).ToListAsync());
            // Only the two indexes from table creation are left.
            Assert.Equal(2, host.Query(IndexesSql, Table).Count);
        }

        using var restarted = await TestHost.StartAsync(databasePath: databasePath);

        // The second host must show all four indexes, settings version 104, installed version
        // "1.04", and seven enum resources that resolve AbandonedCartStatus.Sent to "Sent".
        Assert.Equal(4, restarted.Query(IndexesSql, Table).Count);
        await restarted.ChangeSettingsAsync(settings => Assert.Equal(104, settings.Version));
        Assert.Equal("1.04", (await restarted.Repository<InstalledPlugin>().Table.FirstOrDefaultAsync()).Version);
        Assert.Equal("Sent", await restarted.Resolve<Nop.Services.Localization.ILocalizationService>().GetLocalizedEnumAsync(AbandonedCartStatus.Sent));
        Assert.Equal(7, await CountAsync<LocaleStringResource>(restarted, r => r.ResourceName.StartsWith("enums.")));
    }

    [Fact]
    public async Task Uninstall_RemovesEverythingAndReinstallWorks()
    {
        using var host = await TestHost.StartAsync();
        var pluginService = (PluginService)host.Resolve<IPluginService>();
        var descriptor = await pluginService.GetPluginDescriptorBySystemNameAsync<IPlugin>(PluginLog.SystemName);
        // Counted before uninstalling, so the reinstall can be checked to restore exactly as many
        // resources.
        var resources = await CountAsync<LocaleStringResource>(host, _ => true);

        await pluginService.UninstallPluginAsync(descriptor);

        Assert.Empty(host.Query("SELECT name FROM sqlite_master WHERE name = $table", Table));
        // Only these three admin keys survive. Every other resource belongs to the plug-in and
        // must go.
        Assert.Equal(new[] { "admin.common.all", "admin.customers.customers.guest", "admin.plugins.saved" },
            (await host.Repository<LocaleStringResource>().Table.ToListAsync()).Select(r => r.ResourceName).Order());
        // Setting names are matched by their lower-case settings-class prefix.
        Assert.Equal(0, await CountAsync<Setting>(host, s => s.Name.StartsWith("abandonedcartemailssettings.")));
        Assert.Equal(0, await CountAsync<ScheduleTask>(host, _ => true));
        Assert.Equal(0, await CountAsync<MessageTemplate>(host, _ => true));
        // The descriptor is looked up again so that Installed reflects the uninstall.
        Assert.False((await pluginService.GetPluginDescriptorBySystemNameAsync<IPlugin>(PluginLog.SystemName)).Installed);

        // The descriptor taken before the uninstall is reused for the reinstall.
        await pluginService.InstallPluginAsync(descriptor);

        Assert.Single(host.Query("SELECT name FROM sqlite_master WHERE name = $table", Table));
        Assert.Equal(3, await CountAsync<MessageTemplate>(host, _ => true));
        Assert.Equal(1, await CountAsync<ScheduleTask>(host, _ => true));
        Assert.Equal(resources, await CountAsync<LocaleStringResource>(host, _ => true));
    }

    [Fact]
    public async Task MappingProfile_MapsSettingsToConfigureModelAndBack()
    {
        using var host = await TestHost.StartAsync();
        var mapper = host.Resolve<IMapper>();
        var settings = new AbandonedCartEmailsSettings { Enabled = true, EmailAccountId = 2, WaitTime2 = 5, PeriodTime2 = PeriodTime.Minutes, SerialNumber = "SN-1", Version = 104 };

        var model = mapper.Map<ConfigureModel>(settings);
        // PeriodTime is an enum in the settings and an int in the model, so the mapping converts
        // between the two.
        Assert.Equal((true, 2, 5, (int)PeriodTime.Minutes, "SN-1"), (model.Enabled, model.EmailAccountId, model.WaitTime2, model.PeriodTime2, model.SerialNumber));

        model.WaitTime3 = 9;
        model.PeriodTime3 = (int)PeriodTime.Hours;
        // Maps into an existing object. WaitTime3 and PeriodTime3 come from the model and
        // SerialNumber travels through it. Version stays 7, so the mapping back leaves Version
        // alone.
        var back = mapper.Map(model, new AbandonedCartEmailsSettings { Version = 7 });
        Assert.Equal((true, 9, PeriodTime.Hours, "SN-1", 7), (back.Enabled, back.WaitTime3, back.PeriodTime3, back.SerialNumber, back.Version));
    }
}
