/*
 * Exports the result of a table or view query, or of a stored procedure, into a tab-separated text
 * file in TempFolder, uploads that file through ws_DataUpLoad and then asks the service to process
 * it. The caller fills the public fields, assigns ws_DataUpLoad and calls SendFile or
 * SendFileProc. Both open a connection on DSN, write the file with WriteFile and pass it to
 * SendandProcess, which uploads it with UploadFile and deletes it. Progress goes to the
 * updatestatus event and to the NLog logger. Failures are logged and returned as false rather than
 * thrown.
 */
using System;
using System.Data;
using System.Data.SqlClient;
using System.Globalization;
using System.IO;
using NLog;
using wsDataLoad = TalveRa.JalbeTec.wsDataLoad;
using Exponential.Shared.Utility;
    
namespace TalveRa.JalbeTec.Classes;
public class SendTable
{
    /// <summary>
    ///  Class SendTable contains all the code to handle SQL -> text -> Upload
    /// </summary>
    const int TIMEOUT = 3600;

    /// <summary>
    /// Constant to be used to break file into smaller
    /// </summary>
    private const int BLOCKSIZE = 524288;

    /// <summary>
    /// When true, each upload and the processing request go through DataCallString with an
    /// operation name, instead of the dedicated UploadFile and ProcessFile calls.
    /// </summary>
    public bool NormalisedCallsEnabled;
    /// <summary>
    /// When true, UploadFile first compresses the file with UtilityFunctions.Compress and uploads
    /// the compressed file under its own name.
    /// </summary>
    public bool UseCompression;
    /// <summary>
    /// When true, SendandProcess appends M to ProcessType before sending the processing request.
    /// </summary>
    public bool UseMerge;
    /// <summary>
    /// Class shared by all send files
    /// </summary>
    public wsDataLoad.SecDataLoad ws_DataUpLoad;

    private static readonly Logger Logger = LogManager.GetCurrentClassLogger();

    /// <summary>
    /// Logging  {Area} {msg}
    /// </summary>
    /// <param name="area"></param>
    /// <param name="message"></param>
    public delegate void LogMessage(string area, string message);
    /// <summary>
    /// Update Status  {msg}
    /// </summary>
    /// <param name="message"></param>
    public delegate void StatusMessage(string message);
    public event StatusMessage updatestatus;
    /// <summary>
    /// Word put after NativeName in the status message when processing returns OK; when it is null,
    /// Successful is used.
    /// </summary>
    public string Successful;

    private void status(string message)
    {
        updatestatus?.Invoke(message);
    }

    /// <summary>
    /// Same as status, but also writes the message to the log at Info level.
    /// </summary>
    private void statuslog(string message)
    {
        updatestatus?.Invoke(message);
        Logger.Info(message);
    }

    /// <summary>
    /// When true, WriteFile encrypts with StringEncrypt the values of any column named password,
    /// matched case-insensitively. This applies only to values handled by the default text branch,
    /// and happens before escaping.
    /// </summary>
    public bool blnPasswordEncryt = false;

    /// <summary>
    /// Key passed as the first argument of every service call.
    /// </summary>
    public string WebSiteKey = "";

    /// <summary>
    /// Base name of the temporary file; the export writes TempFolder/FileName.txt.
    /// </summary>
    public string FileName = "";
    public string TempFolder = "";
    public string SQLQuery = "";
    /// <summary>
    /// Name of a table, view or procedure. It is checked for existence and, when SQLQuery is empty,
    /// used to build the statement.
    /// </summary>
    public string TableName = "";
    /// <summary>
    /// When an object of this name exists in the database, the export is skipped.
    /// </summary>
    public string SkipTable = "";
    public string DSN = "";
    /// <summary>
    /// Value sent with the processing request; it may gain an M suffix when UseMerge is set.
    /// </summary>
    public string ProcessType = "";
    /// <summary>
    /// Name shown in status messages.
    /// </summary>
    public string NativeName = "";
    /// <summary>
    /// When true, the file is uploaded but no processing request is sent.
    /// </summary>
    public bool NoProcess = false;
    public string Failed = "";
    public string Processing = "";

