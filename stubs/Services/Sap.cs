// Stand-in for SAP's PI REST adapter: POST http://<SAP host>:50000/RESTAdapter/<client>/<interface>/<FUNCTION> for the production
// system (192.168.130.80) and the test systems (sap-qa.example, sap-test.example), which share this stand-in's data. Like PI it
// wants Basic credentials (401 and a Basic challenge without them). Each function reads its JSON body (whatever the Content-Type
// says), checks the fields it needs and answers ES_RET (CODE "S", or "E" and a message) with the tables its callers read;
// document, material, info-record... numbers come from a sequence per kind.
// Its data (<data folder>/data/): sap.TCURR (FCURR, TCURR, UKURS, GDATU yyyyMMdd) for ZRATE; sap.EINE (info records: INFNR, MATNR,
// LIFNR, EKORG, WERKS, NETPR, PEINH) for MATERIALPRICEQUERY, added to by PURCHASEINFORMATION; sap.MARD (MATNR, WERKS, LGORT,
// SLABS, ZSYLYL, ZSYCGL) for INVENTORYQUERY.
// Where the code passes a body through without building it (PURCHASEAPPLICATION, SETZSDT023, FLOWSHEETPOST, SUPPLIERMAINTENANCE),
// the fields needed are the ones named below.
using System.Globalization;
using System.Text.Json.Nodes;

public static class Sap
{
    class Error : Exception { public Error(string message) : base(message) { } }

    static readonly Dictionary<string, Func<JsonObject, JsonObject>> Functions = new()
    {
        ["ACCOUNTVOUCHERS"] = AccountVouchers,
        ["PURCHASEAPPLICATION"] = PurchaseApplication,
        ["PURCHASEINFORMATION"] = PurchaseInformation,
        ["MATERIALPRICEQUERY"] = MaterialPriceQuery,
        ["ZPPT096"] = Zppt096,
        ["SETZSDT023"] = body => body.Count == 0 ? throw new Error("ZSDT023 没有要写入的数据") : Ok(body, "ZSDT023 已写入"),
        ["FLOWSHEETPOST"] = FlowSheetPost,
        ["ASSETSCHANGE"] = AssetsChange,
        ["MATERIALDATACREATE"] = MaterialDataCreate,
        ["ZRATE"] = Rate,
        ["ZACCOUNT"] = body => Ok(body, "用户 " + Need(body, "", "I_BNAME")["I_BNAME"] + " 已解锁"),
        ["ZINVOICE"] = Invoice,
        ["SUPPLIERMAINTENANCE"] = SupplierMaintenance,
        ["INVENTORYQUERY"] = InventoryQuery,
    };

    public static void Register()
    {
        foreach (var host in new[] { "192.168.130.80", "sap-qa.example", "sap-test.example" })
            Program.Routes.Add((host, "/RESTAdapter/", Handle));
    }

    static Reply Handle(Request req)
    {
        if (!req.Headers.GetValueOrDefault("Authorization", "").StartsWith("Basic "))
            return new Reply { Status = 401, Headers = { ["WWW-Authenticate"] = "Basic realm=\"SAP PI\"" } };
        var name = req.Path.TrimEnd('/').Split('/').Last();
        if (!Functions.TryGetValue(name, out var function))
            return new Reply { Status = 404, ContentType = "text/plain", Body = System.Text.Encoding.UTF8.GetBytes("no interface " + name) };
        var body = JsonNode.Parse(req.Text).AsObject();
        try { return Reply.Json(function(body)); }
        catch (Error e) { return Reply.Json(new JsonObject { ["ES_RET"] = Ret(body, "E", e.Message) }); }
    }

    static string Str(JsonNode node) => node?.ToString() ?? "";
    static decimal Num(JsonNode node) => decimal.TryParse(Str(node), NumberStyles.Number, CultureInfo.InvariantCulture, out var d) ? d : 0;
    static string Text(decimal d) => d.ToString(CultureInfo.InvariantCulture);

    /// <summary>The object, once each field named is there and not blank; else an "E" answer naming the first that is not.</summary>
    static JsonObject Need(JsonObject o, string where, params string[] fields)
    {
        foreach (var f in fields)
            if (Str(o?[f]).Trim() == "") throw new Error($"{where}字段 {f} 不能为空");
        return o;
    }

