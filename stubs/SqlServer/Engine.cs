// Runs T-SQL batches, stored procedures and scalar functions for one connection of the SQL Server stand-in, on the
// catalog's SQLite file. Plain statements are rewritten by TSql.cs and run by SQLite; the rest is run here.
//
// The subset it accepts (what the procedures and functions written in db/ use):
//   CREATE PROCEDURE name @p type [OUTPUT], ... AS <statements>
//   CREATE FUNCTION name (@p type, ...) RETURNS type AS BEGIN <statements> RETURN expr END   (scalar only;
//     callable as dbo.name(...) or name(...) inside any statement); each CREATE is a batch of its own (end it with GO)
//   statements: SET @x = expr | (SELECT ...);  IF cond stmt [ELSE stmt], cond may use EXISTS(...), NOT, AND, OR, IS NULL;
//     BEGIN ... END;  RETURN expr;  EXEC (string expr);  SET NOCOUNT ON|OFF (other SET options ignored);
//     SELECT / INSERT / UPDATE / DELETE / WITH (CTE) using @variables, as TSql.cs rewrites them
//   Statements need no ';' between them. Not accepted: DECLARE, WHILE, calls of other procedures, transaction
//   statements (SqlClient's transactions come as Transaction Manager requests), RAISERROR/THROW, cursors, table
//   variables, #temp tables, SELECT ... INTO, SELECT @x = ..., DELETE with a FROM clause of joins (UPDATE alias SET ..
//   FROM .. JOIN: UpdateFrom.cs), TRY/CATCH, table-valued functions.
using Microsoft.Data.Sqlite;

/// <summary>
/// Parses each batch into a tree of statements. It runs IF, SET, RETURN, EXEC and BEGIN…END blocks
/// itself and hands every other statement to SQLite after Rewrite turns it into SQLite SQL.
/// Variables live in a Frame that each batch, procedure call and function call replaces and then
/// restores. A command receives, as SQLite parameters, only the frame variables its text names.
/// Procedures and functions are stored as source in __modules and reparsed on every call; functions
/// are also registered with SQLite so that statements can call them. Result sets, row counts and
/// transaction changes collect in Outputs.
/// </summary>
public class Variable
{
    public string Type;
    public object Value;
    public Variable(string type, object value) { Type = type; Value = Functions.Convert(type, value); }
}

public class ResultSet
{
    public List<string> Names = new();
    public List<string> Types = new();
    public List<object[]> Rows = new();
}

/// <summary>A change of the transaction, with its ENVCHANGE type.</summary>
public enum Tran { Begin = 8, Commit = 9, Rollback = 10 }

/// <summary>An argument of a procedure call: by name or by position.</summary>
public class Arg
{
    public string Name;
    public string Type;
    public object Value;
    public bool Output;
    public bool Default;
}

public class Engine : IRewriteContext
{
    class Frame
    {
        public Dictionary<string, Variable> Vars = new(StringComparer.OrdinalIgnoreCase);
        public object Return;
        public bool Returned;
    }

    class Stmt
    {
        public string Kind;
        public List<Tok> Toks;
        public Stmt Then, Else;
        public List<Stmt> Body;
        public string Text;
    }

    static readonly HashSet<string> Starts = new(StringComparer.OrdinalIgnoreCase)
    {
        "select", "insert", "update", "delete", "set", "if", "else", "begin", "end", "return", "exec", "create", "with"
    };

    public readonly SqliteConnection Db;
    readonly Catalogs catalogs;
    public string Catalog { get; }
    public int TranCount { get; private set; }
    public bool NoCount;
    /// <summary>What the request has produced so far: ResultSet, a row count (long) or Tran.</summary>
    public List<object> Outputs = new();
    Frame frame = new();
    HashSet<string> textColumns;
    readonly Dictionary<string, string> declaredTypes = new(StringComparer.OrdinalIgnoreCase);
    readonly HashSet<string> attached = new(StringComparer.OrdinalIgnoreCase);

