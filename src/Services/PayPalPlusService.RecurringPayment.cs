/*
 * Sets up a PayPal subscription for the customer's current cart. It first checks the customer,
 * store, non-empty cart and plugin settings. It then creates a fixed billing plan, activates it
 * with a patch, and creates a billing agreement that refers to that plan's id, so these three
 * calls must run in that order. The payer and shipping details are built from the customer's
 * billing and shipping addresses, each filling gaps in the other. The returned result carries the
 * order total, the approval URL and token, or error messages. The customer, store and cart checks
 * throw, while failures inside the try block become errors on the result.
 */
using Nop.Core.Domain.Orders;
using Nop.Services.Orders;
using PayPal;
using PayPal.Api;
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using System.Text;

namespace MelveVo.Plugin.Payments.PayPalPlus.Services
{
   /// <summary>
   /// Represents the service for recurring payment processing. 
   /// </summary>
   public partial class PayPalPlusService : IPayPalPlusService
   {
      #region Utilities

      /// <summary>
      /// This method will create recurring payment
      /// </summary>
      /// <param name="processPaymentRequest">Payment information</param>
      /// <returns>Payment request</returns>
      public PayPalPaymentResult CreateRecurringPayment(PayPalPaymentRequest processPaymentRequest)
      {
         // OrderGuid is set first so that an early return or a caught exception still yields a
         // result tied to the order.
         var result = new PayPalPaymentResult { OrderGuid = processPaymentRequest.OrderGuid };

         //Check existing customer
         var customer = _customerService.GetCustomerById(processPaymentRequest.CustomerId);
         if (customer == null)
            throw new Exception("FailureRetrieving");

         //Check existing store
         if (_storeService.GetStoreById(processPaymentRequest.StoreId, true) == null)
            throw new Exception("FailureRetrievingStore");

         //Get store specific currency
         var currency = _currencyService.GetCurrencyById(_currencySettings.PrimaryStoreCurrencyId, true);

         //Get store specific shopping cart items
         var shoppingCartItems = customer.ShoppingCartItems
            .Where(shoppingCartItem => shoppingCartItem.ShoppingCartType == ShoppingCartType.ShoppingCart)
            .LimitPerStore(processPaymentRequest.StoreId).ToList();

         // The cart is limited to ShoppingCart-type items for the requested store. This throw and
         // the two above sit outside the try block, so they reach the caller.
         if (shoppingCartItems.Count == 0)
            throw new Exception("MakePurchases");

         //Get payment PayPal Plus settings
         var config = _settingService.LoadSetting<PayPalPlusPaymentSettings>(processPaymentRequest.StoreId);
         // A missing ClientId ends the call with an error before any PayPal request is made.
         if (string.IsNullOrEmpty(config.ClientId))
         {
            result.AddError("PayPal Plus is not configured");
            return result;
         }

         try
         {
            //Create payemnt
            var apiContext = PaypalHelper.GetApiContext(config);

            var items = GetItems(shoppingCartItems, customer, processPaymentRequest.StoreId, currency.CurrencyCode);
            // OrderTotal is read on the next line only after GetAmountDetails has run. The plan
            // therefore uses whatever total the request holds once that call returns.
            GetAmountDetails(processPaymentRequest, shoppingCartItems, items);
            result.OrderTotal = processPaymentRequest.OrderTotal;

            var storeLocation = _webHelper.GetStoreLocation(_storeContext.CurrentStore.SslEnabled);
            // The return URL ends with the order guid, so the approval callback can identify the
            // order. The cancel URL is the same for every order.
            var returnUrl = $"{storeLocation}{PluginLog.SystemName}/{result.OrderGuid}";
            var cancelUrl = $"{storeLocation}{PluginLog.SystemName}/Callback";

            //Create the plan
            var newPlan = new Plan
            {
               name = processPaymentRequest.OrderGuid.ToString(),
               description = $"Subscription for order {processPaymentRequest.OrderGuid}",
               type = "FIXED",

               //Set merchant preferences
               merchant_preferences = new MerchantPreferences
               {
                  setup_fee = new Currency { currency = currency?.CurrencyCode, value = result.OrderTotal.ToString("N", CultureInfo.InvariantCulture) },
                  cancel_url = cancelUrl,
                  return_url = returnUrl,
                  max_fail_attempts = "0"
               },

               //Set payment definitions
               payment_definitions = new List<PaymentDefinition>
               {
                  new PaymentDefinition
                  {
                     // Frequency is the period's enum name without a trailing 's', so Months
                     // becomes Month. Cycles is the total minus one, so 12 total cycles give 11
                     // regular charges. The setup fee is also the order total. Both amounts use
                     // the "N" format with the invariant culture, so 1234.5 is sent as "1,234.50".
                     name = "Standard payment",
                     type = "REGULAR",
                     frequency_interval = processPaymentRequest.RecurringCycleLength.ToString(),
                     frequency = Convert.ToString(processPaymentRequest.RecurringCyclePeriod).TrimEnd('s'),
                     cycles = (processPaymentRequest.RecurringTotalCycles - 1).ToString(),
                     amount = new Currency { currency = currency?.CurrencyCode, value = result.OrderTotal.ToString("N", CultureInfo.InvariantCulture) }
                  }
               }
            };

            //Create the plan
            var createdPlan = newPlan.Create(apiContext);

            //Update the plan
            var patchRequest = new PatchRequest
            {
               new Patch { op = "replace", path = "/", value = new Plan { state = "ACTIVE" } }
            };
            // The plan is switched to ACTIVE by a root "replace" patch before the agreement that
            // references it is created.
            createdPlan.Update(apiContext, patchRequest);

            // Each address falls back to the other one. Either may still be null if the customer
            // has neither.
            var shippingAddress = customer.ShippingAddress ?? customer.BillingAddress;
            var billingAddress = customer.BillingAddress ?? customer.ShippingAddress;
            // A billing address without a resolvable country code is replaced by the shipping
            // address, which may itself be null.
            if (billingAddress != null && string.IsNullOrEmpty(GetCountryCode(billingAddress)))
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

            // The email is checked with IsNullOrWhiteSpace, but the names only with IsNullOrEmpty.
            // A name made only of spaces is therefore kept and not taken from the shipping
            // address.
            if (string.IsNullOrWhiteSpace(email))
               email = shippingAddress?.Email;
            if (string.IsNullOrEmpty(firstName))
               firstName = shippingAddress?.FirstName;
            if (string.IsNullOrEmpty(lastName))
               lastName = shippingAddress?.LastName;

            //Create the agreement
            var newAgreement = new Agreement
            {
               name = $"Subscription for order {processPaymentRequest.OrderGuid}",
               description = processPaymentRequest.OrderGuid.ToString(),
               start_date = GetStartDate(processPaymentRequest.RecurringCyclePeriod, processPaymentRequest.RecurringCycleLength),
               payer = new Payer
               {
                  payment_method = "paypal",
                  payer_info = new PayerInfo
                  {
                     billing_address = billingAddress == null ? null : new Address
                     {
                        country_code = GetCountryCode(billingAddress),
                        state = GetStateCode(billingAddress),
                        city = billingAddress.City,
                        line1 = Truncate(billingAddress.Address1, 100),
                        line2 = Truncate(billingAddress.Address2, 100),
                        phone = GetPhoneNumber(billingAddress.PhoneNumber),
                        postal_code = billingAddress.ZipPostalCode
                     },
                     email = email,
                     first_name = firstName,
                     last_name = lastName
                  }
               },
               shipping_address = shippingAddress == null ? null : new ShippingAddress
               {
                  country_code = GetCountryCode(shippingAddress),
                  state = GetStateCode(shippingAddress),
                  city = shippingAddress.City,
                  line1 = Truncate(shippingAddress.Address1, 100),
                  line2 = Truncate(shippingAddress.Address2, 100),
                  phone = GetPhoneNumber(shippingAddress.PhoneNumber),
                  postal_code = shippingAddress.ZipPostalCode
               },
               plan = new Plan
               {
                  id = createdPlan.id
               }
            };

            //Create the agreement
            var createdAgreement = newAgreement.Create(apiContext);

            // The full agreement JSON is logged only when logging is enabled.
            if (_logEnabled)
               LogMessage($"Agreement: {createdAgreement.ConvertToJson()}");

            // The approval URL and token come from the created agreement. The buyer must approve
            // it at that URL before it takes effect.
            result.ApprovalUrl = createdAgreement.GetApprovalUrl();
            result.Token = createdAgreement.token;

            if (_logEnabled)
               LogMessage($"Recurring payment created. Approval url: {result.ApprovalUrl}, token: {result.Token}");
         }
         catch (PayPalException exc)
         {
            // For connection failures, PayPal's response body is parsed as an Error. Its name and
            // message, then each field and issue detail, become separate result errors.
            if (exc is ConnectionException exception)
            {
               var error = JsonFormatter.ConvertFromJson<Error>(exception.Response);
               if (error != null)
               {
                  result.AddError($"Error: {error.name} - {error.message}");
                  if (error.details != null)
                     error.details.ForEach(detail => result.AddError($"{detail.field} {detail.issue}"));
               }
            }

            // The exception message, or the inner exception's message if there is one, is added
            // only while the result still reports success. This happens when the response parsing
            // above added no errors.
            if (result.Success)
               result.AddError(exc.InnerException != null ? exc.InnerException.Message : exc.Message);

            // All collected errors are joined on one line after a newline and a "Details:" prefix
            // for the log.
            if (_logEnabled)
            {
               var stringBuilder = new StringBuilder();
               stringBuilder.Append($"{Environment.NewLine}Details: ");
               foreach (string message in result.Errors)
                  stringBuilder.Append($"{message} ");

               LogMessage(stringBuilder.ToString());
            }
         }
         catch (Exception exc)
         {
            // Unlike the PayPal branch, other exceptions are logged even when logging is disabled.
            LogMessage($"Error creating recurring payment. {exc.Message}");

            result.AddError(GetExceptionDetail(exc));
         }

         // Every path that reaches this line returns a result. Failures are reported through its
         // errors rather than thrown.
         return result;
      }

      #endregion
   }
}
