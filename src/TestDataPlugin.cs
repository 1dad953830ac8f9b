/*
 * Decides whether the plugin is registered for this shop by checking the serial number in the
 * PayPal Plus settings against the shop's URLs. The constructor runs RefreshRegister, which resets
 * the public state fields, reads and trims the serial, and calls GetLicInfo. GetLicInfo may read a
 * dated header from the serial, mark it expired against PluginLog.NopCommerceReleaseDate, or
 * accept one serial type without a URL match. Otherwise it normalizes each store URL, and then the
 * current host, through ConvertUrl. CheckKey encodes each result with Convert and compares it to
 * the rest of the serial.
 */
using Nop.Core;
using Nop.Core.Domain.Stores;
using Nop.Core.Infrastructure;
using Nop.Services.Stores;
using System;
using System.Linq;
using Nop.Services.Configuration;

namespace MelveVo.Plugin.Payments.PayPalPlus
{
    public class TestDataPlugin
    {
        private string licCode;
        public string StoreUrl;
        /// <summary>
        /// These hold the outcome of the last RefreshRegister. IsExpired is set only when a dated
        /// serial is too old.
        /// </summary>
        public bool IsRegisted, IsExpired;
        public string ErrorMessage;

        public TestDataPlugin()
        {
            ErrorMessage = "";
            RefreshRegister();
        }

        /// <summary>
        /// Can be called again after the serial setting changes. If no setting service resolves, it
        /// returns with IsRegisted false and an empty message.
        /// </summary>
        public void RefreshRegister()
        {
            StoreUrl = Vvnv4LHqGupZ1gVRWy.f4JOABSlHiMCoa1Jwo.yJxsfnw2qa(1452);
            IsRegisted = false;
            IsExpired = false;
            ErrorMessage = "";
            var settingService = Nop.Core.Infrastructure.EngineContext.Current.Resolve<Nop.Services.Configuration.ISettingService>();
            if (settingService == null) return;
            licCode = settingService.LoadSetting<PayPalPlusPaymentSettings>().SerialNumber;
            // A null or blank serial becomes empty so Trim is safe, and GetLicInfo then goes
            // straight to the URL comparison with an empty key.
            if (string.IsNullOrWhiteSpace(licCode)) licCode = "";
            licCode = licCode.Trim();
            GetLicInfo();
        }

        //레지스트레이트의 스토어URL 변환
        private string ConvertUrl(string inputValue)
        {
            // Lowercases and trims the input, strips leading and trailing markers and some
            // substrings, and drops the first four characters after a given prefix. A match with
            // one fixed value sets IsRegisted as a side effect.
            var url = (inputValue ?? Vvnv4LHqGupZ1gVRWy.f4JOABSlHiMCoa1Jwo.yJxsfnw2qa(1452)).Trim().ToLower();
            if (url.StartsWith(Vvnv4LHqGupZ1gVRWy.f4JOABSlHiMCoa1Jwo.yJxsfnw2qa(1472))) url = url.Substring(1);
            url = url.Replace(Vvnv4LHqGupZ1gVRWy.f4JOABSlHiMCoa1Jwo.yJxsfnw2qa(1478), "")
                .Replace(Vvnv4LHqGupZ1gVRWy.f4JOABSlHiMCoa1Jwo.yJxsfnw2qa(1496), "");
            if (url.EndsWith(Vvnv4LHqGupZ1gVRWy.f4JOABSlHiMCoa1Jwo.yJxsfnw2qa(1472))) url = url.Substring(0, url.Length - 1);
            if (url.StartsWith(Vvnv4LHqGupZ1gVRWy.f4JOABSlHiMCoa1Jwo.yJxsfnw2qa(1516)))
            {
                url = url.Substring(4, url.Length - 4);
            }
            // An empty result falls back to the same default used for null input, so callers never
            // get null.
            if (string.IsNullOrEmpty(url)) url = Vvnv4LHqGupZ1gVRWy.f4JOABSlHiMCoa1Jwo.yJxsfnw2qa(1452);
            if (url.Equals(Vvnv4LHqGupZ1gVRWy.f4JOABSlHiMCoa1Jwo.yJxsfnw2qa(1528))) IsRegisted = true;
            return url.Trim();
        }