    public Engine(Catalogs catalogs, string catalog, string path)
    {
        this.catalogs = catalogs;
        Catalog = catalog;
        Db = new SqliteConnection(new SqliteConnectionStringBuilder { DataSource = path, DefaultTimeout = 60, Pooling = false }.ToString());
        Db.Open();
        Raw("PRAGMA journal_mode=WAL; PRAGMA busy_timeout=30000; CREATE TABLE IF NOT EXISTS __modules(name TEXT PRIMARY KEY COLLATE NOCASE, kind TEXT, body TEXT)");
        Functions.Register(Db);
        using var cmd = Own("SELECT name FROM __modules WHERE kind = 'function'");
        using var r = cmd.ExecuteReader();
        while (r.Read()) RegisterFunction(r.GetString(0));
    }

    // ---- requests ----

    /// <summary>Runs a batch; parameters (sp_executesql) are its variables.</summary>
    public void RunBatch(string text, IEnumerable<Arg> parameters = null)
    {
        var saved = frame;
        frame = new Frame();
        try
        {
            foreach (var p in parameters ?? Enumerable.Empty<Arg>())
            {
                if (p.Default) throw new TsqlError(8178, $"The parameterized query expects the parameter '{p.Name}', which was not supplied.");
                frame.Vars[p.Name] = new Variable(p.Type, p.Value);
            }
            Run(Parse(Lexer.Tokenize(text), text));
        }
        finally { frame = saved; }
    }

    /// <summary>Calls a stored procedure; sets the values of its OUTPUT arguments.</summary>
    public void CallProc(string name, List<Arg> args)
    {
        var (kind, text) = Module(name);
        if (kind != "procedure") throw new TsqlError(2812, $"Could not find stored procedure '{name}'.");
        var t = Lexer.Tokenize(text);
        int p = 2;
        string procName = Name(t, ref p);
        var declared = Params(t, ref p);
        var f = new Frame();
        foreach (var (pname, ptype) in declared)
        {
            var arg = args.FirstOrDefault(a => a.Name.Equals(pname, StringComparison.OrdinalIgnoreCase));
            if ((arg == null || arg.Default) && !(arg != null && arg.Output))
                throw new TsqlError(201, $"Procedure or function '{procName}' expects parameter '{pname}', which was not supplied.");
            f.Vars[pname] = new Variable(ptype, arg.Default ? null : arg.Value);
        }
        foreach (var a in args.Where(a => !declared.Any(d => d.Name.Equals(a.Name, StringComparison.OrdinalIgnoreCase))))
            throw new TsqlError(8145, $"{a.Name} is not a parameter for procedure {procName}.");
        var saved = frame;
        frame = f;
        try { Run(Parse(t.GetRange(p, t.Count - p), text)); }
        finally { frame = saved; }
        foreach (var a in args.Where(a => a.Output)) a.Value = f.Vars[a.Name].Value;
    }

    // A transaction that begins or ends is told to the client (Tran in Outputs), as SQL Server does.
    public void Begin()
    {
        if (TranCount++ > 0) return;
        // BEGIN IMMEDIATE takes SQLite's write lock on the whole database file at once. Writes
        // from other connections therefore wait, up to the busy timeout, until commit or rollback,
        // whereas SQL Server locks only the rows and pages touched.
        Raw("BEGIN IMMEDIATE");
        Outputs.Add(Tran.Begin);
    }

    public void Commit()
    {
        if (TranCount == 0) throw new TsqlError(3902, "The COMMIT TRANSACTION request has no corresponding BEGIN TRANSACTION.");
        if (--TranCount > 0) return;
        Raw("COMMIT");
        Outputs.Add(Tran.Commit);
    }

    public void Rollback()
    {
        if (TranCount == 0) throw new TsqlError(3903, "The ROLLBACK TRANSACTION request has no corresponding BEGIN TRANSACTION.");
        TranCount = 0;
        Raw("ROLLBACK");
        Outputs.Add(Tran.Rollback);
    }

