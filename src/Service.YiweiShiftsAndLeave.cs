/*
 * Five web methods each read a JSON request body, look up shift, leave, balance, punch-count or
 * duration figures in the attendance database, and write a JSON reply straight to the HTTP
 * response. Every method takes the same path: read and deserialize the body into a key/value map,
 * and throw on a missing required key. It then normalizes emp_id, asks YwType for the company's
 * site type, and queries only when that is non-empty, running one parameterized SQL statement
 * through autoLinkDataBase.Database. Any exception is caught into msg with IsSuccess false, and
 * the reply is always serialized from the same res dictionary, so callers see IsSuccess, msg and
 * the method's own result keys even on failure. Shift moments are built inside SQL as 'yyyy-mm-dd
 * hh:mm' text and compared as strings against the request values.
 */
using System;
using System.Web;
using System.IO;
using System.Collections.Generic;
using Newtonsoft.Json;
using System.Data;
using System.Web.Script.Serialization;
using System.Text;
using System.Web.Services;
using System.ComponentModel;
using System.Linq;
using System.Data.SqlClient;
using System.IO.Compression;
using System.Web.Configuration;
using System.Web.Script.Services;
using System.Security.Cryptography;

public partial class Service : System.Web.Services.WebService
{
    /// <summary>
    /// Returns the shift of one employee on one date, joined with its class times and any h_diary
    /// row for that date. Company, emp_id and shift_date are required in the body; factory and
    /// department are optional.
    /// </summary>
    [WebMethod(Description = "获取易维排班信息")]
    public string Get_EmpShift()
    {
        string strPost = "";
        Dictionary<string, object> res = new Dictionary<string, object>();
        
        // IsSuccess starts true and is cleared only in the catch block, so the early "no site
        // type" branch still reports success.
        bool IsSuccess = true;
        string sMessage = "";
        
        Dictionary<string, string> mData = new Dictionary<string, string>();

        DataTable dtData = new DataTable();
        try
        {
            // The whole body is read into a buffer sized from the stream length and decoded as
            // UTF-8. It must be a JSON object, otherwise deserialization throws and the catch
            // reports the parser's message.
            Stream s = System.Web.HttpContext.Current.Request.InputStream;
            byte[] b = new byte[s.Length];
            s.Read(b, 0, (int)s.Length);
            strPost = Encoding.UTF8.GetString(b);
            Dictionary<string, object> TempParms = JsonConvert.DeserializeObject<Dictionary<string, object>>(strPost);
            // Parms echoes the raw body. It is added only after deserialization succeeds, so a
            // malformed body yields a reply without Parms.
            res.Add("Parms", strPost);

            string company = "";
            string factory = "";
            string department = "";
            string emp_id = "";
            string shift_date = "";

            autoLinkDataBase.Database db = new autoLinkDataBase.Database();

            // A missing Company key throws here. A key present with a JSON null value also fails,
            // because ToString on null throws. Both reach the catch as IsSuccess false.
            if (TempParms.ContainsKey("Company"))
            {
                company = TempParms["Company"].ToString();
            }
            else
            {
                throw new Exception("没有传入公司");
            }
            // factory and department are optional and are only read from the body.
            if (TempParms.ContainsKey("factory"))
            {
                factory = TempParms["factory"].ToString();
            }
            if (TempParms.ContainsKey("department"))
            {
                department = TempParms["department"].ToString();
            }
            if (TempParms.ContainsKey("emp_id"))
            {
                emp_id = TempParms["emp_id"].ToString();
            }
            else
            {
                throw new Exception("没有传入工号");
            }
            if (TempParms.ContainsKey("shift_date"))
            {
                shift_date = TempParms["shift_date"].ToString();
            }
            else
            {
                throw new Exception("没有传入日期");
            }
            // YwType supplies the site type for the company. A null or empty result skips the
            // query, while a non-empty one is assigned to db.Type, which has to happen before
            // RunSql is called.
            string Sitetype = YwType(company);
            if (!string.IsNullOrEmpty(Sitetype))
            {
                db.Type = Sitetype;
            
                // 'where 1 = 1' lets every optional condition be appended with a leading 'and'
                // without tracking which one comes first.
                string strWhere = " where 1 = 1";
                // 'XNY' is first replaced by 'NY'. An id that still lacks 'NY' and is longer than
                // six characters keeps only its last six, e.g. 'A00123456' becomes '123456' while
                // 'XNY0123456' becomes 'NY0123456'. An empty emp_id adds no employee condition.
                if (!string.IsNullOrEmpty(emp_id))
                {
                    emp_id = emp_id.Replace("XNY", "NY");
                    if (!emp_id.Contains("NY") && emp_id.Length > 6)
                    {
                        emp_id = emp_id.Substring(emp_id.Length - 6, 6);
                    }
                    strWhere += string.Format(" and a.emp_id = @emp_id  ");
                }
                if (!string.IsNullOrEmpty(shift_date))
                {
                    strWhere += string.Format(" and a.shift_date = @shift_date ", shift_date);
                }
            
                // Both parameters are always supplied, even when their condition was not appended.
                // They travel as NVarChar(50), so shift_date meets a.shift_date through SQL
                // Server's implicit conversion.
                SqlParameter[] Param = new SqlParameter[] { 
                    db.MakeInParam("@emp_id", SqlDbType.NVarChar, 50, emp_id),
                    db.MakeInParam("@shift_date", SqlDbType.NVarChar, 50, shift_date),
                    };
                // Each *_date column is text: the shift date moved by a day offset, formatted with
                // style 23 (yyyy-mm-dd), then a space and the first two and last two characters of
                // a clock field. For example, offset 1 and class_off2 '0730' give the next day's
                // date followed by ' 07:30'. For shift_flag 1, the overtime start comes from
                // class_ovstart, the overtime end is empty and longtime is 0; any other flag uses
                // class_on2 and class_off1 and sets longtime to 8. The left join keeps shifts with
                // no h_diary row, and Diary_ic becomes an empty string for them.
                string sql = @"select a.emp_id,a.shift_date,b.class_desc,
                                case a.shift_flag when 1 then '平时'
                                when 2 then '周末' when 3 then '节假' 
                                when 4 then '三八节' when 5 then '春节' end as shift_flag,
                                case a.shift_week when 1 then '星期天'
                                when 2 then '星期一' when 3 then '星期二'
                                when 4 then '星期三' when 5 then '星期四'
                                when 6 then '星期五' when 7 then '星期六' end as shift_week,
                                CONVERT(varchar,DATEADD(DAY,b.class_on1_d,a.shift_date),23) + ' ' + Left(b.class_on1,2) + ':' + right(LTRIM(rtrim(b.class_on1)),2) as class_start_date,
                                CONVERT(varchar,DATEADD(DAY,b.class_off2_d,a.shift_date),23) + ' ' + Left(b.class_off2,2) + ':' + right(LTRIM(rtrim(b.class_off2)),2) as class_end_date,
                                case a.shift_flag when 1 then 
                                CONVERT(varchar,DATEADD(DAY,b.class_ovstart_d,a.shift_date),23) + ' ' + Left(b.class_ovstart,2) + ':' + right(LTRIM(rtrim(b.class_ovstart)),2) else
                                CONVERT(varchar,DATEADD(DAY,b.class_on2_d,a.shift_date),23) + ' ' + Left(b.class_on2,2) + ':' + right(LTRIM(rtrim(b.class_on2)),2) end as class_startov_date,
                                case a.shift_flag when 1 then '' else
                                CONVERT(varchar,DATEADD(DAY,b.class_off1_d,a.shift_date),23) + ' ' + Left(b.class_off1,2) + ':' + right(LTRIM(rtrim(b.class_off1)),2) end as class_endov_date,
                                case a.shift_flag when 1 then 0 else 8 end as longtime,
                                CONVERT(varchar,DATEADD(DAY,b.class_noon1_d,a.shift_date),23) + ' ' + Left(b.class_noon1,2) + ':' + right(LTRIM(rtrim(b.class_noon1)),2) as class_startnoon_date,
                                CONVERT(varchar,DATEADD(DAY,b.class_noon2_d,a.shift_date),23) + ' ' + Left(b.class_noon2,2) + ':' + right(LTRIM(rtrim(b.class_noon2)),2) as class_endnoon_date,
                                isnull(c.Diary_ic,'') as Diary_ic
                                from h_shift a 
                                inner join h_class b on a.shift_class = b.class_id 
                                left join h_diary c on a.emp_id = c.emp_id and c.diary_date = a.shift_date" + strWhere;

                 dtData = db.RunSql(sql, Param);
                foreach (DataRow dr in dtData.Rows)
                {
                    mData = new Dictionary<string, string>();
                    // Every column is copied as trimmed text keyed by column name. DBNull values
                    // become empty strings through ToString.
                    foreach (DataColumn dc in dtData.Columns)
                    {
                        mData.Add(dc.ColumnName, dr[dc.ColumnName].ToString().Trim());
                    }
                }
            }
           else
            {
                // A company without a site type is not treated as an error; the reply is a success
                // with an empty Data map and this message.
                IsSuccess = true;
                sMessage = "当前公司未上易维，没有数据";
            }
        }
        catch (Exception ex)
        {
            sMessage = ex.Message;
            IsSuccess = false;
        }

        // These keys are added outside the try block, so every reply carries them; Data is an
        // empty object when no query ran or no row matched.
        res.Add("IsSuccess", IsSuccess);
        res.Add("msg", sMessage);
        res.Add("Data", mData);
        {
            // The JSON is written by hand with a UTF-8 JSON content type, and Response.End stops
            // the request here, so the client receives this body rather than a serialized
            // web-service return value.
            string strResult = JsonConvert.SerializeObject(res);
            Context.Response.ContentEncoding = Encoding.GetEncoding("UTF-8");
            Context.Response.ContentType = "application/json; charset=utf-8";
            Context.Response.Write(strResult);
            Context.Response.End();
            return strResult;
        }
    }


