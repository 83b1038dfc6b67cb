/*
 * Builds 1D gradient textures through the resource manager. Generate packs the gradient and its
 * flags into a PS_Grad1D parameter set, and the manager hands that set to RG_Grad1D, which renders
 * float pixels and creates a VResTexture. PS_Grad1D hashes only the gradient but compares all four
 * fields, so sets differing only in flags share a hash yet stay unequal. Failures while generating
 * are logged, and a VResTexture is still returned, holding a null texture.
 */
using System;
using Zalrafen.Kernel.Sys;

namespace Zalrafen.Kernel.Gfx.Gradients
{
	public static class GradientResourceGenerator
	{
		#region API

		public static VResTexture Generate(Zalrafen.Kernel.CModel.IVComponent creator, VResourceManager manager, VResource reuse, VDevice device,
			ImmutableGradient imGradient, bool vertical, bool linear, bool premul)
		{
			// A null gradient is replaced by the shared empty gradient, so hashing and generation
			// always have an object.
			var ps = new PS_Grad1D()
			{
				Gradient = imGradient ?? Empty,
				Vertical = vertical,
				Linear = linear,
				Premultiply = premul,
			};

			return (VResTexture)manager.GetResource(creator, reuse, ResGen_Grad1D, ps, device);
		}

		static ImmutableGradient Empty = new ImmutableGradient(new Gradient());
		static IResourceGenerator ResGen_Grad1D = new RG_Grad1D();

		#endregion

		/// <summary>
		/// The texture is 256 by 1 pixels, or 1 by 256 when Vertical.
		/// </summary>
		const int GRADIENT_LENGTH = 256; // 1D gradient texture width in pixels
		const int GRADIENT_WIDTH = 1; // 1D gradient texture height in pixels

		struct PS_Grad1D
		{
			public ImmutableGradient Gradient;
			public bool Vertical;
			public bool Linear;
			public bool Premultiply;

			public override int GetHashCode()
			{
				// Only the gradient is hashed; the three flags are checked in Equals.
				return Gradient.GetHashCode();
			}

			public override bool Equals(object obj)
			{
				if (obj is PS_Grad1D)
				{
					var ps = (PS_Grad1D)obj;
					return ps.Vertical == Vertical && ps.Linear == Linear && ps.Premultiply == Premultiply && object.Equals(ps.Gradient, Gradient);
				}
				return false;
			}

			public override string ToString()
			{
				return "1D Gradient";
			}
		}

		class RG_Grad1D : IResourceGenerator
		{
			public Zalrafen.Kernel.Tools.PerfMon.Token PerformanceToken
			{
				get { return VResourceManager.VResTextureToken; }
			}

			public MemoryPools ResourceMemoryPool => MemoryPools.Video;

			public VResource GenerateResource(Zalrafen.Kernel.CModel.IVComponent creator,
				VResourceManager manager, VResource reuse, System.ValueType parameterSet, Zalrafen.Kernel.Gfx.VDevice device)
			{
				var ps = (PS_Grad1D)parameterSet;

				VTexture tex = null;
				var tr = reuse as VResTexture;

				try
				{
					var grad = ps.Gradient.GetGradient(true);

					var para = new Zalrafen.Kernel.Engine.CreateTextureExPara();
					para.Flags = default(Zalrafen.Kernel.Engine.CreateTextureExFlags);
					if (ps.Vertical)
					{
						para.SizeX = GRADIENT_WIDTH;
						para.SizeY = GRADIENT_LENGTH;
					}
					else
					{
						para.SizeX = GRADIENT_LENGTH;
						para.SizeY = GRADIENT_WIDTH;
					}
					// Gray and A gradients get a row pitch of SizeX*16 bytes and a float ARGB
					// format; other types keep the parameter defaults.
					if (grad.Type == Gradient.GradientType.Gray)
					{
						para.SourcePitch = para.SizeX * 16;
						para.DestFormat = Zalrafen.Kernel.Engine.PixelFormat.ARGBF;
					}
					else if (grad.Type == Gradient.GradientType.A)
					{
						para.SourcePitch = para.SizeX * 16;
						para.DestFormat = Zalrafen.Kernel.Engine.PixelFormat.ARGBF;
					}
					para.Gamma = ps.Linear ? Engine.GammaEnum.Linear : Engine.GammaEnum.Gamma2_2;
					para.DestMipmaps = 0;

					int len;
					// Pixels come back as a native buffer that is freed in finally even if
					// CreateTextureEx throws; a zero pointer leaves tex null.
					var mem = grad.GeneratePixels_F32(GRADIENT_LENGTH, ps.Premultiply, out len);
					if (mem != IntPtr.Zero)
					{
						try
						{
							tex = new VTexture(Engine.EngineApi.CreateTextureEx(ref para, mem, len));
						}
						finally
						{
							Gradient.FreePixels(mem);
						}
					}
				}
				catch (Exception exp)
				{
					VLog.Error(creator, "Failed to create 1D gradient", exp, VPopup.Never);
				}

				// A reused VResTexture is updated in place; otherwise a new one wraps the result.
				if (tr != null)
					tr.SetTexture(tex, "Gradient");
				else
					tr = new VResTexture(manager, device, tex, "Gradient");

				// The check runs only when debug flags are enabled; otherwise the condition is
				// always true.
				Zalrafen.Kernel.VLog.Assert(Zalrafen.Kernel.VLog.DebugChannel.Resources,
					!Zalrafen.Kernel.VDebugFlags.Enabled || tr.Error.Error == Zalrafen.Kernel.Gfx.VResourceError.Errors.OK,
					string.Format("Resource generator for '{0}' returned error {1}", tr.Name, tr.Error.Error));

				return tr;
			}
		}

	}
}
