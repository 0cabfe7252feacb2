-- EKP catalog, part of the services jobs (issue 5).
-- ekp_API: the outside endpoints that Service.5.cs takes by program, company, plant and system (IsFormal): the Landezo MES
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
