-- Fendevo: the local database of a site. SQL Server DDL, batches separated by GO.
-- Standard edition: Fendevo.sdf (SQL Server Compact); other editions: the SQL Server database "Fendevo".
-- Tables and columns are those that ALRELIA.GP.Logic reads and writes; the lookups hold their starting rows.

CREATE TABLE [dbo].[Fendevos] (
    [StoneID] int NULL,
    [LocationCode] nvarchar(20) NOT NULL,
    [DiamondCode] nvarchar(50) NOT NULL,
    [StoneNumber] nvarchar(100) NULL,
    [GemType] nvarchar(50) NULL DEFAULT ('Diamond'),
    [IsActive] bit NOT NULL DEFAULT (1),
    [ShapeName] nvarchar(100) NULL,
    [ShapeCategoryName] nvarchar(100) NULL,
    [Weight] decimal(18, 3) NULL,
    [Dimension1] decimal(18, 3) NULL,
    [Dimension2] decimal(18, 3) NULL,
    [Depth] decimal(18, 3) NULL,
    [Color] nvarchar(50) NULL,
    [Clarity] nvarchar(50) NULL,
    [DateCreated] datetime NULL DEFAULT (getdate()),
    [CreatedBy] nvarchar(100) NULL,
    [MachineName] nvarchar(100) NULL,
    [ScannerSerialNumber] nvarchar(100) NULL,
    [DateModified] datetime NULL,
    [ModifiedBy] nvarchar(100) NULL,
    [Registered] bit NOT NULL DEFAULT (0),
    [RegisteredOn] datetime NULL,
    [Transferred] bit NOT NULL DEFAULT (0),
    [TransferredOn] datetime NULL,
    [CertPrintedOn] datetime NULL,
    [Comments] nvarchar(500) NULL,
    [Image] varbinary(max) NULL,
    [FrimwareVersion] nvarchar(50) NULL,
    [Deleted] bit NOT NULL DEFAULT (0),
    [DeletedOn] datetime NULL,
    [DeletedBy] nvarchar(100) NULL,
    [DeletionSent] bit NOT NULL DEFAULT (0),
    [DeletionSentOn] datetime NULL,
    [LostOrStolen] bit NOT NULL DEFAULT (0),
    [LabGrown] bit NOT NULL DEFAULT (0),
    [TotalPix] int NULL,
    [NbNeurons] int NULL,
    [NbDistinct] int NULL,
    [DistinctRays] varbinary(max) NULL,
    [DistinctShadows] varbinary(max) NULL,
    [NbBlocks8] int NULL,
    [DistinctAngles] varbinary(max) NULL,
    [Image2] varbinary(max) NULL,
    [TotalPix2] int NULL,
    [NbNeurons2] int NULL,
    [NbDistinct2] int NULL,
    [DistinctRays2] varbinary(max) NULL,
    [DistinctShadows2] varbinary(max) NULL,
    [NbBlocks82] int NULL,
    [DistinctAngles2] varbinary(max) NULL,
    [LotNumber] nvarchar(100) NULL,
    [RoughId] nvarchar(100) NULL,
    [RoughWeight] decimal(18, 3) NULL,
    [ReportNumber] nvarchar(100) NULL,
    [ReportLab] nvarchar(100) NULL,
    [LaserLevel] int NULL,
    [LaserPower] int NULL,
    [CaptureMode] nvarchar(20) NULL,
    [PolishedDate] datetime NULL,
    [SecPhoto] varbinary(max) NULL,
    [BrillianceImage] varbinary(max) NULL
)
GO

-- what the fingerprint search reads
CREATE VIEW [dbo].[FendevosView] AS
SELECT [StoneNumber], [LocationCode], [ShapeCategoryName], [Weight], [Dimension1], [Dimension2], [Depth],
    [NbNeurons], [NbDistinct], [NbBlocks8], [DistinctRays], [DistinctShadows], [LostOrStolen], [Deleted], [DateCreated]
FROM [dbo].[Fendevos]
GO

CREATE TABLE [dbo].[Verifications] (
    [VerificationID] int IDENTITY(1,1) PRIMARY KEY,
    [StoneNumber] nvarchar(100) NULL,
    [LocationCode] nvarchar(20) NULL,
    [VerifiedOn] datetime NULL,
    [VerifiedBy] nvarchar(100) NULL,
    [VerifyPerc] int NULL,
    [VerifyResult] nvarchar(50) NULL,
    [MachineName] nvarchar(100) NULL,
    [VerifyImage] varbinary(max) NULL,
    [VerifyImage180] varbinary(max) NULL,
    [Comments] nvarchar(500) NULL
)
GO

