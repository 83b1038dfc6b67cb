/*
 * Models a one-dimensional gradient as two location-sorted lists of stops, one for colors and one
 * for opacities, and turns it into pixels or a compact string. The constructor subscribes to both
 * ObservableCollections so every added stop is watched. When a stop's Location changes, it is
 * moved within its list to keep the sort that InterpolateColor and InsertStop depend on.
 * InterpolateColor blends the neighboring stops of each list at a position, and
 * GeneratePixelBuffer, GenerateBitmap and GeneratePixels_F32 sample it across an image. ToString
 * and FromString write and read a ';'-separated text form, and FreePixels releases the unmanaged
 * buffers the generators return.
 */
using System;
using System.Diagnostics;
using System.Runtime.InteropServices;
using System.Drawing;
using System.Drawing.Imaging;
using System.ComponentModel;
using System.Runtime.CompilerServices;
using System.Collections.ObjectModel;
using System.Collections.Specialized;

namespace Zalrafen.Kernel.Gfx.Gradients
{
	/// <summary>
	/// Represents a gradient made of color and opacity stops.
	/// </summary>
	public class Gradient : INotifyPropertyChanged
	{
		#region GradientType enum

		/// <summary>
		/// Selects how pixels are written: A puts the opacity into every channel in place of the
		/// color, and ToString emits color stops only for RGBA.
		/// </summary>
		public enum GradientType
		{
			RGBA = 0,
			A = 1,
			Gray = 2,
		};

		#endregion

		#region Gradient Stop classes

		/// <summary>
		/// Base for both stop kinds; raises PropertyChanging before and PropertyChanged after a
		/// change, and the gradient's sorting handlers react to the "Location" name that
		/// CallerMemberName supplies from the setter.
		/// </summary>
		public abstract class GradientStop : INotifyPropertyChanging, INotifyPropertyChanged
		{
			[DebuggerBrowsable(DebuggerBrowsableState.Never)]
			private float _location;

			public GradientStop(float location)
			{
				// Locations pass through Engine.Misc.Clamp with bounds 0 and 1, both here and in
				// the setter.
				_location = Engine.Misc.Clamp(location, 0, 1);
			}


			public float Location
			{
				get
				{
					return _location;
				}

				set
				{
					// Notifies only when the incoming value differs, so setting the same location
					// again does not trigger a re-sort.
					if (value != _location)
					{
						NotifyPropertyChanging();
						_location = Engine.Misc.Clamp(value, 0, 1);
						NotifyPropertyChanged();
					}
				}
			}


			#region INotifyPropertyChanging Members

			public event PropertyChangingEventHandler PropertyChanging;

			protected void NotifyPropertyChanging([CallerMemberName] string propertyName = null)
			{
				var handler = PropertyChanging;

				if (handler != null)
					handler(this, new PropertyChangingEventArgs(propertyName));
			}

			#endregion

			#region INotifyPropertyChanged Members

			public event PropertyChangedEventHandler PropertyChanged;

			protected void NotifyPropertyChanged([CallerMemberName] string propertyName = null)
			{
				var handler = PropertyChanged;

				if (handler != null)
					handler(this, new PropertyChangedEventArgs(propertyName));
			}

			#endregion
		}

		public class ColorStop : GradientStop
		{
			[DebuggerBrowsable(DebuggerBrowsableState.Never)]
			private ColorF _color;


			public ColorStop(float location, ColorF color) : base(location)
			{
				_color = color;
			}

			/// <summary>
			/// Used by the Gradient copy constructor to duplicate each color stop.
			/// </summary>
			public ColorStop(ColorStop stop) : this(stop.Location, new ColorF(stop.Color))
			{ }


			public ColorF Color
			{
				get
				{
					return _color;
				}

				// Raises both events on every assignment, even for an equal value; color changes
				// never reorder the list.
				set
				{
					NotifyPropertyChanging();
					_color = value;
					NotifyPropertyChanged();
				}
			}
		}

		public class OpacityStop : GradientStop
		{
			[DebuggerBrowsable(DebuggerBrowsableState.Never)]
			private float _opacity = 1;


