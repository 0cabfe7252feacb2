/*
 * A web service receives JSON, either as the raw request body or as method arguments, and handles
 * fixed-asset quantity queries, MRO transfer and scrap uploads, SAP material checks, an asset
 * change call and leave applications. Most methods first look up a target URL and credentials in
 * the ekp_API table, through autoLinkDataBase.Database with Type "87". They then forward JSON
 * through webhttprespone.WebServiceAppBasic. Except for AssetsChange, each web method writes its
 * JSON reply straight into the HTTP response as UTF-8 and ends the response. Failures are turned
 * into a reply with an error message instead of being thrown.
 */
using System;
using System.Collections.Generic;

public partial class Service : System.Web.Services.WebService {

    #region honqm15  固定资产明細表
    /// <summary>
    /// Wraps the quantity summed by MesHonqm15_GetData as {"qty":n,"msg":"查询成功","code":200}. Any
    /// exception from parsing, the ekp_API lookup or the remote call gives code 0, qty 0 and the
    /// exception text in msg.
    /// </summary>
    [System.Web.Services.WebMethod(Description = "固资查询")]
    public string Honqm15_GetData() {

        string returnJson = "";
        Dictionary<string, object> lr = new Dictionary<string, object>();
        try {
            System.IO.Stream stream = System.Web.HttpContext.Current.Request.InputStream;
            // The whole body is read into a buffer sized to the stream length, decoded as UTF-8
            // and parsed into a flat dictionary of top-level keys.
            byte[] b = new byte[stream.Length];
            stream.Read(b, 0, (int)stream.Length);
            string body = System.Text.Encoding.UTF8.GetString(b);
            Dictionary<string, object> Json = (Dictionary<string, object>)Newtonsoft.Json.JsonConvert.DeserializeObject(body, typeof(Dictionary<string, object>));


            // MesHonqm15_GetData runs before Add, so if it throws, lr is still empty and the catch
            // block can add the same keys without a duplicate-key error.
            lr.Add("qty", MesHonqm15_GetData(Json));
            lr.Add("msg", "查询成功");
            lr.Add("code", 200);
            returnJson = Newtonsoft.Json.JsonConvert.SerializeObject(lr);
        }
        catch (Exception ex) {
            lr.Add("msg", ex.Message);
            lr.Add("code", 0);
            lr.Add("qty", 0);
            returnJson = Newtonsoft.Json.JsonConvert.SerializeObject(lr);
        }

        Context.Response.ContentEncoding = System.Text.Encoding.GetEncoding("UTF-8");
        Context.Response.ContentType = "application/json; charset=utf-8";
        Context.Response.Write(returnJson);
        Context.Response.End();
        return returnJson;
    }

    #endregion

