using System;
using System.Collections.Generic;
using System.Data.SqlClient;
using System.Linq;
using Newtonsoft.Json.Linq;
using System.Diagnostics;
using System.IO;
using System.Net;
using System.Net.Sockets;
using System.Threading;
using TalveRa.JalbeTec.Classes;
using Xunit;

namespace TalveRa.JalbeTec.Tests
{
    /// <summary>Starts the stand-ins of stubs/ on free ports with fresh data folders, once for all tests.</summary>
    public sealed class StandIns : IDisposable
    {
        public readonly int SqlPort, PortalPort, SmtpPort;
        public readonly string DataFolder, PortalFolder, MailFolder;
        readonly Process sqlServer, webPortal, smtpSink;

        public StandIns()
        {
            DataFolder = Path.Combine(Path.GetTempPath(), "jt-tests", "standins-" + Guid.NewGuid().ToString("N"));
            SqlPort = FreePort();
            sqlServer = Start("SqlServer", "SqlServerStandIn.dll", SqlPort + " \"" + Path.Combine(DataFolder, "sql") + "\"", SqlPort);
            PortalPort = FreePort();
            PortalFolder = Path.Combine(DataFolder, "portal");
            webPortal = Start("WebPortal", "WebPortalStandIn.dll", PortalPort + " \"" + PortalFolder + "\"", PortalPort);
            SmtpPort = FreePort();
            MailFolder = Path.Combine(DataFolder, "mail");
            smtpSink = Start("SmtpSink", "SmtpSinkStandIn.dll", SmtpPort + " \"" + MailFolder + "\"", SmtpPort);
        }

        public string PortalUrl => "http://127.0.0.1:" + PortalPort;

        /// <summary>A new site of the portal with the VERSION it answers; returns its key.</summary>
        public string NewSite(string version)
        {
            var key = "SITE" + Guid.NewGuid().ToString("N").Substring(0, 8);
            var settings = Directory.CreateDirectory(Path.Combine(PortalFolder, key, "settings")).FullName;
            if (version != null) File.WriteAllText(Path.Combine(settings, "VERSION.txt"), version);
            return key;
        }

        /// <summary>
        /// Settings and databases for company A whose web service reaches the portal through the
        /// control service (REST, or SOAP when soap is set), with mail to the sink.
        /// </summary>
        public string NewLinkedCompany(string siteKey, bool soap = false)
        {
            var folder = NewSettingsFolder();
            PSGlobals.appSettings.SaveValue("@", "ControlServer", PortalUrl);
            PSGlobals.appSettings.SaveValue("@", "UpdateServer", PortalUrl);
            var smtp = PSGlobals.appSettings.NewConnection("SMTP Settings");
            foreach (var (name, value) in new[] { ("Server", "127.0.0.1"), ("Port", SmtpPort.ToString()), ("User", "link"), ("Password", "pw"),
                         ("From", "weblink@localhost"), ("To", "errors@localhost"), ("Subject", "CM Web Link"), ("Secure", "N") })
                PSGlobals.appSettings.AddAttribute(smtp, name, value);
            PSGlobals.appSettings.SetConnection("@", smtp);
            PSGlobals.appSettings.SaveSettings();
            UtilityFunctions.SaveSetting(PSGlobals.DSN, "8000", "www.shop.example");
            UtilityFunctions.SaveSetting(PSGlobals.DSN, "8002", siteKey);
            UtilityFunctions.SaveSetting(PSGlobals.DSN, "WSN6", soap ? "Y" : "N");
            UtilityFunctions.CheckCompanyRecordsExist(PSGlobals.DSN);
            PSGlobals.DatabaseGUID = Guid.NewGuid().ToString();
            UtilityFunctions.SaveSetting(PSGlobals.DSN, "GUID", PSGlobals.DatabaseGUID);
            PSGlobals.LoadInternetServicesPath("A");
            return folder;
        }

        public static int FreePort()
        {
            var l = new TcpListener(IPAddress.Loopback, 0);
            l.Start();
            var port = ((IPEndPoint)l.LocalEndpoint).Port;
            l.Stop();
            return port;
        }

