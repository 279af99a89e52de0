// Stand-in for SQL Server, which cannot run here, for the MSSQLServer sink's test and example.
// Usage: SqlServer <port> <folder> <schema.sql>
// It listens on 127.0.0.1:<port> and speaks the part of TDS 7.4 that SqlClient's SqlBulkCopy uses:
// PRELOGIN (encryption not supported, so connection strings carry Encrypt=false), LOGIN7, the bulk-copy
// metadata batch (answered from the CREATE TABLE statements of the schema script), "insert bulk" and the
// BULK_LOAD rows, which it appends as one JSON object per line to <folder>/<table>.jsonl.
// Any other request gets a TDS error.
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Net;
using System.Net.Sockets;
using System.Text;
using System.Text.Encodings.Web;
using System.Text.Json;
using System.Text.RegularExpressions;
using System.Threading.Tasks;

namespace SqlServer
{
    public record Column(string Name, string Type, int Length, bool Identity, bool Nullable);

    public record BulkColumn(string Name, byte Type, int Length, byte Scale);

    public static class Program
    {
        private const byte MorePacketsFollow = 0x00, EndOfMessage = 0x01;
        private const ushort DoneMore = 0x01, DoneError = 0x02, DoneCount = 0x10;
        private static readonly byte[] Collation = { 0x09, 0x04, 0xD0, 0x00, 0x34 }; // SQL_Latin1_General_CP1_CI_AS

        private static Dictionary<string, List<Column>> _tables;
        private static readonly Dictionary<string, long> Identities = new Dictionary<string, long>();
        private static string _folder;
        private static readonly JsonSerializerOptions JsonOptions = new JsonSerializerOptions { Encoder = JavaScriptEncoder.UnsafeRelaxedJsonEscaping };

        public static async Task Main(string[] args)
        {
            if (args.Length < 3)
            {
                Console.Error.WriteLine("Usage: SqlServer <port> <folder> <schema.sql>");
                Environment.Exit(2);
            }

            _folder = args[1];
            _tables = ParseSchema(File.ReadAllText(args[2]));
            Directory.CreateDirectory(_folder);
            var listener = new TcpListener(IPAddress.Loopback, int.Parse(args[0]));
            listener.Start();
            Console.WriteLine($"SQL Server stand-in on 127.0.0.1:{args[0]}, tables {string.Join(", ", _tables.Keys)}, rows to {_folder}");
            while (true)
            {
                var client = await listener.AcceptTcpClientAsync();
                _ = Task.Run(() => Serve(client));
            }
        }

        public static Dictionary<string, List<Column>> ParseSchema(string script)
        {
            var tables = new Dictionary<string, List<Column>>(StringComparer.OrdinalIgnoreCase);
            foreach (Match table in Regex.Matches(script, @"CREATE TABLE \[\w+\]\.\[(\w+)\]\s*\((.*?)\n\);", RegexOptions.Singleline))
            {
                // A column of a type other than the five listed, or a table not written in exactly
                // this layout, is left out without any error, though SQL Server would create it.
                tables[table.Groups[1].Value] = Regex.Matches(table.Groups[2].Value,
                        @"^\s*\[(\w+)\] (BIGINT|INT|NVARCHAR|DATETIME2|DATETIME)(?:\((MAX|\d+)\))?( IDENTITY\(1,1\))? (NOT NULL|NULL)",
                        RegexOptions.Multiline)
                    .Select(c => new Column(c.Groups[1].Value, c.Groups[2].Value,
                        c.Groups[3].Value is "" or "MAX" ? -1 : int.Parse(c.Groups[3].Value),
                        c.Groups[4].Success, c.Groups[5].Value == "NULL"))
                    .ToList();
            }

            return tables;
        }

