/*
 * Exercises jobs that call outside systems. Test data goes in either as JSON lines appended with
 * Rows or as EKP rows through Api.Sql. A job is then called with Post (a raw JSON body) or Form
 * (form fields), and both its answer and the request recorded in run/services/<host>.jsonl are
 * checked. The data files only grow, so every test keys its rows with Unique and filters by that
 * key. Many checks join several fields into one string so a single Equal shows every difference.
 * Is600 and TEST choose which host and path segment a job uses, and the path suffixes below
 * include them.
 */
using System;
using System.IO;
using System.Linq;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;
using Xunit;

/// <summary>The jobs that call SAP, MES, the SMS gateway, the bank and the seal service, through the started program
/// and the services stand-in: its data go into run/services/data/&lt;table&gt;.jsonl, what reached it is read from
/// run/services/&lt;host&gt;.jsonl.</summary>
public class ServicesJobsTests
{
    /// <summary>
    /// The host requests with path segment 800 go to, and the host for segment 600.
    /// </summary>
    const string Sap = "192.168.130.80", SapQa = "sap-qa.example";

    /// <summary>
    /// prefix plus eight uppercase hex characters of a new GUID.
    /// </summary>
    static string Unique(string prefix) => prefix + Guid.NewGuid().ToString("N").Substring(0, 8).ToUpper();

    /// <summary>Adds rows to a data table of the services stand-in.</summary>
    static void Rows(string table, params object[] rows)
    {
        // AppendAllLines needs the directory to exist. Each row becomes one JSON line, and earlier
        // lines are kept.
        Directory.CreateDirectory(Path.Combine(Api.Run, "services", "data"));
        File.AppendAllLines(Path.Combine(Api.Run, "services", "data", table + ".jsonl"), rows.Select(r => JsonConvert.SerializeObject(r)));
    }

    /// <summary>The requests that reached a host with a path ending so: method, path, query, contentType, body.</summary>
    static JObject[] Sent(string host, string pathEnd) =>
        File.ReadAllLines(Path.Combine(Api.Run, "services", host + ".jsonl")).Select(JObject.Parse)
            .Where(r => ((string)r["path"]).EndsWith(pathEnd)).ToArray();

    /// <summary>The JSON body of the last request that reached a host with a path ending so.</summary>
    static JObject LastBody(string host, string pathEnd) => JObject.Parse((string)Sent(host, pathEnd).Last()["body"]);

    /// <summary>Posts a raw JSON body to a method that reads it itself; its JSON answer.</summary>
    static JObject Post(string method, object body) => JObject.Parse(Api.Send(method, JsonConvert.SerializeObject(body)).body);

    /// <summary>Posts form fields; the JSON answer, whether the method returns it as a string or writes it itself.</summary>
    static JObject Form(string method, params string[] nameValues)
    {
        // Jobs that return a string answer with an XML wrapper starting with "<", which Api.Text
        // unwraps. Jobs that write JSON themselves answer it bare.
        var body = Api.Call(method, nameValues).body;
        return JObject.Parse(body.StartsWith("<") ? Api.Text(body) : body);
    }

    [Fact]
    public void ACCOUNTVOUCHERS_posts_the_voucher_lines_and_answers_the_SAP_document_number()
    {
        var fd = Unique("PA1-");
        // One invoice line: a net 100 plus tax 13 equals the gross WRBTR 113. No Is600 is given,
        // so the request must go to the Sap host on the 800 path.
        var answer = Post("ACCOUNTVOUCHERS", new
        {
            Fd_Number = fd, BUKRS = "1000", BLART = "ZA", WRBTR = "113", SKR = "张三",
            MXB = new[] { new { HKONT = "6601010000", KOSTL = "C100", FPLX = "增值税专用发票", SE = "13", SY = "13%", DMBTR = "100", SFJE = "113" } },
        });
        Assert.True((bool)answer["IsSuccess"], (string)answer["msg"]);
        Assert.NotEmpty((string)answer["FYPZ"]);
        var sent = LastBody(Sap, "/RESTAdapter/800/OA/ACCOUNTVOUCHERS");
        // The voucher's CSBS is the form number with "-A" appended.
        Assert.Equal(fd + "-A", (string)sent["IT_HEAD"]["item"][0]["CSBS"]);
        var lines = sent["IT_ITEM"]["item"].Select(l => $"{l["SHKZG"]} {l["HKONT"]} {l["DMBTR"]} {l["KOSTL"]}");
        // Three lines must result, in order. First is an H line of the full 113 on a fixed account
        // with no cost centre. Then come the S line of the net 100 and the S tax line of 13, both
        // on the line's cost centre; 100 + 13 balances the 113.
        Assert.Equal(new[] { "H 2241060000 113 ", "S 6601010000 100 C100", "S 2221010100 13 C100" }, lines);
    }

