/*
 * Wraps a SQL Server Compact database whose settings and SQL text come from an XML config file.
 * The constructors read the store type, required version, filename and size limit from the DBStore
 * root and build a connection string. CreateDatabase, CheckSchema and UpgradeDatabase each open
 * the store, run named groups of config queries and close it again; CheckSchema must run before
 * UpgradeDatabase because it fills in the current version. For ordinary work a caller connects,
 * optionally adds parameters and starts a transaction, then calls QueryDataStore with a query type
 * and name or with raw SQL, and reads rows through the typed getters. The getters all act on the
 * one shared result set left by the last Check or Selection query, and the connection,
 * transaction, command and parameter list are likewise single shared fields. Methods that touch
 * the database throw or report failure when the store type is SQLServer.
 */
using System;
using System.Data;
using System.Xml;
using System.Xml.XPath;
using System.IO;
using System.Data.SqlClient;
using System.Data.SqlServerCe; 

namespace AldaLix
{
    /// <summary>
    /// The config's StoreType attribute does not use these numeric values: LoadStoreParameters maps
    /// 1 to SQLServerCE and 2 to SQLServer, and any other number also gives SQLServerCE.
    /// </summary>
    public enum StoreTypeEnum
    {
        SQLServerCE = 0,
        SQLServer = 1
    }

    /// <summary>
    /// Outcome codes of CreateDatabase, CheckSchema and UpgradeDatabase. UpgradeRequired also
    /// covers a missing meta table, in which case the current version is taken as 0.
    /// </summary>
    public enum SchemaResult
    {
        SchemaFine = 0,
        DatabaseMissing = 1,
        UpgradeRequired = 2,
        MissingStuff = 3,
        GeneralException = 4
    }

    /// <summary>
    /// Each value indexes m_XPathQueries through (int)QueryType, so the order of these members must
    /// match the order of that array. Check and Selection run as result-set queries; all the others
    /// run as non-queries.
    /// </summary>
    public enum QueryTypeEnum
    {
        Creation = 0,
        Check = 1,
        Upgrading = 2,
        Selection = 3,
        Insertion = 4,        
        Updating = 5,
        Deletion = 6
    }
    
    public class DBHelper
    {
        /// <summary>
        /// Only the connection is closed and dropped by CloseDataStore; the transaction, command
        /// and result set fields below keep their last objects until they are replaced.
        /// </summary>
        private SqlCeConnection m_SQLCEConnection = null;
        private SqlCeTransaction m_SQLCETransaction = null;
        private SqlCeCommand m_SQLCECommand = null;
        private SqlCeResultSet m_SQLCEResultSet = null;

        /// <summary>
        /// An n-by-2 table with a parameter name in column 0 and its value in column 1. It stays
        /// null until AddParameters is first called.
        /// </summary>
        private object[,] m_CommandParameters = null;
       
        private string m_DataStoragePath = "";
        /// <summary>
        /// When true, m_DataStoragePath is the whole file path and m_StoreFilename is ignored by
        /// SetConnectionString.
        /// </summary>
        private bool m_FullDataStoragePath = false;
        private string m_DatabaseConfigFile = "";
        private string m_Password = "";
        private StoreTypeEnum m_StoreType = StoreTypeEnum.SQLServerCE;
        private string m_ConnectionString = "";
        private string m_StoreLocation = "";
        private string m_StoreFilename = "";
        
        /// <summary>
        /// Read from the config's Version attribute. UpgradeDatabase raises m_CurrentVersion one
        /// step at a time until it reaches this value.
        /// </summary>
        private int m_RequiredVersion = -1;
        /// <summary>
        /// Stays -1 until CheckSchema reads the version record or sets 0 because the meta table is
        /// missing. UpgradeDatabase uses -1 to detect that CheckSchema has not run.
        /// </summary>
        private int m_CurrentVersion = -1;

        /// <summary>
        /// Written into the connection string as "max database size" and kept at 100 unless the
        /// config's MaxSize lies between 50 and 4000.
        /// </summary>
        private int m_MaxSQLCEDatabaseFileSize = 100; // in mb
        private int m_SaturdayDayofWeek;
        private int m_SundayDayofWeek;
 
        private string[] m_XPathQueries = { "/DBStore/SchemaCreation/Query[@name='{0}']",
                                            "/DBStore/SchemaCheck/Query[@name='{0}']",
                                            "/DBStore/SchemaUpgrade/{0}",
                                            "/DBStore/SelectionQueries/Query[@name='{0}']",
                                            "/DBStore/InsertionQueries/Query[@name='{0}']",
                                            "/DBStore/UpdatingQueries/Query[@name='{0}']",
                                            "/DBStore/DeletionQueries/Query[@name='{0}']/Steps/Step"};
        
