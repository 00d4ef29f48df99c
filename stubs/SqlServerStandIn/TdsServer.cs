// Stand-in for Microsoft SQL Server, which cannot be had on this machine. It is not part of the
// service: it lets the service's SqlClient calls run against SQLite files through Mono.Data.Sqlite.
// It speaks the part of TDS 7.4 that Mono's SqlClient uses here: PRELOGIN (no encryption), LOGIN7
// for one user, SQL batches, RPC calls of sp_executesql, results and errors. Database X is the
// SQLite file X.db in the folder given on the command line; SQLite does the SQL work.
// Start: mono SqlServerStandIn.exe <port> <folder> <user> <password>
using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Net;
using System.Net.Sockets;
using System.Text;
using System.Text.RegularExpressions;
using System.Threading;
using Mono.Data.Sqlite;

namespace SqlServerStandIn
{
    public class TdsServer
    {
        private const int PacketSize = 4096;
        private static readonly byte[] Collation = { 0x09, 0x04, 0xD0, 0x00, 0x34 };

        private readonly TcpListener _listener;
        private readonly string _folder;
        private readonly string _user;
        private readonly string _password;

        public TdsServer(int xPort, string xFolder, string xUser, string xPassword)
        {
            _listener = new TcpListener(IPAddress.Loopback, xPort);
            _folder = xFolder;
            _user = xUser;
            _password = xPassword;
        }

        public static void Main(string[] args)
        {
            if (args.Length != 4)
            {
                Console.Error.WriteLine("usage: mono SqlServerStandIn.exe <port> <folder> <user> <password>");
                Environment.Exit(2);
            }
            new TdsServer(int.Parse(args[0]), args[1], args[2], args[3]).Start();
            Console.WriteLine("SQL Server stand-in on 127.0.0.1,{0}, databases in {1}", args[0], Path.GetFullPath(args[1]));
            Thread.Sleep(Timeout.Infinite);
        }

        public void Start()
        {
            _listener.Start();
            new Thread(() =>
            {
                while (true)
                {
                    TcpClient client;
                    try
                    {
                        client = _listener.AcceptTcpClient();
                    }
                    catch (Exception)
                    {
                        return; // stopped
                    }
                    new Thread(() => Serve(client)) { IsBackground = true }.Start();
                }
            }) { IsBackground = true }.Start();
        }

        public void Stop()
        {
            _listener.Stop();
        }

        #region Session

        private void Serve(TcpClient xClient)
        {
            SqliteConnection db = null;
            try
            {
                using (xClient)
                using (NetworkStream stream = xClient.GetStream())
                {
                    byte type;
                    byte[] message;
                    while ((message = ReadMessage(stream, out type)) != null)
                    {
                        var reply = new TokenWriter();
                        switch (type)
                        {
                            case 0x12:
                                WritePreLoginResponse(reply);
                                break;
                            case 0x10:
                                db = Login(message, reply);
                                break;
                            case 0x01:
                                int headers = SkipHeaders(message);
                                Execute(db, Encoding.Unicode.GetString(message, headers, message.Length - headers), null, false, reply);
                                break;
                            case 0x03:
                                var parameters = new List<KeyValuePair<string, object>>();
                                ReadRpc(message, parameters);
                                // The procedure name is never checked, so every RPC is run as if
                                // it were sp_executesql. The first parameter is the statement. The
                                // second, the parameter declaration list, is dropped, so declared
                                // types are ignored and each value is bound as it was sent.
                                string statement = (string)parameters[0].Value;
                                parameters.RemoveRange(0, Math.Min(2, parameters.Count));
                                Execute(db, statement, parameters, true, reply);
                                break;
                            // An attention request gets a DONE with only the attention bit and
                            // cancels nothing. Each earlier request on this connection has already
                            // run to its end, whereas SQL Server stops the running batch before it
                            // acknowledges.
                            case 0x06:
                                reply.Done(0xFD, 0x20, 0, 0);
                                break;
                            default:
                                reply.Error(50000, 16, "Request type " + type + " is not supported by the SQL Server stand-in.");
                                reply.Done(0xFD, 0x02, 0, 0);
                                break;
                        }
                        Send(stream, reply.ToArray());
                        if (db == null && type == 0x10)
                            return;
                    }
                }
            }
            catch (IOException)
            {
            }
            finally
            {
                if (db != null)
                    db.Dispose();
            }
        }

