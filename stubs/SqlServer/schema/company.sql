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
GO
-- Download targets (WebSiteDownLoad, TalveRaOrderLoader, ProcessDataCustomers). The ERP's own
-- procedures stand in as plain ones that record what they are given.
CREATE TABLE [dbo].[CUSTOMER](
    [UID] [int] IDENTITY(1,1) NOT NULL,
    [VERSION] [int] NOT NULL DEFAULT ((0)),
    [ACCOUNT] [varchar](50) NOT NULL DEFAULT (''),
    [DATEOPEN] [datetime] NULL,
    [NAME] [varchar](50) NOT NULL DEFAULT (''),
    [ADDRESS1] [varchar](50) NOT NULL DEFAULT (''),
    [ADDRESS2] [varchar](50) NOT NULL DEFAULT (''),
    [ADDRESS3] [varchar](50) NOT NULL DEFAULT (''),
    [ADDRESS4] [varchar](50) NOT NULL DEFAULT (''),
    [ADDRESS5] [varchar](50) NOT NULL DEFAULT (''),
    [POST_ZIP] [varchar](50) NOT NULL DEFAULT (''),
    [SHIPADD1] [varchar](50) NOT NULL DEFAULT (''),
    [SHIPADD2] [varchar](50) NOT NULL DEFAULT (''),
    [SHIPADD3] [varchar](50) NOT NULL DEFAULT (''),
    [SHIPADD4] [varchar](50) NOT NULL DEFAULT (''),
    [SHIPADD5] [varchar](50) NOT NULL DEFAULT (''),
    [SHIPADD6] [varchar](50) NOT NULL DEFAULT (''),
    [SHIPPOST] [varchar](50) NOT NULL DEFAULT (''),
    [CONTACT] [varchar](50) NOT NULL DEFAULT (''),
    [PHONE] [varchar](50) NOT NULL DEFAULT (''),
    [FAX] [varchar](50) NOT NULL DEFAULT (''),
    [EMAIL] [varchar](50) NOT NULL DEFAULT (''),
    [SORTCODE] [varchar](50) NOT NULL DEFAULT (''),
    [DESPMETH] [varchar](50) NOT NULL DEFAULT (''),
    [SALESF_1] [varchar](50) NOT NULL DEFAULT (''),
    [SALESF1T] [varchar](50) NOT NULL DEFAULT (''),
    [SALESF1L] [varchar](50) NOT NULL DEFAULT (''),
    [SALESF_2] [varchar](50) NOT NULL DEFAULT (''),
    [SALESF2T] [varchar](50) NOT NULL DEFAULT (''),
    [SALESF2L] [varchar](50) NOT NULL DEFAULT (''),
    [SALESF_3] [varchar](50) NOT NULL DEFAULT (''),
    [SALESF3T] [varchar](50) NOT NULL DEFAULT (''),
    [SALESF3L] [varchar](50) NOT NULL DEFAULT (''),
    [H_OFFICE] [varchar](50) NOT NULL DEFAULT (''),
    [INV_TO] [varchar](50) NOT NULL DEFAULT (''),
    [HO_REST] [bit] NOT NULL DEFAULT ((0)),
    [SUBSTYPE] [smallint] NOT NULL DEFAULT ((0)),
    [ON_HOLD] [bit] NOT NULL DEFAULT ((0)),
    [HOLDFLAG] [int] NOT NULL DEFAULT ((0)),
    [CREDITLM] [int] NOT NULL DEFAULT ((0)),
    [NEED_PO] [smallint] NOT NULL DEFAULT ((0)),
    [TRADEDIS] [varchar](50) NOT NULL DEFAULT (''),
    [CASH_DIS] [varchar](50) NOT NULL DEFAULT (''),
    [RETRODIS] [varchar](50) NOT NULL DEFAULT (''),
    [ALT_RETS] [varchar](50) NOT NULL DEFAULT (''),
    [BUYGROUP] [varchar](50) NOT NULL DEFAULT (''),
    [BUY_REF] [varchar](50) NOT NULL DEFAULT (''),
    [ALTPRICE] [smallint] NOT NULL DEFAULT ((0)),
    [INACTIVE] [bit] NOT NULL DEFAULT ((0)),
    [SUSP_LO] [bit] NOT NULL DEFAULT ((0)),
    [SUSP_PD] [bit] NOT NULL DEFAULT ((0)),
    [TAXNUMB] [varchar](50) NOT NULL DEFAULT (''),
    [TAXCODE1] [varchar](50) NOT NULL DEFAULT (''),
    [TAXCODE2] [varchar](50) NOT NULL DEFAULT (''),
    [TAXCODE3] [varchar](50) NOT NULL DEFAULT (''),
    [WRAPPED] [bit] NOT NULL DEFAULT ((0)),
    [ANALCODE] [varchar](50) NOT NULL DEFAULT (''),
    [LAST_BAL] [int] NOT NULL DEFAULT ((0)),
    [BAL_DATE] [datetime] NULL,
    [PASSWORD] [varchar](50) NOT NULL DEFAULT (''),
    [USERDATA] [varchar](50) NOT NULL DEFAULT (''),
    [IMPORT] [bit] NOT NULL DEFAULT ((0)),
    [NOTES] [varchar](2000) NOT NULL DEFAULT (''),
    [CURRCODE] [varchar](50) NOT NULL DEFAULT (''),
    [MOD_DATE] [datetime] NULL,
    [MOD_BY] [varchar](50) NOT NULL DEFAULT (''),
    [PDONLY] [bit] NOT NULL DEFAULT ((0)),
    [USEDESINV] [bit] NOT NULL DEFAULT ((0)),
    [DEFSPECINST] [varchar](2000) NOT NULL DEFAULT (''),
    [NOSUBS] [bit] NOT NULL DEFAULT ((0)),
    [EDI_LOCS] [varchar](50) NOT NULL DEFAULT (''),
    [PRTUNSERV] [bit] NOT NULL DEFAULT ((0)),
    [SERVICEGROUP] [varchar](50) NOT NULL DEFAULT (''),
    [WAREHSE] [smallint] NOT NULL DEFAULT ((0)),
    [BARCODEID] [int] NOT NULL DEFAULT ((0)),
    [CANALYSIS_REF] [varchar](50) NOT NULL DEFAULT (''),
    [EXCLGRP] [varchar](50) NOT NULL DEFAULT (''),
    [MINSERVDAYS] [smallint] NOT NULL DEFAULT ((0)),
    [CONWARE] [smallint] NOT NULL DEFAULT ((0)),
    [LICREGION] [varchar](50) NOT NULL DEFAULT (''),
    [NOROYALTY] [bit] NOT NULL DEFAULT ((0)),
    [INTRASTATCODE] [varchar](50) NOT NULL DEFAULT (''),
    [ACCOUNTNOTE] [varchar](2000) NOT NULL DEFAULT (''),
    [GLCODE] [varchar](50) NOT NULL DEFAULT (''),
    [INCLIST] [varchar](50) NOT NULL DEFAULT (''),
    [NOCOMBINE] [bit] NOT NULL DEFAULT ((0)),
    [AVETURNRATE] [int] NOT NULL DEFAULT ((0)),
    [ALLOWAUTOTICKET] [bit] NOT NULL DEFAULT ((0)),
    [ACCCLOSED] [bit] NOT NULL DEFAULT ((0)),
    [ACCCLOSEDDATE] [datetime] NULL,
    [NOHOPRICE] [bit] NOT NULL DEFAULT ((0)),
    [ASSOCACC] [varchar](50) NOT NULL DEFAULT (''),
    [BACKORD] [bit] NOT NULL DEFAULT ((0)),
    [MAXUNITS] [smallint] NOT NULL DEFAULT ((0)),
    [TKTPLAN] [bit] NOT NULL DEFAULT ((0)),
    [EXPORT_TO] [varchar](50) NOT NULL DEFAULT (''),
    [AREA] [varchar](50) NOT NULL DEFAULT (''),
    [GRADE] [varchar](50) NOT NULL DEFAULT (''),
    [NOBACKLOG] [bit] NOT NULL DEFAULT ((0)),
    [TRG1] [varchar](50) NOT NULL DEFAULT (''),
    [TRG2] [varchar](50) NOT NULL DEFAULT (''),
    [TRG3] [varchar](50) NOT NULL DEFAULT (''),
    [TRG4] [varchar](50) NOT NULL DEFAULT (''),
    [REPLENGRADE] [smallint] NOT NULL DEFAULT ((0)),
    [WEBSTATE] [smallint] NOT NULL DEFAULT ((0)),
    [EXPORTSYS] [smallint] NOT NULL DEFAULT ((0)),
    [CUSTCODE] [varchar](50) NOT NULL DEFAULT (''),
    [BRANCHNO] [varchar](50) NOT NULL DEFAULT (''),
    [TICKETQTY] [smallint] NOT NULL DEFAULT ((0)),
    [ACCEMAIL] [bit] NOT NULL DEFAULT ((0)),
    [EMAILINVOICE] [varchar](50) NOT NULL DEFAULT (''),
    [CONSOLINV] [bit] NOT NULL DEFAULT ((0)),
    [ARCNTTYPE] [varchar](50) NOT NULL DEFAULT (''),
    [ARCONSIGN] [bit] NOT NULL DEFAULT ((0)),
    [SEASREPLENGRADE] [smallint] NOT NULL DEFAULT ((0)),
    [CMSCHEME] [varchar](50) NOT NULL DEFAULT (''),
    [BULKORDER] [bit] NOT NULL DEFAULT ((0)),
    [NOARFORECAST] [bit] NOT NULL DEFAULT ((0)),
    [ORDERAUTH] [bit] NOT NULL DEFAULT ((0)),
    [NOINVPRT] [bit] NOT NULL DEFAULT ((0)),
    [INVATCONF] [bit] NOT NULL DEFAULT ((0)),
    [INVCOPIES] [smallint] NOT NULL DEFAULT ((0)),
    [NOCRDPRT] [bit] NOT NULL DEFAULT ((0)),
    [CRDCOPIES] [smallint] NOT NULL DEFAULT ((0)),
    [BLANKETPO] [varchar](50) NOT NULL DEFAULT (''),
    [BLANKETPODATE] [datetime] NULL,
    [COUNTRY] [varchar](50) NOT NULL DEFAULT (''),
    [SHIPCOUNTRY] [varchar](50) NOT NULL DEFAULT (''),
    [ACCHOLD] [bit] NOT NULL DEFAULT ((0)),
    [PASSDAYS] [smallint] NOT NULL DEFAULT ((0)),
    [ARCONTACT] [varchar](50) NOT NULL DEFAULT (''),
    [BROKER] [smallint] NOT NULL DEFAULT ((0)),
    [FOB] [bit] NOT NULL DEFAULT ((0)),
    [REQLOTICKETS] [bit] NOT NULL DEFAULT ((0)),
    [CRHAND] [int] NOT NULL DEFAULT ((0)),
    [CRHANDSEAS] [int] NOT NULL DEFAULT ((0)),
    [WEBDESIGNORDER] [int] NOT NULL DEFAULT ((0)),
    [WEBTICKETORDER] [int] NOT NULL DEFAULT ((0)),
    [REJECTTICKETCNT] [int] NOT NULL DEFAULT ((0)),
    [WEBSITE] [varchar](50) NULL)