        /// <summary>
        /// Zero until ConnectToDataStore has run, then the number the engine's DATEPART(weekday)
        /// gives for a Saturday.
        /// </summary>
        public int SaturdayDayofWeek
        {
            get
            {
                return m_SaturdayDayofWeek;
            }
        }

        public int SundayDayofWeek
        {
            get
            {
                return m_SundayDayofWeek;
            }
        }
        
        public string StoreLocation
        {
            get 
            { 
                return m_StoreLocation;
            }
        }

        /// <summary>
        /// Changes only through CheckSchema and UpgradeDatabase. Its value is -1 before the first
        /// check.
        /// </summary>
        public int CurrentVersion
        {
            get
            {
                return m_CurrentVersion;
            }
        }

        /// <summary>
        /// Values outside 50 to 4000 are ignored without error, which leaves the default of 100 or
        /// an earlier value in place.
        /// </summary>
        private int MaxSQLCEDatabaseFileSize
        {
            set
            {
                if (value >= 50 && value <= 4000)
                {
                    m_MaxSQLCEDatabaseFileSize = value;
                }
            }
        }

        /// <summary>
        /// Treats DataStoragePath as a directory to which the config's StoreFilename is appended.
        /// The config file must be readable here, since LoadStoreParameters parses it before the
        /// connection string is built.
        /// </summary>
        public DBHelper(string DataStoragePath, string DatabaseConfigFile, string Password)
        {
            m_DataStoragePath = DataStoragePath;
            m_FullDataStoragePath = false;
            m_DatabaseConfigFile = DatabaseConfigFile;
            m_Password = Password;

            LoadStoreParameters();
            SetConnectionString();
        }

        /// <summary>
        /// With FullDataStoragePath true, DataStoragePath names the database file itself. With
        /// false, this constructor behaves like the three-argument one.
        /// </summary>
        public DBHelper(string DataStoragePath, bool FullDataStoragePath, string DatabaseConfigFile, string Password)
        {
            m_DataStoragePath = DataStoragePath;
            m_FullDataStoragePath = FullDataStoragePath;
            m_DatabaseConfigFile = DatabaseConfigFile;
            m_Password = Password;

            LoadStoreParameters();
            SetConnectionString();           
        }
       
        /// <summary>
        /// Re-encrypts the database file under a new password by compacting it. Returns false on
        /// any failure. m_Password and the connection string take the new password only once the
        /// file has been rewritten.
        /// </summary>
        public bool ChangePassword(string NewPassword)
        {
            try 
            {
                // The connection is closed and dropped first, so ConnectToDataStore below creates
                // a new connection from the rebuilt string. If a later step fails, the store is
                // left closed and false is returned.
                CloseDataStore();

                using (SqlCeEngine engine = new SqlCeEngine(m_ConnectionString))
                {
                    // An empty Data Source compacts in place, writing the file again under the
                    // destination string's password; an existing destination file is refused.
                    engine.Compact(String.Format("Data Source=;{0}", (NewPassword.Length > 0) ? "password=\"" + NewPassword + "\";" : ""));
                }
                
                // change the password + connection string
                m_Password = NewPassword;
                // SetConnectionString also recomputes m_StoreLocation, which yields the same path
                // as before.
                SetConnectionString();

                // On success the store is left open, unlike the schema methods, which close it in
                // finally.
                ConnectToDataStore();
                return true;
            }
            catch(Exception ex)
            {
                return false;
            }
        }

