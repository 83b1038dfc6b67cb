/*
 * Defines a grouping node that brackets rendering with a light group on the device's light state.
 * SetupAbs opens the group and RestoreAbs closes it, and both pass the current Inherit flag.
 * Inherit is the node's only setting, is serialized as a version-2 block, and is the only input
 * group this node reports.
 */
using System.ComponentModel;
using System.Runtime.Serialization;
using Zalrafen.Kernel.CModel;
using Zalrafen.Kernel.Engine;
using Zalrafen.Kernel.Gfx;
using Zalrafen.Kernel.IO;
using Zalrafen.Kernel.Sys;
using Color = System.Drawing.Color;

namespace Zalrafen.Basics
{
	[Zalrafen.Kernel.MetaData]
	public class LightGroup : VSingleLinkable
	{
		protected VBoolean _Inherit;

		public LightGroup(VSite site, string name)
			:base(site,name)
		{
			// Inherit defaults to true and is tracked in group A.
			_Inherit = new VBoolean(BGroup.A, this, true);
			_Inherit.Favored = true;
		}

		/// <summary>
		/// Reports only group A as an input group, the group _Inherit is registered with.
		/// </summary>
		protected override BGroup InputGroups
		{
			get { return BGroup.A; }
		}

		protected override void Serialize(ISerializer serializer, StreamingContext context)
		{
			base.Serialize(serializer, context);

			// Serialization of the dirty groups is a must.
			serializer.WriteVersion(2);
			serializer.Write(_Inherit);
		}

		protected override void Deserialize(IDeserializer deserializer, StreamingContext context)
		{
			base.Deserialize(deserializer, context);

			// Deserialization of the dirty groups is a must.
			deserializer.ReadVersion(2);
			_Inherit = (VBoolean)deserializer.ReadObject();
		}


		[VCategory("Inherit")]
		[DefaultValue(true)]
		public bool Inherit
		{
			get { return _Inherit.Value; }
			set { _Inherit.SetValue(value); }
		}

		/// <summary>
		/// Opens a light group with the Inherit flag and always returns true; RestoreAbs must close
		/// it to keep BeginGroup and EndGroup paired.
		/// </summary>
		public override bool SetupAbs(AbsNodeBase absNode, VRenderer renderer, VDevice device, VRenderContext context)
		{
			device.VRS.Lights.BeginGroup(_Inherit.Value);
			return true;
		}

		public override void RestoreAbs(AbsNodeBase absNode, VRenderer renderer, VDevice device, VRenderContext context)
		{
			// Reads Inherit again, so it closes with the same flag only if Inherit was not changed
			// between setup and restore.
			device.VRS.Lights.EndGroup(_Inherit.Value);
		}
	}
}
