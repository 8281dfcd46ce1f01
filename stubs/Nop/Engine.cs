// Stand-in for nopCommerce's host: the engine (DI, plug-in loading, host install data), plug-ins and schedule tasks.
using System.Reflection;
using System.Text.Json;
using AutoMapper;
using Microsoft.AspNetCore.Http;
using Microsoft.Extensions.Configuration;
using Microsoft.Extensions.DependencyInjection;
using Nop.Core;
using Nop.Core.Caching;
using Nop.Core.Configuration;
using Nop.Core.Domain.Common;
using Nop.Core.Domain.Configuration;
using Nop.Core.Domain.Customers;
using Nop.Core.Domain.Localization;
using Nop.Core.Domain.Logging;
using Nop.Core.Domain.Messages;
using Nop.Core.Domain.Orders;
using Nop.Core.Domain.ScheduleTasks;
using Nop.Core.Domain.Stores;
using Nop.Core.Events;
using Nop.Core.Infrastructure;
using Nop.Core.Infrastructure.Mapper;
using Nop.Data;
using Nop.Data.Mapping;
using Nop.Data.Migrations;
using Nop.Services.Common;
using Nop.Services.Configuration;
using Nop.Services.Customers;
using Nop.Services.Events;
using Nop.Services.Helpers;
using Nop.Services.Localization;
using Nop.Services.Logging;
using Nop.Services.Messages;
using Nop.Services.Orders;
using Nop.Services.Plugins;
using Nop.Services.ScheduleTasks;
using Nop.Services.Security;
using Nop.Services.Stores;
using Nop.Web.Areas.Admin.Factories;

namespace Nop.Core.Infrastructure
{
    /// <summary>
    /// Builds the host: registers its services and what it finds in the plug-in assemblies, creates the database and installs the host's data
    /// </summary>
    public class NopEngine
    {
        public const string AdminEmail = "admin@yourstore.com";

        private static readonly Type[] _hostEntityTypes =
        {
            typeof(Customer), typeof(CustomerRole), typeof(CustomerCustomerRoleMapping), typeof(Address), typeof(Store), typeof(Language),
            typeof(LocaleStringResource), typeof(EmailAccount), typeof(MessageTemplate), typeof(QueuedEmail), typeof(Setting),
            typeof(ScheduleTask), typeof(ShoppingCartItem), typeof(Order), typeof(Log), typeof(InstalledPlugin)
        };

        private IConfiguration _configuration;
        private IServiceProvider _serviceProvider;
        private IServiceScope _scope;

        public IList<PluginDescriptor> PluginDescriptors { get; } = new List<PluginDescriptor>();

        /// <summary>
        /// The request's services in a request, else the engine's own scope
        /// </summary>
        public IServiceProvider Services => _serviceProvider.GetService<IHttpContextAccessor>()?.HttpContext?.RequestServices ?? _scope.ServiceProvider;

        public T Resolve<T>() where T : class => Services.GetRequiredService<T>();

        public IEnumerable<T> ResolveAll<T>() => Services.GetServices<T>();

