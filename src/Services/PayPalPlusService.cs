/*
 * Runs PayPal subscription billing for a nopCommerce store through the PayPal REST SDK: it
 * executes a customer-approved billing agreement and cancels one later, and it turns cart items
 * into PayPal line items with amount details. ExecuteBillingAgreement checks the request and
 * throws on bad input before any PayPal call. It then loads that store's plugin settings, builds
 * an API context, executes the agreement by its token and bills any outstanding balance. Finally
 * it copies the agreement id, first payment amount and order GUID into the result. Inside the try
 * blocks, PayPal errors become result errors instead of exceptions. The agreement id returned here
 * is the SubscriptionTransactionId that CancelRecurringPayment later uses to look the agreement up
 * again.
 */
using Nop.Core;
using Nop.Core.Domain.Directory;
using Nop.Services.Catalog;
using Nop.Services.Common;
using Nop.Services.Configuration;
using Nop.Services.Directory;
using Nop.Services.Localization;
using Nop.Services.Orders;
using Nop.Services.Stores;
using Nop.Services.Tax;
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Text;

namespace MelveVo.Plugin.Payments.PayPalPlus.Services
{
    using Nop.Core.Domain.Customers;
    using Nop.Core.Domain.Orders;
    using Nop.Services.Customers;
    using Nop.Services.Payments;
    using PayPal.Api;
    using System.Linq;

    /// <summary>
    /// Provides an instance of PayPalPlusService.
    /// </summary>
    public partial class PayPalPlusService : IPayPalPlusService
    {
        #region Fields

        private readonly ISettingService _settingService;
        private readonly ICustomerService _customerService;
        private readonly ICurrencyService _currencyService;
        private readonly CurrencySettings _currencySettings;
        private readonly IStoreService _storeService;
        private readonly IShoppingCartService _shoppingCartService;
        private readonly IWebHelper _webHelper;
        private readonly IStoreContext _storeContext;
        private readonly ILocalizationService _localizationService;
        private readonly IProductAttributeParser _productAttributeParser;
        private readonly IPriceCalculationService _priceCalculationService;
        private readonly ITaxService _taxService;
        /// <summary>
        /// Copied once from the injected settings in the constructor. The success paths test this
        /// flag before building log text, and the logger is created with the same value.
        /// </summary>
        private readonly bool _logEnabled;
        private readonly ZENDATRALogger _logger;

        #endregion

        #region Ctor

        /// <summary>
        /// The injected settings object is only read for its debug flag. Each payment or cancel
        /// call loads the settings again for the request's store.
        /// </summary>
        public PayPalPlusService(ISettingService settingService,
            ICustomerService customerService,
            ICurrencyService currencyService,
            CurrencySettings currencySettings,
            IStoreService storeService,
            IShoppingCartService shoppingCartService,
            IWebHelper webHelper,
            IStoreContext storeContext,
            ILocalizationService localizationService,
            IProductAttributeParser productAttributeParser,
            IPriceCalculationService priceCalculationService,
            ITaxService taxService,
            PayPalPlusPaymentSettings payPalPlusPaymentSettings)
        {
            this._settingService = settingService;
            this._customerService = customerService;
            this._currencyService = currencyService;
            this._currencySettings = currencySettings;
            this._storeService = storeService;
            this._shoppingCartService = shoppingCartService;
            this._webHelper = webHelper;
            this._storeContext = storeContext;
            this._localizationService = localizationService;
            this._productAttributeParser = productAttributeParser;
            this._priceCalculationService = priceCalculationService;
            this._taxService = taxService;
            this._logEnabled = payPalPlusPaymentSettings.showDebugInfo;
            this._logger = new ZENDATRALogger(this._logEnabled);
        }

        #endregion

        #region Utilities

        /// <summary>
        /// Writes the message to the plugin's log file when debug info is on
        /// </summary>
        private void LogMessage(string message)
        {
            // Success paths call this only when _logEnabled is set. The catch blocks call it
            // without that check, so whether errors get written is left to the logger built with
            // the same flag.
            this._logger.LogMessage(message);
        }

