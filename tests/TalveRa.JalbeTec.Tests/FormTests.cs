using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Threading;
using System.Windows.Forms;
using Exponential.Shared.Utility;
using TalveRa.JalbeTec.Classes;
using Xunit;

namespace TalveRa.JalbeTec.Tests
{
    /// <summary>Start-up (J2), the setup screens (J3-J12) and the main window (J21), filled in as a user would.</summary>
    [Collection("stand-ins")]
    public class FormTests
    {
        /// <summary>
        /// Fixture shared by the collection: it makes sites and linked companies, and gives the SQL
        /// port, the portal address and portal tables, and settings folders.
        /// </summary>
        readonly StandIns standIns;
        public FormTests(StandIns standIns) => this.standIns = standIns;

        /// <summary>
        /// Meant to run from a WhenShown handler queued just before the owning dialog's
        /// cmdSetDSN_Click, so it acts on the server dialog that click opens.
        /// </summary>
        static void FillConnection(dlgSetDSN d, string server, string database, string user, string password)
        {
            d.txtServerName.Text = server;
            d.txtDatabaseName.Text = database;
            d.txtUserName.Text = user;
            d.txtPassword.Text = password;
            d.cmdOK.PerformClick();
        }

        [Fact]
        public void StartUpAsksForWhatIsMissingKeepsItAndStopsAtTheLicence()
        {
            // NewLinkedCompany returns the company folder, which every RunMain below gets as its
            // /A: argument.
            var folder = standIns.NewLinkedCompany(standIns.NewSite("1.00.000|1.04.000|N"));
            // Database names taken from the current connection strings, so that the dialogs below
            // reconnect to the same databases.
            var system = PSGlobals.GetConString(PSGlobals.SystemDSN, "Initial Catalog=");
            var company = PSGlobals.GetConString(PSGlobals.DSN, "Initial Catalog=");
            // Host and port joined by a comma, the form SQL Server uses for a non-default port.
            var server = "127.0.0.1," + standIns.SqlPort;
            // Adds company B, with its name stored through Crypto.StringEncrypt, so the pick list
            // shows two companies.
            StandIns.Scalar(PSGlobals.SystemDSN, "insert into SYSTEM(TYPE, KEYFIELD, SUBKEY, BUFFER) values ('C', 'COMPANYNAME', 'B', @p0)", Crypto.StringEncrypt("Beta"));
            // Kept before start-up runs, because the checks afterwards read the saved settings
            // through it.
            var dsn = PSGlobals.DSN;
            Microsoft.Win32.Registry.CurrentUser.DeleteSubKeyTree(@"Software\Exponential", false);     // no connection copies of another test
            // Only the hosts and mail stay: the connections and the folder are asked for.
            File.WriteAllText(Path.Combine(folder, "CMSettings.xml"), System.Text.RegularExpressions.Regex.Replace(File.ReadAllText(Path.Combine(folder, "CMSettings.xml")), "<Connection ID=\"(System Data Source|Company Data Source|Internet Services)\"[^>]*/>", ""));
            StandIns.Scalar(dsn, "delete from COMPANY");
            // Dialog type names, in the order their handlers ran.
            var seen = new List<string>();
            void Note(Form f) => seen.Add(f.GetType().Name);
            // One entry per connection dialog, read right after its server dialog has closed.
            var enabledAfterServer = new List<bool>();

            TestSupport.OnUiThread(() =>
            {
                // The dlgSetDSN handler is queued inside this one, so it is armed only once
                // dlgSystemDSN is up; OK then lets start-up go on to the next question.
                TestSupport.WhenShown<dlgSystemDSN>(d => { Note(d); TestSupport.WhenShown<dlgSetDSN>(s => FillConnection(s, server, system, "sa", "pw")); d.cmdSetDSN_Click(null, EventArgs.Empty); enabledAfterServer.Add(d.Enabled); d.OK_Button_Click(null, EventArgs.Empty); });
                // Each entry is the company letter, two spaces, a hyphen and the name. OK accepts
                // the default choice, which the WSN7 check below shows to be A.
                TestSupport.WhenShown<dlgPickCompany>(d => { Note(d); Assert.Equal(new[] { "A  - Demo Co", "B  - Beta" }, d.cboCompanies.Items.Cast<string>()); d.OK_Button_Click(null, EventArgs.Empty); });
                // The WebShop log checked later must appear under this IS path.
                TestSupport.WhenShown<dlgInternetServices>(d => { Note(d); d.txtISPath.Text = Path.Combine(folder, "IS"); d.OK_Button_Click(null, EventArgs.Empty); });
                TestSupport.WhenShown<dlgCompanyDSN>(d => { Note(d); TestSupport.WhenShown<dlgSetDSN>(s => FillConnection(s, server, company, "sa", "pw")); d.cmdSetDSN_Click(null, EventArgs.Empty); enabledAfterServer.Add(d.Enabled); d.OK_Button_Click(null, EventArgs.Empty); });
                TestSupport.RunMain("/A:" + folder);
            });
            Assert.Equal(new[] { "dlgSystemDSN", "dlgPickCompany", "dlgInternetServices", "dlgCompanyDSN" }, seen);
            Assert.Equal(new[] { true, true }, enabledAfterServer);     // the server dialog gives its owner back

            // Second start: the connections and the folder are now stored, so only the company,
            // the web service link and the licence are asked for.
            seen.Clear();
            string caption = null;
            TestSupport.OnUiThread(() =>
            {
                TestSupport.WhenShown<dlgPickCompany>(d => { Note(d); d.OK_Button_Click(null, EventArgs.Empty); });
                TestSupport.WhenShown<dlgWebService>(d => { Note(d); d.txtWebService.Text = "www.shop.example"; d.txtWebSiteKey.Text = "KEY"; d.OK_Button_Click(null, EventArgs.Empty); });
                TestSupport.WhenShown<dlgLicenseKey>(d =>
                {
                    Note(d);
                    // Armed before the click; calling the returned function afterwards gives the
                    // caption of the message box that click raised.
                    var message = TestSupport.WhenMessageShown();
                    d.txtLicenseKey.Text = "NOT-A-VALID-KEY";
                    d.OK_Button_Click(null, EventArgs.Empty);
                    caption = message();
                    // The refused key is cleared from the box.
                    Assert.Equal("", d.txtLicenseKey.Text);
                    d.OK_Button_Click(null, EventArgs.Empty);            // empty: refused without a word
                    // Cancel ends this start at the licence.
                    d.Cancel_Button_Click(null, EventArgs.Empty);
                });
                TestSupport.RunMain("/A:" + folder);
            });
            Assert.Equal(new[] { "dlgPickCompany", "dlgWebService", "dlgLicenseKey" }, seen);
            Assert.Equal("Information", caption);
            // WSN7 is "A-" plus the company database name.
            Assert.Equal("A-" + company, UtilityFunctions.ReadSettings(dsn, "WSN7"));
            // Kept so the next start can be checked not to change it.
            var guid = UtilityFunctions.ReadSettings(dsn, "GUID");
            Assert.Equal("www.shop.example", UtilityFunctions.ReadSettings(dsn, "8000"));
            Assert.Equal(standIns.PortalUrl + "/SecDataLoad.asmx", UtilityFunctions.ReadSettings(dsn, "8004"));
            Assert.Equal("", UtilityFunctions.LoadLicenseKey(PSGlobals.SystemDSN));
            // The log name carries the local date in yyyy-MM-dd form.
            Assert.True(File.Exists(Path.Combine(folder, "IS", "WebShop", "WebShopLog" + DateTime.Now.ToString("yyyy-MM-dd") + ".log")));

            // Third start, now with /D:A as well.
            seen.Clear();
            TestSupport.OnUiThread(() =>
            {
                // The filter hands only the licence dialog to this handler.
                TestSupport.WhenShown<Form>(d => { Note(d); ((dlgLicenseKey)d).Cancel_Button_Click(null, EventArgs.Empty); }, f => f is dlgLicenseKey);
                TestSupport.RunMain("/A:" + folder, "/D:A");
            });
            Assert.Equal(new[] { "dlgLicenseKey" }, seen);
            // GUID stays the same across starts.
            Assert.Equal(guid, UtilityFunctions.ReadSettings(dsn, "GUID"));

            seen.Clear();
            // With every COMPANYNAME row gone, the pick list has nothing to offer.
            StandIns.Scalar(PSGlobals.SystemDSN, "delete from SYSTEM where KEYFIELD = 'COMPANYNAME'");
            TestSupport.OnUiThread(() =>
            {
                // OK is tried on the empty list before Cancel ends the start.
                TestSupport.WhenShown<dlgPickCompany>(d => { Note(d); Assert.Empty(d.cboCompanies.Items); d.OK_Button_Click(null, EventArgs.Empty); d.Cancel_Button_Click(null, EventArgs.Empty); });
                TestSupport.RunMain("/A:" + folder);
            });
            Assert.Equal(new[] { "dlgPickCompany" }, seen);     // no company yet: an empty choice
            // Drops the NLog configuration left by the RunMain calls, so it does not carry into
            // the next test.
            NLog.LogManager.Configuration = null;
        }

