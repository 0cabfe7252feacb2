// T-SQL's update of a joined table for the SQL Server stand-in: UPDATE b SET .. FROM t1 a JOIN t2 b ON c WHERE w, where b names
// a table of the FROM list, becomes SQLite's UPDATE t2 AS b SET .. [FROM the other tables] WHERE (c) AND (w).
public static class UpdateFrom
{
    static readonly string[] JoinWords = { "inner", "left", "right", "full", "cross", "outer", "join" };

    public static void Rewrite(List<Tok> t)
    {
        if (t.Count < 4 || !t[0].Is("update") || !t[1].IsName || !t[2].Is("set")) return;
        int from = At(t, 3, "from"), where = from < 0 ? -1 : At(t, from + 1, "where");
        if (from < 0) return;
        if (where < 0) where = t.Count;
        // the FROM list as items: (first token, table tokens, alias, condition tokens)
        var items = new List<(List<Tok> table, string alias, List<Tok> on)>();
        for (int p = from + 1; p < where;)
        {
            while (p < where && (t[p].Op(",") || t[p].IsAny(JoinWords))) p++;
            int end = p, depth = 0;
            for (; end < where; end++)
            {
                if (t[end].Op("(")) depth++;
                else if (t[end].Op(")")) depth--;
                else if (depth == 0 && (t[end].Op(",") || t[end].IsAny(JoinWords))) break;
            }
            int on = At(t, p, "on", end);
            int nameEnd = on < 0 ? end : on;
            var table = t.GetRange(p, nameEnd - p);
            if (table.Count > 1 && table[^2].Is("as")) table.RemoveAt(table.Count - 2);
            string alias = table.Count > 1 && table[^1].IsName && !table[^2].Op(".") ? table[^1].Text : null;
            if (alias != null) table.RemoveAt(table.Count - 1);
            items.Add((table, alias ?? table[^1].Text, on < 0 ? null : t.GetRange(on + 1, end - on - 1)));
            p = end;
        }
        int target = items.FindIndex(x => x.alias.Equals(t[1].Text, StringComparison.OrdinalIgnoreCase));
        if (target < 0) return;
        var conditions = new List<List<Tok>>();
        if (items[target].on != null) conditions.Add(items[target].on);
        else if (target == 0 && items.Count > 1 && items[1].on != null) { conditions.Add(items[1].on); items[1] = (items[1].table, items[1].alias, null); }
        if (where < t.Count) conditions.Add(t.GetRange(where + 1, t.Count - where - 1));
        var result = new List<Tok> { t[0] };
        result.AddRange(items[target].table);
        result.Add(new Tok(K.Word, "as"));
        result.Add(t[1]);
        for (int p = 2; p < from; p++)
            if (!(t[p].IsName && t[p].Text.Equals(t[1].Text, StringComparison.OrdinalIgnoreCase) && p + 1 < from && t[p + 1].Op(".") && (t[p - 1].Is("set") || t[p - 1].Op(","))))
                result.Add(t[p]);
            else p++;
        var rest = items.Where((x, i) => i != target).ToList();
        for (int i = 0; i < rest.Count; i++)
        {
            result.Add(i == 0 ? new Tok(K.Word, "from") : new Tok(K.Word, rest[i].on == null ? "," : "join"));
            result.AddRange(rest[i].table);
            result.Add(new Tok(K.Quoted, rest[i].alias));
            if (rest[i].on != null && i > 0) { result.Add(new Tok(K.Word, "on")); result.AddRange(rest[i].on); }
            else if (rest[i].on != null) conditions.Insert(0, rest[i].on);
        }
        for (int i = 0; i < conditions.Count; i++)
        {
            result.Add(new Tok(K.Word, i == 0 ? "where" : "and"));
            result.Add(new Tok(K.Op, "("));
            result.AddRange(conditions[i]);
            result.Add(new Tok(K.Op, ")"));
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
