/*
 * Holds one set of stencil-buffer settings and applies them to a device, with separate pass, fail,
 * depth-fail and compare values for counter-clockwise faces. During validation, when group A is
 * flagged, ReadProperties refills the fields. SetupAbs then hands all thirteen values to the
 * device's stencil state, and RestoreAbs undoes that, so the two calls pair around rendering.
 */
using System;
using Zalrafen.Kernel;
using Zalrafen.Kernel.CModel;
using Zalrafen.Kernel.Engine;
using Zalrafen.Kernel.Gfx;
using Zalrafen.Kernel.IO;
using Zalrafen.Kernel.Sys;
using System.Runtime.Serialization;

namespace Zalrafen.Basics
{
	/// <summary>
	/// Base class for RenderOptions that control Stencil-Buffer
	/// </summary>
	[MetaData()]
	
	public class StencilBase : RenderOptionsBase
	{
		#region Variables

		protected YesNo enabled;
		protected YesNo twoSided;

		protected int mask;
		protected int writeMask;
		protected int reference;

		protected StencilOp pass;
		protected StencilOp fail;
		protected StencilOp zfail;
		protected CompareFunc function;

		// CCW
		protected StencilOp ccw_pass;
		protected StencilOp ccw_fail;
		protected StencilOp ccw_zfail;
		protected CompareFunc ccw_function;
		#endregion

		public StencilBase(VSite site, string name) : base (site, name)
		{
		}

		#region Serialization Code

		/// <summary>
		/// Called to Write States into Stream
		/// </summary>
		protected override void Serialize(ISerializer serializer, StreamingContext context)
		{
			base.Serialize(serializer, context);
			
			// Only a version marker follows the base data, and the stencil fields are not written,
			// so Deserialize must read the same version with ReadVersion(1).
			serializer.WriteVersion(1);
		}

		/// <summary>
		/// Read states from Stream
		/// </summary>
		protected override void Deserialize(IDeserializer deserializer, StreamingContext context)
		{
			base.Deserialize(deserializer, context);
			deserializer.ReadVersion(1);
		}
		#endregion

		protected virtual void ResetState()
		{
			enabled = YesNo.Inherit;
			twoSided = YesNo.Inherit;

			// -1 has every bit set, so neither mask clears any stencil bit.
			mask = -1;
			writeMask = -1;
			reference = 0;

			pass = (StencilOp)0;
			fail = (StencilOp)0;
			zfail = (StencilOp)0;
			function = (CompareFunc)0;

			ccw_pass = (StencilOp)0;
			ccw_fail = (StencilOp)0;
			ccw_zfail = (StencilOp)0;
			ccw_function = (CompareFunc)0;
		}

		#region ReadParameters

		protected override BGroup ValidateComponent2(VRenderer renderer, VDevice device, BGroup groups)
		{
            // Properties are read again only when A is among the flagged groups, and the groups
            // are returned unchanged either way.
            if ((groups & BGroup.A) != BGroup.None)
            {
                ReadProperties();
            }

			return groups;
		}

		/// <summary>
		/// Empty here. Subclasses override it to fill the fields that SetupAbs sends.
		/// </summary>
		protected virtual void ReadProperties()
		{
		}

		#endregion

		public override bool SetupAbs(AbsNodeBase absNode, VRenderer renderer, VDevice device, VRenderContext context)
		{
			device.VRS.Stencil.Setup(enabled, twoSided, mask, writeMask, reference, pass, fail, zfail, function, ccw_pass, ccw_fail, ccw_zfail, ccw_function);
			return true;
		}

		public override void RestoreAbs(AbsNodeBase absNode, VRenderer renderer, VDevice device, VRenderContext context)
		{
			device.VRS.Stencil.Restore();
		}

	}
}
