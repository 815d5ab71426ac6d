-- Stand-in for SQL Server: the GlobalFendevo database, with only the light-performance table DataManager and DataManager.OldRecords use.
CREATE TABLE GlobalLightPerformance (DiamondCode nvarchar(50) NOT NULL, DateCreated datetime NOT NULL,
  ImgCENTER varbinary(max) NULL, ImgTR varbinary(max) NULL, ImgMR varbinary(max) NULL, ImgBR varbinary(max) NULL,
  ImgBC varbinary(max) NULL, ImgBL varbinary(max) NULL, ImgML varbinary(max) NULL, ImgTL varbinary(max) NULL, ImgTC varbinary(max) NULL,
  TotalNumberSpot int NULL, TotalBrightness int NULL, SymScore decimal(18,4) NULL)
GO
