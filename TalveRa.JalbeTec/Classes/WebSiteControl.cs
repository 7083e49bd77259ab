/*
 * Moves data between the local company database and a remote web site through SOAP web services.
 * The constructor loads connection strings, the service address, the site key, proxy settings and
 * licence module flags. Each public Upload… or DownloadAll method starts one background Task, held
 * in dataTask, that runs UploadData or DownloadAllTask and then JobComplete. Those workers call
 * InitSystem first, which refuses to start while the database is marked as busy, asks a control
 * server through LinkToControl for the site address and licence keys, and reads the site's VERSION
 * setting to choose the compression, merge, no-process and normalised-call modes. The chosen modes
 * and the shared ws_DataUpLoad proxy go to WebSiteUpload or WebSiteDownLoad, which do the
 * transfers, while the static WebSiteUpload.CancelUpload flag is checked between stages.
 */
using System;
using System.ComponentModel;
using System.Data;
using System.IO;
using System.Net;
using System.Runtime.InteropServices;
using System.Text;
using System.Threading.Tasks;
using System.Resources;
using System.Reflection;
using Exponential.Shared.Utility;
using NLog;


namespace TalveRa.JalbeTec.Classes
{
    /// <summary>
    /// Holds one set of connection details and at most one running job; the caller's thread and the
    /// job's worker both read and write the fields below, so settings loaded by InitSystem are kept
    /// for whichever job starts next.
    /// </summary>
    internal class WebSiteControl : IDisposable
    {
        #region declerations
        /// <summary>
        /// Company database connection string, copied from PSGlobals.DSN by BuildDSN; it is rebuilt
        /// on every InitSystem and used to clear the upload and download marks.
        /// </summary>
        private string strDSN = "";
        /// <summary>
        /// System database connection string, where SaveLicenseKey and LinkToControl write the
        /// licence keys.
        /// </summary>
        private string strSystemDSN = "";
        /// <summary>
        /// Starts as the configured value from SetWebService, then may be replaced by the address a
        /// control server returns, by the saved last connection, or by a redirect target found in
        /// WebGetSettings.
        /// </summary>
        private string strWebService = "";
        /// <summary>
        /// Key passed to every site call and sent to the control server as ConnID.
        /// </summary>
        private string strWebSiteKey = "";
        private string strLicenceKey;
        private string strOrderFolder = "";
        /// <summary>
        /// Set to a Temp subfolder of the internet services path by the constructor, then to that
        /// path itself by each InitSystem, before it is handed to WebSiteUpload.
        /// </summary>
        private string strTempFolder;

        /// <summary>
        /// Proxy settings are loaded once in the constructor; an empty address means no proxy is
        /// used, and an empty user means no credentials are attached.
        /// </summary>
        private readonly string strProxyAdd;
        private readonly string strProxyPort;
        private readonly string strProxyUser;
        private readonly string strProxyPass;
        private readonly string strProxyDomain;

        /// <summary>
        /// Set only when the licence check in the constructor passes; otherwise both stay false and
        /// DownloadAllTask skips shop sales and van stock transactions.
        /// </summary>
        private readonly bool blnFranchiseEnabled;
        private readonly bool blnVanSalesEnabled;

        /// <summary>
        /// True when setting WSN3 is exactly Y; read at construction and again at the end of each
        /// successful InitSystem.
        /// </summary>
        private bool blnRepNotesSyncEnabled;

        /// <summary>
        /// These modes are derived from the site's VERSION reply in InitSystem and copied into each
        /// WebSiteUpload or WebSiteDownLoad; blnUseMerge starts true.
        /// </summary>
        private bool blnUseCompression;
        private bool blnNoProcess;
        private bool blnUseMerge = true;
        private bool NormalisedCallsEnabled;

        /// <summary>
        /// WebVersions is the VERSION reply split on '|', and webDataVersions is its first part
        /// split on spaces; WebVersion keeps the whole reply, after defaulting, for the upload
        /// helper.
        /// </summary>
        private string[] WebVersions;
        private string[] webDataVersions;
        private string WebVersion = "";

        /// <summary>
        /// Created once per instance and passed to every IsUploadRunning and IsDownloadRunning
        /// call.
        /// </summary>
        private readonly Guid sessionGuid;

        /// <summary>
        /// Created with the instance and shared by reference with every WebSiteUpload and
        /// WebSiteDownLoad it creates; InitSystem sets its address, proxy and timeout before each
        /// job. ws_Control is used only by the SOAP branch of LinkToControl.
        /// </summary>
        private wsDataLoad.SecDataLoad ws_DataUpLoad = new wsDataLoad.SecDataLoad();
        private wsCMRSControl.CMRSControlWS ws_Control = new wsCMRSControl.CMRSControlWS();
        private static readonly Logger Logger = LogManager.GetCurrentClassLogger();

        /// <summary>
        /// Resource strings for the job helpers and for the final Completed status message.
        /// </summary>
        private readonly ResourceManager LocRM;
        /// <summary>
        /// Non-null from the moment a job is created until JobComplete runs at its end; every
        /// Upload… and DownloadAll method refuses to start while it is set, and isRunning reports
        /// it.
        /// </summary>
        private Task dataTask;
        /// <summary>
        /// When true, UploadData skips RunPreLoad.
        /// </summary>
        public bool PreLoadDisabled;
        // ReSharper disable once InconsistentNaming
        public bool trace;
        #endregion
        #region Delegates
        /// <summary>
        /// updatestatus and jobcompleted are mostly raised on a job's worker thread, so handlers
        /// that touch a UI must marshal to their own thread; jobstarted is raised on the thread
        /// that starts the job.
        /// </summary>
        public delegate void StatusMessage(string message);
        public event StatusMessage updatestatus;

        public delegate void JobStartedDelegate(string message);
        public event JobStartedDelegate jobstarted;

        public delegate void JobCompleteDelegate(string message);
        public event JobCompleteDelegate jobcompleted;

        public delegate void LogMessage(string area, string message);

        private delegate void CompleteCallback(string message);
        #endregion

