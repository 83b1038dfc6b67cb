/*
 * Keeps a node that draws text as 3D meshes, one mesh font per font the text uses, optionally
 * extruded. ValidateComponent2 picks up the current text and calls CreateFonts, which asks the
 * renderer's resource manager for one font per entry in the text's font list through FontRG.
 * SetupAbs later draws each visible character with those fonts. GetBoundingBoxData reports the
 * text's box and, when extruded, uses the same font array to give it depth. The font arrays and
 * vText_to_render are the state these methods share, so validation has to run before drawing or
 * bounds use them.
 */
using System;
using System.ComponentModel;
using System.Drawing;
using System.Runtime.Serialization;

using Zalrafen.Kernel.IO;
using Zalrafen.Kernel.CModel;
using Zalrafen.Kernel.Gfx;
using Zalrafen.Kernel.VMath;
using Zalrafen.Kernel.Sys;
using Zalrafen.Nodes;
using Zalrafen.OSD;
using Zalrafen.Fonts;

using Microsoft.DirectX;
using D3D = Microsoft.DirectX.Direct3D;
using SD = System.Drawing;
using System.Drawing.Drawing2D;
using Zalrafen.Kernel;

namespace Zalrafen.Text
{
	/// <summary>
	/// Registers the node for the designer toolbox with an icon, a sort rank and the "Text"
	/// category; the text property and font resolution come from RenderTextBase.
	/// </summary>
	[VToolBoxItem("Mesh Text", "MeshText*", "Icons.MeshText.png", "Zalrafen.Nodes.Design", WizardType = "Zalrafen.Nodes.Design.TextWizard, Zalrafen.Nodes.Design", WizardBaseType = "Zalrafen.Designer.Shared.IToolBoxWizard, Zalrafen.Designer")]
	[ClassIcon("Icons.MeshText.png", "Zalrafen.Nodes.Design")]
	[Sort(20)]
	[Category("Text")]
	public class RenderMeshText : RenderTextBase, IBBSumBlocker, IAbsBoundingBox, IManagedCategories

	{
		// vproperties (1/0)
		protected VBoolean _Extruded = null;


		// VProperties (0/1) + vproperties (1/1)
		[VBindable]
		[VCategory("Font")]
		[DefaultValue(false)]
		public bool Extruded
		{
			get { return _Extruded.Value; }
			set { _Extruded.SetValue(value); }
		}


		/// <summary>
		/// _Extruded goes in group A, the group whose flag makes ValidateComponent2 rebuild the
		/// fonts.
		/// </summary>
		public RenderMeshText(VSite site, string name)
			: base(site, name)
		{
			_Extruded = new VBoolean(BGroup.A, this, false);
		}


		protected override void Serialize(ISerializer serializer, StreamingContext context)
		{
			base.Serialize(serializer, context);
			// The version byte follows the base data, and Deserialize reads the same fields in the
			// same order.
			serializer.WriteVersion((byte)1);
			serializer.Write(_Extruded);
		}

		protected override void Deserialize(IDeserializer deserializer, StreamingContext context)
		{
			base.Deserialize(deserializer, context);
			deserializer.ReadVersion((byte)1);
			_Extruded = (VBoolean)deserializer.ReadObject();
		}


		#region Validate and Render
		/// <summary>
		/// Returns the incoming group flags unchanged, so this node never raises another group
		/// itself.
		/// </summary>
		protected override BGroup ValidateComponent2(VRenderer renderer, VDevice device, BGroup groups)
		{
			if ((groups & BGroup.A) != 0)
			{
				vText_to_render = null;
				VResText ct = _Text.Value as VResText;
				vText_to_render = null;
				if (ct != null && ct.IsValid)
					vText_to_render = ct.Text;

				// A null text still goes through CreateFonts, with zero fonts, so every font held
				// from the last pass is released.
				CreateFonts(renderer, device, vText_to_render);

				if (absNodes != null) absNodes.InvalidateRevNodes();
			}

			return groups;
		}

		Zalrafen.Fonts.VText vText_to_render;

		/// <summary>
		/// resFonts holds the resources acquired on this pass, and prevResFonts holds the previous
		/// set until it is released.
		/// </summary>
		VResFont[] resFonts = null;
		VResFont[] prevResFonts = null;

		/// <summary>
		/// The capacity of the three parallel arrays; it only grows.
		/// </summary>
		int nFonts = 0;
		Zalrafen.Fonts.VFont[] fonts;
		float[] ratios;

