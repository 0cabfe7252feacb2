-- Performance: the catalog Get_EmpMstr reads through OPENROWSET (the duty grades counted as team leads)
CREATE TABLE JXGZZB (ZD varchar(20));
