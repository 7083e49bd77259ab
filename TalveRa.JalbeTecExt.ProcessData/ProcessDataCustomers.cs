/*
 * Loads customer records from a bar-separated text file into dbo.CUSTOMER over a SqlConnection the
 * caller supplies. ProcessDataFile hands the file to ProcessData, which turns the header line into
 * a map from column name to field index. For each data line, ProcessData asks ReadCustomer for the
 * existing row, first by account and UID and then by account alone. Depending on that result and
 * the line's change type, the line goes to CreateCustomer for an insert, to DeleteCustomer to mark
 * the account closed, or to UpdateCustomer to build an update from the line's fields. Every
 * command shares the one connection, and no method here opens or closes it. Table input is
 * declined.
 */
using System;
using System.Collections.Generic;
using System.Data;
using System.Data.SqlClient;
using System.IO;
using System.Text;

namespace TalveRa.JalbeTecExt.ProcessData
{
    /// <summary>
    /// Declares no fields of its own; each data line is handled from its own split fields, the
    /// header map and whatever ReadCustomer returns for it.
    /// </summary>
    public class ProcessDataCustomers : ProcessDataFactory
    {
        /// <summary>
        /// Tells the caller that this processor accepts file input, which arrives through
        /// ProcessDataFile.
        /// </summary>
        public override bool SupportsFile => true;

        /// <summary>
        /// Declares that table input is not handled; ProcessDataTable below reports false without
        /// running any command.
        /// </summary>
        public override bool SupportsTable => false;

        /// <summary>
        /// Returns ProcessData's result. dataname only feeds the status text and the log message
        /// prefix. The connection is passed through unchanged, so it must already be open, because
        /// every SqlCommand here executes on it directly.
        /// </summary>
        public override bool ProcessDataFile(string filename, string dataname, SqlConnection conn)
        {
            return ProcessData(filename, dataname, conn);
        }

        /// <summary>
        /// Reports false for any table, which matches SupportsTable being false.
        /// </summary>
        public override bool ProcessDataTable(string datatable, string dataname, SqlConnection conn)
        {
            return false;
        }