CREATE TABLE [dbo].[SFORHEAD]([UID] [int] IDENTITY(1,1) NOT NULL, [REF] [varchar](20) NOT NULL, [SF_TYPE] [varchar](1) NOT NULL, [LEVELNUM] [int] NOT NULL DEFAULT ((1)), [NAME] [varchar](50) NOT NULL DEFAULT (''), [PASSWORD] [varchar](50) NOT NULL DEFAULT (''))
CREATE TABLE [dbo].[WEBORDERSIGNATURE]([EXTORDERNUM] [varchar](20) NOT NULL, [ORD_DATE] [datetime] NOT NULL, [ACCOUNT] [varchar](20) NOT NULL, [MOD_BY] [varchar](20) NULL, [MOD_DATE] [datetime] NULL, [SIGNATURE] [image] NULL, [NAME] [varchar](100) NULL)
-- Stock movements; the program adds TRGuid itself when IS_UpdateStock takes it.
CREATE TABLE [dbo].[WEBUpdateStockAudit]([UID] [int] IDENTITY(1,1) NOT NULL, [Season] [varchar](3) NOT NULL, [Design] [varchar](20) NOT NULL, [Warehouse] [int] NULL, [Location] [varchar](20) NULL, [Quantity] [int] NULL, [LogDate] [datetime] NULL, [RecType] [varchar](10) NULL)
CREATE TABLE [dbo].[webChanges]([UID] [int] IDENTITY(1,1) NOT NULL, [Type] [int] NOT NULL, [Code] [varchar](50) NULL, [Value] [nvarchar](max) NULL, [Code2] [varchar](50) NULL, [Code3] [varchar](50) NULL, [User] [varchar](50) NULL, [WebChangeDate] [datetime] NULL)
CREATE TABLE [dbo].[webEvents]([UID] [int] IDENTITY(1,1) NOT NULL, [LogDate] [varchar](30) NULL, [EventArea] [int] NULL, [EventType] [int] NULL, [OrderID] [int] NULL, [RepType] [varchar](1) NULL, [Rep] [varchar](20) NULL, [Account] [varchar](20) NULL, [Message] [nvarchar](max) NULL)
CREATE TABLE [dbo].[webRepLogs]([UID] [int] IDENTITY(1,1) NOT NULL, [LogDate] [varchar](30) NULL, [RepType] [varchar](1) NULL, [Rep] [varchar](20) NULL, [RecType] [int] NULL, [RecID] [int] NULL, [EventDate] [varchar](30) NULL, [Value1] [decimal](18, 4) NULL, [Value2] [decimal](18, 4) NULL, [Notes] [nvarchar](max) NULL)
CREATE TABLE [dbo].[webShopSales]([UID] [int] IDENTITY(1,1) NOT NULL, [Ref] [varchar](20) NULL, [InvoiceNo] [varchar](20) NULL, [Account] [varchar](20) NULL, [Season] [varchar](3) NULL, [Design] [varchar](20) NULL, [SalesDate] [varchar](30) NULL, [QuantitySold] [int] NULL, [UValue] [decimal](18, 4) NULL, [URetail] [decimal](18, 4) NULL, [FranQuantitySold] [int] NULL)
CREATE TABLE [dbo].[webNotesReceived]([UID] [int] IDENTITY(1,1) NOT NULL, [Account] [varchar](20) NULL, [CreateDate] [varchar](30) NULL, [GUID] [varchar](40) NULL, [Rep] [varchar](20) NULL, [RepType] [varchar](1) NULL, [last_modified] [varchar](30) NULL, [is_deleted] [varchar](5) NULL, [Notes] [varbinary](max) NULL)
-- A generic data set (GE<name> downloads go into webData<name>).
CREATE TABLE [dbo].[webDataVisits]([UID] [int] IDENTITY(1,1) NOT NULL, [Account] [varchar](20) NOT NULL, [VisitDate] [datetime] NULL, [Rating] [int] NULL, [Score] [decimal](18, 2) NULL, [Done] [bit] NULL, [VisitGUID] [uniqueidentifier] NULL, [Comment] [nvarchar](200) NULL, [VisitDay] [date] NULL)
-- Order, credit, invoice and shipment headers and their lines, as the order procedures got them.
CREATE TABLE [dbo].[WEBORDERHEADERS]([OrderNo] [int] IDENTITY(1,1) NOT NULL, [HeaderType] [varchar](20) NOT NULL, [Season] [varchar](3) NULL, [Account] [varchar](20) NULL, [OrderDate] [datetime] NULL, [DespDate] [datetime] NULL, [Rep] [varchar](20) NULL, [CustPO] [varchar](50) NULL, [SpecInst] [varchar](500) NULL, [Operator] [varchar](20) NULL, [OrderType] [varchar](1) NULL, [Notes] [varchar](2000) NULL, [ExtOrderNo] [varchar](20) NULL, [Source] [varchar](1) NULL, [ShipName] [varchar](50) NULL, [ShipAdd1] [varchar](50) NULL, [ShipAdd2] [varchar](50) NULL, [ShipAdd3] [varchar](50) NULL, [ShipAdd4] [varchar](50) NULL, [ShipAdd5] [varchar](50) NULL, [ShipPost] [varchar](15) NULL, [Contact] [varchar](50) NULL, [Phone] [varchar](20) NULL, [Fax] [varchar](20) NULL, [EMail] [varchar](50) NULL, [ShipCountry] [varchar](50) NULL, [UserName] [varchar](50) NULL, [OrderCharge] [decimal](18, 2) NULL, [AtShow] [bit] NULL, [PaymentRef] [varchar](100) NULL, [PaymentStatus] [varchar](100) NULL, [PaymentIndicator] [int] NULL, [PaymentProviderDetails] [nvarchar](max) NULL, [Extra1] [varchar](100) NULL, [Extra2] [varchar](100) NULL, [Extra3] [varchar](100) NULL, [Extra4] [varchar](100) NULL, [Extra5] [varchar](100) NULL, [Extra6] [varchar](100) NULL, [Extra7] [varchar](100) NULL, [Extra8] [varchar](100) NULL, [Extra9] [varchar](100) NULL, [Extra10] [varchar](100) NULL, [TicketsReq] [varchar](1) NULL, [WrappedOrder] [varchar](1) NULL, [PromoCode] [varchar](20) NULL, [PaymentValue] [decimal](18, 2) NULL, [ShippingGroup] [varchar](20) NULL, [OrderGUID] [uniqueidentifier] NULL, [CreditReason] [varchar](20) NULL, [CallGUID] [uniqueidentifier] NULL, [HOfferCode] [varchar](20) NULL, [HOfferDiscount] [decimal](18, 2) NULL, [OrderCode] [varchar](20) NULL, [VisitGUID] [uniqueidentifier] NULL, [ExtraData] [nvarchar](max) NULL, [Valid] [bit] NOT NULL DEFAULT ((0)))
CREATE TABLE [dbo].[WEBORDERLINES]([UID] [int] IDENTITY(1,1) NOT NULL, [OrderNo] [int] NOT NULL, [LineType] [varchar](20) NOT NULL, [Season] [varchar](3) NULL, [Design] [varchar](20) NULL, [ScanLine] [varchar](50) NULL, [NewUnits] [int] NULL, [Operator] [varchar](20) NULL, [ReqDesign] [varchar](20) NULL, [DNR] [bit] NULL, [CD] [bit] NULL, [RackCode] [varchar](5) NULL, [Pocket] [int] NULL, [OfferCode] [varchar](20) NULL, [OfferDiscount] [float] NULL, [TaxCode] [varchar](10) NULL, [TaxRate] [float] NULL, [TaxValue] [decimal](18, 2) NULL, [Display] [varchar](20) NULL, [WrappedOrder] [bit] NULL, [ExtRef] [varchar](20) NULL, [UnitCont] [int] NULL, [UnitWhole] [decimal](18, 4) NULL, [TradeDisc] [float] NULL, [DiscUnit] [decimal](18, 4) NULL, [NetPrice] [decimal](18, 4) NULL, [LineDiscPerc] [float] NULL, [DiscountText] [varchar](50) NULL, [Extra1] [varchar](100) NULL, [Extra2] [varchar](100) NULL, [Extra3] [varchar](100) NULL, [Extra4] [varchar](100) NULL, [Extra5] [varchar](100) NULL, [Extra6] [varchar](100) NULL, [Extra7] [varchar](100) NULL, [Extra8] [varchar](100) NULL, [Extra9] [varchar](100) NULL, [Extra10] [varchar](100) NULL)
GO
CREATE PROCEDURE [dbo].[IS_CreateOrderHeader](
    @OrderNo int OUTPUT,
    @Season varchar(3),
    @Account varchar(20),
    @OrderDate datetime,
    @DespDate datetime,
    @Rep varchar(20),
    @CustPO varchar(50),
    @SpecInst varchar(500),
    @Operator varchar(20),
    @OrderType varchar(1),
    @Notes varchar(2000) = NULL,
    @ExtOrderNo varchar(20) = NULL,
    @Source varchar(1) = NULL,
    @ShipName varchar(50) = NULL,
    @ShipAdd1 varchar(50) = NULL,
    @ShipAdd2 varchar(50) = NULL,
    @ShipAdd3 varchar(50) = NULL,
    @ShipAdd4 varchar(50) = NULL,
    @ShipAdd5 varchar(50) = NULL,
    @ShipPost varchar(15) = NULL,
    @Contact varchar(50) = NULL,
    @Phone varchar(20) = NULL,
    @Fax varchar(20) = NULL,
    @EMail varchar(50) = NULL,
    @ShipCountry varchar(50) = NULL,
    @UserName varchar(50) = NULL,
    @OrderCharge decimal(18, 2) = NULL,
    @AtShow bit = NULL,
    @PaymentRef varchar(100) = NULL,
    @PaymentStatus varchar(100) = NULL,
    @PaymentIndicator int = NULL,
    @PaymentProviderDetails nvarchar(max) = NULL,
    @Extra1 varchar(100) = NULL,
    @Extra2 varchar(100) = NULL,
    @Extra3 varchar(100) = NULL,
    @Extra4 varchar(100) = NULL,
    @Extra5 varchar(100) = NULL,
    @Extra6 varchar(100) = NULL,
    @Extra7 varchar(100) = NULL,
    @Extra8 varchar(100) = NULL,
    @Extra9 varchar(100) = NULL,
    @Extra10 varchar(100) = NULL,
    @TicketsReq varchar(1) = NULL,
    @WrappedOrder varchar(1) = NULL,
    @PromoCode varchar(20) = NULL,
    @PaymentValue decimal(18, 2) = NULL,
    @ShippingGroup varchar(20) = NULL,
    @OrderGUID uniqueidentifier = NULL,
    @CreditReason varchar(20) = NULL,
    @CallGUID uniqueidentifier = NULL,
    @HOfferCode varchar(20) = NULL,
    @HOfferDiscount decimal(18, 2) = NULL,
    @OrderCode varchar(20) = NULL,
    @VisitGUID uniqueidentifier = NULL,
    @ExtraData nvarchar(max) = NULL) AS
