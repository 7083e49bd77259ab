/*
 * Lets the user edit the Internet Services folder for one company letter. The constructor loads
 * the stored path through PSGlobals and shows it with its last eight characters removed. The
 * browse button opens a folder dialog at the typed path. OK stores the trimmed text as an
 * "Internet Services" connection node in the app settings and saves them at once. It can then
 * mirror the path into registry values under a key for the letter, and finally reloads the path
 * into PSGlobals and closes with DialogResult.OK.
 */
using TalveRa.JalbeTec.Classes;
using Exponential.Shared.Utility;
using System;
using System.Diagnostics;
using System.Drawing;
using System.Xml;

namespace TalveRa.JalbeTec
{
    public class dlgInternetServices : System.Windows.Forms.Form
    {
        /// <summary>
        /// Company letter that the path is loaded and saved under; it is "A" when the constructor
        /// gets an empty string.
        /// </summary>
        public string strCompanyLetter;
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
        private System.ComponentModel.IContainer components;
        internal System.Windows.Forms.Button cmdBrowseTemp;
        internal System.Windows.Forms.Button OK_Button;
        internal System.Windows.Forms.TextBox txtISPath;
        internal System.Windows.Forms.Button Cancel_Button;
        internal System.Windows.Forms.Label LabelControl6;
        internal System.Windows.Forms.FolderBrowserDialog fbdBrowse;

        // NOTE: The following procedure is required by the Windows Form Designer
        // It can be modified using the Windows Form Designer.  
        // Do not modify it using the code editor.
        [DebuggerStepThrough()]
        private void InitializeComponent()
        {
            System.ComponentModel.ComponentResourceManager resources = new System.ComponentModel.ComponentResourceManager(typeof(dlgInternetServices));
            cmdBrowseTemp = new System.Windows.Forms.Button();
            cmdBrowseTemp.Click += new System.EventHandler(cmdBrowseTemp_Click);
            OK_Button = new System.Windows.Forms.Button();
            OK_Button.Click += new System.EventHandler(OK_Button_Click);
            txtISPath = new System.Windows.Forms.TextBox();
            Cancel_Button = new System.Windows.Forms.Button();
            Cancel_Button.Click += new System.EventHandler(Cancel_Button_Click);
            LabelControl6 = new System.Windows.Forms.Label();
            fbdBrowse = new System.Windows.Forms.FolderBrowserDialog();
            SuspendLayout();
            // 
            // cmdBrowseTemp
            // 
            cmdBrowseTemp.Location = new System.Drawing.Point(392, 12);
            cmdBrowseTemp.Name = "cmdBrowseTemp";
            cmdBrowseTemp.Size = new System.Drawing.Size(26, 20);
            cmdBrowseTemp.TabIndex = 2;
            cmdBrowseTemp.Text = "...";
            cmdBrowseTemp.UseVisualStyleBackColor = true;
            // 
            // OK_Button
            // 
            OK_Button.Anchor = System.Windows.Forms.AnchorStyles.None;
            OK_Button.Location = new System.Drawing.Point(278, 45);
            OK_Button.Name = "OK_Button";
            OK_Button.Size = new System.Drawing.Size(67, 23);
            OK_Button.TabIndex = 3;
            OK_Button.Text = "OK";
            // 
            // txtISPath
            // 
            txtISPath.Location = new System.Drawing.Point(98, 12);
            txtISPath.Name = "txtISPath";
            txtISPath.Size = new System.Drawing.Size(290, 20);
            txtISPath.TabIndex = 1;
            // 
            // Cancel_Button
            // 
            Cancel_Button.Anchor = System.Windows.Forms.AnchorStyles.None;
            Cancel_Button.DialogResult = System.Windows.Forms.DialogResult.Cancel;
            Cancel_Button.Location = new System.Drawing.Point(351, 45);
            Cancel_Button.Name = "Cancel_Button";
            Cancel_Button.Size = new System.Drawing.Size(67, 23);
            Cancel_Button.TabIndex = 4;
            Cancel_Button.Text = "Cancel";
            // 
            // LabelControl6
            // 
            LabelControl6.Location = new System.Drawing.Point(7, 13);
            LabelControl6.Name = "LabelControl6";
            LabelControl6.Size = new System.Drawing.Size(85, 13);
            LabelControl6.TabIndex = 0;
            LabelControl6.Text = "Internet Services";
            // 
            // dlgInternetServices
            // 
            AutoScaleDimensions = new System.Drawing.SizeF(6f, 13f);
            AutoScaleMode = System.Windows.Forms.AutoScaleMode.Font;
            ClientSize = new System.Drawing.Size(423, 84);
            Controls.Add(cmdBrowseTemp);
            Controls.Add(OK_Button);
            Controls.Add(txtISPath);
            Controls.Add(Cancel_Button);
            Controls.Add(LabelControl6);
            Icon = (Icon)resources.GetObject("$this.Icon");
            Name = "dlgInternetServices";
            StartPosition = System.Windows.Forms.FormStartPosition.CenterParent;
            Text = "Enter Internet Services Path";
            Load += new System.EventHandler(dlgInternetServices_Load);
            ResumeLayout(false);
            PerformLayout();
        }
        public void cmdBrowseTemp_Click(object sender, System.EventArgs e)
        {
            // Opens at the typed path. The text box is replaced only if the user confirms a
            // folder.
            fbdBrowse.SelectedPath = txtISPath.Text;
            if (fbdBrowse.ShowDialog() == System.Windows.Forms.DialogResult.OK)
            {
                txtISPath.Text = fbdBrowse.SelectedPath;
            }
        }
        public void Cancel_Button_Click(object sender, System.EventArgs e)
        {
            // Closes without saving anything.
            DialogResult = System.Windows.Forms.DialogResult.Cancel;
            Close();
        }

