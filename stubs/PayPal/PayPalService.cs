// Stand-in for the PayPal REST service behind the SDK: payments, authorizations, captures, sales,
// refunds, billing plans and agreements and webhooks, kept in memory in this process. It checks
// what PayPal checks on these calls and answers errors as PayPal does: a ConnectionException whose
// Response is PayPal's error JSON (name, message, details).
using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.Collections.Specialized;
using System.Globalization;
using System.Linq;
using System.Security.Cryptography;
using System.Text;
using Newtonsoft.Json;

namespace PayPal.Api
{
    /// <summary>
    /// All state lives in static dictionaries in this process, so nothing survives a restart,
    /// unlike the real service, and every caller in the process shares it.
    /// </summary>
    internal static class PayPalService
    {
        private static readonly ConcurrentDictionary<string, bool> Tokens = new ConcurrentDictionary<string, bool>();
        // resources by id, each kept as its JSON so that callers only ever hold copies
        private static readonly ConcurrentDictionary<string, string> Resources = new ConcurrentDictionary<string, string>();
        private static readonly ConcurrentDictionary<string, string> PayerIds = new ConcurrentDictionary<string, string>();
        private static readonly ConcurrentDictionary<string, decimal> Refunded = new ConcurrentDictionary<string, decimal>();
        private static readonly object Sync = new object();

        #region Plumbing

        private static ConnectionException Fail(int status, string name, string message, params ErrorDetails[] details)
        {
            var error = new Error { name = name, message = message, details = details.Any() ? details.ToList() : null };
            return new ConnectionException($"The remote server returned an error: ({status}).", error.ConvertToJson());
        }

        private static ConnectionException Invalid(params ErrorDetails[] details) => Fail(400, "VALIDATION_ERROR", "Invalid request - see details", details);

        private static ConnectionException Unauthenticated() =>
            Fail(401, "AUTHENTICATION_FAILURE", "Authentication failed due to invalid authentication credentials or a missing Authorization header.");

        private static ErrorDetails Issue(string field, string issue) => new ErrorDetails { field = field, issue = issue };

        private static string NewId(string prefix) => prefix + Guid.NewGuid().ToString("N").Substring(0, 20).ToUpperInvariant();

        /// <summary>
        /// Any non-empty clientId and clientSecret get a token, and tokens never expire here,
        /// whereas PayPal checks the credentials against an account and its tokens expire.
        /// </summary>
        internal static string IssueToken(Dictionary<string, string> config)
        {
            if (config == null || string.IsNullOrEmpty(config.GetValueOrDefault("clientId")) || string.IsNullOrEmpty(config.GetValueOrDefault("clientSecret")))
                throw Unauthenticated();
            var token = "Bearer " + NewId("A21AA");
            Tokens[token] = true;
            return token;
        }

        private static void Authenticate(APIContext context)
        {
            if (context?.AccessToken == null || !Tokens.ContainsKey(context.AccessToken))
                throw Unauthenticated();
        }

        private static T Save<T>(T resource) where T : PayPalResource
        {
            Resources[typeof(T).Name + ":" + resource.id] = JsonConvert.SerializeObject(resource);
            return Copy(resource);
        }

        private static T Copy<T>(T value) => JsonConvert.DeserializeObject<T>(JsonConvert.SerializeObject(value));

        private static T Load<T>(string id) where T : PayPalResource
        {
            if (id == null || !Resources.TryGetValue(typeof(T).Name + ":" + id, out var json))
                throw Fail(404, "INVALID_RESOURCE_ID", "Requested resource ID was not found.");
            return JsonConvert.DeserializeObject<T>(json);
        }

        internal static T Get<T>(APIContext context, string id) where T : PayPalResource
        {
            Authenticate(context);
            return Load<T>(id);
        }

        internal static void Delete<T>(APIContext context, string id) where T : PayPalResource
        {
            Get<T>(context, id);
            Resources.TryRemove(typeof(T).Name + ":" + id, out _);
        }

        private static decimal Money(string value, string field)
        {
            if (string.IsNullOrEmpty(value))
                return 0m;
            if (!decimal.TryParse(value, NumberStyles.Number, CultureInfo.InvariantCulture, out var result) || result < 0 || decimal.Round(result, 2) != result)
                throw Invalid(Issue(field, "Currency amount must be non-negative number, may optionally contain exactly 2 decimal places separated by '.'"));
            return result;
        }

        private static string Format(decimal value) => value.ToString("0.00", CultureInfo.InvariantCulture);

