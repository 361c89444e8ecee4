/*
 * Tests Exchange Online credentials by opening a remote PowerShell runspace with Basic
 * authentication and closing it again at once.
 */
using System;
using System.Management.Automation;
using System.Management.Automation.Runspaces;
using System.Security;

namespace ObveLix
{
    public class ExchOnlineConn
    {
        public static bool Validation(string strDomainName, string strUserName, string strPassword, ref string strError)
        {
            strError = "";
            string strUri = "https://ps.outlook.com/PowerShell-LiveID?PSVersion=2.0";
            string strSchemaURI = "http://schemas.microsoft.com/powershell/Microsoft.Exchange";
            try
            {
                SecureString password = new SecureString();

                foreach (char c in strPassword)
                {
                    password.AppendChar(c);
                }
                PSCredential creds = new PSCredential(strUserName, password);
                WSManConnectionInfo connInfo = new WSManConnectionInfo(new Uri(strUri), strSchemaURI, creds);
                connInfo.AuthenticationMechanism = AuthenticationMechanism.Basic;
                connInfo.MaximumConnectionRedirectionCount = 40;

                using (Runspace runspace = RunspaceFactory.CreateRunspace(connInfo))
                {
                    // Opening the runspace is the whole test; no command runs.
                    runspace.Open();
                    runspace.Close();
                }
                // On success the caller receives the text "true". On failure it receives the
                // exception message, and false is returned.
                strError = "true";
                return true;
            }
            catch (Exception ex)
            {
                strError = ex.Message;
            }
            return false;
        }
    }
}
