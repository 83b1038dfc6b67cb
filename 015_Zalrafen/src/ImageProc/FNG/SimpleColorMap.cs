/*
 * Keeps a gradient of 2 to 16 colors in a fixed 16-slot array, with a count and an interpolation
 * choice, edited through properties Color01 to Color16. As a custom type descriptor it hides the
 * ColorNN properties past the count and orders the rest by name. GetColorMap and FromColorMap
 * convert to and from an evenly spaced ColorMap. Serialize and Deserialize write and read the
 * count, the interpolation and the active colors. ModelChanged is raised only when the count
 * changes.
 */
using System;
using System.Collections;
using System.ComponentModel;
using System.Runtime.Serialization;
using System.Drawing;

using Zalrafen.Kernel;
using Zalrafen.Kernel.IO;
using Zalrafen.Kernel.CModel;

namespace Zalrafen.ImageProc.FNG
{
	public class SimpleColorMap : ICustomTypeDescriptor, IComparer, ICloneable, IVSerializable
	{
		#region Simple ColorMap
		/// <summary>
		/// All 16 slots always exist and only the first numColors are active. Lowering the count
		/// leaves the inactive slots' colors in place, so raising it again brings them back.
		/// </summary>
		internal Color[] colors = new Color[16]; 
		internal int numColors = 2;
		internal ColorInterpolation interp = ColorInterpolation.Linear;
		
		public SimpleColorMap()
		{
			// Initial values: black -> white
			for( int i = 0; i < colors.Length; ++i )
			{
				// Slot 0 is black and every other slot white, matching the DefaultValue attributes
				// on Color01 to Color16.
				colors[ i ] = ( i == 0 ) ? Color.Black : Color.White;
			}
		}
		
		public ColorMap GetColorMap( )
		{
			// Each call builds a new editable ColorMap named Custom with the active colors spaced
			// evenly, e.g. three colors at 0, 0.5 and 1.
			return new ColorMap( "Custom", colors, numColors );
		}

		/// <summary>
		/// Copies only the entries' colors, in index order, not their positions. A map with fewer
		/// than 2 or more than 16 entries leaves this object unchanged and returns false. Slots
		/// past the new count keep their old colors.
		/// </summary>
		public bool FromColorMap( ColorMap cm )
		{
			if ( cm != null && 
					 cm.Count >= 2 && 
					 cm.Count <= 16 )
			{
				for( int i = 0; i < cm.Count; ++i )
				{
					colors[ i ] = cm[ i ].Color;
				}
				// Colors are written before the count, so ModelChanged handlers see them; no event
				// fires when the count is unchanged.
				NumColors = cm.Count;
				return true;
			}
			return false;
		}

		[Browsable(false)]
		public int NumColors
		{
			get
			{
				return numColors;
			}
			set
			{
				// Clamps to 2..16, e.g. 20 becomes 16 and 0 becomes 2. So IncreaseColors at 16 or
				// DecreaseColors at 2 changes nothing and raises no event.
				if( value < 2 )
					value = 2;
				if( value > 16 )
					value = 16;

				if( value != numColors )
				{
					numColors = value;
					if( _ModelChanged != null )
						_ModelChanged( this, EventArgs.Empty );
				}
			}
		}
		
		public void IncreaseColors( )
		{
			NumColors += 1;
		}

		public void DecreaseColors()
		{
			NumColors -= 1;
		}
		
		[Category("Color")]
		public ColorInterpolation Interpolation
		{
			get { return interp; }
			// Unlike NumColors, changing this or any color raises no ModelChanged.
			set { interp = value; }
		}
		
		/// <summary>
		/// Each ColorNN reads and writes slot NN-1; GetProperties relies on the two-digit suffix
		/// both to hide inactive slots and to sort by name.
		/// </summary>
		[Sort(1)]
		[WithAlpha(true)]
		[DefaultValue( typeof( Color ), "Black" ), Category( "Color" )]
		public Color Color01
		{ 
			get { return colors[ 0 ]; }
			set { colors[ 0 ] = value; }
		}

		[Sort(2)]
		[WithAlpha(true)]
		[DefaultValue( typeof( Color ), "White" ), Category( "Color" )]
		public Color Color02
		{ 
			get { return colors[ 1 ]; }
			set { colors[ 1 ] = value; }
		}
		
		[Sort(3)]
		[WithAlpha(true)]
		[DefaultValue( typeof( Color ), "White" ), Category( "Color" )]
		public Color Color03
		{ 
			get { return colors[ 2 ]; }
			set { colors[ 2 ] = value; }
		}