        [Fact]
        public void ConnectionDialogsSaveWhatTheNextStartReadsWithTheirDefaults()
        {
            // A fresh settings folder, so only what these dialogs save is read back.
            var folder = TestSupport.NewSettingsFolder();
            // With MaintainRegistry set to Y, the registry copies checked at the end are expected
            // to be written.
            PSGlobals.appSettings.SaveValue("@", "MaintainRegistry", "Y");
            Microsoft.Win32.Registry.CurrentUser.DeleteSubKeyTree(@"Software\Exponential", false);

            TestSupport.OnUiThread(() =>
            {
                // Built directly rather than through start-up. Each dialog gets its server details
                // through dlgSetDSN and is then confirmed with OK.
                using var sys = new dlgSystemDSN();
                // User and password are left blank here; they come back below as a fixed default
                // user and password.
                TestSupport.WhenShown<dlgSetDSN>(s => FillConnection(s, "sys-server", "SYSDB", "", ""));
                sys.cmdSetDSN_Click(null, EventArgs.Empty);
                sys.OK_Button_Click(null, EventArgs.Empty);

                using var co = new dlgCompanyDSN("A");
                TestSupport.WhenShown<dlgSetDSN>(s => FillConnection(s, "co-server", "CODB", "user", "secret"));
                co.cmdSetDSN_Click(null, EventArgs.Empty);
                co.OK_Button_Click(null, EventArgs.Empty);

                using var stage = new dlgStageDSN("");
                TestSupport.WhenShown<dlgSetDSN>(s => FillConnection(s, "stage-server", "STAGEDB", "st", "pw"));
                stage.cmdSetDSN_Click(null, EventArgs.Empty);
                stage.OK_Button_Click(null, EventArgs.Empty);
            });

            // Reloads from the folder as the next start would, so the checks see what was saved
            // rather than values still held in memory.
            PSGlobals.InitAppSettings(folder);
            PSGlobals.LoadSystemDsn();
            Assert.Equal("Persist Security Info=true;Initial Catalog=SYSDB;Data Source=sys-server;User Id=cardman;Password=<default-password>", PSGlobals.SystemDSN);
            Assert.Equal(PSGlobals.getDefaultProvider(), PSGlobals.SysProvider);
            PSGlobals.LoadDsn("A");
            Assert.Equal("Persist Security Info=true;Initial Catalog=CODB;Data Source=co-server;User Id=user;Password=secret", PSGlobals.DSN);
            // Of the ten out values, only the connection string is checked.
            PSGlobals.LoadStageDsn("A", out var stageDsn, out _, out _, out _, out _, out _, out _, out _, out _);
            Assert.Equal("Persist Security Info=true;Initial Catalog=STAGEDB;Data Source=stage-server;User Id=st;Password=pw", stageDsn);
            // Each literal holds two backslash characters between the key parts and is passed as
            // given.
            Assert.Equal("co-server", PSGlobals.ReadRegistryString("Data Sources\\\\TalveRa Company Database A", "DS Name"));
            Assert.Equal("sys-server", PSGlobals.ReadRegistryString("Data Sources\\\\TalveRa System Database", "DS Name"));
            // For the staging link, the database name is stored under DS Local Path.
            Assert.Equal("STAGEDB", PSGlobals.ReadRegistryString("Data Sources\\\\SQL Server SQL Database for Company A", "DS Local Path"));
            // Clears the registry key so the next test cannot pick up these copies.
            Microsoft.Win32.Registry.CurrentUser.DeleteSubKeyTree(@"Software\Exponential", false);
        }

