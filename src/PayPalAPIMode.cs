namespace MelveVo.Plugin.Payments.PayPalPlus
{
    /// <summary>
    /// Represents the PayPal PLUS country the payment wall is shown for
    /// </summary>
    public enum PayPalAPIMode
    {
        /// <summary>
        /// The numbers are fixed explicitly, so adding a country must not reuse or shift an
        /// existing value.
        /// </summary>
        Germany = 0,
        Mexico = 1,
        Brazil = 2
    }
}
