/*
 * Converts a PayPal state string into a PaymentStatus value, ignoring case. Known states are
 * matched in a switch. Null, empty or unlisted states fall back to Pending, and the method never
 * throws on its input.
 */
using Nop.Core.Domain.Payments;
using System;

namespace MelveVo.Plugin.Payments.PayPalPlus.Services
{
    public partial class PayPalPlusService : IPayPalPlusService
    {
        #region Methods

        /// <summary>
        /// Get payment status
        /// </summary>
        /// <param name="state">PayPal state</param>
        /// <returns>Payment status</returns>
        public virtual PaymentStatus GetPaymentStatus(string state)
        {
            // Pending is the fallback value, so any state not matched by a case below keeps it.
            var result = PaymentStatus.Pending;

            // Null is replaced by an empty string so that ToLowerInvariant can be called without a
            // null check; the empty string then matches no case.
            if (state == null)
                state = String.Empty;

            // The lowercasing is culture-independent, so "Completed" and "COMPLETED" both become
            // "completed" and give Paid.
            switch (state.ToLowerInvariant())
            {
                case "created":
                    result = PaymentStatus.Pending;
                    break;
                case "failed":
                    result = PaymentStatus.Pending;
                    break;
                case "canceled":
                    result = PaymentStatus.Pending;
                    break;
                case "expired":
                    result = PaymentStatus.Pending;
                    break;
                // Approved is mapped to Authorized, the same result as "authorized".
                case "approved":
                    result = PaymentStatus.Authorized;
                    break;
                case "pending":
                    result = PaymentStatus.Pending;
                    break;
                case "authorized":
                    result = PaymentStatus.Authorized;
                    break;
                case "partially_refunded":
                    result = PaymentStatus.PartiallyRefunded;
                    break;
                case "completed":
                    result = PaymentStatus.Paid;
                    break;
                case "refunded":
                    result = PaymentStatus.Refunded;
                    break;
                // Both "reversed" and "voided" yield Voided.
                case "reversed":
                    result = PaymentStatus.Voided;
                    break;
                case "voided":
                    result = PaymentStatus.Voided;
                    break;
                // Denied, like failed, canceled and expired, yields Pending rather than a closed
                // status.
                case "denied":
                    result = PaymentStatus.Pending;
                    break;
            }
            return result;
        }
        #endregion
    }
}
