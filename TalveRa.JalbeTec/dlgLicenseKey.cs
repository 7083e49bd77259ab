/*
 * Lets the user view and replace the license key kept in the System table of the database named by
 * PSGlobals.SystemDSN. The constructor loads that connection string, reads the stored encrypted
 * value and shows it decrypted. OK checks the typed key with LicenceKey.IsSerialNumberValid for
 * "WEB". A valid key is encrypted, written back with an update-or-insert, and followed by an
 * application restart. An invalid key clears the box and leaves the dialog open.
 */
using TalveRa.JalbeTec.Classes;
using Exponential.Shared.Utility;
using System;
using System.ComponentModel;
using System.Diagnostics;
using System.Drawing;
using System.Windows.Forms;

namespace TalveRa.JalbeTec
{
    public class dlgLicenseKey : Form
    {
        /// <summary>
        /// Connection string copied from PSGlobals.SystemDSN in the constructor. LoadLicenceKey and
        /// SaveLicenseKey each open their own connection with it.
        /// </summary>
        private readonly string SystemDSN;

        // Form overrides dispose to clean up the component list.
        protected override void Dispose(bool disposing)
        {
            try
            {
                if (disposing)
                {
                    if (components is not null)
                    {
                        components.Dispose();
                    }
                }
            }
            finally
            {
                base.Dispose(disposing);
            }
        }

        // Required by the Windows Form Designer
        private IContainer components;
        internal Button OK_Button;
        internal TextBox txtLicenseKey;
        internal Label LabelControl4;
        internal Button Cancel_Button;

        // NOTE: The following procedure is required by the Windows Form Designer
        // It can be modified using the Windows Form Designer.  
        // Do not modify it using the code editor.
        [DebuggerStepThrough()]
        private void InitializeComponent()
        {
            var resources = new ComponentResourceManager(typeof(dlgLicenseKey));
            OK_Button = new Button();
            OK_Button.Click += new EventHandler(OK_Button_Click);
            txtLicenseKey = new TextBox();
            LabelControl4 = new Label();
            Cancel_Button = new Button();
            Cancel_Button.Click += new EventHandler(Cancel_Button_Click);
            SuspendLayout();
            // 
            // OK_Button
            // 
            OK_Button.Anchor = AnchorStyles.None;
            OK_Button.Location = new Point(277, 42);
            OK_Button.Name = "OK_Button";
            OK_Button.Size = new Size(67, 23);
            OK_Button.TabIndex = 2;
            OK_Button.Text = "OK";
            // 
            // txtLicenseKey
            // 
            txtLicenseKey.Location = new Point(101, 12);
            txtLicenseKey.Name = "txtLicenseKey";
            txtLicenseKey.Size = new Size(317, 20);
            txtLicenseKey.TabIndex = 1;
            // 
            // LabelControl4
            // 
            LabelControl4.Location = new Point(10, 13);
            LabelControl4.Name = "LabelControl4";
            LabelControl4.Size = new Size(85, 13);
            LabelControl4.TabIndex = 0;
            LabelControl4.Text = "License Key";
            // 
            // Cancel_Button
            // 
            Cancel_Button.Anchor = AnchorStyles.None;
            Cancel_Button.DialogResult = DialogResult.Cancel;
            Cancel_Button.Location = new Point(350, 42);
            Cancel_Button.Name = "Cancel_Button";
            Cancel_Button.Size = new Size(67, 23);
            Cancel_Button.TabIndex = 3;
            Cancel_Button.Text = "Cancel";
            // 
            // dlgLicenseKey
            // 
            AutoScaleDimensions = new SizeF(6f, 13f);
            AutoScaleMode = AutoScaleMode.Font;
            ClientSize = new Size(429, 77);
            Controls.Add(OK_Button);
            Controls.Add(txtLicenseKey);
            Controls.Add(LabelControl4);
            Controls.Add(Cancel_Button);
            Icon = (Icon)resources.GetObject("$this.Icon");
            Name = "dlgLicenseKey";
            StartPosition = FormStartPosition.CenterParent;
            Text = "Enter License Key";
            Load += new EventHandler(dlgLicenseKey_Load);
            ResumeLayout(false);
            PerformLayout();
        }
        public void Cancel_Button_Click(object sender, EventArgs e)
        {
            DialogResult = DialogResult.Cancel;
            Close();
        }

