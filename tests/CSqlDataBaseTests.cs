/*
 * Checks CSqlDataBase against a TdsServer on a free loopback port. A login with the right password
 * runs a batch that the server then holds in its log. With a wrong password, the server's login
 * error stays in m_strErrMsg and later calls fail.
 */
using System;
using System.IO;
using SqlServerStandIn;
using Xunit;

namespace ObveLix.Tests
{
    public class CSqlDataBaseTests
    {
        [Fact]
        public void ConnectsWithTheRightPasswordOnlyAndLeavesTheStatementInTheLog()
        {
            string strLog = Path.GetTempFileName();
            // Port 0 lets the listener take a free port, which Port reports for the connection
            // string.
            TdsServer objServer = new TdsServer(0, "auditor", "Sql-Pass", strLog);
            objServer.Start();
            try
            {
                string strServer = "127.0.0.1," + objServer.Port;
                CSqlDataBase objDB = new CSqlDataBase("AuditDb", strServer, "auditor", "Sql-Pass", false, 30, 15);
                Assert.Equal("", objDB.m_strErrMsg);
                Assert.True(objDB.ExecuteQuery("delete from tblmainExch where [SCAN_ID]  = 7"));
                objDB.CloseConnection();
                // The server logs each batch as one line, so the statement must match a whole log
                // line.
                Assert.Contains("delete from tblmainExch where [SCAN_ID]  = 7", File.ReadAllLines(strLog));

                CSqlDataBase objRefused = new CSqlDataBase("AuditDb", strServer, "auditor", "Wrong-Pass", false, 30, 15);
                Assert.Contains("Login failed for user 'auditor'", objRefused.m_strErrMsg);
                objRefused.CreateTable();
                // The refused login left no open connection, so these calls report that error
                // instead of throwing.
                Assert.Contains("open and available Connection", objRefused.m_strErrMsg);
                Assert.False(objRefused.ExecuteQuery("delete from tblmainExch"));
            }
            finally
            {
                // Stop ends the accept loop; the log is removed even when an assertion fails.
                objServer.Stop();
                File.Delete(strLog);
            }
        }
    }
}
