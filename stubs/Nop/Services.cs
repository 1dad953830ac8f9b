// Stand-in for nopCommerce's Nop.Services: the service interfaces and payment types the plugin calls,
// in the signatures its calls need. The in-memory implementations are in ServiceImplementations.cs.
using System;
using System.Collections.Generic;
using System.Linq;
using System.Linq.Expressions;
using Microsoft.AspNetCore.Http;
using Microsoft.AspNetCore.Mvc.Rendering;
using Nop.Core;
using Nop.Core.Configuration;
using Nop.Core.Domain.Catalog;
using Nop.Core.Domain.Common;
using Nop.Core.Domain.Customers;
using Nop.Core.Domain.Directory;
using Nop.Core.Domain.Localization;
using Nop.Core.Domain.Orders;
using Nop.Core.Domain.Payments;
using Nop.Core.Domain.Security;
using Nop.Core.Domain.Stores;
using Nop.Services.Discounts;
using Nop.Services.Orders;

namespace Nop.Services
{
    public static class NopServicesExtensions
    {
        /// <summary>
        /// Option labels are the raw enum member names; nopCommerce's ToSelectList localizes them
        /// and can exclude values, and this stub does neither.
        /// </summary>
        public static SelectList ToSelectList<TEnum>(this TEnum enumObj) where TEnum : struct, Enum =>
            new SelectList(Enum.GetValues<TEnum>().Select(e => new { ID = Convert.ToInt32(e), Name = e.ToString() }), "ID", "Name", Convert.ToInt32(enumObj));
    }
}

namespace Nop.Services.Configuration
{
    public interface ISettingService
    {
        T LoadSetting<T>(int storeId = 0) where T : ISettings, new();
        void SaveSetting<T>(T settings, int storeId = 0) where T : ISettings, new();
        void SaveSetting<T, TPropType>(T settings, Expression<Func<T, TPropType>> keySelector, int storeId = 0, bool clearCache = true) where T : ISettings, new();
        void SaveSettingOverridablePerStore<T, TPropType>(T settings, Expression<Func<T, TPropType>> keySelector, bool overrideForStore, int storeId = 0, bool clearCache = true) where T : ISettings, new();
        bool SettingExists<T, TPropType>(T settings, Expression<Func<T, TPropType>> keySelector, int storeId = 0) where T : ISettings, new();
        void DeleteSetting<T>() where T : ISettings, new();
        T GetSettingByKey<T>(string key, T defaultValue = default, int storeId = 0);
        void ClearCache();
    }
}

namespace Nop.Services.Customers
{
    public static class NopCustomerDefaults
    {
        public static string SelectedPaymentMethodAttribute => "SelectedPaymentMethod";
    }

    public static class CustomerExtensions
    {
        /// <summary>
        /// Unlike nopCommerce, which tests membership of the Guests customer role, this stub treats
        /// any customer whose IsRegistered is false as a guest.
        /// </summary>
        public static bool IsGuest(this Customer customer) => !customer.IsRegistered;
    }

    public interface ICustomerService
    {
        Customer GetCustomerById(int customerId);
        void UpdateCustomer(Customer customer);
    }
}

namespace Nop.Services.Common
{
    public interface IAddressService { }

    public interface IGenericAttributeService
    {
        void SaveAttribute<TPropType>(BaseEntity entity, string key, TPropType value, int storeId = 0);
    }
}

namespace Nop.Services.Directory
{
    public interface ICurrencyService
    {
        Currency GetCurrencyById(int currencyId, bool loadCacheableCopy = true);
    }
}

namespace Nop.Services.Stores
{
    public interface IStoreService
    {
        IList<Store> GetAllStores(bool loadCacheableCopy = true);
        Store GetStoreById(int storeId, bool loadCacheableCopy = true);
    }
}

namespace Nop.Services.Localization
{
    public interface ILocalizationService
    {
        string GetResource(string resourceKey);
        LocaleStringResource GetLocaleStringResourceByName(string resourceName, int languageId, bool logIfNotFound = true);
        void InsertLocaleStringResource(LocaleStringResource localeStringResource);
        void UpdateLocaleStringResource(LocaleStringResource localeStringResource);
    }

    public interface ILanguageService
    {
        IList<Language> GetAllLanguages(bool showHidden = false, int storeId = 0, bool loadCacheableCopy = true);
    }
}

namespace Nop.Services.Logging
{
    public interface ILogger
    {
        void Error(string message, Exception exception = null, Customer customer = null);
        void Warning(string message, Exception exception = null, Customer customer = null);
    }
}

