/*
 * Validates a 23-character licence serial against an application suffix and, when it passes,
 * decodes a customer number, a modules value, a user tier and an expiry value into static fields
 * shared by the whole process. IsSerialNumberValid checks the layout and character classes with
 * the small Is helpers, gathers scattered hex digits from the two middle parts, and adds them to
 * the numeric block and the suffix's ASCII codes. It then compares the modulo-11 result of that
 * sum with a check digit inside the key. HasExpired, LicencedUsers and LicencedProducts only read
 * those fields, so before a key is accepted they see the zero defaults.
 */
using System;
using System.Text;

namespace TalveRa.JalbeTec.Classes
{
    /// <summary>
    /// This is the object for determining if serial no is valid.
    /// </summary>
    public class LicenceKey
    {

        /// <summary>
        /// 5 + 1 + 6 + 1 + 6 + 1 + 3: a numeric block, three dashes, two six-char parts and a
        /// three-char suffix.
        /// </summary>
        private const int DEF_LICLEN = 23;


        /// <summary>
        /// Only a successful IsSerialNumberValid call writes these, all at its end, so a rejected
        /// key leaves the values of the last accepted one in place; HasExpired, LicencedUsers and
        /// LicencedProducts read them.
        /// </summary>
        public static string LicenseKey;
        public static long CustomerNo;
        public static long Modules;
        public static int Users;
        public static long Expiry;

        private long Binary2Decimal(string strBinary)
        {
            int lngCount;
            long lngDecCount = 0;
            int lngInc = 0;

            for (lngCount = strBinary.Length; lngCount >= 1; lngCount += -1)
            {
                var lngCurrentCounter = (long)Math.Pow(2, lngInc);
                lngInc++;
                if (strBinary.Substring(lngCount - 1, 1) == "1")
                {
                    lngDecCount = Convert.ToInt64(lngDecCount + lngCurrentCounter);
                }
            }

            return lngDecCount;
        }

        /// <summary>
        /// Renders a value as nine characters, bit 8 first down to bit 0, e.g. 5 gives "000000101";
        /// IsSerialNumberValid passes it values from 1 to 255, so the leading char is '0' there.
        /// </summary>
        private static string Decimal2Binary(long lngDecimal)
        {
            string Bin2Dec = "";

            // Only values above 256 are refused; 256 itself passes and gives "100000000".
            if (lngDecimal > Math.Pow(2, 8))
                return "";

            for (int i = 8; i >= 0; i += -1)
            {
                if ((lngDecimal & (long)Math.Pow(2, i)) != 0)
                    Bin2Dec += "1";
                else
                    Bin2Dec += "0";
            }
            return Bin2Dec;
        }

        /// <summary>
        /// Returns a random five-digit string from "00000" to "99998"; the upper bound of Next is
        /// exclusive, so 99999 can't appear.
        /// </summary>
        public static string GenerateCustomerNumber()
        {
            var rndNo = new Random();
            string strRet = rndNo.Next(0, 99999).ToString();
            if (strRet.Length >= 5)
                return strRet;
            // Left-pads with zeros and keeps the last five chars, e.g. 42 becomes "0000042" and
            // then "00042".
            string strTmp = "00000" + strRet;
            strRet = strTmp.Substring(strTmp.Length - 5, 5);
            return strRet;
        }

        //Test to see if strText is a valid number
        public static bool IsNumericU(string strText)
        {
            
            string strTestChar;
            int intStrLen = strText.Length;

            // Loop for each character
            for (int intCharPos = 1; intCharPos <= intStrLen; intCharPos++)
            {
                strTestChar = strText.Substring(intCharPos - 1, 1);
                
                // A single char compared ordinally against "0" and "9" admits only digits, and '.'
                // is let through below, so any mix of digits and dots passes; an empty string
                // returns true because the loop never runs.
                if (string.CompareOrdinal(strTestChar, "0") < 0 || string.CompareOrdinal(strTestChar, "9") > 0)
                {
                    if (strTestChar != ".")
                    {
                        return false;
                    }
                }
            }

            return true;
        }

        //test to see if strString is all alpha characters
        private static bool IsAllAlpha(string strString)
        {            
            for (int i = 1; i <= strString.Length; i++)
            {
                if (!IsAlpha(strString.Substring(i - 1, 1)))
                    return false;
            }
            return true;
        }

        //test to see if strString is all alphanumeric
        private static bool IsAllAlphaNumeric(string strString)
        {            
            for (int i = 1; i <= strString.Length; i++)
            {
                if (!IsAlphaNumeric(strString.Substring(i - 1, 1)))
                    return false;
            }
            return true;
        }

        //test to see if strChar is a alpha character
        private static bool IsAlpha(string strChar)
        {
            // Only the first char of strChar is examined.
            var chrCur = strChar.ToCharArray()[0];

            // Codes 65-90 are 'A'-'Z' and 97-122 are 'a'-'z', so only ASCII letters count and
            // accented letters are rejected.
            if (chrCur > 64 && chrCur < 91)
                return true;
            else
                return (chrCur > 96 && chrCur < 123);
        }

