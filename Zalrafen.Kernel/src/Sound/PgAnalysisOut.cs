/*
 * Output property groups that turn an analysis array into readable results: either the raw array
 * plus its sum, or a texture. The 1D texture output maps each value to a pixel in one of three
 * formats and reuses its pixel buffers. It recreates the texture only when size or format changes,
 * and only then rebinds the texture resource. The 2D output keeps a rolling history of outputs and
 * uploads it through the same path with one row per output. Texture outputs register with the
 * runlevels so their textures are freed when the Resource runlevel exits.
 */
using System;
using System.Linq;
using System.Runtime.Serialization;

namespace Zalrafen.Sound
{
	using Zalrafen.Kernel;
	using Zalrafen.Kernel.CModel;
	using Zalrafen.Kernel.Gfx;
	using Zalrafen.Kernel.Engine;
	using Zalrafen.Kernel.IO;
	using Zalrafen.Kernel.Sys;

	[MetaData]
	abstract class PgAnalysisOutBase : PropertyGroup
	{
		public PgAnalysisOutBase(IGroupProperty groupProperty, PropertyGroupPreset preset)
			: base(groupProperty, preset)
		{
			SetFlag(PgFlags.Collapsed, false);
		}

		/// <summary>
		/// AudioAnalysis adds groups a and pg and validates this group only when this returns true.
		/// </summary>
		public abstract bool SetOutput(VRenderer renderer, float[] data, bool signed);
	}

	[MetaData]
	class PgAnalysisOutFloatArray : PgAnalysisOutBase
	{
		public PgAnalysisOutFloatArray(IGroupProperty groupProperty, PropertyGroupPreset preset)
			: base(groupProperty, preset)
		{
			SetFlag(PgFlags.Collapsed, false);
		}

		[OrdinaryProperty(BGroup = BGroup.a, Category = "Output")]
		VArray<float> Data;
		[OrdinaryProperty(BGroup = BGroup.a, Category = "Output")]
		VSingle Sum;

		public override string StaticName { get { return DN; } }
		public override string DisplayName { get { return null; } }

		public override bool SetOutput(VRenderer renderer, float[] data, bool signed)
		{
			// The result is true whatever the setters report, so every Z pass with data adds a and
			// pg.
			bool anyChanged = Data.SetValue(data);
			// The sum of all values, for example [0.2, 0.3] gives 0.5.
			anyChanged |= Sum.SetValue(data.Sum());
			return true;
		}
	}

	[MetaData]
	class PgAnalysisOutTexture1D : PgAnalysisOutBase, IRunlevel, IFinalDeserializationCallback
	{
		public PgAnalysisOutTexture1D(IGroupProperty groupProperty, PropertyGroupPreset preset)
			: base(groupProperty, preset)
		{
			SetFlag(PgFlags.Collapsed, false);
			UpdateHiddenProperties();
			// Registration lets OnExit free the textures; Dispose unregisters.
			Runlevels.Register(this);
		}

		protected override void Dispose(bool disposing)
		{
			if (disposing)
			{
				// The resource is disposed before the texture it wraps.
				vResTex?.Dispose();
				DestroyTextures();
				Runlevels.UnRegister(this);
			}

			base.Dispose(disposing);
		}

		enum TextureFormat
		{
			[DisplayName("Red (8-bit)")]
			R8,

			[DisplayName("Red (16-bit float)")]
			R16F,

			[DisplayName("RGBA (8-bit)")]
			RGBA8
		}

		[OrdinaryProperty(BGroup = BGroup.A, Sort = 10, Default = TextureFormat.R8, PropertyType = typeof(TextureFormat))]
		VInt32 Format;

		[OrdinaryProperty(BGroup = BGroup.A, Sort = 30)]
		protected VBoolean Vertical;

		[OrdinaryProperty(BGroup = BGroup.A, Sort = 20)]
		VGradient Gradient;

		[OrdinaryProperty(BGroup = BGroup.a, Category = "Output")]
		protected VResourceProperty<VResTexture> Texture;

		byte[] pixels_byte;
		ushort[] pixels_ushort;
		uint[] pixels_uint;
		protected VTexture vTex1D;
		protected VResTexture vResTex;

		/// <summary>
		/// Parameter set for the texture resource: owner hash and value count.
		/// </summary>
		struct PS1D
		{
			public int OwnerHash;
			public int Width;
		}

		protected class RG : IResourceGenerator
		{
			public static RG SINGLETON = new RG();

			public MemoryPools ResourceMemoryPool
			{
				get
				{
					return MemoryPools.Video;
				}
			}

			public Zalrafen.Kernel.Tools.PerfMon.Token PerformanceToken
			{
				get
				{
					return VResourceManager.VResTextureToken;
				}
			}

