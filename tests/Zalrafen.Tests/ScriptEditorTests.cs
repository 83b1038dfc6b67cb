using System.Linq;
using System.Windows.Forms;
using Xunit;
using Zalrafen.Data;
using Zalrafen.Designer.ScriptEditor;
using Zalrafen.Kernel.CModel;
using Zalrafen.Kernel.Script;
using Zalrafen.Kernel.Sys;

namespace Zalrafen.Tests
{
	/// <summary>The script editor on a database query: parameters added in its custom model become the node's properties.</summary>
	public class ScriptEditorTests
	{
		private static T Find<T>(Control c) where T : Control
		{
			if (c is T) return (T)c;
			foreach (Control child in c.Controls)
			{
				T found = Find<T>(child);
				if (found != null) return found;
			}
			return null;
		}

		[Fact]
		public void ParametersAddedInTheEditorTakeTheNextFreeNumberAndAreCommitted()
		{
			var query = new DBQuery(new VScene(), "query");
			using (var form = new Form())
			{
				var editor = new ScriptEditorControl();
				form.Controls.Add(editor);
				form.Show();
				editor.ScriptSource = query;

				var model = Find<CustomModelControl>(editor);
				var add = (ToolStripDropDownButton)Find<ToolStrip>(model).Items[0];
				add.DropDownItems[0].PerformClick();	// the Float input
				add.DropDownItems[0].PerformClick();
				Assert.True(editor.Modified);
				Assert.True(editor.SaveAndExit(false));
			}

			var names = ((IScriptSource)query).ScriptItems.Cast<ScriptNamedItem>().Select(i => i.Name).ToArray();
			Assert.Equal(new[] { "Float1", "Float2" }, names);
		}
	}
}
