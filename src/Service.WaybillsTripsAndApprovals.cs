/*
 * Bridges internal approval and waybill events to outside HTTP services. Each web method validates
 * or looks up its input, builds a JSON request with Newtonsoft and posts it through the shared
 * webhttprespone helper. It then checks the reply and wraps the outcome in a result<object> with
 * code 200 or 400. Database lookups and logging use Database objects whose Type picks the
 * connection, with parameters from MakeInParam executed by RunSql. The waybill method returns its
 * JSON string, while the trip and approval methods return void and write JSON straight into
 * Context.Response. The helper's ContentType and header are set right before each PostWebRequest,
 * because the request is built from them at that call.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Web;
using System.Web.Services;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;
using autoLinkDataBase;
using System.Data;
using System.Text;
using System.Security.Cryptography;
using System.Data.SqlClient;
using System.Data.OleDb;
using System.Data.SqlTypes;


public partial class Service : System.Web.Services.WebService
{
    #region <<sap承运商运单系统 对接方法>>
    /// <summary>
    /// Confirms receipt of a waybill by posting its number and the current server time to the
    /// ZINVOICE endpoint. Only if the reply's ES_RET.CODE is not "E" is the signing logged to
    /// KDLog. Every failure, from input checks, the remote call or the database, comes back as a
    /// serialized result with code 400, so callers get JSON and never an exception.
    /// </summary>
    [WebMethod(Description = "SAP运单签收接口")]
    public string updateSAPYDH(string ZYDH, string name, string company, string openid,string RFC)
    {
        try
        {
            //空值判断
            if (ZYDH == "")
            { throw new Exception("对应运单号不为空"); }
            // RFC works as a fixed gate: any value other than the exact, case-sensitive string
            // ZSDFU_OA_09 is rejected before any network call is made.
            if (RFC != "ZSDFU_OA_09")
            {
                throw new Exception("输入正确的RFC编码");
            }
            //获取当前客户端时间
            DateTime currentTime = DateTime.Now;
            // The same ZPODT string is sent to the remote service and later stored in KDLog, so
            // both records carry an identical server-clock timestamp in yyyy-MM-dd HH:mm:ss form.
            string ZPODT = currentTime.ToString("yyyy-MM-dd HH:mm:ss");
            //获取sap接口地址
            string url = string.Format("{0}/ZINVOICE", SAPURL);
            //拼接账号和密码
            string authstr = Convert.ToBase64String(Encoding.GetEncoding("UTF-8").GetBytes(string.Format("{0}:{1}", SAPUSER, SAPPASSWORD).ToCharArray()));
            string responeJson = "";
            JObject responeJobj = new JObject();
            //字段封装
            Dictionary<string, object> DicRequest = new Dictionary<string, object>();
            //请求key
            Dictionary<string, string> DicReqKey = new Dictionary<string, string>();
            // All eight request-key fields are sent as empty strings; they are still serialized,
            // so IS_REQ always contains every key.
            DicReqKey.Add("REQKEYID", "");  //请求编号
            DicReqKey.Add("MESSAGEID", "");
            DicReqKey.Add("SNDPRN", "");
            DicReqKey.Add("RCVPRN", "");
            DicReqKey.Add("REQUSER", "");
            DicReqKey.Add("NOTE1", "");
            DicReqKey.Add("NOTE2", "");
            DicReqKey.Add("NOTE3", "");
            Dictionary<string, object> DicItem = new Dictionary<string, object>();   //对应请求相关数据
            Dictionary<string, string> DicitemData = new Dictionary<string, string>();
            DicitemData.Add("ZYDH", ZYDH);  //对应运单
            DicitemData.Add("ZPODT", ZPODT);  //签收日期
            // The nesting produces {"IT_DATA":{"item":[{"ZYDH":...,"ZPODT":...}]},"IS_REQ":{...}},
            // so a single waybill is still wrapped in a one-element item list.
            List<Dictionary<string, string>> DicitemList = new List<Dictionary<string, string>>();  //对应请求数据列表
            DicitemList.Add(DicitemData);
            DicItem.Add("item", DicitemList);
            DicRequest.Add("IT_DATA", DicItem);  //对应请求数据集合
            DicRequest.Add("IS_REQ", DicReqKey);     //请求KEY
            // 字段转换json
            string requestJson = JsonConvert.SerializeObject(DicRequest);
            // This inner try covers only the HTTP call and parsing. Transport errors, unparsable
            // text, or a reply that is a JSON array (which fails the JObject cast) are re-thrown
            // with a prefix before reaching the outer handler.
            try
            {
                webhttprespone.ContentType = "application/json;charset=UTF-8";      //可防止中文内容乱码问题
                // Basic authentication: the header value is the Base64 of user:password encoded as
                // UTF-8 bytes.
                webhttprespone.header.Add("Authorization", "Basic " + authstr);
                responeJson = webhttprespone.PostWebRequest(url, requestJson, Encoding.UTF8);
                responeJobj = (JObject)JsonConvert.DeserializeObject(responeJson);
            }
            catch (Exception ex)
            {
                throw new Exception("SAP返回的信息:" + ex.Message);
            }
            // Only CODE "E" counts as failure; any other code, including an empty one, leads to
            // logging and success. If ES_RET is absent the indexer yields null and the chained
            // access throws, which the outer catch turns into a 400.
            if (responeJobj["ES_RET"]["CODE"].ToString().Equals("E"))
            {
                //SAP返回的错误提示
                throw new Exception(responeJobj["ES_RET"]["MSG"].ToString());
            }
            else
            {
                //记录签收情况到签收记录表
                Database myConn = new Database();
                myConn.Type = "19";   //oa节点
                SqlParameter[] paramsKDLog = new SqlParameter[]
                {
                 myConn.MakeInParam("@openid",SqlDbType.VarChar,50,openid),
                 myConn.MakeInParam("@company",SqlDbType.VarChar,50,company),
                 myConn.MakeInParam("@ZYDH",SqlDbType.VarChar,50,ZYDH),
                 myConn.MakeInParam("@ZPODT",SqlDbType.VarChar,50,ZPODT),
                 myConn.MakeInParam("@name",SqlDbType.VarChar,50,name)
                };
                // The insert runs only after the remote side accepted the signing. If the insert
                // fails, the caller still gets 400 even though the remote signing has already gone
                // through.
                string sqlKDLog = string.Format("INSERT into KDLog(openid,company,ZYDH,ZPODT,name) VALUES(@openid,@company,@ZYDH,@ZPODT,@name)");
                myConn.RunSql(sqlKDLog, paramsKDLog);
                myConn.Close();
                result<object> mydata = new result<object>();
                // The whole parsed reply is returned as data, not just its ES_RET part.
                mydata.data = responeJobj;
                mydata.code = 200;
                mydata.msg = "签收成功";
                return JsonConvert.SerializeObject(mydata);
            }
        }
        catch (Exception ex)
        {
            // data holds the raw exception text, while msg stays a fixed sentence for the user.
            result<object> myerr = new result<object>();
            myerr.code = 400;
            myerr.data = ex.Message;
            myerr.msg = "签收失败,请检查输入内容或通知相关人员";
            return JsonConvert.SerializeObject(myerr);
        }
    }
    #endregion

    /// <summary>
    /// HR1EKP的出差申请数据下发至费控平台
    /// </summary>
    /// <param name="approvalNumber">出差申请单号</param>
    [WebMethod(Description = "HR1出差申请下发费控平台")]
    public void sumitFKHR1(string approvalNumber,string employeeID, string remark, string arriveCityName, string scheduleList, string PassengerList, string travelLimit)
    {
        // Sends a trip application to the TripModify service. The caller passes the schedule and
        // passenger lists as JSON array strings. From them the method derives the start date, end
        // date and departure city, then signs and posts the request. It writes the result JSON
        // directly to the HTTP response instead of returning it.
        try
        {
        #region 获取Token
        //公共
        JObject ReqObj = new JObject();
        // The timestamp appears both in the body and inside the signature, so it is computed once
        // and reused. A second DateTime.Now for either place could differ and make the signature
        // not match.
        string timestamp = DateTime.Now.ToString("yyyy-MM-dd HH:mm:ss");
        ReqObj.Add("timestamp", timestamp);
        ReqObj.Add("compid", compid);
        ReqObj.Add("account", account);
        ReqObj.Add("service", "FCAPPLY_OUTAPI_TripModify");
        ReqObj.Add("responseType", "2");
        ReqObj.Add("signType", "MD5");
        // sign is the MD5 helper's output over account, timestamp and key concatenated in that
        // order with no separators; compid, account and key are members set outside this method.
        string sign = GetMD5(account + timestamp + key);
        ReqObj.Add("sign", sign);
        #endregion

        #region 数据下发
            JObject data = new JObject();
            data.Add("approvalNumber", approvalNumber);
            data.Add("opCode", "1");
            data.Add("status", "1");
            data.Add("employeeID", employeeID);
            data.Add("remark", remark);
            //取得行程
            JArray jArray_schedule = (JArray)JsonConvert.DeserializeObject(scheduleList);
            JArray jArray_passenger = (JArray)JsonConvert.DeserializeObject(PassengerList);
            // ccrqs comes from the first leg's startDate and ccrqz from the last leg's startDate,
            // so the order of scheduleList matters. For legs A, B, C the range is A.startDate to
            // C.startDate. An empty schedule throws on index 0.
            data.Add("ccrqs", jArray_schedule[0]["startDate"].ToString());
            data.Add("ccrqz", jArray_schedule[jArray_schedule.Count - 1]["startDate"].ToString());
            data.Add("startCityName", jArray_schedule[0]["startCityName"].ToString());
            // The arrival city is taken from the parameter, not from the last leg of the schedule.
            data.Add("arriveCityName", arriveCityName);
            data.Add("scheduleList", jArray_schedule);
            data.Add("PassengerList", jArray_passenger);
            //出差等级
            if(travelLimit != "0")
            {
                // Level 7 is always included: travelLimit "3" becomes "3,7", while "0" sends only
                // "7". Any other value, even an empty string, gets ",7" appended.
                data.Add("travelLimit", travelLimit + ",7");
            }
            else
            {
                data.Add("travelLimit", "7");
            }
            ReqObj.Add("data", data);
            #endregion
            #region <<接口_费控平台OA系统出差下发>>
            //接口上传
            string url = System.Configuration.ConfigurationManager.AppSettings["TripModifyUrl"] ?? "https://xlz.easyfees.cn/fcopen/fcoutapi/FCAPPLY_OUTAPI_TripModify";
            string responeJson = "";
            JObject responeJobj = new JObject();
            string requestJson = JsonConvert.SerializeObject(ReqObj);
            webhttprespone.ContentType = "application/json;charset=UTF-8";      //可防止中文内容乱码问题
            responeJson = webhttprespone.PostWebRequest(url, requestJson, Encoding.UTF8);
            // A reply that does not start with an opening brace is treated as a plain-text error,
            // and its whole body becomes the message. Leading whitespace before the brace also
            // counts as non-JSON here.
            if (!responeJson.StartsWith("{"))
            {
                //费控平台返回的错误提示
                throw new Exception(responeJson);
            }
            responeJobj = (JObject)JsonConvert.DeserializeObject(responeJson);
            // Newtonsoft renders a boolean false as "False", so this comparison matches a JSON
            // false success flag. If the success key is missing, the chained ToString throws and
            // the request lands in the catch.
            if (responeJobj["success"].ToString().Equals("False"))
            {
                //费控平台返回的错误提示
                throw new Exception(responeJobj["message"].ToString());
            }
            else
            {
                result<object> mydata = new result<object>();
                // data is the raw response string, so it is serialized as a quoted JSON string
                // inside the result, not as a nested object.
                mydata.data = responeJson;
                mydata.code = 200;
                mydata.msg = "下发成功";
                string Data = JsonConvert.SerializeObject(mydata);
                // Because the method returns void and writes the JSON itself, the web service
                // framework adds no SOAP or XML wrapper around the body.
                Context.Response.ContentEncoding = Encoding.GetEncoding("UTF-8");
                Context.Response.ContentType = "application/json; charset=utf-8";
                Context.Response.Write(Data);
            }
            #endregion
        }
        catch (Exception ex)
        {
            result<object> myerr = new result<object>();
            myerr.code = 400;
            myerr.data = ex.Message;
            // On failure both msg and data carry the same exception text.
            myerr.msg = ex.Message;
            string Data = JsonConvert.SerializeObject(myerr);
            Context.Response.ContentEncoding = Encoding.GetEncoding("UTF-8");
            Context.Response.ContentType = "application/json; charset=utf-8";
            Context.Response.Write(Data);
        }
        // Response.End sits after the try/catch, so the abort it raises to stop the request is not
        // caught by the handler above and written as a second error body.
        Context.Response.End();
    }

    /// <summary>
    /// HR1的出差申请数据下发至合作方
    /// </summary>
    /// <param name="approvalNumber">出差申请单号</param>
    [WebMethod(Description = "HR1出差申请数据下发至合作方")]
    public void sumitSHFKHR1(string approvalNumber)
    {
        // Reads a trip application by approval number from the form database and forwards its
        // header, travelers, schedule and costs to a partner endpoint, writing the result JSON to
        // the response. checkAuthorization runs first, so if it throws, the error is written as a
        // 400 before any query or outbound call.
        try
        {
            //验证OA的token
            checkAuthorization();
            #region 出差数据查询
            Database myConn = new Database();
            myConn.Type = "11";
            #pragma warning disable CA2100 // Review SQL queries for security vulnerabilities
            // The batch returns three result sets in a fixed order: header, travelers, schedule.
            // Each set is a UNION ALL over two form tables. One table is matched on its own
            // application-number column, the other through km_review_main.fd_number, so the number
            // can be found in either. entertain_cost is a constant '0' for the second table.
            string sql = @"select * from(
                            SELECT
	                            H.fd_gongSiDaiMa as company_code,
	                            chuchai.fd_name as submitter,
	                            H.fd_suoShuShiYeBu as belong_dept,
	                            daidui.fd_name as leader,
	                            H.fd_shenQingRiQi as apply_date,
	                            dep.fd_name as leader_belong_dept,
	                            H.fd_chuChaShiYou as business_reason,
	                            H.fd_shiFuZuoYeYuan as is_operator,
	                            H.fd_jiaoTongGongJu as vehicle,
	                            fd_JiaoTongFei as traffic_cost,
	                            fd_ZhuSuFei as accommodation_cost,
	                            fd_ZhaoDaiFei as entertain_cost,
	                            fd_chuChaBuTie as business_subsidy,
	                            fd_QiTafei as other_cost,
	                            fd_HeJi as total_cost
                            FROM
	                            ekp_ChuChaiShenQing H
	                            LEFT JOIN sys_org_element dep ON H.fd_buMenXuanZeKuang = dep.fd_id 
	                            LEFT JOIN sys_org_element chuchai ON H.fd_ChuChaiID = chuchai.fd_id 
	                            LEFT JOIN sys_org_element daidui ON H.fd_daiDuiRen = daidui.fd_id 
                            WHERE
	                            fd_shenQingDanHao = @approvalNumber
                            union all
                            SELECT
	                            H.fd_3a6d3b6a159d38 as company_code,	--公司代码
	                            chuchai.fd_name as submitter,		--	出差人
	                            H.fd_3c77a1810ab30c as belong_dept,	--
	                            daidui.fd_name as leader,			--
	                            H.fd_3c77a1fe3b794a as apply_date,	--申请日期
	                            dep.fd_name as leader_belong_dept,
	                            H.fd_3b8b678c356dca as business_reason,
	                            H.fd_3c90c76320e47e as is_operator,
	                            H.fd_3352aa8d517eac as vehicle,
	                            fd_32fbb302956d12 as traffic_cost,
	                            fd_32fbb33becc514 as accommodation_cost,
	                            '0' as entertain_cost,
	                            fd_32fbb4c09864c6 as business_subsidy,
	                            fd_32fbb54c2e54fc as other_cost,
	                            fd_32fbb58e9bb84e as total_cost
                            FROM
	                            ekp_19107c9e09daa0196c47 H
								inner join km_review_main a on h.fd_id = a.fd_id
	                            LEFT JOIN sys_org_element dep ON H.fd_3c08cea1ce495e = dep.fd_id 
	                            LEFT JOIN sys_org_element chuchai ON H.fd_3300fe44008bb2 = chuchai.fd_id 
	                            LEFT JOIN sys_org_element daidui ON H.fd_3d16557b48c4a2 = daidui.fd_id 
                            WHERE
	                            a.fd_number = @approvalNumber
                            ) z
                            --- 出差人员
                            select * from (
                            SELECT
	                            D1.fd_chuChaRenYuanGongHao as traveler_code,
	                            D1.fd_chuChaRenYuanXingMing as traveler_name,
	                            D1.fd_shouJiHao  as telephone
                            FROM
	                            ekp_ChuChaiShenQingD1 D1
	                            LEFT JOIN ekp_ChuChaiShenQing H ON D1.fd_parent_id  = H.fd_id 
                            WHERE
	                            fd_shenQingDanHao = @approvalNumber
                            union all
                            SELECT
	                            D1.fd_3c5f490e92c35c as traveler_code,
	                            D1.fd_3301257d72d556 as traveler_name,
	                            D1.fd_3af9f2437c7c58  as telephone
                            FROM
	                            ekp_19107c9e09db0c97402a D1
	                            LEFT JOIN ekp_19107c9e09daa0196c47 H ON D1.fd_parent_id  = H.fd_id 
								inner join km_review_main a on h.fd_id = a.fd_id
                            WHERE
	                            a.fd_number = @approvalNumber
                            )z
                            --- 出差行程
                            select * from (
                            SELECT
	                            D2.fd_chuFaChengShi as from_city,
	                            D2.fd_daoDaChengShi as target_city,
	                            D2.fd_chuFaRiQi as from_date,
	                            D2.fd_daoDaRiQi as target_date,
	                            D2.fd_zhuSuChengShi as stay_city
                            FROM
	                            ekp_ChuChaiShenQingD2 D2
	                            LEFT JOIN ekp_ChuChaiShenQing H ON D2.fd_parent_id  = H.fd_id 
                            WHERE
	                            fd_shenQingDanHao = @approvalNumber 
                            union all
                            SELECT
	                            D2.fd_3c667bdaa13e18 as from_city,
	                            D2.fd_3c5f49aa0683be as target_city,
	                            D2.fd_3c5f4a2d23372e as from_date,
	                            D2.fd_3c5f4a2ec8f704 as target_date,
	                            D2.fd_3c667c94f2ea38 as stay_city
                            FROM
	                            ekp_19107c9e09ea9a7c84a7 D2
	                            LEFT JOIN ekp_19107c9e09daa0196c47 H ON D2.fd_parent_id  = H.fd_id 
								inner join km_review_main a on h.fd_id = a.fd_id
                            WHERE
	                            a.fd_number =  @approvalNumber 
                            ) z";
            SqlParameter[] paramsOA = new SqlParameter[]
            {
                myConn.MakeInParam("@approvalNumber",SqlDbType.VarChar,50,approvalNumber),
            };
            #pragma warning restore CA2100 // Review SQL queries for security vulnerabilities
            DataSet ds = new DataSet();
            // RunSql fills the DataSet with one DataTable per SELECT in the batch, which is what
            // the Tables[0..2] indexing below depends on.
            myConn.RunSql(sql, paramsOA, ref ds, false);
            myConn.Close();
            #endregion
            #region <<合作方接口>>
            // Header fields are read from Rows[0] only. An approval number with no header row
            // throws on the first Rows[0] access and is reported as 400. If both union branches
            // match, the second header row is ignored.
            DataTable ekpData = ds.Tables[0];
            DataTable traveler = ds.Tables[1];
            DataTable schedule = ds.Tables[2];
            JObject data = new JObject();
            data.Add("approvalNumber", approvalNumber);
            data.Add("company_code", ekpData.Rows[0]["company_code"].ToString());
            data.Add("submitter", ekpData.Rows[0]["submitter"].ToString());
            data.Add("belong_dept", ekpData.Rows[0]["belong_dept"].ToString());
            data.Add("leader", ekpData.Rows[0]["leader"].ToString());
            data.Add("apply_date", ekpData.Rows[0]["apply_date"].ToString());
            data.Add("leader_belong_dept", ekpData.Rows[0]["leader_belong_dept"].ToString());
            data.Add("business_reason", ekpData.Rows[0]["business_reason"].ToString());
            data.Add("is_operator", ekpData.Rows[0]["is_operator"].ToString());
            data.Add("vehicle", ekpData.Rows[0]["vehicle"].ToString());
            //出差人员JsonArray
            var traveler_item = new JArray();
            // Each traveler row becomes one passengerList entry; with no rows the array is simply
            // empty and the request still goes out.
            foreach (DataRow dr in traveler.Rows)
            {
                JObject tra_item = new JObject();
                tra_item.Add("traveler_code", dr["traveler_code"].ToString());
                tra_item.Add("traveler_name", dr["traveler_name"].ToString());
                tra_item.Add("telephone", dr["telephone"].ToString());
                traveler_item.Add(tra_item);
            }
            data.Add("passengerList", traveler_item);

            //出差行程JsonArray
            var schedule_item = new JArray();
            // Schedule rows map one-to-one to scheduleList entries in the order the query returns
            // them; an empty result gives an empty array.
            foreach (DataRow dr in schedule.Rows)
            {
                JObject sch_item = new JObject();
                sch_item.Add("from_city", dr["from_city"].ToString());
                sch_item.Add("target_city", dr["target_city"].ToString());
                sch_item.Add("from_date", dr["from_date"].ToString());
                sch_item.Add("target_date", dr["target_date"].ToString());
                sch_item.Add("stay_city", dr["stay_city"].ToString());
                schedule_item.Add(sch_item);
            }
            data.Add("scheduleList", schedule_item);
            // Costs are sent as strings via ToString; a database NULL arrives as DBNull, whose
            // ToString is an empty string, not "0".
            data.Add("traffic_cost", ekpData.Rows[0]["traffic_cost"].ToString());
            data.Add("accommodation_cost", ekpData.Rows[0]["accommodation_cost"].ToString());
            data.Add("entertain_cost", ekpData.Rows[0]["entertain_cost"].ToString());
            data.Add("business_subsidy", ekpData.Rows[0]["business_subsidy"].ToString());
            data.Add("other_cost", ekpData.Rows[0]["other_cost"].ToString());
            data.Add("total_cost", ekpData.Rows[0]["total_cost"].ToString());

            //接口上传
            string url = string.Format("http://mes.partner.example:30080/prod-api/third/oa/push/addBusinessTrip");
            string responeJson = "";
            JObject responeJobj = new JObject();
            string requestJson = JsonConvert.SerializeObject(data);
            webhttprespone.ContentType = "application/json;charset=UTF-8";      //可防止中文内容乱码问题
            //增加token
            webhttprespone.header.Add("token", "YOUR_API_TOKEN");
            responeJson = webhttprespone.PostWebRequest(url, requestJson, Encoding.UTF8);
            // A reply that does not start with an opening brace is passed through unchanged as the
            // error text.
            if (!responeJson.StartsWith("{"))
            {
                //合作方接口返回的错误提示
                throw new Exception(responeJson);
            }
            responeJobj = (JObject)JsonConvert.DeserializeObject(responeJson);
            // Only the code value "400" is treated as failure; every other code value falls
            // through to the success branch. A missing code key throws and lands in the catch.
            if (responeJobj["code"].ToString().Equals("400"))
            {
                //合作方接口返回的错误提示
                throw new Exception("合作方接口返回的错误:" + responeJobj["msg"].ToString());
            }
            else
            {
                result<object> mydata = new result<object>();
                // Success returns the payload that was sent, not the partner's reply.
                mydata.data = data;
                mydata.code = 200;
                mydata.msg = "下发成功";
            
                string Data = JsonConvert.SerializeObject(mydata);
                Context.Response.ContentEncoding = Encoding.GetEncoding("UTF-8");
                Context.Response.ContentType = "application/json; charset=utf-8";
                Context.Response.Write(Data);
            }
            #endregion
        }
        catch (Exception ex)
        {
            result<object> myerr = new result<object>();
            myerr.code = 400;
            myerr.data = ex.Message;
            myerr.msg = ex.Message;
            string Data = JsonConvert.SerializeObject(myerr);
            Context.Response.ContentEncoding = Encoding.GetEncoding("UTF-8");
            Context.Response.ContentType = "application/json; charset=utf-8";
            Context.Response.Write(Data);
        }
        // As in the other trip method, ending the response after the try/catch keeps the
        // end-of-request abort out of the error handler.
        Context.Response.End();
    }


    #region<<获取登陆账号>>
    /// <summary>
    /// Base64-decodes the token, drops its first 20 and last 20 bytes, and decodes the middle with
    /// the system default code page. For example, a 64-byte token yields bytes 20 to 43 as a
    /// 24-byte name. A token shorter than 40 bytes gives a negative array length and throws, and
    /// invalid Base64 throws FormatException.
    /// </summary>
    public string GetLoginName(string ltpaToken)
    {
        byte[] bt = Convert.FromBase64String(ltpaToken);
        int len = bt.Length;
        byte[] dest = new byte[len - 20 - 20];
        for (int i = 20; i < len - 20; i++)
        {
            dest[i - 20] = bt[i];
        }
        return System.Text.Encoding.Default.GetString(dest);
    }
    #endregion


    /// <summary>
    /// Relays one gift-approval step to the asset service. The approver's login name is decoded
    /// from the token. Two lookups turn that name into a display name and turn fd_id into the
    /// review's fd_number, which is sent as code. Both the success and the error path write the
    /// result JSON to the response.
    /// </summary>
    [WebMethod(Description = "礼品审批回传供OA的JSP调用,用户信息传ltpaToken")]
    public void getApprovalProgressFromOaltpaToken(string nodeName, string approvalResult, string approvalOpinion, string approvalTime, string ltpaToken,string fd_id)
    {
        string responeStr = "";
        var myConn = new Database();
        myConn.Type = "87";
        try
        {
            var approvalUserId = GetLoginName(ltpaToken);
            //审批人姓名
            var dt1 = new DataTable();
            var dt2 = new DataTable();
            var dataSet = new DataSet();
            // Both SELECTs run as one batch, so Tables[0] holds the approver name and Tables[1]
            // holds the document number, in that order.
            string sql = string.Format(@"
                SELECT fd_name from sys_org_person p left join sys_org_element e  on e.fd_id = p.fd_id where p.fd_login_name =  @fd_login_name 
                SELECT fd_number FROM [dbo].[km_review_main] WHERE [fd_id] = @fd_id   
            ");
            SqlParameter[] paramsOA = new SqlParameter[]
            {
                    myConn.MakeInParam("@fd_login_name",SqlDbType.VarChar,50,approvalUserId),
                    myConn.MakeInParam("@fd_id",SqlDbType.VarChar,50,fd_id),
            };
            myConn.RunSql(sql, paramsOA, ref dataSet, false);
            dt1 = dataSet.Tables[0];
            dt2 = dataSet.Tables[1];
            //data对象
            JArray jArray = new JArray();
            //jobj
            JObject jsonObj = new JObject();
            // Rows[0] is read without a count check, so an unknown fd_id or login name throws here
            // and is reported as 400 instead of sending a partial record.
            jsonObj.Add("code",dt2.Rows[0]["fd_number"].ToString());
            jsonObj.Add("nodeName", nodeName);
            jsonObj.Add("approvalUserId", approvalUserId);
            jsonObj.Add("approvalResult", approvalResult);
            jsonObj.Add("approvalOpinion", approvalOpinion);
            jsonObj.Add("approvalTime", approvalTime);
            jsonObj.Add("approvalUserName", dt1.Rows[0]["fd_name"].ToString());
            // The service receives a JSON array holding exactly one approval object.
            jArray.Add(jsonObj);
            //正式环境URL
            string url = System.Configuration.ConfigurationManager.AppSettings["AssetApprovalProgressUrl"] ?? "https://asset-api.corp.example/giftRecord/getApprovalProgressFromOa";
            string json = "";
            JObject jObj = new JObject();
            //转换为字符串
            string requestJson = JsonConvert.SerializeObject(jArray);
            webhttprespone.ContentType = "application/json;charset=UTF-8";      //可防止中文内容乱码问题
            json = webhttprespone.PostWebRequest(url, requestJson, Encoding.UTF8);
            if (!json.StartsWith("{"))
            {
                //其他非APP返回的错误提示
                throw new Exception(json);
            }
            jObj = (JObject)JsonConvert.DeserializeObject(json);
            // Success requires code to be exactly "200". This service's error text is read from
            // the message key, unlike the partner trip endpoint, which uses msg.
            if (!jObj["code"].ToString().Equals("200"))
            {
                //APP返回的错误提示
                throw new Exception("合作方接口返回的错误:" + jObj["message"].ToString());
            }
            else
            {
                //成功
                result<object> mydata = new result<object>();
                mydata.msg = "下发成功";
                // data is the service's raw reply string, returned unparsed inside the result.
                mydata.data = json;
                mydata.code = 200;
                responeStr = JsonConvert.SerializeObject(mydata);
            }
        }
        catch (Exception ex)
        {
            result<object> myerr = new result<object>();
            myerr.code = 400;
            // On error, msg gets the exception text plus a fixed hint and data stays null.
            myerr.msg = ex.Message.ToString() + ",请检查输入内容或通知相关人员";
            responeStr = JsonConvert.SerializeObject(myerr);
        }
        // The body is written once after the try/catch, so exactly one of the two serialized
        // results reaches the client.
        Context.Response.ContentEncoding = Encoding.GetEncoding("UTF-8");
        Context.Response.ContentType = "application/json; charset=utf-8";
        Context.Response.Write(responeStr);
    }

    #region<<资产记录卡接口>>
    /// <summary>
    /// Follows the same flow as the gift-approval relay, but the caller passes the login name and
    /// the document number directly. So there is no token decoding and no km_review_main lookup.
    /// approvalTime is the server's current time, not a value from the caller.
    /// </summary>
    [WebMethod(Description = "PR1 WH10 IT5回传下发")]
    public void getRecordFromOa(string nodeName, string approvalResult, string approvalOpinion, string Userid, string fd_number)
    {
        string responeStr = "";
        var myConn = new Database();
        myConn.Type = "87";
        try
        {
            //审批人姓名
            var dt1 = new DataTable();
            var dataSet = new DataSet();
            // Only the approver's display name is looked up; the document number is trusted as
            // given and sent as code.
            string sql = string.Format(@"
                SELECT fd_name from sys_org_person p left join sys_org_element e  on e.fd_id = p.fd_id where p.fd_login_name =  @fd_login_name 
            ");
            SqlParameter[] paramsOA = new SqlParameter[]
            {
                    myConn.MakeInParam("@fd_login_name",SqlDbType.VarChar,50,Userid),
            };
            myConn.RunSql(sql, paramsOA, ref dataSet, false);
            dt1 = dataSet.Tables[0];
            //data对象
            JArray jArray = new JArray();
            //jobj
            JObject jsonObj = new JObject();
            jsonObj.Add("code", fd_number);
            jsonObj.Add("nodeName", nodeName);
            jsonObj.Add("approvalUserId", Userid);
            jsonObj.Add("approvalResult", approvalResult);
            jsonObj.Add("approvalOpinion", approvalOpinion);
            jsonObj.Add("approvalTime", System.DateTime.Now.ToString("yyyy-MM-dd HH:mm:ss"));
            // A login name with no matching person row makes Rows[0] throw, so nothing is posted
            // and a 400 is written.
            jsonObj.Add("approvalUserName", dt1.Rows[0]["fd_name"].ToString());

            jArray.Add(jsonObj);
            //正式环境URL

            string url = string.Format("http://172.30.23.62:3080/assetRecordOa/getRecordFromOa");
            string json = "";
            JObject jObj = new JObject();
            //转换为字符串
            string requestJson = JsonConvert.SerializeObject(jArray);
            webhttprespone.ContentType = "application/json;charset=UTF-8";      //可防止中文内容乱码问题
            json = webhttprespone.PostWebRequest(url, requestJson, Encoding.UTF8);
            if (!json.StartsWith("{"))
            {
                //其他非APP返回的错误提示
                throw new Exception(json);
            }
            jObj = (JObject)JsonConvert.DeserializeObject(json);
            // As with the gift relay, only a code of exactly "200" counts as success, and errors
            // are read from the message key.
            if (!jObj["code"].ToString().Equals("200"))
            {
                //APP返回的错误提示
                throw new Exception("合作方接口返回的错误:" + jObj["message"].ToString());
            }
            else
            {
                //成功
                result<object> mydata = new result<object>();
                mydata.msg = "下发成功";
                mydata.data = json;
                mydata.code = 200;
                responeStr = JsonConvert.SerializeObject(mydata);
            }
        }
        catch (Exception ex)
        {
            result<object> myerr = new result<object>();
            myerr.code = 400;
            // Error replies carry the message with a fixed hint appended and leave data null.
            myerr.msg = ex.Message.ToString() + ",请检查输入内容或通知相关人员";
            responeStr = JsonConvert.SerializeObject(myerr);
        }
        // A single write after the try/catch means the client always gets exactly one result body,
        // success or error.
        Context.Response.ContentEncoding = Encoding.GetEncoding("UTF-8");
        Context.Response.ContentType = "application/json; charset=utf-8";
        Context.Response.Write(responeStr);
    }
    #endregion


}
