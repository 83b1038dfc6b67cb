/*
 * Holds a gradient as ColorMapEntry objects (each a position and a color) in a growable array. The
 * array is kept sorted by the entries' own comparison. Every change runs inside
 * BeginUpdate/EndUpdate, a nesting counter that sorts only when the outermost pair closes. Each
 * held entry's PositionChanged event runs the same pair, so a moved entry gets re-sorted. Fill
 * works on a clone: Validate pads the clone to span 0..1, then an IColorInterpolator blends each
 * output slot from the two entries around it.
 */
using System;
using System.Drawing;
using System.Collections;

namespace Zalrafen.ImageProc.FNG
{
	public class ColorMap : ICollection, ICloneable
	{
		/// <summary>
		/// Colors are spread evenly, so Spectrum's seven colors sit at 0, 1/6, ..., 1. These maps
		/// are read-only, and Clone gives an editable copy.
		/// </summary>
		public static readonly ColorMap Spectrum = new ColorMap(
			"Spectrum", true, Color.Red, Color.Yellow, Color.Green, Color.Cyan, Color.Blue, Color.Magenta, Color.Red);
		public static readonly ColorMap BlackToWhite = new ColorMap(
			"Black to White", true, Color.Black, Color.White);
		public static readonly ColorMap WhiteToBlack = new ColorMap(
			"White to Black", true, Color.White, Color.Black);
		public static readonly ColorMap WhiteChrome = new ColorMap(
			"White Chrome", true, Color.Black, Color.White, Color.Gray);
		public static readonly ColorMap RedChrome = new ColorMap(
			"Red Chrome", true, Color.Red, Color.White, Color.FromArgb(255, 127, 127));
		public static readonly ColorMap Lightning = new ColorMap(
			"Lightning", true, Color.FromArgb(0, 0, 32), Color.Blue, Color.White);
		public static readonly ColorMap Fire = new ColorMap(
			"Fire", true, Color.Black, Color.Red, Color.Yellow, Color.White);
		public static readonly ColorMap Terrain = new ColorMap(
			"Terrain", true, Color.FromArgb(176, 156, 40), Color.FromArgb(86, 180, 24), Color.FromArgb(203, 218, 214), Color.White);
		public static readonly ColorMap Sky = new ColorMap(
			"Sky", true, Color.FromArgb(54, 98, 163), Color.FromArgb(74, 168, 213), Color.FromArgb(238, 238, 238), Color.FromArgb(218, 218, 218));
		public static readonly ColorMap Stripes = new ColorMap(
			"Stripes", true, Color.White, Color.Black, Color.White, Color.Black, Color.White, Color.Black, Color.White, Color.Black, Color.White, Color.Black, Color.White, Color.Black);
		
		/// <summary>
		/// Static initializers run in textual order, so this array is built after the maps above
		/// exist.
		/// </summary>
		public static readonly ColorMap[] PreDefined = new ColorMap[] { 
																																	Spectrum, 
																																	BlackToWhite,
																																	WhiteToBlack, 
																																	WhiteChrome, 
																																	RedChrome, 
																																	Lightning, 
																																	Fire, 
																																	Terrain, 
																																	Sky, 
																																	Stripes };

		private string						name;
		private ColorMapEntry[]		entries;
		private int								entryCount;
		private bool							readOnly;
		/// <summary>
		/// Nesting depth of BeginUpdate calls.
		/// </summary>
		private int								updating;

		public string Name
		{
			get { return name; }
			set 
			{ 
				if ( readOnly )
					throw new InvalidOperationException( "read only collection" );

				name = value;
			}
		}

		public bool ReadOnly
		{
			get { return readOnly; }
		}

		public ColorMap() : this( "<unnamed>" ) { }

		public ColorMap( string name )
			: this( name, false, new Color[0] ) { }

		public ColorMap( string name, Color[] colors, int count )
			: this( name, false, count, colors ) { }

		public ColorMap( string name, params Color[] colors )
			: this( name, false, colors ) { }

		private ColorMap( string name, bool readOnly, params Color[] colors)
			: this( name, readOnly, colors.Length, colors) { }
		
		/// <summary>
		/// Spreads the first count colors evenly at i/(count-1), e.g. three colors land at 0, 0.5
		/// and 1, and a single color lands at 0. A null array, a count of zero or less, or an array
		/// shorter than count leaves the map empty.
		/// </summary>
		private ColorMap( string name, bool readOnly, int count, params Color[] colors )
		{
			this.name = name;

			BeginUpdate( );
			
			if( colors != null && count > 0 && colors.Length >= count )
			{
				if( count > 1 )
				{
					for( int i = 0; i < count; i++ )
					{
						Add( (float)i / (float)( count - 1 ), colors[i] );
					}
				}
				else
					Add( 0.0f, colors[0] );
			}

			EndUpdate( );
			
			// Set only after filling, because Add refuses to touch a read-only map.
			this.readOnly = readOnly;
		}