        #region setup
        public WebSiteControl()
        {
            sessionGuid = Guid.NewGuid();
            LocRM = new ResourceManager("TalveRa.JalbeTec.CMPublishWeb", typeof(frmMain).Assembly);
            BuildSystemDSN();
            PSGlobals.LoadInternetServicesPath(PSGlobals.CompanyLetter);
            strTempFolder = Path.Combine(PSGlobals.InternetServices, "Temp");
            // BuildDSN must run before SetWebService, SetWebSiteKey and CheckRepSyncEnabled,
            // because all three read strDSN.
            BuildDSN();
            SetWebService();
            SetWebSiteKey();
            CheckRepSyncEnabled();
            // The proxy fields are readonly, so this constructor is the only place they can be
            // filled.
            UtilityFunctions.CheckCompanyRecordsExist(PSGlobals.DSN);
            UtilityFunctions.LoadWebProxy(PSGlobals.DSN, out strProxyAdd, out strProxyPort, out strProxyUser, out strProxyPass, out strProxyDomain);
     
            // The stored licence key is decrypted and checked for the WEB product; when the check
            // fails the constructor returns early, and the instance still works but with franchise
            // and van sales off.
            if (!LicenceKey.IsSerialNumberValid(Crypto.StringDecrypt(UtilityFunctions.LoadLicenseKey(PSGlobals.SystemDSN)), "WEB"))
            {
                Logger.Warn("WebSiteControl No License Key");
                return;
            }

            // Modules is a bit field: the bit with value 2 sets the franchise flag and the bit
            // with value 4 the van sales flag, so Modules 6 enables both and Modules 4 only van
            // sales.
            blnFranchiseEnabled = (LicenceKey.Modules & 2L) == 2L;
            blnVanSalesEnabled = (LicenceKey.Modules & 4L) == 4L;
        }

        #region IDisposable Members

        /// <summary>
        /// Follows the standard dispose pattern; the finalizer calls Dispose(false), which releases
        /// nothing, so only an explicit Dispose frees the two service proxies.
        /// </summary>
        public void Dispose()
        {
            Dispose(true);
            GC.SuppressFinalize(this);
        }

        ~WebSiteControl()
        {
            Dispose(false);
        }

        protected virtual void Dispose(bool disposing)
        {
            // Managed objects are touched only on the Dispose path, never from the finalizer.
            if (!disposing) return;

            // Each field is set to null after disposal, so a second Dispose call skips it.
            if (ws_DataUpLoad != null)
            {
                ws_DataUpLoad.Dispose();
                ws_DataUpLoad = null;
            }

            if (ws_Control != null)
            {
                ws_Control.Dispose();
                ws_Control = null;
            }

            // A task still running can't be disposed; it is left to finish.
            if (dataTask != null && dataTask.IsCompleted)
            {
                dataTask.Dispose();
                dataTask = null;
            }
        }

        #endregion
             
        #endregion

        #region messages
        private void log(string area, string message)
        {
            Logger.Info(area + " " + message);
        }

        private void status(string message)
        {
            updatestatus?.Invoke(message);
        }

        /// <summary>
        /// Sends the message both to status listeners and to the log, whereas status alone does not
        /// log.
        /// </summary>
        private void statuslog(string message)
        {
            updatestatus?.Invoke(message);
            Logger.Info(message);
        }

        private void informjobstart(string message)
        {
            jobstarted?.Invoke(message);
        }

        private void informjobcomplete(string message)
        {
            jobcompleted?.Invoke(message);
        }

        /// <summary>
        /// Runs as the last step of every job task, on the worker thread. The message prefix,
        /// compared in lower case, decides which mark to clear: 'Upload Images' clears the upload
        /// mark and 'Download All' clears the download mark.
        /// </summary>
        private void JobComplete(string message)
        {
            if (message.ToLower().StartsWith("upload"))
            {
                UtilityFunctions.ClearUploadRunning(strDSN);
            }

            if (message.ToLower().StartsWith("download"))
            {
                UtilityFunctions.ClearDownload(strDSN);
            }

            // jobcompleted fires while dataTask is still set, so a handler that tries to start
            // another job from this event is refused; only the next line makes isRunning false.
            informjobcomplete(message);
            dataTask = null;
        }

        #endregion

        #region support routines
        // check for running job
        public bool isRunning()
        {
            // True from job creation until JobComplete; a job whose body throws never reaches
            // JobComplete, so this then stays true.
            return dataTask != null;
        }

        // cancel job
        public void cancelJob()
        {
            // Sets the static flag shared by every WebSiteUpload, which both uploads and downloads
            // check between stages; the running job stops at its next check rather than at once,
            // and each new job resets the flag to false.
            WebSiteUpload.CancelUpload = true;
        }

        /// <summary>
        /// Used by InitSystem to report a failed start by e-mail.
        /// </summary>
        private static void SendEMailWarning(string Message)
        {
            var objMail = new SendEmail();
            objMail.Send(Message);
        }

        private void BuildDSN()
        {
            PSGlobals.LoadDsn(PSGlobals.CompanyLetter);
            strDSN = PSGlobals.DSN;
        }

        private void BuildSystemDSN()
        {
            PSGlobals.LoadSystemDsn();
            strSystemDSN = PSGlobals.SystemDSN;
        }

        private void SetWebService()
        {
            strWebService = UtilityFunctions.LoadWebService(strDSN);
            if (!strWebService.StartsWith("http"))
            {
                return;
            }
            if (strWebService.EndsWith(".asmx"))
            {
                return;
            }
            strWebService += "/SecDataLoad.asmx";
        }

        private void SetWebSiteKey()
        {
            strWebSiteKey = UtilityFunctions.LoadWebSiteKey(strDSN);
        }

        private void CheckRepSyncEnabled()
        {
            // Any value other than exactly Y, including an empty one, leaves rep notes sync off.
            blnRepNotesSyncEnabled = UtilityFunctions.ReadSettings(strDSN, "WSN3") == "Y";
        }

