/*
 * ColorMap holds a gradient as a list of ColorMapEntry stops, each a position with a color, and
 * Fill samples it into a color array through an IColorInterpolator. Every mutation runs between
 * BeginUpdate and EndUpdate, and the outermost EndUpdate sorts the used part of the array by
 * position. The map also subscribes to each entry's PositionChanged event, so moving a stop
 * re-sorts it. The predefined maps are built read-only, which makes their mutators throw; Fill and
 * Clone work on a writable copy instead.
 */
using System.Drawing;
using System.Collections;
using System;

namespace Zalrafen.ImageProc.FNG
{
	public class ColorMap : ICollection, ICloneable
	{
		/// <summary>
		/// The listed colors are spread evenly, so Spectrum's seven colors sit at i/6, with Red at
		/// both 0 and 1.
		/// </summary>
		public static readonly ColorMap Spectrum = new ColorMap(
			"Spectrum", true,
			Color.Red, Color.Yellow, Color.Green,
			Color.Cyan, Color.Blue, Color.Magenta,
			Color.Red
		);
		public static readonly ColorMap BlackToWhite = new ColorMap(
			"Black to White", true,
			Color.Black,
			Color.White
		);
		public static readonly ColorMap WhiteToBlack = new ColorMap(
			"White to Black", true,
			Color.White,
			Color.Black
		);
		public static readonly ColorMap WhiteChrome = new ColorMap(
			"White Chrome", true,
			Color.Black,
			Color.White,
			Color.Gray
		);		
		public static readonly ColorMap RedChrome = new ColorMap(
			"Red Chrome", true,
			Color.Red,
			Color.White,
			Color.FromArgb(255,127,127)
		);
		public static readonly ColorMap Lightning = new ColorMap(
			"Lightning", true,
			Color.FromArgb(0,0,32),
			Color.Blue,
			Color.White
		);
		public static readonly ColorMap Fire = new ColorMap(
			"Fire", true,
			Color.Black,
			Color.Red,
			Color.Yellow,
			Color.White
		);
		public static readonly ColorMap Terrain = new ColorMap(
			"Terrain", true,
			Color.FromArgb(176,156,40),
			Color.FromArgb(86,180,24),
			Color.FromArgb(203,218,214),
			Color.White
		);	
		public static readonly ColorMap Sky = new ColorMap(
			"Sky", true,
			Color.FromArgb(54,98,163),
			Color.FromArgb(74,168,213),
			Color.FromArgb(238,238,238),
			Color.FromArgb(218,218,218)
		);	
			                                                                           
		public static readonly ColorMap Stripes = new ColorMap(
			"Stripes", true,
			Color.White,
			Color.Black,
			Color.White,
			Color.Black,
			Color.White,
			Color.Black,
			Color.White,
			Color.Black,
			Color.White,
			Color.Black,
			Color.White,
			Color.Black
			);

		
		/// <summary>
		/// Static fields initialize in textual order, so every map listed here is already built
		/// when the array is created.
		/// </summary>
		public static readonly ColorMap[] PreDefined = new ColorMap[] 
		{
			Spectrum , BlackToWhite, WhiteToBlack,
			WhiteChrome, RedChrome, 
			Lightning, Fire, Terrain, 
			Sky, Stripes
		};

		string name;
		/// <summary>
		/// The capacity can exceed entryCount, and only slots below entryCount hold entries.
		/// </summary>
		ColorMapEntry[] entries;
		int entryCount;
		bool readOnly;

		/// <summary>
		/// Nesting depth of BeginUpdate calls; sorting waits until it drops back to zero.
		/// </summary>
		int updating;

		public string Name
		{
			get { return name; }
			set
			{
				if (readOnly)
					throw new InvalidOperationException("read only collection");

				name = value;
			}
		}

		public bool ReadOnly { get { return readOnly; } }

		public ColorMap()
			: this("<unnamed>")
		{
		}