    #region honqm15  固定资产明細表
    /// <summary>
    /// Finds the endpoint row in ekp_API, requires at least one search key, sends the entire
    /// request JSON to the honqm15 getDataD1 path and returns the sum of mtQty over the reply's
    /// data.rows. It returns 0 when the reply has no data or no rows.
    /// </summary>
    private int MesHonqm15_GetData(Dictionary<string, object> Json) {
        string url = "";
        // Only fixed column names are concatenated into the filter; values go in as parameters.
        // With WERKS and Program given, the SQL becomes "select * from ekp_API where 1 = 1   and
        // WERKS = @WERKS  and Program = @Program ". A key with an empty value is treated as
        // absent.
        string condition = " ";
        string UserName = "";
        string UserPassWord = "";
        string BUKRS = "";
        string WERKS = "";
        string Program = "";
        string IsFormal = "";
        if (Json.ContainsKey("BUKRS") && !string.IsNullOrEmpty(Json["BUKRS"].ToString())) {
            BUKRS = Json["BUKRS"].ToString().Trim();
            condition += " and BUKRS = @BUKRS ";
        }
        if (Json.ContainsKey("WERKS") && !string.IsNullOrEmpty(Json["WERKS"].ToString())) {
            WERKS = Json["WERKS"].ToString().Trim();
            condition += " and WERKS = @WERKS ";
        }
        if (Json.ContainsKey("Program") && !string.IsNullOrEmpty(Json["Program"].ToString())) {
            Program = Json["Program"].ToString().Trim();
            condition += " and Program = @Program ";
        }
        if (Json.ContainsKey("IsFormal") && !string.IsNullOrEmpty(Json["IsFormal"].ToString())) {
            IsFormal = Json["IsFormal"].ToString().Trim();
            condition += " and IsFormal = @IsFormal ";
        }

        autoLinkDataBase.Database Database = new autoLinkDataBase.Database();
        Database.Type = "87";
        // All four parameters are always built, and absent filters carry an empty string, even
        // when the condition does not mention them.
        System.Data.SqlClient.SqlParameter[] Param = new System.Data.SqlClient.SqlParameter[4] { Database.MakeInParam("@BUKRS", System.Data.SqlDbType.NVarChar, 50, BUKRS), Database.MakeInParam("@WERKS", System.Data.SqlDbType.NVarChar, 50, WERKS),Database.MakeInParam("@Program", System.Data.SqlDbType.NVarChar, 50, Program),Database.MakeInParam("@IsFormal", System.Data.SqlDbType.NVarChar, 50, IsFormal) };
        string Sql = string.Format("select * from ekp_API where 1 = 1 {0} ", condition);
        System.Data.DataTable dt = new System.Data.DataTable();
        dt = Database.RunSql(Sql, Param);
        // Zero matching rows is an error; when several rows match, only the first row returned is
        // used.
        if (dt.Rows.Count == 0) {
            throw new Exception("未找到对应API地址");
        }
        else {
            url = dt.Rows[0]["URL"].ToString();
            UserName = dt.Rows[0]["UserName"].ToString();
            UserPassWord = dt.Rows[0]["UserPassWord"].ToString();
        }
        //查询参数检测
        string SearchNo = "";
        // The search key is the first non-empty value among devNo, devFno, devType, ifloNo and
        // mtArea, in that order. For example, devNo "" and devFno "5001" give "5001". It only
        // gates the call, because the whole Json is what gets sent.
        if (string.IsNullOrEmpty(SearchNo) && Json.ContainsKey("devNo")) {
            SearchNo = Json["devNo"].ToString();
        }
        if (string.IsNullOrEmpty(SearchNo) && Json.ContainsKey("devFno")) {
            SearchNo = Json["devFno"].ToString();
        }
        if (string.IsNullOrEmpty(SearchNo) && Json.ContainsKey("devType")) {
            SearchNo = Json["devType"].ToString();
        }
        if (string.IsNullOrEmpty(SearchNo) && Json.ContainsKey("ifloNo")) {
            SearchNo = Json["ifloNo"].ToString();
        }
        if (string.IsNullOrEmpty(SearchNo) && Json.ContainsKey("mtArea")) {
            SearchNo = Json["mtArea"].ToString();
        }
        if (string.IsNullOrEmpty(SearchNo)) {
            throw new Exception("设备管理编号,设备编号/物料号,设备类别,功能位置,库位代号 必须填一项");
        }

        // The request is forwarded unchanged, including the BUKRS, WERKS, Program and IsFormal
        // keys used for the lookup, with the URL and credentials from the ekp_API row.
        string responseJson = webhttprespone.WebServiceAppBasic(url, "landezo/honqm15/getDataD1.ws", Newtonsoft.Json.JsonConvert.SerializeObject(Json), UserName, UserPassWord);

        // The nested data object arrives as a JObject and rows as a JArray. Each mtQty is trimmed
        // and parsed as an int, so rows with "3" and " 4 " give 7. Rows without mtQty are skipped,
        // and text that is not an integer throws, which the caller reports as an error.
        Dictionary<string, object> data = (Dictionary<string, object>)Newtonsoft.Json.JsonConvert.DeserializeObject(responseJson, typeof(Dictionary<string, object>));
        int qty = 0;
        if (data.ContainsKey("data")) {
            Newtonsoft.Json.Linq.JObject Data = (Newtonsoft.Json.Linq.JObject)data["data"];
            if (Data.Property("rows") != null) {
                Newtonsoft.Json.Linq.JArray rows = (Newtonsoft.Json.Linq.JArray)Data["rows"];
                foreach (Newtonsoft.Json.Linq.JObject r in rows) {
                    if (r.Property("mtQty") != null) {
                        qty += Convert.ToInt32(r["mtQty"].ToString().Trim());
                    }
                }
            }
        }
        return qty;

    }

    #endregion

    #region MES开出收回_固定资产明細表,首位为5在查询MES，不为5在SAP查询

