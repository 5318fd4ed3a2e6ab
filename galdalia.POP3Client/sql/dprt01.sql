CREATE DATABASE dprt01
GO
USE dprt01
GO
CREATE TABLE mail (
	[id] int IDENTITY(1,1) PRIMARY KEY,
	[From] nvarchar(255) NULL,
	[To] nvarchar(255) NULL,
	[Subject] nvarchar(255) NULL,
	[Source] image NULL,
	[MessageID] nvarchar(255) NULL,
	[size] varchar(50) NULL
)
GO
CREATE TABLE mail_attachment (
	[id] int IDENTITY(1,1) PRIMARY KEY,
	[MailId] int NOT NULL,
	[ContentTransferEncoding] varchar(50) NULL,
	[CharSet] varchar(50) NULL,
	[Name] nvarchar(255) NULL,
	[FileName] nvarchar(255) NULL,
	[ContentDescription] varchar(50) NULL,
	[ContentLocation] varchar(50) NULL,
	[ContentType] varchar(50) NULL,
	[ContentDisposition] varchar(50) NULL,
	[tData] text NULL,
	[bData] image NULL,
	[FilePath] varchar(255) NULL
)
GO
CREATE PROCEDURE mail_exists @size varchar(50), @MessageID nvarchar(255) = NULL AS
SELECT COUNT(*) FROM mail WHERE [size] = @size AND ([MessageID] = @MessageID OR [MessageID] IS NULL AND @MessageID IS NULL);
GO
CREATE PROCEDURE mail_add @From nvarchar(255), @To nvarchar(255), @Subject nvarchar(255), @Source image, @MessageID nvarchar(255), @size varchar(50) AS
INSERT INTO mail ([From], [To], [Subject], [Source], [MessageID], [size]) VALUES (@From, @To, @Subject, @Source, @MessageID, @size);
SELECT SCOPE_IDENTITY();
GO
CREATE PROCEDURE mail_attachment_add @MailId int, @ContentTransferEncoding varchar(50), @CharSet varchar(50), @Name nvarchar(255), @FileName nvarchar(255), @ContentDescription varchar(50), @ContentLocation varchar(50), @ContentType varchar(50), @ContentDisposition varchar(50), @tData text, @bData image, @FilePath varchar(255) AS
INSERT INTO mail_attachment ([MailId], [ContentTransferEncoding], [CharSet], [Name], [FileName], [ContentDescription], [ContentLocation], [ContentType], [ContentDisposition], [tData], [bData], [FilePath])
VALUES (@MailId, @ContentTransferEncoding, @CharSet, @Name, @FileName, @ContentDescription, @ContentLocation, @ContentType, @ContentDisposition, @tData, @bData, @FilePath);
SELECT SCOPE_IDENTITY();
GO
