/*
 * Drives the HR and attendance endpoints end to end. Each test seeds rows straight into a catalog
 * with Api.Sql, calls an endpoint with form fields (Api.Call) or a JSON body (Api.Send), and then
 * checks the answer or the rows the endpoint wrote. Emp, Shifts, Diary, LeaveAndOvertime and
 * Contract build the fixtures, and NewId hands out employee numbers from one shared counter so
 * that fixtures do not collide. Number prefixes such as HH and JY pick the catalog for the form
 * endpoints, the Company code does the same for the JSON jobs, and an unknown code gets a
 * not-on-the-system answer.
 */
using System;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Text.RegularExpressions;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;
using Xunit;

/// <summary>The HR and attendance jobs: the HR catalogs and the Yiwei attendance system.</summary>
public class HrJobsTests
{
    /// <summary>
    /// Each run starts at 300000 plus a block of 100 chosen by the current second count modulo
    /// 3000. For example, a remainder of 1234 starts at 423400, and the highest start is 599900.
    /// Every test in the class draws from this one counter, and a run that takes more than 100
    /// numbers reaches into the block of the next remainder.
    /// </summary>
    static int next = 300000 + (int)(DateTime.Now.Ticks / TimeSpan.TicksPerSecond % 3000) * 100;
    static string NewId() => (next++).ToString();
    /// <summary>
    /// Three digits, the six-digit number and two more digits give an eleven-digit mobile number
    /// unique to that employee, for example 13842340000 for 423400.
    /// </summary>
    static string Phone(string id) => "138" + id + "00";

    /// <summary>An employed employee with his own department, duty and card in an HR catalog; returns his number.</summary>
    static string Emp(string catalog, string duty = "工程师", string inDate = "2020-01-01")
    {
        string id = NewId();
        // The new number doubles as the department and duty code, so each employee owns one
        // cc_mstr row and one h_duty row and tests never share them. emp_ic is IC plus the number,
        // which Punches matches in h_td. The card ends with the number, so its last six digits are
        // the number itself, and the password row starts empty.
        Api.Sql(catalog, @"insert into h_emp_mstr (emp_id, emp_name, emp_ic, emp_state, cc_code, duty_id, emp_addrter, emp_card, emp_sjcode, emp_in_date)
            values (@id, @name, @ic, 1, @id, @id, @phone, @card, 'A', @in);
            insert into h_emp_password (emp_id, emp_pass) values (@id, '');
            insert into cc_mstr (cc_code, cc_desc, cc_level, cc_enable) values (@id, '信息中心', '0101', 0);
            insert into h_duty (duty_id, duty_desc, duty_enable) values (@id, @duty, 0)",
            "@id", id, "@name", "员工" + id, "@ic", "IC" + id, "@phone", Phone(id), "@card", "35010019900101" + id, "@duty", duty, "@in", inDate);
        return id;
    }

    /// <summary>The employee's shifts (date, flag) in class K+id: on 08:00-12:00 and 13:00-17:00, span 07:30-20:00.</summary>
    static void Shifts(string catalog, string id, params (string date, int flag)[] days)
    {
        // The class is K plus the number, one per employee. Its times are hhmm strings in the
        // order span start, on, off, on, off, span end, followed by a last 1730 value that
        // Get_EmpShift answers as class_startov_date. Flag-1 days are the ones SignInAllHR1 and
        // CHUCHAI stamp with four punches, and shift_week is always 3.
        Api.Sql(catalog, @"insert into h_class values (@k, '白班', '0730', 0, '0800', 0, '1200', 0, '1300', 0, '1700', 0, '2000', 0, '1730', 0)", "@k", "K" + id);
        foreach (var d in days)
            Api.Sql(catalog, "insert into h_shift (emp_id, shift_date, shift_class, shift_flag, shift_week) values (@id, @d, @k, @f, 3)",
                "@id", id, "@d", d.date, "@k", "K" + id, "@f", d.flag);
    }

    /// <summary>
    /// Throws if the query returns no rows; a NULL cell becomes an empty string through
    /// DBNull.ToString.
    /// </summary>
    static string Cell(string catalog, string sql, params object[] nameValues) => Api.Sql(catalog, sql, nameValues).Rows[0][0].ToString();
    /// <summary>
    /// Sends name/value form fields and returns the answer text; FormJson parses that text for
    /// endpoints that answer JSON.
    /// </summary>
    static string Form(string method, params string[] nameValues) => Api.Text(Api.Call(method, nameValues).body);
    static JObject FormJson(string method, params string[] nameValues) => JObject.Parse(Form(method, nameValues));
    /// <summary>
    /// Sends the object as a JSON body and parses the answer body as it comes.
    /// </summary>
    static JObject Post(string method, object body) => JObject.Parse(Api.Send(method, JsonConvert.SerializeObject(body)).body);
    static string Day(int days) => DateTime.Today.AddDays(days).ToString("yyyy-MM-dd");
    /// <summary>
    /// Parses with the invariant culture, so a decimal point reads the same on any machine, and
    /// accepts values answered either as strings or as numbers.
    /// </summary>
    static double Num(JToken t) => double.Parse(t.ToString(), CultureInfo.InvariantCulture);

    // ---- new employees, log-ins ----

    [Fact]
    public void h_emp_mstr_insertA_writes_the_employee_who_then_logs_in_with_h_in()
    {
        // 1390, the six-digit number and a trailing 0 make an eleven-digit phone. Phone cannot be
        // used here because the employee number is only known once the insert answers it.
        string phone = "1390" + NewId() + "0";
        // Each field's value is its own name, except the phone, workType 1, an empty company, and
        // 1990-01-01 for the birth and time fields. The empty company writes to the catalog read
        // below, where emp_level is then found stored as its own name.
        var fields = "emp_name cc_code duty_id post_id emp_ic emp_sex emp_card emp_birth emp_residence emp_addr province emp_nation emp_marry emp_addrter emp_school emp_grad_time emp_level emp_con_man emp_con_relative emp_con_tel emp_intro_man emp_major emp_rgt workType emp_family company emp_rgtdetail"
            .Split(' ').SelectMany(n => new[] { n, n == "emp_addrter" ? phone : n == "workType" ? "1" : n == "company" ? "" : n.Contains("birth") || n.Contains("time") ? "1990-01-01" : n }).ToArray();
        var a = JObject.Parse(Form("h_emp_mstr_insertA", fields));
        Assert.Equal("200", (string)a["code"]);
        string id = (string)a["emplid"];
        Assert.Equal("emp_level", Cell("cynotix_xhc", "select emp_level from h_emp_mstr where emp_id = @id", "@id", id));

        // h_in answers the bare text true or false, not JSON.
        Assert.Equal("true", Form("h_in", "emplid", id, "addrter", phone));
    }

