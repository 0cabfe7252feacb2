-- The HR (Yiwei) schema that every HR catalog shares (cynotix_xhc, hx_hhgd, xlx_hr, JXHX, jmhy_hr, cynotix_xny, HX_HY):
-- the tables and columns the code uses, the configuration row its attendance month rests on, and the procedures and
-- scalar functions it calls. Dates are datetime; emp_state 1 = employed, 3 = left; emp_id is the 6-digit number.

CREATE TABLE h_emp_mstr (
  emp_id varchar(10) PRIMARY KEY, emp_name varchar(50), emp_name_en varchar(50), emp_name_py varchar(50),
  emp_ic varchar(20), emp_state int, emp_sjcode varchar(20), cc_code varchar(20), duty_id varchar(20), post_id varchar(20),
  emp_sex varchar(10), emp_card varchar(30), emp_birth datetime, emp_residence varchar(255), emp_addr varchar(200),
  emp_province varchar(20), emp_nation varchar(20), emp_marry varchar(10), emp_addrter varchar(50), emp_email varchar(100),
  emp_school varchar(255), emp_grad_time datetime, emp_level varchar(20), emp_major varchar(50), emp_grad_code varchar(50),
  emp_school2 varchar(255), emp_grad_time2 datetime, emp_level2 varchar(20), emp_major2 varchar(50),
  emp_con_man varchar(200), emp_con_relative varchar(200), emp_con_tel varchar(50), emp_intro_man varchar(50),
  emp_rgt varchar(50), emp_rgtdetail varchar(255), emp_family text, emp_resume text, emp_worktype int,
  emp_bankcard varchar(50), emp_banktype varchar(20),
  emp_company varchar(50), emp_companybeg varchar(50), emp_companyend varchar(50), emp_companyduty varchar(50),
  emp_company2 varchar(50), emp_companybeg2 varchar(50), emp_companyend2 varchar(50), emp_companyduty2 varchar(50),
  emp_image image, emp_cost varchar(20), emp_lea_date datetime, emp_free int, emp_ov int,
  emp_in_date datetime, emp_beg_date datetime, emp_duty_date datetime, emp_lea_xz varchar(20), emp_try int,
  emp_try_long int, emp_try_date datetime, emp_from_date datetime, emp_change_oldcc varchar(20), emp_grade varchar(20),
  emp_role varchar(20), emp_sal decimal(18,2), emp_con_beg datetime, emp_con_end datetime, emp_ht_state int,
  emp_long int, emp_longmon int, emp_longtype varchar(20), emp_old int, emp_oldtype varchar(20), emp_user varchar(20),
  emp_time datetime, emp_ls_kq_jianwen varchar(20), emp_card_date datetime, emp_card_limit varchar(20),
  emp_bx_flag int, emp_bxset varchar(20), emp_card_click int, emp_long_kjmon int, emp_house_flag int,
  emp_posttype varchar(20), emp_superid varchar(10), emp_supername varchar(50), emp_jtid varchar(20), emp_category varchar(10)
);
CREATE TABLE h_emp_password (emp_id varchar(10) PRIMARY KEY, emp_pass varchar(100), emp_VerificationCode varchar(50), emp_VerificationCodeDate datetime);
CREATE TABLE h_waged (emp_id varchar(10), waged_mon varchar(6), waged_content varchar(4000));
CREATE TABLE cc_mstr (cc_code varchar(20) PRIMARY KEY, cc_desc varchar(100), cc_level varchar(50), cc_enable int, cc_dimexam varchar(50), cc_workcenter varchar(50));
CREATE TABLE h_duty (duty_id varchar(20) PRIMARY KEY, duty_desc varchar(100), duty_enable int);
CREATE TABLE h_postion (post_id varchar(20) PRIMARY KEY, post_desc varchar(100), post_enable int);
CREATE TABLE h_major (major_id varchar(20) PRIMARY KEY, major_desc varchar(100));
CREATE TABLE code_mstr (code_field varchar(50), code_value varchar(20), code_desc varchar(100));
CREATE TABLE oa_cc_need_people (cc_code varchar(20), cc_desc varchar(100), fd_need_people int, fd_is_available int);
CREATE TABLE AppJurisdiction (emp_id varchar(10));
CREATE TABLE YW_HR_TEMP_SYS_PERSON (fd_id varchar(50), fd_create_time datetime, fd_no varchar(20), fd_parent_code varchar(50), fd_duty_desc varchar(100));
CREATE TABLE h_train_all (
  all_id int, all_empid varchar(10), all_date datetime, all_DateEnd datetime, all_lession varchar(200), all_TrainAddr varchar(200),
  all_attend varchar(20), all_result varchar(50), all_hours decimal(18,1), all_teacher varchar(50), all_remark varchar(200)
);
CREATE TABLE h_class (
  class_id varchar(10) PRIMARY KEY, class_desc varchar(50), class_on1 varchar(4), class_on1_d int, class_on2 varchar(4), class_on2_d int,
  class_noon1 varchar(4), class_noon1_d int, class_noon2 varchar(4), class_noon2_d int, class_off1 varchar(4), class_off1_d int,
  class_off2 varchar(4), class_off2_d int, class_ovstart varchar(4), class_ovstart_d int
);
CREATE TABLE h_shift (emp_id varchar(10), shift_date datetime, shift_class varchar(10), shift_flag int, shift_week int);
CREATE TABLE H_leave_set (leas_id int PRIMARY KEY, leas_desc varchar(50));
CREATE TABLE h_diary (
  emp_id varchar(10), Diary_date datetime, diary_class varchar(10), diary_state int, diary_type int, Diary_ic varchar(200),
  Diary_normal decimal(18,1), diary_pic_nor decimal(18,1), diary_abnhour decimal(18,1), diary_abnday_number int, diary_ov decimal(18,1),
  diary_ov_caltype int, diary_reason varchar(200), diary_lea1 int, diary_time1 decimal(18,1), diary_lea2 int, diary_time2 decimal(18,1),
  diary_valid int
);
CREATE TABLE h_td (Td_no varchar(20), Td_time datetime, Td_mac varchar(20), td_nbr varchar(50), td_reason varchar(50), td_temp varchar(50), sysuser varchar(20), sysdate datetime);
CREATE TABLE h_leave_mstr (
  emp_id varchar(10), leas_id int, leam_begdate datetime, leam_enddate datetime, leam_day decimal(18,1), leam_hour decimal(18,1),
  leam_user varchar(20), leam_time datetime
);
CREATE TABLE h_kq_over (
  ov_nbr varchar(50), emp_id varchar(10), ov_date datetime, ov_begdate datetime, ov_enddate datetime, ov_hour decimal(18,1),
  ov_reason varchar(500), ov_user varchar(20), ov_time datetime, ov_caltype int
);
CREATE TABLE hr_sys_mstr (sys_site varchar(10), sys_emp_kqdate int, sys_emp_nbr int);
CREATE TABLE h_duty_category_ration_set (ration_duty_id varchar(20), ration_category_id varchar(10), ration_dutygradesum varchar(20));
CREATE TABLE H_HT_1 (
  HT_CODE varchar(50), HT_ID varchar(10), HT_LINE int, HT_FORM varchar(20), HT_QD_TYPE int, HT_SX_DATE datetime, HT_ZZ_DATE datetime,
  HT_QD_DATE datetime, HT_WYJ decimal(18,2), HT_BCJ decimal(18,2), HT_LYZK varchar(50), HT_USER varchar(50), HT_CZ_DATE datetime,
  HT_XQ varchar(50), HT_YEAR int, HT_SYQX int, HT_SYQSRQ datetime, HT_SYZZRQ datetime, HT_TYPE varchar(10), HT_CONF int,
  ht_temp varchar(50), ht_xcc varchar(50), ht_extend_status int, ht_extend_line int, ht_breach_line int, ht_breach_money decimal(18,2),
  ht_breach_nummon int, ht_breach_status int, ht_breach_rmoney decimal(18,2), ht_breach_train varchar(50),
  ht_breach_money_desc varchar(200), ht_new_flag int, ht_yes int, ht_bewrite varchar(200), ht_rmk varchar(200), ht_rmk2 varchar(200),
  ht_rmk3 varchar(200), ht_enabled int
);
CREATE TABLE h_prph_type (prph_type varchar(20) PRIMARY KEY, prph_desc varchar(100));
CREATE TABLE h_prph_detail (
  prph_code varchar(50), prphd_line int, emp_id varchar(10), prph_type varchar(20), prph_result varchar(4000), prph_money decimal(18,2),
  prph_man varchar(20), prph_status varchar(1), prph_date datetime, prphd_eff_date datetime
);

