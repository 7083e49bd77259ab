/*
 * Sends rows from SQL Server tables, views and stored procedures, plus product images, to a remote
 * web service, and reports progress through events and NLog. A fixed, ordered list of UploadList
 * entries is extended at construction with every webEx table or view. UploadAll, UploadSet and
 * UploadName each walk that list and call UploadTable for each entry, stopping at the first
 * failure or once the static CancelUpload flag is set. UploadTable builds a SendTable from the
 * entry and from the public settings fields, so callers must set LocRM, ws_DataUpLoad,
 * strWebSiteKey and the flags before uploading. UploadStart and UploadEnd bracket a session on the
 * service, RunPreLoad and RunPostLoad run optional database procedures, and SendImages sends
 * images changed since a stored sync date, then those the service reports as missing.
 */
using System;
using System.Collections.Generic;
using System.Data;
using System.Data.SqlClient;
using System.Globalization;
using System.Linq;
using System.Resources;
using NLog;

namespace TalveRa.JalbeTec.Classes
{
    public class WebSiteUpload
    {
        private static readonly Logger Logger = LogManager.GetCurrentClassLogger();
        /// <summary>
        /// Static, so a cancel request is seen by every instance. The constructor resets it to
        /// false, so creating a new instance clears any pending cancel. It is read through
        /// CancelCheck between tables and between images.
        /// </summary>
        public static volatile bool CancelUpload;

        /// <summary>
        /// Command timeout for stored procedures and image queries, in seconds as
        /// SqlCommand.CommandTimeout expects, which makes it one hour.
        /// </summary>
        private const int TIMEOUT = 3600;

        /// <summary>
        /// Connection string used by OpenConnection and passed to UtilityFunctions and SendTable.
        /// It must be valid at construction, because the constructor queries the database at once.
        /// </summary>
        public string strDSN;
        public bool blnUseCompression;
        /// <summary>
        /// When true, SendTable gets NoProcess set for every entry not marked ForceProcess.
        /// </summary>
        public bool blnNoProcess;
        public bool NormalisedCallsEnabled;
        public bool blnRepNotesSyncEnabled;
        public bool blnFranchiseEnabled;
        public bool blnVanSalesEnabled;
        public bool blnPasswordEncryt;
        /// <summary>
        /// Source of localized status text and table names. UploadTable, UploadNotes and the image
        /// methods call it without a null check, so it must be set before they run.
        /// </summary>
        public ResourceManager LocRM;
        /// <summary>
        /// Service client used directly by UploadStart, UploadEnd and the image methods, and handed
        /// to every SendTable.
        /// </summary>
        public wsDataLoad.SecDataLoad ws_DataUpLoad;
        /// <summary>
        /// On by default; UploadTable still turns merge off for process types that start with ZZ.
        /// </summary>
        public bool blnUseMerge = true;
        public string WebVersion = "";
        public string strTempFolder = "";
        public string strWebSiteKey = "";

        /// <summary>
        /// One design the service reports as lacking an image. GotImage is set when webImages2
        /// holds a matching picture.
        /// </summary>
        private class imagelist
        {
            public string season;
            public string design;
            public int StockUID;
            public bool GotImage;
            /// <summary>
            /// Zero-based picture slot: the service's ImageNo minus one, or -1 when the service
            /// returns no ImageNo column.
            /// </summary>
            public int ImageNo;
        }

        /// <summary>
        /// Describes one upload: the object that is checked and sent, its display resource key, the
        /// process code and file name given to SendTable, the SQL or procedure to run, an optional
        /// procedure to run on success, and the groups it belongs to.
        /// </summary>
        private class UploadList
        {
            public string viewtable;
            public string resourcename;
            public string processtype;
            public string filename;
            public string sql;
            /// <summary>
            /// Stored procedure run by RunSuccessProcedure only after the upload succeeds; an empty
            /// value means none.
            /// </summary>
            public string sqlok;
            /// <summary>
            /// Pipe-separated group names. UploadSet matches them by substring, and
            /// getQuickLinksOptions splits them into distinct options.
            /// </summary>
            public string quicklinks;
            /// <summary>
            /// When true, the entry is processed even while blnNoProcess is on.
            /// </summary>
            public bool ForceProcess;
        }

        public delegate void StatusMessage(string message);
        /// <summary>
        /// Raised with each progress message from status and statuslog.
        /// </summary>
        public event StatusMessage updatestatus;
        public delegate void ConfirmRunning();
        /// <summary>
        /// Raised at the start of UploadStart and of each UploadTable call, so a host can see that
        /// work is still moving between long steps.
        /// </summary>
        public event ConfirmRunning confirmRunning;

