/*
 * Reads mailbox permissions from Exchange Online over remote PowerShell and stores them in
 * database tables. UserConn first prepares the target database and may replace the supplied
 * mailbox credentials with values from the registry. It then opens a runspace and runs three
 * passes in turn: full-access permissions, send-as recipient permissions and send-on-behalf
 * delegates. The static dictionaries give each distinct mailbox and user a single id that all
 * three passes share. Any main-table row the database rejects is copied into a local SQLite table
 * and flagged through m_bPreserveLocaldb. At the end, rows with this scan id but another scan time
 * are deleted.
 */
using System;
using System.Collections;
using System.Collections.ObjectModel;
using System.Management.Automation;
using System.Management.Automation.Runspaces;
using System.Security;
using System.Data;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Net;
using System.Diagnostics;
using Microsoft.Win32;

namespace ObveLix
{
    public class ExchPerm
    {
        /// <summary>
        /// Maps a quote-escaped mailbox or user name to the id written to the detail tables, so a
        /// name met in several passes keeps one id. Both dictionaries are emptied in the finally
        /// block of every UserConn call.
        /// </summary>
        static IDictionary<string, Int32> ObjDictMailbox = new Dictionary<string, Int32>();
        static IDictionary<string, Int32> ObjDictUsers = new Dictionary<string, Int32>();
        /// <summary>
        /// Opened with the caller's path at the start of UserConn and closed in its finally block.
        /// It only receives main-table rows whose database insert failed.
        /// </summary>
        private static SQLiteHelper m_objSqlitedb = new SQLiteHelper();
        /// <summary>
        /// Next id for a new mailbox or user. These are only ever incremented and, unlike the
        /// dictionaries, are not reset after a call. A second UserConn in the same process
        /// therefore continues numbering where the first one stopped.
        /// </summary>
        static Int32 iMailBoxId = 1;
        static Int32 iUserId = 1;

        /// <summary>
        /// Hold the id found or assigned for the current row; TryGetValue writes into them as out
        /// arguments.
        /// </summary>
        static Int32 iMvalue = 1;
        static Int32 iUvalue = 1;

        /// <summary>
        /// Reset to false at the start of each call and set to true once any row has had to go to
        /// SQLite instead of the main table.
        /// </summary>
        public static bool m_bPreserveLocaldb { get; private set; }

