-- HXDZAPP catalog, part of the services jobs (issue 5).
-- KDLog: one row per waybill signed for through updateSAPYDH (after SAP's ZINVOICE took it); signforSearch reads it by openid.
CREATE TABLE KDLog (
    ID int IDENTITY(1,1) PRIMARY KEY,
    openid varchar(50) NULL,
    company varchar(50) NULL,
    ZYDH varchar(50) NULL,
    ZPODT datetime NULL,
    name varchar(50) NULL
);
