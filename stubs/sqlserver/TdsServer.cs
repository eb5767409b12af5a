// Stand-in for SQL Server, for machines that lack it. It speaks as much TDS 7.4 as SqlClient needs
// (PRELOGIN without encryption, LOGIN7 for any user, SQL batches, ATTENTION) and runs the SQL on a
// SQLite database file through Mono.Data.Sqlite. T-SQL SET statements are accepted and do nothing;
// everything else is SQLite's own dialect. No TLS, RPC, transactions or named instances.
//
// Usage: SqlServerStub <sqlite database file> [port]   (listens on 127.0.0.1, port 1433 by default)
using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Net;
using System.Net.Sockets;
using System.Text;
using System.Text.RegularExpressions;
using System.Threading;
using Mono.Data.Sqlite;

namespace SqlServerStub
{
    public static class TdsServer
    {
        // Packet types.
        private const byte SqlBatch = 0x01;
        private const byte TabularResult = 0x04;
        private const byte Attention = 0x06;
        private const byte Login7 = 0x10;
        private const byte PreLogin = 0x12;

        // DONE status bits.
        private const ushort DoneMore = 0x01;
        private const ushort DoneError = 0x02;
        private const ushort DoneCount = 0x10;
        private const ushort DoneAttention = 0x20;

        // TYPE_INFO of the four kinds of column that SQLite values become.
        private const byte BigInt = 0x26;       // INTNTYPE, length 8
        private const byte Float = 0x6D;        // FLTNTYPE, length 8
        private const byte NVarCharMax = 0xE7;  // NVARCHARTYPE, sent as PLP
        private const byte VarBinaryMax = 0xA5; // BIGVARBINARYTYPE, sent as PLP

        private const string ServerName = "SqlServerStub";

        private static readonly Regex SessionSetting = new Regex(@"^SET\s", RegexOptions.IgnoreCase);
        private static readonly Regex ChangesRows = new Regex(@"^(INSERT|UPDATE|DELETE|REPLACE)\s", RegexOptions.IgnoreCase);

        public static int Main(string[] args)
        {
            if (args.Length < 1)
            {
                Console.Error.WriteLine("Usage: SqlServerStub <sqlite database file> [port]");
                return 1;
            }
            string databaseFile = args[0];
            int port = args.Length > 1 ? int.Parse(args[1]) : 1433;

            TcpListener listener = new TcpListener(IPAddress.Loopback, port);
            listener.Start();
            Console.WriteLine("SQL Server stand-in on 127.0.0.1:" + port + ", database " + databaseFile);
            while (true)
            {
                TcpClient client = listener.AcceptTcpClient();
                Thread session = new Thread(() => Serve(client, databaseFile));
                session.IsBackground = true;
                session.Start();
            }
        }

        private static void Serve(TcpClient client, string databaseFile)
        {
            using (client)
            using (NetworkStream stream = client.GetStream())
            using (SqliteConnection database = new SqliteConnection("Data Source=" + databaseFile))
            {
                database.Open();
                int packetSize = 4096;
                try
                {
                    while (true)
                    {
                        byte type;
                        byte[] request = ReadMessage(stream, out type);
                        if (request == null)
                        {
                            return;
                        }
                        MemoryStream reply = new MemoryStream();
                        BinaryWriter writer = new BinaryWriter(reply);
                        if (type == PreLogin)
                        {
                            WritePreLoginResponse(writer);
                        }
                        else if (type == Login7)
                        {
                            packetSize = BitConverter.ToInt32(request, 8);
                            WriteLoginResponse(writer, request, packetSize);
                        }
                        else if (type == SqlBatch)
                        {
                            // ALL_HEADERS comes first; its first DWORD is its own length.
                            int headersLength = BitConverter.ToInt32(request, 0);
                            RunBatch(database, Encoding.Unicode.GetString(request, headersLength, request.Length - headersLength), writer);
                        }
                        else if (type == Attention)
                        {
                            WriteDone(writer, DoneAttention, 0, 0);
                        }
                        else
                        {
                            WriteError(writer, "The SQL Server stand-in does not take TDS packets of type " + type + ".");
                            WriteDone(writer, DoneError, 0, 0);
                        }
                        SendMessage(stream, reply.ToArray(), packetSize);
                    }
                }
                catch (IOException)
                {
                    // The client went away.
                }
            }
        }

        /// <summary>
        /// Reads packets until the one marked end of message and joins their payloads; null at the
        /// end of the stream.
        /// </summary>
        private static byte[] ReadMessage(Stream stream, out byte type)
        {
            MemoryStream message = new MemoryStream();
            byte[] header = new byte[8];
            type = 0;
            do
            {
                if (!ReadExactly(stream, header))
                {
                    return null;
                }
                type = header[0];
                byte[] payload = new byte[((header[2] << 8) | header[3]) - 8];
                if (!ReadExactly(stream, payload))
                {
                    return null;
                }
                message.Write(payload, 0, payload.Length);
            }
            while ((header[1] & 0x01) == 0);
            return message.ToArray();
        }

