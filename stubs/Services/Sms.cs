// Stand-in for the SMS gateway (POST http://sdk.entinfo.cn:8060/webservice.asmx/mt). The form comes in GB2312, its content
// URL-encoded in GB2312 (sn, pwd, mobile, content, ext, stime, rrid); the request log keeps the form as sent, so the texts sent can
// be read there once decoded. A message to an 11-digit mobile gets an 18-digit id from a sequence; otherwise -4. Either comes back as an ASMX
// string.
using System.Text;

public static class Sms
{
    static long next = 100000000000000000;

    public static void Register() => Program.Routes.Add(("sdk.entinfo.cn", "/webservice.asmx/mt", Mt));

    static Reply Mt(Request req)
    {
        req.Encoding = Encoding.GetEncoding("gb2312");
        var form = req.Text.Split('&').Select(p => p.Split('=', 2)).ToDictionary(p => p[0], p => p.Length > 1 ? System.Web.HttpUtility.UrlDecode(p[1], req.Encoding) : "");
        string Field(string name) => form.GetValueOrDefault(name, "");
        var answer = Field("mobile").Length != 11 || !Field("mobile").All(char.IsAsciiDigit) ? "-4" : Interlocked.Increment(ref next).ToString();
        return Reply.Text("<?xml version=\"1.0\" encoding=\"utf-8\"?>\r\n<string xmlns=\"http://tempuri.org/\">" + answer + "</string>", "text/xml; charset=utf-8");
    }
}
