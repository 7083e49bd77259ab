/*
 * Keeps process-wide connection settings for a per-company database and a system database,
 * together with the company's web, image and answer-image folders, in static fields. Each Load
 * method reads its entry from the XML settings held in appSettings. When that entry is absent,
 * most of them fall back to a current-user registry value, copy it into the XML settings and save
 * them, so later loads come from XML. The DecodeDsn, EnCodeDsn and BuildDsn overloads convert
 * between a connection string and its parts, and their parameterless forms do this on the company
 * or system fields. The static constructor reads a provider list from the registry, which
 * getDefaultProvider then probes in order.
 */
using System;
using System.Configuration;
using System.Data;
using System.Data.SqlClient;
using Exponential.Shared.Utility;
using Microsoft.Win32;
using System.Xml;
using System.IO;

namespace TalveRa.JalbeTec.Classes
{
    /// <summary>
    /// System Globals
    /// </summary>
    public class PSGlobals
    {
        // Registry Base
        private const string RegBase = @"Software\Exponential\TalveRa\2.0\";

        /// <summary>
        /// Replaced by InitAppSettings; every Load method reads, adds and saves entries through
        /// whichever instance is current at the time of the call.
        /// </summary>
        public static AppSettings appSettings;

        // Active Company Connection
        public static string CompanyLetter;
        /// <summary>
        /// Company connection string: LoadDsn stores the BuildDsn form here, EnCodeDsn and BuildDsn
        /// rebuild it from the fields below, and DecodeDsn splits it back into them.
        /// </summary>
        public static string DSN;
        /// <summary>
        /// System connection string, handled the same way through the Sys fields.
        /// </summary>
        public static string SystemDSN;
        public static string Provider;
        public static string AutoTranslate;
        public static string FailOver;
        public static string Database;
        public static string Server;
        /// <summary>
        /// True when the connection uses Integrated Security=SSPI; the encoders then leave out user
        /// and password.
        /// </summary>
        public static bool Trusted;
        public static string UID;
        /// <summary>
        /// Held in plain text; only the copy in the XML settings goes through Crypto.StringEncrypt.
        /// </summary>
        public static string Pwd;

        // System Connection
        public static string SysProvider;
        public static string SysAutoTranslate;
        public static string SysFailOver;
        public static string SysDatabase;
        public static string SysServer;
        public static bool SysTrusted;
        public static string SysUID;
        public static string SysPwd;

        // Active Removable Media Locations
        public static string InternetServices;
        /// <summary>
        /// Set by LoadImagesPath with one trailing backslash removed.
        /// </summary>
        public static string ImagePath;
        /// <summary>
        /// Set by LoadAnswerImagesPath; the four flags below come from the same XML entry and are
        /// reset to false whenever no folder is configured.
        /// </summary>
        public static string AnswerImagePath;
        public static bool AnswerImagePathByRep;
        public static bool AnswerImagePathByAccount;
        public static bool AnswerImagePathByQN;
        public static bool AnswerImagePathByQID;

        public static bool PasswordEncrypt = false;
        public static string DatabaseGUID = null;

        // The login that a connection without user and password uses, and the password of the
        // built-in mail account, from the program's config. They are read once at start-up, since
        // Mono's web service client later swaps the config that ConfigurationManager reads.
        public static readonly string DefaultLogin = ConfigurationManager.AppSettings["DefaultLogin"];
        public static readonly string DefaultPassword = ConfigurationManager.AppSettings["DefaultPassword"];
        public static readonly string SMTPPassword = ConfigurationManager.AppSettings["SMTPPassword"];

        /// <summary>
        /// getDefaultProvider probes these in order, so earlier entries win; loadProviders may
        /// replace the whole list from the registry.
        /// </summary>
        private static string[] providers = new string[] { "MSOLEDBSQL", "SQLNCLI11", "SQLNCLI10", "SQLOLEDB.1" };
        /// <summary>
        /// Returned by getDefaultProvider when no listed provider is found; loadProviders may
        /// replace it.
        /// </summary>
        private static string defprovider = "SQLOLEDB.1";

        /// <summary>
        /// All members are static, and the private constructor keeps the class from being
        /// instantiated.
        /// </summary>
        private PSGlobals()
        {
        }

