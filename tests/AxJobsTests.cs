/*
 * Tests of the web methods that read and write the AX tables: each test seeds rows with Put or
 * New, passes a method name and alternating name/value strings, and compares the string answer,
 * mostly "true", "false", an empty string or a new number. It then reads the affected table back
 * with Row, Rows and Get, whose values come back as strings, so numbers are compared as "6" or
 * "2.5" and dates with a time part. The form arrays hold defaults in name, value order, and With
 * swaps or adds fields per test, so one array serves several methods. Keys come from Key or from
 * DateTime.Now.Ticks.
 */
using System;
using System.Linq;
using Xunit;
using static AxData;

/// <summary>The web methods that work through AXhelp and the AX stand-in.</summary>
public class AxJobsTests
{
    // ---- burning and ICT code lists ----
    static (string item, long recId) BurningCodes()
    {
        string item = Key("IT");
        // The three rows take recId, recId + 1 and recId + 2, so a test can address the middle row
        // by recId + 1 without querying for it.
        long recId = DateTime.Now.Ticks;
        // Two rows share version V1 and one has V2, so a list filtered on V1 gives two codes,
        // while the unfiltered list gives all three.
        Put("Hon_BurningCode", "RecId", recId, "ItemId", item, "InventSizeId", "V1", "BurningCode", "B1", "CustItemId", "P1", "CustAccount", "K1");
        Put("Hon_BurningCode", "RecId", recId + 1, "ItemId", item, "InventSizeId", "V1", "BurningCode", "B2", "CustItemId", "P2", "CustAccount", "K2");
        Put("Hon_BurningCode", "RecId", recId + 2, "ItemId", item, "InventSizeId", "V2", "BurningCode", "B3", "CustItemId", "P3", "CustAccount", "K3");
        return (item, recId);
    }

    /// <summary>
    /// Each variant adds a field per code: BurningCode gives codes only, New adds the customer item
    /// after "|", New9 adds the customer account too, and A, called with an empty version, puts the
    /// version in front of every code.
    /// </summary>
    [Theory]
    [InlineData("BurningCode", "V1", "B1;B2")]
    [InlineData("BurningCodeNew", "V1", "B1|P1;B2|P2")]
    [InlineData("BurningCodeNew9", "V1", "B1|P1|K1;B2|P2|K2")]
    [InlineData("BurningCodeA", "", "V1|B1;V1|B2;V2|B3")]
    public void BurningCode_lists_give_the_codes_of_the_item_version(string method, string version, string codes)
    {
        var (item, _) = BurningCodes();
        Assert.Equal(codes, Ok(method, "ItemId", item, "InventSizeId", version, "company", Co));
    }

    [Fact]
    public void BurningCodeE_gives_the_code_of_the_record()
    {
        var (_, recId) = BurningCodes();
        // recId + 1 is the second seeded row, whose code is B2, so the answer also shows the
        // lookup goes by record id and not by item.
        Assert.Equal("B2", Ok("BurningCodeE", "recid", (recId + 1).ToString(), "company", Co));
    }

    [Fact]
    public void ICTCode_gives_the_codes_of_the_type()
    {
        string item = Key("IT");
        // The two rows differ only in Type, so getting T1 and not T2 shows the method filters on
        // the type; strTpye is the field name as the method spells it.
        Put("Hon_BurningCodeSet", "ItemId", item, "InventSizeId", "V1", "Type", "ICT", "BurningCode", "T1");
        Put("Hon_BurningCodeSet", "ItemId", item, "InventSizeId", "V1", "Type", "FCT", "BurningCode", "T2");
        Assert.Equal("T1", Ok("ICTCode", "ItemId", item, "InventSizeId", "V1", "strTpye", "ICT", "company", Co));
    }

    [Fact]
    public void A_company_AXhelp_has_no_logon_for_gets_the_not_logged_on_error()
    {
        // Api.Call gives the HTTP status and body; unlike the other tests, the expected answer
        // here is a server error whose body says the company is not logged on.
        var (status, body) = Api.Call("BurningCode", "ItemId", "X", "InventSizeId", "V1", "company", "abc");
        Assert.Equal(500, status);
        Assert.Contains("not logged on", body);
    }

    // ---- expense reports and lines ----
    [Fact]
    public void checkDimension_is_true_for_a_cost_centre_of_the_cost_types_account()
    {
        string cost = Key("CT"), account = Key("66"), centre = Key("CC");
        // The chain the check follows: the cost type points to account 66..., of type 0, which
        // exists in LedgerTable, and the centre is a dimension with code 1.
        Put("TrvCostType", "CostType", cost, "AccountNum", account, "AccountType", 0);
        Put("LedgerTable", "AccountNum", account);
        Put("Dimensions", "DimensionCode", 1, "Num", centre);
        Assert.Equal("true", Ok("checkDimension", "Dimension", centre, "CostType", cost, "company", Co));
    }

