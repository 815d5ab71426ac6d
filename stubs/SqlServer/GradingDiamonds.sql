-- Stand-in for SQL Server: the lab's GradingDiamonds database, with only what DataManager reads.
CREATE TABLE DiamondOrderLineItemDetail (ControlNumber nvarchar(50) NOT NULL, ShapeName nvarchar(50) NULL)
GO
