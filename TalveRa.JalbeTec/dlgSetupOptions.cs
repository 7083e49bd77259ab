/*
 * Loads per-company flags, SMTP alert settings and an encrypted company name into the dialog's
 * controls, and writes them back when OK is clicked. The constructor resolves the company data
 * source and the system data source once, and every load and save method uses those stored values.
 * Three flags are kept as "Y"/"N" under the keys WSN3, WSN4 and WSN5, the SMTP values are
 * attributes of one XML node in PSGlobals.appSettings, and the company name goes through the
 * system table. OK runs the five save steps in order, then closes with DialogResult.OK even if a
 * step failed.
 */
using System;
using System.Data.Odbc;
using System.Windows.Forms;
using System.ServiceModel;
using System.Xml;
using TalveRa.JalbeTec.Classes;
using Exponential.Shared.Utility;

namespace TalveRa.JalbeTec
{
    public partial class dlgSetupOptions
    {
        /// <summary>
        /// Company data source taken from PSGlobals.DSN after LoadDsn has run for the chosen
        /// letter; set once and used by every flag method and by the reset button.
        /// </summary>
        private readonly string dsn;
        private readonly string systemDsn;
        private readonly string companyLetter;

        public dlgSetupOptions(string coLetter)
        {
            InitializeComponent();

            // An empty letter falls back to "A"; a null letter is not replaced and is passed on as
            // it is.
            if (coLetter == "") coLetter = "A";

            systemDsn = PSGlobals.SystemDSN;
            companyLetter = coLetter;
            // dsn is read only after LoadDsn(coLetter) has run, so keep this order or dsn will not
            // reflect the chosen company.
            PSGlobals.LoadDsn(coLetter);
            dsn = PSGlobals.DSN;

        }

        // This procedure displays the record in the screen fields
        
        private void dlgSetupOptions_Load(System.Object sender, System.EventArgs e)
        {

            // None of the loaders catches exceptions, so a failure in one skips the ones after it
            // and escapes this handler.
            LoadSynchRep();
            LoadSplitTickets();
            LoadForceStock();
            LoadEMailSettings();
            LoadCompanyName();

        }

        private void LoadSynchRep()
        {

            // Only an exact "Y" checks the box; an empty, missing or other value leaves it
            // unchecked.
            chkSyncRepNotes.Checked = UtilityFunctions.ReadSettings(dsn, "WSN3") == "Y";
            
        }

        private void LoadSplitTickets()
        {

            NoTicketSplit.Checked = UtilityFunctions.ReadSettings(dsn, "WSN4") == "Y"; 
            
        }

        private void LoadForceStock()
        {

            DoNotForceStock.Checked = UtilityFunctions.ReadSettings(dsn, "WSN5") == "Y"; 

        }

        private void LoadEMailSettings()
        {
            // With no SMTP node the controls get defaults: port 25 and the standard subject.
            XmlNode node = PSGlobals.appSettings.GetConnection("@", "SMTP Settings");
            if (node == null) 
            { 
                EMailServer.Text = ""; 
                EMailPort.Text = "25"; 
                EMailUserName.Text = ""; 
                EMailPassword.Text = "";  
                EMailFrom.Text = ""; 
                EMailTo.Text = "";
                EMailSecure.Checked = false;
                EMailSubject.Text = "CM Web Link Error Report";
            } 
            else 
            {
                EMailServer.Text = node.Attributes?["Server"]?.Value ?? "";
                // A stored "0" is shown as 25. A non-numeric Port value makes int.Parse throw, and
                // nothing here catches it.
                int port = int.Parse(node.Attributes?["Port"]?.Value ?? "25");
                if (port == 0) port = 25;
                EMailPort.Text = port.ToString();
                EMailUserName.Text = node.Attributes?["User"]?.Value ?? "";
                // The plain Password attribute is read only when there is no EncPassword;
                // otherwise EncPassword is decrypted.
                if (node.Attributes?["EncPassword"] == null) EMailPassword.Text = node.Attributes?["Password"]?.Value ?? "";
                else EMailPassword.Text = Crypto.StringDecrypt(node.Attributes?["EncPassword"]?.Value ?? "");
                EMailFrom.Text = node.Attributes?["From"]?.Value ?? "";
                EMailTo.Text = node.Attributes?["To"]?.Value ?? "";
                EMailSubject.Text = node.Attributes?["Subject"]?.Value ?? "";
                EMailSecure.Checked = (node.Attributes?["Secure"]?.Value ?? "N") == "Y";
            }
            // This covers a node whose Subject is missing or empty, so the box never shows a blank
            // subject.
            if (String.IsNullOrEmpty(EMailSubject.Text)) EMailSubject.Text = "CM Web Link Error Report";
        }

        private void LoadCompanyName()
        {
            // The name is stored encrypted under "C"/"COMPANYNAME" for this company letter and is
            // decrypted before it is shown.
            var tmp = UtilityFunctions.LoadSystemTable(systemDsn, "C", "COMPANYNAME", companyLetter);
            tmp = Crypto.StringDecrypt(tmp);
            tCompanyName.Text = tmp;
        }

        private void SaveSynchRep()
        {
            // Writes "Y" or "N", matching the exact "Y" test in LoadSynchRep.
            UtilityFunctions.SaveSetting(dsn, "WSN3", chkSyncRepNotes.Checked ? "Y" : "N");
        }

