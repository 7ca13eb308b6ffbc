// Stand-in for SQL Server (host): splits T-SQL into tokens and rewrites the T-SQL constructs that the library's SQL
// uses into PostgreSQL; the functions that PostgreSQL lacks are created by TSqlFunctions.
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using System.Text;

namespace Meldavel.StandIn.SqlServer
{
    public enum TokKind { Word, Quoted, String, Number, Var, Op, Temp, Raw }

    /// <summary>One T-SQL token; Raw tokens are PostgreSQL text made by the rewriter.</summary>
    public class Tok
    {
        public TokKind Kind; public string Text;
        public Tok(TokKind kind, string text) { Kind = kind; Text = text; }
        public string Lower { get { return Text.ToLowerInvariant(); } }
        public bool Is(string word) { return (Kind == TokKind.Word || Kind == TokKind.Op) && string.Equals(Text, word, StringComparison.OrdinalIgnoreCase); }
        public override string ToString() { return Text; }
    }

    public class TSqlException : Exception
    {
        public int Number;
        public TSqlException(int number, string message) : base(message) { Number = number; }
    }

    public static class TSqlRewriter
    {
        // ---- tokens --------------------------------------------------------------------------------------------

        public static List<Tok> Tokenize(string sql)
        {
            List<Tok> tokens = new List<Tok>();
            int i = 0, n = sql.Length;
            while (i < n)
            {
                char c = sql[i];
                if (char.IsWhiteSpace(c)) { i++; continue; }
                if (c == '-' && i + 1 < n && sql[i + 1] == '-') { while (i < n && sql[i] != '\n') { i++; } continue; }
                if (c == '/' && i + 1 < n && sql[i + 1] == '*')
                {
                    int depth = 0;
                    do
                    {
                        if (sql[i] == '/' && i + 1 < n && sql[i + 1] == '*') { depth++; i += 2; }
                        else if (sql[i] == '*' && i + 1 < n && sql[i + 1] == '/') { depth--; i += 2; }
                        else { i++; }
                    } while (i < n && depth > 0);
                    continue;
                }
                if ((c == 'N' || c == 'n') && i + 1 < n && sql[i + 1] == '\'') { i++; c = '\''; }
                if (c == '\'')
                {
                    StringBuilder text = new StringBuilder();
                    i++;
                    while (i < n && !(sql[i] == '\'' && (i + 1 >= n || sql[i + 1] != '\''))) { if (sql[i] == '\'') { i++; } text.Append(sql[i++]); }
                    i++;
                    tokens.Add(new Tok(TokKind.String, text.ToString()));
                    continue;
                }
                if (c == '[' || c == '"')
                {
                    char close = c == '[' ? ']' : '"';
                    int end = sql.IndexOf(close, i + 1);
                    // A ]] inside brackets is not read as one escaped ], as SQL Server reads it:
                    // the first ] ends the name, and likewise the first " ends a double-quoted
                    // name.
                    tokens.Add(new Tok(TokKind.Quoted, sql.Substring(i + 1, end - i - 1)));
                    i = end + 1;
                    continue;
                }
                // A 0x binary literal is not one token here: the 0 becomes a Number and the hex
                // digits a Word, where SQL Server reads the whole as varbinary.
                if (char.IsDigit(c) || (c == '.' && i + 1 < n && char.IsDigit(sql[i + 1])))
                {
                    int start = i;
                    while (i < n && (char.IsDigit(sql[i]) || sql[i] == '.')) { i++; }
                    if (i < n && (sql[i] == 'e' || sql[i] == 'E') && i + 1 < n && (char.IsDigit(sql[i + 1]) || sql[i + 1] == '-' || sql[i + 1] == '+')) { i += 2; while (i < n && char.IsDigit(sql[i])) { i++; } }
                    tokens.Add(new Tok(TokKind.Number, sql.Substring(start, i - start)));
                    continue;
                }
                if (char.IsLetter(c) || c == '_' || c == '@' || c == '#')
                {
                    int start = i;
                    i++;
                    while (i < n && (char.IsLetterOrDigit(sql[i]) || sql[i] == '_' || sql[i] == '@' || sql[i] == '#' || sql[i] == '$')) { i++; }
                    string word = sql.Substring(start, i - start);
                    tokens.Add(c == '@' && !word.StartsWith("@@") ? new Tok(TokKind.Var, word) : c == '#' ? new Tok(TokKind.Temp, word.TrimStart('#')) : new Tok(TokKind.Word, word));
                    continue;
                }
                string two = i + 1 < n ? sql.Substring(i, 2) : "";
                if (two == "<=" || two == ">=" || two == "<>" || two == "!=" || two == "!<" || two == "!>" || two == "+=" || two == "-=" || two == "*=" || two == "/=" || two == "::" || two == "||")
                {
                    tokens.Add(new Tok(TokKind.Op, two == "!<" ? ">=" : two == "!>" ? "<=" : two));
                    i += 2;
                    continue;
                }
                tokens.Add(new Tok(TokKind.Op, c.ToString()));
                i++;
            }
            return tokens;
        }

