using System;
using System.Collections.Generic;
using System.Linq;
using Nop.Core;
using Nop.Core.Domain.Cms;
using Nop.Core.Domain.Directory;
using Nop.Core.Domain.Payments;
using Nop.Core.Http.Extensions;
using Nop.Core.Infrastructure;
using Nop.Core.Plugins;
using Microsoft.AspNetCore.Http;
using Nop.Core.Domain.Orders;
using MelveVo.Plugin.Payments.PayPalPlus.Services;
using Nop.Services.Cms;
using Nop.Services.Directory;
using Nop.Services.Localization;
using Nop.Services.Payments;
using Nop.Services.Configuration;
using PayPal;
using PayPal.Api;
using Nop.Web.Framework.Infrastructure;
using System.Globalization;

namespace MelveVo.Plugin.Payments.PayPalPlus
{
    /// <summary>
    /// PayPal Plus payment processor
    /// </summary>
    public class PayPalPlusPaymentProcessor : BasePlugin, IPaymentMethod, IWidgetPlugin
    {
        #region Fields

        private readonly CurrencySettings _currencySettings;
        private readonly ICurrencyService _currencyService;
        private readonly ILocalizationService _localizationService;
        private readonly IPaymentService _paymentService;
        private readonly ISettingService _settingService;
        private readonly IPayPalPlusService _paypalService;
        private readonly IWebHelper _webHelper;
        private readonly IHttpContextAccessor _httpContextAccessor;

        private readonly PaymentSettings _paymentSettings;
        private readonly PayPalPlusPaymentSettings _paypalPaymentSettings;

        /// <summary>
        /// Read once from showDebugInfo when the processor is built, so toggling the setting only
        /// affects instances created afterwards.
        /// </summary>
        private readonly bool _logEvents;
        private ZENDATRALogger _logger;

        #endregion

        //==========================================================================================================

        #region Ctor

        public PayPalPlusPaymentProcessor(CurrencySettings currencySettings,
            ICurrencyService currencyService,
            ILocalizationService localizationService,
            IPaymentService paymentService,
            ISettingService settingService,
            IPayPalPlusService paypalService,
            IWebHelper webHelper,
            IHttpContextAccessor httpContextAccessor,
            PaymentSettings paymentSettings,
            PayPalPlusPaymentSettings paypalPaymentSettings)
        {
            _currencySettings = currencySettings;
            _currencyService = currencyService;
            _localizationService = localizationService;
            _paymentService = paymentService;
            _settingService = settingService;
            _paypalService = paypalService;
            _webHelper = webHelper;
            _paymentSettings = paymentSettings;
            _paypalPaymentSettings = paypalPaymentSettings;
            _httpContextAccessor = httpContextAccessor;

            _logEvents = _paypalPaymentSettings.showDebugInfo;
            _logger = new ZENDATRALogger(_logEvents);
        }

        #endregion

        //==========================================================================================================

        #region Utilities

        private void Log(string message)
        {
            // Logging happens only when debug info was on at construction; otherwise messages are
            // dropped.
            if (_logEvents && (_logger != null))
                _logger.LogMessage(message);
        }

        #endregion

        //==========================================================================================================

        #region Methods

        /// <summary>
        /// Process a payment
        /// </summary>
        /// <param name="processPaymentRequest">Payment info required for an order processing</param>
        /// <returns>Process payment result</returns>
        public ProcessPaymentResult ProcessPayment(ProcessPaymentRequest processPaymentRequest)
        {
            var result = new ProcessPaymentResult();

            //set status to Pending until we receive payment (IPN) notification 
            result.NewPaymentStatus = PaymentStatus.Pending;

            // Needs a live request: HttpContext and its session must exist, so this cannot run
            // from a background job.
            var payPalPaymentResult = _httpContextAccessor.HttpContext.Session.Get<PayPalPaymentResult>(PaypalHelper.PayPalPaymentResultKey);

            // With no stored result the order is placed as Pending with no transaction ids.
            if (payPalPaymentResult == null)
                return result;

            result.AvsResult = payPalPaymentResult.AvsResult;
            result.AuthorizationTransactionId = payPalPaymentResult.AuthorizationTransactionId;
            result.AuthorizationTransactionCode = payPalPaymentResult.AuthorizationTransactionCode;
            result.AuthorizationTransactionResult = payPalPaymentResult.AuthorizationTransactionResult;
            result.CaptureTransactionId = payPalPaymentResult.CaptureTransactionId;
            result.CaptureTransactionResult = payPalPaymentResult.CaptureTransactionResult;
            result.SubscriptionTransactionId = payPalPaymentResult.SubscriptionTransactionId;
            // The stored status replaces the Pending default set above.
            result.NewPaymentStatus = payPalPaymentResult.NewPaymentStatus;

            return result;
        }

