// SQL Server 的替身（stand-in），只供本项目的测试和示例使用，不是真正的 SQL Server。
// 一个很小的 TDS 服务器：监听 127.0.0.1（默认端口 1433），把收到的 T-SQL 改写后交给 SQLite 执行；
// 每个数据库（登录时的 Initial Catalog）是数据目录里的一个 SQLite 文件。不做加密、事务和密码检查。
// 用法：dotnet run --project stubs/SqlServer -- <数据目录> [端口]
using System.Data.SqlTypes;
using System.Globalization;
using System.Net;
using System.Net.Sockets;
using System.Text;
using System.Text.RegularExpressions;
using Microsoft.Data.Sqlite;

namespace SqlServerStandIn
{
    public static class Program
    {
        public static void Main(string[] args)
        {
            Encoding.RegisterProvider(CodePagesEncodingProvider.Instance);
            var listener = new TcpListener(IPAddress.Loopback, args.Length > 1 ? int.Parse(args[1]) : 1433);
            listener.Start();
            Console.WriteLine("listening on " + listener.LocalEndpoint);
            while (true)
            {
                var client = listener.AcceptTcpClient();
                new Thread(() => new TdsSession(client, args[0]).Run()) { IsBackground = true }.Start();
            }
        }
    }

    /// <summary>
    /// 一个 TDS 连接，对应一个 SQLite 连接
    /// </summary>
    class TdsSession
    {
        /// <summary>
        /// Chinese_PRC_CI_AS（代码页 936）
        /// </summary>
        static readonly byte[] Collation = { 0x04, 0x08, 0xD0, 0x00, 0x00 };
        static readonly RegexOptions IgnoreCase = RegexOptions.IgnoreCase;
        readonly TcpClient client;
        readonly string dataDir;
        SqliteConnection db;

        public TdsSession(TcpClient client, string dataDir)
        {
            this.client = client;
            this.dataDir = dataDir;
        }

        public void Run()
        {
            try
            {
                while (true)
                {
                    byte type;
                    byte[] msg = ReadMessage(out type);
                    switch (type)
                    {
                        case 0x12:
                            Send(new byte[] { 0x01, 0x00, 0x06, 0x00, 0x01, 0xFF, 0x02 });
                            break;
                        case 0x10:
                            Login(msg);
                            break;
                        case 0x01:
                            int skip = BitConverter.ToInt32(msg, 0);
                            Execute(Encoding.Unicode.GetString(msg, skip, msg.Length - skip), new List<SqliteParameter>(), false);
                            break;
                        case 0x03:
                            Rpc(msg);
                            break;
                    }
                }
            }
            catch (Exception e)
            {
                if (!(e is IOException || e is EndOfStreamException)) Console.WriteLine(e);
            }
            finally
            {
                db?.Dispose();
                client.Dispose();
            }
        }

        /// <summary>
        /// 读取一条完整的消息（可能由多个包组成）
        /// </summary>
        byte[] ReadMessage(out byte type)
        {
            var body = new MemoryStream();
            var header = new byte[8];
            do
            {
                client.GetStream().ReadExactly(header);
                var data = new byte[((header[2] << 8) | header[3]) - 8];
                client.GetStream().ReadExactly(data);
                body.Write(data);
            }
            while ((header[1] & 0x01) == 0);
            type = header[0];
            return body.ToArray();
        }

        /// <summary>
        /// 把回复拆成 TDS 包发出
        /// </summary>
        void Send(byte[] data)
        {
            byte id = 1;
            for (int at = 0; ; at += 4088)
            {
                int n = Math.Min(4088, data.Length - at);
                bool last = at + n >= data.Length;
                client.GetStream().Write(new byte[] { 0x04, (byte)(last ? 1 : 0), (byte)((n + 8) >> 8), (byte)(n + 8), 0, 0, id++, 0 });
                client.GetStream().Write(data, at, n);
                if (last) break;
            }
        }

        /// <summary>
        /// LOGIN7：打开登录时指定的数据库，回复排序规则、LOGINACK 和 DONE
        /// </summary>
        void Login(byte[] msg)
        {
            string database = Encoding.Unicode.GetString(msg, BitConverter.ToUInt16(msg, 68), BitConverter.ToUInt16(msg, 70) * 2);
            // A database file that does not exist yet is created empty, since SQLite's default
            // open mode creates files, whereas SQL Server rejects a login naming a database that
            // does not exist.
            db = new SqliteConnection("Data Source=" + Path.Combine(dataDir, (database == "" ? "master" : database) + ".db"));
            db.Open();
            var w = new BinaryWriter(new MemoryStream());
            w.Write(new byte[] { 0xE3, 0x08, 0x00, 0x07, 0x05 });
            w.Write(Collation);
            w.Write((byte)0);
            string name = "stand-in";
            w.Write((byte)0xAD);
            w.Write((ushort)(10 + 2 * name.Length));
            w.Write(new byte[] { 0x01, 0x74, 0x00, 0x00, 0x04, (byte)name.Length });
            w.Write(Encoding.Unicode.GetBytes(name));
            w.Write(new byte[] { 15, 0, 0x07, 0xD0 });
            Done(w, 0xFD, 0, 0, 0);
            Send(((MemoryStream)w.BaseStream).ToArray());
        }

