// Stand-in for nopCommerce's order processing: placing an order through the selected payment method,
// marking it paid, next recurring payments, and the admin order actions (capture, refund, void,
// cancel recurring payment) that call the payment method as nopCommerce does.
using System;
using System.Collections.Generic;
using System.Linq;
using Nop.Core.Domain.Orders;
using Nop.Core.Domain.Payments;
using Nop.Services.Customers;
using Nop.Services.Orders;
using Nop.Services.Payments;

namespace Nop.Services
{
    public class OrderProcessingService : IOrderProcessingService
    {
        private readonly EntityServices _entities;
        private readonly OrderService _orderService;
        private readonly IOrderTotalCalculationService _orderTotals;
        private readonly IShoppingCartService _cartService;
        private readonly PaymentService _paymentService;

        public OrderProcessingService(EntityServices entities, OrderService orderService, IOrderTotalCalculationService orderTotals,
            IShoppingCartService cartService, PaymentService paymentService)
        {
            _entities = entities; _orderService = orderService; _orderTotals = orderTotals; _cartService = cartService; _paymentService = paymentService;
        }

        private static void Note(Order order, string note) =>
            order.OrderNotes.Add(new OrderNote { Note = note, DisplayToCustomer = false, CreatedOnUtc = DateTime.UtcNow });

        /// <summary>
        /// This stub only totals the cart, calls the payment method and stores the order and any
        /// recurring payment. nopCommerce's PlaceOrder also validates the cart, customer and
        /// addresses, applies discounts and gift cards, adjusts inventory and sends notifications,
        /// none of which happens here.
        /// </summary>
        public PlaceOrderResult PlaceOrder(ProcessPaymentRequest processPaymentRequest)
        {
            var result = new PlaceOrderResult();
            var customer = _entities.GetCustomerById(processPaymentRequest.CustomerId);
            var cart = customer?.ShoppingCartItems.Where(item => item.ShoppingCartType == ShoppingCartType.ShoppingCart)
                .LimitPerStore(processPaymentRequest.StoreId).ToList() ?? new List<ShoppingCartItem>();
            var paymentMethod = _paymentService.LoadActivePaymentMethod(processPaymentRequest.PaymentMethodSystemName);
            if (!cart.Any() || paymentMethod == null)
            {
                result.Errors.Add(cart.Any() ? "Payment method couldn't be loaded" : "Cart is empty");
                return result;
            }

            processPaymentRequest.OrderTotal = _orderTotals.GetShoppingCartTotal(cart, out _, out _, out _, out _, out _) ?? 0;
            if (processPaymentRequest.OrderGuid == Guid.Empty)
                processPaymentRequest.OrderGuid = Guid.NewGuid();
            var isRecurring = _cartService.ShoppingCartIsRecurring(cart);
            ProcessPaymentResult payment;
            if (isRecurring)
            {
                var error = _cartService.GetRecurringCycleInfo(cart, out var length, out var period, out var cycles);
                if (!string.IsNullOrEmpty(error))
                {
                    result.Errors.Add(error);
                    return result;
                }
                processPaymentRequest.RecurringCycleLength = length;
                processPaymentRequest.RecurringCyclePeriod = period;
                processPaymentRequest.RecurringTotalCycles = cycles;
                payment = paymentMethod.ProcessRecurringPayment(processPaymentRequest);
            }
            else
                payment = paymentMethod.ProcessPayment(processPaymentRequest);
            if (!payment.Success)
            {
                result.Errors = payment.Errors;
                return result;
            }

            var order = new Order
            {
                OrderGuid = processPaymentRequest.OrderGuid,
                StoreId = processPaymentRequest.StoreId,
                CustomerId = customer.Id,
                OrderTotal = processPaymentRequest.OrderTotal,
                PaymentMethodSystemName = processPaymentRequest.PaymentMethodSystemName,
                PaymentStatus = payment.NewPaymentStatus,
                PaidDateUtc = payment.NewPaymentStatus == PaymentStatus.Paid ? DateTime.UtcNow : (DateTime?)null,
                AuthorizationTransactionId = payment.AuthorizationTransactionId,
                AuthorizationTransactionCode = payment.AuthorizationTransactionCode,
                AuthorizationTransactionResult = payment.AuthorizationTransactionResult,
                CaptureTransactionId = payment.CaptureTransactionId,
                CaptureTransactionResult = payment.CaptureTransactionResult,
                SubscriptionTransactionId = payment.SubscriptionTransactionId
            };
            _orderService.InsertOrder(order);
            if (isRecurring)
                _orderService.InsertRecurringPayment(new RecurringPayment
                {
                    InitialOrder = order,
                    CycleLength = processPaymentRequest.RecurringCycleLength,
                    CyclePeriod = processPaymentRequest.RecurringCyclePeriod,
                    TotalCycles = processPaymentRequest.RecurringTotalCycles
                });
            foreach (var item in cart)
                customer.ShoppingCartItems.Remove(item);
            result.PlacedOrder = order;
            return result;
        }

