/*
 * Holds warning strings for display; the constructor starts the list empty so callers can add at
 * once.
 */
using Nop.Web.Framework.Models;
using System.Collections.Generic;

namespace MelveVo.Plugin.Payments.PayPalPlus.Models
{
    public class ErrorMessageModel : BaseNopModel
    {
        public ErrorMessageModel()
        {
            Warnings = new List<string>();
        }

        public IList<string> Warnings { get; set; }
    }
}
