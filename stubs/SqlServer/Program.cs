// Stand-in for SQL Server: a TDS 7.4 listener that speaks the part of the protocol SqlClient uses and hands
// every statement on to PostgreSQL, one PostgreSQL connection per TDS connection, logged in with the
// LOGIN7 user, password and database. Usage: SqlServer [listen port, 1433] [PostgreSQL host] [PostgreSQL port].
using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Net;
using System.Net.Sockets;
using System.Numerics;
using System.Text;
using System.Text.RegularExpressions;
using System.Threading;
using Npgsql;
using NpgsqlTypes;

namespace SqlServer
{
    class Program
    {
        static void Main(string[] args)
        {
            int port = args.Length > 0 ? int.Parse(args[0]) : 1433;
            string pgHost = args.Length > 1 ? args[1] : "localhost";
            int pgPort = args.Length > 2 ? int.Parse(args[2]) : 5432;

            TcpListener listener = new TcpListener(IPAddress.Loopback, port);
            listener.Start();
            Console.WriteLine("listening on 127.0.0.1:{0}, PostgreSQL at {1}:{2}", port, pgHost, pgPort);

            while (true)
            {
                TcpClient client = listener.AcceptTcpClient();
                new Thread(() => new TdsSession(client, pgHost, pgPort).Run()) { IsBackground = true }.Start();
            }
        }
    }

    class TdsSession
    {
        const byte TokenDone = 0xFD, TokenDoneProc = 0xFE, TokenDoneInProc = 0xFF;
        const ushort DoneMore = 0x01, DoneError = 0x02, DoneCount = 0x10;
        static readonly DateTime SqlEpoch = new DateTime(1900, 1, 1);
        static readonly byte[] Collation = { 0x09, 0x04, 0xD0, 0x00, 0x34 };

        readonly TcpClient client;
        readonly NetworkStream stream;
        readonly string pgHost;
        readonly int pgPort;
        int packetSize = 4096;
        NpgsqlConnection pg;
        long transactionId;

        public TdsSession(TcpClient client, string pgHost, int pgPort)
        {
            this.client = client;
            this.stream = client.GetStream();
            this.pgHost = pgHost;
            this.pgPort = pgPort;
        }

        #region Run() 请求循环
        /// <summary>
        /// Reads one request message after another and answers it, until the client goes away.
        /// </summary>
        public void Run()
        {
            try
            {
                byte type;
                byte[] message;

                while ((message = ReadMessage(out type)) != null)
                {
                    BinaryWriter reply = new BinaryWriter(new MemoryStream());

                    switch (type)
                    {
                        case 0x12: PreLogin(reply); break;
                        case 0x10: Login(message, reply); break;
                        case 0x01: Batch(message, reply); break;
                        case 0x03: Rpc(message, reply); break;
                        case 0x0E: TransactionRequest(message, reply); break;
                        // Requests are handled one at a time, so an attention is read only after
                        // the previous reply has gone out and it cancels nothing. SQL Server stops
                        // the running request before sending this acknowledgment.
                        case 0x06: Done(reply, TokenDone, 0x20, 0, 0); break;
                        // Bulk load and any other request type end the connection through the
                        // catch below, whereas SQL Server handles them.
                        default: throw new InvalidDataException("TDS packet type " + type + " is not supported");
                    }

                    Send(((MemoryStream)reply.BaseStream).ToArray());
                }
            }
            catch (Exception ex)
            {
                Console.WriteLine("connection closed: {0}", ex.Message);
            }
            finally
            {
                if (pg != null) pg.Dispose();
                client.Close();
            }
        }
        #endregion

        #region ReadMessage() Send() 报文读写
        /// <summary>
        /// Reads packets until the end-of-message bit; null when the client closed the connection.
        /// </summary>
        byte[] ReadMessage(out byte type)
        {
            MemoryStream message = new MemoryStream();
            byte[] header = new byte[8];
            type = 0;

            do
            {
                if (!ReadExactly(header)) return null;

                byte[] body = new byte[((header[2] << 8) | header[3]) - 8];

                if (!ReadExactly(body)) return null;

                type = header[0];
                message.Write(body, 0, body.Length);
            }
            while ((header[1] & 0x01) == 0);

            return message.ToArray();
        }

