/*
 * Wraps five ADO.NET providers (ODBC, SQL Server, OLE DB, Oracle and MySQL) behind one class
 * chosen by a DBType value and a connection string. A caller first gets a provider-specific
 * command from GetDBCommand, then passes it with a key/value table of parameters to ExecuteQuery,
 * ExecuteNonQuery or ExecuteScalar. Each execute call loads the parameters through FillParameters,
 * opens a new connection for that one call, runs the command and closes the connection before
 * returning. Query results are copied by the ReadRows overloads into an array of Hashtables, one
 * per row, so they stay usable after the connection is closed.
 */
using System;
using System.Collections;

using System.ComponentModel;
using System.Data;

namespace Zalrafen.Data
{
    /// <summary>
    /// Holds no open connection between calls; every execute method builds its own connection from
    /// the stored string, so one host can serve many commands in turn.
    /// </summary>
    public sealed class DBConnectionHost:IDisposable
    {
        /// <summary>
        /// Fixed at construction; every switch in the class branches on it, and the command handed
        /// in must be of the matching provider class.
        /// </summary>
        private DBType type;
        /// <summary>
        /// Handed unchanged to each new provider connection; it is never parsed here and ToString
        /// leaves it out.
        /// </summary>
        private string connectionString;
       
        public DBType Type 
        { 
            get { return type; }
        }

        /// <summary>
        /// Neither argument is checked here; an unhandled type shows up only later, as the
        /// SR.E20802 exception from the switch defaults.
        /// </summary>
        public DBConnectionHost(DBType type, string connectionString)
        {
            this.type = type;
            this.connectionString = connectionString;
        }

        /// <summary>
        /// Runs only if Dispose was never called, because Dispose suppresses finalization.
        /// </summary>
        ~DBConnectionHost()
        {
            Dispose(false);
        }

        #region IDisposable Members

        /// <summary>
        /// The host keeps only an enum and a string and Dispose(bool) has an empty body, so
        /// disposing releases nothing beyond removing the object from the finalizer queue.
        /// </summary>
        public void Dispose()
        {
            Dispose(true);
            GC.SuppressFinalize(this);
        }

        /// <summary>
        /// The disposing flag is true from Dispose() and false from the finalizer, the usual split
        /// between managed and unmanaged cleanup.
        /// </summary>
        private void Dispose(bool disposing)
        {
        }

        #endregion

        /// <summary>
        /// Lets a caller reuse one command object: if dbCommand is already of the provider class
        /// for Type it is kept and only its text and timeout are overwritten, so its existing
        /// parameters and connection stay attached. Otherwise any command passed in is disposed and
        /// a fresh one is made. Example: with Type SQL, passing an OdbcCommand disposes it and
        /// returns a new SqlCommand. The parameters argument is not read here; values arrive later
        /// through the execute methods.
        /// </summary>
        public Component GetDBCommand(Component dbCommand,string text, int timeout,
            object[] parameters)
        {
            // Each 'as' cast yields null unless dbCommand is of that exact provider class, so at
            // most one of these five locals is non-null.
            System.Data.Odbc.OdbcCommand odbcCommand = dbCommand as System.Data.Odbc.OdbcCommand;
            System.Data.SqlClient.SqlCommand sqlCommand = dbCommand as System.Data.SqlClient.SqlCommand;
            System.Data.OleDb.OleDbCommand oleDbCommand = dbCommand as System.Data.OleDb.OleDbCommand;
            System.Data.OracleClient.OracleCommand oracleCommand = dbCommand as System.Data.OracleClient.OracleCommand;
            MySql.Data.MySqlClient.MySqlCommand mySQLCommand = dbCommand as MySql.Data.MySqlClient.MySqlCommand;
            switch (this.type)
            {
                case DBType.ODBC:
                    // A null result means dbCommand is null or belongs to another provider; only
                    // the non-null case needs disposing before the replacement is made.
                    if (odbcCommand == null)
                    {
                        if (dbCommand != null)
                            dbCommand.Dispose();
                        odbcCommand = new System.Data.Odbc.OdbcCommand();
                    }
                    odbcCommand.CommandText = text;
                    odbcCommand.CommandTimeout = timeout;
                    return odbcCommand;
                case DBType.SQL:
                    if (sqlCommand == null)
                    {
                        if (dbCommand != null)
                            dbCommand.Dispose();
                        sqlCommand = new System.Data.SqlClient.SqlCommand();
                    }
                    sqlCommand.CommandText = text;
                    sqlCommand.CommandTimeout = timeout;
                    return sqlCommand;
                case DBType.OleDB:
                    if (oleDbCommand == null)
                    {
                        if (dbCommand != null)
                            dbCommand.Dispose();
                        oleDbCommand = new System.Data.OleDb.OleDbCommand();
                    }
                    oleDbCommand.CommandText = text;
                    oleDbCommand.CommandTimeout = timeout;
                    return oleDbCommand;
                // The Oracle branch sets CommandText only, so a reused Oracle command keeps
                // whatever CommandTimeout it already had and a new one keeps the provider default.
                case DBType.Oracle:
                    if (oracleCommand == null)
                    {
                        if (dbCommand != null)
                            dbCommand.Dispose();
                        oracleCommand = new System.Data.OracleClient.OracleCommand();
                    }
                    oracleCommand.CommandText = text;
                    return oracleCommand;
                case DBType.MySQL:
                    if (mySQLCommand == null)
                    {
                        if (dbCommand != null)
                            dbCommand.Dispose();
                        mySQLCommand = new MySql.Data.MySqlClient.MySqlCommand();
                    }
                    mySQLCommand.CommandText = text;
                    mySQLCommand.CommandTimeout = timeout;
                    return mySQLCommand;
                // Any DBType outside the five handled values ends here, before any command is
                // created or disposed.
                default:
                    throw new Exception(SR.E20802);
            }
        }

