/*
 * Abstract base for mouse input nodes that adds no members, only passing site and name to
 * InteractiveInputBase.
 */
using System;
using System.Windows.Forms;
using System.ComponentModel;
using System.Drawing.Design;
using System.Drawing.Drawing2D;
using System.Security.Permissions;

using Zalrafen.Kernel;
using Zalrafen.Kernel.Sys;
using Zalrafen.Kernel.CModel;
using Zalrafen.Kernel.Gfx;

namespace Zalrafen.Basics
{
    [Category("I/O")]
	[VToolBoxItem("Mouse", "", "Icons.Mouse.png", "Zalrafen.Nodes.Design")]
    [ClassIcon("Icons.Mouse.png", "Zalrafen.Nodes.Design")]
    [Sort(30)]
	public abstract class InputMouse : InteractiveInputBase
	{
		#region Con-/Destructor
        /// <summary>
        /// Derived mouse nodes must supply both site and name through this constructor.
        /// </summary>
        public InputMouse(VSite site, String name):
			base(site, name)
		{
		}
		#endregion
	}
}
