/*
 * Sends HTTP requests with HttpWebRequest in several shapes and returns the response body as text,
 * and also wraps a transaction payload in a GBK XML envelope. The instance GetResponse methods
 * return true with the body, or false with the exception message. GetRea reads a status field from
 * that JSON body, and GetYYToken chains the two calls to pull out a token. The static
 * PostWebRequest, PostFormdata, WebServiceApp and WebServiceAppBasic methods each build and send
 * one request and return the body; only the three-argument PostWebRequest reads the per-thread
 * ContentType and header. XmlRequestBuilder keeps document state across calls: SetXmlType,
 * SetFUNNAM and SetInfo go before CreateFirst, which goes before InsertelXmlProperty, and
 * CreateNode comes after that.
 */
using System;
using System.Collections.Generic;
using System.Web;
using System.Web.Caching;
using System.IO;
using System.Text;
using System.Xml;
using System.Xml.Serialization;
using System.Net;
using System.Net.Security;
using System.Security.Cryptography.X509Certificates;
using Newtonsoft.Json;
/// <summary>
/// Groups the HTTP helpers; it has no instance fields, so the instance methods keep nothing between
/// calls, while ContentType and header are static per-thread settings.
/// </summary>
public class webhttprespone
{
    public webhttprespone()
    { }
    //处理get/post请求
    public bool GetResponse(string url, string method, object data, out string rea)
    {
        // Any failure is caught below and reported through rea with a false return: a malformed
        // URL, a null method, a network error, or a non-success status that makes
        // request.GetResponse throw a WebException.
        try
        {
            //创建Cookie容器 
            CookieContainer cookieContainer = new CookieContainer();
            //Logon页面客户端浏览器信息 
            string userAgent = @"Mozilla/4.0 (compatible; MSIE 7.0; Windows NT 5.1; InfoPath.2; .NET CLR 2.0.50727; .NET CLR 3.0.04506.648; .NET CLR 3.5.21022; .NET4.0C; .NET4.0E)";
            //添加验证 
            ServicePointManager.ServerCertificateValidationCallback = new RemoteCertificateValidationCallback(CheckValidationResult);
            //1.创建HttpWebRequest对象  
            HttpWebRequest request = (HttpWebRequest)WebRequest.Create(url);
            //保持长连接
            request.KeepAlive = true;
            //身份验证
            request.UseDefaultCredentials = true;
            //方式
            request.Method = method.ToUpper();
            //这个页面是2次302跳转，设置允许回话可保持并允许302转向
            request.AllowAutoRedirect = true;
            //这是个cookie容器，因为整个过程中有访问不同网页的需要所以需要设置cookie  
            request.CookieContainer = cookieContainer;
            //定义请求的数据内容格式  
            request.ContentType = "application/json;charset=UTF-8";
            // Each call makes a new CookieContainer, so cookies set along a redirect chain live
            // only for this one call. The certificate callback assigned above is a static
            // ServicePointManager setting, so it applies to every later HTTPS request in the
            // process, not just this one.
            request.UserAgent = userAgent;
            //2.获取当前请求对象对应的输入流  
            if (method.ToUpper() == "POST" && data != null && !string.IsNullOrEmpty(data.ToString()))
            {
                // A body is written only for POST, and only when data's ToString is non-empty; for
                // GET, or for a null or empty body, no request stream is opened. StreamWriter
                // defaults to UTF-8, which matches the charset declared in ContentType.
                using (StreamWriter sw = new StreamWriter(request.GetRequestStream() ) )  
                {  
                    // Write(object) writes data's ToString, so callers pass a JSON string or an
                    // object whose ToString is the body.
                    sw.Write(data);  
                    sw.Flush();  
                    // Closing the writer also closes the request stream, which ends the body
                    // before request.GetResponse is called.
                    sw.Close();  
                }  
            } 
            //获取输出流  
            //3.1、构建流的编码格式,这里选择UTF-8  
            Encoding respencode = Encoding.GetEncoding("UTF-8");  

            //3.2、获取流返回的对象  
            HttpWebResponse response = (HttpWebResponse)request.GetResponse();  

            //3.3、从对象中获取真正的流数据
            using(Stream responseStream = response.GetResponseStream() )
            {
                //3.4、通过StreamReader对象，传递真正的流数据，并且传递编码格式
                using (StreamReader streamReader = new StreamReader(responseStream, respencode))
                //4、通过ReadToEnd获取以字符串类型返回的流数据
                {
                    // The body is decoded as UTF-8 whatever charset the server declares.
                    rea = streamReader.ReadToEnd();
                    return true;
                }
            }
        }
        catch (Exception ex)
        {
            // Only the message is kept, so on failure rea holds error text and only the false
            // return tells it apart from a body.
            rea = ex.Message;
            return false;
        }
    }
    /// <summary>
    /// 证书验证
    /// </summary>
    /// <param name="sender"></param>
    /// <param name="certificate"></param>
    /// <param name="chain"></param>
    /// <param name="errors"></param>
    /// <returns></returns>
    private static bool CheckValidationResult(object sender, X509Certificate certificate, X509Chain chain, SslPolicyErrors errors)
    {
        // Accepts a server certificate only when the platform reported no chain, name-mismatch or
        // missing-certificate error.
        return errors == SslPolicyErrors.None;
    }
    /// <summary>
    /// Json取字段值
    /// </summary>
    /// <param name="rea">输出：新的值</param>
    /// <param name="ID">原JSON包含的字段名/键名</param>
    /// <param name="result">原JSON</param>
    /// <param name="status">验证结果判断字段名/键名</param>
    /// <param name="message">错误消息的字段名/键名</param>
    /// <returns></returns>
    public bool GetRea(out string rea, string ID, string result, string status, string message)
    {
        // result must be a JSON object at its top level; a JSON array, malformed text or a null
        // string throws and ends in the catch with rea holding the message.
        try
        {
            rea = "";
            Dictionary<string, object> param = JsonConvert.DeserializeObject<Dictionary<string, object>>(result);
            // A missing status key throws KeyNotFoundException, and a null status value throws on
            // ToString; both are caught below. The check compares text, so {"status":0} (a boxed
            // long whose text is "0") and {"status":"0"} both pass, while
            // {"status":1,"message":"bad"} returns false with rea = "bad".
            if (param[status].ToString() != "0")
            {
                rea = param[message].ToString();
                return false;
            }
            //新值
            // An empty ID makes this a status-only check: rea stays "" and the result is true.
            if (ID != "")
            {
                // A string value comes back without quotes; a missing ID key throws, so rea ends
                // up holding the exception message and the result is false.
                rea = param[ID].ToString();
            }
            return true;
        }
        catch (Exception ex)
        {
            rea = ex.Message;
            return false;
        }
    }
    /// <summary>
    /// 获取token
    /// </summary>
    /// <param name="rea">返回tokenID或者错误信息</param>
    /// <returns>true获取成功</returns>
    public bool GetYYToken(out string rea)
    {
        try
        {
            // The service gets its parameters from the query string; with null data GetResponse
            // opens no request stream, so the POST is sent without a body.
            string yyUrl = "http://token-service.example:11002/api/token/getToken?restname=demo_user&password=YOUR_PASSWORD";
            // rea is reused at every step: after a failed step it holds that step's error text,
            // and after a successful one it holds the input for the next step.
            if (!this.GetResponse(yyUrl, "POST", null, out rea))
            {
                return false;
            }
            // Passing rea both as the result argument and as the out target works because the
            // string passed for result is taken at the call, before GetRea sets rea to "".
            if (!this.GetRea(out rea, "data", rea, "status", "message"))
            {
                return false;
            }
            //取token
            // A nested "data" object comes back from the first parse as a JSON object whose
            // ToString is JSON text, so it is parsed a second time to reach "token".
            Dictionary<string, object> param = JsonConvert.DeserializeObject<Dictionary<string, object>>(rea);
            // A missing token key, or a data value that is not a JSON object, throws and is caught
            // below with the message in rea.
            rea = param["token"].ToString();
        }
        catch (Exception ex)
        {
            rea = ex.Message;
            return false;
        }
        return true;
    }



