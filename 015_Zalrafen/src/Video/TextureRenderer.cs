/*
 * Acts as a video renderer filter that receives RGB32 or ARGB32 samples and places them into
 * Direct3D textures for drawing. The constructor hands three delegates (media type check, media
 * type set, sample render) to a native renderer object. SetMediaType records the size and format
 * and builds two textures: a dynamic one that RenderSample fills with raw pixels and increments
 * frameCount, and a render-target one that UpdateFrame fills by comparing frameCount with
 * transferCount and copying with StretchRectangle. Both paths lock on this object, so a sample
 * write and a transfer never overlap. For interlaced modes UpdateFrame extracts one field at a
 * time, and TransformMatrix supplies the matching texture-coordinate transform.
 */
using System;
using System.Runtime.InteropServices;
using System.Drawing;

using Microsoft.DirectX;
using Microsoft.DirectX.Direct3D;

using DShowInternal = Zalrafen.Video.DShowInternal;


namespace Zalrafen.Video
{
	public sealed class TextureRenderer : BaseFilter, IDisposable
	{
		private Matrix TM0;	// Transform-Matrix for frame
		private Matrix TM1;	// Transform-Matrix for upper field
		private Matrix TM2;	// Transform-Matrix for lower field


		internal ulong AvgTimePerField;
		/// <summary>
		/// Non-zero only between copying the first field of a frame and copying its second field;
		/// UpdateFrame uses it to know the second field is still pending.
		/// </summary>
		private ulong firstField;			// Performance time at which the first field was determined.
		/// <summary>
		/// Set by CopyField; TransformMatrix maps 0 to TM1 and 1 to TM2.
		/// </summary>
		private int currentField;	// 0 = upper, 1 = lower

		private InterlaceMode interlaceMode;
		private VideoOrientation orientaion;

		private bool forceAlpha;

		private DShowInternal.IReferenceClock clock;
		private DShowInternal.IReferenceClock refClock;

		private Device device = null;
		private Texture renTexture = null;
		private Surface renSurface = null;
		private Texture fldTexture = null;
		private Surface fldSurface = null;
		private int src_width = 0;
		private int src_height = 0;
		private Format src_format = Format.Unknown;
		/// <summary>
		/// frameCount is incremented for each sample handled by RenderSample, and transferCount
		/// holds the frameCount last copied to the render target; any difference means a new frame
		/// is waiting.
		/// </summary>
		private int frameCount = 0;
		private int transferCount = -1;

		#region "Kernel" functions


		/// <summary>
		/// Used to clear the dynamic surface when RenderSample is called with a null sample
		/// pointer.
		/// </summary>
		[DllImport("kernel32.dll", EntryPoint="ZeroMemory")] 
		[System.Security.SuppressUnmanagedCodeSecurity]
		private static extern void ZeroMemory( IntPtr dst, int length); 


		[DllImport("kernel32.dll", EntryPoint="CopyMemory")] 
		[System.Security.SuppressUnmanagedCodeSecurity]
		private static extern void CopyMemory( IntPtr dst, IntPtr src, int length); 


		#endregion
		public class PerformanceTimer
		{
			[DllImport("kernel32", EntryPoint="QueryPerformanceFrequency")]
			private static extern bool QueryPerformanceFrequency(out ulong PerformanceFrequency);

			[DllImport("kernel32", EntryPoint="QueryPerformanceCounter")]
			private static extern bool QueryPerformanceCounter(out ulong PerformanceCount);


			/// <summary>
			/// Counter ticks per second, read once in the static constructor; if the query fails,
			/// the first use of the class throws a TypeInitializationException.
			/// </summary>
			public static ulong Frequency;

			static PerformanceTimer()
			{
				if (!QueryPerformanceFrequency(out Frequency))
				{
					throw new Exception("unable to query performance counter frequency");
				}
			}

			/// <summary>
			/// Returns the current value of the high-resolution performance counter.
			/// </summary>
			public static ulong Now
			{
				get
				{
					ulong ret;
					if (!QueryPerformanceCounter(out ret))
					{
						throw new Exception("unable to query performance counter");
					}
					return ret;
				}
			}
		}


