CREATE TABLE Companies (CompanyId INT NOT NULL PRIMARY KEY, Name NVARCHAR(100) NOT NULL,
                        ContentDataBase NVARCHAR(128) NOT NULL, DocumentMetadataDataBase NVARCHAR(128) NOT NULL)
