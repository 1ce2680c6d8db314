using System;
using System.Net.Http;
using System.Threading.Tasks;
using Newtonsoft.Json.Linq;

namespace TORBETOR.SDK.Kernel.Utilities
{
    /// <summary>
    /// Asks the connected-services registration service about a site's licence.
    /// </summary>
    public static class ScsHelper
    {
        private const string RegistrationUrl = "https://connectedservices.example/";

        /// <summary>
        /// True only when the registration service accepts the site code for the product
        /// (AuthCode "1"). Any other answer or failure counts as not valid.
        /// </summary>
        public static async Task<bool> IsValidSitecode(string siteCode, int productId)
        {
            try
            {
                using (var httpClient = new HttpClient { Timeout = TimeSpan.FromSeconds(10) })
                {
                    var json = await httpClient.GetStringAsync(
                        $"{RegistrationUrl}serv/jservices.svc/GetRegSerial2/{Uri.EscapeDataString(siteCode ?? string.Empty)}/{productId}/WEB");
                    return (string)JObject.Parse(json).GetValue("AuthCode", StringComparison.OrdinalIgnoreCase) == "1";
                }
            }
            catch (Exception ex)
            {
                Logs.LogExceptionEventViewer(ex.ProcessException());
                return false;
            }
        }
    }
}