			public VResource GenerateResource(IVComponent creator, VResourceManager manager, VResource reuse, ValueType parameterSet, VDevice device)
			{
				// An existing VResTexture is returned as it is; otherwise an empty one is made,
				// and its texture is attached later by SetTexture.
				if (reuse is VResTexture)
					return (VResTexture)reuse;

				return new VResTexture(manager, device, null, "dummy");
			}
		}

		#region Overrides

		public override string StaticName { get { return DN; } }
		public override string DisplayName { get { return null; } }

		public override void Validate(VRenderer renderer, VDevice device, ref BGroup groups)
		{
			if (groups.HasFlag(BGroup.A))
			{
				UpdateHiddenProperties();
			}
		}

		public override bool SetOutput(VRenderer renderer, float[] data, bool signed)
		{
			var retVal = Update1DTexture(data, signed);

			// Rebinding is needed only when vTex1D is a new object; plain pixel writes go into the
			// texture already bound.
			if (retVal)
			{
				vResTex = (VResTexture)renderer.ResourceManager.GetResource(Component, vResTex, RG.SINGLETON, new PS1D { OwnerHash = GetHashCode(), Width = data.Length }, renderer.Device);
				vResTex.SetTexture(vTex1D, "Audio Texture");
				Texture.SetValue(vResTex);
			}
			return retVal;
		}

		#endregion
		#region Helper

		protected unsafe bool Update1DTexture(float[] data, bool signed, int rows = 1)
		{
			var Size = data.Length;
			// An empty array creates no texture and reports no change.
			if (Size == 0) return false;

			PixelFormat format;
			// R16F and any unknown value use half floats.
			switch ((TextureFormat)this.Format.Value)
			{
				case TextureFormat.R8:      format = PixelFormat.Alpha8; break;
				case TextureFormat.R16F:
				default:                    format = PixelFormat.R16F; break;
				case TextureFormat.RGBA8:   format = PixelFormat.Color8; break;
			}

			// Must run before vTex1D.Handle is read, since it may replace vTex1D.
			var recreated = CreateTexture1D(Size, this.Vertical.Value, format, rows);

			var th = vTex1D.Handle;
			// With an invalid handle no pixels are written, but a recreation is still reported.
			if (th.IsValid)
			{
				switch (format)
				{
					case PixelFormat.Alpha8:
						// The buffer is reallocated only when the value count changes.
						if ((pixels_byte == null) || (pixels_byte.Length != Size)) { pixels_byte = new byte[Size]; }
						fixed (byte* scanpixels = pixels_byte)
						{
							for (int i = 0; i < Size; i++)
							{
								var v = data[i];
								// Maps signed -1..1 to 0..1: -1 gives 0, 0 gives 0.5, 1 gives 1;
								// 0.5 then becomes byte 127.
								if (signed) v = (v + 1) / 2;

								scanpixels[i] = (byte)(255 * v.Clamp(0, 1));
							}

							// The last argument is the byte count per pixel.
							EngineApi.WriteTexture(th, (IntPtr)scanpixels, 1);
						}
						break;

					case PixelFormat.R16F:
						if ((pixels_ushort == null) || (pixels_ushort.Length != Size)) { pixels_ushort = new ushort[Size]; }
						fixed (ushort* scanpixels = pixels_ushort)
						{
							for (int i = 0; i < Size; i++)
							{
								var v = data[i];
								// Half floats keep the raw value, with no signed mapping and no
								// clamp.
								scanpixels[i] = v.FloatToHalfSafe();
							}

							EngineApi.WriteTexture(th, (IntPtr)scanpixels, 2);
						}
						break;

					case PixelFormat.Color8:
						{
							var gradient = this.Gradient.Value.GetGradient(true);
							if ((pixels_uint == null) || (pixels_uint.Length != Size)) { pixels_uint = new uint[Size]; }
							fixed (uint* scanpixels = pixels_uint)
							{
								for (int i = 0; i < Size; i++)
								{
									var v = data[i];
									if (signed) v = (v + 1) / 2;

									var c = gradient.InterpolateColor(v.Clamp(0, 1));
									uint r = (uint)(c.Red * 255);
									uint g = (uint)(c.Green * 255);
									uint b = (uint)(c.Blue * 255);
									uint a = (uint)(c.Alpha * 255);

									// Packs the colour as ARGB: alpha in the top byte, then red,
									// green and blue, so opaque red is 0xFFFF0000.
									scanpixels[i] = (a << 24) | (r << 16) | (g << 8) | (b << 0);
								}

								EngineApi.WriteTexture(th, (IntPtr)scanpixels, 4);
							}
						}
						break;
				}
			}

			return recreated;
		}

		protected void UpdateHiddenProperties()
		{
			// The gradient is shown only for RGBA8, the one format that uses it.
			Gradient.Hidden = Format.Value != (int)TextureFormat.RGBA8;

			if(Global.GLOBALBRIDGE != null)
				Global.GLOBALBRIDGE.RefreshEditors(this, false);
		}

