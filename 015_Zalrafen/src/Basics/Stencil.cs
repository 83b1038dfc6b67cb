/*
 * Three render-option nodes that set the device's stencil state around the drawing of the nodes
 * below them. StencilBase holds thirteen stencil fields, passes them to device.VRS.Stencil.Setup
 * in SetupAbs and calls Restore in RestoreAbs. Subclasses fill those fields in ReadProperties,
 * which ValidateComponent2 runs only when the EditCMS group is flagged. StencilAdanced copies each
 * field from its own editable VInt32 property, while StencilSimpleSet builds the state from eight
 * layer checkboxes packed into a bit mask. Each class serializes its version and then its property
 * objects in a fixed order, and deserialization must read them back in that same order.
 */
using System.ComponentModel;
using Microsoft.DirectX;
using Microsoft.DirectX.Direct3D;
using Zalrafen.Kernel;
using Zalrafen.Kernel.CModel;
using Zalrafen.Kernel.Gfx;
using Zalrafen.Kernel.IO;
using Zalrafen.Kernel.Log;
using Zalrafen.Kernel.Remoting.Query;
using Zalrafen.Kernel.Scene;
using Zalrafen.Kernel.Sys;
using System.Runtime.Serialization;


namespace Zalrafen.Basics 
{
	using Test=VDebug;


	[VToolBoxItem("Stencil", "", "Icons.Stencil.png", "Zalrafen.Nodes.Design")]
	[ClassIcon("Icons.Stencil.png", "Zalrafen.Nodes.Design")]
	[Category("Render Options")]
	[EditorBrowsable(EditorBrowsableState.Advanced)]
	public class StencilBase : RenderOptionsBase
	{
		/// <summary>
		/// These hold the value EnumEx.GetExtension returns for each enum type; ResetState uses
		/// them as the starting value of every enum field, so they must be initialized before any
		/// instance is reset.
		/// </summary>
		static YesNo InheritYesNo = (YesNo)EnumEx.GetExtension(typeof(YesNo));
		static Compare InheritCompare = (Compare)EnumEx.GetExtension(typeof(Compare));
		static StencilOperation InheritOperation = (StencilOperation)EnumEx.GetExtension(typeof(StencilOperation));

		/// <summary>
		/// These are the working copy of the stencil state that SetupAbs sends to the device. Only
		/// ResetState and the ReadProperties overrides write them, so they hold whatever the last
		/// validation produced.
		/// </summary>
		protected YesNo				enabled;
		protected YesNo				twoSided;
		protected int				mask;
		protected int				writeMask;
		protected int				reference;
		protected StencilOperation	pass;
		protected StencilOperation	fail;
		protected StencilOperation	zfail;
		protected Compare			function;

		/// <summary>
		/// These are the counter-clockwise counterparts of pass, fail, zfail and function, passed
		/// to Setup alongside twoSided.
		/// </summary>
		protected StencilOperation	ccw_pass;
		protected StencilOperation	ccw_fail;
		protected StencilOperation	ccw_zfail;
		protected Compare			ccw_function;

		protected override VEdition Edition
		{
			get { return VEdition.ADVANCED; }
		}
		
		public StencilBase(VSite site, string name) : base(site, name)
		{
		}

		protected override void Serialize(ISerializer serializer, StreamingContext context)
		{
			base.Serialize(serializer, context);
			// The base class writes only its version number and no fields, so derived classes
			// append their own data after it.
			serializer.WriteVersion(1);
		}

		protected override void Deserialize(IDeserializer deserializer, StreamingContext context)
		{
			base.Deserialize(deserializer, context);
			// This must mirror Serialize: the version read here is the one written above, before
			// any derived-class data.
			deserializer.ReadVersion(1);
		}