    [Fact]
    public void deleteExpnum_deletes_the_report_and_its_lines()
    {
        string exp = Key("EXP");
        // A header with one line; both tables must be empty afterwards, so the method has to
        // delete the lines as well as the header.
        Put("TrvExpTable", "ExpNumber", exp);
        Put("TrvExpTrans", "ExpNumber", exp, "LineNumber", 1);
        Assert.Equal("true", Ok("deleteExpnum", "expnum", exp, "company", Co));
        Assert.Empty(Rows("TrvExpTable", "ExpNumber", exp));
        Assert.Empty(Rows("TrvExpTrans", "ExpNumber", exp));
    }

    /// <summary>A form with the fields given, the others as in the form (ASMX reads the fields its method takes).</summary>
    static string[] With(string[] form, params string[] nameValues)
    {
        // The form is copied, so the shared static arrays are never changed by one test.
        var f = form.ToList();
        for (int i = 0; i < nameValues.Length; i += 2)
        {
            // IndexOf finds only the first match. An even index is a field name, so its value is
            // replaced: With(LineForm, "Dimension", "CC7") sets the value at index 1. A miss gives
            // -1 and -1 % 2 is -1 in C#, so the pair is appended, as is a match at an odd index,
            // which is a value and not a name.
            int at = f.IndexOf(nameValues[i]);
            if (at % 2 == 0) f[at + 1] = nameValues[i + 1];
            else f.AddRange(new[] { nameValues[i], nameValues[i + 1] });
        }
        return f.ToArray();
    }

    /// <summary>Puts a record with a cost centre made from its key; returns the key.</summary>
    static string WithCentre(string table, string field, string key)
    {
        // The cost centre is always "CC" plus the key, so a test can predict the centre a report,
        // line or requisition inherits.
        Put(table, field, key, "Dimension[2]", "CC" + key);
        return key;
    }

    static string Employee() { return WithCentre("EmplTable", "EmplId", Key("E")); }
    static string ExpenseReport() { return WithCentre("TrvExpTable", "ExpNumber", Key("EXP")); }
    static string Requisition() { return WithCentre("PurchReqTable", "PurchReqId", Key("PR")); }
    /// <summary>
    /// One item priced at 2.5 under ModuleType 1; with PurchQty 4 from ReqLineForm the expected
    /// line amount is 4 × 2.5 = 10.
    /// </summary>
    static string PricedItem() { return New("InventTableModule", "ItemId", "IT", "ModuleType", 1, "Price", 2.5); }
    /// <summary>
    /// A purchase line for item IT7, which the quality-order tests expect to see copied into the
    /// order.
    /// </summary>
    static string Lot() { return New("PurchLine", "InventTransId", "LOT", "PurchId", "PO1", "ItemId", "IT7"); }

    /// <summary>
    /// Defaults for a report header; Employee and ExpNumber are added per test through With, and
    /// TrvReportDate is expected back as 2024-05-01T08:00:00.
    /// </summary>
    static readonly string[] ReportForm = { "Txt1", "taxi", "Txt2", "visit", "CustAccount", "", "VendAccount", "V01", "TrvReportDate", "2024-05-01",
        "company", Co, "BankName", "ICBC", "BankAccount", "6222", "OATitle", "trip" };

    [Fact]
    public void TrvExpTableInsert_numbers_the_report_with_the_employees_cost_centre()
    {
        string emp = Employee();
        // Employee is not in ReportForm, so With appends it; the answer is the new report number.
        string exp = Ok("TrvExpTableInsert", With(ReportForm, "Employee", emp));
        Assert.StartsWith("EXP", exp);
        var rec = Row("TrvExpTable", "ExpNumber", exp);
        Assert.Equal(emp, Get(rec, "Employee"));
        Assert.Equal("CC" + emp, Get(rec, "Dimension[2]"));
        Assert.Equal("2024-05-01T08:00:00", Get(rec, "TrvReportDate"));
    }

    [Fact]
    public void TrvExpTableInsert_A_creates_the_report_once_and_answers_its_number_again()
    {
        string exp = Key("EXP"), emp = Employee();
        // The same call is made twice and both times must give the given number, so a second call
        // must neither fail nor pick a new one.
        Assert.Equal(exp, Ok("TrvExpTableInsert_A", With(ReportForm, "ExpNumber", exp, "Employee", emp)));
        Assert.Equal(exp, Ok("TrvExpTableInsert_A", With(ReportForm, "ExpNumber", exp, "Employee", emp)));
        Assert.Equal("ICBC", Get(Row("TrvExpTable", "ExpNumber", exp), "BankName"));
    }

