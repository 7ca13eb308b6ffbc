// Stand-in for SQL Server (host): the part of the TDS protocol that System.Data.SqlClient sends - pre-login,
// login, SQL batches, RPC (sp_executesql), transaction manager requests - answered from PostgreSQL through TSqlRunner.
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Text;

namespace Meldavel.StandIn.SqlServer
{
    /// <summary>A value of a T-SQL variable or parameter: the value, its PostgreSQL type and, for RPC parameters, the TDS type.</summary>
    public class SqlValue
    {
        public object Value;
        public string PgType;
        public TdsType Type;
        public bool Output;
        public SqlValue(object value, string pgType) { Value = value; PgType = pgType; }
    }

    /// <summary>A TDS TYPE_INFO: the type byte and its length, precision, scale and collation.</summary>
    /// <summary>A table-valued parameter: its rows, and its columns' names from the table type (CREATE TYPE ... AS TABLE).</summary>
    public class TableValue
    {
        public string TypeName;
        public List<string> Names;
        public List<string> PgTypes;
        public List<object[]> Rows = new List<object[]>();
    }

    public class TdsType
    {
        public byte Id; public int MaxLength; public byte Precision; public byte Scale; public byte[] Collation;
        public string TypeName; public List<TdsType> Columns;
        public bool IsPlp { get { return (Id == 0xE7 || Id == 0xA7 || Id == 0xA5 || Id == 0xEF || Id == 0xAF || Id == 0xAD) && MaxLength == 0xFFFF; } }
        public bool IsText { get { return Id == 0xE7 || Id == 0xEF || Id == 0xA7 || Id == 0xAF || Id == 0x63 || Id == 0x23; } }
        public bool IsUnicode { get { return Id == 0xE7 || Id == 0xEF || Id == 0x63; } }
    }

    /// <summary>One client connection: reads TDS messages and writes the answers.</summary>
    public class TdsSession
    {
        /// <summary>
        /// One fixed collation is sent for every result string column and for the login's collation
        /// change, whereas SQL Server sends the collation of the database or of each column.
        /// </summary>
        public static readonly byte[] Collation = { 0x09, 0x04, 0xD0, 0x00, 0x34 };
        private static readonly DateTime sqlEpoch = new DateTime(1900, 1, 1);
        private readonly Stream stream;
        private readonly TSqlRunner runner;
        private int packetSize = 4096;
        private MemoryStream output = new MemoryStream();

        public TdsSession(Stream stream, TSqlRunner runner) { this.stream = stream; this.runner = runner; }

        public void Run()
        {
            byte type, status;
            byte[] message;
            while ((message = ReadMessage(out type, out status)) != null)
            {
                if ((status & 0x08) != 0 || (status & 0x10) != 0) { runner.Reset(); }
                switch (type)
                {
                    case 0x12: PreLogin(); break;
                    case 0x10: Login(message); break;
                    case 0x01: Batch(message); break;
                    case 0x03: Rpc(message); break;
                    case 0x0E: TransactionManager(message); break;
                    case 0x06: Done(0xFD, 0x20, 0, 0); Flush(); break;
                    default: throw new InvalidDataException("TDS message type " + type + " is not supported");
                }
            }
        }

        // ---- messages -------------------------------------------------------------------------------------------

        private byte[] ReadMessage(out byte type, out byte status)
        {
            MemoryStream message = new MemoryStream();
            type = 0; status = 0;
            byte[] header = new byte[8];
            while (true)
            {
                if (!ReadFully(header, 8)) { return null; }
                if (message.Length == 0) { type = header[0]; status = header[1]; }
                int length = (header[2] << 8) | header[3];
                byte[] body = new byte[length - 8];
                if (!ReadFully(body, body.Length)) { return null; }
                message.Write(body, 0, body.Length);
                if ((header[1] & 0x01) != 0) { return message.ToArray(); }
            }
        }

        private bool ReadFully(byte[] buffer, int count)
        {
            int read = 0;
            while (read < count)
            {
                int n = stream.Read(buffer, read, count - read);
                if (n <= 0) { return false; }
                read += n;
            }
            return true;
        }

