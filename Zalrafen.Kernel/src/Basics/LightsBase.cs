/*
 * Builds the shared base for scene lights. It turns editable colour, gain and axis settings into
 * engine light parameters every frame, keeps an optional static shadow-map render target, and can
 * draw a line gizmo in the editor. The nested RG generator fills a line-list vertex and index
 * buffer for an area, omni or spot shape sized by a ParameterSet, and ValidateComponent2 requests
 * it through the resource manager. The nested ABS node does the per-frame work: Setup derives
 * world position, direction, range and intensity, records shadow passes and pushes the light to
 * the device at state_index, and Restore puts back the unscaled intensity. PgShadowMap and its
 * render-once subgroup hold versioned, serialized shadow settings, and the shadow handle is
 * created lazily on first access and released on dispose or runlevel exit.
 */
using System;
using System.Drawing;
using System.IO;
using System.Linq;
using System.Runtime.Serialization;
using SlimDX;
using Zalrafen.Kernel;
using Zalrafen.Kernel.CModel;
using Zalrafen.Kernel.Engine;
using Zalrafen.Kernel.Gfx;
using Zalrafen.Kernel.IO;
using Zalrafen.Kernel.Sys;
using DefaultValueAttribute = System.ComponentModel.DefaultValueAttribute;
using LocalizableAttribute = System.ComponentModel.LocalizableAttribute;
using Matrix = SlimDX.Matrix;
using Vector3 = SlimDX.Vector3;
using MetaData = Zalrafen.Kernel.MetaData;

namespace Zalrafen.Basics
{
    [MetaData]
    [CustomVerbs("Zalrafen.Designer.Wizards.LightCV, Zalrafen.Designer", typeof(ICustomVerbs))]
    public abstract class LightsBase : VSingleLinkable, IRunlevel, IDoNotOptimize
    {
        #region Inner Classes

        /// <summary>
        /// Resource key for one gizmo shape. It carries the light type and the radius and range
        /// that size the lines. The constructor fixes the vertex and line counts that RG's fill
        /// methods must write exactly, so the counts and the fill code have to change together.
        /// </summary>
        public struct ParameterSet : IResourcePSName
        {
            /// <summary>
            /// Segment count of every circle in the omni and spot gizmos. It feeds both the counts
            /// below and the loops in FillVertexBuffer and FillIndexBuffer.
            /// </summary>
            public const ushort circleTess = 48;

            public LightType LightType;
            public float Radius;
            public float Range;
            /// <summary>
            /// Vertex count sized for the chosen type. RG passes it to the vertex buffer as is, and
            /// passes NumLines times two as the index count, because each line takes two 16-bit
            /// indices.
            /// </summary>
            public readonly int NumVerts;
            public readonly int NumLines;

            public ParameterSet(LightType lightType, float radius = 0f, float range = 0f)
            {
                LightType = lightType;
                Radius = radius;
                Range = range;

                // Only Area, Omni and Spot have a gizmo shape. Any other type throws here, before
                // any buffer is requested.
                switch (lightType)
                {
                    case LightType.Area:
                        // Four arrows of four vertices each: a tail, a tip and two barb points,
                        // giving 16 vertices. Each arrow has a shaft and two barbs, so there are 4
                        // * 3 = 12 lines.
                        NumVerts = 1 * 4 * 4;
                        NumLines = 4 * 3;
                        break;
                    case LightType.Omni:
                        // Three circles of 48 vertices plus 6 axis end points gives 150 vertices.
                        // There are 144 circle segments plus 3 axis lines, so 147 lines and 294
                        // indices, which fits the 16-bit index format.
                        NumVerts = 3 * circleTess + 6;
                        NumLines = 3 * circleTess + 3;
                        break;
                    case LightType.Spot:
                        // One 48-vertex base circle plus 4 apex-to-rim pairs gives 56 vertices.
                        // The 48 rim segments plus 4 side lines give 52 lines.
                        NumVerts = circleTess + 8;
                        NumLines = circleTess + 4;
                        break;
                    default:
                        throw new NotImplementedException();
                }
            }

            [Localizable(false)]
            public override string ToString()
            {
                return "PS Light".FormatWith();
            }

            #region IResourcePSName Members

            [Localizable(false)]
            public string GetResourcePSName()
            {
                return "Light".FormatWith();
            }

            #endregion
        }


        /// <summary>
        /// Stateless generator for the gizmo line geometry. The single shared instance is passed to
        /// GetResource, and the private constructor keeps other instances from being made.
        /// </summary>
        public class RG : IResourceGenerator
        {
            public static readonly RG SINGLETON = new RG();

            private RG() { }

            #region IResourceGenerator Members

            /// <summary>
            /// Maps the geometry buffers, writes the shape for the given ParameterSet and returns
            /// the line resource. When the resource manager hands back an earlier VResLines as
            /// reuse, that object is refilled instead of a new one being allocated.
            /// </summary>
            public VResource GenerateResource(IVComponent creator, VResourceManager manager, VResource reuse, ValueType parameterSet, VDevice device)
            {
                ParameterSet _params = (ParameterSet)parameterSet;

                // Any reuse object that is not a VResLines is ignored, and a fresh line resource
                // is built on the device.
                var resLine = reuse is VResLines ? reuse as VResLines : new VResLines(manager, device);
                GeometryHandle geo = resLine.GetGeo();

                GeometryPara geometryPara = default(GeometryPara);
                geometryPara.UpdatePattern = BufferUpdatePattern.CpuToGpu;
                geometryPara.Topology = Topology.LineList;
                geometryPara.VertexFormat = VertexFormat.VertexPC;
                geometryPara.IndexFormat = IndexFormat._16;

                geometryPara.VertexCount = _params.NumVerts;
                // A line list uses two indices per line. For an omni light: 147 lines → 294
                // indices.
                geometryPara.IndexCount = _params.NumLines * 2;
                geometryPara.SubsetCount = 1;

                unsafe
                {
                    VertexPC* vb;
                    ushort* ib;
                    GeometrySubset* s;

                    // BeginLoad hands back writable pointers to the vertex, index and subset
                    // storage. The fills below write exactly NumVerts vertices and NumLines*2
                    // indices, so those counts must match what the fill code emits.
                    geo.BeginLoad(ref geometryPara, (void**)&vb, (void**)&ib, &s);

                    try
                    {
                        FillVertexBuffer(vb, _params);
                        FillIndexBuffer(ib, _params);

                        // build subset
                        s->IndexFirst = 0;
                        // One subset spans the whole buffer: every index from 0 and every vertex
                        // from 0, so the line list is drawn with a single call.
                        s->IndexCount = geometryPara.IndexCount;
                        s->VertexFirst = 0;
                        s->VertexCount = geometryPara.VertexCount;
                    }
                    catch
                    {
                        geo.CancelLoad();
                    }

                    geo.EndLoad();

                    return resLine;
                }
            }

            /// <summary>
            /// The geometry lives in the managed pool, which the resource manager uses when it
            /// places this resource.
            /// </summary>
            public MemoryPools ResourceMemoryPool { get { return MemoryPools.Managed; } }

            public Zalrafen.Kernel.Tools.PerfMon.Token PerformanceToken { get { return VResourceManager.VResGeometryToken; } }

            #endregion

