using System;
using Microsoft.Win32.SafeHandles;
using System.Data.SQLite;
using System.Data.Common;
using System.IO;

namespace ObveLix
{
    class SQLiteHelper : IDisposable
    {

        #region declaration

        /// <summary>
        /// Single connection shared by all commands; replaced by SetConnection or
        /// OpenConnection(dbName) and released by Dispose.
        /// </summary>
        private SQLiteConnection sql_con;
        /// <summary>
        /// Only the most recent command is kept; ExecuteQuery disposes the previous one before
        /// creating the next.
        /// </summary>
        private SQLiteCommand sql_cmd;
        private SQLiteTransaction sql_transact;
        private SQLiteDataReader sql_DataReader;
        #endregion declaration

        #region IDisposable implementation
        public void Dispose()
        {
            Dispose(true);
            GC.SuppressFinalize(this);
        }

        /// <summary>
        /// The connection is released only on the Dispose path; the finalizer passes false and
        /// touches no managed object, which may already have been finalized.
        /// </summary>
        protected virtual void Dispose(bool disposing)
        {
            if (disposing)
            {
                sql_con?.Dispose();

            }
        }
        ~SQLiteHelper()
        {
            Dispose(false);
        }
        #endregion IDisposable implementation

        /// <summary>
        /// SetConnection
        /// </summary>
        private void SetConnection(String dbName)
        {
            // Catches only FileLoadException; other failures, such as an invalid path, propagate
            // to CreateDataBase, which turns them into a false result.
            try
            {
                if (!File.Exists(dbName))
                {
                    File.Delete(dbName);
                }
                // Creates the database file; the connection is built but not opened here, so
                // OpenConnection() must follow.
                SQLiteConnection.CreateFile(dbName);
                sql_con = new SQLiteConnection("Data Source=" + dbName + ";Version=3;New=False;Compress=True;cache=shared;");
            }
            catch (FileLoadException f)
            {
                m_strError += f.Message + "\n";
                Console.WriteLine(f.Message);
            }
        }

        /// <summary>
        ///   execute a sql query
        /// </summary>
        /// <param name="txtQuery"> an sql query</param>
        /// <returns></returns>
        private bool ExecuteQuery(string txtQuery)
        {
            // Always returns true; a failed statement, including one on a null connection, only
            // appends its message to m_strError, so callers must check GetError to detect it.
            try
            {
                sql_cmd?.Dispose();
                sql_cmd = sql_con.CreateCommand();
                sql_cmd.CommandText = txtQuery;
                sql_cmd.ExecuteNonQuery();
            }
            catch (Exception e)
            {
                m_strError += e.Message + "\n";
            }
            return (true);
        }

        /// <summary>
        /// Creates tblmainExch for the permission rows that the audit database refuses, in the
        /// order ExchPerm supplies them; a file that already has it keeps its rows.
        /// </summary>
        private void CreateTable()
        {
            ExecuteQuery("CREATE TABLE IF NOT EXISTS tblmainExch (MAILBOXNAME TEXT, USERNAME TEXT, PERM INTEGER, ACCESSTYPE INTEGER, INHERIT INTEGER, RESERVE1 TEXT, RESERVE2 TEXT, RESERVE3 TEXT)");
        }
        #region networkfunctionality
        /// <summary>
        /// NetOpenDatabaseConnection
        /// </summary>
        public void OpenConnection(String dbName)
        {
            try
            {
                // Opens the named file directly, without the file-creation step that
                // CreateDataBase performs first.
                sql_con = new SQLiteConnection("Data Source=" + dbName + ";Version=3;New=False;Compress=True;cache=shared;");
                sql_con.Open();
                // Turning synchronous off and keeping the journal in memory make writes faster,
                // but a crash or power loss during a write can leave the file damaged.
                ExecuteQuery("PRAGMA synchronous = off;PRAGMA journal_mode = MEMORY; ");
                CreateTable();
            }
            catch (Exception e)
            {
                m_strError += e.Message + "\n";
            }
        }

