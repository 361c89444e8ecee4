/*
 * Covers login validation against the tenant file, the round trip of encoded passwords, rights
 * combined into one flags value, and URLs and paths turned into names.
 */
using System;
using System.IO;
using Xunit;

namespace ObveLix.Tests
{
    public class CommonTests
    {
        /// <summary>
        /// Points the Exchange Online stand-in at the tests' own tenant file
        /// </summary>
        internal static void UseTestTenant()
        {
            // AppContext.BaseDirectory is the test output directory, so tenant.json has to be
            // copied there.
            Environment.SetEnvironmentVariable("EXCHANGE_ONLINE_TENANT", Path.Combine(AppContext.BaseDirectory, "tenant.json"));
        }

        [Fact]
        public void ValidationAcceptsTheAdminAndKeepsTheRefusal()
        {
            UseTestTenant();
            string strError = "";
            Assert.True(ExchOnlineConn.Validation("fabrikam.onmicrosoft.com", "admin@fabrikam.onmicrosoft.com", "Right-Pass", ref strError));
            // On success Validation sets the error string to "true"; on failure it holds the
            // refused login's message.
            Assert.Equal("true", strError);

            Assert.False(ExchOnlineConn.Validation("fabrikam.onmicrosoft.com", "admin@fabrikam.onmicrosoft.com", "Wrong-Pass", ref strError));
            Assert.Contains("access is denied", strError);
        }

        [Fact]
        public void EncryptedPasswordDecryptsBackAndPlainTextStays()
        {
            Assert.Equal("Secret#42", Common.DecyptString(Common.EncryptString("Secret#42")));
            // Text that is not encoded output, such as "not-hex!", comes back unchanged.
            Assert.Equal("not-hex!", Common.DecyptString("not-hex!"));
        }

        [Fact]
        public void MailboxPermissionCombinesEveryRight()
        {
            Assert.Equal(3, (int)new MailboxPermission("FullAccess, ReadPermission").PermissionResult);
            // Each listed right adds to one flags value, so different sets of rights give
            // different numbers.
            Assert.Equal(33, (int)new MailboxPermission("FullAccess, SendAs").PermissionResult);
        }

        [Fact]
        public void AlterUrlToFileNameCutsSchemeAndFileName()
        {
            Assert.Equal("ps.outlook.comPowerShell-LiveID", Common.AlterUrlToFileName("https://ps.outlook.com/PowerShell-LiveID"));
            // Here the scheme, ':', '/' and '?' are dropped, leaving
            // "ps.outlook.com443PowerShell-LiveIDPSVersion=2.0".
            Assert.Equal("ps.outlook.com443PowerShell-LiveIDPSVersion=2.0", Common.AlterUrlToFileName("https://ps.outlook.com:443/PowerShell-LiveID?PSVersion=2.0"));
            // For a file path, CSqlDataBase's version keeps only the directory part.
            Assert.Equal(@"C:\Program Files\Auditor", CSqlDataBase.AlterUrlToFileName(@"C:\Program Files\Auditor\Auditor.exe"));
        }
    }
}
