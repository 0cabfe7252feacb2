/*
 * Exposes supplier-quotation web methods that each write their own JSON envelope (code 200 or 400,
 * msg, data and sometimes count) straight to the HTTP response. The two QC methods read a supplier
 * number from the raw request body, one as JSON and one as XML. They query a remote HTTP API for
 * that supplier's QC rows and reduce them to OK, NG and pass-rate figures. The other methods write
 * to the quotation tables through Database with Type "18": a single header update, a generic batch
 * of insert/update/delete descriptors, and a validated supplier price update. Private helpers at
 * the end bracket identifiers, split quoted lists and turn literals into numbered SqlParameters
 * for sumitSales; two more escape text for acceptGYS.
 */
using System;
using System.Collections.Generic;
using System.Data;
using System.Linq;
using System.Web;
using System.Web.Script.Serialization;
using System.Xml;
using Newtonsoft.Json.Linq;
using System.IO;
using System.ComponentModel;


///<summary>
/// 报价系统
/// </summary>
using Newtonsoft.Json;
using System.Text;
using System.Web.Security;
using System.Web.Services;
using autoLinkDataBase;
using BAPIRET2 = System.Collections.Generic.Dictionary<string, string>;
using BAPIRET2_T_Static = System.Collections.Generic.List<System.Collections.Generic.Dictionary<string, string>>;
using BAPI_BOMMAT_EXP_SALE = System.Collections.Generic.Dictionary<string, string>;
using BAPI_BOMMAT_EXP_SALE_T = System.Collections.Generic.List<System.Collections.Generic.Dictionary<string, string>>;
using BAPI_BOMPOSEXP_SALE = System.Collections.Generic.Dictionary<string, string>;
using BAPI_BOMPOSEXP_SALE_T = System.Collections.Generic.Dictionary<string, System.Collections.Generic.List<System.Collections.Generic.Dictionary<string, string>>>;
using BAPI_BOMSTPOSOUTPUT = System.Collections.Generic.Dictionary<string, string>;
using BAPI_BOMSTPOSOUTPUT_T = System.Collections.Generic.List<System.Collections.Generic.Dictionary<string, string>>;
using DocumentFormat.OpenXml;
using System.ComponentModel.Design.Serialization;
using System.Text.RegularExpressions;
using System.Data.SqlClient;
using Newtonsoft.Json.Bson;
using Microsoft.Dynamics.BusinessConnectorNet;

