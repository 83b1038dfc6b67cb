using System;
using System.Linq;
using System.Xml.Linq;

namespace Zalrafen.RenderSetup
{
	/// <summary>
	/// A render setup file read as XML, for the parts that the typed RenderSetupFile doesn't carry.
	/// </summary>
	public class VRenderSetupXml
	{
		/// <summary>The setup element of the file.</summary>
		public class SetupElement
		{
			public SetupElement(XElement element) { Element = element; }
			public XElement Element { get; }

			/// <summary>Throws when the setup names no machine.</summary>
			public void FullValidation()
			{
				if (!Element.DescendantsAndSelf().Any(e => e.Name.LocalName.IndexOf("Machine", StringComparison.OrdinalIgnoreCase) >= 0))
					throw new FormatException("The render setup names no machine");
			}
		}

		public XDocument Document { get; private set; }
		/// <summary>Null when the file holds no setup element.</summary>
		public SetupElement Setup { get; private set; }

		public static VRenderSetupXml ReadRenderSetup(string path)
		{
			var doc = XDocument.Load(path);
			var setup = doc.Root?.Name.LocalName.IndexOf("Setup", StringComparison.OrdinalIgnoreCase) >= 0
				? doc.Root
				: doc.Root?.Elements().FirstOrDefault(e => e.Name.LocalName.IndexOf("Setup", StringComparison.OrdinalIgnoreCase) >= 0);
			return new VRenderSetupXml { Document = doc, Setup = setup != null ? new SetupElement(setup) : null };
		}
	}
}
