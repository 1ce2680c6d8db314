/*
 * Stores and looks up payroll users of a company, with their roles. SaveUser stamps the user and
 * upserts it with its roles in one context. Each lookup resolves a user id first and then loads
 * the user and roles, untracked, through GetUser(Context, Guid, Guid), which also checks that the
 * company exists. LogInUser compares a SHA-256 hash of the supplied password with the stored value
 * and first hashes, in place, any stored value that is not 64 characters long.
 */
using System;
using System.Data.Entity;
using System.Data.Entity.Migrations;
using System.Linq;
using TORBETOR.SDK.Kernel.Models;
using TORBETOR.SDK.Kernel.Security.Crypto;

namespace TORBETOR.SDK.Kernel.Repo
{
    public class Users
    {
        public static void SaveDbChanges(Context db)
        {
            db.SaveChanges();
        }

        public static DateTime SaveUser(User user)
        {
            using (Context db = new Context())
            {
                DateTime dt = DateTime.Now;

                UpdateUserEntity(db, user, dt);

                SaveDbChanges(db);

                return dt;
            }
        }

        public static void UpdateUserEntity(Context db, User user, DateTime dt)
        {
            // All roles are upserted as given, with no foreign key copied onto them, so each role
            // must already carry its own keys. A null Roles collection throws in foreach.
            user.DTStamp = dt;
            db.Users.AddOrUpdate(user);

            foreach (var userRole in user.Roles)
            {
                db.UserRoles.AddOrUpdate(userRole);
            }
        }

        public static User GetUser(Context db, Guid userId, Guid companyId)
        {
            // If no company has the id, the result is null before any user is queried.
            var compId = db.Companies
                           .Where(x => x.Id == companyId)
                           .Select(x => x.Id)
                           .FirstOrDefault();

            if (compId == Guid.Empty)
            {
                return null;
            }

            // The user must belong to the company. Roles are loaded eagerly and the result is
            // detached from the context.
            var user = db.Users
                         .Where(x => x.Id == userId && x.CompanyId == compId)
                         .Include(u => u.Roles)
                         .AsNoTracking()
                         .FirstOrDefault();

            return user;
        }

        public static User GetUser(Guid userId, Guid companyId)
        {
            using (Context db = new Context())
            {
                return GetUser(db, userId, companyId);
            }
        }

        /// <summary>
        /// Find User By Payroll UserID
        /// </summary>
        public static User GetUserByPayrollUserId(string payrollUserId, Guid companyId)
        {
            Context db = new Context();
            // Users flagged Remove are skipped here, though GetUser itself has no such filter.
            Guid userId = db.Users
                            .Where(x => x.PayrollUserId == payrollUserId && x.CompanyId == companyId && !x.Remove)
                            .Select(x => x.Id)
                            .FirstOrDefault();

            if (userId == Guid.Empty)
            {
                return null;
            }

            return GetUser(db, userId, companyId);
        }

        public static User GetActiveUserByPayrollUserId(Guid companyId)
        {
            Context db = new Context();
            // The payrollUserId is not part of the search. The first active user of the company
            // that is not removed and has a non-empty SageIdUUId is returned, with no ordering
            // among several matches.
            Guid userId = db.Users
                            .Where(x => x.CompanyId == companyId && x.Active && !x.Remove && !string.IsNullOrEmpty(x.SageIdUUId))
                            .Select(x => x.Id)
                            .FirstOrDefault();

            if (userId == Guid.Empty)
            {
                return null;
            }

            return GetUser(db, userId, companyId);
        }

        /// <summary>
        /// Get Payroll User By UserName
        /// </summary>
        public static User GetUserByPayrollUserName(string payrollUserName, Guid companyId)
        {
            Context db = new Context();
            // Unlike the lookup by payroll user id, this query does not exclude users flagged
            // Remove.
            Guid userId = db.Users
                            .Where(x => x.PayrollUserName == payrollUserName && x.CompanyId == companyId)
                            .Select(x => x.Id)
                            .FirstOrDefault();

            if (userId == Guid.Empty)
            {
                return null;
            }

            return GetUser(db, userId, companyId);
        }

        /// <summary>
        /// Log in a user
        /// </summary>
        public static User LogInUser(string userName, string password, Guid companyId)
        {
            using (Context db = new Context())
            {
                // The user is loaded as a tracked entity, so a password rewritten below is saved
                // by db.SaveChanges. A null stored password throws at the Length check.
                User user = db.Users
                              .Where(x => x.PayrollUserName == userName && x.CompanyId == companyId)
                              .Select(x => x)
                              .FirstOrDefault();

                if (user == null)
                {
                    return null;
                }

                // A stored hash is 64 hex digits; anything else is an old plain password
                if (user.PayrollUserPassword.Length != 64)
                {
                    // Old plain password
                    string hash = HashUtil.Sha256(user.PayrollUserPassword);
                    // The rehash is committed before the comparison, so a stored value of length 3
                    // is replaced by its 64-digit hash even when this login then fails.
                    user.PayrollUserPassword = hash;
                    db.SaveChanges();
                }

                // Equals compares ordinally, so the stored hash and the HashUtil.Sha256 output
                // must use the same letter case to match.
                if (HashUtil.Sha256(password).Equals(user.PayrollUserPassword))
                {
                    return user;
                }

                return null;
            }
        }
    }
}