        /// <summary>
        /// Reads one named setting from the site. ws_DataUpLoad has auto redirect turned off, so a
        /// moved site shows up as a 'Document Moved' error whose text carries the new address; that
        /// address becomes the service URL and the call is repeated.
        /// </summary>
        private string WebGetSettings(string webSiteKey, string strID)
        {
            string strVersion = "";
            bool blnRedirected;
            do
            {
                blnRedirected = false;
                try
                {
                    // NormalisedCallsEnabled holds the value set by the previous InitSystem, and
                    // is false on the first one, because InitSystem recomputes it only after
                    // reading the VERSION reply.
                    strVersion = NormalisedCallsEnabled ?
                                   ws_DataUpLoad.DataCallString(webSiteKey, "GetSetting", strID, null, null, null)
                                   : ws_DataUpLoad.GetSetting(webSiteKey, strID);
                }
                // ReSharper disable once CatchAllClause 
                catch (Exception ex)
                {
                    string strmsg = ex.Message;
                    if (strmsg.Contains("Document Moved"))
                    {
                        // Have been redirected to site.
                        int posok = strmsg.IndexOf("<a HREF=", StringComparison.InvariantCulture);
                        int posnext = strmsg.IndexOf(">", posok, StringComparison.InvariantCulture);
                        string newurl = strmsg.Substring(posok + 9, posnext - posok - 9 - 1);
                        // Both the proxy and strWebService take the full address, so later calls
                        // and uploads go to the new site.
                        ws_DataUpLoad.Url = newurl;
                        strWebService = newurl;

                        // The service page is trimmed only for the log line; the address in use
                        // keeps it.
                        posok = newurl.IndexOf("/SecDataLoad.asmx", StringComparison.InvariantCulture);
                        if (posok >= 0) newurl = newurl.Substring(0, posok);
                        Logger.Info("WebGetSettings SiteRedirectedTo " + newurl);
                        // Setting blnRedirected repeats the call against the new address, so a chain of
                        // redirects is followed until one answers or fails with another error.
                        blnRedirected = true;
                    }
                    else
                    {
                        // Any other error returns an empty string, which InitSystem treats like a
                        // missing VERSION reply rather than as a failure.
                        Logger.Warn(string.Format("WebGetSettings {0}", ex));
                        return "";
                    }
                }

                if (!blnRedirected)
                { 
                    // we have exited redirect loop
                    break;
                }
            }
            while (blnRedirected);

            // The first character of a reply is treated as a status. A reply starting with F is
            // returned as '!Failed! ' plus the whole reply; any other reply loses its first
            // character, so 'T1.00.000' gives '1.00.000', and a null or empty reply gives an empty
            // string.
            if (strVersion == null)
            {
                strVersion = "";
            }
            if (!strVersion.StartsWith("F")) return strVersion.Length == 0 ? strVersion : strVersion.Remove(0, 1);

            Logger.Warn("WebGetSettings " + strVersion);
            return "!Failed! " + strVersion;
        }

        /// <summary>
        /// Builds a SQL Server convert expression with style 120, which reads the yyyy-MM-dd
        /// HH:mm:ss text the same way regardless of the server's language setting.
        /// </summary>
        private string FormatDate(DateTime d)
        {
            return string.Format("convert(datetime, '{0:yyyy-MM-dd HH:mm:ss}', 120)", d);
        }

