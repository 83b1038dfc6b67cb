/*
 * Provides a modal property-grid editor for URI values that, while a project is loaded and the
 * edited property carries a DataPoolAttribute, opens a file dialog over that attribute's data
 * pool. A referenced file's URI is returned as selected, and any other selection is first imported
 * into the pool. In every other case the base editor handles the value.
 */
using System;
using System.Windows.Forms;

using Zalrafen.Kernel.Sys;

namespace Zalrafen.Designer
{
	#region UriUITypeEditor

	public sealed class UriUITypeEditor : System.Drawing.Design.UITypeEditor
	{
        public UriUITypeEditor()
        {
        }
        public override System.Drawing.Design.UITypeEditorEditStyle GetEditStyle(System.ComponentModel.ITypeDescriptorContext context)
	    {
	        // Modal lets the property grid open this editor through its ellipsis button, which
	        // calls EditValue.
	        return System.Drawing.Design.UITypeEditorEditStyle.Modal;
	    }

	    public override Object EditValue(System.ComponentModel.ITypeDescriptorContext context, IServiceProvider provider, Object value)
        {
            // Checked first because the branch below reads the current project file's UriManager.
            if (Global.ProjectManager.ProjectLoaded == false)
                return base.EditValue(context, provider, value);

            var pd = context == null ? null : context.PropertyDescriptor;
            if (pd != null)
            {
                // The attribute supplies both the pool and the dialog flags; a property without it
                // falls through to the base editor.
                var attrib = (Zalrafen.Kernel.IO.DataPoolAttribute)pd.Attributes[typeof(Zalrafen.Kernel.IO.DataPoolAttribute)];
                if (attrib != null)
                {
                    var uriManager = Global.ProjectManager.CurrentProjectFile.UriManager;
                    var dataPool = attrib.DataPool;
                    var flags = attrib.Flags;
                    Shared.FileSelectionType resultMode;

                    // The current value is passed only when it is a ZalrafenUri, otherwise as
                    // null.
                    var result = Shared.UseFileDialogs.SelectFileToOpen(dataPool, uriManager, value as Zalrafen.Kernel.IO.ZalrafenUri, out resultMode, flags);
                    if (result != null)
                    {
                        // A referenced file is returned as selected; any other selection is imported
                        // into the pool first.
                        if (resultMode == Shared.FileSelectionType.Reference)
                            return result;

                        var import = Shared.ImportFile.Import(uriManager, dataPool, result);

                        if (import != null)
                            return import;
                    }

                    // A cancelled dialog or a failed import leaves the property unchanged.
                    return value;
                }
            }
            return base.EditValue(context, provider, value);
        }
	}

	#endregion


}