        /// <summary>
        /// Replaces the command's parameter collection with the entries of the table; a null table
        /// leaves the command with no parameters. The command must be of the provider class for
        /// Type, otherwise its cast local is null and the Parameters access throws
        /// NullReferenceException.
        /// </summary>
        private void FillParameters(Component dbCommand, IDictionary parameters)
        {
            // A null command is allowed and simply leaves nothing to fill; the public callers
            // already return early in that case.
            if (dbCommand == null)
                return;
            System.Data.Odbc.OdbcCommand odbcCommand = dbCommand as System.Data.Odbc.OdbcCommand;
            System.Data.SqlClient.SqlCommand sqlCommand = dbCommand as System.Data.SqlClient.SqlCommand;
            System.Data.OracleClient.OracleCommand oracleCommand = dbCommand as System.Data.OracleClient.OracleCommand;
            MySql.Data.MySqlClient.MySqlCommand mySQLCommand = dbCommand as MySql.Data.MySqlClient.MySqlCommand;

            switch (this.type)
            {
                case DBType.ODBC:
                    // Clearing first means a command reused across calls does not pile up
                    // parameters from earlier calls.
                    odbcCommand.Parameters.Clear();
                    if (parameters != null)
                        foreach (DictionaryEntry d in parameters)
                        {
                            // Every key must be a string, or the cast throws InvalidCastException.
                            // Values go to the provider unchanged, in the table's order, which
                            // binds them to the ? placeholders.
                            odbcCommand.Parameters.AddWithValue((String)d.Key, d.Value);
                        }
                    break;
                case DBType.SQL:
                    sqlCommand.Parameters.Clear();
                    if (parameters != null)
                        foreach (DictionaryEntry d in parameters)
                        {
                            // Each key is cast to String, so a non-string key throws
                            // InvalidCastException; the key becomes the parameter name the SQL
                            // text must refer to.
                            sqlCommand.Parameters.AddWithValue((String)d.Key, d.Value);
                        }
                    break;
                case DBType.Oracle:
                    oracleCommand.Parameters.Clear();
                    if (parameters != null)
                        foreach (DictionaryEntry d in parameters)
                        {
                            // Oracle and MySQL use Parameters.Add(name, value) rather than
                            // AddWithValue, each provider inferring the parameter type from the
                            // value.
                            oracleCommand.Parameters.Add((String)d.Key, d.Value);
                        }
                    break;
                case DBType.MySQL:
                    mySQLCommand.Parameters.Clear();
                    if (parameters != null)
                        foreach (DictionaryEntry d in parameters)
                        {
                            mySQLCommand.Parameters.Add((String)d.Key, d.Value);
                        }
                    break;
                // Nothing is loaded for OLE DB here; the execute methods copy the table straight
                // onto a new OleDbCommand instead, so the passed OleDbCommand's own parameters are
                // never touched.
                case DBType.OleDB:
                    break;
                default:
                    throw new Exception(SR.E20802);
            }
        }

