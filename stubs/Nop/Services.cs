// Stand-in for nopCommerce: the Nop.Services calls the plug-in makes, working on the stand-in's database.
using System.Collections.Concurrent;
using System.ComponentModel;
using System.Linq.Expressions;
using System.Net;
using Microsoft.AspNetCore.Http;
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
using Nop.Core.Domain.Stores;
using Nop.Core.Events;
using Nop.Core.Infrastructure;
using Nop.Data;
using Nop.Services.Logging;

namespace Nop.Services.Events
{
    public interface IConsumer<T>
    {
        Task HandleEventAsync(T eventMessage);
    }

    public class EventPublisher : IEventPublisher
    {
        /// <summary>
        /// Hands the event to every registered consumer; a consumer's failure is logged and does not stop the others
        /// </summary>
        public async Task PublishAsync<TEvent>(TEvent @event)
        {
            foreach (var consumer in EngineContext.Current.ResolveAll<IConsumer<TEvent>>())
            {
                try
                {
                    await consumer.HandleEventAsync(@event);
                }
                catch (Exception exception)
                {
                    await EngineContext.Current.Resolve<ILogger>().ErrorAsync(exception.Message, exception);
                }
            }
        }
    }
}

namespace Nop.Services.Logging
{
    public interface ILogger
    {
        Task ErrorAsync(string message, Exception exception = null);
    }

    public class DefaultLogger : ILogger
    {
        private readonly IRepository<Log> _logRepository;

        public DefaultLogger(IRepository<Log> logRepository) => _logRepository = logRepository;

        public Task ErrorAsync(string message, Exception exception = null)
        {
            // The log row gets no log level, customer, IP address or page URL. nopCommerce's
            // logger records these, and it can skip writing when logging is turned off.
            return _logRepository.InsertAsync(new Log { ShortMessage = message, FullMessage = exception?.ToString(), CreatedOnUtc = DateTime.UtcNow }, false);
        }
    }
}

namespace Nop.Services.Configuration
{
    public static class NopSettingsDefaults
    {
        public static CacheKey SettingsAllAsDictionaryCacheKey => new("Nop.setting.all.dictionary.");
    }

    public interface ISettingService
    {
        Task<T> LoadSettingAsync<T>(int storeId = 0) where T : ISettings, new();
        Task<ISettings> LoadSettingAsync(Type type, int storeId = 0);
        Task SaveSettingAsync<T>(T settings, int storeId = 0) where T : ISettings, new();
        Task SaveSettingAsync<T, TPropType>(T settings, Expression<Func<T, TPropType>> keySelector, int storeId = 0, bool clearCache = true) where T : ISettings, new();
        Task SaveSettingOverridablePerStoreAsync<T, TPropType>(T settings, Expression<Func<T, TPropType>> keySelector, bool overrideForStore, int storeId = 0, bool clearCache = true) where T : ISettings, new();
        Task<bool> SettingExistsAsync<T, TPropType>(T settings, Expression<Func<T, TPropType>> keySelector, int storeId = 0) where T : ISettings, new();
        Task DeleteSettingAsync<T>() where T : ISettings, new();
        Task ClearCacheAsync();
    }

    /// <summary>
    /// Keeps each property of a settings class as a row "{class}.{property}" (lower case) per store; store 0 is all stores
    /// </summary>
    public class SettingService : ISettingService
    {
        private readonly IRepository<Setting> _settingRepository;
        private readonly IStaticCacheManager _staticCacheManager;

        public SettingService(IRepository<Setting> settingRepository, IStaticCacheManager staticCacheManager)
        {
            _settingRepository = settingRepository;
            _staticCacheManager = staticCacheManager;
        }

        private static string GetKey(Type type, string propertyName) => $"{type.Name}.{propertyName}".ToLowerInvariant();

        private static string GetKey<T, TPropType>(Expression<Func<T, TPropType>> keySelector) => GetKey(typeof(T), ((MemberExpression)keySelector.Body).Member.Name);

        private Task<List<Setting>> GetAllSettingsAsync()
        {
            return _staticCacheManager.GetAsync(NopSettingsDefaults.SettingsAllAsDictionaryCacheKey, () => _settingRepository.Table.ToListAsync());
        }

        private Task<Setting> GetSettingAsync(string key, int storeId)
        {
            return _settingRepository.Table.FirstOrDefaultAsync(setting => setting.Name == key && setting.StoreId == storeId);
        }

        private async Task SetSettingAsync(string key, Type valueType, object value, int storeId, bool clearCache)
        {
            var text = TypeDescriptor.GetConverter(valueType).ConvertToInvariantString(value) ?? string.Empty;
            var setting = await GetSettingAsync(key, storeId);
            if (setting == null)
                await _settingRepository.InsertAsync(new Setting { Name = key, Value = text, StoreId = storeId });
            else
            {
                setting.Value = text;
                await _settingRepository.UpdateAsync(setting);
            }

            if (clearCache)
                await ClearCacheAsync();
        }