        private static byte[] ReadMessage(Stream xStream, out byte xType)
        {
            var message = new MemoryStream();
            var header = new byte[8];
            xType = 0;
            while (true)
            {
                if (!ReadExactly(xStream, header, 8))
                    return null;
                xType = header[0];
                var payload = new byte[((header[2] << 8) | header[3]) - 8];
                if (!ReadExactly(xStream, payload, payload.Length))
                    return null;
                message.Write(payload, 0, payload.Length);
                if ((header[1] & 0x01) != 0)
                    return message.ToArray();
            }
        }

        private static bool ReadExactly(Stream xStream, byte[] xBuffer, int xCount)
        {
            int read = 0;
            while (read < xCount)
            {
                int n = xStream.Read(xBuffer, read, xCount - read);
                if (n <= 0)
                    return false;
                read += n;
            }
            return true;
        }

        private static void Send(Stream xStream, byte[] xTokens)
        {
            int offset = 0;
            byte packetId = 1;
            do
            {
                int length = Math.Min(PacketSize - 8, xTokens.Length - offset);
                bool last = offset + length == xTokens.Length;
                var packet = new byte[length + 8];
                packet[0] = 0x04;
                packet[1] = (byte)(last ? 0x01 : 0x00);
                packet[2] = (byte)((length + 8) >> 8);
                packet[3] = (byte)(length + 8);
                packet[6] = packetId++;
                Buffer.BlockCopy(xTokens, offset, packet, 8, length);
                xStream.Write(packet, 0, packet.Length);
                offset += length;
            } while (offset < xTokens.Length);
        }

        #endregion Session

        #region Login

        private static void WritePreLoginResponse(TokenWriter xReply)
        {
            // VERSION, ENCRYPTION (not supported: no TLS follows), INSTOPT, MARS (off).
            byte[][] options = { new byte[] { 11, 0, 0x0C, 0x38, 0, 0 }, new byte[] { 0x02 }, new byte[] { 0 }, new byte[] { 0 } };
            byte[] tokens = { 0x00, 0x01, 0x02, 0x04 };
            int offset = options.Length * 5 + 1;
            for (int i = 0; i < options.Length; i++)
            {
                xReply.Raw(tokens[i], (byte)(offset >> 8), (byte)offset, 0, (byte)options[i].Length);
                offset += options[i].Length;
            }
            xReply.Raw(0xFF);
            foreach (byte[] option in options)
                xReply.Raw(option);
        }

        private SqliteConnection Login(byte[] xLogin, TokenWriter xReply)
        {
            string user = LoginString(xLogin, 40, false);
            string password = LoginString(xLogin, 44, true);
            // An empty database name is refused further down with error 4060, where SQL Server
            // would open the login's default database instead.
            string database = LoginString(xLogin, 68, false);
            string file = Path.Combine(_folder, database + ".db");
            if (user != _user || password != _password)
            {
                xReply.Error(18456, 14, string.Format("Login failed for user '{0}'.", user));
            }
            else if (database.Length == 0 || database.IndexOfAny(Path.GetInvalidFileNameChars()) >= 0 || !File.Exists(file))
            {
                xReply.Error(4060, 11, string.Format("Cannot open database \"{0}\" requested by the login. The login failed.", database));
            }
            else
            {
                var db = new SqliteConnection("Data Source=" + file);
                db.Open();
                xReply.EnvChange(1, database);
                xReply.EnvChangeCollation();
                xReply.LoginAck();
                // The packet size is always 4096, because the size the client asks for in LOGIN7
                // is never read. SQL Server takes the requested size within its limits.
                xReply.EnvChange(4, PacketSize.ToString(CultureInfo.InvariantCulture));
                xReply.Done(0xFD, 0, 0, 0);
                return db;
            }
            xReply.Done(0xFD, 0x02, 0, 0);
            return null;
        }

        /// <summary>
        /// Reads one offset/length pair of LOGIN7. The password is obfuscated: each byte had its
        /// nibbles swapped and was then XORed with 0xA5.
        /// </summary>
        private static string LoginString(byte[] xLogin, int xField, bool xObfuscated)
        {
            int offset = BitConverter.ToUInt16(xLogin, xField);
            int length = BitConverter.ToUInt16(xLogin, xField + 2) * 2;
            var bytes = new byte[length];
            Buffer.BlockCopy(xLogin, offset, bytes, 0, length);
            if (xObfuscated)
            {
                for (int i = 0; i < bytes.Length; i++)
                {
                    int b = bytes[i] ^ 0xA5;
                    bytes[i] = (byte)(((b << 4) & 0xF0) | (b >> 4));
                }
            }
            return Encoding.Unicode.GetString(bytes);
        }

