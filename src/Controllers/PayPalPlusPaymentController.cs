/*
 * Handles the PayPal Plus side of checkout in this nopCommerce payment plugin: the return and
 * cancel pages PayPal sends the buyer to, and the webhook PayPal calls about sales. For a one-time
 * payment, ConfirmOrder checks the PayPal payment against the current cart and saves a
 * PayPalPlusInfo in the session under "PayPalPlus.PaymentInfo". ConfirmOrderPOST then reads it
 * back, executes the payment and places the nop order. That POST step runs either from the confirm
 * page or straight away when that page is turned off. ConfirmRecurringPayment does the same for
 * billing agreements, and WebhookEventsHandler later marks orders paid or records denied and
 * recurring sales.
 */
using MelveVo.Plugin.Payments.PayPalPlus.Models;
using MelveVo.Plugin.Payments.PayPalPlus.Services;
using Microsoft.AspNetCore.Http;
using Microsoft.AspNetCore.Mvc;
using Newtonsoft.Json;
using Nop.Core;
using Nop.Core.Domain.Common;
using Nop.Core.Domain.Customers;
using Nop.Core.Domain.Orders;
using Nop.Core.Domain.Payments;
using Nop.Core.Http.Extensions;
using Nop.Services.Common;
using Nop.Services.Customers;
using Nop.Services.Discounts;
using Nop.Services.Localization;
using Nop.Services.Logging;
using Nop.Services.Orders;
using Nop.Services.Payments;
using Nop.Web.Framework.Controllers;
using PayPal.Api;
using System;
using System.Collections.Generic;
using System.Collections.Specialized;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Text;
using Order = Nop.Core.Domain.Orders.Order;

namespace MelveVo.Plugin.Payments.PayPalPlus.Controllers
{
    /// <summary>
    /// Every action replies with a view, a redirect or a status code. Problems are shown to the
    /// buyer through the shared "PayPalError" view built by ErrorMessage.
    /// </summary>
    public class PayPalPlusPaymentController : BasePaymentController
    {
        #region Fields

        private readonly ICustomerService _customerService;
        private readonly IOrderService _orderService;
        private readonly IOrderProcessingService _orderProcessingService;
        private readonly IOrderTotalCalculationService _orderTotalCalculationService;

        private readonly ILocalizationService _localizationService;
        private readonly IPayPalPlusService _paypalService;
        private readonly IGenericAttributeService _genericAttributeService;
        private readonly IShoppingCartService _shoppingCartService;
        private readonly IWorkContext _workContext;
        private readonly IStoreContext _storeContext;
        private readonly ILogger _logger;
        private readonly IHttpContextAccessor _httpContextAccessor;
        private readonly PayPalPlusPaymentSettings _payPalPlusPaymentSettings;
        private readonly OrderSettings _orderSettings;
        private readonly CommonSettings _commonSettings;
        /// <summary>
        /// Taken from the plugin setting showDebugInfo once, in the constructor. It decides whether
        /// DebugLog writes anything for the life of this controller.
        /// </summary>
        private bool _debug;
        /// <summary>
        /// A separate debug log, built with the same flag. DebugLog only writes to it when _debug
        /// is true.
        /// </summary>
        private readonly ZENDATRALogger _zendatraLogger;

        #endregion

        #region Ctor

        public PayPalPlusPaymentController(ICustomerService customerService,
            IOrderService orderService,
            IOrderProcessingService orderProcessingService,
            IOrderTotalCalculationService orderTotalCalculationService,
            ILocalizationService localizationService,
            IPayPalPlusService paypalService,
            IGenericAttributeService genericAttributeService,
            IShoppingCartService shoppingCartService,
            IWorkContext workContext,
            IStoreContext storeContext,
            ILogger logger,
            IHttpContextAccessor httpContextAccessor,
            PayPalPlusPaymentSettings payPalPlusPaymentSettings,
            OrderSettings orderSettings,
            CommonSettings commonSettings)
        {
            _customerService = customerService;
            _orderService = orderService;
            _orderProcessingService = orderProcessingService;
            _orderTotalCalculationService = orderTotalCalculationService;
            _localizationService = localizationService;
            _paypalService = paypalService;
            _genericAttributeService = genericAttributeService;
            _shoppingCartService = shoppingCartService;
            _workContext = workContext;
            _storeContext = storeContext;
            _logger = logger;
            _httpContextAccessor = httpContextAccessor;
            _payPalPlusPaymentSettings = payPalPlusPaymentSettings;
            _orderSettings = orderSettings;
            _commonSettings = commonSettings;
            // The flag is read here, before the debug logger below is created, so that the logger
            // gets the same value.
            _debug = payPalPlusPaymentSettings.showDebugInfo;
            _zendatraLogger = new ZENDATRALogger(_debug);
        }

