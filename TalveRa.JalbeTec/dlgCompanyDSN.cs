/*
 * Edits the database connection of one company, identified by a letter, and saves it. The
 * constructor loads that company's connection through PSGlobals, copies its parts into private
 * fields and shows them as "server/database". The "..." button lets dlgSetDSN change those fields.
 * OK builds an OLE DB connection string from them and writes them back into PSGlobals. It then
 * saves them, with the password encrypted, to the application settings under the company letter,
 * optionally mirrors them into the registry, and has PSGlobals rebuild its DSN. PSGlobals is state
 * shared with the rest of the program, so these steps change global values, not just this form.
 */
using System;
using System.ComponentModel;
using System.Diagnostics;
using System.Drawing;
using System.Windows.Forms;
using TalveRa.JalbeTec.Classes;

namespace TalveRa.JalbeTec
{
    public class dlgCompanyDSN : Form
    {
        #region Variables

        /// <summary>
        /// Full connection string built by EnCodeDSN; it is written only to the registry mirror, in
        /// encrypted form.
        /// </summary>
        private string WDSN = "";
        private string Provider = "";
        private string AutoTranslate = "";
        private string FailOver = "";
        private string Database = "";
        private string Server = "";
        private string UserID = "";
        private string Pwd = "";
        /// <summary>
        /// The company connection string as PSGlobals holds it; it is refreshed after OK saves and
        /// rebuilds it.
        /// </summary>
        private string DSN;
        private bool Trusted;

        /// <summary>
        /// Settings key and registry-name suffix for this company, for example "A".
        /// </summary>
        public string strCompanyLetter;

        #endregion

        #region Windows Form Designer generated code

        public dlgCompanyDSN(string compLetter)
        {

            InitializeComponent();

            // Only an empty string becomes "A"; a null letter is passed on unchanged.
            if (compLetter == "")
            {
                compLetter = "A";
            }

            strCompanyLetter = compLetter;
            PSGlobals.LoadDsn(compLetter);
            DSN = PSGlobals.DSN;


            // With no stored connection, every part stays empty, Trusted stays false and the text
            // box stays blank.
            if (string.IsNullOrEmpty(DSN)) return;

            DecodeDSN();

            txtDSN.Text = Server + "/" + Database;
        }

        /// <summary>
        /// Reads the parts PSGlobals holds after LoadDsn for this company.
        /// </summary>
        private void DecodeDSN()
        {
            Server = PSGlobals.Server;
            FailOver = PSGlobals.FailOver;
            Database = PSGlobals.Database;
            UserID = PSGlobals.UID;
            Pwd = PSGlobals.Pwd;
            Trusted = PSGlobals.Trusted;
            Provider = PSGlobals.Provider;
            AutoTranslate = PSGlobals.AutoTranslate;
        }

        private void EnCodeDSN()
        {
            // An empty or SQLNCLI provider is replaced by PSGlobals' default before anything is
            // built or saved.
            if (string.IsNullOrEmpty(this.Provider) || this.Provider == "SQLNCLI.1" || this.Provider == "SQLNCLI")
                this.Provider = PSGlobals.getDefaultProvider();

            // Example with Server "S1", Database "D1", no failover and Trusted set:
            // Provider=P;Persist Security Info=true;Initial Catalog=D1;Data Source=S1;Integrated
            // Security=SSPI;auto translate= followed by AutoTranslate.
            string conStringPartOne = @"Provider=" + this.Provider + @";";
            conStringPartOne += @"Persist Security Info=true;Initial Catalog=" + Database +
                                @";Data Source=" + Server;
            // The failover clause is added only when a partner is set.
            if (this.FailOver != "")
            {
                conStringPartOne += @";Failover Partner=" + this.FailOver;
            }

            // Trusted connections leave UserID and Pwd untouched and put neither in the string.
            if (Trusted)
            {
                conStringPartOne = conStringPartOne + @";Integrated Security=SSPI";
            }
            else
            {
                // The default login of the program's config fills in only when both user and password
                // are empty.
                if (UserID == "" && Pwd == "")
                {
                    UserID = PSGlobals.DefaultLogin;
                    Pwd = PSGlobals.DefaultPassword;
                }
                conStringPartOne += @";User Id=" + UserID + @";Password=" + Pwd;
            }

            conStringPartOne += @";auto translate=" + this.AutoTranslate;

            WDSN = conStringPartOne;

            // Writes the final values back, including any provider or default login chosen above,
            // so later readers of PSGlobals see what was saved.
            PSGlobals.Server = this.Server;
            PSGlobals.FailOver = this.FailOver;
            PSGlobals.Database = this.Database;
            PSGlobals.UID = this.UserID;
            PSGlobals.Pwd = this.Pwd;
            PSGlobals.Trusted = this.Trusted;
            PSGlobals.Provider = this.Provider;
            PSGlobals.AutoTranslate = this.AutoTranslate;
        }

