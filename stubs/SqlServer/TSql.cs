// T-SQL text for the SQL Server stand-in: the tokenizer, and the rewrite of one plain statement (SELECT, INSERT, UPDATE,
// DELETE, WITH, CREATE TABLE) into SQLite's dialect. Only what the project's statements need:
//   table hint (nolock), OPTION (..)                removed
//   [dbo]. / dbo. ; Other.dbo.T ; OPENROWSET(.., Other.dbo.T)   schema dropped; another catalog is ATTACHed as Other
//   N'..'                                           '..'
//   ISNULL( LEFT( RIGHT( GETDATE() SCOPE_IDENTITY()  ifnull, tsql_left, tsql_right, ...
//   DATEADD/DATEDIFF(day, ..)                       the date part becomes a string: dateadd('day', ..)
//   CONVERT(type, x [, style]) and CAST(x AS type)  tsql_convert('type', x [, style])   (Functions.cs)
//   SELECT TOP n                                    LIMIT n at the end of the statement
//   INSERT t(..)                                    INSERT INTO
//   'alias' = expr (select list); AS 'alias'        expr AS "alias"
//   a + b where an operand is a string               a || b (string literals, text columns, string variables and functions)
//   CREATE TABLE: IDENTITY -> INTEGER PRIMARY KEY AUTOINCREMENT, text columns COLLATE NOCASE
// To add a rewrite: add a pass to Rewrite.ToSqlite (each pass edits the token list in place), or register a function
// with a T-SQL name in Functions.cs when SQLite can simply call it.
using System.Globalization;
using System.Text;

public enum TokKind { Word, Quoted, Str, Num, Var, Op, Raw }

public class Tok
{
    public TokKind Kind;
    public string Text;
    public int Pos;
    public Tok(TokKind kind, string text, int pos = -1) { Kind = kind; Text = text; Pos = pos; }
    public bool Is(string word) => (Kind == TokKind.Word) && string.Equals(Text, word, StringComparison.OrdinalIgnoreCase);
    public bool IsAny(params string[] words) => Kind == TokKind.Word && words.Any(w => string.Equals(Text, w, StringComparison.OrdinalIgnoreCase));
    public bool Op(string op) => Kind == TokKind.Op && Text == op;
    public bool IsName => Kind == TokKind.Word || Kind == TokKind.Quoted;
    public string Lower => Text.ToLowerInvariant();

    public string Sql()
    {
        switch (Kind)
        {
            case TokKind.Quoted: return "\"" + Text.Replace("\"", "\"\"") + "\"";
            case TokKind.Str: return "'" + Text.Replace("'", "''") + "'";
            case TokKind.Var: return Text.ToLowerInvariant();
            default: return Text;
        }
    }
}

public class TsqlError : Exception
{
    public int Number;
    public byte Class;
    public TsqlError(int number, string message, byte cls = 16) : base(message) { Number = number; Class = cls; }
}

public static class Lexer
{
    static readonly string[] Ops2 = { "<=", ">=", "<>" };

    public static List<Tok> Tokenize(string s)
    {
        var list = new List<Tok>();
        int i = 0;
        while (i < s.Length)
        {
            char c = s[i];
            int start = i;
            if (char.IsWhiteSpace(c)) { i++; continue; }
            if (c == '-' && At(s, i + 1) == '-') { while (i < s.Length && s[i] != '\n') i++; continue; }
            if ((c == 'N' || c == 'n') && At(s, i + 1) == '\'') { i++; c = '\''; }
            if (c == '\'') { list.Add(new Tok(TokKind.Str, Quoted(s, ref i, '\'', '\''), start)); continue; }
            if (c == '[') { list.Add(new Tok(TokKind.Quoted, Quoted(s, ref i, '[', ']'), start)); continue; }
            // An exponent such as 1e5 or a 0x binary literal is not read as one number here,
            // unlike SQL Server.
            if (char.IsDigit(c) || (c == '.' && char.IsDigit(At(s, i + 1))))
            {
                while (i < s.Length && (char.IsDigit(s[i]) || s[i] == '.')) i++;
                list.Add(new Tok(TokKind.Num, s.Substring(start, i - start), start));
                continue;
            }
            if (c == '@')
            {
                i++;
                while (i < s.Length && (IsWordChar(s[i]) || s[i] == '@')) i++;
                list.Add(new Tok(TokKind.Var, s.Substring(start, i - start), start));
                continue;
            }
            if (IsWordChar(c))
            {
                while (i < s.Length && IsWordChar(s[i])) i++;
                list.Add(new Tok(TokKind.Word, s.Substring(start, i - start), start));
                continue;
            }
            string two = i + 1 < s.Length ? s.Substring(i, 2) : "";
            // Only <=, >= and <> are two-character operators here, so SQL Server's != comes out as
            // two separate tokens.
            if (Ops2.Contains(two)) { list.Add(new Tok(TokKind.Op, two, start)); i += 2; continue; }
            // Every other character becomes a one-character operator token. This includes a double
            // quote, which SQL Server reads as opening an identifier.
            list.Add(new Tok(TokKind.Op, c.ToString(), start));
            i++;
        }
        return list;
    }

