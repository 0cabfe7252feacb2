-- The OA's (EKP) catalog: the tables and columns the code reads and writes, in their plainest form, the configuration rows
-- of ekp_API and the procedure ekp_budget_table_update. Types "10", "11" and "87" (catalogs ekp and EKP) use this file;
-- EKP20221102 (Type "86") reads it through db/EKP20221102.sql.

-- organisation: departments, people and posts (fd_org_type 8 = person)
CREATE TABLE sys_org_element (
    fd_id nvarchar(36) NOT NULL PRIMARY KEY,
    fd_org_type int NULL,
    fd_no nvarchar(50) NULL,
    fd_name nvarchar(200) NULL,
    fd_parentid nvarchar(36) NULL,
    fd_is_available int NULL,
    fd_is_business int NULL
)
GO
CREATE TABLE sys_org_person (
    fd_id nvarchar(36) NOT NULL PRIMARY KEY,
    fd_login_name nvarchar(50) NULL,
    fd_password nvarchar(100) NULL,
    fd_init_password nvarchar(100) NULL
)
GO
CREATE TABLE sys_org_post_person (
    fd_postid nvarchar(36) NOT NULL,
    fd_personid nvarchar(36) NOT NULL
)
GO

-- workflow documents (addReview makes a km_review_main row) and their templates
CREATE TABLE km_review_template (
    fd_id nvarchar(36) NOT NULL PRIMARY KEY,
    fd_name nvarchar(200) NULL
)
GO
CREATE TABLE km_review_main (
    fd_id nvarchar(36) NOT NULL PRIMARY KEY,
    fd_number nvarchar(50) NULL,
    fd_template_id nvarchar(36) NULL,
    doc_subject nvarchar(200) NULL,
    doc_status nvarchar(10) NULL,
    doc_creator_id nvarchar(36) NULL,
    doc_create_time datetime NULL
)
GO

-- to-dos (fd_type 1 = to approve) and the people they wait on
CREATE TABLE sys_notify_todo (
    fd_id nvarchar(36) NOT NULL PRIMARY KEY,
    fd_key nvarchar(36) NULL,
    fd_type int NULL,
    fd_subject nvarchar(200) NULL,
    fd_link nvarchar(500) NULL,
    fd_create_time datetime NULL
)
GO
CREATE TABLE sys_notify_todotarget (
    fd_todoid nvarchar(36) NOT NULL,
    fd_orgid nvarchar(36) NOT NULL
)
GO

-- knowledge centre categories and who may read them
CREATE TABLE km_doc_template (
    fd_id nvarchar(36) NOT NULL PRIMARY KEY,
    fd_name nvarchar(200) NULL,
    fd_parent_id nvarchar(36) NULL
)
GO
CREATE TABLE km_doc_tmp_main_reader (
    fd_template_id nvarchar(36) NOT NULL,
    auth_reader_id nvarchar(36) NOT NULL
)
GO

-- form integrations: the API address and field mappings of a form (Type 1 in, Type 2 out)
CREATE TABLE FormAddress (
    FormID int NOT NULL PRIMARY KEY,
    ApiAddress nvarchar(500) NULL,
    TestNode nvarchar(200) NULL
)
GO
CREATE TABLE OutFieldToOaField (
    FormID int NOT NULL,
    Type int NOT NULL,
    OutFieldId nvarchar(100) NULL,
    OutFieldPid nvarchar(100) NULL,
    OaFieldId nvarchar(100) NULL,
    OaFieldSort int NULL
)
GO

-- budgets (FA6)
CREATE TABLE ekp_budget_table (
    fd_company nvarchar(50) NOT NULL,
    fd_kostl nvarchar(50) NOT NULL,
    fd_belnr nvarchar(50) NOT NULL,
    fd_gjahr int NOT NULL,
    fd_amount_january decimal(18, 2) NOT NULL DEFAULT 0,
    fd_amount_february decimal(18, 2) NOT NULL DEFAULT 0,
    fd_amount_march decimal(18, 2) NOT NULL DEFAULT 0,
    fd_amount_april decimal(18, 2) NOT NULL DEFAULT 0,
    fd_amount_may decimal(18, 2) NOT NULL DEFAULT 0,
    fd_amount_june decimal(18, 2) NOT NULL DEFAULT 0,
    fd_amount_july decimal(18, 2) NOT NULL DEFAULT 0,
    fd_amount_august decimal(18, 2) NOT NULL DEFAULT 0,
    fd_amount_september decimal(18, 2) NOT NULL DEFAULT 0,
    fd_amount_october decimal(18, 2) NOT NULL DEFAULT 0,
    fd_amount_november decimal(18, 2) NOT NULL DEFAULT 0,
    fd_amount_december decimal(18, 2) NOT NULL DEFAULT 0
)
GO

