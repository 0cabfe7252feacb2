/*
 * Reads a JSON body posted to the service, reshapes it into the request layout the remote ERP
 * expects, forwards it with webhttprespone.PostWebRequest together with a user/password
 * dictionary, and answers with a JSON envelope written straight to the response. Each ERP endpoint
 * picks the production or test connection from its Is600 field. A reply that doesn't start with
 * "{", or whose ES_RET.CODE is "E", counts as failure. Every exception is folded into IsSuccess
 * "E" plus a message. The barcode endpoints instead chain three lookups: getBarcode takes a run
 * number through GetScRcno to an order and item number, then through MesWhere to a MES remark,
 * then fetches serial numbers, retrying with shorter run numbers when none come back.
 */
using System;
using System.Collections.Generic;
using System.Web;
using System.Web.Services;
using System.Web.Services.Protocols;
using System.IO;
using System.Text;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;
using System.Data;

public partial class Service : System.Web.Services.WebService
{
    #region SAP通用接口

    /// <summary>
    /// 调用SAP接口通用
    /// Is600：是否600测试应用
    /// SapParms：传入的参数（json字符串）
    /// URL: SAP接口路劲，例：【/OA/SETZSDT023】
    /// </summary>
    /// <returns>返回值为字符串，json格式的数据</returns>
    [WebMethod(Description = "调用SAP接口（通用）")]
    public string CallSapAPI()
    {
        // sParms keeps the raw body so it can be echoed back as Parms. dicOb collects every field
        // of the reply, and each key is added at most once on any path, so Dictionary.Add never
        // meets a duplicate here.
        string sParms = "";
        Dictionary<string, object> dicOb = new Dictionary<string, object>();
        string Msg = "";
        string IsSuccess = "";
        Dictionary<string, string> dicSapJson = new Dictionary<string, string>();
        DataTable sDataTableNull = new DataTable();
        Dictionary<string, object> p = new Dictionary<string, object>();

        try
        {
            //获取页面Post传入的值
            System.IO.Stream s = System.Web.HttpContext.Current.Request.InputStream;
            // The whole request stream is read in one call into a buffer sized to its length and
            // decoded as UTF-8. An empty body deserializes to null, so the first ContainsKey below
            // throws and the call ends in the catch with IsSuccess "E".
            byte[] b = new byte[s.Length];
            s.Read(b, 0, (int)s.Length);
            sParms = System.Text.Encoding.UTF8.GetString(b);
            Dictionary<string, object> dic_p = new Dictionary<string, object>();
            //反序列化参数成字典
            dic_p = JsonConvert.DeserializeObject<Dictionary<string, object>>(sParms);
            // Parms is added right after parsing, so even a request that fails later still echoes
            // what was received.
            dicOb.Add("Parms", sParms);




            string Is600 = "";
            string strURL = "";
            string SapParms = "";
            JObject objsap = new JObject();
            // Is600 is optional; without it the test connection is chosen below.
            if (dic_p.ContainsKey("Is600"))
            {
                Is600 = dic_p["Is600"].ToString();
            }

            // URL is the only required field. Its absence throws before any remote call, so the
            // reply carries that message in Msg with IsSuccess "E".
            if (dic_p.ContainsKey("URL"))
            {
                strURL = dic_p["URL"].ToString();
            }
            else
            {
                throw new Exception("SAP接口地址必须传，例【/OA/SETZSDT023】");
            }
            // Nested JSON objects in the body come through the dictionary as JObject, which is why
            // this cast works; a string or array value here makes the cast throw.
            if (dic_p.ContainsKey("SapParmsJson"))
            {
                objsap = (JObject)dic_p["SapParmsJson"];
            }
            if (dic_p.ContainsKey("SapParms"))
            {
                SapParms = dic_p["SapParms"].ToString();
            }
            // A SapParms string shorter than two characters counts as absent, and the SapParmsJson
            // object is serialized and sent instead. For example, SapParms "" with SapParmsJson
            // {"A":1} posts {"A":1}; if both are missing, the body sent is {}.
            string strSapParms = SapParms;
            if (strSapParms.Length < 2)
            {
                strSapParms = JsonConvert.SerializeObject(objsap);
            }
            string strFullURL = "";
            // SAPParms echoes the exact payload that goes out, so a failing call can be compared
            // with its input.
            dicOb.Add("SAPParms", strSapParms);

            Dictionary<string, string> dicSapConn = new Dictionary<string, string>();
            // Only the exact string "800" selects SAPUSER, SAPPASSWORD and SAPHXURL800. Any other
            // value, including an empty or missing Is600, falls to the Test credentials and
            // SAPURLTest600. The caller's URL is appended to the chosen base unchanged.
            if (Is600.Equals("800"))
            {
                dicSapConn.Add("user", SAPUSER);
                dicSapConn.Add("password", SAPPASSWORD);
                strFullURL = SAPHXURL800 + strURL;
            }
            else
            {
                dicSapConn.Add("user", SAPUSERTest);
                dicSapConn.Add("password", SAPPASSWORDTest);
                strFullURL = SAPURLTest600 + strURL;
            }


            // PostWebRequest gets the full URL, the payload encoded as UTF-8 and the credential
            // dictionary; its text reply is first judged only by its leading character.
            string strResultJson = webhttprespone.PostWebRequest(strFullURL, strSapParms, Encoding.GetEncoding("utf-8"), dicSapConn);

            // Any reply not starting with "{", such as plain text or an empty string, is reported
            // verbatim in Msg instead of being parsed.
            if (!strResultJson.StartsWith("{"))
            {
                throw new Exception("SAP返回的信息:" + strResultJson);
            }
            // Both the raw reply text and the parsed object are returned, so callers get the full
            // reply whatever its code.
            dicOb.Add("SapResultJson", strResultJson);
            JObject joResult = (JObject)JsonConvert.DeserializeObject(strResultJson);
            dicOb.Add("SapResult", joResult);
            // ES_RET.CODE decides the outcome: "E" throws with the whole reply text, "S" marks
            // success, and any other code leaves IsSuccess and Msg empty. A reply without ES_RET
            // makes the indexer chain throw a NullReferenceException, which also ends in the
            // catch.
            if (joResult["ES_RET"]["CODE"].ToString().Equals("E"))
            {
                throw new Exception("SAP返回的信息:" + strResultJson);
            }
            if (joResult["ES_RET"]["CODE"].ToString().Equals("S"))
            {
                IsSuccess = "S";
                Msg = "";
            }
        }
        catch (Exception ex)
        {
            // Every failure lands here, whether from parsing, a missing field or the remote reply;
            // Msg holds only the exception text.
            IsSuccess = "E";
            Msg = ex.Message;
        }


        // Msg and IsSuccess are added after the try, so they are present in every reply,
        // successful or not.
        dicOb.Add("Msg", Msg);
        dicOb.Add("IsSuccess", IsSuccess);






        string  strResultJsonReturn = JsonConvert.SerializeObject(dicOb);
        // The JSON is written to the response directly, and Response.End stops processing after
        // it. Callers therefore receive this raw JSON rather than a framework-wrapped return
        // value.
        Context.Response.ContentEncoding = System.Text.Encoding.GetEncoding("UTF-8");
        Context.Response.ContentType = "application/json; charset=utf-8";
        Context.Response.Write(strResultJsonReturn);
        Context.Response.End();

        return strResultJsonReturn;

    }




