/*
 * Defines a stencil render option that tests against up to eight selectable stencil bits. Eight
 * layer toggles and an inverse flag are stored as bindable VBoolean properties. ReadProperties
 * folds the toggles into a bit mask and fills the inherited stencil fields with a fixed
 * configuration that keeps every buffer value. The comparison it picks depends on the inverse
 * flag. Serialize and Deserialize persist the nine flags after the base state in a fixed order.
 */
using Zalrafen.Kernel;
using Zalrafen.Kernel.CModel;
using Zalrafen.Kernel.Gfx;
using Zalrafen.Kernel.IO;
using Zalrafen.Kernel.Math;
using System.Windows.Forms;
using Microsoft.DirectX;
using Microsoft.DirectX.Direct3D;
using Zalrafen.Kernel.Sys;
using System.Runtime.Serialization;
using System.ComponentModel;

namespace Zalrafen.Basics
{
	[VToolBoxItem ( "Stencil Test", "", "Icons.StencilTest.png", "Zalrafen.Nodes.Design", 
		BaseItem=typeof(StencilBase), ParentItem=typeof(StencilBase) )]
	[ClassIcon ( "Icons.StencilTest.png", "Zalrafen.Nodes.Design" )]
	[Category ( "Render Options" )]
	[EditorBrowsableAttribute ( EditorBrowsableState.Never )]
	public class StencilSimpleTest : StencilBase, IManagedCategories
	{
		/// <summary>
		/// Chooses between the two comparison functions set in ReadProperties: false gives
		/// GreaterEqual and true gives Less.
		/// </summary>
		protected VBoolean _Inverse;

		/// <summary>
		/// Each layer flag selects one bit of the stencil mask, from Layer1 as the lowest bit (1)
		/// to Layer8 as the highest (128).
		/// </summary>
		protected VBoolean _Layer1;
		protected VBoolean _Layer2;
		protected VBoolean _Layer3;
		protected VBoolean _Layer4;
		protected VBoolean _Layer5;
		protected VBoolean _Layer6;
		protected VBoolean _Layer7;
		protected VBoolean _Layer8;

		public StencilSimpleTest ( VSite site, string name ) : base ( site, name )
		{
			// Every flag starts false, so a new node has an empty mask until layers are switched
			// on.
			_Inverse	 = new VBoolean(	BGroup.Setup, this, false);	((VProperty)_Inverse).Favored = true;
			_Layer1 = new VBoolean ( BGroup.Setup, this, false ); ( ( VProperty ) _Layer1 ).Favored = true;
			_Layer2 = new VBoolean ( BGroup.Setup, this, false ); ( ( VProperty ) _Layer2 ).Favored = true;
			_Layer3 = new VBoolean ( BGroup.Setup, this, false ); ( ( VProperty ) _Layer3 ).Favored = true;
			_Layer4 = new VBoolean ( BGroup.Setup, this, false ); ( ( VProperty ) _Layer4 ).Favored = true;
			_Layer5 = new VBoolean ( BGroup.Setup, this, false ); ( ( VProperty ) _Layer5 ).Favored = true;
			_Layer6 = new VBoolean ( BGroup.Setup, this, false ); ( ( VProperty ) _Layer6 ).Favored = true;
			_Layer7 = new VBoolean ( BGroup.Setup, this, false ); ( ( VProperty ) _Layer7 ).Favored = true;
			_Layer8 = new VBoolean ( BGroup.Setup, this, false ); ( ( VProperty ) _Layer8 ).Favored = true;
		}


		// --== Properties ==--

		[Category("Mode")]
		[DefaultValue(false)]
		[VBindable()]
		public bool Inverse
		{
			get { return _Inverse.Value; }
			set	{ _Inverse.SetValue(value); }
		}

		[Category("Layers")]
		[DefaultValue(false)]
		[VBindable()]
		public bool Layer1 
		{
			get { return _Layer1.Value;	}
			set { _Layer1.SetValue(value); }
		}

		[Category("Layers")]
		[DefaultValue(false)]
		[VBindable()]
		public bool Layer2 
		{
			get { return _Layer2.Value;	}
			set { _Layer2.SetValue(value); }
		}

		[Category("Layers")]
		[DefaultValue(false)]
		[VBindable()]
		public bool Layer3
		{
			get { return _Layer3.Value;	}
			set { _Layer3.SetValue(value); }
		}

