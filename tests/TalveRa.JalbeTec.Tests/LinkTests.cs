/*
 * Checks WebSiteControl.LinkToControl, the update-file reader JalbeTec.GetLatestJalbeTecURL, the
 * upgrade prompt during start-up, and mail sending, against the StandIns fixture's portal and mail
 * folder. Start-up runs either in this process through TestSupport.RunMain with queued dialog
 * handlers, or as a separate process through TestSupport.RunProgram, whose console output is
 * searched. Files written under PortalFolder are fetched from PortalUrl, as the installer download
 * shows.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Threading;
using System.Windows.Forms;
using TalveRa.JalbeTec.Classes;
using Xunit;

namespace TalveRa.JalbeTec.Tests
{
    /// <summary>The control link (J9), the version check, and mail (J22) against the stand-ins.</summary>
    [Collection("stand-ins")]
    public class LinkTests
    {
        readonly StandIns standIns;
        public LinkTests(StandIns standIns) => this.standIns = standIns;

        /// <summary>
        /// Runs once with soap false and once with true; the flag goes to NewLinkedCompany.
        /// </summary>
        [Theory]
        [InlineData(false)]
        [InlineData(true)]
        public void ControlLinkGivesThePortalAddressAndNoLicence(bool soap)
        {
            standIns.NewLinkedCompany(standIns.NewSite("1.00.000|1.00.000"), soap);

            // A working link saves the portal's SecDataLoad.asmx address as the last connection.
            using (var control = new WebSiteControl())
                Assert.True(control.LinkToControl());

            Assert.Equal(standIns.PortalUrl + "/SecDataLoad.asmx", UtilityFunctions.LoadLastWebServiceConnection(PSGlobals.DSN));
            // Neither licence key is set by the link.
            Assert.Equal("", UtilityFunctions.LoadLicenseKey(PSGlobals.SystemDSN));
            Assert.Equal("", UtilityFunctions.LoadCMLicenseKey(PSGlobals.SystemDSN));
        }

        [Fact]
        public void ControlLinkFallsBackToTheLastKnownConnectionOnlyWhenThereIsOne()
        {
            standIns.NewLinkedCompany(standIns.NewSite(null));
            // Points the control server at a free port, where the connection fails, while no last
            // connection is saved.
            PSGlobals.appSettings.SaveValue("@", "ControlServer", "http://127.0.0.1:" + StandIns.FreePort());

            using (var control = new WebSiteControl())
                Assert.False(control.LinkToControl());

            // With a saved last connection and WSN6 set to Y, the link succeeds through it.
            UtilityFunctions.SaveLastWebServiceConnection(PSGlobals.DSN, standIns.PortalUrl + "/SecDataLoad.asmx");
            UtilityFunctions.SaveSetting(PSGlobals.DSN, "WSN6", "Y");
            using (var control = new WebSiteControl())
                Assert.True(control.LinkToControl());
        }

        [Fact]
        public void VersionCheckReadsTheUpdateFile()
        {
            standIns.NewLinkedCompany(standIns.NewSite(null));
            var file = Path.Combine(Directory.CreateDirectory(Path.Combine(standIns.PortalFolder, "JalbeTec")).FullName, "JalbeTecUpdate.txt");

            // Only the values under [JalbeTec Update] are returned; the sections before and after
            // it are skipped.
            File.WriteAllText(file, "[Other]\r\nProductVersion = 9.9.9.9\r\n[JalbeTec Update]\r\nProductVersion = 1.0.0.0\r\nURL = http://host/setup.exe\r\n[Next]\r\nProductVersion = 2.0.0.0\r\n");
            var details = JalbeTec.GetLatestJalbeTecURL();
            Assert.Equal("1.0.0.0", details.ProductVersion);
            Assert.Equal("http://host/setup.exe", details.URL);

            // A section named only Update is read as well.
            File.WriteAllText(file, "[Update]\r\nProductVersion = 1.2.0.0\r\n");
            Assert.Equal("1.2.0.0", JalbeTec.GetLatestJalbeTecURL().ProductVersion);

            File.Delete(file);
            // No file gives null.
            Assert.Null(JalbeTec.GetLatestJalbeTecURL());
        }

        [Fact]
        public void UpgradePromptFetchesTheInstallerOnYesAndGoesOnOnNo()
        {
            var folder = standIns.NewLinkedCompany(standIns.NewSite("1.00.000|1.04.000|N"));
            var updates = Directory.CreateDirectory(Path.Combine(standIns.PortalFolder, "JalbeTec")).FullName;
            File.WriteAllText(Path.Combine(updates, "JalbeTecUpdate.txt"), "[JalbeTec Update]\r\nProductVersion = 1.2.0.0\r\nURL = " + standIns.PortalUrl + "/JalbeTec/JalbeTecSetup.exe\r\n");
            File.WriteAllText(Path.Combine(updates, "JalbeTecSetup.exe"), "installer");
            UtilityFunctions.SaveLastVersion(PSGlobals.DSN, "1.0.0.0");
            var installer = Path.Combine(PSGlobals.InternetServices, "JalbeTecSetup1.2.0.0.exe");     // named after the version
            var seen = new List<string>();
            // Answers the upgrade message box with the given result and cancels the licence dialog
            // if it comes. The message box is matched by type name.
            void Run(DialogResult answer) => TestSupport.OnUiThread(() =>
            {
                TestSupport.WhenShown<Form>(f => { seen.Add(f.Text); f.DialogResult = answer; }, f => f.GetType().Name == "MessageBoxForm");
                TestSupport.WhenShown<dlgLicenseKey>(d => { seen.Add(d.GetType().Name); d.Cancel_Button_Click(null, EventArgs.Empty); });
                TestSupport.RunMain("/A:" + folder, "/D:A");
            });

            try
            {
                Run(DialogResult.No);
                // No: nothing is fetched, and the start goes on to the licence.
                Assert.Equal(new[] { "CM Web Link Upgrade", "dlgLicenseKey" }, seen);
                Assert.False(File.Exists(installer));

                seen.Clear();
                Run(DialogResult.Yes);
                // Yes: the installer is fetched and the licence is never asked for.
                Assert.Equal(new[] { "CM Web Link Upgrade" }, seen);
                Assert.Equal("installer", File.ReadAllText(installer));

                seen.Clear();
                File.Delete(installer);
                File.Delete(Path.Combine(updates, "JalbeTecSetup.exe"));       // the download fails
                TestSupport.OnUiThread(() =>
                {
                    // A second handler, queued inside the first, catches a different message box
                    // and records its caption too.
                    TestSupport.WhenShown<Form>(f => { seen.Add(f.Text); TestSupport.WhenShown<Form>(m => { seen.Add(m.Text); m.Close(); }, m => m != f && m.GetType().Name == "MessageBoxForm"); f.DialogResult = DialogResult.Yes; }, f => f.GetType().Name == "MessageBoxForm");
                    TestSupport.WhenShown<dlgLicenseKey>(d => { seen.Add(d.GetType().Name); d.Cancel_Button_Click(null, EventArgs.Empty); });
                    TestSupport.RunMain("/A:" + folder, "/D:A");
                });
                Assert.Equal(new[] { "CM Web Link Upgrade", "CM Web Link Upgrade", "dlgLicenseKey" }, seen);     // told, and the start goes on
            }
            finally
            {
                // Removes the update folder so later tests find no update file.
                Directory.Delete(updates, true);
                NLog.LogManager.Configuration = null;
            }
        }

        [Fact]
        public void StartGoesOnWhenTheUpdateFileCannotBeRead()
        {
            var folder = standIns.NewLinkedCompany(standIns.NewSite(null));
            // SaveSettings writes this to disk, because RunProgram starts a separate process that
            // reads the settings from there.
            PSGlobals.appSettings.SaveValue("@", "UpdateServer", "http://127.0.0.1:" + StandIns.FreePort());
            PSGlobals.appSettings.SaveSettings();
            UtilityFunctions.SaveLastVersion(PSGlobals.DSN, "1.0.0.0");

            var (_, output) = TestSupport.RunProgram("/A:" + folder + " /D:A /UPLOAD");

            Assert.DoesNotContain("NullReferenceException", output);
            // The control link still reached the portal.
            Assert.Contains("LinkToControl Using URL " + standIns.PortalUrl, output);
            Assert.Contains("No Valid License Key", output);
        }

        [Fact]
        public void TestAlertAndErrorLogLinesArriveAsMail()
        {
            var folder = standIns.NewLinkedCompany(standIns.NewSite(null));
            // Mails already in the folder, counted so that only new ones are checked.
            var before = Directory.Exists(standIns.MailFolder) ? Directory.GetFiles(standIns.MailFolder).Length : 0;

            Assert.True(new SendEmail().Send("Test email message"));
            // Files sorted by name; the last one is taken as the newest mail.
            var mail = File.ReadAllText(Directory.GetFiles(standIns.MailFolder).OrderBy(f => f).Last());
            Assert.Contains("X-Envelope-To: <errors@localhost>", mail);
            Assert.Contains("Subject: CM Web Link", mail);

            // The licence refusal is logged as an Error, which NLog mails.
            TestSupport.RunProgram("/A:" + folder + " /D:A /UPLOAD");
            // Polls up to 5 s for both new mails, the test message and the logged error.
            for (var i = 0; i < 50 && Directory.GetFiles(standIns.MailFolder).Length < before + 2; i++) Thread.Sleep(100);
            Assert.Equal(before + 2, Directory.GetFiles(standIns.MailFolder).Length);
        }
    }
}
