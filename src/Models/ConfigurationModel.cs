/*
 * Carries the PayPal Plus plugin's settings between the admin configuration view and the code that
 * loads and saves them, with each label drawn from a localized resource key through
 * NopResourceDisplayName. Settings that have a matching _OverrideForStore flag can be marked per
 * store under the scope in ActiveStoreScopeConfiguration; the others have no such flag.
 */
using Microsoft.AspNetCore.Mvc.Rendering;
using Nop.Web.Framework.Mvc.ModelBinding;
using Nop.Web.Framework.Models;

namespace MelveVo.Plugin.Payments.PayPalPlus.Models
{
    public class ConfigurationModel : BaseNopModel, ISettingsModel
    {
        /// <summary>
        /// The store scope the form was built for; the _OverrideForStore flags are read against it.
        /// </summary>
        public int ActiveStoreScopeConfiguration { get; set; }

        [NopResourceDisplayName("Admin.MelveVo.Plugin.Payments.PayPalPlus.ClientId")]
        public string ClientId { get; set; }
        /// <summary>
        /// Paired with ClientId by name prefix, the pattern every _OverrideForStore flag below
        /// follows.
        /// </summary>
        public bool ClientId_OverrideForStore { get; set; }

        [NopResourceDisplayName("Admin.MelveVo.Plugin.Payments.PayPalPlus.ClientSecret")]
        public string ClientSecret { get; set; }
        public bool ClientSecret_OverrideForStore { get; set; }

        [NopResourceDisplayName("Admin.MelveVo.Plugin.Payments.PayPalPlus.APIMode")]
        public int APIModeId { get; set; }
        public bool APIModeId_OverrideForStore { get; set; }
        public SelectList APIModeValues { get; set; }

        [NopResourceDisplayName("Admin.MelveVo.Plugin.Payments.PayPalPlus.TransactMode")]
        public int TransactModeId { get; set; }
        public bool TransactModeId_OverrideForStore { get; set; }
        public SelectList TransactModeValues { get; set; }

        /// <summary>
        /// WebhookId has no _OverrideForStore partner, and neither do showDebugInfo, SerialNumber,
        /// StoreUrl or IsRegisted.
        /// </summary>
        [NopResourceDisplayName("Admin.MelveVo.Plugin.Payments.PayPalPlus.WebhookId")]
        public string WebhookId { get; set; }

        [NopResourceDisplayName("Admin.MelveVo.Plugin.Payments.PayPalPlus.UseSandbox")]
        public bool UseSandbox { get; set; }
        public bool UseSandbox_OverrideForStore { get; set; }

        [NopResourceDisplayName("Admin.MelveVo.Plugin.Payments.PayPalPlus.AdditionalFee")]
        public decimal AdditionalFee { get; set; }
        public bool AdditionalFee_OverrideForStore { get; set; }

        [NopResourceDisplayName("Admin.MelveVo.Plugin.Payments.PayPalPlus.AdditionalFeePercentage")]
        public bool AdditionalFeePercentage { get; set; }
        public bool AdditionalFeePercentage_OverrideForStore { get; set; }

        [NopResourceDisplayName("Admin.MelveVo.Plugin.Payments.PayPalPlus.ShowConfirmPage")]
        public bool ShowConfirmPage { get; set; }
        public bool ShowConfirmPage_OverrideForStore { get; set; }

        [NopResourceDisplayName("Admin.MelveVo.Plugin.Payments.PayPalPlus.IgnoreOrderItems")]
        public bool IgnoreOrderItems { get; set; }
        public bool IgnoreOrderItems_OverrideForStore { get; set; }

        [NopResourceDisplayName("Admin.MelveVo.Plugin.Payments.PayPalPlus.DescriptionTransaction")]
        public string DescriptionTransaction { get; set; }
        public bool DescriptionTransaction_OverrideForStore { get; set; }

        [NopResourceDisplayName("Admin.MelveVo.Plugin.Payments.PayPalPlus.showDebugInfo")]
        public bool showDebugInfo { get; set; }

        [NopResourceDisplayName("Admin.MelveVo.Plugin.Payments.PayPalPlus.SerialNumber")]
        public string SerialNumber { get; set; }

        [NopResourceDisplayName("Admin.MelveVo.Plugin.Payments.PayPalPlus.StoreUrl")]
        public string StoreUrl { get; set; }

        public bool IsRegisted { get; set; }
    }
}