        private static void RequireState(PayPalResource resource, params string[] states)
        {
            if (!states.Contains(resource.state))
                throw Fail(400, "INVALID_STATE", $"Request was refused. The resource is {resource.state}.");
        }

        #endregion

        #region Payments

        internal static Payment CreatePayment(APIContext context, Payment payment)
        {
            Authenticate(context);
            if (!new[] { "sale", "authorize", "order" }.Contains(payment.intent))
                throw Invalid(Issue("intent", "Must be sale, authorize or order"));
            if (payment.payer?.payment_method == "paypal" && (string.IsNullOrEmpty(payment.redirect_urls?.return_url) || string.IsNullOrEmpty(payment.redirect_urls?.cancel_url)))
                throw Invalid(Issue("redirect_urls", "Return and cancel urls are required for PayPal payments"));
            if (payment.transactions == null || !payment.transactions.Any())
                throw Invalid(Issue("transactions", "Required field missing"));
            foreach (var transaction in payment.transactions)
            {
                var amount = transaction.amount;
                if (amount?.currency == null || amount.currency.Length != 3)
                    throw Invalid(Issue("transactions.amount.currency", "Required field missing"));
                var total = Money(amount.total, "transactions.amount.total");
                if (total <= 0)
                    throw Invalid(Issue("transactions.amount.total", "Must be greater than zero"));
                if (amount.details == null)
                    continue;
                var details = amount.details;
                var subtotal = Money(details.subtotal, "transactions.amount.details.subtotal");
                // Tax, insurance and gift wrap are left out of this sum, so details that include
                // tax fail here although PayPal adds them into the total.
                var sum = subtotal + Money(details.shipping, "shipping") + Money(details.handling_fee, "handling_fee")
                          - Money(details.shipping_discount, "shipping_discount");
                if (sum != total)
                    throw Invalid(Issue("transactions.amount", "Transaction amount details (subtotal, tax, shipping) must add up to specified amount total"));
                var items = transaction.item_list?.items;
                if (items != null && items.Any())
                {
                    if (items.Any(i => i.currency != amount.currency))
                        throw Invalid(Issue("transactions.item_list.items.currency", "Currency should be same for all items and amount"));
                    var itemTotal = items.Sum(i => Money(i.price, "transactions.item_list.items.price") * (int.TryParse(i.quantity, out var q) ? q : 0));
                    if (itemTotal != subtotal)
                        throw Invalid(Issue("transactions[0]", "Item amount must add up to specified amount subtotal (or total if amount details not specified)"));
                }
            }

            var created = Copy(payment);
            created.id = NewId("PAY-");
            created.state = "created";
            var payerId = NewId("");
            PayerIds[created.id] = payerId;
            var token = NewId("EC-");
            var separator = created.redirect_urls.return_url.Contains("?") ? "&" : "?";
            // The approval link goes straight back to the shop's return URL with a PayerID already
            // filled in, so no buyer step takes place; PayPal's link opens its own approval page.
            created.links = new List<Links>
            {
                // the buyer's approval at PayPal ends in this redirect back to the shop
                new Links { rel = "approval_url", href = $"{created.redirect_urls.return_url}{separator}paymentId={created.id}&token={token}&PayerID={payerId}" }
            };
            return Save(created);
        }

        internal static Payment ExecutePayment(APIContext context, string paymentId, PaymentExecution execution)
        {
            lock (Sync)
            {
                var payment = Get<Payment>(context, paymentId);
                if (payment.state != "created" || execution?.payer_id != PayerIds.GetValueOrDefault(paymentId))
                    throw Fail(400, "PAYMENT_NOT_APPROVED_FOR_EXECUTION", "Payer has not approved payment");
                payment.state = "approved";
                payment.payer ??= new Payer();
                payment.payer.status = "VERIFIED";
                // Sales and authorizations are only recorded here and no money moves; a sale is
                // completed at once.
                foreach (var transaction in payment.transactions)
                {
                    var related = new RelatedResources();
                    if (payment.intent == "authorize")
                        related.authorization = Save(new Authorization { id = NewId(""), state = "authorized", amount = transaction.amount });
                    else
                        related.sale = Save(new Sale { id = NewId(""), state = "completed", amount = transaction.amount, invoice_number = transaction.invoice_number });
                    transaction.related_resources = new List<RelatedResources> { related };
                }
                return Save(payment);
            }
        }

