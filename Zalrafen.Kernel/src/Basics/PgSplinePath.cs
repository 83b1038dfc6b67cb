/*
 * Defines property groups that each produce a spline-path resource, and a component that publishes
 * the result. A group's Validate builds a parameter-set struct into ps and a shared generator into
 * rg. GetPath hands both to the renderer's resource manager, whose generator builds a
 * VResSplinePath. GetPath returns null until Validate has set both fields, so validation must come
 * first. The loader group reads a path file or takes one from Cinema4dManager under a linked tag.
 * The subdivide and select-segments groups each wrap an inner group and derive a new path from its
 * resource. SplinePathProvider validates its top group and stores the resulting resource in its
 * PathResource output.
 */
using System;
using System.IO;
using System.Drawing.Design;
using System.Collections.Generic;
using System.ComponentModel;
using System.Runtime.Serialization;

using Zalrafen.Kernel.Gfx;
using Zalrafen.Kernel.CModel;
using Zalrafen.Kernel.IO;
using Zalrafen.Kernel;
using static Zalrafen.Kernel.Tools.PerfMon;
using Zalrafen.Kernel.Sys;

using D2 = System.Drawing;

namespace Zalrafen.Basics
{
    /// <summary>
    /// Base for all spline-path groups: subclasses fill rg and ps in Validate, and this class turns
    /// them into a resource and releases it on dispose.
    /// </summary>
    [MetaData]
    public abstract class PgSplinePathBase : PropertyGroup
    {
        /// <summary>
        /// Both stay null until a subclass's Validate runs; ps holds a boxed parameter-set struct
        /// whose value describes the wanted resource.
        /// </summary>
        protected IResourceGenerator rg;
        protected ValueType ps;

        /// <summary>
        /// Last resource returned by GetPath, kept only so Dispose can detach this component as its
        /// creator.
        /// </summary>
        VResSplinePath vrsp;

        public override bool Grouped { get { return true; } }
        public override bool AlwaysExpanded { get { return true; } }

        /// <summary>
        /// None only for the group held directly in a SplinePathProvider's Path; nested groups,
        /// such as a loader inside a subdivide group, and groups on any other component report
        /// Content.
        /// </summary>
        public override MemberExtractionType CanExtract
        {
            get
            {
                var p = Component as SplinePathProvider;
                return ((p == null) || p.PathProperty.Value != this) ? MemberExtractionType.Content : MemberExtractionType.None;
            }
        }

        public override MemberExtraction Extraction
        {
            // A new extraction description is built on every read, naming the Path group property
            // and the PathResource output of SplinePathProvider.
            get { return new PgToPgHostNodeExtraction(typeof(PgSplinePathProperty), "Path", typeof(SplinePathProvider), null, "Path", "PathResource"); }
        }

        public PgSplinePathBase(IGroupProperty groupProperty, PropertyGroupPreset preset)
            : base(groupProperty, preset)
        {
            SetFlag(PgFlags.Collapsed, false);
        }

        /// <summary>
        /// Passes the component as creator and the caller's previous resource as oldPath, and
        /// remembers the result in vrsp for Dispose.
        /// </summary>
        internal virtual VResSplinePath GetPath(VRenderer renderer, VDevice device, VResSplinePath oldPath)
        {
            if (rg == null || ps == null)
                return null;
            return vrsp = (VResSplinePath)renderer.ResourceManager.GetResource(Component, oldPath, rg, ps, device);
        }

        /// <summary>
        /// The field is copied and cleared before detaching, so the group no longer refers to the
        /// resource once base disposal runs.
        /// </summary>
        protected override void Dispose(bool disposing)
        {
            var p = vrsp;

            vrsp = null;
            if (p != null)
                p.RemoveCreator(Component);
            base.Dispose(disposing);
        }
    }

    /// <summary>
    /// Derives a path whose segments are no longer than MaxSegmentLen from the path of an inner
    /// group.
    /// </summary>
    [MetaData]
    public class PgSplinePathSubdivide : PgSplinePathBase
    {
        /// <summary>
        /// The inner group may be a loader or a PgSplinePathProperty, and a change to it raises
        /// BGroup A.
        /// </summary>
        [PropertyGroupOption(typeof(PgSplinePathLoader), typeof(PgSplinePathProperty))]
        [OrdinaryProperty(Category = "Setup", BGroup = BGroup.A)]
        protected VGroupProperty<PgSplinePathBase> Path;

