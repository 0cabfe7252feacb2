/*
 * Turns a JSON request body into an accounting-voucher payload, posts it over HTTP and writes a
 * JSON status reply. Each web method reads the raw body and copies known keys into local strings.
 * It then builds IT_HEAD with one header row and IT_ITEM from rows made by AddObject, and wraps
 * both with IS_REQ and I_TEST_RUN. Is600 picks one of two user, password and URL sets before
 * webhttprespone.PostWebRequest sends the payload to the ACCOUNTVOUCHERS path. The reply's
 * ES_RET.CODE decides between an error message and a voucher number stored in FYPZ or FKPZ, and
 * every outcome, failures included, goes back to the caller as JSON.
 */
using Microsoft.Dynamics.BusinessConnectorNet;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;
using System;
using System.Collections.Generic;
using System.Data;
using System.IO;
using System.Text;
using System.Web;
using System.Web.UI;
using System.Web.Services;
using System.Web.UI.WebControls;
using System.Security.Cryptography;


public partial class Service : System.Web.Services.WebService
{
    /// <summary>
    /// Takes no parameters and reads the request body itself, so callers post raw JSON; the reply
    /// is written straight to the response rather than through the web-service serializer.
    /// </summary>
    [WebMethod(Description = "PA1/PA2")]
    public string ACCOUNTVOUCHERS()
    {
        // Holds the serialized payload; it is echoed back so the caller can see exactly what was
        // posted.
        string SAPParms = "";
        string Parms = "";
        // Reply object: Parms and SAPParms are added only once they exist, while IsSuccess, FYPZ,
        // FKPZ and msg are always added after the try block.
        Dictionary<string, object> Returnobj = new Dictionary<string, object>();
        Boolean IsSuccess = true;
        string msg = "";


        Dictionary<string, string> Provider = new Dictionary<string, string>();
        DataTable ErrorMsgdt = new DataTable();

        // Only the exact string "800" selects SAPUSER, SAPPASSWORD and SAPURL; any other value
        // selects the *Test members.
        string Is600 = "800";

        string Fd_Number = "";
        string I_TEST_RUN = "";
        string BUKRS = "";
        string BLART = "";
        string BLDAT = "";
        string GJAHR = "";
        string MONAT = "";
        string WAERS = "";
        string KURSF = "";
        string BKTXT = "";
        string USNAM = "";
        string SKR = "";
        string LIFNR = "";
        string HKONT = "";
        string HKONTNEW = "";
        string WRBTR = "";
        string PRCTR = "";
        string HBKID = "";
        string HKTID = "";
        string RSTGR = "";
        string SGTXT = "";
        string VBUND = "";
        string VBUNDV = "";
        // KOSTL through SJFYR, with HKONTV and DMBTR, hold per-row MXB values; they are declared
        // outside the loop, so a row missing a key reuses the previous row's value.
        string KOSTL = "";
        string MDD = "";
        string FPLX = "";
        string SJFYR = "";
        string SFJE = "";
        string SE = "";
        string SY = "";
        string DMBTR = "";
        string HKONTV = "";
        // FYPZ and FKPZ stay empty unless the reply code is S and ET_MSG has at least one row.
        string FYPZ = "";
        string FKPZ = "";
        JArray MXB = new JArray();
        Dictionary<string, object> SAPParmsDic = new Dictionary<string, object>();
        try
        {
            // The whole body is read into one buffer sized by the stream length and decoded as
            // UTF-8.
            System.IO.Stream s = System.Web.HttpContext.Current.Request.InputStream;
            byte[] Buffer = new byte[s.Length];
            s.Read(Buffer, 0, (int)s.Length);
            Parms = System.Text.Encoding.UTF8.GetString(Buffer);

            // Malformed JSON throws here and ends in the catch, so Parms is not echoed. Nested
            // arrays come back as Json.NET tokens, which lets MXB be cast to JArray later.
            Dictionary<string, object> dicjson = (Dictionary<string, object>)JsonConvert.DeserializeObject(Parms, typeof(Dictionary<string, object>));
            Returnobj.Add("Parms", Parms);

            // Fd_Number is the only required key; every other field keeps its default (mostly
            // empty) when absent.
            if (dicjson.ContainsKey("Fd_Number"))
            {
                Fd_Number = dicjson["Fd_Number"].ToString();
            }
            else
            {
                throw new Exception("没传录OA单号");
            }

            if (dicjson.ContainsKey("I_TEST_RUN"))
            {
                I_TEST_RUN = dicjson["I_TEST_RUN"].ToString();
            }

            if (dicjson.ContainsKey("BUKRS"))
            {
                BUKRS = dicjson["BUKRS"].ToString();
            }

            if (dicjson.ContainsKey("BLART"))
            {
                BLART = dicjson["BLART"].ToString();
            }

            if (dicjson.ContainsKey("BLDAT"))
            {
                BLDAT = dicjson["BLDAT"].ToString();
            }


            if (dicjson.ContainsKey("WAERS"))
            {
                WAERS = dicjson["WAERS"].ToString();
            }


            if (dicjson.ContainsKey("KURSF"))
            {
                KURSF = dicjson["KURSF"].ToString();
            }


            if (dicjson.ContainsKey("BKTXT"))
            {
                BKTXT = dicjson["BKTXT"].ToString();
            }


            if (dicjson.ContainsKey("USNAM"))
            {
                USNAM = dicjson["USNAM"].ToString();
            }


            if (dicjson.ContainsKey("SKR"))
            {
                SKR = dicjson["SKR"].ToString();
            }


            if (dicjson.ContainsKey("LIFNR"))
            {
                LIFNR = dicjson["LIFNR"].ToString();
            }


            if (dicjson.ContainsKey("HKONT"))
            {
                HKONT = dicjson["HKONT"].ToString();
            }

            if (dicjson.ContainsKey("HKONTNEW"))
            {
                HKONTNEW = dicjson["HKONTNEW"].ToString();
            }


            if (dicjson.ContainsKey("WRBTR"))
            {
                WRBTR = dicjson["WRBTR"].ToString();
            }


            if (dicjson.ContainsKey("PRCTR"))
            {
                PRCTR = dicjson["PRCTR"].ToString();
            }


            if (dicjson.ContainsKey("HBKID"))
            {
                HBKID = dicjson["HBKID"].ToString();
            }


            if (dicjson.ContainsKey("HKTID"))
            {
                HKTID = dicjson["HKTID"].ToString();
            }


            if (dicjson.ContainsKey("RSTGR"))
            {
                RSTGR = dicjson["RSTGR"].ToString();
            }

            if (dicjson.ContainsKey("SGTXT"))
            {
                SGTXT = dicjson["SGTXT"].ToString();
            }


            if (dicjson.ContainsKey("VBUND"))
            {
                VBUND = dicjson["VBUND"].ToString();
            }


            if (dicjson.ContainsKey("Is600"))
            {
                Is600 = dicjson["Is600"].ToString();
            }

            // An Is600 key that is present but empty falls back to "800" too.
            if (string.IsNullOrEmpty(Is600))
            {
                Is600 = "800";
            }

            // MXB must be a JSON array; any other type fails the cast and the request is answered
            // as an error.
            if (dicjson.ContainsKey("MXB"))
            {
                MXB = (JArray)dicjson["MXB"];
            }
            // Fd_NumberOld keeps the bare number for line texts, while the suffixed Fd_Number
            // becomes CSBS and NOTE1.
            string Fd_NumberOld = Fd_Number;
            // Case-insensitive: BLART "sa" with Fd_Number "X100" gives "X100-A", while any other
            // type, even empty, gives "X100-B".
            if (BLART.ToUpper().Equals("ZA") || BLART.ToUpper().Equals("SA"))
            {
                Fd_Number = Fd_Number + "-A";
            }
            else
            {
                Fd_Number = Fd_Number + "-B";
            }

            // Defaulting to CNY also makes AddObject put line amounts into DMBTR instead of WRBTR.
            if (string.IsNullOrEmpty(WAERS))
            {
                WAERS = "CNY";
            }

            if (WAERS.Equals("CNY"))
            {
                KURSF = "1";
            }

            KURSF = "";

            // The header text is always prefixed, even when BKTXT is empty.
            BKTXT = "付" + BKTXT;
            // Any BLDAT sent by the caller is replaced: document date, posting date (BUDAT),
            // fiscal year and period all come from the server clock at call time.
            BLDAT = System.DateTime.Now.ToString("yyyyMMdd");
            GJAHR = System.DateTime.Now.ToString("yyyy");
            MONAT = System.DateTime.Now.ToString("MM");

            // Only NOTE1 carries data in IS_REQ; all other keys are sent as empty strings.
            Provider.Add("REQKEYID", "");
            Provider.Add("MESSAGEID", "");
            Provider.Add("SNDPRN", "");
            Provider.Add("RCVPRN", "");
            Provider.Add("REQUSER", "");
            Provider.Add("NOTE1", Fd_Number);
            Provider.Add("NOTE2", "");
            Provider.Add("NOTE3", "");


            // A single header row, wrapped as {"item":[row]}, matching the shape used for IT_ITEM.
            Dictionary<string, object> IT_HEADAdd = new Dictionary<string, object>();
            IT_HEADAdd.Add("CSBS", Fd_Number);
            IT_HEADAdd.Add("BUKRS", BUKRS);
            IT_HEADAdd.Add("BLART", BLART);
            IT_HEADAdd.Add("BLDAT", BLDAT);
            IT_HEADAdd.Add("BUDAT", BLDAT);
            IT_HEADAdd.Add("GJAHR", GJAHR);
            IT_HEADAdd.Add("MONAT", MONAT);
            IT_HEADAdd.Add("WAERS", WAERS);
            IT_HEADAdd.Add("KURSF", KURSF);
            IT_HEADAdd.Add("XBLNR", "");
            IT_HEADAdd.Add("BKTXT", BKTXT);
            IT_HEADAdd.Add("USNAM", USNAM);
            List<Dictionary<string, object>> itemsheads = new List<Dictionary<string, object>>();
            itemsheads.Add(IT_HEADAdd);
            Dictionary<string, object> ITHEAD = new Dictionary<string, object>();
            ITHEAD.Add("item", itemsheads);

            List<Dictionary<string, object>> items = new List<Dictionary<string, object>>();


            // index becomes each line's BUZEI in AddObject and must grow by one for every line
            // added.
            int index = 1;


            // ZA/SA voucher: one H line for the total WRBTR on HKONTNEW, then for each MXB row an
            // S line and, for the two invoice types, an extra S tax line.
            if (BLART.ToUpper().Equals("ZA") || BLART.ToUpper().Equals("SA"))
            {

                // Used when the caller sends no HKONTNEW or an empty one.
                if (string.IsNullOrEmpty(HKONTNEW))
                {
                    HKONTNEW = "2241060000";
                }

                // Clears the trading partner only for the H line; MXB lines still use each row's
                // own VBUND.
                if (BLART.ToUpper().Equals("ZA"))
                {
                    VBUND = "";
                }
                string HBKID1 = "";
                string HKTID1 = "";

                //追加暂收科目抬头行
                if (BLART.ToUpper().Equals("SA"))
                {

                    // Bank IDs go on the H line only for SA with an account starting 1002 or 1012;
                    // ZA never sends them here. An HKONTNEW shorter than four characters makes
                    // Substring throw, which ends in the catch.
                    if (HKONTNEW.Substring(0, 4).Equals("1002") || HKONTNEW.Substring(0, 4).Equals("1012"))
                    {
                        HBKID1 = HBKID;
                        HKTID1 = HKTID;
                    }
                }



                // Text example: Fd_NumberOld "X100", SKR "K", SGTXT "T" give "X100K-AT". This line
                // carries LIFNR, and it keeps RSTGR because SA clears it only afterwards.
                items.Add(AddObject(Fd_Number, index, "H", "", HKONTNEW, WRBTR, "", HBKID1, HKTID1, RSTGR, "",
                  Fd_NumberOld + SKR + "-A" + SGTXT, LIFNR, PRCTR, WAERS, VBUND));


                // index is raised before each row, so the first detail line is 002 and a tax line
                // takes the next number.
                for (int i = 0; i < MXB.Count; i++)
                {
                    index = index + 1;
                    JObject json = (JObject)MXB[i];
                    if (json.Property("HKONT") != null)
                    {
                        HKONTV = json["HKONT"].ToString();
                    }
                    if (json.Property("KOSTL") != null)
                    {
                        KOSTL = json["KOSTL"].ToString();
                    }
                    if (json.Property("VBUND") != null)
                    {
                        VBUNDV = json["VBUND"].ToString();
                    }
                    if (json.Property("FPLX") != null)
                    {
                        FPLX = json["FPLX"].ToString();
                    }
                    if (json.Property("SE") != null)
                    {
                        SE = json["SE"].ToString();
                    }
                    if (json.Property("SY") != null)
                    {
                        SY = json["SY"].ToString();
                    }
                    if (json.Property("DMBTR") != null)
                    {
                        DMBTR = json["DMBTR"].ToString();
                    }
                    if (json.Property("SFJE") != null)
                    {
                        SFJE = json["SFJE"].ToString();
                    }
                    if (json.Property("MDD") != null)
                    {
                        MDD = json["MDD"].ToString();
                    }
                    if (json.Property("SJFYR") != null)
                    {
                        SJFYR = json["SJFYR"].ToString();
                    }

                    //非进项必传总金额
                    if (!FPLX.Equals("增值税普通发票") && !FPLX.Equals("增值税专用发票"))
                    {
                        // Example: an invoice type other than the two named, with SFJE 118 and
                        // DMBTR 100, posts 118 on the expense line and adds no tax line.
                        DMBTR = SFJE;
                    }

                    string PRCTRV = "";
                    // Accounts starting 6601 keep the row's KOSTL and send no profit centre; all
                    // others send PRCTR with KOSTL cleared. An HKONT under four characters throws
                    // here.
                    if (HKONTV.Substring(0, 4).Equals("6601"))
                    {
                        PRCTRV = "";
                    }
                    else
                    {
                        PRCTRV = PRCTR;
                        KOSTL = "";
                    }


                    // For SA, RSTGR is cleared from here on, so only the H line sent earlier
                    // carries it.
                    if (BLART.ToUpper().Equals("SA"))
                    {
                        RSTGR = "";
                    }

                    string HBKID2 = "";
                    string HKTID2 = "";
                    // Same bank rule as the H line, checked against this row's account.
                    if (HKONTV.Substring(0, 4).Equals("1002") || HKONTV.Substring(0, 4).Equals("1012"))
                    {
                        HBKID2 = HBKID;
                        HKTID2 = HKTID;
                    }

                    // Text example: Fd_NumberOld "X100", SJFYR "A", MDD "B", SKR "C", SGTXT "D"
                    // give "X100ABCD". Detail lines carry no vendor.
                    items.Add(AddObject(Fd_Number, index, "S", "", HKONTV, DMBTR, "", HBKID2, HKTID2, RSTGR, KOSTL,
                        Fd_NumberOld + SJFYR + MDD + SKR + SGTXT, "", PRCTRV, WAERS, VBUNDV));

                    // The tax line posts SE on a fixed account with the same KOSTL and RSTGR as
                    // the detail line. Its text ends in "-" plus SY, e.g. "X100C-AD-13" for SY
                    // "13".
                    if (FPLX.Equals("增值税专用发票"))
                    {
                        index = index + 1;
                        items.Add(AddObject(Fd_Number, index, "S", "", "2221010100", SE, "", "", "", RSTGR, KOSTL,
                        Fd_NumberOld + SKR + "-A" + SGTXT + "-" + SY, "", "", WAERS, ""));

                    }
                    else if (FPLX.Equals("增值税普通发票"))
                    {
                        index = index + 1;
                        items.Add(AddObject(Fd_Number, index, "S", "", "2221010200", SE, "", "", "", RSTGR, KOSTL,
                       Fd_NumberOld + SKR + "-A" + SGTXT + "-" + SY, "", "", WAERS, ""));

                    }
                }

            }
            else
            {

                // Any other BLART: two lines for the same WRBTR, S on HKONTNEW and H on HKONT. MXB
                // is not read in this branch.
                if (string.IsNullOrEmpty(HKONTNEW))
                {
                    HKONTNEW = "2241060000";
                }
                // Uses the suffixed Fd_Number in its text, unlike the ZA/SA branch. No bank IDs or
                // VBUND go on this line.
                items.Add(AddObject(Fd_Number, index, "S", "", HKONTNEW, WRBTR, "", "", "", RSTGR, "", Fd_Number + SGTXT, LIFNR, PRCTR, WAERS, ""));

                string HBKID1 = "";
                string HKTID1 = "";
                // HKONT must have at least four characters; an absent or short HKONT makes
                // Substring throw, and the caller gets that message.
                if (HKONT.Substring(0, 4).Equals("1002") || HKONT.Substring(0, 4).Equals("1012"))
                {
                    HBKID1 = HBKID;
                    HKTID1 = HKTID;
                }
                // The H line becomes BUZEI 002 and is the only line in this branch that carries
                // VBUND.
                index = index + 1;
                items.Add(AddObject(Fd_Number, index, "H", "", HKONT, WRBTR, "", HBKID1, HKTID1, RSTGR, "", Fd_Number + SGTXT, "", PRCTR, WAERS, VBUND));

            }

            Dictionary<string, object> ITITEM = new Dictionary<string, object>();
            ITITEM.Add("item", items);

            SAPParmsDic.Add("IT_ITEM", ITITEM);//行项目
            SAPParmsDic.Add("IT_HEAD", ITHEAD);//抬头覆盖， item行只允许1条记录：行内数据为抬头数据的集合
            SAPParmsDic.Add("IS_REQ", Provider);//返回值抬头
            SAPParmsDic.Add("I_TEST_RUN", I_TEST_RUN);//测试标志
            // The payload is stored in the reply before posting, so a failed post still echoes
            // what was sent.
            SAPParms = JsonConvert.SerializeObject(SAPParmsDic);
            string url = "";
            Returnobj.Add("SAPParms", SAPParms);
            Dictionary<string, string> head = new Dictionary<string, string>();
            // Exact, case-sensitive comparison with "800".
            if (Is600.Equals("800"))
            {
                head.Add("user", SAPUSER);
                head.Add("password", SAPPASSWORD);
                url = SAPURL + "/ACCOUNTVOUCHERS";

            }
            else
            {
                head.Add("user", SAPUSERTest);
                head.Add("password", SAPPASSWORDTest);
                url = SAPURLTest + "/ACCOUNTVOUCHERS";

            }

            // Posts the JSON body in UTF-8 with user and password passed in the head dictionary.
            string Res = webhttprespone.PostWebRequest(url, SAPParms, Encoding.GetEncoding("utf-8"), head);


            // A reply that is not a JSON object becomes an error carrying the raw reply text.
            if (!Res.StartsWith("{"))
            {
                throw new Exception("SAP返回的信息:" + Res);

            }

            JObject Resjson = (JObject)JsonConvert.DeserializeObject(Res);
            // A reply without ES_RET or CODE fails on indexing here and is reported through the
            // catch.
            if (Resjson["ES_RET"]["CODE"].ToString().Equals("E"))
            {
                throw new Exception("SAP返回的信息:" + Res);
            }

            // A code other than E or S still counts as success, with both voucher numbers left
            // empty.
            if (Resjson["ES_RET"]["CODE"].ToString().Equals("S"))
            {
                // Only the first ET_MSG row's BELNR is read; it fills FYPZ for ZA/SA and FKPZ
                // otherwise.
                JArray data = (JArray)Resjson["ET_MSG"]["item"];
                if (data.Count > 0)
                {
                    //凭证类型 ZA/SA 负债类型
                    if (BLART.ToUpper().Equals("ZA") || BLART.ToUpper().Equals("SA"))
                    {
                        FYPZ = data[0]["BELNR"].ToString();
                    }
                    else
                    {
                        FKPZ = data[0]["BELNR"].ToString();
                    }
                }
            }

            IsSuccess = true;
            msg = "";

        }
        catch (Exception Err)
        {
            // Any exception before this point, from parsing, casts, Substring or the post, becomes
            // IsSuccess false with its message.
            IsSuccess = false;
            msg = Err.Message.ToString();
        }

        // These four keys are always present, so callers can rely on them on both outcomes.
        Returnobj.Add("IsSuccess", IsSuccess);
        Returnobj.Add("FYPZ", FYPZ);
        Returnobj.Add("FKPZ", FKPZ);
        Returnobj.Add("msg", msg);

        string retStr = JsonConvert.SerializeObject(Returnobj);
        // The JSON is written straight to the response. Response.End ends the request by throwing
        // ThreadAbortException, so the written body is what the caller receives.
        Context.Response.ContentEncoding = Encoding.GetEncoding("UTF-8");
        Context.Response.ContentType = "application/json; charset=utf-8";
        Context.Response.Write(retStr);
        Context.Response.End();
        return retStr;


    }

