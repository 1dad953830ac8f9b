/*
 * Renders the PayPal Plus payment step of checkout. It loads the current customer's cart for the
 * current store and computes its total. It returns empty content unless that total is positive and
 * a usable address exists. It then builds a payment request with a fresh order GUID, asks the
 * PayPal service to create either a recurring or a one-off payment, and copies the approval URL,
 * payment id and transaction id into a view model. Service errors, exceptions and a missing
 * approval URL become warnings on the model instead of failing the render. The configured API mode
 * picks the country code, whether the working language is sent, whether payer details are
 * prefilled, and which of two views is returned.
 */
using System;
using System.Linq;
using Microsoft.AspNetCore.Mvc;
using Nop.Core;
using Nop.Services.Localization;
using Nop.Services.Orders;
using Nop.Web.Framework.Components;
using MelveVo.Plugin.Payments.PayPalPlus.Models;
using MelveVo.Plugin.Payments.PayPalPlus.Services;
using Nop.Services.Common;
using System.Collections.Generic;
using Nop.Core.Domain.Common;
using Nop.Core.Domain.Orders;
using Nop.Core.Domain.Shipping;
using MelveVo.Plugin.Payments.PayPalPlus.Extensions;

namespace MelveVo.Plugin.Payments.PayPalPlus.Components
{
    [ViewComponent(Name = "PaymentPayPalPlus")]
    public class PaymentPayPalPlusViewComponent : NopViewComponent
    {
        #region Fields

        private readonly IPayPalPlusService _paypalService;
        private readonly IAddressService _addressService;
        private readonly ILocalizationService _localizationService;
        private readonly IOrderTotalCalculationService _orderTotalCalculationService;
        private readonly IShoppingCartService _shoppingCartService;
        private readonly IWorkContext _workContext;
        private readonly IStoreContext _storeContext;
        private readonly ShippingSettings _shippingSettings;
        private readonly AddressSettings _addressSettings;
        private readonly PayPalPlusPaymentSettings _paypalPaymentSettings;
        #endregion

        #region Ctor

        public PaymentPayPalPlusViewComponent(IPayPalPlusService paypalService,
            IAddressService addressService,
            ILocalizationService localizationService,
            IOrderTotalCalculationService orderTotalCalculationService,
            IShoppingCartService shoppingCartService,
            IWorkContext workContext,
            IStoreContext storeContext,
            ShippingSettings shippingSettings,
            AddressSettings addressSettings,
            PayPalPlusPaymentSettings paypalPaymentSettings)
        {
            this._paypalService = paypalService;
            this._addressService = addressService;
            this._localizationService = localizationService;
            this._orderTotalCalculationService = orderTotalCalculationService;
            this._shoppingCartService = shoppingCartService;
            this._workContext = workContext;
            this._storeContext = storeContext;
            this._shippingSettings = shippingSettings;
            this._addressSettings = addressSettings;
            this._paypalPaymentSettings = paypalPaymentSettings;
        }

        #endregion

        /// <summary>
        /// Builds a full view path by putting PluginLog.ViewPath in front and .cshtml at the end;
        /// for example, "PayPalPlusRemoteBrazil" becomes that prefix plus
        /// "PayPalPlusRemoteBrazil.cshtml".
        /// </summary>
        protected string GetViewName(string viewname)
        {
            return $"{PluginLog.ViewPath}{viewname}.cshtml";
        }

        /// <summary>
        /// Wraps the order total calculation and discards all its other out values, so only the
        /// nullable total comes back; a null total later makes Invoke render empty content.
        /// </summary>
        private void GetCartTotal(IList<Nop.Core.Domain.Orders.ShoppingCartItem> cart, out decimal? cartTotal)
        {
            cartTotal = _orderTotalCalculationService.GetShoppingCartTotal(cart, out var _, out var _, out var _, out var _, out var _, null, true);
        }

