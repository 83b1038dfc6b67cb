/*
 * Describes an alpha-test render state made of four values kept in input group A: Enabled, the
 * comparison Function, whether the reference alpha is inherited, and a local reference value.
 * ValidateComponent2 copies them into cached fields and clamps the reference to 0–255. SetupAbs
 * passes that snapshot to the device's alpha-function state, and RestoreAbs undoes it. The values
 * are persisted under version 1 in a fixed order, and AutoResolve can swap the component for a
 * MaterialV6 with the advanced alpha-testing preset.
 */
using System;
using System.ComponentModel;

using Zalrafen.Kernel;
using Zalrafen.Kernel.CModel;
using Zalrafen.Kernel.Sys;
using Zalrafen.Kernel.Engine;
using Zalrafen.Kernel.Gfx;

using Zalrafen.Kernel.IO;
using System.Runtime.Serialization;

namespace Zalrafen.Basics
{
    [MetaData]
	public class AlphaFunction : RenderOptionsBase, ILegacyComponentResolvable
    {
		protected VInt32 _Enabled;
		protected VInt32 _Function;
		protected VBoolean _RefInherit;
		protected VInt32 _RefAlpha;

		/// <summary>
		/// Snapshot filled by ValidateComponent2 and read only by SetupAbs.
		/// </summary>
		private YesNo state_enable;
		private CompareFunc state_compare;
		private bool state_refinherit;
		private int state_refalpha;


		/// <summary>
		/// Called by the designer to resolve this component.
		/// </summary>
		/// <param name="justTest"><c>true</c> if this is only a test.</param>
		/// <param name="sort">The sort number.</param>
		/// <param name="resolvingNodes">The number of nodes that have to be resolved.</param>
		/// <returns>An error message or <c>null</c> if successfull or it was just a test.</returns>
		[Localizable(false)]
		string ILegacyComponentResolvable.AutoResolve(bool justTest, out int sort, out int resolvingNodes)
		{
			// Checks run in order, and the first blocking one returns its message. RefAlpha may
			// hold any value but must not be bound or exposed.
			sort = 10;
			resolvingNodes = 1;

			if (!ResolveHelper.IsType<AlphaFunction>(this))
				return "Invalid Type";

			if (ResolveHelper.IsBoundExposedOrNotDefault(_Enabled, 1))
				return "Property 'Enabled' bound, exposed or not set to 'Yes'";

            if (ResolveHelper.IsBoundExposedOrEqualsValue(_Function, 0))
                return "Property 'Function' bound, exposed or set to 'Inherit'";

			// RefInherit starts true in the constructor, so it must have been switched to false
			// for conversion to go ahead.
			if (ResolveHelper.IsBoundExposedOrNotDefault(_RefInherit, false))
				return "Property 'RefInherit' bound, exposed or not set to 'False'";

			if (ResolveHelper.IsBoundOrExposed(_RefAlpha))
				return "Property 'RefAlpha' bound or exposed";

			VBinding[] f, om;
			if (ResolveHelper.IsAnyBound(this, null, out f, out om, "Blocked", "Inactive", "Function", "RefAlpha"))
				return "Properties or methods are bound";
				

			if (!justTest)
			{
				// The material gets the same site and name so that ExchangeLinkable can swap it in
				// before this component is disposed, and the bindings collected in f move across
				// under prefixed member names.
				var m = new Zalrafen.Kernel.Nodes.Material.MaterialV6(Site, Name);
			    var md = (m.MaterialDefinition as Zalrafen.Kernel.Nodes.Material.PgMaterialDefinition);

                var f2 = md.AlphaTesting.SelectPreset<Zalrafen.Kernel.Nodes.Material.PgAlphaTestingAdvanced>();

				ResolveHelper.ReBind(m, "Inactive", this, "Inactive", f);
				ResolveHelper.ReBind(m, "Blocked", this, "Blocked", f);

				string p = "MaterialZBuffer";

                ResolveHelper.ReBind(m, p + "Function", this, "Function", f);
                ResolveHelper.ReBind(m, p + "RefAlpha", this, "RefAlpha", f);

				ResolveHelper.ExchangeLinkable(this, m);
				Dispose();
			}

			return null;
		}