-- the attendance month ends on day sys_emp_kqdate; sys_emp_nbr is the last employee number handed out
INSERT INTO hr_sys_mstr (sys_site, sys_emp_kqdate, sys_emp_nbr) VALUES ('01', 20, 200000);
GO

-- a new employee (HR entry form, first form): the next number, the master row and an empty salary-password row
CREATE PROCEDURE h_emp_mstr_insertA
  @emp_id varchar(10) OUTPUT, @emp_name varchar(50), @cc_code varchar(50), @duty_id varchar(50), @post_id varchar(50),
  @emp_ic varchar(50), @emp_sex varchar(50), @emp_card varchar(50), @emp_birth varchar(50), @emp_residence varchar(50),
  @emp_addr varchar(50), @province varchar(50), @emp_nation varchar(50), @emp_marry varchar(50), @emp_addrter varchar(50),
  @emp_school varchar(50), @emp_grad_time varchar(50), @emp_level varchar(50), @emp_con_man varchar(50),
  @emp_con_relative varchar(50), @emp_con_tel varchar(50), @emp_intro_man varchar(50), @emp_family varchar(8000),
  @emp_major varchar(50), @emp_rgt varchar(50), @emp_rgtdetail varchar(255), @workType int
AS
BEGIN
  UPDATE hr_sys_mstr SET sys_emp_nbr = sys_emp_nbr + 1 WHERE sys_site = '01'
  SET @emp_id = (SELECT RIGHT('000000' + CAST(sys_emp_nbr AS varchar(10)), 6) FROM hr_sys_mstr WHERE sys_site = '01')
  INSERT INTO h_emp_mstr (emp_id, emp_name, cc_code, duty_id, post_id, emp_ic, emp_sex, emp_card, emp_birth, emp_residence, emp_addr,
    emp_province, emp_nation, emp_marry, emp_addrter, emp_school, emp_grad_time, emp_level, emp_con_man, emp_con_relative, emp_con_tel,
    emp_intro_man, emp_family, emp_major, emp_rgt, emp_rgtdetail, emp_worktype, emp_state, emp_in_date)
  VALUES (@emp_id, @emp_name, @cc_code, @duty_id, @post_id, @emp_ic, @emp_sex, @emp_card, @emp_birth, @emp_residence, @emp_addr,
    @province, @emp_nation, @emp_marry, @emp_addrter, @emp_school, @emp_grad_time, @emp_level, @emp_con_man, @emp_con_relative, @emp_con_tel,
    @emp_intro_man, @emp_family, @emp_major, @emp_rgt, @emp_rgtdetail, @workType, 1, GETDATE())
  INSERT INTO h_emp_password (emp_id, emp_pass) VALUES (@emp_id, '')
