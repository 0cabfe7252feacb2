/*
 * Calls a web service with one HttpWebRequest and returns the reply as a string, either the raw
 * text or the inner XML of the root element. The shorter methods fill in defaults and forward to
 * the eight-argument WebServiceApp. That method joins the service name to the URL, writes the
 * UTF-8 body, adds credentials when both are given, and reads the response; nothing is caught, so
 * errors reach the caller as exceptions.
 */
using System;
using System.Web;
using System.IO;
using System.Text;
using System.Xml;
using System.Xml.Serialization;
using System.Net;
using System.Net.Security;
using System.Security.Cryptography.X509Certificates;
using Newtonsoft.Json;

public class WebServiceProxy
{
    /// <summary>
    /// 以Post的形式调用WebService
    /// </summary>
    /// <param name="url">地址</param>
    /// <param name="method">方式</param>
    /// <param name="param">参数</param>
    /// <returns>返回动态类型</returns>
    public static string WebServiceApp(string url, string method, string param)
    {
        // method becomes the service name appended to the URL; the HTTP verb stays POST, and the
        // reply is returned as raw text.
        return WebServiceApp(url, method, param, "", "", "POST", "application/json", "");
    }
    /// <summary>
    /// 以Post的形式调用WebService
    /// </summary>
    /// <param name="url">地址</param>
    /// <param name="param">参数</param>
    /// <returns>返回动态类型</returns>
    public static string WebServiceApp(string url, string param)
    {
        // Sends param as form-urlencoded text with no service name and parses the reply as XML.
        return WebServiceApp(url, "", param, "", "", "POST", "application/x-www-form-urlencoded", "xml");
    }

    /// <summary>
    /// 以基本验证方式访问WebService
    /// </summary>
    /// <param name="url">地址</param>
    /// <param name="method">方式</param>
    /// <param name="param">参数</param>
    /// <param name="username">用户名</param>
    /// <param name="password">密码</param>
    /// <returns>返回动态类型</returns>
    public static string WebServiceApp(string url, string method, string param, string username, string password)
    {
        // method is forwarded as the service name, not as the HTTP verb.
        return WebServiceApp(url, method, param, username, password, "POST", "application/json", "");
    }
    /// <summary>
    /// 以基本验证方式访问WebService
    /// </summary>
    /// <param name="url">地址</param>
    /// <param name="name">服务名</param> 
    /// <param name="param">参数</param>
    /// <param name="username">用户名</param>
    /// <param name="password">密码</param>
    /// <param name="Method">方式</param>
    /// <param name="ContentType">标头</param>
    /// <param name="Xml">返回xml格式</param>
    /// <returns></returns>
    public static string WebServiceApp(string url, string name, string param, string username, string password, string Method, string ContentType, string Xml)
    {
        if (!String.IsNullOrEmpty(name))
        {
            // Name "Add" appends "/Add" to url.
            url += "/" + name;
        }
        byte[] bs = System.Text.Encoding.UTF8.GetBytes(param);
        HttpWebRequest Web_Req = (HttpWebRequest)HttpWebRequest.Create(url);
        Web_Req.Method = Method;
        // Credentials are used only when both values are non-empty, and they are sent in answer to
        // an authentication challenge.
        if (!string.IsNullOrEmpty(username) && !string.IsNullOrEmpty(password))
        {

            Web_Req.Credentials = new NetworkCredential(username, password);
        }
        Web_Req.ContentType = ContentType;
        Web_Req.ContentLength = bs.Length;
        // At most one redirect is followed; a second makes GetResponse throw.
        Web_Req.MaximumAutomaticRedirections = 1;
        Web_Req.AllowAutoRedirect = true;
        Stream newStream = Web_Req.GetRequestStream();
        newStream.Write(bs, 0, bs.Length);
        newStream.Close();
        HttpWebResponse response = (HttpWebResponse)Web_Req.GetResponse();
        string succ = "";
        // Any non-empty Xml value selects the XML path; a reply of <string>ok</string> then
        // returns "ok".
        if (String.IsNullOrEmpty(Xml))
        {
            StreamReader Reader = new StreamReader(response.GetResponseStream(), System.Text.Encoding.UTF8);
            succ = Reader.ReadToEnd();
            Reader.Close();
            response.Close();
        }
        else
        {
            Stream iStream = response.GetResponseStream();
            XmlTextReader Reader = new XmlTextReader(iStream);
            try
            {
                // The reader does not resolve external resources that the reply refers to.
                Reader.XmlResolver = null;
                Reader.MoveToContent();
                succ = Reader.ReadInnerXml();
            }
            finally
            {
                Reader.Close();
                response.Close();
            }
        }
        return succ;
    }
}
