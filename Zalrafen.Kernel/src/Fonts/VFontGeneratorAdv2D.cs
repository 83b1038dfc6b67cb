/*
 * Builds 2D fonts from a WPF GlyphTypeface, either as texture pages or as vector mesh buffers, and
 * caches the result on disk. GetAdv2DFont chooses the mode and first tries the cache: a font.vzf
 * header plus numbered page files in a folder keyed by typeface, typeface version and mode. On a
 * miss it starts the native generator with two callbacks, and CreateCore feeds it every visible
 * glyph outline. The generator then calls NewTextureCB or NewMeshCB once per finished page; each
 * callback fills this instance's lists and writes the page file, after which SaveFontInfo writes
 * the header. Because the callbacks go through static delegate fields and process-wide native
 * state, a static lock lets only one generation run at a time.
 */
using System;
using System.Collections.Generic;
using Zalrafen.Kernel.Gfx;
using System.Windows.Media;
using System.Runtime.InteropServices;
using System.Drawing.Text;
using System.Drawing;
using System.IO;
using Zalrafen.FileFormat;
using Zalrafen.Kernel.Engine;
using Zalrafen.Kernel;
using Zalrafen.Utilities;
using System.Linq;
using System.Globalization;

namespace Zalrafen.Fonts
{
	/// <summary>
	/// The actual FontGenerator for 2D fonts
	/// </summary>
    [System.ComponentModel.Localizable(false)]
    public class VFontGeneratorAdv2D
	{
		#region shared locker
		/// <summary>
		/// MTLOCK serializes all generators across threads because the native generator and the
		/// static callback delegates are process-wide. STLOCK is set only while MTLOCK is held and
		/// catches re-entry from the same thread, which lock alone would allow.
		/// </summary>
		static object MTLOCK = new object();
		/// <summary>
		/// [ThreadStatic] gives each thread its own copy, so a true flag on one thread never blocks
		/// another; the initializer runs on only one thread, but false is the default on every
		/// other thread as well.
		/// </summary>
		[ThreadStatic]
		static bool STLOCK = false;
		#endregion

		#region CONSTANTS
		/// <summary>
		/// Sent to the native generator as fontParam.TextureFontSize and also passed to
		/// GlyphOutline.GetGlyphPolygon for every glyph.
		/// </summary>
		public const int FONT_SIZE = 128;
		/// <summary>
		/// Becomes genParam.TextureSize and the size part of the texture cache folder name, for
		/// example "L8_2048".
		/// </summary>
		public const int TEX_SIZE = 2048;

		/// <summary>
		/// NewMeshCB uses these as bytes per vertex when it copies native vertex memory. Simple
		/// mode copies 12 * vertexcount bytes and exterior mode copies 28 * vertexcount bytes.
		/// </summary>
		public const int VERTEXCOUNT_SIMPLE = 12;
		public const int VERTEXCOUNT_EXT = 28;
		#endregion


        #region Fields
        /// <summary>
        /// Provides the glyph outlines, and its Version keys both the cache folder name and the
        /// check on the cache header.
        /// </summary>
        GlyphTypeface glyphTypeface;
        VFontMetrics vfMetrics;
        /// <summary>
        /// Visible glyph ids in the order they are passed to AddGlyph. The cache loaders require
        /// each of these ids to be present.
        /// </summary>
        ushort[] glyphs;

        /// <summary>
        /// Rebuilt on every generation call by GetGeneratorParameters. Its FontSize is reused for
        /// outline extraction, and NewTextureCB reads it to rebuild the cache folder path.
        /// </summary>
        NativeFontGen.GeneratorPara genParam;
        NativeFontGen.FontPara fontParam;
		/// <summary>
		/// Kept on the instance so CreateCore can pass it to GetGlyphPolygon for each glyph.
		/// </summary>
		Zalrafen.Kernel.Gfx.VRenderer renderer;

        /// <summary>
        /// Filled only by the native callbacks during CreateCore. textures is indexed by page
        /// number, while the vertex and index lists are appended as pairs in the order the callback
        /// fires.
        /// </summary>
        List<VTexture> textures;
		List<byte[]> indexBuffers;
		List<byte[]> vertexBuffers;

        /// <summary>
        /// Assigned by CreateCore only in texture mode. NewTextureCB advances it per page, which
        /// replaces the per-glyph progress steps.
        /// </summary>
        ProgressItem progress4TexCB;
        #endregion

        #region Constructor
        /// <summary>
        /// Rejects invalid metrics with ArgumentException and a null typeface with
        /// NullReferenceException, and it does both before any field is assigned.
        /// </summary>
        internal VFontGeneratorAdv2D(VFontMetrics vfMetrics, GlyphTypeface glyphTypeface)
		{
			if (vfMetrics == null || !vfMetrics.Valid) 
				throw new ArgumentException("Invalid VFontMetrics");

			if (glyphTypeface == null) 
				throw new NullReferenceException("GlyphTypeface is null!");

            this.glyphTypeface = glyphTypeface;
			this.vfMetrics = vfMetrics;
			// Only visible glyphs are generated and cached. The same set is checked against the
			// cache on load.
			glyphs = vfMetrics.GetVisibleGlyphs().ToArray();

		}
        #endregion

        #region Generator

