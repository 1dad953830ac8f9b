using Nop.Services.Payments;

namespace MelveVo.Plugin.Payments.PayPalPlus.Services
{
    /// <summary>
    /// Represents a request to PayPal
    /// </summary>
    public class PayPalPaymentRequest : ProcessPaymentRequest
    {
        /// <summary>
        /// Gets or sets the PayPal payment id
        /// </summary>
        public string TransactionId { get; set; }

        /// <summary>
        /// Gets or sets the PayPal payer id
        /// </summary>
        public string PayerId { get; set; }

        /// <summary>
        /// Gets or sets the token PayPal returned with the approved payment
        /// </summary>
        public string PaymentToken { get; set; }

        /// <summary>
        /// Gets or sets the billing agreement token
        /// </summary>
        public string Token { get; set; }
    }
}