            /// <summary>
            /// Writes the gizmo vertices for the light type, all in white. The area and spot
            /// branches advance vertexInd in order. The omni branch writes to fixed offsets
            /// instead: three circles of circleTess vertices, then six axis ends.
            /// </summary>
            private static unsafe void FillVertexBuffer(VertexPC* verts, ParameterSet paramSet)
            {
                int vertexInd = 0;
                const uint white = 0xffffffff;

                switch (paramSet.LightType)
                {
                    case LightType.Area:
                        {


                            // The area gizmo has a fixed size. Arrows run along Z from -mul to
                            // +mul (-1.5 to 1.5). The barb points sit dist (0.5) back from the
                            // tip, at z = 1.0, and spread ±innerSize (0.3) sideways. It ignores
                            // Radius and Range.
                            var mul = 1.5f;
                            var size = 0.75f;
                            var squish = size;
                            var dist = 0.5f;
                            var innerSize = 0.3f;
                            var innerSquish = innerSize;


                            // The first two arrows are offset by ±0.75 on Y and their barbs spread
                            // on X. The next two are offset by ±0.75 on X and their barbs spread
                            // on Y. Each group is written as tail, tip, barb, barb, which is the
                            // order FillIndexBuffer expects.
                            verts[vertexInd++].Set(0, squish, -mul, white);
                            verts[vertexInd++].Set(0, squish, mul, white);
                            verts[vertexInd++].Set(-innerSquish, squish, mul - dist, white);
                            verts[vertexInd++].Set(innerSquish, squish, mul - dist, white);

                            verts[vertexInd++].Set(0, -squish, -mul, white);
                            verts[vertexInd++].Set(0, -squish, mul, white);
                            verts[vertexInd++].Set(-innerSquish, -squish, mul - dist, white);
                            verts[vertexInd++].Set(innerSquish, -squish, mul - dist, white);

                            squish = size;
                            innerSquish = innerSize;

                            verts[vertexInd++].Set(squish, 0, -mul, white);
                            verts[vertexInd++].Set(squish, 0, mul, white);
                            verts[vertexInd++].Set(squish, innerSquish, mul - dist, white);
                            verts[vertexInd++].Set(squish, -innerSquish, mul - dist, white);

                            verts[vertexInd++].Set(-squish, 0, -mul, white);
                            verts[vertexInd++].Set(-squish, 0, mul, white);
                            verts[vertexInd++].Set(-squish, innerSquish, mul - dist, white);
                            verts[vertexInd++].Set(-squish, -innerSquish, mul - dist, white);

                        }
                        break;
                    case LightType.Omni:
                        // Start offsets of the three rings inside the vertex buffer: 0, 48 and 96.
                        // The axis ends follow at 144.
                        int circle1Start = 0;
                        int circle2Start = circle1Start + ParameterSet.circleTess;
                        int circle3Start = circle2Start + ParameterSet.circleTess;

                        // The step angle between ring vertices. With 48 segments it is 2π/48, or
                        // 7.5 degrees.
                        const float anglePerCorner = (float)(2 * Math.PI / ParameterSet.circleTess);
                        // spheres                   
                        for (int i = 0; i < ParameterSet.circleTess; i++)
                        {
                            var x = (float)Math.Sin(anglePerCorner * i) * paramSet.Radius;
                            var y = (float)Math.Cos(anglePerCorner * i) * paramSet.Radius;

                            // The same sin/cos pair is placed into three planes: XZ, YZ and XY.
                            // This draws a wireframe sphere of the given Radius around the light.
                            verts[circle1Start + i].Set(x, 0, y, white);
                            verts[circle2Start + i].Set(0, y, x, white);
                            verts[circle3Start + i].Set(x, y, 0, white);
                        }

                        // axes
                        var axesStart = circle3Start + ParameterSet.circleTess;

                        // Three axis lines, each running from -Radius to +Radius through the
                        // origin. They fill vertices 144 to 149 in pairs.
                        verts[axesStart].Set(-paramSet.Radius, 0, 0, white);
                        verts[axesStart + 1].Set(paramSet.Radius, 0, 0, white);

                        verts[axesStart + 2].Set(0, -paramSet.Radius, 0, white);
                        verts[axesStart + 3].Set(0, paramSet.Radius, 0, white);

                        verts[axesStart + 4].Set(0, 0, -paramSet.Radius, white);
                        verts[axesStart + 5].Set(0, 0, paramSet.Radius, white);
                        break;
                    case LightType.Spot:                        
                        {
                            // Spotlight
                            float exactRange = paramSet.Range;
                            // The rim radius is Radius times the tangent of half a degree times
                            // the range. For Radius 30 and Range 10: 30 * 0.0087269 * 10 ≈ 2.62.
                            // The base circle is drawn at z = range.
                            var leftWidth = (float)(paramSet.Radius * Math.Tan(Math.PI / 360) * exactRange);
                            const float anglePerCircleCorner = (float)(2 * Math.PI / ParameterSet.circleTess);

                            for (int i = 0; i < ParameterSet.circleTess; i++)
                            {
                                // Rim vertices 0 to 47 lie on a circle in the plane z =
                                // exactRange, centred on the Z axis.
                                verts[vertexInd++].Set((float)Math.Sin(anglePerCircleCorner * i) * leftWidth, (float)Math.Cos(anglePerCircleCorner * i) * leftWidth, exactRange, white);
                            }

                            // Four apex-to-rim pairs, vertices 48 to 55. Each joins the origin to
                            // the top, bottom, right and left points of the rim, outlining the
                            // cone.
                            verts[vertexInd++].Set(0, 0, 0, white);
                            verts[vertexInd++].Set(0, leftWidth, exactRange, white);

                            verts[vertexInd++].Set(0, 0, 0, white);
                            verts[vertexInd++].Set(0, -leftWidth, exactRange, white);

                            verts[vertexInd++].Set(0, 0, 0, white);
                            verts[vertexInd++].Set(leftWidth, 0, exactRange, white);

                            verts[vertexInd++].Set(0, 0, 0, white);
                            verts[vertexInd++].Set(-leftWidth, 0, exactRange, white);
                        }

                        break;
                    default:
                        throw new NotImplementedException();
                }
            }

            /// <summary>
            /// Writes line-list indices that match the vertex layout written by FillVertexBuffer.
            /// Every pair of indices is one segment. Any other light type throws.
            /// </summary>
            private static unsafe void FillIndexBuffer(ushort* indices, ParameterSet paramSet)
            {
                switch (paramSet.LightType)
                {
                    case LightType.Area:
                        // For arrow group ind, the vertices are 4·ind (tail), 4·ind+1 (tip) and
                        // 4·ind+2/+3 (barbs). The three pairs draw the shaft tail→tip, then
                        // tip→barb for each barb. For ind = 1 that gives 4-5, 6-5, 7-5.
                        for (int ind = 0; ind < 4; ind++)
                        {
                            *indices++ = (ushort)(4 * ind);
                            *indices++ = (ushort)(4 * ind + 1);
                            *indices++ = (ushort)(4 * ind + 2);

                            *indices++ = (ushort)(4 * ind + 1);
                            *indices++ = (ushort)(4 * ind + 3);
                            *indices++ = (ushort)(4 * ind + 1);
                        }
                        break;
                    case LightType.Omni:
                        // Each ring is closed by starting from its last vertex. The first segment
                        // joins the last vertex back to the first, then the loop walks forward.
                        // That gives 48 segments per ring and 96 indices.
                        for (int circleIndex = 0; circleIndex < 3; circleIndex++)
                        {
                            // For ring 1: lastVert = 48 + 47 = 95 and currVert = 48. The ring's
                            // segments are 95-48, 48-49, …, 94-95.
                            ushort lastVert = (ushort)(circleIndex * ParameterSet.circleTess + ParameterSet.circleTess - 1);
                            ushort currVert = (ushort)(circleIndex * ParameterSet.circleTess);

                            for (int i = 0; i < ParameterSet.circleTess; i++)
                            {
                                *indices++ = lastVert;
                                *indices++ = currVert;
                                lastVert = currVert;
                                currVert++;
                            }
                        }

                        // The axis vertices start at 144. Indices 144 to 149 in order pair up as
                        // the X, Y and Z axis lines.
                        ushort axisStart = (ushort)(3 * ParameterSet.circleTess);

                        for (int i = 0; i < 6; i++)
                        {
                            *indices++ = (ushort)(axisStart + i);
                        }
                        break;
                    case LightType.Spot:
                        {
                            // The spot rim is closed the same way, with 47-0 first. The indices 48
                            // to 55 that follow pair up into the four apex-to-rim lines.
                            int last = ParameterSet.circleTess - 1;
                            int curr = 0;
                            for (int i = 0; i < ParameterSet.circleTess; i++)
                            {
                                *indices++ = (ushort)last;
                                *indices++ = (ushort)curr;
                                last = curr;
                                curr++;
                            }

                            for (int i = 0; i < 8; i++)
                            {
                                *indices++ = (ushort)(i + ParameterSet.circleTess);
                            }
                        }
                        break;
                    default:
                        throw new NotImplementedException();
                }
            }
        }

