/*
 * Runs commands against one of five ADO.NET providers, chosen by the DBType given at construction;
 * the host keeps only that type and a connection string. GetDBCommand produces or reuses a
 * provider-specific command object. ExecuteQuery, ExecuteNonQuery and ExecuteScalar then fill that
 * command's parameters from a dictionary, attach a fresh connection built from the stored string,
 * open it, run the command and close the connection in a finally block. Query results are copied
 * by per-provider ReadRows overloads into an array of Hashtables keyed by column name. The execute
 * methods expect a command of the provider matching the host's type, as GetDBCommand returns.
 */
using System;
using System.Collections;
using System.ComponentModel;
using System.Data;
using System.Data.Odbc;
using System.Data.OleDb;
using System.Data.OracleClient;
using System.Data.SqlClient;

using MySql.Data.MySqlClient;


namespace Zalrafen.Data
{

  public sealed class DBConnectionHost : IDisposable
  {

    /// <summary>
    /// Fixed for the life of the host. Every switch below dispatches on it, and any enum value
    /// outside the five handled cases ends in the "Unsupported DB type" exception.
    /// </summary>
    DBType type;
    string connectionString;

    public DBType Type { get { return type; } }

    public DBConnectionHost(DBType type, string connectionString)
    {

      this.type = type;
      this.connectionString = connectionString;
    }

    ~DBConnectionHost()
    {

      Dispose(false);
    }

    #region IDisposable Members

    /// <summary>
    /// Calls Dispose(true), then suppresses finalization so the finalizer does not also run
    /// Dispose(false) later.
    /// </summary>
    public void Dispose()
    {

      Dispose(true);
      GC.SuppressFinalize(this);
    }

    void Dispose(bool disposing)
    {

    }

    #endregion

    /// <summary>
    /// Reuses dbCommand when it is already of the host's provider type; otherwise it disposes
    /// dbCommand (if non-null) and creates a new command of the right type. Example: with type SQL
    /// and an OdbcCommand passed in, the OdbcCommand is disposed and a new SqlCommand carrying the
    /// given text and timeout is returned. Callers should keep the returned object and pass it back
    /// next time, since a passed-in command of the wrong type is no longer usable afterwards.
    /// </summary>
    public Component GetDBCommand(Component dbCommand, string text, int timeout, object[] parameters)
    {

      // Each as-cast yields null unless dbCommand is of that provider's command type, so at most
      // one of these five is non-null.
      OdbcCommand  odbc = dbCommand as OdbcCommand;
      SqlCommand   sql  = dbCommand as SqlCommand;
      OleDbCommand oleDB = dbCommand as OleDbCommand;
      OracleCommand ora = dbCommand as OracleCommand;
      MySqlCommand mysql = dbCommand as MySqlCommand;

      switch (type)
      {

        case DBType.ODBC:

          // A null dbCommand also lands here, so the first call can pass null to get a new
          // command.
          if (odbc == null)
          {

            if (dbCommand != null) dbCommand.Dispose();

            odbc = new OdbcCommand();
          }

          odbc.CommandText    = text;
          odbc.CommandTimeout = timeout;            

          return odbc;                    

        case DBType.SQL:

          if (sql == null)
          {

            if (dbCommand != null) dbCommand.Dispose();

            sql = new SqlCommand();
          }

          sql.CommandText    = text;
          sql.CommandTimeout = timeout;

          return sql;

        case DBType.OleDB:

          if (oleDB == null)
          {

            if (dbCommand != null) dbCommand.Dispose();

            oleDB = new OleDbCommand();
          }

          oleDB.CommandText    = text;
          oleDB.CommandTimeout = timeout;
          
          return oleDB;

        case DBType.Oracle:

          if (ora == null)
          {

            if (dbCommand != null) dbCommand.Dispose();

            ora = new OracleCommand();
          }

          ora.CommandText = text;

          return ora;

        case DBType.MySQL:

          if (mysql == null)
          {

            if (dbCommand != null) dbCommand.Dispose();

            mysql = new MySqlCommand();
          }

          mysql.CommandText = text;
          mysql.CommandTimeout = timeout;

          return mysql;

      }

      // Reached only for a DBType value that none of the cases match.
      throw new Exception("Unsupported DB type");
    }