    /// <summary>
    /// Chooses the backend by the first character of the search key. A key starting with "5" gets
    /// the MES quantity, wrapped in an ET_DATA.item envelope built here. Any other key has the raw
    /// body forwarded to SAP INVENTORYQUERY, and that reply is returned as-is.
    /// </summary>
    [System.Web.Services.WebMethod(Description = "固资查询,首位为5在MES查询，不为5在SAP查询")]
    public string XYLMESORSAP() {

        string returnJson = "";
        Dictionary<string, object> lr = new Dictionary<string, object>();
        // These containers are declared outside the try block so that the catch block can build
        // the same ET_DATA envelope.
        List<Dictionary<string, object>> item = new List<Dictionary<string, object>>();
        Dictionary<string, object> r1 = new Dictionary<string, object>();
        Dictionary<string, object> r2 = new Dictionary<string, object>();
        try {
            System.IO.Stream stream = System.Web.HttpContext.Current.Request.InputStream;
            byte[] b = new byte[stream.Length];
            stream.Read(b, 0, (int)stream.Length);
            string body = System.Text.Encoding.UTF8.GetString(b);
            Dictionary<string, object> Json = (Dictionary<string, object>)Newtonsoft.Json.JsonConvert.DeserializeObject(body, typeof(Dictionary<string, object>));

            // Uses the same key order as MesHonqm15_GetData. Checking here lets an empty request
            // fail before any database lookup or remote call.
            string SearchNo = "";
            if (string.IsNullOrEmpty(SearchNo) && Json.ContainsKey("devNo")) {
                SearchNo = Json["devNo"].ToString();
            }
            if (string.IsNullOrEmpty(SearchNo) && Json.ContainsKey("devFno")) {
                SearchNo = Json["devFno"].ToString();
            }
            if (string.IsNullOrEmpty(SearchNo) && Json.ContainsKey("devType")) {
                SearchNo = Json["devType"].ToString();
            }
            if (string.IsNullOrEmpty(SearchNo) && Json.ContainsKey("ifloNo")) {
                SearchNo = Json["ifloNo"].ToString();
            }
            if (string.IsNullOrEmpty(SearchNo) && Json.ContainsKey("mtArea")) {
                SearchNo = Json["mtArea"].ToString();
            }
            if (string.IsNullOrEmpty(SearchNo)) {
                throw new Exception("设备管理编号,设备编号/物料号,设备类别,功能位置,库位代号 必须填一项");
            }
            //调用MES固定资产明細表

            if (SearchNo.StartsWith("5")) {
                // For example, devNo "5123" comes here. The MES sum goes into SLABS, and the other
                // fields are fixed blanks and zeros, giving
                // {"ET_DATA":{"item":[{"SLABS":7,"LGORT":"","ZSYLYL":0,"ZSYCGL":0}]}}.
                int qty = MesHonqm15_GetData(Json);
                r1.Add("SLABS", qty);
                r1.Add("LGORT", "");
                r1.Add("ZSYLYL", 0);
                r1.Add("ZSYCGL", 0);
                item.Add(r1);

                r2.Add("item", item);
                lr.Add("ET_DATA", r2);
                returnJson = Newtonsoft.Json.JsonConvert.SerializeObject(lr);
            }
            else {
                if (string.IsNullOrEmpty(SearchNo)) {
                    throw new Exception("为空是不查数据");
                }

                #region  调用SAP库存查询接口SU10
                string url = "";
                string condition = " ";
                string UserName = "";
                string UserPassWord = "";

                // Only the presence of the Program key matters: any value, even an empty one,
                // fixes the filter to the literal 'SAP'. Without the key, no Program filter is
                // applied.
                if (Json.ContainsKey("Program")) {
                    condition += " and Program = 'SAP' ";
                }
                autoLinkDataBase.Database Database = new autoLinkDataBase.Database();
                Database.Type = "87";
                string IsFormal = "";
                if (Json.ContainsKey("IsFormal") && !string.IsNullOrEmpty(Json["IsFormal"].ToString())) {
                    // The suffix maps the caller's flag onto SAP rows, so "Y" becomes "Y-OA", the
                    // same value AssetsChange filters on.
                    IsFormal = Json["IsFormal"].ToString().Trim() + "-OA";
                    condition += " and IsFormal = @IsFormal ";
                }
                string Sql = string.Format("select * from ekp_API where 1 = 1 {0} ", condition);
                // The single @IsFormal parameter is always supplied, holding an empty string when
                // IsFormal was not given.
                System.Data.SqlClient.SqlParameter[] Param = new System.Data.SqlClient.SqlParameter[1] { Database.MakeInParam("@IsFormal", System.Data.SqlDbType.NVarChar, 50, IsFormal) };
                System.Data.DataTable dt = new System.Data.DataTable();
                dt = Database.RunSql(Sql, Param);
                if (dt.Rows.Count == 0) {
                    throw new Exception("未找到对应API地址");
                }
                else {
                    url = dt.Rows[0]["URL"].ToString();
                    UserName = dt.Rows[0]["UserName"].ToString();
                    UserPassWord = dt.Rows[0]["UserPassWord"].ToString();
                }

                // The original body text is sent, not a re-serialized Json. The SAP reply becomes
                // the response unchanged, so no ES_RET is added by this code on success.
                returnJson = webhttprespone.WebServiceAppBasic(url, "INVENTORYQUERY", body, UserName, UserPassWord);
                #endregion
            }
        }
        catch (Exception ex) {
            // Every failure, including a missing search key, gives one zero-quantity item plus
            // ES_RET {"CODE":"E","MSG":message}.
            r1.Add("SLABS", 0);
            r1.Add("LGORT", "");
            r1.Add("ZSYLYL", 0);
            r1.Add("ZSYCGL", 0);
            item.Add(r1);

            r2.Add("item", item);
            lr.Add("ET_DATA", r2);
            lr.Add("ES_RET", new Dictionary<string, object> { { "CODE", "E" }, { "MSG", ex.Message } });
            returnJson = Newtonsoft.Json.JsonConvert.SerializeObject(lr);

        }
        Context.Response.ContentEncoding = System.Text.Encoding.GetEncoding("UTF-8");
        Context.Response.ContentType = "application/json; charset=utf-8";
        Context.Response.Write(returnJson);
        Context.Response.End();
        return returnJson;
    }

    #endregion

    #region Honqm13 MRO物品转移报废

