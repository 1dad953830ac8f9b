using System;
using Nop.Services.Payments;

namespace MelveVo.Plugin.Payments.PayPalPlus.Services
{
    /// <summary>
    /// Represents a result of a PayPal request
    /// </summary>
    public class PayPalPaymentResult : ProcessPaymentResult
    {
        /// <summary>
        /// Parsed back from the PayPal invoice number; stays empty when that is missing or not a
        /// guid.
        /// </summary>
        public Guid OrderGuid { get; set; }

        public decimal OrderTotal { get; set; }

        public decimal OrderSubTotal { get; set; }

        public decimal ShippingAmount { get; set; }

        public string Email { get; set; }

        /// <summary>
        /// Kept as the raw string PayPal returns; empty when the sale has no fee.
        /// </summary>
        public string TransactionFee { get; set; }

        /// <summary>
        /// Gets or sets the url where the buyer approves the payment at PayPal
        /// </summary>
        public string ApprovalUrl { get; set; }

        /// <summary>
        /// Equal to AuthorizationTransactionId after CreatePayment.
        /// </summary>
        public string PaymentId { get; set; }

        public string TransactionId { get; set; }

        /// <summary>
        /// Gets or sets the billing agreement token
        /// </summary>
        public string Token { get; set; }
    }
}