        /// <summary>The index of the parenthesis that closes the one at open.</summary>
        public static int Close(List<Tok> t, int open)
        {
            int depth = 0;
            for (int i = open; i < t.Count; i++)
            {
                if (t[i].Is("(")) { depth++; }
                else if (t[i].Is(")") && --depth == 0) { return i; }
            }
            throw new TSqlException(102, "Incorrect syntax near '('.");
        }

        /// <summary>The tokens between from and to split at the commas outside parentheses.</summary>
        public static List<List<Tok>> Split(List<Tok> t, int from, int to, string separator = ",")
        {
            List<List<Tok>> parts = new List<List<Tok>> { new List<Tok>() };
            int depth = 0;
            for (int i = from; i < to; i++)
            {
                if (t[i].Is("(")) { depth++; } else if (t[i].Is(")")) { depth--; }
                if (depth == 0 && t[i].Is(separator)) { parts.Add(new List<Tok>()); continue; }
                parts[parts.Count - 1].Add(t[i]);
            }
            return parts;
        }

        /// <summary>Index of the first token at parenthesis depth 0 from start that matches, or -1.</summary>
        public static int Find(List<Tok> t, int start, Func<Tok, int, bool> match)
        {
            int depth = 0;
            for (int i = start; i < t.Count; i++)
            {
                if (depth == 0 && match(t[i], i)) { return i; }
                if (t[i].Is("(")) { depth++; }
                else if (t[i].Is(")")) { depth--; }
            }
            return -1;
        }

        public static string Text(IEnumerable<Tok> tokens, Func<Tok, string> variable)
        {
            StringBuilder sql = new StringBuilder();
            List<Tok> list = tokens.ToList();
            for (int k = 0; k < list.Count; k++)
            {
                Tok t = list[k], next = k + 1 < list.Count ? list[k + 1] : null;
                if (sql.Length > 0) { sql.Append(' '); }
                switch (t.Kind)
                {
                    // NUL characters are removed because PostgreSQL text cannot hold them, while
                    // SQL Server strings keep them.
                    case TokKind.String: sql.Append('\'').Append(t.Text.Replace("'", "''").Replace("\0", "")).Append('\''); break;
                    // Quoted names are lowercased to meet PostgreSQL's folding of unquoted names,
                    // so an alias such as [TotalAmount] reaches the client as totalamount, where
                    // SQL Server keeps its case.
                    case TokKind.Quoted: sql.Append('"').Append(t.Text.ToLowerInvariant().Replace("\"", "\"\"")).Append('"'); break;
                    case TokKind.Temp: sql.Append("tmp_").Append(t.Text); break;
                    case TokKind.Var:
                        string literal = variable(t);
                        sql.Append(literal);
                        // a table variable in FROM without an alias gets one, as PostgreSQL asks
                        if (literal.StartsWith("(select") && (next == null || (next.Kind != TokKind.Word && next.Kind != TokKind.Quoted) || notAliases.Contains(next.Lower)) && !(next != null && next.Is("as")))
                        {
                            sql.Append(" as tsql_table");
                        }
                        break;
                    default: sql.Append(t.Text); break;
                }
            }
            return sql.ToString();
        }