    /// <summary>The rows of a table ({"item":[...]}); a function that needs them answers "E" when there are none.</summary>
    static List<JsonObject> Items(JsonObject body, string table)
    {
        var items = (body[table]?["item"] as JsonArray ?? new JsonArray()).OfType<JsonObject>().ToList();
        return items.Count > 0 ? items : throw new Error(table + " 没有行项目");
    }

    static readonly Dictionary<string, long> sequences = new();

    static string Next(string kind, long first)
    {
        lock (sequences) return (sequences[kind] = sequences.GetValueOrDefault(kind, first - 1) + 1).ToString();
    }

    static JsonObject Ret(JsonObject body, string code, string msg, string key1 = "") => new()
    {
        ["RETKEYID"] = Str(body["IS_REQ"]?["REQKEYID"]), ["CODE"] = code, ["MSG"] = msg,
        ["KEY1"] = key1, ["KEY2"] = "", ["KEY3"] = "", ["WERKS"] = "", ["LGORT"] = "",
    };

    static JsonObject Ok(JsonObject body, string msg, string key1 = "") => new() { ["ES_RET"] = Ret(body, "S", msg, key1) };

    static JsonObject Table(IEnumerable<JsonObject> rows) => new() { ["item"] = new JsonArray(rows.Select(r => (JsonNode)r).ToArray()) };

    /// <summary>Posts an accounting document: head and lines complete, debits (S) equal to credits (H); answers its BELNR in ET_MSG.
    /// A test run (I_TEST_RUN not blank) makes the same checks and posts nothing: ET_MSG has no line.</summary>
    static JsonObject AccountVouchers(JsonObject body)
    {
        var head = Need(Items(body, "IT_HEAD")[0], "IT_HEAD ", "BUKRS", "BLART", "BUDAT", "GJAHR", "WAERS");
        decimal balance = 0;
        foreach (var line in Items(body, "IT_ITEM"))
        {
            Need(line, "IT_ITEM " + Str(line["BUZEI"]) + " ", "SHKZG", "HKONT");
            var amount = Str(line["DMBTR"]) != "" ? line["DMBTR"] : line["WRBTR"];
            if (Str(amount) == "") throw new Error("IT_ITEM " + Str(line["BUZEI"]) + " 金额不能为空");
            balance += Str(line["SHKZG"]) == "H" ? -Num(amount) : Num(amount);
        }
        if (balance != 0) throw new Error("凭证借贷不平衡，差额 " + Text(balance));
        if (Str(body["I_TEST_RUN"]) != "")
        {
            var check = Ok(body, "凭证检查通过（测试运行，未过账）");
            check["ET_MSG"] = Table(Array.Empty<JsonObject>());
            return check;
        }
        var belnr = Next("BELNR", 5100000001);
        var reply = Ok(body, "凭证 " + belnr + " 已过账", belnr);
        reply["ET_MSG"] = Table(new[] { new JsonObject { ["BUKRS"] = Str(head["BUKRS"]), ["BELNR"] = belnr, ["GJAHR"] = Str(head["GJAHR"]) } });
        return reply;
    }

    /// <summary>Creates a purchase requisition from the IT_TAB1 lines (each numbered by ZOAXMH); answers the lines with BANFN and BNFPO.</summary>
    static JsonObject PurchaseApplication(JsonObject body)
    {
        var lines = Items(body, "IT_TAB1").Select(l => Need(l, "IT_TAB1 ", "ZOAXMH").DeepClone().AsObject()).ToList();
        var banfn = Next("BANFN", 1000000001);
        foreach (var line in lines)
        {
            line["BANFN"] = banfn;
            line["BNFPO"] = (int.Parse(Str(line["ZOAXMH"])) * 10).ToString("00000");
        }
        var reply = Ok(body, "采购申请 " + banfn + " 已创建", banfn);
        reply["IT_TAB1"] = Table(lines);
        return reply;
    }

