/*
 * Registers a FloatValue's Value property as the only external input, then checks that each
 * importer writes it back: an Excel template generated while the value was 2.5 restores 2.5 after
 * the value moves to 7, and an XML Value element sets 4.25 while the unmatched Other element
 * leaves the import working.
 */
using System.IO;
using System.Text;
using Xunit;
using Zalrafen.Basics;
using Zalrafen.Kernel.CModel;
using Zalrafen.Kernel.Sys;

namespace Zalrafen.Tests
{
	/// <summary>A scene's external inputs: the Excel template and the XML data file set them back.</summary>
	public class ExternalsTests
	{
		[Fact]
		public void ExcelTemplateAndXmlDataSetTheExternalInput()
		{
			var a = new FloatValue(new VScene(), "a");
			var prop = ((VPropertyDescriptor)a.Properties["Value"]).VProperty;
			var externals = new VExternalCollection(null);
			externals.Add(new VExternalProperty(prop));
			a.Value = 2.5f;

			var template = new MemoryStream();
			new VSimpleExcelGenerator().Generate(externals, template);
			a.Value = 7f;
			// Rewound so the workbook opens from the start of the generated bytes.
			template.Position = 0;
			var app = ((Syncfusion.XlsIO.IParentApplication)new Syncfusion.XlsIO.ExcelEngine().Excel).Application;
			new VSimpleExcelImporter(externals).ImportExcel(app.Workbooks.Open(template, Syncfusion.XlsIO.ExcelOpenType.DirectStream));
			Assert.Equal(2.5f, a.Value);

			var xml = "<ZALRAFEN><Value>4.25</Value><Other>1</Other></ZALRAFEN>";
			new VSimpleExternalXmlImporter(externals).ImportXml(new MemoryStream(Encoding.UTF8.GetBytes(xml)));
			Assert.Equal(4.25f, a.Value);
		}
	}
}
