/*
 * Serves HR lookups and account actions as web methods, most returning JSON text built either by
 * serializing result<object> or by concatenating strings. Employee-based methods first turn the
 * caller's id into a connection choice: a prefix such as HH, XLX, JX, JY, XNY or S sets DB.Type on
 * a new Database and is stripped or rewritten before the id reaches SQL or a stored procedure.
 * matchVerificationCode calls resetOAPassWord once a code checks out, then marks the code used.
 * sealAuthorize and unlockSAP instead call remote HTTP services through webhttprespone and reduce
 * each reply to a short status.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Web;
using System.Web.Services;

using System.Data;
using System.Data.SqlClient;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;
using autoLinkDataBase;

using System.Net;
using System.Text;
using Microsoft.Dynamics.BusinessConnectorNet;

public partial class Service : System.Web.Services.WebService
{

    /// <summary>
    /// Validates a code issued for this employee and phone, resets the OA password through
    /// resetOAPassWord, then consumes the code. Because of this order, a failed lookup never
    /// reaches the reset or the update. The outcome is written straight to the response as JSON, so
    /// the method returns nothing.
    /// </summary>
    [WebMethod(Description = "重置OA密码验证验证码")]
    public void matchVerificationCode(string emp_id, string phone, string VerificationCode)
    {
        String send = "";
        try{
            Database DB = new Database();
            // A row counts only if [use] is still null and the code was stored less than five
            // minutes before now, by the database clock. A code stored six minutes earlier matches
            // no row and is reported as invalid.
            string str = "select *  from VerificationCode where emp_id = @emp_id and phone = @phone and emp_VerificationCode = @VerificationCode and [use] is null and emp_VerificationCodeDate > DATEADD(MINUTE, -5, GETDATE())";
            DB.Type = "19";
            SqlParameter[] parameters = {
                DB.MakeInParam("@emp_id", SqlDbType.VarChar, 50, emp_id),
                DB.MakeInParam("@phone", SqlDbType.VarChar, 50, phone),
                DB.MakeInParam("@VerificationCode", SqlDbType.VarChar, 50, VerificationCode) 
            };
            DataTable dtTable = new System.Data.DataTable();
 
            try
            {
                dtTable = DB.RunSql(str, parameters);
                // No row, or a null table, raises the invalid-code error (expired or already
                // used), which the outer catch turns into code 400.
                if (dtTable == null || dtTable.Rows.Count <= 0)
                {
                    throw new Exception("无效的验证码(失效或已被使用)");
                }
                else
                {
                    // resetOAPassWord reports its outcome as a JSON string rather than throwing,
                    // and that string is not read here. Control therefore reaches the update below
                    // once the call returns.
                    resetOAPassWord(emp_id);
                }
            }
            catch (Exception err)
            {
                // Rewrapping keeps only the message, which the outer catch places in both msg and
                // data.
                throw new Exception(err.Message);
            }
            
            // The update matches on the three values alone, without the time or [use] filter.
            // Every stored row with this code for this employee and phone is therefore marked Y.
            str = "update VerificationCode set [use] = 'Y'  where emp_id = @emp_id and phone = @phone and emp_VerificationCode = @VerificationCode";
            try{
                SqlParameter[] parameters2 = {
                    DB.MakeInParam("@emp_id", SqlDbType.VarChar, 50, emp_id),
                    DB.MakeInParam("@phone", SqlDbType.VarChar, 50, phone),
                    DB.MakeInParam("@VerificationCode", SqlDbType.VarChar, 50, VerificationCode) 
                };
                DB.RunSql(str, parameters2, false);

            }
            catch (Exception err2)
            {
                throw new Exception(err2.Message);
            }

            // On success the reply has code 200 and empty data; the catch below uses 400 and
            // repeats the message in data and msg.
            result<object> result = new result<object>();
            result.data = "";
            result.msg = "已重置密码";
            result.code = 200;
            send = JsonConvert.SerializeObject(result);
        }
        catch (Exception err)
        {
            result<object> result = new result<object>();
            result.code = 400;
            result.data = err.Message;
            result.msg = err.Message;
            send = JsonConvert.SerializeObject(result);
        }


        // The JSON is written directly and Response.End then stops the request, so no SOAP
        // envelope follows it.
        Context.Response.ContentEncoding = Encoding.GetEncoding("UTF-8");
        //定义响应数据类型
        Context.Response.ContentType = "application/json; charset=utf-8";
        //以字符串形式定义向客户端返回的信息
        Context.Response.Write(send);
        //终止aspx页面的运行
        Context.Response.End(); 

    }

    /// <summary>
    /// Prefix routing shared by the employee methods. The checks run on the upper-cased id, so hh
    /// and HH behave alike, and the first match wins. HH, JX and JY drop two characters and XLX
    /// drops three, keeping the rest of the original id, so hh1234 queries 1234 with Type 2. An S
    /// id keeps its full value with Type hy, and any other id is used as typed with Type 0.
    /// </summary>
    [WebMethod(Description = "HR考勤小程序查询培训记录，emp_id工号")]
    public string emp_train_all(string emp_id)
    {

        try{
            autoLinkDataBase.Database DB = new autoLinkDataBase.Database();
            DB.Type = "0";
            if (emp_id.ToUpper().StartsWith("HH"))
            {
                DB.Type = "2";
                emp_id = emp_id.Substring(2);
            }
            else if (emp_id.ToUpper().StartsWith("XLX"))
            {
                DB.Type = "3";
                emp_id = emp_id.Substring(3);
            }
            else if (emp_id.ToUpper().StartsWith("JX"))
            {
                DB.Type = "4";
                emp_id = emp_id.Substring(2);
            }
            else if (emp_id.ToUpper().StartsWith("JY"))
            {
                DB.Type = "20";
                emp_id = emp_id.Substring(2);
            }
            else if (emp_id.ToUpper().StartsWith("XNY"))
            {
                DB.Type = "0";
                emp_id = emp_id.ToUpper();

                // The part after XNY must be an integer, or Convert.ToInt32 throws and the catch
                // reports code 400. Inside 102962 to 105539, bounds included, the prefix becomes
                // NY, so XNY103000 turns into NY103000. Outside that range the prefix is dropped,
                // so XNY100 turns into 100.
                if (Convert.ToInt32(emp_id.ToUpper().Replace("XNY", "")) >= 102962
                    && Convert.ToInt32(emp_id.ToUpper().Replace("XNY", "")) <= 105539)
                {
                    emp_id = emp_id.Replace("XNY", "NY");
                }
                else
                {
                    emp_id = emp_id.Replace("XNY", "");
                }
            }
            else if (emp_id.ToUpper().StartsWith("S"))
            {
                DB.Type = "hy";
            }

            // emp_id is wrapped in % for LIKE, so any all_empid containing it matches: 123 also
            // finds 0123 and 1234. Rows are ordered with the highest all_id first.
            string str = @"SELECT
	                           convert(  date,all_date ,211) all_date,
	                           convert(  date,all_DateEnd ,211) all_DateEnd,
                               all_lession,
	                           all_TrainAddr,
	                           all_attend,
	                           all_result,
	                           all_hours,
	                           all_teacher,
	                           all_remark
                           FROM
	                           h_train_all 
                           WHERE
	                           all_empid LIKE @emp_id 
                           ORDER BY 
	                           all_id DESC ";

            DataTable dtTable = new System.Data.DataTable();
            try
            {
                SqlParameter[] parameters ={
                    DB.MakeInParam("@emp_id", SqlDbType.VarChar, 50, "%"+emp_id+"%")
                };
                dtTable = DB.RunSql(str, parameters);
                
            }
            catch (Exception err)
            {
                throw new Exception(err.Message);
            }

            // No rows becomes an error, so callers get code 400 with the not-found message plus
            // the input hint, never an empty list with code 200.
            if (dtTable.Rows.Count == 0)
            {
                throw new Exception("未找到对应人员,请核对工号");
            }

            DB.Close();
            
            result<object> result = new result<object>();
            // data holds whatever Serialize makes of the table, and count holds its row count.
            result.data = Serialize(dtTable);
            result.count = dtTable.Rows.Count;
            result.msg = "查询成功";
            result.code = 200;
            return JsonConvert.SerializeObject(result);
        }
        catch (Exception err)
        {
            result<object> result = new result<object>();
            result.code = 400;
            result.msg = err.Message.ToString()+"请检查输入内容";
            return JsonConvert.SerializeObject(result);
        }

    }

    /// <summary>
    /// Uses the same prefix routing as emp_train_all, but passes the routed id to the functions as
    /// it is, with no wildcards.
    /// </summary>
    [WebMethod(Description = "HR考勤小程序查询剩余年假/调休时间，emp_id工号")]
    public string emp_hours(string emp_id)
    {

        try{
            autoLinkDataBase.Database DB = new autoLinkDataBase.Database();
            DB.Type = "0";
            if (emp_id.ToUpper().StartsWith("HH"))
            {
                DB.Type = "2";
                emp_id = emp_id.Substring(2);
            }
            else if (emp_id.ToUpper().StartsWith("XLX"))
            {
                DB.Type = "3";
                emp_id = emp_id.Substring(3);
            }
            else if (emp_id.ToUpper().StartsWith("JX"))
            {
                DB.Type = "4";
                emp_id = emp_id.Substring(2);
            }
            else if (emp_id.ToUpper().StartsWith("JY"))
            {
                DB.Type = "20";
                emp_id = emp_id.Substring(2);
            }
            else if (emp_id.ToUpper().StartsWith("XNY"))
            {
                DB.Type = "0";
                emp_id = emp_id.ToUpper();

                if (Convert.ToInt32(emp_id.ToUpper().Replace("XNY", "")) >= 102962
                    && Convert.ToInt32(emp_id.ToUpper().Replace("XNY", "")) <= 105539)
                {
                    emp_id = emp_id.Replace("XNY", "NY");
                }
                else
                {
                    emp_id = emp_id.Replace("XNY", "");
                }
            }
            else if (emp_id.ToUpper().StartsWith("S"))
            {
                DB.Type = "hy";
            }

            // yearhours is GetYearAll minus GetYearLeave, both evaluated at the current time.
            // monthhours subtracts two GetTxHour results that differ only in their last argument,
            // 1 versus 2. ISNULL turns a missing value into 0, so a first result of 16 and a null
            // second result give 16.
            string str = @"SELECT dbo.GetYearAll ( @emp_id ,getdate()) - dbo.GetYearLeave ( @emp_id ,8,getdate()) AS yearhours,
	                    cast(isnull( [dbo].[GetTxHour] ( @emp_id, '14', getdate(), 1 ), 0 ) - isnull( [dbo].[GetTxHour] ( @emp_id, '14', getdate(), 2 ), 0 ) AS FLOAT) AS monthhours ";

            DataTable dtTable = new System.Data.DataTable();
            try
            {
                SqlParameter[] parameters ={
                    DB.MakeInParam("@emp_id", SqlDbType.VarChar, 50, emp_id)
                };
                dtTable = DB.RunSql(str, parameters);

            }
            catch (Exception err)
            {
                throw new Exception(err.Message);
            }

            // The SELECT has no FROM clause, so a successful run returns exactly one row whatever
            // the id, and the functions decide its values.
            if (dtTable.Rows.Count == 0)
            {
                throw new Exception("未找到对应人员,请核对工号");
            }
            DB.Close();
            result<object> result = new result<object>();
            result.data = Serialize(dtTable);
            result.count = dtTable.Rows.Count;
            result.msg = "查询成功";
            result.code = 200;
            return JsonConvert.SerializeObject(result);
        }
        catch (Exception err)
        {
            result<object> result = new result<object>();
            result.code = 400;
            result.msg = err.Message.ToString() + "请检查输入内容";
            return JsonConvert.SerializeObject(result);
        }

    }
   

    /// <summary>
    /// Looks up two stored fields for one employee through the h_emp_password_select procedure and
    /// returns them with a status text in hand-built JSON. Errors from the procedure call only
    /// change result; they are not thrown.
    /// </summary>
    [WebMethod(Description = "HR薪资员工查询，emp_id工号, company:公司(hxdz, hhgd)")]
    public string h_emp_password_select(string emp_id)
    {
        string retStr = "OK";
        string emp_card = ""; //身份证信息
        string emp_pass = ""; //工资密码
        autoLinkDataBase.Database DB = new autoLinkDataBase.Database();
        DB.Type = "0";
        if (emp_id.ToUpper().StartsWith("HH"))
        {
            DB.Type = "2";
            emp_id = emp_id.Substring(2);
        }
        else if (emp_id.ToUpper().StartsWith("XLX"))
        {
            DB.Type = "3";
            emp_id = emp_id.Substring(3);
        }
        else if (emp_id.ToUpper().StartsWith("JX"))
        {
            DB.Type = "4";
            emp_id = emp_id.Substring(2);
        }
        else if (emp_id.ToUpper().StartsWith("JY"))
        {
            DB.Type = "20";
            emp_id = emp_id.Substring(2);
        }
        else if (emp_id.ToUpper().StartsWith("XNY"))
        {
            DB.Type = "0";
            emp_id = emp_id.ToUpper();

            if (Convert.ToInt32(emp_id.ToUpper().Replace("XNY", "")) >= 102962
                && Convert.ToInt32(emp_id.ToUpper().Replace("XNY", "")) <= 105539)
            {
                emp_id = emp_id.Replace("XNY", "NY");
            }
            else
            {
                emp_id = emp_id.Replace("XNY", "");
            }
        }
        else if (emp_id.ToUpper().StartsWith("S"))
        {
            DB.Type = "hy";
        }
        // The output parameter sits at index 1, and the checks below read it there, so the array
        // order must stay as it is.
        SqlParameter[] parameters = {DB.MakeInParam("@emp_id",SqlDbType.Char,12,emp_id),
                    DB.MakeOutParam("@result", SqlDbType.Int, 4)};
        DataSet dataset = new DataSet();
        try
        {
            DB.RunProc("h_emp_password_select", parameters, ref dataset, false);
            // @result values -1 and -2 map to fixed messages. Any other value, including a null
            // output read as an empty string, takes the data branch and keeps result as OK.
            if (parameters[1].Value.ToString() == "-1")
                retStr = "工号不存在";
            else if (parameters[1].Value.ToString() == "-2")
                retStr = "数据库运行出错";
            else
            {
                DataTable dtTable = dataset.Tables[0];
                if (dtTable.Rows.Count > 0)
                {
                    // Fields are read by position, columns 1 and 2 of the first row, so the
                    // procedure's column order must not change. With no rows, both stay empty
                    // while result is still OK.
                    emp_card=dtTable.Rows[0][1].ToString().Trim();
                    emp_pass=dtTable.Rows[0][2].ToString().Trim();
                }
            }
        }
        catch (Exception esql)
        {
            // On any exception, result carries the error text, and emp_card and emp_pass stay
            // empty.
            retStr = "查询出错" + esql.Message;
        }
       
        Dictionary<string, object> keyDict = new Dictionary<string, object>();
        keyDict.Add("result", retStr);
        // emp_id in the reply is the routed value after prefix stripping, not the caller's input.
        keyDict.Add("emp_id", emp_id);
        keyDict.Add("emp_card", emp_card);
        keyDict.Add("emp_pass", emp_pass);
        string jsonStr="";
        // Every value is emitted as a quoted string and the trailing comma is trimmed, giving for
        // example {"result":"OK","emp_id":"1234","emp_card":"","emp_pass":""}.
        jsonStr = "{";
        foreach (KeyValuePair<string, object> pair in keyDict)
        {
            jsonStr += "\"" + pair.Key + "\":\"" + pair.Value + "\",";
        }
        jsonStr = jsonStr.TrimEnd(new char[] { ',' });
        jsonStr += "}";
        return jsonStr;
    }

    [WebMethod(Description = "HR薪资员工密码更改，emp_id工号，emp_pass新密码, company:公司(hxdz, hhgd)")]
    public string h_emp_password_update(string emp_id, string emp_pass)
    {
        string retStr = "OK";
        autoLinkDataBase.Database DB = new autoLinkDataBase.Database();
        DB.Type = "0";
        if (emp_id.ToUpper().StartsWith("HH"))
        {
            DB.Type = "2";
            emp_id = emp_id.Substring(2);
        }
        else if (emp_id.ToUpper().StartsWith("XLX"))
        {
            DB.Type = "3";
            emp_id = emp_id.Substring(3);
        }
        else if (emp_id.ToUpper().StartsWith("JX"))
        {
            DB.Type = "4";
            emp_id = emp_id.Substring(2);
        }
        else if (emp_id.ToUpper().StartsWith("JY"))
        {
            DB.Type = "20";
            emp_id = emp_id.Substring(2);
        }
        else if (emp_id.ToUpper().StartsWith("XNY"))
        {
            DB.Type = "0";
            emp_id = emp_id.ToUpper();

            if (Convert.ToInt32(emp_id.ToUpper().Replace("XNY", "")) >= 102962
                && Convert.ToInt32(emp_id.ToUpper().Replace("XNY", "")) <= 105539)
            {
                emp_id = emp_id.Replace("XNY", "NY");
            }
            else
            {
                emp_id = emp_id.Replace("XNY", "");
            }
        }
        else if (emp_id.ToUpper().StartsWith("S"))
        {
            DB.Type = "hy";
        }
        SqlParameter[] parameters = {
                DB.MakeInParam("@emp_id",SqlDbType.Char,12,emp_id),
                DB.MakeOutParam("@result", SqlDbType.Int, 4),
                DB.MakeInParam("@emp_pass",SqlDbType.Char,32,emp_pass)
                               };
        DataSet dataset = new DataSet();
        try
        {
            DB.RunProc("h_emp_password_update", parameters, ref dataset, false);
            if (parameters[1].Value.ToString() == "-1")
                retStr = "工号不存在";
            else if (parameters[1].Value.ToString() == "-2")
                retStr = "数据库运行出错";
        }
        catch (Exception esql)
        {
            retStr = "出错：" + esql.Message;
        }

        Dictionary<string, object> keyDict = new Dictionary<string, object>();
        keyDict.Add("result", retStr);
        string jsonStr = "" ;
        jsonStr = "{";
        foreach (KeyValuePair<string, object> pair in keyDict)
        {
            jsonStr +="\"" + pair.Key + "\":\"" + pair.Value + "\",";
        }
        jsonStr = jsonStr.TrimEnd(new char[] { ',' });
        jsonStr += "}";
        return jsonStr;
    }
    /// <summary>
    /// Clamps the requested month, then fetches one stored value for it from h_emp_wage_select.
    /// waged_mon must start with yyyyMM, because the code inserts a slash after four characters and
    /// parses the first day of that month. A parse failure is not caught in this method.
    /// </summary>
    [WebMethod(Description = "HR薪资查询，emp_id工号，waged_mon月份(固定6位，比如202007 ), company:公司(hxdz, hhgd)")]
    public string h_emp_wage_select(string emp_id, string waged_mon)
    {
        // The latest allowed month is two months back, or one month back once the day is past 20.
        // On day 25 of month M, a request for M becomes M-1; on day 10 it becomes M-2. Earlier
        // months pass unchanged.
        int nday = DateTime.Now.Day;
        string maxDate = DateTime.Now.AddMonths(-2).ToString("yyyy/MM");
        if (nday > 20)
        {
            maxDate = DateTime.Now.AddMonths(-1).ToString("yyyy/MM");
        }
        DateTime curDateTime = DateTime.Parse(waged_mon.Insert(4, "/") + "/01");
        if (DateTime.Parse(maxDate + "/01") < curDateTime)
        {
            // The slashes are removed to get back the six-digit form that the procedure receives.
            waged_mon = maxDate.Replace("/","");
        }


        string retStr = "OK";
        string jsonStr = "";
        autoLinkDataBase.Database DB = new autoLinkDataBase.Database();
        DB.Type = "0";
        if (emp_id.ToUpper().StartsWith("HH"))
        {
            DB.Type = "2";
            emp_id = emp_id.Substring(2);
        }
        else if (emp_id.ToUpper().StartsWith("XLX"))
        {
            DB.Type = "3";
            emp_id = emp_id.Substring(3);
        }
        else if (emp_id.ToUpper().StartsWith("JX"))
        {
            DB.Type = "4";
            emp_id = emp_id.Substring(2);
        }
        else if (emp_id.ToUpper().StartsWith("JY"))
        {
            DB.Type = "20";
            emp_id = emp_id.Substring(2);
        }
        else if (emp_id.ToUpper().StartsWith("XNY"))
        {
            DB.Type = "0";
            emp_id = emp_id.ToUpper();

            if (Convert.ToInt32(emp_id.ToUpper().Replace("XNY", "")) >= 102962
                && Convert.ToInt32(emp_id.ToUpper().Replace("XNY", "")) <= 105539)
            {
                emp_id = emp_id.Replace("XNY", "NY");
            }
            else
            {
                emp_id = emp_id.Replace("XNY", "");
            }
        }
        else if (emp_id.ToUpper().StartsWith("S"))
        {
            DB.Type = "hy";
        }
        
        SqlParameter[] parameters = {
                DB.MakeInParam("@emp_id",SqlDbType.Char,12,emp_id),
                DB.MakeOutParam("@result", SqlDbType.Int, 4),
                DB.MakeInParam("@waged_mon",SqlDbType.Char,20,waged_mon)
                               };
        DataSet dataset = new DataSet();
        try
        {
            DB.RunProc("h_emp_wage_select", parameters, ref dataset, false);
            // -1 gives the not-found-or-password-unchanged text. There is no -2 branch here, so
            // every other value reads the data.
            if (parameters[1].Value.ToString() == "-1")
                retStr = "工号不存在或者密码没改";
            else
            {
                DataTable dtTable = dataset.Tables[0];
                if (dtTable.Rows.Count > 0)
                {
                    // Only the first cell of the first row is kept, and the builder below writes
                    // it inside quotes as the content value.
                    jsonStr = dtTable.Rows[0][0].ToString();
                }
            }
        }
        catch (Exception esql)
        {
            retStr = "出错：" + esql.Message;
        }

        Dictionary<string, object> keyDict = new Dictionary<string, object>();
        keyDict.Add("result", retStr);
        keyDict.Add("content",jsonStr );
        // jsonStr can be reset here because its content has already been copied into keyDict.
        jsonStr = "";
        jsonStr = "{";
        foreach (KeyValuePair<string, object> pair in keyDict)
        {
            jsonStr += "\"" + pair.Key + "\":\"" + pair.Value + "\",";
        }
        jsonStr = jsonStr.TrimEnd(new char[] { ',' });
        jsonStr += "}";
        return jsonStr;
    }
    

    /// <summary>
    /// Returns one day's hours for one employee. The company argument, not the id prefix, picks
    /// Type 0 for hxdz and Type 2 for hhgd.
    /// </summary>
    [WebMethod(Description = "HR工时查询，emp_id工号，transdate日期(比如2020-07-01 ), company:公司(hxdz, hhgd)")]
    public string h_diary_select(string emp_id, string company, DateTime transdate)
    {
        // Adds diary_normal and diary_ov for the row matching the id and the exact diary_date
        // value.
        string strsql = "select diary_normal+diary_ov from h_diary where emp_id=@emp_id and diary_date=@diary_date";
        autoLinkDataBase.Database DB = new autoLinkDataBase.Database();
        if (company == "hxdz")
        {
            DB.Type = "0";
        }
        else if (company == "hhgd")
        {
            DB.Type = "2";            
        }
        else if (emp_id.ToUpper().StartsWith("XNY"))
        {
            DB.Type = "0";
            emp_id = emp_id.ToUpper();

            if (Convert.ToInt32(emp_id.ToUpper().Replace("XNY", "")) >= 102962
                && Convert.ToInt32(emp_id.ToUpper().Replace("XNY", "")) <= 105539)
            {
                emp_id = emp_id.Replace("XNY", "NY");
            }
            else
            {
                emp_id = emp_id.Replace("XNY", "");
            }
        }

        SqlParameter[] parameters = {
                DB.MakeInParam("@emp_id",SqlDbType.Char,12,emp_id),
                DB.MakeInParam("@diary_date",SqlDbType.DateTime,20,transdate)
                               };
        string retStr = "" ;
        decimal diaryTime = 0;
        DataSet dataset = new DataSet();
        try
        {
            DB.RunSql(strsql, parameters, ref dataset, false);
            // A null DataSet, or one without tables, is reported as a database error rather than
            // as missing data.
            if (dataset == null || dataset.Tables.Count == 0)
            {
                retStr = "数据库错误" ;
            }
            else
            {
                DataTable dtTable = dataset.Tables[0];
                if (dtTable.Rows.Count == 0)
                    retStr = "日报还未生成 或者 工号是离职状态" ;
                else
                {
                    retStr = "OK";
                    // TryParse leaves diaryTime at 0 when the cell cannot be parsed. That includes
                    // a NULL sum when either column is NULL, so such a row still reports OK with
                    // 0.
                    decimal.TryParse(dtTable.Rows[0][0].ToString(), out diaryTime);
                }
            }
        }
        catch (Exception esql)
        {
            retStr = "出错：" + esql.Message;
        }
        
        Dictionary<string, object> keyDict = new Dictionary<string, object>();
        keyDict.Add("result", retStr);
        // diaryTime goes through the same string builder, so the number appears quoted, as in
        // "diaryTime":"8.5".
        keyDict.Add("diaryTime", diaryTime);
        string jsonStr = "";
        jsonStr = "{";
        foreach (KeyValuePair<string, object> pair in keyDict)
        {
            jsonStr += "\"" + pair.Key + "\":\"" + pair.Value + "\",";
        }
        jsonStr = jsonStr.TrimEnd(new char[] { ',' });
        jsonStr += "}";
        return jsonStr;
    }

    /// <summary>
    /// Requests an authorization code from the seal service and returns plain text: OK,&lt;code&gt;
    /// on success, or NG,&lt;reason&gt; from the first failing step. title, sealId, applyerUserName
    /// and applyCount are inserted into the request JSON as quoted strings.
    /// </summary>
    [WebMethod(Description = "用章系统调用返回授权码：title标题, sealId 印章编号，applyerUserName工号，applyCount 用章数量")]
    public string sealAuthorize(string title, string sealId,string applyerUserName ,string applyCount)
    {
        string retStr = "";
        string respStr = "";
        string jsonStr = "";

        jsonStr = "{";
        jsonStr = jsonStr + "\"title\":\"" + title + "\",";
        jsonStr = jsonStr + "\"applyerUserName\":\"" + applyerUserName + "\",";
        jsonStr = jsonStr + "\"callBackUrl\":\"http://oa.example/km/review/index.jsp\",";
        jsonStr = jsonStr + "\"usedSealParamList\":[{";
        jsonStr = jsonStr + "\"sealId\":\"" + sealId + "\",";
        jsonStr = jsonStr + "\"applyCount\":\"" + applyCount + "\"}]}";



        // respStr is reused through the chain: it holds the token after GetYYToken, the reply
        // after GetResponse, and the extracted part after GetRea.
        webhttprespone ws = new webhttprespone();
        if (!ws.GetYYToken(out respStr))
        {
            retStr = "NG," + respStr;
            return retStr;
        }
        WebHeaderCollection paramHC = new WebHeaderCollection();

        paramHC.Add("Authorization", "Bearer " + respStr);
        // The request JSON travels as the workflowApplyParam query value of the POST, with the
        // token in a Bearer Authorization header.
        string posturl = "http://seal.example:11002/api/item/sealAuthorize?workflowApplyParam=" + jsonStr;

        if (!ws.GetResponse(posturl, "POST", null, paramHC, out respStr))
        {
            retStr = "NG," + respStr;
            return retStr;
        }
        // GetRea receives the reply together with the names data, status and message. When it
        // returns true, its output is parsed below as a flat dictionary.
        if (!ws.GetRea(out respStr, "data", respStr, "status", "message"))
        {
            retStr = "NG," + respStr;
            return retStr;
        }

        Dictionary<string, object> model = new Dictionary<string, object>();
        var modelto = Newtonsoft.Json.JsonConvert.DeserializeObject(respStr.ToString(), model.GetType());
        Dictionary<string, object> retModel = (Dictionary<string, object>)modelto;
        // safeCode must be present in that dictionary; a missing key throws here, since this
        // method has no catch.
        retStr = "OK," + retModel["safeCode"].ToString().Trim();
        return retStr;
    }

    /// <summary>
    /// Searches the staff directory by up to four partial filters and returns
    /// {"result":...,"content":...}. content is either JSON from DataTableToJson or a quoted
    /// message. The company code picks DB.Type, and xny maps to Type 88 here.
    /// </summary>
    [WebMethod(Description = "HR通讯录查询，man员工姓名(支持模糊查询），depart部门(支持模糊查询， 比如：信息 ), duty_desc职务(支持模糊查询， 比如：工程师 )，cellphone部门(支持模糊查询， 比如：信息 )， company:公司(hxdz, hhgd)")]
    public string h_emp_mstr_select(string depart, string man, string duty_desc,string cellphone
        , string company)
    {
        string retStr = "OK";
        string jsonStr = "";
        string whereStr = "1=1";
        autoLinkDataBase.Database DB = new autoLinkDataBase.Database();
        if (company == "hxdz")
        {
            DB.Type = "0";
        }
        else if (company == "hhgd")
        {
            DB.Type = "2";
        }
        else if (company == "jxhx")
        {
            DB.Type = "4";
        }
        else if (company == "jmhy")
        {
            DB.Type = "20";
        }
        else if (company == "xny")
        {
            DB.Type = "88";
        }
        else
        {
            // An unknown company gets this plain prompt, not a JSON object.
            return "请输入公司编号";
        }
        // Filters are trimmed first, so a value made only of spaces counts as empty.
        man = man.Trim();
        depart = depart.Trim();
        duty_desc = duty_desc.Trim();
        cellphone = cellphone.Trim();
        // Each non-empty filter adds a LIKE condition with its single quotes doubled. The clause
        // starts from 1=1, so every addition can begin with and: man abc with the rest empty gives
        // 1=1 and emp_name like '%abc%'. The full clause goes to the procedure as @where.
        if (man != "") {
            whereStr = whereStr +" and emp_name like '%"+ man.Replace("'", "''") +"%'";
        }
        if (depart != "")
        {
            whereStr = whereStr + " and cc_desc like '%" + depart.Replace("'", "''") + "%'";
        }
        if (duty_desc != "")
        {
            whereStr = whereStr + " and duty_desc like '%" + duty_desc.Replace("'", "''") + "%'";
        }
        if (cellphone != "")
        {
            whereStr = whereStr + " and emp_addrter like '%" + cellphone.Replace("'", "''") + "%'";
        }
        
        SqlParameter[] parameters = {
                DB.MakeInParam("@where",SqlDbType.VarChar,200,whereStr)
                               };
        DataSet dataset = new DataSet();
        try
        {
            DB.RunProc("h_emp_mstr_select", parameters, ref dataset, false);
            DataTable dtTable = dataset.Tables[0];
            // An empty result sets result to the error text and content to a quoted string, so
            // content is still a valid JSON value.
            if (dtTable.Rows.Count > 0)
            {
                 jsonStr = DataTableToJson(dataset.Tables[0]);
            }
            else{
                retStr = "出错" ;
                jsonStr = "\"出错\"";
            }
        }
        catch (Exception esql)
        {
            retStr = "出错：" + esql.Message;
            jsonStr = "\"出错\"";
        }

        // With all four filters empty, the procedure has still run on 1=1. Only content is
        // replaced by a prompt, and result keeps whatever the query produced.
        if (depart == "" && man == "" && duty_desc == ""  && cellphone == "" )
        {
            jsonStr = "\"请输入详细的其他信息\"";
        }
        Dictionary<string, object> keyDict = new Dictionary<string, object>();
        keyDict.Add("result", retStr);
        keyDict.Add("content", jsonStr);
        string outStr = "";
        outStr = "{";
        outStr = outStr + "\"result\":\""+retStr +"\",";
        // content is inserted without extra quotes because it already holds a JSON value. Every
        // space in it is removed, including spaces inside text values.
        outStr = outStr + "\"content\":" + jsonStr.Replace(" ","")+ "," ;

        outStr = outStr.TrimEnd(new char[] { ',' });
        outStr += "}";
        return outStr;
    }
    /// <summary>
    /// Sets fd_password and fd_init_password to fixed literal values on the sys_org_person row
    /// whose fd_login_name equals empid, and reports the caller address from getIp.
    /// matchVerificationCode calls it after a code checks out.
    /// </summary>
    [WebMethod(Description = "重置OA密码")]
    public string resetOAPassWord(string empid)
    {

        try{
            string ip = getIp();
            Database DB = new Database();
            DB.Type = "11";
            string str = @"update sys_org_person set fd_password ='RESET_PASSWORD_HASH' ,fd_init_password='RESET_INIT_PASSWORD' where  fd_login_name = @emp_id ";
            SqlParameter[] parameters ={
                    DB.MakeInParam("@emp_id", SqlDbType.VarChar, 50, empid)
                };
            DataTable dtTable = new System.Data.DataTable();
            DB.RunSql(str, parameters);
            DB.Close();
            Dictionary<string, object> keyDict = new Dictionary<string, object>();
            keyDict.Add("emp", "重置成功!");
            keyDict.Add("ip", ip);
            result<object> result = new result<object>();
            result.data = keyDict;
            result.count = keyDict.Count;
            // keyDict always holds two entries on this path, so code is always 200 here. Failures
            // reach the catch, which returns 400 with the message.
            result.code = keyDict.Count == 0 ? 400 : 200;
            return JsonConvert.SerializeObject(result);
        }
        catch (Exception err)
        {
            result<object> result = new result<object>();
            result.code = 400;
            result.msg = err.Message.ToString();
            return JsonConvert.SerializeObject(result);
        }

    }

    /// <summary>
    /// Asks a remote REST endpoint to unlock account id and returns result&lt;object&gt; JSON: 200
    /// with the ES_RET block, or 400 with a message.
    /// </summary>
    [WebMethod(Description = "解锁SAP账号")]
    public String unlockSAP(string id)
    {
        try
        {
            // Only the empty string is rejected here; any other check is left to the remote reply.
            if (id == "")
            {
                throw new Exception("提交的账户名不为空");
            }

            Dictionary<string, object> keyDict = new Dictionary<string, object>();
            Dictionary<string, string> RESTDict = new Dictionary<string, string>();
            RESTDict.Add("REQKEYID", "");
            RESTDict.Add("MESSAGEID","");
            RESTDict.Add("SNDPRN","");
            RESTDict.Add("RCVPRN","");
            RESTDict.Add("REQUSER","");
            RESTDict.Add("NOTE1","");
            RESTDict.Add("NOTE2","");
            RESTDict.Add("NOTE3","");
            // The body is {"I_BNAME":id,"IS_REQ":{...}}, with the eight IS_REQ fields sent empty;
            // these are the same keys GetIsReq produces.
            keyDict.Add("I_BNAME", id);
            keyDict.Add("IS_REQ", RESTDict);
            string postParams = JsonConvert.SerializeObject(keyDict);
            string strURL = "http://192.168.130.80:50000/RESTAdapter/800/OA/ZACCOUNT";
            Dictionary<string, string> headers = new Dictionary<string, string>();
            // Credentials travel as user and password request headers, taken from SAPUSER and
            // SAPPASSWORD.
            headers.Add("user", SAPUSER);
            headers.Add("password", SAPPASSWORD);

            string retStr = webhttprespone.PostWebRequest(strURL, postParams, Encoding.GetEncoding("utf-8"),headers);
            // A reply that does not begin with { is treated as an error and quoted back in full.
            if (!retStr.StartsWith("{"))
            {
                throw new Exception("SAP返回的信息:" + retStr);
            }


            JObject jsonRet = JsonConvert.DeserializeObject<JObject>(retStr);
            // ES_RET.CODE equal to E marks a refused request. A reply without ES_RET throws a null
            // reference here, which the catch also reports as 400.
            if (jsonRet["ES_RET"]["CODE"].ToString().Equals("E"))
            {
                throw new Exception("SAP返回的信息:" + retStr);
            }

            result<object> result = new result<object>();
            result.data = jsonRet["ES_RET"];
            result.code = 200;
            // The success message appends the posted body, so the account name is echoed back.
            result.msg = "解锁成功" + postParams;
            return JsonConvert.SerializeObject(result);

        }
        catch (Exception err)
        {
            // Any exception thrown above ends as code 400, with the message and a hint to check
            // the input or notify staff.
            result<object> result = new result<object>();
            result.code = 400;
            result.msg = err.Message.ToString() + "请检查输入内容或通知相关人员";
            return JsonConvert.SerializeObject(result);
        }

    }

}