        /// <summary>
        /// Static field initialisers run before this body, so the built-in provider list and
        /// default are in place when loadProviders overwrites them from the registry, and the three
        /// config values above have already been read.
        /// </summary>
        static PSGlobals()
        {
            Console.WriteLine("Initialising");
            loadProviders();
            // Creates a default settings instance so the Load methods have one before
            // InitAppSettings is called.
            appSettings = new AppSettings();
        }

        /// <summary>
        /// Swaps in settings for the given folder; later Load calls read and write through the new
        /// instance.
        /// </summary>
        public static void InitAppSettings(string AppFolder)
        {
            appSettings = new AppSettings(AppFolder);
        }

        public static void CommitAppSettings()
        {
            // Does nothing when appSettings is null.
            appSettings?.SaveSettings();
        }

        /// <summary>
        /// Finds ConName case-insensitively and returns the text after it up to the next ';' or the
        /// end, or "" when the name is absent. For "Provider=X;Data Source=srv;Initial Catalog=db"
        /// and "Data Source=", Start is 12 (1-based), End is 27, and Substring(23, 3) gives "srv".
        /// The first occurrence wins, wherever it sits.
        /// </summary>
        public static string GetConString(string Connection, string ConName)
        {
            ConName = ConName.ToLower();
            int Start = Connection.ToLower().IndexOf(ConName, StringComparison.InvariantCulture) + 1;
            int End;

            if (Start < 1) return "";
            // The semicolon search starts at the key itself, so a ';' earlier in the string
            // doesn't count.
            End = Connection.ToLower().IndexOf(";", Start - 1, StringComparison.InvariantCulture) + 1;

            // An End of 0 means no ';' follows, so the value runs to the end of the string.
            if (End >= 1)
                return Connection.Substring(Start + ConName.Length - 1, End - Start - ConName.Length);
            else
                return Connection.Substring(Start + ConName.Length - 1);
        }


        /// <summary>
        /// Decodes the Company datasource for internal global parameters
        /// </summary>
        public static void DecodeDsn()
        {
            // Fields whose key is missing from DSN become "".
            DecodeDsn(DSN, out Server, out FailOver, out Database, out UID, out Pwd, out Trusted, out Provider, out AutoTranslate);
        }

        /// <summary>
        /// Encode internal global parameters for Company Datasource
        /// </summary>
        public static void EnCodeDsn()
        {
            // Rebuilds DSN with Provider and auto translate included.
            DSN = EnCodeDsn(Server, FailOver, Database, UID, Pwd, Trusted, Provider, AutoTranslate);
        }


        /// <summary>
        /// Create t Datasource
        /// </summary>
        public static void BuildDsn()
        {
            // Rebuilds DSN without Provider or auto translate, the same form LoadDsn produces.
            DSN = BuildDsn(Server, FailOver, Database, UID, Pwd, Trusted, Provider, AutoTranslate);
        }


        /// <summary>
        /// Decode the SystemDSN for internal GLobal Variables
        /// </summary>
        public static void DecodeSysDsn()
        {
            DecodeDsn(SystemDSN, out SysServer, out SysFailOver, out SysDatabase, out SysUID, out SysPwd, out SysTrusted, out SysProvider, out SysAutoTranslate);
        }

        /// <summary>
        /// Encode internal variables for System Datasource
        /// </summary>
        public static void EnCodeSysDsn()
        {
            SystemDSN = EnCodeDsn(SysServer, SysFailOver, SysDatabase, SysUID, SysPwd, SysTrusted, SysProvider, SysAutoTranslate);
        }

        /// <summary>
        /// Create Sy Datasource
        /// </summary>
        public static void BuildSysDsn()
        {
            SystemDSN = BuildDsn(SysServer, SysFailOver, SysDatabase, SysUID, SysPwd, SysTrusted, SysProvider, SysAutoTranslate);
        }


        /// <summary>
        /// Load the Company Datasource for the company selected
        /// </summary>
        public static void LoadDsn(string companyletter)
        {
            // Recorded before loading, so it changes even when no connection is found.
            CompanyLetter = companyletter;
            LoadDsn(companyletter, "Company Data Source", "TalveRa Company Database", out DSN, out Server, out FailOver,
                out Database, out UID, out Pwd, out Trusted, out Provider, out AutoTranslate);
        }

