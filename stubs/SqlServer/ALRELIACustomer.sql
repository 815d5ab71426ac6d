-- Stand-in for SQL Server: the ALRELIACustomer database, with only the customer and country tables ImportManager reads.
CREATE TABLE Customer ([No.] nvarchar(20) NOT NULL PRIMARY KEY, Name nvarchar(100) NULL, Address nvarchar(100) NULL,
  [Address 2] nvarchar(100) NULL, City nvarchar(50) NULL, State nvarchar(30) NULL, [ZIP Code] nvarchar(20) NULL,
  [Country Code] nvarchar(10) NULL, [Phone No.] nvarchar(30) NULL, [E-Mail] nvarchar(100) NULL)
GO
CREATE TABLE Countries (CountryCode nvarchar(10) NOT NULL PRIMARY KEY, CountryName nvarchar(50) NOT NULL)
GO
