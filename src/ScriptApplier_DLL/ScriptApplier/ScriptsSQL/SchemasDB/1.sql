DROP TABLE IF EXISTS Schemas;
CREATE TABLE Schemas (Template NVARCHAR(50) NOT NULL, DataBaseName NVARCHAR(128) NOT NULL, ObjectName NVARCHAR(128) NOT NULL);
INSERT INTO Schemas (Template, DataBaseName, ObjectName) VALUES
    (N'DBDirectory', N'DB_Directory', N'Companies'),
    (N'DBDirectory', N'DB_Directory', N'Schema_SP_ValidateDB'),
    (N'DBDirectory', N'DB_Directory', N'Schema_SP_GetSchemaVersion'),
    (N'ADDCatalogos', N'ADD_Catalogos', N'DocumentTypes'),
    (N'ADDCatalogos', N'ADD_Catalogos', N'vw_DocumentTypes'),
    (N'Master', N'master', N'spBackupDB'),
    (N'Master', N'master', N'spRestoreDB'),
    (N'Content', N'', N'Documents'),
    (N'Content', N'', N'vw_Documents'),
    (N'DocumentMetadata', N'', N'Metadata'),
    (N'DocumentMetadata', N'', N'vw_Metadata');
DROP TABLE IF EXISTS SchemaVersion;
CREATE TABLE SchemaVersion (Name NVARCHAR(50) NOT NULL, Version NVARCHAR(20) NOT NULL);
INSERT INTO SchemaVersion (Name, Version) VALUES (N'Schemas', N'1.0');