/// <summary>
/// Service 的摘要说明
/// </summary>
public partial class Service : System.Web.Services.WebService
{
    /// <summary>
    ///    MES综采QC12H
    /// </summary>
    [WebMethod(Description = "su_no:供应商编码/供应商名称")]
    public string getMEShonqc12hNew()
    {
        string result = "";
        string json = "";
        var resultM = new Dictionary<string, object>();

        try
        {
            DataTable qc12h = new DataTable();
            // Reads the whole raw request body rather than a bound parameter; it must be a JSON
            // object with a su_no key, and a missing key raises KeyNotFoundException, which
            // becomes a 400 reply.
            System.IO.Stream stream = System.Web.HttpContext.Current.Request.InputStream;
            byte[] byteArray = new byte[stream.Length];
            stream.Read(byteArray, 0, (int)stream.Length);
            json = System.Text.Encoding.UTF8.GetString(byteArray);
            Dictionary<string, object> m = (Dictionary<string, object>)JsonConvert.DeserializeObject(json, typeof(Dictionary<string, object>));

            string su_no = m["su_no"].ToString();
            if (qc12h == null || qc12h.Rows.Count <= 0)
            {
                Dictionary<string, string> jsonMesReq = new Dictionary<string, string>();
                jsonMesReq.Add("suNo", su_no);

                string inputjson = JsonConvert.SerializeObject(jsonMesReq);

                // Posts {"suNo": su_no} to the remote QC service; the reply must contain a data
                // object with total and rows, otherwise the cast or indexer throws and the catch
                // answers 400.
                string jsonResult = webhttprespone.WebServiceAppBasic("http://192.168.130.84:9207/stg/api/v2/getQc12Data", "", inputjson, "", "");
                Dictionary<string, object> re = (Dictionary<string, object>)JsonConvert.DeserializeObject(jsonResult, typeof(Dictionary<string, object>));
                JObject newdata = (JObject)re["data"];

                int int_total = 0;
                // When total does not parse or is zero, qc12h keeps no columns and no rows, so the
                // reply has count 0 and the not-found message.
                if (int.TryParse(newdata["total"].ToString(), out int_total) && int_total > 0) // 没有数据时 rows 为空，没有 qcAdj 列可查（同 getMEShonqc12h_SAP）
                {
                    // Round-trips rows through JSON so Json.NET can build a DataTable; its column
                    // set and types come from the row objects, and a qcAdj column must exist or
                    // Select throws.
                    DataTable table = (DataTable)JsonConvert.DeserializeObject(JsonConvert.SerializeObject(newdata["rows"]), typeof(DataTable));


                    //列名为 su_no,OK,NG,HGL
                    if (!qc12h.Columns.Contains("su_no"))
                    {
                        qc12h.Columns.Add("su_no");
                    }
                    if (!qc12h.Columns.Contains("OK"))
                    {
                        qc12h.Columns.Add("OK");
                    }
                    if (!qc12h.Columns.Contains("NG"))
                    {
                        qc12h.Columns.Add("NG");
                    }
                    if (!qc12h.Columns.Contains("OKNG"))
                    {
                        qc12h.Columns.Add("OKNG");
                    }
                    if (!qc12h.Columns.Contains("HGL"))
                    {
                        qc12h.Columns.Add("HGL");
                    }

                    // The filter compares qcAdj as text; rows with any value other than '1' or '2'
                    // are counted in neither OK nor NG and do not enter OKNG.
                    DataRow[] ok = table.Select("  qcAdj = '1'");
                    DataRow[] ng = table.Select("  qcAdj = '2'");

                    DataRow dr = qc12h.NewRow();
                    dr["su_no"] = su_no;
                    dr["OK"] = ok.Length;
                    dr["NG"] = ng.Length;
                    dr["OKNG"] = ok.Length + ng.Length;
                    // Pass rate in percent with two decimals; the double cast avoids integer
                    // division. Example: 3 OK and 1 NG gives 3 / 4.0 * 100 = 75 and "75.00"; with
                    // no OK or NG rows the ternary yields 0 and "0.00".
                    dr["HGL"] = (ok.Length + ng.Length == 0 ? 0 : (ok.Length) / ((double)ok.Length + ng.Length) * 100).ToString("0.00");

                    qc12h.Rows.Add(dr);
                }

            }




            // Json.NET writes the DataTable as an array of row objects keyed by column name.
            resultM["data"] = qc12h;
            resultM["count"] = qc12h.Rows.Count;
            resultM["msg"] = qc12h.Rows.Count == 0 ? "未找到符合要求的数据" : "找到" + qc12h.Rows.Count + "条数据";
            resultM["code"] = 200;

        }
        catch (Exception ex)
        {
            // Any failure, from body parsing to the remote call, is reported as code 400 with an
            // empty table, so callers always get the same four keys.
            resultM["code"] = 400;
            resultM["msg"] = ex.Message.ToString() + "请检查输入内容或通知相关人员";
            resultM["data"] = new DataTable();
            resultM["count"] = 0;

        }

        result = JsonConvert.SerializeObject(resultM);

        // The JSON is written by hand so the client receives plain JSON, not a SOAP or XML-wrapped
        // string.
        Context.Response.ContentEncoding = System.Text.Encoding.GetEncoding("UTF-8");
        Context.Response.ContentType = "application/json; charset=utf-8";

        Context.Response.Write(result);
        //提前输出内容
        Context.Response.End();
        // Response.End has already ended the request, so this value is not what the client reads.
        return result;

    }


