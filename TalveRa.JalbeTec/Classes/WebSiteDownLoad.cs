/*
 * Pulls batches of data from a web service, writes each batch to a local file, loads the file into
 * a SQL Server database and then tells the service to drop what it sent. Each public Get method
 * follows the same path: DownLoadFile fetches the bytes, optionally compressed and unpacked after
 * writing, and a matching Process method loads the file, mostly by reading a pipe-separated header
 * line and calling a stored procedure or SQL statement per row. Most Get methods send
 * REMOVEEXTRACTED only after processing returns true. The caller must set LocRM, ws_DataUpLoad,
 * strWebSiteKey, strCompanyLetter and the call-style flags first, and the received flags they set
 * feed SetEndMessage. Connections are opened with an InfoMessage hook that routes server PRINT
 * output and low-severity errors to the updatestatus event and the log.
 */
using System;
using System.Collections.Generic;
using System.Data;
using System.Data.SqlClient;
using System.Globalization;
using System.IO;
using System.IO.Compression;
using System.Linq;
using System.Resources;
using System.Text;
using System.Xml.Schema;
using TalveRa.JalbeTecExt.ProcessData;

namespace TalveRa.JalbeTec.Classes
{
    /// <summary>
    /// Holds the settings and received-data flags for one download session. A caller fills in the
    /// public fields, subscribes to updatestatus and then calls the Get methods it needs. The
    /// start, end and database-check procedure methods are separate public calls, so the caller
    /// decides their order relative to the Get methods.
    /// </summary>
    class WebSiteDownLoad
    {
        public const int TIMEOUT = 1800; // sets command timeout to 30 minuetes (half-hour)
        private static readonly NLog.Logger Logger = NLog.LogManager.GetCurrentClassLogger();
        /// <summary>
        /// Connection string for every database connection made here; OpenConnection and the notes
        /// completion step in GetNotes both build their SqlConnection from it.
        /// </summary>
        public string strDSN;

        /// <summary>
        /// Passed to UtilityFunctions.BuildPath as the first part of each download path, together
        /// with a folder such as Orders, ShopSales or Data and the target file name.
        /// </summary>
        public string strCompanyLetter;
        /// <summary>
        /// When true, DownLoadFile asks for a compressed extract by prefixing the data code with
        /// "!" and unpacks the saved .gz file before loading. GetGenericData ignores this setting
        /// and always asks for compression.
        /// </summary>
        public bool blnUseCompression;
        /// <summary>
        /// Chooses between the generic DataCallString/DataCallObject service calls and the
        /// dedicated Extract, RemoveExtracted and GetServerUTC methods for the same operations.
        /// Each Get method uses the same style for its download and for its acknowledgement.
        /// </summary>
        public bool NormalisedCallsEnabled;
        private bool UseTrGUID;

        /// <summary>
        /// The received flags are set to true only after a load was processed and, where the method
        /// sends one, acknowledged with the exact reply "OK". Nothing in this class sets them back
        /// to false, so one instance reports everything received since it was created.
        /// </summary>
        public bool blnGotPass;
        public bool blnGotChanges;
        public bool blnGotOrders;
        /// <summary>
        /// Set by GetEvents, GetCallLogs, GetRepLogs and GetSignatures alike, so its message in
        /// SetEndMessage covers all four loads.
        /// </summary>
        public bool blnGotEvents;
        public bool blnGotShopSales;
        public bool blnGotStockTrans;
        /// <summary>
        /// Public, but ProcessDataChanges overwrites both at the start of each changes load from
        /// the parameters IS_ChangeData actually has, so values set from outside are replaced
        /// before ChangeData reads them.
        /// </summary>
        public bool UseISChangeCodes = false;
        public bool UseISUser = false;
        /// <summary>
        /// Resource strings for status text. It must be assigned before the Get methods and
        /// SetEndMessage run, because several of them call LocRM.GetString before entering a try
        /// block, where a null would throw straight to the caller.
        /// </summary>
        public ResourceManager LocRM;


        /// <summary>
        /// Service proxy used for every extract, acknowledgement, data-list and server-time call;
        /// it must be set before any Get method runs, and each call passes strWebSiteKey as its
        /// first argument.
        /// </summary>
        public TalveRa.JalbeTec.wsDataLoad.SecDataLoad ws_DataUpLoad;
        public delegate void StatusMessage(string message);
        /// <summary>
        /// Status text reaches the user interface only through subscribers of this event; status
        /// and statuslog drop null messages and do nothing when nobody has subscribed.
        /// </summary>
        public event StatusMessage updatestatus;

        public string strOrderFolder = "";
        /// <summary>
        /// Sent as the first argument of every web service call in this class, identifying which
        /// site's data is requested and acknowledged.
        /// </summary>
        public string strWebSiteKey = "";

        /// <summary>
        /// Only stores the connection string; every other public field keeps its default until the
        /// caller sets it.
        /// </summary>
        public WebSiteDownLoad(string DSN)
        {
            strDSN = DSN;
        }

        /// <summary>
        /// Raises updatestatus without logging; statuslog below does the same and also writes the
        /// text to the log at Info level, so messages meant for the log file go through statuslog.
        /// </summary>
        void status(string message)
        {
            if (message != null) updatestatus?.Invoke(message);
        }
        void statuslog(string message)
        {
            if (message != null)
            {
                updatestatus?.Invoke(message);
                Logger.Info(message);
            }
        }
        /// <summary>
        /// Converts a date string in day-first form with '/' separators or in year-first form to a
        /// DateTime by fixed character positions rather than through a format parser, so the
        /// separator characters themselves are never checked.
        /// </summary>
        private DateTime ToDate(string strDate)
        {
            int hours = 0;
            int minutes = 0;
            int seconds = 0;
            int year;
            int month;
            int day;


            try
            {
                // The character at index 2 decides the layout: in "dd/MM/yyyy" it is the first
                // '/', while in a year-first string it is the third digit of the year.
                if (strDate.Substring(2, 1) == "/")
                {
                    // Day-first positions are day 0-1, month 3-4 and year 6-9. A part that does
                    // not parse becomes 0, which later makes the DateTime constructor throw
                    // instead of producing a date.
                    if (!int.TryParse(strDate.Substring(6, 4), out year))
                    {
                        year = 0;
                    }

                    if (!int.TryParse(strDate.Substring(3, 2), out month))
                    {
                        month = 0;
                    }

                    if (!int.TryParse(strDate.Substring(0, 2), out day))
                    {
                        day = 0;
                    }
                }
                else
                {
                    // Year-first positions are year 0-3, month 5-6 and day 8-9, which fit both
                    // "yyyy-MM-dd" and "yyyy-MM-ddTHH:mm:ss" and a space-separated variant.
                    if (!int.TryParse(strDate.Substring(0, 4), out year))
                    {
                        year = 0;
                    }

                    if (!int.TryParse(strDate.Substring(5, 2), out month))
                    {
                        month = 0;
                    }

                    if (!int.TryParse(strDate.Substring(8, 2), out day))
                    {
                        day = 0;
                    }
                }
                
                // The time is read only for strings of at least 18 characters, from positions
                // 11-12, 14-15 and 17-18; in "yyyy-MM-dd HH:mm:ss" the hour starts right after the
                // separator at index 10. Shorter strings give midnight.
                if (strDate.Length >= 18)
                {
                    if (!int.TryParse(strDate.Substring(11, 2), out hours))
                    {
                        hours = 0;
                    }

                    if (!int.TryParse(strDate.Substring(14, 2), out minutes))
                    {
                        minutes = 0;
                    }

                    if (!int.TryParse(strDate.Substring(17, 2), out seconds))
                    {
                        seconds = 0;
                    }
                }

                // An out-of-range part such as month 13, or a 0 left by a failed parse, throws
                // here, and a string too short for the positions read throws in Substring; a null
                // string throws as well. All of these land in the catch.
                return new DateTime(year, month, day, hours, minutes, seconds);
            }
            catch (Exception ex)
            {
                Logger.Error(ex, "ToDates");
                // Failures fall back to the current local time instead of throwing, so
                // SaveSignature uses that time as ORD_DATE for an unreadable order date.
                return DateTime.Now;
            }
        }

        /// <summary>
        /// Reads the field for a column name from a split row using the header map from
        /// HeaderLineToDictionary. It has three outcomes: the field text, null when the header has
        /// no such column, or an empty string when reading fails, for example when the index is
        /// past the end of the row.
        /// </summary>
        private string GetStringItem(IReadOnlyList<string> strLine, string strItem, IReadOnlyDictionary<string, int> dict)
        {
            try
            {
                // Header keys were lower-cased when the map was built, so the lookup lower-cases
                // the requested name too and column names match whatever their case in the file or
                // the caller.
                strItem = strItem.ToLower();
                if (dict.TryGetValue(strItem, out var intcol))
                {
                    // Plain columns carry line breaks as the two-character sequences backslash-n
                    // and backslash-r; they are turned back into real newline and carriage-return
                    // characters and the result is trimmed.
                    return strLine[intcol].Replace("\\n", "\n").Replace("\\r", "\r").Trim();
                }
                // A column sent as "xx" plus its name holds Base64 text of a URL-escaped value, so
                // it is decoded with the Base64Decode extension and then unescaped; for example a
                // header "xxNotes" is found by asking for "Notes".
                if (dict.TryGetValue("xx" + strItem, out intcol))
                {
                    return Uri.UnescapeDataString(strLine[intcol].Base64Decode());
                }

                // Callers must expect null here: int.Parse and Uri.UnescapeDataString throw on it,
                // while the TryParse calls used elsewhere simply treat it as a failed parse and
                // use their fallback.
                return null;
            }
            catch (Exception ex)
            {
                Logger.Error(ex, $"GetStringItem B {strItem} {strLine.Count} {dict.Count}");
            }

            return "";
        }

        /// <summary>
        /// Builds one status line by appending a resource string for each received-data flag, in a
        /// fixed order after the completion text. No separators are added between the parts, so any
        /// spacing has to come from the resource strings themselves.
        /// </summary>
        public void SetEndMessage()
        {
            StringBuilder strMsg = new StringBuilder();

            strMsg.Append(LocRM.GetString("DownloadComplete"));

            if (blnGotOrders)
            {
                strMsg.Append(LocRM.GetString("OrdersReceived"));
            }

            if (blnGotPass)
            {
                strMsg.Append(LocRM.GetString("PasswordChangesReceived"));
            }

            if (blnGotChanges)
            {
                strMsg.Append(LocRM.GetString("DataChangesReceived"));
            }

            if (blnGotEvents)
            {
                strMsg.Append(LocRM.GetString("DataEventsReceived"));
            }

            if (blnGotShopSales)
            {
                strMsg.Append(LocRM.GetString("ShopSalesReceived"));
            }

            if (blnGotStockTrans)
            {
                strMsg.Append(LocRM.GetString("StockTransactionsReceived"));
            }

            status(strMsg.ToString());
        }

        /// <summary>
        /// Asks the service for the names of extra data sets and returns them as a list, or null
        /// when there is nothing to fetch, the reply is "FAIL" or the call throws. It always uses
        /// DataCallString, whatever NormalisedCallsEnabled says.
        /// </summary>
        public List<string> GetListOfGenericCalls()
        {
            List<string> dataitems = null;
            statuslog(CMPublishWeb.DownloadingDataList);
            try
            {
                string strHandle = ws_DataUpLoad.DataCallString(strWebSiteKey, "GETDATALIST", null, null, null, null);
                // An empty reply means no extra data sets are wanted; a null reply would throw on
                // Length and end in the catch, which also returns null.
                if (strHandle.Length == 0)
                {
                    statuslog(CMPublishWeb.Noextendeddatadownloadsrequired);
                    return null;
                }
                // A reply of exactly "FAIL" leaves dataitems null, so the caller gets null just as
                // for an empty reply, although the completion message is still logged. Any other
                // reply is split on '|', so "Customers|Visits" gives a list of two names.
                if (strHandle != "FAIL")
                {
                    dataitems = strHandle.Split('|').ToList();
                }
                statuslog(CMPublishWeb.DownloadingDataListComplete);

                return dataitems;
            }
            catch (Exception ex)
            {
                statuslog(CMPublishWeb.DownloadingDataCallLogsExceptionError);
                Logger.Warn($"Downloading Data Call Logs {ex}");
            }

            return null;
        }

        /// <summary>
        /// Downloads pending orders, loads them through TalveRaOrderLoader and, only when that load
        /// succeeds, asks the service to remove the extract; when the load fails no acknowledgement
        /// is sent.
        /// </summary>
        public void GetOrders()
        {
            statuslog(LocRM.GetString("DownloadingOrders"));
            try
            {
                // A false result covers both an empty extract and a download error, and both end
                // the method here; DownLoadFile has already logged or reported which one it was.
                if (!DownLoadFile("Downloading Orders", "OR", "EXTRACT", blnUseCompression, NormalisedCallsEnabled, "Orders", "Orders.txt", out string strFileName)) return;
                using (SqlConnection SQLConnection = OpenConnection())
                {
                    Logger.Info(LocRM.GetString("DownloadingOrders"));
                    if (ProcessOrder(strFileName, SQLConnection))
                    {
                        statuslog(LocRM.GetString("AcknowledgeOrderReceived"));

                        // The acknowledgement uses the same call style as the download. Only the
                        // exact reply "OK" counts as success and sets blnGotOrders; any other
                        // reply is logged at Fatal level with the text the service returned.
                        var strResult = NormalisedCallsEnabled ? ws_DataUpLoad.DataCallString(strWebSiteKey, "REMOVEEXTRACTED", "OR", null, null, null) : ws_DataUpLoad.RemoveExtracted(strWebSiteKey, "OR");
                        if (strResult == "OK")
                        {
                            Logger.Info(@"Downloading Orders Orders Retrieved Successful");
                            blnGotOrders = true;
                        }
                        else
                        {
                            status(LocRM.GetString("OrdersRetreived") + " " + LocRM.GetString("Failed"));
                            Logger.Fatal($"Downloading Orders Orders Retrieved Failed Acknowlegment {strResult}");
                        }
                    }
                    else
                    {
                        status(LocRM.GetString("OrdersRetreived") + " " + LocRM.GetString("Failed"));
                        Logger.Fatal("Downloading Orders Orders Retrieve Failed");
                    }
                    
                } // end using
            }
            catch (Exception ex)
            {
                // Any exception from opening the connection, the loader or the acknowledgement
                // ends here, after which no acknowledgement is sent for this run.
                status(CMPublishWeb.DownloadingOrdersAExceptionError);
                Logger.Fatal(ex, "Downloading Orders - A");
            }
        }