    /// <summary>
    /// Returns every shift of one employee whose start or end moment falls inside a requested
    /// range, with a.* plus computed boundary columns. Company, emp_id, start_date and end_date are
    /// required.
    /// </summary>
    [WebMethod(Description = "获取易维请假信息")]
    public string Get_EmpLeaveApplicationInfo()
    {
        string strPost = "";
        Dictionary<string, object> res = new Dictionary<string, object>();
        
        bool IsSuccess = true;
        string sMessage = "";
        
        Dictionary<string, string> mData = new Dictionary<string, string>();
        // Collects one map per matched row; it is sent back as DataArray.
        List<Dictionary<string, string>> DataList = new List<Dictionary<string, string>>();

        DataTable dtData = new DataTable();
        try
        {
            Stream s = System.Web.HttpContext.Current.Request.InputStream;
            byte[] b = new byte[s.Length];
            s.Read(b, 0, (int)s.Length);
            strPost = Encoding.UTF8.GetString(b);
            Dictionary<string, object> TempParms = JsonConvert.DeserializeObject<Dictionary<string, object>>(strPost);
            res.Add("Parms", strPost);

            string company = "";
            string factory = "";
            string department = "";
            string emp_id = "";
            string start_date = "";
            string end_date = "";

            autoLinkDataBase.Database db = new autoLinkDataBase.Database();

            if (TempParms.ContainsKey("Company"))
            {
                company = TempParms["Company"].ToString();
            }
            else
            {
                throw new Exception("没有传入公司");
            }
            if (TempParms.ContainsKey("factory"))
            {
                factory = TempParms["factory"].ToString();
            }
            if (TempParms.ContainsKey("department"))
            {
                department = TempParms["department"].ToString();
            }
            if (TempParms.ContainsKey("emp_id"))
            {
                emp_id = TempParms["emp_id"].ToString();
            }
            else
            {
                throw new Exception("没有传入工号");
            }
            if (TempParms.ContainsKey("start_date"))
            {
                start_date = TempParms["start_date"].ToString();
            }
            else
            {
                throw new Exception("没有传入日期");
            }
            if (TempParms.ContainsKey("end_date"))
            {
                end_date = TempParms["end_date"].ToString();
            }
            else
            {
                throw new Exception("没有传入日期");
            }
            string Sitetype = YwType(company);
            // Without a site type, nothing is queried and the reply is a success with empty Data
            // and DataArray and an empty msg.
            if (!string.IsNullOrEmpty(Sitetype))
            {
                db.Type = Sitetype;
            
                string strWhere = " where 1 = 1 ";
                if (!string.IsNullOrEmpty(emp_id))
                {
                    // Only the 'XNY' to 'NY' replacement is applied here; ids are not shortened to
                    // six characters.
                    emp_id = emp_id.Replace("XNY","NY");
                    strWhere += string.Format(" and a.emp_id = @emp_id  ");
                }
                // A shift matches when its start moment (class_on1) or its end moment (class_off2)
                // lies between @start_date and @end_date. Both sides are strings, so the request
                // values must use the same 'yyyy-mm-dd hh:mm' shape for the comparison to follow
                // time order.
                if (!string.IsNullOrEmpty(start_date) && !string.IsNullOrEmpty(end_date))
                {
                    strWhere += string.Format(@" and ( (CONVERT(varchar,DATEADD(DAY,b.class_on1_d,a.shift_date),23) 
                                                    + ' ' + Left(b.class_on1,2) + ':' 
                                                    + right(LTRIM(rtrim(b.class_on1)),2) between @start_date and @end_date)
                                                        or  (CONVERT(varchar,DATEADD(DAY,b.class_off2_d,a.shift_date),23) 
                                                    + ' ' + Left(b.class_off2,2) + ':' 
                                                    + right(LTRIM(rtrim(b.class_off2)),2) between @start_date and @end_date)) ");
                }
            
                SqlParameter[] Param = new SqlParameter[] { 
                    db.MakeInParam("@emp_id", SqlDbType.NVarChar, 50, emp_id),
                    db.MakeInParam("@start_date", SqlDbType.NVarChar, 50, start_date),
                    db.MakeInParam("@end_date", SqlDbType.NVarChar, 50, end_date),
                    };
                // Besides a.*, the select returns the six daily boundaries in order:
                // class_start_date (class_on1), class_start_work_date (class_on2), the noon pair,
                // class_end_work_date (class_off1) and class_end_date (class_off2). It also
                // returns the same shift_flag-dependent overtime columns and longtime as
                // Get_EmpShift.
                string sql = @"select a.*,
                                case a.shift_flag when 1 then 
                                CONVERT(varchar,DATEADD(DAY,b.class_ovstart_d,a.shift_date),23) + ' ' + Left(b.class_ovstart,2) + ':' + right(LTRIM(rtrim(b.class_ovstart)),2) else
                                CONVERT(varchar,DATEADD(DAY,b.class_on2_d,a.shift_date),23) + ' ' + Left(b.class_on2,2) + ':' + right(LTRIM(rtrim(b.class_on2)),2) end as class_startov_date,
                                case a.shift_flag when 1 then '' else
                                CONVERT(varchar,DATEADD(DAY,b.class_off1_d,a.shift_date),23) + ' ' + Left(b.class_off1,2) + ':' + right(LTRIM(rtrim(b.class_off1)),2) end as class_endov_date,
                                case a.shift_flag when 1 then 0 else 8 end as longtime,
                                CONVERT(varchar,DATEADD(DAY,b.class_on1_d,a.shift_date),23) + ' ' + Left(b.class_on1,2) + ':' + right(LTRIM(rtrim(b.class_on1)),2) as class_start_date,
                                CONVERT(varchar,DATEADD(DAY,b.class_on2_d,a.shift_date),23) + ' ' + Left(b.class_on2,2) + ':' + right(LTRIM(rtrim(b.class_on2)),2) as class_start_work_date,
                                CONVERT(varchar,DATEADD(DAY,b.class_noon1_d,a.shift_date),23) + ' ' + Left(b.class_noon1,2) + ':' + right(LTRIM(rtrim(b.class_noon1)),2) as class_startnoon_date,
                                CONVERT(varchar,DATEADD(DAY,b.class_noon2_d,a.shift_date),23) + ' ' + Left(b.class_noon2,2) + ':' + right(LTRIM(rtrim(b.class_noon2)),2) as class_endnoon_date,
                                CONVERT(varchar,DATEADD(DAY,b.class_off1_d,a.shift_date),23) + ' ' + Left(b.class_off1,2) + ':' + right(LTRIM(rtrim(b.class_off1)),2) as class_end_work_date,
                                CONVERT(varchar,DATEADD(DAY,b.class_off2_d,a.shift_date),23) + ' ' + Left(b.class_off2,2) + ':' + right(LTRIM(rtrim(b.class_off2)),2) as class_end_date
                                from h_shift a 
                                inner join h_class b on a.shift_class = b.class_id " + strWhere;

                 dtData = db.RunSql(sql, Param);
                // Each matched row becomes its own trimmed-text map and is appended to DataList in
                // query order.
                foreach (DataRow dr in dtData.Rows)
                {
                    mData = new Dictionary<string, string>();
                    foreach (DataColumn dc in dtData.Columns)
                    {
                        mData.Add(dc.ColumnName, dr[dc.ColumnName].ToString().Trim());
                    }
                    DataList.Add(mData);
                }

            }
        }
        catch (Exception ex)
        {
            sMessage = ex.Message;
            IsSuccess = false;
        }

