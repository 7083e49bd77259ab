/*
 * Reads a pipe-delimited order file whose first line names the columns, groups consecutive rows
 * that share the same first-column value into one order, and writes each order to SQL Server
 * through stored procedures. ProcessOrder drives a run. It first probes which optional procedure
 * parameters, signature table and ticket-split setting exist, then parses rows into the
 * order-level fields and a list of OrderLine objects, calling SaveOrder whenever the first column
 * changes and once more at end of file. SaveOrder picks the header and line procedures by the
 * order's type code; each header procedure stores its new number in lngOrderNum, which the
 * following line calls then send. Numbers collected in OrdersToValidate are marked valid only
 * after the whole file succeeds, and the file is then renamed with a timestamp and a .txt or .err
 * extension. All per-order data lives in instance fields, so calls to ProcessOrder on one instance
 * must not overlap.
 */
using System;
using System.Collections.Generic;
using System.Data;
using System.Data.SqlClient;
using System.Globalization;
using System.IO;
using System.Linq;

namespace TalveRa.JalbeTec.Classes
{
    /// <summary>
    /// Holds the state of one file run: ProcessOrder resets the per-file collections and flags, and
    /// each new order overwrites the per-order fields before its lines are read.
    /// </summary>
    internal sealed class TalveRaOrderLoader
    {
	    /// <summary>
	    /// A header column named with this prefix before a field name, such as "XX" + "Notes",
	    /// carries that field Base64-encoded; GetStringItem reads it in place of the plain column
	    /// whenever it exists.
	    /// </summary>
	    private const string ENCODEDPREFIX = "XX";
		private static readonly NLog.Logger Logger = NLog.LogManager.GetCurrentClassLogger();
	    
	    /// <summary>
	    /// Order numbers of headers that received at least one line, gathered across every order in
	    /// the file and marked valid together at the end. The payment, credit/return, bill,
	    /// fixed-value and default branches of SaveOrder add to it; the franchisee branches do not.
	    /// </summary>
	    private List<long> OrdersToValidate;

        /// <summary>
        /// Set from a setting by CheckSplitTickets. When false, ticket lines ("T") go under their
        /// own ticket-order header ahead of the main order; when true, the default branch adds them
        /// to the main line order instead.
        /// </summary>
        private bool DoNotSplitTickets;
        /// <summary>
        /// Set by any failing step, including a single failed line, a failed signature save or a
        /// failed valid-marking, so it can be true while ProcessOrder still returns true, for
        /// example when a failed order was written to the error file.
        /// </summary>
        public bool ErrorsFound;

		/// <summary>
		/// Each Use* flag records whether a stored procedure accepts a given parameter and is set
		/// by CheckOptions, except UseSignature and UseSignatureName, which CheckSignature sets;
		/// the create and add methods only send the parameter groups whose flag is true.
		/// </summary>
		private bool UseOHNotes;
        private bool UseOHPayment;
        private bool UseSignature;
        private bool UseSignatureName;
        private bool UseTLDNR;
        private bool UseOHSource;

        /// <summary>
        /// OH flags gate parameters of IS_CreateOrderHeader, OL flags IS_AddOrderLine, BL flags
        /// IS_AddBillLine and TL flags IS_AddTicketLine; a flag is probed on one parameter but
        /// often gates a whole group.
        /// </summary>
        private bool UseOHExtras;
        private bool UseOHShip;
        private bool UseOHContact;
        private bool UseOHUserName;
        private bool UseOHShipCountry;
        private bool UseOLLineDisc;
        private bool UseOLOffer;
        private bool UseOLPlan;
        private bool UseOLPlanDNR;
        private bool UseBLLineDisc;
        private bool UseBLOffer;
        private bool UseBLPlanDNR;
        private bool UseTLOffer;
        private bool UseTLPrices;
        private bool UseTLDesign;
        private bool UseOHOrderCharge;
        private bool UseOHTktReq;
        private bool UseOHShipGroup;
        private bool UseOHCallGUID;
        private bool UseOHOfferCode;
        private bool UseOHOrderCode;
        private bool UseOHExtraData;

	    /// <summary>
	    /// Lines of the order being collected, in file order. A new list replaces it when a new
	    /// order key starts; SaveOrder writes from it and AddToOrderErrorFile dumps it when the
	    /// save fails.
	    /// </summary>
	    private List<OrderLine> OrderLines;
        /// <summary>
        /// Counts rows added to the current order; reset to zero whenever OrderLines is replaced.
        /// </summary>
        private int lngOLCnt;
        private long lngOrderNum;
        /// <summary>
        /// External order number from the ExtOrderNum column, or derived from the order key in
        /// ProcessOrder when that column is empty.
        /// </summary>
        private string strExtOrder;
        private string strOrderType;
        private string strAccount;
        private string strSignature;
        private string strSigtext;
        private string strRep;
        private string strRepType;
        private string strCustomerPO;
        private string strSpecInst;
        private string strNotes;
        private string strOrderDate;
        private string strShipDate;
        private string strSeason;
        private string strSource;
        /// <summary>
        /// Parsed with the invariant culture and NumberStyles.Number, so the comma is a group
        /// separator: "1,250.00" gives 1250, and text that does not parse gives 0.
        /// </summary>
        private decimal PaymentValue;
        /// <summary>
        /// Parsed with the current culture; anything unparsable, including an empty column, leaves
        /// 0.
        /// </summary>
        private int PaymentIndicator;
        /// <summary>
        /// Null when the OrderGUID column is missing, empty or not a valid GUID; the same rule
        /// applies to CallGUID and VisitGUID.
        /// </summary>
        private Guid? OrderGUID;
        private Guid? CallGUID;
        private Guid? VisitGUID;
        /// <summary>
        /// Parsed like PaymentValue; 0 when absent or unparsable.
        /// </summary>
        private decimal HOfferDiscount;

        /// <summary>
        /// Returns the token at intItem only when intItem is below intMax, otherwise "". The
        /// two-character sequences backslash-n and backslash-r become real line breaks before
        /// trimming. Any exception, such as intItem past the list's end while intMax is larger, is
        /// logged and gives "". Example: intItem 5 with intMax 5 returns "" without touching the
        /// list.
        /// </summary>
        private string GetStringItem(IReadOnlyList<string> strLine, int intItem, int intMax)
        {
	        try
	        {
				return intMax > intItem ? strLine[intItem].Replace("\\n", "\n").Replace("\\r", "\r").Trim() : "";
	        }
	        catch (Exception e)
	        {
		        Logger.Warn(e, $"GetStringItem A {intItem} {strLine.Count} {intMax}");
				return "";
	        }
        }

        /// <summary>
        /// Finds a column by name through the header dictionary. If an encoded column ("XX" + name)
        /// exists it wins and is Base64-decoded, and its escape sequences are not converted;
        /// otherwise the plain column is used. A name missing from the header gives "", and any
        /// exception, such as a bad Base64 value or an index past the row's tokens, is logged and
        /// gives "".
        /// </summary>
        private string GetStringItem(IReadOnlyList<string> strLine, string strItem, IReadOnlyDictionary<string, int> dict)
        {
	        try
	        {
		        // The encoded column is checked first, so a file with both "Notes" and "XXNotes"
		        // uses only the decoded "XXNotes" value.
		        if (dict.ContainsKey(ENCODEDPREFIX + strItem))
		        {
			        return UtilityFunctions.Base64Decode(dict.TryGetValue($"{ENCODEDPREFIX}{strItem}", out var intItem) ? strLine[intItem].Trim() : "");
				}

		        // The escapes are the literal two characters backslash plus n or r in the file,
		        // turned into CR/LF characters here.
		        return dict.TryGetValue(strItem, out var itm) ? strLine[itm].Replace("\\n", "\n").Replace("\\r", "\r").Trim() : "";
	        }
	        catch (Exception e)
	        {
		        Logger.Warn(e, $"GetStringItem B {strItem} {strLine.Count} {dict.Count}");
				return "";
	        }
        }