		[Sort(4)]
		[WithAlpha(true)]
		[DefaultValue( typeof( Color ), "White" ), Category( "Color" )]
		public Color Color04
		{ 
			get { return colors[ 3 ]; }
			set { colors[ 3 ] = value; }
		}

		[Sort(5)]
		[WithAlpha(true)]
		[DefaultValue( typeof( Color ), "White" ), Category( "Color" )]
		public Color Color05
		{
			get { return colors[ 4 ]; }
			set { colors[ 4 ] = value; }
		}

		[Sort(6)]
		[WithAlpha(true)]
		[DefaultValue( typeof( Color ), "White" ), Category( "Color" )]
		public Color Color06
		{ 
			get { return colors[ 5 ]; }
			set { colors[ 5 ] = value; }
		}

		[Sort(7)]
		[WithAlpha(true)]
		[DefaultValue( typeof( Color ), "White" ), Category( "Color" )]
		public Color Color07
		{ 
			get { return colors[ 6 ]; }
			set { colors[ 6 ] = value; }
		}

		[Sort(8)]
		[WithAlpha(true)]
		[DefaultValue( typeof( Color ), "White" ), Category( "Color" )]
		public Color Color08
		{ 
			get { return colors[ 7 ]; }
			set { colors[ 7 ] = value; }
		}

		[Sort(9)]
		[WithAlpha(true)]
		[DefaultValue( typeof( Color ), "White" ), Category( "Color" )]
		public Color Color09
		{ 
			get { return colors[ 8 ]; }
			set { colors[ 8 ] = value; }
		}

		[Sort(10)]
		[WithAlpha(true)]
		[DefaultValue( typeof( Color ), "White" ), Category( "Color" )]
		public Color Color10
		{
			get { return colors[ 9 ]; }
			set { colors[ 9 ] = value; }
		}

		[Sort(11)]
		[WithAlpha(true)]
		[DefaultValue( typeof( Color ), "White" ), Category( "Color" )]
		public Color Color11
		{ 
			get { return colors[ 10 ]; }
			set { colors[ 10 ] = value; }
		}

		[Sort(12)]
		[WithAlpha(true)]
		[DefaultValue( typeof( Color ), "White" ), Category( "Color" )]
		public Color Color12
		{ 
			get { return colors[ 11 ]; }
			set { colors[ 11 ] = value; }
		}

		[Sort(13)]
		[WithAlpha(true)]
		[DefaultValue( typeof( Color ), "White" ), Category( "Color" )]
		public Color Color13
		{ 
			get { return colors[ 12 ]; }
			set { colors[ 12 ] = value; }
		}

		[Sort(14)]
		[WithAlpha(true)]
		[DefaultValue( typeof( Color ), "White" ), Category( "Color" )]
		public Color Color14
		{
			get { return colors[ 13 ]; }
			set { colors[ 13 ] = value; }
		}

		[Sort(15)]
		[WithAlpha(true)]
		[DefaultValue( typeof( Color ), "White" ), Category( "Color" )]
		public Color Color15
		{
			get { return colors[ 14 ]; }
			set { colors[ 14 ] = value; }
		}

		[Sort(16)]
		[WithAlpha(true)]
		[DefaultValue( typeof( Color ), "White" ), Category( "Color" )]
		public Color Color16
		{
			get { return colors[ 15 ]; }
			set { colors[ 15 ] = value; }
		}

		private EventHandler _ModelChanged;		
		public event EventHandler ModelChanged
		{
			// Synchronized locks this instance while a handler is added or removed.
			[System.Runtime.CompilerServices.MethodImpl(System.Runtime.CompilerServices.MethodImplOptions.Synchronized)]
			add { _ModelChanged += value; }
			[System.Runtime.CompilerServices.MethodImpl(System.Runtime.CompilerServices.MethodImplOptions.Synchronized)]
			remove { _ModelChanged -= value; }
		}
		#endregion

		#region ICustomTypeDescriptor

		TypeConverter ICustomTypeDescriptor.GetConverter()
		{
			return TypeDescriptor.GetConverter( this, true );
		}
		
		EventDescriptorCollection ICustomTypeDescriptor.GetEvents(Attribute[] attributes)
		{
			return TypeDescriptor.GetEvents( this, attributes, true );
		}
		
		EventDescriptorCollection ICustomTypeDescriptor.GetEvents()
		{
			return TypeDescriptor.GetEvents( this, true );
		}
		
		String ICustomTypeDescriptor.GetComponentName()
		{
			return TypeDescriptor.GetComponentName( this, true );
		}
		
		object ICustomTypeDescriptor.GetPropertyOwner(PropertyDescriptor pd)
		{
			return this;
		}
		
		AttributeCollection ICustomTypeDescriptor.GetAttributes()
		{
			return TypeDescriptor.GetAttributes( this, true );
		}
		
