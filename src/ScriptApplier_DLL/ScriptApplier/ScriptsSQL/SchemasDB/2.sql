CREATE OR ALTER PROCEDURE Schema_SP_ValidateDB @Schema NVARCHAR(128), @DataBase NVARCHAR(128)
AS
-- 1: todos los objetos del template existen, 2: algunos, 3: ninguno, 0: el template no tiene objetos
SELECT CASE WHEN Total = 0 THEN 0 WHEN Found = Total THEN 1 WHEN Found = 0 THEN 3 ELSE 2 END AS Step
FROM (SELECT COUNT(1) AS Total,
             SUM(CASE WHEN OBJECT_ID(CONCAT(@DataBase, '.dbo.', ObjectName)) IS NULL THEN 0 ELSE 1 END) AS Found
      FROM Schemas
      WHERE @Schema IN (Template, DataBaseName)) AS Counts