    #endregion



    #region MES
    

    /// <summary>
    /// 调用SAP接口（FLOWSHEETPOST） ZMMFU_MES_003
    /// </summary>
    /// <returns></returns>
    [WebMethod(Description = "FLOWSHEETPOST---> ZMMFU_MES_003")]
    public string FLOWSHEETPOST()
    {

        string sParms = "";
        Dictionary<string, object> dicOb = new Dictionary<string, object>();
        string Msg = "";
        string IsSuccess = "";

        Dictionary<string, string> dicSapJson = new Dictionary<string, string>();
        DataTable sDataTableNull = new DataTable();
        Dictionary<string, object> p = new Dictionary<string, object>();

        try
        {
            //获取页面Post传入的值
            System.IO.Stream s = System.Web.HttpContext.Current.Request.InputStream;
            byte[] b = new byte[s.Length];
            s.Read(b, 0, (int)s.Length);
            sParms = System.Text.Encoding.UTF8.GetString(b);
            Dictionary<string, object> dic_p = new Dictionary<string, object>();
            //反序列化参数成字典
            dic_p = JsonConvert.DeserializeObject<Dictionary<string, object>>(sParms);
            dicOb.Add("Parms", sParms);




            string Is600 = "";
            // The endpoint path is fixed for this method; only the connection choice comes from
            // the body.
            string strURL = "/MES/FLOWSHEETPOST";
            JObject SapParms = new JObject();
            if (dic_p.ContainsKey("Is600"))
            {
                Is600 = dic_p["Is600"].ToString();
            }

            // Unlike CallSapAPI, SapParms must be a JSON object here, not a string; a string value
            // makes the cast throw.
            if (dic_p.ContainsKey("SapParms"))
            {
                SapParms = (JObject)dic_p["SapParms"];
            }

            // When IT_DETAIL exists, every row in IT_DETAIL.item gets CANUM set to its 1-based
            // position as a string, overwriting any value the caller sent: three rows become "1",
            // "2", "3". An IT_DETAIL without an item array makes the JArray cast fail, and the
            // call ends in the catch.
            if (SapParms.Property("IT_DETAIL") != null)
            {                
                for (int i = 0; i < ((JArray)SapParms["IT_DETAIL"]["item"]).Count; i++)
                {
                    if (((JObject)((JArray)SapParms["IT_DETAIL"]["item"])[i]).Property("CANUM") != null)
                    {
                        ((JObject)((JArray)SapParms["IT_DETAIL"]["item"])[i])["CANUM"] = (i+1).ToString();
                    }
                    else
                    {
                        ((JObject)((JArray)SapParms["IT_DETAIL"]["item"])[i]).Add("CANUM", (i + 1).ToString());
                    }
                }
            }


            // The payload is serialized after renumbering, so both the posted body and the echoed
            // SAPParms carry the new CANUM values.
            string SapParmsTemp = JsonConvert.SerializeObject(SapParms);


            string strFullURL = "";
            dicOb.Add("SAPParms", SapParmsTemp);

            Dictionary<string, string> dicSapConn = new Dictionary<string, string>();
            // Same connection rule as CallSapAPI: "800" selects production, anything else the test
            // set.
            if (Is600.Equals("800"))
            {
                dicSapConn.Add("user", SAPUSER);
                dicSapConn.Add("password", SAPPASSWORD);
                strFullURL = SAPHXURL800 + strURL;
            }
            else
            {
                dicSapConn.Add("user", SAPUSERTest);
                dicSapConn.Add("password", SAPPASSWORDTest);
                strFullURL = SAPURLTest600 + strURL;
            }


            string strResultJson = webhttprespone.PostWebRequest(strFullURL, SapParmsTemp, Encoding.GetEncoding("utf-8"), dicSapConn);

            if (!strResultJson.StartsWith("{"))
            {
                throw new Exception("SAP返回的信息:" + strResultJson);
            }

            // Unlike CallSapAPI, the raw reply text isn't echoed; only the parsed SapResult is.
            JObject joResult = (JObject)JsonConvert.DeserializeObject(strResultJson);
            dicOb.Add("SapResult", joResult);
            // On "E" only ES_RET.MSG goes into the message, not the whole reply. Codes other than
            // "E" and "S" leave IsSuccess empty.
            if (joResult["ES_RET"]["CODE"].ToString().Equals("E"))
            {
                throw new Exception("SAP返回的信息:" + joResult["ES_RET"]["MSG"]);
            }
            if (joResult["ES_RET"]["CODE"].ToString().Equals("S"))
            {
                IsSuccess = "S";
                Msg = "";
            }
        }
        catch (Exception ex)
        {
            IsSuccess = "E";
            Msg = ex.Message;
        }

        dicOb.Add("Msg", Msg);
        dicOb.Add("IsSuccess", IsSuccess);

        string strResultJsonReturn = JsonConvert.SerializeObject(dicOb);
        Context.Response.ContentEncoding = System.Text.Encoding.GetEncoding("UTF-8");
        Context.Response.ContentType = "application/json; charset=utf-8";
        Context.Response.Write(strResultJsonReturn);
        Context.Response.End();
        return strResultJsonReturn;

    }


