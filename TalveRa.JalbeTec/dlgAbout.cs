using System;
using System.ComponentModel;
using System.Diagnostics;
using System.Drawing;
using System.Reflection;
using System.Windows.Forms;
using TalveRa.JalbeTec.Classes;

namespace TalveRa.JalbeTec
{


    public class dlgAbout : Form
    {
        /// <summary>
        /// Empty until dlgAbout_Load copies PSGlobals.SystemDSN into it; LoadLicenceKey opens its
        /// connection with this value.
        /// </summary>
        private string strSystemDSN = "";

        #region Windows Form Designer generated code

        public dlgAbout()
        {

            InitializeComponent();
        }



        /// <summary>
        /// Expects strSystemDSN to be set already, because the licence steps read from the
        /// database.
        /// </summary>
        private void LoadAboutInformation()
        {
            // Version
            lblVersion.Text = string.Format(CMPublishWeb.dlgAbout_LoadAboutInformation_Version___0_, Assembly.GetExecutingAssembly().GetName().Version);

            // Title
            var myAssembly = Assembly.GetExecutingAssembly();
            var myAttributes = myAssembly.GetCustomAttributes(typeof(AssemblyTitleAttribute), true);
            // Assemblies without a title attribute keep the label text from the resource file.
            if (myAttributes.Length > 0)
            {
                var myTitle = ((AssemblyTitleAttribute) myAttributes[0]).Title;
                lblAboutName.Text = string.Format(CMPublishWeb.dlgAbout_LoadAboutInformation_About___0_, myTitle);
            }

            // Copyright
            myAttributes = myAssembly.GetCustomAttributes(typeof(AssemblyCopyrightAttribute), true);
            if (myAttributes.Length > 0)
            {
                var myCopyright = ((AssemblyCopyrightAttribute) myAttributes[0]).Copyright;
                lblCopyright.Text = myCopyright;
            }
            // The check uses the key read by LoadLicenceKey with the product code "WEB", while the
            // key shown below is loaded separately through UtilityFunctions from
            // PSGlobals.SystemDSN.
            LicenceKey.IsSerialNumberValid(Exponential.Shared.Utility.Crypto.StringDecrypt(LoadLicenceKey()), "WEB");
            LicenceKey.LicenseKey = Exponential.Shared.Utility.Crypto.StringDecrypt(UtilityFunctions.LoadLicenseKey(PSGlobals.SystemDSN));
            lblLicenceKey.Text = string.Format(CMPublishWeb.dlgAbout_LoadAboutInformation_Licence_Key___0_, LicenceKey.LicenseKey);
            // A key with zero licensed users is shown with the demo wording wrapped around the key
            // text already on the label.
            if (LicenceKey.LicencedUsers() == 0)
            {
                lblLicenceKey.Text = string.Format(CMPublishWeb.dlgAbout_LoadAboutInformation__0___DEMO_, lblLicenceKey.Text);
            }
            lblLicencedProduct.Text = string.Format(CMPublishWeb.dlgAbout_LoadAboutInformation_Licensed_Products___0_, LicenceKey.LicencedProducts());
            lblLicencedUsers.Text = string.Format(CMPublishWeb.dlgAbout_LoadAboutInformation_Licensed_Users___0_, LicenceKey.LicencedUsers());
            // Always CommonApplicationData with "TalveRa" appended, whatever the licence
            // state.
            lblFolder.Text = System.IO.Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.CommonApplicationData), "TalveRa");
        }



        private string LoadLicenceKey()
        {
            string ret;

            // The using blocks dispose the command and connection even if Open or the query
            // throws; the exception still propagates to the Load handler.
            using (var cn = new System.Data.SqlClient.SqlConnection(strSystemDSN))

            {
                cn.Open();
                using (var cm = new System.Data.SqlClient.SqlCommand("select Buffer from System where Type = 'W' and KeyField = 'MAIN' and SubKey = '0001'", cn))
                {
                    var r = cm.ExecuteScalar();
                    // ExecuteScalar gives null when no row matches, which becomes an empty string;
                    // a database NULL also ends up empty through DBNull.ToString.
                    ret = r == null ? "" : r.ToString();
                }
                cn.Close();
            }

            return ret;
        }

        /// <summary>
        /// Loading the DSN before LoadAboutInformation is the order the licence lookup depends on.
        /// </summary>
        public void dlgAbout_Load(object sender, EventArgs e)
        {

            PSGlobals.LoadSystemDsn();
            strSystemDSN = PSGlobals.SystemDSN;
            LoadAboutInformation();

            BringToFront();
        }

        public void lblExponential_LinkClicked(object sender, LinkLabelLinkClickedEventArgs e)
        {
            // Passes the address to the shell, which opens it with the default handler.
            Process.Start("http://www.vendor-site.example");
        }

        #region IDisposable Support

        /// <summary>
        /// The base Dispose runs in finally, so the form is released even if disposing the
        /// component container throws.
        /// </summary>
        protected override void Dispose(bool disposing)
        {
            try
            {
                if (disposing)
                {
                    if (components != null) components.Dispose();
                }
            }
            finally
            {
                base.Dispose(disposing);
            }
        }

        #endregion

        /// <summary>
        /// Wires the Load and LinkClicked handlers, so LoadAboutInformation runs only when the form
        /// is first shown.
        /// </summary>
        private void InitializeComponent()
        {
            var resources = new ComponentResourceManager(typeof(dlgAbout));
            lblAboutName = new Label();
            lblVersion = new Label();
            Panel1 = new Panel();
            lblFolder = new Label();
            lblExponential = new LinkLabel();
            lblAllRightReserved = new Label();
            lblCopyright = new Label();
            lblLicencedProduct = new Label();
            lblLicencedUsers = new Label();
            lblLicenceKey = new Label();
            Label2 = new Label();
            Panel1.SuspendLayout();
            SuspendLayout();
            // 
            // lblAboutName
            // 
            resources.ApplyResources(lblAboutName, "lblAboutName");
            lblAboutName.Name = "lblAboutName";
            // 
            // lblVersion
            // 
            resources.ApplyResources(lblVersion, "lblVersion");
            lblVersion.Name = "lblVersion";
            // 
            // Panel1
            // 
            Panel1.BackColor = Color.White;
            Panel1.BorderStyle = BorderStyle.Fixed3D;
            Panel1.Controls.Add(lblFolder);
            Panel1.Controls.Add(lblExponential);
            Panel1.Controls.Add(lblAllRightReserved);
            Panel1.Controls.Add(lblCopyright);
            Panel1.Controls.Add(lblLicencedProduct);
            Panel1.Controls.Add(lblLicencedUsers);
            Panel1.Controls.Add(lblLicenceKey);
            Panel1.Controls.Add(Label2);
            Panel1.Controls.Add(lblAboutName);
            Panel1.Controls.Add(lblVersion);
            resources.ApplyResources(Panel1, "Panel1");
            Panel1.Name = "Panel1";
            // 
            // lblFolder
            // 
            resources.ApplyResources(lblFolder, "lblFolder");
            lblFolder.Name = "lblFolder";
            // 
            // lblExponential
            // 
            lblExponential.ActiveLinkColor = Color.FromArgb(224, 224, 224);
            resources.ApplyResources(lblExponential, "lblExponential");
            lblExponential.LinkColor = Color.FromArgb(64, 64, 64);
            lblExponential.Name = "lblExponential";
            lblExponential.TabStop = true;
            lblExponential.VisitedLinkColor = Color.FromArgb(64, 64, 64);
            lblExponential.LinkClicked += lblExponential_LinkClicked;
            // 
            // lblAllRightReserved
            // 
            resources.ApplyResources(lblAllRightReserved, "lblAllRightReserved");
            lblAllRightReserved.Name = "lblAllRightReserved";
            // 
            // lblCopyright
            // 
            resources.ApplyResources(lblCopyright, "lblCopyright");
            lblCopyright.Name = "lblCopyright";
            // 
            // lblLicencedProduct
            // 
            resources.ApplyResources(lblLicencedProduct, "lblLicencedProduct");
            lblLicencedProduct.Name = "lblLicencedProduct";
            // 
            // lblLicencedUsers
            // 
            resources.ApplyResources(lblLicencedUsers, "lblLicencedUsers");
            lblLicencedUsers.Name = "lblLicencedUsers";
            // 
            // lblLicenceKey
            // 
            resources.ApplyResources(lblLicenceKey, "lblLicenceKey");
            lblLicenceKey.Name = "lblLicenceKey";
            // 
            // Label2
            // 
            resources.ApplyResources(Label2, "Label2");
            Label2.ForeColor = Color.Silver;
            Label2.Name = "Label2";
            // 
            // dlgAbout
            // 
            resources.ApplyResources(this, "$this");
            AutoScaleMode = AutoScaleMode.Font;
            Controls.Add(Panel1);
            FormBorderStyle = FormBorderStyle.FixedSingle;
            MaximizeBox = false;
            MinimizeBox = false;
            Name = "dlgAbout";
            Load += dlgAbout_Load;
            Panel1.ResumeLayout(false);
            Panel1.PerformLayout();
            ResumeLayout(false);
        }

        #endregion

        #region Variables

        private Container components = null;

        #endregion




        internal Label lblAboutName;
        internal Label lblVersion;
        internal Panel Panel1;
        internal Label Label2;
        internal Label lblAllRightReserved;
        internal Label lblCopyright;
        internal System.Windows.Forms.Label lblLicencedProduct;
        internal System.Windows.Forms.Label lblLicencedUsers;
        internal System.Windows.Forms.Label lblLicenceKey;
        internal System.Windows.Forms.LinkLabel lblExponential;
        internal System.Windows.Forms.Label lblFolder;
    }
}