		[Category("Layers")]
		[DefaultValue(false)]
		[VBindable()]
		public bool Layer4
		{
			get { return _Layer4.Value;	}
			set { _Layer4.SetValue(value); }
		}

		[Category("Layers")]
		[DefaultValue(false)]
		[VBindable()]
		public bool Layer5 
		{
			get { return _Layer5.Value;	}
			set { _Layer5.SetValue(value); }
		}

		[Category("Layers")]
		[DefaultValue(false)]
		[VBindable()]
		public bool Layer6
		{
			get { return _Layer6.Value;	}
			set { _Layer6.SetValue(value); }
		}

		[Category("Layers")]
		[DefaultValue(false)]
		[VBindable()]
		public bool Layer7
		{
			get { return _Layer7.Value;	}
			set { _Layer7.SetValue(value); }
		}

		[Category("Layers")]
		[DefaultValue(false)]
		[VBindable()]
		public bool Layer8
		{
			get { return _Layer8.Value;	}
			set { _Layer8.SetValue(value); }
		}

		protected override void Serialize ( ISerializer serializer, StreamingContext context )
		{
			base.Serialize( serializer, context );

			// The version number and the write order must match Deserialize exactly, since the
			// values are read back by position.
			serializer.WriteVersion ( 1 );
			serializer.Write ( _Inverse );

			serializer.Write ( _Layer1 );
			serializer.Write ( _Layer2 );
			serializer.Write ( _Layer3 );
			serializer.Write ( _Layer4 );
			serializer.Write ( _Layer5 );
			serializer.Write ( _Layer6 );
			serializer.Write ( _Layer7 );
			serializer.Write ( _Layer8 );
		}

		protected override void Deserialize ( IDeserializer deserializer, StreamingContext context )
		{
			base.Deserialize( deserializer, context );

			deserializer.ReadVersion ( 1 );
			// Replaces the VBoolean objects created by the constructor with the stored ones, in
			// the same order Serialize wrote them.
			_Inverse = (VBoolean) deserializer.ReadObject();

			_Layer1 = ( VBoolean ) deserializer.ReadObject ();
			_Layer2 = ( VBoolean ) deserializer.ReadObject ();
			_Layer3 = ( VBoolean ) deserializer.ReadObject ();
			_Layer4 = ( VBoolean ) deserializer.ReadObject ();
			_Layer5 = ( VBoolean ) deserializer.ReadObject ();
			_Layer6 = ( VBoolean ) deserializer.ReadObject ();
			_Layer7 = ( VBoolean ) deserializer.ReadObject ();
			_Layer8 = ( VBoolean ) deserializer.ReadObject ();
		}

		protected override void ReadProperties()
		{
			bool inv = _Inverse.Value;

			// Builds the mask one bit at a time. For example, Layer1 and Layer3 on gives 1 | 4 =
			// 5, and all eight on gives 255.
			int mask = 0;
			if ( _Layer1.Value ) mask |= 1;
			if ( _Layer2.Value ) mask |= 2;
			if ( _Layer3.Value ) mask |= 4;
			if ( _Layer4.Value ) mask |= 8;
			if ( _Layer5.Value ) mask |= 16;
			if ( _Layer6.Value ) mask |= 32;
			if ( _Layer7.Value ) mask |= 64;
			if ( _Layer8.Value ) mask |= 128;

			this.enabled = YesNo.Yes;
			this.twoSided = YesNo.No;

			this.reference		= 0;
			this.mask			= mask;
			// All bits are set in writeMask, but every operation below is Keep, so the stencil
			// buffer contents are left unchanged either way.
			this.writeMask		= -1;

			this.pass			= StencilOperation.Keep;
			this.fail			= StencilOperation.Keep;
			this.zfail			= StencilOperation.Keep;
			// Direct3D compares (reference & mask) with (stencil & mask). With reference 0,
			// GreaterEqual passes only where none of the selected bits are set, and Less passes
			// only where at least one is. With mask 0 both sides are 0, so GreaterEqual always
			// passes and Less never does.
			this.function = inv ? Microsoft.DirectX.Direct3D.Compare.Less : Microsoft.DirectX.Direct3D.Compare.GreaterEqual;
		}


		// --== IManagedCategories ==--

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
			// Sorted order of the categories when CanSort reports sorting as available.
			return new string[] { "Layers", "Mode", "State" };
		}

	}
}
