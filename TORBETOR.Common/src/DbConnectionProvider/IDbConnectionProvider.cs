/*
 * Contract for a holder of a connection string and provider factory that creates new database
 * connections.
 */
using System.Data.Common;

namespace TORBETOR.Common.DbConnectionProvider
{
    public interface IDbConnectionProvider
    {
        string ConnectionString { get; set; }

        DbProviderFactory DBProviderFactory { get; set; }

        DbConnection CreateNewConn();

        DbConnection CreateNewConn(string DefaultConnStr);
    }
}
