/*
 * Wraps the base user model for COM callers and keeps its roles as COM UserRole objects in a
 * private list. The internal constructor converts a repository user into this form, GetUserEF
 * converts it back, and Save sends that copy to the Users repository. The lookup methods use this
 * object's CompanyId, so set it first through the constructor or SetCompanyId.
 */
using TORBETOR.SDK.Kernel;
using TORBETOR.SDK.Kernel.Repo;
using TORBETOR.SDK.Kernel.Security.Crypto;
using TORBETOR.SDK.Kernel.Utilities;
using System;
using System.Collections.Generic;
using System.Data.SqlClient;
using System.Net.Http.Headers;
using System.Runtime.InteropServices;

namespace TORBETOR.SDK.Com.Kernel.Models
{
    [ClassInterface(ClassInterfaceType.None)]
    [ComVisible(true)]
    [Guid("0F592A39-AB50-471E-B016-BCBE44BCC86F")]
    public class User : TORBETOR.SDK.Kernel.Models.User, Interfaces.IUser
    {
        /// <summary>
        /// Only AddRole and the internal constructor add to this list.
        /// </summary>
        private List<UserRole> lstUserRoles = new List<UserRole>();
        public User()
        {
            lstUserRoles = new List<UserRole>();
        }
        public User(string companyId)
            : this()
        {
            CompanyId = Guid.Parse(companyId);
        }
        /// <summary>
        /// A null Roles on the source leaves the role list empty.
        /// </summary>
        internal User(TORBETOR.SDK.Kernel.Models.User user) : this()
        {
            ObjUtil.CopyObjectProperties<TORBETOR.SDK.Kernel.Models.User>(user, this, null);

            if (user.Roles != null)
                foreach (var userRole in user.Roles)
                {
                    UserRole r = new UserRole();
                    ObjUtil.CopyObjectProperties<TORBETOR.SDK.Kernel.Models.UserRole>(userRole, r, null);
                    lstUserRoles.Add(r);
                }
        }
        public new string Id { get { return base.Id.ToString(); } }
        /// <summary>
        /// ToArray returns a copy, so changing the array does not change the roles that Save
        /// writes.
        /// </summary>
        public UserRole[] Roles { get { return this.lstUserRoles.ToArray(); } }
        public DateTime DTStamp { get { return base.DTStamp ?? DateTime.MinValue; } }
        /// <summary>
        /// Returns the same HashUtil.Sha256 value that SetPasswordHash stores, without changing
        /// this object.
        /// </summary>
        public string GetPasswordHash(string plainPassword)
        {
            return HashUtil.Sha256(plainPassword);
        }
        public void SetPasswordHash(string plainPassword)
        {
            PayrollUserPassword = HashUtil.Sha256(plainPassword);
        }
        public UserRole AddRole()
        {
            UserRole role = new UserRole();
            // UserId is read from Id at this moment and never refreshed, so a role keeps the Id
            // the user had when the role was added.
            role.UserId = base.Id;
            this.lstUserRoles.Add(role);
            return role;
        }
        internal TORBETOR.SDK.Kernel.Models.User GetUserEF()
        {
            TORBETOR.SDK.Kernel.Models.User user = new TORBETOR.SDK.Kernel.Models.User();
            // Roles is passed in the third argument, and the list is rebuilt below from
            // lstUserRoles, because this class's Roles is a UserRole array while the base model
            // holds a list of base roles.
            ObjUtil.CopyObjectProperties<TORBETOR.SDK.Kernel.Models.User>(this, user, new[] { "Roles" });

            user.Roles = new List<TORBETOR.SDK.Kernel.Models.UserRole>();
            foreach (UserRole r in this.Roles)
            {
                TORBETOR.SDK.Kernel.Models.UserRole role = new TORBETOR.SDK.Kernel.Models.UserRole();
                ObjUtil.CopyObjectProperties<TORBETOR.SDK.Kernel.Models.UserRole>(r, role, null);
                user.Roles.Add(role);
            }

            return user;
        }
        public User SearchForUserByPayrollUserId(string payrollUserId)
        {
            var user = Users.GetUserByPayrollUserId(payrollUserId, CompanyId);
            return (user != null ? new User(user) : null);
        }
        public User GetActiveByPayrollUserId()
        {
            // Only CompanyId is passed, with no payroll user id.
            var user = Users.GetActiveUserByPayrollUserId(CompanyId);
            return (user != null ? new User(user) : null);
        }
        public User SearchForUserByPayrollUserName(string payrollUserName)
        {
            var user = Users.GetUserByPayrollUserName(payrollUserName, CompanyId);
            return (user != null ? new User(user) : null);
        }
        public void SetCompanyId(string companyId)
        {
            CompanyId = Guid.Parse(companyId);
        }
        public void Save()
        {
            var user = this.GetUserEF();

            try
            {
                // These values are set on the copy only, so this object's own SyncActive and
                // ReviewDate stay as they were.
                user.SyncActive = true;
                user.ReviewDate = null;
                var DTS = TORBETOR.SDK.Kernel.Repo.Users.SaveUser(user);
                UpdateDTS(DTS);
            }
            catch (Exception ex)
            {
                // Throws the exception that LibUtility.ProcessException builds from ex, not ex
                // itself.
                throw LibUtility.ProcessException(ex);
            }
        }

    }
}