		public void BeginUpdate( )
		{
			updating++;
		}
		
		/// <summary>
		/// Must pair with an earlier BeginUpdate. Only the call that brings the counter to zero
		/// sorts, and it sorts only the live range, so null spare slots never reach the comparison.
		/// </summary>
		public void EndUpdate( )
		{
			if( ( --updating == 0 ) && ( entryCount > 0 ) )
				Array.Sort( entries, 0, entryCount );
		}
		
		/// <summary>
		/// The empty update pair re-sorts at once, or leaves the sort to the outer EndUpdate when a
		/// batch is open.
		/// </summary>
		private void entry_PositionChanged( object sender, EventArgs e )
		{
			BeginUpdate( );
			EndUpdate( );
		}

		public ColorMapEntry this[int index]
		{
			get
			{
				if ( index < 0 || index >= entryCount )
					throw new IndexOutOfRangeException( );

				return entries[index];
			}

			// Entries match by reference: assigning the entry already at index does nothing, and
			// assigning one held at another index throws. The event subscription moves from the
			// old entry to the new one, and EndUpdate may then sort the new entry to another
			// index.
			set
			{
				if ( readOnly )
					throw new InvalidOperationException( "read only collection" );

				if( index < 0 || index >= entryCount )
					throw new IndexOutOfRangeException( );

				int entryIndex = IndexOf(value);

				if ( entryIndex >= 0 )
				{
					if ( entryIndex != index)
						throw new InvalidOperationException( "entry aleady exists" );

					return;
				}

				BeginUpdate( );
				entries[index].PositionChanged -= new EventHandler( entry_PositionChanged );
				entries[index] = value;
				entries[index].PositionChanged += new EventHandler( entry_PositionChanged );
				EndUpdate( );
			}
		}

		/// <summary>
		/// The first use allocates two slots, and a full array doubles, so capacity goes 2, 4, 8.
		/// </summary>
		private void Grow()
		{
			if( entries == null )
			{
				entries = new ColorMapEntry[2];
			}
			else if ( entries.Length == entryCount )
			{
				ColorMapEntry[] newEntries = new ColorMapEntry[entries.Length * 2];
				Array.Copy( entries, 0, newEntries, 0, entries.Length );
				entries = newEntries;
			}
		}
		
		public void Clear()
		{
			if ( readOnly )
				throw new InvalidOperationException( "read only collection" );

			BeginUpdate( );
			try
			{
				// Removing from the end avoids shifting, and the outer update keeps any sort from
				// running between removals.
				while(Count > 0)
					RemoveAt(entryCount-1);
			}
			finally
			{
				EndUpdate( );
			}
		}

		public int Add(float position, Color color)
		{
			return Add( new ColorMapEntry( position, color ) );
		}
		
		public int Add(ColorMapEntry entry)
		{
			Insert( entryCount, entry );
			return entryCount-1;
		}

		/// <summary>
		/// index must be in 0..Count, where Count appends. The same instance cannot be added twice,
		/// though two distinct entries with equal position and color can. The index only places the
		/// entry until the outermost EndUpdate sorts.
		/// </summary>
		public void Insert(int index, ColorMapEntry entry)
		{
			if ( readOnly )
				throw new InvalidOperationException( "read only collection" );

			if ( entry == null )
				throw new ArgumentNullException( );

			if ( index < 0 || index > entryCount )
				throw new IndexOutOfRangeException( );

			if ( Contains( entry ) )
				throw new ArgumentException( "entry already exists" );

			BeginUpdate( );
			try
			{
				Grow();
				// Shifts the tail right by one; when appending, zero items move.
				Array.Copy(entries, index, entries, index + 1, entryCount - index);

				entries[index] = entry;
				entryCount++;

				entry.PositionChanged += new EventHandler( entry_PositionChanged );
			}
			finally
			{
				EndUpdate( );
			}
		}

		public void Remove(ColorMapEntry entry)
		{
			int index = IndexOf(entry);

			if(index >= 0)
				RemoveAt(index);
		}
		
		public void RemoveAt(int index)
		{
			if ( readOnly )
				throw new InvalidOperationException( "read only collection" );

			if ( index < 0 || index >= entryCount )
				throw new IndexOutOfRangeException( );

			BeginUpdate( );
			try
			{
				entries[index].PositionChanged -= new EventHandler( entry_PositionChanged );

				// Shifts the tail left over the removed slot, then nulls the old last slot and
				// decrements the count; e.g. with three entries, removing index 0 moves two and
				// nulls slot 2.
				Array.Copy(entries, index + 1, entries, index, entryCount - index - 1);
				entries[entryCount-- - 1] = null;
			}
			finally
			{
				EndUpdate( );
			}
		}