        /// <summary>
        /// Looks up the site's service address and licence keys from one of four control servers,
        /// tried with offsets 0 to 3, and falls back to the last saved address when none answers.
        /// Returns false only when no server answered and nothing was saved, or when the SOAP reply
        /// had no rows.
        /// </summary>
        public bool LinkToControl()
        {
             string strConnID;
			int iControlOffSet = 0;
            
            Logger.Trace("Starting Link To Control");
            // A configured http address is used as it is: no control server is asked, and no
            // licence keys are refreshed.
            if (strWebService.StartsWith("http"))
            {
                Logger.Info("LinkToControl Using fixed connection string");
                return true;
            }

            Logger.Trace("Setting Proxy");
            // px stays null when no proxy address is set or when building it fails; only the REST
            // branch passes it on.
            WebProxy px = null;
            try
            {
                if (strProxyAdd != "")
                {
                    // A port that does not parse becomes 0 rather than failing here.
                    int.TryParse(strProxyPort, out int proxyPort);
                    px = new WebProxy(strProxyAdd, proxyPort);
                    if (strProxyUser != "")
                    {
                        var credentials = new NetworkCredential(strProxyUser, strProxyPass, strProxyDomain);
                        px.Credentials = credentials;
                    }
                }
            }
            // ReSharper disable once CatchAllClause 
            catch (Exception ex)
            {
                Logger.Warn(string.Format("LinkToControl Problems setting the Proxy Server {0}", ex));
            }
			
            Logger.Trace("Reading Connection Type");
            var strVersion = Assembly.GetExecutingAssembly().GetName().Version.ToString();
            var strDeviceName = Environment.MachineName;
            // Setting WSN6 chooses the protocol: a value starting with Y uses the SOAP branch
            // below, and anything else, including empty, uses the REST branch.
            var TypeOfControlCalls = UtilityFunctions.ReadSettings(strDSN, "WSN6");

            if (!TypeOfControlCalls.StartsWith("Y"))
            {
                Logger.Trace("Using REST");
                while (true)
                {
                    // HostSetting may override the control server base address; otherwise the
                    // default host is built from the offset, giving four candidates for offsets 0
                    // to 3.
                    var controlUrl = UtilityFunctions.HostSetting("ControlServer", $"https://control{iControlOffSet}.controlhub.example") + "/api/CMRSControl";
                    statuslog($"Connecting to control {iControlOffSet} Secure (REST)");
                    var rc = new RestClient(controlUrl, px);
                    try
                    {
                        Logger.Trace("Making Request URL=" + strWebService);
                        // Each value is escaped before it is placed in the query string, and the
                        // database GUID is sent as UDID.
                        var stringResult = rc.MakeRequest("?SiteID=YOUR_SITE_ID&Source=D&URL=" + Uri.EscapeUriString(strWebService) + "&ConnID=" + Uri.EscapeUriString(strWebSiteKey) + "&Version=" + Uri.EscapeUriString(strVersion) + "&Device=" + Uri.EscapeUriString(strDeviceName) + "&UDID=" + Uri.EscapeUriString(PSGlobals.DatabaseGUID));
                        try
                        {
                            Logger.Trace("Deserialise");
                            // Any failure from here on, including a reply that is not valid JSON,
                            // leaves the REST loop through break; control then falls through to
                            // the SOAP branch at the same server offset instead of trying the next
                            // REST server.
                            var result = Newtonsoft.Json.JsonConvert.DeserializeObject<CMRSControl.Models.ConnectionResult>(stringResult);

                            // A LastError is only reported and the method still returns true; with
                            // no connectionurl, strWebService keeps its earlier value.
                            if (!string.IsNullOrEmpty(result.LastError))
                            {
                                statuslog("Connection Error " + result.LastError);
                            }
                            if (!string.IsNullOrEmpty(result.connectionurl))
                            {
                                // The returned base address gets the service page appended and is
                                // saved as the last known connection for later fallbacks.
                                strWebService = result.connectionurl;
                                strWebService += "/SecDataLoad.asmx";
                                UtilityFunctions.SaveLastWebServiceConnection(PSGlobals.DSN, strWebService);
                                Logger.Info("LinkToControl Using URL " + strWebService);
                                // Save license key if not already saved and we have one
                                strLicenceKey = result.licencekey;
                                // The stored key is encrypted again and written only when the
                                // returned one is non-empty and differs from the decrypted stored
                                // key, so an unchanged key causes no write.
                                var licensekey = Crypto.StringDecrypt(UtilityFunctions.LoadLicenseKey(PSGlobals.SystemDSN));
                                if (!string.IsNullOrEmpty(strLicenceKey) && licensekey != strLicenceKey)
                                {
                                    SaveLicenseKey(Crypto.StringEncrypt(strLicenceKey));
                                }
                                // Save CMLicense key if required
                                if (result.flags.StartsWith("Y") && !string.IsNullOrEmpty(result.cmlicencekey) && (Crypto.StringDecrypt(UtilityFunctions.LoadCMLicenseKey(PSGlobals.SystemDSN)) != result.cmlicencekey))
                                {
                                    // The second key is written under different table keys from
                                    // SaveLicenseKey, and only when flags start with Y and the
                                    // value has changed.
                                    UtilityFunctions.SaveSystemTable(strSystemDSN,"S","MAIN","0002",Crypto.StringEncrypt(result.cmlicencekey));
                                }
                            }

                            return true;
                        }
                        // ReSharper disable once CatchAllClause 
                        catch (Exception ex)
                        { 
                            Logger.Warn(string.Format("LinkToControl Error connecting {0} Message {1}", controlUrl, ex));
                            break;
                        }
                    }
                    // ReSharper disable once CatchAllClause 
                    catch (Exception ex)
                    {
                        // A failed request moves on to the next server offset.
                        Logger.Warn(string.Format("LinkToControl Error connecting {0} Message {1}", controlUrl, ex));
                    }

                    iControlOffSet++;
                    // Once offsets 0 to 3 have all failed, the saved last connection is used; an
                    // empty saved value leaves nothing to fall back to.
                    if (iControlOffSet > 3)
                    {
                        statuslog("Unable to contact Control Servers");
                        strWebService = UtilityFunctions.LoadLastWebServiceConnection(PSGlobals.DSN);
                        if (strWebService == "")
                        {
                            Logger.Error("Unable to contact Control Servers");
                            return false;
                        }
                        statuslog("Using Last Know Connection");
                        return true;
                    }

                }
            }

            Logger.Trace("Using Web Service");
            // Redirects are not followed automatically, and each control call may take up to
            // 300000 ms.
            ws_Control.AllowAutoRedirect = false;
            ws_Control.Timeout = 300000; // 5 minutes
            DataTable dt;
            while (true)
            {
                // ReSharper disable once UseStringInterpolation
                ws_Control.Url = UtilityFunctions.HostSetting("ControlServer", $"https://control{iControlOffSet}.controlhub.example") + "/CMRSControlWS.asmx";
                try
                {
                    statuslog(string.Format("Connecting to control {0} {1}", iControlOffSet, "Secure"));
                    // Performs the same lookup as the REST branch, returned as a DataTable whose
                    // first row holds the results.
                    dt = ws_Control.GetConnection("YOUR_SITE_ID", "D", strWebService, strWebSiteKey, strVersion, strDeviceName, PSGlobals.DatabaseGUID);
                }
                // ReSharper disable once CatchAllClause 
                catch (Exception ex)
                {
                    // Failures on this path are logged at Info level and the next offset is tried
                    // up to offset 3, followed by the same fallback as the REST branch.
                    Logger.Info(string.Format("LinkToControl Error connecting {0} Message {1}", ws_Control.Url, ex));
                    iControlOffSet++;
                    if (iControlOffSet > 3)
                    {
                        statuslog("Unable to contact Control Servers");
                        strWebService = UtilityFunctions.LoadLastWebServiceConnection(PSGlobals.DSN);
                        if (strWebService == "")
                        {
                            Logger.Error("Unable to contact Control Servers"); 
                            return false;
                        }
                        status("Using Last Know Connection");
						Logger.Warn("Link to Control Using Last know connection " + strWebService);
                        return true;
                    }
                    continue;
                }
                break;
            }

            // An empty table fails the link even though a server answered, and no fallback to the
            // saved address is made here.
            if (dt.Rows.Count < 1)
            {
                statuslog("Connection Error no results");
                return false;
            }


            var dr = dt.Rows[0];
			try
			{
                // LastError is optional in the reply and is checked by column name; connectionurl,
                // LicenceKey, Flags and CMLicenceKey are read without such checks, so a reply
                // missing one of them throws out of this method.
                var lasterror = dt.Columns.Contains("LastError") ? dr["LastError"].ToString() : "";
                if (!string.IsNullOrEmpty(lasterror))
                {
                    statuslog("Connection Error " + lasterror);
                }

			}
            // ReSharper disable once CatchAllClause 
            catch (Exception)
			{
                 Logger.Warn("LinkToControl Last Error Field Not Found");
            }


			
            // Handled the same way as the REST reply: the service page is appended, the address is
            // saved, and each licence key is written only when it has changed.
            if (!string.IsNullOrEmpty(dr["connectionurl"].ToString()))
            {
                strWebService = dr["connectionurl"].ToString();
                strWebService += "/SecDataLoad.asmx";
                UtilityFunctions.SaveLastWebServiceConnection(PSGlobals.DSN, strWebService);
                Logger.Info("LinkToControl Using URL "+strWebService);
                 // Save license key if not already saved and we have one
                strLicenceKey = dr["LicenceKey"].ToString();
                strConnID = Crypto.StringDecrypt(UtilityFunctions.LoadLicenseKey(PSGlobals.SystemDSN));
                if (!string.IsNullOrEmpty(strLicenceKey) && strConnID != strLicenceKey)
                {
                    SaveLicenseKey(Crypto.StringEncrypt(strLicenceKey));
                }
                // Save CMLicense key if required
                var flags = dr["Flags"].ToString();
                var CMLicenceKey = dr["CMLicenceKey"].ToString();
                if (flags.StartsWith("Y") && !string.IsNullOrEmpty(CMLicenceKey) && (Crypto.StringDecrypt(UtilityFunctions.LoadCMLicenseKey(PSGlobals.SystemDSN)) != CMLicenceKey))
                {
                    UtilityFunctions.SaveSystemTable(strSystemDSN, "S", "MAIN", "0002", Crypto.StringEncrypt(CMLicenceKey));
                }            
            }

            return true;
        }