        public async Task<T> LoadSettingAsync<T>(int storeId = 0) where T : ISettings, new()
        {
            return (T)await LoadSettingAsync(typeof(T), storeId);
        }

        public async Task<ISettings> LoadSettingAsync(Type type, int storeId = 0)
        {
            var settings = (ISettings)Activator.CreateInstance(type);
            var allSettings = await GetAllSettingsAsync();
            foreach (var property in type.GetProperties().Where(p => p.CanRead && p.CanWrite))
            {
                var key = GetKey(type, property.Name);
                var setting = allSettings.FirstOrDefault(s => s.Name == key && s.StoreId == storeId)
                    ?? allSettings.FirstOrDefault(s => s.Name == key && s.StoreId == 0);
                // Each stored text goes straight to the property's converter, and a failing
                // conversion throws out of the whole load. nopCommerce instead skips a property
                // whose converter cannot convert from a string, or whose stored value it does not
                // accept as valid.
                if (setting != null)
                    property.SetValue(settings, TypeDescriptor.GetConverter(property.PropertyType).ConvertFromInvariantString(setting.Value));
            }

            return settings;
        }

        public async Task SaveSettingAsync<T>(T settings, int storeId = 0) where T : ISettings, new()
        {
            foreach (var property in typeof(T).GetProperties().Where(p => p.CanRead && p.CanWrite))
                await SetSettingAsync(GetKey(typeof(T), property.Name), property.PropertyType, property.GetValue(settings), storeId, false);
            await ClearCacheAsync();
        }

        public Task SaveSettingAsync<T, TPropType>(T settings, Expression<Func<T, TPropType>> keySelector, int storeId = 0, bool clearCache = true) where T : ISettings, new()
        {
            return SetSettingAsync(GetKey(keySelector), typeof(TPropType), keySelector.Compile()(settings), storeId, clearCache);
        }

        public async Task SaveSettingOverridablePerStoreAsync<T, TPropType>(T settings, Expression<Func<T, TPropType>> keySelector, bool overrideForStore, int storeId = 0, bool clearCache = true) where T : ISettings, new()
        {
            if (overrideForStore || storeId == 0)
            {
                await SaveSettingAsync(settings, keySelector, storeId, clearCache);
                return;
            }

            var setting = await GetSettingAsync(GetKey(keySelector), storeId);
            if (setting != null)
                await _settingRepository.DeleteAsync(setting);
            if (clearCache)
                await ClearCacheAsync();
        }

        public async Task<bool> SettingExistsAsync<T, TPropType>(T settings, Expression<Func<T, TPropType>> keySelector, int storeId = 0) where T : ISettings, new()
        {
            return await GetSettingAsync(GetKey(keySelector), storeId) != null;
        }

        public async Task DeleteSettingAsync<T>() where T : ISettings, new()
        {
            var prefix = typeof(T).Name.ToLowerInvariant() + ".";
            await _settingRepository.DeleteAsync(await _settingRepository.Table.Where(setting => setting.Name.StartsWith(prefix)).ToListAsync());
            await ClearCacheAsync();
        }

        public Task ClearCacheAsync() => _staticCacheManager.RemoveAsync(NopSettingsDefaults.SettingsAllAsDictionaryCacheKey);
    }
}

namespace Nop.Services.Localization
{
    public interface ILanguageService
    {
        Task<Language> GetLanguageByIdAsync(int languageId);
        Task<IList<Language>> GetAllLanguagesAsync(bool showHidden = false, int storeId = 0);
    }

    /// <summary>
    /// Languages; the stand-in has no store mappings, so every language belongs to every store
    /// </summary>
    public class LanguageService : ILanguageService
    {
        private readonly IRepository<Language> _languageRepository;

        public LanguageService(IRepository<Language> languageRepository) => _languageRepository = languageRepository;

        public Task<Language> GetLanguageByIdAsync(int languageId) => _languageRepository.GetByIdAsync(languageId);

        public async Task<IList<Language>> GetAllLanguagesAsync(bool showHidden = false, int storeId = 0)
        {
            return await _languageRepository.Table.Where(language => showHidden || language.Published).OrderBy(language => language.DisplayOrder).ThenBy(language => language.Id).ToListAsync();
        }
    }

    public interface ILocalizationService
    {
        Task<string> GetResourceAsync(string resourceKey);
        Task<string> GetLocalizedEnumAsync<TEnum>(TEnum enumValue) where TEnum : struct;
        Task AddOrUpdateLocaleResourceAsync(IDictionary<string, string> resources);
        Task DeleteLocaleResourcesAsync(IList<string> resourceNames);
    }

