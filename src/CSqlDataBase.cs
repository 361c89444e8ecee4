/*
 * Holds one SQL Server connection per instance and runs schema setup, scan-ID lookups and ad-hoc
 * statements over it. Either constructor stores the connection settings in fields and then calls
 * MakeSQLConnection. That method builds the connection string, opens the shared SqlConnection and
 * reports failure only through m_strErrMsg and the log file. CreateDatabase can then create and
 * switch to a named database, CreateTable lays down tables, indexes and the GetScanIDByNameExch
 * procedure, and GetScanIdExch calls that procedure through ExecuteAndRetrieveId. The database
 * methods report failure mainly through return values, m_strErrMsg and a size-capped log file
 * beside the executable, rather than by throwing.
 */
using System;
using System.Data;
using System.Data.SqlClient;
using System.IO;
using System.Reflection;

namespace ObveLix
{
    /// <summary>
    /// To connect to database and execute query
    /// </summary>
    public class CSqlDataBase
    {
        /// <summary>
        /// Catalog placed in InitialCatalog; stays empty under the four-argument constructor until
        /// CreateDatabase sets it.
        /// </summary>
        string m_strDatabaseName = "";
        /// <summary>
        /// Server name or address used as the connection's DataSource.
        /// </summary>
        string m_strDataBaseServerIP = "";
        /// <summary>
        /// The user name and password are used only when m_bIntegratedSecurity is false; otherwise
        /// they are left out of the connection string.
        /// </summary>
        string m_strUserName = "";
        string m_strPassword = "";

        /// <summary>
        /// True selects Windows authentication, written into the connection string as Integrated
        /// Security=SSPI.
        /// </summary>
        bool m_bIntegratedSecurity;

        /// <summary>
        /// Public so callers can read the last failure: most operations reset it to empty on entry
        /// and store the exception message on failure, while CloseConnection appends instead.
        /// </summary>
        public string m_strErrMsg = "";
        /// <summary>
        /// Command timeout in seconds, applied only by ExecuteQuery; zero, its value under the
        /// four-argument constructor, lets SqlCommand wait without limit.
        /// </summary>
        int m_nQueryTimeOut;

        /// <summary>
        /// Connection time out
        /// </summary>
        int m_iConnTimeOut;

        /// <summary>
        /// Creates a new database connection
        /// </summary>
        /// <param name="strDatabaseName">Database name to be connected</param>
        /// <param name="strDataBaseServerIP">Server IP to be connected with</param>
        /// <param name="strUserName">Username for connection</param>
        /// <param name="strPassword">Password for connection(used only in case of Windows authentication)</param>
        /// <param name="bIntegratedSecurity">Integrated security boolean(for windows authentication, it would be true)</param>
        /// <param name="nQueryTimeOut">Query time out value</param>
        /// <param name="iConnTimeOut">Connection time out value</param>
        public CSqlDataBase(string strDatabaseName, string strDataBaseServerIP, string strUserName, string strPassword,
            bool bIntegratedSecurity, int nQueryTimeOut, int iConnTimeOut)
        {
            // All fields must be set before MakeSQLConnection runs, because it reads them to build
            // the connection string.
            m_strDatabaseName = strDatabaseName;
            m_strDataBaseServerIP = strDataBaseServerIP;
            m_strUserName = strUserName;
            m_strPassword = strPassword;

            m_bIntegratedSecurity = bIntegratedSecurity;
            m_nQueryTimeOut = nQueryTimeOut;
            m_iConnTimeOut = iConnTimeOut;
            // The boolean result is discarded, so a failed connection still leaves a constructed
            // object; callers learn of it only from m_strErrMsg or the log.
            MakeSQLConnection();
        }

        #region EAGlobal

