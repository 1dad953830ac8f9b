/*
 * Starts the example store in memory for one test and gives it a shopper's HTTP client at
 * 127.0.0.1. Helpers read state through the store's Autofac container and PayPal's API. A test
 * usually posts the Configure form first, then adds products and opens the payment-info step, then
 * follows the approval link taken from that page. Each instance owns its factory and client and
 * disposes both.
 */
using System.Net;
using System.Text.RegularExpressions;
using Autofac;
using Autofac.Extensions.DependencyInjection;
using MelveVo.Plugin.Payments.PayPalPlus;
using Microsoft.AspNetCore.Mvc.Testing;
using Nop.Core.Domain.Orders;
using Nop.Services;
using PayPal.Api;

[assembly: CollectionBehavior(DisableTestParallelization = true)]

/// <summary>The example store, started fresh for a test, with a shopper's browser on 127.0.0.1.</summary>
public sealed class StoreHost : IDisposable
{
    /// <summary>
    /// Each instance builds its own WebApplicationFactory, so every test works against a newly
    /// started store.
    /// </summary>
    private readonly WebApplicationFactory<Program> _factory = new WebApplicationFactory<Program>();

    public StoreHost()
    {
        Client = _factory.CreateClient(new WebApplicationFactoryClientOptions { BaseAddress = new Uri("http://127.0.0.1") });
    }

    public HttpClient Client { get; }

    /// <summary>
    /// Resolves from the Autofac root lifetime scope of the running store, outside any request.
    /// </summary>
    public T Resolve<T>() where T : notnull => _factory.Services.GetAutofacRoot().Resolve<T>();

    /// <summary>
    /// LoadSetting runs on every read, so each access returns the values as they are stored at that
    /// moment.
    /// </summary>
    public PayPalPlusPaymentSettings Settings => Resolve<SettingService>().LoadSetting<PayPalPlusPaymentSettings>();

    /// <summary>
    /// Built from the current settings on each access; a test that needs the context after
    /// uninstall captures it beforehand.
    /// </summary>
    public APIContext PayPal => PaypalHelper.GetApiContext(Settings);

    public Order Order(int id) => Resolve<OrderService>().GetOrderById(id);

    public async Task<(HttpResponseMessage Response, string Body)> Get(string url)
    {
        var response = await Client.GetAsync(url);
        return (response, await response.Content.ReadAsStringAsync());
    }

    public async Task<(HttpResponseMessage Response, string Body)> Post(string url, IDictionary<string, string> form)
    {
        var response = await Client.PostAsync(url, new FormUrlEncodedContent(form));
        return (response, await response.Content.ReadAsStringAsync());
    }

    /// <summary>Saves the Configure form: working credentials and the install defaults, with the changes given.</summary>
    public Task<(HttpResponseMessage Response, string Body)> Configure(params (string Name, string Value)[] changes)
    {
        // The defaults are the install settings with the test credentials; the save key is posted
        // as the submit button's name.
        var form = new Dictionary<string, string>
        {
            ["ClientId"] = "client", ["ClientSecret"] = "secret", ["APIModeId"] = "0", ["TransactModeId"] = "0", ["WebhookId"] = "",
            ["UseSandbox"] = "true", ["AdditionalFee"] = "0", ["AdditionalFeePercentage"] = "false", ["ShowConfirmPage"] = "false",
            ["IgnoreOrderItems"] = "false", ["DescriptionTransaction"] = "", ["showDebugInfo"] = "false", ["SerialNumber"] = "", ["save"] = ""
        };
        // Each given change overrides the default of the same field name, and names not among the
        // defaults are added.
        foreach (var (name, value) in changes)
            form[name] = value;
        return Post("/Admin/PayPalPlusSettings/Configure", form);
    }

    /// <summary>Puts products in the cart and opens the checkout payment-info step.</summary>
    public async Task<string> PaymentInfo(params int[] productIds)
    {
        foreach (var productId in productIds)
            await Post($"/cart/add/{productId}", new Dictionary<string, string>());
        // The iso:en route prefix is what makes the library widget render.
        return (await Get("/iso:en/checkout/paymentinfo")).Body;
    }

    /// <summary>The PayPal approval url of the payment-info page.</summary>
    public static string ApprovalUrl(string page) =>
        WebUtility.HtmlDecode(Regex.Match(page, "id=\"paypalplus-approval\" href=\"([^\"]+)\"").Groups[1].Value);

    /// <summary>
    /// Takes the value after name= up to the next &amp;; an absent parameter gives an empty string.
    /// </summary>
    public static string Query(string url, string name) => Regex.Match(url, name + "=([^&]+)").Groups[1].Value;

    /// <summary>Checks out at PayPal: approval and PayPal's redirect back to the store.</summary>
    public async Task<(HttpResponseMessage Response, string Body)> PayWithPayPal(params int[] productIds) =>
        await Get(ApprovalUrl(await PaymentInfo(productIds)));

    public void Dispose()
    {
        // The client is disposed before the factory that created it.
        Client.Dispose();
        _factory.Dispose();
    }
}