        /// <summary>
        /// Provider and AutoTranslate are not passed to dlgSetDSN, so their loaded values are kept.
        /// </summary>
        public void cmdSetDSN_Click(object sender, EventArgs e)
        {
            var dlg = new dlgSetDSN();
            dlg.InitDialog(FailOver, Database, Server, Trusted, UserID, Pwd);
            dlg.ShowDialog();
            // After a cancel nothing is copied back and the text box is unchanged.
            if (!dlg.m_blnCancelled)
            {
                FailOver = dlg.m_strFailOver;
                Database = dlg.m_strDatabase;
                Server = dlg.m_strServer;
                Trusted = dlg.m_blnTrusted;
                UserID = dlg.m_strUID;
                Pwd = dlg.m_strPwd;
                txtDSN.Text = Server + "/" + Database;
            }
            dlg.Dispose();
        }

        public void OK_Button_Click(object sender, EventArgs e)
        {
            // Must run before the settings are written, so the substituted provider and default
            // login are what get saved.
            EnCodeDSN();

            var config = PSGlobals.appSettings.NewConnection("Company Data Source");
            PSGlobals.appSettings.AddAttribute(config, "Data_Source", Server);
            PSGlobals.appSettings.AddAttribute(config, "Failover_Partner", FailOver);
            PSGlobals.appSettings.AddAttribute(config, "Database", Database);
            PSGlobals.appSettings.AddAttribute(config, "UserID", UserID);
            PSGlobals.appSettings.AddAttribute(config, "Password", Exponential.Shared.Utility.Crypto.StringEncrypt(Pwd));
            // Trusted is stored as "SSPI" and a login connection as an empty value.
            PSGlobals.appSettings.AddAttribute(config, "Integrated_Security", Trusted ? "SSPI" : "");
            PSGlobals.appSettings.AddAttribute(config, "Provider", Provider);
            PSGlobals.appSettings.AddAttribute(config, "Auto_Translate", AutoTranslate);
            PSGlobals.appSettings.SetConnection(strCompanyLetter, config);
            PSGlobals.appSettings.SaveSettings();

            // The registry copy is written only when the global setting MaintainRegistry is
            // exactly "Y".
            if (PSGlobals.appSettings.GetValue("@", "MaintainRegistry") == "Y")
            {
                // Example: letter "A" gives the key "Data Sources\TalveRa Company Database A".
                var str = "Data Sources\\TalveRa Company Database " + strCompanyLetter;
                PSGlobals.WriteRegistryBinary(str, "DS Connection", Exponential.Shared.Utility.Crypto.StringEncrypt(WDSN));
                PSGlobals.WriteRegistryString(str, "DS Connection Type", "2");
                PSGlobals.WriteRegistryString(str, "DS Local Path", Database);
                PSGlobals.WriteRegistryString(str, "DS Local Type", "0");
                PSGlobals.WriteRegistryString(str, "DS Name", Server);
                PSGlobals.WriteRegistryString(str, "DS Provider", Provider);
                PSGlobals.WriteRegistryString(str, "DS Server Login", "0");
                PSGlobals.WriteRegistryString(str, "DS UID", UserID);
                PSGlobals.WriteRegistryBinary(str, "DS Pwd", Exponential.Shared.Utility.Crypto.StringEncrypt(Pwd));
                PSGlobals.WriteRegistryString(str, "DS Trusted", Trusted ? "Y" : "N");
                PSGlobals.WriteRegistryString(str, "DS Translate", AutoTranslate);
            }

            // Runs after SaveSettings, so the rebuilt DSN picks up this dialog's changes.
            PSGlobals.BuildDsn();
            DSN = PSGlobals.DSN;

            DialogResult = DialogResult.OK;
            Close();
        }