BEGIN
    INSERT INTO WEBORDERHEADERS(HeaderType, [Season], [Account], [OrderDate], [DespDate], [Rep], [CustPO], [SpecInst], [Operator], [OrderType], [Notes], [ExtOrderNo], [Source], [ShipName], [ShipAdd1], [ShipAdd2], [ShipAdd3], [ShipAdd4], [ShipAdd5], [ShipPost], [Contact], [Phone], [Fax], [EMail], [ShipCountry], [UserName], [OrderCharge], [AtShow], [PaymentRef], [PaymentStatus], [PaymentIndicator], [PaymentProviderDetails], [Extra1], [Extra2], [Extra3], [Extra4], [Extra5], [Extra6], [Extra7], [Extra8], [Extra9], [Extra10], [TicketsReq], [WrappedOrder], [PromoCode], [PaymentValue], [ShippingGroup], [OrderGUID], [CreditReason], [CallGUID], [HOfferCode], [HOfferDiscount], [OrderCode], [VisitGUID], [ExtraData])
        VALUES ('ORDER', @Season, @Account, @OrderDate, @DespDate, @Rep, @CustPO, @SpecInst, @Operator, @OrderType, @Notes, @ExtOrderNo, @Source, @ShipName, @ShipAdd1, @ShipAdd2, @ShipAdd3, @ShipAdd4, @ShipAdd5, @ShipPost, @Contact, @Phone, @Fax, @EMail, @ShipCountry, @UserName, @OrderCharge, @AtShow, @PaymentRef, @PaymentStatus, @PaymentIndicator, @PaymentProviderDetails, @Extra1, @Extra2, @Extra3, @Extra4, @Extra5, @Extra6, @Extra7, @Extra8, @Extra9, @Extra10, @TicketsReq, @WrappedOrder, @PromoCode, @PaymentValue, @ShippingGroup, @OrderGUID, @CreditReason, @CallGUID, @HOfferCode, @HOfferDiscount, @OrderCode, @VisitGUID, @ExtraData);
    SET @OrderNo = SCOPE_IDENTITY();