    #endregion MES

    #region 资产主数据修改

    /// <summary>
    /// 资产主数据修改 ZFIFU_OA_003  AssetsChange
    /// </summary>
    /// <returns></returns>
    [WebMethod(Description = "资产主数据修改 ZFIFU_OA_003  AssetsChange")]
    public string AssetsChangeNew()
    {
        // URL is built once, before the loop. i counts processed rows so messages can name the
        // row, and it stays 0 if a failure comes before the first row.
        string URL = "";
        string sParms = "";

        string Warn = "";
        // IsSuccess starts as "S", so an empty or missing Item list produces success with no
        // remote call at all.
        string IsSuccess = "S";
        int i = 0;
        List<JObject> JResultList = new List<JObject>();
        Dictionary<string, object> dicOb = new Dictionary<string, object>();

        try
        {
            System.IO.Stream s = System.Web.HttpContext.Current.Request.InputStream;
            byte[] b = new byte[s.Length];
            s.Read(b, 0, (int)s.Length);
            sParms = System.Text.Encoding.UTF8.GetString(b);

            Dictionary<string, object> dicinput = JsonConvert.DeserializeObject<Dictionary<string, object>>(sParms);
            dicOb.Add("Parms", sParms);

            string Is600 = "";
            string I_TEST_RUN = "";
            // is_req and I_TEST_RUN are shared by every row; only IS_DATA changes from one request
            // to the next.
            JObject is_req = new JObject();
            JArray Item = new JArray();

            if (dicinput.ContainsKey("I_TEST_RUN"))
            {
                I_TEST_RUN = dicinput["I_TEST_RUN"].ToString();
            }
            if (dicinput.ContainsKey("Is600"))
            {
                Is600 = dicinput["Is600"].ToString();
            }
            if (dicinput.ContainsKey("is_req"))
            {
                is_req = (JObject)dicinput["is_req"];
            }
            // Item must be a JSON array of objects. The foreach casts each element to JObject, so
            // a non-object element throws.
            if (dicinput.ContainsKey("Item"))
            {
                Item = (JArray)dicinput["Item"];
            }

            Dictionary<string, string> dicSapConn = new Dictionary<string, string>();
            if (Is600 == "800")
            {
                dicSapConn.Add("user", SAPUSER);
                dicSapConn.Add("password", SAPPASSWORD);
                URL = SAPHXURL800 + "/OA/ASSETSCHANGE";
            }
            else
            {
                dicSapConn.Add("user", SAPUSERTest);
                dicSapConn.Add("password", SAPPASSWORDTest);
                URL = SAPURLTest600 + "/OA/ASSETSCHANGE";
            }

            // Each item is posted separately and in order as {IS_DATA: item, IS_REQ: is_req,
            // I_TEST_RUN: flag}. Rows already posted are not undone when a later one fails.
            foreach (JObject obj in Item)
            {

                i += 1;
                Dictionary<string, object> SapRoot = new Dictionary<string, object>();

                SapRoot.Add("IS_DATA", obj);
                SapRoot.Add("IS_REQ", is_req);
                SapRoot.Add("I_TEST_RUN", I_TEST_RUN);

                string sp = JsonConvert.SerializeObject(SapRoot);

                string strStringReturn = webhttprespone.PostWebRequest(URL, sp, Encoding.GetEncoding("utf-8"), dicSapConn);

                if (!strStringReturn.StartsWith("{"))
                {
                    throw new Exception("SAP返回的信息:" + strStringReturn);
                }

                JObject joResult = (JObject)JsonConvert.DeserializeObject(strStringReturn);
                // The reply is stored before its code is checked, so SapResult includes the
                // failing reply as well as all earlier ones.
                JResultList.Add(joResult);


                // Code "E" aborts the loop, and the remaining rows are not sent. Any other code
                // besides "S" only marks the call failed, appends a warning and moves on. For
                // example, if rows reply S, W, E, S, then row 2 adds a warning and row 3 throws.
                // Warn then holds entries for rows 2 and 3, and row 4 is never sent.
                if (joResult["ES_RET"]["CODE"].ToString().Equals("E"))
                {
                    throw new Exception("SAP返回的信息:" + joResult["ES_RET"]["MSG"]);
                }
                if (!joResult["ES_RET"]["CODE"].ToString().Equals("S"))
                {
                    IsSuccess = "E";
                    Warn = Warn + ",第" + i + "行写入SAP报错信息：" + joResult["ES_RET"]["MSG"].ToString();
                }

            }

        }

        catch (Exception ex)
        {
            // The row number in the message is the current i, the row being processed when the
            // exception occurred. Each entry starts with a comma, so a non-empty Warn always
            // begins with one.
            IsSuccess = "E";
            Warn = Warn + ",第" + i + "行写入SAP报错信息：" + ex.Message.ToString();
        }

        // Unlike the other endpoints, Msg here is the accumulated warning text, and SapResult is
        // the list of replies received so far.
        dicOb.Add("SapResult", JResultList);
        dicOb.Add("Msg", Warn);
        dicOb.Add("IsSuccess", IsSuccess);


        string strout = JsonConvert.SerializeObject(dicOb);
        Context.Response.ContentEncoding = System.Text.Encoding.GetEncoding("UTF-8");
        Context.Response.ContentType = "application/json; charset=utf-8";
        Context.Response.Write(strout);
        Context.Response.End();

        return strout;

    }


