/*
 * Describes an alpha-blending render state that can be placed in a scene and edited in the
 * designer, with each setting stored as a value in input group A. When group A is flagged,
 * ValidateComponent2 copies those values into private cached fields. SetupAbs later hands that
 * cached copy to the device's alpha-blending state, and RestoreAbs undoes it. Serialize and
 * Deserialize persist the same values in a fixed order under version 2. Through AutoResolve, the
 * component can also replace itself with a MaterialV6 whose advanced alpha-blending preset takes
 * over its bindings.
 */
using System;
using System.Drawing;
using System.Windows.Forms;
using System.ComponentModel;

using Zalrafen.Kernel;
using Zalrafen.Kernel.CModel;
using Zalrafen.Kernel.Sys;
using Zalrafen.Kernel.IO;
using System.Runtime.Serialization;
using Zalrafen.Kernel.Gfx;
using Zalrafen.Kernel.Engine;

namespace Zalrafen.Basics
{
    [MetaData]
	public class AlphaBlending : RenderOptionsBase, IManagedCategories, ILegacyComponentResolvable
    {
		/// <summary>
		/// Each setting lives in a VInt32 that holds the integer value of its enum, and the public
		/// properties cast it back on read.
		/// </summary>
		protected VInt32 _Enabled;
		private VColor _BlendFactor;
		protected VInt32 _ColorSource;
		protected VInt32 _ColorDestination;
		protected VInt32 _ColorOperation;
		protected VInt32 _SeparateAlphaBlend;
		protected VInt32 _AlphaSource;
		protected VInt32 _AlphaDestination;
		protected VInt32 _AlphaOperation;

		/// <summary>
		/// Snapshot taken by ValidateComponent2 and read by SetupAbs, so rendering uses the values
		/// from the last validation of group A rather than reading the value objects directly.
		/// </summary>
		private YesNo en;
		private YesNo sa;
		private BlendArgument cS; private BlendArgument cD; private BlendOperation cO;
		private BlendArgument aS; private BlendArgument aD; private BlendOperation aO;
		private int bf;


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
			// Each check below returns the message of the first condition that blocks conversion.
			// Null is returned only when all of them pass, and only then, with justTest false, is
			// the component replaced.
			sort = 10;
			resolvingNodes = 1;

			if (!ResolveHelper.IsType<AlphaBlending>(this))
				return "Invalid Type";

			if (ResolveHelper.IsBoundExposedOrNotDefault(_Enabled, 1))
				return "Property 'Enabled' bound, exposed or not set to yes";

			if (ResolveHelper.IsBoundExposedOrNotDefault(_SeparateAlphaBlend, 1))
				return "Property 'SeparateAlphaBlend' bound, exposed or not set to yes";
				
			// A value of 0, which the messages call 'Inherit', cannot be carried over, so each
			// blend argument and operation must be set explicitly.
			if (ResolveHelper.IsBoundExposedOrEqualsValue(_ColorSource, 0))
				return "Property 'ColorSource' bound, exposed or set to 'Inherit'";


			if (ResolveHelper.IsBoundExposedOrEqualsValue(_ColorDestination, 0))
				return "Property 'ColorDestination' bound, exposed or set to 'Inherit'";


			if (ResolveHelper.IsBoundExposedOrEqualsValue(_ColorOperation, 0))
				return "Property 'ColorOperation' bound, exposed or set to 'Inherit'";


			if (ResolveHelper.IsBoundExposedOrEqualsValue(_AlphaSource, 0))
				return "Property 'AlphaSource' bound, exposed or set to 'Inherit'";


			if (ResolveHelper.IsBoundExposedOrEqualsValue(_AlphaDestination, 0))
				return "Property 'AlphaDestination' bound, exposed or set to 'Inherit'";


			if (ResolveHelper.IsBoundExposedOrEqualsValue(_AlphaOperation, 0))
				return "Property 'AlphaOperation' bound, exposed or set to 'Inherit'";


