/*
 * Exercises the OA jobs end to end through Api. Each test seeds rows in the EKP catalog, and
 * sometimes in the cynotix, cynotix_xhc or HXDZAPP catalogs, using a fresh random key. It then
 * calls a job by name with form fields and parses the JSON answer. Finally it checks the answer,
 * the rows the job changed, or the last request body the job sent to an outside host. The helpers
 * share one naming scheme (person "p"+key, number "N"+key, login "L"+key, document "d"+key), so
 * every id a job should answer is known in advance. Where a test calls a job twice, the second
 * call depends on what the first one stored.
 */
using System;
using System.IO;
using System.Linq;
using System.Text;
using System.Text.RegularExpressions;
using System.Web;
using Newtonsoft.Json.Linq;
using Xunit;

/// <summary>The OA (EKP) jobs: workflows, organisation, to-dos, approval, password reset, budgets and the
/// approvals passed on to other platforms. Each test puts its own rows in the EKP catalog under a fresh key.</summary>
public class OaJobsTests
{
    /// <summary>user:password of an [Authorization] row (cynotix) that the tests put in.</summary>
    static readonly string Auth = AddAuthorization();

    /// <summary>
    /// Stores the Base64 of the UTF-8 text "oa-tests:&lt;guid&gt;" in the Authorization column and
    /// returns the plain user:password text, which CallAuthorized hands to Api.Send. The GUID makes
    /// the row new on every run. Because this runs from a static initializer, the row exists before
    /// any test of the class sends it.
    /// </summary>
    static string AddAuthorization()
    {
        string credentials = "oa-tests:" + Guid.NewGuid().ToString("N");
        Api.Sql("cynotix", "INSERT INTO [Authorization] ([Authorization]) VALUES (@a)", "@a", Convert.ToBase64String(Encoding.UTF8.GetBytes(credentials)));
        return credentials;
    }

    /// <summary>
    /// Shared source for the random form ids, employee ids and phone numbers. These values can't
    /// use NewKey because they must be numbers or start with fixed digits.
    /// </summary>
    static readonly Random Rng = new Random();

    /// <summary>
    /// Ten hex characters of a new GUID. Every seeded id is a fixed prefix plus this key, so tests
    /// sharing one database never read each other's rows.
    /// </summary>
    static string NewKey() => Guid.NewGuid().ToString("N").Substring(0, 10);

    static void Ekp(string sql, params object[] nameValues) => Api.Sql("EKP", sql, nameValues);

    /// <summary>
    /// Answers the first column of the first row. An empty result throws on Rows[0] and so fails
    /// the test.
    /// </summary>
    static object EkpValue(string sql, params object[] nameValues) => Api.Sql("EKP", sql, nameValues).Rows[0][0];

    /// <summary>An OA person (org element of type 8 with a login): fd_id "p"+key, number "N"+key, login "L"+key.</summary>
    static void AddPerson(string key, string parentId = null)
    {
        // Org type 8 with a number "N"+key lets jobs resolve a person number to the fd_id "p"+key.
        // The name is a fixed prefix plus the key, which later tests expect back as the approver's
        // name.
        Ekp("INSERT INTO sys_org_element (fd_id, fd_org_type, fd_no, fd_name, fd_parentid) VALUES (@id, 8, @no, @name, @parent)",
            "@id", "p" + key, "@no", "N" + key, "@name", "张" + key, "@parent", parentId);
        // The password starts as 'old', so the reset tests can see it replaced. The login "L"+key
        // is what resetOAPassWord and the approval jobs look people up by.
        Ekp("INSERT INTO sys_org_person (fd_id, fd_login_name, fd_password) VALUES (@id, @login, 'old')", "@id", "p" + key, "@login", "L" + key);
    }

    /// <summary>A document "d"+key numbered "FN"+key of template "t"+key, with a to-do for the person that waits on it.</summary>
    static void AddTodo(string key, string personKey, string created)
    {
        // The template name is a fixed prefix plus the key; getNotifyList is expected to answer it
        // as fd_template_name.
        Ekp("INSERT INTO km_review_template (fd_id, fd_name) VALUES (@id, @name)", "@id", "t" + key, "@name", "模板" + key);
        // The document's creator is the person, and its fd_number is "FN"+key. The approval jobs
        // answer that number as the step code.
        Ekp("INSERT INTO km_review_main (fd_id, fd_number, fd_template_id, doc_subject, doc_creator_id, doc_create_time) VALUES (@id, @number, @t, @s, @c, @time)",
            "@id", "d" + key, "@number", "FN" + key, "@t", "t" + key, "@s", "主题" + key, "@c", "p" + personKey, "@time", DateTime.Parse(created));
        // The to-do's fd_key points at the document "d"+key; approveProcess is called with that
        // document id. It gets the same parsed creation time as the document, which is the time
        // getNotifyList orders by.
        Ekp("INSERT INTO sys_notify_todo (fd_id, fd_key, fd_type, fd_subject, fd_link, fd_create_time) VALUES (@id, @key, 1, @s, '/km/review', @time)",
            "@id", "todo" + key, "@key", "d" + key, "@s", "请审批" + key, "@time", DateTime.Parse(created));
        // Links the to-do to the person; without this target row no job would find the to-do for
        // that person.
        Ekp("INSERT INTO sys_notify_todotarget (fd_todoid, fd_orgid) VALUES (@todo, @org)", "@todo", "todo" + key, "@org", "p" + personKey);
    }