        /// <summary>
        /// Per-frame render node of the light. It reads the owning LightsBase's fields, computes
        /// world-space light parameters, runs the static shadow pass and hands the result to the
        /// device. It also exposes the world matrix through IAbsWorld.
        /// </summary>
        protected class ABS : AbsNode, IAbsWorld
        {
            private LightsBase light;
            /// <summary>
            /// Intensity as read before Setup applies HDR scale compensation. Restore writes it
            /// back so that the scaling does not build up across frames.
            /// </summary>
            private float intensity = default(float);
            /// <summary>
            /// Render-target texture for the static shadow map. UpdateShadowTexture creates or
            /// recreates it and disposes of it when the shadow is not static.
            /// </summary>
            private VResTexture ShadowTex = null;
            private V5TextureState TexState;
            private VSamplerState TexSampler;
            /// <summary>
            /// Replay descriptor that is reused every frame for the shadow pass. It is created once
            /// on the first static-shadow update and its flags, matrices and texture are refreshed
            /// each frame.
            /// </summary>
            private RecordingReplay RecReplay;
            private bool restoreTex = false;

            public ABS(LightsBase light)
                : base(light)
            {
                this.light = light;
            }

            /// <summary>
            /// Guards the one-time creation of TexState, TexSampler and RecReplay in
            /// UpdateShadowTexture.
            /// </summary>
            bool FirstTimeInit = true;
            /// <summary>
            /// Set while no shadow object exists and cleared after the first Setup that renders a
            /// static shadow. It lets an auto-refresh render-once shadow draw once before waiting
            /// for triggers.
            /// </summary>
            private bool needRenderOnce = true;

            #region IAbsWorld Members

            Matrix IAbsWorld.WorldMatrix { get { return World.WorldMatrix; } }
            public GeoSystem GetGeoSystem { get { return World.GetGeoSystem; } }


            void IAbsWorld.ApplyWorld(VDevice device)
            {
                World.ApplyWorld(device);
            }
            #endregion

            /// <summary>
            /// Reacts only when InvalidGroups contains the inactive-world group and the node is not
            /// manually blocked. In that case the world state is marked for recomputation.
            /// </summary>
            protected override void Validate2(VRenderer renderer, VDevice device, bool manualBlocked)
            {
                if (!manualBlocked && (InvalidGroups & AbsGroup.InactiveWorld) != 0)
                {
                    InvalidateWorld();
                }
            }

            /// <summary>
            /// Keeps ShadowTex in line with the light's shadow settings. A missing shadow object
            /// re-arms needRenderOnce and exits. A static shadow builds the replay state and
            /// creates or recreates the render target. Any other shadow type disposes of the
            /// texture.
            /// </summary>
            private void UpdateShadowTexture(ref LightPara l, VRenderer renderer, VDevice device)
            {
                if (l.ShadowObject.IsNull)
                {
                    needRenderOnce = true;
                    return;
                }

                ShadowPara shadow = l.ShadowObject.Get();

                if (shadow.Type == ShadowType.Static)
                {
                    // State creation happens only once per node. Its spot- and omni-specific
                    // choices come from the shadow's light type at that first call, so a later
                    // change of type does not rebuild them.
                    if (FirstTimeInit)
                    {
                        FirstTimeInit = false;
                        TexState = new V5TextureState(TexType.Dim2D);
                        TexSampler = new VSamplerState(VStructUsage.Custom);
                        TexSampler.AddressU = TexSampler.AddressV = TexAddress.Clamp;
                        TexSampler.MinFilter = VTextureFilterMin.Point;
                        TexSampler.MagFilter = VTextureFilterMag.Point;
                        TexSampler.MipFilter = VTextureFilterMip.None;
                        TexSampler.BorderColor = unchecked((int)0xffffffff);

                        TexState.t.AlphaTarget = TexTarget.Disable;
                        TexState.t.UvSource = TexUvSource.UV;
                        TexState.t.UvTransform = TexUvTransform.None;
                        TexState.t.ColorTarget = TexTarget.First;
                        TexState.t.ColorOp = TexOperation.Modulate;
                        TexState.t.ColorPrep = TexPreparation.ColorRgb;

                        if (shadow.LightType == LightType.Spot)
                        {
                            TexState.t.Extra = TexExtra.CordRemap;
                            TexState.Opacity = 10;
                        }
                        if (shadow.LightType == LightType.Omni)
                        {
                            TexState.t.UvSource = TexUvSource.NormalRemap;
                        }

                        RecReplay = new RecordingReplay();
                        RecReplay.Extra.Shader = ShaderVariant.None;
                        RecReplay.IppEngine = IntPtr.Zero;
                    }

                    // These fields are set again on every call, so the extra cube flags added
                    // below for some light types do not carry over to a later call.
                    RecReplay.Extra.State = StateVariant.Shadow;
                    RecReplay.Extra.Flags = (ExtraFlags.Vec2D | ExtraFlags.ShadowMap);
                    RecReplay.Filter = shadow.Filter | ReplayFilter.ShadowMap | ReplayFilter.ShadowMapMask;
                    RecReplay.Mode = RecordingReplayMode.RenderShadow;

                    // The replay mode is chosen from the light's own type, while the flags, format
                    // and texture kind below depend on the shadow's stored light type.
                    if (l.Type == LightType.Omni)
                        RecReplay.Mode = RecordingReplayMode.RenderShadowSpot;

                    // For any shadow light type other than Omni, the pass is flagged as a cube map
                    // and the cube texture format is chosen instead of the default half-float
                    // format.
                    PixelFormat pixelFormat = PixelFormat.R16G16B16A16F;
                    if (shadow.LightType != LightType.Omni)
                    {
                        RecReplay.Extra.Flags |= ExtraFlags.CubicMap;
                        RecReplay.Extra.State |= StateVariant.Cubemap;
                        pixelFormat = PixelFormat.A16B16G16R16F;
                    }

                    // TextureSize is a power-of-two exponent, matching the ResolutionEnum values.
                    // For example 11 → 1 << 11 = 2048 pixels per side.
                    int sizeXY = 1 << shadow.TextureSize;
                    // The texture is rebuilt when it is missing, no longer alive, or when its size
                    // or pixel format no longer matches, for example after the resolution setting
                    // changes from 2048 to 1024.
                    if(ShadowTex == null || !ShadowTex.IsAlive || ShadowTex.Texture.SizeX != sizeXY || ShadowTex.Texture.Info.Format != pixelFormat)
                    {
                        CreateTexturePara createTexPara = new CreateTexturePara();
                        createTexPara.SizeX = sizeXY;
                        createTexPara.SizeY = sizeXY;
                        createTexPara.Format = pixelFormat;
                        createTexPara.Mipmaps = 1;
                        createTexPara.Gamma = GammaEnum.Linear;
                        if (shadow.LightType == LightType.Omni)
                            createTexPara.Flags = CreateTextureFlag.RenderTarget | CreateTextureFlag.RenderTargetMipMapping;
                        else
                            createTexPara.Flags = CreateTextureFlag.RenderTarget | CreateTextureFlag.CubeTexture;
                        // The old ShadowTex is passed as the reuse candidate. The key combines the
                        // creation parameters and the light ID.
                        ShadowTex = (VResTexture)renderer.ResourceManager.GetResource(light, ShadowTex, CreateTextureRG.Singleton, new CreateTexturePS(createTexPara, light.ID), device);

                        // A freshly created texture is empty. An auto-refresh render-once shadow
                        // is therefore triggered again so that the new target gets drawn.
                        if (shadow.RenderOnce != 0 && shadow.RenderOnceAuto != 0)
                            l.ShadowObject.TriggerRenderOnce();
                    }
                }
                else
                {
                    // Non-static shadows do not use this render target, so it is released and set
                    // to null. Setup tests for null before recording any shadow pass.
                    if (ShadowTex != null)
                    {
                        ShadowTex.Dispose();
                        ShadowTex = null;
                    }
                }
            }

