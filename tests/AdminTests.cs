/*
 * Exercises the plugin's admin side against a freshly started store: the state left by install,
 * the Configure page and its save, webhook creation at PayPal, the debug log download and clear,
 * uninstall, and the mapping of PayPal state words to payment status. Each test opens its own
 * StoreHost and drives it through HTTP requests to admin routes. It then checks the outcome in the
 * returned HTML and in what the store persisted, read back through resolved services or PayPal's
 * API. Tests that call PayPal first post Configure so the settings hold the test credentials.
 */
using MelveVo.Plugin.Payments.PayPalPlus;
using MelveVo.Plugin.Payments.PayPalPlus.Services;
using Nop.Core.Data;
using Nop.Core.Domain.Cms;
using Nop.Core.Domain.Localization;
using Nop.Core.Domain.Payments;
using Nop.Services;
using PayPal.Api;

/// <summary>Install, Configure, save, webhook, debug log, uninstall.</summary>
public class AdminTests
{
    /// <summary>
    /// Reads a locale string straight from the repository table by exact resource name and returns
    /// null when no row matches; the uninstall test relies on that null to show a string was
    /// removed.
    /// </summary>
    private static string Resource(StoreHost store, string name) =>
        store.Resolve<IRepository<LocaleStringResource>>().Table.FirstOrDefault(r => r.ResourceName == name)?.ResourceValue;

    [Fact]
    public void Install_reads_the_locale_xml_saves_defaults_and_activates_the_plugin()
    {
        // No Configure post here, so every assertion checks the state installation alone leaves:
        // the sandbox on and the Germany API mode.
        using var store = new StoreHost();
        Assert.Equal("Client ID", Resource(store, "Admin.MelveVo.Plugin.Payments.PayPalPlus.ClientId"));
        Assert.True(store.Settings.UseSandbox);
        Assert.Equal(PayPalAPIMode.Germany, store.Settings.APIMode);
        // The plugin must appear under the system name MelveVo.PalPal in both the active payment
        // methods and the active widgets; the uninstall test asserts the reverse.
        Assert.Contains("MelveVo.PalPal", store.Resolve<SettingService>().LoadSetting<PaymentSettings>().ActivePaymentMethodSystemNames);
        Assert.Contains("MelveVo.PalPal", store.Resolve<SettingService>().LoadSetting<WidgetSettings>().ActiveWidgetSystemNames);
    }

    [Fact]
    public async Task Configure_page_shows_localized_labels_values_and_the_unregistered_licence()
    {
        using var store = new StoreHost();
        var processor = store.Resolve<PayPalPlusPaymentProcessor>();
        // The URL is taken from the processor itself, so the test requests the route the plugin
        // reports for its configuration page.
        var (response, page) = await store.Get(processor.GetConfigurationPageUrl());
        response.EnsureSuccessStatusCode();
        Assert.Contains("<label for=\"ClientId\">Client ID</label>", page);
        // The checked attribute shows that the install default UseSandbox = true is rendered into
        // the form.
        Assert.Contains("<input checked=\"checked\" data-val=\"true\" data-val-required=\"The Use sandbox field is required.\" id=\"UseSandbox\"", page);
        Assert.Contains("The plugin is not registered for this store.", page);
        Assert.Contains("127.0.0.1:5000 (unregistered)", page);
    }

    [Fact]
    public async Task Save_stores_every_field_shows_it_again_and_the_licence_reads_the_serial_number()
    {
        using var store = new StoreHost();
        // Every form field is overridden here. The serial number carries surrounding spaces, and
        // the assertion below expects it stored trimmed. APIModeId 2 and TransactModeId 1 read
        // back as Brazil and Authorize.
        var (_, page) = await store.Configure(("ClientId", "my-client"), ("ClientSecret", "my-secret"), ("APIModeId", "2"), ("TransactModeId", "1"),
            ("WebhookId", "WH-1"), ("UseSandbox", "false"), ("AdditionalFee", "2.5"), ("AdditionalFeePercentage", "true"), ("ShowConfirmPage", "true"),
            ("IgnoreOrderItems", "true"), ("DescriptionTransaction", "Shop order"), ("showDebugInfo", "true"), ("SerialNumber", " PP00000000SS "));
        Assert.Contains("The plugin settings have been saved.", page);
        Assert.Contains("value=\"my-client\"", page);
        // The page rendered after saving shows Brazil as the selected API mode option.
        Assert.Contains("<option selected=\"selected\" value=\"2\">Brazil</option>", page);
        var settings = store.Settings;
        Assert.Equal(("my-client", "my-secret", PayPalAPIMode.Brazil, TransactMode.Authorize, "WH-1"),
            (settings.ClientId, settings.ClientSecret, settings.APIMode, settings.TransactMode, settings.WebhookId));
        Assert.Equal((false, 2.5m, true, true, true, "Shop order", true, "PP00000000SS"),
            (settings.UseSandbox, settings.AdditionalFee, settings.AdditionalFeePercentage, settings.ShowConfirmPage, settings.IgnoreOrderItems,
             settings.DescriptionTransaction, settings.showDebugInfo, settings.SerialNumber));

        // a serial number of the right form but without a date stays unregistered
        var licence = new TestDataPlugin();
        Assert.False(licence.IsRegisted);
        Assert.Equal("The serial number has no date", licence.ErrorMessage);
        // Even with a serial number saved, the page still reports the store as unregistered.
        Assert.Contains("The plugin is not registered for this store.", page);
    }

