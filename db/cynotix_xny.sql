-- HR catalog cynotix_xny: the tables, procedures and functions every HR catalog shares
:r hr.sql