            /// <summary>
            /// Per-frame update. It saves the base intensity, updates the shadow target, builds
            /// wsMatrix from the world matrix and the optional local translation and rotation,
            /// derives direction, position and range per light type, records the shadow pass,
            /// uploads to device slot state_index and, in edit mode, draws the gizmo. It returns
            /// true.
            /// </summary>
            protected override bool Setup(VRenderer renderer, VDevice device, VRenderContext context)
            {
                Matrix wsMatrix = Matrix.Identity;

                // Works on l, taken from the owner's Light field. The parameters computed below
                // reach the device through Lights.Setup.
                LightPara l = light.Light;

                intensity = l.Intensity;

                // Create or destroy Shadow RT
                UpdateShadowTexture(ref l, renderer, device);


                // In SlimDX's row-vector convention, Multiply(local, wsMatrix) applies the local
                // matrix before the world matrix. With both present, the spot case below applies
                // rotation, then translation, then world.
                switch (l.Type)
                {
                    case LightType.Area:
                        if (light.applyAxis)
                            wsMatrix = World.WorldMatrix;
                        else
                            wsMatrix = MatrixEx.Identity;

                        // The area light uses only the rotation. Its position is not derived from
                        // the matrix here.
                        if (light.rotationFilled)
                            wsMatrix = Matrix.Multiply(light.rotation, wsMatrix);

                        // The world direction is the image of the local +Z point minus the image
                        // of the origin. This removes translation, so only rotation and scale
                        // remain before normalizing.
                        Vector3 wsDir = Vector3.TransformCoordinate(new Vector3(0f, 0f, 1f), wsMatrix);
                        var transformPoint = Vector3.TransformCoordinate(new Vector3(0, 0, 0), wsMatrix);
                        wsDir = wsDir - transformPoint;
                        // A degenerate matrix can map +Z and the origin to the same point.
                        // Normalizing a zero vector is then avoided and the direction falls back
                        // to +Z.
                        if (!wsDir.Equals(Vector3Ex.Empty))
                        {
                            wsDir.Normalize();
                            l.Direction = wsDir;
                        }
                        else
                            l.Direction.Set(0, 0, 1);
                        break;

                    case LightType.Omni:
                        if (light.applyAxis)
                            wsMatrix = World.WorldMatrix;
                        else
                            wsMatrix = MatrixEx.Identity;

                        // The omni light uses only the translation. Rotation does not affect a
                        // point light's position.
                        if (light.translationFilled)
                            wsMatrix = Matrix.Multiply(light.translation, wsMatrix);

                        Vector3 pos = Vector3.TransformCoordinate(Vector3Ex.Empty, wsMatrix);
                        l.Position = pos;

                        // The image of (1,1,1) minus the origin has length √3 times the uniform
                        // scale. For a uniform scale of 2: |(2,2,2)| = 3.464, and 3.464 / 1.732 =
                        // 2.
                        Vector3 vUnitScale = Vector3.TransformCoordinate(new Vector3(1, 1, 1), wsMatrix) - pos;
                        float scale = vUnitScale.Length() / 1.732050807f;

                        // Range grows linearly with the scale in both branches. With HDR,
                        // intensity is also multiplied by scale², e.g. scale 2 → range ×2,
                        // intensity ×4. Restore undoes the intensity change.
                        if (device.GfxState.HdrEnable)
                        {
                            l.Range = light.range * scale;
                            l.Intensity *= (scale * scale);
                        }
                        else
                        {
                            l.Range = light.range * scale;
                        }

                        break;

                    case LightType.Spot:
                        if (light.applyAxis)
                        {
                            wsMatrix = World.WorldMatrix;
                        }
                        else
                            wsMatrix = MatrixEx.Identity;

                        // The spot light composes both local matrices. It needs the position from
                        // the translation and the cone axis from the rotation.
                        if (light.translationFilled)
                            wsMatrix = Matrix.Multiply(light.translation, wsMatrix);

                        if (light.rotationFilled)
                            wsMatrix = Matrix.Multiply(light.rotation, wsMatrix);

                        // Same direction derivation as the area case. This time the origin's image
                        // is also kept as the light position.
                        Vector3 dir = Vector3.TransformCoordinate(Vector3Ex.Z, wsMatrix);
                        Vector3 posi = Vector3.TransformCoordinate(new Vector3(0, 0, 0), wsMatrix);

                        dir = dir - posi;
                        // Position and range are updated only for a non-degenerate matrix. With
                        // HDR, intensity is scaled by scaling² just as for omni lights.
                        if (!dir.Equals(Vector3Ex.Empty))
                        {
                            dir.Normalize();
                            l.Direction = dir;
                            l.Position = posi;

                            Vector3 one = Vector3.TransformCoordinate(new Vector3(1, 1, 1), wsMatrix) - posi;
                            float scaling = one.Length() / 1.732050807f;

                            if (device.GfxState.HdrEnable)
                            {
                                l.Range = light.range * scaling;
                                l.Intensity *= (scaling * scaling);
                            }
                            else
                            {
                                l.Range = light.range * scaling;
                            }

                        }
                        else
                        {
                            // With a collapsed matrix the spot points along +Z with zero range,
                            // and the position is left as it was.
                            l.Direction = Vector3Ex.Z;
                            l.Range = 0;
                        }


                        break;
                }

                // Shadow
                if (l.ShadowObject.IsValid)
                {
                    ShadowPara shadow = l.ShadowObject.Get();
                    shadow.Texture = TextureHandle.Null;

                    if (shadow.Type == ShadowType.Static && ShadowTex != null)
                    {
                        // don't create shadow for the first frame, maybe the texture is not rendered yet
                        bool skip = false;
                        // Traced cases with RenderOnce on: trigger 0, needRenderOnce true and auto
                        // refresh on → skip false, so it draws. On the next frame needRenderOnce
                        // is false → skip true until a trigger arrives. With RenderOnce 0 nothing
                        // is ever skipped.
                        if (shadow.RenderOnce != 0)
                            skip = ((shadow.RenderOnceTrigger == 0) && (!needRenderOnce || shadow.RenderOnceAuto == 0));
                        // The trigger is consumed every frame whether or not a pass is recorded,
                        // so one TriggerRenderOnce causes at most one redraw.
                        shadow.RenderOnceTrigger = 0;
                        needRenderOnce = false;

                        // Spot shadows use a perspective projection from the light. The view
                        // matrix is the inverse of wsMatrix, so light space is the light's local
                        // frame.
                        if (l.Type == LightType.Spot)
                        {
                            // The cone angle is clamped just below π so the half-angle tangent
                            // stays finite. For Phi = π/2: tan(π/4) = 1, so znear = 1.
                            float ang = Math.Min(Misc.Pi * 0.999f, l.Phi);
                            float znear = 1f / Misc.Tan(ang * 0.5f);

                            RecReplay.Extra.Shader = ShaderVariant.Shadow;
                            // The world-to-light-view matrix is the inverse of the light's world
                            // transform. The projection is passed range/1000 and range, e.g. 10
                            // and 10000 for a range of 10000.
                            RecReplay.Extra.OverrideWs2Cs = Matrix44A.FromSlim(ref wsMatrix).Invert();
                            RecReplay.Extra.OverrideCs2Ss = Matrix44.Projection(znear, 1f, light.range / 1000f, light.range);

                            Matrix44 viewMatrix = new Matrix44(ref RecReplay.Extra.OverrideWs2Cs);
                            // Ws2Ls is the projection multiplied by the view. The lighting pass
                            // uses it to map world points into shadow-map space.
                            shadow.Ws2Ls = Matrix44.Mul(ref RecReplay.Extra.OverrideCs2Ss, ref viewMatrix);

                            shadow.Texture = ShadowTex.Texture.Handle;

                            RecReplay.ClusterClock = renderer.ClusterFrameCounter;
                            RecReplay.Texture = ShadowTex.Texture.Handle;
                            // The depth render is recorded only outside render-point passes and
                            // only when not skipped. RecordShadow2 below still registers the
                            // shadow object on every frame.
                            if (!renderer.RenderPointActive)
                                if (!skip)
                                    EngineApi.RecordReplay2(ref RecReplay);

                            EngineApi.RecordShadow2(l.ShadowObject);
                        }

                        // The area light uses an orthographic-style setup. The view is the inverse
                        // of wsMatrix and the projection is the identity, so depth comes straight
                        // from light-space coordinates and is stored in Ws2LsDir.
                        if (l.Type == LightType.Area)
                        {
                            RecReplay.Extra.Shader = ShaderVariant.Shadow;
                            RecReplay.Extra.OverrideWs2Cs = Matrix44A.FromSlim(ref wsMatrix).Invert();
                            RecReplay.Extra.OverrideCs2Ss = Matrix44.Identity;

                            RecReplay.Extra.Shadow = l.ShadowObject;
                            shadow.Ws2LsDir = new Matrix44(ref RecReplay.Extra.OverrideWs2Cs);

                            shadow.Texture = ShadowTex.Texture.Handle;

                            RecReplay.ClusterClock = renderer.ClusterFrameCounter;
                            RecReplay.Texture = ShadowTex.Texture.Handle;
                            if (!renderer.RenderPointActive)
                                if (!skip)
                                    EngineApi.RecordReplay2(ref RecReplay);

                            EngineApi.RecordShadow2(l.ShadowObject);
                        }

                        // Omni shadows render into a map around the light. RecReplay.Matrix moves
                        // the world so that the light sits at the origin.
                        if (l.Type == LightType.Omni)
                        {
                            RecReplay.Extra.Shader = ShaderVariant.ShadowCube;
                            RecReplay.Matrix = Matrix44A.Identity;
                            RecReplay.Matrix.l.Set(-wsMatrix.M41, -wsMatrix.M42, -wsMatrix.M43);
                            RecReplay.Extra.OverrideWs2Cs = Matrix44A.Identity;
                            // Reciprocal of the range. It scales light-space distances so that a
                            // point exactly one range away lands at length 1.
                            float rangeInv = 1f / l.Range;

                            RecReplay.Extra.MirrorMatrix.i.x = rangeInv;

                            RecReplay.Extra.OverrideCs2Ss = Matrix44.Projection(1f, 1f, l.Range / 1000f, l.Range);
                            shadow.Ws2Ls = Matrix44.Identity;
                            // Ws2Ls scales by 1/range after moving the light to the origin. For a
                            // light at x = 5 with range 10, the world point x = 15 maps to (15 −
                            // 5) / 10 = 1.
                            shadow.Ws2Ls.l.Set(-wsMatrix.M41 * rangeInv, -wsMatrix.M42 * rangeInv, -wsMatrix.M43 * rangeInv, 1f);

                            float lamdbas = rangeInv;
                            shadow.Ws2Ls.i.x = lamdbas;
                            shadow.Ws2Ls.j.y = lamdbas;
                            shadow.Ws2Ls.k.z = lamdbas;

                            shadow.Texture = ShadowTex.Texture.Handle;

                            RecReplay.ClusterClock = renderer.ClusterFrameCounter;
                            RecReplay.Texture = ShadowTex.Texture.Handle;
                            if (!renderer.RenderPointActive)
                                if (!skip)
                                    EngineApi.RecordReplay2(ref RecReplay);

                            EngineApi.RecordShadow2(l.ShadowObject);
                        }
                    }

                    // Changes to the local shadow copy, such as the texture, matrices and the
                    // cleared trigger, take effect only through this write-back.
                    l.ShadowObject.Set(ref shadow);
                }

                // Transfer to Device (new V5 Light Parameters)
                device.VRS.Lights.Setup(this.light.state_index, l);

                // Only in editor modes that show non-drawables does this draw the gizmo. It uses
                // an unlit additive state and the camera matrices currently set on the device.
                if (renderer.InRendererEditModeFlags.HasFlag(VRendererEditModeFlags.ShowNonDrawables))
                {
                    device.VRS.Apply();

                    // The gizmo transform is rebuilt with the same translation-then-rotation order
                    // as the spot case. It reads the ApplyAxis property instead of the cached
                    // applyAxis field.
                    Matrix tmp = !light.ApplyAxis ? SlimDX.Matrix.Identity : World.WorldMatrix;
                    if (light.translationFilled)
                        tmp = Matrix.Multiply(light.translation, tmp);
                    // merge transform
                    if (light.rotationFilled)
                        tmp = Matrix.Multiply(light.rotation, tmp);

                    // assign
                    light._gfxState.SetMs2Ws(ref tmp);
                    // The gizmo shares the camera matrices of the current device state, so it
                    // lines up with the rendered scene.
                    light._gfxState.MtxWs2Cs0 = device.GfxState.MtxWs2Cs0;
                    light._gfxState.MtxWs2Cs1 = device.GfxState.MtxWs2Cs1;
                    light._gfxState.MtxCs2Ss0 = device.GfxState.MtxCs2Ss0;
                    light._gfxState.MtxCs2Ss1 = device.GfxState.MtxCs2Ss1;
                    
                    light._gfxState.Set();

                    light._visualizationGeometry.Draw();
                }

                return true;
            }