    /// <summary>
    /// Resources per language; the working language is the first published one
    /// </summary>
    public class LocalizationService : ILocalizationService
    {
        private readonly ILanguageService _languageService;
        private readonly IRepository<LocaleStringResource> _resourceRepository;

        public LocalizationService(ILanguageService languageService, IRepository<LocaleStringResource> resourceRepository)
        {
            _languageService = languageService;
            _resourceRepository = resourceRepository;
        }

        public async Task<string> GetResourceAsync(string resourceKey)
        {
            var languageId = (await _languageService.GetAllLanguagesAsync()).FirstOrDefault()?.Id ?? 0;
            var name = resourceKey.ToLowerInvariant();
            var resource = await _resourceRepository.Table.FirstOrDefaultAsync(r => r.LanguageId == languageId && r.ResourceName == name);
            return resource?.ResourceValue ?? resourceKey;
        }

        public async Task<string> GetLocalizedEnumAsync<TEnum>(TEnum enumValue) where TEnum : struct
        {
            var key = $"Enums.{typeof(TEnum).FullName}.{enumValue}";
            var text = await GetResourceAsync(key);
            // A key with no resource comes back as the bare enum name, so NotYetShipped stays
            // "NotYetShipped". nopCommerce instead splits the name at its capitals, giving "Not
            // Yet Shipped".
            return text == key ? enumValue.ToString() : text;
        }

        public async Task AddOrUpdateLocaleResourceAsync(IDictionary<string, string> resources)
        {
            foreach (var language in await _languageService.GetAllLanguagesAsync(true))
            {
                foreach (var (key, value) in resources)
                {
                    var name = key.ToLowerInvariant();
                    var resource = await _resourceRepository.Table.FirstOrDefaultAsync(r => r.LanguageId == language.Id && r.ResourceName == name);
                    if (resource == null)
                        await _resourceRepository.InsertAsync(new LocaleStringResource { LanguageId = language.Id, ResourceName = name, ResourceValue = value });
                    else if (resource.ResourceValue != value)
                    {
                        resource.ResourceValue = value;
                        await _resourceRepository.UpdateAsync(resource);
                    }
                }
            }
        }

        public async Task DeleteLocaleResourcesAsync(IList<string> resourceNames)
        {
            var names = resourceNames.Select(name => name.ToLowerInvariant()).ToList();
            await _resourceRepository.DeleteAsync(await _resourceRepository.Table.Where(r => names.Contains(r.ResourceName)).ToListAsync());
        }
    }
}

namespace Nop.Services.Stores
{
    public interface IStoreService
    {
        Task<IList<Store>> GetAllStoresAsync();
        Task<Store> GetStoreByIdAsync(int storeId);
    }

    public class StoreService : IStoreService
    {
        private readonly IRepository<Store> _storeRepository;

        public StoreService(IRepository<Store> storeRepository) => _storeRepository = storeRepository;

        public async Task<IList<Store>> GetAllStoresAsync() => await _storeRepository.Table.OrderBy(store => store.Id).ToListAsync();

        public Task<Store> GetStoreByIdAsync(int storeId) => _storeRepository.GetByIdAsync(storeId);
    }

    /// <summary>
    /// The current store is the first one; the admin's store scope is the request's "storeScope" value
    /// </summary>
    public class StoreContext : IStoreContext
    {
        private readonly IHttpContextAccessor _httpContextAccessor;
        private readonly IStoreService _storeService;

        public StoreContext(IHttpContextAccessor httpContextAccessor, IStoreService storeService)
        {
            _httpContextAccessor = httpContextAccessor;
            _storeService = storeService;
        }

        public async Task<Store> GetCurrentStoreAsync() => (await _storeService.GetAllStoresAsync()).FirstOrDefault();

        public Task<int> GetActiveStoreScopeConfigurationAsync()
        {
            var request = _httpContextAccessor.HttpContext?.Request;
            string value = request?.Query["storeScope"];
            if (string.IsNullOrEmpty(value) && request?.HasFormContentType == true)
                value = request.Form["storeScope"];
            // Any parseable storeScope value is returned even when only one store exists.
            // nopCommerce returns 0 whenever there are fewer than two stores, and reads the scope
            // from the admin customer rather than from the request.
            return Task.FromResult(int.TryParse(value, out var storeId) ? storeId : 0);
        }
    }

    public class WebHelper : IWebHelper
    {
        private readonly IHttpContextAccessor _httpContextAccessor;
        private readonly IStoreContext _storeContext;