    [Fact]
    public async Task Create_webhook_registers_the_webhook_url_and_stores_its_id()
    {
        using var store = new StoreHost();
        await store.Configure();
        // Only the createwebhook key is posted; the credentials come from the Configure call just
        // before.
        var (_, page) = await store.Post("/Admin/PayPalPlusSettings/Configure", new Dictionary<string, string> { ["createwebhook"] = "" });
        var webhookId = store.Settings.WebhookId;
        Assert.Contains($"value=\"{webhookId}\"", page);
        // The webhook is looked up at PayPal by the stored id, and its URL must point at the
        // store's webhook route on the client's base address.
        Assert.Equal("http://127.0.0.1/Plugins/PaymentPayPalPlus/Webhook", Webhook.Get(store.PayPal, webhookId).url);
    }

    [Fact]
    public async Task Create_webhook_refused_by_paypal_shows_the_error_and_logs_it()
    {
        using var store = new StoreHost();
        // An empty client id makes PayPal refuse authentication, which is the failure this test
        // needs.
        await store.Configure(("ClientId", ""));
        var (_, page) = await store.Post("/Admin/PayPalPlusSettings/Configure", new Dictionary<string, string> { ["createwebhook"] = "" });
        Assert.Contains("The webhook could not be created at PayPal.", page);
        // Assert.Empty needs a non-null string: the Configure post saved WebhookId as empty, and
        // the refused request leaves it that way.
        Assert.Empty(store.Settings.WebhookId);
        Assert.Contains(store.Resolve<Logger>().Entries, e => e.Contains("AUTHENTICATION_FAILURE"));
    }

    [Fact]
    public async Task Debug_log_downloads_after_plugin_work_and_clears()
    {
        using var store = new StoreHost();
        await store.Configure(("showDebugInfo", "true"));
        // Clearing first leaves only the lines written by the payment below, so the assertion
        // cannot be met by earlier entries.
        await store.Get("/Admin/PayPalPlusSettings/ClearLogFile");
        await store.PayWithPayPal(1);
        var (download, log) = await store.Get("/Admin/PayPalPlusSettings/GetLogFile");
        Assert.Equal("text/plain", download.Content.Headers.ContentType.MediaType);
        Assert.Contains("Payment execution details", log);

        var (cleared, _) = await store.Get("/Admin/PayPalPlusSettings/ClearLogFile");
        // The client follows the redirect ClearLogFile answers with, so the final request URI ends
        // at the Configure page.
        Assert.EndsWith("/Configure", cleared.RequestMessage.RequestUri.AbsolutePath);
        Assert.DoesNotContain("Payment execution details", (await store.Get("/Admin/PayPalPlusSettings/GetLogFile")).Body);
    }

    [Fact]
    public async Task Uninstall_removes_masked_strings_the_webhook_and_settings_and_deactivates()
    {
        using var store = new StoreHost();
        await store.Configure();
        await store.Post("/Admin/PayPalPlusSettings/Configure", new Dictionary<string, string> { ["createwebhook"] = "" });
        // The API context is built from the settings on each access, so it is captured before
        // uninstall removes the credentials needed to look the webhook up afterwards.
        var context = store.PayPal;
        var webhookId = store.Settings.WebhookId;

        var (response, _) = await store.Post("/Admin/Plugin/Uninstall", new Dictionary<string, string>());
        response.EnsureSuccessStatusCode();
        Assert.Null(Resource(store, "Plugins.Payment.PayPalStandard.PaymentMethodDescription"));
        // After uninstall the webhook id no longer exists at PayPal, and looking it up throws a
        // ConnectionException.
        Assert.Throws<PayPal.ConnectionException>(() => Webhook.Get(context, webhookId));
        // With the settings removed, ClientId reads back as null.
        Assert.Null(store.Settings.ClientId);
        Assert.DoesNotContain("MelveVo.PalPal", store.Resolve<SettingService>().LoadSetting<PaymentSettings>().ActivePaymentMethodSystemNames);
        Assert.DoesNotContain("MelveVo.PalPal", store.Resolve<SettingService>().LoadSetting<WidgetSettings>().ActiveWidgetSystemNames);
    }

    [Theory]
    [InlineData("completed", PaymentStatus.Paid)]
    [InlineData("partially_refunded", PaymentStatus.PartiallyRefunded)]
    [InlineData("voided", PaymentStatus.Voided)]
    [InlineData(null, PaymentStatus.Pending)]
    public void Payment_status_follows_paypal_state_words(string state, PaymentStatus status)
    {
        using var store = new StoreHost();
        // GetPaymentStatus maps PayPal's lowercase state words; a null state gives Pending, as the
        // last case shows.
        Assert.Equal(status, store.Resolve<IPayPalPlusService>().GetPaymentStatus(state));
    }
}
