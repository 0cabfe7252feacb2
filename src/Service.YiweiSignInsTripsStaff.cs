/*
 * Handles three POST endpoints on the partial Service web service. Each reads the raw request body
 * as UTF-8 JSON into a dictionary and passes Company to YwType. When YwType returns a non-empty
 * string, it points a Database instance at that type and works there. SignInAll sends punch
 * corrections through the SignIn procedure, CHUCHAI turns a date range of scheduled shifts into
 * punch rows in H_td, and Get_EmpMstr returns employee master rows, each with an fd_id looked up
 * in the database of type "87". Every endpoint writes a result dictionary with IsSuccess, msg and
 * data as UTF-8 JSON and ends the response; an empty YwType result counts as success with no data.
 */
using System;
using System.Collections.Generic;
using System.Web;
using System.Web.Services;
using System.Text;
using System.Data;
using System.Data.SqlClient;
using System.IO;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;
using autoLinkDataBase;


public partial class Service : System.Web.Services.WebService
{
    /// <summary>
    /// Needs Company, emp_id and a Data array, and takes an optional fd_number shared by all
    /// entries. Each Data entry whose IsSu is 0 is written through SignIn, and its outcome is added
    /// to Data in order. A failing entry marks the whole call N, but the loop goes on. A missing
    /// required field throws instead, so resule becomes -1; results for entries already handled are
    /// still returned.
    /// </summary>
    [WebMethod(Description = "OA补卡数据   待写")]
    public string SignInAll()
    {
        // json first holds the request body and is later reused for the response text.
        string json = "";
        Dictionary<string, object> result = new Dictionary<string, object>(); ;
        List<Dictionary<string, object>> DataList = new List<Dictionary<string, object>>();
        string IsSuccess = "Y";
        // resule stays 0 unless the outer catch runs, which separates request-level failure from
        // per-entry failure.
        int resule = 0;
        string msg = "";
        try
        {
            // The whole body is read with one Read call into a buffer sized from the stream
            // length.
            Stream stream = System.Web.HttpContext.Current.Request.InputStream;
            Byte[] postBytes = new Byte[stream.Length];
            stream.Read(postBytes, 0, (int)stream.Length);
            json = Encoding.UTF8.GetString(postBytes);
            // Nested JSON values come back as JObject or JArray, which is why Data is cast to
            // JArray below. A body of literal null gives a null mTable, and the
            // NullReferenceException from ContainsKey lands in the outer catch.
            Dictionary<string, object> mTable = JsonConvert.DeserializeObject(json, typeof(Dictionary<string, object>)) as Dictionary<string, object>;
            // The raw request is echoed back as Parms in every response.
            result.Add("Parms", json);
            string CompanyID = "";
            string emp_id = "";
            string sign_date = "";
            string sign_time = "";
            string sign_user = "";
            string sign_reason = "";
            int IsSu = 0;
            string td_mac = "";
            string td_nbr = "";
            Database ManDatabase = new Database();
            if (mTable.ContainsKey("Company"))
                CompanyID = mTable["Company"].ToString();
            else
                throw new Exception("没有传入公司");
            if(mTable.ContainsKey("factory"))
                mTable["factory"].ToString();
            if(mTable.ContainsKey("department"))
                mTable["department"].ToString();
            if (mTable.ContainsKey("fd_number"))
                td_nbr = mTable["fd_number"].ToString();
            // An empty result from YwType takes the else branch, which reports success without
            // writing anything.
            string dbType = YwType(CompanyID);
            if (!string.IsNullOrEmpty(dbType))
            {
                if (mTable.ContainsKey("emp_id"))
                    emp_id = mTable["emp_id"].ToString();
                else
                    throw new Exception("没有传入补卡人员");
                // Replace changes every occurrence, so "XNY00123" becomes "NY00123" before it is
                // bound to @emp_id.
                emp_id = emp_id.Replace("XNY", "NY");
                //获取易维考勤数据库链接
                ManDatabase.Type = dbType;

                JArray dataArray = new JArray();
                // If Data is not a JSON array, the cast throws InvalidCastException and the whole
                // request fails in the outer catch.
                if (mTable.ContainsKey("Data"))
                    dataArray = (JArray)mTable["Data"];
                else
                    throw new Exception("数据Data没传");
                for (int i = 0; i < dataArray.Count; i++)
                {
                    Dictionary<string, object> ResData = new Dictionary<string, object>();
                    JObject objCS = (JObject)dataArray[i];
                    // The optional fields are reset so that values from the previous entry do not
                    // carry over. sign_date and sign_time need no reset because a missing one
                    // throws.
                    sign_user = ""; td_mac = ""; sign_reason = ""; IsSu = 0;
                    if (objCS.Property("sign_date") != null)
                        sign_date = objCS["sign_date"].ToString();
                    else
                        throw new Exception("数据sign_date没传，请输入补卡日期");
                    if (objCS.Property("sign_time") != null)
                        sign_time = objCS["sign_time"].ToString();
                    else
                        throw new Exception("数据sign_time没传，请输入补卡时间");
                    if (objCS.Property("sign_user") != null)
                        sign_user = objCS["sign_user"].ToString();
                    if(objCS.Property("td_mac") != null)
                        td_mac = objCS["td_mac"].ToString();
                    if (objCS.Property("sign_reason") != null)
                        sign_reason = objCS["sign_reason"].ToString();
                    // Empty or missing values fall back to "OA_New" for sign_user and "1001" for
                    // td_mac.
                    if (string.IsNullOrEmpty(sign_user))
                        sign_user = "OA_New";
                    if (string.IsNullOrEmpty(td_mac))
                        td_mac = "1001";
                    // A non-numeric IsSu throws FormatException from Convert.ToInt32 and aborts
                    // the remaining entries.
                    if (objCS.Property("IsSu") != null)
                        IsSu = Convert.ToInt32(objCS["IsSu"].ToString());
                    // Entries with a non-zero IsSu are not written, and they appear in Data as an
                    // empty object.
                    if (IsSu == 0)
                    {
                        try
                        {
                            // sign_time is bound to @td_time, sign_reason to @td_reason, and the
                            // request-level fd_number to @td_nbr.
                            SqlParameter[] para =
                            {
                            ManDatabase.MakeInParam("@emp_id",SqlDbType.NVarChar,10,emp_id),
                            ManDatabase.MakeInParam("@td_nbr",SqlDbType.NVarChar,20,td_nbr),
                            ManDatabase.MakeInParam("@td_time",SqlDbType.NVarChar,20,sign_time),
                            ManDatabase.MakeInParam("@td_reason",SqlDbType.NVarChar,20,sign_reason),
                            ManDatabase.MakeInParam("@Td_mac",SqlDbType.NVarChar,20,td_mac)
                            };
                            ManDatabase.RunProc("SignIn", para, true);
                            // IsSu 1 in the entry result marks it as written.
                            ResData.Add("IsSuccess", "Y");
                            ResData.Add("msg", "写入成功");
                            ResData.Add("IsSu", 1);
                        }
                        catch (Exception er)
                        {
                            ResData.Add("IsSuccess", "N");
                            ResData.Add("msg", er.Message.ToString());
                            ResData.Add("IsSu", 0);
                            // Any single failure turns the overall IsSuccess to N while resule
                            // stays 0.
                            IsSuccess = "N";
                            // Messages accumulate with a "---" prefix each, so two failures give
                            // "---errA---errB".
                            msg = string.Format("{0}---{1}", msg, er.Message.ToString());
                        }
                    }
                    DataList.Add(ResData);
                }
            }
            else
            {
                IsSuccess = "Y";
                msg = "当前公司未上易维，没有写入易维";
            }
        }
        catch (Exception ex)
        {
            // Setting resule to -1 marks a request-level failure, unlike the per-entry failures
            // above.
            resule = -1;
            msg = ex.Message;
            IsSuccess = "N";
        }
        // The result is built after the try block, so entries processed before an exception are
        // still reported in Data.
        result.Add("IsSuccess", IsSuccess);
        result.Add("resule", resule);
        result.Add("msg", msg);
        result.Add("Data", DataList);
        json = JsonConvert.SerializeObject(result);
        // Response.End ends the request after the JSON is written, so the caller receives plain
        // JSON rather than a SOAP envelope.
        Context.Response.ContentEncoding = Encoding.GetEncoding("UTF-8");
        Context.Response.ContentType = "application/json; charset=utf-8";
        Context.Response.Write(json);
        Context.Response.End();
        return json;
    }

