using System;
using System.Data.SqlClient;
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
        public readonly int SqlPort;
        public readonly string DataFolder;
        readonly Process sqlServer;

        public StandIns()
        {
            DataFolder = Path.Combine(Path.GetTempPath(), "jt-tests", "standins-" + Guid.NewGuid().ToString("N"));
            SqlPort = FreePort();
            sqlServer = Start("SqlServer", "SqlServerStandIn.dll", SqlPort + " \"" + Path.Combine(DataFolder, "sql") + "\"", SqlPort);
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

        public static object Scalar(string dsn, string sql)
        {
            using var con = new SqlConnection(dsn);
            con.Open();
            using var cmd = new SqlCommand(sql, con);
            return cmd.ExecuteScalar();
        }

        public void Dispose()
        {
            SqlConnection.ClearAllPools();
            try { sqlServer.Kill(); } catch (InvalidOperationException) { }
        }
    }

    [CollectionDefinition("stand-ins")]
    public class StandInsCollection : ICollectionFixture<StandIns> { }
}
