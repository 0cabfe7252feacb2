using System;
using System.Collections.Generic;
using System.Data;
using System.Data.SqlClient;
using System.IO;
using System.Net;
using System.Text;
using System.Web;
using Xunit;

[assembly: CollectionBehavior(DisableTestParallelization = true)]

/// <summary>Calls the started service as its callers do, and reaches the stand-ins' data.</summary>
public static class Api
{
    public const string Url = "http://127.0.0.1:18000/Service.asmx/";
    public static readonly string Run = Path.GetFullPath(Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "../../../../run"));

    /// <summary>POSTs form fields to a web method; returns the status code and the body.</summary>
    public static (int status, string body) Call(string method, params string[] nameValues)
    {
        var form = new StringBuilder();
        for (int i = 0; i < nameValues.Length; i += 2)
            form.Append(i == 0 ? "" : "&").Append(HttpUtility.UrlEncode(nameValues[i])).Append('=').Append(HttpUtility.UrlEncode(nameValues[i + 1]));
        return Send(method, form.ToString(), "application/x-www-form-urlencoded", null);
    }

    /// <summary>POSTs a raw body (JSON or XML) that the method reads from Request.InputStream.</summary>
    public static (int status, string body) Send(string method, string body, string contentType = "text/plain", string authorization = null)
    {
        var req = (HttpWebRequest)WebRequest.Create(Url + method);
        req.Method = "POST";
        req.Proxy = null;
        req.ContentType = contentType;
        if (authorization != null) req.Headers["Authorization"] = "Basic " + Convert.ToBase64String(Encoding.UTF8.GetBytes(authorization));
        byte[] bytes = Encoding.UTF8.GetBytes(body ?? "");
        using (var s = req.GetRequestStream()) s.Write(bytes, 0, bytes.Length);
        HttpWebResponse resp;
        try { resp = (HttpWebResponse)req.GetResponse(); }
        catch (WebException e) when (e.Response != null) { resp = (HttpWebResponse)e.Response; }
        using (resp)
        using (var r = new StreamReader(resp.GetResponseStream(), Encoding.UTF8))
            return ((int)resp.StatusCode, r.ReadToEnd());
    }

    /// <summary>The text of a string result (&lt;string xmlns=...&gt;text&lt;/string&gt;).</summary>
    public static string Text(string body)
    {
        var doc = new System.Xml.XmlDocument();
        doc.LoadXml(body);
        return doc.DocumentElement.InnerText;
    }

    /// <summary>Runs SQL against one catalog of the SQL Server stand-in; returns the first result table.</summary>
    public static DataTable Sql(string catalog, string sql, params object[] nameValues)
    {
        using (var conn = new SqlConnection($"Data Source=127.0.0.1,14330;Initial Catalog={catalog};User ID=sa;Password=test"))
        using (var cmd = new SqlCommand(sql, conn))
        {
            for (int i = 0; i < nameValues.Length; i += 2)
                cmd.Parameters.AddWithValue((string)nameValues[i], nameValues[i + 1] ?? DBNull.Value);
            var ds = new DataSet();
            new SqlDataAdapter(cmd).Fill(ds);
            return ds.Tables.Count > 0 ? ds.Tables[0] : null;
        }
    }
}