        /// <summary>
        /// Returns true with a font loaded from cache, or with a freshly generated one when init,
        /// CreateCore and the header save all succeed. A re-entrant call returns false with a null
        /// font. A failed generation or save also returns false, but the out font is still built
        /// from whatever the callbacks collected. The version byte must equal the one stored in the
        /// cache header. A useCache of false skips loading but still writes new cache files.
        /// </summary>
        internal bool GetAdv2DFont(Font2DPlainRenderTechnique plainRenderTechnique, VRenderer renderer, bool useCache, byte version, out VFont adv2DPlainFont)
		{
			// Checked before the lock is taken, so a null renderer never blocks other threads.
			if (renderer == null) 
				throw new ArgumentNullException("renderer", "Renderer must be specified because a D3D9 Device is needed!" );

			// Re-entrancy guard: a call made while generation is running on this thread (for
			// example from a progress or texture callback) returns false at once. Without it, the
			// recursive call would enter the lock it already holds and reset the shared native
			// generator.
			if (STLOCK) 
			{
				adv2DPlainFont = null;
				return false;
			}

			// Only the generation branches set this to false. Cache hits return true directly from
			// inside the try.
			bool bOk = true;
			lock (MTLOCK) 
			{
				STLOCK = true;
				try 
				{
                    #region Use existing progress
				
					// When the renderer already shows progress, loading and generation add their
					// steps to it. Otherwise localProgress marks that the final finally block must
					// finish and detach whatever progress item ends up on the renderer.
					ProgressItem progress = null;
					bool localProgress = false;

					if (renderer.Progress != null) 
					{
						progress = renderer.Progress;
					}
					else 
						localProgress = true;

                    #endregion

					try 
					{
                        #region init

						bool isTextureMode = false;
						this.renderer = renderer;

						// Init Member
						this.genParam = GetGeneratorParameters();

						// A new struct is created on each call, so no mode set by an earlier call
						// carries over. Each case below sets only one of the two modes.
						this.fontParam = new NativeFontGen.FontPara();
						this.fontParam.TextureFontSize = FONT_SIZE;
						this.fontParam.WireframeMode = NativeFontGen.WireframeModeEnum.WM_Off;

						// The Disabled case throws from inside the try blocks, so the progress
						// cleanup and the STLOCK reset still run.
						switch (plainRenderTechnique) 
						{
							case Font2DPlainRenderTechnique.Disabled:
								throw new ArgumentException("No Render Technique specified for Adv. 2D Font Generator.", "plainRenderTechnique");
							case Font2DPlainRenderTechnique.DistanceField8:
								this.fontParam.TextureMode = NativeFontGen.TextureModeEnum.TM_8Bit;
								isTextureMode = true;
								break;
							case Font2DPlainRenderTechnique.DistanceField8Warp:
								this.fontParam.TextureMode = NativeFontGen.TextureModeEnum.TM_8BitWarped;
								isTextureMode = true;
								break;
							case Font2DPlainRenderTechnique.DistanceField16:
								this.fontParam.TextureMode = NativeFontGen.TextureModeEnum.TM_16Bit;
								isTextureMode = true;
								break;
							case Font2DPlainRenderTechnique.VectorNormal:
								this.fontParam.VectorMode = NativeFontGen.VectorModeEnum.VM_Simple;
								break;
							case Font2DPlainRenderTechnique.VectorAdvanced:
								this.fontParam.VectorMode = NativeFontGen.VectorModeEnum.VM_Exterior;
								break;
						}

						// Only one of the two folder names is computed, and the other stays null.
						// SaveFontInfo depends on that to decide which header to write.
						string texCacheFolder = null;
						string geomCacheFolder = null;
						int idxCount = 0;
						NativeFontGen.GlyphInfo[] glyInfos = null;
						NativeFontGen.DistanceFieldPara dfParam = new NativeFontGen.DistanceFieldPara();

                        #endregion

                        #region Try load from cache

						// The folder name is computed even when useCache is false, because
						// generation writes its pages and header into the same folder.
						if(isTextureMode) 
							texCacheFolder = GetTextureFolderName(this.vfMetrics.WinFontResource.VTypeface, 
								this.genParam, this.fontParam, this.glyphTypeface.Version);
						else 
							geomCacheFolder = GetGeometryFolderName(this.vfMetrics.WinFontResource.VTypeface, 
								this.fontParam, this.glyphTypeface.Version);


						if (useCache) 
						{
							if(isTextureMode) 
							{
								int texCount;
								// Returns false for a missing or mismatched header, or when the
								// cache is missing required glyphs or holds too many extra ones.
								// Any of these falls through to generation.
								if(LoadFontInfoTex(texCacheFolder, version, this.glyphs, out texCount, out dfParam, out glyInfos))
								{
									if(progress != null) 
									{
										// A caller's progress grows by one step per cached page,
										// and LoadTextures then advances it once per page.
										progress.Max += texCount;
									}
									else 
									{
										// This branch runs only when the renderer had no progress,
										// so localProgress is true and the finally block finishes
										// this item.
										progress = new ProgressItem("Loading 2D Font", Zalrafen.Kernel.ProgressType.Percentage, texCount);
										renderer.Progress = progress;
									}

									// LoadTextures returns null after disposing any pages it
									// already created. In that case generation starts without a
									// half-loaded set.
									VTexture[] textures = LoadTextures(texCacheFolder, texCount, progress);

									if(textures != null) 
									{
										// On a cache hit the native generator is never
										// initialized.
										adv2DPlainFont = new VAdv2DTextureFont(textures, dfParam, glyInfos, 
											this.glyphTypeface, (4.060399817770623E-05f));
										return true;
									}
								}
							}
							else 
							{
								int geomCount;
								// Same flow as the texture branch, using the geometry header and
								// the .xz page files.
								if(LoadFontInfoGeom(geomCacheFolder, version, this.glyphs, out geomCount, out glyInfos))
								{
									if(progress != null) 
									{
										progress.Max += geomCount;
									} 
									else 
									{
										progress = new ProgressItem("Loading 2D Font", Zalrafen.Kernel.ProgressType.Percentage, geomCount);
										renderer.Progress = progress;
									}

									byte[][] verteBufCache, indexBufCache;

									// Fails when any page file cannot be opened or decompressed.
									// Both buffer arrays are then null and generation follows.
									if(LoadGeometryBuffer(geomCacheFolder, geomCount, progress, out verteBufCache, out indexBufCache)) 
									{
										adv2DPlainFont = new VAdv2DVectorFont(verteBufCache, indexBufCache, glyInfos, 
											this.glyphTypeface, this.fontParam.VectorMode == NativeFontGen.VectorModeEnum.VM_Exterior, 
											(4.060399817770623E-05f));
										return true;
									}
								}
							}
							// Something went wrong -> generate again
						}
						#endregion

                        #region generate

						// New lists on each generation call, so pages from an earlier call on this
						// instance never mix with new ones.
						this.textures = new List<VTexture>();
						this.vertexBuffers = new List<byte[]>();
						this.indexBuffers = new List<byte[]>();

						// Lets Generate

						NativeFontGen.Error error = NativeFontGen.InitFontGen(ref this.genParam);
						// exit is set only when InitFontGen failed, so ExitFontGen runs exactly
						// when initialization succeeded.
						bool exit = false;

						try 
						{
							if (error == NativeFontGen.Error.ERR_Ok) 
							{
								// Created with a maximum of 0. CreateCore or NewTextureCB raises
								// the maximum once the glyph or page count is known.
								if (progress == null) 
								{
									progress = new ProgressItem("Generating 2D Font", Zalrafen.Kernel.ProgressType.Percentage, 0);
									renderer.Progress = progress;
								}

								// Callbacks fire during this call and fill textures or
								// vertexBuffers/indexBuffers. That is why those lists are created
								// before InitFontGen.
								error = CreateCore(this.fontParam, progress, out idxCount, out glyInfos, out dfParam);

								if (error == NativeFontGen.Error.ERR_Ok) 
								{
									try 
									{
										// Only one folder is non-null, depending on the mode. The
										// other count stays 0, so SaveFontInfo writes just the
										// matching font.vzf.
										this.SaveFontInfo(texCacheFolder, textures.Count, geomCacheFolder, vertexBuffers.Count, 
											version, dfParam, glyInfos);
									}
									catch(Exception e1) 
									{
										// A failed header save does not undo the in-memory result.
										// The font is still built below, but the call returns
										// false.
										bOk = false;
										string msg = string.Format(SR.E20873, this.vfMetrics.WinFontResource.VTypeface.ToString(), e1.Message);
										VLog.Error(SR.FontGenerator_Module, msg, VPopup.DesignOnly);
									}
								}
								else 
								{
									// CreateCore failed. The page files written by callbacks
									// before the failure stay on disk without a font.vzf header,
									// so a later cache load rejects that folder.
									bOk = false;
									VLog.Error(SR.FontGenerator_Module, SR.E20874, VPopup.DesignOnly);
								}
							}
							else 
							{
								bOk = false;
								exit = true;
								VLog.Error(SR.FontGenerator_Module, SR.E20875, VPopup.DesignOnly);
							}
						}
						finally 
						{
							if (!exit) 
							{
								NativeFontGen.ExitFontGen();
							}
						}

						#endregion

                        #region Create adv2dfont

						// The font is built from the collected lists whether or not generation
						// succeeded. Any page index that NewTextureCB never filled remains a null
						// entry in the texture array.
						if (isTextureMode) 
						{
							adv2DPlainFont = new VAdv2DTextureFont(this.textures.ToArray(), dfParam, glyInfos, this.glyphTypeface, (4.060399817770623E-05f));
						}
						else 
						{
                            adv2DPlainFont = new VAdv2DVectorFont(this.vertexBuffers.ToArray(), this.indexBuffers.ToArray(), glyInfos, this.glyphTypeface, this.fontParam.VectorMode == NativeFontGen.VectorModeEnum.VM_Exterior, (4.060399817770623E-05f));
						}

						#endregion
					}
					finally 
					{
						// Only a progress item this call created is finished and detached. A
						// caller-supplied one is left running, except that one created on a cache
						// load or generation replaces renderer.Progress.
						if (localProgress && renderer.Progress != null) 
						{
							renderer.Progress.Finish();
							renderer.Progress = null;
						}
					}
				} 
				finally 
				{
					// Cleared in finally so an exception cannot leave the generator permanently
					// refusing calls.
					STLOCK = false;
				}
			}
			// Reached only on the generation path, so it reports the init, create and save
			// outcome.
			return bOk;
		}

