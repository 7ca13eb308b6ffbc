// Stand-in for SQL Server (host): runs T-SQL batches on one PostgreSQL connection - the batch's control flow
// (DECLARE, SET, SELECT @v =, IF, WHILE, BEGIN...END, EXEC of procedures) here, every statement in PostgreSQL.
using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.Linq;
using Npgsql;

namespace Meldavel.StandIn.SqlServer
{
    /// <summary>What one statement gave: a result set (Columns: name and PostgreSQL type, Rows) or a count.</summary>
    public class TSqlResult
    {
        public List<KeyValuePair<string, string>> Columns;
        public List<object[]> Rows;
        public long Count;
        public int Command;
    }

    /// <summary>One statement, block, IF or WHILE of a batch.</summary>
    public class TSqlNode
    {
        public string Kind;
        public List<Tok> Tokens;
        public List<TSqlNode> Children = new List<TSqlNode>();
    }

    public class TSqlRunner
    {
        private static readonly HashSet<string> starters = new HashSet<string> { "select", "insert", "update", "delete", "declare", "set", "if", "else", "begin", "end",
            "exec", "execute", "while", "return", "print", "create", "drop", "alter", "truncate", "commit", "rollback", "raiserror", "break", "continue", "merge" };
        private static readonly bool log = Environment.GetEnvironmentVariable("FENNETIX_SQLSERVER_LOG") == "1";
        private static readonly ConcurrentDictionary<string, string> names = new ConcurrentDictionary<string, string>();
        private readonly string connectionString;
        private NpgsqlConnection connection;
        private NpgsqlTransaction transaction;
        private long transactionId;
        private Action<TSqlResult> onResult;
        private long rowCount;

        public TSqlRunner(string connectionString) { this.connectionString = connectionString; }

        public void Open()
        {
            connection = new NpgsqlConnection(connectionString);
            connection.Open();
            Sql("set datestyle = 'ISO, MDY'");
            // getdate() is the time of the server's own zone, as this process sees it
            try { Sql("set timezone = '" + TimeZoneInfo.Local.Id.Replace("'", "") + "'"); }
            catch (PostgresException) { }
            if (names.IsEmpty)
            {
                using (NpgsqlCommand command = new NpgsqlCommand("select name from tsql_names", connection))
                using (NpgsqlDataReader reader = command.ExecuteReader())
                {
                    while (reader.Read()) { string name = reader.GetString(0); names[name.ToLowerInvariant()] = name; }
                }
            }
        }

        public void Close() { if (connection != null) { connection.Dispose(); } }

        /// <summary>A pooled connection is reused: its open transaction is rolled back and its temporary tables dropped.</summary>
        public void Reset()
        {
            if (transaction != null) { transaction.Rollback(); transaction = null; }
            Sql("discard temp");
        }

        public byte[] Begin()
        {
            if (transaction == null) { transaction = connection.BeginTransaction(); transactionId++; }
            return BitConverter.GetBytes(transactionId);
        }

        public byte[] Commit()
        {
            // COMMIT ends the whole transaction however many BEGIN TRAN came before it, because
            // Begin keeps no nesting count. SQL Server instead raises @@TRANCOUNT on each BEGIN
            // TRAN, lowers it by one on each COMMIT, and commits only when the outermost COMMIT
            // brings it back to zero.
            if (transaction != null) { transaction.Commit(); transaction = null; }
            return BitConverter.GetBytes(transactionId);
        }

        /// <summary>SAVE TRANSACTION name, or ROLLBACK TRANSACTION name back to it.</summary>
        public void Savepoint(string name, bool rollback)
        {
            Sql((rollback ? "rollback to savepoint \"" : "savepoint \"") + name.Replace("\"", "") + "\"");
        }

        public byte[] Rollback()
        {
            if (transaction != null) { transaction.Rollback(); transaction = null; }
            return BitConverter.GetBytes(transactionId);
        }

        /// <summary>Runs PostgreSQL text as it is (the stand-in's own set-up).</summary>
        public void Sql(string sql)
        {
            using (NpgsqlCommand command = new NpgsqlCommand(sql, connection, transaction)) { command.ExecuteNonQuery(); }
        }

