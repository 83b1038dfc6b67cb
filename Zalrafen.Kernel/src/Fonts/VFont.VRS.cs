/*
 * Draws text whose glyphs are stored as subsets of a set of meshes, with a table from character
 * code to mesh index and subset built in the constructor. When the device has no custom shader
 * active, DrawCharacters writes one instance record (a 3x4 transform and packed colour) per
 * drawable character into a volatile instance geometry. It groups consecutive characters on the
 * same mesh into batches and issues a single multi-draw. With a custom shader it sets material,
 * world and shader state per character and draws each glyph separately, passing this object as the
 * world provider so the device reads currentWorld through IAbsWorld. Material colours and the
 * model-to-world matrix are saved before drawing and restored afterwards.
 */
using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.Threading;

using SlimDX;

using Zalrafen.Kernel.Sys;
using Engine = Zalrafen.Kernel.Engine;
using Gfx = Zalrafen.Kernel.Gfx;

namespace Zalrafen.Fonts
{
	/// <summary>
	/// A vector font that consists of meshes to cover the unicode ranges
	/// </summary>
	[Localizable(false)]
	public class VMeshFont : VFont, IAbsWorld
	{
		/// <summary>
		/// Applied on top of VFONT_CHAR_SIZE_REF only to the rotation/scale part of each character
		/// transform; the translation row gets VFONT_CHAR_SIZE_REF alone.
		/// </summary>
		internal const float MESHFONT_SCALE = 4.5075f;

		/// <summary>
		/// Owned by this font and destroyed in Dispose; indexed by UnicodeMeshLocation.MeshIndex.
		/// </summary>
		private Engine.GeometryHandle[] meshes;
		/// <summary>
		/// Keyed by the character code cast to ushort; characters without an entry are skipped when
		/// drawing.
		/// </summary>
		private Dictionary<ushort, UnicodeMeshLocation> locations;

		/// <summary>
		/// Empty arrays and tables are rejected with ArgumentNullException just like null ones, and
		/// a ratio of zero or below is rejected.
		/// </summary>
		internal VMeshFont(Engine.GeometryHandle[] meshes, System.Collections.Hashtable locations, float vFontToFontRatio)
		{
			if (meshes == null || meshes.Length == 0)
				throw new ArgumentNullException("meshes", "Mesh array is empty!");

			if (locations == null || locations.Count == 0)
				throw new ArgumentNullException("locations", "Unicode location information is missing!");

			if (vFontToFontRatio <= 0)
				throw new ArgumentException("Mesh font to original font ratio must be greater 0!", "meshToFontRatio");

			// The array is kept, not copied, and this font destroys its meshes on Dispose.
			this.meshes = meshes;

			// Generating meshes for 128 pixel font is desired, not that of 96.
			// Shift the "pixel" factor accordingly
			this.VFontToFontRatio = vFontToFontRatio * 128.0f / 96.0f;
			// Uses the ratio as passed in, without the 128/96 shift applied to VFontToFontRatio;
			// with 0.75 passed, VFontToFontRatio becomes 1.0 while ScaleToRef is
			// VFONT_CHAR_SIZE_REF / 0.75.
			this.ScaleToRef = VFont.VFONT_CHAR_SIZE_REF / vFontToFontRatio;

			this.locations = new Dictionary<ushort, UnicodeMeshLocation>(locations.Count);
			// Unboxing requires each key to be a boxed ushort and each value a
			// UnicodeMeshLocation; the first entry that fails the cast, or a duplicate key, ends
			// the copy silently, and entries already added stay.
			try
			{
				var enumerator = locations.GetEnumerator();
				while (enumerator.MoveNext())
					this.locations.Add((ushort)enumerator.Key, (UnicodeMeshLocation)enumerator.Value);
			}
            catch (Exception) { }
		}