        private void Flush()
        {
            byte[] data = output.ToArray();
            output = new MemoryStream();
            int offset = 0, packetId = 1;
            do
            {
                int chunk = Math.Min(packetSize - 8, data.Length - offset);
                bool last = offset + chunk >= data.Length;
                // Bytes 4 and 5 of every packet header, the SPID, are always zero here, while SQL
                // Server puts the session's process id there.
                byte[] header = { 0x04, (byte)(last ? 1 : 0), (byte)((chunk + 8) >> 8), (byte)(chunk + 8), 0, 0, (byte)packetId++, 0 };
                stream.Write(header, 0, 8);
                stream.Write(data, offset, chunk);
                offset += chunk;
            } while (offset < data.Length);
            stream.Flush();
        }

        private void PreLogin()
        {
            // VERSION, ENCRYPTION (not supported: nothing is encrypted), INSTOPT, THREADID, MARS (off)
            byte[][] options = { new byte[] { 15, 0, 0x07, 0xD0, 0, 0 }, new byte[] { 0x02 }, new byte[] { 0 }, new byte[0], new byte[] { 0 } };
            int offset = options.Length * 5 + 1;
            for (int i = 0; i < options.Length; i++)
            {
                output.WriteByte((byte)i); WriteUInt16BE(offset); WriteUInt16BE(options[i].Length);
                offset += options[i].Length;
            }
            output.WriteByte(0xFF);
            foreach (byte[] option in options) { output.Write(option, 0, option.Length); }
            Flush();
        }

        /// <summary>
        /// Any login succeeds here, because the user name and password in the login record are
        /// never read; SQL Server checks the credentials and answers a bad login with an error
        /// instead of a LOGINACK.
        /// </summary>
        private void Login(byte[] message)
        {
            int requested = BitConverter.ToInt32(message, 8);
            packetSize = requested >= 512 && requested <= 32767 ? requested : 4096;
            runner.Open();
            // The database change always reports the same fixed database name, whatever database
            // the login record asked for; SQL Server reports the database named in the login or
            // the login's default database.
            EnvChange(1, "Fennetix", "master");
            EnvChange(7, Collation, new byte[0]);
            EnvChange(4, packetSize.ToString(), "4096");
            byte[] name = Encoding.Unicode.GetBytes("Microsoft SQL Server");
            output.WriteByte(0xAD);
            WriteUInt16(1 + 4 + 1 + name.Length + 4);
            output.WriteByte(1);
            output.Write(new byte[] { 0x74, 0x00, 0x00, 0x04 }, 0, 4);
            output.WriteByte((byte)(name.Length / 2)); output.Write(name, 0, name.Length);
            output.Write(new byte[] { 15, 0, 0x07, 0xD0 }, 0, 4);
            Done(0xFD, 0, 0, 0);
            Flush();
        }

        private static int SkipHeaders(byte[] message)
        {
            return BitConverter.ToInt32(message, 0);
        }

        private void Batch(byte[] message)
        {
            int start = SkipHeaders(message);
            string sql = Encoding.Unicode.GetString(message, start, message.Length - start);
            Execute(sql, new Dictionary<string, SqlValue>(StringComparer.OrdinalIgnoreCase), false);
            Flush();
        }

        private void Rpc(byte[] message)
        {
            int pos = SkipHeaders(message);
            while (pos < message.Length)
            {
                int nameLength = BitConverter.ToUInt16(message, pos); pos += 2;
                string procedure;
                // Only procedure id 10 is given a name. Any other id, such as those of sp_prepare
                // or sp_prepexec, becomes "proc" plus the number and is run as an ordinary exec,
                // whereas SQL Server runs those built-in procedures.
                if (nameLength == 0xFFFF) { procedure = BitConverter.ToUInt16(message, pos) == 10 ? "sp_executesql" : "proc" + BitConverter.ToUInt16(message, pos); pos += 2; }
                else { procedure = Encoding.Unicode.GetString(message, pos, nameLength * 2); pos += nameLength * 2; }
                pos += 2; // option flags
                List<KeyValuePair<string, SqlValue>> parameters = new List<KeyValuePair<string, SqlValue>>();
                while (pos < message.Length && message[pos] != 0xFF && message[pos] != 0x80)
                {
                    int length = message[pos++];
                    string name = Encoding.Unicode.GetString(message, pos, length * 2); pos += length * 2;
                    byte status = message[pos++];
                    TdsType type = ReadType(message, ref pos);
                    SqlValue value = new SqlValue(ReadValue(message, ref pos, type), PgTypeOf(type)) { Type = type, Output = (status & 0x01) != 0 };
                    parameters.Add(new KeyValuePair<string, SqlValue>(name, value));
                }
                RunProcedure(procedure, parameters, pos >= message.Length);
                if (pos < message.Length) { pos++; }
            }
            Flush();
        }

