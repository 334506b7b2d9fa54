// Stand-in for SQL Server, for machines where SQL Server can't be installed. It is not SQL Server:
// it answers Microsoft.Data.SqlClient over TDS 7.4 on 127.0.0.1 (no encryption) and runs every statement
// it receives on a fresh in-memory SQLite database made from the T-SQL schema script, after rewriting
// the few T-SQL forms that SQLite lacks. Result columns carry the SQL Server types the script declares.
using System.Data.SqlTypes;
using System.Net;
using System.Net.Sockets;
using System.Text;
using System.Text.RegularExpressions;
using Microsoft.Data.Sqlite;

namespace SqlServerStandIn;

public static class TdsServer
{
    static readonly SqliteConnection db = new("Data Source=:memory:;Foreign Keys=True");
    static readonly Dictionary<string, SqlType> declared = new(StringComparer.OrdinalIgnoreCase); // "Tabla.Columna" -> tipo T-SQL

    /// <summary>A T-SQL type, read once: its lower-case name and the numbers in its brackets ("decimal", [5, 2]).</summary>
    record SqlType(string Kind, int[] Args)
    {
        public static SqlType Parse(string name, string args) =>
            new(name.ToLowerInvariant(), Regex.Matches(args, @"\d+").Select(m => int.Parse(m.Value)).ToArray());

        public int Size => Kind switch { "tinyint" => 1, "smallint" => 2, "bigint" => 8, _ => 4 };
    }

    public static void Main(string[] args)
    {
        int port = Start(args.Length > 0 ? int.Parse(args[0]) : 1433, args.Length > 1 ? args[1] : Path.Combine(AppContext.BaseDirectory, "DigitalSilo.sql"));
        Console.WriteLine("SQL Server stand-in listening on 127.0.0.1," + port);
        Thread.Sleep(Timeout.Infinite);
    }

    /// <summary>Creates the database from the schema script and listens on the port (0: a free one, which is returned).</summary>
    public static int Start(int port, string schemaPath)
    {
        string schema = File.ReadAllText(schemaPath);
        foreach (Match table in Regex.Matches(schema, @"CREATE TABLE (?:\[dbo\]\.)?\[?(\w+)\]? \((.*?)\n\);", RegexOptions.Singleline))
            foreach (Match column in Regex.Matches(table.Groups[2].Value, @"^\s+(\w+) (\w+)(\([\d, ]+\))?", RegexOptions.Multiline))
                declared[table.Groups[1].Value + "." + column.Groups[1].Value] = SqlType.Parse(column.Groups[2].Value, column.Groups[3].Value);
        db.Open();
        using (var command = new SqliteCommand(Translate(Regex.Replace(schema, @"\w+ IDENTITY\(1,1\)", "INTEGER")), db))
            command.ExecuteNonQuery();
        var listener = new TcpListener(IPAddress.Loopback, port);
        listener.Start();
        Task.Run(async () =>
        {
            while (true)
            {
                var client = await listener.AcceptTcpClientAsync();
                _ = Task.Run(() => Serve(client));
            }
        });
        return ((IPEndPoint)listener.LocalEndpoint).Port;
    }

    static void Serve(TcpClient client)
    {
        using var stream = client.GetStream();
        try
        {
            while (true)
            {
                var (type, message) = Receive(stream);
                var output = new MemoryStream();
                var w = new BinaryWriter(output);
                try
                {
                    switch (type)
                    {
                        case 0x12: // PRELOGIN: VERSION 16.0 and ENCRYPTION 0x02 (not supported)
                            w.Write(new byte[] { 0, 0, 11, 0, 6, 1, 0, 17, 0, 1, 0xFF, 16, 0, 0, 0, 0, 0, 2 });
                            break;
                        case 0x10: // LOGIN7: any login is accepted
                            byte[] name = Encoding.Unicode.GetBytes("SqlServerStandIn");
                            w.Write(new byte[] { 0xE3, 8, 0, 7, 5, 0x09, 0x04, 0xD0, 0x00, 0x34, 0 }); // ENVCHANGE SQL collation
                            w.Write((byte)0xAD);
                            w.Write((ushort)(10 + name.Length));
                            w.Write(new byte[] { 1, 0x74, 0, 0, 4, (byte)(name.Length / 2) });
                            w.Write(name);
                            w.Write(new byte[] { 16, 0, 0, 0 });
                            Done(w, 0, 0);
                            break;
                        case 0x01: // SQL batch
                            int headers = BitConverter.ToInt32(message);
                            Execute(w, Encoding.Unicode.GetString(message, headers, message.Length - headers), new List<SqliteParameter>());
                            break;
                        case 0x03: // RPC
                            Rpc(w, new BinaryReader(new MemoryStream(message)));
                            break;
                        case 0x06: // attention
                            Done(w, 0x20, 0);
                            break;
                        default:
                            throw new NotSupportedException("Request type " + type + " is not supported by the SQL Server stand-in.");
                    }
                }
                catch (Exception e) // SQLite's errors and what the stand-in can't read reach the client as an SQL error
                {
                    output.SetLength(0);
                    Error(w, e.Message);
                }
                Send(stream, output.ToArray());
            }
        }
        catch (Exception e) when (e is EndOfStreamException or IOException)
        {
        }
    }

