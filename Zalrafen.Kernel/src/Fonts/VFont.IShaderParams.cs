namespace Zalrafen.Fonts
{
	public abstract partial class VFont
	{
		/// <summary>
		/// The shader parameters a font draws with; each font type defines its own (for example
		/// VAdv2DTextureFont.DFShaderParams) and casts back to it.
		/// </summary>
		public interface IShaderParams
		{
		}
	}
}
