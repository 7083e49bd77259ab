/*
 * Starts the program and decides between an unattended run and the interactive main form. It reads
 * the command-line options first, then works through a fixed chain of checks: system database,
 * company letter, services folder, company database, stored identity, web service settings,
 * version, control server link and licence key. In unattended mode without /BW a failed check
 * usually ends the program, while interactive runs and /BW open a setup dialog instead. Logging is
 * added in stages to one NLog configuration: a console target in unattended mode, an error mail
 * target, and a daily file once the services folder is known. A single WebSiteControl is kept in a
 * static field, created on first use by prepareControl and reused by every unattended job.
 */
using System;
using System.Net;
using TalveRa.JalbeTec.Classes;
using System.Windows.Forms;
using System.IO;
using System.Xml;
using Exponential.Shared.Utility;
using System.Diagnostics;
using System.Threading;
using System.Runtime.InteropServices;


namespace TalveRa.JalbeTec
{
	static class Program
	{
        /// <summary>
        /// Show-state codes passed to the native ShowWindow call to hide or reveal the console
        /// window.
        /// </summary>
        const int SW_HIDE = 0;
        const int SW_SHOW = 5;
        /// <summary>
        /// Created before any NLog configuration exists, which is why every later change to the
        /// configuration is followed by ReconfigExistingLoggers so this logger picks it up.
        /// </summary>
        static NLog.Logger Logger = NLog.LogManager.GetCurrentClassLogger();

        /// <summary>
        /// Shared by Main and prepareControl, and null until prepareControl runs; Main clears it
        /// again before opening the main form.
        /// </summary>
        static WebSiteControl wscontrol;

        /// <summary>
        /// Hides the console window that belongs to this process, so an interactive start shows
        /// only the splash and the forms.
        /// </summary>
        public static void HideConsoleWindow()
        {
            NativeMethods.ShowWindow(NativeMethods.GetConsoleWindow(), SW_HIDE);
        }

        /// <summary>
        /// Shows the console for option help and unattended runs: if the process has no console
        /// window, a new console is allocated; otherwise the existing one is made visible.
        /// </summary>
        public static void ShowConsoleWindow()
        {
            var handle = NativeMethods.GetConsoleWindow();

            if (handle == IntPtr.Zero)
            {
                NativeMethods.AllocConsole();
            }
            else
            {
                NativeMethods.ShowWindow(handle, SW_SHOW);
            }
        }

