using System;
using System.Drawing;
using System.Windows.Forms;

namespace TalveRa.JalbeTec
{
    public partial class frmMain : Form
    {
        // Form overrides dispose to clean up the component list.
        protected override void Dispose(bool disposing)
        {
            try
            {
                if (disposing && wscontrol != null)
                {
                    wscontrol.Dispose();
                    wscontrol = null;
                }
                if (disposing && components != null)
                {
                    components.Dispose();
                }
            }
            finally
            {
                base.Dispose(disposing);
            }
        }

        // Required by the Windows Form Designer
        private System.ComponentModel.Container components;

        internal OpenFileDialog OpenFileDialog1;
        internal Button butUploadAll;
        internal Button butGetOrders;
        internal TextBox lblStatus;
        internal MenuStrip MenuStrip1;
        internal ToolStripMenuItem UploadToolStripMenuItem;
        internal ToolStripMenuItem UploadAllToolStripMenuItem;
        internal ToolStripMenuItem UploadNewImagesToolStripMenuItem;
        internal ToolStripMenuItem UploadAllImagesToolStripMenuItem;
        internal ToolStripMenuItem DownloadToolStripMenuItem;
        internal ToolStripMenuItem SetupToolStripMenuItem;
        internal ToolStripMenuItem SetupSystemConnectionToolStripMenuItem;
        internal ToolStripMenuItem SetupCompanyConnectionToolStripMenuItem;
        internal ToolStripMenuItem SetupInternetServicesPathToolStripMenuItem;
        internal ToolStripMenuItem SetupWebServiceURLToolStripMenuItem;
        internal ToolStripMenuItem EnterLicenseKeyToolStripMenuItem;
        internal Label lblVersion;
        internal Button butSendImage;
        internal ToolStripMenuItem HelpToolStripMenuItem;
        internal ToolStripMenuItem AboutToolStripMenuItem;
        internal ToolStripMenuItem SetupImagesPathToolStripMenuItem;
        internal ToolStripMenuItem SendTestAlertEMailToolStripMenuItem;
        internal ToolStripMenuItem UploadStockAndAttributesToolStripMenuItem;
        internal ToolStripMenuItem UploadCustomersAndAttributesToolStripMenuItem;
        internal ToolStripMenuItem UploadMiniToolStripMenuItem;
        private ListBox statuslist;
        internal Button cmdCancel;