    /// <summary>
    /// Sends the file in BLOCKSIZE segments and returns true only when the last reply is OK. For
    /// example, a 1,200,000-byte file gives segcount 1,200,000/524,288 + 1 = 3, with chunks of
    /// 524,288, 524,288 and 151,424 bytes. The first segment is sent with append false and every
    /// later one with true, all under uploadName. An empty file sends nothing and leaves strRetVal
    /// empty, so it counts as a failed upload.
    /// </summary>
    private bool UploadFile(string filename)
    {
        bool append = false;
        try
        {
            FileInfo fil;
            if (UseCompression)
            {
                Logger.Info("Upload File - Compressing " + filename);
                // From here on, filename means the compressed file, so the length, the upload name
                // and the deletion below all refer to it. The uncompressed file is left for the
                // caller.
                filename = UtilityFunctions.Compress(new FileInfo(filename));
                fil = new FileInfo(filename);
                Logger.Info("Upload File - Compressing Complete " + filename);
            }
            else
            {
                fil = new FileInfo(filename);
            }

            var uploadName = Path.GetFileName(filename);
            long lngDataLen = fil.Length;

            string strRetVal;
            using (var fs = new FileStream(filename, FileMode.Open, FileAccess.Read))
            {
                using var reader = new System.IO.BinaryReader(fs);
                long lngFilePos = 0;
                int segment = 1;
                strRetVal = "";
                int segcount = (int)(lngDataLen / BLOCKSIZE) + 1;

                while (lngFilePos < lngDataLen)
                {
                    status($"Segment {segment} of {segcount} Uploading File {NativeName}");
                    long lngChunkSize = lngDataLen - lngFilePos;
                    if (lngChunkSize > BLOCKSIZE)
                    {
                        lngChunkSize = BLOCKSIZE;
                    }

                    byte[] chunk = reader.ReadBytes((int)lngChunkSize);
                    lngFilePos += lngChunkSize;
                    Logger.Info($"Upload File - Sending {segment} {filename}");

                    strRetVal = "";
                    // Each segment gets up to five attempts. A thrown exception is logged and
                    // retried, while any returned string, OK or not, ends the loop. If all five
                    // attempts throw, strRetVal stays empty and the segment counts as failed.
                    for (int loop = 0; loop < 5; loop++)
                    {
                        try
                        {
                            // The timeout is -1 during the call and is set back to 300000 only
                            // after a call returns.
                            ws_DataUpLoad.Timeout = -1;
                            strRetVal = NormalisedCallsEnabled ? ws_DataUpLoad.DataCallString(WebSiteKey, "UPLOADFILE", chunk, uploadName, append, null) : ws_DataUpLoad.UploadFile(WebSiteKey, chunk, uploadName, append);
                            ws_DataUpLoad.Timeout = 300000;
                            break;
                        }
                        catch (Exception ex)
                        {
                            Logger.Warn(ex, "Upload File - Attempt Failed Retrying");
                        }
                    }

                    Logger.Info($"Upload File - Sending {segment} complete {strRetVal} {filename}");
                    // Any reply other than OK stops the upload; no more segments are sent and
                    // failure is reported below.
                    if (strRetVal != "OK")
                    {
                        break;
                    }

                    append = true;
                    segment += 1;
                }
            }
            // Deletes only the compressed copy; SendandProcess deletes the caller's file.
            if (UseCompression)
            {
                fil.Delete();
            }
            if (strRetVal == "OK")
            {
                status("Uploading File " + NativeName + " Complete");
                return true;
            }

            status("Upload Failed " + NativeName + " " + strRetVal);
            Logger.Error("Upload File Upload Failed " + strRetVal + " " + filename);
            return false;
        }
        catch (Exception ex)
        {
            Logger.Error(ex, "Upload File");
            return false;
        }
    }