        /// <summary>
        /// Changes raise only BGroup B, so the inner path is not fetched again when just the length
        /// changes.
        /// </summary>
        [OrdinaryProperty(BGroup = BGroup.B, Category = "Subdivide", Sort = 12, Default = 1.0f, Min = 0.01f, Step = 0.01f)]
        VSingle MaxSegmentLen;

        /// <summary>
        /// The inner group's resource from the last BGroup A pass; it is passed back as oldPath on
        /// the next fetch.
        /// </summary>
        VResSplinePath cachedPath;

        public override string DisplayName { get { return DN; } }
        public override string StaticName { get { return DN; } }

        public PgSplinePathSubdivide(IGroupProperty groupProperty, PropertyGroupPreset preset)
            : base(groupProperty, preset)
        {
            Path.SelectPreset<PgSplinePathLoader>().Collapsed = false;
        }

        internal VGroupProperty<PgSplinePathBase> PathProperty { get { return Path; } }

        /// <summary>
        /// On A the inner path is fetched again; on A or B a new PS is built, and BGroup.pg is
        /// added to tell the host that this group's output changed. For example, editing only
        /// MaxSegmentLen from 1.0 to 0.5 keeps cachedPath and builds PS(cachedPath, 0.5). A missing
        /// inner group leaves cachedPath null, and the PS then wraps null.
        /// </summary>
        public override void Validate(VRenderer renderer, VDevice device, ref BGroup groups)
        {
            base.Validate(renderer, device, ref groups);

            if (groups.HasFlag(BGroup.A))
            {
                cachedPath = Path.Value?.GetPath(renderer, device, cachedPath);
            }
            if (groups.HasFlag(BGroup.A) | groups.HasFlag(BGroup.B))
            {
                ps = new PS(cachedPath, MaxSegmentLen.Value);
                rg = RG.Singleton;
                groups |= BGroup.pg;
            }
        }

        /// <summary>
        /// The parameter set: a reference to the source resource and the maximum segment length.
        /// </summary>
        struct PS : IResourcePSName
        {
            public VResourceRef<VResSplinePath> source;
            public float maxSegLen;

            public PS(VResSplinePath path, float maxlen)
            { this.source = new VResourceRef<VResSplinePath>(path); maxSegLen = maxlen; }

            [Localizable(false)]
            public override string ToString() { return string.Format("PS Subdivide Path ({0}, {1})", source.ToString() ?? "<null>", maxSegLen); }
            [Localizable(false)] public string GetResourcePSName() { return "Path Subdivide: " + (source.ToString() ?? "<empty>"); }
        }

        /// <summary>
        /// Stateless generator, shared through Singleton by every subdivide group.
        /// </summary>
        class RG : IResourceGenerator
        {
            public static readonly RG Singleton = new RG();

            /// <summary>
            /// The cast throws if given any other parameter-set type. A missing source resource or
            /// source path gives a VResSplinePath wrapping null.
            /// </summary>
            public VResource GenerateResource(IVComponent creator, VResourceManager manager, VResource reuse, ValueType parameterSet, VDevice device)
            {
                var ps = (PS)parameterSet;
                var p = ps.source.Resource?.Path?.Subdivide(ps.maxSegLen);
                return new VResSplinePath(manager, p);
            }

            /// <summary>
            /// Results live in the System memory pool and are timed under the geometry performance
            /// token.
            /// </summary>
            public MemoryPools ResourceMemoryPool { get { return MemoryPools.System; } }
            public Token PerformanceToken { get { return VResourceManager.VResGeometryToken; } }

        }
    }

    /// <summary>
    /// Derives a path holding only the segments from FirstSegment to LastSegment of an inner
    /// group's path.
    /// </summary>
    [MetaData]
    public class PgSplinePathSelectSegments : PgSplinePathBase
    {
        [PropertyGroupOption(typeof(PgSplinePathLoader), typeof(PgSplinePathProperty))]
        [OrdinaryProperty(Category = "Setup", BGroup = BGroup.A)]
        protected VGroupProperty<PgSplinePathBase> Path;

        /// <summary>
        /// FirstSegment and LastSegment both have a minimum of 0 and raise only BGroup B; Validate
        /// does not compare them.
        /// </summary>
        [OrdinaryProperty(BGroup = BGroup.B, Category = "Select", Sort = 12, Default = 0, Min = 0)]
        VInt32 FirstSegment;

        [OrdinaryProperty(BGroup = BGroup.B, Category = "Select", Sort = 12, Default = 100, Min = 0)]
        VInt32 LastSegment;

