/*
 * Immutable value pairing a Unicode code point with a rectangle and an integer TexIndex, all set
 * only through the constructor since the properties have no setters.
 */
namespace Zalrafen.Fonts
{
	public struct UnicodeTexLocation
	{
		uint unicode;
		System.Drawing.Rectangle location;
		int texIndex;

		public UnicodeTexLocation(uint unicode, System.Drawing.Rectangle location, int texIndex)
		{
			this.unicode = unicode;
			this.location = location;
			this.texIndex = texIndex;
		}

		public System.Drawing.Rectangle Location
		{
			get { return this.location; }
		}

		public int TexIndex
		{
			get { return this.texIndex; }
		}
		public uint Unicode
		{
			get { return this.unicode; }
		}

	}
}
