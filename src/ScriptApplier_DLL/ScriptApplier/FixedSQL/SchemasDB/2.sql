CREATE OR ALTER PROCEDURE Schema_SP_GetSchemaVersion @Key NVARCHAR(50)
AS
SELECT Version FROM SchemaVersion WHERE Name = @Key
