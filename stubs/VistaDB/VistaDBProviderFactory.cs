// Stand-in for the VistaDB engine: hands every call on to SQLite (System.Data.SQLite).
using System.Data.Common;
using System.Data.SQLite;

namespace VistaDB.Provider
{
    /// <summary>
    /// ADO.NET factory for the stand-in. Connections and commands are thin wrappers around the
    /// SQLite ones, so that Entity Framework sees this factory behind every connection.
    /// </summary>
    public sealed class VistaDBProviderFactory : DbProviderFactory
    {
        public static readonly VistaDBProviderFactory Instance = new VistaDBProviderFactory();

        private VistaDBProviderFactory()
        {
        }

        public override DbConnection CreateConnection()
        {
            return new VistaDBConnection();
        }

        public override DbCommand CreateCommand()
        {
            return new VistaDBCommand(new SQLiteCommand());
        }

        public override DbParameter CreateParameter()
        {
            return new SQLiteParameter();
        }
    }
}