        public WebHelper(IHttpContextAccessor httpContextAccessor, IStoreContext storeContext)
        {
            _httpContextAccessor = httpContextAccessor;
            _storeContext = storeContext;
        }

        public string GetStoreLocation()
        {
            var request = _httpContextAccessor.HttpContext?.Request;
            var location = request != null ? $"{request.Scheme}://{request.Host}{request.PathBase}" : _storeContext.GetCurrentStoreAsync().Result?.Url ?? string.Empty;
            return location.TrimEnd('/') + "/";
        }
    }
}

namespace Nop.Services.Common
{
    public interface IAddressService
    {
        Task<Address> GetAddressByIdAsync(int addressId);
    }

    public class AddressService : IAddressService
    {
        private readonly IRepository<Address> _addressRepository;

        public AddressService(IRepository<Address> addressRepository) => _addressRepository = addressRepository;

        public Task<Address> GetAddressByIdAsync(int addressId) => _addressRepository.GetByIdAsync(addressId);
    }
}

namespace Nop.Services.Customers
{
    public interface ICustomerService
    {
        Task<Customer> GetCustomerByIdAsync(int customerId);
        Task<bool> IsInCustomerRoleAsync(Customer customer, string customerRoleSystemName, bool onlyActiveCustomerRoles = true);
        Task<bool> IsGuestAsync(Customer customer, bool onlyActiveCustomerRoles = true);
        Task<Address> GetCustomerBillingAddressAsync(Customer customer);
        Task<string> GetCustomerFullNameAsync(Customer customer);
        Task InsertCustomerAsync(Customer customer, string customerRoleSystemName, Address billingAddress = null);
    }

    public class CustomerService : ICustomerService
    {
        private readonly IRepository<Address> _addressRepository;
        private readonly IRepository<Customer> _customerRepository;
        private readonly IRepository<CustomerCustomerRoleMapping> _mappingRepository;
        private readonly IRepository<CustomerRole> _roleRepository;

        public CustomerService(IRepository<Address> addressRepository, IRepository<Customer> customerRepository,
            IRepository<CustomerCustomerRoleMapping> mappingRepository, IRepository<CustomerRole> roleRepository)
        {
            _addressRepository = addressRepository;
            _customerRepository = customerRepository;
            _mappingRepository = mappingRepository;
            _roleRepository = roleRepository;
        }

        public Task<Customer> GetCustomerByIdAsync(int customerId) => _customerRepository.GetByIdAsync(customerId);

        public async Task<bool> IsInCustomerRoleAsync(Customer customer, string customerRoleSystemName, bool onlyActiveCustomerRoles = true)
        {
            var roleIds = await _roleRepository.Table
                .Where(role => role.SystemName == customerRoleSystemName && (role.Active || !onlyActiveCustomerRoles))
                .Select(role => role.Id).ToListAsync();
            return await _mappingRepository.Table.AnyAsync(mapping => mapping.CustomerId == customer.Id && roleIds.Contains(mapping.CustomerRoleId));
        }

        public Task<bool> IsGuestAsync(Customer customer, bool onlyActiveCustomerRoles = true)
        {
            return IsInCustomerRoleAsync(customer, NopCustomerDefaults.GuestsRoleName, onlyActiveCustomerRoles);
        }

        public Task<Address> GetCustomerBillingAddressAsync(Customer customer) => _addressRepository.GetByIdAsync(customer.BillingAddressId);

        public Task<string> GetCustomerFullNameAsync(Customer customer)
        {
            return Task.FromResult($"{customer.FirstName} {customer.LastName}".Trim());
        }

        /// <summary>
        /// Registration as the shop does it: the customer, its billing address if any, and its role
        /// </summary>
        public async Task InsertCustomerAsync(Customer customer, string customerRoleSystemName, Address billingAddress = null)
        {
            if (billingAddress != null)
            {
                await _addressRepository.InsertAsync(billingAddress);
                customer.BillingAddressId = billingAddress.Id;
            }

            customer.CreatedOnUtc = DateTime.UtcNow;
            await _customerRepository.InsertAsync(customer);
            var role = await _roleRepository.Table.FirstOrDefaultAsync(r => r.SystemName == customerRoleSystemName);
            await _mappingRepository.InsertAsync(new CustomerCustomerRoleMapping { CustomerId = customer.Id, CustomerRoleId = role.Id });
        }
    }
}

