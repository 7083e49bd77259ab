/*
 * Lets the user edit, for one company letter, the folder for images and the folder for question
 * answer images, along with four check boxes that choose how answer images are split into
 * subfolders. The constructor loads the current values through PSGlobals and copies them into the
 * controls. Both browse buttons share one FolderBrowserDialog, which opens at the matching text
 * box's path. OK stores each folder as its own connection node in the shared app settings, can
 * also mirror the images folder into registry values, saves the settings once, and reloads both
 * paths into PSGlobals before closing with DialogResult.OK.
 */
using TalveRa.JalbeTec.Classes;
using Exponential.Shared.Utility;
using System;
using System.Diagnostics;
using System.Drawing;
using System.Xml;

namespace TalveRa.JalbeTec
{
    public class dlgImagesPath : System.Windows.Forms.Form
    {
        /// <summary>
        /// Company letter that the settings are read and written under. The constructor sets it,
        /// and uses "A" when it is given an empty string.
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
        internal System.Windows.Forms.TextBox txtIMPath;
        internal System.Windows.Forms.Button Cancel_Button;
        internal System.Windows.Forms.Label LabelControl6;
        internal System.Windows.Forms.FolderBrowserDialog fbdBrowse;
        internal System.Windows.Forms.Button cmdBrowseQI;
        internal System.Windows.Forms.TextBox txtQIPath;
        internal System.Windows.Forms.Label label1;
        /// <summary>
        /// The four check boxes are filled from the PSGlobals AnswerImagePathBy flags and saved as
        /// "Y" or "N" attributes on the answer images node.
        /// </summary>
        private System.Windows.Forms.CheckBox chkRepFolder;
        private System.Windows.Forms.CheckBox chkAccFolder;
        private System.Windows.Forms.CheckBox chkQIDFolder;
        private System.Windows.Forms.CheckBox chkQNFolder;