        /// <summary>Runs a T-SQL batch with its parameters; each result set or count goes to onResult.</summary>
        public void Run(string sql, Dictionary<string, SqlValue> variables, Action<TSqlResult> onResult)
        {
            this.onResult = onResult;
            foreach (TableValue table in variables.Values.Select(v => v.Value).OfType<TableValue>().Where(v => v.Names == null))
            {
                string columns = Stored("type:" + table.TypeName.ToLowerInvariant(), "parameters");
                if (columns == null) { throw new TSqlException(2715, "Cannot find data type " + table.TypeName + "."); }
                table.Names = Parameters(TSqlRewriter.Tokenize(columns)).Select(c => c.Name).ToList();
            }
            List<Tok> tokens = TSqlRewriter.Tokenize(sql);
            if (tokens.Count > 1 && tokens[0].Is("create") && (tokens[1].Is("procedure") || tokens[1].Is("proc") || tokens[1].Is("function")))
            {
                if (tokens[1].Is("function")) { CreateFunction(tokens); } else { CreateProcedure(tokens); }
                return;
            }
            int pos = 0;
            List<TSqlNode> batch = new List<TSqlNode>();
            while (Skip(tokens, ref pos)) { batch.Add(Parse(tokens, ref pos)); }
            // When a statement throws, Run is left at once and the rest of the batch never runs.
            // In SQL Server, with XACT_ABORT off, an error such as a key violation ends only its
            // own statement and the batch goes on with the next one.
            foreach (TSqlNode node in batch) { if (Execute(node, variables) != null) { break; } }
        }

        // ---- parsing -------------------------------------------------------------------------------------------

        private static bool Skip(List<Tok> t, ref int pos)
        {
            while (pos < t.Count && t[pos].Is(";")) { pos++; }
            return pos < t.Count;
        }

        private static TSqlNode Parse(List<Tok> t, ref int pos)
        {
            Tok first = t[pos];
            if (first.Is("begin") && pos + 1 < t.Count && (t[pos + 1].Is("tran") || t[pos + 1].Is("transaction")))
            {
                pos += 2;
                return new TSqlNode { Kind = "begin tran" };
            }
            if (first.Is("begin"))
            {
                TSqlNode block = new TSqlNode { Kind = "block" };
                pos++;
                while (Skip(t, ref pos) && !t[pos].Is("end")) { block.Children.Add(Parse(t, ref pos)); }
                pos++;
                return block;
            }
            if (first.Is("if") || first.Is("while"))
            {
                int at = pos + 1;
                int end = TSqlRewriter.Find(t, at, (x, i) => i > at && x.Kind == TokKind.Word && starters.Contains(x.Lower));
                TSqlNode node = new TSqlNode { Kind = first.Lower, Tokens = t.GetRange(pos + 1, end - pos - 1) };
                pos = end;
                Skip(t, ref pos);
                node.Children.Add(Parse(t, ref pos));
                int next = pos;
                if (first.Is("if") && Skip(t, ref next) && t[next].Is("else"))
                {
                    pos = next + 1;
                    Skip(t, ref pos);
                    node.Children.Add(Parse(t, ref pos));
                }
                return node;
            }
            int stop = StatementEnd(t, pos);
            TSqlNode statement = new TSqlNode { Kind = first.Lower, Tokens = t.GetRange(pos, stop - pos) };
            pos = stop;
            return statement;
        }