    /// <summary>
    /// Pairs the arguments as name, value and URL-encodes both, so ("a", "1", "b", "x y") gives
    /// "a=1&amp;b=x+y". An odd trailing argument is dropped, because Length / 2 rounds down.
    /// </summary>
    static string Form(params string[] nameValues) =>
        string.Join("&", Enumerable.Range(0, nameValues.Length / 2).Select(i => HttpUtility.UrlEncode(nameValues[2 * i]) + "=" + HttpUtility.UrlEncode(nameValues[2 * i + 1])));

    /// <summary>
    /// For jobs that write their JSON answer straight into the body; jobs that return a string are
    /// read through Api.Text instead.
    /// </summary>
    static JObject Call(string method, params string[] nameValues) => JObject.Parse(Api.Call(method, nameValues).body);

    /// <summary>
    /// Sends the same form body together with the user:password of the Authorization row that
    /// AddAuthorization stored. The jobs called this way look for that row.
    /// </summary>
    static JObject CallAuthorized(string method, params string[] nameValues) =>
        JObject.Parse(Api.Send(method, Form(nameValues), "application/x-www-form-urlencoded", Auth).body);

    /// <summary>The body of the last request that reached the services stand-in for that host.</summary>
    static string LastSent(string host) =>
        (string)JObject.Parse(File.ReadLines(Path.Combine(Api.Run, "services", host + ".jsonl")).Last())["body"];

    [Fact]
    public void AddReview_makes_the_document_and_returns_its_fd_id()
    {
        string key = NewKey();
        AddPerson(key);
        Ekp("INSERT INTO km_review_template (fd_id, fd_name) VALUES (@id, '出差申请')", "@id", "t" + key);

        // PersonNo is the person's number, not the fd_id. The job must map "N"+key to "p"+key,
        // which the creator check below shows. The answer is wrapped as a string, hence Api.Text.
        string fdId = Api.Text(Api.Call("addReview", "docSubject", "出差" + key, "fdTemplateId", "t" + key, "docStatus", "20",
                                        "PersonNo", "N" + key, "formValues", "{\"fd_days\":\"3\"}").body);

        var doc = Api.Sql("EKP", "SELECT doc_subject, doc_creator_id, doc_status FROM km_review_main WHERE fd_id = @id", "@id", fdId).Rows[0];
        Assert.Equal("出差" + key, doc["doc_subject"]);
        Assert.Equal("p" + key, doc["doc_creator_id"]);
        Assert.Equal("20", doc["doc_status"]);
    }

    [Fact]
    public void AddReviewFdnumber_answers_fd_number_and_fd_id_of_the_new_document_and_400_when_the_OA_refuses()
    {
        string key = NewKey();
        AddPerson(key);
        Ekp("INSERT INTO km_review_template (fd_id, fd_name) VALUES (@id, '采购申请')", "@id", "t" + key);

        // Here the answer is plain JSON carrying code, msg and data, so Call parses it directly.
        var answer = Call("addReviewFdnumber", "docSubject", "采购" + key, "fdTemplateId", "t" + key, "docStatus", "10", "PersonNo", "N" + key, "formValues", "{}");

        Assert.Equal(200, (int)answer["code"]);
        Assert.Equal("创建OA成功", (string)answer["msg"]);
        string fdId = (string)answer["data"]["fd_id"];
        // Fd_number is checked against the stored row rather than a fixed value, since the job
        // assigns the number itself.
        Assert.Equal((string)answer["data"]["Fd_number"], EkpValue("SELECT fd_number FROM km_review_main WHERE fd_id = @id", "@id", fdId));

        // No person has the number "nobody"+key, so the OA refuses. The job must answer 400 and
        // repeat the unknown number in its message.
        var refused = Call("addReviewFdnumber", "docSubject", "x", "fdTemplateId", "t" + key, "docStatus", "10", "PersonNo", "nobody" + key, "formValues", "{}");
        Assert.Equal(400, (int)refused["code"]);
        Assert.Contains("nobody" + key, (string)refused["msg"]);
    }

