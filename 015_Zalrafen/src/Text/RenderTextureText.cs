/*
 * Draws a text node with texture fonts, with an optional tinted, offset shadow pass drawn before
 * the main text. The editable properties live in wrapper values created in the CreateFirst group.
 * When that group is passed to ValidateComponent2, it copies them into plain cached fields. When
 * the Create group is passed, it resolves the text and acquires one font resource per entry in the
 * text's font list, plus a prebuilt layout resource when the text is not dynamic. SetupAbs draws
 * only from those cached fields and arrays, so validation must run before drawing, and Dispose
 * hands the acquired resources back to their managers.
 */
using System;
using System.Drawing;
using System.ComponentModel;
using Zalrafen.Fonts;
using System.Runtime.Serialization;
using Microsoft.DirectX;
using Microsoft.DirectX.Direct3D;

using Zalrafen.Kernel;
using Zalrafen.Kernel.Sys;
using Zalrafen.Kernel.Gfx;
using Zalrafen.Kernel.IO;
using Zalrafen.Kernel.CModel;

namespace Zalrafen.Text
{
	[ClassIcon("Icons.TexText.png", "Zalrafen.Nodes.Design"),
	VToolBoxItem("Texture Text", "TexText*", "Icons.TexText.png", "Zalrafen.Nodes.Design",
		WizardType = "Zalrafen.Nodes.Design.TextWizard, Zalrafen.Nodes.Design",
		WizardBaseType = "Zalrafen.Designer.Shared.IToolBoxWizard, Zalrafen.Designer"
	),
	Category("Text"), Sort(10)]
    public class RenderTextureText : RenderTextBase, IBBSumBlocker, IAbsBoundingBox, IManagedCategories
	{
		#region Component Properties

		#region Texture Font

		#region BlurLevel
		protected VInt32 _BlurLevel;
		[VBindable]
		[Category("Texture Font"), DefaultValue(VTextBlur.Sharp), Sort(1)]
		public VTextBlur BlurLevel
		{
			// The wrapper stores the blur level as an int, so the enum is cast in both directions.
			get { return (VTextBlur)_BlurLevel.Value; }
			set { _BlurLevel.SetValue((int)value); }
		}
		#endregion

		#region ShadowBlurLevel
		protected VInt32 _ShadowBlurLevel;
		[VBindable]
		[Category("Texture Font"), DefaultValue(VTextBlur.None), Sort(2)]
		public VTextBlur ShadowBlurLevel
		{
			get { return (VTextBlur)_ShadowBlurLevel.Value; }
			set { _ShadowBlurLevel.SetValue((int)value); }
		}
		#endregion

		#region ShadowColor
		private VColor _ShadowColor;
		[Category("Texture Font"), DefaultValue(typeof(Color), "Black"), Sort(4)]
		[WithAlpha(false)]
		public Color ShadowColor
		{
			get { return _ShadowColor.Value; }
			set { _ShadowColor.SetValue(value); }
		}

		#endregion

		#region ShadowAlpha
		protected VSingle _ShadowAlpha;
		[Category("Texture Font"), DefaultValue(100f), Sort(3)]
		[MinMax(0f, 100f, 1f)]
		public float ShadowAlpha
		{
			get { return _ShadowAlpha.Value; }
			set { _ShadowAlpha.SetValue(value); }
		}
		#endregion

		#endregion

		#region Texture

		#region Shading

		protected VValueType _Shading;
		[Category("Texture"), VBindable]
		[Editor("Zalrafen.Kernel.Gfx.Design.TexShaderTypeEditor, Zalrafen.Kernel.Design", typeof(System.Drawing.Design.UITypeEditor))]
		public VTextureShading Shading
		{
			get { return (VTextureShading)_Shading.Value; }
			set { _Shading.SetValue(value); }
		}

		#endregion

		#region ShadowX
		protected VSingle _ShadowX;
		[Category("Texture Font"), DefaultValue(0.05f), Sort(5)]
		[MinMax(float.MinValue, float.MaxValue, 0.1f)]
		public float ShadowX
		{
			get { return _ShadowX.Value; }
			set { _ShadowX.SetValue(value); }
		}
		#endregion