        /// <summary>
        /// FontSize 8192 is the outline size also passed to GetGlyphPolygon. The delegates are
        /// bound to this instance and stored in static fields, so callbacks during InitFontGen and
        /// CreateCore write into this generator's lists. The static references keep the delegates
        /// alive for as long as the native side holds the function pointers.
        /// </summary>
        private NativeFontGen.GeneratorPara GetGeneratorParameters() 
		{
			NativeFontGen.GeneratorPara parameter = new NativeFontGen.GeneratorPara();
			parameter.TextureSize = TEX_SIZE;
			parameter.FontSize = 8192;

			parameter.IndexBufferSize = 4194304;
			parameter.VertexBufferSize = 16777216;

			// Register Callbacks
            _keepTexDelegateAlive = new NewTextureDelegate(NewTextureCB);
			IntPtr pViD = Marshal.GetFunctionPointerForDelegate(_keepTexDelegateAlive);
			parameter.NewTexture = pViD;

			_keepMeshDelegateAlive = new NewMeshDelegate(NewMeshCB);
			IntPtr pVFD = Marshal.GetFunctionPointerForDelegate(_keepMeshDelegateAlive);
			parameter.NewGeometry = pVFD;

			return parameter;
		}

		/// <summary>
		/// Calls BeginFont, then AddGlyph for each glyph that yields an outline, then PuzzleBarrier
		/// and EndFont. The callbacks fire during these native calls. fontParameter is a copy
		/// passed by value, so any change BeginFont makes through ref does not reach
		/// this.fontParam.
		/// </summary>
		private NativeFontGen.Error CreateCore(NativeFontGen.FontPara fontParameter, ProgressItem progress, out int processedGlyphs, 
            out NativeFontGen.GlyphInfo[] glyphInfo, out NativeFontGen.DistanceFieldPara dfParam)
		{
            processedGlyphs = 0;
			glyphInfo = null;
			dfParam = new NativeFontGen.DistanceFieldPara();

			// Lets Generate
			NativeFontGen.Error error = NativeFontGen.BeginFont(ref fontParameter);

			if (error == NativeFontGen.Error.ERR_Ok) 
			{

				int glyphsCount = this.glyphs.Length;

				bool isTexCB = false;
				int progressFrequ = 100;

				// In texture mode progress is advanced per page by NewTextureCB, so none of the
				// per-glyph steps below are used.
				if (fontParameter.TextureMode != NativeFontGen.TextureModeEnum.TM_Off)
				{
					isTexCB = true;
					progress4TexCB = progress;
				}
				else 
				{
					// Step size by glyph count: up to 2,000 glyphs it is 100, then 200 below
					// 10,000, 500 below 20,000 and 1,000 from 20,000 on. For example, 15,000
					// glyphs report 30 steps of 500.
					if (glyphsCount > 2000 && glyphsCount < 10000)
						progressFrequ = 200;
					else if (glyphsCount >= 10000 && glyphsCount < 20000)
						progressFrequ = 500;
					else if (glyphsCount >= 20000)
						progressFrequ = 1000;
				}

				if (progress != null && !isTexCB)
				{
					// The maximum grows by the full glyph count even though skipped trailing
					// glyphs are never reported.
					progress.Max += glyphsCount;
				}

				for (int i = 0; i < glyphsCount; i++) 
				{
					// Progress advances in blocks of progressFrequ. Up to progressFrequ - 1
					// trailing glyphs are never reported, for example 2,500 glyphs at 200 per step
					// reports 2,400. In texture mode, progress comes from page callbacks instead.
					if (!isTexCB && progress != null && (i+1) % progressFrequ == 0)
					{
						progress.Increase(progressFrequ, "Glyphs {0}/{1}", i+1, glyphsCount);
					}

					float[] vertices = null;
					int[] indices = null;

					try 
					{
						// The outline is requested at genParam.FontSize, which is 8192, together
						// with the texture font size, which is 128.
						if (!GlyphOutline.GetGlyphPolygon(this.glyphTypeface, this.glyphs[i], this.genParam.FontSize,
                            this.fontParam.TextureFontSize, this.renderer, out vertices, out indices))
						{
							// A glyph with no outline, or one whose outline fails, is skipped
							// instead of aborting the whole font.
							continue;
						}
					}
					catch (Exception) 
					{
						continue;
					}


					// Only the error from the last AddGlyph survives the loop. processedGlyphs
					// counts glyphs handed to the generator, so glyphs skipped above do not
					// reserve a slot in glyphInfo.
					error = NativeFontGen.AddGlyph(this.glyphs[i], 0, vertices.Length / 2, indices.Length, vertices, indices);

                    // AddGlyph receives half the float array length as its vertex count, so the
                    // array carries two floats per vertex; 20 floats give 10 vertices.
                    processedGlyphs++;
				}

				// If every glyph was skipped, error is still BeginFont's ERR_Ok and
				// processedGlyphs is 0. glyphInfo then becomes an empty array, and SaveFontInfo
				// rejects that with an exception that the caller logs.
				if (error == NativeFontGen.Error.ERR_Ok)
				{
					// EndFont fills one entry per glyph passed to AddGlyph, along with the
					// distance-field parameters that are later stored in the texture header.
					glyphInfo = new NativeFontGen.GlyphInfo[processedGlyphs];
                    dfParam = new NativeFontGen.DistanceFieldPara();

					// PuzzleBarrier's result is overwritten by EndFont, so only EndFont's error
					// reaches the caller.
					error = NativeFontGen.PuzzleBarrier();
					error = NativeFontGen.EndFont(processedGlyphs, glyphInfo, ref dfParam);

				}
				else 
				{
					// Reached when the last AddGlyph returned an error. EndFont is not called, so
					// glyphInfo stays null.
					VLog.Error(SR.FontGenerator_Module, SR.E20876, VPopup.DesignOnly);
				}
			} 
			else 
			{
				VLog.Error(SR.FontGenerator_Module, SR.E20877, VPopup.DesignOnly);
			}
            return error;
		}