        private void SaveLicenseKey(string strLicense)
        {
            // The value arrives already encrypted, since both callers encrypt it first, and the
            // constructor decrypts it for its check.
            UtilityFunctions.SaveSystemTable(strSystemDSN,"W","MAIN","0001",strLicense);
                
        }

        #endregion

        #region 2 way web link
        // initialise 
        private bool InitSystem(int Mode)
        {
            // Prepares the shared service proxy for a job. Mode 0 is an upload and Mode 1 a
            // download; any other value skips the busy check. Returns false after logging when the
            // database is busy, the control link fails, the version check fails or anything
            // throws. blOkay is set just before the successful return so that the finally block
            // can tell success from every other exit.
            var blOkay = false;
            try
            {
                // rebuild database key
                BuildDSN();
                // Replaces the constructor's Temp subfolder path with the internet services path
                // itself; this is the folder WebSiteUpload receives.
                strTempFolder = PSGlobals.InternetServices;

                // rebuild web service url
                SetWebService();

                // reset website key
                SetWebSiteKey();

                // check for already running
                switch (Mode)
                {
                    // The check passes sessionGuid together with the connection string, and a true
                    // result stops the job before anything else is contacted.
                    case 0: // Upload
                        if (UtilityFunctions.IsUploadRunning(PSGlobals.DSN, sessionGuid))
                        {
                            statuslog("Upload already running for the database");
                            return false;
                        }
                        break;
                    case 1: // Download
                        if (UtilityFunctions.IsDownloadRunning(PSGlobals.DSN, sessionGuid))
                        {
                            statuslog("Download already running for the database");
                            return false;
                        }
                        break;
                    default:
                        break;
                }

                // get site connection and license check
                if (!LinkToControl())
                {
                    statuslog("Unable to link to control servers to get site connection details");
                    return false;
                }

                // save last version
                UtilityFunctions.SaveLastVersion(PSGlobals.DSN, Assembly.GetExecutingAssembly().GetName().Version.ToString());

                // setup website
                ws_DataUpLoad.AllowAutoRedirect = false;
                if (strProxyAdd != "")
                {
                    // Unlike LinkToControl, this code parses the port with int.Parse, so a port
                    // that is not a number throws and the catch below fails the start.
                    var autoWebProxy = new WebProxy(strProxyAdd, int.Parse(strProxyPort));
                    if (strProxyUser != "")
                    {
                        var credentials = new NetworkCredential(strProxyUser, strProxyPass, strProxyDomain);
                        autoWebProxy.Credentials = credentials;
                    }
                    ws_DataUpLoad.Proxy = autoWebProxy;
                }
                // strWebService is read after LinkToControl, which may have replaced it with the
                // control server's answer.
                ws_DataUpLoad.Url = strWebService;
                ws_DataUpLoad.Timeout = 300000; // 5 minutes
                
                // version check
                status("Web Site Version Check");
                // Logs the version kept from the previous initialisation, which is empty on the
                // first; the new value is read on the next line.
                Logger.Info("Version Check Site Version " + WebVersion);
                WebVersion = WebGetSettings(strWebSiteKey, "VERSION");
                if (WebVersion.StartsWith("!Failed!"))
                {
                    statuslog("Web Site Version Check Failed");
                    return false;
                }
                // force process compatibility
                if (string.IsNullOrEmpty(WebVersion))
                {
                    // An empty reply is treated as the oldest site, so this run turns neither
                    // compression nor normalised calls on and turns merge off.
                    WebVersion = "0.00.000|0.00.000";
                }
                // The second '|' part is the site's processing version; a reply without '|' has no
                // such part, so the index below throws and the catch fails the start.
                WebVersions = WebVersion.Split('|');
                // check compression enabled
                if (string.Compare(WebVersions[1], "1.03.000") >= 0)
                {
                    // Versions are compared as fixed-width strings: '1.05.000' is at least
                    // '1.03.000', which turns compression on, and is not below '1.04.000', so
                    // merge is left on; '1.03.500' would give compression without merge.
                    blnUseCompression = true;
                    Logger.Info("Version Check Compression On");
                }
                // check merge enabled
                if (string.Compare(WebVersions[1], "1.04.000") < 0)
                {
                    blnUseMerge = false;
                    Logger.Info("Version Check Merge Off");
                }
                // check noprocess routines
                if (WebVersions.Length - 1 > 1)
                {
                    // A third part whose first character is Y turns the no-process mode on; a
                    // missing or empty third part leaves the flag as it was.
                    if (WebVersions[2].Length > 0)
                    {
                        if (WebVersions[2].Substring(0, 1) == "Y")
                        {
                            blnNoProcess = true;
                        }
                    }
                }

                // The first part is split on spaces, and its second word, when present, is
                // compared with 3.00.000: a second word of 3.01.000 turns normalised calls on,
                // while a first part with no space leaves them off.
                webDataVersions = WebVersions[0].Split(' ');
                NormalisedCallsEnabled = false;
                if (webDataVersions.Length - 1 >= 1)
                {
                    if (string.Compare(webDataVersions[1], "3.00.000") >= 0)
                    {
                        // check control procedure based calls
                        NormalisedCallsEnabled = true;
                    }
                }
                // Read again so that a change to WSN3 made since construction is picked up.
                CheckRepSyncEnabled();
                blOkay = true;
                return true;
            }
            // ReSharper disable once CatchAllClause 
            catch (Exception ex)
            {
                // Besides the log entry, a failure sends an e-mail warning containing the
                // exception text.
                SendEMailWarning(string.Format("Unable to Initialise connection {0}", ex));
                Logger.Warn(string.Format("Init System Unable to Initialise connection  {0}", ex));
                return false;
            }
            finally
            {
                // On any failed or refused start the upload and download marks that this process
                // holds are cleared.
                if (!blOkay)
                {
                    UtilityFunctions.ClearUploadRunning(PSGlobals.DSN); // upload
                    UtilityFunctions.ClearDownload(PSGlobals.DSN); // download
                }
            }
        }

