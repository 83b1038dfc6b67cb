/*
 * Creates a Spreader component after asking the user whether it should get an extra 'Continue'
 * output. No is the preselected button, so accepting the default creates a Spreader without that
 * output. The new Spread is tagged with the requested family before it is returned.
 */
using System;
using System.Windows.Forms;

using SlimDX;
using Zalrafen.Kernel.Gfx;
using Zalrafen.Kernel.CModel;
using Zalrafen.Designer.Shared;

namespace Zalrafen.Designer.Wizards
{
	public class SpreaderCreator : IComponentCreator
	{
		public SpreaderCreator ()
		{
		}

		public Zalrafen.Kernel.CModel.IVComponent CreateInstance (
					System.Windows.Forms.IWin32Window mainWindow, 
					Type componentType, Zalrafen.Kernel.CModel.VSite site, 
					string name, Guid family)
		{
			bool createContinue = MessageBox.Show (mainWindow, 
				"Do you like to create a Spreader with a 'Continue' output ?",
				"Spreader", MessageBoxButtons.YesNo, MessageBoxIcon.Question,
				MessageBoxDefaultButton.Button2) == DialogResult.Yes;

			Zalrafen.Basics.Spread spread = new Zalrafen.Basics.Spread(site, name, createContinue);
			VComponentDT.SetFamily (spread, family);

			return spread;
		}
	}
}
