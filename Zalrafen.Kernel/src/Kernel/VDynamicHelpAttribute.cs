/*
 * Attribute holding either a thought Guid with an optional sub-item or two plain text lines;
 * IsThought tells them apart by a non-empty Guid.
 */
using System;

namespace Zalrafen.Kernel
{
	/// <summary>
	///  Atttribute for Dynamic Help
	/// </summary>
	public class VDynamicHelpAttribute : Attribute
	{
		readonly Guid thoughtID;
		readonly string subItem;
		readonly string line1;
		readonly string line2;

		public Guid ThoughtID { get { return thoughtID; } }
		public string SubItem { get { return subItem; } }
		public string Line1 { get { return line1; } }
		public string Line2 { get { return line2; } }

		public bool IsThought { get { return Guid.Empty != thoughtID; } }

		/// <summary>
		/// new Guid(string) throws FormatException on text it cannot parse, so a bad id fails when
		/// the attribute is constructed.
		/// </summary>
		public VDynamicHelpAttribute(string thoughtID)
			: this(new Guid(thoughtID), null) { }

		public VDynamicHelpAttribute(Guid thoughtID)
			: this(thoughtID, null) { }

		public VDynamicHelpAttribute(Guid thoughtID, string subItem)
		{
			this.thoughtID = thoughtID;
			this.subItem = subItem;
		}

		public VDynamicHelpAttribute(string line1, string line2)
		{
			this.line1 = line1;
			this.line2 = line2;
		}
	}
}