namespace Nop.Services.Security
{
    public static class StandardPermissionProvider
    {
        /// <summary>
        /// Only SystemName is set on these records; in nopCommerce they also carry a display name
        /// and a category.
        /// </summary>
        public static readonly PermissionRecord AccessAdminPanel = new PermissionRecord { SystemName = "AccessAdminPanel" };
        public static readonly PermissionRecord ManagePaymentMethods = new PermissionRecord { SystemName = "ManagePaymentMethods" };
        public static readonly PermissionRecord ManageSettings = new PermissionRecord { SystemName = "ManageSettings" };
    }

    public interface IPermissionService
    {
        bool Authorize(PermissionRecord permission);
    }
}

namespace Nop.Services.Catalog
{
    public interface IPriceCalculationService
    {
        decimal GetUnitPrice(ShoppingCartItem shoppingCartItem, bool includeDiscounts = true);
    }

    public interface IProductAttributeParser
    {
        ProductAttributeCombination FindProductAttributeCombination(Product product, string attributesXml);
    }
}

namespace Nop.Services.Tax
{
    public interface ITaxService
    {
        decimal GetProductPrice(Product product, decimal price, bool includingTax, Customer customer, out decimal taxRate);
    }
}

namespace Nop.Services.Discounts
{
    /// <summary>
    /// Empty in this stub; nopCommerce's class carries the discount's data.
    /// </summary>
    public class DiscountForCaching { }
}

namespace Nop.Services.Cms
{
    public interface IWidgetPlugin : Nop.Core.Plugins.IPlugin
    {
        IList<string> GetWidgetZones();
        string GetWidgetViewComponentName(string widgetZone);
    }
}

namespace Nop.Services.Orders
{
    /// <summary>
    /// Empty here, whereas nopCommerce's class pairs a gift card with the amount that can be used
    /// from it.
    /// </summary>
    public class AppliedGiftCard { }

    public class PlaceOrderResult
    {
        public IList<string> Errors { get; set; } = new List<string>();
        public bool Success => !Errors.Any();
        public Order PlacedOrder { get; set; }
    }

    public static class ShoppingCartExtensions
    {
        /// <summary>
        /// Always filters by store; nopCommerce returns the whole cart when carts are shared
        /// between stores.
        /// </summary>
        public static IEnumerable<ShoppingCartItem> LimitPerStore(this IEnumerable<ShoppingCartItem> cart, int storeId) =>
            cart.Where(item => item.StoreId == storeId);
    }

    public interface IOrderService
    {
        Order GetOrderByGuid(Guid orderGuid);
        IList<Order> GetOrdersByIds(int[] orderIds);
        void UpdateOrder(Order order);
        IList<RecurringPayment> SearchRecurringPayments(int storeId = 0, int customerId = 0, int initialOrderId = 0);
        void UpdateRecurringPayment(RecurringPayment recurringPayment);
    }

    public interface IOrderProcessingService
    {
        PlaceOrderResult PlaceOrder(Nop.Services.Payments.ProcessPaymentRequest processPaymentRequest);
        bool CanMarkOrderAsPaid(Order order);
        void MarkOrderAsPaid(Order order);
        void ProcessNextRecurringPayment(RecurringPayment recurringPayment, Nop.Services.Payments.ProcessPaymentResult paymentResult = null);
    }

    public interface IOrderTotalCalculationService
    {
        decimal? GetShoppingCartTotal(IList<ShoppingCartItem> cart, out decimal discountAmount, out List<DiscountForCaching> appliedDiscounts,
            out List<AppliedGiftCard> appliedGiftCards, out int redeemedRewardPoints, out decimal redeemedRewardPointsAmount,
            bool? useRewardPoints = null, bool usePaymentMethodAdditionalFee = true);
    }

    public interface IShoppingCartService
    {
        bool ShoppingCartIsRecurring(IList<ShoppingCartItem> shoppingCart);
        bool ShoppingCartRequiresShipping(IList<ShoppingCartItem> shoppingCart);
        string GetRecurringCycleInfo(IList<ShoppingCartItem> shoppingCart, out int cycleLength, out RecurringProductCyclePeriod cyclePeriod, out int totalCycles);
    }
}

namespace Nop.Services.Payments
{
    /// <summary>
    /// Only Automatic is declared; nopCommerce also has NotSupported and Manual.
    /// </summary>
    public enum RecurringPaymentType { Automatic = 20 }

