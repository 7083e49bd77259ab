// Stand-in for SQL Server (see Program.cs): runs the T-SQL this program sends against one SQLite
// file per catalog. It rewrites the few constructs SQLite lacks, keeps its own catalog of stored
// procedures (their T-SQL bodies run through a small interpreter) and emulates sysobjects,
// syscolumns, sys.assemblies and sp_columns. Only what this program sends: no general T-SQL engine.
using System.Globalization;
using System.Text.RegularExpressions;
using Microsoft.Data.Sqlite;
using SQLitePCL;

namespace SqlServerStandIn;

sealed class Column { public string Name; public SqlType Type; }

abstract class Item { }
sealed class ResultItem : Item { public List<Column> Columns; public List<object[]> Rows; }
sealed class CountItem : Item { public ushort CurCmd; public long Count; public bool HasCount; }
sealed class MessageItem : Item { public bool Error; public int Number; public byte Severity; public string Text; }

sealed class SqlError : Exception
{
    public readonly int Number; public readonly byte Severity;
    public SqlError(int number, string message, byte severity = 16) : base(message) { Number = number; Severity = severity; }
}

sealed class ReturnSignal : Exception { public int Status; }

enum TK { Word, Str, Num, Var, Punct }
readonly record struct Tok(TK Kind, string Text, int Start, int End, int Depth)
{
    public bool Is(string word) => Kind == TK.Word && string.Equals(Text, word, StringComparison.OrdinalIgnoreCase);
    public bool IsP(string p) => Kind == TK.Punct && Text == p;
    public string Bare => Kind == TK.Word && Text.StartsWith("[") ? Text.Substring(1, Text.Length - 2) : Text;
}

abstract class Stmt { }
sealed class SimpleStmt : Stmt { public string Sql; }
sealed class BlockStmt : Stmt { public List<Stmt> Body; }
sealed class TryStmt : Stmt { public List<Stmt> Try, Catch; }
sealed class IfStmt : Stmt { public string Condition; public Stmt Then, Else; }

sealed class ProcParam { public string Name, Default; public bool HasDefault; }
sealed class ProcDef { public string Name; public List<ProcParam> Params = new(); public List<Stmt> Body; }

sealed class Scope
{
    public readonly Dictionary<string, object> Vars = new(StringComparer.OrdinalIgnoreCase);
    public long RowCount;
}

sealed class Engine : IDisposable
{
    static readonly object InitLock = new();
    static readonly Dictionary<string, ProcDef> ProcCache = new();
    const int ProcIdBase = 1000000;
    public const string DateFormat = "yyyy-MM-dd HH:mm:ss.fff";

    readonly SqliteConnection conn;
    public readonly string Catalog;

    public Engine(string dataDir, string schemaDir, string catalog)
    {
        Catalog = string.IsNullOrEmpty(catalog) ? "master" : catalog;
        var path = Path.Combine(dataDir, Catalog + ".db");
        lock (InitLock)
        {
            var isNew = !File.Exists(path);
            conn = new SqliteConnection("Data Source=" + path + ";Pooling=False");
            conn.Open();
            conn.CreateFunction("getdate", () => DateTime.Now.ToString(DateFormat), false);
            conn.CreateFunction("getutcdate", () => DateTime.UtcNow.ToString(DateFormat), false);
            conn.CreateFunction("newid", () => Guid.NewGuid().ToString().ToUpperInvariant(), false);
            conn.CreateFunction("convert120", (object v) => v == null ? null : ToDateTime(v).ToString(DateFormat));
            Raw("PRAGMA journal_mode=WAL; PRAGMA busy_timeout=10000;" +
                "CREATE TABLE IF NOT EXISTS __procs(id INTEGER PRIMARY KEY, name TEXT COLLATE NOCASE UNIQUE, definition TEXT);" +
                "CREATE TABLE IF NOT EXISTS __procparams(procid INTEGER, ordinal INTEGER, name TEXT COLLATE NOCASE);" +
                "CREATE TABLE IF NOT EXISTS __assemblies(name TEXT COLLATE NOCASE);");
            if (isNew)
            {
                var file = Path.Combine(schemaDir, Catalog.Contains("system", StringComparison.OrdinalIgnoreCase) ? "system.sql" : "company.sql");
                try
                {
                    if (File.Exists(file))
                        foreach (var batch in Regex.Split(File.ReadAllText(file), @"^\s*GO\s*$", RegexOptions.Multiline | RegexOptions.IgnoreCase))
                            if (batch.Trim().Length > 0) RunBatch(batch, new Scope(), new List<Item>());
                }
                catch
                {
                    // No half-made catalog stays behind: the next login tries again.
                    conn.Dispose();
                    SqliteConnection.ClearAllPools();
                    foreach (var f in new[] { path, path + "-wal", path + "-shm" }) File.Delete(f);
                    throw;
                }
            }
        }
        Raw("CREATE TEMP VIEW sysobjects AS " +
            "SELECT m.rowid AS id, m.name COLLATE NOCASE AS name, CASE m.type WHEN 'table' THEN 'U' ELSE 'V' END AS xtype, CASE m.type WHEN 'table' THEN 'U' ELSE 'V' END AS type " +
            "FROM main.sqlite_master m WHERE m.type IN ('table','view') AND m.name NOT LIKE 'sqlite%' AND m.name NOT LIKE '\\_\\_%' ESCAPE '\\' " +
            $"UNION ALL SELECT {ProcIdBase} + p.id, p.name COLLATE NOCASE, 'P', 'P' FROM main.__procs p;" +
            "CREATE TEMP VIEW syscolumns AS " +
            "SELECT m.rowid AS id, c.name COLLATE NOCASE AS name, 0 AS length FROM main.sqlite_master m, pragma_table_info(m.name, 'main') c WHERE m.type IN ('table','view') " +
            $"UNION ALL SELECT {ProcIdBase} + procid, name COLLATE NOCASE, 0 FROM main.__procparams;");
    }