		/// <summary>
		/// True for every interlaced mode, meaning the caller should apply TransformMatrix when
		/// drawing Texture.
		/// </summary>
		public bool TransformApply
		{
			get
			{
				return interlaceMode != InterlaceMode.None;
			}
		}


		public Matrix TransformMatrix
		{
			get 
			{
				if (currentField == 0)	// upper
				{
					return TM1;
				}
				else if (currentField == 1)	// lower
				{
					return TM2;
				}
				return TM0;
			}
		}


		public Device Device
		{
			get
			{ return device; }
			// Assigning a different device rebuilds the textures from the stored size and format;
			// before SetMediaType the format is Unknown, so no texture is created.
			set
			{
				if (device != value)
				{
					device = value;
					CreateTexture();
				}
			}
		}

		/// <summary>
		/// Both branches return the render-target texture, or null once it is missing or disposed.
		/// </summary>
		public Texture Texture
		{
			get
			{ 
				switch (interlaceMode)
				{
					case InterlaceMode.None:
						if (fldTexture == null || fldTexture.Disposed)
						{
							return null;
						}
						return fldTexture;

					default:
						if (fldTexture == null || fldTexture.Disposed)
						{
							return null;
						}
						return fldTexture;
				}
			}
		}



		/// <summary>
		/// Returns true only on the progressive path while surfaces exist, even when no new frame
		/// was copied; the interlaced path always returns false.
		/// </summary>
		public bool UpdateFrame()
		{
			if (device != null && renSurface != null && !renSurface.Disposed)
			{
				switch (interlaceMode)
				{
					case InterlaceMode.None:

						lock (this)
						{
							if (frameCount != transferCount)
							{
								device.StretchRectangle(renSurface, new Rectangle(0, 0, src_width, src_height),
									fldSurface, new Rectangle(0, 0, src_width, src_height),
									TextureFilter.None);

								transferCount = frameCount;
							}
							return true;
						}

					default:
						lock (this)
						{
							// A non-negative FieldIndex chooses the field directly: with Even
							// mode, index 0 copies the field whose rows start at source row 1, and
							// index 1 copies the one starting at row 0.
							if (Zalrafen.Kernel.Sys.VModule.FieldIndex >= 0)
							{
								if (Zalrafen.Kernel.Sys.VModule.FieldIndex == 0)
								{
									CopyField(interlaceMode == InterlaceMode.Even);
								}
								else if (Zalrafen.Kernel.Sys.VModule.FieldIndex == 1)
								{
									CopyField(interlaceMode != InterlaceMode.Even);
								}
							}
							else if (frameCount != transferCount)
							{
								transferCount = frameCount;
								firstField = PerformanceTimer.Now;
								CopyField(interlaceMode == InterlaceMode.Even);
							}
							else if (firstField != (ulong)0)
							{
								ulong curPerf = PerformanceTimer.Now - firstField;
								curPerf = (curPerf * (ulong)10000000) / PerformanceTimer.Frequency;

								CopyField(interlaceMode != InterlaceMode.Even);
								firstField = 0;
							}
						}
						break;
				}
			}
			return false;
		}



		/// <summary>
		/// Stretches the full source height into half the height with point sampling, so each
		/// destination row takes one source row and the two start offsets select the two alternate
		/// row sets. Example: height 576 gives 288 field rows; the odd variant reads rows 1 to 576,
		/// which fits because the interlaced source texture has 578 rows.
		/// </summary>
		void CopyField(bool odd)
		{
			if (odd==false)
			{
				device.StretchRectangle(renSurface, new Rectangle(0, 0, src_width, src_height),
										fldSurface, new Rectangle(0, 0, src_width, src_height / 2),
										TextureFilter.Point);
				currentField = 0;
			}
			else
			{
				device.StretchRectangle(renSurface, new Rectangle(0, 1, src_width, src_height),
										fldSurface, new Rectangle(0, 0, src_width, src_height / 2),
										TextureFilter.Point);
				currentField = 1;
			}
		}


