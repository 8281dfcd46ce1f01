/*
 * Drives the plug-in's admin side through a started TestHost: the menu nodes and configuration
 * URL, reading and saving the settings page across store scopes, the abandoned-cart grid with its
 * filters and paging, the cart-details grid and deleting rows. Each test starts its own host and
 * seeds rows straight through repositories or services. It then calls a controller action taken
 * from the host, where a query string such as "?storeScope=1" sets the scope the model reports.
 * Last, it checks the returned view, model or JSON value and the stored rows. SettingRowsAsync and
 * RoutesToAction turn stored settings and menu URLs into values the assertions can compare.
 */
using MelveVo.Plugin.Misc.AbandonedCartEmails.Controllers;
using MelveVo.Plugin.Misc.AbandonedCartEmails.Domain;
using MelveVo.Plugin.Misc.AbandonedCartEmails.Models;
using Microsoft.AspNetCore.Mvc;
using Nop.Core.Domain.Configuration;
using Nop.Core.Domain.Localization;
using Nop.Core.Domain.Messages;
using Nop.Core.Domain.Orders;
using Nop.Core.Domain.Stores;
using Nop.Data;
using Nop.Services.Configuration;
using Nop.Services.Messages;
using Nop.Services.Orders;
using Nop.Services.Plugins;
using Nop.Web.Areas.Admin.Models.ShoppingCart;
using Nop.Web.Framework.Menu;

namespace MelveVo.Plugin.Misc.AbandonedCartEmails.Tests;

public class AdminTests
{
    /// <summary>
    /// Every view the plug-in returns is named by its full path under this folder, so the tests
    /// compare ViewName against this prefix plus the file name.
    /// </summary>
    private const string ViewsPath = "~/Plugins/MelveVo.Plugin.Misc.AbandonedCartEmails/Views/";

    /// <summary>
    /// Reads every setting row and keeps those of one store id whose name starts with the settings
    /// prefix. It sorts them by name and cuts off the first 28 characters, which is the length of
    /// "abandonedcartemailssettings." with its dot. So "abandonedcartemailssettings.waittime1" with
    /// value 9 becomes "waittime1=9". The tests pass store id 0 to read the values shared by all
    /// stores.
    /// </summary>
    private static async Task<List<string>> SettingRowsAsync(TestHost host, int storeId) =>
        (await host.Repository<Setting>().Table.ToListAsync()).Where(s => s.StoreId == storeId && s.Name.StartsWith("abandonedcartemailssettings."))
            .OrderBy(s => s.Name).Select(s => $"{s.Name[28..]}={s.Value}").ToList();

    /// <summary>
    /// The controller type and action that MVC routes a URL "/Admin/{controller}/{action}" to
    /// </summary>
    private static bool RoutesToAction(string url)
    {
        // A relative URL is resolved against a dummy host, and an absolute one keeps its own host,
        // so only the path counts. "/Admin/AbandonedCartEmails/List" splits into Admin,
        // AbandonedCartEmails and List.
        var segments = new Uri(new Uri("http://shop.test/"), url).AbsolutePath.Trim('/').Split('/');
        // The second segment plus "Controller" must name a type in the plug-in assembly's
        // Controllers namespace. An unknown name gives null, which the comparison with true below
        // turns into false.
        var controller = typeof(AbandonedCartEmailsPlugin).Assembly.GetType($"MelveVo.Plugin.Misc.AbandonedCartEmails.Controllers.{segments[1]}Controller");
        // Only the public method name is matched, inherited methods included, so HTTP verb
        // attributes, overloads and custom routes are not checked.
        return segments[0] == "Admin" && controller?.GetMethods().Any(method => method.Name == segments[2]) == true;
    }

    [Fact]
    public async Task Navigation_MenuNodesAndConfigurationUrlLeadToThePluginsPages()
    {
        using var host = await TestHost.StartAsync();
        var pluginService = (PluginService)host.Resolve<IPluginService>();
        // The plug-in object comes from the plug-in service, looked up by its system name, so the
        // menu is built by the registered instance.
        var plugin = (AbandonedCartEmailsPlugin)pluginService.GetPluginInstance(await pluginService.GetPluginDescriptorBySystemNameAsync<IPlugin>(PluginLog.SystemName));
        var root = new SiteMapNode();

        // The root starts empty, so every node checked below was added by the plug-in.
        await plugin.ManageSiteMapAsync(root);

        // Exactly one "Company Management" node must exist among the root's children, and other
        // top-level nodes are allowed. That node must hold exactly one child, the plug-in node.
        var pluginNode = Assert.Single(Assert.Single(root.ChildNodes, node => node.SystemName == "Company Management").ChildNodes);
        Assert.Equal("Abandoned cart emails", pluginNode.Title);
        // The two children must appear in this order, settings first and then the list, and each
        // URL must reach an existing action.
        Assert.Equal(new[] { "Configure: /Admin/AbandonedCartEmailsSettings/Configure", "Abandoned carts: /Admin/AbandonedCartEmails/List" },
            pluginNode.ChildNodes.Select(node => $"{node.Title}: {node.Url}"));
        Assert.All(pluginNode.ChildNodes, node => Assert.True(RoutesToAction(node.Url), node.Url));
        // The configuration URL is absolute. RoutesToAction still accepts it because only its path
        // is inspected.
        Assert.Equal("http://shop.test/Admin/AbandonedCartEmailsSettings/Configure", plugin.GetConfigurationPageUrl());
        Assert.True(RoutesToAction(plugin.GetConfigurationPageUrl()));
    }