        /// <summary>
        /// List order is upload order for UploadAll and UploadSet, and extra webEx objects are
        /// appended after these entries. Entries with an empty sql pass an empty query to
        /// SendTable. The Stock Level Transactions entry names a procedure as its sql and runs
        /// webRemoveVanStock after a successful send.
        /// </summary>
        private readonly List<UploadList> UploadData = new List<UploadList>
        {
            new UploadList { viewtable = "webDictionary", resourcename = "Dictionary", processtype = "DI", filename = "Dictionary", sql = "SELECT * FROM dbo.[webDictionary] ORDER BY 1", sqlok = "", quicklinks = "SYSTEM|MINI|CUSTOMERS|STOCK", ForceProcess = false },
            new UploadList { viewtable = "webStatusCodes", resourcename = "Status Codes", processtype = "SC", filename = "StatusCodes", sql = "SELECT * FROM dbo.[webStatusCodes] ORDER BY 1,2", sqlok = "", quicklinks = "SYSTEM|MINI|CUSTOMERS|STOCK", ForceProcess = false },
            new UploadList { viewtable = "webCurrency", resourcename = "Currency", processtype = "CR", filename = "Currency", sql = "SELECT * FROM dbo.[webCurrency] ORDER BY 1", sqlok = "", quicklinks = "SYSTEM|MINI|CUSTOMERS|STOCK", ForceProcess = false },
            new UploadList { viewtable = "webSalesForce", resourcename = "Sales Force", processtype = "SF", filename = "SalesForce", sql = "SELECT * FROM dbo.[webSalesForce] ORDER BY 1,2", sqlok = "", quicklinks = "CUSTOMERS|MINI", ForceProcess = false },
            new UploadList { viewtable = "webRepCover", resourcename = "Sales Force Cover", processtype = "CO", filename = "SalesForceCover", sql = "SELECT * FROM dbo.[webRepCover] ORDER BY 1,2,3", sqlok = "", quicklinks = "CUSTOMERS|MINI", ForceProcess = false },
            new UploadList { viewtable = "webRepAccount", resourcename = "Rep Accounts", processtype = "RA", filename = "RepAccounts", sql = "SELECT * FROM dbo.[webRepAccount] ORDER BY 1,2,3", sqlok = "", quicklinks = "CUSTOMERS|MINI", ForceProcess = false },
            new UploadList { viewtable = "webCustomer", resourcename = "Customers", processtype = "CU", filename = "Customer", sql = "SELECT * FROM dbo.[webCustomer] ORDER BY 1", sqlok = "", quicklinks = "CUSTOMERS|MINI", ForceProcess = false },
            new UploadList { viewtable = "webLineDiscounts", resourcename = "Line Discounts", processtype = "LD", filename = "LineDiscounts", sql = "SELECT * FROM dbo.[webLineDiscounts] ORDER BY 1", sqlok = "", quicklinks = "CUSTOMERS|PRICING|MINI", ForceProcess = false },
            new UploadList { viewtable = "fraExtractShipments", resourcename = "Shipments", processtype = "SH", filename = "Shipments", sql = "", sqlok = "", quicklinks = "CUSTOMERS|FRANCHISE", ForceProcess = false },
            new UploadList { viewtable = "fraFranchisee", resourcename = "Franchisee", processtype = "FR", filename = "Franchisee", sql = "SELECT * FROM dbo.[fraFranchisee] ORDER BY 1,2", sqlok = "", quicklinks = "CUSTOMERS|FRANCHISE|MINI", ForceProcess = false },
            new UploadList { viewtable = "webSeason", resourcename = "Seasons", processtype = "SE", filename = "Season", sql = "SELECT * FROM dbo.[webSeason] ORDER BY 1", sqlok = "", quicklinks = "STOCK|MINI", ForceProcess = false },
            new UploadList { viewtable = "webProductGroup", resourcename = "Product Groups", processtype = "PG", filename = "Product", sql = "SELECT * FROM dbo.[webProductGroup] ORDER BY 1,2", sqlok = "", quicklinks = "STOCK|MINI", ForceProcess = false },
            new UploadList { viewtable = "webMajorCaption", resourcename = "Major Captions", processtype = "MA", filename = "MajorCaption", sql = "SELECT * FROM dbo.[webMajorCaption] ORDER BY 1,2", sqlok = "", quicklinks = "STOCK|MINI", ForceProcess = false },
            new UploadList { viewtable = "webMinorCaption", resourcename = "Minor Captions", processtype = "MI", filename = "MinorCaption", sql = "SELECT * FROM dbo.[webMinorCaption] ORDER BY 1,2", sqlok = "", quicklinks = "STOCK|MINI", ForceProcess = false },
            new UploadList { viewtable = "webFilters", resourcename = "Filters", processtype = "FI", filename = "Filters", sql = "SELECT * FROM dbo.[webFilters] ORDER BY 1,2", sqlok = "", quicklinks = "STOCK|MINI", ForceProcess = false },
            new UploadList { viewtable = "webStock", resourcename = "Stock Items", processtype = "ST", filename = "Stock", sql = "SELECT * FROM dbo.[webStock] ORDER BY 1,2", sqlok = "", quicklinks = "STOCK|MINI", ForceProcess = true },
            new UploadList { viewtable = "webCatHeader", resourcename = "Catalogue Header", processtype = "CTH", filename = "CatHeader", sql = "SELECT * FROM dbo.[webCatHeader] ORDER BY 1", sqlok = "", quicklinks = "STOCK|MINI", ForceProcess = false },
            new UploadList { viewtable = "webCatDetail", resourcename = "Catalogue Details", processtype = "CTD", filename = "CatDetail", sql = "SELECT * FROM dbo.[webCatDetail] ORDER BY 1,2,3", sqlok = "", quicklinks = "STOCK|MINI", ForceProcess = false },
            new UploadList { viewtable = "webIncList", resourcename = "IncList", processtype = "IL", filename = "IncList", sql = "SELECT * FROM dbo.[webIncList] ORDER BY 1,2,3", sqlok = "", quicklinks = "STOCK|MINI", ForceProcess = false },
            new UploadList { viewtable = "webViewLevels", resourcename = "View Levels", processtype = "VL", filename = "ViewLevels", sql = "SELECT * FROM dbo.[webViewLevels] ORDER BY 1,2,3,4,5,6,7", sqlok = "", quicklinks = "STOCK|MINI", ForceProcess = false },
            new UploadList { viewtable = "webExtractVanStock", resourcename = "Stock Level Transactions", processtype = "SL", filename = "StockLevels", sql = "dbo.[webExtractVanStock]", sqlok = "[dbo].[webRemoveVanStock]", quicklinks = "STOCK|MINI|VAN", ForceProcess = true },
            new UploadList { viewtable = "webVanStock", resourcename = "Van Stock", processtype = "VS", filename = "VanStock", sql = "SELECT * FROM dbo.[webVanStock] ORDER BY 1,2,3", sqlok = "", quicklinks = "STOCK|MINI|VAN", ForceProcess = false },
            new UploadList { viewtable = "webPrices", resourcename = "Price List", processtype = "PL", filename = "Prices", sql = "", sqlok = "", quicklinks = "CUSTOMERS|PRICING|MINI", ForceProcess = false },
            new UploadList { viewtable = "webRacks", resourcename = "Racks", processtype = "RK", filename = "Racks", sql = "SELECT * FROM dbo.[webRacks] ORDER BY 1", sqlok = "", quicklinks = "PLANNING", ForceProcess = false },
            new UploadList { viewtable = "webPockets2", resourcename = "Pockets", processtype = "PKX", filename = "Pockets", sql = "SELECT * FROM dbo.[webPockets2] ORDER BY 1,2,3,4,5", sqlok = "", quicklinks = "PLANNING", ForceProcess = false },
            new UploadList { viewtable = "webOpenItems", resourcename = "Ledger", processtype = "OI", filename = "OpenItems", sql = "SELECT * FROM dbo.[webOpenItems]", sqlok = "", quicklinks = "HISTORY", ForceProcess = false },
            new UploadList { viewtable = "webOrders", resourcename = "Order History", processtype = "OH", filename = "HistOrders", sql = "SELECT * FROM dbo.[webOrders]", sqlok = "", quicklinks = "HISTORY", ForceProcess = false },
            new UploadList { viewtable = "webOrderConsign", resourcename = "Order History Consignments", processtype = "OC", filename = "HistOrdersConsign", sql = "SELECT * FROM dbo.[webOrderConsign]", sqlok = "", quicklinks = "HISTORY", ForceProcess = false },
            new UploadList { viewtable = "webOrderLine", resourcename = "Order History Detail", processtype = "OL", filename = "HistLines", sql = "SELECT * FROM dbo.[webOrderLine]", sqlok = "", quicklinks = "HISTORY", ForceProcess = false }
        };

