/*
 * Fetches a plain-text update control file over HTTP and turns its first section whose header
 * contains "Update" into a JalbeTecUpdateDetails object. GetLatestJalbeTecURL calls
 * GetUpdateFilesList, which tries three server addresses in turn and returns the first body it
 * downloads. The method then scans the text line by line, filling fields from "Key = Value" lines.
 * Any failure, including a download that yields nothing, ends in null rather than an exception.
 */
using System;
using System.Net;
using System.Collections.Generic;
using System.Linq;

using NLog;
using TalveRa.JalbeTec.Classes;

namespace TalveRa.JalbeTec
{
    /// <summary>
    /// Holds the raw string values read from the control file; nothing is parsed or validated, and
    /// fields whose keys are absent stay null.
    /// </summary>
    public class JalbeTecUpdateDetails
    {
        public string Name { get; set; }
        public string ProductVersion { get; set; }
        public string URL { get; set; }
        public string URL1 { get; set; }
        public string Size { get; set; }
        public string ReleaseDate { get; set; }
        public string MD5 { get; set; }
        public string ServerFileName { get; set; }
        public string Flags { get; set; }
        public string RegistryKey { get; set; }
        public string Version { get; set; }
        public string NextDeprecated { get; set; }
    }

    public class JalbeTec
    {
        private static readonly NLog.Logger Logger = NLog.LogManager.GetCurrentClassLogger();

        /// <summary>
        /// Returns null when no text was downloaded, when the text has no section header containing
        /// "Update", or on any exception; otherwise returns the details of the first such section.
        /// </summary>
        public static JalbeTecUpdateDetails GetLatestJalbeTecURL()
        {

            try
            {
                Logger.Trace("GetLatestJalbeTecURL");
                var updateFileText = GetUpdateFilesList();

                // A null result from GetUpdateFilesList means all three downloads failed.
                if (string.IsNullOrEmpty(updateFileText))
                {
                    Logger.Trace("GetLatestJalbeTecURL No control file");
                    return null;
                }
                else 
                {
                    var updateDetailsList = new List<JalbeTecUpdateDetails>();
                    JalbeTecUpdateDetails updateDetails = null;

                    // Only "\r\n" separates lines here, and blank lines are dropped before the
                    // loop sees them.
                    foreach (var controlLine in updateFileText.Split(new string[] { "\r\n" }, StringSplitOptions.RemoveEmptyEntries))
                    {
                        var controlLineTrimmed = controlLine.Trim();

                        // A trimmed line wrapped in square brackets is treated as a section
                        // header, and whatever text is inside is checked case-sensitively for
                        // "Update".
                        if (controlLineTrimmed.StartsWith("[") && controlLineTrimmed.EndsWith("]"))
                        {
                            Logger.Trace("GetLatestJalbeTecURL Section " + controlLineTrimmed + " Found");
                            // A header met after the Update section has started closes that
                            // section, so only the first Update section is kept and any later
                            // lines are never read.
                            if (updateDetails != null)
                            {
                                updateDetailsList.Add(updateDetails);
                                break;
                            }
                            else if (controlLineTrimmed.Contains("Update"))
                            {
                                // Key lines that come before this point have no object to fill, so
                                // the loop skips them.
                                updateDetails = new JalbeTecUpdateDetails();
                            }
                        }
                        else
                        {
                            if (updateDetails != null)
                            {
                                // Splitting into at most two parts keeps later separators inside
                                // the value, so "URL = a = b" yields key "URL" and value "a = b";
                                // a line without " = " is skipped.
                                var controlValues = controlLineTrimmed.Split(new string[] { " = " }, 2, StringSplitOptions.None);
                                if (controlValues.Length > 1)
                                {
                                    Logger.Trace("GetLatestJalbeTecURL Setting " + controlValues[0] + " Value " + controlValues[1]);

                                    // Keys must match exactly and are case-sensitive, and unknown
                                    // keys are ignored; a repeated key overwrites the earlier
                                    // value.
                                    switch (controlValues[0])
                                    {
                                        case "Name":
                                            updateDetails.Name = controlValues[1];
                                            break;
                                        case "ProductVersion":
                                            updateDetails.ProductVersion = controlValues[1];
                                            break;
                                        case "URL":
                                            updateDetails.URL = controlValues[1];
                                            break;
                                        case "URL1":
                                            updateDetails.URL1 = controlValues[1];
                                            break;
                                        case "Size":
                                            updateDetails.Size = controlValues[1];
                                            break;
                                        case "ReleaseDate":
                                            updateDetails.ReleaseDate = controlValues[1];
                                            break;
                                        case "MD5":
                                            updateDetails.MD5 = controlValues[1];
                                            break;
                                        case "ServerFileName":
                                            updateDetails.ServerFileName = controlValues[1];
                                            break;
                                        case "Flags":
                                            updateDetails.Flags = controlValues[1];
                                            break;
                                        case "RegistryKey":
                                            updateDetails.RegistryKey = controlValues[1];
                                            break;
                                        case "Version":
                                            updateDetails.Version = controlValues[1];
                                            break;
                                        case "NextDeprecated":
                                            updateDetails.NextDeprecated = controlValues[1];
                                            break;
                                    }
                                }
                            }
                        }
                    }

                    // Covers an Update section that runs to the end of the file, where no closing
                    // header triggered the add.
                    if (updateDetailsList.Count == 0 && updateDetails != null)
                    {
                        updateDetailsList.Add(updateDetails);
                    }

                    // If no Update section was found the list is empty, this index throws, and the
                    // catch below returns null.
                    return updateDetailsList[0];
                }

            }
            catch (Exception ex) 
            {
                Logger.Fatal(ex, "GetLatestJalbeTecURL Failed");
                return null;
            }
        }

        /// <summary>
        /// The same path is requested from up to three bases, each from HostSetting with the
        /// "UpdateServer" key and a different default. A failed attempt is logged and the next one
        /// is tried, and null is returned only after all three fail.
        /// </summary>
        private static string GetUpdateFilesList()
        {
            try
            {
                using (WebClient client = new WebClient())
                {
                    // An empty body returns immediately without trying the other servers, and the
                    // caller then treats it as no control file.
                    return client.DownloadString(UtilityFunctions.HostSetting("UpdateServer", "https://control.weblink-updates.example") + "/JalbeTec/JalbeTecUpdate.txt");
                }
            }
            catch (Exception ex)
            {
                Logger.Fatal(ex, "GetLatestJalbeTecURL Failed");
            }

            try
            {
                using (WebClient client = new WebClient())
                {
                    return client.DownloadString(UtilityFunctions.HostSetting("UpdateServer", "https://control0.weblink-updates.example") + "/JalbeTec/JalbeTecUpdate.txt");
                }
            }
            catch (Exception ex)
            {
                Logger.Fatal(ex, "GetLatestJalbeTecURL Failed");
            }

            try
            {
                using (WebClient client = new WebClient())
                {
                    return client.DownloadString(UtilityFunctions.HostSetting("UpdateServer", "https://control1.weblink-updates.example") + "/JalbeTec/JalbeTecUpdate.txt");
                }
            }
            catch (Exception ex)
            {
                Logger.Fatal(ex, "GetLatestJalbeTecURL Failed");
            }

            // Reached only when every attempt threw.
            return null;
        }

    }

}