        #endregion Login

        #region Requests

        private static int SkipHeaders(byte[] xMessage)
        {
            return (int)BitConverter.ToUInt32(xMessage, 0);
        }

        /// <summary>
        /// Reads an RPC request: procedure name or id, then each parameter's name, status, type and
        /// value. Only the types that AddWithValue sends here are known.
        /// </summary>
        private static void ReadRpc(byte[] xMessage, List<KeyValuePair<string, object>> xParameters)
        {
            var reader = new BinaryReader(new MemoryStream(xMessage));
            reader.BaseStream.Position = SkipHeaders(xMessage);
            int nameLength = reader.ReadUInt16();
            if (nameLength == 0xFFFF)
                reader.ReadUInt16();
            else
                reader.ReadBytes(nameLength * 2);
            reader.ReadUInt16();
            while (reader.BaseStream.Position < xMessage.Length)
            {
                string name = Encoding.Unicode.GetString(reader.ReadBytes(reader.ReadByte() * 2));
                reader.ReadByte();
                xParameters.Add(new KeyValuePair<string, object>(name, ReadValue(reader)));
            }
        }

        private static object ReadValue(BinaryReader xReader)
        {
            byte type = xReader.ReadByte();
            if (type == 0xE7)
            {
                int maxLength = xReader.ReadUInt16();
                xReader.ReadBytes(5);
                if (maxLength != 0xFFFF)
                {
                    int length = xReader.ReadUInt16();
                    return length == 0xFFFF ? null : Encoding.Unicode.GetString(xReader.ReadBytes(length));
                }
                if (xReader.ReadUInt64() == ulong.MaxValue)
                    return null;
                var text = new MemoryStream();
                for (int chunk = (int)xReader.ReadUInt32(); chunk > 0; chunk = (int)xReader.ReadUInt32())
                    text.Write(xReader.ReadBytes(chunk), 0, chunk);
                return Encoding.Unicode.GetString(text.ToArray());
            }
            xReader.ReadByte();
            int size = xReader.ReadByte();
            if (size == 0)
                return null;
            // Values reach SQLite as plain .NET values. A bit becomes 1 or 0, a uniqueidentifier
            // an uppercase string and a datetime a yyyy-MM-dd HH:mm:ss.fff text, so comparisons
            // follow SQLite's rules rather than SQL Server's typed ones. Types not listed here
            // throw, and that ends as error 50000.
            switch (type)
            {
                case 0x26:
                    return size == 1 ? xReader.ReadByte() : size == 2 ? xReader.ReadInt16() : size == 4 ? xReader.ReadInt32() : xReader.ReadInt64();
                case 0x68:
                    return xReader.ReadByte() != 0 ? 1 : 0;
                case 0x6D:
                    return size == 4 ? xReader.ReadSingle() : xReader.ReadDouble();
                case 0x24:
                    return new Guid(xReader.ReadBytes(16)).ToString().ToUpperInvariant();
                case 0x6F:
                    DateTime value = size == 4
                        ? new DateTime(1900, 1, 1).AddDays(xReader.ReadUInt16()).AddMinutes(xReader.ReadUInt16())
                        : new DateTime(1900, 1, 1).AddDays(xReader.ReadInt32()).AddMilliseconds(Math.Round(xReader.ReadUInt32() * 10 / 3.0));
                    return value.ToString("yyyy-MM-dd HH:mm:ss.fff", CultureInfo.InvariantCulture);
                default:
                    throw new NotSupportedException(string.Format("Parameter type 0x{0:X2} is not supported by the SQL Server stand-in.", type));
            }
        }