        /// <summary>
        /// Sets strDSN before the two database reads, because both open connections with it. Extra
        /// tables are appended first, then the WSN5 company setting may change the webStock entry.
        /// Both methods catch and log their own errors, so a bad connection string leaves only the
        /// fixed list and does not make the constructor throw from them.
        /// </summary>
        public WebSiteUpload(string DSN)
        {
            CancelUpload = false;
            strDSN = DSN;
            LoadExtraTablesToList();
            CheckForceStock();
        }

        /// <summary>
        /// Raises updatestatus without logging and drops null messages. Per-image success lines,
        /// SendTable progress and SQL info messages go through here, so they never reach the log
        /// file.
        /// </summary>
        private void status(string message)
        {
            if (message != null)
            {
                updatestatus?.Invoke(message);
            }
        }

        /// <summary>
        /// Same as status, but also writes the message to the NLog logger at Info level.
        /// </summary>
        private void statuslog(string message)
        {
            if (message == null)
                return;

            updatestatus?.Invoke(message);
            Logger.Info(message);
        }

        /// <summary>
        /// Reads the SBUFFER column of the Company row keyed WSN5. A missing row makes
        /// ExecuteScalar return null, which counts as N, and a DBNull value becomes an empty
        /// string. Only the exact value Y clears ForceProcess on the webStock entry, so stock then
        /// follows blnNoProcess like the other tables. Errors are logged and ignored, leaving the
        /// flag as it was.
        /// </summary>
        private void CheckForceStock()
        {
            try
            {
                string strSetting;
                using (SqlConnection cn = OpenConnection())
                {
                    using (SqlCommand cm = new SqlCommand("select SBUFFER from dbo.Company where KeyField = 'WSN5'", cn))
                    {
                        cm.CommandType = CommandType.Text;
                        object result = cm.ExecuteScalar();
                        strSetting = result == null ? "N" : result.ToString();
                    }
                }

                if (strSetting != "Y")
                    return;

                foreach (UploadList u in UploadData)
                {
                    if (u.viewtable == "webStock")
                    {
                        u.ForceProcess = false;
                    }
                }
            }
            catch (Exception ex)
            {
                Logger.Error(ex, "Unable check force stock setting");
            }
        }

        /// <summary>
        /// Appends one entry for each user table or view (sysobjects types U and V) whose name
        /// starts with webEx, in name order. Entries read before a database error stay in the list,
        /// and the method then returns false after logging.
        /// </summary>
        private bool LoadExtraTablesToList()
        {
            try
            {
                using (SqlConnection cn = OpenConnection())
                {
                    using (SqlCommand cm = new SqlCommand("select name from sysobjects where [type] in ('U','V') and name like 'webEx%' order by name", cn))
                    {
                        using (SqlDataReader dr = cm.ExecuteReader())
                        {
                            while (dr.Read())
                            {
                                string strName = dr.GetString(0);
                                // Drops the five-character webEx prefix: webExOrders becomes
                                // Orders, with process type and file name ZZOrders and quick link
                                // EXTRAS. The ZZ prefix later turns merge off in UploadTable.
                                string strShortName = strName.Substring(5, strName.Length - 5);
                                UploadList upl = new UploadList
                                {
                                    viewtable = strName,
                                    resourcename = strShortName,
                                    processtype = "ZZ" + strShortName,
                                    filename = "ZZ" + strShortName,
                                    sql = "",
                                    sqlok = "",
                                    quicklinks = "EXTRAS",
                                    ForceProcess = false
                                };
                                UploadData.Add(upl);
                            }
                        }
                    }
                }
                return true;
            }
            catch (Exception ex)
            {
                Logger.Error(ex, "Unable to send extra tables or views");
                return false;
            }
        }

        /// <summary>
        /// Reads setting 8001 as the time of the last image sync. Without a DSN it returns the OLE
        /// Automation zero date and saves nothing. An exception is logged as a warning and returns
        /// default(DateTime).
        /// </summary>
        private DateTime LoadSyncDate()
        {
            try
            {
                if (string.IsNullOrEmpty(strDSN))
                    return DateTime.FromOADate(0d);

                CultureInfo culture = CultureInfo.InvariantCulture;
                DateTime dtLastSync = DateTime.FromOADate(0d);
                string strFormat = "yyyy-MM-dd HH:mm:ss";
                string strSetting = UtilityFunctions.ReadSettings(strDSN, "8001");

                // A stored lone backslash is treated as no value.
                if (strSetting == "\\")
                    strSetting = "";

                // Values holding a slash are read day-first as dd/MM/yyyy HH:mm:ss. All others use
                // the sortable form that SaveSyncDate writes.
                if (strSetting.Contains("/"))
                    strFormat = "dd/MM/yyyy HH:mm:ss";

                // When parsing fails, TryParseExact sets dtLastSync to DateTime.MinValue. An empty
                // value keeps the OLE Automation zero date instead; both fall into the reset
                // branch below.
                if (!string.IsNullOrEmpty(strSetting))
                    DateTime.TryParseExact(strSetting, strFormat, culture, DateTimeStyles.None, out dtLastSync);

                // Any year before 2000 is logged and replaced in storage with the current time,
                // but the old value is still returned. For example, the 1900 value written by
                // SendAllImages is returned to SendImages2, so that run sends every picture, while
                // the next run starts from the time saved here.
                if (dtLastSync.Year < 2000)
                {
                    Logger.Info(string.Format("LoadSyncDate Reset Date {0} LSD {1} Form {2}", strSetting, dtLastSync, strFormat));
                    SaveSyncDate(DateTime.Now);
                }
                return dtLastSync;
            }
            catch (Exception ex)
            {
                Logger.Warn(ex, "LoadSyncDate Error");
            }
            return default(DateTime);
        }