        private static Tok Raw(string text) { return new Tok(TokKind.Raw, text); }
        private static List<Tok> Raws(params string[] texts) { return texts.Select(Raw).ToList(); }

        // ---- types ---------------------------------------------------------------------------------------------

        /// <summary>The PostgreSQL type of a T-SQL type name with its arguments.</summary>
        public static string PgType(List<Tok> type)
        {
            if (type.Count == 1 && type[0].Kind == TokKind.Raw) { return type[0].Text; }
            string name = type.Count > 0 ? type[0].Lower : "";
            string args = type.Count > 2 && type[1].Is("(") ? string.Join("", type.Skip(2).Take(type.Count - 3).Select(x => x.Text)) : null;
            switch (name)
            {
                case "int": case "integer": return "integer";
                case "bigint": return "bigint";
                // tinyint becomes smallint, so negative values and values above 255 are stored,
                // where SQL Server's tinyint rejects anything outside 0 to 255.
                case "smallint": case "tinyint": return "smallint";
                case "bit": return "boolean";
                case "decimal": case "numeric": return args == null ? "numeric(18,0)" : "numeric(" + args + ")";
                case "money": case "smallmoney": return "numeric(19,4)";
                // float ignores its argument: float(24) and lower still give double precision,
                // where SQL Server stores them as real.
                case "float": return "double precision";
                case "real": return "real";
                // PostgreSQL timestamp keeps microseconds, so datetime is not rounded to SQL
                // Server's 1/300-second steps and the seventh fractional digit of datetime2 is
                // rounded away.
                case "datetime": case "datetime2": case "smalldatetime": return "timestamp";
                // timestamptz stores an instant without its offset, so the offset that a SQL
                // Server datetimeoffset keeps is lost.
                case "datetimeoffset": return "timestamptz";
                case "date": return "date";
                case "time": return "time";
                case "char": case "nchar": return args == null ? "char(1)" : "char(" + args + ")";
                // sysname gives unbounded text here, where SQL Server fixes it at nvarchar(128).
                case "varchar": case "nvarchar": case "sysname": return args == null || args.ToLowerInvariant() == "max" ? "text" : "varchar(" + args + ")";
                case "text": case "ntext": case "xml": return "text";
                case "varbinary": case "binary": case "image": return "bytea";
                case "uniqueidentifier": return "uuid";
                default: throw new TSqlException(2715, "Column, parameter, or variable: Cannot find data type " + name + ".");
            }
        }

        public static bool IsStringType(string pgType) { return pgType == "text" || pgType.StartsWith("varchar") || pgType.StartsWith("char"); }

        // ---- rewriting -----------------------------------------------------------------------------------------

        private static readonly HashSet<string> hints = new HashSet<string> { "nolock", "index", "rowlock", "updlock", "holdlock", "readpast", "tablock", "readuncommitted", "forceseek" };
        private static readonly HashSet<string> notAliases = new HashSet<string> { "join", "inner", "left", "right", "full", "cross", "outer", "on", "where", "group",
            "order", "union", "with", "set", "from", "having", "option", "for", "except", "intersect", "using", "and", "or", "then", "when", "else", "end" };
        private static readonly HashSet<string> dateParts = new HashSet<string> { "dateadd", "datediff", "datepart", "datename" };

