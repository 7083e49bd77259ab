/*
 * Static helpers for SQL Server metadata checks, for keyed settings rows in a COMPANY table, for
 * cross-process upload and download locks kept in those same rows, and for the SYSTEM table, plus
 * string, gzip and path conversions. Settings flow through ReadSettings and SaveSetting, which
 * consult the shared SystemCompany, CompanyLetter and SystemDSN fields. CheckSystemCompanyTable
 * sets SystemDSN and CheckCompanyCopy then sets CompanyLetter, so both must run, in that order,
 * before the routed keys go to the system database. The lock methods store a timestamp or a
 * session GUID in COMPANY rows. The private MarkUploadRunningSet and MarkDownloadingSet flags make
 * sure only the process that took a lock, or found it stale, clears it. Many database helpers log
 * errors and return false or "" instead of throwing, so such a result can mean either absence or
 * failure.
 */
using System;
using System.Collections.Generic;
using System.Data;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Runtime.InteropServices.ComTypes;
using System.Security.Cryptography;
using System.Text;
using TalveRa.JalbeTec.Classes;
using System.Reflection;
using System.Threading;
using System.Windows.Forms;
using System.Data.SqlClient;
using System.Net.NetworkInformation;
using System.Xml.Linq;
using System.IO.Compression;
using System.Globalization;

namespace TalveRa.JalbeTec.Classes
{
    public static class UtilityFunctions
    {
        private static readonly NLog.Logger Logger = NLog.LogManager.GetCurrentClassLogger();

        /// <summary>
        /// Set when this process claims the upload lock in MarkUploadRunning or decides to clear
        /// it. ClearUploadRunning does nothing unless it is true, and resets it afterwards even
        /// when the update fails.
        /// </summary>
        private static bool MarkUploadRunningSet = false;
        /// <summary>
        /// Download counterpart of the upload flag. While it is true, IsDownloadRunning also skips
        /// its stale start-time check before the claim loop.
        /// </summary>
        private static bool MarkDownloadingSet = false;

        /// <summary>
        /// True once CheckSystemCompanyTable or CheckCompanyCopy has confirmed a usable COMPANY
        /// table in the system database. Together with a non-empty CompanyLetter it routes keys
        /// 8000–8009, GUID and WSN* there in ReadSettings and SaveSetting.
        /// </summary>
        public static bool SystemCompany = false;
        /// <summary>
        /// Letter that scopes this company's rows in the shared system COMPANY table. It is set by
        /// CheckCompanyCopy.
        /// </summary>
        public static string CompanyLetter;
        /// <summary>
        /// Connection string of the system database, set by CheckSystemCompanyTable.
        /// CheckCompanyCopy and the routed settings reads and writes use it.
        /// </summary>
        public static string SystemDSN;

        /// <summary>
        /// Looks the name up in dbo.sysobjects with xtype V or U, so a user table of that name also
        /// counts as a view. It returns true when any row matches. Outer brackets are removed only
        /// when both are present: "[Orders]" becomes "Orders", while "[Orders" is searched as
        /// written. The connection must already be open; any error is logged and reported as false.
        /// </summary>
        public static bool CheckViewExists(SqlConnection con, string ViewName)
        {
            try
            {
                using (var CheckView = new SqlCommand("SELECT * from dbo.sysobjects where xtype in ('V','U') and name = @View", con))
                {
                    if (ViewName.StartsWith("[") && ViewName.EndsWith("]"))
                    {
                        ViewName = ViewName.Substring(1, ViewName.Length - 2);
                    }

                    CheckView.Parameters.AddWithValue("@View", ViewName);

                    using (var rCheck = CheckView.ExecuteReader())
                    {
                        return rCheck.HasRows;
                    }
                }
            }
            catch (Exception e)
            {
                Logger.Warn(e, "CheckViewExists");
                return false;
            }
        }

        /// <summary>
        /// Same lookup as CheckViewExists but limited to xtype U, so a view of that name gives
        /// false. Errors, including a closed connection, are logged and return false.
        /// </summary>
        public static bool CheckTableExists(SqlConnection con, string TableName)
        {
            try
            {
                using (var CheckView = new SqlCommand("SELECT * from dbo.sysobjects where xtype in ('U') and name = @Table", con))
                {
                    if (TableName.StartsWith("[") && TableName.EndsWith("]"))
                    {
                        TableName = TableName.Substring(1, TableName.Length - 2);
                    }

                    CheckView.Parameters.AddWithValue("@Table", TableName);

                    using (var rCheck = CheckView.ExecuteReader())
                    {
                        return rCheck.HasRows;
                    }
                }
            }
            catch (Exception e)
            {
                Logger.Warn(e, "CheckTableExists");
                return false;
            }
        }

        /// <summary>
        /// Returns one row per column of the dbo table in the connection's current database, as
        /// sp_columns reports them, with "%" matching every column name. Unlike the other checks,
        /// each bracket is stripped on its own, so "[Orders" and "Orders]" both become "Orders". On
        /// failure the error is logged and the table is returned as it stands, empty or partly
        /// loaded, so callers should test Rows.Count rather than wait for an exception.
        /// </summary>
        public static DataTable GetTableDefinition(SqlConnection con, string TableName)
        {
            // Created before the try so the catch can return it; a missing table yields an empty
            // DataTable, never null.
            var ret = new DataTable();
            try
            {
                if (TableName.StartsWith("[")) TableName = TableName.Substring(1);
                if (TableName.EndsWith("]")) TableName = TableName.Substring(0, TableName.Length-1);
                using (var sqlCommand = new SqlCommand("[sys].[sp_columns]", con))
                {
                    sqlCommand.CommandType = CommandType.StoredProcedure;
                    sqlCommand.Parameters.AddWithValue("@table_name", TableName);
                    sqlCommand.Parameters.AddWithValue("@table_owner", "dbo");
                    sqlCommand.Parameters.AddWithValue("@table_qualifier", con.Database);
                    sqlCommand.Parameters.AddWithValue("@column_name", "%");
                    sqlCommand.Parameters.AddWithValue("@ODBCVer", 0);
                    using (var reader = sqlCommand.ExecuteReader())
                    {
                        ret.Load(reader);
                    }
                }
                return ret;
            }
            catch (Exception e)
            {
                Logger.Warn(e, "CheckTableExists");
                return ret;
            }
        }

        /// <summary>
        /// Joins syscolumns to sysobjects of type U to test whether the named column exists on the
        /// named user table. Brackets are removed from the table name only when both ends have one.
        /// The column name is matched exactly as passed, so "[Qty]" would not match a column named
        /// Qty. Errors are logged and give false.
        /// </summary>
        public static bool CheckTableColumnExists(SqlConnection con, string TableName, string Column)
        {
            try
            {
                using (var CheckView = new SqlCommand("Select so.name, sc.name, sc.length FROM syscolumns sc inner join sysobjects so on so.id = sc.id WHERE so.type ='U' and so.name = @Proc and sc.name = @Param", con))
                {
                    if (TableName.StartsWith("[") && TableName.EndsWith("]"))
                    {
                        TableName = TableName.Substring(1, TableName.Length - 2);
                    }

                    CheckView.Parameters.AddWithValue("@Proc", TableName);
                    CheckView.Parameters.AddWithValue("@Param", Column);

                    using (var rCheck = CheckView.ExecuteReader())
                    {
                        if (rCheck.HasRows)
                        {
                            return true;
                        }
                    }
                }
                return false;
            }
            catch (Exception e)
            {
                Logger.Warn(e, "CheckProcParameterExists");
                return false;
            }
        }