    [Fact]
    public void TrvExpTableInsert_ANew_keeps_the_OA_title()
    {
        string exp = Key("EXP");
        Assert.Equal(exp, Ok("TrvExpTableInsert_ANew", With(ReportForm, "ExpNumber", exp, "Employee", Employee())));
        Assert.Equal("trip", Get(Row("TrvExpTable", "ExpNumber", exp), "OATitle"));
    }

    static string CostType(string account, int type)
    {
        string cost = Key("CT");
        // AccountType is stored as a number and read back as a string, so a type of 2 is checked
        // as "2".
        Put("TrvCostType", "CostType", cost, "AccountNum", account, "AccountType", type);
        return cost;
    }

    /// <summary>
    /// Dimension is empty, so by default a line takes the report's centre; AmountCurr 12.5 and
    /// RealAmountCurr 10 differ so a test can tell which one a method stored.
    /// </summary>
    static readonly string[] LineForm = { "Dimension", "", "LineNumber", "1", "ExpType", "1", "PayMethod", "Cash", "TransDate", "2024-05-02",
        "ExchangeCode", "CNY", "AmountCurr", "12.5", "RealAmountCurr", "10", "AdditionalInformation", "", "Notes", "n", "company", Co,
        "DateFrom", "2024-05-03", "DateTo", "2024-05-04", "Location", "Wuhan" };

    [Fact]
    public void TrvExpTrans_adds_the_line_with_the_account_of_its_cost_type()
    {
        string exp = ExpenseReport(), cost = CostType("6601", 2);
        Assert.Equal("true", Ok("TrvExpTrans", With(LineForm, "ExpNumber", exp, "CostType", cost)));
        var rec = Row("TrvExpTrans", "ExpNumber", exp);
        // All four come from different places: account and type from the cost type, centre from
        // the report (Dimension is empty) and amount from the form.
        Assert.Equal(("6601", "2", "CC" + exp, "12.5"), (Get(rec, "AccountNum"), Get(rec, "AccountType"), Get(rec, "Dimension[2]"), Get(rec, "AmountCurr")));
    }

    [Fact]
    public void TrvExpTransNew_keeps_the_paid_amount()
    {
        string exp = ExpenseReport();
        Assert.Equal("true", Ok("TrvExpTransNew", With(LineForm, "ExpNumber", exp, "CostType", CostType("6602", 0))));
        // The form sends RealAmountCurr 10, so "10" shows this variant keeps the paid amount and
        // not AmountCurr.
        Assert.Equal("10", Get(Row("TrvExpTrans", "ExpNumber", exp), "RealAmountCurr"));
    }

    [Fact]
    public void TrvExpTrans_A_takes_the_cost_centre_given()
    {
        string exp = ExpenseReport();
        // Dimension is the first pair of LineForm, so With replaces its empty value and the line
        // must take CC7 instead of the report's centre.
        Assert.Equal("true", Ok("TrvExpTrans_A", With(LineForm, "Dimension", "CC7", "ExpNumber", exp, "CostType", CostType("6603", 0))));
        Assert.Equal("CC7", Get(Row("TrvExpTrans", "ExpNumber", exp), "Dimension[2]"));
    }

    [Fact]
    public void TrvExpTrans_B_adds_the_allowance_line_once_and_is_true_again()
    {
        string exp = ExpenseReport(), cost = CostType("6604", 0);
        // Two identical calls must both answer "true"; Location and DateFrom come only from the
        // form's trailing fields.
        Assert.Equal("true", Ok("TrvExpTrans_B", With(LineForm, "ExpNumber", exp, "CostType", cost)));
        Assert.Equal("true", Ok("TrvExpTrans_B", With(LineForm, "ExpNumber", exp, "CostType", cost)));
        var rec = Row("TrvExpTrans", "ExpNumber", exp);
        Assert.Equal(("Wuhan", "2024-05-03T08:00:00", "CC" + exp), (Get(rec, "Location"), Get(rec, "DateFrom"), Get(rec, "Dimension[2]")));
    }

    [Fact]
    public void TrvExpTrans_BNew_keeps_the_paid_amount_and_place()
    {
        string exp = ExpenseReport();
        // RealAmountCurr is already in LineForm, so With replaces 10 with 11 in place.
        Assert.Equal("true", Ok("TrvExpTrans_BNew", With(LineForm, "Dimension", "CC8", "ExpNumber", exp, "CostType", CostType("6605", 0), "RealAmountCurr", "11")));
        var rec = Row("TrvExpTrans", "ExpNumber", exp);
        Assert.Equal(("11", "Wuhan"), (Get(rec, "RealAmountCurr"), Get(rec, "Location")));
    }