        /// <summary>
        /// Returns true only when the file opened, every order was either saved or appended to the
        /// error file, and no exception escaped parsing. Whenever the file was opened, the reader
        /// and connection are closed and the file is renamed afterwards, whatever the outcome.
        /// </summary>
        public bool ProcessOrder(string strFileName, SqlConnection SQLConnection)
        {
            StreamReader sr;
            string strOrder = "";
            bool blnOK = false;
            bool blnAbort = false;

            // Reset per call, because the flag is public and read by the caller after each file.
            ErrorsFound = false;

            // The three probes run before the file is read; they open the connection and fill the
            // flags the create and add methods rely on. Their exceptions are not caught here and
            // leave ProcessOrder before the file is opened.
            CheckOptions(SQLConnection);
            CheckSignature(SQLConnection);
            CheckSplitTickets(SQLConnection);
            // A fresh list per file, so order numbers from a previous run on this instance are not
            // marked again.
            OrdersToValidate = new List<long>();
            OrderLines = new List<OrderLine>();
            lngOLCnt = 0;
            try
            {
                // When the file cannot be opened the method returns false without renaming it and
                // without setting ErrorsFound.
                sr = new StreamReader(strFileName);
            }
            catch (Exception ex)
            {
                Logger.Warn(ex, "Process Order");
                return false;
            }

            try
            {
                // The first line is the header row; an empty file skips straight to the rename
                // with blnOK true.
                string strLine = sr.ReadLine();

                if (strLine != null)
                {
                    // Quotes are stripped rather than parsed, so a pipe inside a quoted value
                    // still splits. The appended '|' gives Split one extra empty token: header
                    // "A|B|C" becomes four tokens, "A", "B", "C" and "".
                    strLine = strLine.Replace("\"", "") + '|';
                    string[] strHdr = strLine.Split('|');
                    Dictionary<string, int> dict = new Dictionary<string, int>();

                    for (int itm = 0; itm <= strHdr.Length - 1; itm++)
                    {
                        // Dictionary.Add throws on a repeated column name; the outer catch then
                        // sets ErrorsFound and the file ends as .err.
                        dict.Add(strHdr[itm], itm);
                    }

                    string strFileLine = sr.ReadLine();
                    while (strFileLine != null)
                    {
                        strLine = strFileLine.Replace("\"", "") + '|';
                        string[] strTok = strLine.Split('|');
                        // Token count of this row, compared with the header's token count to
                        // detect a value broken across lines.
                        int lMax = strTok.Length;

                        // A row with fewer tokens than the header is taken as a value that spans
                        // physical lines; following lines are joined with a space until the count
                        // is reached. Example: header "A|B|C" gives 4 tokens, row "1|x" gives 3,
                        // next line "y|z" makes "1|x y|z|" with 4 tokens and the loop stops.
                        while (lMax < dict.Count)
                        {
                            string strExtra = sr.ReadLine();
                            if (strExtra == null)
                            {
                                // End of file inside a short row; the short row is then dropped by
                                // the count check below.
                                break;
                            }

                            strFileLine += " " + strExtra;
                            strLine = strFileLine.Replace("\"", "") + '|';
                            strTok = strLine.Split('|');
                            lMax = strTok.Length;
                        }

                        // Rows with more tokens than the header are accepted too; the extra tokens
                        // are never looked up.
                        if (lMax >= dict.Count)
                        {
                            // The first column is the order key. Rows of one order must be
                            // consecutive: a key that reappears after another key starts a new
                            // order and is saved separately.
                            string newOrder = strTok[0];
                            if (newOrder != strOrder)
                            {
                                // The first keyed row finds strOrder empty, so nothing is saved
                                // yet. Rows with an empty key are never saved, because both this
                                // check and the end-of-file check skip an empty key.
                                if (!string.IsNullOrEmpty(strOrder))
                                {
                                    // A failed order does not stop the run: its lines go to the
                                    // error file and parsing continues. Only a failure to write
                                    // that file aborts. Orders saved earlier in the file are not
                                    // undone.
                                    if (!SaveOrder(SQLConnection))
                                    {
                                        ErrorsFound = true;
                                        if (!AddToOrderErrorFile(strFileName))
                                        {
                                            blnAbort = true;
                                            // Leaves the read loop; blnAbort also stops the final
                                            // save below.
                                            break;
                                        }
                                    }
                                }

                                // Per-order state is reset here, and all header fields come from
                                // this first row of the order; the same columns on later rows of
                                // the order are ignored.
                                lngOLCnt = 0;
                                OrderLines = new List<OrderLine>();
                                strOrder = newOrder;

                                strAccount = GetStringItem(strTok, "Account", dict);
                                strRep = GetStringItem(strTok, "Rep", dict);
                                strRepType = GetStringItem(strTok, "RepType", dict);
                                strCustomerPO = GetStringItem(strTok, "CustomerPO", dict);
                                strOrderDate = GetStringItem(strTok, "OrderDate", dict);
                                strShipDate = GetStringItem(strTok, "ShipDate", dict);
                                strSpecInst = GetStringItem(strTok, "SpecInst", dict);
                                strNotes = GetStringItem(strTok, "Notes", dict);
                                strSource = GetStringItem(strTok, "Source", dict);
                                strOrderType = GetStringItem(strTok, "OrderType", dict);
                                strExtOrder = GetStringItem(strTok, "ExtOrderNum", dict);

                                strShipName = GetStringItem(strTok, "Name", dict);
                                strShipAdd1 = GetStringItem(strTok, "Address1", dict);
                                strShipAdd2 = GetStringItem(strTok, "Address2", dict);
                                strShipAdd3 = GetStringItem(strTok, "Address3", dict);
                                strShipAdd4 = GetStringItem(strTok, "Address4", dict);
                                strShipAdd5 = GetStringItem(strTok, "Address5", dict);
                                strShipPost = GetStringItem(strTok, "PostZip", dict);

                                strShipContact = GetStringItem(strTok, "Contact", dict);
                                strShipPhone = GetStringItem(strTok, "Phone", dict);
                                strShipFax = GetStringItem(strTok, "Fax", dict);
                                strShipEMail = GetStringItem(strTok, "EMail", dict);

                                strUserName = GetStringItem(strTok, "UserName", dict);
                                strAtShow = GetStringItem(strTok, "AtShow", dict);
                                strSigtext = GetStringItem(strTok, "SigText", dict);
                                strSignature = GetStringItem(strTok, "Signature", dict);
                                strOrderCharge = GetStringItem(strTok, "OrderCharge", dict);
                                strSeason = GetStringItem(strTok, "OrderSeason", dict);
                                PaymentRef = GetStringItem(strTok, "PaymentRef", dict);

                                string sPaymentValue = GetStringItem(strTok, "PaymentValue", dict);
                                // The TryParse result is ignored; a failed parse leaves
                                // PaymentValue at 0.
                                decimal.TryParse(sPaymentValue, NumberStyles.Number, CultureInfo.InvariantCulture, out PaymentValue);

                                PaymentStatus = GetStringItem(strTok, "PaymentStatus", dict);
                                // Reset before parsing so the value never carries over from the
                                // previous order, although TryParse also writes 0 on failure.
                                PaymentIndicator = 0;
                                sPaymentIndicator = GetStringItem(strTok, "PaymentIndicator", dict);
                                int.TryParse(sPaymentIndicator, out PaymentIndicator);

                                PaymentProviderDetails = GetStringItem(strTok, "PaymentProviderDetails", dict);
                                Extra1 = GetStringItem(strTok, "Extra1", dict);
                                Extra2 = GetStringItem(strTok, "Extra2", dict);
                                Extra3 = GetStringItem(strTok, "Extra3", dict);
                                Extra4 = GetStringItem(strTok, "Extra4", dict);
                                Extra5 = GetStringItem(strTok, "Extra5", dict);
                                Extra6 = GetStringItem(strTok, "Extra6", dict);
                                Extra7 = GetStringItem(strTok, "Extra7", dict);
                                Extra8 = GetStringItem(strTok, "Extra8", dict);
                                Extra9 = GetStringItem(strTok, "Extra9", dict);
                                Extra10 = GetStringItem(strTok, "Extra10", dict);
                                var sCallGUID = GetStringItem(strTok, "CallGUID", dict);
                                // A missing or malformed CallGUID becomes null rather than failing
                                // the order.
                                if (Guid.TryParse(sCallGUID, out var tempCallGUID))
	                                CallGUID = tempCallGUID;
                                else
	                                CallGUID = null;
                                TicketsReq = GetStringItem(strTok, "TicketsReq", dict);
                                WrappedOrder = GetStringItem(strTok, "WrappedOrder", dict);
                                PromoCode = GetStringItem(strTok, "PromoCode", dict);
                                ShippingGroup = GetStringItem(strTok, "ShippingGroup", dict);
                                var sOrderGUID = GetStringItem(strTok, "OrderGUID", dict);
                                if (Guid.TryParse(sOrderGUID, out var tempGUID))
                                    OrderGUID = tempGUID;
                                else
                                    OrderGUID = null;
                                CreditReason = GetStringItem(strTok, "CreditReason", dict);
                                HOfferCode = GetStringItem(strTok, "HOfferCode", dict);
                                var sHOfferDiscount = GetStringItem(strTok, "HOfferDiscount", dict);
                                decimal.TryParse(sHOfferDiscount, NumberStyles.Number, CultureInfo.InvariantCulture, out HOfferDiscount);
                                OrderCode = GetStringItem(strTok, "OrderCode", dict);
                                var sVisitGUID = GetStringItem(strTok, "VisitGUID", dict);
                                if (Guid.TryParse(sVisitGUID, out var tempVisitGUID))
                                    VisitGUID = tempVisitGUID;
                                else
                                    VisitGUID = null;
                                ExtraData = GetStringItem(strTok, "ExtraData", dict);

                                // Derived external number: the key is left-padded with zeros to 8
                                // digits, or cut to its last 8 characters. Key "1234" gives
                                // "00001234", then "RS00001234" for Source "1", "WW00001234" for
                                // OrderType "P", otherwise "$WS00001234". Key "123456789" keeps
                                // "23456789".
                                if (string.IsNullOrEmpty(strExtOrder))
                                {
                                    var strTemp = "00000000" + newOrder;
                                    strTemp = strTemp.Substring(strTemp.Length - 8, 8);
                                    if (strSource == "1")
                                    {
                                        strExtOrder = "RS" + strTemp;
                                    }
                                    else
                                    {
                                        strExtOrder = strOrderType == "P" ? "WW" + strTemp : "$WS" + strTemp;
                                    }
                                }
                            }

                            // Every accepted row becomes a line, including the first row of an
                            // order, which also supplied the header fields.
                            lngOLCnt += 1;
                            // strLine keeps the quote-stripped, joined row with its trailing '|'
                            // so the error file can reproduce it. Extra1 to Extra10 read the same
                            // columns that fed the header's Extra fields, so header and line carry
                            // the same values.
                            OrderLine ol = new OrderLine
                            {
                                strLine = strLine,
                                strType = GetStringItem(strTok, "Type", dict),
                                strSeason = GetStringItem(strTok, "Season", dict),
                                strDesign = GetStringItem(strTok, "Design", dict),
                                strDisplay = GetStringItem(strTok, "Display", dict),
                                strRack = GetStringItem(strTok, "Rack", dict),
                                strPocket = GetStringItem(strTok, "Pocket", dict),
                                strExtRef = GetStringItem(strTok, "ExtRef", dict),
                                strScanLine = GetStringItem(strTok, "ScanLine", dict),
                                strQuantity = GetStringItem(strTok, "Quantity", dict),
                                strUnitCont = GetStringItem(strTok, "UnitCont", dict),
                                strUnitPrice = GetStringItem(strTok, "UnitPrice", dict),
                                strDiscPerc = GetStringItem(strTok, "DiscPerc", dict),
                                strDiscUnitValue = GetStringItem(strTok, "DiscUnitValue", dict),
                                strNetPrice = GetStringItem(strTok, "NetPrice", dict),
                                strReqDesign = GetStringItem(strTok, "ReqDesign", dict),
                                strDNR = GetStringItem(strTok, "DNR", dict),
                                strCD = GetStringItem(strTok, "CD", dict),
                                strLineDiscPerc = GetStringItem(strTok, "LineDiscPerc", dict),
                                strDiscountText = GetStringItem(strTok, "DiscountText", dict),
                                strWrapped = GetStringItem(strTok, "Wrapped", dict),
                                OfferCode = GetStringItem(strTok, "OfferCode", dict),
                                TaxCode = GetStringItem(strTok, "TaxCode", dict),
                                strTaxRate = GetStringItem(strTok, "TaxRate", dict),
                                strTaxValue = GetStringItem(strTok, "TaxValue", dict),
                                strOfferDiscount = GetStringItem(strTok, "OfferDiscount", dict),
                                Extra1 = GetStringItem(strTok, "Extra1", dict),
                                Extra2 = GetStringItem(strTok, "Extra2", dict),
                                Extra3 = GetStringItem(strTok, "Extra3", dict),
                                Extra4 = GetStringItem(strTok, "Extra4", dict),
                                Extra5 = GetStringItem(strTok, "Extra5", dict),
                                Extra6 = GetStringItem(strTok, "Extra6", dict),
                                Extra7 = GetStringItem(strTok, "Extra7", dict),
                                Extra8 = GetStringItem(strTok, "Extra8", dict),
                                Extra9 = GetStringItem(strTok, "Extra9", dict),
                                Extra10 = GetStringItem(strTok, "Extra10", dict)
                            };
                            OrderLines.Add(ol);
                        }

                        // Reads the next physical line after any continuation lines already
                        // consumed above.
                        strFileLine = sr.ReadLine();
                    }

                    // Saves the last order, which no key change follows; skipped after an abort or
                    // when no keyed row was seen.
                    if (!blnAbort && !string.IsNullOrEmpty(strOrder))
                    {
                        if (!SaveOrder(SQLConnection))
                        {
                            ErrorsFound = true;
                            if (!AddToOrderErrorFile(strFileName)) blnAbort = true;
                        }

                        // Clears the lines after a completed save; after an abort they are left
                        // for inspection.
                        if (!blnAbort)
                        {
                            lngOLCnt = 0;
                            OrderLines = new List<OrderLine>();
                        }
                    }
                }

                // Reached only when no exception escaped; an abort still makes the run fail.
                blnOK = !blnAbort;
            }
            catch (Exception ex)
            {
                // Orders saved before the exception stay in the database but are not marked valid,
                // and the file is renamed .err.
                ErrorsFound = true;
                Logger.Error(ex, "Process Order C ");
            }

            // Valid-marking happens once, after the whole file, so no order of a failing file is
            // marked valid; orders that went to the error file were never listed, so the rest of
            // the file still gets marked.
            if (blnOK) MarkOrderListValid(SQLConnection);

            try
            {
                // Close failures are swallowed so the rename below still runs.
                sr.Close();
                if (SQLConnection.State != ConnectionState.Closed) SQLConnection.Close();
            }
            catch (Exception)
            {
            }

            try
            {
                // Drops the last four characters, expected to be the extension, and adds a local
                // timestamp: "orders.csv" becomes "orders-yyyyMMdd-HHmmss.txt", or ".err" on
                // failure. A name shorter than four characters throws into the catch below and the
                // file keeps its name.
                string strSave =
                    $"{strFileName.Substring(0, strFileName.Length - 4)}-{DateTime.Now:yyyyMMdd-HHmmss}{(blnOK ? ".txt" : ".err")}";
                File.Move(strFileName, strSave);
            }
            catch (Exception exInner)
            {
                Logger.Warn(exInner, "Process Order Rename");
            }

            return blnOK;
        }

