/*
 * Lets the user choose one company from a drop-down list and returns that company's letter code in
 * strSelLetter. On Load, the connection string is copied from PSGlobals.SystemDSN, and
 * LoadCompanies reads every COMPANYNAME row from the System table in subkey order. Each row
 * becomes an entry of its two-character subkey, " - ", and the buffer passed through
 * Crypto.StringDecrypt. OK cuts the code back out of the selected entry's text, so the entry
 * format and the parsing in OK must change together.
 */
using System;
using System.Data.SqlClient;
using System.Windows.Forms;
using TalveRa.JalbeTec.Classes;
using Exponential.Shared.Utility;

namespace TalveRa.JalbeTec
{
    public partial class dlgPickCompany
    {
        public dlgPickCompany()
        {
            InitializeComponent();
        }

        private string strSystemDSN;
        /// <summary>
        /// Null until OK or Cancel sets it.
        /// </summary>
        public string strSelLetter;
        #region Global Event Handlers
        public void OK_Button_Click(object sender, EventArgs e)
        {
            // With no company to choose, OK does nothing and Cancel is left.
            if (cboCompanies.SelectedItem == null)
                return;
            strSelLetter = cboCompanies.SelectedItem.ToString();
            // The code is the first two characters of the entry, so "B - Name" gives "B " and
            // TrimEnd then gives "B".
            strSelLetter = strSelLetter.Substring(0, 2);
            strSelLetter = strSelLetter.TrimEnd();

            this.DialogResult = DialogResult.OK;
            this.Close();

        }

        public void Cancel_Button_Click(object sender, EventArgs e)
        {
            // Cancel returns an empty string rather than null.
            strSelLetter = "";
            this.DialogResult = DialogResult.Cancel;
            this.Close();
        }

        public void dlgPickCompany_Load(object sender, EventArgs e)
        {
            // Read on each Load, so a later change to PSGlobals.SystemDSN is seen by the next
            // opening.
            strSystemDSN = PSGlobals.SystemDSN;
            LoadCompanies();
            this.BringToFront();
        }

        private bool LoadCompanies()
        {
            string strSQL;
            string strCompanyLetter;
            string strCompanyName;

            using (SqlConnection cnCards = new SqlConnection(strSystemDSN))
            {
                cnCards.Open();

                strSQL = "select SUBKEY, BUFFER from System where Type = 'C' and KeyField = 'COMPANYNAME' order by SubKey";
                using (SqlCommand cmdCmd = new SqlCommand(strSQL, cnCards))
                {
                    using (SqlDataReader drd = cmdCmd.ExecuteReader())
                    {

                        while (drd.Read())
                        {
                            // PadRight(2) keeps Substring(0, 2) from throwing on a one-character
                            // subkey ("B" becomes "B "), and longer subkeys are cut to two
                            // characters.
                            strCompanyLetter = drd[0].ToString().PadRight(2).Substring(0, 2);
                            strCompanyName = Crypto.StringDecrypt(drd[1].ToString());

                            cboCompanies.Items.Add(strCompanyLetter + " - " + strCompanyName);

                        }
                    }
                }

            }


            // With no company rows the list stays empty and nothing is selected.
            if (cboCompanies.Items.Count > 0)
                cboCompanies.SelectedIndex = 0;

            // There is no false path: a failed Open or query throws out of Load instead.
            return true;
        }

        private void dlgPickCompany_Activated(object sender, EventArgs e)
        {
            // Bring to the front
            this.BringToFront();

        }

        private void dlgPickCompany_Shown(object sender, EventArgs e)
        {
            // Activate the form so the buttons are available to be pressed
            this.Activate();

        }
        #endregion

        
    }
}