    // ---- parsing ----

    List<Stmt> Parse(List<Tok> t, string text)
    {
        var list = new List<Stmt>();
        int p = 0;
        while (p < t.Count)
        {
            var s = ParseOne(t, ref p, text);
            if (s != null) list.Add(s);
        }
        return list;
    }

    static TsqlError Syntax(List<Tok> t, int p) =>
        new(102, p < t.Count ? $"Incorrect syntax near '{t[p].Text}'." : "Incorrect syntax near the end of the batch.", 15);

    Stmt ParseOne(List<Tok> t, ref int p, string text)
    {
        if (p >= t.Count) throw Syntax(t, p);
        var x = t[p];
        if (x.Op(";")) { p++; return null; }
        if (x.Kind != TokKind.Word) throw Syntax(t, p);
        Tok next = p + 1 < t.Count ? t[p + 1] : null;
        int e;
        switch (x.Lower)
        {
            case "begin":
                p++;
                var body = new List<Stmt>();
                while (p < t.Count && !t[p].Is("end"))
                {
                    var s = ParseOne(t, ref p, text);
                    if (s != null) body.Add(s);
                }
                if (p >= t.Count) throw Syntax(t, p);
                p++;
                return new Stmt { Kind = "block", Body = body };
            case "if":
                e = End(t, p + 1, "expr");
                var cond = t.GetRange(p + 1, e - p - 1);
                p = e;
                var st = new Stmt { Kind = "if", Toks = cond, Then = ParseOne(t, ref p, text) };
                if (p < t.Count && t[p].Is("else"))
                {
                    p++;
                    st.Else = ParseOne(t, ref p, text);
                }
                return st;
            case "else":
            case "end":
                throw Syntax(t, p);
            case "set" when next != null && next.Kind == TokKind.Var:
                e = End(t, p + 3, "expr");
                var set = new Stmt { Kind = "set", Toks = t.GetRange(p + 1, e - p - 1) };
                p = e;
                return set;
            case "set":
                e = End(t, p + 1, "expr");
                var option = new Stmt { Kind = "option", Toks = t.GetRange(p + 1, e - p - 1) };
                p = e;
                return option;
            case "exec":
                e = End(t, p + 1, "expr");
                var stmt = new Stmt { Kind = "exec", Toks = t.GetRange(p + 1, e - p - 1) };
                p = e;
                return stmt;
            case "return":
                p++;
                e = End(t, p, "expr");
                var ret = new Stmt { Kind = "return", Toks = t.GetRange(p, e - p) };
                p = e;
                return ret;
            case "create" when next != null && next.IsAny("procedure", "function"):
                var module = new Stmt { Kind = "module", Toks = t.GetRange(p, t.Count - p), Text = text.Substring(x.Pos) };
                p = t.Count;
                return module;
            default:
                e = End(t, p + 1, x.Lower);
                var plain = new Stmt { Kind = "plain", Toks = t.GetRange(p, e - p) };
                p = e;
                return plain;
        }
    }

    static bool IsStart(List<Tok> t, int i)
    {
        if (t[i].Kind != TokKind.Word || !Starts.Contains(t[i].Text)) return false;
        if (t[i].Is("with")) return i + 2 < t.Count && t[i + 1].IsName && t[i + 2].Is("as");
        return true;
    }