    /// <summary>
    /// Needs Company, sign_start, sign_end and a Data array of objects with emp_id. For each
    /// employee it loads the shifts in the range and walks it day by day. Every shift with
    /// shift_flag "1" queues four guarded inserts into H_td, with Td_mac '1000', for the times
    /// class_on2, class_noon1, class_noon2 and class_off1. Days with no shift row are listed in
    /// that employee's message.
    /// </summary>
    [WebMethod(Description = "OA出差写入考勤数据   待写")]
    public string CHUCHAI()
    {
        string json = "";
        Dictionary<string, object> result = new Dictionary<string, object>(); ;
        List<Dictionary<string, object>> DataList = new List<Dictionary<string, object>>();
        string IsSuccess = "Y";
        int resule = 0;
        string msg = "";
        try
        {
            Stream stream = System.Web.HttpContext.Current.Request.InputStream;
            Byte[] postBytes = new Byte[stream.Length];
            stream.Read(postBytes, 0, (int)stream.Length);
            json = Encoding.UTF8.GetString(postBytes);
            Dictionary<string, object> mTable = JsonConvert.DeserializeObject(json, typeof(Dictionary<string, object>)) as Dictionary<string, object>;
            result.Add("Parms", json);
            string CompanyID = "";
            string emp_id = "";
            string sign_start = "";
            string sign_end = "";
            // j counts the shifts queued in strSql since the last flush. Because the leftover
            // batch is flushed after each employee, a batch never spans two employees.
            int j = 0;
            string BillCode = "";
            string fd_number = "";
            Database ManDatabase = new Database();
            if (mTable.ContainsKey("Company"))
                CompanyID = mTable["Company"].ToString();
            else
                throw new Exception("没有传入公司");
            // fd_number is optional; its quotes are doubled before it is embedded in the SQL text
            // below.
            if (mTable.ContainsKey("fd_number"))
                fd_number = mTable["fd_number"].ToString();
            if (mTable.ContainsKey("sign_start"))
                sign_start = mTable["sign_start"].ToString();
            else
                throw new Exception("没有开始日期");
            if (mTable.ContainsKey("sign_end"))
                sign_end = mTable["sign_end"].ToString();
            else
                throw new Exception("没有结束日期");
            string dbType = YwType(CompanyID);
            if (!string.IsNullOrEmpty(dbType))
            {
                ManDatabase.Type = dbType;

                JArray dataArray = new JArray();
                if (mTable.ContainsKey("Data"))
                    dataArray = (JArray)mTable["Data"];
                else
                    throw new Exception("数据Data没传");
                for (int i = 0; i < dataArray.Count; i++)
                {
                    Dictionary<string, object> ResData = new Dictionary<string, object>();
                    JObject objCS = (JObject)dataArray[i];
                    if (objCS.Property("emp_id") != null)
                        emp_id = objCS["emp_id"].ToString();
                    else
                        throw new Exception("没有人员");
                    // The "XNY" to "NY" mapping matches SignInAll.
                    emp_id = emp_id.Replace("XNY", "NY");
                    // Each time column is built from shift_date plus the matching *_d day offset,
                    // with the HHMM text split into HH:MM. For example, class_on2 '0830' with
                    // class_on2_d 1 gives 08:30 on the day after shift_date. shift_date is
                    // returned as style-23 text so it can be matched by string below.
                    string strSql1 = @"
                    select c.emp_ic,b.class_id,a.shift_flag,c.emp_id,
	                cast (CONVERT(varchar(10), DATEADD(DAY,b.class_on2_d,shift_date),23) + ' ' +left(rtrim(ltrim(b.class_on2)),2) + ':' + right(rtrim(ltrim(b.class_on2)),2) as datetime) as class_on2,			--上班开始时间
	                cast (CONVERT(varchar(10), DATEADD(DAY,b.class_noon1_d,shift_date),23) + ' ' +left(rtrim(ltrim(b.class_noon1)),2) + ':' + right(rtrim(ltrim(b.class_noon1)),2) as datetime) as class_noon1,	--下班休息时间
	                cast (CONVERT(varchar(10), DATEADD(DAY,b.class_noon2_d,shift_date),23) + ' ' +left(rtrim(ltrim(b.class_noon2)),2) + ':' + right(rtrim(ltrim(b.class_noon2)),2) as datetime) as class_noon2,	--上班时间
	                cast (CONVERT(varchar(10), DATEADD(DAY,b.class_off1_d,shift_date),23) + ' ' +left(rtrim(ltrim(b.class_off1)),2) + ':' + right(rtrim(ltrim(b.class_off1)),2) as datetime) as class_off1,			--下班时间
	                CONVERT(varchar(10), DATEADD(DAY,class_on1_d,shift_date),23) + ' ' +left(rtrim(ltrim(b.class_on1)),2) + ':' + right(rtrim(ltrim(b.class_on1)),2) AS StartDate,  --开始时间
	                CONVERT(varchar(10), DATEADD(DAY,class_off2_d,shift_date),23) + ' ' +left(rtrim(ltrim(b.class_off2)),2) + ':' + right(rtrim(ltrim(b.class_off2)),2) AS EndDate,	--结束时间
	                CONVERT(varchar(10),a.shift_date,23) as shift_date 	--日期
	                from H_shift a
	                inner join H_class b on a.shift_class = b.class_id
	                inner join h_emp_mstr c on a.emp_id = c.emp_id
	                where a.emp_id = @emp_id and a.shift_date >= @sign_start  and a.shift_date <= @sign_end";
                    SqlParameter[] para1 =
                    {
                        ManDatabase.MakeInParam("@emp_id",SqlDbType.NVarChar,50,emp_id),
                        ManDatabase.MakeInParam("@sign_start",SqlDbType.NVarChar,50,sign_start),
                        ManDatabase.MakeInParam("@sign_end",SqlDbType.NVarChar,50,sign_end)
                    };
                    // The shift rows for the whole range are fetched once per employee and then
                    // filtered in memory day by day.
                    DataTable dtManList = ManDatabase.RunSql(strSql1, para1);
                    // Convert.ToDateTime throws on unparsable input, which fails the whole request
                    // through the outer catch.
                    DateTime dteStart = Convert.ToDateTime(sign_start);
                    DateTime dteEnd = Convert.ToDateTime(sign_end);
                    string sMessage = "";
                    string strSql = "";
                    string sErrDate = "";
                    // The bounds are inclusive, so equal start and end dates run one iteration. A
                    // start after the end runs none and reports success.
                    while (dteStart <= dteEnd)
                    {
                        // The filter compares the text shift_date column with a yyyy-MM-dd string,
                        // which matches the style-23 output of the query.
                        DataRow[] drs = dtManList.Select(" shift_date = '" + dteStart.ToString("yyyy-MM-dd") + "'");
                        if (drs == null || drs.Length <= 0)
                        {
                            // Each unscheduled day is appended with a full-width comma after it.
                            sErrDate = sErrDate + dteStart.ToString("yyyy-MM-dd") + "，";
                        } 
                        else
                        {
                            foreach (DataRow dr in drs)
                            {
                                // Shift rows whose shift_flag is not "1" add no punches, and their
                                // day is not reported as missing.
                                if (dr["shift_flag"].ToString().Trim().Equals("1"))
                                {
                                    // The placeholders map as follows: {0} is emp_ic as Td_no;
                                    // {1}, {4}, {5} and {6} are the four times; {2} is class_id,
                                    // cast to varchar(5) after the text prefix in td_nbr; {3}
                                    // supplies sysuser as the last 16 characters of the trimmed
                                    // fd_number; {7} prepends the SQL already queued. The not
                                    // exists check on Td_no, Td_time and Td_mac '1000' means
                                    // re-running the same range inserts nothing new.
                                    strSql = string.Format(@"{7}
                                    if(not exists (select 1 from H_td where [Td_no]='{0}' and [Td_time]='{1}' and [Td_mac] = '1000')) begin insert into H_td ([Td_no],[Td_time],[Td_mac],[td_nbr],[td_temp],[sysuser],[sysdate]) select '{0}','{1}','1000','出差卡,'+ cast( '{2}' as varchar(5)),'',RIGHT(rtrim(ltrim('{3}')),16), GETDATE() end;
                                    if(not exists (select 1 from H_td where [Td_no]='{0}' and [Td_time]='{4}' and [Td_mac] = '1000')) begin insert into H_td ([Td_no],[Td_time],[Td_mac],[td_nbr],[td_temp],[sysuser],[sysdate]) select '{0}','{4}','1000','出差卡,'+ cast( '{2}' as varchar(5)),'',RIGHT(rtrim(ltrim('{3}')),16), GETDATE() end;
                                    if(not exists (select 1 from H_td where [Td_no]='{0}' and [Td_time]='{5}' and [Td_mac] = '1000')) begin insert into H_td ([Td_no],[Td_time],[Td_mac],[td_nbr],[td_temp],[sysuser],[sysdate]) select '{0}','{5}','1000','出差卡,'+ cast( '{2}' as varchar(5)),'',RIGHT(rtrim(ltrim('{3}')),16), GETDATE() end;
                                    if(not exists (select 1 from H_td where [Td_no]='{0}' and [Td_time]='{6}' and [Td_mac] = '1000')) begin insert into H_td ([Td_no],[Td_time],[Td_mac],[td_nbr],[td_temp],[sysuser],[sysdate]) select '{0}','{6}','1000','出差卡,'+ cast( '{2}' as varchar(5)),'',RIGHT(rtrim(ltrim('{3}')),16), GETDATE() end;"
                                        , dr["emp_ic"].ToString(), dr["class_on2"].ToString(), dr["class_id"].ToString(), fd_number.Replace("'", "''")
                                        , dr["class_noon1"].ToString(), dr["class_noon2"].ToString(), dr["class_off1"].ToString(),strSql);
                                    j++;
                                    // A flush happens every 50 shifts, so a batch holds at most
                                    // 200 guarded inserts. A failed batch has its SQL text
                                    // appended to sMessage.
                                    if (j == 50)
                                    {
                                        if (!ManDatabase.RunSql(strSql))
                                            sMessage = sMessage + "\r\n" + strSql + "\r\n" + "执行失败";
                                        strSql = "";
                                        j = 0;
                                    }
                                }
                            }
                        }
                        dteStart = dteStart.AddDays(1);
                    }
                    // The last partial batch for this employee is flushed before the next one
                    // starts.
                    if (!string.IsNullOrEmpty(strSql))
                    {
                        if (!ManDatabase.RunSql(strSql))
                            sMessage = sMessage + "\r\n" + strSql + "\r\n" + "执行失败";
                        strSql = "";
                        j = 0;
                    }
                    // Missing-schedule dates are put before any batch failure text.
                    if(!string.IsNullOrEmpty(sErrDate))
                        sMessage = "人员：" + emp_id + "日期：" + sErrDate + "，没有排班，请找人事进行排班" +"\r\n" + sMessage;

                    // Any message, whether about missing days or failed SQL, marks this employee
                    // and the whole call as N, while resule stays 0.
                    if (string.IsNullOrEmpty(sMessage))
                    {
                        ResData.Add("IsSuccess", "Y");
                        ResData.Add("IsSu", 1);
                    }
                    else
                    {
                        IsSuccess = "N";
                        ResData.Add("IsSuccess", "N");
                        ResData.Add("IsSu", 0);
                    }
                    ResData.Add("msg", sMessage);
                    DataList.Add(ResData);
                }
            }
            else
            {
                IsSuccess = "Y";
                msg = "当前公司未上易维，没有写入易维";
            }
        }
        catch (Exception ex)
        {
            resule = -1;
            msg = ex.Message;
            IsSuccess = "N";
        }
        result.Add("IsSuccess", IsSuccess);
        result.Add("resule", resule);
        result.Add("msg", msg);
        result.Add("Data", DataList);
        {
            // The serialization and response steps are the same as in SignInAll.
            json = JsonConvert.SerializeObject(result);
            Context.Response.ContentEncoding = Encoding.GetEncoding("UTF-8");
            Context.Response.ContentType = "application/json; charset=utf-8";
            Context.Response.Write(json);
            Context.Response.End();
            return json;
        }
    }