        /// <summary>
        /// Inserts one new CUSTOMER row built from a data line. strLine holds the line's split
        /// fields and dict maps each lowercase header name to its field index, so each Get...Item
        /// call pulls a field by its header name. Columns that have no file field get fixed values.
        /// Returns true once the insert has run, and false after logging any exception; ProcessData
        /// does not read either result.
        /// </summary>
        private bool CreateCustomer(string Account, int CustomerUID, SqlConnection conn, IReadOnlyList<string> strLine,
            IReadOnlyDictionary<string, int> dict)
        {
            try
            {
                // VERSION starts at 0 and DATEOPEN takes the server's getdate(); every other value
                // is a parameter. The column list and the VALUES list pair up by position, so
                // adding or removing a column means changing both lists at the same place. Every
                // @name used here needs a matching AddWithValue below, or SQL Server rejects the
                // statement.
                var strSQL = @"INSERT INTO [dbo].[CUSTOMER]([VERSION],[ACCOUNT],[DATEOPEN],[NAME],[ADDRESS1],[ADDRESS2],[ADDRESS3],[ADDRESS4],[ADDRESS5],[POST_ZIP]
        ,[SHIPADD1],[SHIPADD2],[SHIPADD3],[SHIPADD4],[SHIPADD5],[SHIPADD6],[SHIPPOST],[CONTACT],[PHONE],[FAX],[EMAIL],[SORTCODE]
        ,[DESPMETH],[SALESF_1],[SALESF1T],[SALESF1L],[SALESF_2],[SALESF2T],[SALESF2L],[SALESF_3],[SALESF3T],[SALESF3L],[H_OFFICE]
        ,[INV_TO],[HO_REST],[SUBSTYPE],[ON_HOLD],[HOLDFLAG],[CREDITLM],[NEED_PO],[TRADEDIS],[CASH_DIS],[RETRODIS],[ALT_RETS],[BUYGROUP],[BUY_REF]
        ,[ALTPRICE],[INACTIVE],[SUSP_LO],[SUSP_PD],[TAXNUMB],[TAXCODE1],[TAXCODE2],[TAXCODE3],[WRAPPED],[ANALCODE],[LAST_BAL],[BAL_DATE],[PASSWORD]
        ,[USERDATA],[IMPORT],[NOTES],[CURRCODE],[MOD_DATE],[MOD_BY],[PDONLY],[USEDESINV],[DEFSPECINST],[NOSUBS],[EDI_LOCS],[PRTUNSERV],[SERVICEGROUP]
        ,[WAREHSE],[BARCODEID],[CANALYSIS_REF],[EXCLGRP],[MINSERVDAYS],[CONWARE],[LICREGION],[NOROYALTY],[INTRASTATCODE],[ACCOUNTNOTE],[GLCODE]
        ,[INCLIST],[NOCOMBINE],[AVETURNRATE],[ALLOWAUTOTICKET],[ACCCLOSED],[ACCCLOSEDDATE],[NOHOPRICE],[ASSOCACC],[BACKORD],[MAXUNITS],[TKTPLAN]
        ,[EXPORT_TO],[AREA],[GRADE],[NOBACKLOG],[TRG1],[TRG2],[TRG3],[TRG4],[REPLENGRADE],[WEBSTATE],[EXPORTSYS],[CUSTCODE],[BRANCHNO],[TICKETQTY]
        ,[ACCEMAIL],[EMAILINVOICE],[CONSOLINV],[ARCNTTYPE],[ARCONSIGN],[SEASREPLENGRADE],[CMSCHEME],[BULKORDER],[NOARFORECAST],[ORDERAUTH],[NOINVPRT]
        ,[INVATCONF],[INVCOPIES],[NOCRDPRT],[CRDCOPIES],[BLANKETPO],[BLANKETPODATE],[COUNTRY],[SHIPCOUNTRY],[ACCHOLD],[PASSDAYS],[ARCONTACT],[BROKER]
        ,[FOB],[REQLOTICKETS],[CRHAND],[CRHANDSEAS],[WEBDESIGNORDER],[WEBTICKETORDER],[REJECTTICKETCNT],[WEBSITE])
    VALUES(
        0, @ACCOUNT, getdate(), @NAME, @ADDRESS1, @ADDRESS2, @ADDRESS3, @ADDRESS4, @ADDRESS5, @POST_ZIP
        , @SHIPADD1, @SHIPADD2, @SHIPADD3, @SHIPADD4, @SHIPADD5, @SHIPADD6, @SHIPPOST, @CONTACT, @PHONE, @FAX, @EMAIL, @SORTCODE
        , @DESPMETH, @SALESF_1, @SALESF1T, @SALESF1L, @SALESF_2, @SALESF2T, @SALESF2L, @SALESF_3, @SALESF3T, @SALESF3L, @H_OFFICE
        , @INV_TO, @HO_REST, @SUBSTYPE, @ON_HOLD, @HOLDFLAG, @CREDITLM, @NEED_PO, @TRADEDIS, @CASH_DIS, @RETRODIS, @ALT_RETS, @BUYGROUP, @BUY_REF
        , @ALTPRICE, @INACTIVE, @SUSP_LO, @SUSP_PD, @TAXNUMB, @TAXCODE1, @TAXCODE2, @TAXCODE3, @WRAPPED, @ANALCODE, @LAST_BAL, @BAL_DATE, @PASSWORD
        , @USERDATA, @IMPORT, @NOTES, @CURRCODE, @MOD_DATE, @MOD_BY, @PDONLY, @USEDESINV, @DEFSPECINST, @NOSUBS, @EDI_LOCS, @PRTUNSERV, @SERVICEGROUP
        , @WAREHSE, @BARCODEID, @CANALYSIS_REF, @EXCLGRP, @MINSERVDAYS, @CONWARE, @LICREGION, @NOROYALTY, @INTRASTATCODE, @ACCOUNTNOTE, @GLCODE
        , @INCLIST, @NOCOMBINE, @AVETURNRATE, @ALLOWAUTOTICKET, @ACCCLOSED, @ACCCLOSEDDATE, @NOHOPRICE, @ASSOCACC, @BACKORD, @MAXUNITS, @TKTPLAN
        , @EXPORT_TO, @AREA, @GRADE, @NOBACKLOG, @TRG1, @TRG2, @TRG3, @TRG4, @REPLENGRADE, @WEBSTATE, @EXPORTSYS, @CUSTCODE, @BRANCHNO, @TICKETQTY
        , @ACCEMAIL, @EMAILINVOICE, @CONSOLINV, @ARCNTTYPE, @ARCONSIGN, @SEASREPLENGRADE, @CMSCHEME, @BULKORDER, @NOARFORECAST, @ORDERAUTH, @NOINVPRT
        , @INVATCONF, @INVCOPIES, @NOCRDPRT, @CRDCOPIES, @BLANKETPO, @BLANKETPODATE, @COUNTRY, @SHIPCOUNTRY, @ACCHOLD, @PASSDAYS, @ARCONTACT, @BROKER
        , @FOB, @REQLOTICKETS, @CRHAND, @CRHANDSEAS, @WEBDESIGNORDER, @WEBTICKETORDER, @REJECTTICKETCNT, @WEBSITE)";

                // The command runs on the caller's connection; disposing the command at the end of
                // the using block leaves that connection open for the next line.
                using (var command = new SqlCommand(strSQL, conn))
                {
                    // Account is the value ProcessData read from the line; it also serves as the
                    // fallback for H_OFFICE and INV_TO further down.
                    command.Parameters.AddWithValue("@Account", Account);
                    // GetStringItem looks each field up by its lowercase header name through dict.
                    // Several header names differ from the column they fill, such as shipaddress1
                    // for SHIPADD1 and discountlist for TRADEDIS, and UpdateCustomer uses the same
                    // pairings.
                    command.Parameters.AddWithValue("@NAME", GetStringItem(strLine, "name", dict));
                    command.Parameters.AddWithValue("@ADDRESS1", GetStringItem(strLine, "address1", dict));
                    command.Parameters.AddWithValue("@ADDRESS2", GetStringItem(strLine, "address2", dict));
                    command.Parameters.AddWithValue("@ADDRESS3", GetStringItem(strLine, "address3", dict));
                    command.Parameters.AddWithValue("@ADDRESS4", GetStringItem(strLine, "address4", dict));
                    command.Parameters.AddWithValue("@ADDRESS5", GetStringItem(strLine, "address5", dict));
                    command.Parameters.AddWithValue("@POST_ZIP", GetStringItem(strLine, "post_zip", dict));
                    command.Parameters.AddWithValue("@SHIPADD1", GetStringItem(strLine, "shipaddress1", dict));
                    command.Parameters.AddWithValue("@SHIPADD2", GetStringItem(strLine, "shipaddress2", dict));
                    command.Parameters.AddWithValue("@SHIPADD3", GetStringItem(strLine, "shipaddress3", dict));
                    command.Parameters.AddWithValue("@SHIPADD4", GetStringItem(strLine, "shipaddress4", dict));
                    command.Parameters.AddWithValue("@SHIPADD5", GetStringItem(strLine, "shipaddress5", dict));
                    command.Parameters.AddWithValue("@SHIPADD6", GetStringItem(strLine, "shipaddress6", dict));
                    command.Parameters.AddWithValue("@SHIPPOST", GetStringItem(strLine, "shippost", dict));
                    command.Parameters.AddWithValue("@CONTACT", GetStringItem(strLine, "contact", dict));
                    command.Parameters.AddWithValue("@PHONE", GetStringItem(strLine, "phone", dict));
                    command.Parameters.AddWithValue("@FAX", GetStringItem(strLine, "fax", dict));
                    command.Parameters.AddWithValue("@EMAIL", GetStringItem(strLine, "email", dict));
                    command.Parameters.AddWithValue("@SORTCODE", GetStringItem(strLine, "sortcode", dict));
                    command.Parameters.AddWithValue("@DESPMETH", GetStringItem(strLine, "despmeth", dict));
                    // Each of the three SALESF_n codes comes from the file, but its type and level
                    // columns are fixed to the string form of n. UpdateCustomer has no case for
                    // the type and level columns, so they keep these insert values.
                    command.Parameters.AddWithValue("@SALESF_1", GetStringItem(strLine, "salesf_1", dict));
                    command.Parameters.AddWithValue("@SALESF1T",
                        "1"); // default type is 1
                    command.Parameters.AddWithValue("@SALESF1L",
                        "1"); // default level 1
                    command.Parameters.AddWithValue("@SALESF_2", GetStringItem(strLine, "salesf_2", dict));
                    command.Parameters.AddWithValue("@SALESF2T",
                        "2"); // default type is 2
                    command.Parameters.AddWithValue("@SALESF2L",
                        "2"); // default level is 2
                    command.Parameters.AddWithValue("@SALESF_3", GetStringItem(strLine, "salesf_3", dict));
                    command.Parameters.AddWithValue("@SALESF3T",
                        "3"); // default type is 3
                    command.Parameters.AddWithValue("@SALESF3L",
                        "3"); // default level is 3
                    // Read once and reused for both head-office columns below.
                    var ho = GetStringItem(strLine, "headoffice", dict);
                    // An empty or null headoffice falls back to the line's own account. With
                    // account ABC and no headoffice, H_OFFICE and INV_TO are both ABC; with
                    // headoffice XYZ, both are XYZ.
                    command.Parameters.AddWithValue("@H_OFFICE", string.IsNullOrEmpty(ho) ? Account : ho);
                    // INV_TO is set only here. UpdateCustomer's headoffice case changes H_OFFICE
                    // alone, so a later head-office change leaves INV_TO at its insert value.
                    command.Parameters.AddWithValue("@INV_TO", string.IsNullOrEmpty(ho) ? Account : ho);
                    // HO_REST, HOLDFLAG and CREDITLM are fixed at insert and have no case in
                    // UpdateCustomer.
                    command.Parameters.AddWithValue("@HO_REST", true);
                    // Integer fields such as SUBSTYPE come through GetIntItem, and UpdateCustomer
                    // reads the same header names the same way.
                    command.Parameters.AddWithValue("@SUBSTYPE", GetIntItem(strLine, "substype", dict));
                    // Bit fields are passed as the bool values that GetBitItem returns.
                    command.Parameters.AddWithValue("@ON_HOLD", GetBitItem(strLine, "onhold", dict));
                    command.Parameters.AddWithValue("@HOLDFLAG", 0);
                    command.Parameters.AddWithValue("@CREDITLM", 0);
                    // NEED_PO is passed as the number 1 or 0 rather than as a bool; UpdateCustomer
                    // likewise sends it as a short through AddUpdateSmallInt.
                    command.Parameters.AddWithValue("@NEED_PO", GetBitItem(strLine, "need_po", dict) ? 1 : 0);
                    command.Parameters.AddWithValue("@TRADEDIS", GetStringItem(strLine, "discountlist", dict));
                    // CASH_DIS, BUYGROUP, BUY_REF, TAXNUMB, the second and third tax codes,
                    // PASSWORD and NOTES all get empty strings, not nulls.
                    command.Parameters.AddWithValue("@CASH_DIS", "");
                    command.Parameters.AddWithValue("@ALT_RETS", GetStringItem(strLine, "retaillist", dict));
                    command.Parameters.AddWithValue("@BUYGROUP", "");
                    command.Parameters.AddWithValue("@BUY_REF", "");
                    // The pricelist field fills RETRODIS, the same pairing that UpdateCustomer
                    // uses.
                    var pricelist = GetStringItem(strLine, "pricelist", dict);
                    command.Parameters.AddWithValue("@RETRODIS", pricelist);
                    // ALTPRICE is an integer field, matching the altprice case in UpdateCustomer.
                    command.Parameters.AddWithValue("@ALTPRICE", GetIntItem(strLine, "altprice", dict));
                    command.Parameters.AddWithValue("@INACTIVE", GetBitItem(strLine, "inactive", dict));
                    command.Parameters.AddWithValue("@SUSP_LO", GetBitItem(strLine, "susplo", dict));
                    command.Parameters.AddWithValue("@SUSP_PD", GetBitItem(strLine, "susppd", dict));
                    command.Parameters.AddWithValue("@TAXNUMB", "");
                    // TAXCODE1 is read from the header name overidetax, spelled exactly as it must
                    // appear in the file header.
                    command.Parameters.AddWithValue("@TAXCODE1", GetStringItem(strLine, "overidetax", dict));
                    command.Parameters.AddWithValue("@TAXCODE2", "");
                    command.Parameters.AddWithValue("@TAXCODE3", "");
                    command.Parameters.AddWithValue("@WRAPPED", GetBitItem(strLine, "wrapped", dict));
                    command.Parameters.AddWithValue("@ANALCODE", GetStringItem(strLine, "analcode", dict));
                    // LAST_BAL and BAL_DATE both start at the number 0.
                    command.Parameters.AddWithValue("@LAST_BAL", 0);
                    command.Parameters.AddWithValue("@BAL_DATE", 0);
                    command.Parameters.AddWithValue("@PASSWORD", "");
                    command.Parameters.AddWithValue("@USERDATA", GetStringItem(strLine, "userdata", dict));
                    command.Parameters.AddWithValue("@IMPORT", false);
                    command.Parameters.AddWithValue("@NOTES", "");
                    command.Parameters.AddWithValue("@CURRCODE", GetStringItem(strLine, "currcode", dict));
                    // MOD_DATE uses the clock of the machine running this code, while DATEOPEN in
                    // the statement uses the database server's getdate(). UpdateCustomer sets
                    // MOD_DATE with getdate().
                    command.Parameters.AddWithValue("@MOD_DATE", DateTime.Now);
                    // UpdateCustomer writes the same WEBSHOP marker.
                    command.Parameters.AddWithValue("@MOD_BY", "WEBSHOP");
                    command.Parameters.AddWithValue("@PDONLY", GetBitItem(strLine, "pdonly", dict));
                    // usedesinv is read with the extra true argument, both here and in
                    // UpdateCustomer; no other bit field in this insert passes it.
                    command.Parameters.AddWithValue("@USEDESINV", GetBitItem(strLine, "usedesinv", dict, true));
                    command.Parameters.AddWithValue("@DEFSPECINST", "");
                    command.Parameters.AddWithValue("@NOSUBS", GetBitItem(strLine, "nosubs", dict));
                    // EDI_LOCS is filled from the header name ediloc.
                    command.Parameters.AddWithValue("@EDI_LOCS", GetStringItem(strLine, "ediloc", dict));
                    // prtunserve is read without the extra argument here but with true in
                    // UpdateCustomer. The same holds for nocombine, accclosed, backord, noroyalty
                    // and the other bits that pass true there, so the same field is read in two
                    // ways depending on whether the account already exists.
                    command.Parameters.AddWithValue("@PRTUNSERV", GetBitItem(strLine, "prtunserve", dict));
                    command.Parameters.AddWithValue("@SERVICEGROUP", GetStringItem(strLine, "servicegroup", dict));
                    // WAREHSE and CONWARE come from GetSmallIntItem, matching the
                    // AddUpdateSmallInt calls in UpdateCustomer.
                    command.Parameters.AddWithValue("@WAREHSE", GetSmallIntItem(strLine, "warehouse", dict));
                    command.Parameters.AddWithValue("@BARCODEID", 0);
                    // CANALYSIS_REF comes from the header name analysisref.
                    command.Parameters.AddWithValue("@CANALYSIS_REF", GetStringItem(strLine, "analysisref", dict));
                    command.Parameters.AddWithValue("@EXCLGRP", GetStringItem(strLine, "exclgrp", dict));
                    command.Parameters.AddWithValue("@MINSERVDAYS", GetIntItem(strLine, "minservdays", dict));
                    command.Parameters.AddWithValue("@CONWARE", GetSmallIntItem(strLine, "conware", dict));
                    command.Parameters.AddWithValue("@LICREGION", GetStringItem(strLine, "licregion", dict));
                    command.Parameters.AddWithValue("@NOROYALTY", GetBitItem(strLine, "noroyalty", dict));
                    command.Parameters.AddWithValue("@INTRASTATCODE", GetStringItem(strLine, "intrastatcode", dict));
                    command.Parameters.AddWithValue("@ACCOUNTNOTE", "");
                    command.Parameters.AddWithValue("@GLCODE", GetStringItem(strLine, "glcode", dict));
                    command.Parameters.AddWithValue("@INCLIST", GetStringItem(strLine, "inclist", dict));
                    command.Parameters.AddWithValue("@NOCOMBINE", GetBitItem(strLine, "nocombine", dict));
                    // AVETURNRATE, ALLOWAUTOTICKET, NOHOPRICE, TKTPLAN, NOBACKLOG and the other
                    // literals below are not read from the file, and they are set only on insert.
                    command.Parameters.AddWithValue("@AVETURNRATE",
                        0);
                    command.Parameters.AddWithValue("@ALLOWAUTOTICKET",
                        false);
                    command.Parameters.AddWithValue("@ACCCLOSED", GetBitItem(strLine, "accclosed", dict));
                    // accclosed is read a second time here. A true value stamps the close with
                    // DateTime.Now, and a false value writes 31 December 1899.
                    command.Parameters.AddWithValue("@ACCCLOSEDDATE", GetBitItem(strLine, "accclosed", dict) ? DateTime.Now : new DateTime(1899, 12, 31));
                    command.Parameters.AddWithValue("@NOHOPRICE", false);
                    command.Parameters.AddWithValue("@ASSOCACC", GetStringItem(strLine, "assocacc", dict));
                    command.Parameters.AddWithValue("@BACKORD", GetBitItem(strLine, "backord", dict));
                    command.Parameters.AddWithValue("@MAXUNITS", GetIntItem(strLine, "maxunits", dict));
                    command.Parameters.AddWithValue("@TKTPLAN", false);
                    command.Parameters.AddWithValue("@EXPORT_TO", GetStringItem(strLine, "exportto", dict));
                    command.Parameters.AddWithValue("@AREA", GetStringItem(strLine, "area", dict));
                    command.Parameters.AddWithValue("@GRADE", GetStringItem(strLine, "grade", dict));
                    command.Parameters.AddWithValue("@NOBACKLOG", false);
                    // All four TRG columns are fixed to H.
                    command.Parameters.AddWithValue("@TRG1", "H");
                    command.Parameters.AddWithValue("@TRG2", "H");
                    command.Parameters.AddWithValue("@TRG3", "H");
                    command.Parameters.AddWithValue("@TRG4", "H");
                    command.Parameters.AddWithValue("@REPLENGRADE", GetIntItem(strLine, "replengrade", dict));
                    command.Parameters.AddWithValue("@WEBSTATE", GetIntItem(strLine, "webstate", dict));
                    command.Parameters.AddWithValue("@EXPORTSYS", GetIntItem(strLine, "exportsys", dict));
                    command.Parameters.AddWithValue("@CUSTCODE", GetStringItem(strLine, "custcode", dict));
                    command.Parameters.AddWithValue("@BRANCHNO", GetStringItem(strLine, "branchno", dict));
                    command.Parameters.AddWithValue("@TICKETQTY", GetIntItem(strLine, "ticketqty", dict));
                    // ACCEMAIL is read as a bit here, while UpdateCustomer reads the same field
                    // with GetIntItem and AddUpdateInt.
                    command.Parameters.AddWithValue("@ACCEMAIL", GetBitItem(strLine, "accemail", dict));
                    command.Parameters.AddWithValue("@EMAILINVOICE", GetStringItem(strLine, "emailinvoice", dict));
                    command.Parameters.AddWithValue("@CONSOLINV", GetBitItem(strLine, "consolinv", dict));
                    command.Parameters.AddWithValue("@ARCNTTYPE", "");
                    command.Parameters.AddWithValue("@ARCONSIGN", GetBitItem(strLine, "arconsign", dict));
                    command.Parameters.AddWithValue("@SEASREPLENGRADE", GetIntItem(strLine, "seasreplengrade", dict));
                    command.Parameters.AddWithValue("@CMSCHEME", GetStringItem(strLine, "cmscheme", dict));
                    command.Parameters.AddWithValue("@BULKORDER", false);
                    command.Parameters.AddWithValue("@NOARFORECAST",
                        false);
                    command.Parameters.AddWithValue("@ORDERAUTH", GetBitItem(strLine, "orderauth", dict));
                    command.Parameters.AddWithValue("@NOINVPRT", GetBitItem(strLine, "noinvprt", dict));
                    command.Parameters.AddWithValue("@INVATCONF", GetBitItem(strLine, "invatconf", dict));
                    command.Parameters.AddWithValue("@INVCOPIES", GetIntItem(strLine, "invcopies", dict));
                    command.Parameters.AddWithValue("@NOCRDPRT", GetBitItem(strLine, "nocrdprt", dict));
                    command.Parameters.AddWithValue("@CRDCOPIES", GetIntItem(strLine, "crdcopies", dict));
                    command.Parameters.AddWithValue("@BLANKETPO", "");
                    // BLANKETPODATE gets the number 0 rather than a DateTime, unlike ACCCLOSEDDATE
                    // above.
                    command.Parameters.AddWithValue("@BLANKETPODATE", 0);
                    command.Parameters.AddWithValue("@COUNTRY", GetStringItem(strLine, "country", dict));
                    command.Parameters.AddWithValue("@SHIPCOUNTRY", GetStringItem(strLine, "shipcountry", dict));
                    command.Parameters.AddWithValue("@ACCHOLD", false);
                    command.Parameters.AddWithValue("@PASSDAYS", GetIntItem(strLine, "passdays", dict));
                    command.Parameters.AddWithValue("@ARCONTACT", GetStringItem(strLine, "arcontact", dict));
                    command.Parameters.AddWithValue("@BROKER", GetIntItem(strLine, "broker", dict));
                    command.Parameters.AddWithValue("@FOB", GetBitItem(strLine, "fob", dict));
                    command.Parameters.AddWithValue("@REQLOTICKETS", GetBitItem(strLine, "reqlotickets", dict));
                    // CRHAND through REJECTTICKETCNT start at 0 and have no update case.
                    command.Parameters.AddWithValue("@CRHAND", 0);
                    command.Parameters.AddWithValue("@CRHANDSEAS", 0);
                    command.Parameters.AddWithValue("@WEBDESIGNORDER",
                        0);
                    command.Parameters.AddWithValue("@WEBTICKETORDER",
                        0);
                    command.Parameters.AddWithValue("@REJECTTICKETCNT",
                        0);
                    // WEBSITE is the last column in both lists of the statement, so a column added
                    // after it needs its own parameter added here as well.
                    command.Parameters.AddWithValue("@WEBSITE", GetStringItem(strLine, "website", dict));

                    command.CommandType = CommandType.Text;
                    // Any SqlException from the insert, such as a constraint violation, lands in
                    // the catch below; that line is then skipped and the next one is read.
                    command.ExecuteNonQuery();
                }

                // True only means the statement ran without error; the count of affected rows is
                // not checked.
                return true;
            }
            catch (Exception e)
            {
                // The exception is logged and not rethrown. Since ProcessData reads no return
                // value, the log is the only record of the failed line.
                Logger.Error(e, "CreateCustomer Error");
                return false;
            }
        }

