// The example: a short ASP.NET Core program doing nopCommerce's part as the plug-in's host, through the stand-in in stubs/Nop.
using System.Net;
using System.Text;
using MelveVo.Plugin.Misc.AbandonedCartEmails;
using Nop.Core.Domain.Common;
using Nop.Core.Domain.Customers;
using Nop.Core.Domain.Stores;
using Nop.Core.Events;
using Nop.Core.Infrastructure;
using Nop.Data;
using Nop.Services.Customers;
using Nop.Services.Localization;
using Nop.Services.Orders;
using Nop.Services.Plugins;
using Nop.Services.ScheduleTasks;
using Nop.Services.Stores;
using Nop.Web.Areas.Admin.Models.Common;
using Nop.Web.Framework.Menu;

// The content root is the output folder, so App_Data here is the same folder ZENDATRALogger writes
// to, whatever the working directory.
var builder = WebApplication.CreateBuilder(new WebApplicationOptions { Args = args, ContentRootPath = AppContext.BaseDirectory });
var dataDirectory = Path.Combine(builder.Environment.ContentRootPath, "App_Data");
Directory.CreateDirectory(dataDirectory);
// The configuration must hold ConnectionStrings:Nop, or Replace throws at startup; its
// |DataDirectory| token becomes the App_Data path created above.
builder.Configuration["ConnectionStrings:Nop"] = builder.Configuration.GetConnectionString("Nop")!.Replace("|DataDirectory|", dataDirectory);

var pluginAssembly = typeof(AbandonedCartEmailsPlugin).Assembly;
var engine = NopEngine.ConfigureServices(builder.Services, builder.Configuration, pluginAssembly);
// Application parts let MVC find controllers and views in the plug-in and engine assemblies, and
// runtime compilation compiles their Razor views when first requested.
builder.Services.AddControllersWithViews()
    .AddApplicationPart(pluginAssembly)
    .AddApplicationPart(typeof(NopEngine).Assembly)
    .AddRazorRuntimeCompilation();
builder.Services.AddHostedService<ScheduleTaskHost>();

var app = builder.Build();
await engine.StartAsync(app.Services);

// The {area:exists} constraint matches only an area that exists, so this route reaches area
// controllers; the minimal routes below handle the other admin paths.
app.MapControllerRoute("admin", "{area:exists}/{controller}/{action=Index}/{id?}");

static string Encode(object value) => WebUtility.HtmlEncode(value?.ToString() ?? string.Empty);
// fields is inserted as raw HTML, so any value a caller puts in it must already be encoded, as the
// callers here do with Encode.
static string Form(string action, string button, string fields = "") => $"<form method='post' action='{action}' style='display:inline'>{fields}<button>{button}</button></form>";
// Writes one list item per node and recurses into visible children only; the root's own Visible
// flag is never checked, and a node whose children are all hidden still gets an empty list.
static void RenderMenu(StringBuilder html, SiteMapNode node)
{
    html.Append("<li>").Append(string.IsNullOrEmpty(node.Url) ? Encode(node.Title) : $"<a href='{Encode(node.Url)}'>{Encode(node.Title)}</a>");
    if (node.ChildNodes.Any())
    {
        html.Append("<ul>");
        foreach (var child in node.ChildNodes.Where(child => child.Visible))
            RenderMenu(html, child);
        html.Append("</ul>");
    }
    html.Append("</li>");
}