    [Fact]
    public void ACCOUNTVOUCHERS_reports_the_SAP_error_answer_of_the_test_system()
    {
        // Is600 other than "800" picks the test system, which refuses an unbalanced voucher with CODE "E".
        var fd = Unique("PA2-");
        var answer = Post("ACCOUNTVOUCHERS", new
        {
            Fd_Number = fd, BUKRS = "1000", BLART = "ZA", WRBTR = "100", Is600 = "600",
            MXB = new[] { new { HKONT = "6601010000", FPLX = "增值税专用发票", SE = "13", DMBTR = "100" } },
        });
        Assert.False((bool)answer["IsSuccess"]);
        var msg = (string)answer["msg"];
        Assert.StartsWith("SAP返回的信息:", msg);
        // The message is the prefix followed by the answer JSON, and the answer's ES_RET CODE is
        // "E".
        Assert.Equal("E", (string)JObject.Parse(msg.Substring("SAP返回的信息:".Length))["ES_RET"]["CODE"]);
        // A refused voucher answers FYPZ as the empty string.
        Assert.Equal("", (string)answer["FYPZ"]);
        // On the test system the form number with "-A" travels in IS_REQ NOTE1, on the 600 path of
        // SapQa.
        Assert.Equal(fd + "-A", (string)LastBody(SapQa, "/RESTAdapter/600/OA/ACCOUNTVOUCHERS")["IS_REQ"]["NOTE1"]);
    }

    [Fact]
    public void ACCOUNTVOUCHERSPP04_moves_each_line_between_cost_centres()
    {
        var fd = Unique("PP04-");
        // A line moving 300 from ZCKOSTL C1 to JSKOSTL C2.
        var answer = Post("ACCOUNTVOUCHERSPP04", new
        {
            Fd_Number = fd, BUKRS = "1000", BLART = "SA",
            MXB = new[] { new { StartDate = "2030-11-01", EndDate = "2030-11-30", ZCKOSTL = "C1", JSKOSTL = "C2", ZCBUMENNAME = "生产部", JSBUMENNAME = "品质部", HKONT = "5001010000", DMBTR = "300" } },
        });
        // This job answers IsSuccess as the text "S", not as a boolean.
        Assert.Equal("S", (string)answer["IsSuccess"]);
        Assert.NotEmpty((string)answer["FYPZ"]);
        var lines = LastBody(Sap, "/OA/ACCOUNTVOUCHERS")["IT_ITEM"]["item"].Select(l => $"{l["SHKZG"]} {l["KOSTL"]} {l["DMBTR"]} {l["SGTXT"]}");
        // Each line becomes an H line on the giving cost centre and an S line on the receiving
        // one, for the same amount. The text joins the date range with "~", then the giving
        // department, a fixed phrase and the receiving department.
        Assert.Equal(new[] { "H C1 300 2030-11-01~2030-11-30生产部工时转嫁品质部", "S C2 300 2030-11-01~2030-11-30生产部工时转嫁品质部" }, lines);
    }

    [Fact]
    public void ACCOUNTVOUCHERS_and_PP04_send_the_test_run_flag_and_a_test_run_posts_nothing()
    {
        // One line object fits both jobs, since it carries both the expense fields and the two
        // cost centres.
        var line = new { HKONT = "6601010000", SFJE = "50", DMBTR = "50", ZCKOSTL = "C1", JSKOSTL = "C2" };
        foreach (var method in new[] { "ACCOUNTVOUCHERS", "ACCOUNTVOUCHERSPP04" })
        {
            var answer = Post(method, new { Fd_Number = Unique("T-"), I_TEST_RUN = "X", BUKRS = "1000", BLART = "SA", WRBTR = "50", MXB = new[] { line } });
            // msg and FYPZ must be empty or absent: either way the interpolated pair is a single
            // space.
            Assert.Equal(" ", $"{answer["msg"]} {answer["FYPZ"]}");
            // I_TEST_RUN "X" is forwarded to the request.
            Assert.Equal("X", (string)LastBody(Sap, "/OA/ACCOUNTVOUCHERS")["I_TEST_RUN"]);
        }
    }

    [Fact]
    public void PURCHASEAPPLICATION_numbers_the_lines_and_goes_to_the_test_system_by_default()
    {
        // The first item has no ZOAXMH and the second has "9".
        var answer = Post("PURCHASEAPPLICATION", new { PostJson = new { IT_TAB1 = new { item = new object[] { new { MATNR = "M1" }, new { MATNR = "M2", ZOAXMH = "9" } } } } });
        Assert.Equal("S", (string)answer["ES_RET"]["CODE"]);
        Assert.NotNull(answer["Parms"]);
        // The items are renumbered 1 and 2, replacing the "9". Without Is600 the job goes to the
        // 600 path of SapQa.
        Assert.Equal(new[] { "1", "2" }, LastBody(SapQa, "/600/OA/PURCHASEAPPLICATION")["IT_TAB1"]["item"].Select(i => (string)i["ZOAXMH"]));
    }

