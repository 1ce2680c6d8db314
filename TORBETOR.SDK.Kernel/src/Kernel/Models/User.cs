/*
 * Database entity for a payroll user within a company, with its cloud sign-in tokens, sync state
 * and roles.
 */
using System;
using System.Collections.Generic;

namespace TORBETOR.SDK.Kernel.Models
{
    public class User : StampedEntity
    {
        public Guid Id { get; set; }
        public Guid CompanyId { get; set; }
        public string PayrollUserId { get; set; }
        public string PayrollUserName { get; set; }
        public string PayrollUserPassword { get; set; }
        /// <summary>
        /// LibUtility counts a user only when Active is true, Remove is false and the cloud
        /// identity is not empty.
        /// </summary>
        public bool Active { get; set; }
        public bool Remove { get; set; }
        public string Email { get; set; }
        public string FirstName { get; set; }
        public string LastName { get; set; }
        public string Initials { get; set; }
        /// <summary>The user's cloud identity; also the name of its registry subkey.</summary>
        public string SageIdUUId { get; set; }
        public string SageIdAccessToken { get; set; }
        public string SageIdRefreshToken { get; set; }
        public string SageIdAccessTokenReg { get; set; }
        public string SageIdRefreshTokenReg { get; set; }
        /// <summary>
        /// Nullable. ActiveSignIn compares it with the time 45 days ago, and a null expiry never
        /// matches.
        /// </summary>
        public DateTime? TokenExpiry { get; set; }
        /// <summary>The cloud's id of this user, once provisioned.</summary>
        public Guid? UserId { get; set; }
        public int SyncStatus { get; set; }
        public bool SyncActive { get; set; }
        public DateTime? ReviewDate { get; set; }
        /// <summary>
        /// Each role points back to this user's Id through UserId.
        /// </summary>
        public ICollection<UserRole> Roles { get; set; }
    }

    public class UserRole
    {
        public Guid Id { get; set; }
        public Guid UserId { get; set; }
        public string RoleName { get; set; }
    }
}
