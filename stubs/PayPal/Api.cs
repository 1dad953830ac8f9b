// Stand-in for the PayPal .NET SDK (namespaces PayPal and PayPal.Api): the types and members the
// plugin calls, with PayPal's lower-case field names. The calls are answered by PayPalService.cs,
// an in-memory PayPal REST service in the same process; nothing here reaches the network.
using System;
using System.Collections.Generic;
using System.Collections.Specialized;
using System.Linq;
using Newtonsoft.Json;

namespace PayPal
{
    public class PayPalException : Exception
    {
        public PayPalException(string message) : base(message) { }
    }

    /// <summary>An HTTP error from PayPal; Response holds PayPal's error JSON.</summary>
    public class ConnectionException : PayPalException
    {
        public ConnectionException(string message, string response) : base(message) { Response = response; }
        public string Response { get; }
    }
}

namespace PayPal.Api
{
    public class APIContext
    {
        public APIContext(string accessToken) { AccessToken = accessToken; }
        public string AccessToken { get; set; }
        public Dictionary<string, string> Config { get; set; }
        public Dictionary<string, string> HTTPHeaders { get; set; }
    }

    public class OAuthTokenCredential
    {
        private readonly Dictionary<string, string> _config;
        public OAuthTokenCredential(Dictionary<string, string> config) { _config = config; }
        public string GetAccessToken() => PayPalService.IssueToken(_config);
    }

    public static class JsonFormatter
    {
        public static T ConvertFromJson<T>(string value) => JsonConvert.DeserializeObject<T>(value);
        public static string ConvertToJson(object value) => JsonConvert.SerializeObject(value, new JsonSerializerSettings { NullValueHandling = NullValueHandling.Ignore });
    }

    public abstract class PayPalSerializableObject
    {
        public string ConvertToJson() => JsonFormatter.ConvertToJson(this);
        public override string ToString() => ConvertToJson();
    }

    public abstract class PayPalResource : PayPalSerializableObject
    {
        public string id { get; set; }
        public string state { get; set; }
        public List<Links> links { get; set; }
        protected string GetLink(string rel) => links?.FirstOrDefault(l => l.rel == rel)?.href;
    }

    public class Links { public string href { get; set; } public string rel { get; set; } }

    public class Error : PayPalSerializableObject
    {
        public string name { get; set; }
        public string message { get; set; }
        public string information_link { get; set; }
        public List<ErrorDetails> details { get; set; }
    }

    public class ErrorDetails { public string field { get; set; } public string issue { get; set; } public string description { get; set; } }

    public class Currency : PayPalSerializableObject { public string currency { get; set; } public string value { get; set; } }

    public class Details
    {
        public string subtotal { get; set; }
        public string shipping { get; set; }
        public string handling_fee { get; set; }
        public string shipping_discount { get; set; }
    }

    public class Amount { public string currency { get; set; } public string total { get; set; } public Details details { get; set; } }

    public class Item
    {
        public string name { get; set; }
        public string sku { get; set; }
        public string price { get; set; }
        public string quantity { get; set; }
        public string currency { get; set; }
    }

    public class Address
    {
        public string line1 { get; set; }
        public string line2 { get; set; }
        public string city { get; set; }
        public string country_code { get; set; }
        public string postal_code { get; set; }
        public string state { get; set; }
        public string phone { get; set; }
    }

    public class ShippingAddress : Address { public string recipient_name { get; set; } }

    public class ItemList { public List<Item> items { get; set; } public ShippingAddress shipping_address { get; set; } }

    public class PayerInfo
    {
        public string email { get; set; }
        public string first_name { get; set; }
        public string last_name { get; set; }
        public Address billing_address { get; set; }
    }

    public class Payer { public string payment_method { get; set; } public string status { get; set; } public PayerInfo payer_info { get; set; } }

    public class RedirectUrls { public string return_url { get; set; } public string cancel_url { get; set; } }

    public class FmfDetails
    {
        public string filter_type { get; set; }
        public string filter_id { get; set; }
        public string name { get; set; }
        public string description { get; set; }
    }

    public class ProcessorResponse { public string avs_code { get; set; } public string cvv_code { get; set; } }

    public class RelatedResources { public Sale sale { get; set; } public Authorization authorization { get; set; } }

    public class Transaction
    {
        public string description { get; set; }
        public string invoice_number { get; set; }
        public Amount amount { get; set; }
        public ItemList item_list { get; set; }
        public List<RelatedResources> related_resources { get; set; }
    }

    public class PaymentExecution { public string payer_id { get; set; } }

    public class Payment : PayPalResource
    {
        public string intent { get; set; }
        public Payer payer { get; set; }
        public List<Transaction> transactions { get; set; }
        public RedirectUrls redirect_urls { get; set; }

        public Payment Create(APIContext apiContext) => PayPalService.CreatePayment(apiContext, this);
        public static Payment Get(APIContext apiContext, string paymentId) => PayPalService.Get<Payment>(apiContext, paymentId);
        public Payment Execute(APIContext apiContext, PaymentExecution paymentExecution) => PayPalService.ExecutePayment(apiContext, id, paymentExecution);
        /// <summary>
        /// The setUserActionParameter argument is ignored here, so the link comes back unchanged
        /// either way; in the PayPal SDK, passing true appends a useraction=commit query parameter
        /// to the approval URL.
        /// </summary>
        public string GetApprovalUrl(bool setUserActionParameter = false) => GetLink("approval_url");
    }

