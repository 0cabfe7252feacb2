/*
 * Hosts a second set of web methods: callbacks that relay approval results to other HTTP services,
 * read-only queries against local databases, ERP material and exchange-rate calls with fixed
 * endpoints, an employee-record update, and file upload, download and delete under a resource
 * root. Most methods wrap their outcome in a result<object> with code 200 or 400 and a message,
 * then serialize it as JSON and either return it or write it straight to the response. Every file
 * path built from request input goes through ResolveUnderBase, which raises an error for paths
 * that leave the base folder before any file is written, read or deleted.
 */
using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.Data;
using System.Data.SqlClient;
using System.Linq;
using System.Text;
using System.Web;
using System.Web.Services;
using System.IO;
using System.Text.RegularExpressions;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;
/// <summary>
/// Service 的摘要说明
/// </summary>
public partial class Service : System.Web.Services.WebService
{
    /// <summary>
    /// 礼品审批回传
    /// </summary>
    [WebMethod(Description = "礼品审批回传")]
    public void getApprovalProgressFromOa(string code, string nodeName, string approvalUserId, string approvalResult, string approvalOpinion, string approvalTime, string approvalUserName)
    {
        string resultstr = "";
        autoLinkDataBase.Database db = new autoLinkDataBase.Database { Type = "87" };
        try
        {
            // The seven approval fields are sent as a one-element JSON array, not as a bare
            // object.
            JArray ja = new JArray();
            JObject jo = new JObject();
            jo.Add("code",code);
            jo.Add("nodeName", nodeName);
            jo.Add("approvalUserId", approvalUserId);
            jo.Add("approvalResult", approvalResult);
            jo.Add("approvalOpinion", approvalOpinion);
            jo.Add("approvalTime", approvalTime);
            jo.Add("approvalUserName", approvalUserName);
            ja.Add(jo);
            string url = string.Format(@"http://172.30.16.56:3080/giftRecord/getApprovalProgressFromOa");
            string json = "";
            JObject jObj = new JObject();
            string postParams = JsonConvert.SerializeObject(ja);
            // The JSON content type is set on webhttprespone itself just before the post.
            webhttprespone.ContentType = "application/json;charset=UTF-8";
            json = webhttprespone.PostWebRequest(url, postParams, Encoding.UTF8);
            // A reply counts as success only if it is a JSON object whose code is "200"; otherwise
            // its message field goes into a 400 result.
            if (!json.StartsWith("{"))
            {
                throw new Exception(json.ToString());
            }
            jObj = (JObject)JsonConvert.DeserializeObject(json);
            if (!jObj["code"].ToString().Equals("200"))
            {
                throw new Exception("燧弘接口返回的错误:" + jObj["message"].ToString());
            }
            // On success, data carries the raw reply text rather than a parsed object, so it
            // appears as a JSON string inside the result.
            result<object> re = new result<object>();
            re.msg = "下发成功";
            re.data = json;
            re.code = 200;
            resultstr = JsonConvert.SerializeObject(re);
        }
        catch (Exception ex)
        {
            result<object> re = new result<object>();
            re.code = 400;
            re.msg = ex.Message.ToString() + ",请检查输入内容或通知相关人员";
            resultstr = JsonConvert.SerializeObject(re);
        }
        // The result is written to the response, but unlike GetSAPHL the response isn't ended
        // here, and nothing is returned.
        Context.Response.ContentEncoding = Encoding.GetEncoding("UTF-8");
        Context.Response.ContentType = "application/json; charset=utf-8";
        Context.Response.Write(resultstr);
    }
    /// <summary>
    /// OA 成本中心状态更新回调接口 approvalId:流程fdid approvalType:审批状态 1通过 2拒绝
    /// </summary>
    [WebMethod(Description = "OA 成本中心状态更新回调接口 approvalId:流程fdid approvalType:审批状态 1通过 2拒绝")]
    public void updateCostCenterStatus(string approvalId, string approvalType)
    {
        string resultstr = "";
        try
        {

            // Like the approval callback, the two fields travel as a one-element JSON array.
            JArray ja = new JArray();
            JObject jo = new JObject();
            jo.Add("approvalId", approvalId);
            jo.Add("approvalType", approvalType);
            ja.Add(jo);
            // The endpoint comes from the CostCenterStatusUrl app setting, with a built-in
            // fallback when that setting is absent.
            string url = System.Configuration.ConfigurationManager.AppSettings["CostCenterStatusUrl"] ?? "https://costcenter-api.example/finance/pc/costCenter/updateCostCenterStatus";
            string json = "";
            JObject jObj = new JObject();
            string postParams = JsonConvert.SerializeObject(ja);
            webhttprespone.ContentType = "application/json;charset=UTF-8";
            json = webhttprespone.PostWebRequest(url, postParams, Encoding.UTF8);
            if (!json.StartsWith("{"))
            {
                throw new Exception(json.ToString());
            }
            jObj = (JObject)JsonConvert.DeserializeObject(json);
            // Success needs code "200". This service's error text is read from msg, not message as
            // in getApprovalProgressFromOa.
            if (!jObj["code"].ToString().Equals("200"))
            {
                throw new Exception("快舟接口返回的错误:" + jObj["msg"].ToString());
            }
            result<object> re = new result<object>();
            re.msg = "操作成功";
            re.data = json;
            re.code = 200;
            resultstr = JsonConvert.SerializeObject(re);
        }
        catch (Exception ex)
        {
            result<object> re = new result<object>();
            re.code = 400;
            re.msg = ex.Message.ToString() + ",请检查输入内容或通知相关人员";
            resultstr = JsonConvert.SerializeObject(re);
        }
        Context.Response.ContentEncoding = Encoding.GetEncoding("UTF-8");
        Context.Response.ContentType = "application/json; charset=utf-8";
        Context.Response.Write(resultstr);
    }
    /// <summary>
    /// 小程序快递签收记录
    /// </summary>
    [WebMethod(Description = "小程序快递签收记录")]
    public string signforSearch(string openid)
    {
        string resultstr = "";
        try
        {
            autoLinkDataBase.Database db = new autoLinkDataBase.Database { Type = "19" };
            // At most 20 KDLog rows for the openid are returned, selected through a VarChar(50)
            // parameter on the database chosen by type "19".
            string sql = "select top 20 * from KDLog  where  openid = @openid ";
            SqlParameter[] parameters = new SqlParameter[1];
            parameters[0] = db.MakeInParam("@openid", SqlDbType.VarChar, 50, openid);
            DataTable dt = new DataTable();
            dt = db.RunSql(sql, parameters);
            db.Close();
            result<object> re = new result<object>();
            // count and msg both follow the row count, and 0 rows gives the not-found message.
            // Unlike the callbacks, the JSON is returned, not written to the response.
            re.data = Serialize(dt);
            re.count = dt.Rows.Count;
            re.msg = dt.Rows.Count == 0 ? "未找到符合要求的数据" : "找到" + dt.Rows.Count + "条数据";
            re.code = 200;
            resultstr = JsonConvert.SerializeObject(re);
        }
        catch (Exception ex)
        {
            result<object> re = new result<object>();
            re.code = 400;
            re.msg = ex.Message.ToString() + "请检查输入内容";
            resultstr = JsonConvert.SerializeObject(re);
        }
        return resultstr;
    }
    /// <summary>
    /// 获取SAP汇率
    /// </summary>
    /// <param name="FROM_CURR">来源币种</param>
    [WebMethod(Description = "获取SAP汇率")]
    public void GetSAPHL(string FROM_CURR)
    {
        string resultstr = "";
        try
        {
            Dictionary<string, object> dic = new Dictionary<string, object>();
            //REQUEST参数赋值
            dic.Add("FROM_CURR", FROM_CURR);
            // The target currency is fixed to CNY; only the source currency comes from the caller.
            dic.Add("TO_CURRNCY", "CNY");

            string postParams = JsonConvert.SerializeObject(dic);

            // This call always uses the production endpoint and credentials; there is no test
            // switch.
            string url = "http://192.168.130.80:50000/RESTAdapter/800/OA/ZRATE";
            Dictionary<string, string> heads = new Dictionary<string, string> { };
            heads.Add("user", "OA");
            heads.Add("password", "<SAP_PASSWORD>");

            string json = webhttprespone.PostWebRequest(url, postParams, Encoding.GetEncoding("utf-8"), heads);
            if (!json.StartsWith("{"))
            {
                throw new Exception("SAP返回的信息:" + json.ToString());
            }
            JObject jObj = (JObject)JsonConvert.DeserializeObject(json);
            // Only ES_RET.CODE "E" is failure, reported with the full reply. Any other code
            // returns ES_RATE as data, and ES_RATE is null if the reply lacks it.
            if (jObj["ES_RET"]["CODE"].ToString().Equals("E"))
            {
                throw new Exception("SAP返回的信息:" + json.ToString());
            }
            result<object> re = new result<object>();
            re.data = jObj["ES_RATE"];
            re.msg = "查询成功";
            re.code = 200;
            resultstr = JsonConvert.SerializeObject(re);
        }
        catch (Exception ex)
        {
            result<object> re = new result<object>();
            re.code = 400;
            // Errors put the message in both data and msg.
            re.data =ex.Message;
            re.msg = ex.Message;
            resultstr = JsonConvert.SerializeObject(re);
        }
        Context.Response.ContentEncoding = Encoding.GetEncoding("UTF-8");
        Context.Response.ContentType = "application/json; charset=utf-8";
        Context.Response.Write(resultstr);
        Context.Response.End();
    }
    /// <summary>
    /// SAP查询物料为大数据同步的数据会存在延迟
    /// </summary>
    /// <param name="searchParams">字符串空格内容会被清除,参数为json字符串,ZGGXH:规格型号,MAKTX:物料描述,MATNR:物料编码,WERKS:工厂(1010为星河工厂)</param>
    [WebMethod(Description = "SAP查询物料为大数据同步的数据会存在延迟字符串空格内容会被清除,参数为json字符串,ZGGXH:规格型号,MAKTX:物料描述,MATNR:物料编码,WERKS:工厂(1010为星河工厂)")]
    public string searchMaterial(string searchParams)
    {
        string whereStr = "";
        string resultstr = "";
        try
        {
            getIp();
            //allparameter参数赋值
            whereStr = "1=1 ";
            // An empty string is rejected, but "{}" passes and returns every row of sap_Material.
            if (searchParams.Length == 0)
            {
                throw new Exception("请输入相关的查询条件");
            }
            JObject jsonTask = (JObject)JsonConvert.DeserializeObject(searchParams);
            List<SqlParameter> parameters = new List<SqlParameter>();

            if (jsonTask.Count != 0)
            {
                // Only ZGGXH, MAKTX, MATNR and WERKS add a filter; other keys are ignored. Only
                // fixed column text enters the SQL string, and each value is bound as a parameter.
                // A value made only of spaces skips its filter, but a non-blank value is bound
                // exactly as given, spaces included, and matched by equality: {"MATNR":" 100 "}
                // filters on " 100 ".
                foreach (KeyValuePair<string, JToken> task in jsonTask)
                {
                    switch (task.Key)
                    {
                        case "ZGGXH":
                            if (task.Value.ToString().Replace(" ", "").Length > 0)
                            {
                                whereStr += " and  ZGGXH = @ZGGXH ";
                                parameters.Add(new SqlParameter("@ZGGXH", task.Value.ToString()));
                            }
                            break;
                        case "MAKTX":
                            if (task.Value.ToString().Replace(" ", "").Length > 0)
                            {
                                whereStr += "and MAKTX = @MAKTX ";
                                parameters.Add(new SqlParameter("@MAKTX", task.Value.ToString()));
                            }
                            break;
                        case "MATNR":
                            if (task.Value.ToString().Replace(" ", "").Length > 0)
                            {
                                whereStr += "and  MATNR = @MATNR ";
                                parameters.Add(new SqlParameter("@MATNR", task.Value.ToString()));
                            }
                            break;
                        case "WERKS":
                            if (task.Value.ToString().Replace(" ", "").Length > 0)
                            {
                                whereStr += "and  WERKS = @WERKS ";
                                parameters.Add(new SqlParameter("@WERKS", task.Value.ToString()));
                            }
                            break;
                     }
                    
                }
            }
            //连接数据库
            autoLinkDataBase.Database db = new autoLinkDataBase.Database { Type = "87" };
            // The final clause is the prefix plus the chosen filters in key order. For example,
            // {"MATNR":"A","WERKS":"W1"} gives "1=1 and  MATNR = @MATNR and  WERKS = @WERKS ".
            string sql = string.Format(@"select * from sap_Material  where  {0} ", whereStr);
            DataTable dt = new DataTable();
            dt = db.RunSql(sql, parameters.ToArray());
            db.Close();
            result<object> re = new result<object>();
            // data holds Serialize(dt), count the row count, and msg says how many rows were
            // found.
            re.data = Serialize(dt);
            re.count = dt.Rows.Count;
            re.msg = dt.Rows.Count == 0 ? "未找到符合要求的数据" : "找到" + dt.Rows.Count + "条数据";
            re.code = 200;
            resultstr = JsonConvert.SerializeObject(re);
        }
        catch (Exception ex)
        {
            result<object> re = new result<object>();
            re.code = 400;
            re.msg = ex.Message.ToString() + "请检查输入内容";
            resultstr = JsonConvert.SerializeObject(re);
        }
        return resultstr;
    }
    /// <summary>
    /// SAP创建模具/治具/菲林等物料编码
    /// </summary>
    /// <param name="strParams">参数为json字符串,ZGGXH:规格型号,MAKTX:物料描述,MATKL:物料组,WERKS:工厂(1010为星河工厂),TEST:是否为测试不填默认正式区填(string)1为测试区</param>
    [WebMethod(Description = "SAP创建模具/治具/菲林等物料编码,参数为json字符串,ZGGXH:规格型号,MAKTX:物料描述,MATKL:物料组,WERKS:工厂(1010为星河工厂),TEST:是否为测试不填默认正式区填(string)1为测试区")]
    public string CreateMATNR(string strParams)
    {

        try
        {
            // The input must start with "{" and hold at least five properties. Only MAKTX, MATKL,
            // ZGGXH and WERKS are read, plus the optional TEST, so any fifth key satisfies the
            // count. A missing required key makes ToString on the null token throw.
            if (!strParams.StartsWith("{"))
            {
                throw new Exception("请提交创建的参数,确保其为json");
            }
            JObject jsonTask = (JObject)JsonConvert.DeserializeObject(strParams);
            if (jsonTask.Count < 5)
            {
                throw new Exception("创建最少需要五个参数,请检查内容");
            }
            Dictionary<string, object> dic = new Dictionary<string, object> { };
            // IS_REQ is sent with every header field empty.
            Dictionary<string, string> dic1 = new Dictionary<string, string>
                {
                  {"REQKEYID",""},
                  {"MESSAGEID",""},
                  {"SNDPRN",""},
                  {"RCVPRN",""},
                  {"REQUSER",""},
                  {"NOTE1",""},
                  {"NOTE2",""},
                  {"NOTE3",""},
                };
            Dictionary<string, object> dic2 = new Dictionary<string, object> { };
            // MTART is always Z008, and the four caller fields form the only row of T_INPUT.item.
            Dictionary<string, string> dic3 = new Dictionary<string, string>
            {
                { "MAKTX",jsonTask["MAKTX"].ToString()},
                { "MATKL",jsonTask["MATKL"].ToString()},
                { "MTART","Z008"},
                { "ZGGXH",jsonTask["ZGGXH"].ToString()},
                { "WERKS",jsonTask["WERKS"].ToString()}
            };
            List<Dictionary<string, string>> list = new List<Dictionary<string, string>> { };
            list.Add(dic3);
            dic2.Add("item", list);
            //REQUEST参数赋值
            dic.Add("T_INPUT", dic2);
            dic.Add("IS_REQ", dic1);
            // T_PBXX is added as a string, so it is serialized as a quoted JSON string containing
            // {"item":[{}]}, not as a nested object.
            dic.Add("T_PBXX", "{\"item\":[{}]}");

            string postParams = JsonConvert.SerializeObject(dic);

            string url = "http://192.168.130.80:50000/RESTAdapter/800/BIGDATA/MATERIALDATACREATE";
            Dictionary<string, string> heads = new Dictionary<string, string> { };
            heads.Add("user", "OA");
            heads.Add("password", "<SAP_PASSWORD>");
            // TEST equal to the string "1" switches both the endpoint and the credentials to the
            // test system. Any other value, or no TEST at all, keeps production.
            if (JObjectToDic(jsonTask).ContainsKey("TEST") && jsonTask["TEST"].ToString() == "1")
            {
                url = "http://sap-test.example:50000/RESTAdapter/600/BIGDATA/MATERIALDATACREATE";
                heads["user"] = "Test";
                heads["password"] = "<SAP_TEST_PASSWORD>";
            }
            string json = webhttprespone.PostWebRequest(url, postParams, Encoding.GetEncoding("utf-8"), heads);
            if (!json.StartsWith("{"))
            {
                throw new Exception("SAP返回的信息:" + json.ToString());
            }
            JObject jObj = (JObject)JsonConvert.DeserializeObject(json);
            // Only code "E" is failure. On success, data is ES_RET, the message ends with the
            // posted payload, and code keeps whatever default result<object> gives it.
            if (jObj["ES_RET"]["CODE"].ToString().Equals("E"))
            {
                throw new Exception("SAP返回的信息:" + json.ToString());
            }
            result<object> re = new result<object>();
            re.data = jObj["ES_RET"];
            re.msg = "创建成功"+ postParams;
            return JsonConvert.SerializeObject(re);
        }
        catch (Exception ex)
        {
            result<object> re = new result<object>();
            re.code = 400;
            re.msg = ex.Message.ToString() + "请检查输入内容或通知相关人员";
            return JsonConvert.SerializeObject(re);
        }
    }
    [WebMethod(Description = "OAPU6/PU10采购价格协议,SAP方法名MATERIALPRICEQUERY,参数为json字符串,EKORG:采购组织,WERKS:工厂(1010为星河工厂),MATNR:物料编码,LIFNR:供应商,DATBI:日期(yyyy-MM-dd),ESOKZ:价格类型,ZSQJG:上期价格,ZZDJG:最低价格,fnNum:SAP接口RFC编码,TEST:是否为测试不填默认正式区填(string)1为测试区")]
    /// <summary>
    /// OAPU6/PU10采购价格协议,SAP方法名MATERIALPRICEQUERY
    /// </summary>
    /// <param name="strParams">参数为json字符串,EKORG:采购组织,WERKS:工厂(1010为星河工厂),MATNR:物料编码,LIFNR:供应商,DATBI:日期(yyyy-MM-dd),ESOKZ:价格类型,ZSQJG:上期价格,ZZDJG:最低价格,fnNum:SAP接口RFC编码,TEST:是否为测试不填默认正式区填(string)1为测试区</param>
    public string MATERIALPRICEQUERY(string strParams)
    {

        try
        {
            if (!strParams.StartsWith("{"))
            {
                throw new Exception("请提交创建的参数,确保其为json");
            }
            JObject jsonTask = (JObject)JsonConvert.DeserializeObject(strParams);
            // fnNum must be present and equal to ZMMFU_OA_013; anything else is refused before the
            // payload is built.
            if (JObjectToDic(jsonTask).ContainsKey("fnNum"))
            {
                if(jsonTask["fnNum"].ToString() !="ZMMFU_OA_013") {
                    throw new Exception("RFC编码错误,请咨询信息中心SAP开发人员");
                }
            }
            else
            {
                throw new Exception("请提交该SAP接口函数的RFC编码");
            }
            Dictionary<string, object> dic = new Dictionary<string, object> { };
            Dictionary<string, string> dic1 = new Dictionary<string, string>
                {
                  {"REQKEYID",""},
                  {"MESSAGEID",""},
                  {"SNDPRN",""},
                  {"RCVPRN",""},
                  {"REQUSER",""},
                  {"NOTE1",""},
                  {"NOTE2",""},
                  {"NOTE3",""},
                };
            Dictionary<string, object> dic2 = new Dictionary<string, object> { };
            // All eight fields are required, and a missing key throws while the single IT_DATA row
            // is being built. Unlike MATERIALPRICEQUERYNEW, EKORG is passed as one value, not
            // split on ';'.
            Dictionary<string, string> dic3 = new Dictionary<string, string>
            {
                { "EKORG",jsonTask["EKORG"].ToString()},
                { "WERKS",jsonTask["WERKS"].ToString()},
                { "MATNR",jsonTask["MATNR"].ToString()},
                { "LIFNR",jsonTask["LIFNR"].ToString()},
                { "DATBI",jsonTask["DATBI"].ToString()},
                { "ESOKZ",jsonTask["ESOKZ"].ToString()},
                { "ZSQJG",jsonTask["ZSQJG"].ToString()},
                { "ZZDJG",jsonTask["ZZDJG"].ToString()}
            };
            List<Dictionary<string, string>> list = new List<Dictionary<string, string>> { };
            list.Add(dic3);
            dic2.Add("item", list);
            //REQUEST参数赋值
            dic.Add("IT_DATA", dic2);
            dic.Add("IS_REQ", dic1);

            string postParams = JsonConvert.SerializeObject(dic);

            string url = "http://192.168.130.80:50000/RESTAdapter/800/OA/MATERIALPRICEQUERY";
            Dictionary<string, string> heads = new Dictionary<string, string> { };
            heads.Add("user", "OA");
            heads.Add("password", "<SAP_PASSWORD>");
            // The same TEST switch as CreateMATNR: "1" selects the test endpoint and credentials.
            if(JObjectToDic(jsonTask).ContainsKey("TEST") && jsonTask["TEST"].ToString() == "1")
            {
                url = "http://sap-test.example:50000/RESTAdapter/600/OA/MATERIALPRICEQUERY";
                heads["user"] = "Test";
                heads["password"] = "<SAP_TEST_PASSWORD>";
            }
            string json = webhttprespone.PostWebRequest(url, postParams, Encoding.GetEncoding("utf-8"), heads);
            if (!json.StartsWith("{"))
            {
                throw new Exception("SAP返回的信息:" + json.ToString());
            }
            JObject jObj = (JObject)JsonConvert.DeserializeObject(json);
            if (jObj["ES_RET"]["CODE"].ToString().Equals("E"))
            {
                throw new Exception("SAP返回的信息:" + json.ToString());
            }
            result<object> re = new result<object>();
            // The reply's IT_DATA is returned as is; no lowest price is computed here, and the
            // message ends with the posted payload.
            re.data = jObj["IT_DATA"];
            re.msg = "查询成功" + postParams;
            return JsonConvert.SerializeObject(re);
        }
        catch (Exception ex)
        {
            result<object> re = new result<object>();
            re.code = 400;
            re.msg = ex.Message.ToString() + "请检查输入内容或通知相关人员";
            return JsonConvert.SerializeObject(re);
        }
    }
    /// <summary>
    /// 修改员工紧急联系人及现居地址以及照片信息
    /// </summary>
    [WebMethod(Description = "jjlxr:紧急联系人,jjlxrgx:紧急联系人关系,xjzdz:现居住地址,base64:图片base64,empid:工号")]
    public string upEWmsg(string jjlxr, string jjlxrgx, string xjzdz, string base64, string empid)
    {
        string resultstr = "";
        try
        {
            // The photo is decoded first, so a malformed or null base64 string fails before the
            // database is touched.
            byte[] photo = System.Convert.FromBase64String(base64);
            //连接数据库
            autoLinkDataBase.Database db = new autoLinkDataBase.Database { Type = "0" };
            // Four text fields are bound as VarChar(200) and the image with its exact byte length;
            // Emp_id selects the row in h_EMP_MSTR.
            SqlParameter[] parameters = new SqlParameter[5];
            parameters[0] = db.MakeInParam("@emp_con_man", SqlDbType.VarChar, 200, jjlxr);
            parameters[1] = db.MakeInParam("@emp_con_relative", SqlDbType.VarChar, 200, jjlxrgx);
            parameters[2] = db.MakeInParam("@emp_image", SqlDbType.Image, photo.Length, photo);
            parameters[3] = db.MakeInParam("@emp_addr", SqlDbType.VarChar, 200, xjzdz);
            parameters[4] = db.MakeInParam("@Emp_id", SqlDbType.VarChar, 200, empid);
            string sql = "update h_EMP_MSTR set emp_con_man=@emp_con_man ,emp_con_relative=@emp_con_relative,emp_image=@emp_image , emp_addr=@emp_addr where Emp_id = @Emp_id ";
            // The result of the update isn't inspected, so the success message comes back whether
            // or not a row matched Emp_id.
            db.RunSql(sql, parameters, false);
            db.Close();
            result<object> re = new result<object>();
            re.data = "";
            re.msg = "更新成功";
            resultstr = JsonConvert.SerializeObject(re);
        }
        catch (Exception ex)
        {
            result<object> re = new result<object>();
            re.code = 400;
            re.msg = ex.Message.ToString() + "请检查输入内容或通知相关人员";
            resultstr = JsonConvert.SerializeObject(re);
        }
        return resultstr;
    }

