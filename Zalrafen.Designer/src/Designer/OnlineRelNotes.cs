/*
 * Fetches release-note XML from a URL and deserializes it into a Products root holding a URL,
 * version name and an array of entries, each mapped from element attributes and inner text.
 */
using System;
using System.Xml;
using System.Xml.Serialization;

namespace Zalrafen.Designer
{
	[System.Xml.Serialization.XmlRootAttribute("Products")]
	public class OnlineRelNotes 
	{
		public static void Check()
		{
		}

		public static OnlineRelNotes Get(Uri url)
		{
			XmlSerializer sXmlSerializer = new System.Xml.Serialization.XmlSerializer(typeof(OnlineRelNotes));

			XmlTextReader reader = new XmlTextReader(url.AbsoluteUri);
			// Any DTD in the document is skipped rather than processed.
			reader.DtdProcessing = DtdProcessing.Ignore;

			// XmlSerializer throws InvalidOperationException when the XML doesn't match this
			// shape.
			return (OnlineRelNotes)sXmlSerializer.Deserialize(reader);
		}

		public string URL;
		public string VersionName;
		public Entry[] ReleaseNotes;
	}

	public class Entry
	{
		[XmlAttribute("Type")]	public string	_Type;
		[XmlAttribute("Prefix")]	public string	_Prefix;
		[XmlAttribute("Version")]	public string	_Version;
		[XmlAttribute("V")]	public string	_V;
		[XmlAttribute("Edition")]	public string	_Edition;
		[XmlAttribute("Id")]	public int		_Id;

		/// <summary>
		/// Takes the entry element's text content.
		/// </summary>
		[XmlText]	public string	Text;
	}

}