    /// <summary>
    /// Inside connection or SQL reuse temp
    /// </summary>
    /// <param name="strFileName"></param>
    /// <param name="SQLDataRead"></param>
    private bool WriteFile(string strFileName, System.Data.Common.DbDataReader SQLDataRead)
    {
        // text and i are declared outside the try so the catch can log the column index and the
        // last type name or value being handled.
        string text = "";
        int rowCount = 0;
        int i = 0;
        try
        {
            // The file is overwritten. Its first line is the header: each column written as
            // name|type, separated by tabs, with datetime2 reported as datetime. For example, an
            // int Id and a datetime2 Created give Id|int, a tab, then Created|datetime. Each
            // following line is one row in the same column order.
            using (var SWData = new StreamWriter(strFileName, false))
            {
                Logger.Info("Upload File - Writing Header " + FileName);
                string TabHeader = "";
                for (i = 0; i <= SQLDataRead.FieldCount - 1; i++)
                {
                    if (i > 0)
                    {
                        TabHeader += "\t";
                    }

                    TabHeader += SQLDataRead.GetName(i);
                    text = SQLDataRead.GetDataTypeName(i);
                    if (text == "datetime2")
                    {
                        text = "datetime";
                    }

                    TabHeader = TabHeader + "|" + text;
                }
                SWData.WriteLine(TabHeader);                        // Write header

                Logger.Info("Upload File - Writing Data " + FileName);
                // When there are no rows, only the header is written and the method still returns
                // true.
                if (SQLDataRead.HasRows)
                {
                    // DB data set found
                    while (SQLDataRead.Read())
                    {
                        TabHeader = "";
                        for (i = 0; i <= SQLDataRead.FieldCount - 1; i++)
                        {
                            if (i > 0)
                            {
                                TabHeader += "\t";
                            }
                            text = SQLDataRead.GetDataTypeName(i);

                            // Each value is formatted by its database type name. Null bit and
                            // number columns become 0, and bit values become 1 or 0. Numbers use
                            // the invariant culture, so the decimal separator is a dot whatever
                            // the machine's locale.
                            switch (SQLDataRead.GetDataTypeName(i))
                            {
                                case "bit":
                                    if (SQLDataRead.IsDBNull(i))
                                    {
                                        TabHeader += "0";
                                    }
                                    else
                                    {
                                        if ((bool)SQLDataRead[i])
                                        {
                                            TabHeader += "1";
                                        }
                                        else
                                        {
                                            TabHeader += "0";
                                        }
                                    }
                                    break;
                                case "varbinary":
                                    if (SQLDataRead.IsDBNull(i))
                                    {
                                        // A null varbinary adds nothing, which leaves an empty
                                        // field; non-null bytes are written as Base64.
                                        TabHeader = (TabHeader ?? "");
                                    }
                                    else
                                    {
                                        TabHeader += Convert.ToBase64String((byte[])SQLDataRead[i]);
                                    }
                                    break;
                                case "datetime2":
                                case "datetime":
                                    // Dates are written between # signs as day/month/year and
                                    // 24-hour time, each part with fixed digits. A null date gets
                                    // the fixed placeholder below.
                                    if (SQLDataRead.IsDBNull(i))
                                    {
                                        TabHeader += "#01/01/1900 00:00:00#";
                                    }
                                    else
                                    {
                                        TabHeader += "#" + Convert.ToDateTime(SQLDataRead[i]).ToString("dd/MM/yyyy HH:mm:ss", DateTimeFormatInfo.InvariantInfo) + "#";
                                    }
                                    break;
                                case "int":
                                case "smallint":
                                case "tinyint":
                                case "bigint":
                                case "Int16":
                                case "Int32":
                                case "Int64":
                                    if (SQLDataRead.IsDBNull(i))
                                    {
                                        TabHeader += "0";
                                    }
                                    else
                                    {
                                        TabHeader += SQLDataRead[i].ToString();
                                    }
                                    break;
                                case "money":
                                    if (SQLDataRead.IsDBNull(i))
                                    {
                                        TabHeader += "0";
                                    }
                                    else
                                    {
                                        TabHeader += ((decimal)SQLDataRead[i]).ToString(NumberFormatInfo.InvariantInfo);
                                    }
                                    break;
                                case "decimal":
                                    if (SQLDataRead.IsDBNull(i))
                                    {
                                        TabHeader += "0";
                                    }
                                    else
                                    {
                                        TabHeader += ((decimal)SQLDataRead[i]).ToString(NumberFormatInfo.InvariantInfo);
                                    }
                                    break;
                                case "numeric":
                                    if (SQLDataRead.IsDBNull(i))
                                    {
                                        TabHeader += "0";
                                    }
                                    else
                                    {
                                        TabHeader += ((decimal)SQLDataRead[i]).ToString(NumberFormatInfo.InvariantInfo);
                                    }
                                    break;
                                case "float":
                                    if (SQLDataRead.IsDBNull(i))
                                    {
                                        TabHeader += "0";
                                    }
                                    else
                                    {
                                        TabHeader += ((double)SQLDataRead[i]).ToString(NumberFormatInfo.InvariantInfo);
                                    }
                                    break;
                                case "double":
                                    if (SQLDataRead.IsDBNull(i))
                                    {
                                        TabHeader += "0";
                                    }
                                    else
                                    {
                                        TabHeader += ((double)SQLDataRead[i]).ToString(NumberFormatInfo.InvariantInfo);
                                    }
                                    break;
                                default:
                                    // Every other type, text included, is written with ToString; a
                                    // null becomes an empty string.
                                    text = SQLDataRead.IsDBNull(i) ? "" : SQLDataRead[i].ToString();
                                    if (SQLDataRead.GetName(i).ToLower() == "password" && blnPasswordEncryt)
                                    {
                                        text = text.StringEncrypt();
                                    }

                                    // The slash is escaped first so the escapes added after it can
                                    // be told apart: a/b followed by a tab and c becomes
                                    // a///b//tc. Tabs, carriage returns and line feeds are
                                    // replaced so a text value cannot break a field or a row.
                                    TabHeader += text.Replace("/", "///").Replace("\t", "//t").Replace("\r", "//r").Replace("\n", "//n");
                                    break;
                            }
                        }
                        SWData.WriteLine(TabHeader);
                        rowCount++;
                    }
                }
                else
                {
                    Logger.Info("Upload File - No Rows found " + FileName);
                }

                Logger.Info($"Upload File - Close Files ({rowCount} rows) {FileName}");

            }
            return true;
        }
        catch (Exception ex)
        {
            // Any exception is logged with the column index and makes the method return false.
            Logger.Error($"WriteFile i={i} temp={text} error={ex}");
            return false;
        }
    }
    /// <summary>
    /// Uploads the file and then, unless NoProcess is set, asks the service to process it using
    /// ProcessType. The result reflects only the upload: a processing reply other than OK is
    /// reported as failed in the status, but the method still returns true. After the upload step,
    /// successful or not, the temporary file is deleted and any error from that deletion is
    /// ignored.
    /// </summary>
    private bool SendandProcess(string strFileName)
    {
        bool uploaded = false;
        try
        {
            Logger.Info("Upload File - Starting Upload" + FileName);
            if (UploadFile(strFileName))
            {
                if (!NoProcess)
                {
                    statuslog("Processing " + NativeName);

                    if (UseMerge)
                    {
                        // ProcessType is changed in place, so every call on the same instance adds
                        // another M.
                        ProcessType = ProcessType + "M";
                    }

                    ws_DataUpLoad.Timeout = -1;
                    // The processing call switches the timeout the same way as the upload but is
                    // not retried. If it throws, the catch below returns false and the temporary
                    // file is not deleted.
                    var StrResult = NormalisedCallsEnabled ? ws_DataUpLoad.DataCallString(WebSiteKey, "PROCESSFILE", ProcessType, null, null, null) : ws_DataUpLoad.ProcessFile(WebSiteKey, ProcessType);
                    ws_DataUpLoad.Timeout = 300000;

                    if (StrResult == "OK")
                    {
                        statuslog(NativeName + " " + (Successful ?? "Successful"));
                    }
                    else
                    {
                        statuslog(NativeName + " Failed");
                    }
                }
                uploaded = true;
                Logger.Info("Upload File - Completed Upload " + FileName);
            }
            else
            {
                Logger.Info("Upload File - Failed Upload " + FileName);
            }
            try
            {
                File.Delete(strFileName);
            }
            catch (Exception) { }
            return uploaded;
        }
        catch (Exception ex)
        {
            Logger.Error(ex, "SendandProcess");
            return false;
        }
    }

