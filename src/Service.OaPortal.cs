/*
 * Web-service methods that read page configuration, lookup tables, the organisation tree,
 * knowledge templates, to-do items and HR data from several databases, each chosen by setting
 * db.Type on a new autoLinkDataBase.Database before running parameterised SQL. Methods that return
 * a string build a Dictionary and serialise it to JSON. The void methods call checkAuthorization
 * inside their try, fill a result<object> envelope with code 200 or 400, write it straight to
 * Context.Response and then end the response. approveProcess checks the to-do tables before it
 * forwards an approval over HTTP. getNotifyList pages its rows through GetPagedTable.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Web;
using System.Web.Services;
using System.Data;
using System.Data.SqlClient;
using System.Text;
using System.Net.Security;
using System.Xml.Serialization;
using System.Xml.Schema;
using System.Security;
using System.Web.Services.Protocols;
using System.Security.Cryptography;
using Newtonsoft.Json;

public partial class Service : System.Web.Services.WebService
{
    [WebMethod(Description = "PageId 页面ID")]
    public string PageID(string PageId)
    {
        // The three tables start out empty and are only replaced when a query returns rows, so a
        // found menu always serialises with all three keys.
        DataSet dsMenu = new DataSet();
        DataSet dsControl = new DataSet();
        DataSet dsFlowControl = new DataSet();
        DataTable dtMenu = new DataTable();
        DataTable dtControl = new DataTable();
        DataTable dtFlowControl = new DataTable();

        string strMenu = "SELECT MenuCode,FlowCode,MenuName,FlowName FROM SysMenu(nolock) where MenuCode = @PageId";
        // Controls are matched through the menu's own FlowCode, so a control appears only when
        // FlowControl has a row for both that control and the menu's flow.
        string strControl = @"select a.ControlCode,a.ControlName,a.ControlType,FlowControlCode,a.isShow
                                from SysControl(nolock) a
                                inner join SysMenu(nolock)  c on a.MenuCode = c.MenuCode 
                                inner join FlowControl(nolock)  b on b.ControlCode = a.ControlCode and c.FlowCode = b.FlowCode
                                where  a.MenuCode = @PageId order by a.orderId";
        string strFlowControl = "SELECT FlowCode,FlowControlCode,FlowControlName,ControlCode,FlowControlType FROM FlowControl WHERE FlowCode = @FlowCode";
        try
        {

            // Each query gets a fresh Database object with the same Type, rather than reusing the
            // first one.
            autoLinkDataBase.Database db = new autoLinkDataBase.Database();
            db.Type = "19";
            SqlParameter[] sqlparams = new SqlParameter[]
                    {
                        db.MakeInParam("@PageId",SqlDbType.VarChar,50,PageId)
                    };
            db.RunSql(strMenu, sqlparams, ref dsMenu, false);

            // The first menu row is the one used. Its FlowCode drives the third query.
            if (dsMenu.Tables.Count > 0 && dsMenu.Tables[0].Rows.Count > 0)
            {
                dtMenu = dsMenu.Tables[0];

                string FlowID = dtMenu.Rows[0]["FlowCode"].ToString();
                db = new autoLinkDataBase.Database();
                db.Type = "19";
                SqlParameter[] sqlparamsControl = new SqlParameter[]
                    {
                        db.MakeInParam("@PageId",SqlDbType.VarChar,50,PageId)
                    };
                db.RunSql(strControl, sqlparamsControl, ref dsControl, false);

                if (dsControl.Tables.Count > 0 && dsControl.Tables[0].Rows.Count > 0)
                {
                    dtControl = dsControl.Tables[0];
                }

                // An empty FlowCode skips the flow-control query, and FlowTOControl is serialised
                // as an empty table.
                if (!string.IsNullOrEmpty(FlowID))
                {

                    db = new autoLinkDataBase.Database();
                    db.Type = "19";
                    SqlParameter[] sqlparamsFlowControl = new SqlParameter[]
                    {
                        db.MakeInParam("@FlowCode",SqlDbType.VarChar,50,FlowID)
                    };
                    db.RunSql(strFlowControl, sqlparamsFlowControl, ref dsFlowControl, false);

                    if (dsFlowControl.Tables.Count > 0 && dsFlowControl.Tables[0].Rows.Count > 0)
                    {
                        dtFlowControl = dsFlowControl.Tables[0];
                    }
                }

                Dictionary<string, object> dicResult = new Dictionary<string, object>();
                dicResult.Add("MenuTOFlow", dtMenu);
                dicResult.Add("MenuTOControl", dtControl);
                dicResult.Add("FlowTOControl", dtFlowControl);
                return JsonConvert.SerializeObject(dicResult);
            }
            else
            {
                // This reply and the one in the catch are plain text, not JSON, so callers must
                // tell them apart from the serialised dictionary.
                return "找不到对应菜单ID，请确认是否配置错误";
            }
        }
        catch (Exception ex)
        {
            return ex.Message;
        }

    }


    [WebMethod(Description = "Type 枚举表")]
    public string GetEnumerationType(string Type)
    {

        // The reply always carries IsSuccess as the string "true" or "false". On success the rows
        // are under Type, and on failure the text is under Message.
        Dictionary<string, object> dicResult = new Dictionary<string, object>();

        // A null Type becomes an empty name before SqlName sees it.
        string strSql = "SELECT * FROM " + SqlName(Type ?? "") + " "; // 表名不能作参数，按标识符加 []
        autoLinkDataBase.Database db = new autoLinkDataBase.Database();
        db.Type = "19";
        // The @Type parameter is bound, but strSql never references it. The table is picked only
        // by the name concatenated above.
        SqlParameter[] sqlparams = new SqlParameter[]
                    {
                        db.MakeInParam("@Type",SqlDbType.VarChar,50,Type)
                    };

        DataSet ds = new DataSet();
        DataTable dtResult = new DataTable();
        try
        {
            db.RunSql(strSql, sqlparams, ref ds, false);

            if (ds.Tables.Count > 0 && ds.Tables[0].Rows.Count > 0)
            {
                dtResult = ds.Tables[0];
                dicResult.Add("IsSuccess", "true");
                dicResult.Add("Type", dtResult);
            }
            else
            {
                // An empty table is turned into an exception so that it reaches the same IsSuccess
                // false path as a query failure.
                throw new Exception("没维护类别");
            }
        }
        catch (Exception ex)
        {
            dicResult.Add("IsSuccess", "false");
            dicResult.Add("Message", ex.Message);
        }
        return JsonConvert.SerializeObject(dicResult);
    }

    [WebMethod(Description = "获取OA级联部门,隔开。type填id则返回id 填name则为名称")]
    public void getOADept(string fd_id, string type)
    {
        try
        {
            // Any exception from the authorisation check lands in the catch below and comes back
            // as a 400 envelope.
            checkAuthorization();
            // 定义并连接数据库
            autoLinkDataBase.Database db = new autoLinkDataBase.Database();
            db.Type = "11";
            // The recursive CTE starts at the given element and follows fd_parentid upward, one
            // row per ancestor, until no parent matches. MAXRECURSION caps the walk at 100 levels.
            string sql = @"WITH sys_org_elementChain AS (
                                SELECT 
                                    fd_id, 
                                    fd_name, 
                                    fd_parentid
                                FROM 
                                    sys_org_element
                                WHERE 
                                    fd_id = @fd_id
                                UNION ALL
                                SELECT 
                                    d.fd_id, 
                                    d.fd_name, 
                                    d.fd_parentid
                                FROM 
                                    sys_org_element d
                                INNER JOIN 
                                    sys_org_elementChain dc ON d.fd_id = dc.fd_parentid
                            )
                            SELECT * FROM sys_org_elementChain 
                            OPTION (MAXRECURSION 100);";
            SqlParameter[] sqlparams = new SqlParameter[]
                        {
                            db.MakeInParam("@fd_id",SqlDbType.VarChar,50,fd_id)
                        };
            DataTable data = db.RunSql(sql, sqlparams);
            db.Close();
            string jsQuery = "";
            if (data.Rows.Count > 0)
            {

                System.Text.StringBuilder sbQuery = new System.Text.StringBuilder();

                foreach (DataRow iRow in data.Rows)
                {
                    // type is compared case-sensitively. Any value other than "id" or "name"
                    // appends nothing, so the trimming below throws and the caller gets the 400
                    // envelope.
                    if (type == "id")
                    {
                        sbQuery.Append(iRow["fd_id"].ToString()).Append("','");
                    }
                    if (type == "name")
                    {
                        sbQuery.Append(iRow["fd_name"].ToString()).Append("','");
                    }
                }
                // Each value is followed by "','". Cutting the last three characters and wrapping
                // the result in quotes gives a quoted list. For example, rows A and B build
                // A','B',' and end up as 'A','B'.
                jsQuery = "'" + sbQuery.ToString().Substring(0, sbQuery.Length - 3) + "'";
            }
            else
            {
                throw new Exception("未找到该部门，请检查部在OA中部门的fd_id");
            }


            result<object> re = new result<object>();
            // count is the number of elements in the chain, the start element included.
            re.count = data.Rows.Count;
            re.data = jsQuery;
            re.code = 200;
            re.msg = "成功";
            //将推送消息返回给请求
            string json = JsonConvert.SerializeObject(re);
            Context.Response.ContentEncoding = System.Text.Encoding.GetEncoding("UTF-8");
            Context.Response.ContentType = "application/json; charset=utf-8";
            Context.Response.Write(json);
        }
        catch (Exception ex)
        {
            result<object> erro = new result<object>();
            erro.code = 400;
            erro.data = ex.Message;
            erro.msg = ex.Message;
            //将推送消息返回给请求
            string jsone = JsonConvert.SerializeObject(erro);
            Context.Response.ContentEncoding = System.Text.Encoding.GetEncoding("UTF-8");
            Context.Response.ContentType = "application/json; charset=utf-8";
            Context.Response.Write(jsone);
        }
        // Response.End sits outside the try/catch, so it runs after either the success body or the
        // error body has been written.
        Context.Response.End();
    }

    [WebMethod(Description = "获取知识中心目录,根据人员，部门，以及岗位筛选目录,其中部门要注意是整个部门链路从当前部门向上都要有对应权限")]
    public void getKnowledgeList()
    {
        try
        {
            checkAuthorization();
            // Parameters come from the raw request (query string, form, cookies or server
            // variables) rather than from method arguments.
            string istop = HttpContext.Current.Request.Params["istop"];//是否获取顶级目录
            string fd_parent_id = HttpContext.Current.Request.Params["fd_parent_id"];//是否目录父id
            string dept = HttpContext.Current.Request.Params["dept"];//部门，传部门id，站内信筛选可用，多个部门逗号隔开
            string person = HttpContext.Current.Request.Params["person"];//个人id
            string postion = HttpContext.Current.Request.Params["postion"];//岗位目前没有，岗位id
            string isekp = HttpContext.Current.Request.Params["isekp"];//是否ekp
            List<SqlParameter> sqlparams = new List<SqlParameter>();
            string where = "";
            // Any non-empty istop selects top-level templates, whose parent is null or blank.
            // Otherwise children of fd_parent_id are selected, and a missing id is bound as an
            // empty string.
            if (istop != null && istop != "")
            {
                where += "(fd_parent_id is null OR  fd_parent_id = '')  AND ";
            }
            else
            {
                where += "fd_parent_id = @fd_parent_id AND ";
                sqlparams.Add(new SqlParameter("@fd_parent_id", fd_parent_id ?? ""));
            }

            // Templates with no reader row come out of the left join with a null org.fd_id. This
            // term keeps them visible to every caller, and the terms added below are OR-ed onto
            // it.
            string WhereString = " org.fd_id IS NULL ";//分发空部门，任何人都可以查看
            if (dept != null && dept != "")
            {
                // Quotes are stripped and each department id gets its own parameter. For example,
                // dept "a,b" yields "@dept0,@dept1" and, after the trailing comma is cut, "in
                // (@dept0,@dept1)".
                string[] depts = dept.Replace("'", "").Split(',');
                string deptWhere = "";
                for (int iDept = 0; iDept < depts.Length; iDept++)
                {
                    deptWhere += "@dept" + iDept + ",";
                    sqlparams.Add(new SqlParameter("@dept" + iDept, depts[iDept]));
                }
                WhereString += "OR org.fd_id in (" + deptWhere.Substring(0, deptWhere.Length - 1) + ") ";//部门查询
            }
            if (person != null && person != "")
            {
                // A person matches readers set to the person directly, and readers set to any post
                // that sys_org_post_person links to that person.
                WhereString += "OR org.fd_id = @person ";//个人查询
                WhereString += "OR org.fd_id in (SELECT  fd_postid FROM sys_org_post_person WHERE fd_personid = @person ) ";//人所在岗位查询
                sqlparams.Add(new SqlParameter("@person", person));
            }
            if (postion != null && postion != "")
            {
                WhereString += "OR org.fd_id = @postion ";//岗位查询
                sqlparams.Add(new SqlParameter("@postion", postion));
            }
            autoLinkDataBase.Database db = new autoLinkDataBase.Database();

            // Only the exact value "ekptest" picks the other database. An empty value or any other
            // value uses the same Type as the default.
            if (string.IsNullOrEmpty(isekp))
            {
                db.Type = "11";
            }
            else if (isekp.Equals("ekptest"))
            {
                db.Type = "86";//ekp测试地址
            }
            else
            {
                db.Type = "11";
            }
            // `where` always ends in "AND ", so it joins straight onto the bracketed OR group of
            // reader conditions. Because readers are left-joined, a template can appear once for
            // each reader row that matches.
            string sql = @$"select 
		                                    doc.fd_id,
		                                    doc.fd_name,
		                                    temread.fd_template_id,
		                                    org.fd_id as org_id,
		                                    org.fd_name org_name
	                                    from (select row_number() over(order by fd_id desc) as rn,* from km_doc_template where 1=1 ) as doc 
	                                        left join  km_doc_tmp_main_reader temread on temread.fd_template_id = doc.fd_id  
	                                        left join  sys_org_element org  on org.fd_id = temread.auth_reader_id
	                                        where {where} ( {WhereString} )";
            DataTable dtCont = db.RunSql(sql, sqlparams.ToArray());
            db.Close();
            result<object> re = new result<object>();
            re.count = dtCont.Rows.Count;
            // The DataTable is placed in the envelope as it is and is serialised together with it.
            re.data = (dtCont);
            re.code = 200;
            re.msg = "成功";
            //将推送消息返回给请求
            string json = JsonConvert.SerializeObject(re);
            Context.Response.ContentEncoding = System.Text.Encoding.GetEncoding("UTF-8");
            Context.Response.ContentType = "application/json; charset=utf-8";
            Context.Response.Write(json);
        }
        catch (Exception ex)
        {
            result<object> rei = new result<object>();
            rei.code = 400;
            rei.data = ex.Message;
            rei.msg = ex.Message;
            //将推送消息返回给请求
            string jsoni = JsonConvert.SerializeObject(rei);
            Context.Response.ContentEncoding = System.Text.Encoding.GetEncoding("UTF-8");
            Context.Response.ContentType = "application/json; charset=utf-8";
            Context.Response.Write(jsoni);
        }
        Context.Response.End();
    }

    [WebMethod(Description = "获取人员待办事项")]
    public void getNotifyList(string fd_no, int page, int limit, string isekp)
    {
        // The headers are set before the try so that both the success reply and the error reply go
        // out as UTF-8 JSON.
        Context.Response.ContentEncoding = System.Text.Encoding.GetEncoding("UTF-8");
        Context.Response.ContentType = "application/json; charset=utf-8";
        try
        {
            checkAuthorization();
            //fd_no拆分为参数 例如 @fd_no0,@fd_no1
            string[] fdNo = fd_no.Split(',');
            List<SqlParameter> sqlparams = new List<SqlParameter>();
            string where = "";
            for (int iFd = 0; iFd < fdNo.Length; iFd++)
            {
                where += "@fd_no" + iFd + ",";
                sqlparams.Add(new SqlParameter("@fd_no" + iFd, fdNo[iFd]));
            }
            where = where.Substring(0, where.Length - 1);
            // 定义并连接数据库
            autoLinkDataBase.Database db = new autoLinkDataBase.Database();

            if (string.IsNullOrEmpty(isekp))
            {
                db.Type = "11";
            }
            else if (isekp.Equals("ekptest"))
            {
                db.Type = "86";//ekp测试地址
            }
            else
            {
                db.Type = "11";
            }
            // Every to-do is joined to its targets, review document, template, creator and the
            // creator's parent element. Only targets whose fd_no is in the list and to-dos with
            // fd_type 1 are kept, newest first.
            string sql = @$"SELECT
	                                        element.fd_name	,
                                            orgelement.fd_no,
	                                        parent.fd_name AS fd_parent_name,
	                                        main.fd_number,
	                                        main.fd_template_id,
	                                        temp.fd_name AS fd_template_name,
	                                        main.doc_subject,
	                                        main.doc_create_time ,
                                            todo.fd_create_time,
	                                        todo.fd_key fd_id,
	                                        todo.fd_subject,
	                                        todo.fd_link 
                                        FROM
	                                        sys_notify_todo todo
	                                        LEFT JOIN km_review_main main ON main.fd_id = todo.fd_key
	                                        LEFT JOIN sys_notify_todotarget target ON target.fd_todoid = todo.fd_id
	                                        LEFT JOIN km_review_template temp ON temp.fd_id = main.fd_template_id
	                                        LEFT JOIN sys_org_element orgelement ON orgelement.fd_id = target.fd_orgid
	                                        LEFT JOIN sys_org_element element ON element.fd_id = main.doc_creator_id
	                                        LEFT JOIN sys_org_element parent ON element.fd_parentid = parent.fd_id 
                                        WHERE
	                                        orgelement.fd_no in ({where} )
	                                        AND todo.fd_type = 1
                                        order by todo.fd_create_time desc";
            DataTable dtCont = db.RunSql(sql, sqlparams.ToArray());
            db.Close();

            result<object> re = new result<object>();
            // count is the total before paging, while data holds only the requested page. A caller
            // can therefore work out the number of pages from count and limit.
            re.count = dtCont.Rows.Count;
            re.data = Serialize(GetPagedTable(dtCont, page, limit));
            re.code = 200;
            re.msg = "成功";
            //将推送消息返回给请求
            string json = JsonConvert.SerializeObject(re);
            Context.Response.Write(json);
        }
        catch (Exception ex)
        {
            result<object> erro = new result<object>();
            erro.code = 400;
            erro.data = ex.Message;
            erro.msg = ex.Message;
            //将推送消息返回给请求
            string jsone = JsonConvert.SerializeObject(erro);
            Context.Response.Write(jsone);
        }
        Context.Response.End();
    }

    [WebMethod(Description = "OA审批/驳回流程")]
    public void approveProcess(string docCreator, string fdId, string flowParam)
    {
        Context.Response.ContentEncoding = System.Text.Encoding.GetEncoding("UTF-8");
        Context.Response.ContentType = "application/json; charset=utf-8";
        try
        {
            // The to-do check below must pass before anything is sent to the approval endpoint.
            checkAuthorization();



            // 定义并连接数据库
            autoLinkDataBase.Database db = new autoLinkDataBase.Database();
            db.Type = "11";//正式
            // This confirms that the given person still holds an open to-do of fd_type 1 whose
            // fd_key is the document id. This query always uses the Type 11 database, whatever the
            // caller passes elsewhere.
            string sql = @"SELECT
	                                        todo.fd_key 
                                        FROM
	                                        sys_notify_todo todo
	                                        LEFT JOIN sys_notify_todotarget target ON target.fd_todoid = todo.fd_id
	                                        LEFT JOIN sys_org_element orgelement ON orgelement.fd_id = target.fd_orgid 
                                        WHERE
	                                        orgelement.fd_no = @docCreator 
	                                        AND todo.fd_type = 1 
	                                        AND fd_key = @fdId";
            SqlParameter[] sqlparams = new SqlParameter[]
                    {
                        new SqlParameter("@docCreator", docCreator ?? ""),
                        new SqlParameter("@fdId", fdId ?? "")
                    };
            DataTable dt = db.RunSql(sql, sqlparams);
            db.Close();
            // No row means the to-do has already been handled or never belonged to this person,
            // and the request is refused before any outward call.
            if (dt.Rows.Count == 0)
            {
                throw new Exception("此流程没有该用户的待办信息,可能已被处理,请检查OA待办或刷新待办列表重试");
            }


            Dictionary<string, string> parameters = new Dictionary<string, string>();
            // docCreator is sent as a small JSON object keyed PersonNo, built by string
            // concatenation. fdId and flowParam are sent unchanged.
            string doc = "{\"PersonNo\":\"" + docCreator + "\"}";
            parameters.Add("docCreator", doc);
            parameters.Add("fdId", fdId);
            parameters.Add("flowParam", flowParam);
            // The endpoint comes from the OAApproveProcessUrl app setting, and the built-in
            // address is used only when that key is absent.
            string url = System.Configuration.ConfigurationManager.AppSettings["OAApproveProcessUrl"] ?? "https://oa.alrivio.com/api/km-review/kmReviewRestService/approveProcess";

            // The endpoint receives these credentials as cookies together with the form fields.
            Dictionary<string, string> cookies = new Dictionary<string, string>();
            cookies.Add("user", "OA1");
            cookies.Add("password", "<password>");
            string responeS = webhttprespone.PostFormdata(url, parameters, cookies, null, 0);
            // A reply that starts with "{" is treated as an error. It is thrown so that the whole
            // reply text becomes the 400 message. Any other reply is passed back as data with code
            // 200.
            if (responeS.StartsWith("{"))
            {
                throw new Exception(responeS);
            }
            result<object> re = new result<object>();

            re.data = responeS;
            re.code = 200;
            re.msg = "成功";
            //将推送消息返回给请求
            string json = JsonConvert.SerializeObject(re);
            Context.Response.Write(json);
        }
        catch (Exception ex)
        {
            result<object> erro = new result<object>();
            erro.code = 400;
            erro.data = ex.Message;
            erro.msg = ex.Message;
            //将推送消息返回给请求
            string jsone = JsonConvert.SerializeObject(erro);
            Context.Response.Write(jsone);
        }
        Context.Response.End();
    }

    [WebMethod(Description = "fd_no 编号")]
    public string GetFdId(string fd_no)
    {
        // IsSuccess here is the string "true" or "false", as in GetEnumerationType, whereas
        // GetOAFieldInfo uses booleans.
        Dictionary<string, object> dicResult = new Dictionary<string, object>();

        string strSql = "SELECT fd_id,fd_name,fd_no FROM sys_org_element WHERE fd_no = @fd_no ";
        autoLinkDataBase.Database db = new autoLinkDataBase.Database();
        // An fd_no can match several elements, and every matching row is returned.
        db.Type = "10";
        SqlParameter[] sqlparams = new SqlParameter[]
                    {
                        db.MakeInParam("@fd_no",SqlDbType.NVarChar,100,fd_no)
                    };

        DataSet ds = new DataSet();
        try
        {
            db.RunSql(strSql, sqlparams, ref ds, false);

            DataTable dtResult = new DataTable();

            // No match is turned into an exception so that it reports IsSuccess false with a
            // message.
            if (ds.Tables.Count > 0 && ds.Tables[0].Rows.Count > 0)
            {
                dtResult = ds.Tables[0];
            }
            else
            {
                throw new Exception("未找到相应数据");
            }
            dicResult.Add("IsSuccess", "true");
            dicResult.Add("sys_org_element", dtResult);
        }
        catch (Exception ex)
        {
            dicResult.Add("IsSuccess", "false");
            dicResult.Add("Message", ex.Message);
        }
        return JsonConvert.SerializeObject(dicResult);
    }


    [WebMethod(Description = "FormID 配置ID")]
    public string GetOAFieldInfo(int FormID)
    {
        DataSet ds = new DataSet();

        Dictionary<string, object> dicResult = new Dictionary<string, object>();

        try
        {
            // One batch returns three result sets in order: the form's address row, the Type 1
            // field mappings and the Type 2 field mappings, each ordered by parent field, field
            // and OA sort.
            string strSql = @$"select * from FormAddress where FormID = @FormID;
                            select * from OutFieldToOaField where FormID = @FormID and Type = 1 ORDER BY OutFieldPid,OutFieldId,OaFieldSort;
                            select * from OutFieldToOaField where FormID = @FormID and Type = 2 ORDER BY OutFieldPid,OutFieldId,OaFieldSort";
            autoLinkDataBase.Database db = new autoLinkDataBase.Database();
            db.Type = "87";
            SqlParameter[] sqlparams = new SqlParameter[]
                    {
                        db.MakeInParam("@FormID",SqlDbType.Int,4,FormID)
                    };
            db.RunSql(strSql, sqlparams, ref ds, false);

            // Only the first result set decides success. Empty mapping tables are still returned
            // as InField and OutField.
            if (ds != null && ds.Tables.Count > 0 && ds.Tables[0].Rows.Count > 0)
            {
                // The loop maps result sets by position, so changing the order of the SELECTs
                // above changes which key each table is stored under.
                for (int i = 0; i < ds.Tables.Count; i++)
                {
                    if (i == 0)
                    {
                        if (ds.Tables[i].Rows.Count > 0)
                        {
                            // Only the first FormAddress row is read, even if the form has
                            // several.
                            dicResult.Add("Address", ds.Tables[i].Rows[0]["ApiAddress"].ToString());
                            dicResult.Add("TestNode", ds.Tables[i].Rows[0]["TestNode"].ToString());
                        }

                    }
                    else if (i == 1)
                    {
                        dicResult.Add("InField", ds.Tables[i]);
                    }
                    else if (i == 2)
                    {
                        dicResult.Add("OutField", ds.Tables[i]);
                    }
                }
            }
            else
            {
                throw new Exception("参数有误，请先配置");
            }

            // IsSuccess and Message are added after the keys from the loop, and on failure only
            // these two keys are present.
            dicResult.Add("IsSuccess", true);
            dicResult.Add("Message", "成功");
        }
        catch (Exception ex)
        {
            dicResult.Add("IsSuccess", false);
            dicResult.Add("Message", ex.Message);
        }
        return JsonConvert.SerializeObject(dicResult);
    }



    [WebMethod(Description = "增量获取异动人员")]
    public void getHrPersonDiff(string fd_create_time)
    {
        try
        {
            checkAuthorization();
            // 定义并连接数据库
            autoLinkDataBase.Database db = new autoLinkDataBase.Database();
            db.Type = "0";//人事数据库
            // Returns people created after the given time. fd_create_time is bound as a varchar
            // and compared with that column. emp_id gets an "xny" prefix with "XNY" removed when
            // the cost-centre level has the 0169 prefix or the number starts with XNY, so "XNY123"
            // becomes "xny123". The HR master is joined on the number with "XNY" replaced by "NY",
            // so it is found as "NY123". cc_code drops the first character of the parent code, so
            // "D1001" becomes "1001".
            string sql = @$"SELECT
	                        a.fd_id ,
	                        a.fd_create_time ,
	                        case when c.cc_level like '0169%' or a.fd_no LIKE 'XNY%' then 'xny' + REPLACE(  a.fd_no, 'XNY', '' ) else replace(a.fd_no,' ','') end AS emp_id,
                            b.emp_email AS emp_email,
	                        replace(b.emp_cost,' ','') emp_cost,
	                        replace(b.Emp_name,' ','') emp_name,
	                        b.emp_state emp_state,--  3离职
	                        b.emp_lea_date emp_lea_date,
	                        case when c.cc_level like '0169%' or a.fd_parent_code LIKE 'XNY%' then  SUBSTRING(REPLACE(a.fd_parent_code , 'XNY', '' ) , 2, len(REPLACE(a.fd_parent_code , 'XNY', '' ))-1) else SUBSTRING(	a.fd_parent_code  , 2, len(	a.fd_parent_code)-1)end  cc_code,
	                        replace(c.cc_desc,' ','') cc_desc ,
	                        replace(fd_duty_desc,' ','') fd_duty_desc
                        FROM
	                        YW_HR_TEMP_SYS_PERSON AS a
	                        inner JOIN h_emp_mstr AS b ON b.emp_id =  REPLACE(  a.fd_no, 'XNY', 'NY' ) 
	                        inner JOIN cc_mstr AS c ON c.cc_code = b.cc_code 
	                        left join h_duty d on d.duty_id = b.duty_id
                        WHERE
	                        a.fd_create_time > @fd_create_time
	                        and  b.cc_code <> 0 
	                        and  c.cc_desc not like '%离职挂OA审核系统%'
	                        and  c.cc_desc not like '%柔性电子研究院%'
	                        and d.duty_desc not like '作业员%'
	                        and d.duty_desc  <> '手工外包服务人员'
	                        and d.duty_desc  <> '临时工'
                        ORDER BY a.fd_id ";
            SqlParameter[] sqlparams = new SqlParameter[]
                    {
                        db.MakeInParam("@fd_create_time",SqlDbType.VarChar,50,fd_create_time)
                    };
            DataTable dtCont = db.RunSql(sql, sqlparams);
            db.Close();

            result<object> re = new result<object>();
            re.count = dtCont.Rows.Count;
            // Unlike getKnowledgeList, the table goes through Serialize before it is put into the
            // envelope.
            re.data = Serialize(dtCont);
            re.code = 200;
            re.msg = "成功";
            //将推送消息返回给请求
            string json = JsonConvert.SerializeObject(re);
            Context.Response.ContentEncoding = System.Text.Encoding.GetEncoding("UTF-8");
            Context.Response.ContentType = "application/json; charset=utf-8";
            Context.Response.Write(json);
        }
        catch (Exception ex)
        {
            result<object> erro = new result<object>();
            erro.code = 400;
            erro.data = ex.Message;
            erro.msg = ex.Message;
            //将推送消息返回给请求
            string jsone = JsonConvert.SerializeObject(erro);
            Context.Response.ContentEncoding = System.Text.Encoding.GetEncoding("UTF-8");
            Context.Response.ContentType = "application/json; charset=utf-8";
            Context.Response.Write(jsone);
        }
        Context.Response.End();

    }

    [WebMethod(Description = "HR类型，类型(emp_level学历，emp_province省份，emp_nation民族，cc_code部门，duty_id职务，post_id岗位, emp_major专业, All_Code全部部门)")]
    public string GetHRDetail(string theType,string company)
{
        string strSql = "";
        // theType is matched case-sensitively. Only the first branch uses the @theType parameter,
        // while the other queries ignore it. An unrecognised type leaves strSql empty.
        if (theType.Equals("emp_level") || theType.Equals("emp_province") || theType.Equals("emp_nation"))
        {
            strSql = "select code_value,code_desc from code_mstr where code_field=@theType ";
        }
        else if (theType.Equals("cc_code"))
        {
            // parentId is cc_level minus its last two characters, because SQL Server SUBSTRING
            // from position 0 returns one character fewer than the length. For example, "010203"
            // has length 6, SUBSTRING(...,0,5) gives "0102".
            strSql = "select cc_code as code_value,cc_desc as code_desc,cc_level,SUBSTRING(cc_level,0, LEN(cc_level)-1) as parentId from Cc_mstr where cc_enable=0";
        }
        else if (theType.Equals("duty_id"))
        {
            strSql = "select duty_id as code_value,duty_desc as code_desc  from h_duty where  duty_enable=0";
        }
        else if (theType.Equals("post_id"))
        {
            strSql = "select post_id as code_value,post_desc as code_desc  from h_postion where post_enable=0";
        }
        else if (theType.Equals("emp_major"))
        {
            strSql = "select major_id as code_value,major_desc as code_desc  from h_major ";

        }
        else if (theType.Equals("All_Code"))
        {
            strSql = "select *from oa_cc_need_people where fd_is_available=1 ";
        }

        autoLinkDataBase.Database db = new autoLinkDataBase.Database();
        // The default HR database is replaced only when company matches one of the three suffixes
        // exactly.
        db.Type = "0";//人事数据库
        if (company == "_xny")
        {
            db.Type = "88";
        }
        else if (company == "_hhgd")
        {
            db.Type = "2";
        }        
        else if (company == "_jmhy")
        {
            db.Type = "20";
        }
        SqlParameter[] sqlparams = new SqlParameter[]
                {
                    db.MakeInParam("@theType",SqlDbType.NVarChar,50,theType)
                };
        DataSet ds = new DataSet();
        try
        {
            // Any query failure, including running an empty statement for an unknown type, returns
            // an empty string instead of JSON.
            db.RunSql(strSql, sqlparams, ref ds, false);
        }
        catch (Exception)
        {

            return "";
        }
        // Only the first result set is converted.
        return DataTableToJson(ds.Tables[0]);
    }



    /// <summary>
    /// 分页：返回第 page 页（从1开始）的 limit 行
    /// </summary>
    public static DataTable GetPagedTable(DataTable dt, int page, int limit)
    {
        // Clone copies the columns but no rows, so the page keeps the source schema even when it
        // is empty.
        DataTable paged = dt.Clone();
        // page counts from 1 and callers pass 1 or more. For page 2 and limit 10 the loop copies
        // rows 10 to 19. Pages past the end, or a limit of 0, give an empty table.
        for (int i = (page - 1) * limit; i < page * limit && i < dt.Rows.Count; i++)
        {
            paged.ImportRow(dt.Rows[i]);
        }
        return paged;
    }
}