        bool ReadExactly(byte[] buffer)
        {
            for (int read = 0, n; read < buffer.Length; read += n)
            {
                n = stream.Read(buffer, read, buffer.Length - read);

                if (n == 0) return false;
            }

            return true;
        }

        /// <summary>
        /// Sends a tabular result, split into packets of the size that LOGIN7 asked for.
        /// </summary>
        void Send(byte[] data)
        {
            int chunk = packetSize - 8;
            byte packetId = 1;

            for (int offset = 0; offset == 0 || offset < data.Length; offset += chunk)
            {
                int length = Math.Min(chunk, data.Length - offset);
                bool last = offset + length >= data.Length;
                byte[] packet = new byte[length + 8];

                packet[0] = 0x04;
                packet[1] = (byte)(last ? 0x01 : 0x00);
                packet[2] = (byte)((length + 8) >> 8);
                packet[3] = (byte)(length + 8);
                packet[6] = packetId++;
                Array.Copy(data, offset, packet, 8, length);
                stream.Write(packet, 0, packet.Length);
            }
        }
        #endregion

        #region PreLogin() Login() 登录
        /// <summary>
        /// Answers PRELOGIN with version, ENCRYPTION = NOT_SUP (no TLS follows), no instance and no MARS.
        /// </summary>
        void PreLogin(BinaryWriter reply)
        {
            byte[][] options = { new byte[] { 16, 0, 0, 0, 0, 0 }, new byte[] { 0x02 }, new byte[] { 0 }, new byte[] { 0 } };
            int offset = options.Length * 5 + 1;

            for (int i = 0; i < options.Length; i++)
            {
                byte optionToken = (byte)(i == 3 ? 4 : i);

                reply.Write(new byte[] { optionToken, (byte)(offset >> 8), (byte)offset, 0, (byte)options[i].Length });
                offset += options[i].Length;
            }

            reply.Write((byte)0xFF);

            foreach (byte[] option in options) reply.Write(option);
        }

        /// <summary>
        /// Opens the PostgreSQL connection with LOGIN7's user, password and database, then answers with the
        /// collation, LOGINACK for TDS 7.4 and DONE; a refused login becomes an error.
        /// </summary>
        void Login(byte[] message, BinaryWriter reply)
        {
            // Any requested size from 512 up is kept, with no upper limit and no packet-size
            // ENVCHANGE in the reply. SQL Server caps the size and reports the one it chose.
            packetSize = Math.Max(512, BitConverter.ToInt32(message, 8));

            byte[] password = LoginField(message, 44);

            // The password is sent with each byte's nibbles swapped and XORed with 0xA5.
            for (int i = 0; i < password.Length; i++)
            {
                int b = password[i] ^ 0xA5;
                password[i] = (byte)((b << 4) | (b >> 4));
            }

            NpgsqlConnectionStringBuilder builder = new NpgsqlConnectionStringBuilder();
            builder.Host = pgHost;
            builder.Port = pgPort;
            builder.Username = Encoding.Unicode.GetString(LoginField(message, 40));
            builder.Password = Encoding.Unicode.GetString(password);
            builder.Database = Encoding.Unicode.GetString(LoginField(message, 68));

            try
            {
                pg = new NpgsqlConnection(builder.ConnectionString);
                pg.Open();
            }
            catch (Exception ex)
            {
                pg = null;
                // Every refused login gives 18456 at class 16 with PostgreSQL's own message,
                // whereas SQL Server reports 18456 at class 14 with a generic login-failed text.
                Error(reply, 18456, ex.Message);
                Done(reply, TokenDone, DoneError, 0, 0);
                return;
            }

            // Only the collation is announced here, while SQL Server's login reply also carries
            // database, language and packet-size ENVCHANGE tokens.
            EnvChange(reply, 7, Collation, new byte[0]);

            byte[] program = Encoding.Unicode.GetBytes("SqlServer stand-in");
            reply.Write((byte)0xAD);
            reply.Write((ushort)(10 + program.Length));
            reply.Write(new byte[] { 1, 0x74, 0x00, 0x00, 0x04, (byte)(program.Length / 2) });
            reply.Write(program);
            reply.Write(new byte[] { 16, 0, 0, 0 });

            Done(reply, TokenDone, 0, 0, 0);
        }

