namespace MelveVo.Plugin.Payments.PayPalPlus
{
    /// <summary>
    /// Names of the route values the plugin reads
    /// </summary>
    public static class RouteValueName
    {
        /// <summary>
        /// Key of the route value holding the language code.
        /// </summary>
        public const string LanguageCode = "language";
    }
}