        private static bool ReadExactly(Stream stream, byte[] buffer)
        {
            int read = 0;
            while (read < buffer.Length)
            {
                int count = stream.Read(buffer, read, buffer.Length - read);
                if (count == 0)
                {
                    return false;
                }
                read += count;
            }
            return true;
        }

        /// <summary>
        /// Cuts a reply into tabular result packets of the negotiated size, header included.
        /// </summary>
        private static void SendMessage(Stream stream, byte[] data, int packetSize)
        {
            int offset = 0;
            byte packetId = 1;
            do
            {
                int length = Math.Min(packetSize - 8, data.Length - offset);
                byte[] packet = new byte[length + 8];
                packet[0] = TabularResult;
                packet[1] = (byte)(offset + length == data.Length ? 0x01 : 0x00);
                packet[2] = (byte)((length + 8) >> 8);
                packet[3] = (byte)(length + 8);
                packet[6] = packetId++;
                Buffer.BlockCopy(data, offset, packet, 8, length);
                stream.Write(packet, 0, packet.Length);
                offset += length;
            }
            while (offset < data.Length);
        }

        private static void WritePreLoginResponse(BinaryWriter writer)
        {
            // Option tokens (token, offset and length, big-endian), 0xFF, then the data they point at:
            // VERSION 15.0.2000.0, ENCRYPTION not supported, INSTOPT matched, MARS off.
            writer.Write(new byte[]
            {
                0x00, 0, 21, 0, 6,
                0x01, 0, 27, 0, 1,
                0x02, 0, 28, 0, 1,
                0x04, 0, 29, 0, 1,
                0xFF,
                15, 0, 0x07, 0xD0, 0, 0,
                0x02,
                0x00,
                0x00
            });
        }

        private static void WriteLoginResponse(BinaryWriter writer, byte[] login, int packetSize)
        {
            // The database that LOGIN7 names, by offset and length in characters, or master.
            int databaseOffset = BitConverter.ToUInt16(login, 68);
            int databaseLength = BitConverter.ToUInt16(login, 70);
            string database = databaseLength > 0 ? Encoding.Unicode.GetString(login, databaseOffset, databaseLength * 2) : "master";
            WriteEnvChange(writer, 1, database, "master");

            writer.Write((byte)0xAD); // LOGINACK
            writer.Write((ushort)(1 + 4 + 1 + ServerName.Length * 2 + 4));
            writer.Write((byte)1);
            writer.Write(new byte[] { 0x74, 0x00, 0x00, 0x04 }); // TDS 7.4
            WriteBVarChar(writer, ServerName);
            writer.Write(new byte[] { 15, 0, 0x07, 0xD0 });

            WriteEnvChange(writer, 4, packetSize.ToString(CultureInfo.InvariantCulture), "4096");
            WriteDone(writer, 0, 0, 0);
        }

        private static void WriteEnvChange(BinaryWriter writer, byte type, string newValue, string oldValue)
        {
            writer.Write((byte)0xE3);
            writer.Write((ushort)(3 + (newValue.Length + oldValue.Length) * 2));
            writer.Write(type);
            WriteBVarChar(writer, newValue);
            WriteBVarChar(writer, oldValue);
        }

        private static void WriteBVarChar(BinaryWriter writer, string text)
        {
            writer.Write((byte)text.Length);
            writer.Write(Encoding.Unicode.GetBytes(text));
        }

        private static void WriteDone(BinaryWriter writer, ushort status, ushort command, long rowCount)
        {
            writer.Write((byte)0xFD);
            writer.Write(status);
            writer.Write(command);
            writer.Write(rowCount);
        }

        /// <summary>
        /// A severity 16 error, which SqlClient raises as a SqlException with this message.
        /// </summary>
        private static void WriteError(BinaryWriter writer, string message)
        {
            writer.Write((byte)0xAA);
            writer.Write((ushort)(4 + 1 + 1 + 2 + message.Length * 2 + 1 + ServerName.Length * 2 + 1 + 4));
            writer.Write(50000);
            writer.Write((byte)1);
            writer.Write((byte)16);
            writer.Write((ushort)message.Length);
            writer.Write(Encoding.Unicode.GetBytes(message));
            WriteBVarChar(writer, ServerName);
            WriteBVarChar(writer, "");
            writer.Write(1);
        }

        /// <summary>
        /// Runs each statement of the batch in turn: a result set, or a row count for the statements
        /// that change rows. The first failing statement ends the batch with an error.
        /// </summary>
        private static void RunBatch(SqliteConnection database, string sql, BinaryWriter writer)
        {
            foreach (string statement in SplitStatements(sql))
            {
                if (SessionSetting.IsMatch(statement))
                {
                    continue;
                }
                try
                {
                    using (SqliteCommand command = new SqliteCommand(statement, database))
                    using (SqliteDataReader reader = command.ExecuteReader())
                    {
                        if (reader.FieldCount > 0)
                        {
                            WriteDone(writer, DoneMore | DoneCount, 0xC1, WriteResultSet(reader, writer));
                        }
                        else if (ChangesRows.IsMatch(statement))
                        {
                            // RecordsAffected is only right after these: SQLite keeps the last
                            // count through other statements.
                            WriteDone(writer, DoneMore | DoneCount, 0, reader.RecordsAffected);
                        }
                    }
                }
                catch (Exception ex)
                {
                    // SqliteException puts "SQLite error" on a line of its own, before the reason.
                    WriteError(writer, ex.Message.Replace("\n", ": "));
                    WriteDone(writer, DoneError, 0, 0);
                    return;
                }
            }
            WriteDone(writer, 0, 0, 0);
        }