    [Fact]
    public void PURCHASEINFORMATION_keeps_an_info_record_per_purchasing_organisation()
    {
        var matnr = Unique("M");
        // Ekorg holds two organisations separated by ";", and the two items share a supplier and
        // plant.
        var answer = Post("PURCHASEINFORMATION", new { FdNumber = "PU6-1", Ekorg = "1000;2000", Is600 = "800", MXB = new object[] { new { Matnr = matnr, Lifnr = "V9", Werks = "1010", Netpr = "1.2345", Waers = "CNY", Datab = "2030-01-02" }, new { Matnr = matnr + "B", Lifnr = "V9", Werks = "1010", Netpr = "2" } } });
        Assert.True((bool)answer["IsSuccess"], (string)answer["msg"]);
        Assert.NotEmpty((string)answer["EtReturn"]["item"][0]["INFNR"]);
        // a price with more than two decimals is sent per 100 units; a row takes nothing from the row before
        var sent = LastBody(Sap, "/800/OA/PURCHASEINFORMATION")["IT_TAB"]["item"].Select(i => $"{i["EKORG"]} {i["NETPR"]} {i["PEINH"]} {i["DATAB"]}");
        // Each item is sent once per organisation, items outer and organisations inner, so 2 × 2
        // rows. 1.2345 becomes 123.45 per 100. The date loses its dashes, and the second item has
        // no date.
        Assert.Equal(new[] { "1000 123.45 100 20300102", "2000 123.45 100 20300102", "1000 2 1 ", "2000 2 1 " }, sent);
    }

    [Fact]
    public void ZPPT096_sends_the_count_lines_and_answers_their_differences()
    {
        // Counted quantity PDSL 8 against book quantity ZYYSL 10.
        var answer = Post("ZPPT096", new { FdNumber = Unique("PP03-"), Is600 = "800", MXB = new[] { new { MATNR = "M1", LGORT = "L01", PDSL = "8", ZYYSL = "10" } } });
        Assert.Equal("S", (string)answer["CODE"]);
        // The difference answered is 8 - 10 = -2.
        Assert.Equal("-2", (string)answer["ItTab"]["item"][0]["ZCYSL"]);
        Assert.Equal("8", (string)LastBody(Sap, "/OA/ZPPT096")["LT_ITEM"]["item"][0]["PDSL"]);
    }

    [Fact]
    public void SETZSDT023_passes_its_object_to_the_HX_interface()
    {
        var key = Unique("V");
        // obj goes through unchanged to the HX path.
        var answer = Post("SETZSDT023", new { Is600 = "800", obj = new { IT_DATA = new { item = new[] { new { VBELN = key } } } } });
        Assert.Equal("S", (string)answer["CODE"]);
        Assert.Equal(key, (string)LastBody(Sap, "/800/HX/SETZSDT023")["IT_DATA"]["item"][0]["VBELN"]);
    }

    [Fact]
    public void CallSapAPI_posts_to_the_path_asked()
    {
        var user = Unique("U");
        // URL is appended to the adapter path of the chosen system, so "/OA/ZACCOUNT" ends up
        // under /RESTAdapter/800.
        var answer = Post("CallSapAPI", new { Is600 = "800", URL = "/OA/ZACCOUNT", SapParmsJson = new { I_BNAME = user } });
        Assert.Equal("S", (string)answer["IsSuccess"]);
        Assert.Contains(user, (string)answer["SapResult"]["ES_RET"]["MSG"]);
        Assert.Equal(user, (string)LastBody(Sap, "/RESTAdapter/800/OA/ZACCOUNT")["I_BNAME"]);
    }

    [Fact]
    public void FLOWSHEETPOST_numbers_the_detail_lines()
    {
        // As in PURCHASEAPPLICATION, CANUM is renumbered 1, 2, replacing the "7".
        var answer = Post("FLOWSHEETPOST", new { Is600 = "800", SapParms = new { IT_DETAIL = new { item = new object[] { new { MATNR = "M1" }, new { MATNR = "M2", CANUM = "7" } } } } });
        Assert.Equal("S", (string)answer["IsSuccess"]);
        Assert.NotEmpty((string)answer["SapResult"]["ES_RET"]["KEY1"]);
        Assert.Equal(new[] { "1", "2" }, LastBody(Sap, "/800/MES/FLOWSHEETPOST")["IT_DETAIL"]["item"].Select(i => (string)i["CANUM"]));
    }