        #endregion

        #region Private Methods

        /// <summary>
        /// Writes only when debug output is on. Each caller still sends warnings and errors to the
        /// nop ILogger on its own, so turning debug off loses nothing from the main log.
        /// </summary>
        private void DebugLog(string message)
        {
            if (_debug && _zendatraLogger != null)
                _zendatraLogger.LogMessage(message);
        }

        /// <summary>
        /// Builds a full view path from a short name. For example, "PayPalError" becomes
        /// PluginLog.ViewPath followed by "PayPalError.cshtml".
        /// </summary>
        protected string GetViewName(string viewname)
        {
            return $"{PluginLog.ViewPath}{viewname}.cshtml";
        }

        /// <summary>
        /// Returns only the cart total and throws away the discount, gift card and reward point
        /// outputs. Every caller treats a null total as an error and stops checkout.
        /// </summary>
        private void GetCartTotal(IList<ShoppingCartItem> cart, out decimal? orderTotal)
        {
            decimal orderDiscountAmount;
            List<AppliedGiftCard> appliedGiftCards;
            List<DiscountForCaching> requiredDiscounts;
            int redeemedRewardPoints;
            decimal redeemedRewardPointsAmount;
            // The total service can return null instead of a number. That null is passed on
            // unchanged through the out parameter.
            orderTotal = _orderTotalCalculationService.GetShoppingCartTotal(cart,
                out orderDiscountAmount, out requiredDiscounts,
                out appliedGiftCards, out redeemedRewardPoints,
                out redeemedRewardPointsAmount);
        }

        /// <summary>
        /// Fills only the terms-of-service flags from the order and common settings. Callers add
        /// warnings to the model afterwards when a payment fails.
        /// </summary>
        private PayPalConfirmModel PreparePayPalConfirmModel(IList<ShoppingCartItem> cart)
        {
            PayPalConfirmModel model = new PayPalConfirmModel()
            {
                TermsOfServiceOnOrderConfirmPage = _orderSettings.TermsOfServiceOnOrderConfirmPage,
                TermsOfServicePopup = _commonSettings.PopupForTermsOfServiceLinks
            };

            return model;
        }

        #endregion

        #region Methods

        #region On-Site methods

        /// <summary>
        /// Shows the shared error view with the warnings already collected in the model.
        /// </summary>
        public IActionResult ErrorMessage(ErrorMessageModel model)
        {
            return View(GetViewName("PayPalError"), model);
        }

        /// <summary>
        /// Logs the message and any exception as a warning. The buyer sees only errorMessage; the
        /// exception text goes to the debug log alone.
        /// </summary>
        public IActionResult ErrorMessage(string errorMessage, Exception exc = null)
        {
            _logger.Warning(errorMessage, exc);

            StringBuilder message = new StringBuilder();
            message.AppendLine(errorMessage);
            if (exc != null)
                message.AppendLine(string.Format("Error: {0}", exc.Message));

            DebugLog(message.ToString());

            ErrorMessageModel model = new ErrorMessageModel();
            model.Warnings.Add(errorMessage);

            return ErrorMessage(model);
        }