		public bool Contains(ColorMapEntry entry)
		{
			return( IndexOf(entry) >= 0 );
		}
		
		/// <summary>
		/// Compares by reference, so an equal but distinct entry is not found.
		/// </summary>
		public int IndexOf(ColorMapEntry entry)
		{
			if(entry == null)
				return -1;

			for( int i = 0 ; i < entryCount; i++ )
				if ( object.ReferenceEquals( entries[i], entry ) )
					return i;

			return -1;
		}

		#region ICollection Member
		public bool IsSynchronized
		{
			get { return false; }
		}

		public int Count
		{
			get { return entryCount; }
		}

		public void CopyTo(Array array, int index)
		{
			if(entryCount > 0)
				Array.Copy(entries, 0, array, 0, entryCount);
		}

		public object SyncRoot
		{
			get { return this; }
		}
		#endregion
		
		#region IEnumerable Member
		public IEnumerator GetEnumerator( )
		{
			// Enumerates a snapshot, so the map can change while a loop runs; the entries
			// themselves are shared.
			ColorMapEntry[] entriesCopy = new ColorMapEntry[entryCount];

			if(entryCount > 0)
				Array.Copy(entries, 0, entriesCopy, 0, entryCount);
			
			return entriesCopy.GetEnumerator();
		}
		#endregion

		/// <summary>
		/// Changes this map so it covers 0..1. An empty map gets black at 0 and at 1; otherwise the
		/// first color is repeated at 0 and the last at 1 when the ends fall short. On a read-only
		/// map this throws through Insert or Add.
		/// </summary>
		public bool Validate( )
		{
			BeginUpdate( );
			
			if ( entryCount == 0 )
			{
				Add( 0.0f, Color.Black );
				Add( 1.0f, Color.Black );
			}
			else
			{
				// Sorting is deferred here, so after this Insert index 0 is the new entry and
				// entryCount-1 is still the previous last.
				if ( this[0].Position > 0.0 )
					Insert( 0, new ColorMapEntry( 0, this[0].Color ) );

				if ( this[ entryCount - 1 ].Position < 1.0 )
					Add( 1.0f, this[ entryCount - 1 ].Color );
			}
			EndUpdate();

			return( Count >= 2 );
		}

		public void Fill( Color[] colorArray, IColorInterpolator interpolator )
		{
			// Validate changes the map it runs on, so it runs on a copy and the caller's map stays
			// as built.
			ColorMap colMap = Clone( );
			if ( colorArray == null || colorArray.Length == 0 )
				return;

			if ( !colMap.Validate( ) )
				return;

			// Sample k sits at t = k/N, so t never reaches 1; with N = 4, a black-to-white map
			// gives offsets 0, 0.25, 0.5 and 0.75.
			float invColorArrayLength = 1.0f / colorArray.Length;
			int colorMapEntryIndex = 1;

			float t = 0.0f;
			float offset = 0.0f; // offset inside color map from left entry to right color map.
			int colorArrayIndex = 0;
			ColorMapEntry leftEntry = colMap.entries[0];
			ColorMapEntry rightEntry = colMap.entries[colorMapEntryIndex];
			float entryRange = rightEntry.Position - leftEntry.Position;

			do
			{
				offset = (t - leftEntry.Position) / entryRange;
				colorArray[colorArrayIndex] = interpolator.Interpolate( leftEntry.Color, rightEntry.Color, offset );

				t += invColorArrayLength;
				colorArrayIndex++;
				// Advances only once t strictly passes the right end, so a sample exactly on an
				// entry uses the left segment at offset 1. The inner loop skips zero-width
				// segments and segments t already passed, stopping at the last segment.
				if ( t > rightEntry.Position && colorMapEntryIndex < colMap.entryCount - 1 )
				{
					do
					{
						colorMapEntryIndex++;
						leftEntry = rightEntry;
						rightEntry = colMap.entries[colorMapEntryIndex];
						entryRange = rightEntry.Position - leftEntry.Position;
					}
					while ( ( entryRange == 0.0f || t > rightEntry.Position ) && colorMapEntryIndex < colMap.entryCount - 1 );
				}

			} while ( colorArrayIndex < colorArray.Length );
		}

		#region ICloneable Member
		object ICloneable.Clone( )
		{
			return Clone( );
		}
		
		/// <summary>
		/// Gives an editable copy with the same name and cloned entries, added in one batch so it
		/// sorts once.
		/// </summary>
		public ColorMap Clone( )
		{
			ColorMap colorMap = new ColorMap( name, false, new Color[0] );

			colorMap.BeginUpdate( );

			foreach ( ColorMapEntry colorMapEntry in this )
				colorMap.Add( colorMapEntry.Clone( ) );

			colorMap.EndUpdate( );

			return colorMap;
		}
		#endregion

		public override string ToString()
		{
			return name;
		}
	}
}
