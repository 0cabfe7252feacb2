// Stand-in for the OA (EKP) and the platforms that its approvals are passed on to:
// - the OA's SOAP kmReviewWebserviceService addReview: makes the document, a km_review_main row with a new fd_id and
//   fd_number in the EKP catalog of the SQL Server stand-in, and returns the fd_id;
// - the OA's REST approveProcess (multipart form): takes the person's to-do on the document off the OA's to-do list;
// - the expense platform (TripModify), the partner trip system (addBusinessTrip), the gift/asset platform
//   (getApprovalProgressFromOa, getRecordFromOa) and the cost-centre platform (updateCostCenterStatus): each checks
//   what was sent and answers success, or its error, in the shape its caller reads.
using System.Data;
using Microsoft.Data.SqlClient;
using System.Text;
using System.Text.Json;
using System.Text.Json.Nodes;
using System.Text.RegularExpressions;
using System.Xml.Linq;

public static class Oa
{
    const string Ekp = "Data Source=127.0.0.1,14330;Initial Catalog=EKP;User ID=sa;Password=oa;Encrypt=false";
    static readonly object numberLock = new();

    public static void Register()
    {
        Program.Routes.Add(("oa.example", "/sys/webservice/kmReviewWebserviceService", AddReview));
        Program.Routes.Add(("oa.alrivio.com", "/api/km-review/kmReviewRestService/approveProcess", ApproveProcess));
        Program.Routes.Add(("xlz.easyfees.cn", "/fcopen/fcoutapi/FCAPPLY_OUTAPI_TripModify", TripModify));
        Program.Routes.Add(("mes.partner.example", "/prod-api/third/oa/push/addBusinessTrip", AddBusinessTrip));
        Program.Routes.Add(("asset-api.corp.example", "/giftRecord/getApprovalProgressFromOa", ApprovalProgress));
        Program.Routes.Add(("172.30.16.56", "/giftRecord/getApprovalProgressFromOa", ApprovalProgress));
        Program.Routes.Add(("172.30.23.62", "/assetRecordOa/getRecordFromOa", ApprovalProgress));
        Program.Routes.Add(("costcenter-api.example", "/finance/pc/costCenter/updateCostCenterStatus", CostCenterStatus));
    }

    static DataTable Query(string sql, params object[] nameValues)
    {
        using var conn = new SqlConnection(Ekp);
        using var cmd = new SqlCommand(sql, conn);
        for (int i = 0; i < nameValues.Length; i += 2)
            cmd.Parameters.AddWithValue((string)nameValues[i], nameValues[i + 1] ?? DBNull.Value);
        var table = new DataTable();
        new SqlDataAdapter(cmd).Fill(table);
        return table;
    }

    /// <summary>SOAP addReview(arg0: kmReviewParamterForm): the creator (docCreator {"PersonNo":..}) is the person of
    /// that number; the new document is numbered by day (yyyyMMdd + its count that day).</summary>
    static Reply AddReview(Request req)
    {
        var form = XDocument.Parse(req.Text).Descendants().First(e => e.Name.LocalName == "arg0");
        string Field(string name) => form.Elements().FirstOrDefault(e => e.Name.LocalName == name)?.Value ?? "";
        string personNo = JsonNode.Parse(Field("docCreator"))?["PersonNo"]?.ToString() ?? "";
        var creator = Query("SELECT fd_id FROM sys_org_element WHERE fd_no = @no", "@no", personNo);
        if (creator.Rows.Count == 0) return SoapFault("人员编号不存在:" + personNo);
        if (Query("SELECT fd_id FROM km_review_template WHERE fd_id = @id", "@id", Field("fdTemplateId")).Rows.Count == 0)
            return SoapFault("流程模板不存在:" + Field("fdTemplateId"));
        string fdId = Guid.NewGuid().ToString("N");
        lock (numberLock)
        {
            string day = DateTime.Now.ToString("yyyyMMdd");
            int count = Query("SELECT fd_id FROM km_review_main WHERE fd_number LIKE @day", "@day", day + "%").Rows.Count;
            Query("INSERT INTO km_review_main (fd_id, fd_number, fd_template_id, doc_subject, doc_status, doc_creator_id, doc_create_time) " +
                  "VALUES (@id, @number, @template, @subject, @status, @creator, @time)",
                  "@id", fdId, "@number", day + (count + 1).ToString("D4"), "@template", Field("fdTemplateId"), "@subject", Field("docSubject"),
                  "@status", Field("docStatus"), "@creator", creator.Rows[0]["fd_id"], "@time", DateTime.Now);
        }
        return Soap($"<ns2:addReviewResponse xmlns:ns2=\"http://webservice.review.km.kmss.landray.com/\"><return>{fdId}</return></ns2:addReviewResponse>");
    }