			VBinding[] f, om;
            // f receives the bindings found on the listed members and is passed to each ReBind
            // call below, so those bindings move onto the new material.
            if (ResolveHelper.IsAnyBound(this, null, out f, out om, "Blocked", "Inactive", "ColorSource", "ColorDestination", "ColorOperation", "AlphaSource", "AlphaDestination", "AlphaOperation", "BlendFactor"))
				return "Properties or methods are bound";


			if (!justTest)
			{
				// The material gets the same site and name so that ExchangeLinkable can put it in
				// this component's place.
				var m = new Zalrafen.Kernel.Nodes.Material.MaterialV6(Site, Name);
			    var md = (m.MaterialDefinition as Zalrafen.Kernel.Nodes.Material.PgMaterialDefinition);

                var f2 = md.AlphaBlending.SelectPreset<Zalrafen.Kernel.Nodes.Material.PgAlphaBlendingAdvanced>();

				ResolveHelper.ReBind(m, "Inactive", this, "Inactive", f);
				ResolveHelper.ReBind(m, "Blocked", this, "Blocked", f);

				// Material members carry this prefix, e.g. ColorSource maps to
				// MaterialAlphaBlendingColorSource.
				string p = "MaterialAlphaBlending";
				ResolveHelper.ReBind(m, p + "ColorSource", this, "ColorSource", f);
				ResolveHelper.ReBind(m, p + "ColorDestination", this, "ColorDestination", f);

				ResolveHelper.ReBind(m, p + "ColorOperation", this, "ColorOperation", f);
				ResolveHelper.ReBind(m, p + "AlphaSource", this, "AlphaSource", f);
				ResolveHelper.ReBind(m, p + "AlphaDestination", this, "AlphaDestination", f);

				ResolveHelper.ReBind(m, p + "AlphaOperation", this, "AlphaOperation", f);
				ResolveHelper.ReBind(m, p + "BlendFactor", this, "BlendFactor", f);
				ResolveHelper.ExchangeLinkable(this, m);
				// Runs after the rebinding and link exchange, which still take this component as
				// their source.
				Dispose();
			}

			return null;
		}



		/// <summary>
		/// All values are created in group A, the only group this component declares as input.
		/// </summary>
		protected override BGroup InputGroups { get { return BGroup.A; } }

		public AlphaBlending(VSite site, string name) 
            : base(site, name)
		{
			// Every integer setting starts at 0, which the AutoResolve messages treat as
			// 'Inherit', while the blend factor starts as opaque white.
			_Enabled = new VInt32(BGroup.A, this, 0);
			_BlendFactor = new VColor(BGroup.A, this, Color.White);
			_ColorSource = new VInt32(BGroup.A, this, 0);
			_ColorDestination = new VInt32(BGroup.A, this, 0);
			_ColorOperation = new VInt32(BGroup.A, this, 0);
			_SeparateAlphaBlend = new VInt32(BGroup.A, this, 0);
			_AlphaSource = new VInt32(BGroup.A, this, 0);
			_AlphaDestination = new VInt32(BGroup.A, this, 0);
			_AlphaOperation = new VInt32(BGroup.A, this, 0);

			// BlendFactor and SeparateAlphaBlend are the values left without the Favored flag.
			_Enabled.Favored = true;
			_ColorSource.Favored = true;
			_ColorDestination.Favored = true;
			_ColorOperation.Favored = true;
			_AlphaSource.Favored = true;
			_AlphaDestination.Favored = true;
			_AlphaOperation.Favored = true;
		}




		#region --- Public Stuff ---

		/// <summary>Enables or Disables the alpha blend, or lets [Inherit] from another render options.</summary>
		[VBindable]
		[VCategory("General")]
		
		[DefaultValue(YesNo.Inherit)]
		[Sort(1, 0)]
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

		/// <summary>Gets or sets the blend factor. This is used if [ColorSource] or [ColorDestination] are set to [BlendFactor].</summary>
		[VBindable]
		[VCategory("General")]
		[WithAlpha(true)]
		[DefaultValue(typeof(Color), "White")]
		[Visual(VisualFlag.RepaintAll)]
		public Color BlendFactor
		{
			get { return _BlendFactor.Value; }
			set { _BlendFactor.SetValue(value); }
		}

