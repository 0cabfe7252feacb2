/*
 * Four ASMX web methods each read a JSON body from the raw request stream, reshape it into the
 * JSON that a remote endpoint expects, post it through webhttprespone.PostWebRequest, and write a
 * JSON reply directly to the HTTP response. Each method picks credentials and a base URL from the
 * shared SAPUSER, SAPPASSWORD and SAPURL (or SAPHXURL) members when the request's Is600 value is
 * "800", and from the matching ...Test members otherwise. PURCHASEINFORMATION and ZPPT096 flatten
 * an MXB row array into an item table headed by the IS_REQ block from GetIsReq.
 * PURCHASEAPPLICATION renumbers line items, and SETZSDT023 passes its object through unchanged.
 * Every failure is caught and reported inside the JSON reply rather than as an HTTP error,
 * including a reply that does not start with "{" and, where checked, one whose ES_RET.CODE is "E".
 */
using System;
using System.Collections.Generic;
using System.Web;
using System.Web.Services;
using System.IO;
using System.Text;
using System.Web.Script.Serialization;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;
using System.Data;

public partial class Service : System.Web.Services.WebService
{
    /// <summary>
    /// Posts the PostJson object, with its IT_TAB1 and IT_TAB2 items renumbered, to SAPURL or
    /// SAPURLTest plus /PURCHASEAPPLICATION. On success it returns the remote reply object with the
    /// raw request text added under Parms. On any exception it returns Parms plus an ES_RET object
    /// holding CODE "E" and the exception message.
    /// </summary>
    [WebMethod(Description = "ZMMFU_OA_006 PURCHASEAPPLICATION")]
    public string PURCHASEAPPLICATION()
    {
        // Declared outside the try so the catch block can echo whatever request text was read
        // before the failure; it stays empty if reading or decoding failed.
        string parms = "";
        string result = "";
        try
        {
            Stream poststream = HttpContext.Current.Request.InputStream;
            // The buffer is sized from the stream length and filled in one Read call, then decoded
            // as UTF-8.
            Byte[] postBytes = new Byte[poststream.Length];
            poststream.Read(postBytes, 0, (Int32)poststream.Length);
            parms = System.Text.Encoding.UTF8.GetString(postBytes);
            // Newtonsoft stores nested JSON values in the dictionary as JObject or JArray tokens,
            // and the casts below rely on that.
            Dictionary<string, object> retJson = JsonConvert.DeserializeObject<Dictionary<string, object>>(parms);
            String Is600 = "";
            String jsonStr = "";
            Dictionary<string, object> Ret_data = new Dictionary<string, object>();
            // When Is600 is absent it stays empty, which selects the ...Test credentials and URL
            // further down.
            if (retJson.ContainsKey("Is600"))
            {
                Is600 = retJson["Is600"].ToString();
            }
            if (retJson.ContainsKey("PostJson"))
            {
                // Serializing PostJson and parsing it again produces a separate top-level
                // dictionary whose nested tables are JObject values that can be edited in place
                // before posting.
                Ret_data = JsonConvert.DeserializeObject<Dictionary<string, object>>(JsonConvert.SerializeObject(retJson["PostJson"]));
            }
            else
            {
                // PostJson is the only required field here; when it is missing, the catch block
                // reports this like any other error.
                throw new Exception("必传参数没传入");
            }


            string url = "";

            // Every entry of IT_TAB1.item gets ZOAXMH set to its 1-based position as a string,
            // replacing any value the caller sent, so three items become "1", "2" and "3". IT_TAB1
            // must be an object holding an item array, or the casts throw and the error reply is
            // returned.
            if (Ret_data.ContainsKey("IT_TAB1"))
            {
                for (int i = 0; i < ((JArray)((JObject)Ret_data["IT_TAB1"])["item"]).Count; i++)
                {
                    // Property(...) separates an existing key, which is overwritten, from a
                    // missing one, which has to be added because indexer assignment is only used
                    // on the existing case.
                    if (((JObject)((JArray)((JObject)Ret_data["IT_TAB1"])["item"])[i]).Property("ZOAXMH") != null)
                    {
                        ((JObject)((JArray)((JObject)Ret_data["IT_TAB1"])["item"])[i])["ZOAXMH"] = (i + 1).ToString();
                    }
                    else
                    {
                        ((JObject)((JArray)((JObject)Ret_data["IT_TAB1"])["item"])[i]).Add("ZOAXMH", (i + 1).ToString());
                    }
                }
            }
            // IT_TAB2 is renumbered the same way but counted on its own, so its first item is also
            // "1".
            if (Ret_data.ContainsKey("IT_TAB2"))
            {
                for (int i = 0; i < ((JArray)((JObject)Ret_data["IT_TAB2"])["item"]).Count; i++)
                {
                    if (((JObject)((JArray)((JObject)Ret_data["IT_TAB2"])["item"])[i]).Property("ZOAXMH") != null)
                    {
                        ((JObject)((JArray)((JObject)Ret_data["IT_TAB2"])["item"])[i])["ZOAXMH"] = (i + 1).ToString();
                    }
                    else
                    {
                        ((JObject)((JArray)((JObject)Ret_data["IT_TAB2"])["item"])[i]).Add("ZOAXMH", (i + 1).ToString());
                    }
                }
            }

            // Serialization happens after renumbering, so the edited JObjects are what gets
            // posted.
            jsonStr = JsonConvert.SerializeObject(Ret_data);

            Dictionary<string, string> Headers = new Dictionary<string, string>();
            // Only the exact string "800" selects SAPUSER, SAPPASSWORD and SAPURL; any other
            // value, including an empty one, selects the ...Test set.
            if (Is600.Equals("800"))
            {
                Headers.Add("user", SAPUSER);
                Headers.Add("password", SAPPASSWORD);
                url = SAPURL + "/PURCHASEAPPLICATION";
            }
            else
            {
                Headers.Add("user", SAPUSERTest);
                Headers.Add("password", SAPPASSWORDTest);
                url = SAPURLTest + "/PURCHASEAPPLICATION";
            }

            result = webhttprespone.PostWebRequest(url, jsonStr, Encoding.GetEncoding("utf-8"), Headers);
            // A reply that does not start with "{" is raised as an error carrying the raw reply
            // text. Examples are plain text, markup or an empty string.
            if (!result.StartsWith("{"))
            { 
                throw new Exception("SAP返回的信息:" + result);
            }
         
            // The cast requires the reply to be a JSON object. Parms is then appended so the
            // caller sees its own request next to the reply fields.
            JObject ReFmData = (JObject)JsonConvert.DeserializeObject(result);

            ReFmData.Add("Parms", parms);
            result = JsonConvert.SerializeObject(ReFmData);
        }
        catch (Exception Ex)
        {
            // The error reply mirrors the ES_RET shape, with CODE "E" and MSG holding the
            // exception message, so callers can read failures from the same key.
            Dictionary<string, object> d = new Dictionary<string, object>();
            d.Add("Parms", parms);
            Dictionary<string, object> d1 = new Dictionary<string, object>();
            d1.Add("CODE", "E");
            d1.Add("MSG", Ex.Message.ToString());
            d.Add("ES_RET",d1);
            result = JsonConvert.SerializeObject(d);
        }
        // The JSON is written straight to the response with UTF-8 encoding, so the client receives
        // plain JSON rather than a SOAP envelope.
        Context.Response.ContentEncoding = Encoding.GetEncoding("UTF-8");
        Context.Response.ContentType = "application/json; charset=utf-8";
        Context.Response.Write(result);

        // Response.End stops the request by throwing ThreadAbortException. It sits after the
        // try/catch so that catch(Exception) does not turn a normal finish into an error reply.
        Context.Response.End();
        return result;
    }