    /// <summary>
    /// Replaces the command's parameters with the dictionary entries. Existing parameters are
    /// cleared first, so values from a previous execution never carry over. Each key is cast to
    /// string, so non-string keys throw InvalidCastException. A null dictionary leaves the command
    /// with no parameters.
    /// </summary>
    private void FillParameters(Component dbCommand, IDictionary parameters)
    {

      if (dbCommand == null) return;

      OdbcCommand  odbc = dbCommand as OdbcCommand;
      SqlCommand   sql  = dbCommand as SqlCommand;
      OleDbCommand oleDB = dbCommand as OleDbCommand;
      OracleCommand ora = dbCommand as OracleCommand;
      MySqlCommand mysql = dbCommand as MySqlCommand;

      // Dispatches on the host's type rather than on the command's runtime type, so the command
      // must be of the matching provider or the variable used in that case is null.
      switch (type)
      {

        case DBType.ODBC:

          odbc.Parameters.Clear();

          if (parameters != null)
          {

            foreach (DictionaryEntry entry in parameters)
            {

              odbc.Parameters.Add((string)entry.Key, entry.Value);
            }
          }

          return;                    

        case DBType.SQL:

          sql.Parameters.Clear();

          if (parameters != null)
          {

            foreach (DictionaryEntry entry in parameters)
            {

              sql.Parameters.Add((string)entry.Key, entry.Value);
            }
          }

          return;                    

        case DBType.OleDB:

          oleDB.Parameters.Clear();

          if (parameters != null)
          {

            foreach (DictionaryEntry entry in parameters)
            {

              oleDB.Parameters.Add((string)entry.Key, entry.Value);
            }
          }

          return;                    

        case DBType.Oracle:

          ora.Parameters.Clear();

          if (parameters != null)
          {

            foreach (DictionaryEntry entry in parameters)
            {

              ora.Parameters.Add((string)entry.Key, entry.Value);
            }
          }

          return;                    

        case DBType.MySQL:

          mysql.Parameters.Clear();

          if (parameters != null)
          {

            foreach (DictionaryEntry entry in parameters)
            {

              mysql.Parameters.Add((string)entry.Key, entry.Value);
            }
          }

          return;                    

      }

      throw new Exception("Unsupported DB type");
    }

