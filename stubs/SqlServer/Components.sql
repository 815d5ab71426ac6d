-- Stand-in for SQL Server: the registration databases EuroGRS and PolaroidGRS, with only the Components table that
-- RegistrationManager and DataManager.GlobalRecordUpdate read.
CREATE TABLE Components (ComponentId int NOT NULL PRIMARY KEY, RegistrationId nvarchar(50) NULL, OutletCode nvarchar(10) NULL,
  IsiComponentNumber int NULL, Shape nvarchar(50) NULL, Weight decimal(18,3) NULL, Dimension1 decimal(18,2) NULL,
  Dimension2 decimal(18,2) NULL, Depth decimal(18,2) NULL, FendevoedOn datetime NULL, FendevoImage varbinary(max) NULL,
  ScannerSerialNumber nvarchar(50) NULL)
GO
