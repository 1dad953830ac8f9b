using Nop.Core;
using System;

namespace MelveVo.Plugin.Payments.PayPalPlus
{
    /// <summary>
    /// Represents plugin log allows obtain system name and released date
    /// </summary>
    public abstract class PluginLog
    {
        #region Properties

        /// <summary>
        /// Gets system name
        /// </summary>
        public static string SystemName => "MelveVo.PalPal";

        /// <summary>
        /// Gets a plugin system name two
        /// </summary>
        public static string SystemName2 => "MelveVo.PalPal2";

        /// <summary>
        /// Gets a plugin system name Two
        /// </summary>
        public static string SystemName2All => "MelveVo.PalPal2All";

        /// <summary>
        /// Gets a plugin system name Three
        /// </summary>
        public static string SystemName3 => "MelveVo.PalPal3";

        /// <summary>
        /// Gets the path of the plugin's views
        /// </summary>
        public static string ViewPath => "~/Views/PaymentPayPalPlus/";

        /// <summary>
        /// Gets the configuration view path
        /// </summary>
        public static string ConfigurationViewPath => ViewPath + "Configure.cshtml";

        /// <summary>
        /// Gets the folder name of the locale resource files (under ~/Plugins/)
        /// </summary>
        public static string ResourceFile => "Plugin.Payments.PayPalPlus";

        /// <summary>
        /// Gets nopCommerce versions and its released dates, for more flexibility it returns the object of DataTime.UtcNow as default 
        /// </summary>
        public static DateTime NopCommerceReleaseDate
        {
            // Looked up by exact string match on the running version, so "4.2" would not match the
            // "4.20" case.
            get
            {
                // Read on every access; nothing is stored between reads.
                string nopCommerceVersion = NopVersion.CurrentVersion;

                switch (nopCommerceVersion)
                {
                    case "3.02":
                        return new DateTime(2016, 8, 3);
                    case "3.01.0.0":
                        return new DateTime(2015, 12, 7);
                    case "3.10.0.0":
                        return new DateTime(2013, 5, 4);
                    case "3.06":
                        return new DateTime(2013, 1, 5);
                    case "4.1":
                        return new DateTime(2013, 7, 30);
                    case "3.05":
                        return new DateTime(2018, 7, 27);
                    case "3.03":
                        return new DateTime(2014, 7, 17);
                    case "4.20":
                        return new DateTime(2014, 12, 8);
                    case "3.20":
                        return new DateTime(2012, 11, 29);
                    case "4.30":
                        return new DateTime(2014, 4, 3);
                    case "4.40.2":
                        return new DateTime(2012, 8, 23);
                    case "3.90.51.1":
                        return new DateTime(2017, 3, 15);
                    case "3.90.20.1":
                        return new DateTime(2015, 6, 15);
                    case "4.90":
                        return new DateTime(2012, 7, 1);
                    case "3.0.0.0":
                        return new DateTime(2017, 11, 9);
                    case "3.00":
                        return new DateTime(2013, 12, 9);
                    // Unknown versions get the current UTC time, so the value differs on every
                    // read and must not be compared or cached as a fixed release date.
                    default:
                        return DateTime.UtcNow;
                }
            }
        }

        #endregion Properties
    }
}