-- Adds @jine to month @month of one budget line; @mes tells when there is no such line.
CREATE PROCEDURE ekp_budget_table_update
    @mes nvarchar(50) OUTPUT,
    @fd_company nvarchar(50),
    @fd_kostl nvarchar(50),
    @fd_belnr nvarchar(50),
    @fd_gjahr int,
    @month int,
    @jine decimal(18, 2)
AS
BEGIN
    SET @mes = (SELECT CASE WHEN COUNT(*) = 0 THEN N'没有该预算行' ELSE N'' END FROM ekp_budget_table
                WHERE fd_company = @fd_company AND fd_kostl = @fd_kostl AND fd_belnr = @fd_belnr AND fd_gjahr = @fd_gjahr)
    UPDATE ekp_budget_table SET
        fd_amount_january = fd_amount_january + CASE @month WHEN 1 THEN @jine ELSE 0 END,
        fd_amount_february = fd_amount_february + CASE @month WHEN 2 THEN @jine ELSE 0 END,
        fd_amount_march = fd_amount_march + CASE @month WHEN 3 THEN @jine ELSE 0 END,
        fd_amount_april = fd_amount_april + CASE @month WHEN 4 THEN @jine ELSE 0 END,
        fd_amount_may = fd_amount_may + CASE @month WHEN 5 THEN @jine ELSE 0 END,
        fd_amount_june = fd_amount_june + CASE @month WHEN 6 THEN @jine ELSE 0 END,
        fd_amount_july = fd_amount_july + CASE @month WHEN 7 THEN @jine ELSE 0 END,
        fd_amount_august = fd_amount_august + CASE @month WHEN 8 THEN @jine ELSE 0 END,
        fd_amount_september = fd_amount_september + CASE @month WHEN 9 THEN @jine ELSE 0 END,
        fd_amount_october = fd_amount_october + CASE @month WHEN 10 THEN @jine ELSE 0 END,
        fd_amount_november = fd_amount_november + CASE @month WHEN 11 THEN @jine ELSE 0 END,
        fd_amount_december = fd_amount_december + CASE @month WHEN 12 THEN @jine ELSE 0 END
    WHERE fd_company = @fd_company AND fd_kostl = @fd_kostl AND fd_belnr = @fd_belnr AND fd_gjahr = @fd_gjahr
END
GO

