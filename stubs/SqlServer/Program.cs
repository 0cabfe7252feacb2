// Stand-in for SQL Server: a console program that speaks TDS on a local port (Tds.cs) and keeps each catalog in its
// own SQLite file in the data folder (Microsoft.Data.Sqlite). A catalog is made on first use from db/<catalog>.sql
// (if present); names compare without case.
// In those files a line `GO` ends a batch (each CREATE PROCEDURE / CREATE FUNCTION is a batch of its own) and a line
// `:r other.sql` includes another file of the db folder. T-SQL is run by Engine.cs and rewritten by TSql.cs.
// Usage: SqlServer <address> <port> <data folder> <db folder>
using System.Net;
using System.Net.Sockets;
using System.Text;
using System.Text.RegularExpressions;

public static class Program
{
    public static void Main(string[] args)
    {
        Encoding.RegisterProvider(CodePagesEncodingProvider.Instance);
        var catalogs = new Catalogs(args[2], args[3]);
        var listener = new TcpListener(IPAddress.Parse(args[0]), int.Parse(args[1]));
        listener.Start();
        Console.WriteLine($"SQL Server stand-in on {args[0]}:{args[1]}, catalogs in {args[2]} made from {args[3]}");
        new Thread(catalogs.MakeAll) { IsBackground = true }.Start();
        while (true)
        {
            var client = listener.AcceptTcpClient();
            client.NoDelay = true;
            new Thread(() => new TdsSession(client, catalogs).Run()) { IsBackground = true }.Start();
        }
    }
}

public class Catalogs
{
    readonly string data, db;
    readonly Dictionary<string, Lazy<string>> made = new();

    public Catalogs(string data, string db)
    {
        this.data = data;
        this.db = db;
        Directory.CreateDirectory(data);
    }

    /// <summary>The SQLite file of a catalog, made when first asked for.</summary>
    public string PathOf(string catalog)
    {
        string key = catalog.ToLowerInvariant();
        Lazy<string> file;
        lock (made)
            if (!made.TryGetValue(key, out file)) made[key] = file = new Lazy<string>(() => Make(key));
        return file.Value;
    }

    /// <summary>Makes every catalog the db folder names ahead of its first use (a login may allow one second); not from
    /// a file that another includes (hr.sql; ekp is then made at its first login).</summary>
    public void MakeAll()
    {
        var included = Directory.GetFiles(db, "*.sql").SelectMany(f => Regex.Matches(File.ReadAllText(f), @"^[ \t]*:r[ \t]+(\S+)\.sql", RegexOptions.Multiline | RegexOptions.IgnoreCase)).Select(m => m.Groups[1].Value);
        foreach (var name in Directory.GetFiles(db, "*.sql").Select(Path.GetFileNameWithoutExtension).Except(included, StringComparer.OrdinalIgnoreCase))
        {
            try { PathOf(name); }
            catch (Exception e) { Console.Error.WriteLine($"catalog {name}: {e.Message}"); }
        }
    }

    string Make(string catalog)
    {
        string path = Path.Combine(data, catalog + ".db"), temp = path + ".new";
        if (File.Exists(path)) return path;
        File.Delete(temp);
        var files = Directory.GetFiles(db, "*.sql").Where(f => Path.GetFileNameWithoutExtension(f).Equals(catalog, StringComparison.OrdinalIgnoreCase)).ToList();
        var engine = new Engine(this, catalog, temp);
        try
        {
            foreach (var file in files)
                foreach (var batch in Regex.Split(Read(file), @"^[ \t]*GO[ \t]*\r?$", RegexOptions.Multiline | RegexOptions.IgnoreCase))
                {
                    try { engine.RunBatch(batch); }
                    catch (Exception e) { throw new TsqlError(50000, $"{Path.GetFileName(file)}: {e.Message}"); }
                }
        }
        finally { engine.Db.Dispose(); }
        File.Move(temp, path);
        Console.WriteLine($"catalog {catalog} made from {string.Join(", ", files.Select(Path.GetFileName))}");
        return path;
    }

    /// <summary>A file of the db folder with its `:r other.sql` lines replaced by those files.</summary>
    string Read(string file) =>
        Regex.Replace(File.ReadAllText(file), @"^[ \t]*:r[ \t]+(\S+)[ \t]*\r?$", m =>
        {
            string name = Directory.GetFiles(db).FirstOrDefault(f => Path.GetFileName(f).Equals(m.Groups[1].Value, StringComparison.OrdinalIgnoreCase))
                ?? throw new FileNotFoundException($"{Path.GetFileName(file)} includes {m.Groups[1].Value}, which is not in {db}");
            return Read(name);
        }, RegexOptions.Multiline);
}