    /// <summary>
    /// A wrong phone fails, and once emp_state becomes 3 even the stored phone fails.
    /// </summary>
    [Fact]
    public void h_in_refuses_a_wrong_phone_and_an_employee_who_has_left()
    {
        string id = Emp("cynotix_xhc");
        Assert.Equal("false", Form("h_in", "emplid", id, "addrter", "13000000000"));
        Api.Sql("cynotix_xhc", "update h_emp_mstr set emp_state = 3 where emp_id = @id", "@id", id);
        Assert.Equal("false", Form("h_in", "emplid", id, "addrter", Phone(id)));
    }

    [Fact]
    public void h_emp_mstr_insertB_writes_the_first_two_jobs_of_the_history_into_the_company_catalog()
    {
        // Of the two history entries, the first job's company and the second job's duty land in
        // emp_company and emp_companyduty2; the company value sends the row to the catalog read
        // below.
        var resume = "[{\"resume_company\":\"甲公司\",\"resume_begin\":\"2015-01\",\"resume_end\":\"2018-01\",\"resume_duty\":\"技术员\"},"
                   + "{\"resume_company\":\"乙公司\",\"resume_begin\":\"2018-02\",\"resume_end\":\"2020-01\",\"resume_duty\":\"工程师\"}]";
        var fields = "emp_name emp_name_en cc_code duty_id post_id emp_card emp_birth emp_residence province emp_addrter emp_school emp_grad_time emp_level emp_school2 emp_grad_time2 emp_level2 emp_grad_code emp_con_man emp_con_relative emp_con_tel emp_intro_man emp_major emp_major2 bankcard banktype emp_rgt emp_family emp_resume company emp_rgtdetail"
            .Split(' ').SelectMany(n => new[] { n, n == "emp_resume" ? resume : n == "company" ? "_hhgd" : n.Contains("birth") || n.Contains("time") ? "1990-01-01" : n }).ToArray();
        var r = JObject.Parse(Form("h_emp_mstr_insertB", fields));
        Assert.Equal("200", (string)r["code"]);
        var row = Api.Sql("hx_hhgd", "select emp_name_en, emp_company, emp_companyduty2 from h_emp_mstr where emp_id = @id", "@id", (string)r["emplid"]).Rows[0];
        Assert.Equal(new object[] { "emp_name_en", "甲公司", "工程师" }, row.ItemArray);
    }

    [Fact]
    public void h_in_hh_takes_the_phone_or_the_last_six_of_the_id_card()
    {
        string id = Emp("hx_hhgd");
        Assert.Equal("true", Form("h_in_hh", "emplid", id, "addrter", Phone(id)));
        // The card ends with the six-digit number, so passing the number itself serves as the last
        // six digits; 123456 matches neither the phone nor the card and fails.
        Assert.Equal("true", Form("h_in_hh", "emplid", id, "addrter", id));
        Assert.Equal("false", Form("h_in_hh", "emplid", id, "addrter", "123456"));
    }

    [Fact]
    public void h_in_jmhy_logs_in_against_jmhy_hr_only()
    {
        // The employee exists only in the catalog that h_in_jmhy reads, so the plain h_in with the
        // same number and phone answers false.
        string id = Emp("jmhy_hr");
        Assert.Equal("true", Form("h_in_jmhy", "emplid", id, "addrter", Phone(id)));
        Assert.Equal("false", Form("h_in", "emplid", id, "addrter", Phone(id)));
    }

    [Fact]
    public void h_in_email_answers_the_profile_and_the_reply_right()
    {
        // The duty given to Emp comes back as 职务, and a row in AppJurisdiction turns
        // isJurisdiction true. A card that does not match answers the bare text NG instead of a
        // JSON array.
        string id = Emp("cynotix_xhc", "总经理"), card = "35010019900101" + id;
        Api.Sql("cynotix_xhc", "insert into AppJurisdiction (emp_id) values (@id)", "@id", id);
        var row = JArray.Parse(Form("h_in_email", "emplid", id, "addrter", Phone(id), "card", card))[0];
        Assert.Equal(id, (string)row["工号"]);
        Assert.Equal("总经理", (string)row["职务"]);
        Assert.Equal("true", (string)row["isJurisdiction"]);
        Assert.Equal("NG", Form("h_in_email", "emplid", id, "addrter", Phone(id), "card", "x"));
    }

    // ---- attendance details ----