        /// <summary>
        /// Converts the cart items to PayPal items in the currency given
        /// </summary>
        private List<Item> GetItems(IList<ShoppingCartItem> cart, Customer customer, int storeId, string currencyCode)
        {
            // ConvertShippedItem returns null for cart rows without a product, and the Where drops
            // them, so the list can be shorter than the cart.
            var items = cart.Select(ConvertShippedItem).Where(item => item != null).ToList();
            // ConvertShippedItem sets no currency, so every item is stamped with the one code
            // afterwards.
            items.ForEach(item => item.currency = currencyCode);
            return items;
        }

        /// <summary>
        /// Gets the amount details: the item subtotal, and what the order total adds to it as handling fee (or takes off as discount)
        /// </summary>
        private Details GetAmountDetails(PayPalPaymentRequest processPaymentRequest, IList<ShoppingCartItem> cart, IList<Item> items)
        {
            // An empty list is rebuilt from the cart so the subtotal still reflects the cart. The
            // currency is left null there, which the sum below does not read.
            if (!items.Any())
                items = GetItems(cart, null, processPaymentRequest.StoreId, null);

            var numberFormat = PaypalHelper.GetNumberFormatInfo();
            // Prices are parsed back with the same number format ConvertShippedItem wrote them in.
            // For example, 2 x "10.00" plus 1 x "5.50" gives a subtotal of 25.50.
            var subtotal = items.Sum(item => decimal.Parse(item.price, numberFormat) * int.Parse(item.quantity));
            // With a subtotal of 25.50, an order total of 30.00 gives a difference of 4.50, which
            // becomes handling_fee "4.50" and shipping_discount "0.00". An order total of 20.00
            // gives a difference of -5.50, which becomes handling_fee "0.00" and shipping_discount
            // "5.50". At most one of the two is non-zero.
            var difference = processPaymentRequest.OrderTotal - subtotal;
            return new Details
            {
                subtotal = subtotal.ToString("0.00", numberFormat),
                handling_fee = Math.Max(difference, decimal.Zero).ToString("0.00", numberFormat),
                shipping_discount = Math.Max(-difference, decimal.Zero).ToString("0.00", numberFormat)
            };
        }

        private string GetCountryCode(Nop.Core.Domain.Common.Address address)
        {
            // Returns null when the address has no linked country; a null address itself would
            // throw.
            return address.Country?.TwoLetterIsoCode;
        }

        private string GetStateCode(Nop.Core.Domain.Common.Address address)
        {
            return address.StateProvince?.Abbreviation;
        }

        private string Truncate(string value, int maxLength)
        {
            // A null value passes through unchanged. For example, "ABCDEF" with maxLength 4 gives
            // "ABCD", and strings already at or under the limit come back as they are.
            return value == null || value.Length <= maxLength ? value : value.Substring(0, maxLength);
        }

        private string FormatZipCode(string zipPostalCode)
        {
            // Trims surrounding whitespace; null stays null.
            return zipPostalCode?.Trim();
        }

        private string GetPhoneNumber(string phoneNumber)
        {
            // Null is replaced by an empty string before the call, so
            // CommonHelper.EnsureNumericOnly always receives a string.
            return CommonHelper.EnsureNumericOnly(phoneNumber ?? "");
        }

        /// <summary>
        /// Gets the start of the billing cycles: one cycle from now, the first payment being the setup fee
        /// </summary>
        private string GetStartDate(Nop.Core.Domain.Catalog.RecurringProductCyclePeriod cyclePeriod, int cycleLength)
        {
            // UTC is used so the literal Z in the output format matches the actual offset.
            var startDate = DateTime.UtcNow;
            switch (cyclePeriod)
            {
                case Nop.Core.Domain.Catalog.RecurringProductCyclePeriod.Days:
                    startDate = startDate.AddDays(cycleLength);
                    break;
                case Nop.Core.Domain.Catalog.RecurringProductCyclePeriod.Weeks:
                    // A week is counted as seven days, so Weeks with a cycleLength of 2 adds 14
                    // days. Any period not listed leaves the start date at the current time.
                    startDate = startDate.AddDays(7 * cycleLength);
                    break;
                case Nop.Core.Domain.Catalog.RecurringProductCyclePeriod.Months:
                    startDate = startDate.AddMonths(cycleLength);
                    break;
                case Nop.Core.Domain.Catalog.RecurringProductCyclePeriod.Years:
                    startDate = startDate.AddYears(cycleLength);
                    break;
            }
            // InvariantCulture keeps the digits and separators independent of the server culture.
            return startDate.ToString("yyyy-MM-ddTHH:mm:ssZ", CultureInfo.InvariantCulture);
        }

