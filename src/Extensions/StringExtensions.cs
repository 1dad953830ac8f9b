namespace MelveVo.Plugin.Payments.PayPalPlus.Extensions
{
    public static class StringExtensions
    {
        /// <summary>
        /// Escapes a value for use inside a JavaScript string literal
        /// </summary>
        public static string FixIllegalJavaScriptChars(this string value)
        {
            return value.Replace("\\", "\\\\").Replace("'", "\\'").Replace("\"", "\\\"").Replace("\r", "\\r").Replace("\n", "\\n").Replace("<", "\\u003c");
        }
    }
}
