// STAND-IN, not SQL Server: no SQL Server can be had on these machines, so this small program
// speaks as much of TDS 7.4 as System.Data.SqlClient needs for what src/ does, on 127.0.0.1.
// It checks one SQL login, runs none of the SQL it gets and keeps no data: each batch is appended
// as one line to the log file and answered as done (`use [name]` also changes the database it
// reports back); each stored-procedure call is logged with its parameters' values and answered
// with one int row, a number kept for each distinct value of the call's first parameter.
// No encryption. Start: dotnet run --project stubs/SqlServer -- PORT USER PASSWORD LOGFILE
using System;
using System.Collections.Generic;
using System.IO;
using System.Net;
using System.Net.Sockets;
using System.Text;
using System.Text.RegularExpressions;
using System.Threading;
using System.Threading.Tasks;

namespace SqlServerStandIn
{
    /// <summary>
    /// The console program: starts the server and keeps it running until it is stopped
    /// </summary>
    public static class Program
    {
        public static int Main(string[] args)
        {
            if (args.Length != 4)
            {
                Console.Error.WriteLine("usage: SqlServer PORT USER PASSWORD LOGFILE");
                return 2;
            }
            TdsServer objServer = new TdsServer(int.Parse(args[0]), args[1], args[2], args[3]);
            objServer.Start();
            Console.WriteLine("SQL Server stand-in listening on 127.0.0.1," + objServer.Port);
            Thread.Sleep(Timeout.Infinite);
            return 0;
        }
    }

    /// <summary>
    /// The server part: listens on 127.0.0.1 and serves each connection on its own task
    /// </summary>
    public class TdsServer
    {
        #region declaration
        private const byte PACKET_REPLY = 0x04;
        private const int PACKET_SIZE = 4096;

        private string m_strUser;
        private string m_strPassword;
        private string m_strLogFile;
        private TcpListener m_objListener;
        private Dictionary<string, int> m_objNumbers = new Dictionary<string, int>();
        private object lockThis = new object();
        #endregion declaration

        /// <summary>
        /// A server for one SQL login
        /// </summary>
        /// <param name="iPort">port on 127.0.0.1; 0 takes a free one</param>
        /// <param name="strUser">login name</param>
        /// <param name="strPassword">login password</param>
        /// <param name="strLogFile">file that every batch and call is appended to</param>
        public TdsServer(int iPort, string strUser, string strPassword, string strLogFile)
        {
            m_strUser = strUser;
            m_strPassword = strPassword;
            m_strLogFile = strLogFile;
            m_objListener = new TcpListener(IPAddress.Loopback, iPort);
        }

        public int Port
        {
            get { return ((IPEndPoint)m_objListener.LocalEndpoint).Port; }
        }

        public void Start()
        {
            m_objListener.Start();
            Task.Run(AcceptConnections);
        }

        public void Stop()
        {
            m_objListener.Stop();
        }

        private async Task AcceptConnections()
        {
            while (true)
            {
                TcpClient objClient;
                try
                {
                    objClient = await m_objListener.AcceptTcpClientAsync();
                }
                catch (Exception)
                {
                    return;
                }
                _ = Task.Run(() => Serve(objClient));
            }
        }