        /// <summary>
        /// Writes the sortable yyyy-MM-dd HH:mm:ss form, which LoadSyncDate reads by default. It
        /// does nothing without a DSN and only logs errors.
        /// </summary>
        private void SaveSyncDate(DateTime SyncDate)
        {
            try
            {
                if (string.IsNullOrEmpty(strDSN))
                    return;

                string strDate = SyncDate.ToString("yyyy-MM-dd HH:mm:ss");
                UtilityFunctions.SaveSetting(strDSN, "8001", strDate);
            }
            catch (Exception ex)
            {
                Logger.Warn(ex, "Save Sync Date");
            }
        }

        /// <summary>
        /// Runs a parameterless stored procedure on its own connection with the long timeout.
        /// Exceptions reach the caller, where UploadTable reports the entry as failed even though
        /// its data was already sent.
        /// </summary>
        private void RunSuccessProcedure(string strName, string strProcedure)
        {
            Logger.Info("Upload Table " + strName + " Running Success Procedure");
            using (SqlConnection cn = OpenConnection())
            {
                using (SqlCommand cm = new SqlCommand(strProcedure, cn))
                {
                    cm.CommandType = CommandType.StoredProcedure;
                    cm.CommandTimeout = TIMEOUT;
                    cm.ExecuteNonQuery();
                }
            }
        }

        /// <summary>
        /// Uploads one entry. It returns true on success, and also when the database has neither a
        /// view nor a procedure of that name, so absent objects are skipped without a message. Any
        /// exception, including one from a null LocRM, is logged as fatal and returns false, which
        /// stops the calling loop.
        /// </summary>
        private bool UploadTable(UploadList upl)
        {
            string strName = "";
            try
            {
                confirmRunning?.Invoke();

                // Both checks use the entry's viewtable name, so an entry can be backed either by
                // a view or by a procedure of that name.
                bool blnViewExists = UtilityFunctions.CheckViewExists(upl.viewtable, strDSN);
                bool blnProcExists = UtilityFunctions.CheckProcExists(upl.viewtable, strDSN);
                if (!blnViewExists && !blnProcExists)
                    return true;

                // Uses the localized name when the resource exists, and otherwise the raw resource
                // name, as for the webEx extras.
                strName = LocRM.GetString(upl.resourcename) ?? upl.resourcename;
                statuslog(LocRM.GetString("Uploading") + " " + strName);

                // NoProcess is true only when blnNoProcess is on and the entry is not forced: with
                // blnNoProcess on, Stock (ForceProcess true) still gets NoProcess false. UseMerge
                // is off for any process type starting with ZZ, which covers the webEx extras and
                // the ZZZTimeStamp entry.
                SendTable st = new SendTable
                {
                    NoProcess = !upl.ForceProcess && blnNoProcess,
                    TableName = upl.viewtable,
                    NativeName = strName,
                    Processing = LocRM.GetString("Processing"),
                    ProcessType = upl.processtype,
                    TempFolder = strTempFolder,
                    FileName = upl.filename,
                    SQLQuery = upl.sql,
                    UseCompression = blnUseCompression,
                    UseMerge = !upl.processtype.StartsWith("ZZ") && blnUseMerge,
                    WebSiteKey = strWebSiteKey,
                    ws_DataUpLoad = ws_DataUpLoad,
                    NormalisedCallsEnabled = NormalisedCallsEnabled,
                    DSN = strDSN,
                    blnPasswordEncryt = blnPasswordEncryt
                };
                // Sends SendTable's progress messages through status, so they are shown but not
                // logged.
                st.updatestatus += status;

                // A view takes precedence and is sent with SendFile; only when there is no view is
                // the procedure run through SendFileProc.
                if (blnViewExists)
                {
                    if (st.SendFile())
                    {
                        // The success procedure runs only after a successful send. If it throws,
                        // the catch below reports the whole entry as failed.
                        if (!string.IsNullOrEmpty(upl.sqlok))
                            RunSuccessProcedure(strName, upl.sqlok);

                        statuslog(LocRM.GetString("Uploading") + " " + strName + " " + LocRM.GetString("Completed"));
                        return true;
                    }
                    statuslog(LocRM.GetString("Uploading") + " " + strName + " " + LocRM.GetString("Failed"));
                    return false;
                }

                if (!blnProcExists)
                    return false;

                if (st.SendFileProc())
                {
                    if (upl.sqlok != "")
                        RunSuccessProcedure(strName, upl.sqlok);

                    statuslog(LocRM.GetString("Uploading") + " " + strName + " " + LocRM.GetString("Completed"));
                    return true;
                }
                statuslog(LocRM.GetString("Uploading") + " " + strName + " " + LocRM.GetString("Failed"));
                return false;
            }
            catch (Exception ex)
            {
                Logger.Fatal(ex, "Upload UploadTable " + strName + " Fatal Error");
                status("Upload UploadTable " + strName + " Fatal Error see logs");
                return false;
            }
        }

        /// <summary>
        /// Sends webNotes, when that view exists, with processing always off, then calls
        /// webNotesComplete with a server time read before the send. It returns true when the view
        /// is absent, and false on a failed send or any exception.
        /// </summary>
        private bool UploadNotes()
        {
            try
            {
                DateTime dtStart = default(DateTime);

                if (!UtilityFunctions.CheckViewExists("webNotes", strDSN))
                    return true;

                statuslog(LocRM.GetString("sUploading") + " " + LocRM.GetString("Notes"));

                using (SqlConnection cn = OpenConnection())
                {
                    // Reads the server's UTC clock rather than the local one, before the extract,
                    // so the completion procedure gets a point that precedes the sent data. If the
                    // query returned no row, dtStart would stay default(DateTime).
                    using (SqlCommand cm = new SqlCommand("select getutcdate()", cn))
                    {
                        using (SqlDataReader dr = cm.ExecuteReader())
                        {
                            while (dr.Read())
                            {
                                dtStart = dr.GetDateTime(0);
                            }
                        }
                    }
                }

                // Unlike UploadTable, this SendTable always has NoProcess set, a fixed query and
                // no password-encryption flag.
                SendTable st = new SendTable
                {
                    NoProcess = true,
                    TableName = "webNotes",
                    NativeName = LocRM.GetString("Notes"),
                    ProcessType = "NO",
                    TempFolder = strTempFolder,
                    FileName = "Notes",
                    SQLQuery = "SELECT * FROM dbo.[webNotes] ORDER BY 1",
                    UseCompression = blnUseCompression,
                    UseMerge = blnUseMerge,
                    WebSiteKey = strWebSiteKey,
                    ws_DataUpLoad = ws_DataUpLoad,
                    NormalisedCallsEnabled = NormalisedCallsEnabled,
                    DSN = strDSN
                };
                st.updatestatus += status;

                if (st.SendFile())
                {
                    using (SqlConnection cn = OpenConnection())
                    {
                        Logger.Info("Upload Notes Running Success Procedure");
                        using (SqlCommand cm = new SqlCommand("[dbo].[webNotesComplete]", cn))
                        {
                            cm.CommandType = CommandType.StoredProcedure;
                            cm.CommandTimeout = TIMEOUT;
                            // The start time captured before SendFile is passed here, after the
                            // send has succeeded.
                            cm.Parameters.AddWithValue("@startUpdate", dtStart);
                            cm.ExecuteNonQuery();
                        }
                    }
                    statuslog(LocRM.GetString("sUploading") + " " + LocRM.GetString("Notes") + " " + LocRM.GetString("Completed"));
                    return true;
                }
                statuslog(LocRM.GetString("sUploading") + " " + LocRM.GetString("Notes") + " " + LocRM.GetString("Failed"));
                return false;
            }
            catch (Exception ex)
            {
                Logger.Fatal(ex, "Upload Notes Fatal Error");
                status("Upload Notes Fatal Error see logs");
                return false;
            }
        }