namespace Nop.Services.Orders
{
    public interface IOrderService
    {
        Task<IPagedList<Order>> SearchOrdersAsync(int storeId = 0, int vendorId = 0, int customerId = 0, int productId = 0, int affiliateId = 0,
            int warehouseId = 0, int billingCountryId = 0, string paymentMethodSystemName = null, DateTime? createdFromUtc = null, DateTime? createdToUtc = null,
            List<int> osIds = null, List<int> psIds = null, List<int> ssIds = null, string billingPhone = null, string billingEmail = null,
            string billingLastName = "", string orderNotes = null, int pageIndex = 0, int pageSize = int.MaxValue, bool getOnlyTotalCount = false);
        Task<Order> GetOrderByIdAsync(int orderId);
        Task<Order> PlaceOrderAsync(int customerId, int storeId);
    }

    /// <summary>
    /// Orders; the stand-in's orders carry no vendors, products, addresses or statuses, so only the store, customer and date filters apply
    /// </summary>
    public class OrderService : IOrderService
    {
        private readonly IRepository<ShoppingCartItem> _cartRepository;
        private readonly IEventPublisher _eventPublisher;
        private readonly IRepository<Order> _orderRepository;

        public OrderService(IRepository<ShoppingCartItem> cartRepository, IEventPublisher eventPublisher, IRepository<Order> orderRepository)
        {
            _cartRepository = cartRepository;
            _eventPublisher = eventPublisher;
            _orderRepository = orderRepository;
        }

        public Task<IPagedList<Order>> SearchOrdersAsync(int storeId = 0, int vendorId = 0, int customerId = 0, int productId = 0, int affiliateId = 0,
            int warehouseId = 0, int billingCountryId = 0, string paymentMethodSystemName = null, DateTime? createdFromUtc = null, DateTime? createdToUtc = null,
            List<int> osIds = null, List<int> psIds = null, List<int> ssIds = null, string billingPhone = null, string billingEmail = null,
            string billingLastName = "", string orderNotes = null, int pageIndex = 0, int pageSize = int.MaxValue, bool getOnlyTotalCount = false)
        {
            var query = _orderRepository.Table;
            if (storeId > 0)
                query = query.Where(order => order.StoreId == storeId);
            if (customerId > 0)
                query = query.Where(order => order.CustomerId == customerId);
            if (createdFromUtc.HasValue)
                query = query.Where(order => order.CreatedOnUtc >= createdFromUtc.Value);
            if (createdToUtc.HasValue)
                query = query.Where(order => order.CreatedOnUtc <= createdToUtc.Value);
            return query.OrderByDescending(order => order.CreatedOnUtc).ToPagedListAsync(pageIndex, getOnlyTotalCount ? 0 : pageSize);
        }

        public Task<Order> GetOrderByIdAsync(int orderId) => _orderRepository.GetByIdAsync(orderId);

        /// <summary>
        /// Checkout in the shop's order: the order is inserted, the cart's items removed, then OrderPlacedEvent published
        /// </summary>
        public async Task<Order> PlaceOrderAsync(int customerId, int storeId)
        {
            var cart = await _cartRepository.Table.Where(item => item.CustomerId == customerId && item.StoreId == storeId
                && item.ShoppingCartTypeId == (int)ShoppingCartType.ShoppingCart).ToListAsync();
            var order = new Order { CustomerId = customerId, StoreId = storeId, OrderTotal = cart.Sum(item => item.Quantity), CreatedOnUtc = DateTime.UtcNow };
            await _orderRepository.InsertAsync(order);
            await _cartRepository.DeleteAsync(cart);
            await _eventPublisher.PublishAsync(new OrderPlacedEvent(order));
            return order;
        }
    }

    public interface IShoppingCartService
    {
        Task<IList<ShoppingCartItem>> GetShoppingCartAsync(Customer customer, ShoppingCartType? shoppingCartType = null, int storeId = 0);
        Task<ShoppingCartItem> AddToCartAsync(int customerId, int productId, int quantity, int storeId, ShoppingCartType shoppingCartType = ShoppingCartType.ShoppingCart);
        Task<ShoppingCartItem> UpdateShoppingCartItemAsync(int shoppingCartItemId, int quantity);
        Task DeleteShoppingCartItemAsync(int shoppingCartItemId);
    }

    public class ShoppingCartService : IShoppingCartService
    {
        private readonly IRepository<ShoppingCartItem> _cartRepository;

        public ShoppingCartService(IRepository<ShoppingCartItem> cartRepository) => _cartRepository = cartRepository;

        public async Task<IList<ShoppingCartItem>> GetShoppingCartAsync(Customer customer, ShoppingCartType? shoppingCartType = null, int storeId = 0)
        {
            var typeId = (int?)shoppingCartType;
            var query = _cartRepository.Table.Where(item => item.CustomerId == customer.Id);
            if (typeId.HasValue)
                query = query.Where(item => item.ShoppingCartTypeId == typeId.Value);
            if (storeId > 0)
                query = query.Where(item => item.StoreId == storeId);
            return await query.OrderBy(item => item.Id).ToListAsync();
        }

