/*
 * Renders the PayPal Plus library view for a widget zone, but only when the route's language-code
 * value is a non-blank string containing "iso:". In every other case it returns empty content. The
 * view's model carries only the API mode, taken from the injected settings.
 */
using Microsoft.AspNetCore.Mvc;
using MelveVo.Plugin.Payments.PayPalPlus.Models;
using Nop.Web.Framework.Components;

namespace MelveVo.Plugin.Payments.PayPalPlus.Components
{
    [ViewComponent(Name = "PaymentPayPalPlusLibrary")]
    public class PaymentPayPalPlusLibraryViewComponent : NopViewComponent
    {
        private readonly PayPalPlusPaymentSettings _paypalPaymentSettings;

        public PaymentPayPalPlusLibraryViewComponent(PayPalPlusPaymentSettings paypalPaymentSettings)
        {
            this._paypalPaymentSettings = paypalPaymentSettings;
        }

        public IViewComponentResult Invoke(string widgetZone)
        {
            var routeData = RouteData;

            var curCulture = "";

            try
            {
                // A route value that is not a string makes this cast throw, and the catch turns
                // that into empty output.
                curCulture = (string)routeData.Values[RouteValueName.LanguageCode];
            }
            catch
            {
                return Content("");
            }

            if (string.IsNullOrWhiteSpace(curCulture))
            {
                return Content("");
            }

            // The match ignores case, so "ISO:" also passes.
            if (!curCulture.Contains("iso:", System.StringComparison.InvariantCultureIgnoreCase))
            {
                return Content("");
            }

            var model = new PaymentInfoModel();

            model.APIMode = _paypalPaymentSettings.APIMode;
            
            // The view path is a static member of the settings class, not read from the injected
            // instance.
            return View(PayPalPlusPaymentSettings.LibraryViewPath, model);
        }
    }
}