    [Fact]
    public void TrvExpTable_update_approves_a_report_made_by_TrvExpTableInsert_and_its_lines()
    {
        string exp = Ok("TrvExpTableInsert", With(ReportForm, "Employee", Employee()));
        string cost = CostType("6606", 1);
        Assert.Equal("true", Ok("TrvExpTrans", With(LineForm, "ExpNumber", exp, "CostType", cost)));
        // The second line overrides LineNumber to 2 so the two lines differ; both must be
        // approved.
        Assert.Equal("true", Ok("TrvExpTrans_A", With(LineForm, "ExpNumber", exp, "CostType", cost, "LineNumber", "2")));
        Assert.Equal("true", Ok("TrvExpTable_update", "ExpNumber", exp, "company", Co));
        Assert.Equal("3", Get(Row("TrvExpTable", "ExpNumber", exp), "ApprovalStatus"));
        Assert.All(Rows("TrvExpTrans", "ExpNumber", exp), l => Assert.Equal("3", Get(l, "ApprovalStatus")));
        // A report number no row has must give "false".
        Assert.Equal("false", Ok("TrvExpTable_update", "ExpNumber", Key("EXP"), "company", Co));
    }

    [Fact]
    public void test_reads_a_dimension_in_company_hxhy()
    {
        Assert.Equal("true", Ok("test"));
    }

    [Fact]
    public void The_logon_tests_log_on_to_their_company_and_tell_a_logon_error()
    {
        // Each call must answer with the success text for its company.
        Assert.Equal("登陆成功", Ok("testAAA"));
        Assert.Equal("登陆成功", Ok("testHHGD"));
        // A malformed file at this path makes the next call fail; the delete sits in finally so a
        // failed assertion cannot leave it for later tests, and the call after it must succeed
        // again.
        string file = System.IO.Path.Combine(Api.Run, "ax", "jmhy.json");
        System.IO.File.WriteAllText(file, "{ broken");
        try { Assert.NotEqual("登陆成功", Ok("testJMHY")); }
        finally { System.IO.File.Delete(file); }
        Assert.Equal("登陆成功", Ok("testJMHY"));
    }

    // ---- purchase requisitions ----
    [Fact]
    public void Gethon_SafetyStockTable_Qty_gives_last_months_quantity()
    {
        string item = Key("IT");
        // The row is for April 2024; the query sends year and month as strings, and the quantity
        // 35 must come back.
        Put("Hon_SafetyStockTable", "ItemId", item, "wMSLocationId", "B1", "InventLocationId", "W1", "Year", 2024, "Month", 4, "Qty", 35);
        Assert.Equal("35", Ok("Gethon_SafetyStockTable_Qty", "company", Co, "ItemId", item, "wMSLocationId", "B1", "InventLocationId", "W1", "year", "2024", "month", "4"));
    }

    static readonly string[] ReqLineForm = { "PurchQty", "4", "InventLocationId", "W1", "wMSLocationId", "B1", "IWS_PurchNotes", "urgent",
        "Hon_DesignRemark", "", "lineNum", "1", "company", Co, "dimension", "" };

    [Fact]
    public void GetPurchReqLine_gives_the_amount_at_the_purchase_price()
    {
        // Parsed as decimal, so "10", "10.0" and "10.00" all pass.
        Assert.Equal(10m, decimal.Parse(Ok("GetPurchReqLine", With(ReqLineForm, "ItemId", PricedItem()))));
    }

    [Fact]
    public void PurchReqLine_adds_the_priced_line_to_the_requisition()
    {
        string req = Requisition();
        Assert.Equal("true", Ok("PurchReqLine", With(ReqLineForm, "PurchReqId", req, "ItemId", PricedItem())));
        var rec = Row("PurchReqLine", "PurchReqId", req);
        // CNY is not in the form, so the method supplies the currency; the price comes from the
        // priced item and the centre from the requisition.
        Assert.Equal(("4", "2.5", "10", "CNY", "urgent", "CC" + req), (Get(rec, "PurchQty"), Get(rec, "PurchPrice"), Get(rec, "LineAmount"),
            Get(rec, "CurrencyCode"), Get(rec, "IWS_PurchNotes"), Get(rec, "Dimension[2]")));
    }

    [Fact]
    public void PurchReqLine_A_takes_the_cost_centre_given()
    {
        string req = Requisition();
        // The form's dimension field is empty by default; CC9 here must override the requisition's
        // centre.
        Assert.Equal("true", Ok("PurchReqLine_A", With(ReqLineForm, "PurchReqId", req, "ItemId", PricedItem(), "dimension", "CC9")));
        Assert.Equal("CC9", Get(Row("PurchReqLine", "PurchReqId", req), "Dimension[2]"));
    }

    static readonly string[] ReqForm = { "company", Co, "SubmittedDateTime", "2024-05-01", "RequiredDate", "2024-05-10", "PurchReqName", "parts" };

