// STAND-IN, not PowerShell: a small assembly named System.Management.Automation that stands in
// for Exchange Online's remote PowerShell, which these machines cannot reach. It holds only the
// members that src/ calls. The tenant is read from the JSON file named by the environment
// variable EXCHANGE_ONLINE_TENANT (see tenant.json beside this file): Open() refuses any
// credential but the tenant's admin, and a pipeline answers Get-Mailbox, alone or piped into
// Get-MailboxPermission or Get-RecipientPermission, from the tenant's mailboxes.
using System.Collections;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.IO;
using System.Linq;
using System.Net;
using System.Security;
using System.Text.Json;

namespace System.Management.Automation
{
    /// <summary>
    /// User name and password of a remote login
    /// </summary>
    public class PSCredential
    {
        public PSCredential(string strUserName, SecureString objPassword)
        {
            UserName = strUserName;
            Password = objPassword;
        }
        public string UserName { get; }
        public SecureString Password { get; }
    }

    /// <summary>
    /// One named value of a PSObject
    /// </summary>
    public class PSPropertyInfo
    {
        public object Value { get; set; }
    }

    /// <summary>
    /// Object returned by a cmdlet: a base object and its properties, named without regard to case
    /// </summary>
    public class PSObject
    {
        public PSObject(object objBase)
        {
            ImmediateBaseObject = objBase;
        }
        public object ImmediateBaseObject { get; }
        public Dictionary<string, PSPropertyInfo> Properties { get; } = new Dictionary<string, PSPropertyInfo>(StringComparer.OrdinalIgnoreCase);
    }
}

namespace System.Management.Automation.Runspaces
{
    public enum AuthenticationMechanism
    {
        Default,
        Basic
    }

    public enum RunspaceState
    {
        BeforeOpen,
        Opened,
        Closed
    }

    public class RunspaceStateInfo
    {
        public RunspaceState State { get; internal set; }
    }

    /// <summary>
    /// Where and as whom a runspace connects
    /// </summary>
    public class WSManConnectionInfo
    {
        public WSManConnectionInfo(Uri objUri, string strShellUri, PSCredential objCredential)
        {
            ConnectionUri = objUri;
            Credential = objCredential;
        }
        public Uri ConnectionUri { get; }
        public PSCredential Credential { get; }
        public AuthenticationMechanism AuthenticationMechanism { get; set; }
        public int MaximumConnectionRedirectionCount { get; set; }
    }

    public static class RunspaceFactory
    {
        public static Runspace CreateRunspace(WSManConnectionInfo objConnInfo)
        {
            return new Runspace(objConnInfo);
        }
    }

    /// <summary>
    /// A session with the tenant of the file named by EXCHANGE_ONLINE_TENANT
    /// </summary>
    public class Runspace : IDisposable
    {
        #region declaration
        private WSManConnectionInfo m_objConnInfo;
        internal JsonElement m_objTenant;
        #endregion declaration

        internal Runspace(WSManConnectionInfo objConnInfo)
        {
            m_objConnInfo = objConnInfo;
        }

        public RunspaceStateInfo RunspaceStateInfo { get; } = new RunspaceStateInfo();

        /// <summary>
        /// Logs in; throws, as the service refuses a bad Basic login, unless the credential is the tenant's admin
        /// </summary>
        public void Open()
        {
            string strServer = m_objConnInfo.ConnectionUri.Host;
            string strTenantPath = Environment.GetEnvironmentVariable("EXCHANGE_ONLINE_TENANT");
            if (string.IsNullOrEmpty(strTenantPath) || !File.Exists(strTenantPath))
            {
                throw new InvalidOperationException("Connecting to remote server " + strServer + " failed: no tenant file is named by EXCHANGE_ONLINE_TENANT.");
            }
            JsonElement objTenant = JsonDocument.Parse(File.ReadAllText(strTenantPath)).RootElement;
            PSCredential objCredential = m_objConnInfo.Credential;
            string strPassword = new NetworkCredential(string.Empty, objCredential.Password).Password;
            if (!string.Equals(objCredential.UserName, objTenant.GetProperty("AdminUser").GetString(), StringComparison.OrdinalIgnoreCase)
                || strPassword != objTenant.GetProperty("AdminPassword").GetString())
            {
                throw new InvalidOperationException("Connecting to remote server " + strServer + " failed: access is denied for '" + objCredential.UserName + "'.");
            }
            m_objTenant = objTenant;
            RunspaceStateInfo.State = RunspaceState.Opened;
        }

