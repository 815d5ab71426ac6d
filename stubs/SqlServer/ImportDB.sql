-- Stand-in for SQL Server: a location's stock (ERP) database, Config.ImportConnectionString / DBValue (also the KGK1 Easysoft
-- database), run after Procedures.sql, with only the tables, views and procedures that ImportManager and DataManager read
-- through SqlClient. The ERP views are tables here. sp_GetImportData is the procedure named by the setting ImportSP.
CREATE TABLE ImportedData (StoneNumber nvarchar(50) NOT NULL PRIMARY KEY, Weight decimal(18,3) NULL, Shape nvarchar(50) NULL,
  Dimension1 decimal(18,2) NULL, Dimension2 decimal(18,2) NULL, Depth decimal(18,2) NULL, DateAdded datetime NULL,
  ReportNumber nvarchar(50) NULL, ReportLab nvarchar(50) NULL, ExtraLink nvarchar(260) NULL, Fluorescence nvarchar(50) NULL,
  PolishedID nvarchar(50) NULL, PolishedWeight decimal(18,3) NULL, LotNumber nvarchar(50) NULL, RoughID nvarchar(50) NULL,
  RoughWeight decimal(18,3) NULL)
GO
CREATE TABLE FENDEVOSVIEW ([Stock Number] nvarchar(50) NOT NULL, Shape nvarchar(50) NOT NULL, Weight decimal(18,3) NULL,
  [Report Number] nvarchar(50) NULL, [Report Lab] nvarchar(50) NULL, [Lab Report] nvarchar(50) NULL, Length decimal(18,2) NULL,
  Width decimal(18,2) NULL, Depth decimal(18,2) NULL, Color nvarchar(20) NULL, Clarity nvarchar(20) NULL)
GO
CREATE TABLE vFendevo (StockNumber nvarchar(50) NOT NULL, Shape nvarchar(50) NULL, Weight decimal(18,3) NULL, ReportNumber nvarchar(50) NULL,
  Lab nvarchar(50) NULL, Length decimal(18,2) NULL, Width decimal(18,2) NULL, Depth decimal(18,2) NULL, Color nvarchar(20) NULL,
  Clarity nvarchar(20) NULL, RFID_NO nvarchar(50) NULL)
GO
CREATE TABLE vgem_print (stocknumber nvarchar(50) NOT NULL, reportno nvarchar(50) NULL, lab nvarchar(50) NULL, shape nvarchar(50) NULL,
  weight decimal(18,3) NULL, dim1 decimal(18,2) NULL, dim2 decimal(18,2) NULL, dim3 decimal(18,2) NULL, color nvarchar(20) NULL,
  clarity nvarchar(20) NULL)
GO
CREATE TABLE vwErp_FendeVo_FD001 (LotNo nvarchar(50) NOT NULL, CertiNo nvarchar(50) NULL, Lab nvarchar(50) NULL, Shape nvarchar(50) NULL,
  Qty decimal(18,3) NULL, Length decimal(18,2) NULL, Width decimal(18,2) NULL, Height decimal(18,2) NULL, Color nvarchar(20) NULL,
  Clarity nvarchar(20) NULL)
GO
CREATE TABLE stones (stnItemKey nvarchar(20) NOT NULL PRIMARY KEY, stnShape nvarchar(50) NULL, stnWeightMin decimal(18,3) NULL,
  stnCert nvarchar(50) NULL, stnLab nvarchar(50) NULL, stnLengthMin decimal(18,2) NULL, stnWidthMin decimal(18,2) NULL,
  stnDepthMin decimal(18,2) NULL)
GO
CREATE TABLE customers (cuKey nvarchar(20) NOT NULL PRIMARY KEY, cuFirstName nvarchar(50) NULL, cuLastName nvarchar(50) NULL)
GO
CREATE TABLE CustomerAddr (cuaCustKey nvarchar(20) NOT NULL, cuaStreet nvarchar(100) NULL, cuaStreet2 nvarchar(100) NULL,
  cuaCity nvarchar(50) NULL, cuaState nvarchar(30) NULL, cuaZip nvarchar(20) NULL, cuaCountry nvarchar(50) NULL)
