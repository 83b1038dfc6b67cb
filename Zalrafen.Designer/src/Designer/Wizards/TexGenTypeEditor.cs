using System;
using System.ComponentModel;
using System.Drawing.Design;
using Zalrafen.ImageProc.FNG;
using Zalrafen.Kernel;
using Zalrafen.Designer.Shared;

namespace Zalrafen.Designer.Wizards
{
	using Form=System.Windows.Forms.Form;
	using Help=System.Windows.Forms.Help;
	
	/// <summary>
	/// This class is the type editor for the AllParams object.
	/// </summary>
    public sealed class TexGenTypeEditor
        :
        UITypeEditor
    {
        /// <summary>
        /// One dialog is shared by all edits and created on first use, so its preset list is built
        /// only once.
        /// </summary>
        private static TexGenEdit	form;
    	
		/// <summary>
		/// The Constructor of the class. It does nothing.
		/// </summary>
        public TexGenTypeEditor() {}

        /// <summary>
        /// This method returns the editstyle for the type.
        /// </summary>
        /// <param name="context">The ITypeDescriptorContext.</param>
        /// <returns>The EditStyle.</returns>
        public override UITypeEditorEditStyle GetEditStyle(ITypeDescriptorContext context)
        {
            // Modal makes the grid show an ellipsis button that calls EditValue.
            return UITypeEditorEditStyle.Modal;
        }

        /// <summary>
        /// This method Shows the Form to edit the type.
        /// </summary>
        /// <param name="context">The ITypeDescriptorContext.</param>
        /// <param name="provider">The IServiceProvider.</param>
        /// <param name="value">The Value to edit.</param>
        /// <returns>The new value.</returns>
        public override object EditValue(ITypeDescriptorContext context, IServiceProvider provider, object value)
        {
            if(form == null)
            {
                form = new TexGenEdit();
            }

            AllParams	p = value as AllParams;
        
            if(p != null)
            {
                // Edit a clone so that a cancelled dialog leaves the original value untouched.
                p = p.Clone();
            }
            else
            {
                // A null or non-AllParams value starts from a new AllParams.
                p = new AllParams();
            }

            p = form.ShowDialog(VDesigner.ZalrafenDesigner.MainForm, p);
            
            if(p != null)
            {
                return p;
            }
            else 
            {
                // On cancel the original value is returned, so the grid sees no change.
                return value;
            }
			
        }
    }
}