    /// <summary>
    /// Uses the same ekp_API lookup as the honqm15 query. It then defaults missing statuses in each
    /// data row to 0, posts the request to the honqm13 saveQm13 path and returns the remote reply
    /// with the JSON actually sent added under "Parms".
    /// </summary>
    [System.Web.Services.WebMethod(Description = "MRO物品转移报废上传MES")]
    public string Honqm13_SaveData() {
        string Ret = "";
        // Declared outside the try block so that the catch block can echo the raw request text
        // back as Parms.
        string body = "";
        try {
            System.IO.Stream stream = System.Web.HttpContext.Current.Request.InputStream;
            byte[] b = new byte[stream.Length];
            stream.Read(b, 0, (int)stream.Length);
            body = System.Text.Encoding.UTF8.GetString(b);
            Dictionary<string, object> Parms = (Dictionary<string, object>)Newtonsoft.Json.JsonConvert.DeserializeObject(body, typeof(Dictionary<string, object>));
            string url = "";
            string condition = " ";
            string UserName = "";
            string UserPassWord = "";
            string BUKRS = "";
            string WERKS = "";
            string Program = "";
            string IsFormal = "";
            if (Parms.ContainsKey("BUKRS") && !string.IsNullOrEmpty(Parms["BUKRS"].ToString())) {
                BUKRS = Parms["BUKRS"].ToString().Trim();
                condition += " and BUKRS = @BUKRS ";
            }
            if (Parms.ContainsKey("WERKS") && !string.IsNullOrEmpty(Parms["WERKS"].ToString())) {
                WERKS = Parms["WERKS"].ToString().Trim();
                condition += " and WERKS = @WERKS ";
            }
            if (Parms.ContainsKey("Program") && !string.IsNullOrEmpty(Parms["Program"].ToString())) {
                Program = Parms["Program"].ToString().Trim();
                condition += " and Program = @Program ";
            }
            if (Parms.ContainsKey("IsFormal") && !string.IsNullOrEmpty(Parms["IsFormal"].ToString())) {
                IsFormal = Parms["IsFormal"].ToString().Trim();
                condition += " and IsFormal = @IsFormal ";
            }

            autoLinkDataBase.Database autoLinkDatabase = new autoLinkDataBase.Database();
            autoLinkDatabase.Type = "87";
            System.Data.SqlClient.SqlParameter[] Param = new System.Data.SqlClient.SqlParameter[4] { autoLinkDatabase.MakeInParam("@BUKRS", System.Data.SqlDbType.NVarChar, 50, BUKRS), autoLinkDatabase.MakeInParam("@WERKS", System.Data.SqlDbType.NVarChar, 50, WERKS), autoLinkDatabase.MakeInParam("@Program", System.Data.SqlDbType.NVarChar, 50, Program), autoLinkDatabase.MakeInParam("@IsFormal", System.Data.SqlDbType.NVarChar, 50, IsFormal) };
            string Sql = string.Format("select * from ekp_API where 1 = 1 {0} ", condition);
            System.Data.DataTable dt = new System.Data.DataTable();
            dt = autoLinkDatabase.RunSql(Sql, Param);
            if (dt.Rows.Count == 0) {
                throw new Exception("未找到对应API地址");
            }
            else {
                url = dt.Rows[0]["URL"].ToString();
                UserName = dt.Rows[0]["UserName"].ToString();
                UserPassWord = dt.Rows[0]["UserPassWord"].ToString();
            }

            //0通过,1不通过
            Newtonsoft.Json.Linq.JArray Data = new Newtonsoft.Json.Linq.JArray();
            // data must be a JSON array of objects. Without it, the empty array makes the loop do
            // nothing. The rows are the same JObjects held inside Parms, so editing them changes
            // what is serialized below.
            if (Parms.ContainsKey("data")) {
                Data = (Newtonsoft.Json.Linq.JArray)Parms["data"];
            }

            foreach (Newtonsoft.Json.Linq.JObject r in Data) {
                // A missing property or an empty value becomes the number 0, so {"qmStatus":""} is
                // sent as {"qmStatus":0}, while an existing "1" is kept.
                if (string.IsNullOrEmpty(r["qmStatus"]?.ToString())) {
                    r["qmStatus"] = 0;
                }
                if (string.IsNullOrEmpty(r["qmTstatus"]?.ToString())) {
                    r["qmTstatus"] = 0;
                }
            }
            string Json = Newtonsoft.Json.JsonConvert.SerializeObject(Parms);
            Ret = webhttprespone.WebServiceAppBasic(url, "landezo/honqm13/saveQm13.ws", Json, UserName, UserPassWord);

            // The remote reply must be a JSON object. Parms is added as a string, so it appears in
            // the output as escaped JSON text of the request after the defaults were filled in.
            Dictionary<string, object> lr = (Dictionary<string, object>)Newtonsoft.Json.JsonConvert.DeserializeObject(Ret, typeof(Dictionary<string, object>));
            lr.Add("Parms", Json);
            Ret = Newtonsoft.Json.JsonConvert.SerializeObject(lr);
        }
        catch (Exception ex) {
            // On failure the reply is {"msg":message,"code":0,"Parms":raw body}. Parms may be
            // empty if reading the stream itself failed.
            Dictionary<string, object> lr = new Dictionary<string, object>();
            lr.Add("msg", ex.Message);
            lr.Add("code", 0);
            lr.Add("Parms", body);
            Ret = Newtonsoft.Json.JsonConvert.SerializeObject(lr);
        }

        Context.Response.ContentEncoding = System.Text.Encoding.GetEncoding("UTF-8");
        Context.Response.ContentType = "application/json; charset=utf-8";
        Context.Response.Write(Ret);
        Context.Response.End();
        return Ret;
    }
    #endregion