    /// <summary>
    /// Set Database to Read Uncommitted.
    /// </summary>
    public void SetReadUncommited(SqlConnection con)
    {
        // The SET statement applies to the session on con, so every later command on that
        // connection reads uncommitted data until SetReadCommited runs.
        using var cmd = new SqlCommand("SET TRANSACTION ISOLATION LEVEL READ UNCOMMITTED", con);
        cmd.CommandTimeout = TIMEOUT;                                   // TIMEOUT constant
        cmd.ExecuteNonQuery();
    }

    /// <summary>
    /// Set Database to Read Committed.
    /// </summary>
    public void SetReadCommited(SqlConnection con)
    {
        using var cmd = new SqlCommand("SET TRANSACTION ISOLATION LEVEL READ COMMITTED", con);
        cmd.CommandTimeout = TIMEOUT;                                   // TIMEOUT constant
        cmd.ExecuteNonQuery();
    }
    /// <summary>
    /// Main Work Routine Select,Write,Send
    /// </summary>
    /// <returns></returns>
    public bool SendFile()
    {
        // ReturnVal becomes true only when the query returns rows, and only then is the file
        // uploaded.
        bool ReturnVal = false;
        try
        {
            string TempFile;
            bool result;
            using (var conn = new SqlConnection(DSN))
            {
                Logger.Info("Upload File - Starting " + FileName);
                conn.Open();
                // An existing SkipTable, or a TableName that CheckViewExists does not find, ends
                // the export with true, so callers see success.
                if (SkipTable != "" && UtilityFunctions.CheckViewExists(conn, SkipTable))
                {
                    return true;
                }

                if (TableName != "" && !(UtilityFunctions.CheckViewExists(conn, TableName)))
                {
                    return true;
                }

                if (string.IsNullOrEmpty(SQLQuery))
                {
                    // Closing brackets are doubled so the name stays one quoted identifier. For
                    // example, a table named a]b gives SELECT * FROM dbo.[a]]b].
                    SQLQuery = "SELECT * FROM dbo.[" + (TableName ?? "").Replace("]", "]]") + "]";
                }

                TempFile = Path.Combine(TempFolder, FileName + ".txt");

                // Reads run at read uncommitted, and the session is set back to read committed
                // after the reader closes. If the query throws, that reset is skipped before the
                // connection is disposed.
                SetReadUncommited(conn);
                using (var Command = new SqlCommand(SQLQuery, conn))
                {
                    Command.CommandTimeout = TIMEOUT;
                    // Rows are checked before writing, so an empty result creates no file at all.
                    using var sqlDataRead = Command.ExecuteReader();
                    if (sqlDataRead.HasRows)
                    {
                        result = WriteFile(TempFile, sqlDataRead);
                        ReturnVal = true;
                    }
                    else
                    {
                        result = true;
                    }
                }
                SetReadCommited(conn);
            }
            // Both must be true. A query with no rows returns true without writing, uploading or
            // processing anything.
            if (result & ReturnVal)
            {
                result = SendandProcess(TempFile);
            }

            return result;
        }
        catch (Exception ex)
        {
            Logger.Error(ex, "SendFile");
            return false;
        }
    }

