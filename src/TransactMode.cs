namespace MelveVo.Plugin.Payments.PayPalPlus
{
    /// <summary>
    /// Represents the payment intent: sale (authorize and capture at once) or authorize only
    /// </summary>
    public enum TransactMode
    {
        AuthorizeAndCapture = 0,
        /// <summary>
        /// Authorize only: the payment is captured later, in a separate step.
        /// </summary>
        Authorize = 1
    }
}