			/// <summary>
			/// Opacity is stored as given; InterpolateColor and FromString apply ColorF.ClampF
			/// where it is read or parsed.
			/// </summary>
			public OpacityStop(float location, float opacity) : base(location)
			{
				_opacity = opacity;
			}

			public OpacityStop(OpacityStop stop) : this(stop.Location, stop.Opacity)
			{ }


			public float Opacity
			{
				get
				{
					return _opacity;
				}

				set
				{
					if (value != _opacity)
					{
						NotifyPropertyChanging();
						_opacity = value;
						NotifyPropertyChanged();
					}
				}
			}
		}
		#endregion

		/// <summary>
		/// The gradient type.
		/// </summary>
		[DebuggerBrowsable(DebuggerBrowsableState.Never)]
		private GradientType _type;

		/// <summary>
		/// The opacity
		/// </summary>
		[DebuggerBrowsable(DebuggerBrowsableState.Never)]
		private ObservableCollection<OpacityStop> _opacityStops = new ObservableCollection<OpacityStop>();

		/// <summary>
		/// The colors.
		/// </summary>
		[DebuggerBrowsable(DebuggerBrowsableState.Never)]
		public ObservableCollection<ColorStop> _colorStops = new ObservableCollection<ColorStop>();


		/// <summary>
		/// Initializes a new instance of the <see cref="Gradient"/> class.
		/// </summary>
		public Gradient()
		{
			// Subscribing here means stops later added to either collection get a PropertyChanged
			// handler through the CollectionChanged callbacks, including those the copy
			// constructor adds.
			OpacityStops.CollectionChanged += OnOpacityStopsCollectionChanged;
			ColorStops.CollectionChanged += OnColorStopsCollectionChanged;
		}

		/// <summary>
		/// Initializes a new instance of the <see cref="Gradient"/> class as a copy of another gradient.
		/// </summary>
		/// <param name="gradient">The gradient to copy.</param>
		public Gradient(Gradient gradient)
			: this()
		{
			// Stops are rebuilt through their copy constructors, so edits to the new gradient's
			// stops leave the source's stops alone, and adding them raises CollectionChanged so
			// each copy gets subscribed.
			_type = gradient._type;

			foreach (var stop in gradient.OpacityStops)
				_opacityStops.Add(new OpacityStop(stop));
			foreach (var stop in gradient.ColorStops)
				_colorStops.Add(new ColorStop(stop));
		}


		/// <summary>
		/// Specifies the <see cref="GradientType"/> this gradient uses.
		/// </summary>
		/// <value>The gradient type.</value>
		public GradientType Type
		{
			get
			{ return _type; }
			set
			{
				// Only a changed Type raises the gradient's PropertyChanged; stop edits and
				// collection changes are not forwarded to it.
				if (value != _type)
				{
					_type = value;
					NotifyPropertyChanged();
				}
			}
		}


		public ObservableCollection<OpacityStop> OpacityStops
		{
			get
			{
				return _opacityStops;
			}
		}

		private void OnOpacityStopsCollectionChanged(object sender, NotifyCollectionChangedEventArgs e)
		{
			// Removals unsubscribe and additions subscribe; an ObservableCollection Move lists the
			// stop in both OldItems and NewItems, so the re-sort moves leave each stop with a
			// single handler.
			if (e.OldItems != null)
				foreach (OpacityStop stop in e.OldItems)
					stop.PropertyChanged -= OnOpacityStopPropertyChanged;

			if (e.NewItems != null)
				foreach (OpacityStop stop in e.NewItems)
					stop.PropertyChanged += OnOpacityStopPropertyChanged;
		}