    #region PR1 判断物料是否单品管理
    /// <summary>
    /// Rejects a batch of materials if any of them is flagged ZDPGL = "Y". The reply is {"msg":""}
    /// when the batch passes; otherwise msg holds the reason or the error text.
    /// </summary>
    [System.Web.Services.WebMethod(Description = "MRO物品转移报废上传MES")]
    public string GetZDPGL(string MATNR) {
        string Ret = "";
        Dictionary<string, object> lr = new Dictionary<string, object>();
        try {
            System.IO.Stream stream = System.Web.HttpContext.Current.Request.InputStream;
            byte[] b = new byte[stream.Length];
            stream.Read(b, 0, (int)stream.Length);
            string Json = System.Text.Encoding.UTF8.GetString(b);

            // json转list Parms
            Newtonsoft.Json.Linq.JArray jsonObject = (Newtonsoft.Json.Linq.JArray)Newtonsoft.Json.JsonConvert.DeserializeObject(MATNR, typeof(Newtonsoft.Json.Linq.JArray));
            // Each array element gets its own numbered parameter, so ["A","B"] gives the IN list
            // "@MATNR0,@MATNR1". An empty array gives "in ()", which the database rejects, and
            // that error ends up in msg.
            string strMATNR = "";
            List<System.Data.SqlClient.SqlParameter> Param = new List<System.Data.SqlClient.SqlParameter>();
            for (int i = 0; i < jsonObject.Count; i++) {
                if (!string.IsNullOrEmpty(strMATNR)) {
                    strMATNR += ",";
                }
                strMATNR += "@MATNR" + i;
                Param.Add(new System.Data.SqlClient.SqlParameter("@MATNR" + i, jsonObject[i].ToString()));
            }

            autoLinkDataBase.Database Database = new autoLinkDataBase.Database();
            Database.Type = "87";
            // A NULL ZDPGL is read as '', and the descending sort puts "Y" ahead of blank or "N",
            // so a single flagged material decides the top row.
            string Sql = string.Format(" select top 1 isnull(ZDPGL,'') as ZDPGL  from sap_Material  where MATNR in ({0}) order by ZDPGL desc", strMATNR);
            System.Data.DataTable dt = new System.Data.DataTable();
            dt = Database.RunSql(Sql, Param.ToArray());
            // No rows means none of the given material numbers exist in sap_Material.
            if (dt.Rows.Count == 0) {
                throw new Exception("未找到对应物料");
            }

            if (dt.Rows[0]["ZDPGL"].ToString().Trim().Equals("Y")) {
                throw new Exception("WH11不能导入单品管理的物品");
            }
            lr.Add("msg", "");
            Ret = Newtonsoft.Json.JsonConvert.SerializeObject(lr);
        }
        catch (Exception ex) {
            lr.Add("msg", ex.Message);
            Ret = Newtonsoft.Json.JsonConvert.SerializeObject(lr);
        }
        Context.Response.ContentEncoding = System.Text.Encoding.GetEncoding("UTF-8");
        Context.Response.ContentType = "application/json; charset=utf-8";
        Context.Response.Write(Ret);
        Context.Response.End();
        return Ret;
    }
    #endregion

    #region PR1 MRP判断物料有没有被SAP冻结或者删除
    /// <summary>
    /// WERKS and MATNR are parallel JSON arrays of plant and material. The reply's msg lists every
    /// found pair that is deleted or frozen, and is empty when none are.
    /// </summary>
    [System.Web.Services.WebMethod(Description = "PR1判断物料有没有删除")]
    public string GetLVORM(string WERKS, string MATNR) {
        string Ret = "";
        Dictionary<string, object> lr = new Dictionary<string, object>();
        string msg = "";
        try {

            // json转list Parms
            Newtonsoft.Json.Linq.JArray jsonObjectMATNR = (Newtonsoft.Json.Linq.JArray)Newtonsoft.Json.JsonConvert.DeserializeObject(MATNR, typeof(Newtonsoft.Json.Linq.JArray));
            Newtonsoft.Json.Linq.JArray jsonObjectWERKS = (Newtonsoft.Json.Linq.JArray)Newtonsoft.Json.JsonConvert.DeserializeObject(WERKS, typeof(Newtonsoft.Json.Linq.JArray));
            // Pair i becomes "( MATNR = @MATNRi and WERKS = @WERKSi )" and pairs are joined with
            // OR. WERKS must have at least as many entries as MATNR: a shorter one throws an index
            // error reported in msg, and extra entries are ignored.
            string strMATNR = "";
            List<System.Data.SqlClient.SqlParameter> Param = new List<System.Data.SqlClient.SqlParameter>();
            for (int i = 0; i < jsonObjectMATNR.Count; i++) {
                if (!string.IsNullOrEmpty(strMATNR)) {
                    strMATNR += " OR  ";
                }
                strMATNR += "( MATNR = @MATNR" + i + " and WERKS = @WERKS" + i + " )";
                Param.Add(new System.Data.SqlClient.SqlParameter("@MATNR" + i, jsonObjectMATNR[i].ToString()));
                Param.Add(new System.Data.SqlClient.SqlParameter("@WERKS" + i, jsonObjectWERKS[i].ToString()));
            }


            autoLinkDataBase.Database Database = new autoLinkDataBase.Database();
            Database.Type = "87";
            string Sql = string.Format(" select  WERKS,MATNR,LVORM,MMSTA  from sap_Material  where ({0}) ", strMATNR);
            System.Data.DataTable dt = new System.Data.DataTable();
            dt = Database.RunSql(Sql, Param.ToArray());
            if (dt.Rows.Count == 0) {
                throw new Exception("未找到对应物料");
            }
            // LVORM "X" is checked before MMSTA "99", so a row that is both deleted and frozen is
            // reported only as deleted. Pairs with no row are not reported; only a result with no
            // rows at all is an error.
            foreach (System.Data.DataRow r in dt.Rows) {
                if (r["LVORM"].ToString().Trim().Equals("X")) {
                    msg += r["WERKS"].ToString().Trim() + " " + r["MATNR"].ToString().Trim() + "已经删除，";
                }
                else if (r["MMSTA"].ToString().Trim().Equals("99")) {
                    msg += r["WERKS"].ToString().Trim() + " " + r["MATNR"].ToString().Trim() + "已经冻结，";
                }
            }
            lr.Add("msg", msg);
            Ret = Newtonsoft.Json.JsonConvert.SerializeObject(lr);
        }
        catch (Exception ex) {
            lr.Add("msg", ex.Message);
            Ret = Newtonsoft.Json.JsonConvert.SerializeObject(lr);
        }
        Context.Response.ContentEncoding = System.Text.Encoding.GetEncoding("UTF-8");
        Context.Response.ContentType = "application/json; charset=utf-8";
        Context.Response.Write(Ret);
        Context.Response.End();
        return Ret;
    }
    #endregion