    /// <summary>Where the statement of this kind that goes on at start ends: at the next statement at depth 0.</summary>
    static int End(List<Tok> t, int start, string kind)
    {
        int depth = 0, cases = 0;
        bool sawSet = false, sawBody = false, sawMain = false;
        for (int i = start; i < t.Count; i++)
        {
            var x = t[i];
            if (x.Op("(")) { depth++; continue; }
            if (x.Op(")")) { depth--; continue; }
            if (depth > 0) continue;
            if (x.Op(";")) return i;
            if (x.Is("case")) { cases++; continue; }
            if (x.Is("end") && cases > 0) { cases--; continue; }
            if (cases > 0 || !IsStart(t, i)) { if (x.Is("values")) sawBody = true; continue; }
            var prev = i > 0 ? t[i - 1] : null;
            if (x.Is("select") && prev != null && prev.IsAny("union", "all")) continue;
            if (kind == "with" && !sawMain && x.IsAny("select", "insert", "update", "delete")) { sawMain = true; kind = x.Lower; continue; }
            if (kind == "insert" && !sawBody && x.Is("select")) { sawBody = true; continue; }
            if (kind == "update" && !sawSet && x.Is("set")) { sawSet = true; continue; }
            return i;
        }
        return t.Count;
    }

    static string Name(List<Tok> t, ref int p)
    {
        string name = t[p++].Text;
        while (p + 1 < t.Count && t[p].Op(".")) { name = t[p + 1].Text; p += 2; }
        return name;
    }

    /// <summary>Parameter declarations of a procedure or function, up to the word (AS, RETURNS) that follows them.</summary>
    static List<(string Name, string Type)> Params(List<Tok> t, ref int p)
    {
        var list = new List<(string, string)>();
        while (p < t.Count && t[p].Kind == TokKind.Var)
        {
            string name = t[p++].Text;
            list.Add((name, Type(t, ref p)));
            if (t[p].Is("output")) p++;
            if (t[p].Op(",")) p++;
        }
        if (t[p].Op(")")) p++;
        p++;
        return list;
    }

    static string Type(List<Tok> t, ref int p)
    {
        string type = t[p++].Text;
        if (p < t.Count && t[p].Op("("))
        {
            int c = Lexer.Close(t, p);
            type += "(" + string.Join("", t.GetRange(p + 1, c - p - 1).Select(x => x.Text)) + ")";
            p = c + 1;
        }
        return type.ToLowerInvariant();
    }

    // ---- running ----

    void Run(List<Stmt> list)
    {
        foreach (var s in list)
        {
            Run(s);
            if (frame.Returned) return;
        }
    }

    void Run(Stmt s)
    {
        switch (s.Kind)
        {
            case "block": Run(s.Body); break;
            case "if":
                if (Truth(s.Toks)) Run(s.Then);
                else if (s.Else != null) Run(s.Else);
                break;
            case "set":
                var v = Lookup(s.Toks[0].Text);
                if (!s.Toks[1].Op("=")) throw Syntax(s.Toks, 1);
                v.Value = Functions.Convert(v.Type, Eval(s.Toks.GetRange(2, s.Toks.Count - 2)));
                break;
            case "option":
                if (s.Toks.Count > 1 && s.Toks[0].Is("nocount")) NoCount = s.Toks[1].Is("on");
                break;
            case "return":
                // In a procedure, the RETURN value stays in the frame and CallProc never hands it
                // to the caller, whereas SQL Server sends it as the return status. Only
                // CallFunction reads it.
                frame.Return = s.Toks.Count > 0 ? Eval(s.Toks) : null;
                frame.Returned = true;
                break;
            case "exec": RunBatch(Functions.Text(Eval(s.Toks.GetRange(1, Lexer.Close(s.Toks, 0) - 1)))); break;   // EXEC (string)
            case "module": SaveModule(s); break;
            default: Plain(s.Toks); break;
        }
    }

    Variable Lookup(string name) =>
        frame.Vars.TryGetValue(name, out var v) ? v : throw new TsqlError(137, $"Must declare the scalar variable \"{name}\".", 15);

    void SaveModule(Stmt s)
    {
        var t = s.Toks;
        int p = 2;
        // Name keeps only the last dotted part, so the schema is dropped and dbo.x and sales.x are
        // the same module here, unlike SQL Server.
        string name = Name(t, ref p);
        string kind = t[1].IsAny("function") ? "function" : "procedure";
        // CREATE of a procedure or function that already exists silently replaces it here, whereas
        // SQL Server raises error 2714 and needs ALTER or DROP first.
        Raw("INSERT OR REPLACE INTO __modules(name, kind, body) VALUES(@name, @kind, @body)", ("@name", name), ("@kind", kind), ("@body", s.Text));
        if (kind == "function") RegisterFunction(name);
    }