		public AlphaFunction(VSite site, string name) 
            : base(site, name)
		{
			_Enabled = new VInt32(BGroup.A, this, 0);
            _Function = new VInt32(BGroup.A, this, 0);
			// Only RefInherit starts non-zero, as true. The others start at 0, which the resolve
			// messages call 'Inherit' for Function.
			_RefInherit = new VBoolean(BGroup.A, this, true);
			_RefAlpha = new VInt32(BGroup.A, this, 0);

			_Enabled.Favored = true;
			_Function.Favored = true;
			_RefInherit.Favored = true;
			_RefAlpha.Favored = true;
		}




		#region --- Public Stuff ---

		/// <summary>Enables or Disables the alpha test, or lets [Inherit] from another render options.</summary>
		[VBindable]
		[VCategory("Alpha Test")]
		
		[DefaultValue(YesNo.Inherit)]
		public YesNo Enabled
		{
			get
			{
				return (YesNo)_Enabled.Value;
			}

			set
			{
				_Enabled.SetValue((int)value);
			}
		}

        /// <summary>Describes the comparison function that is used for the alpha test, or lets [Inherit] from another render options.</summary>
        [VBindable]
        [VCategory("Alpha Test")]
        
        [DefaultValue(CompareFunc.Inherit)]
        public CompareFunc Function
        {
            get
            {
                return (CompareFunc)_Function.Value;
            }

            set
            {
                _Function.SetValue((int)value);
            }
        }

        /// <summary>Tells wether the reference alpha value to check with should be inherited from a lower layer or set locally.</summary>
        [VBindable]
        [VCategory("Alpha Test")]
        [DefaultValue(true)]
        public bool RefInherit
        {
            get
            {
                return _RefInherit.Value;
            }
            set
            {
                _RefInherit.SetValue(value);
            }
        }

        /// <summary>Gets or sets the alpha value that is tested against the result of the comparison function.</summary>
        [VBindable]
        [VCategory("Alpha Test")]
        [DefaultValue(0)]
        [MinMax(0, 255)]
        public int RefAlpha
        {
            get
            {
                return _RefAlpha.Value;
            }
            set
            {
                _RefAlpha.SetValue(value);
            }
        }

        #endregion

		#region --- Load/Save ---

		protected override void Serialize(ISerializer serializer, StreamingContext context)
		{
			base.Serialize(serializer, context);

			// Deserialize must read these four values in the same order under version 1.
			serializer.WriteVersion(1);
			serializer.Write(_Enabled);
			serializer.Write(_Function);
			serializer.Write(_RefInherit);
			serializer.Write(_RefAlpha);
		}

		protected override void Deserialize(IDeserializer deserializer, StreamingContext context)
		{
			base.Deserialize(deserializer, context);

			deserializer.ReadVersion(1);
			_Enabled = (VInt32)deserializer.ReadObject();
			_Function = (VInt32)deserializer.ReadObject();
			_RefInherit = (VBoolean)deserializer.ReadObject();
			_RefAlpha = (VInt32)deserializer.ReadObject();
		}
		#endregion

		#region --- Update ---

		protected override BGroup ValidateComponent2(VRenderer renderer, VDevice device, BGroup groups)
		{
			if ((groups & BGroup.A) != 0)
			{
				state_enable = (YesNo)_Enabled.Value;
				state_compare = (CompareFunc)_Function.Value;
				state_refinherit = _RefInherit.Value;
				// The property's MinMax is not relied on here: the clamp below stores 300 as 255
				// and -5 as 0 before the value reaches the device.
				state_refalpha = _RefAlpha.Value;

                //Clamps refalpha
				if (state_refalpha < 0)
					state_refalpha = 0;
                else if (state_refalpha > 255)
					state_refalpha = 255;
			}
			return groups;
		}

		#endregion

        #region --- Render ---

        public override bool SetupAbs(AbsNodeBase absNode, VRenderer renderer, VDevice device, VRenderContext context)
        {
			// Sends the snapshot from the last group A validation, with the reference alpha
			// already within 0–255. RestoreAbs is the matching call.
			device.VRS.AlphaFunction.Setup(state_enable, state_compare, state_refinherit, state_refalpha);
			return true;
        }

        public override void RestoreAbs(AbsNodeBase absNode, VRenderer renderer, VDevice device, VRenderContext context)
        {
			device.VRS.AlphaFunction.Restore();
        }

        #endregion
    }
}
