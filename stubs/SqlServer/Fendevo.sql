-- Stand-in for SQL Server: what the local Fendevo database needs on SQL Server besides ALRELIA.GP.Logic/Database/Fendevo.sql
-- (run after it and Procedures.sql): the stored procedure sp_GetBarcodeByINMNumber (DataManager.GlobalDownload) and its table.
CREATE TABLE INMNumberBarcodes (INMNumber nvarchar(50) NOT NULL PRIMARY KEY, barcode nvarchar(50) NOT NULL)
GO
INSERT INTO StandInProcedures (Name, Body) VALUES ('sp_GetBarcodeByINMNumber', 'SELECT barcode FROM INMNumberBarcodes WHERE INMNumber = @INMNumber')
GO