    /// <summary>Keeps an info record per IT_TAB line (a new INFNR, or the one of the same material, supplier, org and plant).</summary>
    static JsonObject PurchaseInformation(JsonObject body)
    {
        var records = Program.Rows("sap.EINE");
        var result = new List<JsonObject>();
        foreach (var line in Items(body, "IT_TAB"))
        {
            var row = new JsonObject { ["CODE"] = "S", ["MSG"] = "", ["ZSJLY"] = Str(line["ZSJLY"]), ["ZLYDJ"] = Str(line["ZLYDJ"]), ["INFNR"] = "" };
            try
            {
                Need(line, "", "MATNR", "LIFNR", "EKORG", "WERKS", "NETPR");
                string[] key = { "MATNR", "LIFNR", "EKORG", "WERKS" };
                var infnr = records.FirstOrDefault(r => key.All(k => Str(r[k]) == Str(line[k])))?["INFNR"]?.ToString() ?? Next("INFNR", 5300000001);
                var record = new JsonObject { ["INFNR"] = infnr };
                foreach (var k in key.Concat(new[] { "NETPR", "PEINH", "WAERS", "DATAB", "DATBI" })) record[k] = Str(line[k]);
                Program.AddRow("sap.EINE", record);
                row["INFNR"] = infnr;
                row["MSG"] = "信息记录 " + infnr + " 已维护";
            }
            catch (Error e) { row["CODE"] = "E"; row["MSG"] = e.Message; }
            result.Add(row);
        }
        var failed = result.Count(r => Str(r["CODE"]) == "E");
        var reply = failed == 0 ? Ok(body, "维护了 " + result.Count + " 条信息记录") : new JsonObject { ["ES_RET"] = Ret(body, "E", failed + " 行未能维护") };
        reply["ET_RETURN"] = Table(result);
        reply["IT_TAB"] = body["IT_TAB"].DeepClone();
        return reply;
    }

    /// <summary>Per IT_DATA line, the info records of its material, org and plant: ZSQJG the latest price of its supplier (of any when
    /// none is given), ZZDJG the lowest; "0" when there is none. Prices are per unit (NETPR / PEINH).</summary>
    static JsonObject MaterialPriceQuery(JsonObject body)
    {
        var records = Program.Rows("sap.EINE");
        var lines = new List<JsonObject>();
        foreach (var line in Items(body, "IT_DATA"))
        {
            Need(line, "IT_DATA ", "EKORG", "WERKS", "MATNR");
            var same = records.Where(r => new[] { "MATNR", "EKORG", "WERKS" }.All(k => Str(r[k]) == Str(line[k]))).ToList();
            var own = Str(line["LIFNR"]) == "" ? same : same.Where(r => Str(r["LIFNR"]) == Str(line["LIFNR"])).ToList();
            decimal Price(JsonObject r) => Num(r["NETPR"]) / (Num(r["PEINH"]) == 0 ? 1 : Num(r["PEINH"]));
            var copy = line.DeepClone().AsObject();
            copy["ZSQJG"] = own.Count > 0 ? Text(Price(own.Last())) : "0";
            copy["ZZDJG"] = same.Count > 0 ? Text(same.Min(Price)) : "0";
            lines.Add(copy);
        }
        var reply = Ok(body, "查询成功");
        reply["IT_DATA"] = Table(lines);
        return reply;
    }

    /// <summary>A line-side stock-difference count: each LT_ITEM line with its difference ZCYSL = PDSL - ZYYSL, under a new number.</summary>
    static JsonObject Zppt096(JsonObject body)
    {
        var lines = Items(body, "LT_ITEM").Select(l => Need(l, "LT_ITEM ", "MATNR", "LGORT", "PDSL").DeepClone().AsObject()).ToList();
        var number = Next("ZPPT096", 960000001);
        foreach (var line in lines) line["ZCYSL"] = Text(Num(line["PDSL"]) - Num(line["ZYYSL"]));
        var reply = Ok(body, "差异盘点申请 " + number + " 已创建", number);
        reply["ET_RETURN"] = Table(lines.Select(l => new JsonObject { ["MATNR"] = Str(l["MATNR"]), ["LGORT"] = Str(l["LGORT"]), ["CODE"] = "S", ["MSG"] = number }));
        reply["IT_TAB"] = Table(lines);
        return reply;
    }

