// Stand-in for the VistaDB engine: hands every call on to SQLite (System.Data.SQLite).
using System.Data;
using System.Data.Common;
using System.Data.SQLite;

namespace VistaDB.Provider
{
    /// <summary>A SQLite transaction whose Connection is the wrapping VistaDBConnection.</summary>
    public sealed class VistaDBTransaction : DbTransaction
    {
        private readonly VistaDBConnection connection;

        internal VistaDBTransaction(VistaDBConnection connection, SQLiteTransaction inner)
        {
            this.connection = connection;
            Inner = inner;
        }

        internal SQLiteTransaction Inner { get; }

        /// <summary>Null once the transaction has ended, as with SQLite.</summary>
        protected override DbConnection DbConnection => Inner.Connection == null ? null : connection;

        public override IsolationLevel IsolationLevel => Inner.IsolationLevel;

        public override void Commit()
        {
            Inner.Commit();
        }

        public override void Rollback()
        {
            Inner.Rollback();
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