		#endregion

		#region 1D Texture Functions

		protected bool CreateTexture1D(int width, bool vertical, PixelFormat format, int rows = 1)
		{
			// A vertical texture is one pixel wide and width pixels high; otherwise it is width by
			// one. With several rows (of width / rows values each) they stand side by side, or above
			// each other.
			int W = vertical ? rows : width / rows;
			// Integer division: 8192 values in 64 rows give 128 by 64, or 64 by 128 when vertical.
			int H = vertical ? width / rows : rows;

			VTexture free = null;

			if (vTex1D != null)
			{
				// Same size and format keep the existing texture and return false.
				if ((vTex1D.Info.SizeX != W)
					|| (vTex1D.Info.SizeY != H)
					|| (vTex1D.Info.Format != format))
				{
					free = vTex1D;
				}
				else
					return false;
			}

			var para = new CreateTexturePara()
			{
				Flags = CreateTextureFlag.E_RESOURCE | CreateTextureFlag.E_WRITEABLE | CreateTextureFlag.E_READABLE,
				Format = format,
				Gamma = format == PixelFormat.Color8 ? GammaEnum.E_SRGB : GammaEnum.E_OFF,
				SizeX = W,
				SizeY = H,
				Mipmaps = 1
			};

			vTex1D = new VTexture(ref para);
			// The new texture exists before the old one is disposed; vResTex still points to the
			// old one until SetOutput rebinds it.
			free?.Dispose();

			// if the component has the texture in a resource, it needs to be updated later!
			return true;
		}

		protected virtual void DestroyTextures()
		{
			// The resource is detached before its texture is disposed.
			vResTex?.SetTexture(null, "dummy");

			vTex1D?.Dispose();
			vTex1D = null;
		}

		#endregion

		#region IRunlevel Members

		Runlevel IRunlevel.Filter => Runlevel.Resource;
		RunlevelPriority IRunlevel.Priority => RunlevelPriority.Normal;
		void IRunlevel.OnInit(Runlevel level)
		{
		}

		bool IRunlevel.OnExit(Runlevel level)
		{
			// With vTex1D null, the next SetOutput creates a new texture and rebinds it.
			DestroyTextures();
			return false;
		}

		#endregion

		#region IFinalDeserializationCallback Members

		void IFinalDeserializationCallback.OnDeserialization(object sender, StreamingContext context)
		{
			// Registers with the runlevels again and refreshes the gradient visibility after
			// loading.
			Runlevels.Register(this);
			UpdateHiddenProperties();
		}

		#endregion
	}

	/// <summary>
	/// The analysis over time: the newest History outputs, one row each (one column each when
	/// vertical), the newest first.
	/// </summary>
	[MetaData]
	class PgAnalysisOutTexture2D : PgAnalysisOutTexture1D
	{
		public PgAnalysisOutTexture2D(IGroupProperty groupProperty, PropertyGroupPreset preset)
			: base(groupProperty, preset)
		{
		}

		[OrdinaryProperty(BGroup = BGroup.A, Sort = 40, Default = 64, Min = 1, Max = 1024)]
		VInt32 History;

		/// <summary>
		/// Holds rows * size values and is replaced, all zeros, when History or the data length
		/// changes.
		/// </summary>
		float[] history;

		public override bool SetOutput(VRenderer renderer, float[] data, bool signed)
		{
			// Values below 1 are treated as one row.
			int rows = Math.Max(1, History.Value);
			int size = data.Length;
			bool vertical = Vertical.Value;
			if (history == null || history.Length != rows * size)
				history = new float[rows * size];

			// Moves every row one step back and writes the newest at row 0; vertical rows are
			// columns, so value i of row r stands at i * rows + r.
			if (vertical)
			{
				for (int i = 0; i < size; i++)
				{
					// Each value has its own run of rows slots; Array.Copy handles the overlap, so
					// with rows = 4 slots 0..2 move to 1..3 and the oldest is dropped.
					Array.Copy(history, i * rows, history, i * rows + 1, rows - 1);
					history[i * rows] = data[i];
				}
			}
			else
			{
				// Shifts all rows back by one row: with size 3 and rows 2, slots 0..2 move to
				// 3..5.
				Array.Copy(history, 0, history, size, (rows - 1) * size);
				Array.Copy(data, 0, history, 0, size);
			}

			var retVal = Update1DTexture(history, signed, rows);
			if (retVal)
			{
				// This parameter set is the boxed hash code alone, not a PS1D.
				vResTex = (VResTexture)renderer.ResourceManager.GetResource(Component, vResTex, RG.SINGLETON, GetHashCode(), renderer.Device);
				vResTex.SetTexture(vTex1D, "Audio Texture");
				Texture.SetValue(vResTex);
			}
			return retVal;
		}
	}
}
