using System.ComponentModel;

namespace Zalrafen.Kernel.Gfx.Gradients
{
	/// <summary>
	/// A gradient value that does not change: it keeps its own copy of the Gradient and hands out
	/// copies (GetGradient(true)), so property values, defaults and resource cache keys can share
	/// it. Two instances are equal when their text forms (Gradient.ToString) are.
	/// </summary>
	[TypeConverter("Zalrafen.Kernel.Gfx.Gradients.ImmutableGradientTypeConverter")]
	public sealed class ImmutableGradient
	{
		readonly Gradient gradient;
		readonly string text;

		/// <summary>Preset RGBA gradients: white to black (the default), black to white.</summary>
		public static readonly ImmutableGradient[] PRESETS_RGBA = new ImmutableGradient[]
		{
			FromString("RGBA;c0:(1, 1, 1);c1:(0, 0, 0);a0:(1)"),
			FromString("RGBA;c0:(0, 0, 0);c1:(1, 1, 1);a0:(1)"),
		};

		public ImmutableGradient(Gradient gradient)
		{
			this.gradient = new Gradient(gradient ?? new Gradient());
			this.text = this.gradient.ToString();
		}

		/// <summary>The gradient: a copy to change freely with clone, else the shared one, which must not be changed.</summary>
		public Gradient GetGradient(bool clone)
		{
			return clone ? new Gradient(gradient) : gradient;
		}

		/// <summary>The gradient of Gradient.FromString's text form; null for empty text.</summary>
		public static ImmutableGradient FromString(string str)
		{
			var g = Gradient.FromString(str);
			return g == null ? null : new ImmutableGradient(g);
		}

		/// <summary>
		/// The gradient drawn at icon size (vertical or horizontal), passed through
		/// <paramref name="decorate"/> (for example to lay it over a checker) when given.
		/// </summary>
		public System.Drawing.Bitmap GetIconBitmap(System.Func<System.Drawing.Bitmap, System.Drawing.Bitmap> decorate, bool vertical)
		{
			int size = Zalrafen.Designer.Shared.UIStyle.IconSize;
			var bm = gradient.GenerateBitmap(size, size, vertical);
			return decorate != null && bm != null ? decorate(bm) : bm;
		}

		public override string ToString()
		{
			return text;
		}

		public override bool Equals(object obj)
		{
			var other = obj as ImmutableGradient;
			return other != null && other.text == text;
		}

		public override int GetHashCode()
		{
			return text.GetHashCode();
		}
	}
}