		/// <summary>
		/// Parameter set that identifies a mesh font to the resource manager; the constructor
		/// always sets Mesh to true.
		/// </summary>
		struct FontPS
		{
			public System.Drawing.FontFamily FontFamily;
			public System.Drawing.FontStyle FontStyle;
			public Resolution FontResolution;
			public bool Extruded;
			public bool Mesh;
			public FontPS(System.Drawing.FontFamily FontFamily, System.Drawing.FontStyle FontStyle, Resolution FontResolution, bool Extruded)
			{
				this.FontFamily = FontFamily;
				this.FontStyle = FontStyle;
				this.FontResolution = FontResolution;
				this.Extruded = Extruded;
				this.Mesh = true;
			}

			/// <summary>
			/// Formats as family, style, resolution and an optional flag, e.g. "Serif,Bold
			/// &lt;resolution&gt; Extruded"; if reading the family name throws, the exception
			/// message stands in for the name.
			/// </summary>
			public override string ToString()
			{
				string fam;
				try { fam = FontFamily.Name; }
				catch (Exception ex) { fam = ex.Message; }

				return string.Format("{0},{1} {2}{3}", fam, FontStyle, FontResolution, Extruded ? " Extruded" : "");
			}
		}

		private sealed class FontRG :
			IResourceGenerator
		{
			public static readonly FontRG SINGLETON = new FontRG();

			private FontRG()
			{
			}

			#region IResourceGenerator Members

			/// <summary>
			/// Returns null when the font metrics are invalid or font generation throws. Otherwise
			/// it fills the reuse resource through SetFont, or creates a new VResFont when none was
			/// given.
			/// </summary>
			public VResource GenerateResource(IVComponent creator, VResourceManager manager, VResource reuse, ValueType parameterSet, VDevice device)
			{
				VResFont reuseF = reuse as VResFont;
				FontPS s = (FontPS)parameterSet;


				VResFontMetrics rm = (VResFontMetrics)manager.GetResource(creator, null, FMRG.SINGLETON, new FontMetricsPS(s.FontFamily, s.FontStyle, manager.Renderer.ProjectFile.Config.Culture.CharacterSets));
				try
				{
					if (rm.IsValid)
					{
						if (VLog.INFO) VLog.Info("MeshFont", "Generating/Loading Mesh Font for: " + s.FontFamily.Name + " " + s.FontStyle + "...");

						VFontGenerator gen = new VFontGenerator(rm.FontMetrics, ".\\", manager.Renderer.DesignMode);

						VFont font = null;
						try
						{
							font = gen.GetVMeshFont(
								manager.Renderer,
								s.FontResolution,
								"1",
								s.Extruded,
								manager.Renderer.ProjectFile.Config.Culture.CharacterSets);
						}
						catch (Exception ex)
						{
							VLog.Error("MeshFont", "Failed to create Mesh Font", ex);
						}

						if (font != null)
						{
							if (reuseF == null)
								return new VResFont(manager, font, device);
							else
							{
								reuseF.SetFont(font);
								return reuseF;
							}
						}
					}
				}
				finally
				{
					// The metrics resource is only needed during generation, so it is handed back
					// on every path, including exceptions.
					manager.UngetResource(creator, rm);
				}

				return null;
			}
			#endregion
		}

		/// <summary>
		/// Fills resFonts, fonts and ratios at index i for font i of the text, so VChar.FontIndex
		/// can index them directly. A failed font leaves a null entry and a ratio of 0.
		/// </summary>
		private void CreateFonts(VRenderer renderer, VDevice device, VText vText)
		{
			int n = 0;
			if (vText != null)
				n = vText.FontList.Count;

			prevResFonts = resFonts != null ? (VResFont[])resFonts.Clone() : null;
			try
			{
				// The arrays are reallocated only when the text needs more fonts than ever before,
				// e.g. 2 then 5 fonts gives new arrays of 5; 5 then 2 keeps them and clears
				// resFonts.
				if (n > nFonts)
				{
					nFonts = n;
					resFonts = new VResFont[n];
					fonts = new VFont[n];
					ratios = new float[n];
				}
				else if (resFonts != null)
				{
					for (int i = 0; i < resFonts.Length; i++) resFonts[i] = null;
				}

				for (int i = 0; i < n; i++)
				{
					VFontID id = (VFontID)vText.FontList[i];
					FontPS s = new FontPS(id.FontFamily, id.FontStyle, (Resolution)_FontResolution.Value, _Extruded.Value);
					resFonts[i] = (VResFont)renderer.ResourceManager.GetResource(this, null, FontRG.SINGLETON, s, device);
					fonts[i] = resFonts[i] != null ? resFonts[i].Font : null;
					ratios[i] = resFonts[i] != null ? resFonts[i].Font.VFontToFontRatio : 0f;
				}
			}
			finally
			{
				// The old set is released only after the new set has been requested, and because
				// this runs in finally it also happens when a request throws.
				if (prevResFonts != null) foreach (var f in prevResFonts) if (f != null) renderer.ResourceManager.UngetResource(this, f);
			}
		}
		#endregion