        private static void Serve(TcpClient client)
        {
            using (client)
            using (var stream = client.GetStream())
            {
                string bulkTable = null;
                try
                {
                    while (ReadMessage(stream, out var type) is { } payload)
                    {
                        if (type == 0x12)
                        {
                            WritePackets(stream, PreLoginResponse());
                            continue;
                        }

                        var tokens = new MemoryStream();
                        var w = new BinaryWriter(tokens, Encoding.Unicode);
                        try
                        {
                            switch (type)
                            {
                                case 0x10:
                                    // Any LOGIN7 is accepted without checking user, password or
                                    // database, and the answer holds only LOGINACK and DONE,
                                    // without the ENVCHANGE tokens for database, collation and
                                    // packet size that SQL Server sends.
                                    LoginAck(w);
                                    Done(w, 0, 0);
                                    break;
                                case 0x01:
                                    var headers = BitConverter.ToInt32(payload, 0);
                                    bulkTable = Batch(w, Encoding.Unicode.GetString(payload, headers, payload.Length - headers));
                                    break;
                                case 0x07 when bulkTable != null:
                                    var count = BulkLoad(bulkTable, payload);
                                    bulkTable = null;
                                    Done(w, DoneCount, count);
                                    break;
                                default:
                                    throw new NotSupportedException($"The stand-in does not serve TDS message type 0x{type:X2}.");
                            }
                        }
                        catch (Exception e) when (e is NotSupportedException or InvalidDataException or EndOfStreamException)
                        {
                            tokens.SetLength(0);
                            Error(w, e.Message);
                            Done(w, DoneError, 0);
                        }

                        w.Flush();
                        WritePackets(stream, tokens.ToArray());
                    }
                }
                catch (IOException)
                {
                }
            }
        }

        private static byte[] ReadMessage(Stream stream, out byte type)
        {
            var message = new MemoryStream();
            var header = new byte[8];
            type = 0;
            do
            {
                if (stream.ReadAtLeast(header, 8, throwOnEndOfStream: false) < 8)
                    return null;
                type = header[0];
                var body = new byte[(header[2] << 8 | header[3]) - 8];
                stream.ReadExactly(body);
                message.Write(body);
            } while ((header[1] & EndOfMessage) == 0);

            return message.ToArray();
        }

        private static void WritePackets(Stream stream, byte[] data)
        {
            // Packets are always at most 4096 bytes (4088 of data plus the 8-byte header),
            // whatever packet size the client asked for at login.
            const int size = 4088;
            byte packetId = 1;
            for (var offset = 0; offset == 0 || offset < data.Length; offset += size)
            {
                var length = Math.Min(size, data.Length - offset);
                var last = offset + length >= data.Length;
                stream.Write(new byte[]
                {
                    0x04, last ? EndOfMessage : MorePacketsFollow, (byte)((length + 8) >> 8), (byte)(length + 8), 0, 0,
                    packetId++, 0
                });
                stream.Write(data, offset, length);
            }
        }

        private static byte[] PreLoginResponse()
        {
            // VERSION 16.0.1000, ENCRYPTION NOT_SUP, INSTOPT ok, MARS off
            return new byte[]
            {
                0x00, 0, 21, 0, 6, 0x01, 0, 27, 0, 1, 0x02, 0, 28, 0, 1, 0x04, 0, 29, 0, 1, 0xFF,
                16, 0, 0x03, 0xE8, 0, 0, 0x02, 0x00, 0x00
            };
        }

        private static string Batch(BinaryWriter w, string sql)
        {
            var insertBulk = Regex.Match(sql, @"^\s*insert bulk (\S+) \(", RegexOptions.IgnoreCase);
            if (insertBulk.Success)
            {
                var table = TableOf(insertBulk.Groups[1].Value);
                Done(w, 0, 0);
                return table;
            }

            var objectId = Regex.Match(sql, @"OBJECT_ID\('([^']+)'\)");
            if (!objectId.Success || !sql.Contains("SET FMTONLY ON") || !sql.Contains("sp_tablecollations"))
                throw new NotSupportedException("The stand-in serves only the bulk-copy metadata batch and insert bulk.");

            var columns = _tables[TableOf(objectId.Groups[1].Value)];
            var name = new Column("name", "NVARCHAR", 128, false, true);

            var tranCount = new[] { new Column("", "INT", 4, false, true) };
            ColMetadata(w, tranCount);
            Row(w, tranCount, 0);
            // The transaction count is always answered as 0, even when the client has a
            // transaction open.
            Done(w, DoneMore | DoneCount, 1);

            ColMetadata(w, columns);
            Done(w, DoneMore | DoneCount, 0);

            var collationColumns = new[] { new Column("colid", "INT", 4, false, true), name, name with { Name = "tds_collation" }, name with { Name = "collation_name" } };
            ColMetadata(w, collationColumns);
            for (var i = 0; i < columns.Count; i++)
            {
                var collation = columns[i].Type == "NVARCHAR" ? "SQL_Latin1_General_CP1_CI_AS" : null;
                Row(w, collationColumns, i + 1, columns[i].Name, null, collation);
            }

            Done(w, DoneMore | DoneCount, columns.Count);

            if (sql.Contains("#Column_Aliases"))
            {
                ColMetadata(w, new[] { name with { Name = "Canonical_Column_Name" }, name with { Name = "Aliased_Column_Name" } });
                Done(w, DoneMore | DoneCount, 0);
            }

            Done(w, 0, 0);
            return null;
        }