    static char At(string s, int i) => i < s.Length ? s[i] : '\0';
    static bool IsWordChar(char c) => char.IsLetterOrDigit(c) || c == '_' || c == '$';

    static string Quoted(string s, ref int i, char open, char close)
    {
        var sb = new StringBuilder();
        i++;
        while (i < s.Length)
        {
            if (s[i] == close)
            {
                if (At(s, i + 1) == close) { sb.Append(close); i += 2; continue; }
                i++;
                return sb.ToString();
            }
            sb.Append(s[i++]);
        }
        throw new TsqlError(105, "Unclosed quotation mark after the character string '" + sb + "'.", 15);
    }

    /// <summary>Renders tokens as SQLite text.</summary>
    public static string Render(IEnumerable<Tok> toks)
    {
        var sb = new StringBuilder();
        Tok prev = null;
        foreach (var t in toks)
        {
            if (prev != null && !prev.Op(".") && !t.Op(".")) sb.Append(' ');
            sb.Append(t.Sql());
            prev = t;
        }
        return sb.ToString();
    }

    /// <summary>Index of the parenthesis closing the one at open.</summary>
    public static int Close(List<Tok> t, int open)
    {
        int depth = 0;
        for (int i = open; i < t.Count; i++)
        {
            if (t[i].Op("(")) depth++;
            else if (t[i].Op(")") && --depth == 0) return i;
        }
        throw new TsqlError(102, "Incorrect syntax near '('.", 15);
    }

    /// <summary>Index of the parenthesis opening the one at close.</summary>
    public static int Open(List<Tok> t, int close)
    {
        int depth = 0;
        for (int i = close; i >= 0; i--)
        {
            if (t[i].Op(")")) depth++;
            else if (t[i].Op("(") && --depth == 0) return i;
        }
        throw new TsqlError(102, "Incorrect syntax near ')'.", 15);
    }
}

/// <summary>What the rewrite needs to know of its surroundings.</summary>
public interface IRewriteContext
{
    bool IsTextColumn(string name);
    /// <summary>The declared type of a variable, or null when it is not declared.</summary>
    string VariableType(string name);
    void Attach(string catalog);
}

public static class Rewrite
{
    static readonly HashSet<string> ItemStops = new(StringComparer.OrdinalIgnoreCase)
        { "from", "into", "where", "group", "order", "having", "union", "except", "intersect", "limit", "option" };
    static readonly HashSet<string> StringFunctions = new(StringComparer.OrdinalIgnoreCase)
        { "tsql_left", "tsql_right", "rtrim", "replace" };
    static readonly Dictionary<string, string> Renamed = new(StringComparer.OrdinalIgnoreCase)
        { ["isnull"] = "ifnull", ["left"] = "tsql_left", ["right"] = "tsql_right", ["scope_identity"] = "last_insert_rowid" };
    static readonly HashSet<string> DatePartFunctions = new(StringComparer.OrdinalIgnoreCase) { "dateadd", "datediff" };

    public static string Now => "strftime('%Y-%m-%d %H:%M:%f','now','localtime')";

    /// <summary>Rewrites one plain statement; returns SQLite text.</summary>
    public static string ToSqlite(List<Tok> input, IRewriteContext ctx)
    {
        var t = new List<Tok>(input);
        RemoveHints(t);
        OpenRowset(t);
        Schemas(t, ctx);
        Functions(t);
        Top(t);
        if (t.Count > 1 && t[0].Is("insert") && !t[1].Is("into")) t.Insert(1, new Tok(TokKind.Word, "into"));
        if (t.Count > 1 && t[0].Is("create") && t[1].Is("table")) { CreateTable(t); Dates.Triggers(t); }
        Aliases(t);
        Plus(t, ctx);
        UpdateFrom.Rewrite(t);
        Dates.Compare(t, ctx);
        Variables(t, ctx);
        return Lexer.Render(t);
    }