GO
CREATE TABLE CustomerPhone (cupCustKey nvarchar(20) NOT NULL, cupPhone nvarchar(30) NULL)
GO
CREATE TABLE customerEmail (cueCustKey nvarchar(20) NOT NULL, cueEmail nvarchar(100) NULL)
GO
CREATE TABLE NAMES (UUID nvarchar(36) NOT NULL PRIMARY KEY, FIRST_NM nvarchar(50) NULL, LAST_NM nvarchar(50) NULL)
GO
CREATE TABLE ADDRESSES (UUID nvarchar(36) NOT NULL, STREET nvarchar(100) NULL, CITY nvarchar(50) NULL, STATE_PROV nvarchar(30) NULL,
  POSTAL_CODE nvarchar(20) NULL, COUNTRY nvarchar(50) NULL)
GO
CREATE TABLE PHONE_NUMBERS (OWNER_UUID nvarchar(36) NOT NULL, PHONE_NUMBER nvarchar(30) NULL, PHONE_DESC nvarchar(30) NULL)
GO
CREATE TABLE EMAILS (OWNER_UUID nvarchar(36) NOT NULL, EMAIL1 nvarchar(100) NULL)
GO
CREATE TABLE Customer (CustomerId int NOT NULL PRIMARY KEY, First nvarchar(50) NULL, Last nvarchar(50) NULL, Addr1 nvarchar(100) NULL,
  Addr2 nvarchar(100) NULL, City nvarchar(50) NULL, state nvarchar(30) NULL, zip nvarchar(20) NULL, Country nvarchar(50) NULL,
  cPhone1 nvarchar(30) NULL)
GO
CREATE TABLE CustomerEmailAddress (CustomerId int NOT NULL, Email nvarchar(100) NULL, isDefault bit NOT NULL)
GO
CREATE TABLE tblStockMst (ItemCD nvarchar(50) NOT NULL PRIMARY KEY, LastVerifiedDate datetime NULL, IsRegisteredInDevice bit NOT NULL DEFAULT 0)
GO
CREATE TABLE g_diamond (barcode nvarchar(50) NOT NULL, certnumber int NULL, JewelryItem nvarchar(50) NULL, date_modified datetime NULL)
GO
INSERT INTO StandInProcedures (Name, Body) VALUES ('sp_GetImportData',
  'SELECT Shape AS shape, Weight AS weight, ReportNumber AS CertNumber, Dimension1 AS Dim1, Dimension2 AS Dim2, Depth AS Dim3, ReportLab, LotNumber, RoughID, RoughWeight FROM ImportedData WHERE StoneNumber = @itemID')
GO
INSERT INTO StandInProcedures (Name, Body) VALUES ('usp_FendeVo',
  'SELECT Shape, Weight, ReportNumber, Length, Width, Depth, Lab AS ReportLab FROM vFendevo WHERE StockNumber = @ItemId')
GO
-- AGA3's stock tables (ImportManager.GetImportDataforAGA3); its function dbo.SplitMeasurements is the stand-in's own (SqlServer.cs)
CREATE TABLE parcels (stockno nvarchar(50) NOT NULL PRIMARY KEY, weight decimal(18,3) NULL, Shape nvarchar(50) NULL, mm_size nvarchar(50) NULL)
GO
CREATE TABLE pargia (stockno nvarchar(50) NOT NULL, ndefault bit NOT NULL, weight decimal(18,3) NULL, certno nvarchar(50) NULL,
  size nvarchar(50) NULL, [by] nvarchar(10) NULL)
GO
CREATE TABLE shape (shape nvarchar(50) NOT NULL PRIMARY KEY, AlternateShapeFendeVo nvarchar(50) NULL)
GO
CREATE TABLE Codes (code nvarchar(10) NOT NULL, [type] nvarchar(10) NOT NULL, [desc] nvarchar(50) NULL)
GO