    [Fact]
    public async Task SettingsPage_ShowsTheScopesValuesAndReinstallsMissingTemplatesAndResources()
    {
        using var host = await TestHost.StartAsync();
        // Only store 1 gets its own WaitTime2 of 6. In that scope the model should therefore show
        // 6 with the override flag set, while WaitTime1 falls back to 4 and Enabled shows no
        // override.
        await host.Resolve<ISettingService>().SaveSettingAsync(new AbandonedCartEmailsSettings { WaitTime2 = 6 }, settings => settings.WaitTime2, 1);
        var templates = host.Repository<MessageTemplate>();
        // Removing the second message template and every "enums." resource sets up the repair
        // path. Opening the page must put both back, which the three template links and the count
        // of seven checked below confirm.
        await templates.DeleteAsync((await templates.Table.ToListAsync()).First(t => t.Name == AbandonedCartEmailsDefaults.MessageTemplateName2));
        var resources = host.Repository<LocaleStringResource>();
        await resources.DeleteAsync(await resources.Table.Where(r => r.ResourceName.StartsWith("enums.")).ToListAsync());

        var result = Assert.IsType<ViewResult>(await host.Controller<AbandonedCartEmailsSettingsController>("?storeScope=1").Configure());

        Assert.Equal(ViewsPath + "AbandonedCartEmailsSettings.cshtml", result.ViewName);
        var model = Assert.IsType<ConfigureModel>(result.Model);
        Assert.Equal((1, 4, 6, true, false), (model.ActiveStoreScopeConfiguration, model.WaitTime1, model.WaitTime2, model.WaitTime2_OverrideForStore, model.Enabled_OverrideForStore));
        Assert.Equal("Store name (test@mail.com)", Assert.Single(model.AvailableEmailAccounts).Text);
        Assert.Equal(new[] { "Minutes", "Hours", "Days" }, model.AvailablePeriodTimes.Select(item => item.Text));
        var templateIds = (await templates.Table.ToListAsync()).OrderBy(t => t.Name).Select(t => t.Id).ToList();
        // Sorting the templates by name gives the ids that the three edit links must carry, in
        // order. This includes the id of the second template that Configure re-created.
        Assert.Equal(templateIds.Select(id => $"http://localhost/Admin/MessageTemplate/Edit/{id}"), new[] { model.EditTemplateUrl1, model.EditTemplateUrl2, model.EditTemplateUrl3 });
        Assert.Equal(7, (await resources.Table.ToListAsync()).Count(r => r.ResourceName.StartsWith("enums.")));
    }

    [Fact]
    public async Task SaveSettings_StoresPerScopeWithOverridesAndDebugFlagAndSerialForAllStores()
    {
        using var host = await TestHost.StartAsync();
        await host.Repository<Store>().InsertAsync(new Store { Name = "Second store", Url = "http://second.test/" });
        // Store 2's ClearMessageDays of 30 must not leak into the all-stores rows, which still
        // read 60 after the first save.
        await host.Resolve<ISettingService>().SaveSettingAsync(new AbandonedCartEmailsSettings { ClearMessageDays = 30 }, settings => settings.ClearMessageDays, 2);

        // With no storeScope in the request, this save writes the all-stores rows. PeriodTime1 is
        // stored as the enum name Days, not as its number.
        await host.Controller<AbandonedCartEmailsSettingsController>().Configure(new ConfigureModel { Enabled = true, WaitTime1 = 2, PeriodTime1 = (int)PeriodTime.Days });
        var allStores = await SettingRowsAsync(host, 0);
        Assert.Contains("enabled=True", allStores);
        Assert.Contains("periodtime1=Days", allStores);
        Assert.Contains("clearmessagedays=60", allStores);

        // A save in scope 2 writes store rows only for fields whose _OverrideForStore flag is set.
        // Store 2 therefore ends with exactly enabledemail3 and waittime1, and its earlier
        // clearmessagedays row is gone. showDebugInfo and SerialNumber still land in the
        // all-stores rows, and the all-stores waittime1 stays 2.
        var result = await host.Controller<AbandonedCartEmailsSettingsController>("?storeScope=2").Configure(new ConfigureModel
        {
            WaitTime1 = 9, WaitTime1_OverrideForStore = true, EnabledEmail3 = true, EnabledEmail3_OverrideForStore = true, showDebugInfo = true, SerialNumber = "SN-9"
        });

        Assert.Equal(new[] { "enabledemail3=True", "waittime1=9" }, await SettingRowsAsync(host, 2));
        allStores = await SettingRowsAsync(host, 0);
        Assert.Contains("waittime1=2", allStores);
        Assert.Contains("showdebuginfo=True", allStores);
        Assert.Contains("serialnumber=SN-9", allStores);
        Assert.Equal(ViewsPath + "AbandonedCartEmailsSettings.cshtml", Assert.IsType<ViewResult>(result).ViewName);
        // The save action returns the settings view again and leaves a success notification in the
        // host's notification service.
        Assert.Contains((NotifyType.Success, "The plugin has been saved successfully."), host.Resolve<NotificationService>().TakeNotifications());
    }

