// The datetime columns of the SQL Server stand-in. SQL Server keeps a datetime as a value: text written into a datetime
// column ('2031-03-10', '2031-03-10 08:00', '03/10/2031 08:00:00') becomes that time, and text compared with a datetime
// column is converted to a datetime first. Here a datetime column holds the text 'yyyy-MM-dd HH:mm:ss.fff'
// (Functions.DateFormat), which compares in time order:
//   CREATE TABLE   each datetime column gets triggers that convert what an INSERT or UPDATE writes into it
//   a comparison (=, <>, !=, <, >, <=, >=, BETWEEN) of a datetime column with anything but another datetime column
//                  converts that other side: tsql_convert('datetime', ..)
using Microsoft.Data.Sqlite;

public static class Dates
{
    static readonly string[] Comparisons = { "=", "<>", "!=", "<", ">", "<=", ">=" };
    static readonly HashSet<string> Ends = new(StringComparer.OrdinalIgnoreCase)
    {
        "and", "or", "not", "when", "then", "else", "where", "on", "having", "from", "join", "inner", "left", "right", "full", "cross",
        "group", "order", "union", "select", "set", "between", "is", "in", "like", "exists", "as", "limit", "values"
    };
    static readonly Dictionary<SqliteConnection, (long version, HashSet<string> names)> cache = new();

    static bool IsDate(string type) => "datetime".Equals(type, StringComparison.OrdinalIgnoreCase);

    /// <summary>CREATE TABLE (rewritten): appends the triggers that convert what is written into its datetime columns.</summary>
    public static void Triggers(List<Tok> t)
    {
        string table = t[2].Text.Replace("\"", "\"\"");
        int open = t.FindIndex(x => x.Op("(")), close = Lexer.Close(t, open), depth = 0;
        for (int p = open + 1; p < close; p++)
        {
            if (t[p].Op("(")) depth++;
            else if (t[p].Op(")")) depth--;
            else if (depth == 0 && (t[p - 1].Op(",") || p == open + 1) && t[p].IsName && p + 1 < close && IsDate(t[p + 1].Text))
            {
                string col = t[p].Text.Replace("\"", "\"\""), to = $"tsql_convert('datetime', new.\"{col}\")";
                foreach (var (when, name) in new[] { ("INSERT", "i"), ($"UPDATE OF \"{col}\"", "u") })
                    t.Add(new Tok(TokKind.Raw, $"; CREATE TRIGGER \"{table}_{col}_{name}\" AFTER {when} ON \"{table}\" WHEN new.\"{col}\" IS NOT {to} " +
                                         $"BEGIN UPDATE \"{table}\" SET \"{col}\" = {to} WHERE rowid = new.rowid; END"));
            }
        }
    }

    /// <summary>The datetime columns of the catalog, as long as its schema is unchanged.</summary>
    static HashSet<string> Columns(SqliteConnection db)
    {
        using var version = db.CreateCommand();
        version.CommandText = "PRAGMA schema_version";
        long v = (long)version.ExecuteScalar();
        lock (cache)
            if (cache.TryGetValue(db, out var c) && c.version == v) return c.names;
        var names = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
        var other = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
        using var cmd = db.CreateCommand();
        cmd.CommandText = "SELECT p.name, p.type FROM sqlite_master m JOIN pragma_table_info(m.name) p WHERE m.type IN ('table', 'view')";
        using (var r = cmd.ExecuteReader())
            while (r.Read())
                (IsDate(r.GetString(1)) ? names : other).Add(r.GetString(0));
        names.ExceptWith(other);
        lock (cache) cache[db] = (v, names);
        return names;
    }

    /// <summary>Converts the side of a comparison that a datetime column is compared with.</summary>
    public static void Compare(List<Tok> t, IRewriteContext ctx)
    {
        var columns = Columns(((Engine)ctx).Db);
        if (columns.Count == 0) return;
        for (int i = 1; i < t.Count - 1; i++)
        {
            bool between = t[i].Is("between");
            if (!between && !(t[i].Kind == TokKind.Op && Comparisons.Contains(t[i].Text))) continue;
            int ls = Start(t, i - 1), re = End(t, i + 1);
            bool left = Column(t, ls, i - 1, columns), right = Column(t, i + 1, re, columns);
            if (between)
            {
                int hs = re + 2, he = End(t, hs);
                if (!left || he < hs || !t[re + 1].Is("and")) continue;
                if (!Column(t, hs, he, columns)) Wrap(t, hs, he);
                if (!right) Wrap(t, i + 1, re);
            }
            else if (left != right)
            {
                if (!right) Wrap(t, i + 1, re);
                else { Wrap(t, ls, i - 1); i += 5; }
            }
        }
    }

    /// <summary>Whether tokens from..to are a datetime column (a name, alias.name).</summary>
    static bool Column(List<Tok> t, int from, int to, HashSet<string> columns) =>
        to >= from && t[to].IsName && (to == from || (to == from + 2 && t[from].IsName && t[from + 1].Op("."))) && columns.Contains(t[to].Text);

    static bool IsEnd(Tok x) => x.Op(",") || x.Op(";") || (x.Kind == TokKind.Op && Comparisons.Contains(x.Text)) || (x.Kind == TokKind.Word && Ends.Contains(x.Text));

    /// <summary>The first token of the operand that ends at token to.</summary>
    static int Start(List<Tok> t, int to)
    {
        int depth = 0, p = to;
        for (; p >= 0; p--)
        {
            if (t[p].Op(")") || t[p].Is("end")) depth++;
            else if (t[p].Op("(") || t[p].Is("case")) { if (depth-- == 0) break; }
            else if (depth == 0 && IsEnd(t[p])) break;
        }
        return p + 1;
    }

    /// <summary>The last token of the operand that begins at token from.</summary>
    static int End(List<Tok> t, int from)
    {
        int depth = 0, p = from;
        for (; p < t.Count; p++)
        {
            if (t[p].Op("(") || t[p].Is("case")) depth++;
            else if (t[p].Op(")") || t[p].Is("end")) { if (depth-- == 0) break; }
            else if (depth == 0 && IsEnd(t[p])) break;
        }
        return p - 1;
    }

    static void Wrap(List<Tok> t, int from, int to)
    {
        t.Insert(to + 1, new Tok(TokKind.Op, ")"));
        t.InsertRange(from, new[] { new Tok(TokKind.Word, "tsql_convert"), new Tok(TokKind.Op, "("), new Tok(TokKind.Str, "datetime"), new Tok(TokKind.Op, ",") });
    }
}