            /// <summary>
            /// Runs after the node has rendered. It writes back the intensity captured at the start
            /// of Setup so that HDR scaling does not build up across frames.
            /// </summary>
            protected override void Restore(VRenderer renderer, VDevice device, VRenderContext context)
            {
                LightPara l = light.Light;
                l.Intensity = intensity;

                if (restoreTex)
                {
                    device.VRS.Texture.Restore();
                    restoreTex = false;
                }
            }
        }

        #endregion

        #region Light Parameters Shadow

        /// <summary>
        /// Abstract base for the choices in the shadow settings group. It adds no members and
        /// writes only a version tag, so subclasses can change their own layout independently.
        /// </summary>
        [MetaData]
        public abstract class PgShadowType : DeferrablePropertyGroup
        {
            #region Constructor
            public PgShadowType(IGroupProperty groupProperty, PropertyGroupPreset preset)
                : base(groupProperty, preset)
            {
            }
            #endregion

            #region Create Member
            protected override void CreateMembers()
            {
                base.CreateMembers();
            }
            #endregion

            #region Serialization
            /// <summary>
            /// Writes only version 1 on top of the base data. Deserialize must read the same
            /// version, and it does so right after the base.
            /// </summary>
            protected override void Serialize(ISerializer serializer, StreamingContext context)
            {
                base.Serialize(serializer, context);
                serializer.WriteVersion(1);
            }
            protected override void Deserialize(IDeserializer deserializer, StreamingContext context)
            {
                base.Deserialize(deserializer, context);
                deserializer.ReadVersion(1);
            }
            #endregion

            #region Methods

            /// <summary>
            /// Hook for subclasses to write their shadow settings into the light parameters. The
            /// base has no shadow and returns false.
            /// </summary>
            public virtual bool SetShadow(LightsBase light, ref LightPara lp)
            {
                return false;
            }

            #endregion
        }


        /// <summary>
        /// Shadow-map settings group. It holds resolution, biases, filter, tint and render mode as
        /// serialized properties. Most of them sit in group A, and the render mode is a nested
        /// property group.
        /// </summary>
        [MetaData]
        public class PgShadowMap : PgShadowType
        {
            #region Properties

            /// <summary>
            /// Sample counts shown in the editor. The stored values are 0, 1 and 2, not the sample
            /// counts themselves.
            /// </summary>
            [Flags]
            public enum FilterEnum
            {
                [GroupFlags(255, true, DisplayName = "1 Sample")]
                Samples1 = 0,
                [GroupFlags(255, true, DisplayName = "4 Samples")]
                Samples4 = 1,
                [GroupFlags(255, true, DisplayName = "8 Samples")]
                Samples8 = 2,
            }

            /// <summary>
            /// Each value is the base-2 exponent of the side length: _2048 = 11 because 1 &lt;&lt;
            /// 11 = 2048. This matches the shift used when UpdateShadowTexture sizes the render
            /// target.
            /// </summary>
            public enum ResolutionEnum
            {
                [DisplayName("32")]
                _32 = 5,
                [DisplayName("64")]
                _64 = 6,
                [DisplayName("128")]
                _128 = 7,
                [DisplayName("256")]
                _256 = 8,
                [DisplayName("512")]
                _512 = 9,
                [DisplayName("1024")]
                _1024 = 10,
                [DisplayName("2048")]
                _2048 = 11,
                [DisplayName("4096")]
                _4096 = 12,
                [DisplayName("8192")]
                _8192 = 13,
                [DisplayName("16384")]
                _16384 = 14,
            }

            /// <summary>
            /// Stored as an int with three states: Off = 0, A = 1 and B = 2. The default is A.
            /// </summary>
            public enum SelectEnum
            {
                Off = 0,
                A = 1,
                B = 2
            }