    (string Kind, string Text) Module(string name)
    {
        int p = 0;
        var t = Lexer.Tokenize(name);
        name = Name(t, ref p);
        using var cmd = Own("SELECT kind, body FROM __modules WHERE name = @name", ("@name", name));
        using var r = cmd.ExecuteReader();
        return r.Read() ? (r.GetString(0), r.GetString(1)) : (null, null);
    }

    void RegisterFunction(string name) => Db.CreateFunction(name, (object[] a) => CallFunction(name, a));

    object CallFunction(string name, object[] values)
    {
        var (_, text) = Module(name);
        var t = Lexer.Tokenize(text);
        int p = 2;
        Name(t, ref p);
        if (p < t.Count && t[p].Op("(")) p++;
        var declared = Params(t, ref p);
        string returns = Type(t, ref p);
        while (p < t.Count && !t[p].Is("as")) p++;
        var f = new Frame();
        for (int i = 0; i < declared.Count; i++)
            f.Vars[declared[i].Name] = new Variable(declared[i].Type, i < values.Length ? values[i] : null);
        var saved = frame;
        var savedOutputs = Outputs;
        frame = f;
        Outputs = new List<object>();
        try { Run(Parse(t.GetRange(p + 1, t.Count - p - 1), text)); }
        finally { frame = saved; Outputs = savedOutputs; }
        return Functions.Convert(returns, f.Return);
    }

    // ---- statements run by SQLite ----

    bool Truth(List<Tok> cond)
    {
        var t = Lexer.Tokenize("select case when");
        t.AddRange(cond);
        t.AddRange(Lexer.Tokenize("then 1 else 0 end"));
        return System.Convert.ToInt64(Scalar(t)) == 1;
    }

    object Eval(List<Tok> expr)
    {
        if (expr.Count == 1 && expr[0].Kind == TokKind.Var && frame.Vars.TryGetValue(expr[0].Text, out var v)) return v.Value;
        var t = new List<Tok> { new Tok(TokKind.Word, "select") };
        t.AddRange(expr);
        return Scalar(t);
    }

    object Scalar(List<Tok> t)
    {
        using var cmd = Command(Rewrite.ToSqlite(t, this));
        return Value(Try(() => cmd.ExecuteScalar()));
    }

    static object Value(object v) => v is DBNull ? null : v;

    void Plain(List<Tok> t)
    {
        using var cmd = Command(Rewrite.ToSqlite(t, this));
        using var r = Try(() => cmd.ExecuteReader());
        if (r.FieldCount > 0)
        {
            var rs = new ResultSet();
            var schema = r.GetSchemaTable();
            for (int i = 0; i < r.FieldCount; i++)
            {
                rs.Names.Add(r.GetName(i));
                var column = schema.Rows[i];
                // an expression has no declared type: its values tell (WireType.For)
                rs.Types.Add(column["BaseTableName"] is string table ? DeclaredType(column["BaseSchemaName"] as string, table, (string)column["BaseColumnName"]) : null);
            }
            while (Try(() => r.Read()))
            {
                var row = new object[r.FieldCount];
                for (int i = 0; i < row.Length; i++) row[i] = Value(r.GetValue(i));
                rs.Rows.Add(row);
            }
            Outputs.Add(rs);
        }
        else if (t[0].IsAny("insert", "update", "delete"))
            Outputs.Add((long)Math.Max(0, r.RecordsAffected));
        if (t[0].Is("create"))
        {
            textColumns = null;
            declaredTypes.Clear();
        }
    }