    static void RemoveHints(List<Tok> t)
    {
        int option = t.FindLastIndex(x => x.Is("option"));
        if (option > 0 && option + 1 < t.Count && t[option + 1].Op("(")) t.RemoveRange(option, Lexer.Close(t, option + 1) - option + 1);
        for (int i = 1; i + 2 < t.Count; i++)
        {
            if (!t[i].Op("(") || !t[i + 1].Is("nolock") || !t[i - 1].IsName) continue;
            t.RemoveRange(i, Lexer.Close(t, i) - i + 1);
            i--;
        }
    }

    static void OpenRowset(List<Tok> t)
    {
        for (int i = 0; i + 1 < t.Count; i++)
        {
            if (!t[i].Is("openrowset") || !t[i + 1].Op("(")) continue;
            int close = Lexer.Close(t, i + 1), lastComma = i + 1, depth = 0;
            for (int j = i + 1; j < close; j++)
            {
                if (t[j].Op("(")) depth++;
                else if (t[j].Op(")")) depth--;
                else if (depth == 1 && t[j].Op(",")) lastComma = j;
            }
            var table = t.GetRange(lastComma + 1, close - lastComma - 1);
            t.RemoveRange(i, close - i + 1);
            t.InsertRange(i, table);
        }
    }

    static void Schemas(List<Tok> t, IRewriteContext ctx)
    {
        for (int i = 0; i + 1 < t.Count; i++)
        {
            if (!(t[i].IsName && t[i].Text.Equals("dbo", StringComparison.OrdinalIgnoreCase) && t[i + 1].Op("."))) continue;
            t.RemoveRange(i, 2);
            if (i >= 2 && t[i - 1].Op(".") && t[i - 2].IsName)
            {
                ctx.Attach(t[i - 2].Text);
                t[i - 2] = new Tok(TokKind.Quoted, t[i - 2].Lower);
            }
            i--;
        }
    }

    static void Functions(List<Tok> t)
    {
        for (int i = 0; i < t.Count; i++)
        {
            var x = t[i];
            if (x.Kind != TokKind.Word || i + 1 >= t.Count || !t[i + 1].Op("(")) continue;
            if (i > 0 && t[i - 1].Op(".")) continue;
            if (Renamed.TryGetValue(x.Text, out var name)) t[i] = new Tok(TokKind.Word, name);
            else if (x.Is("getdate") && t.Count > i + 2 && t[i + 2].Op(")")) { t.RemoveRange(i + 1, 2); t[i] = new Tok(TokKind.Raw, Now); }
            else if (DatePartFunctions.Contains(x.Text) && i + 2 < t.Count && t[i + 2].Kind == TokKind.Word) t[i + 2] = new Tok(TokKind.Str, t[i + 2].Lower);
            else if (x.Is("convert"))
            {
                int close = Lexer.Close(t, i + 1), comma = Comma(t, i + 2, close);
                string type = Lexer.Render(t.GetRange(i + 2, comma - i - 2));
                t.RemoveRange(i + 2, comma - i - 2);
                t.Insert(i + 2, new Tok(TokKind.Str, type));
                t[i] = new Tok(TokKind.Word, "tsql_convert");
            }
            else if (x.Is("cast"))
            {
                int close = Lexer.Close(t, i + 1), depth = 0, asAt = -1;
                for (int j = i + 2; j < close; j++)
                {
                    if (t[j].Op("(")) depth++;
                    else if (t[j].Op(")")) depth--;
                    else if (depth == 0 && t[j].Is("as")) asAt = j;
                }
                string type = Lexer.Render(t.GetRange(asAt + 1, close - asAt - 1));
                t.RemoveRange(asAt, close - asAt);
                t.InsertRange(i + 2, new[] { new Tok(TokKind.Str, type), new Tok(TokKind.Op, ",") });
                t[i] = new Tok(TokKind.Word, "tsql_convert");
            }
        }
    }

    /// <summary>The first comma at depth 0 in [from, end), or end.</summary>
    static int Comma(List<Tok> t, int from, int end)
    {
        int depth = 0;
        for (int j = from; j < end; j++)
        {
            if (t[j].Op("(")) depth++;
            else if (t[j].Op(")")) depth--;
            else if (depth == 0 && t[j].Op(",")) return j;
        }
        return end;
    }