        public SchemaResult UpgradeDatabase()
        {
            // Each version step runs in its own transaction. For example, with version 2 and
            // required 4, Upgrade_V2_TO_V3 is committed and the version becomes 3. If a query in
            // Upgrade_V3_TO_V4 then throws, only that step is rolled back, GeneralException is
            // returned and m_CurrentVersion stays at 3.
            if (m_StoreType == StoreTypeEnum.SQLServerCE)
            {
                try 
                {
                    // shouldnt occur but meh best to deal with it
                    if (-1 == m_CurrentVersion) 
                    {
                        Helper.WriteLine("Call CheckSchema method before calling UpgradeDatabase.");
                        return SchemaResult.GeneralException;
                    }

                    // When the versions already match, or the current one is higher, nothing runs
                    // and SchemaFine is returned.
                    if (m_CurrentVersion < m_RequiredVersion)
                    {
                        ConnectToDataStore();
                        do
                        {                            
                            try
                            {
                                StartTransaction();

                                // The config is parsed again for each step, so every step sees the
                                // file as it is on disk at that moment.
                                XPathDocument doc = LoadConfigDocument();
                                XPathNavigator nav = doc.CreateNavigator();

                                // select a load of upgrade queries
                                XPathNodeIterator NodeIterator = nav.Select(String.Format("/DBStore/SchemaUpgrade/Upgrade_V{0}_TO_V{1}/Query", m_CurrentVersion, (m_CurrentVersion + 1)));
                                // If the config has no Upgrade node for a step, the loop runs no
                                // query, yet the empty transaction is still committed and the
                                // version still advances.
                                while (NodeIterator.MoveNext())
                                {
                                    // Builds a path relative to /DBStore/SchemaUpgrade that points
                                    // back at the same named node. QueryDataStore completes it
                                    // with the Upgrading format, and passing true enlists the
                                    // command in the step's transaction.
                                    string xp = String.Format("Upgrade_V{0}_TO_V{1}/Query[@name='{2}']", m_CurrentVersion, (m_CurrentVersion + 1), NodeIterator.Current.GetAttribute("name", ""));
                                    Helper.WriteLine(String.Format("Upgrading {0}", xp));
                                    QueryDataStore(QueryTypeEnum.Upgrading, xp, true);
                                }

                                CommitTransaction();
                                // Only the in-memory version is raised here; it advances only
                                // after a successful commit.
                                m_CurrentVersion += 1;
                            }
                            catch (Exception ex)
                            {
                                Helper.WriteLine("Failed to perform upgrade step: " + ex.ToString());
                                Helper.WriteLine("Rolling back all changes.");

                                RollbackTransaction();
                                return SchemaResult.GeneralException;
                            }

                        }while (m_CurrentVersion < m_RequiredVersion);
                    }
                }
                catch(Exception ex)
                {
                    Helper.WriteLine(ex.ToString());
                    return SchemaResult.GeneralException;
                }
                finally
                {
                    // Runs on every exit, including the early returns inside the step loop, so the
                    // store is always closed afterwards.
                    CloseDataStore();
                }

                return SchemaResult.SchemaFine;            
            }
            else
            {
                Helper.WriteLine("Invalid StoreType. Must be one of StoreTypeEnum.");
            }

            return SchemaResult.GeneralException;
        }

        /// <summary>
        /// Opens the store, compares the stored version with the required one, then runs every
        /// SchemaCheck query and expects each to return rows. The store is closed on every path
        /// through the finally block.
        /// </summary>
        public SchemaResult CheckSchema()
        {
            if (m_StoreType == StoreTypeEnum.SQLServerCE)
            {
                try 
                {
                    // does the data store exist
                    if (!File.Exists(m_StoreLocation))
                    {
                        // The file check happens before any connection, so m_CurrentVersion is not
                        // changed and UpgradeDatabase will still refuse to run afterwards.
                        return SchemaResult.DatabaseMissing;
                    }
                
                    ConnectToDataStore();
                
                    // first check the version
                    try
                    {
                        // This runs the SchemaCheck query named "version" as a result-set query.
                        // Any exception from it, such as a missing meta table, is read as a store
                        // at version 0.
                        QueryDataStore(QueryTypeEnum.Check, "version", false);
                    }
                    catch(Exception ex)
                    {
                        Helper.WriteLine("Failed to find database meta table.");
                        m_CurrentVersion = 0;
                        return SchemaResult.UpgradeRequired;
                    }

                    if (!HasRows())
                    {
                        Helper.WriteLine("Failed to find database version record.");
                        return SchemaResult.MissingStuff;
                    }
                
                    if (!ReadFirst())
                    {
                        Helper.WriteLine("Failed to read version record.");
                        return SchemaResult.MissingStuff;
                    }
                
                    // The Version column is read as a string and converted. A DBNull value becomes
                    // "" and makes Convert.ToInt32 throw, which the outer catch turns into
                    // GeneralException.
                    m_CurrentVersion = Convert.ToInt32(GetString(GetOrdinal("Version")));

                    // check version against configured file
                    if (m_CurrentVersion != m_RequiredVersion)
                    {
                        Helper.WriteLine(String.Format("Database requires upgrade - current: {0}, required {1}", m_CurrentVersion, m_RequiredVersion));
                        return SchemaResult.UpgradeRequired;
                    }

                    XPathDocument doc = LoadConfigDocument();
                    XPathNavigator nav = doc.CreateNavigator();

                    // select a load of check queries
                    XPathNodeIterator NodeIterator = nav.Select("/DBStore/SchemaCheck/Query");
                    // Each check query replaces the shared result set. The first query that
                    // returns no rows stops the loop with MissingStuff.
                    while (NodeIterator.MoveNext())
                    {
                        Helper.WriteLine(String.Format("Checking {0}", NodeIterator.Current.GetAttribute("name", "")));
                        QueryDataStore(QueryTypeEnum.Check, NodeIterator.Current.GetAttribute("name", ""), false);

                        if (!HasRows())
                        {
                            Helper.WriteLine("Failed to find entry in information schema.");
                        return SchemaResult.MissingStuff;
                        }                                          
                    }
                }
                catch(Exception ex)
                {
                    Helper.WriteLine(ex.ToString());
                    return SchemaResult.GeneralException;
                }
                finally
                {
                    CloseDataStore();
                }
            
                return SchemaResult.SchemaFine;
            }
            else
            {
                Helper.WriteLine("Invalid StoreType. Must be one of StoreTypeEnum.");
            }

            return SchemaResult.GeneralException;
        }