        private string GetExceptionDetail(Exception exception)
        {
            // Walks the whole InnerException chain and joins the messages with spaces, so an outer
            // "A" with inner "B" gives "A B".
            var message = new StringBuilder(exception.Message);
            for (var inner = exception.InnerException; inner != null; inner = inner.InnerException)
                message.Append(" ").Append(inner.Message);
            return message.ToString();
        }

        #endregion

        #region Methods

        #region Payment and Subscription methods

        /// <summary>
        /// Executes the billing agreement based on the processPaymentRequest
        /// </summary>
        /// <returns>The Result of the processing.</returns>
        public PayPalPaymentResult ExecuteBillingAgreement(PayPalPaymentRequest processPaymentRequest)
        {
            #region Variable Init
            // A new result has no errors, so it counts as successful until AddError is called.
            PayPalPaymentResult result = new PayPalPaymentResult();

            Error error;
            Agreement agreement;
            Currency outstandingBalance;
            #endregion


            #region Verification of the PaymentRequest Object.

            //Validate Agreement Request field
            if (string.IsNullOrWhiteSpace(processPaymentRequest.Token))
                throw new Exception("No Plan specified!");

            // These checks throw before the try block, so a missing token, customer or store, or
            // an empty cart for this store, reaches the caller as an exception rather than as a
            // result error.
            var customer = this._customerService.GetCustomerById(processPaymentRequest.CustomerId);
            if (customer == null)
                throw new Exception("Customer is not set");
            {
                var store = this._storeService.GetStoreById(processPaymentRequest.StoreId, true);
                if(store == null)
                    throw new Exception("Store is not set");
            }
            _currencyService.GetCurrencyById(_currencySettings.PrimaryStoreCurrencyId);

            //check to see if we have any products to purchase
            if (customer.ShoppingCartItems
                .Where(shoppingCartItem => shoppingCartItem.ShoppingCartType == ShoppingCartType.ShoppingCart)
                .LimitPerStore(processPaymentRequest.StoreId)
                .ToList().Count == 0)
                throw new Exception("Your Cart should not be empty.");

            #endregion

            // Settings are per store, so the API context below is built from the configuration of
            // the store that placed the order.
            var payPalPlusPaymentSettings = this._settingService.LoadSetting<PayPalPlusPaymentSettings>(processPaymentRequest.StoreId);

            #region Construct the Agreement
            // Only the token is set, because PayPal identifies the approved agreement to execute
            // by that token.
            Agreement agreementToCreate = new Agreement
            {
                token = processPaymentRequest.Token
            };
            #endregion

            try
            {
                var apiContext = PaypalHelper.GetApiContext(payPalPlusPaymentSettings);

                if (_logEnabled)
                    LogMessage(string.Format("Creating Agreement object: {0}", agreementToCreate.ConvertToJson()));

                //Get PayPal to process the agreement and give us back an executed agreement
                agreement = agreementToCreate.Execute(apiContext);

                if (_logEnabled)
                    LogMessage(string.Format("executed agreement: {0}", agreement.ConvertToJson()));

                // An empty last payment date means nothing has been charged yet. In that case the
                // outstanding balance is billed at once, and only the exact text "0.00" skips that
                // call.
                if (string.IsNullOrEmpty(agreement.agreement_details.last_payment_date))
                {
                    outstandingBalance = agreement.agreement_details.outstanding_balance;

                    if (_logEnabled)
                        LogMessage(string.Format("Outstanding Balance: {0}", outstandingBalance.ConvertToJson()));

                    //Bill the outstanding amount right away.
                    if (!outstandingBalance.value.Equals("0.00"))
                    {
                        // The whole outstanding amount is passed back as the amount to bill.
                        agreement.BillBalance(apiContext, new AgreementStateDescriptor
                        {
                            amount = outstandingBalance
                        });
                    }
                }

                // This id is stored on the order and later passed to Agreement.Get in
                // CancelRecurringPayment.
                result.SubscriptionTransactionId = agreement.id;
                // Zero stays the total unless the plan's first payment definition supplies a
                // parsable amount below.
                result.OrderTotal = 0;

                // A description that parses as a GUID becomes the order GUID. A plan name that
                // also parses as one, checked further down, replaces it.
                if (!string.IsNullOrWhiteSpace(agreement.description) && System.Guid.TryParse(agreement.description, out var agreementGuid))
                    result.OrderGuid = agreementGuid;

                result.OrderTotal = 0;

                // Guards against an agreement returned without a plan or payment definitions, in
                // which case the total stays zero.
                if (agreement.plan != null
                    && agreement.plan.payment_definitions != null
                    && System.Linq.Enumerable.Any(agreement.plan.payment_definitions))
                {
                    //See what PayPal will total up to bill the user on the first payment
                    var paypalTotalDef = agreement.plan.payment_definitions[0];

                    // The first definition's amount is parsed with InvariantCulture and
                    // NumberStyles.Any, so "19.99" gives 19.99. Text that does not parse leaves
                    // the total at zero.
                    if (paypalTotalDef.amount != null
                        && decimal.TryParse(paypalTotalDef.amount.value, System.Globalization.NumberStyles.Any, System.Globalization.CultureInfo.InvariantCulture, out var orderTotal))
                    {
                        result.OrderTotal = orderTotal;
                    }

                    if (!string.IsNullOrWhiteSpace(agreement.plan.name) && System.Guid.TryParse(agreement.plan.name, out var planGuid))
                        result.OrderGuid = planGuid;

                    // The dump sits inside the plan branch, so agreements without payment
                    // definitions are not dumped.
                    if (_logEnabled)
                    {
                        var logOutputBuilder = new StringBuilder();
                        logOutputBuilder.AppendLine("--- Full Dump of Agreement object: -----");
                        logOutputBuilder.AppendLine(string.Format("> Agreement ID: {0}.", agreement.id));
                        logOutputBuilder.AppendLine(string.Format("> Subscription transaction ID: {0}", result.SubscriptionTransactionId));
                        logOutputBuilder.AppendLine(string.Format("> Order total: {0}", result.OrderTotal));
                        logOutputBuilder.AppendLine(string.Format("> Order GUID: {0}", result.OrderGuid));

                        LogMessage(logOutputBuilder.ToString());
                    }
                }
            }
            catch (PayPal.PayPalException e)
            {
                // Logs the inner exception's message when there is one, otherwise the exception's
                // own.
                LogMessage(string.Format("Error: {0}", ((e.InnerException != null) ? e.InnerException : e).Message));

                // A ConnectionException carries the HTTP response body, which PayPal fills with a
                // JSON error package when it has one.
                if(e is PayPal.ConnectionException) 
                {
                        error = JsonFormatter.ConvertFromJson<Error>((e as PayPal.ConnectionException).Response);

                        //some exceptions will have an error package
                        if (error != null)
                        {
                            // Adds the main message and its information link first, then one entry
                            // per detail issue prefixed with " : ".
                            result.AddError(string.Format("{0} {1}", error.message, error.information_link));

                            if (error.details != null)
                                error.details.ForEach(i => result.AddError(string.Format(" : {0}", i.issue)));
                        }
                }

                // When no error package was added, the exception message is used instead, so the
                // result reports failure after any caught PayPalException.
                if (result.Success)
                {
                    result.AddError(((e.InnerException != null) ? e.InnerException : e).Message);
                }
            }
            catch (Exception e)
            {
                // Any other exception gives only its own message. Unlike the PayPal branch, the
                // inner exception is not consulted.
                LogMessage(string.Format("Error processing payment: {0}", e.Message));

                result.AddError(e.Message);
            }

            return result;
        }