        /// <summary>
        /// Runs the order loader on the downloaded file and passes its result back unchanged;
        /// ErrorsFound only adds a log entry and does not turn a true result into false.
        /// </summary>
        private bool ProcessOrder(string strFileName, SqlConnection SQLConnection)
        {
            TalveRaOrderLoader ordLoader = new TalveRaOrderLoader();
            var blnProcessed = ordLoader.ProcessOrder(strFileName, SQLConnection);
            if (ordLoader.ErrorsFound)
            {
                Logger.Fatal("ProcessOrder Errors Found");
            }
            return blnProcessed;
        }
        /// <summary>
        /// Loads an order file that is already on disk through the same loader as GetOrders,
        /// without any download, acknowledgement or received flag, and without checking
        /// ErrorsFound.
        /// </summary>
        public void ProcessFile(string strFileName)
        {
            try
            {
                using (SqlConnection SQLConnection = OpenConnection())
                {
                    TalveRaOrderLoader ordLoader = new TalveRaOrderLoader();

                    Logger.Info(CMPublishWeb.DownloadingOrders);

                    if (ordLoader.ProcessOrder(strFileName, SQLConnection))
                    {
                        statuslog(CMPublishWeb.ProcessCompleted);
                    }
                    else
                    {
                        status(CMPublishWeb.ProcessFailed);
                        Logger.Fatal("Process File Failed " + strFileName);
                    }
                    
                } // end using
            }
            catch (Exception ex)
            {
                status(CMPublishWeb.ProcessFileAExceptionError);
                Logger.Fatal(ex, "Process File - A");
            }
        }

        /// <summary>
        /// Downloads the van stock extract and passes it to ProcessVanStock. Unlike most Get
        /// methods it sends no REMOVEEXTRACTED acknowledgement and sets no received flag.
        /// </summary>
        public void GetVanStock()
        {
            statuslog(CMPublishWeb.DownloadingVanStock);
            try
            {
                if (!DownLoadFile("Downloading Van Stock", "VS", "EXTRACT", blnUseCompression, NormalisedCallsEnabled, "Orders", "VanStock.txt", out string strFileName)) return;
                using (SqlConnection SQLConnection = OpenConnection())
                {
                    if (ProcessVanStock(strFileName, SQLConnection))
                    {
                        statuslog(LocRM.GetString("VanStockRetreived") + " " + LocRM.GetString("Successful"));
                    }
                    else
                    {
                        status(CMPublishWeb.VanStockRetreived + " " + CMPublishWeb.Failed);
                        Logger.Fatal("DownLoad Van Stock Van Stock Retrieve Failed");
                    }
                    
                } // end using

            }
            catch (Exception ex)
            {
                status(CMPublishWeb.DownLoadVanStockExceptionError);
                Logger.Error(ex, "DownLoad Van Stock");
            }
        }

        /// <summary>
        /// Downloads data changes, applies them row by row through IS_ChangeData, and acknowledges
        /// the extract only when ProcessDataChanges reports that every row was applied.
        /// </summary>
        public void GetChanges()
        {
            statuslog(CMPublishWeb.DownloadingDataChanges);
            try
            {
                if (!DownLoadFile("Downloading Data Changes", "CH", "EXTRACT", blnUseCompression, NormalisedCallsEnabled, "Orders", "Changes.txt", out string strFileName)) return;
                using (SqlConnection SQLConnection = OpenConnection())
                {
                    if (ProcessDataChanges(strFileName, SQLConnection))
                    {
                        status(CMPublishWeb.AcknowledgeDataChangesReceived);
                        // Sent only after every row applied; when any row failed no
                        // acknowledgement goes out, and if the same extract is downloaded later
                        // the rows that did apply will be sent to IS_ChangeData again.
                        var strResult = NormalisedCallsEnabled ? ws_DataUpLoad.DataCallString(strWebSiteKey, "REMOVEEXTRACTED", "CH", null, null, null) : ws_DataUpLoad.RemoveExtracted(strWebSiteKey, "CH");
                        if (strResult == "OK")
                        {
                            statuslog(CMPublishWeb.DataChangesRetreive + " " + LocRM.GetString("Successful"));
                            blnGotChanges = true;
                        }
                        else
                        {
                            status(CMPublishWeb.DataChangesRetreive + " " + CMPublishWeb.Failed);
                            Logger.Error($"Downloading Data Changes Data Changes Retrieve Failed Ack {strResult}");
                        }
                    }
                    else
                    {
                        status(CMPublishWeb.DataChangesProcessing + " " + CMPublishWeb.Failed);
                        Logger.Error("Downloading Data Changes Data Changes Retrieve Failed");
                    }
                }
            }
            catch (Exception ex)
            {
                status(CMPublishWeb.DownloadingDataChangesExceptionError);
                Logger.Error(ex, "Downloading Data Changes");
            }
        }

        /// <summary>
        /// Same download, load and acknowledge sequence for event records. ProcessDataEvents
        /// returns true even when rows fail, so any download that reaches processing is
        /// acknowledged whatever the per-row results were.
        /// </summary>
        public void GetEvents()
        {
            statuslog(CMPublishWeb.DownloadingDataEvents);
            try
            {
                if (!DownLoadFile("Downloading Data Events", "EV", "EXTRACT", blnUseCompression, NormalisedCallsEnabled, "Orders", "Events.txt", out string strFileName)) return;
                using (SqlConnection SQLConnection = OpenConnection())
                {
                    if (ProcessDataEvents(strFileName, SQLConnection))
                    {
                        status(CMPublishWeb.AcknowledgeDataEventsReceived);
                        var strResult = NormalisedCallsEnabled ? ws_DataUpLoad.DataCallString(strWebSiteKey, "REMOVEEXTRACTED", "EV", null, null, null) : ws_DataUpLoad.RemoveExtracted(strWebSiteKey, "EV");

                        if (strResult == "OK")
                        {
                            statuslog(CMPublishWeb.DataEventsRetreive + " " + CMPublishWeb.Successful);
                            blnGotEvents = true;
                        }
                        else
                        {
                            status(CMPublishWeb.DataEventsRetreive + " " + CMPublishWeb.Failed);
                            Logger.Error($"Downloading Data Events Data Events Retrieve Failed Ack {strResult}");
                        }
                    }
                    else
                    {
                        status(CMPublishWeb.DataEventsProcessing + " " + CMPublishWeb.Failed);
                        Logger.Error("Downloading Data Events Data Events Retrieve Failed");
                    }
                }
            }
            catch (Exception ex)
            {
                status(CMPublishWeb.DownloadingDataEventsExceptionError);
                Logger.Error(ex, "Downloading Data Events");
            }
        }

        /// <summary>
        /// Same sequence for call logs, whose rows go through IS_SaveCallLog; RunCheckDBProcedure
        /// creates that procedure and the webCallLogs table when they are missing. The processing
        /// step always reports true, so failures only show in the log.
        /// </summary>
        public void GetCallLogs()
        {
            statuslog("Downloading Data Call Logs");
            try
            {
                if (!DownLoadFile("Downloading Data Call Logs", "CL", "EXTRACT", blnUseCompression, NormalisedCallsEnabled, "Orders", "CallLogs.txt", out string strFileName)) return;
                using (SqlConnection SQLConnection = OpenConnection())
                {
                    if (ProcessDataCallLogs(strFileName, SQLConnection))
                    {
                        status("Acknowledge Data Call Logs Received");
                        var strResult = NormalisedCallsEnabled ? ws_DataUpLoad.DataCallString(strWebSiteKey, "REMOVEEXTRACTED", "CL", null, null, null) : ws_DataUpLoad.RemoveExtracted(strWebSiteKey, "CL");

                        if (strResult == "OK")
                        {
                            statuslog("Data Call Logs Retrieve " + LocRM.GetString("Successful"));
                            blnGotEvents = true;

                        }
                        else
                        {
                            status("Data Call Logs Retrieve " + LocRM.GetString("Failed"));
                            Logger.Error($"Downloading Data Call Logs Data Call Logs Retrieve Failed Ack {strResult}");
                        }
                    }
                    else
                    {
                        status("Data Call Logs Retrieve " + LocRM.GetString("Failed"));
                        Logger.Error("Downloading Data Call Logs Data Call Logs Retrieve Failed");
                    }

                } // end using
            }
            catch (Exception ex)
            {
                status("Downloading Data Call Logs Exception Error");
                Logger.Error(ex, "Downloading Data Call Logs");
            }
        }

        /// <summary>
        /// Same sequence for rep logs through IS_SaveRepLog. The processing step always reports
        /// true, so failed rows show only in the log and the extract is still acknowledged.
        /// </summary>
        public void GetRepLogs()
        {
            statuslog("Downloading Data Rep Logs");
            try
            {
                if (!DownLoadFile("Downloading Data Rep Logs", "RL", "EXTRACT", blnUseCompression, NormalisedCallsEnabled, "Orders", "RepLogs.txt", out string strFileName)) return;
                using (SqlConnection SQLConnection = OpenConnection())
                {
                    if (ProcessDataRepLogs(strFileName, SQLConnection))
                    {
                        status("Acknowledge Data Rep Logs Received");
                        var strResult = NormalisedCallsEnabled ? ws_DataUpLoad.DataCallString(strWebSiteKey, "REMOVEEXTRACTED", "RL", null, null, null) : ws_DataUpLoad.RemoveExtracted(strWebSiteKey, "RL");

                        if (strResult == "OK")
                        {
                            statuslog("Data Rep Logs Retrieve " + LocRM.GetString("Successful"));
                            blnGotEvents = true;

                        }
                        else
                        {
                            status("Data Rep Logs Retrieve " + LocRM.GetString("Failed"));
                            Logger.Error($"Downloading Data Rep Logs Data Rep Logs Retrieve Failed {strResult}");
                        }
                    }
                    else
                    {
                        status("Data Rep Logs Processing " + LocRM.GetString("Failed"));
                        Logger.Error("Downloading Data Rep Logs Data Rep Logs Retrieve Failed");
                    }

                } // end using
            }
            catch (Exception ex)
            {
                status("Downloading Data Rep Exception Error");
                Logger.Error(ex, "Downloading Data Rep Logs");
            }
        }

        /// <summary>
        /// Downloads order signatures and stores each through SaveSignature. No REMOVEEXTRACTED is
        /// sent here, and rows repeated in a later download are skipped by the not-exists check in
        /// SaveSignature when account, order number and date match.
        /// </summary>
        public void GetSignatures()
        {
            statuslog(LocRM.GetString("DownloadingSignatures"));
            try
            {
                if (!DownLoadFile("Downloading Signatures", "AS", "EXTRACT", blnUseCompression, NormalisedCallsEnabled, "Orders", "Signatures.txt", out string strFileName)) return;
                using (SqlConnection SQLConnection = OpenConnection())
                {
                    if (ProcessDataSignatures(strFileName, SQLConnection))
                    {
                        statuslog(LocRM.GetString("DataSignaturesRetreive") + " " + LocRM.GetString("Successful"));
                        blnGotEvents = true;
                    }
                    else
                    {
                        status(LocRM.GetString("DataSignaturesProcessing") + " " + LocRM.GetString("Failed"));
                        Logger.Error("Downloading Signatures Data Signatures Retrieve Failed");
                    }

                } // end using
            }
            catch (Exception ex)
            {
                status("Downloading Signatures Exception Error");
                Logger.Error(ex, "Downloading Signatures");
            }
        }