        public static NopEngine ConfigureServices(IServiceCollection services, IConfiguration configuration, params Assembly[] pluginAssemblies)
        {
            var engine = new NopEngine { _configuration = configuration };
            EngineContext.Current = engine;
            services.AddSingleton(engine);
            services.AddHttpContextAccessor();
            services.AddSingleton(new NopDataProvider(configuration.GetConnectionString("Nop")));
            services.AddSingleton(typeof(IRepository<>), typeof(EntityRepository<>));
            // Every host service here is registered as a singleton, so one instance serves all
            // requests; nopCommerce registers most of these services scoped, with one instance per
            // request.
            services.AddSingleton<IEventPublisher, EventPublisher>();
            services.AddSingleton<IStaticCacheManager, MemoryCacheManager>();
            services.AddSingleton<IMigrationManager, MigrationManager>();
            services.AddSingleton<ILogger, DefaultLogger>();
            services.AddSingleton<ISettingService, SettingService>();
            services.AddSingleton<ILanguageService, LanguageService>();
            services.AddSingleton<ILocalizationService, LocalizationService>();
            services.AddSingleton<IStoreService, StoreService>();
            services.AddSingleton<IStoreContext, StoreContext>();
            services.AddSingleton<IWebHelper, WebHelper>();
            services.AddSingleton<IAddressService, AddressService>();
            services.AddSingleton<ICustomerService, CustomerService>();
            services.AddSingleton<IOrderService, OrderService>();
            services.AddSingleton<IShoppingCartService, ShoppingCartService>();
            services.AddSingleton<ITokenizer, Tokenizer>();
            services.AddSingleton<IMessageTokenProvider, MessageTokenProvider>();
            services.AddSingleton<IEmailAccountService, EmailAccountService>();
            services.AddSingleton<IMessageTemplateService, MessageTemplateService>();
            services.AddSingleton<IQueuedEmailService, QueuedEmailService>();
            services.AddSingleton<IWorkflowMessageService, WorkflowMessageService>();
            services.AddSingleton<NotificationService>();
            services.AddSingleton<INotificationService>(provider => provider.GetRequiredService<NotificationService>());
            services.AddSingleton<IDateTimeHelper, DateTimeHelper>();
            services.AddSingleton<IPermissionService, PermissionService>();
            services.AddSingleton<IPluginService, PluginService>();
            services.AddSingleton<IScheduleTaskService, ScheduleTaskService>();
            services.AddSingleton<ScheduleTaskRunner>();
            services.AddSingleton<IShoppingCartModelFactory, ShoppingCartModelFactory>();

            var assemblies = pluginAssemblies.Prepend(typeof(NopEngine).Assembly).ToList();
            NopMappingHelper.Assemblies.Clear();
            NopMappingHelper.Assemblies.AddRange(assemblies);
            var types = assemblies.SelectMany(assembly => assembly.GetTypes()).Where(type => type.IsClass && !type.IsAbstract).ToList();

            // Only the table names of each INameCompatibility are applied here; nopCommerce also
            // applies its column-name overrides.
            foreach (var type in types.Where(typeof(INameCompatibility).IsAssignableFrom))
                foreach (var (entityType, tableName) in ((INameCompatibility)Activator.CreateInstance(type)).TableNames)
                    NopMappingHelper.TableNames[entityType] = tableName;

            foreach (var type in types.Where(typeof(INopStartup).IsAssignableFrom))
                ((INopStartup)Activator.CreateInstance(type)).ConfigureServices(services, configuration);

            foreach (var type in types)
                foreach (var consumer in type.GetInterfaces().Where(i => i.IsGenericType && i.GetGenericTypeDefinition() == typeof(IConsumer<>)))
                    services.AddScoped(consumer, type);

            // Each setting class is registered transient here, so it is loaded again from the
            // setting service on every resolve; nopCommerce registers settings scoped, loading
            // them once per request.
            foreach (var type in types.Where(typeof(ISettings).IsAssignableFrom))
                services.AddTransient(type, provider => provider.GetRequiredService<ISettingService>()
                    .LoadSettingAsync(type, provider.GetRequiredService<IStoreContext>().GetCurrentStoreAsync().Result?.Id ?? 0).Result);

            var profiles = types.Where(typeof(IOrderedMapperProfile).IsAssignableFrom)
                .Select(type => (IOrderedMapperProfile)Activator.CreateInstance(type)).OrderBy(profile => profile.Order).ToList();
            services.AddSingleton(new MapperConfiguration(config => profiles.ForEach(profile => config.AddProfile((Profile)profile))).CreateMapper());

            foreach (var assembly in pluginAssemblies)
            {
                var descriptor = JsonSerializer.Deserialize<PluginDescriptor>(
                    File.ReadAllText(Path.Combine(Path.GetDirectoryName(assembly.Location)!, "plugin.json")),
                    new JsonSerializerOptions { PropertyNameCaseInsensitive = true });
                descriptor.PluginType = assembly.GetTypes().First(type => typeof(IPlugin).IsAssignableFrom(type) && !type.IsAbstract);
                engine.PluginDescriptors.Add(descriptor);
            }

            return engine;
        }

        /// <summary>
        /// Creates the host's tables; on the first start installs the host's data and the plug-ins; then updates the installed plug-ins
        /// </summary>
        public async Task StartAsync(IServiceProvider serviceProvider)
        {
            _serviceProvider = serviceProvider;
            _scope = serviceProvider.CreateScope();
            // The host schema is created straight from the entity list here, while nopCommerce
            // builds its schema by running migrations.
            serviceProvider.GetRequiredService<NopDataProvider>().CreateTables(_hostEntityTypes);

            var pluginService = (PluginService)Resolve<IPluginService>();
            // The first start is detected here by the absence of any store row; nopCommerce
            // decides this from whether the database is recorded as installed.
            if (!await Resolve<IRepository<Store>>().Table.AnyAsync())
            {
                await InstallHostDataAsync();
                foreach (var descriptor in PluginDescriptors)
                    await pluginService.InstallPluginAsync(descriptor);
            }

            await pluginService.UpdatePluginsAsync();
        }

