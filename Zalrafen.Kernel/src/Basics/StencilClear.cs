/*
 * Clears the stencil buffer to a user-set value when the node is set up for rendering. The value
 * lives in a bindable 32-bit property and is copied into an unsigned field during validation when
 * group A is flagged. SetupAbs passes that cached copy to the engine's viewport clear, and nothing
 * is restored afterwards.
 */
namespace Zalrafen.Basics
{
	using Engine = Zalrafen.Kernel.Engine;

	[Zalrafen.Kernel.MetaData]
	public class StencilClear : Zalrafen.Kernel.CModel.VSingleLinkable
	{
		protected Zalrafen.Kernel.CModel.VInt32 _ClearValue;
		/// <summary>
		/// Unsigned snapshot of ClearValue taken in ValidateComponent2; SetupAbs reads only this
		/// field, so a property change takes effect after the next validation of group A.
		/// </summary>
		uint clearValue;

		protected override Zalrafen.Kernel.CModel.BGroup InputGroups
		{
			get
			{
				return Zalrafen.Kernel.CModel.BGroup.A;
			}
		}

		public StencilClear(Zalrafen.Kernel.CModel.VSite site, string name)
			: base(site, name)
		{
			_ClearValue=new Zalrafen.Kernel.CModel.VInt32(Zalrafen.Kernel.CModel.BGroup.A, this, 0); _ClearValue.Favored=true;
		}

		[Zalrafen.Kernel.CModel.VBindable, Zalrafen.Kernel.CModel.VCategory("ClearValue"), System.ComponentModel.DefaultValue(0)]
		public int ClearValue
		{
			get
			{
				return _ClearValue.Value;
			}
			set
			{
				_ClearValue.SetValue(value);
			}
		}
		protected override void Serialize(Zalrafen.Kernel.IO.ISerializer serializer, System.Runtime.Serialization.StreamingContext context)
		{
			base.Serialize(serializer, context);
			// Deserialize must read the same version and then the single object written here, in
			// this order.
			serializer.WriteVersion(1);
			serializer.Write(_ClearValue);
		}

		protected override void Deserialize(Zalrafen.Kernel.IO.IDeserializer deserializer, System.Runtime.Serialization.StreamingContext context)
		{
			base.Deserialize(deserializer, context);
			deserializer.ReadVersion(1);
			_ClearValue = (Zalrafen.Kernel.CModel.VInt32) deserializer.ReadObject();
		}

		protected override Zalrafen.Kernel.CModel.BGroup ValidateComponent2(Zalrafen.Kernel.Gfx.VRenderer renderer, Zalrafen.Kernel.Gfx.VDevice device, Zalrafen.Kernel.CModel.BGroup groups)
		{
			if((groups & Zalrafen.Kernel.CModel.BGroup.A) != 0)
			{
				// The unchecked cast keeps the bit pattern, so a negative setting such as -1
				// becomes 4294967295, with all bits set.
				clearValue = (uint)ClearValue;
			}

			return groups;
		}

		public override bool SetupAbs(Zalrafen.Kernel.Sys.AbsNodeBase absNode, Zalrafen.Kernel.Gfx.VRenderer renderer, Zalrafen.Kernel.Gfx.VDevice device, Zalrafen.Kernel.Gfx.VRenderContext context)
		{
			// Clears only the stencil target, which is why RestoreAbs has nothing to undo and
			// stays empty.
			Engine.EngineApi.ClearViewport(Engine.TargetFlag.Stencil, 0, 0, clearValue);
			return true;
		}

		public override void RestoreAbs(Zalrafen.Kernel.Sys.AbsNodeBase absNode, Zalrafen.Kernel.Gfx.VRenderer renderer, Zalrafen.Kernel.Gfx.VDevice device, Zalrafen.Kernel.Gfx.VRenderContext context)
		{
		}
	}
}