        /// <summary>
        /// The same join restricted to object type P, where syscolumns rows are the procedure's
        /// parameters, so this tests for a parameter by name. The procedure name loses its brackets
        /// only when both are present, and the parameter is matched as passed. Errors give false.
        /// </summary>
        public static bool CheckProcParameterExists(SqlConnection con, string ProcedureName, string Parameter)
        {
            try
            {
                using (var CheckView = new SqlCommand("Select so.name, sc.name, sc.length FROM syscolumns sc inner join sysobjects so on so.id = sc.id WHERE so.type ='P' and so.name = @Proc and sc.name = @Param", con))
                {
                    if (ProcedureName.StartsWith("[") && ProcedureName.EndsWith("]"))
                    {
                        ProcedureName = ProcedureName.Substring(1, ProcedureName.Length - 2);
                    }

                    CheckView.Parameters.AddWithValue("@Proc", ProcedureName);
                    CheckView.Parameters.AddWithValue("@Param", Parameter);

                    using (var rCheck = CheckView.ExecuteReader())
                    {
                        if (rCheck.HasRows)
                        {
                            return true;
                        }
                    }
                }
                return false;
            }
            catch (Exception e)
            {
                Logger.Warn(e, "CheckProcParameterExists");
                return false;
            }
        }

        /// <summary>
        /// Checks dbo.sysobjects for a stored procedure (xtype P) of that name, after removing a
        /// pair of enclosing brackets. Errors are logged and return false.
        /// </summary>
        public static bool CheckProcExists(SqlConnection con, string ProcedureName)
        {
            try
            {
                using (var CheckView = new SqlCommand("SELECT * from dbo.sysobjects where xtype = 'P' and name = @View", con))
                {
                    if (ProcedureName.StartsWith("[") && ProcedureName.EndsWith("]"))
                    {
                        ProcedureName = ProcedureName.Substring(1, ProcedureName.Length-2);
                    }

                    CheckView.Parameters.AddWithValue("@View", ProcedureName);

                    using (var rCheck = CheckView.ExecuteReader())
                    {
                        return rCheck.HasRows;
                    }
                }
            }
            catch (Exception e)
            {
                Logger.Warn(e, "CheckProcExists");
                return false;
            }
        }

        /// <summary>
        /// Runs the given text as a non-query on an already open connection. Any SQL error is
        /// logged and turned into false rather than thrown, so callers learn only success or
        /// failure, not the row count.
        /// </summary>
        public static bool ExecuteCommand(SqlConnection con, string Command)
        {
            try
            {
                using (var CreateProc = new SqlCommand(Command, con))
                {
                    CreateProc.ExecuteNonQuery();
                }
                return true;
            }
            catch (Exception e)
            {
                Logger.Warn(e, "ExecuteCommand");
                return false;
            }
        }

        /// <summary>
        /// Opens its own connection from the connection string and delegates to the connection
        /// overload. A failure to open returns false without logging, so an unreachable server
        /// looks the same as a missing view.
        /// </summary>
        public static bool CheckViewExists(string ViewName, string DSN)
        {
            try
            {
                using (var con = new SqlConnection(DSN))
                {
                    con.Open();
                    return CheckViewExists(con, ViewName);
                }
            }
            catch (Exception )
            {
                return false;
            }
        }

        /// <summary>
        /// Connection-string wrapper around CheckTableExists; a connection failure returns false
        /// silently.
        /// </summary>
        public static bool CheckTableExists(string TableName, string DSN)
        {
            try
            {
                using (var con = new SqlConnection(DSN))
                {
                    con.Open();
                    return CheckTableExists(con, TableName);
                }
            }
            catch (Exception )
            {
                return false;
            }
        }

        /// <summary>
        /// Connection-string wrapper around CheckProcExists; the connection is disposed before the
        /// result is returned, and open errors give false.
        /// </summary>
        public static bool CheckProcExists(string ProcName, string DSN)
        {
            try
            {
                using (var con = new SqlConnection(DSN))
                {
                    con.Open();
                    return CheckProcExists(con, ProcName);                    
                }
            }
            catch (Exception )
            {
                return false;
            }
        }

        public static void SendEMailWarning(string Message)
        {
            var sendEmail = new SendEmail();
            sendEmail.Send(Message);
        }

        public static void SendEMailWarningAsync(string Message)
        {
            var sendEmail = new SendEmail();
            sendEmail.SendEMailASync(Message);
        }

        /// <summary>
        /// Returns the SBUFFER text stored under Key in COMPANY, or "" when the row is missing, its
        /// value is NULL, or anything fails. When SystemCompany is on and CompanyLetter is set,
        /// keys 8000–8009, GUID and any key starting with WSN are read from the system database
        /// filtered by CompanyLetter. Only an exception there falls back to the company database; a
        /// missing system row returns "" directly. Example: with CompanyLetter "B",
        /// ReadSettings(dsn, "WSN1") queries SystemDSN with COMPANYLETTER 'B'.
        /// </summary>
        public static string ReadSettings(string DSN, string Key)
        {
            try
            {
                if (SystemCompany == true && string.IsNullOrEmpty(CompanyLetter) == false)
                {
                    if (Key == "8000" || Key == "8001" || Key == "8002" || Key == "8003" || Key == "8004" || Key == "8005" || Key == "8006" || Key == "8007"
                        || Key == "8008" || Key == "8009" || Key == "GUID" || Key.StartsWith("WSN"))
                    {
                        try
                        {
                            using (var con = new SqlConnection(SystemDSN))
                            {
                                con.Open();
                                using (var cmd = new SqlCommand("select SBUFFER from COMPANY where KEYFIELD = @Key and COMPANYLETTER = @CompanyLetter", con))
                                {
                                    cmd.Parameters.AddWithValue("@CompanyLetter", CompanyLetter);
                                    cmd.Parameters.AddWithValue("@Key", Key);
                                    var SBufferValue = cmd.ExecuteScalar();
                                    // ExecuteScalar gives null only when no row matches; a NULL
                                    // column comes back as DBNull, whose ToString is "", so both
                                    // cases end as an empty string.
                                    if (SBufferValue != null)
                                    {
                                        return SBufferValue.ToString();
                                    }
                                    return "";
                                }
                            }
                        }
                        catch (Exception e)
                        {
                            // No return here: the code falls through to the company database
                            // below, so a system database failure still yields the locally stored
                            // value.
                            Logger.Warn(e, "ReadSettings CMSystem " + Key);
                        }
                    }
                }

                // Every key not answered by the routed branch, including all keys when routing is
                // off, is read from the company database given by DSN.
                using (var con = new SqlConnection(DSN))
                {
                    con.Open();
                    using (var cmd = new SqlCommand("select SBuffer from COMPANY where Keyfield = @Key", con))
                    {
                        cmd.Parameters.AddWithValue("@Key", Key);
                        var SBufferValue = cmd.ExecuteScalar();
                        if (SBufferValue != null)
                        {
                            return SBufferValue.ToString();
                        }
                        return "";
                    }
                }
            }
            catch (Exception e)
            {
                // Logged at Error level and returned as "", which callers cannot tell apart from
                // an unset key.
                Logger.Error(e, "ReadSettings " + Key);
                return "";
            }
        }