        /// <summary>
        /// Downloads password changes, applies them with ChangePassword and acknowledges. Because
        /// ProcessPassChange always returns true, a download that reaches processing is
        /// acknowledged even if individual rows failed.
        /// </summary>
        public void GetPass()
        {
            statuslog(LocRM.GetString("DownloadingPassChanges"));
            try
            {
                if (!DownLoadFile("Downloading Password Changes", "PA", "EXTRACT", blnUseCompression, NormalisedCallsEnabled, "Orders", "PassChange.txt", out string strFileName)) return;
                using (SqlConnection SQLConnection = OpenConnection())
                {
                    if (ProcessPassChange(strFileName, SQLConnection))
                    {
                        status("Acknowledge PassChange Received");
                        var strResult = NormalisedCallsEnabled ? ws_DataUpLoad.DataCallString(strWebSiteKey, "REMOVEEXTRACTED", "PA", null, null, null) : ws_DataUpLoad.RemoveExtracted(strWebSiteKey, "PA");

                        if (strResult == "OK")
                        {
                            statuslog(LocRM.GetString("PassChangeRetreive") + " " + LocRM.GetString("Successful"));
                            blnGotPass = true;
                        }
                        else
                        {
                            status(LocRM.GetString("PassChangeRetreived") + " " + LocRM.GetString("Failed"));
                            Logger.Error($"Downloading Password Changes Pass Change Retrieved Failed {strResult}");

                        }
                    }
                    else
                    {
                        status(LocRM.GetString("PassChangeRetreived") + " " + LocRM.GetString("Failed"));
                        Logger.Error("Downloading Password Changes Pass Change Retrieved Failed");
                    }

                } // end using
            }
            catch (Exception ex)
            {
                status("Downloading Password Changes Exception Error");
                Logger.Error(ex, "Downloading Password Changes");
            }
        }
        /// <summary>
        /// Downloads stock movements, applies each through IS_UpdateStock and acknowledges. An
        /// exception here is only logged, with no status message for the user.
        /// </summary>
        public void GetStockTransactions()
        {
            statuslog(LocRM.GetString("DownloadingStockTransactions"));
            try
            {
                if (!DownLoadFile("Downloading Stock Transactions", "ST", "EXTRACT", blnUseCompression, NormalisedCallsEnabled, "Orders", "StockTrans.txt", out string strFileName)) return;
                using (SqlConnection SQLConnection = OpenConnection())
                {
                    if (ProcessStockTransactions(strFileName, SQLConnection))
                    {
                        status(LocRM.GetString("AcknowledgeStockTransactionsReceived"));
                        var strResult = NormalisedCallsEnabled ? ws_DataUpLoad.DataCallString(strWebSiteKey, "REMOVEEXTRACTED", "ST", null, null, null) : ws_DataUpLoad.RemoveExtracted(strWebSiteKey, "ST");

                        if (strResult == "OK")
                        {
                            statuslog(LocRM.GetString("StockTransactionsRetreive") + " " + LocRM.GetString("Successful"));
                            blnGotStockTrans = true;
                        }
                        else
                        {
                            status(LocRM.GetString("StockTransactionsRetreive") + " " + LocRM.GetString("Failed"));
                            Logger.Error($"Downloading Stock Transactions Stock Transactions Retrieve Failed {strResult}");
                        }
                    }
                    else
                    {
                        status(LocRM.GetString("StockTransactionsRetreive") + " " + LocRM.GetString("Failed"));
                        Logger.Error("Downloading Stock Transactions Stock Transactions Retrieve Failed");
                    }

                } // end using
            }
            catch (Exception ex)
            {
                Logger.Error(ex, "Downloading Stock Transactions");
            }
        }
        /// <summary>
        /// Fetches notes changed since a start point, loads them through webUpdateNote, then passes
        /// the server time read before the download to webNotesDownloadComplete. Notes get no
        /// REMOVEEXTRACTED call. With blnAll the start point is the fixed 1900 default, so
        /// everything is requested.
        /// </summary>
        public void GetNotes(bool blnAll)
        {
            statuslog(LocRM.GetString("DownloadingNotes"));
            try
            {
                // The server clock is read before the extract is requested. A reply starting with
                // "OK" carries the time after those two characters, and any other reply falls back
                // to the 1900 default; a null reply throws on StartsWith and ends in the catch.
                string strServerUtcStart = NormalisedCallsEnabled ? ws_DataUpLoad.DataCallString(strWebSiteKey, "GETSERVERUTC", null, null, null, null) : ws_DataUpLoad.GetServerUTC(strWebSiteKey);
                strServerUtcStart = strServerUtcStart.StartsWith("OK") ? strServerUtcStart.Substring(2) : "1900-01-01 00:00:00";

                string strStartUpdate;
                if (blnAll)
                {
                    strStartUpdate = "1900-01-01 00:00:00";
                }
                else
                {
                    // Without blnAll, the start point comes from webNotesGetLastDownloadUTC
                    // through a varchar(100) output parameter; a DBNull there becomes an empty
                    // string through ToString and is caught by the check below.
                    using (SqlConnection SQLConnection = OpenConnection())
                    {
                        using (var cmdGetLastDownloadUTC = new SqlCommand("[dbo].[webNotesGetLastDownloadUTC]", SQLConnection))
                        {
                            cmdGetLastDownloadUTC.CommandType = CommandType.StoredProcedure;
                            cmdGetLastDownloadUTC.CommandTimeout = TIMEOUT;

                            SqlParameter paramStartUpdate = cmdGetLastDownloadUTC.Parameters.Add("@startUpdate", SqlDbType.VarChar, 100);
                            paramStartUpdate.Direction = ParameterDirection.Output;
                            cmdGetLastDownloadUTC.ExecuteNonQuery();

                            strStartUpdate = paramStartUpdate.Value.ToString();
                        }
                    }
                }


                if (String.IsNullOrEmpty(strStartUpdate))
                {
                    strStartUpdate = "1900-01-01 00:00:00";
                }

                // A value prefixed with "OK" has the prefix stripped and a "0" appended before
                // use; a value without the prefix is used exactly as returned.
                if (strStartUpdate.StartsWith("OK"))
                {
                    strStartUpdate = strStartUpdate.Substring(2) + "0";
                }

                // The start point travels inside the data code itself, so the service receives
                // "NO" followed by the start text, or "!NO" followed by it when compression is on.
                if (!DownLoadFile("Downloading Notes", "NO" + strStartUpdate, "EXTRACT", blnUseCompression, NormalisedCallsEnabled, "Orders", "Notes.txt", out string strFileName)) return;
                using (SqlConnection SQLConnection = OpenConnection())
                {
                    if (ProcessNotes(strFileName, SQLConnection))
                    {
                        status(LocRM.GetString("AcknowledgeNotesReceived"));

                        // A second connection is opened for the completion call while
                        // SQLConnection is still open. It gets the same InfoMessage hook, so PRINT
                        // output from webNotesDownloadComplete also reaches the status event and
                        // the log.
                        using (SqlConnection cn = new SqlConnection(strDSN))
                        {
                            cn.FireInfoMessageEventOnUserErrors = true;
                            cn.InfoMessage += cn_InfoMessage;
                            cn.Open();

                            using (var cmdComplete = new SqlCommand("[dbo].[webNotesDownloadComplete]", cn))
                            {
                                cmdComplete.CommandType = CommandType.StoredProcedure;
                                cmdComplete.CommandTimeout = TIMEOUT;
                                // The value passed is the server time read before the download,
                                // not the time now, and it is sent only when ProcessNotes returned
                                // true, so a failed load leaves the recorded time untouched.
                                cmdComplete.Parameters.AddWithValue("@startUpdate", strServerUtcStart);
                                cmdComplete.ExecuteNonQuery();
                            }
                        }

                        statuslog(LocRM.GetString("NotesRetreive") + " " + LocRM.GetString("Successful"));
                    }
                    else
                    {
                        status(LocRM.GetString("NotesRetreive") + " " + LocRM.GetString("Failed"));
                        Logger.Error("Downloading Notes Notes Retrieve Failed");
                    }

                } // end using
            }
            catch (Exception ex)
            {
                status("Downloading Notes Exception Error");
                Logger.Error(ex, "Downloading Notes");
            }

        }
        /// <summary>
        /// Downloads shop sales, inserts them through IS_InsertShopSales and acknowledges only when
        /// every row was inserted. Exceptions are logged without a status message.
        /// </summary>
        public void GetShopSales()
        {
            statuslog(LocRM.GetString("DownloadingShopSales"));
            try
            {
                // Shop sales are written to the ShopSales folder, while the other regular Get
                // methods use Orders.
                if (!DownLoadFile("Downloading Shop Sales", "SS", "EXTRACT", blnUseCompression, NormalisedCallsEnabled, "ShopSales", "ShopSales.txt", out string strFileName)) return;
                using (SqlConnection SQLConnection = OpenConnection())
                {
                    if (ProcessShopSales(strFileName, SQLConnection))
                    {
                        status(LocRM.GetString("AcknowledgeShopSalesReceived"));
                        var strResult = NormalisedCallsEnabled ? ws_DataUpLoad.DataCallString(strWebSiteKey, "REMOVEEXTRACTED", "SS", null, null, null) : ws_DataUpLoad.RemoveExtracted(strWebSiteKey, "SS");

                        if (strResult == "OK")
                        {
                            statuslog(LocRM.GetString("ShopSalesRetreive") + " " + LocRM.GetString("Successful"));
                            blnGotShopSales = true;
                        }
                        else
                        {
                            status(LocRM.GetString("ShopSalesRetreive") + " " + LocRM.GetString("Failed"));
                            Logger.Error($"Downloading Shop Sales Shop Sales Retrieve Failed {strResult}");
                        }
                    }
                    else
                    {
                        status(LocRM.GetString("ShopSalesRetreive") + " " + LocRM.GetString("Failed"));
                        Logger.Error("Downloading Shop Sales Shop Sales Retrieve Failed");
                    }

                } // end using
            }
            catch (Exception ex)
            {
                Logger.Error(ex, "Downloading Shop Sales");
            }
        }

        /// <summary>
        /// Fetches a named data set using the generic service calls and always with compression,
        /// saves it under Data with a timestamped name, and loads it either through a dedicated
        /// ProcessDataFactory handler or through the table-driven ProcessData. No received flag is
        /// set.
        /// </summary>
        public void GetGenericData(string dataname)
        {
            string pname = "Downloading " + dataname;
            statuslog(pname);
            // Called outside the try because DownLoadFile catches its own exceptions and returns
            // false. The name, such as Customers-yyyyMMdd-HHmmss.txt, is built before DownLoadFile
            // adds the .gz suffix.
            if (!DownLoadFile(pname, "GE" + dataname, "EXTRACT", true, true, "Data", $"{dataname}-{DateTime.Now:yyyyMMdd-HHmmss}.txt", out string strFileName)) return;
            try
            {
                using (var SQLConnection = OpenConnection())
                {
                    ProcessDataFactory data = null;

                    // Only "Customers" has a dedicated handler. Any other name leaves data null
                    // and falls through to ProcessData, which loads into a table named webData
                    // followed by the data set name.
                    switch (dataname)
                    {
                        case "Customers": data = new ProcessDataCustomers(); break;
                    }

                    // The handler's own progress messages are forwarded through this class's
                    // updatestatus event.
                    if (data != null) data.updatestatus += status;

                    // A handler that does not support files still falls back to ProcessData for
                    // the file step. ProcessDataTable then runs as a second step only when the
                    // first step succeeded and the handler supports it.
                    var blnRet = data != null && data.SupportsFile ? data.ProcessDataFile(strFileName, dataname, SQLConnection) : ProcessData(strFileName, dataname, SQLConnection);
                    if (blnRet && data != null && data.SupportsTable)
                    {
                        blnRet = data.ProcessDataTable(dataname, dataname, SQLConnection);
                    }

                    if (blnRet)
                    {
                        status("Acknowledge OK");
                        // Generic data sets are always acknowledged through DataCallString with
                        // the "GE" code plus the data name, whatever NormalisedCallsEnabled says.
                        var strResult = ws_DataUpLoad.DataCallString(strWebSiteKey, "REMOVEEXTRACTED", "GE" + dataname, null, null, null);
                        if (strResult == "OK")
                        {
                            statuslog(pname + " " + LocRM.GetString("Successful"));
                        }
                        else
                        {
                            status(pname + " " + LocRM.GetString("Failed"));
                            Logger.Error($"{pname} Data Retrieve Failed {strResult}");
                        }
                    }
                    else
                    {
                        status("Data " + LocRM.GetString("Failed"));
                        Logger.Error(pname + " Data Retrieve Failed");
                    }

                } // end using
            }
            catch (Exception ex)
            {
                Logger.Error(ex, pname + " " + dataname);
            }

        }

        #region Process Download Methords

        /// <summary>
        /// Applies one password change, preferring the updatePassword procedure whenever the
        /// database has it. Without it, type "0" updates the Customer table by account and any
        /// other type updates the SFORHEAD row whose REF and SF_TYPE match at LEVELNUM '1'.
        /// </summary>
        bool ChangePassword(SqlConnection SQLConnection, string strType, string strCode, string strPass)
        {
            try
            {
                // Opens the passed connection only when it is closed and leaves it open
                // afterwards, so later rows of the same file reuse it; the other row helpers below
                // do the same.
                if (SQLConnection.State == ConnectionState.Closed)
                {
                    SQLConnection.Open();
                }

                // The procedure check runs for every row rather than once per file, so each
                // password change repeats it before choosing the statement.
                if (UtilityFunctions.CheckProcExists(SQLConnection, "updatePassword"))
                {
                    using (SqlCommand sc = new SqlCommand("dbo.updatePassword", SQLConnection))
                    {
                        sc.CommandType = CommandType.StoredProcedure;
                        sc.Parameters.AddWithValue("@Type", strType);
                        sc.Parameters.AddWithValue("@Code", strCode);
                        sc.Parameters.AddWithValue("@Password", strPass);
                        sc.CommandTimeout = TIMEOUT;
                        sc.ExecuteNonQuery();
                    }
                    return true;
                }

                if (strType == "0")
                {
                    using (SqlCommand sc = new SqlCommand("Update dbo.Customer Set PASSWORD = @Password where ACCOUNT = @Account", SQLConnection))
                    {
                        sc.Parameters.AddWithValue("@Account", strCode);
                        sc.Parameters.AddWithValue("@Password", strPass);
                        sc.CommandType = CommandType.Text;
                        sc.CommandTimeout = TIMEOUT;
                        sc.ExecuteNonQuery();
                    }

                    return true;
                }

                if (strType != "0")
                {
                    using (SqlCommand sc = new SqlCommand("Update dbo.SFORHEAD Set PASSWORD = @Password where REF = @Account and SF_TYPE = @SFType and LEVELNUM = '1'", SQLConnection))
                    {
                        sc.Parameters.AddWithValue("@Account", strCode);
                        sc.Parameters.AddWithValue("@SFType", strType);
                        sc.Parameters.AddWithValue("@Password", strPass);
                        sc.CommandType = CommandType.Text;
                        sc.CommandTimeout = TIMEOUT;
                        sc.ExecuteNonQuery();
                    }
                }
                
            }
            catch (Exception ex)
            {
                Logger.Error(ex, "Change Password");
                return false;
            }

            // Returns false only when a statement throws. An account with no matching row still
            // counts as success, because the number of updated rows is never checked.
            return true;
        }

        /// <summary>
        /// Inserts one shop sale through IS_InsertShopSales. SalesDate is sent as the text from the
        /// file, leaving any conversion to the procedure, and any exception becomes false so
        /// ProcessShopSales stops at that row.
        /// </summary>
        bool InsertShopSales(SqlConnection SQLConnection, string strRef, string strAccount,
            string strSeason, string strDesign, string strSalesDate, int intQuantitySold, string strInvoiceNo, decimal Wholesale, decimal Retail, int FranQuantitySold)
        {
            try
            {
                if (SQLConnection.State == ConnectionState.Closed)
                {
                    SQLConnection.Open();
                }
                using (SqlCommand sc = new SqlCommand("dbo.[IS_InsertShopSales]", SQLConnection))
                {
                    sc.CommandTimeout = TIMEOUT;
                    sc.CommandType = CommandType.StoredProcedure;
                    sc.Parameters.AddWithValue("@Ref", strRef);
                    sc.Parameters.AddWithValue("@InvoiceNo", strInvoiceNo);
                    sc.Parameters.AddWithValue("@Account", strAccount);
                    sc.Parameters.AddWithValue("@Season", strSeason);
                    sc.Parameters.AddWithValue("@Design", strDesign);
                    sc.Parameters.AddWithValue("@SalesDate", strSalesDate);
                    sc.Parameters.AddWithValue("@QuantitySold", intQuantitySold);
                    sc.Parameters.AddWithValue("@UValue", Wholesale);
                    sc.Parameters.AddWithValue("@URetail", Retail);
                    sc.Parameters.AddWithValue("@FranQuantitySold", FranQuantitySold);
                    sc.ExecuteNonQuery();
                }
            }
            catch (Exception ex)
            {
                Logger.Error(ex, "InsertShopSales Error");
                return false;
            }

            return true;
        }

        /// <summary>
        /// Applies one data change through IS_ChangeData. The optional code and user parameters are
        /// added only when ProcessDataChanges found them on the procedure, so the call also works
        /// against a procedure that lacks them.
        /// </summary>
        bool ChangeData(SqlConnection SQLConnection, int intType, string strCode, string strValue, 
            string strCode2, string strCode3, string User, DateTime WebChangeDate)
        {
            try
            {
                if (SQLConnection.State == ConnectionState.Closed)
                {
                    SQLConnection.Open();
                }
                using (SqlCommand sc = new SqlCommand("dbo.[IS_ChangeData]", SQLConnection))
                {
                    sc.CommandTimeout = TIMEOUT;
                    sc.CommandType = CommandType.StoredProcedure;
                    sc.Parameters.AddWithValue("@Type", intType);
                    sc.Parameters.AddWithValue("@Code", strCode);
                    sc.Parameters.AddWithValue("@Value", strValue);
                    if (UseISChangeCodes)
                    {
                        sc.Parameters.AddWithValue("@Code2", strCode2);
                        sc.Parameters.AddWithValue("@Code3", strCode3);
                    }
                    if (UseISUser)
                    {
                        sc.Parameters.AddWithValue("@User", User);
                        sc.Parameters.AddWithValue("@WebChangeDate", WebChangeDate);
                    }
                    sc.ExecuteNonQuery();
                }

            }
            catch (Exception ex)
            {
                Logger.Error(ex, "ChangeData Error");
                return false;
            }

            return true;
        }

        /// <summary>
        /// Stores one event row through IS_SaveEvent. This helper alone checks for a null
        /// connection before use, and the message is never sent as null.
        /// </summary>
        bool SaveEvent(SqlConnection conn, string strLogDate, int intArea, int intType, int intOrderID, string strRepType, string strRep,
            string strAccount, string strMessage)
        {
            try
            {
                if (conn == null)
                {
                    Logger.Error("SaveEvent Error Empty Data Connection");
                    return false;
                }

                if (conn.State == ConnectionState.Closed)
                {
                    conn.Open();
                }
                using (SqlCommand sc = new SqlCommand("dbo.[IS_SaveEvent]", conn))
                {
                    sc.CommandTimeout = TIMEOUT;
                    sc.CommandType = CommandType.StoredProcedure;
                    sc.Parameters.AddWithValue("@LogDate", strLogDate);
                    sc.Parameters.AddWithValue("@EventArea", intArea);
                    sc.Parameters.AddWithValue("@EventType", intType);
                    sc.Parameters.AddWithValue("@OrderID", intOrderID);
                    sc.Parameters.AddWithValue("@RepType", strRepType);
                    sc.Parameters.AddWithValue("@Rep", strRep);
                    sc.Parameters.AddWithValue("@Account", strAccount);
                    sc.Parameters.AddWithValue("@Message", strMessage ?? "");
                    sc.ExecuteNonQuery();
                }

            }
            catch (Exception ex)
            {
                Logger.Error(ex, "SaveEvent Error");
                return false;
            }

            return true;
        }

