-- HR catalog HX_HY: the tables, procedures and functions every HR catalog shares
:r hr.sql
