-- HR catalog cynotix_xhc: the tables, procedures and functions every HR catalog shares
:r hr.sql
