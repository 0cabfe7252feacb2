/*
 * Handles attendance requests as JSON-over-HTTP web methods. Each method reads the raw request
 * body and asks YwType for a database type for the given company. When one is returned, it points
 * a fresh autoLinkDataBase.Database at that type and runs parameterized SQL over shift, class,
 * punch and leave tables. Two methods write punch records that are built from, or matched against,
 * the shift schedule; three read back working hours, leave hours or a leave validity date.
 * Employee numbers are normalized to an NY-prefixed or six-character form before they reach SQL in
 * most methods. Every method writes its JSON reply straight to the response and ends it, and no
 * state is kept between calls.
 */
using System;
using System.Collections.Generic;
using System.Net.Sockets;
using System.Web;
using System.Web.Security;
using System.IO;
using System.Data.SqlClient;
using System.Data;
using System.Text;
using System.Security.Cryptography;
using System.Web.UI;
using System.Web.UI.WebControls;
using System.Net.Mail;
using System.Web.Services;
using Newtonsoft.Json;//使用json用到的程序集
using Newtonsoft.Json.Linq;

public partial class Service : System.Web.Services.WebService
{
    /// <summary>
    /// Expects a body with a required Company and a Data array of items, each carrying emp_id,
    /// sign_date, end_date and optional td_mac and sysuser. For each item it inserts h_td punch
    /// rows for every working shift in the date range. A SQL failure is recorded in that item's
    /// result and the loop moves on. A missing required field throws to the outer catch instead,
    /// which stops the remaining items but keeps the results already gathered.
    /// </summary>
    [WebMethod(Description = "出差时间写入补卡")]
    public String SignInAllHR1()
    {
        string resJson = "";
        Dictionary<String, Object> dict = new Dictionary<String, Object>();
        List<Dictionary<String, Object>> list = new List<Dictionary<String, Object>>();
        // IsSuccess starts as Y and only turns to N when an item fails or the outer catch runs;
        // result stays 0 unless the outer catch sets it to -1.
        string IsSuccess = "Y";
        int result = 0;
        string msg = "";
        try
        {
            // The whole body is read into a buffer sized by the stream length and decoded as
            // UTF-8, then parsed as a top-level JSON object.
            System.IO.Stream stream = System.Web.HttpContext.Current.Request.InputStream;
            byte[] streamArray = new byte[stream.Length];
            stream.Read(streamArray, 0, (int)stream.Length);
            resJson = System.Text.Encoding.UTF8.GetString(streamArray);
            // Values under top-level keys come back as Json.NET types (JArray, JObject or
            // primitives), which is why Data is cast to JArray further down.
            Dictionary<String, Object> AllData = (Dictionary<String, Object>)JsonConvert.DeserializeObject(resJson, typeof(Dictionary<string, Object>));
            // The raw request text is echoed back in the reply under Parms; it is only added after
            // parsing succeeds.
            dict.Add("Parms", resJson);

            string Company = "";
            string emp_id = "";
            string factory = "";
            string department = "";
            string fd_number = "";
            string sign_date = "";
            string end_date = "";
            string sysuser = "";
            string Td_mac = "";
            string RunSqlMsg = "";

            autoLinkDataBase.Database wd = new autoLinkDataBase.Database();

            // Company is the only mandatory top-level key; factory, department and fd_number
            // default to empty when absent.
            if (AllData.ContainsKey("Company"))
            {
                Company = AllData["Company"].ToString();
            }
            else
            { 
                throw new Exception("没有传入公司");
            }
            
            if (AllData.ContainsKey("factory"))
            {
                factory = AllData["factory"].ToString();
            }

            if (AllData.ContainsKey("department"))
            {
                department = AllData["department"].ToString();
            }

            if (AllData.ContainsKey("fd_number"))
            {
                fd_number = AllData["fd_number"].ToString();
            }
            // A null or empty database type means nothing is written. The reply then reports Y
            // with an explanatory message and an empty Data list.
            string DB_Type = YwType(Company);
            if (!string.IsNullOrEmpty(DB_Type))
            {
                wd.Type = DB_Type;

                JArray Data = new JArray();
                if (AllData.ContainsKey("Data"))
                {
                    // The cast requires Data to be a JSON array; any other JSON kind raises
                    // InvalidCastException into the outer catch.
                    Data = (JArray)AllData["Data"];
                }
                else
                {
                    throw new Exception("数据Data没传");
                }

                for (int i = 0; i < Data.Count; i++)
                {
                    Dictionary<String, Object> item1 = new Dictionary<String, Object>();
                    JObject item = (JObject)Data[i];
                    // Td_mac and sysuser are reset for each item so an optional value from one
                    // item never carries into the next. sign_date and end_date need no reset
                    // because they are mandatory.
                    Td_mac = ""; sysuser = "";
                    // emp_id is read with the indexer, so an item without it yields null and the
                    // ToString call throws into the outer catch.
                    emp_id = item["emp_id"].ToString();
                    // Numbers that start with XNY or NY, or have six characters or fewer, only get
                    // XNY rewritten to NY, so XNY1234 becomes NY1234. Any other longer number
                    // keeps its last six characters, so A00123456 becomes 123456. The reader
                    // methods below repeat this rule, so they must change together.
                    if (emp_id.StartsWith("XNY") || emp_id.StartsWith("NY") || emp_id.Length <= 6)
                    {
                        emp_id = emp_id.Replace("XNY", "NY");
                    }
                    else
                    {
                        // The substring cannot go out of range here, because this branch only runs
                        // for lengths above six.
                        emp_id = emp_id.Substring(emp_id.Length - 6, 6);
                    }

                    // A missing sign_date or end_date throws outside the per-item try. That ends
                    // the whole request rather than marking only this item as failed.
                    if (item.Property("sign_date") != null)
                    {
                        sign_date = item["sign_date"].ToString();
                    }
                    else
                    {
                        throw new Exception("数据sign_date没传，请输入补卡日期");
                    }

                    if (item.Property("end_date") != null)
                    {
                        end_date = item["end_date"].ToString();
                    }
                    else
                    {
                        throw new Exception("数据end_date没传，请输入补卡时间");
                    }

                    if (item.Property("td_mac") != null)
                    {
                        Td_mac = item["td_mac"].ToString();
                    }

                    if (item.Property("sysuser") != null)
                    {
                        sysuser = item["sysuser"].ToString();
                    }
                    try
                    {
                        // Every value goes in as an NVarChar parameter. The dates stay as text and
                        // are compared with shift_date by the database.
                        SqlParameter[] parameters = {
                                        wd.MakeInParam("@emp_id", SqlDbType.NVarChar, 10, emp_id),
                                        wd.MakeInParam("@sign_date", SqlDbType.NVarChar, 20, sign_date),
                                        wd.MakeInParam("@end_date", SqlDbType.NVarChar, 20, end_date),
                                        wd.MakeInParam("@Td_mac", SqlDbType.NVarChar, 20, Td_mac),
                                        wd.MakeInParam("@sysuser", SqlDbType.NVarChar, 20, sysuser)
                                    };

                        // Builds four punch times per shift from the class's on2, noon1, noon2 and
                        // off1 fields. Each field is trimmed and its first two and last two
                        // characters are joined with a colon. That time is appended to shift_date,
                        // moved by the matching _d day offset and written in yyyy-mm-dd form. For
                        // example, class_off1 0530 with class_off1_d 1 gives the following day
                        // plus 05:30. Only shift_flag 1 rows with shift_date between sign_date and
                        // end_date are inserted, keyed by emp_ic, so each such day adds four h_td
                        // rows.
                        string getOutInSql = @"insert into h_td(Td_no,Td_time,Td_mac,sysuser)
                                        SELECT Td_no,Td_time,@Td_mac as Td_mac,@sysuser as sysuser FROM(
                                        select c.emp_ic as Td_no,
                                        CONVERT(VARCHAR, DATEADD(day,class_on2_d,a.shift_date), 23)  + ' ' + left(ltrim(rtrim(class_on2)),2) + ':' + right(ltrim(rtrim(class_on2)),2) as Td_time,
                                        a.emp_id,A.shift_date,a.shift_flag
                                        from h_shift a
                                        inner join h_class b on a.shift_class = b.class_id  
                                        inner join h_emp_mstr c on c.emp_id = a.emp_id
                                        union all
                                        select 
                                        c.emp_ic as Td_no,
                                        CONVERT(VARCHAR, DATEADD(day,class_noon1_d,a.shift_date), 23)  + ' ' + left(ltrim(rtrim(class_noon1)),2) + ':' + right(ltrim(rtrim(class_noon1)),2) as Td_time,
                                        a.emp_id,A.shift_date,a.shift_flag
                                        from h_shift a
                                        inner join h_class b on a.shift_class = b.class_id  
                                        inner join h_emp_mstr c on c.emp_id = a.emp_id
                                        union all
                                        select 
                                        c.emp_ic as Td_no,
                                        CONVERT(VARCHAR, DATEADD(day,class_noon2_d,a.shift_date), 23)  + ' ' + left(ltrim(rtrim(class_noon2)),2) + ':' + right(ltrim(rtrim(class_noon2)),2) as Td_time,
                                        a.emp_id,A.shift_date,a.shift_flag
                                        from h_shift a
                                        inner join h_class b on a.shift_class = b.class_id  
                                        inner join h_emp_mstr c on c.emp_id = a.emp_id
                                        union all
                                        select 
                                        c.emp_ic as Td_no,
                                        CONVERT(VARCHAR, DATEADD(day,class_off1_d,a.shift_date), 23)  + ' ' + left(ltrim(rtrim(class_off1)),2) + ':' + right(ltrim(rtrim(class_off1)),2) as Td_time,
                                        a.emp_id,A.shift_date,a.shift_flag
                                        from h_shift a
                                        inner join h_class b on a.shift_class = b.class_id  
                                        inner join h_emp_mstr c on c.emp_id = a.emp_id
                                        )a where  a.emp_id = @emp_id and a.shift_flag = 1
                                        and a.shift_date between @sign_date and  @end_date";

                        // The item is marked as written once RunSql returns without throwing;
                        // RunSqlMsg is not inspected, so only an exception marks it failed.
                        wd.RunSql(getOutInSql, ref RunSqlMsg, parameters);

                        item1.Add("IsSuccess", "Y");
                        item1.Add("msg", "写入成功");
                        item1.Add("IsSu", 1);
                    }
                    catch (Exception ext)
                    {
                        item1.Add("IsSuccess", "N");
                        item1.Add("msg", ext.Message.ToString());
                        item1.Add("IsSu", 0);

                        IsSuccess = "N";
                        // Messages accumulate with a --- separator; because msg starts empty, two
                        // failures produce ---first---second.
                        msg = string.Format("{0}---{1}", msg, ext.Message.ToString());
                    }
                    list.Add(item1);
                }
            }
            else
            {
                IsSuccess = "Y";
                msg = "当前公司未上易维，没有写入易维";
            }

           
        }
        catch (Exception ext)
        {
            // An exception outside the per-item try sets result to -1 and replaces msg, so
            // messages from earlier failed items are lost. The list is kept, so earlier item
            // results are still returned.
            result = -1;
            msg = ext.Message;
            IsSuccess = "N";
        }
        // The reply always carries IsSuccess as Y or N, resule as 0 or -1, msg and Data with one
        // entry per processed item.
        dict.Add("IsSuccess", IsSuccess);
        dict.Add("resule", result);
        dict.Add("msg", msg);
        dict.Add("Data", list);
        string json_Code = JsonConvert.SerializeObject(dict);
        // Response.End stops the request after the JSON is written, so the caller receives this
        // JSON text as the body rather than a web-service envelope around the returned string.
        Context.Response.ContentEncoding = Encoding.GetEncoding("UTF-8");
        Context.Response.ContentType = "application/json; charset=utf-8";
        Context.Response.Write(json_Code); ;
        Context.Response.End();
        return json_Code;
    }

