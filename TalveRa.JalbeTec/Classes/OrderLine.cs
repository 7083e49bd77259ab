/*
 * Holds one order line as text fields plus typed counterparts. Callers fill the string fields, and
 * ValidateLine converts them into the numeric fields, falling back to defaults when the text won't
 * parse. It then accepts or rejects the line by its type code and reports the outcome both as its
 * return value and through strStatus.
 */
using System;
using System.Data.SqlClient;

namespace TalveRa.JalbeTec.Classes
{
    /// <summary>
    ///     This class handles order stuff - kinda.
    /// </summary>
    public class OrderLine
    {
        //string Details
        public string strLine;
        /// <summary>
        /// Trimmed by ValidateLine, which accepts only "T", "D", "B", "C" or "P" and fails on any
        /// other code.
        /// </summary>
        public string strType;
        public string strSeason;
        public string strDesign;
        public string strDisplay;
        public string strRack;
        public string strPocket;
        public string strExtRef;
        //Ean number field
        public string strScanLine;
        public string strQuantity;
        public string strUnitCont;
        public string strUnitPrice;
        public string strDiscPerc;
        public string strDiscUnitValue;
        public string strNetPrice;
        /// <summary>
        /// ValidateLine sets this to "" on success and to "Invalid Line Type" when the type is
        /// rejected.
        /// </summary>
        public string strStatus;
        public string strPrefix;
        public string strTaxRate;
        public string strTaxValue;

        //Numeric Details
        public int intHDetQty;
        /// <summary>
        /// From intQuantity on, these hold values that ValidateLine parses from the matching string
        /// fields; until it runs they keep their defaults.
        /// </summary>
        public int intQuantity;
        public long lngDisplay;
        public int intPocket;
        /// <summary>
        /// ValidateLine never leaves this at 0: unparsable text and a parsed 0 both become 1.
        /// </summary>
        public int intUnitCont;
        public decimal curUnitPrice;
        public float sngDiscPerc;
        public decimal curDiscUnitValue;
        public decimal curNetPrice;
        //string description
        public string strReqDesign;
        //Display entry
        public bool blnDNR;
        /// <summary>
        /// Read only for "T" lines, where blnDNR becomes true when this text is "TRUE" in any
        /// letter case; strCD works the same way for blnCD.
        /// </summary>
        public string strDNR;
        public bool blnCD;
        public string strCD;
        //username field
        public string strUserName;
        //Line discount percentage
        public string strLineDiscPerc;
        //Number format of line discount percentage
        public float sngLineDiscPerc;
        public string strDiscountText;
        public string strWrapped;
        /// <summary>
        /// Parsed from strWrapped as a 16-bit integer, and 0 when the text isn't a number or
        /// doesn't fit.
        /// </summary>
        public Int16 intWrapped;
        public string OfferCode;
        public string strOfferDiscount;

        public string TaxCode;
        public float TaxRate;
        public decimal TaxValue;
        public float OfferDiscount;
        public string Extra1;
        public string Extra2;
        public string Extra3;
        public string Extra4;
        public string Extra5;
        public string Extra6;
        public string Extra7;
        public string Extra8;
        public string Extra9;
        public string Extra10;

        /// <summary>
        /// Numeric parsing runs before the type check, so even a rejected line has its numeric
        /// fields filled.
        /// </summary>
        public bool ValidateLine(SqlConnection SQLConnection, string strAccount)
        {
            // Ensure strStatus valid at this process
            strStatus = "";
            // Trim throws when strType is null, so callers must set it before validating.
            strType = strType.Trim();

            // Convert string numerics to numerics
            if (!Int16.TryParse(strWrapped, out intWrapped))
            {
                intWrapped = 0;
            }
            // Integer fields parse with the current culture, and any failure leaves 0.
            if (!Int32.TryParse(strQuantity, out intQuantity))
            {
                intQuantity = 0;
            }
            if (!Int32.TryParse(strUnitCont, out intUnitCont))
            {
                intUnitCont = 1;
            }
            if (intUnitCont == 0)
            {
                intUnitCont = 1;
            }
            // Decimal and float fields parse with the invariant culture and Number style, so '.'
            // is the decimal point and ',' is a group separator: "1,250.5" reads as 1250.5.
            if (!float.TryParse(strDiscPerc, System.Globalization.NumberStyles.Number,
                System.Globalization.CultureInfo.InvariantCulture, out sngDiscPerc))
            {
                sngDiscPerc = 0;
            }
            if (!decimal.TryParse(strDiscUnitValue, System.Globalization.NumberStyles.Number,
                System.Globalization.CultureInfo.InvariantCulture, out curDiscUnitValue))
            {
                curDiscUnitValue = 0;
            }
            if (!decimal.TryParse(strUnitPrice, System.Globalization.NumberStyles.Number,
                System.Globalization.CultureInfo.InvariantCulture, out curUnitPrice))
            {
                curUnitPrice = 0;
            }
            if (!decimal.TryParse(strNetPrice, System.Globalization.NumberStyles.Number,
                System.Globalization.CultureInfo.InvariantCulture, out curNetPrice))
            {
                curNetPrice = 0;
            }
            if (!float.TryParse(strLineDiscPerc, System.Globalization.NumberStyles.Number,
                System.Globalization.CultureInfo.InvariantCulture, out sngLineDiscPerc))
            {
                sngLineDiscPerc = 0;
            }
            if (!float.TryParse(strTaxRate, System.Globalization.NumberStyles.Number,
                System.Globalization.CultureInfo.InvariantCulture, out TaxRate))
            {
                TaxRate = 0;
            }
            if (!float.TryParse(strOfferDiscount, System.Globalization.NumberStyles.Number,
                System.Globalization.CultureInfo.InvariantCulture, out OfferDiscount))
            {
                OfferDiscount = 0;
            }
            if (!decimal.TryParse(strTaxValue, System.Globalization.NumberStyles.Number,
                System.Globalization.CultureInfo.InvariantCulture, out TaxValue))
            {
                TaxValue = 0;
            }

            switch (strType)
            {
                case "T":
                    if (!long.TryParse(strDisplay, out lngDisplay))
                    {
                        lngDisplay = 0;
                    }
                    if (!Int32.TryParse(strPocket, out intPocket))
                    {
                        intPocket = 0;
                    }
                    // ToUpper makes the flag text case-insensitive; a null strDNR or strCD throws
                    // here on "T" lines.
                    blnDNR = (strDNR.ToUpper().ToString() == "TRUE");
                    blnCD = (strCD.ToUpper().ToString() == "TRUE");
                    break;
                case "D":
                    break;
                case "B":
                    break;
                case "C":
                    break;
                case "P":
                    break;
                default:
                    // Returns before the final reset, so this message stays for the caller.
                    strStatus = "Invalid Line Type";
                    return false;
            }
            strStatus = "";
            return true;
        }
    }
}