        private async Task InstallHostDataAsync()
        {
            // Seeds only one language, one store, one email account, three roles, one
            // administrator and three locale strings; nopCommerce's installer seeds far more data.
            var language = new Language { Name = "English", LanguageCulture = "en-US", UniqueSeoCode = "en", Published = true, DisplayOrder = 1 };
            await Resolve<IRepository<Language>>().InsertAsync(language);
            await Resolve<IRepository<Store>>().InsertAsync(new Store { Name = "Your store name", Url = _configuration["StoreUrl"] ?? "http://localhost/", DefaultLanguageId = language.Id });
            await Resolve<IRepository<EmailAccount>>().InsertAsync(new EmailAccount { Email = "test@mail.com", DisplayName = "Store name" });
            foreach (var role in new[] { NopCustomerDefaults.AdministratorsRoleName, NopCustomerDefaults.RegisteredRoleName, NopCustomerDefaults.GuestsRoleName })
                await Resolve<IRepository<CustomerRole>>().InsertAsync(new CustomerRole { Name = role, SystemName = role, Active = true });
            var customerService = Resolve<ICustomerService>();
            await customerService.InsertCustomerAsync(new Customer { Email = AdminEmail, FirstName = "John", LastName = "Smith" }, NopCustomerDefaults.AdministratorsRoleName);
            await Resolve<ILocalizationService>().AddOrUpdateLocaleResourceAsync(new Dictionary<string, string>
            {
                ["Admin.Common.All"] = "All",
                ["Admin.Customers.Customers.Guest"] = "Guest",
                ["Admin.Plugins.Saved"] = "The plugin has been saved successfully."
            });
        }
    }
}

namespace Nop.Services.Plugins
{
    public class PluginDescriptor
    {
        public string Group { get; set; }
        public string FriendlyName { get; set; }
        public string SystemName { get; set; }
        public string Version { get; set; }
        public string FileName { get; set; }
        public bool Installed { get; set; }
        public Type PluginType { get; set; }
    }

    /// <summary>
    /// Record of an installed plug-in and the version it was installed or last updated at
    /// </summary>
    public class InstalledPlugin : BaseEntity
    {
        public string SystemName { get; set; }
        public string Version { get; set; }
    }

    public interface IPlugin
    {
        PluginDescriptor PluginDescriptor { get; set; }
        string GetConfigurationPageUrl();
        Task InstallAsync();
        Task UninstallAsync();
        Task UpdateAsync(string currentVersion, string targetVersion);
    }

    public interface IMiscPlugin : IPlugin
    {
    }

    public abstract class BasePlugin : IPlugin
    {
        public PluginDescriptor PluginDescriptor { get; set; }

        public virtual string GetConfigurationPageUrl() => null;

        public virtual Task InstallAsync()
        {
            PluginDescriptor.Installed = true;
            return Task.CompletedTask;
        }

        public virtual Task UninstallAsync()
        {
            PluginDescriptor.Installed = false;
            return Task.CompletedTask;
        }

        public virtual Task UpdateAsync(string currentVersion, string targetVersion) => Task.CompletedTask;
    }

    public interface IPluginService
    {
        Task<PluginDescriptor> GetPluginDescriptorBySystemNameAsync<TPlugin>(string systemName) where TPlugin : class, IPlugin;
    }

    public class PluginService : IPluginService
    {
        private readonly IRepository<InstalledPlugin> _installedPluginRepository;
        private readonly IMigrationManager _migrationManager;

        public PluginService(IRepository<InstalledPlugin> installedPluginRepository, IMigrationManager migrationManager)
        {
            _installedPluginRepository = installedPluginRepository;
            _migrationManager = migrationManager;
        }

        private Task<InstalledPlugin> GetRecordAsync(PluginDescriptor descriptor)
        {
            return _installedPluginRepository.Table.FirstOrDefaultAsync(record => record.SystemName == descriptor.SystemName);
        }

        public async Task<PluginDescriptor> GetPluginDescriptorBySystemNameAsync<TPlugin>(string systemName) where TPlugin : class, IPlugin
        {
            var descriptor = EngineContext.Current.PluginDescriptors.FirstOrDefault(d =>
                d.SystemName.Equals(systemName, StringComparison.OrdinalIgnoreCase) && typeof(TPlugin).IsAssignableFrom(d.PluginType));
            if (descriptor != null)
                descriptor.Installed = await GetRecordAsync(descriptor) != null;
            return descriptor;
        }

        public IPlugin GetPluginInstance(PluginDescriptor descriptor)
        {
            var plugin = (IPlugin)ActivatorUtilities.CreateInstance(EngineContext.Current.Services, descriptor.PluginType);
            plugin.PluginDescriptor = descriptor;
            return plugin;
        }

        /// <summary>
        /// Runs the plug-in's Installation migrations, then its InstallAsync, and records it installed with its version
        /// </summary>
        public async Task InstallPluginAsync(PluginDescriptor descriptor)
        {
            if (await GetRecordAsync(descriptor) != null)
                return;
            _migrationManager.ApplyUpMigrations(descriptor.PluginType.Assembly, MigrationProcessType.Installation);
            await GetPluginInstance(descriptor).InstallAsync();
            await _installedPluginRepository.InsertAsync(new InstalledPlugin { SystemName = descriptor.SystemName, Version = descriptor.Version });
        }