    #region FAODA转固资产
    /// <summary>
    /// Unlike the other web methods, this one returns a plain "CODE:MSG" string and does not write
    /// the response itself. Any failure returns "E:" followed by the exception message.
    /// </summary>
    [System.Web.Services.WebMethod(Description = "FA18")]
    public string AssetsChange(string BUKRS, string ANLN1, string ANLN2, string KOSTL, string ORD43, string ZGLDW, string ZZCLB, string KFZKZ) {
        string url = "";
        string UserName = "";
        string UserPassWord = "";
        try {
            autoLinkDataBase.Database autoLinkDatabase = new autoLinkDataBase.Database();
            autoLinkDatabase.Type = "87";

            // The endpoint is fixed to the SAP row with IsFormal 'Y-OA'. The filter has no
            // parameters, so the overload that fills a DataTable by ref is used.
            string Sql = " select URL,UserName,UserPassWord from ekp_API where  Program = 'SAP' and IsFormal = 'Y-OA' ";
            System.Data.DataTable dt = new System.Data.DataTable();
            autoLinkDatabase.RunSql(Sql, ref dt);
            if (dt.Rows.Count == 0) {
                throw new Exception("未找到对应API地址");
            }
            else {
                url = dt.Rows[0]["URL"].ToString();
                UserName = dt.Rows[0]["UserName"].ToString();
                UserPassWord = dt.Rows[0]["UserPassWord"].ToString();
            }

            Dictionary<string, object> IS_DATA = new Dictionary<string, object>();
            IS_DATA.Add("BUKRS", BUKRS);
            IS_DATA.Add("ANLN1", ANLN1);
            IS_DATA.Add("ANLN2", ANLN2);
            IS_DATA.Add("KOSTL", KOSTL);
            IS_DATA.Add("ORD43", ORD43);
            IS_DATA.Add("ZGLDW", ZGLDW);
            IS_DATA.Add("ZZCLB", ZZCLB);
            IS_DATA.Add("KFZKZ", KFZKZ);

            // The request header fields are all sent empty, and I_TEST_RUN is sent as "".
            Dictionary<string, object> IS_REQ = new Dictionary<string, object>();
            IS_REQ.Add("REQKEYID", "");
            IS_REQ.Add("MESSAGEID", "");
            IS_REQ.Add("SNDPRN", "");
            IS_REQ.Add("RCVPRN", "");
            IS_REQ.Add("REQUSER", "");
            IS_REQ.Add("NOTE1", "");
            IS_REQ.Add("NOTE2", "");
            IS_REQ.Add("NOTE3", "");

            Dictionary<string, object> Obj = new Dictionary<string, object>();
            Obj.Add("IS_DATA", IS_DATA);
            Obj.Add("IS_REQ", IS_REQ);
            Obj.Add("I_TEST_RUN", "");

            string json = Newtonsoft.Json.JsonConvert.SerializeObject(Obj);
            string responseJson = webhttprespone.WebServiceAppBasic(url, "ASSETSCHANGE", json, UserName, UserPassWord);

            Dictionary<string, object> lr = (Dictionary<string, object>)Newtonsoft.Json.JsonConvert.DeserializeObject(responseJson, typeof(Dictionary<string, object>));
            // ES_RET arrives as a JObject, so it is turned back into text and parsed as a
            // dictionary. For example, {"ES_RET":{"CODE":"S","MSG":"ok"}} returns "S:ok". A
            // missing ES_RET, CODE or MSG throws and yields "E:..." instead.
            Dictionary<string, object> ES_RET = (Dictionary<string, object>)Newtonsoft.Json.JsonConvert.DeserializeObject(lr["ES_RET"].ToString(), typeof(Dictionary<string, object>));
            return ES_RET["CODE"].ToString() + ":" + ES_RET["MSG"].ToString();
        }
        catch (Exception ex) {
            return "E:" + ex.Message;
        }

    }
    #endregion

    #region  OA请假申请数据,1通过 成功。2没通过正在审核，0提交失败，-1未找到对就公司
    /// <summary>
    /// Maps a trimmed company code to the Database.Type used for leave data. For example, "1010 "
    /// gives "YW", "1020" gives "20" and "1180" gives "hy". Any unlisted code gives "", which
    /// LeaveApplication treats as a company outside the system.
    /// </summary>
    private string YwType(string Company) {
        Company = Company.Trim();
        string HR_TYPE = "";
        if (Company.Equals("1010") || Company.Equals("1200") || Company.Equals("1140")) {
            HR_TYPE = "YW";
        }
        else if (Company.Equals("1020")) {
            HR_TYPE = "20";
        }
        else if (Company.Equals("1100")) {
            HR_TYPE = "4";
        }
        else if (Company.Equals("1180")) {
            HR_TYPE = "hy";
        }
        else if (Company.Equals("1070") || Company.Equals("1080")) {
            HR_TYPE = "2";
        }

        return HR_TYPE;
    }


