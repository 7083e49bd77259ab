/*
 * Keeps per-company settings and connection definitions in an XML file named CMSettings.xml,
 * loaded when the object is built and written back on request. The document has a Settings root
 * holding CMCompany elements keyed by a Company attribute, and each company holds Setting elements
 * (ID and Value) and Connection elements (ID plus any other attributes). Every lookup or write
 * goes through FindCompanyNode, which adds a missing company element as a side effect. Edits mark
 * the document changed, and SaveSettings writes the file only when that flag is set.
 */
using System;
using System.IO;
// ReSharper disable UnusedAutoPropertyAccessor.Global

namespace TalveRa.JalbeTec.Classes
{
    using System.Xml;

    public class AppSettings
    {
        /// <summary>
        /// Full path of the settings file, fixed by the constructor and used by both LoadSettings
        /// and SaveSettings.
        /// </summary>
        private readonly string appDataFile;
        /// <summary>
        /// Dirty flag, set by edits or by starting from an empty document and cleared after a save.
        /// </summary>
        private bool blnChanged;
        private readonly XmlDocument xmlDoc = new XmlDocument();

        /// <summary>
        /// Uses the machine-wide application data folder with a TalveRa subfolder, creating the
        /// folder if needed.
        /// </summary>
        public AppSettings()
        { 
            string strUserPath = Environment.GetFolderPath(Environment.SpecialFolder.CommonApplicationData);
             strUserPath = Path.Combine(strUserPath, "TalveRa");
            if (!Directory.Exists(strUserPath))
            {
                // ReSharper disable once AssignNullToNotNullAttribute
                Directory.CreateDirectory(strUserPath);
            }
            appDataFile = Path.Combine(strUserPath, "CMSettings.xml");
            LoadSettings();
        }

        /// <summary>
        /// Same as the default constructor, but the file lives in the given folder.
        /// </summary>
        public AppSettings(string appFolder)
        {
            if (!Directory.Exists(appFolder))
            {
                // ReSharper disable once AssignNullToNotNullAttribute
                Directory.CreateDirectory(appFolder);
            }
            appDataFile = Path.Combine(appFolder, "CMSettings.xml");
            LoadSettings();

        }
        /// <summary>
        /// With no file on disk, the document starts as an empty Settings root and is marked
        /// changed, so the first SaveSettings creates the file. Errors from reading or parsing an
        /// existing file are not caught here.
        /// </summary>
        public bool LoadSettings()
        { 
            if (File.Exists(appDataFile)) { 
                xmlDoc.Load(appDataFile);
            } 
            else
            {
                xmlDoc.LoadXml("<Settings></Settings>");
                blnChanged = true;
            }
            return true;    
        }