        static Process Start(string folder, string dll, string arguments, int port)
        {
            var path = Path.GetFullPath(Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "..", "..", "..", "..", "stubs", folder, "bin", "Debug", "net10.0", dll));
            var p = Process.Start(new ProcessStartInfo("dotnet", "\"" + path + "\" " + arguments) { UseShellExecute = false });
            for (var i = 0; i < 200; i++)
            {
                try { using (new TcpClient("127.0.0.1", port)) return p; }
                catch (SocketException) { Thread.Sleep(100); }
            }
            throw new InvalidOperationException(folder + " stand-in did not start");
        }

        /// <summary>A connection string as PSGlobals.BuildDsn makes it, for a catalog of the SQL stand-in.</summary>
        public string Dsn(string catalog) => PSGlobals.BuildDsn("127.0.0.1," + SqlPort, "", catalog, "sa", "secret", false, "", "");

        /// <summary>A fresh system and company database pair, for company A, in the program's globals.</summary>
        public (string system, string company) NewDatabases()
        {
            var id = Guid.NewGuid().ToString("N").Substring(0, 8);
            UtilityFunctions.SystemCompany = false;
            UtilityFunctions.CompanyLetter = null;
            UtilityFunctions.SystemDSN = null;
            PSGlobals.SystemDSN = Dsn("CMSYSTEM" + id);
            PSGlobals.DSN = Dsn("CMCOMPANY" + id);
            PSGlobals.CompanyLetter = "A";
            return (PSGlobals.SystemDSN, PSGlobals.DSN);
        }

        /// <summary>A connection string to a port where nothing listens, that gives up quickly.</summary>
        public static string ClosedDsn() => PSGlobals.BuildDsn("127.0.0.1," + FreePort(), "", "CMCOMPANYX", "sa", "x", false, "", "") + ";Connect Timeout=2";

        /// <summary>A settings folder whose system and company A connections point at fresh stand-in databases.</summary>
        public string NewSettingsFolder()
        {
            var (system, company) = NewDatabases();
            var folder = TestSupport.NewSettingsFolder();
            TestSupport.WriteConnection("@", "System Data Source", "127.0.0.1," + SqlPort, "sa", "secret", database: PSGlobals.GetConString(system, "Initial Catalog="));
            TestSupport.WriteConnection("A", "Company Data Source", "127.0.0.1," + SqlPort, "sa", "secret", database: PSGlobals.GetConString(company, "Initial Catalog="));
            TestSupport.WriteFolder("A", "Internet Services", Path.Combine(folder, "IS"));
            return folder;
        }

        /// <summary>Runs SQL against a stand-in database, values as @p0, @p1 ...; returns the first value.</summary>
        public static object Scalar(string dsn, string sql, params object[] values)
        {
            using var con = new SqlConnection(dsn);
            con.Open();
            using var cmd = new SqlCommand(sql, con);
            for (var i = 0; i < values.Length; i++) cmd.Parameters.AddWithValue("@p" + i, values[i] ?? DBNull.Value);
            return cmd.ExecuteScalar();
        }

        /// <summary>A table as the portal decoded it from an upload: column names and rows of values.</summary>
        public (List<string> columns, List<List<string>> rows) PortalTable(string siteKey, string table)
        {
            var path = Path.Combine(PortalFolder, siteKey, "tables", table + ".json");
            if (!File.Exists(path)) return (null, null);
            var json = JObject.Parse(File.ReadAllText(path));
            return (json["Columns"].Select(c => (string)c["Name"]).ToList(), json["Rows"].Select(r => r.Select(v => (string)v).ToList()).ToList());
        }

        public string PortalCalls(string siteKey)
        {
            var path = Path.Combine(PortalFolder, siteKey, "calls.log");
            return File.Exists(path) ? File.ReadAllText(path) : "";
        }

        public void Dispose()
        {
            SqlConnection.ClearAllPools();
            foreach (var p in new[] { sqlServer, webPortal, smtpSink })
                try { p.Kill(); } catch (InvalidOperationException) { }
        }
    }

    [CollectionDefinition("stand-ins")]
    public class StandInsCollection : ICollectionFixture<StandIns> { }
}
