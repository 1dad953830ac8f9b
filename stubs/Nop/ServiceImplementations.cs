// Stand-in for nopCommerce's service implementations: plain in-memory versions of the host services
// the plugin calls, backed by MemoryRepository tables.
using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.Linq;
using System.Linq.Expressions;
using Microsoft.AspNetCore.Http;
using Newtonsoft.Json;
using Nop.Core;
using Nop.Core.Configuration;
using Nop.Core.Data;
using Nop.Core.Domain.Catalog;
using Nop.Core.Domain.Customers;
using Nop.Core.Domain.Directory;
using Nop.Core.Domain.Localization;
using Nop.Core.Domain.Orders;
using Nop.Core.Domain.Payments;
using Nop.Core.Domain.Security;
using Nop.Core.Domain.Stores;
using Nop.Services.Catalog;
using Nop.Services.Common;
using Nop.Services.Configuration;
using Nop.Services.Customers;
using Nop.Services.Directory;
using Nop.Services.Discounts;
using Nop.Services.Localization;
using Nop.Services.Logging;
using Nop.Services.Orders;
using Nop.Services.Payments;
using Nop.Services.Security;
using Nop.Services.Stores;
using Nop.Services.Tax;

namespace Nop.Services
{
    /// <summary>Settings as JSON values under "settingsclass.property", per store (0 = all stores).</summary>
    public class SettingService : ISettingService
    {
        /// <summary>
        /// Settings live only in this dictionary, as JSON under "key|storeId", and ClearCache does
        /// nothing. nopCommerce keeps settings in its Setting table as converter-made strings
        /// behind a cache.
        /// </summary>
        private readonly ConcurrentDictionary<string, string> _values = new ConcurrentDictionary<string, string>();

        private static string Key(Type type, string property) => (type.Name + "." + property).ToLowerInvariant();
        private static string Member<T, TPropType>(Expression<Func<T, TPropType>> keySelector) => ((MemberExpression)keySelector.Body).Member.Name;

        private bool Find(string key, int storeId, out string json) =>
            _values.TryGetValue(key + "|" + storeId, out json) || (storeId > 0 && _values.TryGetValue(key + "|0", out json));

        private void Set(string key, int storeId, object value) => _values[key + "|" + storeId] = JsonConvert.SerializeObject(value);

        public object LoadSetting(Type type, int storeId = 0)
        {
            var settings = Activator.CreateInstance(type);
            foreach (var property in type.GetProperties().Where(p => p.CanWrite))
                if (Find(Key(type, property.Name), storeId, out var json))
                    property.SetValue(settings, JsonConvert.DeserializeObject(json, property.PropertyType));
            return settings;
        }

        public T LoadSetting<T>(int storeId = 0) where T : ISettings, new() => (T)LoadSetting(typeof(T), storeId);

        public void SaveSetting<T>(T settings, int storeId = 0) where T : ISettings, new()
        {
            foreach (var property in typeof(T).GetProperties().Where(p => p.CanWrite))
                Set(Key(typeof(T), property.Name), storeId, property.GetValue(settings));
        }

        public void SaveSetting<T, TPropType>(T settings, Expression<Func<T, TPropType>> keySelector, int storeId = 0, bool clearCache = true) where T : ISettings, new() =>
            Set(Key(typeof(T), Member(keySelector)), storeId, keySelector.Compile()(settings));

        public void SaveSettingOverridablePerStore<T, TPropType>(T settings, Expression<Func<T, TPropType>> keySelector, bool overrideForStore, int storeId = 0, bool clearCache = true) where T : ISettings, new()
        {
            if (overrideForStore || storeId == 0)
                SaveSetting(settings, keySelector, storeId, clearCache);
            else
                _values.TryRemove(Key(typeof(T), Member(keySelector)) + "|" + storeId, out _);
        }

        public bool SettingExists<T, TPropType>(T settings, Expression<Func<T, TPropType>> keySelector, int storeId = 0) where T : ISettings, new() =>
            _values.ContainsKey(Key(typeof(T), Member(keySelector)) + "|" + storeId);

        public void DeleteSetting<T>() where T : ISettings, new()
        {
            foreach (var key in _values.Keys.Where(k => k.StartsWith(typeof(T).Name.ToLowerInvariant() + ".")))
                _values.TryRemove(key, out _);
        }