        /// <summary>Rewrites one scope (a statement or the inside of parentheses) into PostgreSQL.</summary>
        public static List<Tok> Rewrite(List<Tok> input)
        {
            List<Tok> t = Scope(input);
            List<Tok> output = new List<Tok>();
            for (int i = 0; i < t.Count; i++)
            {
                Tok tok = t[i];
                // Table hints are dropped, so NOLOCK and READUNCOMMITTED read only committed rows
                // in PostgreSQL, not dirty ones; a WITH list whose first name is not in hints
                // stays in the SQL.
                if (tok.Is("with") && i + 2 < t.Count && t[i + 1].Is("(") && hints.Contains(t[i + 2].Lower)) { i = Close(t, i + 1); continue; }
                if ((tok.Is("dbo") || (tok.Kind == TokKind.Quoted && tok.Lower == "dbo")) && i + 1 < t.Count && t[i + 1].Is(".")) { i++; continue; }
                if (tok.Kind == TokKind.Word && i + 1 < t.Count && t[i + 1].Is("(") && !tok.Text.StartsWith("@@"))
                {
                    int close = Close(t, i + 1);
                    List<Tok> call = Call(tok, t, i + 1, close);
                    i = close;
                    if ((tok.Is("count") || tok.Is("sum")) && i + 1 < t.Count && t[i + 1].Is("over"))
                    {
                        int overClose = Close(t, i + 2);
                        call.Add(Raw("over"));
                        call.Add(Raw("("));
                        call.AddRange(Rewrite(t.GetRange(i + 3, overClose - i - 3)));
                        call.Add(Raw(")"));
                        i = overClose;
                    }
                    // SQL Server's count and its sum of int columns are int, where PostgreSQL's are bigint
                    if (tok.Is("count")) { call.Insert(0, Raw("cast")); call.Insert(1, Raw("(")); call.AddRange(Raws("as", "integer", ")")); }
                    if (tok.Is("sum")) { call.Insert(0, Raw("tsql_sum")); call.Insert(1, Raw("(")); call.Add(Raw(")")); }
                    output.AddRange(call);
                    continue;
                }
                if (tok.Is("("))
                {
                    int close = Close(t, i);
                    output.Add(tok);
                    output.AddRange(Rewrite(t.GetRange(i + 1, close - i - 1)));
                    output.Add(t[close]);
                    i = close;
                    continue;
                }
                if (tok.Kind == TokKind.Word)
                {
                    string word = tok.Lower;
                    // @@IDENTITY and SCOPE_IDENTITY() (see Call) both become tsql_identity(), so
                    // the difference SQL Server makes for identities created by triggers in
                    // another scope is not kept.
                    if (word == "@@identity") { output.AddRange(Raws("tsql_identity", "(", ")")); continue; }
                    if (word == "current_timestamp") { output.AddRange(Raws("tsql_getdate", "(", ")")); continue; }
                    // ilike always ignores case, and PostgreSQL's patterns take backslash as
                    // escape and read [ ] literally, where SQL Server's LIKE reads [a-c] and [^a]
                    // as character classes and has no default escape.
                    if (word == "like") { output.Add(Raw("ilike")); continue; }
                }
                output.Add(tok);
            }
            return output;
        }

