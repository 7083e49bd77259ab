/*
 * Shows one database connection as "server/database" in a read-only box and keeps its parts in
 * protected fields. The public constructor fills them from PSGlobals' system values and
 * dlgStageDSN fills them from the company's stage values, both through SetFields, and the "..."
 * button edits them in dlgSetDSN. OK applies provider and login defaults, stores the connection in
 * PSGlobals.appSettings under the company letter and saves it. It also mirrors the connection into
 * the registry when MaintainRegistry is "Y" and reloads PSGlobals' system values when the letter
 * is "@". Nothing is written before OK, so Cancel and the close box discard the edits.
 */
using System;
using System.ComponentModel;
using System.Diagnostics;
using System.Drawing;
using System.Windows.Forms;
using Exponential.Shared.Utility;
using TalveRa.JalbeTec.Classes;

namespace TalveRa.JalbeTec
{
    /// <summary>
    /// Edits the system database connection: the "System Data Source" node under company "@" that
    /// PSGlobals.LoadSystemDsn reads. dlgStageDSN uses the same form for a company's stage
    /// connection.
    /// </summary>
    public class dlgSystemDSN : Form
    {
        #region Variables

        /// <summary>
        /// Working copy of the connection: set only by SetFields, read by the "..." dialog and
        /// written out by OK_Button_Click.
        /// </summary>
        protected string Provider = "";
        protected string AutoTranslate = "";
        protected string FailOver = "";
        protected string Database = "";
        protected string Server = "";
        protected string UserID = "";
        protected string Pwd = "";
        protected bool Trusted;

        protected readonly string strCompanyLetter;
        private readonly string strSourceName;
        private readonly string strRegistryKey;

        #endregion

        public dlgSystemDSN() : this("@", "System Data Source", "TalveRa System Database")
        {
            Text = "Enter System Database Connection";
            PSGlobals.LoadSystemDsn();
            SetFields(PSGlobals.SysServer, PSGlobals.SysFailOver, PSGlobals.SysDatabase, PSGlobals.SysUID, PSGlobals.SysPwd,
                PSGlobals.SysTrusted, PSGlobals.SysProvider, PSGlobals.SysAutoTranslate);
        }

        /// <summary>
        /// The registry copy is named as PSGlobals.LoadDsn names it: no letter for "@", and "" is company "A".
        /// </summary>
        protected dlgSystemDSN(string companyLetter, string sourceName, string registryName)
        {
            InitializeComponent();
            strCompanyLetter = companyLetter == "" ? "A" : companyLetter;
            strSourceName = sourceName;
            // Example: the stage dialog for letter "B" gives "Data Sources\SQL Server SQL Database
            // for Company B", and the system dialog gives "Data Sources\TalveRa System Database"
            // with no suffix.
            strRegistryKey = "Data Sources\\" + registryName + (strCompanyLetter == "@" ? "" : " " + strCompanyLetter);
        }

        protected void SetFields(string server, string failOver, string database, string uid, string pwd, bool trusted, string provider, string autoTranslate)
        {
            Server = server;
            FailOver = failOver;
            Database = database;
            UserID = uid;
            Pwd = pwd;
            Trusted = trusted;
            Provider = provider;
            AutoTranslate = autoTranslate;
            // The box is refreshed only when a server is set, so an empty server keeps whatever it
            // showed before; server "SRV1" with database "Shop" shows "SRV1/Shop".
            if (!string.IsNullOrEmpty(Server)) txtDSN.Text = Server + "/" + Database;
        }

        public void cmdSetDSN_Click(object sender, EventArgs e)
        {
            var dlg = new dlgSetDSN();
            dlg.InitDialog(FailOver, Database, Server, Trusted, UserID, Pwd);
            dlg.ShowDialog();
            // A cancelled edit keeps the old values. Provider and AutoTranslate are not offered in
            // dlgSetDSN, so they pass through unchanged.
            if (!dlg.m_blnCancelled)
            {
                SetFields(dlg.m_strServer, dlg.m_strFailOver, dlg.m_strDatabase, dlg.m_strUID, dlg.m_strPwd, dlg.m_blnTrusted, Provider, AutoTranslate);
            }
            dlg.Dispose();
        }