        private static string TableOf(string multiPartName)
        {
            // Schema and database parts are dropped, so dbo.Logs and other.Logs both name the same
            // table here, which SQL Server would keep apart.
            var table = multiPartName.Split('.').Last().Trim('[', ']');
            if (!_tables.ContainsKey(table))
                throw new NotSupportedException($"Invalid object name '{multiPartName}'.");
            return table;
        }

        private static long BulkLoad(string table, byte[] payload)
        {
            var r = new BinaryReader(new MemoryStream(payload), Encoding.Unicode);
            List<BulkColumn> columns = null;
            var lines = new StringBuilder();
            long count = 0;
            var identity = _tables[table].FirstOrDefault(c => c.Identity);
            lock (Identities)
            {
                var path = Path.Combine(_folder, table + ".jsonl");
                if (!Identities.ContainsKey(table))
                    Identities[table] = File.Exists(path) ? File.ReadAllLines(path).Length : 0;

                while (r.BaseStream.Position < r.BaseStream.Length)
                {
                    var token = r.ReadByte();
                    if (token == 0x81)
                        columns = ReadColMetadata(r);
                    else if (token == 0xD1 && columns != null)
                    {
                        var row = new Dictionary<string, object>();
                        if (identity != null)
                            row[identity.Name] = Identities[table] + count + 1;
                        foreach (var column in columns)
                            row[column.Name] = ReadValue(r, column);
                        // Values are written as they arrive, without the NOT NULL and
                        // column-length checks that SQL Server applies to bulk-loaded rows.
                        lines.AppendLine(JsonSerializer.Serialize(row, JsonOptions));
                        count++;
                    }
                    else if (token == 0xFD)
                        break;
                    else
                        throw new InvalidDataException($"Unexpected token 0x{token:X2} in the bulk load.");
                }

                File.AppendAllText(path, lines.ToString());
                Identities[table] += count;
            }

            return count;
        }

        private static List<BulkColumn> ReadColMetadata(BinaryReader r)
        {
            var columns = new List<BulkColumn>();
            int count = r.ReadUInt16();
            for (var i = 0; i < count; i++)
            {
                r.ReadUInt32(); // user type
                r.ReadUInt16(); // flags
                var type = r.ReadByte();
                int length = 0;
                byte scale = 0;
                switch (type)
                {
                    case 0x26: // INTN
                    case 0x6F: // DATETIMN
                        length = r.ReadByte();
                        break;
                    case 0xE7: // NVARCHAR
                        length = r.ReadUInt16();
                        r.ReadBytes(5);
                        break;
                    case 0x2A: // DATETIME2N
                        scale = r.ReadByte();
                        break;
                    default:
                        throw new NotSupportedException($"The stand-in does not serve TDS type 0x{type:X2}.");
                }

                columns.Add(new BulkColumn(r.ReadString(r.ReadByte()), type, length, scale));
            }

            return columns;
        }

        private static string ReadString(this BinaryReader r, int chars) => Encoding.Unicode.GetString(r.ReadBytes(chars * 2));

        private static object ReadValue(BinaryReader r, BulkColumn column)
        {
            switch (column.Type)
            {
                case 0xE7 when column.Length == 0xFFFF:
                    if (r.ReadUInt64() == ulong.MaxValue)
                        return null;
                    var text = new MemoryStream();
                    for (var chunk = r.ReadUInt32(); chunk != 0; chunk = r.ReadUInt32())
                        text.Write(r.ReadBytes((int)chunk));
                    return Encoding.Unicode.GetString(text.ToArray());
                case 0xE7:
                    var bytes = r.ReadUInt16();
                    return bytes == 0xFFFF ? null : Encoding.Unicode.GetString(r.ReadBytes(bytes));
            }