        /// <summary>
        /// The main entry point for the application.
        /// </summary>
        [STAThread]
		static void Main(string[] args)
		{
            // Option flags filled by the argument loop; their defaults give an interactive start
            // with version checking, preload and the default TLS setting.
            bool blNoCheck = false;
            bool blDocuments = false;
            bool blAuto = false;
            // Upload mode: 0 none, 1 full (/UPLOAD), 2 mini (/MINI), 3 one group (/GROUP), 4 one
            // table (/TABLE); a later option on the command line overrides an earlier one.
            int iSend = 0;
            // Holds the group or table name for iSend 3 or 4.
            string group="";
            bool blGetOrders = false;
            // File named by /PROCESSFILE; a non-empty value makes the unattended run process that
            // file.
            string strDebugOptions = "";
            bool blPopUp = false;
            bool blNoPreload = false;
            bool blTrace = false;
            bool blNoSecurityDefault = false;

            JalbeTecUpdateDetails UpdateDetails = null;

            // The UI culture keeps the machine's own culture, while formatting and parsing on this
            // thread are fixed to en-GB so dates and numbers read the same way on every machine.
            Thread.CurrentThread.CurrentUICulture = Thread.CurrentThread.CurrentCulture;
            Thread.CurrentThread.CurrentCulture = new System.Globalization.CultureInfo("en-GB");

            string TheVersion = System.Reflection.Assembly.GetExecutingAssembly().GetName().Version.ToString ();

            // Options are matched without regard to case. Only the first ':' splits, so
            // "/GROUP:Stock:A" gives the value "Stock:A". Options that are not recognised are
            // ignored without any message.
            foreach (string Parameter in args)
			{
				// An option given without ':' reads as an empty value.
				string[] Split = (Parameter.Contains(":") ? Parameter : Parameter + ":").Split (new char[1]{':'}, 2);

				switch (Split[0].ToUpper())
				{
                    // Prints the option list to a console and returns before any setup, database
                    // or network work happens.
                    case "/?":
                        ShowConsoleWindow();
                        Console.WriteLine("");
                        Console.WriteLine("Command line options:");
                        Console.WriteLine("/A:x         Set App Folder");
                        Console.WriteLine("/D:x         Select Company letter x");
                        Console.WriteLine("/UPLOAD      Send data to web portal");
                        Console.WriteLine("/GROUP:x     Send data from group x to web portal");
                        Console.WriteLine("/TABLE:x     Send data from table x to web portal");
                        Console.WriteLine("/DOWNLOAD    Download data from the web portal");
                        Console.WriteLine("/IMAGE       Refresh images to the web portal");
                        Console.WriteLine("/MINI        Perform the mini/quick upload");
                        Console.WriteLine("/NC          No Version Check");
                        Console.WriteLine("/NP          No Preload");
                        Console.WriteLine("/BW          Show Batch File Warnings as pop ups");
                        Console.WriteLine("/NoSecDefault          No default network security setting");
                        System.Windows.Forms.Application.Exit();
                        return;

                    // Sets the company letter, which lets the startup skip the company picker
                    // dialog.
                    case "/D":
						PSGlobals.CompanyLetter = Split [1].Trim();
						break;

					// A blank value leaves the application settings as they are.
					case "/A":
						if (Split [1].Trim() != "") PSGlobals.InitAppSettings (Split [1].Trim());
						break;

                    case "/NP":
                        blNoPreload = true;
                        break;

                    case "/NOSECDEFAULT":
                        blNoSecurityDefault = true;
                        break;

                    case "/NC":
						blNoCheck = true;
						break;

                    case "/BW":
                        blPopUp = true;
                        break;

                    case "/TRACE":
                        blTrace = true;
                        break;

                    // Any job option also sets blAuto, which switches the whole start into
                    // unattended mode.
                    case "/IMAGE":
                    case "/IMAGES":
                        blDocuments = true;
						blAuto = true;
						break;

                    case "/UPLOAD":
                    case "/SEND":
						iSend = 1;
						blAuto = true;
						break;

                    case "/QUICK":
                    case "/MINI":
						iSend = 2;
						// Opens a console at this point only when no earlier option has already
						// switched to unattended mode.
						if (!blAuto)
						{
							ShowConsoleWindow ();  // Show Debug by default if parameters are set
						}
						blAuto = true;
						break;

                    case "/GROUP":
						iSend = 3;
						group = Split [1];
						blAuto = true;
						break;

                    case "/TABLE":
						iSend = 4;
						group = Split [1];
						blAuto = true;
						break;

                    case "/GETORDERS":
                    case "/GET":
                    case "/DOWNLOAD":
                        blGetOrders = true;
						blAuto = true;
						break;

                    case "/PROCESSFILE":
                        strDebugOptions = Split[1];
						blAuto = true;
                        break;
				} //End Switch
			} // End Paramater Read

            // One shared configuration that receives more targets as startup goes on; at this
            // point it has no rules at all.
            var config = new NLog.Config.LoggingConfiguration();
            NLog.LogManager.Configuration = config;

            // In interactive mode the console is hidden and the splash screen is shown. In
            // unattended mode log messages go to a coloured console at Info level, or at Trace
            // level when /TRACE is given.
            if (!blAuto)
            {
                HideConsoleWindow();  // Hide debug Console by Default
                Application.EnableVisualStyles();
                Application.SetCompatibleTextRenderingDefault(false);
                Splash.ShowSplashScreen();
            } else {
                ShowConsoleWindow();
                var consoletarget = new NLog.Targets.ColoredConsoleTarget("logconsole") { Layout = "${message} ${exception:format=tostring}" };
                config.AddRule(blTrace ? NLog.LogLevel.Trace : NLog.LogLevel.Info, NLog.LogLevel.Fatal, consoletarget, "*");
                NLog.LogManager.ReconfigExistingLoggers();

                Logger.Info("TalveRa - CM Web Shop Link v" + TheVersion);
                Logger.Info(string.Format("Copyright (c) Contoso Software Ltd 2011-{0}", DateTime.Today.Year));
            }

            if (!blNoSecurityDefault)
            {
                ServicePointManager.SecurityProtocol = SecurityProtocolType.Tls
                          | SecurityProtocolType.Tls11
                          | SecurityProtocolType.Tls12;
            }
            Logger.Info("Program Started v" + TheVersion + " " + (blAuto ? "Auto" : "Interactive"));

            if (!blAuto)  Splash.StatusUpdate ( CMPublishWeb.LoadingSystemDSN);
            Logger.Trace (CMPublishWeb.LoadingSystemDSN);
			// The system DSN is the first setting needed; the logon check, the licence key and the
			// company names all read through it.
			PSGlobals.LoadSystemDsn ();

            if (string.IsNullOrEmpty(PSGlobals.SystemDSN))
            {
                Logger.Warn("No System DSN");
                // A missing setting ends an unattended run unless /BW is given; otherwise the
                // setup dialog opens and the DSN is checked again after it closes.
                if (blAuto && !blPopUp)
                {
                    Application.Exit();
                    return;
                }
                else
                {
                    RunSystemDSNSetup();
                    if (string.IsNullOrEmpty(PSGlobals.SystemDSN))
                    {
                        Application.Exit();
                        return;
                    }
                }
            }

            Splash.StatusUpdate (CMPublishWeb.CheckingSystemConnection);
            Logger.Trace (CMPublishWeb.CheckingSystemConnection);
            // If the logon fails, an unattended run exits here even when /BW is given. In
            // interactive mode the setup dialog opens and the program then exits, so the new
            // settings only take effect on the next start.
            if (!UtilityFunctions.CheckSystemLogon(PSGlobals.SystemDSN) )
            {
                Logger.Warn("System DSN Failed");
                if (blAuto)
                {
                    Application.Exit();
                    return;
                }
                else
                {
                    RunSystemDSNSetup();
                    Application.Exit();
                    return;
                }
            }

            UtilityFunctions.CheckSystemCompanyTable(PSGlobals.SystemDSN);
            UtilityFunctions.CheckSystemDrawing(PSGlobals.SystemDSN);

            // Added here because the mail subject needs company names read through the system DSN,
            // which was only checked just above.
            addSMTPLogging(config);

            Splash.StatusUpdate (CMPublishWeb.CheckingCompanyLetter);
            Logger.Trace (CMPublishWeb.CheckingCompanyLetter);
			// With no /D option the user picks a company, and the splash is hidden while the
			// picker is shown. Cancelling closes the splash and ends the program.
			if (string.IsNullOrEmpty(PSGlobals.CompanyLetter))
            {

                Logger.Info("Loading No Company Letter");
                if (blAuto && !blPopUp)
                {
                    Application.Exit();
                    return;
                }
                else
                {
                    dlgPickCompany frm = new dlgPickCompany();
                    Splash.HideForm();
                    if (frm.ShowDialog() == DialogResult.Cancel) {
                        Splash.CloseForm();
                        Application.Exit();
                        return;
                    }
                    Splash.UnHideForm();
                    PSGlobals.CompanyLetter = frm.strSelLetter;
                    frm.Dispose();
                }
            }

            Splash.StatusUpdate ( CMPublishWeb.CompanyEstablished + " " + PSGlobals.CompanyLetter);
            Logger.Trace ( CMPublishWeb.CompanyEstablished + " " + PSGlobals.CompanyLetter);
            // Both a failed load and an empty path count as missing. After the setup dialog the
            // path is loaded again, and the start continues only if the path is now non-empty.
            if (PSGlobals.LoadInternetServicesPath(PSGlobals.CompanyLetter) == false || string.IsNullOrEmpty(PSGlobals.InternetServices))
            {
                Logger.Info(CMPublishWeb.NoInternetServices);
                if (blAuto && !blPopUp)
                {
                    Application.Exit();
                    return;
                }
                else
                {
                    RunISSetup();
                    PSGlobals.LoadInternetServicesPath(PSGlobals.CompanyLetter);
                    if (string.IsNullOrEmpty(PSGlobals.InternetServices))
                    {
                        Application.Exit();
                        return;
                    }
                }
            }

            Splash.StatusUpdate ( CMPublishWeb.SettingLogFile);

            // The file log can only be created once the services folder is known. It writes one
            // file per day inside that folder, keeps up to 14 archive files, and does not keep the
            // file open between writes.
            var logfile = new NLog.Targets.FileTarget("logfile") {
                FileName = Path.Combine (PSGlobals.InternetServices, "WebShopLog${shortdate}.log"),
                MaxArchiveFiles = 14,
                KeepFileOpen = false
            };
            logfile.Layout = "${longdate} ${level:uppercase=false} ${message} ${exception:format=tostring}";

            config.AddRule(blTrace ? NLog.LogLevel.Trace : NLog.LogLevel.Info, NLog.LogLevel.Fatal, logfile, "*");
            NLog.LogManager.ReconfigExistingLoggers();


            Splash.StatusUpdate ( CMPublishWeb.LoadingCompanyDSN);
            Logger.Trace (CMPublishWeb.LoadingCompanyDSN);
			// A missing or failing company DSN opens its setup dialog in interactive mode and then
			// always exits, so the next start picks up the changed settings.
			PSGlobals.LoadDsn (PSGlobals.CompanyLetter);
			if (string.IsNullOrEmpty(PSGlobals.DSN))
            {
                Logger.Warn("No Company DSN");
                if (blAuto && !blPopUp) 
                {
                    Application.Exit();
					return;
				} else {
                    RunDSNSetup();
                    Splash.CloseForm();
                    Application.Exit();
					return;
				}
			}

            Splash.StatusUpdate ( CMPublishWeb.CheckingCompanyDatabase);
            Logger.Trace(CMPublishWeb.CheckingCompanyDatabase);
            if (UtilityFunctions.CheckLogon(PSGlobals.DSN) == false)
            {
                Logger.Warn("Company DSN Failed");
                if (blAuto && !blPopUp)
                {
                    Logger.Error("Company Database Logon Failed");
                    Application.Exit();
                    return;
                }
                else
                {
                    RunDSNSetup();
                    Splash.CloseForm();
                    Application.Exit();
                    return;
                }
            }

            // Runs only when the system company flag is set; this step takes both the company
            // letter and the DSN.
            if (UtilityFunctions.SystemCompany) UtilityFunctions.CheckCompanyCopy( PSGlobals.CompanyLetter, PSGlobals.DSN);

            // Ties the company database to this letter and database. The stored "WSN7" value must
            // equal letter + "-" + database compared without case, for example "B-Sales" for
            // letter B and database Sales. If nothing is stored yet, the pair and a new GUID are
            // saved. A mismatch ends an unattended run; interactively it opens the web service
            // dialog and checks again, looping until the values match or the dialog is not closed
            // with OK.
            while (true)
            {
                string ds = UtilityFunctions.ReadSettings(PSGlobals.DSN, "WSN7");
                string ds2 = PSGlobals.CompanyLetter + "-" + PSGlobals.Database;
                if (string.IsNullOrEmpty(ds))
                {
                    UtilityFunctions.SaveSetting(PSGlobals.DSN, "WSN7", ds2);
                    PSGlobals.DatabaseGUID = Guid.NewGuid().ToString();
                    UtilityFunctions.SaveSetting(PSGlobals.DSN, "GUID", PSGlobals.DatabaseGUID);
                    break;
                }
                if (string.Compare(ds, ds2, StringComparison.InvariantCultureIgnoreCase) == 0)
                    break;

                if (blAuto && !blPopUp)
                {
                    Logger.Error(CMPublishWeb.ConsistancyError);
                    Application.Exit();
                    return;
                }

                Logger.Warn(CMPublishWeb.ConsistancyError);
                if (RunWebServiceSetup() != DialogResult.OK)
                {
                    Splash.CloseForm();
                    Application.Exit();
                    return;
                }
            }

            // Reads the database GUID back, which also picks up the one just saved on a first run.
            // A missing GUID is created and stored.
            PSGlobals.DatabaseGUID = UtilityFunctions.ReadSettings(PSGlobals.DSN, "GUID");
            if (string.IsNullOrEmpty(PSGlobals.DatabaseGUID))
            {
                PSGlobals.DatabaseGUID = Guid.NewGuid().ToString();
                UtilityFunctions.SaveSetting(PSGlobals.DSN, "GUID", PSGlobals.DatabaseGUID);
            }

			Splash.StatusUpdate ( CMPublishWeb.LoadingWebService);
            Logger.Trace (CMPublishWeb.LoadingWebService);
			// In interactive mode the setup dialog opens, and the start goes on whatever the
			// dialog returns.
			if (string.IsNullOrEmpty(UtilityFunctions.LoadWebService(PSGlobals.DSN)))
			{
                Logger.Warn("No Web Service Path");
                if (blAuto && !blPopUp)
                {
                    Application.Exit();
					return;
				}
				else
				{
					RunWebServiceSetup ();
				}
			}

			Splash.StatusUpdate ( CMPublishWeb.LoadingWebServiceKey);
            Logger.Trace (CMPublishWeb.LoadingWebServiceKey);
			// A missing site key ends an unattended run with an error unless /BW is given;
			// otherwise the same web service dialog opens and the start goes on.
			if (string.IsNullOrEmpty(UtilityFunctions.LoadWebSiteKey (PSGlobals.DSN)))
			{
                if (blAuto && !blPopUp)
                {
                    Logger.Error("No Web Site Key set");
                    Application.Exit();
                    return;
                }

                Logger.Warn("No Web Site Key");
                RunWebServiceSetup ();
            }

            Logger.Trace ("Loading last version");
            // An empty stored version skips the whole version check.
            string LastVersion = UtilityFunctions.LoadLastVersion(PSGlobals.DSN);
            Logger.Trace("Last version " + LastVersion);
            if (LastVersion != "")
            {
                int cv = CompareVersions (LastVersion, TheVersion);
                if (cv == 1)
                {
                    Logger.Trace("Saving last version");
                    UtilityFunctions.SaveLastVersion(PSGlobals.DSN, TheVersion);
                }

                // When the running build is not older than the stored one, the latest published
                // version is fetched. Comparing the published version with the running one gives
                // -1 when the running build is older, and then that published version becomes the
                // one the user is asked to upgrade to.
                if (cv >= 0 )
                {
                    UpdateDetails = JalbeTec.GetLatestJalbeTecURL();
                    if (UpdateDetails != null) cv = CompareVersions(UpdateDetails.ProductVersion, TheVersion);
                    if (cv == -1)
                    {
                        Logger.Trace("New Version Available " + UpdateDetails.ProductVersion);
                        LastVersion = UpdateDetails.ProductVersion;
                    }
                }

                // Offers an upgrade only in interactive runs without /NC. If the stored version
                // was newer than the running one, cv is already -1 and no details were fetched
                // yet, so ??= fetches them here. If no details come back, no upgrade is offered.
                if (cv < 0 && !blNoCheck && !blAuto && (UpdateDetails ??= JalbeTec.GetLatestJalbeTecURL()) != null)
                {
                    // Ends the program unless a choice below clears this flag. Cancel, the default
                    // button, keeps it set. With /BW no box is shown and the program exits.
                    bool bexit = true;
                    Splash.StatusUpdate(string.Format(CMPublishWeb.Program_Main_Program_Version_Error___Please_Upgrade_to__0_, LastVersion));
                    Logger.Info(CMPublishWeb.JalbeTecOutofDate + " " + UpdateDetails.ProductVersion + " " + UpdateDetails.URL);
                    if (!blPopUp)
                    {
                        DialogResult ModelDialogResult = MessageBox.Show(string.Format(CMPublishWeb.Program_Main_Program_Version_Error___Please_Upgrade_to__0_, UpdateDetails.ProductVersion), "CM Web Link Upgrade", MessageBoxButtons.YesNoCancel, MessageBoxIcon.Warning, MessageBoxDefaultButton.Button3);
                        if (ModelDialogResult == DialogResult.Yes)
                        {
                            // Uses the server's file name, or builds "JalbeTecSetup" + version +
                            // ".exe". Only the name part is kept, so the installer is always saved
                            // in the services folder.
                            string strFileName = string.IsNullOrEmpty(UpdateDetails.ServerFileName) ? ("JalbeTecSetup" + UpdateDetails.ProductVersion + ".exe") : UpdateDetails.ServerFileName;
                            string strURL = UpdateDetails.URL;
                            try
                            {
                                string dpath = Path.Combine(PSGlobals.InternetServices, Path.GetFileName(strFileName));
                                WebClient webClient = new WebClient();
                                // An old copy is deleted first so that the File.Exists check after
                                // the download only finds a file from this download.
                                if (File.Exists(dpath)) File.Delete(dpath);
                                Splash.StatusUpdate("Downloading latest verion");
                                webClient.DownloadFile(strURL, dpath);
                                if (File.Exists(dpath))
                                {
                                    // Starts the downloaded installer and ends this program so the
                                    // installer can run.
                                    Process p = new Process();
                                    p.StartInfo.FileName = dpath;
                                    p.Start();
                                    Application.Exit();
                                    return;
                                }
                                else
                                {
                                    MessageBox.Show("Unable to download new version", "CM Web Link Upgrade", MessageBoxButtons.OK, MessageBoxIcon.Hand);
                                    bexit = false;
                                }
                            }
                            catch
                            {
                                // A download that fails is told as a missing file is, and the
                                // start goes on.
                                if (!File.Exists(Path.Combine(PSGlobals.InternetServices, Path.GetFileName(strFileName))))
                                {
                                    MessageBox.Show("Unable to download new version", "CM Web Link Upgrade", MessageBoxButtons.OK, MessageBoxIcon.Hand);
                                    bexit = false;
                                }
                            }
                        }
                        // Choosing No skips the upgrade and the start continues with the current
                        // build.
                        if (ModelDialogResult == DialogResult.No)
                        {
                            bexit = false;
                        }
                    }

                    if (bexit)
                    {
                        Application.Exit();
                        return;
                    }
                }
				
			}

            Logger.Trace("Loading Password Encryption");
			// Stored in the global settings so later code can see whether stored passwords are
			// encrypted.
			PSGlobals.PasswordEncrypt = UtilityFunctions.LoadPasswordEncryption (PSGlobals.DSN);
            if (PSGlobals.PasswordEncrypt) Logger.Info("Password Encryption On");

			Splash.StatusUpdate ( CMPublishWeb.LinkingtoControlServer);
            Logger.Trace (CMPublishWeb.LinkingtoControlServer);
			bool bexitvalue = false;
			// Creates the shared control object and sends its status text to the splash screen.
			prepareControl ();
            wscontrol.trace = blTrace;
			wscontrol.updatestatus += Splash.StatusUpdate;
            Logger.Trace(CMPublishWeb.LinkingtoControlServer);
			// If the link fails in interactive mode, the web service dialog opens and the program
			// exits. An unattended run goes on so the licence check still happens, then exits
			// after clearing its flags below.
			if (!wscontrol.LinkToControl ())
			{
				Logger.Info("Unable to link to control");
				bexitvalue = true;
				if (!blAuto) {
				    RunWebServiceSetup ();
				    Application.Exit ();
				    return;
				}
			}

			Splash.StatusUpdate (CMPublishWeb.Checkinglicense);
            Logger.Trace (CMPublishWeb.Checkinglicense);
			// The licence key is read through the system DSN, decrypted and checked with the "WEB"
			// argument. Any failure ends the program; interactively the licence dialog opens
			// first.
			if (!LicenceKey.IsSerialNumberValid (Crypto.StringDecrypt (UtilityFunctions.LoadLicenseKey (PSGlobals.SystemDSN)), "WEB")) {
				if (blAuto && !blPopUp) {
					Logger.Error ("No Valid License Key");
					Application.Exit ();
					return;
				} else {
					Logger.Warn ("No License Key");
					RunLicenseSetup ();
					Application.Exit ();
					return;
				}
			}

            Logger.Trace("Loading Answer Images Path");
            PSGlobals.LoadAnswerImagesPath(PSGlobals.CompanyLetter);

            // Unattended jobs run one after another in this fixed order: process file, download,
            // one upload mode, then images. Each one calls prepareControl, which reuses the
            // existing object, and applies the /NP setting before it starts.
            if (blAuto)
            {
                Logger.Trace("Running Automatic");

                // After a failed control link, the download and upload-running markers are cleared
                // so they are not left set, and no jobs run.
                if (bexitvalue)
                {
                    UtilityFunctions.ClearDownload (PSGlobals.DSN);
                    UtilityFunctions.ClearUploadRunning (PSGlobals.DSN);
                    Application.Exit ();
                    return;
                }

                Logger.Warn("Auto Flags Set for " + (iSend > 0 ? "Upload " : "") + " " + (blGetOrders ? "Download" : "") + " " + (blDocuments ? "Images" : ""));



                if (strDebugOptions != "")
                {
                    Logger.Info("Processing File " + strDebugOptions);
                    prepareControl();
                    wscontrol.PreLoadDisabled = blNoPreload;
                    wscontrol.ProcessFile(strDebugOptions);
                    Logger.Info("Completed Processing File " + strDebugOptions);
                }

                if (blGetOrders)
                {
                    Logger.Info("Running Auto Download");
                    prepareControl();
                    wscontrol.PreLoadDisabled = blNoPreload;
                    wscontrol.DownloadAllTask();
                    Logger.Info("Completed Auto Download");
                }

                switch (iSend)
                {
                    case 1:
                        Logger.Info("Running Auto Upload");
                        prepareControl();
                        wscontrol.PreLoadDisabled = blNoPreload;
                        wscontrol.UploadData ("ALL", 1, true, false);
                        Logger.Info("Completed Auto Upload");
                        break;

                    case 2:
                        Logger.Info("Running Auto Upload Mini");
                        prepareControl();
                        wscontrol.PreLoadDisabled = blNoPreload;
                        wscontrol.UploadData ("MINI", 1, true, false);
                        Logger.Info("Completed Auto Upload Mini");
                        break;

                    case 3:
                        // An empty group or table name, as in "/GROUP" with no value, skips the
                        // upload without any message.
                        if (group != "")
                        {
                            Logger.Info("Running Auto Upload group " + group);
                            prepareControl ();
                            wscontrol.PreLoadDisabled = blNoPreload;
                            wscontrol.UploadData (group, 0, false, false);
                            Logger.Info("Completed Auto Upload Mini");
                        }
                        break;

                    case 4:
                        if (group != "")
                        {
                            Logger.Info("Running Auto Upload Table " + group);
                            prepareControl();
                            wscontrol.PreLoadDisabled = blNoPreload;
                            wscontrol.UploadData(group, 0, false, true);
                            Logger.Info("Completed Auto Upload Mini");
                        }
                        break;
                }

                if (blDocuments)
                {
                    Logger.Info("Running Auto Images Upload");
                    prepareControl ();
                    wscontrol.PreLoadDisabled = blNoPreload;
                    wscontrol.UploadData ("", 1, false, false);
                    Logger.Info("Completed Auto Images Upload");
                }


                // Clears the download and upload-running markers after all jobs, so the next run
                // is not blocked by them.
                UtilityFunctions.ClearDownload (PSGlobals.DSN);
                UtilityFunctions.ClearUploadRunning(PSGlobals.DSN);

                Logger.Info("Program Closed");
                Application.Exit();
                return;
            }

            Splash.StatusUpdate ( CMPublishWeb.LoadingMainForm);
            // Drops the control object used by the startup checks before the main form opens.
            wscontrol = null;
            Splash.CloseForm();
            try
            {
                // Any exception that escapes the main form is logged as Fatal, which reaches the
                // file target and the error mail target.
                Application.Run(new frmMain());
            }
            catch (Exception ex)
            {
                Logger.Fatal(ex, "Main form");
            }
        }