        //test to see if strChar is a alphanumeric character
        private static bool IsAlphaNumeric(string strChar)
        {
            if (IsAlpha(strChar))
            {
                return true;
            }
            // Falls back to IsNumericU, so '.' also counts as alphanumeric and passes
            // IsAllAlphaNumeric.
            return IsNumericU(strChar);
        }

        //test to see if strChar is a hex character
        private static bool IsHexChar(string strChar)
        {
            char chrCur;
            chrCur = strChar.ToCharArray()[0];
            if (chrCur >= 48 && chrCur <= 57)
                return true;
            else if (chrCur > 64 && chrCur < 71)
                return true;
            else
                return chrCur > 96 && chrCur < 103;
        }
        
        /// <summary>
        /// Each failed check returns false at once without touching the static licence fields.
        /// </summary>
        public static bool IsSerialNumberValid(string SerialNo, string AppSuffix)
        {
            //strSerialNo is the string to be checked
            //Deal with passing nothing for the AppSuffix
            if (AppSuffix.Length < 1)
            {
                // The suffix length is tested before trimming, so a suffix of spaces gets past
                // here, trims to "", and is then rejected by the suffix comparison because strSfx
                // always has three chars.
                return false;
            }
            // Trimming before the length check lets a serial with surrounding spaces still meet
            // DEF_LICLEN exactly.
            SerialNo = SerialNo.Trim();
            AppSuffix = AppSuffix.Trim();

            //ensure it is 23 chars long
            if (SerialNo.Length != DEF_LICLEN)
            {
                return false;
            }
            //Ensure it has dash characters in the right place
            if (SerialNo.Substring(5, 1) != "-")
            {
                return false;
            }
            if (SerialNo.Substring(12, 1) != "-")
            {
                return false;
            }
            if (SerialNo.Substring(19, 1) != "-")
            {
                return false;
            }
            //Split the major parts for analysis
            string strCheck = SerialNo.Substring(0, 5);
            // With dashes at indexes 5, 12 and 19 and a fixed length, the key splits into the
            // numeric block (0-4), strPart1 (6-11), strPart2 (13-18) and the suffix (20-22), which
            // is also the last three chars.
            string strPart1 = SerialNo.Substring(6, 6);
            string strPart2 = SerialNo.Substring(13, 6);
            string strSfx = SerialNo.Substring(SerialNo.Length - 3, 3);
            //Ensure Customer number is valid
            if (!IsNumericU(strCheck))
            {
                // The numeric block becomes CustomerNo and is the starting value of the checksum.
                return false;
            }
            //Ensure segment one and two contain all valid characters
            if (!IsAllAlphaNumeric(strPart1))
            {
                return false;
            }
            if (!IsAllAlphaNumeric(strPart2))
            {
                return false;
            }
            //Ensure license suffix is equal to AppSuffix
            if (strSfx != AppSuffix)
            {
                return false;
            }

            //Build most significant byte for the modules section
            string strTmpHex = "";
            // The modules value is four hex digits picked in this order from both parts, so it
            // ranges from 0 to 65535 (FFFF).
            strTmpHex = strTmpHex + strPart2.Substring(3, 1);
            strTmpHex = strTmpHex + strPart1.Substring(2, 1);
            strTmpHex = strTmpHex + strPart2.Substring(2, 1);
            strTmpHex = strTmpHex + strPart2.Substring(0, 1);
            //Build least significant byte for the modules section
            string strLiteral = "";
            // The users value is two hex digits, strPart2[5] then strPart1[5], so 0 to 255 before
            // the conversion further down.
            strLiteral = strLiteral + strPart2.Substring(5, 1);
            strLiteral = strLiteral + strPart1.Substring(5, 1);
            //Build the check character
            string strModCheck = strPart1.Substring(3, 1);
            //Build the bytes for the checksum
            string strSumHex = "";
            // The expiry value is five hex digits taken in this order, up to FFFFF, which is
            // 1048575.
            strSumHex = strSumHex + strPart1.Substring(1, 1);
            strSumHex = strSumHex + strPart2.Substring(1, 1);
            strSumHex = strSumHex + strPart2.Substring(4, 1);
            strSumHex = strSumHex + strPart1.Substring(0, 1);
            strSumHex = strSumHex + strPart1.Substring(4, 1);

            long lngTmpHex;
            // Letters beyond F and dots get past the alphanumeric check but fail these hex parses,
            // which rejects the key.
            if (!long.TryParse(strTmpHex, System.Globalization.NumberStyles.HexNumber, null, out lngTmpHex))
            {
                return false;
            }

            int lngLiteral;
            if (!int.TryParse(strLiteral, System.Globalization.NumberStyles.HexNumber, null, out lngLiteral))
            {
                return false;
            }

            // A non-zero users value becomes the 1-based position of its highest set bit: 4 gives
            // "000000100", the first '1' is at index 6, so 10 - 7 = 3. A value of 1 gives 1, and
            // 128 to 255 give 8, so Users ends up between 0 and 8.
            if (lngLiteral > 0)
            {
                strLiteral = Decimal2Binary(lngLiteral);
                lngLiteral = 10 - (strLiteral.IndexOf("1", StringComparison.InvariantCulture) + 1);
            }

            long lngSumHex;
            if (!long.TryParse(strSumHex, System.Globalization.NumberStyles.HexNumber, null, out lngSumHex))
            {
                return false;
            }

            // The checksum adds the numeric block, the modules value, the converted users tier
            // (not the raw hex), the expiry value and, below, the ASCII codes of the three suffix
            // chars.
            long lngCheckSum = long.Parse(strCheck);
            lngCheckSum = Convert.ToInt64(lngCheckSum + lngTmpHex);
            lngCheckSum = Convert.ToInt64(lngCheckSum + lngLiteral);
            lngCheckSum = Convert.ToInt64(lngCheckSum + lngSumHex);

            byte[] szBytes = Encoding.ASCII.GetBytes(strSfx);

            // For a suffix "ABC" this adds 65 + 66 + 67 = 198.
            lngCheckSum = Convert.ToInt64(Convert.ToInt32(lngCheckSum + szBytes[0]) + szBytes[1] + szBytes[2]);

            //Ensure checksum is valid
            if (strModCheck != ReturnModulo11CheckSum(lngCheckSum).ToString())
            {
                // The check char strPart1[3] must equal the single digit of the modulo-11 result,
                // so a letter in that spot can't pass.
                return false;
            }

            //If we get here, then the license serial no is kosher, so return the 
            //License Variables
            CustomerNo = long.Parse(strCheck);
            // Expiry keeps the raw expiry value for HasExpired, while Users gets the converted
            // tier rather than the two hex digits.
            Expiry = lngSumHex;
            Modules = lngTmpHex;
            Users = lngLiteral;
            LicenseKey = SerialNo;
            return true;
        }