        private void RunProcedure(string procedure, List<KeyValuePair<string, SqlValue>> parameters, bool last)
        {
            Dictionary<string, SqlValue> variables = new Dictionary<string, SqlValue>(StringComparer.OrdinalIgnoreCase);
            string sql;
            if (procedure == "sp_executesql")
            {
                sql = (string)parameters[0].Value.Value;
                // The second sp_executesql argument, the parameter declaration list, is skipped,
                // so each variable keeps the type it was sent with; SQL Server types the
                // parameters from that declaration.
                foreach (KeyValuePair<string, SqlValue> parameter in parameters.Skip(2)) { variables[parameter.Key] = parameter.Value; }
            }
            else
            {
                foreach (KeyValuePair<string, SqlValue> parameter in parameters) { variables[parameter.Key] = parameter.Value; }
                sql = "exec " + procedure + " " + string.Join(", ", parameters.Select(p => p.Key + " = " + p.Key));
            }
            bool failed = Execute(sql, variables, true);
            if (!failed)
            {
                // The RETURNSTATUS token always carries 0 here, while SQL Server returns the
                // procedure's RETURN value.
                output.WriteByte(0x79); WriteInt32(0);
                int ordinal = 0;
                foreach (KeyValuePair<string, SqlValue> parameter in parameters)
                {
                    if (parameter.Value.Output) { ReturnValue(ordinal, parameter.Key, variables[parameter.Key]); }
                    ordinal++;
                }
            }
            Done(0xFE, (ushort)(failed ? 0x02 : 0) | (last ? 0 : 0x01), 0, 0);
        }

        private void TransactionManager(byte[] message)
        {
            int pos = SkipHeaders(message);
            int request = BitConverter.ToUInt16(message, pos);
            try
            {
                // For a begin request, the isolation level byte before the name is stepped over
                // and never applied, unlike SQL Server, which starts the transaction at that
                // level.
                int nameAt = pos + 2 + (request == 5 ? 1 : 0);
                // SqlClient sends the name's length in bytes, not in characters
                string name = nameAt < message.Length ? Encoding.Unicode.GetString(message, nameAt + 1, message[nameAt]) : "";
                // Requests other than 5, 7, 8 and 9, such as propagating or promoting a
                // distributed transaction, do nothing here and still answer with a plain DONE; SQL
                // Server carries them out.
                if (request == 5) { byte[] id = runner.Begin(); EnvChange(8, id, new byte[0]); }
                else if (request == 7) { byte[] id = runner.Commit(); EnvChange(9, new byte[0], id); }
                else if (request == 8 && name.Length > 0) { runner.Savepoint(name, true); }
                else if (request == 8) { byte[] id = runner.Rollback(); EnvChange(10, new byte[0], id); }
                else if (request == 9) { runner.Savepoint(name, false); }
                Done(0xFD, 0, 0, 0);
            }
            catch (Exception e)
            {
                Error(e.Message);
                Done(0xFD, 0x02, 0, 0);
            }
            Flush();
        }

        /// <summary>Runs a batch, writing each result and count; an error ends the batch. Returns true when it failed.</summary>
        private bool Execute(string sql, Dictionary<string, SqlValue> variables, bool inProcedure)
        {
            byte done = inProcedure ? (byte)0xFF : (byte)0xFD;
            try
            {
                runner.Run(sql, variables, result =>
                {
                    if (result.Columns != null) { Rows(result); }
                    Done(done, 0x01 | 0x10, result.Columns != null ? 0xC1 : result.Command, result.Count);
                });
            }
            catch (Exception e)
            {
                Error(e is TSqlException ? e.Message : e.GetBaseException().Message, e is TSqlException ? ((TSqlException)e).Number : 50000);
                if (!inProcedure) { Done(0xFD, 0x02, 0, 0); }
                return true;
            }
            if (!inProcedure) { Done(0xFD, 0, 0, 0); }
            return false;
        }