        /// <summary>
        ///  Database connection constructor used in Exchange Auditor Global
        /// </summary>
        /// <param name="strDataBaseServerIP"></param>
        /// <param name="strUserName"></param>
        /// <param name="strPassword"></param>
        /// <param name="bIntegratedSecurity"></param>
        public CSqlDataBase(string strDataBaseServerIP, string strUserName, string strPassword,
            bool bIntegratedSecurity)
        {
            // The database name and both timeouts keep their defaults here: the catalog stays
            // empty, MakeSQLConnection raises the connect timeout of 0 to 60 seconds, and the
            // query timeout stays 0.
            m_strDataBaseServerIP = strDataBaseServerIP;
            m_strUserName = strUserName;
            m_strPassword = strPassword;
            m_bIntegratedSecurity = bIntegratedSecurity;
            MakeSQLConnection();
        }
        #endregion EAGlobal

        #region OpenDataBaseConnection()
        /// <summary>
        /// Open the established database connection
        /// </summary>
        /// <returns>TRUE if success, else FALSE</returns>
        private bool OpenDataBaseConnection()
        {
            // Builds the same connection string as MakeSQLConnection but sets no connect timeout,
            // so the SqlClient default applies, and does not log the string.
            m_strErrMsg = "";
            try
            {
                SqlConnectionStringBuilder objConnStringBuilder = new SqlConnectionStringBuilder();
                objConnStringBuilder.InitialCatalog = m_strDatabaseName;
                objConnStringBuilder.DataSource = m_strDataBaseServerIP;

                // With integrated security the user name and password are not put into the string
                // at all.
                if (m_bIntegratedSecurity)
                {
                    objConnStringBuilder.IntegratedSecurity = true;
                }
                else
                {
                    objConnStringBuilder.UserID = m_strUserName;
                    objConnStringBuilder.Password = m_strPassword;

                }
                String strConnection = objConnStringBuilder.ConnectionString;

                if (objConnStringBuilder.IntegratedSecurity)
                {
                    // The builder renders the flag as Integrated Security=True; the text is
                    // rewritten to the equivalent SSPI form before the connection is created.
                    strConnection = strConnection.Replace("Integrated Security=True", "Integrated Security=SSPI");
                }

                // Overwrites the shared connection field, so every later command in this class
                // uses the connection created here.
                m_SecuritySqlConnection = new SqlConnection(strConnection);
                m_SecuritySqlConnection.Open();
            }
            catch (Exception ex)
            {
                // If Open fails, the field already holds the new unopened connection; the message
                // goes to both m_strErrMsg and the log.
                m_strErrMsg = ex.Message;
                WriteErrorLog(m_strErrMsg);
                return false;
            }
            return true;
        }

        #endregion OpenDataBaseConnection()

        #region MakeSQLConnection()
        /// <summary>
        /// Connect to database
        /// </summary>
        /// <returns>TRUE if success FALSE if not</returns>
        private bool MakeSQLConnection()
        {
            // Called by both constructors; it rebuilds the connection string from the fields and
            // assigns a new shared connection.
            m_strErrMsg = "";
            try
            {
                SqlConnectionStringBuilder objConnStringBuilder = new SqlConnectionStringBuilder();
                objConnStringBuilder.InitialCatalog = m_strDatabaseName;
                objConnStringBuilder.DataSource = m_strDataBaseServerIP;

                if (m_bIntegratedSecurity)
                {
                    objConnStringBuilder.IntegratedSecurity = true;
                }
                else
                {
                    objConnStringBuilder.UserID = m_strUserName;
                    objConnStringBuilder.Password = m_strPassword;
                }

                // The connect timeout has a floor of 60 seconds: a configured 30, or the 0 left by
                // the four-argument constructor, becomes 60, while 120 stays 120.
                if (m_iConnTimeOut < 60)
                {
                    objConnStringBuilder.ConnectTimeout = 60;
                }
                else
                {
                    objConnStringBuilder.ConnectTimeout = m_iConnTimeOut;
                }

                String strConnection = objConnStringBuilder.ConnectionString;

                if (objConnStringBuilder.IntegratedSecurity)
                {
                    strConnection = strConnection.Replace("Integrated Security=True", "Integrated Security=SSPI");
                }
                // A second builder parses the final string so the Password key can be removed; the
                // log gets server, catalog, user and timeout without the password.
                SqlConnectionStringBuilder objLogStringBuilder = new SqlConnectionStringBuilder(strConnection);
                objLogStringBuilder.Remove("Password");
                // The connection string is logged on every attempt, before Open is tried, not only
                // on failure.
                WriteErrorLog(objLogStringBuilder.ConnectionString);
                m_SecuritySqlConnection = new SqlConnection(strConnection);
                // Open throws for an unreachable server, bad credentials or a missing catalog; the
                // catch below turns any of these into a false result.
                m_SecuritySqlConnection.Open();
            }
            catch (Exception ex)
            {
                m_strErrMsg = ex.Message;
                WriteErrorLog(m_strErrMsg);
                return false;
            }
            return true;
        }
        #endregion MakeSQLConnection()

