using System;
using System.Reflection;
using System.Threading.Tasks;
using Exponential.Shared.Utility;
    
namespace TalveRa.JalbeTec.Classes;
// Public Class
/// <summary>
/// Reads and sends system emails
/// </summary>
public class SendEmail
{
    /// <summary>
    /// Update Status Message 
    /// </summary>
    /// <param name="message"></param>
    public delegate void StatusMessage(string message);
    /// <summary>
    /// Raised with "EMail Sent" or with a failure text that includes the exception. When the send
    /// goes through SendEMailASync it fires on a thread-pool thread, so Windows Forms handlers must
    /// marshal to the UI thread.
    /// </summary>
    public event StatusMessage updatestatus;

    /// <summary>
    /// SMTP Server
    /// </summary>
    readonly string SMTPServer = "";
    /// <summary>
    /// SMTP Port
    /// </summary>
    readonly int SMTPPort;
    /// <summary>
    /// SMTP User
    /// </summary>
    readonly string SMTPUser = "";
    /// <summary>
    /// SMTP Password
    /// </summary>
    readonly string SMTPPassword = "";
    /// <summary>
    /// SMTP From address
    /// </summary>
    readonly string SMTPFrom = "";
    /// <summary>
    /// SMTP To address
    /// </summary>
    readonly string SMTPTo = "";
    /// <summary>
    /// SMTP Subject
    /// </summary>
    readonly string SMTPSubject = "";
    /// <summary>
    /// Secure Connection
    /// </summary>
    readonly bool SMTPSecure = false;
    /// <summary>
    /// Company Name to add to Subject
    /// </summary>
    readonly string CompanyName = "";

    /// <summary>
    /// Load Email Settings
    /// </summary>
    public SendEmail()
    {
        // For any company other than "A", company A's name is appended directly, with no
        // separator.
        CompanyName = UtilityFunctions.LoadSystemTable(PSGlobals.SystemDSN, "C", "COMPANYNAME", PSGlobals.CompanyLetter).StringDecrypt();
        if (PSGlobals.CompanyLetter != "A")
        {
            CompanyName += UtilityFunctions.LoadSystemTable(PSGlobals.SystemDSN, "C", "COMPANYNAME", "A").StringDecrypt();
        }

        // Setup Email Sending
        var SMTPParams = PSGlobals.appSettings.GetConnection("@", "SMTP Settings");
        // With no "SMTP Settings" section every field is emptied here, and the empty-server block
        // below then fills in built-in values.
        if (SMTPParams == null)
        {
            SMTPServer = "";
            SMTPPort = 25;
            SMTPUser = "";
            SMTPPassword = "";
            SMTPFrom = "";
            SMTPTo = "";
            SMTPSecure = false;
            SMTPSubject = "";
        }
        else if (SMTPParams.Attributes != null)
        {
            SMTPServer = SMTPParams.Attributes["Server"]?.Value ?? "";
            // A missing Port becomes 25, and so does 0 or a value that is not a number.
            int.TryParse(SMTPParams.Attributes["Port"]?.Value ?? "25", out SMTPPort);
            if (SMTPPort == 0)
            {
                SMTPPort = 25;
            }

            SMTPUser = SMTPParams.Attributes["User"]?.Value ?? "";
            // When both attributes are present, EncPassword takes precedence over Password.
            if (SMTPParams.Attributes["EncPassword"] != null)
            {
                SMTPPassword = (SMTPParams.Attributes["EncPassword"]?.Value ?? "").StringDecrypt();
            }
            else
            {
                SMTPPassword = SMTPParams.Attributes["Password"]?.Value ?? "";
            }
            SMTPFrom = SMTPParams.Attributes["From"]?.Value ?? "";
            SMTPTo = SMTPParams.Attributes["To"]?.Value ?? "";
            // A missing or empty Subject leaves the default subject below to be applied.
            SMTPSubject = string.IsNullOrEmpty(SMTPParams.Attributes["Subject"]?.Value) ? "" : SMTPParams.Attributes["Subject"].Value + " " + CompanyName;
            SMTPSecure = SMTPParams.Attributes["Secure"]?.Value == "Y";
        }
        // With no server configured, all connection settings are replaced by built-in ones. A
        // configured To list is kept and the built-in address is appended, so both receive the
        // mail.
        if (string.IsNullOrEmpty(SMTPServer))
        {
            SMTPServer = "smtp.office365.com";
            SMTPPort = 587;
            SMTPUser = "webservices@mailer.example";
            SMTPPassword = PSGlobals.SMTPPassword;
            SMTPFrom = "webservices@mailer.example";
            if (string.IsNullOrWhiteSpace(SMTPTo))
            {
                SMTPTo = "weberrors@mailer.example";
            }
            else
            {
                SMTPTo += ";weberrors@mailer.example";
            }
            SMTPSecure = true;
        }

        if (string.IsNullOrEmpty(SMTPSubject))
        {
            SMTPSubject = "CM Web Link Error Report " + CompanyName;
        }
    }
    /// <summary>
    /// Send a mail message
    /// </summary>
    /// <param name="Message">Message to send</param>
    public bool Send(string Message)
    {
        // Missing settings, or a message that is exactly "", count as success so callers do not
        // treat unconfigured email as a failure. A null Message gets past this check.
        if (string.IsNullOrEmpty(SMTPServer))
        {
            return true;
        }

        if (string.IsNullOrEmpty(SMTPFrom))
        {
            return true;
        }

        if (string.IsNullOrEmpty(SMTPTo))
        {
            return true;
        }

        if (Message == "")
        {
            return true;
        }

        try
        {
            // Create simple message
            using var m = new System.Net.Mail.MailMessage {
                From = new System.Net.Mail.MailAddress(SMTPFrom),
                Subject = SMTPSubject,
                IsBodyHtml = false,
                Priority = System.Net.Mail.MailPriority.Normal
            };
            var version = Assembly.GetExecutingAssembly().GetName().Version.ToString();
            m.Body = "CM Web Link: v" + version + "\r\nCompany:" + CompanyName + "\r\n" + Message;
            // To is semicolon-separated. An empty entry, as from a trailing ";", makes MailAddress
            // throw; that lands in the catch and returns false.
            foreach (var toaddress in SMTPTo.Split(';'))
            {
                m.To.Add(new System.Net.Mail.MailAddress(toaddress));
            }

            // Send Message
            using var sc = new System.Net.Mail.SmtpClient(SMTPServer, SMTPPort) {
                EnableSsl = SMTPSecure,                                                     // Enable SSL
                UseDefaultCredentials = false,                                              // Do not use the Default Credentials
                DeliveryMethod = System.Net.Mail.SmtpDeliveryMethod.Network
            };
            // Set Delivery Method of SMTP

            if (SMTPUser != "")
            {
                // Provide the User Name and Password for SMTP account
                var user = new System.Net.NetworkCredential(SMTPUser, SMTPPassword);
                sc.Credentials = user;
            }

            sc.Send(m);
            updatestatus?.Invoke("EMail Sent");
        }
        catch (Exception e)
        {
            updatestatus?.Invoke($"EMail Failed {e}");
            return false;
        }

        return true;
    }

    /// <summary>
    /// Fire-and-forget: true means only that the send was queued. Send's result is discarded, and
    /// delivery failures surface only through updatestatus.
    /// </summary>
    public bool SendEMailASync(string message)
    {
        try
        {
            var mail = new Task((obj) => Send(message), "EMailSend");

            mail.Start();
            return true;
        }
        catch (Exception e)
        {
            updatestatus?.Invoke($"EMail Failed to Queue {e}");
            return false;
        }
    }
}