        [Fact]
        public void FolderDialogsSaveTheFoldersAndAnswerImageFlags()
        {
            // The fixture's own settings folder this time, not TestSupport's.
            var folder = standIns.NewSettingsFolder();

            TestSupport.OnUiThread(() =>
            {
                using var inet = new dlgInternetServices("A");
                inet.txtISPath.Text = Path.Combine(folder, "NewIS");
                inet.OK_Button_Click(null, EventArgs.Empty);

                using var images = new dlgImagesPath("A");
                images.txtIMPath.Text = Path.Combine(folder, "Images");
                images.txtQIPath.Text = Path.Combine(folder, "Answers");
                // Looked up by control name through TestSupport.Find.
                TestSupport.Find<CheckBox>(images, "chkRepFolder").Checked = true;
                TestSupport.Find<CheckBox>(images, "chkQIDFolder").Checked = true;
                images.OK_Button_Click(null, EventArgs.Empty);
            });

            // Reread from disk, so the Load calls below see only saved values.
            PSGlobals.InitAppSettings(folder);
            Assert.True(PSGlobals.LoadInternetServicesPath("A"));
            // WebShop is added to the chosen folder, and an Orders folder is made inside it.
            Assert.Equal(Path.Combine(folder, "NewIS", "WebShop"), PSGlobals.InternetServices);
            Assert.True(Directory.Exists(Path.Combine(folder, "NewIS", "WebShop", "Orders")));
            PSGlobals.LoadImagesPath("A");
            Assert.Equal(Path.Combine(folder, "Images"), PSGlobals.ImagePath);
            PSGlobals.LoadAnswerImagesPath("A");
            Assert.Equal(Path.Combine(folder, "Answers"), PSGlobals.AnswerImagePath);
            // Only the two ticked flags are set; the other two stay false.
            Assert.True(PSGlobals.AnswerImagePathByRep && PSGlobals.AnswerImagePathByQID);
            Assert.False(PSGlobals.AnswerImagePathByAccount || PSGlobals.AnswerImagePathByQN);
        }