CREATE TABLE [dbo].[LightPerformance] (
    [RecordID] int IDENTITY(1,1) PRIMARY KEY,
    [StoneNumber] nvarchar(100) NULL,
    [DiamondCode] nvarchar(50) NULL,
    [ShapeName] nvarchar(100) NULL,
    [Weight] decimal(18, 3) NULL,
    [DateCreated] datetime NULL,
    [CreatedBy] nvarchar(100) NULL,
    [DeviceName] nvarchar(100) NULL,
    [LaserLevel] int NULL,
    [TotalNumSpots] int NULL,
    [TotalBrightness] int NULL,
    [RotationalSymScore] decimal(18, 4) NULL,
    [ImgCENTER] varbinary(max) NULL,
    [ImgTR] varbinary(max) NULL,
    [ImgMR] varbinary(max) NULL,
    [ImgBR] varbinary(max) NULL,
    [ImgBC] varbinary(max) NULL,
    [ImgBL] varbinary(max) NULL,
    [ImgML] varbinary(max) NULL,
    [ImgTL] varbinary(max) NULL,
    [ImgTC] varbinary(max) NULL,
    [Mounted] bit NULL,
    [Printed] bit NULL,
    [LP_BrillGrade] nvarchar(50) NULL,
    [LP_OptSymGrade] nvarchar(50) NULL,
    [LP_ScintillationGrade] nvarchar(50) NULL,
    [LP_TotalLightReturn] nvarchar(50) NULL,
    [LP_TotalScintillationScore] nvarchar(50) NULL,
    [LP_TotalSymScore] nvarchar(50) NULL
)
GO

CREATE TABLE [dbo].[registrations] (
    [regID] int IDENTITY(1,1) PRIMARY KEY,
    [LocationCode] nvarchar(20) NULL,
    [RegisteredBy] nvarchar(100) NULL,
    [DiamondCode] nvarchar(50) NULL,
    [Shape] nvarchar(100) NULL,
    [Weight] decimal(18, 2) NULL,
    [Dim1] decimal(18, 2) NULL,
    [Dim2] decimal(18, 2) NULL,
    [Depth] decimal(18, 2) NULL,
    [CertNumber] nvarchar(100) NULL,
    [RefNumber] nvarchar(100) NULL,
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
    [DateAdded] datetime NULL,
    [Workstation] nvarchar(100) NULL,
    [PDFFileContent] varbinary(max) NULL,
    [PDFFileName] nvarchar(260) NULL
)
GO

CREATE TABLE [dbo].[Repairs] (
    [JobID] nvarchar(100) NULL,
    [GPID] nvarchar(50) NULL,
    [Notes] nvarchar(500) NULL
)
GO

CREATE TABLE [dbo].[SimulantInfo] (
    [StoneNumber] nvarchar(100) NULL,
    [SimScore] float NULL,
    [LaserPower] int NULL,
    [GPSerialNumber] nvarchar(100) NULL,
    [Workstation] nvarchar(100) NULL,
    [DateAdded] datetime NULL DEFAULT (getdate())
)
GO

-- results of a server search (LiveSearch2), read by DataManager.getHighest20SearchResult
CREATE TABLE [dbo].[SearchResult] (
    [SearchID] int NOT NULL,
    [StoneNumber] nvarchar(100) NULL,
    [LocationCode] nvarchar(20) NULL,
    [DateCreated] datetime NULL,
    [ShapeCat] nvarchar(100) NULL,
    [Weight] decimal(18, 3) NULL,
    [Dim1] decimal(18, 3) NULL,
    [Dim2] decimal(18, 3) NULL,
    [Depth] decimal(18, 3) NULL,
    [LostOrstolen] bit NULL,
    [score] int NULL
)
GO

CREATE TABLE [dbo].[Packages] (
    [PackageID] int IDENTITY(1,1) PRIMARY KEY,
    [LocationCode] nvarchar(20) NULL,
    [NumberOfRecords] int NULL,
    [Status] int NULL,
    [CreatedBy] nvarchar(100) NULL,
    [Notes] nvarchar(max) NULL
)
GO

