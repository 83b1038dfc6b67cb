/*
 * Reuses the base-colour option to render with lighting turned off. It inherits the colour and
 * opacity members and their serialization, and writes only its own version marker. Setup runs the
 * base Setup, then disables lighting and sets the lighting model to None.
 */
using Zalrafen.Kernel;
using Zalrafen.Kernel.CModel;
using Zalrafen.Kernel.Gfx;
using Zalrafen.Kernel.IO;
using Zalrafen.Kernel.Sys;
using System.Runtime.Serialization;
using Zalrafen.Kernel.Engine;

namespace Zalrafen.Kernel.Nodes.Material
{
	[MetaData]
	public class PgLightingNoLight : PgLightingBaseColor
	{
		#region Static Name & Display Name
		public override string StaticName { get { return DN; } }
		public override string DisplayName { get { return ""; } }
		#endregion

		#region Constructor
		public PgLightingNoLight(IGroupProperty groupProperty, PropertyGroupPreset preset) : base(groupProperty, preset) { }
		#endregion

		#region Create
		protected override void CreateMembers()
		{
			base.CreateMembers();
		}
		#endregion

		#region Serialize
		protected override void Serialize(ISerializer serializer, StreamingContext context)
		{
			base.Serialize(serializer, context);
			// Adds no data after the base fields, only a version marker that Deserialize must
			// consume.
			serializer.WriteVersion(1);
		}

		protected override void Deserialize(IDeserializer deserializer, StreamingContext context)
		{
			base.Deserialize(deserializer, context);
			var version = deserializer.ReadVersion(1);
		}
		#endregion

		#region Setup
		float oldOpacity;
		LightingModel oldModel;
		public override void Setup(VRenderer renderer, VDevice device, VRenderContext context, AbsNodeBase absNode, MaterialContext mtrl)
		{
			float alpha = ((absNode as IAbsAlpha)?.AlphaValue) ?? 1.0f;

			oldOpacity = device.GfxState.MtrlOpacity;
			// The base Setup saves its own copy of opacity and applies colour and opacity before
			// lighting is switched off.
			base.Setup(renderer, device, context, absNode, mtrl);
			device.VRS.RenderOptions.SetupLight(false);
			device.GfxState.MtrlOpacity = opacity;
			oldModel = device.GfxState.LightingModel;
			device.GfxState.LightingModel = LightingModel.None;
		}
		#endregion

		#region Restore
		public override void Restore(VRenderer renderer, VDevice device, VRenderContext context, AbsNodeBase absNode)
		{
			// Undoes SetupLight(false) first, then lets the base restore the material, reversing
			// the Setup order.
			device.VRS.RenderOptions.Restore();
			base.Restore(renderer, device, context, absNode);
			device.GfxState.MtrlOpacity = oldOpacity;
			device.GfxState.LightingModel = oldModel;
		}
		#endregion
	} // Class PgLightingNoLight : PgLightingBaseColor
} // namespace