		/// <summary>
		/// Filters the standard descriptors, then sorts the survivors with this object's IComparer.
		/// </summary>
		PropertyDescriptorCollection ICustomTypeDescriptor.GetProperties(Attribute[] attributes)
		{
			PropertyDescriptorCollection pd = TypeDescriptor.GetProperties( this, attributes, true );;
			PropertyDescriptorCollection res = new PropertyDescriptorCollection( new PropertyDescriptor[0] );;
			foreach( PropertyDescriptor sub in pd )
			{
				// Wenn Property "Color[n]", dann pruefen ob die Property 
				// tatsaechlich benoetigt wird! (nicht mehr als NumColors)
				if( sub.Name.StartsWith( "Color" ) )
				{
					// Color03 parses to slot 2 and is dropped when numColors is 2 or less. Any
					// property whose name starts with Color must end in a number, or int.Parse
					// throws.
					int colorIndex = int.Parse( sub.Name.Substring( 5 ) ) - 1;
					if( colorIndex >= numColors )
						continue;
				}

				// Propertie zur Liste hinzufuegen
				res.Add( sub );
			}
			return res.Sort( this );
		}

		PropertyDescriptorCollection ICustomTypeDescriptor.GetProperties()
		{
			// The unfiltered overload goes through the same hiding and sorting.
			return ( this as ICustomTypeDescriptor ).GetProperties( null );
		}
		
		object ICustomTypeDescriptor.GetEditor(Type editorBaseType)
		{
			return TypeDescriptor.GetEditor( this, editorBaseType, true );
		}
		
		PropertyDescriptor ICustomTypeDescriptor.GetDefaultProperty()
		{
			return TypeDescriptor.GetDefaultProperty( this, true );
		}
		
		EventDescriptor ICustomTypeDescriptor.GetDefaultEvent()
		{
			return TypeDescriptor.GetDefaultEvent( this, true );
		}
		
		String ICustomTypeDescriptor.GetClassName()
		{
			return TypeDescriptor.GetClassName( this, true );
		}

		int IComparer.Compare(object x, object y)
		{
			PropertyDescriptor a = x as PropertyDescriptor;
			PropertyDescriptor b = y as PropertyDescriptor;
			if( a == null || b == null )
				throw new ArgumentException();

			// Plain name order; the zero-padded suffix keeps Color02 before Color10.
			return a.Name.CompareTo( b.Name );
		}

		#endregion

		public override string ToString()
		{
			return "Color Map";
		}
		
		public override int GetHashCode()
		{
			// Equal maps always share numColors, so hashing on it alone agrees with Equals.
			return numColors;
		}
		
		public override bool Equals(object obj)
		{
			SimpleColorMap o = obj as SimpleColorMap;
			// Inactive slots are ignored. Color equality also compares names, so a named color and
			// an ARGB color of the same value are unequal.
			bool same = o != null && o.numColors == numColors && o.interp == interp;
			if( !same )
				return false;

			for( int i = 0; i < numColors; ++i )
			{
				if( o.colors[ i ] != colors[ i ] )
					return false;
			}

			return true;
		}
	
		#region ICloneable Member
		object ICloneable.Clone( )
		{
			return Clone( );
		}

		public SimpleColorMap Clone( )
		{
			// Color is a struct, so cloning the array copies every slot, inactive ones included;
			// ModelChanged handlers are not carried over.
			SimpleColorMap newColorMap = new SimpleColorMap();
			newColorMap.colors = ( Color[] ) colors.Clone( );
			newColorMap.numColors = numColors;
			newColorMap.interp = interp;
			return newColorMap;
		}
		#endregion
		#region IVSerializable Members

		public void Serialize(ISerializer serializer, StreamingContext context)
		{
			// Writes the version, the count as a byte, the interpolation as a byte, then one ARGB
			// int per active color; Deserialize reads them back in this order.
			serializer.WriteVersion(1);
			serializer.Write((byte)numColors);
			serializer.Write((byte)interp);
			for(int i = 0; i < numColors; ++i)
				serializer.Write(colors[i].ToArgb());
		}

		public void Deserialize(IDeserializer deserializer, StreamingContext context)
		{
			deserializer.ReadVersion(1);
			// Sets the field directly, so neither clamping nor ModelChanged applies.
			numColors = deserializer.ReadByte();
			interp = (ColorInterpolation) deserializer.ReadByte();
			// Slots past the count hold default Color values rather than the constructor's white,
			// and the colors read back are unnamed.
			colors = new Color[16];
			for(int i = 0; i < numColors; ++i)
			{
				colors[i] = Color.FromArgb(deserializer.ReadInt32());
			}
		}

		#endregion
	}
}