        /// <summary>
        /// Post process payment (used by payment gateways that require redirecting to a third-party URL)
        /// </summary>
        /// <param name="postProcessPaymentRequest">Payment info required for an order processing</param>
        public void PostProcessPayment(PostProcessPaymentRequest postProcessPaymentRequest)
        {
            //nothing
        }

        /// <summary>
        /// Gets a value indicating whether customers can complete a payment after order is placed but not completed (for redirection payment methods)
        /// </summary>
        /// <param name="order">Order</param>
        /// <returns>Result</returns>
        public bool CanRePostProcessPayment(Order order)
        {
            // Null is rejected even though the answer is always false.
            if (order == null)
                throw new ArgumentNullException("order");

            // Customers can never retry payment on an already placed order.
            return false;
        }

        /// <summary>
        /// Validate payment form
        /// </summary>
        /// <param name="form">The parsed form values</param>
        /// <returns>List of validating errors</returns>
        public IList<string> ValidatePaymentForm(IFormCollection form)
        {
            // No fields are checked, so this step never blocks checkout.
            var warnings = new List<string>();
            return warnings;
        }

        /// <summary>
        /// Get payment information
        /// </summary>
        /// <param name="form">The parsed form values</param>
        /// <returns>Payment info holder</returns>
        public ProcessPaymentRequest GetPaymentInfo(IFormCollection form)
        {
            // Returns an empty request; the payment data is read from the session in
            // ProcessPayment instead.
            return new ProcessPaymentRequest();
        }

        /// <summary>
        /// Gets a name of a view component for displaying plugin in public store ("payment info" checkout step)
        /// </summary>
        /// <returns>View component name</returns>
        public string GetPublicViewComponentName()
        {
            // Must match the view component's name, or the payment info step finds nothing to
            // render.
            return "PaymentPayPalPlus";
        }

        #endregion

        //==========================================================================================================

        #region Properties

        /// <summary>
        /// Gets a value indicating whether capture is supported
        /// </summary>
        public bool SupportCapture
        {
            get
            {
                return true;
            }
        }

        /// <summary>
        /// Gets a value indicating whether partial refund is supported
        /// </summary>
        public bool SupportPartiallyRefund
        {
            get
            {
                return true;
            }
        }

        /// <summary>
        /// Gets a value indicating whether refund is supported
        /// </summary>
        public bool SupportRefund
        {
            get
            {
                return true;
            }
        }

        /// <summary>
        /// Gets a value indicating whether void is supported
        /// </summary>
        public bool SupportVoid
        {
            get
            {
                return true;
            }
        }

        /// <summary>
        /// Gets the recurring payment type of payment method
        /// </summary>
        public RecurringPaymentType RecurringPaymentType
        {
            get { return RecurringPaymentType.Automatic; }
        }

        /// <summary>
        /// Gets the payment method type
        /// </summary>
        public PaymentMethodType PaymentMethodType
        {
            get { return PaymentMethodType.Standard; }
        }

        /// <summary>
        /// Gets a value indicating whether we should display a payment information page for this plugin
        /// </summary>
        public bool SkipPaymentInfo
        {
            get { return false; }
        }

