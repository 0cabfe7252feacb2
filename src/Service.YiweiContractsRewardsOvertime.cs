/*
 * Bridges OA approvals and an HR database through five web methods. They read contracts that end
 * in a date range, renew those contracts once an OA form closes, replace or confirm reward and
 * penalty detail rows, list reward and penalty types, and write overtime records. Each method
 * turns a company code into a database type through YwType; an empty result means the company has
 * no such database, and the method reports success without touching data. Employee ids are
 * rewritten in both directions between the OA forms ("XNY", "HH") and the HR forms ("NY", bare
 * ids). Every method serializes a Dictionary with Json.NET, writes it to the response as UTF-8
 * JSON and ends the response.
 */
using System;
using System.Collections.Generic;
using System.Web;
using System.Web.Services;
using System.Web.Services.Protocols;
using System.Data;
using System.Data.SqlClient;
using autoLinkDataBase;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;
using System.Text;
using Newtonsoft.Json.Converters;
using System.IO;

public partial class Service : System.Web.Services.WebService
{
    /// <summary>
    /// 获取易维合同到期信息
    /// </summary>
    /// <param name="Json">
    ///  必要入参：startDate：开始日期, endDate: 结束日期，emp_id: 工号, Company:公司代码
    /// </param>
    /// <returns></returns>
    [WebMethod(Description = "获取易维合同到期信息")]
    public String GetHT_DQ(string Json)
    {
        // Holds IsSuccess, Msg and Data. Each branch adds these keys only at its end, after all
        // work that can throw, so the catch block can add them without a duplicate-key error.
        Dictionary<string, object> returnResult = new Dictionary<string, object>();
        string returnJson;
        try
        {
            // The cast expects the argument to be a JSON object; a JSON array or invalid text
            // throws and is reported through the catch block as IsSuccess false.
            JObject input = (JObject)JsonConvert.DeserializeObject(Json, typeof(JObject));

            // Company defaults to "1010" and is replaced whenever the request has a Company
            // property, even an empty one.
            string Company = "1010";
            // startDate, endDate and emp_id are required: a missing key yields a null JToken,
            // ToString then throws, and the call ends in the catch block.
            string startDate = input["startDate"].ToString();//开始日期
            string endDate = input["endDate"].ToString();//结束日期
            string input_emp_id = input["emp_id"].ToString();

            if (input.Property("Company") != null)
            {
                Company = input["Company"].ToString();
            }
            // An empty or null ywtype skips every query, and the else branch answers with an empty
            // table.
            string ywtype = YwType(Company);
            Database db = new Database();

            if (!string.IsNullOrEmpty(ywtype) )
            {
                db.Type = ywtype;
                // Selects the newest enabled contracts of type '001' that end between startDate
                // and endDate, for active employees, leaving out duties whose description names
                // temporary workers or outsourced manual service staff. age subtracts only the
                // birth year from the current year, so someone born late in the year counts one
                // year older until the birthday. start_con is the day after the contract end, the
                // date a following contract would begin. fd_id is an empty placeholder column that
                // the loop below fills.
                string sql = @"select LTRIM(rtrim( b.emp_id)) as emp_id,LTRIM(rtrim(b.emp_name)) as emp_name,LTRIM(rtrim(c.cc_desc)) as cc_desc,
                                            '' AS fd_id,
                                            CONVERT(VARCHAR(10), b.emp_in_date,120) as emp_in_date,
                                            CONVERT(VARCHAR(10), b.emp_birth,120) as emp_birth,
                                            year(getdate()) - year(b.emp_birth) as age,b.emp_sex,
                                            CONVERT(VARCHAR(10), a.HT_SX_DATE,120)+'~'+CONVERT(VARCHAR(10), a.HT_ZZ_DATE,120) as emp_con,
                                            CONVERT(VARCHAR(10),DATEADD(day,1,a.HT_ZZ_DATE),120) as start_con,
                                            CONVERT(VARCHAR(10), a.HT_ZZ_DATE,120) AS end_con,
                                            a.HT_YEAR,a.HT_LINE from h_ht_1 a
                                            inner join h_emp_mstr b on a.HT_ID = b.emp_id
                                            inner join cc_mstr c on b.cc_code=c.cc_code
                                            inner join h_duty d on d.duty_id = b.duty_id
                                            where a.HT_TYPE = '001' and a.ht_new_flag = 1
                                            and a.HT_ZZ_DATE between @startDate and @endDate
                                            and b.emp_state = 1 and d.duty_desc not like '%临时工%'
                                            and d.duty_desc not like '%手工外包服务人员%'
                                            and a.ht_enabled = 1
                                            ORDER BY a.HT_ID,a.HT_LINE ";
                // The dates travel as NVarChar parameters, so SQL Server converts them when
                // comparing with HT_ZZ_DATE; text it can't convert raises an error that reaches
                // the catch block.
                SqlParameter[] parameters ={
                                                   db.MakeInParam("@startDate",SqlDbType.NVarChar, 50,startDate),
                                                   db.MakeInParam("@endDate",SqlDbType.NVarChar, 50,endDate)};
                DataTable dt = new DataTable();
                dt = db.RunSql(sql, parameters);
                string strSql = "";
                // For each contract row, looks up the OA organisation element whose fd_no matches
                // the employee and writes its fd_id into the row, so the table sent back combines
                // data from both databases.
                foreach (DataRow item in dt.Rows)
                {
                    strSql = "";
                    strSql = @"select fd_id from sys_org_element where fd_org_type = '8' and fd_no = @fd_no";

                    // Each lookup uses a fresh Database with the fixed Type "87" instead of
                    // ywtype; db is overwritten here and is not used for the HR query again.
                    db = new Database();
                    db.Type = "87";
                    // Turns the HR id into the OA form, the reverse of the mapping in SetHT_DQ:
                    // "NY" becomes "XNY". For companies 1070 and 1080 an "HH" prefix is added,
                    // e.g. "001234" becomes "HH001234".
                    string emp_id = item["emp_id"].ToString().Trim().Replace("NY", "XNY");
                    if (Company.Equals("1070") || Company.Equals("1080"))
                    {
                        emp_id = "HH" + emp_id;
                    }
                    SqlParameter[] parameters1 ={
                                                   db.MakeInParam("@fd_no",SqlDbType.NVarChar, 50,emp_id)};
                    DataTable dt1 = new DataTable();
                    dt1 = db.RunSql(strSql, parameters1);
                    string fd_id = "";
                    // With no matching element fd_id stays empty; with several matches the first
                    // returned row wins.
                    if (dt1 != null && dt1.Rows.Count > 0)
                    {
                        fd_id = dt1.Rows[0]["fd_id"].ToString().Trim();
                    }
                    item["fd_id"] = fd_id;
                }
                // Data is the DataTable itself; Json.NET writes it as an array of row objects
                // keyed by column name.
                returnResult.Add("IsSuccess", true);
                returnResult.Add("Msg", "");
                returnResult.Add("Data", dt);
            }
            else
            {
                // Companies without a database get IsSuccess "Y", an explanatory message and an
                // empty table.
                returnResult.Add("IsSuccess", "Y");
                returnResult.Add("Msg", "当前公司未上易维，没有写入易维");
                returnResult.Add("Data", new DataTable());
            }
        }
        catch (Exception ex)
        {
            // Any exception, including the missing-key and conversion cases above, becomes
            // IsSuccess false with the exception message and an empty table.
            returnResult.Add("IsSuccess", false);
            returnResult.Add("Msg", ex.Message.ToString());
            returnResult.Add("Data", new DataTable());
        }
        returnJson = JsonConvert.SerializeObject(returnResult);
        // The JSON is written straight into the response, which is then ended, so the client
        // receives this body as is; the return value is not what carries the output.
        Context.Response.ContentEncoding = Encoding.GetEncoding("UTF-8");
        Context.Response.ContentType = "application/json; charset=utf-8";
        Context.Response.Write(returnJson);
        Context.Response.End();
        return returnJson;
    }