END
GO

-- a new employee (second form: English name, two schools, bank card, the first two jobs of the work history)
CREATE PROCEDURE h_emp_mstr_insertB
  @emp_id varchar(10) OUTPUT, @emp_name varchar(50), @emp_name_en varchar(50), @cc_code varchar(50), @duty_id varchar(50),
  @post_id varchar(50), @emp_card varchar(50), @emp_birth varchar(50), @emp_residence varchar(255), @province varchar(50),
  @emp_addrter varchar(50), @emp_school varchar(255), @emp_grad_time varchar(50), @emp_level varchar(50), @emp_school2 varchar(255),
  @emp_grad_time2 varchar(50), @emp_level2 varchar(50), @emp_grad_code varchar(50), @emp_con_man varchar(50),
  @emp_con_relative varchar(50), @emp_con_tel varchar(50), @emp_intro_man varchar(50), @emp_family varchar(8000),
  @emp_resume varchar(8000), @emp_major varchar(50), @emp_major2 varchar(50), @bankcard varchar(50), @banktype varchar(50),
  @emp_rgt varchar(50), @emp_company varchar(50), @emp_companybeg varchar(50), @emp_companyend varchar(50),
  @emp_companyduty varchar(50), @emp_company2 varchar(50), @emp_companybeg2 varchar(50), @emp_companyend2 varchar(50),
  @emp_companyduty2 varchar(50), @emp_rgtdetail varchar(255)
