// A stand-in for SQL Server Compact's provider (System.Data.SqlServerCe), which is Windows-only
// and not served here. It hands the work to SQLite through Microsoft.Data.Sqlite, with SQLite3
// Multiple Ciphers encrypting the file under the password. Only the members DBHelper calls exist.
using System;
using System.Collections.Generic;
using System.Data;
using System.Data.Common;
using System.Globalization;
using System.IO;
using System.Text;
using System.Text.RegularExpressions;
using Microsoft.Data.Sqlite;

namespace System.Data.SqlServerCe
{
    public enum ResultSetOptions
    {
        Scrollable = 1
    }

    public class SqlCeConnection
    {
        internal SqliteConnection m_Connection;
        internal SqliteTransaction m_Transaction = null;

        public SqlCeConnection(string connectionString)
            : this(ToSqlite(connectionString, SqliteOpenMode.ReadWrite))
        {
        }

        internal SqlCeConnection(SqliteConnectionStringBuilder builder)
        {
            m_Connection = new SqliteConnection(builder.ConnectionString);
        }

        public ConnectionState State
        {
            get
            {
                return m_Connection.State;
            }
        }

        /// <summary>
        /// Reads sqlite_master so that a wrong or missing password fails here and not later.
        /// </summary>
        public void Open()
        {
            m_Connection.Open();
            using (SqliteCommand cmd = new SqliteCommand("SELECT count(*) FROM sqlite_master", m_Connection))
            {
                cmd.ExecuteScalar();
            }
        }

        public void Close()
        {
            m_Connection.Close();
            m_Transaction = null;
        }

        public SqlCeTransaction BeginTransaction()
        {
            m_Transaction = m_Connection.BeginTransaction();
            return new SqlCeTransaction(m_Transaction);
        }

        /// <summary>
        /// Reads "Data Source" (empty when left out or empty) and "password" from a SQL Server
        /// Compact connection string; "max database size" is accepted and not enforced.
        /// </summary>
        internal static SqliteConnectionStringBuilder ToSqlite(string connectionString, SqliteOpenMode mode)
        {
            DbConnectionStringBuilder ce = new DbConnectionStringBuilder();
            ce.ConnectionString = connectionString;

            SqliteConnectionStringBuilder builder = new SqliteConnectionStringBuilder();
            if (ce.ContainsKey("Data Source"))
            {
                builder.DataSource = (string)ce["Data Source"];
            }
            builder.Mode = mode;
            builder.Pooling = false;
            if (ce.ContainsKey("password"))
            {
                builder.Password = (string)ce["password"];
            }
            return builder;
        }
    }

    public class SqlCeTransaction : IDisposable
    {
        internal SqliteTransaction m_Transaction;

        internal SqlCeTransaction(SqliteTransaction transaction)
        {
            m_Transaction = transaction;
        }

        public void Commit()
        {
            m_Transaction.Commit();
        }

        public void Rollback()
        {
            m_Transaction.Rollback();
        }

        public void Dispose()
        {
            m_Transaction.Dispose();
        }
    }

    public class SqlCeParameterCollection
    {
        private SqliteParameterCollection m_Parameters;

        internal SqlCeParameterCollection(SqliteParameterCollection parameters)
        {
            m_Parameters = parameters;
        }

        /// <summary>
        /// The name may come with or without its "@".
        /// </summary>
        public void Add(string parameterName, object value)
        {
            m_Parameters.AddWithValue(parameterName, value);
        }
    }

    public class SqlCeCommand : IDisposable
    {
        private SqlCeConnection m_Connection;
        private SqliteCommand m_Command;

        public SqlCeCommand(string commandText, SqlCeConnection connection)
        {
            // DATEPART(weekday, x) is T-SQL; SQLite's %w counts Sunday as 0, SQL Server Compact as 1.
            string sql = Regex.Replace(commandText, @"DATEPART\(\s*weekday\s*,\s*([^)]*)\)", "(strftime('%w', $1) + 1)", RegexOptions.IgnoreCase);
            m_Connection = connection;
            m_Command = new SqliteCommand(sql, connection.m_Connection);
            Parameters = new SqlCeParameterCollection(m_Command.Parameters);
        }

        public CommandType CommandType { get; set; }

        public SqlCeTransaction Transaction { get; set; }

        public SqlCeParameterCollection Parameters { get; private set; }

        public int ExecuteNonQuery()
        {
            Enlist();
            return m_Command.ExecuteNonQuery();
        }

        public SqlCeResultSet ExecuteResultSet(ResultSetOptions options)
        {
            Enlist();
            using (SqliteDataReader reader = m_Command.ExecuteReader())
            {
                return new SqlCeResultSet(reader);
            }
        }

        public void Dispose()
        {
            m_Command.Dispose();
        }

        /// <summary>
        /// SQLite has one transaction to a connection, so a command with no transaction of its
        /// own runs on the connection's pending one.
        /// </summary>
        private void Enlist()
        {
            SqliteTransaction pending = m_Connection.m_Transaction;
            if (null != pending && null == pending.Connection)
            {
                pending = null;
            }
            m_Command.Transaction = (null != Transaction) ? Transaction.m_Transaction : pending;
        }
    }

