-- Catalog cynotix (Database Type "1"): the callers' credentials that checkAuthorization() looks up.
CREATE TABLE [dbo].[Authorization] (
    ID int IDENTITY(1,1) NOT NULL PRIMARY KEY,
    [Authorization] nvarchar(2000) NOT NULL,
    Remark nvarchar(200) NULL
)
