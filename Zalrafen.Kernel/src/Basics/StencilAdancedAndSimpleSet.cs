/*
 * Two stencil settings objects, each filling the inherited stencil state fields from its own
 * editable values. StencilAdanced keeps every stencil setting in its own VInt32: enable,
 * two-sided, reference, two masks, and a compare function with three ops for the front set and
 * again for the CCW set. StencilSimpleSet keeps eight boolean layer flags and derives a fixed
 * stencil setup from them. Each class writes its values after the base data under version 1 and
 * reads them back in the same order. ReadProperties then copies the current values into the
 * inherited fields.
 */
using System.Runtime.Serialization;


using Zalrafen.Kernel;
using Zalrafen.Kernel.IO;
using Zalrafen.Kernel.CModel;
using Zalrafen.Kernel.Engine;

namespace Zalrafen.Basics
{
	/// <summary>
	/// Enum-typed settings are held as ints inside VInt32 values, and each property casts them
	/// back, so every value goes through the same integer storage and serialization path.
	/// </summary>
	[MetaData]
	public class StencilAdanced : StencilBase, IManagedCategories
	{
		#region Fields

		/// <summary>
		/// Both start as YesNo.Inherit stored as an int, which matches their DefaultValue
		/// attributes.
		/// </summary>
		protected VInt32 _Enabled;
		protected VInt32 _TwoSided;

		/// <summary>
		/// Masks start at -1, which has every bit set in two's complement, and the reference starts
		/// at 0.
		/// </summary>
		protected VInt32 _Reference;
		protected VInt32 _Mask;
		protected VInt32 _WriteMask;

		/// <summary>
		/// All four start at 0, which equals default(CompareFunc) and default(StencilOp), so the
		/// DefaultValue attributes match the initial values.
		/// </summary>
		protected VInt32 _Function;
		protected VInt32 _Pass;
		protected VInt32 _Fail;
		protected VInt32 _ZFail;

		/// <summary>
		/// A second function and op set with the same encoding, shown under the "CCW" category.
		/// </summary>
		protected VInt32 _CCWFunction;
		protected VInt32 _CCWPass;
		protected VInt32 _CCWFail;
		protected VInt32 _CCWZFail;


		#endregion

		#region Constructors

		/// <summary>
		/// Every value is created in BGroup.A with this object as owner. Only Enabled, Reference,
		/// Pass and Function are marked Favored.
		/// </summary>
		public StencilAdanced(VSite site, string name)
			: base(site, name)
		{
			_Enabled = new VInt32(BGroup.A, this , (int)YesNo.Inherit);
			_Enabled.Favored = true;
			_TwoSided = new VInt32(BGroup.A, this , (int)YesNo.Inherit);

			_Mask = new VInt32(BGroup.A, this , -1);
			_WriteMask = new VInt32(BGroup.A, this , -1);
			_Reference = new VInt32(BGroup.A, this, 0);
			_Reference.Favored = true;

			_Pass = new VInt32(BGroup.A, this , 0);
			_Pass.Favored = true;
			_Fail = new VInt32(BGroup.A, this , 0);
			_ZFail = new VInt32(BGroup.A, this , 0);
			_Function = new VInt32(BGroup.A, this , 0);
			_Function.Favored = true;

			_CCWPass = new VInt32(BGroup.A, this , 0);
			_CCWFail = new VInt32(BGroup.A, this , 0);
			_CCWZFail = new VInt32(BGroup.A, this , 0);
			_CCWFunction = new VInt32(BGroup.A, this , 0);
		}

		#endregion

		#region Enabled, TwoSided, Mask, WriteMask

		/// <summary>
		/// The getter casts the stored int to YesNo, and the setter stores the enum's int through
		/// SetValue.
		/// </summary>
		[VBindable]
		[VCategory("Stencil")]
		[System.ComponentModel.DefaultValue(YesNo.Inherit)]
		[Sort(0)]
		public YesNo Enabled
		{
			get { return (YesNo)_Enabled.Value; }
			set { _Enabled.SetValue((int)value); }
		}

