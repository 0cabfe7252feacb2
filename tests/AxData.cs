using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;
using Xunit;

/// <summary>The AX stand-in's tables (run/ax/&lt;company&gt;.json): tests put master data in and read what a job wrote.</summary>
public static class AxData
{
    public const string Co = "hxdz";

    static string FileOf(string company) { return Path.Combine(Api.Run, "ax", company + ".json"); }

    static JObject Load(string company)
    {
        if (!File.Exists(FileOf(company))) return new JObject();
        using (var reader = new JsonTextReader(File.OpenText(FileOf(company))) { DateParseHandling = DateParseHandling.None })
            return JObject.Load(reader);
    }

    /// <summary>A key no other test uses.</summary>
    public static string Key(string prefix) { return prefix + Guid.NewGuid().ToString("N").Substring(0, 8); }

    /// <summary>Adds a record to a table of company hxdz: Put(table, field1, value1, ...).</summary>
    public static void Put(string table, params object[] fieldValues)
    {
        var data = Load(Co);
        var rec = new JObject();
        for (int i = 0; i < fieldValues.Length; i += 2) rec[(string)fieldValues[i]] = JToken.FromObject(fieldValues[i + 1]);
        if (data[table] == null) data[table] = new JArray();
        ((JArray)data[table]).Add(rec);
        File.WriteAllText(FileOf(Co), data.ToString());
    }

    /// <summary>Puts a record with a new key (prefix + unique) in the field, and the fields given; returns the key.</summary>
    public static string New(string table, string field, string prefix, params object[] fieldValues)
    {
        string key = Key(prefix);
        Put(table, new object[] { field, key }.Concat(fieldValues).ToArray());
        return key;
    }

    /// <summary>The records of a table whose field has the value.</summary>
    public static List<JObject> Rows(string table, string field, string value, string company = Co)
    {
        var rows = Load(company).Property(table, StringComparison.OrdinalIgnoreCase)?.Value.Children<JObject>();
        return (rows ?? Enumerable.Empty<JObject>()).Where(r => Get(r, field) == value).ToList();
    }

    /// <summary>The one record of a table whose field has the value.</summary>
    public static JObject Row(string table, string field, string value) { return Assert.Single(Rows(table, field, value)); }

    /// <summary>A field of a record as text (field names compare without case, as in AX).</summary>
    public static string Get(JObject rec, string field) { return (string)rec.GetValue(field, StringComparison.OrdinalIgnoreCase); }

    /// <summary>Calls a web method with form fields; asserts 200 and returns the result's text.</summary>
    public static string Ok(string method, params string[] nameValues)
    {
        var (status, body) = Api.Call(method, nameValues);
        Assert.True(status == 200, body);
        return Api.Text(body);
    }
}
