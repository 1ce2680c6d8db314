/*
 * Every request goes through SendAsync. It builds the message, adds the token from ServiceSettings
 * and any extra headers, and turns the reply into an ApiResult. InitClient must run first because
 * it creates the shared HttpClient. Failures are not thrown from the send: HTTP errors give an
 * unsuccessful, non-fatal result, and exceptions give a fatal one.
 */
using System;
using System.Net;
using System.Net.Http;
using System.Net.Http.Headers;
using System.Text;
using System.Threading.Tasks;
using Newtonsoft.Json;
using NLog;
using TORBETOR.SDK.Kernel.Models.DTO.Services;

namespace TORBETOR.SDK.Kernel.Repo.Services
{
    /// <summary>
    /// The HTTP plumbing shared by the cloud service clients: JSON bodies, the bearer token and
    /// extra headers out, status, message and typed payload back.
    /// </summary>
    internal abstract class BaseService
    {
        private HttpClient client;

        public Settings ServiceSettings { get; set; }

        public string AuthToken
        {
            get { return ServiceSettings.AuthToken; }
            set { ServiceSettings.AuthToken = value; }
        }

        protected void InitClient()
        {
            // One client is created per service instance and reused by every send. When the
            // timeout expires, the exception is caught below.
            client = new HttpClient { Timeout = TimeSpan.FromSeconds(100) };
            client.DefaultRequestHeaders.Accept.Add(new MediaTypeWithQualityHeaderValue("application/json"));
        }

        protected async Task<ApiResult<T>> SendAsync<T>(HttpMethod method, string url, object body, string label, params (string, string)[] headers)
        {
            var request = new HttpRequestMessage(method, url);
            if (body != null)
            {
                request.Content = new StringContent(JsonConvert.SerializeObject(body), Encoding.UTF8, "application/json");
            }
            // Without a token no Authorization header is sent. ServiceSettings must be set before
            // sending, because reading AuthToken here happens outside the try.
            if (!string.IsNullOrEmpty(AuthToken))
            {
                request.Headers.Authorization = new AuthenticationHeaderValue(ServiceSettings.TokenSchemeName, AuthToken);
            }
            foreach (var (name, value) in headers)
            {
                // Headers that the request collection rejects, such as content headers, are
                // skipped without error.
                request.Headers.TryAddWithoutValidation(name, value);
            }

            try
            {
                using (var response = await client.SendAsync(request))
                {
                    var content = response.Content == null ? null : await response.Content.ReadAsStringAsync();
                    Logs.LogDebugWrite(LogLevel.Info, $"{label}: {method} {url} answered {(int)response.StatusCode}");
                    // A failed reply keeps its status code, reason and body in the message, for
                    // example 404 Not Found followed by the body.
                    var result = new ApiResult<T>(response.IsSuccessStatusCode,
                        response.IsSuccessStatusCode ? string.Empty : $"{(int)response.StatusCode} {response.ReasonPhrase}: {content}",
                        response.StatusCode, isFatal: false);
                    if (response.Headers.RetryAfter?.Delta != null)
                    {
                        // A Retry-After is copied only when it is given in seconds, so 30 becomes
                        // 30000 milliseconds. The date form leaves RetryAfter unset.
                        result.RetryAfter = (int)response.Headers.RetryAfter.Delta.Value.TotalMilliseconds;
                    }
                    if (response.IsSuccessStatusCode && !string.IsNullOrEmpty(content))
                    {
                        // String results get the raw body, and other types are parsed from JSON. A
                        // parse failure ends in the catch as a fatal result even though the server
                        // succeeded.
                        result.Payload = typeof(T) == typeof(string) ? (T)(object)content : JsonConvert.DeserializeObject<T>(content);
                    }
                    return result;
                }
            }
            catch (Exception ex)
            {
                Logs.LogExceptionEventViewer(ex.ProcessException());
                // A null client, left when InitClient was not called, also lands here and is
                // reported as ServiceUnavailable.
                return new ApiResult<T>(false, $"{label}: {ex.GetBaseException().Message}", HttpStatusCode.ServiceUnavailable, isFatal: true);
            }
        }

        protected Task<ApiResult<T>> GetAsJsonAsync<T>(string url)
        {
            return SendAsync<T>(HttpMethod.Get, url, null, $"Get {url}");
        }
    }
}