    /// <summary>
    /// Requires Company and a Data array in the JSON body. For each item it validates the fields
    /// and, unless the item is already approved, runs the LeaveApplication stored procedure. It
    /// returns per-item results in Data plus summary fields.
    /// </summary>
    [System.Web.Services.WebMethod(Description = "OA请假申请")]
    public string LeaveApplication() {
        string returnJson = "";
        Dictionary<string, object> lr = new Dictionary<string, object>();
        List<Dictionary<string, object>> Data_item = new List<Dictionary<string, object>>();
        bool IsSuccess = true;
        int resule = 0;
        string msg = "";
        try {
            System.IO.Stream stream = System.Web.HttpContext.Current.Request.InputStream;
            byte[] b = new byte[stream.Length];
            stream.Read(b, 0, (int)stream.Length);
            // returnJson first holds the raw request text, so it can be echoed as Parms, and is
            // overwritten with the reply at the end.
            returnJson = System.Text.Encoding.UTF8.GetString(b);


            //serialize  convert string form json
            Dictionary<string, object> Parms = (Dictionary<string, object>)Newtonsoft.Json.JsonConvert.DeserializeObject(returnJson, typeof(Dictionary<string, object>));
            // Added before any validation, so every reply whose body parsed carries the request
            // back, including failed ones.
            lr.Add("Parms", returnJson);
            string Company = "";
            string emp_id = "";
            string beg = "";
            string end = "";
            decimal leam_day = 0;
            decimal leam_hour = 0;
            string leam_user = "";
            int leas_id = 0;
            string leam_remark = "";
            int leam_status = 0;
            int isTen = 0;



            // The Type is set only after YwType finds a mapping; for unmapped companies this
            // object is never used.
            autoLinkDataBase.Database Database = new autoLinkDataBase.Database();
            if (Parms.ContainsKey("Company")) {
                Company = Parms["Company"].ToString();
            }
            else {
                throw new Exception("没有传入公司");
            }
            if (Parms.ContainsKey("factory")) {
                string factory = Parms["factory"].ToString();
            }
            if (Parms.ContainsKey("department")) {
                string department = Parms["department"].ToString();
            }

            string DataType = YwType(Company);
            if (!string.IsNullOrEmpty(DataType)) {
                Database.Type = DataType;
                Newtonsoft.Json.Linq.JArray Data = new Newtonsoft.Json.Linq.JArray();
                if (Parms.ContainsKey("Data")) {
                    Data = (Newtonsoft.Json.Linq.JArray)Parms["Data"];
                }
                else {
                    throw new Exception("数据Data没传");
                }
                for (int i = 0; i < Data.Count; i++) {
                    Dictionary<string, object> item = new Dictionary<string, object>();
                    Newtonsoft.Json.Linq.JObject Dataitem = (Newtonsoft.Json.Linq.JObject)Data[i];
                    // These values are optional per item, so they are reset to avoid carrying the
                    // previous item's values. The required fields are always reassigned, or else
                    // the method throws.
                    leam_day = 0; leam_hour = 0; leam_remark = ""; leam_status = 0; isTen = 0;
                    if (Dataitem.Property("emp_id") != null) {
                        emp_id = Dataitem["emp_id"].ToString();
                    }
                    else {
                        throw new Exception("数据emp_id没传");
                    }


                    // A value of 15 or more characters is taken as already holding both date and
                    // time. A shorter date is joined to leam_begtime with one space, and if the
                    // time is missing as well, the method throws.
                    if (Dataitem.Property("leam_begdate") != null && Dataitem["leam_begdate"].ToString().Length >= 15) {
                        beg = Dataitem["leam_begdate"].ToString();
                    }
                    else if (Dataitem.Property("leam_begdate") != null && Dataitem.Property("leam_begtime") != null) {
                        beg = string.Format("{0} {1}", Dataitem["leam_begdate"], Dataitem["leam_begtime"]);
                    }
                    else {
                        throw new Exception("数据leam_begdate,leam_begtime没传");
                    }
                    // End date and time follow the same 15-character rule as the start.
                    if (Dataitem.Property("leam_enddate") != null && Dataitem["leam_enddate"].ToString().Length >= 15) {
                        end = Dataitem["leam_enddate"].ToString();
                    }
                    else if (Dataitem.Property("leam_enddate") != null && Dataitem.Property("leam_endtime") != null) {
                        end = string.Format("{0} {1}", Dataitem["leam_enddate"], Dataitem["leam_endtime"]);
                    }
                    else {
                        throw new Exception("数据leam_enddate,leam_endtime没传");
                    }
                    if (Dataitem.Property("leam_day") != null && !string.IsNullOrEmpty(Dataitem["leam_day"].ToString())) {
                        leam_day = Convert.ToDecimal(Dataitem["leam_day"].ToString());
                    }
                    if (Dataitem.Property("leam_hour") != null && !string.IsNullOrEmpty(Dataitem["leam_hour"].ToString())) {
                        leam_hour = Convert.ToDecimal(Dataitem["leam_hour"].ToString());
                    }
                    if (Dataitem.Property("leam_user") != null) {
                        leam_user = Dataitem["leam_user"].ToString();
                    }
                    else {
                        throw new Exception("数据leam_user没传");
                    }
                    if (Dataitem.Property("leas_id") != null) {
                        // Parsed through double and cast, so "3.0" gives 3 and "3.9" is truncated
                        // to 3. resule and isTen below are converted the same way.
                        leas_id = (int)Convert.ToDouble(Dataitem["leas_id"].ToString());
                    }
                    else {
                        throw new Exception("数据leas_id没传");
                    }
                    if (Dataitem.Property("msg") != null) {
                        leam_remark = Dataitem["msg"].ToString();
                    }
                    // The item's own resule becomes leam_status; a value of 1 means the item is
                    // already approved and the stored procedure is skipped for it.
                    if (Dataitem.Property("resule") != null && !string.IsNullOrEmpty(Dataitem["resule"].ToString())) {
                        leam_status = (int)Convert.ToDecimal(Dataitem["resule"].ToString());
                    }
                    // isTen must be present, but an empty value is allowed and stays 0.
                    if (Dataitem.Property("isTen") != null) {
                        if (!string.IsNullOrEmpty(Dataitem["isTen"].ToString())) {
                            isTen = (int)Convert.ToDouble(Dataitem["isTen"].ToString());
                        }
                    }
                    else {
                        throw new Exception("数据isTen没传");
                    }
                    // Every occurrence is replaced, so "XNY0123" is sent as "NY0123".
                    emp_id = emp_id.Replace("XNY", "NY");
                    int reselenum = -1;
                    if (!leam_status.Equals(1)) {
                        #region Insert
                        // The order of this array matters: index 7 is the @msg output and index 8
                        // is the @resule output, and both are read back by position right after
                        // the call. Reordering the array would read the wrong values.
                        System.Data.SqlClient.SqlParameter[] Param = new System.Data.SqlClient.SqlParameter[10] { Database.MakeInParam("@emp_id", System.Data.SqlDbType.NVarChar, 10, emp_id), Database.MakeInParam("@leam_begdate",  System.Data.SqlDbType.NVarChar,30,beg), Database.MakeInParam("@leam_enddate",  System.Data.SqlDbType.NVarChar,30,end),Database.MakeInParam("@leam_day",  System.Data.SqlDbType.Decimal,10,leam_day),
            Database.MakeInParam("@leam_hour",  System.Data.SqlDbType.Decimal,10,leam_hour),Database.MakeInParam("@leam_user",  System.Data.SqlDbType.NVarChar,20,leam_user),Database.MakeInParam("@leas_id",  System.Data.SqlDbType.Int,4,leas_id),Database.MakeOutParam("@msg",  System.Data.SqlDbType.NVarChar, 500),
            Database.MakeOutParam("@resule",  System.Data.SqlDbType.Int,4),Database.MakeInParam("@isTen",  System.Data.SqlDbType.Int,4,isTen) };
                        System.Data.DataTable dt1 = new System.Data.DataTable();

                        Database.RunProc("LeaveApplication", Param, true);
                        reselenum = Convert.ToInt32(Param[8].Value.ToString());
                        leam_remark = Param[7].Value.ToString();
                        #endregion
                    }
                    else {
                        // An already approved item counts as a success without a database call,
                        // and its msg is passed through unchanged.
                        reselenum = 1;
                    }
                    item.Add("resule", reselenum);
                    item.Add("msg", leam_remark);
                    // The top-level resule ends as the last item's value, msg holds the last
                    // failing item's remark, and IsSuccess stays false once any item fails. For
                    // example, results 1, 0, 1 give IsSuccess false, resule 1 and the second
                    // item's msg.
                    if (reselenum == 1) {
                        resule = reselenum;
                        item.Add("IsSuccess", true);
                    }
                    else {
                        item.Add("IsSuccess", false);
                        IsSuccess = false;
                        resule = reselenum;
                        msg = leam_remark;
                    }
                    Data_item.Add(item);
                }
            }
            else {
                // An unmapped company reports IsSuccess true with resule -1 and an empty Data
                // list, so callers must look at resule to tell it apart.
                IsSuccess = true;
                msg = "当前公司未上易维，没有写入易维";
                resule = -1;
            }

        }
        catch (Exception ex) {
            // If an item fails mid-loop, items already processed stay in Data with their results,
            // and their procedure calls have already run, even though the summary reports failure.
            resule = -1;
            msg = ex.Message;
            IsSuccess = false;
        }


        lr.Add("IsSuccess", IsSuccess);
        lr.Add("resule", resule);
        lr.Add("msg", msg);
        lr.Add("Data", Data_item);


        //返回JSON格式
        returnJson = Newtonsoft.Json.JsonConvert.SerializeObject(lr);
        // The reply always contains IsSuccess, resule, msg and Data, plus Parms whenever the body
        // parsed.
        Context.Response.ContentEncoding = System.Text.Encoding.GetEncoding("UTF-8");
        Context.Response.ContentType = "application/json; charset=utf-8";
        Context.Response.Write(returnJson);
        Context.Response.End();
        return returnJson;
    }

    #endregion

}