		#region ShadowY
		protected VSingle _ShadowY;
		[Category("Texture Font"), DefaultValue(-0.05f), Sort(6)]
		[MinMax(float.MinValue, float.MaxValue, 0.1f)]
		public float ShadowY
		{
			get { return _ShadowY.Value; }
			set { _ShadowY.SetValue(value); }
		}
		#endregion

		#region ShadowZ
		protected VSingle _ShadowZ;
		[Category("Texture Font"), DefaultValue(0.05f), Sort(7)]
		[MinMax(float.MinValue, float.MaxValue, 0.1f)]
		public float ShadowZ
		{
			get { return _ShadowZ.Value; }
			set { _ShadowZ.SetValue(value); }
		}
		#endregion

		#endregion

		#endregion

		#region Constructor / GUID

		public RenderTextureText(VSite site, string name)
			: base(site, name)
		{
			// Each wrapper is created in the CreateFirst group, which InputGroups adds and
			// ValidateComponent2 checks before refreshing the cached render copies below.
			_BlurLevel = new VInt32(BGroup.CreateFirst, this, (int)VTextBlur.Sharp);
			_ShadowBlurLevel = new VInt32(BGroup.CreateFirst, this, (int)VTextBlur.None);

			_ShadowAlpha = new VSingle(BGroup.CreateFirst, this, 100f);
			_ShadowColor = new VColor(BGroup.CreateFirst, this, System.Drawing.Color.Black);
			_ShadowX = new VSingle(BGroup.CreateFirst, this, 0.05f);
			_ShadowY = new VSingle(BGroup.CreateFirst, this, -0.05f);
			_ShadowZ = new VSingle(BGroup.CreateFirst, this, 0.05f);

			_Shading = new VValueType(BGroup.CreateFirst, this, new VTextureShading("AlphaMap"));
			_Shading.Favored = true;

		}

		#endregion

		/// <summary>
		/// Shader state filled from Shading during validation and passed as the stage-one texture
		/// state in SetupAbs.
		/// </summary>
		private Zalrafen.Kernel.Gfx.VTextureState TS = new Zalrafen.Kernel.Gfx.VTextureState();
		/// <summary>
		/// Capacity of the four font arrays. It only grows, and Dispose walks this many slots.
		/// </summary>
		private int nFonts = 0;

		/// <summary>
		/// Cached render values written by ValidateComponent2 and read by SetupAbs. A null text
		/// makes SetupAbs draw nothing.
		/// </summary>
		private VText vText_to_render;
		private int blurLevel;
		private int shadowBlur;
		private Matrix shadowTranslation;
		private float shadowAlpha;
		private ColorValue shadowColor;

		#region Serialization

		protected override void Serialize(ISerializer serializer, StreamingContext context)
		{
			base.Serialize(serializer, context);
			// Deserialize reads these same fields in this same order after the base data, so both
			// methods must change together.
			serializer.WriteVersion(1);

			serializer.Write(_BlurLevel);
			serializer.Write(_ShadowBlurLevel);

			serializer.Write(_ShadowColor);
			serializer.Write(_ShadowAlpha);
			serializer.Write(_ShadowX);
			serializer.Write(_ShadowY);
			serializer.Write(_ShadowZ);

			serializer.Write(_Shading);

		}

		protected override void Deserialize(IDeserializer deserializer, StreamingContext context)
		{
			base.Deserialize(deserializer, context);
			deserializer.ReadVersion(1);

			// Deserializing replaces the wrapper objects made by the constructor with the ones
			// read from the stream.
			_BlurLevel = (VInt32)deserializer.ReadObject();
			_ShadowBlurLevel = (VInt32)deserializer.ReadObject();

			_ShadowColor = (VColor)deserializer.ReadObject();
			_ShadowAlpha = (VSingle)deserializer.ReadObject();
			_ShadowX = (VSingle)deserializer.ReadObject();
			_ShadowY = (VSingle)deserializer.ReadObject();
			_ShadowZ = (VSingle)deserializer.ReadObject();

			_Shading = (VValueType)deserializer.ReadObject();
		}