        /// <summary>
        /// Opens the connection if needed and leaves it open for the rest of the run. Each flag is
        /// one parameter probe; the comments below name the groups a flag gates when they reach
        /// beyond the probed parameter.
        /// </summary>
        private void CheckOptions(SqlConnection SQLConnection)
        {
            if (SQLConnection.State == ConnectionState.Closed) SQLConnection.Open();
            
            // Also gates @ExtOrderNo, and @Source when UseOHSource is true as well.
            UseOHNotes = UtilityFunctions.CheckProcParameterExists(SQLConnection, "IS_CreateOrderHeader", "@Notes");
            // Gates @PaymentRef, @PaymentStatus, @PaymentIndicator and @PaymentProviderDetails
            // together.
            UseOHPayment = UtilityFunctions.CheckProcParameterExists(SQLConnection, "IS_CreateOrderHeader", "@PaymentRef");
            // Gates @ReqDesign, @DNR and @CD in AddTicket.
            UseTLDNR = UtilityFunctions.CheckProcParameterExists(SQLConnection, "IS_AddTicketLine", "@DNR");
            UseOLLineDisc = UtilityFunctions.CheckProcParameterExists(SQLConnection, "IS_AddOrderLine", "@LineDiscPerc");
            UseOLOffer = UtilityFunctions.CheckProcParameterExists(SQLConnection, "IS_AddOrderLine", "@OfferCode");
            // Gates @ScanLine, @Display, @RackCode and @Pocket in AddOrderLine.
            UseOLPlan = UtilityFunctions.CheckProcParameterExists(SQLConnection, "IS_AddOrderLine", "@ScanLine");
            // Gates @ReqDesign, @DNR, @CD and the ten Extra parameters in AddOrderLine.
            UseOLPlanDNR = UtilityFunctions.CheckProcParameterExists(SQLConnection, "IS_AddOrderLine", "@ReqDesign");
            // Gates the scan-line, display, rack, pocket, DNR and Extra parameters in AddBillLine.
            UseBLPlanDNR = UtilityFunctions.CheckProcParameterExists(SQLConnection, "IS_AddBillLine", "@ReqDesign");
            UseBLLineDisc = UtilityFunctions.CheckProcParameterExists(SQLConnection, "IS_AddBillLine", "@LineDiscPerc");
            UseBLOffer = UtilityFunctions.CheckProcParameterExists(SQLConnection, "IS_AddBillLine", "@OfferCode");
            UseTLDesign = UtilityFunctions.CheckProcParameterExists(SQLConnection, "IS_AddTicketLine", "@Design");
            UseTLOffer = UtilityFunctions.CheckProcParameterExists(SQLConnection, "IS_AddTicketLine", "@OfferCode");
            // Probed on @UnitCont but gates display, wrapping, external reference, all price and
            // discount values and the Extra parameters in AddTicket.
            UseTLPrices = UtilityFunctions.CheckProcParameterExists(SQLConnection, "IS_AddTicketLine", "@UnitCont");
            UseOHExtras = UtilityFunctions.CheckProcParameterExists(SQLConnection, "IS_CreateOrderHeader", "@Extra1");
            UseOHSource = UtilityFunctions.CheckProcParameterExists(SQLConnection, "IS_CreateOrderHeader", "@Source");
            // Gates the name, five address lines and postcode.
            UseOHShip = UtilityFunctions.CheckProcParameterExists(SQLConnection, "IS_CreateOrderHeader", "@ShipName");
            UseOHContact = UtilityFunctions.CheckProcParameterExists(SQLConnection, "IS_CreateOrderHeader", "@Contact");
            // Changes what @Operator carries as well as adding @UserName; see CreateOrderHeaderA.
            UseOHUserName = UtilityFunctions.CheckProcParameterExists(SQLConnection, "IS_CreateOrderHeader", "@UserName");
            UseOHShipCountry = UtilityFunctions.CheckProcParameterExists(SQLConnection, "IS_CreateOrderHeader", "@ShipCountry");
            // Also gates @AtShow.
            UseOHOrderCharge = UtilityFunctions.CheckProcParameterExists(SQLConnection, "IS_CreateOrderHeader", "@OrderCharge");
            // Also gates @WrappedOrder, @PromoCode and @PaymentValue.
            UseOHTktReq = UtilityFunctions.CheckProcParameterExists(SQLConnection, "IS_CreateOrderHeader", "@TicketsReq");
            // Also gates @OrderGUID and @CreditReason.
            UseOHShipGroup = UtilityFunctions.CheckProcParameterExists(SQLConnection, "IS_CreateOrderHeader", "@ShippingGroup");
            UseOHCallGUID = UtilityFunctions.CheckProcParameterExists(SQLConnection, "IS_CreateOrderHeader", "@CallGUID");
            UseOHOfferCode = UtilityFunctions.CheckProcParameterExists(SQLConnection, "IS_CreateOrderHeader", "@HOfferCode");
            // Also gates @VisitGUID.
            UseOHOrderCode = UtilityFunctions.CheckProcParameterExists(SQLConnection, "IS_CreateOrderHeader", "@OrderCode");
            UseOHExtraData = UtilityFunctions.CheckProcParameterExists(SQLConnection, "IS_CreateOrderHeader", "@ExtraData");
        }

        /// <summary>
        /// Looks in sysobjects for a WEBORDERSIGNATURE object; the subquery yields the column name
        /// NAME or NULL. UseSignature is true when any row comes back, UseSignatureName when the
        /// first row's second column is not NULL. Both are reset first so a previous file's result
        /// never carries over.
        /// </summary>
        private void CheckSignature(SqlConnection SQLConnection)
        {
            UseSignature = false;
            UseSignatureName = false;
            if (SQLConnection.State == ConnectionState.Closed) SQLConnection.Open();
            using (var cmd = new SqlCommand("Select so.id, (select name from syscolumns sc where so.id = sc.id and sc.name = 'NAME') name FROM sysobjects so where so.name = 'WEBORDERSIGNATURE'", SQLConnection))
            {
	            using (var reader = cmd.ExecuteReader())
	            {
					UseSignature = reader.HasRows;
					if (reader.Read()) UseSignatureName = !reader.IsDBNull(1);
				}
            }
        }
		
        /// <summary>
        /// Only "Y", in any case, turns splitting off; any other value keeps ticket lines in their
        /// own header.
        /// </summary>
        private void CheckSplitTickets(SqlConnection SQLConnection)
        {
            DoNotSplitTickets = UtilityFunctions.ReadSettings(SQLConnection, "WSN4").ToUpper() == "Y";
        }

		/// <summary>
		/// Runs ValidateLine on every line, then uses each line's strStatus: lines with a non-empty
		/// status are skipped. Headers are created lazily on the first usable line, so an order
		/// with no usable lines writes no header and still returns true. The first failing header
		/// or line returns false, leaving any earlier writes of this order in place.
		/// </summary>
		private bool SaveOrder(SqlConnection SQLConnection)
        {
            bool blnTicket;
            try
            {
                foreach (OrderLine ol in OrderLines)
                {
                    // Validation comes before any write, so strStatus is settled for every line,
                    // including the ones written later to the error file.
                    ol.ValidateLine(SQLConnection, strAccount);
                }

                lngOrderNum = 0;
                // The signature is stored before any header. Its result is ignored, so a failed
                // signature only sets ErrorsFound and the order carries on.
                if (!string.IsNullOrEmpty(strSignature) && UseSignature) SaveSignature(SQLConnection);

                // Compared with the orderHeaderTypes codes; an empty, Proforma or unlisted type
                // takes the default branch.
                switch (strOrderType)
                {
                    case orderHeaderTypes.Payment:
                    {
                        lngOrderNum = 0;
                        blnTicket = false;
                        foreach (OrderLine pmt in OrderLines)
                        {
                            // Lines with a status are left out but still appear in the error file
                            // if the order fails.
                            if (!string.IsNullOrEmpty(pmt.strStatus)) continue;
                            if (blnTicket == false)
                            {
                                if (!CreateOrderHeader(SQLConnection, OOHeadTypes.Payment)) return false;
                                blnTicket = true;
                            }

                            if (!AddOrderLine(SQLConnection, pmt)) return false;
                        }

                        // Added only when a header was actually created for this order.
                        if (blnTicket) OrdersToValidate.Add(lngOrderNum);
                        return true;
                    }
                    // Return ("T") and Credit ("C") share one path: a credit header and bill lines
                    // with negated amounts.
                    case orderHeaderTypes.Return:
                    case orderHeaderTypes.Credit:
                    {
                        lngOrderNum = 0;
                        blnTicket = false;
                        foreach (OrderLine cr in OrderLines)
                        {
                            if (!string.IsNullOrEmpty(cr.strStatus)) continue;
                            if (blnTicket == false)
                            {
                                if (!CreateOrderHeader(SQLConnection, OOHeadTypes.Credit)) return false;
                                blnTicket = true;
                            }

                            // Amounts are negated in place on the OrderLine objects: net 12.50 is
                            // sent as -12.50. The unit price stays positive here, unlike the
                            // franchisee credit branch.
                            cr.curNetPrice = cr.curNetPrice * -1;
                            cr.curDiscUnitValue = cr.curDiscUnitValue * -1;
                            cr.TaxValue = cr.TaxValue * -1;
                            if (!AddBillLine(SQLConnection, cr)) return false;
                        }

                        if (blnTicket) OrdersToValidate.Add(lngOrderNum);
                        return true;
                    }
                    // Uses the franchisee credit header procedure, whose output number lands in
                    // lngOrderNum, and also negates the unit price. Its number is not added to
                    // OrdersToValidate.
                    case orderHeaderTypes.FranchiseeCredit:
                    {
                        lngOrderNum = 0;
                        blnTicket = false;
                        foreach (OrderLine cr in OrderLines)
                        {
                            if (!string.IsNullOrEmpty(cr.strStatus)) continue;
                            if (blnTicket == false)
                            {
                                if (!CreateFranchiseeCreditHeader(SQLConnection, OOHeadTypes.FranchiseeCredit)) return false;
                                blnTicket = true;
                            }

                            cr.curNetPrice = cr.curNetPrice * -1;
                            cr.curUnitPrice = cr.curUnitPrice * -1;
                            cr.curDiscUnitValue = cr.curDiscUnitValue * -1;
                            cr.TaxValue = cr.TaxValue * -1;
                            if (!AddFranchiseeCreditLine(SQLConnection, cr)) return false;
                        }

                        break;
                    }
                    // Franchisee invoice: amounts are sent as they are, under a franchisee invoice
                    // header; not added to OrdersToValidate.
                    case orderHeaderTypes.FranchiseeInvoice:
                    {
                        lngOrderNum = 0;
                        blnTicket = false;
                        foreach (OrderLine cr in OrderLines)
                        {
                            if (!string.IsNullOrEmpty(cr.strStatus)) continue;
                            if (blnTicket == false)
                            {
                                if (!CreateFranchiseeInvoiceHeader(SQLConnection, OOHeadTypes.FranchiseeInvoice)) return false;
                                blnTicket = true;
                            }

                            if (!AddFranchiseeInvoiceLine(SQLConnection, cr)) return false;
                        }

                        break;
                    }
                    // Franchisee shipment: same pattern with the shipment header and ship-line
                    // procedure; not added to OrdersToValidate.
                    case orderHeaderTypes.FranchiseeShipment:
                    {
                        lngOrderNum = 0;
                        blnTicket = false;
                        foreach (OrderLine cr in OrderLines)
                        {
                            if (!string.IsNullOrEmpty(cr.strStatus)) continue;
                            if (blnTicket == false)
                            {
                                if (!CreateFranchiseeShipmentHeader(SQLConnection, OOHeadTypes.FranchiseeShipment)) return false;
                                blnTicket = true;
                            }

                            if (!AddFranchiseeShipLine(SQLConnection, cr)) return false;
                        }

                        break;
                    }
                    // "R" and "B" both use bill lines; the header code keeps the distinction, "R"
                    // for invoice-only without stock and "B" for invoice-only with stock.
                    case orderHeaderTypes.BillNoStock:
                    case orderHeaderTypes.BillWithStock:
                    {
                        lngOrderNum = 0;
                        blnTicket = false;
                        foreach (OrderLine red in OrderLines)
                        {
                            if (!string.IsNullOrEmpty(red.strStatus)) continue;
                            if (blnTicket == false)
                            {
                                if (!CreateOrderHeader(SQLConnection, strOrderType == OOHeadTypes.BillNoStock ? OOHeadTypes.OrderInvoiceOnlyNoStock : OOHeadTypes.OrderInvoiceOnlyWithStock)) return false;
                                blnTicket = true;
                            }

                            if (!AddBillLine(SQLConnection, red)) return false;
                        }

                        if (blnTicket) OrdersToValidate.Add(lngOrderNum);
                        return true;
                    }
                    // Fixed-value orders: when splitting, ticket lines go first under a
                    // ticket-order header, then all non-ticket lines go under a fixed-value
                    // header. When DoNotSplitTickets is true, this branch writes no ticket lines,
                    // because the second loop excludes type "T".
                    case orderHeaderTypes.OrderFixedValue:
                    {
                        var doAddTicketOrder = false;
                        if (!DoNotSplitTickets)
                        {
	                        // Only lines whose status is exactly "" qualify here; a null status
	                        // does not match this filter.
	                        foreach (OrderLine ol in OrderLines.Where(x => x.strType == "T" && x.strStatus == ""))
	                        {
		                        if (!doAddTicketOrder)
		                        {
			                        if (!CreateOrderHeader(SQLConnection, OOHeadTypes.TicketOrder)) return false;
			                        doAddTicketOrder = true;
		                        }

		                        if (!AddTicket(SQLConnection, ol)) return false;
	                        }

	                        if (doAddTicketOrder) OrdersToValidate.Add(lngOrderNum);
                        }

                        // Cleared so the second header gets its own number; the ticket header's
                        // number is already in OrdersToValidate.
                        lngOrderNum = 0;
                        var doAddOrder = false;
                        foreach (OrderLine ol in OrderLines.Where(x => x.strType != "T"))
                        {
	                        if (!string.IsNullOrEmpty(ol.strStatus)) continue;
	                        if (!doAddOrder)
	                        {
		                        if (!CreateOrderHeader(SQLConnection, OOHeadTypes.LineOrderFixedValue)) return false;
		                        doAddOrder = true;
	                        }

	                        if (!AddOrderLine(SQLConnection, ol)) return false;
                        }

                        if (doAddOrder) OrdersToValidate.Add(lngOrderNum);

                        break;
                    }
                    // Plain orders ("" or unlisted type) and Proforma ("P"). Ticket lines are
                    // split off first exactly as in the fixed-value branch, then the remaining
                    // lines are written in sorted order under one shared header.
                    default:
                    {
                        var doAddTicketOrder = false;
                        if (!DoNotSplitTickets)
                        {
	                        foreach (OrderLine ol in OrderLines.Where(x => x.strType == "T" && x.strStatus == ""))
	                        {
		                        if (!doAddTicketOrder)
		                        {
			                        if (!CreateOrderHeader(SQLConnection, OOHeadTypes.TicketOrder)) return false;
			                        doAddTicketOrder = true;
		                        }

		                        if (!AddTicket(SQLConnection, ol)) return false;
	                        }

	                        if (doAddTicketOrder) OrdersToValidate.Add(lngOrderNum);
                        }

                        lngOrderNum = 0;
                        var doAddOrder = false;
                        // Sorting by type puts "D" before "P" before "T", so whichever type comes
                        // first decides the header: an order with design and payment lines gets a
                        // line or proforma header, and its payment lines are added to it. Within a
                        // type, lines are ordered by season and then design.
                        foreach (var ol in OrderLines.OrderBy(x => x.strType).ThenBy(x => x.strSeason).ThenBy(x => x.strDesign)
	                                 .Where(x => x.strStatus == ""))
                        {
	                        // Lines whose type is not "T", "D" or "P" are passed over without
	                        // being written.
	                        switch (ol.strType)
	                        {
		                        case orderDetailTypes.Ticket:
		                        {
			                        // When splitting, ticket lines were already written above, so
			                        // they are ignored here.
			                        if (DoNotSplitTickets)
			                        {
				                        if (doAddOrder == false)
				                        {
					                        // Proforma orders get a proforma header; every other
					                        // type in this branch gets a line-order header.
					                        if (!CreateOrderHeader(SQLConnection, strOrderType == orderHeaderTypes.Proforma ? OOHeadTypes.Proforma : OOHeadTypes.LineOrder)) return false;
					                        doAddOrder = true;
				                        }

				                        if (!AddTicket(SQLConnection, ol)) return false;
			                        }

			                        break;
		                        }
		                        case orderDetailTypes.Design:
		                        {
			                        if (doAddOrder == false)
			                        {
				                        if (!CreateOrderHeader(SQLConnection, strOrderType == orderHeaderTypes.Proforma ? OOHeadTypes.Proforma : OOHeadTypes.LineOrder)) return false;
				                        doAddOrder = true;
			                        }

			                        if (!AddOrderLine(SQLConnection, ol)) return false;
			                        break;
		                        }
		                        case orderDetailTypes.Payment:
		                        {
			                        if (doAddOrder == false)
			                        {
				                        // A payment header is created only when no design or
				                        // unsplit ticket line has created the header first.
				                        if (CreateOrderHeader(SQLConnection, OOHeadTypes.Payment) == false) return false;
				                        doAddOrder = true;
			                        }

			                        if (AddOrderLine(SQLConnection, ol) == false) return false;
			                        break;
		                        }
	                        }
                        }

                        if (doAddOrder)
	                        OrdersToValidate.Add(lngOrderNum);

                        break;
                    }
                }

            }
            catch (Exception ex)
            {
                // Any unexpected exception, including one from ValidateLine, fails the order; the
                // caller then writes its lines to the error file.
                ErrorsFound = true;
                Logger.Error(ex, "Save Order");
                return false;
            }

            return true;
        }