        /// <summary>
        /// Returns the rows of the result as Hashtables keyed by column name, with at most maxRows
        /// entries, or null when dbCommand is null or the query yields no rows. The call order is
        /// fixed: parameters are filled, a new connection is attached and opened, the reader is
        /// drained by ReadRows, and the finally block closes the connection after the rows are
        /// copied.
        /// </summary>
        public Hashtable[] ExecuteQuery(Component dbCommand, IDictionary parameters, CommandBehavior behavior, int maxRows)
        {
            if (dbCommand == null)
                return null;

            // Must run before execution so the provider command carries the current parameter
            // values; for OLE DB it returns without doing anything.
            this.FillParameters(dbCommand, parameters);
            System.Data.Odbc.OdbcCommand odbcCommand = dbCommand as System.Data.Odbc.OdbcCommand;
            System.Data.SqlClient.SqlCommand sqlCommand = dbCommand as System.Data.SqlClient.SqlCommand;
            System.Data.OleDb.OleDbCommand oleDbCommand = dbCommand as System.Data.OleDb.OleDbCommand;
            System.Data.OracleClient.OracleCommand oracleCommand = dbCommand as System.Data.OracleClient.OracleCommand;
            MySql.Data.MySqlClient.MySqlCommand mySQLCommand = dbCommand as MySql.Data.MySqlClient.MySqlCommand;
            switch (this.type)
            {
                case DBType.ODBC:
                    try
                    {
                        // Each call assigns a brand-new connection, replacing whatever connection
                        // the reused command held from an earlier call.
                        odbcCommand.Connection = new System.Data.Odbc.OdbcConnection(this.connectionString);
                        // A freshly constructed connection starts Closed, so this test lets Open
                        // run on each call.
                        if (odbcCommand.Connection.State != ConnectionState.Open)
                            odbcCommand.Connection.Open();
                        // ReadRows reads every row it returns before this return completes, so the
                        // finally block closing the connection does not cut off the results.
                        return ReadRows(odbcCommand.ExecuteReader(behavior), maxRows);
                    }
                    finally { odbcCommand.Connection.Close(); }
                case DBType.SQL:
                    try { 
                        sqlCommand.Connection = new System.Data.SqlClient.SqlConnection(this.connectionString);
                        if (sqlCommand.Connection.State != ConnectionState.Open)
                            sqlCommand.Connection.Open();
                        return ReadRows(sqlCommand.ExecuteReader(behavior), maxRows);
                    }
                    finally { sqlCommand.Connection.Close(); }
                // OLE DB takes a separate path: a connection and a command from
                // connection.CreateCommand live only inside these using blocks and are disposed on
                // exit, including on an exception.
                case DBType.OleDB:
                    using (System.Data.OleDb.OleDbConnection connection = new System.Data.OleDb.OleDbConnection(this.connectionString))
                    {
                        connection.Open();
                        using (System.Data.OleDb.OleDbCommand command = connection.CreateCommand())
                        {
                            // Only the text and timeout are taken from the passed command; it must
                            // still be an OleDbCommand, since a null cast here throws
                            // NullReferenceException.
                            command.CommandText = oleDbCommand.CommandText;
                            command.CommandTimeout = oleDbCommand.CommandTimeout;
                            // A null table means no parameters; entries are added in the table's
                            // enumeration order with string keys, as in FillParameters.
                            if (parameters != null)
                                foreach (DictionaryEntry d in parameters)
                                {
                                    command.Parameters.AddWithValue((String)d.Key, d.Value);
                                }
                            // As with the other providers, the rows are copied out before the
                            // using blocks dispose the command and connection.
                            return ReadRows(command.ExecuteReader(behavior), maxRows);
                        }
                    }
                case DBType.Oracle:
                    try
                    {
                        oracleCommand.Connection = new System.Data.OracleClient.OracleConnection(this.connectionString);
                        if (oracleCommand.Connection.State != ConnectionState.Open)
                            oracleCommand.Connection.Open();
                        return ReadRows(oracleCommand.ExecuteReader(behavior), maxRows);
                    }
                    finally { oracleCommand.Connection.Close(); }
                case DBType.MySQL:
                    try
                    {
                        mySQLCommand.Connection = new MySql.Data.MySqlClient.MySqlConnection(this.connectionString);
                        if (mySQLCommand.Connection.State != ConnectionState.Open)
                            mySQLCommand.Connection.Open();
                        return ReadRows(mySQLCommand.ExecuteReader(behavior), maxRows);
                    }
                    finally { mySQLCommand.Connection.Close(); }
                default:
                    throw new Exception(SR.E20802);
            }
        }