    #endregion


    /// <summary>
    /// 调用SAP接口（MATERIALPRICEQUERY） ZMMFU_OA_013
    /// </summary>
    /// <returns></returns>
    [WebMethod(Description = "调用SAP接口（MATERIALPRICEQUERY） ZMMFU_OA_013")]
    public string MATERIALPRICEQUERYNEW()
    {

        string sParms = "";
        Dictionary<string, object> dicOb = new Dictionary<string, object>();
        string Msg = "";
        string IsSuccess = "";
        // ZSQJG and ZZDJG stay empty unless the whole call succeeds, because they are only set at
        // the end of the try.
        string ZSQJG = "";
        string ZZDJG = "";
        Dictionary<string, string> dicSapJson = new Dictionary<string, string>();
        DataTable sDataTableNull = new DataTable();
        Dictionary<string, object> p = new Dictionary<string, object>();

        try
        {
            //获取页面Post传入的值
            System.IO.Stream s = System.Web.HttpContext.Current.Request.InputStream;
            byte[] b = new byte[s.Length];
            s.Read(b, 0, (int)s.Length);
            sParms = System.Text.Encoding.UTF8.GetString(b);
            Dictionary<string, object> dic_p = new Dictionary<string, object>();
            //反序列化参数成字典
            dic_p = JsonConvert.DeserializeObject<Dictionary<string, object>>(sParms);
            dicOb.Add("Parms", sParms);


            string Is600 = "";
            string strURL = "";
            JObject objsap = new JObject();

            // The endpoint path is fixed; Is600 still chooses production or test below.
            strURL = "/OA/MATERIALPRICEQUERY";


            if (dic_p.ContainsKey("Is600"))
            {
                Is600 = dic_p["Is600"].ToString();
            }

            if (dic_p.ContainsKey("SapParmsJson"))
            {
                objsap = (JObject)dic_p["SapParmsJson"];
            }


            Dictionary<string, object> dicSapRoot = new Dictionary<string, object>();

            // IS_REQ is copied through unchanged when present; without it the payload carries only
            // IT_DATA.
            if (objsap.Property("IS_REQ") != null)
            {
                dicSapRoot.Add("IS_REQ", objsap["IS_REQ"]);
            }
            List<Dictionary<string, object>> List_dicSapPara = new List<Dictionary<string, object>>();
            // Each input row in IT_DATA.item is expanded once per EKORG value separated by ';',
            // copying the other seven fields. A row with EKORG "A;B" becomes two rows identical
            // except for EKORG, and a trailing ';' adds a row with an empty EKORG. Rows without
            // EKORG are dropped. A row missing any other field makes ToString on the null token
            // throw, which fails the whole call.
            if (objsap.Property("IT_DATA") != null)
            {
                JObject obj = (JObject)objsap["IT_DATA"];
                if (obj.Property("item") != null)
                {
                    JArray arrins = (JArray)obj["item"];
                    foreach (JObject objin in arrins)
                    {
                        if (objin.Property("EKORG") != null)
                        {
                            string ekorg  = objin["EKORG"].ToString();
                            string[] arr = ekorg.Split(';');
                            foreach (string str in arr)
                            {
                                Dictionary<string, object> dic_p1 = new Dictionary<string, object>();
                                dic_p1.Add("EKORG", str);
                                dic_p1.Add("LIFNR", objin["LIFNR"].ToString());
                                dic_p1.Add("WERKS", objin["WERKS"].ToString());
                                dic_p1.Add("MATNR", objin["MATNR"].ToString());
                                dic_p1.Add("DATBI", objin["DATBI"].ToString());
                                dic_p1.Add("ESOKZ", objin["ESOKZ"].ToString());
                                dic_p1.Add("ZSQJG", objin["ZSQJG"].ToString());
                                dic_p1.Add("ZZDJG", objin["ZZDJG"].ToString());
                                List_dicSapPara.Add(dic_p1);
                            }
                               
                        }

                       
                       
                    }
                }
            }

            // IT_DATA is always sent, with an empty item list when the input had no usable rows.
            Dictionary<string, object> dicSapT = new Dictionary<string, object>();
            dicSapT.Add("item", List_dicSapPara);
            dicSapRoot.Add("IT_DATA", dicSapT);


            string SapParmsTemp = JsonConvert.SerializeObject(dicSapRoot);


            string strFullURL = "";
            dicOb.Add("SAPParms", SapParmsTemp);

            Dictionary<string, string> dicSapConn = new Dictionary<string, string>();
            // Same connection rule as the other ERP calls: "800" selects production, anything else
            // the test set.
            if (Is600.Equals("800"))
            {
                dicSapConn.Add("user", SAPUSER);
                dicSapConn.Add("password", SAPPASSWORD);
                strFullURL = SAPHXURL800 + strURL;
            }
            else
            {
                dicSapConn.Add("user", SAPUSERTest);
                dicSapConn.Add("password", SAPPASSWORDTest);
                strFullURL = SAPURLTest600 + strURL;
            }


            string strResultJson = webhttprespone.PostWebRequest(strFullURL, SapParmsTemp, Encoding.GetEncoding("utf-8"), dicSapConn);

            if (!strResultJson.StartsWith("{"))
            {
                throw new Exception("SAP返回的信息:" + strResultJson);
            }
            dicOb.Add("SapResultJson", strResultJson);
            JObject joResult = (JObject)JsonConvert.DeserializeObject(strResultJson);
            // "E" throws with ES_RET.MSG, and only "S" sets IsSuccess; in both cases the price
            // scan below runs only if nothing threw.
            if (joResult["ES_RET"]["CODE"].ToString().Equals("E"))
            {
                throw new Exception("SAP返回的信息:" + joResult["ES_RET"]["MSG"]);
            }
            if (joResult["ES_RET"]["CODE"].ToString().Equals("S"))
            {
                IsSuccess = "S";
                Msg = "";
            }

            //IT_DATA  item EKORG  LIFNR WERKS MATNR DATBI ESOKZ 
            //ZSQJG 
            //ZZDJG
            double dZSQJG = 0;
            double dZZDJG = 0;
            // From the reply's IT_DATA.item rows, the method keeps the smallest nonzero ZSQJG and,
            // separately, the smallest nonzero ZZDJG. A running value of 0 is replaced by the next
            // parsed number; after that, only smaller nonzero numbers replace it, and text that
            // doesn't parse is skipped. For ZSQJG values "0", "12.5", "abc", "10", the steps are
            // 0, 12.5, 12.5, 10, giving "10". If nothing parses or every value is 0, the result is
            // "0".
            if (joResult.Property("IT_DATA") != null)
            {
                JObject itdata = (JObject)joResult["IT_DATA"];
                if (itdata.Property("item") != null)
                {
                    JArray arrins = (JArray)itdata["item"];
                    foreach (JObject objin in arrins)
                    {
                        double tem = 0;
                        // A reply row lacking ZSQJG or ZZDJG makes ToString on the null token
                        // throw, so the prices are lost and IsSuccess becomes "E".
                        string zsqjg = objin["ZSQJG"].ToString();
                        if (double.TryParse(zsqjg, out tem))
                        {
                            if (dZSQJG == 0)
                            {
                                dZSQJG = tem;
                            }
                            else
                            {
                                if (dZSQJG > tem&&tem!=0)
                                {
                                    dZSQJG = tem;
                                }
                            }
                           
                        }

                        tem = 0;
                        string zzdjg = objin["ZZDJG"].ToString();
                        if (double.TryParse(zzdjg, out tem))
                        {
                            if (dZZDJG == 0)
                            {
                                dZZDJG = tem;
                            }
                            else
                            {
                                if (dZZDJG > tem&&tem!=0)
                                {
                                    dZZDJG = tem;
                                }
                            }

                        }
                    }
                }
            }

            // double.ToString uses the server's current culture, so the decimal separator in the
            // returned strings follows that setting.
            ZSQJG = dZSQJG.ToString();
            ZZDJG = dZZDJG.ToString();
        }
        catch (Exception ex)
        {
            IsSuccess = "E";
            Msg = ex.Message;
        }


        dicOb.Add("Msg", Msg);
        dicOb.Add("IsSuccess", IsSuccess);
        // The two lowest prices are returned as top-level fields next to the raw reply text.
        dicOb.Add("ZSQJG", ZSQJG);
        dicOb.Add("ZZDJG", ZZDJG);





        string strResultJsonReturn = JsonConvert.SerializeObject(dicOb);
        Context.Response.ContentEncoding = System.Text.Encoding.GetEncoding("UTF-8");
        Context.Response.ContentType = "application/json; charset=utf-8";
        Context.Response.Write(strResultJsonReturn);
        Context.Response.End();

        return strResultJsonReturn;

    }