		/// <summary>
		/// Puts every field back to its starting value: enums take the extension values above, both
		/// masks are -1 and reference is 0.
		/// </summary>
		protected virtual void ResetState()
		{
			enabled = InheritYesNo;
			twoSided = InheritYesNo;
			// -1 is an int with every bit set, so the mask and write mask let all stencil bits
			// through.
			mask = -1;
			writeMask = -1;
			reference = 0;

			pass = InheritOperation;
			fail = InheritOperation;
			zfail = InheritOperation;
			function = InheritCompare;

			ccw_pass = InheritOperation;
			ccw_fail = InheritOperation;
			ccw_zfail = InheritOperation;
			ccw_function = InheritCompare;
		}

		/// <summary>
		/// Stencil fields are refreshed only when the EditCMS bit is in groups. Every property
		/// object in the subclasses is created with that group, and the groups are returned
		/// unchanged.
		/// </summary>
		protected override BGroup ValidateComponent2(VRenderer renderer, VDevice device, BGroup groups)
		{
			if ((groups & BGroup.EditCMS) != 0) ReadProperties();
			return groups;
		}

		protected virtual void ReadProperties()
		{
		}

		/// <summary>
		/// Sends the cached fields to the device in a fixed argument order that must match Setup's
		/// parameter list. It always returns true.
		/// </summary>
		public override bool SetupAbs(AbsNodeBase absNode, VRenderer renderer, VDevice device, VRenderContext context)
		{
			device.VRS.Stencil.Setup(enabled, twoSided, mask, writeMask, reference, pass, fail, zfail, function, ccw_pass, ccw_fail, ccw_zfail, ccw_function);
			return true;
		}

		/// <summary>
		/// Undoes what SetupAbs set, so the stencil state does not leak to nodes drawn afterwards.
		/// </summary>
		public override void RestoreAbs(AbsNodeBase absNode, VRenderer renderer, VDevice device, VRenderContext context)
		{
			device.VRS.Stencil.Restore();
		}
	}


	[VToolBoxItem("Stencil Advanced", "", "Icons.Stencil.png", "Zalrafen.Nodes.Design", BaseItem = typeof(StencilBase), ParentItem = typeof(StencilBase))]
	[ClassIcon("Icons.Stencil.png", "Zalrafen.Nodes.Design")]
	[EditorBrowsable(EditorBrowsableState.Advanced)]
	[Category("Render Options")]
	public class StencilAdanced : StencilBase, IManagedCategories
	{
		/// <summary>
		/// StencilBase's static fields are private, so this class declares its own copies with the
		/// same values to use as constructor defaults.
		/// </summary>
		static YesNo InheritYesNo = (YesNo)EnumEx.GetExtension(typeof(YesNo));
		static Compare InheritCompare = (Compare)EnumEx.GetExtension(typeof(Compare));
		static StencilOperation InheritOperation = (StencilOperation)EnumEx.GetExtension(typeof(StencilOperation));

		protected VInt32 _Enabled;
		protected VInt32 _TwoSided;
		protected VInt32 _Reference;
		protected VInt32 _Mask;
		protected VInt32 _WriteMask;


		protected VInt32 _Function;

		protected VInt32 _Pass;
		protected VInt32 _Fail;
		protected VInt32 _ZFail;

		protected VInt32 _CCWFunction;
		protected VInt32 _CCWPass;
		protected VInt32 _CCWFail;
		protected VInt32 _CCWZFail;


