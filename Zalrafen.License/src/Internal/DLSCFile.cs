/*
 * Reads a license file in XML form once, at construction, and exposes its fields through read-only
 * properties. ParseDLSCFile loads the whole document and looks each section up by tag name
 * anywhere in the tree, filling private fields that the getters return unchanged. Any exception
 * during loading or reading stops the parse. SuccessfulRead is then left false, while fields
 * assigned before the failure keep their values. Sections that are absent or appear more than once
 * are skipped, and their properties stay null.
 */
namespace Zalrafen.License.Internal
{
    using System;
    using System.Xml;

    // Class to parse a V3 DLSC file and return its custom properties
    class DLSCFile 
    {
        // Element names
        const string CSIGNATUREVALUE = "SignatureValue";
        const string CAPPLICATION = "Application";
        /// <summary>
        /// Besides naming the Application child, this is the attribute name read from every
        /// SystemIdentifiers and CustomInformation entry.
        /// </summary>
        const string CAPPLICATIONNAME = "Name";
        const string CSYSTEMIDENTIFIERS = "SystemIdentifiers";
        const string CSYSTEMIDENTIFIERSMACHINENAME = "MachineName";
        const string CSYSTEMIDENTIFIERSNICMAC = "NICMAC";
        const string CSYSTEMIDENTIFIERSROOTVOLUMEID = "RootVolumeID";
        const string CCUSTOMINFORMATION = "CustomInformation";
        const string CINSTALLATIONDATE = "InstallationDate";
        const string CINSTALLKEY = "InstallKey";
        const string CUNIQUEINSTALLATION = "UniqueInstallation";
        const string CUNIQUEINSTALLATIONGUID = "GUID";
        const string CUNIQUEINSTALLATIONRUNTIMEKEY = "RuntimeKey";
        const string CEXPIRATIONDATE = "ExpirationDate";
        const string CSERVERDATA = "ServerData";

        // Private members
        private string m_SignatureValue;
        private string m_ApplicationName;
        private SystemIdentifiers[] m_SystemIdentifiers;
        private System.Collections.Specialized.StringDictionary m_CustomInformation;
        private string m_InstallationDate;
        private string m_InstallKey;
        private string m_UniqueInstallationGUID;
        private string m_UniqueInstallationRuntimeKey;
        private string m_ExpirationDate;
        private string m_ServerData;
        /// <summary>
        /// Path of the file to load, as given to the constructor.
        /// </summary>
        private string m_DLSCFile;
        /// <summary>
        /// Set to true only as the last step of a parse that threw nothing.
        /// </summary>
        private bool m_SuccessfulRead;

        /// <summary>
        /// Parsing runs inside the constructor, so every property is final once this returns.
        /// </summary>
        public DLSCFile(string dlscfile)
        {
            m_DLSCFile = dlscfile;
            m_SuccessfulRead = false;
            ParseDLSCFile();
        }
        
        // Getter methods
        public string SignatureValue
        {
            get { return m_SignatureValue; }
        }
        public string ApplicationName
        {
            get { return m_ApplicationName; }
        }

        public SystemIdentifiers[] SystemID
        {
            get { return m_SystemIdentifiers; }
        }

        public System.Collections.Specialized.StringDictionary CustomInformation
        {
            get { return m_CustomInformation; }
        }

        public string InstallationDate
        {
            get { return m_InstallationDate; }
        }

        public string InstallKey
        {
            get { return m_InstallKey; }
        }

        public string UniqueInstallationGUID
        {
            get { return m_UniqueInstallationGUID; }
        }

        public string UniqueInstallationRuntimeKey
        {
            get { return m_UniqueInstallationRuntimeKey; }
        }

        public string ExpirationDate
        {
            get { return m_ExpirationDate; }
        }

        public string ServerData
        {
            get { return m_ServerData; }
        }

        public bool SuccessfulRead
        {
            get { return m_SuccessfulRead; }
        }