            /// <summary>
            /// Tint mode stored as an int: Off, Full or Attenuated. It defaults to Off, and
            /// TintColor is paired with it.
            /// </summary>
            public enum TintEnum
            {
                Off = 0,
                Full = 1,
                Attenuated = 2,
            }

            #endregion
            
            #region Members
            /// <summary>
            /// Backing stores for the public properties. Each is created in CreateMembers or
            /// replaced during Deserialize, and the read order there must match the write order in
            /// Serialize.
            /// </summary>
            protected VSingle _Amount;
            protected VInt32 _Resolution;
            protected VSingle _DepthBias;
            protected VSingle _SlopeBias;
            protected VInt32 _Select;
            protected VInt32 _Filter;
            protected VSingle _AntiAliasScale;
            protected VSingle _FilterScale;

            protected VInt32 _TintMode;
            protected VColor _TintColor;
            #endregion


            #region StaticName, DisplayName
            /// <summary>
            /// The static name comes from the generated metadata. The display name is empty.
            /// </summary>
            public override string StaticName { get { return DN; } }
            public override string DisplayName { get { return ""; } }
            #endregion

            #region PropertyGroup Interface
            /// <summary>
            /// Stored on a 0 to 100 percent scale in steps of 1, with a default of 100, which is
            /// full shadow.
            /// </summary>
            [Sort(20, 2)]
            [VCategory("ShadowMap")]
            [Percentage]
            [MinMax(0f, 100f, 1f)]
            [DefaultValue(100f)]
            public float Amount { get { return _Amount.Value; } set { _Amount.SetValue(value); } }

            [Sort(21, 2)]
            [VCategory("ShadowMap")]
            [DefaultValue((int)ResolutionEnum._2048)]
            public ResolutionEnum Resolution { get { return (ResolutionEnum)_Resolution.Value; } set { _Resolution.SetValue((int)value); } }

            [Sort(22, 2)]
            [VCategory("ShadowMap")]
            [MinMax(0f, float.MaxValue, 0.0001f)]
            [DefaultValue(0.03f)]
            public float DepthBias { get { return _DepthBias.Value; } set { _DepthBias.SetValue(value); } }

            [Sort(23, 2)]
            [VCategory("ShadowMap")]
            [MinMax(0f, float.MaxValue, 0.0001f)]
            [DefaultValue(0.03f)]
            public float SlopeBias { get { return _SlopeBias.Value; } set { _SlopeBias.SetValue(value); } }

            [Sort(24, 2)]
            [VCategory("ShadowMap")]
            [DefaultValue(SelectEnum.A)]
            public SelectEnum Select { get { return (SelectEnum)_Select.Value; } set { _Select.SetValue((int)value); } }

            [Sort(30, 2)]
            [VCategory("ShadowFilter")]
            [DefaultValue((int)FilterEnum.Samples1)]
            public FilterEnum Filter { get { return (FilterEnum)_Filter.Value; } set { _Filter.SetValue((int)value); } }

            [Sort(31, 2)]
            [VCategory("ShadowFilter")]
            [MinMax(0f, float.MaxValue, 0.01f)]
            [DefaultValue(0f)]
            public float AntiAliasScale { get { return _AntiAliasScale.Value; } set { _AntiAliasScale.SetValue(value); } }

            [Sort(32, 2)]
            [VCategory("ShadowFilter")]
            [MinMax(0f, float.MaxValue, 0.01f)]
            [DefaultValue(1f)]
            public float FilterScale { get { return _FilterScale.Value; } set { _FilterScale.SetValue(value); } }


            [Sort(41, 2)]
            [VCategory("ShadowTint")]
            [DefaultValue((int)TintEnum.Off)]
            public TintEnum TintMode { get { return (TintEnum)_TintMode.Value; } set { _TintMode.SetValue((int)value); } }

            [Sort(41, 2)]
            [VCategory("ShadowTint")]
            [DefaultValue(typeof(Color), "#ffffffff")]
            public Color TintColor { get { return _TintColor.Value; } set { _TintColor.SetValue(value); } }

            /// <summary>
            /// Nested group that controls on-demand shadow rendering. AutoRefresh chooses the
            /// display name and is copied into autoRefresh on validation, and RenderNow exposes a
            /// button that triggers one render.
            /// </summary>
            [MetaData]
            public class PgRenderOnceShd : PropertyGroup
            {
                protected VBoolean _AutoRefresh;
                protected VGroupMethod _RenderNow;

                #region StaticName, DisplayName
                public override string StaticName { get { return DN; } }
                /// <summary>
                /// The shown label follows the current AutoRefresh value: the auto-refresh text
                /// when it is true, the on-demand text otherwise.
                /// </summary>
                public override string DisplayName { get { return AutoRefresh ? MetaData.PropertyGroups.PgRenderOnceShd_DN_AutoRefresh : MetaData.PropertyGroups.PgRenderOnceShd_DN_OnDemand; } }
                #endregion

                #region PropertyGroup Interface
                [VCategory("Layout")]
                [Sort(10, 0)]
                [DefaultValue(true)]
                public bool AutoRefresh { get { return _AutoRefresh.Value; } set { _AutoRefresh.SetValue(value); } }
                /// <summary>
                /// Plain copy of AutoRefresh that Validate refreshes whenever group B is invalid.
                /// </summary>
                public bool autoRefresh;

                /// <summary>
                /// Requests one shadow redraw for the owning light. It does nothing when the
                /// component is not a LightsBase or its shadow handle is not valid.
                /// </summary>
                internal void __RenderNow(object sender, EventArgs e)
                {
                    LightsBase light = Component as LightsBase;
                    if (light != null)
                    {
                        if (light.ShadowObject.IsValid)
                            light.ShadowObject.TriggerRenderOnce();
                    }
                }

                /// <summary>
                /// Dispatches only the RenderNow method, checked by reference against _RenderNow.
                /// Any other method is ignored.
                /// </summary>
                public override void InvokeMethod(VGroupMethod method, object sender, EventArgs e, IRenderItem renderItem, MethodCalledEventHandler MethodCalled)
                {
                    if(method == _RenderNow)
                    {
                        __RenderNow(sender, e);
                    }
                }
                #endregion

                #region Constructor
                public PgRenderOnceShd(IGroupProperty groupProperty, PropertyGroupPreset preset)
                    : base(groupProperty, preset)
                {
                }
                #endregion

                #region Create Member
                protected override void CreateMembers()
                {
                    base.CreateMembers();

                    // AutoRefresh belongs to group B, which is what Validate tests for. It
                    // defaults to true.
                    _AutoRefresh = new VBoolean(BGroup.B, Component, true);
                    _RenderNow = new VGroupMethod(this, "RenderNow", true, "*");
                }
                #endregion

                #region Serialization
                protected override void Serialize(ISerializer serializer, StreamingContext context)
                {
                    base.Serialize(serializer, context);
                    serializer.WriteVersion(1);

                    serializer.Write(_AutoRefresh);
                    serializer.Write(_RenderNow);
                }
                protected override void Deserialize(IDeserializer deserializer, StreamingContext context)
                {
                    base.Deserialize(deserializer, context);
                    deserializer.ReadVersion(1);

                    _AutoRefresh = (VBoolean)deserializer.ReadObject();
                    _RenderNow = (VGroupMethod)deserializer.ReadObject();
                }
                #endregion

                /// <summary>
                /// The masked test holds only when group B is set. Adding pg then marks this
                /// property group as changed for its owner.
                /// </summary>
                public override void Validate(VRenderer renderer, VDevice device, ref BGroup groups)
                {
                    if((groups & BGroup.B).HasFlag(BGroup.B))
                    {
                        autoRefresh = AutoRefresh;
                        groups |= BGroup.pg;
                    }
                }
            }


            /// <summary>
            /// Exposes the render-once subgroup as the single Always option. It cannot be bound.
            /// </summary>
            [VCategory("Rendering")]
            [Sort(51, 2)]
            [VBindable(VBindableSupport.None)]
            [PropertyGroupOption("Always", typeof(PgRenderOnceShd))]

            public PgRenderOnceShd RenderMode { get { return _RenderMode.Value; } set { _RenderMode.SetValue(value); } }
            protected VGroupProperty<PgRenderOnceShd> _RenderMode;
            #endregion