        #region stored procedure
        // StoreProcedure for GetScanIDByName
        internal void CreateTable()
        {
            // Every table and index statement is guarded by IF NOT EXISTS, so repeated calls leave
            // existing tables, rows and indexes untouched; only the stored procedure is dropped
            // and recreated each time. The shared connection must already be open, and no command
            // timeout is set, so the SqlCommand default applies.
            string m_strSQLQuery = "";
            try
            {
                // One row per scan name, with SCAN_ID assigned by IDENTITY starting at 1; the
                // procedure created below reads, inserts and updates these rows.
                m_strSQLQuery = "IF  NOT EXISTS (SELECT * FROM sys.tables WHERE name = N'tblscanExch') BEGIN CREATE TABLE tblscanExch ( ";
                m_strSQLQuery += "[SCAN_ID]          [int]  IDENTITY(1,1) NOT NULL, ";
                m_strSQLQuery += "[SCAN_NAME]        [nvarchar] (560) NOT NULL, ";
                m_strSQLQuery += "[SCAN_TIME]        [datetime] NOT NULL, ";
                m_strSQLQuery += "[EOSERVER]         [nvarchar] (560)  NULL ";
                m_strSQLQuery += ") END";
                SqlCommand objSQLCommand = new SqlCommand(m_strSQLQuery, m_SecuritySqlConnection);
                objSQLCommand.ExecuteNonQuery();

                // Mailbox detail rows hold a name, an int ID, the owning SCAN_ID and time, and
                // three RESERVE columns; no key constraint is declared.
                m_strSQLQuery = "IF  NOT EXISTS (SELECT * FROM sys.tables WHERE name = N'tblmailboxDetailExch') BEGIN CREATE TABLE tblmailboxDetailExch ( ";
                m_strSQLQuery += "[MAILBOXNAME]      [varchar](560) NOT NULL, ";
                m_strSQLQuery += "[ID]               [int] NOT NULL, ";
                m_strSQLQuery += "[SCAN_ID]	        [int],";
                m_strSQLQuery += "[SCAN_TIME]	    [datetime], ";
                m_strSQLQuery += "[RESERVE1]         [nvarchar] (max) NULL,";
                m_strSQLQuery += "[RESERVE2]		    [int],";
                m_strSQLQuery += "[RESERVE3]		    [int]";
                m_strSQLQuery += ")  END";

                objSQLCommand = new SqlCommand(m_strSQLQuery, m_SecuritySqlConnection);
                objSQLCommand.ExecuteNonQuery();

                // Same layout as the mailbox table, with USERS in place of MAILBOXNAME.
                m_strSQLQuery = "IF  NOT EXISTS (SELECT * FROM sys.tables WHERE name = N'tblusersDetailExch') BEGIN CREATE TABLE tblusersDetailExch ( ";
                m_strSQLQuery += "[USERS]            [varchar](560) NOT NULL, ";
                m_strSQLQuery += "[ID]               [int] NOT NULL, ";
                m_strSQLQuery += "[SCAN_ID]	        [int],";
                m_strSQLQuery += "[SCAN_TIME]	    [datetime],";
                m_strSQLQuery += "[RESERVE1]         [nvarchar] (max) NULL,";
                m_strSQLQuery += "[RESERVE2]		    [int],";
                m_strSQLQuery += "[RESERVE3]		    [int]";
                m_strSQLQuery += ")  END";

                objSQLCommand = new SqlCommand(m_strSQLQuery, m_SecuritySqlConnection);
                objSQLCommand.ExecuteNonQuery();


                // Each row links a mailbox ID and a user ID with PERM, ACCESSTYPE and INHERIT
                // values for one scan.
                m_strSQLQuery = "IF  NOT EXISTS (SELECT * FROM sys.tables WHERE name = N'tblmainExch') BEGIN CREATE TABLE tblmainExch ( ";
                m_strSQLQuery += "[MAILBOXID]            [int]    NOT NULL, ";
                m_strSQLQuery += "[USERID]               [int]    NOT NULL, ";
                m_strSQLQuery += "[PERM]                 [int]    NOT NULL, ";
                m_strSQLQuery += "[ACCESSTYPE]           [tinyint] ,  ";
                m_strSQLQuery += "[INHERIT]              [tinyint] ,  ";
                m_strSQLQuery += "[SCAN_ID]		        [int], ";
                m_strSQLQuery += "[SCAN_TIME]		    [DateTime],";
                m_strSQLQuery += "[RESERVE1]             [nvarchar] (max) NULL, ";
                m_strSQLQuery += "[RESERVE2]		        [int], ";
                m_strSQLQuery += "[RESERVE3]		        [int]";
                m_strSQLQuery += ") END";
                // From here the command created for the third table is reused by changing only
                // CommandText, so all later statements run on the same connection.
                objSQLCommand.CommandText = m_strSQLQuery;
                objSQLCommand.ExecuteNonQuery();



                // Indexes are created only after their tables exist, since an index on a missing
                // table fails. The scan table is clustered on SCAN_NAME, the column the
                // procedure's lookup filters on.
                m_strSQLQuery = "IF NOT EXISTS (SELECT * FROM sys.indexes WHERE [name] = 'IX_tblscanExch') ";
                m_strSQLQuery += " BEGIN  CREATE CLUSTERED INDEX[IX_tblscanExch] ON[dbo].[tblscanExch]([SCAN_NAME]  ) ";
                m_strSQLQuery += "WITH(STATISTICS_NORECOMPUTE = OFF, SORT_IN_TEMPDB = OFF, IGNORE_DUP_KEY = OFF, DROP_EXISTING = OFF, ONLINE = OFF, ALLOW_ROW_LOCKS = ON, ALLOW_PAGE_LOCKS = OFF) ON[PRIMARY] END";
                objSQLCommand.CommandText = m_strSQLQuery;
                objSQLCommand.ExecuteNonQuery();



                // Mailbox details are clustered by name, then ID.
                m_strSQLQuery = "IF NOT EXISTS (SELECT * FROM sys.indexes WHERE [name] = 'IX_tblmailboxDetailExch') ";
                m_strSQLQuery += "BEGIN CREATE CLUSTERED INDEX [IX_tblmailboxDetailExch] ON [dbo].[tblmailboxDetailExch] ([MAILBOXNAME] , [ID] ) ";
                m_strSQLQuery += "WITH (STATISTICS_NORECOMPUTE  = OFF, SORT_IN_TEMPDB = OFF, IGNORE_DUP_KEY = OFF, DROP_EXISTING = OFF, ONLINE = OFF, ALLOW_ROW_LOCKS  = ON, ALLOW_PAGE_LOCKS  = OFF) ON [PRIMARY] END";
                objSQLCommand.CommandText = m_strSQLQuery;
                objSQLCommand.ExecuteNonQuery();

                m_strSQLQuery = "IF NOT EXISTS (SELECT * FROM sys.indexes WHERE [name] = 'IX_tblusersDetailExch') ";
                m_strSQLQuery += "BEGIN  CREATE CLUSTERED INDEX [IX_tblusersDetailExch] ON [dbo].[tblusersDetailExch] ([USERS] , [ID] ) ";
                m_strSQLQuery += "WITH (STATISTICS_NORECOMPUTE  = OFF, SORT_IN_TEMPDB = OFF, IGNORE_DUP_KEY = OFF, DROP_EXISTING = OFF, ONLINE = OFF, ALLOW_ROW_LOCKS  = ON, ALLOW_PAGE_LOCKS  = OFF) ON [PRIMARY] END";
                objSQLCommand.CommandText = m_strSQLQuery;
                objSQLCommand.ExecuteNonQuery();

                // Permission rows are clustered by mailbox, user and PERM value.
                m_strSQLQuery = "IF NOT EXISTS (SELECT * FROM sys.indexes WHERE [name] = 'IX_tblmainExch') ";
                m_strSQLQuery += "BEGIN  CREATE CLUSTERED INDEX [IX_tblmainExch] ON [dbo].[tblmainExch] ([MAILBOXID] , [USERID] , [PERM]  ) ";
                m_strSQLQuery += "WITH (STATISTICS_NORECOMPUTE  = OFF, SORT_IN_TEMPDB = OFF, IGNORE_DUP_KEY = OFF, DROP_EXISTING = OFF, ONLINE = OFF, ALLOW_ROW_LOCKS  = ON, ALLOW_PAGE_LOCKS  = OFF) ON [PRIMARY] END";
                objSQLCommand.CommandText = m_strSQLQuery;
                objSQLCommand.ExecuteNonQuery();


                // Dropping first lets the CREATE below replace any earlier definition; CREATE
                // PROCEDURE must start its own batch, so drop and create are sent as separate
                // commands.
                m_strSQLQuery = "IF EXISTS (SELECT * FROM sys.procedures WHERE [name] = 'GetScanIDByNameExch') " +
                    "DROP PROCEDURE GetScanIDByNameExch";
                objSQLCommand.CommandText = m_strSQLQuery;
                objSQLCommand.ExecuteNonQuery();

                // Upsert by scan name: if no row has @SCAN_NAME, a row is inserted and @@IDENTITY
                // gives its new SCAN_ID; otherwise that row's time and server are updated. Either
                // way the single result is the ID; for example, the first call on an empty table
                // returns 1, and a repeat call with the same name returns 1 again with the newer
                // time.
                m_strSQLQuery = "CREATE PROCEDURE [dbo].[GetScanIDByNameExch] " +
                                      "( " +
                                      "@SCAN_NAME	[nvarchar] (560) , " +
                                      "@SCAN_TIME 	[datetime], " +
                                      "@EOSERVER    NVARCHAR(560)   " +
                                       ") " +
                                    "AS " +
                                    "BEGIN " +
                                    "SET NOCOUNT ON " +
                                        "DECLARE @SCAN_ID INTEGER " +
                                        "SELECT @SCAN_ID	= (SELECT SCAN_ID FROM tblscanExch WHERE SCAN_NAME = @SCAN_NAME) " +
                                        "if @SCAN_ID is NULL " +
                                            "BEGIN " +
                                                "INSERT INTO tblscanExch ( " +
                                                    "[SCAN_NAME], " +
                                                    "[SCAN_TIME], " +
                                                    "[EOSERVER]  " +
                                                    ") " +
                                                "VALUES ( " +
                                                    "@SCAN_NAME, " +
                                                    "@SCAN_TIME, " +
                                                    "@EOSERVER " +
                                                ") " +
                                                "SET @SCAN_ID = @@IDENTITY " +
                                            "END " +
                                        "ELSE " +
                                        "BEGIN " +
                                            "UPDATE tblscanExch SET SCAN_TIME = @SCAN_TIME, EOSERVER= @EOSERVER WHERE SCAN_ID = @SCAN_ID " +
                                        "END " +
                                        "SELECT @SCAN_ID " +
                                    "END";
                objSQLCommand.CommandText = m_strSQLQuery;
                objSQLCommand.ExecuteNonQuery();
            }
            catch (Exception ex)
            {
                // A failure stops the remaining steps, so objects after the failing statement are
                // not created; the error is recorded and logged but not returned to the caller.
                m_strErrMsg = ex.Message;
                WriteErrorLog(m_strErrMsg);
            }
        }
        #endregion stored procedure

