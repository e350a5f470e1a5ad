-- Registers Functions.dll with SQL Server. Build it (dotnet build -c Release), copy bin/Release/net48/*.dll
-- to a folder the server can read, and set that folder below; SQL Server loads the package assemblies
-- (ExcelDataReader, Newtonsoft.Json, HtmlAgilityPack, SharpZipLib) from the same folder.
EXEC sp_configure 'clr enabled', 1;
RECONFIGURE;
GO
ALTER DATABASE CURRENT SET TRUSTWORTHY ON;
GO
CREATE ASSEMBLY Functions FROM 'C:\Functions\Functions.dll' WITH PERMISSION_SET = UNSAFE;
GO

CREATE TABLE dbo.parameters (
    name nvarchar(255) NOT NULL PRIMARY KEY,
    id int NOT NULL,
    description nvarchar(max) NULL,
    value nvarchar(max) NULL,
    date_modify datetime NOT NULL DEFAULT GETDATE()
);
GO

CREATE TYPE dbo.[Array] EXTERNAL NAME Functions.[Array];
GO
CREATE TYPE dbo.Array_old EXTERNAL NAME Functions.Array_old;
GO
CREATE AGGREGATE dbo.CountNulls (@Value nvarchar(max), @del nchar(1), @distinct bit, @sort int)
RETURNS nvarchar(max) EXTERNAL NAME Functions.InlineAggr;
GO

CREATE FUNCTION dbo.RowToColumn (@path nvarchar(max), @file nvarchar(max), @delimitator nchar(1), @row int, @xls int)
RETURNS TABLE (pos int, row nvarchar(max))
AS EXTERNAL NAME Functions.DelimitedFileFunctions.RowToColumn;
GO
CREATE FUNCTION dbo.FindFiles (@path nvarchar(max), @filter nvarchar(max), @subdir bit)
RETURNS TABLE (path nvarchar(max), filename nvarchar(255), path_file nvarchar(max), date_create datetime, date_modify datetime)
AS EXTERNAL NAME Functions.FileFinder.FindFiles;
GO
CREATE FUNCTION dbo.FindRowInFile (@path nvarchar(max), @file nvarchar(max), @find nvarchar(max), @pos int,
    @date nvarchar(8), @delimitator nchar(1), @row int, @filter nvarchar(max))
RETURNS TABLE (log int, path nvarchar(max), filename nvarchar(255), path_file nvarchar(max), date_create datetime, date_modify datetime)
AS EXTERNAL NAME Functions.LineFinder.FindRowInFile;
GO
CREATE FUNCTION dbo.GetFreeSpace (@driver nvarchar(10))
RETURNS float
AS EXTERNAL NAME Functions.DiskSpaceInfo.GetFreeSpace;
GO
CREATE FUNCTION dbo.INFORMATION_SCHEMA_COLUMNS (@db nvarchar(255))
RETURNS TABLE (TABLE_SCHEMA nvarchar(255), TABLE_NAME nvarchar(255), SCHEMA_TABLE nvarchar(255), COLUMN_NAME nvarchar(255), ORDINAL_POSITION int)
AS EXTERNAL NAME Functions.InformationSchemaReader.INFORMATION_SCHEMA_COLUMNS;
GO
CREATE FUNCTION dbo.JsonXml (@json nvarchar(max))
RETURNS nvarchar(max)
AS EXTERNAL NAME Functions.JsonXmlConverter.JsonXml;
GO
CREATE FUNCTION dbo.XmlJson (@xml nvarchar(max))
RETURNS nvarchar(max)
AS EXTERNAL NAME Functions.JsonXmlConverter.XmlJson;
GO
CREATE FUNCTION dbo.SendMail (@smtpserver nvarchar(255), @user nvarchar(255), @pass nvarchar(255), @port int, @EnableSsl bit,
    @from nvarchar(255), @to nvarchar(max), @cc nvarchar(max), @subject nvarchar(max), @body nvarchar(max), @attachment nvarchar(max))
RETURNS int
AS EXTERNAL NAME Functions.MailSender.SendMail;
GO
CREATE FUNCTION dbo.DownloadFromNetwork (@domain nvarchar(255), @user nvarchar(255), @pass nvarchar(255), @url nvarchar(max),
    @path nvarchar(max), @file nvarchar(255))
RETURNS int
AS EXTERNAL NAME Functions.NetworkFileDownloader.DownloadFromNetwork;
GO