        static byte[] LoginField(byte[] message, int position)
        {
            int offset = BitConverter.ToUInt16(message, position);
            int chars = BitConverter.ToUInt16(message, position + 2);
            byte[] field = new byte[chars * 2];

            Array.Copy(message, offset, field, 0, field.Length);

            return field;
        }
        #endregion

        #region Batch() Rpc() TransactionRequest() 请求
        /// <summary>
        /// A SQL batch: ALL_HEADERS, then the UTF-16 text.
        /// </summary>
        void Batch(byte[] message, BinaryWriter reply)
        {
            int pos = AllHeadersLength(message);

            Execute(Encoding.Unicode.GetString(message, pos, message.Length - pos), new List<NpgsqlParameter>(), false, reply);
        }

        /// <summary>
        /// sp_executesql (proc id 10) runs its statement with the named values; any other name calls the
        /// PostgreSQL function of that name with the values in order.
        /// </summary>
        void Rpc(byte[] message, BinaryWriter reply)
        {
            int pos = AllHeadersLength(message);
            int nameLength = BitConverter.ToUInt16(message, pos);
            string procedure = null;

            pos += 2;

            if (nameLength != 0xFFFF)
            {
                procedure = Encoding.Unicode.GetString(message, pos, nameLength * 2);
                pos += nameLength * 2;
            }

            pos += 2 + (nameLength == 0xFFFF ? 2 : 0);

            List<NpgsqlParameter> parameters = new List<NpgsqlParameter>();

            while (pos < message.Length && message[pos] != 0xFF && message[pos] != 0x80)
            {
                string name = Encoding.Unicode.GetString(message, pos + 1, message[pos] * 2).TrimStart('@');
                pos += 1 + message[pos] * 2;

                object value = ReadValue(message, ref pos);
                NpgsqlParameter parameter = new NpgsqlParameter(name, value ?? DBNull.Value);

                // Strings and nulls go untyped, so PostgreSQL converts them where they are used, as SQL Server does.
                if (value == null || value is string) parameter.NpgsqlDbType = NpgsqlDbType.Unknown;

                parameters.Add(parameter);
            }

            string sql;

            // A numbered procedure id is skipped unread, so every id runs as sp_executesql. SQL
            // Server gives other ids, such as sp_prepare or sp_execute, their own meaning.
            if (procedure == null || procedure.Equals("sp_executesql", StringComparison.OrdinalIgnoreCase))
            {
                sql = (string)parameters[0].Value;
                parameters.RemoveRange(0, Math.Min(2, parameters.Count));
            }
            else
            {
                List<string> names = parameters.ConvertAll(p => "@" + p.ParameterName);
                sql = string.Format("SELECT * FROM {0}({1})", procedure, string.Join(", ", names));
            }

            Execute(sql, parameters, true, reply);
        }

        /// <summary>
        /// Begin (5), commit (7) and rollback (8) run on PostgreSQL and answer with their ENVCHANGE.
        /// </summary>
        void TransactionRequest(byte[] message, BinaryWriter reply)
        {
            // The isolation level and transaction name after the request type are ignored, so
            // BEGIN uses the session's default level, while SQL Server applies the requested one.
            int request = BitConverter.ToUInt16(message, AllHeadersLength(message));
            byte[] descriptor = BitConverter.GetBytes(transactionId);

            try
            {
                if (request == 5)
                {
                    Run("BEGIN");
                    descriptor = BitConverter.GetBytes(++transactionId);
                    EnvChange(reply, 8, descriptor, new byte[0]);
                }
                else if (request == 7 || request == 8)
                {
                    Run(request == 7 ? "COMMIT" : "ROLLBACK");
                    EnvChange(reply, (byte)(request == 7 ? 9 : 10), new byte[0], descriptor);
                }
                else
                {
                    throw new NotSupportedException("transaction request " + request + " is not supported");
                }

                Done(reply, TokenDone, 0, 0, 0);
            }
            catch (Exception ex)
            {
                Error(reply, 50000, ex.Message);
                Done(reply, TokenDone, DoneError, 0, 0);
            }
        }