    [Fact]
    public void AddReviewFdnumberFile_sends_the_attachments_to_the_OA()
    {
        string key = NewKey();
        AddPerson(key);
        Ekp("INSERT INTO km_review_template (fd_id, fd_name) VALUES (@id, '报销')", "@id", "t" + key);
        // The attachment content is Base64 text, so the check below can find it unchanged inside
        // the XML sent to the OA.
        string file = Convert.ToBase64String(Encoding.UTF8.GetBytes("invoice " + key));

        // attachmentForms is written with single-quoted JSON and carries the content, the form
        // field key and the file name of one attachment.
        var answer = Call("addReviewFdnumberFile", "docSubject", "报销" + key, "fdTemplateId", "t" + key, "docStatus", "20", "PersonNo", "N" + key,
                          "formValues", "{}", "attachmentForms", "[{'fdAttachment': '" + file + "','fdKey': 'fd_att','fdFileName': 'inv" + key + ".pdf'}]");

        Assert.Equal(200, (int)answer["code"]);
        // The request body recorded for the OA host must carry each attachment field as its own
        // XML element.
        string sent = LastSent("oa.example");
        Assert.Contains("<fdAttachment>" + file + "</fdAttachment>", sent);
        Assert.Contains("<fdFileName>inv" + key + ".pdf</fdFileName>", sent);
    }

    [Fact]
    public void GetOADept_lists_the_department_and_its_parents()
    {
        string key = NewKey();
        // A three-level chain: type 1 at the top, with two type 2 departments below it, each the
        // child of the one before. c points to b and b points to a.
        Ekp("INSERT INTO sys_org_element (fd_id, fd_org_type, fd_name, fd_parentid) VALUES (@a, 1, '集团', NULL), (@b, 2, '制造部', @a), (@c, 2, '一课', @b)",
            "@a", "a" + key, "@b", "b" + key, "@c", "c" + key);

        // Starting from the lowest department c with type=name, the job climbs the parent links.
        // Its data is a comma-joined list of quoted names for c and both ancestors, which is why
        // count is 3.
        var answer = CallAuthorized("getOADept", "fd_id", "c" + key, "type", "name");

        Assert.Equal(200, (int)answer["code"]);
        Assert.Equal(3, (int)answer["count"]);
        // Both sides are sorted, so only the set of names is checked, not the order the job walks
        // them.
        Assert.Equal(new[] { "'一课'", "'制造部'", "'集团'" }.OrderBy(s => s), ((string)answer["data"]).Split(',').OrderBy(s => s));
    }

    [Fact]
    public void GetKnowledgeList_lists_the_categories_a_department_may_read()
    {
        string key = NewKey();
        // Three categories under one parent. open gets no reader row, mine is readable by dept,
        // and other is readable only by x.
        Ekp("INSERT INTO km_doc_template (fd_id, fd_name, fd_parent_id) VALUES (@open, '公开', @p), (@mine, '本部门', @p), (@other, '他部门', @p)",
            "@open", "open" + key, "@mine", "mine" + key, "@other", "other" + key, "@p", "root" + key);
        Ekp("INSERT INTO km_doc_tmp_main_reader (fd_template_id, auth_reader_id) VALUES (@mine, @dept), (@other, @otherDept)",
            "@mine", "mine" + key, "@dept", "dept" + key, "@other", "other" + key, "@otherDept", "x" + key);
        Ekp("INSERT INTO sys_org_element (fd_id, fd_org_type, fd_name) VALUES (@dept, 2, '本部'), (@x, 2, '他部')", "@dept", "dept" + key, "@x", "x" + key);

        // Asking for dept must yield open, which has no readers and so is readable by anyone, plus
        // mine. other is excluded because its only reader is another department.
        var answer = CallAuthorized("getKnowledgeList", "fd_parent_id", "root" + key, "dept", "dept" + key);

        Assert.Equal(200, (int)answer["code"]);
        Assert.Equal(new[] { "mine" + key, "open" + key }, answer["data"].Select(r => (string)r["fd_id"]).OrderBy(s => s));
        // several departments: comma separated, or the quoted list getOADept answers
        foreach (string depts in new[] { "none" + key + ",dept" + key, "'none" + key + "','dept" + key + "'" })
            Assert.Equal(new[] { "mine" + key, "open" + key },
                         CallAuthorized("getKnowledgeList", "fd_parent_id", "root" + key, "dept", depts)["data"].Select(r => (string)r["fd_id"]).OrderBy(s => s));
    }