    [Fact]
    public void AssetsChangeNew_sends_each_asset_and_reports_the_row_SAP_refused()
    {
        var asset = Unique("A");
        // Each item becomes its own request. The second has an empty asset number, which the host
        // refuses.
        var answer = Post("AssetsChangeNew", new { Is600 = "800", is_req = new { REQKEYID = "R1" }, Item = new object[] { new { BUKRS = "1000", ANLN1 = asset, KOSTL = "C1" }, new { BUKRS = "1000", ANLN1 = "" } } });
        Assert.Equal("E", (string)answer["IsSuccess"]);
        // The refusal is reported by row number, and the first row's answer is still returned in
        // SapResult.
        Assert.Contains("第2行写入SAP报错信息", (string)answer["Msg"]);
        Assert.Equal("S", (string)answer["SapResult"][0]["ES_RET"]["CODE"]);
        var sent = Sent(Sap, "/800/OA/ASSETSCHANGE").Select(r => JObject.Parse((string)r["body"])).ToArray();
        // The second-to-last request carries the first asset; the last carries the shared is_req
        // as IS_REQ.
        Assert.Equal(asset, (string)sent[sent.Length - 2]["IS_DATA"]["ANLN1"]);
        Assert.Equal("R1", (string)sent[sent.Length - 1]["IS_REQ"]["REQKEYID"]);
    }

    [Fact]
    public void MATERIALPRICEQUERYNEW_answers_the_lowest_prices_over_the_purchasing_organisations()
    {
        var matnr = Unique("M");
        // Prices are per PEINH units. V1 costs 12.5 under 1000 and 12 under 2000, and V2 costs
        // 1100 per 100, which is 11 per unit.
        Rows("sap.EINE", new { MATNR = matnr, LIFNR = "V1", EKORG = "1000", WERKS = "1010", NETPR = "12.5", PEINH = "1" },
                         new { MATNR = matnr, LIFNR = "V2", EKORG = "1000", WERKS = "1010", NETPR = "1100", PEINH = "100" },
                         new { MATNR = matnr, LIFNR = "V1", EKORG = "2000", WERKS = "1010", NETPR = "12", PEINH = "1" });
        var item = new { EKORG = "1000;2000", LIFNR = "V1", WERKS = "1010", MATNR = matnr, DATBI = "", ESOKZ = "0", ZSQJG = "", ZZDJG = "" };
        var answer = Post("MATERIALPRICEQUERYNEW", new { Is600 = "800", SapParmsJson = new { IS_REQ = new { }, IT_DATA = new { item = new[] { item } } } });
        // Msg must be empty and IsSuccess "S".
        Assert.Equal(" S", $"{answer["Msg"]} {answer["IsSuccess"]}");
        // ZSQJG is the lowest price of the supplier asked (V1) over both organisations: min(12.5,
        // 12) = 12. ZZDJG is the lowest over all suppliers, V2's 1100 / 100 = 11.
        Assert.Equal("12", (string)answer["ZSQJG"]);
        Assert.Equal("11", (string)answer["ZZDJG"]);
        // The one item with two organisations is sent as two items, one per organisation.
        Assert.Equal(2, LastBody(Sap, "/800/OA/MATERIALPRICEQUERY")["IT_DATA"]["item"].Count());
        // SAP refuses a line without its plant: an error, not zero prices
        var refused = Post("MATERIALPRICEQUERYNEW", new { Is600 = "800", SapParmsJson = new { IS_REQ = new { }, IT_DATA = new { item = new[] { new { item.EKORG, item.LIFNR, WERKS = "", item.MATNR, item.DATBI, item.ESOKZ, item.ZSQJG, item.ZZDJG } } } } });
        Assert.Equal("E", (string)refused["IsSuccess"]);
    }

    [Fact]
    public void GetSAPHL_answers_the_rate_of_the_currency_asked()
    {
        var currency = Unique("C");
        // The rate row for a currency that exists only in this test.
        Rows("sap.TCURR", new { FCURR = currency, TCURR = "CNY", UKURS = "7.25", GDATU = "20250101" });
        var answer = Form("GetSAPHL", "FROM_CURR", currency);
        Assert.Equal(200, (int)answer["code"]);
        Assert.Equal("7.25", (string)answer["data"]["EXCH_RATE"]);
        Assert.Equal(currency, (string)LastBody(Sap, "/800/OA/ZRATE")["FROM_CURR"]);
        // A currency with no rate row must answer 400.
        answer = Form("GetSAPHL", "FROM_CURR", "Y" + currency);
        Assert.Equal(400, (int)answer["code"]);
    }