    /// <summary>
    /// 返回供应商质量率
    /// </summary>
    [WebMethod(Description = "su_no:供应商编码/供应商名称")]
    public string getMEShonqc12h_SAP()
    {
        string result = "";
        string json = "";
        var resultM = new Dictionary<string, object>();

        try
        {
            System.IO.Stream stream = System.Web.HttpContext.Current.Request.InputStream;
            byte[] byteArray = new byte[stream.Length];
            stream.Read(byteArray, 0, (int)stream.Length);
            json = System.Text.Encoding.UTF8.GetString(byteArray);
            // Same QC calculation as getMEShonqc12hNew, but the body is XML; the resolver is set
            // to null so no external entities or DTDs are fetched while loading.
            System.Xml.XmlDocument m_xmld = new XmlDocument();
            m_xmld.XmlResolver = null;
            m_xmld.LoadXml(json);

            string su_no = "";
            // Looks for the element among the children of the document's last child node (the root
            // element when nothing follows it), trying lower-case su_no before SU_NO; if neither
            // is found, su_no stays "".
            XmlNodeList nd1 = m_xmld.LastChild.SelectNodes("su_no");
            XmlNodeList nd2 = m_xmld.LastChild.SelectNodes("SU_NO");
            if (nd1.Count > 0)
            {
                su_no = m_xmld.LastChild.SelectSingleNode("su_no").InnerText;
            }
            else if (nd2.Count > 0)
            {
                su_no = m_xmld.LastChild.SelectSingleNode("SU_NO").InnerText;
            }
            // Leading zeros are stripped before the remote query, e.g. "0000123456" becomes
            // "123456"; an all-zero value becomes "".
            su_no = su_no.TrimStart('0');
            DataTable qc12h = new DataTable();
            if (qc12h == null || qc12h.Rows.Count <= 0)
            {
                Dictionary<string, string> jsonMesReq = new Dictionary<string, string>();
                jsonMesReq.Add("suNo", su_no);

                string inputjson = JsonConvert.SerializeObject(jsonMesReq);

                string jsonResult = webhttprespone.WebServiceAppBasic("http://192.168.130.84:9207/stg/api/v2/getQc12Data", "", inputjson, "", "");
                Dictionary<string, object> re = (Dictionary<string, object>)JsonConvert.DeserializeObject(jsonResult, typeof(Dictionary<string, object>));
                JObject newdata = (JObject)re["data"];

                int int_total = 0;
                // Unlike getMEShonqc12hNew, the columns are added whenever total parses, so a
                // supplier with no data still returns an empty table that has the
                // su_no/OK/NG/OKNG/HGL columns.
                if (int.TryParse(newdata["total"].ToString(), out int_total))
                {
                    DataTable table = (DataTable)JsonConvert.DeserializeObject(JsonConvert.SerializeObject(newdata["rows"]), typeof(DataTable));


                    //列名为 su_no,OK,NG,HGL
                    if (!qc12h.Columns.Contains("su_no"))
                    {
                        qc12h.Columns.Add("su_no");
                    }
                    if (!qc12h.Columns.Contains("OK"))
                    {
                        qc12h.Columns.Add("OK");
                    }
                    if (!qc12h.Columns.Contains("NG"))
                    {
                        qc12h.Columns.Add("NG");
                    }
                    if (!qc12h.Columns.Contains("OKNG"))
                    {
                        qc12h.Columns.Add("OKNG");
                    }
                    if (!qc12h.Columns.Contains("HGL"))
                    {
                        qc12h.Columns.Add("HGL");
                    }
                    // The result row is built only when rows exist, because an empty rows array
                    // yields a table without a qcAdj column to select on.
                    if (int_total > 0)
                    {
                        DataRow[] ok = table.Select("  qcAdj = '1'");
                        DataRow[] ng = table.Select("  qcAdj = '2'");

                        DataRow dr = qc12h.NewRow();
                        dr["su_no"] = su_no;
                        dr["OK"] = ok.Length;
                        dr["NG"] = ng.Length;
                        dr["OKNG"] = ok.Length + ng.Length;
                        dr["HGL"] = (ok.Length + ng.Length == 0 ? 0 : (ok.Length) / ((double)ok.Length + ng.Length) * 100).ToString("0.00");

                        qc12h.Rows.Add(dr);
                    }
                }

            }




            resultM["data"] = qc12h;
            resultM["count"] = qc12h.Rows.Count;
            resultM["msg"] = qc12h.Rows.Count == 0 ? "未找到符合要求的数据" : "找到" + qc12h.Rows.Count + "条数据";
            resultM["code"] = 200;

        }
        catch (Exception ex)
        {
            resultM["code"] = 400;
            resultM["msg"] = ex.Message.ToString() + "请检查输入内容或通知相关人员";
            resultM["data"] = new DataTable();
            resultM["count"] = 0;

        }

        result = JsonConvert.SerializeObject(resultM);

        Context.Response.ContentEncoding = System.Text.Encoding.GetEncoding("UTF-8");
        Context.Response.ContentType = "application/json; charset=utf-8";

        Context.Response.Write(result);
        //提前输出内容
        Context.Response.End();
        return result;

    }