        /// <summary>
        /// Stores one call log through IS_SaveCallLog. All dates stay as text; the procedure
        /// created by RunCheckDBProcedure converts them with style 120, which reads the yyyy-mm-dd
        /// hh:mi:ss form.
        /// </summary>
        bool SaveCallLog(SqlConnection SQLConnection, string strLogDate, string strRepType, string strRep,
            string strAccount, string strStartDate, string strEndDate, decimal decLongtitude, decimal decLatitude, string strNotes, string strData,
            int Mileage, int CallType, int EventType, string GUID)
        {
            try
            {
                Guid guid;
                // The TryParse result is not checked, so a missing or malformed GUID does not skip
                // the row; the guid variable is sent whatever the parse did.
                Guid.TryParse(GUID, out guid);

                if (SQLConnection.State == ConnectionState.Closed)
                {
                    SQLConnection.Open();
                }
                using (SqlCommand sc = new SqlCommand("dbo.[IS_SaveCallLog]", SQLConnection))
                {
                    sc.CommandTimeout = TIMEOUT;
                    sc.CommandType = CommandType.StoredProcedure;
                    sc.Parameters.AddWithValue("@LogDate", strLogDate);
                    sc.Parameters.AddWithValue("@RepType", strRepType);
                    sc.Parameters.AddWithValue("@Rep", strRep);
                    sc.Parameters.AddWithValue("@Account", strAccount);
                    sc.Parameters.AddWithValue("@StartDate", strStartDate);
                    sc.Parameters.AddWithValue("@EndDate", strEndDate);
                    sc.Parameters.AddWithValue("@Longtitude", decLongtitude);
                    sc.Parameters.AddWithValue("@Latitude", decLatitude);
                    sc.Parameters.AddWithValue("@Notes", strNotes);
                    sc.Parameters.AddWithValue("@CallData", strData);
                    sc.Parameters.AddWithValue("@Mileage", Mileage);
                    sc.Parameters.AddWithValue("@CallType", CallType);
                    sc.Parameters.AddWithValue("@EventType", EventType);
                    sc.Parameters.AddWithValue("@GUID", guid);
                    sc.ExecuteNonQuery();
                }

            }
            catch (Exception ex)
            {
                Logger.Error(ex, "SaveCallLog Error");
                return false;
            }

            return true;
        }

        /// <summary>
        /// Stores one rep log entry through IS_SaveRepLog, passing the log and event dates as text
        /// and both values as decimals.
        /// </summary>
        bool SaveRepLog(SqlConnection SQLConnection, string strLogDate, string strRepType, string strRep,
            int intRecType, int intRecID, string strEventDate, decimal Value1, decimal Value2, string strText)
        {
            try
            {
                if (SQLConnection.State == ConnectionState.Closed)
                {
                    SQLConnection.Open();
                }
                using (SqlCommand sc = new SqlCommand("dbo.[IS_SaveRepLog]", SQLConnection))
                {
                    sc.CommandTimeout = TIMEOUT;
                    sc.CommandType = CommandType.StoredProcedure;
                    sc.Parameters.AddWithValue("@LogDate", strLogDate);
                    sc.Parameters.AddWithValue("@RepType", strRepType);
                    sc.Parameters.AddWithValue("@Rep", strRep);
                    sc.Parameters.AddWithValue("@RecType", intRecType);
                    sc.Parameters.AddWithValue("@RecID", intRecID);
                    sc.Parameters.AddWithValue("@EventDate", strEventDate);
                    sc.Parameters.AddWithValue("@Value1", Value1);
                    sc.Parameters.AddWithValue("@Value2", Value2);
                    sc.Parameters.AddWithValue("@Notes", strText);
                    sc.ExecuteNonQuery();
                }

            }
            catch (Exception ex)
            {
                Logger.Error(ex, "SaveRepLog Error");
                return false;
            }

            return true;
        }
        /// <summary>
        /// Applies one stock movement through IS_UpdateStock, stamped with the local time of
        /// loading rather than any time taken from the file.
        /// </summary>
        bool StockTransaction(SqlConnection SQLConnection, string strSeason, string strDesign, int intWarehouse,
           string strLocation, int intQuantity, string strType, string TRGuid)
        {
            try
            {
                if (SQLConnection.State == ConnectionState.Closed)
                {
                    SQLConnection.Open();
                }
                using (SqlCommand sc = new SqlCommand("dbo.[IS_UpdateStock]", SQLConnection))
                {
                    sc.CommandTimeout = TIMEOUT;
                    sc.CommandType = CommandType.StoredProcedure;
                    sc.Parameters.AddWithValue("@Season", strSeason);
                    sc.Parameters.AddWithValue("@Design", strDesign);
                    sc.Parameters.AddWithValue("@Warehouse", intWarehouse);
                    sc.Parameters.AddWithValue("@Location", strLocation);
                    sc.Parameters.AddWithValue("@Quantity", intQuantity);
                    sc.Parameters.AddWithValue("@LogDate", DateTime.Now);
                    sc.Parameters.AddWithValue("@RecType", strType);
                    // @TRGuid is added only when the procedure has that parameter (UseTrGUID) and
                    // the file value parses as a GUID; otherwise the parameter is left out of the
                    // call entirely.
                    if (UseTrGUID && Guid.TryParse(TRGuid, out Guid guid))
                    {
                        sc.Parameters.AddWithValue("@TRGuid", guid);
                    }
                    
                    sc.ExecuteNonQuery();
                }

            }
            catch (Exception ex)
            {
                Logger.Error(ex, "StockTransaction Error");
                return false;
            }

            return true;
        }

        /// <summary>
        /// Inserts a signature only when no row with the same account, external order number and
        /// order date exists, so a signature downloaded twice is stored once. MOD_BY is fixed to
        /// WEBSHOP and MOD_DATE comes from the server clock.
        /// </summary>
        bool SaveSignature(SqlConnection SQLConnection,  string strExtOrder, string strAccount, string strOrderDate,
            string strSignature, string strName)
        {
            try
            {
                if (SQLConnection.State == ConnectionState.Closed)
                {
                    SQLConnection.Open();
                }
                using (SqlCommand sc = new SqlCommand(@"if not exists(select * from dbo.[WEBORDERSIGNATURE] where ACCOUNT = @ACCOUNT and EXTORDERNUM = @EXTORDERNUM and ORD_DATE = @ORD_DATE) " +
                    @"insert into dbo.WEBORDERSIGNATURE(EXTORDERNUM,ORD_DATE,ACCOUNT,MOD_BY,MOD_DATE,SIGNATURE,NAME) values (@EXTORDERNUM,@ORD_DATE,@ACCOUNT,@Operator,GETDATE(),@SIGNATURE,@NAME)", SQLConnection))
                {
                    sc.CommandType = CommandType.Text;
                    sc.Parameters.AddWithValue("@EXTORDERNUM", strExtOrder);
                    sc.Parameters.AddWithValue("@ACCOUNT", strAccount);
                    // The order date goes through ToDate, so an unreadable date becomes the
                    // current local time, and that time is then also what the not-exists check
                    // compares against.
                    sc.Parameters.AddWithValue("@ORD_DATE", ToDate(strOrderDate));
                    // The signature image arrives as Base64 text; invalid or null text throws in
                    // FromBase64String, which this method turns into a false result.
                    sc.Parameters.Add("@SIGNATURE", SqlDbType.Image).Value = Convert.FromBase64String(strSignature);
                    sc.Parameters.AddWithValue("@NAME", strName);
                    sc.Parameters.AddWithValue("@Operator", "WEBSHOP");
                    sc.ExecuteNonQuery();
                }
                return true;
            }
            catch (Exception ex)
            {
                Logger.Error(ex, "Save Signature");
                return false;
            }
        }

        /// <summary>
        /// Reads the shop sales file by fixed column positions instead of by header names,
        /// inserting each row through InsertShopSales, and afterwards renames the file to a
        /// timestamped copy whatever the outcome.
        /// </summary>
        bool ProcessShopSales(string strFileName, SqlConnection SQLConnection)
        {
            // False when a row was not loaded, so GetShopSales leaves the extract on the site.
            var loaded = true;
            try
            {
                using (StreamReader fs = new StreamReader(strFileName))
                {
                    // The first line is read and discarded as the header. An empty file skips the
                    // loop and still returns true.
                    var strLine = fs.ReadLine();

                    if (strLine != null)
                    {
                        strLine = fs.ReadLine();
                        string currentLine;
                        while (strLine != null)
                        {
                            currentLine = strLine;
                            // Quotes are removed before splitting on '|', and field 0 is never
                            // read. A row with fewer than ten fields throws
                            // IndexOutOfRangeException, which ends the file in the outer catch
                            // with loaded set to false.
                            currentLine = currentLine.Replace("\"", "");

                            var currentRow = currentLine.Split('|');

                            string strRef = currentRow[1].Trim();
                            string strInvoiceNo = currentRow[2].Trim();
                            string strAccount = currentRow[3].Trim();
                            string strSeason = currentRow[4].Trim();
                            string strDesign = currentRow[5].Trim();
                            string strSalesDate = currentRow[6].Trim();
                            string strQuantitySold = currentRow[7].Trim();
                            string strWholesale = currentRow[8].Trim();
                            string strRetail = currentRow[9].Trim();
                            string strFranQuantitySold = currentRow[7].Trim();

                            // A quantity that does not parse counts as 1, not 0, while prices that
                            // do not parse become 0. Prices use the invariant culture, so "12.50"
                            // reads with a dot whatever the machine's locale.
                            int intQuantitySold;
                            if (!int.TryParse(strQuantitySold, out intQuantitySold))
                            {
                                intQuantitySold = 1;
                            }

                            int intFranQuantitySold;
                            if (!int.TryParse(strFranQuantitySold, out intFranQuantitySold))
                            {
                                intFranQuantitySold = 1;
                            }

                            
                            decimal Wholesale;
                            if (!decimal.TryParse(strWholesale, NumberStyles.Number, CultureInfo.InvariantCulture, out Wholesale))
                            {
                                Wholesale = 0;
                            }

                            decimal Retail;
                            if (!decimal.TryParse(strRetail, NumberStyles.Number, CultureInfo.InvariantCulture, out Retail))
                            {
                                Retail = 0;
                            }

                            if (!InsertShopSales(SQLConnection, strRef, strAccount, strSeason, strDesign,
                                strSalesDate, intQuantitySold, strInvoiceNo, Wholesale, Retail, intFranQuantitySold))
                            {
                                    // The first failed insert stops the loop, and the remaining
                                    // rows are left unloaded.
                                    loaded = false;
                                    break;
                            }

                            strLine = fs.ReadLine();
                        }
                    } // (strLine!= null)
                }
            }
            catch (Exception ex)
            {
                Logger.Warn(ex, "Process Shop Sales");
                loaded = false;
            }
            // rename the processed file
            try
            {
                // Kept as a timestamped copy, like the other loaders do.
                string strPath = strFileName.Substring(0, strFileName.Length - 4);
                // Dropping the last four characters assumes a four-character extension such as
                // ".txt", so ...\ShopSales.txt becomes ...\ShopSales-yyyyMMdd-HHmmss.txt.
                // File.Move throws if that name already exists, which is only logged here.
                strPath = $"{strPath}-{DateTime.Now:yyyyMMdd-HHmmss}.txt";
                File.Move(strFileName, strPath);
            }
            catch (Exception ex)
            {
                Logger.Error(ex, "Process Shop Sales");
            }

            return loaded;
        }

        bool ProcessVanStock(string strFileName, SqlConnection SQLConnection)
        {
            return true;
        }
        /// <summary>
        /// Applies each row of the changes file through ChangeData, probing IS_ChangeData's
        /// parameters first so ChangeData knows which optional ones to send. The file is renamed
        /// afterwards whether or not loading worked.
        /// </summary>
        bool ProcessDataChanges(string strFileName, SqlConnection SQLConnection)
        {
            // False when a row was not loaded, so GetChanges leaves the extract on the site.
            var loaded = true;
            try
            {
                // These probes must run before the first ChangeData call, since ChangeData reads
                // the two flags for every row it sends.
                UseISChangeCodes = UtilityFunctions.CheckProcParameterExists(SQLConnection, "IS_ChangeData", "@Code2");
                UseISUser = UtilityFunctions.CheckProcParameterExists(SQLConnection, "IS_ChangeData", "@User");

                using (StreamReader fs = new StreamReader(strFileName))
                {
                    // A null map means an empty file: no rows are applied and the method returns
                    // true, so the empty extract is still acknowledged.
                    var dict = HeaderLineToDictionary(fs);
                    if (dict != null)
                    {
                        var strLine = fs.ReadLine();
                        while (strLine != null)
                        {
                            // Quotes are only removed, not honoured, so a '|' inside a quoted
                            // value still splits the field. The "|" appended here matches the one
                            // HeaderLineToDictionary adds, keeping the field count comparable with
                            // dict.Count.
                            var strCurrentLine = strLine.Replace("\"", "") + "|";
                            var strCurrentRow = strCurrentLine.Split('|');

                            var intLen = strCurrentRow.Length;
                            // A row with fewer fields than the header is treated as broken across
                            // lines, and following lines are appended with a space until it has
                            // enough. For header "Type|Code|Value" dict.Count is 4; "5|AB" gives 3
                            // fields, so the next line "C|x" joins into "5|AB C|x|", which gives
                            // 4.
                            while (intLen < dict.Count)
                            {
                                var nline = fs.ReadLine();
                                if (nline == null)
                                {
                                    break;
                                }

                                strLine = strLine + " " + nline;

                                strCurrentLine = strLine.Replace("\"", "") + "|";
                                strCurrentRow = strCurrentLine.Split('|');

                                intLen = strCurrentRow.Length;
                            }


                            // If the file ends before a broken row is complete, the partial row
                            // fails this check and is skipped without being counted as a failure.
                            if (intLen >= dict.Count)
                            {
                                // int.Parse is strict: a missing Type column (null) or non-numeric
                                // text throws, ending the whole file in the outer catch with
                                // loaded false, unlike the TryParse fallbacks used in the other
                                // loaders.
                                int intType = int.Parse(GetStringItem(strCurrentRow, "Type", dict));
                                string strCode = GetStringItem(strCurrentRow, "Code", dict);
                                string strValue = GetStringItem(strCurrentRow, "Value", dict);
                                string strCode2 = GetStringItem(strCurrentRow, "Code2", dict);
                                string strCode3 = GetStringItem(strCurrentRow, "Code3", dict);
                                string strUser = GetStringItem(strCurrentRow, "User", dict);
                                DateTime strWebChangeDate;
                                // WebChangeDate must match yyyy-MM-ddTHH:mm:ss exactly; anything
                                // else, including a missing column, becomes the 1900 default.
                                // AssumeUniversal treats the text as UTC, and the parsed value
                                // comes back converted to local time.
                                if (!DateTime.TryParseExact(GetStringItem(strCurrentRow, "WebChangeDate", dict), "yyyy-MM-ddTHH:mm:ss",
                                    CultureInfo.InvariantCulture, DateTimeStyles.AssumeUniversal, out strWebChangeDate))
                                {
                                    strWebChangeDate = new DateTime(1900, 1, 1);
                                }
                                var uLogDate = GetStringItem(strCurrentRow, "LogDate", dict);

                                // Per-row failures are logged inside ChangeData. The later rows are
                                // still loaded, but the extract is not acknowledged.
                                if (!ChangeData(SQLConnection, intType, strCode, strValue, strCode2, strCode3, strUser, strWebChangeDate))
                                    loaded = false;
                            }

                            strLine = fs.ReadLine();

                        } // end while
                    }

                }// end using

            }
            catch (Exception ex)
            {
                Logger.Error(ex, "Process Data Changes Error");
                loaded = false;
            }

            // rename the processed file

            try
            {
                // Same timestamped rename as the other loaders; a failure here is logged but does
                // not change the returned result.
                string strPath = $"{strFileName.Substring(0, strFileName.Length - 4)}-{DateTime.Now:yyyyMMdd-HHmmss}.txt";
                File.Move(strFileName, strPath);
            }
            catch (Exception ex)
            {
                Logger.Error(ex, "Process Data Changes Error");
                
            }

            return loaded;
        }

