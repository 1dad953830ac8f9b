/*
 * View model for the order confirmation step: two flags for how the terms of service are shown,
 * and a warnings list that the constructor starts empty, so it is never null.
 */
using System.Collections.Generic;
using Nop.Web.Framework.Models;

namespace MelveVo.Plugin.Payments.PayPalPlus.Models
{
    public class PayPalConfirmModel : BaseNopModel
    {
        public PayPalConfirmModel()
        {
            Warnings = new List<string>();
        }

        public bool TermsOfServiceOnOrderConfirmPage { get; set; }

        public bool TermsOfServicePopup { get; set; }

        public IList<string> Warnings { get; set; }
    }
}