    public void Dispose() => conn.Dispose();

    void Raw(string sql)
    {
        using var cmd = conn.CreateCommand();
        cmd.CommandText = sql;
        cmd.ExecuteNonQuery();
    }

    #region Requests

    /// <summary>A SQL batch, or the @stmt of sp_executesql with its parameters as variables.</summary>
    public void RunBatch(string sql, Scope scope, List<Item> output)
    {
        var t = Tokenize(sql);
        if (t.Count > 1 && t[0].Is("create") && (t[1].Is("procedure") || t[1].Is("proc")))
        {
            CreateProcedure(sql);
            output.Add(new CountItem());
            return;
        }
        ExecList(new Parser(sql, t).ParseAll(), scope, output);
    }

    /// <summary>A stored procedure called by name. Returns its return status; output values are left in args.</summary>
    public int RunProcedure(string name, List<RpcParam> args, List<Item> output)
    {
        name = BareName(name);
        if (name.Equals("sp_columns", StringComparison.OrdinalIgnoreCase))
        {
            output.Add(SpColumns(args.FirstOrDefault(a => a.Name.Equals("@table_name", StringComparison.OrdinalIgnoreCase))?.Value as string ?? ""));
            return 0;
        }
        var def = LoadProc(name) ?? throw new SqlError(2812, $"Could not find stored procedure '{name}'.");
        foreach (var a in args)
            if (!def.Params.Any(p => p.Name.Equals(a.Name, StringComparison.OrdinalIgnoreCase)))
                throw new SqlError(8145, $"{a.Name} is not a parameter for procedure {def.Name}.");
        var scope = new Scope();
        foreach (var p in def.Params)
        {
            var a = args.FirstOrDefault(x => x.Name.Equals(p.Name, StringComparison.OrdinalIgnoreCase));
            if (a != null && !a.IsDefault) scope.Vars[p.Name] = a.Value;
            else if (p.HasDefault) scope.Vars[p.Name] = Literal(p.Default);
            else throw new SqlError(201, $"Procedure or function '{def.Name}' expects parameter '{p.Name}', which was not supplied.");
        }
        var status = 0;
        try { ExecList(def.Body, scope, output); }
        catch (ReturnSignal r) { status = r.Status; }
        foreach (var a in args.Where(x => x.IsOutput)) a.Value = scope.Vars.GetValueOrDefault(a.Name);
        return status;
    }

    #endregion

    #region Interpreter

    void ExecList(List<Stmt> list, Scope scope, List<Item> output)
    {
        foreach (var s in list) Exec(s, scope, output);
    }

    void Exec(Stmt s, Scope scope, List<Item> output)
    {
        switch (s)
        {
            case BlockStmt b: ExecList(b.Body, scope, output); break;
            case TryStmt tc:
                try { ExecList(tc.Try, scope, output); }
                catch (SqlError) { ExecList(tc.Catch, scope, output); }
                break;
            case IfStmt i:
                // @@ROWCOUNT is pasted in as the last recorded count. @@ERROR always reads as 0
                // here, whereas SQL Server gives the number of the error raised by the previous
                // statement.
                var cond = Regex.Replace(i.Condition, "@@ROWCOUNT", scope.RowCount.ToString(CultureInfo.InvariantCulture), RegexOptions.IgnoreCase);
                cond = Regex.Replace(cond, "@@ERROR", "0", RegexOptions.IgnoreCase);
                if (ToBool(Scalar("CASE WHEN " + cond + " THEN 1 ELSE 0 END", scope))) Exec(i.Then, scope, output);
                else if (i.Else != null) Exec(i.Else, scope, output);
                break;
            case SimpleStmt ss: ExecSimple(ss.Sql, scope, output); break;
        }
    }