CREATE TABLE [dbo].[Users] (
    [LoginName] nvarchar(100) NOT NULL PRIMARY KEY,
    [FullName] nvarchar(200) NOT NULL DEFAULT (''),
    [Password] nvarchar(100) NOT NULL DEFAULT (''),
    [IsWindows] bit NOT NULL DEFAULT (0),
    [IsActive] bit NOT NULL DEFAULT (1),
    [UserLevelCode] nvarchar(50) NOT NULL
)
GO

CREATE TABLE [dbo].[UserLevels] (
    [UserLevelCode] nvarchar(50) NOT NULL PRIMARY KEY,
    [CanCapture] bit NOT NULL
)
GO

CREATE TABLE [dbo].[Thresholds] (
    [ShapeCategoryName] nvarchar(100) NOT NULL PRIMARY KEY,
    [MatchThresholdOne2One] int NOT NULL,
    [MatchThresholdOne2Many] int NOT NULL,
    [InconclusiveThresholdOne2One] int NOT NULL,
    [InconclusiveThresholdOne2Many] int NOT NULL
)
GO

CREATE TABLE [dbo].[AdminSettings] (
    [Key] nvarchar(100) NOT NULL PRIMARY KEY,
    [Value] nvarchar(500) NULL
)
GO

-- one row for each shape code of the stock systems (ShapeMapping); LabelShapeMapping is the shape's code on labels
CREATE TABLE [dbo].[Shapes] (
    [ShapeName] nvarchar(100) NOT NULL,
    [ShapeCategoryName] nvarchar(100) NOT NULL,
    [ShapeMapping] nvarchar(50) NULL,
    [LabelShapeMapping] nvarchar(50) NULL,
    [IsActive] bit NOT NULL DEFAULT (1)
)
GO

CREATE TABLE [dbo].[def_Countries] (
    [CountryName] nvarchar(100) NOT NULL PRIMARY KEY
)
GO

CREATE TABLE [dbo].[def_States] (
    [StateName] nvarchar(100) NOT NULL,
    [StateAbrv] nvarchar(10) NOT NULL,
    [CountryName] nvarchar(100) NOT NULL
)
GO

CREATE TABLE [dbo].[def_BarcodeLookup] (
    [BarcodeNum] nvarchar(50) NOT NULL PRIMARY KEY,
    [GroupCode] nvarchar(50) NOT NULL
)
GO

CREATE TABLE [dbo].[ZipcodeData] (
    [Zipcode] int NOT NULL,
    [State] nvarchar(100) NOT NULL,
    [City] nvarchar(100) NOT NULL
)
GO

INSERT INTO [dbo].[UserLevels] ([UserLevelCode], [CanCapture]) VALUES ('Admin', 1)
GO

INSERT INTO [dbo].[AdminSettings] ([Key], [Value]) VALUES
    ('ListAllMatch', 'False'),
    ('ListAllMatchOnVerifyDetails', 'False')
GO

INSERT INTO [dbo].[Thresholds] ([ShapeCategoryName], [MatchThresholdOne2One], [MatchThresholdOne2Many], [InconclusiveThresholdOne2One], [InconclusiveThresholdOne2Many]) VALUES
    ('Round', 60, 60, 40, 40),
    ('Princess', 60, 60, 40, 40),
    ('Cushion', 60, 60, 40, 40),
    ('Square', 60, 60, 40, 40),
    ('Other', 60, 60, 40, 40)
GO

INSERT INTO [dbo].[Shapes] ([ShapeName], [ShapeCategoryName], [ShapeMapping], [LabelShapeMapping], [IsActive]) VALUES
    ('Round Brilliant', 'Round', 'RB', 'RB', 1),
    ('Round Brilliant', 'Round', 'BR', 'RB', 1),
    ('Round Brilliant', 'Round', 'RD', 'RB', 1),
    ('Round Brilliant', 'Round', 'RBC', 'RB', 1),
    ('Round', 'Round', 'ROUND', 'RD', 1),
    ('Princess', 'Princess', 'PR', 'PR', 1),
    ('Princess', 'Princess', 'PI', 'PR', 1),
    ('Princess', 'Princess', 'PX', 'PR', 1),
    ('Princess', 'Princess', 'SMB', 'PR', 1),
    ('Cushion', 'Cushion', 'CU', 'CU', 1),
    ('Asscher', 'Square', 'AS', 'AS', 1),
    ('Asscher', 'Square', 'RAS', 'AS', 1),
    ('Asscher', 'Square', 'SEM', 'AS', 1),
    ('SQ. EMERALD', 'Square', 'SE', 'SE', 1),
    ('Emerald', 'Other', 'EM', 'EM', 1),
    ('Emerald', 'Other', 'EC', 'EM', 1),
    ('Oval', 'Other', 'OV', 'OV', 1),
    ('Pear', 'Other', 'PS', 'PS', 1),
    ('Marquise', 'Other', 'MQ', 'MQ', 1),
    ('Heart', 'Other', 'HS', 'HS', 1),
    ('Triangle', 'Other', 'TR', 'TR', 1),
    ('Triangle', 'Other', 'TRIARC', 'TR', 1),
    ('Firemark', 'Other', 'FM', 'FM', 1)
