// Stand-in for the bank's CBS front end (POST http://10.10.10.55:8080/). The code sends, in GBK after a leading CRLF, the envelope
// <PGK><PAGTYP>1</PAGTYP><FUNNAM>..</FUNNAM><DATA><![CDATA[payload]]></DATA><CHECKCODE>Z........</CHECKCODE></PGK>. As the bank does,
// it checks CHECKCODE: "Z" and the 8 upper-case hex digits of the CRC32 (GBK bytes) of its shared password, the app key and the
// payload; both secrets are the placeholders the code holds. For ERQRYTRS (BGNDAT..ENDDAT, yyyy-MM-dd) it answers the rows of
// <data folder>/data/bank.transactions.jsonl (ACTNBR, ACTNAM, BNKTIM "yyyy-MM-dd HH:mm:ss", CCYNBR, ITMDIR, OTHACT, OTHNAM, OTHOPN,
// NUSAGE, TXTDSM, TRSBAL, DTLSEQ) whose BNKTIM falls on those dates, one elXmlProperty each; a refused request gets an ERRMSG.
// The answer is GBK: <PGK><DATA><![CDATA[<?xml ..?><elXmlIniPlus>..</elXmlIniPlus>]]></DATA></PGK>.
using System.Text;
using System.Xml.Linq;

public static class Bank
{
    const string Password = "<crc32-password>", AppKey = "YOUR_APP_KEY";

    public static void Register() => Program.Routes.Add(("10.10.10.55", "/", Handle));

    static Reply Handle(Request req)
    {
        req.Encoding = Encoding.GetEncoding("GBK");
        var envelope = XElement.Parse(req.Text.Trim());
        var payload = (string)envelope.Element("DATA") ?? "";
        XElement answer;
        if ((string)envelope.Element("CHECKCODE") != "Z" + Crc32(Password + AppKey + payload).ToString("X8"))
            answer = Error("校验码错误");
        else
        {
            var ask = XElement.Parse(payload).Descendants("Attribute").ToDictionary(a => (string)a.Attribute("key"), a => (string)a.Attribute("value"));
            string from = ask["BGNDAT"], to = ask["ENDDAT"];
            var rows = Program.Rows("bank.transactions").Where(r => r["BNKTIM"]?.ToString() is { Length: >= 10 } t
                                                                     && string.CompareOrdinal(t[..10], from) >= 0 && string.CompareOrdinal(t[..10], to) <= 0);
            answer = new XElement("elXmlIniPlus", new XElement("Section", new XAttribute("SectionName", "ERQRYTRSZ"),
                rows.Select(r => new XElement("elXmlProperty", r.Select(f => Attribute(f.Key, f.Value?.ToString()))))));
        }
        var data = "<?xml version=\"1.0\" encoding=\"GB2312\"?>" + answer.ToString(SaveOptions.DisableFormatting);
        var text = "<?xml version=\"1.0\" encoding=\"GBK\"?><PGK><DATA><![CDATA[" + data.Replace("]]>", "]]]]><![CDATA[>") + "]]></DATA></PGK>";
        return new Reply { ContentType = "text/xml; charset=GBK", Body = req.Encoding.GetBytes(text) };
    }

    static XElement Attribute(string key, string value) => new("Attribute", new XAttribute("key", key), new XAttribute("value", value ?? ""));

    static XElement Error(string message) => new("elXmlIniPlus", new XElement("elXmlProperty", Attribute("ERRMSG", message)));

    static uint Crc32(string text)
    {
        uint crc = 0xFFFFFFFF;
        foreach (var b in Encoding.GetEncoding("GBK").GetBytes(text))
        {
            crc ^= b;
            for (int k = 0; k < 8; k++) crc = (crc & 1) != 0 ? 0xEDB88320 ^ (crc >> 1) : crc >> 1;
        }
        return ~crc;
    }
}