-- business trips: the HR1 form (ekp_ChuChaiShenQing, its travellers D1 and itinerary D2) and the newer review form
-- (ekp_19107c9e09daa0196c47 with its travellers ekp_19107c9e09db0c97402a and itinerary ekp_19107c9e09ea9a7c84a7)
CREATE TABLE ekp_ChuChaiShenQing (
    fd_id nvarchar(36) NOT NULL PRIMARY KEY,
    fd_shenQingDanHao nvarchar(50) NULL,
    fd_gongSiDaiMa nvarchar(50) NULL,
    fd_suoShuShiYeBu nvarchar(200) NULL,
    fd_shenQingRiQi nvarchar(50) NULL,
    fd_chuChaShiYou nvarchar(500) NULL,
    fd_shiFuZuoYeYuan nvarchar(10) NULL,
    fd_jiaoTongGongJu nvarchar(100) NULL,
    fd_JiaoTongFei decimal(18, 2) NULL,
    fd_ZhuSuFei decimal(18, 2) NULL,
    fd_ZhaoDaiFei decimal(18, 2) NULL,
    fd_chuChaBuTie decimal(18, 2) NULL,
    fd_QiTafei decimal(18, 2) NULL,
    fd_HeJi decimal(18, 2) NULL,
    fd_buMenXuanZeKuang nvarchar(36) NULL,
    fd_ChuChaiID nvarchar(36) NULL,
    fd_daiDuiRen nvarchar(36) NULL
)
GO
CREATE TABLE ekp_ChuChaiShenQingD1 (
    fd_parent_id nvarchar(36) NOT NULL,
    fd_chuChaRenYuanGongHao nvarchar(50) NULL,
    fd_chuChaRenYuanXingMing nvarchar(50) NULL,
    fd_shouJiHao nvarchar(50) NULL
)
GO
CREATE TABLE ekp_ChuChaiShenQingD2 (
    fd_parent_id nvarchar(36) NOT NULL,
    fd_chuFaChengShi nvarchar(50) NULL,
    fd_daoDaChengShi nvarchar(50) NULL,
    fd_chuFaRiQi nvarchar(50) NULL,
    fd_daoDaRiQi nvarchar(50) NULL,
    fd_zhuSuChengShi nvarchar(50) NULL
)
GO
CREATE TABLE ekp_19107c9e09daa0196c47 (
    fd_id nvarchar(36) NOT NULL PRIMARY KEY,
    fd_3a6d3b6a159d38 nvarchar(50) NULL,
    fd_3c77a1810ab30c nvarchar(200) NULL,
    fd_3c77a1fe3b794a nvarchar(50) NULL,
    fd_3b8b678c356dca nvarchar(500) NULL,
    fd_3c90c76320e47e nvarchar(10) NULL,
    fd_3352aa8d517eac nvarchar(100) NULL,
    fd_32fbb302956d12 decimal(18, 2) NULL,
    fd_32fbb33becc514 decimal(18, 2) NULL,
    fd_32fbb4c09864c6 decimal(18, 2) NULL,
    fd_32fbb54c2e54fc decimal(18, 2) NULL,
    fd_32fbb58e9bb84e decimal(18, 2) NULL,
    fd_3c08cea1ce495e nvarchar(36) NULL,
    fd_3300fe44008bb2 nvarchar(36) NULL,
    fd_3d16557b48c4a2 nvarchar(36) NULL
)
GO
CREATE TABLE ekp_19107c9e09db0c97402a (
    fd_parent_id nvarchar(36) NOT NULL,
    fd_3c5f490e92c35c nvarchar(50) NULL,
    fd_3301257d72d556 nvarchar(50) NULL,
    fd_3af9f2437c7c58 nvarchar(50) NULL
)
GO
CREATE TABLE ekp_19107c9e09ea9a7c84a7 (
    fd_parent_id nvarchar(36) NOT NULL,
    fd_3c667bdaa13e18 nvarchar(50) NULL,
    fd_3c5f49aa0683be nvarchar(50) NULL,
    fd_3c5f4a2d23372e nvarchar(50) NULL,
    fd_3c5f4a2ec8f704 nvarchar(50) NULL,
    fd_3c667c94f2ea38 nvarchar(50) NULL
)
GO

-- ekp_API: the outside endpoints that Service.AssetsMroAndLeave.cs takes by program, company, plant and system (IsFormal): the Landezo MES
-- (honqm15, honqm13) and SAP's REST adapter (INVENTORYQUERY, ASSETSCHANGE), with the account each is called with.
CREATE TABLE ekp_API (
    ID int IDENTITY(1,1) PRIMARY KEY,
    Program nvarchar(50) NOT NULL,
    BUKRS nvarchar(50) NULL,
    WERKS nvarchar(50) NULL,
    IsFormal nvarchar(50) NULL,
    URL nvarchar(200) NOT NULL,
    UserName nvarchar(50) NULL,
    UserPassWord nvarchar(50) NULL
);
INSERT INTO ekp_API (Program, BUKRS, WERKS, IsFormal, URL, UserName, UserPassWord) VALUES ('MES', '1000', '1010', 'Y', 'http://mes.example:8080', 'oa', 'YOUR_MES_PASSWORD');
INSERT INTO ekp_API (Program, BUKRS, WERKS, IsFormal, URL, UserName, UserPassWord) VALUES ('SAP', '', '', 'Y-OA', 'http://192.168.130.80:50000/RESTAdapter/800/OA', 'OA', 'YOUR_SAP_PASSWORD');
INSERT INTO ekp_API (Program, BUKRS, WERKS, IsFormal, URL, UserName, UserPassWord) VALUES ('SAP', '', '', 'N-OA', 'http://sap-qa.example:50000/RESTAdapter/600/OA', 'Test', 'YOUR_SAP_TEST_PASSWORD');

-- sap_Material: the copy of SAP's material master per plant that searchMaterial, GetZDPGL and GetLVORM read.
-- ZDPGL 'Y': managed as single items; LVORM 'X': deleted in the plant; MMSTA '99': frozen in the plant.
CREATE TABLE sap_Material (
    MATNR nvarchar(40) NOT NULL,
    WERKS nvarchar(4) NOT NULL,
    MAKTX nvarchar(200) NULL,
    ZGGXH nvarchar(200) NULL,
    MATKL nvarchar(20) NULL,
    MTART nvarchar(10) NULL,
    MEINS nvarchar(10) NULL,
    ZDPGL nvarchar(1) NULL,
    LVORM nvarchar(1) NULL,
    MMSTA nvarchar(2) NULL,
    PRIMARY KEY (MATNR, WERKS)
);
