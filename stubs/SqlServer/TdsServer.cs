// Stand-in for SQL Server: a TCP listener speaking the TDS subset that System.Data.SqlClient uses
// (prelogin without encryption, login, SQL batch, RPC) and running each statement on the PostgreSQL
// database named by the login, with the login's user and password.
namespace SqlServerStandIn
{
    using System;
    using System.Collections.Generic;
    using System.Globalization;
    using System.IO;
    using System.Net;
    using System.Net.Sockets;
    using System.Text;
    using System.Text.RegularExpressions;
    using System.Threading;
    using Npgsql;

    /// <summary>
    /// SQL Server stand-in, that hands SQL to PostgreSQL
    /// </summary>
    public class TdsServer : IDisposable
    {
        /// <summary>
        /// Largest packet, header included
        /// </summary>
        private const int packetSize = 4096;
        /// <summary>
        /// Collation of the strings: 09 04 D0 00 34
        /// </summary>
        private static readonly byte[] collation = { 0x09, 0x04, 0xD0, 0x00, 0x34 };

        /// <summary>
        /// Listener of the clients
        /// </summary>
        private TcpListener listener;
        /// <summary>
        /// Host of the PostgreSQL server
        /// </summary>
        private string postgresHost;

        /// <summary>
        /// Creates the stand-in
        /// </summary>
        /// <param name="port">Port on 127.0.0.1, 0 for any free one</param>
        /// <param name="postgresHost">Host of the PostgreSQL server</param>
        public TdsServer(int port, string postgresHost)
        {
            this.listener = new TcpListener(IPAddress.Loopback, port);
            this.postgresHost = postgresHost;
        }

        /// <summary>
        /// Gets the port, that the stand-in listens on
        /// </summary>
        public int Port
        {
            get { return ((IPEndPoint)this.listener.LocalEndpoint).Port; }
        }

        /// <summary>
        /// Starts accepting the clients
        /// </summary>
        public void Start()
        {
            this.listener.Start();
            Thread acceptThread = new Thread(delegate()
            {
                try
                {
                    while (true)
                    {
                        TcpClient client = this.listener.AcceptTcpClient();
                        Thread clientThread = new Thread(delegate() { Serve(client); });
                        clientThread.IsBackground = true;
                        clientThread.Start();
                    }
                }
                catch (Exception)
                {
                    // listener stopped
                }
            });
            acceptThread.IsBackground = true;
            acceptThread.Start();
        }

        /// <summary>
        /// Stops accepting the clients
        /// </summary>
        public void Dispose()
        {
            this.listener.Stop();
        }

        #region session
        /// <summary>
        /// Serves one client until it closes the connection
        /// </summary>
        /// <param name="client">Client</param>
        private void Serve(TcpClient client)
        {
            NpgsqlConnection database = null;
            try
            {
                using (NetworkStream stream = client.GetStream())
                {
                    byte type;
                    byte[] message;
                    while ((message = ReadMessage(stream, out type)) != null)
                    {
                        MemoryStream answer = new MemoryStream();
                        switch (type)
                        {
                            case 0x12:
                                // prelogin: VERSION and ENCRYPTION = 2 (not supported)
                                answer.Write(new byte[] { 0x00, 0x00, 0x0B, 0x00, 0x06, 0x01, 0x00, 0x11, 0x00, 0x01, 0xFF,
                                    0x0F, 0x00, 0x07, 0xD0, 0x00, 0x00, 0x02 });
                                break;
                            case 0x10:
                                database = Login(message, answer);
                                break;
                            case 0x01:
                            case 0x03:
                                Execute(database, type, message, answer);
                                break;
                            // Every other message type gets only this DONE, so a request from
                            // SqlClient to begin, commit or roll back a transaction changes
                            // nothing on PostgreSQL in this stub, whereas SQL Server acts on it.
                            default:
                                // attention: acknowledged
                                WriteDone(answer, 0x20, 0, 0);
                                break;
                        }
                        Send(stream, answer.ToArray());
                    }
                }
            }
            catch (IOException)
            {
                // client gone
            }
            finally
            {
                if (database != null)
                {
                    database.Dispose();
                }
                client.Dispose();
            }
        }