AS
BEGIN
  UPDATE hr_sys_mstr SET sys_emp_nbr = sys_emp_nbr + 1 WHERE sys_site = '01'
  SET @emp_id = (SELECT RIGHT('000000' + CAST(sys_emp_nbr AS varchar(10)), 6) FROM hr_sys_mstr WHERE sys_site = '01')
  INSERT INTO h_emp_mstr (emp_id, emp_name, emp_name_en, cc_code, duty_id, post_id, emp_card, emp_birth, emp_residence, emp_province,
    emp_addrter, emp_school, emp_grad_time, emp_level, emp_school2, emp_grad_time2, emp_level2, emp_grad_code, emp_con_man,
    emp_con_relative, emp_con_tel, emp_intro_man, emp_family, emp_resume, emp_major, emp_major2, emp_bankcard, emp_banktype, emp_rgt,
    emp_company, emp_companybeg, emp_companyend, emp_companyduty, emp_company2, emp_companybeg2, emp_companyend2, emp_companyduty2,
    emp_rgtdetail, emp_state, emp_in_date)
  VALUES (@emp_id, @emp_name, @emp_name_en, @cc_code, @duty_id, @post_id, @emp_card, @emp_birth, @emp_residence, @province,
    @emp_addrter, @emp_school, @emp_grad_time, @emp_level, @emp_school2, @emp_grad_time2, @emp_level2, @emp_grad_code, @emp_con_man,
    @emp_con_relative, @emp_con_tel, @emp_intro_man, @emp_family, @emp_resume, @emp_major, @emp_major2, @bankcard, @banktype, @emp_rgt,
    @emp_company, @emp_companybeg, @emp_companyend, @emp_companyduty, @emp_company2, @emp_companybeg2, @emp_companyend2, @emp_companyduty2,
    @emp_rgtdetail, 1, GETDATE())
  INSERT INTO h_emp_password (emp_id, emp_pass) VALUES (@emp_id, '')
END
GO

-- the salary-password record: @result -1 when the employee does not exist; the row is emp_id, emp_card, emp_pass
CREATE PROCEDURE h_emp_password_select @emp_id char(12), @result int OUTPUT
AS
BEGIN
  SET @result = CASE WHEN EXISTS (SELECT 1 FROM h_emp_mstr WHERE emp_id = @emp_id) THEN 0 ELSE -1 END
  SELECT a.emp_id, a.emp_card, ISNULL(b.emp_pass, '') AS emp_pass
  FROM h_emp_mstr a LEFT JOIN h_emp_password b ON b.emp_id = a.emp_id WHERE a.emp_id = @emp_id
END
GO

-- sets the salary password: @result -1 when the employee has no password record
CREATE PROCEDURE h_emp_password_update @emp_id char(12), @result int OUTPUT, @emp_pass char(32)
AS
BEGIN
  SET @result = CASE WHEN EXISTS (SELECT 1 FROM h_emp_password WHERE emp_id = @emp_id) THEN 0 ELSE -1 END
  UPDATE h_emp_password SET emp_pass = @emp_pass WHERE emp_id = @emp_id
END
GO

-- one month's payslip text: @result -1 when the employee does not exist or has not set a salary password
CREATE PROCEDURE h_emp_wage_select @emp_id char(12), @result int OUTPUT, @waged_mon char(20)
AS
BEGIN
  SET @result = CASE WHEN EXISTS (SELECT 1 FROM h_emp_password WHERE emp_id = @emp_id AND ISNULL(emp_pass, '') <> '') THEN 0 ELSE -1 END
  SELECT waged_content FROM h_waged WHERE emp_id = @emp_id AND waged_mon = @waged_mon AND @result = 0
END
GO

-- the directory: employees still employed, filtered by the caller's WHERE text (emp_name, cc_desc, duty_desc, emp_addrter)
CREATE PROCEDURE h_emp_mstr_select @where varchar(200)
AS
BEGIN
  EXEC ('SELECT a.emp_id, a.emp_name, c.cc_desc, d.duty_desc, a.emp_addrter FROM h_emp_mstr a LEFT JOIN cc_mstr c ON c.cc_code = a.cc_code LEFT JOIN h_duty d ON d.duty_id = a.duty_id WHERE a.emp_state <> 3 AND ' + @where)
END
GO

-- an OA make-up punch: a card record of the employee's card at @td_time
CREATE PROCEDURE SignIn @emp_id nvarchar(10), @td_nbr nvarchar(20), @td_time nvarchar(20), @td_reason nvarchar(20), @Td_mac nvarchar(20)
AS
BEGIN
  INSERT INTO h_td (Td_no, Td_time, Td_mac, td_nbr, td_reason, sysdate)
  SELECT emp_ic, @td_time, @Td_mac, @td_nbr, @td_reason, GETDATE() FROM h_emp_mstr WHERE emp_id = @emp_id
END
GO