		[VBindable]
		[VCategory("Stencil")]
		[System.ComponentModel.DefaultValue(YesNo.Inherit)]
		[Sort(1)]
		public YesNo TwoSided
		{
			get { return (YesNo)_TwoSided.Value; }
			set { _TwoSided.SetValue((int)value); }
		}

		/// <summary>
		/// Only the range 0 to 255 is declared here, and the stored int is returned without any
		/// masking.
		/// </summary>
		[VBindable]
		[VCategory("Stencil")]
		[System.ComponentModel.DefaultValue(0)]
		[MinMax(0,255)]
		[Sort(2)]
		public int Reference
		{
			get { return _Reference.Value; }
			set {  _Reference.SetValue(value); }
		}

		/// <summary>
		/// The declared default of -1 sits outside the declared MinMax range, and the value is
		/// stored and returned unchanged.
		/// </summary>
		[VBindable]
		[VCategory("Stencil")]
		[System.ComponentModel.DefaultValue(-1)]
		[MinMax(0, 255)]
		[Sort(3)]
		public int Mask
		{
			get { return _Mask.Value; }
			set { _Mask.SetValue(value); }
		}

		[VBindable]
		[VCategory("Stencil")]
		[System.ComponentModel.DefaultValue(-1)]
		[MinMax(0, 255)]
		[Sort(4)]
		public int WriteMask
		{
			get { return _WriteMask.Value; }
			set { _WriteMask.SetValue(value); }
		}

		#endregion

		#region Function, Pass, Fail, ZFail

		/// <summary>
		/// The getter casts through byte, so only the low 8 bits reach the enum; a stored 0x105
		/// reads back as 5.
		/// </summary>
		[VBindable]
		[VCategory("Operation")]
		[System.ComponentModel.DefaultValue(default(CompareFunc))]
		[Sort(0)]
		public CompareFunc Function
		{
			get { return (CompareFunc)(byte)_Function.Value; }
			set { _Function.SetValue((int)value); }
		}

		/// <summary>
		/// Pass, Fail and ZFail use the same byte-truncating cast as Function.
		/// </summary>
		[VBindable]
		[VCategory("Operation")]
		[System.ComponentModel.DefaultValue(default(StencilOp))]
		[Sort(1)]
		public StencilOp Pass
		{
			get { return (StencilOp)(byte)_Pass.Value; }
			set { _Pass.SetValue((int)value); }
		}

		[VBindable]
		[VCategory("Operation")]
		[System.ComponentModel.DefaultValue(default(StencilOp))]
		[Sort(2)]
		public StencilOp Fail
		{
			get { return (StencilOp)(byte)_Fail.Value; }
			set { _Fail.SetValue((int)value); }
		}

		[VBindable]
		[VCategory("Operation")]
		[System.ComponentModel.DefaultValue(default(StencilOp))]
		[Sort(3)]
		public StencilOp ZFail
		{
			get { return (StencilOp)(byte)_ZFail.Value; }
			set { _ZFail.SetValue((int)value); }
		}

		#endregion

		#region CCWFunction, CCWPass, CCWFail, CCWZFail


		/// <summary>
		/// The CCW properties mirror the front-face ones, including the byte truncation in each
		/// getter.
		/// </summary>
		[VBindable]
		[VCategory("CCW")]
		[System.ComponentModel.DefaultValue(default(CompareFunc))]
		[Sort(0)]
		public CompareFunc CCWFunction
		{
			get { return (CompareFunc)(byte)_CCWFunction.Value; }
			set { _CCWFunction.SetValue((int)value); }
		}

		[VBindable]
		[VCategory("CCW")]
		[System.ComponentModel.DefaultValue(default(StencilOp))]
		[Sort(1)]
		public StencilOp CCWPass
		{
			get { return (StencilOp)(byte)_CCWPass.Value; }
			set { _CCWPass.SetValue((int)value); }
		}