        /// <summary>
        /// Runs a statement that returns no rows and passes back the provider's count of affected
        /// rows; a null command returns 0 without opening a connection. The connection handling
        /// mirrors ExecuteQuery: new connection per call, opened, executed, closed in finally or by
        /// the using blocks for OLE DB.
        /// </summary>
        public int ExecuteNonQuery(Component dbCommand, IDictionary parameters)
        {
            if (dbCommand == null)  return 0;

            this.FillParameters(dbCommand, parameters);
            System.Data.Odbc.OdbcCommand odbcCommand = dbCommand as System.Data.Odbc.OdbcCommand;
            System.Data.SqlClient.SqlCommand sqlCommand = dbCommand as System.Data.SqlClient.SqlCommand;
            System.Data.OleDb.OleDbCommand oleDbCommand = dbCommand as System.Data.OleDb.OleDbCommand;
            System.Data.OracleClient.OracleCommand oracleCommand = dbCommand as System.Data.OracleClient.OracleCommand;
            MySql.Data.MySqlClient.MySqlCommand mySQLCommand = dbCommand as MySql.Data.MySqlClient.MySqlCommand;
            switch(this.type)
            {
                case DBType.ODBC:
                    try
                    {
                        // Replaces any connection the reused command held, so a command never
                        // keeps a connection open between calls.
                        odbcCommand.Connection = new System.Data.Odbc.OdbcConnection(this.connectionString);
                        if (odbcCommand.Connection.State != ConnectionState.Open)
                            odbcCommand.Connection.Open();
                        return odbcCommand.ExecuteNonQuery();
                    }
                    finally { odbcCommand.Connection.Close(); }
                case DBType.SQL:
                    try {
                        sqlCommand.Connection = new System.Data.SqlClient.SqlConnection(this.connectionString);
                        if (sqlCommand.Connection.State != ConnectionState.Open)
                            sqlCommand.Connection.Open();
                        return sqlCommand.ExecuteNonQuery(); 
                    }
                    finally { sqlCommand.Connection.Close(); }
                // As in ExecuteQuery, OLE DB runs a new command built from the passed command's
                // text and timeout plus the parameter table.
                case DBType.OleDB:
                    using (System.Data.OleDb.OleDbConnection connection = new System.Data.OleDb.OleDbConnection(this.connectionString))
                    {
                        connection.Open();
                        using (System.Data.OleDb.OleDbCommand command = connection.CreateCommand())
                        {
                            command.CommandText = oleDbCommand.CommandText;
                            command.CommandTimeout = oleDbCommand.CommandTimeout;
                            if (parameters != null)
                                foreach (DictionaryEntry d in parameters)
                                {
                                    command.Parameters.AddWithValue((String)d.Key, d.Value);
                                }
                            return command.ExecuteNonQuery();
                        }
                    }
                case DBType.Oracle:
                    try
                    {
                        oracleCommand.Connection = new System.Data.OracleClient.OracleConnection(this.connectionString);
                        if (oracleCommand.Connection.State != ConnectionState.Open)
                            oracleCommand.Connection.Open();
                        return oracleCommand.ExecuteNonQuery();
                    }
                    finally { oracleCommand.Connection.Close(); }
                case DBType.MySQL:
                    try
                    {
                        mySQLCommand.Connection = new MySql.Data.MySqlClient.MySqlConnection(this.connectionString);
                        if (mySQLCommand.Connection.State != ConnectionState.Open)
                            mySQLCommand.Connection.Open();
                        return mySQLCommand.ExecuteNonQuery();
                    }
                    finally { mySQLCommand.Connection.Close(); }
                default:
                    throw new Exception(SR.E20802);
            }
        }

        /// <summary>
        /// Returns the first column of the first row as the provider reports it, or null when
        /// dbCommand is null. Connections are created, opened and closed per call exactly as in
        /// ExecuteNonQuery.
        /// </summary>
        public object ExecuteScalar(Component dbCommand, IDictionary parameters)
        {
            if (dbCommand == null) return null;

