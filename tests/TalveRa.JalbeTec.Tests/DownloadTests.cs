using System;
using System.IO;
using System.Linq;
using System.Resources;
using System.Text;
using System.Threading;
using TalveRa.JalbeTec.Classes;
using Xunit;

namespace TalveRa.JalbeTec.Tests
{
    /// <summary>Download jobs (J19) and the order file (J20) through WebSiteControl, as Program.Main uses it after the licence check.</summary>
    [Collection("stand-ins")]
    public class DownloadTests
    {
        const string Version = "1.00.000 3.00.000|1.04.000|N";
        /// <summary>
        /// Header of an order file with 24 column names; the rows below give their fields in this
        /// order. OrderType is the ninth field, XXNotes carries base64 UTF-8 text, and Type, the
        /// fourteenth field, is the line type.
        /// </summary>
        const string OrderHeader = "WebOrder|Account|Rep|RepType|CustomerPO|OrderDate|ShipDate|SpecInst|OrderType|OrderSeason|PaymentValue|HOfferDiscount|XXNotes|Type|Season|Design|Quantity|UnitPrice|NetPrice|ScanLine|Display|Pocket|DNR|CD";
        readonly StandIns standIns;
        string site, dsn;

        /// <summary>
        /// xUnit builds a new instance for each test, so each test gets its own site and linked
        /// company.
        /// </summary>
        public DownloadTests(StandIns standIns)
        {
            this.standIns = standIns;
            site = standIns.NewSite(Version);
            standIns.NewLinkedCompany(site);
            // Read only after NewLinkedCompany, because the tests use PSGlobals.DSN as the linked
            // company's connection.
            dsn = PSGlobals.DSN;
            // CancelUpload is static, so a value left set by another test is cleared before this
            // test's jobs run.
            WebSiteUpload.CancelUpload = false;
        }

        object Sql(string sql, params object[] values) => StandIns.Scalar(dsn, sql, values);

        /// <summary>
        /// Each call adds one file under &lt;portal&gt;/&lt;site&gt;/queue/&lt;code&gt;. The file
        /// is named by the current tick count, so two queues in one test do not overwrite each
        /// other. The lines are joined with CRLF and end with one.
        /// </summary>
        void Queue(string code, params string[] lines)
        {
            var folder = Directory.CreateDirectory(Path.Combine(standIns.PortalFolder, site, "queue", code)).FullName;
            File.WriteAllText(Path.Combine(folder, DateTime.Now.Ticks + ".txt"), string.Join("\r\n", lines) + "\r\n");
        }

        /// <summary>
        /// True while any file is left in the code's queue; a load that succeeds leaves the folder
        /// empty.
        /// </summary>
        bool Queued(string code)
        {
            var folder = Path.Combine(standIns.PortalFolder, site, "queue", code);
            return Directory.Exists(folder) && Directory.EnumerateFiles(folder).Any();
        }

        /// <summary>As Program.Main runs /DOWNLOAD: DownloadAllTask, then the locks cleared; culture is the machine's, if given.</summary>
        void DownloadAll(string culture = null)
        {
            // The culture is restored in finally, so a job that throws cannot leave de-DE on the
            // thread for later tests.
            var machine = Thread.CurrentThread.CurrentCulture;
            if (culture != null) Thread.CurrentThread.CurrentCulture = new System.Globalization.CultureInfo(culture);
            try { using (var control = new WebSiteControl()) control.DownloadAllTask(); }
            finally { Thread.CurrentThread.CurrentCulture = machine; }
            // Clearing both locks lets a second DownloadAll in the same test start, as
            // NotesComeDownWhenRepNotesAreOn needs.
            UtilityFunctions.ClearDownload(PSGlobals.DSN);
            UtilityFunctions.ClearUploadRunning(PSGlobals.DSN);
        }

        static string B64(string s) => Convert.ToBase64String(Encoding.UTF8.GetBytes(s));

        [Fact]
        public void PasswordChangesGoToCustomersAndSalesForce()
        {
            Sql("insert into CUSTOMER(ACCOUNT, NAME) values ('ACC1', 'Shop')");
            Sql("insert into SFORHEAD(REF, SF_TYPE, LEVELNUM, PASSWORD) values ('REP1', '2', 1, 'old')");
            // Type 0 updates CUSTOMER.PASSWORD by ACCOUNT, and type 2 updates SFORHEAD.PASSWORD by
            // REF.
            Queue("PA", "Type|Code|Password|ChangeDate", "0|ACC1|new1|2024-01-01", "2|REP1|new2|2024-01-01");

            DownloadAll();

            Assert.Equal("new1", Sql("select PASSWORD from CUSTOMER where ACCOUNT = 'ACC1'"));
            Assert.Equal("new2", Sql("select PASSWORD from SFORHEAD where REF = 'REP1'"));
            Assert.False(Queued("PA"));
            // One start event and one end event are logged for the single run.
            Assert.Equal(2, Sql("select count(*) from webLoadLog where Event in ('WebStartDownload', 'WebEndDownload')"));
        }

