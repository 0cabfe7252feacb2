/*
 * Builds request XML in one of two layouts, computes a keyed CRC32 checksum over request text, and
 * sends text as a GBK-encoded HTTP POST that returns the response body. AddRequest makes the root,
 * AddInterface adds a named section under a row, and AddCol adds key/value columns to that
 * section. SendPost reports its connection failures as text rather than exceptions.
 */
using System;
using System.Text;
using System.Xml;
using System.IO;
using System.Net;
using System.Net.Security;
using System.Security.Cryptography.X509Certificates;

namespace Excel.AppCode
{
public class Module
{
 

 
    /// <summary>
    /// Placed in front of key and data before the CRC32 is taken, so the same request yields a
    /// different checksum under a different value.
    /// </summary>
    private static readonly string CRC32_PASSWORD = "<crc32-password>";


    private static readonly string CRC32_PREFIX = "Z";


    /// <summary>
    /// XML writes columns as elements named by their key, while IniPlus keeps names in attributes
    /// of Section and Attribute elements.
    /// </summary>
    public enum XmlType
    {
      
        XML,

        IniPlus
    }

   
    public static XmlElement AddRequest(XmlDocument xmlDoc, XmlType xmltype, string requestid)
    {
        switch (xmltype)
        {
            case XmlType.XML:
                {
                    // The root is not appended to xmlDoc, so the caller must append it.
                    XmlElement root = xmlDoc.CreateElement("CBSERPPGK");
                    
                    XmlElement elFunctionName = xmlDoc.CreateElement("FUNNAM");

                    XmlElement elInfo = xmlDoc.CreateElement("INFO");
                    elInfo.AppendChild(elFunctionName);
                    root.AppendChild(elInfo);
                    elFunctionName.InnerText = requestid;
                    return root;
                }
            default:
                return xmlDoc.CreateElement("elXmlIniPlus");
        }
    }

    public static XmlElement AddInterface(XmlDocument xmlDoc, XmlElement row, XmlType xmltype, string interfaceid)
    {
        switch (xmltype)
        {
            case XmlType.XML:
                {
                    // interfaceid becomes an element name, so it must be a valid XML name; the
                    // IniPlus branch stores it in an attribute instead.
                    XmlElement xmlInterface = xmlDoc.CreateElement(interfaceid);
                    row.AppendChild(xmlInterface);
                    return xmlInterface;
                }
            default:
                {
                    XmlElement elInIniPlus = xmlDoc.CreateElement("Section");
 	                elInIniPlus.SetAttribute("SectionName",interfaceid);
                    row.AppendChild(elInIniPlus);
                    return elInIniPlus;
                }
        }
    }

    public static void AddCol(XmlDocument xmlDoc, XmlElement xmlInterface, XmlType xmltype, string key, string value)
    {
        // A null value adds nothing, while an empty string still adds an empty column.
        if (value == null) return;
        switch (xmltype)
        {
            case XmlType.XML:
                {
                    XmlElement xmlcol = xmlDoc.CreateElement(key);
                    xmlcol.InnerText = value;
                    xmlInterface.AppendChild(xmlcol);
                    break;
                }
            case XmlType.IniPlus:
                {
                    XmlElement xmlcol = xmlDoc.CreateElement("Attribute");
                    xmlcol.SetAttribute("key", key);
                    xmlcol.SetAttribute("value", value);
                    xmlInterface.AppendChild(xmlcol);
                    break;
                }
        }
    }
    public static string GetCheckSumWithCRC32(string key, string xmlData)
    {
        // Parts are joined with no separator, so key ab with data c and key a with data bc give
        // the same checksum.
        string sortStr = Module.CRC32_PASSWORD + key + xmlData;
        Crc32.language = "GBK";
        // Hex is uppercase and unpadded, so zeros are prefixed and the last eight digits kept: a
        // sum of 0x1A2B gives Z00001A2B.
        string checkSum = "00000000" + Crc32.Sum(sortStr).ToString("X");
        return Module.CRC32_PREFIX + checkSum.Substring(checkSum.Length - 8);
    }



    public static string SendPost(string url, string param)
    {
        HttpWebRequest req = null;
        // These ServicePointManager settings are process-wide and stay in effect for every later
        // request, not just this one.
        if (url.StartsWith("https", StringComparison.OrdinalIgnoreCase))
        {
            req = WebRequest.Create(url) as HttpWebRequest;
            ServicePointManager.ServerCertificateValidationCallback = new RemoteCertificateValidationCallback(CheckValidationResult); //配置验证证书
            req.ProtocolVersion = HttpVersion.Version11; //使用Http1.1协议
            ServicePointManager.SecurityProtocol = SecurityProtocolType.Tls | SecurityProtocolType.Tls11 | SecurityProtocolType.Tls12; //设置传输安全编码
            req.KeepAlive = true; //保持连接状态
            ServicePointManager.CheckCertificateRevocationList = true; //验证公钥
            ServicePointManager.DefaultConnectionLimit = 100; //最大并发量
            ServicePointManager.Expect100Continue = false;
        }
        else
        {
            req = WebRequest.Create(url) as HttpWebRequest;
        }
        param = "\r\n" + param;
        req.Method = "POST";
        req.Accept = "text/html,application/xhtml+xml,*/*";
        req.ContentType = "application/x-www-form-urlencoded";
        byte[] arr = Encoding.GetEncoding("GBK").GetBytes(param);
        // The length is the GBK byte count: CRLF plus two Chinese characters is 2 + 4 = 6 bytes.
        req.ContentLength = arr.Length;
        Stream stream;
        try
        {
            stream = req.GetRequestStream();
        }
        catch (Exception e)
        {
            // Callers can tell failures from replies only by this prefix text.
            return "连接服务器失败:" + e.Message;
        }
        try
        {
            stream.Write(arr, 0, arr.Length);
        }
        finally
        {
            stream.Close();
        }
        HttpWebResponse rep;
        try
        {
            rep = (HttpWebResponse)req.GetResponse();
        }
        catch (WebException we)
        {
            // An HTTP error status still carries a response, whose body is read and returned like
            // a success.
            rep = we.Response as HttpWebResponse;
            if (rep == null)
            {
                return "连接服务器失败:" + we.Message;
            }
        }
        Stream receiveStream = rep.GetResponseStream();
        StreamReader sr = new StreamReader(receiveStream, Encoding.GetEncoding("GBK"));
        string message1 = sr.ReadToEnd();
        sr.Close();
        return message1;
    }
    private static bool CheckValidationResult(object sender, X509Certificate certificate, X509Chain chain, SslPolicyErrors errors)
    {
        return errors == SslPolicyErrors.None;
    }
}
}