		private void OnOpacityStopPropertyChanged(object sender, PropertyChangedEventArgs e)
		{
			OpacityStop stop = sender as OpacityStop;

			// Keep opacity stops sorted by location.
			if(e.PropertyName == "Location")
			{
				// Bubbles the changed stop left while it lies before its left neighbor, then right
				// while it lies past its right neighbor, re-reading its index after each Move.
				// Example: locations 0.1, 0.4, 0.7 with the middle stop set to 0.9 take one step
				// right, ending as 0.1, 0.7, 0.9.
				int i;
				while ((i = OpacityStops.IndexOf(stop)) > 0 && stop.Location < OpacityStops[i - 1].Location)
				{
					OpacityStops.Move(i, i - 1);
				}
				while ((i = OpacityStops.IndexOf(stop)) < OpacityStops.Count-1 && stop.Location > OpacityStops[i + 1].Location)
				{
					OpacityStops.Move(i, i + 1);
				}
			}
		}


		/// <summary>
		/// The gradient colors
		/// </summary>
		public ObservableCollection<ColorStop> ColorStops
		{
			get
			{
				return _colorStops;
			}
		}

		private void OnColorStopsCollectionChanged(object sender, NotifyCollectionChangedEventArgs e)
		{
			if (e.OldItems != null)
				foreach (ColorStop stop in e.OldItems)
					stop.PropertyChanged -= OnColorStopPropertyChanged;

			if (e.NewItems != null)
				foreach (ColorStop stop in e.NewItems)
					stop.PropertyChanged += OnColorStopPropertyChanged;
		}

		private void OnColorStopPropertyChanged(object sender, PropertyChangedEventArgs e)
		{
			ColorStop stop = sender as ColorStop;

			// Keep color stops sorted by location.
			if (e.PropertyName == "Location")
			{
				// Same bubbling as for opacity stops; equal locations stop the moves, so a stop
				// set to a neighbor's location stays on its own side.
				int i;
				while ((i = ColorStops.IndexOf(stop)) > 0 && stop.Location < ColorStops[i - 1].Location)
				{
					ColorStops.Move(i, i - 1);
				}
				while ((i = ColorStops.IndexOf(stop)) < ColorStops.Count - 1 && stop.Location > ColorStops[i + 1].Location)
				{
					ColorStops.Move(i, i + 1);
				}
			}
		}
	
		/// <summary>
		/// Generates a bitmap with the specified width and height.
		/// </summary>
		/// <param name="width">The width.</param>
		/// <param name="height">The height.</param>
		/// <returns>The bitmap.</returns>
		public Bitmap GenerateBitmap(int width, int height, bool vertical)
		{
			int stride;
			IntPtr pixels = GeneratePixelBuffer(width, height, vertical, out stride);

			// Non-positive sizes make GeneratePixelBuffer return IntPtr.Zero, and this method then
			// returns null.
			if(pixels == IntPtr.Zero)
				return null;


			bool alphaOnly = (_type == GradientType.A);
			// The pixels are copied into the bitmap's own memory, so the unmanaged buffer is
			// freed before returning.
			var bmp = new Bitmap(width, height, PixelFormat.Format32bppPArgb);
			try
			{
				var data = bmp.LockBits(new Rectangle(0, 0, width, height), ImageLockMode.WriteOnly, PixelFormat.Format32bppPArgb);
				var row = new byte[stride];
				// Rows are copied one at a time, addressed by data.Stride on the bitmap side and
				// by the buffer's stride on the source side, so the loop does not rely on the two
				// row widths being equal.
				for (int y = 0; y < height; y++)
				{
					Marshal.Copy(IntPtr.Add(pixels, y * stride), row, 0, stride);
					Marshal.Copy(row, 0, IntPtr.Add(data.Scan0, y * data.Stride), stride);
				}
				bmp.UnlockBits(data);
			}
			finally
			{
				// The finally releases the unmanaged buffer even if LockBits or a copy throws.
				FreePixels(pixels);
			}

			return bmp;
		}


		/// <summary>
		/// Releases a buffer from GeneratePixelBuffer or GeneratePixels_F32 with
		/// Marshal.FreeHGlobal, matching their AllocHGlobal; IntPtr.Zero is ignored.
		/// </summary>
		public static void FreePixels(IntPtr ptr)
		{
			if (ptr != IntPtr.Zero)
				Marshal.FreeHGlobal(ptr);
		}