        // NOTE: The following procedure is required by the Windows Form Designer
        // It can be modified using the Windows Form Designer.  
        // Do not modify it using the code editor.
        [DebuggerStepThrough()]
        private void InitializeComponent()
        {
            System.ComponentModel.ComponentResourceManager resources = new System.ComponentModel.ComponentResourceManager(typeof(dlgImagesPath));
            cmdBrowseTemp = new System.Windows.Forms.Button();
            cmdBrowseTemp.Click += new System.EventHandler(cmdBrowseTemp_Click);
            OK_Button = new System.Windows.Forms.Button();
            OK_Button.Click += new System.EventHandler(OK_Button_Click);
            txtIMPath = new System.Windows.Forms.TextBox();
            Cancel_Button = new System.Windows.Forms.Button();
            Cancel_Button.Click += new System.EventHandler(Cancel_Button_Click);
            LabelControl6 = new System.Windows.Forms.Label();
            fbdBrowse = new System.Windows.Forms.FolderBrowserDialog();
            cmdBrowseQI = new System.Windows.Forms.Button();
            cmdBrowseQI.Click += new System.EventHandler(cmdBrowseQI_Click);
            txtQIPath = new System.Windows.Forms.TextBox();
            label1 = new System.Windows.Forms.Label();
            chkRepFolder = new System.Windows.Forms.CheckBox();
            chkAccFolder = new System.Windows.Forms.CheckBox();
            chkQIDFolder = new System.Windows.Forms.CheckBox();
            chkQNFolder = new System.Windows.Forms.CheckBox();
            SuspendLayout();
            // 
            // cmdBrowseTemp
            // 
            cmdBrowseTemp.Location = new System.Drawing.Point(392, 12);
            cmdBrowseTemp.Name = "cmdBrowseTemp";
            cmdBrowseTemp.Size = new System.Drawing.Size(26, 20);
            cmdBrowseTemp.TabIndex = 3;
            cmdBrowseTemp.Text = "...";
            cmdBrowseTemp.UseVisualStyleBackColor = true;
            // 
            // OK_Button
            // 
            OK_Button.Anchor = (System.Windows.Forms.AnchorStyles)(System.Windows.Forms.AnchorStyles.Bottom | System.Windows.Forms.AnchorStyles.Right);
            OK_Button.Location = new System.Drawing.Point(281, 158);
            OK_Button.Name = "OK_Button";
            OK_Button.Size = new System.Drawing.Size(67, 23);
            OK_Button.TabIndex = 11;
            OK_Button.Text = "OK";
            // 
            // txtIMPath
            // 
            txtIMPath.Location = new System.Drawing.Point(98, 12);
            txtIMPath.Name = "txtIMPath";
            txtIMPath.Size = new System.Drawing.Size(290, 20);
            txtIMPath.TabIndex = 2;
            // 
            // Cancel_Button
            // 
            Cancel_Button.Anchor = (System.Windows.Forms.AnchorStyles)(System.Windows.Forms.AnchorStyles.Bottom | System.Windows.Forms.AnchorStyles.Right);
            Cancel_Button.DialogResult = System.Windows.Forms.DialogResult.Cancel;
            Cancel_Button.Location = new System.Drawing.Point(354, 158);
            Cancel_Button.Name = "Cancel_Button";
            Cancel_Button.Size = new System.Drawing.Size(67, 23);
            Cancel_Button.TabIndex = 12;
            Cancel_Button.Text = "Cancel";
            // 
            // LabelControl6
            // 
            LabelControl6.Location = new System.Drawing.Point(7, 13);
            LabelControl6.Name = "LabelControl6";
            LabelControl6.Size = new System.Drawing.Size(85, 13);
            LabelControl6.TabIndex = 1;
            LabelControl6.Text = "Images Path";
            // 
            // cmdBrowseQI
            // 
            cmdBrowseQI.Location = new System.Drawing.Point(392, 53);
            cmdBrowseQI.Name = "cmdBrowseQI";
            cmdBrowseQI.Size = new System.Drawing.Size(26, 20);
            cmdBrowseQI.TabIndex = 6;
            cmdBrowseQI.Text = "...";
            cmdBrowseQI.UseVisualStyleBackColor = true;
            // 
            // txtQIPath
            // 
            txtQIPath.Location = new System.Drawing.Point(98, 53);
            txtQIPath.Name = "txtQIPath";
            txtQIPath.Size = new System.Drawing.Size(290, 20);
            txtQIPath.TabIndex = 5;
            // 
            // label1
            // 
            label1.Location = new System.Drawing.Point(7, 54);
            label1.Name = "label1";
            label1.Size = new System.Drawing.Size(85, 31);
            label1.TabIndex = 4;
            label1.Text = "Question Answer Images";
            // 
            // chkRepFolder
            // 
            chkRepFolder.AutoSize = true;
            chkRepFolder.Location = new System.Drawing.Point(98, 124);
            chkRepFolder.Name = "chkRepFolder";
            chkRepFolder.Size = new System.Drawing.Size(93, 17);
            chkRepFolder.TabIndex = 9;
            chkRepFolder.Text = "Folder By Rep";
            chkRepFolder.UseVisualStyleBackColor = true;
            // 
            // chkAccFolder
            // 
            chkAccFolder.AutoSize = true;
            chkAccFolder.Location = new System.Drawing.Point(245, 124);
            chkAccFolder.Name = "chkAccFolder";
            chkAccFolder.Size = new System.Drawing.Size(113, 17);
            chkAccFolder.TabIndex = 10;
            chkAccFolder.Text = "Folder By Account";
            chkAccFolder.UseVisualStyleBackColor = true;
            // 
            // chkQIDFolder
            // 
            chkQIDFolder.AutoSize = true;
            chkQIDFolder.Location = new System.Drawing.Point(245, 89);
            chkQIDFolder.Name = "chkQIDFolder";
            chkQIDFolder.Size = new System.Drawing.Size(126, 17);
            chkQIDFolder.TabIndex = 8;
            chkQIDFolder.Text = "Folder By QuestionID";
            chkQIDFolder.UseVisualStyleBackColor = true;
            // 
            // chkQNFolder
            // 
            chkQNFolder.AutoSize = true;
            chkQNFolder.Location = new System.Drawing.Point(98, 89);
            chkQNFolder.Name = "chkQNFolder";
            chkQNFolder.Size = new System.Drawing.Size(132, 17);
            chkQNFolder.TabIndex = 7;
            chkQNFolder.Text = "Folder By Questionaire";
            chkQNFolder.UseVisualStyleBackColor = true;
            // 
            // dlgImagesPath
            // 
            AutoScaleDimensions = new System.Drawing.SizeF(6f, 13f);
            AutoScaleMode = System.Windows.Forms.AutoScaleMode.Font;
            ClientSize = new System.Drawing.Size(433, 191);
            Controls.Add(chkQIDFolder);
            Controls.Add(chkQNFolder);
            Controls.Add(chkAccFolder);
            Controls.Add(chkRepFolder);
            Controls.Add(cmdBrowseQI);
            Controls.Add(txtQIPath);
            Controls.Add(label1);
            Controls.Add(cmdBrowseTemp);
            Controls.Add(OK_Button);
            Controls.Add(txtIMPath);
            Controls.Add(Cancel_Button);
            Controls.Add(LabelControl6);
            Icon = (Icon)resources.GetObject("$this.Icon");
            Name = "dlgImagesPath";
            StartPosition = System.Windows.Forms.FormStartPosition.CenterParent;
            Text = "Enter Images Path";
            Load += new System.EventHandler(dlgImagesPath_Load);
            ResumeLayout(false);
            PerformLayout();
        }
        public void Cancel_Button_Click(object sender, System.EventArgs e)
        {
            // Closes without changing any settings. The designer also gives this button a Cancel
            // DialogResult.
            DialogResult = System.Windows.Forms.DialogResult.Cancel;
            Close();
        }