        /// <summary>
        /// Same routing and results as the connection-string overload, but the company lookup
        /// reuses the caller's connection. The routed read opens a separate connection to SystemDSN
        /// and leaves con untouched.
        /// </summary>
        public static string ReadSettings(SqlConnection con, string Key)
        {
            try
            {
                if (SystemCompany == true && string.IsNullOrEmpty(CompanyLetter) == false)
                {
                    if (Key == "8000" || Key == "8001" || Key == "8002" || Key == "8003" || Key == "8004" || Key == "8005" || Key == "8006" || Key == "8007"
                        || Key == "8008" || Key == "8009" || Key == "GUID" || Key.StartsWith("WSN"))
                    {
                        try
                        {
                            using (var con2 = new SqlConnection(SystemDSN))
                            {
                                con2.Open();
                                using (var cmd = new SqlCommand("select SBUFFER from COMPANY where KEYFIELD = @Key and COMPANYLETTER = @CompanyLetter", con2))
                                {
                                    cmd.Parameters.AddWithValue("@CompanyLetter", CompanyLetter);
                                    cmd.Parameters.AddWithValue("@Key", Key);
                                    var SBufferValue = cmd.ExecuteScalar();
                                    if (SBufferValue != null)
                                    {
                                        return SBufferValue.ToString();
                                    }
                                    return "";
                                }
                            }
                        }
                        catch (Exception e)
                        {
                            Logger.Warn(e, "ReadSettings CMSystem " + Key);
                        }
                    }
                }

                // Opens con only when it is Closed and leaves it open afterwards; the caller still
                // owns and disposes it.
                if (con.State == ConnectionState.Closed)
                {
                    con.Open();
                }

                using (var cmd = new SqlCommand("select SBuffer from COMPANY where Keyfield = @Key", con))
                {
                    cmd.Parameters.AddWithValue("@Key", Key);
                    var SBufferValue = cmd.ExecuteScalar();
                    if (SBufferValue != null)
                    {
                        return SBufferValue.ToString();
                    }
                    return "";
                }
            }
            catch (Exception e)
            {
                Logger.Error(e, "ReadSettings " + Key);
                return "";
            }
        }

        /// <summary>
        /// Reads key 8002 through ReadSettings, so the value may come from the system database when
        /// routing is on.
        /// </summary>
        public static string LoadWebSiteKey(string DSN)
        {
            return ReadSettings(DSN, "8002");
        }

        /// <summary>
        /// Splits setting 8003 on '|' into address, port, user, password and domain, the order
        /// SaveWebProxy writes. Missing trailing fields become "": "proxy|8080" gives address
        /// "proxy", port "8080" and empty user, password and domain. An unset key gives all five
        /// empty, because "".Split returns one empty element.
        /// </summary>
        public static void LoadWebProxy(string DSN, out string ProxyAdd, out string ProxyPort, out string ProxyUser, out string ProxyPass, out string ProxyDomain)
        {
            var Proxy = ReadSettings(DSN, "8003").Split('|');
            ProxyAdd = Proxy.Length > 0 ? Proxy[0] : "";
            ProxyPort = Proxy.Length > 1 ? Proxy[1] : "";
            ProxyUser = Proxy.Length > 2 ? Proxy[2] : "";
            ProxyPass = Proxy.Length > 3 ? Proxy[3] : "";
            ProxyDomain = Proxy.Length > 4 ? Proxy[4] : "";
        }

        /// <summary>
        /// Returns setting 8000 with one trailing slash removed: "svc/base/" becomes "svc/base",
        /// while "svc/base//" keeps one slash. The empty check comes first because Substring(Length
        /// - 1) would throw on an empty string.
        /// </summary>
        public static string LoadWebService(string DSN)
        {
            var WebServiceString = ReadSettings(DSN, "8000");
            if (WebServiceString == "")
            {
                return WebServiceString;
            }
            if (WebServiceString.Substring(WebServiceString.Length - 1, 1) == "/")
            {
                WebServiceString = WebServiceString.Substring(0, WebServiceString.Length - 1);
            }
            return WebServiceString;
        }

        /// <summary>
        /// Reads key 8005 through the same routed ReadSettings path.
        /// </summary>
        public static string LoadLastVersion(string DSN)
        {
            return ReadSettings(DSN, "8005");
        }

        /// <summary>
        /// The host that a setting of CMSettings.xml (company "@") names, such as ControlServer or
        /// UpdateServer, or the coded host when there is no such setting.
        /// </summary>
        public static string HostSetting(string settingId, string codedHost)
        {
            var host = PSGlobals.appSettings.GetValue("@", settingId);
            return string.IsNullOrEmpty(host) ? codedHost : host;
        }

        public static bool LoadPasswordEncryption(string DSN)
        {
            // Only an exact "Y" enables it; "y", "Yes" or an unset key all give false.
            return ReadSettings(DSN, "8006") == "Y"; //Do not use Enhanced Security as default 2.26.02
        }

        public static string LoadLastWebServiceConnection(string DSN)
        {
            return ReadSettings(DSN, "8004");
        }

        public static bool SaveSetting(string DSN, string Key, string Value)
        {
            try
            {
                if (SystemCompany == true && string.IsNullOrEmpty(CompanyLetter) == false)
                {
                    if (Key=="8000" ||Key =="8001" || Key=="8002" || Key=="8003" || Key=="8004" || Key=="8005" || Key=="8006" || Key=="8007"
                        || Key=="8008" || Key=="8009" || Key == "GUID" || Key.StartsWith("WSN"))
                    {
                        try
                        {
                            using (var con = new SqlConnection(SystemDSN))
                            {
                                con.Open();
                                // The insert branch fills COMPANYLETTER so a new row lands under
                                // this company's letter in the shared table.
                                using (var cmd = new SqlCommand("update dbo.COMPANY set SBUFFER = @Value where KEYFIELD = @KeyField and COMPANYLETTER = @CompanyLetter ; if @@ROWCOUNT = 0 insert into dbo.COMPANY(COMPANYLETTER,[KEYFIELD],[SBUFFER],[DBUFFER]) values (@CompanyLetter,@KeyField,@Value,0)", con))
                                {
                                    cmd.CommandType = CommandType.Text;
                                    cmd.Parameters.AddWithValue("@KeyField", Key);
                                    cmd.Parameters.AddWithValue("@Value", Value);
                                    cmd.Parameters.AddWithValue("@CompanyLetter", CompanyLetter);
                                    cmd.ExecuteNonQuery();
                                }
                            }
                        }
                        catch (Exception e)
                        {
                            Logger.Warn(e, "SaveSetting CMSystem " + Key);
                        }
                    }
                }
                // Checked after the system write, so an empty DSN still updates the system copy
                // but reports false.
                if (string.IsNullOrEmpty(DSN))
                {
                    return false;
                }
                using (var con = new SqlConnection(DSN))
                {
                    con.Open();
                    using (var cmd = new SqlCommand("update dbo.Company set SBUFFER = @Value where KeyField = @KeyField; if @@ROWCOUNT = 0 insert into dbo.Company([KEYFIELD],[SBUFFER],[DBUFFER]) values (@KeyField,@Value,0)", con))
                    {
                        cmd.CommandType = CommandType.Text;
                        cmd.Parameters.AddWithValue("@KeyField", Key);
                        cmd.Parameters.AddWithValue("@Value", Value);
                        cmd.ExecuteNonQuery();
                    }
                }

                return true;
            }
            catch (Exception e)
            {
                Logger.Error(e, "SaveSetting " + Key);
                // throw; keeps the original stack trace; wrappers such as SaveWebService and
                // SaveLastVersion do not catch it, so their callers receive the exception.
                throw;
            }
        }