    /// <summary>
    /// Returns null for a null command. Otherwise it returns the rows read, up to maxRows, or null
    /// when the reader yields none.
    /// </summary>
    public Hashtable[] ExecuteQuery(Component dbCommand, IDictionary parameters, CommandBehavior behavior, int maxRows)
    {

      if (dbCommand == null) return null;
      
      // Parameters are set before any connection is attached, so a bad key fails before a
      // connection is opened.
      FillParameters(dbCommand, parameters);

      OdbcCommand  odbc = dbCommand as OdbcCommand;
      SqlCommand   sql  = dbCommand as SqlCommand;
      OleDbCommand oleDB = dbCommand as OleDbCommand;
      OracleCommand ora = dbCommand as OracleCommand;
      MySqlCommand mysql = dbCommand as MySqlCommand;

      switch (type)
      {

        case DBType.ODBC:

          try
          {

            // A new connection object is built from the stored string on every call and replaces
            // whatever the command held. The finally block closes it only after ReadRows has
            // consumed and closed the reader, so the returned Hashtables stay usable without a
            // live connection.
            odbc.Connection = new OdbcConnection(connectionString);

            if (odbc.Connection.State != ConnectionState.Open)
            {

              odbc.Connection.Open();
            }

            return ReadRows(odbc.ExecuteReader(behavior), maxRows);
          }
          finally
          {

            odbc.Connection.Close();
          }

        case DBType.SQL:

          try
          {

            // Same pattern as the ODBC branch: a fresh connection is opened, the rows are read,
            // and the connection is closed in finally.
            sql.Connection = new SqlConnection(connectionString);

            if (sql.Connection.State != ConnectionState.Open)
            {

              sql.Connection.Open();
            }

            return ReadRows(sql.ExecuteReader(behavior), maxRows);
          }
          finally
          {

            sql.Connection.Close();
          }
          
        case DBType.OleDB:

          try
          {

            // Same fresh-connection, read and close sequence, using the OleDb provider.
            oleDB.Connection = new OleDbConnection(connectionString);

            if (oleDB.Connection.State != ConnectionState.Open)
            {

              oleDB.Connection.Open();
            }

            return ReadRows(oleDB.ExecuteReader(behavior), maxRows);
          }
          finally
          {

            oleDB.Connection.Close();
          }

        case DBType.Oracle:

          try
          {

            // Same sequence for Oracle, with the OracleDataReader overload of ReadRows.
            ora.Connection = new OracleConnection(connectionString);

            if (ora.Connection.State != ConnectionState.Open)
            {

              ora.Connection.Open();
            }

            return ReadRows(ora.ExecuteReader(behavior), maxRows);
          }
          finally
          {

            ora.Connection.Close();
          }

        case DBType.MySQL:

          try
          {

            // Same sequence for MySQL, with the MySqlDataReader overload of ReadRows.
            mysql.Connection = new MySqlConnection(connectionString);

            if (mysql.Connection.State != ConnectionState.Open)
            {

              mysql.Connection.Open();
            }

            return ReadRows(mysql.ExecuteReader(behavior), maxRows);
          }
          finally
          {

            mysql.Connection.Close();
          }        
      }

      throw new Exception("Unsupported DB type");
    }

    /// <summary>
    /// Returns the provider's affected-row count, or 0 for a null command. It uses the same fill,
    /// connect, run and close pattern as ExecuteQuery.
    /// </summary>
    public int ExecuteNonQuery(Component dbCommand, IDictionary parameters)
    {

      if (dbCommand == null) return 0;

      FillParameters(dbCommand, parameters);

      OdbcCommand  odbc = dbCommand as OdbcCommand;
      SqlCommand   sql  = dbCommand as SqlCommand;
      OleDbCommand oleDB = dbCommand as OleDbCommand;
      OracleCommand ora = dbCommand as OracleCommand;
      MySqlCommand mysql = dbCommand as MySqlCommand;

      switch (type)
      {

        case DBType.ODBC:

          try
          {

            // Each execution opens its own connection, so no connection state is shared between
            // calls on the same host.
            odbc.Connection = new OdbcConnection(connectionString);

            if (odbc.Connection.State != ConnectionState.Open)
            {

              odbc.Connection.Open();
            }

            return odbc.ExecuteNonQuery();
          }
          finally
          {

            odbc.Connection.Close();
          }

        case DBType.SQL:

          try
          {

            sql.Connection = new SqlConnection(connectionString);

            if (sql.Connection.State != ConnectionState.Open)
            {

              sql.Connection.Open();
            }

            return sql.ExecuteNonQuery();
          }
          finally
          {

            sql.Connection.Close();
          }

        case DBType.OleDB:

          try
          {

            oleDB.Connection = new OleDbConnection(connectionString);

            if (oleDB.Connection.State != ConnectionState.Open)
            {

              oleDB.Connection.Open();
            }

            return oleDB.ExecuteNonQuery();
          }
          finally
          {

            oleDB.Connection.Close();
          }

        case DBType.Oracle:

          try
          {

            ora.Connection = new OracleConnection(connectionString);

            if (ora.Connection.State != ConnectionState.Open)
            {

              ora.Connection.Open();
            }

            return ora.ExecuteNonQuery();
          }
          finally
          {

            ora.Connection.Close();
          }

        case DBType.MySQL:

          try
          {

            mysql.Connection = new MySqlConnection(connectionString);

            if (mysql.Connection.State != ConnectionState.Open)
            {

              mysql.Connection.Open();
            }

            return mysql.ExecuteNonQuery();
          }
          finally
          {

            mysql.Connection.Close();
          }
      }

      throw new Exception("Unsupported DB type");
    }