    /// <summary>
    /// Builds one IT_TAB entry per MXB row for each ';'-separated value of Ekorg, plus one
    /// ET_RETURN entry per row, and posts them with IS_REQ and I_TEST_RUN to SAPURL or SAPURLTest
    /// plus /PURCHASEINFORMATION. The reply carries Parms, SAPParms, EtReturn, ItTab, IsSuccess and
    /// msg, each added only once the steps before it have succeeded.
    /// </summary>
    [WebMethod(Description = "PURCHASEINFORMATION采购信息记录维护 ZMMFU_OA_007（PU6/PU30）")]
    public string PURCHASEINFORMATION()
    {
        string parms = "";
        Dictionary<string, object> ReturnInfo = new Dictionary<string, object>();
        // IsSuccess starts as true, so an empty or missing MXB skips the remote call and reports
        // success with an empty msg.
        bool IsSuccess = true;
        string msg = "";
        Dictionary<string, string> Headers = new Dictionary<string, string>();
        DataTable RtnTable = new DataTable();
        Dictionary<string, object> ReqParms = new Dictionary<string, object>();
        try
        {
            Stream poststream = HttpContext.Current.Request.InputStream;
            Byte[] postBytes = new Byte[poststream.Length];
            poststream.Read(postBytes, 0, (Int32)poststream.Length);
            parms = System.Text.Encoding.UTF8.GetString(postBytes);
            Dictionary<string, object> Retjson = JsonConvert.DeserializeObject<Dictionary<string, object>>(parms);
            // Parms is added as soon as the body is parsed, so it stays in the reply even when a
            // later step throws.
            ReturnInfo.Add("Parms", parms);
            string Is600 = "";
            string FdNumber = "";
            string ITestRun = "";
            string Ekorg = "";
            JArray Ret_JArray = new JArray();
            string Code = "";
            string Msg = "";
            string Zsjly = "";
            string Zsydj = "";
            string Infnr = "";
            string Zlydj = "";
            string Werks = "";
            string Matnr = "";
            string Lifnr = "";
            string SupEkorg = "";
            string Esokz = "";
            string Datab = "";
            string Datbi = "";
            string Erdat = "";
            string Wglif = "";
            string Kschl = "";
            string Meins = "";
            string Aplfz = "";
            string Mwskz = "";
            string Ekgrp = "";
            string Waers = "";
            string Netpr = "";
            string Peinh = "";
            string Kmein = "";
            string Meprf = "";
            string Minbm = "";
            string LoevmKo = "";
            string Zflag = "";
            string Cuser = "";
            string Cdate = "";
            string Ctime = "";
            string Norbm = "";
            // FdNumber goes into IS_REQ, ITestRun is passed through as I_TEST_RUN, and Ekorg
            // controls how often each row is repeated below.
            if (Retjson.ContainsKey("FdNumber"))
            {
                FdNumber = Retjson["FdNumber"].ToString();
            }
            if (Retjson.ContainsKey("ITestRun"))
            {
                ITestRun = Retjson["ITestRun"].ToString();
            }
            if (Retjson.ContainsKey("Ekorg"))
            {
                Ekorg = Retjson["Ekorg"].ToString();
            }
            if (Retjson.ContainsKey("Is600"))
            {
                Is600 = Retjson["Is600"].ToString();
            }
            if (Retjson.ContainsKey("MXB"))
            {
                // The cast requires MXB to be a JSON array. When MXB is absent the array stays
                // empty, no items are built, and the remote call is skipped.
                Ret_JArray = (JArray)Retjson["MXB"];
            }

            // The IS_REQ header block comes from GetIsReq with "OA", "SAP" and the form number;
            // the remaining arguments are empty strings.
            Dictionary<string, object> IS_REQ = this.GetIsReq("", "", "OA", "SAP", "", FdNumber, "", "");
            //请求的数据
            Dictionary<string, object> ReqFmData = new Dictionary<string, object>();
            List<Dictionary<string, object>> ItTab = new List<Dictionary<string, object>>();
            // ETRETURN always gets exactly one entry per MXB row, while ItTab can get several per
            // row because of the Ekorg split.
            List<Dictionary<string, object>> ETRETURN = new List<Dictionary<string, object>>();
            Dictionary<string, object> DictData = new Dictionary<string, object>();
            Dictionary<string, object> ItData = new Dictionary<string, object>();
            for (int i = 0; i < Ret_JArray.Count; i++)
            {
                JObject ret1 = (JObject)Ret_JArray[i];
                //每行的值都从空开始，不沿用上一行的
                Infnr = Code = Msg = Zsjly = Zsydj = Zlydj = Werks = Matnr = Lifnr = Esokz = Datab = Datbi = Erdat = Wglif = Kschl = Meins = Aplfz = Mwskz = Ekgrp = Waers = Netpr = Peinh = Kmein = Meprf = Minbm = LoevmKo = Zflag = Cuser = Cdate = Ctime = Norbm = "";
                // Each field is copied only when the row has that key; a missing key keeps the
                // empty string assigned just above.
                if (ret1.Property("Infnr") != null) { Infnr = ret1["Infnr"].ToString(); }
                //返回值
                { if (ret1.Property("Code") != null) { Code = ret1["Code"].ToString(); }; }
                { if (ret1.Property("Msg") != null) { Msg = ret1["Msg"].ToString(); }; }
                { if (ret1.Property("Zsjly") != null) { Zsjly = ret1["Zsjly"].ToString(); }; }
                { if (ret1.Property("Zsydj") != null) { Zsydj = ret1["Zsydj"].ToString(); }; }
                { if (ret1.Property("Zlydj") != null) { Zlydj = ret1["Zlydj"].ToString(); }; }
                { if (ret1.Property("Werks") != null) { Werks = ret1["Werks"].ToString(); }; }
                { if (ret1.Property("Matnr") != null) { Matnr = ret1["Matnr"].ToString(); }; }
                { if (ret1.Property("Lifnr") != null) { Lifnr = ret1["Lifnr"].ToString(); }; }
                { if (ret1.Property("Esokz") != null) { Esokz = ret1["Esokz"].ToString(); }; }
                { if (ret1.Property("Datab") != null) { Datab = ret1["Datab"].ToString(); }; }
                { if (ret1.Property("Datbi") != null) { Datbi = ret1["Datbi"].ToString(); }; }
                { if (ret1.Property("Erdat") != null) { Erdat = ret1["Erdat"].ToString(); }; }
                { if (ret1.Property("Wglif") != null) { Wglif = ret1["Wglif"].ToString(); }; }
                { if (ret1.Property("Kschl") != null) { Kschl = ret1["Kschl"].ToString(); }; }
                { if (ret1.Property("Meins") != null) { Meins = ret1["Meins"].ToString(); }; }
                { if (ret1.Property("Aplfz") != null) { Aplfz = ret1["Aplfz"].ToString(); }; }
                { if (ret1.Property("Mwskz") != null) { Mwskz = ret1["Mwskz"].ToString(); }; }
                { if (ret1.Property("Ekgrp") != null) { Ekgrp = ret1["Ekgrp"].ToString(); }; }
                { if (ret1.Property("Waers") != null) { Waers = ret1["Waers"].ToString(); }; }
                { if (ret1.Property("Netpr") != null) { Netpr = ret1["Netpr"].ToString(); }; }
                { if (ret1.Property("Peinh") != null) { Peinh = ret1["Peinh"].ToString(); }; }
                { if (ret1.Property("Kmein") != null) { Kmein = ret1["Kmein"].ToString(); }; }
                { if (ret1.Property("Meprf") != null) { Meprf = ret1["Meprf"].ToString(); }; }
                { if (ret1.Property("Minbm") != null) { Minbm = ret1["Minbm"].ToString(); }; }
                { if (ret1.Property("LoevmKo") != null) { LoevmKo = ret1["LoevmKo"].ToString(); }; }
                { if (ret1.Property("Zflag") != null) { Zflag = ret1["Zflag"].ToString(); }; }
                { if (ret1.Property("Cuser") != null) { Cuser = ret1["Cuser"].ToString(); }; }
                { if (ret1.Property("Cdate") != null) { Cdate = ret1["Cdate"].ToString(); }; }
                { if (ret1.Property("Ctime") != null) { Ctime = ret1["Ctime"].ToString(); }; }
                { if (ret1.Property("Norbm") != null) { Norbm = ret1["Norbm"].ToString(); }; }
                // A new dictionary is built for each row so every ET_RETURN entry is a separate
                // object.
                DictData = new Dictionary<string, object>();
                DictData.Add("CODE", Code);
                DictData.Add("MSG", Msg);
                DictData.Add("ZSJLY", Zsjly);
                DictData.Add("ZLYDJ", Zsydj);
                DictData.Add("INFNR", Infnr);
                ETRETURN.Add(DictData);

                // DateTime.TryParse uses the current culture. A parsable Datab, Datbi or Erdat is
                // rewritten in yyyyMMdd form, and an empty or unparsable value is sent unchanged.
                DateTime DateTimeV;
                //处理时间日期
                if (DateTime.TryParse(Datab, out DateTimeV))
                {
                    Datab = DateTimeV.ToString("yyyyMMdd");
                }
                if (DateTime.TryParse(Datbi, out DateTimeV))
                {
                    Datbi = DateTimeV.ToString("yyyyMMdd");
                }
                if (DateTime.TryParse(Erdat, out DateTimeV))
                {
                    Erdat = DateTimeV.ToString("yyyyMMdd");
                }
                //处理价格除数字段

                if (string.IsNullOrEmpty(Peinh)) {
                    // This branch runs only when the row supplied no Peinh. The price unit then
                    // defaults to "1" unless Netpr has more than two decimals.
                    Peinh = "1";
                    // The test counts the characters after the decimal point. An empty Netpr, or
                    // one with no "." such as "15", skips the scaling.
                    if (Netpr.IndexOf(".") >= 0 && Netpr.Length - 1 - Netpr.IndexOf(".") > 2)
                    {
                        double yu = 0, edit = 0;
                        // The factor is 10 raised to the number of decimals beyond two. For Netpr
                        // "12.3456" the point is at index 2 and there are 4 decimals, so yu = 10^2
                        // = 100, Netpr becomes "1234.56" and Peinh becomes "100".
                        yu = Math.Pow(10, (Netpr.Length - 1 - Netpr.IndexOf(".") - 2));
                        if (double.TryParse(Netpr, out edit))
                        {
                            edit = edit * yu;
                        }
                        // If Netpr does not parse as a double, edit keeps its initial 0, so Netpr
                        // is sent as "0.00" while Peinh still takes the factor.
                        Netpr = edit.ToString("0.00");
                        Peinh = yu.ToString("F0");

                    }
                
                }


                // Each row is emitted once for every ';'-separated Ekorg value, and only EKORG
                // differs between the copies; Ekorg "A;B" with three rows gives six IT_TAB
                // entries. An empty Ekorg splits into one empty string, so each row still appears
                // once, with EKORG "".
                foreach (string Ekorgse in Ekorg.Split(';') )
                {
                    SupEkorg = Ekorgse;
                    // A new dictionary is created on every pass. Reusing one would make Add throw
                    // on the repeated keys and would put the same object into ItTab several times.
                    ItData = new Dictionary<string, object>();
                    ItData.Add("ZSJLY", Zsjly);
                    ItData.Add("ZLYDJ", Zlydj);
                    ItData.Add("WERKS", Werks);
                    ItData.Add("MATNR", Matnr);
                    ItData.Add("LIFNR", Lifnr);
                    ItData.Add("EKORG", SupEkorg);
                    ItData.Add("ESOKZ", Esokz);
                    ItData.Add("DATAB", Datab);
                    ItData.Add("DATBI", Datbi);
                    ItData.Add("ERDAT", Erdat);
                    ItData.Add("WGLIF", Wglif);
                    ItData.Add("KSCHL", Kschl);
                    ItData.Add("MEINS", Meins);
                    ItData.Add("APLFZ", Aplfz);
                    ItData.Add("MWSKZ", Mwskz);
                    ItData.Add("EKGRP", Ekgrp);
                    ItData.Add("WAERS", Waers);
                    ItData.Add("NETPR", Netpr);
                    ItData.Add("PEINH", Peinh);
                    ItData.Add("KMEIN", Kmein);
                    ItData.Add("MEPRF", Meprf);
                    ItData.Add("MINBM", Minbm);
                    ItData.Add("LOEVM_KO", LoevmKo);
                    ItData.Add("ZFLAG", Zflag);
                    ItData.Add("CUSER", Cuser);
                    ItData.Add("CDATE", Cdate);
                    ItData.Add("CTIME", Ctime);
                    ItData.Add("NORBM", Norbm);
                    ItTab.Add(ItData);
                }
                Peinh = "";
            }



            // The request body is IS_REQ, I_TEST_RUN, ET_RETURN and IT_TAB, with both tables
            // wrapped in an object whose item key holds the list.
            Dictionary<string, object> ETRET = new Dictionary<string, object>();
            ETRET.Add("item", ETRETURN);
            Dictionary<string, object> IT_DATA = new Dictionary<string, object>();
            IT_DATA.Add("item", ItTab);
            ReqFmData.Add("IS_REQ", IS_REQ);
            ReqFmData.Add("I_TEST_RUN", ITestRun);
            ReqFmData.Add("ET_RETURN", ETRET);
            ReqFmData.Add("IT_TAB", IT_DATA);
            // When no items were produced, the remote call is skipped and the reply has no
            // SAPParms, EtReturn or ItTab keys.
            if (ItTab.Count > 0)
            {

                //先调用接口
                //定义执行的函数名称
                string SAPParms = JsonConvert.SerializeObject(ReqFmData);
                string url = "";
                // The exact JSON that was posted is echoed in the reply, and it stays there even
                // if the call or the code check fails.
                ReturnInfo.Add("SAPParms", SAPParms);
                
                Dictionary<string, string> Headers1 = new Dictionary<string, string>();
                // The same rule applies here: only "800" selects SAPURL and its credentials;
                // anything else selects the ...Test set.
                if (Is600.Equals("800"))
                {
                    Headers1.Add("user", SAPUSER);
                    Headers1.Add("password", SAPPASSWORD);
                    url = SAPURL + "/PURCHASEINFORMATION";
                }
                else {
                    Headers1.Add("user", SAPUSERTest);
                    Headers1.Add("password", SAPPASSWORDTest);
                    url = SAPURLTest + "/PURCHASEINFORMATION";
                }
               
                string result = webhttprespone.PostWebRequest(url, SAPParms, Encoding.GetEncoding("utf-8"), Headers1);
                // A reply that does not start with "{" is turned into a failure whose msg contains
                // the raw reply.
                if (!result.StartsWith("{"))
                {
                    throw new Exception("SAP返回的信息:" + result);
                }
             

                JObject ReFmData = (JObject)JsonConvert.DeserializeObject(result);
                // ET_RETURN and IT_TAB are copied before ES_RET is checked, so they stay in the
                // reply even when CODE "E" turns it into a failure. A missing key yields a null
                // value in the reply.
                ReturnInfo.Add("EtReturn", ReFmData["ET_RETURN"]);
                ReturnInfo.Add("ItTab", ReFmData["IT_TAB"]);
                // ES_RET.CODE "E" becomes a failure whose msg holds the full reply, and "S"
                // confirms success. Any other code leaves IsSuccess at its starting true. A reply
                // without ES_RET makes this lookup throw, which also reports failure.
                if (((JValue)ReFmData["ES_RET"]["CODE"]).ToString().Equals("E"))
                {
                    throw new Exception("SAP返回的信息:" + result);
                }
                else if (((JValue)ReFmData["ES_RET"]["CODE"]).ToString().Equals("S"))
                {
                    IsSuccess = true; msg = "";
                }
           
            }
            
        }
        catch (Exception Ex)
        {
            // Every exception, including the deliberate ones above, becomes IsSuccess false with
            // the exception message as msg.
            IsSuccess = false;
            msg = Ex.Message;
        }
        // The final reply always carries IsSuccess and msg, together with whichever of Parms,
        // SAPParms, EtReturn and ItTab were added before any failure.
        ReturnInfo.Add("IsSuccess", IsSuccess);
        ReturnInfo.Add("msg", msg);
        string retStr = JsonConvert.SerializeObject(ReturnInfo);
        Context.Response.ContentEncoding = Encoding.GetEncoding("UTF-8");
        Context.Response.ContentType = "application/json; charset=utf-8";
        Context.Response.Write(retStr);
        // Response.End is kept outside the try for the same reason as in PURCHASEAPPLICATION: its
        // ThreadAbortException must not reach the catch block.
        Context.Response.End();
        return retStr;
    }

