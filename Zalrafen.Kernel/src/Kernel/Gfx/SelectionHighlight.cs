/*
 * Draws an orange corner-bracket overlay around the bounding box of selected nodes in one
 * viewport, plus a text label when exactly one link is directly selected. Render walks Selection
 * (the nodes of each VLinkable, never labelled), then DirectSelection (each link's target nodes,
 * resolved by FindAbsNodesForLink, label allowed), visiting at most 25 nodes per item.
 * RenderOverlay merges the node's box bounds for the viewport, stretches a unit-cube bracket mesh
 * over them and draws it with a private GfxState. CreateGeometry builds that mesh and state on
 * first use and ReleaseGeometry frees them, while RenderSelectionDescription projects the box for
 * both stereo eyes to place the label.
 */
using System;
using Zalrafen.Kernel.Engine;
using SlimDX;
using Zalrafen.Kernel.Sys;
using Zalrafen.Kernel.CModel;
using Vector3 = SlimDX.Vector3;
using Matrix = SlimDX.Matrix;
using Viewport = Zalrafen.Kernel.Engine.Viewport;

namespace Zalrafen.Kernel.Gfx
{
    public class SelectionHighlight
    {
        public bool ShowSelectionDescription { get; set; }

        /// <summary>
        /// Read whenever Selection is non-empty, so it must then be non-null.
        /// </summary>
        public VLink[] DirectSelection { get; set; }

        /// <summary>
        /// Only VLinkable entries are drawn. When this is null or empty, Render draws nothing,
        /// DirectSelection included.
        /// </summary>
        public IVComponent[] Selection { get; set; }

        /// <summary>
        /// Built by CreateGeometry the first time RenderOverlay has a box to draw, with IsNull as
        /// the guard.
        /// </summary>
        private GeometryHandle selectionHighlightGeo;
        /// <summary>
        /// Built together with the geometry; its transform matrices are overwritten on every
        /// overlay draw.
        /// </summary>
        private GfxState selectionHighlightState;

        public SelectionHighlight()
        {
            ShowSelectionDescription = true;
        }

        public void Render(VDevice device, IAbsViewport absViewport)
        {
            if (Selection == null || Selection.Length == 0)
                return;

            // Fetched once per call and passed by ref to every node's FillBBData.
            Matrix l2r = device.GfxState.GetLeft2RightEyeMatrix().ToSlim();

            // loop through all component providing indirect information - like child images of a text
            foreach (IVComponent comp in Selection)
            {
                VLinkable vl = comp as VLinkable;
                if (vl != null)
                {
                    int nrOfAbsNodesRendered = 0;
                    if (vl.AbsNodes != null)
                    {
                        foreach (AbsNodeBase absNodeBase in vl.AbsNodes)
                        {
                            // The counter is incremented before the test, so the first 25 nodes
                            // are visited, unconnected ones included.
                            if (++nrOfAbsNodesRendered > 25)
                                break;

                            if (absNodeBase.IsConnected())
                            {
                                AbsNodeBase absBase = absNodeBase;
                                // Climbs Blocking until an AbsNode is found or the chain leaves
                                // AbsNodeBase. Only a node that reaches an AbsNode is drawn, and
                                // the overlay uses the starting node, not the one found.
                                while ((absBase is AbsNode == false) && (absBase.Blocking is AbsNodeBase))
                                    absBase = (AbsNodeBase)absBase.Blocking;

                                if (absBase is AbsNode)
                                    RenderOverlay(device, absNodeBase, absViewport, false, ref l2r);

                            }
                        }
                    }
                }
            }

            if (DirectSelection.Length > 0)
            {
                foreach (VLink link in DirectSelection)
                {
                    int nrOfAbsNodesRendered = 0;
                    if (link.target.AbsNodes != null)
                    {
                        foreach (AbsNodeBase absBase in link.target.AbsNodes)
                        {
                            if (++nrOfAbsNodesRendered > 25)
                                break;

                            if (absBase.IsConnected() && absBase.InvalidGroups == 0)
                            {
                                // A null result means this target node does not belong to the
                                // link's source, and nothing is drawn.
                                AbsNodeBase absNode = FindAbsNodesForLink(link, absBase);

                                if (absNode != null)
                                    RenderOverlay(device, absNode, absViewport, true, ref l2r);
                            }
                        }
                    }
                }
            }
        }