    [Fact]
    public void PurchReqTable_numbers_the_requisition_with_the_requisitioners_cost_centre()
    {
        string emp = Employee();
        string req = Ok("PurchReqTable", With(ReqForm, "Requisitioner", emp));
        Assert.StartsWith("PR", req);
        var rec = Row("PurchReqTable", "PurchReqId", req);
        // RequiredDate is sent as 2024-05-10 and expected back with 08:00 as its time.
        Assert.Equal((emp, "CC" + emp, "parts", "2024-05-10T08:00:00"), (Get(rec, "Requisitioner"), Get(rec, "Dimension[2]"), Get(rec, "PurchReqName"), Get(rec, "RequiredDate")));
    }

    [Fact]
    public void PurchReqTable_A_creates_the_requisition_once()
    {
        string req = Key("PR");
        Assert.Equal(req, Ok("PurchReqTable_A", With(ReqForm, "PurchReqId", req, "Requisitioner", Employee())));
        // A second call for the same id with no requisitioner answers empty, and Single then
        // checks that no second row was written.
        Assert.Equal("", Ok("PurchReqTable_A", With(ReqForm, "PurchReqId", req, "Requisitioner", "")));
        Assert.Single(Rows("PurchReqTable", "PurchReqId", req));
    }

    [Fact]
    public void PurchReqTable_update_approves_a_requisition_made_by_PurchReqTable_and_its_lines()
    {
        string req = Ok("PurchReqTable", With(ReqForm, "Requisitioner", Employee()));
        Assert.Equal("true", Ok("PurchReqLine", With(ReqLineForm, "PurchReqId", req, "ItemId", PricedItem())));
        // lineNum 2 keeps the second line apart from the first; both lines and the header must end
        // with status 8.
        Assert.Equal("true", Ok("PurchReqLine", With(ReqLineForm, "PurchReqId", req, "ItemId", PricedItem(), "lineNum", "2")));
        Assert.Equal("true", Ok("PurchReqTable_update", "PurchReqId", req, "company", Co));
        Assert.Equal("8", Get(Row("PurchReqTable", "PurchReqId", req), "Status"));
        Assert.Equal(new[] { "8", "8" }, Rows("PurchReqLine", "PurchReqId", req).Select(l => Get(l, "Status")));
        Assert.Equal("false", Ok("PurchReqTable_update", "PurchReqId", Key("PR"), "company", Co));
    }

    [Fact]
    public void GPExpiryDate_writes_the_date_for_the_item_and_vendor()
    {
        string item = Key("IT");
        Assert.Equal("", Ok("GPExpiryDate", "m_ItemId", item, "m_VendAccount", "V01", "m_transDate", "2024-06-01", "company", Co));
        var rec = Row("Hon_GPExpiryDate", "ItemId", item);
        // Unlike the report and requisition dates, this date is expected back at midnight.
        Assert.Equal(("V01", "2024-06-01T00:00:00"), (Get(rec, "VendAccount"), Get(rec, "TransDate")));
    }

    // ---- SMT order transfer ----
    static readonly string[] SmtForm = { "m_transDate", "2024-05-01", "m_smtUSer", "u1", "company", Co, "m_itemId", "IT1", "m_qty", "5",
        "m_inventBatchId", "BT1" };

    [Fact]
    public void Hon_CheckProdSMTChangeTable_passes_a_known_vendor_and_a_new_SMT_order()
    {
        // New makes a vendor row and gives its account; an empty answer is the passing result of
        // the check.
        string vend = New("VendTable", "AccountNum", "V");
        Assert.Equal("", Ok("Hon_CheckProdSMTChangeTable", With(SmtForm, "m_VendId", vend, "m_smtId", Key("SMT"))));
    }

    [Fact]
    public void Hon_CreateProdSMTChangeTable_numbers_the_transfer()
    {
        string smt = Key("SMT");
        string id = Ok("Hon_CreateProdSMTChangeTable", With(SmtForm, "m_VendId", "V01", "m_smtId", smt));
        // The answer is the new transfer id, and its header row must carry the SMT order that was
        // sent.
        Assert.Equal(smt, Get(Row("Hon_ProdSMTChangeTable", "ProdSMTChangeId", id), "SmtId"));
    }

    [Fact]
    public void Hon_CheckProdSMTChangeTrans_passes_the_transfer_and_the_production_order()
    {
        // Both records exist before the check, so an empty answer means it found them.
        string id = New("Hon_ProdSMTChangeTable", "ProdSMTChangeId", "SMT"), prod = New("ProdTable", "ProdId", "P");
        Assert.Equal("", Ok("Hon_CheckProdSMTChangeTrans", With(SmtForm, "m_ProdSMTChangeId", id, "m_prodId", prod)));
    }

