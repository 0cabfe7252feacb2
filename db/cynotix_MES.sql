-- Catalog cynotix_MES (Database Types "17" and "18"): the mailbox to the president, barcode tin-plating and the
-- quotation tables (ZSDT_*), with the columns the code reads and writes.

-- InsertGM_email, UpdateGM_email, GetGM_email
CREATE TABLE GM_email (
    ID int IDENTITY(1,1) PRIMARY KEY,
    empid varchar(50),
    department varchar(50),
    name varchar(50),
    job varchar(50),
    email_content nvarchar(4000),
    create_time datetime,
    reply nvarchar(4000)
)

-- insertBarcode_Similarity (the procedure below), GetBarcode_Similarity
CREATE TABLE Barcode_Similarity (
    ID int IDENTITY(1,1) PRIMARY KEY,
    Barcode nvarchar(50) NOT NULL,
    waiXieName nvarchar(50),
    TinUpType nvarchar(50),
    create_time datetime DEFAULT (getdate())
)

-- quotations: acceptSRM, acceptGYS, updateSalesQuotation, sumitSales
CREATE TABLE ZSDT_SalesQuotation_HEAD (
    ID int IDENTITY(1,1) PRIMARY KEY,
    Code varchar(20),
    XJLH varchar(40),
    BJStatus varchar(10)
)

CREATE TABLE ZSDT_SALEPRI_HEAD (
    ID int IDENTITY(1,1) PRIMARY KEY,
    code varchar(20),
    BJStatus varchar(10),
    CGWCTime datetime
)

CREATE TABLE ZSDT_SALEPRI_ITEM (
    ID int IDENTITY(1,1) PRIMARY KEY,
    HID int,
    RID int,
    WLH varchar(40),
    errmsg nvarchar(200),
    CGTime datetime,
    GYS varchar(20),
    QJPP nvarchar(100),
    SAPZDJ decimal(18,4),
    QJWLMS nvarchar(200),
    GGXH nvarchar(200),
    DW nvarchar(20),
    ZXBZL varchar(20),
    GHQ varchar(20),
    fileurl nvarchar(500)
)

CREATE TABLE ZSDT_SALEPRI_RECORD (
    ID int IDENTITY(1,1) PRIMARY KEY,
    HID int,
    RID int,
    WLH varchar(40)
)

CREATE TABLE ZSDT_SALEPRI_SRM (
    ID int IDENTITY(1,1) PRIMARY KEY,
    HID int,
    RID int,
    WLH varchar(40),
    ZLIFNR varchar(10),
    STATUS int,
    ZSP int,
    NETPR_LC varchar(20),
    NETPR_YP varchar(20),
    QJPP nvarchar(100),
    QJWLMS nvarchar(200),
    GGXH nvarchar(200),
    DW nvarchar(20),
    BSTRF varchar(20),
    BSTMI varchar(20),
    PLIFZ varchar(20),
    MHDHB varchar(20),
    ZGGS_PATH nvarchar(500),
    ZDATBI varchar(20),
    ZCMDJ varchar(20),
    ZVTWEG varchar(20),
    TXRTE nvarchar(200),
    WAERS varchar(10),
    SRMDH varchar(40),
    feedback nvarchar(500),
    QJWLMS_GYS nvarchar(200),
    QJPP_GYS nvarchar(100),
    GGXH_GYS nvarchar(200)
)
GO

-- A barcode is put in once; putting it in again updates its supplier and tin-plating flag.
CREATE PROCEDURE insertBarcode_Similarity
    @Barcode nvarchar(50),
    @waiXieName nvarchar(50),
    @TinUpType nvarchar(50)
AS
BEGIN
    SET NOCOUNT ON
    IF EXISTS (SELECT 1 FROM Barcode_Similarity WHERE Barcode = @Barcode)
        UPDATE Barcode_Similarity SET waiXieName = @waiXieName, TinUpType = @TinUpType WHERE Barcode = @Barcode
    ELSE
        INSERT INTO Barcode_Similarity(Barcode, waiXieName, TinUpType, create_time) VALUES(@Barcode, @waiXieName, @TinUpType, GETDATE())
END
GO