        /// <summary>
        /// Reads one message, joining its packets
        /// </summary>
        /// <param name="stream">Stream of the client</param>
        /// <param name="type">Type of the message</param>
        /// <returns>Message without headers, null at the end of the stream</returns>
        private static byte[] ReadMessage(Stream stream, out byte type)
        {
            MemoryStream message = new MemoryStream();
            byte[] header = new byte[8];
            type = 0;
            do
            {
                if (!ReadExactly(stream, header, 8))
                {
                    return null;
                }
                type = header[0];
                byte[] data = new byte[(header[2] << 8 | header[3]) - 8];
                if (!ReadExactly(stream, data, data.Length))
                {
                    return null;
                }
                message.Write(data, 0, data.Length);
            }
            while ((header[1] & 0x01) == 0);
            return message.ToArray();
        }

        /// <summary>
        /// Reads the count of bytes
        /// </summary>
        /// <returns>false at the end of the stream</returns>
        private static bool ReadExactly(Stream stream, byte[] buffer, int count)
        {
            int offset = 0;
            while (offset < count)
            {
                int read = stream.Read(buffer, offset, count - offset);
                if (read <= 0)
                {
                    return false;
                }
                offset += read;
            }
            return true;
        }

        /// <summary>
        /// Sends the answer as tabular result packets
        /// </summary>
        private static void Send(Stream stream, byte[] answer)
        {
            int offset = 0;
            byte packetId = 1;
            do
            {
                int length = Math.Min(packetSize - 8, answer.Length - offset);
                bool last = offset + length >= answer.Length;
                byte[] header = { 0x04, (byte)(last ? 0x01 : 0x00), (byte)((length + 8) >> 8), (byte)(length + 8), 0, 0, packetId++, 0 };
                stream.Write(header, 0, 8);
                stream.Write(answer, offset, length);
                offset += length;
            }
            while (offset < answer.Length);
            stream.Flush();
        }

        /// <summary>
        /// Opens the PostgreSQL database of the login and answers it
        /// </summary>
        /// <param name="login">LOGIN7 message</param>
        /// <param name="answer">Answer</param>
        /// <returns>Opened database or null</returns>
        private NpgsqlConnection Login(byte[] login, MemoryStream answer)
        {
            byte[] password = new byte[BitConverter.ToUInt16(login, 46) * 2];
            Array.Copy(login, BitConverter.ToUInt16(login, 44), password, 0, password.Length);
            for (int i = 0; i < password.Length; i++)
            {
                int value = password[i] ^ 0xA5;
                password[i] = (byte)((value << 4 | value >> 4) & 0xFF);
            }
            NpgsqlConnectionStringBuilder builder = new NpgsqlConnectionStringBuilder();
            builder.Host = this.postgresHost;
            builder.Username = LoginString(login, 40);
            builder.Password = Encoding.Unicode.GetString(password);
            builder.Database = LoginString(login, 68);
            NpgsqlConnection database = new NpgsqlConnection(builder.ConnectionString);
            try
            {
                database.Open();
            }
            catch (Exception ex)
            {
                database.Dispose();
                // A failed login reports PostgreSQL's message text rather than SQL Server's, and
                // the session stays open with a null database, so each later non-empty request
                // fails in Execute; SQL Server closes the connection after a failed login.
                WriteError(answer, 18456, ex.Message);
                return null;
            }
            // ENVCHANGE collation, LOGINACK, DONE
            answer.Write(new byte[] { 0xE3, 0x08, 0x00, 0x07, 0x05, 0x09, 0x04, 0xD0, 0x00, 0x34, 0x00 });
            byte[] program = Encoding.Unicode.GetBytes("SQL Server stand-in");
            BinaryWriter writer = new BinaryWriter(answer);
            writer.Write((byte)0xAD);
            writer.Write((ushort)(10 + program.Length));
            writer.Write(new byte[] { 0x01, 0x74, 0x00, 0x00, 0x04, (byte)(program.Length / 2) });
            writer.Write(program);
            writer.Write(new byte[] { 0x0F, 0x00, 0x07, 0xD0 });
            WriteDone(answer, 0, 0, 0);
            return database;
        }

