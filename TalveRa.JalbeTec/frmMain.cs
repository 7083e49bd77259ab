/*
 * Drives the main window. Most buttons and menu items first ask isBackgroundRunning whether a
 * WebSiteControl job is active; if none is, they either open a modal setup dialog or call
 * prepareControl and start an upload or download on the shared wscontrol instance. The control
 * reports back through three events that are wired once, in prepareControl. Their handlers,
 * AddMessage, informjobstarted and informjobended, write status lines and show or hide the cancel
 * button, moving onto the UI thread with Invoke when needed. Closing is refused while a job runs,
 * and after the form closes the application settings are committed.
 */
using System;
using System.Reflection;
using System.Windows.Forms;
using TalveRa.JalbeTec.Classes;
using NLog;

namespace TalveRa.JalbeTec
{
    public partial class frmMain
    {
        /// <summary>
        /// Holds the first frmMain built; the constructor sets it only while it is null, so later
        /// instances leave it unchanged.
        /// </summary>
        private static frmMain defaultInstance;
        /// <summary>
        /// Created lazily by prepareControl and then reused by every job start; the Dispose
        /// override in the designer part disposes it and sets it to null.
        /// </summary>
        private WebSiteControl wscontrol;
        /// <summary>
        /// Set by the first Activated event so the version logging and label text run once per
        /// form, not on every refocus.
        /// </summary>
        private bool blnLoaded;
        private readonly System.Resources.ResourceManager LocRM;
        /// <summary>
        /// NLog logger named after this class, shared by all instances.
        /// </summary>
        private static readonly NLog.Logger Logger = NLog.LogManager.GetCurrentClassLogger();

        /// <summary>
        /// Resets the static default instance so a closed form is not handed out again.
        /// </summary>
        private static void defaultInstance_FormClosed(object sender, FormClosedEventArgs e)
        {
            // When this form is closed, set the default instance to null.
            defaultInstance = null;
        }

        /// <summary>
        /// Sends a warning email with the given message
        /// </summary>
        /// <param name="Message">Text of the warning</param>
        private static void SendEMailWarning(string Message)
        {
            // Unlike the test-mail handler, no updatestatus subscription is made here, so any
            // progress from the send does not reach the status list.
            var objEmail = new SendEmail();
            objEmail.SendEMailASync(Message);
        }

        /// <summary>
        /// Lets AddMessage pass itself to Control.Invoke when called off the UI thread.
        /// </summary>
        private delegate void AddMessageCallback(string message);

        private void AddMessage(string message)
        {
            // Event callbacks from wscontrol may arrive on another thread; in that case the call
            // is re-sent through Invoke, which blocks the caller until the UI thread has run the
            // else branch.
            if (statuslist.InvokeRequired)
            {
                var d = new AddMessageCallback(AddMessage);
                Invoke(d, new object[] {message});
            }
            else
            {
                statuslist.Items.Add(message);
                // Selecting the newest item keeps the list scrolled to the latest message; the
                // Refresh calls repaint at once instead of waiting for the next paint cycle.
                statuslist.SelectedIndex = statuslist.Items.Count - 1;
                statuslist.Refresh();
                lblStatus.Text = message;
                lblStatus.Refresh();
            }
        }

        /// <summary>
        /// Shared by informjobstarted and informjobended, which both take one string and re-enter
        /// themselves through Invoke.
        /// </summary>
        private delegate void CompleteCallback(string message);

        private void informjobstarted(string message)
        {
            if (statuslist.InvokeRequired)
            {
                var d = new CompleteCallback(informjobstarted);
                Invoke(d, new object[] {message});
            }
            else
            {
                // A new job starts with an empty status list, so only its own messages are shown.
                statuslist.Items.Clear();
                cmdCancel.Visible = true;
                cmdCancel.Text = CMPublishWeb.frmMain_informjobstarted_Cancel_Transfer;
            }
        }

        private void informjobended(string message)
        {
            if (statuslist.InvokeRequired)
            {
                var d = new CompleteCallback(informjobended);
                Invoke(d, new object[] {message});
            }
            else
            {
                // Resets the caption as well, so after a cancel, which changes it to the
                // cancelling text, the next job shows the normal cancel caption again.
                lblStatus.Text = "";
                cmdCancel.Visible = false;
                cmdCancel.Text = CMPublishWeb.frmMain_informjobstarted_Cancel_Transfer;
            }
        }