END
GO
CREATE PROCEDURE [dbo].[IS_CreateFranchiseeCreditHeader](
    @InvUID int OUTPUT,
    @Season varchar(3),
    @Account varchar(20),
    @OrderDate datetime,
    @DespDate datetime,
    @Rep varchar(20),
    @CustPO varchar(50),
    @SpecInst varchar(500),
    @Operator varchar(20),
    @OrderType varchar(1),
    @Notes varchar(2000) = NULL,
    @ExtOrderNo varchar(20) = NULL,
    @Source varchar(1) = NULL,
    @ShipName varchar(50) = NULL,
    @ShipAdd1 varchar(50) = NULL,
    @ShipAdd2 varchar(50) = NULL,
    @ShipAdd3 varchar(50) = NULL,
    @ShipAdd4 varchar(50) = NULL,
    @ShipAdd5 varchar(50) = NULL,
    @ShipPost varchar(15) = NULL,
    @Contact varchar(50) = NULL,
    @Phone varchar(20) = NULL,
    @Fax varchar(20) = NULL,
    @EMail varchar(50) = NULL,
    @ShipCountry varchar(50) = NULL,
    @UserName varchar(50) = NULL,
    @OrderCharge decimal(18, 2) = NULL,
    @Extra1 varchar(100) = NULL,
    @Extra2 varchar(100) = NULL,
    @Extra3 varchar(100) = NULL,
    @Extra4 varchar(100) = NULL,
    @Extra5 varchar(100) = NULL,
    @Extra6 varchar(100) = NULL,
    @Extra7 varchar(100) = NULL,
    @Extra8 varchar(100) = NULL,
    @Extra9 varchar(100) = NULL,
    @Extra10 varchar(100) = NULL,
    @ShippingGroup varchar(20) = NULL,
    @OrderGUID uniqueidentifier = NULL,
    @CreditReason varchar(20) = NULL,
    @CallGUID uniqueidentifier = NULL,
    @HOfferCode varchar(20) = NULL,
    @HOfferDiscount decimal(18, 2) = NULL) AS
