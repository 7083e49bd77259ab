/*
 * A settings dialog for one company's data source: the web service path, site key, proxy settings
 * and the checkbox flag are read from the DSN chosen by the company letter, shown in the text
 * boxes, and written back when OK is pressed. On OK, it may also create a new database GUID when
 * the stored company-database pair differs from the current one. It then tries the link through
 * WebSiteControl and closes only if that succeeds.
 */
using System;
using System.ComponentModel;
using System.Drawing;
using System.Windows.Forms;
using TalveRa.JalbeTec.Classes;

#pragma warning disable IDE1006 // Naming Styles

namespace TalveRa.JalbeTec
{
    /// <summary>
    /// Summary description for dlgWebService.
    /// </summary>
    public class dlgWebService : System.Windows.Forms.Form
    {
        #region Windows Form Designer generated code

        public dlgWebService(string compLetter)
        {
            //
            // Required for Windows Form Designer support
            //
            InitializeComponent();
            // An empty letter falls back to "A"; a null letter does not match this check and is
            // passed on unchanged.
            if ((compLetter == ""))
            {
                compLetter = "A";
            }

            strCompanyLetter = compLetter;
            // LoadDsn has to run before PSGlobals.DSN is read. DSN is captured before
            // LoadSystemDsn, so it keeps the company value even if that call changes
            // PSGlobals.DSN.
            PSGlobals.LoadDsn(compLetter);
            DSN = PSGlobals.DSN;
            PSGlobals.LoadSystemDsn();

            WebService = "";
            WebSiteKey = "";
            WebService = UtilityFunctions.LoadWebService(DSN);
            WebSiteKey = UtilityFunctions.LoadWebSiteKey(DSN);
            UtilityFunctions.LoadWebProxy(DSN, out ProxyAdd, out ProxyPort, out ProxyUser, out ProxyPass, out ProxyDomain);

            txtWebService.Text = WebService;
            txtWebSiteKey.Text = WebSiteKey;
            txtProxyAddress.Text = ProxyAdd;
            txtProxyPort.Text = ProxyPort;
            txtUser.Text = ProxyUser;
            txtPassword.Text = ProxyPass;
            txtDomain.Text = ProxyDomain;

            // The box is ticked only for an exact, case-sensitive "Y"; any other stored value,
            // including "y" or empty, leaves it clear.
            useWebService.Checked = UtilityFunctions.ReadSettings(DSN, "WSN6") == "Y";
        }

        public string strCompanyLetter;
        /// <summary>
        /// Fixed at construction, so every load and save in this dialog goes to the same company
        /// data source.
        /// </summary>
        readonly string DSN;
        string WebService;
        string WebSiteKey;
        string ProxyAdd;
        string ProxyPort;
        string ProxyUser;
        string ProxyPass;
        string ProxyDomain;

        public void Cancel_Button_Click(object sender, System.EventArgs e)
        {
            // The designer already sets DialogResult.Cancel on this button. Setting it here as
            // well keeps the result the same when Close is reached through this handler.
            DialogResult = DialogResult.Cancel;
            Close();
        }

