/*
 * Exposes a constant identity matrix as an output that other nodes can bind to and read. Whenever
 * the Input group is validated, it adds the Output group to the groups it returns; the matrix
 * itself never changes.
 */
using System;
using System.ComponentModel;
using Microsoft.DirectX;
using Zalrafen.Kernel.CModel;
using Zalrafen.Kernel.Gfx;
using Zalrafen.Kernel.IO;

namespace Zalrafen.Basics
{
	/// <summary>
  /// This Node generates an Identity matrix.<br/>
  /// It can be use to provide a fixed input to OSC nodes, FBOs, etc...
  /// </summary>
	[VToolBoxItem("Identity", "Identity", "Icons.MIdentity.png", "Zalrafen.Nodes.Design", ParentItem = typeof(MatrixTransformation)), EditorBrowsable(EditorBrowsableState.Advanced), CategoryAttribute("Logic"), ClassIcon("Icons.MIdentity.png", "Zalrafen.Nodes.Design")]
	public class MatrixIdentity : VComponent
	{
		protected VMatrix _Identity;

		#region Properties
		
		protected override VEdition Edition
		{
			get
			{
				return VEdition.NormalOnly;
			}
		}

		protected override BGroup InputGroups
		{
			get
			{
				return VBasicGroups.Input;
			}
		}
		
		#endregion
		
		#region TOM
		
		public MatrixIdentity(VSite site, String name)
			: base(site, name)
		{
			_Identity = new VMatrix(VBasicGroups.Output, this, Matrix.Identity);
		}

		/// <summary>
		/// Get resulting matrix
		/// </summary>
		[CategoryAttribute("Matrix"), VBindable(VBindableSupport.Get)]
		public Matrix Identity
		{
			get { return _Identity.Value; }
		}
		
		#endregion TOM	
		protected override void OnDeserialization(object sender)
		{
			base.OnDeserialization(sender);
			// After deserialization the output is rebuilt with a fresh identity matrix rather than
			// read back from the stream.
			_Identity = new VMatrix(VBasicGroups.Output, this, Matrix.Identity);
		}

		protected override BGroup ValidateComponent2( VRenderer renderer, VDevice device, BGroup groups)
		{
			if ((groups & VBasicGroups.Input) != 0)
			{	// Input -> process input
				
				// Nothing is computed here; flagging Output only reports the unchanged matrix as
				// this node's output.
				groups |= VBasicGroups.Output;
			}

			return groups;
		}
	}
}
