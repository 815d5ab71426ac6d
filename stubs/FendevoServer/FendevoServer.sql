-- Stand-in for the global Fendevo server: its store (SQL Server DDL, batches separated by GO; made into SQLite by
-- TSqlToSqlite). GlobalFendevo and GlobalRegistration carry the columns of the SQL text the clients send
-- (InventoryManager.GetGobalInventory, DataManager.updateGlobalRecords); the other columns are those of the contract's
-- data classes, under their names. A stone's second (180 degree) fingerprint is kept in the columns ending in 2.

CREATE TABLE [dbo].[GlobalFendevo] (
    [DiamondCode] nvarchar(50) NOT NULL PRIMARY KEY,
    [StockNumber] nvarchar(100) NULL,
    [LocationCode] nvarchar(20) NULL,
    [StoneID] int NULL,
    [ScannerSerialNumber] nvarchar(100) NULL,
    [GemType] nvarchar(50) NULL,
    [ShapeName] nvarchar(100) NULL,
    [ShapeCategoryName] nvarchar(100) NULL,
    [Weight] decimal(18, 3) NULL,
    [Dimension1] decimal(18, 3) NULL,
    [Dimension2] decimal(18, 3) NULL,
    [Depth] decimal(18, 3) NULL,
    [ReportNumber] nvarchar(100) NULL,
    [ReportLab] nvarchar(100) NULL,
    [LotNumber] nvarchar(100) NULL,
    [RoughId] nvarchar(100) NULL,
    [RoughWeight] decimal(18, 3) NULL,
    [DateCreated] datetime NULL,
    [CreatedBy] nvarchar(100) NULL,
    [DateModified] datetime NULL,
    [ModifiedBy] nvarchar(100) NULL,
    [MachineName] nvarchar(100) NULL,
    [FrimwareVersion] nvarchar(50) NULL,
    [Comments] nvarchar(500) NULL,
    [IsActive] bit NULL,
    [Registered] bit NULL,
    [RegisteredOn] datetime NULL,
    [GpImage] varbinary(max) NULL,
    [RawImageCorrected] varbinary(max) NULL,
    [TotalPix] int NULL,
    [NbNeurons] int NULL,
    [NbDistinct] int NULL,
    [NbBlocks8] int NULL,
    [DistinctRays] varbinary(max) NULL,
    [DistinctShadows] varbinary(max) NULL,
    [DistinctAngles] varbinary(max) NULL,
    [GpImage2] varbinary(max) NULL,
    [RawImageCorrected2] varbinary(max) NULL,
    [TotalPix2] int NULL,
    [NbNeurons2] int NULL,
    [NbDistinct2] int NULL,
    [NbBlocks82] int NULL,
    [DistinctRays2] varbinary(max) NULL,
    [DistinctShadows2] varbinary(max) NULL,
    [DistinctAngles2] varbinary(max) NULL,
    [IsLostOrStolen] bit NOT NULL DEFAULT (0),
    [IsVerifiedWithLost] bit NULL,
    [IsLabGrown] bit NOT NULL DEFAULT (0),
    [PolishedDate] nvarchar(50) NULL,
    [SecPhoto] varbinary(max) NULL
)
GO

-- a stone's fingerprint before and after each change of it
CREATE TABLE [dbo].[GlobalFendevoUpdate] (
    [UpdateID] int IDENTITY(1,1) PRIMARY KEY,
    [DiamondCode] nvarchar(50) NOT NULL,
    [StockNumber] nvarchar(100) NULL,
    [DateModified] datetime NULL,
    [CreatedBy] nvarchar(100) NULL,
    [ModifiedBy] nvarchar(100) NULL,
    [MachineName] nvarchar(100) NULL,
    [ScannerSerialNumber] nvarchar(100) NULL,
    [GPImgOriginal] varbinary(max) NULL,
    [GPImgOriginal2] varbinary(max) NULL,
    [GPImgNew] varbinary(max) NULL,
    [GPImgNew2] varbinary(max) NULL
)
GO

-- the owner's registration of a stone (one a stone: a new one replaces the last)
CREATE TABLE [dbo].[GlobalRegistration] (
    [regID] int IDENTITY(1,1) PRIMARY KEY,
    [DiamondCode] nvarchar(50) NOT NULL,
    [LocationCode] nvarchar(20) NULL,
    [ScannerSerialNumber] nvarchar(100) NULL,
    [ShapeName] nvarchar(100) NULL,
    [Weight] decimal(18, 3) NULL,
    [Dimension1] decimal(18, 3) NULL,
    [Dimension2] decimal(18, 3) NULL,
    [Depth] decimal(18, 3) NULL,
    [CertNumber] nvarchar(100) NULL,
    [FirstName] nvarchar(100) NULL,
    [LastName] nvarchar(100) NULL,
    [Address1] nvarchar(200) NULL,
    [Address2] nvarchar(200) NULL,
    [City] nvarchar(100) NULL,
    [State] nvarchar(100) NULL,
    [ZIPcode] nvarchar(20) NULL,
    [Country] nvarchar(100) NULL,
    [Phone] nvarchar(50) NULL,
    [Email] nvarchar(200) NULL,
    [Store] nvarchar(200) NULL,
    [InsuranceCo] nvarchar(200) NULL,
    [InsuredValue] nvarchar(50) NULL,
    [DateAdded] datetime NULL
)
GO