        /// <summary>
        /// Creates the file through SqlCeEngine using the current connection string, so its
        /// password and size limit apply. It then runs every SchemaCreation query in document
        /// order, outside any transaction.
        /// </summary>
        public SchemaResult CreateDatabase()
        {
            if (m_StoreType == StoreTypeEnum.SQLServerCE)
            {
                try 
                { 
                    // does a data store already exist
                    if (File.Exists(m_StoreLocation))
                    {
                        Helper.WriteLine("SQL Compact database file already exists.");
                        return SchemaResult.GeneralException;
                    }

                    CreateDatabaseFile();
                    ConnectToDataStore();

                    XPathDocument doc = LoadConfigDocument();
                    XPathNavigator nav = doc.CreateNavigator();

                    // select a load of create queries
                    XPathNodeIterator NodeIterator = nav.Select("/DBStore/SchemaCreation/Query");            
                    // If a creation query throws, the queries already run stay applied and the
                    // partly built file remains on disk.
                    while (NodeIterator.MoveNext())
                    {
                        Helper.WriteLine(String.Format("Creating {0}", NodeIterator.Current.GetAttribute("name","")));
                        QueryDataStore(QueryTypeEnum.Creation, NodeIterator.Current.GetAttribute("name",""), false);
                    }
                }
                catch(Exception ex)
                {
                    Helper.WriteLine(ex.ToString());
                    return SchemaResult.GeneralException;
                }
                finally
                {
                    CloseDataStore();
                }

                return SchemaResult.SchemaFine;
            }
            else
            {
                Helper.WriteLine("Invalid StoreType. Must be one of StoreTypeEnum.");
            }

            return SchemaResult.GeneralException;
        }

        /// <summary>
        /// Reuses the existing connection object and opens it only when it is closed, so calling
        /// this repeatedly is harmless. Every call runs two extra DATEPART queries to refresh the
        /// cached weekday numbers.
        /// </summary>
        public void ConnectToDataStore()
        {
            if (m_StoreType == StoreTypeEnum.SQLServerCE)
            {
                if (null == m_SQLCEConnection)
                {
                    m_SQLCEConnection = new SqlCeConnection(m_ConnectionString);
                }

                if (ConnectionState.Closed == m_SQLCEConnection.State)
                {
                    m_SQLCEConnection.Open();
                }

                // cache the days of the week
                m_SaturdayDayofWeek = DayOfWeek(new DateTime(2008, 1, 5, 0, 0, 0));
                m_SundayDayofWeek = DayOfWeek(new DateTime(2008, 1, 6, 0, 0, 0));
            }
            else
            {
                throw new Exception("Invalid StoreType. Must be one of StoreTypeEnum.");
            }
        }

        /// <summary>
        /// Needs an open connection, otherwise m_SQLCEConnection is null and BeginTransaction
        /// throws. A previous transaction object is disposed before the new one replaces it.
        /// </summary>
        public void StartTransaction()
        {
            if (m_StoreType == StoreTypeEnum.SQLServerCE)
            {
                if (null != m_SQLCETransaction)
                {
                    m_SQLCETransaction.Dispose();
                    m_SQLCETransaction = null;
                }

                m_SQLCETransaction = m_SQLCEConnection.BeginTransaction();
            }
            else
            {
                throw new Exception("Invalid StoreType. Must be one of StoreTypeEnum.");
            }
        }

