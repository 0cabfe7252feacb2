/*
 * Implements several web-service endpoints and the helpers they share. acceptSRM validates
 * supplier quotation replies, stores every accepted row, and writes the cheapest accepted row per
 * material back onto the quotation item. It then marks the quotation head finished once no sent
 * items remain. SendMessage fills a text template per employee and posts each text as an SMS.
 * GetErqrytrs posts a date-range XML request, and GetResult turns the XML reply into JSON. Every
 * endpoint writes its JSON straight to the response and opens and closes its own
 * autoLinkDataBase.Database.
 */
using Excel.AppCode;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;
using System;
using System.Collections.Generic;
using System.Data;
using System.Data.SqlClient;
using System.IO;
using System.Text;
using System.Text.RegularExpressions;
using System.Web;
using System.Web.Services;
using System.Xml;
using System.Security.Cryptography;
using Microsoft.Dynamics.BusinessConnectorNet;

/// <summary>
/// Service 的摘要说明
/// </summary>
public partial class Service : System.Web.Services.WebService
{
    /// <summary>
    /// Expects a JSON object with IT_HEAD (carrying HID) and an IT_DATA array. A reply is written
    /// with code 200 or 400, EData (rows missing required keys) and SData (rows accepted by the
    /// CHSURE filter). count holds how many IT_DATA rows were validated, not how many were stored.
    /// </summary>
    [WebMethod(Description = "仅为存表,详细字段查看对应数据库表或文档")]
    public void acceptSRM(string data)
    {
        string ret = "";

        // This check and the parse below sit outside the try. A failure here surfaces as an
        // exception, not as the JSON reply written at the end.
        if (!data.StartsWith("{")|| !data.EndsWith("}")) {
            throw new Exception("请检查json格式");
        }
        JObject ParmObj = (JObject)JsonConvert.DeserializeObject(data);
        Dictionary<string, List<object>> return_temp = new Dictionary<string, List<object>> { };
        List<object> errItem = new List<object> { };
        List<object> SucItem = new List<object> { };
        JObjectToDic(ParmObj);

        autoLinkDataBase.Database db = new autoLinkDataBase.Database();
        db.Type = "18";
        string hid = "";
        string rid = "";
        int i = 0;
        try
        {
            // The authorization check runs before any database read. A rejected caller lands in
            // the catch and gets a 400 reply.
            checkAuthorization();//验证授权
            JToken head = null;
            JToken item = null;
            JArray Sitem = new JArray { };


            // If IT_HEAD or its HID is absent, hid stays "" and the head lookup below runs with
            // that empty value.
            if (ParmObj.TryGetValue("IT_HEAD", out head))
            {
                Dictionary<string, string> headDic = JObjectToDic(head.ToObject<JObject>());
                headDic.TryGetValue("HID",out hid);
            }
            //判断报价是否完成
            DataTable headdt = new DataTable();
            // string.Format has no placeholder here, so hid reaches the query only through the
            // @HID parameter.
            string sql = string.Format("select * from ZSDT_SALEPRI_HEAD where  ID = @HID " ,hid);
            SqlParameter[] headparams =
            {
                  db.MakeInParam("@HID", SqlDbType.Int, 4, hid)};
            headdt = db.RunSql(sql, headparams);
            // The head row must exist, because Rows[0] throws on an empty result and that
            // exception becomes a 400 reply. A head already in status "3" rejects every further
            // reply.
            if (headdt.Rows[0]["BJStatus"].ToString() == "3"/*完成*/)
            {
                throw new Exception("当前报价已完成");
            }
            if (ParmObj.TryGetValue("IT_DATA", out item))
            {
                List<string> errMessage = new List<string> { };
                // First pass: every row is checked for the five required non-blank keys. Messages
                // are gathered for all rows before throwing, so one reply lists every problem, and
                // i ends as the row total.
                foreach (var jToken in item)
                {
                    JObject temp = null;
                    temp = jToken.ToObject<JObject>();
                    Dictionary<string, string> dt = JObjectToDic(temp);
                    bool boolErr = false;
                    if (!dt.ContainsKey("HID") || dt["HID"].Trim().Length == 0)
                    {
                        errMessage.Add("第" + i + "行必须关键字:HID,且不为空");
                        boolErr = true;
                    }
                    if (!dt.ContainsKey("RID") || dt["RID"].Trim().Length == 0)
                    {
                        errMessage.Add("第" + i + "行必须关键字:RID,且不为空");
                        boolErr = true;
                    }
                    if (!dt.ContainsKey("WLH") || dt["WLH"].Trim().Length == 0)
                    {
                        errMessage.Add("第" + i + "行必须关键字:WLH,且不为空");
                        boolErr = true;
                    }
                    if (!dt.ContainsKey("ZLIFNR") || dt["ZLIFNR"].Trim().Length == 0)
                    {
                        errMessage.Add("第" + i + "行必须关键字:ZLIFNR,且不为空");
                        boolErr = true;
                    }
                    if (!dt.ContainsKey("CHSURE") || dt["CHSURE"].Trim().Length == 0)
                    {
                        errMessage.Add("第" + i + "行必须关键字:CHSURE,且不为空");
                        boolErr = true;
                    }

                    // Any failing row also adds a message, so the throw below always follows. As a
                    // result, EData is non-empty only in a 400 reply.
                    if (boolErr)
                    {
                        Dictionary<string, string> temp1 = JObjectToDic(temp);
                        errItem.Add(temp1);
                    }
                    i++;
                }
                if (errMessage.Count > 0)
                {
                    throw new Exception(JsonConvert.SerializeObject(errMessage));
                }
                // Second pass: only rows whose CHSURE is exactly "4" go on. Sitem feeds the SQL,
                // and SucItem feeds the SData part of the reply.
                foreach (var jToken in item)
                {
                    if (((JObject)jToken)["CHSURE"].ToString()== "4")
                    {
                        Sitem.Add(jToken);
                        SucItem.Add(jToken);

                    }
                }
                if (Sitem.Count == 0)
                {
                    throw new Exception("报价中没有符合要求的内容,即没有接受的报价请检查");
                }
                // map keeps, per WLH, the accepted row with the lowest NETPR_LC, and only a
                // strictly smaller price replaces it. Example: rows for one WLH priced 12.5, 10,
                // 10 leave the first 10 row. A non-numeric NETPR_LC makes Convert.ToDecimal throw
                // before any SQL has run.
                var map = new Dictionary<string, JToken>();

                StringBuilder builder = new StringBuilder();
                foreach (var jToken in Sitem)
                {
                    if (map.ContainsKey(((JObject)jToken)["WLH"].ToString()))
                    {
                        if (Convert.ToDecimal((((JObject)jToken)["NETPR_LC"]).ToString()) < Convert.ToDecimal((((JObject)map[((JObject)jToken)["WLH"].ToString()])["NETPR_LC"]).ToString()))
                        {
                            map[((JObject)jToken)["WLH"].ToString()] = jToken;
                        }

                    }
                    else
                    {
                        map.Add(((JObject)jToken)["WLH"].ToString(), jToken);
                    }


                    // Every accepted row, not only the cheapest, gets an insert into
                    // ZSDT_SALEPRI_SRM. CHSURE and blank-valued keys are left out, so the column
                    // list can differ from row to row.
                    JObject jobj = null;
                    jobj = jToken.ToObject<JObject>();
                    Dictionary<string, object> returnContent = new Dictionary<string, object> { };

                    foreach (var pair in jobj)
                    {
                        if (pair.Key != "CHSURE" && ((JObject)jToken)[pair.Key].ToString().Trim() != "")
                        {
                            returnContent.Add(pair.Key, ((JObject)jToken)[pair.Key]);
                        }

                    }

                    // A Dictionary's Keys and Values enumerate in the same order, so keys[n] still
                    // pairs with values[n] after copying.
                    string[] keys = new string[returnContent.Count];
                    object[] values = new object[returnContent.Count];
                    returnContent.Keys.CopyTo(keys, 0);
                    returnContent.Values.CopyTo(values, 0);

                    var r = getinsertStr(keys, values);
                    string sqlInsert = string.Format("insert into ZSDT_SALEPRI_SRM({0}) values({1}) ", r["fieldstr"], r["valuesstr"]);

                    builder.Append(sqlInsert);

                };
                string faileMsg = "";
                // For each material, the cheapest row updates the matching ITEM row, but only
                // while its errmsg is still 'send', and it sets errmsg to 'ok'. The ITEM columns
                // GYS, SAPZDJ, ZXBZL, GHQ and fileurl take ZLIFNR, NETPR_LC, BSTRF, PLIFZ and
                // ZGGS_PATH. After the loop, hid and rid hold the values of the last map entry.
                foreach (var entry in map)
                {

                    JToken v = entry.Value;
                     hid = ((JObject)v)["HID"].ToString();
                     rid = ((JObject)v)["RID"].ToString();

                    string updateItem = @" update ZSDT_SALEPRI_ITEM set CGTime = GETDATE(),errmsg = 'ok',GYS='{0}',QJPP='{1}',SAPZDJ='{2}',QJWLMS='{3}',GGXH='{4}',DW='{5}',ZXBZL='{6}',GHQ='{7}'
                    ,fileurl='{8}' where WLH = '{9}' and HID = '{10}'  and RID = '{11}' and errmsg = 'send'  ";
                    // A missing optional key yields a null token, which SqlLiteral turns into an
                    // empty string, so the column is set to ''.
                    string sql2 = string.Format(updateItem, SqlLiteral(((JObject)v)["ZLIFNR"]), SqlLiteral(((JObject)v)["QJPP"]), SqlLiteral(((JObject)v)["NETPR_LC"]), SqlLiteral(((JObject)v)["QJWLMS"]), SqlLiteral(((JObject)v)["GGXH"]), SqlLiteral(((JObject)v)["DW"]),
                        SqlLiteral(((JObject)v)["BSTRF"]), SqlLiteral(((JObject)v)["PLIFZ"]), SqlLiteral(((JObject)v)["ZGGS_PATH"]), SqlLiteral(((JObject)v)["WLH"]), SqlLiteral(((JObject)v)["HID"]), SqlLiteral(((JObject)v)["RID"])

                        );
                    builder.Append(sql2);
                }

                // All inserts and updates go to the database as one batch. Failure is detected
                // only by the text "操作失败" appearing in faileMsg.
                db.RunSql(builder.ToString(), ref faileMsg);
                if (Regex.IsMatch(faileMsg, @"操作失败"))
                {
                    errMessage.Add("数据库错误:" + faileMsg);
                }
                if (errMessage.Count > 0)
                {
                    throw new Exception(JsonConvert.SerializeObject(errMessage));
                }

                //判断报价是否完成
                if (errItem.Count == 0)
                {
                    DataSet dt = new DataSet();
                    DataTable resultdt = new DataTable();
                    DataTable recordDt = new DataTable();
                    // The two SELECTs run in one batch and fill dt.Tables[0] and dt.Tables[1] in
                    // that order.
                    string sqlcount = string.Format(@"select * from ZSDT_SALEPRI_ITEM where errmsg = 'send' and HID = @HID and RID = @RID 
                                                select * from ZSDT_SALEPRI_RECORD where  HID = @HID ",hid,rid);
                    SqlParameter[] parmscount =
                              {db.MakeInParam("@HID", SqlDbType.Int, 4, hid),
                               db.MakeInParam("@RID", SqlDbType.Int, 4, rid)
                               };

                    db.RunSql(sqlcount, parmscount, ref dt, false);
                    resultdt = dt.Tables[0];
                    recordDt = dt.Tables[1];
                    if (resultdt.Rows.Count == 0)
                    {
                        // The count is compared as a string, so a rid written as "03" never equals
                        // a count of 3.
                        if (recordDt.Rows.Count.ToString() == rid)
                        {
                            sqlcount = string.Format(@"update ZSDT_SALEPRI_HEAD set CGWCTime = GETDATE(),BJStatus = '3' where ID = @HID ", hid);
                            SqlParameter[] updateparms =
                            {db.MakeInParam("@HID", SqlDbType.Int, 4, hid)
                               };
                            db.RunSql(sqlcount, updateparms);
                        }
                    }



                }
            }
            else
            {
                throw new Exception("缺少关键数据结构:IT_DATA");
            }
            return_temp.Add("EData", errItem);
            return_temp.Add("SData", SucItem);
            result<object> return_obj = new result<dynamic>();
            return_obj.data = return_temp;
            return_obj.count = i;
            return_obj.msg = "全部处理成功";
            return_obj.code = 200;
            ret = JsonConvert.SerializeObject(return_obj);
        }

        catch (Exception ex)
        {
            // SucItem may already hold rows when a later step throws. SData in a 400 reply
            // therefore lists rows that passed the filter, not rows known to be stored.
            result<object> return_obj = new result<dynamic>();
            return_obj.code = 400;
            return_obj.count = i;
            return_temp.Add("EData", errItem);
            return_temp.Add("SData", SucItem);
            return_obj.data = return_temp;
            return_obj.msg = ex.Message.ToString() + ",请检查输入内容或通知相关人员";
            ret = JsonConvert.SerializeObject(return_obj);
        }
        finally
        {
            // The connection is closed on both paths. The reply is written after this block, so
            // every exception raised inside the try still produces a JSON response.
            db.Close();
            db.Dispose();
        }
        // The method is void and writes UTF-8 JSON directly, so callers read the HTTP body rather
        // than a SOAP return value.
        Context.Response.ContentEncoding = System.Text.Encoding.GetEncoding("UTF-8");
        Context.Response.ContentType = "application/json; charset=utf-8";
        Context.Response.Write(ret);
    }

    /// <summary>
    /// Doubles single quotes so the value can sit inside a '...' SQL literal, and a null becomes
    /// "". Example: A'1 becomes A''1, written as 'A''1'.
    /// </summary>
    private static string SqlLiteral(object value)
    {
        return Convert.ToString(value).Replace("'", "''");
    }

    /// <summary>
    /// Builds the column and value lists for an INSERT. Names are bracketed with "]" doubled, and
    /// every value becomes a quoted text literal, so SQL Server does the type conversion. Example:
    /// fields [HID, WLH] with values [5, A'1] give "[HID],[WLH]" and "'5','A''1'". Both arrays must
    /// be non-empty and of equal order, because an empty list makes Substring(0, -1) throw.
    /// </summary>
    public Dictionary<string, string> getinsertStr(string[] field, object[] values)
    {
        Dictionary<string, string> d = new Dictionary<string, string> { };
        string fieldstr = "";
        string valuesstr = "";

        foreach (var s in field)
        {
            fieldstr += ("[" + (s ?? "").Replace("]", "]]") + "],");
        }
        foreach (var s in values)
        {
            valuesstr = valuesstr + "'" + SqlLiteral(s) + "',";
        }
        d.Add("fieldstr", fieldstr.Substring(0,fieldstr.Length-1));
        d.Add("valuesstr", valuesstr.Substring(0, valuesstr.Length - 1));
        return d;
    }

    /// <summary>
    /// Turns each DataRow into a column-name dictionary. DateTime becomes "yyyy-MM-dd HH:mm:ss" and
    /// Int32/Int64 stay numeric. Every other type, including decimals, becomes its ToString text,
    /// and DBNull becomes "".
    /// </summary>
    public static List<Dictionary<string, object>> Serialize(DataTable dt)
    {
        

        List<Dictionary<string, object>> list = new List<Dictionary<string, object>>();
        foreach (DataRow dr in dt.Rows)
        {
            Dictionary<string, object> dic = new Dictionary<string, object>();
            foreach (DataColumn dc in dt.Columns)
            {
                switch (dr[dc].GetType().ToString())
                {
                    case "System.DateTime":
                        dic.Add(dc.ColumnName, Convert.ToDateTime(dr[dc]).ToString("yyyy-MM-dd HH:mm:ss"));
                        break;
                    case "System.Int64":
                        dic.Add(dc.ColumnName, dr[dc]);
                        break;
                    case "System.Int32":
                        dic.Add(dc.ColumnName, dr[dc]);
                        break;
                    default:
                        dic.Add(dc.ColumnName, dr[dc].ToString());
                        break;
                }

            }
            list.Add(dic);
        }
        return list;
    }


    /// <summary>
    /// When HTTP_VIA is present, returns the first comma-separated entry of X-Forwarded-For and
    /// expects that header to be present too, since Split is called on it directly. Otherwise
    /// returns REMOTE_ADDR.
    /// </summary>
    private static string getIp()
    {
        if (HttpContext.Current.Request.ServerVariables["HTTP_VIA"] != null)
        {
            //To determine the original client’s IP address behind the proxy server 
            return HttpContext.Current.Request.ServerVariables["HTTP_X_FORWARDED_FOR"].Split(new char[] { ',' })[0];//返回真实IP  
        }
        return HttpContext.Current.Request.ServerVariables["REMOTE_ADDR"];
    }


    /// <summary>
    /// JObject转换为字典
    /// </summary>
    /// <param name="JObj">JObject对象</param>
    /// <returns></returns>
    private static Dictionary<string, string> JObjectToDic(JObject JObj)
    {
        Dictionary<string, string> Dic = new Dictionary<string, string>();
        if (JObj.Count != 0)
        {
            foreach (KeyValuePair<string, JToken> jToken in JObj)
            {
                Dic.Add(jToken.Key.ToString(), jToken.Value.ToString());
            }
        }

        return Dic;
    }

    #region 发送短信
    /// <summary>
    /// 发送短信
    /// </summary>
    /// <param name="phone"></param>
    /// <param name="msg"></param>
    /// <returns></returns>
    public static string SendMessage(string phone, string msg)
    {
        string zhuangshangUrl = "http://sdk.entinfo.cn:8060/webservice.asmx/mt";
        string zhuangshangmd5PWD = GetMD5("YOUR_SMS_SN_AND_PASSWORD");
        string str1 = "sn=" + "YOUR_SMS_SN" + "&pwd=" + zhuangshangmd5PWD + "&mobile=" + phone + "&content=" + HttpUtility.UrlEncode(msg, Encoding.GetEncoding("gb2312")) + "&ext=&stime=&rrid=";
        string result = webhttprespone.PostWebRequest(zhuangshangUrl, str1, Encoding.GetEncoding("gb2312"), new Dictionary<string, string>());
        if (Regex.IsMatch(result, @"\d{18}"))
        {
            return "发送提交成功";
        }
        else
        {
            return "发送提交失败";
        }
    }

    /// <summary>
    /// 发送短信
    /// </summary>
    /// <returns></returns>
    [WebMethod(Description = "发送短信")]
    public string SendMessage()
    {
        string jsonStr = "";
        bool IsSuccess = true;
        string resule = "";
        Dictionary<string, object> resultDic = new Dictionary<string, object> { };
        try
        {
            //接收post过来的json
            #region 接收json并保存
            Stream stream = HttpContext.Current.Request.InputStream;
            // The whole body is read in one Read call sized by stream.Length.
            byte[] buffers = new byte[stream.Length];
            stream.Read(buffers, 0, (Int32)stream.Length);
            jsonStr = Encoding.UTF8.GetString(buffers);
            Dictionary<string, object> jsonparms = JsonConvert.DeserializeObject(jsonStr, typeof(Dictionary<string, object>)) as Dictionary<string, object>;

            // Parms echoes the raw request body back to the caller.
            resultDic.Add("Parms", jsonStr);

            #endregion

            string msg = "";
            if (jsonparms.ContainsKey("msg"))
            {
                msg = jsonparms["msg"].ToString();
            }


            JArray jsonA = (Newtonsoft.Json.Linq.JArray)jsonparms["emp_info"];

            string enp_name = "";
            string phone = "";
            string ch = "";
            string jx = "";
            foreach (JObject emp in jsonA)
            {
                enp_name = emp["enp_name"].ToString();
                phone = emp["phone"].ToString();
                ch = emp["CH"].ToString();
                jx = emp["JX"].ToString();
                string[] param = { enp_name, ch, jx };
                string body = string.Format(msg, param);
                // A fixed signature prefix is prepended to every message before sending.
                body = "【示例公司】  " + body;
                // resule concatenates every message body with no separator, so the reply shows all
                // texts joined together.
                resule = resule + body;
                //发送信息
                if (SendMessage(phone, body) != "发送提交成功")
                {
                    // One failed send marks the whole call unsuccessful, but the loop still sends
                    // to the remaining employees.
                    IsSuccess = false;
                }
            }


        }

        catch (Exception ex)
        {
            IsSuccess = false;
            resule = ex.Message;
        }
        resultDic.Add("IsSuccess", IsSuccess);
        resultDic.Add("resule", resule);

        string returnStr = JsonConvert.SerializeObject(resultDic);
        Context.Response.ContentEncoding = Encoding.GetEncoding("UTF-8");
        Context.Response.ContentType = "application/json; charset=utf-8";
        Context.Response.Write(returnStr);
        Context.Response.End();
        return returnStr;
    }
    #endregion
    #region 获取MD5
    /// <summary>
    /// 获取MD5
    /// </summary>
    /// <param name="source"></param>
    /// <returns></returns>
    private static string GetMD5(string source)
    {
        try
        {
            byte[] textBytes = Encoding.UTF8.GetBytes(source);
            MD5CryptoServiceProvider cryptHandler = new MD5CryptoServiceProvider();
            byte[] result = cryptHandler.ComputeHash(textBytes);

            return BitConverter.ToString(result).Replace("-", "");
        }
        catch (Exception)
        {
            return "0";
        }
    }
    #endregion

    /// <summary>
    /// 判断授权
    /// </summary>
    public void checkAuthorization()
    {
        string Authorization = HttpContext.Current.Request.Headers["Authorization"];
        if (Authorization == null)
        {
            throw new Exception("请在请求头携带用户验证信息");
        }
        //截取前6位获取真实长度
        var base64 = Authorization.Substring("Basic ".Length);//数据库授权表大小为2000，防止攻击
        string s = Encoding.UTF8.GetString(Convert.FromBase64String(base64));
        string username = s.Split(':')[0];

        autoLinkDataBase.Database db = new autoLinkDataBase.Database(); ;
        db.Type = "1";
        string sql = string.Format("SELECT * FROM [Authorization]  where  [Authorization] = @base64");
        SqlParameter[] sqlparms =
        {
            db.MakeInParam("@base64", SqlDbType.NVarChar,2000, base64)
        };
        DataTable dt = new DataTable();
        dt = db.RunSql(sql, sqlparms);
        db.Close();
        if (dt.Rows.Count == 0)
        {
            throw new Exception("未验证的用户");
        }

    }
    #region   它BU共通方法
    /// <summary>
    /// common:获取bapi生成单号
    /// </summary>
    /// <param name="cSeed">单据类型:如 ：IA/OM</param>
    /// <param name="iRdFlagSeed">工厂代码/公司代码</param>
    /// <param name="cContent">created时间/posting时间</param>
    /// <param name="cContentRule">如：yyMM</param>
    /// <returns></returns>
    public string VoucherHistory_GetNextID(string cSeed, string iRdFlagSeed, string cContent, string cContentRule)
    {
        autoLinkDataBase.Database db = new autoLinkDataBase.Database(); ;
        db.Type = "1";
        SqlParameter[] spTemp =
        {
            db.MakeInParam("@cSeed", SqlDbType.VarChar,50, cSeed),
            db.MakeOutParam("@OutInputId", SqlDbType.VarChar,100),
            db.MakeInParam("@iRdFlagSeed", SqlDbType.VarChar,2, iRdFlagSeed),
            db.MakeInParam("@cContent", SqlDbType.VarChar,20, cContent),
            db.MakeInParam("@cContentRule", SqlDbType.VarChar,20, cContentRule),
        };
        string VoucherHistory_GetNextID = "";
        try
        {
            db.RunProc("VoucherHistory_GetNextID", spTemp, false);
            VoucherHistory_GetNextID = spTemp[1].Value.ToString();
        }
        catch
        {
            VoucherHistory_GetNextID = "";
        }
        finally
        {
            db.Close();
            db.Dispose();
        }
        return VoucherHistory_GetNextID;
    }
    #endregion


    [WebMethod(Description = "获取历史记录")]
    public void GetErqrytrs()
    {
        Stream stream = HttpContext.Current.Request.InputStream;
        byte[] buffers = new byte[stream.Length];
        stream.Read(buffers, 0, (Int32)stream.Length);
        string jsonstr = Encoding.UTF8.GetString(buffers);
        Dictionary<string, object> parmsDic = new Dictionary<string, object>();
        object obj = Newtonsoft.Json.JsonConvert.DeserializeObject(jsonstr, parmsDic.GetType());
        Dictionary<string, object> parms = (Dictionary<string, object>)obj;

        string startTime = parms["startTime"].ToString();
        string endTime = parms["endTime"].ToString();

        XmlRequestBuilder cbs = new XmlRequestBuilder();
        cbs.SetXmlType(Module.XmlType.IniPlus);
        cbs.SetFUNNAM("ERQRYTRS");
        cbs.SetInfo("ERQRYTRSA");

        cbs.CreateFirst();

        string code = "获取失败";
        if (startTime == "" || endTime == "")
        {
            code = "获取失败,请输入日期";
        }
        else
        {
            // Inserts dashes: yyyyMMdd becomes yyyy-MM-dd for BGNDAT and ENDDAT.
            startTime = startTime.Substring(0, 4) + "-" + startTime.Substring(4, 2) + "-" + startTime.Substring(6, 2);
            endTime = endTime.Substring(0, 4) + "-" + endTime.Substring(4, 2) + "-" + endTime.Substring(6, 2);

            cbs.InsertelXmlProperty();
            cbs.CreateNode("BGNDAT", startTime.ToString());
            cbs.CreateNode("ENDDAT", endTime.ToString());

            XmlDocument xmlDoc = cbs.GetxmlDoc();
            string sendXmlStr = "";
            string endXmlStr = "";
            if (cbs.CreateSendXML(xmlDoc.OuterXml, ref sendXmlStr))
            {
                endXmlStr = Module.SendPost(@"http://10.10.10.55:8080", sendXmlStr);
            }
            // With a non-empty reply, GetResult writes its own JSON and calls Response.End. The
            // fallback below therefore covers the empty-date and empty-reply cases.
            if (endXmlStr.Length > 0)
            {
                GetResult(endXmlStr);
            }
        }
        Dictionary<string, object> sampleDic_header = new Dictionary<string, object>();
        Dictionary<string, object> sampleDic = new Dictionary<string, object>();
        // The fallback reply always carries CODE "E" with the message chosen above.
        string type1 = "E";
        sampleDic_header.Add("RETKEYID", "");
        sampleDic_header.Add("CODE", type1);//S E
        sampleDic_header.Add("MSG", code);
        sampleDic_header.Add("KEY1", "");
        sampleDic_header.Add("KEY2", "");
        sampleDic_header.Add("KEY3", "");
        sampleDic_header.Add("WERKS", "");
        sampleDic_header.Add("LGORT", "");
        sampleDic.Add("ES_RET", sampleDic_header);

        string returnStr = Newtonsoft.Json.JsonConvert.SerializeObject(sampleDic);
        Context.Response.Charset = "UTF-8";
        Context.Response.ContentEncoding = Encoding.GetEncoding("UTF-8");
        Context.Response.Write(returnStr);
        Context.Response.End();
    }


    /// <summary>
    /// Parses the reply, then reloads the document from the text of /PGK/DATA, which carries the
    /// payload. Items and error text are written as JSON with CODE "S", or "E" when any error text
    /// was collected. Items gathered before an error are still returned.
    /// </summary>
    public void GetResult(String result)
    {

        string mess = "";
        Dictionary<string, object> sampleDic = new Dictionary<string, object>();

        List<Dictionary<string, object>> item_dic = new List<Dictionary<string, object>>();
        Dictionary<string, object> item_dic2 = new Dictionary<string, object>();

        XmlDocument resultDoc = new XmlDocument();
        // With no resolver, external resources referenced by the reply are not fetched while
        // loading.
        resultDoc.XmlResolver = null;
        try
        {
            resultDoc.LoadXml(result);
            resultDoc.LoadXml(resultDoc.SelectSingleNode("/PGK/DATA").InnerText);//去除接口报文报文中的命名空间
            string resultstr = resultDoc.OuterXml;
            //返回数据解析处理
            if (resultstr.IndexOf("<elXmlIniPlus>") > 0)
            {
                foreach (XmlElement sec in resultDoc.SelectNodes("/elXmlIniPlus/Section"))
                {
                    foreach (XmlElement group in sec.SelectNodes("elXmlProperty"))
                    {
                        string ACTNAM = "";
                        string ACTNBR = "";
                        string BNKTIM = "";
                        string CCYNBR = "";
                        string DTLSEQ = "";
                        string BNKDATE = "";
                        string BNKTIME = "";
                        string ITMDIR = "";
                        string OTHACT = "";
                        string OTHNAM = "";
                        string OTHOPN = "";
                        string NUSAGE = "";
                        string TXTDSM = "";
                        string TRSBAL = "0";

                        // Each Attribute supplies a key/value pair. Unknown keys are ignored, and
                        // fields never seen stay "" except TRSBAL, which defaults to "0".
                        foreach (XmlElement node in group.SelectNodes("Attribute"))
                        {
                            string keyname = node.GetAttribute("key").Trim();
                            string value = node.GetAttribute("value").Trim();
                            if (keyname == "ACTNBR")//付款人/收款人账号
                            {
                                ACTNBR = value;
                            }
                            else if (keyname == "ACTNAM")//付款人/收款人名称
                            {
                                ACTNAM = value;
                            }
                            else if (keyname == "BNKTIM")//交易时间
                            {
                                BNKTIM = value;
                                // BNKTIM must be at least 19 characters. Characters 0-9 lose their
                                // dashes for BNKDATE and characters 11-18 lose their colons for
                                // BNKTIME. A shorter value throws, and the catch below appends its
                                // message.
                                BNKDATE = BNKTIM.Substring(0, 10).Replace("-", "");//交易日期
                                                                                   //交易时间
                                BNKTIME = BNKTIM.Substring(11, 8).Replace(":", "");
                            }
                            else if (keyname == "CCYNBR")//交易币种
                            {
                                CCYNBR = value;
                            }
                            else if (keyname == "ITMDIR")//收付标志
                            {
                                ITMDIR = value;
                                // "1" maps to "-" and any other value, including empty, maps to
                                // "+".
                                if (ITMDIR == "1")
                                {
                                    ITMDIR = "-";
                                }
                                else
                                {
                                    ITMDIR = "+";
                                }

                            }
                            else if (keyname == "OTHACT")//交易对方账号
                            {
                                OTHACT = value;
                            }
                            else if (keyname == "OTHNAM")//交易对方户名
                            {
                                OTHNAM = value;
                            }
                            else if (keyname == "OTHOPN")//交易对方开户行
                            {
                                OTHOPN = value;
                            }
                            else if (keyname == "NUSAGE")//用途
                            {
                                NUSAGE = value;
                            }
                            else if (keyname == "TXTDSM")//摘要说明
                            {
                                TXTDSM = value;
                            }
                            else if (keyname == "TRSBAL")//交易金额
                            {
                                TRSBAL = value;
                            }
                            else if (keyname == "DTLSEQ")//账号明细唯一标识
                            {
                                DTLSEQ = value;
                            }

                        }
                        // Property groups without an ACTNBR produce no item.
                        if (ACTNBR.Length > 0)
                        {
                            Dictionary<string, object> item_item = new Dictionary<string, object>();
                            item_item.Add("DTLSEQ", DTLSEQ);
                            item_item.Add("ACTNBR", ACTNBR);
                            item_item.Add("ACTNAM", ACTNAM);
                            item_item.Add("BNKTIM", BNKTIM);
                            item_item.Add("BNKDATE", BNKDATE);
                            item_item.Add("BNKTIME", BNKTIME);
                            item_item.Add("CCYNBR", CCYNBR);
                            item_item.Add("ITMDIR", ITMDIR);
                            item_item.Add("OTHACT", OTHACT);
                            item_item.Add("OTHNAM", OTHNAM);
                            item_item.Add("OTHOPN", OTHOPN);
                            item_item.Add("NUSAGE", NUSAGE);
                            item_item.Add("TXTDSM", TXTDSM);
                            item_item.Add("TRSBAL", TRSBAL);
                            item_dic.Add(item_item);
                        }

                    }

                }
                // With no Section at all, the reply is treated as an error, and every non-blank
                // ERRMSG value is concatenated into mess.
                if (resultDoc.SelectNodes("/elXmlIniPlus/Section").Count <= 0)
                {
                    foreach (XmlElement node in resultDoc.SelectNodes("/elXmlIniPlus/elXmlProperty/Attribute"))
                    {
                        if (node.GetAttribute("key") == "ERRMSG")
                        {

                            if (node.GetAttribute("value").Trim().Length > 0)
                            {
                                mess += node.GetAttribute("value").Trim();
                            }
                        }
                    }

                }
            }
            else
            {
                // Walks two levels below CBSERPPGK and concatenates the text of every non-blank
                // ERRMSG element.
                foreach (XmlElement sec in resultDoc.SelectSingleNode("/CBSERPPGK").ChildNodes)
                {
                    foreach (XmlElement group in sec.ChildNodes)
                    {
                        if (group.Name == "ERRMSG")
                        {
                            if (group.InnerText.Trim().Length > 0)
                            {
                                mess += group.InnerText.Trim();
                            }
                        }
                    }
                }
            }
        }
        catch (Exception e)
        {
            // A parse or format failure is appended to the message, so the reply turns into CODE
            // "E".
            mess += e.Message;
        }
        item_dic2.Add("item", item_dic);
        sampleDic.Add("IT_DATA", item_dic2);

        Dictionary<string, object> sampleDic_header = new Dictionary<string, object>();
        string type1 = "S";
        string code = "获取成功";
        if (mess.Length > 0)
        {
            type1 = "E";
            code = mess;
        }
        sampleDic_header.Add("RETKEYID", "");
        sampleDic_header.Add("CODE", type1);//S E
        sampleDic_header.Add("MSG", code);
        sampleDic_header.Add("KEY1", "");
        sampleDic_header.Add("KEY2", "");
        sampleDic_header.Add("KEY3", "");
        sampleDic_header.Add("WERKS", "");
        sampleDic_header.Add("LGORT", "");
        sampleDic.Add("ES_RET", sampleDic_header);


        string returnStr = Newtonsoft.Json.JsonConvert.SerializeObject(sampleDic);
        Context.Response.Charset = "UTF-8";
        Context.Response.ContentEncoding = Encoding.GetEncoding("UTF-8");
        Context.Response.Write(returnStr);
        Context.Response.End();
    }



    /// <summary>
    /// Forwards the incoming Json unchanged to a fixed REST endpoint with fixed credentials, then
    /// writes the raw reply to the response.
    /// </summary>
    [WebMethod(Description = "PU15供应商主数据创建")]
    public string SUPPLIERMAINTENANCE(string Json)
    {
        string temp = webhttprespone.WebServiceApp(@"http://192.168.130.80:50000/RESTAdapter/800/OA/SUPPLIERMAINTENANCE", "", Json, "OA", "YOUR_PASSWORD");


        Context.Response.ContentEncoding = Encoding.GetEncoding("UTF-8");
        Context.Response.ContentType = "application/json; charset=utf-8";
        Context.Response.Write(temp);
        Context.Response.End();
        return temp;
    }
}