    [Fact]
    public void CreateMATNR_creates_a_Z008_material_in_the_system_asked()
    {
        // TEST "1" chooses a third host on the 600 path.
        var answer = Form("CreateMATNR", "strParams", JsonConvert.SerializeObject(new { MAKTX = "模具A", MATKL = "Z01", ZGGXH = "100x200", WERKS = "1010", TEST = "1" }));
        Assert.Equal("S", (string)answer["data"]["CODE"]);
        Assert.NotEmpty((string)answer["data"]["KEY1"]);
        var sent = LastBody("sap-test.example", "/600/BIGDATA/MATERIALDATACREATE")["T_INPUT"]["item"][0];
        // The material is created with type Z008 and the description given.
        Assert.Equal("Z008 模具A", $"{sent["MTART"]} {sent["MAKTX"]}");
    }

    [Fact]
    public void MATERIALPRICEQUERY_answers_the_prices_of_the_material_asked()
    {
        var matnr = Unique("M");
        Rows("sap.EINE", new { MATNR = matnr, LIFNR = "V1", EKORG = "1000", WERKS = "1010", NETPR = "12.5" },
                         new { MATNR = matnr, LIFNR = "V2", EKORG = "1000", WERKS = "1010", NETPR = "9.75" });
        // With only one organisation, the answer holds the asked supplier's price as ZSQJG and the
        // lowest over all suppliers as ZZDJG.
        var answer = Form("MATERIALPRICEQUERY", "strParams", JsonConvert.SerializeObject(new { fnNum = "ZMMFU_OA_013", EKORG = "1000", WERKS = "1010", MATNR = matnr, LIFNR = "V1", DATBI = "2030-12-31", ESOKZ = "0", ZSQJG = "", ZZDJG = "" }));
        var item = answer["data"]["item"][0];
        Assert.Equal("12.5 9.75", $"{item["ZSQJG"]} {item["ZZDJG"]}");
        Assert.Equal(matnr, (string)LastBody(Sap, "/800/OA/MATERIALPRICEQUERY")["IT_DATA"]["item"][0]["MATNR"]);
    }

    [Fact]
    public void SUPPLIERMAINTENANCE_answers_what_SAP_answered()
    {
        var name = Unique("供应商");
        // The job sends IS_DATA as given and answers the host's ES_RET unchanged.
        var answer = Form("SUPPLIERMAINTENANCE", "Json", JsonConvert.SerializeObject(new { IS_DATA = new { NAME1 = name, BUKRS = "1000" } }));
        Assert.Equal("S", (string)answer["ES_RET"]["CODE"]);
        Assert.Contains(name, (string)answer["ES_RET"]["MSG"]);
        Assert.Equal(name, (string)LastBody(Sap, "/800/OA/SUPPLIERMAINTENANCE")["IS_DATA"]["NAME1"]);
    }

    [Fact]
    public void unlockSAP_unlocks_the_account_asked()
    {
        var user = Unique("U");
        // The id becomes I_BNAME of the account call.
        var answer = Form("unlockSAP", "id", user);
        Assert.Equal(200, (int)answer["code"]);
        Assert.Contains(user, (string)answer["data"]["MSG"]);
        Assert.Equal(user, (string)LastBody(Sap, "/800/OA/ZACCOUNT")["I_BNAME"]);
    }

    [Fact]
    public void getMEShonqc12hNew_computes_the_pass_rate_of_the_supplier()
    {
        var su = Unique("S");
        // Three inspections with qcAdj "1" and one with "2".
        Rows("mes.qc12", new { suNo = su, suName = "名" + su, qcAdj = "1" }, new { suNo = su, suName = "名" + su, qcAdj = "1" },
                         new { suNo = su, suName = "名" + su, qcAdj = "1" }, new { suNo = su, suName = "名" + su, qcAdj = "2" });
        var row = Post("getMEShonqc12hNew", new { su_no = "名" + su })["data"][0];
        // OK 3, NG 1 and OKNG 4 give a pass rate of 3 / 4 = 75.00, with two decimals.
        Assert.Equal("3 1 4 75.00", $"{row["OK"]} {row["NG"]} {row["OKNG"]} {row["HGL"]}");
        // su_no holds the supplier name here, and it is sent as suNo.
        Assert.Equal("名" + su, (string)LastBody("192.168.130.84", "/getQc12Data")["suNo"]);
        // a supplier without inspections: no data, not an error
        var none = Post("getMEShonqc12hNew", new { su_no = "Y" + su });
        Assert.Equal("200 0 未找到符合要求的数据", $"{none["code"]} {none["count"]} {none["msg"]}");
    }