        public void CommitTransaction()
        {
            if (m_StoreType == StoreTypeEnum.SQLServerCE)
            {
                // The transaction field is not cleared after commit or rollback; the next
                // StartTransaction disposes of it.
                m_SQLCETransaction.Commit();
            }
            else
            {
                throw new Exception("Invalid StoreType. Must be one of StoreTypeEnum.");
            }
        }

        public void RollbackTransaction()
        {
            if (m_StoreType == StoreTypeEnum.SQLServerCE)
            {
                m_SQLCETransaction.Rollback();
            }
            else
            {
                throw new Exception("Invalid StoreType. Must be one of StoreTypeEnum.");
            }
        }

        /// <summary>
        /// Parameters persist across queries until this is called, so every command run in between
        /// receives all of them.
        /// </summary>
        public void ClearParameters()
        {
            m_CommandParameters = null;
        }

        // this will append incrementally after each call
        public void AddParameters(string parameterName, object value)
        {          
            if (null == m_CommandParameters)
            {
                m_CommandParameters = new object[1, 2];
                m_CommandParameters[0, 0] = parameterName;
                m_CommandParameters[0, 1] = value;
            }
            else
            {
                object[,] tmp = new object[m_CommandParameters.GetLength(0) + 1, 2];

                for(int i = 0; i < m_CommandParameters.GetLength(0); i++)
                {
                    tmp[i,0] = m_CommandParameters[i, 0];
                    tmp[i,1] = m_CommandParameters[i, 1];
                }

                tmp[tmp.GetLength(0) - 1, 0] = parameterName;
                tmp[tmp.GetLength(0) - 1, 1] = value;

                m_CommandParameters = tmp;                
            }                        
        }

        /// <summary>
        /// Looks up the named query in the config through m_XPathQueries and runs each matching
        /// node's text as a command on the shared connection. For result-set types, each match
        /// replaces m_SQLCEResultSet, so only the last match's result remains readable. If nothing
        /// matches, nothing runs and any earlier result set stays in place.
        /// </summary>
        public void QueryDataStore(QueryTypeEnum QueryType, string QueryName, bool Transactionable)
        {
            if (m_StoreType == StoreTypeEnum.SQLServerCE)
            {
                bool useDataReader = false;
                
                switch (QueryType)
                {
                    case QueryTypeEnum.Check:
                    case QueryTypeEnum.Selection:
                        useDataReader = true;
                        break;
                }

                // get the query xml node and cue up in our nav object
                string xp = String.Format(m_XPathQueries[(int)QueryType], QueryName);
                
                XPathDocument doc = LoadConfigDocument();
                XPathNavigator nav = doc.CreateNavigator();

                XPathNodeIterator NodeIterator = nav.Select(xp);
                while (NodeIterator.MoveNext())
                {
                    // The log line shows the XPath, not the SQL text.
                    Helper.WriteLine(String.Format("Query {0}", xp));

                    // dispose of any existing reader
                    CloseDataReader();

                    // The node's string value is its text content, which becomes the SQL text.
                    CreateCommand(NodeIterator.Current.ToString(), Transactionable);

                    if (null != m_CommandParameters)
                    {
                        // add parameters
                        for(int i = 0; i < m_CommandParameters.GetLength(0); i++)
                        {
                            // Parameter names are passed exactly as stored, so they must match the
                            // placeholders in the SQL text.
                            m_SQLCECommand.Parameters.Add((string)m_CommandParameters[i,0], m_CommandParameters[i,1]);
                        }                    
                    }
                                        
                    // execute
                    if (useDataReader)
                    {
                        // A scrollable result set is what lets ReadFirst move back to the first
                        // row.
                        m_SQLCEResultSet = m_SQLCECommand.ExecuteResultSet(ResultSetOptions.Scrollable);
                    }
                    else
                    {
                        m_SQLCECommand.ExecuteNonQuery();
                    }
                }
            }
            else
            {
                throw new Exception("Invalid StoreType. Must be one of StoreTypeEnum.");
            }
        }