        /// <summary>A function call: name, its arguments from open to close.</summary>
        private static List<Tok> Call(Tok name, List<Tok> t, int open, int close)
        {
            string word = name.Lower;
            List<List<Tok>> args = Split(t, open + 1, close);
            List<Tok> output = new List<Tok>();
            Func<int, List<Tok>> arg = k => Rewrite(args[k]);
            switch (word)
            {
                case "isnull":
                    // T-SQL converts the replacement to the first argument's type: a number given as text converts the same way in
                    // PostgreSQL, and tsql_isnull turns a number into text when the first argument is text.
                    List<Tok> replacement = args[1];
                    if (replacement.Count == 1 && replacement[0].Kind == TokKind.String && replacement[0].Text == "") { return Function("tsql_isnull_empty", new[] { arg(0) }); }
                    if (replacement.Count == 1 && replacement[0].Kind == TokKind.Number) { replacement = new List<Tok> { new Tok(TokKind.String, replacement[0].Text) }; }
                    else if (replacement.Count == 2 && replacement[0].Is("-") && replacement[1].Kind == TokKind.Number) { replacement = new List<Tok> { new Tok(TokKind.String, "-" + replacement[1].Text) }; }
                    return Function(replacement.Count == 1 && (replacement[0].Kind == TokKind.String || replacement[0].Is("null")) ? "coalesce" : "tsql_isnull", new[] { arg(0), Rewrite(replacement) });
                // chr gives a Unicode character for codes above 255, where SQL Server's CHAR
                // returns NULL outside 0 to 255.
                case "char": case "nchar": return Function("chr", args.Select(a => Rewrite(a)));
                case "getdate": case "sysdatetime": return Raws("tsql_getdate", "(", ")");
                case "getutcdate": case "sysutcdatetime": return Raws("tsql_getutcdate", "(", ")");
                case "newid": return Raws("gen_random_uuid", "(", ")");
                case "scope_identity": return Raws("tsql_identity", "(", ")");
                case "ceiling": return Function("ceil", args.Select(a => Rewrite(a)));
                case "len": return Function("tsql_len", args.Select(a => Rewrite(a)));
                case "iif":
                    output.AddRange(Raws("case", "when")); output.AddRange(arg(0)); output.Add(Raw("then")); output.AddRange(arg(1));
                    output.Add(Raw("else")); output.AddRange(arg(2)); output.Add(Raw("end"));
                    return output;
                case "cast":
                    {
                        List<Tok> inner = t.GetRange(open + 1, close - open - 1);
                        int asAt = -1;
                        for (int k = Find(inner, 0, (x, _) => x.Is("as")); k >= 0; k = Find(inner, k + 1, (x, _) => x.Is("as"))) { asAt = k; }
                        return Convert(inner.GetRange(asAt + 1, inner.Count - asAt - 1), Rewrite(inner.GetRange(0, asAt)), null);
                    }
                case "convert":
                    // The style reaches only text targets (see Convert): converting text to
                    // datetime with a style such as 103 ignores it, and PostgreSQL reads the text
                    // by its own date order.
                    return Convert(args[0], arg(1), args.Count > 2 ? arg(2) : null);
                case "try_convert":
                    // The style argument of TRY_CONVERT is dropped, unlike SQL Server, which
                    // applies it.
                    return Function("tsql_try_" + PgType(args[0]).Replace(" ", "_"), new[] { arg(1) });
            }
            if (dateParts.Contains(word) && args.Count > 1 && args[0].Count == 1)
            {
                // a number as a date counts days from 1900-01-01, as in SQL Server
                List<List<Tok>> rewritten = args.Skip(1).Select((a, k) => word == "datediff" && a.Count == 1 && a[0].Kind == TokKind.Number
                    ? Raws("(", "timestamp", "'1900-01-01'", "+", "interval", "'" + a[0].Text + " days'", ")") : Rewrite(a)).ToList();
                rewritten.Insert(0, new List<Tok> { new Tok(TokKind.String, args[0][0].Text.ToLowerInvariant()) });
                return Function(word, rewritten);
            }
            output.Add(name);
            output.Add(t[open]);
            output.AddRange(Rewrite(t.GetRange(open + 1, close - open - 1)));
            output.Add(t[close]);
            return output;
        }

        private static List<Tok> Function(string name, IEnumerable<List<Tok>> args)
        {
            List<Tok> output = Raws(name, "(");
            bool first = true;
            foreach (List<Tok> a in args)
            {
                if (!first) { output.Add(Raw(",")); }
                output.AddRange(a);
                first = false;
            }
            output.Add(Raw(")"));
            return output;
        }

        /// <summary>convert(type, value[, style]) and cast(value as type): text types go through tsql_str (SQL Server's styles).</summary>
        private static List<Tok> Convert(List<Tok> type, List<Tok> value, List<Tok> style)
        {
            string pgType = PgType(type);
            if (IsStringType(pgType))
            {
                List<Tok> text = Function("tsql_str", new[] { value, style ?? new List<Tok> { Raw("0") } });
                // A varchar target without length becomes text and is not cut, and a char target
                // without length is cut to one character, where SQL Server's CAST and CONVERT give
                // both a length of 30.
                return pgType.StartsWith("varchar") || pgType.StartsWith("char") ? Function("left", new[] { text, new List<Tok> { Raw(pgType.Substring(pgType.IndexOf('(') + 1).TrimEnd(')')) } }) : text;
            }
            List<Tok> output = Raws("cast", "(");
            output.AddRange(value);
            output.AddRange(Raws("as", pgType, ")"));
            return output;
        }