    void ExecSimple(string sql, Scope scope, List<Item> output)
    {
        var t = Tokenize(sql);
        if (t.Count == 0) return;
        var w0 = t[0].Text.ToLowerInvariant();
        var w1 = t.Count > 1 ? t[1].Text.ToLowerInvariant() : "";
        switch (w0)
        {
            case "declare":
                foreach (var part in SplitItems(t, 1, t.Count, t[0].Depth))
                {
                    var eq = part.FindIndex(x => x.IsP("="));
                    scope.Vars[part[0].Text] = eq < 0 ? null : Scalar(Slice(sql, part[eq + 1], part[^1]), scope);
                }
                return;
            case "set":
                if (t.Count > 2 && t[1].Kind == TK.Var && t[2].IsP("="))
                    scope.Vars[t[1].Text] = Scalar(sql.Substring(t[3].Start), scope);
                return;
            case "print":
                output.Add(new MessageItem { Number = 0, Severity = 0, Text = ToText(Scalar(sql.Substring(t[1].Start), scope)) });
                return;
            case "return":
                throw new ReturnSignal { Status = t.Count > 1 ? (int)ToLong(Scalar(sql.Substring(t[1].Start), scope)) : 0 };
            // Transaction statements are skipped, so ROLLBACK undoes nothing and every change made
            // before it stays, unlike SQL Server, which undoes the work of the open transaction.
            case "begin": case "commit": case "rollback":
                return;
            case "create" when w1 == "table":
                RunSql(TranslateCreateTable(t), scope, output);
                return;
            case "create" when w1 is "unique" or "index" or "nonclustered" or "clustered":
                RunSql(Regex.Replace(Rewrite(sql, out _), @"\b(NON)?CLUSTERED\b", "", RegexOptions.IgnoreCase), scope, output);
                return;
            case "alter" when w1 == "table":
                AlterTable(t, sql, scope, output);
                return;
            case "alter":
                // Only ALTER TABLE is handled. ALTER PROCEDURE, which SQL Server accepts, fails
                // here with error 102, so a procedure can only be replaced by DROP and CREATE.
                throw new SqlError(102, $"Incorrect syntax near '{t[1].Text}'.");
            case "drop" when w1 is "procedure" or "proc":
                var name = BareName(sql.Substring(t[2].Start));
                if (LoadProc(name) == null) throw new SqlError(3701, $"Cannot drop the procedure '{name}', because it does not exist or you do not have permission.");
                Raw($"DELETE FROM __procparams WHERE procid = (SELECT id FROM __procs WHERE name = '{name.Replace("'", "''")}'); DELETE FROM __procs WHERE name = '{name.Replace("'", "''")}';");
                output.Add(new CountItem());
                return;
        }
        var rewritten = Rewrite(sql, out var assignVar);
        RunSql(rewritten, scope, output, assignVar);
    }

    object Scalar(string expr, Scope scope)
    {
        var items = new List<Item>();
        RunSql("SELECT " + Rewrite(expr, out _), scope, items, keepCount: false);
        var r = items.OfType<ResultItem>().FirstOrDefault();
        return r == null || r.Rows.Count == 0 ? null : r.Rows[0][0] is DBNull ? null : r.Rows[0][0];
    }

    /// <summary>Runs SQLite text; a statement with columns gives a result set, or its last value goes to assignVar.</summary>
    void RunSql(string sql, Scope scope, List<Item> output, string assignVar = null, bool keepCount = true)
    {
        var db = conn.Handle;
        var rest = sql;
        while (!string.IsNullOrWhiteSpace(rest))
        {
            if (raw.sqlite3_prepare_v2(db, rest, out var stmt, out var tail) != raw.SQLITE_OK) throw Error(db, sql);
            rest = tail;
            if (stmt == null || stmt.IsInvalid) break;
            using (stmt)
            {
                for (var i = 1; i <= raw.sqlite3_bind_parameter_count(stmt); i++)
                {
                    var pname = raw.sqlite3_bind_parameter_name(stmt, i).utf8_to_string();
                    Bind(stmt, i, pname != null && scope.Vars.TryGetValue(pname, out var v) ? v : null);
                }
                var cols = raw.sqlite3_column_count(stmt);
                var rows = new List<object[]>();
                int rc;
                while ((rc = raw.sqlite3_step(stmt)) == raw.SQLITE_ROW)
                {
                    var row = new object[cols];
                    for (var i = 0; i < cols; i++) row[i] = ColumnValue(stmt, i);
                    rows.Add(row);
                }
                if (rc != raw.SQLITE_DONE) throw Error(db, sql);
                var verb = sql.TrimStart().Split(' ', '\t', '\r', '\n')[0].ToLowerInvariant();
                var curCmd = verb switch { "select" => (ushort)0xC1, "insert" => (ushort)0xC3, "delete" => (ushort)0xC4, "update" => (ushort)0xC5, _ => (ushort)0 };
                var isDml = curCmd is 0xC3 or 0xC4 or 0xC5;
                if (cols > 0 && assignVar == null)
                {
                    var columns = new List<Column>();
                    for (var i = 0; i < cols; i++)
                    {
                        var decl = raw.sqlite3_column_decltype(stmt, i).utf8_to_string();
                        columns.Add(new Column
                        {
                            Name = raw.sqlite3_column_name(stmt, i).utf8_to_string(),
                            Type = SqlType.FromDeclared(decl) ?? SqlType.Infer(rows.Select(r => r[i]))
                        });
                    }
                    output.Add(new ResultItem { Columns = columns, Rows = rows });
                    if (keepCount) scope.RowCount = rows.Count;
                }
                else
                {
                    if (assignVar != null && rows.Count > 0) scope.Vars[assignVar] = rows[^1][0] is DBNull ? null : rows[^1][0];
                    var count = assignVar != null ? rows.Count : isDml ? raw.sqlite3_changes(db) : 0;
                    output.Add(new CountItem { CurCmd = curCmd, Count = count, HasCount = isDml });
                    if (keepCount) scope.RowCount = count;
                }
            }
        }
    }

    static SqlError Error(sqlite3 db, string sql)
    {
        var msg = raw.sqlite3_errmsg(db).utf8_to_string();
        Console.Error.WriteLine("SQL error: " + msg + " in: " + sql.Trim());
        var m = Regex.Match(msg, @"no such table: (?:main\.)?(\S+)");
        if (m.Success) return new SqlError(208, $"Invalid object name '{m.Groups[1].Value}'.");
        m = Regex.Match(msg, @"no such column: (\S+)");
        if (m.Success) return new SqlError(207, $"Invalid column name '{m.Groups[1].Value}'.");
        if (msg.Contains("UNIQUE constraint")) return new SqlError(2627, "Violation of PRIMARY KEY constraint. Cannot insert duplicate key. " + msg);
        if (msg.Contains("NOT NULL constraint")) return new SqlError(515, "Cannot insert the value NULL. " + msg);
        if (msg.Contains("already exists")) return new SqlError(2714, "There is already an object with that name in the database. " + msg);
        // Any SQLite error not matched above is reported as error 102, a syntax error, whatever
        // its real cause, so the number can differ from the one SQL Server would raise.
        return new SqlError(102, "Incorrect syntax. " + msg);
    }

    static void Bind(sqlite3_stmt stmt, int i, object v)
    {
        switch (ToSqlite(v))
        {
            case null: raw.sqlite3_bind_null(stmt, i); break;
            case long l: raw.sqlite3_bind_int64(stmt, i, l); break;
            case double d: raw.sqlite3_bind_double(stmt, i, d); break;
            case byte[] b: raw.sqlite3_bind_blob(stmt, i, b); break;
            case var s: raw.sqlite3_bind_text(stmt, i, (string)s); break;
        }
    }

    static object ColumnValue(sqlite3_stmt stmt, int i) => raw.sqlite3_column_type(stmt, i) switch
    {
        raw.SQLITE_INTEGER => raw.sqlite3_column_int64(stmt, i),
        raw.SQLITE_FLOAT => raw.sqlite3_column_double(stmt, i),
        raw.SQLITE_TEXT => raw.sqlite3_column_text(stmt, i).utf8_to_string(),
        raw.SQLITE_BLOB => raw.sqlite3_column_blob(stmt, i).ToArray(),
        _ => DBNull.Value
    };

    #endregion

    #region Rewriting

    /// <summary>The T-SQL constructs this program uses that SQLite does not accept as written.</summary>
    static string Rewrite(string sql, out string assignVar)
    {
        assignVar = null;
        var s = Regex.Replace(sql, @"\[dbo\]\.|\bdbo\.", "", RegexOptions.IgnoreCase);
        s = Regex.Replace(s, @"\bsys\.assemblies\b", "__assemblies", RegexOptions.IgnoreCase);
        s = Regex.Replace(s, @"\s*\bwith\s*\(\s*nolock\s*\)", "", RegexOptions.IgnoreCase);
        s = Regex.Replace(s, @"\bisnull\s*\(", "ifnull(", RegexOptions.IgnoreCase);
        s = Regex.Replace(s, @"\bscope_identity\s*\(\s*\)", "last_insert_rowid()", RegexOptions.IgnoreCase);
        s = Regex.Replace(s, @"\bconvert\s*\(\s*datetime\s*,\s*([^,()]+?)\s*,\s*120\s*\)", "convert120($1)", RegexOptions.IgnoreCase);
        s = s.TrimEnd().TrimEnd(';');
        var m = Regex.Match(s, @"^\s*select\s+top\s*\(?\s*(\d+)\s*\)?\s+", RegexOptions.IgnoreCase);
        // TOP is rewritten only when the statement starts with SELECT TOP. A TOP in a subquery or
        // after DISTINCT goes to SQLite unchanged, and SQLite has no TOP.
        if (m.Success) s = "select " + s.Substring(m.Length) + " LIMIT " + m.Groups[1].Value;
        m = Regex.Match(s, @"\s+output\s+inserted\.(\[?\w+\]?)", RegexOptions.IgnoreCase);
        if (m.Success) s = s.Remove(m.Index, m.Length) + " RETURNING " + m.Groups[1].Value;
        m = Regex.Match(s, @"^\s*update\s+(\w+)\s+set\s+(.*?)\s+from\s+(\[[^\]]+\]|\w+)\s+\1\s+where\s+(.*)$", RegexOptions.IgnoreCase | RegexOptions.Singleline);
        if (m.Success)
        {
            var alias = m.Groups[1].Value + ".";
            s = "update " + m.Groups[3].Value + " set " + m.Groups[2].Value.Replace(alias, "") + " where " + m.Groups[4].Value.Replace(alias, "");
        }
        m = Regex.Match(s, @"^\s*update\b.*?\bset\s+(@\w+)\s*=\s*(\[?\w+\]?)\s*=", RegexOptions.IgnoreCase | RegexOptions.Singleline);
        if (m.Success)
        {
            assignVar = m.Groups[1].Value;
            s = s.Remove(m.Groups[1].Index, m.Groups[2].Index - m.Groups[1].Index) + " RETURNING " + m.Groups[2].Value;
        }
        // '+' next to a string literal is concatenation.
        var t = Tokenize(s);
        for (var i = t.Count - 1; i >= 0; i--)
            if (t[i].IsP("+") && ((i > 0 && t[i - 1].Kind == TK.Str) || (i + 1 < t.Count && t[i + 1].Kind == TK.Str)))
                s = s.Remove(t[i].Start, 1).Insert(t[i].Start, "||");
        return s;
    }

    static string TranslateCreateTable(List<Tok> t)
    {
        var i = 2;
        var name = ReadName(t, ref i);
        var open = i;
        var close = t.FindIndex(open + 1, x => x.IsP(")") && x.Depth == t[open].Depth);
        var columns = new List<string>();
        var constraints = new List<(bool pk, List<string> cols)>();
        string identity = null;
        foreach (var item in SplitItems(t, open + 1, close, t[open].Depth + 1))
        {
            if (item[0].Is("constraint") || item[0].Is("primary") || item[0].Is("unique"))
            {
                var from = item.FindIndex(x => x.IsP("("));
                var cols = item.Skip(from + 1).TakeWhile(x => !x.IsP(")")).Where(x => x.Kind == TK.Word && !x.Is("asc") && !x.Is("desc")).Select(x => x.Bare).ToList();
                constraints.Add((item.Any(x => x.Is("primary")), cols));
                continue;
            }
            var col = ColumnDef(item, out var isIdentity);
            if (isIdentity) identity = item[0].Bare;
            columns.Add(col);
        }
        foreach (var (pk, cols) in constraints)
        {
            if (pk && identity != null && cols.Count == 1 && cols[0].Equals(identity, StringComparison.OrdinalIgnoreCase)) continue;
            // The identity column always becomes the SQLite primary key, so a table whose declared
            // primary key is another column keeps that key only as UNIQUE here.
            columns.Add((pk && identity == null ? "PRIMARY KEY (" : "UNIQUE (") + string.Join(", ", cols.Select(Q)) + ")");
        }
        return $"CREATE TABLE {Q(name)} ({string.Join(", ", columns)})";
    }

    void AlterTable(List<Tok> t, string sql, Scope scope, List<Item> output)
    {
        var i = 2;
        var name = ReadName(t, ref i);
        if (!t[i].Is("add")) { RunSql(Rewrite(sql, out _), scope, output); return; }
        foreach (var item in SplitItems(t, i + 1, t.Count, t[i].Depth))
        {
            var col = ColumnDef(item, out _);
            var newGuid = col.Contains("(newid())", StringComparison.OrdinalIgnoreCase);
            // A NEWID() default is stored as a fixed GUID, and only rows already present get fresh
            // values from the UPDATE below. Rows inserted later without a value all get that fixed
            // GUID, where SQL Server gives each row a new one.
            if (newGuid) col = col.Replace("(newid())", "'00000000-0000-0000-0000-000000000000'", StringComparison.OrdinalIgnoreCase);
            RunSql($"ALTER TABLE {Q(name)} ADD COLUMN {col}", scope, output);
            if (newGuid) RunSql($"UPDATE {Q(name)} SET {Q(item[0].Bare)} = newid()", scope, new List<Item>());
        }
    }

    /// <summary>One T-SQL column definition as SQLite DDL; the declared type is kept for the wire.</summary>
    static string ColumnDef(List<Tok> item, out bool isIdentity)
    {
        var k = 1;
        var type = item[k++].Bare.ToLowerInvariant();
        if (k < item.Count && item[k].IsP("("))
        {
            var end = item.FindIndex(k, x => x.IsP(")") && x.Depth == item[k].Depth);
            type += "(" + string.Join(",", item.Skip(k + 1).Take(end - k - 1).Where(x => !x.IsP(",")).Select(x => x.Is("max") ? "-1" : x.Text)) + ")";
            k = end + 1;
        }
        isIdentity = item.Any(x => x.Is("identity"));
        // The identity seed and increment are dropped: IDENTITY(100,1) still numbers rows from 1
        // here, where SQL Server starts at 100.
        if (isIdentity) return Q(item[0].Bare) + " INTEGER PRIMARY KEY AUTOINCREMENT";
        var sb = Q(item[0].Bare) + " " + type;
        if (Regex.IsMatch(type, "char|text|sysname|xml")) sb += " COLLATE NOCASE";
        for (; k < item.Count; k++)
        {
            if (item[k].Is("not") && k + 1 < item.Count && item[k + 1].Is("null")) { sb += " NOT NULL"; k++; }
            else if (item[k].Is("primary")) { sb += " PRIMARY KEY"; k++; }
            else if (item[k].Is("unique")) sb += " UNIQUE";
            else if (item[k].Is("default"))
            {
                var start = item[k + 1];
                var last = start.IsP("(") ? item.FindIndex(k + 1, x => x.IsP(")") && x.Depth == start.Depth)
                    : k + 2 < item.Count && item[k + 2].IsP("(") ? item.FindIndex(k + 2, x => x.IsP(")") && x.Depth == start.Depth) : k + 1;
                var expr = string.Concat(item.Skip(k + 1).Take(last - k).Select(x => x.Text));
                while (expr.StartsWith("(") && expr.EndsWith(")")) expr = expr.Substring(1, expr.Length - 2);
                // SQLite's CURRENT_TIMESTAMP is UTC and has no milliseconds. Such defaults
                // therefore differ from SQL Server's getdate(), which gives local time, and from
                // the getdate function registered in the constructor.
                if (Regex.IsMatch(expr, @"^(getdate|getutcdate|sysdatetime)\(\)$", RegexOptions.IgnoreCase)) expr = "CURRENT_TIMESTAMP";
                else if (type.StartsWith("date") && Regex.IsMatch(expr, @"^\d+$")) expr = "'" + new DateTime(1900, 1, 1).AddDays(int.Parse(expr)).ToString(DateFormat) + "'";
                else expr = "(" + expr + ")";
                sb += " DEFAULT " + expr;
                k = last;
            }
        }
        return sb;
    }

    static string ReadName(List<Tok> t, ref int i)
    {
        var name = t[i++].Bare;
        while (i + 1 < t.Count && t[i].IsP(".")) { name = t[i + 1].Bare; i += 2; }
        return name;
    }

    /// <summary>The items of a list between start and end split at commas of the given depth; a CONSTRAINT after a column starts a new item too.</summary>
    static List<List<Tok>> SplitItems(List<Tok> t, int start, int end, int depth)
    {
        var items = new List<List<Tok>> { new() };
        for (var i = start; i < end; i++)
        {
            if (t[i].Depth == depth && t[i].IsP(",")) { items.Add(new()); continue; }
            if (t[i].Depth == depth && t[i].Is("constraint") && items[^1].Count > 0) items.Add(new());
            items[^1].Add(t[i]);
        }
        return items.Where(x => x.Count > 0).ToList();
    }

    static string Q(string name) => "[" + name + "]";

    static string Slice(string sql, Tok from, Tok to) => sql.Substring(from.Start, to.End - from.Start);

    static string BareName(string name)
    {
        var parts = name.Trim().Split('.');
        return parts[^1].Trim().TrimStart('[').TrimEnd(']');
    }

    #endregion

    #region Procedures and catalog

    void CreateProcedure(string sql)
    {
        var def = ParseProc(sql);
        if (LoadProc(def.Name) != null) throw new SqlError(2714, $"There is already an object named '{def.Name}' in the database.");
        using var tx = conn.BeginTransaction();
        using (var cmd = conn.CreateCommand())
        {
            cmd.CommandText = "INSERT INTO __procs(name, definition) VALUES ($n, $d) RETURNING id";
            cmd.Parameters.AddWithValue("$n", def.Name);
            cmd.Parameters.AddWithValue("$d", sql);
            var id = (long)cmd.ExecuteScalar();
            cmd.CommandText = "INSERT INTO __procparams(procid, ordinal, name) VALUES ($id, $o, $p)";
            cmd.Parameters.Clear();
            var pId = cmd.Parameters.Add("$id", SqliteType.Integer); var pO = cmd.Parameters.Add("$o", SqliteType.Integer); var pP = cmd.Parameters.Add("$p", SqliteType.Text);
            for (var i = 0; i < def.Params.Count; i++) { pId.Value = id; pO.Value = i + 1; pP.Value = def.Params[i].Name; cmd.ExecuteNonQuery(); }
        }
        tx.Commit();
    }

    ProcDef LoadProc(string name)
    {
        using var cmd = conn.CreateCommand();
        cmd.CommandText = "SELECT definition FROM __procs WHERE name = $n";
        cmd.Parameters.AddWithValue("$n", name);
        if (cmd.ExecuteScalar() is not string sql) return null;
        lock (ProcCache)
        {
            if (!ProcCache.TryGetValue(sql, out var def)) ProcCache[sql] = def = ParseProc(sql);
            return def;
        }
    }

    static ProcDef ParseProc(string sql)
    {
        var t = Tokenize(sql);
        var i = 2;
        var def = new ProcDef { Name = ReadName(t, ref i) };
        var asAt = t.FindIndex(i, x => x.Is("as") && x.Depth == 0);
        var start = i; var end = asAt;
        var depth = 0;
        if (start < end && t[start].IsP("(")) { start++; end--; depth = 1; }
        foreach (var item in SplitItems(t, start, end, depth))
        {
            // The declared type and OUTPUT are not kept: values are bound as sent, outputs follow the call.
            var p = new ProcParam { Name = item[0].Text };
            var eq = item.FindIndex(x => x.IsP("=") && x.Depth == item[0].Depth);
            if (eq >= 0) { p.HasDefault = true; p.Default = item[eq + 1].IsP("-") ? "-" + item[eq + 2].Text : item[eq + 1].Text; }
            def.Params.Add(p);
        }
        var body = sql.Substring(t[asAt].End);
        def.Body = new Parser(body, Tokenize(body)).ParseAll();
        return def;
    }

    static object Literal(string text)
    {
        if (text == null || text.Equals("null", StringComparison.OrdinalIgnoreCase)) return null;
        if (text.StartsWith("'")) return text.Substring(1, text.Length - 2).Replace("''", "'");
        if (long.TryParse(text, NumberStyles.Integer, CultureInfo.InvariantCulture, out var l)) return l;
        return double.Parse(text, CultureInfo.InvariantCulture);
    }

    /// <summary>The result set of sp_columns for one table or view.</summary>
    ResultItem SpColumns(string table)
    {
        table = BareName(table);
        var r = new ResultItem { Columns = new(), Rows = new() };
        foreach (var (n, type) in new[] { ("TABLE_QUALIFIER", "sysname"), ("TABLE_OWNER", "sysname"), ("TABLE_NAME", "sysname"), ("COLUMN_NAME", "sysname"),
                     ("DATA_TYPE", "smallint"), ("TYPE_NAME", "sysname"), ("PRECISION", "int"), ("LENGTH", "int"), ("SCALE", "smallint"), ("RADIX", "smallint"),
                     ("NULLABLE", "smallint"), ("REMARKS", "varchar(254)"), ("COLUMN_DEF", "nvarchar(4000)"), ("SQL_DATA_TYPE", "smallint"),
                     ("SQL_DATETIME_SUB", "smallint"), ("CHAR_OCTET_LENGTH", "int"), ("ORDINAL_POSITION", "int"), ("IS_NULLABLE", "varchar(254)"), ("SS_DATA_TYPE", "tinyint") })
            r.Columns.Add(new Column { Name = n, Type = SqlType.FromDeclared(type) });
        using var cmd = conn.CreateCommand();
        cmd.CommandText = "SELECT name, type, \"notnull\", pk, dflt_value, cid FROM pragma_table_info($t)";
        cmd.Parameters.AddWithValue("$t", table);
        using var rd = cmd.ExecuteReader();
        while (rd.Read())
        {
            var decl = rd.GetString(1);
            var baseName = Regex.Replace(decl, @"\(.*$", "").Trim().ToLowerInvariant();
            var identity = decl == "INTEGER" && rd.GetInt64(3) == 1;
            var size = Regex.Match(decl, @"\((-?\d+)").Groups[1].Value;
            var scale = Regex.Match(decl, @",\s*(\d+)").Groups[1].Value;
            var (odbc, precision) = baseName switch
            {
                "int" or "integer" => (4, 10), "smallint" => (5, 5), "tinyint" => (-6, 3), "bigint" => (-5, 19), "bit" => (-7, 1),
                "decimal" => (3, size == "" ? 18 : int.Parse(size)), "numeric" => (2, size == "" ? 18 : int.Parse(size)), "money" => (3, 19),
                "float" => (6, 15), "real" => (7, 7), "datetime" or "datetime2" or "smalldatetime" or "date" => (11, 23),
                "uniqueidentifier" => (-11, 36), "char" => (1, 0), "varchar" => (12, 0), "nchar" => (-8, 0), "nvarchar" => (-9, 0),
                "text" => (-1, 0), "ntext" => (-10, 0), "varbinary" or "binary" => (-3, 0), "image" => (-4, 0), _ => (12, 0)
            };
            if (precision == 0) precision = size == "" || size == "-1" ? int.MaxValue : int.Parse(size);
            var nullable = rd.GetInt64(2) == 0 && !identity;
            // LENGTH repeats PRECISION here, so an int column reports 10 for both, while SQL
            // Server's sp_columns gives LENGTH 4, its size in bytes.
            r.Rows.Add(new object[] { Catalog, "dbo", table, rd.GetString(0), (long)odbc, baseName == "integer" || identity ? "int identity" : baseName,
                (long)precision, (long)precision, scale == "" ? DBNull.Value : long.Parse(scale), 10L, nullable ? 1L : 0L, DBNull.Value,
                rd.IsDBNull(4) ? DBNull.Value : rd.GetString(4), (long)odbc, DBNull.Value, DBNull.Value, rd.GetInt64(5) + 1, nullable ? "YES" : "NO", 0L });
        }
        return r;
    }

    #endregion

    #region Values

    public static bool LooksLikeDateTime(string s) => Regex.IsMatch(s, @"^\d{4}-\d{2}-\d{2}[ T]\d{2}:\d{2}:\d{2}(\.\d{1,7})?$");

    /// <summary>How a value is stored: dates and GUIDs as text, bits as integers, decimals as reals.</summary>
    public static object ToSqlite(object v) => v switch
    {
        null or DBNull => null,
        string or long or double or byte[] => v,
        int or short or byte => Convert.ToInt64(v),
        bool b => b ? 1L : 0L,
        float or decimal => Convert.ToDouble(v, CultureInfo.InvariantCulture),
        DateTime d => d.ToString(DateFormat, CultureInfo.InvariantCulture),
        Guid g => g.ToString().ToUpperInvariant(),
        _ => Convert.ToString(v, CultureInfo.InvariantCulture)
    };

    /// <summary>
    /// A string with a fraction is truncated, so '2.9' gives 2, where SQL Server's conversion of
    /// '2.9' to int raises an error.
    /// </summary>
    public static long ToLong(object v) => v switch
    {
        bool b => b ? 1 : 0,
        string s => s.Trim() == "" ? 0 : (long)decimal.Parse(s, NumberStyles.Float, CultureInfo.InvariantCulture),
        double d => (long)d,
        _ => Convert.ToInt64(v, CultureInfo.InvariantCulture)
    };

    public static bool ToBool(object v) => v switch
    {
        bool b => b,
        string s => s.Trim() is "1" or "true" or "True" or "TRUE",
        _ => ToLong(v) != 0
    };

    public static double ToDouble(object v) => v is string s ? double.Parse(s, CultureInfo.InvariantCulture) : Convert.ToDouble(v, CultureInfo.InvariantCulture);

    public static decimal ToDecimal(object v) => v switch
    {
        string s => s.Trim() == "" ? 0 : decimal.Parse(s, NumberStyles.Float, CultureInfo.InvariantCulture),
        double d => (decimal)d,
        _ => Convert.ToDecimal(v, CultureInfo.InvariantCulture)
    };

    public static DateTime ToDateTime(object v) => v switch
    {
        DateTime d => d,
        long or double or int => new DateTime(1900, 1, 1).AddDays(Convert.ToDouble(v)),
        string s => DateTime.Parse(s, CultureInfo.InvariantCulture),
        _ => throw new SqlError(241, "Conversion failed when converting date and/or time from character string.")
    };

    public static Guid ToGuid(object v) => v switch
    {
        Guid g => g,
        byte[] b => new Guid(b),
        _ => Guid.Parse(ToText(v))
    };

    public static byte[] ToBytes(object v) => v is byte[] b ? b : System.Text.Encoding.UTF8.GetBytes(ToText(v));

    public static string ToText(object v) => v switch
    {
        null or DBNull => null,
        string s => s,
        double d => d.ToString("R", CultureInfo.InvariantCulture),
        bool b => b ? "1" : "0",
        DateTime d => d.ToString(DateFormat, CultureInfo.InvariantCulture),
        Guid g => g.ToString().ToUpperInvariant(),
        byte[] b => SqlType.Latin1.GetString(b),
        _ => Convert.ToString(v, CultureInfo.InvariantCulture)
    };

    #endregion

    #region Tokens

    public static List<Tok> Tokenize(string s)
    {
        var list = new List<Tok>();
        var depth = 0;
        var i = 0;
        while (i < s.Length)
        {
            var c = s[i];
            var start = i;
            if (char.IsWhiteSpace(c)) { i++; continue; }
            if (c == '-' && i + 1 < s.Length && s[i + 1] == '-') { while (i < s.Length && s[i] != '\n') i++; continue; }
            if (c == '/' && i + 1 < s.Length && s[i + 1] == '*') { var e = s.IndexOf("*/", i + 2, StringComparison.Ordinal); i = e < 0 ? s.Length : e + 2; continue; }
            if (c == '\'' || ((c == 'N' || c == 'n') && i + 1 < s.Length && s[i + 1] == '\''))
            {
                if (c != '\'') { i++; start = i; }
                i++;
                while (i < s.Length) { if (s[i] == '\'') { if (i + 1 < s.Length && s[i + 1] == '\'') { i += 2; continue; } i++; break; } i++; }
                list.Add(new Tok(TK.Str, s.Substring(start, i - start), start, i, depth));
                continue;
            }
            if (c == '[') { var e = s.IndexOf(']', i); i = e < 0 ? s.Length : e + 1; list.Add(new Tok(TK.Word, s.Substring(start, i - start), start, i, depth)); continue; }
            if (c == '@')
            {
                i++;
                while (i < s.Length && (char.IsLetterOrDigit(s[i]) || s[i] is '_' or '@' or '#' or '$')) i++;
                list.Add(new Tok(TK.Var, s.Substring(start, i - start), start, i, depth));
                continue;
            }
            if (char.IsLetter(c) || c is '_' or '#')
            {
                while (i < s.Length && (char.IsLetterOrDigit(s[i]) || s[i] is '_' or '#' or '$')) i++;
                list.Add(new Tok(TK.Word, s.Substring(start, i - start), start, i, depth));
                continue;
            }
            if (char.IsDigit(c))
            {
                while (i < s.Length && (char.IsDigit(s[i]) || s[i] == '.')) i++;
                list.Add(new Tok(TK.Num, s.Substring(start, i - start), start, i, depth));
                continue;
            }
            if (c == '(') { list.Add(new Tok(TK.Punct, "(", i, i + 1, depth)); depth++; i++; continue; }
            if (c == ')') { depth--; list.Add(new Tok(TK.Punct, ")", i, i + 1, depth)); i++; continue; }
            if (i + 1 < s.Length && s.Substring(i, 2) is ">=" or "<=" or "<>" or "!=" or "||")
            {
                list.Add(new Tok(TK.Punct, s.Substring(i, 2), i, i + 2, depth)); i += 2; continue;
            }
            list.Add(new Tok(TK.Punct, c.ToString(), i, i + 1, depth));
            i++;
        }
        return list;
    }

    /// <summary>Splits a batch or procedure body into statements, with BEGIN/END, TRY/CATCH and IF blocks.</summary>
    sealed class Parser
    {
        static readonly HashSet<string> StatementWords = new(StringComparer.OrdinalIgnoreCase)
            { "insert", "update", "delete", "select", "set", "begin", "return", "print", "declare", "exec", "execute", "create", "drop", "alter" };

        readonly string src; readonly List<Tok> t; int p;
        public Parser(string src, List<Tok> tokens) { this.src = src; t = tokens; }

        bool Is(int i, string word) => i < t.Count && t[i].Is(word);

        public List<Stmt> ParseAll()
        {
            var list = new List<Stmt>();
            while (p < t.Count) { if (t[p].IsP(";")) { p++; continue; } list.Add(Statement()); }
            return list;
        }

        List<Stmt> UntilEnd()
        {
            var list = new List<Stmt>();
            while (p < t.Count && !t[p].Is("end")) { if (t[p].IsP(";")) { p++; continue; } list.Add(Statement()); }
            p++;
            return list;
        }

        Stmt Statement()
        {
            if (t[p].Is("begin") && Is(p + 1, "try"))
            {
                p += 2;
                var tryBody = UntilEnd(); p++;                     // END TRY
                p += 2;                                            // BEGIN CATCH
                var catchBody = UntilEnd(); p++;                   // END CATCH
                return new TryStmt { Try = tryBody, Catch = catchBody };
            }
            if (t[p].Is("begin") && !Is(p + 1, "tran") && !Is(p + 1, "transaction"))
            {
                p++;
                return new BlockStmt { Body = UntilEnd() };
            }
            if (t[p].Is("if"))
            {
                var depth = t[p].Depth;
                var s = ++p;
                while (p < t.Count && !(t[p].Depth == depth && t[p].Kind == TK.Word && StatementWords.Contains(t[p].Text))) p++;
                var cond = src.Substring(t[s].Start, t[p - 1].End - t[s].Start);
                var then = Statement();
                while (p < t.Count && t[p].IsP(";")) p++;
                Stmt other = null;
                if (p < t.Count && t[p].Is("else")) { p++; other = Statement(); }
                return new IfStmt { Condition = cond, Then = then, Else = other };
            }
            var start = p; var d0 = t[p].Depth; var cases = 0;
            for (p++; p < t.Count; p++)
            {
                var k = t[p];
                if (k.Depth != d0) continue;
                // A statement ends only at a semicolon or at BEGIN, CREATE, IF, ELSE or END on its
                // level. "SELECT 1 SELECT 2" therefore becomes one statement that SQLite rejects,
                // while SQL Server runs both.
                if (k.IsP(";") || k.Is("begin") || k.Is("create") || k.Is("if") || (k.Is("else") && cases == 0)) break;
                if (k.Is("case")) cases++;
                else if (k.Is("end")) { if (cases == 0) break; cases--; }
            }
            return new SimpleStmt { Sql = src.Substring(t[start].Start, t[p - 1].End - t[start].Start) };
        }
    }

    #endregion
}
