/*
 * Walks the shopper's checkout with PayPal Plus: creating the PayPal payment on the payment-info
 * step, the library widget, returning from PayPal to execute the payment, the optional confirm
 * page, cancel, and the additional fee. Most tests add products through StoreHost.PaymentInfo,
 * take the approval link from the returned page and either fetch the created payment from PayPal
 * or follow the link to place the order. Assertions compare PayPal's stored payment, the order
 * read through OrderService and the rendered pages. Product 1 is a mug at 12.50, which the totals
 * asserted below are built from.
 */
using Nop.Core.Domain.Payments;
using PayPal.Api;

/// <summary>Payment info, library widget, confirm, cancel, additional fee.</summary>
public class CheckoutTests
{
    /// <summary>
    /// Takes the paymentId query value from the page's approval link and fetches that payment from
    /// PayPal, so the assertions check what PayPal stored rather than the page.
    /// </summary>
    private static Payment CreatedPayment(StoreHost store, string page) =>
        Payment.Get(store.PayPal, StoreHost.Query(StoreHost.ApprovalUrl(page), "paymentId"));

    [Fact]
    public async Task Payment_info_creates_the_paypal_payment_for_the_cart()
    {
        using var store = new StoreHost();
        await store.Configure(("DescriptionTransaction", "Example order"));
        // Product 1 is added twice. At 12.50 each, the PayPal total and subtotal come to 25.00,
        // while items[0] describes a single mug with quantity 1.
        var page = await store.PaymentInfo(1, 1);
        Assert.Contains("data-country=\"DE\"", page);
        var payment = CreatedPayment(store, page);
        var transaction = payment.transactions[0];
        // StoreHost.Configure sends TransactModeId 0 by default, which gives the sale intent; the
        // payment is still in the created state because it has not been approved.
        Assert.Equal(("sale", "created", "Example order"), (payment.intent, payment.state, transaction.description));
        Assert.Equal(("PayPal mug", "MUG-1", "12.50", "1", "EUR"), (transaction.item_list.items[0].name, transaction.item_list.items[0].sku,
            transaction.item_list.items[0].price, transaction.item_list.items[0].quantity, transaction.item_list.items[0].currency));
        Assert.Equal(("25.00", "25.00", "EUR"), (transaction.amount.total, transaction.amount.details.subtotal, transaction.amount.currency));
        // Shipping and payer data come from the current customer's addresses in the example store.
        Assert.Equal(("DE", "BE", "10117", "Max Mustermann"), (transaction.item_list.shipping_address.country_code, transaction.item_list.shipping_address.state,
            transaction.item_list.shipping_address.postal_code, transaction.item_list.shipping_address.recipient_name));
        Assert.Equal(("max@example.com", "DE", "49301234567"), (payment.payer.payer_info.email, payment.payer.payer_info.billing_address.country_code,
            payment.payer.payer_info.billing_address.phone));
        Assert.Equal(("http://127.0.0.1/PayPalPlus/ConfirmPayment", "http://127.0.0.1/PayPalPlus/CancelPayment"),
            (payment.redirect_urls.return_url, payment.redirect_urls.cancel_url));
        // The invoice number is a GUID; the webhook tests send the order GUID in this field to
        // match events to orders.
        Assert.True(Guid.TryParse(transaction.invoice_number, out _));
    }

    [Fact]
    public async Task Payment_info_rules_intent_summary_item_payer_fields_and_refusals()
    {
        using var store = new StoreHost();
        // Authorize intent, the summary item and the Brazil mode are switched on together. With
        // IgnoreOrderItems the two mugs become one item of quantity 1 priced at the full 25.00.
        await store.Configure(("TransactModeId", "1"), ("IgnoreOrderItems", "true"), ("APIModeId", "2"));
        var page = await store.PaymentInfo(1, 1);
        var payment = CreatedPayment(store, page);
        Assert.Equal("authorize", payment.intent);
        var item = Assert.Single(payment.transactions[0].item_list.items);
        Assert.Equal(("1", "25.00"), (item.quantity, item.price));
        Assert.Contains("data-country=\"BR\"", page);
        Assert.Contains("payerEmail: 'max@example.com'", page);

        // Saving an empty client id makes the next payment-info request fail at PayPal; the error
        // is shown as a warning and no approval link is rendered.
        await store.Configure(("ClientId", ""));
        // This request has no iso route prefix; the cart still holds the products added above.
        page = (await store.Get("/checkout/paymentinfo")).Body;
        Assert.Contains("<p class=\"warning\">PayPal: [AUTHENTICATION_FAILURE]", page);
        Assert.DoesNotContain("paypalplus-approval", page);

        var customer = store.Resolve<Nop.Core.IWorkContext>().CurrentCustomer;
        // With both addresses removed, the payment frame is not rendered at all.
        customer.BillingAddress = customer.ShippingAddress = null;
        Assert.DoesNotContain("id=\"ppplus\"", (await store.Get("/checkout/paymentinfo")).Body);
    }

    [Fact]
    public async Task Library_widget_renders_only_with_an_iso_language_route_value()
    {
        using var store = new StoreHost();
        await store.Configure();
        // The library widget, carrying the API mode name, appears only on the iso-prefixed URL
        // that PaymentInfo requests; the plain URL below must not contain it.
        Assert.Contains("<div id=\"ppplus-library\" data-api-mode=\"Germany\">", await store.PaymentInfo(1));
        Assert.DoesNotContain("ppplus-library", (await store.Get("/checkout/paymentinfo")).Body);
    }