        /// <summary>Where the statement that starts at start ends: a semicolon or the first word that starts another.</summary>
        private static int StatementEnd(List<Tok> t, int start)
        {
            string kind = t[start].Lower;
            int depth = 0, cases = 0;
            bool source = false, set = false, main = false;
            for (int i = start + 1; i < t.Count; i++)
            {
                Tok x = t[i];
                if (x.Is("(")) { depth++; continue; }
                if (x.Is(")")) { if (--depth < 0) { return i; } continue; }
                if (depth > 0) { continue; }
                if (x.Is(";")) { return i; }
                if (x.Kind != TokKind.Word) { continue; }
                string word = x.Lower;
                if (word == "case") { cases++; continue; }
                if (cases > 0) { if (word == "end") { cases--; } continue; }
                if (!starters.Contains(word)) { continue; }
                Tok previous = t[i - 1];
                if (word == "select" && kind == "insert" && !source) { source = true; continue; }
                if (word == "select" && (previous.Is("union") || previous.Is("all") || previous.Is("except") || previous.Is("intersect"))) { continue; }
                if ((word == "select" || word == "insert" || word == "update" || word == "delete") && kind == "with" && !main) { main = true; if (word == "insert") { kind = "insert"; } continue; }
                if (word == "set" && kind == "update" && !set) { set = true; continue; }
                if (word == "exec" && kind == "insert" && !source) { source = true; continue; }
                if (kind == "create" && (word == "table" || word == "procedure" || word == "function")) { continue; }
                return i;
            }
            return t.Count;
        }

        // ---- execution -----------------------------------------------------------------------------------------

        /// <summary>Runs a node; returns null, or "return", "break" or "continue" when the flow leaves it.</summary>
        private string Execute(TSqlNode node, Dictionary<string, SqlValue> variables)
        {
            switch (node.Kind)
            {
                case "block":
                    foreach (TSqlNode child in node.Children)
                    {
                        string flow = Execute(child, variables);
                        if (flow != null) { return flow; }
                    }
                    return null;
                case "if":
                    if (Condition(node.Tokens, variables)) { return Execute(node.Children[0], variables); }
                    return node.Children.Count > 1 ? Execute(node.Children[1], variables) : null;
                case "while":
                    while (Condition(node.Tokens, variables))
                    {
                        string flow = Execute(node.Children[0], variables);
                        if (flow == "break") { break; }
                        if (flow == "return") { return flow; }
                    }
                    return null;
                // The value of RETURN n is dropped here and the caller gets nothing, whereas SQL
                // Server hands that integer to the caller as the procedure's return status.
                case "return": case "break": case "continue": return node.Kind;
                case "begin tran": Begin(); return null;
                case "commit": Commit(); return null;
                case "rollback": Rollback(); return null;
                // PRINT does nothing in this stub, whereas SQL Server sends its text to the client
                // as an informational message.
                case "print": return null;
                case "raiserror":
                    // Severity, state and format arguments are ignored, and every RAISERROR is
                    // thrown as error 50000, even one given a message number. In SQL Server a
                    // severity of 10 or lower only sends an informational message and execution
                    // continues.
                    throw new TSqlException(50000, node.Tokens.Count > 2 && node.Tokens[2].Kind == TokKind.String ? node.Tokens[2].Text : "RAISERROR");
                case "declare": Declare(node.Tokens, variables); return null;
                case "set": Set(node.Tokens, variables); return null;
                case "exec": case "execute": Exec(node.Tokens, variables); return null;
                case "create":
                    if (node.Tokens.Count > 1 && node.Tokens[1].Is("type")) { CreateType(node.Tokens); } else { CreateTable(node.Tokens); }
                    return null;
                case "select":
                    if (AssignSelect(node.Tokens, variables)) { return null; }
                    break;
            }
            Query(node.Tokens, variables, onResult);
            return null;
        }

        private static string Variable(Tok v, Dictionary<string, SqlValue> variables)
        {
            SqlValue value;
            if (!variables.TryGetValue(v.Text, out value)) { throw new TSqlException(137, "Must declare the scalar variable \"" + v.Text + "\"."); }
            return TSqlRewriter.Literal(value);
        }