    /// <summary>
    /// 微信上传图片
    /// </summary>
    [WebMethod(Description = "Name:文件名,file:文件二进制流集合(formdata格式本接口只处理单文件 多文件另行处理)")]
    public string uploadWXimg()
    {
        string result = "";
        try
        {
            // Name becomes the file name with .jpg appended, whatever the upload really is. Only
            // the first uploaded file is saved, and a request with no file throws at Files[0].
            string filename = HttpContext.Current.Request.Form["Name"];
            // Images are grouped by day of upload in WXuploadImg\yyyyMMdd under ResourceRoot, and
            // the folder is created on first use.
            string path = ResourceRoot + @"WXuploadImg\" + DateTime.Now.ToString("yyyyMMdd");
            if (!Directory.Exists(path))
            {
                Directory.CreateDirectory(path);
            }
            // ResolveUnderBase rejects names that climb out of the day's folder, such as "..\x",
            // before anything is saved.
            string fullpath = ResolveUnderBase(path, filename + ".jpg");
            HttpContext.Current.Request.Files[0].SaveAs(fullpath);
            result<object> re = new result<object>();
            // The returned address mirrors the folder layout: the day folder, then Name.jpg.
            re.data = string.Format(@"https://oa.example/resource/WXuploadImg/{0}/{1}.jpg", DateTime.Now.ToString("yyyyMMdd"), filename); 
            re.msg = "上传成功";
            result = JsonConvert.SerializeObject(re);
        }
        catch (Exception ex)
        {
            result<object> re = new result<object>();
            re.code = 400;
            re.msg = ex.Message.ToString() + "请检查输入内容或通知相关人员";
            result = JsonConvert.SerializeObject(re);
        }
        return result;
    }
    /// <summary>
    /// TEST: raw流形式上传文件
    /// </summary>
    [WebMethod(Description = "TEST")]
    public string rawTest()
    {
        try
        {
            // The body is read as raw bytes up to ContentLength and decoded as ASCII; the reply is
            // the same fixed success message whatever the content.
            byte[] hexBinary = HttpContext.Current.Request.BinaryRead(HttpContext.Current.Request.ContentLength);
            //获取body传过来的二进制字节流
            ASCIIEncoding asciiEncoder = new ASCIIEncoding();
            string inputString = asciiEncoder.GetString(hexBinary);
            result<object> re = new result<object>();
            re.data = "";
            re.msg = "上传成功";
            return JsonConvert.SerializeObject(re);
        }
        catch (Exception ex)
        {
            result<object> re = new result<object>();
            re.code = 400;
            re.msg = ex.Message.ToString() + "请检查输入内容或通知相关人员";
            return JsonConvert.SerializeObject(re);
        }
        
    }
    /// <summary>
    /// 文件上传
    /// </summary>
    [WebMethod(Description = "Name:文件名,Module:模块名(分类文件夹),file:文件二进制流集合(formdata格式本接口只处理单文件 多文件另行处理)")]
    public string uploadWebErp()
    {
        string result = "";
        try
        {
            string filename = HttpContext.Current.Request.Form["Name"];
            string module = HttpContext.Current.Request.Form["Module"];   //模块名
            #region 格式验证
            // The name must end in one of the listed extensions, compared case-insensitively:
            // "a.PDF" passes, while "a.exe" or a bare "pdf" fails. A missing Name makes IsMatch
            // throw.
            string pattern = @"^.+\.(png|jpg|jpeg|doc|docx|pdf|xls|xlsx|7z|ppt|pptx|rar|zip|txt|xml|eml)$";  //允许的文件类型
            Regex reg = new Regex(pattern, RegexOptions.IgnoreCase);
            if (!reg.IsMatch(filename))
            {
                throw new Exception("不允许上传的文件类型");
            }
            #endregion
            // An empty Module falls back to "other".
            module = (module == "" ? "other" : module);
            // The target folder is WebErpFile\<module>\yyyyMMdd. The module part is resolved under
            // WebErpFile too, so a module such as "..\x" is rejected before any folder is created,
            // while backslashes in it nest folders.
            string path = ResolveUnderBase(ResourceRoot + @"WebErpFile\", module + "\\" + DateTime.Now.ToString("yyyyMMdd"));
            if (!Directory.Exists(path))
            {
                Directory.CreateDirectory(path);
            }
            // Backslashes become '/' only after the folder is built, and only for the returned
            // address. Module "a\b" saves under WebErpFile\a\b\<day> and reports
            // .../a/b/<day>/name.
            if (module.IndexOf("\\") >= 0)
            {
                module = module.Replace('\\', '/');
            }
            // The file name is resolved under the day folder as well, so a name whose ".."
            // segments leave that folder is refused.
            string fullpath = ResolveUnderBase(path, filename);
            HttpContext.Current.Request.Files[0].SaveAs(fullpath);
            result<object> re = new result<object>();
            re.data = string.Format(@"https://oa.example/resource/WebErpFile/{2}/{0}/{1}", DateTime.Now.ToString("yyyyMMdd"), filename, module);
            re.msg = "上传成功";
            result = JsonConvert.SerializeObject(re);
        }
        catch (Exception ex)
        {
            result<object> re = new result<object>();
            re.code = 400;
            re.msg = ex.Message.ToString() + "请检查输入内容或通知相关人员";
            result = JsonConvert.SerializeObject(re);
        }
        return result;
    }
    /// <summary>
    /// ERP文件,需请求头 认证码
    /// </summary>
    [WebMethod(Description = "WEBERP:文件路径")]
    public void downloadWebErp()
    {
        try
        {
            // Authorization is checked before any input is read, and an exception from
            // checkAuthorization is reported through the catch like any other error.
            checkAuthorization();
            // urlpath comes from Request.Params, so it may arrive in the query string or the form.
            // It is relative to WebErpFile, as in <module>\<day>\a.pdf.
            string filepath = HttpContext.Current.Request.Params["urlpath"];
            if (filepath == null)
            {
                throw new Exception("在URL输入需要的文件名参数:urlpath");
            }
            string fullname = ResolveUnderBase(ResourceRoot + @"WebErpFile\", filepath);
            if (!File.Exists(fullname))
            {
                throw new Exception("文件不存在");
            }
            //流下载
            //stream读取并写到response
            using (FileStream fileStream = new FileStream(fullname, FileMode.Open, FileAccess.Read))
            {
                int i;
                // The buffer holds the whole file, so the loop normally finishes in one pass; an
                // empty file writes nothing.
                byte[] buffer = new byte[fileStream.Length];
                while ((i = fileStream.Read(buffer, 0, buffer.Length)) > 0)
                {
                    HttpContext.Current.Response.OutputStream.Write(buffer, 0, i);
                }
            }
            //文件信息
            FileInfo fileinfo = new FileInfo(fullname);
            //设置文件类型
            string pattern = @"^.+\.(\S+)+$";  
            Regex reg = new Regex(pattern, RegexOptions.IgnoreCase);
            // The MIME type is looked up from the text after the last dot, lower-cased: "a.v2.PDF"
            // gives "pdf". The download name in Content-Disposition is URL-encoded as UTF-8.
            HttpContext.Current.Response.ContentType = webhttprespone.getMimeType(reg.Match(fullname).Groups[1].Value.ToLower());
            HttpContext.Current.Response.AppendHeader("Content-Disposition", "attachment;filename=" + HttpUtility.UrlEncode(fileinfo.Name, Encoding.UTF8));
        }
        catch (Exception ex)
        {
            result<object> re = new result<object>();
            re.code = 400;
            re.msg = ex.Message.ToString() + "请检查输入内容或通知相关人员";
            // On failure, the error JSON goes to the same response, after any bytes already
            // written.
            HttpContext.Current.Response.ContentEncoding = Encoding.GetEncoding("UTF-8");
            HttpContext.Current.Response.ContentType = "application/json; charset=utf-8";
            HttpContext.Current.Response.Write(JsonConvert.SerializeObject(re));
        }
        // Response.End runs on both paths, so nothing else is written after the file bytes or the
        // JSON error.
        HttpContext.Current.Response.End();
    }
    /// <summary>
    /// 删除微信下载图片
    /// </summary>
    /// <param name="Name">文件名</param>
    [WebMethod(Description = "Name:文件名")]
    public string deleteWXimg(string Name)
    {
        string result = "";
        try
        {

            // Only the current day's upload folder is used, so an image uploaded on an earlier day
            // can't be removed through this method.
            string path = ResourceRoot + @"WXuploadImg\" + DateTime.Now.ToString("yyyyMMdd");
            string fullpath = ResolveUnderBase(path, Name + ".jpg");
            // File.Delete doesn't throw when the file is absent, so a wrong name still reports
            // success. A name that leaves the folder fails earlier, in ResolveUnderBase.
            File.Delete(fullpath);
            result<object> re = new result<object>();
            re.msg = "删除成功";
            result = JsonConvert.SerializeObject(re);
        }
        catch (Exception ex)
        {

            result<object> re = new result<object>();
            re.code = 400;
            re.msg = ex.Message.ToString() + "请检查内容或通知相关人员";
            result = JsonConvert.SerializeObject(re);
        }
        return result;
    }
    /// <summary>
    /// 删除Erp中的重名图片
    /// </summary>
    /// <param name="ModuleFile">模块名\文件名</param>
    [WebMethod(Description = "ModuleFile:模块名\\文件名")]
    public string deleteWebErp(string ModuleFile)
    {
        try
        {

            checkAuthorization();
            // ModuleFile is relative to WebErpFile, matching the module\day\name layout
            // uploadWebErp creates, and checkAuthorization runs before anything is resolved or
            // deleted.
            string fullpath = ResolveUnderBase(ResourceRoot + @"WebErpFile\", ModuleFile);
            File.Delete(fullpath);
            result<object> re = new result<object>();
            re.msg = "删除成功";
            return JsonConvert.SerializeObject(re);
        }
        catch (Exception ex)
        {

            result<object> re = new result<object>();
            re.code = 400;
            re.msg = ex.Message.ToString() + "请检查内容或通知相关人员";
            return JsonConvert.SerializeObject(re);
        }
    }
    /// <summary>
    /// 资源根目录：appSettings 的 ResourceRoot（相对路径按当前目录），未设置时为 D:\web_serverce\cynotix4.0\resource\
    /// </summary>
    private static string ResourceRoot
    {
        get
        {
            // The setting is read on every access, and GetFullPath resolves a relative setting
            // against the process's current directory. Callers append folder names directly, so a
            // configured value needs a trailing separator for those names to become subfolders.
            string root = System.Configuration.ConfigurationManager.AppSettings["ResourceRoot"];
            return root == null ? @"D:\web_serverce\cynotix4.0\resource\" : Path.GetFullPath(root);
        }
    }
    /// <summary>
    /// 将相对路径解析到基础目录下,路径超出基础目录时抛出异常
    /// </summary>
    private static string ResolveUnderBase(string baseDir, string relative)
    {
        // The base is normalized and given a trailing separator so that the prefix test matches
        // whole folder names only. With base C:\r, the path C:\rx\f fails because C:\r\ isn't its
        // prefix.
        string root = Path.GetFullPath(baseDir);
        if (!root.EndsWith(Path.DirectorySeparatorChar.ToString()))
        {
            root += Path.DirectorySeparatorChar;
        }
        // GetFullPath collapses "." and ".." after joining, so the check sees the real target.
        // "a\..\..\x" under C:\r\ becomes C:\x and is rejected, while "a\b.txt" becomes
        // C:\r\a\b.txt.
        string full = Path.GetFullPath(root + (relative ?? ""));
        // The comparison ignores case. A null or empty relative resolves to the base itself and
        // fails the length test, so callers can never address the base folder directly.
        if (!full.StartsWith(root, StringComparison.OrdinalIgnoreCase) || full.Length == root.Length)
        {
            throw new Exception("文件路径无效");
        }
        return full;
    }
}