        #region callbacks

        /// <summary>
        /// These references are replaced on each generation call. They must stay reachable while
        /// native code may still call through the pointers taken from them.
        /// </summary>
        static NewTextureDelegate _keepTexDelegateAlive = null;
        static NewMeshDelegate _keepMeshDelegateAlive = null;

        /// <summary>
        /// Cdecl must match the calling convention of the native caller, otherwise the stack is
        /// unbalanced on every page callback.
        /// </summary>
        [UnmanagedFunctionPointer(CallingConvention.Cdecl)]
        internal delegate NativeFontGen.Error NewTextureDelegate(int page, int sx, int sy, int bits, IntPtr data, int maxpage);

        /// <summary>
        /// Called by the native generator once per finished texture page, with page numbers
        /// starting at 0 and maxpage as the total. On page 0 progress grows by maxpage; with 4
        /// pages it then reports 1/4 through 4/4. Any exception is turned into ERR_CallbackFailed
        /// so that it does not escape into the native caller.
        /// </summary>
        internal NativeFontGen.Error NewTextureCB(int page, int sx, int sy, int bits, IntPtr data, int maxpage)
		{
			try 
			{
				if (this.progress4TexCB != null) 
				{
					if (page == 0) 
					{
						this.progress4TexCB.Max += maxpage;
					}
					this.progress4TexCB.Increase(1, "Texture {0}/{1}", page+1, maxpage);
				}

				Zalrafen.Kernel.Engine.PixelFormat format;
				int bytesPerTexel;

				// An 8-bit page maps to a single-channel A format at 1 byte per texel. A 16-bit
				// page maps to R16F at 2 bytes. Any other depth throws and fails the callback.
				if (bits == 8)
				{
					format = Zalrafen.Kernel.Engine.PixelFormat.A;
					bytesPerTexel = 1;
				}
				else if (bits == 16) 
				{
					format = Zalrafen.Kernel.Engine.PixelFormat.R16F;
					bytesPerTexel = 2;
				}
				else 
					throw new ArgumentOutOfRangeException("bits", "Not supported Texture formated requested!");

                CreateTexturePara createPara = new CreateTexturePara();
				createPara.Flags = CreateTextureFlag.Dynamic;
				createPara.SizeX = sx;
				createPara.SizeY = sy;
				createPara.Format = format;
				createPara.Mipmaps = 1;
				createPara.UploadFlags = UploadTextureFlag.AutoGenMipmaps;
				createPara.Gamma = GammaEnum.Linear;

                // The byte count passed here must equal the size of one tightly packed page: 2048
                // x 2048 at 16 bits gives 2048 * 2 * 2048 = 8,388,608 bytes. The casts to long
                // keep the product from overflowing int before the multiply.
                TextureHandle texture = EngineApi.CreateTexture(ref createPara, data, (long)sx * (long)bytesPerTexel * (long)sy);

				// The texture is created even when this list is null, but it is then neither
				// stored nor released here.
				if (this.textures != null) 
				{
					// Pages may arrive out of order, so the list is padded with nulls until the
					// index exists.
					while (this.textures.Count < page +1) 
					{
						this.textures.Add(null);
					}
					this.textures[page] = new VTexture(texture);
				}

				// The folder is rebuilt for each page from the current fields, so it matches the
				// folder that GetAdv2DFont later passes to SaveFontInfo.
				string textureFolder = GetTextureFolderName(vfMetrics.WinFontResource.VTypeface, this.genParam, fontParam, 
                    this.glyphTypeface.Version);

				// If the save throws, the callback reports failure even though the texture is
				// already in the list.
				SaveTexture(textureFolder, page, ref createPara, data, (long)sx * (long)bytesPerTexel * (long)sy);
			}
			catch(Exception) 
			{
				return NativeFontGen.Error.ERR_CallbackFailed;
			}
			return NativeFontGen.Error.ERR_Ok;
		}