		[VBindable]
		[VCategory("CCW")]
		[System.ComponentModel.DefaultValue(default(StencilOp))]
		[Sort(2)]
		public StencilOp CCWFail
		{
			get { return (StencilOp)(byte)_CCWFail.Value; }
			set { _CCWFail.SetValue((int)value); }
		}

		[VBindable]
		[VCategory("CCW")]
		[System.ComponentModel.DefaultValue(default(StencilOp))]
		[Sort(3)]
		public StencilOp CCWZFail
		{
			get { return (StencilOp)(byte)_CCWZFail.Value; }
			set { _CCWZFail.SetValue((int)value); }
		}


		#endregion


		#region Serialization

		/// <summary>
		/// The shared static array is returned by GetDefaultCollapsed, so every caller receives the
		/// same instance.
		/// </summary>
		[System.ComponentModel.Localizable(false)]
		static string[] COLLAPSED = new string[] { "CCW" };

		/// <summary>
		/// Category display order; "State" appears here although no property in this class declares
		/// it.
		/// </summary>
		[System.ComponentModel.Localizable(false)]
		static string[] SORTED = new string[] { "Stencil", "Operation", "CCW", "State" };

		/// <summary>
		/// The base data is written first, then version 1, then the values in a fixed order that
		/// Deserialize must mirror exactly. That order is not the declaration order: Mask comes
		/// before Reference, and Pass comes before Function. Reordering or adding writes breaks
		/// reading data already written.
		/// </summary>
		protected override void Serialize(ISerializer serializer, StreamingContext context)
		{
			base.Serialize(serializer, context);
			serializer.WriteVersion(1);

			serializer.Write(_Enabled);
			serializer.Write(_TwoSided);
			serializer.Write(_Mask);
			serializer.Write(_WriteMask);
			serializer.Write(_Reference);

			serializer.Write(_Pass);
			serializer.Write(_Fail);
			serializer.Write(_ZFail);
			serializer.Write(_Function);

			serializer.Write(_CCWPass);
			serializer.Write(_CCWFail);
			serializer.Write(_CCWZFail);
			serializer.Write(_CCWFunction);
		}

		/// <summary>
		/// The read objects replace the VInt32 instances built by the constructor. Each cast throws
		/// InvalidCastException if the stream holds another type at that position.
		/// </summary>
		protected override void Deserialize(IDeserializer deserializer, StreamingContext context)
		{
			base.Deserialize(deserializer, context);
			deserializer.ReadVersion(1);

			_Enabled = (VInt32)deserializer.ReadObject();
			_TwoSided = (VInt32)deserializer.ReadObject();
			_Mask = (VInt32)deserializer.ReadObject();
			_WriteMask = (VInt32)deserializer.ReadObject();
			_Reference = (VInt32)deserializer.ReadObject();

			_Pass = (VInt32)deserializer.ReadObject();
			_Fail = (VInt32)deserializer.ReadObject();
			_ZFail = (VInt32)deserializer.ReadObject();
			_Function = (VInt32)deserializer.ReadObject();

			_CCWPass = (VInt32)deserializer.ReadObject();
			_CCWFail = (VInt32)deserializer.ReadObject();
			_CCWZFail = (VInt32)deserializer.ReadObject();
			_CCWFunction = (VInt32)deserializer.ReadObject();
		}

		#endregion

		#region .

		/// <summary>
		/// Copies the current values into the inherited stencil fields. Mask, WriteMask and
		/// Reference are read as raw ints, while the enum values go through their properties and so
		/// are truncated to a byte.
		/// </summary>
		protected override void ReadProperties()
		{
			enabled = this.Enabled;
			twoSided = this.TwoSided;
			mask = _Mask.Value;
			writeMask = _WriteMask.Value;
			reference = _Reference.Value;

			pass = this.Pass;
			fail = this.Fail;
			zfail = this.ZFail;
			function = this.Function;

			ccw_pass = this.CCWPass;
			ccw_fail = this.CCWFail;
			ccw_zfail = this.CCWZFail;
			ccw_function = this.CCWFunction;
		}
		#endregion