    static void Top(List<Tok> t)
    {
        for (int i = 0; i < t.Count; i++)
        {
            if (!t[i].Is("select")) continue;
            if (i + 1 >= t.Count || !t[i + 1].Is("top")) continue;
            var n = t[i + 2];
            t.RemoveRange(i + 1, 2);
            t.Add(new Tok(TokKind.Word, "limit"));
            t.Add(n);
        }
    }

    static void Aliases(List<Tok> t)
    {
        for (int i = 0; i + 1 < t.Count; i++)
            if (t[i].Is("as") && t[i + 1].Kind == TokKind.Str) t[i + 1] = new Tok(TokKind.Quoted, t[i + 1].Text);
        for (int i = 0; i < t.Count; i++)
        {
            if (!t[i].Is("select")) continue;
            int p = i + 1;
            while (p < t.Count)
            {
                int end = p, depth = 0;
                for (; end < t.Count; end++)
                {
                    if (t[end].Op("(")) depth++;
                    else if (t[end].Op(")")) { if (--depth < 0) break; }
                    else if (depth == 0 && (t[end].Op(",") || (t[end].Kind == TokKind.Word && ItemStops.Contains(t[end].Text)))) break;
                }
                if (end - p >= 3 && t[p].Kind == TokKind.Str && t[p + 1].Op("="))
                {
                    var alias = new Tok(TokKind.Quoted, t[p].Text);
                    t.Insert(end, new Tok(TokKind.Word, "as"));
                    t.Insert(end + 1, alias);
                    t.RemoveRange(p, 2);
                }
                if (end >= t.Count || !t[end].Op(",")) break;
                p = end + 1;
            }
        }
    }

    static void Plus(List<Tok> t, IRewriteContext ctx)
    {
        var plus = Enumerable.Range(0, t.Count).Where(i => t[i].Op("+")).ToList();
        if (plus.Count == 0) return;
        var text = new HashSet<int>();
        for (int round = 0; round < 3; round++)
            foreach (int i in plus)
            {
                if (text.Contains(i)) continue;
                if ((i > 0 && IsString(t, OperandBefore(t, i), i - 1, ctx, text)) || (i + 1 < t.Count && IsString(t, i + 1, OperandAfter(t, i), ctx, text)))
                    text.Add(i);
            }
        // a chain a + b + c at one depth is all text when one of its + is
        foreach (int i in plus.Where(text.Contains).ToList())
            foreach (int dir in new[] { -1, 1 })
                for (int j = i + dir, depth = 0; j >= 0 && j < t.Count; j += dir)
                {
                    if (t[j].Op(dir > 0 ? "(" : ")")) depth++;
                    else if (t[j].Op(dir > 0 ? ")" : "(")) { if (--depth < 0) break; }
                    else if (depth == 0 && t[j].Op("+")) text.Add(j);
                    else if (depth == 0 && (t[j].Kind == TokKind.Op && t[j].Text != "." && t[j].Text != "||" || t[j].IsAny("and", "or", "when", "then", "else", "end", "select", "from", "where", "as", "like", "in", "set", "values", "on", "is"))) break;
                }
        foreach (int i in text) t[i] = new Tok(TokKind.Op, "||");
    }

    static int OperandBefore(List<Tok> t, int plus)
    {
        int j = plus - 1;
        if (t[j].Op(")")) { j = Lexer.Open(t, j); if (j > 0 && t[j - 1].Kind == TokKind.Word) j--; return j; }
        while (j >= 2 && t[j - 1].Op(".") && t[j - 2].IsName) j -= 2;
        return j;
    }

    static int OperandAfter(List<Tok> t, int plus)
    {
        int j = plus + 1;
        if (j >= t.Count) return j;
        if (t[j].Kind == TokKind.Word && j + 1 < t.Count && t[j + 1].Op("(")) return Lexer.Close(t, j + 1);
        if (t[j].Op("(")) return Lexer.Close(t, j);
        while (j + 2 < t.Count && t[j + 1].Op(".") && t[j + 2].IsName) j += 2;
        return j;
    }