        // ---- tokens --------------------------------------------------------------------------------------------

        private void Done(byte token, int status, int command, long count)
        {
            output.WriteByte(token); WriteUInt16(status); WriteUInt16(command);
            output.Write(BitConverter.GetBytes(count), 0, 8);
        }

        private void EnvChange(byte type, string newValue, string oldValue)
        {
            byte[] n = Encoding.Unicode.GetBytes(newValue), o = Encoding.Unicode.GetBytes(oldValue);
            output.WriteByte(0xE3); WriteUInt16(3 + n.Length + o.Length); output.WriteByte(type);
            output.WriteByte((byte)newValue.Length); output.Write(n, 0, n.Length);
            output.WriteByte((byte)oldValue.Length); output.Write(o, 0, o.Length);
        }

        private void EnvChange(byte type, byte[] newValue, byte[] oldValue)
        {
            output.WriteByte(0xE3); WriteUInt16(3 + newValue.Length + oldValue.Length); output.WriteByte(type);
            output.WriteByte((byte)newValue.Length); output.Write(newValue, 0, newValue.Length);
            output.WriteByte((byte)oldValue.Length); output.Write(oldValue, 0, oldValue.Length);
        }

        private void Error(string message, int number = 50000)
        {
            byte[] text = Encoding.Unicode.GetBytes(message), server = Encoding.Unicode.GetBytes("localhost");
            output.WriteByte(0xAA);
            WriteUInt16(4 + 1 + 1 + 2 + text.Length + 1 + server.Length + 1 + 4);
            WriteInt32(number); output.WriteByte(1); output.WriteByte(16);
            WriteUInt16(message.Length); output.Write(text, 0, text.Length);
            output.WriteByte((byte)(server.Length / 2)); output.Write(server, 0, server.Length);
            output.WriteByte(0); WriteInt32(1);
        }

        private void ReturnValue(int ordinal, string name, SqlValue value)
        {
            byte[] n = Encoding.Unicode.GetBytes(name);
            output.WriteByte(0xAC); WriteUInt16(ordinal);
            output.WriteByte((byte)name.Length); output.Write(n, 0, n.Length);
            output.WriteByte(0x01); WriteInt32(0); WriteUInt16(0);
            TdsType type = value.Type;
            if (type.Id == 0x63 || type.Id == 0x23) { type = new TdsType { Id = 0xE7, MaxLength = 0xFFFF, Collation = Collation }; }
            else if (type.Id == 0x22) { type = new TdsType { Id = 0xA5, MaxLength = 0xFFFF }; }
            WriteType(type);
            WriteValue(type, value.Value);
        }

        private void Rows(TSqlResult result)
        {
            List<TdsType> types = result.Columns.Select((c, i) => ColumnType(c.Value, result.Rows.Select(r => r[i]))).ToList();
            output.WriteByte(0x81); WriteUInt16(types.Count);
            for (int i = 0; i < types.Count; i++)
            {
                // Every column is flagged nullable with updatability unknown, whatever its
                // definition, while SQL Server sets these flags from the column itself.
                WriteInt32(0); WriteUInt16(0x01 | 0x08);
                WriteType(types[i]);
                string name = result.Columns[i].Key;
                output.WriteByte((byte)name.Length);
                byte[] bytes = Encoding.Unicode.GetBytes(name); output.Write(bytes, 0, bytes.Length);
            }
            foreach (object[] row in result.Rows)
            {
                output.WriteByte(0xD1);
                for (int i = 0; i < types.Count; i++) { WriteValue(types[i], row[i]); }
            }
        }