-- verifications of stones, and of the scanners' calibration (IsCalibration = 1)
CREATE TABLE [dbo].[GlobalVerification] (
    [VerificationID] int IDENTITY(1,1) PRIMARY KEY,
    [DiamondCode] nvarchar(50) NULL,
    [VerifyResult] nvarchar(50) NULL,
    [VerifyPerc] int NULL,
    [VerifiedOn] datetime NULL,
    [VerifiedBy] nvarchar(100) NULL,
    [PowerLevel] int NULL,
    [MachineName] nvarchar(100) NULL,
    [GPSerialNumber] nvarchar(100) NULL,
    [Comments] nvarchar(500) NULL,
    [VerifyImage] varbinary(max) NULL,
    [IsCalibration] bit NOT NULL DEFAULT (0)
)
GO

CREATE TABLE [dbo].[GlobalLightPerformance] (
    [DiamondCode] nvarchar(50) NOT NULL PRIMARY KEY,
    [DateCreated] datetime NULL,
    [Mounted] bit NULL,
    [Printed] bit NULL,
    [DatePrinted] datetime NULL,
    [ImgCenter] varbinary(max) NULL,
    [ImgTR] varbinary(max) NULL,
    [ImgMR] varbinary(max) NULL,
    [ImgBR] varbinary(max) NULL,
    [ImgBC] varbinary(max) NULL,
    [ImgBL] varbinary(max) NULL,
    [ImgML] varbinary(max) NULL,
    [ImgTL] varbinary(max) NULL,
    [ImgTC] varbinary(max) NULL
)
GO

CREATE TABLE [dbo].[GlobalSimulant] (
    [DiamondCode] nvarchar(50) NOT NULL PRIMARY KEY,
    [SimScore] float NULL,
    [DateAdded] datetime NULL
)
GO

-- calibration images the scanners send
CREATE TABLE [dbo].[GlobalCalibration] (
    [CalibrationID] int IDENTITY(1,1) PRIMARY KEY,
    [LocationCode] nvarchar(20) NULL,
    [ScannerSerialNumber] nvarchar(100) NULL,
    [Image] varbinary(max) NULL,
    [DateAdded] datetime NULL
)
GO

-- what the server is asked to pass on: certificates (GNCert), light-performance e-mails (LPEmail), laser warnings
CREATE TABLE [dbo].[GlobalNotice] (
    [NoticeID] int IDENTITY(1,1) PRIMARY KEY,
    [Kind] nvarchar(50) NOT NULL,
    [DiamondCode] nvarchar(50) NULL,
    [LocationCode] nvarchar(20) NULL,
    [Email] nvarchar(200) NULL,
    [Message] nvarchar(max) NULL,
    [DateAdded] datetime NULL
)
GO

-- offline search requests and the stones each one found
CREATE TABLE [dbo].[GlobalSearchRequest] (
    [RequestID] int IDENTITY(1,1) PRIMARY KEY,
    [LocationCode] nvarchar(20) NULL,
    [ScannerSerialNumber] nvarchar(100) NULL,
    [ShapeCatName] nvarchar(100) NULL,
    [Weight] decimal(18, 3) NULL,
    [IsWeightApproximate] bit NULL,
    [Dimension1] decimal(18, 3) NULL,
    [Dimension2] decimal(18, 3) NULL,
    [Depth] decimal(18, 3) NULL,
    [IsMeasurementsApproximate] bit NULL,
    [Color] nvarchar(50) NULL,
    [Clarity] nvarchar(50) NULL,
    [Polish] nvarchar(50) NULL,
    [Symmetry] nvarchar(50) NULL,
    [LabName] nvarchar(100) NULL,
    [LabReportNumber] nvarchar(100) NULL,
    [StorePurchased] nvarchar(200) NULL,
    [ClientName] nvarchar(200) NULL,
    [Comments] nvarchar(500) NULL,
    [GpImage] varbinary(max) NULL,
    [RawImageCorrected] varbinary(max) NULL,
    [NbBlocks8] int NULL,
    [NbNeurons] int NULL,
    [NbDistinct] int NULL,
    [DistinctRays] varbinary(max) NULL,
    [DistinctShadows] varbinary(max) NULL,
    [DateAdded] datetime NULL
)
GO

CREATE TABLE [dbo].[GlobalSearchRequestResult] (
    [RequestID] int NOT NULL,
    [StockNumber] nvarchar(100) NULL,
    [LocationCode] nvarchar(20) NULL,
    [score] int NULL
)
GO