    /// <summary>
    /// Expects a body whose update array holds per-company objects with Company, factory,
    /// department, fd_number, emp_id and a Data array of sign_date and sign_time items. For each
    /// item it moves an existing midnight punch of that employee on that day to sign_time. Results
    /// for all items across all elements go into one Data list.
    /// </summary>
    [WebMethod(Description = "OA补卡数据   待写")]
    public String SignInAllxxx()
    {
        string resJson = "";
        Dictionary<String, Object> dict = new Dictionary<String, Object>();
        List<Dictionary<String, Object>> list = new List<Dictionary<String, Object>>();
        string IsSuccess = "Y";
        int result = 0;
        string msg = "";
        try
        {
            System.IO.Stream stream = System.Web.HttpContext.Current.Request.InputStream;
            byte[] streamArray = new byte[stream.Length];
            stream.Read(streamArray, 0, (int)stream.Length);
            resJson = System.Text.Encoding.UTF8.GetString(streamArray);
            Dictionary<String, Object> AllData = (Dictionary<String, Object>)JsonConvert.DeserializeObject(resJson, typeof(Dictionary<string, Object>));
            dict.Add("Parms", resJson);

            string Company = "";
            string emp_id = "";
            string factory = "";
            string department = "";
            string fd_number = "";
            string ChangeDate = "";
            string ChangeTime = "";
            string bukaren = "";
            string bukaReason = "";
            string Td_mac = "";
            string RunSqlMsg = "";
            autoLinkDataBase.Database wd = new autoLinkDataBase.Database();

            JArray JPara = new JArray();
            // update must exist and be an array; otherwise the null or the failed cast ends in the
            // outer catch before any element runs.
            JPara = (JArray)AllData["update"];

            for (int j = 0; j < JPara.Count; j++)
            {
                JObject item2 = (JObject)JPara[j];
                // These four keys are read with the indexer, so a missing one yields null and
                // throws into the outer catch. That stops this element and every later one.
                Company = item2["Company"].ToString();
                factory = item2["factory"].ToString();
                department = item2["department"].ToString();
                fd_number = item2["fd_number"].ToString();

                // The database type is resolved per element, so one request can reach several
                // company databases through the same wd, whose Type is reassigned each time.
                string DB_Type = YwType(Company);
                if (!string.IsNullOrEmpty(DB_Type))
                {

                    emp_id = item2["emp_id"].ToString();
                    // Unlike the other methods, the employee number here only has XNY rewritten to
                    // NY and is never cut to six characters.
                    emp_id = emp_id.Replace("XNY", "NY");

                    wd.Type = DB_Type;

                    JArray Data = new JArray();
                    Data = (JArray)item2["Data"];
                    for (int i = 0; i < Data.Count; i++)
                    {
                        Dictionary<String, Object> item1 = new Dictionary<String, Object>();
                        JObject item = (JObject)Data[i];
                        bukaren = ""; Td_mac = ""; bukaReason = "";
                        // sign_date and sign_time are mandatory per item. A missing one throws
                        // outside the per-item try and ends the whole request.
                        if (item.Property("sign_date") != null)
                        {
                            ChangeDate = item["sign_date"].ToString();
                        }
                        else
                        {
                            throw new Exception("数据sign_date没传，请输入补卡日期");
                        }

                        if (item.Property("sign_time") != null)
                        {
                            ChangeTime = item["sign_time"].ToString();
                        }
                        else
                        {
                            throw new Exception("数据sign_time没传，请输入补卡时间");
                        }

                        if (item.Property("sign_user") != null)
                        {
                            bukaren = item["sign_user"].ToString();
                        }

                        if (item.Property("td_mac") != null)
                        {
                            Td_mac = item["td_mac"].ToString();
                        }

                        if (item.Property("sign_reason") != null)
                        {
                            bukaReason = item["sign_reason"].ToString();
                        }

                        // An empty sign_user falls back to OA_New and an empty td_mac falls back
                        // to 1001. The td_mac value matters because it is part of the row match in
                        // the update.
                        if (string.IsNullOrEmpty(bukaren))
                        {
                            bukaren = "OA_New";
                        }

                        if (string.IsNullOrEmpty(Td_mac))
                        {
                            Td_mac = "1001";
                        }
                        int isSu = 1;
                        if (item.Property("IsSu") != null)
                        {
                            // A non-numeric IsSu throws FormatException, which escapes to the
                            // outer catch because it sits outside the per-item try.
                            isSu = Convert.ToInt32(item["IsSu"].ToString());
                        }

                        try
                        {
                            SqlParameter[] parameters = {
                                        wd.MakeInParam("@emp_id", SqlDbType.NVarChar, 10, emp_id),
                                        wd.MakeInParam("@Td_time", SqlDbType.NVarChar, 20, ChangeTime),
                                        wd.MakeInParam("@Td_mac", SqlDbType.NVarChar, 20, Td_mac)
                                    };

                            // Finds the employee's h_td rows whose Td_time is exactly 00:00 on the
                            // day of @Td_time and whose Td_mac matches, then sets Td_time to
                            // @Td_time. So a sign_time of 08:30 moves that day's 00:00 row to
                            // 08:30. If no such row exists nothing changes, yet the item is still
                            // reported as written.
                            string updateSql = @"update b set Td_time = cast( @Td_time as datetime)
                                    from h_emp_mstr a
                                    inner join h_td b on a.emp_ic = b.Td_no
                                    where a.emp_id = @emp_id
                                    and b.Td_time = cast(( CONVERT(varchar(50),cast( @Td_time as datetime),23) + ' 00:00') as datetime) and Td_mac = @Td_mac";

                            wd.RunSql(updateSql, ref RunSqlMsg, parameters);

                            item1.Add("IsSuccess", "Y");
                            item1.Add("msg", "写入成功");
                            item1.Add("IsSu", 1);
                        }
                        catch (Exception ext)
                        {
                            item1.Add("IsSuccess", "N");
                            item1.Add("msg", ext.Message.ToString());
                            item1.Add("IsSu", 0);

                            IsSuccess = "N";
                            msg = string.Format("{0}---{1}", msg, ext.Message.ToString());
                        }
                        list.Add(item1);
                    }
                }
                else
                {
                    IsSuccess = "Y";
                    msg = "当前公司未上易维，没有写入易维";
                }
            }
        }
        catch (Exception ext)
        {
            result = -1;
            msg = ext.Message;
            IsSuccess = "N";
        }
        dict.Add("IsSuccess", IsSuccess);
        dict.Add("resule", result);
        dict.Add("msg", msg);
        dict.Add("Data", list);
        string json_Code = JsonConvert.SerializeObject(dict);
        Context.Response.ContentEncoding = Encoding.GetEncoding("UTF-8");
        Context.Response.ContentType = "application/json; charset=utf-8";
        Context.Response.Write(json_Code); ;
        Context.Response.End();
        return json_Code;
    }