        /// <summary>
        /// Runs one statement on SQLite and writes its result: column metadata and rows when it
        /// returns rows, then DONE (DONEINPROC and DONEPROC for an RPC) with the row count. Every
        /// error goes back as an ERROR token.
        /// </summary>
        private static void Execute(SqliteConnection xDb, string xSql, List<KeyValuePair<string, object>> xParameters, bool xRpc, TokenWriter xReply)
        {
            byte done = xRpc ? (byte)0xFF : (byte)0xFD;
            var result = new TokenWriter();
            try
            {
                using (var command = xDb.CreateCommand())
                {
                    command.CommandText = Translate(xSql);
                    if (xParameters != null)
                    {
                        foreach (var parameter in xParameters)
                            command.Parameters.Add(new SqliteParameter(parameter.Key, parameter.Value ?? DBNull.Value));
                    }
                    using (var reader = command.ExecuteReader())
                    {
                        if (reader.FieldCount > 0)
                        {
                            var rows = new List<object[]>();
                            while (reader.Read())
                            {
                                var row = new object[reader.FieldCount];
                                reader.GetValues(row);
                                rows.Add(row);
                            }
                            result.Rows(reader, rows);
                            result.Done(done, 0x10, 0xC1, rows.Count);
                        }
                        else
                        {
                            result.Done(done, 0x10, 0xC5, reader.RecordsAffected);
                        }
                    }
                }
            }
            catch (Exception ex)
            {
                result = new TokenWriter();
                // Every failure, whether a SQLite error or an unknown parameter type, comes back
                // as number 50000, severity 16, with the exception's message. SQL Server sends the
                // real error number, so code that branches on SqlException.Number only ever sees
                // 50000 here.
                result.Error(50000, 16, ex.Message);
                result.Done(done, 0x02, 0, 0);
            }
            xReply.Raw(result.ToArray());
            if (xRpc)
                xReply.Done(0xFE, 0, 0, 0);
        }

        /// <summary>
        /// Rewrites the two SQL Server forms that SQLite does not know: the schema prefix dbo. and
        /// TOP n, which becomes LIMIT n at the end of that SELECT (also inside a sub-select).
        /// </summary>
        public static string Translate(string xSql)
        {
            string sql = Regex.Replace(xSql, @"\bdbo\.", string.Empty, RegexOptions.IgnoreCase);
            Match top;
            while ((top = Regex.Match(sql, @"\bSELECT\s+TOP\s+(\d+)\s", RegexOptions.IgnoreCase)).Success)
            {
                int end = EndOfSelect(sql, top.Index + top.Length);
                sql = sql.Substring(0, end).TrimEnd() + " LIMIT " + top.Groups[1].Value + sql.Substring(end);
                sql = sql.Substring(0, top.Index) + "SELECT " + sql.Substring(top.Index + top.Length);
            }
            return sql;
        }

        private static int EndOfSelect(string xSql, int xStart)
        {
            int depth = 0;
            for (int i = xStart; i < xSql.Length; i++)
            {
                char c = xSql[i];
                if (c == '\'' || c == '[' || c == '"')
                {
                    i = xSql.IndexOf(c == '[' ? ']' : c, i + 1);
                    if (i < 0)
                        break;
                }
                else if (c == '(')
                    depth++;
                else if (c == ')' && depth-- == 0)
                    return i;
                else if (c == ';' && depth == 0)
                    return i;
            }
            return xSql.Length;
        }

        #endregion Requests

        #region Tokens

        private class TokenWriter
        {
            private readonly MemoryStream _stream = new MemoryStream();
            private readonly BinaryWriter _writer;

            public TokenWriter()
            {
                _writer = new BinaryWriter(_stream);
            }

            public byte[] ToArray()
            {
                _writer.Flush();
                return _stream.ToArray();
            }

            public void Raw(params byte[] xBytes)
            {
                _writer.Write(xBytes);
            }

            public void Done(byte xToken, ushort xStatus, ushort xCommand, long xCount)
            {
                _writer.Write(xToken);
                _writer.Write(xStatus);
                _writer.Write(xCommand);
                _writer.Write(xCount);
            }

            public void Error(int xNumber, byte xClass, string xMessage)
            {
                var body = new TokenWriter();
                body._writer.Write(xNumber);
                body._writer.Write((byte)1);
                body._writer.Write(xClass);
                body.UsVarchar(xMessage);
                body.BVarchar("SqlServerStandIn");
                body.BVarchar(string.Empty);
                body._writer.Write(0);
                Token(0xAA, body.ToArray());
            }

            public void EnvChange(byte xType, string xValue)
            {
                var body = new TokenWriter();
                body._writer.Write(xType);
                body.BVarchar(xValue);
                body.BVarchar(string.Empty);
                Token(0xE3, body.ToArray());
            }

