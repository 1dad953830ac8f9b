/*
 * Serves the admin configuration page of the PayPal Plus payment plugin. The GET Configure action
 * loads the settings for the selected store scope into a ConfigurationModel, marks which fields
 * that store overrides, and renders the view. Posted forms go to a handler chosen by the button
 * pressed: "save" copies the model back into the settings and persists them, while "createwebhook"
 * reuses or registers a PayPal webhook through CreateWebHook and stores its id. Both post handlers
 * end by calling the parameterless Configure, so the page is rebuilt from freshly loaded settings.
 * Two further actions clear or download the log file kept by the ZENDATRALogger instance.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using FluentValidation;
using Microsoft.AspNetCore.Http;
using Microsoft.AspNetCore.Mvc;
using Nop.Core;
using Nop.Core.Domain.Customers;
using Nop.Core.Domain.Orders;
using Nop.Core.Domain.Security;
using Nop.Services.Configuration;
using Nop.Services.Customers;
using Nop.Services.Logging;
using Nop.Services.Payments;
using Nop.Services.Security;
using Nop.Web.Framework;
using Nop.Web.Framework.Controllers;
using Nop.Web.Framework.Mvc.Filters;
using Nop.Services;
using Nop.Services.Localization;
using Nop.Services.Stores;
using MelveVo.Plugin.Payments.PayPalPlus.Models;
using Nop.Core.Domain.Stores;
using PayPal.Api;

namespace MelveVo.Plugin.Payments.PayPalPlus.Controllers
{
    /// <summary>
    /// The attributes limit the controller to admin users in the admin area, and every action still
    /// checks its own permission before doing any work.
    /// </summary>
    [AuthorizeAdmin]
    [Area(AreaNames.Admin)]
    public class PayPalPlusSettingsController : BasePluginController
    {
        private readonly ISettingService _settingService;
        private readonly IPermissionService _permissionService;
        private readonly ILocalizationService _localizationService;
        private readonly IStoreService _storeService;
        private readonly IWorkContext _workContext;
        private readonly IStoreContext _storeContext;
        private readonly IWebHelper _webHelper;
        /// <summary>
        /// The injected platform logger, used only by CreateWebHook to record PayPal errors; it is
        /// separate from _logger below, which owns the plugin's log file.
        /// </summary>
        private readonly ILogger _loger;
        private readonly TestDataPlugin _testDataPlugin;
        /// <summary>
        /// This is fixed at false, so LogRow always returns before writing, and the ZENDATRALogger
        /// is constructed with the same flag.
        /// </summary>
        private readonly bool _showDebug = false;
        private readonly ZENDATRALogger _logger;
        public PayPalPlusSettingsController(ISettingService settingService,
        IPermissionService permissionService,
        ILocalizationService localizationService,
        IStoreService storeService,
        IWorkContext workContext,
        IStoreContext storeContext,
        IWebHelper webHelper,
        ILogger logger)
        {
            this._settingService = settingService;
            this._permissionService = permissionService;
            this._localizationService = localizationService;
            this._storeService = storeService;
            this._workContext = workContext;
            this._storeContext = storeContext;
            this._webHelper = webHelper;
            this._loger = logger;
            // Both helpers are created here rather than injected, so each controller instance
            // holds its own copies.
            this._testDataPlugin = new TestDataPlugin();
            this._logger = new ZENDATRALogger(this._showDebug);
        }
        #region private
        /// <summary>
        /// Writes a row only when the logger exists and _showDebug is true; otherwise the call does
        /// nothing.
        /// </summary>
        private void LogRow(string row)
        {
            if (this._logger == null)
                return;
            if (this._showDebug == false)
                return;
            this._logger.LogMessage(row);
        }
        /// <summary>
        /// The expired check runs first, so a plugin that is both registered and expired shows only
        /// the expired notification. A registered plugin that has not expired shows neither
        /// notification.
        /// </summary>
        private void CheckLicense()
        {
            if (this._testDataPlugin.IsExpired)
                this.ExpiredNotification();
            else if (!this._testDataPlugin.IsRegisted)
                this.RegisterNotification();
        }
        /// <summary>
        /// Returns the stored webhook id if PayPal still resolves it, or otherwise creates a new
        /// webhook and returns its id. On any PayPal failure it logs the error and returns an empty
        /// string.
        /// </summary>
        private string CreateWebHook(PayPalPlusPaymentSettings settings)
        {
            var storeId = this._storeContext.ActiveStoreScopeConfiguration;
            var result = "";
            try
            {
                var context = PaypalHelper.GetApiContext(settings);
                if (!string.IsNullOrEmpty(settings.WebhookId))
                {
                    try
                    {
                        // Reading the webhook back confirms that the stored id exists at PayPal.
                        // If the lookup throws, control falls through and a new webhook is
                        // created.
                        result = Webhook.Get(context, settings.WebhookId).id;
                        return result;
                    }
                    catch (PayPal.PayPalException)
                    {
                        //We getting exception if we have invalid id and must crate new webhook.
                    }
                }
                // Store scope 0 means all stores, so in that case the current store supplies the
                // SSL flag used to build the URL.
                var store = storeId > 0 ? this._storeService.GetStoreById(storeId) : this._storeContext.CurrentStore;
                var webhook = new Webhook();
                webhook.event_types = new List<WebhookEventType> { new WebhookEventType 
                {
                    name = "CUSTOMER.DISPUTE.RESOLVED" 
                } };
                // The route is appended directly after the store location, with no separator
                // inserted between them.
                webhook.url = string.Format("{0}Plugins/PaymentPayPalPlus/Webhook", this._webHelper.GetStoreLocation(store.SslEnabled));
                result = webhook.Create(context).id;
            } catch (PayPal.PayPalException pex)
            {
                // A ConnectionException carries the raw response body. The code tries to parse
                // that body as a PayPal Error, then logs its message and name plus one line for
                // each field detail. If parsing yields null, it logs the inner exception's message
                // instead, or the exception's own message when there is no inner exception.
                if (pex is PayPal.ConnectionException connectionException)
                {
                    var error_json = PayPal.Api.JsonFormatter.ConvertFromJson<PayPal.Api.Error>(connectionException.Response);
                    if (error_json != null)
                    {
                        this._loger.Error($" {error_json.message} [{error_json.name}]", null, null);
                        error_json.details?.ForEach(o => { this._loger.Error($"{o.field} {o.issue}", null, null); });
                    }
                    else
                        this._loger.Error(pex.InnerException != null ? pex.InnerException.Message : pex.Message, null, null);
                }
                else
                    this._loger.Error(pex.InnerException != null ? pex.InnerException.Message : pex.Message, null, null);
                // The empty result tells GetWebhookId to show its error notification.
                result = string.Empty;
            }
            return result;
        }
        #endregion
        public IActionResult Configure()
        {
            if (!_permissionService.Authorize(StandardPermissionProvider.ManagePaymentMethods))
                return AccessDeniedView();
            // The plugin's locale resources are refreshed from its resource file on every page
            // load, before the model is built.
            new InstallLocaleResources(PluginLog.ResourceFile, unliquePropertiesNames: false).Update();
            var storeId = this._storeContext.ActiveStoreScopeConfiguration;
            var settings = this._settingService.LoadSetting<PayPalPlusPaymentSettings>(storeId);
            var model = new ConfigurationModel
            {
                ClientId = settings.ClientId,
                ClientSecret = settings.ClientSecret,
                APIModeId = (int)settings.APIMode,
                TransactModeId = (int)settings.TransactMode,
                WebhookId = settings.WebhookId,
                UseSandbox = settings.UseSandbox,

                AdditionalFee = settings.AdditionalFee,
                AdditionalFeePercentage = settings.AdditionalFeePercentage,
                SerialNumber = settings.SerialNumber,
                ShowConfirmPage = settings.ShowConfirmPage,
                IgnoreOrderItems = settings.IgnoreOrderItems,
                DescriptionTransaction = settings.DescriptionTransaction,
                showDebugInfo = settings.showDebugInfo,
                APIModeValues = settings.APIMode.ToSelectList(),
                TransactModeValues = settings.TransactMode.ToSelectList(),
                ActiveStoreScopeConfiguration = storeId,
                IsRegisted = this._testDataPlugin.IsRegisted,
                StoreUrl = this._testDataPlugin.StoreUrl
            };
            // Override flags are computed only for a specific store. In all-stores scope (0) they
            // keep their model defaults. WebhookId, showDebugInfo and SerialNumber get no flag
            // here.
            if (storeId > 0)
            {
                model.UseSandbox_OverrideForStore = this._settingService.SettingExists(settings, x => x.UseSandbox, storeId);
                model.ClientId_OverrideForStore = this._settingService.SettingExists(settings, x => x.ClientId, storeId);
                model.ClientSecret_OverrideForStore = this._settingService.SettingExists(settings, x => x.ClientSecret, storeId);
                model.APIModeId_OverrideForStore = this._settingService.SettingExists(settings, x => x.APIMode, storeId);
                model.TransactModeId_OverrideForStore = this._settingService.SettingExists(settings, x => x.TransactMode, storeId);

                model.ShowConfirmPage_OverrideForStore = this._settingService.SettingExists(settings, x => x.ShowConfirmPage, storeId);
                model.IgnoreOrderItems_OverrideForStore = this._settingService.SettingExists(settings, x => x.IgnoreOrderItems, storeId);
                model.AdditionalFee_OverrideForStore = this._settingService.SettingExists(settings, x => x.AdditionalFee, storeId);
                model.AdditionalFeePercentage_OverrideForStore = this._settingService.SettingExists(settings, x => x.AdditionalFeePercentage, storeId);
                model.DescriptionTransaction_OverrideForStore = this._settingService.SettingExists(settings, x => x.DescriptionTransaction, storeId);
            }
            // The notification is queued before the view is rendered.
            this.CheckLicense();
            return View(PluginLog.ConfigurationViewPath, model);
        }
        
        [HttpPost]
        [FormValueRequired("save")]
        public IActionResult Configure(ConfigurationModel model)
        {
            if (!_permissionService.Authorize(StandardPermissionProvider.ManageSettings))
                return AccessDeniedView();
            // An invalid post re-renders the page from the stored settings, so the values that
            // were posted are not shown again.
            if (!ModelState.IsValid)
                return Configure();
            
            var storeId = this._storeContext.ActiveStoreScopeConfiguration;
            var settings = this._settingService.LoadSetting<PayPalPlusPaymentSettings>(storeId);
            settings.ClientId = model.ClientId;
            settings.ClientSecret = model.ClientSecret;
            // The select lists post integer ids, which are cast back to the enum types.
            settings.APIMode = (PayPalAPIMode)model.APIModeId;
            settings.TransactMode = (TransactMode)model.TransactModeId;
            settings.WebhookId = model.WebhookId;
            settings.UseSandbox = model.UseSandbox;
            settings.AdditionalFee = model.AdditionalFee;
            settings.AdditionalFeePercentage = model.AdditionalFeePercentage;
            settings.showDebugInfo = model.showDebugInfo;
            settings.ShowConfirmPage = model.ShowConfirmPage;
            settings.IgnoreOrderItems = model.IgnoreOrderItems;
            settings.DescriptionTransaction = model.DescriptionTransaction;
            // A null or empty serial is stored as "", and any other value is trimmed. For example,
            // " ABC " becomes "ABC".
            settings.SerialNumber = string.IsNullOrEmpty(model.SerialNumber) ? "" : model.SerialNumber.Trim();
            /* We do not clear cache after each setting update.
             * This behavior can increase performance because cached settings will not be cleared 
             * and loaded from database after each update */
            _settingService.SaveSetting(settings, x => x.showDebugInfo, 0, false);
            // Like showDebugInfo just above, the serial number is saved for store 0. Both values
            // are shared by all stores whatever scope is selected, and the cache is not cleared
            // yet.
            _settingService.SaveSetting(settings, x => x.SerialNumber, 0, false);
            /* We do not clear cache after each setting update.
             * This behavior can increase performance because cached settings will not be cleared 
             * and loaded from database after each update */
            _settingService.SaveSettingOverridablePerStore(settings, x => x.UseSandbox, model.UseSandbox_OverrideForStore, storeId, false);

            // For each field, the value is saved under storeId when the override box is ticked or
            // the scope is 0. Otherwise the store-specific value is deleted, so that store falls
            // back to the shared one.
            _settingService.SaveSettingOverridablePerStore(settings, x => x.ClientId, model.ClientId_OverrideForStore, storeId, false);

            _settingService.SaveSettingOverridablePerStore(settings, x => x.ClientSecret, model.ClientSecret_OverrideForStore, storeId, false);

            _settingService.SaveSettingOverridablePerStore(settings, x => x.APIMode, model.APIModeId_OverrideForStore, storeId, false);

            _settingService.SaveSettingOverridablePerStore(settings, x => x.TransactMode, model.TransactModeId_OverrideForStore, storeId, false);

            _settingService.SaveSettingOverridablePerStore(settings, x => x.WebhookId, model.ClientId_OverrideForStore, storeId, false);
            _settingService.SaveSettingOverridablePerStore(settings, x => x.ShowConfirmPage, model.ShowConfirmPage_OverrideForStore, storeId, false);

            _settingService.SaveSettingOverridablePerStore(settings, x => x.IgnoreOrderItems, model.IgnoreOrderItems_OverrideForStore, storeId, false);
            _settingService.SaveSettingOverridablePerStore(settings, x => x.AdditionalFee, model.AdditionalFee_OverrideForStore, storeId, false);

            _settingService.SaveSettingOverridablePerStore(settings, x => x.AdditionalFeePercentage, model.AdditionalFeePercentage_OverrideForStore, storeId, false);

            _settingService.SaveSettingOverridablePerStore(settings, x => x.DescriptionTransaction, model.DescriptionTransaction_OverrideForStore, storeId, false);

            //now clear settings cache
            _settingService.ClearCache();
            // This runs after the cache is cleared, so it follows the save of the new serial
            // number.
            this._testDataPlugin.RefreshRegister();
            this.SuccessNotification(this._localizationService.GetResource("Admin.Plugins.Saved"), true);
            // Rebuilds the page through the GET action, so it shows the settings as they were just
            // saved.
            return Configure();
        }

        /// <summary>
        /// ActionName makes this handler share the Configure URL, and it is picked when the form
        /// posts the "createwebhook" button. The posted model is not read. The webhook is created
        /// with the stored credentials, so unsaved edits on the page are ignored.
        /// </summary>
        [HttpPost, ActionName("Configure")]
        [FormValueRequired("createwebhook")]
        public IActionResult GetWebhookId(ConfigurationModel model)
        {
            if (!_permissionService.Authorize(StandardPermissionProvider.ManageSettings))
                return AccessDeniedView();
            var storeId = this._storeContext.ActiveStoreScopeConfiguration;
            var settings = this._settingService.LoadSetting<PayPalPlusPaymentSettings>(storeId);
            settings.WebhookId = CreateWebHook(settings);
            // The override is forced to true, so the id is written for the current scope even when
            // it is empty. The last argument clears the cache at once.
            this._settingService.SaveSettingOverridablePerStore(settings, x => x.WebhookId, true, storeId, true);
            if (String.IsNullOrEmpty(settings.WebhookId))
                this.ErrorNotification(this._localizationService.GetResource("Plugins.Payments.PayPalPlusPayment.Error.Webhook"), true);
            return Configure();
        }
        /// <summary>
        /// Empties the plugin log file, then returns to the configuration page.
        /// </summary>
        public IActionResult ClearLogFile()
        {
            if (!_permissionService.Authorize(StandardPermissionProvider.ManageSettings))
                return AccessDeniedView();
            
            this._logger.ClearLogFile();
            return RedirectToAction("Configure", "PayPalPlusSettings", new { area = AreaNames.Admin });
        }

        public IActionResult GetLogFile()
        {
            if (!_permissionService.Authorize(StandardPermissionProvider.ManageSettings))
                return AccessDeniedView();

            // If no log file exists at this path, the user is sent back to the configuration page
            // instead of receiving an error.
            var path = this._logger.GetLogFilePath();
            if (System.IO.File.Exists(path))
            {
                byte[] fileBytes = System.IO.File.ReadAllBytes(path);
                // The whole file is read into memory and returned as plain text under its own file
                // name.
                return File(fileBytes, MimeTypes.TextPlain, Path.GetFileName(path));
            }
            return RedirectToAction("Configure", "PayPalPlusSettings", new { area = AreaNames.Admin });
        }
    }
}
