// SQL Server 的替身(a stand-in for Microsoft SQL Server, not a real server):
// 在 127.0.0.1 上讲 System.Data.SqlClient 用到的那部分 TDS 协议，把 SQL 改写后交给内存中的 SQLite 执行。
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
using Microsoft.Data.Sqlite;

namespace SqlServerStandIn
{
    /// <summary>
    /// SQL Server 替身：所有连接共用一个内存 SQLite 数据库，一次处理一个请求
    /// </summary>
    public class TdsServer
    {
        const RegexOptions Ci = RegexOptions.IgnoreCase;
        static readonly Regex ProcDefinition = new Regex(@"^\s*CREATE\s+PROC(?:EDURE)?\s+(\S+)(.*?)\bAS\s+BEGIN\b(.*)\bEND\W*$", Ci | RegexOptions.Singleline);
        static readonly byte[] Collation = { 0x09, 0x04, 0xD0, 0x00, 0x34 };

        readonly TcpListener listener;
        /// <summary>
        /// Unlike SQL Server, every connection works on this one in-memory SQLite database, and all
        /// data is lost when the process ends.
        /// </summary>
        readonly SqliteConnection db = new SqliteConnection("Data Source=:memory:");
        readonly Dictionary<string, (string[] Names, string Body)> procs = new Dictionary<string, (string[], string)>(StringComparer.OrdinalIgnoreCase);
        readonly object gate = new object();

        /// <summary>
        /// 在 127.0.0.1 的指定端口上监听
        /// </summary>
        public TdsServer(int port)
        {
            listener = new TcpListener(IPAddress.Loopback, port);
        }

        #region 启动与停止
        /// <summary>
        /// 执行 T-SQL 脚本(以 GO 行分批)，然后开始接受连接
        /// </summary>
        public void Start(string scriptPath)
        {
            db.Open();
            foreach (string batch in Regex.Split(File.ReadAllText(scriptPath), @"^\s*GO\s*$", Ci | RegexOptions.Multiline))
            {
                Batch(batch, new BinaryWriter(new MemoryStream()));
            }
            listener.Start();
            new Thread(() =>
            {
                try
                {
                    while (true)
                    {
                        TcpClient client = listener.AcceptTcpClient();
                        new Thread(() => Serve(client)) { IsBackground = true }.Start();
                    }
                }
                catch (SocketException) { }
            }) { IsBackground = true }.Start();
        }

        /// <summary>
        /// 停止监听
        /// </summary>
        public void Stop()
        {
            listener.Stop();
        }
        #endregion

        #region 连接与报文
        void Serve(TcpClient client)
        {
            bool inTransaction = false;
            using (client)
            {
                client.NoDelay = true;
                NetworkStream stream = client.GetStream();
                try
                {
                    while (true)
                    {
                        byte[] header = new byte[8];
                        stream.ReadExactly(header);
                        byte type = header[0];
                        bool reset = (header[1] & 0x08) != 0;
                        MemoryStream payload = new MemoryStream();
                        while (true)
                        {
                            byte[] body = new byte[(header[2] << 8 | header[3]) - 8];
                            stream.ReadExactly(body);
                            payload.Write(body);
                            if ((header[1] & 0x01) != 0) break;
                            stream.ReadExactly(header);
                        }
                        // Requests from all connections run one at a time under this lock, whereas
                        // SQL Server runs sessions concurrently.
                        lock (gate)
                        {
                            if (reset && inTransaction)
                            {
                                Rollback();
                                inTransaction = false;
                            }
                            Send(stream, Answer(type, payload.ToArray(), ref inTransaction));
                        }
                    }
                }
                catch (IOException) { }
                finally
                {
                    lock (gate)
                    {
                        if (inTransaction) Rollback();
                    }
                }
            }
        }