        VResSplinePath cachedPath;

        public override string DisplayName { get { return DN; } }
        public override string StaticName { get { return DN; } }

        public PgSplinePathSelectSegments(IGroupProperty groupProperty, PropertyGroupPreset preset)
            : base(groupProperty, preset)
        {
            Path.SelectPreset<PgSplinePathLoader>().Collapsed = false;
        }

        internal VGroupProperty<PgSplinePathBase> PathProperty { get { return Path; } }

        /// <summary>
        /// Same flow as the subdivide group: A fetches the inner path again, while A or B rebuilds
        /// PS with the current segment range and adds BGroup.pg.
        /// </summary>
        public override void Validate(VRenderer renderer, VDevice device, ref BGroup groups)
        {
            base.Validate(renderer, device, ref groups);

            if (groups.HasFlag(BGroup.A))
            {
                cachedPath = Path.Value?.GetPath(renderer, device, cachedPath);
            }
            if (groups.HasFlag(BGroup.A) | groups.HasFlag(BGroup.B))
            {
                ps = new PS(cachedPath, FirstSegment.Value, LastSegment.Value);
                rg = RG.Singleton;
                groups |= BGroup.pg;
            }
        }

        /// <summary>
        /// The parameter set: a reference to the source resource plus the first and last segment
        /// indices.
        /// </summary>
        struct PS : IResourcePSName
        {
            public VResourceRef<VResSplinePath> source;
            public int firstSeg, lastSeg;

            public PS(VResSplinePath path, int first, int last)
            { this.source = new VResourceRef<VResSplinePath>(path); firstSeg = first; lastSeg = last; }

            [Localizable(false)]
            public override string ToString() { return string.Format("PS Select Segments {0}..{1} fom path ({2})", firstSeg, lastSeg, source.ToString() ?? "<null>"); }
            [Localizable(false)] public string GetResourcePSName() { return "Path Select: " + (source.ToString() ?? "<empty>"); }
        }

        class RG : IResourceGenerator
        {
            public static readonly RG Singleton = new RG();

            /// <summary>
            /// Null source resource or null source path gives a resource wrapping null; otherwise
            /// SplinePath.SelectSegments receives both indices unchanged.
            /// </summary>
            public VResource GenerateResource(IVComponent creator, VResourceManager manager, VResource reuse, ValueType parameterSet, VDevice device)
            {
                var ps = (PS)parameterSet;
                var p = ps.source.Resource?.Path?.SelectSegments(ps.firstSeg, ps.lastSeg);
                return new VResSplinePath(manager, p);
            }

            public MemoryPools ResourceMemoryPool { get { return MemoryPools.System; } }
            public Token PerformanceToken { get { return VResourceManager.VResGeometryToken; } }
        }
    }

    /// <summary>
    /// Loads a path from a file URI, or takes it from Cinema4dManager when a tag is linked to this
    /// group.
    /// </summary>
    [MetaData]
    public class PgSplinePathLoader : PgSplinePathBase, ILiveLinkable
    {
        /// <summary>
        /// Each preset only sets File to an internal geometry URI.
        /// </summary>
        internal static readonly IEnumerable<PropertyGroupPreset> PRESETS = new PropertyGroupPreset[]{
            new PropertyGroupPreset<PgSplinePathLoader>("Zalrafen2D", pg => pg.File.SetValue(UriEx.FromAbsoluteUri("internal://Geometries/zalrafen2d.vpath"))),
            new PropertyGroupPreset<PgSplinePathLoader>("Flower2D", pg => pg.File.SetValue(UriEx.FromAbsoluteUri("internal://Geometries/flower2d.vpath"))),
            new PropertyGroupPreset<PgSplinePathLoader>("Helix3D", pg => pg.File.SetValue(UriEx.FromAbsoluteUri("internal://Geometries/helix3d.vpath"))),
        };

        [Editor("Zalrafen.Designer.UriUITypeEditor, Zalrafen.Designer", typeof(UITypeEditor))]
        [OrdinaryProperty(Category = "Path", Sort = 10, BGroup = BGroup.A, Default = null)]
        protected VUri File;

        /// <summary>
        /// When true, the generated resource watches the file URI.
        /// </summary>
        [OrdinaryProperty(Category = "Path", Sort = 20, BGroup = BGroup.A, Default = false)]
        protected VBoolean AutoUpdate;