        bool ProcessStockTransactions(string strFileName, SqlConnection SQLConnection)
        {
            try
            {
                if (UtilityFunctions.CheckTableExists(SQLConnection, "WEBUpdateStockAudit"))
                {
                    if (!UtilityFunctions.CheckTableColumnExists(SQLConnection, "WEBUpdateStockAudit", "TRGuid"))
                    {
                        // The column is added NOT NULL with a newid() default, so each existing
                        // audit row gets a generated value and the ALTER succeeds on a table that
                        // already holds rows.
                        UtilityFunctions.ExecuteCommand(SQLConnection, "ALTER TABLE WEBUpdateStockAudit ADD TRGuid UNIQUEIDENTIFIER NOT NULL DEFAULT(newid());");
                    }
                }

                // Must be set before the loop, because StockTransaction reads UseTrGUID for every
                // row of this file.
                UseTrGUID = UtilityFunctions.CheckProcParameterExists(SQLConnection, "IS_UpdateStock", "@TRGuid");

                using (StreamReader fs = new StreamReader(strFileName))
                {
                    var dict = HeaderLineToDictionary(fs);
                    if (dict != null)
                    {
                        var strLine = fs.ReadLine();
                        while (strLine != null)
                        {
                            var strCurrentLine = strLine.Replace("\"", "") + "|";
                            var strCurrentRow = strCurrentLine.Split('|');

                            var intLen = strCurrentRow.Length;
                            while (intLen < dict.Count)
                            {
                                var nline = fs.ReadLine();
                                if (nline == null)
                                {
                                    break;
                                }

                                strLine = strLine + " " + nline;

                                strCurrentLine = strLine.Replace("\"", "") + "|";
                                strCurrentRow = strCurrentLine.Split('|');

                                intLen = strCurrentRow.Length;
                            }


                            if (intLen >= dict.Count)
                            {
                                string strSeason = GetStringItem(strCurrentRow, "Season", dict);
                                string strDesign = GetStringItem(strCurrentRow, "Design", dict);
                                int intWarehouse;
                                // Warehouse and Quantity fall back to 0 when missing or not
                                // numeric, so such a row is still sent, with a zero quantity or
                                // warehouse.
                                if (!int.TryParse(GetStringItem(strCurrentRow, "Warehouse", dict), out intWarehouse))
                                {
                                    intWarehouse = 0;
                                }

                                string strLocation = GetStringItem(strCurrentRow, "Location", dict);
                                int intQuantity;
                                if (!int.TryParse(GetStringItem(strCurrentRow, "Quantity", dict), out intQuantity))
                                {
                                    intQuantity = 0;
                                }

                                string strType = GetStringItem(strCurrentRow, "Type", dict);
                                string TRGuid = GetStringItem(strCurrentRow, "TRGuid", dict);
                                // The result is not checked; a failing row is logged inside
                                // StockTransaction and the loop moves on to the next line.
                                StockTransaction(SQLConnection, strSeason, strDesign, intWarehouse, strLocation, intQuantity, strType, TRGuid);
                            }

                            strLine = fs.ReadLine();

                        } // end while
                    }
                }
            }
            catch (Exception ex)
            {
                Logger.Error(ex, "ProcessStock Transactions Error");
            }
            try
            {
                string strPath = $"{strFileName.Substring(0, strFileName.Length - 4)}-{DateTime.Now:yyyyMMdd-HHmmss}.txt";
                File.Move(strFileName, strPath);
            }
            catch (Exception ex)
            {
                Logger.Error(ex, "ProcessStock Transactions Error");
            }
            return true;
        }
        
        /// <summary>
        /// Loads notes by running webUpdateNote once per row with a single set of parameters
        /// created before the loop, whose values are overwritten for each row before the call.
        /// </summary>
        bool ProcessNotes(string strFileName, SqlConnection SQLConnection)
        {
            // False when a row was not loaded, so GetNotes keeps the completion time where it was.
            var loaded = true;
            try
            {
                using (StreamReader fs = new StreamReader(strFileName))
                {
                    if (SQLConnection.State == ConnectionState.Closed)
                    {
                        SQLConnection.Open();
                    }

                    using (var cmdInsertUpdateData = new SqlCommand("dbo.[webUpdateNote]", SQLConnection))
                    {
                        cmdInsertUpdateData.CommandTimeout = TIMEOUT;
                        cmdInsertUpdateData.CommandType = CommandType.StoredProcedure;

                        // Parameters are declared once with fixed types; all except Notes are
                        // varchar, so dates and the deleted flag pass through as the text found in
                        // the file.
                        var paramAccount = cmdInsertUpdateData.Parameters.Add("@Account", SqlDbType.VarChar);
                        var paramCreateDate = cmdInsertUpdateData.Parameters.Add("@CreateDate", SqlDbType.VarChar);
                        var paramGUID = cmdInsertUpdateData.Parameters.Add("@GUID", SqlDbType.VarChar);
                        var paramRep = cmdInsertUpdateData.Parameters.Add("@Rep", SqlDbType.VarChar);
                        var paramRepType = cmdInsertUpdateData.Parameters.Add("@RepType", SqlDbType.VarChar);
                        var paramLastModified = cmdInsertUpdateData.Parameters.Add("@last_modified", SqlDbType.VarChar);
                        var paramNoteDeleted = cmdInsertUpdateData.Parameters.Add("@is_deleted", SqlDbType.VarChar);
                        var paramNotes = cmdInsertUpdateData.Parameters.Add("@Notes", SqlDbType.VarBinary);

                        try
                        {
                            var dict = HeaderLineToDictionary(fs);
                            if (dict != null)
                            {
                                var strLine = fs.ReadLine();
                                while (strLine != null)
                                {
                                    var strCurrentLine = strLine.Replace("\"", "") + "|";
                                    var strCurrentRow = strCurrentLine.Split('|');

                                    var intLen = strCurrentRow.Length;
                                    while (intLen < dict.Count)
                                    {
                                        var nline = fs.ReadLine();
                                        if (nline == null)
                                        {
                                            break;
                                        }

                                        strLine = strLine + " " + nline;

                                        strCurrentLine = strLine.Replace("\"", "") + "|";
                                        strCurrentRow = strCurrentLine.Split('|');

                                        intLen = strCurrentRow.Length;
                                    }


                                    if (intLen >= dict.Count)
                                    {
                                        paramAccount.Value = GetStringItem(strCurrentRow, "Account", dict);
                                        paramCreateDate.Value = GetStringItem(strCurrentRow, "CreateDate", dict);
                                        paramGUID.Value = GetStringItem(strCurrentRow, "GUID", dict);
                                        paramRep.Value = GetStringItem(strCurrentRow, "Rep", dict);
                                        paramRepType.Value = GetStringItem(strCurrentRow, "RepType", dict);
                                        paramLastModified.Value = GetStringItem(strCurrentRow, "last_modified", dict);
                                        paramNoteDeleted.Value = GetStringItem(strCurrentRow, "is_deleted", dict);
                                        
                                        string strNotes = GetStringItem(strCurrentRow, "Notes", dict);
                                        // A Notes value that is not valid Base64 throws. The inner
                                        // catch then ends the whole file and the method returns
                                        // false, so the start time stays and the notes come again.
                                        paramNotes.Value = Convert.FromBase64String(strNotes);

                                        // Each row is sent as soon as it is bound. An exception
                                        // from one row ends the loop in the inner catch, leaving
                                        // later rows unloaded and the result false.
                                        cmdInsertUpdateData.ExecuteNonQuery();
                                    }

                                    strLine = fs.ReadLine();

                                } // end while
                            }
                        }
                        catch (Exception ex)
                        {
                            Logger.Error(ex, "Process Notes Error");
                            loaded = false;
                        }
                    }
                }

            }
            catch (Exception ex)
            {
                // Failures opening the file or connection return false here, which keeps the
                // completion timestamp from advancing.
                Logger.Warn(ex, "Process Notes Error");
                return false;
            }
            // rename the processed file
            try
            {
                // Reached only when the file and connection opened; a row failure caught by the
                // inner catch still renames the file, while an open failure returns before this
                // point and leaves the file under its original name.
                string strPath = $"{strFileName.Substring(0, strFileName.Length - 4)}-{DateTime.Now:yyyyMMdd-HHmmss}.txt";
                File.Move(strFileName, strPath);
            }
            catch (Exception ex)
            {
                Logger.Warn(ex, "Process Notes Error");
            }
            return loaded;
        }

        /// <summary>
        /// Describes one insertable column for ProcessData: its name, lower-cased once the column
        /// is accepted, a type category chosen from the SQL type, and the precision reported for
        /// it.
        /// </summary>
        class tabledef
        {
            public string colname;
            public string coltype;
            public int collength;
        }