    /// <summary>
    /// Follows the same flow as PURCHASEINFORMATION, but each MXB row maps to exactly one LT_ITEM
    /// entry whose twelve fields are copied without conversion. The request holds only IS_REQ and
    /// LT_ITEM and is posted to /ZPPT096. The reply also carries a CODE of "S", "E" or an empty
    /// string.
    /// </summary>
    [WebMethod(Description = "ZPPT096线边差异盘点申请表 ZPPFU_OA_002（PP03）")]
    public string ZPPT096()
    {
        string parms = "";
        Dictionary<string, object> ReturnInfo = new Dictionary<string, object>();
        bool IsSuccess = true;
        string msg = "";
        // code stays empty when the call is skipped because there are no rows, or when ES_RET.CODE
        // is neither "E" nor "S".
        string code = "";
        Dictionary<string, string> Headers = new Dictionary<string, string>();
        DataTable RtnTable = new DataTable();
        Dictionary<string, object> ReqParms = new Dictionary<string, object>();
        try
        {
            Stream poststream = HttpContext.Current.Request.InputStream;
            Byte[] postBytes = new Byte[poststream.Length];
            poststream.Read(postBytes, 0, (Int32)poststream.Length);
            parms = System.Text.Encoding.UTF8.GetString(postBytes);
            Dictionary<string, object> Retjson = JsonConvert.DeserializeObject<Dictionary<string, object>>(parms);
            ReturnInfo.Add("Parms", parms);
            string Is600 = "";
            string FdNumber = "";
            JArray Ret_JArray = new JArray();
            string MATNR = "";
            string ZDTMES = "";
            string LGORT = "";
            string PDSL = "";
            string ZWMSPC = "";
            string MAKTX = "";
            string MATKL = "";
            string WGBEZ = "";
            string ZPCGK = "";
            string LGOBE = "";
            string ZYYSL = "";
            string ZCYSL = "";

            if (Retjson.ContainsKey("FdNumber"))
            {
                FdNumber = Retjson["FdNumber"].ToString();
            }
            if (Retjson.ContainsKey("Is600"))
            {
                Is600 = Retjson["Is600"].ToString();
            }
            if (Retjson.ContainsKey("MXB"))
            {
                Ret_JArray = (JArray)Retjson["MXB"];
            }

            // The IS_REQ block is built the same way as in PURCHASEINFORMATION, from FdNumber
            // alone.
            Dictionary<string, object> IS_REQ = this.GetIsReq("", "", "OA", "SAP", "", FdNumber, "", "");
            //请求的数据
            Dictionary<string, object> ReqFmData = new Dictionary<string, object>();
            List<Dictionary<string, object>> ItTab = new List<Dictionary<string, object>>();
          
            Dictionary<string, object> DictData = new Dictionary<string, object>();
            Dictionary<string, object> ItData = new Dictionary<string, object>();
            // There is no Ekorg split here, so ItTab ends up with exactly as many entries as MXB
            // has rows.
            for (int i = 0; i < Ret_JArray.Count; i++)
            {
                JObject ret1 = (JObject)Ret_JArray[i];
                //输入值（每行从空开始，不沿用上一行的）
                MATNR = ZDTMES = LGORT = PDSL = ZWMSPC = MAKTX = MATKL = WGBEZ = ZPCGK = LGOBE = ZYYSL = ZCYSL = "";
                { if (ret1.Property("MATNR") != null) { MATNR = ret1["MATNR"].ToString(); }; }
                { if (ret1.Property("ZDTMES") != null) { ZDTMES = ret1["ZDTMES"].ToString(); }; }
                { if (ret1.Property("LGORT") != null) { LGORT = ret1["LGORT"].ToString(); }; }
                { if (ret1.Property("PDSL") != null) { PDSL = ret1["PDSL"].ToString(); }; }
                { if (ret1.Property("ZWMSPC") != null) { ZWMSPC = ret1["ZWMSPC"].ToString(); }; }
                { if (ret1.Property("MAKTX") != null) { MAKTX = ret1["MAKTX"].ToString(); }; }
                { if (ret1.Property("MATKL") != null) { MATKL = ret1["MATKL"].ToString(); }; }
                { if (ret1.Property("WGBEZ") != null) { WGBEZ = ret1["WGBEZ"].ToString(); }; }
                { if (ret1.Property("ZPCGK") != null) { ZPCGK = ret1["ZPCGK"].ToString(); }; }
                { if (ret1.Property("LGOBE") != null) { LGOBE = ret1["LGOBE"].ToString(); }; }
                { if (ret1.Property("ZYYSL") != null) { ZYYSL = ret1["ZYYSL"].ToString(); }; }
                { if (ret1.Property("ZCYSL") != null) { ZCYSL = ret1["ZCYSL"].ToString(); }; }
         
                // A new dictionary is created for every row so that each list entry is a separate
                // object.
                ItData = new Dictionary<string, object>();
                ItData.Add("MATNR", MATNR);
                ItData.Add("ZDTMES", ZDTMES);
                ItData.Add("LGORT", LGORT);
                ItData.Add("PDSL", PDSL);
                ItData.Add("ZWMSPC", ZWMSPC);
                ItData.Add("MAKTX", MAKTX);
                ItData.Add("MATKL", MATKL);
                ItData.Add("WGBEZ", WGBEZ);
                ItData.Add("ZPCGK", ZPCGK);
                ItData.Add("LGOBE", LGOBE);
                ItData.Add("ZYYSL", ZYYSL);
                ItData.Add("ZCYSL", ZCYSL);
                ItTab.Add(ItData);
            }
           
            Dictionary<string, object> IT_DATA = new Dictionary<string, object>();
            IT_DATA.Add("item", ItTab);
            ReqFmData.Add("IS_REQ", IS_REQ);
            // Items go under LT_ITEM here, not IT_TAB, and no ET_RETURN or I_TEST_RUN is sent.
            ReqFmData.Add("LT_ITEM", IT_DATA);
            // An empty MXB skips the call, and the reply then reports IsSuccess true with an empty
            // CODE.
            if (ItTab.Count > 0)
            {
                //先调用接口
                //定义执行的函数名称
                string SAPParms = JsonConvert.SerializeObject(ReqFmData);
                string url = "";
                ReturnInfo.Add("SAPParms", SAPParms);

                Dictionary<string, string> Headers1 = new Dictionary<string, string>();
                // Only "800" selects SAPURL and its credentials; any other Is600 value uses the
                // ...Test set.
                if (Is600.Equals("800"))
                {
                    Headers1.Add("user", SAPUSER);
                    Headers1.Add("password", SAPPASSWORD);
                    url = SAPURL + "/ZPPT096";
                }
                else
                {
                    Headers1.Add("user", SAPUSERTest);
                    Headers1.Add("password", SAPPASSWORDTest);
                    url = SAPURLTest + "/ZPPT096";
                }

                string result = webhttprespone.PostWebRequest(url, SAPParms, Encoding.GetEncoding("utf-8"), Headers1);
                if (!result.StartsWith("{"))
                {
                    throw new Exception("SAP返回的信息:" + result);
                }

                JObject ReFmData = (JObject)JsonConvert.DeserializeObject(result);
                // ET_RETURN and IT_TAB are copied before the code check, so they remain in a
                // failed reply. A key missing from the response gives a null value.
                ReturnInfo.Add("EtReturn", ReFmData["ET_RETURN"]);
                ReturnInfo.Add("ItTab", ReFmData["IT_TAB"]);
                // "E" fails with the full reply in msg. "S" sets CODE to "S". Any other value
                // keeps IsSuccess true and CODE empty.
                if (((JValue)ReFmData["ES_RET"]["CODE"]).ToString().Equals("E"))
                {
                    throw new Exception("SAP返回的信息:" + result);
                }
                else if (((JValue)ReFmData["ES_RET"]["CODE"]).ToString().Equals("S"))
                {
                    code = "S";
                    IsSuccess = true; msg = "";
                }

            }

        }
        catch (Exception Ex)
        {
            // The catch sets CODE to "E" so callers can test either CODE or IsSuccess.
            code = "E";
            IsSuccess = false;
            msg = Ex.Message;
        }
        ReturnInfo.Add("IsSuccess", IsSuccess);
        ReturnInfo.Add("msg", msg);
        // Unlike PURCHASEINFORMATION, this reply also includes the CODE field.
        ReturnInfo.Add("CODE", code);
        string retStr = JsonConvert.SerializeObject(ReturnInfo);
        Context.Response.ContentEncoding = Encoding.GetEncoding("UTF-8");
        Context.Response.ContentType = "application/json; charset=utf-8";
        Context.Response.Write(retStr);
        Context.Response.End();
        return retStr;
    }

