using System;
using System.Globalization;
using System.IO;
using System.Xml.Linq;

namespace Zalrafen.Kernel.CModel
{
	#region VSimpleExternalXmlImporter
	/// <summary>
	/// Reads a data file of the layout VSimpleExternalSchemaGenerator describes into the scene's
	/// data inputs: each element found sets its external; missing elements leave theirs unchanged.
	/// </summary>
	public class VSimpleExternalXmlImporter
	{
		private VExternalCollection externals;

		public VSimpleExternalXmlImporter(VExternalCollection externals)
		{
			this.externals = externals;
		}

		public void ImportXml(Stream stream)
		{
			XDocument doc;
			using (stream)
				doc = XDocument.Load(stream);
			Import(doc.Root, externals);
		}

		private void Import(XElement element, VExternalCollection current)
		{
			foreach (VExternal ext in current)
			{
				var prop = ext as VExternalProperty;
				if (prop == null || !ext.IsInput) continue;
				XElement e = Child(element, ext.Name);
				if (e == null) continue;
				try
				{
					prop.SetValue(VConvert.ChangeType(e.Value, ext.DataType, CultureInfo.InvariantCulture));
				}
				catch (Exception ex)
				{
					// A value that fails is logged and skipped, so the others are still imported.
					VLog.Warning("Xml Import", string.Format("Xml Import failed for element: {0}", ext.Name), ex, VPopup.DesignOnly);
				}
			}
			foreach (VExternalCollection sub in current.SubFolders)
			{
				XElement e = Child(element, VSimpleExternalSchemaGenerator.FolderName(sub));
				if (e != null) Import(e, sub);
			}
		}

		private static XElement Child(XElement element, string name)
		{
			string local = VSimpleExternalSchemaGenerator.ElementName(name);
			foreach (XElement e in element.Elements())
				if (e.Name.LocalName == local) return e;
			return null;
		}
	}
	#endregion
}