BEGIN
    INSERT INTO WEBORDERHEADERS(HeaderType, [Season], [Account], [OrderDate], [DespDate], [Rep], [CustPO], [SpecInst], [Operator], [OrderType], [Notes], [ExtOrderNo], [Source], [ShipName], [ShipAdd1], [ShipAdd2], [ShipAdd3], [ShipAdd4], [ShipAdd5], [ShipPost], [Contact], [Phone], [Fax], [EMail], [ShipCountry], [UserName], [OrderCharge], [Extra1], [Extra2], [Extra3], [Extra4], [Extra5], [Extra6], [Extra7], [Extra8], [Extra9], [Extra10], [ShippingGroup], [OrderGUID], [CreditReason], [CallGUID], [HOfferCode], [HOfferDiscount])
        VALUES ('FRANCHISEE CREDIT', @Season, @Account, @OrderDate, @DespDate, @Rep, @CustPO, @SpecInst, @Operator, @OrderType, @Notes, @ExtOrderNo, @Source, @ShipName, @ShipAdd1, @ShipAdd2, @ShipAdd3, @ShipAdd4, @ShipAdd5, @ShipPost, @Contact, @Phone, @Fax, @EMail, @ShipCountry, @UserName, @OrderCharge, @Extra1, @Extra2, @Extra3, @Extra4, @Extra5, @Extra6, @Extra7, @Extra8, @Extra9, @Extra10, @ShippingGroup, @OrderGUID, @CreditReason, @CallGUID, @HOfferCode, @HOfferDiscount);
    SET @InvUID = SCOPE_IDENTITY();
END
GO
CREATE PROCEDURE [dbo].[IS_CreateFranchiseeInvoiceHeader](
    @InvUID int OUTPUT,
    @Season varchar(3),
    @Account varchar(20),
    @OrderDate datetime,
    @DespDate datetime,
    @Rep varchar(20),
    @CustPO varchar(50),
    @SpecInst varchar(500),
    @Operator varchar(20),
    @OrderType varchar(1),
    @Notes varchar(2000) = NULL,
    @ExtOrderNo varchar(20) = NULL,
    @Source varchar(1) = NULL,
    @ShipName varchar(50) = NULL,
    @ShipAdd1 varchar(50) = NULL,
    @ShipAdd2 varchar(50) = NULL,
    @ShipAdd3 varchar(50) = NULL,
    @ShipAdd4 varchar(50) = NULL,
    @ShipAdd5 varchar(50) = NULL,
    @ShipPost varchar(15) = NULL,
    @Contact varchar(50) = NULL,
    @Phone varchar(20) = NULL,
    @Fax varchar(20) = NULL,
    @EMail varchar(50) = NULL,
    @ShipCountry varchar(50) = NULL,
    @UserName varchar(50) = NULL,
    @OrderCharge decimal(18, 2) = NULL,
    @Extra1 varchar(100) = NULL,
    @Extra2 varchar(100) = NULL,
    @Extra3 varchar(100) = NULL,
    @Extra4 varchar(100) = NULL,
    @Extra5 varchar(100) = NULL,
    @Extra6 varchar(100) = NULL,
    @Extra7 varchar(100) = NULL,
    @Extra8 varchar(100) = NULL,
    @Extra9 varchar(100) = NULL,
    @Extra10 varchar(100) = NULL,
    @ShippingGroup varchar(20) = NULL,
    @OrderGUID uniqueidentifier = NULL,
    @CreditReason varchar(20) = NULL,
    @CallGUID uniqueidentifier = NULL,
    @HOfferCode varchar(20) = NULL,
    @HOfferDiscount decimal(18, 2) = NULL) AS
BEGIN
    INSERT INTO WEBORDERHEADERS(HeaderType, [Season], [Account], [OrderDate], [DespDate], [Rep], [CustPO], [SpecInst], [Operator], [OrderType], [Notes], [ExtOrderNo], [Source], [ShipName], [ShipAdd1], [ShipAdd2], [ShipAdd3], [ShipAdd4], [ShipAdd5], [ShipPost], [Contact], [Phone], [Fax], [EMail], [ShipCountry], [UserName], [OrderCharge], [Extra1], [Extra2], [Extra3], [Extra4], [Extra5], [Extra6], [Extra7], [Extra8], [Extra9], [Extra10], [ShippingGroup], [OrderGUID], [CreditReason], [CallGUID], [HOfferCode], [HOfferDiscount])
        VALUES ('FRANCHISEE INVOICE', @Season, @Account, @OrderDate, @DespDate, @Rep, @CustPO, @SpecInst, @Operator, @OrderType, @Notes, @ExtOrderNo, @Source, @ShipName, @ShipAdd1, @ShipAdd2, @ShipAdd3, @ShipAdd4, @ShipAdd5, @ShipPost, @Contact, @Phone, @Fax, @EMail, @ShipCountry, @UserName, @OrderCharge, @Extra1, @Extra2, @Extra3, @Extra4, @Extra5, @Extra6, @Extra7, @Extra8, @Extra9, @Extra10, @ShippingGroup, @OrderGUID, @CreditReason, @CallGUID, @HOfferCode, @HOfferDiscount);
    SET @InvUID = SCOPE_IDENTITY();
END
GO
CREATE PROCEDURE [dbo].[IS_CreateFranchiseeShipmentHeader](
    @ShipUID int OUTPUT,
    @Season varchar(3),
    @Account varchar(20),
    @OrderDate datetime,
    @DespDate datetime,
    @Rep varchar(20),
    @CustPO varchar(50),
    @SpecInst varchar(500),
    @Operator varchar(20),
    @OrderType varchar(1),
    @Notes varchar(2000) = NULL,
    @ExtOrderNo varchar(20) = NULL,
    @Source varchar(1) = NULL,
    @ShipName varchar(50) = NULL,
    @ShipAdd1 varchar(50) = NULL,
    @ShipAdd2 varchar(50) = NULL,
    @ShipAdd3 varchar(50) = NULL,
    @ShipAdd4 varchar(50) = NULL,
    @ShipAdd5 varchar(50) = NULL,
    @ShipPost varchar(15) = NULL,
    @Contact varchar(50) = NULL,
    @Phone varchar(20) = NULL,
    @Fax varchar(20) = NULL,
    @EMail varchar(50) = NULL,
    @ShipCountry varchar(50) = NULL,
    @UserName varchar(50) = NULL,
    @OrderCharge decimal(18, 2) = NULL,
    @Extra1 varchar(100) = NULL,
    @Extra2 varchar(100) = NULL,
    @Extra3 varchar(100) = NULL,
    @Extra4 varchar(100) = NULL,
    @Extra5 varchar(100) = NULL,
    @Extra6 varchar(100) = NULL,
    @Extra7 varchar(100) = NULL,
    @Extra8 varchar(100) = NULL,
    @Extra9 varchar(100) = NULL,
    @Extra10 varchar(100) = NULL,
    @ShippingGroup varchar(20) = NULL,
    @OrderGUID uniqueidentifier = NULL,
    @CreditReason varchar(20) = NULL,
    @CallGUID uniqueidentifier = NULL,
    @HOfferCode varchar(20) = NULL,
    @HOfferDiscount decimal(18, 2) = NULL) AS