            // Loads parameters before the provider switch; the OLE DB branch adds its own from the
            // same table instead.
            this.FillParameters(dbCommand, parameters);
            System.Data.Odbc.OdbcCommand odbcCommand = dbCommand as System.Data.Odbc.OdbcCommand;
            System.Data.SqlClient.SqlCommand sqlCommand = dbCommand as System.Data.SqlClient.SqlCommand;
            System.Data.OleDb.OleDbCommand oleDbCommand = dbCommand as System.Data.OleDb.OleDbCommand;
            System.Data.OracleClient.OracleCommand oracleCommand = dbCommand as System.Data.OracleClient.OracleCommand;
            MySql.Data.MySqlClient.MySqlCommand mySQLCommand = dbCommand as MySql.Data.MySqlClient.MySqlCommand;
            switch (this.type)
            {
                case DBType.ODBC:
                    try
                    {
                        odbcCommand.Connection = new System.Data.Odbc.OdbcConnection(this.connectionString);
                        if (odbcCommand.Connection.State != ConnectionState.Open)
                            odbcCommand.Connection.Open();
                        // The result object is returned as-is, so the caller must handle the
                        // provider's own value types, including DBNull for a database null.
                        return odbcCommand.ExecuteScalar();
                    }
                    finally { odbcCommand.Connection.Close(); }
                case DBType.SQL:
                    try
                    {
                        sqlCommand.Connection = new System.Data.SqlClient.SqlConnection(this.connectionString);
                        if (sqlCommand.Connection.State != ConnectionState.Open)
                            sqlCommand.Connection.Open();
                        return sqlCommand.ExecuteScalar();
                    }
                    finally { sqlCommand.Connection.Close(); }
                // The OLE DB connection and command are disposed when the using blocks end, after
                // ExecuteScalar has produced its value.
                case DBType.OleDB:
                    using (System.Data.OleDb.OleDbConnection connection = new System.Data.OleDb.OleDbConnection(this.connectionString))
                    {
                        connection.Open();
                        using (System.Data.OleDb.OleDbCommand command = connection.CreateCommand())
                        {
                            command.CommandText = oleDbCommand.CommandText;
                            command.CommandTimeout = oleDbCommand.CommandTimeout;
                            if (parameters != null)
                                foreach (DictionaryEntry d in parameters)
                                {
                                    command.Parameters.AddWithValue((String)d.Key, d.Value);
                                }
                            return command.ExecuteScalar();
                        }
                    }
                case DBType.Oracle:
                    try
                    {
                        oracleCommand.Connection = new System.Data.OracleClient.OracleConnection(this.connectionString);
                        if (oracleCommand.Connection.State != ConnectionState.Open)
                            oracleCommand.Connection.Open();
                        return oracleCommand.ExecuteScalar();
                    }
                    finally { oracleCommand.Connection.Close(); }
                case DBType.MySQL:
                    try
                    {
                        mySQLCommand.Connection = new MySql.Data.MySqlClient.MySqlConnection(this.connectionString);
                        if (mySQLCommand.Connection.State != ConnectionState.Open)
                            mySQLCommand.Connection.Open();
                        return mySQLCommand.ExecuteScalar();
                    }
                    finally { mySQLCommand.Connection.Close(); }
                default:
                    // Same failure as in the other methods for a DBType the switch does not
                    // handle.
                    throw new Exception(SR.E20802); ;
            }
        }

        /// <summary>
        /// The five ReadRows overloads share one body and differ only in reader class. Each copies
        /// up to maxRows rows into Hashtables keyed by column name, closes the reader, and returns
        /// null rather than an empty array when nothing was copied.
        /// </summary>
        private Hashtable[] ReadRows(System.Data.Odbc.OdbcDataReader reader, int maxRows)
        {
            ArrayList rows = null;

            // A null reader or one with no rows skips straight to the null return.
            if (reader != null && reader.HasRows)
            {
                // Read is called before the count check, so the row that ends the loop has already
                // been read. Example with maxRows 2 and three rows: reads 1 and 2 pass with the
                // count going 2→1→0, the third Read succeeds but 0 > 0 fails and it is not stored.
                // A maxRows of 0 or less stores no rows and gives null.
                while (reader.Read() && maxRows-- > 0)
                {
                    // The list is created lazily, which is what lets an empty result come back as
                    // null.
                    if (rows == null)
                        rows = new ArrayList();
                    Hashtable row = new Hashtable();
                    rows.Add(row);
                    int cnt = reader.FieldCount;
                    for (int f = 0; f < cnt; f++)
                    {
                        string name = reader.GetName(f);
                        // Database nulls become plain null, so row[name] cannot tell a null column
                        // from a missing one.
                        object value = reader.IsDBNull(f) ? null : reader.GetValue(f);
                        // Keys are column names; two columns with the same name share one key and
                        // the later one overwrites the earlier.
                        row[name] = value;
                    }
                }
                // Closing the reader here comes before the caller's finally block closes the
                // connection.
                reader.Close();
            }
            if (rows == null)
                return null;
            // ToArray with typeof(Hashtable) builds a typed array that can be cast to Hashtable[],
            // keeping the rows in read order.
            return (Hashtable[])rows.ToArray(typeof(Hashtable));
        }

