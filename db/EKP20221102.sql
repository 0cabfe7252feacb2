-- The OA's backup/test catalog EKP20221102 (Type "86", getKnowledgeList and getNotifyList with isekp=ekptest):
-- the same tables as ekp.
:r ekp.sql
