// Stand-in for the Dynamics AX Business Connector (Microsoft.Dynamics.BusinessConnectorNet): AX is an ERP host
// program and is not rebuilt. Only the members that AXhelp calls. A company's tables are one JSON file,
// <AxDataFolder>/<company>.json (table -> list of records, field -> value; an array field is kept under its
// indexed name, e.g. "Dimension[2]"), shared by the sessions of that company, read at LogonAs when it has changed and
// written on each change (on commit inside a transaction). Table and field names compare without case, as in AX.
// The X++ table methods that the code calls are in XppMethods.cs.
using System;
using System.Collections.Generic;
using System.Configuration;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Net;
using System.Text;
using System.Text.RegularExpressions;
using Newtonsoft.Json.Linq;

namespace Microsoft.Dynamics.BusinessConnectorNet
{
    public class Axapta
    {
        /// <summary>A company's tables: one state that every session logged on to it works on, each read and write under
        /// its lock; Text is its file as last read or written.</summary>
        class Company
        {
            public JObject Data = new JObject();
            public string Text;
        }

        static readonly Dictionary<string, Company> Companies = new Dictionary<string, Company>();
        string file;
        Company company;
        /// <summary>The tables as they were when the open transaction began; null outside one.</summary>
        JObject before;

        /// <summary>Logs on to the company; its tables are read again when their file was changed since (a run or a
        /// test puts data in).</summary>
        public void LogonAs(string user, string domain, NetworkCredential credential, string company, string language, string objectServer, string configuration)
        {
            string path = Path.Combine(ConfigurationManager.AppSettings["AxDataFolder"], company.ToLowerInvariant() + ".json");
            Company c;
            lock (Companies)
                if (!Companies.TryGetValue(path, out c)) Companies[path] = c = new Company();
            lock (c)
            {
                string text = File.Exists(path) ? File.ReadAllText(path, Encoding.UTF8) : null;
                if (text != c.Text)
                {
                    c.Data = text == null ? new JObject() : JObject.Parse(text);
                    c.Text = text;
                }
            }
            file = path;
            this.company = c;
        }

        public bool Logoff()
        {
            if (before != null) TTSAbort();
            file = null;
            company = null;
            return true;
        }

        public AxaptaRecord CreateAxaptaRecord(string recordName)
        {
            if (file == null) throw new InvalidOperationException("The Business Connector session is not logged on. Call LogonAs first.");
            return new AxaptaRecord(this, recordName);
        }

        /// <summary>A transaction holds the company's lock until it ends; an abort puts back the tables as they were at
        /// its start.</summary>
        public void TTSBegin()
        {
            System.Threading.Monitor.Enter(company);
            before = (JObject)company.Data.DeepClone();
        }

        public void TTSCommit()
        {
            End();
            Save();
        }

        public void TTSAbort()
        {
            company.Data = before;
            End();
        }

        void End()
        {
            before = null;
            System.Threading.Monitor.Exit(company);
        }

        /// <summary>The lock of the company's tables.</summary>
        internal object Lock { get { return company; } }

        void Save()
        {
            lock (company)
            {
                company.Text = company.Data.ToString();
                File.WriteAllText(file, company.Text);
            }
        }

        /// <summary>The tables were changed: written now outside a transaction, at TTSCommit inside one.</summary>
        internal void Written()
        {
            if (before == null) Save();
        }

        internal JArray Table(string name)
        {
            var p = company.Data.Property(name, StringComparison.OrdinalIgnoreCase);
            if (p == null) company.Data.Add(p = new JProperty(name, new JArray()));
            return (JArray)p.Value;
        }

        /// <summary>The records of a table whose fields equal the values: Where(table, field1, value1, field2, value2...).</summary>
        internal List<JObject> Where(string table, params object[] fieldValues)
        {
            return Table(table).OfType<JObject>().Where(r =>
                Enumerable.Range(0, fieldValues.Length / 2).All(i => Same(r.GetValue((string)fieldValues[2 * i], StringComparison.OrdinalIgnoreCase) as JValue, fieldValues[2 * i + 1]))).ToList();
        }

        internal JObject Find(string table, params object[] fieldValues) { return Where(table, fieldValues).FirstOrDefault(); }

        internal JObject Insert(string table, params object[] fieldValues)
        {
            var rec = new JObject();
            for (int i = 0; i < fieldValues.Length; i += 2) SetField(rec, (string)fieldValues[i], fieldValues[i + 1]);
            Table(table).Add(rec);
            Written();
            return rec;
        }

        internal void Set(IEnumerable<JObject> records, string field, object value)
        {
            foreach (var r in records) SetField(r, field, value);
            Written();
        }