		/* - NodeRoot Methods - */
		#region NodeRoot Methods
		protected override AbsNodeBase CreateAbsNode()
		{
			return new ABS(this);
		}

		/// <summary>
		/// Returns true when the device is filtered or unfiltered rendering is on, even if there is
		/// nothing to draw; otherwise it returns false and draws nothing.
		/// </summary>
		public override bool SetupAbs(AbsNodeBase absNode, VRenderer renderer, VDevice device, VRenderContext context)
		{
			if (device.IsFiltered || device.RenderUnfiltered)
			{
				if (vText_to_render != null && vText_to_render.VCharCount > 0
					&& vText_to_render.IsVisible)
				{
					Microsoft.DirectX.Direct3D.Device dv = device.Device;
					Matrix worldmatrix = device.VRS.World.Top.WorldMatrix;
					int n = vText_to_render.VCharCount;

					device.VRS.Apply();
					// Mesh characters are drawn through a world matrix that may scale, so normals
					// are renormalised to keep lighting correct.
					dv.RenderState.NormalizeNormals = true;

					for (int i = 0; i < n; i++)
					{
						VChar ch = vText_to_render[i];
						// Characters whose font failed to load are skipped rather than drawn.
						if (ch.IsVisible && fonts[ch.FontIndex] != null)
						{
							fonts[ch.FontIndex].DrawCharacter(-1, device, ratios[ch.FontIndex], ch, worldmatrix, 0);
						}
					}

					// Puts back the world matrix saved before the loop, since per-character
					// drawing may change it.
					device.World = worldmatrix;
				}

				return true;
			}

			return false;
		}

		public bool GetBoundingBoxData(ref BBData bbData)
		{
			// When blocked, the box data is reset and false is returned.
			if (__blocked) { bbData = new BBData(); return false; }

			bbData.V3 = Vector3.Empty;

			if (_Text != null && _Text.Value != null)
			{
				Zalrafen.Fonts.VText VText = ((VResText)_Text.Value).Text;
				if (VText != null)
				{
					bbData.V1 = VText.LowLeftFront;
					bbData.V1.Scale(VFont.VFONT_CHAR_SIZE_REF);

					// When the text gives no depth of its own, the front Z comes from the largest
					// ScaleToRef of the loaded fonts. For example, values 0.5 and 2 give Z = -2 ×
					// MESH_FONT_EXTRUSION. With no loaded font the depth is 0. This is assigned
					// after scaling, so it is not multiplied by VFONT_CHAR_SIZE_REF.
					if (VText.BB_ZValueSet == false && _Extruded.Value)
					{
						float splitlimit = 0;
						for (int fi = 0; fi < fonts.Length; fi++)
							if (fonts[fi] != null && fonts[fi].ScaleToRef > splitlimit) splitlimit = fonts[fi].ScaleToRef;

						bbData.V1.Z = -VFontGenerator.MESH_FONT_EXTRUSION * splitlimit;
					}

					bbData.V2 = VText.UpRightRear;
					bbData.V2.Scale(VFont.VFONT_CHAR_SIZE_REF);

					bbData.Type = AbsBoundingBoxType.VText;
					return true;
				}
			}

			return false;
		}

		/// <summary>
		/// Exposes the inherited world transform as a matrix, and as an action that applies it to a
		/// device.
		/// </summary>
		private class ABS : AbsNode, IAbsWorld, IAbsBaseExt, IAbsBase
		{
			public ABS(RenderMeshText rmt)
				: base(rmt)
			{
			}

			public Matrix WorldMatrix
			{
				get { return World.WorldMatrix; }
			}

			void IAbsWorld.ApplyWorld(VDevice device)
			{
				World.ApplyWorld(device);
			}
		}
		#endregion



		#region IManagedCategories Members

		public bool CanSort { get { return true; } }
		public string[] GetDefaultCollapsed() { return null; }
		/// <summary>
		/// Property-grid category order, with Font first; no category starts collapsed.
		/// </summary>
		public string[] GetSortedCats() { return new string[] { "Font", "Text", "State" }; }

		#endregion
	}
}