        public IViewComponentResult Invoke()
        {
            // Only ordinary shopping-cart items count, not other cart types, and LimitPerStore
            // keeps the ones for the current store.
            var cart = _workContext.CurrentCustomer.ShoppingCartItems
                .Where(sci => sci.ShoppingCartType == ShoppingCartType.ShoppingCart)
                .LimitPerStore(_storeContext.CurrentStore.Id)
                .ToList();
            decimal? cartTotal;
            // An empty cart throws instead of returning empty content, so the component must only
            // be invoked once the customer has items in the current store.
            if (cart.Any())
            {
                GetCartTotal(cart, out cartTotal);
            }
            else
                throw new NopException("No customer loaded");

            // A null or zero total means there is nothing to pay, so nothing is rendered.
            if (!cartTotal.HasValue || cartTotal.Value == decimal.Zero)
                return Content("");

            // The billing address wins and the shipping address is the fallback. The country and
            // postal code checks below follow the store's address settings, so rendering only goes
            // ahead when the fields those settings require are filled.
            var address = _workContext.CurrentCustomer.BillingAddress ?? _workContext.CurrentCustomer.ShippingAddress;
            if (address == null)
                return Content("");

            if (_addressSettings.CountryEnabled && !address.CountryId.HasValue)
                return Content("");

            if (_addressSettings.ZipPostalCodeEnabled && _addressSettings.ZipPostalCodeRequired && string.IsNullOrWhiteSpace(address.ZipPostalCode))
                return Content("");

            //create payment request
            var paymentRequest = new PayPalPaymentRequest();
            paymentRequest.StoreId = _storeContext.CurrentStore.Id;
            paymentRequest.CustomerId = _workContext.CurrentCustomer.Id;
            // A new GUID is made on every render, so each time the component is shown a separate
            // payment request is sent.
            paymentRequest.OrderGuid = Guid.NewGuid();
            paymentRequest.OrderTotal = cartTotal.Value;

            var language = _workContext.WorkingLanguage.LanguageCulture;
            // BR is the default for any API mode not listed below. For the three listed modes the
            // language is cleared, so the working language culture is only passed on for other
            // modes.
            var country = "BR";
            switch (_paypalPaymentSettings.APIMode)
            {
                case PayPalAPIMode.Germany:
                    country = "DE";
                    language = "";
                    break;
                case PayPalAPIMode.Mexico:
                    country = "MX";
                    language = "";
                    break;
                case PayPalAPIMode.Brazil:
                    country = "BR";
                    language = "";
                    break;
            }

            var model = new PaymentInfoModel
            {
                Language = language
            };
            model.Mode = _paypalPaymentSettings.UseSandbox ? "sandbox" : "live";
            model.Country = country;
            model.APIMode = _paypalPaymentSettings.APIMode;

            // Outside Germany mode, payer details are prefilled from the billing address only,
            // with no shipping fallback. Each value is escaped for embedding in JavaScript, and
            // the tax id is set empty.
            if (_paypalPaymentSettings.APIMode != PayPalAPIMode.Germany && this._workContext.CurrentCustomer != null)
            {
                var billingAddress = _workContext.CurrentCustomer.BillingAddress;
                if (billingAddress != null)
                {
                    model.PayerEmail = billingAddress.Email?.FixIllegalJavaScriptChars();
                    model.PayerFirstName = billingAddress.FirstName?.FixIllegalJavaScriptChars();
                    model.PayerLastName = billingAddress.LastName?.FixIllegalJavaScriptChars();
                    model.PayerPhone = billingAddress.PhoneNumber?.FixIllegalJavaScriptChars();
                    model.PayerTaxId = "";
                }
            }

            try
            {
                PayPalPaymentResult paymentResult;
                // A recurring cart needs its cycle length, period and total cycles. An error
                // message from GetRecurringCycleInfo is thrown and ends up as a warning through
                // the catch below.
                var cartIsRecurring = _shoppingCartService.ShoppingCartIsRecurring(cart);
                if (cartIsRecurring)
                {
                    string recurringPaymentErrorMsg = _shoppingCartService.GetRecurringCycleInfo(cart, out var cyclesLength, out var cyclePeriod, out var totalCycles);
                    if (!string.IsNullOrEmpty(recurringPaymentErrorMsg))
                        throw new NopException(recurringPaymentErrorMsg);

                    paymentRequest.RecurringCycleLength = cyclesLength;
                    paymentRequest.RecurringCyclePeriod = cyclePeriod;
                    paymentRequest.RecurringTotalCycles = totalCycles;

                    paymentResult = _paypalService.CreateRecurringPayment(paymentRequest);
                }
                else
                    paymentResult = _paypalService.CreatePayment(paymentRequest);

                // A null result leaves the model without an approval URL or ids, and the check
                // after the try turns that into a warning. The transaction id falls back to the
                // token when the service gives none.
                if (paymentResult != null)
                {
                    model.ApprovalUrl = paymentResult.ApprovalUrl;
                    model.PaymentId = paymentResult.PaymentId;
                    model.PayPalTransactionId = paymentResult.TransactionId ?? paymentResult.Token;

                    // Each service error is formatted into a localized warning; the approval URL
                    // and ids are still copied even when the call did not succeed.
                    if (!paymentResult.Success)
                    {
                        foreach (var error in paymentResult.Errors)
                            model.Warnings.Add(string.Format(_localizationService.GetResource("Address validation result - Exception"), error));
                    }
                }
            }
            catch (Exception exc)
            {
                // Any exception, including the recurring-cycle one, is shown as a warning instead
                // of breaking the checkout page.
                model.Warnings.Add(exc.Message);
            }

            // The generic missing-URL warning is added only when no more specific warning exists,
            // so the view shows a single reason.
            if (string.IsNullOrWhiteSpace(model.ApprovalUrl) && model.Warnings.Count == 0)
                model.Warnings.Add(string.Format(_localizationService.GetResource("PayPalPlus.NullApprovalUrl")));

            // Germany mode has its own view; Mexico, Brazil and every other mode share the Brazil
            // view.
            switch (_paypalPaymentSettings.APIMode)
            {
                case PayPalAPIMode.Germany:
                    return View(GetViewName("PayPalPlusRemotePayment"), model);
                default:
                    return View(GetViewName("PayPalPlusRemoteBrazil"), model);
            }
        }
    }
}