        /// <summary>
        /// RPC sp_executesql：第一个参数是语句，第二个是参数声明，其余是参数值
        /// </summary>
        void Rpc(byte[] msg)
        {
            // The procedure name or id in the request is never read, and the second parameter is
            // skipped, so SQL Server's conversion of values to the declared parameter types does
            // not happen here: each value reaches SQLite as ReadValue decoded it.
            int p = BitConverter.ToInt32(msg, 0) + 6;
            string sql = null;
            var parameters = new List<SqliteParameter>();
            for (int n = 0; p < msg.Length; n++)
            {
                string name = Encoding.Unicode.GetString(msg, p + 1, msg[p] * 2);
                p += 2 + msg[p] * 2;
                object value = ReadValue(msg, ref p);
                if (n == 0)
                {
                    sql = (string)value;
                }
                else if (n > 1)
                {
                    parameters.Add(new SqliteParameter(name, value ?? DBNull.Value));
                }
            }
            Execute(sql, parameters, true);
        }

        /// <summary>
        /// 读取一个参数的 TYPE_INFO 和值
        /// </summary>
        static object ReadValue(byte[] msg, ref int p)
        {
            byte type = msg[p++];
            switch (type)
            {
                case 0x26:
                case 0x68:
                case 0x6D:
                case 0x6F:
                case 0x24:
                    int len = msg[p + 1];
                    p += 2 + len;
                    if (len == 0) return null;
                    var b = msg.AsSpan(p - len, len).ToArray();
                    if (type == 0x68) return b[0] != 0;
                    if (type == 0x24) return new Guid(b);
                    if (type == 0x6D) return len == 4 ? BitConverter.ToSingle(b) : BitConverter.ToDouble(b);
                    if (type == 0x6F) return new DateTime(1900, 1, 1).AddDays(BitConverter.ToInt32(b)).AddTicks((long)Math.Round(BitConverter.ToUInt32(b, 4) * (TimeSpan.TicksPerSecond / 300.0)));
                    return len == 1 ? b[0] : len == 2 ? BitConverter.ToInt16(b) : len == 4 ? BitConverter.ToInt32(b) : (object)BitConverter.ToInt64(b);
                case 0x6A:
                case 0x6C:
                    byte scale = msg[p + 2];
                    len = msg[p + 3];
                    p += 4 + len;
                    if (len == 0) return null;
                    var m = new byte[16];
                    Array.Copy(msg, p - len + 1, m, 0, len - 1);
                    return new decimal(BitConverter.ToInt32(m, 0), BitConverter.ToInt32(m, 4), BitConverter.ToInt32(m, 8), msg[p - len] == 0, scale);
                case 0x63:
                    p += 9;
                    return Text(type, Chunk(msg, ref p, 4));
                default:
                    ushort max = BitConverter.ToUInt16(msg, p);
                    p += type == 0xA5 || type == 0xAD ? 2 : 7;
                    if (max != 0xFFFF) return Text(type, Chunk(msg, ref p, 2));
                    long total = BitConverter.ToInt64(msg, p);
                    p += 8;
                    if (total == -1) return null;
                    var all = new MemoryStream();
                    for (byte[] c; (c = Chunk(msg, ref p, 4)).Length > 0; ) all.Write(c);
                    return Text(type, all.ToArray());
            }
        }

        /// <summary>
        /// 读取带长度前缀的字节，全 1 的长度表示 NULL
        /// </summary>
        static byte[] Chunk(byte[] msg, ref int p, int size)
        {
            long len = size == 2 ? BitConverter.ToUInt16(msg, p) : BitConverter.ToUInt32(msg, p);
            p += size;
            if (len == (size == 2 ? 0xFFFF : 0xFFFFFFFF)) return null;
            p += (int)len;
            return msg.AsSpan(p - (int)len, (int)len).ToArray();
        }

        /// <summary>
        /// 按类型解码：N 类型为 UTF-16，其他字符类型为排序规则的代码页 936，二进制原样
        /// </summary>
        static object Text(byte type, byte[] bytes)
        {
            if (bytes == null || type == 0xA5 || type == 0xAD) return bytes;
            return (type == 0xE7 || type == 0x63 ? Encoding.Unicode : Encoding.GetEncoding(936)).GetString(bytes);
        }