        /// <summary>
        /// Expects absBase.Blocking to be an AbsNodeBase. Returns absBase when its direct blocker's
        /// Linkable is the link source. For a VLinkableContainer source it keeps climbing until
        /// that Linkable appears (returning absBase) or the chain leaves AbsNodeBase (returning
        /// null). Any other source without a direct match gives null.
        /// </summary>
        private AbsNodeBase FindAbsNodesForLink(VLink link, AbsNodeBase absBase)
        {
            AbsNodeBase absBaseNext = (AbsNodeBase)absBase.Blocking;
            if (absBaseNext.Linkable == link.Source)
                return absBase;
            else if (link.Source is VLinkableContainer)
            {
                while (absBaseNext.Linkable != link.Source)
                {
                    if (!(absBaseNext.Blocking is AbsNodeBase))
                        return null;
                    absBaseNext = (AbsNodeBase)absBaseNext.Blocking;
                }

                return absBase;
            }
            return null;
        }

        private bool RenderOverlay(VDevice device, AbsNodeBase absNodeBase, IAbsViewport absViewport, bool withDescription, ref Matrix l2r)
        {
            // The return value tells whether any box existed for this viewport, not whether
            // anything was drawn.
            if (absNodeBase.RevNode == null || absNodeBase.InvalidGroups != 0)
                return false;

            bool foundBB = false;

            BBData data = new BBData();
            // Starts from an inverted box so the first Minimize/Maximize adopts the first box's
            // corners.
            data.V1 = new Vector3(float.MaxValue, float.MaxValue, float.MaxValue);
            data.V2 = new Vector3(float.MinValue, float.MinValue, float.MinValue);

            AbsBBDataList list = new AbsBBDataList();
            absNodeBase.RevNode.FillBBData(list, ref l2r);

            for (int i = 0; i < list.Count; i++)
            {
                if (list.AbsBBs[i].AbsViewport == absViewport)
                {
                    foundBB = true;
                    // Any matching entry sets foundBB, but only Box and Rect entries widen the
                    // merged bounds.
                    if ((list.AbsBBs[i].Type == AbsBoundingBoxType.Box) || (list.AbsBBs[i].Type == AbsBoundingBoxType.Rect))
                    {
                        data.V1 = Vector3.Minimize(data.V1, list.AbsBBs[i].BBVec1);
                        data.V2 = Vector3.Maximize(data.V2, list.AbsBBs[i].BBVec2);
                    }
                }
            }

            // V1 still at MaxValue means no Box or Rect was merged, so nothing is drawn.
            if (data.V1.X == float.MaxValue || data.V1.Y == float.MaxValue || data.V1.Z == float.MaxValue)
                return foundBB;

            if (selectionHighlightGeo.IsNull)
                CreateGeometry(device);

            // The bracket mesh spans -0.5..0.5, so scaling it by the extent and moving it to the
            // centre fits it to the box. Example: V1 = (0,0,0) and V2 = (2,0,4) give centre
            // (1,0,2).
            Vector3 transXyz = Vector3.Lerp(data.V1, data.V2, 0.5f);
            Vector3 scaleXyz = Vector3.Subtract(data.V2, data.V1);

            // Each axis is clamped to at least 0.001 so a flat box keeps some size, then enlarged
            // by 2% so the lines sit just outside the box. The example gives a scale of (2.04,
            // 0.00102, 4.08).
            scaleXyz.X = Math.Max(0.001f, scaleXyz.X) * 1.02f;
            scaleXyz.Y = Math.Max(0.001f, scaleXyz.Y) * 1.02f;
            scaleXyz.Z = Math.Max(0.001f, scaleXyz.Z) * 1.02f;

            // translate by bb :)
            Matrix worldMatrix =
                Matrix.Multiply(Matrix.Multiply(Matrix.Scaling(scaleXyz), Matrix.Translation(transXyz)), absNodeBase.RetrieveAbsoluteWorldMatrix(false));


            Matrix viewMatrix = absNodeBase.RetrieveAbsoluteViewMatrix(false);
            Matrix projectionMatrix = absNodeBase.RetrieveAbsoluteProjectionMatrix(false, device);


            // The world matrix applies the scale, then the translation, then the node's absolute
            // world matrix.
            selectionHighlightState.MtxMs2Ws = Matrix44.FromSlim(ref worldMatrix);

            // Both eyes' world-to-camera and camera-to-screen matrices come from the device state
            // so the overlay follows the current stereo views.
            selectionHighlightState.MtxWs2Cs0 = device.GfxState.MtxWs2Cs0;
            selectionHighlightState.MtxWs2Cs1 = device.GfxState.MtxWs2Cs1;
            selectionHighlightState.MtxCs2Ss0 = device.GfxState.MtxCs2Ss0;
            selectionHighlightState.MtxCs2Ss1 = device.GfxState.MtxCs2Ss1;

            selectionHighlightState.Set();

            selectionHighlightGeo.Draw(default(VertexFormat), -1);

            EngineApi.FlushStateCache(FlushFlags.Textures | FlushFlags.RenderStates | FlushFlags.State | FlushFlags.Constants | FlushFlags.PixelProperties);

            // A label is drawn only for a direct selection, only when enabled, and only when
            // exactly one link is directly selected.
            if (foundBB && withDescription && ShowSelectionDescription && DirectSelection.Length == 1)
                RenderSelectionDescription(device, absNodeBase, ref worldMatrix, absViewport);

            return foundBB;
        }