		/// <summary>Gets or sets the method of combining the colors.</summary>
		[VBindable]
		[VCategory("Color")]
		
		[DefaultValue(BlendArgument5.Inherit)]
		[Sort(1, 0)]
		public BlendArgument5 ColorSource
		{
			get
			{
				return (BlendArgument5)_ColorSource.Value;
			}

			set
			{
				_ColorSource.SetValue((int)value);
			}
		}

		/// <summary>Gets or sets the method of combining the colors.</summary>
		[VBindable]
		[VCategory("Color")]
		
		[DefaultValue(BlendArgument5.Inherit)]
		[Sort(2, 0)]
		public BlendArgument5 ColorDestination
		{
			get
			{
				return (BlendArgument5)_ColorDestination.Value;
			}

			set
			{
				_ColorDestination.SetValue((int)value);
			}
		}

		/// <summary>Gets or sets the mathematical operation used when combining the alpha colors.</summary>
		[VBindable]
		[VCategory("Color")]
		
		[DefaultValue(BlendOperation5.Inherit)]
		[Sort(3, 0)]
		public BlendOperation5 ColorOperation
		{
			get
			{
				return (BlendOperation5)_ColorOperation.Value;
			}

			set
			{
				_ColorOperation.SetValue((int)value);
			}
		}

		/// <summary>Enables or disables whether alpha should be blended separately from RGB channels</summary>
		[VBindable]
		[VCategory("Alpha")]
		
		[DefaultValue(YesNo.Inherit)]
		[Sort(1, 0)]
		public YesNo SeparateAlphaBlend
		{
			get
			{
				return (YesNo)_SeparateAlphaBlend.Value;
			}

			set
			{
				_SeparateAlphaBlend.SetValue((int)value);
			}
		}

		/// <summary>Gets or sets the method of combining the alpha.</summary>
		[VBindable]
		[VCategory("Alpha")]
		
		[DefaultValue(BlendArgument5.Inherit)]
		[Sort(2, 0)]
		public BlendArgument5 AlphaSource
		{
			get
			{
				return (BlendArgument5)_AlphaSource.Value;
			}

			set
			{
				_AlphaSource.SetValue((int)value);
			}
		}

		/// <summary>Gets or sets the method of combining the alpha.</summary>
		[VBindable]
		[VCategory("Alpha")]
		
		[DefaultValue(BlendArgument5.Inherit)]
		[Sort(3, 0)]
		public BlendArgument5 AlphaDestination
		{
			get
			{
				return (BlendArgument5)_AlphaDestination.Value;
			}

			set
			{
				_AlphaDestination.SetValue((int)value);
			}
		}

		/// <summary>Gets or sets the mathematical operation used when combining the alpha colors.</summary>
		[VBindable]
		[VCategory("Alpha")]
		
		[DefaultValue(BlendOperation5.Inherit)]
		[Sort(4, 0)]
		public BlendOperation5 AlphaOperation
		{
			get
			{
				return (BlendOperation5)_AlphaOperation.Value;
			}

			set
			{
				_AlphaOperation.SetValue((int)value);
			}
		}

		#endregion

		#region --- Load/Save ---

		protected override void Serialize(ISerializer serializer, StreamingContext context)
		{
			base.Serialize(serializer, context);

			// Deserialize reads these values in exactly this order under the same version number.
			// This order puts SeparateAlphaBlend and BlendFactor last, unlike the field
			// declarations, so both methods must change together.
			serializer.WriteVersion(2);
			serializer.Write(_Enabled);
			serializer.Write(_ColorSource);
			serializer.Write(_ColorDestination);
			serializer.Write(_ColorOperation);
			serializer.Write(_AlphaSource);
			serializer.Write(_AlphaDestination);
			serializer.Write(_AlphaOperation);
			serializer.Write(_SeparateAlphaBlend);
			serializer.Write(_BlendFactor);
		}