        [Fact]
        public void WebServiceDialogSavesTheLinkAndChecksIt()
        {
            // NewSite returns the site key, which is typed as the web site key.
            var site = standIns.NewSite(null);
            standIns.NewLinkedCompany(site);
            var dsn = PSGlobals.DSN;
            var shown = false;

            TestSupport.OnUiThread(() =>
            {
                using var dlg = new dlgWebService("A");
                dlg.txtWebService.Text = "www.other-shop.example";
                dlg.txtWebSiteKey.Text = site;
                dlg.txtProxyAddress.Text = "";
                // Ticking useWebService is what sets WSN6 to Y, as checked below.
                TestSupport.Find<CheckBox>(dlg, "useWebService").Checked = true;
                dlg.OK_Button_Click(null, EventArgs.Empty);
                // OK leaves DialogResult.OK, so the link with the typed details went through.
                Assert.Equal(DialogResult.OK, dlg.DialogResult);

                // With no control server answering and no last connection, the link fails and says so.
                PSGlobals.appSettings.SaveValue("@", "ControlServer", "http://127.0.0.1:" + StandIns.FreePort());
                UtilityFunctions.SaveLastWebServiceConnection(dsn, "");
                // The new dialog loads the values the first one saved, so only OK is pressed.
                using var again = new dlgWebService("A");
                var message = TestSupport.WhenMessageShown();
                again.OK_Button_Click(null, EventArgs.Empty);
                // message() gives null when no message box appeared.
                shown = message() != null;
            });

            Assert.Equal("www.other-shop.example", UtilityFunctions.LoadWebService(dsn));
            Assert.Equal(site, UtilityFunctions.LoadWebSiteKey(dsn));
            Assert.Equal("Y", UtilityFunctions.ReadSettings(dsn, "WSN6"));
            Assert.True(shown);
        }