    /// <summary>Posts a MES flow sheet: IT_DETAIL lines numbered (CANUM) with their material; answers the material document number.</summary>
    static JsonObject FlowSheetPost(JsonObject body)
    {
        foreach (var line in Items(body, "IT_DETAIL")) Need(line, "IT_DETAIL ", "CANUM", "MATNR");
        var mblnr = Next("MBLNR", 4900000001);
        return Ok(body, "物料凭证 " + mblnr + " 已过账", mblnr);
    }

    static JsonObject AssetsChange(JsonObject body)
    {
        var data = Need(body["IS_DATA"] as JsonObject, "IS_DATA ", "BUKRS", "ANLN1");
        return Ok(body, $"资产 {data["ANLN1"]}-{Str(data["ANLN2"])} 已修改", Str(data["ANLN1"]));
    }

    /// <summary>Creates a material per T_INPUT line; ES_RET.KEY1 is the (first) new material number.</summary>
    static JsonObject MaterialDataCreate(JsonObject body)
    {
        var numbers = Items(body, "T_INPUT").Select(l => (Need(l, "T_INPUT ", "MAKTX", "MATKL", "MTART", "WERKS"), Next("MATNR", 80000001))).ToList();
        return Ok(body, string.Join(",", numbers.Select(n => $"物料 {n.Item2} ({n.Item1["MAKTX"]}) 已创建")), numbers[0].Item2);
    }

    /// <summary>The rate of FROM_CURR to TO_CURRNCY valid today: the sap.TCURR row of the latest GDATU not after today.</summary>
    static JsonObject Rate(JsonObject body)
    {
        Need(body, "", "FROM_CURR", "TO_CURRNCY");
        string from = Str(body["FROM_CURR"]), to = Str(body["TO_CURRNCY"]), today = DateTime.Now.ToString("yyyyMMdd");
        var row = Program.Rows("sap.TCURR").Where(r => Str(r["FCURR"]) == from && Str(r["TCURR"]) == to && string.CompareOrdinal(Str(r["GDATU"]), today) <= 0)
                                           .OrderBy(r => Str(r["GDATU"])).LastOrDefault() ?? throw new Error($"没有 {from} 到 {to} 的汇率");
        var reply = Ok(body, "查询成功");
        reply["ES_RATE"] = new JsonObject { ["FROM_CURR"] = from, ["TO_CURRNCY"] = to, ["EXCH_RATE"] = Str(row["UKURS"]), ["VALID_FROM"] = Str(row["GDATU"]) };
        return reply;
    }

    static JsonObject Invoice(JsonObject body)
    {
        var lines = Items(body, "IT_DATA").Select(l => Need(l, "IT_DATA ", "ZYDH", "ZPODT")).ToList();
        var reply = Ok(body, string.Join(",", lines.Select(l => "运单 " + l["ZYDH"] + " 已签收")));
        reply["IT_DATA"] = body["IT_DATA"].DeepClone();
        return reply;
    }

    /// <summary>Creates a supplier from IS_DATA (NAME1 needed); ES_RET.KEY1 is its new number.</summary>
    static JsonObject SupplierMaintenance(JsonObject body)
    {
        var data = Need(body["IS_DATA"] as JsonObject, "IS_DATA ", "NAME1");
        var lifnr = Next("LIFNR", 100001);
        return Ok(body, "供应商 " + lifnr + " (" + data["NAME1"] + ") 已创建", lifnr);
    }

    /// <summary>The stock of the material asked (devFno, else devNo) per storage location, from sap.MARD (of the plant WERKS when given).</summary>
    static JsonObject InventoryQuery(JsonObject body)
    {
        var matnr = Str(body["devFno"]) != "" ? Str(body["devFno"]) : Str(Need(body, "", "devNo")["devNo"]);
        var rows = Program.Rows("sap.MARD").Where(r => Str(r["MATNR"]) == matnr && (Str(body["WERKS"]) == "" || Str(r["WERKS"]) == Str(body["WERKS"])));
        var reply = Ok(body, "查询成功");
        reply["ET_DATA"] = Table(rows.Select(r => new JsonObject { ["SLABS"] = Num(r["SLABS"]), ["LGORT"] = Str(r["LGORT"]), ["ZSYLYL"] = Num(r["ZSYLYL"]), ["ZSYCGL"] = Num(r["ZSYCGL"]) }));
        return reply;
    }
}