    [Fact]
    public async Task List_ShowsTheSearchFiltersOnThePluginsView()
    {
        using var host = await TestHost.StartAsync();

        var result = Assert.IsType<ViewResult>(await host.Controller<AbandonedCartEmailsController>().List());

        Assert.Equal(ViewsPath + "List.cshtml", result.ViewName);
        var model = Assert.IsType<AbandonedCartItemSearchModel>(result.Model);
        // In this host the store filter is hidden, and the status list offers All ahead of the
        // four statuses.
        Assert.True(model.HideStoresList);
        Assert.Equal(new[] { "All", "New", "Cleared", "Purchased", "Sent" }, model.AbandonedCartStatusTypes.Select(item => item.Text));
    }

    [Fact]
    public async Task ItemList_RendersRowsNewestFirstAndFiltersByStoreAndStatusWithPaging()
    {
        using var host = await TestHost.StartAsync();
        await host.Repository<Store>().InsertAsync(new Store { Name = "Second store", Url = "http://second.test/" });
        var jane = await host.CustomerAsync("jane@shop.test");
        var guest = await host.CustomerAsync(null, "gus@shop.test", guest: true);
        var unsent = new QueuedEmail { To = "jane@shop.test", CreatedOnUtc = DateTime.UtcNow };
        await host.Repository<QueuedEmail>().InsertAsync(unsent);
        var order = new Order { CustomerId = guest.Id, StoreId = 2, CreatedOnUtc = DateTime.UtcNow };
        await host.Repository<Order>().InsertAsync(order);
        var now = DateTime.UtcNow;
        // Three rows, an hour apart. An unknown customer 999 in store 1 keeps the default New
        // status. A guest's Purchased row in store 2 is tied to an order. A registered customer's
        // Sent row points at a first reminder that is still queued.
        foreach (var row in new[]
        {
            new AbandonedCartItem { CustomerId = 999, StoreId = 1, CreatedOnUtc = now.AddHours(-3) },
            new AbandonedCartItem { CustomerId = guest.Id, StoreId = 2, OrderId = order.Id, AbandonedCartStatus = AbandonedCartStatus.Purchased, CreatedOnUtc = now.AddHours(-2) },
            new AbandonedCartItem { CustomerId = jane.Id, StoreId = 1, Message1Id = unsent.Id, AbandonedCartStatus = AbandonedCartStatus.Sent, CreatedOnUtc = now.AddHours(-1) }
        })
            await host.Repository<AbandonedCartItem>().InsertAsync(row);

        // ItemList answers with a JsonResult whose Value is the grid model.
        async Task<AbandonedCartItemListModel> ListAsync(AbandonedCartItemSearchModel search) =>
            (AbandonedCartItemListModel)Assert.IsType<JsonResult>(await host.Controller<AbandonedCartEmailsController>().ItemList(search)).Value;

        var all = (await ListAsync(new AbandonedCartItemSearchModel { AbandonedCartStatusTypeId = -1 })).Data.ToList();
        // Rows come newest first. An unknown customer shows a placeholder name, no email and the
        // default status. Each store id is shown by that store's name.
        Assert.Equal(new[] { "Jane Doe|jane@shop.test|Your store name|Sent", "Guest|gus@shop.test|Second store|Purchased", "Customer not exists||Your store name|New" },
            all.Select(row => $"{row.CustomerFullName}|{row.CustomerEmail}|{row.Store}|{row.AbandonedCartStatus}"));
        // A reminder with no SentOnUtc links to its queue entry labelled Not sent. A missing
        // second reminder reads Not applicable, and a missing order reads NA.
        Assert.Equal($"<a target='_blank' href='http://localhost/Admin/MessageQueue/Edit/{unsent.Id}'>Not sent</a>", all[0].Message1HTML);
        Assert.Equal(("Not applicable", "NA"), (all[0].Message2HTML, all[0].OrderHTML));
        Assert.StartsWith($"In order  <a target='_blank' href='http://localhost/Admin/Order/Edit/{order.Id}'>#{order.Id}</a>", all[1].OrderHTML);

        // SearchStoreId 2 narrows the list to the guest's row, status id 0 keeps only the New row,
        // and -1 means every status.
        Assert.Equal(new[] { guest.Id }, (await ListAsync(new AbandonedCartItemSearchModel { SearchStoreId = 2, AbandonedCartStatusTypeId = -1 })).Data.Select(row => row.CustomerId));
        Assert.Equal(new[] { 999 }, (await ListAsync(new AbandonedCartItemSearchModel { AbandonedCartStatusTypeId = 0 })).Data.Select(row => row.CustomerId));
        // Start 1 with Length 1 gives Page 1/1+1 = 2 and PageSize 1 in BaseSearchModel. The single
        // row shown is therefore the second newest, the guest's, while RecordsTotal still counts
        // all 3 rows.
        var page = await ListAsync(new AbandonedCartItemSearchModel { AbandonedCartStatusTypeId = -1, Start = 1, Length = 1 });
        Assert.Equal((3, guest.Id), (page.RecordsTotal, Assert.Single(page.Data).CustomerId));
    }

