/*
 * Declares a contract for loading named data from a file or from a table into SQL Server, plus an
 * abstract base that implementations derive from. The base supplies helpers for pipe-delimited
 * text: a header line becomes a map from lower-cased column name to position, and typed getters
 * use that map to pull values from a split data line, falling back to a default. Update helpers
 * compare a new value with the current DataRow value and, only when they differ, append a SET
 * fragment and a matching parameter to a shared command and SQL builder. Progress text reaches
 * listeners through the status event.
 */
using System;
using System.Collections.Generic;
using System.Data;
using System.Data.SqlClient;
using System.IO;
using System.Text;

namespace TalveRa.JalbeTecExt.ProcessData
{
    public interface IProcessData
    {
        event ProcessDataFactory.StatusMessage updatestatus;

        bool ProcessDataFile(string filename, string dataname, SqlConnection conn);
        bool ProcessDataTable(string datatable, string dataname, SqlConnection conn);

        bool SupportsFile { get; }
        bool SupportsTable { get; }
    }

    public abstract class ProcessDataFactory : IProcessData
    {
        /// <summary>
        /// Shared by every subclass; the helpers below log failures here and then return false or a
        /// default instead of throwing.
        /// </summary>
        protected static NLog.Logger Logger = NLog.LogManager.GetCurrentClassLogger();
        public delegate void StatusMessage(string message);

        public abstract bool SupportsFile { get; }

        public abstract bool SupportsTable { get; }

        public static string Base64Decode(string base64EncodedData)
        {
            // Invalid base64 throws FormatException; GetStringItem catches it and returns its
            // default.
            var base64EncodedBytes = Convert.FromBase64String(base64EncodedData);
            return Encoding.UTF8.GetString(base64EncodedBytes);
        }

        public abstract bool ProcessDataFile(string filename, string dataname, SqlConnection conn);
        public abstract bool ProcessDataTable(string datatable, string dataname, SqlConnection conn);

        /// <summary>
        /// Reads only the first line of the reader and maps each lower-cased, pipe-separated column
        /// name to its index; a repeated name keeps its last index. Returns null when the reader is empty.
        /// </summary>
        protected static Dictionary<string, int> HeaderLineToDictionary(TextReader fs)
        {
            var line = fs.ReadLine();
            //if data.. otherwise abort
            if (null == line)
                return null;

            //clean up
            line = line.Replace("\"", "") + "|";

            //split
            var strLine = line.Split('|');
            //store into dictionary.

            var dict = new Dictionary<string, int>();
            // The "|" appended above makes Split yield a trailing empty entry, so "" is also
            // mapped. For example, A|"B" becomes A|B|, which splits to A, B and "", giving a→0,
            // b→1, ""→2.
            for (var i = 0; i <= strLine.Length - 1; i++)
                dict[strLine[i].ToLower()] = i;
            return dict;
        }

        /// <summary>
        /// Each AddUpdate helper appends a fragment that starts with ", ", so the caller's SQL must
        /// already hold at least one assignment. The parameter is named after the field. The return
        /// value tells the caller whether anything changed.
        /// </summary>
        protected bool AddUpdateBit(SqlCommand cmd, StringBuilder sql, DataRow dr, string FieldName, bool newvalue)
        {
            try
            {
                // An unboxing cast: a DBNull or non-bool column throws, is logged, and yields
                // false, so no assignment is added.
                var currentvalue = (bool)dr[FieldName];
                if (newvalue != currentvalue)
                {
                    sql.Append(", " + FieldName + " = @" + FieldName);
                    cmd.Parameters.AddWithValue("@" + FieldName, newvalue);
                    return true;
                }

                return false;
            }
            catch (Exception exp)
            {
                Logger.Error(exp, "AddUpdateBit Error");
                return false;
            }
        }

        protected bool AddUpdateInt(SqlCommand cmd, StringBuilder sql, DataRow dr, string FieldName, int newvalue)
        {
            try
            {
                // Convert.ToInt32 accepts any convertible numeric column type, but DBNull still
                // throws and lands in the catch.
                var currentvalue = Convert.ToInt32(dr[FieldName]);
                if (newvalue != currentvalue)
                {
                    sql.Append(", " + FieldName + " = @" + FieldName);
                    cmd.Parameters.AddWithValue("@" + FieldName, newvalue);
                    return true;
                }

                return false;
            }
            catch (Exception exp)
            {
                Logger.Error(exp, "AddUpdateInt Error");
                return false;
            }
        }

        protected bool AddUpdateSmallInt(SqlCommand cmd, StringBuilder sql, DataRow dr, string FieldName,
            short newvalue)
        {
            try
            {
                // Unlike the int helper, this unboxing cast needs the column to hold exactly a
                // short; an int column throws and returns false.
                var currentvalue = (short)dr[FieldName];
                if (newvalue != currentvalue)
                {
                    sql.Append(", " + FieldName + " = @" + FieldName);
                    cmd.Parameters.AddWithValue("@" + FieldName, newvalue);
                    return true;
                }

                return false;
            }
            catch (Exception exp)
            {
                Logger.Error(exp, "AddUpdateBit Error");
                return false;
            }
        }

