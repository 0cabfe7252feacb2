/*
 * Tests the web service methods end to end. Each test seeds rows with Api.Sql and calls the
 * method, through Api.Call for plain parameters or through Api.Send or Post for form or JSON
 * bodies that carry a user:password credential. It then checks the reply and reads the tables
 * back. Every seeded code, barcode and openid is built from Key, so rows left by other runs don't
 * match a test's queries. Methods that need authorization get a credential row made just before
 * the call by Credential.
 */
using System;
using System.Linq;
using System.Web;
using Newtonsoft.Json.Linq;
using Xunit;

/// <summary>The jobs that rest on the SQL Server stand-in: credentials, the mailbox to the president,
/// barcode tin-plating, quotations and the mini program app.</summary>
public class SqlJobsTests
{
    /// <summary>
    /// Eight hex characters of a fresh GUID, fixed for the whole class. A prefix such as "B" + Key
    /// gives a value like "B1a2b3c4d" that no earlier run produced.
    /// </summary>
    static readonly string Key = Guid.NewGuid().ToString("N").Substring(0, 8);

    /// <summary>A credential row of [Authorization]; returns the user:password the caller sends.</summary>
    static string Credential()
    {
        // Each call inserts another row for the same user text; the tests rely only on some row
        // matching.
        string user = "sqljobs" + Key + ":secret";
        // The column holds the Base64 of the UTF-8 bytes of user:password, the text then handed to
        // Api.Send as the caller's credential.
        Api.Sql("cynotix", "insert into [Authorization]([Authorization]) values(@a)", "@a", Convert.ToBase64String(System.Text.Encoding.UTF8.GetBytes(user)));
        return user;
    }

    /// <summary>
    /// The body is parsed as a JSON object, so a reply that is not JSON fails the test with a parse
    /// exception.
    /// </summary>
    static JObject Post(string method, string form, string user) =>
        JObject.Parse(Api.Send(method, form, "application/x-www-form-urlencoded", user).body);

    /// <summary>
    /// Appending select SCOPE_IDENTITY() makes the same batch return the identity of the row just
    /// inserted; nameValues alternate parameter name and value.
    /// </summary>
    static int NewId(string catalog, string insert, params object[] nameValues) => Convert.ToInt32(Api.Sql(catalog, insert + " select SCOPE_IDENTITY()", nameValues).Rows[0][0]);

    [Fact]
    public void CheckAuthorization_refuses_a_call_without_the_header_or_with_one_not_in_the_table()
    {
        var missing = JObject.Parse(Api.Call("updateSalesQuotation", "BJDH", "B" + Key, "XJLH", "X").body);
        Assert.Equal(400, (int)missing["code"]);
        Assert.StartsWith("请在请求头携带用户验证信息", (string)missing["msg"]);
        var unknown = Post("updateSalesQuotation", "BJDH=B" + Key + "&XJLH=X", "nobody" + Key + ":wrong");
        Assert.StartsWith("未验证的用户", (string)unknown["msg"]);
    }

    [Fact]
    public void A_message_to_the_president_is_found_by_keyword_and_date_and_answered()
    {
        string emp = "E" + Key, today = DateTime.Now.ToString("yyyy-MM-dd"), yesterday = DateTime.Now.AddDays(-1).ToString("yyyy-MM-dd");
        Assert.Equal("OK", Api.Text(Api.Call("InsertGM_email", "empid", emp, "department", "研发部", "name", "张" + Key, "job", "工程师", "email_content", "建议增加\"班车\"").body));
        var found = JArray.Parse(Api.Text(Api.Call("GetGM_email", "empid", "张" + Key, "name", "", "startTime", today, "Endtime", today).body));
        Assert.Equal(emp, (string)found[0]["工号"]);
        Assert.Equal("研发部", (string)found[0]["部门"]);
        Assert.Equal("建议增加\"班车\"", (string)found[0]["内容"]);
        // A window of yesterday to yesterday returns empty text, so the date bounds filter out
        // today's row.
        Assert.Equal("", Api.Text(Api.Call("GetGM_email", "empid", emp, "name", "", "startTime", yesterday, "Endtime", yesterday).body));

        // The reply is addressed by the ID column taken from the search result.
        Assert.Equal("OK", Api.Text(Api.Call("UpdateGM_email", "ID", (string)found[0]["ID"], "reply", "已收到").body));
        var answered = JArray.Parse(Api.Text(Api.Call("GetGM_email", "empid", emp, "name", "", "startTime", today, "Endtime", today).body));
        Assert.Equal("已收到", (string)answered[0]["回复内容"]);
    }

    [Fact]
    public void A_barcode_put_in_by_the_procedure_is_found_and_an_unknown_one_is_not_uploaded()
    {
        string barcode = "BC" + Key;
        // Success is checked as the text true wrapped in markup, not as JSON.
        Assert.Contains(">true<", Api.Call("insertBarcode_Similarity", "Barcode", barcode, "waiXieName", "V01", "TinUpType", "1").body);
        Assert.Equal("", Api.Text(Api.Call("GetBarcode_Similarity", "barsn", barcode).body));
        Assert.Equal("1", Api.Sql("cynotix_MES", "select TinUpType from Barcode_Similarity where Barcode = @b", "@b", barcode).Rows[0][0]);
        Assert.Equal("NB" + Key + "二维码没有上传", Api.Text(Api.Call("GetBarcode_Similarity", "barsn", "NB" + Key).body));
    }