        [Fact]
        public void LinkOptionsAreSavedAndResetStatusClearsTheLocks()
        {
            standIns.NewLinkedCompany(standIns.NewSite(null));
            var dsn = PSGlobals.DSN;
            // A current timestamp in 8010, so the reset can be seen to empty it.
            UtilityFunctions.SaveSetting(dsn, "8010", DateTime.Now.ToString("yyyy-MM-dd HH:mm:ss"));
            PSGlobals.appSettings.GetConnection("@", "SMTP Settings").Attributes.RemoveNamedItem("Subject");     // optional when read

            TestSupport.OnUiThread(() =>
            {
                using var dlg = new dlgSetupOptions("A");
                // ShowDialog returns only after the dialog closes, so this handler ends by
                // pressing butUpdate.
                TestSupport.WhenShown<dlgSetupOptions>(d =>
                {
                    // The fields open with the stored company name and mail server.
                    Assert.Equal("Demo Co", TestSupport.Find<TextBox>(d, "tCompanyName").Text);
                    Assert.Equal("127.0.0.1", TestSupport.Find<TextBox>(d, "EMailServer").Text);
                    TestSupport.Find<CheckBox>(d, "chkSyncRepNotes").Checked = true;
                    TestSupport.Find<CheckBox>(d, "DoNotForceStock").Checked = true;
                    TestSupport.Find<TextBox>(d, "EMailPassword").Text = "mailpw";
                    TestSupport.Find<TextBox>(d, "tCompanyName").Text = "Alpha Cards";
                    // Reset is pressed before the update saves the fields.
                    TestSupport.Find<Button>(d, "btnResetStatus").PerformClick();
                    TestSupport.Find<Button>(d, "butUpdate").PerformClick();
                });
                dlg.ShowDialog();
            });

            // After the two boxes are ticked, WSN3 and WSN5 read Y and WSN4 reads N.
            Assert.Equal("Y", UtilityFunctions.ReadSettings(dsn, "WSN3"));
            Assert.Equal("N", UtilityFunctions.ReadSettings(dsn, "WSN4"));
            Assert.Equal("Y", UtilityFunctions.ReadSettings(dsn, "WSN5"));
            Assert.Equal("", UtilityFunctions.ReadSettings(dsn, "8010"));
            Assert.Equal("Alpha Cards", Crypto.StringDecrypt(UtilityFunctions.LoadSystemTable(PSGlobals.SystemDSN, "C", "COMPANYNAME", "A")));
            var smtp = PSGlobals.appSettings.GetConnection("@", "SMTP Settings");
            // The mail password is stored only in encrypted form, and the Subject removed earlier
            // is written back with a default.
            Assert.Equal("mailpw", Crypto.StringDecrypt(smtp.Attributes["EncPassword"].Value));
            Assert.Null(smtp.Attributes["Password"]);
            Assert.Equal("CM Web Link Error Report", smtp.Attributes["Subject"].Value);
        }

        [Fact]
        public void AboutShowsTheUnlicensedState()
        {
            standIns.NewLinkedCompany(standIns.NewSite(null));
            string key = null, version = null;

            TestSupport.OnUiThread(() =>
            {
                using var dlg = new dlgAbout();
                TestSupport.WhenShown<dlgAbout>(d => { key = d.lblLicenceKey.Text; version = d.lblVersion.Text; d.Close(); });
                dlg.ShowDialog();
            });

            // With no licence stored, the key label shows DEMO.
            Assert.Contains("DEMO", key);
            Assert.Contains("1.0.0.0", version);
        }

        /// <summary>
        /// Looks at top-level menu items and their direct drop-down items only. Single throws when
        /// no item or more than one has the name, so a renamed item fails the test at once.
        /// </summary>
        static ToolStripMenuItem Item(frmMain f, string name) =>
            f.MainMenuStrip.Items.OfType<ToolStripMenuItem>().SelectMany(i => new[] { i }.Concat(i.DropDownItems.OfType<ToolStripMenuItem>())).Single(i => i.Name == name);