        /// <summary>
        /// Adds a product to the cart, or raises the quantity of the item that already holds it
        /// </summary>
        public async Task<ShoppingCartItem> AddToCartAsync(int customerId, int productId, int quantity, int storeId, ShoppingCartType shoppingCartType = ShoppingCartType.ShoppingCart)
        {
            var item = await _cartRepository.Table.FirstOrDefaultAsync(i => i.CustomerId == customerId && i.ProductId == productId
                && i.StoreId == storeId && i.ShoppingCartTypeId == (int)shoppingCartType);
            if (item != null)
                return await UpdateShoppingCartItemAsync(item.Id, item.Quantity + quantity);

            var now = DateTime.UtcNow;
            item = new ShoppingCartItem { CustomerId = customerId, ProductId = productId, Quantity = quantity, StoreId = storeId, ShoppingCartType = shoppingCartType, CreatedOnUtc = now, UpdatedOnUtc = now };
            await _cartRepository.InsertAsync(item);
            return item;
        }

        public async Task<ShoppingCartItem> UpdateShoppingCartItemAsync(int shoppingCartItemId, int quantity)
        {
            var item = await _cartRepository.GetByIdAsync(shoppingCartItemId);
            // The quantity is written as given, so zero or a negative number leaves the item in
            // the cart. nopCommerce deletes the item when the new quantity is not above zero.
            item.Quantity = quantity;
            item.UpdatedOnUtc = DateTime.UtcNow;
            await _cartRepository.UpdateAsync(item);
            return item;
        }

        public async Task DeleteShoppingCartItemAsync(int shoppingCartItemId)
        {
            await _cartRepository.DeleteAsync(await _cartRepository.GetByIdAsync(shoppingCartItemId));
        }
    }
}

namespace Nop.Services.Messages
{
    public class Token
    {
        public Token(string key, object value, bool neverHtmlEncoded = false)
        {
            Key = key;
            Value = value;
            NeverHtmlEncoded = neverHtmlEncoded;
        }

        public string Key { get; }
        public object Value { get; }
        public bool NeverHtmlEncoded { get; }
    }

    public interface ITokenizer
    {
        string Replace(string template, IEnumerable<Token> tokens, bool htmlEncode);
    }

    public class Tokenizer : ITokenizer
    {
        /// <summary>
        /// Matching of %Key% is always case-insensitive, and tokens are applied in list order. {%if
        /// ...%} conditional blocks are left in the text as they are, where nopCommerce's tokenizer
        /// evaluates them.
        /// </summary>
        public string Replace(string template, IEnumerable<Token> tokens, bool htmlEncode)
        {
            foreach (var token in tokens)
            {
                var value = token.Value?.ToString() ?? string.Empty;
                template = template?.Replace($"%{token.Key}%", htmlEncode && !token.NeverHtmlEncoded ? WebUtility.HtmlEncode(value) : value, StringComparison.InvariantCultureIgnoreCase);
            }

            return template;
        }
    }

    public interface IMessageTokenProvider
    {
        Task AddStoreTokensAsync(IList<Token> tokens, Store store, EmailAccount emailAccount);
        Task AddCustomerTokensAsync(IList<Token> tokens, Customer customer);
    }

    /// <summary>
    /// Only these few store and customer tokens are added, and no EntityTokensAddedEvent is
    /// published. nopCommerce adds many more, such as the company details, and publishes that
    /// event, so consumers can add tokens of their own.
    /// </summary>
    public class MessageTokenProvider : IMessageTokenProvider
    {
        private readonly Customers.ICustomerService _customerService;

        public MessageTokenProvider(Customers.ICustomerService customerService) => _customerService = customerService;

        public Task AddStoreTokensAsync(IList<Token> tokens, Store store, EmailAccount emailAccount)
        {
            tokens.Add(new Token("Store.Name", store.Name));
            tokens.Add(new Token("Store.URL", store.Url, true));
            tokens.Add(new Token("Store.Email", emailAccount.Email));
            return Task.CompletedTask;
        }

        public async Task AddCustomerTokensAsync(IList<Token> tokens, Customer customer)
        {
            tokens.Add(new Token("Customer.Email", customer.Email));
            tokens.Add(new Token("Customer.FullName", await _customerService.GetCustomerFullNameAsync(customer)));
            tokens.Add(new Token("Customer.FirstName", customer.FirstName));
            tokens.Add(new Token("Customer.LastName", customer.LastName));
        }
    }

    public static class EventPublisherExtensions
    {
        public static Task MessageTokensAddedAsync<U>(this IEventPublisher eventPublisher, MessageTemplate message, IList<U> tokens)
        {
            return eventPublisher.PublishAsync(new MessageTokensAddedEvent<U>(message, tokens));
        }
    }

