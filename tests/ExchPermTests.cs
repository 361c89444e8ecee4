using System;
using System.Collections.Generic;
using System.Data.SQLite;
using System.IO;
using System.Linq;
using System.Text.RegularExpressions;
using SqlServerStandIn;
using Xunit;

namespace ObveLix.Tests
{
    /// <summary>
    /// ExchPerm.UserConn against both stand-ins; UserConn works on static fields, so these tests
    /// stay in one class and never run at the same time
    /// </summary>
    public class ExchPermTests : IDisposable
    {
        private string m_strLog = Path.GetTempFileName();
        /// <summary>
        /// Only a unique path is built here; the file itself is left for UserConn to create.
        /// </summary>
        private string m_strSqlite = Path.Combine(Path.GetTempPath(), Guid.NewGuid() + ".db");
        private TdsServer m_objServer;

        public ExchPermTests()
        {
            CommonTests.UseTestTenant();
            // The server checks logins against this user and password and logs statements to
            // m_strLog; Scan reaches it through m_objServer.Port rather than the 0 passed here.
            m_objServer = new TdsServer(0, "auditor", "Sql-Pass", m_strLog);
            m_objServer.Start();
        }

        public void Dispose()
        {
            m_objServer.Stop();
            File.Delete(m_strLog);
            File.Delete(m_strSqlite);
        }

        /// <summary>
        /// Returns the error text UserConn leaves in its ref argument, so an empty string means
        /// success. Both passwords are passed through Common.EncryptString first, and the last
        /// argument points UserConn at this test's SQLite file.
        /// </summary>
        private string Scan(string strAdminPassword, string strSqlPassword)
        {
            string strError = "";
            ExchPerm.UserConn("Weekly scan", "fabrikam.onmicrosoft.com", "admin@fabrikam.onmicrosoft.com", Common.EncryptString(strAdminPassword),
                "127.0.0.1," + m_objServer.Port, "AuditDb", "auditor", Common.EncryptString(strSqlPassword), true, ref strError, 30, 15, m_strSqlite);
            return strError;
        }

        /// <summary>
        /// The ids that the log's inserts into a name table give each name
        /// </summary>
        private static Dictionary<string, string> Ids(string[] objLog, string strTable)
        {
            // Captures the name before the trailing space inside N'…' and the number after it, but
            // only when the next value is 1. For example, VALUES( N'ann ', 7, 1, maps ann to 7.
            // ToDictionary throws if a name repeats.
            return objLog.Select(l => Regex.Match(l, "^INSERT INTO " + strTable + @" .* VALUES\( N'(.*) ', (\d+), 1,"))
                .Where(m => m.Success).ToDictionary(m => m.Groups[1].Value, m => m.Groups[2].Value);
        }

        private static List<string> LocalRows(string strSqlite)
        {
            List<string> objRows = new List<string>();
            using (SQLiteConnection objConnection = new SQLiteConnection("Data Source=" + strSqlite))
            {
                objConnection.Open();
                SQLiteDataReader objReader = new SQLiteCommand("SELECT MAILBOXNAME, USERNAME, PERM FROM tblmainExch", objConnection).ExecuteReader();
                while (objReader.Read())
                {
                    objRows.Add(objReader[0] + "|" + objReader[1] + "|" + objReader[2]);
                }
            }
            return objRows;
        }

        [Fact]
        public void ScanWritesSchemaAndEveryPermissionToTheAuditDatabase()
        {
            Assert.Equal("", Scan("Right-Pass", "Sql-Pass"));
            Assert.False(ExchPerm.m_bPreserveLocaldb);

            string[] objLog = File.ReadAllLines(m_strLog);
            Assert.Contains(objLog, l => l.Contains("Create Database \"AuditDb\""));
            Assert.Contains("use [AuditDb]", objLog);
            Assert.Contains(objLog, l => l.Contains("CREATE TABLE tblmainExch"));
            Assert.Contains(objLog, l => l.StartsWith("CREATE PROCEDURE [dbo].[GetScanIDByNameExch]"));
            Assert.Contains(objLog, l => l.StartsWith("EXEC [dbo].[GetScanIDByNameExch] @SCAN_NAME = N'Weekly scan '"));

            Dictionary<string, string> objMailboxes = Ids(objLog, "tblmailboxDetailExch");
            Dictionary<string, string> objUsers = Ids(objLog, "tblusersDetailExch");
            // Keeps the first three values of each main-table insert as mailbox id, user id and
            // permission, skips two single digits, and requires the sixth value to be 1.
            List<string> objMain = objLog.Select(l => Regex.Match(l, @"^INSERT INTO tblmainExch .* VALUES\((\d+), (\d+), (\d+), \d, \d, 1, N'"))
                .Where(m => m.Success).Select(m => m.Groups[1].Value + "|" + m.Groups[2].Value + "|" + m.Groups[3].Value).ToList();
            // The log holds names SQL-escaped, so O'C appears as O''C, and the order must match
            // the order of the inserts.
            Assert.Equal(new[] { objMailboxes["Box A"] + "|" + objUsers["ann"] + "|1", objMailboxes["Box B"] + "|" + objUsers["Bob"] + "|32",
                objMailboxes["Box O''C"] + "|" + objUsers["Cid"] + "|64", objMailboxes["Box O''C"] + "|" + objUsers["Dee"] + "|64" }, objMain);

            foreach (string strTable in new[] { "tblmailboxDetailExch", "tblusersDetailExch", "tblmainExch" })
            {
                // Each of the three tables must get a delete with SCAN_ID 1 in the log.
                Assert.Contains(objLog, l => l.StartsWith("delete from " + strTable + " where [SCAN_ID]  = 1 and"));
            }
        }

        [Fact]
        public void RefusedSqlLoginKeepsEveryPermissionInTheLocalFile()
        {
            // A refused SQL login still yields an empty error. The flag is set and the rows stay
            // in the SQLite file with names unescaped.
            Assert.Equal("", Scan("Right-Pass", "Wrong-Pass"));
            Assert.True(ExchPerm.m_bPreserveLocaldb);
            Assert.Equal(new[] { "Box A|ann|1", "Box B|Bob|32", "Box O'C|Cid|64", "Box O'C|Dee|64" }, LocalRows(m_strSqlite));
        }

        [Fact]
        public void RefusedExchangeLoginWritesNoPermission()
        {
            // A refused Exchange login puts its message in the error, and neither the server log
            // nor the local file gets any permission row.
            Assert.Contains("access is denied", Scan("Wrong-Pass", "Sql-Pass"));
            Assert.DoesNotContain(File.ReadAllLines(m_strLog), l => l.StartsWith("INSERT"));
            Assert.Empty(LocalRows(m_strSqlite));
        }
    }
}