        /// <summary>
        /// When the scan line is empty it is built from display, rack and pocket: display 12, rack
        /// "A" and pocket 3 give "12+A+3". If it is still empty the line is skipped and counts as
        /// success, so nothing is written and SaveOrder carries on.
        /// </summary>
        private bool AddTicket(SqlConnection SQLConnection, OrderLine ol)
        {
            try
            {
                if (string.IsNullOrEmpty(ol.strScanLine) && ol.lngDisplay != 0 && !string.IsNullOrEmpty(ol.strRack) && ol.intPocket != 0) ol.strScanLine = $"{ol.lngDisplay}+{ol.strRack}+{ol.intPocket}";
                if (string.IsNullOrEmpty(ol.strScanLine)) return true;

                if (SQLConnection.State == ConnectionState.Closed) SQLConnection.Open();
                using (var cmd = new SqlCommand("dbo.[IS_AddTicketLine]", SQLConnection))
                {
                    cmd.CommandType = CommandType.StoredProcedure;
                    // Number of the ticket or order header created just before this call.
                    cmd.Parameters.AddWithValue("@OrderNo", lngOrderNum);
                    cmd.Parameters.AddWithValue("@ScanLine", ol.strScanLine.Left(50));
                    cmd.Parameters.AddWithValue("@NewUnits", ol.intQuantity);
                    // Ticket lines always use the fixed operator name; the file's user name is not
                    // used.
                    cmd.Parameters.AddWithValue("@Operator", "WEBSHOP");
                    if (UseTLDNR)
                    {
                        cmd.Parameters.AddWithValue("@ReqDesign", ol.strReqDesign.Left(20));
                        cmd.Parameters.AddWithValue("@DNR", ol.blnDNR);
                        cmd.Parameters.AddWithValue("@CD", ol.blnCD);
                    }

                    // Season, design, rack and pocket go only to procedures that accept @Design.
                    if (UseTLDesign)
                    {
                        cmd.Parameters.AddWithValue("@Season", ol.strSeason);
                        cmd.Parameters.AddWithValue("@Design", ol.strDesign);
                        cmd.Parameters.AddWithValue("@RackCode", ol.strRack);
                        cmd.Parameters.AddWithValue("@Pocket", ol.intPocket);
                    }

                    if (UseTLOffer)
                    {
                        cmd.Parameters.AddWithValue("@OfferCode", ol.OfferCode.Left(20));
                        cmd.Parameters.AddWithValue("@OfferDiscount", ol.OfferDiscount);
                        cmd.Parameters.AddWithValue("@TaxCode", ol.TaxCode.Left(10));
                        cmd.Parameters.AddWithValue("@TaxRate", ol.TaxRate);
                        cmd.Parameters.AddWithValue("@TaxValue", ol.TaxValue);
                    }

                    if (UseTLPrices)
                    {
                        cmd.Parameters.AddWithValue("@Display", ol.lngDisplay);
                        // Three-way wrapping flag: intWrapped 0 sends NULL, 2 sends true, any
                        // other value, such as 1, sends false. The line methods below share this
                        // rule.
                        SqlParameter wrappedParam = cmd.Parameters.Add("@WrappedOrder", SqlDbType.Bit);
                        if (ol.intWrapped == 0)
                        {
                            wrappedParam.Value = DBNull.Value;
                        }
                        else
                        {
                            wrappedParam.Value = ol.intWrapped == 2;
                        }

                        cmd.Parameters.AddWithValue("@ExtRef", ol.strExtRef.Left(20));
                        cmd.Parameters.AddWithValue("@UnitCont", ol.intUnitCont);
                        cmd.Parameters.AddWithValue("@UnitWhole", ol.curUnitPrice);
                        cmd.Parameters.AddWithValue("@TradeDisc", ol.sngDiscPerc);
                        cmd.Parameters.AddWithValue("@DiscUnit", ol.curDiscUnitValue);
                        cmd.Parameters.AddWithValue("@NetPrice", ol.curNetPrice);
                        cmd.Parameters.AddWithValue("@LineDiscPerc", ol.sngLineDiscPerc);
                        cmd.Parameters.AddWithValue("@DiscountText", ol.strDiscountText.Left(50));
                        cmd.Parameters.AddWithValue("@Extra1", ol.Extra1);
                        cmd.Parameters.AddWithValue("@Extra2", ol.Extra2);
                        cmd.Parameters.AddWithValue("@Extra3", ol.Extra3);
                        cmd.Parameters.AddWithValue("@Extra4", ol.Extra4);
                        cmd.Parameters.AddWithValue("@Extra5", ol.Extra5);
                        cmd.Parameters.AddWithValue("@Extra6", ol.Extra6);
                        cmd.Parameters.AddWithValue("@Extra7", ol.Extra7);
                        cmd.Parameters.AddWithValue("@Extra8", ol.Extra8);
                        cmd.Parameters.AddWithValue("@Extra9", ol.Extra9);
                        cmd.Parameters.AddWithValue("@Extra10", ol.Extra10);
                    }

                    cmd.ExecuteNonQuery();
                }
            }
            catch (Exception ex)
            {
                ErrorsFound = true;
                Logger.Error(ex, "Add Ticket");
                return false;
            }
            return true;
        }


        /// <summary>
        /// Writes one design or payment line under lngOrderNum. The base parameters are always
        /// sent; the optional groups follow the OL flags probed by CheckOptions.
        /// </summary>
        private bool AddOrderLine(SqlConnection SQLConnection, OrderLine ol)
        {
            try
            {
                if (SQLConnection.State == ConnectionState.Closed) SQLConnection.Open();
                using (SqlCommand cmd = new SqlCommand("dbo.[IS_AddOrderLine]", SQLConnection))
                {
                    cmd.CommandType = CommandType.StoredProcedure;
                    cmd.Parameters.AddWithValue("@OrderNo", lngOrderNum);
                    cmd.Parameters.AddWithValue("@Season", ol.strSeason.Left(3));
                    cmd.Parameters.AddWithValue("@Design", ol.strDesign.Left(20));
                    cmd.Parameters.AddWithValue("@NewUnits", ol.intQuantity);
                    SqlParameter wrappedParam = cmd.Parameters.Add("@WrappedOrder", SqlDbType.Bit);
                    if (ol.intWrapped == 0)
                    {
                        wrappedParam.Value = DBNull.Value;
                    }
                    else
                    {
                        wrappedParam.Value = ol.intWrapped == 2;
                    }

                    cmd.Parameters.AddWithValue("@Operator", "WEBSHOP");
                    cmd.Parameters.AddWithValue("@ExtRef", ol.strExtRef.Left(20));
                    cmd.Parameters.AddWithValue("@UnitCont", ol.intUnitCont);
                    cmd.Parameters.AddWithValue("@UnitWhole", ol.curUnitPrice);
                    cmd.Parameters.AddWithValue("@TradeDisc", ol.sngDiscPerc);
                    cmd.Parameters.AddWithValue("@DiscUnit", ol.curDiscUnitValue);
                    cmd.Parameters.AddWithValue("@NetPrice", ol.curNetPrice);
                    // Line discount and its text travel together under one flag.
                    if (UseOLLineDisc)
                    {
                        cmd.Parameters.AddWithValue("@LineDiscPerc", ol.sngLineDiscPerc);
                        cmd.Parameters.AddWithValue("@DiscountText", ol.strDiscountText.Left(50));
                    }

                    if (UseOLOffer)
                    {
                        cmd.Parameters.AddWithValue("@OfferCode", ol.OfferCode.Left(20));
                        cmd.Parameters.AddWithValue("@OfferDiscount", ol.OfferDiscount);
                        cmd.Parameters.AddWithValue("@TaxCode", ol.TaxCode.Left(10));
                        cmd.Parameters.AddWithValue("@TaxRate", ol.TaxRate);
                        cmd.Parameters.AddWithValue("@TaxValue", ol.TaxValue);
                    }

                    if (UseOLPlan)
                    {
                        cmd.Parameters.AddWithValue("@ScanLine", ol.strScanLine.Left(50));
                        // Sends the display as text, whereas AddTicket sends the numeric display
                        // value.
                        cmd.Parameters.AddWithValue("@Display", ol.strDisplay);
                        cmd.Parameters.AddWithValue("@RackCode", ol.strRack.Left(5));
                        cmd.Parameters.AddWithValue("@Pocket", ol.intPocket);
                    }

                    if (UseOLPlanDNR)
                    {
                        cmd.Parameters.AddWithValue("@ReqDesign", ol.strReqDesign.Left(20));
                        cmd.Parameters.AddWithValue("@DNR", ol.blnDNR);
                        cmd.Parameters.AddWithValue("@CD", ol.blnCD);
                        cmd.Parameters.AddWithValue("@Extra1", ol.Extra1);
                        cmd.Parameters.AddWithValue("@Extra2", ol.Extra2);
                        cmd.Parameters.AddWithValue("@Extra3", ol.Extra3);
                        cmd.Parameters.AddWithValue("@Extra4", ol.Extra4);
                        cmd.Parameters.AddWithValue("@Extra5", ol.Extra5);
                        cmd.Parameters.AddWithValue("@Extra6", ol.Extra6);
                        cmd.Parameters.AddWithValue("@Extra7", ol.Extra7);
                        cmd.Parameters.AddWithValue("@Extra8", ol.Extra8);
                        cmd.Parameters.AddWithValue("@Extra9", ol.Extra9);
                        cmd.Parameters.AddWithValue("@Extra10", ol.Extra10);
                    }

                    cmd.ExecuteNonQuery();
                }
            }
            catch (Exception ex)
            {
                ErrorsFound = true;
                Logger.Error(ex, "Add Order Line ");
                return false;
            }
            return true;
        }