        public void OK_Button_Click(object sender, System.EventArgs e)
        {
            // A new node named for the folder kind gets the trimmed path as Folder_Path, and is
            // then passed to SetConnection under the company letter.
            XmlNode node = PSGlobals.appSettings.NewConnection("Images Folder");
            PSGlobals.appSettings.AddAttribute(node, "Folder_Path", txtIMPath.Text.Trim());
            PSGlobals.appSettings.SetConnection(strCompanyLetter, node);
            // The registry copy is written only when the global MaintainRegistry value is exactly
            // "Y". The key ends in the company letter, so letter B writes under "Data
            // Sources\Images Folder for Company B".
            if (PSGlobals.appSettings.GetValue("@", "MaintainRegistry") == "Y")
            {
                PSGlobals.WriteRegistryBinary("Data Sources\\Images Folder for Company " + strCompanyLetter, "DS Connection", Crypto.StringEncrypt(""));
                PSGlobals.WriteRegistryString("Data Sources\\Images Folder for Company " + strCompanyLetter, "DS Connection Type", "0");
                PSGlobals.WriteRegistryString("Data Sources\\Images Folder for Company " + strCompanyLetter, "DS Local Path", txtIMPath.Text.Trim());
                PSGlobals.WriteRegistryString("Data Sources\\Images Folder for Company " + strCompanyLetter, "DS Local Type", "14");
                PSGlobals.WriteRegistryString("Data Sources\\Images Folder for Company " + strCompanyLetter, "DS Name", "");
                PSGlobals.WriteRegistryString("Data Sources\\Images Folder for Company " + strCompanyLetter, "DS Provider", "Text");
                PSGlobals.WriteRegistryString("Data Sources\\Images Folder for Company " + strCompanyLetter, "DS Server Login", "0");
                PSGlobals.WriteRegistryString("Data Sources\\Images Folder for Company " + strCompanyLetter, "DS UID", "");
                PSGlobals.WriteRegistryBinary("Data Sources\\Images Folder for Company " + strCompanyLetter, "DS Pwd", "");
            }

            // Reloads the images path for the letter once its node is set. This happens before
            // SaveSettings runs further down.
            PSGlobals.LoadImagesPath(strCompanyLetter);

            node = PSGlobals.appSettings.NewConnection("Answer Images Folder");
            PSGlobals.appSettings.AddAttribute(node, "Folder_Path", txtQIPath.Text.Trim());
            // Each check box state becomes a "Y" or "N" string. For example, ticking only Folder
            // By Rep gives Folder_ByRep Y and the other three attributes N.
            PSGlobals.appSettings.AddAttribute(node, "Folder_ByRep", chkRepFolder.Checked ? "Y" : "N");
            PSGlobals.appSettings.AddAttribute(node, "Folder_ByAccount", chkAccFolder.Checked ? "Y" : "N");
            PSGlobals.appSettings.AddAttribute(node, "Folder_ByQuestion", chkQNFolder.Checked ? "Y" : "N");
            PSGlobals.appSettings.AddAttribute(node, "Folder_ByQuestionID", chkQIDFolder.Checked ? "Y" : "N");
            PSGlobals.appSettings.SetConnection(strCompanyLetter, node);

            // A single save covers both the images node and the answer images node set above.
            PSGlobals.appSettings.SaveSettings();

            PSGlobals.LoadAnswerImagesPath(strCompanyLetter);

            DialogResult = System.Windows.Forms.DialogResult.OK;
            Close();
        }
        public void cmdBrowseTemp_Click(object sender, System.EventArgs e)
        {
            // The dialog opens at the typed path. The text box changes only when the user confirms
            // with OK, so cancelling keeps whatever was typed.
            fbdBrowse.SelectedPath = txtIMPath.Text;
            if (fbdBrowse.ShowDialog() == System.Windows.Forms.DialogResult.OK)
            {
                txtIMPath.Text = fbdBrowse.SelectedPath;
            }
        }

        public dlgImagesPath(string strLet)
        {
            InitializeComponent();
            // This call is required by the Windows Form Designer.
            if (strLet == "")
                strLet = "A";
            // By this point an empty letter has already become "A", so the stored letter is never
            // the empty string.
            strCompanyLetter = strLet;
            // LoadDsn runs before the two path loads, and the controls are filled from PSGlobals
            // only after all three, so they show the values loaded for this letter.
            PSGlobals.LoadDsn(strLet);
            PSGlobals.LoadImagesPath(strLet);
            PSGlobals.LoadAnswerImagesPath(strLet);
            txtIMPath.Text = PSGlobals.ImagePath;
            txtQIPath.Text = PSGlobals.AnswerImagePath;
            chkAccFolder.Checked = PSGlobals.AnswerImagePathByAccount;
            chkRepFolder.Checked = PSGlobals.AnswerImagePathByRep;
            chkQNFolder.Checked = PSGlobals.AnswerImagePathByQN;
            chkQIDFolder.Checked = PSGlobals.AnswerImagePathByQID;
        }

        private void dlgImagesPath_Load(object sender, EventArgs e)
        {
            // Raises the dialog above sibling windows as it opens.
            this.BringToFront();
        }

        private void cmdBrowseQI_Click(object sender, EventArgs e)
        {
            fbdBrowse.SelectedPath = txtQIPath.Text;
            if (fbdBrowse.ShowDialog() == System.Windows.Forms.DialogResult.OK)
            {
                txtQIPath.Text = fbdBrowse.SelectedPath;
            }
        }
    }
}