        #region session
        /// <summary>
        /// Pre-login, login, then batches and calls until the client goes
        /// </summary>
        private void Serve(TcpClient objClient)
        {
            using (objClient)
            {
                NetworkStream objStream = objClient.GetStream();
                string strLoginDatabase = null;
                string strDatabase = null;
                try
                {
                    while (true)
                    {
                        byte bType;
                        bool bReset;
                        byte[] objMessage = ReadMessage(objStream, out bType, out bReset);
                        if (objMessage == null)
                        {
                            return;
                        }
                        if (bReset)
                        {
                            strDatabase = strLoginDatabase;
                        }
                        if (bType == 0x12)
                        {
                            Send(objStream, PreLoginReply());
                        }
                        else if (bType == 0x10)
                        {
                            string strUser = ReadLoginField(objMessage, 40, false);
                            string strPassword = ReadLoginField(objMessage, 44, true);
                            if (!string.Equals(strUser, m_strUser, StringComparison.OrdinalIgnoreCase) || strPassword != m_strPassword)
                            {
                                Send(objStream, Tokens(w => { Error(w, 18456, 1, 14, "Login failed for user '" + strUser + "'."); Done(w, 0xFD, 0x0002, 0, 0); }));
                                return;
                            }
                            strLoginDatabase = ReadLoginField(objMessage, 68, false);
                            if (strLoginDatabase == "")
                            {
                                strLoginDatabase = "master";
                            }
                            strDatabase = strLoginDatabase;
                            Send(objStream, Tokens(w => { LoginReply(w, strDatabase); Done(w, 0xFD, 0, 0, 0); }));
                        }
                        else if (strLoginDatabase != null && bType == 0x01)
                        {
                            string strOldDatabase = strDatabase;
                            strDatabase = RunBatch(objMessage, strDatabase);
                            Send(objStream, Tokens(w =>
                            {
                                if (strDatabase != strOldDatabase)
                                {
                                    EnvChange(w, 1, Text(strDatabase), Text(strOldDatabase));
                                }
                                Done(w, 0xFD, 0, 0, 0);
                            }));
                        }
                        else if (strLoginDatabase != null && bType == 0x03)
                        {
                            int iNumber = RunProcedure(objMessage);
                            Send(objStream, Tokens(w => NumberRow(w, iNumber)));
                        }
                        else
                        {
                            return;
                        }
                    }
                }
                catch (Exception)
                {
                    // A connection that breaks or sends what the stand-in cannot read is dropped.
                }
            }
        }

        /// <summary>
        /// Logs a SQL batch as one line; `use [name]` changes the session's database
        /// </summary>
        /// <returns>the session's database after the batch</returns>
        private string RunBatch(byte[] objMessage, string strDatabase)
        {
            int iHeaders = BitConverter.ToInt32(objMessage, 0);
            string strSql = Encoding.Unicode.GetString(objMessage, iHeaders, objMessage.Length - iHeaders);
            WriteLog(strSql);
            Match objUse = Regex.Match(strSql, @"^\s*use\s+\[(.+)\]\s*;?\s*$", RegexOptions.IgnoreCase | RegexOptions.Singleline);
            return objUse.Success ? objUse.Groups[1].Value.Replace("]]", "]") : strDatabase;
        }

        /// <summary>
        /// Logs a stored-procedure call with its parameters' values
        /// </summary>
        /// <returns>the number kept for the value of the first parameter</returns>
        private int RunProcedure(byte[] objMessage)
        {
            BinaryReader objReader = new BinaryReader(new MemoryStream(objMessage), Encoding.Unicode);
            objReader.ReadBytes(objReader.ReadInt32() - 4);
            ushort iNameLength = objReader.ReadUInt16();
            string strProcedure = iNameLength == 0xFFFF ? "#" + objReader.ReadUInt16() : Unicode(objReader, iNameLength);
            objReader.ReadUInt16();
            List<string> objParameters = new List<string>();
            string strFirst = "";
            while (objReader.BaseStream.Position < objReader.BaseStream.Length)
            {
                string strName = Unicode(objReader, objReader.ReadByte());
                string strValue = ReadParameterValue(objReader);
                if (objParameters.Count == 0)
                {
                    strFirst = strValue ?? "";
                }
                objParameters.Add(strName + " = " + (strValue == null ? "NULL" : "N'" + strValue.Replace("'", "''") + "'"));
            }
            WriteLog("EXEC " + strProcedure + " " + string.Join(", ", objParameters));
            lock (lockThis)
            {
                int iNumber;
                if (!m_objNumbers.TryGetValue(strFirst, out iNumber))
                {
                    iNumber = m_objNumbers.Count + 1;
                    m_objNumbers.Add(strFirst, iNumber);
                }
                return iNumber;
            }
        }

        /// <summary>
        /// Reads a parameter's status, type and value; SqlClient sends strings as nvarchar
        /// </summary>
        private static string ReadParameterValue(BinaryReader objReader)
        {
            objReader.ReadByte();
            byte bType = objReader.ReadByte();
            if (bType != 0xE7)
            {
                throw new NotSupportedException("The stand-in reads only nvarchar parameters, not type 0x" + bType.ToString("X2") + ".");
            }
            ushort iMaxLength = objReader.ReadUInt16();
            objReader.ReadBytes(5);
            if (iMaxLength != 0xFFFF)
            {
                ushort iLength = objReader.ReadUInt16();
                return iLength == 0xFFFF ? null : Encoding.Unicode.GetString(objReader.ReadBytes(iLength));
            }
            // nvarchar(max) comes in chunks, each with its length, until a chunk of length 0.
            if (objReader.ReadUInt64() == ulong.MaxValue)
            {
                return null;
            }
            MemoryStream objValue = new MemoryStream();
            for (int iChunk = objReader.ReadInt32(); iChunk != 0; iChunk = objReader.ReadInt32())
            {
                objValue.Write(objReader.ReadBytes(iChunk));
            }
            return Encoding.Unicode.GetString(objValue.ToArray());
        }