        public void OK_Button_Click(object sender, System.EventArgs e)
        {
            {
                // Each value is trimmed before saving, so " 8080 " is stored as "8080".
                WebService = txtWebService.Text.Trim();
                WebSiteKey = txtWebSiteKey.Text.Trim();
                ProxyAdd = txtProxyAddress.Text.Trim();
                ProxyPort = txtProxyPort.Text.Trim();
                ProxyUser = txtUser.Text.Trim();
                ProxyPass = txtPassword.Text.Trim();
                ProxyDomain = txtDomain.Text.Trim();
                UtilityFunctions.SaveWebService(DSN, WebService);
                UtilityFunctions.SaveWebSiteKey(DSN, WebSiteKey);
                UtilityFunctions.SaveWebProxy(DSN, ProxyAdd, ProxyPort, ProxyUser, ProxyPass, ProxyDomain);
                UtilityFunctions.SaveSetting(DSN, "WSN6", useWebService.Checked ? "Y" : "");

                // The comparison ignores case, so a saved "a-sales" matches a current "A-Sales"
                // and no new GUID is made. A missing saved value compares unequal and does trigger
                // one.
                var savedPair = UtilityFunctions.ReadSettings(PSGlobals.DSN, "WSN7");
                var currentPair = PSGlobals.CompanyLetter + "-" + PSGlobals.Database;
                if (String.Compare(savedPair, currentPair, StringComparison.InvariantCultureIgnoreCase) != 0)
                {
                    PSGlobals.DatabaseGUID = System.Guid.NewGuid().ToString();
                    // The GUID is stored first and then the pair. A second OK with the same
                    // company and database then finds a match and keeps the GUID.
                    UtilityFunctions.SaveSetting(PSGlobals.DSN, "GUID", PSGlobals.DatabaseGUID);
                    UtilityFunctions.SaveSetting(DSN, "WSN7", PSGlobals.CompanyLetter + "-" + PSGlobals.Database);
                }

                var wsc = new WebSiteControl();

                // Every setting has already been saved at this point. If the link fails, the
                // dialog stays open with a message, but the new values remain stored.
                if (wsc.LinkToControl())
                {
                    DialogResult = DialogResult.OK;
                    Close();
                }
                else
                {
                    MessageBox.Show(CMPublishWeb.dlgWebService_OK_Button_Click_Control_Link_failed);
                }
            }
        }

        private void dlgWebService_Load(object sender, System.EventArgs e)
        {
            // Brings the dialog in front of other windows once it loads.
            BringToFront();
        }
        #endregion

        #region windows general

        /// <summary>
        /// Clean up any resources being used.
        /// </summary>
        protected override void Dispose(bool disposing)
        {
            try
            {
                if (disposing)
                {
                    if (components != null)
                        components.Dispose();
                }
            }
            finally
            {
                // Runs in finally, so the base form is disposed even if disposing the components
                // throws.
                base.Dispose(disposing);
            }
        }
        #endregion

        #region Windows forms Designer
        internal System.Windows.Forms.Button OK_Button;
        internal System.Windows.Forms.TextBox txtWebService;
        internal System.Windows.Forms.Label LabelControl5;
        internal System.Windows.Forms.Button Cancel_Button;
        internal System.Windows.Forms.TextBox txtWebSiteKey;

        internal System.Windows.Forms.Label LabelKey;
        internal System.Windows.Forms.TextBox txtProxyAddress;
        internal System.Windows.Forms.Label Label1;
        internal System.Windows.Forms.TextBox txtProxyPort;
        internal System.Windows.Forms.Label Label2;
        internal System.Windows.Forms.TextBox txtUser;
        internal System.Windows.Forms.Label Label3;
        internal System.Windows.Forms.TextBox txtPassword;
        internal System.Windows.Forms.Label Label4;
        internal System.Windows.Forms.TextBox txtDomain;

        internal System.Windows.Forms.Label Label5;
        System.Windows.Forms.CheckBox useWebService;

        /// <summary>
        /// Required designer variable.
        /// </summary>
        readonly Container components = null;

