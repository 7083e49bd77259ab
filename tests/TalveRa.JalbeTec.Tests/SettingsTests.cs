using TalveRa.JalbeTec.Classes;
using Xunit;

namespace TalveRa.JalbeTec.Tests
{
    public class SettingsTests
    {
        [Fact]
        public void LoadDsnBuildsTheSqlClientStringFromTheCompanyNode()
        {
            var folder = TestSupport.NewSettingsFolder();
            TestSupport.WriteConnection("B", "Company Data Source", "srv,1433", "sa", "secret", failover: "mirror");
            PSGlobals.InitAppSettings(folder);

            PSGlobals.LoadDsn("B");

            Assert.Equal("B", PSGlobals.CompanyLetter);
            Assert.Equal("Persist Security Info=true;Initial Catalog=DBB;Data Source=srv,1433;Failover Partner=mirror;User Id=sa;Password=secret", PSGlobals.DSN);
            Assert.Equal("secret", PSGlobals.Pwd);
            Assert.Equal("P", PSGlobals.Provider);
        }

        [Fact]
        public void SystemAndCompanyConnectionsAreReadFromTheirOwnNodes()
        {
            var folder = TestSupport.NewSettingsFolder();
            TestSupport.WriteConnection("@", "System Data Source", "sys", "", "", trusted: "SSPI");
            TestSupport.WriteConnection("A", "Company Data Source", "comp", "u", "p");
            PSGlobals.InitAppSettings(folder);

            PSGlobals.LoadSystemDsn();
            PSGlobals.LoadDsn("A");

            Assert.Equal("Persist Security Info=true;Initial Catalog=DB@;Data Source=sys;Integrated Security=SSPI", PSGlobals.SystemDSN);
            Assert.True(PSGlobals.SysTrusted);
            Assert.Equal("comp", PSGlobals.Server);
            Assert.Contains("User Id=u;Password=p", PSGlobals.DSN);
        }

        [Fact]
        public void MissingServerOrNodeLeavesTheConnectionEmpty()
        {
            TestSupport.NewSettingsFolder();
            TestSupport.WriteConnection("A", "Company Data Source", "", "u", "p");

            PSGlobals.LoadDsn("A");
            Assert.Equal("", PSGlobals.DSN);

            PSGlobals.LoadStageDsn("A", out var stage, out _, out _, out _, out _, out _, out _, out _, out _);
            Assert.Equal("", stage);
        }

        [Fact]
        public void EmptyCredentialsFallBackToTheDefaultLogin()
        {
            var dsn = PSGlobals.BuildDsn("s", "", "d", "", "", false, "", "");

            Assert.Equal("Persist Security Info=true;Initial Catalog=d;Data Source=s;User Id=cardman;Password=<default-password>", dsn);
        }

        [Theory]
        [InlineData("Data Source=SRV;Initial Catalog=DB", "Data Source=", "SRV")]
        [InlineData("Data Source=SRV;Initial Catalog=DB", "initial catalog=", "DB")]
        [InlineData("Data Source=SRV;Initial Catalog=DB", "User ID=", "")]
        public void GetConStringReadsOneValue(string connection, string name, string expected)
        {
            Assert.Equal(expected, PSGlobals.GetConString(connection, name));
        }
    }
}
