/*
 * Draws filled 2D rectangles from a list of HLineParams, all built from one shared four-vertex
 * quad. The constructor fills the quad buffers once. Callers queue entries with AddLine/AddLines,
 * render them with DrawLines, and clear them with ResetLines, since the list persists between
 * draws. Each entry is drawn by scaling and translating the unit quad through the world matrix,
 * under a material built from its own colour.
 */
using System;
using System.Collections.Generic;
using SlimDX;
using SlimDX.Direct3D9;
using Zalrafen.Kernel;
using Zalrafen.Kernel.IO;
using Zalrafen.Kernel.Gfx;
using Zalrafen.Kernel.CModel;

namespace Zalrafen.Kernel.Tools
{
    public class HLine : IDisposable
    {
        #region Static Embedded Types
        /// <summary>
        /// XPosition is the left edge and YPosition the vertical centre. Length scales along x and
        /// Width along y. Color is packed ARGB whose top byte sets the opacity.
        /// </summary>
        public struct HLineParams
        {
            public float XPosition;
            public float YPosition;
            public float Length;
            public float Width;
            public int Color;

            public HLineParams(float xPosition, float yPosition, float length, float width, int color)
            {
                XPosition = xPosition;
                YPosition = yPosition;
                Length = length;
                Width = width;
                Color = color;
            }
        }
        #endregion

        #region Member variables

        /// <summary>
        /// Must have even number of entries
        /// </summary>
        private static Int16[] face = { 0, 2, 1, 1, 2, 3 };

        Device device;
        VertexBuffer vb;
        IndexBuffer ib;

        private static VertexFormat vxFormat = Zalrafen.Kernel.Gfx.CustomVertex.PositionNormalTextured.Format;

        List<HLineParams> lines;
        /// <summary>
        /// Reused for every line; DrawLines only overwrites the x/y scale and translation, so all
        /// other elements stay identity.
        /// </summary>
        SlimDX.Matrix world = Zalrafen.Kernel.Gfx.MatrixEx.Identity;
        #endregion

        #region CTor, DTor and Init
        public HLine(Device device, int lineCount)
        {
            this.device = device;

            if (this.device == null || this.device.Disposed)
                throw new ArgumentException("VInfoFont: D3D Device is null or disposed!");


            // lineCount only sets the list's initial capacity, and more lines can still be added.
            // The buffers hold 4 vertices and 6 indices; the final true selects 16-bit indices,
            // hence 2 * face.Length bytes.
            lines = new List<HLineParams>(lineCount);

            //create vertex buffer
            this.vb = new VertexBuffer(device, 4 * CustomVertex.PositionNormalTextured.StrideSize,
                    Usage.WriteOnly, vxFormat, Pool.Managed);

            //create index buffer 
            this.ib = new IndexBuffer(device, 2 * face.Length,
                    Usage.WriteOnly, Pool.Managed, true);

            InitialiseBuffers();
        }
        #endregion

        #region 2D Drawing of lines
        public void AddLine(HLineParams lineParams)
        {
            lines.Add(lineParams);
        }

        public void AddLines(HLineParams[] lineParams)
        {
            lines.AddRange(lineParams);
        }

        public void ResetLines()
        {
            lines.Clear();
        }

        public void DrawLines(VRenderer renderer)
        {
            if (lines == null || lines.Count == 0 || renderer == null)
                return;

            Device d = renderer.Device.Device;  // 3D Device

            d.VertexFormat = vxFormat;
            d.SetStreamSource(0, this.vb, 0, CustomVertex.PositionNormalTextured.StrideSize);
            d.Indices = this.ib;

            int lenLines = lines.Count;

            HLineParams hline;
            for (int i = 0; i < lenLines; ++i)
            {
                hline = lines[i];
                // Opacity comes from the top byte of Color: 0x80FF0000 gives 128/255 ≈ 0.5. The
                // full packed value becomes the Color4. Restore after each draw undoes this Setup,
                // so every line starts from the same material state.
                renderer.Device.VRS.Material.Setup(((float)((uint)hline.Color >> 24)) / 255, VRelation.Absolute, new SlimDX.Color4(hline.Color));

                renderer.Device.VRS.Material.Apply(false);

                // The unit quad spans x 0..1 and y -0.5..0.5. For example, Length 100 and Width 4
                // at (10, 50) cover x 10..110 and y 48..52.
                this.world.M41 = hline.XPosition;
                this.world.M42 = hline.YPosition;
                this.world.M11 = hline.Length;
                this.world.M22 = hline.Width;

                d.SetTransformRef(TransformState.World, ref this.world);

                // Base vertex 0, 4 vertices, start index 0 and 2 triangles, which draws the whole
                // quad.
                d.DrawIndexedPrimitives(PrimitiveType.TriangleList,
                    0, 0, 4, 0, 2);
                renderer.Device.VRS.Material.Restore();
            }
        }
        #endregion

        /// <summary>
        /// Initialise and fill objects
        /// </summary>
        void InitialiseBuffers()
        {
            try
            {
                //set index data		
                int faceSize = HLine.face.Length;
                // Copies face into 16-bit indices; its triangles (0,2,1) and (1,2,3) share the 1-2
                // diagonal and together cover the quad.
                UInt16[] indices = new UInt16[HLine.face.Length];
                for (int j = 0; j < faceSize; ++j)
                {
                    indices[j] = (UInt16)(HLine.face[j]);
                }

                CustomVertex.SetData(ib, indices, LockFlags.None);

                //set up verticies
                CustomVertex.PositionNormalTextured[] v = new CustomVertex.PositionNormalTextured[4];

                // Corners lie at x 0 or 1 and y ±0.5, with the normal along -z and UVs spanning
                // 0..1.
                v[0] = new CustomVertex.PositionNormalTextured(0, .5f, 0, 0, 0, -1.0f, 0, 0);
                v[1] = new CustomVertex.PositionNormalTextured(0, -.5f, 0, 0, 0, -1.0f, 0, 1);
                v[2] = new CustomVertex.PositionNormalTextured(1, .5f, 0, 0, 0, -1.0f, 1, 0);
                v[3] = new CustomVertex.PositionNormalTextured(1, -.5f, 0, 0, 0, -1.0f, 1, 1);

                CustomVertex.SetData(vb, v, LockFlags.None);
            }
            catch (Exception e)
            {
                // Failures are only logged, so the constructor still returns normally.
                string msg = string.Format("Buffer creation failed: {0}", e.Message);
                VLog.Warning("HLine", msg, VPopup.Never);
            }
        }

        public void Dispose()
        {
            if (this.vb != null)
                this.vb.Dispose();
            // The fields are nulled, so a second Dispose does nothing.
            this.vb = null;

            if (this.ib != null)
                this.ib.Dispose();
            this.ib = null;
        }
    }
}