        /// <summary>
        /// 把 T-SQL 改写成 SQLite 能执行的形式
        /// </summary>
        static string Translate(string sql)
        {
            // Only these rewrites are made; any other T-SQL that SQLite lacks, such as SELECT TOP,
            // passes through unchanged and fails here where SQL Server would run it.
            sql = Regex.Replace(sql, @"\bIF\s+OBJECT_ID\s*\([^)]*\)\s+IS\s+NULL\s+CREATE\s+TABLE\b", "CREATE TABLE IF NOT EXISTS", IgnoreCase);
            sql = Regex.Replace(sql, @"\bINT\s+IDENTITY\s*\(\s*\d+\s*,\s*\d+\s*\)\s+PRIMARY\s+KEY\b", "INTEGER PRIMARY KEY AUTOINCREMENT", IgnoreCase);
            sql = Regex.Replace(sql, @"\bDELETE\s+(?!FROM\b)", "DELETE FROM ", IgnoreCase);
            sql = Regex.Replace(sql, @"\bSCOPE_IDENTITY\s*\(\s*\)", "last_insert_rowid()", IgnoreCase);
            return Regex.Replace(sql, @"\bINSERT\s+(?!INTO\b)", "INSERT INTO ", IgnoreCase);
        }

        /// <summary>
        /// 执行语句，回复结果集、影响的行数或错误
        /// </summary>
        void Execute(string sql, List<SqliteParameter> parameters, bool rpc)
        {
            var w = new BinaryWriter(new MemoryStream());
            byte done = (byte)(rpc ? 0xFF : 0xFD);
            ushort more = (ushort)(rpc ? 1 : 0);
            try
            {
                using (var command = db.CreateCommand())
                {
                    command.CommandText = Translate(sql);
                    command.Parameters.AddRange(parameters);
                    using (var reader = command.ExecuteReader())
                    {
                        do
                        {
                            if (reader.FieldCount > 0)
                            {
                                Done(w, done, 0x11, 0xC1, WriteResult(w, reader));
                            }
                        }
                        while (reader.NextResult());
                        int affected = reader.RecordsAffected;
                        Done(w, done, (ushort)(more | (affected >= 0 ? 0x10 : 0)), 0xC5, Math.Max(affected, 0));
                    }
                }
            }
            catch (Exception e)
            {
                string message = e.Message;
                // Every failure, whatever its cause, is sent with the same fixed error number and
                // other fields plus SQLite's own message text, whereas SQL Server sends the number
                // and text of the specific error.
                w.Write((byte)0xAA);
                w.Write((ushort)(14 + 2 * message.Length));
                w.Write(50000);
                w.Write((byte)1);
                w.Write((byte)16);
                w.Write((ushort)message.Length);
                w.Write(Encoding.Unicode.GetBytes(message));
                w.Write((ushort)0);
                w.Write(1);
                Done(w, done, (ushort)(more | 0x02), 0, 0);
            }
            if (rpc)
            {
                Done(w, 0xFE, 0, 0, 0);
            }
            Send(((MemoryStream)w.BaseStream).ToArray());
        }

        /// <summary>
        /// 写出 DONE 类的令牌（DONE、DONEINPROC、DONEPROC）
        /// </summary>
        static void Done(BinaryWriter w, byte token, ushort status, ushort command, long count)
        {
            w.Write(token);
            w.Write(status);
            w.Write(command);
            w.Write(count);
        }

        /// <summary>
        /// 列类型的别名，归到下表中的类型
        /// </summary>
        static readonly Dictionary<string, string> Aliases = new Dictionary<string, string>
        {
            { "integer", "int" }, { "numeric", "decimal" }, { "money", "decimal" }, { "smallmoney", "decimal" },
            { "smalldatetime", "datetime" }, { "timestamp", "datetime" }, { "binary", "varbinary" }, { "image", "varbinary" }, { "blob", "varbinary" },
        };

        /// <summary>
        /// 各类型在 COLMETADATA 中的 TYPE_INFO；其他类型都按 nvarchar 回复
        /// </summary>
        static readonly Dictionary<string, byte[]> TypeInfos = new Dictionary<string, byte[]>
        {
            { "int", new byte[] { 0x26, 4 } }, { "bigint", new byte[] { 0x26, 8 } }, { "smallint", new byte[] { 0x26, 2 } },
            { "tinyint", new byte[] { 0x26, 1 } }, { "bit", new byte[] { 0x68, 1 } }, { "float", new byte[] { 0x6D, 8 } },
            { "real", new byte[] { 0x6D, 4 } }, { "decimal", new byte[] { 0x6A, 17, 38 } }, { "datetime", new byte[] { 0x6F, 8 } },
            { "uniqueidentifier", new byte[] { 0x24, 16 } }, { "varbinary", new byte[] { 0xA5, 0x40, 0x1F } },
            { "nvarchar", new byte[] { 0xE7, 0x40, 0x1F }.Concat(Collation).ToArray() },
        };