        /// <summary>Runs one statement in PostgreSQL; inside a transaction a savepoint keeps an error to this statement, as in SQL Server.</summary>
        private void Query(List<Tok> tokens, Dictionary<string, SqlValue> variables, Action<TSqlResult> results)
        {
            string sql = TSqlRewriter.Text(TSqlRewriter.Rewrite(tokens), v => Variable(v, variables));
            Dictionary<string, string> spelled = tokens.Where(x => x.Kind == TokKind.Word || x.Kind == TokKind.Quoted)
                .GroupBy(x => x.Text.ToLowerInvariant()).ToDictionary(g => g.Key, g => g.First().Text);
            if (log) { Console.WriteLine(sql); }
            if (transaction != null) { transaction.Save("tsql"); }
            try
            {
                using (NpgsqlCommand command = new NpgsqlCommand(sql, connection, transaction))
                using (NpgsqlDataReader reader = command.ExecuteReader())
                {
                    TSqlResult result = new TSqlResult();
                    if (reader.FieldCount > 0)
                    {
                        result.Columns = new List<KeyValuePair<string, string>>();
                        for (int i = 0; i < reader.FieldCount; i++)
                        {
                            string name = reader.GetName(i), original;
                            name = name == "?column?" ? "" : spelled.TryGetValue(name, out original) || names.TryGetValue(name, out original) ? original : name;
                            result.Columns.Add(new KeyValuePair<string, string>(name, System.Text.RegularExpressions.Regex.Replace(reader.GetDataTypeName(i), @"\(.*?\)", "")));
                        }
                        result.Rows = new List<object[]>();
                        while (reader.Read())
                        {
                            object[] row = new object[reader.FieldCount];
                            for (int i = 0; i < row.Length; i++)
                            {
                                // a numeric with more digits than a decimal holds (SQL Server caps the scale of a quotient) is rounded
                                try { row[i] = reader.GetValue(i); }
                                catch (OverflowException) { row[i] = Numeric(reader.GetStream(i)); }
                            }
                            result.Rows.Add(row);
                        }
                        result.Count = rowCount = result.Rows.Count;
                    }
                    else
                    {
                        result.Count = rowCount = Math.Max(reader.RecordsAffected, 0);
                        string kind = tokens[0].Lower;
                        result.Command = kind == "insert" ? 0xC3 : kind == "delete" ? 0xC4 : kind == "update" ? 0xC5 : 0;
                    }
                    reader.Close();
                    if (transaction != null) { transaction.Release("tsql"); }
                    results(result);
                }
            }
            catch (PostgresException e)
            {
                if (transaction != null) { transaction.Rollback("tsql"); }
                // Only PostgreSQL's unique-violation and not-null states map to SQL Server
                // numbers, 2627 and 515. Every other failure, such as a foreign-key conflict that
                // SQL Server reports as 547, comes out as 50000, the number SQL Server uses for
                // user-raised messages.
                throw new TSqlException(e.SqlState == "23505" ? 2627 : e.SqlState == "23502" ? 515 : 50000, e.MessageText + (e.Detail != null ? " " + e.Detail : ""));
            }
        }

        /// <summary>A numeric of PostgreSQL's binary form (digits of base 10000) that has more digits than a decimal holds, to 10 decimal places.</summary>
        private static decimal Numeric(System.IO.Stream stream)
        {
            byte[] b = new byte[stream.Length];
            stream.Read(b, 0, b.Length);
            Func<int, int> word = k => (b[k] << 8) | b[k + 1];
            int digits = word(0), weight = (short)word(2);
            decimal value = 0;
            for (int i = 0; i < digits; i++)
            {
                decimal unit = 1;
                for (int p = weight - i; p > 0; p--) { unit *= 10000; }
                for (int p = weight - i; p < 0; p++) { unit /= 10000; }
                value += word(8 + 2 * i) * unit;
            }
            return Math.Round(word(4) == 0x4000 ? -value : value, 10);
        }

        /// <summary>The value of an expression, converted to the given type.</summary>
        private object Evaluate(List<Tok> expression, string pgType, Dictionary<string, SqlValue> variables)
        {
            List<Tok> select = TSqlRewriter.Tokenize("select cast(");
            select.Add(new Tok(TokKind.Op, "("));
            select.AddRange(expression);
            select.Add(new Tok(TokKind.Op, ")"));
            select.Add(new Tok(TokKind.Word, "as"));
            select.Add(new Tok(TokKind.Raw, pgType));
            select.Add(new Tok(TokKind.Op, ")"));
            object value = null;
            Query(select, variables, r => value = r.Rows.Count > 0 ? r.Rows[0][0] : null);
            return value == DBNull.Value ? null : value;
        }

