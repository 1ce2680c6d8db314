using System;

namespace TORBETOR.SDK.Kernel.Models
{
    /// <summary>
    /// The settings row: how the sync signs in, where the cloud is, and the cached machine token.
    /// </summary>
    public class Setting
    {
        public int Id { get; set; }
        /// <summary>A Sync.AuthType value: 1 Desktop, 2 Cloud.</summary>
        public int AuthType { get; set; }
        public string CloudAPIDomain { get; set; }
        public string CloudIDDomain { get; set; }
        public string CloudClientID { get; set; }
        public string Audience { get; set; }
        public string M2MAccessToken { get; set; }
        public DateTime? M2MTokenExpiry { get; set; }
        public int PSDeleteDays { get; set; }
    }
}