		protected override BGroup InputGroups
		{
			get
			{
				// Adding CreateFirst makes that group reach ValidateComponent2, where the shadow
				// and shading caches are rebuilt.
				return base.InputGroups | BGroup.CreateFirst;
			}
		}

		protected override BGroup ValidateComponent2(VRenderer renderer, VDevice device, BGroup groups)
		{
			if ((groups & BGroup.CreateFirst) != 0)
			{
				blurLevel = _BlurLevel.Value;
				shadowBlur = _ShadowBlurLevel.Value;

				// ShadowAlpha is a percentage, scaled to 0..1 and clamped. For example, 150 gives
				// 1.5, which becomes 1, and -20 becomes 0.
				shadowAlpha = _ShadowAlpha.Value / 100.0f;
				if (shadowAlpha < 0.0f)
					shadowAlpha = 0.0f;
				else if (shadowAlpha > 1.0f)
					shadowAlpha = 1.0f;

				shadowColor = ColorValue.FromColor(_ShadowColor.Value);

				TS.FillShader((VTextureShading)_Shading.Value);

				// The offset is in the text's local space and is later multiplied before the world
				// matrix. With the defaults it moves the shadow by (0.05, -0.05, 0.05).
				shadowTranslation = Matrix.Translation(_ShadowX.Value, _ShadowY.Value, _ShadowZ.Value);
			}

			if ((groups & BGroup.Create) != 0)
			{
				vText_to_render = null;
				VResText vResText = _Text.Value as VResText;
				// Only a valid VResText yields text. Otherwise CreateFonts gets null, sees a font
				// count of 0 and acquires nothing.
				vText_to_render = (vResText != null && vResText.IsValid) ? vResText.Text : null;
				this.CreateFonts(renderer, device, vText_to_render);
				if (absNodes != null)
					absNodes.InvalidateRevNodes();
			}
			return groups;
		}

		#endregion

		#region Dispose

		protected override void Dispose(bool disposing)
		{
			// Each slot is checked for null because the arrays can hold more slots than the last
			// font list filled.
			if (resFonts != null)
			{
				for (int i = 0; i < nFonts; i++)
				{
					if (resFonts[i] != null)
						resFonts[i].ResourceManager.UngetResource(this, resFonts[i]);
				}
			}
			if (staticFonts != null)
			{
				for (int i = 0; i < nFonts; i++)
				{
					if (staticFonts[i] != null)
						staticFonts[i].ResourceManager.UngetResource(this, staticFonts[i]);
				}
			}
			base.Dispose(disposing);
		}

		#endregion

		#region Fonts

		#region Create / Dispose Texture Fonts

		private VResFont[] resFonts = null;
		private VResStaticFont[] staticFonts = null;
		private VFont[] fonts = null;
		private float[] ratios = null;

