/*
 * Provides a fog node that applies legacy vertex fog to the rendering that follows it.
 * ValidateComponent2 copies the fog inputs into fields when group A changes. SetupAbs saves the
 * device's current fog state and writes that snapshot. RestoreAbs writes the saved state back, so
 * the two must run as a pair.
 */
namespace Zalrafen.Basics
{
	using System;
	using System.Text;
	using Zalrafen;
	using Zalrafen.Kernel;
	using Zalrafen.Kernel.CModel;
	using Zalrafen.Kernel.IO;
	using Zalrafen.Kernel.Engine;
	using Zalrafen.Kernel.Sys;
	using System.ComponentModel;
	using System.Runtime.Serialization;
	using Eng = Zalrafen.Kernel.Engine;
	using Eng2 = Zalrafen.Kernel.Engine;
	using Gfx = Zalrafen.Kernel.Gfx;
	using Gfx2 = Zalrafen.Kernel.Gfx;
	using Zalrafen.Kernel.Gfx;
	

	//----------------------
	/// <summary>
	///  Add Vertex Fog to everything that is rendered AFTER this component.
	///  Fog is only visible on objects that calculate vertex lighting data. </summary>
	[MetaData]
	public class VertexFog : FogBase
	{
		/// <summary>
		/// Chooses between Range and Linear for the device fog enable value.
		/// </summary>
		private VBoolean _RangeFog;
		[VCategory("Fog")]
		[DefaultValue(false)]
		[VBindable]
		public bool RangeFog { get { return _RangeFog.Value; } set { _RangeFog.SetValue(value); } }
		
		protected override BGroup InputGroups { get { return BGroup.A; } }
		
		public VertexFog(VSite site, string name)
			: base(site, name)
		{
			_RangeFog = new VBoolean(BGroup.A, this, false);
		}
				
		/// <summary>
		/// Writes the base data, version 1 and then RangeFog; Deserialize reads them in the same
		/// order.
		/// </summary>
		protected override void Serialize(ISerializer serializer, StreamingContext context)
		{
			base.Serialize(serializer, context);
			
			serializer.WriteVersion(1);
			
			serializer.Write(_RangeFog);
		}

		protected override void Deserialize(IDeserializer deserializer, StreamingContext context)
		{
			base.Deserialize(deserializer, context);

			deserializer.ReadVersion(1);
			
			_RangeFog = (VBoolean)(deserializer.ReadObject());
		}
		
		/// <summary>
		/// Snapshot read by SetupAbs, so rendering uses the values from the last validation.
		/// </summary>
		System.Drawing.Color color;
		LegacyFogMode mode;
		float start;
		float end;
		float dens;
		bool range;

		/// <summary>
		/// Copies the inputs, including those declared in FogBase, and clamps density to 0..1; for
		/// example, 1.3 becomes 1.
		/// </summary>
		protected override BGroup ValidateComponent2(VRenderer renderer, VDevice device, BGroup groups)
		{
			if ((groups & BGroup.A) != 0)
			{
				this.color = _Color.Value;
				this.mode = (LegacyFogMode)_Mode.Value;
				this.start = _Start.Value;
				this.end = _End.Value;
				this.dens = _Density.Value;
				if (dens < 0.0f) dens = 0.0f;
				else if (dens > 1.0f) dens = 1.0f;
				this.range = _RangeFog.Value;
			}
			return groups;
		}
		
		/// <summary>
		/// Only one saved copy is kept per instance, so each SetupAbs must be matched by its
		/// RestoreAbs before the next SetupAbs, or the earlier saved state is overwritten.
		/// </summary>
		private uint savedColor;
		private float savedNear;
		private float savedFar;
		private float savedDensity;
		private LegacyFogMode savedLegacyMode;
		private LegacyFogEnable savedEnable;

		public override bool SetupAbs(AbsNodeBase absNode, VRenderer renderer, VDevice device, VRenderContext context)
		{
			var f = device.GfxState;
			savedColor = f.Fog.color;
			savedNear = f.Fog.near;
			savedFar = f.Fog.far;
			savedDensity = f.Fog.density;
			savedLegacyMode = f.Fog.legacyMode;
			savedEnable = f.Fog.enable;

			// The device stores fog color as a packed ARGB uint.
			f.Fog.color = (uint)this.color.ToArgb();
			f.Fog.near = this.start;
			f.Fog.far = this.end;
			f.Fog.density = this.dens;
			f.Fog.legacyMode = this.mode;
			f.Fog.enable = this.range ? LegacyFogEnable.Range : LegacyFogEnable.Linear;

			return true;
		}

		/// <summary>
		/// Writes back every fog field that SetupAbs changed.
		/// </summary>
		public override void RestoreAbs(AbsNodeBase absNode, VRenderer renderer, VDevice device, VRenderContext context)
		{
			var f = device.GfxState;
			f.Fog.color = savedColor;
			f.Fog.near = savedNear;
			f.Fog.far = savedFar;
			f.Fog.density = savedDensity;
			f.Fog.legacyMode = savedLegacyMode;
			f.Fog.enable = savedEnable;
		}        
	}
}