    [Fact]
    public void GetNotifyList_pages_a_persons_todos_newest_first()
    {
        string key = NewKey();
        AddPerson(key);
        // Three to-dos one day apart; the key suffix 1 marks the oldest and 3 the newest.
        AddTodo(key + "1", key, "2024-01-01 08:00:00");
        AddTodo(key + "2", key, "2024-01-02 08:00:00");
        AddTodo(key + "3", key, "2024-01-03 08:00:00");

        // Newest first with limit 2, page 1 holds to-dos 3 and 2, so page 2 holds only to-do 1.
        // count must still be the total of 3, not the page size.
        var answer = CallAuthorized("getNotifyList", "fd_no", "N" + key, "page", "2", "limit", "2", "isekp", "");

        Assert.Equal(200, (int)answer["code"]);
        Assert.Equal(3, (int)answer["count"]);
        var todo = Assert.Single(answer["data"]);
        Assert.Equal("FN" + key + "1", (string)todo["fd_number"]);
        Assert.Equal("模板" + key + "1", (string)todo["fd_template_name"]);
        // The creation time comes back as the same text it was seeded with, in yyyy-MM-dd HH:mm:ss
        // form.
        Assert.Equal("2024-01-01 08:00:00", (string)todo["fd_create_time"]);
    }

    [Fact]
    public void ApproveProcess_passes_the_approval_to_the_OA_once_per_todo()
    {
        string key = NewKey();
        AddPerson(key);
        AddTodo(key, key, "2024-02-01 09:00:00");
        string flowParam = "{\"auditNote\":\"同意\"}";

        // docCreator is the person's number and fdId the document. The job has to find the to-do
        // that links the two.
        var answer = CallAuthorized("approveProcess", "docCreator", "N" + key, "fdId", "d" + key, "flowParam", flowParam);

        Assert.Equal(200, (int)answer["code"]);
        Assert.Equal("d" + key, (string)answer["data"]);
        // flowParam must reach the OA request body verbatim.
        Assert.Contains(flowParam, LastSent("oa.alrivio.com"));
        // The first approval used up the person's to-do on this document. The same call now has to
        // answer 400, naming the missing to-do.
        var again = CallAuthorized("approveProcess", "docCreator", "N" + key, "fdId", "d" + key, "flowParam", flowParam);
        Assert.Equal(400, (int)again["code"]);
        Assert.StartsWith("此流程没有该用户的待办信息", (string)again["msg"]);
    }

    [Fact]
    public void GetFdId_finds_the_org_element_by_its_number()
    {
        string key = NewKey();
        AddPerson(key);

        // The answer is a string holding JSON, so it is unwrapped and parsed. IsSuccess is
        // compared as text.
        var answer = JObject.Parse(Api.Text(Api.Call("GetFdId", "fd_no", "N" + key).body));

        Assert.Equal("true", (string)answer["IsSuccess"]);
        Assert.Equal("p" + key, (string)answer["sys_org_element"][0]["fd_id"]);
    }

    [Fact]
    public void GetOAFieldInfo_answers_the_address_and_field_mappings_of_a_form()
    {
        // FormID is an int and can't carry NewKey, so a large random value keeps runs from sharing
        // mapping rows.
        int formId = Rng.Next(100000, int.MaxValue);
        Ekp("INSERT INTO FormAddress (FormID, ApiAddress, TestNode) VALUES (@f, 'http://mes.example/api', 'N2')", "@f", formId);
        // Type 1 rows are expected under InField and type 2 rows under OutField. The Type 1 rows
        // are inserted in the opposite order to their OaFieldSort.
        Ekp("INSERT INTO OutFieldToOaField (FormID, Type, OutFieldId, OutFieldPid, OaFieldId, OaFieldSort) VALUES (@f, 1, 'qty', '', 'fd_qty', 2), (@f, 1, 'item', '', 'fd_item', 1), (@f, 2, 'no', '', 'fd_no', 1)",
            "@f", formId);

        var answer = JObject.Parse(Api.Text(Api.Call("GetOAFieldInfo", "FormID", formId.ToString()).body));

        Assert.True((bool)answer["IsSuccess"]);
        Assert.Equal("http://mes.example/api", (string)answer["Address"]);
        // fd_item has sort 1 and fd_qty sort 2. Although fd_qty was inserted first, the answer
        // must list them by OaFieldSort.
        Assert.Equal(new[] { "fd_item", "fd_qty" }, answer["InField"].Select(r => (string)r["OaFieldId"]));
        Assert.Equal("fd_no", (string)Assert.Single(answer["OutField"])["OaFieldId"]);
    }

    /// <summary>An HR employee (catalog cynotix_xhc) with a phone on file; the emp_id has no company prefix.</summary>
    static string AddEmployee(string phone)
    {
        // "OA" plus eight random digits. The same value becomes the OA login in
        // MatchVerificationCode, so it carries no other prefix.
        string empId = "OA" + Rng.Next(10000000, 99999999);
        // The phone on file goes in emp_addrter; getVerificationCode compares the phone it is
        // given against it.
        Api.Sql("cynotix_xhc", "INSERT INTO h_emp_mstr (emp_id, emp_name, emp_addrter) VALUES (@id, '李四', @phone)", "@id", empId, "@phone", phone);
        return empId;
    }