        public static void SaveWebService(string DSN, string WebServiceName)
        {
            SaveSetting(DSN, "8000", WebServiceName);
        }
        
        public static void SaveLastVersion(string DSN, string LastVersion)
        {
            SaveSetting(DSN, "8005", LastVersion);
        }

        public static void SaveLastWebServiceConnection(string DSN, string WebServiceURL)
        {
            SaveSetting(DSN, "8004", WebServiceURL);
        }

        /// <summary>
        /// Joins the five fields with '|' in the order LoadWebProxy splits them; a '|' inside any
        /// field would shift the later fields when read back.
        /// </summary>
        public static void SaveWebProxy(string DSN, string ProxyAdd, string ProxyPort, string ProxyUser, string ProxyPass, string ProxyDomain)
        {
            SaveSetting(DSN, "8003", ProxyAdd + "|" + ProxyPort + "|" + ProxyUser + "|" + ProxyPass + "|" + ProxyDomain);
        }

        public static void SaveWebSiteKey(string DSN, string WebSiteKey)
        {
            SaveSetting(DSN, "8002", WebSiteKey);
        }

        /// <summary>
        /// Reads SBuffer for KeyField from dbo.WEBSETTINGS in the company database only, with no
        /// system routing. An empty DSN, missing row, NULL value or error all give "".
        /// </summary>
        public static string GetWebSettings(string DSN, string Keyfield)
        {
            try
            {
                if (string.IsNullOrEmpty(DSN)) { return ""; }
                using (var con = new SqlConnection(DSN))
                {
                    con.Open();
                    using (var GetWebSetting = new SqlCommand("SELECT SBuffer FROM dbo.WEBSETTINGS WHERE KeyField = @KeyField", con))
                    {
                        GetWebSetting.Parameters.AddWithValue("@KeyField", Keyfield);
                        return GetWebSetting.ExecuteScalar()?.ToString() ?? "";
                    }
                }
            }
            catch (Exception e)
            {
                Logger.Warn(e, "GetWebSettings");
                return "";
            }
        }

        /// <summary>
        /// Returns true when the Settings rows with KeyField before 'Z000' can be read, and false,
        /// with a warning, when the connection or query fails.
        /// </summary>
        public static bool LocalGetAllSettings(string DSN)
        {
            try
            {
                using (var con = new SqlConnection(DSN))
                {
                    con.Open();
                    // A string comparison under the column's collation: 'A100' and '9999' qualify,
                    // 'Z001' does not.
                    using (var worker = new SqlCommand("select KeyField, SBuffer from dbo.Settings where KeyField < 'Z000'", con))
                    {
                        using (var ReaderSettings = worker.ExecuteReader())
                        {
                            var settings = new DataTable("Settings");
                            settings.Load(ReaderSettings);
                        }
                    }
                }
            }
            catch (Exception e)
            {
                Logger.Warn(e, "LocalGetAllSettings");
                return false;
            }
            return true;
        }

        public static bool SaveWebSettings(string DSN, string KeyField, string SBuffer)
        {
            try
            {
                if (string.IsNullOrEmpty(DSN)) { return false; }
                using (var con = new SqlConnection(DSN))
                {
                    con.Open();
                    using (var SaveWebSetting = new SqlCommand("UPDATE dbo.WEBSETTINGS SET SBuffer = @SBuffer WHERE KeyField = @KeyField; if @@ROWCOUNT = 0 INSERT INTO dbo.WEBSETTINGS(SBuffer,KeyField) values (@SBuffer, @KeyField);", con))
                    {
                        SaveWebSetting.Parameters.AddWithValue("@SBuffer", SBuffer);
                        SaveWebSetting.Parameters.AddWithValue("@KeyField", KeyField);
                        SaveWebSetting.ExecuteNonQuery();
                        return true;
                    }
                }
            }
            catch (Exception e)
            {
                Logger.Warn(e, "SaveWebSettings");
                return false;
            }
        }

        /// <summary>
        /// Treats setting 8010 as the upload lock's local start time in yyyy-MM-dd HH:mm:ss. An
        /// empty value means no upload, and one under 60 minutes old means an upload is running. A
        /// stale or unparsable value is cleared together with 8012: the flag is set first so
        /// ClearUploadRunning's guard lets the update through, and false is returned. Example:
        /// stored 10:00:00 checked at 10:59 gives 59 minutes and true; checked at 11:01 the lock is
        /// cleared and false returned. Exceptions return true.
        /// </summary>
        public static bool IsUploadRunning(string DSN, Guid sessionguid)
        {
            try
            {
                var val = ReadSettings(DSN, "8010");
                if (val == "")
                {
                    return false;
                }
                var provider = CultureInfo.InvariantCulture;
                // Written and parsed with the same fixed format and invariant culture; because
                // both sides use DateTime.Now, every process must share a clock and time zone for
                // the age to be right.
                if (DateTime.TryParseExact(val, "yyyy-MM-dd HH:mm:ss", provider, DateTimeStyles.None, out DateTime ParsedDate))
                {
                    var timeSpan = DateTime.Now - ParsedDate;
                    if (timeSpan.TotalMinutes <= 60)
                    {
                        return true;
                    }
                }

                MarkUploadRunningSet = true;
                ClearUploadRunning(DSN);
                return false;
            }
            catch (Exception e)
            {
                Logger.Warn(e, "IsUploadRunning");
                return true;
            }
        }

        /// <summary>
        /// Claims the upload lock by writing the current time into 8010 only where SBUFFER is
        /// empty, so the test and the write happen in one UPDATE. Zero affected rows means the lock
        /// is already held or the 8010 row is missing; CheckCompanyRecordsExist creates that row.
        /// In that case false is returned and the flag is left alone. Errors are logged and also
        /// give false.
        /// </summary>
        public static bool MarkUploadRunning(string DSN)
        {
            try
            {
                using (var con = new SqlConnection(DSN))
                {
                    con.Open();
                    using (var cmd = new SqlCommand("update dbo.COMPANY set SBUFFER = @Buffer where KEYFIELD = @Keyvalue and SBUFFER = '';", con))
                    {
                        cmd.Parameters.AddWithValue("@Keyvalue", "8010");
                        cmd.Parameters.AddWithValue("@Buffer", DateTime.Now.ToString("yyyy-MM-dd HH:mm:ss"));
                        if (cmd.ExecuteNonQuery() == 0)
                        {
                            return false;
                        }
                    }
                }
                // Set only after a successful claim, so a later ClearUploadRunning from this
                // process releases it.
                MarkUploadRunningSet = true;
                return true;
            }
            catch (Exception e)
            {
                Logger.Warn(e, "MarkUploadRunning");
                return false;
            }
        }

        /// <summary>
        /// Sets the flag first so ClearUploadRunning empties 8010 and 8012 even when this process
        /// never took the lock.
        /// </summary>
        public static void ForceClearUploadRunning(string DSN)
        {
            MarkUploadRunningSet = true;
            ClearUploadRunning(DSN);
        }

        /// <summary>
        /// Empties both 8010 and 8012 in one statement, but only when MarkUploadRunningSet is true;
        /// otherwise it returns at once. The flag is reset on success and on failure, so a failed
        /// clear is not retried by a later call unless something sets the flag again.
        /// </summary>
        public static void ClearUploadRunning(string DSN)
        {
            if (!MarkUploadRunningSet)
            {
                return;
            }

            try
            {
                using (var con = new SqlConnection(DSN))
                {
                    con.Open();
                    using (var cmd = new SqlCommand("update dbo.COMPANY set SBUFFER = '' where KEYFIELD in ('8012','8010')", con))
                    {
                        cmd.ExecuteNonQuery();
                    }
                }
                MarkUploadRunningSet = false;
            }
            catch (Exception e)
            {
                Logger.Warn(e, "ClearUploadRunning");
                MarkUploadRunningSet = false;
            }
        }