        public void Close()
        {
            RunspaceStateInfo.State = RunspaceState.Closed;
        }

        public void Dispose()
        {
            Close();
        }

        public Pipeline CreatePipeline()
        {
            return new Pipeline(this);
        }
    }

    /// <summary>
    /// A cmdlet and its parameters
    /// </summary>
    public class Command
    {
        public Command(string strName)
        {
            Name = strName;
        }
        public string Name { get; }
        public Dictionary<string, object> Parameters { get; } = new Dictionary<string, object>(StringComparer.OrdinalIgnoreCase);
    }

    public class CommandCollection : Collection<Command>
    {
        public void Add(string strCommand)
        {
            Add(new Command(strCommand));
        }
    }

    /// <summary>
    /// Cmdlets piped one into the next
    /// </summary>
    public class Pipeline : IDisposable
    {
        private Runspace m_objRunspace;

        internal Pipeline(Runspace objRunspace)
        {
            m_objRunspace = objRunspace;
        }

        public CommandCollection Commands { get; } = new CommandCollection();

        /// <summary>
        /// Get-Mailbox gives the mailboxes; piped into Get-MailboxPermission or Get-RecipientPermission,
        /// the entries of that list of each mailbox
        /// </summary>
        public Collection<PSObject> Invoke()
        {
            if (m_objRunspace.RunspaceStateInfo.State != RunspaceState.Opened)
            {
                throw new InvalidOperationException("The runspace is not open.");
            }
            string strPiped = Commands.Count == 2 ? Commands[1].Name : null;
            if (Commands.Count == 0 || Commands.Count > 2 || !IsCommand(Commands[0].Name, "Get-Mailbox")
                || (strPiped != null && !IsCommand(strPiped, "Get-MailboxPermission") && !IsCommand(strPiped, "Get-RecipientPermission")))
            {
                throw new InvalidOperationException("The pipeline '" + string.Join(" | ", Commands.Select(c => c.Name)) + "' is not recognized.");
            }
            Collection<PSObject> objResults = new Collection<PSObject>();
            foreach (JsonElement objMailbox in m_objRunspace.m_objTenant.GetProperty("Mailboxes").EnumerateArray())
            {
                string strName = objMailbox.GetProperty("Name").GetString();
                if (strPiped == null)
                {
                    PSObject obj = new PSObject(strName);
                    obj.Properties["Name"] = new PSPropertyInfo { Value = strName };
                    obj.Properties["Identity"] = new PSPropertyInfo { Value = strName };
                    ArrayList objDelegates = new ArrayList();
                    foreach (JsonElement objDelegate in List(objMailbox, "GrantSendOnBehalfTo"))
                    {
                        objDelegates.Add(objDelegate.GetString());
                    }
                    obj.Properties["GrantSendOnBehalfTo"] = new PSPropertyInfo { Value = new PSObject(objDelegates) };
                    objResults.Add(obj);
                    continue;
                }
                string strList = IsCommand(strPiped, "Get-MailboxPermission") ? "MailboxPermissions" : "RecipientPermissions";
                foreach (JsonElement objEntry in List(objMailbox, strList))
                {
                    PSObject obj = new PSObject(strName);
                    obj.Properties["Identity"] = new PSPropertyInfo { Value = strName };
                    foreach (JsonProperty objField in objEntry.EnumerateObject())
                    {
                        object objValue = objField.Value.ValueKind == JsonValueKind.String ? objField.Value.GetString() : objField.Value.GetBoolean();
                        obj.Properties[objField.Name] = new PSPropertyInfo { Value = objValue };
                    }
                    objResults.Add(obj);
                }
            }
            return objResults;
        }

        public void Dispose()
        {
        }

        private static bool IsCommand(string strName, string strCommand)
        {
            return string.Equals(strName, strCommand, StringComparison.OrdinalIgnoreCase);
        }

        private static IEnumerable<JsonElement> List(JsonElement objMailbox, string strList)
        {
            JsonElement objList;
            return objMailbox.TryGetProperty(strList, out objList) ? (IEnumerable<JsonElement>)objList.EnumerateArray() : new JsonElement[0];
        }
    }
}