        public override string DisplayName { get { return DN; } }
        public override string StaticName { get { return DN; } }

        public PgSplinePathLoader(IGroupProperty groupProperty, PropertyGroupPreset preset)
            : base(groupProperty, preset)
        {
            // Without a preset, File defaults to the helix geometry.
            if (preset == null)
                File.SetValue(UriEx.FromAbsoluteUri("internal://Geometries/helix3d.vpath"));
        }

        /// <summary>
        /// On BGroup A, a link whose file the user has since replaced is dropped first. A linked
        /// tag for which the manager returns a path then yields PS_C4D carrying the path's hash, so
        /// a changed path gives a different parameter set. Otherwise a file-based PS is built from
        /// File and AutoUpdate.
        /// </summary>
        public override void Validate(VRenderer renderer, VDevice device, ref BGroup groups)
        {
            base.Validate(renderer, device, ref groups);

            if ((groups & BGroup.A) != 0)
            {
                var c4dMngr = MachineManager.LocalInternal.Cinema4dManager;

                // _LinkedFile is the URI set by OnRegister; a different File value means the user
                // changed the file, so the link is dropped.
                if (_LinkedFile != null && File.Value != _LinkedFile)
                {
                    Cinema4dManager.UnregisterObject(this);
                    _LinkedFile = null;
                }


                Guid cinema4dTag = Cinema4dManager.GetCinema4dTag(this);
                SplinePath sp;
                if (cinema4dTag != Guid.Empty && Cinema4dManager.GetSplinePath(cinema4dTag, out sp))
                {
                    ps = new PS_C4D(cinema4dTag, sp.GetHashCode());
                }
                else
                {
                    ps = new PS(File.Value, AutoUpdate.Value);
                }
                rg = RG.Singleton;
                groups |= BGroup.pg;
            }
        }

        /// <summary>
        /// Adds File's URI only when ShouldSerializeUri reports it, after the base group's URIs.
        /// </summary>
        public override void GetResourceURIs(UriManager uriManager, object context, List<Uri> fillMe)
        {
            base.GetResourceURIs(uriManager, context, fillMe);
            if (File != null && File.ShouldSerializeUri())
                fillMe.Add(File.Value);
        }
        /// <summary>
        /// Bound File values are left alone. A null File.Value compares as false, and a replaced
        /// URI invalidates File's group so Validate loads the new file.
        /// </summary>
        public override void ReplaceResourceURI(Uri oldUri, Uri newUri)
        {
            if (!File.IsBound)
            {
                if (File.Value?.Equals(oldUri) ?? false)
                {
                    File.SetValue(newUri);
                    Invalidate(File.BGroup);
                }
            }
        }

        /// <summary>
        /// Before base serialization, a linked tag's path file is written into File, so the saved
        /// URI matches the linked path. BGroup A is invalidated only when SetValue reports a
        /// change.
        /// </summary>
        protected override void Serialize(ISerializer serializer, StreamingContext context)
        {
            var c4dMgr = MachineManager.IsInitialized ? MachineManager.Local.Cinema4dManager : null;
            if (c4dMgr != null)
            {
                Guid Cinema4dTag = Cinema4dManager.GetCinema4dTag(this);
                if (Cinema4dTag != Guid.Empty)
                {
                    var path = c4dMgr.GetSplinePathFile(Cinema4dTag, true);
                    if (path != null)
                    {
                        if (File.SetValue(path))
                            Invalidate(BGroup.A);
                    }
                }
            }

            base.Serialize(serializer, context);
        }

        /// <summary>
        /// Sets File and _LinkedFile to the same URI, which is what later lets Validate and
        /// UnlinkResource tell whether the user has changed File.
        /// </summary>
        public void OnRegister(Guid guid)
        {
            var uri = MachineManager.Local.Cinema4dManager.GetSplinePathFile(guid, false);
            File.SetValue(uri);
            _LinkedFile = uri;
        }

        Uri _LinkedFile;

        /// <summary>
        /// File is replaced only if it still holds the linked URI, and the site is marked as
        /// needing a save only when the value actually changed. The link is cleared in every case.
        /// </summary>
        public void UnlinkResource(VResource resource, Uri newResourceUri)
        {
            if (File.Value == _LinkedFile)
            {
                if (File.SetValue(newResourceUri))
                    Component.Site.NeedSave = true;
            }
            _LinkedFile = null;
        }

        /// <summary>
        /// File-based parameter set; as an IResourceMessage it also supplies the loading message.
        /// </summary>
        struct PS : IResourceMessage, IResourcePSName
        {
            public Uri URI;
            public bool autoUpdate;