    static Reply Soap(string body, int status = 200) => new Reply
    {
        Status = status,
        ContentType = "text/xml; charset=utf-8",
        Body = Encoding.UTF8.GetBytes("<?xml version=\"1.0\" encoding=\"utf-8\"?><soap:Envelope xmlns:soap=\"http://schemas.xmlsoap.org/soap/envelope/\"><soap:Body>"
                                      + body + "</soap:Body></soap:Envelope>")
    };

    static Reply SoapFault(string message) =>
        Soap($"<soap:Fault><faultcode>soap:Server</faultcode><faultstring>{System.Security.SecurityElement.Escape(message)}</faultstring></soap:Fault>", 500);

    /// <summary>REST approveProcess (multipart docCreator, fdId, flowParam): the person's to-do on the document is done,
    /// answered with the document id as text; without such a to-do the OA answers a JSON error.</summary>
    static Reply ApproveProcess(Request req)
    {
        var fields = Multipart(req);
        string personNo = JsonNode.Parse(fields["docCreator"])?["PersonNo"]?.ToString() ?? "";
        string fdId = fields.GetValueOrDefault("fdId", "");
        var todos = Query("SELECT t.fd_id FROM sys_notify_todo t JOIN sys_notify_todotarget g ON g.fd_todoid = t.fd_id " +
                          "JOIN sys_org_element e ON e.fd_id = g.fd_orgid WHERE t.fd_key = @key AND t.fd_type = 1 AND e.fd_no = @no",
                          "@key", fdId, "@no", personNo);
        if (todos.Rows.Count == 0 || string.IsNullOrEmpty(fields.GetValueOrDefault("flowParam")))
            return Reply.Json(new { success = false, msg = "没有该人员的待审流程或缺少flowParam: " + fdId });
        foreach (DataRow todo in todos.Rows)
        {
            Query("DELETE FROM sys_notify_todotarget WHERE fd_todoid = @todo AND fd_orgid IN (SELECT fd_id FROM sys_org_element WHERE fd_no = @no)",
                  "@todo", todo["fd_id"], "@no", personNo);
            Query("DELETE FROM sys_notify_todo WHERE fd_id = @todo AND NOT EXISTS (SELECT 1 FROM sys_notify_todotarget WHERE fd_todoid = @todo)",
                  "@todo", todo["fd_id"]);
        }
        return Reply.Text(fdId);
    }

    static Dictionary<string, string> Multipart(Request req)
    {
        string boundary = Regex.Match(req.ContentType, "boundary=(.+)").Groups[1].Value.Trim();
        var fields = new Dictionary<string, string>();
        foreach (var part in req.Text.Split("--" + boundary))
        {
            var m = Regex.Match(part, "name=\"([^\"]+)\"[^\\r\\n]*\\r\\n(?:[^\\r\\n]+\\r\\n)*\\r\\n(.*)", RegexOptions.Singleline);
            if (m.Success) fields[m.Groups[1].Value] = m.Groups[2].Value.TrimEnd('\r', '\n');
        }
        return fields;
    }

    /// <summary>The expense platform's FCAPPLY_OUTAPI_TripModify: a request whose data names the approval,
    /// the employee and at least one trip leg.</summary>
    static Reply TripModify(Request req)
    {
        var body = JsonNode.Parse(req.Text);
        var data = body?["data"];
        string missing = new[] { "approvalNumber", "employeeID", "ccrqs" }.FirstOrDefault(k => string.IsNullOrEmpty(data?[k]?.ToString()));
        if (missing != null) return Reply.Json(new { success = false, message = "缺少" + missing });
        return Reply.Json(new { success = true, message = "", data = new { approvalNumber = data["approvalNumber"].ToString() } });
    }

    /// <summary>The partner trip system's addBusinessTrip: needs an approval number.</summary>
    static Reply AddBusinessTrip(Request req)
    {
        string number = JsonNode.Parse(req.Text)?["approvalNumber"]?.ToString();
        if (string.IsNullOrEmpty(number)) return Reply.Json(new { code = 400, msg = "approvalNumber为空" });
        return Reply.Json(new { code = 200 });
    }

    /// <summary>The gift/asset platform: a JSON array of approval steps, each naming its document (code).</summary>
    static Reply ApprovalProgress(Request req)
    {
        var steps = JsonNode.Parse(req.Text).AsArray();
        if (steps.Any(s => string.IsNullOrEmpty(s?["code"]?.ToString())))
            return Reply.Json(new { code = 500, message = "单号(code)为空" });
        return Reply.Json(new { code = 200, message = "成功", data = steps.Count });
    }

    /// <summary>The cost-centre platform: approvalType 1 (approved) or 2 (rejected) for a process fdid.</summary>
    static Reply CostCenterStatus(Request req)
    {
        var items = JsonNode.Parse(req.Text).AsArray();
        if (items.Any(i => string.IsNullOrEmpty(i?["approvalId"]?.ToString()) || !(i["approvalType"]?.ToString() is "1" or "2")))
            return Reply.Json(new { code = 400, msg = "approvalId不能为空,approvalType只能为1或2" });
        return Reply.Json(new { code = 200, msg = "操作成功" });
    }
}