        #region ExecuteAndRetrieveId()
        /// <summary>
        /// execute a query
        /// </summary>
        /// <param name="iID">id of query</param>
        /// <param name="strQuery">query to be executed</param>
        /// <returns>TRUE if success FALSE if fail</returns>
        public bool ExecuteAndRetrieveId(ref int iID, string strQuery)
        {
            // Wraps raw SQL text in a command on the shared connection; no timeout is set, so the
            // SqlCommand default applies.
            return ExecuteAndRetrieveId(ref iID, new SqlCommand(strQuery, m_SecuritySqlConnection));
        }

        /// <summary>
        /// execute a prepared command
        /// </summary>
        /// <param name="iID">id of query</param>
        /// <param name="Command">command to be executed</param>
        /// <returns>TRUE if success FALSE if fail</returns>
        private bool ExecuteAndRetrieveId(ref int iID, SqlCommand Command)
        {
            // Runs the command as a scalar query and hands back the first column of the first row
            // through iID.
            m_strErrMsg = "";
            try
            {
                // -1 is the result when the query returns no rows, because ExecuteScalar then
                // gives null.
                int iRetValue = -1;
                Object obj = Command.ExecuteScalar();
                if (obj != null)
                {
                    // A DBNull first value makes Convert.ToInt32 throw, so that case ends in the
                    // catch with iID unchanged and false returned.
                    iRetValue = Convert.ToInt32(obj);
                }
                // iID is written only on success, so GetScanIdExch returns its initial 0 when the
                // call fails.
                iID = iRetValue;
            }
            catch (Exception ex)
            {
                m_strErrMsg = ex.Message;
                WriteErrorLog(m_strErrMsg);
                return false;
            }
            return true;
        }
        #endregion ExecuteAndRetrieveId()



