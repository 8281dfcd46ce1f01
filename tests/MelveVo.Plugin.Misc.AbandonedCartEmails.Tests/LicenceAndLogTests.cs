/*
 * Checks the plug-in's licence handling and its debug log from the settings controller down to the
 * log file. A local server built by RefusingLicenseServer answers the licence calls, and its bound
 * address is passed to TestHost as the licence-server URL. Each test starts its own host and then
 * either calls a settings controller action or publishes an event. It then checks the view model,
 * the notifications taken from NotificationService, the debug and error lists of the resolved
 * TestDataPlugin, and the log text. The log path comes from a new ZENDATRALogger rather than from
 * the host, so tests delete or clear the file before they write to it.
 */
using System.Text;
using MelveVo.Plugin.Misc.AbandonedCartEmails.Controllers;
using MelveVo.Plugin.Misc.AbandonedCartEmails.Logger;
using MelveVo.Plugin.Misc.AbandonedCartEmails.Models;
using Microsoft.AspNetCore.Builder;
using Microsoft.AspNetCore.Mvc;
using Microsoft.Extensions.DependencyInjection;
using Nop.Core.Events;
using Nop.Services.Messages;
using Nop.Services.Orders;
using Nop.Web.Areas.Admin.Models.Common;

namespace MelveVo.Plugin.Misc.AbandonedCartEmails.Tests;

public class LicenceAndLogTests
{
    /// <summary>
    /// Exact text of the not-licensed error. The system-warning test expects the same text after a
    /// plug-in name prefix.
    /// </summary>
    private const string NotLicensed = "The plugin is not licensed: enter a serial number or extend the trial on the settings page.";

    private static async Task<(WebApplication Server, TestHost Host)> StartWithLicenceServerAsync()
    {
        // Port 0 lets the operating system pick a free port. The server must be started before
        // server.Urls holds the real bound address that the host is given.
        var server = RefusingLicenseServer.Build(new[] { "--urls", "http://127.0.0.1:0" });
        await server.StartAsync();
        return (server, await TestHost.StartAsync(server.Urls.First()));
    }

    /// <summary>
    /// Fails if the file does not exist, so a test that reads the log must leave the file in place,
    /// even if it is empty.
    /// </summary>
    private static string ReadLog() => Encoding.UTF8.GetString(File.ReadAllBytes(new ZENDATRALogger().GetLogFilePath()));

    [Fact]
    public async Task LicenceStatus_SettingsPageShowsTheRefusedStatusAndSavingReRegistersTheSerial()
    {
        var (server, host) = await StartWithLicenceServerAsync();
        // Disposal runs in reverse order of declaration, so the host is disposed before the
        // licence server it talks to.
        await using var _ = server;
        using var __ = host;

        var controller = host.Controller<AbandonedCartEmailsSettingsController>();
        // Posting a model that carries only a serial makes Configure register that serial again
        // before it builds the view. The refused answer leaves the status NotRegistered and the
        // trial end empty.
        var model = (ConfigureModel)Assert.IsType<ViewResult>(await controller.Configure(new ConfigureModel { SerialNumber = "SN-42" })).Model;

        Assert.Equal((LicenseStatus.NotRegistered, "http://shop.test/", string.Empty), (model.LicenseStatus, model.StoreUrl, model.TrialPeriodEnd));
        Assert.Contains((NotifyType.Error, NotLicensed), host.Resolve<NotificationService>().TakeNotifications());
        // Taken from the controller's own request services, so the lists checked are the ones the
        // action wrote to.
        var licence = controller.HttpContext.RequestServices.GetRequiredService<TestDataPlugin>();
        Assert.Contains("\"serialNumber\":\"SN-42\"", licence.GetDebug());
        Assert.Contains("=> 403", licence.GetDebug());
        // Exactly one error, and it names the /register call. The two checks above show that the
        // request body and the 403 reply were both recorded.
        Assert.StartsWith("The licence server refused the request (/register)", Assert.Single(licence.GetErrors()));
    }

