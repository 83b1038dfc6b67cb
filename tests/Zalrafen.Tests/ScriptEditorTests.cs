using System.CodeDom.Compiler;
using System.Linq;
using System.Windows.Forms;
using Xunit;
using Zalrafen.Designer.ScriptEditor;
using Zalrafen.Kernel.IO;
using Zalrafen.Kernel.Script;

namespace Zalrafen.Tests
{
	/// <summary>The script editor's custom model: items added from a source's templates.</summary>
	public class ScriptEditorTests
	{
		/// <summary>The script source the editor is handed: one float input template, one input "Value1" already there.</summary>
		private class Source : IScriptSource
		{
			public ScriptLanguage Language { get { return ScriptLanguage.CSharp; } }
			public string Title { get { return "Test"; } }
			public ScriptItemTemplate[] ScriptItemTemplates
			{
				get { return new[] { new ScriptItemTemplate("Float Input", Keys.None, "Value", ScriptPropertyItem.INPUT(typeof(float))) }; }
			}
			public string ScriptItemFormat { get { return "{0}"; } }
			public ScriptItem[] ScriptItems { get { return new ScriptItem[] { new ScriptPropertyItem("Value1", "Motion", false, typeof(float)) }; } }
			public string GetBaseClassSourceCode(ScriptItem[] scriptItems) { return ""; }
			public string GenerateSourceTemplate() { return ""; }
			public ScriptReference[] References { get { return new ScriptReference[0]; } }
			public string GetSource(ScriptSourceType sourceType, out bool isReadOnly) { isReadOnly = false; return null; }
			public CompilerResults TestCompile(string sourceCode, ScriptReference[] references, ScriptItem[] scriptItems, UriManager uriManager) { return null; }
			public void Commit(string sourceCode, string stateSourceCode, ScriptReference[] references, ScriptItem[] scriptItems) { }
		}

		[Fact]
		public void AddedItemsTakeTheNextFreeNumber()
		{
			var source = new Source();
			using (var form = new Form())
			{
				var model = new CustomModelControl();
				form.Controls.Add(model);
				form.Show();
				model.ScriptSource = source;
				bool modified = false;
				model.ScriptItemsModified += delegate { modified = true; };

				var add = (ToolStripDropDownButton)model.Controls.OfType<ToolStrip>().Single().Items[0];
				add.DropDownItems[0].PerformClick();
				add.DropDownItems[0].PerformClick();

				var names = model.ScriptItems.Cast<ScriptNamedItem>().Select(i => i.Name).ToArray();
				Assert.Equal(new[] { "Value1", "Value2", "Value3" }, names);
				Assert.True(modified);
			}
		}
	}
}
