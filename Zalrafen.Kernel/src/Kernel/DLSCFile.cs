/*
 * Reads an XML file once, during construction, and exposes selected element values through
 * read-only properties. The constructor stores the path and calls ParseDLSCFile. ParseDLSCFile
 * looks up each section by tag name and fills its field only when exactly one element has that
 * tag. Any exception while loading or reading stops parsing silently: fields filled before the
 * failure keep their values and the rest stay null. SuccessfulRead is true only when every step
 * finished, and nothing reparses the file afterwards.
 */
using System;
using System.Xml;
using System.Collections.Specialized;

namespace Zalrafen.Kernel
{
	public class DLSCFile
	{
		string	m_SignatureValue;
		string	m_ApplicationName;
		/// <summary>
		/// Null unless the SystemIdentifiers element has at least one child; otherwise it holds one
		/// entry per child node, in document order.
		/// </summary>
		SystemIdentifiers[]	m_SystemIdentifiers;
		/// <summary>
		/// Null when CustomInformation is missing or has no children; otherwise it is keyed by each
		/// child's Name attribute, and StringDictionary compares keys case-insensitively.
		/// </summary>
		StringDictionary m_CustomInformation;
		string m_InstallationDate;
		string m_InstallKey;
		string m_UniqueInstallationGUID;
		string m_UniqueInstallationRuntimeKey; 
		string m_ExpirationDate;
		string m_ServerData;
		string	m_DLSCFile;
		/// <summary>
		/// Set true only when ParseDLSCFile runs to its end without an exception.
		/// </summary>
		bool success;

		private const string CSIGNATUREVALUE = "SignatureValue";
		private const string CAPPLICATION = "Application";
		/// <summary>
		/// Used as the attribute name on the children of SystemIdentifiers and CustomInformation;
		/// the application name itself comes from the first child of Application.
		/// </summary>
		private const string CAPPLICATIONNAME = "Name";
		private const string CSYSTEMIDENTIFIERS = "SystemIdentifiers";
		private const string CSYSTEMIDENTIFIERSMACHINENAME = "MachineName";
		private const string CSYSTEMIDENTIFIERSNICMAC = "NICMAC";
		private const string CSYSTEMIDENTIFIERSROOTVOLUMEID = "RootVolumeID";
		private const string CCUSTOMINFORMATION = "CustomInformation";
		private const string CINSTALLATIONDATE = "InstallationDate";
		private const string CINSTALLKEY = "InstallKey";
		/// <summary>
		/// The GUID and runtime key are read by position under this element (first child, then its
		/// next sibling), not by the GUID or RuntimeKey tag names.
		/// </summary>
		private const string CUNIQUEINSTALLATION = "UniqueInstallation";
		private const string CUNIQUEINSTALLATIONGUID = "GUID";
		private const string CUNIQUEINSTALLATIONRUNTIMEKEY = "RuntimeKey";
		private const string CEXPIRATIONDATE = "ExpirationDate";
		private const string CSERVERDATA = "ServerData";

		/// <summary>
		/// Parsing happens inside the constructor and swallows its own exceptions, so a missing or
		/// malformed file never throws here; callers must check SuccessfulRead.
		/// </summary>
		public DLSCFile(string dlscfile)
		{
			m_DLSCFile = dlscfile;
			success = false;
			ParseDLSCFile();
		}

		public string SignatureValue
		{
			get { return(m_SignatureValue); }
		}

		public string ApplicationName
		{
			get { return(m_ApplicationName); }
		}

		public SystemIdentifiers[] SystemID
		{
			get { return(m_SystemIdentifiers); }
		}

		public StringDictionary CustomInformation
		{
			get { return(m_CustomInformation); }
		}

		public string InstallationDate
		{
			get { return(m_InstallationDate); }
		}

		public string InstallKey
		{
			get { return(m_InstallKey); }
		}

		public string UniqueInstallationGUID
		{
			get { return(m_UniqueInstallationGUID); }
		}

		public string UniqueInstallationRuntimeKey
		{
			get { return(m_UniqueInstallationRuntimeKey); }
		}

		public string ExpirationDate
		{
			get { return(m_ExpirationDate); }
		}

		public string ServerData
		{
			get { return(m_ServerData); }
		}

		public bool SuccessfulRead
		{
			get{return success;}
		}