    [Fact]
    public void Hon_CheckProdSMTChangeTrans2_needs_both_production_orders_and_the_vendor()
    {
        // Two New calls with the same prefix give two distinct production orders, as the check
        // needs both the original and the new one.
        string org = New("ProdTable", "ProdId", "P"), prod = New("ProdTable", "ProdId", "P"), vend = New("VendTable", "AccountNum", "V");
        Assert.Equal("", Ok("Hon_CheckProdSMTChangeTrans2", With(SmtForm, "m_OrgprodId", org, "m_vendId", vend, "m_prodId", prod)));
    }

    [Fact]
    public void Hon_CreateProdSMTChangeTrans_adds_the_line()
    {
        string id = Key("SMT");
        // The id is only a key with no header row; the line takes item, quantity and batch from
        // SmtForm and the original order from m_OrgprodId.
        Assert.Equal("true", Ok("Hon_CreateProdSMTChangeTrans", With(SmtForm, "m_ProdSMTChangeId", id, "m_OrgprodId", "P1", "m_prodId", "P2")));
        var rec = Row("Hon_ProdSMTChangeTrans", "ProdSMTChangeId", id);
        Assert.Equal(("IT1", "5", "BT1", "P1"), (Get(rec, "ItemId"), Get(rec, "Qty"), Get(rec, "InventBatchId"), Get(rec, "OrgProdId")));
    }

    [Fact]
    public void Hon_deleteProdSMTChangeTable_deletes_the_transfer_and_its_lines()
    {
        string id = New("Hon_ProdSMTChangeTable", "ProdSMTChangeId", "SMT");
        Put("Hon_ProdSMTChangeTrans", "ProdSMTChangeId", id);
        Assert.Equal("true", Ok("Hon_deleteProdSMTChangeTable", "m_ProdSMTChangeId", id, "company", Co));
        Assert.Empty(Rows("Hon_ProdSMTChangeTable", "ProdSMTChangeId", id));
        Assert.Empty(Rows("Hon_ProdSMTChangeTrans", "ProdSMTChangeId", id));
    }

    [Fact]
    public void Hon_CheckPurch_is_true_when_the_quantities_agree()
    {
        string po = Key("PO");
        // The stored quantities equal the ones sent, 10 and 2, which is the case the check answers
        // "true" for.
        Put("Hon_StockOrderLine", "PurchId", po, "ItemId", "IT1", "Qty", 10, "QtyCancel", 2);
        Assert.Equal("true", Ok("Hon_CheckPurch", "company", Co, "PurchId", po, "ItemId", "IT1", "Qty", "10", "QtyCancel", "2"));
    }

    [Fact]
    public void Hon_PauseInvent_insert_records_the_paused_order()
    {
        string prod = Key("P");
        Assert.Equal("true", Ok("Hon_PauseInvent_insert", "ProdId", prod, "ItemId", "IT1", "Hon_PauseReason", "2", "remarks", "wait", "Qty", "7", "company", Co));
        var rec = Row("Hon_PauseInvent", "ProdId", prod);
        Assert.Equal(("2", "wait", "7"), (Get(rec, "Hon_PauseReason"), Get(rec, "Remarks"), Get(rec, "Qty")));
    }

    // ---- quality orders of the receiving system ----
    static readonly string[] QualityForm = { "transdate", "2024-05-01", "Qty", "3", "vendBatch", "VB1", "company", Co, "IWS_QualityOrderId", "QO1", "name", "n1" };

    [Fact]
    public void IWS_CreateQualityOrder_makes_an_order_for_a_purchase_lot_only()
    {
        string lot = Lot();
        // The item comes from the purchase line (IT7) and the vendor batch from the form; a key
        // with no purchase line must give "false".
        Assert.Equal("true", Ok("IWS_CreateQualityOrder", With(QualityForm, "inventTransId", lot)));
        Assert.Equal(("IT7", "VB1"), (Get(Row("IWS_QualityOrderTrans", "InventTransId", lot), "ItemId"), Get(Row("IWS_QualityOrderTrans", "InventTransId", lot), "VendBatch")));
        Assert.Equal("false", Ok("IWS_CreateQualityOrder", With(QualityForm, "inventTransId", Key("LOT"))));
    }

    /// <summary>
    /// The On variant leaves Name empty while the Test variant stores the form's name n1.
    /// </summary>
    [Theory]
    [InlineData("IWS_CreateQualityOrderOn", "")]
    [InlineData("IWS_CreateQualityOrderTest", "n1")]
    public void IWS_CreateQualityOrderOn_and_Test_put_the_order_under_its_header(string method, string name)
    {
        string lot = Lot();
        Assert.Equal("true", Ok(method, With(QualityForm, "inventTransId", lot)));
        var rec = Row("IWS_QualityOrderTrans", "InventTransId", lot);
        Assert.Equal(("QO1", "VB1", name), (Get(rec, "IWS_QualityOrderId"), Get(rec, "VendBatch"), Get(rec, "Name")));
    }