		/// <summary>
		/// Each mesh is destroyed once and the array set to null, so a repeated call leaves the
		/// meshes alone.
		/// </summary>
		protected override void Dispose(bool disposing)
		{
			if (disposing)
			{
				if (meshes != null)
				{
					for (int i = 0; i < meshes.Length; i++)
						meshes[i].Destroy();
					meshes = null;
				}

                multiDrawBatch = null;
                multiDrawSubset = null;

				locations = null;
			}
		}

		/// <summary>
		/// One instance record per character: three rows of the transform plus a packed colour. The
		/// pointer from TryBeginLoad is walked in steps of this struct, so its layout has to agree
		/// with the instance vertex format set in geopara.
		/// </summary>
		struct ivertex
		{
			public Engine.Vector4 matx;
			public Engine.Vector4 maty;
			public Engine.Vector4 matz;
			public uint color;
		};

		/// <summary>
		/// Reused between calls and only reallocated when a range needs more entries; there is at
		/// most one batch and one subset entry per character.
		/// </summary>
		Engine.MultiDrawBatch[] multiDrawBatch;
		int[] multiDrawSubset;

		public unsafe override void DrawCharacters(Zalrafen.Kernel.Sys.AbsNodeBase cacheNode, ref int cacheIndex, VText textToRender, int minCharIndex, int maxCharIndex, int texStage, Gfx.VDevice vDevice, Matrix world, int blurLevel, bool allowVertexColor, IShaderParams dfsParams)
		{
			var textAlpha = textToRender.TextAlpha;

			// When this is zero, the colour scan and the drawing loop do nothing, but on the
			// batched path an empty instance geometry is still created and drawn with no batches.
			int charDrawn = maxCharIndex - minCharIndex;

			Matrix charWorld;

			// Per batch storage 
			var geometry = Engine.GeometryHandle.Null;
			Engine.GeometryPara geopara = new Engine.GeometryPara();

			// Overwriting the material infos seems to be needed for this sort of text rendering
			Engine.Vector3 backup_diffuse = new Engine.Vector3();
			Engine.Vector3 backup_emissive = new Engine.Vector3();
			Engine.Vector3 backup_specular = new Engine.Vector3();
			Engine.Vector3 backup_ambient = new Engine.Vector3();
			Engine.Vector3 backup_base = new Engine.Vector3();

			// Decides below whether the white default goes into the diffuse or the emissive
			// colour.
			bool topmaterial = vDevice.VRS.Material.GetTopWithSpecular();
			// Saved because the per-character path replaces the model-to-world matrix through
			// World.Apply; it is written back at the end.
			var oldtransform = vDevice.GfxState.MtxMs2Ws;

			bool useMulti = !vDevice.GfxState.IsCustomShader();

            if (useMulti)
            {
                // Both arrays are sized to the full range, which covers the worst case of one new
                // batch per character.
                if(multiDrawBatch == null || multiDrawBatch.Length < charDrawn)
                {
                    multiDrawBatch = new Engine.MultiDrawBatch[charDrawn];
                    multiDrawSubset = new int[charDrawn];
                }

                // Create geometry load
                geometry = Engine.EngineApi.CreateGeometry();

                geopara.UpdatePattern = Engine.BufferUpdatePattern.Volatile;
                geopara.Flags = Engine.GeometryParaFlags.NoIndices;
                geopara.VertexFormat = Engine.EngineApi.VERTEXFORMAT_BLENDINSTANCEDATA | Engine.VertexFormat.BlendColorFactor | Engine.VertexFormat.Position;
                // An upper bound: invisible and unmapped characters are skipped, and EndLoad
                // receives the number actually written.
                geopara.VertexCount = charDrawn;

                vDevice.GfxState.InstanceMatrix = Engine.InstanceMatrixMode.Simple;
                vDevice.GfxState.InstanceColor = true;
                vDevice.GfxState.FontTexInstance = false;
            }
            
			int charsInBatch = 0;
            int multibatches = 0;
			// Starting at -1 makes the first mapped character always open a batch, so
			// multiDrawBatch[multibatches - 1] is valid before any Count++.
			int currentmesh = -1;

			bool applyColorScheme = false;
			VChar ch;
			if (charDrawn > 0)
			{
				// Any character in the range that has its own colour turns the colour scheme on
				// for the whole range. Characters without a colour get white when instanced.
				for (int i = minCharIndex; i < maxCharIndex && !applyColorScheme; i++)
					applyColorScheme = textToRender[i].HasColor;
			}

			// Setup the no vertex color version of the colors
			if (applyColorScheme)
			{
				backup_base = vDevice.GfxState.MtrlBase;
				backup_diffuse = vDevice.GfxState.MtrlDiffuse;
				backup_emissive = vDevice.GfxState.MtrlEmissive;
				backup_specular = vDevice.GfxState.MtrlSpecular;
				backup_ambient = vDevice.GfxState.MtrlAmbient;

				// Default Text-Color
				vDevice.GfxState.MtrlBase = new Zalrafen.Kernel.Engine.Vector3(1f, 1f, 1f);

				if (topmaterial)
				{
					vDevice.GfxState.MtrlDiffuse = new Zalrafen.Kernel.Engine.Vector3(1f, 1f, 1f);
					vDevice.GfxState.MtrlEmissive = new Zalrafen.Kernel.Engine.Vector3(0f, 0f, 0f);
				}
				else
				{
					vDevice.GfxState.MtrlDiffuse = new Zalrafen.Kernel.Engine.Vector3(0f, 0f, 0f);
					vDevice.GfxState.MtrlEmissive = new Zalrafen.Kernel.Engine.Vector3(1f, 1f, 1f);
				}

				vDevice.GfxState.MtrlSpecular = new Zalrafen.Kernel.Engine.Vector3(0f, 0f, 0f);
				vDevice.GfxState.MtrlAmbient = new Zalrafen.Kernel.Engine.Vector3(0.5f, 0.5f, 0.5f);
			}

			UnicodeMeshLocation location;

			ivertex* arr = null;

			// If the instance buffer cannot be mapped, the geometry is destroyed and nothing is
			// drawn.
			if (useMulti && !geometry.TryBeginLoad(ref geopara, (void**)&arr, (void**)null, null))
			{
				geometry.Destroy();
				return;
			}

			try
			{
				// Draw batches of characters
				for (int idx = 0; idx < charDrawn; idx++)
				{
					ch = textToRender[idx + minCharIndex];
					if (!ch.IsVisible)
						continue;

					if (!locations.TryGetValue((ushort)ch.Character, out location))
						continue;

					if (useMulti)
					{
						// A batch is opened each time the mesh differs from the previous drawn
						// character's, so meshes A, B, A in sequence give three batches, not two.
						if (currentmesh != location.MeshIndex)
						{
							currentmesh = location.MeshIndex;
                            
							// Backup last bnatch
							multiDrawBatch[multibatches].GeometryHandle = meshes[currentmesh].Handle;
                            // Instance records and subset entries are written in step, so one
                            // offset serves as both the first subset and the first instance of the
                            // batch.
                            multiDrawBatch[multibatches].FirstSubset = charsInBatch;
                            multiDrawBatch[multibatches].FirstInstance = charsInBatch;
                            multiDrawBatch[multibatches].Count = 0;
                            multiDrawBatch[multibatches].Texture = 0;
                            multibatches++;
						}
					}

					charWorld = ch.Transformation;
					
					// Correct scaling
					charWorld.M11 *= (VFONT_CHAR_SIZE_REF * MESHFONT_SCALE);
					charWorld.M12 *= (VFONT_CHAR_SIZE_REF * MESHFONT_SCALE);
					charWorld.M13 *= (VFONT_CHAR_SIZE_REF * MESHFONT_SCALE);

					charWorld.M21 *= (VFONT_CHAR_SIZE_REF * MESHFONT_SCALE);
					charWorld.M22 *= (VFONT_CHAR_SIZE_REF * MESHFONT_SCALE);
					charWorld.M23 *= (VFONT_CHAR_SIZE_REF * MESHFONT_SCALE);

					charWorld.M31 *= (VFONT_CHAR_SIZE_REF * MESHFONT_SCALE);
					charWorld.M32 *= (VFONT_CHAR_SIZE_REF * MESHFONT_SCALE);
					charWorld.M33 *= (VFONT_CHAR_SIZE_REF * MESHFONT_SCALE);

					charWorld.M41 *= VFONT_CHAR_SIZE_REF;
					charWorld.M42 *= VFONT_CHAR_SIZE_REF;
					charWorld.M43 *= VFONT_CHAR_SIZE_REF;

					if (useMulti)
					{
						Engine.Vector4 color;
						// A character's own colour is used only when the scheme is on; others are
						// white. Alpha is the character alpha times the text alpha, e.g. 0.5 * 0.8
						// = 0.4.
						if (applyColorScheme && ch.HasColor)
							color = new Engine.Vector4(ch.Color.Red, ch.Color.Green, ch.Color.Blue, ch.Alpha * textToRender.TextAlpha);
						else
							color = new Engine.Vector4(1.0f, 1.0f, 1.0f, ch.Alpha * textToRender.TextAlpha);
                        // The columns of the SlimDX matrix become the rows of the record. On this
                        // path only charWorld is written; world is not combined in.
                        arr[charsInBatch].matx.Set(charWorld.M11, charWorld.M21, charWorld.M31, charWorld.M41);
                        arr[charsInBatch].maty.Set(charWorld.M12, charWorld.M22, charWorld.M32, charWorld.M42);
                        arr[charsInBatch].matz.Set(charWorld.M13, charWorld.M23, charWorld.M33, charWorld.M43);
                        arr[charsInBatch].color = color.GetColor();
                        multiDrawSubset[charsInBatch] = location.Subset;
                        charsInBatch++;
                        multiDrawBatch[multibatches - 1].Count++;
                    }
                    else
					{
						// Coloured characters get the Setup overload with BLACK, the character
						// colour and GRAY; others get the alpha-only overload.
						if (ch.HasColor)
							vDevice.VRS.Material.Setup(ch.Alpha * textToRender.TextAlpha, Gfx.VRelation.Relative, BLACK, ch.Color, GRAY);
						else
							vDevice.VRS.Material.Setup(ch.Alpha * textToRender.TextAlpha, Gfx.VRelation.Relative);

						vDevice.VRS.Material.Apply(false);

						// SlimDX Matrix multiply
						currentWorld = Matrix.Multiply(charWorld, world);

						vDevice.VRS.World.Setup(this);
						vDevice.VRS.World.Apply(false);

						vDevice.VRS.Shader.Apply(false);

						// Each glyph drawn this way takes its own cache slot, advancing cacheIndex
						// once per character.
						var cachestate = cacheNode.SetCached(vDevice.GfxState, cacheIndex++);
						meshes[location.MeshIndex].Draw(cachestate.RequiredVertexFormat, location.Subset);
					}
                }
			}
			catch
			{
				// The load is cancelled before the exception is rethrown to the caller.
				if (useMulti)
					geometry.CancelLoad();

				throw;
			}

			if (useMulti)
			{
				geometry.EndLoad(charsInBatch);

                // The whole multi-draw takes a single cache slot.
                var cachestate = cacheNode.SetCached(vDevice.GfxState, cacheIndex++);

                Engine.MultiDrawPara drawpara = new Engine.MultiDrawPara();

                drawpara.BatchCount = multibatches;

                drawpara.InstanceGeometry = geometry.Handle;
                drawpara.TextureSlot = -1;

                drawpara.Format = cachestate.RequiredVertexFormat;

                // The arrays are pinned only for the duration of the native multi-draw call.
                fixed (Engine.MultiDrawBatch* multi_draw = multiDrawBatch)
                    fixed (int* multi_subset = multiDrawSubset)
                        drawpara.DrawMulti(multi_draw, multi_subset);

                Engine.EngineApi.RecycleGeometry(geometry);
            }


            // Reset Altered States
            vDevice.GfxState.InstanceMatrix = Engine.InstanceMatrixMode.Off;
            vDevice.GfxState.InstanceColor = false;
            vDevice.GfxState.FontTexInstance = false;

			// Reset the no vertex color version of the colors
			if (applyColorScheme)
			{
				vDevice.GfxState.MtrlBase = backup_base;
				vDevice.GfxState.MtrlDiffuse = backup_diffuse;
				vDevice.GfxState.MtrlEmissive = backup_emissive;
				vDevice.GfxState.MtrlSpecular = backup_specular;
				vDevice.GfxState.MtrlAmbient = backup_ambient;
			}

			// Restore SlimDX contetntes for following drawings
			vDevice.GfxState.MtxMs2Ws = oldtransform;
		}