    /// <summary>
    /// 发送请求（带报文头）
    /// </summary>
    /// <param name="url">URL</param>
    /// <param name="method">POST/GET</param>
    /// <param name="data">要发送的报文数据 jsontype默认，其他为string</param>
    /// <param name="requestHeaders">请求头 如果没有就null</param>
    /// <param name="rea">返回错误详情</param>
    /// <returns>true发送成功</returns>
    public bool GetResponse(string url, string method, object data, WebHeaderCollection requestHeaders, out string rea)
    {
        // Follows the same steps as the four-argument GetResponse, except that caller headers are
        // applied first and ContentType is application/json with no charset.
        try
        {
            //创建Cookie容器 
            CookieContainer cookieContainer = new CookieContainer();
            //Logon页面客户端浏览器信息 
            string userAgent = @"Mozilla/4.0 (compatible; MSIE 7.0; Windows NT 5.1; InfoPath.2; .NET CLR 2.0.50727; .NET CLR 3.0.04506.648; .NET CLR 3.5.21022; .NET4.0C; .NET4.0E)";
            //添加验证 
            ServicePointManager.ServerCertificateValidationCallback = new RemoteCertificateValidationCallback(CheckValidationResult);
            //1.创建HttpWebRequest对象  
            HttpWebRequest request = (HttpWebRequest)WebRequest.Create(url);
            //添加报文头数据
            if (requestHeaders != null)
            {
                // This is applied before the property setters below, so the ContentType and
                // UserAgent set afterward take the place of any Content-Type or User-Agent entry
                // in the caller's collection.
                request.Headers = requestHeaders;
            }
            //保持长连接
            request.KeepAlive = true;
            //身份验证
            request.UseDefaultCredentials = true;
            //方式
            request.Method = method.ToUpper();
            //这个页面是2次302跳转，设置允许回话可保持并允许302转向
            request.AllowAutoRedirect = true;
            //这是个cookie容器，因为整个过程中有访问不同网页的需要所以需要设置cookie  
            request.CookieContainer = cookieContainer;
            //定义请求的数据内容格式  
            request.ContentType = "application/json";
            request.UserAgent = userAgent;
            //2.获取当前请求对象对应的输入流  
            if (method.ToUpper() == "POST" && data != null && !string.IsNullOrEmpty(data.ToString()))
            {
                // As in the four-argument GetResponse, the body is written through data's
                // ToString, and only for POST with non-empty data.
                using (StreamWriter sw = new StreamWriter(request.GetRequestStream() ) )  
                {  
                    sw.Write(data);  
                    sw.Flush();  
                    sw.Close();  
                }  
            } 
            //获取输出流  
            //3.1、构建流的编码格式,这里选择UTF-8  
            Encoding respencode = Encoding.GetEncoding("UTF-8");  

            //3.2、获取流返回的对象  
            HttpWebResponse response = (HttpWebResponse)request.GetResponse();  

            //3.3、从对象中获取真正的流数据
            using(Stream responseStream = response.GetResponseStream() )
            {
                //3.4、通过StreamReader对象，传递真正的流数据，并且传递编码格式
                using (StreamReader streamReader = new StreamReader(responseStream, respencode))
                //4、通过ReadToEnd获取以字符串类型返回的流数据
                {
                    // Decoded as UTF-8 whatever charset the server declares.
                    rea = streamReader.ReadToEnd();
                    return true;
                }
            }
        }
        catch (Exception ex)
        {
            // As in the other GetResponse, only the exception message reaches the caller.
            rea = ex.Message;
            return false;
        }
    }

