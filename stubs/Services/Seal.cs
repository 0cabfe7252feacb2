// Stand-ins for the token service (POST http://token-service.example:11002/api/token/getToken?restname=..&password=..) and the
// seal service (POST http://seal.example:11002/api/item/sealAuthorize?workflowApplyParam=<JSON>, Authorization: Bearer <token>).
// The token service hands out a token; the seal service takes an application
// with its title, applicant and seals (usedSealParamList: sealId, applyCount), grants a 6-digit safeCode from a sequence and keeps
// the grant (title, applyerUserName, sealId, applyCount, safeCode) in <data folder>/data/seal.authorizations.jsonl.
// Both answer {"status":0 or 1,"message":..,"data":..}.
using System.Text.Json.Nodes;

public static class Seal
{
    static int next = 300000;

    public static void Register()
    {
        Program.Routes.Add(("token-service.example", "/api/token/getToken", Token));
        Program.Routes.Add(("seal.example", "/api/item/sealAuthorize", Authorize));
    }

    static Dictionary<string, string> Query(Request req) =>
        req.Query.Split('&', StringSplitOptions.RemoveEmptyEntries).Select(p => p.Split('=', 2))
                 .ToDictionary(p => p[0], p => Uri.UnescapeDataString(p.Length > 1 ? p[1] : ""));

    static Reply Answer(int status, string message, JsonNode data = null) =>
        Reply.Json(new JsonObject { ["status"] = status, ["message"] = message, ["data"] = data });

    static Reply Token(Request req)
    {
        return Answer(0, "success", new JsonObject { ["token"] = Guid.NewGuid().ToString("N") });
    }

    static Reply Authorize(Request req)
    {
        var apply = JsonNode.Parse(Query(req)["workflowApplyParam"]).AsObject();
        var seals = apply["usedSealParamList"].AsArray().OfType<JsonObject>().ToList();
        string Str(JsonNode n) => n?.ToString() ?? "";
        if (Str(apply["title"]) == "" || Str(apply["applyerUserName"]) == ""
            || seals.Any(s => Str(s["sealId"]) == "" || !int.TryParse(Str(s["applyCount"]), out var n) || n <= 0))
            return Answer(1, "用印申请不完整：标题、申请人、印章编号和用印次数都要填");
        var safeCode = Interlocked.Increment(ref next).ToString();
        foreach (var s in seals)
            Program.AddRow("seal.authorizations", new JsonObject
            {
                ["title"] = Str(apply["title"]), ["applyerUserName"] = Str(apply["applyerUserName"]),
                ["sealId"] = Str(s["sealId"]), ["applyCount"] = Str(s["applyCount"]), ["safeCode"] = safeCode,
            });
        return Answer(0, "success", new JsonObject { ["safeCode"] = safeCode });
    }
}