    /// <summary>
    /// OA申请结束后合同同步录入易维
    /// </summary>
    /// <param name="Json">
    ///  必要入参：startDate：开始日期, endDate: 结束日期，emp_id: 工号 , OA_number: OA单号, Company:公司代码 ， SYS_USER ：操作人
    /// </param>
    /// <returns></returns>
    [WebMethod(Description = "OA申请结束后合同同步录入易维")]
    public String SetHT_DQ(string Json)
    {
        Dictionary<string, object> returnResult = new Dictionary<string, object>();
        string returnJson;
        try
        {
            JObject input = (JObject)JsonConvert.DeserializeObject(Json, typeof(JObject));

            string Company = "1010";
            // startDate, endDate, emp_id, OA_number and SYS_USER are all required; a missing one
            // makes ToString throw, and the call reports IsSuccess false.
            string startDate = input["startDate"].ToString();//开始日期
            string endDate = input["endDate"].ToString();//结束日期
            string emp_id = input["emp_id"].ToString();//工号
            string oa_number = input["OA_number"].ToString();//OA单号
            string sys_user = input["SYS_USER"].ToString();//操作人

            if (input.Property("Company") != null)
            {
                Company = input["Company"].ToString();
            }
            // Converts the OA id back to the HR form, e.g. "XNY0012" becomes "NY0012"; ids without
            // "XNY" pass through unchanged.
            emp_id = emp_id.Replace("XNY", "NY");

            string ywtype = YwType(Company);
            Database db = new Database();

            if (!string.IsNullOrEmpty(ywtype))
            {
                db.Type = ywtype;
                // Fetches the employee's current contract rows with the same type, newest-flag and
                // enabled filter that GetHT_DQ uses, but with no date range.
                string sql = string.Format(@"select * from H_HT_1 where ht_enabled = 1 and ht_new_flag = 1 and HT_TYPE = '001' and HT_ID = @HT_ID ", emp_id);
                SqlParameter[] parameters1 ={
                                                   db.MakeInParam("@HT_ID",SqlDbType.NVarChar, 50,emp_id)};
                DataTable dt = new DataTable();
                dt = db.RunSql(sql, parameters1);
                string strSql = "";
                // Renews each current row: a copy is inserted with the OA number as its HT_CODE,
                // and the old row is retired in the same batch.
                foreach (DataRow item in dt.Rows)
                {
                    strSql = "";
                    // The copy takes the new dates and the operator, stamps the sign and change
                    // dates with GETDATE(), and raises HT_LINE, HT_QD_TYPE, HT_CONF and
                    // ht_extend_line by one, counting null as 1, so 3 becomes 4 and null becomes
                    // 2. HT_YEAR gets DATEDIFF in months, which counts month boundaries crossed: a
                    // start and an end in the same calendar month three years apart give 36. The
                    // INSERT has to come before the UPDATE because the copy inherits ht_enabled
                    // and ht_new_flag from the old row.
                    strSql = string.Format(@"INSERT INTO [dbo].[H_HT_1]
                                                    ([HT_CODE]
                                                       ,[HT_ID]
                                                       ,[HT_LINE]
                                                       ,[HT_FORM]
                                                       ,[HT_QD_TYPE]
                                                       ,[HT_SX_DATE]
                                                       ,[HT_ZZ_DATE]
                                                       ,[HT_QD_DATE]
                                                       ,[HT_WYJ]
                                                       ,[HT_BCJ]
                                                       ,[HT_LYZK]
                                                       ,[HT_USER]
                                                       ,[HT_CZ_DATE]
                                                       ,[HT_XQ]
                                                       ,[HT_YEAR]
                                                       ,[HT_SYQX]
                                                       ,[HT_SYQSRQ]
                                                       ,[HT_SYZZRQ]
                                                       ,[HT_TYPE]
                                                       ,[HT_CONF]
                                                       ,[ht_temp]
                                                       ,[ht_xcc]
                                                       ,[ht_extend_status]
                                                       ,[ht_extend_line]
                                                       ,[ht_breach_line]
                                                       ,[ht_breach_money]
                                                       ,[ht_breach_nummon]
                                                       ,[ht_breach_status]
                                                       ,[ht_breach_rmoney]
                                                       ,[ht_breach_train]
                                                       ,[ht_breach_money_desc]
                                                       ,[ht_new_flag]
                                                       ,[ht_yes]
                                                       ,[ht_bewrite]
                                                       ,[ht_rmk]
                                                       ,[ht_rmk2]
                                                       ,[ht_rmk3]
                                                       ,[ht_enabled])
                                            select  @OA_number 
                                                       ,[HT_ID]
                                                       ,isnull([HT_LINE],1) + 1
                                                       ,[HT_FORM]
                                                       ,isnull([HT_QD_TYPE],1) + 1
                                                       , @startDate 
                                                       , @endDate 
                                                       ,GETDATE()
                                                       ,[HT_WYJ]
                                                       ,[HT_BCJ]
                                                       ,[HT_LYZK]
                                                       , @SYS_USER 
                                                       ,GETDATE()
                                                       ,[HT_XQ]
                                                       ,DATEDIFF(month, @startDate , @endDate )
                                                       ,[HT_SYQX]
                                                       ,[HT_SYQSRQ]
                                                       ,[HT_SYZZRQ]
                                                       ,[HT_TYPE]
                                                       ,isnull([HT_CONF],1) + 1
                                                       ,[ht_temp]
                                                       ,[ht_xcc]
                                                       ,[ht_extend_status]
                                                       ,isnull([ht_extend_line],1) + 1
                                                       ,[ht_breach_line]
                                                       ,[ht_breach_money]
                                                       ,[ht_breach_nummon]
                                                       ,[ht_breach_status]
                                                       ,[ht_breach_rmoney]
                                                       ,[ht_breach_train]
                                                       ,[ht_breach_money_desc]
                                                       ,[ht_new_flag]
                                                       ,[ht_yes]
                                                       ,[ht_bewrite]
                                                       ,[ht_rmk]
                                                       ,[ht_rmk2]
                                                       ,[ht_rmk3]
                                                       ,[ht_enabled] from H_HT_1 where 
		                                               HT_CODE =  @HT_CODE ;
                                                       UPDATE H_HT_1 SET ht_enabled = 0 , ht_new_flag = 0 where HT_CODE =  @HT_CODE ;", oa_number, startDate, endDate, sys_user, item["HT_CODE"].ToString().Trim());
                    // Each renewal runs on a fresh Database set to the same ywtype.
                    db = new Database();
                    db.Type = ywtype;
                    // @HT_CODE is the old row's code; both the INSERT and the UPDATE filter on it,
                    // so the UPDATE leaves the new row, coded with the OA number, alone.
                    SqlParameter[] parameters2 ={ db.MakeInParam("@OA_number",SqlDbType.NVarChar, 50,oa_number),
                                             db.MakeInParam("@startDate",SqlDbType.NVarChar, 50,startDate),
                                             db.MakeInParam("@endDate",SqlDbType.NVarChar, 50,endDate),
                                             db.MakeInParam("@SYS_USER",SqlDbType.NVarChar, 50,sys_user),
                                             db.MakeInParam("@HT_CODE",SqlDbType.NVarChar, 50,item["HT_CODE"].ToString().Trim())};

                    db.RunSql(strSql, parameters2, false);
                }
                returnResult.Add("IsSuccess", true);
                returnResult.Add("Msg", "");
                // Data returns the rows as they were read before the renewal, that is, the old
                // contracts and not the inserted copies.
                returnResult.Add("Data", dt);
            }
            else
            {
                returnResult.Add("IsSuccess", "Y");
                returnResult.Add("Msg", "当前公司未上易维，没有写入易维");
                returnResult.Add("Data", new DataTable());
            }
        }
        catch (Exception ex)
        {
            returnResult.Add("IsSuccess", false);
            returnResult.Add("Msg", ex.Message.ToString());
            returnResult.Add("Data", new DataTable());
        }
        returnJson = JsonConvert.SerializeObject(returnResult);
        Context.Response.ContentEncoding = Encoding.GetEncoding("UTF-8");
        Context.Response.ContentType = "application/json; charset=utf-8";
        Context.Response.Write(returnJson);
        Context.Response.End();
        return returnJson;
    }

    /// <summary>
    /// OA 奖惩同步写入易维
    /// </summary>
    /// <remarks>
    ///  请求体入参：Company：公司代码，必须要有
    ///   IsUpdateStatus 是否更新状态
    ///   Tbr：提报人，必须要有
    ///   fdnumber:OA单号，必须要有
    ///   data:明细表数据，必须要有，List，包含多条明细数据
    ///   data:[{"stremplid":工号，"strAmount":奖惩类型，"strResult":奖惩经办，"prph_money":奖惩费用}]
    ///      <br/>   Company = 1180才传strAmount1180的值，其他时候不用传，程序直接取值strAmount
    /// </remarks>
    /// <returns></returns>
    [WebMethod(Description = "OA 奖惩同步写入易维")]
    public string Set_h_prph_detail()
    {


        Dictionary<string, object> returnResult = new Dictionary<string, object>();

        string Json = "";

        try
        {
            // Reads the raw request body instead of a SOAP parameter, so the client posts plain
            // JSON. The buffer is sized from the stream length and decoded as UTF-8.
            Stream s = System.Web.HttpContext.Current.Request.InputStream;
            byte[] b = new byte[s.Length];
            s.Read(b, 0, (int)s.Length);
            Json = System.Text.Encoding.UTF8.GetString(b);

            // Json.NET leaves nested values as JTokens inside an object dictionary, which is why
            // data can be cast to JArray below.
            Dictionary<string, object> args = (Dictionary<string, object>)JsonConvert.DeserializeObject(Json, typeof(Dictionary<string, object>));

            // Echoes the raw request under Parms. It is added before any check, so it appears in
            // both success and failure replies.
            returnResult.Add("Parms", Json);
            string Company = "";
            string Tbr = "";
            string fdnumber = "";
            // Only "Y" selects the status-confirm path; any other value, or no value, replaces the
            // detail rows.
            string IsUpdateStatus = "N";//页面默认为N，增删改
            string stremplid = "";
            string strAmount = "";
            string strResult = "";
            string prph_money = "0";
            JArray dy = new JArray();
            Database db = new Database();
            // Company, Tbr, fdnumber and data are required and checked in this order; the first
            // missing key throws, and its message becomes Msg with IsSuccess "N".
            if (args.ContainsKey("Company"))
            {
                Company = args["Company"].ToString();
            }
            else
            {
                throw new Exception("没有传入公司");
            }
            if (args.ContainsKey("IsUpdateStatus"))
            {
                IsUpdateStatus = args["IsUpdateStatus"].ToString();
            }
            if (args.ContainsKey("Tbr"))
            {
                Tbr = args["Tbr"].ToString();//提报人
            }
            else
            {
                throw new Exception("没有传入提报人");
            }
            if (args.ContainsKey("fdnumber"))
            {
                fdnumber = args["fdnumber"].ToString();//OA单号
            }
            else
            {
                throw new Exception("请传入OA单号");
            }
            if (args.ContainsKey("data"))
            {
                // A data value that is not a JSON array makes the cast throw, which ends in the
                // catch block.
                dy = (JArray)args["data"];
            }
            else
            {
                throw new Exception("没有传入明细表数据");
            }
            string ywtype = YwType(Company);
            // Upper-cases the reporter id and removes every "HH", e.g. "hh001234" becomes
            // "001234".
            Tbr = Tbr.ToUpper().Replace("HH", "");
            // This array is built on the first Database and used by the UPDATE or the DELETE,
            // which both need only @fd_number.
            SqlParameter[] parameters ={
                                                   db.MakeInParam("@fd_number",SqlDbType.VarChar, 50,fdnumber)};
            if (!string.IsNullOrEmpty(ywtype))
            {
                db.Type = ywtype;
                string strSql = "";
                if (IsUpdateStatus.Equals("Y"))
                {
                    // Confirms the form: rows under this OA number that are still 'N' become 'Y'
                    // with today's effective date. Rows already 'Y' keep their date, and the data
                    // rows are not read on this path.
                    strSql = @"update h_prph_detail set prph_status='Y',prphd_eff_date=getdate()   where prph_code= @fd_number  and prph_status='N'";
                    db.RunSql(strSql, parameters, false);
                }
                else
                {
                    /*修改删除之前先清除该单据数据*/
                    strSql = @"delete from h_prph_detail where prph_code= @fd_number ";
                    // Clearing every row for the OA number first means a resubmission replaces the
                    // earlier detail set instead of adding to it.
                    db.RunSql(strSql, parameters, false);
                    for (int i = 0; i < dy.Count; i++)
                    {
                        JObject data = (JObject)dy[i];
                        // Resets the per-row values so that a field missing from this row can't
                        // carry over the previous row's value.
                        stremplid = ""; strAmount = ""; strResult = ""; prph_money = "0";
                        if (data.Property("stremplid") != null)
                        {
                            stremplid = data["stremplid"].ToString();
                        }

                        if (string.IsNullOrEmpty(stremplid))
                        {
                            throw new Exception("被提报奖惩人员不能为空");
                        }
                        // Both replacements apply anywhere in the id, e.g. "HHXNY012" becomes
                        // "NY012".
                        stremplid = stremplid.Replace("XNY", "NY");
                        stremplid = stremplid.Replace("HH", "");
                        // For companies other than 1180, strAmount must be numeric and is floored
                        // to an integer, e.g. "3.7" gives "3" and "-1.5" gives "-2"; non-numeric
                        // text throws. Company 1180 instead takes strAmount1180 as text,
                        // unchanged, and ignores strAmount.
                        if (data.Property("strAmount") != null && !Company.Equals("1180"))
                        {
                            int amount = (int)Math.Floor(Convert.ToDouble(data["strAmount"].ToString()));//小数取整
                            strAmount = amount.ToString();
                        }
                        if (data.Property("strAmount1180") != null && Company.Equals("1180"))
                        {
                            strAmount = data["strAmount1180"].ToString();
                        }
                        // Rejects an empty type. This also catches a missing key, and company 1180
                        // sending only strAmount.
                        if (string.IsNullOrEmpty(strAmount))
                        {
                            throw new Exception("奖惩类型不能为空");
                        }
                        if (data.Property("strResult") != null)
                        {
                            strResult = data["strResult"].ToString();
                        }
                        if (data.Property("prph_money") != null)
                        {
                            prph_money = data["prph_money"].ToString();
                        }

                        // A prph_money value that doesn't parse as a double, such as "abc" or an
                        // empty string, is sent as 0 instead of failing the row.
                        double paraDouble = 0;
                        if (!double.TryParse(prph_money, out paraDouble))
                        {
                            prph_money = "0";
                        }

                        // Index 5 is the @outResult output parameter, which the checks after the
                        // call read by position; reordering this array would break them.
                        parameters = new SqlParameter[]{
                                                   db.MakeInParam("@Name",SqlDbType.NVarChar, 50,fdnumber),
                                                   db.MakeInParam("@man",SqlDbType.NVarChar, 20,Tbr),
                                                   db.MakeInParam("@stremplid",SqlDbType.NVarChar, 20,stremplid),
                                                   db.MakeInParam("@strAmount",SqlDbType.NVarChar, 20,strAmount),
                                                   db.MakeInParam("@strResult",SqlDbType.NVarChar, 4000,strResult),
                                                   db.MakeOutParam("@outResult",SqlDbType.Int,4),
                                                   db.MakeInParam("@prph_money",SqlDbType.Decimal, 30,prph_money)
                                         };
                        // Sends each row to the stored procedure h_prph_detail_insertD, which
                        // answers through @outResult. Codes 1, 2 and 3 become the exceptions
                        // below, and the first one stops the loop, so later rows are not sent.
                        db.RunProc("h_prph_detail_insertD", parameters, true);
                        if (parameters[5].Value.ToString() == "1")
                        {
                            throw new Exception("工号有问题");
                        }
                        if (parameters[5].Value.ToString() == "2")
                        {
                            throw new Exception("奖惩类型易维未找到，请联系OA管理员修改模板类型名称");
                        }
                        if (parameters[5].Value.ToString() == "3")
                        {
                            throw new Exception("找不到最大值");
                        }
                    }
                }

                // Reached only after every row passed, or after the status update.
                returnResult.Add("IsSuccess", "Y");
                returnResult.Add("Msg", "上传易维成功");
            }
            else
            {
                returnResult.Add("IsSuccess", "Y");
                returnResult.Add("Msg", "当前公司未上易维，没有写入易维");
            }

        }
        catch (Exception ex)
        {
            returnResult.Add("IsSuccess", "N");
            returnResult.Add("Msg", ex.Message.ToString());
        }


        string returnJson;
        returnJson = JsonConvert.SerializeObject(returnResult);
        Context.Response.ContentEncoding = Encoding.GetEncoding("UTF-8");
        Context.Response.ContentType = "application/json; charset=utf-8";
        Context.Response.Write(returnJson);
        Context.Response.End();
        return returnJson;
    }

    /// <summary>
    /// 获取易维奖惩类型
    /// </summary>
    /// <returns></returns>
    [WebMethod(Description = "获取易维奖惩类型")]
    public String Get_h_prph_type()
    {
        // Keeps isSuccess and msg in locals and adds the keys once, after the try. Success and
        // failure replies therefore share one shape: IsSuccess, msg and h_prph_type, plus Parms
        // once the body has been read.
        string Parms = "";
        Dictionary<string, object> returnResult = new Dictionary<string, object>();
        bool isSuccess = true;
        string msg = "";
        Dictionary<string, string> obj = new Dictionary<string, string>();
        DataTable dt = new DataTable();
        try
        {
            Stream s = System.Web.HttpContext.Current.Request.InputStream;
            byte[] b = new byte[s.Length];
            s.Read(b, 0, (int)s.Length);
            Parms = System.Text.Encoding.UTF8.GetString(b);
            Dictionary<string, object> args = (Dictionary<string, object>)JsonConvert.DeserializeObject(Parms, typeof(Dictionary<string, object>));
            returnResult.Add("Parms", Parms);
            string Company = "";
            Database db = new Database();
            // Company is required; without it the reply carries IsSuccess false and an empty
            // table.
            if (args.ContainsKey("Company"))
            {
                Company = args["Company"].ToString();
            }
            else
            {
                throw new Exception("没有传入公司");
            }
            if (args.ContainsKey("factory"))
            {
                string factory = args["factory"].ToString();
            }
            string ywtype = YwType(Company);

            // Returns every row of h_prph_type. When the company has no database the reply is a
            // success with an empty table.
            if (!string.IsNullOrEmpty(ywtype))
            {
                db.Type = ywtype;
                // An empty array is passed because the query takes no parameters.
                SqlParameter[] parameters = new SqlParameter[] { };
                string strSql = @"select * from h_prph_type";
                dt = db.RunSql(strSql, parameters);
            }
        }
        catch (Exception ex)
        {
            msg = ex.Message;
            isSuccess = false;
        }
        returnResult.Add("IsSuccess", isSuccess);
        returnResult.Add("msg", msg);
        returnResult.Add("h_prph_type", dt);
        string returnJson = JsonConvert.SerializeObject(returnResult);
        Context.Response.ContentEncoding = Encoding.GetEncoding("UTF-8");
        Context.Response.ContentType = "application/json; charset=utf-8";
        Context.Response.Write(returnJson);
        Context.Response.End();
        return returnJson;
    }

    /// <summary>
    /// OA加班申请写入易维加班数据
    /// </summary>
    /// <returns></returns>
    [WebMethod(Description = "OA加班申请只写加班数据  待写")]
    public String OvertimeApplication()
    {
        // Reports at two levels: Data holds one entry per processed row with its own IsSuccess,
        // msg and IsSu, while the top-level IsSuccess turns "N" when any row fails or the batch
        // stops on an exception.
        string Parms = "";
        Dictionary<string, object> returnResult = new Dictionary<string, object>();
        // Declared outside the try, so rows handled before an exception still appear in Data, and
        // their inserts stay in place.
        List<Dictionary<string, object>> returnData = new List<Dictionary<string, object>>();
        string isSuccess = "Y";
        string msg = "";
        try
        {
            Stream s = System.Web.HttpContext.Current.Request.InputStream;
            byte[] b = new byte[s.Length];
            s.Read(b, 0, (int)s.Length);
            Parms = System.Text.Encoding.UTF8.GetString(b);
            Dictionary<string, object> args = (Dictionary<string, object>)JsonConvert.DeserializeObject(Parms, typeof(Dictionary<string, object>));
            returnResult.Add("Parms", Parms);
            // These values live outside the loop. ov_reason, ov_user, IsSu and ov_hour are reset
            // for each row, but item_emp_id is not: a row without emp_id uses the last row-level
            // id seen, or the top-level emp_id if there was none.
            string Company = "", emp_id = "", ov_begdate = "", ov_enddate = "", ov_user = "", ov_reason = "";
            int ov_caltype = 0;
            string shift_date = "";
            int IsSu = 0;
            string errmsg = "", ov_hour = "0", item_emp_id = "";
            Database db = new Database();
            if (args.ContainsKey("Company"))
            {
                Company = args["Company"].ToString();
            }
            else
            {
                throw new Exception("没有传入公司, 请选好公司");
            }

            if (args.ContainsKey("factory"))
            {
                string factory = args["factory"].ToString();
            }

            if (args.ContainsKey("department"))
            {
                string department = args["department"].ToString();
            }
            string ywtype = YwType(Company);
            if (!string.IsNullOrEmpty(ywtype))
            {
                // The top-level emp_id is required only when the company has a database, and it
                // serves as the default for the rows.
                if (args.ContainsKey("emp_id"))
                {
                    emp_id = args["emp_id"].ToString();
                }
                else
                {
                    throw new Exception("没有传入加班人员，请填入加班人员");
                }

                db.Type = ywtype;
                JArray dataArray = new JArray();
                if (args.ContainsKey("Data"))
                {
                    dataArray = (JArray)args["Data"];
                }
                else
                {
                    throw new Exception("数据Data没传，请添加明细表数据");
                }

                // Rows are handled in order. A missing shift_date, ov_begdate, ov_enddate or
                // ov_caltype, or an ov_caltype or IsSu that is not an integer, throws and ends the
                // whole batch at that row.
                for (int i = 0; i < dataArray.Count; i++)
                {
                    Dictionary<string, object> elitem = new Dictionary<string, object>();

                    JObject itmRow = (JObject)dataArray[i];
                    ov_reason = ""; ov_user = ""; IsSu = 0; ov_hour = "0";
                    if (itmRow.Property("emp_id") != null)
                    {
                        item_emp_id = itmRow["emp_id"].ToString();
                    }
                    if (!string.IsNullOrEmpty(item_emp_id))
                    {
                        emp_id = item_emp_id;
                    }
                    if (itmRow.Property("shift_date") != null)
                    {
                        shift_date = itmRow["shift_date"].ToString();
                    }
                    else
                    {
                        throw new Exception("数据shift_date没传，请输入加班日期");
                    }
                    if (itmRow.Property("ov_begdate") != null)
                    {
                        ov_begdate = itmRow["ov_begdate"].ToString();
                    }
                    else
                    {
                        throw new Exception("数据ov_begdate没传，请输入加班开始时间");
                    }
                    if (itmRow.Property("ov_enddate") != null)
                    {
                        ov_enddate = itmRow["ov_enddate"].ToString();
                    }
                    else
                    {
                        throw new Exception("数据ov_enddate没传，请输入加班结束时间");
                    }
                    if (itmRow.Property("ov_reason") != null)
                    {
                        ov_reason = itmRow["ov_reason"].ToString();
                    }
                    if (itmRow.Property("ov_user") != null)
                    {
                        ov_user = itmRow["ov_user"].ToString();
                    }
                    if (itmRow.Property("ov_caltype") != null)
                    {
                        ov_caltype = Convert.ToInt32(itmRow["ov_caltype"].ToString());
                    }
                    else
                    {
                        throw new Exception("数据ov_caltype没传，请选择计算方式");
                    }
                    if (itmRow.Property("IsSu") != null)
                    {
                        IsSu = Convert.ToInt32(itmRow["IsSu"].ToString());
                    }
                    if (itmRow.Property("ov_hour") != null)
                    {
                        ov_hour = itmRow["ov_hour"].ToString();
                    }
                    // An empty or missing ov_user is stored as "OA_NEW".
                    if (string.IsNullOrEmpty(ov_user))
                    {
                        ov_user = "OA_NEW";
                    }
                    // Normalises the id: "XNY" becomes "NY", and an id without "NY" that is longer
                    // than six characters keeps only its last six, e.g. "HH00123456" becomes
                    // "123456". Ids containing "NY" keep their full length.
                    emp_id = emp_id.Replace("XNY", "NY");
                    if (!emp_id.Contains("NY") && emp_id.Length > 6)
                    {
                        emp_id = emp_id.Substring(emp_id.Length - 6, 6);
                    }
                    // A non-zero IsSu marks a row the caller says was already written; it is
                    // answered as a success without touching the database.
                    if (IsSu == 0)
                    {
                        // ov_nbr joins the trimmed emp_id, the begin date in style 11 (yy/mm/dd)
                        // and the begin time in style 108 (hh:mi:ss). Nothing is inserted if a
                        // stored record for the employee contains the new begin or the new end
                        // strictly inside it, or lies wholly within the new range; touching at a
                        // boundary doesn't block. With 18:00–20:00 stored, 19:00–21:00 and an
                        // identical range are skipped, but 20:00–22:00 is inserted.
                        string strSql = @"insert into h_kq_over(ov_nbr,emp_id,ov_date,ov_begdate,ov_enddate,ov_hour,ov_reason,ov_user,ov_time,ov_caltype)
                        select RTRIM(LTRIM(@emp_id))+ CONVERT(varchar,cast( @ov_begdate   as datetime),11) + CONVERT(varchar,cast( @ov_begdate   as datetime),108) ,
                        RTRIM(LTRIM(@emp_id)), @shift_date , @ov_begdate , @ov_enddate , @ov_hour , @ov_reason , @ov_user ,GETDATE(), @ov_caltype  where (not exists(select 1 from h_kq_over 
                        where emp_id = @emp_id and ( @ov_begdate  > ov_begdate and  @ov_begdate  < ov_enddate))) and (not exists(select 1 from h_kq_over  where emp_id = @emp_id 
                        and (( @ov_begdate  <= ov_begdate and  @ov_enddate  >= ov_enddate) or (@ov_begdate > ov_begdate and @ov_begdate < ov_enddate )  or (@ov_enddate > ov_begdate and @ov_enddate < ov_enddate ) )))";
                        errmsg = "";
                        // Every value goes in as NVarChar, including the integer ov_caltype, which
                        // leaves any conversion to SQL Server.
                        SqlParameter[] parameters = new SqlParameter[]{
                                               db.MakeInParam("@emp_id",SqlDbType.NVarChar, 50,emp_id),
                                               db.MakeInParam("@shift_date",SqlDbType.NVarChar, 20,shift_date),
                                               db.MakeInParam("@ov_begdate",SqlDbType.NVarChar, 20,ov_begdate),
                                               db.MakeInParam("@ov_enddate",SqlDbType.NVarChar, 20,ov_enddate),
                                               db.MakeInParam("@ov_hour",SqlDbType.NVarChar, 20,ov_hour),
                                               db.MakeInParam("@ov_reason",SqlDbType.NVarChar, 500,ov_reason),
                                               db.MakeInParam("@ov_user",SqlDbType.NVarChar, 20,ov_user),
                                               db.MakeInParam("@ov_caltype",SqlDbType.NVarChar, 20,ov_caltype)};
                        // When this RunSql overload returns false, the row is marked with IsSu 0,
                        // the overall result becomes "N" and the row's message is added to msg
                        // after "---". The remaining rows still run.
                        if (db.RunSql(strSql, ref errmsg, parameters))
                        {
                            elitem.Add("IsSuccess", "Y");
                            elitem.Add("msg", "写入成功");
                            elitem.Add("IsSu", 1);
                        }
                        else
                        {
                            elitem.Add("IsSuccess", "N");
                            elitem.Add("msg", errmsg);
                            elitem.Add("IsSu", 0);
                            isSuccess = "N";
                            msg += "---" + errmsg;
                        }
                    }
                    else
                    {
                        elitem.Add("IsSuccess", "Y");
                        elitem.Add("msg", "写入成功");
                        elitem.Add("IsSu", 1);
                    }
                    returnData.Add(elitem);
                }
            }
            else
            {
                // With no database for the company, the reply is a success with an empty Data
                // list.
                isSuccess = "Y";
                msg = "当前公司未上易维，没有写入易维";
            }
        }
        catch (Exception ex)
        {
            // A thrown exception replaces msg, dropping the per-row messages collected so far,
            // while Data keeps the rows already handled.
            msg = ex.Message;
            isSuccess = "N";
        }
        returnResult.Add("IsSuccess", isSuccess);
        returnResult.Add("msg", msg);
        returnResult.Add("Data", returnData);
        string returnJson = JsonConvert.SerializeObject(returnResult);
        Context.Response.ContentEncoding = Encoding.GetEncoding("UTF-8");
        Context.Response.ContentType = "application/json; charset=utf-8";
        Context.Response.Write(returnJson);
        Context.Response.End();
        return returnJson;
    }
}