    /// <summary>
    /// In the last body sent to the SMS host, this finds "mobile=&lt;phone&gt;&amp;content=" and
    /// takes the first six-digit run in that content. It answers the empty string when nothing
    /// matches.
    /// </summary>
    static string SentCode(string phone) =>
        Regex.Match(LastSent("sdk.entinfo.cn"), "mobile=" + phone + "&content=[^&]*?(\\d{6})").Groups[1].Value;

    [Fact]
    public void GetVerificationCode_texts_a_code_to_the_phone_on_file_once_a_minute()
    {
        // "139" plus eight digits gives an 11-digit number that no other test shares.
        string phone = "139" + Rng.Next(10000000, 99999999);
        string empId = AddEmployee(phone);

        // A phone other than the one on file is refused before any message is sent. That is why
        // SentCode below reads the code from the second call.
        var wrongPhone = Call("getVerificationCode", "emp_id", empId, "phone", "13000000000");
        var sent = Call("getVerificationCode", "emp_id", empId, "phone", phone);
        // The code is read right after the successful call, before the third call could change
        // what was last sent.
        string code = SentCode(phone);
        // The third call falls within a minute of the second, so it must be refused.
        var again = Call("getVerificationCode", "emp_id", empId, "phone", phone);

        Assert.Equal(400, (int)wrongPhone["code"]);
        Assert.StartsWith("输入的手机号与在HR系统预留的通讯录手机号不一致", (string)wrongPhone["msg"]);
        Assert.Equal(200, (int)sent["code"]);
        Assert.Equal("已发送验证码", (string)sent["msg"]);
        // The texted code must equal the one stored for the employee in HXDZAPP, which
        // matchVerificationCode later checks against.
        Assert.Equal(code, Api.Sql("HXDZAPP", "SELECT emp_VerificationCode FROM VerificationCode WHERE emp_id = @id", "@id", empId).Rows[0][0]);
        Assert.Equal(400, (int)again["code"]);
        Assert.Equal("一分钟内仅允许获取一次", (string)again["msg"]);
    }

    [Fact]
    public void MatchVerificationCode_resets_the_OA_password_once_per_code()
    {
        string phone = "138" + Rng.Next(10000000, 99999999);
        string empId = AddEmployee(phone);
        // The OA person's login is the bare employee id. That is how matchVerificationCode finds
        // whose password to reset.
        Ekp("INSERT INTO sys_org_person (fd_id, fd_login_name, fd_password) VALUES (@id, @login, 'old')", "@id", "p" + empId, "@login", empId);
        // A code has to be issued first; the reset below uses the code read from the text message.
        Call("getVerificationCode", "emp_id", empId, "phone", phone);
        string code = SentCode(phone);

        var reset = Call("matchVerificationCode", "emp_id", empId, "phone", phone, "VerificationCode", code);
        // The same code a second time must fail with the used-or-expired message, so a code resets
        // the password only once.
        var reused = Call("matchVerificationCode", "emp_id", empId, "phone", phone, "VerificationCode", code);

        Assert.Equal(200, (int)reset["code"]);
        Assert.Equal("已重置密码", (string)reset["msg"]);
        // The job writes exactly the text RESET_PASSWORD_HASH into fd_password, replacing 'old'.
        Assert.Equal("RESET_PASSWORD_HASH", EkpValue("SELECT fd_password FROM sys_org_person WHERE fd_login_name = @l", "@l", empId));
        Assert.Equal(400, (int)reused["code"]);
        Assert.Equal("无效的验证码(失效或已被使用)", (string)reused["msg"]);
    }

    [Fact]
    public void ResetOAPassWord_resets_the_logins_password()
    {
        string key = NewKey();
        AddPerson(key);

        // empid takes the login name, not the person number.
        var answer = JObject.Parse(Api.Text(Api.Call("resetOAPassWord", "empid", "L" + key).body));

        Assert.Equal(200, (int)answer["code"]);
        Assert.Equal("重置成功!", (string)answer["data"]["emp"]);
        var person = Api.Sql("EKP", "SELECT fd_password, fd_init_password FROM sys_org_person WHERE fd_id = @id", "@id", "p" + key).Rows[0];
        Assert.Equal("RESET_PASSWORD_HASH", person["fd_password"]);
        // Both the password and the initial password are overwritten.
        Assert.Equal("RESET_INIT_PASSWORD", person["fd_init_password"]);
    }

