CREATE OR ALTER VIEW vw_Documents AS SELECT DocumentId, DocumentTypeId, Name FROM Documents