        /// <summary>
        /// Load the stage database connection for company
        /// </summary>
        /// <param name="companyletter">company</param>
        /// <param name="dsn">Datasource</param>
        /// <param name="server">Server</param>
        /// <param name="failover">FailOver Server</param>
        /// <param name="database">Database Name</param>
        /// <param name="uid">User ID</param>
        /// <param name="pwd">Password</param>
        /// <param name="trusted">Trusted Security Connection</param>
        /// <param name="provider">Provider Name</param>
        /// <param name="autoTranslate">Auto Transslate on\off</param>
        public static void LoadStageDsn(string companyletter, out string dsn, out string server, out string failover, out string database, out string uid, out string pwd, out bool trusted, out string provider, out string autoTranslate)
        {
            // Fills only the out parameters; the static company fields stay as they are.
            LoadDsn(companyletter, "SQL Stage Database", "SQL Server SQL Database for Company", out dsn, out server, out failover, out database, out uid, out pwd, out trusted, out provider, out autoTranslate);
        }

        /// <summary>
        /// Load System Datasource
        /// </summary>
        public static void LoadSystemDsn()
        {
            // The letter "@" selects the system entry, and LoadDsn then adds no letter to the
            // registry key name.
            LoadDsn("@", "System Data Source", "TalveRa System Database", out SystemDSN,
                out SysServer, out SysFailOver, out SysDatabase, out SysUID, out SysPwd, out SysTrusted, out SysProvider, out SysAutoTranslate);
        }

        /// <summary>
        /// Load the location for Internet Services
        /// </summary>
        /// <param name="companyletter"></param>
        /// <returns></returns>
        public static bool LoadInternetServicesPath(string companyletter)
        {
            // LoadPath may move the path from the registry into the XML settings on first use.
            InternetServices = LoadPath(companyletter, "Internet Services", "Internet Services Folder for Company");

            // No \ at end of string
            if (String.IsNullOrEmpty(InternetServices))
                return false;

            // Only one trailing backslash is removed, so a path ending in two keeps one.
            if (InternetServices.Substring(InternetServices.Length - 1, 1) == "\\")
                InternetServices = InternetServices.Substring(0, InternetServices.Length - 1);

            // Ensure valid folder on close on exit
            if (!Directory.Exists(InternetServices))
            {
                try
                {
                    // A folder that can't be created makes the method return false and leaves
                    // InternetServices at the configured path, without the WebShop part.
                    Directory.CreateDirectory(InternetServices);
                }
                catch (Exception)
                {
                    return false;
                }
            }

            if (!Directory.Exists(InternetServices))
                return false;

            // From here on, InternetServices points to the WebShop subfolder; these
            // CreateDirectory calls sit outside the try, so a failure now throws instead of
            // returning false.
            InternetServices = Path.Combine(InternetServices, "WebShop");

            if (!Directory.Exists(InternetServices))
                Directory.CreateDirectory(InternetServices);

            string folder = Path.Combine(InternetServices, "Temp");

            if (!Directory.Exists(folder))
                Directory.CreateDirectory(folder);

            folder = Path.Combine(InternetServices, "Orders");

            if (!Directory.Exists(folder))
                Directory.CreateDirectory(folder);

            folder = Path.Combine(InternetServices, "VanStock");

            if (!Directory.Exists(folder))
                Directory.CreateDirectory(folder);

            return true;
        }

        /// <summary>
        /// Load the Image Folder Location
        /// </summary>
        /// <param name="companyletter"></param>
        public static void LoadImagesPath(string companyletter)
        {
            // Unlike the Internet Services path, this returns nothing and lets CreateDirectory
            // exceptions reach the caller.
            ImagePath = LoadPath(companyletter, "Images Folder", "Images Folder for Company");

            if (String.IsNullOrEmpty(ImagePath))
                return;

            if (ImagePath.Substring(ImagePath.Length - 1, 1) == "\\")
                ImagePath = ImagePath.Substring(0, ImagePath.Length - 1);

            if (!Directory.Exists(ImagePath))
                Directory.CreateDirectory(ImagePath);
        }