        private static void RenderSelectionDescription(VDevice device, AbsNodeBase absBase, ref Matrix w, IAbsViewport absViewport)
        {
            // No label is drawn while rendering into a render target.
            if (device.InRenderTarget)
                return;

            // Indices 0 and 1 hold per-eye data: world-view-projection from the box world matrix
            // and that eye's matrices.
            Matrix[] worldViewProjection = new Matrix[2];
            Vector3[] projScreenDesc = new Vector3[2];

            Matrix44 cs2ss = device.GfxState.MtxCs2Ss0;
            Matrix44 ws2cs = device.GfxState.MtxWs2Cs0;
            worldViewProjection[0] = Matrix.Multiply(w, Matrix44.Mul(ref cs2ss, ref ws2cs).ToSlim());
            cs2ss = device.GfxState.MtxCs2Ss1;
            ws2cs = device.GfxState.MtxWs2Cs1;
            worldViewProjection[1] = Matrix.Multiply(w, Matrix44.Mul(ref cs2ss, ref ws2cs).ToSlim());

            for (int i = 0; i < 2; i++)
            {
                // X starts at MaxValue and Y and Z at MinValue, so the corner loop keeps the
                // smallest X, the largest Y and the largest depth.
                projScreenDesc[i] = new Vector3(float.MaxValue, float.MinValue, float.MinValue);

                Rect vpRect = new Rect();
                EngineApi.GetViewport(ref vpRect);

                // These are the eight unit-cube corners, which w maps onto the enlarged box
                // corners.
                for (int j = 0; j < 8; j++)
                {
                    Vector3 edge;
                    switch (j)
                    {
                        case 0: edge = new Vector3(-0.5f, -0.5f, -0.5f); break;
                        case 1: edge = new Vector3(-0.5f, -0.5f, 0.5f); break;
                        case 2: edge = new Vector3(0.5f, -0.5f, -0.5f); break;
                        case 3: edge = new Vector3(0.5f, -0.5f, 0.5f); break;
                        case 4: edge = new Vector3(-0.5f, 0.5f, -0.5f); break;
                        case 5: edge = new Vector3(-0.5f, 0.5f, 0.5f); break;
                        case 6: edge = new Vector3(0.5f, 0.5f, -0.5f); break;
                        case 7: edge = new Vector3(0.5f, 0.5f, 0.5f); break;
                        default: edge = new Vector3(); break;
                    }

                    Vector3 projEdge = Vector3.Project(edge, vpRect.x0, vpRect.y0, vpRect.SizeX, vpRect.SizeY, 0.0f, 1.0f, worldViewProjection[i]);

                    projScreenDesc[i].X = Math.Min(projScreenDesc[i].X, projEdge.X);
                    projScreenDesc[i].Y = Math.Max(projScreenDesc[i].Y, projEdge.Y);
                    projScreenDesc[i].Z = Math.Max(projScreenDesc[i].Z, projEdge.Z);
                }

                // If the deepest corner falls outside the 0..1 depth range passed to Project for
                // either eye, the method returns and neither eye gets a label.
                if (projScreenDesc[i].Z < 0.0f || projScreenDesc[i].Z > 1.0f)
                    return;

                Viewport vp = device.RenderSetupBaseViewport;

                // Adds the offset of the render rect's origin relative to the machine rect's
                // origin.
                projScreenDesc[i].X += (absViewport.Layoutengine.renderRect.x0 - absViewport.Layoutengine.machineRect.x0);
                projScreenDesc[i].Y += (absViewport.Layoutengine.renderRect.y0 - absViewport.Layoutengine.machineRect.y0);

                // Keeps the label at least 10 from the left and top and at least 50 from the right
                // and 30 from the bottom. Example: viewport X 0 and Width 800 with anchor X 790
                // give 790+50 > 800, so X becomes 750. The right and bottom clamps run last and
                // win.
                if (projScreenDesc[i].X < 10)
                    projScreenDesc[i].X = 10;

                if (projScreenDesc[i].X + 50 > vp.X + vp.Width)
                    projScreenDesc[i].X = vp.X + vp.Width - 50;

                if (projScreenDesc[i].Y < 10)
                    projScreenDesc[i].Y = 10;

                if (projScreenDesc[i].Y + 30 > vp.Y + vp.Height)
                    projScreenDesc[i].Y = vp.Y + vp.Height - 30;
            }

            // Positions are truncated toward zero to whole pixels.
            int left0 = (int)projScreenDesc[0].X;
            int top0 = (int)projScreenDesc[0].Y;
            int left1 = (int)projScreenDesc[1].X;
            int top1 = (int)projScreenDesc[1].Y;

            if (absBase.Linkable.Name == null || absBase.Linkable.Name.Length == 0)
            {
                // A black copy offset by one pixel is drawn first as a shadow, then the orange
                // text on top. The label is the StaticName (the tool box's name) alone when Name is null or empty.
                device.DrawTextStereo(string.Format("{0}", absBase.Linkable.StaticName), left0 + 1, top0 + 6, left1 + 1, top1 + 6, System.Drawing.Color.Black.ToArgb());
                device.DrawTextStereo(string.Format("{0}", absBase.Linkable.StaticName), left0, top0 + 5, left1, top1 + 5, System.Drawing.Color.Orange.ToArgb());
            }
            else
            {
                // With a name set, the label reads StaticName followed by Name in parentheses and
                // keeps the same shadow and offsets.
                device.DrawTextStereo(string.Format("{0} ({1})", absBase.Linkable.StaticName, absBase.Linkable.Name), left0 + 1, top0 + 6, left1 + 1, top1 + 6, System.Drawing.Color.Black.ToArgb());
                device.DrawTextStereo(string.Format("{0} ({1})", absBase.Linkable.StaticName, absBase.Linkable.Name), left0, top0 + 5, left1, top1 + 5, System.Drawing.Color.Orange.ToArgb());
            }
        }