        /// <summary>The TDS type of a result column from its PostgreSQL type, sized to its values.</summary>
        private static TdsType ColumnType(string pgType, IEnumerable<object> values)
        {
            // The metadata comes from the PostgreSQL result type and the values actually returned,
            // not from a declared column. Numeric is always precision 38 with the largest scale
            // seen, and any unlisted type becomes nvarchar of 4000 characters or max. Both
            // timestamp kinds become datetime, so any offset is lost. SQL Server reports each
            // column's declared type and size.
            switch (pgType)
            {
                case "smallint": return new TdsType { Id = 0x26, MaxLength = 2 };
                case "integer": return new TdsType { Id = 0x26, MaxLength = 4 };
                case "bigint": return new TdsType { Id = 0x26, MaxLength = 8 };
                case "boolean": return new TdsType { Id = 0x68, MaxLength = 1 };
                case "real": return new TdsType { Id = 0x6D, MaxLength = 4 };
                case "double precision": return new TdsType { Id = 0x6D, MaxLength = 8 };
                case "numeric":
                    int scale = values.OfType<decimal>().Select(d => (decimal.GetBits(d)[3] >> 16) & 0xFF).DefaultIfEmpty(0).Max();
                    return new TdsType { Id = 0x6A, MaxLength = 17, Precision = 38, Scale = (byte)scale };
                case "timestamp without time zone":
                case "timestamp with time zone": return new TdsType { Id = 0x6F, MaxLength = 8 };
                case "date": return new TdsType { Id = 0x28 };
                case "time without time zone": return new TdsType { Id = 0x29, Scale = 7 };
                case "uuid": return new TdsType { Id = 0x24, MaxLength = 16 };
                case "bytea":
                    return new TdsType { Id = 0xA5, MaxLength = values.OfType<byte[]>().Any(b => b.Length > 8000) ? 0xFFFF : 8000 };
                default:
                    return new TdsType { Id = 0xE7, MaxLength = values.Any(v => v != null && v != DBNull.Value && Convert.ToString(v).Length > 4000) ? 0xFFFF : 8000, Collation = Collation };
            }
        }

        private void WriteType(TdsType type)
        {
            output.WriteByte(type.Id);
            switch (type.Id)
            {
                case 0x26: case 0x68: case 0x6D: case 0x6E: case 0x6F: case 0x24: output.WriteByte((byte)type.MaxLength); break;
                case 0x6A: case 0x6C: output.WriteByte((byte)type.MaxLength); output.WriteByte(type.Precision); output.WriteByte(type.Scale); break;
                case 0x29: case 0x2A: case 0x2B: output.WriteByte(type.Scale); break;
                case 0xE7: case 0xEF: case 0xA7: case 0xAF: WriteUInt16(type.MaxLength); output.Write(type.Collation ?? Collation, 0, 5); break;
                case 0xA5: case 0xAD: WriteUInt16(type.MaxLength); break;
            }
        }

