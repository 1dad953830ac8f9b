/*
 * Executes a payer-approved PayPal payment and refunds a captured one through the PayPal REST SDK,
 * turning the SDK's responses into the plugin's result objects. ExecutePayment checks the token
 * and payer id and loads the store's settings. It then executes the payment and reads the first
 * transaction's first related resource as an authorization or a sale, depending on the configured
 * TransactMode, filling in status, transaction ids, amounts and the order guid. Refund chooses a
 * sale or a capture refund by whether the order stored an authorization id, then reads that
 * resource again to report its new status. PayPal failures in both methods become errors on the
 * result rather than exceptions.
 */
using System;
using System.Globalization;
using System.Linq;
using System.Text;
using Nop.Core.Domain.Directory;
using Nop.Core.Domain.Orders;
using Nop.Core.Domain.Payments;
using Nop.Services.Configuration;
using Nop.Services.Directory;
using Nop.Services.Localization;
using Nop.Services.Payments;
using PayPal;
using PayPal.Api;

namespace MelveVo.Plugin.Payments.PayPalPlus.Services
{
    /// <summary>
    /// Represents PayPal Plus payment processor
    /// </summary>
    public partial class PayPalPlusService : IPayPalPlusService
    {
        #region Methods

        /// <summary>
        /// Authorize/capture payment
        /// </summary>
        /// <param name="processPaymentRequest">Payment info required for an order processing</param>
        /// <returns>Process payment result</returns>
        public PayPalPaymentResult ExecutePayment(PayPalPaymentRequest processPaymentRequest)
        {
            // Starts with no errors, so its Success flag in the PayPal catch shows whether the
            // response parsing already added an error.
            var result = new PayPalPaymentResult();

            // Both checks run before the try block, so these exceptions reach the caller instead
            // of becoming result errors; the token is only checked for presence and is not sent in
            // the execution below.
            if (string.IsNullOrEmpty(processPaymentRequest.PaymentToken))
                throw new Exception(nameof(processPaymentRequest.PaymentToken));

            // Whitespace-only payer ids are rejected here, while the token check above only
            // rejects null or empty.
            if (string.IsNullOrWhiteSpace(processPaymentRequest.PayerId))
                throw new Exception(nameof(processPaymentRequest.PayerId));

            //get settings
            var settings = _settingService.LoadSetting<PayPalPlusPaymentSettings>(processPaymentRequest.StoreId);

            // Any non-PayPal exception inside, such as indexing an empty transactions list, is
            // caught by the generic handler and becomes a result error.
            try
            {
                //configure PayPal API
                var apiContext = PaypalHelper.GetApiContext(settings);

                //execute payment
                var paymentExecution = new PaymentExecution
                {
                    payer_id = processPaymentRequest.PayerId
                };

                // Only the id is set, because Execute addresses the payment by id and sends the
                // payer id from the execution object.
                var payment = new Payment
                {
                    id = processPaymentRequest.TransactionId
                };

                if (_logEnabled)
                    LogMessage("Sandbox execution: " + payment.ConvertToJson());

                // The PayPal call happens here; network or API failures surface as PayPalException
                // and are handled below.
                var executedPayment = payment.Execute(apiContext, paymentExecution);
                if (_logEnabled)
                    LogMessage("Executed payment: " + executedPayment.ConvertToJson());

                // Totals default to zero and stay zero when PayPal returns no amount or an
                // unparsable one.
                result.OrderTotal = decimal.Zero;
                result.OrderSubTotal = decimal.Zero;
                result.Email = executedPayment.payer.payer_info.email;
                var currencyCode = string.Empty;

                // Only the first transaction and its first related resource are examined. When the
                // list is empty, status, ids, totals and order guid are all left unset.
                var relatedResources = executedPayment.transactions[0].related_resources;
                if (relatedResources.Any() && relatedResources[0] != null)
                {
                    Amount amount = null;
                    // If PayPal returned the other kind of resource than the setting expects, the
                    // null check below skips it and no status is set.
                    if (settings.TransactMode == TransactMode.Authorize)
                    {
                        var authorization = relatedResources[0].authorization;
                        if (authorization != null)
                        {
                            // When a fraud management filter fired, the result text becomes, for
                            // example, Filter DENY defined in ID triggered - "desc". The status is
                            // then read from a fresh Authorization.Get call instead of the execute
                            // response.
                            if (authorization.fmf_details != null && !string.IsNullOrEmpty(authorization.fmf_details.filter_id))
                            {
                                result.AuthorizationTransactionResult = string.Format("Filter {0} defined in {1} triggered - \"{2}\"",
                                    authorization.fmf_details.filter_type, authorization.fmf_details.filter_id, authorization.fmf_details.description);
                                result.NewPaymentStatus = GetPaymentStatus(Authorization.Get(apiContext, authorization.id).state);
                            }
                            else
                            {
                                // Without a filter hit, the raw state string from the response is
                                // both the result text and the input to GetPaymentStatus.
                                result.AuthorizationTransactionResult = authorization.state;
                                result.NewPaymentStatus = GetPaymentStatus(authorization.state);
                            }

                            result.AuthorizationTransactionId = authorization.id;
                            amount = authorization.amount;
                        }
                    }
                    else
                    {
                        // Capture mode: the payment was settled as a sale, so its id is stored as
                        // the capture transaction id.
                        var sale = relatedResources[0].sale;
                        if (sale != null)
                        {
                            if (sale.fmf_details != null && !string.IsNullOrEmpty(sale.fmf_details.filter_id))
                            {
                                result.CaptureTransactionResult = string.Format("Filter {0} defined in {1} triggered - \"{2}\"",
                                    sale.fmf_details.filter_type, sale.fmf_details.filter_id, sale.fmf_details.description);
                                // Same filter handling as the authorization branch, but the state
                                // is re-read with Sale.Get.
                                result.NewPaymentStatus = GetPaymentStatus(Sale.Get(apiContext, sale.id).state);
                            }
                            else
                            {
                                result.CaptureTransactionResult = sale.state;
                                result.NewPaymentStatus = GetPaymentStatus(sale.state);
                            }

                            result.CaptureTransactionId = sale.id;
                            // The fee stays as PayPal's string value, or empty when PayPal sent
                            // none.
                            result.TransactionFee = sale.transaction_fee != null ? sale.transaction_fee.value : string.Empty;
                            amount = sale.amount;
                        }
                    }

                    if (amount != null)
                    {
                        // Kept only for the log summary below.
                        currencyCode = amount.currency;
                        // Parsed with the invariant culture and NumberStyles.Any, so "1,234.50"
                        // yields 1234.50; a failed parse keeps zero.
                        if (decimal.TryParse(amount.total, NumberStyles.Any, CultureInfo.InvariantCulture, out decimal orderTotal))
                            result.OrderTotal = orderTotal;

                        if (amount.details != null && decimal.TryParse(amount.details.subtotal, NumberStyles.Any, CultureInfo.InvariantCulture, out decimal orderSubTotal))
                            result.OrderSubTotal = orderSubTotal;
                    }

                    // The invoice number is read as the order guid only when it parses as a Guid;
                    // otherwise OrderGuid keeps its default.
                    var invoiceNumber = executedPayment.transactions[0].invoice_number;
                    if (!string.IsNullOrEmpty(invoiceNumber) && Guid.TryParse(invoiceNumber, out Guid orderGuid))
                        result.OrderGuid = orderGuid;

                    if (_logEnabled)
                    {
                        var builder = new StringBuilder();
                        builder.AppendLine("Payment execution details");
                        builder.AppendLine(string.Format("Payment id: {0}", executedPayment.id));
                        builder.AppendLine("Payment method: " + executedPayment.payer.payment_method);
                        builder.AppendLine("State: " + executedPayment.state);
                        builder.AppendLine(string.Format("Payer status: {0}", executedPayment.payer.status));
                        builder.AppendLine("Total: " + result.OrderTotal);
                        builder.AppendLine("Subtotal: " + result.OrderSubTotal);
                        builder.AppendLine(string.Format("Currency: {0}", currencyCode));
                        builder.AppendLine("Order guid: " + result.OrderGuid);
                        builder.AppendLine(string.Format("Email: {0}", result.Email));
                        LogMessage(builder.ToString());
                    }
                }
            }
            catch (PayPalException exc)
            {
                // Prefers the inner exception's message, which usually holds the underlying cause.
                LogMessage("PayPal error: " + (exc.InnerException != null ? exc.InnerException.Message : exc.Message));

                if (exc is ConnectionException ce)
                {
                    // A ConnectionException carries PayPal's raw response body, parsed as an
                    // Error. Its message, its full JSON and each detail issue are added as
                    // separate errors.
                    var error = JsonFormatter.ConvertFromJson<Error>(ce.Response);
                    if (error != null)
                    {
                        result.AddError("PayPal error: " + error.message + error.ConvertToJson());
                        if (error.details != null)
                        {
                            error.details.ForEach(erd => result.AddError(erd.issue));
                        }
                    }
                }

                // Fallback so a PayPal failure with no parsable error body still marks the result
                // as failed.
                if (result.Success)
                {
                    result.AddError(exc.InnerException != null ? exc.InnerException.Message : exc.Message);
                }
            }
            catch (Exception exc)
            {
                // Covers any other failure, including missing payer info or transactions in the
                // response.
                LogMessage(string.Format("Order Placement: {0}", exc.Message));

                result.AddError(exc.Message);
            }

            return result;
        }