    public interface IEmailAccountService
    {
        Task<EmailAccount> GetEmailAccountByIdAsync(int emailAccountId);
        Task<IList<EmailAccount>> GetAllEmailAccountsAsync();
    }

    public class EmailAccountService : IEmailAccountService
    {
        private readonly IRepository<EmailAccount> _emailAccountRepository;

        public EmailAccountService(IRepository<EmailAccount> emailAccountRepository) => _emailAccountRepository = emailAccountRepository;

        public Task<EmailAccount> GetEmailAccountByIdAsync(int emailAccountId) => _emailAccountRepository.GetByIdAsync(emailAccountId);

        public async Task<IList<EmailAccount>> GetAllEmailAccountsAsync() => await _emailAccountRepository.Table.OrderBy(account => account.Id).ToListAsync();
    }

    public interface IMessageTemplateService
    {
        Task<IList<MessageTemplate>> GetMessageTemplatesByNameAsync(string messageTemplateName, int? storeId = null);
        Task InsertMessageTemplateAsync(MessageTemplate messageTemplate);
        Task UpdateMessageTemplateAsync(MessageTemplate messageTemplate);
        Task DeleteMessageTemplateAsync(MessageTemplate messageTemplate);
    }

    /// <summary>
    /// Message templates; the stand-in has no store mappings, so a template serves every store
    /// </summary>
    public class MessageTemplateService : IMessageTemplateService
    {
        private readonly IRepository<MessageTemplate> _templateRepository;

        public MessageTemplateService(IRepository<MessageTemplate> templateRepository) => _templateRepository = templateRepository;

        public async Task<IList<MessageTemplate>> GetMessageTemplatesByNameAsync(string messageTemplateName, int? storeId = null)
        {
            return await _templateRepository.Table.Where(template => template.Name == messageTemplateName).OrderBy(template => template.Id).ToListAsync();
        }

        public Task InsertMessageTemplateAsync(MessageTemplate messageTemplate) => _templateRepository.InsertAsync(messageTemplate);

        public Task UpdateMessageTemplateAsync(MessageTemplate messageTemplate) => _templateRepository.UpdateAsync(messageTemplate);

        public Task DeleteMessageTemplateAsync(MessageTemplate messageTemplate) => _templateRepository.DeleteAsync(messageTemplate);
    }

    public interface IQueuedEmailService
    {
        Task InsertQueuedEmailAsync(QueuedEmail queuedEmail);
        Task<QueuedEmail> GetQueuedEmailByIdAsync(int queuedEmailId);
        Task UpdateQueuedEmailAsync(QueuedEmail queuedEmail);
        Task DeleteQueuedEmailAsync(QueuedEmail queuedEmail);
    }

    public class QueuedEmailService : IQueuedEmailService
    {
        private readonly IRepository<QueuedEmail> _queuedEmailRepository;

        public QueuedEmailService(IRepository<QueuedEmail> queuedEmailRepository) => _queuedEmailRepository = queuedEmailRepository;

        public Task InsertQueuedEmailAsync(QueuedEmail queuedEmail) => _queuedEmailRepository.InsertAsync(queuedEmail);

        public Task<QueuedEmail> GetQueuedEmailByIdAsync(int queuedEmailId) => _queuedEmailRepository.GetByIdAsync(queuedEmailId);

        public Task UpdateQueuedEmailAsync(QueuedEmail queuedEmail) => _queuedEmailRepository.UpdateAsync(queuedEmail);

        public Task DeleteQueuedEmailAsync(QueuedEmail queuedEmail) => _queuedEmailRepository.DeleteAsync(queuedEmail);
    }

    public interface IWorkflowMessageService
    {
        Task<int> SendNotificationAsync(MessageTemplate messageTemplate, EmailAccount emailAccount, int languageId, IList<Token> tokens,
            string toEmailAddress, string toName, string attachmentFilePath = null, string attachmentFileName = null,
            string replyToEmailAddress = null, string replyToName = null, string fromEmail = null, string fromName = null, string subject = null);
    }

    /// <summary>
    /// Queues a template's email with its tokens replaced; the stand-in has no localized templates, so the language changes nothing
    /// </summary>
    public class WorkflowMessageService : IWorkflowMessageService
    {
        private readonly IQueuedEmailService _queuedEmailService;
        private readonly ITokenizer _tokenizer;

        public WorkflowMessageService(IQueuedEmailService queuedEmailService, ITokenizer tokenizer)
        {
            _queuedEmailService = queuedEmailService;
            _tokenizer = tokenizer;
        }

