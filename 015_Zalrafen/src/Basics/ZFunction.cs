/*
 * Exposes depth-buffer testing, depth writing and depth bias as a render option node. The enable,
 * write and comparison settings are stored as integers so they can also hold an extension value
 * obtained from EnumEx, while bias uses a flag plus two floats. ValidateComponent2 copies the
 * property values into cached state fields when the Setup group is validated. SetupAbs hands that
 * cached state to the device's ZFunction state, and RestoreAbs calls its Restore afterwards.
 * Serialize and Deserialize persist the six properties after the base state in a fixed order.
 */
using Zalrafen.Kernel;
using Zalrafen.Kernel.CModel;
using Zalrafen.Kernel.Gfx;
using Zalrafen.Kernel.IO;
using Zalrafen.Kernel.Math;
using Microsoft.DirectX;
using Microsoft.DirectX.Direct3D;
using Zalrafen.Kernel.Sys;
using System.Runtime.Serialization;
using Zalrafen.Design;
using System.ComponentModel;

namespace Zalrafen.Basics
{
	[VToolBoxItem     ("Z-Testing", "", "Icons.ZTesting.png", "Zalrafen.Nodes.Design")]
	[ClassIcon        ("Icons.ZTesting.png", "Zalrafen.Nodes.Design")]
	[Category         ("Render Options")]
	[EditorBrowsable(EditorBrowsableState.Never)]
	public class ZFunction : RenderOptionsBase, IManagedCategories
	{
		/// <summary>
		/// Extension values of YesNo and Compare obtained from EnumEx; they become the initial
		/// values of the three VInt32 properties below.
		/// </summary>
		static readonly YesNo InheritYesNo = (YesNo)EnumEx.GetExtension(typeof(YesNo));
		static readonly Compare InheritCompare = (Compare)EnumEx.GetExtension(typeof(Compare));

		protected VInt32	_Write;
		protected VInt32	_Enabled;
		protected VInt32	_Function;
		protected VBoolean	_Inherit;
		protected VSingle	_Bias;
		protected VSingle	_Slope;

		/// <summary>
		/// Snapshot of the properties taken in ValidateComponent2. SetupAbs reads only these
		/// fields, so property changes reach the device only after the next Setup validation.
		/// </summary>
		YesNo   state_enable;
		YesNo   state_write;
		Compare state_function;
		bool    state_inherit;
		float   state_bias;
		float   state_slope;

		public ZFunction (VSite site, string name) : base (site, name)
		{
			_Enabled  = new VInt32		(BGroup.Setup, this, (int)InheritYesNo);
			_Write    = new VInt32		(BGroup.Setup, this, (int)InheritYesNo);
			_Function = new VInt32		(BGroup.Setup, this, (int)InheritCompare);
			_Inherit  = new VBoolean	(BGroup.Setup, this, true);
			_Bias     = new VSingle     (BGroup.Setup, this, (float)0);
			_Slope    = new VSingle     (BGroup.Setup, this, (float)0);

			_Enabled .Favored = true;
			_Write   .Favored = true;
			_Function.Favored = true;
		}

		//---------------------------------------------------------------------
		// Property Zone
		//---------------------------------------------------------------------

		[Category         ("Z-Write")]
		[VBindable]
		[DefaultValue(YesNo.Inherit)]
		public YesNo Write 
		{
			// The value is stored as an int and cast back, so any integer held by _Write,
			// including the extension value, passes through without a range check.
			get { return (YesNo) _Write.Value; }
			set { _Write.SetValue((int) value); }
		}

		[Category         ("Z-Test")]
		[VBindable]
		[DefaultValue(YesNo.Inherit)]
		public YesNo Enabled 
		{
			get { return (YesNo) _Enabled.Value; }
			set { _Enabled.SetValue((int) value); }
		}

		[Category         ("Z-Test")]
		[VBindable]
		[DefaultValue((Compare)0)]
		public Compare Function 
		{
			get { return (Compare) _Function.Value; }
			set { _Function.SetValue((int) value); }
		}