    /// <summary>
    /// Builds one line item with a fixed key set, sending unused fields as empty strings. index
    /// becomes BUZEI left-padded to three digits: 7 gives "007", 12 gives "012", and 1000 stays
    /// "1000" because PadLeft never truncates.
    /// </summary>
    public Dictionary<string, object> AddObject(string Fd_Number, int index, string SHKZG, string XNEGP, string HKONT, string DMBTR, string MWSKZ, string HBKID, string HKTID, string RSTGR,
         string KOSTL, string SGTXT, string LIFNR, string PRCTR, string WAERS,
        string VBUND)
    {
        Dictionary<string, object> itemAdd = new Dictionary<string, object>();
        string BUZEIVAL = index.ToString().PadLeft(3, '0');
        itemAdd.Add("CSBS", Fd_Number);
        itemAdd.Add("BUZEI", BUZEIVAL);
        itemAdd.Add("SHKZG", SHKZG);
        itemAdd.Add("XNEGP", XNEGP);
        itemAdd.Add("LIFNR", LIFNR);
        itemAdd.Add("KUNNR", "");
        itemAdd.Add("ANLN1", "");
        itemAdd.Add("ANLN2", "");
        itemAdd.Add("BZDAT", "");
        itemAdd.Add("ANBWA", "");
        itemAdd.Add("HKONT", HKONT);
        // Case-sensitive: for "CNY" the amount goes to DMBTR and WRBTR is empty. Any other code,
        // "cny" included, puts the amount in WRBTR and leaves DMBTR empty.
        if (WAERS.Equals("CNY"))
        {
            itemAdd.Add("WRBTR", "");
            itemAdd.Add("DMBTR", DMBTR);

        }
        else
        {
            itemAdd.Add("WRBTR", DMBTR);
            itemAdd.Add("DMBTR", "");
        }
        itemAdd.Add("MWSKZ", MWSKZ);
        itemAdd.Add("PRCTR", PRCTR);
        itemAdd.Add("HBKID", HBKID);
        itemAdd.Add("HKTID", HKTID);
        itemAdd.Add("VALUT", "");
        itemAdd.Add("ZFBDT", "");
        itemAdd.Add("ZTERM", "");
        itemAdd.Add("ZUONR", "");
        itemAdd.Add("RSTGR", RSTGR);
        itemAdd.Add("KOSTL", KOSTL);
        itemAdd.Add("FKBER", "");
        itemAdd.Add("AUFNR", "");
        itemAdd.Add("MATNR", "");
        itemAdd.Add("MENGE", "");
        itemAdd.Add("MEINS", "");
        itemAdd.Add("SGTXT", SGTXT);

        // A null VBUND is sent as an empty string, not as JSON null.
        if (string.IsNullOrEmpty(VBUND))
        {
            VBUND = "";
        }

        itemAdd.Add("VBUND", VBUND);
        return itemAdd;

    }