        /// <summary>
        /// Cancels the recurring payment based on the cancelPaymentRequest
        /// </summary>
        /// <returns>The Result of the subscription cancellation</returns>
        public CancelRecurringPaymentResult CancelRecurringPayment(CancelRecurringPaymentRequest cancelPaymentRequest)
        {
            CancelRecurringPaymentResult cancelPaymentResult = new CancelRecurringPaymentResult();

            // Settings come from the store the order belongs to, matching the store whose context
            // executed the agreement.
            var payPalPlusPaymentSettings = this._settingService.LoadSetting<PayPalPlusPaymentSettings>(cancelPaymentRequest.Order.StoreId);
            Error error;
            try
            {
                var apiContext = PaypalHelper.GetApiContext(payPalPlusPaymentSettings);
                // The SubscriptionTransactionId saved from ExecuteBillingAgreement's result is the
                // PayPal agreement id.
                var agreement = Agreement.Get(apiContext,cancelPaymentRequest.Order.SubscriptionTransactionId);

                // The note sent to PayPal includes the nopCommerce order id so the cancellation
                // can be traced back to the order.
                agreement.Cancel(apiContext, new AgreementStateDescriptor
                                 {
                                     note = string.Format("Notice from {0}: The subscription has been cancelled at the customer's request.", cancelPaymentRequest.Order.Id)
                });
            }
            catch (PayPal.PayPalException e)
            {
                // The error package is unpacked as in ExecuteBillingAgreement. Exceptions that are
                // not PayPalException are not caught here and reach the caller.
                if (e is PayPal.ConnectionException)
                {
                    error = JsonFormatter.ConvertFromJson<Error>((e as PayPal.ConnectionException).Response);

                    //some exceptions will have an error package
                    if (error != null)
                    {
                        cancelPaymentResult.AddError(string.Format("{0} {1}", error.message, error.information_link));

                        if (error.details != null)
                            error.details.ForEach(i => cancelPaymentResult.AddError(string.Format(" : {0}", i.issue)));
                    }
                }
                if (cancelPaymentResult.Success)
                {
                    cancelPaymentResult.AddError((e.InnerException != null) ? e.InnerException.Message : e.Message);
                }
            }
            // An empty error list means the cancellation succeeded.
            return cancelPaymentResult;
        }

