using System.Net;

namespace TORBETOR.SDK.Kernel.Models.DTO.Services
{
    /// <summary>
    /// Where a service client sends its calls and the token it signs them with.
    /// </summary>
    public class Settings
    {
        public string APIDomainUrl { get; set; }
        public string IDDomainUrl { get; set; }
        public string TokenSchemeName { get; set; }
        public string AuthToken { get; set; }
    }

    /// <summary>
    /// The outcome of one call: its status, the message to record, and the answer's body.
    /// </summary>
    public class ApiResult<T>
    {
        public ApiResult(bool success, string message, HttpStatusCode statusCode, bool isFatal)
        {
            Success = success;
            Message = message;
            StatusCode = statusCode;
            FatalError = isFatal;
        }

        public bool Success { get; }
        public string Message { get; }
        public HttpStatusCode StatusCode { get; }
        public bool FatalError { get; set; }
        public T Payload { get; set; }
        /// <summary>Milliseconds to wait before asking again after a 202.</summary>
        public int RetryAfter { get; set; } = 1000;
    }
}