        void Run(string sql)
        {
            using (NpgsqlCommand command = new NpgsqlCommand(sql, pg))
            {
                command.ExecuteNonQuery();
            }
        }

        static int AllHeadersLength(byte[] message)
        {
            return BitConverter.ToInt32(message, 0);
        }

        /// <summary>
        /// Reads one RPC value: NVARCHAR, INTN, DATETIMN, DECIMALN or NUMERICN; null for a NULL value.
        /// </summary>
        static object ReadValue(byte[] message, ref int pos)
        {
            byte type = message[pos + 1];
            // The parameter status byte is skipped, so output parameters are never sent back as
            // RETURNVALUE tokens, unlike SQL Server.
            pos += 2;

            if (type == 0xE7)
            {
                int maxLength = BitConverter.ToUInt16(message, pos);
                pos += 7;

                if (maxLength == 0xFFFF)
                {
                    ulong total = BitConverter.ToUInt64(message, pos);
                    MemoryStream text = new MemoryStream();
                    pos += 8;

                    if (total == ulong.MaxValue) return null;

                    for (int chunk; (chunk = BitConverter.ToInt32(message, pos)) > 0; pos += chunk)
                    {
                        pos += 4;
                        text.Write(message, pos, chunk);
                    }

                    pos += 4;
                    return Encoding.Unicode.GetString(text.ToArray());
                }

                int length = BitConverter.ToUInt16(message, pos);
                pos += 2;

                if (length == 0xFFFF) return null;

                pos += length;
                return Encoding.Unicode.GetString(message, pos - length, length);
            }

            int scale = 0;

            if (type == 0x6A || type == 0x6C)
            {
                scale = message[pos + 2];
                pos += 3;
            }
            else if (type == 0x26 || type == 0x6F)
            {
                pos += 1;
            }
            else
            {
                // Other parameter types, such as bit, float, uniqueidentifier or varbinary, end
                // the connection here through Run's catch, whereas SQL Server accepts them.
                throw new NotSupportedException(string.Format("TDS value type 0x{0:X2} is not supported", type));
            }

            int size = message[pos];
            int start = pos + 1;
            pos += 1 + size;

            if (size == 0) return null;

            if (type == 0x26)
            {
                return size == 8 ? BitConverter.ToInt64(message, start) : size == 4 ? BitConverter.ToInt32(message, start) : size == 2 ? (object)BitConverter.ToInt16(message, start) : message[start];
            }

            if (type == 0x6F)
            {
                return SqlEpoch.AddDays(BitConverter.ToInt32(message, start)).AddTicks(BitConverter.ToUInt32(message, start + 4) * TimeSpan.TicksPerSecond / 300);
            }

            byte[] magnitude = new byte[size];
            Array.Copy(message, start + 1, magnitude, 0, size - 1);

            decimal number = (decimal)new BigInteger(magnitude) / (decimal)BigInteger.Pow(10, scale);

            return message[start] == 1 ? number : -number;
        }
        #endregion