        private bool AddBillLine(SqlConnection SQLConnection, OrderLine ol)
        {
            try
            {
                if (SQLConnection.State == ConnectionState.Closed) SQLConnection.Open();
                using (SqlCommand cmd = new SqlCommand("dbo.[IS_AddBillLine]", SQLConnection))
                {
                    cmd.CommandType = CommandType.StoredProcedure;
                    cmd.Parameters.AddWithValue("@OrderNo", lngOrderNum);
                    cmd.Parameters.AddWithValue("@Season", ol.strSeason.Left(3));
                    cmd.Parameters.AddWithValue("@Design", ol.strDesign.Left(20));
                    cmd.Parameters.AddWithValue("@NewUnits", ol.intQuantity);
                    SqlParameter wrappedParam = cmd.Parameters.Add("@WrappedOrder", SqlDbType.Bit);
                    if (ol.intWrapped == 0)
                    {
                        wrappedParam.Value = DBNull.Value;
                    }
                    else
                    {
                        wrappedParam.Value = ol.intWrapped == 2;
                    }

                    cmd.Parameters.AddWithValue("@Operator", "WEBSHOP");
                    cmd.Parameters.AddWithValue("@ExtRef", ol.strExtRef.Left(10));
                    cmd.Parameters.AddWithValue("@UnitCont", ol.intUnitCont);
                    cmd.Parameters.AddWithValue("@UnitWhole", ol.curUnitPrice);
                    cmd.Parameters.AddWithValue("@TradeDisc", ol.sngDiscPerc);
                    cmd.Parameters.AddWithValue("@DiscUnit", ol.curDiscUnitValue);
                    cmd.Parameters.AddWithValue("@NetPrice", ol.curNetPrice);
                    if (UseBLLineDisc)
                    {
                        // The SQL type is given explicitly instead of being inferred from the
                        // value.
                        cmd.Parameters.Add("@LineDiscPerc", SqlDbType.Float).Value = ol.sngLineDiscPerc;
                        cmd.Parameters.AddWithValue("@DiscountText", ol.strDiscountText.Left(50));
                    }

                    if (UseBLOffer)
                    {
                        cmd.Parameters.AddWithValue("@OfferCode", ol.OfferCode.Left(20));
                        cmd.Parameters.AddWithValue("@OfferDiscount", ol.OfferDiscount);
                        cmd.Parameters.AddWithValue("@TaxCode", ol.TaxCode.Left(10));
                        cmd.Parameters.AddWithValue("@TaxRate", ol.TaxRate);
                        cmd.Parameters.AddWithValue("@TaxValue", ol.TaxValue);
                    }

                    if (UseBLPlanDNR)
                    {
                        cmd.Parameters.AddWithValue("@ScanLine", ol.strScanLine.Left(50));
                        cmd.Parameters.AddWithValue("@Display", ol.strDisplay);
                        cmd.Parameters.AddWithValue("@RackCode", ol.strRack.Left(5));
                        cmd.Parameters.AddWithValue("@Pocket", ol.intPocket);
                        cmd.Parameters.AddWithValue("@ReqDesign", ol.strReqDesign.Left(20));
                        cmd.Parameters.AddWithValue("@DNR", ol.blnDNR);
                        cmd.Parameters.AddWithValue("@CD", ol.blnCD);
                        cmd.Parameters.AddWithValue("@Extra1", ol.Extra1);
                        cmd.Parameters.AddWithValue("@Extra2", ol.Extra2);
                        cmd.Parameters.AddWithValue("@Extra3", ol.Extra3);
                        cmd.Parameters.AddWithValue("@Extra4", ol.Extra4);
                        cmd.Parameters.AddWithValue("@Extra5", ol.Extra5);
                        cmd.Parameters.AddWithValue("@Extra6", ol.Extra6);
                        cmd.Parameters.AddWithValue("@Extra7", ol.Extra7);
                        cmd.Parameters.AddWithValue("@Extra8", ol.Extra8);
                        cmd.Parameters.AddWithValue("@Extra9", ol.Extra9);
                        cmd.Parameters.AddWithValue("@Extra10", ol.Extra10);
                    }

                    cmd.ExecuteNonQuery();
                }
            }
            catch (Exception ex)
            {
                ErrorsFound = true;
                Logger.Error(ex, "Add Bill Line");
                return false;
            }
            return true;
        }

        private bool AddFranchiseeCreditLine(SqlConnection SQLConnection, OrderLine ol)
        {
            try
            {
                if (SQLConnection.State == ConnectionState.Closed) SQLConnection.Open();
                using (SqlCommand cmd = new SqlCommand("dbo.[IS_AddFranchiseeCreditLine]", SQLConnection))
                {
                    cmd.CommandType = CommandType.StoredProcedure;
                    cmd.Parameters.AddWithValue("@InvUID", lngOrderNum);
                    cmd.Parameters.AddWithValue("@Season", ol.strSeason.Left(3));
                    cmd.Parameters.AddWithValue("@Design", ol.strDesign.Left(20));
                    cmd.Parameters.AddWithValue("@Quantity", ol.intQuantity);
                    SqlParameter wrappedParam = cmd.Parameters.Add("@WrappedOrder", SqlDbType.Bit);
                    if (ol.intWrapped == 0)
                    {
                        wrappedParam.Value = DBNull.Value;
                    }
                    else
                    {
                        wrappedParam.Value = ol.intWrapped == 2;
                    }

                    cmd.Parameters.AddWithValue("@Operator", "WEBSHOP");
                    cmd.Parameters.AddWithValue("@ExtRef", ol.strExtRef.Left(10));
                    cmd.Parameters.AddWithValue("@UnitCont", ol.intUnitCont);
                    cmd.Parameters.AddWithValue("@UnitWhole", ol.curUnitPrice);
                    cmd.Parameters.AddWithValue("@TradeDisc", ol.sngDiscPerc);
                    cmd.Parameters.AddWithValue("@DiscUnit", ol.curDiscUnitValue);
                    cmd.Parameters.AddWithValue("@NetPrice", ol.curNetPrice);
                    cmd.Parameters.AddWithValue("@TaxCode", ol.TaxCode);
                    cmd.Parameters.AddWithValue("@TaxRate", ol.TaxRate);
                    cmd.Parameters.AddWithValue("@TaxValue", ol.TaxValue);
                    cmd.Parameters.AddWithValue("@OfferCode", ol.OfferCode);
                    cmd.Parameters.AddWithValue("@OfferDiscount", ol.OfferDiscount);
                    cmd.Parameters.Add("@LineDiscPerc", SqlDbType.Float).Value = ol.sngLineDiscPerc;
                    cmd.Parameters.AddWithValue("@DiscountText", ol.strDiscountText.Left(50));

                    cmd.ExecuteNonQuery();
                }
            }
            catch (Exception ex)
            {
                ErrorsFound = true;
                Logger.Error(ex, "AddFranchiseeCreditLine");
                return false;
            }
            return true;
        }

        /// <summary>
        /// Same parameter set as the franchisee credit line, against the invoice procedure and the
        /// invoice header's number.
        /// </summary>
        private bool AddFranchiseeInvoiceLine(SqlConnection SQLConnection, OrderLine ol)
        {
            try
            {
                if (SQLConnection.State == ConnectionState.Closed) SQLConnection.Open();
                using (SqlCommand cmd = new SqlCommand("dbo.[IS_AddFranchiseeInvoiceLine]", SQLConnection))
                {
                    cmd.CommandType = CommandType.StoredProcedure;
                    cmd.Parameters.AddWithValue("@InvUID", lngOrderNum);
                    cmd.Parameters.AddWithValue("@Season", ol.strSeason.Left(3));
                    cmd.Parameters.AddWithValue("@Design", ol.strDesign.Left(20));
                    cmd.Parameters.AddWithValue("@Quantity", ol.intQuantity);
                    SqlParameter wrappedParam = cmd.Parameters.Add("@WrappedOrder", SqlDbType.Bit);
                    if (ol.intWrapped == 0)
                    {
                        wrappedParam.Value = DBNull.Value;
                    }
                    else
                    {
                        wrappedParam.Value = ol.intWrapped == 2;
                    }

                    cmd.Parameters.AddWithValue("@Operator", "WEBSHOP");
                    cmd.Parameters.AddWithValue("@ExtRef", ol.strExtRef.Left(10));
                    cmd.Parameters.AddWithValue("@UnitCont", ol.intUnitCont);
                    cmd.Parameters.AddWithValue("@UnitWhole", ol.curUnitPrice);
                    cmd.Parameters.AddWithValue("@TradeDisc", ol.sngDiscPerc);
                    cmd.Parameters.AddWithValue("@DiscUnit", ol.curDiscUnitValue);
                    cmd.Parameters.AddWithValue("@NetPrice", ol.curNetPrice);
                    cmd.Parameters.AddWithValue("@TaxCode", ol.TaxCode);
                    cmd.Parameters.AddWithValue("@TaxRate", ol.TaxRate);
                    cmd.Parameters.AddWithValue("@TaxValue", ol.TaxValue);
                    cmd.Parameters.AddWithValue("@OfferCode", ol.OfferCode);
                    cmd.Parameters.AddWithValue("@OfferDiscount", ol.OfferDiscount);
                    cmd.Parameters.Add("@LineDiscPerc", SqlDbType.Float).Value = ol.sngLineDiscPerc;
                    cmd.Parameters.AddWithValue("@DiscountText", ol.strDiscountText.Left(50));

                    cmd.ExecuteNonQuery();
                }
            }
            catch (Exception ex)
            {
                ErrorsFound = true;
                Logger.Error(ex, "AddFranchiseeInvoiceLine");
                return false;
            }
            return true;
        }