        private bool Condition(List<Tok> condition, Dictionary<string, SqlValue> variables)
        {
            List<Tok> select = TSqlRewriter.Tokenize("select case when");
            select.AddRange(condition);
            select.AddRange(TSqlRewriter.Tokenize("then 1 else 0 end"));
            bool value = false;
            Query(select, variables, r => value = Convert.ToInt32(r.Rows[0][0]) == 1);
            return value;
        }

        private void Declare(List<Tok> t, Dictionary<string, SqlValue> variables)
        {
            foreach (List<Tok> declaration in TSqlRewriter.Split(t, 1, t.Count))
            {
                int typeAt = declaration.Count > 1 && declaration[1].Is("as") ? 2 : 1;
                int equals = declaration.FindIndex(x => x.Is("="));
                string pgType = TSqlRewriter.PgType(declaration.GetRange(typeAt, (equals < 0 ? declaration.Count : equals) - typeAt));
                object value = equals < 0 ? null : Evaluate(declaration.GetRange(equals + 1, declaration.Count - equals - 1), pgType, variables);
                variables[declaration[0].Text] = new SqlValue(value, pgType);
            }
        }

        private void Set(List<Tok> t, Dictionary<string, SqlValue> variables)
        {
            // A SET whose second token is not a variable, such as SET NOCOUNT ON or SET XACT_ABORT
            // ON, is ignored here without error, whereas SQL Server applies the session option.
            if (t.Count < 3 || t[1].Kind != TokKind.Var) { return; }
            SqlValue target;
            if (!variables.TryGetValue(t[1].Text, out target)) { throw new TSqlException(137, "Must declare the scalar variable \"" + t[1].Text + "\"."); }
            List<Tok> expression = t.GetRange(3, t.Count - 3);
            if (t[2].Text.Length == 2)
            {
                expression.Insert(0, t[1]);
                expression.Insert(1, new Tok(TokKind.Op, t[2].Text.Substring(0, 1)));
                expression.Insert(2, new Tok(TokKind.Op, "("));
                expression.Add(new Tok(TokKind.Op, ")"));
            }
            target.Value = Evaluate(expression, target.PgType, variables);
        }

        /// <summary>SELECT @a = expr, @b = expr FROM ...: the variables take the values of the last row, and keep them when there is none.</summary>
        private bool AssignSelect(List<Tok> t, Dictionary<string, SqlValue> variables)
        {
            int listStart = 1;
            if (t.Count > listStart && t[listStart].Is("top")) { listStart = t[listStart + 1].Is("(") ? TSqlRewriter.Close(t, listStart + 1) + 1 : listStart + 2; }
            if (t.Count < listStart + 2 || t[listStart].Kind != TokKind.Var || !t[listStart + 1].Is("=")) { return false; }
            int from = TSqlRewriter.Find(t, listStart, (x, _) => x.Is("from"));
            List<List<Tok>> items = TSqlRewriter.Split(t, listStart, from < 0 ? t.Count : from);
            List<Tok> select = t.GetRange(0, listStart);
            List<SqlValue> targets = new List<SqlValue>();
            foreach (List<Tok> item in items)
            {
                SqlValue target;
                if (!variables.TryGetValue(item[0].Text, out target)) { throw new TSqlException(137, "Must declare the scalar variable \"" + item[0].Text + "\"."); }
                targets.Add(target);
                if (select.Count > listStart) { select.Add(new Tok(TokKind.Op, ",")); }
                select.AddRange(TSqlRewriter.Tokenize("cast("));
                select.AddRange(item.GetRange(2, item.Count - 2));
                select.Add(new Tok(TokKind.Word, "as"));
                select.Add(new Tok(TokKind.Raw, target.PgType));
                select.Add(new Tok(TokKind.Op, ")"));
            }
            if (from >= 0) { select.AddRange(t.GetRange(from, t.Count - from)); }
            Query(select, variables, r =>
            {
                if (r.Rows.Count == 0) { return; }
                object[] last = r.Rows[r.Rows.Count - 1];
                for (int i = 0; i < targets.Count; i++) { targets[i].Value = last[i] == DBNull.Value ? null : last[i]; }
            });
            return true;
        }

        // ---- procedures, functions, tables ---------------------------------------------------------------------

        private class Parameter { public string Name; public string PgType; public List<Tok> Default; public bool Output; }