		[UnmanagedFunctionPointer(CallingConvention.Cdecl)]
		internal delegate NativeFontGen.Error NewMeshDelegate(int page, int vertexcount, int indexcount, NativeFontGen.VectorModeEnum mode, IntPtr vertexdata, IntPtr indexdata);

        /// <summary>
        /// Called by the native generator once per finished mesh page. The buffers are copied into
        /// managed arrays before being stored, because the native pointers are only read during the
        /// call. The lists are appended in call order, while the files are named by page, and
        /// LoadGeometryBuffer reads them back by page index.
        /// </summary>
        internal NativeFontGen.Error NewMeshCB(int page, int vertexcount, int indexcount, NativeFontGen.VectorModeEnum mode, IntPtr vertexdata, IntPtr indexdata)
		{
			try 
			{
				int vertexSize = 0;

				if (mode == NativeFontGen.VectorModeEnum.VM_Simple)
				{
					vertexSize = VERTEXCOUNT_SIMPLE;
				}
				else if (mode == NativeFontGen.VectorModeEnum.VM_Exterior) 
				{
					vertexSize = VERTEXCOUNT_EXT;
				}

				// The sizes are bytes per vertex: 12 for simple, 28 for exterior. Indices are
				// 16-bit, so 2 bytes each. Any other mode leaves vertexSize at 0 and copies no
				// vertex data.
				int vertexDataSize = vertexcount * vertexSize;
				byte[] vBuffer = new byte[vertexDataSize];
				System.Runtime.InteropServices.Marshal.Copy(vertexdata, vBuffer, 0, vertexDataSize);

				// A count of 0 gives an empty array and copies nothing.
				int indexDataSize = indexcount * 2;
				byte[] iBuffer = new byte[indexDataSize];
				System.Runtime.InteropServices.Marshal.Copy(indexdata, iBuffer, 0, indexDataSize);

				// The buffers are written to disk even when these lists are null.
				if (this.vertexBuffers != null && this.indexBuffers != null) 
				{
					this.vertexBuffers.Add(vBuffer);
					this.indexBuffers.Add(iBuffer);
				}

				string geomFolder = GetGeometryFolderName(vfMetrics.WinFontResource.VTypeface, fontParam, this.glyphTypeface.Version);

				SaveGeometryBuffers(geomFolder, page, vBuffer, iBuffer);
			}
			catch(Exception) 
			{
				return NativeFontGen.Error.ERR_CallbackFailed;
			}
			return NativeFontGen.Error.ERR_Ok;
		}

        #endregion

        #endregion

        #region Caching

        #region Naming

        /// <summary>
        /// Layout is FONTS/&lt;typeface "f"&gt;/V&lt;version&gt;/Adv2D/&lt;mode&gt;_&lt;size&gt;.
        /// TM_16Bit at 2048 gives ".../Adv2D/L16_2048". TM_8Bit takes the default branch, "L8", and
        /// TM_Off throws because a texture cache is meaningless without a texture mode.
        /// </summary>
        private static string GetTextureFolderName(VTypeface2 vTypeface, NativeFontGen.GeneratorPara genParam, NativeFontGen.FontPara fontParam, 
            double glyphTypefaceVersion)
		{

			int size = genParam.TextureSize;

			string mode;
			switch(fontParam.TextureMode) 
			{
				case NativeFontGen.TextureModeEnum.TM_Off:
					throw new ArgumentOutOfRangeException("TextureMode");
				case NativeFontGen.TextureModeEnum.TM_8BitWarped:
					mode = "L8W";
					break;
				case NativeFontGen.TextureModeEnum.TM_16Bit:
					mode = "L16";
					break;
				default:
					mode = "L8";
					break;
			}
			
			string folder = Zalrafen.Kernel.IO.IOConstants.FONTS;
			folder = Path.Combine(folder, vTypeface.ToString("f", null));
			// The invariant-culture "0.000" keeps the folder name the same on every locale; 1.5
			// becomes "V1.500". Versions that differ only past the third decimal share a folder,
			// and the header's exact check then rejects the mismatch.
			folder = Path.Combine(folder, string.Format("V{0}", glyphTypefaceVersion.ToString("0.000", CultureInfo.InvariantCulture)));
			folder = Path.Combine(folder, "Adv2D");
			folder = Path.Combine(folder, string.Format("{0}_{1}", mode, size));

			return folder;
		}

