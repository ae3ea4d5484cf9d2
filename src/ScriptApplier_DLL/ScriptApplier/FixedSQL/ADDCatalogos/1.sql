CREATE OR ALTER VIEW vw_DocumentTypes AS SELECT DocumentTypeId, Name FROM DocumentTypes