        /// <summary>
        /// Does the same as the named overload but runs the given SQL text directly without reading
        /// the config. Placing the bool before the string is what tells the two overloads apart.
        /// </summary>
        public void QueryDataStore(QueryTypeEnum QueryType, bool Transactionable, string Query)
        {
            if (m_StoreType == StoreTypeEnum.SQLServerCE)
            {
                bool useDataReader = false;
                
                switch (QueryType)
                {
                    case QueryTypeEnum.Check:
                    case QueryTypeEnum.Selection:
                        useDataReader = true;
                        break;
                }

                // dispose of any existing reader
                CloseDataReader();

                CreateCommand(Query, Transactionable);

                if (null != m_CommandParameters)
                {
                    // add parameters
                    for(int i = 0; i < m_CommandParameters.GetLength(0); i++)
                    {
                        m_SQLCECommand.Parameters.Add((string)m_CommandParameters[i,0], m_CommandParameters[i,1]);
                    }                    
                }
                                    
                // execute
                if (useDataReader)
                {
                    m_SQLCEResultSet = m_SQLCECommand.ExecuteResultSet(ResultSetOptions.Scrollable);
                }
                else
                {
                    m_SQLCECommand.ExecuteNonQuery();
                }              
            }
            else
            {
                throw new Exception("Invalid StoreType. Must be one of StoreTypeEnum.");
            }
        }

        /// <summary>
        /// Safe to call when nothing is open, because a null connection is skipped. Setting the
        /// field to null makes the next ConnectToDataStore build a new connection from the current
        /// connection string.
        /// </summary>
        public void CloseDataStore()
        {
            if (m_StoreType == StoreTypeEnum.SQLServerCE)
            {                                
                if (null != m_SQLCEConnection)
                {
                    m_SQLCEConnection.Close();
                    m_SQLCEConnection = null;
                }
            }
            else
            {
                throw new Exception("Invalid StoreType. Must be one of StoreTypeEnum.");
            }
        }

        /// <summary>
        /// This and the getters below read the result set left by the last Check or Selection
        /// query. If none has run, m_SQLCEResultSet is null and the call throws
        /// NullReferenceException.
        /// </summary>
        public bool HasRows()
        {
            if (m_StoreType == StoreTypeEnum.SQLServerCE)
            {
                return m_SQLCEResultSet.HasRows;
            }
            else
            {
                throw new Exception("Invalid StoreType. Must be one of StoreTypeEnum.");
            }
        }

        /// <summary>
        /// Looks up a column position by name, so callers can use GetOrdinal("Version") with the
        /// typed getters.
        /// </summary>
        public int GetOrdinal(string name)
        {
            if (m_StoreType == StoreTypeEnum.SQLServerCE)
            {
                return m_SQLCEResultSet.GetOrdinal(name);
            }
            else
            {
                throw new Exception("Invalid StoreType. Must be one of StoreTypeEnum.");
            }
        }

        public bool ReadFirst()
        {
            if (m_StoreType == StoreTypeEnum.SQLServerCE)
            {
                return m_SQLCEResultSet.ReadFirst();
            }
            else
            {
                throw new Exception("Invalid StoreType. Must be one of StoreTypeEnum.");
            }
        }

        public bool Read()
        {
            if (m_StoreType == StoreTypeEnum.SQLServerCE)
            {
                return m_SQLCEResultSet.Read();
            }
            else
            {
                throw new Exception("Invalid StoreType. Must be one of StoreTypeEnum.");
            }
        }

        /// <summary>
        /// Each nullable getter reads the value once to test for DBNull before calling the typed
        /// accessor, so a database NULL becomes null rather than an exception.
        /// </summary>
        public double? GetDouble(int ordinal)
        {
            if (m_StoreType == StoreTypeEnum.SQLServerCE)
            {
                if (m_SQLCEResultSet.GetValue(ordinal) == DBNull.Value)
                {
                    return null;
                }
                else
                {
                    return m_SQLCEResultSet.GetDouble(ordinal);
                }
            }
            else
            {
                throw new Exception("Invalid StoreType. Must be one of StoreTypeEnum.");
            }
        }

        public Int32? GetInt32(int ordinal)
        {
            if (m_StoreType == StoreTypeEnum.SQLServerCE)
            {
                if (m_SQLCEResultSet.GetValue(ordinal) == DBNull.Value)
                {
                    return null;
                }
                else
                {
                    return m_SQLCEResultSet.GetInt32(ordinal);
                }
            }
            else
            {
                throw new Exception("Invalid StoreType. Must be one of StoreTypeEnum.");
            }
        }

        /// <summary>
        /// Reads a binary column in two passes. The first call, made with a null buffer, returns
        /// the total length; the second fills an array of exactly that size. If fewer bytes arrive
        /// than the length reported, null is returned instead of a partial array.
        /// </summary>
        public byte[] GetBytes(int ordinal)
        {
            if (m_StoreType == StoreTypeEnum.SQLServerCE)
            {
                byte[] tmp = null;

                //http://support.microsoft.com/default.aspx?scid=kb;en-gb;315905
                // first find out the size of the data
                long dataSize = m_SQLCEResultSet.GetBytes(ordinal, 0, null, 0, 0);

                // create a new byte array of the required size
                tmp = new byte[dataSize];

                // now transfer the image into our byte array
                long lngBytesRead = m_SQLCEResultSet.GetBytes(ordinal, 0, tmp, 0, (int)dataSize);

                if (dataSize != lngBytesRead)
                {
                    return null;
                }

                return tmp;
            }
            else
            {
                throw new Exception("Invalid StoreType. Must be one of StoreTypeEnum.");
            }
        }