		private void CreateFonts(VRenderer renderer, VDevice device, VText vText)
		{
			int fontCount = vText != null ? vText.FontList.Count : 0;
			try
			{
				// When the font count grows, the arrays are replaced with new empty ones of the
				// larger size. Otherwise existing slots are passed back as reuse candidates, and
				// slots past fontCount keep their earlier entries.
				if (fontCount > nFonts)
				{
					nFonts = fontCount;
					resFonts = new VResFont[fontCount];
					fonts = new VFont[fontCount];
					ratios = new float[fontCount];
					staticFonts = new VResStaticFont[fontCount];
				}

				for (int i = 0; i < fontCount; i++)
				{
					VFontID fontID = (VFontID)vText.FontList[i];

					// A slot that is neither valid nor alive is cleared so it is not offered to
					// the resource manager for reuse.
					if (resFonts[i] != null && !resFonts[i].IsValid && !resFonts[i].IsAlive)
						resFonts[i] = null;

					FontPS fontPS = new FontPS(fontID.FontFamily, fontID.FontStyle, (Resolution)_FontResolution.Value);
					resFonts[i] = (VResFont)renderer.ResourceManager.GetResource(this, resFonts[i], FontRG.SINGLETON, fontPS, device);
					fonts[i] = resFonts[i].Font;
					ratios[i] = resFonts[i].Font.VFontToFontRatio;

					// Non-dynamic text also gets a prebuilt layout per font, built from that
					// font's ratio, glyph locations, blur offset, baseline and scale.
					if (!vText_to_render.Dynamic)
					{
						StaticFontPS staticFontPS = new StaticFontPS(vText_to_render, i, ratios[i], fonts[i].Locations,
							fonts[i].BlurOffset, fonts[i].BaseLine, fonts[i].ScaleToRef);
						staticFonts[i] = (VResStaticFont)renderer.ResourceManager.GetResource(this, staticFonts[i], StaticFontRG.SINGLETON, staticFontPS, device);
					}
				}
			}
			catch (Exception ex)
			{
				// Any failure here is logged and the text is not drawn, because some font slots
				// may stay null or stale.
				Console.WriteLine("RenderText Error: " + ex);
				vText_to_render = null;
			}
		}

		/// <summary>
		/// Parameter set that keys a texture font resource by family, style and resolution. Mesh is
		/// always false here and only changes the ToString text.
		/// </summary>
		private struct FontPS
		{
			public System.Drawing.FontFamily FontFamily;
			public System.Drawing.FontStyle FontStyle;
			public Resolution FontResolution;
			public bool Mesh;

			public FontPS(System.Drawing.FontFamily FontFamily, System.Drawing.FontStyle FontStyle, Resolution FontResolution)
			{
				this.FontFamily = FontFamily;
				this.FontStyle = FontStyle;
				this.FontResolution = FontResolution;
				this.Mesh = false;
			}

			/// <summary>
			/// If reading the family name throws, the exception message is used in its place so the
			/// description can still be built.
			/// </summary>
			public override string ToString()
			{
				string name;
				try
				{
					name = this.FontFamily.Name;
				}
				catch (Exception ex)
				{
					name = ex.Message;
				}

				return string.Format("PS Font: {0} {1},{2} {3}",
					this.Mesh ? "Mesh" : "Texture",
					name,
					this.FontStyle,
					this.FontResolution);
			}
		}

		private class FontRG : IResourceGenerator
		{
			private FontRG() { }
			/// <summary>
			/// A single shared generator instance. The private constructor keeps callers on
			/// SINGLETON.
			/// </summary>
			public static readonly FontRG SINGLETON = new FontRG();