        /// <summary>
        /// Uploads every list entry in order, then the notes when blnRepNotesSyncEnabled is set,
        /// then a one-row time stamp. Cancel is checked before each step, and the first failure
        /// ends the run with false; entries already sent stay sent.
        /// </summary>
        public bool UploadAll()
        {
            try
            {
                statuslog("Upload ALL Started");

                foreach (UploadList u in UploadData)
                {
                    if (!CancelCheck())
                        return false;

                    if (!UploadTable(u))
                    {
                        statuslog("Upload ALL Failed");
                        return false;
                    }
                }

                // The notes step is skipped entirely when rep notes sync is off, and the run goes
                // straight to the time stamp.
                if (blnRepNotesSyncEnabled)
                {
                    if (!CancelCheck())
                        return false;

                    statuslog("Upload All Notes");
                    if (!UploadNotes())
                    {
                        statuslog("Upload Failed");
                        return false;
                    }
                }

                // The time stamp entry is not in UploadData, so UploadSet, UploadName and the
                // option lists never include it. Its viewtable is webStock only for the existence
                // check in UploadTable: without a webStock view or procedure the time stamp is
                // skipped as a success. Otherwise SendTable runs the select that returns UID 0 and
                // the server's UTC time, with merge off because of the ZZ prefix.
                UploadList uplTimeStamp = new UploadList
                {
                    viewtable = "webStock",
                    resourcename = "Time Stamp",
                    processtype = "ZZZTimeStamp",
                    filename = "ZZZTimeStamp",
                    sql = "select 0 UID, getutcdate() TimeStamp",
                    sqlok = "",
                    quicklinks = "",
                    ForceProcess = false
                };
                if (!UploadTable(uplTimeStamp))
                {
                    statuslog("Upload ALL Failed");
                    return false;
                }

                statuslog("Upload ALL Completed");
                return true;
            }
            catch (Exception ex)
            {
                Logger.Fatal(string.Format("Upload All Fatal Error {0}", ex));
                statuslog("Upload All Fatal Error see logs");
                return false;
            }
        }

        /// <summary>
        /// Uploads, in list order, the entries whose quicklinks string contains the given text.
        /// Matching is by substring, so PRICING selects Line Discounts and Price List, and an empty
        /// string selects every entry. A group with no match logs Started and Completed and returns
        /// true.
        /// </summary>
        public bool UploadSet(string quicklink)
        {
            try
            {
                statuslog("Upload " + quicklink + " Started");
                foreach (UploadList u in UploadData.Where(x => x.quicklinks.Contains(quicklink)))
                {
                    if (!CancelCheck())
                        return false;

                    statuslog("Upload " + quicklink + " " + u.resourcename);
                    if (!UploadTable(u))
                    {
                        statuslog("Upload " + quicklink + " Failed");
                        return false;
                    }
                }
                statuslog("Upload " + quicklink + " Completed");
                return true;
            }
            catch (Exception ex)
            {
                Logger.Fatal(ex, "Upload " + quicklink + " Fatal Error");
                status("Upload " + quicklink + " Fatal Error see logs");
                return false;
            }
        }

        /// <summary>
        /// Uploads the entries whose resourcename equals the argument exactly, with case counting.
        /// Extras are named by their short name without the webEx prefix. When nothing matches, it
        /// still logs Started and Completed and returns true.
        /// </summary>
        public bool UploadName(string resourcename)
        {
            try
            {
                statuslog("Upload " + resourcename + " Started");
                foreach (UploadList u in UploadData.Where(x => x.resourcename == resourcename))
                {
                    if (!CancelCheck())
                        return false;

                    statuslog("Upload " + resourcename + " " + u.resourcename);
                    if (!UploadTable(u))
                    {
                        statuslog("Upload " + resourcename + " Failed");
                        return false;
                    }
                }
                statuslog("Upload " + resourcename + " Completed");
                return true;
            }
            catch (Exception ex)
            {
                Logger.Fatal(ex, "Upload " + resourcename + " Fatal Error");
                status("Upload " + resourcename + " Fatal Error see logs");
                return false;
            }
        }

        /// <summary>
        /// Returns true without doing anything when rep notes sync is off, so callers can run it
        /// unconditionally.
        /// </summary>
        public bool UploadNotesOnly()
        {
            try
            {
                if (!blnRepNotesSyncEnabled)
                    return true;

                if (!CancelCheck())
                    return false;

                statuslog("Upload Notes Started");
                if (!UploadNotes())
                {
                    statuslog("Upload Notes Failed");
                    return false;
                }
                statuslog("Upload Notes Completed");
                return true;
            }
            catch (Exception ex)
            {
                Logger.Fatal(ex, "UploadNotesOnly Fatal Error");
                status("UploadNotesOnly Fatal Error see logs");
                return false;
            }
        }