        /// <summary>
        /// Makes sure rows 8013, 8012, 8011 and 8010 exist in the company database's COMPANY table,
        /// inserting each missing one with SBUFFER '' and DBUFFER 0. The locks rely on these rows:
        /// MarkUploadRunning and the download claim only UPDATE them, and the upload claim matches
        /// only an empty SBUFFER. Errors are logged and swallowed, and a failure skips the checks
        /// still to come.
        /// </summary>
        public static void CheckCompanyRecordsExist(string DSN)
        {
            try
            {
                using (var con = new SqlConnection(DSN))
                {
                    con.Open();
                    using (var cmd = new SqlCommand("select SBUFFER from dbo.COMPANY where KEYFIELD = '8013'", con))
                    {
                        // ExecuteScalar is null only when the row is missing; a row whose SBUFFER
                        // is NULL gives DBNull, whose ToString is "", so such a row is left as it
                        // is.
                        var SBuffer = cmd.ExecuteScalar()?.ToString();
                        if (SBuffer == null)
                        {
                            // create 8013
                            cmd.CommandText = "insert into dbo.COMPANY(KEYFIELD, SBUFFER, DBUFFER) values ('8013', '', 0)";
                            cmd.ExecuteNonQuery();
                        }
                    }
                    using (var cmd = new SqlCommand("select SBUFFER from dbo.COMPANY where KEYFIELD = '8012'", con))
                    {
                        var SBuffer = cmd.ExecuteScalar()?.ToString();
                        if (SBuffer == null)
                        {
                            // create 8012
                            cmd.CommandText = "insert into dbo.COMPANY(KEYFIELD, SBUFFER, DBUFFER) values ('8012', '', 0)";
                            cmd.ExecuteNonQuery();
                        }
                    }
                    using (var cmd = new SqlCommand("select SBUFFER from dbo.COMPANY where KEYFIELD = '8011'", con))
                    {
                        var SBuffer = cmd.ExecuteScalar()?.ToString();
                        if (SBuffer == null)
                        {
                            // create 8011
                            cmd.CommandText = "insert into dbo.COMPANY(KEYFIELD, SBUFFER, DBUFFER) values ('8011', '', 0)";
                            cmd.ExecuteNonQuery();
                        }
                    }
                    using (var cmd = new SqlCommand("select SBUFFER from dbo.COMPANY where KEYFIELD = '8010'", con))
                    {
                        var SBuffer = cmd.ExecuteScalar()?.ToString();
                        if (SBuffer == null)
                        {
                            // create 8010
                            cmd.CommandText = "insert into dbo.COMPANY(KEYFIELD, SBUFFER, DBUFFER) values ('8010', '', 0)";
                            cmd.ExecuteNonQuery();
                        }
                    }
                }
            }
            catch (Exception e)
            {
                Logger.Error(e, "Check Company Records");
            }
        }

        /// <summary>
        /// Returns false when this session may download and has taken the lock, and true when
        /// another session holds it or ownership cannot be settled. Row 8013 holds "guid|seconds"
        /// for the owning session, and 8011 holds the local start time written by MarkDownloading.
        /// Unless this process already set MarkDownloadingSet, a start time in 8011 with no owner
        /// in 8013 blocks for up to 60 minutes and is cleared once older or unreadable. The loop
        /// then makes up to five attempts to claim 8013. Exhausted attempts or any error give true.
        /// </summary>
        public static bool IsDownloadRunning(string DSN, Guid sessionguid)
        {
            // retryCount limits claim attempts. longRetryCount counts passes that find neither a
            // parsable owner nor a start time, before the rows are reset.
            var retryCount = 5;
            var longRetryCount = 2;
            try
            {
                if (MarkDownloadingSet == false)
                {
                    var val = ReadSettings(DSN, "8013");
                    var val2 = ReadSettings(DSN, "8011");
                    if (val2 != "" && val == "")
                    {
                        var provider = CultureInfo.InvariantCulture;
                        if (DateTime.TryParseExact(val2, "yyyy-MM-dd HH:mm:ss", provider, DateTimeStyles.None, out DateTime ParsedDate))
                        {
                            var timeSpan = DateTime.Now - ParsedDate;
                            if (timeSpan.TotalMinutes <= 60)
                            {
                                // a downloader process has started and not timed out
                                return true;
                            }
                        }
                        MarkDownloadingSet = true;
                        ClearDownload(DSN);
                    }
                }

                while (retryCount > 0)
                {
                    // Whole seconds since 0001-01-01 UTC: Ticks are 100 ns, so dividing by
                    // 10,000,000 gives seconds. The stored owner value uses the same unit, so 2700
                    // below is 45 minutes.
                    var myUtc = DateTime.UtcNow.Ticks / 10000000L;

                    // Below needs and update only statement because it is being used a lot of the time.
                    // Do not change to a select
                    string currentexe;

                    using (var con = new SqlConnection(DSN))
                    {
                        con.Open();
                        // The T-SQL form @v = column = expr sets the column and the variable to
                        // the same new value in one statement. SBUFFER becomes "guid|seconds" when
                        // it is empty or already starts with this session's GUID, and is otherwise
                        // left unchanged. The output parameter therefore returns either this
                        // session's fresh claim or the current owner's value.
                        using (var cmd = new SqlCommand("update dbo.COMPANY set @SBUFFER = SBUFFER = case when SBUFFER = '' or SBUFFER like @GUID + '%' then @GUID + '|' + @NowTicks else SBUFFER end where KEYFIELD = '8013'", con))
                        {
                            cmd.Parameters.AddWithValue("@GUID", sessionguid.ToString());
                            cmd.Parameters.AddWithValue("@NowTicks", myUtc.ToString());
                            // InputOutput with a starting value of "", so the variable exists in
                            // the batch. If no 8013 row is updated, the output stays "" and the
                            // code falls through to the 8011 checks.
                            var p = cmd.Parameters.Add("@SBUFFER", SqlDbType.VarChar, 2048);
                            p.Direction = ParameterDirection.InputOutput;
                            p.Value = "";
                            cmd.ExecuteNonQuery();
                            currentexe = p.Value.ToString();
                        }
                    }
                    // The claim succeeded: the start time is recorded in 8011 through
                    // MarkDownloading, and false reports that no other download is running.
                    if (currentexe.StartsWith(sessionguid.ToString()))
                    {
                        MarkDownloadingSet = true;
                        MarkDownloading(DSN);
                        return false; //no other process so this is the one
                    }

                    // Another session owns 8013. Example: myUtc 1,000,000 and stored seconds
                    // 998,000 give 2000 ≤ 2700, so that owner counts as active and true is
                    // returned. With stored 997,000 the difference is 3000, so both rows are
                    // cleared and the loop retries at once, without sleeping.
                    if (currentexe.Contains("|"))
                    {
                        var tempstr = currentexe.Split('|');
                        if (tempstr.Length > 1 && long.TryParse(tempstr[1], out long filedate))
                        {
                            if (myUtc - filedate <= 2700) // an exe been running for less than 45 minutes
                            {
                                return true;
                            }
                            else
                            {
                                MarkDownloadingSet = true;
                                ClearDownload(DSN);
                                retryCount--;
                                continue;
                            }
                        }
                    }

                    // only one process so go ahead
                    var val3 = ReadSettings(DSN, "8011");
                    // Reached when the owner value has no parsable seconds part. A start time in
                    // 8011 under 45 minutes old still counts as a running download. An older or
                    // unreadable one clears both rows, after which the loop sleeps a second and
                    // spends an attempt.
                    if (val3 != "")
                    {
                        var provider = CultureInfo.InvariantCulture;
                        if (DateTime.TryParseExact(val3, "yyyy-MM-dd HH:mm:ss", provider, DateTimeStyles.None, out DateTime ParsedDate))
                        {
                            var timeSpan = DateTime.Now - ParsedDate;
                            if (timeSpan.TotalMinutes <= 45)
                            {
                                return true;
                            }
                        }

                        MarkDownloadingSet = true;
                        ClearDownload(DSN);
                    }
                    else
                    {
                        // Post-decrement from 2: the first two passes that find 8011 empty only
                        // sleep and retry. The third clears both rows, resets the counter and
                        // retries without spending an attempt.
                        if (longRetryCount-- <= 0)
                        {
                            MarkDownloadingSet = true;
                            ClearDownload(DSN);
                            longRetryCount = 2;
                            continue;
                        }
                    }

                    Thread.Sleep(1000);
                    retryCount--;
                }
                // All attempts were used without this session owning 8013, so the download is
                // reported as running.
                return true;
            }
            catch (Exception e)
            {
                Logger.Warn(e, "IsDownloadRunning");
                // An exception gives the same answer as a live owner: true.
                return true;
            }
        }

