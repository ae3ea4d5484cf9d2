CREATE OR ALTER VIEW vw_Metadata AS SELECT DocumentId, Name, Value FROM Metadata