            #region Constructor
            public PgShadowMap(IGroupProperty groupProperty, PropertyGroupPreset preset)
                : base(groupProperty, preset)
            {

            }
            #endregion

            #region Create Member
            /// <summary>
            /// Creates every property with its default. These defaults must match the DefaultValue
            /// attributes and the fallback values used in Deserialize for older versions.
            /// </summary>
            protected override void CreateMembers()
            {
                base.CreateMembers();

                //Shadow
                _Resolution = new VInt32(BGroup.A, Component, (int)ResolutionEnum._2048) { Favored = true };
                _DepthBias = new VSingle(BGroup.A, Component, 0.03f) { Favored = true };
                _SlopeBias = new VSingle(BGroup.A, Component, 0.03f) { Favored = true };
                _Filter = new VInt32(BGroup.A, Component, (int)FilterEnum.Samples1) { Favored = true };
                _Select = new VInt32(BGroup.A, Component, (int)SelectEnum.A) { Favored = true };
                _AntiAliasScale = new VSingle(BGroup.A, Component, 0f) { Favored = true };
                _FilterScale = new VSingle(BGroup.A, Component, 1f) { Favored = true };
                _Amount = new VSingle(BGroup.A, Component, 100) { Favored = true };
                _TintMode = new VInt32(BGroup.A, Component, (int)TintEnum.Off) { Favored = true };
                _TintColor = new VColor(BGroup.A, Component, Color.White) { Favored = true };
                _RenderMode = new VGroupProperty<PgRenderOnceShd>(this, BGroup.A);                
            }
            #endregion

            #region Serialization
            /// <summary>
            /// Version 4 layout. Properties are written in this order, and Deserialize reads them
            /// back by position in the same order.
            /// </summary>
            protected override void Serialize(ISerializer serializer, StreamingContext context)
            {
                base.Serialize(serializer, context);
                serializer.WriteVersion(4);

                //Shadow
                serializer.Write(_Resolution);
                serializer.Write(_DepthBias);
                serializer.Write(_SlopeBias);
                serializer.Write(_Filter);
                serializer.Write(_Select);
                serializer.Write(_AntiAliasScale);
                serializer.Write(_FilterScale);
                serializer.Write(_Amount);
                serializer.Write(_TintMode);
                serializer.Write(_TintColor);
                serializer.Write(_RenderMode);
            }
            /// <summary>
            /// Reads any version up to 4 and fills in defaults for fields that older versions lack:
            /// FilterScale before version 2, TintMode and TintColor before version 3, and
            /// RenderMode before version 4.
            /// </summary>
            protected override void Deserialize(IDeserializer deserializer, StreamingContext context)
            {
                base.Deserialize(deserializer, context);
                int version = deserializer.ReadVersion(4);


                //Shadow
                _Resolution = (VInt32)deserializer.ReadObject();
                _DepthBias = (VSingle)deserializer.ReadObject();
                _SlopeBias = (VSingle)deserializer.ReadObject();
                _Filter = (VInt32)deserializer.ReadObject();
                _Select = (VInt32)deserializer.ReadObject();
                _AntiAliasScale = (VSingle)deserializer.ReadObject();
                // Version 1 data has no FilterScale entry. Amount follows AntiAliasScale directly,
                // so the branch must come before Amount is read.
                if (version >= 2)
                {
                    _FilterScale = (VSingle)deserializer.ReadObject();
                }
                else
                {
                    _FilterScale = new VSingle(BGroup.A, Component, 1f) { Favored = true };
                }
                _Amount = (VSingle)deserializer.ReadObject();
                if (version >= 3)
                {
                    _TintMode = (VInt32)deserializer.ReadObject();
                    _TintColor = (VColor)deserializer.ReadObject();
                }
                else
                {
                    _TintMode = new VInt32(BGroup.A, Component, (int)TintEnum.Off) { Favored = true };
                    _TintColor = new VColor(BGroup.A, Component, Color.White) { Favored = true };
                }
                if (version >= 4)
                {
                    _RenderMode = (VGroupProperty<PgRenderOnceShd>)deserializer.ReadObject();
                }
                else
                {
                    _RenderMode = new VGroupProperty<PgRenderOnceShd>(this, BGroup.A);
                }
            }
            #endregion

            /// <summary>
            /// Marks this group as changed on every validation, whatever groups came in.
            /// </summary>
            public override void Validate(VRenderer renderer, VDevice device, ref BGroup groups)
            {
                groups |= BGroup.pg;
            }
        }
        #endregion

        /// <summary>
        /// Single-precision π kept for subclasses.
        /// </summary>
        protected const float PI = 3.14159265f;
        /// <summary>
        /// Light parameters that SetupLightParams fills and ABS.Setup reads each frame. Deserialize
        /// resets it to a fresh value.
        /// </summary>
        protected LightPara Light = default(LightPara);
        protected VBoolean _ApplyAxis;
        protected VInt32 _Index;
        protected VSingle _Gain;
        protected VColor _Ambient;
        protected VColor _Diffuse;
        protected VColor _Specular;
        /// <summary>
        /// Device light slot. It is copied from _Index in ValidateComponent2 and used by Setup when
        /// uploading the light.
        /// </summary>
        protected VLightIndex state_index;
        /// <summary>
        /// Cached copy of ApplyAxis, set in SetupLightParams. When false, Setup ignores the world
        /// matrix and starts from identity.
        /// </summary>
        protected bool applyAxis = false;
        /// <summary>
        /// These flags tell Setup whether the rotation and translation matrices hold data. Each
        /// matrix is multiplied in only when its flag is true.
        /// </summary>
        protected bool rotationFilled = false;
        protected Matrix rotation = default(Matrix);
        protected bool translationFilled = false;
        protected Matrix translation = default(Matrix);
        protected float range = default(float); // Range is Radius of the Area Light as well.

        /// <summary>
        /// Unlit additive render state for the editor gizmo. ValidateComponent2 creates it lazily
        /// and Dispose destroys it.
        /// </summary>
        GfxState _gfxState;
        VResLines _visualizationGeometry;       
        /// <summary>
        /// Shape parameters for the gizmo geometry. They are passed to RG through GetResource in
        /// ValidateComponent2 and come from the default value unless set elsewhere.
        /// </summary>
        protected ParameterSet _visualizationParamSet;

        #region Implementation
        /// <summary>
        /// Creates the base properties with their defaults: slot 1, ambient dark grey (64,64,64),
        /// diffuse and specular white, gain 0 (intensity 2⁰ = 1), and axis applied.
        /// </summary>
        protected LightsBase(VSite site, string name)
            : base(site, name)
        {
            _Index = new VInt32(BGroup.A, this, 1);

            _Ambient = new VColor(BGroup.A, this, Color.FromArgb(255, 64, 64, 64));
            _Diffuse = new VColor(BGroup.A, this, Color.White);
            _Specular = new VColor(BGroup.A, this, Color.White);
            _Gain = new VSingle(BGroup.A, this, 0f);
            _Gain.Favored = true;
            _ApplyAxis = new VBoolean(BGroup.A, this, true);

            _Ambient.Favored = true;
            _Diffuse.Favored = true;
            _Specular.Favored = true;
        }

        /// <summary>
        /// Destroys the gizmo render state, releases the shadow handle, then lets the base dispose.
        /// </summary>
        protected override void Dispose(bool disposing)
        {
            if (_gfxState != null)
            {
                _gfxState.Destroy();
            }

            DisposeShadow();

            base.Dispose(disposing);
        }

        /// <summary>
        /// Changes to group A properties or the PG group are what make ValidateComponent2 refresh
        /// the slot and gizmo geometry.
        /// </summary>
        protected override BGroup InputGroups { get { return BGroup.A | BGroup.PG; } }

        [VBindable]
        [VCategory("Light")]
        [DefaultValue(true)]
        public bool ApplyAxis { get { return _ApplyAxis.Value; } set { _ApplyAxis.SetValue(value); } }

        [VBindable]
        [VCategory("Light")]
        [DefaultValue(VLightIndex.Next)]
        public VLightIndex Index { get { return (VLightIndex)_Index.Value; } set { _Index.SetValue((int)value); } }

        [VBindable]
        [VCategory("Light")]
        [DefaultValue(0.0f)]
        [MinMax(-16f, 16f, 0.01f)]
        public float Gain { get { return _Gain.Value; } set { _Gain.SetValue(value); } }

