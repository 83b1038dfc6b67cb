using System;
using System.Collections;
using Zalrafen.Kernel.Gfx;
using Zalrafen.Kernel.Sys;
using Zalrafen.Text;
using Microsoft.DirectX;
using Microsoft.DirectX.Direct3D;

namespace Zalrafen.Fonts
{
    /// <summary>
    /// A vector font object based on precalculated mesh data
    /// </summary>
	public class VMeshFont : VFont, IAbsWorld, IAbsBaseExt, IAbsBase
	{
        // Fields
		private Device device;
        /// <summary>
        /// One mesh per index used by UnicodeMeshLocation.MeshIndex. The array is owned here and
        /// disposed with the font.
        /// </summary>
        private Mesh[] meshes;
        /// <summary>
        /// Maps a char to its UnicodeMeshLocation. A character without an entry is skipped when
        /// drawn, not reported.
        /// </summary>
        private Hashtable locations;
        /// <summary>
        /// Always greater than 0, as the constructor checks, so the division for scaleToRef cannot
        /// divide by zero.
        /// </summary>
        private float vFontToFontRatio;
        /// <summary>
        /// Set once from VFONT_CHAR_SIZE_REF / vFontToFontRatio. For example, a ratio of 50 gives
        /// one fiftieth of VFONT_CHAR_SIZE_REF per unit of character size.
        /// </summary>
        private float scaleToRef;
        private VFontID vFontId;

        // Internals
        private Matrix currentWorld;

        /// <summary>
        /// Initializes a new instance of the VMeshFont class based on given data.
        /// </summary>
        /// <param name="device">Rendering device which is meant to use the mesh font</param>
        /// <param name="meshes">Meshes containing the characters</param>
        /// <param name="locations">Locations and mapping information for meshes</param>
        /// <param name="vFontToFontRatio">Ratio between a zalrafen font setting of size 1.0 and the font source given (eg 50, 72, ...).</param>
		internal VMeshFont (Device device, VFontID vFontId, Mesh[] meshes, Hashtable locations, float vFontToFontRatio)
		{
            if (device == null)
            {
                throw new ArgumentNullException("device", "Device must be specified!");
            }
            if (meshes == null || meshes.Length == 0)
            {
                throw new ArgumentNullException("meshes", "Mesh array is empty!");
            }
            if (locations == null || locations.Count == 0)
            {
                throw new ArgumentNullException("locations", "Unicode location information is missing!");
            }
            if (vFontToFontRatio <= 0)
            {
                throw new ArgumentException("Mesh font to original font ratio must be greater 0!", "meshToFontRatio");
            }
            this.device = device;
            this.vFontId = vFontId;
            this.meshes = meshes;
            this.locations = locations;
            this.vFontToFontRatio = vFontToFontRatio;
            // Computed once here, because the ratio never changes after construction.
            scaleToRef = VFONT_CHAR_SIZE_REF / vFontToFontRatio;
		}

        #region Public Methods / Properties
        /// <summary>
        /// Unique font id.
        /// </summary>
        public override VFontID VFontId
        {
            get { return this.vFontId; }
        }

        /// <summary>
        /// Ratio between font size 1.0 in zalrafen font settings and font size 1.0 in original font.
        /// </summary>
        public override float VFontToFontRatio
        {
            get { return this.vFontToFontRatio; }
        }

        /// <summary>
        /// Locations and mapping information for meshes or textures!
        /// </summary>
        public override Hashtable Locations
        {
            get { return this.locations; }
        }

        /// <summary>
        /// Ratio for size 1.0 in zalrafen font settings scaling to reference size VFONT_CHAR_SIZE_REF.
        /// </summary>
        public override float ScaleToRef
        {
            get { return this.scaleToRef; }
        }

        /// <summary>
        /// Base line (for texture based glyphs), always 0 for meshes.
        /// </summary>
        public override float BaseLine
        {
            get { return 0; }
        }

        /// <summary>
        /// Blur offset (for texture based glyphs), always 0 for meshes.
        /// </summary>        
        public override float BlurOffset
        {
            get { return 0; }
        }

        /// <summary>
        /// Disposes all internal resources.
        /// </summary>
        protected override void Dispose (bool disposing)
        {
            // Only the managed path releases meshes. Each element is null-checked and the array is
            // cleared, so a second Dispose does nothing.
            if (disposing)
            {
                if (meshes != null)
                {
                    for (int i = 0; i < meshes.Length; i++)
                    {
                        if (meshes[i] != null)
                        {
                            meshes[i].Dispose();
                        }
                    }
                    meshes = null;
                }
                locations = null;
            }
        }

        /// <summary>
        /// Not supported with mesh data!
        /// </summary>
        /// <param name="textToRender"></param>
        /// <param name="minCharIndex"></param>
        /// <param name="maxCharIndex"></param>
        /// <param name="texStage"></param>
        /// <param name="vDevice"></param>
        /// <param name="ratios"></param>
        /// <param name="world"></param>
        /// <param name="blurLevel"></param>
        public override void DrawCharacters(VText textToRender, int minCharIndex, int maxCharIndex, int texStage, VDevice vDevice, float[] ratios, Matrix world, int blurLevel)
        {
            // Mesh glyphs are drawn one at a time through DrawCharacter. The batched path exists
            // only for texture fonts.
            throw new NotImplementedException("Use only with Texture Text!");
        }