		#region IManagedCategories Members

		/// <summary>
		/// Always reports that categories may be sorted.
		/// </summary>
		public bool CanSort
		{
			get { return true; }
		}

		public string[] GetDefaultCollapsed()
		{
			return COLLAPSED;
		}

		public string[] GetSortedCats()
		{
			return SORTED;
		}

		#endregion

	}

	/// <summary>
	/// Turns eight layer checkboxes into one 8-bit value that drives a fixed stencil setup.
	/// </summary>
	[MetaData]
	public class StencilSimpleSet : StencilBase, IManagedCategories
	{
		#region Fields

		/// <summary>
		/// Layer1 through Layer8 map to bits 0 through 7 of the value built in ReadProperties.
		/// </summary>
		protected VBoolean _Layer1;
		protected VBoolean _Layer2;
		protected VBoolean _Layer3;
		protected VBoolean _Layer4;
		protected VBoolean _Layer5;
		protected VBoolean _Layer6;
		protected VBoolean _Layer7;
		protected VBoolean _Layer8;

		#endregion

		#region Constructors

		/// <summary>
		/// All eight layers start false and all are marked Favored.
		/// </summary>
		public StencilSimpleSet(VSite site, string name)
			: base(site, name)
		{
			_Layer1 = new VBoolean(BGroup.A, this , false); _Layer1.Favored = true;
			_Layer2 = new VBoolean(BGroup.A, this , false); _Layer2.Favored = true;
			_Layer3 = new VBoolean(BGroup.A, this , false); _Layer3.Favored = true;
			_Layer4 = new VBoolean(BGroup.A, this , false); _Layer4.Favored = true;
			_Layer5 = new VBoolean(BGroup.A, this , false); _Layer5.Favored = true;
			_Layer6 = new VBoolean(BGroup.A, this , false); _Layer6.Favored = true;
			_Layer7 = new VBoolean(BGroup.A, this , false); _Layer7.Favored = true;
			_Layer8 = new VBoolean(BGroup.A, this , false); _Layer8.Favored = true;
		}

		#endregion

		#region Layer1,Layer2,... Layer8

		/// <summary>
		/// Each layer property reads and writes its VBoolean directly.
		/// </summary>
		[VBindable]
		[VCategory("Layers")]
		[System.ComponentModel.DefaultValue(false)]
		public bool Layer1
		{
			get { return _Layer1.Value; }
			set { _Layer1.SetValue(value); }
		}

		[VBindable]
		[VCategory("Layers")]
		[System.ComponentModel.DefaultValue(false)]
		public bool Layer2
		{
			get { return _Layer2.Value; }
			set { _Layer2.SetValue(value); }
		}

		[VBindable]
		[VCategory("Layers")]
		[System.ComponentModel.DefaultValue(false)]
		public bool Layer3
		{
			get { return _Layer3.Value; }
			set { _Layer3.SetValue(value); }
		}

		[VBindable]
		[VCategory("Layers")]
		[System.ComponentModel.DefaultValue(false)]
		public bool Layer4
		{
			get { return _Layer4.Value; }
			set { _Layer4.SetValue(value); }
		}

		[VBindable]
		[VCategory("Layers")]
		[System.ComponentModel.DefaultValue(false)]
		public bool Layer5
		{
			get { return _Layer5.Value; }
			set { _Layer5.SetValue(value); }
		}

		[VBindable]
		[VCategory("Layers")]
		[System.ComponentModel.DefaultValue(false)]
		public bool Layer6
		{
			get { return _Layer6.Value; }
			set { _Layer6.SetValue(value); }
		}