        private void SaveTicketSplit()
        {
            UtilityFunctions.SaveSetting(dsn, "WSN4", NoTicketSplit.Checked ? "Y" : "N");	
        }

        private void SaveForceStock()
        {
            UtilityFunctions.SaveSetting(dsn, "WSN5", DoNotForceStock.Checked ? "Y" : "N");
        }

        private void SaveEMailSettings()
        {
            try
            {
                // A missing node is created with default attributes before the fields are copied
                // into it.
                XmlNode node = PSGlobals.appSettings.GetConnection("@", "SMTP Settings");
                if (node == null)
                {
                    node = PSGlobals.appSettings.NewConnection("SMTP Settings");
                    PSGlobals.appSettings.AddAttribute(node, "Server", "");
                    PSGlobals.appSettings.AddAttribute(node, "Port", "25");
                    PSGlobals.appSettings.AddAttribute(node, "User", "25");
                    PSGlobals.appSettings.AddAttribute(node, "EncPassword", "");
                    PSGlobals.appSettings.AddAttribute(node, "From", "");
                    PSGlobals.appSettings.AddAttribute(node, "To", "");
                    PSGlobals.appSettings.AddAttribute(node, "Secure", "N");
                    PSGlobals.appSettings.AddAttribute(node, "Subject", "CM Web Link Error Report");
                }

                // The node may lack EncPassword or any other attribute that loading treats as
                // optional, and the `!` on the lines below would throw a NullReferenceException
                // without it.
                foreach (var name in new[] { "Server", "Port", "User", "EncPassword", "From", "To", "Subject", "Secure" })
                    if (node.Attributes![name] == null) PSGlobals.appSettings.AddAttribute(node, name, "");
                node.Attributes!["Server"]!.Value = EMailServer.Text;
                // Text that does not parse, or parses to 0, is saved as 25: "" gives 25, "0" gives
                // 25, "587" gives 587.
                if (!int.TryParse(EMailPort.Text??"25", out var wPort)) wPort = 25;
                if (wPort == 0) wPort = 25;
                node.Attributes!["Port"]!.Value = wPort.ToString();
                node.Attributes!["User"]!.Value = EMailUserName.Text;
                // Any plaintext Password attribute is dropped, so the password is kept only as
                // EncPassword, which LoadEMailSettings reads first.
                if (node.Attributes!["Password"] != null) node.Attributes.RemoveNamedItem("Password");
                node.Attributes!["EncPassword"]!.Value = Crypto.StringEncrypt(EMailPassword.Text);
                node.Attributes!["From"]!.Value = EMailFrom.Text;
                node.Attributes["To"]!.Value = EMailTo.Text;
                // A blank subject is reset to the default in both the text box and the node.
                if (string.IsNullOrEmpty(EMailSubject.Text))
                {
                    EMailSubject.Text = "CM Web Link Error Report";
                }
                node.Attributes["Subject"]!.Value = EMailSubject.Text;
                node.Attributes["Secure"]!.Value = EMailSecure.Checked ? "Y" : "N";
                // The node is put back before the settings are persisted, so SaveSettings writes
                // the updated values.
                PSGlobals.appSettings.SetConnection("@", node);
                PSGlobals.appSettings.SaveSettings();
            }
            catch (Exception ex)
            {
                // The error is shown and swallowed, so butUpdate_Click goes on to the company name
                // save.
                MessageBox.Show(string.Format(CMPublishWeb.dlgSetupOptions_SaveEMailSettings_Unable_to_update_SMTP_settings__0_, ex), CMPublishWeb.dlgSetupOptions_SaveEMailSettings_Save_Link_Options);
            }
        }

        private void SaveCompanyName()
        {
            try
            {
                var cName = tCompanyName.Text.Trim();
                // A blank or whitespace-only name is skipped, which keeps the stored name instead
                // of clearing it.
                if (cName == "") return;
                cName = Crypto.StringEncrypt(cName);
                UtilityFunctions.SaveSystemTable(systemDsn, "C", "COMPANYNAME", companyLetter, cName);
            }
            catch (Exception ex)
            {
                MessageBox.Show(string.Format(CMPublishWeb.dlgSetupOptions_SaveCompanyName_Unable_to_update_company_name__0_, ex), CMPublishWeb.dlgSetupOptions_SaveEMailSettings_Save_Link_Options);
            }
        }

        // Save button clicked. Save the current item.

        private void butUpdate_Click(System.Object sender, System.EventArgs e)
        {

            try
            {
                // If a flag save throws, the saves after it in this list are skipped. The email
                // and company name saves report their own errors and do not stop the others.
                SaveSynchRep();
                SaveTicketSplit();
                SaveForceStock();
                SaveEMailSettings();
                SaveCompanyName();
            }
            catch (Exception ex)
            {
                MessageBox.Show(string.Format(CMPublishWeb.dlgSetupOptions_butUpdate_Click_Failed__0_, ex), CMPublishWeb.dlgSetupOptions_SaveEMailSettings_Save_Link_Options);
            }

            // This is reached after the catch as well, so the dialog returns OK even after a
            // reported failure.
            DialogResult = DialogResult.OK;
            Close();

        }

        private void btnResetStatus_Click(System.Object sender, System.EventArgs e)
        {
            // Both helpers act on the company dsn. Exceptions are not caught here, and the dialog
            // stays open.
            UtilityFunctions.ForceClearUploadRunning(dsn);
            UtilityFunctions.ForceClearDownload(dsn);
        }

    }
}