        /// <summary>
        /// Reduces the sum modulo 11 and folds remainder 10 onto 5 so the result fits one digit:
        /// 123 gives 2, and 120 gives 10 and therefore 5. The sums it receives are non-negative, so
        /// the remainder lies in 0 to 10.
        /// </summary>
        private static int ReturnModulo11CheckSum(long lngPassed)
        {
            int lngCalc = (int)(lngPassed % 11);

            if (lngCalc == 10)
                lngCalc = 5;
        
            return lngCalc;
        }

        public static bool HasExpired()
        {
            // An expiry of 0, which is also the value before any key is accepted, means the
            // licence never expires.
            if (Expiry == 0)
            {
                return false;
            }

            string sExpiry = Expiry.ToString();
            int intDays;

            // Sums the decimal digits repeatedly until one digit remains, which gives the day of
            // the month; a sum of 14 becomes 1 + 4 = 5, so the day is 5.
            do
            {
                intDays = 0;
                for (int i = 1; i <= sExpiry.Length; i++)
                {
                    intDays = intDays + int.Parse(sExpiry.Substring(i - 1, 1));
                }

                // Sums below 3 are raised to 3, which also ends the loop, so the day lies between
                // 3 and 9.
                if (intDays < 3)
                {
                    intDays = 3;
                }

                sExpiry = intDays.ToString();
            } 
            while (sExpiry.Length != 1);

            // Expiry's decimal form must start with a four-digit year and end with a two-digit
            // month from 01 to 12, or the DateTime constructor throws.
            var testDate = new DateTime(int.Parse(Expiry.ToString().Substring(0, 4)), 
                                        int.Parse(Expiry.ToString().Substring(Expiry.ToString().Length - 2, 2)),
                                        intDays);

            // The expiry moment is local midnight at the start of that day, compared with the
            // local clock.
            return (DateTime.Now > testDate);
        }

        public static long LicencedModules()
        {
            // This version always has all modules
            long FullModules = 0;
            return FullModules;
        }


        /// <summary>
        /// Maps the decoded tier to a user limit; tiers 7 and 8, which the bit-position decoding
        /// can yield, fall to the default and give 0.
        /// </summary>
        public static int LicencedUsers()
        {
            switch (Users)
            {
                case 0:
                    return 0;
                case 1:
                    return 1;
                case 2:
                    return 5;
                case 3:
                    return 10;
                case 4:
                    return 20;
                case 5:
                    return 50;
                case 6:
            // Customisation - allow 51 Route Definitions
                    return 51;
                default:
                    return 0;
            }
        }

        /// <summary>
        /// Maps the same Users tier to a product limit; tiers 5 and 6 return -1, and tiers 7 and 8
        /// fall to the default of 0.
        /// </summary>
        public static int LicencedProducts()
        {
            switch (Users)
            {
                case 0:
                    return 1000;
                case 1:
                    return 2000;
                case 2:
                    return 3000;
                case 3:
                    return 4000;
                case 4:
                    return 5000;
                case 5:
                    return -1;
                case 6:
            // Customisation - allow unlimited number of Products
                    return -1;
                default:
                    return 0;
            }
        }
    }
}