        private void GetLicInfo()
        {
            // data is cut to the part after the 12-character header only when the dated header
            // passes every check; otherwise the full serial is compared.
            string data = licCode;
            string dateKey = "";
            if (!string.IsNullOrWhiteSpace(data)
                && data.StartsWith(Vvnv4LHqGupZ1gVRWy.f4JOABSlHiMCoa1Jwo.yJxsfnw2qa(1550))
                && data.Length >= 12)
            {
                // Characters 10 and 11 give the serial type. Only two type values take the dated
                // path, which reads positions 2-3, 4-5 and 6-9 as day, month and year.
                string ty = data.Substring(10, 2);
                if (ty.Equals(Vvnv4LHqGupZ1gVRWy.f4JOABSlHiMCoa1Jwo.yJxsfnw2qa(1558))
                    || ty.Equals(Vvnv4LHqGupZ1gVRWy.f4JOABSlHiMCoa1Jwo.yJxsfnw2qa(1566)))
                {
                    int year = 0, month = 0, day = 0;
                    if (!int.TryParse(data.Substring(2, 2), out day)
                        || !int.TryParse(data.Substring(4, 2), out month)
                        || !int.TryParse(data.Substring(6, 4), out year))
                    {
                        IsRegisted = false;
                        ErrorMessage = Vvnv4LHqGupZ1gVRWy.f4JOABSlHiMCoa1Jwo.yJxsfnw2qa(1574);
                    }
                    else if (day == 0 || month == 0 || year == 0)
                    {
                        IsRegisted = false;
                        ErrorMessage = Vvnv4LHqGupZ1gVRWy.f4JOABSlHiMCoa1Jwo.yJxsfnw2qa(1636);
                    }
                    else
                    {
                        // Fixed offsets are subtracted from each parsed field. An out-of-range
                        // result makes the DateTime constructor throw, and the catch turns that
                        // into the invalid-date error.
                        day -= 36;
                        month -= 32;
                        year -= 4136;
                        DateTime? licDate;
                        try
                        {
                            licDate = new DateTime(year, month, day);
                        }
                        catch
                        {
                            licDate = null;
                        }

                        if (!licDate.HasValue)
                        {
                            ErrorMessage = Vvnv4LHqGupZ1gVRWy.f4JOABSlHiMCoa1Jwo.yJxsfnw2qa(1698);
                            IsRegisted = false;
                        }
                        else
                        {
                            // The serial is expired when its date plus one year and two days is
                            // still before PluginLog.NopCommerceReleaseDate. Expiry does not
                            // return, so the URL checks below still run with the full serial and
                            // an empty dateKey.
                            var updateDate = licDate.Value.AddYears(1);
                            if (updateDate.AddDays(2) < PluginLog.NopCommerceReleaseDate)
                            {
                                ErrorMessage = Vvnv4LHqGupZ1gVRWy.f4JOABSlHiMCoa1Jwo.yJxsfnw2qa(1760);
                                IsRegisted = false;
                                IsExpired = true;
                            }
                            else
                            {
                                // This type counts as registered without a URL match. StoreUrl
                                // takes the first store's URL only when one is set; otherwise the
                                // code falls through to the URL checks.
                                if (ty.Equals(Vvnv4LHqGupZ1gVRWy.f4JOABSlHiMCoa1Jwo.yJxsfnw2qa(1566)))
                                {
                                    IsRegisted = true;
                                    var settings = EngineContext.Current.Resolve<IStoreService>().GetAllStores(true).FirstOrDefault();
                                    if (settings != null && !string.IsNullOrWhiteSpace(settings.Url))
                                    {
                                        StoreUrl = settings.Url;
                                        return;
                                    }
                                }
                                data = data.Substring(12);
                                // dateKey is put in front of the system name inside CheckKey, so
                                // the expected key changes with the serial's date.
                                dateKey = licDate.Value.ToString(Vvnv4LHqGupZ1gVRWy.f4JOABSlHiMCoa1Jwo.yJxsfnw2qa(1842));
                            }
                        }
                    }
                }
            }

            // Stores without a URL are skipped. StoreUrl keeps the last normalized URL tried, and
            // the loop stops at the first match.
            foreach (var s in EngineContext.Current.Resolve<IStoreService>().GetAllStores(true))
            {
                if (string.IsNullOrWhiteSpace(s.Url)) continue;
                StoreUrl = ConvertUrl(s.Url);
                if (CheckKey(StoreUrl.ToCharArray(), data, dateKey))
                {
                    IsRegisted = true;
                    break;
                }
            }

            if (IsRegisted) return;

            // When no store URL matches, the current request host is tried last.
            var actionContext = EngineContext.Current.Resolve<Nop.Core.IWebHelper>().GetStoreHost(false);
            StoreUrl = ConvertUrl(actionContext);
            if (CheckKey(StoreUrl.ToCharArray(), data, dateKey))
            {
                IsRegisted = true;
            }
        }

        /// <summary>
        /// Each output character is the last decimal digit of the XOR of a URL character with the
        /// key character at the same index. Once the key runs out, 'F' is used instead, so the
        /// result is as long as the URL. For example, 'a' (97) XOR 'F' (70) is 39, which gives '9'.
        /// </summary>
        private string Convert(char[] lpOldBuff, char[] lpKey)
        {
            string tx;
            short i;
            int iT;
            var sb = new System.Text.StringBuilder();
            for (i = 0; i < lpOldBuff.Length; i++)
            {
                if (i < lpKey.Length)
                {
                    iT = (lpOldBuff[i] ^ lpKey[i]);
                    tx = iT.ToString();
                }
                else
                {
                    iT = (lpOldBuff[i] ^ 'F');
                    tx = iT.ToString();
                }
                sb.Append(tx.Last());
            }
            return (sb.ToString());
        }

        /// <summary>
        /// Two keys are tried: the date prefix joined with PluginLog.SystemName2, then with
        /// PluginLog.SystemName2All. Case is ignored when comparing.
        /// </summary>
        private bool CheckKey(char[] lpOldBuff, string lpKey, string by)
        {
            if (Convert(lpOldBuff, (by + PluginLog.SystemName2).ToCharArray()
                ).Equals(lpKey, StringComparison.InvariantCultureIgnoreCase))
            {
                return (true);
            }
            if (Convert(lpOldBuff, (by + PluginLog.SystemName2All).ToCharArray()).Equals(lpKey, StringComparison.InvariantCultureIgnoreCase))
            {
                return (true);
            }
            return (false);
        }
    }
}