        /// <summary>
        /// A text field of the login message, from its offset and length at iOffset; the password
        /// is undone from the protocol's obfuscation (each byte XOR 0xA5, then its halves swapped)
        /// </summary>
        private static string ReadLoginField(byte[] objLogin, int iOffset, bool bPassword)
        {
            int iStart = BitConverter.ToUInt16(objLogin, iOffset);
            byte[] objBytes = new byte[BitConverter.ToUInt16(objLogin, iOffset + 2) * 2];
            Array.Copy(objLogin, iStart, objBytes, 0, objBytes.Length);
            for (int i = 0; bPassword && i < objBytes.Length; i++)
            {
                int b = objBytes[i] ^ 0xA5;
                objBytes[i] = (byte)(((b & 0x0F) << 4) | (b >> 4));
            }
            return Encoding.Unicode.GetString(objBytes);
        }

        private void WriteLog(string strLine)
        {
            lock (lockThis)
            {
                File.AppendAllText(m_strLogFile, strLine.Replace("\r", " ").Replace("\n", " ") + Environment.NewLine);
            }
        }
        #endregion session

        #region replies
        /// <summary>
        /// Version 16.0, no encryption, the default instance, no MARS
        /// </summary>
        private static byte[] PreLoginReply()
        {
            byte[] objData = { 16, 0, 0, 0, 0, 0, 2, 0, 0 };
            byte[][] objOptions = { new byte[] { 0, 6 }, new byte[] { 1, 1 }, new byte[] { 2, 1 }, new byte[] { 4, 1 } };
            MemoryStream objReply = new MemoryStream();
            int iOffset = objOptions.Length * 5 + 1;
            foreach (byte[] objOption in objOptions)
            {
                objReply.Write(new byte[] { objOption[0], (byte)(iOffset >> 8), (byte)iOffset, 0, objOption[1] });
                iOffset += objOption[1];
            }
            objReply.WriteByte(0xFF);
            objReply.Write(objData);
            return objReply.ToArray();
        }

        /// <summary>
        /// The database, collation and packet size of the session, then the login's acknowledgement
        /// </summary>
        private static void LoginReply(BinaryWriter w, string strDatabase)
        {
            EnvChange(w, 1, Text(strDatabase), Text(""));
            // SQL_Latin1_General_CP1_CI_AS, which SqlClient takes for string parameters.
            EnvChange(w, 7, new byte[] { 5, 0x09, 0x04, 0xD0, 0x00, 0x34 }, new byte[] { 0 });
            EnvChange(w, 4, Text(PACKET_SIZE.ToString()), Text(PACKET_SIZE.ToString()));
            byte[] objName = Text("SQL Server stand-in");
            w.Write((byte)0xAD);
            w.Write((ushort)(1 + 4 + objName.Length + 4));
            w.Write(new byte[] { 1, 0x74, 0x00, 0x00, 0x04 });
            w.Write(objName);
            w.Write(new byte[] { 16, 0, 0, 1 });
        }

        /// <summary>
        /// One row of one unnamed int column
        /// </summary>
        private static void NumberRow(BinaryWriter w, int iNumber)
        {
            // A nullable column, so that SqlClient reads the value with its length before it.
            w.Write(new byte[] { 0x81, 1, 0, 0, 0, 0, 0, 1, 0, 0x26, 4, 0 });
            w.Write(new byte[] { 0xD1, 4 });
            w.Write(iNumber);
            Done(w, 0xFF, 0x0011, 0xC1, 1);
            Done(w, 0xFE, 0, 0xE0, 0);
        }

