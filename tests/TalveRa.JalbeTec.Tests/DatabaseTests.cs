/*
 * Runs the database start-up checks and the UtilityFunctions settings and lock helpers against
 * fresh databases from the StandIns fixture. Company settings are split by key: shared keys are
 * also written to the system COMPANY table under the company letter and read back from there,
 * while other keys stay in the company database. The upload lock is held in the 8010 setting and
 * the download lock in 8013, each cleared back to an empty string.
 */
using System;
using System.IO;
using TalveRa.JalbeTec.Classes;
using Xunit;

namespace TalveRa.JalbeTec.Tests
{
    [Collection("stand-ins")]
    public class DatabaseTests
    {
        readonly StandIns standIns;
        public DatabaseTests(StandIns standIns) => this.standIns = standIns;

        [Fact]
        public void StartUpStepsPrepareFreshDatabases()
        {
            var (system, company) = standIns.NewDatabases();

            Assert.True(UtilityFunctions.CheckSystemLogon(system));
            Assert.True(UtilityFunctions.CheckSystemCompanyTable(system));
            // CheckSystemCompanyTable sets this flag as a side effect; the second call below shows
            // that checking a table that already exists still succeeds.
            Assert.True(UtilityFunctions.SystemCompany);
            Assert.True(UtilityFunctions.CheckSystemCompanyTable(system));
            Assert.True(UtilityFunctions.CheckSystemDrawing(system));
            Assert.True(UtilityFunctions.CheckLogon(company));

            UtilityFunctions.CheckCompanyRecordsExist(company);
            // The four state keys 8010 to 8013 are created with an empty buffer, which is how the
            // lock helpers read "not held".
            Assert.Equal(4, StandIns.Scalar(company, "select count(*) from COMPANY where KEYFIELD in ('8010','8011','8012','8013') and SBUFFER = ''"));

            UtilityFunctions.SaveSetting(company, "8002", "SITEKEY");
            UtilityFunctions.SaveSetting(company, "WSN6", "Y");
            UtilityFunctions.SaveSetting(company, "0000", "not shared");
            // CheckCompanyCopy copies keys such as 8002 and WSN6 into the system table under
            // letter A. The third query shows that 0000 is not copied.
            Assert.True(UtilityFunctions.CheckCompanyCopy("A", company));
            Assert.Equal("SITEKEY", StandIns.Scalar(system, "select SBUFFER from COMPANY where COMPANYLETTER = 'A' and KEYFIELD = '8002'"));
            Assert.Equal("Y", StandIns.Scalar(system, "select SBUFFER from COMPANY where COMPANYLETTER = 'A' and KEYFIELD = 'WSN6'"));
            Assert.Null(StandIns.Scalar(system, "select SBUFFER from COMPANY where KEYFIELD = '0000'"));
        }

        [Fact]
        public void ProgramStartWritesTheDatabaseIdentityOnce()
        {
            var folder = standIns.NewSettingsFolder();
            var company = PSGlobals.DSN;

            // No portal address is set, so the run stops with "No Web Service Path", but the GUID
            // and WSN7 are written before that point. For example, Initial Catalog=Sales gives
            // WSN7 "A-Sales".
            var (_, output) = TestSupport.RunProgram("/A:" + folder + " /D:A /UPLOAD");
            Assert.Contains("No Web Service Path", output);
            var guid = UtilityFunctions.ReadSettings(company, "GUID");
            Assert.Equal("A-" + PSGlobals.GetConString(company, "Initial Catalog="), UtilityFunctions.ReadSettings(company, "WSN7"));
            Assert.True(Guid.TryParse(guid, out _));

            // A second start must keep the GUID from the first, so the identity is written only
            // when it is missing.
            TestSupport.RunProgram("/A:" + folder + " /D:A /UPLOAD");
            Assert.Equal(guid, UtilityFunctions.ReadSettings(company, "GUID"));
            Assert.True(File.Exists(Path.Combine(folder, "IS", "WebShop", "WebShopLog" + DateTime.Now.ToString("yyyy-MM-dd") + ".log")));
        }

        [Fact]
        public void ConnectionChecksFailWhenNoServerAnswers()
        {
            // ClosedDsn names a server that does not answer; the checks must return false rather
            // than throw.
            var closed = StandIns.ClosedDsn();

            Assert.False(UtilityFunctions.CheckSystemLogon(closed));
            Assert.False(UtilityFunctions.CheckLogon(closed));
        }