		public StencilAdanced(VSite site, string name) : base(site, name) 
		{
			// The default values match ResetState: extension enum values, masks of -1 and
			// reference 0. Favored is set only on Enabled, Reference, Pass and Function.
			_Enabled		= new VInt32(BGroup.EditCMS, this, (int)InheritYesNo); _Enabled.Favored = true;
			_TwoSided		= new VInt32(BGroup.EditCMS, this, (int)InheritYesNo);
			_Mask			= new VInt32(BGroup.EditCMS, this, -1);
			_WriteMask		= new VInt32(BGroup.EditCMS, this, -1);
			_Reference		= new VInt32(BGroup.EditCMS, this, 0); _Reference.Favored = true;
			
			_Pass			= new VInt32(BGroup.EditCMS, this, (int)InheritOperation); _Pass.Favored = true;
			_Fail			= new VInt32(BGroup.EditCMS, this, (int)InheritOperation);
			_ZFail			= new VInt32(BGroup.EditCMS, this, (int)InheritOperation);
			_Function		= new VInt32(BGroup.EditCMS, this, (int)InheritCompare); _Function.Favored = true;

			_CCWPass		= new VInt32(BGroup.EditCMS, this, (int)InheritOperation);
			_CCWFail		= new VInt32(BGroup.EditCMS, this, (int)InheritOperation);
			_CCWZFail		= new VInt32(BGroup.EditCMS, this, (int)InheritOperation);
			_CCWFunction	= new VInt32(BGroup.EditCMS, this, (int)InheritCompare);
		}

		/// <summary>
		/// Each property stores its value as an int in a VInt32 and casts it to or from the enum
		/// type on every get and set.
		/// </summary>
		[Category("Stencil")]
		[Sort(0)]
		[VBindable]
		[DefaultValue((YesNo)0)]
		public YesNo Enabled
		{
			get { return (YesNo)_Enabled.Value; } set { _Enabled.SetValue((int)value); }
		}

		[Category("Stencil")]
		[Sort(1)]
		[VBindable]
		[DefaultValue((YesNo)0)]
		public YesNo TwoSided
		{
			get { return (YesNo)_TwoSided.Value; } set { _TwoSided.SetValue((int)value); }
		}

		[Category("Stencil")]
		[Sort(2)]
		[VBindable]
		[DefaultValue(0)]
		[MinMax(0, 255)]
		public int Reference
		{
			get { return _Reference.Value; } set { _Reference.SetValue(value); }
		}

		[Category("Stencil")]
		[Sort(3)]
		[VBindable]
		[DefaultValue(-1)]
		[MinMax(0, 255)]
		public int Mask
		{
			get { return _Mask.Value; } set { _Mask.SetValue(value); }
		}

		[Category("Stencil")]
		[Sort(4)]
		[VBindable]
		[DefaultValue(-1)]
		[MinMax(0, 255)]
		public int WriteMask
		{
			get { return _WriteMask.Value; } set { _WriteMask.SetValue(value); }
		}



		[Category("Operation")]
		[Sort(0)]
		[VBindable]
		[DefaultValue((Compare)0)]
		public Compare Function
		{
			get { return (Compare)_Function.Value; } set { _Function.SetValue((int)value); }
		}

		[Category("Operation")]
		[Sort(1)]
		[VBindable]
		[DefaultValue((StencilOperation)0)]
		public StencilOperation Pass
		{
			get { return (StencilOperation)_Pass.Value; } set { _Pass.SetValue((int)value); }
		}

		[Category("Operation")]
		[Sort(2)]
		[VBindable]
		[DefaultValue((StencilOperation)0)]
		public StencilOperation Fail
		{
			get { return (StencilOperation)_Fail.Value; } set { _Fail.SetValue((int)value); }
		}

		[Category("Operation")]
		[Sort(3)]
		[VBindable]
		[DefaultValue((StencilOperation)0)]
		public StencilOperation ZFail
		{
			get { return (StencilOperation)_ZFail.Value; } set { _ZFail.SetValue((int)value); }
		}


		[Category("CCW")]
		[Sort(0)]
		[VBindable]
		[DefaultValue((Compare)0)]
		public Compare CCWFunction
		{
			get { return (Compare)_CCWFunction.Value; } set { _CCWFunction.SetValue((int)value); }
		}

		[Category("CCW")]
		[Sort(1)]
		[VBindable]
		[DefaultValue((StencilOperation)0)]
		public StencilOperation CCWPass
		{
			get { return (StencilOperation)_CCWPass.Value; } set { _CCWPass.SetValue((int)value); }
		}