			public VResource GenerateResource(IVComponent creator, VResourceManager manager, VResource reuse, System.ValueType parameterSet, VDevice device)
			{
				// When the manager offers an existing VResFont, its font is replaced in place
				// instead of creating a new resource.
				VResFont resFont = reuse as VResFont;
				FontPS fontPS = (FontPS)parameterSet;

				#region Get FontMetrics

				// Font metrics are acquired only for the generator and released in the finally
				// block, whether or not generation succeeds.
				VResFontMetrics vResFontMetrics = (VResFontMetrics)manager.GetResource(creator, null, FMRG.SINGLETON,
					new FontMetricsPS(fontPS.FontFamily, fontPS.FontStyle, manager.Renderer.ProjectFile.Config.Culture.CharacterSets));

				#endregion

				#region Create Font

				try
				{
					if (vResFontMetrics.IsValid)
					{
						if (VLog.INFO)
						{
							string logString1 = "Generating/Loading Texture Font for: " + fontPS.FontFamily.Name + " " + fontPS.FontStyle + "...";
							VLog.Info("TextureFont", logString1);
						}

						VFontGenerator fontGenerator =
							new VFontGenerator(vResFontMetrics.FontMetrics, ".\\", manager.Renderer.DesignMode);

						VFont newFont = null;
						try
						{
							// Size by resolution is Low 512, Medium 1024 and High 2048, defaulting
							// to 1024. It is then halved until it fits the device limits. For
							// example, High on a device with a maximum width of 1024 goes from
							// 2048 to 1024.
							int size = 1024;
							switch (fontPS.FontResolution)
							{
								case Resolution.Low:
									size = 512;
									break;
								case Resolution.Medium:
									size = 1024;
									break;
								case Resolution.High:
									size = 2048;
									break;
							}

							int maxWidth = device.Caps.MaxTextureWidth;
							int maxHeight = device.Caps.MaxTextureHeight;

							while (size > maxWidth) size >>= 1;
							while (size > maxHeight) size >>= 1;

							newFont = fontGenerator.GetVTextureFont(
								manager.Renderer,
								size,
								size,
								fontPS.FontResolution,
								"1",
								4,
								true,
								manager.Renderer.ProjectFile.Config.Culture.CharacterSets);
						}
						catch (Exception ex)
						{
							VLog.Error("TextureFont", "Failed to create Texture Font", ex);
						}

						// If the metrics were invalid or generation threw, execution falls through
						// to return null.
						if (newFont != null)
						{
							if (resFont != null)
							{
								resFont.SetFont(newFont);
								return resFont;
							}
							else
							{
								return new VResFont(manager, newFont, device);
							}
						}
					}
				}
				finally
				{
					//UnGet FontMetrics
					manager.UngetResource(creator, vResFontMetrics);
				}
				#endregion

				return null;
			}
		}

		#endregion

		#endregion

		public override bool SetupAbs(AbsNodeBase absNode, VRenderer renderer, VDevice device, VRenderContext context)
		{
			// Returns false when the device is neither filtered nor rendering unfiltered.
			// Otherwise it returns true even when there is no visible text to draw.
			if (!device.IsFiltered && !device.RenderUnfiltered) return false;

			if (vText_to_render != null && vText_to_render.VCharCount > 0 && vText_to_render.IsVisible)
			{
				device.VRS.World.Setup((IAbsWorld)absNode);

				Matrix worldMatrix = ((IAbsWorld)absNode).WorldMatrix;

				// Setup the first texture
				int stage = device.VRS.Texture.Setup(VTextureStage.Stage1, VRSTexture.Default_Texture, this.TS,
					VRSTexture.Default_SamplerState, Matrix.Identity);

				// The shadow is drawn first, only for a non-negative shadow blur and a positive
				// alpha. Depth writes are off so the shadow leaves no depth values that would
				// reject the text drawn after it. Its alpha is the text alpha times the shadow
				// alpha.
				if (this.shadowBlur >= 0 && this.shadowAlpha > 0)
				{
					device.VRS.ZFunction.SetupWrite(YesNo.No);
					device.VRS.Material.Setup(vText_to_render.TextAlpha * this.shadowAlpha, VRelation.Set, this.shadowColor);

					// The shadow offset is applied in local space first and then transformed by
					// the node's world matrix.
					Matrix shadowMatrix = Matrix.Multiply(this.shadowTranslation, worldMatrix);
					if (vText_to_render.Dynamic)
					{
						// Dynamic text applies the pending state and resets each font's saved
						// state. It then draws each font's character range, from
						// fontIndexRanges[i] up to fontIndexRanges[i + 1], so the ranges array has
						// one more entry than fonts used.
						device.VRS.Apply();

						for (int i = 0; i < fonts.Length; i++)
						{
							this.fonts[i].ResetLastSaved();
						}

						int fontListCount = vText_to_render.FontListCount;

						int[] fontIndexRanges = vText_to_render.GetFontIndexRanges();

						for (int i = 0; i < fontListCount; i++)
						{
							int startIndex = fontIndexRanges[i];
							int endIndex = fontIndexRanges[i + 1];

							fonts[i].DrawCharacters(vText_to_render, startIndex, endIndex, stage, device, ratios,
													shadowMatrix, this.shadowBlur);
						}
					}
					else
					{
						// Static text draws each font's prebuilt layout from staticFonts with the
						// shadow matrix and shadow blur.
						for (int i = 0, c = vText_to_render.FontList.Count; i < c; i++)
							fonts[i].DrawText(stage, device, staticFonts[i], shadowMatrix, this.shadowBlur);
					}
					device.VRS.ZFunction.Restore();
					device.VRS.Material.Restore();
				}

				if (this.blurLevel >= 0)
				{
					// The material is overridden only for partly transparent text, and the restore
					// after drawing uses the same test so setups and restores stay paired.
					if (vText_to_render.TextAlpha != 1f)
						device.VRS.Material.Setup(vText_to_render.TextAlpha, VRelation.Set);

					if (vText_to_render.Dynamic)
					{
						device.VRS.Apply();

						for (int i = 0; i < fonts.Length; i++)
						{
							this.fonts[i].ResetLastSaved();
						}

						int fontListCount = vText_to_render.FontListCount;

						int[] fontIndexRanges = vText_to_render.GetFontIndexRanges();

						for (int i = 0; i < fontListCount; i++)
						{
							int startIndex = fontIndexRanges[i];
							int endIndex = fontIndexRanges[i + 1];

							fonts[i].DrawCharacters(vText_to_render, startIndex, endIndex, stage, device, ratios,
													worldMatrix, this.blurLevel);
						}

						// After dynamic drawing, the texture stage is reset to the default
						// texture.
						device.Device.SetTexture(stage, VRSTexture.Default_Texture);
					}
					else
					{
						for (int i = 0, c = vText_to_render.FontList.Count; i < c; i++)
							fonts[i].DrawText(stage, device, staticFonts[i], worldMatrix, this.blurLevel);
					}

					if (vText_to_render.TextAlpha != 1f)
						device.VRS.Material.Restore();
				}

				// The texture and world states are restored in reverse order of their setup.
				device.VRS.Texture.Restore();
				device.VRS.World.Restore();
			}
			return true;
		}