        /// <summary>
        /// Holds the key in encrypted form. LoadLicenceKey fills it, OK_Button_Click sets it, and
        /// SaveLicenseKey writes it.
        /// </summary>
        private string license = "";
        private void LoadLicenceKey()
        {
            // Reset first, so if no row matches the field ends up as an empty string.
            license = "";
            using (var con = new System.Data.SqlClient.SqlConnection(SystemDSN))
            {
                con.Open();
                using (var cmd = new System.Data.SqlClient.SqlCommand("select Buffer from System where Type = 'W' and KeyField = 'MAIN' and SubKey = '0001'", con))
                {
                    var res = cmd.ExecuteScalar();
                    // ExecuteScalar gives null when no row matches; that case becomes an empty
                    // string.
                    license = res is null ? "" : res.ToString();
                }
            }
        }

        private void SaveLicenseKey()
        {
            using (var con = new System.Data.SqlClient.SqlConnection(SystemDSN))
            {
                con.Open();
                // The update runs first. If it changed no rows, @@ROWCOUNT is 0 and the same
                // @Buffer value is inserted as a new row, so one command works whether or not the
                // row exists.
                using (var cmd = new System.Data.SqlClient.SqlCommand("update dbo.System set Buffer = @Buffer where Type = 'W' and KeyField = 'MAIN' and SubKey = '0001'; " + "if @@ROWCOUNT = 0 insert into dbo.System(Type,KeyField,SubKey,Buffer) values ('W','MAIN','0001', @Buffer );", con))
                {
                    cmd.CommandType = System.Data.CommandType.Text;
                    cmd.Parameters.AddWithValue("@Buffer", license);
                    cmd.ExecuteNonQuery();
                }
            }
        }
        public void OK_Button_Click(object sender, EventArgs e)
        {
            string lic = txtLicenseKey.Text.Trim();
            // Empty or whitespace-only input does nothing, and the dialog stays open.
            if (lic == "")
                return;

            if (LicenceKey.IsSerialNumberValid(lic, "WEB"))
            {
                // The key is stored encrypted; the constructor decrypts it when showing it.
                lic = Crypto.StringEncrypt(lic);
                license = lic;
                SaveLicenseKey();
                MessageBox.Show(CMPublishWeb.dlgLicenseKey_OK_Button_Click_Licence_key_successfully_saved__The_application_will_now_restart_, CMPublishWeb.dlgLicenseKey_OK_Button_Click_Information, MessageBoxButtons.OK, MessageBoxIcon.Information, MessageBoxDefaultButton.Button2);
                // The restart comes after the message box, so the confirmation is seen first.
                Application.Restart();
            }
            else
            {
                MessageBox.Show(CMPublishWeb.dlgLicenseKey_OK_Button_Click_Invalid_Licence_Key__Please_enter_a_valid_licence_key_, CMPublishWeb.dlgLicenseKey_OK_Button_Click_Information, MessageBoxButtons.OK, MessageBoxIcon.Information, MessageBoxDefaultButton.Button2);
                // Cleared on failure; nothing is saved.
                txtLicenseKey.Text = string.Empty;
            }
        }

        public dlgLicenseKey()
        {
            InitializeComponent();
            // LoadSystemDsn must run before SystemDSN is copied, and LoadLicenceKey needs
            // SystemDSN, so these calls must stay in this order.
            PSGlobals.LoadSystemDsn();
            SystemDSN = PSGlobals.SystemDSN;
            LoadLicenceKey();
            txtLicenseKey.Text = Crypto.StringDecrypt(license);
        }
        private void dlgLicenseKey_Load(object sender, EventArgs e)
        {
            this.BringToFront();
        }
    }
}
