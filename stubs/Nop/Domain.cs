// Stand-in for nopCommerce's domain (Nop.Core.Domain.*): the entities and settings the plugin reads.
using System;
using System.Collections.Generic;
using Nop.Core.Configuration;
using Nop.Core.Domain.Catalog;
using Nop.Core.Domain.Common;
using Nop.Core.Domain.Orders;
using Nop.Core.Domain.Payments;

namespace Nop.Core.Domain.Stores
{
    public class Store : BaseEntity
    {
        public string Url { get; set; }
        public bool SslEnabled { get; set; }
    }
}

namespace Nop.Core.Domain.Localization
{
    public class Language : BaseEntity
    {
        public string LanguageCulture { get; set; }
    }

    public class LocaleStringResource : BaseEntity
    {
        public int LanguageId { get; set; }
        public string ResourceName { get; set; }
        public string ResourceValue { get; set; }
    }
}

namespace Nop.Core.Domain.Directory
{
    public class Currency : BaseEntity
    {
        public string CurrencyCode { get; set; }
    }

    public class Country : BaseEntity
    {
        public string TwoLetterIsoCode { get; set; }
    }

    public class StateProvince : BaseEntity
    {
        public string Abbreviation { get; set; }
    }

    public class CurrencySettings : ISettings
    {
        public int PrimaryStoreCurrencyId { get; set; }
    }
}

namespace Nop.Core.Domain.Common
{
    public class Address : BaseEntity
    {
        public string FirstName { get; set; }
        public string LastName { get; set; }
        public string Email { get; set; }
        public int? CountryId { get; set; }
        public Nop.Core.Domain.Directory.Country Country { get; set; }
        public Nop.Core.Domain.Directory.StateProvince StateProvince { get; set; }
        public string City { get; set; }
        public string Address1 { get; set; }
        public string Address2 { get; set; }
        public string ZipPostalCode { get; set; }
        public string PhoneNumber { get; set; }
    }

    public class AddressSettings : ISettings
    {
        public bool CountryEnabled { get; set; } = true;
        public bool ZipPostalCodeEnabled { get; set; } = true;
        public bool ZipPostalCodeRequired { get; set; } = true;
    }

    public class CommonSettings : ISettings
    {
        public bool PopupForTermsOfServiceLinks { get; set; } = true;
    }
}

namespace Nop.Core.Domain.Customers
{
    public class Customer : BaseEntity
    {
        /// <summary>
        /// This is a plain settable flag in this stub, whereas nopCommerce derives registration
        /// from the customer's roles.
        /// </summary>
        public bool IsRegistered { get; set; }
        public Address BillingAddress { get; set; }
        public Address ShippingAddress { get; set; }
        public IList<ShoppingCartItem> ShoppingCartItems { get; } = new List<ShoppingCartItem>();
    }
}

namespace Nop.Core.Domain.Catalog
{
    public enum RecurringProductCyclePeriod { Days = 0, Weeks = 10, Months = 20, Years = 30 }

    public class ProductAttributeCombination
    {
        public string AttributesXml { get; set; }
        public string Sku { get; set; }
    }

    public class Product : BaseEntity
    {
        public string Name { get; set; }
        public string Sku { get; set; }
        public decimal Price { get; set; }
        public bool IsShipEnabled { get; set; }
        public bool IsRecurring { get; set; }
        public int RecurringCycleLength { get; set; }
        public RecurringProductCyclePeriod RecurringCyclePeriod { get; set; }
        public int RecurringTotalCycles { get; set; }
        public IList<ProductAttributeCombination> ProductAttributeCombinations { get; } = new List<ProductAttributeCombination>();
    }
}

namespace Nop.Core.Domain.Orders
{
    /// <summary>
    /// Only ShoppingCart is defined in this stub, whereas nopCommerce's enum also has Wishlist = 2.
    /// </summary>
    public enum ShoppingCartType { ShoppingCart = 1 }

    public class ShoppingCartItem : BaseEntity
    {
        public int StoreId { get; set; }
        public ShoppingCartType ShoppingCartType { get; set; }
        public Product Product { get; set; }
        public string AttributesXml { get; set; }
        public int Quantity { get; set; }
        [Newtonsoft.Json.JsonIgnore]
        public Nop.Core.Domain.Customers.Customer Customer { get; set; }
    }

    public class OrderNote : BaseEntity
    {
        public string Note { get; set; }
        public bool DisplayToCustomer { get; set; }
        public DateTime CreatedOnUtc { get; set; }
    }

    public class Order : BaseEntity
    {
        public Guid OrderGuid { get; set; }
        public int StoreId { get; set; }
        public int CustomerId { get; set; }
        public decimal OrderTotal { get; set; }
        public string PaymentMethodSystemName { get; set; }
        public PaymentStatus PaymentStatus { get; set; }
        public DateTime? PaidDateUtc { get; set; }
        public string AuthorizationTransactionId { get; set; }
        public string AuthorizationTransactionCode { get; set; }
        public string AuthorizationTransactionResult { get; set; }
        public string CaptureTransactionId { get; set; }
        public string CaptureTransactionResult { get; set; }
        public string SubscriptionTransactionId { get; set; }
        public decimal RefundedAmount { get; set; }
        public IList<OrderNote> OrderNotes { get; } = new List<OrderNote>();
    }

    public class RecurringPaymentHistory : BaseEntity
    {
        public int RecurringPaymentId { get; set; }
        public int OrderId { get; set; }
        public DateTime CreatedOnUtc { get; set; }
    }

    public class RecurringPayment : BaseEntity
    {
        public int CycleLength { get; set; }
        public RecurringProductCyclePeriod CyclePeriod { get; set; }
        public int TotalCycles { get; set; }
        public bool IsActive { get; set; } = true;
        public bool LastPaymentFailed { get; set; }
        public Order InitialOrder { get; set; }
        public IList<RecurringPaymentHistory> RecurringPaymentHistory { get; } = new List<RecurringPaymentHistory>();
    }

    public class OrderSettings : ISettings
    {
        public bool AnonymousCheckoutAllowed { get; set; }
        public bool TermsOfServiceOnOrderConfirmPage { get; set; }
    }
}

namespace Nop.Core.Domain.Payments
{
    public enum PaymentStatus { Pending = 10, Authorized = 20, Paid = 30, PartiallyRefunded = 35, Refunded = 40, Voided = 50 }

    public class PaymentSettings : ISettings
    {
        public List<string> ActivePaymentMethodSystemNames { get; set; } = new List<string>();
    }
}

namespace Nop.Core.Domain.Cms
{
    public class WidgetSettings : ISettings
    {
        public List<string> ActiveWidgetSystemNames { get; set; } = new List<string>();
    }
}

namespace Nop.Core.Domain.Shipping
{
    public class ShippingSettings : ISettings { }
}

namespace Nop.Core.Domain.Security
{
    public class PermissionRecord
    {
        public string SystemName { get; set; }
    }
}