    /// <summary>
    /// 更新询价料号
    /// </summary>
    [WebMethod(Description = "更新产品报价系统询价料号")]//描述
    public void updateSalesQuotation(string BJDH, string XJLH)
    {
        string result = "";
        Database autoSql = new Database();
        // Type is set before any query, as in every method here that uses Database.
        autoSql.Type = "18";


        try
        {
            // Called inside the try, so an authorization failure is returned as a 400 JSON message
            // rather than an unhandled error.
            checkAuthorization();

            // Only empty strings are rejected here; the message says the quotation number and the
            // inquiry part number must not be empty.
            if (BJDH == "" || XJLH == "")
            {
                throw new Exception("报价单号和询价料号不为空");
            }

            // Both values go in as parameters (VarChar 20 and 40); the result of RunSql is not
            // inspected, so a Code that matches no header row still reports success.
            string sql = string.Format("update ZSDT_SalesQuotation_HEAD set XJLH = @XJLH where  Code = @BJDH ");
            SqlParameter[] parameters ={
                       autoSql.MakeInParam("@BJDH", SqlDbType.VarChar,20, BJDH),
                       autoSql.MakeInParam("@XJLH", SqlDbType.VarChar,40, XJLH),
                };

            autoSql.RunSql(sql.ToString(), parameters);

            var rm = new result<Object>();
            rm.msg = BJDH + "处理成功";
            rm.code = 200;
            result = JsonConvert.SerializeObject(rm);

        }
        catch (Exception ex)
        {
            var r = new result<object>();
            r.code = 400;
            r.msg = ex.Message.ToString() + ",请检查输入内容或通知相关人员";
            result = JsonConvert.SerializeObject(r);
        }

        Context.Response.ContentEncoding = System.Text.Encoding.GetEncoding("UTF-8");
        Context.Response.ContentType = "application/json; charset=utf-8";
        Context.Response.Write(result);
    }



