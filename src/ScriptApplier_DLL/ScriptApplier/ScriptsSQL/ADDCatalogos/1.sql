CREATE TABLE DocumentTypes (DocumentTypeId INT NOT NULL PRIMARY KEY, Name NVARCHAR(100) NOT NULL);
INSERT INTO DocumentTypes (DocumentTypeId, Name) VALUES (1, N'Factura'), (2, N'Nota de crédito'), (3, N'Contrato')