            public void EnvChangeCollation()
            {
                var body = new TokenWriter();
                body.Raw(7, (byte)Collation.Length);
                body.Raw(Collation);
                body.Raw(0);
                Token(0xE3, body.ToArray());
            }

            public void LoginAck()
            {
                var body = new TokenWriter();
                // The TDS version in LOGIN7 is not compared. The acknowledgement always names TDS
                // 7.4 and the fixed server version below, whereas SQL Server answers with the
                // version it agrees on and its own build.
                body.Raw(1, 0x74, 0x00, 0x00, 0x04);
                body.BVarchar("SqlServerStandIn");
                body.Raw(11, 0, 0x0C, 0x38);
                Token(0xAD, body.ToArray());
            }

            /// <summary>
            /// Column types follow the values: bit for booleans (a column declared BIT), bigint
            /// for integers, float for reals and nvarchar for everything else.
            /// </summary>
            public void Rows(SqliteDataReader xReader, List<object[]> xRows)
            {
                int count = xReader.FieldCount;
                var types = new byte[count];
                _writer.Write((byte)0x81);
                _writer.Write((ushort)count);
                for (int i = 0; i < count; i++)
                {
                    types[i] = ColumnType(xRows, i);
                    // Every column is sent with user type 0 and flagged nullable. SQL Server
                    // reports each column's real nullability and declared type rather than types
                    // guessed from the values.
                    _writer.Write(0);
                    _writer.Write((ushort)0x0001);
                    _writer.Write(types[i]);
                    if (types[i] == 0xE7)
                    {
                        _writer.Write((ushort)8000);
                        Raw(Collation);
                    }
                    else
                    {
                        _writer.Write((byte)(types[i] == 0x68 ? 1 : 8));
                    }
                    BVarchar(xReader.GetName(i));
                }
                foreach (object[] row in xRows)
                {
                    _writer.Write((byte)0xD1);
                    for (int i = 0; i < count; i++)
                    {
                        object value = row[i];
                        bool isNull = value == null || value == DBNull.Value;
                        switch (types[i])
                        {
                            case 0x68:
                                Raw(isNull ? new byte[] { 0 } : new byte[] { 1, (byte)((bool)value ? 1 : 0) });
                                break;
                            case 0x26:
                                _writer.Write((byte)(isNull ? 0 : 8));
                                if (!isNull) _writer.Write(Convert.ToInt64(value));
                                break;
                            case 0x6D:
                                _writer.Write((byte)(isNull ? 0 : 8));
                                if (!isNull) _writer.Write(Convert.ToDouble(value));
                                break;
                            default:
                                if (isNull)
                                {
                                    _writer.Write((ushort)0xFFFF);
                                }
                                else
                                {
                                    byte[] text = Encoding.Unicode.GetBytes(Convert.ToString(value, CultureInfo.InvariantCulture));
                                    _writer.Write((ushort)text.Length);
                                    Raw(text);
                                }
                                break;
                        }
                    }
                }
            }

            private static byte ColumnType(List<object[]> xRows, int xColumn)
            {
                byte type = 0;
                foreach (object[] row in xRows)
                {
                    object value = row[xColumn];
                    byte valueType;
                    if (value == null || value == DBNull.Value)
                        continue;
                    if (value is bool)
                        valueType = 0x68;
                    else if (value is long || value is int || value is short || value is byte)
                        valueType = 0x26;
                    else if (value is double || value is float || value is decimal)
                        valueType = 0x6D;
                    else
                        return 0xE7;
                    type = type == 0 || type == valueType ? valueType : (byte)0x6D;
                }
                return type == 0 ? (byte)0xE7 : type;
            }

            private void Token(byte xToken, byte[] xBody)
            {
                _writer.Write(xToken);
                _writer.Write((ushort)xBody.Length);
                _writer.Write(xBody);
            }

            private void BVarchar(string xValue)
            {
                _writer.Write((byte)xValue.Length);
                _writer.Write(Encoding.Unicode.GetBytes(xValue));
            }

            private void UsVarchar(string xValue)
            {
                _writer.Write((ushort)xValue.Length);
                _writer.Write(Encoding.Unicode.GetBytes(xValue));
            }
        }

        #endregion Tokens
    }
}
