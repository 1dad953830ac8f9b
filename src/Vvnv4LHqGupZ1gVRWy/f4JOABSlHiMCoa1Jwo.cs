/*
 * Looks up the plugin's fixed strings by an integer offset through one switch, with each known
 * offset mapped to a single literal. Callers must pass exactly one of the listed offsets.
 */
namespace Vvnv4LHqGupZ1gVRWy
{
    /// <summary>
    /// The plugin's string table: a string by its byte offset
    /// </summary>
    public static class f4JOABSlHiMCoa1Jwo
    {
        public static string yJxsfnw2qa(int offset)
        {
            switch (offset)
            {
                case 1452: return "no-store";
                case 1472: return "/";
                case 1478: return "http://";
                case 1496: return "https://";
                case 1516: return "www.";
                case 1528: return "localhost";
                case 1550: return "PP";
                case 1558: return "SS";
                case 1566: return "AS";
                case 1574: return "Invalid serial number format.";
                case 1636: return "The serial number has no date";
                case 1698: return "Serial number date is invalid";
                case 1760: return "Serial number expired for this version.";
                case 1842: return "ddMMyyyy";
                case 1862: return "live";
                case 1874: return "sandbox";
                case 1892: return "clientId";
                case 1912: return "clientSecret";
                case 1940: return "mode";
                case 1952: return "PayPal-Partner-Attribution-Id";
                case 2014: return "MelveVo_Cart_PayPalPlus";
                // Any offset not listed gives the empty string rather than an error, so a wrong
                // offset shows up only as an empty value at the caller.
                default: return "";
            }
        }
    }
}