        /// <summary>
        /// Load the answer images path
        /// </summary>
        /// <param name="companyletter"></param>
        public static void LoadAnswerImagesPath(string companyletter)
        {
            // Load information into XML DataSet
            var xmlConn = appSettings.GetConnection(companyletter, "Answer Images Folder");

            // This path has no registry fallback; a missing XML entry clears the folder and all
            // four flags.
            if (xmlConn == null)
            {
                AnswerImagePath = "";
                AnswerImagePathByRep = false;
                AnswerImagePathByAccount = false;
                AnswerImagePathByQN = false;
                AnswerImagePathByQID = false;
                return;
            }
            AnswerImagePath = xmlConn.Attributes?["Folder_Path"]?.Value ?? "";

            // An empty folder path returns early and resets the four ByX flags.
            if (String.IsNullOrEmpty(AnswerImagePath))
            {
                AnswerImagePathByRep = false;
                AnswerImagePathByAccount = false;
                AnswerImagePathByQN = false;
                AnswerImagePathByQID = false;
                return;
            }

            if (AnswerImagePath.Substring(AnswerImagePath.Length - 1, 1) == "\\")
                AnswerImagePath = AnswerImagePath.Substring(0, AnswerImagePath.Length - 1);

            // If CreateDirectory throws here, the four flags below keep their previous values.
            if (!Directory.Exists(AnswerImagePath))
                Directory.CreateDirectory(AnswerImagePath);

            // Load Answer specific variables

            AnswerImagePathByRep = xmlConn.Attributes?["Folder_ByRep"]?.Value == "Y";
            // Each of the four flags is true only for the exact value "Y", and a missing attribute
            // gives false.
            AnswerImagePathByAccount = xmlConn.Attributes?["Folder_ByAccount"]?.Value == "Y";
            AnswerImagePathByQN = xmlConn.Attributes?["Folder_ByQuestion"]?.Value == "Y";
            AnswerImagePathByQID = xmlConn.Attributes?["Folder_ByQuestionID"]?.Value == "Y";
        }

        /// <summary>
        /// Reads a binary value under RegBase in the current-user hive and decodes its bytes as
        /// ASCII; a missing key or value gives "".
        /// </summary>
        public static string ReadRegistryBinary(string keyName, string itemName)
        {
            // Read software name Registry item 

            RegistryKey cmRegKey;
            string result = "";

            cmRegKey = Registry.CurrentUser.OpenSubKey(RegBase + keyName, false);

            if (cmRegKey != null)
            {
                // The cast needs a binary value; any other value kind makes it throw.
                byte[] value = (byte[])cmRegKey.GetValue(itemName);
                if (value != null)
                    result = System.Text.Encoding.ASCII.GetString(value);
                cmRegKey.Close();
            }

            return result;
        }

        /// <summary>
        /// Returns a value of any kind as text via ToString, or "" when the key or value is
        /// missing.
        /// </summary>
        public static string ReadRegistryString(string keyName, string itemName)
        {
            // Read software name Registry item 

            RegistryKey cmRegKey;
            string result = "";

            cmRegKey = Registry.CurrentUser.OpenSubKey(RegBase + keyName, false);

            if (cmRegKey != null)
            {
                result = cmRegKey.GetValue(itemName)?.ToString() ?? "";
                cmRegKey.Close();
            }

            return result;
        }

        /// <summary>
        /// A missing key gives 0, and so does a missing value, because Convert.ToInt32(null)
        /// returns 0; a string value is parsed, and non-numeric text throws.
        /// </summary>
        public static int ReadRegistryDWord(string keyName, string itemName)
        {
            // Read software name Registry item 

            RegistryKey cmRegKey;
            int result = 0;

            cmRegKey = Registry.CurrentUser.OpenSubKey(RegBase + keyName, false);

            if (cmRegKey != null)
            {
                result = Convert.ToInt32(cmRegKey.GetValue(itemName));
                cmRegKey.Close();
            }

            return result;
        }

        /// <summary>
        /// Opens the key for writing, creating it when absent, stores the text as ASCII bytes and
        /// closes the key.
        /// </summary>
        public static void WriteRegistryBinary(string keyName, string itemName, string itemValue)
        {
            // Write software name Registry item 
            string strKeyName = (RegBase + keyName);

            RegistryKey cmRegKey = Registry.CurrentUser.OpenSubKey(strKeyName, true) ?? Registry.CurrentUser.CreateSubKey(strKeyName);
            if (cmRegKey == null)
                return;

            // A NUL char is appended, so the stored bytes end with a zero byte.
            itemValue = itemValue + Convert.ToString((char)(0));
            byte[] value;

            value = System.Text.Encoding.ASCII.GetBytes(itemValue);
            cmRegKey.SetValue(itemName, value, RegistryValueKind.Binary);
            cmRegKey.Close();
        }

