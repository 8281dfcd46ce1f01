/*
 * Builds a Nop engine with the plug-in's assembly on a SQLite file, configured from an in-memory
 * collection that gives the connection string, store URL and licence-server URL. StartAsync must
 * complete before any other member is used, since it sets the engine and the service provider the
 * other members rely on. Helpers create customers, change settings, run the plug-in's schedule
 * task, and read or age AbandonedCartItem and QueuedEmail rows. Query opens its own connection to
 * the file instead of going through the engine. Dispose releases the provider, clears the SQLite
 * connection pools and deletes the file.
 */
using MelveVo.Plugin.Misc.AbandonedCartEmails.Domain;
using Microsoft.AspNetCore.Http;
using Microsoft.AspNetCore.Mvc;
using Microsoft.AspNetCore.Mvc.Controllers;
using Microsoft.AspNetCore.Routing;
using Microsoft.Data.Sqlite;
using Microsoft.Extensions.Configuration;
using Microsoft.Extensions.DependencyInjection;
using Nop.Core;
using Nop.Core.Domain.Common;
using Nop.Core.Domain.Customers;
using Nop.Core.Domain.Messages;
using Nop.Core.Infrastructure;
using Nop.Data;
using Nop.Services.Configuration;
using Nop.Services.Customers;
using Nop.Services.ScheduleTasks;

[assembly: CollectionBehavior(DisableTestParallelization = true)]

namespace MelveVo.Plugin.Misc.AbandonedCartEmails.Tests;

/// <summary>
/// The stand-in host with the plug-in, as the example starts it, on a fresh SQLite file
/// </summary>
public sealed class TestHost : IDisposable
{
    /// <summary>
    /// Built from the same service collection the engine configured, and disposed in Dispose.
    /// </summary>
    private ServiceProvider _provider;

    private TestHost(string databasePath) => DatabasePath = databasePath;

    public string DatabasePath { get; }

    public NopEngine Engine { get; private set; }

    public static async Task<TestHost> StartAsync(string licenseServerUrl = null, string databasePath = null)
    {
        // Without a path, each host gets a new file under a fresh GUID, so tests never share data.
        var host = new TestHost(databasePath ?? Path.Combine(Path.GetTempPath(), $"ace-test-{Guid.NewGuid():N}.db"));
        var configuration = new ConfigurationBuilder().AddInMemoryCollection(new Dictionary<string, string>
        {
            ["ConnectionStrings:Nop"] = $"Data Source={host.DatabasePath}",
            ["StoreUrl"] = "http://shop.test/",
            ["LicenseServer:Url"] = licenseServerUrl
        }).Build();
        var services = new ServiceCollection().AddSingleton<IConfiguration>(configuration);
        services.AddLogging().AddControllersWithViews();
        // Engine registrations must be added to the collection before the provider is built, or
        // the provider would not contain them.
        host.Engine = NopEngine.ConfigureServices(services, configuration, typeof(AbandonedCartEmailsPlugin).Assembly);
        host._provider = services.BuildServiceProvider();
        // Starting the engine with the built provider is what the install test relies on to find
        // the table, settings and task already in place.
        await host.Engine.StartAsync(host._provider);
        return host;
    }

    public T Resolve<T>() where T : class => Engine.Resolve<T>();

    public IRepository<T> Repository<T>() where T : BaseEntity => Resolve<IRepository<T>>();

    /// <summary>
    /// The controller as MVC makes it for a request with the given query string
    /// </summary>
    public T Controller<T>(string query = "") where T : Controller
    {
        // Each controller gets a new scope, as a request would.
        var context = new DefaultHttpContext { RequestServices = _provider.CreateScope().ServiceProvider };
        (context.Request.Scheme, context.Request.Host, context.Request.QueryString) = ("http", new HostString("localhost"), new QueryString(query));
        // Services that read the current HTTP context see this request. The next Controller call
        // replaces it.
        _provider.GetRequiredService<IHttpContextAccessor>().HttpContext = context;
        // Constructor dependencies are taken from the request scope.
        var controller = ActivatorUtilities.CreateInstance<T>(context.RequestServices);
        // Empty route data and an empty descriptor are enough for the tests, which inspect the
        // returned action results without executing them.
        controller.ControllerContext = new ControllerContext(new ActionContext(context, new RouteData(), new ControllerActionDescriptor()));
        return controller;
    }

    public async Task<Customer> CustomerAsync(string email, string billingEmail = null, bool guest = false)
    {
        var customer = new Customer { Email = email, FirstName = guest ? null : "Jane", LastName = guest ? null : "Doe" };
        var address = guest && billingEmail != null ? new Address { Email = billingEmail, FirstName = "Gus", LastName = "Guest" } : null;
        // Guests get no names and are added to the guest role. A billing address is attached only
        // when a guest also has a billing email.
        await Resolve<ICustomerService>().InsertCustomerAsync(customer, guest ? NopCustomerDefaults.GuestsRoleName : NopCustomerDefaults.RegisteredRoleName, address);
        return customer;
    }

    /// <summary>
    /// A storeId of 0 loads and saves the shared settings, while another id writes that store's own
    /// values.
    /// </summary>
    public async Task ChangeSettingsAsync(Action<AbandonedCartEmailsSettings> change, int storeId = 0)
    {
        var settingService = Resolve<ISettingService>();
        var settings = await settingService.LoadSettingAsync<AbandonedCartEmailsSettings>(storeId);
        change(settings);
        await settingService.SaveSettingAsync(settings, storeId);
    }

    public async Task RunTaskAsync()
    {
        // The task is found by the plug-in's task type and awaited to the end, so its changes are
        // visible as soon as this returns.
        var task = await Resolve<IScheduleTaskService>().GetTaskByTypeAsync(AbandonedCartEmailsDefaults.TaskType);
        await Resolve<ScheduleTaskRunner>().ExecuteAsync(task);
    }

    /// <summary>
    /// Ordered by id, which is insertion order.
    /// </summary>
    public async Task<List<AbandonedCartItem>> RowsAsync() => await Repository<AbandonedCartItem>().Table.OrderBy(row => row.Id).ToListAsync();

    public async Task<List<QueuedEmail>> EmailsAsync() => await Repository<QueuedEmail>().Table.OrderBy(email => email.Id).ToListAsync();

    /// <summary>
    /// Moves every row's last activity back by the given time
    /// </summary>
    public async Task AgeRowsAsync(TimeSpan age)
    {
        foreach (var row in await RowsAsync())
        {
            // Subtracting moves the time into the past, for example 2 minutes makes a new row look
            // 2 minutes old. Each row is saved on its own.
            row.CreatedOnUtc -= age;
            await Repository<AbandonedCartItem>().UpdateAsync(row);
        }
    }

    /// <summary>
    /// The first column of a query on the database file
    /// </summary>
    public List<string> Query(string sql, string table)
    {
        using var connection = new SqliteConnection($"Data Source={DatabasePath}");
        connection.Open();
        using var command = connection.CreateCommand();
        command.CommandText = sql;
        command.Parameters.AddWithValue("$table", table);
        using var reader = command.ExecuteReader();
        var values = new List<string>();
        while (reader.Read())
            values.Add(reader.GetString(0));
        return values;
    }

    public void Dispose()
    {
        _provider.Dispose();
        // Pooled connections would keep the file open, so the pools are cleared before the delete.
        SqliteConnection.ClearAllPools();
        File.Delete(DatabasePath);
    }
}