        /// <summary>Rewrites at the level of one scope: TOP, FOR XML PATH, APPLY, WITH, DELETE without FROM.</summary>
        private static List<Tok> Scope(List<Tok> input)
        {
            List<Tok> t = new List<Tok>(input);
            if (t.Count == 0) { return t; }
            if (t[0].Is("with") && t.Count > 1 && !t[1].Is("recursive")) { t.Insert(1, Raw("recursive")); }
            if (t[0].Is("update") || t[0].Is("delete")) { t = UpdateOrDeleteFrom(t); }
            int forXml = Find(t, 0, (x, i) => x.Is("for") && i + 1 < t.Count && t[i + 1].Is("xml"));
            if (forXml >= 0) { t = ForXmlPath(t, forXml); }
            int select = Find(t, 0, (x, _) => x.Is("select"));
            if (select >= 0)
            {
                int top = select + 1 < t.Count && t[select + 1].Is("distinct") ? select + 2 : select + 1;
                // Only TOP n and TOP (n) are taken: a following PERCENT or WITH TIES is left in
                // place, where SQL Server reads them as part of TOP.
                if (top < t.Count && t[top].Is("top"))
                {
                    int end = t[top + 1].Is("(") ? Close(t, top + 1) : top + 1;
                    List<Tok> limit = t.GetRange(top + 1, end - top);
                    t.RemoveRange(top, end - top + 1);
                    int union = Find(t, top, (x, _) => x.Is("union") || x.Is("except") || x.Is("intersect"));
                    int at = union >= 0 ? union : t.Count;
                    t.Insert(at, Raw("limit"));
                    t.InsertRange(at + 1, limit);
                }
            }
            for (int apply = Find(t, 0, (x, i) => (x.Is("outer") || x.Is("cross")) && i + 1 < t.Count && t[i + 1].Is("apply")); apply >= 0;
                 apply = Find(t, apply + 1, (x, i) => (x.Is("outer") || x.Is("cross")) && i + 1 < t.Count && t[i + 1].Is("apply")))
            {
                bool outer = t[apply].Is("outer");
                t.RemoveRange(apply, 2);
                t.InsertRange(apply, outer ? Raws("left", "join", "lateral") : Raws("cross", "join", "lateral"));
                if (outer)
                {
                    int close = Close(t, apply + 3);
                    int alias = close + 1 < t.Count && t[close + 1].Is("as") ? close + 2 : close + 1;
                    t.InsertRange(alias + 1, Raws("on", "true"));
                }
            }
            return t;
        }