        /// <summary>
        /// PayPal posts webhook events here. Every path ends in 200 OK, except an exception thrown
        /// during signature validation, which returns 500.
        /// </summary>
        [HttpPost]
        public IActionResult WebhookEventsHandler()
        {
            DebugLog("PayPalPlus webhook called.");
            try
            {
                string events = string.Empty;
                // Reads the whole raw body as UTF-8 text. The same text is later used both for
                // signature validation and for parsing the event, so both see identical bytes.
                using (var bodyReader = new StreamReader(Request.Body, Encoding.UTF8))
                {
                    events = bodyReader.ReadToEnd();
                }

                var apiContext = PaypalHelper.GetApiContext(_payPalPlusPaymentSettings);
                var webhookId = _payPalPlusPaymentSettings.WebhookId;

                var headers = new NameValueCollection();
                // The PayPal SDK validates using the transmission headers, so all incoming request
                // headers are copied into the NameValueCollection form that it accepts.
                Request.Headers.ToList().ForEach(header => headers.Add(header.Key, header.Value));

                try
                {
                    // Checks the event against the configured WebhookId. An event that fails this
                    // check is logged and answered with 200 without touching any order.
                    if (!WebhookEvent.ValidateReceivedEvent(apiContext, headers, events, webhookId))
                    {
                        _logger.Error("PayPalPlus webhook event could not be validated.");
                        DebugLog("PayPalPlus webhook event could not be validated.");
                        return Ok();
                    }
                }
                catch (Exception exc)
                {
                    DebugLog(string.Format("PayPalPlus webhook validation error: {0}; {1}; {2}", exc.Message, exc.InnerException?.Message, exc.StackTrace));
                    return StatusCode(StatusCodes.Status500InternalServerError);
                }

                var webhookEvent = JsonFormatter.ConvertFromJson<WebhookEvent>(events);
                // Only events whose resource is a sale go on. Other resource types are answered
                // with 200 and ignored.
                if (!webhookEvent.resource_type.ToLowerInvariant().Equals("sale"))
                    return Ok();

                var sale = JsonFormatter.ConvertFromJson<Sale>(webhookEvent.resource.ToString());
                DebugLog($"Event resource {sale}");

                // A sale without a billing agreement is handled as a one-time payment. Its
                // invoice_number is read as the GUID of the nop order.
                if (string.IsNullOrEmpty(sale.billing_agreement_id))
                {
                    DebugLog($"Invoice number: {sale.invoice_number}");

                    var order = _orderService.GetOrderByGuid(new Guid(sale.invoice_number));
                    if (order == null)
                    {
                        _logger.Error($"Order for invoice number {sale.invoice_number} was not found.");
                        return Ok();
                    }

                    DebugLog($"Amount: {sale.amount}; ResourceState: {sale.state}");

                    // The total is parsed with the invariant culture, so "19.99" gives 19.99
                    // whatever the server locale is. If amount is missing or can't be parsed, the
                    // total stays 0, which will not match a non-zero order total.
                    var orderTotal = decimal.Zero;
                    if (sale.amount != null)
                        decimal.TryParse(sale.amount.total, NumberStyles.Any, CultureInfo.InvariantCulture, out orderTotal);

                    if (sale.state.ToLowerInvariant().Equals("completed"))
                    {
                        DebugLog($"Paid amount: {orderTotal}; orderTotal: {order.OrderTotal}");

                        // Both sides are rounded to two places before comparing, with Math.Round's
                        // default to-even rule. For example, 19.994 and 19.99 both become 19.99
                        // and count as equal; 10.005 becomes 10.00.
                        var paidAmount = Math.Round(orderTotal, 2);
                        if (paidAmount.Equals(Math.Round(order.OrderTotal, 2)))
                        {
                            // The order is changed only when order processing allows it to be
                            // marked paid. Otherwise a completed sale leaves the order as it is.
                            if (_orderProcessingService.CanMarkOrderAsPaid(order))
                            {
                                // The sale id and state are stored and saved before
                                // MarkOrderAsPaid runs, so the paid order carries PayPal's
                                // transaction id.
                                order.CaptureTransactionId = sale.id;
                                order.CaptureTransactionResult = sale.state;
                                _orderService.UpdateOrder(order);
                                _orderProcessingService.MarkOrderAsPaid(order);
                            }
                        }
                        else
                        {
                            // When the amounts differ, the order is not marked paid. The
                            // difference is logged and kept as a hidden order note for staff.
                            var message = string.Format("Order total is different. Paid amount: {0}; OrderTotal: {1}; OrderID: {2}", orderTotal, order.OrderTotal, order.Id);
                            _logger.Error(message);
                            order.OrderNotes.Add(new OrderNote { Note = message, DisplayToCustomer = false, CreatedOnUtc = DateTime.UtcNow });
                            _orderService.UpdateOrder(order);
                        }
                    }

                    // A denied sale only adds a hidden note with any fraud-filter name and
                    // description. The order's payment status is left as it is.
                    if (sale.state.ToLowerInvariant().Equals("denied"))
                    {
                        var errorMsg = string.Format("PayPalPlus payment was denied. {0}",
                            sale.fmf_details != null ? string.Format("{0} - {1}", sale.fmf_details.name, sale.fmf_details.description) : string.Empty);
                        order.OrderNotes.Add(new OrderNote { Note = errorMsg, DisplayToCustomer = false, CreatedOnUtc = DateTime.UtcNow });
                        _orderService.UpdateOrder(order);
                        _logger.Error($"PayPal notification error: {errorMsg}");
                    }

                    return Ok();
                }

                // A sale that belongs to a billing agreement is a recurring payment. The agreement
                // is fetched from PayPal, and its description is read as the GUID of the first
                // order.
                DebugLog($"billing_agreement_id found: {sale.billing_agreement_id}");
                var billingAgreement = Agreement.Get(apiContext, sale.billing_agreement_id);
                var initialOrder = _orderService.GetOrderByGuid(new Guid(billingAgreement.description));
                if (initialOrder == null)
                    return Ok();

                // Only the first recurring payment found for that first order is used. With no
                // order or no recurring payment, the event is answered with 200 and dropped.
                var recurringPayment = _orderService.SearchRecurringPayments(initialOrderId: initialOrder.Id).FirstOrDefault();
                if (recurringPayment == null)
                    return Ok();

                if (sale.state.ToLowerInvariant().Equals("completed"))
                {
                    // An empty history means this sale pays for the first order itself. That order
                    // is set to Paid directly and becomes the first history entry, instead of a
                    // new order being created.
                    if (recurringPayment.RecurringPaymentHistory.Count == 0)
                    {
                        initialOrder.PaymentStatus = PaymentStatus.Paid;
                        initialOrder.CaptureTransactionId = sale.id;
                        _orderService.UpdateOrder(initialOrder);

                        recurringPayment.RecurringPaymentHistory.Add(new RecurringPaymentHistory
                        {
                            RecurringPaymentId = recurringPayment.Id,
                            OrderId = initialOrder.Id,
                            CreatedOnUtc = DateTime.UtcNow
                        });
                        _orderService.UpdateRecurringPayment(recurringPayment);
                        return Ok();
                    }

                    // Collects every order already made by this recurring payment. If any of them
                    // already has this sale id as its capture id, the event is treated as a repeat
                    // and no further order is made.
                    var orderIds = recurringPayment.RecurringPaymentHistory.Select(order => order.OrderId).ToArray();
                    if (!_orderService.GetOrdersByIds(orderIds)
                        .Any(order => !string.IsNullOrEmpty(order.CaptureTransactionId) && order.CaptureTransactionId.Equals(sale.id, StringComparison.InvariantCultureIgnoreCase)))
                    {
                        // A payment result marked as already paid, with the sale id and any
                        // AVS/CVV codes, is handed to nop. nop then creates the next order in the
                        // recurring cycle.
                        var processPaymentResult = new ProcessPaymentResult
                        {
                            NewPaymentStatus = PaymentStatus.Paid,
                            CaptureTransactionId = sale.id,
                            AvsResult = sale.processor_response?.avs_code ?? string.Empty,
                            Cvv2Result = sale.processor_response?.cvv_code ?? string.Empty
                        };
                        _orderProcessingService.ProcessNextRecurringPayment(recurringPayment, processPaymentResult);
                    }
                    return Ok();
                }

                if (sale.state.ToLowerInvariant().Equals("denied"))
                {
                    // A denied recurring sale is reported to nop as a failed recurring payment,
                    // with the event summary as the error text.
                    ProcessPaymentResult processPaymentResult = new ProcessPaymentResult
                    {
                        Errors = new[] { webhookEvent.summary },
                        RecurringPaymentFailed = true
                    };
                    _orderProcessingService.ProcessNextRecurringPayment(recurringPayment, processPaymentResult);
                    return Ok();
                }

                // Sale states other than completed and denied are only logged, and the request
                // ends with the 200 below.
                _logger.Error(string.Format("Additional actions should be implemented for {0} payment state. Order ID: {1}", sale.state, initialOrder.Id));
            }
            catch (PayPal.PayPalException exc)
            {
                // For connection errors, PayPal's response body is parsed as an Error so that its
                // message and each field issue are logged. When it can't be parsed, the inner or
                // outer exception message is logged instead.
                if (exc is PayPal.ConnectionException)
                {
                    var errorResponse = JsonFormatter.ConvertFromJson<Error>((exc as PayPal.ConnectionException).Response);
                    if (errorResponse != null)
                    {
                        _logger.Error($"{errorResponse.message} - {errorResponse.name}");
                        errorResponse.details?.ForEach(d => _logger.Error($"{d.@field} - {d.issue}"));
                        return Ok();
                    }
                }
                _logger.Error(exc.InnerException?.Message ?? exc.Message);
            }

            return Ok();
        }