		/// <summary>
		/// This method parses the DLSC file and assigns the respective variables.
		/// </summary>
		private void ParseDLSCFile()
		{
			XmlDocument xmldoc;
			XmlNodeList nl;
			XmlNode	node, element;

			xmldoc = new XmlDocument();
			// With a null resolver, Load does not fetch external resources such as DTDs that the
			// file refers to.
			xmldoc.XmlResolver = null;
			try
			{
				xmldoc.Load(m_DLSCFile);

				//Get the Signature value.
				nl = xmldoc.GetElementsByTagName(CSIGNATUREVALUE);
				// If there are zero or several SignatureValue elements, the field stays null. If
				// the element is empty, ChildNodes[0] yields null, the read of Value throws, and
				// parsing ends with SuccessfulRead false.
				if ((nl != null) && (nl.Count == 1))
				{
					m_SignatureValue = nl.Item(0).ChildNodes[0].Value;
				}

				//Get the Application name
				nl = xmldoc.GetElementsByTagName(CAPPLICATION);
				if ((nl != null) && (nl.Count == 1))
				{
					node = nl.Item(0);
					// Takes the first child whatever its tag, so the name must be Application's
					// first child; InnerXml keeps any nested markup as text.
					element = node.FirstChild;
					m_ApplicationName =  element.InnerXml;
				}

				//Get the System identifiers
				nl = xmldoc.GetElementsByTagName(CSYSTEMIDENTIFIERS);
				if ((nl != null) && (nl.Count == 1))
				{
					// Every child node counts toward the array size, and each one needs a Name
					// attribute and a text first child, or the parse aborts. For example, three
					// children give an array of length 3.
					int iSystemIdentifierCount = nl.Item(0).ChildNodes.Count;
					if(iSystemIdentifierCount > 0)
					{
						m_SystemIdentifiers=new SystemIdentifiers[iSystemIdentifierCount];
						int i=0;
						foreach(XmlNode xml in nl.Item(0).ChildNodes)
						{
							m_SystemIdentifiers[i]=new SystemIdentifiers();
							m_SystemIdentifiers[i].Name = (string)xml.Attributes[CAPPLICATIONNAME].Value;
							m_SystemIdentifiers[i].Value = xml.FirstChild.Value;
							i++;
						}
					}
				}

				//Get the Custom Info.
				nl = xmldoc.GetElementsByTagName(CCUSTOMINFORMATION);
				if((nl != null) && (nl.Count == 1))
				{
					int iCustomInformationCount = nl.Item(0).ChildNodes.Count;
					if(iCustomInformationCount > 0)
					{
						m_CustomInformation = new StringDictionary();
						string xmlCustomInfoName;
						string xmlCustomInfoValue;
						foreach(XmlNode xml in nl.Item(0).ChildNodes)
						{
							xmlCustomInfoName = (string)xml.Attributes[CAPPLICATIONNAME].Value;
							xmlCustomInfoValue = xml.FirstChild.Value;
							// When names repeat, the first occurrence wins and later ones are
							// dropped; "Key" and "key" count as the same name.
							if(!m_CustomInformation.ContainsKey(xmlCustomInfoName))
							{
								m_CustomInformation.Add(xmlCustomInfoName,xmlCustomInfoValue);
							}
						}
					}
				}

				//Get the installation date
				nl = xmldoc.GetElementsByTagName(CINSTALLATIONDATE);
				if ((nl != null) && (nl.Count == 1))
				{
					m_InstallationDate = nl.Item(0).ChildNodes[0].Value;
				}

				//Get the install key
				nl = xmldoc.GetElementsByTagName(CINSTALLKEY);
				if ((nl != null) && (nl.Count == 1))
				{
					m_InstallKey= nl.Item(0).ChildNodes[0].Value;
				}

				//Get the Unique installation information values.
				nl = xmldoc.GetElementsByTagName(CUNIQUEINSTALLATION);
				if ((nl != null) && (nl.Count == 1))
				{
					node = nl.Item(0);
					element = node.FirstChild;
					m_UniqueInstallationGUID =  element.InnerXml;
					// If UniqueInstallation has only one child, NextSibling is null, the next line
					// throws, and the GUID remains set while the runtime key stays null.
					element = element.NextSibling;
					m_UniqueInstallationRuntimeKey = element.InnerXml;
				}

				//Get the expiration date.
				nl = xmldoc.GetElementsByTagName(CEXPIRATIONDATE);
				if ((nl != null) && (nl.Count == 1))
				{
					m_ExpirationDate = nl.Item(0).ChildNodes[0].Value;
				}

				//Get the Server Data.
				nl = xmldoc.GetElementsByTagName(CSERVERDATA);
				if ((nl != null) && (nl.Count == 1))
				{
					m_ServerData = nl.Item(0).ChildNodes[0].Value;
				}

			}
			catch ( Exception )
			{
				//Do nothing.
				return;
			}

			// Skipped whenever the catch block has returned early.
			success = true;
		}
	}
}