            public PS(Uri uri, bool auto)
            { this.URI = uri; autoUpdate = auto; }

            [Localizable(false)]
            public override string ToString() { return "PS Path (" + (URI?.ToString() ?? "<null>") + ")"; }
            [Localizable(false)]
            public ResourceMessageEventArgs GetMessage() { return new ResourceMessageEventArgs("Loading path {0}", URI?.ToString() ?? "<null>"); }
            [Localizable(false)]
            public string GetResourcePSName() { return  "Path Loader: " + (URI?.ToString() ?? "<empty>"); }

        }

        /// <summary>
        /// Parameter set for a linked tag; Hash is the path's hash taken at validation.
        /// </summary>
        struct PS_C4D : IResourcePSName
        {
            public Guid Cinema4dTag;
            public int Hash;

            public PS_C4D(Guid tag, int hash)
            { this.Cinema4dTag = tag; this.Hash = hash; }
            public string GetResourcePSName() { return String.Format("Path Loader: Cinema4d Tag {0}", Cinema4dTag); }
        }

        class RG : IResourceGenerator
        {
            public static readonly RG Singleton = new RG();
            /// <summary>
            /// Builds the path according to the parameter-set type. Any failure still returns a
            /// VResSplinePath, wrapping a null path.
            /// </summary>
            public VResource GenerateResource(IVComponent creator, VResourceManager manager, VResource reuse, ValueType parameterSet, VDevice device)
            {
                Uri uri = null;
                SplinePath p = null;
                switch (parameterSet)
                {
                    case PS ps:
                        // A null URI skips loading, leaving the resource empty and unwatched.
                        if (ps.URI != null)
                        {
                            if (manager.Renderer.Progress != null)
                                manager.Renderer.Progress.Message(SR.E20833, ps.URI);
                            try
                            {
                                using (var stream = manager.Renderer.UriManager.GetReadStream(ps.URI))
                                {
                                    switch (System.IO.Path.GetExtension(ps.URI.ToString()).ToLower())
                                    {
                                        case ".json":
                                        case ".vpath":
                                            p = SplinePath.FromJSON(stream);
                                            break;
                                        case ".svg":
                                            p = SplinePath.FromSVG(stream);
                                            break;
                                    }
                                }
                            }
                            catch (Exception ex)
                            {
                                VLog.Error(creator, string.Format(SR.E20065, ps.URI), ex, VPopup.Never);
                            }

                            // The watch URI is taken from a URI whose load was attempted, even
                            // when that load failed.
                            if (ps.autoUpdate)
                                uri = ps.URI;
                        }
                        break;
                    case PS_C4D psc4d:
                        // The returned bool is ignored, so p keeps whatever the out parameter
                        // received.
                        Cinema4dManager.GetSplinePath(psc4d.Cinema4dTag, out p);
                        break;
                }

                var rm = new VResSplinePath(manager, p);
                if (uri != null) rm.Watch(uri);

                // Tag-based resources are registered with the manager under their tag. The dispose
                // callback is set only when none exists, and it unregisters the resource again.
                if (parameterSet is PS_C4D psc4d2)
                {
                    var c4dMgr = Zalrafen.Kernel.Sys.MachineManager.LocalInternal.Cinema4dManager;
                    c4dMgr.RegisterPathResource(psc4d2.Cinema4dTag, rm, false);

                    if (rm.OnDisposeResource == null)
                        rm.OnDisposeResource = (rm2) => { c4dMgr.UnRegisterPathResource(psc4d2.Cinema4dTag, rm2); };
                }
                return rm;
            }
            public MemoryPools ResourceMemoryPool { get { return MemoryPools.System; } }
            public Token PerformanceToken { get { return VResourceManager.VResGeometryToken; } }
        }
    }

    /// <summary>
    /// Component that hosts one spline-path group and publishes its resource as PathResource.
    /// </summary>
    [MetaData]
    [CustomVerbs("Zalrafen.Designer.Wizards.SplinePathCV, Zalrafen.Designer", typeof(ICustomVerbs))]
    public class SplinePathProvider : VComponent, IUriLoader, ILiveEvents, IDynamicIcon, IProviderNode
    {
        /// <summary>
        /// The top group may be a loader, subdivide or select-segments group.
        /// </summary>
        [PropertyGroupOption(typeof(PgSplinePathLoader), typeof(PgSplinePathSubdivide), typeof(PgSplinePathSelectSegments))]
        [OrdinaryProperty(Category = "Setup", BGroup = BGroup.A)]
        protected VGroupProperty<PgSplinePathBase> Path;