    /// <summary>
    /// Returns the first column of the first row as the provider reports it, or null for a null
    /// command. The connection is opened and closed around this single call.
    /// </summary>
    public object ExecuteScalar(Component dbCommand, IDictionary parameters)
    {

      if (dbCommand == null) return null;

      FillParameters(dbCommand, parameters);

      OdbcCommand  odbc = dbCommand as OdbcCommand;
      SqlCommand   sql  = dbCommand as SqlCommand;
      OleDbCommand oleDB = dbCommand as OleDbCommand;
      OracleCommand ora = dbCommand as OracleCommand;
      MySqlCommand mysql = dbCommand as MySqlCommand;

      switch (type)
      {

        case DBType.ODBC:

          try
          {

            // As in the other execute methods, the connection is closed in finally even when
            // ExecuteScalar throws.
            odbc.Connection = new OdbcConnection(connectionString);

            if (odbc.Connection.State != ConnectionState.Open)
            {

              odbc.Connection.Open();
            }

            return odbc.ExecuteScalar();
          }
          finally
          {

            odbc.Connection.Close();
          }

        case DBType.SQL:

          try
          {

            sql.Connection = new SqlConnection(connectionString);

            if (sql.Connection.State != ConnectionState.Open)
            {

              sql.Connection.Open();
            }

            return sql.ExecuteScalar();
          }
          finally
          {

            sql.Connection.Close();
          }

        case DBType.OleDB:

          try
          {

            oleDB.Connection = new OleDbConnection(connectionString);

            if (oleDB.Connection.State != ConnectionState.Open)
            {

              oleDB.Connection.Open();
            }

            return oleDB.ExecuteScalar();
          }
          finally
          {

            oleDB.Connection.Close();
          }

        case DBType.Oracle:

          try
          {

            ora.Connection = new OracleConnection(connectionString);

            if (ora.Connection.State != ConnectionState.Open)
            {

              ora.Connection.Open();
            }

            return ora.ExecuteScalar();
          }
          finally
          {

            ora.Connection.Close();
          }

        case DBType.MySQL:

          try
          {

            mysql.Connection = new MySqlConnection(connectionString);

            if (mysql.Connection.State != ConnectionState.Open)
            {

              mysql.Connection.Open();
            }

            return mysql.ExecuteScalar();
          }
          finally
          {

            mysql.Connection.Close();
          }
      }

      throw new Exception("Unsupported DB type");
    }

    /// <summary>
    /// Copies at most maxRows rows into Hashtables that map each column name to its value, turning
    /// DBNull into null. Read runs before the counter is tested: with maxRows 2, the loop takes
    /// rows one and two (counter 2 to 1, then 1 to 0), then advances to a third row and stops on 0
    /// &gt; 0. A maxRows of zero or less, a null reader or an empty result all give null rather
    /// than an empty array.
    /// </summary>
    private Hashtable[] ReadRows(OdbcDataReader reader, int maxRows)
    {

      ArrayList al = null;

      if (reader != null && reader.HasRows)
      {

        while (reader.Read() && (maxRows-- > 0))
        {

          if (al == null)
          {

            al = new ArrayList();
          }

          Hashtable ht = new Hashtable();

          al.Add(ht);

          int count = reader.FieldCount;

          for (int i = 0; i < count; i++)
          {

            string name = reader.GetName(i);
            // If two columns share a name, the later one overwrites the earlier in the row's
            // Hashtable.
            object val  = reader.IsDBNull(i) ? null : reader.GetValue(i);

            ht[name] = val;
          }
        }

        // The reader is closed only inside this branch; a reader without rows is not closed here.
        reader.Close();
      }

      // al is created lazily on the first row taken, so it is still null when no row was taken.
      if (al == null) return null;

      return (Hashtable[])al.ToArray(typeof(Hashtable));
    }