        public bool CanMarkOrderAsPaid(Order order) =>
            order.PaymentStatus != PaymentStatus.Paid && order.PaymentStatus != PaymentStatus.Refunded && order.PaymentStatus != PaymentStatus.Voided;

        /// <summary>
        /// Unlike nopCommerce, this does not check CanMarkOrderAsPaid first, and it leaves the
        /// order status unchanged.
        /// </summary>
        public void MarkOrderAsPaid(Order order)
        {
            order.PaymentStatus = PaymentStatus.Paid;
            order.PaidDateUtc = DateTime.UtcNow;
            Note(order, "Order has been marked as paid");
        }

        /// <summary>
        /// A null paymentResult counts as a failure here. nopCommerce instead calls the payment
        /// method's ProcessRecurringPayment itself when no result is passed.
        /// </summary>
        public void ProcessNextRecurringPayment(RecurringPayment recurringPayment, ProcessPaymentResult paymentResult = null)
        {
            var initialOrder = recurringPayment.InitialOrder;
            if (paymentResult == null || paymentResult.RecurringPaymentFailed || !paymentResult.Success)
            {
                recurringPayment.LastPaymentFailed = true;
                Note(initialOrder, "Recurring payment failed. " + string.Join("; ", paymentResult?.Errors ?? new List<string>()));
                return;
            }
            var order = new Order
            {
                OrderGuid = Guid.NewGuid(),
                StoreId = initialOrder.StoreId,
                CustomerId = initialOrder.CustomerId,
                OrderTotal = initialOrder.OrderTotal,
                PaymentMethodSystemName = initialOrder.PaymentMethodSystemName,
                PaymentStatus = paymentResult.NewPaymentStatus,
                PaidDateUtc = paymentResult.NewPaymentStatus == PaymentStatus.Paid ? DateTime.UtcNow : (DateTime?)null,
                CaptureTransactionId = paymentResult.CaptureTransactionId,
                SubscriptionTransactionId = initialOrder.SubscriptionTransactionId
            };
            _orderService.InsertOrder(order);
            recurringPayment.LastPaymentFailed = false;
            recurringPayment.RecurringPaymentHistory.Add(new RecurringPaymentHistory { RecurringPaymentId = recurringPayment.Id, OrderId = order.Id, CreatedOnUtc = DateTime.UtcNow });
        }

        #region Admin order actions

        private IList<string> Apply(Order order, PaymentResult result, Action onSuccess)
        {
            if (result.Success)
                onSuccess();
            else
                Note(order, "Unable to process the payment action. " + string.Join("; ", result.Errors));
            return result.Errors;
        }

        private IPaymentMethod Method(Order order) => _paymentService.LoadActivePaymentMethod(order.PaymentMethodSystemName)
            ?? throw new Nop.Core.NopException("Payment method couldn't be loaded");

        /// <summary>
        /// Capture, Refund and Void here call the payment method without the CanCapture, CanRefund
        /// or CanVoid checks that nopCommerce makes first, and Refund covers both full and partial
        /// refunds.
        /// </summary>
        public IList<string> Capture(Order order)
        {
            var result = Method(order).Capture(new CapturePaymentRequest { Order = order });
            return Apply(order, result, () =>
            {
                order.CaptureTransactionId = result.CaptureTransactionId;
                order.CaptureTransactionResult = result.CaptureTransactionResult;
                order.PaymentStatus = result.NewPaymentStatus;
                if (order.PaymentStatus == PaymentStatus.Paid)
                    order.PaidDateUtc = DateTime.UtcNow;
            });
        }

        public IList<string> Refund(Order order, decimal? amountToRefund)
        {
            var amount = amountToRefund ?? order.OrderTotal - order.RefundedAmount;
            var result = Method(order).Refund(new RefundPaymentRequest { Order = order, AmountToRefund = amount });
            return Apply(order, result, () =>
            {
                order.RefundedAmount += amount;
                order.PaymentStatus = result.NewPaymentStatus;
            });
        }

        public IList<string> Void(Order order)
        {
            var result = Method(order).Void(new VoidPaymentRequest { Order = order });
            return Apply(order, result, () => order.PaymentStatus = result.NewPaymentStatus);
        }

        public IList<string> CancelRecurringPayment(RecurringPayment recurringPayment)
        {
            var result = Method(recurringPayment.InitialOrder).CancelRecurringPayment(new CancelRecurringPaymentRequest { Order = recurringPayment.InitialOrder });
            return Apply(recurringPayment.InitialOrder, result, () => recurringPayment.IsActive = false);
        }

        #endregion
    }
}
