-- Stand-in for the ERP's company database (SQL Server stand-in, see Program.cs): the tables,
-- views and procedures the program reads and calls, in T-SQL as the stand-in runs it. Each
-- procedure records what it is given, so a run can see what the program sent. Batches are
-- separated by GO. The program creates webCallLogs and IS_SaveCallLog itself.

-- Company settings: one row per key (web service 8000-8009, locks 8010-8013, GUID, WSN*).
CREATE TABLE [dbo].[COMPANY](
    [UID] [int] IDENTITY(1,1) NOT NULL,
    [KEYFIELD] [varchar](20) NOT NULL,
    [SBUFFER] [varchar](2048) NULL DEFAULT (''),
    [DBUFFER] [int] NULL DEFAULT (0),
 CONSTRAINT [PK_COMPANY] PRIMARY KEY CLUSTERED ([KEYFIELD] ASC))
GO
-- Upload sources (WebSiteUpload's list). The ERP has views here; plain tables stand in, a few
-- columns each, so rows put there travel. Group and order-by column counts as the list needs.
CREATE TABLE [dbo].[webDictionary]([Code] [varchar](10) NOT NULL, [Description] [nvarchar](100) NULL)
CREATE TABLE [dbo].[webStatusCodes]([Type] [varchar](2) NOT NULL, [Code] [varchar](10) NOT NULL, [Description] [nvarchar](50) NULL)
CREATE TABLE [dbo].[webCurrency]([Code] [varchar](3) NOT NULL, [Rate] [decimal](18, 6) NULL, [Symbol] [nvarchar](5) NULL)
CREATE TABLE [dbo].[webSalesForce]([Ref] [varchar](20) NOT NULL, [Type] [varchar](1) NOT NULL, [Name] [nvarchar](50) NULL, [password] [varchar](50) NULL)
CREATE TABLE [dbo].[webRepCover]([Ref] [varchar](20) NOT NULL, [Type] [varchar](1) NOT NULL, [Cover] [varchar](20) NOT NULL)
CREATE TABLE [dbo].[webRepAccount]([Ref] [varchar](20) NOT NULL, [Type] [varchar](1) NOT NULL, [Account] [varchar](20) NOT NULL)
CREATE TABLE [dbo].[webCustomer]([Account] [varchar](20) NOT NULL, [Name] [nvarchar](50) NULL, [password] [varchar](50) NULL, [Balance] [money] NULL, [OnHold] [bit] NULL, [Opened] [datetime] NULL)
CREATE TABLE [dbo].[webLineDiscounts]([Account] [varchar](20) NOT NULL, [Season] [varchar](3) NULL, [Discount] [float] NULL)
CREATE TABLE [dbo].[fraFranchisee]([Account] [varchar](20) NOT NULL, [Franchisee] [varchar](20) NOT NULL, [Name] [nvarchar](50) NULL)
CREATE TABLE [dbo].[webSeason]([Season] [varchar](3) NOT NULL, [Description] [nvarchar](50) NULL, [Current] [bit] NULL)
CREATE TABLE [dbo].[webProductGroup]([Season] [varchar](3) NOT NULL, [ProductGroup] [varchar](10) NOT NULL, [Description] [nvarchar](50) NULL)
CREATE TABLE [dbo].[webMajorCaption]([Code] [varchar](10) NOT NULL, [Seq] [smallint] NOT NULL, [Caption] [nvarchar](50) NULL)
CREATE TABLE [dbo].[webMinorCaption]([Code] [varchar](10) NOT NULL, [Seq] [smallint] NOT NULL, [Caption] [nvarchar](50) NULL)
CREATE TABLE [dbo].[webFilters]([Filter] [varchar](10) NOT NULL, [Value] [varchar](20) NOT NULL, [Description] [nvarchar](50) NULL)
CREATE TABLE [dbo].[webStock]([UID] [int] NOT NULL, [Season] [varchar](3) NOT NULL, [Design] [varchar](20) NOT NULL, [Description] [nvarchar](100) NULL, [Price] [money] NULL, [Weight] [float] NULL, [Active] [bit] NULL, [Pack] [tinyint] NULL, [Updated] [datetime] NULL, [StockGuid] [uniqueidentifier] NULL)
CREATE TABLE [dbo].[webCatHeader]([Catalogue] [varchar](10) NOT NULL, [Description] [nvarchar](50) NULL)
CREATE TABLE [dbo].[webCatDetail]([Catalogue] [varchar](10) NOT NULL, [Season] [varchar](3) NOT NULL, [Design] [varchar](20) NOT NULL)
CREATE TABLE [dbo].[webIncList]([List] [varchar](10) NOT NULL, [Season] [varchar](3) NOT NULL, [Design] [varchar](20) NOT NULL)
CREATE TABLE [dbo].[webViewLevels]([Level1] [varchar](10) NOT NULL, [Level2] [varchar](10) NOT NULL, [Level3] [varchar](10) NOT NULL, [Level4] [varchar](10) NOT NULL, [Level5] [varchar](10) NOT NULL, [Level6] [varchar](10) NOT NULL, [Level7] [varchar](10) NOT NULL)
CREATE TABLE [dbo].[webVanStock]([Rep] [varchar](20) NOT NULL, [Season] [varchar](3) NOT NULL, [Design] [varchar](20) NOT NULL, [Quantity] [int] NULL)
CREATE TABLE [dbo].[webPrices]([PriceList] [varchar](10) NOT NULL, [Season] [varchar](3) NOT NULL, [Design] [varchar](20) NOT NULL, [Price] [decimal](18, 2) NULL)
CREATE TABLE [dbo].[webRacks]([Rack] [varchar](5) NOT NULL, [Description] [nvarchar](50) NULL)
CREATE TABLE [dbo].[webPockets2]([Rack] [varchar](5) NOT NULL, [Pocket] [int] NOT NULL, [Season] [varchar](3) NOT NULL, [Design] [varchar](20) NOT NULL, [Facings] [int] NULL)
CREATE TABLE [dbo].[webOpenItems]([Account] [varchar](20) NOT NULL, [Reference] [varchar](20) NOT NULL, [Amount] [money] NULL, [DueDate] [datetime] NULL)
CREATE TABLE [dbo].[webOrders]([OrderNo] [int] NOT NULL, [Account] [varchar](20) NOT NULL, [OrderDate] [datetime] NULL)
CREATE TABLE [dbo].[webOrderConsign]([OrderNo] [int] NOT NULL, [Consignment] [varchar](20) NOT NULL)
CREATE TABLE [dbo].[webOrderLine]([OrderNo] [int] NOT NULL, [Season] [varchar](3) NOT NULL, [Design] [varchar](20) NOT NULL, [Quantity] [int] NULL)
CREATE TABLE [dbo].[webNotes]([UID] [int] IDENTITY(1,1) NOT NULL, [Account] [varchar](20) NOT NULL, [Rep] [varchar](20) NULL, [Notes] [nvarchar](max) NULL, [last_modified] [datetime] NULL)
CREATE TABLE [dbo].[webImages2]([Season] [varchar](3) NOT NULL, [Design] [varchar](20) NOT NULL, [pictureid] [smallint] NOT NULL, [picture] [varbinary](max) NULL, [picdate] [datetime] NULL)
-- Shipments come from a procedure, so one upload goes the procedure way.
CREATE TABLE [dbo].[fraShipments]([Shipment] [varchar](20) NOT NULL, [Franchisee] [varchar](20) NOT NULL, [Season] [varchar](3) NULL, [Design] [varchar](20) NULL, [Quantity] [int] NULL)
-- Van stock transactions: webExtractVanStock hands them out, webRemoveVanStock removes what went.
CREATE TABLE [dbo].[VANSTOCKTRANS]([UID] [int] IDENTITY(1,1) NOT NULL, [Rep] [varchar](20) NOT NULL, [Season] [varchar](3) NOT NULL, [Design] [varchar](20) NOT NULL, [Quantity] [int] NOT NULL, [Extracted] [bit] NOT NULL DEFAULT ((0)))
-- What the load procedures were asked to do, in order.
CREATE TABLE [dbo].[webLoadLog]([UID] [int] IDENTITY(1,1) NOT NULL, [Event] [varchar](30) NOT NULL, [Value] [varchar](100) NULL, [LogDate] [datetime] NOT NULL DEFAULT (getdate()))
GO
CREATE PROCEDURE [dbo].[fraExtractShipments] AS
BEGIN
    SELECT Shipment, Franchisee, Season, Design, Quantity FROM fraShipments ORDER BY Shipment;
END
GO
CREATE PROCEDURE [dbo].[webExtractVanStock] AS
BEGIN
    UPDATE VANSTOCKTRANS SET Extracted = 1 WHERE Extracted = 0;
    SELECT UID, Rep, Season, Design, Quantity FROM VANSTOCKTRANS WHERE Extracted = 1 ORDER BY UID;
END
GO
CREATE PROCEDURE [dbo].[webRemoveVanStock] AS
BEGIN
    DELETE FROM VANSTOCKTRANS WHERE Extracted = 1;
END
GO
CREATE PROCEDURE [dbo].[WebPreLoad] AS
BEGIN
    INSERT INTO webLoadLog(Event) VALUES ('WebPreLoad');
END
GO
CREATE PROCEDURE [dbo].[WebPostLoad] AS
BEGIN
    INSERT INTO webLoadLog(Event) VALUES ('WebPostLoad');
END
GO
CREATE PROCEDURE [dbo].[webNotesComplete](@startUpdate datetime) AS
BEGIN
    INSERT INTO webLoadLog(Event, Value) VALUES ('webNotesComplete', @startUpdate);
END