        /// <summary>
        /// Each Upload… method follows the same steps: refuse when a job is already set, announce
        /// the job, reset the cancel flag, then start a task that runs UploadData and then
        /// JobComplete. The arguments choose the work; here it is stock data with new images and no
        /// notes.
        /// </summary>
        public bool UploadStockAndAttributes()
        {
            if (dataTask != null)
            {
                return false;
            }

            informjobstart("STOCK");
            WebSiteUpload.CancelUpload = false;
            // Assigning dataTask before Start matters: JobComplete clears dataTask at the end of
            // the body, and a body that finished before the assignment would leave it set.
            dataTask = new Task((obj) => { UploadData("STOCK", 1, false, false); JobComplete("Upload Stock"); }, "STOCK");
            dataTask.Start();

            return true;
        }

        public bool UploadCustomerAndAttributes()
        {
            if (dataTask != null)
            {
                return false;
            }

            informjobstart("CUSTOMER");
            WebSiteUpload.CancelUpload = false;
            // Customer data with notes and no images.
            dataTask = new Task((obj) => { UploadData("CUSTOMER", 0, true, false); JobComplete("Upload Customer"); }, "CUSTOMER");
            dataTask.Start();

            return true;
        }

        public bool UploadMini()
        {
            if (dataTask != null)
            {
                return false;
            }

            informjobstart("MINI");
            WebSiteUpload.CancelUpload = false;
            // MINI and ALL both send notes and new images; they differ only in the subset name
            // passed to UploadData.
            dataTask = new Task((obj) => { UploadData("MINI", 1, true, false); JobComplete("Upload Mini"); }, "MINI");
            dataTask.Start();

            return true;
        }

        public bool UploadAll()
        {
            if (dataTask != null)
            {
                return false;
            }

            informjobstart("ALL");
            WebSiteUpload.CancelUpload = false;
            dataTask = new Task((obj) => { UploadData("ALL", 1, true, false); JobComplete("Upload All"); }, "ALL");
            dataTask.Start();

            return true;
        }

        public bool UploadNotes()
        {
            if (dataTask != null)
            {
                return false;
            }

            informjobstart("NOTES");
            WebSiteUpload.CancelUpload = false;
            // A blank subset with notes sends the notes alone.
            dataTask = new Task((obj) => { UploadData("", 0, true, false); JobComplete("Upload Notes"); }, "NOTES");
            dataTask.Start();

            return true;
        }

        public bool UploadImages()
        {
            if (dataTask != null)
            {
                return false;
            }

            informjobstart("IMAGES");
            WebSiteUpload.CancelUpload = false;
            // An empty subset with no notes skips the data stage in UploadData and sends only new
            // images; mode 2 in UploadAllImages sends every image instead.
            dataTask = new Task((obj) => { UploadData("", 1, false, false); JobComplete("Upload Images"); }, "IMAGES");
            dataTask.Start();

            return true;
        }

        public bool UploadAllImages()
        {
            if (dataTask != null)
            {
                return false;
            }

            informjobstart("ALLIMAGES");
	
            WebSiteUpload.CancelUpload = false;
            dataTask = new Task((obj) => { UploadData("", 2, false, false); JobComplete("Upload All Images"); }, "ALLIMAGES");
            dataTask.Start();

            return true;
        }

        public bool UploadTableName(string tablename)
        {
            if (dataTask != null)
            {
                return false;
            }

            informjobstart(tablename);
            WebSiteUpload.CancelUpload = false;
            // The table name travels as the task state and comes back as obj; istable true makes
            // UploadData call UploadName instead of UploadSet.
            dataTask = new Task((obj) => { UploadData(obj.ToString(), 0, false, true); JobComplete("Upload Table"); }, tablename);
            dataTask.Start();

            return true;
        }

        public bool UploadGroupName(string tablename)
        {
            if (dataTask != null)
            {
                return false;
            }

            informjobstart(tablename);
            WebSiteUpload.CancelUpload = false;
            // Same as UploadTableName but with istable false, so the name is uploaded as a set,
            // with no notes.
            dataTask = new Task((obj) => { UploadData(obj.ToString(), 0, false, false); JobComplete("Upload Group"); }, tablename);
            dataTask.Start();

            return true;
        }


        /// <summary>
        /// Subscribed to WebSiteUpload's confirmRunning event; it does nothing.
        /// </summary>
        public void ConfirmUploadRunning()
        {
        }

