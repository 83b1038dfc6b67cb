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
	/// <summary>The script editor's custom model on a database query: parameters added there become the node's properties.</summary>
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
		public void ParametersAddedInTheCustomModelTakeTheNextFreeNumberAndAreCommitted()
		{
			var query = new DBQuery(new VScene(), "query");
			IScriptSource source = query;
			using (var form = new Form())
			{
				// The custom model pane of the script editor, as the editor hands it the source.
				var model = new CustomModelControl();
				form.Controls.Add(model);
				form.Show();
				model.ScriptSource = source;
				bool modified = false;
				model.ScriptItemsModified += delegate { modified = true; };

				var add = (ToolStripDropDownButton)Find<ToolStrip>(model).Items[0];
				add.DropDownItems[0].PerformClick();	// the Float input
				add.DropDownItems[0].PerformClick();
				Assert.True(modified);
				Assert.Empty(source.ScriptItems);

				// What the editor's Save & Exit commits.
				source.Commit("SELECT 1", null, null, model.ScriptItems);
			}

			var names = source.ScriptItems.Cast<ScriptNamedItem>().Select(i => i.Name).ToArray();
			Assert.Equal(new[] { "Float1", "Float2" }, names);
		}
	}
}