BEGIN
    INSERT INTO WEBORDERHEADERS(HeaderType, [Season], [Account], [OrderDate], [DespDate], [Rep], [CustPO], [SpecInst], [Operator], [OrderType], [Notes], [ExtOrderNo], [Source], [ShipName], [ShipAdd1], [ShipAdd2], [ShipAdd3], [ShipAdd4], [ShipAdd5], [ShipPost], [Contact], [Phone], [Fax], [EMail], [ShipCountry], [UserName], [OrderCharge], [Extra1], [Extra2], [Extra3], [Extra4], [Extra5], [Extra6], [Extra7], [Extra8], [Extra9], [Extra10], [ShippingGroup], [OrderGUID], [CreditReason], [CallGUID], [HOfferCode], [HOfferDiscount])
        VALUES ('FRANCHISEE SHIPMENT', @Season, @Account, @OrderDate, @DespDate, @Rep, @CustPO, @SpecInst, @Operator, @OrderType, @Notes, @ExtOrderNo, @Source, @ShipName, @ShipAdd1, @ShipAdd2, @ShipAdd3, @ShipAdd4, @ShipAdd5, @ShipPost, @Contact, @Phone, @Fax, @EMail, @ShipCountry, @UserName, @OrderCharge, @Extra1, @Extra2, @Extra3, @Extra4, @Extra5, @Extra6, @Extra7, @Extra8, @Extra9, @Extra10, @ShippingGroup, @OrderGUID, @CreditReason, @CallGUID, @HOfferCode, @HOfferDiscount);
    SET @ShipUID = SCOPE_IDENTITY();
END
GO
CREATE PROCEDURE [dbo].[IS_AddTicketLine](
    @OrderNo int,
    @ScanLine varchar(50),
    @NewUnits int,
    @Operator varchar(20),
    @ReqDesign varchar(20) = NULL,
    @DNR bit = NULL,
    @CD bit = NULL,
    @Season varchar(3) = NULL,
    @Design varchar(20) = NULL,
    @RackCode varchar(5) = NULL,
    @Pocket int = NULL,
    @OfferCode varchar(20) = NULL,
    @OfferDiscount float = NULL,
    @TaxCode varchar(10) = NULL,
    @TaxRate float = NULL,
    @TaxValue decimal(18, 2) = NULL,
    @Display varchar(20) = NULL,
    @WrappedOrder bit = NULL,
    @ExtRef varchar(20) = NULL,
    @UnitCont int = NULL,
    @UnitWhole decimal(18, 4) = NULL,
    @TradeDisc float = NULL,
    @DiscUnit decimal(18, 4) = NULL,
    @NetPrice decimal(18, 4) = NULL,
    @LineDiscPerc float = NULL,
    @DiscountText varchar(50) = NULL,
    @Extra1 varchar(100) = NULL,
    @Extra2 varchar(100) = NULL,
    @Extra3 varchar(100) = NULL,
    @Extra4 varchar(100) = NULL,
    @Extra5 varchar(100) = NULL,
    @Extra6 varchar(100) = NULL,
    @Extra7 varchar(100) = NULL,
    @Extra8 varchar(100) = NULL,
    @Extra9 varchar(100) = NULL,
    @Extra10 varchar(100) = NULL) AS
BEGIN
    INSERT INTO WEBORDERLINES(OrderNo, LineType, [ScanLine], [NewUnits], [Operator], [ReqDesign], [DNR], [CD], [Season], [Design], [RackCode], [Pocket], [OfferCode], [OfferDiscount], [TaxCode], [TaxRate], [TaxValue], [Display], [WrappedOrder], [ExtRef], [UnitCont], [UnitWhole], [TradeDisc], [DiscUnit], [NetPrice], [LineDiscPerc], [DiscountText], [Extra1], [Extra2], [Extra3], [Extra4], [Extra5], [Extra6], [Extra7], [Extra8], [Extra9], [Extra10])
        VALUES (@OrderNo, 'TICKET', @ScanLine, @NewUnits, @Operator, @ReqDesign, @DNR, @CD, @Season, @Design, @RackCode, @Pocket, @OfferCode, @OfferDiscount, @TaxCode, @TaxRate, @TaxValue, @Display, @WrappedOrder, @ExtRef, @UnitCont, @UnitWhole, @TradeDisc, @DiscUnit, @NetPrice, @LineDiscPerc, @DiscountText, @Extra1, @Extra2, @Extra3, @Extra4, @Extra5, @Extra6, @Extra7, @Extra8, @Extra9, @Extra10);
END
GO
CREATE PROCEDURE [dbo].[IS_AddOrderLine](
    @OrderNo int,
    @Season varchar(3),
    @Design varchar(20),
    @NewUnits int,
    @WrappedOrder bit,
    @Operator varchar(20),
    @ExtRef varchar(20),
    @UnitCont int,
    @UnitWhole decimal(18, 4),
    @TradeDisc float,
    @DiscUnit decimal(18, 4),
    @NetPrice decimal(18, 4),
    @LineDiscPerc float = NULL,
    @DiscountText varchar(50) = NULL,
    @OfferCode varchar(20) = NULL,
    @OfferDiscount float = NULL,
    @TaxCode varchar(10) = NULL,
    @TaxRate float = NULL,
    @TaxValue decimal(18, 2) = NULL,
    @ScanLine varchar(50) = NULL,
    @Display varchar(20) = NULL,
    @RackCode varchar(5) = NULL,
    @Pocket int = NULL,
    @ReqDesign varchar(20) = NULL,
    @DNR bit = NULL,
    @CD bit = NULL,
    @Extra1 varchar(100) = NULL,
    @Extra2 varchar(100) = NULL,
    @Extra3 varchar(100) = NULL,
    @Extra4 varchar(100) = NULL,
    @Extra5 varchar(100) = NULL,
    @Extra6 varchar(100) = NULL,
    @Extra7 varchar(100) = NULL,
    @Extra8 varchar(100) = NULL,
    @Extra9 varchar(100) = NULL,
    @Extra10 varchar(100) = NULL) AS