		[VBindable]
		[VCategory("Layers")]
		[System.ComponentModel.DefaultValue(false)]
		public bool Layer7
		{
			get { return _Layer7.Value; }
			set { _Layer7.SetValue(value); }
		}

		[VBindable]
		[VCategory("Layers")]
		[System.ComponentModel.DefaultValue(false)]
		public bool Layer8
		{
			get { return _Layer8.Value; }
			set { _Layer8.SetValue(value); }
		}

		#endregion

		#region .

		/// <summary>
		/// Category order for this class; nothing here is collapsed by default.
		/// </summary>
		[System.ComponentModel.Localizable(false)]
		static string[] SORTED = new string[] { "Layers", "State" };

		/// <summary>
		/// Same pattern as the advanced class: base data first, then version 1, then Layer1 to
		/// Layer8 in order.
		/// </summary>
		protected override void Serialize(ISerializer serializer, StreamingContext context)
		{
			base.Serialize(serializer, context);
			serializer.WriteVersion(1);

			serializer.Write(_Layer1);
			serializer.Write(_Layer2);
			serializer.Write(_Layer3);
			serializer.Write(_Layer4);
			serializer.Write(_Layer5);
			serializer.Write(_Layer6);
			serializer.Write(_Layer7);
			serializer.Write(_Layer8);
		}

		/// <summary>
		/// The read order must match Serialize. Each read object replaces the VBoolean created in
		/// the constructor.
		/// </summary>
		protected override void Deserialize(IDeserializer deserializer, StreamingContext context)
		{
			base.Deserialize(deserializer, context);
			deserializer.ReadVersion(1);

			_Layer1 = (VBoolean)deserializer.ReadObject();
			_Layer2 = (VBoolean)deserializer.ReadObject();
			_Layer3 = (VBoolean)deserializer.ReadObject();
			_Layer4 = (VBoolean)deserializer.ReadObject();
			_Layer5 = (VBoolean)deserializer.ReadObject();
			_Layer6 = (VBoolean)deserializer.ReadObject();
			_Layer7 = (VBoolean)deserializer.ReadObject();
			_Layer8 = (VBoolean)deserializer.ReadObject();
		}


		/// <summary>
		/// Sets one bit per checked layer, so i ranges from 0 to 255; with Layer1 and Layer3
		/// checked, i = 1 | 4 = 5.
		/// </summary>
		protected override void ReadProperties()
		{
			int i = 0;
			if (_Layer1.Value) i |= 1 << 0;
			if (_Layer2.Value) i |= 1 << 1;
			if (_Layer3.Value) i |= 1 << 2;
			if (_Layer4.Value) i |= 1 << 3;
			if (_Layer5.Value) i |= 1 << 4;
			if (_Layer6.Value) i |= 1 << 5;
			if (_Layer7.Value) i |= 1 << 6;
			if (_Layer8.Value) i |= 1 << 7;


			// Enabled and two-sided are fixed here and ignore any inherited setting.
			this.enabled = YesNo.Yes;
			this.twoSided = YesNo.No;
				
			// The layer bits serve as both the reference and the write mask, while mask -1 leaves
			// all bits in the comparison; with i = 5, only bits 0 and 2 can be written.
			this.reference = i;
			this.mask = -1;
			this.writeMask = i;

			// Under the usual stencil rules, Never makes every test fail, so the Fail op Replace
			// writes the reference through the write mask. This sets the chosen layer bits without
			// ever passing the test.
			this.function = CompareFunc.Never;
			this.pass = StencilOp.Keep;
			this.fail = StencilOp.Replace;
			this.zfail = StencilOp.Keep;
		}
		#endregion

		#region IManagedCategories Members

		public bool CanSort
		{
			get { return true; }
		}

		/// <summary>
		/// Returns null rather than an empty array, so callers must accept null here.
		/// </summary>
		public string[] GetDefaultCollapsed()
		{
			return null;
		}

		public string[] GetSortedCats()
		{
			return SORTED;
		}

		#endregion

	}
}
