/*
 * Exposes SOAP web methods for HR attendance lookups, employee login checks, a feedback mailbox,
 * barcode tin-plating records, calls made through AXhelp.Call, and creation of OA review documents
 * through a generated service proxy. Each database method follows the same sequence: create a
 * Database, set its Type, build parameters with MakeInParam, run the SQL or procedure, then map
 * the outcome to a string, a bool or JSON. DataTableToJson turns query results into JSON and is
 * shared by the report, email-login and feedback-listing methods. The two review-with-number
 * methods write their JSON straight to the HTTP response instead of returning a value. Most errors
 * are caught and mapped to fixed marker strings or false, but the mapping differs from method to
 * method.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Web;
using System.Web.Services;
using System.Data;
using autoLinkDataBase;
using System.Data.SqlClient;
using System.Text;
using Microsoft.Dynamics.BusinessConnectorNet;

public partial class Service : System.Web.Services.WebService
{
    [WebMethod(Description = "弘汉日报明细,emplid 工号，startTime 开始日期，endTime 结束日期")]
    public string h_diary_hh(string emplid, DateTime startTime, DateTime endTime)
    {
        // The cutoff built here acts as a second lower bound on Diary_date next to startTime, so
        // rows start at whichever of the two is later. Before the 21st of the month the cutoff is
        // the 21st two months back; from the 21st on it is the 21st of the previous month. On the
        // 10th of a month the cutoff is the 21st two months earlier, and on the 25th it is the
        // 21st one month earlier.
        int day = DateTime.Now.Day;
        // Only the year and month are kept before "-21" is appended, so today's day number never
        // enters the cutoff. AddMonths clamps day 31 to the last day of a shorter month, and that
        // clamped day is then discarded.
        string time = DateTime.Now.AddMonths(-2).ToString("yyyy-MM") + "-21";
        if (day > 20)
        {
            time = DateTime.Now.AddMonths(-1).ToString("yyyy-MM") + "-21";
        }
        // Employee, department and diary rows are inner-joined. Shift class and both leave types
        // are left joins, so days without a shift or leave still appear, and isnull turns a
        // missing leave name into an empty string. H_leave_set is joined twice, with alias b for
        // the second leave. Only rows with diary_valid=0 are returned, and state or type codes
        // outside the listed cases come out as NULL.
        string Sql = @"select h_emp_mstr.emp_id as '工号', h_emp_mstr.emp_name as '姓名', cc_mstr.cc_desc as '部门名称', h_diary.Diary_date as '日期', h_emp_mstr.emp_sjcode as '厂区', h_class.class_desc as '班次', '状态'=case diary_state when 1 then '正常' when 2 then '异常' when 3 then '修改' when 4 then '确认' end, h_diary.Diary_ic as '刷卡数据', '工作类型'=case diary_type when 1 then '平时' when 2 then '周末' when 3 then '节日' end, h_diary.Diary_normal as '正常工时', h_diary.diary_pic_nor as '缺勤时数', h_diary.diary_abnhour as '旷工时数', h_diary.diary_abnday_number as '旷工次数', h_diary.diary_ov as '加班时数', h_diary.diary_reason as '异常原因', isnull(H_leave_set.leas_desc,'') as '假别1',  h_diary.diary_time1  as '请假时数1',  isnull( b.leas_desc,'') as '假别2',  h_diary.diary_time2  as '请假时数2' from h_emp_mstr,h_diary left outer join h_class on h_diary.diary_class =h_class.class_id  left join H_leave_set on h_diary.diary_lea1=H_leave_set.leas_id  left join H_leave_set b on h_diary.diary_lea2=b.leas_id, cc_mstr where h_emp_mstr.cc_code =cc_mstr.cc_code and h_diary.emp_id =h_emp_mstr.emp_id and h_diary.Diary_date >= @Diary_date and h_diary.diary_valid=0 and h_emp_mstr.emp_id=@emplid and h_diary.Diary_date>=@starttime and h_diary.Diary_date<=@endtime ";
        Database d = new Database();
        // h_in_hh uses the same Type "2", and h_diary_jmhy shares "20" with h_in_jmhy.
        d.Type = "2";
        SqlParameter[] param ={
                                     d.MakeInParam("@emplid",SqlDbType.VarChar,50,emplid),
                                     d.MakeInParam("@starttime",SqlDbType.DateTime,50,startTime),
                                    d.MakeInParam("@endtime",SqlDbType.DateTime,50,endTime),
                                    d.MakeInParam("@Diary_date",SqlDbType.DateTime,50,time)
                                 };
        DataSet ds = new DataSet();
        try
        {
            d.RunSql(Sql, param, ref ds,false);
        }
        catch (Exception ex)
        {
            // Failures return the exception text with a prefix, so callers must tell an error from
            // JSON by that prefix. An empty result arrives as an empty string from
            // DataTableToJson.
            return "出错：" + ex.Message;
        }
        return DataTableToJson(ds.Tables[0]);

    }

    [WebMethod(Description = "荆门弘毅日报明细,emplid 工号，startTime 开始日期，endTime 结束日期")]
    public string h_diary_jmhy(string emplid, DateTime startTime, DateTime endTime)
    {
        // The query matches h_diary_hh except that there is no @Diary_date cutoff, so only
        // startTime and endTime bound the rows.
        string Sql = @"select h_emp_mstr.emp_id as '工号', h_emp_mstr.emp_name as '姓名', cc_mstr.cc_desc as '部门名称', h_diary.Diary_date as '日期', h_emp_mstr.emp_sjcode as '厂区', h_class.class_desc as '班次', '状态'=case diary_state when 1 then '正常' when 2 then '异常' when 3 then '修改' when 4 then '确认' end, h_diary.Diary_ic as '刷卡数据', '工作类型'=case diary_type when 1 then '平时' when 2 then '周末' when 3 then '节日' end, h_diary.Diary_normal as '正常工时', h_diary.diary_pic_nor as '缺勤时数', h_diary.diary_abnhour as '旷工时数', h_diary.diary_abnday_number as '旷工次数', h_diary.diary_ov as '加班时数', h_diary.diary_reason as '异常原因', isnull(H_leave_set.leas_desc,'') as '假别1',  h_diary.diary_time1  as '请假时数1',  isnull( b.leas_desc,'') as '假别2',  h_diary.diary_time2  as '请假时数2' from h_emp_mstr,h_diary left outer join h_class on h_diary.diary_class =h_class.class_id  left join H_leave_set on h_diary.diary_lea1=H_leave_set.leas_id  left join H_leave_set b on h_diary.diary_lea2=b.leas_id, cc_mstr where h_emp_mstr.cc_code =cc_mstr.cc_code and h_diary.emp_id =h_emp_mstr.emp_id and h_diary.diary_valid=0 and h_emp_mstr.emp_id=@emplid and h_diary.Diary_date>=@starttime and h_diary.Diary_date<=@endtime ";
        Database d = new Database();
        d.Type = "20";
        SqlParameter[] param ={
                                     d.MakeInParam("@emplid",SqlDbType.VarChar,50,emplid),
                                     d.MakeInParam("@starttime",SqlDbType.DateTime,50,startTime),
                                    d.MakeInParam("@endtime",SqlDbType.DateTime,50,endTime)
                                 };
        DataSet ds = new DataSet();
        try
        {
            d.RunSql(Sql, param, ref ds,false);
        }
        catch (Exception ex)
        {
            // A failure here returns an empty string, which is the same value an empty result
            // produces.
            return "";
        }
        return DataTableToJson(ds.Tables[0]);

    }

    /// <summary>
    /// Builds a JSON array by hand, one object per row, with column names as keys. Every value is
    /// written as a JSON string: values go through ToString, so numbers and dates become text in
    /// the server's culture and DBNull becomes "". Values are escaped by JsonConvert.ToString, but
    /// column names are inserted as they are. A table with no rows yields "" rather than "[]". The
    /// method has no WebMethod attribute, so it is not exposed as an operation.
    /// </summary>
    public string DataTableToJson(DataTable table)
    {
        StringBuilder JsonString = new StringBuilder();
        if (table.Rows.Count > 0)
        {
            JsonString.Append("[");
            for (int i = 0; i < table.Rows.Count; i++)
            {
                JsonString.Append("{");
                for (int j = 0; j < table.Columns.Count; j++)
                {

                    // Every column except the last is followed by a comma. For example, columns A
                    // and B with values 1 and x give {"A":"1","B":"x"}.
                    if (j < table.Columns.Count - 1)
                    {
                        JsonString.Append("\"" + table.Columns[j].ColumnName.ToString() + "\":" + Newtonsoft.Json.JsonConvert.ToString(table.Rows[i][j].ToString()) + ",");
                    }
                    else if (j == table.Columns.Count - 1)
                    {
                        JsonString.Append("\"" + table.Columns[j].ColumnName.ToString() + "\":" + Newtonsoft.Json.JsonConvert.ToString(table.Rows[i][j].ToString()));
                    }

                }
                /*end Of String*/
                if (i == table.Rows.Count - 1)
                {
                    JsonString.Append("}");
                }
                else
                {
                    JsonString.Append("},");
                }
            }
            JsonString.Append("]");
        }
        return JsonString.ToString();
    }

    [WebMethod(Description = "hr登陆判断,emplid 工号，addrter 手机号")]
    public bool h_in(string emplid, string addrter)
    {
        // A login succeeds when any row has emp_state other than 3 and matches both the employee
        // id and the phone number.
        string Sql = @"select  1 from h_emp_mstr where emp_state<>3 and emp_id = @emplid and emp_addrter=@addrter";
        Database d = new Database();
        d.Type = "0";
        SqlParameter[] param ={
                                     d.MakeInParam("@emplid",SqlDbType.VarChar,50,emplid),
                    d.MakeInParam("@addrter",SqlDbType.VarChar,50,addrter) 
                            };
        DataSet ds = new DataSet();
        try
        {
            d.RunSql(Sql, param, ref ds,false);
            if (ds.Tables[0].Rows.Count > 0)
            {
                return true;
            }
            else
            {
                return false;
            }

        }
        catch (Exception ex)
        {
            // Database errors are rethrown here and reach the caller as a SOAP fault, whereas the
            // other login checks return false.
            throw;
        }

    }

    [WebMethod(Description = "弘汉登陆判断,emplid 工号，addrter 手机号")]
    public bool h_in_hh(string emplid, string addrter)
    {
        // Either the phone number or the last six characters of emp_card, after trailing spaces
        // are trimmed, are accepted. For example, a card value ending in 123456 followed by spaces
        // matches addrter 123456.
        string Sql = @"select  1 from h_emp_mstr where emp_state<>3 and emp_id = @emplid and (emp_addrter=@addrter or right(RTRIM(emp_card),6)=@addrter)";
        Database d = new Database();
        d.Type = "2";
        SqlParameter[] param ={
                                     d.MakeInParam("@emplid",SqlDbType.VarChar,50,emplid),
                    d.MakeInParam("@addrter",SqlDbType.VarChar,50,addrter) 
                            };
        DataSet ds = new DataSet();
        try
        {
            d.RunSql(Sql, param, ref ds,false);
            if (ds.Tables[0].Rows.Count > 0)
            {
                return true;
            }
            else
            {
                return false;
            }

        }
        catch (Exception ex)
        {
            // Any failure reads as a failed login.
            return false;
        }

    }
	
	[WebMethod(Description = "荆门弘毅登陆判断,emplid 工号，addrter 手机号")]
    public bool h_in_jmhy(string emplid, string addrter)
    {
        // The check is the same as in h_in but runs against Type "20", and errors return false
        // instead of being rethrown.
        string Sql = @"select  1 from h_emp_mstr where emp_state<>3 and emp_id = @emplid and emp_addrter=@addrter";
        Database d = new Database();
        d.Type = "20";
        SqlParameter[] param ={
                                     d.MakeInParam("@emplid",SqlDbType.VarChar,50,emplid),
                    d.MakeInParam("@addrter",SqlDbType.VarChar,50,addrter) 
                            };
        DataSet ds = new DataSet();
        try
        {
            d.RunSql(Sql, param, ref ds,false);
            if (ds.Tables[0].Rows.Count > 0)
            {
                return true;
            }
            else
            {
                return false;
            }

        }
        catch (Exception ex)
        {
            return false;
        }

    }


    [WebMethod(Description = "hr邮件反馈登陆判断,emplid 工号，addrter 手机号,card 身份证")]
    public string h_in_email(string emplid, string addrter, string card)
    {
        // The inner joins drop employees whose cc_code or duty_id has no match, so such staff
        // cannot pass this check. The left join to AppJurisdiction yields the string 'true' when a
        // row exists and 'false' otherwise; more than one matching row there repeats the employee.
        // The employee id, phone and card must all match exactly.
        string Sql = @"select a.emp_id as '工号',a.emp_name as'姓名' ,b.cc_desc as '部门',c.duty_desc as '职务',
                       case when d.emp_id is null then 'false' else 'true' end as isJurisdiction
                       from  h_emp_mstr a
                       inner join  cc_mstr b on a.cc_code = b.cc_code
                       inner join h_duty c on a.duty_id= c.duty_id
					   left join AppJurisdiction d on a.emp_id = d.emp_id
                       where a.emp_state<>3 and a.emp_id=@emplid and a.emp_addrter = @addrter and a.emp_card=@card";
        Database d = new Database();
        d.Type = "0";
        SqlParameter[] param ={
                                     d.MakeInParam("@emplid",SqlDbType.VarChar,50,emplid),
                    d.MakeInParam("@addrter",SqlDbType.VarChar,50,addrter),
                     d.MakeInParam("@card",SqlDbType.VarChar,50,card)
                            };
        DataSet ds = new DataSet();
        try
        {
            d.RunSql(Sql, param, ref ds,false);
            if (ds.Tables[0].Rows.Count > 0)
            {
                return DataTableToJson(ds.Tables[0]); ;
            }
            else
            {
                // NG covers both the no-match case and a database error, so callers cannot tell
                // them apart.
                return "NG";
            }

        }
        catch (Exception ex)
        {
            return "NG";
        }

    }


    [WebMethod(Description = "hr邮件写入,empid 工号，department 部门,name 姓名,job 职位,email_content 内容")]
    public string InsertGM_email(string empid, string department, string name, string job, string email_content)
    {
        // create_time comes from the database server's getdate(), not from the web server clock,
        // and GetGM_email filters on this column.
        string Sql = @"insert GM_email(empid,department,name,job,email_content,create_time)
                       values (@empid,@department,@name,@job,@email_content,getdate())";
        Database d = new Database();
        d.Type = "18";
        SqlParameter[] param ={
                                    d.MakeInParam("@empid",SqlDbType.VarChar,50,empid),
                                    d.MakeInParam("@department",SqlDbType.VarChar,50,department),
                                    d.MakeInParam("@name",SqlDbType.VarChar,50,name),
                                    d.MakeInParam("@job",SqlDbType.VarChar,50,job),
                                   d.MakeInParam("@email_content",SqlDbType.NVarChar,4000,email_content)
                                 };

        DataSet ds = new DataSet();
        try
        {
            d.RunSql(Sql, param, ref ds,false);
            // OK is returned once RunSql completes without throwing; the new row's ID is not
            // returned.
            return "OK";
        }
        catch (Exception ex)
        {
            return "NG";
        }

    }

    [WebMethod(Description = "总裁回复,ID ,reply 回复内容")]
    public string UpdateGM_email(int ID, string reply)
    {
        // ID is the GM_email key shown in GetGM_email's output, and the new reply overwrites any
        // earlier one.
        string Sql = @"update GM_email set reply = @reply
                       where ID = @ID";
        Database d = new Database();
        d.Type = "18";
        SqlParameter[] param ={
                                    d.MakeInParam("@ID",SqlDbType.Int,10,ID),
                                    d.MakeInParam("@reply",SqlDbType.NVarChar,4000,reply)
                                 };

        DataSet ds = new DataSet();
        try
        {
            d.RunSql(Sql, param, ref ds,false);
            // The affected row count is not checked, so an ID that matches nothing still returns
            // OK.
            return "OK";
        }
        catch (Exception ex)
        {
            return "NG";
        }

    }

    [WebMethod(Description = "hr邮件反馈获取,empid 关键字,name 姓名")]
    public string GetGM_email(string empid, string name, DateTime startTime, DateTime Endtime)
    {
        // The clause starts with 1=1 so that each optional filter can be appended with a leading
        // "and".
        string where = "1=1 and create_time>= @create_time and create_time<= @Endtime";

        // When empid is given, it matches either the exact employee id or any sender name
        // containing the text, so a partial name also finds rows.
        if (!string.IsNullOrEmpty(empid))
        {
            where += " and (a.empid=@empid or a.name like '%'+@empid+'%')";
        }

        // Only the fixed text above is concatenated into the SQL; caller values arrive as
        // parameters. nolock reads without waiting on writers' locks, so rows that are still being
        // written can appear.
        string Sql = @"select a.empid as '工号',a.name as '姓名',a.department as '部门',a.job as '职务',a.email_content as '内容',ID,reply as '回复内容',create_time as '创建时间' from GM_email a(nolock) where " + where;
        Database d = new Database();
        d.Type = "18";
        SqlParameter[] param ={
                                    d.MakeInParam("@create_time",SqlDbType.NVarChar,20,startTime.ToString("yyyy-MM-dd")+" 00:00:00"),
                                    d.MakeInParam("@Endtime",SqlDbType.NVarChar,20,Endtime.ToString("yyyy-MM-dd")+" 23:59:59"),
                                    d.MakeInParam("@empid",SqlDbType.NVarChar,20,empid)
                    
                                 };
        DataSet ds = new DataSet();
        try
        {
            d.RunSql(Sql, param, ref ds,false);
            return DataTableToJson(ds.Tables[0]); ;
        }
        catch (Exception ex)
        {
            return "NG"; // 同写入、回复：失败回 NG，空串表示没有数据
        }

    }


    [WebMethod(Description = "是否上锡导入,Barcode 二维码，waiXieName 供应商代号,是否上锡")]
    public bool insertBarcode_Similarity(string Barcode, string waiXieName, int TinUpType)
    {
        Database d = new Database();
        d.Type = "17";
        // TinUpType is an int but is sent as NVarChar, so the procedure receives its text form.
        SqlParameter[] param ={
                                     d.MakeInParam("@Barcode",SqlDbType.NVarChar,50,Barcode),
                                     d.MakeInParam("@waiXieName",SqlDbType.NVarChar,50,waiXieName),
                                     d.MakeInParam("@TinUpType",SqlDbType.NVarChar,50,TinUpType)
                                 };
        try
        {
            // The insertBarcode_Similarity procedure does the write; this method reports only
            // whether the call threw.
            d.RunProc("insertBarcode_Similarity", param, false);
            return true;
        }
        catch
        {
            return false;

        }
    }

    [WebMethod(Description = "MES工艺卡写入AX,company 公司编号，ProdId 工单,OprNum 工序编号,wi_qty 过账数量,wi_bdqty 不良数量,DateWIP 日期，OprId 工序，wi_list 单据编号")]
    public bool Hon_ProdRouteJournalCreateNew(string company, string ProdId, string OprNum, decimal wi_qty, decimal wi_bdqty, string DateWIP, string OprId, string wi_list)
    {
        // AXhelp.Call receives the company, a class name, a method name and then the arguments, in
        // that order. There is no try block, so errors from the call reach the client as a SOAP
        // fault, and the cast throws if the result is not a bool.
        bool isok = (bool)AXhelp.Call(company, "Hon_ProdRouteJournal", "CreateNew", ProdId, OprNum, wi_qty, wi_bdqty, DateWIP, OprId, wi_list);

        return isok;

    }

    [WebMethod()]
    public string GetBarcode_Similarity(string barsn)
    {
        DataSet ds = new DataSet();
        try
        {

            string Sql = @"select * from Barcode_Similarity a (nolock) where a.Barcode =  @barsn";
            Database d = new Database();
            d.Type = "17";
            SqlParameter[] param = { d.MakeInParam("@barsn", SqlDbType.VarChar, 50, barsn) };
            d.RunSql(Sql, param, ref ds,false);
            // An empty string means the barcode has a row in Barcode_Similarity, and the message
            // means it has none. Checking Tables.Count first keeps a missing result set from
            // throwing.
            if (ds.Tables.Count > 0 && ds.Tables[0].Rows.Count > 0)
            {
                return "";
            }
            return barsn + "二维码没有上传";
        }
        catch (Exception ex)
        {
            // Exception text comes back in the same form as the not-uploaded message, so any
            // non-empty result means the barcode cannot be treated as present.
            return ex.Message;
        }
    }

    [WebMethod(Description = "创建采购价格日记账头,company 公司编号,i等于1的时候代表是采购报价 其他的代表是销售报价")]
    public string CreatePriceDiscAdmTable(string company, int i)
    {
        string journalNum = "";
        try
        {
             // The result is cast to string; if the call returns null, null passes through the
             // cast and is returned.
             journalNum = (string)AXhelp.Call(company, "PriceDiscAdmTrans", "CreatePriceDiscAdmTable", i);
        }
        catch
        {
            // Any failure, including a result that is not a string, is reported as 运行出错, and the
            // exception itself is dropped.
            return "运行出错";
        }

        return journalNum;
    }

    [WebMethod(Description = "创建采购价格日记账头,company 公司编号,i等于1的时候代表是采购报价 其他的代表是销售报价,EmpName 提交人姓名")]
    public string CreatePriceDiscAdmTableNew(string company, int i,string EmpName)
    {
        string journalNum = "";
        try
        {
             // Works like CreatePriceDiscAdmTable but calls CreatePriceDiscAdmTableNew and also
             // passes the submitter name.
             journalNum = (string)AXhelp.Call(company, "PriceDiscAdmTrans", "CreatePriceDiscAdmTableNew", i, EmpName);
        }
        catch
        {
            return "运行出错";
        }

        return journalNum;
    }

    [WebMethod(Description = "创建采购价格日记账行,company 公司编号,PriceDiscJournalNum 日记账号,PriceType 价格(采购)0 或者  价格(销售)4,AccountNum 供应商编号或者 客户编号,ItemId 物料编号,Price 价格,InventSizeId 版本")]
    public string CreatePriceDiscAdmTrans(string company, string PriceDiscJournalNum,int PriceType, string AccountNum, string ItemId, decimal Price, string InventSizeId)
    {
        string msg = "";
        try
        {
             // The target method is CreatePriceDiscAdmTrans1, and whatever string it returns is
             // passed back unchanged.
             msg = (string)AXhelp.Call(company, "PriceDiscAdmTrans", "CreatePriceDiscAdmTrans1", PriceDiscJournalNum, PriceType, AccountNum, ItemId, Price, InventSizeId);
        }
        catch
        {
            return "运行出错";
        }
        return msg;
    }


    [WebMethod(Description = "docSubject 主题，fdTemplateId 流程ID，docStatus 待审:20或草稿:10，PersonNo 申请人 formValues 流程表单数据{控件ID:值，明细表ID:{明细表ID.控件ID1:[值1，值2],明细表ID.控件ID2:[值1，值2]}}多个用‘,’隔开")]
    public string addReview(string docSubject, string fdTemplateId, string docStatus, string PersonNo, string formValues)
    {
        // Creates the review through the generated OA proxy and returns the id it assigns. No
        // exception is caught, so service errors surface as SOAP faults.
        com.alrivio.oa.IKmReviewWebserviceServiceService service = new com.alrivio.oa.IKmReviewWebserviceServiceService();
        com.alrivio.oa.kmReviewParamterForm model = new com.alrivio.oa.kmReviewParamterForm();
        model.fdTemplateId = fdTemplateId;
        model.docSubject = docSubject;
        // docCreator is a JSON object built by concatenation, and PersonNo is not escaped, so it
        // must not contain quotes or backslashes.
        model.docCreator = "{\"PersonNo\":\"" + PersonNo + "\"}";
        model.docStatus = docStatus;
        model.formValues = formValues;
        string fdId = service.addReview(model);
        return fdId;
    }

    [WebMethod(Description = "docSubject 主题，fdTemplateId 流程ID，docStatus 待审:20或草稿:10，PersonNo 申请人 formValues 流程表单数据{控件ID:值，明细表ID:{明细表ID.控件ID1:[值1，值2],明细表ID.控件ID2:[值1，值2]}}多个用‘,’隔开,该方法返回OA单号和主键ID")]
    public void addReviewFdnumber(string docSubject, string fdTemplateId, string docStatus, string PersonNo, string formValues)
    {
        // The method returns void and writes JSON to the response itself, so the client gets a raw
        // JSON body rather than a SOAP-wrapped string.
        string strResult = "";
        //操作数据库
        autoLinkDataBase.Database d = new autoLinkDataBase.Database();
        d.Type = "87";
        try
        {
            com.alrivio.oa.IKmReviewWebserviceServiceService service = new com.alrivio.oa.IKmReviewWebserviceServiceService();
            com.alrivio.oa.kmReviewParamterForm model = new com.alrivio.oa.kmReviewParamterForm();
            model.fdTemplateId = fdTemplateId;
            model.docSubject = docSubject;
            model.docCreator = "{\"PersonNo\":\"" + PersonNo + "\"}";
            model.docStatus = docStatus;
            model.formValues = formValues;
            // The review is created before its number is looked up, so a failure in the lookup
            // below still yields code 400 even though the review already exists.
            string fdId = service.addReview(model);

            DataTable dt = new DataTable();
            string sql = string.Format("SELECT fd_number FROM [dbo].[km_review_main] WHERE [fd_id] = @fd_id ");
            SqlParameter[] param ={
                                  d.MakeInParam("@fd_id",SqlDbType.VarChar,50,fdId)
                                  };
            // This RunSql overload returns a DataTable directly. If no row has the new fd_id,
            // Rows[0] throws and the caught error becomes the 400 response.
            dt = d.RunSql(sql, param);

            Dictionary<string, string> result = new Dictionary<string, string>();
            result.Add("Fd_number", dt.Rows[0]["fd_number"].ToString());
            result.Add("fd_id", fdId);
            // On success the body carries code 200, a message, and data holding Fd_number and
            // fd_id.
            result<object> pushresult = new result<object>()
            {
                msg = "创建OA成功",
                data = result,
                code = 200,
            };
            strResult = Newtonsoft.Json.JsonConvert.SerializeObject(pushresult);
        }
        catch (Exception ex)
        {
            // Failures carry code 400 and the exception message with a hint appended, and no data.
            result<object> pushresult = new result<object>()
            {
                code = 400,
                msg = ex.Message.ToString() + ",请检查输入内容或通知相关人员"
            };
            strResult = Newtonsoft.Json.JsonConvert.SerializeObject(pushresult);
        }
        // Encoding and content type are set before writing so that clients read the body as UTF-8
        // JSON.
        Context.Response.ContentEncoding = Encoding.GetEncoding("UTF-8");
        Context.Response.ContentType = "application/json; charset=utf-8";
        Context.Response.Write(strResult);

    }


    [WebMethod(Description = "docSubject 主题，fdTemplateId 流程ID，docStatus 待审:20或草稿:10，PersonNo 申请人 formValues 流程表单数据{控件ID:值，明细表ID:{明细表ID.控件ID1:[值1，值2],明细表ID.控件ID2:[值1，值2]}}多个用‘,’隔开,该方法返回OA单号和主键ID,attachmentForms 文件内容 [{'fdAttachment': '文件内容base64字符串','fdKey': '控件ID','fdFileName': '文件名'}] ")]
    public void addReviewFdnumberFile(string docSubject, string fdTemplateId, string docStatus, string PersonNo, string formValues, string attachmentForms="")
    {
        string strResult = "";
        //操作数据库
        autoLinkDataBase.Database d = new autoLinkDataBase.Database();
        d.Type = "87";
        try
        {
            com.alrivio.oa.IKmReviewWebserviceServiceService service = new com.alrivio.oa.IKmReviewWebserviceServiceService();
            com.alrivio.oa.kmReviewParamterForm model = new com.alrivio.oa.kmReviewParamterForm();
            model.fdTemplateId = fdTemplateId;
            model.docSubject = docSubject;
            model.docCreator = "{\"PersonNo\":\"" + PersonNo + "\"}";
            model.docStatus = docStatus;
            model.formValues = formValues;
            //attachmentForms
            if (!string.IsNullOrEmpty(attachmentForms))
            {
                // attachmentForms must be a JSON array; anything else fails the cast and produces
                // a 400 response before the review is created.
                Newtonsoft.Json.Linq.JArray strArray = (Newtonsoft.Json.Linq.JArray)Newtonsoft.Json.JsonConvert.DeserializeObject(attachmentForms);
                com.alrivio.oa.attachmentForm[] fileItems = new com.alrivio.oa.attachmentForm[strArray.Count];
                int i = 0;
                // Each element must be an object with fdKey, fdFileName and fdAttachment. A
                // missing key makes the indexer return null and ToString throw, and content that
                // is not Base64 throws in FromBase64String; both lead to a 400 response with
                // nothing created. The array length sizes fileItems, and i fills it in order.
                foreach (Newtonsoft.Json.Linq.JObject jo in strArray)
                {
                    com.alrivio.oa.attachmentForm fileItem = new com.alrivio.oa.attachmentForm();
                    fileItem.fdKey = jo["fdKey"].ToString();
                    fileItem.fdFileName= jo["fdFileName"].ToString();
                    fileItem.fdAttachment = Convert.FromBase64String(jo["fdAttachment"].ToString());
                    fileItems[i] = fileItem;
                    i++;
                }
                model.attachmentForms= fileItems;
            }
            // Any attachments are sent in the same call that creates the review.
            string fdId = service.addReview(model);

            DataTable dt = new DataTable();
            string sql = string.Format("SELECT fd_number FROM [dbo].[km_review_main] WHERE [fd_id] = @fd_id ");
            SqlParameter[] param ={
                                  d.MakeInParam("@fd_id",SqlDbType.VarChar,50,fdId)
                                  };
            dt = d.RunSql(sql, param);

            Dictionary<string, string> result = new Dictionary<string, string>();
            result.Add("Fd_number", dt.Rows[0]["fd_number"].ToString());
            result.Add("fd_id", fdId);
            result<object> pushresult = new result<object>()
            {
                msg = "创建OA成功",
                data = result,
                code = 200,
            };
            strResult = Newtonsoft.Json.JsonConvert.SerializeObject(pushresult);
        }
        catch (Exception ex)
        {
            result<object> pushresult = new result<object>()
            {
                code = 400,
                msg = ex.Message.ToString() + ",请检查输入内容或通知相关人员"
            };
            strResult = Newtonsoft.Json.JsonConvert.SerializeObject(pushresult);
        }
        Context.Response.ContentEncoding = Encoding.GetEncoding("UTF-8");
        Context.Response.ContentType = "application/json; charset=utf-8";
        Context.Response.Write(strResult);

    }
}