		public unsafe IntPtr GeneratePixels_F32(int width, bool premultiply, out int stride)
		{
			// We always want 256 wide for shader stuff
			const int outWidth = 256;
			// Output is always one row of 256 RGBA float texels, so stride is 256 * 4 channels * 4
			// bytes = 4096 bytes; the caller releases the buffer with FreePixels.
			stride = outWidth * sizeof(float) * 4;

			IntPtr allocatedPixels = Marshal.AllocHGlobal(stride);
			
			bool alphaOnly = (_type == GradientType.A);

			float* outPixel = (float*)allocatedPixels.ToPointer();

			for (ushort i = 0; i < 256; i++)
			{
				// Entry i samples at i / (width - 1); with width 256 the entries run from 0 to 1
				// in steps of 1/255.
				ColorF col = InterpolateColor((float)i / (width - 1));

				// Premultiplied output scales the color by alpha, and for type A every channel
				// carries the alpha; unpremultiplied type A writes white with the alpha.
				if(premultiply)
				{
					if (!alphaOnly)
					{
						var alpha = col.Alpha;

						*(outPixel++) = alpha * col.Red;
						*(outPixel++) = alpha * col.Green;
						*(outPixel++) = alpha * col.Blue;
						*(outPixel++) = alpha;
					}
					else
					{
						var alpha = col.Alpha;

						*(outPixel++) = alpha;
						*(outPixel++) = alpha;
						*(outPixel++) = alpha;
						*(outPixel++) = alpha;
					}
				}
				else
				{
					if (!alphaOnly)
					{
						*(outPixel++) = col.Red;
						*(outPixel++) = col.Green;
						*(outPixel++) = col.Blue;
						*(outPixel++) = col.Alpha;
					}
					else
					{
						*(outPixel++) = 1;
						*(outPixel++) = 1;
						*(outPixel++) = 1;
						*(outPixel++) = col.Alpha;
					}
				}

			}

			return allocatedPixels;
		}
		/// <summary>
		/// Fills a width * height buffer of B, G, R, A bytes for Format32bppPArgb from the Ba8,
		/// Ga8, Ra8 and A8 values of each sampled color. Returns IntPtr.Zero with stride 0 for a
		/// non-positive size; otherwise the caller owns the buffer and frees it with FreePixels.
		/// </summary>
		public unsafe IntPtr GeneratePixelBuffer(int width, int height, bool vertical, out int stride)
		{
			bool alphaOnly = (_type == GradientType.A);

			if(width <= 0 || height <= 0)
			{
				stride = 0;
				return IntPtr.Zero;
			}

			// BGRA - Format32bppPArgb - So we always have 4 bytes. Might be used for other later on too.
			const int bytesPerPixel = 4;

			// Rows are tightly packed: a 100-pixel width gives a 400-byte stride, and the buffer
			// holds stride * height bytes.
			stride = width * bytesPerPixel;

			IntPtr allocatedPixels = Marshal.AllocHGlobal(width * height * bytesPerPixel);
			byte* outPixel = (byte*)allocatedPixels.ToPointer();

			ColorF col = new ColorF();
			// The outer loop walks columns. A horizontal gradient samples once per column at i /
			// (width - 1) and reuses that color down the column, while a vertical one resamples
			// per row at j / (height - 1); with width 5, column 2 samples 0.5.
			for (int i = 0; i < width; i++)
			{
				if(!vertical)
					col = InterpolateColor((float)i / (width - 1));

				for (int j = 0; j < height; j++)
				{
					if(vertical)
						col = InterpolateColor((float)j / (height - 1));

					// Byte offset of pixel (i, j) in row-major order is 4 * (j * width + i).
					var index = (bytesPerPixel * (j * width + i));

					// Pointer to the pixels location
					var pix = outPixel + index;
				
					// Type A writes the opacity byte into B, G and R as well as into the alpha
					// byte.
					if (!alphaOnly)
					{
						*(pix++) = col.Ba8;
						*(pix++) = col.Ga8;
						*(pix++) = col.Ra8;
					}
					else
					{
						*(pix++) = col.A8;
						*(pix++) = col.A8;
						*(pix++) = col.A8;
					}

					*(pix++) = col.A8;
				}
			}

			return allocatedPixels;
		}