    /// <summary>
    /// Same logic as the ODBC overload. Overload resolution picks the overload by the static reader
    /// type that each provider's ExecuteReader returns.
    /// </summary>
    private Hashtable[] ReadRows(SqlDataReader reader, int maxRows)
    {

      ArrayList al = null;

      if (reader != null && reader.HasRows)
      {

        while (reader.Read() && (maxRows-- > 0))
        {

          if (al == null)
          {

            al = new ArrayList();
          }

          Hashtable ht = new Hashtable();

          al.Add(ht);

          int count = reader.FieldCount;

          for (int i = 0; i < count; i++)
          {

            string name = reader.GetName(i);
            object val  = reader.IsDBNull(i) ? null : reader.GetValue(i);

            ht[name] = val;
          }
        }

        reader.Close();
      }

      if (al == null) return null;

      return (Hashtable[])al.ToArray(typeof(Hashtable));
    }

    /// <summary>
    /// Same row copying for OleDbDataReader, with the same maxRows counting and null result when
    /// nothing is read.
    /// </summary>
    private Hashtable[] ReadRows(OleDbDataReader reader, int maxRows)
    {

      ArrayList al = null;

      if (reader != null && reader.HasRows)
      {

        while (reader.Read() && (maxRows-- > 0))
        {

          if (al == null)
          {

            al = new ArrayList();
          }

          Hashtable ht = new Hashtable();

          al.Add(ht);

          int count = reader.FieldCount;

          for (int i = 0; i < count; i++)
          {

            string name = reader.GetName(i);
            object val  = reader.IsDBNull(i) ? null : reader.GetValue(i);

            ht[name] = val;
          }
        }

        reader.Close();
      }

      if (al == null) return null;

      return (Hashtable[])al.ToArray(typeof(Hashtable));
    }

    /// <summary>
    /// Same row copying for OracleDataReader, with the same maxRows counting and null result when
    /// nothing is read.
    /// </summary>
    private Hashtable[] ReadRows(OracleDataReader reader, int maxRows)
    {

      ArrayList al = null;

      if (reader != null && reader.HasRows)
      {

        while (reader.Read() && (maxRows-- > 0))
        {

          if (al == null)
          {

            al = new ArrayList();
          }

          Hashtable ht = new Hashtable();

          al.Add(ht);

          int count = reader.FieldCount;

          for (int i = 0; i < count; i++)
          {

            string name = reader.GetName(i);
            object val  = reader.IsDBNull(i) ? null : reader.GetValue(i);

            ht[name] = val;
          }
        }

        reader.Close();
      }

      if (al == null) return null;

      return (Hashtable[])al.ToArray(typeof(Hashtable));
    }

    /// <summary>
    /// Same row copying for MySqlDataReader, with the same maxRows counting and null result when
    /// nothing is read.
    /// </summary>
    private Hashtable[] ReadRows(MySqlDataReader reader, int maxRows)
    {

      ArrayList al = null;

      if (reader != null && reader.HasRows)
      {

        while (reader.Read() && (maxRows-- > 0))
        {

          if (al == null)
          {

            al = new ArrayList();
          }

          Hashtable ht = new Hashtable();

          al.Add(ht);

          int count = reader.FieldCount;

          for (int i = 0; i < count; i++)
          {

            string name = reader.GetName(i);
            object val = reader.IsDBNull(i) ? null : reader.GetValue(i);

            ht[name] = val;
          }
        }

        reader.Close();
      }

      if (al == null) return null;

      return (Hashtable[])al.ToArray(typeof(Hashtable));
    }
  }
}
