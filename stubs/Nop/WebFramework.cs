// Stand-in for nopCommerce's Nop.Web.Framework: controller and view component bases, filters,
// model attributes, route provider and widget zone names that the plugin uses.
using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.Linq;
using Microsoft.AspNetCore.Mvc;
using Microsoft.AspNetCore.Mvc.Abstractions;
using Microsoft.AspNetCore.Mvc.ActionConstraints;
using Microsoft.AspNetCore.Mvc.Filters;
using Microsoft.AspNetCore.Routing;
using Microsoft.Extensions.DependencyInjection;
using Nop.Core.Infrastructure;
using Nop.Services.Localization;
using Nop.Services.Security;

namespace Nop.Web.Framework
{
    public static class AreaNames
    {
        public const string Admin = "Admin";
    }
}

namespace Nop.Web.Framework.Controllers
{
    public abstract class BaseController : Controller
    {
        /// <summary>Notifications shown by the next view; the view reads ViewData[NotificationsKey].</summary>
        public const string NotificationsKey = "nop.notifications";

        /// <summary>
        /// Returns a plain 403 text response, unlike nopCommerce, which redirects to its access
        /// denied page.
        /// </summary>
        public virtual IActionResult AccessDeniedView() => new ContentResult { StatusCode = 403, Content = "Access denied" };

        /// <summary>
        /// persistForTheNextRequest is ignored here, so notifications reach only the current view
        /// through ViewData, unlike nopCommerce, which keeps persisted ones in TempData for the
        /// next request.
        /// </summary>
        public virtual void SuccessNotification(string message, bool persistForTheNextRequest = true) => AddNotification("success", message);
        public virtual void WarningNotification(string message, bool persistForTheNextRequest = true) => AddNotification("warning", message);
        public virtual void ErrorNotification(string message, bool persistForTheNextRequest = true) => AddNotification("error", message);

        protected void AddNotification(string type, string message)
        {
            if (!(ViewData[NotificationsKey] is List<KeyValuePair<string, string>> notifications))
                ViewData[NotificationsKey] = notifications = new List<KeyValuePair<string, string>>();
            notifications.Add(new KeyValuePair<string, string>(type, message));
        }
    }

    public abstract class BasePluginController : BaseController { }

    public abstract class BasePaymentController : BasePluginController { }

    /// <summary>Selects the action only when the posted form carries one of the named buttons.</summary>
    public class FormValueRequiredAttribute : ActionMethodSelectorAttribute
    {
        private readonly string[] _submitButtonNames;
        public FormValueRequiredAttribute(params string[] submitButtonNames) { _submitButtonNames = submitButtonNames; }

        public override bool IsValidForRequest(RouteContext routeContext, ActionDescriptor action)
        {
            var request = routeContext.HttpContext.Request;
            return request.HasFormContentType && _submitButtonNames.Any(name => request.Form.ContainsKey(name));
        }
    }
}

namespace Nop.Web.Framework.Mvc.Filters
{
    /// <summary>Lets only customers with access to the admin panel through.</summary>
    [AttributeUsage(AttributeTargets.Class | AttributeTargets.Method)]
    public class AuthorizeAdminAttribute : Attribute, IAuthorizationFilter
    {
        public void OnAuthorization(AuthorizationFilterContext context)
        {
            var permissionService = context.HttpContext.RequestServices.GetRequiredService<IPermissionService>();
            // A refused customer gets a 403 text response here, whereas nopCommerce's filter
            // returns a challenge result.
            if (!permissionService.Authorize(StandardPermissionProvider.AccessAdminPanel))
                context.Result = new ContentResult { StatusCode = 403, Content = "Access denied" };
        }
    }
}

namespace Nop.Web.Framework.Mvc.ModelBinding
{
    /// <summary>A display name read from the locale string resources.</summary>
    public class NopResourceDisplayNameAttribute : DisplayNameAttribute
    {
        public NopResourceDisplayNameAttribute(string resourceKey) { ResourceKey = resourceKey; }
        public string ResourceKey { get; }
        public override string DisplayName => EngineContext.Current.Resolve<ILocalizationService>().GetResource(ResourceKey);
    }
}

namespace Nop.Web.Framework.Models
{
    public class BaseNopModel { }

    public interface ISettingsModel
    {
        int ActiveStoreScopeConfiguration { get; set; }
    }
}

namespace Nop.Web.Framework.Mvc.Routing
{
    public interface IRouteProvider
    {
        void RegisterRoutes(IRouteBuilder routeBuilder);
        int Priority { get; }
    }
}

namespace Nop.Web.Framework.Components
{
    public abstract class NopViewComponent : ViewComponent { }
}

namespace Nop.Web.Framework.Infrastructure
{
    public static class PublicWidgetZones
    {
        public static string BodyEndHtmlTagBefore => "body_end_html_tag_before";
    }
}
