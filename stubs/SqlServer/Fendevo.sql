-- Stand-in for SQL Server: what the local Fendevo database needs on SQL Server besides 002_ALRELIAGPLogic/Database/Fendevo.sql
-- (run after it and Procedures.sql): the users SecurityManager logs in (dbo.Users, dbo.UserLevels) and the procedure
-- sp_GetBarcodeByINMNumber (DataManager.13).
CREATE TABLE UserLevels (UserLevelCode nvarchar(50) NOT NULL PRIMARY KEY, CanCapture bit NOT NULL)
GO
CREATE TABLE Users (LoginName nvarchar(50) NOT NULL PRIMARY KEY, Password nvarchar(50) NULL, FullName nvarchar(100) NOT NULL,
  IsWindows bit NOT NULL, IsActive bit NOT NULL, UserLevelCode nvarchar(50) NOT NULL)
GO
CREATE TABLE INMNumberBarcodes (INMNumber nvarchar(50) NOT NULL PRIMARY KEY, barcode nvarchar(50) NOT NULL)
GO
INSERT INTO StandInProcedures (Name, Body) VALUES ('sp_GetBarcodeByINMNumber', 'SELECT barcode FROM INMNumberBarcodes WHERE INMNumber = @INMNumber')
GO
