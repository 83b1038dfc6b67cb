using System;

using Zalrafen.Kernel.Sys;

namespace Zalrafen.Designer
{
	#region UriSaveUITypeEditor

	/// <summary>
	/// Picks the file a node writes to (for example the texture saver's snapshot file): a save
	/// dialog on the pool that the property's DataPoolAttribute names. Without a loaded project or
	/// the attribute, the default editor is used; a cancelled dialog keeps the value.
	/// </summary>
	public sealed class UriSaveUITypeEditor : System.Drawing.Design.UITypeEditor
	{
		public override System.Drawing.Design.UITypeEditorEditStyle GetEditStyle(System.ComponentModel.ITypeDescriptorContext context)
		{
			return System.Drawing.Design.UITypeEditorEditStyle.Modal;
		}

		public override Object EditValue(System.ComponentModel.ITypeDescriptorContext context, IServiceProvider provider, Object value)
		{
			if (Global.ProjectManager.ProjectLoaded == false)
				return base.EditValue(context, provider, value);

			var pd = context == null ? null : context.PropertyDescriptor;
			var attrib = pd == null ? null : (Zalrafen.Kernel.IO.DataPoolAttribute)pd.Attributes[typeof(Zalrafen.Kernel.IO.DataPoolAttribute)];
			if (attrib == null)
				return base.EditValue(context, provider, value);

			var uriManager = Global.ProjectManager.CurrentProjectFile.UriManager;
			var result = Shared.UseFileDialogs.SelectFileForSave(attrib.DataPool, uriManager, value as Uri, attrib.Flags);
			return result ?? value;
		}
	}

	#endregion
}