        /// <summary>
        /// Asks the service to open an upload session. It uses the normalised DataCallString
        /// UPLOADSTART call or the dedicated UploadStart method, depending on
        /// NormalisedCallsEnabled.
        /// </summary>
        public bool UploadStart()
        {
            try
            {
                confirmRunning?.Invoke();
                statuslog(CMPublishWeb.Status_StartingUpload);

                string answer = NormalisedCallsEnabled
                    ? ws_DataUpLoad.DataCallString(strWebSiteKey, "UPLOADSTART", null, null, null, null)
                    : ws_DataUpLoad.UploadStart(strWebSiteKey);

                // Any answer other than exactly OK returns false and puts the answer in the status
                // line, which reports it as a session still running from an earlier connection.
                if (answer != "OK")
                {
                    statuslog("Unable to start upload processing still in progress from previous connection " + answer);
                    return false;
                }
                statuslog(CMPublishWeb.Status_StartingUploadComplete);
            }
            catch (Exception ex)
            {
                Logger.Fatal(ex, "Status Upload Failed");
                status(CMPublishWeb.Status_StartUploadFailed);
            }
            return true;
        }

        /// <summary>
        /// Closes the session the same two ways, with UPLOADCOMPLETE or UploadComplete. A non-OK
        /// answer is shown, logged as fatal and returns false.
        /// </summary>
        public bool UploadEnd()
        {
            try
            {
                statuslog(CMPublishWeb.Status_EndingUpload);

                string answer = NormalisedCallsEnabled
                    ? ws_DataUpLoad.DataCallString(strWebSiteKey, "UPLOADCOMPLETE", null, null, null, null)
                    : ws_DataUpLoad.UploadComplete(strWebSiteKey);

                if (answer != "OK")
                {
                    status("End of Upload failed " + answer);
                    Logger.Fatal("End of Upload failed " + answer);
                    return false;
                }
            }
            catch (Exception ex)
            {
                status(CMPublishWeb.Status_UploadEndFailed);
                Logger.Fatal(ex, CMPublishWeb.Status_UploadEndFailed);
            }
            statuslog(CMPublishWeb.Status_EndingUploadComplete);
            return true;
        }

        /// <summary>
        /// Runs dbo.WebPreLoad only when it exists, with the one-hour timeout, and its info
        /// messages arrive through cn_InfoMessage. Errors are logged and shown but not rethrown, so
        /// callers cannot tell a failed preload from a skipped one.
        /// </summary>
        public void RunPreLoad()
        {
            try
            {
                using (SqlConnection cn = OpenConnection())
                {
                    if (!UtilityFunctions.CheckProcExists(cn, "WebPreLoad"))
                        return;

                    statuslog(LocRM.GetString("Uploading") + " " + LocRM.GetString("PreLoad"));
                    using (SqlCommand cm = new SqlCommand("dbo.[WebPreLoad]", cn))
                    {
                        cm.CommandType = CommandType.StoredProcedure;
                        cm.CommandTimeout = TIMEOUT;
                        cm.ExecuteNonQuery();
                    }
                    statuslog(LocRM.GetString("Completed") + " " + LocRM.GetString("PreLoad"));
                }
            }
            catch (Exception ex)
            {
                Logger.Fatal(ex, CMPublishWeb.Status_RunPreLoadFatalError);
                status(CMPublishWeb.Status_RunPreLoadFatalError);
            }
        }

        /// <summary>
        /// Same pattern as RunPreLoad, for dbo.WebPostLoad.
        /// </summary>
        public void RunPostLoad()
        {
            try
            {
                using (SqlConnection cn = OpenConnection())
                {
                    if (!UtilityFunctions.CheckProcExists(cn, "WebPostLoad"))
                        return;

                    statuslog(LocRM.GetString("Uploading") + " " + LocRM.GetString("PostLoad"));
                    using (SqlCommand cm = new SqlCommand("dbo.[WebPostLoad]", cn))
                    {
                        cm.CommandType = CommandType.StoredProcedure;
                        cm.CommandTimeout = TIMEOUT;
                        cm.ExecuteNonQuery();
                    }
                    statuslog(LocRM.GetString("Completed") + " " + LocRM.GetString("PostLoad"));
                }
            }
            catch (Exception ex)
            {
                Logger.Fatal(ex, CMPublishWeb.Status_RunPostLoadFatalError);
                status(CMPublishWeb.Status_RunPostLoadFatalError);
            }
        }

        /// <summary>
        /// Sends every webImages2 row whose picdate is on or after the stored sync date, ordered by
        /// season and design, with one service call per picture. A non-OK answer is logged but
        /// neither stops the loop nor holds back the sync date.
        /// </summary>
        private bool SendImages2()
        {
            // Taken before the query and saved only after every row has been read. A cancel or an
            // exception on a call therefore returns false without advancing the date, and the next
            // run resends from the same point.
            DateTime dtNow = DateTime.Now;
            // LoadSyncDate may reset the stored date, but the value it returns is still used here,
            // so a first run sends every image.
            DateTime dtLastSync = LoadSyncDate();
            try
            {
                using (SqlConnection cn = OpenConnection())
                {
                    if (!UtilityFunctions.CheckViewExists(cn, "webImages2"))
                        return true;

                    using (SqlCommand cm = new SqlCommand("select * from dbo.webImages2 w where picdate >= @LastSync order by Season, Design", cn))
                    {
                        cm.CommandTimeout = TIMEOUT;
                        cm.Parameters.AddWithValue("@LastSync", dtLastSync);
                        using (SqlDataReader dr = cm.ExecuteReader())
                        {
                            while (dr.Read())
                            {
                                if (!CancelCheck())
                                    return false;

                                string season = dr.GetString(dr.GetOrdinal("Season"));
                                string design = dr.GetString(dr.GetOrdinal("Design"));
                                short pictureId = dr.GetInt16(dr.GetOrdinal("pictureid"));
                                byte[] picture = (byte[])dr.GetSqlBinary(dr.GetOrdinal("picture"));

                                if (picture != null)
                                {
                                    try
                                    {
                                        string answer = NormalisedCallsEnabled
                                            ? ws_DataUpLoad.DataCallString(strWebSiteKey, "UPLOADIMAGE", season, design, pictureId, picture)
                                            : ws_DataUpLoad.UploadImage(strWebSiteKey, season, design, pictureId, picture);

                                        // Successes go to status only; failures also reach the log
                                        // together with the service's answer.
                                        if (answer == "OK")
                                            status(string.Format("{0} {1}/{2} #{3} {4}", LocRM.GetString("UploadingImagefor"), season, design, pictureId, LocRM.GetString("Successful")));
                                        else
                                            statuslog(string.Format("{0} {1}/{2} #{3} {4} {5}", LocRM.GetString("UploadingImagefor"), season, design, pictureId, answer, LocRM.GetString("Failed")));
                                    }
                                    catch (Exception ex)
                                    {
                                        status(CMPublishWeb.Status_SendImages2ErrorException);
                                        Logger.Fatal(ex, string.Format("SendImages2 Error Uploading Image {0} {1} {2}", season, design, pictureId));
                                        return false;
                                    }
                                }
                                else
                                {
                                    status(string.Format("{0} {1}/{2} #{3} {4}", LocRM.GetString("UploadingImagefor"), season, design, pictureId, LocRM.GetString("Failed")));
                                }
                            }
                        }
                    }
                    // Saving the time taken before the query means images dated during the run
                    // have picdate at or after it and are picked up again next time.
                    SaveSyncDate(dtNow);
                    statuslog(LocRM.GetString("UploadingImagesCompleted"));
                }
                return true;
            }
            catch (Exception ex)
            {
                status("SendImages2 Error Exception");
                Logger.Fatal(ex, "SendImages2 Error");
                return false;
            }
        }

