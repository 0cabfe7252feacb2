-- Catalog HXDZAPP (Database Type "19"): the mini program app's parcel sign-for log and its page configuration.

-- signforSearch reads it, updateSAPYDH writes it
CREATE TABLE KDLog (
    ID int IDENTITY(1,1) PRIMARY KEY,
    openid varchar(50),
    company varchar(50),
    ZYDH varchar(50),
    ZPODT varchar(50),
    name varchar(50),
    create_time datetime DEFAULT (getdate())
)

-- PageID: a menu (page), the controls on it, and the controls of its flow
CREATE TABLE SysMenu (
    MenuCode varchar(50) PRIMARY KEY,
    MenuName nvarchar(100),
    FlowCode varchar(50),
    FlowName nvarchar(100)
)

CREATE TABLE SysControl (
    ControlCode varchar(50) PRIMARY KEY,
    ControlName nvarchar(100),
    ControlType varchar(50),
    isShow bit,
    MenuCode varchar(50),
    orderId int
)

CREATE TABLE FlowControl (
    FlowCode varchar(50),
    FlowControlCode varchar(50),
    FlowControlName nvarchar(100),
    ControlCode varchar(50),
    FlowControlType varchar(50)
)

GO
-- HXDZAPP: the codes for resetting an OA password (getVerificationCode writes them, matchVerificationCode marks
-- them used).
CREATE TABLE VerificationCode (
    emp_id nvarchar(50) NOT NULL,
    phone nvarchar(50) NULL,
    emp_VerificationCode nvarchar(50) NULL,
    emp_VerificationCodeDate datetime NULL,
    [use] nvarchar(1) NULL
)
GO
