/*
 * A modal property-grid editor that shows no dialog of its own. It makes the designer's text
 * editor window visible and passes the property to PropertyEditor, and the edit then happens in
 * that window.
 */
using System;
using System.Windows.Forms;

using System.ComponentModel;
using System.ComponentModel.Design;
using System.Drawing.Design;


using Zalrafen.Kernel;
using Zalrafen.Kernel.CModel;
using Zalrafen.Designer.Shared;

namespace Zalrafen.Designer {
    public sealed class TextTypeEditor : UITypeEditor {
        public TextTypeEditor()
            : base() {
        }

        public override UITypeEditorEditStyle GetEditStyle(ITypeDescriptorContext context) {
            return UITypeEditorEditStyle.Modal;
        }

        public override object EditValue(ITypeDescriptorContext context, IServiceProvider provider, object value) {
            VDesigner.ZalrafenDesigner.SetWindowVisibility(DesignerWindow.TextEditor, true);

            // Only a SimpleTypeDescriptorContext with a non-null PT and a PropertyEditor provider
            // reach SetTextEditor. It is called with null first, then with PT.
            var sctd = context as PropertyEditor.SimpleTypeDescriptorContext;
            if (sctd != null && provider is PropertyEditor pE) {
                if (sctd.PT != null) {
                    pE.SetTextEditor(null, false);
                    pE.SetTextEditor(sctd.PT, true);
                }
            }

            // Returned unchanged, so the grid itself assigns nothing.
            return value;
        }

    }

}