        public async Task<int> SendNotificationAsync(MessageTemplate messageTemplate, EmailAccount emailAccount, int languageId, IList<Token> tokens,
            string toEmailAddress, string toName, string attachmentFilePath = null, string attachmentFileName = null,
            string replyToEmailAddress = null, string replyToName = null, string fromEmail = null, string fromName = null, string subject = null)
        {
            var now = DateTime.UtcNow;
            var delay = messageTemplate.DelayBeforeSend ?? 0;
            // The attachment and reply-to arguments are never copied onto the queued email, and no
            // priority is set. nopCommerce's SendNotificationAsync stores them. A DelayPeriodId of
            // 1 counts the delay in days and any other value in hours. For example, a delay of 2
            // with DelayPeriodId 0 holds the email until two hours after now.
            var email = new QueuedEmail
            {
                From = string.IsNullOrEmpty(fromEmail) ? emailAccount.Email : fromEmail,
                FromName = string.IsNullOrEmpty(fromName) ? emailAccount.DisplayName : fromName,
                To = toEmailAddress,
                ToName = toName,
                Bcc = messageTemplate.BccEmailAddresses,
                Subject = _tokenizer.Replace(string.IsNullOrEmpty(subject) ? messageTemplate.Subject : subject, tokens, false),
                Body = _tokenizer.Replace(messageTemplate.Body, tokens, true),
                CreatedOnUtc = now,
                DontSendBeforeDateUtc = delay > 0 ? (messageTemplate.DelayPeriodId == 1 ? now.AddDays(delay) : now.AddHours(delay)) : null,
                EmailAccountId = emailAccount.Id
            };
            await _queuedEmailService.InsertQueuedEmailAsync(email);
            return email.Id;
        }
    }

    public enum NotifyType
    {
        Success,
        Error
    }

    public interface INotificationService
    {
        void SuccessNotification(string message, bool encode = true);
        void ErrorNotification(string message, bool encode = true);
    }

    /// <summary>
    /// Keeps notifications until the admin layout takes them, across a redirect too
    /// </summary>
    public class NotificationService : INotificationService
    {
        private readonly ConcurrentQueue<(NotifyType Type, string Message)> _notifications = new();

        public void SuccessNotification(string message, bool encode = true) => _notifications.Enqueue((NotifyType.Success, encode ? WebUtility.HtmlEncode(message) : message));

        public void ErrorNotification(string message, bool encode = true) => _notifications.Enqueue((NotifyType.Error, encode ? WebUtility.HtmlEncode(message) : message));

        public IList<(NotifyType Type, string Message)> TakeNotifications()
        {
            var taken = new List<(NotifyType, string)>();
            while (_notifications.TryDequeue(out var notification))
                taken.Add(notification);
            return taken;
        }
    }
}

namespace Nop.Services.Helpers
{
    public interface IDateTimeHelper
    {
        Task<DateTime> ConvertToUserTimeAsync(DateTime dt, DateTimeKind sourceDateTimeKind);
    }

    /// <summary>
    /// The user's time zone is the machine's
    /// </summary>
    public class DateTimeHelper : IDateTimeHelper
    {
        public Task<DateTime> ConvertToUserTimeAsync(DateTime dt, DateTimeKind sourceDateTimeKind)
        {
            return Task.FromResult(DateTime.SpecifyKind(dt, sourceDateTimeKind).ToLocalTime());
        }
    }
}

namespace Nop.Services.Security
{
    public class PermissionRecord
    {
        public string SystemName { get; set; }
    }

    public static class StandardPermissionProvider
    {
        public static readonly PermissionRecord ManageCampaigns = new() { SystemName = "ManageCampaigns" };
    }

    public interface IPermissionService
    {
        Task<bool> AuthorizeAsync(PermissionRecord permission);
    }

    /// <summary>
    /// Sign-in is not rebuilt: the example works as its admin, and the Administrators role is granted every permission
    /// </summary>
    public class PermissionService : IPermissionService
    {
        private readonly Customers.ICustomerService _customerService;
        private readonly IRepository<Customer> _customerRepository;

        public PermissionService(Customers.ICustomerService customerService, IRepository<Customer> customerRepository)
        {
            _customerService = customerService;
            _customerRepository = customerRepository;
        }

        /// <summary>
        /// The permission argument is never read. Every permission is granted exactly when the
        /// customer with NopEngine.AdminEmail exists and holds an active Administrators role.
        /// nopCommerce instead checks the record's role mappings against the current customer.
        /// </summary>
        public async Task<bool> AuthorizeAsync(PermissionRecord permission)
        {
            var admin = await _customerRepository.Table.FirstOrDefaultAsync(customer => customer.Email == NopEngine.AdminEmail);
            return admin != null && await _customerService.IsInCustomerRoleAsync(admin, NopCustomerDefaults.AdministratorsRoleName);
        }
    }
}
