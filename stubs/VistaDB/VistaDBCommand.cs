// Stand-in for the VistaDB engine: hands every call on to SQLite (System.Data.SQLite).
using System;
using System.Data;
using System.Data.Common;
using System.Data.SQLite;

namespace VistaDB.Provider
{
    /// <summary>
    /// A SQLite command that takes the wrapper connection and transaction, and translates the
    /// T-SQL TOP clauses in its text to SQLite LIMIT clauses.
    /// </summary>
    public sealed class VistaDBCommand : DbCommand, ICloneable
    {
        private VistaDBConnection connection;
        private VistaDBTransaction transaction;

        internal VistaDBCommand(SQLiteCommand inner)
        {
            Inner = inner;
        }

        internal SQLiteCommand Inner { get; }

        public override string CommandText
        {
            get { return Inner.CommandText; }
            // Reading CommandText back gives the translated text, not the string that was
            // assigned; the VistaDB engine runs T-SQL TOP itself, and its command hands back the
            // text as it was set.
            set { Inner.CommandText = TopToLimit.Translate(value); }
        }

        public override int CommandTimeout
        {
            get { return Inner.CommandTimeout; }
            set { Inner.CommandTimeout = value; }
        }

        public override CommandType CommandType
        {
            get { return Inner.CommandType; }
            set { Inner.CommandType = value; }
        }

        public override UpdateRowSource UpdatedRowSource
        {
            get { return Inner.UpdatedRowSource; }
            set { Inner.UpdatedRowSource = value; }
        }

        public override bool DesignTimeVisible
        {
            get { return Inner.DesignTimeVisible; }
            set { Inner.DesignTimeVisible = value; }
        }

        protected override DbConnection DbConnection
        {
            get { return connection; }
            set
            {
                connection = (VistaDBConnection)value;
                Inner.Connection = connection?.Inner;
            }
        }

        protected override DbTransaction DbTransaction
        {
            get { return transaction; }
            set
            {
                transaction = (VistaDBTransaction)value;
                Inner.Transaction = transaction?.Inner;
            }
        }

        protected override DbParameterCollection DbParameterCollection => Inner.Parameters;

        protected override DbParameter CreateDbParameter()
        {
            return Inner.CreateParameter();
        }

        protected override DbDataReader ExecuteDbDataReader(CommandBehavior behavior)
        {
            return Inner.ExecuteReader(behavior);
        }

        public override int ExecuteNonQuery()
        {
            return Inner.ExecuteNonQuery();
        }

        public override object ExecuteScalar()
        {
            return Inner.ExecuteScalar();
        }

        public override void Prepare()
        {
            Inner.Prepare();
        }

        public override void Cancel()
        {
            Inner.Cancel();
        }

        public object Clone()
        {
            return new VistaDBCommand((SQLiteCommand)Inner.Clone())
            {
                connection = connection,
                transaction = transaction
            };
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