        private void WriteValue(TdsType type, object value)
        {
            bool isNull = value == null || value == DBNull.Value;
            switch (type.Id)
            {
                case 0x26:
                    if (isNull) { output.WriteByte(0); return; }
                    output.WriteByte((byte)type.MaxLength);
                    long number = Convert.ToInt64(value);
                    for (int i = 0; i < type.MaxLength; i++) { output.WriteByte((byte)(number >> (8 * i))); }
                    return;
                case 0x68:
                    if (isNull) { output.WriteByte(0); return; }
                    output.WriteByte(1); output.WriteByte((byte)(Convert.ToBoolean(value) ? 1 : 0)); return;
                case 0x6D:
                    if (isNull) { output.WriteByte(0); return; }
                    output.WriteByte((byte)type.MaxLength);
                    byte[] real = type.MaxLength == 4 ? BitConverter.GetBytes(Convert.ToSingle(value)) : BitConverter.GetBytes(Convert.ToDouble(value));
                    output.Write(real, 0, real.Length); return;
                case 0x6E:
                    if (isNull) { output.WriteByte(0); return; }
                    long money = (long)Math.Round(Convert.ToDecimal(value) * 10000);
                    output.WriteByte(8); WriteInt32((int)(money >> 32)); WriteInt32((int)money); return;
                case 0x6A: case 0x6C:
                    if (isNull) { output.WriteByte(0); return; }
                    decimal d = Math.Round(Convert.ToDecimal(value), type.Scale);
                    int current = (decimal.GetBits(d)[3] >> 16) & 0xFF;
                    if (current < type.Scale) { d = d * new decimal(1, 0, 0, false, (byte)(type.Scale - current)); }
                    int[] bits = decimal.GetBits(d);
                    output.WriteByte(17); output.WriteByte((byte)(bits[3] < 0 ? 0 : 1));
                    WriteInt32(bits[0]); WriteInt32(bits[1]); WriteInt32(bits[2]); WriteInt32(0); return;
                case 0x6F:
                    if (isNull) { output.WriteByte(0); return; }
                    DateTime dt = Convert.ToDateTime(value);
                    output.WriteByte(8); WriteInt32((dt.Date - sqlEpoch).Days);
                    WriteInt32((int)Math.Round(dt.TimeOfDay.Ticks * 300.0 / TimeSpan.TicksPerSecond)); return;
                case 0x28:
                    if (isNull) { output.WriteByte(0); return; }
                    output.WriteByte(3); WriteDays(Convert.ToDateTime(value)); return;
                case 0x29: case 0x2A:
                    if (isNull) { output.WriteByte(0); return; }
                    TimeSpan time = value is TimeSpan ? (TimeSpan)value : Convert.ToDateTime(value).TimeOfDay;
                    output.WriteByte((byte)(type.Id == 0x29 ? 5 : 8));
                    long ticks = time.Ticks / (long)Math.Pow(10, 7 - type.Scale);
                    for (int i = 0; i < 5; i++) { output.WriteByte((byte)(ticks >> (8 * i))); }
                    if (type.Id == 0x2A) { WriteDays(Convert.ToDateTime(value)); }
                    return;
                case 0x24:
                    if (isNull) { output.WriteByte(0); return; }
                    output.WriteByte(16); output.Write((value is Guid ? (Guid)value : new Guid(Convert.ToString(value))).ToByteArray(), 0, 16); return;
                case 0xA5: case 0xAD:
                    WriteBytes(type, isNull ? null : value as byte[] ?? Encoding.Unicode.GetBytes(Convert.ToString(value))); return;
                default:
                    string text = isNull ? null : value is byte[] ? Encoding.UTF8.GetString((byte[])value) : value is bool ? ((bool)value ? "1" : "0")
                        : value is IFormattable ? ((IFormattable)value).ToString(null, System.Globalization.CultureInfo.InvariantCulture) : Convert.ToString(value);
                    WriteBytes(type, text == null ? null : type.IsUnicode ? Encoding.Unicode.GetBytes(text) : Encoding.GetEncoding(1252).GetBytes(text)); return;
            }
        }

        private void WriteBytes(TdsType type, byte[] bytes)
        {
            if (!type.IsPlp)
            {
                if (bytes == null) { WriteUInt16(0xFFFF); return; }
                WriteUInt16(bytes.Length); output.Write(bytes, 0, bytes.Length); return;
            }
            if (bytes == null) { output.Write(BitConverter.GetBytes(ulong.MaxValue), 0, 8); return; }
            output.Write(BitConverter.GetBytes((long)bytes.Length), 0, 8);
            if (bytes.Length > 0) { WriteInt32(bytes.Length); output.Write(bytes, 0, bytes.Length); }
            WriteInt32(0);
        }

        private void WriteDays(DateTime value)
        {
            int days = (value.Date - DateTime.MinValue).Days;
            output.WriteByte((byte)days); output.WriteByte((byte)(days >> 8)); output.WriteByte((byte)(days >> 16));
        }

        private void WriteUInt16(int value) { output.WriteByte((byte)value); output.WriteByte((byte)(value >> 8)); }
        private void WriteUInt16BE(int value) { output.WriteByte((byte)(value >> 8)); output.WriteByte((byte)value); }
        private void WriteInt32(int value) { output.Write(BitConverter.GetBytes(value), 0, 4); }

        // ---- parameters ----------------------------------------------------------------------------------------

