// The example store: a short program that does nopCommerce's part for the PayPal Plus plugin and no
// more. The host services are the in-memory stand-ins of stubs/Nop; PayPal is the stand-in of stubs/PayPal.
using Autofac;
using Autofac.Extensions.DependencyInjection;
using MelveVo.Plugin.Payments.PayPalPlus;
using Nop.Core.Data;
using Nop.Core.Domain.Catalog;
using Nop.Core.Domain.Common;
using Nop.Core.Domain.Customers;
using Nop.Core.Domain.Directory;
using Nop.Core.Domain.Localization;
using Nop.Core.Domain.Stores;
using Nop.Services;
using Nop.Web.Framework.Infrastructure;

var pluginAssembly = typeof(PayPalPlusPaymentProcessor).Assembly;
var builder = WebApplication.CreateBuilder(args);
// The address matches the Url of the seeded store.
builder.WebHost.UseUrls("http://127.0.0.1:5000");
builder.AddNop(pluginAssembly);
var app = builder.Build();
// Seed writes through the Autofac root scope after Build, so the repositories it fills are the
// same single instances that later requests resolve.
Seed(app.Services.GetAutofacRoot());
app.UseNop(pluginAssembly);
app.Run();

// one store, currency, language, customer and two products
static void Seed(ILifetimeScope root)
{
    // Each repository starts empty, so the first row inserted gets Id 1. The store, currency and
    // language here all become Id 1, and the settings and resources below refer to them by that
    // number.
    root.Resolve<MemoryRepository<Store>>().Insert(new Store { Url = "http://127.0.0.1:5000/" });
    root.Resolve<MemoryRepository<Currency>>().Insert(new Currency { CurrencyCode = "EUR" });
    // PrimaryStoreCurrencyId 1 points at the EUR currency just inserted.
    root.Resolve<SettingService>().SaveSetting(new CurrencySettings { PrimaryStoreCurrencyId = 1 });
    root.Resolve<MemoryRepository<Language>>().Insert(new Language { LanguageCulture = "en-US" });
    var resources = root.Resolve<MemoryRepository<LocaleStringResource>>();
    // Both resources belong to the language with Id 1, the en-US row above.
    resources.Insert(new LocaleStringResource { LanguageId = 1, ResourceName = "Admin.Plugins.Saved", ResourceValue = "The plugin settings have been saved." });
    resources.Insert(new LocaleStringResource { LanguageId = 1, ResourceName = "Checkout.PaymentError", ResourceValue = "Payment error" });
    // A local factory, called once for billing and once for shipping, so the customer gets two
    // separate Address objects; CountryId 1 matches the Id of the Country set on the same address.
    Address NewAddress() => new Address
    {
        FirstName = "Max", LastName = "Mustermann", Email = "max@example.com", CountryId = 1,
        Country = new Country { Id = 1, TwoLetterIsoCode = "DE" },
        StateProvince = new StateProvince { Abbreviation = "BE" },
        City = "Berlin", Address1 = "Unter den Linden 1", ZipPostalCode = "10117", PhoneNumber = "+49 30 1234567"
    };
    // The customer gets Id 1, and no shopping cart items are seeded for it.
    root.Resolve<MemoryRepository<Customer>>().Insert(new Customer { IsRegistered = true, BillingAddress = NewAddress(), ShippingAddress = NewAddress() });
    var products = root.Resolve<MemoryRepository<Product>>();
    // A shippable product at 12.50, which takes the one-off payment path when ordered alone.
    products.Insert(new Product { Name = "PayPal mug", Sku = "MUG-1", Price = 12.50m, IsShipEnabled = true });
    // A recurring product at 20 per cycle, billed every 1 month for 12 cycles, so an order of it
    // alone takes the recurring payment path.
    products.Insert(new Product
    {
        Name = "Coffee subscription", Sku = "SUB-1", Price = 20m, IsRecurring = true,
        RecurringCycleLength = 1, RecurringCyclePeriod = RecurringProductCyclePeriod.Months, RecurringTotalCycles = 12
    });
}

public partial class Program { }