        private void CallExternalSystemHook()
        {
            try
            {
                // Reads the ExternalOrderCall value from the "@" section of the application
                // settings; an empty or missing value means there is nothing to run.
                var filename = PSGlobals.appSettings.GetValue("@", "ExternalOrderCall");
                if (string.IsNullOrEmpty(filename))
                {
                    return;
                }
                if (string.IsNullOrEmpty(filename))
                {
                    return;
                }
                // Process.Start can return null when no new process is started; in that case
                // nothing is awaited.
                var process = System.Diagnostics.Process.Start(filename);
                if (process == null)
                {
                    return;
                }
                // Blocks the calling thread until the external program exits, then frees the
                // process handle.
                process.WaitForExit();
                process.Dispose();
            }
            catch (System.Exception ex)
            {
                // Any failure, such as a missing file, is logged and reported in the status list
                // rather than thrown.
                Logger.Warn(ex, "Main CallExternalSystemHook");
                AddMessage("Main Call External System Hook Failed");
            }
        }

        private static void RunDSNSetup()
        {
            // Company-specific setup dialogs take PSGlobals.CompanyLetter; each is shown modally
            // and disposed once it closes.
            var dlg = new dlgCompanyDSN(PSGlobals.CompanyLetter);
            dlg.ShowDialog();
            dlg.Dispose();
        }

        private static void RunStageDSNSetup()
        {
            var dlg = new dlgStageDSN(PSGlobals.CompanyLetter);
            dlg.ShowDialog();
            dlg.Dispose();
        }

        private static void RunWebServiceSetup()
        {
            var dlg = new dlgWebService(PSGlobals.CompanyLetter);
            dlg.ShowDialog();
            dlg.Dispose();
        }

        private static void RunWebLinkOptionsSetup()
        {
            var dlg = new dlgSetupOptions(PSGlobals.CompanyLetter);
            dlg.ShowDialog();
            dlg.Dispose();
        }

        private static void RunImgSetup()
        {
            var dlg = new dlgImagesPath(PSGlobals.CompanyLetter);
            dlg.ShowDialog();
            dlg.Dispose();
        }

        private static void RunISSetup()
        {
            var dlg = new dlgInternetServices(PSGlobals.CompanyLetter);
            dlg.ShowDialog();
            dlg.Dispose();
        }

        private static void RunSystemDSNSetup()
        {
            // The system connection, license and about dialogs take no company letter.
            var dlg = new dlgSystemDSN();
            dlg.ShowDialog();
            dlg.Dispose();
        }

        private static void RunLicenseSetup()
        {
            var dlg = new dlgLicenseKey();
            dlg.ShowDialog();
            dlg.Dispose();
        }

        private static void RunAbout()
        {
            var dlg = new dlgAbout();
            dlg.ShowDialog();
            dlg.Dispose();
        }

        /// <summary>
        /// Creates the Web Control
        /// </summary>
        private void prepareControl()
        {
            // The events are subscribed only when the control is first created, so repeated job
            // starts do not add duplicate handlers.
            if (wscontrol == null)
            {
                wscontrol = new WebSiteControl();
                wscontrol.updatestatus += AddMessage;
                wscontrol.jobstarted += informjobstarted;
                wscontrol.jobcompleted += informjobended;
            }
            // Copied on every call, so the menu check state at the moment a job starts is the one
            // the control uses.
            wscontrol.PreLoadDisabled = preloadDisabled.Checked;
        }

        public frmMain()
        {
            // Loads the CMPublishWeb resources from this assembly before InitializeComponent
            // builds the controls.
            LocRM = new System.Resources.ResourceManager("TalveRa.JalbeTec.CMPublishWeb", typeof(frmMain).Assembly);
            InitializeComponent();
            if (defaultInstance == null)
            {
                defaultInstance = this;
            }
        }

        public void frmMain_Activated(object sender, System.EventArgs e)
        {
            if (blnLoaded)
            {
                return;
            }

            // Activated fires every time the window gains focus; the blnLoaded guard above limits
            // this to the first activation.
            Logger.Info($"Running {System.Reflection.Assembly.GetExecutingAssembly().GetName().Version} Form Activated");
            lblVersion.Text = $"{CMPublishWeb.Version} : {System.Reflection.Assembly.GetExecutingAssembly().GetName().Version}";
            blnLoaded = true;
        }