        #endregion

        #region Redirection payment page

        /// <summary>
        /// The return page PayPal sends the buyer to after approving a payment. It checks the
        /// payment against the cart and saves the identifiers needed later by ConfirmOrderPOST.
        /// </summary>
        public IActionResult ConfirmOrder(string paymentID, string token, string payerID)
        {
            DebugLog($"PayPalPlus:ConfirmOrder({paymentID}, {token}, {payerID})");

            if (string.IsNullOrWhiteSpace(paymentID))
                return ErrorMessage(_localizationService.GetResource("PayPalPlus.NullPaymentID"), null);

            if (string.IsNullOrWhiteSpace(payerID))
                return ErrorMessage(_localizationService.GetResource("PayPalPlus.NullPayerID"), null);

            // Only items in this customer's shopping cart for the current store count, not
            // wishlist items. An empty cart sends the buyer back to the cart page.
            var cart = _workContext.CurrentCustomer.ShoppingCartItems
                .Where(sci => sci.ShoppingCartType == ShoppingCartType.ShoppingCart)
                .LimitPerStore(_storeContext.CurrentStore.Id)
                .ToList();
            if (!cart.Any())
                return RedirectToRoute("ShoppingCart");

            // Looks up the payment at PayPal. Its OrderTotal, OrderSubTotal and OrderGuid are the
            // values compared and stored below.
            var payerInfo = _paypalService.GetPayment(_storeContext.CurrentStore.Id, paymentID);
            if (!payerInfo.Success)
            {
                var errorModel = new ErrorMessageModel();
                errorModel.Warnings.Add(_localizationService.GetResource("PayPalPlus.GetPaymentError"));
                errorModel.Warnings.Add(string.Format("PaymentID={0}, PayerID={1}, Token={2}", paymentID, payerID, token));

                var message = new StringBuilder();
                message.AppendLine(_localizationService.GetResource("PayPalPlus.GetPaymentError"));
                message.AppendLine(string.Format("PaymentID={0}, PayerID={1}, Token={2}", paymentID, payerID, token));
                foreach (var error in payerInfo.Errors)
                {
                    message.AppendLine(string.Format("Error: {0}", error));
                    errorModel.Warnings.Add(string.Format("{0}", error));
                }
                _logger.Warning(message.ToString());
                DebugLog(message.ToString());

                return ErrorMessage(errorModel);
            }

            // Records this plugin as the customer's chosen payment method for the current store,
            // ahead of order placement.
            _genericAttributeService.SaveAttribute(_workContext.CurrentCustomer, NopCustomerDefaults.SelectedPaymentMethodAttribute, PluginLog.SystemName, _storeContext.CurrentStore.Id);

            decimal? orderTotal;
            GetCartTotal(cart, out orderTotal);
            if (!orderTotal.HasValue)
                return ErrorMessage(string.Format(_localizationService.GetResource("PayPalPlus.PaymentMethodSeemsInvalid")), null);

            // An exact decimal compare with no rounding: 19.99 against 19.990 is equal, but 19.99
            // against 19.98 stops checkout. If the cart changed after the buyer approved, the
            // OrderTotalChanged message is shown with both amounts.
            if (payerInfo.OrderTotal != orderTotal.Value)
                return ErrorMessage(string.Format(_localizationService.GetResource("PayPalPlus.OrderTotalChanged"), payerInfo.OrderTotal, orderTotal.Value), null);

            var payPalInfo = new PayPalPlusInfo();
            payPalInfo.PaymentMethodSystemName = PluginLog.SystemName;
            payPalInfo.PaymentID = paymentID;
            payPalInfo.PayerID = payerID;
            payPalInfo.Token = token;

            payPalInfo.OrderGuid = payerInfo.OrderGuid;
            payPalInfo.OrderTotal = payerInfo.OrderTotal;
            payPalInfo.OrderSubTotal = payerInfo.OrderSubTotal;

            // ConfirmOrderPOST reads this session entry, possibly in a later request. That method
            // fails with the PayPalError message if the entry is missing.
            _httpContextAccessor.HttpContext.Session.Set("PayPalPlus.PaymentInfo", payPalInfo);

            // With the confirm page on, the buyer must post it to finish. With it off, the order
            // is placed right away in this same request.
            if (_payPalPlusPaymentSettings.ShowConfirmPage)
            {
                PayPalConfirmModel model = PreparePayPalConfirmModel(cart);
                return View(GetViewName("PaymentInfo"), model);
            }

            return ConfirmOrderPOST();
        }

