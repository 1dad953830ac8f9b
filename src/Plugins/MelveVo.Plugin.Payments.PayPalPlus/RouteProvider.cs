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
            routeBuilder.MapRoute("Plugin.Payments.PayPalPlus.Configure", "Plugins/PaymentPayPalPlus/Configure",
                 new { controller = "PaymentPayPalPlus", action = "Configure" });

            
            routeBuilder.MapRoute("Plugin.Payments.PayPalPlus.Webhook", "Plugins/PaymentPayPalPlus/Webhook",
                 new { controller = "PaymentPayPalPlus", action = "Webhook" });

            
            routeBuilder.MapRoute("Plugin.Payments.PayPalPlus.WebMobileCheckout", "Plugins/PaymentPayPalPlus/WebMobileCheckout",
                 new { controller = "PaymentPayPalPlus", action = "WebMobileCheckout" });

            
            routeBuilder.MapRoute("Plugin.Payments.PayPalPlus.Payout", "Plugins/PaymentPayPalPlus/Payout",
                new { controller = "PaymentPayPalPlus", action = "Payout" });

            
            routeBuilder.MapRoute("Plugin.Payments.PayPalPlus.Route5", "Plugins/PaymentPayPalPlus/Route5",
                new { controller = "PaymentPayPalPlus", action = "Route5" });
        }

        
        public int Priority
        {
            get { return -100; }
        }
    }
}
