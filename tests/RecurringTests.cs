/*
 * Covers checkout of a recurring product through a PayPal billing plan and agreement, the error
 * paths of the agreement's return URL, and the admin's cancel of the recurring payment. Product 2
 * is the recurring product. Following its approval link places order 1 with the agreement id as
 * its subscription transaction id. The store's recurring payment record is then found by that
 * initial order id.
 */
using Nop.Core.Domain.Orders;
using Nop.Services;
using PayPal.Api;

/// <summary>Recurring checkout and cancel of the recurring payment.</summary>
public class RecurringTests
{
    [Fact]
    public async Task Recurring_checkout_creates_plan_and_agreement_and_places_the_order_with_its_subscription()
    {
        using var store = new StoreHost();
        await store.Configure();
        var page = await store.PaymentInfo(2);
        var approvalUrl = StoreHost.ApprovalUrl(page);
        // Unlike the one-off payment, the agreement's approval URL begins under the store's own
        // MelveVo.PalPal path.
        Assert.StartsWith("http://127.0.0.1/MelveVo.PalPal/", approvalUrl);

        var (response, completed) = await store.Get(approvalUrl);
        Assert.Equal("/checkout/completed/1", response.RequestMessage.RequestUri.AbsolutePath);
        var order = store.Order(1);
        var agreement = Agreement.Get(store.PayPal, order.SubscriptionTransactionId);
        // The agreement description is the order GUID, which ties the agreement to its order.
        Assert.Equal(("Active", order.OrderGuid.ToString(), "ACTIVE", "FIXED"), (agreement.state, agreement.description, agreement.plan.state, agreement.plan.type));
        Assert.Equal(("Month", "1", "11", "20.00"), (agreement.plan.payment_definitions[0].frequency, agreement.plan.payment_definitions[0].frequency_interval,
            agreement.plan.payment_definitions[0].cycles, agreement.plan.payment_definitions[0].amount.value));
        Assert.Contains($"<dd id=\"subscription\">{agreement.id}</dd>", completed);
        var recurringPayment = Assert.Single(store.Resolve<OrderService>().SearchRecurringPayments(initialOrderId: 1));
        // The PayPal plan bills 20.00 monthly for 11 cycles, while the store's recurring payment
        // records 12 total cycles of one month.
        Assert.Equal((1, Nop.Core.Domain.Catalog.RecurringProductCyclePeriod.Months, 12), (recurringPayment.CycleLength, recurringPayment.CyclePeriod, recurringPayment.TotalCycles));
    }

    [Fact]
    public async Task Recurring_return_errors_cancel_url_unknown_token_and_empty_cart()
    {
        using var store = new StoreHost();
        await store.Configure();
        var approvalUrl = StoreHost.ApprovalUrl(await store.PaymentInfo(2));

        // The callback called with only the token is treated as a cancel and sends the shopper to
        // the cart.
        var (cancelled, _) = await store.Get("/MelveVo.PalPal/Callback?token=" + StoreHost.Query(approvalUrl, "token"));
        Assert.Equal("/cart", cancelled.RequestMessage.RequestUri.AbsolutePath);

        // A token PayPal does not know gives an error page with PayPal's not-found message, and no
        // order is placed.
        var (_, page) = await store.Get(approvalUrl.Replace("token=", "token=X"));
        Assert.Contains("Payment error", page);
        Assert.Contains("Requested resource ID was not found.", page);
        Assert.Null(store.Order(1));

        // With the cart emptied, the return redirects to the cart instead of placing an order.
        store.Resolve<Nop.Core.IWorkContext>().CurrentCustomer.ShoppingCartItems.Clear();
        var (emptyCart, _) = await store.Get(approvalUrl);
        Assert.Equal("/cart", emptyCart.RequestMessage.RequestUri.AbsolutePath);
        Assert.Null(store.Order(1));
    }

    [Fact]
    public async Task Admin_cancel_of_the_recurring_payment_cancels_the_agreement_at_paypal()
    {
        using var store = new StoreHost();
        await store.Configure();
        await store.PayWithPayPal(2);
        // Cancelling the recurring payment cancels the agreement at PayPal. A second cancel is
        // refused by PayPal because the agreement is already Cancelled, and the refusal is shown
        // on the page.
        var (_, page) = await store.Post("/Admin/Order/1/cancelrecurring", new Dictionary<string, string>());
        Assert.Contains("Recurring payment: cancelled", page);
        Assert.Equal("Cancelled", Agreement.Get(store.PayPal, store.Order(1).SubscriptionTransactionId).state);

        (_, page) = await store.Post("/Admin/Order/1/cancelrecurring", new Dictionary<string, string>());
        Assert.Contains("Request was refused. The resource is Cancelled.", page);
    }
}