        /// <summary>
        /// Bound to POST requests for the ConfirmOrder action name. It is also called directly by
        /// ConfirmOrder when there is no confirm page.
        /// </summary>
        [HttpPost, ActionName("ConfirmOrder")]
        public IActionResult ConfirmOrderPOST()
        {
            DebugLog("PayPalPlus:ConfirmOrderPOST");

            var cart = _workContext.CurrentCustomer.ShoppingCartItems
                .Where(sci => sci.ShoppingCartType == ShoppingCartType.ShoppingCart)
                .LimitPerStore(_storeContext.CurrentStore.Id)
                .ToList();
            if (!cart.Any())
                return RedirectToRoute("ShoppingCart");

            decimal? orderTotal;
            GetCartTotal(cart, out orderTotal);
            if (!orderTotal.HasValue)
                return ErrorMessage(string.Format(_localizationService.GetResource("PayPalPlus.PaymentMethodSeemsInvalid")), null);

            // Guests are sent to sign in when the store doesn't allow anonymous checkout. This is
            // checked before any PayPal call.
            if (!_orderSettings.AnonymousCheckoutAllowed && _workContext.CurrentCustomer.IsGuest())
                return Challenge();

            PayPalConfirmModel model = PreparePayPalConfirmModel(cart);
            try
            {
                // Reads what ConfirmOrder saved. IDs that are missing or blank stop checkout with
                // the matching error message.
                PayPalPlusInfo payPalInfo = _httpContextAccessor.HttpContext.Session.Get<PayPalPlusInfo>("PayPalPlus.PaymentInfo");

                if (payPalInfo == null)
                    return ErrorMessage(_localizationService.GetResource("PayPalPlus.PayPalError"), null);

                if (string.IsNullOrWhiteSpace(payPalInfo.PaymentID))
                    return ErrorMessage(_localizationService.GetResource("PayPalPlus.NullPaymentID"), null);

                if (string.IsNullOrWhiteSpace(payPalInfo.PayerID))
                    return ErrorMessage(_localizationService.GetResource("PayPalPlus.NullPayerID"), null);

                // Checked again because the cart can change between the confirm page and this
                // post. It uses the same exact compare as ConfirmOrder.
                if (payPalInfo.OrderTotal != orderTotal.Value)
                    return ErrorMessage(string.Format(_localizationService.GetResource("PayPalPlus.OrderTotalChanged"), payPalInfo.OrderTotal, orderTotal.Value), null);

                // PaymentID is sent as TransactionId. The payment is executed at PayPal before any
                // nop order exists.
                PayPalPaymentRequest ppRequest = new PayPalPaymentRequest
                {
                    StoreId = _storeContext.CurrentStore.Id,
                    CustomerId = _workContext.CurrentCustomer.Id,
                    TransactionId = payPalInfo.PaymentID,
                    PayerId = payPalInfo.PayerID,
                    PaymentToken = payPalInfo.Token,
                    OrderGuid = payPalInfo.OrderGuid
                };

                PayPalPaymentResult ppResult = _paypalService.ExecutePayment(ppRequest);

                // A failed execution shows the confirm page again with PayPal's errors as
                // warnings. No order is placed.
                if (!ppResult.Success)
                {
                    StringBuilder message = new StringBuilder();
                    message.AppendLine(_localizationService.GetResource("Checkout.PaymentError"));
                    message.AppendLine(string.Format("PaymentID is {0}, PayerID is {1}", payPalInfo.PaymentID, payPalInfo.PayerID));
                    foreach (var error in ppResult.Errors)
                    {
                        message.AppendLine(string.Format("Error: {0}", error));
                        model.Warnings.Add(error);
                    }
                    DebugLog(message.ToString());
                    _logger.Error(message.ToString());
                    return View(GetViewName("PaymentInfo"), model);
                }

                _genericAttributeService.SaveAttribute(_workContext.CurrentCustomer, NopCustomerDefaults.SelectedPaymentMethodAttribute, PluginLog.SystemName, _storeContext.CurrentStore.Id);

                var processPaymentRequest = new ProcessPaymentRequest
                {
                    StoreId = _storeContext.CurrentStore.Id,
                    CustomerId = _workContext.CurrentCustomer.Id,
                    PaymentMethodSystemName = PluginLog.SystemName,
                    OrderGuid = ppResult.OrderGuid
                };

                // The execution result is stored in the session under the helper key before
                // PlaceOrder runs. Anything that reads that key while the order is being placed
                // therefore sees this payment.
                _httpContextAccessor.HttpContext.Session.Set(PaypalHelper.PayPalPaymentResultKey, ppResult);

                var billing = _workContext.CurrentCustomer.BillingAddress;
                // Only an existing address whose email is not valid is changed. It is filled with
                // the payer email from PayPal, and a valid email is kept as it is.
                if (billing != null && !CommonHelper.IsValidEmail(billing.Email))
                {
                    billing.Email = ppResult.Email;
                    _customerService.UpdateCustomer(_workContext.CurrentCustomer);
                }

                var shipping = _workContext.CurrentCustomer.ShippingAddress;
                if (shipping != null && !CommonHelper.IsValidEmail(shipping.Email))
                {
                    shipping.Email = ppResult.Email;
                    _customerService.UpdateCustomer(_workContext.CurrentCustomer);
                }

                // Places the nop order using the OrderGuid that came back from the execution, with
                // this plugin as the payment method.
                var placeOrderResult = _orderProcessingService.PlaceOrder(processPaymentRequest);
                if (placeOrderResult.Success)
                {
                    Order plOrder = placeOrderResult.PlacedOrder;
                    var orderNote = plOrder.OrderNotes;
                    // The note's "Transaction" part holds the PayerID, not a capture id.
                    orderNote.Add(new OrderNote { Note = string.Format("Order placed. Payment: {0}; Transaction: {1}", payPalInfo.PaymentID, payPalInfo.PayerID), DisplayToCustomer = false, CreatedOnUtc = DateTime.UtcNow });
                    _orderService.UpdateOrder(plOrder);

                    // A difference after rounding to two places does not undo the order. It is
                    // logged and kept as a hidden note, and the buyer still goes to the completed
                    // page.
                    var paidTotal = Math.Round(ppResult.OrderTotal, 2);
                    if (!paidTotal.Equals(Math.Round(plOrder.OrderTotal, 2)))
                    {
                        string warning = string.Format("Order placed. Payment: {0}; OrderTotal: {1}; OrderID: {2}",
                            ppResult.OrderTotal, plOrder.OrderTotal, plOrder.Id);
                        _logger.Error(warning);
                        orderNote.Add(new OrderNote { Note = warning, DisplayToCustomer = false, CreatedOnUtc = DateTime.UtcNow });
                        _orderService.UpdateOrder(plOrder);
                    }

                    return RedirectToRoute("CheckoutCompleted", new { orderId = placeOrderResult.PlacedOrder.Id });
                }

                // When PlaceOrder fails after PayPal has already executed the payment, nop's
                // errors are logged and shown to the buyer.
                ErrorMessageModel errorModel = new ErrorMessageModel();
                errorModel.Warnings.Add(_localizationService.GetResource("PayPalPlus.UnknownError"));

                var errorMessage = new StringBuilder();
                errorMessage.AppendLine(_localizationService.GetResource("PayPalPlus.UnknownError"));
                foreach (var error in placeOrderResult.Errors)
                {
                    errorMessage.AppendLine(string.Format("Error: {0}", error));
                    errorModel.Warnings.Add(string.Format("{0}", error));
                }
                _logger.Warning(errorMessage.ToString());
                DebugLog(errorMessage.ToString());

                return ErrorMessage(errorModel);
            }
            catch (Exception exc)
            {
                return ErrorMessage(_localizationService.GetResource("PayPalPlus.UnknownError"), exc);
            }
        }