        protected bool AddUpdateString(SqlCommand cmd, StringBuilder sql, DataRow dr, string FieldName,
            string newvalue)
        {
            try
            {
                // A DBNull column reads as empty, so a supplied value replaces it.
                var currentvalue = dr.IsNull(FieldName) ? "" : (string)dr[FieldName];
                // This is an ordinal, case-sensitive comparison, so a change in letter case alone
                // still counts as an update.
                if (newvalue != currentvalue)
                {
                    sql.Append(", " + FieldName + " = @" + FieldName);
                    cmd.Parameters.AddWithValue("@" + FieldName, newvalue);
                    return true;
                }

                return false;
            }
            catch (Exception exp)
            {
                Logger.Error(exp, "AddUpdateString Error");
                return false;
            }
        }

        /// <summary>
        ///     Look up a bit item in the string array
        /// </summary>
        protected bool GetBitItem(IReadOnlyList<string> strLine, string strItem, IReadOnlyDictionary<string, int> dict,
            bool defaultvalue = false)
        {
            try
            {
                // Header keys were lower-cased by HeaderLineToDictionary, so lower-casing here
                // makes the lookup case-insensitive.
                strItem = strItem.ToLower();

                if (dict.TryGetValue(strItem, out var iPos))
                    return strLine[iPos].ToLower() == "true" || strLine[iPos].ToLower() == "1";

                return defaultvalue;
            }
            catch (Exception e)
            {
                // This is reached when a data line has fewer fields than the header, because the
                // index then runs past the end of strLine.
                Logger.Warn(e, $"GetBitItem {strItem} {strLine.Count} {dict.Count}");
                return defaultvalue;
            }
        }

        /// <summary>
        ///     Look up an int item in the string array
        /// </summary>
        protected int GetIntItem(IReadOnlyList<string> strLine, string strItem, IReadOnlyDictionary<string, int> dict,
            int defaultvalue = 0)
        {
            try
            {
                strItem = strItem.ToLower();
                if (dict.TryGetValue(strItem, out var iPos))
                {
                    int intValue;
                    // Text that does not parse, such as "12a" or an empty field, falls back to the
                    // default rather than 0.
                    if (int.TryParse(strLine[iPos], out intValue))
                        return intValue;

                    return defaultvalue;
                }

                return defaultvalue;
            }
            catch (Exception e)
            {
                Logger.Warn(e, $"GetSmallIntItem {strItem} {strLine.Count} {dict.Count}");
                return defaultvalue;
            }
        }

        /// <summary>
        ///     Look up a small int item in the string array
        /// </summary>
        protected short GetSmallIntItem(IReadOnlyList<string> strLine, string strItem,
            IReadOnlyDictionary<string, int> dict,
            short defaultvalue = 0)
        {
            try
            {
                strItem = strItem.ToLower();
                if (dict.TryGetValue(strItem, out var iPos))
                {
                    short intValue;
                    // Values outside the short range, such as "40000", fail TryParse and return
                    // the default.
                    if (short.TryParse(strLine[iPos], out intValue))
                        return intValue;

                    return defaultvalue;
                }

                return defaultvalue;
            }
            catch (Exception e)
            {
                Logger.Warn(e, $"GetSmallIntItem {strItem} {strLine.Count} {dict.Count}");
                return defaultvalue;
            }
        }

        /// <summary>
        ///     Look up a string item in the string array
        /// </summary>
        protected string GetStringItem(IReadOnlyList<string> strLine, string strItem,
            IReadOnlyDictionary<string, int> dict,
            string defaultvalue = "")
        {
            try
            {
                strItem = strItem.ToLower();
                if (dict.TryGetValue(strItem, out var iPos))
                    return strLine[iPos].Replace("\\n", "\n").Replace("\\r", "\r").Trim();

                // The fallback column, named with an "xx" prefix, holds base64 of URL-escaped
                // text. For example, with no "notes" column but an "xxnotes" one, that field is
                // base64-decoded as UTF-8 and then unescaped.
                if (dict.TryGetValue("xx" + strItem, out iPos))
                    return Uri.UnescapeDataString(Base64Decode(strLine[iPos]));

                return defaultvalue;
            }
            catch (Exception e)
            {
                Logger.Warn(e, $"GetStringItem {strItem} {strLine.Count} {dict.Count}");
                return defaultvalue;
            }
        }

        // convenient check for notification callback function
        protected void status(string message)
        {
            // A null message is dropped rather than passed on, and having no subscribers is not an
            // error.
            if (updatestatus != null && message != null)
                updatestatus(message);
        }

        /// <summary>
        /// Derived classes cannot raise a field-like event declared in a base class, so they report
        /// progress through status().
        /// </summary>
        public event StatusMessage updatestatus;
    }
}