        /// <summary>
        /// Draws a singe character.
        /// </summary>
        /// <param name="texStage">Unused</param>
        /// <param name="vDevice">RenderingDevice to use</param>
        /// <param name="ratio">Fontsize to font original font (depending on mesh font) ratio</param>
        /// <param name="vChar">Character incl. settings and matrix containing the glyph</param>
        /// <param name="world">Unused for meshes!</param>
        /// <param name="blurLevel">Unused for meshes!</param>
        public override void DrawCharacter(int texStage, VDevice vDevice, float ratio, VChar vChar, Matrix world, int blurLevel)
        {
            // The transformation is a struct copy, so scaling it here leaves vChar unchanged.
            Matrix localTrans = vChar.Transformation;
            char c = vChar.Character;
            // The translation row is scaled by ratio now and by size further down, so it ends up
            // scaled by ratio * size. For example, ratio 2 and size 0.5 scale a translation of 10
            // to 10.
            localTrans.M41 *= ratio;
            localTrans.M42 *= ratio;
            localTrans.M43 *= ratio;
            int mesh = 0;
            int subset = 0;
            float size = vChar.Size * scaleToRef;            
            // A character with no location is skipped before any render state is changed, so
            // nothing needs restoring.
            if (locations.Contains(c))
            {
                mesh = ((UnicodeMeshLocation)locations[c]).MeshIndex;
                subset = ((UnicodeMeshLocation)locations[c]).Subset;
            }
            else
            {
                return;
            }
            // Scaling every row by size matches localTrans * Matrix.Scaling(size, size, size).
            // Despite the parameter documentation, world is multiplied in below.
            localTrans.M11 *= size; localTrans.M12 *= size; localTrans.M13 *= size;
            localTrans.M21 *= size; localTrans.M22 *= size; localTrans.M23 *= size;
            localTrans.M31 *= size; localTrans.M32 *= size; localTrans.M33 *= size;
            localTrans.M41 *= size; localTrans.M42 *= size; localTrans.M43 *= size;
            // always store full world / localTransformation
            this.currentWorld = Matrix.Multiply(localTrans, world);
            
            // The material is changed only for translucent glyphs. The matching Restore below runs
            // under the same condition, so the calls stay paired.
            if (vChar.Alpha < 1.0f)
            {
                vDevice.VRS.Material.Setup(vChar.Alpha);
                vDevice.VRS.Material.Apply();
            }
            vDevice.VRS.World.Setup(this);
            vDevice.VRS.World.Apply();
            vDevice.VRS.Shader.Apply();
            meshes[mesh].DrawSubset(subset);
            // The world is restored before the material, in reverse order of setup.
            vDevice.VRS.World.Restore();

            if (vChar.Alpha < 1.0f)
            {
                vDevice.VRS.Material.Restore();
                vDevice.VRS.Material.Apply();
            }
        }

        /// <summary>
        /// Resets last saved values like texture index etc.
        /// </summary>
        public override void ResetLastSaved()
        {
        }

        /// <summary>
        /// Draws Text using the resource data. Not supported in mesh fonts!
        /// </summary>
        /// <param name="texStage">target texure stage</param>
        /// <param name="vDevice">device to use for rendering</param>
        /// <param name="staticFont">static font resource containing text</param>
        /// <param name="world">world matrix used for transformation</param>
        /// <param name="blurLevel">blur index to use</param>
        public override void DrawText(int texStage, VDevice vDevice, VResStaticFont staticFont, Matrix world, int blurLevel)
        {
            throw new NotImplementedException("Use only with Texture Text!");
        }
        #endregion

        #region IAbsWorld Members

        void IAbsWorld.ApplyWorld(VDevice device)
        {
            // Pushes the matrix last composed in DrawCharacter. Before the first draw, this is the
            // default matrix.
            device.Device.Transform.World = this.currentWorld;
        }

        Matrix IAbsWorld.WorldMatrix
        {
            get { return currentWorld; }
        }

        #endregion
        #region IAbsBaseExt Members

        /// <summary>
        /// The font declares no render-state dependencies, so every dependency list is null.
        /// </summary>
        AbsNodeList IAbsBaseExt.DepProjection
        {
            get { return null; }
        }

        AbsNodeList IAbsBaseExt.DepViewport
        {
            get { return null; }
        }

        AbsNodeList IAbsBaseExt.DepRenderPass
        {
            get { return null; }
        }

        AbsNodeList IAbsBaseExt.DepShader
        {
            get { return null; }
        }

        AbsNodeList IAbsBaseExt.DepWorld
        {
            get { return null; }
        }

        AbsNodeList IAbsBaseExt.DepView
        {
            get { return null; }
        }

        AbsNodeList IAbsBaseExt.DepAlpha
        {
            get { return null; }
        }

        #endregion
        #region IAbsBase Members

        AbsNodeList IAbsBase.DepBlocking
        {
            get { return null; }
        }
        #endregion
    }
}