    /// <summary>
    /// Builds the JSON body by string interpolation. The top-level FdBelnr is fixed at 6601, and
    /// FdGjahr is a date whose year is 2024 and whose month is 3. index and Month go in unquoted as
    /// numbers, and lines is spliced in as a raw JSON array of items.
    /// </summary>
    static JObject Budget(string company, string kostl, string kostlNew, int index, int month, string lines, string jine = "30") =>
        JObject.Parse(Api.Send("Set_Insert_EkpBudgeTable",
            $"{{\"Company\":\"{company}\",\"FdKostl\":\"{kostl}\",\"FdKostlNew\":\"{kostlNew}\",\"FdBelnr\":\"6601\",\"FdGjahr\":\"2024-03-15\",\"index\":{index},\"jine\":\"{jine}\",\"Month\":{month},\"Array\":{lines}}}").body);

    /// <summary>
    /// The month name is spliced into the column name, so "march" reads fd_amount_march. Only the
    /// year 2024 row of that company, cost centre and account is read.
    /// </summary>
    static decimal Amount(string company, string kostl, string belnr, string month) =>
        Convert.ToDecimal(EkpValue($"SELECT fd_amount_{month} FROM ekp_budget_table WHERE fd_company = @c AND fd_kostl = @k AND fd_belnr = @b AND fd_gjahr = 2024",
                                   "@c", company, "@k", kostl, "@b", belnr));

    [Fact]
    public void Set_Insert_EkpBudgeTable_writes_a_budget_line_that_the_procedure_then_adjusts()
    {
        string company = "C" + NewKey();

        // Index 1 with Month 0 books the item's 100 into the item's month 3 on FdKostlNew, K1, not
        // on FdKostl.
        var added = Budget(company, "K0", "K1", 1, 0, "[{\"FdBelnr\":\"6602\",\"Month\":3,\"jine\":\"100\"}]");
        Assert.True((bool)added["IsSuccess"], (string)added["msg"]);
        Assert.Equal(100m, Amount(company, "K1", "6602", "march"));

        // Index 5 moves 40 from the item's month 3 to the target Month 5 on the same cost centre:
        // 100 - 40 = 60 in march and 40 in may.
        var moved = Budget(company, "K0", "K1", 5, 5, "[{\"FdBelnr\":\"6602\",\"Month\":3,\"jine\":\"40\"}]");
        Assert.True((bool)moved["IsSuccess"], (string)moved["msg"]);
        Assert.Equal(60m, Amount(company, "K1", "6602", "march"));
        Assert.Equal(40m, Amount(company, "K1", "6602", "may"));

        // No budget line exists for K9, so nothing can be moved and the job must answer the
        // no-such-line message.
        var missing = Budget(company, "K0", "K9", 5, 5, "[{\"FdBelnr\":\"6602\",\"Month\":3,\"jine\":\"40\"}]");
        Assert.False((bool)missing["IsSuccess"]);
        Assert.Equal("没有该预算行", (string)missing["msg"]);

        // another index moves an amount from one cost centre to another
        Budget(company, "K0", "K1", 1, 0, "[{\"FdBelnr\":\"6601\",\"Month\":3,\"jine\":\"100\"}]");
        // Index 3 moves 30 within month 3 from K1 to K2: 100 - 30 = 70 stays on K1 and 30 lands on
        // K2.
        var other = Budget(company, "K1", "K2", 3, 3, "[{\"FdBelnr\":\"6601\",\"Month\":3,\"jine\":\"30\"}]");
        Assert.True((bool)other["IsSuccess"], (string)other["msg"]);
        Assert.Equal(70m, Amount(company, "K1", "6601", "march"));
        Assert.Equal(30m, Amount(company, "K2", "6601", "march"));
    }