        /// <summary>
        /// Runs the plug-in's UninstallAsync, then its migrations down, and removes its record
        /// </summary>
        public async Task UninstallPluginAsync(PluginDescriptor descriptor)
        {
            var record = await GetRecordAsync(descriptor);
            if (record == null)
                return;
            await GetPluginInstance(descriptor).UninstallAsync();
            _migrationManager.ApplyDownMigrations(descriptor.PluginType.Assembly);
            await _installedPluginRepository.DeleteAsync(record);
        }

        /// <summary>
        /// Runs the Update migrations of the installed plug-ins, and UpdateAsync where the recorded version differs from the descriptor's
        /// </summary>
        public async Task UpdatePluginsAsync()
        {
            foreach (var descriptor in EngineContext.Current.PluginDescriptors)
            {
                var record = await GetRecordAsync(descriptor);
                if (record == null)
                    continue;
                _migrationManager.ApplyUpMigrations(descriptor.PluginType.Assembly, MigrationProcessType.Update);
                if (record.Version == descriptor.Version)
                    continue;
                await GetPluginInstance(descriptor).UpdateAsync(record.Version, descriptor.Version);
                record.Version = descriptor.Version;
                await _installedPluginRepository.UpdateAsync(record);
            }
        }
    }
}

namespace Nop.Services.ScheduleTasks
{
    public interface IScheduleTask
    {
        Task ExecuteAsync();
    }

    public interface IScheduleTaskService
    {
        Task<ScheduleTask> GetTaskByIdAsync(int taskId);
        Task<ScheduleTask> GetTaskByTypeAsync(string type);
        Task<IList<ScheduleTask>> GetAllTasksAsync();
        Task InsertTaskAsync(ScheduleTask task);
        Task UpdateTaskAsync(ScheduleTask task);
        Task DeleteTaskAsync(ScheduleTask task);
    }

    public class ScheduleTaskService : IScheduleTaskService
    {
        private readonly IRepository<ScheduleTask> _taskRepository;

        public ScheduleTaskService(IRepository<ScheduleTask> taskRepository) => _taskRepository = taskRepository;

        public Task<ScheduleTask> GetTaskByIdAsync(int taskId) => _taskRepository.GetByIdAsync(taskId);

        public Task<ScheduleTask> GetTaskByTypeAsync(string type) => _taskRepository.Table.FirstOrDefaultAsync(task => task.Type == type);

        public async Task<IList<ScheduleTask>> GetAllTasksAsync() => await _taskRepository.Table.OrderBy(task => task.Id).ToListAsync();

        public Task InsertTaskAsync(ScheduleTask task) => _taskRepository.InsertAsync(task);

        public Task UpdateTaskAsync(ScheduleTask task) => _taskRepository.UpdateAsync(task);

        public Task DeleteTaskAsync(ScheduleTask task) => _taskRepository.DeleteAsync(task);
    }

    /// <summary>
    /// Finds the task's type among the loaded assemblies, creates it from DI in a new scope and runs it
    /// </summary>
    public class ScheduleTaskRunner
    {
        private readonly ILogger _logger;
        private readonly IServiceProvider _serviceProvider;
        private readonly IScheduleTaskService _scheduleTaskService;

        public ScheduleTaskRunner(ILogger logger, IServiceProvider serviceProvider, IScheduleTaskService scheduleTaskService)
        {
            _logger = logger;
            _serviceProvider = serviceProvider;
            _scheduleTaskService = scheduleTaskService;
        }

        public async Task ExecuteAsync(ScheduleTask scheduleTask)
        {
            scheduleTask.LastStartUtc = DateTime.UtcNow;
            await _scheduleTaskService.UpdateTaskAsync(scheduleTask);
            try
            {
                var type = AppDomain.CurrentDomain.GetAssemblies().Select(assembly => assembly.GetType(scheduleTask.Type)).FirstOrDefault(type => type != null)
                    ?? throw new InvalidOperationException($"Schedule task type {scheduleTask.Type} was not found");
                using var scope = _serviceProvider.CreateScope();
                await ((IScheduleTask)ActivatorUtilities.CreateInstance(scope.ServiceProvider, type)).ExecuteAsync();
                scheduleTask.LastSuccessUtc = DateTime.UtcNow;
            }
            catch (Exception exception)
            {
                scheduleTask.Enabled = !scheduleTask.StopOnError;
                await _logger.ErrorAsync($"Error while running the '{scheduleTask.Name}' schedule task. {exception.Message}", exception);
            }

            scheduleTask.LastEndUtc = DateTime.UtcNow;
            await _scheduleTaskService.UpdateTaskAsync(scheduleTask);
        }
    }
}
