using System;
using SlimDX;
using Zalrafen.Kernel.Gfx;
using Zalrafen.Kernel.Sys;

namespace Zalrafen.Fonts
{
	public abstract partial class VFont : IDisposable
	{
		/// <summary> This scaling factor is our reference scale factor, which we use to dictate
		/// how huge characters are. </summary> 
		public static readonly float VFONT_CHAR_SIZE_REF = 0.0004f;

		static protected Color4 WHITE = new Color4(System.Drawing.Color.White);
		static protected Color4 BLACK = new Color4(System.Drawing.Color.Black);
		static protected Color4 GRAY = new Color4(System.Drawing.Color.Gray);

		protected VFont() { }

		/// <summary>
		/// Empty by default, so fonts that set no shader state need not override it.
		/// </summary>
		public virtual void SetShaders(VDevice vDevice, IShaderParams shaderParams, ref Matrix MS2WS, VText textToRender) { } 
		public abstract void DrawCharacters(AbsNodeBase cacheNode, ref int cacheIndex, VText textToRender, int minCharIndex, int maxCharIndex, int texStage, VDevice vDevice, Matrix world, int blurLevel, bool allowVertexColor, IShaderParams dfsParams);
		public abstract void DrawText(AbsNodeBase cacheNode, ref int cacheIndex, int texStage, VDevice vDevice, VResStaticFont staticFont, Matrix world, IShaderParams dfsParams);

		public abstract uint GetMemoryUsage();

		/// <summary>
		/// font resource scale factor resulting in a size that is preserved between fonts that may be of different size.
		/// Initialized as a const, modified when loading a character or the scaling factor of a text.
		/// </summary>
		public float ScaleToRef { get; protected set; }
		/// <summary>
		/// conversion factor between actual size of d3d resource font and its VFont size
		/// </summary>
		public float VFontToFontRatio { get; protected set; }

		/// <summary>
		/// Does nothing unless a subclass keeps saved state to reset.
		/// </summary>
		public virtual void ResetLastSaved() { }

		#region IDisposable Members

		public void Dispose()
		{
			Dispose(true);
			// Keeps a finalizer in a subclass from running after resources were already released
			// here.
			GC.SuppressFinalize(this);
		}
		/// <summary>
		/// Subclasses override this to free their resources; disposing is true when reached through
		/// Dispose().
		/// </summary>
		protected virtual void Dispose(bool disposing) { }
		#endregion
	}
}
