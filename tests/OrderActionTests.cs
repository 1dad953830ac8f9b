/*
 * Drives the admin order actions capture, void and refund through the order routes after a PayPal
 * checkout. Each test checks the status shown on the order page and the matching transaction state
 * read back from PayPal. Authorize mode leaves an authorization to capture or void, while the
 * default sale mode leaves a sale that can be refunded directly.
 */
using Nop.Core.Domain.Payments;
using PayPal.Api;

/// <summary>Capture, void and refund from the admin's order actions.</summary>
public class OrderActionTests
{
    /// <summary>
    /// Posts one admin order action with an amount field; the refund tests send an empty amount to
    /// refund whatever is left.
    /// </summary>
    private static Task<(HttpResponseMessage Response, string Body)> Action(StoreHost store, int orderId, string operation, string amount = "") =>
        store.Post($"/Admin/Order/{orderId}/{operation}", new Dictionary<string, string> { ["amount"] = amount });

    [Fact]
    public async Task Capture_then_partial_and_full_refund_of_an_authorized_order()
    {
        using var store = new StoreHost();
        await store.Configure(("TransactModeId", "1"));
        // Two mugs make a 25.00 order, so the refund of 5 below is partial and the refund without
        // an amount returns the remaining 20.00.
        await store.PayWithPayPal(1, 1);

        var (_, page) = await Action(store, 1, "capture");
        Assert.Contains("<dd id=\"status\">Paid</dd>", page);
        var order = store.Order(1);
        Assert.Equal("completed", Capture.Get(store.PayPal, order.CaptureTransactionId).state);

        (_, page) = await Action(store, 1, "refund", "5");
        Assert.Contains("<dd id=\"status\">PartiallyRefunded</dd>", page);
        (_, page) = await Action(store, 1, "refund");
        Assert.Contains("<dd id=\"status\">Refunded</dd>", page);
        Assert.Equal("refunded", Capture.Get(store.PayPal, order.CaptureTransactionId).state);
    }

    [Fact]
    public async Task Partial_and_full_refund_of_an_order_paid_by_a_sale()
    {
        using var store = new StoreHost();
        await store.Configure();
        await store.PayWithPayPal(1);

        // One mug is 12.50, so refunding 10 leaves 2.50, which the refund without an amount then
        // returns.
        var (_, page) = await Action(store, 1, "refund", "10");
        Assert.Contains("<dd id=\"status\">PartiallyRefunded</dd>", page);
        (_, page) = await Action(store, 1, "refund");
        Assert.Contains("<dd id=\"status\">Refunded</dd>", page);
        Assert.Equal("refunded", Sale.Get(store.PayPal, store.Order(1).CaptureTransactionId).state);
    }

    [Fact]
    public async Task Void_of_an_authorized_order()
    {
        using var store = new StoreHost();
        await store.Configure(("TransactModeId", "1"));
        await store.PayWithPayPal(1);
        var (_, page) = await Action(store, 1, "void");
        Assert.Contains("<dd id=\"status\">Voided</dd>", page);
        Assert.Equal("voided", Authorization.Get(store.PayPal, store.Order(1).AuthorizationTransactionId).state);

        (_, page) = await Action(store, 1, "capture");
        // PayPal refuses to capture a voided authorization, the message is shown, and the status
        // stays Voided.
        Assert.Contains("Request was refused. The resource is voided. - INVALID_STATE", page);
        Assert.Equal(PaymentStatus.Voided, store.Order(1).PaymentStatus);
    }

    [Fact]
    public async Task Refund_errors_no_capture_id_and_more_than_is_left()
    {
        using var store = new StoreHost();
        await store.Configure(("TransactModeId", "1"));
        await store.PayWithPayPal(1);
        // Before capture only an authorization exists, so there is nothing to refund.
        var (_, page) = await Action(store, 1, "refund");
        Assert.Contains("The order has no captured payment to refund.", page);

        await Action(store, 1, "capture");
        (_, page) = await Action(store, 1, "refund", "20");
        Assert.Contains("PayPal error: Refund amount exceeded transaction amount.", page);
        Assert.Equal(PaymentStatus.Paid, store.Order(1).PaymentStatus);
    }
}