    [Fact]
    public async Task ExtendTrial_ShowsTheRefusalAndLogsTheExchangeWhenDebugging()
    {
        var (server, host) = await StartWithLicenceServerAsync();
        await using var _ = server;
        using var __ = host;
        // Clearing first means "licence trial:" can only come from this run.
        new ZENDATRALogger().ClearLogFile();
        // The flag must be on before ExtendTrial runs, or the exchange is not logged.
        await host.ChangeSettingsAsync(settings => settings.showDebugInfo = true);

        // Even when the server refuses, the action redirects back to Configure and reports the
        // refusal through a notification.
        var result = Assert.IsType<RedirectToActionResult>(await host.Controller<AbandonedCartEmailsSettingsController>().ExtendTrial());

        Assert.Equal(("Configure", "AbandonedCartEmailsSettings"), (result.ActionName, result.ControllerName));
        var (type, message) = Assert.Single(host.Resolve<NotificationService>().TakeNotifications());
        Assert.Equal(NotifyType.Error, type);
        Assert.StartsWith("The licence server refused the request (/trial)", message);
        Assert.Contains("licence trial:", ReadLog());
    }

    [Fact]
    public async Task ExtendTrial_ReportsAnUnreachableServer()
    {
        // No server is started at this address, so the call fails when it tries to connect. The
        // expected message is then the unreachable one, not a refusal.
        using var host = await TestHost.StartAsync("http://127.0.0.1:1/");

        await host.Controller<AbandonedCartEmailsSettingsController>().ExtendTrial();

        Assert.StartsWith("The licence server could not be reached", Assert.Single(host.Resolve<NotificationService>().TakeNotifications()).Message);
    }

    [Fact]
    public async Task LicenceWarning_IsAddedToTheSystemWarningsWhileNotLicensed()
    {
        using var host = await TestHost.StartAsync();
        var warnings = new SystemWarningCreatedEvent();

        // Publishing a fresh event lets the plug-in add to its SystemWarnings list. With no
        // licence server configured, exactly one warning is expected.
        await host.Resolve<IEventPublisher>().PublishAsync(warnings);

        var warning = Assert.Single(warnings.SystemWarnings);
        Assert.Equal($"melvevo.Misc.AbandonedCartEmails Plugin: {NotLicensed}", warning.Text);
    }

    [Fact]
    public async Task DebugLog_IsWrittenOnlyWithTheFlagAndIsDownloadedAndCleared()
    {
        using var host = await TestHost.StartAsync();
        // The file is deleted rather than cleared, so that GetLogFile finds no file at first and
        // redirects.
        File.Delete(new ZENDATRALogger().GetLogFilePath());
        var customer = await host.CustomerAsync("jane@shop.test");
        var cart = host.Resolve<IShoppingCartService>();

        await cart.AddToCartAsync(customer.Id, 10, 1, 1);
        await host.RunTaskAsync();
        // With showDebugInfo off, the task run writes nothing, so there is still no file and the
        // download action redirects.
        Assert.IsType<RedirectToActionResult>(await host.Controller<AbandonedCartEmailsSettingsController>().GetLogFile());

        await host.ChangeSettingsAsync(settings => settings.showDebugInfo = true);
        await cart.AddToCartAsync(customer.Id, 11, 1, 1);
        await host.RunTaskAsync();
        // With the flag on, the same call returns the file itself.
        var file = Assert.IsType<FileContentResult>(await host.Controller<AbandonedCartEmailsSettingsController>().GetLogFile());
        // Splitting on newlines and dropping empty entries keeps a trailing newline from counting
        // as a line.
        var lines = Encoding.UTF8.GetString(file.FileContents).Split('\n', StringSplitOptions.RemoveEmptyEntries);
        // Exactly two lines shows that nothing was logged while the flag was off. The second line
        // comes from the plug-in being disabled, which is the installed default.
        Assert.Equal(("ZENDATRA_AbandonedCartEmails.log", 2), (file.FileDownloadName, lines.Length));
        Assert.Contains("CreatedOnUtc was updated", lines[0]);
        Assert.Contains("Task: ACE disabled for store=1", lines[1]);

        Assert.IsType<RedirectToActionResult>(await host.Controller<AbandonedCartEmailsSettingsController>().ClearLogFile());
        // ClearLogFile must leave the file in place and empty, because ReadLog would throw on a
        // missing file.
        Assert.Empty(ReadLog());
    }
}