    /// <summary>
    /// Sends the request's obj value unchanged as the whole body to SAPHXURL or SAPHXURLTest plus
    /// /SETZSDT023, with no IS_REQ block and no row mapping. The reply holds Parms, SAPParms, msg
    /// and CODE but no IsSuccess, and none of the remote reply's own fields.
    /// </summary>
    [WebMethod(Description = "SETZSDT023")]
    public string SETZSDT023()
    {
        string parms = "";
        Dictionary<string, object> ReturnInfo = new Dictionary<string, object>();
        string msg = "";
        string code = "";
        Dictionary<string, string> Headers = new Dictionary<string, string>();
        DataTable RtnTable = new DataTable();
        Dictionary<string, object> ReqParms = new Dictionary<string, object>();
        try
        {
            Stream poststream = HttpContext.Current.Request.InputStream;
            Byte[] postBytes = new Byte[poststream.Length];
            poststream.Read(postBytes, 0, (Int32)poststream.Length);
            parms = System.Text.Encoding.UTF8.GetString(postBytes);
            Dictionary<string, object> Retjson = JsonConvert.DeserializeObject<Dictionary<string, object>>(parms);
            ReturnInfo.Add("Parms", parms);
            string Is600 = "";
            // This default means a request without obj still makes the call, sending "{}" as the
            // body.
            JObject obj  = new JObject();
            if (Retjson.ContainsKey("Is600"))
            {
                Is600 = Retjson["Is600"].ToString();
            }
            if (Retjson.ContainsKey("obj"))
            {
                // The cast requires obj to be a JSON object; any other JSON type throws and is
                // reported with CODE "E".
                obj = (JObject)Retjson["obj"];
            }

            string SAPParms = JsonConvert.SerializeObject(obj);
            string url = "";
            ReturnInfo.Add("SAPParms", SAPParms);

            Dictionary<string, string> Headers1 = new Dictionary<string, string>();
            // This uses the SAPHXURL base rather than SAPURL, with the same user and password
            // members as the other methods.
            if (Is600.Equals("800"))
            {
                Headers1.Add("user", SAPUSER);
                Headers1.Add("password", SAPPASSWORD);
                url = SAPHXURL + "/SETZSDT023";
            }
            else
            {
                Headers1.Add("user", SAPUSERTest);
                Headers1.Add("password", SAPPASSWORDTest);
                url = SAPHXURLTest + "/SETZSDT023";
            }

            string result = webhttprespone.PostWebRequest(url, SAPParms, Encoding.GetEncoding("utf-8"), Headers1);
            // A reply that does not start with "{" becomes CODE "E" with the raw reply text in
            // msg.
            if (!result.StartsWith("{"))
            {
                throw new Exception("SAP返回的信息:" + result);
            }
            JObject ReFmData = (JObject)JsonConvert.DeserializeObject(result);
            // Only ES_RET.CODE is read from the reply. "E" fails with the full reply in msg, "S"
            // sets CODE to "S", and any other value leaves CODE empty.
            if (((JValue)ReFmData["ES_RET"]["CODE"]).ToString().Equals("E"))
            {
                throw new Exception("SAP返回的信息:" + result);
            }
            else if (((JValue)ReFmData["ES_RET"]["CODE"]).ToString().Equals("S"))
            {
                code = "S";
                msg = "";
            }


        }
        catch (Exception Ex)
        {

            // Any exception, including a missing ES_RET, ends up as CODE "E" with the exception
            // message.
            code = "E";
            msg = Ex.Message;
        }
        ReturnInfo.Add("msg", msg);
        ReturnInfo.Add("CODE", code);
        string retStr = JsonConvert.SerializeObject(ReturnInfo);
        Context.Response.ContentEncoding = Encoding.GetEncoding("UTF-8");
        Context.Response.ContentType = "application/json; charset=utf-8";
        Context.Response.Write(retStr);
        // Response.End again sits outside the try, so its ThreadAbortException cannot overwrite
        // CODE with "E".
        Context.Response.End();
        return retStr;
    }
}
