-- HR catalog jmhy_hr: the tables, procedures and functions every HR catalog shares
:r hr.sql