        /// <summary>
        /// Marks an account as closed rather than removing it, setting ACCCLOSED to 1 and
        /// ACCCLOSEDDATE to the server date on the row whose UID equals CustomerUID. The row is
        /// chosen by the file line's customeruid, not by the row ReadCustomer returned. Returns
        /// true after the update runs, and false after logging an exception.
        /// </summary>
        private bool DeleteCustomer(string Account, int CustomerUID, SqlConnection conn)
        {
            try
            {
                using (var command = new SqlCommand())
                {
                    command.Connection = conn;
                    command.CommandType = CommandType.Text;
                    // A customeruid that was empty or non-numeric arrives here as 0, from
                    // ProcessData's TryParse.
                    command.Parameters.AddWithValue("@UID", CustomerUID);
                    command.CommandText =
                        "UPDATE dbo.CUSTOMER set ACCCLOSED = 1, ACCCLOSEDDATE = getdate() where UID = @UID";

                    // Matching no rows is not an error, so the method still returns true.
                    command.ExecuteNonQuery();

                    return true;
                }
            }
            catch (Exception e)
            {
                // Logged and reported as false; ProcessData moves on to the next line.
                Logger.Error(e, "DeleteCustomer Error");
                return false;
            }
        }

        /// <summary>
        /// The whole file is read through one StreamReader. Exceptions raised by a single Create,
        /// Update or Delete call are caught in that method, so only header, read or lookup errors
        /// reach the catch here.
        /// </summary>
        private bool ProcessData(string strFileName, string dataname, SqlConnection conn)
        {
            // The same text goes to status first and then prefixes the error log, so both messages
            // name the dataname being processed.
            var message = "Process " + dataname;
            status(message);

            try
            {
                // The reader is disposed on every exit, including the early return for a missing
                // header and any exception.
                using (var reader = new StreamReader(strFileName))
                {
                    // HeaderLineToDictionary reads from this same reader, so the loop below starts
                    // with whatever line follows what it consumed. The map it returns is used by
                    // every Get...Item call for this file.
                    var dict = HeaderLineToDictionary(reader);
                    // A null header map ends the run with true, without any database work.
                    if (dict == null)
                        return true;
                    while (!reader.EndOfStream)
                    {
                        // ReadLine cannot return null here, because EndOfStream was checked first.
                        var line = reader.ReadLine();
                        // Every double quote is removed before splitting on the bar, with no
                        // quote-aware parsing, so a bar inside a quoted value still splits it. The
                        // appended bar adds one empty trailing element: "ABC"|"Smith Ltd"|"1"
                        // becomes ABC|Smith Ltd|1| and splits into four elements, the last of them
                        // empty.
                        var strLine = (line.Replace("\"", "") + "|").Split('|');
                        // Lines with fewer elements than the header has names are skipped without
                        // any log entry. Because of the appended bar, a three-name header accepts
                        // a two-field line: a|b becomes three elements, and the third name reads
                        // the empty one. A blank line gives two elements.
                        if (strLine.Length >= dict.Count)
                        {
                            // The change type is compared to "D" case-sensitively below, so only
                            // an uppercase D closes the account; any other value, including an
                            // empty one, means insert or update.
                            var ChangeType = GetStringItem(strLine, "changetype", dict);
                            // Account keys both ReadCustomer queries and fills ACCOUNT on insert.
                            var Account = GetStringItem(strLine, "account", dict);
                            // An empty or non-numeric customeruid reads as 0, so the line is matched
                            // by its account alone.
                            int.TryParse(GetStringItem(strLine, "customeruid", dict), out var CustomerUID);

                            // A null result means no row was found, and a line that is not marked
                            // "D" goes on to CreateCustomer. A query error ends the file instead.
                            var dt = ReadCustomer(Account, CustomerUID, conn);
                            // There are three outcomes: no row found and not D means an insert, D
                            // means a close whether or not a row was found, and anything else
                            // means an update. The last branch is reached only with dt holding at
                            // least one row, because ReadCustomer returns a table only when its
                            // reader had rows.
                            if (dt == null && ChangeType != "D")
                                CreateCustomer(Account, CustomerUID, conn, strLine, dict);
                            else if (ChangeType == "D")
                            {
                                // A D line for an account that ReadCustomer did not find still
                                // runs the close, keyed by the line's UID.
                                DeleteCustomer(Account, CustomerUID, conn);
                            }
                            else
                            {
                                // UpdateCustomer takes the first row of dt as the current values
                                // and uses that row's UID as the target.
                                UpdateCustomer(Account, CustomerUID, conn, strLine, dict, dt);
                            }
                        }
                    }
                }

                // Reached after the last line even if some lines failed, because the Create,
                // Delete and Update results are not read.
                return true;
            }
            catch (Exception e)
            {
                // The message built at the start becomes the log text; for dataname Customers this
                // gives Process Customers Error.
                Logger.Error(e, message + " Error");
                return false;
            }
        }