        public static void WriteRegistryString(string keyName, string itemName, string itemValue)
        {
            // Write software name Registry item 

            string strKeyName = (RegBase + keyName);
            RegistryKey cmRegKey = Registry.CurrentUser.OpenSubKey(strKeyName, true) ?? Registry.CurrentUser.CreateSubKey(strKeyName);
            if (cmRegKey == null)
                return;

            // A null value is stored as an empty string.
            cmRegKey.SetValue(itemName, itemValue ?? "", RegistryValueKind.String);
            cmRegKey.Close();

        }

        public static void WriteRegistryDWord(string keyName, string itemName, int itemValue)
        {
            // Write software name Registry item 
            string strKeyName = (RegBase + keyName);

            RegistryKey cmRegKey = Registry.CurrentUser.OpenSubKey(strKeyName, true) ?? Registry.CurrentUser.CreateSubKey(strKeyName);
            if (cmRegKey == null)
                return;

            // Stores a 32-bit value; the key is created first when absent.
            cmRegKey.SetValue(itemName, itemValue, RegistryValueKind.DWord);
            cmRegKey.Close();
        }

        /// <summary>
        /// Splits a connection string into parts with GetConString; because matching is
        /// case-insensitive, "User ID=" also finds the "User Id=" that the encoders write.
        /// </summary>
        public static void DecodeDsn(string dsn, out string server,  out string failOver, out string database, out string uid,
            out string pwd, out bool trusted, out string provider, out string autoTranslate)
        {
            server = GetConString(dsn, "Data Source=");
            failOver = GetConString(dsn, "Failover Partner=");
            database = GetConString(dsn, "Initial Catalog=");
            uid = GetConString(dsn, "User ID=");
            pwd = GetConString(dsn, "Password=");
            // Trusted only when the value is exactly "SSPI"; other text such as "true" gives
            // false.
            trusted = GetConString(dsn, "Integrated Security=") == "SSPI";
            provider = GetConString(dsn, "Provider=");
            autoTranslate = GetConString(dsn, "auto translate=");
        }

        /// <summary>
        /// For server S, no failover, database D, trusted, provider P and autoTranslate False, this
        /// gives "Provider=P;Persist Security Info=true;Initial Catalog=D;Data Source=S;Integrated
        /// Security=SSPI;auto translate=False".
        /// </summary>
        public static string EnCodeDsn(string server, string failOver, string database, string uid, string pwd, bool trusted,
            string provider, string autoTranslate)
        {
            string dsn = "Provider=" + provider + ";";
            dsn = dsn + "Persist Security Info=true;Initial Catalog=" + database  + ";Data Source=" + server;

            if (failOver != "")
                dsn = dsn + ";Failover Partner=" + failOver;

            if (trusted)
                dsn = dsn + ";Integrated Security=SSPI";
            else
            {
                // When neither a login nor a password is given, the default login of the program's
                // config (DefaultLogin, DefaultPassword) is used.
                if (uid == "" && pwd == "")
                {
                    uid = DefaultLogin;
                    pwd = DefaultPassword;
                }
                dsn = dsn + ";User Id=" + uid + ";Password=" + pwd;
            }

            // auto translate is appended even when empty.
            dsn = dsn + ";auto translate=" + autoTranslate;

            return dsn;
        }


        /// <summary>
        /// Same as EnCodeDsn, default-login substitution included, but without Provider and auto
        /// translate.
        /// </summary>
        public static string BuildDsn(string server, string failOver, string database, string uid, string pwd, bool trusted,
            string provider, string autoTranslate)
        {
            string dsn = "";

            dsn = dsn + "Persist Security Info=true;Initial Catalog=" + database + ";Data Source=" + server;

            if (failOver != "")
                dsn = dsn + ";Failover Partner=" + failOver;

            if (trusted)
                dsn = dsn + ";Integrated Security=SSPI";
            else
            {
                if (uid == "" && pwd == "")
                {
                    uid = DefaultLogin;
                    pwd = DefaultPassword;
                }
                dsn = dsn + ";User Id=" + uid + ";Password=" + pwd;
            }

            return dsn;
        }