        /// <summary>
        /// Runs one upload on the worker thread. SubSet names what to send ('ALL', a set or table
        /// name, or empty); incImages chooses 0 for none, 1 for new images or 2 for all images;
        /// incNotes adds notes; and istable sends SubSet as a single table.
        /// </summary>
        public void UploadData(string SubSet, int incImages, bool incNotes, bool istable)
        {
            // kick off the upload
            var logMessage = "Upload " + SubSet + (incNotes ? " N" : "") + (incImages > 0 ? " I" : "");
            // logMessage records the choice: SubSet STOCK with incImages 1 and no notes gives
            // 'Upload STOCK I'.
            statuslog("Starting " + logMessage);

            // A failed InitSystem has already logged the reason and cleared both running marks.
            if (!InitSystem(0))
            {
                return;
            }
        

            if (WebSiteUpload.CancelUpload)
            {
                statuslog("Upload Cancelled");
                return;
            }

            // The helper receives the modes worked out in InitSystem together with the shared
            // service proxy, so all its calls use the address and settings just set up.
            var ws = new WebSiteUpload(strDSN)
            {
                blnUseCompression = blnUseCompression,
                blnUseMerge = blnUseMerge,
                blnNoProcess = blnNoProcess,
                NormalisedCallsEnabled = NormalisedCallsEnabled,
                WebVersion = WebVersion,
                strTempFolder = strTempFolder,
                strWebSiteKey = strWebSiteKey,
                blnPasswordEncryt = PSGlobals.PasswordEncrypt,
                blnRepNotesSyncEnabled = blnRepNotesSyncEnabled,
            };

            if (PSGlobals.PasswordEncrypt)
            {
                statuslog("PWE on");
            }

            ws.LocRM = LocRM;
            ws.ws_DataUpLoad = ws_DataUpLoad;
            ws.updatestatus += status;
            ws.confirmRunning += ConfirmUploadRunning;

            // The upload mark is set for every run that gets this far, including image-only runs;
            // those skip the block below, and JobComplete clears their mark afterwards because
            // their messages start with Upload.
            if (!UtilityFunctions.MarkUploadRunning(PSGlobals.DSN))
            {
                statuslog("Upload Cancelled Unable to mark as uploading");
                return;
            }
            // The data stage runs only when there is a subset or notes to send; pure image runs go
            // straight to the image step.
            if (SubSet.Length > 0 || incNotes)
            {
                if (!PreLoadDisabled)
                {
                    Logger.Info("PreLoad " + logMessage);
                    ws.RunPreLoad();
                }

                // Cancellation is checked after each stage, and every such exit clears the upload
                // mark itself before returning.
                if (WebSiteUpload.CancelUpload)
                {
                    statuslog("Upload Cancelled");
                    UtilityFunctions.ClearUploadRunning(strDSN);
                    return;
                }

                // A failed UploadStart ends the job before any data is sent.
                if (!ws.UploadStart())
                {
                    statuslog("Upload Start has failed");
                    UtilityFunctions.ClearUploadRunning(strDSN);
                    return;
                }

                // start the upload
                if (WebSiteUpload.CancelUpload)
                {
                    statuslog("Upload Cancelled");
                    UtilityFunctions.ClearUploadRunning(strDSN);
                    return;
                }

                if (SubSet == "ALL")
                {
                    ws.UploadAll();
                }
                else
                {
                    // For a named set with notes, the set goes first and the notes follow; an
                    // empty SubSet with notes sends the notes alone.
                    if (!string.IsNullOrEmpty(SubSet))
                    {
                        if (istable)
                        {
                            ws.UploadName(SubSet);
                        }
                        else
                        {
                            ws.UploadSet(SubSet);
                            if (incNotes)
                            {
                                ws.UploadNotesOnly();
                            }
                        }
                    }
                    else if (incNotes)
                    {
                        ws.UploadNotesOnly();
                    }
                }

                if (WebSiteUpload.CancelUpload)
                {
                    statuslog("Upload Cancelled");
                    UtilityFunctions.ClearUploadRunning(strDSN);
                    return;
                }

                // UploadEnd and RunPostLoad finish the data stage, and the mark is cleared at the
                // end of this block, before any images are sent.
                ws.UploadEnd();

                if (WebSiteUpload.CancelUpload)
                {
                    statuslog("Upload Cancelled");
                    UtilityFunctions.ClearUploadRunning(strDSN);
                    return;
                }

                Logger.Info("PostLoad" + logMessage);
                ws.RunPostLoad();
                if (WebSiteUpload.CancelUpload)
                {
                    statuslog("Upload Cancelled");
                    UtilityFunctions.ClearUploadRunning(strDSN);
                    return;
                }
                UtilityFunctions.ClearUploadRunning(strDSN);
            }
            // Images follow the data stage with no cancellation check here, and any other value of
            // incImages sends none.
            switch(incImages)
            {
                case 1:
                    Logger.Info("Images " + logMessage);
                    ws.SendImages();
                    break;
                case 2:
                    Logger.Info("All Images " + logMessage);
                    ws.SendAllImages();
                    break;
            }

            Logger.Info("Completed" + logMessage);
            // The Completed text comes from the resource manager, so it appears in the current UI
            // culture.
            status(LocRM.GetString("Completed"));
        }

        //perform download all
        public bool DownloadAll()
        {
            // Starts DownloadAllTask the same way the upload methods start UploadData;
            // JobComplete's 'Download All' message clears the download mark afterwards.
            if (dataTask != null)
            {
                return false;
            }

            informjobstart("Download All");
            WebSiteUpload.CancelUpload = false;
            dataTask = new Task((obj) => { DownloadAllTask(); JobComplete("Download All"); }, "ALL");
            dataTask.Start();

            return true;
        }