        private void ParseDLSCFile()
        {
            XmlDocument m_dlscxml = new XmlDocument();
            // With no resolver, DTDs and other external resources the document references are not
            // fetched.
            m_dlscxml.XmlResolver = null;
            try
            {
                m_dlscxml.Load(m_DLSCFile);

                // SignatureValue
                XmlNodeList nodelist = m_dlscxml.GetElementsByTagName(CSIGNATUREVALUE);
                // Only a single matching element is read, taken from the text of its first child
                // node; zero or several matches leave the field null.
                if ((nodelist != null) && (nodelist.Count == 1))
                    m_SignatureValue = nodelist.Item(0).ChildNodes[0].Value;

                // Application Name
                nodelist = m_dlscxml.GetElementsByTagName(CAPPLICATION);
                XmlNode node;
                if ((nodelist != null) && (nodelist.Count == 1))
                {
                    node = nodelist.Item(0);
                    // Relies on element order: the first child of Application is taken as Name,
                    // whatever its tag.
                    node = node.FirstChild;                     // This is the Name Element
                    // InnerXml keeps any markup inside Name as part of the string.
                    m_ApplicationName = (string)node.InnerXml;
                }

                // System Identifiers
                nodelist = m_dlscxml.GetElementsByTagName(CSYSTEMIDENTIFIERS);
                if ((nodelist != null) && (nodelist.Count == 1))
                {
                    int SIcount = nodelist.Item(0).ChildNodes.Count;
                    // When the section is missing or has no children, SystemID stays null rather
                    // than becoming an empty array.
                    if (SIcount > 0)
                    {
                        // The array is sized by child count, so every child must be an entry that
                        // carries a Name attribute and has a first child holding the value.
                        m_SystemIdentifiers = new SystemIdentifiers[SIcount];

                        int index = 0;

                        // Do SI elements
                        foreach (XmlNode sinode in nodelist.Item(0).ChildNodes)
                        {

                            m_SystemIdentifiers[index] = new SystemIdentifiers();  
                            m_SystemIdentifiers[index].Name = sinode.Attributes[CAPPLICATIONNAME].Value;
                            m_SystemIdentifiers[index].Value = sinode.FirstChild.Value;
                            index++;
                        }
                    }
                }

                // Custom Information
                nodelist = m_dlscxml.GetElementsByTagName(CCUSTOMINFORMATION);
                if ((nodelist != null) && (nodelist.Count == 1))
                {
                    int CIcount = nodelist.Item(0).ChildNodes.Count;
                    // With no entries, CustomInformation stays null, so callers must check for
                    // null before reading it.
                    if (CIcount > 0)
                    {
                        m_CustomInformation = new System.Collections.Specialized.StringDictionary();

                        // Do CI elements
                        string CIname;
                        string CIvalue;
                        foreach (XmlNode cinode in nodelist.Item(0).ChildNodes)
                        {
                            CIname = cinode.Attributes[CAPPLICATIONNAME].Value;
                            CIvalue = cinode.FirstChild.Value;
                            // StringDictionary keys are case-insensitive, so the first entry wins;
                            // for example, Seats followed by seats keeps only the Seats value.
                            if (!m_CustomInformation.ContainsKey(CIname))
                            {
                                m_CustomInformation.Add(CIname, CIvalue);
                             }
                        }
                    }
                }
                // InstallationDate
                nodelist = m_dlscxml.GetElementsByTagName(CINSTALLATIONDATE);
                if ((nodelist != null) && (nodelist.Count == 1))
                    m_InstallationDate = nodelist.Item(0).ChildNodes[0].Value;

                // InstallKey
                nodelist = m_dlscxml.GetElementsByTagName(CINSTALLKEY);
                if ((nodelist != null) && (nodelist.Count == 1))
                    m_InstallKey = nodelist.Item(0).ChildNodes[0].Value;

                // Unique Installation
                nodelist = m_dlscxml.GetElementsByTagName(CUNIQUEINSTALLATION);
                if ((nodelist != null) && (nodelist.Count == 1))
                {
                    node = nodelist.Item(0);
                    // Relies on element order again: the first child is taken as the GUID and its
                    // next sibling as the runtime key.
                    node = node.FirstChild;                     // This is the GUID Element
                    m_UniqueInstallationGUID = (string)node.InnerXml;
                    node = node.NextSibling;
                    m_UniqueInstallationRuntimeKey = (string)node.InnerXml;
                }

                // ExpirationDate
                nodelist = m_dlscxml.GetElementsByTagName(CEXPIRATIONDATE);
                if ((nodelist != null) && (nodelist.Count == 1))
                    m_ExpirationDate = nodelist.Item(0).ChildNodes[0].Value;

                // ServerData
                nodelist = m_dlscxml.GetElementsByTagName(CSERVERDATA);
                if ((nodelist != null) && (nodelist.Count == 1))
                    m_ServerData = nodelist.Item(0).ChildNodes[0].Value;



            }
            catch (Exception)
            {
                return;
            }
            m_SuccessfulRead = true;
        }
    }
}