        internal static Capture Capture(APIContext context, string authorizationId, Capture capture)
        {
            lock (Sync)
            {
                var authorization = Get<Authorization>(context, authorizationId);
                RequireState(authorization, "authorized");
                if (capture?.amount?.currency != authorization.amount.currency)
                    throw Invalid(Issue("amount.currency", "Currency does not match the authorization"));
                if (Money(capture.amount.total, "amount.total") > Money(authorization.amount.total, "amount.total"))
                    throw Invalid(Issue("amount.total", "Amount exceeds the authorized amount"));
                authorization.state = "captured";
                Save(authorization);
                return Save(new Capture { id = NewId(""), state = "completed", amount = new Amount { currency = capture.amount.currency, total = capture.amount.total }, is_final_capture = capture.is_final_capture });
            }
        }

        internal static Authorization Void(APIContext context, string authorizationId)
        {
            lock (Sync)
            {
                var authorization = Get<Authorization>(context, authorizationId);
                RequireState(authorization, "authorized");
                authorization.state = "voided";
                return Save(authorization);
            }
        }

        internal static Refund RefundTransaction<T>(APIContext context, string transactionId, Refund refund, Func<T, Amount> amountOf) where T : PayPalResource
        {
            lock (Sync)
            {
                var transaction = Get<T>(context, transactionId);
                var paid = amountOf(transaction);
                RequireState(transaction, "completed", "partially_refunded");
                var refunded = Refunded.GetValueOrDefault(transactionId);
                var left = Money(paid.total, "amount.total") - refunded;
                var amount = refund?.amount == null ? left : Money(refund.amount.total, "amount.total");
                if (refund?.amount != null && refund.amount.currency != paid.currency)
                    throw Invalid(Issue("amount.currency", "Currency does not match the transaction"));
                if (amount <= 0 || amount > left)
                    throw Fail(400, "REFUND_EXCEEDED_TRANSACTION_AMOUNT", "Refund amount exceeded transaction amount.");
                transaction.state = amount == left ? "refunded" : "partially_refunded";
                Refunded[transactionId] = refunded + amount;
                Save(transaction);
                return Save(new Refund { id = NewId(""), state = "completed", amount = new Amount { currency = paid.currency, total = Format(amount) } });
            }
        }

        #endregion

        #region Plans and agreements

        internal static Plan CreatePlan(APIContext context, Plan plan)
        {
            Authenticate(context);
            if (string.IsNullOrEmpty(plan.name) || string.IsNullOrEmpty(plan.description) || string.IsNullOrEmpty(plan.type))
                throw Invalid(Issue("name", "Name, description and type are required"));
            if (plan.payment_definitions == null || !plan.payment_definitions.Any())
                throw Invalid(Issue("payment_definitions", "Required field missing"));
            if (string.IsNullOrEmpty(plan.merchant_preferences?.return_url) || string.IsNullOrEmpty(plan.merchant_preferences?.cancel_url))
                throw Invalid(Issue("merchant_preferences", "Return and cancel urls are required"));
            if (!int.TryParse(plan.merchant_preferences.max_fail_attempts ?? "0", out _))
                throw Invalid(Issue("merchant_preferences.max_fail_attempts", "Value must be an integer"));
            // a FIXED plan bills a number of regular cycles, an INFINITE one (cycles 0) bills until cancelled
            if ((plan.type != "FIXED" && plan.type != "INFINITE")
                || plan.payment_definitions.Any(d => d.type == "REGULAR" && (plan.type == "FIXED") != (int.TryParse(d.cycles, out var cycles) && cycles > 0)))
                throw Invalid(Issue("type", "The plan type must be FIXED with cycles or INFINITE with cycles 0"));
            var created = Copy(plan);
            created.id = NewId("P-");
            created.state = "CREATED";
            return Save(created);
        }

        internal static void UpdatePlan(APIContext context, string planId, PatchRequest patchRequest)
        {
            var plan = Get<Plan>(context, planId);
            foreach (var patch in patchRequest)
            {
                if (patch.op != "replace" || patch.path != "/")
                    throw Invalid(Issue("path", "Only replace of / is supported"));
                var state = JsonConvert.DeserializeObject<Plan>(JsonConvert.SerializeObject(patch.value)).state;
                if (state != null)
                    plan.state = state;
            }
            Save(plan);
        }