        /// <summary>
        /// Stores the current local time in 8011 via SaveSetting and sets MarkDownloadingSet so
        /// that ClearDownload from this process will act. SaveSetting rethrows; its failure is
        /// caught and logged here, and the flag is then left as it was.
        /// </summary>
        public static void MarkDownloading(string DSN)
        {
            try
            {
                SaveSetting(DSN, "8011", DateTime.Now.ToString("yyyy-MM-dd HH:mm:ss"));
                MarkDownloadingSet = true;
            }
            catch (Exception e)
            {
                Logger.Warn(e, "MarkDownloading");
            }
        }

        /// <summary>
        /// Sets the flag first so ClearDownload empties 8013 and 8011 even when this process holds
        /// no claim.
        /// </summary>
        public static void ForceClearDownload(string DSN)
        {
            MarkDownloadingSet = true;
            ClearDownload(DSN);
        }

        /// <summary>
        /// Same guard as the upload clear: 8013 and 8011 are emptied only after this process set
        /// MarkDownloadingSet, and the flag is reset whether or not the update succeeds.
        /// </summary>
        public static void ClearDownload(string DSN)
        {
            if (!MarkDownloadingSet)
            {
                return;
            }

            try
            {
                using (var con = new SqlConnection(DSN))
                {
                    con.Open();
                    // Both rows are emptied together, so the owner in 8013 and its start time in
                    // 8011 are released as a pair.
                    using (var cmd = new SqlCommand("update dbo.COMPANY set SBUFFER = '' where KEYFIELD in ('8013','8011')", con))
                    {
                        cmd.ExecuteNonQuery();
                    }
                }
                MarkDownloadingSet = false;
            }
            catch (Exception e)
            {
                Logger.Warn(e, "ClearDownload");
                MarkDownloadingSet = false;
            }
        }

        /// <summary>
        /// Returns true when the connection opens and a simple COMPANY query runs, whatever the
        /// query returns. The 1000-second command timeout gives a slow server time to answer. Any
        /// failure is logged and returns false.
        /// </summary>
        public static bool CheckLogon(string DSN)
        {
            try
            {
                using (var con = new SqlConnection(DSN))
                {
                    con.Open();
                    using (var cmd = new SqlCommand("select SBuffer from COMPANY where Keyfield = '0000'", con))
                    {
                        cmd.CommandTimeout = 1000;
                        cmd.ExecuteScalar();
                        return true;
                    }
                }
            }
            catch (Exception e)
            {
                Logger.Warn(e, "CheckLogon");
                return false;
            }
        }

        /// <summary>
        /// Same probe against the system database's SYSTEM table; a missing table or failed
        /// connection is logged and gives false.
        /// </summary>
        public static bool CheckSystemLogon(string systemDSN)
        {
            try
            {
                using (var con = new SqlConnection(systemDSN))
                {
                    con.Open();
                    using (var cmd = new SqlCommand("select Top 1 BUFFER from SYSTEM", con))
                    {
                        cmd.ExecuteScalar();
                        return true;
                    }
                }
            }
            catch (Exception e)
            {
                Logger.Warn(e, "CheckSystemLogon");
                return false;
            }
        }

        /// <summary>
        /// Records systemDSN in SystemDSN and sets SystemCompany. It is true when a COMPANY table
        /// there already answers a query, or when one can be created with a primary key on
        /// (COMPANYLETTER, KEYFIELD) and a unique index on UID. A failed probe is silent and leads
        /// to the create attempt; a failed create is logged and gives false. Opening the connection
        /// is outside both try blocks, so a connection failure throws to the caller with
        /// SystemCompany already false.
        /// </summary>
        public static bool CheckSystemCompanyTable(string systemDSN)
        {
            SystemDSN = systemDSN;
            // Cleared before probing, so a failed check turns routing off instead of keeping an
            // earlier result.
            SystemCompany = false;

            using (var con = new SqlConnection(systemDSN))
            {
                con.Open();

                try
                {
                    using (var cmd = new SqlCommand("select Top 1 KEYFIELD from COMPANY", con))
                    {
                        cmd.ExecuteScalar();
                        //This is a multi where they have there own table.
                        SystemCompany = true;
                        return true;
                    }
                }
                catch (Exception)
                {
                }

                // Any probe failure leads here, not only a missing table; when the table exists
                // but could not be read, CREATE TABLE fails and false is returned.
                try
                {
                    // The composite primary key lets each company letter hold its own row for
                    // every KEYFIELD, and rejects a second row for the same letter and key.
                    using (var cmd = new SqlCommand(
                        "CREATE TABLE [dbo].[COMPANY](\r\n" +
                        "\t[UID] [int] IDENTITY(1,1) NOT FOR REPLICATION NOT NULL,\r\n" +
                        "\t[VERSION] [smallint] NOT NULL DEFAULT (0),\r\n" +
                        "\t[COMPANYLETTER] [varchar](2) NOT NULL DEFAULT (''),\r\n" +
                        "\t[KEYFIELD] [varchar](20) NOT NULL DEFAULT (''),\r\n" +
                        "\t[SBUFFER] [varchar](2048) NULL DEFAULT (''),\r\n" +
                        "\t[DBUFFER] [int] NULL DEFAULT (0),\r\n" +
                        " CONSTRAINT [PK_COMPANY] PRIMARY KEY CLUSTERED \r\n" +
                        "(\r\n" +
                        "\t[COMPANYLETTER] ASC,\r\n" +
                        "\t[KEYFIELD] ASC\r\n" +
                        ")\r\n" +
                        ")\r\n" +
                        "CREATE UNIQUE NONCLUSTERED INDEX [COMPANY_IDX2] ON [dbo].[COMPANY]\r\n" +
                        "(\r\n" +
                        "\t[UID] ASC\r\n" +
                        ")\r\n", con))
                    {

                        cmd.ExecuteNonQuery();
                        // System table COMPANY didn't exist but was successfully created
                        SystemCompany = true;
                        return true;
                    }
                }
                catch (Exception e)
                {
                    Logger.Warn(e, "CheckSystemCompanyTableCreate");
                    SystemCompany = false;
                    return false;
                }
            }
        }

