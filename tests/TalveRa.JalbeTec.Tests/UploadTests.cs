using System;
using System.IO;
using System.Linq;
using System.Threading;
using Exponential.Shared.Utility;
using TalveRa.JalbeTec.Classes;
using Xunit;

namespace TalveRa.JalbeTec.Tests
{
    /// <summary>Upload jobs (J13-J18) through WebSiteControl, as Program.Main uses it after the licence check.</summary>
    [Collection("stand-ins")]
    public class UploadTests
    {
        const string Modern = "1.00.000 3.00.000|1.04.000|N";   // normalised calls, compression, merge, processing
        const string Old = "1.00.000|1.02.000|Y";               // direct calls, no compression, no merge, no processing
        readonly StandIns standIns;
        string site, dsn;

        public UploadTests(StandIns standIns) => this.standIns = standIns;

        void Company(string version)
        {
            site = standIns.NewSite(version);
            standIns.NewLinkedCompany(site);
            dsn = PSGlobals.DSN;
            WebSiteUpload.CancelUpload = false;
        }

        void Sql(string sql, params object[] values) => StandIns.Scalar(dsn, sql, values);

        void Stock(int uid, string season, string design) =>
            Sql("insert into webStock(UID, Season, Design, Description, Price, Weight, Active, Pack, Updated) values (@p0, @p1, @p2, 'Card', 1.5, 0.25, 1, 6, '2024-02-03 04:05:06')", uid, season, design);

        void Image(string season, string design, short id, byte[] picture, DateTime date) =>
            Sql("insert into webImages2(Season, Design, pictureid, picture, picdate) values (@p0, @p1, @p2, @p3, @p4)", season, design, id, picture, date);

        byte[] PortalImage(string season, string design, int id)
        {
            var path = Path.Combine(standIns.PortalFolder, site, "images", season, design, id.ToString());
            return File.Exists(path) ? File.ReadAllBytes(path) : null;
        }

        /// <summary>As Program.Main runs a job: UploadData, then the lock cleared.</summary>
        void Upload(string subset, int images, bool notes, bool table)
        {
            using var control = new WebSiteControl();
            control.UploadData(subset, images, notes, table);
            UtilityFunctions.ClearUploadRunning(PSGlobals.DSN);
        }

        [Fact]
        public void UploadAllSendsTablesExtrasNotesTimeStampAndImages()
        {
            Company(Modern);
            UtilityFunctions.SaveSetting(dsn, "WSN3", "Y");
            Stock(1, "A24", "D100"); Stock(2, "A24", "D200");
            Sql("insert into webCustomer(Account, Name, Balance, OnHold, Opened) values ('C1', 'Shop', 10.5, 0, '2023-01-02')");
            Sql("insert into webNotes(Account, Rep, Notes) values ('C1', 'R1', 'call back')");
            Sql("create table webExColours(Code varchar(5), Name nvarchar(20))");
            Sql("insert into webExColours values ('RD', 'Red')");
            Sql("insert into fraShipments values ('SH1', 'F1', 'A24', 'D100', 3)");
            Image("A24", "D100", 0, new byte[] { 1, 2, 3 }, DateTime.Now);

            Upload("ALL", 1, true, false);

            var (cols, rows) = standIns.PortalTable(site, "Stock");
            Assert.Equal(new[] { "UID", "Season", "Design", "Description", "Price", "Weight", "Active", "Pack", "Updated", "StockGuid" }, cols);
            Assert.Equal(new[] { "1", "A24", "D100", "Card", "1.5000", "0.25", "1", "6", "03/02/2024 04:05:06", "" }, rows[0]);
            Assert.Equal(2, rows.Count);
            Assert.Equal("C1", standIns.PortalTable(site, "Customer").rows.Single()[0]);
            Assert.Equal(new[] { "RD", "Red" }, standIns.PortalTable(site, "ZZColours").rows.Single());
            Assert.Equal("SH1", standIns.PortalTable(site, "Shipments").rows.Single()[0]);
            Assert.Equal("call back", standIns.PortalTable(site, "Notes").rows.Single()[3]);
            Assert.Equal("0", standIns.PortalTable(site, "ZZZTimeStamp").rows.Single()[0]);
            Assert.Equal(new byte[] { 1, 2, 3 }, PortalImage("A24", "D100", 0));
            Assert.Equal(3, StandIns.Scalar(dsn, "select count(*) from webLoadLog where Event in ('WebPreLoad', 'WebPostLoad', 'webNotesComplete')"));
            Assert.Equal("", UtilityFunctions.ReadSettings(dsn, "8010"));
        }

