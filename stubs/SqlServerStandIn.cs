// STAND-IN for SQL Server: no SQL Server can run here. An ADO.NET provider (factory, connection,
// command) registered in src/web.config under the invariant name "StandIn.SqlServer". Each command's
// T-SQL is rewritten into SQLite's dialect and handed to SQLite through Mono.Data.Sqlite; every result
// is computed by SQLite. "?" binds in the order the values were added (as ODBC does), "@name" by name
// (as SqlClient does). Production uses System.Data.Odbc or System.Data.SqlClient, chosen in web.config.
using System;
using System.Collections.Generic;
using System.Data;
using System.Data.Common;
using System.Data.Odbc;
using System.Linq;
using System.Text;
using System.Text.RegularExpressions;
using Mono.Data.Sqlite;

namespace SqlServerStandIn
{
    public sealed class Factory : DbProviderFactory
    {
        public static readonly Factory Instance = new Factory();

        /// <summary>
        /// Only connections are created here, so the base CreateCommand and CreateParameter give
        /// null, whereas SqlClientFactory returns SqlClient objects.
        /// </summary>
        public override DbConnection CreateConnection() { return new Connection(); }
    }

    public sealed class Connection : DbConnection
    {
        internal readonly SqliteConnection Inner = new SqliteConnection();

        public override string ConnectionString { get { return Inner.ConnectionString; } set { Inner.ConnectionString = value; } }
        public override string Database { get { return Inner.Database; } }
        public override string DataSource { get { return Inner.DataSource; } }
        public override string ServerVersion { get { return Inner.ServerVersion; } }
        public override ConnectionState State { get { return Inner.State; } }
        public override void ChangeDatabase(string databaseName) { Inner.ChangeDatabase(databaseName); }
        public override void Open() { Inner.Open(); }
        public override void Close() { Inner.Close(); }
        /// <summary>
        /// The isolation level is ignored here, whereas SqlConnection.BeginTransaction applies the
        /// level it is given.
        /// </summary>
        protected override DbTransaction BeginDbTransaction(IsolationLevel isolationLevel) { return Inner.BeginTransaction(); }
        protected override DbCommand CreateDbCommand() { return new Command { Connection = this }; }
    }

    public sealed class Command : DbCommand
    {
        // holds the values as added, names repeated as ODBC allows; they are bound to SQLite on execution
        private readonly OdbcCommand m_Holder = new OdbcCommand();

        public override string CommandText { get; set; }
        /// <summary>
        /// CommandTimeout and CommandType are only stored and never reach SQLite, so every command
        /// runs as SQL text; SqlCommand enforces the timeout and runs a StoredProcedure command by
        /// its name.
        /// </summary>
        public override int CommandTimeout { get; set; }
        public override CommandType CommandType { get; set; }
        public override bool DesignTimeVisible { get; set; }
        public override UpdateRowSource UpdatedRowSource { get; set; }
        protected override DbConnection DbConnection { get; set; }
        protected override DbParameterCollection DbParameterCollection { get { return m_Holder.Parameters; } }
        protected override DbTransaction DbTransaction { get; set; }
        /// <summary>
        /// Cancel does nothing here, whereas SqlCommand.Cancel tries to stop a running command.
        /// </summary>
        public override void Cancel() { }
        public override void Prepare() { }
        protected override DbParameter CreateDbParameter() { return new OdbcParameter(); }

        protected override DbDataReader ExecuteDbDataReader(CommandBehavior behavior) { return ToSqlite().ExecuteReader(behavior); }
        public override int ExecuteNonQuery() { using (var cmd = ToSqlite()) return cmd.ExecuteNonQuery(); }
        public override object ExecuteScalar() { using (var cmd = ToSqlite()) return cmd.ExecuteScalar(); }