    static (int, byte[]) Receive(Stream stream)
    {
        var message = new MemoryStream();
        var header = new byte[8];
        do
        {
            stream.ReadExactly(header);
            var body = new byte[(header[2] << 8 | header[3]) - 8];
            stream.ReadExactly(body);
            message.Write(body);
        }
        while ((header[1] & 1) == 0);
        return (header[0], message.ToArray());
    }

    static void Send(Stream stream, byte[] data)
    {
        for (int start = 0, id = 1; ; start += 4088, id++)
        {
            int length = Math.Min(4088, data.Length - start);
            bool last = start + length == data.Length;
            stream.Write(new byte[] { 4, (byte)(last ? 1 : 0), (byte)((length + 8) >> 8), (byte)(length + 8), 0, 0, (byte)id, 0 });
            stream.Write(data, start, length);
            if (last) return;
        }
    }

    // sp_executesql: the statement, the declarations, then the values of the declared parameters
    static void Rpc(BinaryWriter w, BinaryReader r)
    {
        r.BaseStream.Position = r.ReadInt32();
        if (r.ReadUInt16() != 0xFFFF || r.ReadUInt16() != 10)
            throw new NotSupportedException("Only sp_executesql is supported by the SQL Server stand-in.");
        r.ReadUInt16();
        var values = new List<object?>();
        var parameters = new List<SqliteParameter>();
        while (r.BaseStream.Position < r.BaseStream.Length)
        {
            string name = Encoding.Unicode.GetString(r.ReadBytes(r.ReadByte() * 2));
            byte status = r.ReadByte();
            object? value = ReadValue(r);
            if ((status & 2) != 0)
                throw new ArgumentException("The parameterized query expects the parameter '" + name + "', which was not supplied.");
            if (values.Count >= 2) parameters.Add(new SqliteParameter(name, value ?? DBNull.Value));
            values.Add(value);
        }
        Execute(w, (string)values[0]!, parameters);
    }

    static object? ReadValue(BinaryReader r)
    {
        byte type = r.ReadByte();
        int length;
        switch (type)
        {
            case 0x26: // INTN
            case 0x68: // BITN
                r.ReadByte();
                length = r.ReadByte();
                object? number = length switch { 0 => null, 1 => (long)r.ReadByte(), 2 => (long)r.ReadInt16(), 4 => (long)r.ReadInt32(), _ => r.ReadInt64() };
                return type == 0x68 && number != null ? (long)number != 0 : number;
            case 0x2A: // DATETIME2N
                int scale = r.ReadByte();
                length = r.ReadByte();
                if (length == 0) return null;
                long time = 0;
                for (int i = 0; i < length - 3; i++) time |= (long)r.ReadByte() << 8 * i;
                int days = r.ReadUInt16() | r.ReadByte() << 16;
                return new DateTime(days * TimeSpan.TicksPerDay + time * (long)Math.Pow(10, 7 - scale));
            case 0x6C: // NUMERICN
                r.ReadByte();
                byte precision = r.ReadByte(), digits = r.ReadByte();
                length = r.ReadByte();
                if (length == 0) return null;
                bool positive = r.ReadByte() == 1;
                var data = new int[4];
                for (int i = 0; i < (length - 1) / 4; i++) data[i] = r.ReadInt32();
                return new SqlDecimal(precision, digits, positive, data).Value;
            case 0xE7: // NVARCHAR
            case 0xEF: // NCHAR
                int max = r.ReadUInt16();
                r.ReadBytes(5);
                if (max != 0xFFFF)
                {
                    length = r.ReadUInt16();
                    return length == 0xFFFF ? null : Encoding.Unicode.GetString(r.ReadBytes(length));
                }
                if (r.ReadUInt64() == ulong.MaxValue) return null; // PLP: chunks up to a zero length
                var text = new MemoryStream();
                while ((length = r.ReadInt32()) > 0) text.Write(r.ReadBytes(length));
                return Encoding.Unicode.GetString(text.ToArray());
            default:
                throw new NotSupportedException("Parameter type 0x" + type.ToString("X2") + " is not supported by the SQL Server stand-in.");
        }
    }

    // T-SQL forms that SQLite lacks
    static string Translate(string sql)
    {
        sql = Regex.Replace(sql, @"SET (NOCOUNT|IMPLICIT_TRANSACTIONS) \w+;|\[dbo\]\.|\bN(?=')", "");
        var top = Regex.Match(sql, @"\bTOP\s*\((.+?)\)\s*");
        sql = MoveToEnd(sql, top, " LIMIT " + top.Groups[1].Value);
        var output = Regex.Match(sql, @"\bOUTPUT\s+(.+?)\s+(?=VALUES|WHERE)", RegexOptions.Singleline);
        return MoveToEnd(sql, output, " RETURNING " + output.Groups[1].Value.Replace("INSERTED.", ""));
    }