		protected override void Deserialize(IDeserializer deserializer, StreamingContext context)
		{
			base.Deserialize(deserializer, context);

			deserializer.ReadVersion(2);
			// Replaces the value objects the constructor created with the stored ones.
			_Enabled = (VInt32)deserializer.ReadObject();
			_ColorSource = (VInt32)deserializer.ReadObject();
			_ColorDestination = (VInt32)deserializer.ReadObject();
			_ColorOperation = (VInt32)deserializer.ReadObject();
			_AlphaSource = (VInt32)deserializer.ReadObject();
			_AlphaDestination = (VInt32)deserializer.ReadObject();
			_AlphaOperation = (VInt32)deserializer.ReadObject();
			_SeparateAlphaBlend = (VInt32)deserializer.ReadObject();
			_BlendFactor = (VColor)deserializer.ReadObject();
		}
		#endregion

		#region --- Update ---


		/// <summary>
		/// Turns a color-based blend argument into its alpha counterpart for use on the alpha
		/// channel, e.g. InvDestColor becomes InvDestAlpha. Any other argument passes through
		/// unchanged.
		/// </summary>
		internal static BlendArgument AlphaFix(BlendArgument b)
		{
			switch (b)
			{
				case BlendArgument.SrcColor: return BlendArgument.SrcAlpha;
				case BlendArgument.InvSrcColor: return BlendArgument.InvSrcAlpha;
				case BlendArgument.DestColor: return BlendArgument.DestAlpha;
				case BlendArgument.InvDestColor: return BlendArgument.InvDestAlpha;
			}

			return b;
		}

		protected override BGroup ValidateComponent2(VRenderer renderer, VDevice device, BGroup groups)
		{
			// Refreshes the snapshot only when group A is among the flagged groups; the incoming
			// groups are returned unchanged either way.
			if ((groups & BGroup.A) != 0)
			{
				en = (YesNo)_Enabled.Value;
				sa = (YesNo)_SeparateAlphaBlend.Value;
				// The stored integer is cast straight to BlendArgument and BlendOperation, while
				// the properties expose it as BlendArgument5 and BlendOperation5, so the numbering
				// of each pair has to agree.
				cS = (BlendArgument)_ColorSource.Value;
				cD = (BlendArgument)_ColorDestination.Value;
				cO = (BlendOperation)_ColorOperation.Value;

				// Only the alpha arguments go through AlphaFix, so a color argument chosen for
				// AlphaSource or AlphaDestination is applied in its alpha form.
				aS = AlphaFix((BlendArgument)_AlphaSource.Value);
				aD = AlphaFix((BlendArgument)_AlphaDestination.Value);
				aO = (BlendOperation)_AlphaOperation.Value;
				// Packed 32-bit ARGB; White gives 0xFFFFFFFF, which is -1 as an int.
				bf = _BlendFactor.Value.ToArgb();
			}

			return groups;
		}

		#endregion

        #region --- Render ---

        public override bool SetupAbs(AbsNodeBase absNode, VRenderer renderer, VDevice device, VRenderContext context)
        {
			// Sends the cached snapshot as it is, so changes made after the last group A
			// validation are not seen here. RestoreAbs is the matching call.
			device.VRS.AlphaBlending.Setup(en, sa,
                cS, cD, cO,
                aS, aD, aO, bf);
			return true;
        }

        public override void RestoreAbs(AbsNodeBase absNode, VRenderer renderer, VDevice device, VRenderContext context)
        {
			device.VRS.AlphaBlending.Restore();
        }

        #endregion

		#region IManagedCategories Members

		public bool CanSort { get { return true; } }

		public string[] GetDefaultCollapsed() { return null; }

		public string[] GetSortedCats() { return SORTED; }

		/// <summary>
		/// Category order returned by GetSortedCats, which CanSort being true lets apply.
		/// </summary>
		[Localizable(false)]
		static string[] SORTED = new string[] { "General", "Color", "Alpha", "State" };

		#endregion
    }
}