        /// <summary>
        /// Runs one full scan. m_strError is written only when an exception is caught inside the
        /// runspace block. Exceptions thrown earlier, while preparing databases, opening SQLite or
        /// reading the registry, leave this method uncaught.
        /// </summary>
        public static void UserConn(string m_strDatasetName, string m_strServerName, string m_strMailboxusername, string m_strMailboxpassword, string m_strDataBaseServerIP, string m_strDatabaseName, string m_strDatabaseUserName, string m_strDatabasePassword, bool m_strAuthentication, ref string m_strError, Int32 m_nQueryTimeOut, Int32 m_iConnTimeOut, string strSqlitePath)
        {
                // Adds TLS 1.2 to the protocols already enabled for the whole process before the
                // HTTPS connection is made.
                ServicePointManager.SecurityProtocol |= SecurityProtocolType.Tls12;
                m_bPreserveLocaldb = false;
                string m_strUri = "https://ps.outlook.com/PowerShell-LiveID?PSVersion=2.0";
                string strSchemaURI = "http://schemas.microsoft.com/powershell/Microsoft.Exchange";
                bool bAuthentication = false;

                // The flag is inverted before it reaches CSqlDataBase: true passes false and false
                // passes true.
                if (m_strAuthentication == true)
                {
                    bAuthentication = false;
                }
                else if (m_strAuthentication == false)
                {
                    bAuthentication = true;
                }
                string strError = string.Empty;
                string strSql = string.Empty;
                // A single local timestamp stamps every row of this run. The cleanup deletes at
                // the end compare against it.
                string scan_time = DateTime.Now.ToString("yyyy-MM-ddTHH:mm:ss");
                // Stays -1 until GetScanIdExch runs, after the first pipeline has returned.
                Int32 sqlScanId = -1;

                string strDatapass = Common.DecyptString(m_strDatabasePassword);
                CSqlDataBase objServerDB = new CSqlDataBase(m_strDataBaseServerIP, m_strDatabaseUserName, strDatapass, bAuthentication);
                // Creating the database and table goes through a server-level connection. That
                // connection is closed before a second one, bound to m_strDatabaseName, is opened
                // for all later queries and logging.
                objServerDB.CreateDatabase(m_strDatabaseName);
                objServerDB.CreateTable();
                objServerDB.CloseConnection();
                CSqlDataBase objDB = new CSqlDataBase(m_strDatabaseName, m_strDataBaseServerIP, m_strDatabaseUserName, strDatapass, bAuthentication, m_nQueryTimeOut, m_iConnTimeOut);
                m_objSqlitedb.OpenConnection(strSqlitePath);
                // The registry override below only runs when a folder named ExchErrorLogMB exists
                // under the path derived from the executable's location. Otherwise the credentials
                // passed in are used.
                string filename = CSqlDataBase.AlterUrlToFileName(CSqlDataBase.ExecutionPath);
                if (filename != null && filename != "")
                {
                    filename += @"\ExchErrorLogMB";
                    if (System.IO.Directory.Exists(filename))
                    {
                        // These checks only log; a value of "0", empty or null does not stop the
                        // scan.
                        if (m_strServerName == "0" || m_strServerName == "" || m_strServerName == null)
                        { objDB.WriteErrorLog1("Server Name Null   :" + m_strServerName); }
                        if (m_strMailboxusername == "0" || m_strMailboxusername == "" || m_strMailboxusername == null)
                        { objDB.WriteErrorLog1("Username return Null   :" + m_strMailboxusername); }
                        if (m_strMailboxpassword == "0" || m_strMailboxpassword == "" || m_strMailboxpassword == null)
                        { objDB.WriteErrorLog1("Pass return Null   :" + m_strMailboxpassword); }
                        objDB.WriteErrorLog1("Server Name :" + m_strServerName + "\n Username :" + m_strMailboxusername);

                        // One subkey per server name, e.g.
                        // ...\ExchOnlineDomainsList\<server>\Globaladmininfo.
                        string strreg = (Common.RegistryDefaultExchDomainsList) + @"\" + m_strServerName + @"\Globaladmininfo";
                        using (var key = Registry.LocalMachine.OpenSubKey(strreg))
                        {
                            objDB.WriteErrorLog1("Registry path : " + strreg);
                            if (key != null)
                            {
                                string[] Values = key.GetValueNames();
                                // Both values must exist for either to be used; if one is missing,
                                // the passed-in user name and password are kept.
                                if (Values.Contains("m_strUserID") && Values.Contains("m_strPass"))
                                { 
                                    m_strMailboxusername = key.GetValue("m_strUserID").ToString();
                                    m_strMailboxpassword = key.GetValue("m_strPass").ToString();
                                    if(m_strMailboxpassword == "0" || m_strMailboxpassword == "" || m_strMailboxpassword == null)
                                    {
                                        objDB.WriteErrorLog1("After Register pass entrypt value is NULL");
                                    }
                                }
                                else { objDB.WriteErrorLog1("\n Registry value is null : " + strreg); }
                            }
                            else { objDB.WriteErrorLog1("Registry Unable to open :  " + strreg); }
                            if (key != null) { key.Close(); }
                        }
                        // White space is trimmed only on this branch, after any registry value has
                        // been read.
                        m_strMailboxpassword = m_strMailboxpassword.Trim();
                    }
                }
                // The password from either source is expected in EncryptString's form. If decoding
                // throws, the text is used as given.
                m_strMailboxpassword = Common.DecyptString(m_strMailboxpassword);
                SecureString password = new SecureString();
                foreach (Char c in m_strMailboxpassword)
                {
                    password.AppendChar(c);
                }
                PSCredential creds = new PSCredential(m_strMailboxusername, password);
                // Same endpoint and setup as ExchOnlineConn.Validation: Basic authentication with
                // up to 40 redirects.
                WSManConnectionInfo connInfo = new WSManConnectionInfo(new Uri(m_strUri), strSchemaURI, creds);
                connInfo.AuthenticationMechanism = AuthenticationMechanism.Basic;
                connInfo.MaximumConnectionRedirectionCount = 40; 
                using (Runspace runspace = RunspaceFactory.CreateRunspace(connInfo))
                {
                    try
                    {
                        objDB.WriteErrorLog1("Before Runspace Open :" + m_strUri);
                        if (runspace == null){ objDB.WriteErrorLog(" Failed to created Runspace null");objDB.WriteErrorLog1(" Failed to created Runspace null");}
                        runspace.Open();
                        objDB.WriteErrorLog1("Runspace Connection Opened");

                        // Only an opened runspace runs the three passes and the cleanup; otherwise
                        // control goes straight to Dispose and finally.
                        if (runspace.RunspaceStateInfo.State == RunspaceState.Opened)
                        {
                            using (Pipeline pipeline = runspace.CreatePipeline())
                            {
                                //Getting FA status
                                pipeline.Commands.Add("Get-Mailbox");
                                // The second command turns this into a pipeline in which every
                                // mailbox, with no size cap, is piped into Get-MailboxPermission.
                                // The parameter belongs to the first command only.
                                pipeline.Commands[0].Parameters.Add("ResultSize", "Unlimited");

                                pipeline.Commands.Add("Get-MailboxPermission");
                                Collection<PSObject> results = pipeline.Invoke();
                                objDB.WriteErrorLog1("Invoked successfully  FA ");
                                // The scan id is fetched once, after the first results arrive. All
                                // inserts and the cleanup deletes use it.
                                sqlScanId = objDB.GetScanIdExch(m_strDatasetName, scan_time, m_strServerName, objDB);

                                foreach (PSObject result in results)
                                {
                                    // A null value in any of these properties makes ToString
                                    // throw, which ends the whole scan through the catch block.
                                    string strUser = result.Properties["User"].Value.ToString();
                                    string strMailboxName = result.Properties["identity"].Value.ToString();
                                    string strAccessRights = result.Properties["AccessRights"].Value.ToString();
                                    string strIsInherited = result.Properties["IsInherited"].Value.ToString();
                                    string strDenyAccess = result.Properties["Deny"].Value.ToString();


                                    // Single quotes are doubled so the name fits inside an SQL
                                    // string literal, e.g. O'Neil becomes O''Neil. The escaped
                                    // form is also the dictionary key.
                                    strMailboxName = strMailboxName.Replace("'", "''");
                                    // A mailbox seen for the first time gets the next id and one
                                    // detail row. Later rows for that mailbox reuse the id without
                                    // another insert.
                                    if (ObjDictMailbox.ContainsKey(strMailboxName))
                                    {
                                        ObjDictMailbox.TryGetValue(strMailboxName, out iMvalue);
                                    }
                                    else
                                    {
                                        iMvalue = iMailBoxId++;
                                        strSql = String.Format(@"INSERT INTO tblmailboxDetailExch ([MAILBOXNAME], [ID], [SCAN_ID], [SCAN_TIME]) VALUES( N'{0} ', {1}, {2},  N'{3} ')", strMailboxName, iMvalue, sqlScanId, scan_time); 
                                        objDB.ExecuteQuery(strSql);
                                        ObjDictMailbox.Add(strMailboxName, iMvalue);
                                    }
                                    int sqlMailboxId = iMvalue;

                                    if (strUser.LastIndexOf("@") != -1)
                                    {
                                        strUser = strUser.Substring(0, strUser.LastIndexOf("@"));
                                    }
                                    strUser = strUser.Replace("'", "''");
                                    if (ObjDictUsers.ContainsKey(strUser))
                                    {
                                        ObjDictUsers.TryGetValue(strUser, out iUvalue);
                                    }
                                    else
                                    {
                                        iUvalue = iUserId++;
                                        strSql = String.Format(@"INSERT INTO tblusersDetailExch ([USERS], [ID], [SCAN_ID], [SCAN_TIME]) VALUES( N'{0} ', {1}, {2},  N'{3} ')", strUser, iUvalue, sqlScanId, scan_time);
                                        objDB.ExecuteQuery(strSql);
                                        ObjDictUsers.Add(strUser, iUvalue);
                                    }
                                    int sqlUserId = iUvalue;

                                    // MailboxPermission turns the AccessRights text into the
                                    // numeric code stored in PERM.
                                    MailboxPermission mp = new MailboxPermission(strAccessRights);
                                    int intPermission = (int)mp.PermissionResult;
                                    // Each flag becomes 0 when its text reads False in any letter
                                    // case, and 1 for any other text.
                                    string strAcType = strDenyAccess.Equals("False", StringComparison.OrdinalIgnoreCase) ? "0" : "1";
                                    string strInherit = strIsInherited.Equals("False", StringComparison.OrdinalIgnoreCase) ? "0" : "1";
                                    strSql = String.Format(@"INSERT INTO tblmainExch ([MAILBOXID], [USERID], [PERM], [ACCESSTYPE], [INHERIT], [SCAN_ID] ,[SCAN_TIME]) VALUES({0}, {1}, {2}, {3}, {4}, {5}, N'{6}')", sqlMailboxId, sqlUserId, intPermission, strAcType, strInherit, sqlScanId, scan_time);
                                    // If the main insert reports failure, the row is kept in
                                    // SQLite with names in place of ids. The values are eight
                                    // quoted strings, the last three empty, e.g.
                                    // 'mbx','user1','5','0','0','','',''.
                                    if (!(objDB.ExecuteQuery(strSql)))
                                    {
                                        m_bPreserveLocaldb = true;
                                        List<string> lstColValues = new List<string>();
                                        lstColValues.Add(strMailboxName);
                                        lstColValues.Add(strUser);
                                        lstColValues.Add(intPermission.ToString());
                                        lstColValues.Add(strAcType);
                                        lstColValues.Add(strInherit);
                                        lstColValues.Add(string.Empty);
                                        lstColValues.Add(string.Empty);
                                        lstColValues.Add(string.Empty);
                                        string strColValues = "'" + string.Join("','", lstColValues) + "'";
                                        m_objSqlitedb.InsertIntoDb("tblmainExch", strColValues);
                                    }
                                }
                                results.Clear();
                                objDB.WriteErrorLog1("Successfully Insert FA");

                            }

                            // The send-as pass shares the same dictionaries, so a mailbox or user
                            // met in the full-access pass keeps its id and gets no second detail
                            // row.
                            using (Pipeline pipeline = runspace.CreatePipeline())
                            {
                                //Getting SAS mailbox - sendas
                                pipeline.Commands.Add("Get-Mailbox");
                                pipeline.Commands[0].Parameters.Add("ResultSize", "Unlimited");

                                pipeline.Commands.Add("Get-RecipientPermission");
                                Collection<PSObject> resultsR = pipeline.Invoke();
                                objDB.WriteErrorLog1("Invoked successfully  in SAS ");

                                foreach (PSObject resultR in resultsR)
                                {
                                    // Recipient permissions name the holder Trustee and give allow
                                    // or deny as AccessControlType, where the first pass read User
                                    // and Deny.
                                    string strMailboxName = resultR.Properties["Identity"].Value.ToString();
                                    string strUser = resultR.Properties["Trustee"].Value.ToString();
                                    string strAccessRights = resultR.Properties["AccessRights"].Value.ToString();
                                    string strAccessType = resultR.Properties["AccessControlType"].Value.ToString();
                                    string strIsInherited = resultR.Properties["IsInherited"].Value.ToString();
                                    string strInherit = strIsInherited.Equals("False", StringComparison.OrdinalIgnoreCase) ? "0" : "1";
                                    // An Allow entry maps to 0 and anything else to 1, the same
                                    // 0-for-allowed meaning as the other passes.
                                    string strAcType = strAccessType.Equals("Allow", StringComparison.OrdinalIgnoreCase) ? "0" : "1";

                                    strMailboxName = strMailboxName.Replace("'", "''");
                                    if (ObjDictMailbox.ContainsKey(strMailboxName))
                                    {
                                        ObjDictMailbox.TryGetValue(strMailboxName, out iMvalue);
                                    }
                                    else
                                    {
                                        iMvalue = iMailBoxId++;
                                        strSql = String.Format(@"INSERT INTO tblmailboxDetailExch ([MAILBOXNAME], [ID], [SCAN_ID], [SCAN_TIME]) VALUES( N'{0} ', {1}, {2},  N'{3} ')", strMailboxName, iMvalue, sqlScanId, scan_time);
                                        objDB.ExecuteQuery(strSql);
                                        ObjDictMailbox.Add(strMailboxName, iMvalue);
                                    }
                                    int sqlMailboxId = iMvalue;
                                    // The trustee is not cut at @ here, so the stored user text is
                                    // the full trustee value.
                                    strUser = strUser.Replace("'", "''");
                                    if (ObjDictUsers.ContainsKey(strUser))
                                    {
                                        ObjDictUsers.TryGetValue(strUser, out iUvalue);
                                    }
                                    else
                                    {
                                        iUvalue = iUserId++;
                                        strSql = String.Format(@"INSERT INTO tblusersDetailExch ([USERS], [ID], [SCAN_ID], [SCAN_TIME]) VALUES( N'{0} ', {1}, {2},  N'{3} ')", strUser, iUvalue, sqlScanId, scan_time);
                                        objDB.ExecuteQuery(strSql);
                                        ObjDictUsers.Add(strUser, iUvalue);
                                    }
                                    int sqlUserId = iUvalue;


                                    MailboxPermission mp = new MailboxPermission(strAccessRights);
                                    int intPermission = (int)mp.PermissionResult;


                                    strSql = String.Format(@"INSERT INTO tblmainExch ([MAILBOXID], [USERID], [PERM], [ACCESSTYPE], [INHERIT], [SCAN_ID] ,[SCAN_TIME]) VALUES({0}, {1}, {2}, {3}, {4}, {5}, N'{6}')", sqlMailboxId, sqlUserId, intPermission, strAcType, strInherit, sqlScanId, scan_time);
                                    // A failed main insert takes the same SQLite route as in the
                                    // first pass.
                                    if (!(objDB.ExecuteQuery(strSql)))
                                    {
                                        m_bPreserveLocaldb = true;
                                        List<string> lstColValues = new List<string>();
                                        lstColValues.Add(strMailboxName);
                                        lstColValues.Add(strUser);
                                        lstColValues.Add(intPermission.ToString());
                                        lstColValues.Add(strAcType);
                                        lstColValues.Add(strInherit);
                                        lstColValues.Add(string.Empty);
                                        lstColValues.Add(string.Empty);
                                        lstColValues.Add(string.Empty);
                                        string strColValues = "'" + string.Join("','", lstColValues) + "'";
                                        m_objSqlitedb.InsertIntoDb("tblmainExch", strColValues);
                                    }
                                }
                                resultsR.Clear();
                                objDB.WriteErrorLog1(" successfully INsert in SAS ");
                            }

                            using (Pipeline pipeline = runspace.CreatePipeline())
                            {
                                // Getting all mailbox's delegates
                                pipeline.Commands.Add("Get-Mailbox");
                                // Get-Mailbox runs alone here; each mailbox's GrantSendOnBehalfTo
                                // list supplies the delegates.
                                pipeline.Commands[0].Parameters.Add("ResultSize", "Unlimited");

                                Collection<PSObject> resultsSob = pipeline.Invoke();
                                objDB.WriteErrorLog1("Invoked successfully in SBF ");

                                foreach (PSObject resultSob in resultsSob)
                                {
                                    // Mailboxes are keyed by Name in this pass but by Identity in
                                    // the earlier ones; the dictionary merges them only when the
                                    // two strings match.
                                    string strMailboxName = resultSob.Properties["Name"].Value.ToString().Replace("'", "''");
                                    PSObject objSendOnBehalfTo = resultSob.Properties["GrantSendOnBehalfTo"].Value as PSObject;
                                    string strDelegateUserName = string.Empty;

                                    // The delegate list is expected as an ArrayList wrapped in a
                                    // PSObject. A null or any other shape throws into the catch
                                    // block.
                                    ArrayList arrDelegates = (ArrayList)objSendOnBehalfTo.ImmediateBaseObject;

                                    // Delegate entries carry no inherit or deny data, so they are
                                    // fixed as not inherited and allowed. SendBehalf is passed to
                                    // MailboxPermission to get the code.
                                    string strIsInherited = "False";
                                    string strDenyAccess = "False";
                                    string strAccessRights = "SendBehalf";
                                    foreach (object objDelegate in arrDelegates)
                                    {
                                        strDelegateUserName = objDelegate.ToString();
                                        // The lookup sits inside the delegate loop, so a mailbox
                                        // with no delegates gets no id or detail row in this pass.
                                        if (ObjDictMailbox.ContainsKey(strMailboxName))
                                        {
                                            ObjDictMailbox.TryGetValue(strMailboxName, out iMvalue);
                                        }
                                        else
                                        {
                                            iMvalue = iMailBoxId++;
                                            strSql = String.Format(@"INSERT INTO tblmailboxDetailExch ([MAILBOXNAME], [ID], [SCAN_ID], [SCAN_TIME]) VALUES( N'{0} ', {1}, {2},  N'{3} ')", strMailboxName, iMvalue, sqlScanId, scan_time);
                                            objDB.ExecuteQuery(strSql);
                                            ObjDictMailbox.Add(strMailboxName, iMvalue);
                                        }
                                        int sqlMailboxId = iMvalue;

                                        strDelegateUserName = strDelegateUserName.Replace("'", "''");
                                        if (ObjDictUsers.ContainsKey(strDelegateUserName))
                                        {
                                            ObjDictUsers.TryGetValue(strDelegateUserName, out iUvalue);
                                        }
                                        else
                                        {
                                            iUvalue = iUserId++;
                                            strSql = String.Format(@"INSERT INTO tblusersDetailExch ([USERS], [ID], [SCAN_ID], [SCAN_TIME]) VALUES( N'{0} ', {1}, {2},  N'{3} ')", strDelegateUserName, iUvalue, sqlScanId, scan_time);
                                            objDB.ExecuteQuery(strSql);
                                            ObjDictUsers.Add(strDelegateUserName, iUvalue);
                                        }
                                        int sqlUserId = iUvalue;


                                        MailboxPermission mp = new MailboxPermission(strAccessRights);
                                        int intPermission = (int)mp.PermissionResult;

                                        string strAcType = strDenyAccess.Equals("False", StringComparison.OrdinalIgnoreCase) ? "0" : "1";
                                        string strInherit = strIsInherited.Equals("False", StringComparison.OrdinalIgnoreCase) ? "0" : "1";
                                        strSql = String.Format(@"INSERT INTO tblmainExch ([MAILBOXID], [USERID], [PERM], [ACCESSTYPE], [INHERIT], [SCAN_ID] ,[SCAN_TIME]) VALUES({0}, {1}, {2}, {3}, {4}, {5}, N'{6}')", sqlMailboxId, sqlUserId, intPermission, strAcType, strInherit, sqlScanId, scan_time);
                                        if (!(objDB.ExecuteQuery(strSql)))
                                        {
                                            m_bPreserveLocaldb = true;
                                            List<string> lstColValues = new List<string>();
                                            lstColValues.Add(strMailboxName);
                                            lstColValues.Add(strDelegateUserName);
                                            lstColValues.Add(intPermission.ToString());
                                            lstColValues.Add(strAcType);
                                            lstColValues.Add(strInherit);
                                            lstColValues.Add(string.Empty);
                                            lstColValues.Add(string.Empty);
                                            lstColValues.Add(string.Empty);
                                            string strColValues = "'" + string.Join("','", lstColValues) + "'";
                                            m_objSqlitedb.InsertIntoDb("tblmainExch", strColValues);
                                        }
                                    }
                                }
                                resultsSob.Clear();
                                objDB.WriteErrorLog1(" successfully insert SBF ");
                            }

                            // These three deletes drop rows that carry this scan id but a
                            // different scan time, leaving only the rows written by this run under
                            // that id.
                            strSql = "delete from tblmailboxDetailExch where [SCAN_ID]  = " + sqlScanId + " and  [SCAN_TIME]  <> '" + scan_time + "'";
                            objDB.ExecuteQuery(strSql);

                            strSql = "delete from tblusersDetailExch where [SCAN_ID]  = " + sqlScanId + " and  [SCAN_TIME]  <> '" + scan_time + "'";
                            objDB.ExecuteQuery(strSql);

                            strSql = "delete from tblmainExch where [SCAN_ID]  = " + sqlScanId + " and  [SCAN_TIME]  <> '" + scan_time + "'";
                            objDB.ExecuteQuery(strSql);

                            // Closes the runspace on the success path; the finally block closes it
                            // again only if it is still open.
                            runspace.Close();
                        }
                        runspace.Dispose();
                    }
                    catch (Exception ex)
                    {
                        // The failure is logged and its message is returned through m_strError;
                        // nothing is rethrown.
                        objDB.WriteErrorLog1("StackTrace Exception :" + ex.StackTrace);
                        strError = ex.Message;
                        m_strError = strError;
                        objDB.WriteErrorLog(strError);
                        objDB.WriteErrorLog1(ex.ToString());
                    }
                    finally {
                        // Runs on every path: both database connections are closed and the
                        // dictionaries are emptied, so the next call starts lookups afresh.
                        m_objSqlitedb.CloseConnection();
                        objDB.CloseConnection();
                        ObjDictMailbox.Clear();
                        ObjDictUsers.Clear();
                        // Only an exception thrown while the runspace was open reaches here with
                        // it still open.
                        if (runspace.RunspaceStateInfo.State == RunspaceState.Opened)
                        {
                            objDB.WriteErrorLog1("Runspace closed in catch");
                            runspace.Close();
                        }
                    }
                    }
            }
     }
}