        /// <summary>
        /// Asks the service which designs lack images, marks those that have a picture in
        /// webImages2, then sends the matching pictures. nCount counts rows read, including rows
        /// that failed or had no picture.
        /// </summary>
        private bool SendImagesM2()
        {
            int nCount = 0;
            try
            {
                statuslog("Requesting Missing Image List");
                DataTable dt = NormalisedCallsEnabled
                    ? ws_DataUpLoad.DataCallDataTable(strWebSiteKey, "GETMISSINGIMAGES", "Y", null, null)
                    : ws_DataUpLoad.GetMissingImages(strWebSiteKey);

                if (!CancelCheck())
                    return false;

                // A null table, an Errors table or an empty table each return true, so the
                // missing-image pass counts as done.
                if (dt == null)
                {
                    statuslog("No Missing Images returned");
                    return true;
                }

                // The service signals failure by naming the returned table Errors, with the first
                // row holding the code and text. An Errors table with no rows would throw on
                // Rows[0] and reach the outer catch, which returns false.
                if (dt.TableName == "Errors")
                {
                    statuslog(string.Format("Error reading Missing Images {0} {1}", dt.Rows[0]["ErrorID"], dt.Rows[0]["ErrorDesc"]));
                    return true;
                }

                if (dt.Rows.Count == 0)
                {
                    statuslog("No Missing Images Found");
                    return true;
                }

                statuslog(string.Format("Found {0} designs with no images", dt.Rows.Count));

                List<imagelist> missing = new List<imagelist>();
                // When the service includes an ImageNo column, matching is done per picture slot;
                // otherwise only by season and design.
                bool blnImageNo = dt.Columns.Contains("ImageNo");
                foreach (DataRow row in dt.Rows)
                {
                    imagelist img = new imagelist
                    {
                        season = row["Season"].ToString(),
                        design = row["Design"].ToString(),
                        StockUID = Convert.ToInt32(row["StockUID"]),
                        GotImage = false
                    };
                    // Converts the service's one-based number to the zero-based local slot, so
                    // ImageNo 3 gives 2. Without the column the value is -1 and is never compared.
                    img.ImageNo = (blnImageNo ? Convert.ToInt32(row["ImageNo"]) : 0) - 1;
                    missing.Add(img);
                }
                dt.Dispose();

                using (SqlConnection cn = OpenConnection())
                {
                    string Season;
                    string Design;
                    short PictureID;

                    statuslog("Requesting available image list");
                    if (blnImageNo)
                    {
                        using (SqlCommand cm = new SqlCommand("select distinct season SEASON, design DESIGN, pictureid from dbo.webImages2 w", cn))
                        {
                            cm.CommandTimeout = TIMEOUT;
                            using (SqlDataReader dr = cm.ExecuteReader())
                            {
                                while (dr.Read())
                                {
                                    Season = dr.GetString(dr.GetOrdinal("SEASON"));
                                    Design = dr.GetString(dr.GetOrdinal("DESIGN"));
                                    PictureID = dr.GetInt16(dr.GetOrdinal("pictureid"));
                                    // Local ids from 10 upward are folded onto slots 0 to 9, so
                                    // pictureid 12 and pictureid 2 both match ImageNo 3 from the
                                    // service (slot 2).
                                    if (PictureID >= 10)
                                        PictureID -= 10;

                                    // Only the first matching missing entry is marked.
                                    // FirstOrDefault runs at once, so the loop variables it
                                    // captures hold the current row's values.
                                    imagelist found = missing.FirstOrDefault(i => i.season == Season && i.design == Design && i.ImageNo == PictureID);
                                    if (found != null)
                                        found.GotImage = true;
                                }
                            }
                        }
                    }
                    else
                    {
                        using (SqlCommand cm = new SqlCommand("select distinct season SEASON, design DESIGN from dbo.webImages2 w", cn))
                        {
                            cm.CommandTimeout = TIMEOUT;
                            using (SqlDataReader dr = cm.ExecuteReader())
                            {
                                while (dr.Read())
                                {
                                    Season = dr.GetString(dr.GetOrdinal("SEASON"));
                                    Design = dr.GetString(dr.GetOrdinal("DESIGN"));

                                    imagelist found = missing.FirstOrDefault(i => i.season == Season && i.design == Design);
                                    if (found != null)
                                        found.GotImage = true;
                                }
                            }
                        }
                    }

                    statuslog("Uploading available images");
                    // Only designs with at least one local picture are sent; the rest stay missing
                    // on the service.
                    List<imagelist> available = missing.Where(i => i.GotImage).ToList();
                    foreach (imagelist img in available)
                    {
                        if (!CancelCheck())
                            return false;

                        Season = img.season;
                        Design = img.design;

                        string strSql = "select SEASON, DESIGN, PICTUREID, PICTURE from dbo.webImages2 w where SEASON = @Season and DESIGN = @Design";
                        // With slots, both the base id and the id plus ten are fetched, so slot 2
                        // selects PICTUREID 2 and 12. Without slots, every picture of the design
                        // is sent.
                        if (blnImageNo)
                            strSql = "select SEASON, DESIGN, PICTUREID, PICTURE from dbo.webImages2 w where SEASON = @Season and DESIGN = @Design and (PICTUREID = @PictureID or PICTUREID = @PictureID+10)";

                        using (SqlCommand cm = new SqlCommand(strSql, cn))
                        {
                            cm.Parameters.AddWithValue("@Season", Season);
                            cm.Parameters.AddWithValue("@Design", Design);
                            if (blnImageNo)
                                cm.Parameters.AddWithValue("@PictureID", img.ImageNo);
                            cm.CommandTimeout = TIMEOUT;

                            // The one connection is reused for every command. Each reader is
                            // closed by its using block before the next command runs, since a
                            // connection holds one open reader by default.
                            using (SqlDataReader dr = cm.ExecuteReader())
                            {
                                while (dr.Read())
                                {
                                    if (!CancelCheck())
                                        return false;

                                    // An error on one picture is logged as a warning and the loop
                                    // continues, so a single bad image does not stop the pass or
                                    // change its true result.
                                    try
                                    {
                                        nCount++;
                                        Season = dr.GetString(dr.GetOrdinal("SEASON"));
                                        Design = dr.GetString(dr.GetOrdinal("DESIGN"));
                                        short pictureId = dr.GetInt16(dr.GetOrdinal("PICTUREID"));
                                        byte[] picture = (byte[])dr.GetSqlBinary(dr.GetOrdinal("PICTURE"));

                                        if (picture != null)
                                        {
                                            string answer = NormalisedCallsEnabled
                                                ? ws_DataUpLoad.DataCallString(strWebSiteKey, "UPLOADIMAGE", Season, Design, pictureId, picture)
                                                : ws_DataUpLoad.UploadImage(strWebSiteKey, Season, Design, pictureId, picture);

                                            if (answer == "OK")
                                                status(string.Format("{0} {1}/{2} #{3} {4}", LocRM.GetString("UploadingImagefor"), Season, Design, pictureId, LocRM.GetString("Successful")));
                                            else
                                                statuslog(string.Format("{0} {1}/{2} #{3} {4} {5}", LocRM.GetString("UploadingImagefor"), Season, Design, pictureId, LocRM.GetString("Failed"), answer));
                                        }
                                        else
                                        {
                                            status(string.Format("{0} {1}/{2} #{3} {4}", LocRM.GetString("UploadingImagefor"), Season, Design, pictureId, LocRM.GetString("NoneFound")));
                                        }
                                    }
                                    catch (Exception ex)
                                    {
                                        Logger.Warn(string.Format("SendImagesM2 - Read {0}/{1} {2}", Season, Design, ex));
                                    }
                                }
                            }
                        }
                    }
                }
                statuslog(string.Format("{0} Missing Images updated", nCount));
                return true;
            }
            catch (Exception ex)
            {
                status("Missing Images Error see log file");
                Logger.Fatal(ex, "SendImagesM2 Missing Images Error");
                return false;
            }
        }

