/*
 * Declares the plugin's PayPal operations: creating, executing and fetching payments, billing
 * agreements and recurring payments, refunds and recurring cancellation, plus mapping a PayPal
 * state string to a payment status. Four of the eight take a PayPalPaymentRequest and return a
 * PayPalPaymentResult, and GetPayment also returns one.
 */
using Nop.Core.Domain.Payments;
using Nop.Services.Payments;

namespace MelveVo.Plugin.Payments.PayPalPlus.Services
{
    /// <summary>
    /// Represents the PayPal Plus service
    /// </summary>
    public interface IPayPalPlusService
    {
        PaymentStatus GetPaymentStatus(string state);

        PayPalPaymentResult CreatePayment(PayPalPaymentRequest processPaymentRequest);

        PayPalPaymentResult ExecutePayment(PayPalPaymentRequest processPaymentRequest);

        RefundPaymentResult Refund(RefundPaymentRequest refundPaymentRequest);

        PayPalPaymentResult GetPayment(int storeId, string paymentId);

        PayPalPaymentResult ExecuteBillingAgreement(PayPalPaymentRequest processPaymentRequest);

        CancelRecurringPaymentResult CancelRecurringPayment(CancelRecurringPaymentRequest cancelPaymentRequest);

        PayPalPaymentResult CreateRecurringPayment(PayPalPaymentRequest processPaymentRequest);
    }
}
