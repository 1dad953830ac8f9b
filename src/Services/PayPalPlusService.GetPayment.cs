/*
 * Fetches an existing PayPal payment by id with the store's PayPalPlus settings and maps its first
 * transaction's total, shipping amount and invoice GUID onto a PayPalPaymentResult. Once the id
 * check passes, failures are not thrown: PayPal and other exceptions are logged and turned into
 * errors on the returned result.
 */
using Nop.Services.Configuration;
using PayPal;
using PayPal.Api;
using System;
using System.Globalization;
using System.Linq;
using System.Text;

namespace MelveVo.Plugin.Payments.PayPalPlus.Services
{
    /// <summary>
    /// Represents PayPalPlus service
    /// </summary>
    public partial class PayPalPlusService : IPayPalPlusService
    {
        #region Methods

        /// <summary>
        /// Get details of an existing payment.
        /// </summary>
        /// <param name="storeId">Store identifier</param>
        /// <param name="paymentId">PayPal payment id</param>
        /// <returns>PayPal payment details</returns>
        public PayPalPaymentResult GetPayment(int storeId, string paymentId)
        {
            var result = new PayPalPaymentResult();

            // This check sits before the try block, so a missing id reaches the caller as an
            // exception rather than as an error on the result.
            if (string.IsNullOrEmpty(paymentId))
                throw new Exception("Payment ID is required");

            var settings = _settingService.LoadSetting<PayPalPlusPaymentSettings>(storeId);

            try
            {
                var payment = Payment.Get(PaypalHelper.GetApiContext(settings), paymentId);
                LogMessage(string.Format("GetPayment response: {0}", payment.ConvertToJson()));

                // With these zero defaults, a payment with no transactions, no amount or
                // unparsable totals still comes back without errors and with zero amounts.
                result.OrderTotal = decimal.Zero;
                result.ShippingAmount = decimal.Zero;

                if (payment.transactions == null || !payment.transactions.Any())
                    return result;

                //get payment transaction
                var transaction = payment.transactions[0];

                //get payment amount
                if (transaction.amount != null)
                {
                    // Invariant culture with NumberStyles.Any reads "12.50" as 12.50 whatever the
                    // server culture is; a failed parse keeps the zero default.
                    if (decimal.TryParse(transaction.amount.total, NumberStyles.Any, CultureInfo.InvariantCulture, out decimal amount))
                        result.OrderTotal = amount;

                    if (transaction.amount.details != null
                        && decimal.TryParse(transaction.amount.details.shipping, NumberStyles.Any, CultureInfo.InvariantCulture, out decimal shippingAmount))
                        result.ShippingAmount = shippingAmount;
                }

                if (!string.IsNullOrEmpty(transaction.invoice_number))
                {
                    // A non-GUID invoice number leaves OrderGuid at its default instead of failing
                    // the call.
                    if (Guid.TryParse(transaction.invoice_number, out Guid orderGuid))
                        result.OrderGuid = orderGuid;
                }

                if (_logEnabled)
                {
                    //write debug Information
                    var paymentDetailsBuilder = new StringBuilder();
                    paymentDetailsBuilder.AppendLine("GetPayment details:");
                    paymentDetailsBuilder.AppendLine($"Intent: {payment.intent}");
                    paymentDetailsBuilder.AppendLine($"Payment method: {payment.payer?.payment_method}");
                    paymentDetailsBuilder.AppendLine($"Payment state: {payment.state}");
                    paymentDetailsBuilder.AppendLine($"Payer status: {payment.payer?.status}");
                    paymentDetailsBuilder.AppendLine($"Order id: {result.OrderGuid}");
                    paymentDetailsBuilder.AppendLine($"Amount: {result.OrderTotal}");
                    paymentDetailsBuilder.AppendLine($"Shipping amount: {result.ShippingAmount}");

                    LogMessage(paymentDetailsBuilder.ToString());
                }
            }
            catch (PayPalException exc)
            {
                LogMessage($"General: {exc.InnerException?.Message ?? exc.Message}");

                if (exc is ConnectionException)
                {
                    // The response body of a connection exception is read as a PayPal Error, which
                    // adds the main name and message plus one error per detail issue.
                    Error error = JsonFormatter.ConvertFromJson<Error>((exc as ConnectionException).Response);
                    if (error != null)
                    {
                        result.AddError($"Name = {error.name}, Message = {error.message}");
                        error.details?.ForEach(detailsError => result.AddError($"Name = {detailsError.issue}, Message = {detailsError.description}"));
                    }
                }

                // If no structured error was added, for example because the exception was not a
                // ConnectionException or its body parsed to null, the exception message is
                // recorded so the result no longer reports success.
                if (result.Success)
                    result.AddError(exc.InnerException?.Message ?? exc.Message);
            }
            catch (Exception exc)
            {
                // Any other exception is logged and stored as an error the same way, so callers
                // check the result's errors.
                LogMessage($"General: {exc.Message}");

                result.AddError(exc.Message);
            }

            return result;
        }

        #endregion
    }
}