        public void OK_Button_Click(object sender, System.EventArgs e)
        {
            // Settings are saved as soon as the node is set, before the optional registry writes.
            XmlNode node = PSGlobals.appSettings.NewConnection("Internet Services");
            PSGlobals.appSettings.AddAttribute(node, "Folder_Path", txtISPath.Text.Trim());
            PSGlobals.appSettings.SetConnection(strCompanyLetter, node);
            PSGlobals.appSettings.SaveSettings();
            // Registry values are written only when MaintainRegistry is exactly "Y". The key name
            // ends in the company letter.
            if (PSGlobals.appSettings.GetValue("@", "MaintainRegistry") == "Y")
            {
                PSGlobals.WriteRegistryBinary("Data Sources\\Internet Services Folder for Company " + strCompanyLetter, "DS Connection", Crypto.StringEncrypt(""));
                PSGlobals.WriteRegistryString("Data Sources\\Internet Services Folder for Company " + strCompanyLetter, "DS Connection Type", "0");
                PSGlobals.WriteRegistryString("Data Sources\\Internet Services Folder for Company " + strCompanyLetter, "DS Local Path", txtISPath.Text.Trim());
                PSGlobals.WriteRegistryString("Data Sources\\Internet Services Folder for Company " + strCompanyLetter, "DS Local Type", "14");
                PSGlobals.WriteRegistryString("Data Sources\\Internet Services Folder for Company " + strCompanyLetter, "DS Name", "");
                PSGlobals.WriteRegistryString("Data Sources\\Internet Services Folder for Company " + strCompanyLetter, "DS Provider", "Text");
                PSGlobals.WriteRegistryString("Data Sources\\Internet Services Folder for Company " + strCompanyLetter, "DS Server Login", "0");
                PSGlobals.WriteRegistryString("Data Sources\\Internet Services Folder for Company " + strCompanyLetter, "DS UID", "");
                PSGlobals.WriteRegistryBinary("Data Sources\\Internet Services Folder for Company " + strCompanyLetter, "DS Pwd", "");
            }
            // Reloads the path for the letter into PSGlobals after saving, before the dialog
            // closes.
            PSGlobals.LoadInternetServicesPath(strCompanyLetter);
            DialogResult = System.Windows.Forms.DialogResult.OK;
            Close();
        }

        public dlgInternetServices(string strLet)
        {
            InitializeComponent();
            // This call is required by the Windows Form Designer.
            if (strLet == "")
                strLet = "A";
            strCompanyLetter = strLet;
            // Loads the DSN and then the stored path for the letter; only after that is
            // PSGlobals.InternetServices read.
            PSGlobals.LoadDsn(strLet);
            PSGlobals.LoadInternetServicesPath(strLet);
            var folder = PSGlobals.InternetServices;
            // A non-empty stored value is shown without its last eight characters, so a
            // 20-character value shows its first 12. An empty value is shown as is. OK stores the
            // text box contents, trimmed.
            txtISPath.Text = folder != "" ? folder.Substring(0, folder.Length - 8) : PSGlobals.InternetServices;
        }

        private void dlgInternetServices_Load(object sender, EventArgs e)
        {
            this.BringToFront();
        }
    }
}
