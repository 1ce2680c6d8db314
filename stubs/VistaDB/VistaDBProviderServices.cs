// Stand-in for the VistaDB engine: hands every call on to SQLite (System.Data.SQLite).
using System;
using System.Data.Common;
using System.Data.Entity.Core.Common;
using System.Data.Entity.Core.Common.CommandTrees;
using System.Data.Entity.Core.Metadata.Edm;
using System.Data.SQLite;
using System.IO;
using VistaDB.Provider;

namespace VistaDB.Entity
{
    /// <summary>
    /// Entity Framework provider services for the stand-in. Query and update SQL comes from the
    /// SQLite provider; this class unwraps connections for it, wraps the commands it makes, and
    /// adds what it lacks: creating, finding and deleting the database file.
    /// </summary>
    public sealed class VistaDBProviderServices : DbProviderServices
    {
        public static readonly VistaDBProviderServices Instance = new VistaDBProviderServices();

        private static readonly DbProviderServices Sqlite = (DbProviderServices)
            ((IServiceProvider)System.Data.SQLite.EF6.SQLiteProviderFactory.Instance).GetService(typeof(DbProviderServices));

        private VistaDBProviderServices()
        {
        }

        protected override DbCommandDefinition CreateDbCommandDefinition(DbProviderManifest providerManifest, DbCommandTree commandTree)
        {
            return new CommandDefinition(Sqlite.CreateCommandDefinition(providerManifest, commandTree));
        }

        protected override string GetDbProviderManifestToken(DbConnection connection)
        {
            return Sqlite.GetProviderManifestToken(Unwrap(connection));
        }

        protected override DbProviderManifest GetDbProviderManifest(string manifestToken)
        {
            return Sqlite.GetProviderManifest(manifestToken);
        }

        protected override void SetDbParameterValue(DbParameter parameter, TypeUsage parameterType, object value)
        {
            Sqlite.SetParameterValue(parameter, parameterType, value);
        }

        /// <summary>True when the file exists and holds at least one table.</summary>
        protected override bool DbDatabaseExists(DbConnection connection, int? commandTimeout, StoreItemCollection storeItemCollection)
        {
            if (!File.Exists(FilePath(connection)))
            {
                return false;
            }
            using (var sqlite = OpenCopy(connection))
            using (var command = sqlite.CreateCommand())
            {
                command.CommandText = "SELECT count(*) FROM sqlite_master WHERE type = 'table' AND name NOT LIKE 'sqlite%'";
                return Convert.ToInt64(command.ExecuteScalar()) > 0;
            }
        }

        /// <summary>Creates the file (SQLite makes it on open) and the model's tables.</summary>
        protected override void DbCreateDatabase(DbConnection connection, int? commandTimeout, StoreItemCollection storeItemCollection)
        {
            using (var sqlite = OpenCopy(connection))
            using (var transaction = sqlite.BeginTransaction())
            using (var command = sqlite.CreateCommand())
            {
                command.Transaction = transaction;
                command.CommandTimeout = commandTimeout ?? command.CommandTimeout;
                command.CommandText = DbCreateDatabaseScript(null, storeItemCollection);
                command.ExecuteNonQuery();
                transaction.Commit();
            }
        }

        protected override string DbCreateDatabaseScript(string providerManifestToken, StoreItemCollection storeItemCollection)
        {
            return SchemaScript.Create(storeItemCollection);
        }

        /// <summary>Deletes the file and the journal files SQLite keeps beside it.</summary>
        protected override void DbDeleteDatabase(DbConnection connection, int? commandTimeout, StoreItemCollection storeItemCollection)
        {
            string path = FilePath(connection);
            Unwrap(connection).Close();
            SQLiteConnection.ClearAllPools();
            foreach (string suffix in new[] { "", "-wal", "-shm", "-journal" })
            {
                File.Delete(path + suffix);
            }
        }

        private static SQLiteConnection Unwrap(DbConnection connection)
        {
            var wrapper = connection as VistaDBConnection;
            return wrapper != null ? wrapper.Inner : (SQLiteConnection)connection;
        }

        private static string FilePath(DbConnection connection)
        {
            return new SQLiteConnectionStringBuilder(Unwrap(connection).ConnectionString).DataSource;
        }

        /// <summary>An open connection of its own to the same file, so the caller's stays as it was.</summary>
        private static SQLiteConnection OpenCopy(DbConnection connection)
        {
            var copy = new SQLiteConnection(Unwrap(connection).ConnectionString);
            copy.Open();
            return copy;
        }

        /// <summary>Hands out wrapper commands around the ones the SQLite provider prepared.</summary>
        private sealed class CommandDefinition : DbCommandDefinition
        {
            private readonly DbCommandDefinition inner;

            public CommandDefinition(DbCommandDefinition inner)
            {
                this.inner = inner;
            }

            public override DbCommand CreateCommand()
            {
                return new VistaDBCommand((SQLiteCommand)inner.CreateCommand());
            }
        }
    }
}
