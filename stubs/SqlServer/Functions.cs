// T-SQL's built-in functions that SQLite lacks, registered on each catalog connection under their T-SQL names (or the
// tsql_ names the rewrite in TSql.cs gives them), and the conversion of values between T-SQL types (CONVERT, CAST,
// variables and parameters). Values are kept as SQLite keeps them: long, double, string, byte[] or null; a datetime is
// the text 'yyyy-MM-dd HH:mm:ss.fff', which compares in time order.
using System.Globalization;
using Microsoft.Data.Sqlite;

public static class Functions
{
    static readonly CultureInfo Inv = CultureInfo.InvariantCulture;
    public const string DateFormat = "yyyy-MM-dd HH:mm:ss.fff";

    public static void Register(SqliteConnection db)
    {
        db.CreateFunction("tsql_convert", (object[] a) => Convert((string)a[0], a[1], a.Length > 2 ? a[2] : null));
        db.CreateFunction("len", (object s) => s == null ? null : (object)(long)Text(s).TrimEnd(' ').Length);
        // A negative length gives an empty string in this stub, while SQL Server's LEFT and RIGHT
        // raise an error for it.
        db.CreateFunction("tsql_left", (object s, object n) => s == null || n == null ? null : Text(s).Substring(0, Math.Min(Text(s).Length, Math.Max(0, Int(n)))));
        db.CreateFunction("tsql_right", (object s, object n) => s == null || n == null ? null : Text(s).Substring(Math.Max(0, Text(s).Length - Math.Max(0, Int(n)))));
        // The result is always a double here, while SQL Server's CEILING returns the type of its
        // argument.
        db.CreateFunction("ceiling", (object x) => x == null ? null : (object)Math.Ceiling(System.Convert.ToDouble(x, Inv)));
        db.CreateFunction("year", (object d) => d == null ? null : (object)(long)DateOf(d).Year);
        db.CreateFunction("month", (object d) => d == null ? null : (object)(long)DateOf(d).Month);
        db.CreateFunction("day", (object d) => d == null ? null : (object)(long)DateOf(d).Day);
        db.CreateFunction("dateadd", (object p, object n, object d) => DateAdd(Text(p), n, d));
        db.CreateFunction("datediff", (object p, object a, object b) => DateDiff(Text(p), a, b));
    }

    public static string Text(object v) => v switch
    {
        null => null,
        string s => s,
        double d => d.ToString("0.###############", Inv),
        byte[] b => System.Text.Encoding.Unicode.GetString(b),
        _ => System.Convert.ToString(v, Inv)
    };

    static int Int(object v) => (int)System.Convert.ToDouble(v is string s ? s.Trim() : v, Inv);

    public static DateTime? Date(object v)
    {
        if (v == null) return null;
        if (v is long || v is double) return new DateTime(1900, 1, 1).AddDays(System.Convert.ToDouble(v, Inv));
        string s = Text(v).Trim();
        if (DateTime.TryParseExact(s, new[] { "yyyyMMdd", "yyyyMMdd HH:mm:ss", "yyyy-MM-dd HH:mm:ss:fff" }, Inv, DateTimeStyles.None, out var d)) return d;
        if (DateTime.TryParse(s, Inv, DateTimeStyles.AllowWhiteSpaces, out d)) return d;
        return null;
    }

    static DateTime DateOf(object v) =>
        Date(v) ?? throw new TsqlError(241, "Conversion failed when converting date and/or time from character string.");

    static object DateAdd(string part, object n, object d)
    {
        if (n == null || d == null) return null;
        var x = DateOf(d);
        int k = Int(n);
        // Only these five date parts are accepted, with no abbreviations such as dd or mm, all of
        // which SQL Server also takes.
        x = part switch
        {
            "year" => x.AddYears(k),
            "month" => x.AddMonths(k),
            "day" => x.AddDays(k),
            "hour" => x.AddHours(k),
            "minute" => x.AddMinutes(k),
            _ => throw new TsqlError(155, $"'{part}' is not a recognized dateadd option.", 15)
        };
        return x.ToString(DateFormat, Inv);
    }

    /// <summary>DATEDIFF counts the boundaries of the unit crossed between a and b.</summary>
    static object DateDiff(string part, object a, object b)
    {
        if (a == null || b == null) return null;
        DateTime x = DateOf(a), y = DateOf(b);
        // Only year, month and minute are counted here, while SQL Server's DATEDIFF also takes
        // day, hour, second and other parts.
        return part switch
        {
            "year" => (long)(y.Year - x.Year),
            "month" => (long)((y.Year - x.Year) * 12 + y.Month - x.Month),
            "minute" => (long)(Trunc(y, TimeSpan.TicksPerMinute) - Trunc(x, TimeSpan.TicksPerMinute)) / TimeSpan.TicksPerMinute,
            _ => throw new TsqlError(155, $"'{part}' is not a recognized datediff option.", 15)
        };
    }

    static long Trunc(DateTime d, long unit) => d.Ticks / unit * unit;

    /// <summary>The styles of CONVERT(varchar, date, style) that the code uses.</summary>
    static readonly Dictionary<int, string> Styles = new() { [11] = "yy/MM/dd", [23] = "yyyy-MM-dd", [108] = "HH:mm:ss", [120] = "yyyy-MM-dd HH:mm:ss" };

    /// <summary>CONVERT(type, value, style) and CAST(value AS type): also how variables and parameters take their type.</summary>
    public static object Convert(string type, object v, object style = null)
    {
        if (v == null || type == null) return v;
        string t = type.ToLowerInvariant().Replace(" ", "");
        string name = t.Split('(')[0];
        int[] args = t.Contains('(') ? t.Substring(t.IndexOf('(') + 1).TrimEnd(')').Split(',').Select(a => int.TryParse(a, out int n) ? n : -1).ToArray() : new int[0];
        switch (name)
        {
            case "char": case "varchar": case "nvarchar":
                // A style other than 11, 23, 108 or 120 is ignored in this stub, rather than
                // applied as SQL Server does.
                string s = style != null && !(v is long || v is double) && Date(v) is DateTime d && Styles.TryGetValue(Int(style), out var f) ? d.ToString(f, Inv) : Text(v);
                int max = args.Length > 0 ? args[0] : name.EndsWith("char") ? 30 : -1;
                return max > 0 && s.Length > max ? s.Substring(0, max) : s;
            case "int":
                long n;
                if (v is long l) n = l;
                else if (v is double db) n = (long)Math.Truncate(db);
                else if (!long.TryParse(Text(v).Trim(), NumberStyles.AllowLeadingSign, Inv, out n))
                {
                    throw new TsqlError(245, $"Conversion failed when converting the {(v is byte[] ? "varbinary" : "varchar")} value '{Text(v)}' to data type {name}.");
                }
                // There is no range check, so a value beyond int's range comes back unchanged,
                // where SQL Server raises an overflow error.
                return n;
            case "decimal": case "float":
                double x;
                if (v is long || v is double) x = System.Convert.ToDouble(v, Inv);
                else if (!double.TryParse(Text(v).Trim(), NumberStyles.Float, Inv, out x))
                    throw new TsqlError(8114, $"Error converting data type varchar to {name}.");
                int scale = name == "decimal" ? (args.Length > 1 ? args[1] : 0) : -1;
                return scale >= 0 ? Math.Round(x, scale, MidpointRounding.AwayFromZero) : x;
            case "datetime": case "date":
                var date = DateOf(v);
                return name == "date" ? date.ToString("yyyy-MM-dd", Inv) : date.ToString(DateFormat, Inv);
            default:
                return v;
        }
    }
}