        [Fact]
        public void ChangesEventsCallLogsAndRepLogsAreRecorded()
        {
            Queue("CH", "Type|Code|Value|Code2|Code3|User|WebChangeDate|LogDate", "3|ACC1|Main St|X|Y|web|2024-05-06T07:08:09|x");
            Queue("EV", "LogDate|EventArea|EventType|OrderID|RepType|Rep|Account|Message", "2024-05-06 07:08:09|1|2|33|R|REP1|ACC1|Logged in");
            // URL-encoded text is decoded on load, so "Met%20buyer" is stored as "Met buyer"; the
            // RL notes "Trip%20one" work the same way.
            Queue("CL", "LogDate|RepType|Rep|Account|StartDate|EndDate|Longtitude|Latitude|Notes|CallData|Mileage|CallType|EventType|GUID",
                "2024-05-06 07:08:09|R|REP1|ACC1|2024-05-06 07:00:00|2024-05-06 07:30:00|-1.25|51.5|Met%20buyer|data|12|2|3|0b5d7a4e-52a1-4a5c-9d8f-3e2c1b0a9f87");
            Queue("RL", "LogDate|RepType|Rep|RecType|RecID|EventDate|Value1|Value2|Notes", "2024-05-06 07:08:09|R|REP1|4|5|2024-05-06|1.5|2.25|Trip%20one");

            DownloadAll();

            Assert.Equal("Main St", Sql("select Value from webChanges where Type = 3 and Code = 'ACC1' and Code2 = 'X' and [User] = 'web'"));
            Assert.Equal("Logged in", Sql("select Message from webEvents where OrderID = 33 and Account = 'ACC1'"));
            Assert.Equal("Met buyer", Sql("select Notes from webCallLogs where Account = 'ACC1' and Mileage = 12 and EventType = 3"));
            // The date strings are parsed, so EndDate comes back as a DateTime of 07:30.
            Assert.Equal(new DateTime(2024, 5, 6, 7, 30, 0), Sql("select EndDate from webCallLogs where Account = 'ACC1'"));
            Assert.Equal("Trip one", Sql("select Notes from webRepLogs where RecID = 5 and Value2 = 2.25"));
            Assert.False(Queued("CH") || Queued("EV") || Queued("CL") || Queued("RL"));
        }

        [Fact]
        public void NotesComeDownWhenRepNotesAreOn()
        {
            Queue("NO", "Account|CreateDate|GUID|Rep|RepType|last_modified|is_deleted|Notes", "ACC1|2024-01-01|g1|REP1|R|" + DateTime.UtcNow.AddMinutes(1).ToString("yyyy-MM-dd HH:mm:ss") + "|0|" + B64("note one"));

            // WSN3 is off, so the queued note is not fetched.
            DownloadAll();
            Assert.Equal(0, Sql("select count(*) from webNotesReceived"));

            UtilityFunctions.SaveSetting(dsn, "WSN3", "Y");
            DownloadAll();
            // The notes column holds the decoded bytes, not the base64 text.
            Assert.Equal(Encoding.UTF8.GetBytes("note one"), Sql("select Notes from webNotesReceived where Account = 'ACC1'"));
            // The completion mark begins with today's UTC date.
            Assert.StartsWith(DateTime.UtcNow.ToString("yyyy-MM-dd"), (string)Sql("select Value from webLoadLog where Event = 'webNotesDownloadComplete'"));
        }

