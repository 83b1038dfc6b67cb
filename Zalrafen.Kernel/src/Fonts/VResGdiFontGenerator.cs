/*
 * Supplies GDI font resources to the resource manager. VResGdiFontPS is the parameter-set key that
 * names a typeface, and the VResGdiFontRG singleton turns such a key into a VResGdiFont.
 * Generation first tries to load the requested typeface. If loading fails, it logs a warning and
 * falls back to the default typeface, either through the manager's default-keyed resource or by
 * filling the reused or new resource with default values.
 */
using System;




using System.Windows.Forms;

using System.Drawing;

using System.Drawing.Text;

using System.Drawing.Drawing2D;



using Zalrafen.Kernel;

using Zalrafen.Kernel.CModel;

using Zalrafen.Kernel.Gfx;



using SM = SlimDX.Matrix;

using SV2 = SlimDX.Vector2;

using SV3 = SlimDX.Vector3;

using SV4 = SlimDX.Vector4;

using SVP = global::System.Drawing.PointF;

using System.Windows.Media;




namespace Zalrafen.Fonts

{
	internal struct VResGdiFontPS : IResourcePSName

	{

		public VTypeface2 Typeface;



		public VResGdiFontPS(VTypeface2 Typeface)

		{

			this.Typeface = Typeface;

		}



		public override string ToString()

		{

			// A key without a typeface prints as "<NULL>" instead of throwing.
			return (Typeface != null) ? Typeface.ToString() : "<NULL>";

		}



		#region IResourcePSName Member

		public string GetResourcePSName()

		{

			return string.Format("Typeface Font: {0}", Typeface == null ? "<empty>" : this.ToString());

		}

		#endregion

	}



	internal class VResGdiFontRG : IResourceGenerator

	{

		public static readonly string DEFAULT_FONTFAMILY = "Microsoft Sans Serif";

		/// <summary>
		/// Static fields initialize in textual order, so each default here is built from the one
		/// declared above it.
		/// </summary>
		public static readonly Typeface DEFAULT_WPF_TYPEFACE = new Typeface(DEFAULT_FONTFAMILY);

		public static readonly VTypeface2 DEFAULT_TYPEFACE = new VTypeface2(DEFAULT_WPF_TYPEFACE);



		private VResGdiFontRG() { }



		/// <summary>

		/// Main Function to Generate a resource

		/// Takes the source resource information from the resource manager and returns the optimized resource!

		/// </summary>

		/// <param name="manager">Manager (should be the caller)</param>

		/// <param name="reuse">Try to use this resource if no generation is needed!</param>

		/// <param name="parameterSet">One Key from the parameter set!</param>

		/// <returns>The font resource to use.</returns>

		public VResource GenerateResource(IVComponent creator,

										  VResourceManager manager,

										  VResource reuse,

										  ValueType parameterSet,

										  VDevice device)

		{

			VResGdiFont vr = reuse as VResGdiFont;



			// This is an unboxing cast, so a parameterSet of any other type throws
			// InvalidCastException.
			var ps = (VResGdiFontPS)parameterSet;



			PrivateFont privateFont = null;

			global::System.Windows.Media.Typeface typeFace = null;

			VTypeface2 typeface = ps.Typeface;

			try

			{

				// The requested size is the product of the two VFontGeneratorMesh constants. A
				// null typeface skips loading entirely and leaves typeFace and privateFont null.
				if (ps.Typeface != null && !ps.Typeface.TryGetTypeface(manager.Renderer.UriManager, out typeFace, out privateFont, VFontGeneratorMesh.FONT_POINTSIZE * VFontGeneratorMesh.FONT_SCALING))

				{

					string msg = string.Format("Could not load required font {0}. Switching back to Microsoft Sans Serif.", ps.Typeface.ToString());



					VLog.Warning("Fonts", msg, VPopup.Never);



					typeFace = DEFAULT_WPF_TYPEFACE;

					typeface = DEFAULT_TYPEFACE;



					if (vr == null)

					{

						// With nothing to reuse, the manager is asked for the resource keyed by
						// the default typeface. A valid result is returned as is; otherwise
						// whatever came back, possibly null, continues below with the default
						// values.
						vr = (VResGdiFont)manager.GetResource(creator, vr, SINGLETON, new VResGdiFontPS(DEFAULT_TYPEFACE));

						if (vr != null && vr.IsValid) return vr;

					}

				}

			}

			catch (Exception ex)

			{

				// The exception is only logged, and generation goes on with whatever values were
				// assigned before the failure.
				VLog.Error(creator, "Load font failed", ex, VPopup.Never);

			}



			if (vr != null)

			{

				// The reused resource is updated in place rather than replaced.
				vr.SetFont(privateFont, typeFace, typeface);

				return vr;

			}

			return new VResGdiFont(manager, privateFont, typeFace, typeface);

		}



		/// <summary>

		/// Which memory pool to use for Resource Memory Estimation,...

		/// </summary>

		public MemoryPools ResourceMemoryPool

		{

			get { return MemoryPools.System; }

		}

		public Zalrafen.Kernel.Tools.PerfMon.Token PerformanceToken
		{
			get { return VResourceManager.VResTextToken; }
		}



		public static readonly VResGdiFontRG SINGLETON = new VResGdiFontRG();

	}

}
