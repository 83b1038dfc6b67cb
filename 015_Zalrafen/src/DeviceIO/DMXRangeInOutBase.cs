/*
 * Abstract base for the DMX range input and output components, grouped under DMX in the toolbox
 * and the I/O category; the constructor just forwards site and name to VComponent.
 */
using System;
using System.ComponentModel;
using Zalrafen.Kernel.CModel;
using Zalrafen.Kernel.CValues;
using Zalrafen.Kernel.Gfx;
using Zalrafen.Kernel.IO;
using Zalrafen.DeviceIO.DMX;

namespace Zalrafen.DeviceIO
{
	/// <summary>
	/// Base class for input and output range classes
	/// </summary>
	[Serializable, EditorBrowsable(EditorBrowsableState.Advanced)]
	[SortAttribute(310)]
	[VToolBoxItem("DMX", "", "Icons.DMX.png", "Zalrafen.Nodes.Design")]
	[ClassIcon("Icons.DMX.png", "Zalrafen.Nodes.Design"), Category("I/O")]
	public abstract class DMXRangeInOutBase : VComponent
	{
		/// <summary>
		/// Every derived DMX component reports the ProAPI edition.
		/// </summary>
		protected override Zalrafen.Kernel.IO.VEdition Edition { get { return VEdition.ProAPI; } }

		public DMXRangeInOutBase(VSite site, string name) : base(site, name)
		{
		}
	}
}