        /// <summary>
        /// Gets a payment method description that will be displayed on checkout pages in the public store
        /// </summary>
        public string PaymentMethodDescription
        {
            // The key uses the Plugins.Payment.PayPalStandard prefix, which is also the prefix
            // Uninstall removes; keep the two in step.
            get { return _localizationService.GetResource("Plugins.Payment.PayPalStandard.PaymentMethodDescription"); }
        }

        #endregion

        //==========================================================================================================

        #region Methods

        /// <summary>
        /// Gets widget zones where this widget should be rendered
        /// </summary>
        /// <returns>Widget zones</returns>
        public IList<string> GetWidgetZones()
        {
            // The library widget renders only in the zone just before the closing body tag.
            return new List<string> { PublicWidgetZones.BodyEndHtmlTagBefore };
        }

        /// <summary>
        /// Gets a name of a view component for displaying widget
        /// </summary>
        /// <param name="widgetZone">Name of the widget zone</param>
        /// <returns>View component name</returns>
        public string GetWidgetViewComponentName(string widgetZone)
        {
            // The zone is ignored; every zone gets the same component.
            return "PaymentPayPalPlusLibrary";
        }

        /// <summary>
        /// Gets URL of configuration page
        /// </summary>
        /// <returns>URL of configuration page</returns>
        public override string GetConfigurationPageUrl()
        {
            return _webHelper.GetStoreLocation() + "Admin/PayPalPlusSettings/Configure";
        }

        /// <summary>
        /// Install plugin
        /// </summary>
        public override void Install()
        {
            //locales
            new InstallLocaleResources(PluginLog.ResourceFile, false).Install();

            //settings
            var settings = new PayPalPlusPaymentSettings
            {
                UseSandbox = true,
                APIMode = PayPalAPIMode.Germany,
                SerialNumber = "",
                AdditionalFee = decimal.Zero,
                showDebugInfo = false
            };
            // Defaults start in sandbox mode for Germany with no fee and no debug logging.
            _settingService.SaveSetting(settings);

            base.Install();

            //save settings
            _paymentSettings.ActivePaymentMethodSystemNames.Add(PluginDescriptor.SystemName);
            // Adding the system name enables the payment method right after install.
            _settingService.SaveSetting(_paymentSettings);

            //activate widget
            var widgetSettings = EngineContext.Current.Resolve<WidgetSettings>();
            // The library widget is enabled together with the payment method; Uninstall removes
            // both.
            widgetSettings.ActiveWidgetSystemNames.Add(PluginDescriptor.SystemName);
            _settingService.SaveSetting(widgetSettings);
        }


        /// <summary>
        /// Uninstall plugin
        /// </summary>
        public override void Uninstall()
        {
            //locales
            new InstallLocaleResources(PluginLog.ResourceFile, false).UnInstall("Plugins.Payment.PayPalStandard");

            // Loaded without a store id, so only the webhook saved in these settings is deleted.
            // The settings are deleted only after this, because the webhook id and API credentials
            // come from them.
            var settings = _settingService.LoadSetting<PayPalPlusPaymentSettings>();

            if (!string.IsNullOrEmpty(settings.WebhookId))
            {
                try
                {
                    // A PayPalException is ignored so uninstall still finishes; any other
                    // exception aborts it before settings are removed.
                    Webhook.Delete(PaypalHelper.GetApiContext(settings), settings.WebhookId);
                }
                catch (PayPalException)
                {
                    // Webhook already deleted, nothing to worry about.
                }
            }

            //remove payment from enabled list
            _paymentSettings.ActivePaymentMethodSystemNames.Remove(this.PluginDescriptor.SystemName);
            _settingService.SaveSetting(_paymentSettings);

            //Delete Settings
            _settingService.DeleteSetting<PayPalPlusPaymentSettings>();

            //deactive widget
            var widgetSettings = EngineContext.Current.Resolve<WidgetSettings>();
            widgetSettings.ActiveWidgetSystemNames.Remove(PluginDescriptor.SystemName);
            _settingService.SaveSetting(widgetSettings);

            //uninstall plugin
            base.Uninstall();
        }