        public T GetSettingByKey<T>(string key, T defaultValue = default, int storeId = 0) =>
            Find(key.Trim().ToLowerInvariant(), storeId, out var json) ? JsonConvert.DeserializeObject<T>(json) : defaultValue;

        public void ClearCache() { }
    }

    /// <summary>
    /// This stub takes the first customer row and the first language row and throws when either
    /// table is empty. nopCommerce resolves both from the request, cookies and customer settings.
    /// </summary>
    public class WorkContext : IWorkContext
    {
        private readonly IRepository<Customer> _customers;
        private readonly IRepository<Language> _languages;
        public WorkContext(IRepository<Customer> customers, IRepository<Language> languages) { _customers = customers; _languages = languages; }

        /// <summary>The store's one registered customer.</summary>
        public Customer CurrentCustomer => _customers.Table.First();
        public Language WorkingLanguage => _languages.Table.First();
    }

    /// <summary>
    /// CurrentStore is the first store, not the one matching the request host. When several stores
    /// exist, the admin scope is simply that store, not the admin's saved choice.
    /// </summary>
    public class StoreContext : IStoreContext
    {
        private readonly IRepository<Store> _stores;
        public StoreContext(IRepository<Store> stores) { _stores = stores; }
        public Store CurrentStore => _stores.Table.First();
        public int ActiveStoreScopeConfiguration => _stores.Table.Count() > 1 ? CurrentStore.Id : 0;
    }

    public class WebHelper : IWebHelper
    {
        private readonly IHttpContextAccessor _httpContextAccessor;
        private readonly IStoreContext _storeContext;
        public WebHelper(IHttpContextAccessor httpContextAccessor, IStoreContext storeContext) { _httpContextAccessor = httpContextAccessor; _storeContext = storeContext; }

        public string GetStoreHost(bool useSsl)
        {
            var request = _httpContextAccessor.HttpContext?.Request;
            return request == null ? "" : $"{(useSsl ? "https" : "http")}://{request.Host}/";
        }

        public string GetStoreLocation(bool? useSsl = null)
        {
            var request = _httpContextAccessor.HttpContext?.Request;
            if (request == null)
                return _storeContext.CurrentStore.Url;
            return GetStoreHost(useSsl ?? request.IsHttps).TrimEnd('/') + request.PathBase + "/";
        }
    }

    public class Logger : ILogger
    {
        public ConcurrentQueue<string> Entries { get; } = new ConcurrentQueue<string>();
        /// <summary>
        /// Only the text is queued; the exception and customer are dropped, whereas nopCommerce
        /// saves a log record with both.
        /// </summary>
        public void Error(string message, Exception exception = null, Customer customer = null) => Entries.Enqueue("Error: " + message);
        public void Warning(string message, Exception exception = null, Customer customer = null) => Entries.Enqueue("Warning: " + message);
    }

    public class PermissionService : IPermissionService
    {
        private readonly IWorkContext _workContext;
        public PermissionService(IWorkContext workContext) { _workContext = workContext; }
        /// <summary>
        /// The permission asked for is ignored and any registered customer passes, unlike
        /// nopCommerce's role-based check.
        /// </summary>
        public bool Authorize(PermissionRecord permission) => _workContext.CurrentCustomer.IsRegistered;
    }

    public class LocalizationService : ILocalizationService, ILanguageService
    {
        private readonly MemoryRepository<LocaleStringResource> _resources;
        private readonly IRepository<Language> _languages;
        private readonly IWorkContext _workContext;
        public LocalizationService(MemoryRepository<LocaleStringResource> resources, IRepository<Language> languages, IWorkContext workContext)
        {
            _resources = resources; _languages = languages; _workContext = workContext;
        }

        public string GetResource(string resourceKey) =>
            GetLocaleStringResourceByName(resourceKey, _workContext.WorkingLanguage.Id)?.ResourceValue ?? resourceKey;

        public LocaleStringResource GetLocaleStringResourceByName(string resourceName, int languageId, bool logIfNotFound = true) =>
            _resources.Table.FirstOrDefault(r => r.LanguageId == languageId && string.Equals(r.ResourceName, resourceName, StringComparison.InvariantCultureIgnoreCase));

        public void InsertLocaleStringResource(LocaleStringResource localeStringResource) => _resources.Insert(localeStringResource);
        /// <summary>
        /// This does nothing here, unlike nopCommerce, which saves the change.
        /// </summary>
        public void UpdateLocaleStringResource(LocaleStringResource localeStringResource) { }
        public IList<Language> GetAllLanguages(bool showHidden = false, int storeId = 0, bool loadCacheableCopy = true) => _languages.Table.ToList();
    }