    [Fact]
    public async Task CartDetails_ShowsTheCustomersCartAndAnEmptyGridForAnUnknownCustomer()
    {
        using var host = await TestHost.StartAsync();
        var jane = await host.CustomerAsync("jane@shop.test");
        // The arguments are customer, product, quantity and store, so the cart gets product 10
        // with quantity 2 in store 1. The wishlist item for product 11 is expected to stay out of
        // the grid.
        await host.Resolve<IShoppingCartService>().AddToCartAsync(jane.Id, 10, 2, 1);
        await host.Resolve<IShoppingCartService>().AddToCartAsync(jane.Id, 11, 1, 1, ShoppingCartType.Wishlist);

        async Task<ShoppingCartItemListModel> DetailsAsync(int customerId) =>
            (ShoppingCartItemListModel)Assert.IsType<JsonResult>(await host.Controller<AbandonedCartEmailsController>().GetCartDetails(new ShoppingCartItemSearchModel { CustomerId = customerId })).Value;

        var item = Assert.Single((await DetailsAsync(jane.Id)).Data);
        Assert.Equal((10, 2, "Your store name"), (item.ProductId, item.Quantity, item.Store));
        // A customer id with no customer behind it yields an empty grid rather than an error.
        Assert.Empty((await DetailsAsync(999)).Data);
    }

    [Fact]
    public async Task Delete_RemovesRowsWithTheirUnsentRemindersAndKeepsSentOnes()
    {
        using var host = await TestHost.StartAsync();
        // The first and third emails are unsent, and only the second has SentOnUtc set.
        var emails = new[] { new QueuedEmail { To = "a@shop.test" }, new QueuedEmail { To = "b@shop.test", SentOnUtc = DateTime.UtcNow }, new QueuedEmail { To = "c@shop.test" } };
        foreach (var email in emails)
            await host.Repository<QueuedEmail>().InsertAsync(email);
        var rows = new[]
        {
            new AbandonedCartItem { CustomerId = 1, StoreId = 1, Message1Id = emails[0].Id },
            new AbandonedCartItem { CustomerId = 2, StoreId = 1, Message1Id = emails[1].Id, Message2Id = emails[2].Id },
            new AbandonedCartItem { CustomerId = 3, StoreId = 1 }
        };
        foreach (var row in rows)
            await host.Repository<AbandonedCartItem>().InsertAsync(row);

        // Deleting the first row also deletes its unsent reminder, and the other two emails stay.
        await host.Controller<AbandonedCartEmailsController>().Delete(rows[0].Id);
        Assert.Equal(new[] { rows[1].Id, rows[2].Id }, (await host.RowsAsync()).Select(row => row.Id));
        Assert.Equal(new[] { emails[1].Id, emails[2].Id }, (await host.EmailsAsync()).Select(email => email.Id));

        // Deleting the other two rows removes the third email, which was unsent. It keeps the
        // second email because that one was already sent.
        await host.Controller<AbandonedCartEmailsController>().DeleteSelected(new[] { rows[1].Id, rows[2].Id });
        Assert.Empty(await host.RowsAsync());
        Assert.Equal(emails[1].Id, Assert.Single(await host.EmailsAsync()).Id);
    }
}