		protected override AbsNodeBase CreateAbsNode()
		{
			return new ABS(this);
		}

		#region ABS

        /// <summary>
        /// Render node for this text that exposes the base world transform through IAbsWorld, which
        /// SetupAbs uses for its matrices.
        /// </summary>
        private class ABS : AbsNode, IAbsWorld
		{
			public ABS(RenderTextureText rtt)
				: base(rtt)
			{
			}

			#region IAbsWorld Members

			public Matrix WorldMatrix
			{
				get
				{
					return base.World.WorldMatrix;
				}
			}

			void IAbsWorld.ApplyWorld(VDevice device)
			{
				base.World.ApplyWorld(device);
			}
			#endregion
		}


		#endregion

		#region IAbsBoundingBox Member

		public bool GetBoundingBoxData(ref BBData bbData)
		{
			// A blocked node reports an empty box and false.
			if (__blocked)
			{
				bbData = new BBData();
				return false;
			}

			bbData.V3 = Microsoft.DirectX.Vector3.Empty;

			VText text = null;
			// The cast assumes the text value is a VResText. The box corners are scaled by the
			// reference character size, and V3 is zeroed above.
			if (_Text != null && _Text.Value != null && (text = ((VResText)_Text.Value).Text) != null)
			{
				bbData.V1 = text.LowLeftFront;
				bbData.V1.Scale(VFont.VFONT_CHAR_SIZE_REF);

				bbData.V2 = text.UpRightRear;
				bbData.V2.Scale(VFont.VFONT_CHAR_SIZE_REF);

				bbData.Type = text.BBType;

				return true;
			}
			return false;
		}

		#endregion

		#region IManagedCategories members

		public bool CanSort
		{
			get
			{
				return true;
			}
		}

		public string[] GetDefaultCollapsed()
		{
			return null;
		}

		public string[] GetSortedCats()
		{
			// Fixes the order in which these property categories are listed, as allowed by
			// CanSort.
			return new string[] { "Font", "Text", "Texture", "Texture Font", "State" };
		}

		#endregion
	}
}
