/*
 * View model for the payment info step: the API mode, buyer country and language, the approval URL
 * and payment ids, and the payer's contact and tax details. Warnings starts as an empty list, so
 * it can be added to without a null check.
 */
using System.Collections.Generic;
using Nop.Web.Framework.Models;

namespace MelveVo.Plugin.Payments.PayPalPlus.Models
{
    public class PaymentInfoModel : BaseNopModel
    {
        public PaymentInfoModel()
        {
            Warnings = new List<string>();
        }

        public PayPalAPIMode APIMode { get; set; }

        public string Mode { get; set; }

        public string Country { get; set; }

        public string Language { get; set; }

        public string ApprovalUrl { get; set; }

        public string PaymentId { get; set; }

        public string PayPalTransactionId { get; set; }

        public string PayerEmail { get; set; }

        public string PayerFirstName { get; set; }

        public string PayerLastName { get; set; }

        public string PayerPhone { get; set; }

        public string PayerTaxId { get; set; }

        public IList<string> Warnings { get; set; }
    }
}