    /// <summary>A column's type as its CREATE TABLE declares it, e.g. decimal(18,4).</summary>
    string DeclaredType(string schema, string table, string column)
    {
        string key = $"{schema}.{table}.{column}";
        if (declaredTypes.TryGetValue(key, out var type)) return type;
        using var cmd = Own("SELECT type FROM pragma_table_info(@table, @schema) WHERE name = @column", ("@table", table), ("@schema", schema ?? "main"), ("@column", column));
        return declaredTypes[key] = cmd.ExecuteScalar() as string;
    }

    /// <summary>A command with the variables of the frame that its text names as parameters.</summary>
    SqliteCommand Command(string sql)
    {
        var cmd = Own(sql);
        foreach (var (name, v) in frame.Vars)
            if (sql.Contains(name.ToLowerInvariant(), StringComparison.Ordinal)) cmd.Parameters.AddWithValue(name.ToLowerInvariant(), v.Value ?? DBNull.Value);
        return cmd;
    }

    /// <summary>A command of the stand-in's own, with the given parameters.</summary>
    SqliteCommand Own(string sql, params (string, object)[] parameters)
    {
        var cmd = Db.CreateCommand();
        cmd.CommandText = sql;
        foreach (var (n, v) in parameters) cmd.Parameters.AddWithValue(n, v ?? DBNull.Value);
        return cmd;
    }

    void Raw(string sql, params (string, object)[] parameters)
    {
        using var cmd = Own(sql, parameters);
        Try(() => cmd.ExecuteNonQuery());
    }

    /// <summary>Runs a SQLite call, giving its errors SQL Server's numbers and words where the code may read them.</summary>
    static T Try<T>(Func<T> call)
    {
        try { return call(); }
        catch (SqliteException e)
        {
            string m = e.Message.Replace("SQLite Error " + e.SqliteErrorCode + ": ", "").Trim('\'', ' ', '.');
            if (m.StartsWith("no such table: ")) throw new TsqlError(208, $"Invalid object name '{m.Substring(15)}'.");
            if (m.StartsWith("no such column: ")) throw new TsqlError(207, $"Invalid column name '{m.Substring(16).Split('.').Last()}'.");
            if (m.StartsWith("UNIQUE constraint failed")) throw new TsqlError(2627, $"Violation of PRIMARY KEY or UNIQUE constraint. Cannot insert duplicate key ({m.Substring(26)}).", 14);
            if (m.StartsWith("NOT NULL constraint failed: ")) throw new TsqlError(515, $"Cannot insert the value NULL into column '{m.Substring(28).Split('.').Last()}'; column does not allow nulls. INSERT fails.");
            if (m.StartsWith("no such function: ")) throw new TsqlError(4121, $"Cannot find either column \"dbo\" or the user-defined function or aggregate \"dbo.{m.Substring(18)}\", or the name is ambiguous.");
            if (m.Contains("syntax error")) throw new TsqlError(102, "Incorrect syntax: " + m, 15);
            // Any other SQLite error surfaces as number 50000 with SQLite's own message, not the
            // number and text SQL Server would give.
            throw new TsqlError(50000, m);
        }
    }

    // ---- IRewriteContext ----

    public string VariableType(string name) => frame.Vars.TryGetValue(name, out var v) ? v.Type : null;

    public bool IsTextColumn(string name)
    {
        if (textColumns == null)
        {
            textColumns = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
            var numeric = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
            using var cmd = Own("SELECT p.name, p.type FROM sqlite_master m JOIN pragma_table_info(m.name) p WHERE m.type IN ('table', 'view')");
            using var r = cmd.ExecuteReader();
            while (r.Read()) (Rewrite.IsTextType(r.GetString(1)) ? textColumns : numeric).Add(r.GetString(0));
            textColumns.ExceptWith(numeric);
        }
        return textColumns.Contains(name);
    }

    public void Attach(string catalog)
    {
        if (!attached.Add(catalog)) return;
        Raw($"ATTACH DATABASE @path AS \"{catalog.ToLowerInvariant()}\"", ("@path", catalogs.PathOf(catalog)));
    }
}