    /// <summary>
    /// Reads Company, emp_id, start_date and end_date and totals the employee's scheduled working
    /// hours inside that window. It replies with time_diff_b (hours on shift_flag 1 shifts),
    /// time_diff_h (hours on all matched shifts), time_diff_bd (number of shift_flag 1 shifts) and
    /// time_diff_hd (calendar days in the window, counted inclusively). All four are strings that
    /// default to 0.
    /// </summary>
    [WebMethod(Description = "获取易维排班时间")]
    public string Get_LeamDay()
    {
        string resJson = "";
        Dictionary<String, Object> dict = new Dictionary<String, Object>();
        string time_diff_b = "0";
        string time_diff_h = "0";
        string time_diff_bd = "0";
        string time_diff_hd = "0";
        DataTable dt = new DataTable();
        try
        {
            System.IO.Stream stream = System.Web.HttpContext.Current.Request.InputStream;
            byte[] streamArray = new byte[stream.Length];
            stream.Read(streamArray, 0, (int)stream.Length);
            resJson = System.Text.Encoding.UTF8.GetString(streamArray);
            Dictionary<String, Object> AllData = (Dictionary<String, Object>)JsonConvert.DeserializeObject(resJson, typeof(Dictionary<string, Object>));
            dict.Add("Parms", resJson);

            string Company = "";
            string emp_id = "";
            string start_date = "";
            string end_date = "";

            if (AllData.ContainsKey("Company"))
            {
                Company = AllData["Company"].ToString();
            }
            if (AllData.ContainsKey("emp_id"))
            {
                emp_id = AllData["emp_id"].ToString();
            }
            if (AllData.ContainsKey("start_date"))
            {
                start_date = AllData["start_date"].ToString();
            }
            if (AllData.ContainsKey("end_date"))
            {
                end_date = AllData["end_date"].ToString();
            }

            autoLinkDataBase.Database wd = new autoLinkDataBase.Database();
            string DB_Type = YwType(Company);
            if (!string.IsNullOrEmpty(DB_Type))
            {
                wd.Type = DB_Type;

                if (!string.IsNullOrEmpty(emp_id))
                {
                    // Same normalization as in SignInAllHR1; an empty emp_id skips it and is
                    // passed on as is.
                    if (emp_id.StartsWith("XNY") || emp_id.StartsWith("NY") || emp_id.Length <= 6)
                    {
                        emp_id = emp_id.Replace("XNY", "NY").ToString();
                    }
                    else
                    {
                        emp_id = emp_id.Substring(emp_id.Length - 6, 6);
                    }
                }


                // Both window ends go through Convert.ToDateTime and are sent as yyyy-MM-dd
                // HH:mm:ss text. A missing or unparsable date throws into the catch, and the reply
                // then carries IsSuccess false with the 0 defaults.
                SqlParameter[] parameters = {
                                        wd.MakeInParam("@emp_id", SqlDbType.NVarChar, 50, emp_id),
                                        wd.MakeInParam("@start_date", SqlDbType.NVarChar, 50, Convert.ToDateTime(start_date).ToString("yyyy-MM-dd HH:mm:ss")),
                                        wd.MakeInParam("@end_date", SqlDbType.NVarChar, 50, Convert.ToDateTime(end_date).ToString("yyyy-MM-dd HH:mm:ss")),
                                    };
                // The innermost query builds six yyyy-mm-dd HH:MM timestamps per shift.
                // start_date1 and end_date1 (on1 and off2) bound the whole shift. start_dateam to
                // end_dateam (on2 to noon1) and start_datenoon to end_datenoon (noon2 to off1) are
                // the two working segments. Its where clause keeps shifts that overlap the window:
                // the window starts inside the shift, ends inside it, or contains the whole shift.
                string sql = @"select * from (
                                select * ,cast(((DATEDIFF(minute,start_dateam,end_dateam) + DATEDIFF(minute,start_datenoon,end_datenoon)) / 30 / 2.0) AS decimal(18,1)) AS time_diff
                                from (
                                select emp_id,shift_flag,shift_date,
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
                                ) as a ) as b where time_diff > 0";

                // Each segment bound is clamped into the window as max(@start_date, min(@end_date,
                // bound)). time_diff is the clamped minutes of both segments, integer-divided by
                // 30 and then halved, which rounds down to half hours. Example: segments
                // 08:00-12:00 and 13:00-17:30 with a window of 10:00-15:10 clamp to 120 and 130
                // minutes; 250/30 = 8, and 8/2.0 = 4.0 hours. Rows with time_diff 0 are dropped.
                dt = wd.RunSql(sql, parameters);
                if (dt.Rows.Count > 0)
                {
                    decimal day_h = 0;
                    decimal day_b = 0;
                    decimal allHour = 0;
                    decimal allDay = 0;

                    foreach (DataRow item in dt.Rows)
                    {
                        // Only shift_flag 1 rows feed the b totals, while every row feeds
                        // time_diff_h. The output strings are refreshed on each pass, so they hold
                        // the full totals after the last row.
                        if (item["shift_flag"].ToString().Trim().Equals("1"))
                        {
                            day_h = day_h + Convert.ToDecimal(item["time_diff"].ToString().Trim());
                            day_b = day_b + 1;
                        }


                        allHour = allHour + Convert.ToDecimal(item["time_diff"].ToString().Trim());
                        allDay = allDay + 1;
                        time_diff_b = day_h.ToString();
                        time_diff_h = allHour.ToString();
                        time_diff_bd = day_b.ToString();
                    }
                }
            }



            // The inclusive day count uses only the date parts, so a window from 08:00 one day to
            // 17:00 the next gives 2. It is computed even when the company has no database type;
            // the hour fields then stay 0.
            DateTime dt1 = Convert.ToDateTime(Convert.ToDateTime(start_date).ToString("yyyy-MM-dd"));
            DateTime dt2 = Convert.ToDateTime(Convert.ToDateTime(end_date).ToString("yyyy-MM-dd"));
            TimeSpan ts = dt2 - dt1;
            time_diff_hd = (ts.Days + 1).ToString();

            // IsSuccess is a boolean in the reader methods, unlike the Y/N text that the writing
            // methods return.
            dict.Add("IsSuccess", true);
            dict.Add("msg", "");
            dict.Add("time_diff_b", time_diff_b);
            dict.Add("time_diff_h", time_diff_h);
            dict.Add("time_diff_bd", time_diff_bd);
            dict.Add("time_diff_hd", time_diff_hd);
        }
        catch (Exception ext)
        {
            dict.Add("IsSuccess", false);
            dict.Add("msg", ext.Message);
            dict.Add("time_diff_b", time_diff_b);
            dict.Add("time_diff_h", time_diff_h);
            dict.Add("time_diff_bd", time_diff_bd);
            dict.Add("time_diff_hd", time_diff_hd);
        }
        string json_Code = JsonConvert.SerializeObject(dict);
        Context.Response.ContentEncoding = Encoding.GetEncoding("UTF-8");
        Context.Response.ContentType = "application/json; charset=utf-8";
        Context.Response.Write(json_Code); ;
        Context.Response.End();
        return json_Code;
    }

    /// <summary>
    /// Reads Company, emp_id, start_date and leam_type and returns YearDate and startdate as
    /// yyyy-MM-dd text. Both keep their initial values when no query applies or no row comes back.
    /// </summary>
    [WebMethod(Description = "获取易维假期有效期")]
    public string Get_LeamEndDate()
    {
        string resJson = "";
        Dictionary<String, Object> dict = new Dictionary<String, Object>();
        DataTable dt = new DataTable();

        string YearDate = "3030-01-01";
        string startdate = "3030-01-01";
        try
        {
            System.IO.Stream stream = System.Web.HttpContext.Current.Request.InputStream;
            byte[] streamArray = new byte[stream.Length];
            stream.Read(streamArray, 0, (int)stream.Length);
            resJson = System.Text.Encoding.UTF8.GetString(streamArray);
            Dictionary<String, Object> AllData = (Dictionary<String, Object>)JsonConvert.DeserializeObject(resJson, typeof(Dictionary<string, Object>));
            dict.Add("Parms", resJson);

            string Company = "";
            string emp_id = "";
            string start_date = "";
            string leam_type = "";


            if (AllData.ContainsKey("Company"))
            {
                Company = AllData["Company"].ToString();
            }
            if (AllData.ContainsKey("emp_id"))
            {
                emp_id = AllData["emp_id"].ToString();
            }
            if (AllData.ContainsKey("start_date"))
            {
                start_date = AllData["start_date"].ToString();
            }
            if (AllData.ContainsKey("leam_type"))
            {
                leam_type = AllData["leam_type"].ToString();
            }

            autoLinkDataBase.Database wd = new autoLinkDataBase.Database();
            string DB_Type = YwType(Company);
            if (!string.IsNullOrEmpty(DB_Type))
            {
                wd.Type = DB_Type;

                if (!string.IsNullOrEmpty(emp_id))
                {
                    if (emp_id.StartsWith("XNY") || emp_id.StartsWith("NY") || emp_id.Length <= 6)
                    {
                        emp_id = emp_id.Replace("XNY", "NY").ToString();
                    }
                    else
                    {
                        emp_id = emp_id.Substring(emp_id.Length - 6, 6);
                    }
                }

                string start_date1 = "";
                // start_date is reformatted only when given; otherwise @start_date is sent as an
                // empty string.
                if (!string.IsNullOrEmpty(start_date))
                {
                    DateTime start_date2 = Convert.ToDateTime(start_date);
                    start_date1 = start_date2.ToString("yyyy-MM-dd HH:mm:ss");
                }


                SqlParameter[] parameters = {
                                        wd.MakeInParam("@emp_id", SqlDbType.NVarChar, 50, emp_id),
                                        wd.MakeInParam("@start_date", SqlDbType.NVarChar, 50, start_date1)
                                    };

                string sql = "";
                // leam_type selects the query. 6 adds one month to @start_date and 4 adds one
                // year. 18 takes leam_begdate of a leas_id 5 or 1 record starting after
                // @start_date. 17 takes the latest leas_id 5 record by begin date and returns that
                // date plus one year as YearDate and its end date as startdate. For 6, 4 and 18,
                // startdate echoes @start_date. Any other value leaves sql empty.
                if (leam_type.Trim().Equals("6"))
                {
                    sql = @"select cast(convert(varchar(10),DATEADD(month,cast('1' as int),@start_date),120)  as date ) as YearDate,@start_date as startdate";
                }
                else if (leam_type.Trim().Equals("4"))
                {
                    sql = @"select cast(convert(varchar(10),DATEADD(year,cast('1' as int),@start_date),120)  as date ) as YearDate,@start_date as startdate";
                }
                else if (leam_type.Trim().Equals("18"))
                {
                    sql = @"select  leam_begdate  as YearDate,@start_date as startdate from h_leave_mstr where leas_id in ('5','1') and emp_id = @emp_id and leam_begdate > @start_date";
                }
                else if (leam_type.Trim().Equals("17"))
                {
                    sql = @"select top 1 cast(convert(varchar(10),DATEADD(year,cast('1' as int),leam_begdate),120)  as date )  as YearDate ,cast(leam_enddate as date )   as startdate from h_leave_mstr where leas_id = '5' and emp_id = @emp_id order by leam_begdate desc";

                }
                // With no query the DataTable stays empty, so the row check below is skipped and
                // the initial values are returned.
                if (!string.IsNullOrEmpty(sql))
                {
                    dt = wd.RunSql(sql, parameters);
                }
                // Only the first row is used. Both columns pass through Convert.ToDateTime, so a
                // NULL column reads as empty text and throws into the catch.
                if (dt.Rows.Count > 0)
                {
                    YearDate = Convert.ToDateTime(dt.Rows[0]["YearDate"].ToString()).ToString("yyyy-MM-dd");
                    startdate = Convert.ToDateTime(dt.Rows[0]["startdate"].ToString()).ToString("yyyy-MM-dd");
                }

            }
            dict.Add("IsSuccess", true);
            dict.Add("msg", "");
            dict.Add("YearDate", YearDate);
            dict.Add("startdate", startdate);
        }
        catch (Exception ext)
        {
            dict.Add("IsSuccess", false);
            dict.Add("msg", ext.Message);
            dict.Add("YearDate", YearDate);
            dict.Add("startdate", startdate);
        }
        string json_Code = JsonConvert.SerializeObject(dict);
        Context.Response.ContentEncoding = Encoding.GetEncoding("UTF-8");
        Context.Response.ContentType = "application/json; charset=utf-8";
        Context.Response.Write(json_Code); ;
        Context.Response.End();
        return json_Code;
    }

    /// <summary>
    /// Reads Company, emp_id, start_date and leam_type and returns LeamHours: the summed leam_hour
    /// of the employee's h_leave_mstr records of that type that overlap the attendance period
    /// containing start_date. It stays 0 when the company has no database type or nothing matches.
    /// </summary>
    [WebMethod(Description = "获取易维当月请假时数")]
    public string Get_MonthHours()
    {
        string resJson = "";
        Dictionary<String, Object> dict = new Dictionary<String, Object>();
        DataTable dt = new DataTable();
        string LeamHours = "0";
        try
        {
            System.IO.Stream stream = System.Web.HttpContext.Current.Request.InputStream;
            byte[] streamArray = new byte[stream.Length];
            stream.Read(streamArray, 0, (int)stream.Length);
            resJson = System.Text.Encoding.UTF8.GetString(streamArray);
            Dictionary<String, Object> AllData = (Dictionary<String, Object>)JsonConvert.DeserializeObject(resJson, typeof(Dictionary<string, Object>));
            dict.Add("Parms", resJson);

            string Company = "";
            string emp_id = "";
            string start_date = "";
            string leam_type = "";
            if (AllData.ContainsKey("Company"))
            {
                Company = AllData["Company"].ToString();
            }
            if (AllData.ContainsKey("emp_id"))
            {
                emp_id = AllData["emp_id"].ToString();
            }
            if (AllData.ContainsKey("start_date"))
            {
                start_date = AllData["start_date"].ToString();
            }
            if (AllData.ContainsKey("leam_type"))
            {
                leam_type = AllData["leam_type"].ToString();
            }
            autoLinkDataBase.Database wd = new autoLinkDataBase.Database();
            string DB_Type = YwType(Company);
            if (!string.IsNullOrEmpty(DB_Type))
            {
                wd.Type = DB_Type;

                if (!string.IsNullOrEmpty(emp_id))
                {
                    if (emp_id.StartsWith("XNY") || emp_id.StartsWith("NY") || emp_id.Length <= 6)
                    {
                        emp_id = emp_id.Replace("XNY", "NY").ToString();
                    }
                    else
                    {
                        emp_id = emp_id.Substring(emp_id.Length - 6, 6);
                    }
                }


                // start_date is mandatory here, because Convert.ToDateTime on the empty default
                // throws into the catch.
                SqlParameter[] parameters = {
                                        wd.MakeInParam("@emp_id", SqlDbType.NVarChar, 50, emp_id),
                                        wd.MakeInParam("@start_date", SqlDbType.NVarChar, 50, Convert.ToDateTime(start_date).ToString("yyyy-MM-dd HH:mm:ss")),
                                        wd.MakeInParam("@leam_type", SqlDbType.NVarChar, 50,leam_type)
                                    };

                // The period is anchored on sys_emp_kqdate from hr_sys_mstr site 01, called K
                // here. If the day of @start_date is after K, the period runs from day K+1 of that
                // month at 06:00 to day K of the next month. Otherwise it runs from day K+1 of the
                // previous month at 06:00 to day K of the current month. With K = 25, a start on
                // day 27 covers day 26 of its month to day 25 of the next; a start on day 10
                // covers day 26 of the prior month to day 25 of its own.
                string sql = @"select sum(leam_hour) as leam_hour from h_leave_mstr where emp_id = @emp_id and 
                                leas_id = @leam_type and 
                                ((leam_begdate <= dateadd(hour,6,case when day(@start_date) > ( select sys_emp_kqdate from hr_sys_mstr where sys_site = '01' ) then convert(varchar(7), @start_date,120) else convert(varchar(7), DATEADD(month,-1,@start_date),120) end + '-' + cast(  ( select sys_emp_kqdate from hr_sys_mstr where sys_site = '01' ) + 1 as varchar)) AND  leam_enddate > dateadd(hour,6,case when day(@start_date) > ( select sys_emp_kqdate from hr_sys_mstr where sys_site = '01' ) then convert(varchar(7), @start_date,120) else convert(varchar(7), DATEADD(month,-1,@start_date),120) end + '-' + cast(  ( select sys_emp_kqdate from hr_sys_mstr where sys_site = '01' ) + 1 as varchar))) OR  
                                (leam_begdate < case when day(@start_date) > ( select sys_emp_kqdate from hr_sys_mstr where sys_site = '01' ) then convert(varchar(7), DATEADD(month,1,@start_date),120) else convert(varchar(7), @start_date,120) end + '-' + cast(  ( select sys_emp_kqdate from hr_sys_mstr where sys_site = '01' ) as varchar) AND  leam_enddate >= case when day(@start_date) > ( select sys_emp_kqdate from hr_sys_mstr where sys_site = '01' ) then convert(varchar(7), DATEADD(month,1,@start_date),120) else convert(varchar(7), @start_date,120) end + '-' + cast(  ( select sys_emp_kqdate from hr_sys_mstr where sys_site = '01' ) as varchar)) OR  
                                (leam_begdate >= dateadd(hour,6,case when day(@start_date) > ( select sys_emp_kqdate from hr_sys_mstr where sys_site = '01' ) then convert(varchar(7), @start_date,120) else convert(varchar(7), DATEADD(month,-1,@start_date),120) end + '-' + cast(  ( select sys_emp_kqdate from hr_sys_mstr where sys_site = '01' ) + 1 as varchar)) AND  leam_enddate <= case when day(@start_date) > ( select sys_emp_kqdate from hr_sys_mstr where sys_site = '01' ) then convert(varchar(7), DATEADD(month,1,@start_date),120) else convert(varchar(7), @start_date,120) end + '-' + cast(  ( select sys_emp_kqdate from hr_sys_mstr where sys_site = '01' ) as varchar))) 
                                ";


                // A record counts when it spans the period start, spans the period end, or lies
                // wholly inside the period. Its whole leam_hour is added, not just the part that
                // falls inside the period.
                dt = wd.RunSql(sql, parameters);

                if (dt.Rows.Count > 0)
                {
                    // SUM over no matching rows returns one row holding NULL, which reads as empty
                    // text and is turned into 0.
                    LeamHours = dt.Rows[0]["leam_hour"].ToString();
                    if (string.IsNullOrEmpty(LeamHours))
                    {
                        LeamHours = "0";
                    }
                }
            }
            dict.Add("IsSuccess", true);
            dict.Add("msg", "");
            dict.Add("LeamHours", LeamHours);
        }
        catch (Exception ext)
        {
            dict.Add("IsSuccess", false);
            dict.Add("msg", ext.Message);
            dict.Add("LeamHours", LeamHours);
        }
        string json_Code = JsonConvert.SerializeObject(dict);
        Context.Response.ContentEncoding = Encoding.GetEncoding("UTF-8");
        Context.Response.ContentType = "application/json; charset=utf-8";
        Context.Response.Write(json_Code); ;
        Context.Response.End();
        return json_Code;
    }
}