        public void frmMain_FormClosed(object sender, FormClosedEventArgs e)
        {
            Logger.Info("Program Closed UnLoading");
            // Settings changed through the setup dialogs are persisted here, after the window has
            // closed.
            PSGlobals.CommitAppSettings();
        }

        public void frmMain_Load(object sender, System.EventArgs e)
        {
            // Appends the company letter to the designer title; for a letter B the title becomes
            // "<title> - B".
            Text = this.Text + " - " + PSGlobals.CompanyLetter;
        }

        /// <summary>
        /// Returns true only when a control exists and reports a running job; in that case it also
        /// shows the please-wait message box, so callers do not need to show one.
        /// </summary>
        private bool isBackgroundRunning()
        {
            if (wscontrol == null)
            {
                return false;
            }
            if (!wscontrol.isRunning())
            {
                return false;
            }
            System.Windows.Forms.MessageBox.Show(CMPublishWeb.frmMain_isBackgroundRunning_Please_Wait_for_existing_task_to_complete);
            return true;
        }

        private void frmMain_FormClosing(object sender, FormClosingEventArgs e)
        {
            if (isBackgroundRunning() == false)
            {
                return;
            }
            // Cancelling the event keeps the form open while a transfer is still running.
            e.Cancel = true;
            return;
        }

        public void butGetOrders_Click(object eventSender, EventArgs eventArgs)
        {
            if (isBackgroundRunning())
            {
                return;
            }
            // The pattern repeated by the job handlers below: refuse when a job is running, make
            // sure the control and its events exist, then start the job.
            prepareControl();
            wscontrol.DownloadAll();
        }

        public void butUploadAll_Click(object eventSender, EventArgs eventArgs)
        {
            if (isBackgroundRunning())
            {
                return;
            }
            prepareControl();
            wscontrol.UploadAll();
        }

        public void butSendImage_Click_1(object eventSender, EventArgs eventArgs)
        {
            if (isBackgroundRunning())
            {
                return;
            }
            prepareControl();
            wscontrol.UploadImages();
        }

        public void SetupSystemConnectionToolStripMenuItem_Click(object eventSender, EventArgs eventArgs)
        {
            if (isBackgroundRunning())
            {
                return;
            }
            RunSystemDSNSetup();
        }

        private void setupStagingConnectionToolStripMenuItem_Click(object sender, EventArgs e)
        {
            if (isBackgroundRunning())
            {
                return;
            }
            RunStageDSNSetup();
        }

        public void SetupCompanyConnectionToolStripMenuItem_Click(object eventSender, EventArgs eventArgs)
        {
            if (isBackgroundRunning())
            {
                return;
            }
            RunDSNSetup();
        }

        public void SetupInternetServicesPathToolStripMenuItem_Click(object eventSender, EventArgs eventArgs)
        {
            if (isBackgroundRunning())
            {
                return;
            }
            RunISSetup();
        }

        public void SetupImagesPathToolStripMenuItem_Click(object eventSender, EventArgs eventArgs)
        {
            if (isBackgroundRunning())
            {
                return;
            }
            RunImgSetup();
        }

        public void SetupWebServiceURLToolStripMenuItem_Click(object eventSender, EventArgs eventArgs)
        {
            if (isBackgroundRunning())
            {
                return;
            }
            RunWebServiceSetup();
        }

        private void webLinkOptionsToolStripMenuItem_Click(object sender, EventArgs e)
        {
            if (isBackgroundRunning())
            {
                return;
            }
            RunWebLinkOptionsSetup();
        }

        public void EnterLicenseKeyToolStripMenuItem_Click(object eventSender, EventArgs eventArgs)
        {
            if (isBackgroundRunning())
            {
                return;
            }
            RunLicenseSetup();
        }

        public void UploadAllToolStripMenuItem_Click(object eventSender, EventArgs eventArgs)
        {
            if (isBackgroundRunning())
            {
                return;
            }
            prepareControl();

            wscontrol.UploadAll();
        }

        public void UploadMiniToolStripMenuItem_Click(object eventSender, EventArgs eventArgs)
        {
            if (isBackgroundRunning())
            {
                return;
            }
            prepareControl();

            wscontrol.UploadMini();
        }