    static bool IsString(List<Tok> t, int from, int to, IRewriteContext ctx, HashSet<int> text)
    {
        if (from < 0 || to >= t.Count || from > to) return false;
        var first = t[from];
        if (from == to || (first.IsName && !t[from + 1].Op("(")))
        {
            var last = t[to];
            return last.Kind switch
            {
                TokKind.Str => true,
                TokKind.Var => IsTextType(ctx.VariableType(last.Text)),
                TokKind.Word or TokKind.Quoted => ctx.IsTextColumn(last.Text),
                _ => false
            };
        }
        if (first.Kind == TokKind.Word)
        {
            if (first.Is("tsql_convert")) return t[from + 2].Kind == TokKind.Str && IsTextType(t[from + 2].Text);
            if (first.IsAny("ifnull", "coalesce", "max", "min"))
                for (int a = from + 2; a < to; a = Comma(t, a, to) + 1)
                    if (IsString(t, a, Comma(t, a, to) - 1, ctx, text)) return true;
            if (first.IsAny("ifnull", "coalesce", "max", "min")) return false;
            return StringFunctions.Contains(first.Text);
        }
        if (first.Op("(") && t[from + 1].Is("select"))
        {
            // a subquery is text when the first item of its select list is
            int end = from + 2;
            for (int depth = 0; end < to && !(depth == 0 && (t[end].Op(",") || t[end].IsAny("from", "as"))); end++)
                depth += t[end].Op("(") ? 1 : t[end].Op(")") ? -1 : 0;
            return IsString(t, from + 2, end - 1, ctx, text);
        }
        if (first.Op("("))
        {
            for (int j = from + 1; j < to; j++) if (text.Contains(j) || t[j].Op("||")) return true;
            return IsString(t, from + 1, to - 1, ctx, text);
        }
        return false;
    }

    public static bool IsTextType(string type) => type != null && (type.Contains("char", StringComparison.OrdinalIgnoreCase) || type.Contains("text", StringComparison.OrdinalIgnoreCase));

    static void Variables(List<Tok> t, IRewriteContext ctx)
    {
        for (int i = 0; i < t.Count; i++)
        {
            if (t[i].Kind != TokKind.Var) continue;
            if (ctx.VariableType(t[i].Text) == null)
                throw new TsqlError(137, $"Must declare the scalar variable \"{t[i].Text}\".", 15);
        }
    }

    /// <summary>CREATE TABLE in SQLite's terms (see the top of this file).</summary>
    static void CreateTable(List<Tok> t)
    {
        int open = t.FindIndex(x => x.Op("("));
        int close = Lexer.Close(t, open);
        var defs = new List<List<Tok>>();
        for (int p = open + 1; p < close;)
        {
            int end = Comma(t, p, close);
            defs.Add(t.GetRange(p, end - p));
            p = end + 1;
        }
        var output = new List<List<Tok>>();
        foreach (var d in defs)
        {
            if (d[0].Is("primary"))
            {
                output.Add(d);
                continue;
            }
            int k = 1;
            var type = new List<Tok>();
            if (k < d.Count && d[k].IsName) type.Add(d[k++]);
            if (k < d.Count && d[k].Op("("))
            {
                int c = Lexer.Close(d, k);
                type.AddRange(d.GetRange(k, c - k + 1));
                k = c + 1;
            }
            var rest = d.GetRange(k, d.Count - k);
            int id = rest.FindIndex(x => x.Is("identity"));
            var col = new List<Tok> { d[0] };
            if (id >= 0)
            {
                int len = Lexer.Close(rest, id + 1) - id + 1;
                rest.RemoveRange(id, len);
                for (int j = 0; j + 1 < rest.Count; j++)
                    if (rest[j].Is("primary") && rest[j + 1].Is("key")) rest.RemoveRange(j, 2);
                // The IDENTITY seed and increment are dropped, so numbering starts at 1 and steps
                // by 1 whatever SQL Server would have used.
                col.AddRange(Lexer.Tokenize("INTEGER PRIMARY KEY AUTOINCREMENT"));
            }
            else col.AddRange(type);
            col.AddRange(rest);
            // SQLite's NOCASE folds only ASCII letters, so comparisons of other letters stay
            // case-sensitive, unlike SQL Server's case-insensitive collations.
            if (id < 0 && IsTextType(Lexer.Render(type))) col.AddRange(Lexer.Tokenize("COLLATE NOCASE"));
            output.Add(col);
        }
        var body = new List<Tok>();
        foreach (var d in output)
        {
            if (body.Count > 0) body.Add(new Tok(TokKind.Op, ","));
            body.AddRange(d);
        }
        t.RemoveRange(open + 1, t.Count - open - 1);
        t.AddRange(body);
        t.Add(new Tok(TokKind.Op, ")"));
    }
}