        private static TdsType ReadType(byte[] m, ref int pos)
        {
            TdsType type = new TdsType { Id = m[pos++] };
            switch (type.Id)
            {
                case 0x26: case 0x68: case 0x6D: case 0x6E: case 0x6F: case 0x24: type.MaxLength = m[pos++]; break;
                case 0x6A: case 0x6C: type.MaxLength = m[pos++]; type.Precision = m[pos++]; type.Scale = m[pos++]; break;
                case 0x29: case 0x2A: case 0x2B: type.Scale = m[pos++]; break;
                case 0xE7: case 0xEF: case 0xA7: case 0xAF:
                    type.MaxLength = BitConverter.ToUInt16(m, pos); pos += 2;
                    type.Collation = m.Skip(pos).Take(5).ToArray(); pos += 5; break;
                case 0xA5: case 0xAD: type.MaxLength = BitConverter.ToUInt16(m, pos); pos += 2; break;
                case 0x63: case 0x23: type.MaxLength = BitConverter.ToInt32(m, pos); pos += 4; type.Collation = m.Skip(pos).Take(5).ToArray(); pos += 5; break;
                case 0x22: type.MaxLength = BitConverter.ToInt32(m, pos); pos += 4; break;
                case 0xF3:
                    for (int part = 0; part < 3; part++) { type.TypeName = Encoding.Unicode.GetString(m, pos + 1, m[pos] * 2); pos += 1 + m[pos] * 2; }
                    int count = BitConverter.ToUInt16(m, pos); pos += 2;
                    type.Columns = new List<TdsType>();
                    for (int i = 0; count != 0xFFFF && i < count; i++)
                    {
                        pos += 6;
                        type.Columns.Add(ReadType(m, ref pos));
                        pos += 1 + m[pos] * 2;
                    }
                    while (m[pos] != 0)
                    {
                        int entries = BitConverter.ToUInt16(m, pos + 1);
                        pos += 3 + entries * (m[pos] == 0x10 ? 3 : 2);
                    }
                    pos++;
                    break;
                case 0x30: type.MaxLength = 1; break;
                case 0x32: type.MaxLength = 1; break;
                case 0x34: type.MaxLength = 2; break;
                case 0x38: case 0x3B: type.MaxLength = 4; break;
                case 0x7F: case 0x3E: case 0x3D: type.MaxLength = 8; break;
                // Parameter types not listed here, such as sql_variant, xml or CLR user-defined
                // types, throw out of Run and end the session, whereas SQL Server accepts them.
                default: throw new InvalidDataException("TDS parameter type 0x" + type.Id.ToString("X2") + " is not supported");
            }
            return type;
        }