    #region 获取PSN码

    /// <summary>
    /// 获取条码PSN
    /// </summary>
    /// <returns></returns>
    [WebMethod]
    public string GetBarcodeSN()
    {
        string sParms = "";
        Dictionary<string, object> dicOb = new Dictionary<string, object>();
       
        try
        {
            //获取页面Post传入的值
            System.IO.Stream s = System.Web.HttpContext.Current.Request.InputStream;
            byte[] b = new byte[s.Length];
            s.Read(b, 0, (int)s.Length);
            sParms = System.Text.Encoding.UTF8.GetString(b);
            Dictionary<string, object> dic_p = new Dictionary<string, object>();
            //反序列化参数成字典
            dic_p = JsonConvert.DeserializeObject<Dictionary<string, object>>(sParms);
            dicOb.Add("Parms", sParms);


            // sc_rcno is required; a missing key throws, and the catch builds the reply on the
            // dicOb that still holds Parms.
            string sc_rcno = dic_p["sc_rcno"].ToString();

            // getBarcode returns a new dictionary that replaces dicOb, so a successful reply no
            // longer contains the Parms echo. The run number is passed twice so that the original
            // is kept for FlowId and Inventserialid, while the first argument may be shortened by
            // retries.
            dicOb=getBarcode(sc_rcno, sc_rcno);

        }
        catch (Exception ex)
        {
            // This branch only runs when reading or parsing the body fails, because getBarcode
            // catches its own errors. barcode is an empty DataTable, so the field exists in every
            // reply.
            dicOb.Add("IsSuccess", false);
            dicOb.Add("msg", ex.Message);
            dicOb.Add("barcode", new DataTable());
        }
    



        string strResultJsonReturn = JsonConvert.SerializeObject(dicOb);
        Context.Response.ContentEncoding = System.Text.Encoding.GetEncoding("UTF-8");
        Context.Response.ContentType = "application/json; charset=utf-8";
        Context.Response.Write(strResultJsonReturn);
        Context.Response.End();

        return strResultJsonReturn;

    }