        public void UploadStockAndAttributesToolStripMenuItem_Click(object eventSender, EventArgs eventArgs)
        {
            if (isBackgroundRunning())
            {
                return;
            }
            prepareControl();

            wscontrol.UploadStockAndAttributes();
        }

        public void UploadCustomersAndAttributesToolStripMenuItem_Click(object eventSender, EventArgs eventArgs)
        {
            if (isBackgroundRunning())
            {
                return;
            }
            prepareControl();

            wscontrol.UploadCustomerAndAttributes();
        }

        public void UploadNewImagesToolStripMenuItem_Click(object eventSender, EventArgs eventArgs)
        {
            if (isBackgroundRunning())
            {
                return;
            }
            prepareControl();

            wscontrol.UploadImages();
        }

        public void UploadAllImagesToolStripMenuItem_Click(object eventSender, EventArgs eventArgs)
        {
            if (isBackgroundRunning())
            {
                return;
            }
            prepareControl();

            wscontrol.UploadAllImages();
        }

        public void DownloadToolStripMenuItem_Click(object eventSender, EventArgs eventArgs)
        {
            if (isBackgroundRunning())
            {
                return;
            }
            prepareControl();

            wscontrol.DownloadAll();
        }

        public void AboutToolStripMenuItem_Click(object eventSender, EventArgs eventArgs)
        {
            // No running-job guard, so About opens even during a transfer.
            RunAbout();
        }

        public void SendTestAlertEMailToolStripMenuItem_Click(object eventSender, EventArgs eventArgs)
        {
            var objEmail = new SendEmail();
            // Subscribing AddMessage shows the mail sender's progress in the status list.
            objEmail.updatestatus += AddMessage;
            objEmail.SendEMailASync("Test email message");
        }

        private void cmdCancel_Click(object sender, EventArgs e)
        {
            // isBackgroundRunning shows its please-wait box here too before the cancel is sent; if
            // no job runs, the click does nothing.
            if (!isBackgroundRunning())
            {
                return;
            }
            wscontrol.cancelJob();
            // The caption stays on the cancelling text until informjobended resets it.
            cmdCancel.Text = CMPublishWeb.frmMain_cmdCancel_Click_Cancelling;
            AddMessage("Cancelling Transfer **********************************");
        }

        private void uploadSpecificTableToolStripMenuItem_Click(object sender, EventArgs e)
        {
            if (isBackgroundRunning())
            {
                return;
            }
            // A WebSiteUpload on the company DSN is built only to supply the list of tables for
            // the picker.
            var objUpload = new WebSiteUpload(PSGlobals.DSN);

            var selecttable = new SelectTable(objUpload.getTableOptions());
            if (selecttable.ShowDialog() == System.Windows.Forms.DialogResult.OK)
            {
                // The control is prepared only when the user confirms, so cancelling the picker
                // starts nothing; the dialog is disposed in both cases.
                prepareControl();
                wscontrol.UploadTableName(selecttable.selected);
            }
            selecttable.Dispose();
        }

        private void uploadSpecificGroupToolStripMenuItem_Click(object sender, EventArgs e)
        {
            if (isBackgroundRunning())
            {
                return;
            }
            var objUpload = new WebSiteUpload(PSGlobals.DSN);

            // Uses the same picker with the quick-links groups and a different title.
            var selecttable = new SelectTable(objUpload.getQuickLinksOptions());
            selecttable.Text = CMPublishWeb.frmMain_uploadSpecificGroupToolStripMenuItem_Click_Select_Upload_Group;
            if (selecttable.ShowDialog() == System.Windows.Forms.DialogResult.OK)
            {
                prepareControl();
                wscontrol.UploadGroupName(selecttable.selected);
            }
            selecttable.Dispose();
        }

        private void preloadDisabled_Click(object sender, EventArgs e)
        {
            // The item has no automatic toggle, so the check state is flipped here; it takes
            // effect at the next prepareControl.
            preloadDisabled.Checked = !preloadDisabled.Checked;
        }

        private void clearUploadLockToolStripMenuItem_Click(object sender, EventArgs e)
        {
            // Runs without the running-job guard, clearing the upload flag in the company database
            // even while a job is active.
            UtilityFunctions.ForceClearUploadRunning(PSGlobals.DSN);
        }

        private void clearDownloadLockToolStripMenuItem_Click(object sender, EventArgs e)
        {
            UtilityFunctions.ForceClearDownload(PSGlobals.DSN);
        }
    }
}