GO

INSERT INTO [dbo].[def_Countries] ([CountryName]) VALUES
    ('Australia'), ('Austria'), ('Belgium'), ('Brazil'), ('Canada'), ('China'), ('France'), ('Germany'), ('Hong Kong'),
    ('India'), ('Israel'), ('Italy'), ('Japan'), ('Mexico'), ('Netherlands'), ('Russia'), ('Singapore'),
    ('South Africa'), ('Spain'), ('Switzerland'), ('Thailand'), ('United Arab Emirates'), ('United Kingdom'),
    ('United States')
GO

INSERT INTO [dbo].[def_States] ([StateName], [StateAbrv], [CountryName]) VALUES
    ('Alabama', 'AL', 'United States'), ('Alaska', 'AK', 'United States'), ('Arizona', 'AZ', 'United States'),
    ('Arkansas', 'AR', 'United States'), ('California', 'CA', 'United States'), ('Colorado', 'CO', 'United States'),
    ('Connecticut', 'CT', 'United States'), ('Delaware', 'DE', 'United States'),
    ('District of Columbia', 'DC', 'United States'), ('Florida', 'FL', 'United States'),
    ('Georgia', 'GA', 'United States'), ('Hawaii', 'HI', 'United States'), ('Idaho', 'ID', 'United States'),
    ('Illinois', 'IL', 'United States'), ('Indiana', 'IN', 'United States'), ('Iowa', 'IA', 'United States'),
    ('Kansas', 'KS', 'United States'), ('Kentucky', 'KY', 'United States'), ('Louisiana', 'LA', 'United States'),
    ('Maine', 'ME', 'United States'), ('Maryland', 'MD', 'United States'), ('Massachusetts', 'MA', 'United States'),
    ('Michigan', 'MI', 'United States'), ('Minnesota', 'MN', 'United States'), ('Mississippi', 'MS', 'United States'),
    ('Missouri', 'MO', 'United States'), ('Montana', 'MT', 'United States'), ('Nebraska', 'NE', 'United States'),
    ('Nevada', 'NV', 'United States'), ('New Hampshire', 'NH', 'United States'), ('New Jersey', 'NJ', 'United States'),
    ('New Mexico', 'NM', 'United States'), ('New York', 'NY', 'United States'),
    ('North Carolina', 'NC', 'United States'), ('North Dakota', 'ND', 'United States'), ('Ohio', 'OH', 'United States'),
    ('Oklahoma', 'OK', 'United States'), ('Oregon', 'OR', 'United States'), ('Pennsylvania', 'PA', 'United States'),
    ('Rhode Island', 'RI', 'United States'), ('South Carolina', 'SC', 'United States'),
    ('South Dakota', 'SD', 'United States'), ('Tennessee', 'TN', 'United States'), ('Texas', 'TX', 'United States'),
    ('Utah', 'UT', 'United States'), ('Vermont', 'VT', 'United States'), ('Virginia', 'VA', 'United States'),
    ('Washington', 'WA', 'United States'), ('West Virginia', 'WV', 'United States'),
    ('Wisconsin', 'WI', 'United States'), ('Wyoming', 'WY', 'United States'),
    ('Alberta', 'AB', 'Canada'), ('British Columbia', 'BC', 'Canada'), ('Manitoba', 'MB', 'Canada'),
    ('New Brunswick', 'NB', 'Canada'), ('Newfoundland and Labrador', 'NL', 'Canada'), ('Nova Scotia', 'NS', 'Canada'),
    ('Ontario', 'ON', 'Canada'), ('Prince Edward Island', 'PE', 'Canada'), ('Quebec', 'QC', 'Canada'),
    ('Saskatchewan', 'SK', 'Canada'), ('Northwest Territories', 'NT', 'Canada'), ('Nunavut', 'NU', 'Canada'),
    ('Yukon', 'YT', 'Canada')
GO