        /// <summary>
        /// The Cancel button also has DialogResult.Cancel set in the designer; this handler sets it
        /// again and closes the form.
        /// </summary>
        public void Cancel_Button_Click(object sender, EventArgs e)
        {
            DialogResult = DialogResult.Cancel;
            Close();
        }

        private void dlgCompanyDSN_Load(object sender, EventArgs e)
        {

            BringToFront();
        }

        #region IDisposable Support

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
        /// DebuggerStepThrough makes the debugger step over this layout code.
        /// </summary>
        [DebuggerStepThrough]
        private void InitializeComponent()
        {
            txtDSN = new TextBox();
            LabelControl1 = new Label();
            cmdSetDSN = new Button();
            fbdBrowse = new FolderBrowserDialog();
            OK_Button = new Button();
            Cancel_Button = new Button();
            SuspendLayout();
            // 
            // txtDSN
            // 
            txtDSN.Location = new Point(103, 12);
            txtDSN.Name = "txtDSN";
            txtDSN.ReadOnly = true;
            txtDSN.Size = new Size(290, 20);
            txtDSN.TabIndex = 1;
            // 
            // LabelControl1
            // 
            LabelControl1.Location = new Point(12, 13);
            LabelControl1.Name = "LabelControl1";
            LabelControl1.Size = new Size(85, 13);
            LabelControl1.TabIndex = 0;
            LabelControl1.Text = "DSN";
            // 
            // cmdSetDSN
            // 
            cmdSetDSN.Location = new Point(397, 13);
            cmdSetDSN.Name = "cmdSetDSN";
            cmdSetDSN.Size = new Size(26, 20);
            cmdSetDSN.TabIndex = 2;
            cmdSetDSN.Text = "...";
            cmdSetDSN.UseVisualStyleBackColor = true;
            cmdSetDSN.Click += cmdSetDSN_Click;
            // 
            // OK_Button
            // 
            OK_Button.Anchor = AnchorStyles.None;
            OK_Button.Location = new Point(283, 42);
            OK_Button.Name = "OK_Button";
            OK_Button.Size = new Size(67, 23);
            OK_Button.TabIndex = 3;
            OK_Button.Text = "OK";
            OK_Button.Click += OK_Button_Click;
            // 
            // Cancel_Button
            // 
            Cancel_Button.Anchor = AnchorStyles.None;
            Cancel_Button.DialogResult = DialogResult.Cancel;
            Cancel_Button.Location = new Point(356, 42);
            Cancel_Button.Name = "Cancel_Button";
            Cancel_Button.Size = new Size(67, 23);
            Cancel_Button.TabIndex = 4;
            Cancel_Button.Text = "Cancel";
            Cancel_Button.Click += Cancel_Button_Click;
            // 
            // dlgCompanyDSN
            // 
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
            Name = "dlgCompanyDSN";
            ShowInTaskbar = false;
            StartPosition = FormStartPosition.CenterParent;
            Text = "Enter Company Database Connection";
            Load += dlgCompanyDSN_Load;
            ResumeLayout(false);
            PerformLayout();
        }

        #endregion

        #region Variables

        private Container components = null;

        #endregion

        internal TextBox txtDSN;
        internal Label LabelControl1;
        internal Button cmdSetDSN;
        internal FolderBrowserDialog fbdBrowse;
        internal Button OK_Button;
        internal Button Cancel_Button;

    }
}