		/// <summary>
		/// Same layout without a size part. VM_Exterior maps to "High", any other mode except
		/// VM_Off maps to "Simple", and VM_Off throws.
		/// </summary>
		private static string GetGeometryFolderName(VTypeface2 vTypeface, NativeFontGen.FontPara fontParam, double glyphTypefaceVersion) 
		{

			string mode;
			switch(fontParam.VectorMode) 
			{
				case NativeFontGen.VectorModeEnum.VM_Off:
					throw new ArgumentOutOfRangeException("VectorMode");
				case NativeFontGen.VectorModeEnum.VM_Exterior:
					mode = "High";
					break;
				default:
					mode = "Simple";
					break;
			}

			string folder = Zalrafen.Kernel.IO.IOConstants.FONTS;
			folder = Path.Combine(folder, vTypeface.ToString("f", null));
			folder = Path.Combine(folder, string.Format("V{0}", glyphTypefaceVersion.ToString("0.000", CultureInfo.InvariantCulture)));
			folder = Path.Combine(folder, "Adv2D");
			folder = Path.Combine(folder, string.Format("{0}", mode));

			return folder;
		}

		/// <summary>
		/// Texture and geometry caches each have their own font.vzf, because their folders differ.
		/// </summary>
		private static string GetFontFilename(string folder)
		{
			return Path.Combine(folder, "font.vzf");
		}

		private static string GetTextureFilename(string folder, int index)
		{
			// Two-digit zero padding: page 3 becomes "03.ddz". Page 100 and above simply widens
			// the name.
			return Path.Combine(folder, string.Format("{0:00}.ddz", index));
		}

		/// <summary>
		/// Uses the same two-digit padding as texture pages, so page 12 becomes "12.xz".
		/// </summary>
		private static string GetGeometryFilename(string folder, int index) 
		{
			return Path.Combine(folder, string.Format("{0:00}.xz", index));
		}

        #endregion

        #region Save + Load

        /// <summary>
        /// Writes one page as an uncompressed texture document, creating the folder first. A failed
        /// write throws a plain Exception, which NewTextureCB turns into ERR_CallbackFailed.
        /// </summary>
        private void SaveTexture(string folder, int texIndex, ref CreateTexturePara para, IntPtr data, long size) 
		{
			if (!Directory.Exists(folder)) 
			{
				Directory.CreateDirectory(folder);
			}

			string filename = GetTextureFilename(folder, texIndex);

			using(Document doc = new Document()) 
			{
				doc.AddTexture(ref para, data, size, true, sPixelCompression.None);
				if (!doc.Write(filename)) 
				{
					throw new Exception();
				}
			}
		}

		/// <summary>
		/// Reads pages 00 to textureCount-1 in order. A missing or unreadable file, or a null
		/// texture handle, aborts the whole load and returns null.
		/// </summary>
		private VTexture[] LoadTextures(string folder, int textureCount, ProgressItem progress)
		{
			VTexture[] textures = null;

			try 
			{
				textures = new VTexture[textureCount];

				for (int i = 0; i < textureCount; i++)
				{
					if (progress != null) 
					{
						progress.Increase("Loading 2D Font Texture {0}/{1}", i+1, textureCount);
					}

					using (Document doc = new Document()) 
					{
						doc.Read(GetTextureFilename(folder, i), sObjectType.Texture, false);

						// Only the first texture root object in each file is used.
						TextureHandle h = doc.CreateTexture(doc.FindRootObject(sObjectType.Texture, 0));
						if (h.IsNull) 
							throw new Exception();

						textures[i] = new VTexture(h);
					}
				}
			}
			catch(Exception exc) 
			{
				VLog.Debug("Font 2D Generator", string.Format("Failed to load 2D Font textures: {0}", exc.Message));
				
				// Textures already created are released, so a partial load leaves nothing behind
				// and the caller regenerates.
				if (textures != null) 
				{

					// Each Dispose has its own try, so one failing release does not stop the
					// others.
					for (int i = 0; i < textures.Length; i++)
					{
						if (textures[i] != null) 
						{
							try 
							{
								textures[i].Dispose();
								textures[i] = null;
							}
							catch 
							{}
						}
					}
				}

				textures = null;
			}

            return textures;
		}


		/// <summary>
		/// Writes a vertex buffer and an index buffer into one Deflate-compressed file per page,
		/// and File.Create overwrites an older page. A null buffer writes nothing and creates no
		/// file.
		/// </summary>
		private void SaveGeometryBuffers(string folder, int geomIndex, byte[] vb, byte[] ib)
		{
			if (vb == null || ib == null)
				return;

			if (!Directory.Exists(folder)) 
			{
				Directory.CreateDirectory(folder);
			}

			string filename = GetGeometryFilename(folder, geomIndex);

			using (System.IO.Compression.DeflateStream ds = new System.IO.Compression.DeflateStream(File.Create(filename), System.IO.Compression.CompressionMode.Compress))
			using (BufferedStream bs = new BufferedStream(ds, 4096))
			using (BinaryWriter wr = new BinaryWriter(bs)) 
			{
				// Record layout: int length, int type tag (0 = vertex, 2 = index), then the raw
				// bytes. The loader reads the type tag but ignores it.
				wr.Write(vb.Length);
				wr.Write(0);
				wr.Write(vb, 0, vb.Length);

				wr.Write(ib.Length);
				wr.Write(2);
				wr.Write(ib, 0, ib.Length);

                // Flushes the buffered bytes into the Deflate stream. Disposing the writer then
                // closes the whole stream chain, which writes out the compressed data.
                bs.Flush();
			}
		}

		/// <summary>
		/// Reads page files 00 to geometryCount-1 using the same record order they were written in:
		/// the vertex record, then the index record. Any failure nulls both outputs and returns
		/// false.
		/// </summary>
		private bool LoadGeometryBuffer(string folder, int geometryCount, ProgressItem progress, out byte[][] vBuffers, out byte[][] iBuffers)
		{
			vBuffers = null;
			iBuffers = null;

			try 
			{
				vBuffers = new byte[geometryCount][];
				iBuffers = new byte[geometryCount][];

				for (int i = 0; i < geometryCount; i++)
				{
					if (progress != null) 
					{
						progress.Increase("Loading 2D Font Geometry {0}/{1}", i+1, geometryCount);
					}

					using(System.IO.Compression.DeflateStream ds = new System.IO.Compression.DeflateStream(File.OpenRead(GetGeometryFilename(folder, i)), System.IO.Compression.CompressionMode.Decompress))
					using(BinaryReader rd = new BinaryReader(ds)) 
					{
						int size = rd.ReadInt32();
						int type = rd.ReadInt32();

						vBuffers[i] = rd.ReadBytes(size);

						size = rd.ReadInt32();
						type = rd.ReadInt32();

						iBuffers[i] = rd.ReadBytes(size);
					}
				}
			}
			catch(Exception exc) 
			{
				VLog.Debug("Font 2D Generator", string.Format("Failed to load 2D Font geometries: {0}", exc.Message));

				vBuffers = null;
				iBuffers = null;

				return false;
			}
			return true;
		}