        /// <summary>
        /// Reads a string of the LOGIN7 variable part
        /// </summary>
        /// <param name="login">LOGIN7 message</param>
        /// <param name="position">Position of its offset and length</param>
        private static string LoginString(byte[] login, int position)
        {
            return Encoding.Unicode.GetString(login, BitConverter.ToUInt16(login, position), BitConverter.ToUInt16(login, position + 2) * 2);
        }
        #endregion session

        #region requests
        /// <summary>
        /// Runs the SQL batch or RPC on PostgreSQL and writes its results or its error
        /// </summary>
        /// <param name="database">Opened database</param>
        /// <param name="type">0x01 SQL batch, 0x03 RPC</param>
        /// <param name="request">Request without ALL_HEADERS</param>
        /// <param name="answer">Answer</param>
        private static void Execute(NpgsqlConnection database, byte type, byte[] request, MemoryStream answer)
        {
            try
            {
                int position = BitConverter.ToInt32(request, 0);
                string sql;
                List<NpgsqlParameter> parameters = new List<NpgsqlParameter>();
                if (type == 0x01)
                {
                    sql = TranslateSql(Encoding.Unicode.GetString(request, position, request.Length - position));
                }
                else
                {
                    int nameLength = BitConverter.ToUInt16(request, position);
                    string procedure = null;
                    position += 2;
                    if (nameLength == 0xFFFF)
                    {
                        position += 2;
                    }
                    else
                    {
                        procedure = Encoding.Unicode.GetString(request, position, nameLength * 2);
                        position += nameLength * 2;
                    }
                    position += 2;
                    List<string> arguments = new List<string>();
                    while (position < request.Length)
                    {
                        string name = Encoding.Unicode.GetString(request, position + 1, request[position] * 2).TrimStart('@');
                        position += 2 + request[position] * 2;
                        object value = ReadValue(request, ref position);
                        parameters.Add(new NpgsqlParameter(name, value));
                        arguments.Add(String.Format("{0} => @{0}", name));
                    }
                    if (procedure == null)
                    {
                        // sp_executesql: statement, declarations, then the parameters
                        sql = TranslateSql((string)parameters[0].Value);
                        parameters.RemoveRange(0, 2);
                    }
                    else
                    {
                        // A procedure call becomes a query of a PostgreSQL function with named
                        // arguments; its rows come back as a result set, but no return status and
                        // no output parameter values are sent, both of which SQL Server returns
                        // for an RPC.
                        sql = String.Format("SELECT * FROM {0}({1})", procedure, String.Join(", ", arguments.ToArray()));
                    }
                }
                if (sql.Trim().Trim(';').Trim().Length > 0)
                {
                    WriteResults(database, sql, parameters, answer);
                }
                else
                {
                    WriteDone(answer, 0, 0, 0);
                }
            }
            catch (Exception ex)
            {
                answer.SetLength(0);
                // Every failure while parsing or running a request is sent with this one number
                // and the exception's text, and result sets already written for the request are
                // discarded; SQL Server sends its own error numbers and keeps the results streamed
                // before the error.
                WriteError(answer, 50000, ex.Message);
            }
        }

        /// <summary>
        /// Translates T-SQL to PostgreSQL
        /// </summary>
        /// <param name="sql">T-SQL</param>
        /// <returns>PostgreSQL</returns>
        private static string TranslateSql(string sql)
        {
            sql = Regex.Replace(sql, @"\(\s*nolock\s*\)", string.Empty, RegexOptions.IgnoreCase);
            // SET NOCOUNT is dropped, so the DONE tokens written later still carry their row
            // counts, while SQL Server leaves the counts out under NOCOUNT ON.
            sql = Regex.Replace(sql, @"\bSET\s+(ANSI_WARNINGS|NOCOUNT)\s+(ON|OFF)\b", string.Empty, RegexOptions.IgnoreCase);
            // Only these three rewrites are made; any other T-SQL reaches PostgreSQL unchanged, so
            // syntax that SQL Server accepts but PostgreSQL rejects comes back as an error here.
            return Regex.Replace(sql, @"\bSET\s+TRANSACTION\s+ISOLATION\s+LEVEL\s+(READ\s+UNCOMMITTED|READ\s+COMMITTED|REPEATABLE\s+READ|SNAPSHOT|SERIALIZABLE)\b",
                delegate(Match match)
                {
                    string level = Regex.Replace(match.Groups[1].Value.ToUpperInvariant(), @"\s+", " ");
                    return String.Format("SET SESSION CHARACTERISTICS AS TRANSACTION ISOLATION LEVEL {0};", level == "SNAPSHOT" ? "REPEATABLE READ" : level);
                }, RegexOptions.IgnoreCase);
        }

