/*
 * Hands out SQL Server connections through SqlClientFactory. SetSQLDbProvider stores the string in
 * a static field, and each new instance copies it into ConnectionString when it is constructed.
 * The string must therefore be set first, and instances made earlier keep the old value.
 */
using System.Data.Common;
using System.Data.SqlClient;
using TORBETOR.Common.DbConnectionProvider;

namespace TORBETOR.SDK.Kernel.DbProviders
{
    /// <summary>
    /// Connections to a SQL Server database, with the connection string given to SetSQLDbProvider.
    /// </summary>
    public class EVSSQLServerEntityConnection : IDbConnectionProvider
    {
        private static string sqlConnectionString;

        public static void SetSQLDbProvider(string connectionString)
        {
            sqlConnectionString = connectionString;
        }

        public string ConnectionString { get; set; } = sqlConnectionString;

        public DbProviderFactory DBProviderFactory { get; set; } = SqlClientFactory.Instance;

        public DbConnection CreateNewConn()
        {
            return CreateNewConn(ConnectionString);
        }

        public DbConnection CreateNewConn(string DefaultConnStr)
        {
            // The factory returns an unopened connection, which the caller opens and disposes.
            var connection = DBProviderFactory.CreateConnection();
            connection.ConnectionString = DefaultConnStr;
            return connection;
        }
    }
}