        [Fact]
        public void GenericDataSetsFillTheirWebDataTable()
        {
            // The trailing "|" in the header gives an empty last column name, and Unknown names no
            // column of webDataVisits. The last line, "short|row", has too few fields and no line
            // after it, so it adds no row.
            Queue("GEVisits", "Account|VisitDate|Rating|Score|Done|VisitGUID|Comment|VisitDay|Unknown|",
                "ACC1|2024-03-04T05:06:07|4|4.5|Y|0b5d7a4e-52a1-4a5c-9d8f-3e2c1b0a9f87|Good|20240304|x", "short|row");

            DownloadAll("de-DE");       // decimals keep '.' on a machine that writes ','


            Assert.Equal(1, Sql("select count(*) from webDataVisits"));
            // "Y" loads as 1 into Done, and "4.5" loads as 4.5 even under de-DE.
            Assert.Equal(new DateTime(2024, 3, 4, 5, 6, 7), Sql("select VisitDate from webDataVisits where Account = 'ACC1' and Rating = 4 and Score = 4.5 and Done = 1"));
            // The compact form 20240304 is read as the date 2024-03-04.
            Assert.Equal(new DateTime(2024, 3, 4), Sql("select VisitDay from webDataVisits"));
            Assert.Equal(Guid.Parse("0b5d7a4e-52a1-4a5c-9d8f-3e2c1b0a9f87"), Sql("select VisitGUID from webDataVisits"));
            Assert.False(Queued("GEVisits"));
        }

        [Fact]
        public void CustomersAreAddedChangedAndClosed()
        {
            Sql("insert into CUSTOMER(ACCOUNT, NAME, ON_HOLD) values ('ACC1', 'Old name', 0)");
            Sql("insert into CUSTOMER(ACCOUNT, NAME) values ('ACC2', 'Other')");
            var uid1 = Sql("select UID from CUSTOMER where ACCOUNT = 'ACC1'");
            Queue("GECustomers", "changetype|account|customeruid|name|onhold|warehouse|accemail|website|",
                "A|ACC4||No UID|0|1||",          // matched by account alone, and the file goes on
                "U|ACC1|999|New name|1|3|1|www.shop",     // found by account: the row read is changed
                "A|ACC3|0|Brand new|0|2||",
                "D|ACC2|" + Sql("select UID from CUSTOMER where ACCOUNT = 'ACC2'") + "|||||");

            DownloadAll();

            Assert.Equal("New name", Sql("select NAME from CUSTOMER where UID = @p0", uid1));
            Assert.Equal(true, Sql("select ON_HOLD from CUSTOMER where UID = @p0", uid1));
            // The one update raises VERSION to 1.
            Assert.Equal(1, Sql("select VERSION from CUSTOMER where UID = @p0", uid1));
            Assert.Equal(true, Sql("select ACCEMAIL from CUSTOMER where UID = @p0", uid1));      // not a smallint column
            Assert.Equal("www.shop", Sql("select WEBSITE from CUSTOMER where UID = @p0", uid1));  // was NULL
            Assert.Equal((short)2, Sql("select WAREHSE from CUSTOMER where ACCOUNT = 'ACC3'"));
            // A "D" row closes the account but leaves its other fields as they were.
            Assert.Equal(true, Sql("select ACCCLOSED from CUSTOMER where ACCOUNT = 'ACC2'"));
            Assert.Equal("Other", Sql("select NAME from CUSTOMER where ACCOUNT = 'ACC2'"));
            Assert.Equal("No UID", Sql("select NAME from CUSTOMER where ACCOUNT = 'ACC4'"));
        }

