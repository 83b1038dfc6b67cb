/*
 * Declares an abstract keyboard input node that adds no members of its own and passes its site and
 * name unchanged to the InteractiveInputBase constructor.
 */
namespace Zalrafen.Basics
{
    using System.ComponentModel;
    using System.Windows.Forms;
    using Zalrafen.Kernel;
    using Zalrafen.Kernel.CModel;
    using Zalrafen.Kernel.Gfx;
    using Zalrafen.Kernel.IO;
    using Zalrafen.Kernel.Sys;

    [ClassIcon("Icons.Keyboard.png", "Zalrafen.Nodes.Design"), VToolBoxItem("Keyboard", "", "Icons.Keyboard.png", "Zalrafen.Nodes.Design"), Category("I/O"), Sort(20), Small]
    public abstract class InputKeyboardBase : InteractiveInputBase
    {
		#region Constructor
			public InputKeyboardBase(VSite site, string name) : base(site, name)
			{
			}
		#endregion
	}
}
