// The example store's own pages, as nopCommerce has them, plainly: cart, checkout payment info,
// checkout completed, and the admin's order actions and plugin uninstall.
using Microsoft.AspNetCore.Mvc;
using Nop.Core;
using Nop.Core.Data;
using Nop.Core.Domain.Catalog;
using Nop.Core.Domain.Cms;
using Nop.Core.Domain.Orders;
using Nop.Core.Plugins;
using Nop.Services;
using Nop.Services.Cms;
using Nop.Services.Customers;
using Nop.Services.Orders;
using Nop.Services.Payments;
using Nop.Web.Framework.Infrastructure;
using Nop.Web.Framework.Mvc.Filters;

/// <summary>
/// Every action declares its own URL through attribute routes. The three admin actions carry
/// AuthorizeAdmin and share the "Order" view with the customer's completed page; ViewData["Admin"]
/// tells the two uses apart.
/// </summary>
public class StoreController : Controller
{
    private readonly IWorkContext _workContext;
    private readonly IStoreContext _storeContext;
    private readonly IRepository<Product> _products;
    private readonly OrderService _orderService;
    private readonly OrderProcessingService _orderProcessingService;
    private readonly EntityServices _entities;
    private readonly IOrderTotalCalculationService _orderTotals;

    public StoreController(IWorkContext workContext, IStoreContext storeContext, IRepository<Product> products, OrderService orderService,
        OrderProcessingService orderProcessingService, EntityServices entities, IOrderTotalCalculationService orderTotals)
    {
        _workContext = workContext; _storeContext = storeContext; _products = products; _orderService = orderService;
        _orderProcessingService = orderProcessingService; _entities = entities; _orderTotals = orderTotals;
    }

    /// <summary>
    /// This is rebuilt on each access from the current customer's items, keeping only the
    /// ShoppingCart type. Each use makes a fresh list, so ShoppingCart builds it up to three times.
    /// </summary>
    private List<ShoppingCartItem> Cart => _workContext.CurrentCustomer.ShoppingCartItems.Where(i => i.ShoppingCartType == ShoppingCartType.ShoppingCart).ToList();

    /// <summary>
    /// The home page model is every product row, with no paging or filter.
    /// </summary>
    [HttpGet("")]
    public IActionResult Index() => View(_products.Table.ToList());

    [HttpPost("cart/add/{productId:int}")]
    public IActionResult AddToCart(int productId, int quantity = 1)
    {
        // First throws InvalidOperationException when no product has that id, so an unknown id
        // fails the request instead of redirecting.
        var product = _products.Table.First(p => p.Id == productId);
        // The item goes straight into the customer's collection with the posted quantity. An
        // existing line for the same product is not merged, so adding it twice gives two items.
        _workContext.CurrentCustomer.ShoppingCartItems.Add(new ShoppingCartItem
        {
            Product = product, Quantity = quantity, StoreId = _storeContext.CurrentStore.Id,
            ShoppingCartType = ShoppingCartType.ShoppingCart, Customer = _workContext.CurrentCustomer
        });
        // The action redirects to the named cart route instead of rendering, so refreshing the
        // cart page does not repeat the post.
        return RedirectToRoute("ShoppingCart");
    }

    [HttpGet("cart", Name = "ShoppingCart")]
    public IActionResult ShoppingCart()
    {
        // An empty cart shows 0 without calling the calculator. Otherwise the total includes, by
        // default, the selected payment method's handling fee, and the five out values for
        // discounts, gift cards and reward points are discarded.
        ViewData["Total"] = Cart.Any() ? _orderTotals.GetShoppingCartTotal(Cart, out _, out _, out _, out _, out _) : 0m;
        return View("Cart", Cart);
    }