BEGIN
    INSERT INTO WEBORDERLINES(OrderNo, LineType, [Season], [Design], [NewUnits], [WrappedOrder], [Operator], [ExtRef], [UnitCont], [UnitWhole], [TradeDisc], [DiscUnit], [NetPrice], [LineDiscPerc], [DiscountText], [OfferCode], [OfferDiscount], [TaxCode], [TaxRate], [TaxValue], [ScanLine], [Display], [RackCode], [Pocket], [ReqDesign], [DNR], [CD], [Extra1], [Extra2], [Extra3], [Extra4], [Extra5], [Extra6], [Extra7], [Extra8], [Extra9], [Extra10])
        VALUES (@OrderNo, 'ORDER', @Season, @Design, @NewUnits, @WrappedOrder, @Operator, @ExtRef, @UnitCont, @UnitWhole, @TradeDisc, @DiscUnit, @NetPrice, @LineDiscPerc, @DiscountText, @OfferCode, @OfferDiscount, @TaxCode, @TaxRate, @TaxValue, @ScanLine, @Display, @RackCode, @Pocket, @ReqDesign, @DNR, @CD, @Extra1, @Extra2, @Extra3, @Extra4, @Extra5, @Extra6, @Extra7, @Extra8, @Extra9, @Extra10);
END
GO
CREATE PROCEDURE [dbo].[IS_AddBillLine](
    @OrderNo int,
    @Season varchar(3),
    @Design varchar(20),
    @NewUnits int,
    @WrappedOrder bit,
    @Operator varchar(20),
    @ExtRef varchar(20),
    @UnitCont int,
    @UnitWhole decimal(18, 4),
    @TradeDisc float,
    @DiscUnit decimal(18, 4),
    @NetPrice decimal(18, 4),
    @LineDiscPerc float = NULL,
    @DiscountText varchar(50) = NULL,
    @OfferCode varchar(20) = NULL,
    @OfferDiscount float = NULL,
    @TaxCode varchar(10) = NULL,
    @TaxRate float = NULL,
    @TaxValue decimal(18, 2) = NULL,
    @ScanLine varchar(50) = NULL,
    @Display varchar(20) = NULL,
    @RackCode varchar(5) = NULL,
    @Pocket int = NULL,
    @ReqDesign varchar(20) = NULL,
    @DNR bit = NULL,
    @CD bit = NULL,
    @Extra1 varchar(100) = NULL,
    @Extra2 varchar(100) = NULL,
    @Extra3 varchar(100) = NULL,
    @Extra4 varchar(100) = NULL,
    @Extra5 varchar(100) = NULL,
    @Extra6 varchar(100) = NULL,
    @Extra7 varchar(100) = NULL,
    @Extra8 varchar(100) = NULL,
    @Extra9 varchar(100) = NULL,
    @Extra10 varchar(100) = NULL) AS
BEGIN
    INSERT INTO WEBORDERLINES(OrderNo, LineType, [Season], [Design], [NewUnits], [WrappedOrder], [Operator], [ExtRef], [UnitCont], [UnitWhole], [TradeDisc], [DiscUnit], [NetPrice], [LineDiscPerc], [DiscountText], [OfferCode], [OfferDiscount], [TaxCode], [TaxRate], [TaxValue], [ScanLine], [Display], [RackCode], [Pocket], [ReqDesign], [DNR], [CD], [Extra1], [Extra2], [Extra3], [Extra4], [Extra5], [Extra6], [Extra7], [Extra8], [Extra9], [Extra10])
        VALUES (@OrderNo, 'BILL', @Season, @Design, @NewUnits, @WrappedOrder, @Operator, @ExtRef, @UnitCont, @UnitWhole, @TradeDisc, @DiscUnit, @NetPrice, @LineDiscPerc, @DiscountText, @OfferCode, @OfferDiscount, @TaxCode, @TaxRate, @TaxValue, @ScanLine, @Display, @RackCode, @Pocket, @ReqDesign, @DNR, @CD, @Extra1, @Extra2, @Extra3, @Extra4, @Extra5, @Extra6, @Extra7, @Extra8, @Extra9, @Extra10);
END
GO
CREATE PROCEDURE [dbo].[IS_AddFranchiseeCreditLine](
    @InvUID int,
    @Season varchar(3),
    @Design varchar(20),
    @Quantity int,
    @WrappedOrder bit,
    @Operator varchar(20),
    @ExtRef varchar(20),
    @UnitCont int,
    @UnitWhole decimal(18, 4),
    @TradeDisc float,
    @DiscUnit decimal(18, 4),
    @NetPrice decimal(18, 4),
    @TaxCode varchar(10),
    @TaxRate float,
    @TaxValue decimal(18, 2),
    @OfferCode varchar(20),
    @OfferDiscount float,
    @LineDiscPerc float,
    @DiscountText varchar(50)) AS
BEGIN
    INSERT INTO WEBORDERLINES(OrderNo, LineType, [Season], [Design], [NewUnits], [WrappedOrder], [Operator], [ExtRef], [UnitCont], [UnitWhole], [TradeDisc], [DiscUnit], [NetPrice], [TaxCode], [TaxRate], [TaxValue], [OfferCode], [OfferDiscount], [LineDiscPerc], [DiscountText])
        VALUES (@InvUID, 'FRANCHISEE CREDIT', @Season, @Design, @Quantity, @WrappedOrder, @Operator, @ExtRef, @UnitCont, @UnitWhole, @TradeDisc, @DiscUnit, @NetPrice, @TaxCode, @TaxRate, @TaxValue, @OfferCode, @OfferDiscount, @LineDiscPerc, @DiscountText);
END
GO
CREATE PROCEDURE [dbo].[IS_AddFranchiseeInvoiceLine](
    @InvUID int,
    @Season varchar(3),
    @Design varchar(20),
    @Quantity int,
    @WrappedOrder bit,
    @Operator varchar(20),
    @ExtRef varchar(20),
    @UnitCont int,
    @UnitWhole decimal(18, 4),
    @TradeDisc float,
    @DiscUnit decimal(18, 4),
    @NetPrice decimal(18, 4),
    @TaxCode varchar(10),
    @TaxRate float,
    @TaxValue decimal(18, 2),
    @OfferCode varchar(20),
    @OfferDiscount float,
    @LineDiscPerc float,
    @DiscountText varchar(50)) AS
BEGIN
    INSERT INTO WEBORDERLINES(OrderNo, LineType, [Season], [Design], [NewUnits], [WrappedOrder], [Operator], [ExtRef], [UnitCont], [UnitWhole], [TradeDisc], [DiscUnit], [NetPrice], [TaxCode], [TaxRate], [TaxValue], [OfferCode], [OfferDiscount], [LineDiscPerc], [DiscountText])
        VALUES (@InvUID, 'FRANCHISEE INVOICE', @Season, @Design, @Quantity, @WrappedOrder, @Operator, @ExtRef, @UnitCont, @UnitWhole, @TradeDisc, @DiscUnit, @NetPrice, @TaxCode, @TaxRate, @TaxValue, @OfferCode, @OfferDiscount, @LineDiscPerc, @DiscountText);