        private static List<Parameter> Parameters(List<Tok> t)
        {
            List<Parameter> parameters = new List<Parameter>();
            if (t.Count == 0) { return parameters; }
            foreach (List<Tok> p in TSqlRewriter.Split(t, 0, t.Count))
            {
                int typeAt = p.Count > 1 && p[1].Is("as") ? 2 : 1;
                int equals = p.FindIndex(x => x.Is("="));
                bool output = p.Last().Is("output") || p.Last().Is("out");
                int typeEnd = equals >= 0 ? equals : output ? p.Count - 1 : p.Count;
                parameters.Add(new Parameter
                {
                    Name = p[0].Text,
                    PgType = TSqlRewriter.PgType(p.GetRange(typeAt, typeEnd - typeAt)),
                    Default = equals >= 0 ? p.GetRange(equals + 1, (output ? p.Count - 1 : p.Count) - equals - 1) : null,
                    Output = output
                });
            }
            return parameters;
        }

        /// <summary>CREATE PROCEDURE name @p type, ... AS body: kept in tsql_procedures, run by EXEC.</summary>
        private void CreateProcedure(List<Tok> t)
        {
            int nameEnd = t[3].Is(".") ? 5 : 3;
            int asAt = TSqlRewriter.Find(t, nameEnd, (x, _) => x.Is("as"));
            int paramStart = t[nameEnd].Is("(") ? nameEnd + 1 : nameEnd, paramEnd = t[asAt - 1].Is(")") && t[nameEnd].Is("(") ? asAt - 1 : asAt;
            Store(ObjectName(t, 2).ToLowerInvariant(), Join(t.GetRange(paramStart, paramEnd - paramStart)), Join(t.GetRange(asAt + 1, t.Count - asAt - 1)));
        }

        /// <summary>CREATE TYPE name AS TABLE (columns): the column names of a table-valued parameter of that type.</summary>
        private void CreateType(List<Tok> t)
        {
            int open = TSqlRewriter.Find(t, 2, (x, _) => x.Is("(")), close = TSqlRewriter.Close(t, open);
            Store("type:" + ObjectName(t, 2).ToLowerInvariant(), Join(t.GetRange(open + 1, close - open - 1)), "");
        }

        private void Store(string name, string parameters, string body)
        {
            using (NpgsqlCommand command = new NpgsqlCommand("insert into tsql_procedures (name, parameters, body) values (@name, @parameters, @body) " +
                "on conflict (name) do update set parameters = excluded.parameters, body = excluded.body", connection, transaction))
            {
                command.Parameters.AddWithValue("name", name);
                command.Parameters.AddWithValue("parameters", parameters);
                command.Parameters.AddWithValue("body", body);
                command.ExecuteNonQuery();
            }
        }

        private string Stored(string name, string column)
        {
            using (NpgsqlCommand command = new NpgsqlCommand("select " + column + " from tsql_procedures where name = @name", connection, transaction))
            {
                command.Parameters.AddWithValue("name", name);
                return command.ExecuteScalar() as string;
            }
        }

        /// <summary>The tokens as T-SQL text again, to be tokenized anew.</summary>
        private static string Join(IEnumerable<Tok> tokens)
        {
            return string.Join(" ", tokens.Select(x => x.Kind == TokKind.String ? "N'" + x.Text.Replace("'", "''") + "'" : x.Kind == TokKind.Quoted ? "[" + x.Text + "]" : x.Kind == TokKind.Temp ? "#" + x.Text : x.Text));
        }

        private static string ObjectName(List<Tok> t, int at)
        {
            return at + 2 < t.Count && t[at + 1].Is(".") ? t[at + 2].Text : t[at].Text;
        }