		/// <summary>
		/// Writes the header that LoadFontInfoTex or LoadFontInfoGeom expects. The texture header
		/// is 59 bytes: 4 magic, 1 version, 8 double, 4 page count, 4 ints and 6 floats of
		/// distance-field data, and a 2-byte glyph count. Each glyph then adds 32 bytes. The
		/// geometry header is 19 bytes, and each glyph adds 24 bytes.
		/// </summary>
		private void SaveFontInfo(string textureFolder, int textureCount, string geometryFolder, int geometryCount, byte version, NativeFontGen.DistanceFieldPara dfParam, NativeFontGen.GlyphInfo[] glyphInfo)
		{
			if (glyphInfo == null || glyphInfo.Length == 0) 
				throw new ArgumentNullException("glyphInfo", "Cannot save font info without glyph information!");

			if (textureCount == 0 && geometryCount == 0) 
				throw new ArgumentOutOfRangeException("textureCount/geometryCount", "Cannot save font info with zero textures and zero geometries created!");

			if (textureFolder == null && geometryFolder == null) 
				throw new ArgumentOutOfRangeException("textureFolder/geometryFolder", "Cannot save font info because neither a texture folder nor a geometry folder is specified!");
	
			// The texture header is written only when texture pages exist. In vector mode
			// textureCount is 0, so this block is skipped.
			if(!string.IsNullOrEmpty(textureFolder) && textureCount > 0)
			{
				if (!Directory.Exists(textureFolder)) 
				{
					Directory.CreateDirectory(textureFolder);
				}

				string filename = GetFontFilename(textureFolder);

				using(Stream fs = File.Create(filename))
				using(BinaryWriter wr = new BinaryWriter(fs)) 
				{
					// Magic "VTFI", then the cache version byte and the typeface version. The
					// loaders check all three before trusting the rest.
					wr.Write((byte)'V');
					wr.Write((byte)'T');
					wr.Write((byte)'F');
					wr.Write((byte)'I');

					wr.Write(version);
					wr.Write(this.glyphTypeface.Version);
					wr.Write(textureCount);

					wr.Write(dfParam.ExternalSpacing);
					wr.Write(dfParam.ExtraFactor);
					wr.Write(dfParam.ExtraSpacing);
					wr.Write(dfParam.InternalSpacing);
					wr.Write(dfParam.IsoPower);
					wr.Write(dfParam.IsoPowerOffset);
					wr.Write(dfParam.IsoValue);
					wr.Write(dfParam.MaxInside);
					wr.Write(dfParam.MaxOutside);
					wr.Write(dfParam.Steepness);

					wr.Write((ushort)glyphInfo.Length);

					for (int i = 0, cnt = glyphInfo.Length; i < cnt; i++)
					{
						wr.Write(glyphInfo[i].Id);
						wr.Write(glyphInfo[i].TexturePage);
						wr.Write(glyphInfo[i].PosX);
						wr.Write(glyphInfo[i].PosY);
						wr.Write(glyphInfo[i].SizeX);
						wr.Write(glyphInfo[i].SizeY);
						wr.Write(glyphInfo[i].OffsetX);
						wr.Write(glyphInfo[i].OffsetY);
					}
				}
			}

			// The geometry header follows the same magic and version prefix but carries no
			// distance-field block.
			if(!string.IsNullOrEmpty(geometryFolder) && geometryCount > 0)
			{
				if (!Directory.Exists(geometryFolder)) 
				{
					Directory.CreateDirectory(geometryFolder);
				}

				string filename = GetFontFilename(geometryFolder);

				using(Stream fs = File.Create(filename))
				using(BinaryWriter wr = new BinaryWriter(fs)) 
				{
					wr.Write((byte)'V');
					wr.Write((byte)'T');
					wr.Write((byte)'F');
					wr.Write((byte)'I');

					wr.Write(version);
					wr.Write(this.glyphTypeface.Version);
					wr.Write(geometryCount);
					wr.Write((ushort)glyphInfo.Length);

					for (int i = 0, cnt = glyphInfo.Length; i < cnt; i++)
					{
						wr.Write(glyphInfo[i].Id);
						wr.Write(glyphInfo[i].GeometryPage);
						wr.Write(glyphInfo[i].FirstIndex);
						wr.Write(glyphInfo[i].LastIndex);
						wr.Write(glyphInfo[i].FirstVertex);
						wr.Write(glyphInfo[i].VertexCount);
					}
				}
			}
		}