        /// <summary>
        /// The cancel page from PayPal. It only logs the token and goes back to the cart, with no
        /// order or session change.
        /// </summary>
        public IActionResult CancelOrder(string token)
        {
            DebugLog($"PaypalCancel;token={token}");
            return RedirectToRoute("ShoppingCart");
        }

        #endregion

        #region Recurring Payments

        /// <summary>
        /// The return page after the buyer approves a billing agreement. It runs only for a
        /// recurring cart, executes the agreement and places the first order.
        /// </summary>
        public IActionResult ConfirmRecurringPayment(string guid, string token)
        {
            DebugLog($"PayPalPlus:ConfirmRecurringPayment({guid}, {token})");

            //get customer cart
            var cart = _workContext.CurrentCustomer.ShoppingCartItems
                .Where(sci => sci.ShoppingCartType == Nop.Core.Domain.Orders.ShoppingCartType.ShoppingCart)
                .LimitPerStore(_storeContext.CurrentStore.Id)
                .ToList();
            if (!cart.Any())
                return RedirectToRoute("ShoppingCart");

            // Carts that are not recurring go back to the cart page, so only recurring carts reach
            // the billing agreement call.
            if (!_shoppingCartService.ShoppingCartIsRecurring(cart))
                return RedirectToRoute("ShoppingCart");

            Guid orderGuid;
            // A guid that can't be parsed leaves orderGuid as Guid.Empty, and that value is still
            // sent in the request.
            Guid.TryParse(guid, out orderGuid);

            PayPalPaymentRequest ppRequest = new PayPalPaymentRequest
            {
                StoreId = _storeContext.CurrentStore.Id,
                CustomerId = _workContext.CurrentCustomer.Id,
                OrderGuid = orderGuid,
                Token = token
            };

            // Executes the agreement named by the token. On failure the token and PayPal's errors
            // are shown, and no order is placed.
            PayPalPaymentResult ppResult = _paypalService.ExecuteBillingAgreement(ppRequest);

            ErrorMessageModel model = new ErrorMessageModel();

            if (!ppResult.Success)
            {
                model.Warnings.Add(_localizationService.GetResource("Checkout.PaymentError"));
                model.Warnings.Add(string.Format("Token: {0}", token));

                var message = new StringBuilder();
                message.AppendLine(_localizationService.GetResource("Checkout.PaymentError"));
                message.AppendLine(string.Format("Token: {0}", token));
                foreach (var error in ppResult.Errors)
                {
                    message.AppendLine(string.Format("Error: {0}", error));
                    model.Warnings.Add(error);
                }
                _logger.Warning(message.ToString());
                DebugLog(message.ToString());
                return ErrorMessage(model);
            }

            _genericAttributeService.SaveAttribute(_workContext.CurrentCustomer, NopCustomerDefaults.SelectedPaymentMethodAttribute, PluginLog.SystemName, _storeContext.CurrentStore.Id);

            var processPaymentRequest = new ProcessPaymentRequest
            {
                StoreId = _storeContext.CurrentStore.Id,
                CustomerId = _workContext.CurrentCustomer.Id,
                PaymentMethodSystemName = PluginLog.SystemName,
                OrderGuid = ppResult.OrderGuid
            };

            // As in ConfirmOrderPOST, the result is put in the session under the helper key before
            // the order is placed.
            _httpContextAccessor.HttpContext.Session.Set(PaypalHelper.PayPalPaymentResultKey, ppResult);

            var placeOrderResult = _orderProcessingService.PlaceOrder(processPaymentRequest);
            if (placeOrderResult.Success)
            {
                Order order = placeOrderResult.PlacedOrder;

                var orderNote = order.OrderNotes;
                orderNote.Add(new OrderNote
                {
                    Note = string.Format("Recurring payment agreement token: {0}", token),
                    DisplayToCustomer = false,
                    CreatedOnUtc = DateTime.UtcNow
                });
                _orderService.UpdateOrder(order);

                // The same two-place rounded compare as ConfirmOrderPOST. A difference only adds a
                // log entry and a hidden note.
                var paidTotal = Math.Round(ppResult.OrderTotal, 2);
                if (!paidTotal.Equals(Math.Round(order.OrderTotal, 2)))
                {
                    string warning = string.Format("Order placed. Payment: {0}; OrderTotal: {1}; OrderID: {2}",
                        ppResult.OrderTotal, order.OrderTotal, order.Id);
                    _logger.Error(warning);
                    orderNote.Add(new OrderNote
                    {
                        Note = warning,
                        DisplayToCustomer = false,
                        CreatedOnUtc = DateTime.UtcNow
                    });
                    _orderService.UpdateOrder(order);
                }

                return RedirectToRoute("CheckoutCompleted", new { orderId = placeOrderResult.PlacedOrder.Id });
            }

            // A fresh model, so the PlaceOrder errors are not mixed with anything from the earlier
            // payment check.
            model = new ErrorMessageModel();
            model.Warnings.Add(_localizationService.GetResource("PayPalPlus.UnknownError"));

            var errorMessage = new StringBuilder();
            errorMessage.AppendLine(_localizationService.GetResource("PayPalPlus.UnknownError"));
            foreach (var error in placeOrderResult.Errors)
            {
                errorMessage.AppendLine(string.Format("Error: {0}", error));
                model.Warnings.Add(string.Format("{0}", error));
            }
            _logger.Warning(errorMessage.ToString());
            DebugLog(errorMessage.ToString());

            return ErrorMessage(model);
        }

        /// <summary>
        /// The cancel page for a billing agreement. It only logs the token and returns to the cart.
        /// </summary>
        public IActionResult CancelRecurringPayment(string token)
        {
            DebugLog($"PayPalPlus:CancelRecurringPayment;token={token}");
            return RedirectToRoute("ShoppingCart");
        }

        #endregion

        #endregion
    }
}