    public class EntityServices : ICustomerService, ICurrencyService, IStoreService, IAddressService, IGenericAttributeService
    {
        private readonly IRepository<Customer> _customers;
        private readonly IRepository<Currency> _currencies;
        private readonly IRepository<Store> _stores;
        private readonly ConcurrentDictionary<string, object> _attributes;
        public EntityServices(IRepository<Customer> customers, IRepository<Currency> currencies, IRepository<Store> stores, ConcurrentDictionary<string, object> attributes)
        {
            _customers = customers; _currencies = currencies; _stores = stores; _attributes = attributes;
        }

        public Customer GetCustomerById(int customerId) => _customers.Table.FirstOrDefault(c => c.Id == customerId);
        /// <summary>
        /// UpdateCustomer does nothing in this stub.
        /// </summary>
        public void UpdateCustomer(Customer customer) { }
        public Currency GetCurrencyById(int currencyId, bool loadCacheableCopy = true) => _currencies.Table.FirstOrDefault(c => c.Id == currencyId);
        public IList<Store> GetAllStores(bool loadCacheableCopy = true) => _stores.Table.ToList();
        public Store GetStoreById(int storeId, bool loadCacheableCopy = true) => _stores.Table.FirstOrDefault(s => s.Id == storeId);

        private static string AttributeKey(BaseEntity entity, string key, int storeId) => $"{entity.GetType().Name}|{entity.Id}|{key}|{storeId}";

        /// <summary>
        /// Values are stored as objects and cast back on read, so reading with another type throws
        /// InvalidCastException. nopCommerce stores strings and converts them on read.
        /// </summary>
        public void SaveAttribute<TPropType>(BaseEntity entity, string key, TPropType value, int storeId = 0) =>
            _attributes[AttributeKey(entity, key, storeId)] = value;

        public TPropType GetAttribute<TPropType>(BaseEntity entity, string key, int storeId = 0) =>
            _attributes.TryGetValue(AttributeKey(entity, key, storeId), out var value) ? (TPropType)value : default;
    }

    public class CatalogServices : IPriceCalculationService, ITaxService, IProductAttributeParser, IShoppingCartService
    {
        /// <summary>
        /// Prices skip discounts, attributes and tax here. The unit price is the product price, and
        /// GetProductPrice returns its input with a zero tax rate.
        /// </summary>
        public decimal GetUnitPrice(ShoppingCartItem shoppingCartItem, bool includeDiscounts = true) => shoppingCartItem.Product.Price;

        public decimal GetProductPrice(Product product, decimal price, bool includingTax, Customer customer, out decimal taxRate)
        {
            taxRate = 0;
            return price;
        }

        public ProductAttributeCombination FindProductAttributeCombination(Product product, string attributesXml) =>
            product.ProductAttributeCombinations.FirstOrDefault(c => c.AttributesXml == attributesXml);

        public bool ShoppingCartIsRecurring(IList<ShoppingCartItem> shoppingCart) => shoppingCart.Any(item => item.Product.IsRecurring);
        public bool ShoppingCartRequiresShipping(IList<ShoppingCartItem> shoppingCart) => shoppingCart.Any(item => item.Product.IsShipEnabled);

        public string GetRecurringCycleInfo(IList<ShoppingCartItem> shoppingCart, out int cycleLength, out RecurringProductCyclePeriod cyclePeriod, out int totalCycles)
        {
            var products = shoppingCart.Select(item => item.Product).Where(p => p.IsRecurring).ToList();
            var first = products.FirstOrDefault();
            cycleLength = first?.RecurringCycleLength ?? 0;
            cyclePeriod = first?.RecurringCyclePeriod ?? RecurringProductCyclePeriod.Days;
            totalCycles = first?.RecurringTotalCycles ?? 0;
            if (first == null)
                return "No recurring products";
            var (length, period, cycles) = (cycleLength, cyclePeriod, totalCycles);
            return products.Any(p => p.RecurringCycleLength != length || p.RecurringCyclePeriod != period || p.RecurringTotalCycles != cycles)
                ? "Your cart has recurring items with conflicting recurring cycle lengths, periods or total cycles."
                : "";
        }
    }