        /// <summary>
        /// Loads a generic data file into the webData table named after the data set, building one
        /// INSERT from the table's own column list and binding each row's fields by lower-cased
        /// column name. For call answers it can switch to a details table where each row's packed
        /// answers become several inserts and image answers are saved to disk. A missing table or
        /// definition returns true, so the caller still acknowledges.
        /// </summary>
        bool ProcessData(string strFileName, string dataname, SqlConnection conn)
        {
            var pname = "Process " + dataname;
            var tablename = "[webData" + dataname + "]";
            string sqlinsert;
            var sqlimagefound = "";
            var sqlimagenotfound = "";
            var blnReadBackUID = false;

            var columninfo = new List<tabledef>();
            try
            {
                // Call answers get special handling: if a details table exists, rows go there and
                // the UID of each insert is read back. Both spellings of the details table are
                // checked, and when both exist the one checked second wins.
                if (tablename.ToLower() == "[webdatacallanswers]")
                {
                    if (UtilityFunctions.CheckTableExists(conn, "webDataCallAnswserDetails"))
                    {
                        tablename = "[webDataCallAnswserDetails]";
                        blnReadBackUID = true;
                    }

                    if (UtilityFunctions.CheckTableExists(conn, "webDataCallAnswerDetails"))
                    {
                        tablename = "[webDataCallAnswerDetails]";
                        blnReadBackUID = true;
                        Logger.Warn($"{pname} {tablename} Call Data Detail Answers Enabled");
                    }
                }

                if (!UtilityFunctions.CheckTableExists(conn, tablename))
                {
                    Logger.Info(pname + " Error Data Table Not Available");
                    return true;
                }



                // The definition rows supply TYPE_NAME, COLUMN_NAME and PRECISION for each column,
                // which the loop below reads by those names.
                var tdef = UtilityFunctions.GetTableDefinition(conn, tablename);
                if (tdef == null)
                {
                    Logger.Info(pname + " Error Data Table Definition Not Available");
                    return true;
                }

                sqlinsert = "insert into dbo." + tablename + " (";

                var strVarName = "";

                foreach (DataRow row in tdef.Rows)
                {
                    var col = new tabledef();
                    var itype = ((string)row["TYPE_NAME"]).ToLower();
                    col.coltype = "";
                    col.colname = (string)row["COLUMN_NAME"];

                    // An ImagePath column is never filled from the file. Its presence prepares two
                    // updates used after an image answer: one stores the saved file path, the
                    // other marks a failed decode and keeps the raw text in AnswerText.
                    if (col.colname.ToLower() == "imagepath")
                    {
                        sqlimagefound = "update dbo." + tablename + " set ImagePath = @ImagePath where UID = @UID";
                        sqlimagenotfound = "update dbo." + tablename + " set ImagePath = 'Failed to Decode Image', AnswerText = @ImagePath where UID = @UID";
                        continue;
                    }


                    col.collength = Convert.ToInt32(row["PRECISION"]);
                    // Identity columns are left out, because their TYPE_NAME contains "identity",
                    // as in "int identity", and the database assigns their values.
                    if (!(itype.IndexOf("identity", StringComparison.InvariantCultureIgnoreCase) >= 0))
                    {
                        // The SQL type picks the category used later to parse the field. Types not
                        // listed here, such as varbinary or time, leave coltype empty, and those
                        // columns are left out of the insert.
                        switch (itype)
                        {
                            case "xml":
                            case "nvarchar":
                            case "varchar":
                            case "nchar":
                            case "ntext":
                            case "char":
                            case "text":
                                col.coltype = "string";
                                break;
                            case "uniqueidentifier":
                                col.coltype = "uniqueidentifier";
                                break;
                            case "bit":
                                col.coltype = "bit";
                                break;
                            case "int":
                            case "smallint":
                            case "tinyint":
                            case "bigint":
                                col.coltype = "int";
                                break;
                            case "decimal":
                            case "numeric":
                            case "money":
                            case "float":
                            case "real":
                            case "smallmoney":
                                col.coltype = "decimal";
                                break;
                            case "datetime":
                            case "datetime2":
                            case "smalldatetime":
                                col.coltype = "datetime";
                                break;
                            case "date":
                                col.coltype = "date";
                                break;
                            case "image":
                                col.coltype = "image";
                                break;
                        }
                    }

                    if (!string.IsNullOrEmpty(col.coltype))
                    {
                        // Builds the column list and parameter list side by side. Column names
                        // keep their case in the SQL text, but parameter names use the lower-cased
                        // name to match header keys: UID int identity, Name nvarchar and Qty int
                        // give "insert into dbo.[webDataX] (Name,Qty) values (@name,@qty);".
                        if (columninfo.Count > 0)
                        {
                            sqlinsert = sqlinsert + ",";
                            strVarName = strVarName + ",";
                        }

                        sqlinsert = sqlinsert + col.colname;
                        col.colname = col.colname.ToLower();
                        strVarName = strVarName + "@" + col.colname;
                        columninfo.Add(col);
                    }
                }

                // In read-back mode an OUTPUT clause returns the new UID, giving for example "...
                // (Name,Qty) OUTPUT inserted.UID values (@name,@qty);", which ExecuteReader reads
                // further down.
                sqlinsert = blnReadBackUID ? sqlinsert + ") OUTPUT inserted.UID values (" + strVarName + ");" : sqlinsert + ") values (" + strVarName + ");";
            }
            catch (Exception ex)
            {
                Logger.Error(ex, pname + " Error");
                return false;
            }

            try
            {
                using (StreamReader fs = new StreamReader(strFileName))
                {
                    var dict = HeaderLineToDictionary(fs);
                    // An empty file returns true, so an empty download still counts as loaded and
                    // is acknowledged.
                    if (dict == null) return true;
                    var dict2 = new Dictionary<string, int>();
                    // cols is taken before the xx aliases are added, so the row-length check below
                    // compares against the real header width plus the extra empty column.
                    var cols = dict.Count;
                    foreach (var key in dict.Keys)
                    {
                        // For each "xx" header the plain name is mapped to the same index and its
                        // column switched to stringXX. GetStringItem then finds the plain name
                        // first and returns the raw encoded text, which the stringXX case decodes,
                        // so GetStringItem's xx branch with its URL unescaping is not reached for
                        // these columns.
                        if (key.StartsWith("xx"))
                        {
                            var key2 = key.Substring(2);
                            dict2.Add(key2, dict[key]);
                            foreach (var col in columninfo)
                            {
                                if (col.colname == key2)
                                {
                                    col.coltype = "stringXX";
                                    break;
                                }
                            }
                        }
                    }

                    foreach (var key2 in dict2.Keys)
                    {
                        // dict.Add throws if the header had both the plain name and its xx form;
                        // that ends the load in the outer catch with false.
                        dict.Add(key2, dict2[key2]);
                    }

                    // One command is reused for every row. Its parameters are added fresh for each
                    // row and cleared at the end of it, so each execution binds exactly the
                    // columns in columninfo.
                    using (SqlCommand cmdInsert = new SqlCommand(sqlinsert, conn))
                    {
                        cmdInsert.CommandType = CommandType.Text;

                        SqlParameter paramItemImage = null;
                        SqlParameter paramItemimagename = null;
                        SqlParameter paramItemRowNumber = null;
                        SqlParameter paramItem = null;

                        var strLine = fs.ReadLine();
                        while (strLine != null)
                        {
                            var strCurrentLine = strLine.Replace("\"", "") + "|";
                            var strCurrentRow = strCurrentLine.Split('|');

                            // Unlike the other loaders, rows split across lines are not joined
                            // here; a row with too few fields is skipped and the next line is
                            // read.
                            if (strCurrentRow.Length >= cols)
                            {
                                foreach (var col in columninfo)
                                {
                                    var intcol = 0;
                                    string strItem; 
                                
                                    switch (col.coltype)
                                    {
                                        case "string":
                                            {
                                                strItem = GetStringItem(strCurrentRow, col.colname, dict);
                                                paramItem = cmdInsert.Parameters.AddWithValue("@" + col.colname, strItem);
                                                break;
                                            }

                                        case "stringXX":
                                            {
                                                strItem = GetStringItem(strCurrentRow, col.colname, dict);
                                                paramItem = cmdInsert.Parameters.AddWithValue("@" + col.colname, strItem.Base64Decode());
                                                break;
                                            }

                                        case "bit":
                                            {
                                                strItem = GetStringItem(strCurrentRow, col.colname, dict);
                                                paramItem = cmdInsert.Parameters.AddWithValue("@" + col.colname, strItem.BooleanDecode());
                                                break;
                                            }

                                        case "int":
                                            {
                                                strItem = GetStringItem(strCurrentRow, col.colname, dict);
                                                // Numbers that do not parse become 0. bigint columns
                                                // also go through int.TryParse, so a value beyond
                                                // the int range falls back to 0 as well.
                                                if (!int.TryParse(strItem, out intcol))
                                                {
                                                    intcol = 0;
                                                }

                                                paramItem = cmdInsert.Parameters.AddWithValue("@" + col.colname, intcol);
                                                break;
                                            }

                                        case "decimal":
                                            {
                                                strItem = GetStringItem(strCurrentRow, col.colname, dict);
                                                decimal cfloat;
                                                // Decimals are read with the invariant culture, so
                                                // "3.5" parses the same on every machine; anything
                                                // unparsable becomes 0.
                                                if (!decimal.TryParse(strItem, NumberStyles.Number, CultureInfo.InvariantCulture, out cfloat))
                                                {
                                                    cfloat = 0;
                                                }                                            
                                                paramItem = cmdInsert.Parameters.AddWithValue("@" + col.colname, cfloat);

                                                break;
                                            }

                                        case "datetime":
                                            {
                                                strItem = GetStringItem(strCurrentRow, col.colname, dict);
                                                // Only the first 19 characters, the length of
                                                // yyyy-MM-ddTHH:mm:ss, are parsed, so
                                                // "...T10:30:00.123Z" keeps "...T10:30:00". A null
                                                // value, from a column absent in the file, throws on
                                                // Length and ends the load with false.
                                                // AssumeUniversal reads the text as UTC and returns
                                                // it converted to local time.
                                                if (strItem.Length > 19)
                                                {
                                                    strItem = strItem.Substring(0, 19);
                                                }

                                                // yyyy-MM-ddTHH:mm:ss
                                                DateTime cdate;
                                                if (!DateTime.TryParseExact(strItem, "yyyy-MM-ddTHH:mm:ss",
                                                    CultureInfo.InvariantCulture, DateTimeStyles.AssumeUniversal,
                                                    out cdate))
                                                {
                                                    cdate = new DateTime(1900, 1, 1);
                                                }

                                                paramItem = cmdInsert.Parameters.AddWithValue("@" + col.colname, cdate);
                                                break;
                                            }
                                            case "date":
                                            {
                                                strItem = GetStringItem(strCurrentRow, col.colname, dict);
                                                DateTime cdate;
                                                // Date columns expect compact yyyyMMdd text;
                                                // anything else becomes the 1900 default.
                                                if (!DateTime.TryParseExact(strItem, "yyyyMMdd", CultureInfo.InvariantCulture, DateTimeStyles.AssumeUniversal, out cdate))
                                                {
                                                    cdate = new DateTime(1900, 1, 1);
                                                }

                                                paramItem = cmdInsert.Parameters.AddWithValue("@" + col.colname, cdate);
                                                break;
                                            }
                                            case "image":
                                            {
                                                // Image columns get a typed parameter with no value
                                                // from the file; in read-back mode it is filled from
                                                // each answer below.
                                                paramItem = cmdInsert.Parameters.Add("@" + col.colname, SqlDbType.VarBinary);
                                                break;
                                            }
                                            case "uniqueidentifier":
                                            {
                                                strItem = GetStringItem(strCurrentRow, col.colname, dict);
                                                Guid cguid;
                                                // A missing or invalid GUID gets a freshly generated
                                                // one, so the row still inserts with its own value.
                                                if (!Guid.TryParse(strItem, out cguid))
                                                {
                                                    cguid = Guid.NewGuid();
                                                }

                                                paramItem = cmdInsert.Parameters.AddWithValue("@" + col.colname, cguid);
                                                break;
                                            }

                                    }

                                    // Remembers the parameters of three special columns because in
                                    // read-back mode each answer overwrites them: AnswerText holds
                                    // text answers, Image holds image bytes, and RowNumber numbers
                                    // the answers within one file row.
                                    switch (col.colname.ToLower())
                                    {
                                        case "answertext":
                                            paramItemImage = paramItem;
                                            break;
                                        case "image":
                                            paramItemimagename = paramItem;
                                            break;
                                        case "rownumber":
                                            paramItemRowNumber = paramItem;
                                            break;
                                    }
                                }

                                // In read-back mode the row's Base64 "answers" field is decoded
                                // and split on '&', and each answer becomes its own insert
                                // repeating the row's other columns. "T!Yes&I!<data>&plain" gives
                                // three inserts with RowNumber 0, 1 and 2; empty pieces from "&&"
                                // are skipped, and an empty field inserts nothing.
                                if (blnReadBackUID)
                                {
                                    int cImageRowNumber = 0;

                                    var strAnswers = GetStringItem(strCurrentRow, "answers", dict).Base64Decode();
                                    var aanswers = strAnswers.Split('&');
                                    foreach (var ans in aanswers)
                                    {
                                        if (ans.Length <= 0) continue;
                                        // An answer is split on '!' into a kind and a value; kind
                                        // "I" marks an image and any other kind a text answer.
                                        // Only the text before a second '!' is used as the value,
                                        // and an answer without '!' is handled whole in the else
                                        // branch.
                                        var aanswer = ans.Split('!');
                                        if (aanswer.Length > 1)
                                        {
                                            if (aanswer[0] == "I")
                                            {
                                                if (paramItemImage != null)
                                                {
                                                    paramItemImage.Value = DBNull.Value;
                                                    
                                                }

                                                if (paramItemimagename != null)
                                                {
                                                    paramItemimagename.Value = aanswer[1].StringToByteArray();
                                                }
                                            }
                                            else
                                            {
                                                if (paramItemImage != null)
                                                {
                                                    // Text answers arrive URL-escaped and are unescaped
                                                    // before storing, so "Very%20good" is stored as
                                                    // "Very good".
                                                    paramItemImage.Value = Uri.UnescapeDataString(aanswer[1]);
                                                }

                                                if (paramItemimagename != null)
                                                {
                                                    paramItemimagename.Value = DBNull.Value;
                                                }
                                            }

                                            if (paramItemRowNumber != null)
                                            {
                                                paramItemRowNumber.Value = cImageRowNumber++;
                                            }

                                            Logger.Trace($"{pname} Adding to table and reading back the UID");

                                            // UID
                                            int? intUID = null;
                                            // ExecuteReader runs the insert and returns the UID
                                            // from the OUTPUT clause; if nothing is read, intUID
                                            // stays null and no image file is written for this
                                            // answer.
                                            using (var readeranswer = cmdInsert.ExecuteReader())
                                            {
                                                if (readeranswer.Read()) { intUID = readeranswer.GetInt32(0); }
                                            }

                                            Logger.Trace($"{pname} Adding to table and reading back the UID Found {intUID}");

                                            // asssert file name and path, save file to path on pc , update table with file name and path
                                            if (aanswer[0] == "I" && intUID != null && !string.IsNullOrEmpty(PSGlobals.AnswerImagePath))
                                            {
                                                // Files are written only for an image answer that
                                                // got a UID while an answer image folder is
                                                // configured; otherwise nothing goes to disk. The
                                                // value is tried first with StringToByteArray and
                                                // then as Base64, and if neither yields bytes the
                                                // raw text goes to AnswerText through the failure
                                                // update.
                                                var strFilePathName = "";
                                                var strSqlCommand = sqlimagefound;
                                                var imageBytes = aanswer[1].StringToByteArray();
                                                if (imageBytes == null)
                                                {
                                                    imageBytes = aanswer[1].Base64DecodeToByteArray();
                                                    if (imageBytes == null)
                                                    {
                                                        strFilePathName = aanswer[1];
                                                        strSqlCommand = sqlimagenotfound;
                                                    }
                                                }

                                                if (imageBytes != null)
                                                {
                                                    // Saved as "<UID>.png" under the folder
                                                    // SaveImageToFolder builds from the row's
                                                    // questionnaire, question, rep and account fields;
                                                    // the returned path, or an empty string on failure,
                                                    // is what gets written to ImagePath.
                                                    strFilePathName = SaveImageToFolder(GetStringItem(strCurrentRow, "questionnairename", dict), GetStringItem(strCurrentRow, "questionid", dict),
                                                        GetStringItem(strCurrentRow, "repcode", dict), GetStringItem(strCurrentRow, "reptype", dict),
                                                        GetStringItem(strCurrentRow, "account", dict), $"{intUID}.png", imageBytes);
                                                }

                                                // Without an ImagePath column both update statements
                                                // are empty strings, so the image file is still
                                                // saved but no path is written back to the table.
                                                if (!string.IsNullOrEmpty(strSqlCommand))
                                                {
                                                    Logger.Trace($"{pname} Updating Image path {intUID} {strFilePathName}");
                                                    using (var paramUpdate = new SqlCommand(strSqlCommand, conn))
                                                    {
                                                        paramUpdate.CommandType = CommandType.Text;
                                                        paramUpdate.Parameters.AddWithValue("@ImagePath", strFilePathName);
                                                        paramUpdate.Parameters.AddWithValue("@UID", intUID);
                                                        paramUpdate.ExecuteNonQuery();
                                                    }
                                                }


                                            }


                                        }
                                        else
                                        {
                                            if (paramItemImage != null)
                                            {
                                                paramItemImage.Value = Uri.UnescapeDataString(ans);
                                            }

                                            if (paramItemimagename != null)
                                            {
                                                paramItemimagename.Value = DBNull.Value;
                                            }

                                            if (paramItemRowNumber != null)
                                            {
                                                paramItemRowNumber.Value = cImageRowNumber++;
                                            }

                                            // An answer with no '!' is inserted without reading
                                            // back the UID, since no image handling follows it.
                                            cmdInsert.ExecuteNonQuery();
                                        }
                                    }


                                }
                                else
                                {
                                    cmdInsert.ExecuteNonQuery();
                                }

                                // tidy up for next entry
                                cmdInsert.Parameters.Clear();
                                // The parameters were added with AddWithValue for this row only,
                                // so clearing them keeps the next row from adding a second
                                // parameter with the same name; the remembered image parameters
                                // are dropped along with them.
                                paramItemImage = null;
                                paramItemimagename = null;

                            }

                            strLine = fs.ReadLine();

                        } // end while
                    }

                }// end using

                return true;
            }
            catch (Exception ex)
            {
                Logger.Error(ex, pname + " Error");
                return false;
            }

        }

