using TORBETOR.SDK.Kernel.Models;
using TORBETOR.SDK.Kernel.Utilities;
using System;
using System.Collections.Generic;
using System.Data;
using System.Data.Entity;
using System.Linq;
using System.Data.Entity.Migrations;
using System.Security.Cryptography;
using System.Net.Mail;
using NLog;
using System.Data.Entity.Validation;
using System.Threading;

namespace TORBETOR.SDK.Kernel.Repo
{
    /// <summary>
    /// Do all interaction with the Database level (SQL)
    /// Assumes no validation between database integrity constraints
    /// Use generic methods whenever possible
    /// But use no business logic, only data logic at this level, it is simple re-usable simple methods
    /// This level is one-to-one data-to-method, no method ever performs more than one functionality
    /// </summary>
    public class Companies
    {
        /// <summary>
        /// Save and commit all changes to the database
        /// </summary>
        /// <param name="db">Database context</param>
        public static void SaveDbChanges(Context db) => db.SaveChanges();

        /// <summary>
        /// save a complex company container to the database.
        /// </summary>
        /// <param name="company">Company to update or create in the service</param>
        public static DateTime SaveCompany(Company company)
        {
            using (Context db = new Context())
            {
                // One timestamp is shared by the company, its bridges, addresses and users, and is
                // returned to the caller.
                DateTime dtStamp = DateTime.Now;

                UpdateCompanyEntity(db, company, dtStamp);

                SaveDbChanges(db);
                return dtStamp;
            }
        }

        /// <summary>
        /// Save the company and all associate child entities, addresses and users roles, bridges etc.
        /// </summary>
        /// <param name="db">The open database instance</param>
        /// <param name="company">The company to insert or update</param>
        public static void UpdateCompanyEntity(Context db, Company company, DateTime dt)
        {
            company.DTStamp = dt;
            // Unlike employees, children do not get the company's Id assigned here; whatever key
            // each child already holds is saved. ConnectedBridges, Addresses, Users and each
            // user's Roles must be non-null.
            db.Companies.AddOrUpdate(company);
            foreach (var connectedBridge in company.ConnectedBridges)
            {
                connectedBridge.DTStamp = dt;
                db.ConnectedBridges.AddOrUpdate(connectedBridge);
            }
            foreach (var companyAddress in company.Addresses)
            {
                companyAddress.DTStamp = dt;
                db.CompanyAddresses.AddOrUpdate(companyAddress);
            }
            foreach (var user in company.Users)
            {
                user.DTStamp = dt;
                db.Users.AddOrUpdate(user);
                foreach (var userRole in user.Roles)
                {
                    // Roles are saved without a DTStamp; only users are stamped.
                    db.UserRoles.AddOrUpdate(userRole);
                }
            }
        }

        /// <summary>
        /// This data access method returns a company object with all
        /// the belonging relational objects included in the query
        /// </summary>
        /// <param name="CompanyId">Internal unique Id of the company</param>
        /// <returns></returns>
        public static Company GetCompany(Guid CompanyId)
        {
            // Uses a new context for each call.
            using (Context db = new Context())
            {
                return GetCompany(db, CompanyId);
            }
        }

        /// <summary>
        /// This data access method returns a company object read only with all
        /// the belonging relational objects included in the query
        /// This uses an existing context object to query and can be a parrt of a larger transaction scope
        /// </summary>
        /// <param name="CompanyId">Internal unique Id of the company to read by</param>
        /// <param name="db">The read only context object to include in the query and use to query</param>
        /// <returns>a company object to return</returns>
        public static Company GetCompany(Context db, Guid CompanyId)
        {
            Company c = db.Companies.Where(x => x.Id == CompanyId)
                    .Include(ca => ca.Addresses)
                    .Include(cb => cb.ConnectedBridges).AsNoTracking().FirstOrDefault();
            if (c != null)
            {
                // Users are loaded in a separate query instead of an Include, so only active,
                // non-removed users that have a SageIdUUId are attached. A company saved back from
                // this result therefore writes only those users.
                c.Users = db.Users.Where(x => x.CompanyId == CompanyId && !string.IsNullOrEmpty(x.SageIdUUId) && x.Active && !x.Remove).AsNoTracking().ToList();
            }
            return c;
        }

