/*
 * Implements web methods for HR onboarding and SMS verification codes. The two onboarding methods
 * send an employee record to a stored procedure and return the new employee ID as JSON. The other
 * methods issue six-digit SMS codes and check them. Every method picks its target through db.Type:
 * the onboarding methods base it on a company suffix, and the SMS methods base it on a prefix on
 * the employee ID, which they strip before querying. register and VerificationCodeMatch share the
 * code columns in h_emp_password and must be called in that order. getVerificationCode keeps its
 * own rate-limited log in the VerificationCode table.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Web;
using System.Web.Services;
using System.Data.SqlClient;
using System.Data;
using System.Security.Cryptography;
using autoLinkDataBase;
using Newtonsoft.Json.Converters;
using Newtonsoft.Json.Linq;
using System.Text;
/// <summary>
/// Service 的摘要说明
/// </summary>
public partial class Service : System.Web.Services.WebService
{

    #region HR入职

    #region 入职A
    /// <summary>
    /// HR人事资料录入，姓名 emp_name ,<br>
    /// 部门 cc_code (用人力资源的部门代号，比如 011932【信息中心】) <br>
    ///职务 duty_id (用人力资源的职务代号，比如 3101【工程师】) <br>
    ///岗位post_id (用人力资源的岗位代号，比如 A11【司机】)  <br>
    ///IC卡号 emp_ic（考勤卡号） <br>
    /// 性别 emp_sex（男、女） <br>
    /// 身份证号 emp_card <br>
    /// 出生日期 emp_birth <br>
    /// 户籍地址 emp_residence <br>
    /// 现住址 emp_addr <br>
    /// 省份 province（用人力资源的省份代号，比如 35【福建】） <br>
    /// 民族 emp_nation （用人力资源的民族代号，比如 01【汉族】） <br>
    /// 是否已婚 emp_marry(是、否) <br>
    /// 联系电话 emp_addrter <br>
    ///毕业学校  emp_school <br>
    ///毕业时间 emp_grad_time <br>
    ///最高学历 emp_level （用人力资源的学历代号，比如 04【本科】）<br>
    ///紧急联系人 emp_con_man<br>
    ///紧急联系人关系 emp_con_relative <br>
    ///紧急联系人号码 emp_con_tel <br>
    ///入职介绍人emp_intro_man <br>
    ///专业emp_major <br>
    ///户籍类型emp_rgt<br>
    ///是否签合同workType(0表示不签合同;1表示签订合同)  <br>
    ///家庭状况 emp_family (JSON格式) <br>
    ///公司
    /// </summary>
    /// <param name="emp_name"></param>
    /// <param name="cc_code"></param>
    /// <param name="duty_id"></param>
    /// <param name="post_id"></param>
    /// <param name="emp_ic"></param>
    /// <param name="emp_sex"></param>
    /// <param name="emp_card"></param>
    /// <param name="emp_birth"></param>
    /// <param name="emp_residence"></param>
    /// <param name="emp_addr"></param>
    /// <param name="province"></param>
    /// <param name="emp_nation"></param>
    /// <param name="emp_marry"></param>
    /// <param name="emp_addrter"></param>
    /// <param name="emp_school"></param>
    /// <param name="emp_grad_time"></param>
    /// <param name="emp_level"></param>
    /// <param name="emp_con_man"></param>
    /// <param name="emp_con_relative"></param>
    /// <param name="emp_con_tel"></param>
    /// <param name="emp_intro_man"></param>
    /// <param name="emp_major"></param>
    /// <param name="emp_rgt"></param>
    /// <param name="workType"></param> 0表示不签合同,1表示签订合同
    /// <param name="emp_family"></param> 家庭
    /// <param name="company"></param>
    /// <returns></returns>
    [WebMethod(Description = "HR人事资料录入，姓名 emp_name ,<br>"
    + "部门 cc_code (用人力资源的部门代号，比如 011932【信息中心】) <br>"
    + "职务 duty_id (用人力资源的职务代号，比如 3101【工程师】) <br>"
    + "岗位post_id (用人力资源的岗位代号，比如 A11【司机】)  <br>"
    + "IC卡号 emp_ic（考勤卡号） <br>"
    + "性别 emp_sex（男、女） <br>"
     + "身份证号 emp_card <br>"
    + "出生日期 emp_birth <br>"
    + "户籍地址 emp_residence <br>"
    + "现住址 emp_addr <br>"
    + "省份 province（用人力资源的省份代号，比如 35【福建】） <br>"
    + "民族 emp_nation （用人力资源的民族代号，比如 01【汉族】） <br>"
    + "是否已婚 emp_marry(是、否) <br>"
    + "联系电话 emp_addrter <br>"
    + "毕业学校  emp_school <br>"
    + "毕业时间 emp_grad_time <br>"
    + "最高学历 emp_level （用人力资源的学历代号，比如 04【本科】）<br>"
    + "紧急联系人 emp_con_man<br>"
    + "紧急联系人关系 emp_con_relative <br>"
    + "紧急联系人号码 emp_con_tel <br>"
    + "入职介绍人emp_intro_man <br>"
     + "专业emp_major <br>"
     + "户籍类型emp_rgt<br>"
    + "户籍市区emp_rgtdetail<br>"
     + "是否签合同workType(0表示不签合同;1表示签订合同)  <br>"
    + " 家庭状况 emp_family (JSON格式) <br>"
    + "公司")]
    public string h_emp_mstr_insertA(string emp_name,
                                    string cc_code,
                                    string duty_id,
                                    string post_id,
                                    string emp_ic,
                                    string emp_sex,
                                    string emp_card,
                                    string emp_birth,
                                    string emp_residence,
                                    string emp_addr,
                                    string province,
                                    string emp_nation,
                                    string emp_marry,
                                    string emp_addrter,
                                    string emp_school,
                                    string emp_grad_time,
                                    string emp_level,
                                    string emp_con_man,
                                    string emp_con_relative,
                                    string emp_con_tel,
                                    string emp_intro_man,
                                    string emp_major,
                                    string emp_rgt,
                                    int workType,
                                    string emp_family,
                                    string company,
                                    string emp_rgtdetail
                                     )
    {

        // db.Type starts at "0" and changes only for the listed company values: "_xny" gives "88",
        // "_hhgd" gives "2" and "_jmhy" gives "20". Any other value, including null or an empty
        // string, falls through to "0".
        Database db = new Database();
        db.Type = "0";
        if (company == "_xny")
        {
            db.Type = "88";
        }
        else if (company == "_hhgd")
        {
            db.Type = "2";
        }
        else if (company == "_jmhy")
        {
            db.Type = "20";
        }

        Dictionary<string, string> dic = new Dictionary<string, string>();

        // The output parameter @emp_id must stay at index 0 because the result is read back as
        // parameters[0].Value after the call. Its size of 10 limits the returned ID to 10
        // characters. Most inputs are VarChar(50); only emp_family (8000) and emp_rgtdetail (255)
        // allow more.
        SqlParameter[] parameters =
        {   db.MakeOutParam("@emp_id",SqlDbType.VarChar,10),
        db.MakeInParam("@emp_name",SqlDbType.VarChar,50,emp_name),
        db.MakeInParam("@cc_code",SqlDbType.VarChar,50,cc_code),
        db.MakeInParam("@duty_id",SqlDbType.VarChar,50,duty_id),
        db.MakeInParam("@post_id",SqlDbType.VarChar,50,post_id),
         db.MakeInParam("@emp_ic",SqlDbType.VarChar,50,emp_ic),
        db.MakeInParam("@emp_sex",SqlDbType.VarChar,50,emp_sex),
        db.MakeInParam("@emp_card",SqlDbType.VarChar,50,emp_card),
        db.MakeInParam("@emp_birth",SqlDbType.VarChar,50,emp_birth),
         db.MakeInParam("@emp_residence",SqlDbType.VarChar,50,emp_residence),
        db.MakeInParam("@emp_addr",SqlDbType.VarChar,50,emp_addr),
        db.MakeInParam("@province",SqlDbType.VarChar,50,province),
        db.MakeInParam("@emp_nation",SqlDbType.VarChar,50,emp_nation),
         db.MakeInParam("@emp_marry",SqlDbType.VarChar,50,emp_marry),
        db.MakeInParam("@emp_addrter",SqlDbType.VarChar,50,emp_addrter),
        db.MakeInParam("@emp_school",SqlDbType.VarChar,50,emp_school),
        db.MakeInParam("@emp_grad_time",SqlDbType.VarChar,50,emp_grad_time),
         db.MakeInParam("@emp_level ",SqlDbType.VarChar,50,emp_level),
        db.MakeInParam("@emp_con_man",SqlDbType.VarChar,50,emp_con_man),
        db.MakeInParam("@emp_con_relative",SqlDbType.VarChar,50,emp_con_relative),
        db.MakeInParam("@emp_con_tel",SqlDbType.VarChar,50,emp_con_tel),
        db.MakeInParam("@emp_intro_man",SqlDbType.VarChar,50,emp_intro_man),
        db.MakeInParam("@emp_family",SqlDbType.VarChar,8000,emp_family),
        db.MakeInParam("@emp_major",SqlDbType.VarChar,50,emp_major),
        db.MakeInParam("@emp_rgt",SqlDbType.VarChar,50,emp_rgt),
        db.MakeInParam("@emp_rgtdetail",SqlDbType.VarChar,255,emp_rgtdetail),
        db.MakeInParam("@workType",SqlDbType.Int, 4, workType)

                                                             };

        System.Data.DataSet ds = new System.Data.DataSet();//使用dataset来存取结果集
        try
        {

            // The generated employee ID comes back only through the output parameter. The
            // "emplid", "code" and "msg" keys are each added exactly once on either path, so
            // Dictionary.Add never meets a duplicate key.
            db.RunProc("h_emp_mstr_insertA", parameters, false);
            dic.Add("emplid", parameters[0].Value.ToString());
            dic.Add("code", "200");
            dic.Add("msg", "OK");
        }
        catch (Exception ex)
        {
            // Any exception from the procedure call is turned into code "100" with the exception
            // text as msg and an empty emplid. Callers must check code rather than expect an HTTP
            // or SOAP fault.
            dic.Add("emplid", "");
            dic.Add("code", "100");
            dic.Add("msg", ex.Message);

        }

        IsoDateTimeConverter timeConverter = new IsoDateTimeConverter();
        //这里使用自定义日期格式，如果不使用的话，默认是ISO8601格式
        timeConverter.DateTimeFormat = "yyyy-MM-dd HH:mm:ss";
        // The reply is a flat JSON object of three strings, for example
        // {"emplid":"...","code":"200","msg":"OK"} on success.
        return Newtonsoft.Json.JsonConvert.SerializeObject(dic, timeConverter);

    }
    #endregion
    #region 入职B
    /// <summary>
    /// HR人事资料录入，姓名 emp_name ,<br>
    /// 英文名 emp_name_en<br>
    /// 部门 cc_code (用人力资源的部门代号，比如 011932【信息中心】) <br>
    ///职务 duty_id (用人力资源的职务代号，比如 3101【工程师】) <br>
    ///岗位 post_id (用人力资源的岗位代号，比如 A11【司机】)  <br>
    ///身份证号 emp_card <br>
    /// 户籍地址 emp_residence <br>
    /// 省份 province（用人力资源的省份代号，比如 35【福建】） <br>
    /// 是否已婚 emp_marry(是、否) <br>
    /// 联系电话 emp_addrter <br>
    ///毕业学校  emp_school <br>
    ///毕业时间 emp_grad_time <br>
    ///最高学历 emp_level （用人力资源的学历代号，比如 04【本科】）<br>
    ///毕业学校2  emp_school2 <br>
    ///毕业时间2 emp_grad_time2 <br>
    ///最高学历2 emp_level2 （用人力资源的学历代号，比如 04【本科】）<br>
    ///毕业证号 emp_grad_code （以最后一次学历为准）<br>
    ///紧急联系人 emp_con_man<br>
    ///紧急联系人关系 emp_con_relative <br>
    ///紧急联系人号码 emp_con_tel <br>
    ///入职介绍人emp_intro_man <br>
    ///专业 emp_major <br>
    ///专业2 emp_major2 <br>
    ///银行卡号 bankcard <br>
    ///银行卡类型 banktype （人力资源的银行代码 05为翔安的兴业银行）辨认不出可不填
    ///工作经历一 emp_resume [公司,公司开始时间,公司结束时间,公司职务]
    ///     emp_company(公司)
    ///     emp_companybeg(公司开始时间)
    ///     emp_companyend(公司结束时间)
    ///     emp_companyduty（公司职务）
    ///户籍类型emp_rgt<br>
    ///户籍市区emp_rgtdetail<br>
    ///家庭状况 emp_family (JSON格式) <br>
    ///工作履历 emp_resume (JSON格式) <br>
    ///公司 company
    /// </summary>
    /// <param name="emp_name"></param>
    /// <param name="emp_name_en"></param>
    /// <param name="cc_code"></param>
    /// <param name="duty_id"></param>
    /// <param name="post_id"></param>
    /// <param name="emp_card"></param>
    /// <param name="emp_birth"></param>
    /// <param name="emp_residence"></param>
    /// <param name="province"></param>
    /// <param name="emp_addrter"></param>
    /// <param name="emp_school"></param>
    /// <param name="emp_grad_time"></param>
    /// <param name="emp_level"></param>
    /// <param name="emp_school2"></param>
    /// <param name="emp_grad_time2"></param>
    /// <param name="emp_level2"></param>
    /// <param name="emp_grad_code"></param>
    /// <param name="emp_con_man"></param>
    /// <param name="emp_con_relative"></param>
    /// <param name="emp_con_tel"></param>
    /// <param name="emp_intro_man"></param>
    /// <param name="emp_major"></param>
    /// <param name="emp_major2"></param>
    /// <param name="bankcard"></param>
    /// <param name="banktype"></param>
    /// <param name="emp_rgt"></param>
    /// <param name="emp_family"></param>
    /// <param name="emp_resume"></param>
    /// <param name="company"></param> //_hhgd
    /// <returns></returns>
    [WebMethod(Description = "HR人事资料录入，姓名 emp_name ,<br>"
    + "英文名 emp_name_en<br>"
    + "部门 cc_code (用人力资源的部门代号，比如 011932【信息中心】) <br>"
    + "职务 duty_id (用人力资源的职务代号，比如 3101【工程师】) <br>"
    + "岗位 post_id (用人力资源的岗位代号，比如 A11【司机】)  <br>"
    + "身份证号 emp_card <br>"
    + "户籍地址 emp_residence <br>"
    + "省份 province（用人力资源的省份代号，比如 35【福建】） <br>"
    + "是否已婚 emp_marry(是、否) <br>"
    + "联系电话 emp_addrter <br>"
    + "毕业学校  emp_school <br>"
    + "毕业时间 emp_grad_time <br>"
    + "最高学历 emp_level （用人力资源的学历代号，比如 04【本科】）<br>"
    + "毕业学校2  emp_school2 <br>"
    + "毕业时间2 emp_grad_time2 <br>"
    + "最高学历2 emp_level2 （用人力资源的学历代号，比如 04【本科】）<br>"
    + "毕业证号 emp_grad_code （以最后一次学历为准）<br>"
    + "紧急联系人 emp_con_man<br>"
    + "紧急联系人关系 emp_con_relative <br>"
    + "紧急联系人号码 emp_con_tel <br>"
    + "入职介绍人emp_intro_man <br>"
    + "专业 emp_major <br>"
    + "专业2 emp_major2 <br>"
    + "银行卡号 bankcard <br>"
    + "银行卡类型 banktype （人力资源的银行代码 05为翔安的兴业银行）辨认不出可不填<br>"
     + "户籍类型emp_rgt<br>"
     + "户籍市区emp_rgtdetail<br>"
    + "家庭状况 emp_family (JSON格式) <br>"
    + " 工作履历 emp_resume (JSON格式) <br>"
    + "公司 company")]
    public string h_emp_mstr_insertB(string emp_name,
                                string emp_name_en,
                                string cc_code,
                                string duty_id,
                                string post_id,
                                string emp_card,
                                string emp_birth,
                                string emp_residence,
                                string province,
                                string emp_addrter,
                                string emp_school,
                                string emp_grad_time,
                                string emp_level,
                                string emp_school2,
                                string emp_grad_time2,
                                string emp_level2,
                                string emp_grad_code,
                                string emp_con_man,
                                string emp_con_relative,
                                string emp_con_tel,
                                string emp_intro_man,
                                string emp_major,
                                string emp_major2,
                                string bankcard,
                                string banktype,
                                string emp_rgt,
                                string emp_family,
                                string emp_resume,
                                string company,
                                string emp_rgtdetail
                                )
    {


        // Only "_xny" (giving "88") and "_hhgd" (giving "2") change db.Type here. Unlike
        // h_emp_mstr_insertA there is no "_jmhy" branch, so that value stays on "0".
        Database db = new Database();
        db.Type = "0";
        if (company == "_xny")
        {
            db.Type = "88";
        }
        else if (company == "_hhgd")
        {
            db.Type = "2";
        }

        // The resume JSON is parsed before the try block. A non-array value, or an element without
        // one of the four resume_* keys, throws out of the web method instead of producing the
        // code-100 JSON reply.
        JArray arrayrs = (JArray)Newtonsoft.Json.JsonConvert.DeserializeObject(emp_resume);
        string emp_company = "";
        string emp_companybeg = "";
        string emp_companyend = "";
        string emp_companyduty = "";

        string emp_company2 = "";
        string emp_companybeg2 = "";
        string emp_companyend2 = "";
        string emp_companyduty2 = "";
        int index = 0;
        // Only the first two array elements are copied into the emp_company… and emp_company…2
        // fields. For example, with three entries the third reaches the procedure only inside the
        // raw emp_resume string. With an empty array all eight fields stay "".
        foreach (JObject i in arrayrs)
        {
            //第一条
            if (index == 0)
            {
                emp_company = i["resume_company"].ToString();
                emp_companybeg = i["resume_begin"].ToString();
                emp_companyend = i["resume_end"].ToString();
                emp_companyduty = i["resume_duty"].ToString();
            }
            //第二条
            if (index == 1)
            {
                emp_company2 = i["resume_company"].ToString();
                emp_companybeg2 = i["resume_begin"].ToString();
                emp_companyend2 = i["resume_end"].ToString();
                emp_companyduty2 = i["resume_duty"].ToString();
            }
            index++;

        }

        Dictionary<string, string> dic = new Dictionary<string, string>();
        // The output @emp_id is again first and is read back by index. emp_resume is passed both
        // whole (VarChar 8000) and split into the first two entries, so the procedure receives
        // both forms.
        SqlParameter[] parameters =
        {   db.MakeOutParam("@emp_id",SqlDbType.VarChar,10),

        db.MakeInParam("@emp_name",SqlDbType.VarChar,50,emp_name),
        db.MakeInParam("@emp_name_en",SqlDbType.VarChar,50,emp_name_en),
        db.MakeInParam("@cc_code",SqlDbType.VarChar,50,cc_code),
        db.MakeInParam("@duty_id",SqlDbType.VarChar,50,duty_id),
        db.MakeInParam("@post_id",SqlDbType.VarChar,50,post_id),
        db.MakeInParam("@emp_card",SqlDbType.VarChar,50,emp_card),
        db.MakeInParam("@emp_birth",SqlDbType.VarChar,50,emp_birth),
        db.MakeInParam("@emp_residence",SqlDbType.VarChar,255,emp_residence),
        db.MakeInParam("@province",SqlDbType.VarChar,50,province),
        db.MakeInParam("@emp_addrter",SqlDbType.VarChar,50,emp_addrter),
        db.MakeInParam("@emp_school",SqlDbType.VarChar,255,emp_school),
        db.MakeInParam("@emp_grad_time",SqlDbType.VarChar,50,emp_grad_time),
        db.MakeInParam("@emp_level ",SqlDbType.VarChar,50,emp_level),
        db.MakeInParam("@emp_school2",SqlDbType.VarChar,255,emp_school2),
        db.MakeInParam("@emp_grad_time2",SqlDbType.VarChar,50,emp_grad_time2),
        db.MakeInParam("@emp_level2",SqlDbType.VarChar,50,emp_level2),
        db.MakeInParam("@emp_grad_code",SqlDbType.VarChar,50,emp_grad_code),
        db.MakeInParam("@emp_con_man",SqlDbType.VarChar,50,emp_con_man),
        db.MakeInParam("@emp_con_relative",SqlDbType.VarChar,50,emp_con_relative),
        db.MakeInParam("@emp_con_tel",SqlDbType.VarChar,50,emp_con_tel),
        db.MakeInParam("@emp_intro_man",SqlDbType.VarChar,50,emp_intro_man),
        db.MakeInParam("@emp_family",SqlDbType.VarChar,8000,emp_family),
        db.MakeInParam("@emp_resume",SqlDbType.VarChar,8000,emp_resume),
        db.MakeInParam("@emp_major",SqlDbType.VarChar,50,emp_major),
        db.MakeInParam("@emp_major2",SqlDbType.VarChar,50,emp_major2),
        db.MakeInParam("@bankcard",SqlDbType.VarChar,50,bankcard),
        db.MakeInParam("@banktype",SqlDbType.VarChar,50,banktype),
        db.MakeInParam("@emp_rgt",SqlDbType.VarChar,50,emp_rgt),
        db.MakeInParam("@emp_company",SqlDbType.VarChar,50,emp_company),
        db.MakeInParam("@emp_companybeg",SqlDbType.VarChar,50,emp_companybeg),
        db.MakeInParam("@emp_companyend",SqlDbType.VarChar,50,emp_companyend),
        db.MakeInParam("@emp_companyduty",SqlDbType.VarChar,50,emp_companyduty),
        db.MakeInParam("@emp_company2",SqlDbType.VarChar,50,emp_company2),
        db.MakeInParam("@emp_companybeg2",SqlDbType.VarChar,50,emp_companybeg2),
        db.MakeInParam("@emp_companyend2",SqlDbType.VarChar,50,emp_companyend2),
        db.MakeInParam("@emp_companyduty2",SqlDbType.VarChar,50,emp_companyduty2),
        db.MakeInParam("@emp_rgtdetail",SqlDbType.VarChar,255,emp_rgtdetail)
                                                         };

        System.Data.DataSet ds = new System.Data.DataSet();//使用dataset来存取结果集
        try
        {

            // This follows the same success and failure pattern as h_emp_mstr_insertA: code "200"
            // with the output ID, or code "100" with the exception message and an empty emplid.
            db.RunProc("h_emp_mstr_insertB", parameters, false);
            dic.Add("emplid", parameters[0].Value.ToString());
            dic.Add("code", "200");
            dic.Add("msg", "OK");
        }
        catch (Exception ex)
        {
            dic.Add("emplid", "");
            dic.Add("code", "100");
            dic.Add("msg", ex.Message);

        }

        IsoDateTimeConverter timeConverter = new IsoDateTimeConverter();
        //这里使用自定义日期格式，如果不使用的话，默认是ISO8601格式
        timeConverter.DateTimeFormat = "yyyy-MM-dd HH:mm:ss";
        return Newtonsoft.Json.JsonConvert.SerializeObject(dic, timeConverter);

    }
    #endregion
    #endregion
    #region 考勤小程序注册以及验证码验证
    /// <summary>
    /// HR考勤小程序注册，emp_id工号
    /// </summary>
    /// <param name="emp_id"></param>
    /// <returns></returns>
    [WebMethod(Description = "HR考勤小程序注册，emp_id工号")]
    public string register(string emp_id)
    {

        try
        {
            // Registration proceeds only when h_emp_password_select returns result "OK" and an
            // empty emp_pass. An employee who already has a password is refused until it is reset.
            // This check runs on the raw emp_id, before any prefix is stripped.
            string selectIsRegister = h_emp_password_select(emp_id);
            JObject resultObj = (JObject)Newtonsoft.Json.JsonConvert.DeserializeObject(selectIsRegister);
            if (resultObj["result"].ToString() != "OK")
            {
                throw new Exception(resultObj["result"].ToString());
            }
            if (resultObj["emp_pass"].ToString() != "")
            {
                throw new Exception("已有密码,请先重置后注册");
            }
            Dictionary<string, string> paraDic = new Dictionary<string, string>();
            JObjectToDic(resultObj);
            Database db = new Database();
            db.Type = "0";
            // The prefix picks db.Type and is then cut off. For example, "hh1234" gives Type "2"
            // and emp_id "1234", and "XLX55" gives Type "3" and "55". The checks use ToUpper but
            // Substring removes the fixed length, so prefixes match case-insensitively. This
            // mapping is repeated in VerificationCodeMatch and getVerificationCode, and all three
            // must stay identical so each one resolves the same row.
            if (emp_id.ToUpper().StartsWith("HH"))
            {
                db.Type = "2";
                emp_id = emp_id.Substring(2);
            }
            else if (emp_id.ToUpper().StartsWith("XLX"))
            {
                db.Type = "3";
                emp_id = emp_id.Substring(3);
            }
            else if (emp_id.ToUpper().StartsWith("JX"))
            {
                db.Type = "4";
                emp_id = emp_id.Substring(2);
            }
            else if (emp_id.ToUpper().StartsWith("JY"))
            {
                db.Type = "20";
                emp_id = emp_id.Substring(2);
            }
            else if (emp_id.ToUpper().StartsWith("XNY"))
            {
                db.Type = "0";
                emp_id = emp_id.ToUpper();
                // The digits after "XNY" are parsed as an integer. Values from 102962 to 105539
                // inclusive keep an "NY" prefix, and all others lose the prefix. For example,
                // "xny103000" becomes "NY103000" and "XNY200000" becomes "200000". Non-numeric
                // digits throw a FormatException, which is returned as a code-400 reply.
                if (Convert.ToInt32(emp_id.ToUpper().Replace("XNY", "")) >= 102962 && Convert.ToInt32(emp_id.ToUpper().Replace("XNY", "")) <= 105539)
                {
                    emp_id = emp_id.Replace("XNY", "NY");
                }
                else
                {
                    emp_id = emp_id.Replace("XNY", "");
                }
            }
            else if (emp_id.ToUpper().StartsWith("S"))
            {
                // For IDs starting with "S", only db.Type changes to "hy"; the ID itself is passed
                // on unchanged.
                db.Type = "hy";
            }
            // This fetches the contact phone number that will receive the SMS. A query that finds
            // no employee still returns one empty table, so the later dt.Rows[0] access is what
            // fails in that case.
            string sql = "select emp_addrter from h_emp_mstr where emp_id = @emp_id ";
            SqlParameter[] parameters = { 
                        db.MakeInParam("@emp_id",SqlDbType.VarChar,50,emp_id)
                                        };
            DataSet ds = new DataSet();
            DataTable dt = new DataTable();
            try
            {
                db.RunSql(sql, parameters, ref ds, false);
                if (ds == null || ds.Tables.Count <= 0)
                {
                    throw new Exception("未找到数据");
                }
                dt = ds.Tables[0];
            }
            catch (Exception ex)
            {
                throw new Exception(ex.Message);
            }
            // The upper bound passed to NextSecureNumber is exclusive, so codes fall between
            // 100000 and 999998 and always have six digits.
            string randomNumber = NextSecureNumber(100000, 999999).ToString();
            // The code and the server time are written onto the existing h_emp_password row. A
            // later call overwrites the previous code, so only the newest code can match in
            // VerificationCodeMatch.
            string sql2 = "update h_emp_password set emp_VerificationCode = @VerificationCode ,emp_VerificationCodeDate = GETDATE()  where emp_id = @emp_id ";
            SqlParameter[] parameters2 = { 
                        db.MakeInParam("@emp_id",SqlDbType.VarChar,50,emp_id),
                        db.MakeInParam("@VerificationCode",SqlDbType.VarChar,50,randomNumber)
                                        };
            try
            {
                db.RunSql(sql2, parameters2,false);
            }
            catch (Exception ex)
            {
                throw new Exception(ex.Message);
            }
            // The SMS is sent only after the code is stored, so a code the user receives can
            // already be checked.
            string receiver = dt.Rows[0]["emp_addrter"].ToString();
            string content = "【ixrevo】考勤小程序验证码为:" + randomNumber + ",使用一次后失效请妥善保存。";
            SendMessage(receiver, content);
            db.Close();
            result<object> resultData = new result<object>();
            resultData.data = "";
            resultData.count = dt.Rows.Count;
            resultData.msg = "已发送验证码";
            resultData.code = 200;
            // The success reply has code 200 and count set to the number of matched rows (1 when
            // the employee was found). data is left as an empty string.
            return Newtonsoft.Json.JsonConvert.SerializeObject(resultData);
        }
        catch (Exception ex)
        {
            // Every failure in this method becomes code 400 with the exception text followed by a
            // fixed hint. Inner catch blocks rethrow only the message, so stack details never
            // reach the caller.
            result<object> errorData = new result<object>();
            errorData.code = 400;
            errorData.msg = ex.Message.ToString() + "请检查输入内容";
            return Newtonsoft.Json.JsonConvert.SerializeObject(errorData);
        }

    }
    /// <summary>
    /// HR考勤小程序验证码验证，emp_id工号,code验证码,pwdMD5验证成功后的密码(在前端MD5)
    /// </summary>
    /// <param name="emp_id"></param>
    /// <param name="code"></param>
    /// <returns></returns>
    [WebMethod(Description = "HR考勤小程序验证码验证，emp_id工号,code验证码,pwdMD5验证成功后的密码(在前端MD5)")]
    public string VerificationCodeMatch(string emp_id, string code, string pwdMD5)
    {

        try
        {
            Database db = new Database();
            db.Type = "0";
            if (emp_id.ToUpper().StartsWith("HH"))
            {
                db.Type = "2";
                emp_id = emp_id.Substring(2);
            }
            else if (emp_id.ToUpper().StartsWith("XLX"))
            {
                db.Type = "3";
                emp_id = emp_id.Substring(3);
            }
            else if (emp_id.ToUpper().StartsWith("JX"))
            {
                db.Type = "4";
                emp_id = emp_id.Substring(2);
            }
            else if (emp_id.ToUpper().StartsWith("JY"))
            {
                db.Type = "20";
                emp_id = emp_id.Substring(2);
            }
            else if (emp_id.ToUpper().StartsWith("XNY"))
            {
                db.Type = "0";
                emp_id = emp_id.ToUpper();
                if (Convert.ToInt32(emp_id.ToUpper().Replace("XNY", "")) >= 102962 && Convert.ToInt32(emp_id.ToUpper().Replace("XNY", "")) <= 105539)
                {
                    emp_id = emp_id.Replace("XNY", "NY");
                }
                else
                {
                    emp_id = emp_id.Replace("XNY", "");
                }
            }
            else if (emp_id.ToUpper().StartsWith("S"))
            {
                db.Type = "hy";
            }
            // The whole h_emp_password row for the resolved ID is read. An unknown ID gives zero
            // rows and the "not found" error rather than a null reference.
            string sql = "select * from h_emp_password where emp_id = @emp_id ";
            SqlParameter[] parameters = { 
                        db.MakeInParam("@emp_id",SqlDbType.VarChar,50,emp_id)
                                        };
            DataTable dt = new DataTable();
            try
            {
                dt = db.RunSql(sql, parameters);
            }
            catch (Exception ex)
            {
                throw new Exception(ex.Message);
            }
            if (dt.Rows.Count == 0)
            {
                throw new Exception("未找到对应人员,请核对工号");
            }
            DataRow dr = dt.Rows[0];
            // Spaces are removed from the stored code before comparing, but not from the submitted
            // code. A NULL stored code, meaning none was issued or one was already used, always
            // fails with "验证码错误".
            if (dr["emp_VerificationCode"] != DBNull.Value && dr["emp_VerificationCode"].ToString().Replace(" ", "") == code)
            {
                // On a match the password is set to the MD5 value hashed on the client, and the
                // code and its date are cleared in the same statement. Clearing them is what makes
                // each code single-use, because the NULL check above then rejects any reuse.
                string sql2 = "update h_emp_password set emp_pass = @pwdMD5 ,emp_VerificationCodeDate = null,emp_VerificationCode = null  where emp_id = @emp_id ";
                try
                {
                    SqlParameter[] parameters2 = { 
                        db.MakeInParam("@emp_id",SqlDbType.VarChar,50,emp_id),
                        db.MakeInParam("@pwdMD5",SqlDbType.VarChar,100,pwdMD5)
                                        };
                    db.RunSql(sql2, parameters2, false);
                }
                catch (Exception ex)
                {
                    throw new Exception(ex.Message);
                }
            }
            else
            {
                throw new Exception("验证码错误");
            }

            db.Close();
            result<object> resultData = new result<object>();
            resultData.data = "";
            // count reports the rows read for the employee, normally 1, and not the number of rows
            // updated.
            resultData.count = dt.Rows.Count;
            resultData.msg = "修改成功";
            resultData.code = 200;
            return Newtonsoft.Json.JsonConvert.SerializeObject(resultData);
        }
        catch (Exception ex)
        {
            result<object> errorData = new result<object>();
            errorData.code = 400;
            errorData.msg = ex.Message.ToString() + "请检查输入内容";
            return Newtonsoft.Json.JsonConvert.SerializeObject(errorData);
        }

    }
    #endregion
    #region 获取手机验证码
    /// <summary>
    /// 重置OA密码获取验证码，phone在HR预留的通讯录手机号
    /// </summary>
    /// <param name="emp_id"></param>
    /// <param name="phone"></param>
    [WebMethod(Description = "重置OA密码获取验证码，phone在HR预留的通讯录手机号")]
    public void getVerificationCode(string emp_id, string phone)
    {
        string data = "";
        // emp_id_no_new keeps the ID exactly as submitted, prefix included. The rate limiting and
        // the VerificationCode log use this form, while the HR lookup uses the stripped ID.
        string emp_id_no_new = emp_id;
        try
        {
            Database db = new Database();
            db.Type = "0";
            if (emp_id.ToUpper().StartsWith("HH"))
            {
                db.Type = "2";
                emp_id = emp_id.Substring(2);
            }
            else if (emp_id.ToUpper().StartsWith("XLX"))
            {
                db.Type = "3";
                emp_id = emp_id.Substring(3);
            }
            else if (emp_id.ToUpper().StartsWith("JX"))
            {
                db.Type = "4";
                emp_id = emp_id.Substring(2);
            }
            else if (emp_id.ToUpper().StartsWith("JY"))
            {
                db.Type = "20";
                emp_id = emp_id.Substring(2);
            }
            else if (emp_id.ToUpper().StartsWith("XNY"))
            {
                db.Type = "0";
                emp_id = emp_id.ToUpper();
                if (Convert.ToInt32(emp_id.ToUpper().Replace("XNY", "")) >= 102962 && Convert.ToInt32(emp_id.ToUpper().Replace("XNY", "")) <= 105539)
                {
                    emp_id = emp_id.Replace("XNY", "NY");
                }
                else
                {
                    emp_id = emp_id.Replace("XNY", "");
                }
            }
            else if (emp_id.ToUpper().StartsWith("S"))
            {
                db.Type = "hy";
            }
            string sql = "select emp_addrter from h_emp_mstr where emp_id = @emp_id ";
            SqlParameter[] parameters = { 
                        db.MakeInParam("@emp_id",SqlDbType.VarChar,50,emp_id)
                                        };
            DataSet ds = new DataSet();
            DataTable dt = new DataTable();
            try
            {
                db.RunSql(sql, parameters, ref ds, false);
                db.Dispose();
                if (ds == null || ds.Tables.Count <= 0)
                {
                    throw new Exception("未找到数据");
                }
                dt = ds.Tables[0];
                // The stored number is trimmed before comparing, but the submitted phone is not. A
                // phone with leading or trailing spaces is therefore refused. If no employee
                // matches, Rows[0] throws and the index error is returned as the message.
                if (dt.Rows[0]["emp_addrter"].ToString().Trim() != phone)
                {
                    throw new Exception("输入的手机号与在HR系统预留的通讯录手机号不一致请联系HR咨询或者更新");
                }
            }
            catch (Exception ex)
            {
                throw new Exception(ex.Message);
            }
            // db.Type is switched to "19" after the HR lookup, so the rate checks and the insert
            // below run against the target selected by that value, not the employee's own.
            db.Type = "19";
            // The two SELECTs run as one batch and fill two tables. The first holds codes issued
            // in the last minute. The second holds codes issued since the start of today, because
            // CONVERT to date drops the time part.
            string sql2 = @"select  * from VerificationCode where  emp_id = @emp_id  and emp_VerificationCodeDate >DATEADD(MINUTE, -1, GETDATE())
                             select  * from VerificationCode where  emp_id = @emp_id  and emp_VerificationCodeDate >CONVERT(date,GETDATE(),221)";
            SqlParameter[] parameters2 = { 
                        db.MakeInParam("@emp_id",SqlDbType.VarChar,50,emp_id_no_new)
                                        };
            DataSet ds2 = new DataSet();
            try
            {
                db.RunSql(sql2, parameters2, ref ds2, false);
                DataTable dt2 = ds2.Tables[0];
                DataTable dt3 = ds2.Tables[1];
                // The daily limit is checked before the one-minute limit. After three codes today,
                // a fourth request is refused with the daily message even if it also falls within
                // the same minute.
                if (dt3.Rows.Count >= 3)
                {
                    throw new Exception("一个工号一天仅允许获取三次验证码");
                }
                if (dt2.Rows.Count != 0)
                {
                    throw new Exception("一分钟内仅允许获取一次");
                }
            }
            catch (Exception ex)
            {
                throw new Exception(ex.Message);
            }
            string randomNumber = NextSecureNumber(100000, 999999).ToString();
            string receiver = dt.Rows[0]["emp_addrter"].ToString();
            // Every issued code adds a new row with the submitted phone and the current time, and
            // these rows are what the two rate checks above count. Rows are never updated here, so
            // earlier codes stay in the table.
            string sql3 = "INSERT VerificationCode(emp_id,phone,emp_VerificationCode,emp_VerificationCodeDate) values(@emp_id,@phone,@VerificationCode,GETDATE())";
            SqlParameter[] parameters3 = { 
                        db.MakeInParam("@emp_id",SqlDbType.VarChar,50,emp_id_no_new),
                        db.MakeInParam("@phone",SqlDbType.VarChar,50,phone),
                        db.MakeInParam("@VerificationCode",SqlDbType.VarChar,50,randomNumber)
                                        };
            try
            {
                db.RunSql(sql3, parameters3, false);
            }
            catch (Exception ex)
            {
                throw new Exception(ex.Message);
            }
            // The text promises a five-minute expiry, but this method only records the issue time.
            // Any expiry has to be enforced by whatever checks the VerificationCode table.
            string content = "【ixrevo】OA重置密码验证码为:" + randomNumber + ",使用一次后或五分钟后失效请妥善保存。";
            SendMessage(receiver, content);
            db.Close();
            result<object> resultData = new result<object>();
            resultData.count = dt.Rows.Count;
            resultData.msg = "已发送验证码";
            resultData.code = 200;
            data = Newtonsoft.Json.JsonConvert.SerializeObject(resultData);
        }
        catch (Exception ex)
        {
            // Unlike register, the error reply puts the message in both data and msg and adds no
            // hint text.
            result<object> errorData = new result<object>();
            errorData.code = 400;
            errorData.data = ex.Message;
            errorData.msg = ex.Message;
            data = Newtonsoft.Json.JsonConvert.SerializeObject(errorData);
        }

        // The method returns void and writes the JSON straight to the HTTP response, so the caller
        // receives a plain JSON body instead of a SOAP envelope. Response.End stops the request
        // after the write, which is why it runs outside the try block.
        Context.Response.ContentEncoding = Encoding.GetEncoding("UTF-8");
        Context.Response.ContentType = "application/json; charset=utf-8";
        Context.Response.Write(data);
        Context.Response.End();

    }
    #endregion

    /// <summary>
    /// 生成 [minValue, maxValue) 之间的安全随机数
    /// </summary>
    private static int NextSecureNumber(int minValue, int maxValue)
    {
        // Four random bytes from the cryptographic generator are read as an unsigned 32-bit number
        // and reduced modulo the range size. The provider is disposed right after filling the
        // buffer.
        byte[] buffer = new byte[4];
        using (RNGCryptoServiceProvider rng = new RNGCryptoServiceProvider())
        {
            rng.GetBytes(buffer);
        }
        // The range is maxValue − minValue and maxValue itself is never returned. For example,
        // (100000, 999999) gives a range of 899999, so results run from 100000 to 999998. The
        // method requires maxValue > minValue, because a range of zero would throw on the modulo.
        uint range = (uint)(maxValue - minValue);
        return (int)(minValue + BitConverter.ToUInt32(buffer, 0) % range);
    }
}