        public DateTime? GetDateTime(int ordinal)
        {
            if (m_StoreType == StoreTypeEnum.SQLServerCE)
            {
                if (m_SQLCEResultSet.GetValue(ordinal) == DBNull.Value)
                {
                    return null;
                }
                else
                {
                    return m_SQLCEResultSet.GetDateTime(ordinal);
                }
            }
            else
            {
                throw new Exception("Invalid StoreType. Must be one of StoreTypeEnum.");
            }
        }

        public bool? GetBoolean(int ordinal)
        {
            if (m_StoreType == StoreTypeEnum.SQLServerCE)
            {
                if (m_SQLCEResultSet.GetValue(ordinal) == DBNull.Value)
                {
                    return null;
                }
                else
                {
                    return m_SQLCEResultSet.GetBoolean(ordinal);
                }
            }
            else
            {
                throw new Exception("Invalid StoreType. Must be one of StoreTypeEnum.");
            }
        }

        /// <summary>
        /// Unlike the other getters, this one returns "" for a database NULL, so callers cannot
        /// tell NULL apart from an empty string.
        /// </summary>
        public string GetString(int ordinal)
        {
            if (m_StoreType == StoreTypeEnum.SQLServerCE)
            {
                if(m_SQLCEResultSet.GetValue(ordinal) == DBNull.Value)
                {
                    return "";
                }
                else
                {
                    return m_SQLCEResultSet.GetString(ordinal);
                }
            }
            else
            {
                throw new Exception("Invalid StoreType. Must be one of StoreTypeEnum.");
            }
        }

        /// <summary>
        /// Returns the raw provider value, mapping only DBNull to null.
        /// </summary>
        public Object GetValue(int ordinal)
        {
            if (m_StoreType == StoreTypeEnum.SQLServerCE)
            {
                Object tmp = m_SQLCEResultSet.GetValue(ordinal);
                if (tmp == DBNull.Value)
                {
                    return null;
                }
                else
                {
                    return tmp;
                }
            }
            else
            {
                throw new Exception("Invalid StoreType. Must be one of StoreTypeEnum.");
            }
        }

        /// <summary>
        /// Parses the config file again on each call, so changes on disk take effect on the next
        /// query. DTDs are processed, but with a null XmlResolver no external resource is fetched.
        /// The file is opened read-only with read sharing.
        /// </summary>
        private XPathDocument LoadConfigDocument()
        {
            XmlReaderSettings settings = new XmlReaderSettings();
            settings.DtdProcessing = DtdProcessing.Parse;
            settings.XmlResolver = null;

            using (FileStream stream = new FileStream(m_DatabaseConfigFile, FileMode.Open, FileAccess.Read, FileShare.Read))
            using (XmlReader reader = XmlReader.Create(stream, settings))
            {
                return new XPathDocument(reader);
            }
        }

        private void LoadStoreParameters()
        {
            XPathDocument doc = LoadConfigDocument();
            XPathNavigator nav = doc.CreateNavigator();

            // Only the first DBStore element is read. GetAttribute returns "" for a missing
            // attribute, and Convert.ToInt32("") throws a FormatException that propagates out of
            // the constructor.
            XPathNodeIterator NodeIterator = nav.Select("/DBStore");
            NodeIterator.MoveNext();

            int storeType = Convert.ToInt32(NodeIterator.Current.GetAttribute("StoreType", ""));
            m_RequiredVersion = Convert.ToInt32(NodeIterator.Current.GetAttribute("Version", ""));
            m_StoreFilename = NodeIterator.Current.GetAttribute("StoreFilename", "");
            // This goes through the range-checked property setter, so a MaxSize outside 50 to 4000
            // silently keeps 100.
            MaxSQLCEDatabaseFileSize = Convert.ToInt32(NodeIterator.Current.GetAttribute("MaxSize", ""));

            switch (storeType)
            {
                case 1:
                    m_StoreType = StoreTypeEnum.SQLServerCE;
                    break;
                case 2:
                    m_StoreType = StoreTypeEnum.SQLServer;
                    break;
                default:
                    m_StoreType = StoreTypeEnum.SQLServerCE;
                    break;
            }            
        }

