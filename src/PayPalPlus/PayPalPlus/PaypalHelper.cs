using PayPal.Api;
using System.Collections.Generic;

namespace MelveVo.Plugin.Payments.PayPalPlus
{
    public class PaypalHelper
    {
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
            var accessToken = new OAuthTokenCredential(config).GetAccessToken();
            var apiContext = new APIContext(accessToken) {Config = config};
            if (apiContext.HTTPHeaders == null)
                apiContext.HTTPHeaders = new Dictionary<string, string>();

            apiContext.HTTPHeaders[Vvnv4LHqGupZ1gVRWy.f4JOABSlHiMCoa1Jwo.yJxsfnw2qa(1952)] = Vvnv4LHqGupZ1gVRWy.f4JOABSlHiMCoa1Jwo.yJxsfnw2qa(2014);

            return apiContext;
        }
    }
}
