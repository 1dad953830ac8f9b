/*
 * Sends PayPal-style sale webhook events to the store and checks how orders and recurring payments
 * react. A webhook is first created at PayPal to get the id the store checks against. Each event
 * is signed from its transmission id, its time, that webhook id and a CRC32 of the body. One-off
 * orders are matched by the order GUID sent in invoice_number, and agreement sales by
 * billing_agreement_id.
 */
using System.Security.Cryptography;
using System.Text;
using Nop.Core.Domain.Payments;
using Nop.Services;

/// <summary>PayPal's webhook events.</summary>
public class WebhookTests
{
    /// <summary>
    /// Uses the credentials saved by the test's Configure call and returns the id PayPal assigned.
    /// </summary>
    private static async Task<string> CreateWebhook(StoreHost store)
    {
        await store.Post("/Admin/PayPalPlusSettings/Configure", new Dictionary<string, string> { ["createwebhook"] = "" });
        return store.Settings.WebhookId;
    }

    /// <summary>Posts a sale event as PayPal does, signed for the webhook id given.</summary>
    private static async Task Post(StoreHost store, string webhookId, string state, string saleId, string total, string invoice = null, string agreement = null)
    {
        // The body is built by hand so the exact bytes are known for the CRC. The state goes
        // lowercase into resource.state and uppercase into the event type, so completed gives
        // PAYMENT.SALE.COMPLETED; invoice_number and billing_agreement_id are added only when
        // given.
        var body = $"{{\"id\":\"WH-EVENT\",\"event_type\":\"PAYMENT.SALE.{state.ToUpperInvariant()}\",\"resource_type\":\"sale\",\"summary\":\"Payment {state}\","
                   + $"\"resource\":{{\"id\":\"{saleId}\",\"state\":\"{state}\",\"amount\":{{\"total\":\"{total}\",\"currency\":\"EUR\"}}"
                   + (invoice != null ? $",\"invoice_number\":\"{invoice}\"" : "") + (agreement != null ? $",\"billing_agreement_id\":\"{agreement}\"" : "") + "}}";
        var (id, time) = (Guid.NewGuid().ToString(), DateTime.UtcNow.ToString("o"));
        // CRC32 of the UTF-8 body as an unsigned number; it is written in decimal into the signed
        // string below.
        var crc = System.IO.Hashing.Crc32.HashToUInt32(Encoding.UTF8.GetBytes(body));
        var request = new HttpRequestMessage(HttpMethod.Post, "/Plugins/PaymentPayPalPlus/Webhook") { Content = new StringContent(body, Encoding.UTF8, "application/json") };
        request.Headers.Add("PAYPAL-TRANSMISSION-ID", id);
        request.Headers.Add("PAYPAL-TRANSMISSION-TIME", time);
        // The signature is the base64 SHA-256 of id|time|webhookId|crc, so an event signed for a
        // different webhook id does not match the stored one.
        request.Headers.Add("PAYPAL-TRANSMISSION-SIG", Convert.ToBase64String(SHA256.HashData(Encoding.UTF8.GetBytes($"{id}|{time}|{webhookId}|{crc}"))));
        (await store.Client.SendAsync(request)).EnsureSuccessStatusCode();
    }

    [Fact]
    public async Task Completed_sale_marks_the_order_paid_with_the_sale_as_capture()
    {
        using var store = new StoreHost();
        await store.Configure(("TransactModeId", "1"));
        var webhookId = await CreateWebhook(store);
        await store.PayWithPayPal(1);
        var order = store.Order(1);

        await Post(store, webhookId, "completed", "SALE-1", "12.50", order.OrderGuid.ToString());
        // The order was fetched before the event, and the assertions expect that same instance to
        // show the new status and sale id.
        Assert.Equal((PaymentStatus.Paid, "SALE-1"), (order.PaymentStatus, order.CaptureTransactionId));
    }

    [Fact]
    public async Task Sale_events_forged_different_total_and_denied()
    {
        using var store = new StoreHost();
        await store.Configure(("TransactModeId", "1"));
        var webhookId = await CreateWebhook(store);
        await store.PayWithPayPal(1);
        var order = store.Order(1);
        var guid = order.OrderGuid.ToString();

        // Signed for a webhook id the store does not have, the event leaves the order Authorized.
        await Post(store, "WH-FORGED", "completed", "SALE-1", "12.50", guid);
        Assert.Equal(PaymentStatus.Authorized, order.PaymentStatus);

        // A correctly signed event for 10.00 against a 12.50 order only adds a note with both
        // amounts.
        await Post(store, webhookId, "completed", "SALE-2", "10.00", guid);
        Assert.Equal(PaymentStatus.Authorized, order.PaymentStatus);
        Assert.Contains(order.OrderNotes, n => n.Note.StartsWith("Order total is different. Paid amount: 10.00; OrderTotal: 12.50"));

        // A denied sale adds a note and leaves the status unchanged.
        await Post(store, webhookId, "denied", "SALE-3", "12.50", guid);
        Assert.Contains(order.OrderNotes, n => n.Note.StartsWith("PayPalPlus payment was denied."));
        Assert.Equal(PaymentStatus.Authorized, order.PaymentStatus);
    }

    [Fact]
    public async Task Agreement_sales_pay_the_initial_order_then_the_next_payments_and_record_denials()
    {
        using var store = new StoreHost();
        await store.Configure();
        var webhookId = await CreateWebhook(store);
        await store.PayWithPayPal(2);
        var initialOrder = store.Order(1);
        var recurringPayment = store.Resolve<OrderService>().SearchRecurringPayments(initialOrderId: 1).Single();

        // The first agreement sale pays the initial order and becomes the first history entry.
        await Post(store, webhookId, "completed", "SALE-1", "20.00", agreement: initialOrder.SubscriptionTransactionId);
        Assert.Equal((PaymentStatus.Paid, "SALE-1", 1), (initialOrder.PaymentStatus, initialOrder.CaptureTransactionId, recurringPayment.RecurringPaymentHistory.Count));

        await Post(store, webhookId, "completed", "SALE-2", "20.00", agreement: initialOrder.SubscriptionTransactionId);
        // The same SALE-2 event is sent twice, and the history stays at two entries.
        await Post(store, webhookId, "completed", "SALE-2", "20.00", agreement: initialOrder.SubscriptionTransactionId);
        Assert.Equal(2, recurringPayment.RecurringPaymentHistory.Count);
        Assert.Equal((PaymentStatus.Paid, "SALE-2"), (store.Order(2).PaymentStatus, store.Order(2).CaptureTransactionId));

        // A denied agreement sale marks the recurring payment as failed and notes it on the
        // initial order without adding history.
        await Post(store, webhookId, "denied", "SALE-3", "20.00", agreement: initialOrder.SubscriptionTransactionId);
        Assert.True(recurringPayment.LastPaymentFailed);
        Assert.Contains(initialOrder.OrderNotes, n => n.Note.Contains("Payment denied"));
        Assert.Equal(2, recurringPayment.RecurringPaymentHistory.Count);
    }
}
