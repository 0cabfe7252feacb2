-- HR catalog hx_hhgd: the tables, procedures and functions every HR catalog shares
:r hr.sql