        /// <summary>
        /// UPDATE x SET ... FROM ... and DELETE x FROM ...: PostgreSQL names the target once, so when x is a table or alias of the
        /// FROM list the target becomes its own alias joined to that row by ctid; a qualified column on the left of SET loses its qualifier.
        /// </summary>
        private static List<Tok> UpdateOrDeleteFrom(List<Tok> t)
        {
            bool update = t[0].Is("update");
            int targetAt = !update && t.Count > 1 && t[1].Is("from") ? 2 : 1;
            if (!update && targetAt == 1) { t.Insert(1, Raw("from")); targetAt = 2; }
            int targetEnd = targetAt + 1 < t.Count && t[targetAt + 1].Is(".") ? targetAt + 3 : targetAt + 1;
            Tok target = t[targetEnd - 1];
            int setAt = update ? Find(t, targetEnd, (x, _) => x.Is("set")) : -1;
            int from = Find(t, update ? setAt + 1 : targetEnd, (x, _) => x.Is("from"));
            int where = Find(t, from >= 0 ? from : targetEnd, (x, _) => x.Is("where"));
            List<Tok> output = t.GetRange(0, targetAt);
            if (update)
            {
                List<Tok> assignments = new List<Tok>();
                foreach (List<Tok> assignment in Split(t, setAt + 1, from >= 0 ? from : where >= 0 ? where : t.Count))
                {
                    if (assignments.Count > 0) { assignments.Add(Raw(",")); }
                    assignments.AddRange(assignment.Count > 2 && assignment[1].Is(".") ? assignment.Skip(2) : assignment);
                }
                t = t.GetRange(0, setAt + 1).Concat(assignments).Concat(t.Skip(from >= 0 ? from : where >= 0 ? where : t.Count)).ToList();
                from = Find(t, setAt + 1, (x, _) => x.Is("from"));
                where = Find(t, from >= 0 ? from : setAt + 1, (x, _) => x.Is("where"));
            }
            if (from < 0) { return t; }
            int fromEnd = where >= 0 ? where : t.Count;
            string table = null, reference = null;
            for (int i = Find(t, from + 1, (x, _) => x.Kind == TokKind.Word || x.Kind == TokKind.Quoted); i >= 0 && i < fromEnd;
                 i = Find(t, i + 1, (x, _) => x.Kind == TokKind.Word || x.Kind == TokKind.Quoted))
            {
                if (!string.Equals(t[i].Text, target.Text, StringComparison.OrdinalIgnoreCase) || (i + 1 < t.Count && t[i + 1].Is(".")) || t[i - 1].Is(".")) { continue; }
                Tok before = t[i - 1].Is("as") ? t[i - 2] : t[i - 1];
                bool isAlias = (before.Kind == TokKind.Word || before.Kind == TokKind.Quoted || before.Is(")")) && !notAliases.Contains(before.Lower) && !t[i - 1].Is(",");
                if (isAlias) { table = before.Is(")") ? null : before.Text; reference = t[i].Text; }
                else
                {
                    int aliasAt = i + 1 < fromEnd && t[i + 1].Is("as") ? i + 2 : i + 1;
                    bool hasAlias = aliasAt < fromEnd && (t[aliasAt].Kind == TokKind.Word || t[aliasAt].Kind == TokKind.Quoted) && !notAliases.Contains(t[aliasAt].Lower);
                    table = t[i].Text; reference = hasAlias ? t[aliasAt].Text : t[i].Text;
                }
                break;
            }
            if (table != null)
            {
                output.AddRange(Raws(table, "as", "tsql_target"));
            }
            else
            {
                output.AddRange(t.GetRange(targetAt, targetEnd - targetAt));
            }
            if (update) { output.AddRange(t.GetRange(targetEnd, from - targetEnd)); }
            output.Add(Raw(update ? "from" : "using"));
            output.AddRange(t.GetRange(from + 1, fromEnd - from - 1));
            if (table != null)
            {
                output.Add(Raw("where"));
                if (where >= 0) { output.Add(Raw("(")); output.AddRange(t.GetRange(where + 1, t.Count - where - 1)); output.AddRange(Raws(")", "and")); }
                output.AddRange(Raws("tsql_target", ".", "ctid", "=", reference, ".", "ctid"));
            }
            else if (where >= 0) { output.AddRange(t.GetRange(where, t.Count - where)); }
            return output;
        }