        /// <summary>The SQLite command: the rewritten text with the values bound, in this command's transaction.</summary>
        private SqliteCommand ToSqlite()
        {
            var cmd = ((Connection)DbConnection).Inner.CreateCommand();
            cmd.Transaction = (SqliteTransaction)DbTransaction;
            int marks;
            cmd.CommandText = TSql.Rewrite(CommandText, out marks);
            int i = 0;
            foreach (DbParameter p in m_Holder.Parameters)
                cmd.Parameters.Add(new SqliteParameter(marks > 0 ? "@p" + ++i : p.ParameterName, p.Value ?? DBNull.Value));
            return cmd;
        }
    }

    /// <summary>Rewrites the T-SQL forms that the pages send into SQLite's.</summary>
    public static class TSql
    {
        private static readonly Regex Token = new Regex(
            @"\s+|--[^\n]*|/\*.*?\*/|'(?:[^']|'')*'|\[[^\]]*\]|[\w@#$]+|.", RegexOptions.Singleline);
        private static readonly string[] StatementStarts = { "declare", "insert", "update", "delete", "select" };
        private static readonly string[] SetOperators = { "union", "all", "except", "intersect" };

        /// <summary>The SQLite text; marks counts the "?" markers, each now named @p1, @p2, ... in order.</summary>
        public static string Rewrite(string sql, out int marks)
        {
            int pos = 0;
            var state = new State();
            var text = Render(Parse(Token.Matches(sql).Cast<Match>().Select(m => m.Value)
                .Select(t => t.StartsWith("--") || t.StartsWith("/*") ? " " : t).ToList(), ref pos), state, true);
            marks = state.Marks;
            return text;
        }

        private sealed class State
        {
            public int Marks;
            public readonly HashSet<string> TableVariables = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
            public string Statement;    // first keyword of the statement being written, null between statements
            public bool HasSource;      // an insert has reached its select or values
        }

        /// <summary>Tokens into a tree: each parenthesised part is a nested list.</summary>
        private static List<object> Parse(List<string> tokens, ref int pos)
        {
            var items = new List<object>();
            while (pos < tokens.Count)
            {
                var t = tokens[pos++];
                if (t == ")") break;
                items.Add(t == "(" ? (object)Parse(tokens, ref pos) : t);
            }
            return items;
        }

        private static bool Is(object item, string word)
        {
            return item is string && string.Equals((string)item, word, StringComparison.OrdinalIgnoreCase);
        }

        private static int Next(List<object> items, int i)
        {
            for (i++; i < items.Count; i++)
                if (!(items[i] is string) || ((string)items[i]).Trim() != "") return i;
            return -1;
        }

        private static object NextItem(List<object> items, int i)
        {
            int n = Next(items, i);
            return n < 0 ? null : items[n];
        }

        /// <summary>The arguments of a call: the parts between the commas.</summary>
        private static List<List<object>> Split(List<object> group)
        {
            var args = new List<List<object>> { new List<object>() };
            foreach (var item in group)
                if (Is(item, ",")) args.Add(new List<object>());
                else args.Last().Add(item);
            return args;
        }