    public class PaymentService : IPaymentService
    {
        private readonly Lazy<IEnumerable<IPaymentMethod>> _paymentMethods;
        private readonly PaymentSettings _paymentSettings;
        public PaymentService(Lazy<IEnumerable<IPaymentMethod>> paymentMethods, PaymentSettings paymentSettings) { _paymentMethods = paymentMethods; _paymentSettings = paymentSettings; }

        public static decimal SubTotal(IList<ShoppingCartItem> cart) => cart.Sum(item => item.Product.Price * item.Quantity);

        public decimal CalculateAdditionalFee(IList<ShoppingCartItem> cart, decimal fee, bool usePercentage)
        {
            if (fee <= 0)
                return 0;
            return usePercentage ? Math.Round(SubTotal(cart) * fee / 100m, 2) : fee;
        }

        /// <summary>The active payment method of that system name, or null.</summary>
        public IPaymentMethod LoadActivePaymentMethod(string systemName) =>
            _paymentSettings.ActivePaymentMethodSystemNames.Contains(systemName ?? "")
                ? _paymentMethods.Value.FirstOrDefault(m => m.PluginDescriptor.SystemName == systemName)
                : null;
    }

    public class OrderTotalCalculationService : IOrderTotalCalculationService
    {
        private readonly PaymentService _paymentService;
        private readonly EntityServices _entities;
        private readonly IStoreContext _storeContext;
        public OrderTotalCalculationService(PaymentService paymentService, EntityServices entities, IStoreContext storeContext)
        {
            _paymentService = paymentService; _entities = entities; _storeContext = storeContext;
        }

        /// <summary>
        /// The total is only the subtotal plus the selected method's fee, rounded to two places,
        /// and it is never null. The discount, gift card, reward point, shipping and tax steps that
        /// nopCommerce applies are skipped.
        /// </summary>
        public decimal? GetShoppingCartTotal(IList<ShoppingCartItem> cart, out decimal discountAmount, out List<DiscountForCaching> appliedDiscounts,
            out List<AppliedGiftCard> appliedGiftCards, out int redeemedRewardPoints, out decimal redeemedRewardPointsAmount,
            bool? useRewardPoints = null, bool usePaymentMethodAdditionalFee = true)
        {
            discountAmount = 0; appliedDiscounts = new List<DiscountForCaching>(); appliedGiftCards = new List<AppliedGiftCard>();
            redeemedRewardPoints = 0; redeemedRewardPointsAmount = 0;
            var fee = 0m;
            if (usePaymentMethodAdditionalFee && cart.Any())
            {
                var systemName = _entities.GetAttribute<string>(cart[0].Customer, NopCustomerDefaults.SelectedPaymentMethodAttribute, _storeContext.CurrentStore.Id);
                fee = _paymentService.LoadActivePaymentMethod(systemName)?.GetAdditionalHandlingFee(cart) ?? 0;
            }
            return Math.Round(PaymentService.SubTotal(cart) + fee, 2);
        }
    }

    public class OrderService : IOrderService
    {
        private readonly MemoryRepository<Order> _orders;
        private readonly MemoryRepository<RecurringPayment> _recurringPayments;
        public OrderService(MemoryRepository<Order> orders, MemoryRepository<RecurringPayment> recurringPayments) { _orders = orders; _recurringPayments = recurringPayments; }

        public Order GetOrderById(int orderId) => _orders.Table.FirstOrDefault(o => o.Id == orderId);
        public Order GetOrderByGuid(Guid orderGuid) => _orders.Table.FirstOrDefault(o => o.OrderGuid == orderGuid);
        public IList<Order> GetOrdersByIds(int[] orderIds) => _orders.Table.Where(o => orderIds.Contains(o.Id)).ToList();
        public void InsertOrder(Order order) => _orders.Insert(order);
        /// <summary>
        /// UpdateOrder and UpdateRecurringPayment do nothing, and the search below ignores store
        /// and customer, which nopCommerce also filters by.
        /// </summary>
        public void UpdateOrder(Order order) { }
        public IList<RecurringPayment> SearchRecurringPayments(int storeId = 0, int customerId = 0, int initialOrderId = 0) =>
            _recurringPayments.Table.Where(r => initialOrderId == 0 || r.InitialOrder.Id == initialOrderId).ToList();
        public void InsertRecurringPayment(RecurringPayment recurringPayment) => _recurringPayments.Insert(recurringPayment);
        public void UpdateRecurringPayment(RecurringPayment recurringPayment) { }
    }
}