    [Fact]
    public void Set_Insert_EkpBudgeTable_books_cents_to_the_items_month_of_its_own_company_all_or_nothing()
    {
        string a = "C" + NewKey(), b = "C" + NewKey();
        // The first item names month 4; the second names none.
        Assert.True((bool)Budget(a, "K0", "K1", 1, 0, "[{\"FdBelnr\":\"6601\",\"Month\":4,\"jine\":\"100\"},{\"FdBelnr\":\"6602\",\"jine\":\"50.25\"}]")["IsSuccess"]);
        Assert.True((bool)Budget(b, "K0", "K1", 1, 0, "[{\"FdBelnr\":\"6601\",\"Month\":3,\"jine\":\"100\"}]")["IsSuccess"]);
        Assert.Equal(50.25m, Amount(a, "K1", "6602", "march"));   // an item without month: the date's month
        // 6601's 100 went to april, so its march column holds 0.
        Assert.Equal(0m, Amount(a, "K1", "6601", "march"));

        // This moves 30.5 of april from K1 to K2: 100 - 30.5 = 69.5. The cents must survive.
        var moved = Budget(a, "K1", "K2", 3, 4, "[{\"FdBelnr\":\"6601\",\"Month\":4,\"jine\":\"30.5\"}]", "30.5");
        Assert.True((bool)moved["IsSuccess"], (string)moved["msg"]);
        Assert.Equal(69.5m, Amount(a, "K1", "6601", "april"));
        Assert.Equal(30.5m, Amount(a, "K2", "6601", "april"));
        // Company b has its own K1 row, and the move on company a must leave it untouched.
        Assert.Equal(0m, Amount(b, "K1", "6601", "april"));

        // The first item (10) is fine on its own, but the second's "1,000" makes the whole call
        // fail. The checks below show the 10 was not booked either.
        var failed = Budget(a, "K1", "K2", 3, 4, "[{\"FdBelnr\":\"6601\",\"Month\":4,\"jine\":\"10\"},{\"FdBelnr\":\"6601\",\"Month\":4,\"jine\":\"1,000\"}]", "10");
        Assert.False((bool)failed["IsSuccess"]);
        Assert.Equal(69.5m, Amount(a, "K1", "6601", "april"));
        Assert.Equal(30.5m, Amount(a, "K2", "6601", "april"));

        // moving between months needs neither the outgoing cost centre nor the account
        var months = JObject.Parse(Api.Send("Set_Insert_EkpBudgeTable",
            $"{{\"Company\":\"{a}\",\"FdKostlNew\":\"K1\",\"FdGjahr\":\"2024-03-15\",\"index\":5,\"Month\":5,\"Array\":[{{\"FdBelnr\":\"6602\",\"jine\":\"20\"}}]}}").body);
        // With no FdKostl and no top-level FdBelnr, index 5 still moves 20 from the date's month 3
        // to Month 5 of item account 6602: 50.25 - 20 = 30.25.
        Assert.True((bool)months["IsSuccess"], (string)months["msg"]);
        Assert.Equal(30.25m, Amount(a, "K1", "6602", "march"));
        Assert.Equal(20m, Amount(a, "K1", "6602", "may"));
    }

    [Fact]
    public void GetApprovalProgressFromOa_passes_the_step_to_the_gift_platform()
    {
        string key = NewKey();

        // Passes the approval step fields as given; this job needs no authorization row.
        var answer = Call("getApprovalProgressFromOa", "code", "LP" + key, "nodeName", "部门审批", "approvalUserId", "u1", "approvalResult", "同意",
                          "approvalOpinion", "ok", "approvalTime", "2024-03-01 10:00:00", "approvalUserName", "王五");

        Assert.Equal(200, (int)answer["code"]);
        // The platform receives a JSON array with one step, carrying the code and approver name
        // unchanged.
        var step = JArray.Parse(LastSent("172.30.16.56"))[0];
        Assert.Equal("LP" + key, (string)step["code"]);
        Assert.Equal("王五", (string)step["approvalUserName"]);
    }

    [Fact]
    public void UpdateCostCenterStatus_passes_the_result_to_the_cost_centre_platform()
    {
        string key = NewKey();

        // With approvalType 1 the approvalId is forwarded as the first element of a JSON array.
        var approved = Call("updateCostCenterStatus", "approvalId", "cc" + key, "approvalType", "1");
        Assert.Equal(200, (int)approved["code"]);
        Assert.Equal("cc" + key, (string)JArray.Parse(LastSent("costcenter-api.example"))[0]["approvalId"]);

        // With approvalType 9 the platform answers an error. The job passes it on as 400 with its
        // own message prefix.
        var unknown = Call("updateCostCenterStatus", "approvalId", "cc" + key, "approvalType", "9");
        Assert.Equal(400, (int)unknown["code"]);
        Assert.StartsWith("快舟接口返回的错误:", (string)unknown["msg"]);
    }

    [Fact]
    public void GetApprovalProgressFromOaltpaToken_names_the_approver_and_document_from_the_OA()
    {
        string key = NewKey();
        AddPerson(key);
        AddTodo(key, key, "2024-03-01 08:00:00");
        // The token is the login's UTF-8 bytes between two runs of 20 zero bytes, then Base64. The
        // login appears nowhere else in the call, so the approver checked below must come from the
        // token.
        var token = new byte[20].Concat(Encoding.UTF8.GetBytes("L" + key)).Concat(new byte[20]).ToArray();

        var answer = Call("getApprovalProgressFromOaltpaToken", "nodeName", "总经理", "approvalResult", "同意", "approvalOpinion", "",
                          "approvalTime", "2024-03-02 10:00:00", "ltpaToken", Convert.ToBase64String(token), "fd_id", "d" + key);

        Assert.Equal(200, (int)answer["code"]);
        var step = JArray.Parse(LastSent("asset-api.corp.example"))[0];
        // The code is the fd_number "FN"+key of the document fd_id points to, and the name is
        // looked up from the person with that login.
        Assert.Equal("FN" + key, (string)step["code"]);
        Assert.Equal("L" + key, (string)step["approvalUserId"]);
        Assert.Equal("张" + key, (string)step["approvalUserName"]);
    }

