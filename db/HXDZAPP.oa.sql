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