		[Category("CCW")]
		[Sort(2)]
		[VBindable]
		[DefaultValue((StencilOperation)0)]
		public StencilOperation CCWFail
		{
			get { return (StencilOperation)_CCWFail.Value; } set { _CCWFail.SetValue((int)value); }
		}

		[Category("CCW")]
		[Sort(3)]
		[VBindable]
		[DefaultValue((StencilOperation)0)]
		public StencilOperation CCWZFail
		{
			get { return (StencilOperation)_CCWZFail.Value; } set { _CCWZFail.SetValue((int)value); }
		}



		/// <summary>
		/// The write order is part of the stored format. Pass, Fail and ZFail come before Function
		/// here, which differs from the field declarations, and Deserialize follows this order.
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
		/// The objects created by the constructor are replaced with the deserialized ones. Each
		/// cast assumes the stream holds a VInt32 at that position.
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

		/// <summary>
		/// Copies every property into the base fields one to one. Mask, WriteMask and Reference are
		/// read through Value, which returns the same int the properties would.
		/// </summary>
		protected override void ReadProperties()
		{
			enabled = Enabled;
			twoSided = TwoSided;
			mask = _Mask.Value;
			writeMask = _WriteMask.Value;
			reference = _Reference.Value;
			pass = Pass;
			fail = Fail;
			zfail = ZFail;
			function = Function;
			ccw_pass = CCWPass;
			ccw_fail = CCWFail;
			ccw_zfail = CCWZFail;
			ccw_function = CCWFunction;
		}

		#region IManagedCategories Member

		public bool CanSort
		{
			get { return true; }
		}

		/// <summary>
		/// Only the CCW category starts collapsed.
		/// </summary>
		public string[] GetDefaultCollapsed()
		{
			return new string[]{ "CCW"};
		}

		public string[] GetSortedCats()
		{
			// Gives the order in which categories are listed; CCW comes after Stencil and
			// Operation.
			return new string[]{ "Stencil", "Operation", "CCW", "State" };
		}

		#endregion
	}



	[VToolBoxItem("Stencil Set", "", "Icons.StencilSet.png", "Zalrafen.Nodes.Design", BaseItem = typeof(StencilBase), ParentItem = typeof(StencilBase))]
	[ClassIcon("Icons.StencilSet.png", "Zalrafen.Nodes.Design")]
	[EditorBrowsable(EditorBrowsableState.Advanced)]
	[Category("Render Options")]
	public class StencilSimpleSet : StencilBase, IManagedCategories
	{
		/// <summary>
		/// Each checkbox stands for one stencil bit, from bit 0 (Layer1) to bit 7 (Layer8); see
		/// ReadProperties.
		/// </summary>
		protected VBoolean	_Layer1;
		protected VBoolean	_Layer2;
		protected VBoolean	_Layer3;
		protected VBoolean	_Layer4;
		protected VBoolean	_Layer5;
		protected VBoolean	_Layer6;
		protected VBoolean	_Layer7;
		protected VBoolean	_Layer8;

		public StencilSimpleSet(VSite site, string name) : base(site, name)
		{
			// All layers start unchecked, which gives a mask of 0 until one is checked.
			_Layer1 = new VBoolean(BGroup.EditCMS, this, false); _Layer1.Favored = true;
			_Layer2 = new VBoolean(BGroup.EditCMS, this, false); _Layer2.Favored = true;
			_Layer3 = new VBoolean(BGroup.EditCMS, this, false); _Layer3.Favored = true;
			_Layer4 = new VBoolean(BGroup.EditCMS, this, false); _Layer4.Favored = true;
			_Layer5 = new VBoolean(BGroup.EditCMS, this, false); _Layer5.Favored = true;
			_Layer6 = new VBoolean(BGroup.EditCMS, this, false); _Layer6.Favored = true;
			_Layer7 = new VBoolean(BGroup.EditCMS, this, false); _Layer7.Favored = true;
			_Layer8 = new VBoolean(BGroup.EditCMS, this, false); _Layer8.Favored = true;
		}