		/// <summary>
		/// Blends color and opacity independently, each from its own sorted stop list; an empty
		/// color list yields white and an empty opacity list yields alpha 1.
		/// </summary>
		public ColorF InterpolateColor(float value)
		{
			ColorF res = new ColorF();

			if (ColorStops.Count == 0)
				res = new ColorF(1, 1, 1, 1);
			else
			{
				ColorStop col = ColorStops[0];
				ColorStop col2 = ColorStops[0];

				// After the scan, col is the last stop at or before value and col2 the first stop
				// at or after it, both falling back to the first stop. Example: stops at 0.2 and
				// 0.6 with value 0.4 give col 0.2 and col2 0.6, while value 0.1 leaves both at the
				// first stop.
				foreach (ColorStop col3 in ColorStops)
				{
					if (col3.Location <= value)
						col = col3;
					if (col3.Location >= value)
						col2 = col3;

					// Exit the values at the right position.
					if (value <= col2.Location)
						break;
				}

				// The same location!
				if (col.Location == col2.Location)
					res = col.Color;
				else
				{
					// gradPos is the fraction between the two stops, clamped to 0..1; stops 0.2
					// and 0.6 at value 0.4 give 0.5. Past the last stop, say at 0.9, col2 stays
					// the first stop, so the ratio is negative and clamps to 0, and the last
					// stop's color is used.
					float gradPos = Math.Max(0, Math.Min(1, (value - col.Location) / (col2.Location - col.Location)));

					ColorF cl = col.Color;
					ColorF cl2 = col2.Color;

					// Alpha is set to 1 here and replaced below, so a color stop's own alpha never
					// reaches the result.
					res = new ColorF(
						cl.Red * (1 - gradPos) + cl2.Red * gradPos,
						cl.Green * (1 - gradPos) + cl2.Green * gradPos,
						cl.Blue * (1 - gradPos) + cl2.Blue * gradPos,
						1);
				}
			}

			if(OpacityStops.Count == 0)
				res.Alpha = 1;
			else
			{
				OpacityStop op = OpacityStops[0];
				OpacityStop op2 = OpacityStops[0];

				// Same neighbor search and blend as for colors, with the result clamped by
				// ColorF.ClampF.
				foreach (OpacityStop op3 in OpacityStops)
				{
					if (op3.Location <= value)
						op = op3;
					if (op3.Location >= value)
						op2 = op3;

					// Exit the values at the right position.
					if (value <= op2.Location)
						break;
				}

				// The same location!
				if (op.Location == op2.Location)
					res.Alpha = ColorF.ClampF(op.Opacity);
				else
				{
					float gradPos = Math.Max(0, Math.Min(1, (value - op.Location) / (op2.Location - op.Location)));

					res.Alpha = ColorF.ClampF(
						op.Opacity * (1-gradPos) +
						op2.Opacity * (gradPos));
				}
			}

			return res;
		}

		public event PropertyChangedEventHandler PropertyChanged;

		private void NotifyPropertyChanged([CallerMemberName] string propertyName = null)
		{
			if (PropertyChanged != null)
				PropertyChanged(this, new PropertyChangedEventArgs(propertyName));
		}


		/// <summary>
		/// Inserts before the first stop with a greater location, so a stop tied with existing ones
		/// goes after them: stops at 0, 0.5 and 1 plus a new 0.5 put the new stop at index 2.
		/// Adding the same instance twice throws ArgumentException.
		/// </summary>
		public void InsertStop(ColorStop colorStop)
		{
			if (ColorStops.Contains(colorStop))
				throw new ArgumentException("Color stop already part of gradient");

			int i;
			for (i = 0; i < ColorStops.Count; i++)
			{
				if (colorStop.Location < ColorStops[i].Location)
					break;
			}

			ColorStops.Insert(i, colorStop);
		}