        /// <summary>
        /// Sets CompanyLetter and turns routing on once the system COMPANY table holds at least one
        /// row for that letter. When none is found, or the lookup fails, the routed keys (GUID,
        /// 8000–8009 and WSN*) are copied from the company database into the system table under the
        /// letter. SystemDSN must already be set by CheckSystemCompanyTable. A failed copy is
        /// logged, leaves SystemCompany false and returns false.
        /// </summary>
        public static bool CheckCompanyCopy(string companyLetter, string companyDSN)
        {
            // Routing is off during the check, so ReadSettings and SaveSetting use only the
            // company database until the system rows are confirmed.
            SystemCompany = false;
            CompanyLetter = companyLetter;
            using (var con = new SqlConnection(SystemDSN))
            {
                con.Open();

                // Copy the company records from the company database to the system database.
                try
                {
                    using (var cmd = new SqlCommand("select Top 1 KEYFIELD from dbo.COMPANY where COMPANYLETTER = @CompanyLetter", con))
                    {
                        cmd.Parameters.AddWithValue("@CompanyLetter", CompanyLetter);
                        var found = cmd.ExecuteScalar();
                        if (found != null)
                        {
                            SystemCompany = true;
                            return true;
                        }
                    }
                }
                catch (Exception)
                {
                    // search failed so copy required
                }
                try
                {
                    using (var companyCon = new SqlConnection(companyDSN))
                    {
                        companyCon.Open();
                        var selectString = "select KEYFIELD, SBUFFER, DBUFFER from dbo.COMPANY where KEYFIELD in ('GUID')\r\n" +
                            "or KEYFIELD in ('8000','8001','8002','8003','8004','8005','8006','8007','8008','8009')\r\n" +
                            "or KEYFIELD like 'WSN%'";
                        var insertString = "insert into dbo.COMPANY(COMPANYLETTER, KEYFIELD, SBUFFER, DBUFFER) values (@COMPANYLETTER, @KEYFIELD, @SBUFFER, @DBUFFER)";
                        using (var selectCommand = new SqlCommand(selectString, companyCon))
                        {
                            using (var dataReader = selectCommand.ExecuteReader())
                            {
                                // One insert command whose parameters are reassigned per row. Both
                                // connections stay open because the reader streams from the
                                // company database while rows are written to the system database.
                                using (var insert = new SqlCommand(insertString, con))
                                {
                                    insert.Parameters.AddWithValue("@COMPANYLETTER", CompanyLetter);
                                    var keyfield = insert.Parameters.AddWithValue("@KEYFIELD", "");
                                    var sBuffer = insert.Parameters.AddWithValue("@SBUFFER", "");
                                    var dBuffer = insert.Parameters.AddWithValue("@DBUFFER", 0);
                                    while (dataReader.Read())
                                    {
                                        keyfield.Value = dataReader.GetValue(0);
                                        sBuffer.Value = dataReader.GetValue(1);
                                        dBuffer.Value = dataReader.GetValue(2);
                                        // A row that already exists for this letter and key
                                        // violates the primary key. The exception ends the copy,
                                        // reaches the outer catch and leaves routing off.
                                        insert.ExecuteNonQuery();
                                        // Not checking if these is failure because there is no danger and in future there will be more records here that
                                        // might have failed because they did not exist still current code is fine.
                                    }
                                }
                            }
                        }
                        SystemCompany = true;
                        return true;
                    }
                }
                catch (Exception e)
                {
                    Logger.Error(e, "CheckSystemCompanyTableCreate");
                    SystemCompany = false;
                    return false;
                }
            }
        }

        /// <summary>
        /// When the system database has an assembly named System.Drawing registered, it is altered
        /// from the fixed framework path with the unsafe permission set; when none is registered
        /// there is nothing to do. Every path returns true, including a failed ALTER and a failed
        /// connection, so the result never reports failure.
        /// </summary>
        public static bool CheckSystemDrawing(string systemDSN)
        {
            try
            {
                var cmdString = @"alter assembly [System.Drawing] from 'C:\Windows\Microsoft.NET\Framework\v4.0.30319\System.Drawing.dll' with permission_set = unsafe;";
                using (var con = new SqlConnection(systemDSN))
                {
                    con.Open();
                    using (var cmd = new SqlCommand("select name from sys.assemblies where name = 'System.Drawing'", con))
                    {
                        var found = cmd.ExecuteScalar();
                        if (found == null)
                        {
                            // Only need to run once so worked but nothing to do. Finished.
                            return true;
                        }
                    }

                    using (var cmd = new SqlCommand(cmdString, con))
                    {
                        try
                        {
                            cmd.ExecuteNonQuery();
                        }
                        catch (Exception)
                        {
                            // Ignore the error. needs DBA to zero start the database.
                        }

                        return true;
                    }
                }
            }
            catch (Exception e)
            {
                Logger.Warn(e, "CheckSystemDrawing");
                return true;
            }
        }

        /// <summary>
        /// Reads the SYSTEM row with Type W, KeyField MAIN and SubKey 0001 through LoadSystemTable.
        /// </summary>
        public static string LoadLicenseKey(string systemDSN)
        {
            return LoadSystemTable(systemDSN, "W", "MAIN", "0001");
        }

        /// <summary>
        /// Reads the SYSTEM row with Type S, KeyField MAIN and SubKey 0002 through LoadSystemTable.
        /// </summary>
        public static string LoadCMLicenseKey(string systemDSN)
        {
            return LoadSystemTable(systemDSN, "S", "MAIN", "0002");
        }

        /// <summary>
        /// Returns the Buffer of the SYSTEM row matching all three keys, or "" when none matches; a
        /// null SubKey is sent as "". Nothing is caught here, so connection and query errors reach
        /// the caller.
        /// </summary>
        public static string LoadSystemTable(string systemDSN, string Type, string KeyField, string SubKey)
        {
            using (var con = new SqlConnection(systemDSN))
            {
                con.Open();

                using (var cmd = new SqlCommand("select Buffer from System where Type = @Type and KeyField = @KeyField and SubKey = @SubKey", con))
                {
                    cmd.Parameters.AddWithValue("@Type", Type);
                    cmd.Parameters.AddWithValue("@KeyField", KeyField);
                    cmd.Parameters.AddWithValue("@SubKey", SubKey ?? "");

                    var licenceKey = cmd.ExecuteScalar();
                    if (licenceKey != null)
                    {
                        return licenceKey.ToString();
                    }
                    return "";
                }
            }
        }

        /// <summary>
        /// Updates Buffer only on an existing SYSTEM row matching Type, KeyField and SubKey. When
        /// no row matches, none is inserted, and the affected count is not returned. Errors
        /// propagate to the caller.
        /// </summary>
        public static void SaveSystemTable(string systemDSN, string Type, string KeyField, string SubKey, string Value)
        {
            using (var con = new SqlConnection(systemDSN))
            {
                con.Open();

                using (var cmd = new SqlCommand("Update s set [BUFFER] = @Buffer from [dbo].[SYSTEM] s where [TYPE] = @Type and [KEYFIELD] = @KeyField and [SUBKEY] = @SubKey", con))
                {
                    cmd.CommandType = CommandType.Text;
                    cmd.Parameters.AddWithValue("@Type", Type);
                    cmd.Parameters.AddWithValue("@KeyField", KeyField);
                    cmd.Parameters.AddWithValue("@SubKey", SubKey);
                    cmd.Parameters.AddWithValue("@Buffer", Value);
                    cmd.ExecuteNonQuery();
                }
            }
        }