    [Theory]
    [InlineData("IWS_CreateQualityTableTest")]
    [InlineData("IWS_CreateQualityTableTestOn")]
    public void IWS_CreateQualityTable_numbers_the_header(string method)
    {
        string id = Ok(method, "company", Co);
        Assert.StartsWith("QO", id);
        // The result is discarded; only the lookup of the header by the returned id is made.
        Row("IWS_QualityOrderTable", "IWS_QualityOrderId", id);
    }

    // ---- contract payment ----
    [Theory]
    [InlineData("Hon_CreateLedgerJournalTrans")]
    [InlineData("Hon_CreateLedgerJournalTrans1")]
    public void Hon_CreateLedgerJournalTrans_journals_a_payment(string method)
    {
        // A RECDID made from ticks lets the journal line be found by RefRecId afterwards.
        string recId = DateTime.Now.Ticks.ToString();
        Assert.Equal("", Ok(method, "company", Co, "contract", "C1", "RECDID", recId));
        Assert.StartsWith("LJ", Get(Row("LedgerJournalTrans", "RefRecId", recId), "JournalNum"));
    }

    // ---- inventory journals ----
    static readonly string[] JournalForm = { "company", Co, "ItemId", "IT1", "vendId", "V01", "Qty", "6", "transdate", "2024-05-01", "vendBatch", "VB1",
        "m_wMSLocationId", "B7", "num", "1", "VendAccount", "V02", "VendLotNo", "L1" }; // transdate also fills TransDate (names compare without case)

    static string Journal(bool withLine)
    {
        string id = Key("IJ");
        // Posted 0 keeps the journal open; with a line, it holds item IT1 and quantity 6, matching
        // JournalForm.
        Put("InventJournalTable", "JournalId", id, "Posted", 0);
        if (withLine) Put("InventJournalTrans", "JournalId", id, "ItemId", "IT1", "Qty", 6);
        return id;
    }

    [Fact]
    public void Hon_CreateInventJournalTable_numbers_the_journal()
    {
        string id = Ok("Hon_CreateInventJournalTable", "company", Co, "vendId", "V01");
        Assert.Equal("V01", Get(Row("InventJournalTable", "JournalId", id), "VendId"));
    }

    [Fact]
    public void Hon_GetInventTransId_numbers_the_transfer_journal()
    {
        Assert.Equal("0", Get(Row("InventJournalTable", "JournalId", Ok("Hon_GetInventTransId", "company", Co)), "Posted"));
    }

    /// <summary>
    /// Trnas and TrnasNew take vendId and vendBatch, Detail takes VendAccount and VendLotNo, and
    /// only TrnasNew stores the bin; a null bin is checked as an empty string.
    /// </summary>
    [Theory]
    [InlineData("Hon_CreateInventJournalTrnas", "V01", "VB1", null)]
    [InlineData("Hon_CreateInventJournalTrnasNew", "V01", "VB1", "B7")]
    [InlineData("Hon_GetInventTrans_Detail", "V02", "L1", null)]
    public void The_journal_line_methods_add_a_line_to_an_open_journal(string method, string vend, string batch, string bin)
    {
        string id = Journal(false);
        Assert.Equal("", Ok(method, With(JournalForm, "JournalId", id)));
        var rec = Row("InventJournalTrans", "JournalId", id);
        Assert.Equal(("IT1", "6", vend, batch, bin ?? ""), (Get(rec, "ItemId"), Get(rec, "Qty"), Get(rec, "VendId"), Get(rec, "VendBatch"), Get(rec, "wMSLocationId")));
    }

    [Fact]
    public void Hon_CreateIJTQualityOrder_makes_an_order_for_each_line()
    {
        string id = Journal(true);
        // Journal(true) gives one line, so one quality order with that line's item is expected.
        Assert.Equal("", Ok("Hon_CreateIJTQualityOrder", "company", Co, "JournalId", id));
        Assert.Equal("IT1", Get(Row("InventQualityOrderTable", "JournalId", id), "ItemId"));
    }

    [Theory]
    [InlineData("Hon_CheckInventJournalTable")]
    [InlineData("Hon_CheckInventJournalTable1")]
    [InlineData("Hon_CheckInventJournalTableNew")]
    public void The_journal_checks_find_the_item_on_the_open_journal(string method)
    {
        // The journal's line has item IT1, the same as in JournalForm, so each check must answer
        // empty.
        Assert.Equal("", Ok(method, With(JournalForm, "JournalId", Journal(true))));
    }