        unsafe void CreateGeometry(VDevice device)
        {
            // Each cube corner gets four vertices: the corner itself plus one point per axis moved
            // 0.15 toward the centre. Each corner also gets three lines of two indices each.
            const int vertexCount = 8 * 4;
            const int indexLineCount = 8 * 3;

            GeometryPara para = new GeometryPara();
            para.UpdatePattern = BufferUpdatePattern.Static;
            para.Topology = Topology.LineList;
            para.VertexFormat = VertexFormat.Position;
            para.IndexFormat = IndexFormat._16bit;
            para.VertexCount = vertexCount;
            para.IndexCount = indexLineCount * 2;
            CustomVertex.PositionOnly* vertex = null;
            ushort* index = null;

            selectionHighlightGeo = EngineApi.CreateGeometry();
            selectionHighlightGeo.BeginLoad(ref para, (void**)&vertex, (void**)&index);

            // x varies fastest, then y, then z, and each corner writes vertices 4·corner to
            // 4·corner+3. Example: corner (-1,-1,-1) gives vertex 0 at (-0.5,-0.5,-0.5) and vertex
            // 1 at (-0.35,-0.5,-0.5).
            int vertexNr = 0;
            for (int k = -1; k <= 1; k += 2)
                for (int j = -1; j <= 1; j += 2)
                    for (int i = -1; i <= 1; i += 2)
                    {
                        vertex[vertexNr] = new CustomVertex.PositionOnly(i * 0.5f, j * 0.5f, k * 0.5f);
                        vertex[vertexNr + 1] = new CustomVertex.PositionOnly(i * 0.35f, j * 0.5f, k * 0.5f);
                        vertex[vertexNr + 2] = new CustomVertex.PositionOnly(i * 0.5f, j * 0.35f, k * 0.5f);
                        vertex[vertexNr + 3] = new CustomVertex.PositionOnly(i * 0.5f, j * 0.5f, k * 0.35f);
                        vertexNr += 4;
                    }

            // Lines join 4i to 4i+1, 4i+2 and 4i+3, so after scaling each tick covers 15% of the
            // box along its axis. The highest index, 31, fits 16 bits.
            for (int i = 0; i < 8; i++)
            {
                index[6 * i] = (ushort)(4 * i + 0);
                index[6 * i + 1] = (ushort)(4 * i + 1);
                index[6 * i + 2] = (ushort)(4 * i + 0);
                index[6 * i + 3] = (ushort)(4 * i + 2);
                index[6 * i + 4] = (ushort)(4 * i + 0);
                index[6 * i + 5] = (ushort)(4 * i + 3);
            }

            selectionHighlightGeo.EndLoad();

            // The state exists only after the first geometry build, which is why ReleaseGeometry
            // null-checks it.
            selectionHighlightState = new GfxState();

            selectionHighlightState.CullMode = CullMode.Front;
            selectionHighlightState.LightingModel = LightingModel.NoLighting;
            selectionHighlightState.ShaderControl = ShaderControlMode.AutonomousVertex;

            selectionHighlightState.LightEnable = false;
            selectionHighlightState.BlendEnable = false;
            // LessEqual depth testing hides brackets behind nearer geometry, and depth writes are
            // left on.
            selectionHighlightState.DepthTestEnable = true;
            selectionHighlightState.DepthWriteEnable = true;
            selectionHighlightState.DepthTestFunc = CompareFunc.LessEqual;
            selectionHighlightState.MtrlBase = Engine.Vector3.MakeColor(0xFFA500);

            selectionHighlightState.ReplayFilterValue = ReplayFilter.HighlightHint;
            selectionHighlightState.ReplayFilterMask = ReplayFilter.HighlightHint;
        }

        public void ReleaseGeometry()
        {
            selectionHighlightGeo.Destroy();
            if (selectionHighlightState != null)
                selectionHighlightState.Destroy();
        }
    }
}