        /// <summary>
        /// Reads the TYPE_INFO and the value of an RPC parameter
        /// </summary>
        private static object ReadValue(byte[] request, ref int position)
        {
            byte type = request[position++];
            object result = DBNull.Value;
            int length;
            switch (type)
            {
                case 0xE7:
                    int maxLength = BitConverter.ToUInt16(request, position);
                    position += 7;
                    if (maxLength == 0xFFFF)
                    {
                        // PLP: total length, chunks, 0 terminator
                        bool isNull = BitConverter.ToUInt64(request, position) == UInt64.MaxValue;
                        position += 8;
                        MemoryStream text = new MemoryStream();
                        while (!isNull && (length = BitConverter.ToInt32(request, position)) > 0)
                        {
                            text.Write(request, position + 4, length);
                            position += 4 + length;
                        }
                        position += isNull ? 0 : 4;
                        if (!isNull)
                        {
                            result = Encoding.Unicode.GetString(text.ToArray());
                        }
                    }
                    else
                    {
                        length = BitConverter.ToUInt16(request, position);
                        position += 2;
                        if (length != 0xFFFF)
                        {
                            result = Encoding.Unicode.GetString(request, position, length);
                            position += length;
                        }
                    }
                    break;
                case 0x23:
                    position += 9;
                    length = BitConverter.ToInt32(request, position);
                    position += 4;
                    if (length >= 0)
                    {
                        result = Encoding.Latin1.GetString(request, position, length);
                        position += length;
                    }
                    break;
                case 0x26:
                case 0x24:
                    length = request[position + 1];
                    position += 2;
                    if (length == 16)
                    {
                        result = new Guid(new ReadOnlySpan<byte>(request, position, 16));
                    }
                    else if (length == 1)
                    {
                        result = (short)request[position];
                    }
                    else if (length == 2)
                    {
                        result = BitConverter.ToInt16(request, position);
                    }
                    else if (length == 4)
                    {
                        result = BitConverter.ToInt32(request, position);
                    }
                    else if (length == 8)
                    {
                        result = BitConverter.ToInt64(request, position);
                    }
                    position += length;
                    break;
                default:
                    // Only the parameter types handled above are read; SQL Server also accepts
                    // others, such as dates, decimals and binary, which here end the whole request
                    // with this error.
                    throw new NotSupportedException(String.Format("Parameter type 0x{0:X2} is not supported by the stand-in", type));
            }
            return result;
        }
        #endregion requests

        #region answers
        /// <summary>
        /// Runs the SQL and writes each result set and the row count
        /// </summary>
        private static void WriteResults(NpgsqlConnection database, string sql, List<NpgsqlParameter> parameters, MemoryStream answer)
        {
            BinaryWriter writer = new BinaryWriter(answer);
            using (NpgsqlCommand command = new NpgsqlCommand(sql, database))
            {
                command.Parameters.AddRange(parameters.ToArray());
                using (NpgsqlDataReader reader = command.ExecuteReader())
                {
                    do
                    {
                        // a void function gives no result set
                        if (reader.FieldCount == 0 || (reader.FieldCount == 1 && reader.GetDataTypeName(0) == "void"))
                        {
                            continue;
                        }
                        Type[] types = new Type[reader.FieldCount];
                        writer.Write((byte)0x81);
                        writer.Write((ushort)types.Length);
                        for (int i = 0; i < types.Length; i++)
                        {
                            types[i] = reader.GetFieldType(i);
                            writer.Write(0);
                            writer.Write((ushort)0x0009);
                            writer.Write(TypeInfo(types[i]));
                            writer.Write((byte)reader.GetName(i).Length);
                            writer.Write(Encoding.Unicode.GetBytes(reader.GetName(i)));
                        }
                        long rows = 0;
                        while (reader.Read())
                        {
                            writer.Write((byte)0xD1);
                            for (int i = 0; i < types.Length; i++)
                            {
                                WriteValue(writer, types[i], reader.GetValue(i));
                            }
                            rows++;
                        }
                        WriteDone(answer, 0x11, 0xC1, rows);
                    }
                    while (reader.NextResult());
                    int affected = reader.RecordsAffected;
                    WriteDone(answer, affected >= 0 ? 0x10 : 0, 0xC3, Math.Max(affected, 0));
                }
            }
        }