		/// <summary>
		/// Same ordered insert and duplicate check as for color stops.
		/// </summary>
		public void InsertStop(OpacityStop opacityStop)
		{
			if (OpacityStops.Contains(opacityStop))
				throw new ArgumentException("Opacity stop already part of gradient");

			int i;
			for (i = 0; i < OpacityStops.Count; i++)
			{
				if (opacityStop.Location < OpacityStops[i].Location)
					break;
			}

			OpacityStops.Insert(i, opacityStop);
		}

		/// <summary>
		/// Writes the type name, then ';c&lt;location&gt;:&lt;color&gt;' for each color stop when
		/// the type is RGBA, then ';a&lt;location&gt;:(&lt;opacity&gt;)' for every opacity stop.
		/// Locations and opacities pass through ColorF.ClampF and are formatted in invariant
		/// culture, the layout FromString reads.
		/// </summary>
		public override string ToString()
		{
			var culture = System.Globalization.CultureInfo.InvariantCulture;
			var sb = new System.Text.StringBuilder();

			sb.Append(_type.ToString());

			if(_type == GradientType.RGBA)
				foreach (var stop in ColorStops)
					sb.AppendFormat(string.Format(culture, ";c{0}:{1:3}", ColorF.ClampF(stop.Location), stop.Color));

			foreach (var stop in OpacityStops)
				sb.AppendFormat(string.Format(culture, ";a{0}:({1})", ColorF.ClampF(stop.Location), ColorF.ClampF(stop.Opacity)));


			return sb.ToString();
		}

		public static Gradient FromString([Localizable(false)]string str)
		{
			// Null, empty or whitespace input returns null; malformed content throws
			// FormatException.
			if (string.IsNullOrWhiteSpace(str))
				return null;
			var parts = str.Split(new char[] { ';' });
			if(parts.Length == 0)
				return null;

			Gradient gradient = null;

			for(int i = 0; i < parts.Length; i++)
			{
				var part = parts[i];
				var segs = parts[i].Split(new char[] { ':' });

				// The first part names the type, matched case-insensitively against GradientType.
				// Each later part must split on ':' into exactly two pieces, so a trailing ';' or
				// a color text containing ':' throws.
				if (i == 0)
				{
					GradientType val;
					if (!Enum.TryParse(segs[0].Trim(), true, out val))
						throw new FormatException("Invalid type");

					gradient = new Gradient() { Type = val };
				}
				else
				{
					float t = 0;
					if (segs.Length != 2)
						throw new FormatException("Invalid stop");
					var func = segs[0];
					var col = segs[1];

					// Color stop
					if (func.StartsWith("c", StringComparison.InvariantCultureIgnoreCase))
					{
						if (!float.TryParse(func.Substring(1), System.Globalization.NumberStyles.Number, System.Globalization.CultureInfo.InvariantCulture, out t))
							throw new FormatException("Invalid location");

						ColorF cl;
						if (!ColorF.TryParse(col, out cl))
							throw new FormatException("Invalid color value");

						// Stops go through InsertStop, so out-of-order input still ends up sorted
						// by location.
						gradient.InsertStop(new ColorStop(ColorF.ClampF(t), cl));
					}
					// Opacity stop
					else if (func.StartsWith("a", StringComparison.InvariantCultureIgnoreCase))
					{
						if (!float.TryParse(func.Substring(1), System.Globalization.NumberStyles.Number, System.Globalization.CultureInfo.InvariantCulture, out t))
							throw new FormatException("Invalid location");

						float ft;
						// The opacity must be wrapped in parentheses, as in '(0.5)', and is parsed
						// in invariant culture with NumberStyles.Float.
						if(!col.StartsWith("(") || !col.EndsWith(")") || !float.TryParse(col.Substring(1, col.Length - 2 /* Remove Parens */), System.Globalization.NumberStyles.Float, System.Globalization.CultureInfo.InvariantCulture, out ft))
							throw new FormatException("Invalid alpha value");

						gradient.InsertStop(new OpacityStop(ColorF.ClampF(t), ColorF.ClampF(ft)));
					}
					else
						throw new FormatException("Invalid stop");
				}
			}

			return gradient;
		}
	}
}