        /// <summary>
        /// Converts a shopping cart item to a PayPal item.
        /// </summary>
        /// <param name="o">ShoppingCartItem</param>
        /// <returns>Item, or null when the cart item has no product</returns>
        private Item ConvertShippedItem(ShoppingCartItem o)
        {
            // Rows without a product become null, and GetItems filters those out.
            if (o.Product == null)
                return null;

            Item myItem = new Item();
            myItem.name = o.Product.Name;
            myItem.sku = o.Product.Sku;

            // When the attributes match a combination that has its own SKU, that SKU replaces the
            // product SKU.
            if (!string.IsNullOrEmpty(o.AttributesXml))
            {
                var combination = this._productAttributeParser.FindProductAttributeCombination(o.Product, o.AttributesXml);
                if (combination != null && !string.IsNullOrEmpty(combination.Sku))
                {
                    myItem.sku = combination.Sku;
                }
            }

            // The unit price for one piece is passed through the tax service for the cart item's
            // customer before being formatted.
            var netPrice = this._priceCalculationService.GetUnitPrice(o, true);
            decimal price = this._taxService.GetProductPrice(o.Product, netPrice, false, o.Customer, out var taxRate);

            // Two decimals in the PayPal number format, for example 12.5 becomes "12.50", which is
            // the format GetAmountDetails parses back.
            myItem.price = price.ToString("0.00", PaypalHelper.GetNumberFormatInfo());

            // Written with the current culture and read back by int.Parse in GetAmountDetails.
            myItem.quantity = o.Quantity.ToString();
            return myItem;
        }
        #endregion

        #endregion

    }
}