        #region GetScanIDByName()
        /// <summary>
        /// Get scan ID from table
        /// </summary>
        /// <param name="strScanName">>scan name</param>
        /// <param name="strDateTimePermission">date and time of scan</param>
        /// <param name="strExchangeServer">Exchange server name</param>
        /// <param name="objDatabase">database object</param>
        /// <returns></returns>
        internal int GetScanIdExch(string strScanName, string strDateTimePermission, string strExchangeServer, CSqlDataBase objDatabase)
        {
            // Returns 0 when the procedure call fails, -1 when it returns no row, and otherwise
            // the SCAN_ID.
            int iScanId = 0;
            try
            {
                // Calls the procedure created by CreateTable, so CreateTable must already have run
                // against the current database.
                SqlCommand Command = new SqlCommand("[dbo].[GetScanIDByNameExch]", m_SecuritySqlConnection);
                Command.CommandType = CommandType.StoredProcedure;
                // Each argument is sent with a trailing space appended, e.g. Daily becomes "Daily
                // ". AddWithValue types all three as nvarchar, so the server converts the
                // SCAN_TIME text to datetime; an unconvertible value fails inside
                // ExecuteAndRetrieveId and yields 0.
                Command.Parameters.AddWithValue("@SCAN_NAME", strScanName + " ");
                Command.Parameters.AddWithValue("@SCAN_TIME", strDateTimePermission + " ");
                Command.Parameters.AddWithValue("@EOSERVER", strExchangeServer + " ");

                // The boolean result is ignored; failure shows only through the 0 return and
                // m_strErrMsg.
                ExecuteAndRetrieveId(ref iScanId, Command);
            }
            catch (Exception)
            {

            }
            return iScanId;
        }
        #endregion GetScanIDByName()

