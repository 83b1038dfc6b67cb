/*
 * Maps the COLLADA asset element and its contributor and unit children onto plain fields filled by
 * XmlSerializer, and turns the up_axis text into a unit direction vector.
 */
using System;
using System.Xml;
using System.Xml.Serialization;
using SlimDX;

namespace Zalrafen.Import.COLLADA
{
	public class CContributor
	{
		[XmlElement("author")]
		public string Author;

		[XmlElement("authoring_tool")]
		public string AuthoringTool;

		[XmlElement("source_data")]
		public string SourceData;

		[XmlElement("comments")]
		public string Comments;
	}

	public class CUnit
	{
		/// <summary>
		/// Kept as raw attribute text; nothing here parses it into a number.
		/// </summary>
		[XmlAttribute("meter")]
		public string Meter;

		[XmlAttribute("name")]
		public string Name;
	}

	/// <summary>
	/// Defines asset-management information regarding its parent element.
	/// </summary>
	public class CAsset
	{
		[XmlElement("contributor")]
		public CContributor[] Contributors;

		[XmlElement("created")]
		public string Created;

		[XmlElement("modified")]
		public string Modified;

		[XmlElement("keywords")]
		public string Keywords;

		[XmlElement("revision")]
		public string Revision;

		[XmlElement("subject")]
		public string Subject;

		[XmlElement("title")]
		public string Title;

		[XmlElement("unit")]
		public CUnit Unit;

		[XmlElement("up_axis")]
		public string UpAxis;

		/// <summary>
		/// Matching is case-insensitive through ToLower, so "Z_UP" gives (0,0,1); a missing up_axis
		/// or any other text falls back to Y up (0,1,0).
		/// </summary>
		public Vector3 UpAxisVector()
		{
			if ( UpAxis == null )
				return new Vector3( 0.0f, 1.0f, 0.0f );

			switch ( UpAxis.ToLower() )
			{
				case "x_up":
					return new Vector3( 1.0f, 0.0f, 0.0f );

				case "y_up":
					return new Vector3( 0.0f, 1.0f, 0.0f );

				case "z_up":
					return new Vector3( 0.0f, 0.0f, 1.0f );
			}

			return new Vector3( 0.0f, 1.0f, 0.0f );
		}
	}
}