        private static object ReadValue(byte[] m, ref int pos, TdsType type)
        {
            int length;
            switch (type.Id)
            {
                case 0x30: case 0x32: case 0x34: case 0x38: case 0x7F: case 0x3E: case 0x3B: case 0x3D: length = type.MaxLength; break;
                case 0xE7: case 0xEF: case 0xA7: case 0xAF: case 0xA5: case 0xAD:
                    byte[] bytes = type.IsPlp ? ReadPlp(m, ref pos) : ReadShortBytes(m, ref pos);
                    return bytes == null ? null : type.Id == 0xA5 || type.Id == 0xAD ? (object)bytes
                        : type.IsUnicode ? Encoding.Unicode.GetString(bytes) : Encoding.GetEncoding(1252).GetString(bytes);
                case 0xF3:
                    TableValue table = new TableValue { TypeName = type.TypeName, PgTypes = type.Columns.Select(PgTypeOf).ToList() };
                    while (m[pos++] == 0x01)
                    {
                        object[] row = new object[type.Columns.Count];
                        for (int i = 0; i < row.Length; i++) { row[i] = ReadValue(m, ref pos, type.Columns[i]); }
                        table.Rows.Add(row);
                    }
                    return table;
                case 0x63: case 0x23: case 0x22:
                    length = BitConverter.ToInt32(m, pos); pos += 4;
                    if (length < 0) { return null; }
                    byte[] text = m.Skip(pos).Take(length).ToArray(); pos += length;
                    return type.Id == 0x22 ? (object)text : type.Id == 0x63 ? Encoding.Unicode.GetString(text) : Encoding.GetEncoding(1252).GetString(text);
                default: length = m[pos++]; break;
            }
            if (length == 0) { return null; }
            int p = pos;
            pos += length;
            switch (type.Id)
            {
                case 0x26: case 0x30: case 0x34: case 0x38: case 0x7F:
                    return length == 1 ? (object)(int)m[p] : length == 2 ? (object)(int)BitConverter.ToInt16(m, p) : length == 4 ? (object)BitConverter.ToInt32(m, p) : BitConverter.ToInt64(m, p);
                case 0x68: case 0x32: return m[p] != 0;
                case 0x6D: case 0x3E: case 0x3B: return length == 4 ? (double)BitConverter.ToSingle(m, p) : BitConverter.ToDouble(m, p);
                case 0x6E: return length == 4 ? BitConverter.ToInt32(m, p) / 10000m : (((long)BitConverter.ToInt32(m, p) << 32) | BitConverter.ToUInt32(m, p + 4)) / 10000m;
                case 0x6A: case 0x6C:
                    int[] parts = new int[4];
                    for (int i = 0; i < (length - 1) / 4; i++) { parts[i] = BitConverter.ToInt32(m, p + 1 + 4 * i); }
                    return new decimal(parts[0], parts[1], parts[2], m[p] == 0, type.Scale);
                case 0x6F: case 0x3D:
                    if (length == 4) { return sqlEpoch.AddDays(BitConverter.ToUInt16(m, p)).AddMinutes(BitConverter.ToUInt16(m, p + 2)); }
                    return sqlEpoch.AddDays(BitConverter.ToInt32(m, p)).AddTicks((long)Math.Round(BitConverter.ToUInt32(m, p + 4) * (TimeSpan.TicksPerSecond / 300.0)));
                case 0x24: return new Guid(m.Skip(p).Take(16).ToArray());
                case 0x28: return DateTime.MinValue.AddDays(m[p] | (m[p + 1] << 8) | (m[p + 2] << 16));
                case 0x29: case 0x2A: case 0x2B:
                    int timeLength = type.Scale <= 2 ? 3 : type.Scale <= 4 ? 4 : 5;
                    long ticks = 0;
                    for (int i = timeLength - 1; i >= 0; i--) { ticks = (ticks << 8) | m[p + i]; }
                    TimeSpan time = TimeSpan.FromTicks(ticks * (long)Math.Pow(10, 7 - type.Scale));
                    if (type.Id == 0x29) { return time; }
                    int q = p + timeLength;
                    return DateTime.MinValue.AddDays(m[q] | (m[q + 1] << 8) | (m[q + 2] << 16)).Add(time);
            }
            throw new InvalidDataException("TDS parameter type 0x" + type.Id.ToString("X2") + " is not supported");
        }

        private static byte[] ReadShortBytes(byte[] m, ref int pos)
        {
            int length = BitConverter.ToUInt16(m, pos); pos += 2;
            if (length == 0xFFFF) { return null; }
            byte[] bytes = m.Skip(pos).Take(length).ToArray(); pos += length;
            return bytes;
        }

        private static byte[] ReadPlp(byte[] m, ref int pos)
        {
            ulong total = BitConverter.ToUInt64(m, pos); pos += 8;
            if (total == ulong.MaxValue) { return null; }
            MemoryStream bytes = new MemoryStream();
            while (true)
            {
                int chunk = BitConverter.ToInt32(m, pos); pos += 4;
                if (chunk == 0) { return bytes.ToArray(); }
                bytes.Write(m, pos, chunk); pos += chunk;
            }
        }

        /// <summary>The PostgreSQL type that a parameter of this TDS type becomes; text stays untyped, as T-SQL converts it.</summary>
        private static string PgTypeOf(TdsType type)
        {
            switch (type.Id)
            {
                case 0x26: case 0x30: case 0x34: case 0x38: case 0x7F: return type.MaxLength == 8 ? "bigint" : "integer";
                case 0x68: case 0x32: return "boolean";
                case 0x6D: case 0x3E: case 0x3B: return "double precision";
                case 0x6E: case 0x6A: case 0x6C: return "numeric";
                case 0x6F: case 0x3D: case 0x2A: case 0x2B: return "timestamp";
                case 0x28: return "date";
                case 0x29: return "time";
                case 0x24: return "uuid";
                case 0xA5: case 0xAD: case 0x22: return "bytea";
                case 0xF3: return "table";
                default: return "text";
            }
        }
    }
}