        /// <summary>
        /// Same copy logic as the ODBC overload, for SqlDataReader.
        /// </summary>
        private Hashtable[] ReadRows(System.Data.SqlClient.SqlDataReader reader, int maxRows)
        {
            ArrayList rows = null;

            if (reader != null && reader.HasRows)
            {
                while (reader.Read() && maxRows-- > 0)
                {
                    if (rows == null)
                        rows = new ArrayList();
                    Hashtable row = new Hashtable();
                    rows.Add(row);
                    int cnt = reader.FieldCount;
                    for (int f = 0; f < cnt; f++)
                    {
                        string name = reader.GetName(f);
                        object value = reader.IsDBNull(f) ? null : reader.GetValue(f);
                        row[name] = value;
                    }
                }
                reader.Close();
            }
            if (rows == null)
                return null;
            return (Hashtable[])rows.ToArray(typeof(Hashtable));
        }

        /// <summary>
        /// Same copy logic, for OleDbDataReader; called from inside the OLE DB using blocks, so the
        /// reader is drained before they dispose.
        /// </summary>
        private Hashtable[] ReadRows(System.Data.OleDb.OleDbDataReader reader, int maxRows)
        {
            ArrayList rows = null;

            if (reader != null && reader.HasRows)
            {
                while (reader.Read() && maxRows-- > 0)
                {
                    if (rows == null)
                        rows = new ArrayList();
                    Hashtable row = new Hashtable();
                    rows.Add(row);
                    int cnt = reader.FieldCount;
                    for (int f = 0; f < cnt; f++)
                    {
                        string name = reader.GetName(f);
                        object value = reader.IsDBNull(f) ? null : reader.GetValue(f);
                        row[name] = value;
                    }
                }
                reader.Close();
            }
            if (rows == null)
                return null;
            return (Hashtable[])rows.ToArray(typeof(Hashtable));
        }

        /// <summary>
        /// Same copy logic, for OracleDataReader.
        /// </summary>
        private Hashtable[] ReadRows(System.Data.OracleClient.OracleDataReader reader, int maxRows)
        {
            ArrayList rows = null;

            if (reader != null && reader.HasRows)
            {
                while (reader.Read() && maxRows-- > 0)
                {
                    if (rows == null)
                        rows = new ArrayList();
                    Hashtable row = new Hashtable();
                    rows.Add(row);
                    int cnt = reader.FieldCount;
                    for (int f = 0; f < cnt; f++)
                    {
                        string name = reader.GetName(f);
                        object value = reader.IsDBNull(f) ? null : reader.GetValue(f);
                        row[name] = value;
                    }
                }
                reader.Close();
            }
            if (rows == null)
                return null;
            return (Hashtable[])rows.ToArray(typeof(Hashtable));
        }

        /// <summary>
        /// Same copy logic, for MySqlDataReader.
        /// </summary>
        private Hashtable[] ReadRows(MySql.Data.MySqlClient.MySqlDataReader reader, int maxRows)
        {
            ArrayList rows = null;

            if (reader != null && reader.HasRows)
            {
                while (reader.Read() && maxRows-- > 0)
                {
                    if (rows == null)
                        rows = new ArrayList();
                    Hashtable row = new Hashtable();
                    rows.Add(row);
                    int cnt = reader.FieldCount;
                    for (int f = 0; f < cnt; f++)
                    {
                        string name = reader.GetName(f);
                        object value = reader.IsDBNull(f) ? null : reader.GetValue(f);
                        row[name] = value;
                    }
                }
                reader.Close();
            }
            if (rows == null)
                return null;
            return (Hashtable[])rows.ToArray(typeof(Hashtable));
        }

        /// <summary>
        /// Shows only the provider kind, so the connection string does not appear in logs or debug
        /// output.
        /// </summary>
        public override string ToString()
        {
            return string.Format("{0}", this.type);
        }
    }
}