        /// <summary>
        /// Adds a mail target for Error and Fatal messages. Settings come from the "SMTP Settings"
        /// connection node if it names a server; otherwise built-in defaults are used together with
        /// the global SMTP password. The mail is sent through an asynchronous wrapper so logging
        /// calls do not wait for the send.
        /// </summary>
        private static void addSMTPLogging(NLog.Config.LoggingConfiguration config)
        {
            //Allow SMTP Logging on Errors
            string SMTPServer = null;
            Int32 SMTPPort = 25;
            string SMTPUser = null;
            string SMTPPass = null;
            string SMTPFrom = null;
            string SMTPTo = null;
            string SMTPSubject = null;
            bool SMTPSecure = false;

            // For company C the subject suffix becomes "name of C/name of A". For company A it is
            // just A's name.
            string SystemCompanyName = Crypto.StringDecrypt(UtilityFunctions.LoadSystemTable(PSGlobals.SystemDSN, "C", "COMPANYNAME", PSGlobals.CompanyLetter));

            if (PSGlobals.CompanyLetter != "A")
            {
                SystemCompanyName += "/" + Crypto.StringDecrypt(UtilityFunctions.LoadSystemTable(PSGlobals.SystemDSN, "C", "COMPANYNAME", "A"));
            }
            // If SMTP Server is set

            XmlNode SMTPSettings = PSGlobals.appSettings.GetConnection("@", "SMTP Settings");
            if (SMTPSettings != null && SMTPSettings.Attributes != null )
            {
                SMTPServer = SMTPSettings.Attributes["Server"]?.Value ?? "";
                // A missing Port attribute gives 25. A value that is not a number makes TryParse
                // give 0, and 0 is then replaced by 25.
                int.TryParse(SMTPSettings.Attributes["Port"]?.Value ?? "25", out SMTPPort);
                if (SMTPPort == 0) SMTPPort = 25;
                SMTPUser = SMTPSettings.Attributes["User"]?.Value ?? "";
                 // EncPassword is decrypted and used when present; otherwise the plain Password
                 // attribute is used.
                 SMTPPass = SMTPSettings.Attributes["EncPassword"] != null ? Crypto.StringDecrypt(SMTPSettings.Attributes["EncPassword"]?.Value ?? "") : (SMTPSettings.Attributes["Password"]?.Value ?? "");
                SMTPFrom = SMTPSettings.Attributes["From"]?.Value ?? "";
                SMTPTo = SMTPSettings.Attributes["To"]?.Value ?? "";
                SMTPSubject = string.IsNullOrEmpty(SMTPSettings.Attributes["Subject"]?.Value) ? null : SMTPSettings.Attributes["Subject"].Value + " " + SystemCompanyName;
                // Only an exact "Y" turns on SSL.
                SMTPSecure = SMTPSettings.Attributes["Secure"]?.Value=="Y";
            }

            // The defaults replace server, port, credentials, addresses and SSL, but not a Subject
            // read from the settings node.
            if (string.IsNullOrEmpty(SMTPServer))
            {
                SMTPServer = "smtp.office365.com";
                SMTPPort = 587;
                SMTPUser = "webservices@mailer.example";
                SMTPPass = PSGlobals.SMTPPassword;
                SMTPFrom = "webservices@mailer.example";
                SMTPTo = "weberrors@mailer.example";
				SMTPSecure = true;
            }


            if (string.IsNullOrEmpty(SMTPSubject))
            {
                SMTPSubject = "CM Web Link Error Report " + SystemCompanyName;
            }

            var smtpmail = new NLog.Targets.MailTarget("logmail")
            {
                Header = "",
                Footer = "",
                Layout = "${longdate} ${logger}${newline} ${message}${newline} ${exception:format=tostring}${newline}",
                Html = true,
                AddNewLines = true,
                ReplaceNewlineWithBrTagInHtml = true,
                Subject = SMTPSubject,
                To = SMTPTo,
                From = SMTPFrom, 
                SmtpUserName = SMTPUser,
                SmtpPassword = SMTPPass,
                EnableSsl = SMTPSecure,
                SmtpServer = SMTPServer,
                SmtpPort = SMTPPort,
                SmtpAuthentication = NLog.Targets.SmtpAuthenticationMode.Basic
            };
            // Queues up to 1000 messages. When the queue is full, new messages are dropped, so
            // slow mail never holds up the program.
            var wrappedSmtp = new NLog.Targets.Wrappers.AsyncTargetWrapper(smtpmail, 1000, NLog.Targets.Wrappers.AsyncTargetWrapperOverflowAction.Discard);
            config.AddRule(NLog.LogLevel.Error, NLog.LogLevel.Fatal, wrappedSmtp, "*");
            NLog.LogManager.ReconfigExistingLoggers();

        }