        internal static Agreement CreateAgreement(APIContext context, Agreement agreement)
        {
            Authenticate(context);
            if (string.IsNullOrEmpty(agreement.name) || string.IsNullOrEmpty(agreement.description) || string.IsNullOrEmpty(agreement.start_date))
                throw Invalid(Issue("name", "Name, description and start_date are required"));
            var plan = Load<Plan>(agreement.plan?.id);
            if (plan.state != "ACTIVE")
                throw Fail(400, "PLAN_NOT_ACTIVE", "Plan is not active.");
            var created = Copy(agreement);
            created.plan = plan;
            created.token = NewId("EC-");
            created.id = created.token;
            created.state = "Pending";
            // As with payments, the approval link leads straight back to the shop's return URL
            // rather than to a PayPal page.
            created.links = new List<Links>
            {
                // the buyer's approval at PayPal ends in this redirect back to the shop
                new Links { rel = "approval_url", href = plan.merchant_preferences.return_url + "?token=" + created.token }
            };
            return Save(created);
        }

        internal static Agreement ExecuteAgreement(APIContext context, string token)
        {
            lock (Sync)
            {
                var agreement = Get<Agreement>(context, token);
                RequireState(agreement, "Pending");
                Resources.TryRemove("Agreement:" + token, out _);
                agreement.id = NewId("I-");
                agreement.state = "Active";
                // Nothing is charged for the setup fee; only last_payment_date is set, and the
                // outstanding balance starts at 0.00.
                var setupFee = agreement.plan.merchant_preferences.setup_fee;
                // the setup fee is billed when the agreement is executed
                agreement.agreement_details = new AgreementDetails
                {
                    outstanding_balance = new Currency { currency = setupFee?.currency ?? agreement.plan.payment_definitions[0].amount.currency, value = "0.00" },
                    last_payment_date = setupFee != null ? DateTime.UtcNow.ToString("yyyy-MM-ddTHH:mm:ssZ") : null
                };
                return Save(agreement);
            }
        }

        internal static void CancelAgreement(APIContext context, string agreementId)
        {
            lock (Sync)
            {
                var agreement = Get<Agreement>(context, agreementId);
                RequireState(agreement, "Active", "Suspended");
                agreement.state = "Cancelled";
                Save(agreement);
            }
        }

        internal static void BillBalance(APIContext context, string agreementId, AgreementStateDescriptor descriptor)
        {
            lock (Sync)
            {
                var agreement = Get<Agreement>(context, agreementId);
                RequireState(agreement, "Active");
                var balance = Money(agreement.agreement_details.outstanding_balance.value, "outstanding_balance");
                var amount = descriptor?.amount == null ? balance : Money(descriptor.amount.value, "amount.value");
                if (amount > balance)
                    throw Invalid(Issue("amount", "Amount exceeds the outstanding balance"));
                // Only the stored balance is lowered; nothing is charged, unlike PayPal, which
                // bills the buyer.
                agreement.agreement_details.outstanding_balance.value = Format(balance - amount);
                agreement.agreement_details.last_payment_date = DateTime.UtcNow.ToString("yyyy-MM-ddTHH:mm:ssZ");
                Save(agreement);
            }
        }

        #endregion

        #region Webhooks

        internal static Webhook CreateWebhook(APIContext context, Webhook webhook)
        {
            Authenticate(context);
            if (!Uri.TryCreate(webhook.url, UriKind.Absolute, out _))
                throw Invalid(Issue("url", "Invalid URL"));
            if (webhook.event_types == null || !webhook.event_types.Any())
                throw Invalid(Issue("event_types", "Required field missing"));
            var created = Copy(webhook);
            created.id = NewId("WH-");
            return Save(created);
        }

        internal static bool ValidateEvent(APIContext context, NameValueCollection headers, string body, string webhookId)
        {
            Authenticate(context);
            if (string.IsNullOrEmpty(webhookId) || !Resources.ContainsKey("Webhook:" + webhookId))
                return false;
            var transmissionId = headers["PAYPAL-TRANSMISSION-ID"];
            var transmissionTime = headers["PAYPAL-TRANSMISSION-TIME"];
            var signature = headers["PAYPAL-TRANSMISSION-SIG"];
            if (string.IsNullOrEmpty(transmissionId) || string.IsNullOrEmpty(transmissionTime) || string.IsNullOrEmpty(signature))
                return false;
            // PayPal signs this string with RSA, and events are checked against the certificate
            // named in PAYPAL-CERT-URL; this stub instead expects the Base64 SHA-256 hash of the
            // string as the signature and checks no certificate.
            var expected = $"{transmissionId}|{transmissionTime}|{webhookId}|{System.IO.Hashing.Crc32.HashToUInt32(Encoding.UTF8.GetBytes(body ?? ""))}";
            return signature == Convert.ToBase64String(SHA256.HashData(Encoding.UTF8.GetBytes(expected)));
        }

        #endregion
    }
}
