using System;

namespace MelveVo.Plugin.Payments.PayPalPlus.Models
{
    /// <summary>
    /// Represents the approved PayPal payment kept in the session until the order is confirmed
    /// </summary>
    public class PayPalPlusInfo
    {
        public string PaymentMethodSystemName { get; set; }

        public string PaymentID { get; set; }

        public string PayerID { get; set; }

        public string Token { get; set; }

        public Guid OrderGuid { get; set; }

        public decimal OrderTotal { get; set; }

        public decimal OrderSubTotal { get; set; }
    }
}