        public void DownloadAllTask()
        {
                    // perform updates from website
            statuslog("Download ALL Started");
            // Mode 1 refuses to run while the database is marked as downloading.
            if (!InitSystem(1))
            {
                return;
            }
            if (WebSiteUpload.CancelUpload)
            {
                statuslog("Download ALL Cancelled");
                return;
            }
            // set download running
            UtilityFunctions.IsDownloadRunning(PSGlobals.DSN, sessionGuid);
           

            // create web download routines
            var ws = new WebSiteDownLoad(strDSN)
            {
                blnUseCompression = blnUseCompression,
                NormalisedCallsEnabled = NormalisedCallsEnabled,
                strOrderFolder = strOrderFolder,
                strWebSiteKey = strWebSiteKey,
                strCompanyLetter = PSGlobals.CompanyLetter,
                LocRM = LocRM,
                ws_DataUpLoad = ws_DataUpLoad
            };

            // RunCheckDBProcedure and RunDownloadStartProcedure run before anything is fetched,
            // and RunDownloadEndProcedure and SetEndMessage run only after every stage; a
            // cancelled run returns without the end procedure.
            ws.updatestatus += status;
            ws.RunCheckDBProcedure();

            ws.RunDownloadStartProcedure();

        
            // This call is repeated before each stage below, and its result is never checked, so
            // it does not stop the download.
            UtilityFunctions.IsDownloadRunning(PSGlobals.DSN, sessionGuid);

            // get list of generic calls
            var lstGenericCalls = ws.GetListOfGenericCalls();

            // The list of generic tables is fetched early but used last, after all the fixed
            // stages.
            if (WebSiteUpload.CancelUpload)
            {
                statuslog("Download ALL Cancelled");
                return;
            }

            // start downloads
            // passwords
            UtilityFunctions.IsDownloadRunning(PSGlobals.DSN, sessionGuid);
            // The fixed stages run in this order: passwords, changes, orders, events, call logs
            // and rep logs. A cancellation check follows each one except rep logs, whose check
            // comes in the next stage that runs or before the generic tables.
            ws.GetPass();
            if (WebSiteUpload.CancelUpload)
            {
                statuslog("Download ALL Cancelled");
                return;
            }

            // changes
            UtilityFunctions.IsDownloadRunning(PSGlobals.DSN, sessionGuid);
            ws.GetChanges();
            if (WebSiteUpload.CancelUpload)
            {
                statuslog("Download ALL Cancelled");
                return;
            }

            // orders
            UtilityFunctions.IsDownloadRunning(PSGlobals.DSN, sessionGuid);
            ws.GetOrders();
            if (WebSiteUpload.CancelUpload)
            {
                statuslog("Download ALL Cancelled");
                return;
            }

            // events
            UtilityFunctions.IsDownloadRunning(PSGlobals.DSN, sessionGuid);
            ws.GetEvents();
            if (WebSiteUpload.CancelUpload)
            {
                statuslog("Download ALL Cancelled");
                return;
            }

            // log calls
            UtilityFunctions.IsDownloadRunning(PSGlobals.DSN, sessionGuid);
            ws.GetCallLogs();
            if (WebSiteUpload.CancelUpload)
            {
                statuslog("Download ALL Cancelled");
                return;
            }

            // rep logs
            UtilityFunctions.IsDownloadRunning(PSGlobals.DSN, sessionGuid);
            ws.GetRepLogs();

            // rep notes
            if (blnRepNotesSyncEnabled)
            {
                // Rep notes, shop sales and van stock transactions run only when their flag is on;
                // those flags come from setting WSN3 and from the licence modules.
                if (WebSiteUpload.CancelUpload)
                {
                    statuslog("Download ALL Cancelled");
                    return;
                }
                UtilityFunctions.IsDownloadRunning(PSGlobals.DSN, sessionGuid);
                ws.GetNotes(false);
            }

            // shop sales
            if (blnFranchiseEnabled)
            {
                if (WebSiteUpload.CancelUpload)
                {
                    statuslog("Download ALL Cancelled");
                    return;
                }
                UtilityFunctions.IsDownloadRunning(PSGlobals.DSN, sessionGuid);
                ws.GetShopSales();
            }

            // van sales
            if (blnVanSalesEnabled)
            {
                if (WebSiteUpload.CancelUpload)
                {
                    statuslog("Download ALL Cancelled");
                    return;
                }
                UtilityFunctions.IsDownloadRunning(PSGlobals.DSN, sessionGuid);
                ws.GetStockTransactions();
            }

            // A null list skips the generic stage; entries equal to FAIL are skipped, and the rest
            // are fetched in list order.
            if (lstGenericCalls != null)
            {
                foreach (string strTableName in lstGenericCalls)
                {
                    if (strTableName != "FAIL")
                    {
                        UtilityFunctions.IsDownloadRunning(PSGlobals.DSN, sessionGuid);
                        ws.GetGenericData(strTableName);
                        if (WebSiteUpload.CancelUpload)
                        {
                            statuslog("Download ALL Cancelled");
                            return;
                        }
                    }
                }
            }
            if (WebSiteUpload.CancelUpload)
            {
                statuslog("Download ALL Cancelled");
                return;
            }

            // end
            UtilityFunctions.IsDownloadRunning(PSGlobals.DSN, sessionGuid);
            ws.RunDownloadEndProcedure();
            if (WebSiteUpload.CancelUpload)
            {
                statuslog("Download ALL Cancelled");
                return;
            }
         
            // SetEndMessage runs only when the whole run was not cancelled.
            ws.SetEndMessage();
            statuslog(LocRM.GetString("Completed"));
        }

        /// <summary>
        /// Runs on the caller's thread rather than as a job, so dataTask and JobComplete play no
        /// part; this method clears the download mark itself on each exit after InitSystem, and
        /// when InitSystem fails its own finally block clears it.
        /// </summary>
        public void ProcessFile(string procfile)
        {
            // perform updates from website
            statuslog("Processing File " + procfile);
            if (!InitSystem(1))
            {
                return;
            }

            if (WebSiteUpload.CancelUpload)
            {
                statuslog("Processing File " + procfile + " Cancelled");
                return;
            }
            // As in DownloadAllTask, the result of this call is not checked.
            UtilityFunctions.IsDownloadRunning(PSGlobals.DSN, sessionGuid);

            // create web dwnload routines
            var ws = new WebSiteDownLoad(strDSN)
                         {
                             blnUseCompression = blnUseCompression,
                             NormalisedCallsEnabled = NormalisedCallsEnabled,
                             strOrderFolder = strOrderFolder,
                             strWebSiteKey = strWebSiteKey,
                             strCompanyLetter = PSGlobals.CompanyLetter,
                             LocRM = LocRM,
                             ws_DataUpLoad = ws_DataUpLoad
                         };

            ws.updatestatus += status;
            UtilityFunctions.IsDownloadRunning(PSGlobals.DSN, sessionGuid);
            
            // The file is handed to WebSiteDownLoad to apply; the end procedure and the end
            // message follow only if no cancellation was requested.
            ws.ProcessFile(procfile);


            if (WebSiteUpload.CancelUpload)
            {
                UtilityFunctions.ClearDownload(strDSN);
                statuslog("Processing File " + procfile + " Cancelled");
                return;
            }
            // end
            ws.RunDownloadEndProcedure();
            if (WebSiteUpload.CancelUpload)
            {
                UtilityFunctions.ClearDownload(strDSN);
                statuslog("Processing File " + procfile + " Cancelled");
                return;
            }

            ws.SetEndMessage();
            UtilityFunctions.ClearDownload(strDSN);
            statuslog("Processing File " + procfile + " Completed");
        }

        #endregion

    }
}