		/// <summary>
		/// Creates the shared control once and attaches the job start and end handlers. Later calls
		/// return at once, so the handlers are never attached twice.
		/// </summary>
		private static void prepareControl()
		{
 			if (wscontrol != null) return;
			wscontrol = new WebSiteControl();
            wscontrol.jobstarted += informjobstarted;
            wscontrol.jobcompleted += informjobended;
		}

		/// <summary>
		/// Each setup dialog hides the splash while it is shown modally, shows the splash again
		/// afterwards and disposes the form. Callers then read the settings again themselves.
		/// </summary>
		private static void RunDSNSetup ()
		{
			dlgCompanyDSN frm = new dlgCompanyDSN (PSGlobals.CompanyLetter);
			frm.StartPosition = FormStartPosition.CenterScreen;
			Splash.HideForm();
			frm.ShowDialog ();
			Splash.UnHideForm();
			frm.Dispose ();
		}

		private static void RunISSetup ()
        {
			dlgInternetServices frm = new dlgInternetServices (PSGlobals.CompanyLetter);
			frm.StartPosition = FormStartPosition.CenterScreen;
			Splash.HideForm();
			frm.ShowDialog ();
			Splash.UnHideForm();
			frm.Dispose ();
		}

		private static void RunLicenseSetup ()
		{
			dlgLicenseKey frm = new dlgLicenseKey();
			frm.StartPosition = FormStartPosition.CenterScreen;
			Splash.HideForm();
			frm.ShowDialog ();
			Splash.UnHideForm();
			frm.Dispose ();
		}