		internal DShowInternal.IReferenceClock UseRefClock
		{
			get
			{
				return refClock;
			}
			set
			{
				refClock = value;
			}
		}

		internal DShowInternal.IReferenceClock SyncSource
		{
			get
			{
				return clock;
			}
		}


		public TextureRenderer()
			: this(null, null, false, InterlaceMode.None)
		{ }


		/// <summary>
		/// Deinterlace and orientation from config take precedence over the interlace argument. The
		/// filter object is cast to IReferenceClock, so SyncSource is null when it does not
		/// implement that interface.
		/// </summary>
		public TextureRenderer(Device device, IProfile_VideoInputConfig config, bool forceAlpha, InterlaceMode interlace)
		{
			this.device = device;
			this.forceAlpha = forceAlpha;

			if (config != null)
			{
				interlaceMode = config.Deinterlace;
				orientaion = config.Orientation;
			}
			else
			{
				interlaceMode = interlace;
			}
			
			Init((DShowInternal.IBaseFilter)Native.CreateTextureRenderer(new MediaTypeEventHandler(CheckMediaType), new MediaTypeEventHandler(SetMediaType), new RenderSampleEventHandler(RenderSample)));
			clock = IBaseFilter as DShowInternal.IReferenceClock;
		}

		/// <summary>
		/// renSurface is checked again inside the lock because DeviceLost can dispose it between
		/// the first check and taking the lock. Rows are copied top-down: one block copy when the
		/// surface pitch equals width*4, otherwise row by row. Example: width 720 gives 2880-byte
		/// rows; with a 3072-byte pitch each row is copied separately and dst advances 3072 bytes
		/// per row. Returns true in every case.
		/// </summary>
		bool RenderSample(IntPtr sample, long start, long end)
		{
			if (renSurface != null && !renSurface.Disposed)
			{
				lock (this)
				{
					if (renSurface == null || renSurface.Disposed)
					{
						return true;
					}
					switch (src_format)
					{
						case Format.X8R8G8B8:
							if (interlaceMode == InterlaceMode.None)
							{
								int stride;
								IntPtr dst = renSurface.LockRectangle(LockFlags.Discard | LockFlags.NoSystemLock, out stride).InternalData;

								if (sample == IntPtr.Zero)
								{
									ZeroMemory(dst, stride * src_height);
								}
								else if (stride == src_width*4)
								{
									CopyMemory(dst, sample, src_width * src_height * 4);
								}
								else
								{
									for (int i = 0; i < src_height; i++)
									{
										CopyMemory(dst, sample, src_width * 4);
										dst = new System.IntPtr(dst.ToInt32() + stride);
										sample = new System.IntPtr(sample.ToInt32() + src_width * 4);
									}
								}
								renSurface.UnlockRectangle();
								frameCount++;
							}
							else
							{
								int stride;
								IntPtr dst = renSurface.LockRectangle(LockFlags.Discard | LockFlags.NoSystemLock, out stride).InternalData;

								if (sample == IntPtr.Zero)
								{
									ZeroMemory(dst, stride * src_height);
								}
								else if (stride == src_width * 4)
								{
									CopyMemory(dst, sample, src_width * src_height * 4);
								}
								else
								{
									for (int i = 0; i < (src_height); i++)
									{
										CopyMemory(dst, sample, src_width * 4);
										dst = new System.IntPtr(dst.ToInt32() + stride);
										sample = new System.IntPtr(sample.ToInt32() + src_width * 4);
									}
								}
								renSurface.UnlockRectangle();
								frameCount++;
							}
							break;

						case Format.A8R8G8B8:
							if (interlaceMode == InterlaceMode.None)
							{
								int stride;
								IntPtr dst = renSurface.LockRectangle(LockFlags.Discard | LockFlags.NoSystemLock, out stride).InternalData;

								if (sample == IntPtr.Zero)
								{
									ZeroMemory(dst, stride * src_height);
								}
								else if (stride == src_width * 4)
								{
									CopyMemory(dst, sample, src_width * src_height * 4);
								}
								else
								{
									for (int i = 0; i < src_height; i++)
									{
										CopyMemory(dst, sample, src_width * 4);
										dst = new System.IntPtr(dst.ToInt32() + stride);
										sample = new System.IntPtr(sample.ToInt32() + src_width * 4);
									}
								}
								renSurface.UnlockRectangle();
								frameCount++;
							}
							else
							{
								int stride;
								IntPtr dst = renSurface.LockRectangle(LockFlags.Discard | LockFlags.NoSystemLock, out stride).InternalData;

								if (sample == IntPtr.Zero)
								{
									ZeroMemory(dst, stride * src_height);
								}
								else if (stride == src_width * 4)
								{
									CopyMemory(dst, sample, src_width * src_height * 4);
								}
								else
								{
									for (int i = 0; i < (src_height); i++)
									{
										CopyMemory(dst, sample, src_width * 4);
										dst = new System.IntPtr(dst.ToInt32() + stride);
										sample = new System.IntPtr(sample.ToInt32() + src_width * 4);
									}
								}
								renSurface.UnlockRectangle();
								frameCount++;
							}
							break;

						// R8G8B8 only counts the frame; the surface is not written.
						case Format.R8G8B8:
							frameCount++;
							break;
					}
				}
			}
			return true;
		}



