// Stand-in for the VistaDB engine: hands every call on to SQLite (System.Data.SQLite).
using System.Data;
using System.Data.Common;
using System.Data.SQLite;

namespace VistaDB.Provider
{
    /// <summary>
    /// A connection that wraps a SQLiteConnection (which is sealed) and reports
    /// VistaDBProviderFactory as its factory. The caller gives only "Data Source=..."; the
    /// options the stand-in relies on are added here.
    /// </summary>
    public sealed class VistaDBConnection : DbConnection
    {
        private string connectionString = string.Empty;

        public VistaDBConnection()
        {
            Inner = new SQLiteConnection();
            Inner.StateChange += (sender, e) => OnStateChange(e);
        }

        internal SQLiteConnection Inner { get; }

        /// <summary>The connection string as the caller gave it.</summary>
        public override string ConnectionString
        {
            get { return connectionString; }
            set
            {
                connectionString = value ?? string.Empty;
                Inner.ConnectionString = ToSQLite(connectionString).ConnectionString;
            }
        }

        /// <summary>
        /// The SQLite connection string: the caller's settings plus the options the stand-in
        /// relies on. Guids are stored as text, WAL lets a reader and a writer work at once, the
        /// busy timeout makes a writer wait for another instead of failing, and foreign keys are
        /// enforced so cascades work.
        /// </summary>
        private static SQLiteConnectionStringBuilder ToSQLite(string connectionString)
        {
            return new SQLiteConnectionStringBuilder(connectionString)
            {
                BinaryGUID = false,
                JournalMode = SQLiteJournalModeEnum.Wal,
                BusyTimeout = 30000,
                ForeignKeys = true
            };
        }

        public override string Database => Inner.Database;

        public override string DataSource => Inner.DataSource;

        public override string ServerVersion => Inner.ServerVersion;

        public override ConnectionState State => Inner.State;

        protected override DbProviderFactory DbProviderFactory => VistaDBProviderFactory.Instance;

        public override void Open()
        {
            Inner.Open();
        }

        public override void Close()
        {
            Inner.Close();
        }

        public override void ChangeDatabase(string databaseName)
        {
            Inner.ChangeDatabase(databaseName);
        }

        protected override DbTransaction BeginDbTransaction(IsolationLevel isolationLevel)
        {
            return new VistaDBTransaction(this, Inner.BeginTransaction(isolationLevel));
        }

        protected override DbCommand CreateDbCommand()
        {
            return new VistaDBCommand(new SQLiteCommand()) { Connection = this };
        }

        protected override void Dispose(bool disposing)
        {
            if (disposing)
            {
                Inner.Dispose();
            }
            base.Dispose(disposing);
        }
    }
}