        #region CreateDatabase()
        /// <summary>
        /// Create a database with given name and make its connection
        /// </summary>
        /// <param name="strDatabaseName">Database Name</param>
        /// <returns>true if success else if failure</returns>
        internal bool CreateDatabase(string strDatabaseName)
        {
            m_strErrMsg = "";
            try
            {
                // Recorded in the field even when a later step fails.
                m_strDatabaseName = strDatabaseName;
                // The name is escaped for two contexts. For CREATE and ALTER it becomes a
                // double-quoted identifier with each double quote doubled. For the existence check
                // it becomes a single-quoted literal with each apostrophe doubled, so Scan'1
                // yields 'Scan''1' and "Scan'1".
                string strQuotedName = "\"" + strDatabaseName.Replace("\"", "\"\"") + "\"";
                // The existing-name check against sysdatabases means an existing database is
                // reused rather than recreated; new ones get a case-insensitive Latin1 collation.
                string strQuery = "if not exists (select name from sysdatabases where name = '" + strDatabaseName.Replace("'", "''") + "')";
                strQuery += "BEGIN Create Database " + strQuotedName + " COLLATE SQL_Latin1_General_CP1_CI_AS END";
                // The result is not checked; if creation failed, ChangeDatabase below throws
                // because the database is missing, which leads to the false return.
                ExecuteQuery(strQuery);

                // Switches the shared connection, so every later command from this object runs in
                // the new database.
                m_SecuritySqlConnection.ChangeDatabase(strDatabaseName);

                // AUTO_CLOSE OFF keeps the database open after its last connection ends instead of
                // shutting it down.
                strQuery = "ALTER DATABASE ";
                strQuery += strQuotedName;
                strQuery += " SET AUTO_CLOSE OFF";

                ExecuteQuery(strQuery);
            }
            catch (Exception ex)
            {
                // The message is stored but not written to the log file.
                m_strErrMsg = ex.Message;
                return false;
            }
            return true;
        }
        #endregion CreateDatabase()