        private bool AddFranchiseeShipLine(SqlConnection SQLConnection, OrderLine ol)
        {
            try
            {
                if (SQLConnection.State == ConnectionState.Closed) SQLConnection.Open();
                using (SqlCommand cmd = new SqlCommand("dbo.[IS_AddFranchiseeShipLineLine]", SQLConnection))
                {
                    cmd.CommandType = CommandType.StoredProcedure;
                    cmd.Parameters.AddWithValue("@ShipUID", lngOrderNum);
                    cmd.Parameters.AddWithValue("@Season", ol.strSeason.Left(3));
                    cmd.Parameters.AddWithValue("@Design", ol.strDesign.Left(20));
                    cmd.Parameters.AddWithValue("@Quantity", ol.intQuantity);
                    SqlParameter wrappedParam = cmd.Parameters.Add("@WrappedOrder", SqlDbType.Bit);
                    if (ol.intWrapped == 0)
                    {
                        wrappedParam.Value = DBNull.Value;
                    }
                    else
                    {
                        wrappedParam.Value = ol.intWrapped == 2;
                    }

                    cmd.Parameters.AddWithValue("@Operator", "WEBSHOP");
                    cmd.Parameters.AddWithValue("@ExtRef", ol.strExtRef.Left(10));
                    cmd.Parameters.AddWithValue("@UnitCont", ol.intUnitCont);
                    cmd.Parameters.AddWithValue("@UnitWhole", ol.curUnitPrice);
                    cmd.Parameters.AddWithValue("@TradeDisc", ol.sngDiscPerc);
                    cmd.Parameters.AddWithValue("@DiscUnit", ol.curDiscUnitValue);
                    cmd.Parameters.AddWithValue("@NetPrice", ol.curNetPrice);
                    cmd.Parameters.AddWithValue("@TaxCode", ol.TaxCode);
                    cmd.Parameters.AddWithValue("@TaxRate", ol.TaxRate);
                    cmd.Parameters.AddWithValue("@TaxValue", ol.TaxValue);
                    cmd.Parameters.AddWithValue("@OfferCode", ol.OfferCode);
                    cmd.Parameters.AddWithValue("@OfferDiscount", ol.OfferDiscount);
                    cmd.Parameters.Add("@LineDiscPerc", SqlDbType.Float).Value = ol.sngLineDiscPerc;
                    cmd.Parameters.AddWithValue("@DiscountText", ol.strDiscountText.Left(50));

                    cmd.ExecuteNonQuery();
                }
            }
            catch (Exception ex)
            {
                ErrorsFound = true;
                Logger.Error(ex, "AddFranchiseeInvoiceLine");
                return false;
            }
            return true;
        }

        /// <summary>
        /// Two layouts, chosen by the character at index 2: "dd/MM/yyyy" when it is a slash,
        /// otherwise year first with month at index 5 and day at index 8. A time is read from
        /// indexes 11, 14 and 17 only for strings of 18 characters or more; shorter strings give
        /// midnight. Any failure, including an empty string, logs the error and returns the current
        /// local time without setting ErrorsFound.
        /// </summary>
        private DateTime ToDate(string strDate)
        {
            try
            {
                int intYr, intMth, intDay;
                if (strDate.Substring(2, 1) == "/")
                {
                    intYr = int.Parse(strDate.Substring(6, 4));
                    intMth = int.Parse(strDate.Substring(3, 2));
                    intDay = int.Parse(strDate.Substring(0, 2));
                }
                else
                {
                    intYr = int.Parse(strDate.Substring(0, 4));
                    intMth = int.Parse(strDate.Substring(5, 2));
                    intDay = int.Parse(strDate.Substring(8, 2));
                }

                int intHr, intMin, intSec;

                if (strDate.Length >= 18)
                {
                    intHr = int.Parse(strDate.Substring(11, 2));
                    intMin = int.Parse(strDate.Substring(14, 2));
                    intSec = int.Parse(strDate.Substring(17, 2));
                }
                else
                {
                    intHr = 0;
                    intMin = 0;
                    intSec = 0;
                }

                return new DateTime(intYr, intMth, intDay, intHr, intMin, intSec);
            }
            catch (Exception ex)
            {
                Logger.Error(ex,"ToDates");
                return DateTime.Now;
            }
        }

        /// <summary>
        /// Inserts a signature row only if none exists for the same account, external order number
        /// and order date, so reprocessing the same order writes no second row. The NAME column is
        /// filled only when CheckSignature found it.
        /// </summary>
        private bool SaveSignature(SqlConnection SQLConnection)
        {
            try
            {
                if (SQLConnection.State == ConnectionState.Closed) SQLConnection.Open();
                var strSQL = "if not exists(select * from dbo.WEBORDERSIGNATURE where ACCOUNT = @ACCOUNT and EXTORDERNUM = @EXTORDERNUM and ORD_DATE = @ORD_DATE) ";
                if (UseSignatureName)
                {
                    strSQL += "insert into dbo.WEBORDERSIGNATURE(EXTORDERNUM,ORD_DATE,ACCOUNT,MOD_BY,MOD_DATE,SIGNATURE,NAME) values (@EXTORDERNUM,@ORD_DATE,@ACCOUNT,@Operator,GETDATE(),@SIGNATURE,@NAME)";
                }
                else
                {
                    strSQL += "insert into dbo.WEBORDERSIGNATURE(EXTORDERNUM,ORD_DATE,ACCOUNT,MOD_BY,MOD_DATE,SIGNATURE) values (@EXTORDERNUM,@ORD_DATE,@ACCOUNT,@Operator,GETDATE(),@SIGNATURE)";
                }

                using (var cmd = new SqlCommand(strSQL, SQLConnection))
                {
                    cmd.CommandType = CommandType.Text;
                    cmd.Parameters.AddWithValue("@EXTORDERNUM", strExtOrder.Left(20));
                    cmd.Parameters.AddWithValue("@ACCOUNT", strAccount.Left(20));
                    // Converted with ToDate, the same conversion the header's @OrderDate uses.
                    cmd.Parameters.AddWithValue("@ORD_DATE", ToDate(strOrderDate));
                    // The signature text is Base64-decoded into bytes; invalid Base64 throws and
                    // ends in the catch, returning false.
                    cmd.Parameters.Add("@SIGNATURE", SqlDbType.Image).Value =
                        Convert.FromBase64String(strSignature);
                    if (UseSignatureName) cmd.Parameters.AddWithValue("@NAME", strSigtext.Left(100));
                    cmd.Parameters.AddWithValue("@Operator", "WEBSHOP");
                    cmd.ExecuteNonQuery();
                }
            }
            catch (Exception ex)
            {
                ErrorsFound = true;
                Logger.Error(ex, "SaveSignature");
                return false;
            }
            return true;
        }

        /// <summary>
        /// Allows up to five attempts: iRetry goes 5, 4, 3, 2, 1 and the fifth failure reaches 0
        /// and returns false. Between attempts the connection is closed and reopened. An exception
        /// from that reconnect is caught here and also returns false.
        /// </summary>
        private bool CreateOrderHeader(SqlConnection SQLConnection, string strType)
        {
            try
            {
                var iRetry = 5;
                if (SQLConnection.State == ConnectionState.Closed) SQLConnection.Open();
                while (!CreateOrderHeaderA(SQLConnection, strType))
                {
                    iRetry--;
                    if (iRetry == 0) return false;

                    SQLConnection.Close();
                    SQLConnection.Open();
                }

                return true;
            }
            catch (Exception ex)
            {
                ErrorsFound = true;
                Logger.Error(ex, "CreateOrderHeader");
            }

            return false;
        }

        /// <summary>
        /// One attempt at IS_CreateOrderHeader. Parameter 0 is the output order number, read back
        /// after execution; success requires a non-zero number. A NULL output makes Convert.ToInt64
        /// throw, which counts as a failed attempt.
        /// </summary>
        private bool CreateOrderHeaderA(SqlConnection SQLConnection, string strType)
        {
            var blnOK = false;
            try
            {
                if (SQLConnection.State == ConnectionState.Closed) SQLConnection.Open();
                using (SqlCommand cmd = new SqlCommand("dbo.[IS_CreateOrderHeader]", SQLConnection))
                {
                    cmd.CommandType = CommandType.StoredProcedure;
                    cmd.Parameters.Add("@OrderNo", SqlDbType.Int);
                    cmd.Parameters[0].Direction = ParameterDirection.Output;
                    cmd.Parameters.AddWithValue("@Season", strSeason.Left(3));
                    cmd.Parameters.AddWithValue("@Account", strAccount.Left(20));
                    // Dates that ToDate cannot read become the current time rather than failing
                    // the header.
                    cmd.Parameters.AddWithValue("@OrderDate", ToDate(strOrderDate));
                    cmd.Parameters.AddWithValue("@DespDate", ToDate(strShipDate));
                    cmd.Parameters.AddWithValue("@Rep", strRep.Left(20));
                    cmd.Parameters.AddWithValue("@CustPO", strCustomerPO.Left(50));
                    cmd.Parameters.AddWithValue("@SpecInst", strSpecInst.Left(500));
                    // When the procedure has @UserName, @Operator is the fixed name and the user
                    // name goes separately. Otherwise @Operator carries the user name, which
                    // defaults to the fixed name when empty unless the external order number
                    // starts with "RP", in which case it stays empty.
                    if (UseOHUserName)
                    {
                        cmd.Parameters.AddWithValue("@Operator", "WEBSHOP");
                    }
                    else
                    {
                        if (string.IsNullOrEmpty(strUserName) && !strExtOrder.StartsWith("RP"))
                        {
                            // The default is written back into the field, so later header calls
                            // for the same order see it too.
                            strUserName = "WEBSHOP";
                        }

                        cmd.Parameters.AddWithValue("@Operator", strUserName.Left(20));
                    }

                    // Only the first character of the header code is sent.
                    cmd.Parameters.AddWithValue("@OrderType", strType.Left(1));
                    if (UseOHNotes)
                    {
                        cmd.Parameters.AddWithValue("@Notes", strNotes.Left(2000));
                        cmd.Parameters.AddWithValue("@ExtOrderNo", strExtOrder.Left(20));
                        if (UseOHSource) cmd.Parameters.AddWithValue("@Source", strSource.Left(1));
                    }

                    if (UseOHShip)
                    {
                        cmd.Parameters.AddWithValue("@ShipName", strShipName.Left(50));
                        cmd.Parameters.AddWithValue("@ShipAdd1", strShipAdd1.Left(50));
                        cmd.Parameters.AddWithValue("@ShipAdd2", strShipAdd2.Left(50));
                        cmd.Parameters.AddWithValue("@ShipAdd3", strShipAdd3.Left(50));
                        cmd.Parameters.AddWithValue("@ShipAdd4", strShipAdd4.Left(50));
                        cmd.Parameters.AddWithValue("@ShipAdd5", strShipAdd5.Left(50));
                        cmd.Parameters.AddWithValue("@ShipPost", strShipPost.Left(15));
                    }

                    if (UseOHContact)
                    {
                        cmd.Parameters.AddWithValue("@Contact", strShipContact.Left(50));
                        cmd.Parameters.AddWithValue("@Phone", strShipPhone.Left(20));
                        cmd.Parameters.AddWithValue("@Fax", strShipFax.Left(20));
                        cmd.Parameters.AddWithValue("@EMail", strShipEMail.Left(50));
                    }

                    if (UseOHShipCountry) cmd.Parameters.AddWithValue("@ShipCountry", strShipCountry.Left(50));
                    if (UseOHUserName) cmd.Parameters.AddWithValue("@UserName", strUserName.Left(50));

                    if (UseOHOrderCharge)
                    {
                        // Order charge parsed with the invariant culture; an unparsable value is
                        // sent as 0.
                        decimal.TryParse(strOrderCharge, NumberStyles.Number, CultureInfo.InvariantCulture, out var cursngOrderCharge);
                        cmd.Parameters.AddWithValue("@OrderCharge", cursngOrderCharge);
                        // AtShow is true for "TRUE", "YES", "T" or "Y" in any case; otherwise the
                        // text is read as an integer and only exactly 1 counts, so "2" or "no"
                        // give false.
                        var iAtShow = 0;
                        var strTemp = strAtShow.ToUpper();
                        if (strTemp == "TRUE" || strTemp == "YES" || strTemp == "T" || strTemp == "Y")
                        {
                            iAtShow = 1;
                        }
                        else
                        {
                            int.TryParse(strAtShow, out iAtShow);
                        }

                        cmd.Parameters.AddWithValue("@AtShow", iAtShow == 1);
                    }

                    if (UseOHPayment)
                    {
                        cmd.Parameters.AddWithValue("@PaymentRef", PaymentRef.Left(100));
                        cmd.Parameters.AddWithValue("@PaymentStatus", PaymentStatus.Left(100));
                        cmd.Parameters.AddWithValue("@PaymentIndicator", PaymentIndicator);
                        cmd.Parameters.AddWithValue("@PaymentProviderDetails", PaymentProviderDetails);
                    }

                    if (UseOHExtras)
                    {
                        cmd.Parameters.AddWithValue("@Extra1", Extra1.Left(100));
                        cmd.Parameters.AddWithValue("@Extra2", Extra2.Left(100));
                        cmd.Parameters.AddWithValue("@Extra3", Extra3.Left(100));
                        cmd.Parameters.AddWithValue("@Extra4", Extra4.Left(100));
                        cmd.Parameters.AddWithValue("@Extra5", Extra5.Left(100));
                        cmd.Parameters.AddWithValue("@Extra6", Extra6.Left(100));
                        cmd.Parameters.AddWithValue("@Extra7", Extra7.Left(100));
                        cmd.Parameters.AddWithValue("@Extra8", Extra8.Left(100));
                        cmd.Parameters.AddWithValue("@Extra9", Extra9.Left(100));
                        cmd.Parameters.AddWithValue("@Extra10", Extra10.Left(100));
                    }

                    if (UseOHTktReq)
                    {
                        cmd.Parameters.AddWithValue("@TicketsReq", TicketsReq.Left(1));
                        cmd.Parameters.AddWithValue("@WrappedOrder", WrappedOrder.Left(1));
                        cmd.Parameters.AddWithValue("@PromoCode", PromoCode.Left(20));
                        cmd.Parameters.AddWithValue("@PaymentValue", PaymentValue);
                    }

                    if (UseOHShipGroup)
                    {
                        cmd.Parameters.AddWithValue("@ShippingGroup", ShippingGroup.Left(20));
                        cmd.Parameters.AddWithValue("@OrderGUID", OrderGUID);
                        cmd.Parameters.AddWithValue("@CreditReason", CreditReason.Left(20));
                    }

                    if (UseOHCallGUID) cmd.Parameters.AddWithValue("@CallGUID", CallGUID);

                    if (UseOHOfferCode)
                    {
                        cmd.Parameters.AddWithValue("@HOfferCode", HOfferCode.Left(20));
                        cmd.Parameters.AddWithValue("@HOfferDiscount", HOfferDiscount);
                    }

                    if (UseOHOrderCode)
                    {
                        cmd.Parameters.AddWithValue("@OrderCode", OrderCode.Left(20));
                        cmd.Parameters.AddWithValue("@VisitGUID", VisitGUID);
                    }

                    if (UseOHExtraData) cmd.Parameters.AddWithValue("@ExtraData", ExtraData);
                    cmd.ExecuteNonQuery();
                    // The output parameter is the first one added, hence index 0.
                    lngOrderNum = Convert.ToInt64(cmd.Parameters[0].Value);
                }

                // Zero counts as failure, so CreateOrderHeader retries.
                if (lngOrderNum != 0) blnOK = true;
            }
            catch (Exception ex)
            {
                ErrorsFound = true;
                Logger.Error(ex, "Create Order Header");
                return false;
            }

            return blnOK;
        }

