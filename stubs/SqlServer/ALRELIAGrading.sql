-- Stand-in for SQL Server: the lab's ALRELIAGrading database (run after Procedures.sql), with only what DataManager.ShapesAndStates/.GlobalDownload and
-- ImportManager use; lv_sta_GIAinfo is a view there, a table here. g8_lv_om_AddItemComments stores a comment in lv_om_ItemComments.
CREATE TABLE lv_sta_LabItemState (ControlNumber nvarchar(50) NOT NULL, FendevoFileURL nvarchar(260) NULL)
GO
CREATE TABLE lv_sec_LabUser (LabUserId int NOT NULL PRIMARY KEY, WindowsLogonName nvarchar(100) NOT NULL)
GO
CREATE TABLE lv_om_ItemComments (LabUserId int NOT NULL, ControlNumber nvarchar(50) NOT NULL, Comment nvarchar(1000) NULL, DateAdded datetime NOT NULL)
GO
CREATE TABLE lv_sta_GIAinfo (ReportNumber nvarchar(50) NOT NULL, ReportLab nvarchar(50) NULL, Shape nvarchar(50) NULL,
  Length_Max decimal(18,2) NULL, Width_Min decimal(18,2) NULL, Depth decimal(18,2) NULL, Weight decimal(18,3) NULL)
GO
INSERT INTO StandInProcedures (Name, Body) VALUES ('g8_lv_om_AddItemComments',
  'INSERT INTO lv_om_ItemComments (LabUserId, ControlNumber, Comment, DateAdded) VALUES (@LabUserId, @ControlNumber, @Comment, getdate())')
GO