        [Fact]
        public void SharedKeysLiveInTheSystemCompanyTableOthersInTheCompanyDatabase()
        {
            var (system, company) = standIns.NewDatabases();
            UtilityFunctions.CheckSystemCompanyTable(system);
            UtilityFunctions.CheckCompanyCopy("A", company);

            // Key 8000 is shared and goes to both tables, while WSN3 stays only in the company
            // database. 8010 is also not shared, so its empty value is never written to the system
            // table but still reads back as "".
            UtilityFunctions.SaveSetting(company, "8000", "http://portal");
            UtilityFunctions.SaveSetting(company, "WSN3", "Y");
            UtilityFunctions.SaveSetting(company, "8010", "");
            UtilityFunctions.SaveSetting(company, "8000", "http://portal2");

            Assert.Equal("http://portal2", UtilityFunctions.ReadSettings(company, "8000"));
            Assert.Equal("http://portal2", StandIns.Scalar(system, "select SBUFFER from COMPANY where COMPANYLETTER = 'A' and KEYFIELD = '8000'"));
            Assert.Equal("http://portal2", StandIns.Scalar(company, "select SBUFFER from COMPANY where KEYFIELD = '8000'"));
            Assert.Equal("Y", UtilityFunctions.ReadSettings(company, "WSN3"));
            Assert.Null(StandIns.Scalar(system, "select SBUFFER from COMPANY where KEYFIELD = '8010'"));
            Assert.Equal("", UtilityFunctions.ReadSettings(company, "8010"));

            // The system copy wins for shared keys: a value only in the company database is not seen.
            StandIns.Scalar(company, "update COMPANY set SBUFFER = 'company only' where KEYFIELD = '8000'");
            Assert.Equal("http://portal2", UtilityFunctions.ReadSettings(company, "8000"));
        }

        [Fact]
        public void SystemTableRowsAreReadAndUpdatedButNeverAdded()
        {
            var (system, _) = standIns.NewDatabases();

            // Saving to a row that does not exist adds nothing, and loading a missing row gives ""
            // rather than null.
            UtilityFunctions.SaveSystemTable(system, "S", "MAIN", "0002", "key");
            Assert.Equal("", UtilityFunctions.LoadSystemTable(system, "S", "MAIN", "0002"));

            StandIns.Scalar(system, "insert into SYSTEM(TYPE, KEYFIELD, SUBKEY, BUFFER) values ('S', 'MAIN', '0002', 'old')");
            UtilityFunctions.SaveSystemTable(system, "S", "MAIN", "0002", "new");
            // The lookup matches "s"/"main" against the row stored as "S"/"MAIN", and
            // LoadCMLicenseKey reads this same S/MAIN/0002 row.
            Assert.Equal("new", UtilityFunctions.LoadSystemTable(system, "s", "main", "0002"));
            Assert.Equal("new", UtilityFunctions.LoadCMLicenseKey(system));
        }

        [Fact]
        public void UploadLockIsTakenOnceAndReleased()
        {
            var (_, company) = standIns.NewDatabases();
            var session = Guid.NewGuid();

            // MarkUploadRunning only updates an existing 8010 row, so before
            // CheckCompanyRecordsExist there is nothing to mark.
            Assert.False(UtilityFunctions.MarkUploadRunning(company));          // no 8010 row yet
            UtilityFunctions.CheckCompanyRecordsExist(company);
            Assert.False(UtilityFunctions.IsUploadRunning(company, session));

            Assert.True(UtilityFunctions.MarkUploadRunning(company));
            // The second mark fails because the lock is already held. IsUploadRunning then reports
            // true whatever session is passed in.
            Assert.False(UtilityFunctions.MarkUploadRunning(company));
            Assert.True(UtilityFunctions.IsUploadRunning(company, session));

            UtilityFunctions.ClearUploadRunning(company);
            Assert.False(UtilityFunctions.IsUploadRunning(company, session));

            // A lock older than an hour is stale and cleared.
            UtilityFunctions.SaveSetting(company, "8010", DateTime.Now.AddHours(-2).ToString("yyyy-MM-dd HH:mm:ss"));
            Assert.False(UtilityFunctions.IsUploadRunning(company, session));
            // Finding the stale time both answers "not running" and empties the key.
            Assert.Equal("", UtilityFunctions.ReadSettings(company, "8010"));
        }

        [Fact]
        public void DownloadLockBelongsToOneSessionUntilCleared()
        {
            var (_, company) = standIns.NewDatabases();
            UtilityFunctions.CheckCompanyRecordsExist(company);
            // This start is forced so that the test does not depend on what
            // CheckCompanyRecordsExist leaves in 8013.
            UtilityFunctions.ForceClearDownload(company);
            Guid first = Guid.NewGuid(), second = Guid.NewGuid();

            // With 8013 empty, the first session takes the lock and is told "not running". The
            // stored value is its GUID followed by "|".
            Assert.False(UtilityFunctions.IsDownloadRunning(company, first));
            Assert.StartsWith(first + "|", UtilityFunctions.ReadSettings(company, "8013"));
            // A different session finds the lock held by the first one.
            Assert.True(UtilityFunctions.IsDownloadRunning(company, second));

            UtilityFunctions.ClearDownload(company);
            Assert.Equal("", UtilityFunctions.ReadSettings(company, "8013"));
            Assert.False(UtilityFunctions.IsDownloadRunning(company, second));

            UtilityFunctions.ForceClearDownload(company);
            Assert.True(UtilityFunctions.IsDownloadRunning(StandIns.ClosedDsn(), first));     // an error reports "running"
        }
    }
}