		private static void RunSystemDSNSetup ()
		{
			dlgSystemDSN frm = new dlgSystemDSN();
			frm.StartPosition = FormStartPosition.CenterScreen;
			Splash.HideForm();
			frm.ShowDialog ();
			Splash.UnHideForm();
			frm.Dispose ();
		}

		/// <summary>
		/// Returns the dialog result so the identity check loop can tell OK from cancel.
		/// </summary>
		private static DialogResult RunWebServiceSetup ()
        {
			dlgWebService frm = new dlgWebService ( PSGlobals.CompanyLetter);
			frm.StartPosition = FormStartPosition.CenterScreen;
			Splash.HideForm();
			DialogResult result = frm.ShowDialog ();
			Splash.UnHideForm();
			frm.Dispose ();
			return result;
		}

		private static void AddMessage (string message)
		{
			Console.WriteLine (message);
		}

		/// <summary>
		/// Always logs a warning. An email is also sent when the message starts with "!!" or the
		/// area ends with "!!". Null inputs become empty strings, and any exception inside is
		/// caught and dropped so logging never fails the caller.
		/// </summary>
		private static void ErrorLogItOnly(string area, string message)
		{
            try
            {
                if (area == null) area = "";
                if (message == null) message = "";

                Logger.Warn(area + " " + message);

				if (!message.StartsWith ("!!") && !area.EndsWith ("!!"))  return;

                    SendEmail sendEmail;
                    sendEmail = new SendEmail();
                    sendEmail.SendEMailASync(area + " " + message);
            }
            catch (Exception)
            {
            }
        }