        #region ExecuteQuery()
        /// <summary>
        /// Execute a given query
        /// </summary>
        /// <param name="strQuery">query string to be executed</param>
        /// <returns>true if success else failure</returns>
        public bool ExecuteQuery(string strQuery)
        {
            m_strErrMsg = "";
            // Only this method takes lockThis, so it keeps ExecuteQuery calls on this instance
            // from overlapping; other methods using the same connection do not take it.
            lock (lockThis)
            {
                try
                {
                    SqlCommand Command = new SqlCommand(strQuery, m_SecuritySqlConnection);
                    // Seconds; 0 means no limit.
                    Command.CommandTimeout = m_nQueryTimeOut;
                    Command.ExecuteNonQuery();
                }
                catch (Exception ex)
                {
                    // Failure is returned as false with the message in m_strErrMsg; nothing goes
                    // to the log file.
                    m_strErrMsg = ex.Message;
                    return false;
                }
                return true;
            }
        }
        #endregion ExecuteQuery()

        #region CloseConnection()
        /// <summary>
        /// close connection
        /// </summary>
        public void CloseConnection()
        {
            try
            {
                // A null connection field, left when connection setup failed before the connection
                // was created, throws here and is caught below.
                m_SecuritySqlConnection.Close();
            }
            catch (Exception ex)
            {
                // Appends rather than replaces, keeping earlier error text in m_strErrMsg, with
                // each message followed by a newline.
                m_strErrMsg += ex.Message + "\n";
            }
        }
        #endregion CloseConnection()

        #region GetFileSizeInMB()
        /// <summary>
        ///  Get file size in mb
        /// </summary>
        /// <param name="str_FilePath"> file physical path</param>
        /// <returns>size</returns>
        public double GetFileSizeInMB(string str_FilePath)
        {
            // Stays 0 for any failure, such as a missing file or an unreadable path.
            double size = 0;
            try
            {
                FileInfo _FileInfo = new FileInfo(str_FilePath);
                // Bytes divided twice by 1024 as float: 15,728,640 bytes gives 15.0.
                size = _FileInfo.Length / 1024F / 1024F;
            }
            catch (Exception) { }
            return size;
        }
        #endregion GetFileSizeInMB()


        /// <summary>
        /// get execution path for exchange auditor
        /// </summary>
        public static string ExecutionPath
        {
            get
            {
                // Full path of the process's entry executable, used as the base for the log file
                // locations.
                return Assembly.GetEntryAssembly().Location;
            }
        }

