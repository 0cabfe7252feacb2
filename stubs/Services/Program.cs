// Stand-in for the outside HTTP services the web service calls (SAP's REST adapter, the OA, MES, the SMS gateway, the
// bank front end, the token and seal services, partner platforms). Web.config's defaultProxy sends every http:// call
// here with its full URL in the request line; the request is dispatched on host and path to a handler that answers
// in the shape its caller reads. Every request is kept, one JSON line each (method, path, query, contentType, body as text in
// the encoding its handler reads, UTF-8 unless it says otherwise), in <data folder>/<host>.jsonl. A handler's own data (rates,
// stock, bank transactions...) are rows that a test or run puts in <data folder>/data/<table>.jsonl, one JSON object a line.
// Usage: Services <address> <port> <data folder>
using System.Net;
using System.Net.Sockets;
using System.Reflection;
using System.Text;
using System.Text.Json;
using System.Text.Json.Nodes;

public class Request
{
    public string Method, Host, Path, Query, ContentType;
    public Dictionary<string, string> Headers = new(StringComparer.OrdinalIgnoreCase);
    public byte[] Body = Array.Empty<byte>();
    /// <summary>The body's encoding; a handler whose caller sends GBK sets it before reading Text.</summary>
    public Encoding Encoding = Encoding.UTF8;
    public string Text => Encoding.GetString(Body);
}

public class Reply
{
    public int Status = 200;
    public string ContentType = "application/json; charset=utf-8";
    public byte[] Body = Array.Empty<byte>();
    public Dictionary<string, string> Headers = new();
    public static Reply Json(object value) => new Reply { Body = JsonSerializer.SerializeToUtf8Bytes(value, Program.JsonOptions) };
    public static Reply Text(string text, string contentType = "text/plain; charset=utf-8") => new Reply { ContentType = contentType, Body = Encoding.UTF8.GetBytes(text) };
}

public static class Program
{
    /// <summary>host (no port) and path prefix -> handler; each handler class adds its routes in a static Register.</summary>
    public static readonly List<(string host, string path, Func<Request, Reply> handle)> Routes = new();
    public static string DataFolder;
    /// <summary>JSON as the outside systems write it: UTF-8 text, not \u escapes.</summary>
    public static readonly JsonSerializerOptions JsonOptions = new() { Encoder = System.Text.Encodings.Web.JavaScriptEncoder.UnsafeRelaxedJsonEscaping };

    public static void Main(string[] args)
    {
        DataFolder = args[2];
        Encoding.RegisterProvider(CodePagesEncodingProvider.Instance);
        Directory.CreateDirectory(DataFolder);
        foreach (var type in typeof(Program).Assembly.GetTypes())
            type.GetMethod("Register", BindingFlags.Public | BindingFlags.Static, Type.EmptyTypes)?.Invoke(null, null);
        var listener = new TcpListener(IPAddress.Parse(args[0]), int.Parse(args[1]));
        listener.Start();
        Console.WriteLine($"services stand-in on {args[0]}:{args[1]}, {Routes.Count} routes");
        while (true)
        {
            var client = listener.AcceptTcpClient();
            Task.Run(() => Serve(client));
        }
    }

    static void Serve(TcpClient client)
    {
        using (client)
        {
            var stream = client.GetStream();
            while (true)
            {
                Request req = Read(stream);
                if (req == null) return;
                Reply reply;
                try
                {
                    var route = Routes.Where(r => string.Equals(r.host, req.Host, StringComparison.OrdinalIgnoreCase) && req.Path.StartsWith(r.path, StringComparison.OrdinalIgnoreCase))
                                      .OrderByDescending(r => r.path.Length).FirstOrDefault();
                    reply = route.handle == null ? new Reply { Status = 404, Body = Encoding.UTF8.GetBytes("no handler for " + req.Host + req.Path) } : route.handle(req);
                }
                catch (Exception e)
                {
                    Console.WriteLine(e);
                    reply = new Reply { Status = 500, ContentType = "text/plain; charset=utf-8", Body = Encoding.UTF8.GetBytes(e.Message) };
                }
                Record(req);
                var head = $"HTTP/1.1 {reply.Status} {(reply.Status == 200 ? "OK" : "Error")}\r\nContent-Type: {reply.ContentType}\r\nContent-Length: {reply.Body.Length}\r\n"
                           + string.Concat(reply.Headers.Select(h => $"{h.Key}: {h.Value}\r\n")) + "\r\n";
                stream.Write(Encoding.ASCII.GetBytes(head));
                stream.Write(reply.Body);
                stream.Flush();
            }
        }
    }

    static string ReadLine(Stream s)
    {
        var sb = new StringBuilder();
        int b;
        while ((b = s.ReadByte()) >= 0 && b != '\n') if (b != '\r') sb.Append((char)b);
        return b < 0 && sb.Length == 0 ? null : sb.ToString();
    }

    static Request Read(Stream s)
    {
        string line = ReadLine(s);
        if (string.IsNullOrEmpty(line)) return null;
        var parts = line.Split(' ');
        var req = new Request { Method = parts[0] };
        string h;
        while (!string.IsNullOrEmpty(h = ReadLine(s)))
        {
            int i = h.IndexOf(':');
            if (i > 0) req.Headers[h[..i].Trim()] = h[(i + 1)..].Trim();
        }
        var uri = new Uri(parts[1]);   // as a proxy gets it: the full URL
        req.Host = uri.Host;
        req.Path = Uri.UnescapeDataString(uri.AbsolutePath);
        req.Query = uri.Query.TrimStart('?');
        req.ContentType = req.Headers.GetValueOrDefault("Content-Type", "");
        if (req.Headers.TryGetValue("Content-Length", out var len))
        {
            req.Body = new byte[int.Parse(len)];
            int read = 0;
            while (read < req.Body.Length) { int n = s.Read(req.Body, read, req.Body.Length - read); if (n <= 0) break; read += n; }
        }
        return req;
    }

    static readonly object recordLock = new();

    /// <summary>The rows of one of the handlers' data tables (&lt;data folder&gt;/data/&lt;table&gt;.jsonl); none when it is missing.</summary>
    public static List<JsonObject> Rows(string table)
    {
        var file = System.IO.Path.Combine(DataFolder, "data", table + ".jsonl");
        lock (recordLock)
            return File.Exists(file) ? File.ReadAllLines(file).Where(l => l.Trim() != "").Select(l => JsonNode.Parse(l).AsObject()).ToList() : new();
    }

    /// <summary>Adds a row to a data table, as a handler that keeps what it was sent does.</summary>
    public static void AddRow(string table, JsonObject row)
    {
        Directory.CreateDirectory(System.IO.Path.Combine(DataFolder, "data"));
        lock (recordLock) File.AppendAllText(System.IO.Path.Combine(DataFolder, "data", table + ".jsonl"), row.ToJsonString(JsonOptions) + "\n");
    }

    /// <summary>Keeps what was sent where a test can read it: one JSON line per request in &lt;host&gt;.jsonl.</summary>
    static void Record(Request req)
    {
        var line = JsonSerializer.Serialize(new { method = req.Method, path = req.Path, query = req.Query, contentType = req.ContentType, body = req.Text }, JsonOptions);
        lock (recordLock) File.AppendAllText(System.IO.Path.Combine(DataFolder, req.Host + ".jsonl"), line + "\n");
    }
}