        static void Send(Stream stream, byte[] data)
        {
            int offset = 0;
            byte packetId = 1;
            do
            {
                int size = Math.Min(4088, data.Length - offset);
                bool last = offset + size == data.Length;
                stream.Write(new byte[] { 0x04, (byte)(last ? 1 : 0), (byte)((size + 8) >> 8), (byte)(size + 8), 0, 0, packetId++, 0 });
                stream.Write(data, offset, size);
                offset += size;
            } while (offset < data.Length);
        }

        byte[] Answer(byte type, byte[] payload, ref bool inTransaction)
        {
            MemoryStream ms = new MemoryStream();
            BinaryWriter w = new BinaryWriter(ms);
            BinaryReader r = new BinaryReader(new MemoryStream(payload));
            try
            {
                switch (type)
                {
                    // Encryption is never offered, so a client that requires it cannot connect,
                    // unlike SQL Server, which can negotiate TLS.
                    case 0x12: // PRELOGIN: 不支持加密
                        w.Write(new byte[] { 0x01, 0x00, 0x06, 0x00, 0x01, 0xFF, 0x02 });
                        break;
                    case 0x10: // LOGIN7
                        // Every LOGIN7 gets the same success reply, and the user name and password
                        // are never read, whereas SQL Server checks them.
                        w.Write(new byte[] { 0xE3, 0x08, 0x00, 0x07, 0x05 });
                        w.Write(Collation);
                        w.Write((byte)0);
                        w.Write((byte)0xAD);
                        w.Write((ushort)(1 + 4 + 1 + 2 * 3 + 4));
                        w.Write(new byte[] { 0x01, 0x74, 0x00, 0x00, 0x04 });
                        WriteBVarChar(w, "SQL");
                        w.Write(new byte[] { 0x0A, 0x00, 0x00, 0x00 });
                        Done(w, 0xFD, 0, 0, 0);
                        break;
                    case 0x0E: // 事务管理: 5 开始, 7 提交, 8 回滚
                        r.BaseStream.Position = r.ReadUInt32();
                        ushort request = r.ReadUInt16();
                        if (request == 5)
                        {
                            Execute("BEGIN");
                            inTransaction = true;
                            w.Write(new byte[] { 0xE3, 0x0B, 0x00, 0x08, 0x08, 1, 0, 0, 0, 0, 0, 0, 0, 0x00 });
                        }
                        else
                        {
                            if (request == 7) Execute("COMMIT");
                            else Rollback();
                            inTransaction = false;
                            w.Write(new byte[] { 0xE3, 0x0B, 0x00, (byte)(request == 7 ? 0x09 : 0x0A), 0x00, 0x08, 1, 0, 0, 0, 0, 0, 0, 0 });
                        }
                        Done(w, 0xFD, 0, 0, 0);
                        break;
                    // Each request is answered in full before the next is read, so a cancel only
                    // gets an acknowledgement and stops nothing.
                    case 0x06: // ATTENTION
                        Done(w, 0xFD, 0x20, 0, 0);
                        break;
                    case 0x01: // SQL 批处理
                        int start = r.ReadInt32();
                        Batch(Encoding.Unicode.GetString(payload, start, payload.Length - start), w);
                        break;
                    case 0x03: // RPC: sp_executesql 或按名调用的存储过程
                        Rpc(r, w);
                        break;
                }
            }
            catch (Exception e)
            {
                // Any failure goes back as error number 50000, state 1, severity 16 with the
                // exception's text, not as SQL Server's own error number.
                Error(w, (byte)(type == 0x03 ? 0xFE : 0xFD), e.Message);
            }
            return ms.ToArray();
        }
        #endregion

        #region 批处理、存储过程与语句
        void Batch(string sql, BinaryWriter w)
        {
            Match definition = ProcDefinition.Match(sql);
            if (definition.Success)
            {
                // CREATE PROCEDURE only stores the parameter names and the body, which run again
                // on each call. A parameter the caller leaves out is bound as NULL, where SQL
                // Server would use its default or raise an error.
                string[] names = Regex.Matches(definition.Groups[2].Value, @"@\w+").Select(m => m.Value).ToArray();
                procs[ProcName(definition.Groups[1].Value)] = (names, definition.Groups[3].Value);
            }
            else
            {
                Statements(sql, new Dictionary<string, object>(), w, 0xFD);
            }
            Done(w, 0xFD, 0, 0, 0);
        }