        /// <summary>
        /// Runs the incremental send and then the missing-image pass, but only when the webImages2
        /// view exists. Their results are ignored, apart from the cancel flag checked after each.
        /// Without the view it only reports that the older image sync is not supported.
        /// </summary>
        public void SendImages()
        {
            int nVersion = 0;
            try
            {
                using (SqlConnection cn = OpenConnection())
                {
                    if (UtilityFunctions.CheckViewExists(cn, "webImages2"))
                        nVersion = 1;
                }

                if (nVersion == 1)
                {
                    SendImages2();
                    if (!CancelCheck())
                        return;

                    SendImagesM2();
                    if (!CancelCheck())
                        return;
                }
                else
                {
                    statuslog("Image Sync V1 no longer supported please make sure webImages2 view is created");
                }
            }
            catch (Exception ex)
            {
                statuslog("SendImages Error Exception Error " + ex.Message);
            }
        }

        /// <summary>
        /// Stores a 1900 sync date and then calls SendImages, so SendImages2 treats every picture
        /// as changed. LoadSyncDate sees a year before 2000, logs the reset, saves the current time
        /// and returns the 1900 value for the query. SendImages runs even when this check or the
        /// save fails, and then reports the missing view itself.
        /// </summary>
        public void SendAllImages()
        {
            try
            {
                using (SqlConnection cn = OpenConnection())
                {
                    if (UtilityFunctions.CheckViewExists(cn, "webImages2"))
                        SaveSyncDate(new DateTime(1900, 1, 1));
                    else
                        statuslog("Image Sync V1 no longer supported please make sure webImages2 view is created");
                }
            }
            catch (Exception ex)
            {
                Logger.Warn(string.Format("SendAllImages Error {0}", ex));
            }
            SendImages();
        }

        /// <summary>
        /// Resource names of every entry, extras included, in upload order; these are the valid
        /// arguments for UploadName.
        /// </summary>
        public List<string> getTableOptions()
        {
            return UploadData.Select(u => u.resourcename).ToList();
        }

        /// <summary>
        /// Splits each entry's groups on the pipe and keeps each name once, in first-seen order.
        /// The fixed list yields SYSTEM, MINI, CUSTOMERS, STOCK, PRICING, FRANCHISE, VAN, PLANNING
        /// and HISTORY, followed by EXTRAS when webEx objects were found. Returns null after
        /// logging on error.
        /// </summary>
        public List<string> getQuickLinksOptions()
        {
            try
            {
                List<string> links = UploadData.Select(u => u.quicklinks).ToList();
                List<string> options = new List<string>();
                foreach (string link in links)
                {
                    foreach (string option in link.Split('|'))
                    {
                        if (!options.Contains(option))
                            options.Add(option);
                    }
                }
                return options;
            }
            catch (Exception ex)
            {
                Logger.Warn(ex, "getQuickLinksOptions Fatal Error");
                status("getQuickLinksOptions Fatal Error see logs");
                return null;
            }
        }

        /// <summary>
        /// Returns true to go on and false once CancelUpload is set, logging Upload Cancelled on
        /// every call while the flag stays set. The flag is never cleared here, only by the
        /// constructor.
        /// </summary>
        private bool CancelCheck()
        {
            if (!CancelUpload)
                return true;

            statuslog("Upload Cancelled");
            return false;
        }

        /// <summary>
        /// Passes server info messages, such as PRINT output from the preload and postload
        /// procedures, to the status event only.
        /// </summary>
        private void cn_InfoMessage(object sender, SqlInfoMessageEventArgs e)
        {
            status(e.Message);
        }

        /// <summary>
        /// Returns an open connection that the caller must dispose.
        /// FireInfoMessageEventOnUserErrors makes SQL errors of severity 16 or lower arrive as
        /// InfoMessage events instead of exceptions. Such errors from procedures therefore show up
        /// in the status stream rather than failing the call.
        /// </summary>
        private SqlConnection OpenConnection()
        {
            SqlConnection cn = new SqlConnection(strDSN) { FireInfoMessageEventOnUserErrors = true };
            cn.InfoMessage += cn_InfoMessage;
            cn.Open();
            return cn;
        }
    }
}