    [Fact]
    public void UpdateSalesQuotation_sets_the_inquiry_part_number_of_the_quotation()
    {
        // The head is seeded with BJStatus '1'; the form's BJDH matches Code, and XJLH is the
        // value written.
        Api.Sql("cynotix_MES", "insert ZSDT_SalesQuotation_HEAD(Code, BJStatus) values(@c, '1')", "@c", "B" + Key);
        var answer = Post("updateSalesQuotation", "BJDH=B" + Key + "&XJLH=X" + Key, Credential());
        Assert.Equal(200, (int)answer["code"]);
        Assert.Equal("X" + Key, Api.Sql("cynotix_MES", "select XJLH from ZSDT_SalesQuotation_HEAD where Code = @c", "@c", "B" + Key).Rows[0][0]);
    }

    [Fact]
    public void SumitSales_runs_the_inserts_updates_and_deletes_it_is_sent_as_one_batch()
    {
        int gone = NewId("cynotix_MES", "insert ZSDT_SalesQuotation_HEAD(Code, BJStatus) values(@c, '1')", "@c", "SG" + Key);
        int kept = NewId("cynotix_MES", "insert ZSDT_SalesQuotation_HEAD(Code, BJStatus) values(@c, '1')", "@c", "SK" + Key);
        // Insert takes a raw column list and value list, update takes a SET fragment plus ID, and
        // delete takes the ids in list.
        string batch = $@"{{""HID"":""1"",""databatch"":[
            {{""OPtype"":""insert"",""TABLE"":""ZSDT_SalesQuotation_HEAD"",""sqlfield"":""Code,BJStatus"",""sqlvalue"":""'SN{Key}','1'""}},
            {{""OPtype"":""update"",""TABLE"":""ZSDT_SalesQuotation_HEAD"",""sqlfield"":""BJStatus='2'"",""ID"":""{kept}""}},
            {{""OPtype"":""delete"",""TABLE"":""ZSDT_SalesQuotation_HEAD"",""list"":""{gone}""}}]}}";
        var answer = JObject.Parse(Api.Send("sumitSales", batch, "application/json", Credential()).body);
        Assert.Equal("提交成功", (string)answer["msg"]);
        // The single-character wildcard in "S_" + Key matches the SG, SK and SN codes alike.
        var rows = Api.Sql("cynotix_MES", "select Code, BJStatus from ZSDT_SalesQuotation_HEAD where Code like @k order by Code", "@k", "S_" + Key);
        // Only SK with status 2 and the new SN with status 1 remain, which shows SG was deleted.
        // Select("") returns every row.
        Assert.Equal("SK" + Key + ",2 SN" + Key + ",1", string.Join(" ", rows.Select("").Select(r => r[0] + "," + r[1])));
    }

    [Fact]
    public void AcceptSRM_gives_the_item_its_cheapest_accepted_quote_and_closes_the_inquiry_which_then_takes_no_more()
    {
        int hid = NewId("cynotix_MES", "insert into ZSDT_SALEPRI_HEAD(code, BJStatus) values(@c, '1')", "@c", "Q" + Key);
        Api.Sql("cynotix_MES", "insert into ZSDT_SALEPRI_ITEM(HID, RID, WLH, errmsg) values(@h, 1, @w, 'send') insert into ZSDT_SALEPRI_RECORD(HID, RID, WLH) values(@h, 1, @w)", "@h", hid, "@w", "M" + Key);
        // The shared prefix is left open so that each IT_DATA entry appends its supplier and price
        // and then closes.
        string quote = $@"{{""HID"":""{hid}"",""RID"":""1"",""WLH"":""M{Key}"",""CHSURE"":""4""";
        string data = $@"{{""IT_HEAD"":{{""HID"":""{hid}""}},""IT_DATA"":[{quote},""ZLIFNR"":""V1"",""NETPR_LC"":""12.5""}},{quote},""ZLIFNR"":""V2"",""NETPR_LC"":""11.25"",""QJPP"":""品牌""}}]}}";
        var answer = Post("acceptSRM", "data=" + HttpUtility.UrlEncode(data), Credential());
        Assert.Equal(200, (int)answer["code"]);
        var item = Api.Sql("cynotix_MES", "select GYS, SAPZDJ, QJPP, errmsg from ZSDT_SALEPRI_ITEM where HID = @h", "@h", hid).Rows[0];
        // Of 12.5 from V1 and 11.25 from V2, the lower wins. It is read back as 11.2500 with V2's
        // brand, and errmsg changes from send to ok.
        Assert.Equal("V2 11.2500 品牌 ok", string.Join(" ", item.ItemArray));
        // Both quotes are kept, not only the winner.
        Assert.Equal(2, Api.Sql("cynotix_MES", "select * from ZSDT_SALEPRI_SRM where HID = @h", "@h", hid).Rows.Count);
        Assert.Equal("3", Api.Sql("cynotix_MES", "select BJStatus from ZSDT_SALEPRI_HEAD where ID = @h", "@h", hid).Rows[0][0]);
        var again = Post("acceptSRM", "data=" + HttpUtility.UrlEncode(data), Credential());
        Assert.StartsWith("当前报价已完成", (string)again["msg"]);
    }

    [Fact]
    public void AcceptGYS_stores_the_supplier_quote_details_on_its_SRM_row_until_purchasing_has_approved_it()
    {
        int hid = NewId("cynotix_MES", "insert into ZSDT_SALEPRI_HEAD(code, BJStatus) values(@c, '1')", "@c", "Q" + Key);
        Api.Sql("cynotix_MES", "insert into ZSDT_SALEPRI_SRM(HID, RID, WLH, ZLIFNR, STATUS) values(@h, 1, @w, 'V3', 1)", "@h", hid, "@w", "G" + Key);
        string data = $@"{{""IT_HEAD"":{{""HID"":""{hid}""}},""IT_DATA"":[{{""HID"":""{hid}"",""RID"":""1"",""WLH"":""G{Key}"",""ZLIFNR"":""V3"",""NETPR_LC"":""9.8"",""feedback"":""可供货""}}]}}";
        var answer = Post("acceptGYS", "data=" + HttpUtility.UrlEncode(data), Credential());
        Assert.Equal(200, (int)answer["code"]);
        var row = Api.Sql("cynotix_MES", "select STATUS, NETPR_LC, feedback from ZSDT_SALEPRI_SRM where HID = @h", "@h", hid).Rows[0];
        Assert.Equal("2 9.8 可供货", string.Join(" ", row.ItemArray));

        // Setting STATUS to 9 directly stands for purchasing's approval. The refusal is a JSON
        // array text naming row 0, the zero-based index into IT_DATA.
        Api.Sql("cynotix_MES", "update ZSDT_SALEPRI_SRM set STATUS = 9 where HID = @h", "@h", hid);
        var approved = Post("acceptGYS", "data=" + HttpUtility.UrlEncode(data), Credential());
        Assert.StartsWith("[\"第0行采购已经审核不允许再传\"]", (string)approved["msg"]);
    }

    [Fact]
    public void SignforSearch_lists_the_sign_for_records_of_an_openid()
    {
        Api.Sql("HXDZAPP", "insert into KDLog(openid, company, ZYDH, name) values(@o, 'hxdz', @y, '李四')", "@o", "o" + Key, "@y", "SF" + Key);
        var answer = JObject.Parse(Api.Text(Api.Call("signforSearch", "openid", "o" + Key).body));
        // The message reports the count of rows found, here one.
        Assert.Equal("找到1条数据", (string)answer["msg"]);
        Assert.Equal("SF" + Key, (string)answer["data"][0]["ZYDH"]);
    }

    [Fact]
    public void PageID_answers_the_menu_its_controls_and_its_flow_controls()
    {
        // The menu names the flow, the control names the menu, and the flow control names both the
        // flow and the control, so each array in the reply has one linked row.
        Api.Sql("HXDZAPP", @"insert into SysMenu(MenuCode, MenuName, FlowCode, FlowName) values(@m, '请假', @f, '请假流程')
            insert into SysControl(ControlCode, ControlName, ControlType, isShow, MenuCode, orderId) values(@c, '天数', 'number', 1, @m, 1)
            insert into FlowControl(FlowCode, FlowControlCode, FlowControlName, ControlCode, FlowControlType) values(@f, @fc, '主管审批', @c, 'edit')",
            "@m", "P" + Key, "@f", "F" + Key, "@c", "C" + Key, "@fc", "FC" + Key);
        var page = JObject.Parse(Api.Text(Api.Call("PageID", "PageId", "P" + Key).body));
        Assert.Equal("F" + Key, (string)page["MenuTOFlow"][0]["FlowCode"]);
        // The MenuTOControl entries carry FlowControlCode, so the control list comes back joined
        // with its flow controls.
        Assert.Equal("FC" + Key, (string)page["MenuTOControl"][0]["FlowControlCode"]);
        Assert.Equal("主管审批", (string)page["FlowTOControl"][0]["FlowControlName"]);
        // An unknown page id answers plain text, not JSON.
        Assert.Equal("找不到对应菜单ID，请确认是否配置错误", Api.Text(Api.Call("PageID", "PageId", "none" + Key).body));
    }

    [Fact]
    public void GetEnumerationType_answers_the_rows_of_the_table_named()
    {
        Api.Sql("HXDZAPP", "insert into SysMenu(MenuCode, MenuName) values(@m, '枚举')", "@m", "T" + Key);
        // Type names a table directly, and every row of that table comes back.
        var answer = JObject.Parse(Api.Text(Api.Call("GetEnumerationType", "Type", "SysMenu").body));
        Assert.Equal("true", (string)answer["IsSuccess"]);
        // Contains is used because SysMenu also holds rows from other tests and runs.
        Assert.Contains("T" + Key, answer["Type"].Select(r => (string)r["MenuCode"]));
    }
}