        void Rpc(BinaryReader r, BinaryWriter w)
        {
            r.BaseStream.Position = r.ReadUInt32();
            ushort length = r.ReadUInt16();
            string name = length != 0xFFFF ? Encoding.Unicode.GetString(r.ReadBytes(length * 2)) : r.ReadUInt16() == 10 ? "sp_executesql" : "ProcID";
            r.ReadUInt16();
            List<(string Name, object Value)> values = new List<(string, object)>();
            while (r.BaseStream.Position < r.BaseStream.Length)
            {
                string parameter = Encoding.Unicode.GetString(r.ReadBytes(r.ReadByte() * 2));
                bool leftOut = (r.ReadByte() & 0x02) != 0;
                object value = ReadValue(r);
                values.Add((parameter, leftOut ? null : value));
            }
            if (name == "sp_executesql")
            {
                // The parameter definition list, the second value, is skipped, so values keep the
                // type they arrived with instead of being converted to the declared types.
                Statements((string)values[0].Value, values.Skip(2).ToDictionary(v => v.Name, v => v.Value), w, 0xFF);
            }
            else if (procs.TryGetValue(ProcName(name), out var proc))
            {
                Statements(proc.Body, proc.Names.ToDictionary(n => n, n => values.FirstOrDefault(v => string.Equals(v.Name, n, StringComparison.OrdinalIgnoreCase)).Value), w, 0xFF);
            }
            else
            {
                throw new InvalidOperationException("Could not find stored procedure '" + name + "'.");
            }
            w.Write(new byte[] { 0x79, 0, 0, 0, 0 });
            Done(w, 0xFE, 0, 0, 0);
        }

        static string ProcName(string name)
        {
            return name.Split('.').Last().Trim('[', ']');
        }

        /// <summary>
        /// 按分号拆开语句，逐条改写为 SQLite 的写法并执行，每条写出结果和一个 DONE
        /// </summary>
        void Statements(string sql, Dictionary<string, object> args, BinaryWriter w, byte doneToken)
        {
            foreach (Match statement in Regex.Matches(sql, @"(?:'[^']*'|[^;'])+"))
            {
                if (statement.Value.Trim().Length == 0) continue;
                using SqliteCommand command = db.CreateCommand();
                command.CommandText = Rewrite(statement.Value);
                foreach (var arg in args)
                {
                    command.Parameters.AddWithValue(arg.Key, arg.Value ?? DBNull.Value);
                }
                using SqliteDataReader reader = command.ExecuteReader();
                if (reader.FieldCount == 0)
                {
                    int affected = reader.RecordsAffected;
                    Done(w, doneToken, (ushort)(affected >= 0 ? 0x11 : 0x01), 0, Math.Max(affected, 0));
                    continue;
                }
                List<object[]> rows = new List<object[]>();
                string[] declared = new string[reader.FieldCount];
                while (reader.Read())
                {
                    object[] row = new object[reader.FieldCount];
                    reader.GetValues(row);
                    if (rows.Count == 0)
                    {
                        for (int i = 0; i < row.Length; i++) declared[i] = reader.GetDataTypeName(i).ToLowerInvariant();
                    }
                    rows.Add(row);
                }
                WriteResult(w, reader, declared, rows);
                Done(w, doneToken, 0x11, 0xC1, rows.Count);
            }
        }