		public ColorMap(string name)
			: this(name, false, new Color[] { })
		{
		}

		public ColorMap(string name, Color[] colors, int count)
			: this(name, false, count, colors)
		{
		}

		public ColorMap(string name, params Color[] colors)
			: this(name, false, colors)
		{
		}

		private ColorMap(string name, bool readOnly, params Color[] colors)
			: this(name, readOnly, colors.Length, colors)
		{
		}

		/// <summary>
		/// Stop i is placed at i/(count-1), so three colors land at 0, 0.5 and 1, and a single
		/// color lands at 0. A null array, a count of zero or less, or an array shorter than count
		/// leaves the map empty.
		/// </summary>
		private ColorMap(string name, bool readOnly, int count, Color[] colors)
		{
			this.name = name;
			this.BeginUpdate();

			if (colors != null && count > 0 && colors.Length >= count)
			{
				if (count > 1)
				{
					for (int i = 0; i < count; i++)
						this.Add((float)i / (float)(count - 1), colors[i]);
				}
				else
					this.Add(0, colors[0]);
			}

			this.EndUpdate();
			// Set only after the stops are added, because Insert throws on a read-only map.
			this.readOnly = readOnly;
		}

		public void BeginUpdate()
		{
			updating++;
		}

		public void EndUpdate()
		{
			// Sorting once at the outermost EndUpdate batches nested changes. Array.Sort orders
			// the entries through ColorMapEntry's comparison by position.
			if (--updating == 0 && entryCount > 0)
				Array.Sort(entries, 0, entryCount);
		}

		/// <summary>
		/// An empty update pair re-sorts the entries after a stop moves, unless an outer update is
		/// still open.
		/// </summary>
		void entry_PositionChanged(object sender, EventArgs e)
		{
			BeginUpdate();
			EndUpdate();
		}

		public ColorMapEntry this[int index]
		{
			get
			{
				if (index < 0 || index >= entryCount)
					throw new IndexOutOfRangeException();

				return this.entries[index];
			}
			set
			{
				if (readOnly)
					throw new InvalidOperationException("read only collection");
				if (index < 0 || index >= entryCount)
					throw new IndexOutOfRangeException();

				// If the value is already at this index, nothing happens; if it sits elsewhere,
				// the setter throws. Otherwise the event subscription moves to the new entry, and
				// the closing sort may relocate it.
				int i = IndexOf(value);
				if (i >= 0)
				{
					if (i != index)
						throw new InvalidOperationException("entry aleady exists");
					return;
				}
				BeginUpdate();

				entries[index].PositionChanged -= new EventHandler(entry_PositionChanged);
				entries[index] = value;
				entries[index].PositionChanged += new EventHandler(entry_PositionChanged);

				EndUpdate();
			}
		}

		/// <summary>
		/// The capacity starts at 2 and doubles when full. Insert calls this first, so at least one
		/// free slot exists.
		/// </summary>
		private void Grow()
		{
			if (this.entries == null)
				this.entries = new ColorMapEntry[2];
			else if (this.entries.Length == this.entryCount)
			{
				ColorMapEntry[] grownEntries = new ColorMapEntry[this.entries.Length * 2];
				Array.Copy(this.entries, 0, grownEntries, 0, this.entries.Length);
				this.entries = grownEntries;
			}
		}

		public void Clear()
		{
			if (readOnly)
				throw new InvalidOperationException("read only collection");

			BeginUpdate();
			try
			{
				// Removing from the end means no elements have to be shifted.
				while (this.Count > 0)
					RemoveAt(entryCount - 1);
			}
			finally { EndUpdate(); }
		}

		public int Add(float position, Color color)
		{
			return Add(new ColorMapEntry(position, color));
		}

		public int Add(ColorMapEntry entry)
		{
			// The entry is appended, and the EndUpdate inside Insert then sorts it into place
			// unless an outer update is open.
			this.Insert(this.entryCount, entry);
			return this.entryCount - 1;
		}