    [Fact]
    public void getMEShonqc12h_SAP_reads_the_supplier_from_XML_without_leading_zeros()
    {
        // A numeric supplier number; the request below pads it with three leading zeros.
        var su = "7" + new Random().Next(100000, 999999);
        Rows("mes.qc12", new { suNo = su, qcAdj = "1" }, new { suNo = su, qcAdj = "2" });
        var row = JObject.Parse(Api.Send("getMEShonqc12h_SAP", "<REQ><SU_NO>000" + su + "</SU_NO></REQ>").body)["data"][0];
        // The zeros are stripped before the lookup, and one pass in two gives 50.00.
        Assert.Equal(su + " 50.00", $"{row["su_no"]} {row["HGL"]}");
    }

    [Fact]
    public void GetBarcodeSN_finds_the_barcodes_under_the_parent_run_card()
    {
        var rc = Unique("RC");
        Rows("mes.pr02h", new { sc_rcno = rc, sc_odno = "MO" + rc, el_no = "EL7" });
        Rows("mes.pr01h", new { sc_odno = "MO" + rc, Remk = "ABCdef" });
        Rows("mes.sno", new { rcno = rc, el_sno = "SN1" + rc, wi_date = "2030-05-06 07:08:09", bo_sno = "3" });
        // A run card with a "-2" suffix; the lookup must use its parent card.
        var answer = Post("GetBarcodeSN", new { sc_rcno = rc + "-2" });
        Assert.True((bool)answer["IsSuccess"], (string)answer["msg"]);
        var code = answer["barcode"][0];
        // FlowId keeps the suffix, while ItemId is el_no followed by the first three characters of
        // the order's Remk. ProdId is the order number found through the parent card, and PnlNum
        // is bo_sno.
        Assert.Equal($"SN1{rc} 2030-05-06 07:08:09 {rc}-2 EL7ABC 3 MO{rc}", $"{code["BarSn"]} {code["CreateTime"]} {code["FlowId"]} {code["ItemId"]} {code["PnlNum"]} {code["ProdId"]}");
        // The request carries the parent card without the suffix.
        Assert.Equal(rc, (string)LastBody("192.168.130.46", "/snoBaseInfo")["data"]["rcno"]);
    }

    [Fact]
    public void SendMessage_sends_one_message_per_employee()
    {
        var plate = Unique("粤B");
        // The template's {0}, {1} and {2} are filled with enp_name, CH and JX of each employee.
        var answer = Post("SendMessage", new
        {
            msg = "{0}您好，您的车辆{1}（{2}）已登记",
            emp_info = new[] { new { enp_name = "张三", phone = "13800000001", CH = plate, JX = "小车" }, new { enp_name = "李四", phone = "13800000002", CH = plate, JX = "货车" } },
        });
        Assert.True((bool)answer["IsSuccess"], (string)answer["resule"]);
        // Bodies are URL-decoded as GB2312, and only those with this test's plate are kept.
        var texts = Sent("sdk.entinfo.cn", "/webservice.asmx/mt").Select(r => System.Web.HttpUtility.UrlDecode((string)r["body"], System.Text.Encoding.GetEncoding("gb2312"))).Where(b => b.Contains(plate)).ToArray();
        Assert.Equal(2, texts.Length);
        // The content is a bracketed signature, two spaces, then the filled template, one request
        // per employee in input order.
        Assert.Contains($"mobile=13800000001&content=【示例公司】  张三您好，您的车辆{plate}（小车）已登记&", texts[0]);
        Assert.Contains($"mobile=13800000002&content=【示例公司】  李四您好，您的车辆{plate}（货车）已登记&", texts[1]);
    }

    [Fact]
    public void GetErqrytrs_answers_the_transactions_of_the_dates_asked()
    {
        var account = Unique("755");
        object Trs(string time, string dir, string seq) => new { ACTNBR = account, ACTNAM = "示例公司", BNKTIM = time, CCYNBR = "10", ITMDIR = dir, OTHACT = "622", OTHNAM = "供应商甲", OTHOPN = "招商银行", NUSAGE = "货款", TXTDSM = "付款", TRSBAL = "1200.50", DTLSEQ = seq };
        // Rows on the start day, on the last second of the end day, and one second after it.
        Rows("bank.transactions", Trs("2031-03-01 08:00:00", "1", account + "a"), Trs("2031-03-05 23:59:59", "2", account + "b"), Trs("2031-03-06 00:00:01", "1", account + "c"));
        var answer = Post("GetErqrytrs", new { startTime = "20310301", endTime = "20310305" });
        Assert.Equal("S", (string)answer["ES_RET"]["CODE"]);
        var items = answer["IT_DATA"]["item"].Where(i => (string)i["ACTNBR"] == account).Select(i => $"{i["DTLSEQ"]} {i["BNKDATE"]} {i["BNKTIME"]} {i["ITMDIR"]} {i["OTHNAM"]}");
        // Only the first two fall in the range. Date and time lose their separators, and ITMDIR 1
        // becomes "-" while 2 becomes "+".
        Assert.Equal(new[] { account + "a 20310301 080000 - 供应商甲", account + "b 20310305 235959 + 供应商甲" }, items);
    }