        /// <summary>
        /// 把 T-SQL 改写为 SQLite 能执行的写法
        /// </summary>
        static string Rewrite(string sql)
        {
            // Only these patterns are translated, and other T-SQL reaches SQLite as written.
            // Removing dbo turns [Tissue].[dbo].TisInfo into [Tissue].TisInfo, which is the
            // database attached by CREATE DATABASE. TOP n becomes LIMIT only at the start of a
            // statement, e.g. select top 5 * from T gives select * from T LIMIT 5.
            sql = Regex.Replace(sql, @"\bGETDATE\s*\(\s*\)", "(datetime('now','localtime'))", Ci);
            sql = Regex.Replace(sql, @"(\[dbo\]|\bdbo)\.", "", Ci);
            sql = Regex.Replace(sql, @"\bSCOPE_IDENTITY\s*\(\s*\)", "last_insert_rowid()", Ci);
            sql = Regex.Replace(sql, @"\bint\s+IDENTITY\s*\(\s*1\s*,\s*1\s*\)", "integer", Ci);
            sql = Regex.Replace(sql, @"^\s*CREATE\s+DATABASE\s+\[?(\w+)\]?", "ATTACH DATABASE ':memory:' AS $1", Ci);
            sql = Regex.Replace(sql, @"\btop\s+100\s+percent\b", "", Ci);
            Match top = Regex.Match(sql, @"^\s*select\s+top\s+(\d+)\b", Ci);
            return top.Success ? "select" + sql.Substring(top.Length) + " LIMIT " + top.Groups[1].Value : sql;
        }

        void Execute(string sql)
        {
            using SqliteCommand command = db.CreateCommand();
            command.CommandText = sql;
            command.ExecuteNonQuery();
        }

        void Rollback()
        {
            try
            {
                Execute("ROLLBACK");
            }
            catch (SqliteException) { } // SQLite 出错时可能已自行回滚
        }
        #endregion

        #region TDS 编码
        /// <summary>
        /// 读取一个 RPC 参数的 TYPE_INFO 和值
        /// </summary>
        static object ReadValue(BinaryReader r)
        {
            byte type = r.ReadByte();
            switch (type)
            {
                case 0x26: // INTN
                case 0x6F: // DATETIMN
                    r.ReadByte();
                    int size = r.ReadByte();
                    if (size == 0) return null;
                    if (type == 0x6F) return new DateTime(1900, 1, 1).AddDays(r.ReadInt32()).AddTicks((long)Math.Round(r.ReadUInt32() * (TimeSpan.TicksPerSecond / 300.0)));
                    return size == 8 ? r.ReadInt64() : size == 4 ? r.ReadInt32() : size == 2 ? r.ReadInt16() : r.ReadByte();
                case 0xE7: // NVARCHAR
                case 0xA7: // VARCHAR
                    ushort max = r.ReadUInt16();
                    r.ReadBytes(5);
                    byte[] data;
                    if (max == 0xFFFF)
                    {
                        if (r.ReadUInt64() == ulong.MaxValue) return null;
                        MemoryStream chunks = new MemoryStream();
                        for (uint chunk = r.ReadUInt32(); chunk != 0; chunk = r.ReadUInt32()) chunks.Write(r.ReadBytes((int)chunk));
                        data = chunks.ToArray();
                    }
                    else
                    {
                        ushort length = r.ReadUInt16();
                        if (length == 0xFFFF) return null;
                        data = r.ReadBytes(length);
                    }
                    return type == 0xE7 ? Encoding.Unicode.GetString(data) : Encoding.Latin1.GetString(data);
                case 0x63: // NTEXT
                    r.ReadUInt32();
                    r.ReadBytes(5);
                    uint textLength = r.ReadUInt32();
                    return textLength == uint.MaxValue ? null : Encoding.Unicode.GetString(r.ReadBytes((int)textLength));
                default:
                    // Other parameter types, e.g. decimal or bit, are refused here, while SQL
                    // Server accepts them.
                    throw new NotSupportedException("Parameter type 0x" + type.ToString("X2") + " is not supported.");
            }
        }