        private static string Render(List<object> items, State state, bool top)
        {
            var sb = new StringBuilder();
            string prev = null;
            for (int i = 0; i < items.Count; i++)
            {
                var item = items[i];
                var next = NextItem(items, i);
                var group = next as List<object>;
                var word = item as string;
                if (word == null)
                {
                    sb.Append(RenderGroup((List<object>)item, state));
                    prev = ")";
                    continue;
                }
                var lower = word.ToLowerInvariant();
                if (top && StatementStarts.Contains(lower))
                {
                    bool partOfStatement = lower == "select" && (SetOperators.Contains(prev)
                        || (state.Statement == "insert" && !state.HasSource));
                    if (state.Statement != null && !partOfStatement)
                    {
                        sb.Append(";\n");
                        state.Statement = null;
                    }
                    if (state.Statement == null) { state.Statement = lower; state.HasSource = false; }
                    else if (lower == "select") state.HasSource = true;
                }
                if (lower == "values") state.HasSource = true;
                if (lower == ";") state.Statement = null;

                if (lower == "declare" && Is(NextItem(items, Next(items, i)), "table"))
                {
                    // declare @t table(...): a temporary table
                    int name = Next(items, i);
                    var table = ((string)items[name]).TrimStart('@');
                    state.TableVariables.Add(table);
                    sb.Append("drop table if exists temp." + table + ";\ncreate temp table " + table);
                    state.Statement = "create";
                    i = Next(items, name);
                }
                else if (word.StartsWith("@") && state.TableVariables.Contains(word.Substring(1)))
                    sb.Append(word.Substring(1));
                else if (lower == "?")
                    sb.Append("@p" + ++state.Marks);
                else if (lower == "+")
                    sb.Append(next is string && char.IsDigit(((string)next)[0]) ? "+" : "||");
                else if (lower == "isnull")
                    sb.Append("ifnull");
                else if (lower == "varchar" && group != null && group.Count == 1 && Is(group[0], "max"))
                {
                    sb.Append("text");
                    i = Next(items, i);
                }
                else if (lower == "union" && group != null && Is(NextItem(group, -1), "select"))
                {
                    // union (a except b): SQLite takes a compound select in parentheses only as a table
                    sb.Append("union select * from ");
                }
                else if (group != null && (lower == "concat" || lower == "stuff" || lower == "convert"))
                {
                    var args = Split(group).Select(a => Render(a, state, false)).ToList();
                    sb.Append(Function(lower, args));
                    i = Next(items, i);
                }
                else
                    sb.Append(word);
                if (word.Trim() != "") prev = lower;
            }
            return sb.ToString();
        }

        private static string RenderGroup(List<object> group, State state)
        {
            // (select x from ... for XML path(''), elements): the concatenation of x over the rows
            int select = Next(group, -1), from = group.FindIndex(g => Is(g, "from")), xml = group.FindIndex(g => Is(g, "for"));
            if (select >= 0 && Is(group[select], "select") && from > 0 && xml > from && Is(NextItem(group, xml), "xml"))
            {
                var x = Render(group.GetRange(select + 1, from - select - 1), state, false);
                return "(select group_concat(replace(replace(replace(" + x + ",'&','&amp;'),'<','&lt;'),'>','&gt;'),'') "
                    + Render(group.GetRange(from, xml - from), state, false) + ")";
            }
            return "(" + Render(group, state, false) + ")";
        }

        private static string Function(string name, List<string> args)
        {
            switch (name)
            {
                case "concat":
                    return "(" + string.Join("||", args.Select(a => "ifnull(" + a + ",'')")) + ")";
                case "stuff":
                    // SQL Server's STUFF gives null for a start of zero or past the end of the
                    // string, but this substr form still returns a string.
                    return "(substr(" + args[0] + ",1,(" + args[1] + ")-1)||" + args[3] + "||substr(" + args[0] + ",(" + args[1] + ")+(" + args[2] + ")))";
                default:
                    // Any style other than 111 is dropped, leaving a plain cast, whereas SQL
                    // Server's CONVERT formats the value by its style.
                    if (args.Count < 3 || args[2].Trim() != "111")
                        return "cast(" + args[1] + " as " + args[0] + ")";
                    // style 111, yyyy/mm/dd, from 19800115, 1980/1/15 or 1980-01-15, with or without a time
                    var t = "replace(cast(" + args[1] + " as text),'-','/')";
                    var u = "(case when instr(" + t + ",'/') then " + t + " else substr(" + t + ",1,4)||'/'||substr(" + t + ",5,2)||'/'||substr(" + t + ",7) end)";
                    var md = "substr(" + u + ",instr(" + u + ",'/')+1)";
                    return "(case when " + args[1] + " is null then null else printf('%04d/%02d/%02d'," + u + "," + md + ",substr(" + md + ",instr(" + md + ",'/')+1)) end)";
            }
        }
    }
}