        private void Exec(List<Tok> t, Dictionary<string, SqlValue> variables)
        {
            // For EXEC @r = name, the @r variable is only stepped over and never receives a value.
            // SQL Server assigns it the procedure's return status, which is 0 when the procedure
            // returns none.
            int nameAt = t.Count > 3 && t[1].Kind == TokKind.Var && t[2].Is("=") ? 3 : 1;
            string name = ObjectName(t, nameAt);
            int argsAt = nameAt + (t.Count > nameAt + 1 && t[nameAt + 1].Is(".") ? 3 : 1);
            string parameterText = Stored(name.ToLowerInvariant(), "parameters"), bodyText = Stored(name.ToLowerInvariant(), "body");
            if (bodyText == null) { throw new TSqlException(2812, "Could not find stored procedure '" + name + "'."); }
            List<Parameter> parameters = Parameters(TSqlRewriter.Tokenize(parameterText));
            List<List<Tok>> args = argsAt < t.Count ? TSqlRewriter.Split(t, argsAt, t.Count) : new List<List<Tok>>();
            Dictionary<string, SqlValue> local = new Dictionary<string, SqlValue>(StringComparer.OrdinalIgnoreCase);
            Dictionary<string, string> outputs = new Dictionary<string, string>();
            for (int i = 0; i < parameters.Count; i++)
            {
                Parameter p = parameters[i];
                List<Tok> arg = args.FirstOrDefault(a => a.Count > 1 && a[0].Kind == TokKind.Var && a[1].Is("=") && string.Equals(a[0].Text, p.Name, StringComparison.OrdinalIgnoreCase));
                if (arg != null) { arg = arg.GetRange(2, arg.Count - 2); }
                else if (i < args.Count && !(args[i].Count > 1 && args[i][0].Kind == TokKind.Var && args[i][1].Is("="))) { arg = args[i]; }
                if (arg != null && (arg.Last().Is("output") || arg.Last().Is("out"))) { arg = arg.GetRange(0, arg.Count - 1); if (arg.Count == 1) { outputs[p.Name] = arg[0].Text; } }
                if (arg == null && p.Default == null) { throw new TSqlException(201, "Procedure or function '" + name + "' expects parameter '" + p.Name + "', which was not supplied."); }
                local[p.Name] = new SqlValue(Evaluate(arg ?? p.Default, p.PgType, variables), p.PgType);
            }
            Run(bodyText, local, onResult);
            foreach (KeyValuePair<string, string> output in outputs) { variables[output.Value].Value = local[output.Key].Value; }
        }

        /// <summary>CREATE FUNCTION name (@p type, ...) RETURNS type AS BEGIN RETURN (expression) END: a PostgreSQL SQL function.</summary>
        private void CreateFunction(List<Tok> t)
        {
            string name = ObjectName(t, 2);
            int open = TSqlRewriter.Find(t, 2, (x, _) => x.Is("(")), close = TSqlRewriter.Close(t, open);
            int returnsAt = close + 1, asAt = TSqlRewriter.Find(t, returnsAt, (x, _) => x.Is("as"));
            int returnAt = t.FindIndex(asAt, x => x.Is("return")), endAt = t.FindLastIndex(x => x.Is("end"));
            List<Parameter> parameters = Parameters(t.GetRange(open + 1, close - open - 1));
            Dictionary<string, SqlValue> local = new Dictionary<string, SqlValue>(StringComparer.OrdinalIgnoreCase);
            for (int i = 0; i < parameters.Count; i++) { local[parameters[i].Name] = new SqlValue(new RawSql("$" + (i + 1)), parameters[i].PgType); }
            List<Tok> returns = t.GetRange(returnsAt + 1, asAt - returnsAt - 1);
            if (returns.Count == 1 && returns[0].Is("table"))
            {
                // an inline table-valued function: its columns are those of its query
                List<Tok> query = t.GetRange(returnAt + 1, t.Count - returnAt - 1);
                if (query[0].Is("(")) { query = query.GetRange(1, TSqlRewriter.Close(query, 0) - 1); }
                Dictionary<string, SqlValue> nulls = parameters.ToDictionary(p => p.Name, p => new SqlValue(null, p.PgType), StringComparer.OrdinalIgnoreCase);
                List<string> columns = new List<string>();
                using (NpgsqlCommand command = new NpgsqlCommand("select * from (" + TSqlRewriter.Text(TSqlRewriter.Rewrite(query), v => Variable(v, nulls)) + ") tsql_query limit 0", connection, transaction))
                using (NpgsqlDataReader reader = command.ExecuteReader())
                {
                    for (int i = 0; i < reader.FieldCount; i++) { columns.Add("\"" + reader.GetName(i) + "\" " + reader.GetDataTypeName(i)); }
                }
                Sql("create or replace function " + name + "(" + string.Join(", ", parameters.Select(p => p.PgType)) + ") returns table (" + string.Join(", ", columns)
                    + ") language sql stable as $tsqlfunction$ " + TSqlRewriter.Text(TSqlRewriter.Rewrite(query), v => Variable(v, local)) + " $tsqlfunction$");
                return;
            }
            // Only the expression between RETURN and the last END becomes the PostgreSQL function,
            // so any DECLARE, SET or other statement before RETURN is dropped. SQL Server runs the
            // whole body of a multi-statement scalar function.
            string body = TSqlRewriter.Text(TSqlRewriter.Rewrite(t.GetRange(returnAt + 1, endAt - returnAt - 1)), v => Variable(v, local));
            Sql("create or replace function " + name + "(" + string.Join(", ", parameters.Select(p => p.PgType)) + ") returns "
                + TSqlRewriter.PgType(returns) + " language sql stable as $tsqlfunction$ select " + body + " $tsqlfunction$");
        }

