/*
 * Builds the PayPal REST API context used for calls to PayPal, and supplies the invariant number
 * format for amounts sent there. GetApiContext chooses the mode string from the sandbox flag and
 * fetches an OAuth access token with the client id and secret from the settings. It then returns a
 * context that holds that token, the same configuration and one fixed HTTP header.
 */
using PayPal.Api;
using System.Collections.Generic;
using System.Globalization;

namespace MelveVo.Plugin.Payments.PayPalPlus
{
    public class PaypalHelper
    {
        /// <summary>
        /// Session key of the executed PayPal payment that the processor turns into the order's payment
        /// </summary>
        public const string PayPalPaymentResultKey = "PayPalPlus.PaymentResult";

        /// <summary>
        /// Gets the number format of the amounts sent to PayPal
        /// </summary>
        public static NumberFormatInfo GetNumberFormatInfo()
        {
            return NumberFormatInfo.InvariantInfo;
        }

        public static APIContext GetApiContext(PayPalPlusPaymentSettings payPalPlusPaymentSettings)
        {
            var lsMode = payPalPlusPaymentSettings.UseSandbox
                ? Vvnv4LHqGupZ1gVRWy.f4JOABSlHiMCoa1Jwo.yJxsfnw2qa(1874)
                : Vvnv4LHqGupZ1gVRWy.f4JOABSlHiMCoa1Jwo.yJxsfnw2qa(1862);

            var config = new Dictionary<string, string>
            {
                { Vvnv4LHqGupZ1gVRWy.f4JOABSlHiMCoa1Jwo.yJxsfnw2qa(1892), payPalPlusPaymentSettings.ClientId },
                { Vvnv4LHqGupZ1gVRWy.f4JOABSlHiMCoa1Jwo.yJxsfnw2qa(1912), payPalPlusPaymentSettings.ClientSecret },
                { Vvnv4LHqGupZ1gVRWy.f4JOABSlHiMCoa1Jwo.yJxsfnw2qa(1940), lsMode }
            };
            // A new token is requested on each call, so each context costs one network round trip
            // before it can be used.
            var accessToken = new OAuthTokenCredential(config).GetAccessToken();
            var apiContext = new APIContext(accessToken) {Config = config};
            // The header dictionary may be null after construction, so it is created before the
            // header below is written.
            if (apiContext.HTTPHeaders == null)
                apiContext.HTTPHeaders = new Dictionary<string, string>();

            apiContext.HTTPHeaders[Vvnv4LHqGupZ1gVRWy.f4JOABSlHiMCoa1Jwo.yJxsfnw2qa(1952)] = Vvnv4LHqGupZ1gVRWy.f4JOABSlHiMCoa1Jwo.yJxsfnw2qa(2014);

            return apiContext;
        }
    }
}
