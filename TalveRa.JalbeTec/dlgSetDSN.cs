/*
 * Edits a SQL connection setting (server, database, failover server, trusted flag, user and
 * password) and hands the values back through public fields. InitDialog should run before the
 * dialog is shown, because it seeds both the fields and the text boxes. OK copies the trimmed box
 * contents into the fields. Cancel only sets m_blnCancelled, so the fields keep the values
 * InitDialog gave them.
 */
using System;
using System.Windows.Forms;
using System.Data.SqlClient;
using TalveRa.JalbeTec.Classes;

namespace TalveRa.JalbeTec
{
    public partial class dlgSetDSN : Form
    {
        public dlgSetDSN()
        {
            InitializeComponent();
        }

        public string m_strFailOver;
        public string m_strDatabase;
        public string m_strServer;
        public bool m_blnTrusted;
        public string m_strUID;
        public string m_strPwd;
        /// <summary>
        /// True only after Cancel; closing by the window's own close box leaves it false.
        /// </summary>
        public bool m_blnCancelled;

        #region Global Action Handlers
        public void InitDialog(string strFailOver, string strDatabase, string strServer, bool blnTrusted, string strUID, string strPwd)
        {
            m_strFailOver = strFailOver;
            m_strDatabase = strDatabase;
            m_strServer = strServer;
            m_blnTrusted = blnTrusted;
            m_strUID = strUID;
            m_strPwd = strPwd;
            m_blnCancelled = false;

            txtServerName.Text = strServer;
            txtDatabaseName.Text = strDatabase;
            txtUserName.Text = strUID;
            txtPassword.Text = strPwd;
            txtFailoverServer.Text = strFailOver;
            // Setting Checked raises CheckedChanged only when the value differs. So true disables
            // the user and password boxes, and false leaves them enabled as built.
            chkTrusted.Checked = m_blnTrusted;

        }
        public void cmdOK_Click(object sender, EventArgs e)
        {
            m_strServer = txtServerName.Text.Trim();
            m_strDatabase = txtDatabaseName.Text.Trim();
            m_strUID = txtUserName.Text.Trim();
            // The password is trimmed as well, so its leading and trailing spaces are dropped.
            m_strPwd = txtPassword.Text.Trim();
            m_strFailOver = txtFailoverServer.Text.Trim();
            m_blnTrusted = chkTrusted.Checked;
            m_blnCancelled = false;

            // Ending by DialogResult hides the modal dialog without disposing it, so the caller can
            // still read the public fields after the dialog returns.
            this.DialogResult = DialogResult.OK;

        }

        public void cmdCancel_Click(object sender, EventArgs e)
        {
            m_blnCancelled = true;
            this.DialogResult = DialogResult.Cancel;
        }

        /// <summary>
        /// User name and password are still kept and returned while disabled.
        /// </summary>
        public void chkTrusted_CheckedChanged(object sender, EventArgs e)
        {
            txtUserName.Enabled = !chkTrusted.Checked;
            txtPassword.Enabled = !chkTrusted.Checked;
        }

        private void dlgSetDSN_Load(object sender, EventArgs e)
        {
            this.BringToFront();
        }
        #endregion
    }
}