// Plugin rows are built first because installed plugins add their menu entries while the rows are
// built, and the menu is rendered only afterwards.
app.MapGet("/Admin", async () =>
{
    var pluginService = (PluginService)engine.Resolve<IPluginService>();
    var menu = new SiteMapNode { SystemName = "Home", Title = "Administration", Visible = true };
    var plugins = new StringBuilder();
    foreach (var descriptor in engine.PluginDescriptors)
    {
        var installed = (await pluginService.GetPluginDescriptorBySystemNameAsync<IPlugin>(descriptor.SystemName)).Installed;
        plugins.Append($"<tr><td>{Encode(descriptor.FriendlyName)}</td><td>{Encode(descriptor.Version)}</td><td>");
        if (installed)
        {
            var plugin = pluginService.GetPluginInstance(descriptor);
            if (plugin is IAdminMenuPlugin menuPlugin)
                await menuPlugin.ManageSiteMapAsync(menu);
            plugins.Append($"<a href='{Encode(plugin.GetConfigurationPageUrl())}'>Configure</a> ");
        }
        // Posts the system name to the /Admin/Plugin/{action} endpoint below, picking Install or
        // Uninstall from the current state.
        plugins.Append(Form(installed ? "/Admin/Plugin/Uninstall" : "/Admin/Plugin/Install", installed ? "Uninstall" : "Install",
            $"<input type='hidden' name='systemName' value='{Encode(descriptor.SystemName)}' />")).Append("</td></tr>");
    }

    // The list is read only after PublishAsync has handed the event to its handlers; warnings
    // marked DontEncode are written as raw HTML, all others encoded.
    var warnings = new SystemWarningCreatedEvent();
    await engine.Resolve<IEventPublisher>().PublishAsync(warnings);

    var html = new StringBuilder("<!DOCTYPE html><html><head><meta charset='utf-8' /><title>Administration</title></head><body><h1>Administration</h1><h2>Menu</h2><ul>");
    RenderMenu(html, menu);
    html.Append("</ul><h2>System warnings</h2><ul>");
    foreach (var warning in warnings.SystemWarnings)
        html.Append($"<li>{Encode(warning.Level)}: {(warning.DontEncode ? warning.Text : Encode(warning.Text))}</li>");
    html.Append("</ul><h2>Plugins</h2><table><tr><th>Plugin</th><th>Version</th><th></th></tr>").Append(plugins).Append("</table><h2>Schedule tasks</h2><table><tr><th>Name</th><th>Seconds</th><th>Enabled</th><th>Last run (UTC)</th><th></th></tr>");
    foreach (var task in await engine.Resolve<IScheduleTaskService>().GetAllTasksAsync())
        html.Append($"<tr><td>{Encode(task.Name)}</td><td>{task.Seconds}</td><td>{task.Enabled}</td><td>{Encode(task.LastEndUtc)}</td><td>{Form($"/Admin/ScheduleTask/RunNow/{task.Id}", "Run now")}</td></tr>");
    html.Append("</table><h2>Stores</h2><ul>");
    foreach (var store in await engine.Resolve<IStoreService>().GetAllStoresAsync())
        html.Append($"<li>{store.Id}: {Encode(store.Name)} ({Encode(store.Url)})</li>");
    html.Append("</ul>").Append(Form("/Admin/Store/Create", "Add store", "Name <input name='name' /> URL <input name='url' /> ")).Append("</body></html>");
    return Results.Content(html.ToString(), "text/html");
});

// Any action other than Install or Uninstall, or a system name with no descriptor, gives 404;
// success redirects to /Admin so a reload does not post again.
app.MapPost("/Admin/Plugin/{action}", async (string action, HttpRequest request) =>
{
    var pluginService = (PluginService)engine.Resolve<IPluginService>();
    var descriptor = await pluginService.GetPluginDescriptorBySystemNameAsync<IPlugin>((await request.ReadFormAsync())["systemName"]);
    if (descriptor == null)
        return Results.NotFound();
    if (action == "Install")
        await pluginService.InstallPluginAsync(descriptor);
    else if (action == "Uninstall")
        await pluginService.UninstallPluginAsync(descriptor);
    else
        return Results.NotFound();
    return Results.Redirect("/Admin");
});

// Runs the task at once, whether or not it is enabled or due; an unknown id gives 404.
app.MapPost("/Admin/ScheduleTask/RunNow/{id:int}", async (int id) =>
{
    var task = await engine.Resolve<IScheduleTaskService>().GetTaskByIdAsync(id);
    if (task == null)
        return Results.NotFound();
    await engine.Resolve<ScheduleTaskRunner>().ExecuteAsync(task);
    return Results.Redirect("/Admin");
});

// The new store takes the first language's id, and First throws when no language exists; a missing
// name or url field leaves that property null.
app.MapPost("/Admin/Store/Create", async (HttpRequest request) =>
{
    var form = await request.ReadFormAsync();
    var language = (await engine.Resolve<ILanguageService>().GetAllLanguagesAsync()).First();
    var store = new Store { Name = form["name"], Url = form["url"], DefaultLanguageId = language.Id };
    await engine.Resolve<IRepository<Store>>().InsertAsync(store);
    return Results.Json(new { storeId = store.Id });
});