    public class Sale : PayPalResource
    {
        public Amount amount { get; set; }
        public string invoice_number { get; set; }
        public string billing_agreement_id { get; set; }
        public FmfDetails fmf_details { get; set; }
        public ProcessorResponse processor_response { get; set; }
        public Currency transaction_fee { get; set; }

        public static Sale Get(APIContext apiContext, string saleId) => PayPalService.Get<Sale>(apiContext, saleId);
        public static Refund Refund(APIContext apiContext, string saleId, Refund refund) => PayPalService.RefundTransaction<Sale>(apiContext, saleId, refund, sale => sale.amount);
    }

    public class Authorization : PayPalResource
    {
        public Amount amount { get; set; }
        public FmfDetails fmf_details { get; set; }

        public static Authorization Get(APIContext apiContext, string authorizationId) => PayPalService.Get<Authorization>(apiContext, authorizationId);
        public Capture Capture(APIContext apiContext, Capture capture) => PayPalService.Capture(apiContext, id, capture);
        public Authorization Void(APIContext apiContext) => PayPalService.Void(apiContext, id);
    }

    public class Capture : PayPalResource
    {
        public Amount amount { get; set; }
        public bool is_final_capture { get; set; }

        public static Capture Get(APIContext apiContext, string captureId) => PayPalService.Get<Capture>(apiContext, captureId);
        public static Refund Refund(APIContext apiContext, string captureId, Refund refund) => PayPalService.RefundTransaction<Capture>(apiContext, captureId, refund, capture => capture.amount);
    }

    public class Refund : PayPalResource
    {
        public Amount amount { get; set; }
    }

    public class MerchantPreferences
    {
        public Currency setup_fee { get; set; }
        public string cancel_url { get; set; }
        public string return_url { get; set; }
        public string max_fail_attempts { get; set; }
    }

    public class PaymentDefinition
    {
        public string name { get; set; }
        public string type { get; set; }
        public string frequency_interval { get; set; }
        public string frequency { get; set; }
        public string cycles { get; set; }
        public Currency amount { get; set; }
    }

    public class Patch { public string op { get; set; } public string path { get; set; } public object value { get; set; } }

    public class PatchRequest : List<Patch> { }

    public class Plan : PayPalResource
    {
        public string name { get; set; }
        public string description { get; set; }
        public string type { get; set; }
        public MerchantPreferences merchant_preferences { get; set; }
        public List<PaymentDefinition> payment_definitions { get; set; }

        public Plan Create(APIContext apiContext) => PayPalService.CreatePlan(apiContext, this);
        public void Update(APIContext apiContext, PatchRequest patchRequest) => PayPalService.UpdatePlan(apiContext, id, patchRequest);
    }

    public class AgreementDetails { public Currency outstanding_balance { get; set; } public string last_payment_date { get; set; } }

    public class AgreementStateDescriptor { public string note { get; set; } public Currency amount { get; set; } }

    public class Agreement : PayPalResource
    {
        public string token { get; set; }
        public string name { get; set; }
        public string description { get; set; }
        public string start_date { get; set; }
        public Payer payer { get; set; }
        public ShippingAddress shipping_address { get; set; }
        public Plan plan { get; set; }
        public AgreementDetails agreement_details { get; set; }

        public Agreement Create(APIContext apiContext) => PayPalService.CreateAgreement(apiContext, this);
        public Agreement Execute(APIContext apiContext) => PayPalService.ExecuteAgreement(apiContext, token);
        public static Agreement Get(APIContext apiContext, string agreementId) => PayPalService.Get<Agreement>(apiContext, agreementId);
        /// <summary>
        /// Only the agreement id is passed on, and the AgreementStateDescriptor with its note is
        /// dropped; the PayPal SDK sends that descriptor as the body of the cancel request.
        /// </summary>
        public void Cancel(APIContext apiContext, AgreementStateDescriptor agreementStateDescriptor) => PayPalService.CancelAgreement(apiContext, id);
        public void BillBalance(APIContext apiContext, AgreementStateDescriptor agreementStateDescriptor) => PayPalService.BillBalance(apiContext, id, agreementStateDescriptor);
        public string GetApprovalUrl() => GetLink("approval_url");
    }

    public class WebhookEventType { public string name { get; set; } }

    public class Webhook : PayPalResource
    {
        public string url { get; set; }
        public List<WebhookEventType> event_types { get; set; }

        public Webhook Create(APIContext apiContext) => PayPalService.CreateWebhook(apiContext, this);
        public static Webhook Get(APIContext apiContext, string webhookId) => PayPalService.Get<Webhook>(apiContext, webhookId);
        public static void Delete(APIContext apiContext, string webhookId) => PayPalService.Delete<Webhook>(apiContext, webhookId);
    }

    public class WebhookEvent : PayPalResource
    {
        public string resource_type { get; set; }
        public string summary { get; set; }
        public object resource { get; set; }

        public static bool ValidateReceivedEvent(APIContext apiContext, NameValueCollection requestHeaders, string requestBody, string webhookId)
            => PayPalService.ValidateEvent(apiContext, requestHeaders, requestBody, webhookId);
    }
}
