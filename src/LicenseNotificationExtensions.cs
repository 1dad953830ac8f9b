/*
 * Adds two controller extensions that show a licence notice. Each resolves the localization
 * service from the engine's service locator, looks up a fixed resource key and shows the text as
 * an error notification for an expired licence or a warning for an unregistered one.
 */
using Nop.Core.Infrastructure;
using Nop.Services.Localization;
using Nop.Web.Framework.Controllers;

namespace MelveVo.Plugin.Payments.PayPalPlus
{
    /// <summary>
    /// Licence notices shown on the configuration page
    /// </summary>
    public static class LicenseNotificationExtensions
    {
        public static void ExpiredNotification(this BaseController controller)
        {
            controller.ErrorNotification(EngineContext.Current.Resolve<ILocalizationService>().GetResource("Plugins.Payments.PayPalPlus.License.Expired"), false);
        }

        public static void RegisterNotification(this BaseController controller)
        {
            controller.WarningNotification(EngineContext.Current.Resolve<ILocalizationService>().GetResource("Plugins.Payments.PayPalPlus.License.Unregistered"), false);
        }
    }
}
