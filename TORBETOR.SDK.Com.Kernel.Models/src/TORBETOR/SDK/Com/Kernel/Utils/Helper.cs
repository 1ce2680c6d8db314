/*
 * Holds helpers that talk to a remote service over HTTP. IsTORBETORSyncActive reads a value from
 * the current user's registry and builds a service URL from it. It then fetches a RegSerial
 * through ExecuteApi and reports whether its AuthCode equals "1". IsConnectedToInternet treats any
 * HTTP response from the given URL as proof of connectivity.
 */
using System;
using System.Net.Http;
using System.Threading.Tasks;
using Microsoft.Win32;
using Newtonsoft.Json;

namespace TORBETOR.SDK.Com.Kernel.Utils
{
    /// <summary>
    /// This is the shape of the JSON that ExecuteApi deserializes for the sync check. Only AuthCode
    /// is read in this file.
    /// </summary>
    class RegSerial
    {
        public string SerialNo { get; set; }

        public string AuthCode { get; set; }

        public string IP { get; set; }

        public DateTime DateRequested { get; set; }

        public DateTime DateCreated { get; set; }

        public string AccessCode { get; set; }

        public string AccountNo { get; set; }

        public int TreeID { get; set; }

        public int ProductID { get; set; }

        public string JSONData { get; set; }
    }

    class Helper
    {
        internal static bool IsTORBETORSyncActive(string ReqURL)
        {
            try
            {
                string strRegGUID = "0";
                RegistryKey rk = Registry.CurrentUser;
                RegistryKey sk1 = rk.OpenSubKey(@"SOFTWARE\Connected Services");

                object objTORBETORIndict = sk1.GetValue("TORBETORIndicator");
                sk1.Close();
                rk.Close();
                string myIP = "WEB";
                // ReqURL is joined directly before "serv/", so it needs its own trailing slash. A
                // null registry value formats as an empty segment.
                string Suffix = string.Format(@"GetRegSerial2/{0}/{1}/{2}", strRegGUID, objTORBETORIndict, myIP);
                string apiURL = string.Format("{0}serv/jservices.svc/{1}", ReqURL, Suffix);
                RegSerial response = new RegSerial();
                // Task.Run with Wait blocks the caller until the request ends. A failure surfaces
                // wrapped in an AggregateException, which the catch below rethrows unchanged.
                Task.Run(async () => response = await ExecuteApi<RegSerial>(apiURL)).Wait();
                return (response.AuthCode == "1");
            }
            catch (Exception)
            {
                throw;
            }
        }

        internal static async Task<T> ExecuteApi<T>(string apiUrl)
        {
            using (var httpClient = new HttpClient())
            {
                // A response slower than three seconds makes GetAsync throw a
                // TaskCanceledException instead of returning.
                httpClient.Timeout = TimeSpan.FromSeconds(3);// 3 second timeout for API responses

                var response = await httpClient.GetAsync(apiUrl);
                if (response.IsSuccessStatusCode)
                {
                    var json = await response.Content.ReadAsStringAsync();
                    return JsonConvert.DeserializeObject<T>(json);
                }
                else
                {
                    // Non-success status codes throw, so callers never receive a default value for
                    // a failed request.
                    throw new Exception($"API request failed with status code: {response.StatusCode}");
                }
            }
        }

        internal static bool IsConnectedToInternet(string url)
        {
            try
            {
                using (var httpClient = new HttpClient())
                {
                    httpClient.Timeout = TimeSpan.FromSeconds(10);
                    var response = httpClient.GetAsync(url).GetAwaiter().GetResult();

                    // Any response, including an error status, counts as connected. Only an
                    // exception, such as the ten-second timeout or a DNS failure, returns false.
                    return true;
                }
            }
            catch
            {
                return false;
            }
        }
    }
}