        internal int Delete(string table, params object[] fieldValues)
        {
            var rows = Where(table, fieldValues);
            rows.ForEach(r => r.Remove());
            if (rows.Count > 0) Written();
            return rows.Count;
        }

        /// <summary>The next number of a table's sequence (kept in the table NumberSequence), with its prefix.</summary>
        internal string Next(string table, string prefix)
        {
            var seq = Find("NumberSequence", "Table", table) ?? Insert("NumberSequence", "Table", table, "Next", 1);
            long n = Convert.ToInt64(Field(seq, "Next"));
            Set(new[] { seq }, "Next", n + 1);
            return prefix + n.ToString("D6");
        }

        internal static object Field(JObject rec, string name)
        {
            return (rec?.GetValue(name, StringComparison.OrdinalIgnoreCase) as JValue)?.Value ?? "";
        }

        internal static void SetField(JObject rec, string name, object value)
        {
            var token = value is JToken t ? t.DeepClone() : value == null ? JValue.CreateNull() : JToken.FromObject(value);
            var p = rec.Property(name, StringComparison.OrdinalIgnoreCase);
            if (p == null) rec.Add(name, token);
            else p.Value = token;
        }

        internal static string Text(object value) { return Convert.ToString(value, CultureInfo.InvariantCulture); }

        internal static decimal Number(object value) { return Text(value) == "" ? 0 : Convert.ToDecimal(value, CultureInfo.InvariantCulture); }

        /// <summary>Equal as numbers where the table keeps a number, else as text without case (a string field).</summary>
        static bool Same(JValue kept, object asked)
        {
            if (kept != null && (kept.Type == JTokenType.Integer || kept.Type == JTokenType.Float))
                return decimal.TryParse(Text(asked), NumberStyles.Number, CultureInfo.InvariantCulture, out var y) && Number(kept.Value) == y;
            return string.Equals(Text(kept?.Value), Text(asked), StringComparison.OrdinalIgnoreCase);
        }
    }

    public class AxaptaRecord : IDisposable
    {
        /// <summary>Unique keys of the tables that the code inserts into with Insert: mandatory, and one record per key.</summary>
        static readonly Dictionary<string, string[]> Keys = new Dictionary<string, string[]>(StringComparer.OrdinalIgnoreCase)
        {
            ["TrvExpTable"] = new[] { "ExpNumber" },
            ["TrvExpTrans"] = new[] { "ExpNumber", "LineNumber" },
            ["PurchReqTable"] = new[] { "PurchReqId" },
            ["PurchReqLine"] = new[] { "PurchReqId", "LineNum" },
        };

        readonly Axapta ax;
        internal readonly string Table;
        JObject buffer = new JObject();
        JObject selected;

        internal AxaptaRecord(Axapta ax, string table)
        {
            this.ax = ax;
            Table = table;
        }

        public object Call(string methodName, params object[] paramList)
        {
            lock (ax.Lock) return XppMethods.Call(ax, this, methodName, paramList);
        }

        public void Clear()
        {
            buffer = new JObject();
            selected = null;
        }

        /// <summary>The stand-in's tables have no default values.</summary>
        public void InitValue() { }

        public bool ValidateWrite() { return Keys[Table].All(f => Axapta.Text(get_Field(f)) != ""); }

        public void Insert()
        {
            var key = Keys[Table].SelectMany(f => new[] { f, get_Field(f) }).ToArray();
            lock (ax.Lock)
            {
                if (ax.Find(Table, key) != null)
                    throw new InvalidOperationException($"Cannot create a record in {Table}. The record already exists.");
                ax.Table(Table).Add(buffer.DeepClone());
                ax.Written();
            }
        }

        public void Update()
        {
            lock (ax.Lock)
            {
                foreach (var p in buffer.Properties()) Axapta.SetField(selected, p.Name, p.Value);
                ax.Written();
            }
        }

        /// <summary>Runs the select that AXhelp.Update writes for one key: select forupdate * from %1 where %1.F == 'v'.</summary>
        public void ExecuteStmt(string statement)
        {
            var m = Regex.Match(statement, @"^select forupdate \* from %1 where %1\.(\w+) == '((?:[^'\\]|\\.)*)'$");
            lock (ax.Lock) selected = ax.Find(Table, m.Groups[1].Value, Regex.Replace(m.Groups[2].Value, @"\\(.)", "$1"));
            buffer = selected == null ? new JObject() : (JObject)selected.DeepClone();
        }

        public bool Found { get { return selected != null; } }

        public object get_Field(string fieldName) { return Axapta.Field(buffer, fieldName); }

        public void set_Field(string fieldName, object value) { Axapta.SetField(buffer, fieldName, value); }

        public void Dispose() { }
    }
}