        /// <summary>
        /// Searches the children of the document's first node for a matching CMCompany. If none
        /// matches, it appends a new empty one without setting the dirty flag, so a read alone does
        /// not cause a save.
        /// </summary>
        private XmlNode FindCompanyNode(string Company)
        {
            XmlNode root = xmlDoc.FirstChild;
            if (root.HasChildNodes)
            {            
                foreach (XmlNode comNode in root.ChildNodes)
                {
                    if (comNode.Name != "CMCompany") continue;

                    if (comNode.Attributes?["Company"]?.Value == Company) return comNode;
                }
            }
            // company not found - create it
            XmlNode newNode = xmlDoc.CreateElement("CMCompany");
            
            XmlAttribute newAttr = xmlDoc.CreateAttribute("Company");

            newAttr.Value = Company;
            newNode.Attributes?.Append(newAttr);
            root.AppendChild(newNode);
            return newNode; 
        }
        /// <summary>
        /// Overwrites the Value of the first Setting whose ID matches, or appends a new Setting. It
        /// always returns true.
        /// </summary>
        public bool SaveValue(string Company,string SetName,string Value)
        {
            XmlNode comNode = FindCompanyNode(Company);
            if (comNode.HasChildNodes)
            {            
                foreach (XmlNode setNode in comNode.ChildNodes)
                {
                    if (setNode.Name != "Setting") continue;

                    if (setNode.Attributes?["ID"]?.Value != SetName) continue;
                   
                    if (setNode.Attributes != null) setNode.Attributes["Value"].Value = Value;

                    blnChanged = true;
                    return true;
                }
            }
            // create the missing setting
            XmlNode newNode = xmlDoc.CreateElement("Setting");
            XmlAttribute newAttr = xmlDoc.CreateAttribute("ID");

            newAttr.Value = SetName;
            newNode.Attributes?.Append(newAttr);

            XmlAttribute valAttr = xmlDoc.CreateAttribute("Value");
            valAttr.Value = Value;
            newNode.Attributes?.Append(valAttr);

            comNode.AppendChild(newNode);

            blnChanged = true;
            return true;
        }
        /// <summary>
        /// The new element belongs to this document but is not attached anywhere. The caller adds
        /// attributes with AddAttribute and then passes it to SetConnection.
        /// </summary>
        public XmlNode NewConnection(string ConnectionName)
        {
            var newNode = xmlDoc.CreateElement("Connection");
            var newAttr = xmlDoc.CreateAttribute("ID");

            newAttr.Value = ConnectionName;
            newNode.Attributes?.Append(newAttr);              

            return newNode;
        }
        public void AddAttribute(XmlNode conNode,string attName, string attValue)
        {
            var newAtt = xmlDoc.CreateAttribute(attName);
            newAtt.Value = attValue;
            conNode.Attributes?.Append(newAtt);
        }
        /// <summary>
        /// Returns the live node from the document, or null if it is not found. Changing it edits
        /// the document directly without marking it changed.
        /// </summary>
        public XmlNode GetConnection(string Company,string ConnectionName)
        {
            XmlNode comNode = FindCompanyNode(Company);
            if (!comNode.HasChildNodes) return null;
            foreach (XmlNode conNode in comNode.ChildNodes)
            {
                if (conNode.Name != "Connection") continue;

                if (conNode.Attributes?["ID"]?.Value == ConnectionName) return conNode;
            }
            return null;
        }

        /// <summary>
        /// Replaces the Connection with the same ID in its original position, or appends it if none
        /// exists. The node must come from this document, for example from NewConnection. Example:
        /// with children [Setting A, Connection X, Setting B], lastOne ends up as Setting A, so the
        /// new X is inserted after it.
        /// </summary>
        public void SetConnection(string Company,XmlNode conNode)
        {
            XmlNode comNode = FindCompanyNode(Company);
            XmlNode lastOne = null;
            string conName = conNode.Attributes?["ID"]?.Value;

            if (comNode.HasChildNodes)
            {
                foreach (XmlNode oldNode in comNode.ChildNodes)
                {
                    if (oldNode.Name != "Connection")
                    {
                        lastOne = oldNode;
                        continue;
                    }
                    if (oldNode.Attributes?["ID"]?.Value != conName)
                    {
                        lastOne = oldNode;
                        continue;
                    }
                    // found node -

                    if (oldNode.OuterXml == conNode.OuterXml)
                    {
                        blnChanged = true;
                        return;
                    }

                    comNode.RemoveChild(oldNode);
                    // When the matched node was the first child, nothing precedes it, so the
                    // replacement goes at the front.
                    if (lastOne == null)
                    {
                        if (comNode.ChildNodes.Count > 0)
                        {
                            comNode.InsertBefore(conNode, comNode.FirstChild);
                        }
                        else
                        {
                            comNode.AppendChild(conNode);
                        }
                    }
                    else
                    {
                        comNode.InsertAfter(conNode, lastOne);
                    }

                    blnChanged = true;
                    return;
                }
            }
            // new node
            comNode.AppendChild(conNode);
            blnChanged = true;
        }
        /// <summary>
        /// Returns null when the setting does not exist, and an empty string when it exists but has
        /// no Value attribute.
        /// </summary>
        public string GetValue(string Company,string SetName)
        { 
         XmlNode comNode = FindCompanyNode(Company);
         if (!comNode.HasChildNodes) return null;
         foreach (XmlNode setNode in comNode.ChildNodes)
            {
                if (setNode.Name != "Setting") continue;

                if (setNode.Attributes?["ID"]?.Value == SetName) return setNode.Attributes?["Value"]?.Value ?? "";
            }
            return null;
        }
        /// <summary>
        /// Always returns true, and skips writing the file when nothing has changed.
        /// </summary>
        public bool SaveSettings()
        { 
            if (!blnChanged) return true;
            xmlDoc.Save(appDataFile);
            blnChanged = false;
            return true;
        }
    }
}