        /// <summary>
        /// Gets additional handling fee
        /// </summary>
        /// <param name="cart">Shoping cart</param>
        /// <returns>Additional handling fee</returns>
        public decimal GetAdditionalHandlingFee(IList<ShoppingCartItem> cart)
        {
            // AdditionalFee is a fixed amount, or a percentage of the cart when
            // AdditionalFeePercentage is true.
            return _paymentService.CalculateAdditionalFee(cart,
                _paypalPaymentSettings.AdditionalFee, _paypalPaymentSettings.AdditionalFeePercentage);
        }

        /// <summary>
        /// Returns a value indicating whether payment method should be hidden during checkout
        /// </summary>
        /// <param name="cart"></param>
        /// <returns></returns>
        public bool HidePaymentMethod(IList<ShoppingCartItem> cart)
        {
            // The method is never hidden, whatever the cart contains.
            return false;
        }

        /// <summary>
        /// Captures payment
        /// </summary>
        /// <param name="capturePaymentRequest">Capture payment request</param>
        /// <returns>Capture payment result</returns>
        public CapturePaymentResult Capture(CapturePaymentRequest capturePaymentRequest)
        {
            var result = new CapturePaymentResult();
            var order = capturePaymentRequest.Order;
            // Settings come from the order's store, so the credentials match the ones used when
            // the payment was authorized.
            var settings = _settingService.LoadSetting<PayPalPlusPaymentSettings>(order.StoreId);

            try
            {
                var apiContext = PaypalHelper.GetApiContext(settings);
                // Requires the authorization id saved on the order at payment time.
                var auth = Authorization.Get(apiContext, order.AuthorizationTransactionId);

                // OrderTotal is in the primary store currency, so the same currency code is sent.
                // If the currency is not found, the code is null.
                var primaryCurrency = _currencyService.GetCurrencyById(_currencySettings.PrimaryStoreCurrencyId, true);

                var capture = new Capture()
                {
                    amount = new Amount()
                    {
                        total = order.OrderTotal.ToString("F2", CultureInfo.InvariantCulture),
                        currency = primaryCurrency?.CurrencyCode
                    },
                    is_final_capture = true,
                };
                var captured = auth.Capture(apiContext, capture);
                result.CaptureTransactionId = captured.id;

                // The PayPal state string is mapped to a store payment status; the raw state is
                // kept beside it.
                result.NewPaymentStatus = _paypalService.GetPaymentStatus(captured.state);
                result.CaptureTransactionResult = captured.state;
            }
            catch (PayPalException ex)
            {
                // Only a ConnectionException carries PayPal's JSON error body; each detail becomes
                // its own error line.
                if (ex is ConnectionException exc)
                {
                    var error = JsonFormatter.ConvertFromJson<PayPal.Api.Error>(exc.Response);
                    if (error != null)
                    {
                        result.AddError($"{error.message} - {error.name}");
                        if (error.details != null)
                            error.details.ForEach(x => result.AddError($"{x.field} {x.issue}"));
                    }
                }

                // If no error was taken from the body, falls back to the exception message,
                // preferring the inner one. Exceptions other than PayPalException propagate.
                if (result.Success)
                    result.AddError((ex.InnerException != null) ? ex.InnerException.Message : ex.Message);
            }

            return result;
        }

        /// <summary>
        /// Refunds a payment
        /// </summary>
        /// <param name="refundPaymentRequest">Request</param>
        /// <returns>Result</returns>
        public RefundPaymentResult Refund(RefundPaymentRequest refundPaymentRequest)
        {
            // Refund logic lives entirely in the service.
            return _paypalService.Refund(refundPaymentRequest);
        }