    /// <summary>
    /// Post请求示例
    /// </summary>
    /// <param name="postUrl">POST地址含参数</param>
    /// <param name="paramData">数据流</param>
    /// <param name="dataEncode">字符编码</param>
    /// <returns></returns>
    public static string PostWebRequest(string postUrl, string paramData, Encoding dataEncode)
    {
        // Reads the header and ContentType of the calling thread, so callers set them before the
        // call. They are reset to defaults when the call ends, whether it succeeded or not.
        string ret = string.Empty;
        try
        {
            // TLS 1.0, 1.1 and 1.2 are enabled only when the URL starts with lowercase "https",
            // since StartsWith is case-sensitive. The setting is static on ServicePointManager, so
            // it stays in force for later requests anywhere in the process.
            if (postUrl.StartsWith("https"))
            {
                System.Net.ServicePointManager.SecurityProtocol = SecurityProtocolType.Tls | SecurityProtocolType.Tls11| SecurityProtocolType.Tls12;
            }
            // The body uses the caller's dataEncode, while the reply is always decoded as UTF-8; a
            // null paramData or dataEncode throws, and its message becomes the return value.
            byte[] byteArray = dataEncode.GetBytes(paramData); //转化
            HttpWebRequest webReq = (HttpWebRequest)WebRequest.Create(new Uri(postUrl));
            // The per-thread collection is applied only when it has entries, so an empty one
            // leaves the request's own header collection in place.
            if (header.AllKeys.Length > 0)
            {
                webReq.Headers = header;
            }
            webReq.Method = "POST";
            webReq.ContentType = ContentType;
            // ContentLength counts encoded bytes, not characters: "a=测试" is 4 characters but 8
            // bytes in UTF-8 (1+1+3+3).
            webReq.ContentLength = byteArray.Length;

            using (Stream newStream = webReq.GetRequestStream())
            {
                newStream.Write(byteArray, 0, byteArray.Length);//写入参数
            }
            using (HttpWebResponse response = (HttpWebResponse)webReq.GetResponse())
            {
                using (StreamReader sr = new StreamReader(response.GetResponseStream(), Encoding.UTF8))
                {
                    ret = sr.ReadToEnd();
                }
            }
        }
        catch (Exception ex)
        {
            // The message is returned in the same string slot as a body, so callers cannot tell an
            // error from a reply by type.
            return ex.Message;
        }
        finally
        {
            header = new WebHeaderCollection();
            ContentType = "application/x-www-form-urlencoded;charset=UTF-8";
        }
        return ret;
    }
    /// <summary>
    /// Post请求示例/appliction/x-www-form-urlencoded无header
    /// </summary>
    /// <param name="postUrl">POST地址含参数</param>
    /// <param name="paramData">数据流</param>
    /// <param name="auth">用户和密码</param>
    /// <param name="dataEncode">字符编码</param>
    /// <returns></returns>
    public static string PostWebRequest(string postUrl,  string paramData, Encoding dataEncode, Dictionary<string, string> auth)
    {
        string ret = string.Empty;
        try
        {
            byte[] byteArray = dataEncode.GetBytes(paramData); //转化
            HttpWebRequest webReq = (HttpWebRequest)WebRequest.Create(new Uri(postUrl));
            webReq.Method = "POST";
            // This method always sends form-urlencoded data and never reads the per-thread
            // ContentType or header, so those settings have no effect on it.
            webReq.ContentType = "application/x-www-form-urlencoded";
            webReq.ContentLength = byteArray.Length;
            // Authorization is added only when both "user" and "password" keys exist. The value is
            // "Basic " plus Base64 of "user:password" in UTF-8: user "a" and password "b" give
            // "Basic YTpi". A null auth dictionary throws, and its message is returned.
            if (auth.ContainsKey("user") && auth.ContainsKey("password"))
            {
                string username = auth["user"];
                string password = auth["password"];
                string authorization = Convert.ToBase64String(Encoding.GetEncoding("UTF-8").GetBytes(string.Format("{0}:{1}", username, password).ToCharArray()));
                webReq.Headers.Add("Authorization", "Basic " + authorization);
            }
            // Because the header is set directly instead of through Credentials, the first request
            // already carries it rather than waiting for a 401 challenge.
            using (Stream newStream = webReq.GetRequestStream())
            {
                newStream.Write(byteArray, 0, byteArray.Length);//写入参数
            }
            using (HttpWebResponse response = (HttpWebResponse)webReq.GetResponse())
            {
                using (StreamReader sr = new StreamReader(response.GetResponseStream(), Encoding.UTF8))
                {
                    ret = sr.ReadToEnd();
                }
            }
        }
        catch (Exception ex)
        {
            return ex.Message;
        }
        return ret;
    }
    /// <summary>
    /// Post请求示例/form-data无header
    /// </summary>
    /// <param name="postUrl">POST地址含参数</param>
    /// <param name="formdata">数据流</param>
    /// <param name="auth">用户和密码</param>
    /// <param name="uploadPath">上传文件路径</param>
    /// <param name="sliceSize">分片大小，0为整个文件</param>
    /// <returns></returns>
    public static string PostFormdata(string postUrl,Dictionary<string,string> formdata, Dictionary<string,string> auth, string uploadPath,int sliceSize)
    {
        // The whole multipart body is built in a MemoryStream first, so its total length is known
        // for ContentLength before the request stream is opened, and then it is copied over in one
        // write.
        string ret = string.Empty;
        try
        {
            HttpWebRequest webReq = (HttpWebRequest)WebRequest.Create(new Uri(postUrl));
            webReq.Method = "POST";
            // Same rule as the auth overload of PostWebRequest: both keys must be present, or no
            // Authorization header is added.
            if (auth.ContainsKey("user") && auth.ContainsKey("password"))
            {
                string username = auth["user"];
                string password = auth["password"];
                string authorization = Convert.ToBase64String(Encoding.GetEncoding("UTF-8").GetBytes(string.Format("{0}:{1}", username, password).ToCharArray()));
                webReq.Headers.Add("Authorization", "Basic " + authorization);
            }
            MemoryStream stream = new MemoryStream();
            // The boundary follows the clock tick, so separate calls use different values; the
            // same string goes into ContentType so the server can split the parts.
            string boundary = "---------------" + DateTime.Now.Ticks.ToString("x");  //分界线，可随机数
            byte[] SendBoundaryBytes = System.Text.Encoding.ASCII.GetBytes("\r\n--" + boundary + "\r\n");
            byte[] endBoundaryBytes = System.Text.Encoding.ASCII.GetBytes("\r\n--" + boundary + "--\r\n");
            webReq.ContentType = "multipart/form-data; boundary=" + boundary;
            StringBuilder sendData = new StringBuilder();
            // Each field is written as a boundary line, a Content-Disposition header naming the
            // key, a blank line, and the raw value. For example {"a":"1"} gives
            // "\r\n--B\r\nContent-Disposition: form-data; name=\"a\"\r\n\r\n1". An empty formdata
            // writes no field parts.
            foreach(KeyValuePair<string,string> kvp in formdata)
            {
                sendData.Append("\r\n--" + boundary + "\r\n");
                sendData.Append("Content-Disposition: form-data; name=\"" + kvp.Key + "\"\r\n\r\n");
                sendData.Append(kvp.Value);
            }
            
            // Field text is encoded as UTF-8, while the boundary lines use ASCII; the two give the
            // same bytes for the dashes and hex digits in the boundary.
            byte[] byteArray = System.Text.Encoding.GetEncoding("utf-8").GetBytes(sendData.ToString());
            stream.Write(byteArray, 0, byteArray.Length);
            // With a null uploadPath the body is just the fields followed by the closing boundary;
            // otherwise one file part named fileContent is added.
            if (uploadPath != null)
            {
                stream.Write(SendBoundaryBytes, 0, SendBoundaryBytes.Length);
                // Only the file name, without its directory, goes into filename; a missing file
                // throws when the FileStream opens.
                FileInfo fileInfo = new FileInfo(uploadPath);
                //文件内容
                using (FileStream fs = new FileStream(uploadPath, FileMode.Open, FileAccess.Read))
                {
                    string layoutStr = string.Format("Content-Disposition: form-data; name=\"fileContent\"; filename=\"{0}\"\r\n" +"Content-Type: application/octet-stream\r\n\r\n", fileInfo.Name);
                    byte[] tempHeaderBytes = Encoding.UTF8.GetBytes(layoutStr);
                    stream.Write(tempHeaderBytes, 0, tempHeaderBytes.Length);
                    // A sliceSize of 0 copies the whole file in 1024-byte reads until Read returns
                    // 0.
                    if (sliceSize == 0)
                    {
                        byte[] bArr = new byte[1024];
                        int size = fs.Read(bArr, 0, bArr.Length);
                        while (size != 0)
                        {
                            stream.Write(bArr, 0, size);
                            size = fs.Read(bArr, 0, bArr.Length);
                        }
                    }else
                    {
                        // Otherwise only the first slice is sent: one Read of up to sliceSize
                        // bytes from position 0. A 5000-byte file with sliceSize 2048 sends bytes
                        // 0–2047, and a negative sliceSize fails when the buffer is allocated.
                        byte[] bArr = new byte[sliceSize];
                        fs.Seek(0, SeekOrigin.Begin);
                        int cacheSize = fs.Read(bArr, 0, bArr.Length);
                        stream.Write(bArr, 0, cacheSize);
                    }
                }
            }
            // The closing boundary ends in "--" and is written even when no fields or file part
            // were added.
            stream.Write(endBoundaryBytes, 0, endBoundaryBytes.Length);
            // ContentLength has to be set before GetRequestStream, and the bytes written below
            // have to match it exactly.
            webReq.ContentLength = stream.Length;
            // Writing left Position at the end, so the stream is rewound before the buffered body
            // is copied out.
            stream.Position = 0L;
            byte[] formData = new byte[stream.Length];
            stream.Read(formData, 0, formData.Length);
            stream.Close();
            using (Stream newStream = webReq.GetRequestStream())
            {
                newStream.Write(formData, 0, formData.Length);
                newStream.Close();
            }
            using (HttpWebResponse response = (HttpWebResponse)webReq.GetResponse())
            {
                using (StreamReader sr = new StreamReader(response.GetResponseStream(), Encoding.UTF8))
                {
                    ret = sr.ReadToEnd();
                }
            }
        }
        catch (Exception ex)
        {
            // Unlike the other helpers, this method throws on failure instead of returning text:
            // every error, whatever its type, comes out as a NullReferenceException that carries
            // only the original message.
            throw new NullReferenceException(ex.Message);
        }
        return ret;
    }
    /// <summary>
    /// The content type and headers of the three-argument PostWebRequest, one pair per thread, so
    /// concurrent requests do not share them.
    /// </summary>
    [ThreadStatic] static string contentType;
    [ThreadStatic] static WebHeaderCollection headers;
    /// <summary>
    /// A null backing value reads as the form-urlencoded default, so each thread starts with it; an
    /// initializer on a [ThreadStatic] field would run only once, on one thread.
    /// </summary>
    public static string ContentType { get { return contentType ?? "application/x-www-form-urlencoded;charset=UTF-8"; } set { contentType = value; } }
    /// <summary>
    /// The collection is created the first time it is read on each thread, so callers can call
    /// header.Add directly; assigning null makes the next read create a fresh empty collection.
    /// </summary>
    public static WebHeaderCollection header { get { return headers ?? (headers = new WebHeaderCollection()); } set { headers = value; } }
    /*静态方法获取文件mimeType*/
    public static string getMimeType(string filetype)
    {
        // Matching is exact and case-sensitive on the extension without its dot: "pdf" maps, while
        // "PDF", ".pdf", null and any unlisted extension return the empty string.
        string MimeType = "";
        switch (filetype)
        {
            case "png":
                {
                    MimeType = "image/png";
                    break;
                }
            case "jpg":
                {
                    MimeType = "image/jpeg";
                    break;
                }
            case "jpeg":
                {
                    MimeType = "image/jpeg";
                    break;
                }
            case "doc":
                {
                    MimeType = "application/msword";
                    break;
                }
            case "pdf":
                {
                    MimeType = "application/pdf";
                    break;
                }
            case "xls":
                {
                    MimeType = "application/vnd.ms-excel";
                    break;
                }
            case "xlsx":
                {
                    MimeType = "application/vnd.openxmlformats-officedocument.spreadsheetml.sheet";
                    break;
                }
            case "7z":
                {
                    MimeType = "application/x-7z-compressed";
                    break;
                }
            case "ppt":
                {
                    MimeType = "application/vnd.ms-powerpoint";
                    break;
                }
            case "pptx":
                {
                    MimeType = "application/vnd.openxmlformats-officedocument.presentationml.presentation";
                    break;
                }
            case "rar":
                {
                    MimeType = "application/x-rar-compressed";
                    break;
                }
            case "zip":
                {
                    MimeType = "application/zip";
                    break;
                }
            case "txt":
                {
                    MimeType = "text/plain";
                    break;
                }
            case "xml":
                {
                    MimeType = "text/xml";
                    break;
                }
            case "eml":
                {
                    MimeType = "message/rfc822";
                    break;
                }
        }
        return MimeType;
    }
    /// <summary>
    /// 以Post的形式调用WebService
    /// </summary>
    /// <param name="url">地址</param>
    /// <param name="param">参数</param>
    /// <returns>返回动态类型</returns>
    public static string WebServiceApp(string url, string param)
    {
        // Forwards with no service name and no credentials, as a JSON POST, and returns the raw
        // body as text.
        return WebServiceApp(url, "", param, "", "", "POST", "application/json", "");
    }
    /// <summary>
    /// 以Post的形式调用WebService
    /// </summary>
    /// <param name="url">地址</param>
    /// <param name="param">参数</param>
    /// <param name="Key">参数名</param>
    /// <returns>返回动态类型</returns>
    public static string WebServiceApp(string url, string Key,string param)
    {
        // Sends one form field as Key=param with no URL-encoding, so param has to be form-encoded
        // already; the non-empty Xml flag makes the reply be read as XML.
        return WebServiceApp(url, "", Key+"="+param, "", "", "POST", "application/x-www-form-urlencoded", "xml");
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
        // Despite its name, method is forwarded as the service name appended to the URL; the HTTP
        // verb is always POST.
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
        // A non-empty name is joined with a slash, so name "Add" appends "/Add" to url.
        if (!String.IsNullOrEmpty(name))
        {
            url += "/" + name;
        }
        // The body is UTF-8 whatever ContentType says; a null param throws, and since this method
        // catches nothing, network errors and non-success statuses reach the caller as exceptions.
        byte[] bs = System.Text.Encoding.UTF8.GetBytes(param);
        HttpWebRequest Web_Req = (HttpWebRequest)HttpWebRequest.Create(url);
        Web_Req.Method = Method;
        // Credentials are used only when both username and password are non-empty; a
        // NetworkCredential set this way is sent in answer to an authentication challenge, not up
        // front.
        if (!string.IsNullOrEmpty(username) && !string.IsNullOrEmpty(password))
        {

            Web_Req.Credentials = new NetworkCredential(username, password);
        }
        Web_Req.ContentType = ContentType;
        Web_Req.ContentLength = bs.Length;
        // At most one automatic redirect is followed; a second one makes GetResponse throw a
        // WebException.
        Web_Req.MaximumAutomaticRedirections = 1;
        Web_Req.AllowAutoRedirect = true;
        Stream newStream = Web_Req.GetRequestStream();
        newStream.Write(bs, 0, bs.Length);
        newStream.Close();
        HttpWebResponse response = (HttpWebResponse)Web_Req.GetResponse();
        string succ = "";
        // An empty Xml flag returns the body text unchanged. Any non-empty value, such as "xml",
        // parses the reply and returns the inner XML of its root element, so <string>ok</string>
        // yields "ok".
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
                // With no resolver the reader does not fetch external entities or DTDs that the
                // reply refers to.
                Reader.XmlResolver = null;
                // Skips the declaration, comments and whitespace to land on the root element, so
                // ReadInnerXml returns that element's content.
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

    /// <summary>
    /// 以基本验证方式访问WebService
    /// </summary>
    /// <param name="url">地址</param>
    /// <param name="param">参数</param>
    /// <returns>返回动态类型</returns>
    public static string WebServiceAppBasic(string url, string param)
    {
        // Forwards with empty credentials, which this variant still sends as a Basic header.
        return WebServiceAppBasic(url, "", param, "", "", "POST", "application/json", "");
    }
    /// <summary>
    /// 以Post的形式调用WebService
    /// </summary>
    /// <param name="url">地址</param>
    /// <param name="param">参数</param>
    /// <param name="Key">参数名</param>
    /// <returns>返回动态类型</returns>
    public static string WebServiceAppBasic(string url, string Key, string param)
    {
        // As in the Key overload of WebServiceApp, param has to be form-encoded already, and the
        // reply is read as XML.
        return WebServiceAppBasic(url, "", Key + "=" + param, "", "", "POST", "application/x-www-form-urlencoded", "xml");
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
    public static string WebServiceAppBasic(string url, string method, string param, string username, string password)
    {
        // method is forwarded as the service name appended to the URL, not as the HTTP verb.
        return WebServiceAppBasic(url, method, param, username, password, "POST", "application/json", "");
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
    public static string WebServiceAppBasic(string url, string name, string param, string username, string password, string Method, string ContentType, string Xml)
    {
        if (!String.IsNullOrEmpty(name))
        {
            url += "/" + name;
        }
        byte[] bs = System.Text.Encoding.UTF8.GetBytes(param);
        HttpWebRequest Web_Req = (HttpWebRequest)HttpWebRequest.Create(url);
        Web_Req.Method = Method;
        // The credential is registered for the final URL under the Basic scheme and is also sent
        // at once as an Authorization header, so the first request already carries it. Unlike
        // WebServiceApp, this is done even when both values are empty: "" and "" give ":", which
        // is "Basic Og==".
        CredentialCache mCredentialCache = new CredentialCache();
        mCredentialCache.Add(new Uri(url), "Basic", new NetworkCredential(username, password));
        Web_Req.Credentials = mCredentialCache;
        string codes = username + ":" + password;

        Web_Req.Headers.Add("Authorization", "Basic " + Convert.ToBase64String(Encoding.UTF8.GetBytes(codes)));
        Web_Req.ContentType = ContentType;
        Web_Req.ContentLength = bs.Length;
        Web_Req.MaximumAutomaticRedirections = 1;
        Web_Req.AllowAutoRedirect = true;
        Stream newStream = Web_Req.GetRequestStream();
        newStream.Write(bs, 0, bs.Length);
        newStream.Close();
        HttpWebResponse response = (HttpWebResponse)Web_Req.GetResponse();
        string succ = "";
        // The reply is read exactly as in WebServiceApp: raw text for an empty Xml flag, or the
        // root element's inner XML otherwise.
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

namespace Excel.AppCode
{
    /// <summary>
    /// Calling CreateFirst twice on one instance would append a second declaration and a second
    /// root, which XmlDocument rejects, so one instance builds one request.
    /// </summary>
    public class XmlRequestBuilder
    {
        //生成Xml对象
        XmlDocument xmlDoc = new XmlDocument();
        XmlElement xmlRow;
        XmlElement xmlInterface;
        XmlElement Section;
        /// <summary>
        /// Only stored and returned by its getter and setter; no other method here reads it.
        /// </summary>
        String XmlResult = "";
        public XmlDocument GetxmlDoc()
        {
            return this.xmlDoc;
        }
        public String GetXmlResult()
        {
            return XmlResult;
        }
        public void SetXmlResult(String xml)
        {
            XmlResult = xml;
        }
        private Module.XmlType xmltype;
        public void SetXmlType(Module.XmlType type)
        {
            this.xmltype = type;
        }
        private String FUNNAM;
        public void SetFUNNAM(string funnam)
        {
            this.FUNNAM = funnam;
        }
        private String Info;
        public void SetInfo(String info)
        {
            this.Info = info;
        }
        public void CreateFirst()
        {
            // GB2312 stays in place when xmltype matches neither listed case.
            String encoding = "GB2312";
            switch (xmltype)
            {
                case Module.XmlType.XML:
                    encoding = "GBK";
                    break;
                case Module.XmlType.IniPlus:
                    encoding = "GB2312";
                    break;
            }
            XmlDeclaration declaration = xmlDoc.CreateXmlDeclaration("1.0", encoding, "");
            xmlDoc.AppendChild(declaration);
            // The node Module.AddRequest returns becomes the document root, and xmlRow keeps a
            // reference to it for InsertelXmlProperty.
            xmlRow = Module.AddRequest(xmlDoc, xmltype, FUNNAM);
            xmlDoc.AppendChild(xmlRow);
            // Section is kept for InsertelXmlProperty, which appends elXmlProperty to it and then
            // appends it to xmlRow.
            Section = Module.AddInterface(xmlDoc, xmlRow, xmltype, Info);
        }
        public void InsertelXmlProperty()
        {
            // Calling this before CreateFirst throws NullReferenceException, because Section and
            // xmlRow are still null.
            xmlInterface = xmlDoc.CreateElement("elXmlProperty");
            Section.AppendChild(xmlInterface);
            //添加到<element>结点中   
            xmlRow.AppendChild(Section);
        }
        public void CreateNode(string key, string value)
        {

            // xmlInterface stays null until InsertelXmlProperty runs, so CreateNode has to follow
            // that call.
            Module.AddCol(xmlDoc, xmlInterface, xmltype, key, value);
        }

        /// <summary>
        /// 处理完毕后，需要生成报文时
        /// </summary>
        public Boolean CreateSendXML(string xml, ref string message)
        {
            try
            {
                // Newlines and carriage returns are stripped first, so the checksum below and the
                // DATA content are both computed from the same single-line text.
                xml = xml.Replace("\n", "").Replace("\r", "");
                xml = xml.Replace("\r\n", " ");
                bool ifpcbs = false;
                // Only payloads that contain elXmlIniPlus after the first character get the PAGTYP
                // and FUNNAM elements; all others get only DATA and CHECKCODE.
                if (xml.IndexOf("elXmlIniPlus") > 0)
                {
                    ifpcbs = true;
                }
                // appkey is used only as the first argument of the checksum call and is never
                // written into the envelope.
                string appkey = "YOUR_APP_KEY";
                XmlDocument xmldoc = new XmlDocument();
                XmlDeclaration xmldecl;
                // The envelope declares GBK whatever encoding the payload's own declaration names.
                xmldecl = xmldoc.CreateXmlDeclaration("1.0", "GBK", "");
                xmldoc.AppendChild(xmldecl);

                XmlElement xmlelem = xmldoc.CreateElement("PGK");
                xmldoc.AppendChild(xmlelem);
                if (ifpcbs)
                {
                    XmlElement cmbxmlkey = xmldoc.CreateElement("PAGTYP");
                    xmlelem.AppendChild(cmbxmlkey);
                    //短格式用的内容"PAGTYP"
                    cmbxmlkey.InnerText = "1";
                    //增加函数名节点
                    XmlElement cmbfunctionname = xmldoc.CreateElement("FUNNAM");
                    // The function name comes from SetFUNNAM, not from the payload.
                    cmbfunctionname.InnerText = this.FUNNAM;
                    xmlelem.AppendChild(cmbfunctionname);
                }

                XmlElement cmbDATA = xmldoc.CreateElement("DATA");
                xmlelem.AppendChild(cmbDATA);
                // A fixed marker goes into the CDATA section now and is swapped for the payload in
                // the serialized string afterward, so the payload appears character for character
                // inside DATA.
                string replaces = "占位符___占位符";
                XmlCDataSection xmlCData = xmldoc.CreateCDataSection(replaces);
                cmbDATA.AppendChild(xmlCData);

                //交易xml串生成   
                string stringCRC32 = Module.GetCheckSumWithCRC32(appkey, xml);
                // CHECKCODE comes after DATA in the output order.
                XmlElement cmbCHECKCODE = xmldoc.CreateElement("CHECKCODE");
                cmbCHECKCODE.InnerText = stringCRC32;
                xmlelem.AppendChild(cmbCHECKCODE);               

                // Each "]]>" in the payload is split across two CDATA sections so the section does not end early.
                message = xmldoc.OuterXml.Replace(replaces, xml.Replace("]]>", "]]]]><![CDATA[>"));

            }
            catch (Exception ex)
            {
                // On failure message holds the exception text instead of the envelope; a null xml
                // throws at the first Replace.
                message = ex.Message;
                return false;
            }
            return true;
        }
    }
}