        /// <summary>
        /// Gets the TYPE_INFO of the column type: int, smallint, bigint, uniqueidentifier, else nvarchar(max)
        /// </summary>
        private static byte[] TypeInfo(Type type)
        {
            if (type == typeof(int))
            {
                return new byte[] { 0x26, 4 };
            }
            if (type == typeof(short))
            {
                return new byte[] { 0x26, 2 };
            }
            if (type == typeof(long))
            {
                return new byte[] { 0x26, 8 };
            }
            if (type == typeof(Guid))
            {
                return new byte[] { 0x24, 16 };
            }
            // Columns of any other .NET type, such as dates, decimals or booleans, are sent as
            // Unicode text made by Convert.ToString with the invariant culture, while SQL Server
            // sends each column in its own type.
            return new byte[] { 0xE7, 0xFF, 0xFF, collation[0], collation[1], collation[2], collation[3], collation[4] };
        }

        /// <summary>
        /// Writes the value of a row, as its TYPE_INFO says
        /// </summary>
        private static void WriteValue(BinaryWriter writer, Type type, object value)
        {
            bool isNull = value == null || value == DBNull.Value;
            if (TypeInfo(type)[0] == 0xE7)
            {
                if (isNull)
                {
                    writer.Write(UInt64.MaxValue);
                    return;
                }
                byte[] text = Encoding.Unicode.GetBytes(Convert.ToString(value, CultureInfo.InvariantCulture));
                writer.Write((ulong)text.Length);
                if (text.Length > 0)
                {
                    writer.Write(text.Length);
                    writer.Write(text);
                }
                writer.Write(0);
            }
            else if (isNull)
            {
                writer.Write((byte)0);
            }
            else
            {
                byte[] data = value is Guid ? ((Guid)value).ToByteArray() : value is short ? BitConverter.GetBytes((short)value) : value is int ? BitConverter.GetBytes((int)value) : BitConverter.GetBytes((long)value);
                writer.Write((byte)data.Length);
                writer.Write(data);
            }
        }

        /// <summary>
        /// Writes the DONE token
        /// </summary>
        private static void WriteDone(MemoryStream answer, int status, int command, long rows)
        {
            BinaryWriter writer = new BinaryWriter(answer);
            writer.Write((byte)0xFD);
            writer.Write((ushort)status);
            writer.Write((ushort)command);
            writer.Write(rows);
        }

        /// <summary>
        /// Writes the ERROR token and the final DONE with the error status
        /// </summary>
        private static void WriteError(MemoryStream answer, int number, string message)
        {
            byte[] text = Encoding.Unicode.GetBytes(message);
            byte[] server = Encoding.Unicode.GetBytes("stand-in");
            BinaryWriter writer = new BinaryWriter(answer);
            writer.Write((byte)0xAA);
            writer.Write((ushort)(4 + 1 + 1 + 2 + text.Length + 1 + server.Length + 1 + 4));
            writer.Write(number);
            writer.Write((byte)1);
            writer.Write((byte)16);
            writer.Write((ushort)message.Length);
            writer.Write(text);
            writer.Write((byte)(server.Length / 2));
            writer.Write(server);
            writer.Write((byte)0);
            writer.Write(0);
            WriteDone(answer, 0x02, 0, 0);
        }
        #endregion answers
    }
}