        /// <summary>
        /// changed url to file name
        /// </summary>
        /// <param name="urlString"> url of file</param>
        /// <returns></returns>
        public static string AlterUrlToFileName(string urlString)
        {
            // Despite the name, this returns the folder part of a backslash path: C:\App\run.exe
            // becomes C:\App, and a string with no backslash comes back unchanged. A null argument
            // throws.
            String returnString = urlString;
            if (urlString.ToLower().Contains(@"\"))
            {
                int fileNameIndex = urlString.LastIndexOf(@"\");
                // Substring stops before the last backslash, so the trailing separator is dropped
                // too.
                returnString = urlString.Substring(0, fileNameIndex);
            }
            return returnString;
        }

        #region Write Error Log
        /// <summary>
        /// write error log 
        /// </summary>
        /// <param name="errLog">error string</param>
        public void WriteErrorLog(string errLog)
        {
            // Every exception is swallowed, so logging can fail silently but never throws back
            // into a caller's own catch block.
            try
            {
                m_strErrorFilePath = "";

                // The path is rebuilt on every call, replacing the field's initial value, so the
                // log always sits in the executable's folder.
                m_strErrorFilePath = AlterUrlToFileName(CSqlDataBase.ExecutionPath);

                if (!string.IsNullOrEmpty(m_strErrorFilePath))
                {
                    // If the folder part is empty, no file name is added, and the file calls below
                    // fail into the silent catch, so nothing is written.
                    m_strErrorFilePath = m_strErrorFilePath + @"\ExchLogFile.txt";
                }

                // Rotation by deletion: once the file passes 10 MB it is removed and logging
                // restarts in a new empty file, so earlier lines are lost.
                if (File.Exists(m_strErrorFilePath) && GetFileSizeInMB(m_strErrorFilePath) > 10)
                {
                    File.Delete(m_strErrorFilePath);
                }
                if (!File.Exists(m_strErrorFilePath))
                {
                    StreamWriter _fileStream = File.CreateText(m_strErrorFilePath);
                    _fileStream.Dispose();
                }
                StreamWriter objLogFileWriter;
                objLogFileWriter = new StreamWriter(m_strErrorFilePath, true);
                // Each entry is one line: local time in the current culture's format, three
                // spaces, then the message.
                objLogFileWriter.WriteLine(DateTime.Now.ToString() + "   " + errLog);
                objLogFileWriter.Close();
            }
            catch (Exception) { }
        }
        #endregion Write Error Log
        #region Write Error Log
        /// <summary>
        /// second file for error log
        /// </summary>
        /// <param name="errLog"> error string</param>
        public void WriteErrorLog1(string errLog)
        {
            try
            {
                // Same steps and 10 MB limit as WriteErrorLog, but it writes MBExchLogFile.txt in
                // the executable's folder.
                m_strErrorFilePath1 = "";

                m_strErrorFilePath1 = AlterUrlToFileName(CSqlDataBase.ExecutionPath);

                if (!string.IsNullOrEmpty(m_strErrorFilePath1))
                {
                    m_strErrorFilePath1 = m_strErrorFilePath1 + @"\MBExchLogFile.txt";
                }

                if (File.Exists(m_strErrorFilePath1) && GetFileSizeInMB(m_strErrorFilePath1) > 10)
                {
                    File.Delete(m_strErrorFilePath1);
                }
                if (!File.Exists(m_strErrorFilePath1))
                {
                    StreamWriter _fileStream = File.CreateText(m_strErrorFilePath1);
                    _fileStream.Dispose();
                }
                StreamWriter objLogFileWriter;
                objLogFileWriter = new StreamWriter(m_strErrorFilePath1, true);
                objLogFileWriter.WriteLine(DateTime.Now.ToString() + "   " + errLog);
                objLogFileWriter.Close();
            }
            catch (Exception) { }
        }
        #endregion Write Error Log

        /// <summary>
        /// These initial paths are replaced by the matching write method before each use.
        /// </summary>
        private string m_strErrorFilePath = @"C:\Program Files (x86)\LepideAuditor Suite\ExchLogFile.txt";
        private string m_strErrorFilePath1 = @"C:\Program Files (x86)\LepideAuditor Suite\MBExchLogFile.txt";

        /// <summary>
        /// security connection
        /// </summary>
        private SqlConnection m_SecuritySqlConnection;

        /// <summary>
        /// Lock object taken only by ExecuteQuery.
        /// </summary>
        private object lockThis = new object();
    }
}