		public void Insert(int index, ColorMapEntry entry)
		{
			if (readOnly)
				throw new InvalidOperationException("read only collection");
			if (entry == null)
				throw new ArgumentNullException("entry");
			if (index < 0 || index > entryCount)
				throw new IndexOutOfRangeException();

			// IndexOf compares references, so the same instance twice is rejected, but two
			// distinct entries with equal position and color are both accepted.
			if (Contains(entry))
				throw new ArgumentException("entry already exists");

			BeginUpdate();
			try
			{
				this.Grow();

				// Shifts the tail right by one to open the slot; Array.Copy handles the
				// overlapping ranges.
				Array.Copy(this.entries, index, this.entries, index + 1, this.entryCount - index);
				entries[index] = entry;
				entryCount++;
				entry.PositionChanged += new EventHandler(entry_PositionChanged);
			}
			finally { EndUpdate(); }
		}

		public void Remove(ColorMapEntry entry)
		{
			int index = IndexOf(entry);

			if (index >= 0)
				RemoveAt(index);
		}

		public void RemoveAt(int index)
		{
			if (readOnly)
				throw new InvalidOperationException("read only collection");
			if (index < 0 || index >= entryCount)
				throw new IndexOutOfRangeException();

			BeginUpdate();
			try
			{
				entries[index].PositionChanged -= new EventHandler(entry_PositionChanged);
				Array.Copy(this.entries, index + 1, this.entries, index, this.entryCount - index - 1);
				// Clears the vacated last slot.
				entries[--entryCount] = null;
			}
			finally { EndUpdate(); }
		}

		public bool Contains(ColorMapEntry entry)
		{
			return IndexOf(entry) >= 0;
		}

		public int IndexOf(ColorMapEntry entry)
		{
			if (entry == null)
				return -1;

			for (int i = 0; i < entryCount; i++)
				if (entries[i] == entry)
					return i;

			return -1;
		}

		#region ICollection Members

		public bool IsSynchronized
		{
			get { return false; }
		}

		public int Count
		{
			get { return this.entryCount; }
		}

		public void CopyTo(Array array, int index)
		{
			if (entryCount > 0)
				Array.Copy(entries, 0, array, index, entryCount);
		}

		public object SyncRoot
		{
			get { return this; }
		}

		#endregion

		#region IEnumerable Members

		/// <summary>
		/// Enumerates a snapshot copy, so changing the map during a foreach does not disturb the
		/// iteration.
		/// </summary>
		public IEnumerator GetEnumerator()
		{
			var tmp = new ColorMapEntry[entryCount];
			if (entryCount > 0)
				Array.Copy(entries, 0, tmp, 0, entryCount);

			return tmp.GetEnumerator();
		}

		#endregion

		/// <summary>
		/// Guarantees stops at 0 and 1. An empty map gets black at both ends; otherwise the first
		/// color is copied to 0 and the last color to 1. For example, a single red stop at 0.5
		/// becomes red at 0, 0.5 and 1. Because this mutates the map, it throws on a read-only map.
		/// </summary>
		public bool Validate()
		{
			BeginUpdate();
			if (entryCount == 0)
			{
				Add(0.0f, Color.Black);
				Add(1f, Color.Black);
			}
			else
			{
				if (this[0].Position > 0)
					Insert(0, new ColorMapEntry(0, this[0].Color));

				if (this[entryCount - 1].Position < 1)
					Add(1f, this[entryCount - 1].Color);
			}
			EndUpdate();
			return Count >= 2;
		}