        #region Execute() 执行语句
        /// <summary>
        /// Runs the statement on PostgreSQL and writes each result set, then the affected rows; a failure
        /// becomes an ERROR token (class 16) and a DONE with the error bit.
        /// </summary>
        void Execute(string sql, List<NpgsqlParameter> parameters, bool rpc, BinaryWriter reply)
        {
            byte final = rpc ? TokenDoneProc : TokenDone;

            try
            {
                using (NpgsqlCommand command = new NpgsqlCommand(Translate(sql), pg))
                {
                    command.Parameters.AddRange(parameters.ToArray());

                    using (NpgsqlDataReader reader = command.ExecuteReader())
                    {
                        do
                        {
                            if (reader.FieldCount > 0)
                            {
                                int rows = WriteResult(reader, reply);
                                Done(reply, rpc ? TokenDoneInProc : TokenDone, DoneMore | DoneCount, 0xC1, rows);
                            }
                        }
                        while (reader.NextResult());

                        int affected = reader.RecordsAffected;
                        Done(reply, final, (ushort)(affected >= 0 ? DoneCount : 0), 0xC3, Math.Max(affected, 0));
                    }
                }
            }
            catch (Exception ex)
            {
                // Every statement error is number 50000 at class 16, whereas SQL Server sends each
                // error's own number and class.
                Error(reply, 50000, ex is PostgresException ? ((PostgresException)ex).MessageText : ex.Message);
                Done(reply, final, DoneError, 0, 0);
            }
        }

        /// <summary>
        /// T-SQL's [name] quoting becomes "name"; quoted strings are left as they are.
        /// </summary>
        static string Translate(string sql)
        {
            // Only bracket quoting changes. Other T-SQL, such as TOP, reaches PostgreSQL as
            // written and fails there, though SQL Server accepts it.
            return Regex.Replace(sql, @"'(?:[^']|'')*'|\[([^\]]*)\]", m => m.Groups[1].Success ? "\"" + m.Groups[1].Value + "\"" : m.Value);
        }

        /// <summary>
        /// Writes COLMETADATA and one ROW a row: integers as INTN, numeric as DECIMALN(38, the largest scale
        /// in the column), timestamps as DATETIMN and everything else as NVARCHAR.
        /// </summary>
        static int WriteResult(NpgsqlDataReader reader, BinaryWriter reply)
        {
            int columns = reader.FieldCount;
            List<object[]> rows = new List<object[]>();
            byte[] scales = new byte[columns];
            bool[] longText = new bool[columns];

            while (reader.Read())
            {
                object[] row = new object[columns];
                reader.GetValues(row);
                rows.Add(row);

                for (int i = 0; i < columns; i++)
                {
                    if (row[i] is decimal) scales[i] = Math.Max(scales[i], (byte)((decimal.GetBits((decimal)row[i])[3] >> 16) & 0xFF));
                    if (row[i] is string && ((string)row[i]).Length > 4000) longText[i] = true;
                }
            }

            reply.Write((byte)0x81);
            reply.Write((ushort)columns);

            Type[] types = new Type[columns];

            for (int i = 0; i < columns; i++)
            {
                types[i] = reader.GetFieldType(i);

                reply.Write(0u);
                reply.Write((ushort)0x0001);

                byte tdsType = TdsType(types[i]);

                if (tdsType == 0x26) reply.Write(new byte[] { 0x26, IntSize(types[i]) });
                else if (tdsType == 0x6A) reply.Write(new byte[] { 0x6A, 17, 38, scales[i] });
                else if (tdsType == 0x6F) reply.Write(new byte[] { 0x6F, 8 });
                else
                {
                    reply.Write((byte)0xE7);
                    reply.Write((ushort)(longText[i] ? 0xFFFF : 8000));
                    reply.Write(Collation);
                }

                reply.Write((byte)reader.GetName(i).Length);
                reply.Write(Encoding.Unicode.GetBytes(reader.GetName(i)));
            }

            foreach (object[] row in rows)
            {
                reply.Write((byte)0xD1);

                for (int i = 0; i < columns; i++)
                {
                    WriteValue(reply, types[i], row[i], scales[i], longText[i]);
                }
            }

            return rows.Count;
        }

        /// <summary>
        /// The TDS type a column of this .NET type is sent as: INTN, DECIMALN, DATETIMN, else NVARCHAR.
        /// </summary>
        static byte TdsType(Type type)
        {
            if (type == typeof(short) || type == typeof(int) || type == typeof(long)) return 0x26;
            if (type == typeof(decimal)) return 0x6A;
            if (type == typeof(DateTime)) return 0x6F;

            return 0xE7;
        }

