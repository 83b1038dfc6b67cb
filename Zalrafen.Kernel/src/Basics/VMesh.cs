/*
 * Loads a mesh from a geometry file, or from a Cinema4d tag when one is attached to the component,
 * and renders it through a nested render node. Property changes are tracked in groups;
 * ValidateComponent2 turns each dirty group into cached fields (the resource key, clamped subset
 * and frame, blocking state), and the render node's Validate2 then calls GetGeometry, which
 * reaches GetGeometryUnchecked and asks the resource manager for a mesh built by one of the two
 * generator singletons. Serialization writes the properties in a fixed, versioned order. Older
 * data that no longer maps onto a property is parked as late data and converted into the material
 * group in OnDeserialization. AutoResolve can replace the component with a GeoRenderer that uses a
 * mesh-loader preset.
 */
using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.Drawing;
using System.Runtime.Serialization;


using Zalrafen.FileFormat;
using Zalrafen.Kernel;
using Zalrafen.Kernel.CModel;
using Zalrafen.Kernel.Engine;
using Zalrafen.Kernel.Gfx;
using Zalrafen.Kernel.IO;
using Zalrafen.Kernel.Nodes.Material;
using Zalrafen.Kernel.Sys;
using Zalrafen.Kernel.Tools;
using System.Drawing.Design;
using Zalrafen.Utilities;


namespace Zalrafen.Basics
{
    #region VMesh class