    /// <summary>
    /// Same request, posting and reply flow as ACCOUNTVOUCHERS, but IsSuccess is the string "S" or
    /// "E", and every line comes from MXB as a balanced pair.
    /// </summary>
    [WebMethod(Description = "PP04")]
    public string ACCOUNTVOUCHERSPP04()
    {
        string SAPParms = "";
        string Parms = "";
        Dictionary<string, object> Returnobj = new Dictionary<string, object>();
        // A string status, unlike the boolean used by ACCOUNTVOUCHERS, so callers must check for
        // "S" and "E".
        string IsSuccess = "S";
        string msg = "";


        Dictionary<string, string> Provider = new Dictionary<string, string>();
        DataTable ErrorMsgdt = new DataTable();

        string Is600 = "800";

        string Fd_Number = "";
        string I_TEST_RUN = "";
        string BUKRS = "";
        string BLART = "";
        string BLDAT = "";
        string GJAHR = "";
        string MONAT = "";
        string WAERS = "";
        string KURSF = "";
        string BKTXT = "";
        string USNAM = "";
        string SKR = "";
        string LIFNR = "";
        string HKONT = "";
        string HKONTNEW = "";
        string WRBTR = "";
        string PRCTR = "";
        string HBKID = "";
        string HKTID = "";
        string RSTGR = "";
        string SGTXT = "";
        string VBUND = "";
        // StartDate through DMBTR hold per-row MXB values and carry over to later rows that omit a
        // key.
        string StartDate = "";
        string EndDate = "";
        string ZCKOSTL = "";
        string JSKOSTL = "";
        string ZCBUMENNAME = "";
        string JSBUMENNAME = "";
        string HKONTV = "";
        string DMBTR = "";
        string FYPZ = "";
        string FKPZ = "";
        JArray MXB = new JArray();
        Dictionary<string, object> SAPParmsDic = new Dictionary<string, object>();
        try
        {
            System.IO.Stream s = System.Web.HttpContext.Current.Request.InputStream;
            byte[] Buffer = new byte[s.Length];
            s.Read(Buffer, 0, (int)s.Length);
            Parms = System.Text.Encoding.UTF8.GetString(Buffer);

            Dictionary<string, object> dicjson = (Dictionary<string, object>)JsonConvert.DeserializeObject(Parms, typeof(Dictionary<string, object>));
            Returnobj.Add("Parms", Parms);

            if (dicjson.ContainsKey("Fd_Number"))
            {
                Fd_Number = dicjson["Fd_Number"].ToString();
            }
            else
            {
                throw new Exception("没传录OA单号");
            }

            if (dicjson.ContainsKey("I_TEST_RUN"))
            {
                I_TEST_RUN = dicjson["I_TEST_RUN"].ToString();
            }

            if (dicjson.ContainsKey("BUKRS"))
            {
                BUKRS = dicjson["BUKRS"].ToString();
            }

            if (dicjson.ContainsKey("BLART"))
            {
                BLART = dicjson["BLART"].ToString();
            }

            if (dicjson.ContainsKey("BLDAT"))
            {
                BLDAT = dicjson["BLDAT"].ToString();
            }


            if (dicjson.ContainsKey("WAERS"))
            {
                WAERS = dicjson["WAERS"].ToString();
            }


            if (dicjson.ContainsKey("KURSF"))
            {
                KURSF = dicjson["KURSF"].ToString();
            }


            if (dicjson.ContainsKey("BKTXT"))
            {
                BKTXT = dicjson["BKTXT"].ToString();
            }


            if (dicjson.ContainsKey("USNAM"))
            {
                USNAM = dicjson["USNAM"].ToString();
            }


            if (dicjson.ContainsKey("SKR"))
            {
                SKR = dicjson["SKR"].ToString();
            }


            if (dicjson.ContainsKey("LIFNR"))
            {
                LIFNR = dicjson["LIFNR"].ToString();
            }


            if (dicjson.ContainsKey("HKONT"))
            {
                HKONT = dicjson["HKONT"].ToString();
            }

            if (dicjson.ContainsKey("HKONTNEW"))
            {
                HKONTNEW = dicjson["HKONTNEW"].ToString();
            }


            if (dicjson.ContainsKey("WRBTR"))
            {
                WRBTR = dicjson["WRBTR"].ToString();
            }


            if (dicjson.ContainsKey("PRCTR"))
            {
                PRCTR = dicjson["PRCTR"].ToString();
            }


            if (dicjson.ContainsKey("HBKID"))
            {
                HBKID = dicjson["HBKID"].ToString();
            }


            if (dicjson.ContainsKey("HKTID"))
            {
                HKTID = dicjson["HKTID"].ToString();
            }


            if (dicjson.ContainsKey("RSTGR"))
            {
                RSTGR = dicjson["RSTGR"].ToString();
            }

            if (dicjson.ContainsKey("SGTXT"))
            {
                SGTXT = dicjson["SGTXT"].ToString();
            }


            if (dicjson.ContainsKey("VBUND"))
            {
                VBUND = dicjson["VBUND"].ToString();
            }


            if (dicjson.ContainsKey("Is600"))
            {
                Is600 = dicjson["Is600"].ToString();
            }

            if (string.IsNullOrEmpty(Is600))
            {
                Is600 = "800";
            }

            if (dicjson.ContainsKey("MXB"))
            {
                MXB = (JArray)dicjson["MXB"];
            }

            // The suffix follows the same ZA/SA rule as ACCOUNTVOUCHERS, even though every line
            // here is built the same way whatever the type.
            if (BLART.ToUpper().Equals("ZA") || BLART.ToUpper().Equals("SA"))
            {
                Fd_Number = Fd_Number + "-A";
            }
            else
            {
                Fd_Number = Fd_Number + "-B";
            }

            if (string.IsNullOrEmpty(WAERS))
            {
                WAERS = "CNY";
            }

            // As in ACCOUNTVOUCHERS, the header's KURSF ends up as an empty string.
            if (WAERS.Equals("CNY"))
            {
                KURSF = "1";
            }

            KURSF = "";

            BKTXT = "付" + BKTXT;
            BLDAT = System.DateTime.Now.ToString("yyyyMMdd");
            GJAHR = System.DateTime.Now.ToString("yyyy");
            MONAT = System.DateTime.Now.ToString("MM");

            Provider.Add("REQKEYID", "");
            Provider.Add("MESSAGEID", "");
            Provider.Add("SNDPRN", "");
            Provider.Add("RCVPRN", "");
            Provider.Add("REQUSER", "");
            Provider.Add("NOTE1", Fd_Number);
            Provider.Add("NOTE2", "");
            Provider.Add("NOTE3", "");


            Dictionary<string, object> IT_HEADAdd = new Dictionary<string, object>();
            IT_HEADAdd.Add("CSBS", Fd_Number);
            IT_HEADAdd.Add("BUKRS", BUKRS);
            IT_HEADAdd.Add("BLART", BLART);
            IT_HEADAdd.Add("BLDAT", BLDAT);
            IT_HEADAdd.Add("BUDAT", BLDAT);
            IT_HEADAdd.Add("GJAHR", GJAHR);
            IT_HEADAdd.Add("MONAT", MONAT);
            IT_HEADAdd.Add("WAERS", WAERS);
            IT_HEADAdd.Add("KURSF", KURSF);
            IT_HEADAdd.Add("XBLNR", "");
            IT_HEADAdd.Add("BKTXT", BKTXT);
            IT_HEADAdd.Add("USNAM", USNAM);
            List<Dictionary<string, object>> itemsheads = new List<Dictionary<string, object>>();
            itemsheads.Add(IT_HEADAdd);
            Dictionary<string, object> ITHEAD = new Dictionary<string, object>();
            ITHEAD.Add("item", itemsheads);

            List<Dictionary<string, object>> items = new List<Dictionary<string, object>>();


            int index = 1;


            for (int i = 0; i < MXB.Count; i++)
            {
                index = index + 1;
                // An element that is not a JSON object fails this cast and is reported through the
                // catch.
                JObject json = (JObject)MXB[i];
                if (json.Property("StartDate") != null)
                {
                    StartDate = json["StartDate"].ToString();
                }
                if (json.Property("EndDate") != null)
                {
                    EndDate = json["EndDate"].ToString();
                }
                if (json.Property("ZCKOSTL") != null)
                {
                    ZCKOSTL = json["ZCKOSTL"].ToString();
                }
                if (json.Property("JSKOSTL") != null)
                {
                    JSKOSTL = json["JSKOSTL"].ToString();
                }
                if (json.Property("ZCBUMENNAME") != null)
                {
                    ZCBUMENNAME = json["ZCBUMENNAME"].ToString();
                }
                if (json.Property("JSBUMENNAME") != null)
                {
                    JSBUMENNAME = json["JSBUMENNAME"].ToString();
                }
                if (json.Property("HKONT") != null)
                {
                    HKONTV = json["HKONT"].ToString();
                }
                if (json.Property("DMBTR") != null)
                {
                    DMBTR = json["DMBTR"].ToString();
                }


                // Each row gives an H line on ZCKOSTL and an S line on JSKOSTL, with the same
                // account and amount, so every pair balances. Lines are forced to CNY, so the
                // amount always goes to DMBTR whatever the header WAERS is. Text example: "S",
                // "E", "P", "Q" give "S~EP工时转嫁Q".
                items.Add(AddObject(Fd_Number, 1 + 2 * index, "H", "", HKONTV, DMBTR, "", "", "", RSTGR, ZCKOSTL, StartDate
                    + "~" + EndDate + ZCBUMENNAME + "工时转嫁" + JSBUMENNAME, "", "", "CNY", ""));
                items.Add(AddObject(Fd_Number, 2 * (index + 1), "S", "", HKONTV, DMBTR, "", "", "", RSTGR, JSKOSTL, StartDate
                    + "~" + EndDate + ZCBUMENNAME + "工时转嫁" + JSBUMENNAME, "", "", "CNY", ""));


            }

            Dictionary<string, object> ITITEM = new Dictionary<string, object>();
            ITITEM.Add("item", items);

            // Same payload shape as ACCOUNTVOUCHERS and the same ACCOUNTVOUCHERS endpoint.
            SAPParmsDic.Add("IT_ITEM", ITITEM);//行项目
            SAPParmsDic.Add("IT_HEAD", ITHEAD);//抬头覆盖， item行只允许1条记录：行内数据为抬头数据的集合
            SAPParmsDic.Add("IS_REQ", Provider);//返回值抬头
            SAPParmsDic.Add("I_TEST_RUN", I_TEST_RUN);//测试标志
            SAPParms = JsonConvert.SerializeObject(SAPParmsDic);
            string url = "";
            Returnobj.Add("SAPParms", SAPParms);
            Dictionary<string, string> head = new Dictionary<string, string>();
            // The same exact "800" check picks between the two credential and URL sets.
            if (Is600.Equals("800"))
            {
                head.Add("user", SAPUSER);
                head.Add("password", SAPPASSWORD);
                url = SAPURL + "/ACCOUNTVOUCHERS";

            }
            else
            {
                head.Add("user", SAPUSERTest);
                head.Add("password", SAPPASSWORDTest);
                url = SAPURLTest + "/ACCOUNTVOUCHERS";

            }

            string Res = webhttprespone.PostWebRequest(url, SAPParms, Encoding.GetEncoding("utf-8"), head);


            // A reply that is not a JSON object becomes an error carrying the raw text.
            if (!Res.StartsWith("{"))
            {
                throw new Exception("SAP返回的信息:" + Res);

            }

            JObject Resjson = (JObject)JsonConvert.DeserializeObject(Res);
            if (Resjson["ES_RET"]["CODE"].ToString().Equals("E"))
            {
                throw new Exception("SAP返回的信息:" + Res);
            }

            // As in ACCOUNTVOUCHERS, BLART decides whether the first BELNR goes to FYPZ or FKPZ.
            if (Resjson["ES_RET"]["CODE"].ToString().Equals("S"))
            {
                JArray data = (JArray)Resjson["ET_MSG"]["item"];
                if (data.Count > 0)
                {
                    //凭证类型 ZA/SA 负债类型
                    if (BLART.ToUpper().Equals("ZA") || BLART.ToUpper().Equals("SA"))
                    {
                        FYPZ = data[0]["BELNR"].ToString();
                    }
                    else
                    {
                        FKPZ = data[0]["BELNR"].ToString();
                    }
                }
            }

            IsSuccess = "S";
            msg = "";

        }
        catch (Exception Err)
        {
            // Any failure gives "E" with the exception message, and both voucher numbers stay
            // empty.
            IsSuccess = "E";
            msg = Err.Message.ToString();
        }

        Returnobj.Add("IsSuccess", IsSuccess);
        Returnobj.Add("FYPZ", FYPZ);
        Returnobj.Add("FKPZ", FKPZ);
        Returnobj.Add("msg", msg);

        string retStr = JsonConvert.SerializeObject(Returnobj);
        Context.Response.ContentEncoding = Encoding.GetEncoding("UTF-8");
        Context.Response.ContentType = "application/json; charset=utf-8";
        Context.Response.Write(retStr);
        // Ends the request after writing the reply body, as in ACCOUNTVOUCHERS.
        Context.Response.End();
        return retStr;


    }
}
