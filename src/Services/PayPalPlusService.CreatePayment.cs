/*
 * Builds a PayPal REST payment from the customer's shopping cart for one store, sends it to PayPal
 * and returns the approval URL and payment id in a PayPalPaymentResult. CreatePayment loads the
 * customer, cart and store settings, then assembles items, amount details, shipping and billing
 * addresses, payer, redirect URLs and a single transaction before calling Payment.Create. A
 * missing customer or an empty cart throws to the caller. Failures after that point are caught and
 * recorded as errors on the returned result. GetStoreLocation supplies the base URL used for the
 * cancel and return pages.
 */
using Nop.Core;
using Nop.Core.Domain.Common;
using Nop.Core.Domain.Customers;
using Nop.Core.Domain.Directory;
using Nop.Core.Domain.Orders;
using Nop.Services.Customers;
using Nop.Services.Directory;
using Nop.Services.Orders;
using Nop.Services.Configuration;
using PayPal;
using PayPal.Api;
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using System.Text;

namespace MelveVo.Plugin.Payments.PayPalPlus.Services
{

    public partial class PayPalPlusService : IPayPalPlusService
    {
        #region Public Methods

        public PayPalPaymentResult CreatePayment(PayPalPaymentRequest processPaymentRequest)
        {
            // The order GUID is copied first so that even a failed result identifies its order,
            // and it later becomes the PayPal invoice number.
            var result = new PayPalPaymentResult { OrderGuid = processPaymentRequest.OrderGuid };

            var customer = _customerService.GetCustomerById(processPaymentRequest.CustomerId);
            // These two checks sit outside the try block, so a missing customer or an empty cart
            // propagates as an exception instead of becoming a result error.
            if (customer == null)
                throw new Exception("Не найден покупатель");

            var currency = _currencyService.GetCurrencyById(_currencySettings.PrimaryStoreCurrencyId, true);

            // Only cart-type items belonging to the requested store are kept, so wishlist entries
            // and other stores' items never reach PayPal.
            var cart = customer.ShoppingCartItems.Where(shoppingCartItem => shoppingCartItem.ShoppingCartType == ShoppingCartType.ShoppingCart).LimitPerStore(processPaymentRequest.StoreId).ToList();
            if (cart.Count == 0)
                throw new Exception("Корзина пуста");

            var settings = _settingService.LoadSetting<PayPalPlusPaymentSettings>(processPaymentRequest.StoreId);

            try
            {
                var apiContext = PaypalHelper.GetApiContext(settings);

                var items = new List<Item>();
                // With IgnoreOrderItems set, the list stays empty while the amount details are
                // computed and is then replaced by one summary item.
                if (!settings.IgnoreOrderItems)
                    items = GetItems(cart, customer, processPaymentRequest.StoreId, currency.CurrencyCode);

                var details = GetAmountDetails(processPaymentRequest, cart, items);

                if (settings.IgnoreOrderItems)
                {
                    // The summary line has quantity 1 and is priced at the subtotal from the
                    // details, so item prices still sum to the subtotal PayPal checks against.
                    items.Add(new Item
                    {
                        name = "Оплата заказа",
                        price = details.subtotal,
                        quantity = "1",
                        currency = currency.CurrencyCode
                    });
                }

                result.OrderTotal = processPaymentRequest.OrderTotal;

                // Each address falls back to the other, so both are null only when the customer
                // has neither.
                var shippingAddress = customer.ShippingAddress ?? customer.BillingAddress;
                var billingAddress = customer.BillingAddress ?? customer.ShippingAddress;

                // Carts without shippable items send the billing address as the shipping address,
                // which may be null.
                if (!_shoppingCartService.ShoppingCartRequiresShipping(cart))
                    shippingAddress = billingAddress;

                // A billing address whose country resolves to no code is replaced by the shipping
                // address, which does have one or at least differs.
                if (billingAddress != null && string.IsNullOrEmpty(GetCountryCode(billingAddress)) && shippingAddress != null)
                    billingAddress = shippingAddress;

                string email = null;
                string firstName = null;
                string lastName = null;
                if (billingAddress != null)
                {
                    email = billingAddress.Email;
                    firstName = billingAddress.FirstName;
                    lastName = billingAddress.LastName;
                }
                // Contact fields come from billing first, and each empty one is filled separately
                // from the shipping address, so name and email may come from different addresses.
                if (string.IsNullOrEmpty(email))
                    email = shippingAddress?.Email;
                if (string.IsNullOrEmpty(firstName))
                    firstName = shippingAddress?.FirstName;
                if (string.IsNullOrEmpty(lastName))
                    lastName = shippingAddress?.LastName;

                ItemList itemList = new ItemList() { items = items };

                // The address lines are cut to 100 characters and phone numbers keep only digits.
                // A null phone becomes an empty string before filtering.
                itemList.shipping_address = shippingAddress != null ? new ShippingAddress
                {
                    country_code = GetCountryCode(shippingAddress),
                    state = GetStateCode(shippingAddress),
                    city = shippingAddress.City,
                    line1 = Truncate(shippingAddress.Address1, 100),
                    line2 = Truncate(shippingAddress.Address2, 100),
                    postal_code = FormatZipCode(shippingAddress.ZipPostalCode),
                    phone = CommonHelper.EnsureNumericOnly(shippingAddress.PhoneNumber ?? ""),
                    recipient_name = string.Format("{0} {1}", shippingAddress.FirstName, shippingAddress.LastName)
                } : null;

                Payer payer = new Payer()
                {
                    payment_method = "paypal",
                    payer_info = new PayerInfo()
                    {
                        billing_address = billingAddress != null ? new PayPal.Api.Address
                        {
                            country_code = GetCountryCode(billingAddress),
                            state = GetStateCode(billingAddress),
                            city = billingAddress.City,
                            line1 = Truncate(billingAddress.Address1, 100),
                            line2 = Truncate(billingAddress.Address2, 100),
                            postal_code = FormatZipCode(billingAddress.ZipPostalCode),
                            phone = CommonHelper.EnsureNumericOnly(billingAddress.PhoneNumber ?? "")
                        } : null,
                        email = email,
                        first_name = firstName,
                        last_name = lastName
                    }
                };

                var baseUrl = GetStoreLocation();
                var cancelUrl = string.Concat(baseUrl, "PayPalPlus/CancelPayment");
                var returnUrl = string.Concat(baseUrl, "PayPalPlus/ConfirmPayment");

                RedirectUrls redirectUrls = new RedirectUrls()
                {
                    cancel_url = cancelUrl,
                    return_url = returnUrl
                };

                Amount amount = new Amount
                {
                    currency = currency?.CurrencyCode,
                    total = processPaymentRequest.OrderTotal.ToString("0.00", CultureInfo.InvariantCulture),
                    details = details
                };

                List<Transaction> transactions = new List<Transaction>()
                {
                    new Transaction
                    {
                        // The description falls back to a fixed default when the setting is empty.
                        description = string.IsNullOrEmpty(settings.DescriptionTransaction) ? "Заказ" : settings.DescriptionTransaction,
                        invoice_number = result.OrderGuid.ToString(),
                        amount = amount,
                        item_list = itemList
                    }
                };

                Payment payment = new Payment
                {
                    intent = (settings.TransactMode == TransactMode.Authorize) ? "authorize" : "sale",
                    payer = payer,
                    transactions = transactions,
                    redirect_urls = redirectUrls
                };

                if (_logEnabled)
                    LogMessage($"Платеж: {payment.ConvertToJson()}");

                // This is the network call to PayPal, and failures here land in one of the catch
                // blocks below.
                var createdPayment = payment.Create(apiContext);

                if (_logEnabled)
                    LogMessage($"Созданный платеж: {createdPayment.ConvertToJson()}");

                // The payment id is stored both as PaymentId and as AuthorizationTransactionId.
                result.ApprovalUrl = createdPayment.GetApprovalUrl(false);
                result.PaymentId = createdPayment.id;
                result.AuthorizationTransactionId = createdPayment.id;

                if (_logEnabled)
                    LogMessage($"resultPaymentId: {result.PaymentId} | ApprovalUrl: {result.ApprovalUrl}");
            }
            catch (PayPalException ex)
            {
                if (ex is ConnectionException)
                {
                    // The response body of a ConnectionException is parsed as a PayPal error. It
                    // adds "[name] message" plus one "field issue" line per detail.
                    var error = JsonFormatter.ConvertFromJson<Error>((ex as ConnectionException).Response);
                    if (error != null)
                    {
                        result.AddError(string.Format("[{0}] {1}", error.name, error.message));

                        if (error.details != null)
                        {
                            error.details.ForEach(delegate (ErrorDetails detail)
                            {
                                result.AddError($"{detail.field} {detail.issue}");
                            });
                        }
                    }
                }

                // This adds the exception's own message, inner message first, only while the
                // result still reports success. That happens when no parsed PayPal error was
                // recorded above.
                if (result.Success)
                    result.AddError(ex.InnerException != null ? ex.InnerException.Message : ex.Message);

                if (_logEnabled)
                {
                    var strBuilder = new StringBuilder();
                    strBuilder.AppendLine("Ошибка, полученная от Paypal:");
                    foreach (var err in result.Errors)
                        strBuilder.AppendLine($"Ошибка {err}");
                    LogMessage(strBuilder.ToString());
                }
            }
            catch (Exception e)
            {
                // Any other failure, including ones from building the request, is logged whatever
                // the logging setting and added as a result error.
                LogMessage($"Ошибка: {e.Message}");
                result.AddError(e.Message);
            }
            return result;
        }

        #endregion

        #region Utilities

        private string GetStoreLocation()
        {
            // The store's SslEnabled flag decides the scheme of the base URL that the cancel and
            // return paths are appended to.
            return _webHelper.GetStoreLocation(_storeContext.CurrentStore.SslEnabled);
        }

        #endregion
    }
}