        [Fact]
        public void MainWindowOpensEverySetupScreenAndClearsLocks()
        {
            var site = standIns.NewSite("1.00.000 3.00.000|1.04.000|N");
            standIns.NewLinkedCompany(site);
            var dsn = PSGlobals.DSN;
            // One rack row, which the single-table upload below must carry to the portal.
            StandIns.Scalar(dsn, "insert into webRacks values ('R1', 'Front')");
            var opened = new List<string>();

            TestSupport.OnUiThread(() =>
            {
                using var main = new frmMain();
                main.Show();
                // Lets the form finish loading before its caption and layout are checked.
                Application.DoEvents();
                Assert.EndsWith(" - A", main.Text);
                Assert.Equal("Upload All", main.butUploadAll.Text);
                // The two buttons must not overlap.
                Assert.False(main.butUploadAll.Bounds.IntersectsWith(main.butGetOrders.Bounds));
                Assert.All(main.MainMenuStrip.Items.OfType<ToolStripMenuItem>().SelectMany(i => i.DropDownItems.OfType<ToolStripMenuItem>()), i => Assert.NotEqual("", i.Text));

                foreach (var (item, type) in new[] { ("SetupSystemConnectionToolStripMenuItem", typeof(dlgSystemDSN)), ("SetupCompanyConnectionToolStripMenuItem", typeof(dlgCompanyDSN)),
                             ("setupStagingConnectionToolStripMenuItem", typeof(dlgStageDSN)), ("SetupInternetServicesPathToolStripMenuItem", typeof(dlgInternetServices)),
                             ("SetupImagesPathToolStripMenuItem", typeof(dlgImagesPath)), ("SetupWebServiceURLToolStripMenuItem", typeof(dlgWebService)),
                             ("webLinkOptionsToolStripMenuItem", typeof(dlgSetupOptions)), ("EnterLicenseKeyToolStripMenuItem", typeof(dlgLicenseKey)), ("AboutToolStripMenuItem", typeof(dlgAbout)) })
                {
                    // A handler per menu item, queued just before its click. It matches the exact
                    // dialog type and closes it, so the click returns.
                    TestSupport.WhenShown<Form>(f => { opened.Add(f.GetType().Name); f.Close(); }, f => f.GetType() == type);
                    Item(main, item).PerformClick();
                }

                // Both settings are filled so the two clear items below can be seen to empty them.
                UtilityFunctions.SaveSetting(dsn, "8010", DateTime.Now.ToString("yyyy-MM-dd HH:mm:ss"));
                UtilityFunctions.SaveSetting(dsn, "8013", "someone|1");
                Item(main, "clearUploadLockToolStripMenuItem").PerformClick();
                Item(main, "clearDownloadLockToolStripMenuItem").PerformClick();

                var preload = Item(main, "preloadDisabled");
                // Each click flips Checked.
                preload.PerformClick();
                Assert.True(preload.Checked);
                preload.PerformClick();
                Assert.False(preload.Checked);

                // Upload one table picked from the list.
                TestSupport.WhenShown<SelectTable>(t => { t.lstOptions.SelectedItem = "Racks"; t.OK_Button.PerformClick(); });
                Item(main, "uploadSpecificTableToolStripMenuItem").PerformClick();
                // Polls up to 600 times 100 ms, about 60 s, for the portal's Racks table, then up
                // to 10 s for cmdCancel to hide. DoEvents keeps the window's messages flowing
                // while waiting on the UI thread.
                for (var i = 0; i < 600 && standIns.PortalTable(site, "Racks").rows == null; i++) { Application.DoEvents(); Thread.Sleep(100); }
                for (var i = 0; i < 100 && main.cmdCancel.Visible; i++) { Application.DoEvents(); Thread.Sleep(100); }
                main.Close();
            });

            Assert.Equal(new[] { "dlgSystemDSN", "dlgCompanyDSN", "dlgStageDSN", "dlgInternetServices", "dlgImagesPath", "dlgWebService", "dlgSetupOptions", "dlgLicenseKey", "dlgAbout" }, opened);
            Assert.Equal("", UtilityFunctions.ReadSettings(dsn, "8010"));
            Assert.Equal("", UtilityFunctions.ReadSettings(dsn, "8013"));
            // The portal holds exactly one rack row, and its first column is R1.
            Assert.Equal("R1", standIns.PortalTable(site, "Racks").rows.Single()[0]);
        }
    }
}