		/// <summary>
		/// Accepts a type exactly when IsValidFormat maps it to a texture format.
		/// </summary>
		bool CheckMediaType(Guid subType, int width, int height, IntPtr pmt)
		{
			Format V = IsValidFormat(subType, width, height, pmt);
			if (V != Format.Unknown)
			{
				return true;
			}
			return false;
		}



		bool SetMediaType(Guid subType, int width, int height, IntPtr pmt)
		{
			Format V = IsValidFormat(subType, width, height, pmt);
			if (V != Format.Unknown)
			{
				// A size change drops all textures so CreateTexture rebuilds them at the new size;
				// if only the format changes, the existing textures are kept.
				if (width != src_width || height != src_height)
				{
					DeviceLost(null);
				}
				src_width = width;
				src_height = height;
				src_format = V;
				CreateTexture();
				return true;
			}
			return false;
		}



		/// <summary>
		/// With forceAlpha, ARGB32 and RGB32 both map to A8R8G8B8; without it only RGB32 is
		/// accepted, as X8R8G8B8. Zero or negative dimensions and every other subtype give Unknown.
		/// </summary>
		Format IsValidFormat(Guid subType, int width, int height, IntPtr pmt)
		{
			if (width <= 0 || height <= 0)
			{
				return Format.Unknown;
			}

			if (forceAlpha)
			{
				if (subType == DShowInternal.MEDIASUBTYPE_ARGB32)
				{
					return Format.A8R8G8B8;
				}

				if (subType == DShowInternal.MEDIASUBTYPE_RGB32)
				{
					return Format.A8R8G8B8;
				}
			}
			else
			{
				if (subType == DShowInternal.MEDIASUBTYPE_RGB32)
				{
					return Format.X8R8G8B8;
				}
			}

			return Format.Unknown;
		}



		void CreateTexture()
		{
			CreateTextureSys();
			CreateTextureRen();
		}



		void CreateTextureSys()
		{
		}