    [Fact]
    public void GetRecordFromOa_passes_the_step_with_the_approvers_name_to_the_asset_platform()
    {
        string key = NewKey();
        AddPerson(key);

        // Userid is a login; only the login and fd_number are given, so the job must look up the
        // name itself.
        var answer = Call("getRecordFromOa", "nodeName", "IT审批", "approvalResult", "同意", "approvalOpinion", "", "Userid", "L" + key, "fd_number", "PR" + key);

        Assert.Equal(200, (int)answer["code"]);
        var step = JArray.Parse(LastSent("172.30.23.62"))[0];
        Assert.Equal("PR" + key, (string)step["code"]);
        Assert.Equal("张" + key, (string)step["approvalUserName"]);
    }

    [Fact]
    public void SumitFKHR1_sends_the_signed_trip_to_the_expense_platform()
    {
        string key = NewKey();

        // scheduleList has two legs and PassengerList one traveller. travelLimit is passed as "3".
        var answer = Call("sumitFKHR1", "approvalNumber", "HR1" + key, "employeeID", "E1", "remark", "", "arriveCityName", "上海",
                          "scheduleList", "[{\"startDate\":\"2024-05-01\",\"startCityName\":\"厦门\"},{\"startDate\":\"2024-05-03\",\"startCityName\":\"上海\"}]",
                          "PassengerList", "[{\"name\":\"李四\"}]", "travelLimit", "3");

        Assert.Equal(200, (int)answer["code"]);
        var sent = JObject.Parse(LastSent("xlz.easyfees.cn"));
        Assert.Equal("FCAPPLY_OUTAPI_TripModify", (string)sent["service"]);
        // The sign's value isn't predicted, only its length of 32 characters.
        Assert.Equal(32, ((string)sent["sign"]).Length);
        Assert.Equal("HR1" + key, (string)sent["data"]["approvalNumber"]);
        // ccrqz is the start date of the last leg.
        Assert.Equal("2024-05-03", (string)sent["data"]["ccrqz"]);
        // The sent travelLimit must be "3,7", although "3" was given.
        Assert.Equal("3,7", (string)sent["data"]["travelLimit"]);
    }

    [Fact]
    public void SumitSHFKHR1_sends_a_trip_read_from_the_EKP_tables_to_the_partner()
    {
        string key = NewKey();
        AddPerson(key);
        // The header row is numbered "CC"+key. Its fd_ChuChaiID points to the person, and it
        // carries a transport fee of 300 and a total of 1200.
        Ekp("INSERT INTO ekp_ChuChaiShenQing (fd_id, fd_shenQingDanHao, fd_gongSiDaiMa, fd_chuChaShiYou, fd_ChuChaiID, fd_JiaoTongFei, fd_HeJi) VALUES (@id, @no, '1000', '客户拜访', @p, 300, 1200)",
            "@id", "h" + key, "@no", "CC" + key, "@p", "p" + key);
        // Passenger and leg rows link to the header through fd_parent_id.
        Ekp("INSERT INTO ekp_ChuChaiShenQingD1 (fd_parent_id, fd_chuChaRenYuanGongHao, fd_chuChaRenYuanXingMing, fd_shouJiHao) VALUES (@id, 'E1', '李四', '13900000000')", "@id", "h" + key);
        Ekp("INSERT INTO ekp_ChuChaiShenQingD2 (fd_parent_id, fd_chuFaChengShi, fd_daoDaChengShi, fd_chuFaRiQi) VALUES (@id, '厦门', '上海', '2024-05-01')", "@id", "h" + key);

        // Only the approvalNumber is sent; everything else must be read from the three tables.
        var answer = CallAuthorized("sumitSHFKHR1", "approvalNumber", "CC" + key);

        Assert.Equal(200, (int)answer["code"]);
        var sent = JObject.Parse(LastSent("mes.partner.example"));
        // The submitter is the name of the person the header points to, not an id.
        Assert.Equal("张" + key, (string)sent["submitter"]);
        Assert.Equal("客户拜访", (string)sent["business_reason"]);
        Assert.Equal("李四", (string)sent["passengerList"][0]["traveler_name"]);
        Assert.Equal("上海", (string)sent["scheduleList"][0]["target_city"]);
        // total_cost comes from fd_HeJi (1200), not from the transport fee of 300.
        Assert.Equal(1200m, (decimal)sent["total_cost"]);
    }
}
