using System;
using System.Data.Entity;
using System.Linq;
using System.Net.Http;
using Newtonsoft.Json.Linq;
using TORBETOR.SDK.Kernel.Models;
using TORBETOR.SDK.Kernel.Repo;

namespace TORBETOR.Tests
{
    /// <summary>
    /// Tests that sync against the cloud stand-in on this machine (started by run-tests.sh).
    /// </summary>
    public abstract class CloudTest : DatabaseTest
    {
        protected const string Secret = "machine-secret";

        protected static void WriteSettings(Sync.AuthType authType)
        {
            using (var db = new Context())
            {
                db.Settings.Add(new Setting
                {
                    AuthType = (int)authType,
                    CloudAPIDomain = "localhost",
                    CloudIDDomain = "localhost",
                    CloudClientID = "payroll-sdk",
                    Audience = "https://localhost/api",
                    PSDeleteDays = 90
                });
                db.SaveChanges();
            }
        }

        /// <summary>Starts behind the site-code check, as a company the cloud already knows.</summary>
        protected static void GiveTenant(SDK.Com.Kernel.Models.Company company)
        {
            // The model passed in carries its Id as a string, so it is parsed to the Guid key that
            // the stored Kernel entity is found by.
            Update<TORBETOR.SDK.Kernel.Models.Company>(Guid.Parse(company.Id), c => c.TenantId = Guid.NewGuid());
        }

        protected static void Update<T>(Guid id, Action<T> change) where T : class
        {
            using (var db = new Context())
            {
                // Find gives null when no row has that id, and change then receives null.
                change(db.Set<T>().Find(id));
                db.SaveChanges();
            }
        }

        protected static TORBETOR.SDK.Kernel.Models.Company Stored(SDK.Com.Kernel.Models.Company company)
        {
            var id = Guid.Parse(company.Id);
            using (var db = new Context())
            {
                // The Includes load addresses, bridges and users eagerly, so they are already in
                // place once the context is disposed; Single throws when no company has the id.
                return db.Companies.Include(c => c.Addresses).Include(c => c.ConnectedBridges).Include(c => c.Users)
                    .AsNoTracking().Single(c => c.Id == id);
            }
        }

        protected static T Stored<T>(string id) where T : class
        {
            using (var db = new Context())
            {
                return db.Set<T>().Find(Guid.Parse(id));
            }
        }

        /// <summary>What the cloud stand-in holds for the tenant.</summary>
        protected static JObject Tenant(Guid? tenantId)
        {
            // Single throws unless exactly one tenant has the id; a null tenantId never equals a
            // parsed Guid, so with null this always throws.
            return (JObject)CloudRecords()["tenants"].Single(t => (Guid)t["id"] == tenantId);
        }

        protected static JObject CloudRecords()
        {
            using (var http = new HttpClient())
            {
                return JObject.Parse(http.GetStringAsync("https://localhost/stand-in/records").Result);
            }
        }
    }
}