    [CustomVerbs("Zalrafen.Designer.Wizards.MeshLoaderCV, Zalrafen.Designer", typeof(ICustomVerbs))]
    [MetaData]
    public class VMesh : VMeshBase,
        ILiveLinkable, IUriLoader, IManagedCategories, ILocalTransformationEmbedded,
        ILegacyComponentResolvable 
    {
        #region Construction & Setup

        /// <summary>
        /// Every V-property is tagged with a BGroup, and that group decides what ValidateComponent2
        /// recomputes when the property changes. File and AnimationFromCpuMem rebuild the resource
        /// key, Subset and Frame are clamped, SubsetsCount is in group a, and Axis triggers the
        /// world update. __RefreshProperties runs last, once every field exists.
        /// </summary>
        public VMesh(VSite site, string name)
            : base(site, name)
        {
            _File = new VUri(BGroup.A, this);
            // A new mesh points at the built-in cube geometry until a file is assigned.
            _File.Value = UriEx.FromAbsoluteUri("internal://Geometries/CubeV.vzm");

            // -1 selects all subsets, as ShouldRenderSubset shows.
            _Subset = new VInt32(BGroup.B, this, -1);
            _Frame = new VSingle(BGroup.B, this, 0.0f);
            _AnimationFromCpuMem = new VBoolean(BGroup.A, this, false);
            _SubsetsCount = new VInt32(BGroup.a, this, 0);
            _Axis = new VGroupProperty<PgTransformationBase>(this, BGroup.F) { Favored = true };

            _File.Favored = true;
            _Subset.Favored = true;
            _Frame.Favored = true;

            __RefreshProperties();
        }

        #endregion

        #region Serialization

        /// <summary>
        /// When the Cinema4d manager is initialized and a tag is attached, File is first set to the
        /// manager's geometry file for that tag, so the saved data names a loadable file rather
        /// than only the live link.
        /// </summary>
        protected override void Serialize(ISerializer serializer, StreamingContext context)
        {
            var cm = MachineManager.IsInitialized ? MachineManager.Local.Cinema4dManager : null;
            if (cm != null)
            {
                var v = Cinema4dManager.GetCinema4dTag(this);
                if (v != Guid.Empty)
                {
                    _File.SetValue(cm.GetGeometryFile(v, true));
                }
            }

            base.Serialize(serializer, context);

            // The version 10 written here must match ReadVersion(10) in Deserialize. Every field
            // is written in exactly the order Deserialize reads it.
            serializer.WriteVersion(10, Zalrafen6.V6_00, "MeshLoader");

            serializer.Write(_File);
            serializer.Write(_Subset);
            serializer.Write(_SubsetsCount);
            serializer.Write(_Axis);
            serializer.Write(_Frame);
            serializer.Write(_AnimationFromCpuMem);
        }

        /// <summary>
        /// Reads in the same order as Serialize, skipping or defaulting fields by version. For
        /// example, version 3 reads File, Subset, a parked transparency flag and SubsetsCount, then
        /// creates a fresh Axis and sets Frame to 0 and AnimationFromCpuMem to false. Version 10
        /// reads all six fields directly.
        /// </summary>
        protected override void Deserialize(IDeserializer deserializer, StreamingContext context)
        {
            base.Deserialize(deserializer, context);

            var version = deserializer.ReadVersion(10);
            _File = (VUri)deserializer.ReadObject();
            _Subset = (VInt32)deserializer.ReadObject();
            // Before version 10 a transparency flag was stored here. It is kept as late data under
            // "IT" because the material group it maps onto is only handled in OnDeserialization.
            if (version < 10)
                deserializer.AddLateData(this, "IT", (VBoolean)deserializer.ReadObject());
            _SubsetsCount = (VInt32)deserializer.ReadObject();
            _Axis = (version < 4) ? new VGroupProperty<PgTransformationBase>(this, BGroup.F) { Favored = true }
                                  : (VGroupProperty<PgTransformationBase>)deserializer.ReadObject();
            // Versions 4 to 9 stored a material element list at this point. It is parked under "M"
            // for the same reason.
            if (4 <= version && version < 10)
                deserializer.AddLateData(this, "M", (VGroupPropertyList<PgMaterialElement>)deserializer.ReadObject());
            _Frame = (version >= 5) ? (VSingle)deserializer.ReadObject() : new VSingle(BGroup.B, this, 0.0f);
            if (version >= 6)
                _AnimationFromCpuMem = (VBoolean)deserializer.ReadObject();
            else
                _AnimationFromCpuMem = new VBoolean(BGroup.A, this, false);
        }

        /// <summary>
        /// Runs after the whole graph is read. The sender is the deserializer, which gives access
        /// to the late data parked by Deserialize.
        /// </summary>
        protected override void OnDeserialization(Object sender)
        {
            base.OnDeserialization(sender);

            var deserializer = (IDeserializer)sender;

            // A non-empty legacy list is swapped into the M property of a newly selected
            // PgMaterialDefinition preset. An empty list is simply disposed, and the Material
            // group is registered either way.
            if (deserializer.TryGetLateData(this, "M", out VGroupPropertyList<PgMaterialElement> material))
            {
                base.Register(Material);
                PgMaterialDefinition matDef = null;
                if (material.Value.Count > 0)
                {
                    matDef = Material.SelectPreset<PgMaterialDefinition>();
                    matDef.M = MaterialV6.ExchangeVProperty(matDef.M, material);
                }
                else
                {
                    material.Dispose();
                }

                // The groups are copied to an array before clearing because clearing empties the
                // collection being iterated. Levels are reset and the groups registered again so
                // the newly added Material group takes part in the same registration pass.
                var pgs = propertyGroups.ToArray();
                _ClearPropertyGroups();
                foreach (var pg in pgs) pg.ResetLevel();
                foreach (var pg in pgs) Register(pg);

                // FixupPD runs only after re-registration, on the exchanged property.
                if (matDef != null) matDef.M.FixupPD();
            }

            // A stored true adds the Transparent bit to the alpha flags, creating a material
            // definition and an alpha preset if missing. The OR keeps the other flags. The late
            // value is disposed whether it was true or false.
            if (deserializer.TryGetLateData(this, "IT", out VBoolean isTransparent))
            {
                if (isTransparent.Value)
                {
                    var matDef = Material.Value as PgMaterialDefinition;
                    if (matDef == null)
                        matDef = Material.SelectPreset<PgMaterialDefinition>();
                    if (matDef.Alpha.Value as PgAlpha == null)
                        matDef.Alpha.SelectPreset<PgAlpha>();
                    var a = (PgAlpha)matDef.Alpha.Value;
                    a.AlphaFlags.SetValue(a.AlphaFlags.Value | (int)AlphaFlagsEnum.Transparent);
                }
                isTransparent.Dispose();
            }

            // The material and alpha presets may have changed, so the property view is refreshed
            // once more.
            __RefreshProperties();
        }

        #endregion

        #region Properties

        /// <summary>
        /// Returns null when the mesh can be (or, with justTest false, has been) replaced by a
        /// GeoRenderer, and otherwise a reason string. sort and resolvingNodes are set before any
        /// return because they are out parameters.
        /// </summary>
        [Localizable(false)]
        String ILegacyComponentResolvable.AutoResolve(Boolean justTest, out Int32 sort, out Int32 resolvingNodes)
        {
            sort = 10;
            resolvingNodes = 1;
            // The type check, a set local axis, a set local material and the bound-property check
            // each block the conversion.
            if (!ResolveHelper.IsType<VMesh>(this))
                return "Invalid Type";

            if (_Axis.Value != null)
                return "Local Axis is specified";
            if (Material.Value != null)
                return "Local Material is specified";
            if (ResolveHelper.IsAnyBound(this, null, out var myXmlBinding, out var myScriptBindings, "Blocked", "Inactive", "Subset", "Frame", "File", "AnimationFromCpuMem"))
                return "Properties or methods are bound";

            // The new GeoRenderer gets the same site and name. Bindings are moved across with
            // renamed targets, for example File to GeometryFile and AnimationFromCpuMem to
            // GeometryAnimationFromCpu. After the links are exchanged this component is disposed,
            // so nothing may use it afterwards.
            if (!justTest)
            {
                var gr = new GeoRenderer(Site, Name);
                var p = gr.GeometryProperty.SelectPreset<PgMeshLoader>(null);
                // Others can just be rebound
                ResolveHelper.ReBind(gr, "Inactive", this, "Inactive", myXmlBinding);
                ResolveHelper.ReBind(gr, "Blocked", this, "Blocked", myXmlBinding);
                ResolveHelper.ReBind(gr, "Subset", this, "Subset", myXmlBinding);
                ResolveHelper.ReBind(gr, "Frame", this, "Frame", myXmlBinding);
                ResolveHelper.ReBind(gr, "GeometryFile", this, "File", myXmlBinding);
                ResolveHelper.ReBind(gr, "GeometryAnimationFromCpu", this, "AnimationFromCpuMem", myXmlBinding);

                ResolveHelper.ExchangeLinkable(this, gr);
                Dispose();
            }
            return null;
        }

        #endregion

        #region IInputLink Members

        /// <summary>
        /// Changes in any of these groups reach ValidateComponent2.
        /// </summary>
        protected override BGroup InputGroups
        {
            get { return BGroup.A | BGroup.B | BGroup.C | BGroup.D | BGroup.E | BGroup.F | BGroup.PG; }
        }

        #endregion

        #region Render

        /// <summary>
        /// Resource-manager key for a file-based mesh. Two requests with the same URI and CPU flag
        /// describe the same resource. GetMessage and the name both handle a null URI.
        /// </summary>
        internal struct PS : IResourceMessage, IResourcePSName
        {
            public System.Uri URI;
            public Boolean AnimCpuMem;
            public PS(System.Uri URI, Boolean cpu)
            {
                this.URI = URI;
                this.AnimCpuMem = cpu;
            }


            public ResourceMessageEventArgs GetMessage()
            {
                return new ResourceMessageEventArgs(SR.E20268, URI != null ? URI.ToString() : "<null>");
            }

            [Localizable(false)]
            public string GetResourcePSName()
            {
                return $"MeshLoader: {(URI != null ? URI.ToString() : "<empty>")}";
            }
        }

        /// <summary>
        /// Key for a mesh fed from a Cinema4d tag instead of a file. Its message and name report
        /// the tag.
        /// </summary>
        internal struct PS_C4D : IResourceMessage, IResourcePSName
        {
            public System.Guid Cinema4dTag;
            public Boolean AnimCpuMem;
            public PS_C4D(System.Guid tag, Boolean cpu)
            {
                this.Cinema4dTag = tag;
                this.AnimCpuMem = cpu;
            }
            public ResourceMessageEventArgs GetMessage()
            {
                return new ResourceMessageEventArgs(SR.E20269, Cinema4dTag);
            }
            [Localizable(false)]
            public string GetResourcePSName()
            {
                return $"MeshLoader: Cinema4d Tag {Cinema4dTag}";
            }
        }

        /// <summary>
        /// Builds VResMesh resources from a PS key. It keeps no state, so the single shared
        /// instance is used for every request.
        /// </summary>
        internal class MeshResourceGenerator : IResourceGenerator
        {
            #region Singleton
            public static MeshResourceGenerator Singleton = new MeshResourceGenerator();
            #endregion

            #region IResourceGenerator Members
            /// <summary>
            /// Casting the parameter set to PS throws for any other key type. The outer catch turns
            /// that, and any other failure, into a null result. Loading tries the native document
            /// reader first and falls back to LoadV5 only if the document cannot be read.
            /// </summary>
            public VResource GenerateResource(IVComponent creator, VResourceManager manager, VResource reuse, ValueType parameterSet,
                VDevice device)
            {
                try
                {
                    var ps = (PS)parameterSet;

                    var geoUri = ps.URI;
                    GeometryHandle gh = GeometryHandle.Null;

                    // With a null URI nothing is loaded and reuse is discarded further down, so
                    // the result is a new, empty mesh.
                    if (geoUri != null)
                    {
                        var parseFailed = false;
                        #region Try v5 geo loader
                        // Exceptions from this stage are logged and leave parseFailed false, so
                        // the fallback loaders run only when Read returns false, not when opening,
                        // reading or creating the geometry throws.
                        try
                        {
                            using (var dataStream = manager.Renderer.UriManager.GetReadStream(geoUri))
                            {
                                using (var doc = new Zalrafen.FileFormat.Document())
                                {
                                    bool result = false;
                                    // The managed stream is handed to the native reader as a
                                    // handle, together with the size reported by the UriManager.
                                    Zalrafen.Utilities.StreamToNativeAdapter.DoStream(dataStream, h =>
                                        result = doc.Read(h, manager.Renderer.UriManager.GetSize(geoUri), sObjectType.UnclassifiedGeometry));
                                    if (result)
                                    {
                                        var tryGh = EngineApi.CreateGeometry();
                                        try
                                        {

                                            // The geometry is created from the first root object
                                            // of unclassified-geometry type. If creation fails, an
                                            // exception is thrown and logged.
                                            if (doc.CreateGeometry(tryGh, doc.FindRootObject(sObjectType.UnclassifiedGeometry, 0),
                                                true, BufferUpdatePattern.Disable, ps.AnimCpuMem))
                                            {
                                                // Ownership moves to gh and tryGh becomes Null, so
                                                // the finally block destroys the native geometry
                                                // only when creation failed.
                                                gh = tryGh;
                                                tryGh = GeometryHandle.Null;
                                            }
                                            else throw new Exception("Unable to create geometry");
                                        }
                                        finally { EngineApi.DestroyGeometry(tryGh); }
                                    }
                                    else
                                    {
                                        parseFailed = true;
                                    }
                                }
                            }
                        }
                        catch (Exception exc)
                        {
                            VLog.Error(creator, SR.E20270, exc, VPopup.Never);
                        }
                        #endregion
                        // The fallback loads the raw stream with LoadV5, first with the flag true
                        // and then with it false. Each attempt opens a fresh stream because the
                        // previous one was consumed.
                        if (parseFailed)
                        {
                            #region support old v5
                            try
                            {
                                int version;
                                using (var raw = manager.Renderer.UriManager.GetReadStream(geoUri))
                                {
                                    gh = VEncapsulatedMesh.LoadV5(raw, out version, true);
                                }
                            }
                            catch (Exception)
                            {
                                #region Try v4 geo loader
                                try
                                {
                                    int version;
                                    using (var raw = manager.Renderer.UriManager.GetReadStream(geoUri))
                                    {
                                        gh = VEncapsulatedMesh.LoadV5(raw, out version, false);
                                    }
                                }
                                catch (Exception exc)
                                {
                                    // Only the failure of the last attempt is logged. The first
                                    // fallback failure is swallowed.
                                    VLog.Error(creator, SR.E20271, exc, VPopup.Never);
                                }
                                #endregion
                            }
                            #endregion
                        }
                    }
                    else
                    {
                        // Dropping reuse means a null URI never returns the previous geometry.
                        reuse = null;
                    }

                    // A reused resource that is not a VResMesh is ignored and a new one is
                    // created.
                    var m = reuse as VResMesh ?? new VResMesh(manager, device);
                    // SetGeo is skipped when every loader failed, so m is returned without newly
                    // loaded geometry.
                    if (gh.IsValid)
                    {
                        m.SetGeo(gh, Vector3Ex.Empty, Vector3Ex.Empty, true);
                    }

                    return m;
                }
                catch
                {
                }

                return null;
            }

            public MemoryPools ResourceMemoryPool
            {
                get { return MemoryPools.Managed; }
            }

            public PerfMon.Token PerformanceToken
            {
                get { return VResourceManager.VResGeometryToken; }
            }
            #endregion
        }

        /// <summary>
        /// Instead of loading anything, this generator registers a VResMesh with the Cinema4d
        /// manager under the tag, and the manager supplies the geometry.
        /// </summary>
        internal class MeshResourceGenerator_C4D : IResourceGenerator
        {
            #region Singleton
            public static MeshResourceGenerator_C4D Singleton = new MeshResourceGenerator_C4D();
            #endregion

            #region IResourceGenerator Members
            public VResource GenerateResource(IVComponent creator, VResourceManager manager, VResource reuse, ValueType parameterSet,
                VDevice device)
            {
                try
                {
                    var ps = (PS_C4D)parameterSet;
                    var tag = ps.Cinema4dTag;
                    var c4dMgr = MachineManager.LocalInternal.Cinema4dManager;

                    // A reused resource that was registered under an earlier tag is unregistered
                    // first. Its dispose hook is cleared so the old tag's hook does not run later.
                    if (reuse != null && reuse.ParameterSet is PS_C4D)
                    {
                        c4dMgr.UnRegisterGeometryResource(((PS_C4D)reuse.ParameterSet).Cinema4dTag, (VResMesh)reuse);
                        ((VResMesh)reuse).OnDisposeResource = null;
                    }

                    var m = reuse != null ? (VResMesh)reuse : new VResMesh(manager, device);

                    // With an empty tag or no manager, the mesh is returned unregistered and
                    // without a hook.
                    if (tag != Guid.Empty && c4dMgr != null)
                    {
                        c4dMgr.RegisterGeometryResource(tag, m, ps.AnimCpuMem);
                        // The hook unregisters the mesh under the current tag when the resource is
                        // disposed.
                        if (m.OnDisposeResource == null)
                            m.OnDisposeResource = (rm) => c4dMgr.UnRegisterGeometryResource(tag, rm);
                    }


                    return m;
                }
                catch
                {
                }

                return null;
            }

            public MemoryPools ResourceMemoryPool
            {
                get { return MemoryPools.Managed; }
            }

            public PerfMon.Token PerformanceToken
            {
                get { return VResourceManager.VResGeometryToken; }
            }
            #endregion
        }

        /// <summary>
        /// Copies dirty property groups into the cached fields the render code reads.
        /// </summary>
        protected override BGroup ValidateComponent2(VRenderer renderer, VDevice device, BGroup groups)
        {
            if ((groups & BGroup.A) != 0)
            {
                // Group A rebuilds the PS key used by the file generator, and haveBB is cleared so
                // the bounding box is recomputed.
                ps = new PS(_File.Value, AnimationFromCpuMem);
                haveBB = false;
            }
            if ((groups & BGroup.B) != 0)
            {
                // Subset is clamped to at least -1 (for example, -5 becomes -1, meaning all
                // subsets), and Frame to at least 0 (-2.5 becomes 0).
                subSet = Math.Max(_Subset.Value, -1);
                frame = Math.Max(_Frame.Value, 0f);
                haveBB = false;
                if (absNodes != null)
                    absNodes.InvalidateRevNodes();
            }
            // A change in group D also marks group a, the group of SubsetsCount.
            if ((groups & BGroup.D) != 0)
                groups |= BGroup.a;
            if ((groups & BGroup.E) != 0)
            {
                // unblocked is reset on every group-E pass, so it is true only for the pass in
                // which blocking ended. With no material, alpha defaults to 1 and the flags to
                // None.
                unblocked = false;
                var materialDef = MaterialDefinition;
                var alphaValue = materialDef?.AlphaValueValidated ?? 1.0f;
                var alphaFlags = materialDef?.AlphaFlagsValidated ?? AlphaFlagsEnum.None;
                if (absNodes != null)
                    absNodes.Invalidate(AbsGroup.Alpha);
                // Worked case: Blocking flag set and alpha 0 sets blocking to true, and the check
                // below keeps it. A later pass with alpha 0.3 clears blocking and sets unblocked
                // to true. Reverse nodes are invalidated on each transition.
                if (alphaFlags.HasFlag(AlphaFlagsEnum.Blocking) && alphaValue == 0f)
                {
                    blocking = true;
                    if (absNodes != null)
                        absNodes.InvalidateRevNodes();
                }
                if (blocking)
                {
                    if (alphaValue > 0f || !alphaFlags.HasFlag(AlphaFlagsEnum.Blocking))
                    {
                        blocking = false;
                        unblocked = true;
                        if (absNodes != null)
                            absNodes.InvalidateRevNodes();
                    }
                }
            }
            // An axis change (group F) moves the world matrix and the bounds.
            if ((groups & BGroup.F) != 0)
            {
                if (absNodes != null)
                {
                    absNodes.Invalidate(AbsGroup.World);
                    absNodes.InvalidateRevNodes();
                }
                haveBB = false;
            }
            return base.ValidateComponent2(renderer, device, groups);
        }

        /// <summary>
        /// With a Cinema4d tag and no geometry received for it yet (or no manager), the file-based
        /// mesh is loaded first, unless a tag resource already exists. It is then passed as
        /// oldGeometry to the tag request, so the file mesh shows until live data arrives. Without
        /// a manager, that file mesh or the previous geometry is returned. Without a tag, only the
        /// file generator is used.
        /// </summary>
        protected override VResGeometry GetGeometryUnchecked(VRenderer renderer, VDevice device, VResGeometry oldGeometry)
        {
            base.GetGeometryUnchecked(renderer, device, oldGeometry);
            var c4dTag = Cinema4dManager.GetCinema4dTag(this);
            VResGeometry m;
            if (c4dTag != Guid.Empty)
            {
                var c4dMgr = MachineManager.LocalInternal.Cinema4dManager;
                var psC4d = new PS_C4D(c4dTag, AnimationFromCpuMem);
                if (c4dMgr == null || !c4dMgr.WasGeometryReceived(c4dTag))
                {
                    if (!renderer.ResourceManager.HasResource(psC4d, device))
                        oldGeometry = (VResGeometry)renderer.ResourceManager.GetResource(this, oldGeometry,
                            MeshResourceGenerator.Singleton, ps, device);
                }
                if (c4dMgr != null)
                {
                    m = (VResGeometry)renderer.ResourceManager.GetResource(this, oldGeometry,
                        MeshResourceGenerator_C4D.Singleton, new PS_C4D(c4dTag, AnimationFromCpuMem), device);
                }
                else m = oldGeometry;

            }
            else
            {
                m = (VResGeometry)renderer.ResourceManager.GetResource(this, oldGeometry,
                    MeshResourceGenerator.Singleton, ps, device);
            }

            var mesh = m as VResMesh;
            if (mesh != null)
            {
                // An error is logged for an unusable mesh only when a non-empty File is set.
                if (!mesh.IsValid || mesh.IsEmpty)
                {
                    if (File != null && File.OriginalString.Length > 0)
                        VLog.Error(this, string.Format(SR.E20275, File), VPopup.Never);
                }

                // SubsetsCount is written only here. When the value changes, group D is
                // invalidated, which ValidateComponent2 extends to group a.
                if (_SubsetsCount.SetValue(mesh.SubSetCount))
                    Invalidate(BGroup.D);
            }

            return m;
        }

        #endregion

        #region Properties

        /// <summary>
        /// Specifies the location of the geometry file to load.
        /// </summary>
        [VBindable]
        [VCategory("Mesh")]
        [Editor("Zalrafen.Designer.UriUITypeEditor, Zalrafen.Designer", typeof(UITypeEditor))]
        [DataPool(DataPoolEx.Geometries, DataPoolExtensions = new String[] { "vzm" })]
        [DefaultValue((string)null)]
        public System.Uri File
        {
            get { return _File.Value; }
            set
            {
                // File belongs to group A, so the next validation rebuilds the resource key.
                _File.SetValue(value);
            }
        }

        /// <summary>
        /// Set this to -1 to render all sub-meshes.
        /// </summary>
        [VBindable]
        [VCategory("Mesh")]
        [DefaultValue(-1)]
        [MinMax(-1)]
        public Int32 Subset
        {
            get { return _Subset.Value; }
            set
            {
                // Negative values below -1 are clamped to -1 during validation.
                _Subset.SetValue(value);
            }
        }

        /// <summary>
        /// Frame of mesh model (only for model containing frames)
        /// </summary>
        [VBindable]
        [VCategory("Mesh")]
        [DefaultValue(0.0f)]
        [MinMax(0.0f)]
        public Single Frame
        {
            get { return _Frame.Value; }
            set
            {
                // Negative values are clamped to 0 during validation.
                _Frame.SetValue(value);
            }
        }

        /// <summary>
        /// Validated copies filled by ValidateComponent2 and read by the render overrides and the
        /// ABS node, not the raw property values.
        /// </summary>
        private Int32 subSet = -1;
        private float frame = 0f;
        private Boolean blocking = false, unblocked = false;
        private PS ps;

        /// <summary>
        /// Specifies if the mesh should be read from the CPU memory in animated effects.
        /// </summary>
        [VBindable]
        [VCategory("Mesh")]
        [DefaultValue(true)]
        public Boolean AnimationFromCpuMem
        {
            get { return _AnimationFromCpuMem.Value; }
            set
            {
                _AnimationFromCpuMem.SetValue(value);
            }
        }


        /// <summary>
        /// A read only value containing the number of available subsets in the geometry.
        /// </summary>
        [VBindable(VBindableSupport.Source)]
        [VCategory("Mesh")]
        public Int32 SubsetsCount
        {
            // Read-only for callers; updated by GetGeometryUnchecked after each geometry fetch.
            get { return _SubsetsCount.Value; }
        }

        [PropertyGroupOption("None", typeof(PgTransformationAxis), typeof(PgTransformationMatrix))]
        public PgTransformationBase Axis
        {
            get { return _Axis.Value; }
        }

        /// <summary>
        /// With setNull, a null type and preset are selected to remove the axis. Otherwise a preset
        /// of type T is selected and returned.
        /// </summary>
        public T SetPresetAxis<T>(bool setNull = false) where T : PgTransformationBase
        {
            if (setNull)
            {
                return _Axis.SelectPreset((Type)null, (PropertyGroupPreset)null, MigrationData.None) as T;
            }
            return _Axis.SelectPreset<T>();
        }

        /// <summary>
        /// Returns null when no axis preset is selected.
        /// </summary>
        public ILocalTransformation GetLocalTransformation()
        {
            return _Axis.Value;
        }

        /// <summary>
        /// Starts null. Changes fall in group E, which drives the alpha and blocking logic.
        /// MaterialDefinition uses null-conditional access, so a missing group or value yields
        /// null.
        /// </summary>
        [OrdinaryProperty(null, Category = "Material", BGroup = BGroup.E)]
        [PropertyGroupOption("None", typeof(PgMaterialDefinition), typeof(PgMaterialDefinitionProperty))]
        protected VGroupProperty<PgMaterialDefinitionSource> Material = null;

        public IMaterialDefinition MaterialDefinition
        { get { return Material?.Value?.MaterialDefinition; } }

        #endregion

        #region Properties V

        /// <summary>
        /// Backing V-properties; each carries the BGroup that routes its changes.
        /// </summary>
        VUri _File;
        public VInt32 _Subset;
        public VSingle _Frame;
        VBoolean _AnimationFromCpuMem;
        protected VInt32 _SubsetsCount;
        protected VGroupProperty<PgTransformationBase> _Axis;

        #endregion

        #region ABS
        /// <summary>
        /// Render node that caches the mesh's effective alpha, alpha relation and world matrix, and
        /// applies the axis and material around rendering.
        /// </summary>
        protected class ABS
            : VMeshBase.ABS,
            IAbsAlpha, IAbsWorld
        {
            public ABS(VMesh vMeshBase)
                : base(vMeshBase)
            {
                this.vMeshBase = vMeshBase;
                vMesh = vMeshBase;
            }
            private VMesh vMesh;

            /// <summary>
            /// The alpha step runs before the blocking step so that AutoBlocked, which reads
            /// AlphaValue, sees the new value there.
            /// </summary>
            public override void Validate(VRenderer renderer,
                VDevice device)
            {

                if ((InvalidGroups & AbsGroup.InactiveAlpha) != 0)
                {
                    var materialDef = vMesh.MaterialDefinition;
                    var alphaValue = materialDef?.AlphaValueValidated ?? 1.0f;
                    // With the Relative flag the material alpha is scaled by the parent alpha, for
                    // example 0.5 × 0.8 = 0.4. An inactive mesh takes the parent alpha unchanged
                    // and is not relative.
                    var relAlpha = (((materialDef?.AlphaFlagsValidated ?? AlphaFlagsEnum.None)) & AlphaFlagsEnum.Relative) != 0;

                    if (relAlpha)
                        alphaValue *= Alpha.AlphaValue;

                    if (vMesh.__inactive)
                    {
                        alphaValue = Alpha.AlphaValue;
                        relAlpha = false;
                    }
                    var oldRevNodes = false;
                    // AutoBlocked is read before AlphaValue is updated, so oldRevNodes records the
                    // previous state. Leaving the auto-blocked state invalidates the reverse
                    // nodes.
                    if (AutoBlocked)
                    {
                        oldRevNodes = true;
                    }

                    Relation = relAlpha ? VRelation.Local : VRelation.ToRoot;
                    AlphaValue = alphaValue;

                    if (oldRevNodes && AutoBlocked == false)
                    {
                        vMesh.absNodes.InvalidateRevNodes();
                    }

                    // prevAlpha starts at -1, so the first pass with any alpha from 0 to 1 counts
                    // as a change. The unblocked flag from ValidateComponent2 forces the blocking
                    // update even when alpha is unchanged.
                    if ((prevAlpha != AlphaValue) || (vMesh.unblocked))
                    {
                        prevAlpha = AlphaValue;
                        if (AutoBlocked)
                            InvalidateBlocking();
                        else
                            InvalidateAlpha();

                        if (vMesh.unblocked)
                            InvalidateBlocking();
                    }

                }
                if ((InvalidGroups & AbsGroup.InactiveBlockingAndAlpha) != 0)
                {
                    var flags = Blocking.BlockFlags;

                    // Manual is added when the mesh is blocked, auto-blocked or BlockedInternal is
                    // nonzero.
                    if (Linkable.__blocked || (this as IAbsAlpha != null && this.AutoBlocked) || BlockedInternal != 0)
                        flags |= AbsBlocked.Manual;

                    var more = false;
                    // A negative BlockedInternal moves one step toward zero per pass (for example
                    // -2, then -1, then 0). While it does, more is true and the BlockingAndAlpha
                    // bits are not cleared at this step.
                    if (BlockedInternal < 0)
                    {
                        BlockedInternal++;
                        more = true;
                    }

                    if (blockFlags != flags)
                    {
                        blockFlags = flags;
                        InvalidateBlocking();
                    }

                    if (!more)
                        InvalidGroups &= ~(AbsGroup.BlockingAndAlpha);

                    if ((InvalidGroups & AbsGroup.Inactive) != 0)
                    {
                        Inactive = Linkable.__inactive;
                    }
                }


                // Read after the blocking update, so it reflects the flags just computed.
                var manualBlocked = (blockFlags & AbsBlocked.Manual) != 0;


                Validate2(renderer, device, false);


                if (!manualBlocked)
                    InvalidGroups = AbsGroup.None;
            }

            /// <summary>
            /// Fetches geometry when the Geometry group is dirty and recomputes the world matrix
            /// unless manually blocked.
            /// </summary>
            protected override void Validate2(VRenderer renderer, VDevice device, bool manualBlocked)
            {
                if ((InvalidGroups & AbsGroup.Geometry) != 0)
                {
                    valid = false;
                    // The previous geometry is passed in and the result stored back on the mesh,
                    // so the resource manager can reuse it on the next fetch. valid is true only
                    // for a VResMesh.
                    geometry = vMesh.GetGeometry(renderer, device, vMesh.geometry);
                    vMesh.geometry = geometry;
                    var useVResMesh = geometry as VResMesh;
                    if (useVResMesh != null)
                    {
                        this.useVResMesh = useVResMesh;
                        valid = true;
                    }

                    if (vMesh.absNodes != null)
                    {
                        vMesh.absNodes.InvalidateRevNodes();
                    }


                    InvalidateGeometry();

                }
                if (!manualBlocked)
                {
                    if ((InvalidGroups & AbsGroup.InactiveWorld) != 0)
                    {



                        var axis = vMesh.Axis;
                        // Without an active axis, the mesh uses the parent world matrix unchanged.
                        if (vMesh.__inactive || axis == null || !axis.IsEnabled || axis.useMatrixIsIdentity)
                        {
                            world = World.WorldMatrix;
                        }
                        else
                        {
                            var m2 = World.WorldMatrix;

                            // SlimDX multiplies row vectors, so axis × parent applies the local
                            // axis first and the parent world second.
                            SlimDX.Matrix.Multiply(ref axis.useMatrix, ref m2, out world);
                        }

                        InvalidateWorld();
                    }
                }

                InvalidGroups = AbsGroup.None;
            }


            /// <summary>
            /// Returns false without any setup unless the device is filtered or renders unfiltered.
            /// The axis world is set up before the material, and Restore undoes them in the reverse
            /// order.
            /// </summary>
            protected override bool Setup(VRenderer renderer, VDevice device, VRenderContext context)
            {
                if (!device.IsFiltered && !device.RenderUnfiltered)
                    return false;

                var ret = false;

                var axis = vMesh.Axis;
                if (axis != null && axis.IsEnabled)
                    device.VRS.World.Setup(this);
                vMesh.MaterialDefinition?.Setup(renderer, device, context, this);
                ret = base.Setup(renderer, device, context);

                return ret;
            }


            protected override void Restore(VRenderer renderer, VDevice device, VRenderContext context)
            {
                if (!device.IsFiltered && !device.RenderUnfiltered)
                    return;
                vMesh.MaterialDefinition?.Restore(renderer, device, context, this);

                var axis = vMesh.Axis;
                if (axis != null && axis.IsEnabled)
                    device.VRS.World.Restore();
            }


            SlimDX.Matrix IAbsWorld.WorldMatrix
            {
                get { return world; }
            }
            public GeoSystem GetGeoSystem { get { return this.World.GetGeoSystem; } }
            void IAbsWorld.ApplyWorld(VDevice device)
            {
                // Pushes the cached world matrix to the device as the model-to-world transform.
                device.GfxState.SetMs2Ws(ref world);
            }

            public float AlphaValue
            {
                get;
                private set;
            }
            public VRelation Relation
            {
                get;
                private set;
            }
            private SlimDX.Matrix world;
            float prevAlpha = -1f;


            /// <summary>
            /// True only for alpha exactly 0 with the material's Blocking flag set; without a
            /// material it is false.
            /// </summary>
            public bool AutoBlocked
            {
                get
                {
                    return AlphaValue == 0 &&
                        ((vMesh.MaterialDefinition?.AlphaFlagsValidated ?? AlphaFlagsEnum.None) & AlphaFlagsEnum.Blocking) != 0;
                }
            }
        }
        protected override AbsNodeBase CreateAbsNode()
        {
            return new ABS(this);
        }

        /// <summary>
        /// Uses the loaded mesh's icon when the mesh is valid, non-empty and provides one.
        /// Otherwise the class icon is used.
        /// </summary>
        public override Image GetImage(IClassIconProvider classIconProvider, VRenderer renderer)
        {
            var g = geometry != null && geometry.IsValid ? geometry as VResMesh : null;
            if (g != null && !g.IsEmpty)
            {
                var img = g.GetIcon(renderer);
                if (img != null)
                    return img;
            }

            return classIconProvider.GetClassIcon(GetType());
        }

        /// <summary>
        /// subSet -1 renders every id. subSet 2 renders only id 2.
        /// </summary>
        protected override bool ShouldRenderSubset(int id)
        {
            if (subSet < 0 || id == subSet)
                return true;
            return false;
        }


        /// <summary>
        /// subsetToRender is always set. Because subSet is clamped to at least -1, only -1 means
        /// "all" and returns false.
        /// </summary>
        protected override bool IsSingleSubset(ref int subsetToRender)
        {
            subsetToRender = subSet;

            if (subSet == -1)
                return false;

            return true;
        }

        protected override int GetSubsetToRender()
        {
            return subSet;
        }

        protected override float GetFrameToRender()
        {
            return frame;
        }

        #endregion

        #region IManagedCategories Members

        /// <summary>
        /// Order in which the property categories are shown.
        /// </summary>
        [Localizable(false)]
        private static readonly String[] SORTED
            = new [] { "Mesh", "Axis", "Material", "State" };
        bool IManagedCategories.CanSort
        {
            get { return true; }
        }

        String[] IManagedCategories.GetDefaultCollapsed()
        {
            return null;
        }
        String[] IManagedCategories.GetSortedCats()
        {
            return SORTED;
        }


        /// <summary>
        /// Collects URIs from the property groups, then adds File only when its wrapper reports it
        /// should be serialized.
        /// </summary>
        System.Uri[] IUriLoader.GetURIs(UriManager uriManager, object context)
        {
            var ret = new List<System.Uri>();


            GetResourceURIsFromPropertyGroups(uriManager, context, ret);

            if (_File != null && _File.ShouldSerializeUri())
            {
                ret.Add(_File.Value);
            }

            return ret.ToArray();
        }

        /// <summary>
        /// In test mode, reports false only when File is bound. Otherwise it stores the new URI and
        /// invalidates File's group, so the resource key is rebuilt.
        /// </summary>
        public bool SetNewUri(System.Uri newUri, System.Uri oldUri, bool test)
        {
            if (!test)
            {
                _File.SetValue(newUri);
                Invalidate(_File.BGroup);
            }
            else if (_File.IsBound)
            {
                return false;
            }

            return true;
        }

        #endregion

        #region IResourceLinkReceiver Members

        public void OnRegister(System.Guid guid)
        {
        }

        public void UnlinkResource(VResource resource, System.Uri newResourceUri)
        {
            // SetValue reports a change, and only a change marks the site as needing a save.
            if (_File.SetValue(newResourceUri))
                Site.NeedSave = true;
        }

        #endregion

        #region other

        /// <summary>
        /// Shows the file's local path, or the base tooltip when no file is set.
        /// </summary>
        public override string GetToolTip()
        {
            if (_File.Value != null)
                return _File.Value.LocalPath;
            return base.GetToolTip();
        }

        #endregion
    }
    #endregion VMesh class
}