        /// <summary>
        /// Same five-attempt retry and reconnect as CreateOrderHeader, around the franchisee credit
        /// header.
        /// </summary>
        private bool CreateFranchiseeCreditHeader(SqlConnection SQLConnection, string strType)
        {
            try
            {
                var iRetry = 5;
                if (SQLConnection.State == ConnectionState.Closed) SQLConnection.Open();
                while (!CreateFranchiseeCreditHeaderA(SQLConnection, strType))
                {
                    iRetry--;
                    if (iRetry == 0) return false;

                    SQLConnection.Close();
                    SQLConnection.Open();
                }

                return true;
            }
            catch (Exception ex)
            {
                ErrorsFound = true;
                Logger.Error(ex, "CreateFranchiseeCreditHeader");
            }

            return false;
        }

        private bool CreateFranchiseeCreditHeaderA(SqlConnection SQLConnection, string strType)
        {
            var blnOK = false;
            try
            {
                if (SQLConnection.State == ConnectionState.Closed) SQLConnection.Open();
                using (SqlCommand cmd = new SqlCommand("dbo.[IS_CreateFranchiseeCreditHeader]", SQLConnection))
                {
                    cmd.CommandType = CommandType.StoredProcedure;
                    cmd.Parameters.Add("@InvUID", SqlDbType.Int);
                    cmd.Parameters[0].Direction = ParameterDirection.Output;
                    cmd.Parameters.AddWithValue("@Season", strSeason.Left(3));
                    cmd.Parameters.AddWithValue("@Account", strAccount.Left(20));
                    cmd.Parameters.AddWithValue("@OrderDate", ToDate(strOrderDate));
                    cmd.Parameters.AddWithValue("@DespDate", ToDate(strShipDate));
                    cmd.Parameters.AddWithValue("@Rep", strRep.Left(20));
                    cmd.Parameters.AddWithValue("@CustPO", strCustomerPO.Left(50));
                    cmd.Parameters.AddWithValue("@SpecInst", strSpecInst.Left(500));
                    cmd.Parameters.AddWithValue("@Operator", "WEBSHOP");
                    cmd.Parameters.AddWithValue("@OrderType", strType.Left(1));
                    cmd.Parameters.AddWithValue("@Notes", strNotes.Left(2000));
                    cmd.Parameters.AddWithValue("@ExtOrderNo", strExtOrder.Left(20));
                    cmd.Parameters.AddWithValue("@Source", strSource.Left(1));

                    cmd.Parameters.AddWithValue("@ShipName", strShipName.Left(50));
                    cmd.Parameters.AddWithValue("@ShipAdd1", strShipAdd1.Left(50));
                    cmd.Parameters.AddWithValue("@ShipAdd2", strShipAdd2.Left(50));
                    cmd.Parameters.AddWithValue("@ShipAdd3", strShipAdd3.Left(50));
                    cmd.Parameters.AddWithValue("@ShipAdd4", strShipAdd4.Left(50));
                    cmd.Parameters.AddWithValue("@ShipAdd5", strShipAdd5.Left(50));
                    cmd.Parameters.AddWithValue("@ShipPost", strShipPost.Left(15));

                    cmd.Parameters.AddWithValue("@Contact", strShipContact.Left(50));
                    cmd.Parameters.AddWithValue("@Phone", strShipPhone.Left(20));
                    cmd.Parameters.AddWithValue("@Fax", strShipFax.Left(20));
                    cmd.Parameters.AddWithValue("@EMail", strShipEMail.Left(50));

                    cmd.Parameters.AddWithValue("@ShipCountry", strShipCountry.Left(50));

                    cmd.Parameters.AddWithValue("@UserName", strUserName.Left(50));

                    decimal.TryParse(strOrderCharge, NumberStyles.Number, CultureInfo.InvariantCulture, out var cursngOrderCharge);
                    cmd.Parameters.AddWithValue("@OrderCharge", cursngOrderCharge);

                    cmd.Parameters.AddWithValue("@Extra1", Extra1.Left(100));
                    cmd.Parameters.AddWithValue("@Extra2", Extra2.Left(100));
                    cmd.Parameters.AddWithValue("@Extra3", Extra3.Left(100));
                    cmd.Parameters.AddWithValue("@Extra4", Extra4.Left(100));
                    cmd.Parameters.AddWithValue("@Extra5", Extra5.Left(100));
                    cmd.Parameters.AddWithValue("@Extra6", Extra6.Left(100));
                    cmd.Parameters.AddWithValue("@Extra7", Extra7.Left(100));
                    cmd.Parameters.AddWithValue("@Extra8", Extra8.Left(100));
                    cmd.Parameters.AddWithValue("@Extra9", Extra9.Left(100));
                    cmd.Parameters.AddWithValue("@Extra10", Extra10.Left(100));

                    cmd.Parameters.AddWithValue("@ShippingGroup", ShippingGroup.Left(20));
                    cmd.Parameters.AddWithValue("@OrderGUID", OrderGUID);
                    cmd.Parameters.AddWithValue("@CreditReason", CreditReason.Left(20));

                    cmd.Parameters.AddWithValue("@CallGUID", CallGUID);

                    cmd.Parameters.AddWithValue("@HOfferCode", HOfferCode.Left(20));
                    cmd.Parameters.AddWithValue("@HOfferDiscount", HOfferDiscount);

                    cmd.ExecuteNonQuery();
                    lngOrderNum = Convert.ToInt64(cmd.Parameters[0].Value);
                }

                if (lngOrderNum != 0) blnOK = true;
            }
            catch (Exception ex)
            {
                ErrorsFound = true;
                Logger.Error(ex, "CreateFranchiseeCreditHeaderA");
                return false;
            }

            return blnOK;
        }

        /// <summary>
        /// Same five-attempt retry and reconnect, around the franchisee invoice header.
        /// </summary>
        private bool CreateFranchiseeInvoiceHeader(SqlConnection SQLConnection, string strType)
        {
            try
            {
                var iRetry = 5;
                if (SQLConnection.State == ConnectionState.Closed) SQLConnection.Open();
                while (!CreateFranchiseeInvoiceHeaderA(SQLConnection, strType))
                {
                    iRetry--;
                    if (iRetry == 0) return false;

                    SQLConnection.Close();
                    SQLConnection.Open();
                }

                return true;
            }
            catch (Exception ex)
            {
                ErrorsFound = true;
                Logger.Error(ex, "CreateFranchiseeInvoiceHeader");
            }

            return false;
        }

        private bool CreateFranchiseeInvoiceHeaderA(SqlConnection SQLConnection, string strType)
        {
            var blnOK = false;
            try
            {
                if (SQLConnection.State == ConnectionState.Closed) SQLConnection.Open();
                using (SqlCommand cmd = new SqlCommand("dbo.[IS_CreateFranchiseeInvoiceHeader]", SQLConnection))
                {
                    cmd.CommandType = CommandType.StoredProcedure;
                    cmd.Parameters.Add("@InvUID", SqlDbType.Int);
                    cmd.Parameters[0].Direction = ParameterDirection.Output;
                    cmd.Parameters.AddWithValue("@Season", strSeason.Left(3));
                    cmd.Parameters.AddWithValue("@Account", strAccount.Left(20));
                    cmd.Parameters.AddWithValue("@OrderDate", ToDate(strOrderDate));
                    cmd.Parameters.AddWithValue("@DespDate", ToDate(strShipDate));
                    cmd.Parameters.AddWithValue("@Rep", strRep.Left(20));
                    cmd.Parameters.AddWithValue("@CustPO", strCustomerPO.Left(50));
                    cmd.Parameters.AddWithValue("@SpecInst", strSpecInst.Left(500));
                    cmd.Parameters.AddWithValue("@Operator", "WEBSHOP");
                    cmd.Parameters.AddWithValue("@OrderType", strType.Left(1));
                    cmd.Parameters.AddWithValue("@Notes", strNotes.Left(2000));
                    cmd.Parameters.AddWithValue("@ExtOrderNo", strExtOrder.Left(20));
                    cmd.Parameters.AddWithValue("@Source", strSource.Left(1));

                    cmd.Parameters.AddWithValue("@ShipName", strShipName.Left(50));
                    cmd.Parameters.AddWithValue("@ShipAdd1", strShipAdd1.Left(50));
                    cmd.Parameters.AddWithValue("@ShipAdd2", strShipAdd2.Left(50));
                    cmd.Parameters.AddWithValue("@ShipAdd3", strShipAdd3.Left(50));
                    cmd.Parameters.AddWithValue("@ShipAdd4", strShipAdd4.Left(50));
                    cmd.Parameters.AddWithValue("@ShipAdd5", strShipAdd5.Left(50));
                    cmd.Parameters.AddWithValue("@ShipPost", strShipPost.Left(15));

                    cmd.Parameters.AddWithValue("@Contact", strShipContact.Left(50));
                    cmd.Parameters.AddWithValue("@Phone", strShipPhone.Left(20));
                    cmd.Parameters.AddWithValue("@Fax", strShipFax.Left(20));
                    cmd.Parameters.AddWithValue("@EMail", strShipEMail.Left(50));

                    cmd.Parameters.AddWithValue("@ShipCountry", strShipCountry.Left(50));

                    cmd.Parameters.AddWithValue("@UserName", strUserName.Left(50));

                    decimal.TryParse(strOrderCharge, NumberStyles.Number, CultureInfo.InvariantCulture, out var cursngOrderCharge);
                    cmd.Parameters.AddWithValue("@OrderCharge", cursngOrderCharge);

                    cmd.Parameters.AddWithValue("@Extra1", Extra1.Left(100));
                    cmd.Parameters.AddWithValue("@Extra2", Extra2.Left(100));
                    cmd.Parameters.AddWithValue("@Extra3", Extra3.Left(100));
                    cmd.Parameters.AddWithValue("@Extra4", Extra4.Left(100));
                    cmd.Parameters.AddWithValue("@Extra5", Extra5.Left(100));
                    cmd.Parameters.AddWithValue("@Extra6", Extra6.Left(100));
                    cmd.Parameters.AddWithValue("@Extra7", Extra7.Left(100));
                    cmd.Parameters.AddWithValue("@Extra8", Extra8.Left(100));
                    cmd.Parameters.AddWithValue("@Extra9", Extra9.Left(100));
                    cmd.Parameters.AddWithValue("@Extra10", Extra10.Left(100));

                    cmd.Parameters.AddWithValue("@ShippingGroup", ShippingGroup.Left(20));
                    cmd.Parameters.AddWithValue("@OrderGUID", OrderGUID);
                    cmd.Parameters.AddWithValue("@CreditReason", CreditReason.Left(20));

                    cmd.Parameters.AddWithValue("@CallGUID", CallGUID);

                    cmd.Parameters.AddWithValue("@HOfferCode", HOfferCode.Left(20));
                    cmd.Parameters.AddWithValue("@HOfferDiscount", HOfferDiscount);

                    cmd.ExecuteNonQuery();
                    lngOrderNum = Convert.ToInt64(cmd.Parameters[0].Value);
                }

                if (lngOrderNum != 0) blnOK = true;
            }
            catch (Exception ex)
            {
                ErrorsFound = true;
                Logger.Error(ex, "CreateFranchiseeInvoiceHeaderA");
                return false;
            }

            return blnOK;
        }
		