        /// <summary>
        /// Fills every out value from the XML entry for the letter and source name, or else from
        /// the registry, and returns with dsn "" when neither holds a connection. The registry
        /// route decrypts the stored string, decodes it and writes the parts into a new XML entry
        /// that is saved at once, so the next call reads XML instead.
        /// </summary>
        public static void LoadDsn(string companyletter, string sourceName, string registryName, out string dsn, out string server, out string failOver,
            out string database, out string uid, out string pwd, out bool trusted, out string provider, out string autoTranslate)
        {
            // Initialise return values
            dsn = "";
            // All outs start empty, which is what callers get after an early return.
            server = "";
            failOver = "";
            database = "";
            uid = "";
            pwd = "";
            trusted = false;
            provider = "";
            autoTranslate = "";

            string regName;

            // Load settings from XML
            XmlNode xmlConn = appSettings.GetConnection(companyletter, sourceName);

            // XML settings not yet set. Load from Registry
            if (xmlConn == null)
            {
                // The verbatim string keeps both backslashes, which produces the same key text as
                // the non-verbatim "\\\\" in LoadPath.
                regName = @"Data Sources\\" + registryName;

                // Company entries carry the letter after a space, e.g. letter B gives registryName
                // + " B"; the system entry "@" gets none.
                if (companyletter != "@")
                    regName = regName + " " + companyletter;

                // The stored connection string is ASCII bytes and goes through
                // Crypto.StringDecrypt before decoding.
                dsn = ReadRegistryBinary(regName, "DS Connection");

                if (String.IsNullOrEmpty(dsn))
                    return;

                dsn = Crypto.StringDecrypt(dsn);

                DecodeDsn(dsn, out server, out failOver, out database,  out uid, out pwd, out trusted, out provider, out autoTranslate);

                xmlConn = appSettings.NewConnection(sourceName);
                appSettings.AddAttribute(xmlConn, "Data_Source", server);
                appSettings.AddAttribute(xmlConn, "Failover_Partner", failOver);
                appSettings.AddAttribute(xmlConn, "Database", database);
                appSettings.AddAttribute(xmlConn, "UserID", uid);
                // The password is re-encrypted for the XML copy; all other parts are stored as
                // plain attributes.
                appSettings.AddAttribute(xmlConn, "Password", Crypto.StringEncrypt(pwd));
                appSettings.AddAttribute(xmlConn, "Integrated_Security", trusted ? "SSPI" : "");
                appSettings.AddAttribute(xmlConn, "Provider", provider);
                appSettings.AddAttribute(xmlConn, "Auto_Translate", autoTranslate);

                appSettings.SetConnection(companyletter, xmlConn);
                // Because the entry is saved at once, the registry value is read only until the
                // first successful copy.
                appSettings.SaveSettings();
            }
            else
            {
                XmlAttributeCollection attributes = xmlConn.Attributes;
                if (attributes != null)
                {
                    server = attributes["Data_Source"]?.Value ?? "";
                    failOver = attributes["Failover_Partner"]?.Value ?? "";
                    database = attributes["Database"]?.Value ?? "";
                    uid = attributes["UserID"]?.Value ?? "";
                    // Missing attributes become "", and the password is decrypted back to plain
                    // text for the out value.
                    pwd = Crypto.StringDecrypt(attributes["Password"]?.Value ?? "");
                    trusted = attributes["Integrated_Security"]?.Value == "SSPI";
                    provider = attributes["Provider"]?.Value ?? "";
                    autoTranslate = attributes["Auto_Translate"]?.Value ?? "";
                }

                // An XML entry without a server returns with dsn still "", though the other outs
                // keep what was read. Otherwise dsn is built with BuildDsn, so it never contains
                // Provider or auto translate, even though those outs are filled.
                if (string.IsNullOrEmpty(server))
                    return;
            }

            // Build the dsn string for connect
            dsn = BuildDsn(server, failOver, database, uid, pwd, trusted, provider, autoTranslate);
        }