-- an OA leave: written when the employee exists and has no leave overlapping it; @resule 1 written, 0 refused
CREATE PROCEDURE LeaveApplication
  @emp_id nvarchar(10), @leam_begdate nvarchar(30), @leam_enddate nvarchar(30), @leam_day decimal(10,2), @leam_hour decimal(10,2),
  @leam_user nvarchar(20), @leas_id int, @msg nvarchar(500) OUTPUT, @resule int OUTPUT, @isTen int
AS
BEGIN
  SET @msg = CASE WHEN NOT EXISTS (SELECT 1 FROM h_emp_mstr WHERE emp_id = @emp_id) THEN '工号不存在'
    WHEN EXISTS (SELECT 1 FROM h_leave_mstr WHERE emp_id = @emp_id AND leam_begdate < @leam_enddate AND leam_enddate > @leam_begdate) THEN '该时段已有请假'
    ELSE '' END
  SET @resule = CASE WHEN @msg = '' THEN 1 ELSE 0 END
  INSERT INTO h_leave_mstr (emp_id, leas_id, leam_begdate, leam_enddate, leam_day, leam_hour, leam_user, leam_time)
  SELECT @emp_id, @leas_id, @leam_begdate, @leam_enddate, @leam_day, @leam_hour, @leam_user, GETDATE() WHERE @resule = 1
END
GO

-- one OA reward/penalty line: @outResult 1 unknown employee, 2 unknown type (by code or name), 0 written
CREATE PROCEDURE h_prph_detail_insertD
  @Name nvarchar(50), @man nvarchar(20), @stremplid nvarchar(20), @strAmount nvarchar(20), @strResult nvarchar(4000),
  @outResult int OUTPUT, @prph_money decimal(18,2)
AS
BEGIN
  SET @outResult = CASE WHEN NOT EXISTS (SELECT 1 FROM h_emp_mstr WHERE emp_id = @stremplid) THEN 1
    WHEN NOT EXISTS (SELECT 1 FROM h_prph_type WHERE prph_type = @strAmount OR prph_desc = @strAmount) THEN 2 ELSE 0 END
  INSERT INTO h_prph_detail (prph_code, prphd_line, emp_id, prph_type, prph_result, prph_money, prph_man, prph_status, prph_date)
  SELECT @Name, ISNULL((SELECT MAX(prphd_line) FROM h_prph_detail WHERE prph_code = @Name), 0) + 1, @stremplid, prph_type,
    @strResult, @prph_money, @man, 'N', GETDATE()
  FROM h_prph_type WHERE (prph_type = @strAmount OR prph_desc = @strAmount) AND @outResult = 0
END
GO

-- annual leave hours due in @date's year by calendar years of service: 5 days from 1 year, 10 from 10, 15 from 20
CREATE FUNCTION dbo.GetYearAll (@emp_id varchar(10), @date datetime) RETURNS decimal(18,1)
AS
BEGIN
  RETURN (SELECT CASE WHEN DATEDIFF(year, emp_in_date, @date) >= 20 THEN 120 WHEN DATEDIFF(year, emp_in_date, @date) >= 10 THEN 80
    WHEN DATEDIFF(year, emp_in_date, @date) >= 1 THEN 40 ELSE 0 END FROM h_emp_mstr WHERE emp_id = @emp_id)
END
GO

-- hours of leave type @leas_id taken in @date's year
CREATE FUNCTION dbo.GetYearLeave (@emp_id varchar(10), @leas_id int, @date datetime) RETURNS decimal(18,1)
AS
BEGIN
  RETURN (SELECT ISNULL(SUM(leam_hour), 0) FROM h_leave_mstr WHERE emp_id = @emp_id AND leas_id = @leas_id AND YEAR(leam_begdate) = YEAR(@date))
END
GO

-- time off in lieu in @date's year: @type 1 the overtime hours booked as time off, 2 the hours of leave type @leas_id taken
CREATE FUNCTION dbo.GetTxHour (@emp_id varchar(10), @leas_id varchar(10), @date datetime, @type int) RETURNS decimal(18,1)
AS
BEGIN
  RETURN CASE @type
    WHEN 1 THEN (SELECT SUM(ov_hour) FROM h_kq_over WHERE emp_id = @emp_id AND ov_caltype = 1 AND YEAR(ov_date) = YEAR(@date))
    ELSE (SELECT SUM(leam_hour) FROM h_leave_mstr WHERE emp_id = @emp_id AND leas_id = @leas_id AND YEAR(leam_begdate) = YEAR(@date)) END
END
GO
