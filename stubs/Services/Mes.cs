// Stand-in for the MES services the code calls: the QC12 incoming-inspection service (192.168.130.84 /stg/api/v2/getQc12Data),
// the Landezo MES that EKP's ekp_API names (mes.example: honqm15 asset stock, honqm13 MRO transfer/scrap), the run-card services
// (192.168.130.198: GetPR02ByScRcno, PR01WebService.asmx/GetDataH) and the barcode store (192.168.130.46 HBASE snoBaseInfo).
// Each query answers the rows of its data table (<data folder>/data/) that match what was asked, in its caller's shape:
// mes.qc12 (suNo, suName, qcAdj "1" passed / "2" failed, ...), mes.honqm15 (devNo, devFno, devType, ifloNo, mtArea, mtQty, ...),
// mes.pr02h (sc_rcno, sc_odno, el_no), mes.pr01h (sc_odno, Remk, ...), mes.sno (rcno, el_sno, wi_date, bo_sno).
using System.Net;
using System.Text.Json.Nodes;

public static class Mes
{
    public static void Register()
    {
        Program.Routes.Add(("192.168.130.84", "/stg/api/v2/getQc12Data", Qc12));
        Program.Routes.Add(("mes.example", "/landezo/honqm15/getDataD1.ws", Honqm15));
        Program.Routes.Add(("mes.example", "/landezo/honqm13/saveQm13.ws", Honqm13));
        Program.Routes.Add(("192.168.130.198", "/api/SAPImport/GetPR02ByScRcno", Pr02));
        Program.Routes.Add(("192.168.130.198", "/PR01WebService.asmx/GetDataH", Pr01));
        Program.Routes.Add(("192.168.130.46", "/HBASE/api/rest_j/v1/snoBaseInfo", Sno));
    }

    static string Str(JsonNode node) => node?.ToString() ?? "";
    static JsonArray Array(IEnumerable<JsonObject> rows) => new(rows.Select(r => (JsonNode)r).ToArray());

    /// <summary>The Landezo/QC12 answer: {"data":{"total":n,"rows":[...]}}.</summary>
    static Reply Page(IEnumerable<JsonObject> rows)
    {
        var list = Array(rows);
        return Reply.Json(new JsonObject { ["data"] = new JsonObject { ["total"] = list.Count, ["rows"] = list } });
    }

    /// <summary>The inspection rows of a supplier, asked by its code or its name.</summary>
    static Reply Qc12(Request req)
    {
        var suNo = Str(JsonNode.Parse(req.Text)["suNo"]);
        return Page(Program.Rows("mes.qc12").Where(r => Str(r["suNo"]) == suNo || Str(r["suName"]) == suNo));
    }

    /// <summary>The asset stock rows that match every one of devNo, devFno, devType, ifloNo, mtArea that was given.</summary>
    static Reply Honqm15(Request req)
    {
        var ask = JsonNode.Parse(req.Text).AsObject();
        var keys = new[] { "devNo", "devFno", "devType", "ifloNo", "mtArea" }.Where(k => Str(ask[k]) != "").ToList();
        return Page(Program.Rows("mes.honqm15").Where(r => keys.All(k => Str(r[k]) == Str(ask[k]))));
    }

    /// <summary>Saves the MRO transfer/scrap rows of "data" (each with its check results qmStatus, qmTstatus).</summary>
    static Reply Honqm13(Request req)
    {
        var rows = JsonNode.Parse(req.Text)["data"] as JsonArray ?? new JsonArray();
        if (rows.Count == 0) return Reply.Json(new JsonObject { ["code"] = 500, ["msg"] = "data 不能为空" });
        return Reply.Json(new JsonObject { ["code"] = 200, ["msg"] = "保存成功", ["data"] = new JsonObject { ["total"] = rows.Count } });
    }

    /// <summary>The work order (sc_odno, el_no) of a run card: {"IsSuccess":..,"ErrorMsg":..,"DicResult":{"dt_pr02h":[...]}}.</summary>
    static Reply Pr02(Request req)
    {
        var rcno = Str(JsonNode.Parse(req.Text)["IS_PARA"]?[0]?["sc_rcno"]);
        var rows = Program.Rows("mes.pr02h").Where(r => Str(r["sc_rcno"]) == rcno);
        return Reply.Json(new JsonObject
        {
            ["IsSuccess"] = rcno != "", ["ErrorMsg"] = rcno == "" ? "sc_rcno 不能为空" : "",
            ["DicResult"] = new JsonObject { ["dt_pr02h"] = Array(rows) },
        });
    }

    /// <summary>The work-order rows matching the whereClause of the form field dataJson, as an ASMX string holding
    /// {"IsSuccess":true,"Data":[...]}.</summary>
    static Reply Pr01(Request req)
    {
        var form = req.Text.Split('&').Select(p => p.Split('=', 2)).ToDictionary(p => p[0], p => p.Length > 1 ? WebUtility.UrlDecode(p[1]) : "");
        var where = JsonNode.Parse(Str(JsonNode.Parse(form["dataJson"]).AsArray().Last()["whereClause"])).AsObject();
        var rows = Program.Rows("mes.pr01h").Where(r => where.All(c => Str(r[c.Key]) == Str(c.Value)));
        // The JSON writer escapes <, > and &, so the text needs no XML escaping.
        var json = new JsonObject { ["IsSuccess"] = true, ["Data"] = Array(rows) }.ToJsonString();
        return Reply.Text("<?xml version=\"1.0\" encoding=\"utf-8\"?>\r\n<string xmlns=\"http://tempuri.org/\">" + json + "</string>", "text/xml; charset=utf-8");
    }

    /// <summary>The barcodes of a run card: {"data":{"snoList":[...]}}.</summary>
    static Reply Sno(Request req)
    {
        var rcno = Str(JsonNode.Parse(req.Text)["data"]?["rcno"]);
        return Reply.Json(new JsonObject { ["data"] = new JsonObject { ["snoList"] = Array(Program.Rows("mes.sno").Where(r => Str(r["rcno"]) == rcno)) } });
    }
}