        public void OK_Button_Click(object sender, EventArgs e)
        {
            // The same provider and credential defaults as the company connection, saved as used.
            if (string.IsNullOrEmpty(Provider) || Provider == "SQLNCLI.1" || Provider == "SQLNCLI")
                Provider = PSGlobals.getDefaultProvider();
            // A non-trusted connection gets PSGlobals' default login only when both login and
            // password are blank; if just one is blank, nothing is filled in. The defaults are
            // what gets saved.
            if (!Trusted && UserID == "" && Pwd == "")
            {
                UserID = PSGlobals.DefaultLogin;
                Pwd = PSGlobals.DefaultPassword;
            }

            var config = PSGlobals.appSettings.NewConnection(strSourceName);
            PSGlobals.appSettings.AddAttribute(config, "Data_Source", Server);
            PSGlobals.appSettings.AddAttribute(config, "Failover_Partner", FailOver);
            PSGlobals.appSettings.AddAttribute(config, "Database", Database);
            PSGlobals.appSettings.AddAttribute(config, "UserID", UserID);
            // Settings hold only the encrypted password; Integrated_Security holds "SSPI" for a
            // trusted connection and "" otherwise.
            PSGlobals.appSettings.AddAttribute(config, "Password", Crypto.StringEncrypt(Pwd));
            PSGlobals.appSettings.AddAttribute(config, "Integrated_Security", Trusted ? "SSPI" : "");
            PSGlobals.appSettings.AddAttribute(config, "Provider", Provider);
            PSGlobals.appSettings.AddAttribute(config, "Auto_Translate", AutoTranslate);
            // The connection is stored under the company letter and named by the source name given
            // to the constructor.
            PSGlobals.appSettings.SetConnection(strCompanyLetter, config);
            PSGlobals.appSettings.SaveSettings();

            // The registry copy is written only when the "@" setting MaintainRegistry is exactly
            // "Y". The whole connection goes in encrypted as DS Connection, its parts are repeated
            // as separate values, and the password is encrypted again on its own.
            if (PSGlobals.appSettings.GetValue("@", "MaintainRegistry") == "Y")
            {
                var str = strRegistryKey;
                var wdsn = PSGlobals.EnCodeDsn(Server, FailOver, Database, UserID, Pwd, Trusted, Provider, AutoTranslate);
                PSGlobals.WriteRegistryBinary(str, "DS Connection", Crypto.StringEncrypt(wdsn));
                PSGlobals.WriteRegistryString(str, "DS Connection Type", "2");
                PSGlobals.WriteRegistryString(str, "DS Local Path", Database);
                PSGlobals.WriteRegistryString(str, "DS Local Type", "0");
                PSGlobals.WriteRegistryString(str, "DS Name", Server);
                PSGlobals.WriteRegistryString(str, "DS Provider", Provider);
                PSGlobals.WriteRegistryString(str, "DS Server Login", "0");
                PSGlobals.WriteRegistryString(str, "DS UID", UserID);
                PSGlobals.WriteRegistryBinary(str, "DS Pwd", Crypto.StringEncrypt(Pwd));
                PSGlobals.WriteRegistryString(str, "DS Trusted", Trusted ? "Y" : "N");
                PSGlobals.WriteRegistryString(str, "DS Translate", AutoTranslate);
            }

            // Only the system connection lives in PSGlobals; a stage connection is kept in settings alone.
            if (strCompanyLetter == "@") PSGlobals.LoadSystemDsn();

            DialogResult = DialogResult.OK;
            Close();
        }

        public void Cancel_Button_Click(object sender, EventArgs e)
        {
            DialogResult = DialogResult.Cancel;
            Close();
        }

        protected override void Dispose(bool disposing)
        {
            if (disposing && components != null) components.Dispose();
            base.Dispose(disposing);
        }

        [DebuggerStepThrough]
        private void InitializeComponent()
        {
            txtDSN = new TextBox();
            LabelControl1 = new Label();
            cmdSetDSN = new Button();
            OK_Button = new Button();
            Cancel_Button = new Button();
            SuspendLayout();
            txtDSN.Location = new Point(103, 12);
            txtDSN.Name = "txtDSN";
            txtDSN.ReadOnly = true;
            txtDSN.Size = new Size(290, 20);
            txtDSN.TabIndex = 1;
            LabelControl1.Location = new Point(12, 13);
            LabelControl1.Name = "LabelControl1";
            LabelControl1.Size = new Size(85, 13);
            LabelControl1.TabIndex = 0;
            LabelControl1.Text = "DSN";
            cmdSetDSN.Location = new Point(397, 13);
            cmdSetDSN.Name = "cmdSetDSN";
            cmdSetDSN.Size = new Size(26, 20);
            cmdSetDSN.TabIndex = 2;
            cmdSetDSN.Text = "...";
            cmdSetDSN.UseVisualStyleBackColor = true;
            cmdSetDSN.Click += cmdSetDSN_Click;
            OK_Button.Location = new Point(283, 42);
            OK_Button.Name = "OK_Button";
            OK_Button.Size = new Size(67, 23);
            OK_Button.TabIndex = 3;
            OK_Button.Text = "OK";
            OK_Button.Click += OK_Button_Click;
            Cancel_Button.DialogResult = DialogResult.Cancel;
            Cancel_Button.Location = new Point(356, 42);
            Cancel_Button.Name = "Cancel_Button";
            Cancel_Button.Size = new Size(67, 23);
            Cancel_Button.TabIndex = 4;
            Cancel_Button.Text = "Cancel";
            Cancel_Button.Click += Cancel_Button_Click;
            AutoScaleDimensions = new SizeF(6F, 13F);
            AutoScaleMode = AutoScaleMode.Font;
            ClientSize = new Size(435, 77);
            Controls.Add(OK_Button);
            Controls.Add(Cancel_Button);
            Controls.Add(cmdSetDSN);
            Controls.Add(txtDSN);
            Controls.Add(LabelControl1);
            FormBorderStyle = FormBorderStyle.FixedDialog;
            MaximizeBox = false;
            MinimizeBox = false;
            Name = "dlgSystemDSN";
            ShowInTaskbar = false;
            StartPosition = FormStartPosition.CenterParent;
            ResumeLayout(false);
            PerformLayout();
        }

        private Container components = null;

        internal TextBox txtDSN;
        internal Label LabelControl1;
        internal Button cmdSetDSN;
        internal Button OK_Button;
        internal Button Cancel_Button;
    }
}