        /// <summary>
        /// Finds the existing row for a data line, first by account and UID together and then by
        /// account alone. Returns a DataTable loaded from the first query that yields rows, or null
        /// when neither does. For example, account ABC with UID 0 matches nothing in the first
        /// query unless some row has UID 0, so the second query returns every ABC row.
        /// </summary>
        private DataTable ReadCustomer(string Account, int CustomerUID, SqlConnection conn)
        {
            try
            {
                // with(nolock) reads without taking shared locks, so the result may include rows
                // from transactions that have not yet committed.
                var strSQL = @"select * from dbo.CUSTOMER with(nolock) where ACCOUNT = @Account and UID = @UID";

                using (var command = new SqlCommand(strSQL, conn))
                {
                    command.Parameters.AddWithValue("@Account", Account);
                    command.Parameters.AddWithValue("@UID", CustomerUID);
                    command.CommandType = CommandType.Text;
                    // The first reader is disposed before the second ExecuteReader runs on the
                    // same command and connection. A SqlConnection without multiple active result
                    // sets allows only one open reader at a time, so this order matters.
                    using (var rdr = command.ExecuteReader())
                    {
                        // HasRows is checked before loading, so an empty result falls through to
                        // the account-only query instead of returning an empty table.
                        if (rdr.HasRows)
                        {
                            var dt = new DataTable();
                            // Load reads the rows into the table, and the using block then
                            // disposes the reader before the table is returned.
                            dt.Load(rdr);
                            return dt;
                        }
                    }

                    // The same command is reused with new text and the parameters already added.
                    // Every row with this account comes back, and UpdateCustomer compares against
                    // the first one.
                    strSQL = @"select * from dbo.CUSTOMER with(nolock) where ACCOUNT = @Account";
                    command.CommandText = strSQL;

                    using (var rdr = command.ExecuteReader())
                    {
                        if (rdr.HasRows)
                        {
                            var dt = new DataTable();
                            dt.Load(rdr);
                            return dt;
                        }
                    }

                    // A null here is the only signal ProcessData uses to choose an insert.
                    return null;
                }
            }
            catch (Exception e)
            {
                // Thrown on, so a failed lookup is not taken for a new customer.
                Logger.Error(e, "ReadCustomer Error");
                throw;
            }
        }