        private static void Error(BinaryWriter w, int iNumber, byte bState, byte bClass, string strMessage)
        {
            byte[] objServer = Text("SQL Server stand-in");
            w.Write((byte)0xAA);
            w.Write((ushort)(4 + 1 + 1 + 2 + strMessage.Length * 2 + objServer.Length + 1 + 4));
            w.Write(iNumber);
            w.Write(bState);
            w.Write(bClass);
            w.Write((ushort)strMessage.Length);
            w.Write(Encoding.Unicode.GetBytes(strMessage));
            w.Write(objServer);
            w.Write((byte)0);
            w.Write(0);
        }

        private static void Done(BinaryWriter w, byte bToken, ushort iStatus, ushort iCommand, long lRows)
        {
            w.Write(bToken);
            w.Write(iStatus);
            w.Write(iCommand);
            w.Write(lRows);
        }

        private static void EnvChange(BinaryWriter w, byte bType, byte[] objNew, byte[] objOld)
        {
            w.Write((byte)0xE3);
            w.Write((ushort)(1 + objNew.Length + objOld.Length));
            w.Write(bType);
            w.Write(objNew);
            w.Write(objOld);
        }

        /// <summary>
        /// Text with its length in characters in one byte before it
        /// </summary>
        private static byte[] Text(string strText)
        {
            byte[] objText = Encoding.Unicode.GetBytes(strText);
            byte[] obj = new byte[objText.Length + 1];
            obj[0] = (byte)strText.Length;
            objText.CopyTo(obj, 1);
            return obj;
        }

        private static string Unicode(BinaryReader objReader, int iLength)
        {
            return Encoding.Unicode.GetString(objReader.ReadBytes(iLength * 2));
        }

        private static byte[] Tokens(Action<BinaryWriter> objWrite)
        {
            MemoryStream objTokens = new MemoryStream();
            objWrite(new BinaryWriter(objTokens, Encoding.Unicode));
            return objTokens.ToArray();
        }
        #endregion replies

        #region packets
        /// <summary>
        /// Reads the packets of one message up to its last one
        /// </summary>
        /// <returns>the message, or null when the client has gone</returns>
        private static byte[] ReadMessage(Stream objStream, out byte bType, out bool bReset)
        {
            MemoryStream objMessage = new MemoryStream();
            byte[] objHeader = new byte[8];
            bType = 0;
            bReset = false;
            for (bool bFirst = true; ; bFirst = false)
            {
                if (!ReadFully(objStream, objHeader))
                {
                    return null;
                }
                if (bFirst)
                {
                    bType = objHeader[0];
                    // Either reset-connection flag: a pooled connection taken up again.
                    bReset = (objHeader[1] & 0x18) != 0;
                }
                byte[] objData = new byte[((objHeader[2] << 8) | objHeader[3]) - 8];
                if (!ReadFully(objStream, objData))
                {
                    return null;
                }
                objMessage.Write(objData);
                if ((objHeader[1] & 0x01) != 0)
                {
                    return objMessage.ToArray();
                }
            }
        }

        private static bool ReadFully(Stream objStream, byte[] objBuffer)
        {
            for (int iRead = 0, n; iRead < objBuffer.Length; iRead += n)
            {
                n = objStream.Read(objBuffer, iRead, objBuffer.Length - iRead);
                if (n == 0)
                {
                    return false;
                }
            }
            return true;
        }

        /// <summary>
        /// Sends a reply in packets of at most PACKET_SIZE bytes
        /// </summary>
        private static void Send(Stream objStream, byte[] objReply)
        {
            int iOffset = 0;
            for (byte bPacket = 1; ; bPacket++)
            {
                int iLength = Math.Min(PACKET_SIZE - 8, objReply.Length - iOffset);
                bool bLast = iOffset + iLength == objReply.Length;
                byte[] objPacket = new byte[iLength + 8];
                objPacket[0] = PACKET_REPLY;
                objPacket[1] = (byte)(bLast ? 1 : 0);
                objPacket[2] = (byte)((iLength + 8) >> 8);
                objPacket[3] = (byte)(iLength + 8);
                objPacket[5] = 51;
                objPacket[6] = bPacket;
                Array.Copy(objReply, iOffset, objPacket, 8, iLength);
                objStream.Write(objPacket, 0, objPacket.Length);
                iOffset += iLength;
                if (bLast)
                {
                    return;
                }
            }
        }
        #endregion packets
    }
}