        // NOTE: The following procedure is required by the Windows Form Designer
        // It can be modified using the Windows Form Designer.
        // Do not modify it using the code editor.
        [System.Diagnostics.DebuggerStepThrough()]
        private void InitializeComponent()
        {
            var resources = new System.ComponentModel.ComponentResourceManager(typeof(frmMain));
            this.OpenFileDialog1 = new System.Windows.Forms.OpenFileDialog();
            this.butUploadAll = new System.Windows.Forms.Button();
            this.butGetOrders = new System.Windows.Forms.Button();
            this.lblStatus = new System.Windows.Forms.TextBox();
            this.butSendImage = new System.Windows.Forms.Button();
            this.MenuStrip1 = new System.Windows.Forms.MenuStrip();
            this.UploadToolStripMenuItem = new System.Windows.Forms.ToolStripMenuItem();
            this.UploadAllToolStripMenuItem = new System.Windows.Forms.ToolStripMenuItem();
            this.uploadSpecificGroupToolStripMenuItem = new System.Windows.Forms.ToolStripMenuItem();
            this.uploadSpecificTableToolStripMenuItem = new System.Windows.Forms.ToolStripMenuItem();
            this.UploadMiniToolStripMenuItem = new System.Windows.Forms.ToolStripMenuItem();
            this.UploadStockAndAttributesToolStripMenuItem = new System.Windows.Forms.ToolStripMenuItem();
            this.UploadCustomersAndAttributesToolStripMenuItem = new System.Windows.Forms.ToolStripMenuItem();
            this.UploadNewImagesToolStripMenuItem = new System.Windows.Forms.ToolStripMenuItem();
            this.UploadAllImagesToolStripMenuItem = new System.Windows.Forms.ToolStripMenuItem();
            this.DownloadToolStripMenuItem = new System.Windows.Forms.ToolStripMenuItem();
            this.SetupToolStripMenuItem = new System.Windows.Forms.ToolStripMenuItem();
            this.SetupSystemConnectionToolStripMenuItem = new System.Windows.Forms.ToolStripMenuItem();
            this.SetupCompanyConnectionToolStripMenuItem = new System.Windows.Forms.ToolStripMenuItem();
            this.setupStagingConnectionToolStripMenuItem = new System.Windows.Forms.ToolStripMenuItem();
            this.SetupInternetServicesPathToolStripMenuItem = new System.Windows.Forms.ToolStripMenuItem();
            this.SetupImagesPathToolStripMenuItem = new System.Windows.Forms.ToolStripMenuItem();
            this.SetupWebServiceURLToolStripMenuItem = new System.Windows.Forms.ToolStripMenuItem();
            this.webLinkOptionsToolStripMenuItem = new System.Windows.Forms.ToolStripMenuItem();
            this.EnterLicenseKeyToolStripMenuItem = new System.Windows.Forms.ToolStripMenuItem();
            this.SendTestAlertEMailToolStripMenuItem = new System.Windows.Forms.ToolStripMenuItem();
            this.preloadDisabled = new System.Windows.Forms.ToolStripMenuItem();
            this.HelpToolStripMenuItem = new System.Windows.Forms.ToolStripMenuItem();
            this.AboutToolStripMenuItem = new System.Windows.Forms.ToolStripMenuItem();
            this.lblVersion = new System.Windows.Forms.Label();
            this.statuslist = new System.Windows.Forms.ListBox();
            this.cmdCancel = new System.Windows.Forms.Button();
            this.clearUploadLockToolStripMenuItem = new System.Windows.Forms.ToolStripMenuItem();
            this.clearDownloadLockToolStripMenuItem = new System.Windows.Forms.ToolStripMenuItem();
            this.MenuStrip1.SuspendLayout();
            this.SuspendLayout();
            // 
            // OpenFileDialog1
            // 
            this.OpenFileDialog1.FileName = "OpenFileDialog1";
            // 
            // butUploadAll
            // 
            resources.ApplyResources(this.butUploadAll, "butUploadAll");
            this.butUploadAll.Name = "butUploadAll";
            this.butUploadAll.UseVisualStyleBackColor = true;
            this.butUploadAll.Click += new System.EventHandler(this.butUploadAll_Click);
            // 
            // butGetOrders
            // 
            resources.ApplyResources(this.butGetOrders, "butGetOrders");
            this.butGetOrders.Name = "butGetOrders";
            this.butGetOrders.UseVisualStyleBackColor = true;
            this.butGetOrders.Click += new System.EventHandler(this.butGetOrders_Click);
            // 
            // lblStatus
            // 
            resources.ApplyResources(this.lblStatus, "lblStatus");
            this.lblStatus.BackColor = System.Drawing.SystemColors.Control;
            this.lblStatus.Name = "lblStatus";
            // 
            // butSendImage
            // 
            resources.ApplyResources(this.butSendImage, "butSendImage");
            this.butSendImage.Name = "butSendImage";
            this.butSendImage.UseVisualStyleBackColor = true;
            this.butSendImage.Click += new System.EventHandler(this.butSendImage_Click_1);
            // 
            // MenuStrip1
            // 
            this.MenuStrip1.Items.AddRange(new ToolStripItem[] {
            this.UploadToolStripMenuItem,
            this.DownloadToolStripMenuItem,
            this.SetupToolStripMenuItem,
            this.HelpToolStripMenuItem});
            resources.ApplyResources(this.MenuStrip1, "MenuStrip1");
            this.MenuStrip1.Name = "MenuStrip1";
            // 
            // UploadToolStripMenuItem
            // 
            this.UploadToolStripMenuItem.DropDownItems.AddRange(new ToolStripItem[] {
            this.UploadAllToolStripMenuItem,
            this.uploadSpecificGroupToolStripMenuItem,
            this.uploadSpecificTableToolStripMenuItem,
            this.UploadMiniToolStripMenuItem,
            this.UploadStockAndAttributesToolStripMenuItem,
            this.UploadCustomersAndAttributesToolStripMenuItem,
            this.UploadNewImagesToolStripMenuItem,
            this.UploadAllImagesToolStripMenuItem});
            this.UploadToolStripMenuItem.Name = "UploadToolStripMenuItem";
            resources.ApplyResources(this.UploadToolStripMenuItem, "UploadToolStripMenuItem");
            // 
            // UploadAllToolStripMenuItem
            // 
            this.UploadAllToolStripMenuItem.Name = "UploadAllToolStripMenuItem";
            resources.ApplyResources(this.UploadAllToolStripMenuItem, "UploadAllToolStripMenuItem");
            this.UploadAllToolStripMenuItem.Click += new System.EventHandler(this.UploadAllToolStripMenuItem_Click);
            // 
            // uploadSpecificGroupToolStripMenuItem
            // 
            this.uploadSpecificGroupToolStripMenuItem.Name = "uploadSpecificGroupToolStripMenuItem";
            resources.ApplyResources(this.uploadSpecificGroupToolStripMenuItem, "uploadSpecificGroupToolStripMenuItem");
            this.uploadSpecificGroupToolStripMenuItem.Click += new System.EventHandler(this.uploadSpecificGroupToolStripMenuItem_Click);
            // 
            // uploadSpecificTableToolStripMenuItem
            // 
            this.uploadSpecificTableToolStripMenuItem.Name = "uploadSpecificTableToolStripMenuItem";
            resources.ApplyResources(this.uploadSpecificTableToolStripMenuItem, "uploadSpecificTableToolStripMenuItem");
            this.uploadSpecificTableToolStripMenuItem.Click += new System.EventHandler(this.uploadSpecificTableToolStripMenuItem_Click);
            // 
            // UploadMiniToolStripMenuItem
            // 
            this.UploadMiniToolStripMenuItem.Name = "UploadMiniToolStripMenuItem";
            resources.ApplyResources(this.UploadMiniToolStripMenuItem, "UploadMiniToolStripMenuItem");
            this.UploadMiniToolStripMenuItem.Click += new System.EventHandler(this.UploadMiniToolStripMenuItem_Click);
            // 
            // UploadStockAndAttributesToolStripMenuItem
            // 
            this.UploadStockAndAttributesToolStripMenuItem.Name = "UploadStockAndAttributesToolStripMenuItem";
            resources.ApplyResources(this.UploadStockAndAttributesToolStripMenuItem, "UploadStockAndAttributesToolStripMenuItem");
            this.UploadStockAndAttributesToolStripMenuItem.Click += new System.EventHandler(this.UploadStockAndAttributesToolStripMenuItem_Click);
            // 
            // UploadCustomersAndAttributesToolStripMenuItem
            // 
            this.UploadCustomersAndAttributesToolStripMenuItem.Name = "UploadCustomersAndAttributesToolStripMenuItem";
            resources.ApplyResources(this.UploadCustomersAndAttributesToolStripMenuItem, "UploadCustomersAndAttributesToolStripMenuItem");
            this.UploadCustomersAndAttributesToolStripMenuItem.Click += new System.EventHandler(this.UploadCustomersAndAttributesToolStripMenuItem_Click);
            // 
            // UploadNewImagesToolStripMenuItem
            // 
            this.UploadNewImagesToolStripMenuItem.Name = "UploadNewImagesToolStripMenuItem";
            resources.ApplyResources(this.UploadNewImagesToolStripMenuItem, "UploadNewImagesToolStripMenuItem");
            this.UploadNewImagesToolStripMenuItem.Click += new System.EventHandler(this.UploadNewImagesToolStripMenuItem_Click);
            // 
            // UploadAllImagesToolStripMenuItem
            // 
            this.UploadAllImagesToolStripMenuItem.Name = "UploadAllImagesToolStripMenuItem";
            resources.ApplyResources(this.UploadAllImagesToolStripMenuItem, "UploadAllImagesToolStripMenuItem");
            this.UploadAllImagesToolStripMenuItem.Click += new System.EventHandler(this.UploadAllImagesToolStripMenuItem_Click);
            // 
            // DownloadToolStripMenuItem
            // 
            this.DownloadToolStripMenuItem.Name = "DownloadToolStripMenuItem";
            resources.ApplyResources(this.DownloadToolStripMenuItem, "DownloadToolStripMenuItem");
            this.DownloadToolStripMenuItem.Click += new System.EventHandler(this.DownloadToolStripMenuItem_Click);
            // 
            // SetupToolStripMenuItem
            // 
            this.SetupToolStripMenuItem.DropDownItems.AddRange(new ToolStripItem[] {
            this.SetupSystemConnectionToolStripMenuItem,
            this.SetupCompanyConnectionToolStripMenuItem,
            this.setupStagingConnectionToolStripMenuItem,
            this.SetupInternetServicesPathToolStripMenuItem,
            this.SetupImagesPathToolStripMenuItem,
            this.SetupWebServiceURLToolStripMenuItem,
            this.webLinkOptionsToolStripMenuItem,
            this.EnterLicenseKeyToolStripMenuItem,
            this.SendTestAlertEMailToolStripMenuItem,
            this.preloadDisabled,
            this.clearUploadLockToolStripMenuItem,
            this.clearDownloadLockToolStripMenuItem});
            this.SetupToolStripMenuItem.Name = "SetupToolStripMenuItem";
            resources.ApplyResources(this.SetupToolStripMenuItem, "SetupToolStripMenuItem");
            // 
            // SetupSystemConnectionToolStripMenuItem
            // 
            this.SetupSystemConnectionToolStripMenuItem.Name = "SetupSystemConnectionToolStripMenuItem";
            resources.ApplyResources(this.SetupSystemConnectionToolStripMenuItem, "SetupSystemConnectionToolStripMenuItem");
            this.SetupSystemConnectionToolStripMenuItem.Click += new System.EventHandler(this.SetupSystemConnectionToolStripMenuItem_Click);
            // 
            // SetupCompanyConnectionToolStripMenuItem
            // 
            this.SetupCompanyConnectionToolStripMenuItem.Name = "SetupCompanyConnectionToolStripMenuItem";
            resources.ApplyResources(this.SetupCompanyConnectionToolStripMenuItem, "SetupCompanyConnectionToolStripMenuItem");
            this.SetupCompanyConnectionToolStripMenuItem.Click += new System.EventHandler(this.SetupCompanyConnectionToolStripMenuItem_Click);
            // 
            // setupStagingConnectionToolStripMenuItem
            // 
            this.setupStagingConnectionToolStripMenuItem.Name = "setupStagingConnectionToolStripMenuItem";
            resources.ApplyResources(this.setupStagingConnectionToolStripMenuItem, "setupStagingConnectionToolStripMenuItem");
            this.setupStagingConnectionToolStripMenuItem.Click += new System.EventHandler(this.setupStagingConnectionToolStripMenuItem_Click);
            // 
            // SetupInternetServicesPathToolStripMenuItem
            // 
            this.SetupInternetServicesPathToolStripMenuItem.Name = "SetupInternetServicesPathToolStripMenuItem";
            resources.ApplyResources(this.SetupInternetServicesPathToolStripMenuItem, "SetupInternetServicesPathToolStripMenuItem");
            this.SetupInternetServicesPathToolStripMenuItem.Click += new System.EventHandler(this.SetupInternetServicesPathToolStripMenuItem_Click);
            // 
            // SetupImagesPathToolStripMenuItem
            // 
            this.SetupImagesPathToolStripMenuItem.Name = "SetupImagesPathToolStripMenuItem";
            resources.ApplyResources(this.SetupImagesPathToolStripMenuItem, "SetupImagesPathToolStripMenuItem");
            this.SetupImagesPathToolStripMenuItem.Click += new System.EventHandler(this.SetupImagesPathToolStripMenuItem_Click);
            // 
            // SetupWebServiceURLToolStripMenuItem
            // 
            this.SetupWebServiceURLToolStripMenuItem.Name = "SetupWebServiceURLToolStripMenuItem";
            resources.ApplyResources(this.SetupWebServiceURLToolStripMenuItem, "SetupWebServiceURLToolStripMenuItem");
            this.SetupWebServiceURLToolStripMenuItem.Click += new System.EventHandler(this.SetupWebServiceURLToolStripMenuItem_Click);
            // 
            // webLinkOptionsToolStripMenuItem
            // 
            this.webLinkOptionsToolStripMenuItem.Name = "webLinkOptionsToolStripMenuItem";
            resources.ApplyResources(this.webLinkOptionsToolStripMenuItem, "webLinkOptionsToolStripMenuItem");
            this.webLinkOptionsToolStripMenuItem.Click += new System.EventHandler(this.webLinkOptionsToolStripMenuItem_Click);
            // 
            // EnterLicenseKeyToolStripMenuItem
            // 
            this.EnterLicenseKeyToolStripMenuItem.Name = "EnterLicenseKeyToolStripMenuItem";
            resources.ApplyResources(this.EnterLicenseKeyToolStripMenuItem, "EnterLicenseKeyToolStripMenuItem");
            this.EnterLicenseKeyToolStripMenuItem.Click += new System.EventHandler(this.EnterLicenseKeyToolStripMenuItem_Click);
            // 
            // SendTestAlertEMailToolStripMenuItem
            // 
            this.SendTestAlertEMailToolStripMenuItem.Name = "SendTestAlertEMailToolStripMenuItem";
            resources.ApplyResources(this.SendTestAlertEMailToolStripMenuItem, "SendTestAlertEMailToolStripMenuItem");
            this.SendTestAlertEMailToolStripMenuItem.Click += new System.EventHandler(this.SendTestAlertEMailToolStripMenuItem_Click);
            // 
            // preloadDisabled
            // 
            this.preloadDisabled.Name = "preloadDisabled";
            resources.ApplyResources(this.preloadDisabled, "preloadDisabled");
            this.preloadDisabled.Click += new System.EventHandler(this.preloadDisabled_Click);
            // 
            // HelpToolStripMenuItem
            // 
            this.HelpToolStripMenuItem.DropDownItems.AddRange(new ToolStripItem[] {
            this.AboutToolStripMenuItem});
            this.HelpToolStripMenuItem.Name = "HelpToolStripMenuItem";
            resources.ApplyResources(this.HelpToolStripMenuItem, "HelpToolStripMenuItem");
            // 
            // AboutToolStripMenuItem
            // 
            this.AboutToolStripMenuItem.Name = "AboutToolStripMenuItem";
            resources.ApplyResources(this.AboutToolStripMenuItem, "AboutToolStripMenuItem");
            this.AboutToolStripMenuItem.Click += new System.EventHandler(this.AboutToolStripMenuItem_Click);
            // 
            // lblVersion
            // 
            resources.ApplyResources(this.lblVersion, "lblVersion");
            this.lblVersion.Name = "lblVersion";
            // 
            // statuslist
            // 
            resources.ApplyResources(this.statuslist, "statuslist");
            this.statuslist.FormattingEnabled = true;
            this.statuslist.Name = "statuslist";
            // 
            // cmdCancel
            // 
            resources.ApplyResources(this.cmdCancel, "cmdCancel");
            this.cmdCancel.Name = "cmdCancel";
            this.cmdCancel.UseVisualStyleBackColor = true;
            this.cmdCancel.Click += new System.EventHandler(this.cmdCancel_Click);
            // 
            // clearUploadLockToolStripMenuItem
            // 
            this.clearUploadLockToolStripMenuItem.Name = "clearUploadLockToolStripMenuItem";
            resources.ApplyResources(this.clearUploadLockToolStripMenuItem, "clearUploadLockToolStripMenuItem");
            this.clearUploadLockToolStripMenuItem.Click += new System.EventHandler(this.clearUploadLockToolStripMenuItem_Click);
            // 
            // clearDownloadLockToolStripMenuItem
            // 
            this.clearDownloadLockToolStripMenuItem.Name = "clearDownloadLockToolStripMenuItem";
            resources.ApplyResources(this.clearDownloadLockToolStripMenuItem, "clearDownloadLockToolStripMenuItem");
            this.clearDownloadLockToolStripMenuItem.Click += new System.EventHandler(this.clearDownloadLockToolStripMenuItem_Click);
            // 
            // frmMain
            // 
            resources.ApplyResources(this, "$this");
            this.AutoScaleMode = System.Windows.Forms.AutoScaleMode.Font;
            this.Controls.Add(this.cmdCancel);
            this.Controls.Add(this.statuslist);
            this.Controls.Add(this.lblVersion);
            this.Controls.Add(this.lblStatus);
            this.Controls.Add(this.butGetOrders);
            this.Controls.Add(this.butUploadAll);
            this.Controls.Add(this.MenuStrip1);
            this.Controls.Add(this.butSendImage);
            this.MainMenuStrip = this.MenuStrip1;
            this.Name = "frmMain";
            this.Activated += new System.EventHandler(this.frmMain_Activated);
            this.FormClosing += new System.Windows.Forms.FormClosingEventHandler(this.frmMain_FormClosing);
            this.FormClosed += new System.Windows.Forms.FormClosedEventHandler(this.frmMain_FormClosed);
            this.Load += new System.EventHandler(this.frmMain_Load);
            this.MenuStrip1.ResumeLayout(false);
            this.MenuStrip1.PerformLayout();
            this.ResumeLayout(false);
            this.PerformLayout();

        }
        private ToolStripMenuItem uploadSpecificGroupToolStripMenuItem;
        private ToolStripMenuItem uploadSpecificTableToolStripMenuItem;
        private ToolStripMenuItem setupStagingConnectionToolStripMenuItem;
        private ToolStripMenuItem preloadDisabled;
        private ToolStripMenuItem webLinkOptionsToolStripMenuItem;
        private ToolStripMenuItem clearUploadLockToolStripMenuItem;
        private ToolStripMenuItem clearDownloadLockToolStripMenuItem;
    }
}
