-- Stand-in for SQL Server: the lab's GCALDB database, with only the tables and columns the code uses
-- (DataManager, DataManager.ShapesAndStates/.GlobalRecordUpdate/.LocalCustRecord, ImportManager, VerifyManager).
CREATE TABLE EightXBlueSCGenerationQueue (CertNumber nvarchar(50) NOT NULL, CreationDate datetime NULL, Processed bit NOT NULL DEFAULT 0)
GO
CREATE TABLE DownloadFendevo (DimaondCode nvarchar(50) NOT NULL, Downloaded bit NOT NULL DEFAULT 0)
GO
CREATE TABLE g_diamond (barcode nvarchar(50) NOT NULL, certnumber int NULL, service nvarchar(50) NULL, cid nvarchar(50) NULL,
  LotNumber nvarchar(50) NULL, JewelryItem nvarchar(50) NULL, shapecut nvarchar(50) NULL, BN_Report_Number nvarchar(50) NULL,
  FendevoImage nvarchar(260) NULL, date_modified datetime NULL, OptSymImage nvarchar(260) NULL, opt_symmetry_text nvarchar(50) NULL,
  Symmetry nvarchar(50) NULL, Br_Grade_value nvarchar(50) NULL, Br_Grade_Text nvarchar(50) NULL, OptBriImage nvarchar(260) NULL)
GO
CREATE TABLE g_SarinInfo (barcode nvarchar(50) NOT NULL, DateModified datetime NULL, dmsign nvarchar(50) NULL,
  Actualweight decimal(18,3) NULL, CalcWeight decimal(18,3) NULL, Diameter decimal(18,3) NULL, Length decimal(18,3) NULL,
  Width decimal(18,3) NULL, LWratio decimal(18,3) NULL, TotalDepth decimal(18,3) NULL, TotalDepthPC decimal(18,3) NULL,
  AvgDepthPC decimal(18,3) NULL, TableSize decimal(18,3) NULL, TableSizePC decimal(18,3) NULL, TableOffCenter decimal(18,3) NULL,
  CrownAngle decimal(18,3) NULL, CrownAngleMin decimal(18,3) NULL, CrownAngleMax decimal(18,3) NULL, CrownHeight decimal(18,3) NULL,
  CrownHeightPC decimal(18,3) NULL, PavilionAngle decimal(18,3) NULL, PavilionAngleMin decimal(18,3) NULL,
  PavilionAnglemax decimal(18,3) NULL, PavilionDepth decimal(18,3) NULL, PavilionDepthPC decimal(18,3) NULL,
  GirdleThickness decimal(18,3) NULL, GirdleThicknessPC decimal(18,3) NULL, GirdleMinPC decimal(18,3) NULL,
  GirdleMaxPC decimal(18,3) NULL, GirdleAvgPC decimal(18,3) NULL, GirdleMinDesc nvarchar(50) NULL, GirdleMaxDesc nvarchar(50) NULL,
  GirdleAvgDesc nvarchar(50) NULL, CuletPC decimal(18,3) NULL, CuletOffCenter decimal(18,3) NULL, CuletDesc nvarchar(50) NULL)
GO