		public override void DrawText(Zalrafen.Kernel.Sys.AbsNodeBase cacheNode, ref int cacheIndex, int texStage, Gfx.VDevice vDevice, VResStaticFont staticFont, Matrix world, IShaderParams dfsParams)
		{
			throw new NotImplementedException("Use only with Texture Text!");
		}

		/// <summary>
		/// Sums the GPU memory of every mesh and, for the table, the size of UnicodeMeshLocation
		/// plus 2 bytes for the ushort key per entry. An exception leaves the sum as far as it got;
		/// the result is clamped to uint.MaxValue.
		/// </summary>
		public override uint GetMemoryUsage()
		{
			long vMemory = 0;
			try
			{
				if (this.meshes != null)
				{
					int nMeshPa = this.meshes.Length;
					for (int i = 0; i < nMeshPa; i++)
						vMemory += this.meshes[i].GpuMemoryUsed();
				}

				if (this.locations != null)
					vMemory += this.locations.Count * ((System.Runtime.InteropServices.Marshal.SizeOf(typeof(UnicodeMeshLocation)) + 2));
			}
			catch
			{ }
			return (uint)Math.Min(vMemory, 0xffffffffL);
		}

        /// <summary>
        /// Written per character on the per-character path and read back by ApplyWorld and
        /// WorldMatrix.
        /// </summary>
        Matrix currentWorld;
		void IAbsWorld.ApplyWorld(Gfx.VDevice device)
		{
            device.GfxState.SetMs2Ws(ref currentWorld);
        }

