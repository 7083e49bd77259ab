using TalveRa.JalbeTec.Classes;

namespace TalveRa.JalbeTec
{
    /// <summary>
    /// Edits a company's stage database connection ("SQL Stage Database" under the company
    /// letter, read by PSGlobals.LoadStageDsn). The company connection is left alone.
    /// </summary>
    public class dlgStageDSN : dlgSystemDSN
    {
        public dlgStageDSN(string companyLetter) : base(companyLetter, "SQL Stage Database", "SQL Server SQL Database for Company")
        {
            Name = "dlgStageDSN";
            Text = "Enter Stage Database Connection " + strCompanyLetter;
            PSGlobals.LoadStageDsn(strCompanyLetter, out _, out var server, out var failOver, out var database, out var uid, out var pwd,
                out var trusted, out var provider, out var autoTranslate);
            SetFields(server, failOver, database, uid, pwd, trusted, provider, autoTranslate);
        }
    }
}
