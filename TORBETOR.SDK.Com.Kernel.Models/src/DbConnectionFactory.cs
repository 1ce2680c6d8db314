/*
 * Chooses the database provider by filling the shared Context.DbConnectionFactory slot with either
 * a SQL Server or a VistaDb connection; ProviderInitialized reports whether the slot is filled.
 */
using TORBETOR.SDK.Kernel.DbProviders;
using TORBETOR.SDK.Kernel.Models;
using System;
using System.Runtime.InteropServices;

namespace TORBETOR.SDK.Com.Kernel.Models
{
    [Guid("7245296E-12E9-45FE-9519-ACFC3E591A16")]
    [ClassInterface(ClassInterfaceType.None)]
    [ComVisible(true)]
    public class DbConnectionFactory : Interfaces.IDbConnectionFactory
    {
        public bool ProviderInitialized => Context.DbConnectionFactory != null;
        public void SetSqlProvider(string connStrSql)
        {
            if (Context.DbConnectionFactory == null)
            {
                
                // The connection string is registered before the connection object is created and
                // published, so the provider is configured before any code can see the new
                // factory.
                EVSSQLServerEntityConnection.SetSQLDbProvider(connStrSql);
                Context.DbConnectionFactory = new EVSSQLServerEntityConnection();
            }
            else
            {
                // A second Set call of either kind throws rather than replacing the provider
                // already in place.
                throw new Exception($"Context.DbConnectionFactory is already set to {Context.DbConnectionFactory}");
            }
        }

        public void SetVDbProvider()
        {
            if (Context.DbConnectionFactory == null)
            {
                Context.DbConnectionFactory = new TORBETORVistaDbEntityConnection();
            }
            else
            {
                throw new Exception($"Context.DbConnectionFactory is already set to {Context.DbConnectionFactory}");
            }
            
        }

        public void Initialize()
        {
            // Runs one company lookup with a random GUID and discards the result; it does not
            // check that a provider was set first.
            _ = new Company().GetCompany(Guid.NewGuid().ToString());
        }
    }
}