    /// <summary>
    /// 报价单传递过来的整份报价单作为一个单位进行检验和处理
    /// </summary>
    [WebMethod(Description = "报价中心提交")]
    public void sumitSales(List<object> databatch, string HID)
    {
        string result = "";
        Database autoSql = new Database();
        autoSql.Type = "18";

        // Called before the try, so a failure here is not wrapped in the 400 JSON reply.
        checkAuthorization();
        try
        {
            string sql = "";
            string res = "";
            List<SqlParameter> parameters = new List<SqlParameter>();
            // 操作类型 OPtype  update delete insert
            // 表名     TABLE
            // 主键  ID
            // sqlfield 字段名（update 时为 字段=值,字段=值）
            // sqlvalue 字段值
            // 表名、字段名按标识符加 []，各值（'文本'、数字、NULL）都作为参数传入

            foreach (Dictionary<string, object> item in databatch)
            {
                // Each batch item must be a Dictionary<string, object> carrying OPtype and TABLE;
                // an OPtype other than insert, update or delete adds nothing to the batch.
                switch (item["OPtype"].ToString())
                {
                    case "insert":
                        // Example: sqlfield "A,B", sqlvalue "'x,y',3", TABLE "T" gives INSERT INTO
                        // [T]([A],[B]) VALUES(@p0,@p1). The field list is split on every comma,
                        // but the value list only on commas outside quotes.
                        sql += string.Format("INSERT INTO {2}({0}) VALUES({1}) ", string.Join(",", item["sqlfield"].ToString().Split(',').Select(SqlName)), string.Join(",", SqlList(item["sqlvalue"].ToString()).Select(v => SqlValue(v, parameters))), SqlName(item["TABLE"].ToString()));
                        break;
                    case "update":
                        // Each comma piece is split at its first '=', e.g. "A='x',B=2" becomes [A]
                        // = @p0,[B] = @p1, then ID becomes @p2. A piece without '=' makes IndexOf
                        // return -1 and Substring throw, which ends in a 400 reply.
                        sql += string.Format(@"UPDATE {1} SET  {0} WHERE ID = {2} ", string.Join(",", SqlList(item["sqlfield"].ToString()).Select(f => SqlName(f.Substring(0, f.IndexOf('='))) + " = " + SqlValue(f.Substring(f.IndexOf('=') + 1), parameters))), SqlName(item["TABLE"].ToString()), SqlValue(item["ID"].ToString(), parameters));
                        break;
                    case "delete":
                        // A list such as "1,2,3" becomes IN (@p0,@p1,@p2); parameter numbering
                        // continues across items because all statements share one list.
                        sql += string.Format("delete from {0} where  ID  in ({1}) ", SqlName(item["TABLE"].ToString()), string.Join(",", SqlList(item["list"].ToString()).Select(v => SqlValue(v, parameters))));
                        break;
                }
            }

            // All statements run in one RunSql call with the shared parameters; any error is
            // detected only by searching the returned message for "操作失败".
            autoSql.RunSql(sql, ref res, parameters.ToArray());
            autoSql.Close();

            if (Regex.Match(res, "操作失败").Success)
            {
                throw new Exception(res);
            }

            var rm = new result<Object>();
            rm.data = "";
            rm.msg = "提交成功";
            rm.code = 200;
            result = JsonConvert.SerializeObject(rm);

        }
        catch (Exception ex)
        {
            var r = new result<object>();
            r.data = "";
            r.code = 400;
            r.msg = ex.Message.ToString() + ",请检查输入内容或通知相关人员";
            result = JsonConvert.SerializeObject(r);
        }

        Context.Response.ContentEncoding = System.Text.Encoding.GetEncoding("UTF-8");
        Context.Response.ContentType = "application/json; charset=utf-8";
        // Flush sends the headers before the body is written, and End stops further output.
        Context.Response.Flush();
        Context.Response.Write(result);
        Context.Response.End();
    }