    /// <summary>The payment-info step: the customer has chosen the plugin's payment method.</summary>
    [HttpGet("checkout/paymentinfo")]
    [HttpGet("{language}/checkout/paymentinfo")]
    public IActionResult PaymentInfo([FromServices] IEnumerable<IPaymentMethod> paymentMethods, [FromServices] IEnumerable<IWidgetPlugin> widgets,
        [FromServices] PaymentService paymentService, [FromServices] WidgetSettings widgetSettings)
    {
        // An empty cart goes back to the cart page before any attribute is saved.
        if (!Cart.Any())
            return RedirectToRoute("ShoppingCart");
        // First throws when no payment method is registered.
        var paymentMethod = paymentMethods.First();
        // This saves the method as the customer's selected payment method for this store, which is
        // what makes later cart totals add that method's handling fee.
        _entities.SaveAttribute(_workContext.CurrentCustomer, NopCustomerDefaults.SelectedPaymentMethodAttribute, paymentMethod.PluginDescriptor.SystemName, _storeContext.CurrentStore.Id);
        // Resolving the method through the payment service gives the view null when the system
        // name is not among the active payment methods.
        ViewData["PaymentMethod"] = paymentService.LoadActivePaymentMethod(paymentMethod.PluginDescriptor.SystemName);
        ViewData["Zone"] = PublicWidgetZones.BodyEndHtmlTagBefore;
        // Only widgets that are active in the widget settings and also declare the
        // BodyEndHtmlTagBefore zone reach the view, together with that zone name.
        ViewData["Widgets"] = widgets.Where(w => widgetSettings.ActiveWidgetSystemNames.Contains(w.PluginDescriptor.SystemName)
                                                 && w.GetWidgetZones().Contains(PublicWidgetZones.BodyEndHtmlTagBefore)).ToList();
        return View(Cart);
    }

    /// <summary>
    /// The order is shown only when it exists and belongs to the current customer. A missing order
    /// and another customer's order both redirect to the cart in the same way.
    /// </summary>
    [HttpGet("checkout/completed/{orderId:int}", Name = "CheckoutCompleted")]
    public IActionResult Completed(int orderId) => _orderService.GetOrderById(orderId) is { } order && order.CustomerId == _workContext.CurrentCustomer.Id
        ? View("Order", order) : RedirectToRoute("ShoppingCart");

    [AuthorizeAdmin]
    [HttpGet("Admin/Order/{id:int}")]
    public IActionResult Order(int id)
    {
        ViewData["Admin"] = true;
        // This is the recurring payment started by this order, or null when it started none.
        ViewData["RecurringPayment"] = _orderService.SearchRecurringPayments(initialOrderId: id).FirstOrDefault();
        // An unknown id gives a null order, and the view receives a null model.
        return View("Order", _orderService.GetOrderById(id));
    }

    /// <summary>Admin order actions: capture, void, refund (full, or partial with an amount), cancelrecurring.</summary>
    [AuthorizeAdmin]
    [HttpPost("Admin/Order/{id:int}/{operation}")]
    public IActionResult OrderAction(int id, string operation, decimal? amount)
    {
        var order = _orderService.GetOrderById(id);
        // Each known operation yields the order processing service's list of error strings, and
        // the posted amount goes to Refund unchanged. An unknown operation gives a one-item error
        // list instead of throwing. For cancelrecurring, First throws if the order started no
        // recurring payment.
        var errors = operation switch
        {
            "capture" => _orderProcessingService.Capture(order),
            "void" => _orderProcessingService.Void(order),
            "refund" => _orderProcessingService.Refund(order, amount),
            "cancelrecurring" => _orderProcessingService.CancelRecurringPayment(_orderService.SearchRecurringPayments(initialOrderId: id).First()),
            _ => new List<string> { "Unknown action " + operation }
        };
        ViewData["Errors"] = errors;
        // Calling Order directly instead of redirecting keeps the errors in ViewData. It also
        // reloads the order and its recurring payment after the operation.
        return Order(id);
    }

    [AuthorizeAdmin]
    [HttpPost("Admin/Plugin/Uninstall")]
    public IActionResult Uninstall([FromServices] IEnumerable<IPlugin> plugins)
    {
        // Only plugins whose descriptor is marked installed are uninstalled; the rest are skipped.
        foreach (var plugin in plugins.Where(p => p.PluginDescriptor.Installed))
            plugin.Uninstall();
        // The message lists the system name of every injected plugin, including those skipped
        // above as not installed.
        return Content("Uninstalled: " + string.Join(", ", plugins.Select(p => p.PluginDescriptor.SystemName)));
    }
}