    /// <summary>
    /// Builds barcode records for a run number. The PR02 lookup supplies the order and item number,
    /// the MES header of that order supplies a three-character type code, and the serial-number
    /// service supplies the rows. When no serials exist and the number contains '-', it retries
    /// with the part before the last '-': "R1-2-3", then "R1-2", then "R1". Throughout, sc_frcno
    /// keeps the original number for the records. Errors are returned as IsSuccess false with an
    /// empty barcode table.
    /// </summary>
    public Dictionary<string, object> getBarcode(string sc_rcno, string sc_frcno)
    {
        Dictionary<string, object> dicOb = new Dictionary<string, object>();
        String sc_odno = "";
        String el_no = "";
        String bdcode = "";
        List<Dictionary<string, object>> barcode = new List<Dictionary<string, object>>();
        try
        {
            Dictionary<string, object> SapRoot = new Dictionary<string, object>();

            // The request header fields are sent empty, and IS_PARA is a one-element list holding
            // the current run number.
            Dictionary<string, object> IS_REQ  = new Dictionary<string, object>();
            IS_REQ.Add("USERID", "");
            IS_REQ.Add("MACIP", "");
            IS_REQ.Add("MAC", "");
            IS_REQ.Add("MANAME", "");
            Dictionary<string, object> dicParms = new Dictionary<string, object>();
            List<Dictionary<string, object>> arrParms = new List<Dictionary<string, object>>();
            Dictionary<string, object> dicParmsitem = new Dictionary<string, object>();
            dicParmsitem.Add("sc_rcno", sc_rcno);
            arrParms.Add(dicParmsitem);
            SapRoot.Add("IS_REQ", IS_REQ);
            SapRoot.Add("IS_PARA", arrParms);

            // GetScRcno returns the dt_pr02h rows, and only the first supplies sc_odno and el_no.
            // With no rows, both stay empty and the MES lookup runs with an empty order number.
            JArray pr_rcno = GetScRcno("http://192.168.130.198:81/api/SAPImport/GetPR02ByScRcno", JsonConvert.SerializeObject(SapRoot), "dt_pr02h");  
            if (pr_rcno.Count > 0) {
                sc_odno = pr_rcno[0]["sc_odno"].ToString();
                el_no = pr_rcno[0]["el_no"].ToString();
            }
            // The anonymous object serializes to {"sc_odno":"..."}, which MesWhere embeds as the
            // whereClause string. The MES request is passed as the text dataJson= followed by that
            // JSON.
            var whr = new { sc_odno };
            var se = JsonConvert.SerializeObject(MesWhere(JsonConvert.SerializeObject(whr)));
            var mesResult = (JObject)JsonConvert.DeserializeObject(WebServiceProxy.WebServiceApp("http://192.168.130.198:81/PR01WebService.asmx/GetDataH", "dataJson=" + se), typeof(JObject));

            // A MES reply with IsSuccess false throws with the query sent and its ErrorMsg; a
            // reply lacking IsSuccess makes the bool cast throw instead.
            if (!(bool)mesResult["IsSuccess"]) { throw new Exception(
                "MES:数据错误，http://192.168.130.198:81/PR01WebService.asmx/GetDataH:"
                +se
                +mesResult["ErrorMsg"].ToString()); }


            // bdcode is el_no followed by the first three characters of the first row's Remk, so
            // el_no "E10" and Remk "ABCD" give "E10ABC". A shorter Remk, or no rows at all, leaves
            // bdcode empty, which becomes an empty ItemId.
            JArray mesRow = (JArray)mesResult["Data"];
            if (mesRow.Count > 0) {
                string bo_type = mesRow[0]["Remk"].ToString();
                if (bo_type.Length >=3)
                {
                    bo_type = bo_type.Substring(0, 3);
                    bdcode =
                        el_no +
                        bo_type;
                }
               
            }

            {
                // The serial-number query sends only rcno, with boSno and elSno blank. The reply
                // must contain data.snoList, or the casts below throw.
                Dictionary<string, object> data = new Dictionary<string, object>();
                data.Add("rcno", sc_rcno);
                data.Add("boSno", "");
                data.Add("elSno", "");
                 Dictionary<string, object> rootData = new Dictionary<string, object>();
                rootData.Add("data", data);

                string param = JsonConvert.SerializeObject(rootData);

                 string url = "http://192.168.130.46:10010/HBASE/api/rest_j/v1/snoBaseInfo";

                string strSnoBaseInfo = WebServiceProxy.WebServiceApp(url, "", param);
                JObject joResult = (JObject)JsonConvert.DeserializeObject(strSnoBaseInfo, typeof(JObject));
                JObject objData = (JObject)joResult["data"];
                JArray snoList = (JArray)objData["snoList"];
                int? itemId = -1;
                if (snoList.Count > 0)
                {
                    // Each serial row becomes one record: BarSn from el_sno, CreateTime from
                    // wi_date reformatted as yyyy-MM-dd HH:mm:ss, and PnlNum from bo_sno as an
                    // integer. Every record gets the same order, item code and original run
                    // number. An unparsable date or panel number throws, and the whole result
                    // becomes the error reply.
                    foreach (JObject objRoot in snoList)
                    {
                        Dictionary<string, object> barcodeChild = new Dictionary<string, object>();
                        barcodeChild.Add("BarSn", objRoot["el_sno"].ToString());
                        barcodeChild.Add("CreateTime",Convert.ToDateTime(objRoot["wi_date"].ToString()).ToString("yyyy-MM-dd HH:mm:ss"));
                        barcodeChild.Add("CreateUser", "ERP");
                        barcodeChild.Add("FlowId", sc_frcno);
                        barcodeChild.Add("Inventserialid", sc_frcno);
                        barcodeChild.Add("ItemId", bdcode);
                        barcodeChild.Add("PnlNum", Convert.ToInt32(objRoot["bo_sno"].ToString()));
                        barcodeChild.Add("ProdId", sc_odno);
                        barcode.Add(barcodeChild);
                    }
                    
                    dicOb.Add("IsSuccess", true);
                    dicOb.Add("msg", "");
                    dicOb.Add("barcode", barcode);

                }
                else
                {
                    // A retry repeats all three lookups with the shorter number, so each level
                    // costs three remote calls. Recursion stops when no '-' remains, and the reply
                    // is then the not-found message with an empty table.
                    if (sc_rcno.Contains("-"))
                    {
                        sc_rcno = sc_rcno.Substring(0, sc_rcno.LastIndexOf("-"));

                        dicOb = getBarcode(sc_rcno, sc_frcno);
                    }
                    else
                    {
                        dicOb.Add("IsSuccess", false);
                        dicOb.Add("msg", "没找到二维码");
                        dicOb.Add("barcode", new DataTable());
                    }
                    
                }


            }

        }
        catch (Exception ex)
        {
            // dicOb is still empty whenever this runs, because the success keys are added only
            // after the loop that can throw, so these Adds can't collide.
            dicOb.Add("IsSuccess", false);
            dicOb.Add("msg", ex.Message);
            dicOb.Add("barcode", new DataTable());
        }

        return dicOb;
    }