    /// <summary>
    /// Main Work Routine Select,Write,Send
    /// </summary>
    public bool SendFileProc()
    {
        // Unlike SendFile, an existing SkipTable or a missing procedure returns false, and the
        // isolation level is left as it is. The file is also written and uploaded even when the
        // procedure returns no rows, in which case it holds only the header.
        try
        {
            string TempFile;
            bool result;
            using (var conn = new SqlConnection(DSN))
            {
                Logger.Info("Upload File - Starting" + FileName);
                conn.Open();
                if (SkipTable != "" && UtilityFunctions.CheckProcExists(conn, SkipTable))
                {
                    return false;
                }

                if (TableName != "" && !(UtilityFunctions.CheckProcExists(conn, TableName)))
                {
                    return false;
                }

                if (string.IsNullOrEmpty(SQLQuery))
                {
                    // With an empty SQLQuery the procedure name is bracketed the same way, and
                    // CommandType.StoredProcedure runs it as a call to that procedure.
                    SQLQuery = "dbo.[" + (TableName ?? "").Replace("]", "]]") + "]";
                }

                TempFile = Path.Combine(TempFolder, FileName + ".txt");

                using (var Command = new SqlCommand(SQLQuery, conn))
                {
                    Command.CommandType = CommandType.StoredProcedure;
                    Command.CommandTimeout = TIMEOUT;
                    using var sqlDataRead = Command.ExecuteReader();
                    result = WriteFile(TempFile, sqlDataRead);
                }
            }

            if (result)
            {
                result = SendandProcess(TempFile);
            }

            return result;
        }
        catch (Exception ex)
        {
            Logger.Error(ex, "SendFileProc");
            return false;
        }
    }
    public SendTable()
    {
    }
}