END
GO
CREATE PROCEDURE [dbo].[IS_AddFranchiseeShipLineLine](
    @ShipUID int,
    @Season varchar(3),
    @Design varchar(20),
    @Quantity int,
    @WrappedOrder bit,
    @Operator varchar(20),
    @ExtRef varchar(20),
    @UnitCont int,
    @UnitWhole decimal(18, 4),
    @TradeDisc float,
    @DiscUnit decimal(18, 4),
    @NetPrice decimal(18, 4),
    @TaxCode varchar(10),
    @TaxRate float,
    @TaxValue decimal(18, 2),
    @OfferCode varchar(20),
    @OfferDiscount float,
    @LineDiscPerc float,
    @DiscountText varchar(50)) AS
BEGIN
    INSERT INTO WEBORDERLINES(OrderNo, LineType, [Season], [Design], [NewUnits], [WrappedOrder], [Operator], [ExtRef], [UnitCont], [UnitWhole], [TradeDisc], [DiscUnit], [NetPrice], [TaxCode], [TaxRate], [TaxValue], [OfferCode], [OfferDiscount], [LineDiscPerc], [DiscountText])
        VALUES (@ShipUID, 'FRANCHISEE SHIPMENT', @Season, @Design, @Quantity, @WrappedOrder, @Operator, @ExtRef, @UnitCont, @UnitWhole, @TradeDisc, @DiscUnit, @NetPrice, @TaxCode, @TaxRate, @TaxValue, @OfferCode, @OfferDiscount, @LineDiscPerc, @DiscountText);
END
GO
CREATE PROCEDURE [dbo].[IS_MarkOrderValid](@OrderNo int) AS
BEGIN
    UPDATE WEBORDERHEADERS SET Valid = 1 WHERE OrderNo = @OrderNo;
END
GO
CREATE PROCEDURE [dbo].[IS_ChangeData](@Type int, @Code varchar(50), @Value nvarchar(max), @Code2 varchar(50) = NULL, @Code3 varchar(50) = NULL, @User varchar(50) = NULL, @WebChangeDate datetime = NULL) AS
BEGIN
    INSERT INTO webChanges([Type], Code, Value, Code2, Code3, [User], WebChangeDate) VALUES (@Type, @Code, @Value, @Code2, @Code3, @User, @WebChangeDate);
END
GO
CREATE PROCEDURE [dbo].[IS_SaveEvent](@LogDate varchar(30), @EventArea int, @EventType int, @OrderID int, @RepType varchar(1) = NULL, @Rep varchar(20) = NULL, @Account varchar(20) = NULL, @Message nvarchar(max) = NULL) AS
BEGIN
    INSERT INTO webEvents(LogDate, EventArea, EventType, OrderID, RepType, Rep, Account, Message) VALUES (@LogDate, @EventArea, @EventType, @OrderID, @RepType, @Rep, @Account, @Message);
END
GO
CREATE PROCEDURE [dbo].[IS_SaveRepLog](@LogDate varchar(30), @RepType varchar(1), @Rep varchar(20), @RecType int, @RecID int, @EventDate varchar(30), @Value1 decimal(18, 4), @Value2 decimal(18, 4), @Notes nvarchar(max)) AS
BEGIN
    INSERT INTO webRepLogs(LogDate, RepType, Rep, RecType, RecID, EventDate, Value1, Value2, Notes) VALUES (@LogDate, @RepType, @Rep, @RecType, @RecID, @EventDate, @Value1, @Value2, @Notes);
END
GO
CREATE PROCEDURE [dbo].[IS_InsertShopSales](@Ref varchar(20), @InvoiceNo varchar(20), @Account varchar(20), @Season varchar(3), @Design varchar(20), @SalesDate varchar(30), @QuantitySold int, @UValue decimal(18, 4), @URetail decimal(18, 4), @FranQuantitySold int) AS
BEGIN
    INSERT INTO webShopSales(Ref, InvoiceNo, Account, Season, Design, SalesDate, QuantitySold, UValue, URetail, FranQuantitySold) VALUES (@Ref, @InvoiceNo, @Account, @Season, @Design, @SalesDate, @QuantitySold, @UValue, @URetail, @FranQuantitySold);
END
GO
CREATE PROCEDURE [dbo].[IS_UpdateStock](@Season varchar(3), @Design varchar(20), @Warehouse int, @Location varchar(20), @Quantity int, @LogDate datetime, @RecType varchar(10), @TRGuid uniqueidentifier = NULL) AS
BEGIN
    INSERT INTO WEBUpdateStockAudit(Season, Design, Warehouse, Location, Quantity, LogDate, RecType, TRGuid) VALUES (@Season, @Design, @Warehouse, @Location, @Quantity, @LogDate, @RecType, isnull(@TRGuid, newid()));
END
GO
CREATE PROCEDURE [dbo].[webUpdateNote](@Account varchar(20), @CreateDate varchar(30), @GUID varchar(40), @Rep varchar(20), @RepType varchar(1), @last_modified varchar(30), @is_deleted varchar(5), @Notes varbinary(max)) AS
BEGIN
    INSERT INTO webNotesReceived(Account, CreateDate, GUID, Rep, RepType, last_modified, is_deleted, Notes) VALUES (@Account, @CreateDate, @GUID, @Rep, @RepType, @last_modified, @is_deleted, @Notes);
END
GO
CREATE PROCEDURE [dbo].[webNotesGetLastDownloadUTC](@startUpdate varchar(100) OUTPUT) AS
BEGIN
    SET @startUpdate = (SELECT Value FROM webLoadLog WHERE UID = (SELECT MAX(UID) FROM webLoadLog WHERE Event = 'webNotesDownloadComplete'));
END
GO
CREATE PROCEDURE [dbo].[webNotesDownloadComplete](@startUpdate varchar(100)) AS
BEGIN
    INSERT INTO webLoadLog(Event, Value) VALUES ('webNotesDownloadComplete', @startUpdate);
END
GO
CREATE PROCEDURE [dbo].[WebStartDownload] AS
BEGIN
    INSERT INTO webLoadLog(Event) VALUES ('WebStartDownload');
END
GO
CREATE PROCEDURE [dbo].[WebEndDownload] AS
BEGIN
    INSERT INTO webLoadLog(Event) VALUES ('WebEndDownload');
END