        /// <summary>
        /// UTF-8 bytes, then Base64: "hi" becomes "aGk=". Base64Decode is the inverse.
        /// </summary>
        public static string Base64Encode(string plainText)
        {
            var plainTextBytes = Encoding.UTF8.GetBytes(plainText);
            return Convert.ToBase64String(plainTextBytes);
        }

        /// <summary>
        /// Returns null instead of throwing when the text is null or not valid Base64; the failure
        /// is logged only at Trace level.
        /// </summary>
        public static byte[] Base64DecodeToByteArray(this string base64EncodedData)
        {
            try
            {
                return Convert.FromBase64String(base64EncodedData);
            }
            catch (Exception e)
            {
                Logger.Trace(e, "Base64DecodeToByteArray Failed");
                return null;
            }
        }

        /// <summary>
        /// Decodes Base64 and reads the bytes as UTF-8, so "aGk=" gives "hi". Invalid or null input
        /// gives null rather than an exception.
        /// </summary>
        public static string Base64Decode(this string base64EncodedData)
        {
            try
            {
                var base64EncodedBytes = Convert.FromBase64String(base64EncodedData);
                return Encoding.UTF8.GetString(base64EncodedBytes);
            }
            catch (Exception e)
            {
                Logger.Trace(e, "Base64Decode Failed");
                return null;
            }
        }

        /// <summary>
        /// Null or empty gives false and "1" gives true. Next, bool.TryParse accepts "true" or
        /// "False" in any case. Otherwise the text must exactly match a BooleanAliases name,
        /// case-sensitive: "Y" parses to the value 1 and converts to true, and "N" to 0 and false.
        /// Text such as "yes", "0" or "maybe" is not a name and gives false.
        /// </summary>
        public static bool BooleanDecode(this string boolString)
        {
            if (string.IsNullOrEmpty(boolString)) return false;
            if (boolString == "1") return true;
            if (bool.TryParse(boolString, out var result)) return result;
            return Enum.IsDefined(typeof(BooleanAliases), boolString) && Convert.ToBoolean(Enum.Parse(typeof(BooleanAliases), boolString));
        }

        /// <summary>
        /// Several names share each value, so only the name matters; Enum.IsDefined with a string
        /// checks names, not numbers.
        /// </summary>
        private enum BooleanAliases
        {
            Yes = 1, Y = 1, T = 1,
            No = 0, N = 0, F = 0
        }

        /// <summary>
        /// Gzips the file to the same path plus ".gz", overwriting any file already there, reading
        /// 2048 bytes at a time. Hidden files and files whose extension is .gz are skipped, yet the
        /// .gz name is still returned. The source is opened before that check, so a missing file
        /// throws. All errors are logged and rethrown.
        /// </summary>
        public static string Compress(FileInfo fi)
        {
            try
            {
                // Get the stream of the source file.
                byte[] buffer=new byte[2049];
                string newFileName = fi.FullName + ".gz";
                using (FileStream inFile = fi.OpenRead())
                {
                    // Prevent compressing hidden and 
                    // already compressed files.
                    if (!((File.GetAttributes(fi.FullName)
                         & FileAttributes.Hidden) == FileAttributes.Hidden)
                         & fi.Extension != ".gz")
                    {
                        // Create the compressed file.
                        using (FileStream outFile =
                                    File.Create(newFileName))
                        {
                            using (GZipStream Compress =
                                new GZipStream(outFile,
                                CompressionMode.Compress))
                            {
                                // Copy the source file into 
                                // the compression stream.
                                int numRead;
                                do
                                {
                                    // The loop ends after a zero-byte read, whose Write of 0 bytes
                                    // adds nothing; only 2048 of the 2049 buffer bytes are ever
                                    // filled.
                                    numRead = inFile.Read(buffer, 0, 2048);
                                    Compress.Write(buffer, 0, numRead);
                                }
                                while (numRead != 0);
                            }
                        }
                    }
                    inFile.Close();
                }
                return newFileName;
            }
            catch (Exception e)
            {
                Logger.Warn(e,"Compress");
                throw;
            }

        }

        /// <summary>
        /// Writes the gunzipped contents next to the source with its last extension removed:
        /// "report.csv.gz" becomes "report.csv", replacing any file already there. It reads in
        /// 2048-byte chunks until the stream yields 0 bytes. Errors are logged at Error level and
        /// rethrown.
        /// </summary>
        public static string Decompress(FileInfo fi)
        {
            try
            {
                // Get the stream of the source file.
                byte[] buffer=new byte[2049];
                string ofileName = fi.FullName;
                // Create the decompressed file.
                string newFileName = ofileName.Remove(ofileName.Length - fi.Extension.Length);
                using (FileStream inFile = fi.OpenRead())
                {
                    using (FileStream outFile = File.Create(newFileName))
                    {
                        using (GZipStream Decompress = new GZipStream(inFile, CompressionMode.Decompress))
                        {
                            // Copy the decompression stream 
                            // into the output file.
                            int numRead;
                            do
                            {
                                numRead = Decompress.Read(buffer, 0, 2048);
                                outFile.Write(buffer, 0, numRead);
                            }
                            while (numRead != 0);
                        }
                    }
                }
                return newFileName;
            }
            catch (Exception e)
            {
                Logger.Error(e, "DeCompress");
                throw;
            }

        }

        /// <summary>
        /// Loads the internet services base path for Company through PSGlobals, appends SubPath,
        /// creates that folder when it is missing, and returns the folder joined with FileName.
        /// CreateDirectory also creates any missing parent folders. The file itself is not created.
        /// </summary>
        public static string BuildPath(string Company, string SubPath, string FileName)
        {
            PSGlobals.LoadInternetServicesPath(Company);
            // If SubPath is rooted, Path.Combine discards the base path and uses SubPath alone.
            var FullPath = Path.Combine(PSGlobals.InternetServices, SubPath);
            if (!Directory.Exists(FullPath))
            {
                Directory.CreateDirectory(FullPath);
            }
            return Path.Combine(FullPath, FileName);
        }

        /// <summary>
        /// Parses hex text two characters per byte, upper or lower case: "0aFF" gives {0x0A, 0xFF}.
        /// An odd length ignores the last character, so "ABC" gives {0xAB}. A non-hex pair or null
        /// input is logged at Trace and returns null.
        /// </summary>
        public static byte[] StringToByteArray(this string EncodedString)
        {
            try
            {
                int NumberChars = EncodedString.Length / 2;
                byte[] bytes = new byte[NumberChars];
                for (int i = 0; i < NumberChars; i++)
                {
                    bytes[i] = Convert.ToByte(EncodedString.Substring(i * 2, 2), 16);
                }
                return bytes;
            }
            catch (Exception e)
            {
                Logger.Trace(e, "StringToByteArray Failed");
                return null;
            }
        }

/// <summary>
/// Replaces every character listed by Path.GetInvalidFileNameChars with '_', one character at a
/// time, so "a/b" becomes "a_b". Path separators are in that list, so the result is a single name,
/// not a path. A null FileName throws.
/// </summary>
public static string MakeGoodFileName(string FileName)
{

    var invalid = Path.GetInvalidFileNameChars();
    return invalid.Aggregate(FileName, (current, c) => current.Replace(c, '_'));
}

    }
}
