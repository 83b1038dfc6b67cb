using System;
using System.IO;
using System.Windows.Forms;

namespace Zalrafen.Designer
{
	#region UriReferenceUITypeEditor

	/// <summary>
	/// Picks a file that is referenced where it lies (an import source such as a Photoshop or
	/// geometry file), not copied into the project: the result is the file's own absolute Uri.
	/// A cancelled dialog keeps the value.
	/// </summary>
	public sealed class UriReferenceUITypeEditor : System.Drawing.Design.UITypeEditor
	{
		public override System.Drawing.Design.UITypeEditorEditStyle GetEditStyle(System.ComponentModel.ITypeDescriptorContext context)
		{
			return System.Drawing.Design.UITypeEditorEditStyle.Modal;
		}

		public override Object EditValue(System.ComponentModel.ITypeDescriptorContext context, IServiceProvider provider, Object value)
		{
			using (OpenFileDialog dlg = new OpenFileDialog())
			{
				Uri current = value as Uri;
				if (current != null && current.IsAbsoluteUri && current.IsFile)
				{
					dlg.InitialDirectory = Path.GetDirectoryName(current.LocalPath);
					dlg.FileName = Path.GetFileName(current.LocalPath);
				}
				dlg.CheckFileExists = true;

				if (dlg.ShowDialog() == DialogResult.OK)
					return new Uri(dlg.FileName);
			}
			return value;
		}
	}

	#endregion
}