        /// <summary>
        /// Handlers attached in prepareControl that log each job the control object starts and
        /// finishes.
        /// </summary>
        private static void informjobended(string message)
        {
            Logger.Info("Job Completed " + message);
        }


        private static void informjobstarted(string message)
        {
            Logger.Info("Job Started " + message);
        }

	/// <summary>
	/// Compare newVersion to currentVersion - 1 if larger, 0 if equal, otherwise -1
	/// </summary>
	/// <param name="currentVersion"></param>
	/// <param name="newVersion"></param>
		static private int CompareVersions (string currentVersion, string newVersion)
		{
        string[] s1 = newVersion.Split('.');
        string[] s2 = currentVersion.Split('.');

        Int32 i1, i2;

        int ret = -1;

        int[] a1 = new int[4];
        int[] a2 = new int[4];

        for (int i = 0; i < 4; i++)
        {
          if (s1.Length > i)
          {
            i1 = 0;
            if (!Int32.TryParse(s1[i], out i1))
              ret = 1;
            a1[i] = i1;
          }

          if (s2.Length > i)
          {
            i2 = 0;
            if (!Int32.TryParse(s2[i], out i2))
              ret = 1;
            a2[i] = i2;
          }
        }

        if (a1[0] > a2[0]) ret = 1;
        if (a1[0] == a2[0])
        {
          if (a1[1] > a2[1]) ret = 1;
          if (a1[1] == a2[1])
          {
            if (a1[2] > a2[2]) ret = 1;
            if (a1[2] == a2[2])
            {
              if (a1[3] > a2[3]) ret = 1;
              if (a1[3] == a2[3]) ret = 0;
            }
          }
        }

        return ret;
      }
    }
}
