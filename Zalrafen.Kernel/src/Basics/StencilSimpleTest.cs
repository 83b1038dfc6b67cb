/*
 * Configures a stencil test whose read mask is built from eight layer switches. The switches and
 * the Inverse flag are bindable boolean properties, serialized in a fixed order. ReadProperties
 * turns them into the inherited stencil state fields: test on, one-sided, reference 0, one mask
 * bit per layer, a full write mask, Keep for all three outcomes, and a comparison picked by
 * Inverse. The class also supplies the order in which its property categories are listed.
 */
namespace Zalrafen.Basics
{
	using Engine = Zalrafen.Kernel.Engine;

	[Zalrafen.Kernel.MetaData]
	public class StencilSimpleTest : StencilBase, 
		Zalrafen.Kernel.CModel.IManagedCategories
	{
		protected Zalrafen.Kernel.CModel.VBoolean _Inverse;
		protected Zalrafen.Kernel.CModel.VBoolean _Layer1;
		protected Zalrafen.Kernel.CModel.VBoolean _Layer2;
		protected Zalrafen.Kernel.CModel.VBoolean _Layer3;
		protected Zalrafen.Kernel.CModel.VBoolean _Layer4;
		protected Zalrafen.Kernel.CModel.VBoolean _Layer5;
		protected Zalrafen.Kernel.CModel.VBoolean _Layer6;
		protected Zalrafen.Kernel.CModel.VBoolean _Layer7;
		protected Zalrafen.Kernel.CModel.VBoolean _Layer8;

		public StencilSimpleTest(Zalrafen.Kernel.CModel.VSite site, string name)
			: base(site, name)
		{
			// Every property is created in group A, marked favored and defaults to false, so a
			// fresh node has an empty mask and the non-inverse comparison.
			_Inverse=new Zalrafen.Kernel.CModel.VBoolean(Zalrafen.Kernel.CModel.BGroup.A, this, false); _Inverse.Favored=true;
			_Layer1=new Zalrafen.Kernel.CModel.VBoolean(Zalrafen.Kernel.CModel.BGroup.A, this, false); _Layer1.Favored=true;
			_Layer2=new Zalrafen.Kernel.CModel.VBoolean(Zalrafen.Kernel.CModel.BGroup.A, this, false); _Layer2.Favored=true;
			_Layer3=new Zalrafen.Kernel.CModel.VBoolean(Zalrafen.Kernel.CModel.BGroup.A, this, false); _Layer3.Favored=true;
			_Layer4=new Zalrafen.Kernel.CModel.VBoolean(Zalrafen.Kernel.CModel.BGroup.A, this, false); _Layer4.Favored=true;
			_Layer5=new Zalrafen.Kernel.CModel.VBoolean(Zalrafen.Kernel.CModel.BGroup.A, this, false); _Layer5.Favored=true;
			_Layer6=new Zalrafen.Kernel.CModel.VBoolean(Zalrafen.Kernel.CModel.BGroup.A, this, false); _Layer6.Favored=true;
			_Layer7=new Zalrafen.Kernel.CModel.VBoolean(Zalrafen.Kernel.CModel.BGroup.A, this, false); _Layer7.Favored=true;
			_Layer8=new Zalrafen.Kernel.CModel.VBoolean(Zalrafen.Kernel.CModel.BGroup.A, this, false); _Layer8.Favored=true;
		}

		[Zalrafen.Kernel.CModel.VBindable, Zalrafen.Kernel.CModel.VCategory("Mode"), System.ComponentModel.DefaultValue(false)]
		public bool Inverse
		{
			get
			{
				return _Inverse.Value;
			}
			set
			{
				_Inverse.SetValue(value);
			}
		}

		[Zalrafen.Kernel.CModel.VBindable, Zalrafen.Kernel.CModel.VCategory("Layers"), System.ComponentModel.DefaultValue(false)]
		public bool Layer1
		{
			get
			{
				return _Layer1.Value;
			}
			set
			{
				_Layer1.SetValue(value);
			}
		}

		[Zalrafen.Kernel.CModel.VBindable, Zalrafen.Kernel.CModel.VCategory("Layers"), System.ComponentModel.DefaultValue(false)]
		public bool Layer2
		{
			get
			{
				return _Layer2.Value;
			}
			set
			{
				_Layer2.SetValue(value);
			}
		}

		[Zalrafen.Kernel.CModel.VBindable, Zalrafen.Kernel.CModel.VCategory("Layers"), System.ComponentModel.DefaultValue(false)]
		public bool Layer3
		{
			get
			{
				return _Layer3.Value;
			}
			set
			{
				_Layer3.SetValue(value);
			}
		}

		[Zalrafen.Kernel.CModel.VBindable, Zalrafen.Kernel.CModel.VCategory("Layers"), System.ComponentModel.DefaultValue(false)]
		public bool Layer4
		{
			get
			{
				return _Layer4.Value;
			}
			set
			{
				_Layer4.SetValue(value);
			}
		}

		[Zalrafen.Kernel.CModel.VBindable, Zalrafen.Kernel.CModel.VCategory("Layers"), System.ComponentModel.DefaultValue(false)]
		public bool Layer5
		{
			get
			{
				return _Layer5.Value;
			}
			set
			{
				_Layer5.SetValue(value);
			}
		}

		[Zalrafen.Kernel.CModel.VBindable, Zalrafen.Kernel.CModel.VCategory("Layers"), System.ComponentModel.DefaultValue(false)]
		public bool Layer6
		{
			get
			{
				return _Layer6.Value;
			}
			set
			{
				_Layer6.SetValue(value);
			}
		}

		[Zalrafen.Kernel.CModel.VBindable, Zalrafen.Kernel.CModel.VCategory("Layers"), System.ComponentModel.DefaultValue(false)]
		public bool Layer7
		{
			get
			{
				return _Layer7.Value;
			}
			set
			{
				_Layer7.SetValue(value);
			}
		}

		[Zalrafen.Kernel.CModel.VBindable, Zalrafen.Kernel.CModel.VCategory("Layers"), System.ComponentModel.DefaultValue(false)]
		public bool Layer8
		{
			get
			{
				return _Layer8.Value;
			}
			set
			{
				_Layer8.SetValue(value);
			}
		}
		protected override void Serialize(Zalrafen.Kernel.IO.ISerializer serializer, System.Runtime.Serialization.StreamingContext context)
		{
			base.Serialize(serializer, context);
			// Version 1 covers the nine booleans written below; Deserialize must read them in this
			// exact order, Inverse first and then Layer1 to Layer8, or values land in the wrong
			// fields.
			serializer.WriteVersion(1);
			serializer.Write(_Inverse);
			serializer.Write(_Layer1);
			serializer.Write(_Layer2);
			serializer.Write(_Layer3);
			serializer.Write(_Layer4);
			serializer.Write(_Layer5);
			serializer.Write(_Layer6);
			serializer.Write(_Layer7);
			serializer.Write(_Layer8);
		}

		protected override void Deserialize(Zalrafen.Kernel.IO.IDeserializer deserializer, System.Runtime.Serialization.StreamingContext context)
		{
			base.Deserialize(deserializer, context);
			deserializer.ReadVersion(1);
			_Inverse = (Zalrafen.Kernel.CModel.VBoolean) deserializer.ReadObject();
			_Layer1 = (Zalrafen.Kernel.CModel.VBoolean) deserializer.ReadObject();
			_Layer2 = (Zalrafen.Kernel.CModel.VBoolean) deserializer.ReadObject();
			_Layer3 = (Zalrafen.Kernel.CModel.VBoolean) deserializer.ReadObject();
			_Layer4 = (Zalrafen.Kernel.CModel.VBoolean) deserializer.ReadObject();
			_Layer5 = (Zalrafen.Kernel.CModel.VBoolean) deserializer.ReadObject();
			_Layer6 = (Zalrafen.Kernel.CModel.VBoolean) deserializer.ReadObject();
			_Layer7 = (Zalrafen.Kernel.CModel.VBoolean) deserializer.ReadObject();
			_Layer8 = (Zalrafen.Kernel.CModel.VBoolean) deserializer.ReadObject();
		}

		protected override void ReadProperties()
		{
			bool inverse = _Inverse.Value;
			// Layer N sets bit N-1 of the mask; for example Layer1 and Layer3 on gives 1 | 4 = 5,
			// and all eight on gives 255. With every layer off the mask stays 0.
			int mask = 0;

			if(_Layer1.Value)
				mask |= (1 << 0);
			if(_Layer2.Value)
				mask |= (1 << 1);
			if(_Layer3.Value)
				mask |= (1 << 2);
			if(_Layer4.Value)
				mask |= (1 << 3);
			if(_Layer5.Value)
				mask |= (1 << 4);
			if(_Layer6.Value)
				mask |= (1 << 5);
			if(_Layer7.Value)
				mask |= (1 << 6);
			if(_Layer8.Value)
				mask |= (1 << 7);

			// These fields come from StencilBase and are overwritten on every call, so any value
			// left there earlier is replaced.
			enabled = Zalrafen.Kernel.YesNo.Yes;
			twoSided = Zalrafen.Kernel.YesNo.No;
			reference = 0;
			// The local named mask hides the inherited field, so the this. prefix is required;
			// without it the local would be assigned to itself and the field left unchanged.
			this.mask = mask;
			// -1 sets every bit of the write mask, but because pass, fail and zfail all use Keep,
			// this test by itself does not change stored stencil values.
			this.writeMask = -1;
			pass = Engine.StencilOp.Keep;
			fail = Engine.StencilOp.Keep;
			zfail = Engine.StencilOp.Keep;
			// Less is the exact opposite of GreaterEqual, so turning Inverse on swaps which pixels
			// pass and which fail for the same mask and reference.
			function = inverse ? Engine.CompareFunc.Less : Engine.CompareFunc.GreaterEqual;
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
		/// Category order returned by GetSortedCats; the same static array instance is handed to
		/// every caller.
		/// </summary>
		[System.ComponentModel.Localizable(false)]
		static string[] SORTED = new string[] 
		{
			"Layers", 
			"Mode", 
			"State",
		};

		public string[] GetSortedCats()
		{
			return SORTED;
		}
	}
}