// Missing or non-numeric values give 0: "7" gives 7, while "abc" or an absent key gives 0.
static int FormInt(IFormCollection form, string key) => int.TryParse(form[key], out var value) ? value : 0;

// An empty email makes a guest with no name; a guest gets a billing address only when
// billingEmail, firstName or lastName is non-empty, so only firstName "Ann" gives an address
// holding just that name. Registered customers never get one here.
app.MapPost("/customer/register", async (HttpRequest request) =>
{
    var form = await request.ReadFormAsync();
    string email = form["email"], firstName = form["firstName"], lastName = form["lastName"], billingEmail = form["billingEmail"];
    var guest = string.IsNullOrEmpty(email);
    var customer = guest ? new Customer() : new Customer { Email = email, FirstName = firstName, LastName = lastName };
    var billingAddress = guest && !string.IsNullOrEmpty(billingEmail + firstName + lastName)
        ? new Address { Email = billingEmail, FirstName = firstName, LastName = lastName } : null;
    await engine.Resolve<ICustomerService>().InsertCustomerAsync(customer, guest ? NopCustomerDefaults.GuestsRoleName : NopCustomerDefaults.RegisteredRoleName, billingAddress);
    return Results.Json(new { customerId = customer.Id, billingAddressId = customer.BillingAddressId });
});

app.MapPost("/cart/add", async (HttpRequest request) =>
{
    var form = await request.ReadFormAsync();
    // Quantity is raised to at least 1, so a missing or negative value adds one item; missing
    // customer, product or store ids become 0.
    var item = await engine.Resolve<IShoppingCartService>().AddToCartAsync(FormInt(form, "customer"), FormInt(form, "product"), Math.Max(FormInt(form, "quantity"), 1), FormInt(form, "store"));
    return Results.Json(new { itemId = item.Id, quantity = item.Quantity });
});

app.MapPost("/cart/update", async (HttpRequest request) =>
{
    var form = await request.ReadFormAsync();
    // Unlike /cart/add, the quantity is passed as read, including 0 or a negative value.
    var item = await engine.Resolve<IShoppingCartService>().UpdateShoppingCartItemAsync(FormInt(form, "item"), FormInt(form, "quantity"));
    return Results.Json(new { itemId = item.Id, quantity = item.Quantity });
});

app.MapPost("/cart/remove", async (HttpRequest request) =>
{
    var itemId = FormInt(await request.ReadFormAsync(), "item");
    await engine.Resolve<IShoppingCartService>().DeleteShoppingCartItemAsync(itemId);
    return Results.Json(new { itemId });
});

app.MapPost("/checkout", async (HttpRequest request) =>
{
    var form = await request.ReadFormAsync();
    var order = await engine.Resolve<IOrderService>().PlaceOrderAsync(FormInt(form, "customer"), FormInt(form, "store"));
    return Results.Json(new { orderId = order.Id });
});

app.Run();

/// <summary>
/// Runs the enabled schedule tasks every Seconds, as the shop's task host does
/// </summary>
internal class ScheduleTaskHost(NopEngine engine) : BackgroundService
{
    /// <summary>
    /// Polls every 5 seconds and runs, one after another, each enabled task whose last start plus
    /// Seconds has passed; a task never started counts from host start. With Seconds 60 and a last
    /// start at 10:00:00, it runs at the first poll at or after 10:01:00. The delay throws when the
    /// host stops, which ends the loop.
    /// </summary>
    protected override async Task ExecuteAsync(CancellationToken stoppingToken)
    {
        var startedUtc = DateTime.UtcNow;
        while (!stoppingToken.IsCancellationRequested)
        {
            await Task.Delay(TimeSpan.FromSeconds(5), stoppingToken);
            foreach (var task in await engine.Resolve<IScheduleTaskService>().GetAllTasksAsync())
                if (task.Enabled && (task.LastStartUtc ?? startedUtc).AddSeconds(task.Seconds) <= DateTime.UtcNow)
                    await engine.Resolve<ScheduleTaskRunner>().ExecuteAsync(task);
        }
    }
}
