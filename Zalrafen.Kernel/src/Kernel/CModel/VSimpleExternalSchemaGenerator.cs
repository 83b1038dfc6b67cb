using System;
using System.IO;
using System.Xml;
using System.Xml.Schema;

namespace Zalrafen.Kernel.CModel
{
	#region VSimpleExternalSchemaGenerator
	/// <summary>
	/// Writes an XML schema for the data file VSimpleExternalXmlImporter reads: a root element
	/// "ZALRAFEN" holding one optional element per data input and one per sub-folder, each folder
	/// element again holding its own.
	/// </summary>
	public class VSimpleExternalSchemaGenerator
	{
		public const string RootName = "ZALRAFEN";

		public void Generate(VExternalCollection externals, Stream stream)
		{
			var schema = new XmlSchema { ElementFormDefault = XmlSchemaForm.Qualified };
			var root = new XmlSchemaElement { Name = RootName, SchemaType = FolderType(externals) };
			schema.Items.Add(root);
			schema.Write(stream);
		}

		static XmlSchemaComplexType FolderType(VExternalCollection folder)
		{
			var all = new XmlSchemaSequence();
			foreach (VExternal ext in folder)
			{
				if (!(ext is VExternalProperty) || !ext.IsInput) continue;
				all.Items.Add(new XmlSchemaElement { Name = ElementName(ext.Name), MinOccurs = 0, SchemaTypeName = TypeName(ext.DataType) });
			}
			foreach (VExternalCollection sub in folder.SubFolders)
				all.Items.Add(new XmlSchemaElement { Name = ElementName(FolderName(sub)), MinOccurs = 0, SchemaType = FolderType(sub) });
			return new XmlSchemaComplexType { Particle = all };
		}

		/// <summary>The folder's name as MakePaths uses it.</summary>
		internal static string FolderName(VExternalCollection folder)
		{
			string name = folder.Name;
			return name == null || name.Trim().Length == 0 ? "<noname>" : name;
		}

		internal static string ElementName(string name)
		{
			return XmlConvert.EncodeLocalName(name);
		}

		static XmlQualifiedName TypeName(Type t)
		{
			string n = "string";
			if (t == typeof(float)) n = "float";
			else if (t == typeof(double)) n = "double";
			else if (t == typeof(int)) n = "int";
			else if (t == typeof(long)) n = "long";
			else if (t == typeof(bool)) n = "boolean";
			return new XmlQualifiedName(n, XmlSchema.Namespace);
		}
	}
	#endregion
}