    /// <summary>
    /// Needs Company and emp_id. IsParent selects the rows returned: any other value returns the
    /// single employee, "K" returns active subordinates by emp_superid, and "Y" returns the active
    /// employee and their subordinates, limited by a remote grade table. For each returned row, an
    /// fd_id is looked up in the "87" database by an fd_no derived from the id and the company.
    /// Data holds the last row built and DataArray holds all of them.
    /// </summary>
    [WebMethod(Description = "获取易维人员信息")]
    public string Get_EmpMstr()
    {
        // OAManDatabase is a second instance kept apart from ManDatabase; its Type is set inside
        // the row loop.
        Database OAManDatabase = new Database();
        string json = "";
        Dictionary<string, object> result = new Dictionary<string, object>();
        bool IsSuccess = true;
        string msg = "";
        // data ends up as the last row dictionary, or as the empty initial dictionary if there are
        // no rows, and is returned under Data.
        Dictionary<string, string> data = new Dictionary<string, string>();
        List<Dictionary<string, string>> DataList = new List<Dictionary<string, string>>();
        DataTable dt = new DataTable();
        try
        {
            Stream stream = System.Web.HttpContext.Current.Request.InputStream;
            Byte[] postBytes = new Byte[stream.Length];
            stream.Read(postBytes, 0, (int)stream.Length);
            json = Encoding.UTF8.GetString(postBytes);
            Dictionary<string, object> mTable = JsonConvert.DeserializeObject(json, typeof(Dictionary<string, object>)) as Dictionary<string, object>;
            result.Add("Parms", json);
            string CompanyID = "";
            string emp_id = "";
            string Parent = "";
            Database ManDatabase = new Database();
            if (mTable.ContainsKey("Company"))
                CompanyID = mTable["Company"].ToString();
            else
                throw new Exception("没有传入公司");
            if (mTable.ContainsKey("factory"))
                mTable["factory"].ToString();
            if (mTable.ContainsKey("department"))
                mTable["department"].ToString();
            if (mTable.ContainsKey("emp_id"))
                emp_id = mTable["emp_id"].ToString();
            else
                throw new Exception("没有传入工号");
            if (mTable.ContainsKey("IsParent"))
                Parent = mTable["IsParent"].ToString();
            // Empty strings are rejected here as well as missing keys.
            if (string.IsNullOrEmpty(CompanyID) || string.IsNullOrEmpty(emp_id))
                throw new Exception("公司或工号为空");
            string dbType = YwType(CompanyID);
            if (!string.IsNullOrEmpty(dbType))
            {

                //获取易维考勤数据库链接
                ManDatabase.Type = dbType;

                string strUser = "";
                if (!string.IsNullOrEmpty(emp_id))
                {
                    if (!Parent.Equals("Y"))
                    {
                        if (!Parent.Equals("K"))
                        {
                            emp_id = emp_id.Replace("XNY", "NY");
                            // Ids without NY that are longer than 6 characters keep only their
                            // last 6, so "AB123456" becomes "123456". The shortened value is bound
                            // to @emp_id and used in the Select below.
                            if (!emp_id.Contains("NY") && emp_id.Length > 6)
                                emp_id = emp_id.Substring(emp_id.Length - 6, 6);
                            // The format string has no placeholders, so the text is unchanged;
                            // emp_id enters the query only through @emp_id.
                            strUser = string.Format(@" and a.emp_id = @emp_id ", emp_id);
                        }
                        else
                        {
                            // Company 1200 compares emp_superid with the full trimmed id. Other
                            // companies compare with its rightmost 6 characters inside SQL, so
                            // "AB123456" matches superiors stored as "123456".
                            if (CompanyID.Equals("1200"))
                            {
                                emp_id = emp_id.Replace("XNY", "NY");
                                strUser = string.Format(@" and a.emp_superid = RTRIM(LTRIM(@emp_id)) AND a.emp_state = 1", emp_id);
                            }
                            else
                            {
                                strUser = string.Format(@" and a.emp_superid = right(RTRIM(LTRIM(@emp_id)),6) AND a.emp_state = 1", emp_id);
                            }
                        }
                    }
                    else
                    {
                        // Mode Y keeps only rows whose e.ration_dutygradesum appears in column ZD
                        // of a table read through OPENROWSET.
                        strUser = " and exists (select 1 from OPENROWSET('SQLOLEDB', '192.168.130.239'; 'cynotix_mes'; '<password>', Performance.[dbo].JXGZZB) f where e.ration_dutygradesum = f.ZD) ";
                        // For "admin", the id condition is replaced by a fixed list of two
                        // employee ids, while @emp_id is still bound to "admin".
                        if (emp_id.Equals("admin"))
                        { 
                            strUser += " and a.emp_id in ( '105266','037643')";
                        } else if (CompanyID.Equals("1200"))
                        {
                            emp_id = emp_id.Replace("XNY", "NY");
                            // Mode Y also returns the caller's own row next to their subordinates,
                            // which the grade check below may remove.
                            strUser += string.Format(@" and (a.emp_superid = RTRIM(LTRIM(@emp_id)) OR a.emp_id = RTRIM(LTRIM(@emp_id)) ) AND a.emp_state = 1 ", emp_id);
                        }
                        else
                        {
                            strUser += string.Format(@" and (a.emp_superid = right(RTRIM(LTRIM(@emp_id)),6) or a.emp_id = right(RTRIM(LTRIM(@emp_id)),6) ) AND a.emp_state = 1 ", emp_id);
                        }
                    }
                }

                SqlParameter[] para =
                {
                    ManDatabase.MakeInParam("@emp_id",SqlDbType.NVarChar,50,emp_id)
                };
                // The LEFT joins keep employees with no duty, cost centre, position or ration row,
                // and those columns come back empty. Dates are returned as style-120 text. strUser
                // is appended after "where 1 = 1" so that every mode can start with " and".
                string strSql = @"select a.duty_id,b.duty_desc,a.cc_code,c.cc_desc,a.post_id,d.post_desc,
                                a.emp_id,a.emp_name,a.emp_name_py,a.emp_ic,a.emp_state,a.emp_free,a.emp_ov
                                ,CONVERT(varchar(20), a.emp_in_date,120) emp_in_date,CONVERT(varchar(20),a.emp_beg_date,120) emp_beg_date,
                                CONVERT(varchar(20),a.emp_duty_date,120) emp_duty_date,a.emp_lea_xz,a.emp_try
                                ,a.emp_try_long,CONVERT(varchar(20),a.emp_try_date,120) emp_try_date,CONVERT(varchar(20),a.emp_from_date,120) emp_from_date,
                                a.emp_change_oldcc,a.emp_grade,a.emp_role,a.emp_sal,a.emp_cost,CONVERT(varchar(20),a.emp_con_beg,120) emp_con_beg,
                                CONVERT(varchar(20),a.emp_con_end,120) emp_con_end
                                ,a.emp_ht_state,a.emp_sex,a.emp_card,CONVERT(varchar(20),a.emp_birth,120) emp_birth,a.emp_rgt,a.emp_province
                                ,a.emp_residence,a.emp_nation,a.emp_marry,a.emp_addrter,a.emp_school
                                ,CONVERT(varchar(20),a.emp_grad_time,120) emp_grad_time,a.emp_level,a.emp_major,a.emp_long,a.emp_longmon
                                ,a.emp_longtype,a.emp_old,a.emp_oldtype,a.emp_sjcode,a.emp_user
                                ,CONVERT(varchar(20),a.emp_time,120) emp_time,a.emp_con_man,a.emp_con_relative,a.emp_con_tel,a.emp_intro_man
                                ,a.emp_ls_kq_jianwen,CONVERT(varchar(20),a.emp_card_date,120) emp_card_date,a.emp_card_limit,a.emp_bx_flag
                                ,a.emp_bxset,a.emp_card_click,a.emp_long_kjmon,a.emp_grad_code,a.emp_house_flag
                                ,a.emp_posttype,a.emp_superid,a.emp_supername,a.emp_jtid,e.ration_dutygradesum,a.emp_category,
                                isnull(c.cc_dimexam,'') as cc_dimexam,isnull(c.cc_workcenter,'') as cc_workcenter
                                from h_emp_mstr a
                                LEFT join h_duty b on a.duty_id = b.duty_id
                                LEFT join cc_mstr c on a.cc_code = c.cc_code
                                LEFT join h_postion d on a.post_id = d.post_id
                                LEFT join h_duty_category_ration_set e on e.ration_duty_id = a.duty_id and a.emp_category = e.ration_category_id
                                where 1 = 1   " + strUser;
                dt = ManDatabase.RunSql(strSql, para);
                // This selects the caller's own rows, using emp_id as rewritten above, so that
                // their grade can decide whether they are listed in mode Y.
                DataRow[] _drs = dt.Select(" emp_id = '"+ emp_id + "' ");
                // jszd starts true and becomes false when the caller's grade is empty or reaches
                // the threshold for their category.
                bool jszd = true ;
                foreach (DataRow dr in _drs)
                {
                    string scale = dr["ration_dutygradesum"].ToString().Trim();
                    if (string.IsNullOrEmpty(scale))
                    {
                        jszd = false;
                    }
                    else
                    {
                        // The grade is a letter followed by a number, so "M11" gives 11 here. A
                        // one-character grade leaves an empty string, and Convert.ToInt32 throws
                        // FormatException, failing the request.
                        int sscale = Convert.ToInt32(scale.Substring(1, scale.Length - 1));

                        // Categories 01 and 02 clear jszd at M11 or P12 and above; other
                        // categories at M10 or P11. && binds tighter than ||, so each letter is
                        // paired with its own limit. For example, P11 clears jszd in category 03
                        // but not in 01.
                        if (dr["emp_category"].ToString().Trim().Equals("01") || dr["emp_category"].ToString().Trim().Equals("02"))
                        {
                            if (scale.Substring(0, 1).ToUpper().Equals("M") && sscale >= 11 || scale.Substring(0, 1).ToUpper().Equals("P") && sscale >= 12)
                                jszd = false;
                        }
                        else
                        {
                            if (scale.Substring(0, 1).ToUpper().Equals("M") && sscale >= 10 || scale.Substring(0, 1).ToUpper().Equals("P") && sscale >= 11)
                                jszd = false;
                        }
                    }
                }
                foreach (DataRow dr in dt.Rows)
                {
                    // A row is skipped only in mode Y, while jszd is still true, for the caller's
                    // own row. A caller below the thresholds therefore sees only their
                    // subordinates.
                    if (!Parent.Equals("Y") || !jszd || !dr["emp_id"].ToString().Trim().ToUpper().Equals(emp_id.ToUpper().Trim()))
                    {
                        data = new Dictionary<string, string>();
                        foreach (DataColumn col in dt.Columns)
                        {
                            // Every column is copied as trimmed text, and DBNull values become
                            // empty strings.
                            data.Add(col.ColumnName, dr[col.ColumnName].ToString().Trim());
                        }
                        // This reverses the earlier mapping, so "NY00123" becomes "XNY00123" for
                        // the lookup.
                        string oa_emp_id = dr["emp_id"].ToString().Replace("NY", "XNY");
                        string emp_id_child = "";
                        DataTable odt = new DataTable();
                        // Company 1020 adds "JY" and 1100 adds "JX". Company 1180 adds "S" unless
                        // the id already starts with it. Other companies leave emp_id_child empty,
                        // so only the unprefixed lookup runs.
                        if (CompanyID.Equals("1020"))
                        {
                            emp_id_child = "JY" + oa_emp_id;
                        }
                        else if (CompanyID.Equals("1100"))
                        {
                            emp_id_child = "JX" + oa_emp_id;
                        }
                        else if (CompanyID.Equals("1180"))
                        {
                            emp_id_child = oa_emp_id.StartsWith("S") ? oa_emp_id : ("S" + oa_emp_id);
                        }
                        // Only elements with fd_org_type 8 that are both available and business
                        // are candidates.
                        string strSql1 = @" select fd_id from sys_org_element where fd_org_type = 8 and fd_is_available = 1 and fd_is_business = 1 ";
                        OAManDatabase.Type = "87";
                        SqlParameter[] para1 = { };
                        if (!string.IsNullOrEmpty(emp_id_child))
                        {
                            SqlParameter[] para11 =
                            {
                                OAManDatabase.MakeInParam("@emp_id_child_new",SqlDbType.NVarChar,50,emp_id_child)
                            };
                            para1 = para11;
                            odt = OAManDatabase.RunSql(string.Format("{0} AND fd_no = @emp_id_child_new ", strSql1), para1);
                        }
                        // The unprefixed id is tried when no prefixed id applied or the prefixed
                        // lookup found nothing.
                        if (odt == null || odt.Rows.Count <= 0)
                        {
                            SqlParameter[] para2 =
                            {
                                OAManDatabase.MakeInParam("@emp_id_child",SqlDbType.NVarChar,50,oa_emp_id)
                            };
                            para1 = para2;
                            odt = OAManDatabase.RunSql(string.Format("{0} AND fd_no = @emp_id_child", strSql1), para1);
                        }
                        // The first matching fd_id is used, and an empty string is stored when
                        // none matches.
                        if (odt != null && odt.Rows.Count > 0)
                        {
                            data.Add("fd_id", odt.Rows[0]["fd_id"].ToString());
                        }
                        else
                        {
                            data.Add("fd_id", "");
                        }
                        DataList.Add(data);
                    }
                }
            }
            else
            {
                IsSuccess = true;
                msg = "当前公司未上易维，没有数据";
            }
        }
        catch (Exception ex)
        {
            // IsSuccess here is a boolean, unlike the "Y"/"N" strings of the other two endpoints.
            // Rows added before the exception remain in DataArray.
            msg = ex.Message;
            IsSuccess = false;
        }
        result.Add("IsSuccess", IsSuccess);
        result.Add("msg", msg);
        result.Add("Data", data);
        result.Add("DataArray", DataList);
        {
            // The response is written as UTF-8 JSON and ended in the same way as in the other
            // endpoints.
            json = JsonConvert.SerializeObject(result);
            Context.Response.ContentEncoding = Encoding.GetEncoding("UTF-8");
            Context.Response.ContentType = "application/json; charset=utf-8";
            Context.Response.Write(json);
            Context.Response.End(); return json;
        }
    }
}