        /// <summary>
        /// Reads event rows by header name, joining rows split across lines, and stores each
        /// through SaveEvent. It returns true even when rows or the whole file fail, so GetEvents
        /// acknowledges any download that got this far.
        /// </summary>
        bool ProcessDataEvents(string strFileName, SqlConnection SQLConnection)
        {
            try
            {
                using (StreamReader fs = new StreamReader(strFileName))
                {
                    var dict = HeaderLineToDictionary(fs);
                    if (dict != null)
                    {
                        var strLine = fs.ReadLine();
                        while (strLine != null)
                        {
                            var strCurrentLine = strLine.Replace("\"", "") + "|";
                            var strCurrentRow = strCurrentLine.Split('|');

                            var intLen = strCurrentRow.Length;
                            while (intLen < dict.Count)
                            {
                                var nline = fs.ReadLine();
                                if (nline == null)
                                {
                                    break;
                                }

                                strLine = strLine + " " + nline;

                                strCurrentLine = strLine.Replace("\"", "") + "|";
                                strCurrentRow = strCurrentLine.Split('|');

                                intLen = strCurrentRow.Length;
                            }

                            if (intLen >= dict.Count)
                            {
                                string strLogDate = GetStringItem(strCurrentRow, "LogDate", dict);
                                int intArea;
                                // Numeric fields that are missing or unparsable become 0 rather
                                // than causing the row to be skipped.
                                if (!int.TryParse(GetStringItem(strCurrentRow, "EventArea", dict), out intArea))
                                {
                                    intArea = 0;
                                }
                                int intType;
                                if (!int.TryParse(GetStringItem(strCurrentRow, "EventType", dict), out intType))
                                {
                                    intType = 0;
                                }
                                int intOrderID;
                                if (!int.TryParse(GetStringItem(strCurrentRow, "OrderID", dict), out intOrderID))
                                {
                                    intOrderID = 0;
                                }
                                string strRepType = GetStringItem(strCurrentRow, "RepType", dict);
                                string strRep = GetStringItem(strCurrentRow, "Rep", dict);
                                string strAccount = GetStringItem(strCurrentRow, "Account", dict);
                                // A missing Message column gives an empty string here; SaveEvent
                                // also replaces null with an empty string.
                                string strMessage = GetStringItem(strCurrentRow, "Message", dict) ?? "";

                                // The result is ignored: a failed row is logged inside SaveEvent
                                // and the loop reads the next line.
                                SaveEvent(SQLConnection, strLogDate, intArea, intType, intOrderID, strRepType, strRep, strAccount, strMessage);
                            }

                            strLine = fs.ReadLine();

                        } // end while
                    }
                }
            }
            catch (Exception ex)
            {
                Logger.Warn(ex, "ProcessDataEvents Error");
            }
            // rename the processed file
            try
            {
                string strPath = $"{strFileName.Substring(0, strFileName.Length - 4)}-{DateTime.Now:yyyyMMdd-HHmmss}.txt";
                File.Move(strFileName, strPath);
            }
            catch (Exception ex)
            {
                Logger.Warn(ex, "ProcessDataEvents Error");
            }

            return true;
        }

        /// <summary>
        /// Reads call log rows by header name, joining rows split across lines, and stores each
        /// through SaveCallLog. Like the events loader it returns true whether rows failed or not.
        /// </summary>
        bool ProcessDataCallLogs(string strFileName, SqlConnection SQLConnection)
        {
            try
            {
                using (StreamReader fs = new StreamReader(strFileName))
                {
                    var dict = HeaderLineToDictionary(fs);
                    if (dict != null)
                    {
                        var strLine = fs.ReadLine();
                        while (strLine != null)
                        {
                            var strCurrentLine = strLine.Replace("\"", "") + "|";
                            var strCurrentRow = strCurrentLine.Split('|');

                            var intLen = strCurrentRow.Length;
                            while (intLen < dict.Count)
                            {
                                var nline = fs.ReadLine();
                                if (nline == null)
                                {
                                    break;
                                }

                                strLine = strLine + " " + nline;

                                strCurrentLine = strLine.Replace("\"", "") + "|";
                                strCurrentRow = strCurrentLine.Split('|');

                                intLen = strCurrentRow.Length;
                            }


                            if (intLen >= dict.Count)
                            {
                                string strLogDate = GetStringItem(strCurrentRow, "LogDate", dict);
                                string strRepType = GetStringItem(strCurrentRow, "RepType", dict);
                                string strRep = GetStringItem(strCurrentRow, "Rep", dict);
                                string strAccount = GetStringItem(strCurrentRow, "Account", dict);
                                string strStartDate = GetStringItem(strCurrentRow, "StartDate", dict);
                                string strEndDate = GetStringItem(strCurrentRow, "EndDate", dict);
                                decimal decLong;
                                // Coordinates use the invariant culture, so "51.5" parses the same
                                // on every locale; a value that fails to parse leaves 0 in the out
                                // variable.
                                decimal.TryParse(GetStringItem(strCurrentRow, "Longtitude", dict),
                                    NumberStyles.Number, CultureInfo.InvariantCulture, out decLong);
                                decimal decLat;
                                decimal.TryParse(GetStringItem(strCurrentRow, "Latitude", dict), NumberStyles.Number,
                                    CultureInfo.InvariantCulture, out decLat);
                                // Notes and CallData are URL-unescaped. Uri.UnescapeDataString
                                // throws on null, so the file header must contain both columns, or
                                // the first row ends the whole load in the catch.
                                string strNotes = Uri.UnescapeDataString(GetStringItem(strCurrentRow, "Notes", dict));
                                string strData = Uri.UnescapeDataString(GetStringItem(strCurrentRow, "CallData", dict));

                                int Mileage;
                                int.TryParse(GetStringItem(strCurrentRow, "Mileage", dict), out Mileage);
                                int CallType;
                                int.TryParse(GetStringItem(strCurrentRow, "CallType", dict), out CallType);
                                int EventType;
                                int.TryParse(GetStringItem(strCurrentRow, "EventType", dict), out EventType);
                                string GUID = GetStringItem(strCurrentRow, "GUID", dict);

                                // The result is not checked; SaveCallLog logs its own failures and
                                // the loop continues with the next row.
                                SaveCallLog(SQLConnection, strLogDate, strRepType, strRep, strAccount, strStartDate,
                                    strEndDate, decLong, decLat, strNotes, strData, Mileage, CallType, EventType, GUID);
                            }

                            strLine = fs.ReadLine();

                        } // end while
                    }
                }
            }
            catch (Exception ex)
            {
                Logger.Error(ex, "Process Data Call Logs");
            }
            // rename the processed file
            try
            {
                string strPath = $"{strFileName.Substring(0, strFileName.Length - 4)}-{DateTime.Now:yyyyMMdd-HHmmss}.txt";
                File.Move(strFileName, strPath);
            }
            catch (Exception ex)
            {
                Logger.Warn(ex, "Process Data Call Logs");
            }

            return true;
        }

        /// <summary>
        /// Reads rep log rows by header name, joining rows split across lines, and stores each
        /// through SaveRepLog, returning true whatever the per-row results.
        /// </summary>
        bool ProcessDataRepLogs(string strFileName, SqlConnection SQLConnection)
        {
            try
            {
                using (StreamReader fs = new StreamReader(strFileName))
                {
                    var dict = HeaderLineToDictionary(fs);
                    if (dict != null)
                    {
                        var strLine = fs.ReadLine();
                        while (strLine != null)
                        {
                            var strCurrentLine = strLine.Replace("\"", "") + "|";
                            var strCurrentRow = strCurrentLine.Split('|');

                            var intLen = strCurrentRow.Length;
                            while (intLen < dict.Count)
                            {
                                var nline = fs.ReadLine();
                                if (nline == null)
                                {
                                    break;
                                }

                                strLine = strLine + " " + nline;

                                strCurrentLine = strLine.Replace("\"", "") + "|";
                                strCurrentRow = strCurrentLine.Split('|');

                                intLen = strCurrentRow.Length;
                            }


                            if (intLen >= dict.Count)
                            {
                                string strLogDate = GetStringItem(strCurrentRow, "LogDate", dict);
                                string strRepType = GetStringItem(strCurrentRow, "RepType", dict);
                                string strRep = GetStringItem(strCurrentRow, "Rep", dict);
                                int intRecType;
                                // Record type and ID fall back to 0, and both values to 0, when
                                // the text is missing or does not parse.
                                int.TryParse(GetStringItem(strCurrentRow, "RecType", dict), out intRecType);
                                int intRecID;
                                int.TryParse(GetStringItem(strCurrentRow, "RecID", dict), out intRecID);
                                string strEventDate = GetStringItem(strCurrentRow, "EventDate", dict);
                                decimal decValue1;
                                decimal.TryParse(GetStringItem(strCurrentRow, "Value1", dict), NumberStyles.Number,
                                    CultureInfo.InvariantCulture, out decValue1);
                                decimal decValue2;
                                decimal.TryParse(GetStringItem(strCurrentRow, "Value2", dict), NumberStyles.Number,
                                    CultureInfo.InvariantCulture, out decValue2);
                                // Notes is URL-unescaped and must appear in the header, because a
                                // null here throws and ends processing of the rest of the file.
                                string strText = Uri.UnescapeDataString(GetStringItem(strCurrentRow, "Notes", dict));

                                SaveRepLog(SQLConnection, strLogDate, strRepType, strRep, intRecType, intRecID,
                                    strEventDate, decValue1, decValue2, strText);
                            }

                            strLine = fs.ReadLine();

                        } // end while
                    }
                }
            }
            catch (Exception ex)
            {
                Logger.Error(ex, "Process Data Rep Logs");
            }
            // rename the processed file
            try
            {
                string strPath = $"{strFileName.Substring(0, strFileName.Length - 4)}-{DateTime.Now:yyyyMMdd-HHmmss}.txt";
                File.Move(strFileName, strPath);
            }
            catch (Exception ex)
            {
                Logger.Warn(ex, "Process Data Rep Logs");
            }

            return true;
        }
        /// <summary>
        /// Reads signature rows by header name and stores each through SaveSignature, which skips
        /// rows already stored. It returns true regardless of failures, and GetSignatures sets
        /// blnGotEvents on that result.
        /// </summary>
        bool ProcessDataSignatures(string strFileName, SqlConnection SQLConnection)
        {
            try
            {
                using (StreamReader fs = new StreamReader(strFileName))
                {
                    var dict = HeaderLineToDictionary(fs);
                    if (dict != null)
                    {
                        var strLine = fs.ReadLine();
                        while (strLine != null)
                        {
                            var strCurrentLine = strLine.Replace("\"", "") + "|";
                            var strCurrentRow = strCurrentLine.Split('|');

                            var intLen = strCurrentRow.Length;
                            while (intLen < dict.Count)
                            {
                                var nline = fs.ReadLine();
                                if (nline == null)
                                {
                                    break;
                                }

                                strLine = strLine + " " + nline;

                                strCurrentLine = strLine.Replace("\"", "") + "|";
                                strCurrentRow = strCurrentLine.Split('|');

                                intLen = strCurrentRow.Length;
                            }

                            if (intLen >= dict.Count)
                            {
                                string strExtOrderNum = GetStringItem(strCurrentRow, "ExtOrderNum", dict);
                                string strAccount = GetStringItem(strCurrentRow, "Account", dict);
                                string strOrderDate = GetStringItem(strCurrentRow, "OrderDate", dict);
                                string strSignature = GetStringItem(strCurrentRow, "Signature", dict);
                                string strName = GetStringItem(strCurrentRow, "Name", dict);

                                // The result is ignored; a bad Base64 signature or failed insert
                                // is logged inside SaveSignature and the next row is read.
                                SaveSignature(SQLConnection,  strExtOrderNum, strAccount, strOrderDate,
                                    strSignature, strName);
                            }

                            strLine = fs.ReadLine();

                        } // end while
                    }
                }
            }
            catch (Exception ex)
            {
                Logger.Error(ex, "Process Data Signatures");
            }
            // rename the processed file
            try
            {
                string strPath = $"{strFileName.Substring(0, strFileName.Length - 4)}-{DateTime.Now:yyyyMMdd-HHmmss}.txt";
                File.Move(strFileName, strPath);
            }
            catch (Exception ex)
            {
                Logger.Warn(ex, "Process Data Signatures");
            }

            return true;
        }

        /// <summary>
        /// Reads password change rows by header name and applies each through ChangePassword.
        /// Results are not checked and the method returns true whatever happens, so GetPass sends
        /// the acknowledgement after any completed pass over the file.
        /// </summary>
        bool ProcessPassChange(string strFileName, SqlConnection SQLConnection)
        {
            try
            {
                using (StreamReader fs = new StreamReader(strFileName))
                {
                    var dict = HeaderLineToDictionary(fs);
                    if (dict != null)
                    {
                        var strLine = fs.ReadLine();
                        while (strLine != null)
                        {
                            var strCurrentLine = strLine.Replace("\"", "") + "|";
                            var strCurrentRow = strCurrentLine.Split('|');

                            var intLen = strCurrentRow.Length;
                            while (intLen < dict.Count)
                            {
                                var nline = fs.ReadLine();
                                if (nline == null)
                                {
                                    break;
                                }

                                strLine = strLine + " " + nline;

                                strCurrentLine = strLine.Replace("\"", "") + "|";
                                strCurrentRow = strCurrentLine.Split('|');

                                intLen = strCurrentRow.Length;
                            }


                            if (intLen >= dict.Count)
                            {
                                string strType = GetStringItem(strCurrentRow, "Type", dict);
                                string strCode = GetStringItem(strCurrentRow, "Code", dict);
                                string strPass = GetStringItem(strCurrentRow, "Password", dict);
                                string strChangeDate = GetStringItem(strCurrentRow, "ChangeDate", dict);

                                // A failed change is logged inside ChangePassword, and the loop
                                // still moves on to the next row.
                                ChangePassword(SQLConnection, strType, strCode, strPass);
                            }

                            strLine = fs.ReadLine();

                        } // end while
                    }
                }
            }
            catch (Exception ex)
            {
                Logger.Error(ex, "Process Pass Change");
                
            }
            // rename the processed file

            try
            {
                string strPath = $"{strFileName.Substring(0, strFileName.Length - 4)}-{DateTime.Now:yyyyMMdd-HHmmss}.txt";
                File.Move(strFileName, strPath);
            }
            catch (Exception ex)
            {
                Logger.Warn(ex, "Process Pass Change");
                
            }

            return true;
        }

        #endregion

        #region Helper functions