    // Takes the clause out of the statement and ends the statement with its SQLite form
    static string MoveToEnd(string sql, Match clause, string end) =>
        clause.Success ? sql.Remove(clause.Index, clause.Length).TrimEnd(' ', ';', '\r', '\n') + end : sql;

    static void Execute(BinaryWriter w, string sql, List<SqliteParameter> parameters)
    {
        lock (db)
        {
            using var command = new SqliteCommand(Translate(sql), db);
            command.Parameters.AddRange(parameters);
            using var reader = command.ExecuteReader();
            if (reader.FieldCount == 0)
            {
                Done(w, 0x10, reader.RecordsAffected);
                return;
            }
            var schema = reader.GetSchemaTable();
            var types = new SqlType[reader.FieldCount];
            w.Write((byte)0x81); // COLMETADATA
            w.Write((ushort)types.Length);
            for (int i = 0; i < types.Length; i++)
            {
                var column = schema.Rows[i];
                // a column of no table takes the type of its final CAST, else int
                string cast = Regex.Match(reader.GetName(i), @"AS (\w+)\)\s*END$").Groups[1].Value;
                types[i] = declared.GetValueOrDefault(column["BaseTableName"] + "." + column["BaseColumnName"]) ?? SqlType.Parse(cast != "" ? cast : "int", "");
                w.Write(0);
                w.Write((ushort)1); // nullable
                WriteType(w, types[i]);
                byte[] name = Encoding.Unicode.GetBytes(reader.GetName(i));
                w.Write((byte)(name.Length / 2));
                w.Write(name);
            }
            long rows = 0;
            for (; reader.Read(); rows++)
            {
                w.Write((byte)0xD1); // ROW
                for (int i = 0; i < types.Length; i++) WriteValue(w, types[i], reader, i);
            }
            Done(w, 0x10, rows);
        }
    }

    static void WriteType(BinaryWriter w, SqlType type)
    {
        switch (type.Kind)
        {
            case "tinyint" or "smallint" or "int" or "bigint":
                w.Write(new byte[] { 0x26, (byte)type.Size });
                break;
            case "bit":
                w.Write(new byte[] { 0x68, 1 });
                break;
            case "datetime2":
                w.Write(new byte[] { 0x2A, 7 });
                break;
            case "decimal" or "numeric":
                w.Write(new byte[] { 0x6C, 17, (byte)type.Args[0], (byte)type.Args[1] });
                break;
            default: // NVARCHAR with the collation of the login
                w.Write(new byte[] { 0xE7, 0x40, 0x1F, 0x09, 0x04, 0xD0, 0x00, 0x34 });
                break;
        }
    }

    static void WriteValue(BinaryWriter w, SqlType type, SqliteDataReader reader, int i)
    {
        bool isNull = reader.IsDBNull(i);
        switch (type.Kind)
        {
            case "tinyint" or "smallint" or "int" or "bigint":
                int size = isNull ? 0 : type.Size;
                w.Write((byte)size);
                w.Write(BitConverter.GetBytes(isNull ? 0 : reader.GetInt64(i)), 0, size);
                break;
            case "bit":
                w.Write(isNull ? new byte[] { 0 } : new byte[] { 1, (byte)(reader.GetBoolean(i) ? 1 : 0) });
                break;
            case "datetime2": // 5 bytes of 100 ns since midnight, 3 bytes of days since 0001-01-01
                if (isNull)
                {
                    w.Write((byte)0);
                    break;
                }
                DateTime date = reader.GetDateTime(i);
                w.Write((byte)8);
                w.Write(BitConverter.GetBytes(date.TimeOfDay.Ticks), 0, 5);
                w.Write(BitConverter.GetBytes((int)(date.Ticks / TimeSpan.TicksPerDay)), 0, 3);
                break;
            case "decimal" or "numeric":
                if (isNull)
                {
                    w.Write((byte)0);
                    break;
                }
                var value = SqlDecimal.ConvertToPrecScale(new SqlDecimal(reader.GetDecimal(i)), type.Args[0], type.Args[1]);
                w.Write((byte)17);
                w.Write((byte)(value.IsPositive ? 1 : 0));
                foreach (int part in value.Data) w.Write(part);
                break;
            default:
                byte[] text = isNull ? Array.Empty<byte>() : Encoding.Unicode.GetBytes(reader.GetString(i));
                w.Write((ushort)(isNull ? 0xFFFF : text.Length));
                w.Write(text);
                break;
        }
    }

    static void Done(BinaryWriter w, int status, long count)
    {
        w.Write((byte)0xFD);
        w.Write((ushort)status);
        w.Write((ushort)0);
        w.Write(count);
    }

    static void Error(BinaryWriter w, string message)
    {
        byte[] text = Encoding.Unicode.GetBytes(message);
        w.Write((byte)0xAA);
        w.Write((ushort)(14 + text.Length));
        w.Write(50000);
        w.Write((byte)1);
        w.Write((byte)16);
        w.Write((ushort)(text.Length / 2));
        w.Write(text);
        w.Write((ushort)0); // server and procedure names
        w.Write(0);
        Done(w, 2, 0);
    }
}