    [Fact]
    public async Task Return_from_paypal_executes_the_payment_and_places_the_paid_order()
    {
        using var store = new StoreHost();
        await store.Configure();
        // The approval URL is requested and the client follows the store's redirects, so the
        // response ends on the completed page.
        var (response, page) = await store.PayWithPayPal(1);
        Assert.Equal("/checkout/completed/1", response.RequestMessage.RequestUri.AbsolutePath);
        var order = store.Order(1);
        // One mug gives the 12.50 total. The sale intent leaves the order Paid at once, with the
        // sale id kept as the capture transaction id.
        Assert.Equal((PaymentStatus.Paid, 12.50m, "completed"), (order.PaymentStatus, order.OrderTotal, order.CaptureTransactionResult));
        Assert.Equal("completed", Sale.Get(store.PayPal, order.CaptureTransactionId).state);
        Assert.Contains(order.OrderNotes, n => n.Note.StartsWith("Order placed. Payment: PAY-"));
        Assert.Contains("<dd id=\"status\">Paid</dd>", page);
        // Placing the order empties the shopper's cart.
        Assert.Empty(store.Resolve<Nop.Core.IWorkContext>().CurrentCustomer.ShoppingCartItems);

        // The test changes the customer on the order entity it fetched and expects the completed
        // page to see that change and send the shopper to the cart.
        order.CustomerId++;
        Assert.Equal("/cart", (await store.Get("/checkout/completed/1")).Response.RequestMessage.RequestUri.AbsolutePath);
    }

    [Fact]
    public async Task Confirm_page_and_authorize_intent_place_an_authorized_order()
    {
        using var store = new StoreHost();
        // With ShowConfirmPage on, the return from PayPal stops at a confirm page, and no order
        // exists until confirm is posted.
        await store.Configure(("ShowConfirmPage", "true"), ("TransactModeId", "1"));
        var (_, page) = await store.PayWithPayPal(1);
        Assert.Contains("<h1>Confirm order</h1>", page);
        Assert.Null(store.Order(1));

        // The confirm key is posted as the submit button's name, and the response ends on the
        // completed page of order 1.
        var (response, _) = await store.Post("/PayPalPlus/ConfirmPayment", new Dictionary<string, string> { ["confirm"] = "" });
        Assert.Equal("/checkout/completed/1", response.RequestMessage.RequestUri.AbsolutePath);
        var order = store.Order(1);
        Assert.Equal(PaymentStatus.Authorized, order.PaymentStatus);
        // The authorize intent leaves an authorization at PayPal instead of a sale, and its id is
        // stored in AuthorizationTransactionId.
        Assert.Equal("authorized", Authorization.Get(store.PayPal, order.AuthorizationTransactionId).state);
    }

    [Fact]
    public async Task Return_errors_missing_ids_changed_total_and_unapproved_payment()
    {
        using var store = new StoreHost();
        await store.Configure();
        var url = StoreHost.ApprovalUrl(await store.PaymentInfo(1));
        // Renaming the query key drops PayerID from the return URL while keeping its value, so the
        // store sees no payer id; the next line does the same for paymentId.
        Assert.Contains("PayPal returned no payer ID.", (await store.Get(url.Replace("PayerID=", "Payer="))).Body);
        Assert.Contains("PayPal returned no payment ID.", (await store.Get(url.Replace("paymentId=", "payment="))).Body);

        await store.Post("/cart/add/1", new Dictionary<string, string>());
        // A second mug raises the cart to 25.00 while the approved payment was made for 12.50, so
        // the return is rejected with both totals.
        Assert.Contains("The order total has changed since the payment was created: PayPal has 12.50, the cart 25.00.", (await store.Get(url)).Body);

        // Reopening payment info gives a new approval link for the 25.00 cart; prefixing the payer
        // id with X makes PayPal refuse execution, and no order is placed.
        var other = StoreHost.ApprovalUrl((await store.Get("/checkout/paymentinfo")).Body);
        var (_, page) = await store.Get(other.Replace("PayerID=", "PayerID=X"));
        Assert.Contains("Payer has not approved payment", page);
        Assert.Null(store.Order(1));
    }

    [Fact]
    public async Task Cancel_at_paypal_returns_to_the_cart()
    {
        using var store = new StoreHost();
        await store.Configure();
        var payment = CreatedPayment(store, await store.PaymentInfo(1));
        // The cancel URL is called with a token as PayPal would call it; the shopper lands back in
        // the cart with the mug still there.
        var (response, page) = await store.Get(payment.redirect_urls.cancel_url + "?token=EC-1");
        Assert.Equal("/cart", response.RequestMessage.RequestUri.AbsolutePath);
        Assert.Contains("PayPal mug", page);
    }

    [Fact]
    public async Task Additional_fee_fixed_or_percentage_reaches_paypal_and_the_order()
    {
        using var store = new StoreHost();
        await store.Configure(("AdditionalFee", "2"));
        var amount = CreatedPayment(store, await store.PaymentInfo(1)).transactions[0].amount;
        // A fixed fee of 2 is sent as PayPal's handling fee on top of the 12.50 subtotal, giving
        // 14.50.
        Assert.Equal(("14.50", "12.50", "2.00"), (amount.total, amount.details.subtotal, amount.details.handling_fee));

        // As a percentage, 10 gives 12.50 × 1.10 = 13.75; the cart still holds the single mug
        // added above.
        await store.Configure(("AdditionalFee", "10"), ("AdditionalFeePercentage", "true"));
        // Following the new approval link places order 1, whose total includes the fee.
        await store.Get(StoreHost.ApprovalUrl((await store.Get("/checkout/paymentinfo")).Body));
        Assert.Equal(13.75m, store.Order(1).OrderTotal);
    }
}
