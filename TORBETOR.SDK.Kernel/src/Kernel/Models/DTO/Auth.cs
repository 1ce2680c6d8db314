/*
 * Bodies for a token request and its reply, plus the id from an account-owner lookup. The
 * lower-case property names are the JSON keys that Newtonsoft.Json reads and writes by default.
 */
using System;

namespace TORBETOR.SDK.Kernel.Models.DTO
{
    public class AuthRequest
    {
        public string audience { get; set; }
        public string client_id { get; set; }
        public string grant_type { get; set; }
        public string client_secret { get; set; }
    }

    public class AuthResult
    {
        public string access_token { get; set; }
        public int expires_in { get; set; }
    }

    public class AccountOwnerByEmailResult
    {
        public Guid Id { get; set; }
    }
}
