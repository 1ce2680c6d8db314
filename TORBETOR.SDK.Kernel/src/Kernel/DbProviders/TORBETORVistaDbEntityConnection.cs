/*
 * Supplies VistaDB connections for the kernel's Context. SetVDbProvider installs a new instance as
 * Context.DbConnectionFactory. CreateNewConn makes sure the database file's folder exists before
 * it hands back an unopened connection.
 */
using System;
using System.Data.Common;
using System.IO;
using TORBETOR.Common.DbConnectionProvider;
using TORBETOR.SDK.Kernel.Models;
using VistaDB.Provider;

namespace TORBETOR.SDK.Kernel.DbProviders
{
    /// <summary>
    /// Connections to the embedded VistaDB database, by default a file under the user's
    /// application data.
    /// </summary>
    public class TORBETORVistaDbEntityConnection : IDbConnectionProvider
    {
        public string ConnectionString { get; set; } = "Data Source=" + Path.Combine(
            Environment.GetFolderPath(Environment.SpecialFolder.ApplicationData), "TORBETOR", "TORBETOR.vdb6");

        public DbProviderFactory DBProviderFactory { get; set; } = VistaDBProviderFactory.Instance;

        /// <summary>Chooses VistaDB for the kernel's Context; throws when a provider is already set.</summary>
        public static void SetVDbProvider()
        {
            if (Context.DbConnectionFactory != null)
            {
                throw new InvalidOperationException($"Context.DbConnectionFactory is already set to {Context.DbConnectionFactory}");
            }
            Context.DbConnectionFactory = new TORBETORVistaDbEntityConnection();
        }

        public DbConnection CreateNewConn()
        {
            return CreateNewConn(ConnectionString);
        }

        public DbConnection CreateNewConn(string DefaultConnStr)
        {
            var builder = new DbConnectionStringBuilder { ConnectionString = DefaultConnStr };
            // Data Source is read from the connection string, and a relative path is resolved
            // against the current directory before its folder is created. CreateDirectory does
            // nothing when the folder exists, and a string without Data Source makes the indexer
            // throw.
            Directory.CreateDirectory(Path.GetDirectoryName(Path.GetFullPath((string)builder["Data Source"])));
            var connection = DBProviderFactory.CreateConnection();
            connection.ConnectionString = DefaultConnStr;
            return connection;
        }
    }
}