        /// <summary>
        /// The output lives in lowercase BGroup.a, which ValidateComponent2 adds after storing a
        /// new resource.
        /// </summary>
        [OrdinaryProperty(BGroup = BGroup.a, Category = "Path", Sort = 10)]
        protected VResourceProperty<VResSplinePath> PathResource;

        public SplinePathProvider(VSite site, string name) : base(site, name)
        {
            Path.SelectPreset<PgSplinePathLoader>();
        }

        internal VGroupProperty<PgSplinePathBase> PathProperty { get { return Path; } }

        #region IProvideNode Implementation

        public VProperty SourceProperty { get { return Path; } }

        public VProperty OutputProperty { get { return PathResource; } }

        #endregion

        #region Validation

        /// <summary>
        /// The component reacts to BGroup A and to BGroup.PG changes reported by its groups.
        /// </summary>
        protected override BGroup InputGroups { get { return BGroup.A | BGroup.PG; } }

        /// <summary>
        /// On A, the group is validated first so that its rg and ps are set, and only then is
        /// GetPath called with the current output as the old resource.
        /// </summary>
        protected override BGroup ValidateComponent2(VRenderer renderer, VDevice device, BGroup groups)
        {
            if ((groups & BGroup.A) != 0)
            {
                Path.Validate(renderer, device);
                var res = Path.Value.GetPath(renderer, device, PathResource.Resource);
                PathResource.SetValue(res);
                groups |= BGroup.a;
            }
            return base.ValidateComponent2(renderer, device, groups);
        }

        #endregion

        #region Component Messages

        public Uri[] GetURIs(UriManager uriManager, object context)
        {
            List<Uri> uris = new List<Uri>();
            GetResourceURIsFromPropertyGroups(uriManager, context, uris);
            return uris.ToArray();
        }

        public bool SetNewUri(Uri newUri, Uri oldUri, bool test)
        {
            // Always reports success, whether or not any group held oldUri. A test call does not
            // perform the replacement.
            if (!test)
                ReplaceURIsInPropertyGroups(oldUri, newUri);
            return true;
        }

        #endregion

        #region Cinema 4d Sync

        /// <summary>
        /// Acts only when the top group is a loader: it registers the new tag and invalidates
        /// BGroup A, so Validate builds a tag-based parameter set.
        /// </summary>
        public void OnCinema4DTagChanged(Guid newTag)
        {
            if (Path.Value is PgSplinePathLoader prop)
            {
                Cinema4dManager.RegisterObject(newTag, prop);
                prop.Invalidate(BGroup.A);
            }
        }

        #endregion

        #region IDynamicIcon

        /// <summary>
        /// Icon index follows the top group's type: 1 loader, 2 subdivide, 3 select segments, 0 for
        /// anything else or none.
        /// </summary>
        public D2.Image GetImage(IClassIconProvider classIconProvider, VRenderer renderer)
        {
            int i = 0;
            if (Path.Value is PgSplinePathLoader)
                i = 1;
            else if (Path.Value is PgSplinePathSubdivide)
                i = 2;
            else if (Path.Value is PgSplinePathSelectSegments)
                i = 3;
            return classIconProvider.GetClassIcon(GetType(), i);
        }

        #endregion

        #region Alias

        /// <summary>
        /// Each alias creates the provider with a specific group preset selected and expanded.
        /// </summary>
        [MetaData]
        public class AliasLoader : VComponentAlias<SplinePathProvider>
        {
            protected override void OnInstanceCreated(SplinePathProvider c)
            {
                c.PathProperty.SelectPreset<PgSplinePathLoader>().Collapsed = false;
            }
        }

        [MetaData]
        public class AliasSubdivide : VComponentAlias<SplinePathProvider>
        {
            protected override void OnInstanceCreated(SplinePathProvider c)
            {
                c.PathProperty.SelectPreset<PgSplinePathSubdivide>().Collapsed = false;
            }
        }

        [MetaData]
        public class AliasSelectSegments : VComponentAlias<SplinePathProvider>
        {
            protected override void OnInstanceCreated(SplinePathProvider c)
            {
                c.PathProperty.SelectPreset<PgSplinePathSelectSegments>().Collapsed = false;
            }
        }

        #endregion

    }


}