        res.Add("IsSuccess", IsSuccess);
        res.Add("msg", sMessage);
        // Data holds the map built for the most recent row, or an empty map, while DataArray
        // carries all rows.
        res.Add("Data", mData);
        res.Add("DataArray", DataList);
        {
            string strResult = JsonConvert.SerializeObject(res);
            Context.Response.ContentEncoding = Encoding.GetEncoding("UTF-8");
            Context.Response.ContentType = "application/json; charset=utf-8";
            Context.Response.Write(strResult);
            Context.Response.End();
            return strResult;
        }
    }

    /// <summary>
    /// Returns two balances for one employee as of start_date, yearhours and monthhours, each as
    /// text. Company, emp_id and start_date are required.
    /// </summary>
    [WebMethod(Description = "获取易维剩余可调休时间，剩余年假时间")]
    public string Get_TxHour()
    {
        string strPost = "";
        Dictionary<string, object> res = new Dictionary<string, object>();
        
        bool IsSuccess = true;
        string sMessage = "";

        Dictionary<string, string> mData = new Dictionary<string, string>();


        // These defaults are reported when there is no site type or an error occurs before the
        // query returns.
        string yearhours = "0";
        string monthhours = "0";
        DataTable dtData = new DataTable();
        try
        {
            Stream s = System.Web.HttpContext.Current.Request.InputStream;
            byte[] b = new byte[s.Length];
            s.Read(b, 0, (int)s.Length);
            strPost = Encoding.UTF8.GetString(b);
            Dictionary<string, object> TempParms = JsonConvert.DeserializeObject<Dictionary<string, object>>(strPost);
            res.Add("Parms", strPost);

            string company = "";
            string factory = "";
            string department = "";
            string emp_id = "";
            string start_date = "";

            autoLinkDataBase.Database db = new autoLinkDataBase.Database();

            if (TempParms.ContainsKey("Company"))
            {
                company = TempParms["Company"].ToString();
            }
            else
            {
                throw new Exception("没有传入公司");
            }
            if (TempParms.ContainsKey("factory"))
            {
                factory = TempParms["factory"].ToString();
            }
            if (TempParms.ContainsKey("department"))
            {
                department = TempParms["department"].ToString();
            }
            if (TempParms.ContainsKey("emp_id"))
            {
                emp_id = TempParms["emp_id"].ToString();
            }
            else
            {
                throw new Exception("没有传入工号");
            }
            if (TempParms.ContainsKey("start_date"))
            {
                start_date = TempParms["start_date"].ToString();
            }
            else
            {
                throw new Exception("没有传入日期");
            }
            string Sitetype = YwType(company);
            if (!string.IsNullOrEmpty(Sitetype))
            {
                db.Type = Sitetype;
            
                // Ids starting with 'XNY' or 'NY', or of six characters or fewer, keep their
                // length, with 'XNY' replaced by 'NY'. Any other id keeps its last six characters,
                // e.g. 'EMP0012345' becomes '012345'. Unlike Get_EmpShift, only the prefix is
                // tested, so 'ABNY1234567' becomes '234567' here.
                if (!string.IsNullOrEmpty(emp_id))
                {
                    if (emp_id.StartsWith("XNY") || emp_id.StartsWith("NY") || emp_id.Length <= 6)
                    {
                        emp_id = emp_id.Replace("XNY", "NY");
                    }
                    else
                    {
                        emp_id = emp_id.Substring(emp_id.Length - 6, 6);
                    }
                }
            
                SqlParameter[] Param = new SqlParameter[] { 
                        db.MakeInParam("@emp_id", SqlDbType.NVarChar, 50, emp_id),
                        db.MakeInParam("@start_date", SqlDbType.NVarChar, 50, start_date),
                    };
                // yearhours is dbo.GetYearAll minus dbo.GetYearLeave (called with 8). monthhours
                // is dbo.GetTxHour with mode 1 minus mode 2, each null taken as 0, cast to float.
                // start_date is cast to datetime in SQL, so an unparseable date raises a SQL error
                // that surfaces in msg. A NULL from either year function yields an empty yearhours
                // string, since that side has no isnull.
                string sql = @"SELECT dbo.GetYearAll ( @emp_id ,cast(@start_date as datetime)) - dbo.GetYearLeave ( @emp_id ,8,cast(@start_date as datetime)) AS yearhours,
	                    cast(isnull( [dbo].[GetTxHour] ( @emp_id, '14', cast(@start_date as datetime), 1 ), 0 ) - isnull( [dbo].[GetTxHour] ( @emp_id, '14', cast(@start_date as datetime), 2 ), 0 ) AS FLOAT) AS monthhours ";

                 dtData = db.RunSql(sql, Param);
                // A SELECT without FROM always returns one row, so this check only guards the
                // indexing.
                if (dtData.Rows.Count > 0)
                {
                    yearhours = dtData.Rows[0]["yearhours"].ToString();
                    monthhours = dtData.Rows[0]["monthhours"].ToString();
                }
            }
        }
        catch (Exception ex)
        {
            sMessage = ex.Message;
            IsSuccess = false;
        }

        res.Add("IsSuccess", IsSuccess);
        res.Add("msg", sMessage);
        res.Add("yearhours", yearhours);
        res.Add("monthhours", monthhours);
        string result = JsonConvert.SerializeObject(res);
        Context.Response.ContentEncoding = Encoding.GetEncoding("UTF-8");
        Context.Response.ContentType = "application/json; charset=utf-8";
        Context.Response.Write(result);
        Context.Response.End();
        return result;
    }


    /// <summary>
    /// Counts one employee's H_td records for each Td_mac value, '1000' and '1001', within the
    /// attendance window that contains start_date. Company, emp_id and start_date are required.
    /// </summary>
    [WebMethod(Description = "获取易维自己漏刷补卡次数")]
    public string Get_TdCount()
    {
        string strPost = "";
        Dictionary<string, object> res = new Dictionary<string, object>();
        
        bool IsSuccess = true;
        string sMessage = "";

        Dictionary<string, string> mData = new Dictionary<string, string>();


        // Each counter stays '0' when no row for its Td_mac is found.
        string Td_Count1000 = "0";
        string Td_Count1001 = "0";
        DataTable dtData = new DataTable();
        try
        {
            Stream s = System.Web.HttpContext.Current.Request.InputStream;
            byte[] b = new byte[s.Length];
            s.Read(b, 0, (int)s.Length);
            strPost = Encoding.UTF8.GetString(b);
            Dictionary<string, object> TempParms = JsonConvert.DeserializeObject<Dictionary<string, object>>(strPost);
            res.Add("Parms", strPost);

            string company = "";
            string factory = "";
            string department = "";
            string emp_id = "";
            string start_date = "";

            autoLinkDataBase.Database db = new autoLinkDataBase.Database();

            if (TempParms.ContainsKey("Company"))
            {
                company = TempParms["Company"].ToString();
            }
            else
            {
                throw new Exception("没有传入公司");
            }
            if (TempParms.ContainsKey("factory"))
            {
                factory = TempParms["factory"].ToString();
            }
            if (TempParms.ContainsKey("department"))
            {
                department = TempParms["department"].ToString();
            }
            if (TempParms.ContainsKey("emp_id"))
            {
                emp_id = TempParms["emp_id"].ToString();
            }
            else
            {
                throw new Exception("没有传入工号");
            }
            if (TempParms.ContainsKey("start_date"))
            {
                start_date = TempParms["start_date"].ToString();
            }
            else
            {
                throw new Exception("没有传入日期");
            }
            string Sitetype = YwType(company);
            if (!string.IsNullOrEmpty(Sitetype))
            {
                db.Type = Sitetype;
            
                if (!string.IsNullOrEmpty(emp_id))
                {
                    // Same id normalization as Get_TxHour: prefix 'XNY' or 'NY', or at most six
                    // characters, keeps length; otherwise the last six characters are kept.
                    if (emp_id.StartsWith("XNY") || emp_id.StartsWith("NY") || emp_id.Length <= 6)
                    {
                        emp_id = emp_id.Replace("XNY", "NY");
                    }
                    else
                    {
                        emp_id = emp_id.Substring(emp_id.Length - 6, 6);
                    }
                }
            
                SqlParameter[] Param = new SqlParameter[] { 
                        db.MakeInParam("@emp_id", SqlDbType.NVarChar, 50, emp_id),
                        db.MakeInParam("@start_date", SqlDbType.NVarChar, 50, start_date),
                    };
                // H_td rows are tied to the employee through h_emp_mstr.emp_ic = Td_no.
                // hr_sys_mstr is joined on 1 = 1 and narrowed to sys_site '01' to supply
                // sys_emp_kqdate. If the day of start_date exceeds sys_emp_kqdate, the window runs
                // from the 21st of its month to the 20th of the next month; otherwise it runs from
                // the 21st of the previous month to the 20th of its month. For example, with
                // sys_emp_kqdate 20, a start_date on the 25th selects this month's 21st to next
                // month's 20th.
                string sql = @"select b.emp_id,a.Td_no,a.Td_mac,COUNT(1) AS Td_Count
                                from H_td a
                                inner join h_emp_mstr b on b.emp_ic = a.Td_no
                                inner join hr_sys_mstr c on 1 = 1
                                where b.emp_id = @emp_id 
                                and a.Td_mac in ('1001','1000')
                                and sys_site = '01'
                                and a.Td_time between 
                                case when DAY(@start_date) > sys_emp_kqdate then cast(YEAR(@start_date) as varchar) + '-' + cast(MONTH(@start_date) as varchar) + '-21'
                                else cast(YEAR(DATEADD(month, -1, @start_date)) as varchar) + '-' + cast(MONTH(DATEADD(month, -1, @start_date)) as varchar) + '-21' end
                                and case when DAY(@start_date) > sys_emp_kqdate then cast(YEAR(DATEADD(month, 1, @start_date)) as varchar) + '-' + cast(MONTH(DATEADD(month, 1, @start_date)) as varchar) + '-20'
                                else cast(YEAR(@start_date) as varchar) + '-' + cast(MONTH(@start_date) as varchar) + '-20' end
                                group by b.emp_id,a.Td_no,a.Td_mac";

                 dtData = db.RunSql(sql, Param);
                // Grouping by emp_id, Td_no and Td_mac gives one row per Td_mac for each emp_ic.
                // The IN filter means any row that is not '1000' is a '1001' row.
                foreach (DataRow dr in dtData.Rows)
                {
                    if (dr["Td_mac"].ToString().Equals("1000"))
                    {
                        Td_Count1000 = dr["Td_Count"].ToString();
                    }
                    else
                    {
                        Td_Count1001 = dr["Td_Count"].ToString();
                    }
                }
            }
        }
        catch (Exception ex)
        {
            sMessage = ex.Message;
            IsSuccess = false;
        }

        res.Add("IsSuccess", IsSuccess);
        res.Add("msg", sMessage);
        res.Add("Td_Count1000", Td_Count1000);
        res.Add("Td_Count1001", Td_Count1001);
        {
            string strResult = JsonConvert.SerializeObject(res);
            Context.Response.ContentEncoding = Encoding.GetEncoding("UTF-8");
            Context.Response.ContentType = "application/json; charset=utf-8";
            Context.Response.Write(strResult);
            Context.Response.End();
            return strResult;
        }
    }

    /// <summary>
    /// Computes how many working hours and half-day units of one employee's shifts fall between a
    /// start moment and an end moment. Company, emp_id, start_date, end_date, start_time and
    /// end_time are all required.
    /// </summary>
    [WebMethod(Description = "获取易维有效时数")]
    public string Get_LeamHours()
    {
        string strPost = "";
        Dictionary<string, object> res = new Dictionary<string, object>();
        
        bool IsSuccess = true;
        string sMessage = "";

        Dictionary<string, string> mData = new Dictionary<string, string>();


        // These defaults are returned when no query runs; after a query they are replaced by the
        // text of the SQL results.
        string time_diff = "0";
        string day_diff = "0";
        DataTable dtData = new DataTable();
        try
        {
            Stream s = System.Web.HttpContext.Current.Request.InputStream;
            byte[] b = new byte[s.Length];
            s.Read(b, 0, (int)s.Length);
            strPost = Encoding.UTF8.GetString(b);
            Dictionary<string, object> TempParms = JsonConvert.DeserializeObject<Dictionary<string, object>>(strPost);
            res.Add("Parms", strPost);

            string company = "";
            string factory = "";
            string department = "";
            string emp_id = "";
            string start_date = "";
            string end_date = "";
            string start_time = "";
            string end_time = "";
            autoLinkDataBase.Database db = new autoLinkDataBase.Database();

            if (TempParms.ContainsKey("Company"))
            {
                company = TempParms["Company"].ToString();
            }
            else
            {
                throw new Exception("没有传入公司");
            }
            if (TempParms.ContainsKey("factory"))
            {
                factory = TempParms["factory"].ToString();
            }
            if (TempParms.ContainsKey("department"))
            {
                department = TempParms["department"].ToString();
            }
            if (TempParms.ContainsKey("emp_id"))
            {
                emp_id = TempParms["emp_id"].ToString();
            }
            else
            {
                throw new Exception("没有传入人员工号");
            }
            if (TempParms.ContainsKey("start_date"))
            {
                start_date = TempParms["start_date"].ToString();
            }
            else
            {
                throw new Exception("没有传入开始日期");
            }
            if (TempParms.ContainsKey("end_date"))
            {
                end_date = TempParms["end_date"].ToString();
            }
            else
            {
                throw new Exception("没有传入结束日期");
            }
            if (TempParms.ContainsKey("start_time"))
            {
                start_time = TempParms["start_time"].ToString();
            }
            else
            {
                throw new Exception("没有传入开始时间");
            }
            if (TempParms.ContainsKey("end_time"))
            {
                end_time = TempParms["end_time"].ToString();
            }
            else
            {
                throw new Exception("没有传入结束时间");
            }
            string Sitetype = YwType(company);
            if (!string.IsNullOrEmpty(Sitetype))
            {
                db.Type = Sitetype;
            
                // Same id normalization as Get_TxHour and Get_TdCount.
                if (!string.IsNullOrEmpty(emp_id))
                {
                    if (emp_id.StartsWith("XNY") || emp_id.StartsWith("NY") || emp_id.Length <= 6)
                    {
                        emp_id = emp_id.Replace("XNY", "NY");
                    }
                    else
                    {
                        emp_id = emp_id.Substring(emp_id.Length - 6, 6);
                    }
                }
            
                // Each bound is rebuilt as the date formatted 'yyyy-MM-dd', a space and the raw
                // time text, matching the shape of the SQL boundaries. Convert.ToDateTime throws
                // on an unparseable date, which ends up in msg. The time must be written as hh:mm
                // for the string comparisons to follow clock order.
                SqlParameter[] Param = new SqlParameter[] { 
                        db.MakeInParam("@emp_id", SqlDbType.NVarChar, 50, emp_id),
                        db.MakeInParam("@start_date", SqlDbType.NVarChar, 50, Convert.ToDateTime(start_date).ToString("yyyy-MM-dd") + " " + start_time),
                        db.MakeInParam("@end_date", SqlDbType.NVarChar, 50, Convert.ToDateTime(end_date).ToString("yyyy-MM-dd") + " " + end_time),
                    };
                // The inner query builds each shift's full span, start_date1 to end_date1
                // (class_on1 to class_off2), and two working segments: class_on2 to class_noon1,
                // and class_noon2 to class_off1. A shift is kept when its span contains either
                // bound or lies wholly between them. Each segment edge is then clamped into the
                // requested range, so a segment 08:00–12:00 against 10:00–17:00 becomes
                // 10:00–12:00. A segment entirely before or after the range collapses to zero
                // minutes.
                string sql = @"select cast((CEILING((sum(DATEDIFF(minute,start_dateam,end_dateam) + DATEDIFF(minute,start_datenoon,end_datenoon))) / 30.0 ) / 2.0) AS decimal(18,1))   AS time_diff,
                                cast(CEILING(cast((CEILING((sum(DATEDIFF(minute,start_dateam,end_dateam) + DATEDIFF(minute,start_datenoon,end_datenoon))) / 30.0 ) / 2.0) AS decimal(18,1)) / 4 ) / 2.0 AS decimal(18,1))  as day_diff
                                from (
                                select 
                                case when @start_date <= start_dateam then  case when @end_date <= start_dateam then @end_date else start_dateam end else @start_date end AS start_dateam,
                                case when @start_date <= end_dateam then  case when @end_date <= end_dateam then @end_date else end_dateam end else @start_date end AS end_dateam,
                                case when @start_date <= start_datenoon then  case when @end_date <= start_datenoon then @end_date else start_datenoon end else @start_date end AS start_datenoon,
                                case when @start_date <= end_datenoon then  case when @end_date <= end_datenoon then @end_date else end_datenoon end else @start_date end AS end_datenoon
                                from (select 
                                CONVERT(varchar,DATEADD(day,class_on1_d, shift_date), 23) + ' ' + left(RTRIM(ltrim(class_on1)),2) + ':' + right(RTRIM(ltrim(class_on1)),2) AS start_date1,
                                CONVERT(varchar,DATEADD(day,class_on2_d, shift_date), 23) + ' ' + left(RTRIM(ltrim(class_on2)),2) + ':' + right(RTRIM(ltrim(class_on2)),2) AS start_dateam,
                                CONVERT(varchar, DATEADD(day,class_noon1_d,shift_date), 23) + ' ' + left(RTRIM(ltrim(class_noon1)),2) + ':' + right(RTRIM(ltrim(class_noon1)),2) AS end_dateam,
                                CONVERT(varchar,DATEADD(day,class_noon2_d, shift_date), 23) + ' ' + left(RTRIM(ltrim(class_noon2)),2) + ':' + right(RTRIM(ltrim(class_noon2)),2) AS start_datenoon,
                                CONVERT(varchar, DATEADD(day,class_off1_d,shift_date), 23) + ' ' + left(RTRIM(ltrim(class_off1)),2) + ':' + right(RTRIM(ltrim(class_off1)),2) AS end_datenoon,
                                CONVERT(varchar,DATEADD(day,class_off2_d, shift_date), 23) + ' ' + left(RTRIM(ltrim(class_off2)),2) + ':' + right(RTRIM(ltrim(class_off2)),2) AS end_date1,
                                * from h_shift a
                                inner join h_class b on a.shift_class = b.class_id
                                where emp_id = @emp_id
                                ) a
                                where (@start_date between start_date1 and end_date1)
                                OR (@end_date between start_date1 and end_date1)
                                OR (start_date1 between @start_date and @end_date and end_date1 between @start_date and @end_date )
                                ) b";

                 // The clamped minutes of both segments are summed over all kept shifts. time_diff
                 // rounds them up to half hours, and day_diff rounds that up in steps of 0.5 per
                 // started four hours. For example, 360 minutes gives CEILING(12)/2.0 = 6.0 and
                 // CEILING(6.0/4)/2.0 = 1.0, while 370 minutes gives 6.5 and still 1.0. With no
                 // kept shift the SUM is NULL, so both values come back as empty strings.
                 dtData = db.RunSql(sql, Param);
                if (dtData.Rows.Count > 0)
                {
                    time_diff = dtData.Rows[0]["time_diff"].ToString();
                    day_diff = dtData.Rows[0]["day_diff"].ToString();
                }

            }
        }
        catch (Exception ex)
        {
            sMessage = ex.Message;
            IsSuccess = false;
        }

        res.Add("IsSuccess", IsSuccess);
        res.Add("msg", sMessage);
        res.Add("time_diff", time_diff);
        res.Add("day_diff", day_diff);
        {
            string strResult = JsonConvert.SerializeObject(res);
            Context.Response.ContentEncoding = Encoding.GetEncoding("UTF-8");
            Context.Response.ContentType = "application/json; charset=utf-8";
            Context.Response.Write(strResult);
            Context.Response.End();
            return strResult;
        }
    }
}