    [Fact]
    public void sealAuthorize_answers_the_code_the_seal_service_gave()
    {
        var title = Unique("合同用印");
        var answer = Api.Text(Api.Call("sealAuthorize", "title", title, "sealId", "S01", "applyerUserName", "E1001", "applyCount", "2").body);
        // The grant the seal service recorded for this title; its safeCode must come back in the
        // answer.
        var grant = File.ReadAllLines(Path.Combine(Api.Run, "services", "data", "seal.authorizations.jsonl")).Select(JObject.Parse).Single(g => (string)g["title"] == title);
        Assert.Equal("OK," + grant["safeCode"], answer);
        Assert.Equal("S01 2 E1001", $"{grant["sealId"]} {grant["applyCount"]} {grant["applyerUserName"]}");
        // An empty sealId must answer text starting with "NG,".
        Assert.StartsWith("NG,", Api.Text(Api.Call("sealAuthorize", "title", title, "sealId", "", "applyerUserName", "E1001", "applyCount", "2").body));
    }

    /// <summary>
    /// All materials get the same ZGGXH '10x20'; the optional flags default to empty.
    /// </summary>
    static void Material(string matnr, string werks, string maktx, string zdpgl = "", string lvorm = "", string mmsta = "") =>
        Api.Sql("EKP", "INSERT INTO sap_Material (MATNR, WERKS, MAKTX, ZGGXH, ZDPGL, LVORM, MMSTA) VALUES (@m, @w, @t, '10x20', @z, @l, @s)",
                "@m", matnr, "@w", werks, "@t", maktx, "@z", zdpgl, "@l", lvorm, "@s", mmsta);

    [Fact]
    public void searchMaterial_finds_the_materials_matching_every_field_given()
    {
        var matnr = Unique("M");
        Material(matnr, "1010", "螺丝 M3");
        Material(matnr, "1020", "螺丝 M3");
        // The same material exists in two plants, and WERKS 1010 keeps one. A blank ZGGXH must not
        // filter out the '10x20' row.
        var answer = Form("searchMaterial", "searchParams", JsonConvert.SerializeObject(new { MATNR = matnr, WERKS = "1010", ZGGXH = " " }));
        Assert.Equal(1, (int)answer["count"]);
        Assert.Equal("1010 螺丝 M3", $"{answer["data"][0]["WERKS"]} {answer["data"][0]["MAKTX"]}");
    }

    [Fact]
    public void GetZDPGL_refuses_materials_managed_as_single_items()
    {
        string a = Unique("M"), b = Unique("M");
        Material(a, "1010", "A");
        Material(b, "1010", "B", zdpgl: "Y");
        // A material without ZDPGL passes with an empty msg.
        Assert.Equal("", (string)Form("GetZDPGL", "MATNR", JsonConvert.SerializeObject(new[] { a }))["msg"]);
        // Once any material in the list has ZDPGL "Y", the whole list is refused.
        Assert.Equal("WH11不能导入单品管理的物品", (string)Form("GetZDPGL", "MATNR", JsonConvert.SerializeObject(new[] { a, b }))["msg"]);
        Assert.Equal("未找到对应物料", (string)Form("GetZDPGL", "MATNR", JsonConvert.SerializeObject(new[] { Unique("M") }))["msg"]);
    }

    [Fact]
    public void GetLVORM_names_the_deleted_and_frozen_materials_of_each_plant()
    {
        string a = Unique("M"), b = Unique("M");
        Material(a, "1010", "A", lvorm: "X");
        Material(a, "1020", "A");
        Material(b, "1020", "B", mmsta: "99");
        // WERKS and MATNR are paired by index, giving (1010, a), (1020, a) and (1020, b).
        var answer = Form("GetLVORM", "WERKS", JsonConvert.SerializeObject(new[] { "1010", "1020", "1020" }), "MATNR", JsonConvert.SerializeObject(new[] { a, a, b }));
        // a is deleted (LVORM) in 1010 only and b frozen (MMSTA) in 1020. The message lists each
        // hit with a trailing separator and skips (1020, a).
        Assert.Equal($"1010 {a}已经删除，1020 {b}已经冻结，", (string)answer["msg"]);
    }

