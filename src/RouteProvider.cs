/*
 * Registers the plugin's URL routes, each mapping a fixed path to a controller action. These are
 * the admin configuration page, the webhook endpoint, the confirm and cancel pages, and two
 * recurring-payment routes whose paths start with PluginLog.SystemName.
 */
using Microsoft.AspNetCore.Builder;
using Microsoft.AspNetCore.Routing;
using Nop.Web.Framework.Mvc.Routing;

namespace MelveVo.Plugin.Payments.PayPalPlus
{
    /// <summary>
    /// Represents plugin route provider
    /// </summary>
    public class RouteProvider : IRouteProvider
    {
        
        public void RegisterRoutes(IRouteBuilder routeBuilder)
        {
            // The "Admin" area sends this path to the admin-side settings controller rather than a
            // public one.
            routeBuilder.MapRoute("Plugin.Payments.PayPalPlus.Configure", "Plugins/PaymentPayPalPlus/Configure",
                 new { controller = "PayPalPlusSettings", action = "Configure", area = "Admin" });

            
            routeBuilder.MapRoute("Plugin.Payments.PayPalPlus.Webhook", "Plugins/PaymentPayPalPlus/Webhook",
                 new { controller = "PayPalPlusPayment", action = "WebhookEventsHandler" });

            
            routeBuilder.MapRoute("Plugin.Payments.PayPalPlus.ConfirmPayment", "PayPalPlus/ConfirmPayment",
                 new { controller = "PayPalPlusPayment", action = "ConfirmOrder" });

            
            routeBuilder.MapRoute("Plugin.Payments.PayPalPlus.CancelPayment", "PayPalPlus/CancelPayment",
                new { controller = "PayPalPlusPayment", action = "CancelOrder" });

            
            // This literal "/Callback" route is registered before the "/{guid}" route below.
            // Routes are tried in order, so swapping them would let "{guid}" capture "Callback"
            // and send callbacks to ConfirmRecurringPayment.
            routeBuilder.MapRoute("Plugin.Payments.PayPalPlus.CancelRecurringPayment", PluginLog.SystemName + "/Callback",
                new { controller = "PayPalPlusPayment", action = "CancelRecurringPayment" });

            // Any other single segment after the system name is bound to the "guid" route value.
            routeBuilder.MapRoute("Plugin.Payments.PayPalPlus.ConfirmRecurringPayment", PluginLog.SystemName + "/{guid}",
                new { controller = "PayPalPlusPayment", action = "ConfirmRecurringPayment" });
        }

        
        /// <summary>
        /// This fixed value orders this provider relative to other route providers.
        /// </summary>
        public int Priority
        {
            get { return -100; }
        }
    }
}