        [Fact]
        public void PortalVersionSwitchesCompressionMergeProcessingAndCallForm()
        {
            Company(Modern);
            Stock(1, "A24", "D100");
            Sql("insert into webRacks values ('R1', 'Front')");
            Upload("ALL", 0, false, false);
            var uploads = Path.Combine(standIns.PortalFolder, site, "uploads");
            Assert.True(File.Exists(Path.Combine(uploads, "Stock.txt.gz")));
            Assert.Contains("DataCallString PROCESSFILE", standIns.PortalCalls(site));
            Assert.DoesNotContain("UploadFile UPLOADFILE", standIns.PortalCalls(site));
            Assert.Contains("\"ProcessType\":\"STM\"", File.ReadAllText(Path.Combine(standIns.PortalFolder, site, "tables", "Stock.json")));

            Company(Old);
            Stock(1, "A24", "D100");
            Sql("insert into webRacks values ('R1', 'Front')");
            Upload("ALL", 0, false, false);
            uploads = Path.Combine(standIns.PortalFolder, site, "uploads");
            Assert.True(File.Exists(Path.Combine(uploads, "Stock.txt")));
            Assert.Contains("UploadFile UPLOADFILE", standIns.PortalCalls(site));
            Assert.Contains("GetSetting GETSETTING", standIns.PortalCalls(site));
            // Stock is always processed, unmerged; Racks waits for UploadComplete.
            Assert.Contains("\"ProcessType\":\"ST\"", File.ReadAllText(Path.Combine(standIns.PortalFolder, site, "tables", "Stock.json")));
            Assert.Contains("\"ProcessType\":\"\"", File.ReadAllText(Path.Combine(standIns.PortalFolder, site, "tables", "Racks.json")));
            Assert.Equal(2, standIns.PortalCalls(site).Split('\n').Count(l => l.StartsWith("ProcessFile")));   // Stock and the van stock procedure
        }

        [Fact]
        public void AnEmptyVersionReplyMeansTheOldestPortal()
        {
            Company(null);
            Stock(1, "A24", "D100");

            Upload("Stock Items", 0, false, true);

            Assert.Equal("A24", standIns.PortalTable(site, "Stock").rows.Single()[1]);
            Assert.True(File.Exists(Path.Combine(standIns.PortalFolder, site, "uploads", "Stock.txt")));
        }

        [Fact]
        public void MiniGroupAndTableUploadsSendOnlyTheirTables()
        {
            Company(Modern);
            Stock(1, "A24", "D100");
            Sql("insert into webRacks values ('R1', 'Front')");
            Sql("insert into webPockets2 values ('R1', 1, 'A24', 'D100', 2)");

            Upload("MINI", 1, true, false);
            Assert.NotNull(standIns.PortalTable(site, "Stock").rows);
            Assert.Null(standIns.PortalTable(site, "Racks").rows);
            Assert.Null(standIns.PortalTable(site, "ZZZTimeStamp").rows);

            Upload("PLANNING", 0, false, false);
            Assert.NotNull(standIns.PortalTable(site, "Racks").rows);
            Assert.NotNull(standIns.PortalTable(site, "Pockets").rows);

            File.Delete(Path.Combine(standIns.PortalFolder, site, "tables", "Racks.json"));
            File.Delete(Path.Combine(standIns.PortalFolder, site, "tables", "Pockets.json"));
            Upload("Racks", 0, false, true);
            Assert.NotNull(standIns.PortalTable(site, "Racks").rows);
            Assert.Null(standIns.PortalTable(site, "Pockets").rows);
        }

        [Fact]
        public void StockAndCustomerJobsRunInTheBackgroundAndFinish()
        {
            Company(Modern);
            Stock(1, "A24", "D100");
            Sql("insert into webCustomer(Account, Name) values ('C1', 'Shop')");
            Image("A24", "D100", 0, new byte[] { 9 }, DateTime.Now);
            UtilityFunctions.SaveSetting(dsn, "WSN3", "Y");
            Sql("insert into webNotes(Account, Rep, Notes) values ('C1', 'R1', 'call back')");
            using var control = new WebSiteControl();
            void WaitForJob() { for (var i = 0; i < 600 && control.isRunning(); i++) Thread.Sleep(100); }

            Assert.True(control.UploadStockAndAttributes());
            Assert.False(control.UploadCustomerAndAttributes());   // one job at a time
            WaitForJob();
            Assert.NotNull(standIns.PortalTable(site, "Stock").rows);
            Assert.Null(standIns.PortalTable(site, "Customer").rows);
            Assert.Equal(new byte[] { 9 }, PortalImage("A24", "D100", 0));

            Assert.True(control.UploadNotes());
            WaitForJob();
            Assert.Equal("call back", standIns.PortalTable(site, "Notes").rows.Single()[3]);
            Assert.Null(standIns.PortalTable(site, "Customer").rows);       // the notes alone

            Assert.True(control.UploadCustomerAndAttributes());
            WaitForJob();
            Assert.NotNull(standIns.PortalTable(site, "Customer").rows);
            Assert.False(control.isRunning());
            Assert.Equal("", UtilityFunctions.ReadSettings(dsn, "8010"));
        }

