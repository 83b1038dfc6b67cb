/*
 * Creates a Spread after asking whether it should get a 'Continue' output; the Yes/No answer is
 * passed straight to the constructor.
 */
namespace Zalrafen.Nodes.Design {
    using System;
    using System.Windows.Forms;

    using Zalrafen.Designer;
    using Zalrafen.Designer.Shared;

    using Zalrafen.Kernel.CModel;
    using Zalrafen.Basics;


    public class SpreaderCreator : IComponentCreator {


        #region IComponentCreator Members

        public IVComponent CreateInstance(IWin32Window mainWindow, Type componentType, VSite site, string name) {
            // The second button, No, is the default, so pressing Enter creates a Spread without
            // the 'Continue' output.
            bool addContinue = MessageBox.Show(mainWindow, "Do you like to create a Spreader with a 'Continue' output ?", "Spreader", MessageBoxButtons.YesNo, MessageBoxIcon.Question, MessageBoxDefaultButton.Button2) == DialogResult.Yes;

            return new Spread(site, name, addContinue);
        }

        #endregion

    }
}