    /// <summary>传递采购的报价数据整份报价单作为一个单位进行检验和处理</summary>
    [WebMethod(Description = "仅为存表,详细字段查看对应数据库表或文档")]
    public void acceptGYS(string data)
    {
        // 变量定义
        string result = "";
        // 非{}开头的字符串并且结尾不是 }
        if (!data.StartsWith("{") || !data.EndsWith("}")) {
            // This check and the parse below run before the try, so a malformed body raises an
            // exception instead of returning the JSON envelope.
            throw new Exception("请检查json格式");
        }
        // jobject 结构
        Newtonsoft.Json.Linq.JObject jobj = (Newtonsoft.Json.Linq.JObject)JsonConvert.DeserializeObject(data);

        var jsonre = new Dictionary<string, List<object>>();

        List<object> EReturn = new List<object>();
        List<object> EData = new List<object>();//行集合
        List<object> SData = new List<object>();
        JObjectToDic(jobj);
        Database autoSql = new Database();
        autoSql.Type = "18";
        string HID = "";
        int index = 0;

        try
        {

            checkAuthorization();

            // 取出的格式如下
            // {{key:1,key2:2},{key:1,key2:2}}
            JToken IT_HEAD = null;
            JToken IT_DATA_key = null;

            // HID is read from the IT_HEAD object; without IT_HEAD it stays "" when it is passed
            // as the Int parameter below.
            if (jobj.TryGetValue("IT_HEAD", out IT_HEAD))
            {
                Dictionary<string, string> HEADData = new Dictionary<string, string>();
                HEADData = JObjectToDic(IT_HEAD.ToObject<JObject>());
                HEADData.TryGetValue("HID", out HID);
            }

            DataTable dt = new DataTable();
            // The UNION ALL looks up the same ID in both header tables, and only the first
            // returned row decides the status check.
            string sql = string.Format(@"select code,BJStatus from ZSDT_SalesQuotation_HEAD where  ID = @HID  
                                              UNION all
                                              select code,BJStatus from ZSDT_SALEPRI_HEAD where  ID = @HID   ", HID);
            SqlParameter[] parameters ={
                       autoSql.MakeInParam("@HID", SqlDbType.Int,4, HID)
                };
            dt = autoSql.RunSql(sql.ToString(), parameters);
            // && binds tighter than ||. The quotation counts as finished when BJStatus is "3" and
            // code does not start with "B", or when BJStatus is "3-4" and code starts with "B".
            if (dt.Rows[0]["BJStatus"].ToString() == "3" && !dt.Rows[0]["code"].ToString().StartsWith("B") || dt.Rows[0]["BJStatus"].ToString() == "3-4" && dt.Rows[0]["code"].ToString().StartsWith("B"))
            {
                throw new Exception("当前报价已完成");
            }


            if (jobj.TryGetValue("IT_DATA", out IT_DATA_key))
            {
                List<string> vs = new List<string>();
                // The first pass only validates: each row's messages use the zero-based index,
                // failing rows are copied to EData, and nothing is updated unless every row
                // passes.
                foreach (JToken item in IT_DATA_key)
                {
                    Newtonsoft.Json.Linq.JObject data1 = null;
                    data1 = item.ToObject<JObject>();
                    Dictionary<string, string> Dic1 = JObjectToDic(data1);

                    //取HID RID 校验 是否存在
                    // 检查字段
                    bool keyMissing = false;
                    if (!Dic1.ContainsKey("HID") || Dic1["HID"].Trim().Length == 0)
                    {
                        vs.Add("第" + index + "行必须关键字:HID,且不为空");
                        keyMissing = true;
                    }
                    if (!Dic1.ContainsKey("RID") || Dic1["RID"].Trim().Length == 0)
                    {
                        vs.Add("第" + index + "行必须关键字:RID,且不为空");
                        keyMissing = true;
                    }
                    if (!Dic1.ContainsKey("WLH") || Dic1["WLH"].Trim().Length == 0)
                    {
                        vs.Add("第" + index + "行必须关键字:WLH,且不为空");
                        keyMissing = true;
                    }
                    if (!Dic1.ContainsKey("ZLIFNR") || Dic1["ZLIFNR"].Trim().Length == 0)
                    {
                        vs.Add("第" + index + "行必须关键字:ZLIFNR,且不为空");
                        keyMissing = true;
                    }
                    if (keyMissing)
                    {
                        Dictionary<string, string> Dtrunpos = JObjectToDic(data1);
                        EData.Add(Dtrunpos);
                    }
                    else
                    {
                        DataTable dt1 = new DataTable();

                        // A matching row with STATUS 9 and ZSP not equal to 1 counts as already
                        // approved by purchasing and blocks the whole submission.
                        sql = string.Format(@"select * from ZSDT_SALEPRI_SRM where  HID = @HID and RID = @RID and WLH = @WLH and ZLIFNR = @ZLIFNR and STATUS = 9 and (ZSP <> 1 or ZSP is null)");
                        SqlParameter[] parameters1 ={
                           autoSql.MakeInParam("@HID", SqlDbType.Int,4, Dic1["HID"]),
                           autoSql.MakeInParam("@RID", SqlDbType.Int,4, Dic1["RID"]),
                           autoSql.MakeInParam("@WLH", SqlDbType.VarChar,20, Dic1["WLH"]),
                           autoSql.MakeInParam("@ZLIFNR", SqlDbType.VarChar,10, Dic1["ZLIFNR"]),
                        };
                        dt1 = autoSql.RunSql(sql.ToString(), parameters1);

                        if (dt1.Rows.Count != 0)
                        {
                            vs.Add("第" + index + "行采购已经审核不允许再传");
                            Dictionary<string, string> Dtrunpos = JObjectToDic(data1);
                            EData.Add(Dtrunpos);
                        }
                    }
                    index++;
                }
                if (vs.Count > 0)
                {
                    // All row messages are serialized as one JSON array into the exception text,
                    // which becomes msg in the reply.
                    throw new Exception(JsonConvert.SerializeObject(vs)); ;
                }

                // {"ZSDT_SALEPRI_SRM","BSTRF": "1",}
                StringBuilder sqlstr1 = new StringBuilder();
                string msg1 = "";
                foreach (JToken item in IT_DATA_key)
                {
                    // The second pass sets STATUS to 2 and copies the supplier fields. Text values
                    // go through EscapeSqlText inside quotes, and HID/RID/ZLIFNR through
                    // SqlNumberOrText. Rows with ZSP = 1 are left unchanged by the WHERE clause.
                    string sql1 = string.Format(@" update ZSDT_SALEPRI_SRM set STATUS = 2,BSTRF='{0}',BSTMI='{1}',PLIFZ='{2}',MHDHB='{3}',NETPR_YP='{4}',NETPR_LC='{5}',ZGGS_PATH='{6}'
                    ,ZDATBI='{7}',ZCMDJ='{8}',ZVTWEG='{9}' ,TXRTE='{10}',WAERS='{11}',SRMDH='{12}',feedback='{17}',QJWLMS_GYS='{18}',QJPP_GYS='{19}',GGXH_GYS='{20}' where WLH = '{13}' and HID = {14}  and RID = {15} and ZLIFNR = {16} and (ZSP <> 1 or ZSP is null) "
                    , EscapeSqlText(item["BSTRF"]), EscapeSqlText(item["BSTMI"]), EscapeSqlText(item["PLIFZ"]), EscapeSqlText(item["MHDHB"]), EscapeSqlText(item["NETPR_YP"]), EscapeSqlText(item["NETPR_LC"]), EscapeSqlText(item["ZGGS_PATH"]), EscapeSqlText(item["ZDATBI"]), EscapeSqlText(item["ZCMDJ"]), EscapeSqlText(item["ZVTWEG"])
                    , EscapeSqlText(item["TXRTE"]), EscapeSqlText(item["WAERS"]), EscapeSqlText(item["SRMDH"]), EscapeSqlText(item["WLH"]), SqlNumberOrText(item["HID"]), SqlNumberOrText(item["RID"]), SqlNumberOrText(item["ZLIFNR"]), EscapeSqlText(item["feedback"]), EscapeSqlText(item["QJWLMS_GYS"]), EscapeSqlText(item["QJPP_GYS"]), EscapeSqlText(item["GGXH_GYS"]));
                    sqlstr1.Append(sql1);
                }

                // All row updates run as one batch; a message containing "操作失败" is added to vs and
                // turned into the thrown error below.
                autoSql.RunSql(sqlstr1.ToString(), ref msg1);
                if (Regex.IsMatch(msg1, "操作失败"))
                {
                    vs.Add("数据库错误:" + msg1);
                }
                if (vs.Count > 0)
                {
                    throw new Exception(JsonConvert.SerializeObject(vs));
                }
                autoSql.Close();
                autoSql.Dispose();
            }
            else
            {
                throw new Exception("缺少关键数据结构:IT_DATA");
            }

            // On success EData is always empty, because any row that lands in EData causes a throw
            // before this point.
            jsonre.Add("EData", EData);
            jsonre.Add("SData", SData);

            var rm = new result<Dictionary<string, List<object>>>();
            rm.data = jsonre;
            // count reports how many IT_DATA rows were checked, on success and in the catch.
            rm.count = index;
            rm.msg = "全部处理成功";
            rm.code = 200;
            result = JsonConvert.SerializeObject(rm);
        }
        catch (Exception ex)
        {
            var r = new result<object>();

            r.code = 400;
            r.count = index;

            // The error reply still carries EData, so the caller can see which rows failed
            // validation.
            jsonre.Add("EData", EData);
            jsonre.Add("SData", SData);
            r.data = jsonre;

            r.msg = ex.Message.ToString() + ",请检查输入内容或通知相关人员";
            result = JsonConvert.SerializeObject(r);

        }

        Context.Response.ContentEncoding = System.Text.Encoding.GetEncoding("UTF-8");
        Context.Response.ContentType = "application/json; charset=utf-8";
        Context.Response.Write(result);
    }

    private static string EscapeSqlText(JToken token)
    {
        // A missing token becomes "", and single quotes are doubled for use inside a quoted
        // literal, e.g. O'Neil becomes O''Neil.
        return token == null ? "" : token.ToString().Replace("'", "''");
    }

    private static string SqlNumberOrText(JToken token)
    {
        string text = EscapeSqlText(token);
        // Whole integers stay unquoted, e.g. "-12" stays -12; anything else is quoted, e.g. "12a"
        // becomes '12a' and an empty value becomes ''.
        return Regex.IsMatch(text, @"^-?\d+$") ? text : "'" + text + "'";
    }

    /// <summary>
    /// 表名或字段名按标识符加 []（可带架构，如 dbo.表名）
    /// </summary>
    private static string SqlName(string name)
    {
        // Each dot-separated part is trimmed, stripped of outer brackets, has inner ] doubled and
        // is rebracketed, e.g. "dbo.Orders" becomes [dbo].[Orders] and "[Name]" becomes [Name].
        return string.Join(".", name.Split('.').Select(part => "[" + part.Trim().Trim('[', ']').Replace("]", "]]") + "]"));
    }

    /// <summary>
    /// 按引号外的逗号拆开：'a,b',1 拆成 'a,b' 和 1
    /// </summary>
    private static string[] SqlList(string list)
    {
        // Splits only on commas followed by an even number of quotes up to the end, i.e. outside
        // quotes; a doubled quote counts as two, so "'it''s',2" splits into "'it''s'" and "2".
        return Regex.Split(list, ",(?=(?:[^']*'[^']*')*[^']*$)");
    }

    /// <summary>
    /// 一个 SQL 常量（'文本'、N'文本'、数字、NULL）加为参数，返回参数名
    /// </summary>
    private static string SqlValue(string literal, List<SqlParameter> parameters)
    {
        literal = literal.Trim();
        // A quoted literal, with or without an N prefix, is unwrapped and its doubled quotes are
        // restored, e.g. N'a''b' becomes a'b. NULL in any case becomes DBNull, and anything else
        // such as 42 is passed as its text.
        Match quoted = Regex.Match(literal, "^[Nn]?'(.*)'$", RegexOptions.Singleline);
        object value = quoted.Success ? quoted.Groups[1].Value.Replace("''", "'") : literal.Equals("NULL", StringComparison.OrdinalIgnoreCase) ? (object)DBNull.Value : literal;
        // Names come from the current count (@p0, @p1, …), so they stay unique only while every
        // call appends to the same list.
        parameters.Add(new SqlParameter("@p" + parameters.Count, value));
        return parameters[parameters.Count - 1].ParameterName;
    }
}