    /// <summary>A valid attendance row of the employee on the day: 8 normal hours, 2 overtime hours taken as time off, 1 hour of leave.</summary>
    static void Diary(string catalog, string id, string day)
    {
        // The class D plus the number and leave type 1 are added only when missing, so repeated
        // calls share them. The row holds 8 normal hours, 2 overtime hours with ov_caltype 1, and
        // 1 hour of leave type 1. h_diary reports that overtime in the time-off column, and
        // h_diary_select adds the hours up to 10.
        Api.Sql(catalog, @"insert into h_class (class_id, class_desc) select @k, '白班' where not exists (select 1 from h_class where class_id = @k);
            insert into H_leave_set (leas_id, leas_desc) select 1, '事假' where not exists (select 1 from H_leave_set where leas_id = 1);
            insert into h_diary (emp_id, Diary_date, diary_class, diary_state, diary_type, Diary_ic, Diary_normal, diary_pic_nor, diary_abnhour,
              diary_abnday_number, diary_ov, diary_ov_caltype, diary_reason, diary_lea1, diary_time1, diary_lea2, diary_time2, diary_valid)
            values (@id, @d, @k, 1, 1, '08:00 17:30', 8, 0, 0, 0, 2, 1, '', 1, 1, 0, 0, 0)", "@id", id, "@d", day, "@k", "D" + id);
    }

    [Fact]
    public void h_diary_answers_the_rows_between_two_dates_from_the_catalog_the_prefix_picks()
    {
        string id = Emp("hx_hhgd");
        Diary("hx_hhgd", id, Day(0));
        Diary("hx_hhgd", id, Day(-2));
        // The HH prefix picks the catalog. The window from yesterday to tomorrow holds today's row
        // but not the one from two days back, and ov_caltype 1 puts the 2 overtime hours in the
        // time-off column and 0 in the paid one.
        var rows = JArray.Parse(Form("h_diary", "emplid", "HH" + id, "startTime", Day(-1), "endTime", Day(1)));
        var row = Assert.Single(rows);
        Assert.Equal(id, (string)row["工号"]);
        Assert.Equal("白班", (string)row["班次"]);
        Assert.Equal("正常", (string)row["状态"]);
        Assert.Equal("事假", (string)row["假别1"]);
        Assert.Equal(2, Num(row["加班时数计调休"]));
        Assert.Equal(0, Num(row["加班时数计加班费"]));
        // Without the prefix, the default catalog has no row for the number, and the answer is
        // empty text rather than an empty array.
        Assert.Equal("", Form("h_diary", "emplid", id, "startTime", Day(-1), "endTime", Day(1)));
    }

    [Fact]
    public void h_diary_hh_answers_hx_hhgd_rows_but_none_before_the_payroll_window()
    {
        string id = Emp("hx_hhgd");
        Diary("hx_hhgd", id, Day(0));
        Diary("hx_hhgd", id, Day(-100));
        // Both rows fall inside the 200 days asked for, yet only today's comes back, so the row
        // 100 days old lies before the window h_diary_hh allows.
        var rows = JArray.Parse(Form("h_diary_hh", "emplid", id, "startTime", Day(-200), "endTime", Day(1)));
        Assert.Equal(id, (string)Assert.Single(rows)["工号"]);
    }

    [Fact]
    public void h_diary_jmhy_answers_jmhy_hr_rows_of_any_age()
    {
        string id = Emp("jmhy_hr");
        Diary("jmhy_hr", id, Day(-100));
        // The same 100-day-old row that h_diary_hh leaves out is still answered here.
        var rows = JArray.Parse(Form("h_diary_jmhy", "emplid", id, "startTime", Day(-200), "endTime", Day(1)));
        Assert.Equal("事假", (string)Assert.Single(rows)["假别1"]);
    }

    [Fact]
    public void h_diary_select_answers_the_normal_and_overtime_hours_of_a_day()
    {
        string id = Emp("hx_hhgd");
        Diary("hx_hhgd", id, "2031-03-10");
        var r = FormJson("h_diary_select", "emp_id", id, "company", "hhgd", "transdate", "2031-03-10");
        Assert.Equal("OK", (string)r["result"]);
        // diaryTime is the 8 normal hours plus the 2 overtime hours of the Diary row. The next day
        // has no row and answers the not-generated message in result.
        Assert.Equal(10, Num(r["diaryTime"]));
        Assert.Equal("日报还未生成 或者 工号是离职状态", (string)FormJson("h_diary_select", "emp_id", id, "company", "hhgd", "transdate", "2031-03-11")["result"]);
    }

    // ---- mini program password, salary ----

    [Fact]
    public void register_sends_a_code_by_SMS_that_VerificationCodeMatch_takes_to_set_the_password()
    {
        // register texts a six-digit code to the employee's phone and stores it in h_emp_password.
        // VerificationCodeMatch with that code then stores pwdMD5 as the password, and a second
        // register is refused.
        string id = Emp("cynotix_xhc"), pass = "0123456789abcdef0123456789abcdef";
        var r = JObject.Parse(Form("register", "emp_id", id));
        Assert.Equal(200, (int)r["code"]);
        // Outgoing SMS requests are recorded one JSON object per line under services. The last
        // body addressed to this phone carries the code, and the trailing & keeps a longer number
        // with the same start from matching.
        string sms = File.ReadLines(Path.Combine(Api.Run, "services", "sdk.entinfo.cn.jsonl")).Select(l => (string)JObject.Parse(l)["body"])
            .Last(b => b.Contains("mobile=" + Phone(id) + "&"));
        // The lazy match takes the first run of six digits inside the content parameter.
        string code = Regex.Match(sms, @"content=[^&]*?(\d{6})").Groups[1].Value;
        Assert.Equal(code, Cell("cynotix_xhc", "select emp_VerificationCode from h_emp_password where emp_id = @id", "@id", id));

        Assert.Equal("修改成功", (string)JObject.Parse(Form("VerificationCodeMatch", "emp_id", id, "code", code, "pwdMD5", pass))["msg"]);
        Assert.Equal(pass, (string)FormJson("h_emp_password_select", "emp_id", id)["emp_pass"]);
        Assert.StartsWith("已有密码", (string)JObject.Parse(Form("register", "emp_id", id))["msg"]);
    }

    [Fact]
    public void VerificationCodeMatch_refuses_a_wrong_or_no_code_and_an_unknown_number()
    {
        string id = Emp("hx_hhgd");
        string Match(string emp, string code) => (string)JObject.Parse(Form("VerificationCodeMatch", "emp_id", emp, "code", code, "pwdMD5", "x"))["msg"];
        // An empty code fails before any code is stored, a wrong code fails after one is set, and
        // an unknown HH number answers the not-found message; the password stays empty throughout.
        Assert.Equal("验证码错误请检查输入内容", Match("HH" + id, ""));
        Api.Sql("hx_hhgd", "update h_emp_password set emp_VerificationCode = '135790' where emp_id = @id", "@id", id);
        Assert.Equal("验证码错误请检查输入内容", Match("HH" + id, "246800"));
        Assert.Equal("未找到对应人员,请核对工号请检查输入内容", Match("HH" + NewId(), "135790"));
        Assert.Equal("", Cell("hx_hhgd", "select emp_pass from h_emp_password where emp_id = @id", "@id", id));
    }

    [Fact]
    public void matchVerificationCode_refuses_a_code_past_the_five_minutes_its_SMS_states()
    {
        string id = NewId();
        // The stored code is six minutes old, past the five-minute limit, so even the right code
        // is refused; this endpoint's answer is parsed as it comes.
        Api.Sql("HXDZAPP", "insert into VerificationCode (emp_id, phone, emp_VerificationCode, emp_VerificationCodeDate) values (@id, @phone, '135790', DATEADD(MINUTE, -6, GETDATE()))", "@id", id, "@phone", Phone(id));
        var r = JObject.Parse(Api.Call("matchVerificationCode", "emp_id", id, "phone", Phone(id), "VerificationCode", "135790").body);
        Assert.Equal("无效的验证码(失效或已被使用)", (string)r["msg"]);
    }

    [Fact]
    public void h_emp_password_select_answers_the_card_and_password_from_the_prefixed_catalog()
    {
        string id = Emp("jmhy_hr");
        // JY picks the catalog. The answer's property values, in order, are result, number, card
        // and password, and the password is empty because Emp wrote it so. A fresh number without
        // a prefix is not found.
        var r = FormJson("h_emp_password_select", "emp_id", "JY" + id);
        Assert.Equal(new[] { "OK", id, "35010019900101" + id, "" }, r.Properties().Select(p => (string)p.Value).ToArray());
        Assert.Equal("工号不存在", (string)FormJson("h_emp_password_select", "emp_id", NewId())["result"]);
    }

    [Fact]
    public void h_emp_password_update_sets_the_salary_password()
    {
        string id = Emp("hx_hhgd"), pass = "fedcba9876543210fedcba9876543210";
        // The password written through the HH number is what h_emp_password_select then answers.
        Assert.Equal("OK", (string)FormJson("h_emp_password_update", "emp_id", "HH" + id, "emp_pass", pass)["result"]);
        Assert.Equal(pass, (string)FormJson("h_emp_password_select", "emp_id", "HH" + id)["emp_pass"]);
        Assert.Equal("工号不存在", (string)FormJson("h_emp_password_update", "emp_id", NewId(), "emp_pass", pass)["result"]);
    }

    [Fact]
    public void h_emp_wage_select_answers_the_asked_month_up_to_the_last_released_one()
    {
        string id = Emp("cynotix_xhc");
        // The last released month is last month after the 20th and the month before that
        // otherwise: on the 25th it is the previous month, on the 10th it is two months back. old
        // is three months before it, and later is one month after it.
        var released = DateTime.Today.AddMonths(DateTime.Today.Day > 20 ? -1 : -2);
        string last = released.ToString("yyyyMM"), old = released.AddMonths(-3).ToString("yyyyMM"), later = released.AddMonths(1).ToString("yyyyMM");
        // With the password still empty, wages are refused even for a released month.
        Assert.Equal("工号不存在或者密码没改", (string)FormJson("h_emp_wage_select", "emp_id", id, "waged_mon", last)["result"]);
        Api.Sql("cynotix_xhc", @"update h_emp_password set emp_pass = 'p' where emp_id = @id;
            insert into h_waged values (@id, @last, '实发5000'); insert into h_waged values (@id, @old, '实发4000')", "@id", id, "@last", last, "@old", old);
        Assert.Equal("实发4000", (string)FormJson("h_emp_wage_select", "emp_id", id, "waged_mon", old)["content"]);
        // A month after the last released one is answered with the last released month's content.
        Assert.Equal("实发5000", (string)FormJson("h_emp_wage_select", "emp_id", id, "waged_mon", later)["content"]);
    }

    [Fact]
    public void emp_train_all_lists_the_training_records_newest_first()
    {
        string id = Emp("cynotix_xhc");
        Api.Sql("cynotix_xhc", @"insert into h_train_all (all_id, all_empid, all_date, all_DateEnd, all_lession, all_hours) values (1, @id, '2024-03-01', '2024-03-02', '安全培训', 8);
            insert into h_train_all (all_id, all_empid, all_date, all_DateEnd, all_lession, all_hours) values (2, @id, '2024-05-01', '2024-05-01', '质量培训', 4)", "@id", id);
        var r = JObject.Parse(Form("emp_train_all", "emp_id", id));
        // Records come back ordered by all_date, newest first.
        Assert.Equal(new[] { "质量培训", "安全培训" }, r["data"].Select(t => (string)t["all_lession"]).ToArray());
        Assert.StartsWith("2024-05-01", (string)r["data"][0]["all_date"]);
        Assert.StartsWith("未找到对应人员", (string)JObject.Parse(Form("emp_train_all", "emp_id", NewId()))["msg"]);
    }

    /// <summary>This year: 8 hours of annual leave (8), 10 overtime hours booked as time off, 4 hours of time off taken (14).</summary>
    static void LeaveAndOvertime(string catalog, string id, int year)
    {
        // Leave type 8 books 8 used annual-leave hours and type 14 books 4 used time-off hours. Of
        // the two overtime rows, only the 10 hours with ov_caltype 1 feed time off; the 3 hours
        // with ov_caltype 0 do not. All rows sit on the second day of the given year.
        Api.Sql(catalog, @"insert into h_leave_mstr (emp_id, leas_id, leam_begdate, leam_enddate, leam_hour) values (@id, 8, @d, @d, 8);
            insert into h_leave_mstr (emp_id, leas_id, leam_begdate, leam_enddate, leam_hour) values (@id, 14, @d, @d, 4);
            insert into h_kq_over (emp_id, ov_date, ov_hour, ov_caltype) values (@id, @d, 10, 1);
            insert into h_kq_over (emp_id, ov_date, ov_hour, ov_caltype) values (@id, @d, 3, 0)", "@id", id, "@d", year + "-01-02");
    }

    [Fact]
    public void emp_hours_answers_the_annual_leave_and_time_off_left()
    {
        string id = Emp("cynotix_xhc", inDate: DateTime.Today.AddYears(-5).ToString("yyyy-MM-dd"));
        LeaveAndOvertime("cynotix_xhc", id, DateTime.Today.Year);
        var row = JObject.Parse(Form("emp_hours", "emp_id", id))["data"][0];
        // With five years of service, the test expects a 40-hour allowance, so 40 - 8 = 32 annual
        // hours remain and 10 - 4 = 6 time-off hours remain.
        Assert.Equal(40 - 8, Num(row["yearhours"]));
        Assert.Equal(10 - 4, Num(row["monthhours"]));
    }

    // ---- directory, self-service, HR master data ----

    [Fact]
    public void h_emp_mstr_select_finds_employees_by_the_given_filters()
    {
        string id = Emp("jmhy_hr", "质检员");
        // Department and duty match on part of their text, an empty cellphone filters nothing, and
        // the company value picks the catalog.
        var r = FormJson("h_emp_mstr_select", "depart", "信息", "man", "员工" + id, "duty_desc", "质检", "cellphone", "", "company", "jmhy");
        Assert.Equal(id, (string)Assert.Single(r["content"])["emp_id"]);
        // No match answers result 出错. A company code the endpoint does not know answers plain text
        // asking for the company code, not JSON.
        Assert.Equal("出错", (string)FormJson("h_emp_mstr_select", "depart", "", "man", "无此人" + id, "duty_desc", "", "cellphone", "", "company", "jmhy")["result"]);
        Assert.Equal("请输入公司编号", Form("h_emp_mstr_select", "depart", "", "man", "x", "duty_desc", "", "cellphone", "", "company", "abc"));
    }

    [Fact]
    public void upEWmsg_updates_the_emergency_contact_address_and_photo()
    {
        string id = Emp("cynotix_xhc");
        // The base64 field is decoded and stored as the emp_image bytes; the other three fields
        // update the contact, relation and address.
        var r = JObject.Parse(Form("upEWmsg", "jjlxr", "李四", "jjlxrgx", "配偶", "xjzdz", "厦门", "base64", Convert.ToBase64String(new byte[] { 1, 2, 3 }), "empid", id));
        Assert.Equal("更新成功", (string)r["msg"]);
        var row = Api.Sql("cynotix_xhc", "select emp_con_man, emp_con_relative, emp_addr, emp_image from h_emp_mstr where emp_id = @id", "@id", id).Rows[0];
        Assert.Equal(new object[] { "李四", "配偶", "厦门", new byte[] { 1, 2, 3 } }, row.ItemArray);
    }

    [Fact]
    public void GetHRDetail_answers_the_code_list_of_the_company_catalog()
    {
        string id = NewId();
        Api.Sql("cynotix_xny", @"insert into code_mstr values ('emp_nation', @id, '畲族');
            insert into cc_mstr (cc_code, cc_desc, cc_level, cc_enable) values (@id, '研发部', '01020305', 0)", "@id", id);
        // The code list comes from code_mstr in the catalog that the company value picks.
        Assert.Contains(JArray.Parse(Form("GetHRDetail", "theType", "emp_nation", "company", "_xny")), t => (string)t["code_value"] == id && (string)t["code_desc"] == "畲族");
        var dept = JArray.Parse(Form("GetHRDetail", "theType", "cc_code", "company", "_xny")).Single(t => (string)t["code_value"] == id);
        // For departments, parentId is cc_level without its last two digits: 01020305 gives
        // 010203.
        Assert.Equal("010203", (string)dept["parentId"]);
        // A catalog with no rows of the asked type answers empty text, not an empty array.
        Assert.Equal("", Form("GetHRDetail", "theType", "emp_nation", "company", "_hhgd"));
    }

    [Fact]
    public void getHrPersonDiff_answers_the_people_changed_after_a_time()
    {
        string id = Emp("cynotix_xhc"), fd = "P" + id, auth = "hr" + id + ":pw";
        // The temporary row is created at a fixed time with parent H plus the number, and the
        // credential's base64 is registered for Basic auth. The answer joins the row with the
        // employee's department code and description.
        Api.Sql("cynotix_xhc", "insert into YW_HR_TEMP_SYS_PERSON values (@fd, '2031-01-02 10:00:00', @id, @parent, '工程师')", "@fd", fd, "@id", id, "@parent", "H" + id);
        Api.Sql("cynotix", "insert into [Authorization]([Authorization]) values (@a)", "@a", Convert.ToBase64String(System.Text.Encoding.UTF8.GetBytes(auth)));
        JObject Diff(string time, string user) => JObject.Parse(Api.Send("getHrPersonDiff", "fd_create_time=" + Uri.EscapeDataString(time), "application/x-www-form-urlencoded", user).body);
        var row = Diff("2031-01-01 00:00:00", auth)["data"].Single(t => (string)t["fd_id"] == fd);
        Assert.Equal(new[] { id, id, "信息中心" }, new[] { (string)row["emp_id"], (string)row["cc_code"], (string)row["cc_desc"] });
        // A time after the row's creation leaves it out, and a call without credentials answers
        // code 400.
        Assert.DoesNotContain(Diff("2031-01-03 00:00:00", auth)["data"], t => (string)t["fd_id"] == fd);
        Assert.Equal(400, (int)Diff("2031-01-01 00:00:00", null)["code"]);
    }

    // ---- Yiwei sign-ins and trips ----

    static string[] Punches(string catalog, string id, string mac) => Api.Sql(catalog,
        "select Td_time from h_td where Td_no = @ic and Td_mac = @mac order by Td_time", "@ic", "IC" + id, "@mac", mac)
        .Rows.Cast<System.Data.DataRow>().Select(r => Convert.ToDateTime(r[0]).ToString("yyyy-MM-dd HH:mm")).ToArray();

    [Fact]
    public void SignInAll_writes_each_make_up_punch()
    {
        string id = Emp("cynotix_xhc");
        // Company 1010 writes to the employee's catalog, and each Data item becomes one h_td punch
        // at sign_time with Td_mac 1001. Punches reads those back by IC number and mac, ordered
        // and cut to minutes.
        var r = Post("SignInAll", new { Company = "1010", fd_number = "BK" + id, emp_id = id, Data = new[] { new { sign_date = "2031-03-10", sign_time = "2031-03-10 08:01", sign_reason = "忘打卡", IsSu = 0 } } });
        Assert.Equal("Y", (string)r["IsSuccess"]);
        Assert.Equal(new[] { "2031-03-10 08:01" }, Punches("cynotix_xhc", id, "1001"));
    }

    [Fact]
    public void SignInAllHR1_writes_the_four_clock_times_of_each_working_day()
    {
        // The second employee has a non-numeric NY number and only a bare master row, yet gets the
        // same punches as a regular employee.
        string id = Emp("hx_hhgd"), ny = "NY" + NewId();
        Api.Sql("hx_hhgd", "insert into h_emp_mstr (emp_id, emp_ic, emp_state) values (@id, @ic, 1)", "@id", ny, "@ic", "IC" + ny);
        Shifts("hx_hhgd", id, ("2031-03-10", 1), ("2031-03-11", 2));
        Shifts("hx_hhgd", ny, ("2031-03-10", 1));
        var r = Post("SignInAllHR1", new { Company = "1070", Data = new[] { new { emp_id = id, sign_date = "2031-03-10", end_date = "2031-03-11", td_mac = "1002" },
            new { emp_id = ny, sign_date = "2031-03-10", end_date = "2031-03-10", td_mac = "1002" } } });
        Assert.Equal(new[] { "Y", "Y", "Y" }, new[] { r["IsSuccess"] }.Concat(r["Data"].Select(t => t["IsSuccess"])).Select(t => (string)t));
        var day = new[] { "2031-03-10 08:00", "2031-03-10 12:00", "2031-03-10 13:00", "2031-03-10 17:00" };
        // Only the flag-1 day gets punches, at the class's two on times and two off times, all
        // marked with mac 1002; the flag-2 day inside the range gets none.
        Assert.Equal(day, Punches("hx_hhgd", id, "1002"));
        Assert.Equal(day, Punches("hx_hhgd", ny, "1002"));
    }

    [Fact]
    public void SignInAllxxx_moves_the_midnight_placeholder_to_the_make_up_time()
    {
        string id = Emp("cynotix_xhc");
        // A midnight punch already stands for the day. SignInAllxxx moves it to sign_time instead
        // of adding another, so a single punch remains.
        Api.Sql("cynotix_xhc", "insert into h_td (Td_no, Td_time, Td_mac) values (@ic, '2031-03-11 00:00', '1001')", "@ic", "IC" + id);
        var item = new { Company = "1010", factory = "", department = "", fd_number = "BK" + id, emp_id = id, Data = new[] { new { sign_date = "2031-03-11", sign_time = "2031-03-11 08:05" } } };
        var r = Post("SignInAllxxx", new { update = new[] { item } });
        Assert.Equal(new[] { "Y", "Y" }, new[] { (string)r["IsSuccess"], (string)r["Data"].Single()["IsSuccess"] });
        Assert.Equal(new[] { "2031-03-11 08:05" }, Punches("cynotix_xhc", id, "1001"));
    }

    [Fact]
    public void CHUCHAI_writes_trip_punches_for_scheduled_days_and_names_the_days_without_a_shift()
    {
        string id = Emp("jmhy_hr");
        Shifts("jmhy_hr", id, ("2031-03-12", 1));
        // Of the two days, only the first has a shift. That day gets four trip punches with mac
        // 1000, while the whole answer is N and the item's msg names the unscheduled day.
        var r = Post("CHUCHAI", new { Company = "1020", fd_number = "CC" + id, sign_start = "2031-03-12", sign_end = "2031-03-13", Data = new[] { new { emp_id = id } } });
        Assert.Equal("N", (string)r["IsSuccess"]);
        Assert.Contains("2031-03-13，，没有排班", (string)r["Data"][0]["msg"]);
        Assert.Equal(new[] { "2031-03-12 08:00", "2031-03-12 12:00", "2031-03-12 13:00", "2031-03-12 17:00" }, Punches("jmhy_hr", id, "1000"));
    }

    // ---- Yiwei look-ups ----

    [Fact]
    public void Get_EmpMstr_answers_a_team_lead_his_team_of_counted_grades()
    {
        string lead = Emp("cynotix_xhc"), member = Emp("cynotix_xhc"), other = Emp("cynotix_xhc");
        Api.Sql("Performance", "insert into JXGZZB values (@g)", "@g", "P" + member);
        Api.Sql("EKP", "insert into sys_org_element (fd_id, fd_org_type, fd_no, fd_is_available, fd_is_business) values (@fd, 8, @no, 1, 1)", "@fd", "FD" + member, "@no", member);
        // Both member and other report to lead under category 03, but only member's grade is
        // listed in JXGZZB. So DataArray holds member alone, with his fd_id taken from the
        // sys_org_element row whose fd_no is his number.
        Api.Sql("cynotix_xhc", @"update h_emp_mstr set emp_superid = @lead, emp_category = '03' where emp_id in (@member, @other);
            insert into h_duty_category_ration_set values (@member, '03', @g);
            insert into h_duty_category_ration_set values (@other, '03', 'X1')", "@lead", lead, "@member", member, "@other", other, "@g", "P" + member);
        var r = Post("Get_EmpMstr", new { Company = "1010", emp_id = lead, IsParent = "Y" });
        Assert.True((bool)r["IsSuccess"], (string)r["msg"]);
        Assert.Equal(new[] { member + "FD" + member }, r["DataArray"].Select(t => (string)t["emp_id"] + t["fd_id"]).ToArray());
        // With IsParent Y, Data is the lead's own record with his department; without it, Data is
        // the asked employee.
        Assert.Equal("信息中心", (string)r["Data"]["cc_desc"]);
        var self = Post("Get_EmpMstr", new { Company = "1010", emp_id = other });
        Assert.Equal(other, (string)self["Data"]["emp_id"]);
    }

    [Fact]
    public void Get_EmpShift_answers_the_shift_times_and_card_data_of_a_day()
    {
        string id = Emp("cynotix_xhc");
        Shifts("cynotix_xhc", id, ("2031-03-10", 1));
        Diary("cynotix_xhc", id, "2031-03-10");
        // Company 1200 reaches the same catalog as 1010. Flag 1 is answered as 平时; the span start,
        // span end and 1730 value come from the class tied to the date, and Diary_ic comes from
        // the day's Diary row.
        var d = Post("Get_EmpShift", new { Company = "1200", emp_id = id, shift_date = "2031-03-10" })["Data"];
        Assert.Equal(new[] { "平时", "星期二", "2031-03-10 07:30", "2031-03-10 20:00", "2031-03-10 17:30", "08:00 17:30" },
            new[] { "shift_flag", "shift_week", "class_start_date", "class_end_date", "class_startov_date", "Diary_ic" }.Select(k => (string)d[k]).ToArray());
    }

    [Fact]
    public void Get_EmpLeaveApplicationInfo_answers_the_shift_that_the_leave_falls_in()
    {
        string id = Emp("JXHX");
        Shifts("JXHX", id, ("2031-03-10", 2), ("2031-03-11", 2));
        // A leave from 07:00 to 21:00 covers one whole shift: start 08:00, end 17:00, midday break
        // start 12:00, and longtime 8 from 4 + 4 working hours. A two-day leave answers one
        // DataArray entry per shift instead of Data.
        var d = Post("Get_EmpLeaveApplicationInfo", new { Company = "1100", emp_id = id, start_date = "2031-03-10 07:00", end_date = "2031-03-10 21:00" })["Data"];
        Assert.Equal(new[] { "2031-03-10 08:00", "2031-03-10 17:00", "8", "2031-03-10 12:00" },
            new[] { "class_startov_date", "class_endov_date", "longtime", "class_startnoon_date" }.Select(k => (string)d[k]).ToArray());
        var both = Post("Get_EmpLeaveApplicationInfo", new { Company = "1100", emp_id = id, start_date = "2031-03-10 07:00", end_date = "2031-03-11 21:00" })["DataArray"];
        Assert.Equal(new[] { "2031-03-10 08:00", "2031-03-11 08:00" }, both.Select(t => (string)t["class_startov_date"]).OrderBy(t => t));
    }

    [Fact]
    public void Get_TxHour_answers_the_annual_leave_and_time_off_left_at_a_date()
    {
        string id = Emp("HX_HY", inDate: "2019-06-01");
        LeaveAndOvertime("HX_HY", id, 2031);
        // The test expects an 80-hour allowance for this hire date, less the 8 hours used, and 10
        // - 4 time-off hours.
        var r = Post("Get_TxHour", new { Company = "1180", emp_id = id, start_date = "2031-03-10" });
        Assert.Equal(new[] { 80 - 8.0, 10 - 4.0 }, new[] { Num(r["yearhours"]), Num(r["monthhours"]) });
    }

    [Fact]
    public void Get_TdCount_counts_trip_and_make_up_punches_of_the_attendance_month()
    {
        string id = Emp("cynotix_xhc");
        // The seven punches straddle month and year ends. With a mid-month start, the 1000 punch
        // late in the month before counts, the two early 1001 punches count and the late one does
        // not. A January start counts the late-December 1000 punch, and a late-December start
        // reaches the January punch of the next year.
        foreach (var (t, mac) in new[] { ("2031-02-22 08:00", "1000"), ("2031-03-05 08:00", "1001"), ("2031-03-06 08:00", "1001"), ("2031-03-25 08:00", "1001"),
            ("2030-12-22 08:00", "1000"), ("2031-01-05 08:00", "1001"), ("2032-01-05 08:00", "1001") })
            Api.Sql("cynotix_xhc", "insert into h_td (Td_no, Td_time, Td_mac) values (@ic, @t, @m)", "@ic", "IC" + id, "@t", t, "@m", mac);
        string[] Counts(string day) { var r = Post("Get_TdCount", new { Company = "1010", emp_id = id, start_date = day }); return new[] { (string)r["Td_Count1000"], (string)r["Td_Count1001"] }; }
        Assert.Equal(new[] { "1", "2" }, Counts("2031-03-10"));
        Assert.Equal(new[] { "1", "1" }, Counts("2031-01-10"));
        Assert.Equal("1", Counts("2031-12-25")[1]);
    }

    [Fact]
    public void Get_LeamHours_answers_the_working_hours_and_days_a_leave_covers()
    {
        string id = Emp("cynotix_xhc");
        Shifts("cynotix_xhc", id, ("2031-03-10", 1), ("2031-03-11", 1));
        // Both days are flag 1 with work from 08:00 to 12:00 and 13:00 to 17:00. The first day
        // from 10:00 gives 2 + 4 = 6 hours and the second day up to 12:00 gives 4, so 10 hours,
        // answered as 1.5 days.
        var r = Post("Get_LeamHours", new { Company = "1010", emp_id = id, start_date = "2031-03-10", start_time = "10:00", end_date = "2031-03-11", end_time = "12:00" });
        Assert.Equal(new[] { 10.0, 1.5 }, new[] { Num(r["time_diff"]), Num(r["day_diff"]) });
    }

    [Fact]
    public void Get_LeamDay_answers_the_scheduled_hours_of_a_period()
    {
        string id = Emp("cynotix_xhc");
        Shifts("cynotix_xhc", id, ("2031-03-10", 1), ("2031-03-11", 2));
        var r = Post("Get_LeamDay", new { Company = "1010", emp_id = id, start_date = "2031-03-10 00:00", end_date = "2031-03-11 23:00" });
        // The flag-1 day counts under the _b keys as 8 hours (4 + 4) and 1 day.
        Assert.Equal(new[] { 8.0, 16, 1, 2 }, new[] { "time_diff_b", "time_diff_h", "time_diff_bd", "time_diff_hd" }.Select(k => Num(r[k])).ToArray());
    }

    [Fact]
    public void Get_LeamEndDate_answers_the_validity_of_a_leave_type()
    {
        string id = Emp("cynotix_xhc");
        Api.Sql("cynotix_xhc", "insert into h_leave_mstr (emp_id, leas_id, leam_begdate, leam_enddate, leam_hour) values (@id, 5, '2030-05-01', '2030-05-03', 24)", "@id", id);
        var r = Post("Get_LeamEndDate", new { Company = "1010", emp_id = id, start_date = "2031-03-10", leam_type = "17" });
        // For type 17, startdate is the end date of the employee's type-5 leave row; for type 6,
        // YearDate is one month after start_date.
        Assert.Equal(new[] { "2031-05-01", "2030-05-03" }, new[] { (string)r["YearDate"], (string)r["startdate"] });
        Assert.Equal("2031-04-10", (string)Post("Get_LeamEndDate", new { Company = "1010", emp_id = id, start_date = "2031-03-10", leam_type = "6" })["YearDate"]);
    }

    // ---- Yiwei applications ----

    [Fact]
    public void LeaveApplication_writes_a_leave_once_and_Get_MonthHours_counts_it_in_its_month()
    {
        string id = Emp("cynotix_xhc");
        object Leave(string day, int resule = 0) => new { Company = "1010", Data = new[] { new { emp_id = id, leam_begdate = day, leam_begtime = "08:00", leam_enddate = day, leam_endtime = "17:00", leam_day = 1, leam_hour = 8, leam_user = "OA", leas_id = 1, isTen = 0, resule } } };
        var r = Post("LeaveApplication", Leave("2031-03-05"));
        Assert.Equal(new[] { "True", "1" }, new[] { (string)r["IsSuccess"], (string)r["resule"] });
        Assert.Equal(1, (int)Post("LeaveApplication", Leave("2031-04-02"))["resule"]);
        // resule 0 gets the overlap check and resule 1 skips it, so the repeated day is refused
        // with resule 0 and written with resule 1.
        var again = Post("LeaveApplication", Leave("2031-03-05"));
        Assert.Equal(new[] { "False", "0", "该时段已有请假" }, new[] { (string)again["IsSuccess"], (string)again["resule"], (string)again["msg"] });
        Assert.Equal(1, (int)Post("LeaveApplication", Leave("2031-03-05", 1))["resule"]);
        // In the two-item batch, the item without resule is still written, since exactly one row
        // lies past the first batch item's date.
        var later = (JObject)JObject.FromObject(Leave("2031-04-16"))["Data"][0];
        later.Remove("resule");
        Post("LeaveApplication", new { Company = "1010", Data = new[] { JObject.FromObject(Leave("2031-04-09", 1))["Data"][0], later } });
        Assert.Equal("1", Cell("cynotix_xhc", "select count(*) from h_leave_mstr where emp_id = @id and leam_begdate > '2031-04-10'", "@id", id));

        // Only type-1 hours count for a type-1 query, and the type-8 query over the same month
        // answers 0.
        Assert.Equal(8, Num(Post("Get_MonthHours", new { Company = "1010", emp_id = id, start_date = "2031-03-10", leam_type = "1" })["LeamHours"]));
        Assert.Equal(0, Num(Post("Get_MonthHours", new { Company = "1010", emp_id = id, start_date = "2031-03-10", leam_type = "8" })["LeamHours"]));
    }

    [Fact]
    public void Get_MonthHours_counts_from_the_cut_off_day_after_the_date()
    {
        string id = Emp("jmhy_hr");
        foreach (var day in new[] { "2031-03-20", "2031-03-22", "2031-04-19", "2031-04-21" })
            Api.Sql("jmhy_hr", "insert into h_leave_mstr (emp_id, leas_id, leam_begdate, leam_enddate, leam_hour) values (@id, 6, @b, @e, 2)", "@id", id, "@b", day + " 08:00", "@e", day + " 10:00");
        // Only two of the four two-hour leaves fall inside the window the date picks, giving 4
        // hours; the others lie just outside either end.
        Assert.Equal(4, Num(Post("Get_MonthHours", new { Company = "1020", emp_id = id, start_date = "2031-03-25", leam_type = "6" })["LeamHours"]));
    }

    [Fact]
    public void OvertimeApplication_writes_overtime_that_does_not_overlap()
    {
        string id = Emp("cynotix_xhc");
        var r = Post("OvertimeApplication", new { Company = "1010", emp_id = id, Data = new[] { new { shift_date = "2031-03-10", ov_begdate = "2031-03-10 18:00", ov_enddate = "2031-03-10 20:00", ov_caltype = 1, IsSu = 0, ov_hour = "2" } } });
        Assert.Equal("Y", (string)r["IsSuccess"]);
        var row = Api.Sql("cynotix_xhc", "select ov_nbr, ov_hour, ov_caltype from h_kq_over where emp_id = @id", "@id", id).Rows.Cast<System.Data.DataRow>().Single();
        // ov_nbr joins the number, the begin date as yy/MM/dd and the time as HH:mm:ss with no
        // separator.
        Assert.Equal(id + "31/03/1018:00:00", row[0]);
        Assert.Equal(new[] { 2.0, 1 }, new[] { Convert.ToDouble(row[1]), Convert.ToDouble(row[2]) });
        var synced = new { shift_date = "2031-03-11", ov_begdate = "2031-03-11 18:00", ov_enddate = "2031-03-11 20:00", ov_caltype = 1, IsSu = 1, ov_hour = "2" };
        Post("OvertimeApplication", new { Company = "1010", emp_id = id, Data = new object[] { synced, new { shift_date = "2031-03-12", ov_begdate = "2031-03-12 18:00", ov_enddate = "2031-03-12 20:00", ov_caltype = 1 } } });
        // The text comparison takes in both later days, and only one of the two items is stored.
        Assert.Equal("1", Cell("cynotix_xhc", "select count(*) from h_kq_over where emp_id = @id and ov_begdate > '2031-03-11'", "@id", id));
    }

    // ---- contracts and rewards ----

    static void Contract(string catalog, string id) => Api.Sql(catalog, @"insert into H_HT_1 (HT_CODE, HT_ID, HT_LINE, HT_SX_DATE, HT_ZZ_DATE, HT_TYPE, HT_YEAR, ht_new_flag, ht_enabled)
        values (@code, @id, 1, '2028-04-01', '2031-03-31', '001', 3, 1, 1)", "@code", "HT" + id, "@id", id);

    [Fact]
    public void GetHT_DQ_lists_the_contracts_ending_between_two_dates()
    {
        string id = Emp("cynotix_xhc"), temp = Emp("cynotix_xhc", "临时工");
        // Contract writes an enabled, new-flagged three-year first line ending inside the asked
        // range. The temporary worker gets the same contract but is left out of the answer.
        Contract("cynotix_xhc", id);
        Contract("cynotix_xhc", temp);
        Api.Sql("EKP", "insert into sys_org_element (fd_id, fd_org_type, fd_no) values (@fd, 8, @no)", "@fd", "FD" + id, "@no", id);
        // The body is JSON in a Json form field; an empty emp_id lists everyone, and without
        // Company the default catalog is read.
        var r = JObject.Parse(Api.Call("GetHT_DQ", "Json", "{\"startDate\":\"2031-03-01\",\"endDate\":\"2031-04-30\",\"emp_id\":\"\"}").body);
        Assert.True((bool)r["IsSuccess"], (string)r["Msg"]);
        var row = r["Data"].Single(t => (string)t["emp_id"] == id);
        // emp_con joins start and end with ~, start_con is the day after the end, and fd_id comes
        // from the org element whose fd_no is the number.
        Assert.Equal(new[] { "2028-04-01~2031-03-31", "2031-04-01", "FD" + id }, new[] { (string)row["emp_con"], (string)row["start_con"], (string)row["fd_id"] });
        Assert.DoesNotContain(r["Data"], t => (string)t["emp_id"] == temp);
    }

    [Fact]
    public void SetHT_DQ_renews_the_contract_in_the_company_catalog()
    {
        string id = Emp("hx_hhgd");
        Contract("hx_hhgd", id);
        var json = JsonConvert.SerializeObject(new { startDate = "2031-04-01", endDate = "2034-03-31", emp_id = id, OA_number = "OA" + id, SYS_USER = "hr", Company = "1070" });
        Assert.True((bool)JObject.Parse(Api.Call("SetHT_DQ", "Json", json).body)["IsSuccess"]);
        var rows = Api.Sql("hx_hhgd", "select HT_CODE, HT_LINE, HT_YEAR, ht_enabled from H_HT_1 where HT_ID = @id order by HT_LINE", "@id", id).Rows;
        Assert.Equal(new object[] { "HT" + id, 1L, 3L, 0L }, rows[0].ItemArray.Select(v => v is string ? v : (object)Convert.ToInt64(v)));
        Assert.Equal(new object[] { "OA" + id, 2L, 35L, 1L }, rows[1].ItemArray.Select(v => v is string ? v : (object)Convert.ToInt64(v)));
    }

    [Fact]
    public void Set_h_prph_detail_writes_the_reward_lines_then_makes_them_effective()
    {
        string id = Emp("cynotix_xhc"), type = NewId(), doc = "JC" + id;
        Api.Sql("cynotix_xhc", "insert into h_prph_type values (@t, '嘉奖')", "@t", type);
        object Body(string amount, string update) => new { Company = "1010", IsUpdateStatus = update, Tbr = "HH000123", fdnumber = doc, data = new[] { new { stremplid = id, strAmount = amount, strResult = "表扬", prph_money = "100" } } };
        // The first call, with IsUpdateStatus N, writes the reward line. The second call, with Y,
        // leaves the document's single row with status Y and with the Tbr number, minus its HH
        // prefix, as prph_man.
        Assert.Equal("上传易维成功", (string)Post("Set_h_prph_detail", Body(type + ".6", "N"))["Msg"]);
        Assert.Equal("上传易维成功", (string)Post("Set_h_prph_detail", Body(type, "Y"))["Msg"]);
        var row = Api.Sql("cynotix_xhc", "select emp_id, prph_type, prph_man, prph_status from h_prph_detail where prph_code = @d", "@d", doc).Rows.Cast<System.Data.DataRow>().Single();
        Assert.Equal(new object[] { id, type, "000123", "Y" }, row.ItemArray);
        // An amount naming no type answers the type-not-found message, and a line with no employee
        // answers the employee-missing message.
        Assert.Equal("奖惩类型易维未找到，请联系OA管理员修改模板类型名称", (string)Post("Set_h_prph_detail", Body("1", "N"))["Msg"]);
        var noEmployee = new { Company = "1010", Tbr = "HH000123", fdnumber = doc, data = new object[] { new { stremplid = id, strAmount = type }, new { strAmount = type } } };
        Assert.Equal("被提报奖惩人员不能为空", (string)Post("Set_h_prph_detail", noEmployee)["Msg"]);
    }

    [Fact]
    public void Get_h_prph_type_lists_the_reward_types_of_the_company_catalog()
    {
        string type = NewId();
        Api.Sql("hx_hhgd", "insert into h_prph_type values (@t, '通报批评')", "@t", type);
        // Company 1080 picks the catalog the type was written to.
        var r = Post("Get_h_prph_type", new { Company = "1080" });
        Assert.Contains(r["h_prph_type"], t => (string)t["prph_type"] == type && (string)t["prph_desc"] == "通报批评");
    }

    [Fact]
    public void Yiwei_jobs_answer_an_unknown_company_that_it_is_not_on_Yiwei()
    {
        const string written = "当前公司未上易维，没有写入易维", none = "当前公司未上易维，没有数据";
        var data = new[] { new { emp_id = "100001" } };
        // Company 9999 maps to no catalog, so write jobs answer that nothing was written and read
        // jobs answer that there is no data. Set_h_prph_detail and GetHT_DQ use the Msg key, and
        // GetHT_DQ answers the written message.
        Assert.Equal(written, (string)Post("LeaveApplication", new { Company = "9999", Data = data })["msg"]);
        Assert.Equal(written, (string)Post("SignInAll", new { Company = "9999", emp_id = "100001", Data = data })["msg"]);
        Assert.Equal(written, (string)Post("CHUCHAI", new { Company = "9999", sign_start = "2031-03-10", sign_end = "2031-03-10", Data = data })["msg"]);
        Assert.Equal(written, (string)Post("OvertimeApplication", new { Company = "9999", Data = data })["msg"]);
        Assert.Equal(written, (string)Post("Set_h_prph_detail", new { Company = "9999", Tbr = "1", fdnumber = "1", data = data })["Msg"]);
        Assert.Equal(none, (string)Post("Get_EmpMstr", new { Company = "9999", emp_id = "100001" })["msg"]);
        Assert.Equal(none, (string)Post("Get_EmpShift", new { Company = "9999", emp_id = "100001", shift_date = "2031-03-10" })["msg"]);
        Assert.Equal(written, (string)JObject.Parse(Api.Call("GetHT_DQ", "Json", "{\"startDate\":\"\",\"endDate\":\"\",\"emp_id\":\"\",\"Company\":\"9999\"}").body)["Msg"]);
    }
}