            var length = r.ReadByte();
            if (length == 0)
                return null;
            switch (column.Type)
            {
                case 0x26:
                    return length switch
                    {
                        1 => r.ReadByte(),
                        2 => r.ReadInt16(),
                        4 => r.ReadInt32(),
                        _ => r.ReadInt64()
                    };
                case 0x6F:
                    var days = r.ReadInt32();
                    var ticks = r.ReadUInt32();
                    return new DateTime(1900, 1, 1).AddDays(days).AddTicks(ticks * 100_000L / 3);
                default:
                    var time = r.ReadBytes(length - 3).Select((b, i) => (long)b << (8 * i)).Sum();
                    var date = r.ReadBytes(3).Select((b, i) => b << (8 * i)).Sum();
                    return new DateTime(1, 1, 1).AddDays(date).AddTicks(time * (long)Math.Pow(10, 7 - column.Scale));
            }
        }

        private static void LoginAck(BinaryWriter w)
        {
            const string program = "SQL Server stand-in";
            w.Write((byte)0xAD);
            w.Write((ushort)(1 + 4 + 1 + program.Length * 2 + 4));
            w.Write((byte)1);
            w.Write(new byte[] { 0x74, 0x00, 0x00, 0x04 }); // TDS 7.4
            w.Write((byte)program.Length);
            w.Write(Encoding.Unicode.GetBytes(program));
            w.Write(new byte[] { 16, 0, 0x03, 0xE8 });
        }

        private static void ColMetadata(BinaryWriter w, IList<Column> columns)
        {
            w.Write((byte)0x81);
            w.Write((ushort)columns.Count);
            foreach (var column in columns)
            {
                w.Write(0u);
                w.Write((ushort)(column.Identity ? 0x10 : 0x04 | (column.Nullable ? 0x01 : 0)));
                switch (column.Type)
                {
                    case "BIGINT":
                        w.Write(new byte[] { 0x26, 8 });
                        break;
                    case "INT":
                        w.Write(new byte[] { 0x26, 4 });
                        break;
                    case "NVARCHAR":
                        w.Write((byte)0xE7);
                        w.Write((ushort)(column.Length < 0 ? 0xFFFF : column.Length * 2));
                        w.Write(Collation);
                        break;
                    case "DATETIME":
                        w.Write(new byte[] { 0x6F, 8 });
                        break;
                    case "DATETIME2":
                        // DATETIME2 columns are always described with scale 7, SQL Server's
                        // default, even where the schema gives DATETIME2(n) with another n.
                        w.Write(new byte[] { 0x2A, 7 });
                        break;
                }

                w.Write((byte)column.Name.Length);
                w.Write(Encoding.Unicode.GetBytes(column.Name));
            }
        }

        private static void Row(BinaryWriter w, IList<Column> columns, params object[] values)
        {
            w.Write((byte)0xD1);
            for (var i = 0; i < columns.Count; i++)
            {
                if (values[i] is int number)
                {
                    w.Write((byte)4);
                    w.Write(number);
                }
                else if (values[i] is string text)
                {
                    w.Write((ushort)(text.Length * 2));
                    w.Write(Encoding.Unicode.GetBytes(text));
                }
                else if (columns[i].Type == "INT")
                    w.Write((byte)0);
                else
                    w.Write((ushort)0xFFFF);
            }
        }

        private static void Done(BinaryWriter w, ushort status, long count)
        {
            w.Write((byte)0xFD);
            w.Write(status);
            w.Write((ushort)0);
            w.Write(count);
        }

        private static void Error(BinaryWriter w, string message)
        {
            const string server = "stand-in";
            w.Write((byte)0xAA);
            w.Write((ushort)(4 + 1 + 1 + 2 + message.Length * 2 + 1 + server.Length * 2 + 1 + 4));
            // Every failure is reported as error number 50000, state 1 and severity 16, whereas
            // SQL Server sends the number and severity of the actual error.
            w.Write(50000);
            w.Write((byte)1);
            w.Write((byte)16);
            w.Write((ushort)message.Length);
            w.Write(Encoding.Unicode.GetBytes(message));
            w.Write((byte)server.Length);
            w.Write(Encoding.Unicode.GetBytes(server));
            w.Write((byte)0);
            w.Write(0);
        }
    }
}