        /// <summary>
        /// NetOpenDatabaseConnection
        /// </summary>
        private void OpenConnection()
        {
            try
            {
                // Opens the connection that SetConnection built; a null sql_con ends in the catch
                // with the message appended.
                sql_con.Open();
                ExecuteQuery("PRAGMA synchronous = off;PRAGMA journal_mode = MEMORY; ");
            }
            catch (Exception e)
            {
                m_strError += e.Message + "\n";
            }
        }

        /// <summary>
        /// NetCloseDatabaseConnection
        /// </summary>
        public void CloseConnection()
        {
            try
            {
                sql_con.Close();
            }
            catch (Exception e)
            {
                m_strError += e.Message + "\n";
            }
        }
        /// <summary>
        /// NetCreateDataBase
        /// </summary>
        /// <param name="dbName">connection</param>
        /// <returns>True if success else false</returns>
        public bool CreateDataBase(String dbName)
        {
            // Returns true whenever SetConnection does not throw, because OpenConnection and
            // CreateTable record their own errors instead of throwing; check GetError for those.
            bool bRes = false;
            try
            {
                SetConnection(dbName);
                OpenConnection();
                CreateTable();
                bRes = true;
            }
            catch (Exception e)
            {
                m_strError += e.Message + "\n";
            }
            return bRes;
        }
        #endregion networkfunctionality
        #region ntfsfunctionality

        public void InsertIntoDb(String strTableName, String strColValues)
        {
            // Values are spliced in as literal SQL text, so the caller must supply them already
            // formatted and quoted, matching the table's column order and count.
            String txtQuery = "INSERT into " + strTableName + " VALUES ( " + strColValues + " )";
            ExecuteQuery(txtQuery);
        }

        /// <summary>
        /// CommitTransaction
        /// </summary>
        internal void CommitTransaction()
        {
            try
            {
                // Needs a prior BeginTransaction; without one sql_transact is null and the
                // resulting exception is only recorded.
                sql_transact.Commit();
            }
            catch (Exception e)
            {
                m_strError += e.Message + "\n";
            }
        }

        /// <summary>
        /// BeginTransaction
        /// </summary>

        internal void BeginTransaction()
        {
            try
            {
                // Requires an open connection; the transaction is kept in sql_transact for
                // CommitTransaction.
                sql_transact = sql_con.BeginTransaction();
            }
            catch (Exception e)
            {
                m_strError += e.Message + "\n";
            }
        }

        /// <summary>
        /// GetNtfsId
        /// </summary>
        /// <param name="nId">nId</param>
        /// <param name="iNTFSCheckSum">NTFSCheckSum</param>
        /// <param name="iNTFSLength">NTFSLength</param>
        /// <param name="strSecurityDescriptor">SecurityDescriptor</param>

        internal void GetNtfsId(int nId, UInt32 iNTFSCheckSum, int iNTFSLength, string strSecurityDescriptor)
        {

            String strTableName = "tblOBJECTNTFS";
            // The three numbers go in unquoted and the descriptor as a quoted literal with each
            // apostrophe doubled, with null treated as empty. For nId 5, checksum 10, length 20
            // and descriptor a'b the values text is 5,10,20,'a''b'.
            String strColValues = nId.ToString() + "," + iNTFSCheckSum.ToString() + "," + iNTFSLength.ToString() + ",'" + (strSecurityDescriptor ?? "").Replace("'", "''") + "'";

            InsertIntoDb(strTableName, strColValues);
        }


        internal String GetError()
        {
            // Returns every message collected since construction, each ending in a newline; the
            // text is never cleared.
            return m_strError;
        }

        #endregion ntfsfunctionality

        #region errorlog
        /// <summary>
        /// Collects error text from every method that catches an exception; read through GetError.
        /// </summary>
        private string m_strError = "";
        #endregion errorlog
    }
}