        /// <summary>(select expr from ... [order by ...] for xml path('')) becomes (select string_agg(expr, '' order by ...) from ...).</summary>
        private static List<Tok> ForXmlPath(List<Tok> t, int forXml)
        {
            int select = Find(t, 0, (x, _) => x.Is("select"));
            int from = Find(t, select, (x, _) => x.Is("from"));
            int orderBy = Find(t, select, (x, i) => x.Is("order") && i + 1 < t.Count && t[i + 1].Is("by") && i < forXml);
            // The argument of PATH is skipped, so a non-empty element name, which SQL Server wraps
            // around each row, gives no tags here.
            int pathEnd = Close(t, forXml + 3);
            int listEnd = from >= 0 ? from : (orderBy >= 0 ? orderBy : forXml);
            List<Tok> output = t.GetRange(0, select + 1);
            // string_agg does not entitize, so &, < and > come out as they are, where FOR XML PATH
            // turns them into &amp;, &lt; and &gt;.
            output.AddRange(Raws("string_agg", "(", "cast", "("));
            List<List<Tok>> items = Split(t, select + 1, listEnd);
            for (int k = 0; k < items.Count; k++)
            {
                // Items are joined with ||, so one NULL item makes the row's whole text NULL and
                // string_agg skips it, where SQL Server leaves out only the NULL column.
                if (k > 0) { output.Add(Raw("||")); }
                output.Add(Raw("(")); output.AddRange(items[k]); output.Add(Raw(")"));
            }
            output.AddRange(Raws("as", "text", ")", ",", "''"));
            if (orderBy >= 0) { output.AddRange(t.GetRange(orderBy, forXml - orderBy)); }
            output.Add(Raw(")"));
            if (from >= 0) { output.AddRange(t.GetRange(from, (orderBy >= 0 ? orderBy : forXml) - from)); }
            output.AddRange(t.GetRange(pathEnd + 1, t.Count - pathEnd - 1));
            return output;
        }

        // ---- literals ------------------------------------------------------------------------------------------

        /// <summary>A variable's value as a PostgreSQL literal of its type; text stays untyped so that it converts as in T-SQL.</summary>
        public static string Literal(SqlValue v)
        {
            object value = v.Value;
            if (value is RawSql) { return ((RawSql)value).Sql; }
            if (value is TableValue)
            {
                TableValue table = (TableValue)value;
                if (table.Rows.Count == 0)
                {
                    return "(select " + string.Join(", ", table.Names.Select((n, i) => "CAST(NULL AS " + table.PgTypes[i] + ") as " + n)) + " where false)";
                }
                return "(select * from (values " + string.Join(", ", table.Rows.Select(r => "(" + string.Join(", ", r.Select((c, i) => Literal(new SqlValue(c, table.PgTypes[i])))) + ")"))
                    + ") as tsql_rows(" + string.Join(", ", table.Names) + "))";
            }
            if (value == null || value == DBNull.Value) { return IsStringType(v.PgType) ? "NULL" : "CAST(NULL AS " + v.PgType + ")"; }
            CultureInfo inv = CultureInfo.InvariantCulture;
            if (value is bool) { return (bool)value ? "true" : "false"; }
            if (value is int || value is long || value is short || value is byte)
            {
                string number = System.Convert.ToInt64(value).ToString(inv);
                return v.PgType == "boolean" ? (number == "0" ? "false" : "true") : v.PgType == "integer" || v.PgType == "bigint" || v.PgType == "smallint" || IsStringType(v.PgType) ? "(" + number + ")" : "CAST(" + number + " AS " + v.PgType + ")";
            }
            if (value is decimal) { return "CAST(" + ((decimal)value).ToString(inv) + " AS numeric)"; }
            if (value is double || value is float) { return "CAST('" + System.Convert.ToDouble(value).ToString("R", inv) + "' AS double precision)"; }
            if (value is DateTime) { return "CAST('" + ((DateTime)value).ToString("yyyy-MM-dd HH:mm:ss.fffffff", inv) + "' AS " + (v.PgType == "date" ? "date" : "timestamp") + ")"; }
            if (value is TimeSpan) { return "CAST('" + ((TimeSpan)value).ToString("c", inv) + "' AS time)"; }
            if (value is Guid) { return "CAST('" + value + "' AS uuid)"; }
            if (value is byte[]) { return "CAST('\\x" + BitConverter.ToString((byte[])value).Replace("-", "") + "' AS bytea)"; }
            string text = "'" + System.Convert.ToString(value, inv).Replace("'", "''").Replace("\0", "") + "'";
            return IsStringType(v.PgType) ? text : "CAST(" + text + " AS " + v.PgType + ")";
        }
    }

    /// <summary>PostgreSQL text that stands for a value, such as a function's parameter $1.</summary>
    public class RawSql
    {
        public string Sql;
        public RawSql(string sql) { Sql = sql; }
    }
}
