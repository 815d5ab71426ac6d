-- Stand-in for SQL Server: the table in which each database of the stand-in keeps its stored procedures.
-- A procedure is one parametrised T-SQL statement, run with the parameters of the call (CommandType.StoredProcedure).
CREATE TABLE StandInProcedures (Name nvarchar(128) NOT NULL PRIMARY KEY, Body nvarchar(4000) NOT NULL)
GO