    /// <summary>
    /// Scrollable: every row is read when the command runs.
    /// </summary>
    public class SqlCeResultSet : IDisposable
    {
        private string[] m_Names;
        private List<object[]> m_Rows = new List<object[]>();
        private int m_Row = -1;

        internal SqlCeResultSet(SqliteDataReader reader)
        {
            m_Names = new string[reader.FieldCount];
            for (int i = 0; i < m_Names.Length; i++)
            {
                m_Names[i] = reader.GetName(i);
            }
            while (reader.Read())
            {
                object[] values = new object[m_Names.Length];
                reader.GetValues(values);
                m_Rows.Add(values);
            }
        }

        public bool HasRows
        {
            get
            {
                return m_Rows.Count > 0;
            }
        }

        public bool ReadFirst()
        {
            m_Row = 0;
            return m_Rows.Count > 0;
        }

        public bool Read()
        {
            m_Row++;
            return m_Row < m_Rows.Count;
        }

        public int GetOrdinal(string name)
        {
            for (int i = 0; i < m_Names.Length; i++)
            {
                if (String.Equals(name, m_Names[i], StringComparison.OrdinalIgnoreCase))
                {
                    return i;
                }
            }
            throw new IndexOutOfRangeException(name);
        }

        public object GetValue(int ordinal)
        {
            return m_Rows[m_Row][ordinal];
        }

        public string GetString(int ordinal)
        {
            return Convert.ToString(GetValue(ordinal), CultureInfo.InvariantCulture);
        }

        public int GetInt32(int ordinal)
        {
            return Convert.ToInt32(GetValue(ordinal), CultureInfo.InvariantCulture);
        }

        public double GetDouble(int ordinal)
        {
            return Convert.ToDouble(GetValue(ordinal), CultureInfo.InvariantCulture);
        }

        public bool GetBoolean(int ordinal)
        {
            return Convert.ToBoolean(GetValue(ordinal), CultureInfo.InvariantCulture);
        }

        public DateTime GetDateTime(int ordinal)
        {
            return Convert.ToDateTime(GetValue(ordinal), CultureInfo.InvariantCulture);
        }

        /// <summary>
        /// With a null buffer, returns the stored length; else copies and returns the count copied.
        /// </summary>
        public long GetBytes(int ordinal, long dataIndex, byte[] buffer, int bufferIndex, int length)
        {
            byte[] data = (byte[])GetValue(ordinal);
            if (null == buffer)
            {
                return data.Length;
            }
            int count = (int)Math.Min(length, data.Length - dataIndex);
            Array.Copy(data, dataIndex, buffer, bufferIndex, count);
            return count;
        }

        public void Close()
        {
            m_Rows.Clear();
        }

        public void Dispose()
        {
            Close();
        }
    }

    public class SqlCeEngine : IDisposable
    {
        private string m_ConnectionString;

        public SqlCeEngine(string connectionString)
        {
            m_ConnectionString = connectionString;
        }

        /// <summary>
        /// Creates the file, encrypted when a password is given; an existing file is refused.
        /// </summary>
        public void CreateDatabase()
        {
            SqliteConnectionStringBuilder builder = SqlCeConnection.ToSqlite(m_ConnectionString, SqliteOpenMode.ReadWriteCreate);
            if (File.Exists(builder.DataSource))
            {
                throw new IOException("The database file already exists: " + builder.DataSource);
            }
            // SQLite writes nothing to the file until something changes it.
            Vacuum(builder, null);
        }

        /// <summary>
        /// Writes the database again under the destination's password and compacts it, in place
        /// when the destination's Data Source is empty; an existing destination file is refused.
        /// </summary>
        public void Compact(string destination)
        {
            SqliteConnectionStringBuilder builder = SqlCeConnection.ToSqlite(m_ConnectionString, SqliteOpenMode.ReadWrite);
            SqliteConnectionStringBuilder target = SqlCeConnection.ToSqlite(destination, SqliteOpenMode.ReadWrite);
            if (0 < target.DataSource.Length)
            {
                File.Copy(builder.DataSource, target.DataSource);
                builder.DataSource = target.DataSource;
            }
            Vacuum(builder, target.Password);
        }

        /// <summary>
        /// Rekeys to newPassword first, unless it is null.
        /// </summary>
        private static void Vacuum(SqliteConnectionStringBuilder builder, string newPassword)
        {
            SqlCeConnection connection = new SqlCeConnection(builder);
            try
            {
                connection.Open();
                if (null != newPassword)
                {
                    SqliteException.ThrowExceptionForRC(SQLitePCL.raw.sqlite3_rekey(connection.m_Connection.Handle, Encoding.UTF8.GetBytes(newPassword)), connection.m_Connection.Handle);
                }
                using (SqliteCommand cmd = new SqliteCommand("VACUUM", connection.m_Connection))
                {
                    cmd.ExecuteNonQuery();
                }
            }
            finally
            {
                connection.Close();
            }
        }

        public void Dispose()
        {
        }
    }
}