		[Category("Layers")]
		[VBindable]
		[DefaultValue(false)]
		public bool Layer1
		{
			get { return _Layer1.Value; }
			set { _Layer1.SetValue(value); }
		}

		[Category("Layers")]
		[VBindable]
		[DefaultValue(false)]
		public bool Layer2
		{
			get { return _Layer2.Value; }
			set { _Layer2.SetValue(value); }
		}

		[Category("Layers")]
		[VBindable]
		[DefaultValue(false)]
		public bool Layer3
		{
			get { return _Layer3.Value; }
			set { _Layer3.SetValue(value); }
		}

		[Category("Layers")]
		[VBindable]
		[DefaultValue(false)]
		public bool Layer4
		{
			get { return _Layer4.Value; }
			set { _Layer4.SetValue(value); }
		}

		[Category("Layers")]
		[VBindable]
		[DefaultValue(false)]
		public bool Layer5
		{
			get { return _Layer5.Value; }
			set { _Layer5.SetValue(value); }
		}

		[Category("Layers")]
		[VBindable]
		[DefaultValue(false)]
		public bool Layer6
		{
			get { return _Layer6.Value; }
			set { _Layer6.SetValue(value); }
		}

		[Category("Layers")]
		[VBindable]
		[DefaultValue(false)]
		public bool Layer7
		{
			get { return _Layer7.Value; }
			set { _Layer7.SetValue(value); }
		}

		[Category("Layers")]
		[VBindable]
		[DefaultValue(false)]
		public bool Layer8
		{
			get { return _Layer8.Value; }
			set { _Layer8.SetValue(value); }
		}



		/// <summary>
		/// Writes the eight layer objects in order from 1 to 8; Deserialize reads them back in the
		/// same order.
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
		/// Packs the checked layers into one byte. For example, if Layer1 and Layer3 are checked, l
		/// = 0x1 | 0x4 = 5. That value is used both as the reference and as the write mask, so only
		/// those two bits of the stencil buffer can change.
		/// </summary>
		protected override void ReadProperties()
		{
			int l = 0;
			if (_Layer1.Value) l |= 0x1;
			if (_Layer2.Value) l |= 0x2;
			if (_Layer3.Value) l |= 0x4;
			if (_Layer4.Value) l |= 0x8;
			if (_Layer5.Value) l |= 0x10;
			if (_Layer6.Value) l |= 0x20;
			if (_Layer7.Value) l |= 0x40;
			if (_Layer8.Value) l |= 0x80;

			// Stencil is always on and single-sided here. The ccw fields are not assigned, so they
			// keep whatever values they already held.
			enabled			= YesNo.Yes;
			twoSided		= YesNo.No;
			reference		= l;
			// The test mask stays all ones; it has no effect on the result because the compare
			// function ignores the stencil value.
			mask			= -1;
			writeMask		= l;

			// With Never the stencil test fails for every pixel, so the pixel is not drawn and the
			// fail operation applies. Replace writes the reference value through writeMask. With l
			// = 5, bits 0 and 2 are set to 1 and all other bits keep their old values.
			function		= Compare.Never;
			pass			= StencilOperation.Keep;
			fail			= StencilOperation.Replace;
			zfail			= StencilOperation.Keep;
		}

		#region IManagedCategories Member

		public bool CanSort
		{
			get { return true; }
		}

		public string[] GetDefaultCollapsed()
		{
			// Returns null instead of an array, so no category names are given as collapsed by
			// default.
			return null;
		}

		public string[] GetSortedCats()
		{
			// Layers is listed first, followed by State.
			return new string[]{ "Layers", "State" };
		}

		#endregion
	}
}
