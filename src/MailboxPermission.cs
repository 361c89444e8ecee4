/*
 * Turns a comma-separated access-rights string into a combined PermCount bit set, with one bit for
 * each recognised right name.
 */
using System;

namespace ObveLix
{
    // constants for permissions
    [Flags]
    public enum PermCount
    {
        /// <summary>
        /// Each value is a distinct power of two, so rights combine with | and can be tested bit by
        /// bit; FullAccess plus SendAs is 33.
        /// </summary>
        FullAccess = 1,
        ReadPermission = 2,
        changeOwner = 4,
        DeleteItem = 8,
        ChangePermission = 16,
        SendAs = 32,
        sendbehalf = 64
    }
    // class for permission
    public class MailboxPermission
    {
        /// <summary>
        /// Tokens are trimmed and matched case-sensitively; unknown names are ignored and an empty
        /// string gives 0. "FullAccess, SendAs" yields 1 | 32 = 33. A null argument throws on
        /// Split.
        /// </summary>
        public MailboxPermission(string AccessRights)
        {
            // this is the string value of the permissions
            string[] strPermissions = AccessRights.Split(',');
            foreach (string strPermission in strPermissions)
            {
                // add each of the permissions we find in the string
                switch (strPermission.Trim())
                {
                    case "FullAccess":
                        PermissionResult |= PermCount.FullAccess;
                        break;
                    case "ReadPermission":
                        PermissionResult |= PermCount.ReadPermission;
                        break;
                    case "ChangeOwner":
                        PermissionResult |= PermCount.changeOwner;
                        break;
                    case "DeleteItem":
                        PermissionResult |= PermCount.DeleteItem;
                        break;
                    case "ChangePermission":
                        PermissionResult |= PermCount.ChangePermission;
                        break;
                    case "SendAs":
                        PermissionResult |= PermCount.SendAs;
                        break;
                    case "SendBehalf":
                        PermissionResult |= PermCount.sendbehalf;
                        break;
                }
            }
        }
        /// <summary>
        /// Starts at 0, meaning no rights, before the constructor ORs in each match.
        /// </summary>
        public PermCount PermissionResult { get; set; }
    }
}