        /// <summary>
        /// This font has no geo system.
        /// </summary>
        public Zalrafen.Basics.GeoSystem GetGeoSystem
        {
            get
            {
                return null;
            }
        }

        Matrix IAbsWorld.WorldMatrix
        {
            get
            {
                return currentWorld;
            }
        }

        /// <summary>
        /// This node reports no dependency lists; every one returns null.
        /// </summary>
        Kernel.Sys.AbsNodeList Kernel.Sys.IAbsBaseExt.DepProjection { get { return null; } }
        Kernel.Sys.AbsNodeList Kernel.Sys.IAbsBaseExt.DepViewport { get { return null; } }
        Kernel.Sys.AbsNodeList Kernel.Sys.IAbsBaseExt.DepRenderPass { get { return null; } }
        Kernel.Sys.AbsNodeList Kernel.Sys.IAbsBaseExt.DepShader { get { return null; } }
        Kernel.Sys.AbsNodeList Kernel.Sys.IAbsBaseExt.DepWorld { get { return null; } }
        Kernel.Sys.AbsNodeList Kernel.Sys.IAbsBaseExt.DepView { get { return null; } }
        Kernel.Sys.AbsNodeList Kernel.Sys.IAbsBaseExt.DepAlpha { get { return null; } }
        Kernel.Sys.AbsNodeList Kernel.Sys.IAbsBaseExt.DepGesture { get { return null; } }
        Kernel.Sys.AbsNodeList Kernel.Sys.IAbsBaseExt.DepRenderSetup { get { return null; } }
        Kernel.Sys.AbsNodeList Kernel.Sys.IAbsBaseExt.DepCamera { get { return null; } }
        Kernel.Sys.AbsNodeList Kernel.Sys.IAbsBase.DepBlocking { get { return null; } }
    }
}