        [Fact]
        public void OrdersGoThroughTheOrderProceduresByType()
        {
            // Order 1001 has three lines. The D line goes to a header with OrderType L as an ORDER
            // line, the T line goes to a header with OrderType T as a TICKET line, and the Z line
            // is dropped. Order 1002 has OrderType C, so it is a credit.
            Queue("OR", OrderHeader,
                "1001|ACC1|REP1|R|PO1|31/12/2024 10:11:12|2025-01-05|Leave at|" + "|A24|12.5|3|" + B64("Ring first") + "|D|A24|D100|5|1.2|1.1||||||",
                "1001|ACC1|REP1|R|PO1|31/12/2024 10:11:12|2025-01-05|Leave at|" + "|A24|12.5|3||T|A24|D200|2|0|0|SCAN1|7|4|true|false",
                "1001|ACC1|REP1|R|PO1|31/12/2024 10:11:12|2025-01-05|Leave at|" + "|A24|12.5|3||Z|A24|D300|1|0|0||||||",
                "1002|ACC2|REP1|R|PO2|2025-02-03 04:05:06|2025-02-10|second|C|A24||||D|A24|D100|1|1.2|1.1||||||");

            DownloadAll("de-DE");       // decimals keep '.' on a machine that writes ','

            var order = Sql("select OrderNo from WEBORDERHEADERS where Account = 'ACC1' and OrderType = 'L'");
            Assert.Equal(1, Sql("select count(*) from WEBORDERLINES where OrderNo = @p0 and LineType = 'ORDER' and Design = 'D100' and NewUnits = 5", order));
            Assert.Equal("Ring first", Sql("select Notes from WEBORDERHEADERS where OrderNo = @p0", order));
            // The day-first date 31/12/2024 is read as 31 December.
            Assert.Equal(new DateTime(2024, 12, 31, 10, 11, 12), Sql("select OrderDate from WEBORDERHEADERS where OrderNo = @p0", order));
            // The web order number is padded to eight digits after "$WS", so 1001 becomes
            // "$WS00001001".
            Assert.Equal("$WS00001001", Sql("select ExtOrderNo from WEBORDERHEADERS where OrderNo = @p0", order));
            Assert.Equal(12.5m, Sql("select PaymentValue from WEBORDERHEADERS where OrderNo = @p0", order));
            var tickets = Sql("select OrderNo from WEBORDERHEADERS where Account = 'ACC1' and OrderType = 'T'");
            // DNR "true" is stored as 1, and Pocket 4 comes from the twenty-second field.
            Assert.Equal("SCAN1", Sql("select ScanLine from WEBORDERLINES where OrderNo = @p0 and LineType = 'TICKET' and Pocket = 4 and DNR = 1", tickets));
            Assert.Equal(0, Sql("select count(*) from WEBORDERLINES where Design = 'D300'"));   // invalid line type

            var credit = Sql("select OrderNo from WEBORDERHEADERS where Account = 'ACC2' and OrderType = 'C'");
            // A credit's D line is stored as BILL with its net price negated, so 1.1 becomes -1.1.
            Assert.Equal(-1.1m, Sql("select NetPrice from WEBORDERLINES where OrderNo = @p0 and LineType = 'BILL'", credit));
            Assert.Equal(new DateTime(2025, 2, 3, 4, 5, 6), Sql("select OrderDate from WEBORDERHEADERS where OrderNo = @p0", credit));
            Assert.Equal(0m, Sql("select PaymentValue from WEBORDERHEADERS where OrderNo = @p0", credit));   // not the previous order's
            Assert.Equal(0m, Sql("select HOfferDiscount from WEBORDERHEADERS where OrderNo = @p0", credit));
            // Three headers are valid: L and T from order 1001, and C from order 1002.
            Assert.Equal(3, Sql("select count(*) from WEBORDERHEADERS where Valid = 1"));
            Assert.False(Queued("OR"));
        }

        [Fact]
        public void OrderSignaturesAreKeptWithTheSignersName()
        {
            // This file has its own header. The Signature field is base64 and is stored as raw
            // bytes, and SigText becomes the signer's name.
            Queue("OR", "WebOrder|Account|OrderDate|ShipDate|ExtOrderNum|Signature|SigText|Type|Season|Design|Quantity",
                "1004|ACC4|2025-01-01 09:00:00|2025-01-02|EXT4|" + Convert.ToBase64String(new byte[] { 71, 73, 70 }) + "|A Buyer|D|A24|D100|1");

            DownloadAll();

            Assert.Equal(new byte[] { 71, 73, 70 }, Sql("select SIGNATURE from WEBORDERSIGNATURE where ACCOUNT = 'ACC4' and EXTORDERNUM = 'EXT4'"));
            Assert.Equal("A Buyer", Sql("select NAME from WEBORDERSIGNATURE where ACCOUNT = 'ACC4'"));
        }

        [Fact]
        public void AShortRowIsJoinedToTheNextLine()
        {
            // The first row stops after eight fields, in the middle of SpecInst. The loader joins
            // the next line onto it, so the field reads back as "two lines".
            Queue("OR", OrderHeader,
                "1003|ACC1|REP1|R|PO3|2025-01-01|2025-01-02|two",
                "lines||A24||||D|A24|D100|1|1|1||||||");

            DownloadAll();

            Assert.Equal("two lines", Sql("select SpecInst from WEBORDERHEADERS where Account = 'ACC1'"));
        }

        [Fact]
        public void AFailedLoadStaysInThePortalQueue()
        {
            UtilityFunctions.SaveSetting(dsn, "WSN3", "Y");
            // Type "x" is not a number, so that row fails and the CH file stays queued, along with
            // its good ACC2 row.
            Queue("CH", "Type|Code|Value|Code2|Code3|User|WebChangeDate|LogDate", "x|ACC1|Main St|||web||", "3|ACC2|High St|||web||");
            // "not base64" cannot be decoded, so the notes load fails.
            Queue("NO", "Account|CreateDate|GUID|Rep|RepType|last_modified|is_deleted|Notes", "ACC1|2024-01-01|g1|REP1|R|" + DateTime.UtcNow.AddMinutes(1).ToString("yyyy-MM-dd HH:mm:ss") + "|0|not base64");

            DownloadAll();

            Assert.True(Queued("CH"));
            Assert.Equal(0, Sql("select count(*) from webLoadLog where Event = 'webNotesDownloadComplete'"));   // the notes come again
        }