        /// <summary>
        /// Builds the connection string and sets m_StoreLocation to the resolved file path, the same
        /// on every call.
        /// For example, "C:\Data\" and "app.sdf" give "C:\Data\app.sdf". Because the two are joined
        /// directly, DataStoragePath needs its trailing separator.
        /// </summary>
        private void SetConnectionString()
        {   
            // Both store types produce the same Compact-style string with Data Source, max
            // database size and an optional quoted password clause. An empty password omits the
            // clause entirely.
            if (m_FullDataStoragePath)
            {
                switch (m_StoreType)
                {
                    case StoreTypeEnum.SQLServerCE:
                    case StoreTypeEnum.SQLServer:
                        m_ConnectionString = String.Format("Data Source=\"{0}\";max database size={1};{2}",
                                                            m_DataStoragePath, m_MaxSQLCEDatabaseFileSize,
                                                            (m_Password.Length > 0) ? "password=\"" + m_Password + "\";" : "");
                        break;
                }

                m_StoreLocation = m_DataStoragePath;
            }
            else
            {
                switch (m_StoreType)
                {
                    case StoreTypeEnum.SQLServerCE:
                    case StoreTypeEnum.SQLServer:
                        m_ConnectionString = String.Format("Data Source=\"{0}{1}\";max database size={2};{3}",
                                                            m_DataStoragePath, m_StoreFilename, m_MaxSQLCEDatabaseFileSize,
                                                            (m_Password.Length > 0) ? "password=\"" + m_Password + "\";" : "");
                        break;
                }

                m_StoreLocation = m_DataStoragePath + m_StoreFilename;
            }
        }

        // sql ce
        private void CreateDatabaseFile()
        {
            using (SqlCeEngine engine = new SqlCeEngine(m_ConnectionString))
            {
                engine.CreateDatabase();
            }
        }
        
        private int DayOfWeek(DateTime Day)
        {
            if (m_StoreType == StoreTypeEnum.SQLServerCE)
            {                
                using (SqlCeCommand cmd = new SqlCeCommand("SELECT DATEPART(weekday, @p1) AS DW", m_SQLCEConnection))
                {
                    cmd.CommandType = System.Data.CommandType.Text;
                    cmd.Parameters.Add("p1", Day);

                    using (SqlCeResultSet reader = cmd.ExecuteResultSet(ResultSetOptions.Scrollable))
                    {
                        // The query always yields exactly one row, so the return value of
                        // ReadFirst is not checked.
                        reader.ReadFirst();
                        return reader.GetInt32(0);
                    }
                }
            }
            else
            {
                throw new Exception("Invalid StoreType. Must be one of StoreTypeEnum.");
            }
        }

        private void CloseDataReader()
        {
            if (m_StoreType == StoreTypeEnum.SQLServerCE)
            {
                if (null != m_SQLCEResultSet)
                {
                    m_SQLCEResultSet.Close();
                    m_SQLCEResultSet = null;
                }
            }
            else
            {
                throw new Exception("Invalid StoreType. Must be one of StoreTypeEnum.");
            }
        }

        /// <summary>
        /// Replaces the shared command. With Transactionable false, the command is not enlisted
        /// even when a transaction is open. With true, it uses whatever transaction
        /// StartTransaction last began, which may be null if none was started.
        /// </summary>
        private void CreateCommand(string SQL_Query, bool Transactionable)
        {
            if (m_StoreType == StoreTypeEnum.SQLServerCE)
            {
                DisposeCommand();

                m_SQLCECommand = new SqlCeCommand(SQL_Query, m_SQLCEConnection);
                m_SQLCECommand.CommandType = System.Data.CommandType.Text;

                if (Transactionable)
                {
                    m_SQLCECommand.Transaction = m_SQLCETransaction;
                }
            }
            else
            {
                throw new Exception("Invalid StoreType. Must be one of StoreTypeEnum.");
            }
        }

        /// <summary>
        /// Null-checked so the first CreateCommand, which runs before any command exists, can call
        /// it without error.
        /// </summary>
        private void DisposeCommand()
        {
            if (m_StoreType == StoreTypeEnum.SQLServerCE)
            {
                if (null != m_SQLCECommand)
                {
                    m_SQLCECommand.Dispose();
                    m_SQLCECommand = null;
                }
            }
            else
            {
                throw new Exception("Invalid StoreType. Must be one of StoreTypeEnum.");
            }
        }
    }    
}