    /// <summary>
    /// Only Standard is declared; nopCommerce also has Unknown, Redirection and Button.
    /// </summary>
    public enum PaymentMethodType { Standard = 10 }

    /// <summary>
    /// Holds only the order and recurring fields; nopCommerce's request also carries credit card
    /// data, custom values and flags such as IsRecurringPayment.
    /// </summary>
    public class ProcessPaymentRequest
    {
        public int StoreId { get; set; }
        public int CustomerId { get; set; }
        public Guid OrderGuid { get; set; }
        public decimal OrderTotal { get; set; }
        public string PaymentMethodSystemName { get; set; }
        public int InitialOrderId { get; set; }
        public int RecurringCycleLength { get; set; }
        public RecurringProductCyclePeriod RecurringCyclePeriod { get; set; }
        public int RecurringTotalCycles { get; set; }
    }

    public abstract class PaymentResult
    {
        public IList<string> Errors { get; set; } = new List<string>();
        public bool Success => !Errors.Any();
        public void AddError(string error) => Errors.Add(error);
    }

    public class ProcessPaymentResult : PaymentResult
    {
        public string AvsResult { get; set; }
        public string Cvv2Result { get; set; }
        public string AuthorizationTransactionId { get; set; }
        public string AuthorizationTransactionCode { get; set; }
        public string AuthorizationTransactionResult { get; set; }
        public string CaptureTransactionId { get; set; }
        public string CaptureTransactionResult { get; set; }
        public string SubscriptionTransactionId { get; set; }
        public PaymentStatus NewPaymentStatus { get; set; } = PaymentStatus.Pending;
        public bool RecurringPaymentFailed { get; set; }
    }

    public class PostProcessPaymentRequest
    {
        public Order Order { get; set; }
    }

    public class CapturePaymentRequest
    {
        public Order Order { get; set; }
    }

    public class CapturePaymentResult : PaymentResult
    {
        public string CaptureTransactionId { get; set; }
        public string CaptureTransactionResult { get; set; }
        public PaymentStatus NewPaymentStatus { get; set; } = PaymentStatus.Pending;
    }

    public class RefundPaymentRequest
    {
        public Order Order { get; set; }
        public decimal AmountToRefund { get; set; }
    }

    public class RefundPaymentResult : PaymentResult
    {
        public PaymentStatus NewPaymentStatus { get; set; } = PaymentStatus.Pending;
    }

    public class VoidPaymentRequest
    {
        public Order Order { get; set; }
    }

    public class VoidPaymentResult : PaymentResult
    {
        public PaymentStatus NewPaymentStatus { get; set; } = PaymentStatus.Pending;
    }

    public class CancelRecurringPaymentRequest
    {
        public Order Order { get; set; }
    }

    public class CancelRecurringPaymentResult : PaymentResult { }

    public interface IPaymentService
    {
        decimal CalculateAdditionalFee(IList<ShoppingCartItem> cart, decimal fee, bool usePercentage);
    }

    public interface IPaymentMethod : Nop.Core.Plugins.IPlugin
    {
        ProcessPaymentResult ProcessPayment(ProcessPaymentRequest processPaymentRequest);
        void PostProcessPayment(PostProcessPaymentRequest postProcessPaymentRequest);
        bool HidePaymentMethod(IList<ShoppingCartItem> cart);
        decimal GetAdditionalHandlingFee(IList<ShoppingCartItem> cart);
        CapturePaymentResult Capture(CapturePaymentRequest capturePaymentRequest);
        RefundPaymentResult Refund(RefundPaymentRequest refundPaymentRequest);
        VoidPaymentResult Void(VoidPaymentRequest voidPaymentRequest);
        ProcessPaymentResult ProcessRecurringPayment(ProcessPaymentRequest processPaymentRequest);
        CancelRecurringPaymentResult CancelRecurringPayment(CancelRecurringPaymentRequest cancelPaymentRequest);
        bool CanRePostProcessPayment(Order order);
        IList<string> ValidatePaymentForm(IFormCollection form);
        ProcessPaymentRequest GetPaymentInfo(IFormCollection form);
        string GetPublicViewComponentName();
        bool SupportCapture { get; }
        bool SupportPartiallyRefund { get; }
        bool SupportRefund { get; }
        bool SupportVoid { get; }
        RecurringPaymentType RecurringPaymentType { get; }
        PaymentMethodType PaymentMethodType { get; }
        bool SkipPaymentInfo { get; }
        string PaymentMethodDescription { get; }
    }
}