    [Fact]
    public void updateSAPYDH_signs_the_waybill_in_SAP_and_logs_it()
    {
        string waybill = Unique("YD"), openid = Unique("o");
        // The waybill goes into the invoice call; name, company and openid go to the log.
        var answer = Form("updateSAPYDH", "ZYDH", waybill, "name", "张三", "company", "hxdz", "openid", openid, "RFC", "ZSDFU_OA_09");
        Assert.Equal(200, (int)answer["code"]);
        Assert.Equal("S", (string)answer["data"]["ES_RET"]["CODE"]);
        Assert.Equal(waybill, (string)LastBody(Sap, "/800/OA/ZINVOICE")["IT_DATA"]["item"][0]["ZYDH"]);
        var log = Api.Sql("HXDZAPP", "SELECT ZYDH, name, company FROM KDLog WHERE openid = @o", "@o", openid);
        // The log row is found by its openid and holds the waybill, name and company.
        Assert.Equal(waybill + " 张三 hxdz", string.Join(" ", log.Rows[0].ItemArray));
    }

    [Fact]
    public void Honqm15_GetData_sums_the_stock_MES_holds_for_the_equipment()
    {
        var dev = Unique("5D");
        // Two storage areas for one device, with quantities 3 and 4.
        Rows("mes.honqm15", new { devNo = dev, mtArea = "A1", mtQty = 3 }, new { devNo = dev, mtArea = "A2", mtQty = 4 });
        var answer = Post("Honqm15_GetData", new { Program = "MES", IsFormal = "Y", devNo = dev });
        // The job answers the sum, 3 + 4 = 7.
        Assert.Equal("200 7", $"{answer["code"]} {answer["qty"]}");
        Assert.Equal(dev, (string)LastBody("mes.example", "/landezo/honqm15/getDataD1.ws")["devNo"]);
    }

    [Fact]
    public void XYLMESORSAP_asks_MES_for_numbers_starting_with_5_and_SAP_for_the_others()
    {
        // Unique with prefix "5D" gives a number starting with 5, so the MES path is taken; there
        // the SLABS item sums 2 + 5 = 7.
        var dev = Unique("5D");
        Rows("mes.honqm15", new { devNo = dev, mtQty = 2 }, new { devNo = dev, mtQty = 5 });
        Assert.Equal(7, (int)Post("XYLMESORSAP", new { Program = "MES", IsFormal = "Y", devNo = dev })["ET_DATA"]["item"][0]["SLABS"]);
        var matnr = Unique("M");
        Rows("sap.MARD", new { MATNR = matnr, WERKS = "1010", LGORT = "L01", SLABS = 12 }, new { MATNR = matnr, WERKS = "1020", LGORT = "L09", SLABS = 1 });
        // A material number starting with "M" goes to the inventory query. Only the row of plant
        // 1010 comes back.
        var item = Post("XYLMESORSAP", new { Program = "SAP", IsFormal = "Y", devFno = matnr, WERKS = "1010" })["ET_DATA"]["item"].Single();
        Assert.Equal("12 L01", $"{item["SLABS"]} {item["LGORT"]}");
        Assert.Equal(matnr, (string)LastBody(Sap, "/800/OA/INVENTORYQUERY")["devFno"]);
    }

    [Fact]
    public void Honqm13_SaveData_sends_the_rows_with_their_check_results_defaulted()
    {
        var no = Unique("MRO");
        // qmStatus is empty and qmTstatus "1".
        var answer = Post("Honqm13_SaveData", new { Program = "MES", IsFormal = "Y", data = new[] { new { qmNo = no, qmStatus = "", qmTstatus = "1" } } });
        Assert.Equal(200, (int)answer["code"]);
        var row = LastBody("mes.example", "/landezo/honqm13/saveQm13.ws")["data"][0];
        // The empty qmStatus is sent as "0", and a given value is kept.
        Assert.Equal(no + " 0 1", $"{row["qmNo"]} {row["qmStatus"]} {row["qmTstatus"]}");
    }

    [Fact]
    public void AssetsChange_answers_the_code_and_message_SAP_gave()
    {
        var asset = Unique("A");
        // Plain form fields, with an answer string of the form CODE:MSG.
        var answer = Api.Text(Api.Call("AssetsChange", "BUKRS", "1000", "ANLN1", asset, "ANLN2", "0", "KOSTL", "C1", "ORD43", "", "ZGLDW", "", "ZZCLB", "", "KFZKZ", "").body);
        // The answer is the host's code "S", a colon, then its message.
        Assert.Equal($"S:资产 {asset}-0 已修改", answer);
        Assert.Equal("C1", (string)LastBody(Sap, "/800/OA/ASSETSCHANGE")["IS_DATA"]["KOSTL"]);
    }
}