        /// <summary>
        /// Returns the Folder_Path attribute of the XML entry, or on first use reads "DS Local
        /// Path" from the registry and stores it in a new, saved XML entry.
        /// </summary>
        public static string LoadPath(string companyletter, string SourceName, string RegistryName)
        {
            string path;

            // Load information into XML DataSet
            XmlNode xmlConn = appSettings.GetConnection(companyletter, SourceName);

            // The registry is consulted only when a registry name is given; with an empty name and
            // no entry, the else branch returns "".
            if (xmlConn == null && RegistryName.Length > 0)
            {
                // Not set - load from registry
                path = ReadRegistryString("Data Sources\\\\" + RegistryName + " " + companyletter, "DS Local Path");

                // The entry is created and saved even when the registry gives "", so later calls
                // read that empty path from XML and don't read the registry again.
                xmlConn = appSettings.NewConnection(SourceName);
                appSettings.AddAttribute(xmlConn, "Folder_Path", path);

                appSettings.SetConnection(companyletter, xmlConn);
                appSettings.SaveSettings();
            }
            else
                path = xmlConn?.Attributes?["Folder_Path"]?.Value ?? "";

            return path;
        }

        /// <summary>
        /// Returns the first provider in the list whose ProgID key exists, or else defprovider; any
        /// exception also yields defprovider.
        /// </summary>
        public static string getDefaultProvider()
        {
            try
            {
                foreach (string provider in providers)
                {
                    if (checkOLEDBProvider(provider))
                    {
                        return provider;
                    }
                }

                return defprovider;
            }
            catch(Exception e)
            {
                Console.WriteLine(e);
                return defprovider;
            }
        }

        /// <summary>
        /// Any exception is logged and reported as false.
        /// </summary>
        public static bool checkOLEDBProvider(string providername)
        {
            try
            {
                    // The provider name is looked up as a ProgID key under HKEY_CLASSES_ROOT, in
                    // the registry view of this process's bitness, the providers it can load.
                    using (RegistryKey classesRoot = RegistryKey.OpenBaseKey(RegistryHive.ClassesRoot, Environment.Is64BitProcess ? RegistryView.Registry64 : RegistryView.Registry32)) { 
                    using (RegistryKey key = classesRoot.OpenSubKey(providername.ToUpper())) { 
                    // Only the key's existence is tested; none of its values is read.
                    return key != null;
                    }
                    }
            }
            catch(Exception e)
            {
                Console.WriteLine(e);
                return false;
            }
        }

        /// <summary>
        /// Reads the machine-wide settings and then the current user's, so for each of the two
        /// value names a user value replaces the machine one.
        /// </summary>
        public static void loadProviders()
        {
            try
            {

                // The registry view follows the operating system's bitness here, unlike
                // checkOLEDBProvider, which follows the process.
                using (RegistryKey parentKey = RegistryKey.OpenBaseKey(RegistryHive.LocalMachine, Environment.Is64BitOperatingSystem ? RegistryView.Registry64 : RegistryView.Registry32))
                {
                    using (RegistryKey key = parentKey.OpenSubKey(@"SOFTWARE\Exponential")) { 
                        if (key != null)
                            foreach (string valueName in key.GetValueNames())
                            {
                                // A value is taken only when it has the expected kind (a
                                // multi-string list or a plain string); any other kind is ignored
                                // and the earlier value stays.
                                if (valueName == "Providers" && key.GetValueKind("Providers") == RegistryValueKind.MultiString)
                                {
                                    providers = (string[])key.GetValue("Providers");
                                }

                                if (valueName == "Default Provider" && key.GetValueKind("Default Provider") == RegistryValueKind.String)
                                {
                                    defprovider = (string)key.GetValue("Default Provider");
                                }
                            }
                    }
                }

                using (RegistryKey parentKey = RegistryKey.OpenBaseKey(RegistryHive.CurrentUser, Environment.Is64BitOperatingSystem ? RegistryView.Registry64 : RegistryView.Registry32))
                {
                    using (RegistryKey key = parentKey.OpenSubKey(@"SOFTWARE\Exponential")) { 
                        // A missing user key keeps the machine-wide values already applied.
                        if (key == null)
                            return;

                        foreach (string valueName in key.GetValueNames())
                        {
                            if (valueName == "Providers" && key.GetValueKind("Providers") == RegistryValueKind.MultiString)
                            {
                                providers = (string[])key.GetValue("Providers");
                            }

                            if (valueName == "Default Provider" && key.GetValueKind("Default Provider") == RegistryValueKind.String)
                            {
                                defprovider = (string)key.GetValue("Default Provider");
                            }
                        }
                    }
                }
            }
            catch (Exception e)
            {
                // Any registry error is logged, and the values applied before it are kept.
                Console.WriteLine(e);
            }
        }
    }
}