        static byte IntSize(Type type)
        {
            return (byte)(type == typeof(short) ? 2 : type == typeof(int) ? 4 : 8);
        }

        static void WriteValue(BinaryWriter reply, Type type, object value, byte scale, bool longText)
        {
            bool isNull = value == null || value is DBNull;
            byte tdsType = TdsType(type);

            if (tdsType == 0x26)
            {
                reply.Write(isNull ? (byte)0 : IntSize(type));

                if (!isNull) reply.Write(BitConverter.GetBytes(Convert.ToInt64(value)), 0, IntSize(type));
            }
            else if (tdsType == 0x6A)
            {
                if (isNull)
                {
                    reply.Write((byte)0);
                    return;
                }

                decimal number = (decimal)value;
                int[] bits = decimal.GetBits(number);
                int valueScale = (bits[3] >> 16) & 0xFF;
                BigInteger mantissa = (new BigInteger((uint)bits[2]) << 64 | new BigInteger((uint)bits[1]) << 32 | (uint)bits[0]) * BigInteger.Pow(10, scale - valueScale);
                byte[] magnitude = new byte[16];
                byte[] raw = mantissa.ToByteArray();

                Array.Copy(raw, magnitude, Math.Min(raw.Length, 16));
                reply.Write((byte)17);
                reply.Write((byte)(number < 0 ? 0 : 1));
                reply.Write(magnitude);
            }
            else if (tdsType == 0x6F)
            {
                reply.Write(isNull ? (byte)0 : (byte)8);

                if (!isNull)
                {
                    DateTime time = (DateTime)value;
                    long ticks = (long)Math.Round(time.TimeOfDay.Ticks * 300.0 / TimeSpan.TicksPerSecond);

                    reply.Write((int)(time.Date - SqlEpoch).TotalDays + (int)(ticks / (300L * 86400)));
                    reply.Write((uint)(ticks % (300L * 86400)));
                }
            }
            else
            {
                byte[] text = isNull ? null : Encoding.Unicode.GetBytes(Convert.ToString(value, CultureInfo.InvariantCulture));

                if (!longText)
                {
                    reply.Write(isNull ? (ushort)0xFFFF : (ushort)text.Length);
                }
                else if (isNull)
                {
                    reply.Write(ulong.MaxValue);
                }
                else
                {
                    reply.Write((ulong)text.Length);
                    reply.Write(text.Length);
                }

                if (!isNull) reply.Write(text);
                if (longText && !isNull && text.Length > 0) reply.Write(0);
            }
        }
        #endregion

        #region Done() Error() EnvChange() 令牌
        static void Done(BinaryWriter reply, byte token, ushort status, ushort command, long rows)
        {
            reply.Write(token);
            reply.Write(status);
            reply.Write(command);
            reply.Write(rows);
        }

        static void Error(BinaryWriter reply, int number, string message)
        {
            byte[] text = Encoding.Unicode.GetBytes(message);
            byte[] server = Encoding.Unicode.GetBytes("SqlServer");

            reply.Write((byte)0xAA);
            reply.Write((ushort)(4 + 1 + 1 + 2 + text.Length + 1 + server.Length + 1 + 4));
            reply.Write(number);
            reply.Write((byte)1);
            reply.Write((byte)16);
            reply.Write((ushort)message.Length);
            reply.Write(text);
            reply.Write((byte)(server.Length / 2));
            reply.Write(server);
            reply.Write((byte)0);
            reply.Write(1);
        }

        static void EnvChange(BinaryWriter reply, byte type, byte[] newValue, byte[] oldValue)
        {
            reply.Write((byte)0xE3);
            reply.Write((ushort)(3 + newValue.Length + oldValue.Length));
            reply.Write(type);
            reply.Write((byte)newValue.Length);
            reply.Write(newValue);
            reply.Write((byte)oldValue.Length);
            reply.Write(oldValue);
        }
        #endregion
    }
}
