using System;

namespace ObveLix.Example
{
    /// <summary>
    /// Does the calling auditing program's part: validates the Exchange Online admin, then runs one scan
    /// </summary>
    public static class Program
    {
        public static int Main(string[] args)
        {
            if (args.Length != 9)
            {
                Console.Error.WriteLine("usage: Example DOMAIN ADMIN_USER ADMIN_PASSWORD SQL_SERVER DATABASE SQL_USER SQL_PASSWORD SQLITE_FILE SCAN_NAME");
                return 2;
            }
            string strError = "";
            bool bValid = ExchOnlineConn.Validation(args[0], args[1], args[2], ref strError);
            Console.WriteLine("Validation: " + bValid + " (" + strError + ")");
            if (!bValid)
            {
                return 1;
            }

            // The calling program stores both passwords encoded, and scans with SQL authentication.
            strError = "";
            ExchPerm.UserConn(args[8], args[0], args[1], Common.EncryptString(args[2]), args[3], args[4], args[5], Common.EncryptString(args[6]),
                true, ref strError, 30, 15, args[7]);
            if (strError != "")
            {
                Console.WriteLine("Scan failed: " + strError);
                return 1;
            }
            Console.WriteLine("Scan done; keep the local file " + args[7] + ": " + ExchPerm.m_bPreserveLocaldb);
            return 0;
        }
    }
}