        /// <summary>CREATE TABLE with SQL Server's types, IDENTITY and defaults; the names' spelling is kept for the result columns.</summary>
        private void CreateTable(List<Tok> t)
        {
            // Any CREATE that reaches this point other than TABLE, such as CREATE INDEX or CREATE
            // VIEW, fails here with error 156, although SQL Server accepts both.
            if (!t[1].Is("table")) { throw new TSqlException(156, "Incorrect syntax near '" + t[1].Text + "'."); }
            bool temp = t[2].Kind == TokKind.Temp;
            string table = ObjectName(t, 2);
            int open = TSqlRewriter.Find(t, 2, (x, _) => x.Is("(")), close = TSqlRewriter.Close(t, open);
            List<string> columns = new List<string>();
            List<string> spelled = new List<string> { table };
            foreach (List<Tok> definition in TSqlRewriter.Split(t, open + 1, close))
            {
                if (definition[0].Is("primary") || definition[0].Is("constraint") || definition[0].Is("unique"))
                {
                    columns.Add(TSqlRewriter.Text(definition, v => v.Text));
                    continue;
                }
                int typeEnd = definition.Count > 2 && definition[2].Is("(") ? TSqlRewriter.Close(definition, 2) + 1 : 2;
                string column = TSqlRewriter.Text(definition.GetRange(0, 1), v => v.Text) + " " + TSqlRewriter.PgType(definition.GetRange(1, typeEnd - 1));
                spelled.Add(definition[0].Text);
                for (int i = typeEnd; i < definition.Count; i++)
                {
                    if (definition[i].Is("identity"))
                    {
                        column += " generated by default as identity";
                        if (i + 1 < definition.Count && definition[i + 1].Is("(")) { i = TSqlRewriter.Close(definition, i + 1); }
                    }
                    else if (definition[i].Is("default"))
                    {
                        int end = TSqlRewriter.Find(definition, i + 1, (x, k) => k > i + 1 && (x.Is("not") || x.Is("null") || x.Is("primary") || x.Is("identity") || x.Is("constraint")));
                        end = end < 0 ? definition.Count : end;
                        column += " default " + TSqlRewriter.Text(TSqlRewriter.Rewrite(definition.GetRange(i + 1, end - i - 1)), v => v.Text);
                        i = end - 1;
                    }
                    else { column += " " + definition[i].Text; }
                }
                columns.Add(column);
            }
            Sql("create " + (temp ? "temp table tmp_" : "table ") + table + " (" + string.Join(", ", columns) + ")");
            if (!temp)
            {
                foreach (string name in spelled.Where(n => n.ToLowerInvariant() != n))
                {
                    using (NpgsqlCommand command = new NpgsqlCommand("insert into tsql_names (lower, name) values (lower(@name), @name) on conflict do nothing", connection, transaction))
                    {
                        command.Parameters.AddWithValue("name", name);
                        command.ExecuteNonQuery();
                    }
                    names.TryAdd(name.ToLowerInvariant(), name);
                }
            }
        }
    }
}