        /// <summary>
        /// Refunds a payment
        /// </summary>
        /// <param name="refundPaymentRequest">Request</param>
        /// <returns>Result</returns>
        public RefundPaymentResult Refund(RefundPaymentRequest refundPaymentRequest)
        {
            //get PayPal settings
            var settings = _settingService.LoadSetting<PayPalPlusPaymentSettings>(refundPaymentRequest.Order.StoreId);

            var result = new RefundPaymentResult();

            // A refund needs the capture or sale id, so without it the localized error is returned
            // and PayPal is never called.
            if (string.IsNullOrEmpty(refundPaymentRequest.Order.CaptureTransactionId))
            {
                result.AddError(_localizationService.GetResource("Plugins.Payments.PayPalPlus.NoPartialRefundOption"));
                return result;
            }

            try
            {
                //get configured PayPal API context
                APIContext apiContext = PaypalHelper.GetApiContext(settings);

                // The refund uses the primary store currency code, which is null if that currency
                // is not found. The amount is formatted with "F" in the invariant culture, so 12.5
                // becomes "12.50".
                var refund = new Refund
                {
                    amount = new Amount
                    {
                        //We should use the same currency that was used when creating a payment
                        currency = _currencyService.GetCurrencyById(_currencySettings.PrimaryStoreCurrencyId, true)?.CurrencyCode,
                        total = refundPaymentRequest.AmountToRefund.ToString("F", CultureInfo.InvariantCulture)
                    }
                };

                //an order without an authorization was paid by a sale, which is refunded through the sale
                if (string.IsNullOrEmpty(refundPaymentRequest.Order.AuthorizationTransactionId))
                {
                    // After refunding the sale, the sale is fetched again so the reported status
                    // reflects PayPal's current state rather than the refund response.
                    Sale.Refund(apiContext, refundPaymentRequest.Order.CaptureTransactionId, refund);
                    result.NewPaymentStatus = GetPaymentStatus(Sale.Get(apiContext, refundPaymentRequest.Order.CaptureTransactionId).state);
                    return result;
                }

                // An order with an authorization id was captured from that authorization, so the
                // refund goes through the capture stored in CaptureTransactionId.
                Capture.Refund(apiContext, refundPaymentRequest.Order.CaptureTransactionId, refund);

                //get the latest capture
                var capture = Capture.Get(apiContext, refundPaymentRequest.Order.CaptureTransactionId);
                // The re-read capture state, e.g. a partially or fully refunded one, decides the
                // order's new payment status.
                result.NewPaymentStatus = GetPaymentStatus(capture.state);
            }
            catch (PayPalException exc)
            {
                // Only PayPalException is caught here, so other exceptions from this method
                // propagate to the caller.
                if (exc is ConnectionException ce)
                {
                    var error = JsonFormatter.ConvertFromJson<Error>(ce.Response);
                    if (error != null)
                    {
                        result.AddError("PayPal error: " + error.message + error.ConvertToJson());
                        if (error.details != null)
                        {
                            error.details.ForEach(erd => result.AddError(erd.issue));
                        }
                    }
                }

                // Adds the exception message only when no parsed PayPal error was recorded, so the
                // result always fails after a PayPal exception.
                if (result.Success)
                {
                    result.AddError(exc.InnerException != null ? exc.InnerException.Message : exc.Message);
                }
            }

            // On success the result carries just the new status and no errors.
            return result;
        }

        #endregion
    }
}
