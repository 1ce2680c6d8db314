/*
 * Registers VistaDB and SQL Server providers in Entity Framework's code-based configuration, so
 * one model can use either database.
 */
using System.Data.Entity.Core.Common;
using VistaDB.Entity;
using VistaDB.Provider;

namespace TORBETOR.Common.DbEntityConfiguration
{
    using System.Data.Entity;
    using System.Data.Entity.SqlServer;

    public class EFMultiDbConfiguration : DbConfiguration
    {
        public EFMultiDbConfiguration()
        {
            // VistaDB's factory and services share one invariant name; SQL Server gets provider
            // services only.
            SetProviderFactory("System.Data.VistaDB6",VistaDBProviderFactory.Instance);
            SetProviderServices("System.Data.VistaDB6", VistaDBProviderServices.Instance);
            SetProviderServices("System.Data.SqlClient", SqlProviderServices.Instance);
        }
    }
}
