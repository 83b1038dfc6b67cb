/*
 * Sets depth-buffer test, write, comparison and bias state for rendering, and can replace itself
 * with an equivalent material node. Six bindable properties hold the settings, and
 * ValidateComponent2 copies them into private state fields when group A is flagged. SetupAbs hands
 * that snapshot to the device's z-function state and RestoreAbs calls its Restore, so the two are
 * used as a pair. AutoResolve checks whether the node can be exchanged for a MaterialV6 with an
 * advanced z-buffer preset and, unless only testing, performs the swap and disposes this node.
 */
namespace Zalrafen.Basics
{
	using Engine = Zalrafen.Kernel.Engine;

	[Zalrafen.Kernel.MetaData]
	public class ZFunction : RenderOptionsBase,
		Zalrafen.Kernel.CModel.IManagedCategories,
		Zalrafen.Kernel.CModel.ILegacyComponentResolvable
	{
		protected Zalrafen.Kernel.CModel.VInt32 _Write;
		protected Zalrafen.Kernel.CModel.VInt32 _Enabled;
		protected Zalrafen.Kernel.CModel.VInt32 _Function;
		protected Zalrafen.Kernel.CModel.VBoolean _Inherit;
		protected Zalrafen.Kernel.CModel.VSingle _Bias;
		protected Zalrafen.Kernel.CModel.VSingle _Slope;

		[System.ComponentModel.Localizable(false)]
		string  Zalrafen.Kernel.CModel.ILegacyComponentResolvable.AutoResolve(bool justTest, out int sort, out int resolvingNodes)
		{
			// Both out values are set before any check, so they are defined on every return path,
			// refusals included.
			sort = 10;
			resolvingNodes = 1;

			// /////////////////////////////////////////////////////////////////////////////
			// Check constraints
			//
			if(!Zalrafen.Kernel.CModel.ResolveHelper.IsType<ZFunction>(this))
				return "Invalid Type";

			// The checks run in order and the first failure returns its message; null is returned
			// only when all pass. Enabled, Write and Function are refused at 0, the constructor
			// default, and Inherit is refused unless it is true.
			if(Zalrafen.Kernel.CModel.ResolveHelper.IsBoundExposedOrEqualsValue(_Enabled, 0))
				return "Property 'Enabled' bound, exposed or set to 'Inherit'";

			if(Zalrafen.Kernel.CModel.ResolveHelper.IsBoundExposedOrEqualsValue(_Write, 0))
				return "Property 'Write' bound, exposed or set to 'Inherit'";

			if(Zalrafen.Kernel.CModel.ResolveHelper.IsBoundExposedOrEqualsValue(_Function, 0))
				return "Property 'Function' bound, exposed or set to 'Inherit'";

			if(Zalrafen.Kernel.CModel.ResolveHelper.IsBoundExposedOrNotDefault(_Inherit, true))
				return "Property 'Inherit' bound, exposed or set to 'False'";

			// Bias and Slope are refused only when bound or exposed, never for a particular value.
			if(Zalrafen.Kernel.CModel.ResolveHelper.IsBoundOrExposed(_Bias))
				return "Property 'Bias' bound or exposed";

			if(Zalrafen.Kernel.CModel.ResolveHelper.IsBoundOrExposed(_Slope))
				return "Property 'Slope' bound or exposed";

			Zalrafen.Kernel.CModel.VBinding[] oldBindings;
			Zalrafen.Kernel.CModel.VBinding[] newBindings;

			// Bindings
			if(Zalrafen.Kernel.CModel.ResolveHelper.IsAnyBound(this, null, out oldBindings, out newBindings, "Blocked", "Inactive", "Enabled", "Write", "Function", "Inherit", "Bias", "Slope"))
				return "Properties or methods are bound";

			// /////////////////////////////////////////////////////////////////////////////
			// Exchange
			//
			if(!justTest)
			{
				// Only reached when every check passed and justTest is false; the replacement
				// takes this node's Site and Name.
				Zalrafen.Kernel.Nodes.Material.MaterialV6 mat = new Zalrafen.Kernel.Nodes.Material.MaterialV6(Site, Name);
				Zalrafen.Kernel.Nodes.Material.PgMaterialDefinition g = (mat.MaterialDefinition
																		as Zalrafen.Kernel.Nodes.Material.PgMaterialDefinition);

				// Selects the advanced z-buffer preset on the new material's definition; its Test
				// and Write properties are set directly below.
				Zalrafen.Kernel.Nodes.Material.PgZBufferAdvanced zb = g.ZBuffer.SelectPreset<Zalrafen.Kernel.Nodes.Material.PgZBufferAdvanced>();

				// Helpers
				Zalrafen.Kernel.CModel.ResolveHelper.ReBind(mat, "Inactive", this, "Inactive", oldBindings);
				Zalrafen.Kernel.CModel.ResolveHelper.ReBind(mat, "Blocked", this, "Blocked", oldBindings);

				string m = "MaterialZBuffer";
				// Each old binding moves to the material property named by prefixing
				// MaterialZBuffer, so Enabled maps to MaterialZBufferTest and Bias to
				// MaterialZBufferBias.
				Zalrafen.Kernel.CModel.ResolveHelper.ReBind(mat, m + "Test", this, "Enabled", oldBindings);
				Zalrafen.Kernel.CModel.ResolveHelper.ReBind(mat, m + "Write", this, "Write", oldBindings);
				// Test and Write are booleans, and the YesNo values copied above would turn No into true.
				zb.Test.SetValue(Enabled == Zalrafen.Kernel.YesNo.Yes);
				zb.Write.SetValue(Write == Zalrafen.Kernel.YesNo.Yes);
				Zalrafen.Kernel.CModel.ResolveHelper.ReBind(mat, m + "Function", this, "Function", oldBindings);
				Zalrafen.Kernel.CModel.ResolveHelper.ReBind(mat, m + "Bias", this, "Bias", oldBindings);
				Zalrafen.Kernel.CModel.ResolveHelper.ReBind(mat, m + "Slope", this, "Slope", oldBindings);

				// The exchange, and the Enabled and Write reads above, must come before Dispose
				// because they use this node's properties.
				Zalrafen.Kernel.CModel.ResolveHelper.ExchangeLinkable(this, mat);
				Dispose();
			}

			return null;
		}

		public ZFunction(Zalrafen.Kernel.CModel.VSite site, string name)
			: base(site, name)
		{
			_Enabled = new Zalrafen.Kernel.CModel.VInt32(Zalrafen.Kernel.CModel.BGroup.A, this, 0);
			_Write = new Zalrafen.Kernel.CModel.VInt32(Zalrafen.Kernel.CModel.BGroup.A, this, 0);
			_Function = new Zalrafen.Kernel.CModel.VInt32(Zalrafen.Kernel.CModel.BGroup.A, this, 0);
			_Inherit = new Zalrafen.Kernel.CModel.VBoolean(Zalrafen.Kernel.CModel.BGroup.A, this, true);
			_Bias = new Zalrafen.Kernel.CModel.VSingle(Zalrafen.Kernel.CModel.BGroup.A, this, 0);
			_Slope = new Zalrafen.Kernel.CModel.VSingle(Zalrafen.Kernel.CModel.BGroup.A, this, 0);

			_Enabled.Favored = true;
			_Write.Favored = true;
			_Function.Favored = true;
		}

		[Zalrafen.Kernel.CModel.VBindable, Zalrafen.Kernel.CModel.VCategory("Z-Write"), 
			System.ComponentModel.DefaultValue(Zalrafen.Kernel.YesNo.Inherit)]
		public Zalrafen.Kernel.YesNo Write
		{
			get
			{
				return (Zalrafen.Kernel.YesNo) _Write.Value;
			}
			set
			{
				_Write.SetValue((int)value);
			}
		}

		[Zalrafen.Kernel.CModel.VBindable, Zalrafen.Kernel.CModel.VCategory("Z-Test"), 
			System.ComponentModel.DefaultValue(Zalrafen.Kernel.YesNo.Inherit)]
		public Zalrafen.Kernel.YesNo Enabled
		{
			get
			{
				return (Zalrafen.Kernel.YesNo) _Enabled.Value;
			}
			set
			{
				_Enabled.SetValue((int) value);
			}
		}

		[Zalrafen.Kernel.CModel.VBindable, Zalrafen.Kernel.CModel.VCategory("Z-Test"),
			System.ComponentModel.DefaultValue(Engine.CompareFunc.Inherit)]
		public Engine.CompareFunc Function
		{
			get
			{
				// The int is cut to its low byte before the enum cast, so a stored 258 reads back
				// as the value 2; the setter stores the enum's int value unchanged.
				return (Engine.CompareFunc) (byte) _Function.Value;
			}
			set
			{
				_Function.SetValue((int) value);
			}
		}

		[Zalrafen.Kernel.CModel.VBindable, Zalrafen.Kernel.CModel.VCategory("Z-Bias"), 
			System.ComponentModel.DefaultValue(true),
			Zalrafen.Kernel.CModel.Sort(1)]
		public bool Inherit
		{
			get
			{
				return _Inherit.Value;
			}
			set
			{
				_Inherit.SetValue(value);
			}
		}

		[Zalrafen.Kernel.CModel.VBindable, Zalrafen.Kernel.CModel.VCategory("Z-Bias"), 
			System.ComponentModel.DefaultValue(0f),
			Zalrafen.Kernel.CModel.MinMax(0f, 16f),
			Zalrafen.Kernel.CModel.Sort(2)]
		public float Bias
		{
			get
			{
				return _Bias.Value;
			}
			set
			{
				_Bias.SetValue(value);
			}
		}

		[Zalrafen.Kernel.CModel.VBindable, Zalrafen.Kernel.CModel.VCategory("Z-Bias"), 
			System.ComponentModel.DefaultValue(0f),
			Zalrafen.Kernel.CModel.MinMax(-16f, 16f),
			Zalrafen.Kernel.CModel.Sort(3)]
		public float Slope
		{
			get
			{
				return _Slope.Value;
			}
			set
			{
				_Slope.SetValue(value);
			}
		}
		protected override void Serialize(Zalrafen.Kernel.IO.ISerializer serializer, System.Runtime.Serialization.StreamingContext context)
		{
			base.Serialize(serializer, context);
			// Enabled is written before Write, the reverse of the field declarations; Deserialize
			// reads in this same order, and the two methods must change together.
			serializer.WriteVersion(1);
			serializer.Write(_Enabled);
			serializer.Write(_Write);
			serializer.Write(_Function);
			serializer.Write(_Inherit);
			serializer.Write(_Bias);
			serializer.Write(_Slope);
		}

		protected override void Deserialize(Zalrafen.Kernel.IO.IDeserializer deserializer, System.Runtime.Serialization.StreamingContext context)
		{
			base.Deserialize(deserializer, context);
			deserializer.ReadVersion(1);
			_Enabled = (Zalrafen.Kernel.CModel.VInt32) deserializer.ReadObject();
			_Write = (Zalrafen.Kernel.CModel.VInt32) deserializer.ReadObject();
			_Function = (Zalrafen.Kernel.CModel.VInt32) deserializer.ReadObject();
			_Inherit = (Zalrafen.Kernel.CModel.VBoolean) deserializer.ReadObject();
			_Bias = (Zalrafen.Kernel.CModel.VSingle) deserializer.ReadObject();
			_Slope = (Zalrafen.Kernel.CModel.VSingle) deserializer.ReadObject();
		}

		/// <summary>
		/// Snapshot filled by ValidateComponent2; SetupAbs reads only these fields, so property
		/// changes reach the device after the next group A validation.
		/// </summary>
		Zalrafen.Kernel.YesNo state_enable;
		Zalrafen.Kernel.YesNo state_write;
		Engine.CompareFunc state_function;
		bool state_inherit;
		float state_bias;
		float state_slope;

		protected override Zalrafen.Kernel.CModel.BGroup ValidateComponent2(Zalrafen.Kernel.Gfx.VRenderer renderer, Zalrafen.Kernel.Gfx.VDevice device, Zalrafen.Kernel.CModel.BGroup groups)
		{
			// All six properties were created in group A, so that flag alone triggers the refresh;
			// the groups are returned unchanged either way.
			if((groups & Zalrafen.Kernel.CModel.BGroup.A) != 0)
			{
				// Copy values from properties for access from render thread
				state_enable = (Zalrafen.Kernel.YesNo)_Enabled.Value;
				state_write = (Zalrafen.Kernel.YesNo)_Write.Value;
				// Same low-byte truncation as the Function getter.
				state_function = (Engine.CompareFunc)(byte)_Function.Value;
				state_inherit = _Inherit.Value;
				state_bias = _Bias.Value;
				state_slope = _Slope.Value;
			}

			return groups;
		}

		public override bool SetupAbs(Zalrafen.Kernel.Sys.AbsNodeBase absNode, Zalrafen.Kernel.Gfx.VRenderer renderer, Zalrafen.Kernel.Gfx.VDevice device, Zalrafen.Kernel.Gfx.VRenderContext context)
		{
			// Returns true on every call after pushing the snapshot; RestoreAbs undoes it through
			// the same device state object.
			device.VRS.ZFunction.Setup(state_enable, state_write, state_function, state_inherit, state_bias, state_slope);
			return true;
		}

		public override void RestoreAbs(Zalrafen.Kernel.Sys.AbsNodeBase absNode, Zalrafen.Kernel.Gfx.VRenderer renderer, Zalrafen.Kernel.Gfx.VDevice device, Zalrafen.Kernel.Gfx.VRenderContext context)
		{
			device.VRS.ZFunction.Restore();
		}

		public bool CanSort
		{
			get
			{
				return true;
			}
		}

		public string[] GetDefaultCollapsed()
		{
			return null;
		}

		/// <summary>
		/// Z-Test is listed before Z-Write even though the Write property is declared first; the
		/// same static array is returned on every call.
		/// </summary>
		[System.ComponentModel.Localizable(false)]
		static string[] SORTED = new string[] 
		{
			"Z-Test", 
			"Z-Write", 
			"Z-Bias",
			"State",
		};

		public string[] GetSortedCats()
		{
			return SORTED;
		}
	}
}