		void CreateTextureRen()
		{
			// As a 2D texture-coordinate transform, TM0 maps v to 1 - v, flipping the image
			// vertically.
			TM0 = Matrix.Identity;
			TM0.M22 = -1;
			TM0.M32 = +1;

			Matrix T1 = Matrix.Identity;
			// TM1 and TM2 add a shift of plus or minus half a source row in v. Example: height 480
			// gives a shift of 1/960.
			T1.M32 = +1 / (float)src_height / 2;
			TM1 = Matrix.Multiply(TM0, T1);

			T1.M32 = -1 / (float)src_height / 2;
			TM2 = Matrix.Multiply(TM0, T1);

			// A disposed texture is dropped without calling Dispose so that a new one is built
			// below.
			if (renTexture != null && renTexture.Disposed)
			{
				renTexture = null;
				renSurface = null;
			}
			if (renTexture == null)
			{
				switch (src_format)
				{
					case Format.A8R8G8B8:
						if (interlaceMode == InterlaceMode.None)
						{
							renTexture = new Texture(device, src_width, src_height, 1, Usage.Dynamic, Format.A8R8G8B8, Pool.Default);
							renSurface = renTexture.GetSurfaceLevel(0);
							fldTexture = new Texture(device, src_width, src_height, 1, Usage.RenderTarget, Format.A8R8G8B8, Pool.Default);
							fldSurface = fldTexture.GetSurfaceLevel(0);
						}
						else
						{
							// Interlaced mode uses a source two rows taller than the frame, which
							// the odd-field copy needs, and a render target half the frame height.
							// Example: 720x576 gives 720x578 and 720x288.
							renTexture = new Texture(device, src_width, src_height+2, 1, Usage.Dynamic, Format.A8R8G8B8, Pool.Default);
							renSurface = renTexture.GetSurfaceLevel(0);
							fldTexture = new Texture(device, src_width, src_height / 2, 1, Usage.RenderTarget, Format.A8R8G8B8, Pool.Default);
							fldSurface = fldTexture.GetSurfaceLevel(0);
						}

						// Setting transferCount one below frameCount makes the next UpdateFrame
						// copy the new surface.
						transferCount = frameCount - 1; // first one needs transfer.
						break;

					case Format.X8R8G8B8:
					case Format.R8G8B8:
						if (interlaceMode == InterlaceMode.None)
						{
							renTexture = new Texture(device, src_width, src_height, 1, Usage.Dynamic, Format.X8R8G8B8, Pool.Default);
							renSurface = renTexture.GetSurfaceLevel(0);
							fldTexture = new Texture(device, src_width, src_height, 1, Usage.RenderTarget, Format.X8R8G8B8, Pool.Default);
							fldSurface = fldTexture.GetSurfaceLevel(0);
						}
						else
						{
							renTexture = new Texture(device, src_width, src_height+2, 1, Usage.Dynamic, Format.X8R8G8B8, Pool.Default);
							renSurface = renTexture.GetSurfaceLevel(0);
							fldTexture = new Texture(device, src_width, src_height / 2, 1, Usage.RenderTarget, Format.X8R8G8B8, Pool.Default);
							fldSurface = fldTexture.GetSurfaceLevel(0);
						}

						transferCount = frameCount - 1; // first one needs transfer.
						break;
				}
				// Clears the new surface through the null-sample path, which also increments
				// frameCount.
				RenderSample(IntPtr.Zero, 0, 0);
			}
		}



		/// <summary>
		/// Holds the lock so RenderSample and UpdateFrame cannot use a surface while it is
		/// disposed. The surfaces from GetSurfaceLevel are released along with their textures, and
		/// the argument is not used.
		/// </summary>
		public void DeviceLost(Device device)
		{
			lock (this)
			{
				if (renTexture != null)
				{
					renTexture.Dispose();
				}
				renTexture = null;

				if (renSurface != null)
				{
					renSurface.Dispose();
				}
				renSurface = null;

				if (fldTexture != null)
				{
					fldTexture.Dispose();
				}
				fldTexture = null;

				if (fldSurface != null)
				{
					fldSurface.Dispose();
				}
				fldSurface = null;
			}
		}



		/// <summary>
		/// Rebuilds using the stored device, not the argument, and only when the dynamic surface is
		/// gone.
		/// </summary>
		public void DeviceReset(Device device)
		{
			if (renSurface == null || renSurface.Disposed)
			{
				CreateTextureRen();
			}
		}



		~TextureRenderer()
		{
			Dispose(false);
		}

		public void Dispose()
		{
			Dispose(true);
			GC.SuppressFinalize(this);
		}

		/// <summary>
		/// The finalizer and Dispose both release the same Direct3D resources through DeviceLost,
		/// whatever the value of disposing.
		/// </summary>
		private void Dispose(bool disposing)
		{
			DeviceLost(null);
		}
	}
}