        /// <summary>
        /// 写出 COLMETADATA 与各行：列的声明类型决定 TDS 类型，没有声明类型的列按值的类型
        /// </summary>
        static void WriteResult(BinaryWriter w, SqliteDataReader reader, string[] declared, List<object[]> rows)
        {
            char[] kinds = new char[declared.Length];
            w.Write((byte)0x81);
            w.Write((ushort)declared.Length);
            for (int i = 0; i < declared.Length; i++)
            {
                string type = declared[i] ?? "";
                // Column types come from the type names SQLite reports, not from SQL Server's
                // rules. decimal, numeric and money go out as float. With no rows, declared stays
                // empty and every column goes out as nvarchar.
                kinds[i] = type.Contains("bigint") ? 'l' : type.Contains("int") ? 'i' : type == "bit" ? 'b' : type.Contains("date") ? 'd'
                    : Regex.IsMatch(type, "float|real|decimal|numeric|money") ? 'f' : 's';
                if (kinds[i] == 'i' && rows.Any(row => row[i] is long value && (value > int.MaxValue || value < int.MinValue))) kinds[i] = 'l';
                w.Write(0u);
                w.Write((ushort)0x0009);
                switch (kinds[i])
                {
                    case 'i': w.Write(new byte[] { 0x26, 4 }); break;
                    case 'l': w.Write(new byte[] { 0x26, 8 }); break;
                    case 'b': w.Write(new byte[] { 0x68, 1 }); break;
                    case 'd': w.Write(new byte[] { 0x6F, 8 }); break;
                    case 'f': w.Write(new byte[] { 0x6D, 8 }); break;
                    default: w.Write((byte)0xE7); w.Write((ushort)8000); w.Write(Collation); break;
                }
                WriteBVarChar(w, reader.GetName(i));
            }
            foreach (object[] row in rows)
            {
                w.Write((byte)0xD1);
                for (int i = 0; i < row.Length; i++)
                {
                    object value = row[i];
                    if (value is DBNull)
                    {
                        if (kinds[i] == 's') w.Write((ushort)0xFFFF);
                        else w.Write((byte)0);
                        continue;
                    }
                    switch (kinds[i])
                    {
                        case 'i': w.Write((byte)4); w.Write(Convert.ToInt32(value, CultureInfo.InvariantCulture)); break;
                        case 'l': w.Write((byte)8); w.Write(Convert.ToInt64(value, CultureInfo.InvariantCulture)); break;
                        case 'b': w.Write((byte)1); w.Write(Convert.ToBoolean(value, CultureInfo.InvariantCulture)); break;
                        case 'f': w.Write((byte)8); w.Write(Convert.ToDouble(value, CultureInfo.InvariantCulture)); break;
                        case 'd':
                            DateTime time = Convert.ToDateTime(value, CultureInfo.InvariantCulture);
                            w.Write((byte)8);
                            w.Write((time.Date - new DateTime(1900, 1, 1)).Days);
                            w.Write((uint)Math.Min(time.TimeOfDay.Ticks * 300 / TimeSpan.TicksPerSecond, 300 * 86400 - 1));
                            break;
                        default:
                            byte[] text = Encoding.Unicode.GetBytes(Convert.ToString(value, CultureInfo.InvariantCulture));
                            w.Write((ushort)text.Length);
                            w.Write(text);
                            break;
                    }
                }
            }
        }

        static void WriteBVarChar(BinaryWriter w, string text)
        {
            w.Write((byte)text.Length);
            w.Write(Encoding.Unicode.GetBytes(text));
        }

        static void Done(BinaryWriter w, byte token, ushort status, ushort command, long rows)
        {
            w.Write(token);
            w.Write(status);
            w.Write(command);
            w.Write(rows);
        }

        /// <summary>
        /// ERROR 令牌，随后是带错误位的 DONE
        /// </summary>
        static void Error(BinaryWriter w, byte doneToken, string message)
        {
            w.Write((byte)0xAA);
            w.Write((ushort)(14 + 2 * message.Length));
            w.Write(50000);
            w.Write((byte)1);
            w.Write((byte)16);
            w.Write((ushort)message.Length);
            w.Write(Encoding.Unicode.GetBytes(message));
            w.Write((byte)0);
            w.Write((byte)0);
            w.Write(0);
            Done(w, doneToken, 0x02, 0, 0);
        }
        #endregion
    }
}