        /// <summary>
        /// Voids a payment
        /// </summary>
        /// <param name="voidPaymentRequest">Request</param>
        /// <returns>Result</returns>
        public VoidPaymentResult Void(VoidPaymentRequest voidPaymentRequest)
        {
            var result = new VoidPaymentResult();
            var order = voidPaymentRequest.Order;
            var settings = _settingService.LoadSetting<PayPalPlusPaymentSettings>(order.StoreId);

            try
            {
                var apiContext = PaypalHelper.GetApiContext(settings);

                var auth = Authorization.Get(apiContext, order.AuthorizationTransactionId);
                // Voids the whole authorization of the order; nothing is left to capture
                // afterwards.
                var voided = auth.Void(apiContext);
                result.NewPaymentStatus = _paypalService.GetPaymentStatus(voided.state);
            }
            catch (PayPalException ex)
            {
                // Same error handling as in Capture.
                if (ex is ConnectionException exc)
                {
                    var error = JsonFormatter.ConvertFromJson<PayPal.Api.Error>(exc.Response);
                    if (error != null)
                    {
                        result.AddError($"{error.message} - {error.name}");
                        if (error.details != null)
                            error.details.ForEach(x => result.AddError($"{x.field} {x.issue}"));
                    }
                }

                if (result.Success)
                    result.AddError((ex.InnerException != null) ? ex.InnerException.Message : ex.Message);
            }

            return result;
        }

        /// <summary>
        /// Process recurring payment
        /// </summary>
        /// <param name="processPaymentRequest">Payment info required for an order processing</param>
        /// <returns>Process payment result</returns>
        public ProcessPaymentResult ProcessRecurringPayment(ProcessPaymentRequest processPaymentRequest)
        {
            // A non-zero InitialOrderId marks a later cycle of an existing subscription. This path
            // does not touch HttpContext, so it can run outside a request.
            if (processPaymentRequest.InitialOrderId != 0)
            {
                var initialPaymentRequest = new PayPalPaymentRequest()
                {
                    InitialOrderId = processPaymentRequest.InitialOrderId,
                    CustomerId = processPaymentRequest.CustomerId,
                    OrderTotal = processPaymentRequest.OrderTotal,
                    StoreId = processPaymentRequest.StoreId,
                    RecurringCycleLength = processPaymentRequest.RecurringCycleLength,
                    RecurringCyclePeriod = processPaymentRequest.RecurringCyclePeriod,
                    RecurringTotalCycles = processPaymentRequest.RecurringTotalCycles,
                    OrderGuid = processPaymentRequest.OrderGuid
                };

                var paymentResult = _paypalService.CreateRecurringPayment(initialPaymentRequest);
                // Only the subscription id and errors are copied; no payment status is set on this
                // path.
                var recurringResult = new ProcessPaymentResult
                {
                    SubscriptionTransactionId = paymentResult.SubscriptionTransactionId
                };
                foreach (var error in paymentResult.Errors)
                    recurringResult.AddError(error);
                return recurringResult;
            }

            // The first order of a subscription follows the same session-based path as
            // ProcessPayment.
            var result = new ProcessPaymentResult();
            result.NewPaymentStatus = PaymentStatus.Pending;

            var payPalPaymentResult = _httpContextAccessor.HttpContext.Session.Get<PayPalPaymentResult>(PaypalHelper.PayPalPaymentResultKey);

            if (payPalPaymentResult == null)
                return result;

            result.AvsResult = payPalPaymentResult.AvsResult;
            result.AuthorizationTransactionId = payPalPaymentResult.AuthorizationTransactionId;
            result.AuthorizationTransactionCode = payPalPaymentResult.AuthorizationTransactionCode;
            result.AuthorizationTransactionResult = payPalPaymentResult.AuthorizationTransactionResult;
            result.CaptureTransactionId = payPalPaymentResult.CaptureTransactionId;
            result.CaptureTransactionResult = payPalPaymentResult.CaptureTransactionResult;
            result.SubscriptionTransactionId = payPalPaymentResult.SubscriptionTransactionId;
            result.NewPaymentStatus = payPalPaymentResult.NewPaymentStatus;

            return result;
        }

        /// <summary>
        /// Cancels a recurring payment
        /// </summary>
        /// <param name="cancelPaymentRequest">Request</param>
        /// <returns>Result</returns>
        public CancelRecurringPaymentResult CancelRecurringPayment(CancelRecurringPaymentRequest cancelPaymentRequest)
        {
            // Cancellation is delegated entirely to the service.
            return _paypalService.CancelRecurringPayment(cancelPaymentRequest);
        }

        #endregion
    }
}