        /// <summary>
        /// This data access method returns a filtered company object by the sage id
        /// </summary>
        /// <param name="companyIdentifier">Logical identifier for the company (using the Sage SITE ID)</param>
        /// <returns></returns>
        public static Company GetCompanyByIdentifier(string companyIdentifier)
        {
            using (Context db = new Context())
            {
                // Returns null when no identifier matches; otherwise the company is reloaded by Id in
                // the same context.
                Guid companyId = db.Companies.Where(x => x.CompanyIdentifier.Equals(companyIdentifier))
                    .Select(x => x.Id).FirstOrDefault();
                if (companyId == Guid.Empty)
                {
                    return null;
                }
                return GetCompany(db, companyId);
            }
        }

        /// <summary>
        /// This data access method returns a list of companies that are either active or inactive to the service provider
        /// </summary>
        /// <param name="active">True to return active otherwise false</param>
        /// <returns>The list of companies to find</returns>
        public static List<Company> GetCompanies(bool active)
        {
            using (Context db = new Context())
            {
                // Companies with no TenantId are never returned, whatever their Active flag.
                return db.Companies.Where(x => x.Active == active && x.TenantId != null).ToList();
            }
        }

        /// <summary>
        /// Remove the linked addresses of the company and commit the change.  Do not remove tenants.
        /// </summary>
        /// <param name="company">The company to remove links from</param>
        /// <returns>the company to save or remove</returns>
        public static Company DeleteLinkedInfo(Company company)
        {
            using (Context dataContext = new Context())
            {
                // Attach tracks the company and its reachable children so that RemoveRange can delete
                // the addresses. Bridges and users are left in place.
                dataContext.Companies.Attach(company);
                if (company.Addresses != null)
                {
                    dataContext.CompanyAddresses.RemoveRange(company.Addresses);
                }
                dataContext.SaveChanges();
                return company;
            }
        }

        /// <summary>
        /// Run the routine that deletes inactive companies in the service that were last stamped more than the given amount of days ago
        /// </summary>
        /// <param name="db">the database context loaded</param>
        /// <param name="days">The amount of days a company must be inactive before it is deleted</param>
        /// <param name="batchSize">The batch intervals to page to the wait interval.</param>
        public static void DeleteOldCompanies(Context db, int days, int batchSize, CancellationToken cancellation = default(CancellationToken))
        {
            // For example, days = 30 selects inactive companies whose DTStamp is at or before 30
            // days ago. Local time is used, which matches the DateTime.Now stamps that SaveCompany
            // writes.
            DateTime inActiveDate = DateTime.Now.AddDays(-1 * days);

            string compActive = EntityHelper.GetDBTableNameColumnName<Company>(nameof(Company.Active));
            string modDate = EntityHelper.GetDBTableNameColumnName<Company>(nameof(Company.DTStamp));
            // "= 0" selects rows whose Active bit is false.
            string sqlDeleteCompanies = string.Format("DELETE TOP ({0}) FROM {1} WHERE {2} = 0 AND {3} <= @p0", batchSize, EntityHelper.GetDBTableName<Company>(), compActive, modDate);

            int rowsAffected;
            do
            {
                // Cancellation is only checked between batches. A running batch completes, and
                // batches already deleted are not restored.
                if (cancellation.IsCancellationRequested)
                {
                    return;
                }
                // The loop stops when a batch deletes nothing. A batchSize of 0 runs a single
                // statement that deletes nothing.
                rowsAffected = db.Database.ExecuteSqlCommand(sqlDeleteCompanies, inActiveDate);
            }
            while (rowsAffected > 0);
        }
    }
}