        /// <summary>
        /// Reads the header line and maps each lower-cased column name to its index. It returns
        /// null only when the file is empty. The appended "|" adds an empty-name column, so
        /// dict.Count is one more than the real columns, and data rows get the same extra element.
        /// A repeated header name keeps its last index.
        /// </summary>
        static Dictionary<string, int> HeaderLineToDictionary(TextReader fs)
        {
            
            var strLine = fs.ReadLine();
            if (strLine == null) return null;
                
            // Quotes are stripped from the header the same way they are from data rows, so a
            // quoted header name and its field line up by index.
            strLine = strLine.Replace("\"", "") + "|";
            var strCurrentRows = strLine.Split('|');
            var dict = new Dictionary<string, int>();
            for (var i = 0; i <= strCurrentRows.Length - 1; i++)
            {
                dict[strCurrentRows[i].ToLower()] = i;
            }

            return dict;
        }
        /// <summary>
        /// Builds a folder path below PSGlobals.AnswerImagePath from up to four optional levels,
        /// each enabled by its own PSGlobals flag and skipped when its value is empty. It creates
        /// any missing folder, writes the bytes and returns the full file path, or an empty string
        /// on any failure.
        /// </summary>
        public string SaveImageToFolder(string QuestionName, string QuestionID, string RepCode, string RepType, string Account, string FileName, byte[] Image)
        {
            string SaveFolder = PSGlobals.AnswerImagePath;
            try
            {
                if (!Directory.Exists(SaveFolder))
                {
                    Directory.CreateDirectory(SaveFolder);
                }

                if (PSGlobals.AnswerImagePathByQN)
                {
                    if (!string.IsNullOrEmpty(QuestionName))
                    {
                        // Each part goes through MakeGoodFileName before it is used as a folder
                        // name, and the file name does too further down.
                        QuestionName = UtilityFunctions.MakeGoodFileName(QuestionName);
                        SaveFolder = Path.Combine(SaveFolder, QuestionName);
                        if (!Directory.Exists(SaveFolder))
                        {
                            Directory.CreateDirectory(SaveFolder);
                        }
                    }
                }

                if (PSGlobals.AnswerImagePathByQID)
                {
                    if (!string.IsNullOrEmpty(QuestionID))
                    {
                        QuestionID = UtilityFunctions.MakeGoodFileName(QuestionID);
                        SaveFolder = Path.Combine(SaveFolder, QuestionID);
                        if (!Directory.Exists(SaveFolder))
                        {
                            Directory.CreateDirectory(SaveFolder);
                        }
                    }
                }

                if (PSGlobals.AnswerImagePathByRep)
                {
                    if (!string.IsNullOrEmpty(RepCode))
                    {
                        RepCode = UtilityFunctions.MakeGoodFileName(RepCode);
                        if (!string.IsNullOrEmpty(RepType))
                        {
                            RepType = UtilityFunctions.MakeGoodFileName(RepType);
                        }
                        // The rep level joins type and code with an underscore: an empty RepType
                        // still gives a folder "_<code>", while an empty RepCode skips the level
                        // even when RepType is set.
                        SaveFolder = Path.Combine(SaveFolder, RepType + "_" + RepCode);
                        if (!Directory.Exists(SaveFolder))
                        {
                            Directory.CreateDirectory(SaveFolder);
                        }
                    }
                }

                if (PSGlobals.AnswerImagePathByAccount)
                {
                    if (!string.IsNullOrEmpty(Account))
                    {
                        Account = UtilityFunctions.MakeGoodFileName(Account);
                        SaveFolder = Path.Combine(SaveFolder, Account);
                        if (!Directory.Exists(SaveFolder))
                        {
                            Directory.CreateDirectory(SaveFolder);
                        }
                    }
                }
                
                FileName = UtilityFunctions.MakeGoodFileName(FileName);


                SaveFolder = Path.Combine(SaveFolder, FileName);
                // WriteAllBytes replaces an existing file with the same name; the full path is
                // returned only after the write completes.
                File.WriteAllBytes(SaveFolder, Image);
                
                return SaveFolder;
            }
            catch (Exception ex)
            {
                Logger.Error(ex, "Save Image To Folder Failed SaveFolder=" + SaveFolder 
                    + " QuestionName=" + QuestionName + " QuestionID=" + QuestionID 
                    + " RepCode=" + RepCode + " RepType=" + RepType + " Account=" + Account 
                    + " FileName=" + FileName);
                // This empty string goes back to ProcessData, which then writes it to ImagePath
                // through the found-image update.
                return "";
            }
        }


        #endregion

        /// <summary>
        /// Runs the optional WebStartDownload procedure when the database has one; a database
        /// without it is skipped without any message, and errors are only logged.
        /// </summary>
        public void RunDownloadStartProcedure()
        {
            try
            {
                using (SqlConnection conn = OpenConnection())
                {
                    if (!UtilityFunctions.CheckProcExists(conn, "WebStartDownload"))
                    {
                        return;
                    }

                    statuslog(LocRM.GetString("Download") + " " + LocRM.GetString("Run Download Start Procedure"));

                    using (SqlCommand cmdRunProc = new SqlCommand("dbo.[WebStartDownload]", conn))
                    {
                        cmdRunProc.CommandType = CommandType.StoredProcedure;
                        cmdRunProc.CommandTimeout = TIMEOUT;
                        cmdRunProc.ExecuteNonQuery();
                    }
					statuslog(LocRM.GetString("Completed") + " " + LocRM.GetString("Run Download Start Procedure"));
                }
            }
            catch (Exception ex)
            {
                Logger.Error(ex, "Download Run Download Start Procedure Failed");
                
            }
        }

        /// <summary>
        /// Mirror of the start step for the optional WebEndDownload procedure, with the same silent
        /// skip when it does not exist.
        /// </summary>
        public void RunDownloadEndProcedure()
        {
            try
            {
                using (SqlConnection conn = OpenConnection())
                {
                    if (!UtilityFunctions.CheckProcExists(conn, "WebEndDownload"))
                    {
                        return;
                    }

                    statuslog(LocRM.GetString("Download") + " " + LocRM.GetString("Run Download End Procedure"));

                    using (SqlCommand cmdRunProc = new SqlCommand("dbo.[WebEndDownload]", conn))
                    {
                        cmdRunProc.CommandType = CommandType.StoredProcedure;
                        cmdRunProc.CommandTimeout = TIMEOUT;
                        cmdRunProc.ExecuteNonQuery();
                    }
                    statuslog(LocRM.GetString("Completed") + " " + LocRM.GetString("Run Download End Procedure"));
                }
            }
            catch (Exception ex)
            {
                Logger.Error(ex, "Download Run Download Start Procedure Failed");

            }
        }

        /// <summary>
        /// Brings the call log storage up to what SaveCallLog sends: creates webCallLogs when
        /// absent, adds Mileage, CallType, EventType and GUID to a table that lacks them, and
        /// creates IS_SaveCallLog when needed. Each step checks first, so running it again changes
        /// nothing once the database matches.
        /// </summary>
        public void RunCheckDBProcedure()
        {
            try
            {

                using (SqlConnection conn = OpenConnection())
                {
                    if (!UtilityFunctions.CheckTableExists(conn, "webCallLogs"))
                    {
                        statuslog("Create webCallLogs");
                        // A freshly created table already has all four later columns, so the
                        // column checks that follow find nothing to add.
                        using (SqlCommand cmdRunProc = new SqlCommand(@"
CREATE TABLE [dbo].[webCallLogs](
	[UID] [int] IDENTITY(1,1) NOT NULL,
	[LogDate] [datetime] NOT NULL DEFAULT (getutcdate()),
	[Rep] [nvarchar](20) NOT NULL DEFAULT (''),
	[RepType] [nvarchar](1) NOT NULL DEFAULT (''),
	[Account] [nvarchar](20) NOT NULL DEFAULT (''),
	[StartDate] [datetime] NOT NULL DEFAULT ((0)),
	[EndDate] [datetime] NOT NULL DEFAULT ((0)),
	[Longtitude] [numeric](18, 8) NOT NULL DEFAULT ((0)),
	[Latitude] [numeric](18, 8) NOT NULL DEFAULT ((0)),
	[Notes] [nvarchar](4000) NOT NULL DEFAULT (''),
	[CallData] [nvarchar](max) NOT NULL DEFAULT (''),
    [Mileage] int not null default(0),
    [CallType] int not null default(0),
    [EventType] int not null default(0),
    [GUID] uniqueidentifier null
 CONSTRAINT [PK_CallLogs] PRIMARY KEY CLUSTERED 
(
	[UID] ASC
)
)
", conn))
                        {
                            cmdRunProc.CommandType = CommandType.Text;
                            cmdRunProc.CommandTimeout = TIMEOUT;
                            cmdRunProc.ExecuteNonQuery();
                        }

                        statuslog("Created webCallLogs");

                    }

                    // Each of these ALTERs adds its column NOT NULL with default 0, which fills
                    // existing rows so the change works on a table that already has data; GUID is
                    // added as nullable instead.
                    if (!UtilityFunctions.CheckTableColumnExists(conn, "webCallLogs", "Mileage"))
                    {
                        statuslog("Alter webCallLogs add Mileage");
                        using (SqlCommand cmdRunProc = new SqlCommand("ALTER TABLE [dbo].[webCallLogs] ADD [Mileage] int not null default(0)", conn))
                        {
                            cmdRunProc.CommandType = CommandType.Text;
                            cmdRunProc.CommandTimeout = TIMEOUT;
                            cmdRunProc.ExecuteNonQuery();
                        }
                        statuslog("Alter webCallLogs added Mileage");

                    }

                    if (!UtilityFunctions.CheckTableColumnExists(conn, "webCallLogs", "CallType"))
                    {
                        statuslog("Alter webCallLogs add CallType");
                        using (SqlCommand cmdRunProc = new SqlCommand("ALTER TABLE [dbo].[webCallLogs] ADD [CallType] int not null default(0)", conn))
                        {
                            cmdRunProc.CommandType = CommandType.Text;
                            cmdRunProc.CommandTimeout = TIMEOUT;
                            cmdRunProc.ExecuteNonQuery();
                        }
                        statuslog("Alter webCallLogs added CallType");

                    }

                    if (!UtilityFunctions.CheckTableColumnExists(conn, "webCallLogs", "EventType"))
                    {
                        statuslog("Alter webCallLogs add EventType");
                        using (SqlCommand cmdRunProc = new SqlCommand("ALTER TABLE [dbo].[webCallLogs] ADD [EventType] int not null default(0)", conn))
                        {
                            cmdRunProc.CommandType = CommandType.Text;
                            cmdRunProc.CommandTimeout = TIMEOUT;
                            cmdRunProc.ExecuteNonQuery();
                        }
                        statuslog("Alter webCallLogs added EventType");

                    }

                    if (!UtilityFunctions.CheckTableColumnExists(conn, "webCallLogs", "GUID"))
                    {
                        statuslog("Alter webCallLogs add GUID");
                        using (SqlCommand cmdRunProc = new SqlCommand("ALTER TABLE [dbo].[webCallLogs] ADD [GUID] uniqueidentifier null", conn))
                        {
                            cmdRunProc.CommandType = CommandType.Text;
                            cmdRunProc.CommandTimeout = TIMEOUT;
                            cmdRunProc.ExecuteNonQuery();
                        }
                        statuslog("Alter webCallLogs added GUID");

                    }

                    // If a procedure named zz_is_SaveCallLog exists, the whole procedure check is
                    // skipped and IS_SaveCallLog is left as it is.
                    if (!UtilityFunctions.CheckProcExists(conn, "zz_is_SaveCallLog"))
                    {
                        var blnCreateProc = true;

                        if (UtilityFunctions.CheckProcExists(conn, "is_SaveCallLog"))
                        {
                            // An existing procedure without @EventType is dropped and recreated
                            // below; one that already has it is kept unchanged.
                            if (!UtilityFunctions.CheckProcParameterExists(conn, "is_SaveCallLog", "@EventType"))
                            {
                                using (SqlCommand cmdRunProc = new SqlCommand("DROP PROCEDURE [dbo].[IS_SaveCallLog]", conn))
                                {
                                    cmdRunProc.CommandType = CommandType.Text;
                                    cmdRunProc.CommandTimeout = TIMEOUT;
                                    cmdRunProc.ExecuteNonQuery();
                                }
                            }
                            else
                            {
                                blnCreateProc = false;
                            }
                        }

                        if (blnCreateProc)
                        {
                            statuslog("Create is_SaveCallLog");
                            // The created procedure converts the date text with style 120 and
                            // catches its own errors, printing 'Error' instead of raising. With
                            // FireInfoMessageEventOnUserErrors set, that PRINT arrives through
                            // cn_InfoMessage as a status message, and SaveCallLog still returns
                            // true for a row that was not inserted.
                            using (SqlCommand cmdRunProc = new SqlCommand(@"
create procedure [dbo].[IS_SaveCallLog](
    @LogDate varchar(20),
    @RepType varchar(1),
    @Rep varchar(20),
    @Account varchar(20),
    @StartDate varchar(25),
    @EndDate varchar(25),
    @Longtitude numeric(18,8),
    @Latitude numeric(18,8),
    @Notes varchar(4000),
    @CallData varchar(max),
    @Mileage int = 0,
	@CallType int = 0,
	@EventType int = 0,
    @GUID uniqueidentifier = null
    ) as
begin
    begin try
	    declare @dLogDate datetime;
	    set @dLogDate = convert(datetime, @LogDate, 120);
	    insert into [WebCallLogs]([LogDate],[Account],[RepType],[Rep],[StartDate],[EndDate],
            [Longtitude], [Latitude], [Notes], [CallData],Mileage, CallType, EventType, GUID)
		values (@dLogDate, @Account, @RepType, @Rep, convert(datetime, @StartDate, 120), convert(datetime, @EndDate, 120),
			@Longtitude, @Latitude, @Notes, @CallData, @Mileage, @CallType, @EventType, @GUID);
	end try
	begin catch
		print 'Error';
	end catch;
end
", conn))
                            {
                                cmdRunProc.CommandType = CommandType.Text;
                                cmdRunProc.CommandTimeout = TIMEOUT;
                                cmdRunProc.ExecuteNonQuery();
                            }

                            statuslog("Created is_SaveCallLog");
                        }
                    
                    }
                }
            }
            catch (Exception ex)
            {
                Logger.Error(ex, "CheckDB Run Check DB Procedure Failed");

            }
        }

        /// <summary>
        /// Receives server PRINT output and, on connections with FireInfoMessageEventOnUserErrors
        /// set, low-severity errors too, passing each message to the status event and the Info log.
        /// </summary>
        private void cn_InfoMessage(object sender, SqlInfoMessageEventArgs e)
        {
            status(e.Message);
            Logger.Info(e.Message);
        }
        /// <summary>
        /// Returns a new open connection that the caller owns and disposes, as every caller here
        /// does with using. FireInfoMessageEventOnUserErrors turns SQL errors of severity 16 or
        /// lower into InfoMessage events instead of exceptions, so a statement can fail on the
        /// server without the helpers' catch blocks seeing it.
        /// </summary>
        SqlConnection OpenConnection()
        {
            var conn = new SqlConnection(strDSN) { FireInfoMessageEventOnUserErrors = true };
            conn.InfoMessage += cn_InfoMessage;
            conn.Open();
            return conn;
        }

        /// <summary>
        /// Fetches one extract and writes it under the company's folder, returning false when
        /// nothing arrived or anything failed. On success FullFileName is the path of the plain
        /// file; with compression it is whatever Decompress returns for the saved .gz file, which
        /// is then deleted.
        /// </summary>
        private bool DownLoadFile(string processname, string dataname, string method, bool usecompression, bool normalisedCallsEnabled, string folder, string filename, out string FullFileName)
        {
            FullFileName = UtilityFunctions.BuildPath(strCompanyLetter, folder, filename);
            
            try
            {
                if (usecompression)
                {
                    // Compression is requested by prefixing the data code with "!", so "OR"
                    // becomes "!OR" and Orders.txt is first written as Orders.txt.gz.
                    dataname = "!" + dataname;
                    FullFileName = FullFileName + ".gz";
                }

                // The generic call returns an object that is cast to a byte array; a reply of
                // another type throws InvalidCastException and lands in the catch.
                byte[] extractArray = normalisedCallsEnabled ? (byte[])ws_DataUpLoad.DataCallObject(strWebSiteKey, method, dataname, null, null) : ws_DataUpLoad.Extract(strWebSiteKey, dataname);
                

                // Zero or one byte counts as no data. A null reply throws on Length and ends in
                // the catch, which also returns false.
                if (extractArray.Length <= 1)
                {
                    statuslog(processname + " No data received");
                    return false;
                }

                using (MemoryStream ms = new MemoryStream(extractArray))
                {
                    // FileMode.Create replaces a file left from an earlier run under the same
                    // name.
                    using (FileStream fileStream = new FileStream(FullFileName, FileMode.Create))
                    {
                        ms.WriteTo(fileStream);
                    }
                }

                if (usecompression)
                {
                    var info = new FileInfo(FullFileName);
                    FullFileName = UtilityFunctions.Decompress(info);
                    // The .gz file is deleted once unpacked, so only the plain file remains for
                    // the loader.
                    info.Delete();
                }

                return true;
            }
            catch (Exception ex)
            {
                Logger.Error(ex, processname + " " + dataname);
                return false;
            }
        }
    }
}