        /// <summary>
        /// Required method for Designer support - do not modify
        /// the contents of this method with the code editor.
        /// </summary>
        void InitializeComponent()
        {
            ComponentResourceManager resources = new ComponentResourceManager(typeof(dlgWebService));
            this.OK_Button = new System.Windows.Forms.Button();
            this.txtWebService = new System.Windows.Forms.TextBox();
            this.LabelControl5 = new System.Windows.Forms.Label();
            this.Cancel_Button = new System.Windows.Forms.Button();
            this.txtWebSiteKey = new System.Windows.Forms.TextBox();
            this.LabelKey = new System.Windows.Forms.Label();
            this.txtProxyAddress = new System.Windows.Forms.TextBox();
            this.Label1 = new System.Windows.Forms.Label();
            this.txtProxyPort = new System.Windows.Forms.TextBox();
            this.Label2 = new System.Windows.Forms.Label();
            this.txtUser = new System.Windows.Forms.TextBox();
            this.Label3 = new System.Windows.Forms.Label();
            this.txtPassword = new System.Windows.Forms.TextBox();
            this.Label4 = new System.Windows.Forms.Label();
            this.txtDomain = new System.Windows.Forms.TextBox();
            this.Label5 = new System.Windows.Forms.Label();
            this.useWebService = new System.Windows.Forms.CheckBox();
            this.SuspendLayout();
            // 
            // OK_Button
            // 
            this.OK_Button.Anchor = ((System.Windows.Forms.AnchorStyles)((System.Windows.Forms.AnchorStyles.Bottom | System.Windows.Forms.AnchorStyles.Right)));
            this.OK_Button.Location = new System.Drawing.Point(279, 265);
            this.OK_Button.Name = "OK_Button";
            this.OK_Button.Size = new System.Drawing.Size(67, 23);
            this.OK_Button.TabIndex = 14;
            this.OK_Button.Text = "OK";
            this.OK_Button.Click += new System.EventHandler(this.OK_Button_Click);
            // 
            // txtWebService
            // 
            this.txtWebService.Location = new System.Drawing.Point(127, 12);
            this.txtWebService.Name = "txtWebService";
            this.txtWebService.Size = new System.Drawing.Size(292, 20);
            this.txtWebService.TabIndex = 1;
            // 
            // LabelControl5
            // 
            this.LabelControl5.Location = new System.Drawing.Point(11, 13);
            this.LabelControl5.Name = "LabelControl5";
            this.LabelControl5.Size = new System.Drawing.Size(110, 19);
            this.LabelControl5.TabIndex = 0;
            this.LabelControl5.Text = "Web Service Path";
            // 
            // Cancel_Button
            // 
            this.Cancel_Button.Anchor = ((System.Windows.Forms.AnchorStyles)((System.Windows.Forms.AnchorStyles.Bottom | System.Windows.Forms.AnchorStyles.Right)));
            this.Cancel_Button.DialogResult = System.Windows.Forms.DialogResult.Cancel;
            this.Cancel_Button.Location = new System.Drawing.Point(352, 265);
            this.Cancel_Button.Name = "Cancel_Button";
            this.Cancel_Button.Size = new System.Drawing.Size(67, 23);
            this.Cancel_Button.TabIndex = 15;
            this.Cancel_Button.Text = "Cancel";
            this.Cancel_Button.Click += new System.EventHandler(this.Cancel_Button_Click);
            // 
            // txtWebSiteKey
            // 
            this.txtWebSiteKey.Location = new System.Drawing.Point(127, 46);
            this.txtWebSiteKey.Name = "txtWebSiteKey";
            this.txtWebSiteKey.Size = new System.Drawing.Size(292, 20);
            this.txtWebSiteKey.TabIndex = 3;
            // 
            // LabelKey
            // 
            this.LabelKey.Location = new System.Drawing.Point(10, 47);
            this.LabelKey.Name = "LabelKey";
            this.LabelKey.Size = new System.Drawing.Size(111, 19);
            this.LabelKey.TabIndex = 2;
            this.LabelKey.Text = "Web Site Key";
            // 
            // txtProxyAddress
            // 
            this.txtProxyAddress.Location = new System.Drawing.Point(127, 124);
            this.txtProxyAddress.Name = "txtProxyAddress";
            this.txtProxyAddress.Size = new System.Drawing.Size(292, 20);
            this.txtProxyAddress.TabIndex = 5;
            // 
            // Label1
            // 
            this.Label1.Location = new System.Drawing.Point(10, 125);
            this.Label1.Name = "Label1";
            this.Label1.Size = new System.Drawing.Size(111, 19);
            this.Label1.TabIndex = 4;
            this.Label1.Text = "Proxy Address";
            // 
            // txtProxyPort
            // 
            this.txtProxyPort.Location = new System.Drawing.Point(127, 150);
            this.txtProxyPort.Name = "txtProxyPort";
            this.txtProxyPort.Size = new System.Drawing.Size(292, 20);
            this.txtProxyPort.TabIndex = 7;
            // 
            // Label2
            // 
            this.Label2.Location = new System.Drawing.Point(10, 151);
            this.Label2.Name = "Label2";
            this.Label2.Size = new System.Drawing.Size(111, 19);
            this.Label2.TabIndex = 6;
            this.Label2.Text = "Proxy Port";
            // 
            // txtUser
            // 
            this.txtUser.Location = new System.Drawing.Point(127, 176);
            this.txtUser.Name = "txtUser";
            this.txtUser.Size = new System.Drawing.Size(292, 20);
            this.txtUser.TabIndex = 9;
            // 
            // Label3
            // 
            this.Label3.Location = new System.Drawing.Point(10, 177);
            this.Label3.Name = "Label3";
            this.Label3.Size = new System.Drawing.Size(111, 19);
            this.Label3.TabIndex = 8;
            this.Label3.Text = "Username";
            // 
            // txtPassword
            // 
            this.txtPassword.Location = new System.Drawing.Point(127, 202);
            this.txtPassword.Name = "txtPassword";
            this.txtPassword.Size = new System.Drawing.Size(292, 20);
            this.txtPassword.TabIndex = 11;
            // 
            // Label4
            // 
            this.Label4.Location = new System.Drawing.Point(10, 205);
            this.Label4.Name = "Label4";
            this.Label4.Size = new System.Drawing.Size(111, 19);
            this.Label4.TabIndex = 10;
            this.Label4.Text = "Password";
            // 
            // txtDomain
            // 
            this.txtDomain.Location = new System.Drawing.Point(127, 228);
            this.txtDomain.Name = "txtDomain";
            this.txtDomain.Size = new System.Drawing.Size(292, 20);
            this.txtDomain.TabIndex = 13;
            // 
            // Label5
            // 
            this.Label5.Location = new System.Drawing.Point(10, 229);
            this.Label5.Name = "Label5";
            this.Label5.Size = new System.Drawing.Size(111, 19);
            this.Label5.TabIndex = 12;
            this.Label5.Text = "Domain";
            // 
            // useWebService
            // 
            this.useWebService.AutoSize = true;
            this.useWebService.Location = new System.Drawing.Point(127, 87);
            this.useWebService.Name = "useWebService";
            this.useWebService.Size = new System.Drawing.Size(215, 17);
            this.useWebService.TabIndex = 16;
            this.useWebService.Text = "Use Old Web Service rather than REST";
            this.useWebService.UseVisualStyleBackColor = true;
            // 
            // dlgWebService
            // 
            this.AutoScaleDimensions = new System.Drawing.SizeF(6F, 13F);
            this.AutoScaleMode = System.Windows.Forms.AutoScaleMode.Font;
            this.ClientSize = new System.Drawing.Size(428, 300);
            this.Controls.Add(this.useWebService);
            this.Controls.Add(this.txtDomain);
            this.Controls.Add(this.Label5);
            this.Controls.Add(this.txtPassword);
            this.Controls.Add(this.Label4);
            this.Controls.Add(this.txtUser);
            this.Controls.Add(this.Label3);
            this.Controls.Add(this.txtProxyPort);
            this.Controls.Add(this.Label2);
            this.Controls.Add(this.txtProxyAddress);
            this.Controls.Add(this.Label1);
            this.Controls.Add(this.txtWebSiteKey);
            this.Controls.Add(this.LabelKey);
            this.Controls.Add(this.OK_Button);
            this.Controls.Add(this.txtWebService);
            this.Controls.Add(this.LabelControl5);
            this.Controls.Add(this.Cancel_Button);
            this.Icon = ((System.Drawing.Icon)(resources.GetObject("$this.Icon")));
            this.Name = "dlgWebService";
            this.StartPosition = System.Windows.Forms.FormStartPosition.CenterParent;
            this.Text = "Enter Web Service URL";
            this.Load += new System.EventHandler(this.dlgWebService_Load);
            this.ResumeLayout(false);
            this.PerformLayout();

        }
        #endregion

    }
    #pragma warning restore IDE1006 // Naming Styles

}