        [VCategory("Color")]
        [WithAlpha(false)]
        [DefaultValue(typeof(Color), "#ff404040")]
        public Color Ambient { get { return _Ambient.Value; } set { _Ambient.SetValue(value); } }

        [VCategory("Color")]
        [WithAlpha(false)]
        [DefaultValue(typeof(Color), "White")]
        public Color Diffuse { get { return _Diffuse.Value; } set { _Diffuse.SetValue(value); } }

        [VCategory("Color")]
        [WithAlpha(false)]
        [DefaultValue(typeof(Color), "White")]
        public Color Specular { get { return _Specular.Value; } set { _Specular.SetValue(value); } }


        /// <summary>
        /// Version 4 order: Index, Ambient, Diffuse, Specular, Gain, ApplyAxis. Deserialize reads
        /// by position, so the order must stay in step with it.
        /// </summary>
        protected override void Serialize(ISerializer serializer, StreamingContext context)
        {
            base.Serialize(serializer, context);

            serializer.WriteVersion(4);

            serializer.Write(_Index);
            serializer.Write(_Ambient);
            serializer.Write(_Diffuse);
            serializer.Write(_Specular);
            serializer.Write(_Gain);
            serializer.Write(_ApplyAxis);
        }

        /// <summary>
        /// Reads versions up to 4. Gain is read from version 3 on and ApplyAxis from version 2 on.
        /// Missing fields get the constructor defaults, a gain of 0 and axis applied.
        /// </summary>
        protected override void Deserialize(IDeserializer deserializer, StreamingContext context)
        {
            base.Deserialize(deserializer, context);

            var vers = deserializer.ReadVersion(4);

            _Index = (VInt32)deserializer.ReadObject();
            _Ambient = (VColor)deserializer.ReadObject();
            _Diffuse = (VColor)deserializer.ReadObject();
            _Specular = (VColor)deserializer.ReadObject();
            if (vers >=3)
            {
                _Gain = (VSingle)deserializer.ReadObject();
            }
            else
            {
                _Gain = new VSingle(BGroup.A, this, 0f);
                _Gain.Favored = true;
            }

            // The runtime light parameters are reset after loading, so no values from before
            // deserialization carry over.
            Light = new LightPara();
            if (vers >= 2)
                _ApplyAxis = (VBoolean)deserializer.ReadObject();
            else
                _ApplyAxis = new VBoolean(BGroup.A, this, true);
        }

        /// <summary>
        /// On any change in groups A or PG, this refreshes the device slot, creates the gizmo state
        /// once, and fetches or refills the gizmo geometry. It passes the groups through unchanged.
        /// </summary>
        protected override BGroup ValidateComponent2(VRenderer renderer, VDevice device, BGroup groups)
        {
            if ((groups & (BGroup.A | BGroup.PG)) != 0)
            {
                state_index = (VLightIndex)_Index.Value;

                // The gizmo draws unlit, adds the vertex colour and only in the colour replay
                // pass. The state is built once and kept until Dispose.
                if (_gfxState == null)
                {
                    _gfxState = new GfxState()
                    {
                        LightEnable = false,
                        VertexColorMode = VertexColorMode.Add,
                        ReplayFilterValue = ReplayFilter.Color,
                        ReplayFilterMask = ReplayFilter.Color
                    };
                }

                // Passing the current geometry as the reuse object lets RG refill the existing
                // line buffer in place.
                _visualizationGeometry = (VResLines)renderer.ResourceManager.GetResource(this, _visualizationGeometry, RG.SINGLETON, _visualizationParamSet, device);
            }

            return groups;
        }

        #endregion


        /// <summary>
        /// Each light gets its own ABS node, which runs the per-frame Setup and Restore.
        /// </summary>
        protected override AbsNodeBase CreateAbsNode()
        {
            return new ABS(this);
        }


        /// <summary>
        /// Fills the shared Light field from the properties. Intensity is 2 raised to the gain:
        /// gain 3 → 8, gain −1 → 0.5, and the ±16 limits give 2⁻¹⁶ to 2¹⁶. It also caches
        /// ApplyAxis.
        /// </summary>
        protected virtual void SetupLightParams(VRenderer renderer, VDevice device, ref LightPara light)
        {
            Light.Intensity = Zalrafen.Kernel.Engine.Misc.Pow(2f, _Gain.Value);
            Light.Ambient = _Ambient.Value;
            Light.Diffuse = _Diffuse.Value;
            Light.Specular = _Specular.Value;
            applyAxis = _ApplyAxis.Value;
        }

        /// <summary>
        /// Lights always report a rendering reason to IDoNotOptimize.
        /// </summary>
        public OptimzationBanReason GetReason()
        {
            return OptimzationBanReason.Rendering;
        }

        #region Legacy Falloff

        /// <summary>
        /// Last state seen by Properties: 0 at start, 1 for a normal engine, 2 for a legacy falloff
        /// engine. Starting at 0 makes the first read call SwitchLegacyFalloff.
        /// </summary>
        int _showLegacyFalloff = 0;

        /// <summary>
        /// Each time the property list is read, this checks whether the light's 3D layer runs a
        /// legacy-falloff engine type. When that answer changes, it calls SwitchLegacyFalloff
        /// before returning the base descriptors.
        /// </summary>
        public override System.ComponentModel.PropertyDescriptorCollection Properties
        {
            get
            {
                var layer = Zalrafen.Kernel.Layers.LayerManager.GetLayerForComponent(this) as Zalrafen.Kernel.Layers.Layer3D;
                // The default is 1, meaning no legacy falloff. This covers lights outside a 3D
                // layer or whose layer has no root node.
                int showLegacyFalloff = 1;
                if (layer != null && layer.RootNode != null)
                {
                    var engineType = layer.RootNode.GetEngineType();
                    if (engineType == Zalrafen.Kernel.Layers.Layer3DRoot.EngineType.AdvancedLegacyFalloff || engineType == Zalrafen.Kernel.Layers.Layer3DRoot.EngineType.StandardLegacyFalloff)
                        showLegacyFalloff = 2;
                }

                if (_showLegacyFalloff != showLegacyFalloff)
                {
                    _showLegacyFalloff = showLegacyFalloff;
                    SwitchLegacyFalloff(_showLegacyFalloff == 2);
                }

                return base.Properties;
            }
        }

        /// <summary>
        /// Subclass hook for showing or hiding legacy falloff properties. The base does nothing.
        /// </summary>
        protected virtual void SwitchLegacyFalloff(bool showLegacyFalloff)
        {

        }

        #endregion

        #region Shadow Map Interface

        Zalrafen.Kernel.Engine.ShadowHandle shadowObject;
        /// <summary>
        /// Lazy shadow handle. The first read creates the engine object and registers this light
        /// for runlevel callbacks, so that OnExit can release it. A read after DisposeShadow
        /// creates it again.
        /// </summary>
        protected Zalrafen.Kernel.Engine.ShadowHandle ShadowObject
        {
            get
            {
                if (shadowObject.IsNull)
                {
                    shadowObject = Zalrafen.Kernel.Engine.ShadowHandle.Create();
                    Runlevels.Register(this);
                }

                return shadowObject;
            }
        }

        /// <summary>
        /// Destroys the engine object and resets the field to Null, so that the next ShadowObject
        /// read makes a fresh handle.
        /// </summary>
        void DisposeShadow()
        {
            shadowObject.Destroy();
            shadowObject = Zalrafen.Kernel.Engine.ShadowHandle.Null;
        }

        #endregion

        #region Abstract Node Interface
        void IRunlevel.OnInit(Runlevel level)
        {
        }

        /// <summary>
        /// Leaving the runlevel releases the shadow handle and reports success.
        /// </summary>
        bool IRunlevel.OnExit(Runlevel level)
        {
            DisposeShadow();
            return true;
        }

        /// <summary>
        /// Callbacks are requested only for the resource runlevel, at normal priority.
        /// </summary>
        Runlevel IRunlevel.Filter
        {
            get { return Runlevel.Resource; }
        }

        RunlevelPriority IRunlevel.Priority
        {
            get { return RunlevelPriority.Normal; }
        }
        #endregion
    }
}