        /// <summary>
        /// Splits at semicolons outside quotes, brackets and comments.
        /// </summary>
        private static IEnumerable<string> SplitStatements(string sql)
        {
            List<string> statements = new List<string>();
            int start = 0;
            char closing = '\0';
            for (int i = 0; i < sql.Length; i++)
            {
                char c = sql[i];
                if (closing != '\0')
                {
                    if (c == closing)
                    {
                        closing = '\0';
                    }
                }
                else if (c == '\'' || c == '"')
                {
                    closing = c;
                }
                else if (c == '[')
                {
                    closing = ']';
                }
                else if (c == '-' && i + 1 < sql.Length && sql[i + 1] == '-')
                {
                    closing = '\n';
                }
                else if (c == '/' && i + 1 < sql.Length && sql[i + 1] == '*')
                {
                    int end = sql.IndexOf("*/", i + 2, StringComparison.Ordinal);
                    i = end < 0 ? sql.Length : end + 1;
                }
                else if (c == ';')
                {
                    statements.Add(sql.Substring(start, i - start));
                    start = i + 1;
                }
            }
            statements.Add(sql.Substring(start));
            return statements.Select(s => s.Trim()).Where(s => s.Length > 0);
        }

        /// <summary>
        /// Writes COLMETADATA and a ROW a row, and answers the row count. Rows are read whole
        /// first, since SQLite types values and not columns: a column whose values differ in kind
        /// goes as text.
        /// </summary>
        private static long WriteResultSet(SqliteDataReader reader, BinaryWriter writer)
        {
            List<object[]> rows = new List<object[]>();
            byte[] types = new byte[reader.FieldCount];
            while (reader.Read())
            {
                object[] row = new object[reader.FieldCount];
                for (int i = 0; i < row.Length; i++)
                {
                    object value = reader.GetValue(i);
                    // A column declared REAL comes back as float; GetDouble reads all of it.
                    if (value is float || value is decimal)
                    {
                        value = reader.GetDouble(i);
                    }
                    row[i] = value;
                    if (value is DBNull)
                    {
                        continue;
                    }
                    byte type = value is byte[] ? VarBinaryMax
                        : value is double ? Float
                        : value is long || value is int || value is short || value is byte || value is bool ? BigInt
                        : NVarCharMax;
                    types[i] = types[i] == 0 || types[i] == type ? type : NVarCharMax;
                }
                rows.Add(row);
            }

            writer.Write((byte)0x81); // COLMETADATA
            writer.Write((ushort)types.Length);
            for (int i = 0; i < types.Length; i++)
            {
                if (types[i] == 0)
                {
                    types[i] = NVarCharMax;
                }
                writer.Write(0u);          // user type
                writer.Write((ushort)0x0001); // nullable
                writer.Write(types[i]);
                if (types[i] == BigInt || types[i] == Float)
                {
                    writer.Write((byte)8);
                }
                else
                {
                    writer.Write((ushort)0xFFFF); // (max)
                    if (types[i] == NVarCharMax)
                    {
                        writer.Write(new byte[] { 0x09, 0x04, 0xD0, 0x00, 0x34 }); // collation
                    }
                }
                WriteBVarChar(writer, reader.GetName(i));
            }

            foreach (object[] row in rows)
            {
                writer.Write((byte)0xD1); // ROW
                for (int i = 0; i < row.Length; i++)
                {
                    if (types[i] == BigInt || types[i] == Float)
                    {
                        if (row[i] is DBNull)
                        {
                            writer.Write((byte)0);
                        }
                        else if (types[i] == BigInt)
                        {
                            writer.Write((byte)8);
                            writer.Write(Convert.ToInt64(row[i]));
                        }
                        else
                        {
                            writer.Write((byte)8);
                            writer.Write((double)row[i]);
                        }
                    }
                    else if (row[i] is DBNull)
                    {
                        writer.Write(ulong.MaxValue); // PLP null
                    }
                    else
                    {
                        byte[] bytes = row[i] as byte[] ?? Encoding.Unicode.GetBytes(Convert.ToString(row[i], CultureInfo.InvariantCulture));
                        // PLP: the total length, one chunk, and a zero-length terminator.
                        writer.Write((ulong)bytes.Length);
                        if (bytes.Length > 0)
                        {
                            writer.Write((uint)bytes.Length);
                            writer.Write(bytes);
                        }
                        writer.Write(0u);
                    }
                }
            }
            return rows.Count;
        }
    }
}