    #region Help

    /// <summary>
    /// Posts data to url and expects a JSON object with a boolean IsSuccess and a DicResult object;
    /// it returns DicResult[key] as an array. IsSuccess false throws with ErrorMsg, so callers only
    /// see successful results. A key absent from DicResult yields null rather than an exception
    /// here.
    /// </summary>
    public JArray GetScRcno(string url, string data, string key)
    {
        var res = JsonConvert.DeserializeObject<Dictionary<string, object>>
            (WebServiceProxy.WebServiceApp(url, "", data));
        if (!(bool)res["IsSuccess"])
        {
            throw new Exception(res["ErrorMsg"].ToString());
        }
        var DicResult = (JObject)res["DicResult"];
        var result = (JArray)DicResult[key];

        return result;
    }
    /// <summary>
    /// Builds the two-element parameter list the MES query takes. The first element is a header
    /// with blank USERID, MACIP, MAC and MANAME; the second is the query, with the given
    /// whereClause, an empty orderBy, start "1" and pageLength "0". The where clause is a string,
    /// so it ends up as quoted JSON inside the outer list.
    /// </summary>
    public List<Dictionary<string, object>> MesWhere(string keyValuesWhere)
    {
        Dictionary<string, object> FirstRoot = new Dictionary<string, object>();
        FirstRoot.Add("USERID", "");
        FirstRoot.Add("MACIP", "");
        FirstRoot.Add("MAC", "");
        FirstRoot.Add("MANAME", "");
        List<Dictionary<string, object>> MesParms = new List<Dictionary<string, object>>();
        MesParms.Add(FirstRoot);
        Dictionary<string, object> MesParms2 = new Dictionary<string, object>();
        MesParms2.Add("whereClause", keyValuesWhere);
        MesParms2.Add("orderBy", "");
        MesParms2.Add("start", "1");
        MesParms2.Add("pageLength", "0");
        MesParms.Add(MesParms2);
        return MesParms;
    }
    #endregion

    #endregion


}