        /// <summary>
        /// Builds a single UPDATE for the existing row from the line's fields. For each header name
        /// in dict, it picks the column and the reader type, passes the command, the statement
        /// builder and the read row dr to an AddUpdate helper, and ORs the helper's bool into
        /// doUpdate. The statement runs only if some helper returned true. Returns true unless an
        /// exception is logged.
        /// </summary>
        private bool UpdateCustomer(string Account, int CustomerUID, SqlConnection conn, IReadOnlyList<string> strLine,
            IReadOnlyDictionary<string, int> dict, DataTable dt)
        {
            try
            {
                // These three assignments head every statement this method runs, so VERSION goes
                // up by one and MOD_DATE and MOD_BY are reset on each update that executes.
                var strUpdFields = new StringBuilder(
                    "update dbo.CUSTOMER set VERSION = VERSION + 1, MOD_DATE = getdate(), MOD_BY = 'WEBSHOP'");
                // The row is targeted by the UID of the row that was read and compared, which differs
                // from the file line's UID when ReadCustomer found the row by account alone.
                var strWhere = " where UID = @UID";
                // Stays false until a helper returns true, so a line whose helpers all return
                // false causes no write at all.
                var doUpdate = false;

                // dt always has a row here, because ReadCustomer returns a table only when its
                // reader had rows.
                var dr = dt.Rows[0];

                using (var command = new SqlCommand())
                {
                    command.Connection = conn;
                    command.CommandType = CommandType.Text;

                    // Added before the loop, so the parameter exists whatever the helpers add; its
                    // value is the row's own UID column.
                    command.Parameters.AddWithValue("@UID", dr["UID"]);

                    // Walks the header map, so only fields named in this file's header are
                    // considered, and the helpers write to the statement in the order the map
                    // enumerates.
                    foreach (var kp in dict)
                    {
                        // Identity and control fields are never written: account, customeruid,
                        // uid, changetype and logdate are skipped before the switch.
                        if (kp.Key == "account")
                            continue;
                        if (kp.Key == "customeruid")
                            continue;
                        if (kp.Key == "uid")
                            continue;
                        if (kp.Key == "changetype")
                            continue;
                        if (kp.Key == "logdate")
                            continue;

                        var FieldName = kp.Key;
                        // A header name that starts with xx is handled as the name without that
                        // prefix, so xxphone goes to the phone case. The reads below pass the
                        // stripped name to dict, so the value is looked up under phone rather than
                        // xxphone.
                        if (FieldName.StartsWith("xx"))
                            FieldName = FieldName.Substring(2);
                        // Each case names the target column and the reader: GetStringItem goes
                        // with AddUpdateString, GetIntItem with AddUpdateInt, GetBitItem with
                        // AddUpdateBit, and GetSmallIntItem or a short with AddUpdateSmallInt.
                        switch (FieldName)
                        {
                            case "name":
                                doUpdate |= AddUpdateString(command, strUpdFields, dr, "NAME",
                                    GetStringItem(strLine, FieldName, dict));
                                break;
                            case "address1":
                                doUpdate |= AddUpdateString(command, strUpdFields, dr, "ADDRESS1",
                                    GetStringItem(strLine, FieldName, dict));
                                break;
                            case "address2":
                                doUpdate |= AddUpdateString(command, strUpdFields, dr, "ADDRESS2",
                                    GetStringItem(strLine, FieldName, dict));
                                break;
                            case "address3":
                                doUpdate |= AddUpdateString(command, strUpdFields, dr, "ADDRESS3",
                                    GetStringItem(strLine, FieldName, dict));
                                break;
                            case "address4":
                                doUpdate |= AddUpdateString(command, strUpdFields, dr, "ADDRESS4",
                                    GetStringItem(strLine, FieldName, dict));
                                break;
                            case "address5":
                                doUpdate |= AddUpdateString(command, strUpdFields, dr, "ADDRESS5",
                                    GetStringItem(strLine, FieldName, dict));
                                break;
                            case "post_zip":
                                doUpdate |= AddUpdateString(command, strUpdFields, dr, "POST_ZIP",
                                    GetStringItem(strLine, FieldName, dict));
                                break;
                            case "shipaddress1":
                                doUpdate |= AddUpdateString(command, strUpdFields, dr, "SHIPADD1",
                                    GetStringItem(strLine, FieldName, dict));
                                break;
                            case "shipaddress2":
                                doUpdate |= AddUpdateString(command, strUpdFields, dr, "SHIPADD2",
                                    GetStringItem(strLine, FieldName, dict));
                                break;
                            case "shipaddress3":
                                doUpdate |= AddUpdateString(command, strUpdFields, dr, "SHIPADD3",
                                    GetStringItem(strLine, FieldName, dict));
                                break;
                            case "shipaddress4":
                                doUpdate |= AddUpdateString(command, strUpdFields, dr, "SHIPADD4",
                                    GetStringItem(strLine, FieldName, dict));
                                break;
                            case "shipaddress5":
                                doUpdate |= AddUpdateString(command, strUpdFields, dr, "SHIPADD5",
                                    GetStringItem(strLine, FieldName, dict));
                                break;
                            case "shipaddress6":
                                doUpdate |= AddUpdateString(command, strUpdFields, dr, "SHIPADD6",
                                    GetStringItem(strLine, FieldName, dict));
                                break;
                            case "shippost":
                                doUpdate |= AddUpdateString(command, strUpdFields, dr, "SHIPPOST",
                                    GetStringItem(strLine, FieldName, dict));
                                break;
                            case "contact":
                                doUpdate |= AddUpdateString(command, strUpdFields, dr, "CONTACT",
                                    GetStringItem(strLine, FieldName, dict));
                                break;
                            case "phone":
                                doUpdate |= AddUpdateString(command, strUpdFields, dr, "PHONE",
                                    GetStringItem(strLine, FieldName, dict));
                                break;
                            case "fax":
                                doUpdate |= AddUpdateString(command, strUpdFields, dr, "FAX",
                                    GetStringItem(strLine, FieldName, dict));
                                break;
                            case "email":
                                doUpdate |= AddUpdateString(command, strUpdFields, dr, "EMAIL",
                                    GetStringItem(strLine, FieldName, dict));
                                break;
                            case "sortcode":
                                doUpdate |= AddUpdateString(command, strUpdFields, dr, "SORTCODE",
                                    GetStringItem(strLine, FieldName, dict));
                                break;
                            case "despmeth":
                                doUpdate |= AddUpdateString(command, strUpdFields, dr, "DESPMETH",
                                    GetStringItem(strLine, FieldName, dict));
                                break;
                            case "salesf_1":
                                doUpdate |= AddUpdateString(command, strUpdFields, dr, "SALESF_1",
                                    GetStringItem(strLine, FieldName, dict));
                                break;
                            case "salesf_2":
                                doUpdate |= AddUpdateString(command, strUpdFields, dr, "SALESF_2",
                                    GetStringItem(strLine, FieldName, dict));
                                break;
                            case "salesf_3":
                                doUpdate |= AddUpdateString(command, strUpdFields, dr, "SALESF_3",
                                    GetStringItem(strLine, FieldName, dict));
                                break;
                            // Only H_OFFICE follows a headoffice change here; INV_TO is not
                            // touched. An empty headoffice is passed as read, instead of falling
                            // back to the account as it does on insert.
                            case "headoffice":
                                doUpdate |= AddUpdateString(command, strUpdFields, dr, "H_OFFICE",
                                    GetStringItem(strLine, FieldName, dict));
                                break;
                            case "substype":
                                doUpdate |= AddUpdateInt(command, strUpdFields, dr, "SUBSTYPE",
                                    GetIntItem(strLine, FieldName, dict));
                                break;
                            case "onhold":
                                doUpdate |= AddUpdateBit(command, strUpdFields, dr, "ON_HOLD",
                                    GetBitItem(strLine, FieldName, dict));
                                break;
                            // The bit is turned into a short 1 or 0 to suit AddUpdateSmallInt.
                            case "need_po":
                                doUpdate |= AddUpdateSmallInt(command, strUpdFields, dr, "NEED_PO",
                                    (short) (GetBitItem(strLine, FieldName, dict) ? 1 : 0));
                                break;
                            case "discountlist":
                                doUpdate |= AddUpdateString(command, strUpdFields, dr, "TRADEDIS",
                                    GetStringItem(strLine, FieldName, dict));
                                break;
                            case "retaillist":
                                doUpdate |= AddUpdateString(command, strUpdFields, dr, "ALT_RETS",
                                    GetStringItem(strLine, FieldName, dict));
                                break;
                            case "pricelist":
                                doUpdate |= AddUpdateString(command, strUpdFields, dr, "RETRODIS",
                                    GetStringItem(strLine, FieldName, dict));
                                break;
                            case "altprice":
                                doUpdate |= AddUpdateInt(command, strUpdFields, dr, "ALTPRICE",
                                    GetIntItem(strLine, FieldName, dict));
                                break;
                            case "inactive":
                                doUpdate |= AddUpdateBit(command, strUpdFields, dr, "INACTIVE",
                                    GetBitItem(strLine, FieldName, dict));
                                break;
                            case "susplo":
                                doUpdate |= AddUpdateBit(command, strUpdFields, dr, "SUSP_LO",
                                    GetBitItem(strLine, FieldName, dict));
                                break;
                            case "susppd":
                                doUpdate |= AddUpdateBit(command, strUpdFields, dr, "SUSP_PD",
                                    GetBitItem(strLine, FieldName, dict));
                                break;
                            case "overidetax":
                                doUpdate |= AddUpdateString(command, strUpdFields, dr, "TAXCODE1",
                                    GetStringItem(strLine, FieldName, dict));
                                break;
                            case "wrapped":
                                doUpdate |= AddUpdateBit(command, strUpdFields, dr, "WRAPPED",
                                    GetBitItem(strLine, FieldName, dict));
                                break;
                            case "analcode":
                                doUpdate |= AddUpdateString(command, strUpdFields, dr, "ANALCODE",
                                    GetStringItem(strLine, FieldName, dict));
                                break;
                            case "userdata":
                                doUpdate |= AddUpdateString(command, strUpdFields, dr, "USERDATA",
                                    GetStringItem(strLine, FieldName, dict));
                                break;
                            case "currcode":
                                doUpdate |= AddUpdateString(command, strUpdFields, dr, "CURRCODE",
                                    GetStringItem(strLine, FieldName, dict));
                                break;
                            case "pdonly":
                                doUpdate |= AddUpdateBit(command, strUpdFields, dr, "PDONLY",
                                    GetBitItem(strLine, FieldName, dict));
                                break;
                            // Read with the extra true argument, the same as in CreateCustomer.
                            case "usedesinv":
                                doUpdate |= AddUpdateBit(command, strUpdFields, dr, "USEDESINV",
                                    GetBitItem(strLine, FieldName, dict, true));
                                break;
                            case "nosubs":
                                doUpdate |= AddUpdateBit(command, strUpdFields, dr, "NOSUBS",
                                    GetBitItem(strLine, FieldName, dict));
                                break;
                            case "ediloc":
                                doUpdate |= AddUpdateString(command, strUpdFields, dr, "EDI_LOCS",
                                    GetStringItem(strLine, FieldName, dict));
                                break;
                            // From here on, several bits pass true as the extra argument where
                            // CreateCustomer passes none, including prtunserve, noroyalty,
                            // nocombine, accclosed and backord.
                            case "prtunserve":
                                doUpdate |= AddUpdateBit(command, strUpdFields, dr, "PRTUNSERV",
                                    GetBitItem(strLine, FieldName, dict, true));
                                break;
                            case "servicegroup":
                                doUpdate |= AddUpdateString(command, strUpdFields, dr, "SERVICEGROUP",
                                    GetStringItem(strLine, FieldName, dict));
                                break;
                            // GetSmallIntItem supplies the short that AddUpdateSmallInt expects,
                            // as it does for conware below.
                            case "warehouse":
                                doUpdate |= AddUpdateSmallInt(command, strUpdFields, dr, "WAREHSE",
                                    GetSmallIntItem(strLine, FieldName, dict));
                                break;
                            case "analysisref":
                                doUpdate |= AddUpdateString(command, strUpdFields, dr, "CANALYSIS_REF",
                                    GetStringItem(strLine, FieldName, dict));
                                break;
                            case "exclgrp":
                                doUpdate |= AddUpdateString(command, strUpdFields, dr, "EXCLGRP",
                                    GetStringItem(strLine, FieldName, dict));
                                break;
                            case "minservdays":
                                doUpdate |= AddUpdateInt(command, strUpdFields, dr, "MINSERVDAYS",
                                    GetIntItem(strLine, FieldName, dict));
                                break;
                            case "conware":
                                doUpdate |= AddUpdateSmallInt(command, strUpdFields, dr, "CONWARE",
                                    GetSmallIntItem(strLine, FieldName, dict));
                                break;
                            case "licregion":
                                doUpdate |= AddUpdateString(command, strUpdFields, dr, "LICREGION",
                                    GetStringItem(strLine, FieldName, dict));
                                break;
                            case "noroyalty":
                                doUpdate |= AddUpdateBit(command, strUpdFields, dr, "NOROYALTY",
                                    GetBitItem(strLine, FieldName, dict, true));
                                break;
                            case "intrastatcode":
                                doUpdate |= AddUpdateString(command, strUpdFields, dr, "INTRASTATCODE",
                                    GetStringItem(strLine, FieldName, dict));
                                break;
                            case "glcode":
                                doUpdate |= AddUpdateString(command, strUpdFields, dr, "GLCODE",
                                    GetStringItem(strLine, FieldName, dict));
                                break;
                            case "inclist":
                                doUpdate |= AddUpdateString(command, strUpdFields, dr, "INCLIST",
                                    GetStringItem(strLine, FieldName, dict));
                                break;
                            case "nocombine":
                                doUpdate |= AddUpdateBit(command, strUpdFields, dr, "NOCOMBINE",
                                    GetBitItem(strLine, FieldName, dict, true));
                                break;
                            case "accclosed":
                                var closed = GetBitItem(strLine, FieldName, dict, true);
                                // Closing also dates the close, as insert and delete do.
                                if (AddUpdateBit(command, strUpdFields, dr, "ACCCLOSED", closed))
                                {
                                    doUpdate = true;
                                    // The close date is added only when the helper returns true
                                    // and the new value is closed. With a false value only
                                    // ACCCLOSED is set, and ACCCLOSEDDATE keeps its stored value.
                                    if (closed) strUpdFields.Append(", ACCCLOSEDDATE = getdate()");
                                }
                                break;
                            case "assocacc":
                                doUpdate |= AddUpdateString(command, strUpdFields, dr, "ASSOCACC",
                                    GetStringItem(strLine, FieldName, dict));
                                break;
                            case "backord":
                                doUpdate |= AddUpdateBit(command, strUpdFields, dr, "BACKORD",
                                    GetBitItem(strLine, FieldName, dict, true));
                                break;
                            case "maxunits":
                                doUpdate |= AddUpdateInt(command, strUpdFields, dr, "MAXUNITS",
                                    GetIntItem(strLine, FieldName, dict));
                                break;
                            case "exportto":
                                doUpdate |= AddUpdateString(command, strUpdFields, dr, "EXPORT_TO",
                                    GetStringItem(strLine, FieldName, dict));
                                break;
                            case "area":
                                doUpdate |= AddUpdateString(command, strUpdFields, dr, "AREA",
                                    GetStringItem(strLine, FieldName, dict));
                                break;
                            case "grade":
                                doUpdate |= AddUpdateString(command, strUpdFields, dr, "GRADE",
                                    GetStringItem(strLine, FieldName, dict));
                                break;
                            case "replengrade":
                                doUpdate |= AddUpdateInt(command, strUpdFields, dr, "REPLENGRADE",
                                    GetIntItem(strLine, FieldName, dict));
                                break;
                            case "webstate":
                                doUpdate |= AddUpdateInt(command, strUpdFields, dr, "WEBSTATE",
                                    GetIntItem(strLine, FieldName, dict));
                                break;
                            case "exportsys":
                                doUpdate |= AddUpdateInt(command, strUpdFields, dr, "EXPORTSYS",
                                    GetIntItem(strLine, FieldName, dict));
                                break;
                            case "custcode":
                                doUpdate |= AddUpdateString(command, strUpdFields, dr, "CUSTCODE",
                                    GetStringItem(strLine, FieldName, dict));
                                break;
                            case "branchno":
                                doUpdate |= AddUpdateString(command, strUpdFields, dr, "BRANCHNO",
                                    GetStringItem(strLine, FieldName, dict));
                                break;
                            case "ticketqty":
                                doUpdate |= AddUpdateInt(command, strUpdFields, dr, "TICKETQTY",
                                    GetIntItem(strLine, FieldName, dict));
                                break;
                            // Read as an int here, while CreateCustomer writes the same field as a
                            // bit.
                            case "accemail":
                                doUpdate |= AddUpdateInt(command, strUpdFields, dr, "ACCEMAIL",
                                    GetIntItem(strLine, FieldName, dict));
                                break;
                            case "emailinvoice":
                                doUpdate |= AddUpdateString(command, strUpdFields, dr, "EMAILINVOICE",
                                    GetStringItem(strLine, FieldName, dict));
                                break;
                            case "consolinv":
                                doUpdate |= AddUpdateBit(command, strUpdFields, dr, "CONSOLINV",
                                    GetBitItem(strLine, FieldName, dict, true));
                                break;
                            case "arconsign":
                                doUpdate |= AddUpdateBit(command, strUpdFields, dr, "ARCONSIGN",
                                    GetBitItem(strLine, FieldName, dict, true));
                                break;
                            case "seasreplengrade":
                                doUpdate |= AddUpdateInt(command, strUpdFields, dr, "SEASREPLENGRADE",
                                    GetIntItem(strLine, FieldName, dict));
                                break;
                            case "cmscheme":
                                doUpdate |= AddUpdateString(command, strUpdFields, dr, "CMSCHEME",
                                    GetStringItem(strLine, FieldName, dict));
                                break;
                            case "orderauth":
                                doUpdate |= AddUpdateBit(command, strUpdFields, dr, "ORDERAUTH",
                                    GetBitItem(strLine, FieldName, dict, true));
                                break;
                            case "noinvprt":
                                doUpdate |= AddUpdateBit(command, strUpdFields, dr, "NOINVPRT",
                                    GetBitItem(strLine, FieldName, dict, true));
                                break;
                            case "invatconf":
                                doUpdate |= AddUpdateBit(command, strUpdFields, dr, "INVATCONF",
                                    GetBitItem(strLine, FieldName, dict, true));
                                break;
                            case "invcopies":
                                doUpdate |= AddUpdateInt(command, strUpdFields, dr, "INVCOPIES",
                                    GetIntItem(strLine, FieldName, dict));
                                break;
                            case "nocrdprt":
                                doUpdate |= AddUpdateBit(command, strUpdFields, dr, "NOCRDPRT",
                                    GetBitItem(strLine, FieldName, dict, true));
                                break;
                            case "crdcopies":
                                doUpdate |= AddUpdateInt(command, strUpdFields, dr, "CRDCOPIES",
                                    GetIntItem(strLine, FieldName, dict));
                                break;
                            case "country":
                                doUpdate |= AddUpdateString(command, strUpdFields, dr, "COUNTRY",
                                    GetStringItem(strLine, FieldName, dict));
                                break;
                            case "shipcountry":
                                doUpdate |= AddUpdateString(command, strUpdFields, dr, "SHIPCOUNTRY",
                                    GetStringItem(strLine, FieldName, dict));
                                break;
                            case "passdays":
                                doUpdate |= AddUpdateInt(command, strUpdFields, dr, "PASSDAYS",
                                    GetIntItem(strLine, FieldName, dict));
                                break;
                            case "arcontact":
                                doUpdate |= AddUpdateString(command, strUpdFields, dr, "ARCONTACT",
                                    GetStringItem(strLine, FieldName, dict));
                                break;
                            case "broker":
                                doUpdate |= AddUpdateInt(command, strUpdFields, dr, "BROKER",
                                    GetIntItem(strLine, FieldName, dict));
                                break;
                            case "fob":
                                doUpdate |= AddUpdateBit(command, strUpdFields, dr, "FOB",
                                    GetBitItem(strLine, FieldName, dict, true));
                                break;
                            case "reqlotickets":
                                doUpdate |= AddUpdateBit(command, strUpdFields, dr, "REQLOTICKETS",
                                    GetBitItem(strLine, FieldName, dict, true));
                                break;
                            case "website":
                                doUpdate |= AddUpdateString(command, strUpdFields, dr, "WEBSITE",
                                    GetStringItem(strLine, FieldName, dict));
                                break;
                            // Any other header name adds nothing to the statement.
                            default:
                                break;
                        }
                    }

                    // With doUpdate false the statement never runs, VERSION stays unchanged, and
                    // the method still returns true.
                    if (doUpdate)
                    {
                        // The where clause goes on last, after every helper has appended to the
                        // builder, so anything the helpers add sits before it.
                        strUpdFields.Append(strWhere);
                        command.CommandText = strUpdFields.ToString();
                        command.ExecuteNonQuery();
                    }

                    return true;
                }
            }
            catch (Exception e)
            {
                // Logged and reported as false; ProcessData moves on to the next line.
                Logger.Error(e, "UpdateCustomer Error");
                return false;
            }
        }
    }
}