		public void Fill(Color[] colorArray, IColorInterpolator interpolator)
		{
			// Validating a clone leaves this map unchanged and allows read-only maps to be filled.
			var map = Clone();

			if (colorArray != null && colorArray.Length > 0
				&& map.Validate())
			{
				// Sample c sits at c/length, so four samples fall at 0, 0.25, 0.5 and 0.75, and
				// the last one stays below 1.
				float count = 1.0f / colorArray.Length;
				int index = 1;
				float segmentStart = 0;
				float t = 0;
				int c = 0;
				ColorMapEntry fromEntry = map.entries[0],
					toEntry = map.entries[index];

				var dist = toEntry.Position - fromEntry.Position;
				// Skips leading segments whose stops share a position, so dist is not zero while
				// later entries remain.
				while (dist == 0 && index < map.entryCount - 1)
				{
					index++;
					fromEntry = toEntry;
					toEntry = map.entries[index];
					dist = toEntry.Position - fromEntry.Position;
				}

				do
				{
					// t is the sample's fraction within the current segment. For example, with
					// stops at 0 and 0.5, the sample at 0.25 gives t = 0.5.
					t = (segmentStart - fromEntry.Position) / dist;
					colorArray[c] = interpolator.Interpolate(fromEntry.Color, toEntry.Color, t);

					segmentStart += count;

					#region switch to next color segment
					// Advances while the next sample lies past the segment end; the inner loop
					// also skips zero-width segments. Movement stops at the last entry, so any
					// remaining samples stay in the final segment.
					while (segmentStart > toEntry.Position && index < map.entryCount - 1)
					{
						do
						{
							index++;
							fromEntry = toEntry;
							toEntry = map.entries[index];
							dist = toEntry.Position - fromEntry.Position;
						} while (dist == 0 && index < map.entryCount - 1);
					}
					#endregion

					c++;
				} while (c < colorArray.Length);
			}
		}

		#region IClonable Members

		object ICloneable.Clone()
		{
			return Clone();
		}

		public ColorMap Clone()
		{
			// The copy keeps the name, is always writable, and gets cloned entries so position
			// events on the copy never reach this map.
			var clone = new ColorMap(name, false, new Color[] { });

			clone.BeginUpdate();
			foreach (ColorMapEntry e in this)
				clone.Add(e.Clone());
			clone.EndUpdate();

			return clone;
		}

		#endregion

		public override string ToString()
		{
			return name;
		}
	}

	/// <summary>
	/// A single gradient stop; comparison uses only the position, and cloning copies position and
	/// color.
	/// </summary>
	public class ColorMapEntry : IComparable, ICloneable
	{
		private float position;
		private Color color;

		public float Position
		{
			get { return position; }
			set
			{
				// The value is clamped to [0, 1], and PositionChanged fires only on a real change,
				// which makes the owning map re-sort.
				if (value < 0)
					value = 0;
				else if (value > 1)
					value = 1;

				if (value != position)
				{
					position = value;
					if (PositionChanged != null)
						PositionChanged(this, EventArgs.Empty);
				}
			}
		}

		public event EventHandler PositionChanged;

		public Color Color
		{
			get { return color; }
			set { color = value; }
		}

		public ColorMapEntry(float position, Color color)
		{
			// Stores the position unclamped and raises no event, unlike the Position setter.
			this.position = position;
			this.color = color;
		}

		public override string ToString()
		{
			return string.Format("{0} @ {1}", color, position);
		}

		#region IComparable Members

		int IComparable.CompareTo(object obj)
		{
			// Any object that is not a ColorMapEntry becomes null here, so it throws
			// ArgumentException.
			return this.CompareTo(obj as ColorMapEntry);
		}

		public int CompareTo(ColorMapEntry entry)
		{
			if (entry == null)
				throw new ArgumentException();

			// Returns -1, 0 or 1; equal positions compare as 0.
			return Math.Sign(position - entry.position);
		}

		#endregion

		#region ICloneable Members

		object ICloneable.Clone()
		{
			return Clone();
		}

		public ColorMapEntry Clone()
		{
			// The copy has no PositionChanged subscribers.
			return new ColorMapEntry(position, color);
		}

		#endregion
	}
}
