/*
 * Holds the plugin's configuration as plain public properties, which, as an ISettings type, the
 * platform's settings service can load and save. The one constant is the exception: it is fixed in
 * code.
 */
using Nop.Core.Configuration;
using Nop.Services.Configuration;

namespace MelveVo.Plugin.Payments.PayPalPlus
{
    public class PayPalPlusPaymentSettings : ISettings
    {
        /// <summary>
        /// The view of the PayPal PLUS library widget
        /// </summary>
        public const string LibraryViewPath = "~/Views/PaymentPayPalPlus/PayPalPlusLibrary.cshtml";
        
        public string ClientId { get; set; }
        
        public string ClientSecret { get; set; }
        
        public PayPalAPIMode APIMode { get; set; }
        
        public TransactMode TransactMode { get; set; }
        
        public bool UseSandbox { get; set; }
        
        public decimal AdditionalFee { get; set; }
        
        public bool AdditionalFeePercentage { get; set; }

        
        public string WebhookId { get; set; }
        
        public bool ShowConfirmPage { get; set; }

        
        public bool IgnoreOrderItems { get; set; }

        
        public string DescriptionTransaction { get; set; }

        
        public bool showDebugInfo { get; set; }

        
        public string SerialNumber { get; set; }
        /// <summary>
        /// The public parameterless constructor lets the settings loader create an instance before
        /// filling its properties.
        /// </summary>
        public PayPalPlusPaymentSettings()
        {
        }
    }
}