        /// <summary>
        /// 写出 COLMETADATA 和各行，列的类型取自声明的 SQL 类型；返回行数
        /// </summary>
        static long WriteResult(BinaryWriter w, SqliteDataReader reader)
        {
            var rows = new List<object[]>();
            var types = new string[reader.FieldCount];
            while (reader.Read())
            {
                var row = new object[reader.FieldCount];
                reader.GetValues(row);
                rows.Add(row);
                for (int i = 0; i < types.Length; i++)
                {
                    types[i] ??= row[i] is DBNull ? null : reader.GetDataTypeName(i).ToLowerInvariant();
                }
            }
            w.Write((byte)0x81);
            w.Write((ushort)types.Length);
            var scales = new byte[types.Length];
            for (int i = 0; i < types.Length; i++)
            {
                string type = types[i] ?? reader.GetDataTypeName(i).ToLowerInvariant();
                type = Aliases.GetValueOrDefault(type, type);
                // Names found in neither table are reported as nvarchar, so a column declared
                // TEXT, for instance, reaches the client as nvarchar rather than as the text type
                // SQL Server reports.
                types[i] = TypeInfos.ContainsKey(type) ? type : "nvarchar";
                w.Write(new byte[] { 0, 0, 0, 0, 0x09, 0x00 });
                w.Write(TypeInfos[types[i]]);
                if (types[i] == "decimal")
                {
                    // The scale sent is the largest scale among this result's non-null values, 0
                    // when there are none, rather than the declared scale SQL Server reports, so
                    // it can differ between queries on the same column.
                    scales[i] = rows.Where(r => !(r[i] is DBNull)).Select(r => Convert.ToDecimal(r[i], CultureInfo.InvariantCulture).Scale).DefaultIfEmpty((byte)0).Max();
                    w.Write(scales[i]);
                }
                w.Write((byte)reader.GetName(i).Length);
                w.Write(Encoding.Unicode.GetBytes(reader.GetName(i)));
            }
            foreach (var row in rows)
            {
                w.Write((byte)0xD1);
                for (int i = 0; i < types.Length; i++)
                {
                    WriteValue(w, types[i], scales[i], row[i]);
                }
            }
            return rows.Count;
        }

        /// <summary>
        /// 按列的类型写出一个值
        /// </summary>
        static void WriteValue(BinaryWriter w, string type, byte scale, object value)
        {
            var invariant = CultureInfo.InvariantCulture;
            bool isNull = value is DBNull;
            if (type == "nvarchar" || type == "varbinary")
            {
                byte[] bytes = isNull ? new byte[0] : value as byte[] ?? Encoding.Unicode.GetBytes(Convert.ToString(value, invariant));
                w.Write((ushort)(isNull ? 0xFFFF : bytes.Length));
                w.Write(bytes);
                return;
            }
            if (isNull)
            {
                w.Write((byte)0);
                return;
            }
            switch (type)
            {
                case "bit":
                    w.Write((byte)1);
                    w.Write(Convert.ToBoolean(value, invariant));
                    break;
                case "float":
                    w.Write((byte)8);
                    w.Write(Convert.ToDouble(value, invariant));
                    break;
                case "real":
                    w.Write((byte)4);
                    w.Write(Convert.ToSingle(value, invariant));
                    break;
                case "datetime":
                    var time = Convert.ToDateTime(value, invariant);
                    w.Write((byte)8);
                    w.Write((time.Date - new DateTime(1900, 1, 1)).Days);
                    w.Write((uint)Math.Round(time.TimeOfDay.Ticks / (TimeSpan.TicksPerSecond / 300.0)));
                    break;
                case "uniqueidentifier":
                    w.Write((byte)16);
                    w.Write((value is byte[] b ? new Guid(b) : Guid.Parse((string)value)).ToByteArray());
                    break;
                case "decimal":
                    var number = SqlDecimal.ConvertToPrecScale(new SqlDecimal(Convert.ToDecimal(value, invariant)), 38, scale);
                    w.Write((byte)17);
                    w.Write(number.IsPositive);
                    foreach (int part in number.Data)
                    {
                        w.Write(part);
                    }
                    break;
                default:
                    int size = TypeInfos[type][1];
                    w.Write((byte)size);
                    w.Write(BitConverter.GetBytes(Convert.ToInt64(value, invariant)), 0, size);
                    break;
            }
        }
    }
}