		[Category         ("Z-Bias")]
		[VBindable]
		[DefaultValue     (true)]
		[Sort(1)]
		public bool Inherit 
		{
			get { return _Inherit.Value; }
			set { _Inherit.SetValue(value); }
		}
		
		[Category         ("Z-Bias")]
		[VBindable]
		[DefaultValue     (0f)]
		[Sort(2)]
		[MinMax           (0f, 16f)]
		public float Bias 
		{
			get { return _Bias.Value; }
			set { _Bias.SetValue(value); }
		}
		
		[Category         ("Z-Bias")]
		[VBindable]
		[DefaultValue     (0f)]
		[Sort(3)]
		[MinMax           (-16f, 16f)]
		public float Slope 
		{
			get { return _Slope.Value; }
			set { _Slope.SetValue(value); }
		}

		//---------------------------------------------------------------------
		// Read/Write
		//---------------------------------------------------------------------

		protected override void Serialize(ISerializer serializer, StreamingContext context)
		{
			base.Serialize (serializer, context);

			serializer.WriteVersion (1);

			serializer.Write (_Enabled);
			serializer.Write (_Write);
			serializer.Write (_Function);
			serializer.Write (_Inherit);
			serializer.Write (_Bias);
			serializer.Write (_Slope);
		}

		protected override void Deserialize(IDeserializer deserializer, StreamingContext context)
		{
			base.Deserialize(deserializer, context);

			// The read order must mirror Serialize, and each ReadObject replaces the property
			// object created in the constructor.
			deserializer.ReadVersion (1);

			_Enabled  = (VInt32)   deserializer.ReadObject();
			_Write    = (VInt32)   deserializer.ReadObject();
			_Function = (VInt32)   deserializer.ReadObject();
			_Inherit  = (VBoolean) deserializer.ReadObject();
			_Bias     = (VSingle)  deserializer.ReadObject();
			_Slope    = (VSingle)  deserializer.ReadObject();
		}

		//---------------------------------------------------------------------
		// BTarget
		//---------------------------------------------------------------------

		protected override BGroup ValidateComponent2 (VRenderer renderer, VDevice device, BGroup groups)
		{
			// Only a validation that includes the Setup group refreshes the cached state; the
			// groups are returned unchanged either way.
			if ((groups & BGroup.Setup) != 0) 
			{
				state_enable   = (YesNo)   _Enabled .Value;
				state_write    = (YesNo)   _Write   .Value;
				state_function = (Compare) _Function.Value;
				state_inherit  = _Inherit.Value;
				state_bias     = _Bias.Value;
				state_slope    = _Slope.Value;
			}
			return groups;
		}

		public override bool SetupAbs (AbsNodeBase absNode, VRenderer renderer, VDevice device, VRenderContext context)
		{
			// Passes the cached snapshot, not the live properties. ValidateComponent2 must have
			// run with Setup for current values to apply; before that the fields still hold their
			// zero defaults.
			device.VRS.ZFunction.Setup (
				state_enable, state_write, state_function, 
				state_inherit, state_bias, state_slope );

			return true;
		}

		public override void RestoreAbs (AbsNodeBase absNode, VRenderer renderer, VDevice device, VRenderContext context)
		{
			// Pairs with the Setup call made in SetupAbs and needs no cached state of its own.
			device.VRS.ZFunction.Restore();
		}

		//---------------------------------------------------------------------
		// IManagedCategories
		//---------------------------------------------------------------------

		public bool CanSort 
		{
			get { return true; }
		}

		public string[] GetDefaultCollapsed()
		{
			return null;
		}

		public string[] GetSortedCats()
		{
			// Sorted order of the categories; Z-Test is listed first even though Write is declared
			// before Enabled.
			return new string[] { "Z-Test", "Z-Write", "Z-Bias", "State" };
		}
	}
}