		/// <summary>
		/// Any failure, including a missing file, returns false with default outputs, and the
		/// caller treats that as a cache miss.
		/// </summary>
		private bool LoadFontInfoTex(string textureFolder, byte version, ushort[] requiredGlyphs, out int textureCount, out NativeFontGen.DistanceFieldPara dfParam, out NativeFontGen.GlyphInfo[] glyphInfo)
		{
			dfParam = new NativeFontGen.DistanceFieldPara();
			glyphInfo = null;
			textureCount = 0;

			try 
			{
				string filename = GetFontFilename(textureFolder);

				using (Stream fs = File.OpenRead(filename)) 
				using (BinaryReader wr = new BinaryReader(fs)) 
				{
					byte v;
					v = wr.ReadByte();
					if (v != (byte)'V')
						throw new IOException("bad magic");
					v = wr.ReadByte();
					if (v != (byte)'T')
						throw new IOException("bad magic");
					v = wr.ReadByte();
					if (v != (byte)'F')
						throw new IOException("bad magic");
					v = wr.ReadByte();
					if (v != (byte)'I')
						throw new IOException("bad magic");


					byte fileversion = wr.ReadByte();
					// A different cache version byte rejects the whole file, which forces
					// regeneration after a format change.
					if (fileversion != version)
						throw new IOException("stream version mismatch");

					double typefaceVersion = wr.ReadDouble();
					// The typeface version is compared as an exact double. It was written with
					// BinaryWriter from the same property, so a matching font reads back
					// bit-identical.
					if (this.glyphTypeface.Version != typefaceVersion)
						throw new IOException("typeface version mismatch");

					textureCount = wr.ReadInt32();

					// Read in the same order and with the same types SaveFontInfo wrote: four
					// Int32 values, then six Single values.
					dfParam.ExternalSpacing = wr.ReadInt32();
					dfParam.ExtraFactor = wr.ReadInt32();
					dfParam.ExtraSpacing = wr.ReadInt32();
					dfParam.InternalSpacing = wr.ReadInt32();
					dfParam.IsoPower = wr.ReadSingle();
					dfParam.IsoPowerOffset = wr.ReadSingle();
					dfParam.IsoValue = wr.ReadSingle();
					dfParam.MaxInside = wr.ReadSingle();
					dfParam.MaxOutside = wr.ReadSingle();
					dfParam.Steepness = wr.ReadSingle();

					// The glyph count is stored as a ushort, so a cache with more than 65,535
					// glyphs cannot round-trip. A cache holding more than 1.5x the needed glyphs
					// is rejected only when it spans several pages. For example, 3,000 cached
					// glyphs against 1,800 needed gives a ratio of 1.67 and forces regeneration.
					int glyphCount = wr.ReadUInt16();
					// The else binds to the inner if, so the ratio check runs only when there are
					// at least as many cached glyphs as required ones.
					if (requiredGlyphs != null)
						if (glyphCount < requiredGlyphs.Length)
							throw new IOException("not all required glyphs available");
						else if(textureCount > 1 && ((float)glyphCount / (float)requiredGlyphs.Length) > 1.5f)
							throw new IOException("too many unnecessary glyphs in cached font");


                    glyphInfo = new NativeFontGen.GlyphInfo[glyphCount];
					// SortedList.Add throws on a duplicate Id. That exception is caught below and
					// treated as a cache miss, so a file with repeated glyph ids is never used.
					SortedList<int, int> glyphs = new SortedList<int, int>(glyphCount);
					for (int i = 0; i < glyphCount; ++i)
					{
						glyphInfo[i].Id = wr.ReadInt32();
						glyphInfo[i].TexturePage = wr.ReadInt32();
						glyphInfo[i].PosX = wr.ReadInt32();
						glyphInfo[i].PosY = wr.ReadInt32();
						glyphInfo[i].SizeX = wr.ReadInt32();
						glyphInfo[i].SizeY = wr.ReadInt32();
						glyphInfo[i].OffsetX = wr.ReadInt32();
						glyphInfo[i].OffsetY = wr.ReadInt32();
						glyphs.Add(glyphInfo[i].Id, 0);
					}
					// Every required id must be present. Extra ids are allowed within the ratio
					// limit checked above.
					if (requiredGlyphs != null)
						foreach (var id in requiredGlyphs)
							if (!glyphs.ContainsKey(id))
								throw new IOException("not all required glyphs available");
				}
			} 
			catch
			{
				return false;
			}
			return true;
		}

		/// <summary>
		/// Mirrors LoadFontInfoTex, except there is no distance-field block and each glyph record
		/// holds geometry page and index/vertex ranges.
		/// </summary>
		private bool LoadFontInfoGeom(string geometryFolder, byte version, ushort[] requiredGlyphs, out int geometryCount, out NativeFontGen.GlyphInfo[] glyphInfo)
		{
            glyphInfo = null;
			geometryCount = 0;

			try 
			{
				string filename = GetFontFilename(geometryFolder);

				using (Stream fs = File.OpenRead(filename)) 
				using (BinaryReader wr = new BinaryReader(fs)) 
				{
					byte v;
					v = wr.ReadByte();
					if (v != (byte)'V')
						throw new IOException("bad magic");
					v = wr.ReadByte();
					if (v != (byte)'T')
						throw new IOException("bad magic");
					v = wr.ReadByte();
					if (v != (byte)'F')
						throw new IOException("bad magic");
					v = wr.ReadByte();
					if (v != (byte)'I')
						throw new IOException("bad magic");


					byte fileversion = wr.ReadByte();
					if (fileversion != version)
						throw new IOException("stream version mismatch");

					double typefaceVersion = wr.ReadDouble();
					if (this.glyphTypeface.Version != typefaceVersion)
						throw new IOException("typeface version mismatch");


					geometryCount = wr.ReadInt32();


					// Same glyph count and ratio rules as the texture loader, but the page-count
					// condition uses geometryCount.
					int glyphCount = wr.ReadUInt16();
					if (requiredGlyphs != null)
						if (glyphCount < requiredGlyphs.Length)
							throw new IOException("not all required glyphs available");
						else if (geometryCount > 1 && ((float)glyphCount / (float)requiredGlyphs.Length) > 1.5f)
							throw new IOException("too many unnecessary glyphs in cached font");


                    // The SortedList throws on a duplicate Id here too, which turns the file into
                    // a cache miss.
                    glyphInfo = new NativeFontGen.GlyphInfo[glyphCount];
					SortedList<int, int> glyphs = new SortedList<int, int>(glyphCount);
					for (int i = 0; i < glyphCount; ++i)
					{
						glyphInfo[i].Id = wr.ReadInt32();
						glyphInfo[i].GeometryPage = wr.ReadInt32();
						glyphInfo[i].FirstIndex = wr.ReadInt32();
						glyphInfo[i].LastIndex = wr.ReadInt32();
						glyphInfo[i].FirstVertex = wr.ReadInt32();
						glyphInfo[i].VertexCount = wr.ReadInt32();
						glyphs.Add(glyphInfo[i].Id, 0);
					}
					if (requiredGlyphs != null)
						foreach (var id in requiredGlyphs)
							if (!glyphs.ContainsKey(id))
								throw new IOException("not all required glyphs available");
				}
			} 
			catch
			{
				return false;
			}
			return true;
		}
		#endregion

		#endregion
	}
}