    [Theory]
    [InlineData("Hon_PostInventJournalTable")]
    [InlineData("Hon_PostInventJournalTable1")]
    public void Posting_a_journal_marks_it_posted(string method)
    {
        string id = Journal(true);
        // The journal starts with Posted 0, and posting must set it to 1.
        Assert.Equal("true", Ok(method, "company", Co, "JournalId", id));
        Assert.Equal("1", Get(Row("InventJournalTable", "JournalId", id), "Posted"));
    }

    // ---- MES, courier, price journals ----
    [Fact]
    public void MESTOAX_records_the_flow()
    {
        string flow = Key("F");
        string[] form = { "company", Co, "_flowid", flow, "itemid", "IT1", "CreateBy", "u1", "_wMSLocationId", "B1", "SMTGoodQty", "9", "SMTGoodQty1", "1",
            "SMTErrorQty", "2", "FPCErrorRecycleQtyQuality", "0", "FPCErrorRecycleQtyMiss", "0" };
        Assert.Equal("", Ok("MESTOAX", form));
        // SMTGoodQty 9 is sent next to SMTGoodQty1 1, so "9" shows the right field was stored.
        Assert.Equal("9", Get(Row("Hon_SMTTable2", "FlowId", flow), "SMTGoodQty"));
    }

    [Fact]
    public void Hon_ExpressTableA_records_the_shipment_in_hxdz()
    {
        string num = Key("KY");
        // This method takes companyName instead of company, and the row must keep the name sent.
        Assert.Equal("", Ok("Hon_ExpressTableA", "TransDate", "2024-05-01", "IWS_ExpressNum", num, "Qty", "1", "Weight", "2.5", "Price", "30",
            "ExpressService", "1", "ExpressCompany", "2", "PickMan", "u1", "companyName", "jmhy"));
        Assert.Equal("jmhy", Get(Row("Hon_ExpressTableA", "IWS_ExpressNum", num), "CompanyName"));
    }

    [Fact]
    public void mesmr08hInsert_registers_the_ship_order()
    {
        string ship = Key("MR");
        // A new ship order must start with status 0.
        Assert.Equal("", Ok("mesmr08hInsert", "ShipOrder", ship, "companyName", Co));
        Assert.Equal("0", Get(Row("WMSOrderTrans", "ShipOrder", ship), "Status"));
    }

    [Fact]
    public void mesmr08hUpdate_marks_the_ship_order_updated()
    {
        string ship = Key("MR");
        // The row starts at status 0, and the update must move it to 1.
        Put("WMSOrderTrans", "ShipOrder", ship, "Status", 0);
        Assert.Equal("", Ok("mesmr08hUpdate", "ShipOrder", ship, "companyName", Co));
        Assert.Equal("1", Get(Row("WMSOrderTrans", "ShipOrder", ship), "Status"));
    }

    [Fact]
    public void Hon_ProdRouteJournalCreateNew_journals_a_known_production_order()
    {
        string prod = New("ProdTable", "ProdId", "P");
        string[] form = { "company", Co, "OprNum", "10", "wi_qty", "8", "wi_bdqty", "1", "DateWIP", "2024-05-01", "OprId", "SMT", "wi_list", "W1" };
        // The route journal takes its quantity from wi_qty, so 8 is expected and not wi_bdqty.
        Assert.Equal("true", Ok("Hon_ProdRouteJournalCreateNew", With(form, "ProdId", prod)));
        Assert.Equal("8", Get(Row("Hon_ProdRouteJournal", "ProdId", prod), "Qty"));
    }

    /// <summary>
    /// An i of 1 makes a purchase journal and 2 a sales journal; the employee name is stored as
    /// sent, empty included.
    /// </summary>
    [Theory]
    [InlineData("CreatePriceDiscAdmTable", "1", "Purch", "")]
    [InlineData("CreatePriceDiscAdmTableNew", "2", "Sales", "Li")]
    public void CreatePriceDiscAdmTable_numbers_a_purchase_or_sales_journal(string method, string i, string type, string emp)
    {
        string num = Ok(method, "company", Co, "i", i, "EmpName", emp);
        var rec = Row("PriceDiscAdmTable", "JournalNum", num);
        Assert.Equal((type, emp), (Get(rec, "Type"), Get(rec, "EmpName")));
    }

    [Fact]
    public void CreatePriceDiscAdmTrans_adds_a_price_to_the_journal()
    {
        string num = New("PriceDiscAdmTable", "JournalNum", "PD");
        Assert.Equal("", Ok("CreatePriceDiscAdmTrans", "company", Co, "PriceDiscJournalNum", num, "PriceType", "0", "AccountNum", "V01",
            "ItemId", "IT1", "Price", "3.2", "InventSizeId", "V1"));
        // The price is sent as "3.2" and must be read back unchanged.
        Assert.Equal("3.2", Get(Row("PriceDiscAdmTrans", "JournalNum", num), "Price"));
    }
}