        /// <summary>
        /// Same five-attempt retry and reconnect, around the franchisee shipment header.
        /// </summary>
        private bool CreateFranchiseeShipmentHeader(SqlConnection SQLConnection, string strType)
        {
            try
            {
                var iRetry = 5;
                if (SQLConnection.State == ConnectionState.Closed) SQLConnection.Open();
                while (!CreateFranchiseeShipmentHeaderA(SQLConnection, strType))
                {
                    iRetry--;
                    if (iRetry == 0) return false;

                    SQLConnection.Close();
                    SQLConnection.Open();
                }

                return true;
            }
            catch (Exception ex)
            {
                ErrorsFound = true;
                Logger.Error(ex, "CreateFranchiseeShipmentHeader");
            }

            return false;
        }

        private bool CreateFranchiseeShipmentHeaderA(SqlConnection SQLConnection, string strType)
        {
            var blnOK = false;
            try
            {
                if (SQLConnection.State == ConnectionState.Closed) SQLConnection.Open();
                using (SqlCommand cmd = new SqlCommand("dbo.[IS_CreateFranchiseeShipmentHeader]", SQLConnection))
                {
                    cmd.CommandType = CommandType.StoredProcedure;
                    cmd.Parameters.Add("@ShipUID", SqlDbType.Int);
                    cmd.Parameters[0].Direction = ParameterDirection.Output;
                    cmd.Parameters.AddWithValue("@Season", strSeason.Left(3));
                    cmd.Parameters.AddWithValue("@Account", strAccount.Left(20));
                    cmd.Parameters.AddWithValue("@OrderDate", ToDate(strOrderDate));
                    cmd.Parameters.AddWithValue("@DespDate", ToDate(strShipDate));
                    cmd.Parameters.AddWithValue("@Rep", strRep.Left(20));
                    cmd.Parameters.AddWithValue("@CustPO", strCustomerPO.Left(50));
                    cmd.Parameters.AddWithValue("@SpecInst", strSpecInst.Left(500));
                    cmd.Parameters.AddWithValue("@Operator", "WEBSHOP");
                    cmd.Parameters.AddWithValue("@OrderType", strType.Left(1));
                    cmd.Parameters.AddWithValue("@Notes", strNotes.Left(2000));
                    cmd.Parameters.AddWithValue("@ExtOrderNo", strExtOrder.Left(20));
                    cmd.Parameters.AddWithValue("@Source", strSource.Left(1));

                    cmd.Parameters.AddWithValue("@ShipName", strShipName.Left(50));
                    cmd.Parameters.AddWithValue("@ShipAdd1", strShipAdd1.Left(50));
                    cmd.Parameters.AddWithValue("@ShipAdd2", strShipAdd2.Left(50));
                    cmd.Parameters.AddWithValue("@ShipAdd3", strShipAdd3.Left(50));
                    cmd.Parameters.AddWithValue("@ShipAdd4", strShipAdd4.Left(50));
                    cmd.Parameters.AddWithValue("@ShipAdd5", strShipAdd5.Left(50));
                    cmd.Parameters.AddWithValue("@ShipPost", strShipPost.Left(15));

                    cmd.Parameters.AddWithValue("@Contact", strShipContact.Left(50));
                    cmd.Parameters.AddWithValue("@Phone", strShipPhone.Left(20));
                    cmd.Parameters.AddWithValue("@Fax", strShipFax.Left(20));
                    cmd.Parameters.AddWithValue("@EMail", strShipEMail.Left(50));

                    cmd.Parameters.AddWithValue("@ShipCountry", strShipCountry.Left(50));

                    cmd.Parameters.AddWithValue("@UserName", strUserName.Left(50));

                    decimal.TryParse(strOrderCharge, NumberStyles.Number, CultureInfo.InvariantCulture, out var cursngOrderCharge);
                    cmd.Parameters.AddWithValue("@OrderCharge", cursngOrderCharge);

                    cmd.Parameters.AddWithValue("@Extra1", Extra1.Left(100));
                    cmd.Parameters.AddWithValue("@Extra2", Extra2.Left(100));
                    cmd.Parameters.AddWithValue("@Extra3", Extra3.Left(100));
                    cmd.Parameters.AddWithValue("@Extra4", Extra4.Left(100));
                    cmd.Parameters.AddWithValue("@Extra5", Extra5.Left(100));
                    cmd.Parameters.AddWithValue("@Extra6", Extra6.Left(100));
                    cmd.Parameters.AddWithValue("@Extra7", Extra7.Left(100));
                    cmd.Parameters.AddWithValue("@Extra8", Extra8.Left(100));
                    cmd.Parameters.AddWithValue("@Extra9", Extra9.Left(100));
                    cmd.Parameters.AddWithValue("@Extra10", Extra10.Left(100));

                    cmd.Parameters.AddWithValue("@ShippingGroup", ShippingGroup.Left(20));
                    cmd.Parameters.AddWithValue("@OrderGUID", OrderGUID);
                    cmd.Parameters.AddWithValue("@CreditReason", CreditReason.Left(20));

                    cmd.Parameters.AddWithValue("@CallGUID", CallGUID);

                    cmd.Parameters.AddWithValue("@HOfferCode", HOfferCode.Left(20));
                    cmd.Parameters.AddWithValue("@HOfferDiscount", HOfferDiscount);

                    cmd.ExecuteNonQuery();
                    lngOrderNum = Convert.ToInt64(cmd.Parameters[0].Value);
                }

                if (lngOrderNum != 0) blnOK = true;
            }
            catch (Exception ex)
            {
                ErrorsFound = true;
                Logger.Error(ex, "CreateFranchiseeShipmentHeaderA");
                return false;
            }

            return blnOK;
        }

        /// <summary>
        /// Marks the single order in lngOrderNum as valid; a failure is logged and returns false.
        /// </summary>
        private bool MarkOrderValid(SqlConnection SQLConnection)
        {
            try
            {
                if (SQLConnection.State == ConnectionState.Closed) SQLConnection.Open();
                using (SqlCommand cmd = new SqlCommand("dbo.[IS_MarkOrderValid]", SQLConnection))
                {
                    cmd.CommandType = CommandType.StoredProcedure;
                    cmd.Parameters.Add("@OrderNo", SqlDbType.Int).Value = lngOrderNum;
                    cmd.ExecuteNonQuery();
                }
            }
            catch (Exception ex)
            {
                ErrorsFound = true;
                Logger.Error(ex, "Mark Order Valid");
                return false;
            }

            return true;
        }

        /// <summary>
        /// One command is reused and only the parameter value changes per order. A failure on one
        /// number is logged and the loop moves on, so the method returns true even when some orders
        /// failed; it returns false only when building the command throws.
        /// </summary>
        private bool MarkOrderListValid(SqlConnection SQLConnection)
        {
            try
            {
                using (SqlCommand cmd = new SqlCommand("dbo.[IS_MarkOrderValid]", SQLConnection))
                {
                    if (SQLConnection.State == ConnectionState.Closed) SQLConnection.Open();
                    cmd.CommandType = CommandType.StoredProcedure;
                    SqlParameter paramOrderNo = cmd.Parameters.Add("@OrderNo", SqlDbType.Int);
                    foreach (var lOrderNo in OrdersToValidate)
                    {
                        // Reopens the connection before each call if it is closed.
                        if (SQLConnection.State == ConnectionState.Closed) SQLConnection.Open();
                        paramOrderNo.Value = lOrderNo;
                        try
                        {
                            cmd.ExecuteNonQuery();
                        }
                        catch (Exception ex)
                        {
                            ErrorsFound = true;
                            Logger.Error(ex, $"Mark Order Valid {lOrderNo}");
                        }
                    }
                }
            }
            catch (Exception ex)
            {
                ErrorsFound = true;
                Logger.Error(ex, "Mark Order List Valid");
                return false;
            }

            return true;
        }

        /// <summary>
        /// Appends every line of the current order to "Errors yyyyMMdd.txt" in the input file's
        /// folder, dated today, as the stored row text, '|', then the status: row "1|x|" with
        /// status "E" becomes "1|x||E". A path with no folder or any write failure returns false,
        /// which makes ProcessOrder abort.
        /// </summary>
        private bool AddToOrderErrorFile(string strFileName)
        {
            try
            {
	            using (var fileShow = new StreamWriter(
				Path.Combine(Path.GetDirectoryName(strFileName) ?? throw new InvalidOperationException(), $"Errors {DateTime.Today:yyyyMMdd}.txt"), true))
	            {
	                foreach (var ol in OrderLines) fileShow.WriteLine($"{ol.strLine}|{ol.strStatus}");
	                return true;
	            }
            }
            catch (Exception)
            {
                return false;
            }
        }

        private string strShipName = "";
        private string strShipAdd1 = "";
        private string strShipAdd2 = "";
        private string strShipAdd3 = "";
        private string strShipAdd4 = "";
        private string strShipAdd5 = "";
        private string strShipPost = "";
        private string strShipContact = "";
        private string strShipPhone = "";
        private string strShipFax = "";
        private string strShipEMail = "";
        private string strShipCountry = "";
        private string strUserName = "";
        private string strOrderCharge = "";
        private string strAtShow = "";
        private string PaymentRef = "";
        private string PaymentStatus = "";
        private string sPaymentIndicator = "";
        private string PaymentProviderDetails = "";
        private string Extra1 = "";
        private string Extra2 = "";
        private string Extra3 = "";
        private string Extra4 = "";
        private string Extra5 = "";
        private string Extra6 = "";
        private string Extra7 = "";
        private string Extra8 = "";
        private string Extra9 = "";
        private string Extra10 = "";
        private string TicketsReq = "";
        private string WrappedOrder = "";
        private string PromoCode = "";
        private string ShippingGroup = "";
        private string CreditReason = "";
        private string OrderCode = "";
        private string ExtraData = "";
        private string HOfferCode = "";

        /// <summary>
        /// Codes from the file's OrderType column that SaveOrder switches on. The empty Order code
        /// has no case of its own and falls to the default branch; Return and Credit share a case.
        /// </summary>
        private static class orderHeaderTypes
        {
            public const string Order = "";
            public const string Return = "T";
            public const string Credit = "C";
            public const string Proforma = "P";
            public const string BillNoStock = "R";
            public const string BillWithStock = "B";
            public const string OrderFixedValue = "F";
            public const string Payment = "Y";
            public const string FranchiseeInvoice = "M";
            public const string FranchiseeCredit = "N";
            public const string FranchiseeShipment = "K";
        }

        private static class OOHeadTypes
        {
            public const string LineOrder = "L";
            public const string Credit = "C";
            public const string TicketOrder = "T";
            public const string Payment = "Y";
            public const string Proforma = "P";
            public const string LineOrderFixedValue = "F";
            public const string OrderInvoiceOnlyNoStock = "R";
            public const string OrderInvoiceOnlyWithStock = "B";
            public const string FranchiseeInvoice = "M";
            public const string FranchiseeCredit = "N";
            public const string FranchiseeShipment = "K";
            public const string BillNoStock = "R";
            public const string BillWithStock = "B";
        }

        /// <summary>
        /// Values of each line's Type column that the default branch of SaveOrder handles; these
        /// are line codes, distinct from the order-level "P" for Proforma.
        /// </summary>
        private static class orderDetailTypes
        {
            public const string Ticket = "T";
            public const string Design = "D";
            public const string Payment = "P";
        }
    }
}
