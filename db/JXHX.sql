-- HR catalog JXHX: the tables, procedures and functions every HR catalog shares
:r hr.sql
