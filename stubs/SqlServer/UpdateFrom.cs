// T-SQL's update of a joined table for the SQL Server stand-in: UPDATE b SET .. FROM t1 a [INNER] JOIN t2 b ON c WHERE w
// becomes SQLite's UPDATE t2 AS b SET .. FROM t1 "a" WHERE (c) AND (w).
public static class UpdateFrom
{
    static readonly string[] JoinWords = { "inner", "join" };

    public static void Rewrite(List<Tok> t)
    {
        if (t.Count < 4 || !t[0].Is("update") || !t[1].IsName || !t[2].Is("set")) return;
        int from = At(t, 3, "from");
        if (from < 0) return;
        int where = At(t, from + 1, "where");
        // the FROM list as items: (table tokens, alias, condition tokens)
        var items = new List<(List<Tok> table, string alias, List<Tok> on)>();
        for (int p = from + 1; p < where;)
        {
            while (p < where && t[p].IsAny(JoinWords)) p++;
            int end = p, depth = 0;
            for (; end < where; end++)
            {
                if (t[end].Op("(")) depth++;
                else if (t[end].Op(")")) depth--;
                else if (depth == 0 && t[end].IsAny(JoinWords)) break;
            }
            int on = At(t, p, "on", end);
            int nameEnd = on < 0 ? end : on;
            var table = t.GetRange(p, nameEnd - p);
            string alias = table[^1].Text;
            table.RemoveAt(table.Count - 1);
            items.Add((table, alias, on < 0 ? null : t.GetRange(on + 1, end - on - 1)));
            p = end;
        }
        int target = items.FindIndex(x => x.alias.Equals(t[1].Text, StringComparison.OrdinalIgnoreCase));
        var conditions = new List<List<Tok>> { items[target].on, t.GetRange(where + 1, t.Count - where - 1) };
        var result = new List<Tok> { t[0] };
        result.AddRange(items[target].table);
        result.Add(new Tok(TokKind.Word, "as"));
        result.Add(t[1]);
        result.AddRange(t.GetRange(2, from - 2));
        result.Add(new Tok(TokKind.Word, "from"));
        foreach (var other in items.Where((x, i) => i != target))
        {
            result.AddRange(other.table);
            result.Add(new Tok(TokKind.Quoted, other.alias));
        }
        for (int i = 0; i < conditions.Count; i++)
        {
            result.Add(new Tok(TokKind.Word, i == 0 ? "where" : "and"));
            result.Add(new Tok(TokKind.Op, "("));
            result.AddRange(conditions[i]);
            result.Add(new Tok(TokKind.Op, ")"));
        }
        t.Clear();
        t.AddRange(result);
    }

    /// <summary>The index of a keyword at parenthesis depth 0 from p (before end), or -1.</summary>
    static int At(List<Tok> t, int p, string word, int end = -1)
    {
        for (int depth = 0; p < (end < 0 ? t.Count : end); p++)
        {
            if (t[p].Op("(")) depth++;
            else if (t[p].Op(")")) depth--;
            else if (depth == 0 && t[p].Is(word)) return p;
        }
        return -1;
    }
}