        [Fact]
        public void NewImagesFollowTheSyncDateAllImagesResetItMissingOnesAreAskedFor()
        {
            Company(Modern);
            Image("A24", "D100", 0, new byte[] { 1 }, DateTime.Now.AddDays(-2));
            UtilityFunctions.SaveSetting(dsn, "8001", DateTime.Now.AddDays(-1).ToString("yyyy-MM-dd HH:mm:ss"));

            Upload("", 1, false, false);
            Assert.Null(PortalImage("A24", "D100", 0));

            Upload("", 2, false, false);
            Assert.Equal(new byte[] { 1 }, PortalImage("A24", "D100", 0));

            // The portal lacks the image of stock it received: it asks, and gets it though it is old.
            Stock(7, "B24", "D700");
            Image("B24", "D700", 0, new byte[] { 7 }, DateTime.Now.AddDays(-3));
            Upload("Stock Items", 1, false, true);
            Assert.Equal(new byte[] { 7 }, PortalImage("B24", "D700", 0));
        }

        [Fact]
        public void ValuesAreEncodedByColumnTypeWithPasswordsEncryptedWhenAsked()
        {
            Company(Old);
            UtilityFunctions.SaveSetting(dsn, "8006", "Y");
            PSGlobals.PasswordEncrypt = UtilityFunctions.LoadPasswordEncryption(dsn);
            Sql("create table webExTypes(Flag bit, Missing bit, Amount money, Rate decimal(18, 4), Ratio float, Count int, Empty int, Made datetime, Never datetime, Text nvarchar(50), Blob varbinary(10), password varchar(20))");
            Sql("insert into webExTypes values (1, null, 12.5, 0.1234, 2.5, 42, null, '2024-12-31 23:59:58', null, @p0, @p1, 'secret')", "a/b\tc\r\nd", new byte[] { 1, 2 });

            var culture = Thread.CurrentThread.CurrentCulture;
            Thread.CurrentThread.CurrentCulture = new System.Globalization.CultureInfo("de-DE");     // a machine whose dates use '.'
            try { Upload("Types", 0, false, true); }
            finally { PSGlobals.PasswordEncrypt = false; Thread.CurrentThread.CurrentCulture = culture; }

            var raw = File.ReadAllLines(Path.Combine(standIns.PortalFolder, site, "uploads", "ZZTypes.txt"));
            Assert.Equal("Flag|bit\tMissing|bit\tAmount|money\tRate|decimal\tRatio|float\tCount|int\tEmpty|int\tMade|datetime\tNever|datetime\tText|nvarchar\tBlob|varbinary\tpassword|varchar", raw[0]);
            Assert.StartsWith("1\t0\t12.5000\t0.1234\t2.5\t42\t0\t#31/12/2024 23:59:58#\t#01/01/1900 00:00:00#\ta///b//tc//r//nd\tAQI=\t", raw[1]);
            var row = standIns.PortalTable(site, "ZZTypes").rows.Single();
            Assert.Equal("a/b\tc\r\nd", row[9]);
            Assert.Equal(Crypto.StringEncrypt("secret"), row[11]);
        }

        [Fact]
        public void LargeTablesGoInChunksThatTheportalJoins()
        {
            Company(Old);
            Sql("create table webExBig(Id int, Text nvarchar(max))");
            var text = new string('x', 100000);
            for (var i = 0; i < 8; i++) Sql("insert into webExBig values (@p0, @p1)", i, text);

            Upload("Big", 0, false, true);

            Assert.Equal(8, standIns.PortalTable(site, "ZZBig").rows.Count(r => r[1] == text));
            Assert.True(standIns.PortalCalls(site).Split('\n').Count(l => l.StartsWith("UploadFile")) >= 2);
        }

        [Fact]
        public void UploadStopsWhenThePortalRefusesAndSkipsMissingSources()
        {
            Company(Modern);
            Sql("insert into webPockets2 values ('R1', 1, 'A24', 'D100', 2)");
            Sql("drop table webRacks");

            Upload("PLANNING", 0, false, false);
            Assert.NotNull(standIns.PortalTable(site, "Pockets").rows);

            // Another upload of the site is still running at the portal.
            new wsDataLoad.SecDataLoad { Url = standIns.PortalUrl + "/SecDataLoad.asmx" }.UploadStart(site);
            Stock(1, "A24", "D100");
            Upload("ALL", 0, false, false);
            Assert.Null(standIns.PortalTable(site, "Stock").rows);
            Assert.Equal("", UtilityFunctions.ReadSettings(dsn, "8010"));
        }

        [Fact]
        public void CancelStopsARunningUpload()
        {
            Company(Modern);
            Sql("insert into webDictionary values ('K', 'Key')");
            Stock(1, "A24", "D100");
            using var control = new WebSiteControl();
            var cancelled = false;
            control.updatestatus += m => { if (m.Contains("Dictionary")) control.cancelJob(); cancelled |= m == "Upload Cancelled"; };

            try { control.UploadData("ALL", 1, true, false); }
            finally { WebSiteUpload.CancelUpload = false; }

            Assert.True(cancelled);
            Assert.Null(standIns.PortalTable(site, "Stock").rows);
            Assert.Equal("", UtilityFunctions.ReadSettings(dsn, "8010"));
        }
    }
}