        [Fact]
        public void DownloadLockIsTakenAndReleasedByTheJob()
        {
            Queue("EV", "LogDate|EventArea|EventType|OrderID|RepType|Rep|Account|Message", "2024-05-06 07:08:09|1|2|34|R|REP1|ACC9|x");
            using var control = new WebSiteControl();
            // DownloadAll starts the job in the background and returns at once. The loop below
            // waits up to 600 × 100 ms, which is 60 s, for it to finish.
            Assert.True(control.DownloadAll());
            for (var i = 0; i < 600 && control.isRunning(); i++) Thread.Sleep(100);

            Assert.Equal(1, Sql("select count(*) from webEvents where Account = 'ACC9'"));
            // These locks are empty without the test clearing them, so the job releases both
            // itself.
            Assert.Equal("", UtilityFunctions.ReadSettings(dsn, "8013"));
            Assert.Equal("", UtilityFunctions.ReadSettings(dsn, "8011"));
        }

        [Fact]
        public void ShopSalesAndStockTransactionsLoadBehindTheirLicenceModules()
        {
            Queue("SS", "x|Ref|InvoiceNo|Account|Season|Design|SalesDate|QuantitySold|Wholesale|Retail", "0|R1|INV1|ACC1|A24|D100|2024-05-06|3|1.5|2.99");
            Queue("ST", "Season|Design|Warehouse|Location|Quantity|Type|TRGuid", "A24|D100|1|BIN1|-2|S|0b5d7a4e-52a1-4a5c-9d8f-3e2c1b0a9f87");
            // Compression and normalised calls are turned off, so the direct SOAP methods are
            // called. The portal logs each call as the method followed by the call name, which
            // gives "Extract EXTRACT".
            var ws = new WebSiteDownLoad(dsn)
            {
                blnUseCompression = false,
                NormalisedCallsEnabled = false,
                strWebSiteKey = site,
                strCompanyLetter = "A",
                LocRM = new ResourceManager("TalveRa.JalbeTec.CMPublishWeb", typeof(frmMain).Assembly),
                ws_DataUpLoad = new wsDataLoad.SecDataLoad { Url = standIns.PortalUrl + "/SecDataLoad.asmx" }
            };

            ws.GetShopSales();
            ws.GetStockTransactions();

            Assert.Equal(2.99m, Sql("select URetail from webShopSales where InvoiceNo = 'INV1' and QuantitySold = 3"));
            Assert.Equal(Guid.Parse("0b5d7a4e-52a1-4a5c-9d8f-3e2c1b0a9f87"), Sql("select TRGuid from WEBUpdateStockAudit where Location = 'BIN1' and Quantity = -2"));
            Assert.False(Queued("SS") || Queued("ST"));
            Assert.Contains("Extract EXTRACT", standIns.PortalCalls(site));
            Assert.Contains("RemoveExtracted REMOVEEXTRACTED", standIns.PortalCalls(site));

            // A row with only three fields cannot be loaded, so RemoveExtracted is not called and
            // the extract stays queued.
            Queue("SS", "x|Ref|InvoiceNo|Account|Season|Design|SalesDate|QuantitySold|Wholesale|Retail", "0|R2|INV2");
            ws.GetShopSales();
            Assert.True(Queued("SS"));      // a row not loaded keeps the extract
        }

        [Fact]
        public void AnOrderFileIsLoadedAndRenamed()
        {
            var file = Path.Combine(PSGlobals.InternetServices, "orders-in.txt");
            File.WriteAllText(file, OrderHeader + "\r\n1005|ACC5|REP1|R|PO5|2025-01-01|2025-01-02|file||A24||||D|A24|D100|2|1|1||||||\r\n");

            // ProcessFile loads the file and then renames it with a suffix after "orders-in-", so
            // exactly one such file remains and the original name is gone.
            using (var control = new WebSiteControl()) control.ProcessFile(file);

            Assert.Equal(1, Sql("select count(*) from WEBORDERHEADERS where Account = 'ACC5' and Valid = 1"));
            Assert.False(File.Exists(file));
            Assert.Single(Directory.GetFiles(PSGlobals.InternetServices, "orders-in-*.txt"));
            // The download lock taken for the file is released afterwards.
            Assert.Equal("", UtilityFunctions.ReadSettings(dsn, "8013"));
        }
    }
}
