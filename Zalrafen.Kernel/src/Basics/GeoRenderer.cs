/*
 * GeoRenderer is a mesh component whose geometry comes from one selectable property group
 * (primitive shapes, a mesh loader or a spline path), with subset and frame selection, an optional
 * local transform and optional skinning matrices. Its nested ABS render node builds the world
 * matrix from that transform and the parent world. Around drawing, it pushes and pops world state
 * and packs the skinning matrices into Vector4 rows. Streams written by the older per-shape
 * component types are converted through Importer. Deserialize reads the legacy properties in a
 * fixed order, OnDeserialization adjusts their values and selects the matching preset, and a later
 * deserialization callback migrates them into that preset. The Alias classes create a GeoRenderer
 * with a given geometry preset already selected.
 */
using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.Drawing;
using System.Linq;
using System.Runtime.Serialization;
using SlimDX;
using Zalrafen.Kernel;
using Zalrafen.Kernel.CModel;
using Zalrafen.Kernel.Engine;
using Zalrafen.Kernel.Gfx;
using Zalrafen.Kernel.IO;
using Zalrafen.Kernel.Sys;
using Matrix = SlimDX.Matrix;
using Vector4 = Zalrafen.Kernel.Engine.Vector4;


namespace Zalrafen.Basics
{
    /// <summary>
    /// Renders the mesh produced by whichever geometry preset is selected, and exposes it to help
    /// filtering, URI replacement and category sorting through the implemented interfaces.
    /// </summary>
    [CustomVerbs("Zalrafen.Designer.Wizards.MeshLoaderCV, Zalrafen.Designer", typeof(ICustomVerbs))]
    [MetaData]
    public class GeoRenderer : VMeshBase, IManagedCategories, IFinalDeserializationCallback, ILocalTransformationEmbedded, IUriLoader, IHelpFilter
    {
        /// <summary>
        /// The selected preset supplies the mesh in GetGeometryUnchecked, the help tag used by
        /// IHelpFilter.Filter and the icon in GetImage; changes to it fall under BGroup.A, which
        /// resets the cached bounding box.
        /// </summary>
        [PropertyGroupOption(typeof(PgRectangle), typeof(PgRoundedRectangle), typeof(PgCube), 
                                    typeof(PgSphere), typeof(PgCircle), typeof(PgCylinder), typeof(PgCone), 
                                    typeof(PgTorus), typeof(PgMeshLoader), typeof(PgSplinePathGeo),
                                    null, typeof(PgGeometryProperty))]
        [OrdinaryProperty(Category = "Mesh", Sort = 1, BGroup = BGroup.A)]
        internal VGroupProperty<PgGeometryBase> Geometry;

        /// <summary>
        /// Index of the single subset to draw, or -1 to draw every subset; ValidateComponent2
        /// copies it into subset2render, raising anything below -1 to -1.
        /// </summary>
        [OrdinaryProperty(Category = "Mesh", Sort = 2, BGroup = BGroup.B, Group = 1, Default = -1, Min = -1)]
        internal VInt32 Subset;

        /// <summary>
        /// Animation frame to draw; ValidateComponent2 copies it into frame2render, raising
        /// negative values to 0.
        /// </summary>
        [OrdinaryProperty(Category = "Mesh", Sort = 3, BGroup = BGroup.B, Group = 1, Default = 0.0f, Min = 0.0f)]
        internal VSingle Frame;

        /// <summary>
        /// The "None" option leaves Transform.Value null, in which case ABS.Validate2 uses the
        /// parent world matrix unchanged.
        /// </summary>
        [PropertyGroupOption("None", typeof(PgTransformationAxis), typeof(PgTransformationMatrix))]
        [OrdinaryProperty(Category = "Transform", Sort = 4, BGroup = BGroup.B, Group = 2)]
        internal VGroupProperty<PgTransformationBase> Transform;

        /// <summary>
        /// Matrices packed by ABS.Setup into four Vector4 values each; together with SkinRoot they
        /// also make Setup push world state.
        /// </summary>
        [OrdinaryProperty(Category = "Skinning", Sort = 5, BGroup = BGroup.C, Group = 3)]
        internal VArray<Matrix> SkinningMatrices;

        /// <summary>
        /// When set, ABS.ApplyWorld uses the matrix of this anchor's first AnchorData entry as the
        /// model-to-world matrix instead of the computed world.
        /// </summary>
        [OrdinaryProperty(Category = "Skinning", Sort = 6, BGroup = BGroup.C, Group = 3)]
        internal VController<IWorldAnchor> SkinRoot;
        // ----------------------------------------------------------------

        private static void ToolboxHelpFilter(Type itemType, HelpInfo helpInfo)
        {
            // The predicate accepts every entry, so the toolbox item shows no help entries at all.
            helpInfo.HideEntries(s => true);
        }

        /// <summary>
        /// Keeps only the help entries whose tag equals the selected geometry's HelpTag; with no
        /// geometry selected the compared tag is null, so every non-null entry is hidden.
        /// </summary>
        void IHelpFilter.Filter(HelpInfo helpInfo)
        {
            helpInfo.HideEntries(s => (Geometry?.Value?.HelpTag != s));
        }

        /// <summary>
        /// All three property bands plus the property-group band trigger ValidateComponent2 when
        /// they change.
        /// </summary>
        protected override BGroup InputGroups
        {
            get { return BGroup.A | BGroup.B | BGroup.C | BGroup.PG; }
        }

        /// <summary>
        /// Category order handed out by IManagedCategories.GetSortedCats; the first entry is the
        /// Geometry field name itself.
        /// </summary>
        [Localizable(false)]
        private static string[] SORTED = new[] {
            nameof(Geometry), SR.Mesh_Module, "Transform", "Skinning", "State"
        };

        /// <summary>
        /// Categories that start collapsed, returned by IManagedCategories.GetDefaultCollapsed.
        /// </summary>
        [Localizable(false)]
        private static string[] COLLAPSED = new[] {
            "Skinning",
        };

        /// <summary>
        /// Cached, clamped copy of Subset; -1 means all subsets.
        /// </summary>
        private int subset2render = -1;
        /// <summary>
        /// Cached, clamped copy of Frame, never below 0 once ValidateComponent2 has run.
        /// </summary>
        private float frame2render = 0.0f;
        /// <summary>
        /// Starts at 1, so until a geometry has been created only subset 0 can pass
        /// ShouldRenderSubset; afterwards it holds the last non-null mesh's subset count.
        /// </summary>
        private int subsetCount = 1;

        public GeoRenderer(VSite site, [Localizable(false)]string name)
            : base(site, name)
        {
            // The generic geometry-property preset is selected and expanded by default; Alias
            // subclasses select their own preset afterwards in OnInstanceCreated.
            Geometry.SelectPreset<PgGeometryProperty>().Collapsed = false;
            // Rebuilds the visible property set after the preset selection above.
            __RefreshProperties();
        }

        /// <summary>
        /// Each render node is an ABS, which adds the local transform and skinning handling.
        /// </summary>
        protected override AbsNodeBase CreateAbsNode()
        {
            return new ABS(this);
        }

        // ----------------------------------------------------------------
        #region Alias classes

        [MetaData("Zalrafen.Basics.GeoRenderer+Alias")]
        public class Alias<PG> : VComponentAlias<GeoRenderer>, IComponentAlias
            where PG : PgGeometryBase
        {
            /// <summary>
            /// Runs after construction, so this preset replaces the default one chosen in the
            /// GeoRenderer constructor.
            /// </summary>
            protected override void OnInstanceCreated(GeoRenderer geo)
            {
                geo.Geometry.SelectPreset<PG>();
            }
        }

        /// <summary>
        /// Toolbox entry that creates a GeoRenderer with the mesh loader preset selected.
        /// </summary>
        [MetaData]
        public class AliasMeshLoader : Alias<PgMeshLoader>
        {
        }

        [MetaData]
        public class AliasRectangle : Alias<PgRectangle>
        {
        }

        [MetaData]
        public class AliasRoundedRectangle : Alias<PgRoundedRectangle>
        {
        }

        [MetaData]
        public class AliasCube : Alias<PgCube>
        {
        }

        [MetaData]
        public class AliasSphere : Alias<PgSphere>
        {
        }

        [MetaData]
        public class AliasCircle : Alias<PgCircle>
        {
        }

        [MetaData]
        public class AliasCylinder : Alias<PgCylinder>
        {
        }

        [MetaData]
        public class AliasCone : Alias<PgCone>
        {
        }

        [MetaData]
        public class AliasTorus : Alias<PgTorus>
        {
        }

        [MetaData]
        public class AliasSplinePath : Alias<PgSplinePathGeo>
        {
        }

        #endregion

        // ----------------------------------------------------------------
        #region ABS

        protected class ABS : VMeshBase.ABS, IAbsWorld
        {
            /// <summary>
            /// Owning component, read on every validate and render call for Transform,
            /// SkinningMatrices and SkinRoot.
            /// </summary>
            private GeoRenderer georenderer;
            /// <summary>
            /// Cached model-to-world matrix; recomputed in Validate2 only while the Inactive or
            /// World groups are invalid.
            /// </summary>
            private Matrix world;
            /// <summary>
            /// Decided once in the constructor; selecting or removing a mesh loader preset later
            /// does not change it for this node.
            /// </summary>
            private bool isMeshLoader;

            /// <summary>
            /// Sets isMeshLoader as soon as any property group holds a PgMeshLoader value and stops
            /// scanning at the first match.
            /// </summary>
            public ABS(GeoRenderer r)
                : base(r)
            {
                georenderer = r;
                // Identity until the first Validate2 computes a real world matrix.
                world = Matrix.Identity;
                if (georenderer.PropertyGroups != null && georenderer.propertyGroups.Count > 0)
                    foreach (var pg in georenderer.PropertyGroups)
                    {
                        if (pg.Value is PgMeshLoader)
                        {
                            isMeshLoader = true;
                            break;
                        }
                    }
            }

            /// <summary>
            /// Mesh loader nodes use their own blocking pass and then call Validate2 directly;
            /// every other node goes through the base implementation.
            /// </summary>
            public override void Validate(VRenderer renderer, VDevice device)
            {
                if (isMeshLoader)
                {
                    bool blocked;
                    // Blocking is recomputed only while blocking, alpha or inactive state is
                    // marked invalid.
                    if ((InvalidGroups & AbsGroup.InactiveBlockingAndAlpha) != 0)
                    {
                        AbsBlocked blkFlags = Blocking.BlockFlags;
                        // A manual block is added when the linkable is blocked, when an alpha node
                        // reports AutoBlocked, or when BlockedInternal is nonzero.
                        if (Linkable.__blocked || ((this is IAbsAlpha) && ((IAbsAlpha)this).AutoBlocked) || BlockedInternal != 0)
                            blkFlags |= AbsBlocked.Manual;

                        bool notMissingDep = false;
                        // A negative BlockedInternal moves one step toward zero per pass, and for
                        // that pass the Blocking and Alpha groups stay invalid, so the next
                        // Validate evaluates them again; for example -2 takes two passes before it
                        // stops forcing the block.
                        if (BlockedInternal < 0)
                        {
                            BlockedInternal++;
                            notMissingDep = true;
                        }

                        // InvalidateBlocking runs only when the flags actually change, so
                        // repeating a pass with the same result causes no further invalidation.
                        if (this.blockFlags != blkFlags)
                        {
                            this.blockFlags = blkFlags;
                            InvalidateBlocking();
                        }

                        if (!notMissingDep)
                            InvalidGroups &= ~((AbsGroup.Blocking) | (AbsGroup.Alpha));

                        if ((InvalidGroups & AbsGroup.Inactive) != 0)
                            Inactive = Linkable.__inactive;
                    }

                    // Read after the update above, so it reflects the current pass's flags.
                    blocked = (blockFlags & AbsBlocked.Manual) != 0;

                    // Validate2 runs even while blocked, so the world matrix and geometry stay
                    // current.
                    Validate2(renderer, device, false);

                    // While blocked, the invalid groups are kept so the blocking decision is made
                    // again on the next pass.
                    if (!blocked)
                        InvalidGroups = AbsGroup.None;
                }
                else
                    base.Validate(renderer, device);
            }
            
            protected override void Validate2(VRenderer renderer, VDevice device, bool manualBlocked)
            {
                // The world matrix is rebuilt when the node's activity or its parent world
                // changes.
                if ((InvalidGroups & AbsGroup.InactiveWorld) != 0)
                {
                    PgTransformationBase tr = georenderer.Transform.Value;
                    // An inactive component, no transform, a disabled transform or an identity
                    // transform all leave the parent world matrix unchanged.
                    if (georenderer.__inactive || tr == null || !tr.IsEnabled || tr.useMatrixIsIdentity)
                        world = World.WorldMatrix;
                    else
                    {
                        Matrix local2world = World.WorldMatrix;
                        // SlimDX uses row vectors, so world = local * parent applies the local
                        // transform first; for example a local translation of (1,0,0) under a
                        // parent scaled by 2 moves the model 2 units in world space.
                        Matrix.Multiply(ref tr.useMatrix, ref local2world, out world);
                    }
                    // Tells dependants that WorldMatrix has changed.
                    InvalidateWorld();
                }
                // These bits are cleared before the base call.
                InvalidGroups &= ~AbsGroup.T2b;

                base.Validate2(renderer, device, manualBlocked);
            }

            protected override bool Setup(VRenderer renderer, VDevice device, VRenderContext context)
            {
                // Nothing is set up on devices that are neither filtered nor set to render
                // unfiltered; Restore returns early under the same test.
                if (!device.IsFiltered && !device.RenderUnfiltered)
                    return false;

                PgTransformationBase tr = georenderer.Transform.Value;
                // World state is pushed only with an enabled transform, or with both skinning
                // matrices and a skin root; Restore tests the same condition so each push gets
                // exactly one restore.
                if ((tr != null && tr.IsEnabled) || ((georenderer.SkinningMatrices != null && georenderer.SkinningMatrices.Value != null) && (georenderer.SkinRoot != null && georenderer.SkinRoot.Value != null)))
                {
                    device.VRS.World.Setup(this);
                }

                Matrix[] mx = georenderer.SkinningMatrices == null ? null : georenderer.SkinningMatrices.Value;
                if (mx != null)
                {
                    // Each matrix becomes four Vector4 values holding its columns, that is, it is
                    // transposed; for example 3 matrices give 12 vectors. The array is reallocated
                    // only when that count changes.
                    int cnt = mx.Length * 4;
                    if (this.skinMatrices == null || this.skinMatrices.Length != cnt)
                        this.skinMatrices = new Vector4[cnt];
                    int o = 0;
                    for (int i = 0; i < mx.Length; i++)
                    {
                        var m = mx[i];
                        this.skinMatrices[o++] = new Vector4(m.M11, m.M21, m.M31, m.M41);
                        this.skinMatrices[o++] = new Vector4(m.M12, m.M22, m.M32, m.M42);
                        this.skinMatrices[o++] = new Vector4(m.M13, m.M23, m.M33, m.M43);
                        this.skinMatrices[o++] = new Vector4(m.M14, m.M24, m.M34, m.M44);
                    }
                }
                else
                    this.skinMatrices = null;

                return base.Setup(renderer, device, context);
            }

            protected override void Restore(VRenderer renderer, VDevice device, VRenderContext context)
            {
                // Mirrors the early return in Setup, so no state is restored that was never set
                // up.
                if (!device.IsFiltered && !device.RenderUnfiltered)
                    return;

                // The base state is restored before the world state, the reverse of Setup, which
                // pushes world state before calling the base.
                base.Restore(renderer, device, context);
                PgTransformationBase tr = georenderer.Transform.Value;
                if ((tr != null && tr.IsEnabled) || ((georenderer.SkinningMatrices != null && georenderer.SkinningMatrices.Value != null) && (georenderer.SkinRoot != null && georenderer.SkinRoot.Value != null)))
                    device.VRS.World.Restore();
            }

            public GeoSystem GetGeoSystem
            {
                get { return World.GetGeoSystem; }
            }

            public Matrix WorldMatrix
            {
                get { return world; }
            }

            public void ApplyWorld(VDevice device)
            {
                // The skin root's matrix replaces the computed world, so the transform set in
                // Validate2 does not apply here while skinning is active.
                if (georenderer.SkinningMatrices != null && georenderer.SkinRoot.Value != null)
                {
                    var root = georenderer.SkinRoot.Value.AnchorData.FirstOrDefault();
                    Matrix rootMatrix = root.Matrix;
                    // Takes the first AnchorData entry of the skin root as the model-to-world
                    // matrix.
                    device.GfxState.SetMs2Ws(ref rootMatrix);
                }
                else
                    device.GfxState.SetMs2Ws(ref world);
            }
        }
        #endregion

        // ----------------------------------------------------------------
        #region IUriLoader Members

        public Uri[] GetURIs(UriManager uriManager, object context)
        {
            // Collects every resource URI the property groups refer to.
            List<Uri> lst = new List<Uri>();
            base.GetResourceURIsFromPropertyGroups(uriManager, context, lst);
            return lst.ToArray();
        }

        public bool SetNewUri(Uri newUri, Uri oldUri, bool test)
        {
            // In test mode nothing is changed; the replacement is done only when test is false.
            if (!test)
                base.ReplaceURIsInPropertyGroups(oldUri, newUri);
            // Replacement is always reported as possible.
            return true;
        }

        #endregion

        // ----------------------------------------------------------------
        #region Serialize / Deserialize

        protected override void Serialize(ISerializer serializer, StreamingContext context)
        {
            base.Serialize(serializer, context);
            // Written after the base data; the matching ReadVersion(1) is in the non-legacy branch
            // of Deserialize.
            serializer.WriteVersion(1);
        }

        /// <summary>
        /// Temporary holder for the properties of a legacy shape component. It is presented to
        /// JsonSelection.Migrate as a value source and keeps the site in update mode from
        /// construction until DisposeAll.
        /// </summary>
        class Importer : IValueSelectionObject
        {
            public VComponent Component { get; private set; }
            public IDeserializer Deserializer { get; private set; }
            public Type PgType { get; private set; }
            public byte Version { get; private set; }

            /// <summary>
            /// Looks up only deserialized properties; values added through AddValue are not visible
            /// here and give null.
            /// </summary>
            public object this[string name]
            {
                get
                {
                    VProperty p;
                    if (properties.TryGetValue(name, out p))
                        return p.Value;
                    return null;
                }
            }

            /// <summary>
            /// Legacy properties read from the stream, keyed by their old names; the Importer owns
            /// and disposes them.
            /// </summary>
            Dictionary<string, VProperty> properties = new Dictionary<string, VProperty>();
            /// <summary>
            /// Replacement values created during fix-up, such as the combined cylinder subsets.
            /// </summary>
            Dictionary<string, object> values = new Dictionary<string,object>();

            /// <summary>
            /// Collects migration warnings; Migrate disposes it and logs the messages if there are
            /// any.
            /// </summary>
            JsonSelection.MigrationIssues issues = new JsonSelection.MigrationIssues(null);

            public Importer(VComponent component, IDeserializer deserializer, Type pgType, byte maxKnownVersion)
            {
                Component = component;
                Deserializer = deserializer;
                PgType = pgType;
                // Reads the legacy stream version; Deserialize compares it with the thresholds
                // that decide which optional properties exist.
                Version = deserializer.ReadVersion(maxKnownVersion);

                // Paired with EndUpdate in DisposeAll, which Migrate always reaches through its
                // finally block.
                Component.Site.BeginUpdate();
            }

            public void AddValue(string name, object value)
            {
                values.Add(name, value);
            }

            /// <summary>
            /// Reads one property object per tuple in the given order, so the tuple order must
            /// match the stream exactly. Each property gets a writable descriptor with the legacy
            /// name and the declared type, and a repeated name replaces the earlier entry.
            /// </summary>
            public void ReadInputProperties(params (string name, Type type)[] props)
            {
                if (props != null)
                {
                    foreach (var p in props)
                    {
                        VProperty prop = (VProperty)Deserializer.ReadObject();
                        properties[p.name] = prop;
                        prop.SetVPD(new VDeprecatedPropertyDescriptor(prop, Component, p.type, p.name, false));
                    }
                }
            }

            /// <summary>
            /// Like ReadInputProperties but without attaching a descriptor.
            /// </summary>
            public void ReadProperties(params string[] names)
            {
                if (names != null)
                    foreach (var n in names)
                        properties[n] = ((VProperty)Deserializer.ReadObject());
            }

            public void DisposeAll()
            {
                // Disposes every remaining legacy property, clears both maps and ends the update
                // begun in the constructor.
                foreach (var p in properties.Values)
                    p.Dispose();
                properties.Clear();
                values.Clear();

                Component.Site.EndUpdate();
            }

            /// <summary>
            /// Removes the named entries from both maps. Bound or exposed properties are reported
            /// as an issue before disposal, and names that are absent are skipped.
            /// </summary>
            public void DisposeProperties(params string[] names)
            {
                if (names != null)
                    foreach (var n in names)
                    {
                        VProperty prop;
                        if (properties.TryGetValue(n, out prop))
                        {
                            if (prop.IsBound || prop.IsExposed)
                                issues.Add($"Deprecated property '{n}' deleted. Possible bindings, exposings or animations lost!");
                            prop.Dispose();
                            properties.Remove(n);
                        }
                        values.Remove(n);
                    }
            }

            public void SetPG(IGroupProperty geometry)
            {
                // Selects the preset of the legacy type on the target group without migrating any
                // data; Migrate later fills it.
                PropertyGroup pg = geometry.SelectPreset(PgType, null, MigrationData.None);
            }

            public void Migrate(PropertyGroup targetPg)
            {
                // Issues are disposed by the using block, and DisposeAll runs even if migration
                // throws, so the legacy properties are released and the site update is closed.
                using (issues)
                    try
                    {
                        JsonSelection.Migrate(this, targetPg, issues, MigrationData.All);
                    }
                    finally
                    {
                        DisposeAll();
                    }

                // Issues are logged as an error on the component without a popup.
                if (issues.Count > 0)
                    VLog.Error(Component, string.Format("Importing deprecated geometry: {0} issues\n{1}", issues.Count, issues.AllMessages), VPopup.Never);
            }

            #region IValueSelectionObject Members

            VSite IValueSelectionObject.Site
            {
                get { return Component.Site; }
            }

            /// <summary>
            /// Produces the legacy properties whose Get succeeds, followed by every plain value.
            /// The fix-ups dispose a property before adding a value of the same name, so a name
            /// does not appear twice.
            /// </summary>
            IEnumerable<IValueSelectionItem> IValueSelectionObject.GetItems(JsonSerializerContext context)
            {
                foreach (var p in properties)
                {
                    string msg;
                    object value;
                    if (((IValueSelectionItem)p.Value).Get(null, out msg, out value))
                        yield return new SimpleValueSelectionItem(p.Key, value);
                }

                foreach (var v in values)
                    yield return new SimpleValueSelectionItem(v.Key, v.Value);

            }

            /// <summary>
            /// Only real properties count as members; plain values are reachable only through
            /// GetItems.
            /// </summary>
            bool IValueSelectionObject.TryGetMember(string name, out IMember member)
            {
                VProperty p;
                if (properties.TryGetValue(name, out p))
                {
                    member = p;
                    return true;
                }
                member = null;
                return false;
            }

            /// <summary>
            /// Always names the target property group type, and adds a property-group id when the
            /// context supplies one.
            /// </summary>
            IEnumerable<KeyValuePair<string, object>> IValueSelectionObject.GetMetaData(JsonSerializerContext context)
            {
                yield return JsonSelection.NS_PROPERTYGROUP(PgType);
                KeyValuePair<string, object> pgNS;
                if (JsonSelection.PID(context, out pgNS))
                    yield return pgNS;
            }
            #endregion

            /// <summary>
            /// Describes a legacy property under its old name and type so it can be read and
            /// written during migration; it cannot be reset and is never serialized.
            /// </summary>
            private class VDeprecatedPropertyDescriptor : VPropertyDescriptor
            {
                Type pType;
                bool readOnly;

                public VDeprecatedPropertyDescriptor(VProperty vProperty, object owner, Type pType, string name, bool readOnly)
                    : base(name, owner, vProperty)
                {
                    this.pType = pType;
                    this.readOnly = readOnly;
                }

                public override bool IsReadOnly
                {
                    get { return readOnly; }
                }

                public override bool CanResetValue(object component)
                {
                    return false;
                }

                public override void ResetValue(object component)
                {
                }

                public override Type ComponentType
                {
                    // The component type is the property owner's runtime type, not a type fixed at
                    // construction.
                    get { return vProperty.Owner.GetType(); }
                }

                public override object GetValue(object component)
                {
                    return vProperty.Value;
                }

                public override void SetValue(object component, object value)
                {
                    // Writes are ignored on read-only descriptors; Importer always creates them
                    // writable.
                    if (!readOnly)
                        vProperty.Value = value;
                }

                public override Type PropertyType
                {
                    get { return pType; }
                }

                public override bool ShouldSerializeValue(object component)
                {
                    return false;
                }
            }
        }

        /// <summary>
        /// For streams from the old shape classes, the legacy properties are read in each type's
        /// stored order after the base data and parked for later fix-up. Otherwise only this
        /// class's version number follows.
        /// </summary>
        [Localizable(false)]
        protected override void Deserialize(IDeserializer deserializer, StreamingContext context)
        {
            base.Deserialize(deserializer, context);

            string orgType;
            // The original type name tells which legacy layout follows.
            var restoreImporter = deserializer.TryGetOriginalType(out orgType);
            if (restoreImporter)
            {
                Importer importer = null;
                switch (orgType)
                {
                    case "Zalrafen.Basics.VRectangle":
                        // 3 is the highest legacy version accepted; files older than version 3
                        // still contain an integer Texture field that must be read to stay
                        // aligned.
                        importer = new Importer(this, deserializer, typeof(PgRectangle), 3);

                        importer.ReadInputProperties(("SizeX", typeof(float)), ("SizeY", typeof(float)));
                        importer.ReadInputProperties(("AlignX", typeof(VAlignmentX)), ("AlignY", typeof(VAlignmentY)));
                        importer.ReadInputProperties(("TessellationX", typeof(int)), ("TessellationY", typeof(int)));
                        if (importer.Version < 3)
                            importer.ReadInputProperties(("Texture", typeof(int))); // enum
                        importer.ReadInputProperties(("Normalize", typeof(bool)));
                        break;

                    case "Zalrafen.Basics.VRoundedRectangle":
                        importer = new Importer(this, deserializer, typeof(PgRoundedRectangle), 1);

                        importer.ReadInputProperties(("SizeX", typeof(float)), ("SizeY", typeof(float)));
                        importer.ReadInputProperties(("AlignX", typeof(VAlignmentX)), ("AlignY", typeof(VAlignmentY)));
                        importer.ReadInputProperties(("TessellationX", typeof(int)), ("TessellationY", typeof(int)), ("TessellationRoundness", typeof(int)));
                        importer.ReadInputProperties(("Texture", typeof(TextureModeRR)), ("SubsetFilled", typeof(bool)), ("Normalize", typeof(bool)));
                        importer.ReadInputProperties(("RoundedTopLeft", typeof(bool)), ("RoundedBottomLeft", typeof(bool)), ("RoundedTopRight", typeof(bool)), ("RoundedBottomRight", typeof(bool)));
                        importer.ReadInputProperties(("RoundedAlignment", typeof(RoundedAlignmentTypes)), ("RoundedSize", typeof(float)));
                        break;

                    case "Zalrafen.Basics.VCube":
                        importer = new Importer(this, deserializer, typeof(PgCube), 2);

                        importer.ReadInputProperties(("SizeX", typeof(float)), ("SizeY", typeof(float)), ("SizeZ", typeof(float)));
                        importer.ReadInputProperties(("AlignX", typeof(VAlignmentX)), ("AlignY", typeof(VAlignmentY)), ("AlignZ", typeof(VAlignmentZ)));
                        importer.ReadInputProperties(("TessellationX", typeof(int)), ("TessellationY", typeof(int)), ("TessellationZ", typeof(int)));
                        importer.ReadInputProperties(("Texture", typeof(TextureMode3D)), ("BevelRadius", typeof(float)), ("TessellationBevel", typeof(int)));
                        break;

                    case "Zalrafen.Basics.VCircle":
                        importer = new Importer(this, deserializer, typeof(PgCircle), 1);

                        importer.ReadInputProperties(("SizeX", typeof(float)), ("SizeY", typeof(float)));
                        importer.ReadInputProperties(("Hole", typeof(float)), ("AngleStart", typeof(float)), ("Angle", typeof(float)));
                        importer.ReadInputProperties(("AlignX", typeof(VAlignmentX)), ("AlignY", typeof(VAlignmentY)));
                        importer.ReadInputProperties(("TessellationRing", typeof(int)), ("TessellationSegment", typeof(int)));
                        importer.ReadInputProperties(("Texture", typeof(TextureMode)));
                        break;

                    case "Zalrafen.Basics.VCylinder":
                        importer = new Importer(this, deserializer, typeof(PgCylinder), 2);
                    
                        importer.ReadInputProperties(("SizeX", typeof(float)), ("SizeY", typeof(float)), ("SizeZ", typeof(float)));
                        importer.ReadInputProperties(("Hole", typeof(float)), ("AngleStart", typeof(float)), ("Angle", typeof(float)));
                        importer.ReadInputProperties(("AlignX", typeof(VAlignmentX)), ("AlignY", typeof(VAlignmentY)), ("AlignZ", typeof(VAlignmentZ)));
                        importer.ReadInputProperties(("SubsetTop", typeof(bool)), ("SubsetBottom", typeof(bool)), ("SubsetOuterHull", typeof(bool)), ("SubsetInnerHull", typeof(bool)), ("SubsetCover", typeof(bool)));
                        importer.ReadInputProperties(("TessellationRing", typeof(int)), ("TessellationSegment", typeof(int)), ("TessellationDepth", typeof(int)));
                        importer.ReadInputProperties(("Texture", typeof(TextureMode)), ("TextureCover", typeof(ApertureCoverMode)));
                        // Bevel settings exist only in version 2 and later; older files lack them,
                        // so SubsetBevelRound is then absent from the importer.
                        if (importer.Version >= 2)
                            importer.ReadInputProperties(("BevelRadius", typeof(float)), ("BevelEdges", typeof(Bevels)), ("SubsetBevelRound", typeof(bool)), ("TessellationBevel", typeof(int)));
                        break;

                    case "Zalrafen.Basics.VCone":
                        importer = new Importer(this, deserializer, typeof(PgCone), 1);

                        importer.ReadInputProperties(("SizeBottomX", typeof(float)), ("SizeBottomY", typeof(float)));
                        importer.ReadInputProperties(("SizeTopX", typeof(float)), ("SizeTopY", typeof(float)));
                        importer.ReadInputProperties(("SizeZ", typeof(float)));
                        importer.ReadInputProperties(("AlignX", typeof(VAlignmentX)), ("AlignY", typeof(VAlignmentY)), ("AlignZ", typeof(VAlignmentZ)));
                        importer.ReadInputProperties(("TessellationRing", typeof(int)), ("TessellationSegment", typeof(int)), ("TessellationDepth", typeof(int)));
                        importer.ReadInputProperties(("Texture", typeof(TextureMode)));
                        break;

                    case "Zalrafen.Basics.VSphere":
                        importer = new Importer(this, deserializer, typeof(PgSphere), 2);

                        importer.ReadInputProperties(("SizeX", typeof(float)), ("SizeY", typeof(float)), ("SizeZ", typeof(float)));
                        importer.ReadInputProperties(("AlignX", typeof(VAlignmentX)), ("AlignY", typeof(VAlignmentY)), ("AlignZ", typeof(VAlignmentZ)));
                        importer.ReadInputProperties(("TessellationRing", typeof(int)), ("TessellationSegment", typeof(int)));
                        // Versions below 2 carry an integer Texture field, which is read for
                        // alignment and later dropped.
                        if (importer.Version < 2)
                            importer.ReadInputProperties(("Texture", typeof(int))); // enum
                        break;

                    case "Zalrafen.Basics.VTorus":
                        importer = new Importer(this, deserializer, typeof(PgTorus), 2);

                        importer.ReadInputProperties(("SizeTorus", typeof(float)), ("SizeTube", typeof(float)));
                        importer.ReadInputProperties(("AlignX", typeof(VAlignmentX)), ("AlignY", typeof(VAlignmentY)), ("AlignZ", typeof(VAlignmentZ)));
                        importer.ReadInputProperties(("TessellationRing", typeof(int)), ("TessellationSegment", typeof(int)));
                        if (importer.Version < 2)
                            importer.ReadInputProperties(("Texture", typeof(int))); // enum
                        break;
                }

                // An unknown original type leaves importer null and reads nothing more here.
                if (importer != null)
                {
                    // Stored under the key "importer"; OnDeserialization retrieves it with the
                    // same nameof key.
                    deserializer.AddLateData(this, nameof(importer), importer);
                }
            }
            else
                deserializer.ReadVersion(1);
        }

        [Localizable(false)]
        void IFinalDeserializationCallback.OnDeserialization(object sender, StreamingContext context)
        {
            var d = (IDeserializer)sender;

            Importer importer;
            if (d.TryGetLateData(this, nameof(importer), out importer))
            {
                if (importer.PgType == typeof(PgRectangle))
                {
                    // The rectangle preset has no counterpart for the old Texture value, so it is
                    // dropped.
                    importer.DisposeProperties("Texture");
                }
                else if (importer.PgType == typeof(PgCube))
                {
                    object storedTexture = importer["Texture"];
                    // An undefined numeric texture mode is replaced by Flat, and a defined one is
                    // migrated as stored.
                    if (storedTexture is TextureMode3D)
                    {
                        var tex = (TextureMode3D)storedTexture;
                        if (!Enum.IsDefined(typeof(TextureMode3D), tex))
                        {
                            importer.DisposeProperties("Texture");
                            importer.AddValue("Texture", TextureMode3D.Flat);
                        }
                    }
                }
                else if (importer.PgType == typeof(PgCylinder))
                {
                    // The six legacy booleans are folded into one flags value; for example
                    // SubsetTop and SubsetOuterHull true with the rest false give Top | OuterHull.
                    // A missing SubsetBevelRound reads as null and sets no flag.
                    CylinderSubsets s = CylinderSubsets.None;
                    if (Equals(importer["SubsetTop"], true)) s |= CylinderSubsets.Top;
                    if (Equals(importer["SubsetBottom"], true)) s |= CylinderSubsets.Bottom;
                    if (Equals(importer["SubsetOuterHull"], true)) s |= CylinderSubsets.OuterHull;
                    if (Equals(importer["SubsetInnerHull"], true)) s |= CylinderSubsets.InnerHull;
                    if (Equals(importer["SubsetCover"], true)) s |= CylinderSubsets.Cover;
                    if (Equals(importer["SubsetBevelRound"], true)) s |= CylinderSubsets.BevelRound;
                    importer.DisposeProperties("SubsetTop", "SubsetBottom", "SubsetOuterHull", "SubsetInnerHull", "SubsetCover", "SubsetBevelRound");
                    importer.AddValue("Subsets", s);
                }
                else if (importer.PgType == typeof(PgSphere))
                {
                    importer.DisposeProperties("Texture");
                }

                // The preset must exist before Migrate writes into Geometry.Value.
                importer.SetPG(Geometry);

                // Migration runs as a deserialization callback of rank 9999, with the importer
                // passed as the callback state.
                d.AddDeserializationCallback((DeserializationCallbackRank)9999, o => ((Importer)o).Migrate(Geometry.Value), importer);
            }

            __RefreshProperties();
        }

        /// <summary>
        /// Falls back to the name prefixed with the Geometry field name, so a lookup of "SizeX" can
        /// resolve to "GeometrySizeX".
        /// </summary>
        protected override bool TryGetMember(string name, out IMember member)
        {
            return base.TryGetMember(name, out member) ||
                   base.TryGetMember(nameof(Geometry) + name, out member);
        }
        #endregion

        #region NOTCOMMITTED API
        public VGroupProperty<PgGeometryBase> GeometryProperty { get { return Geometry; } }
        #endregion
        internal VController<IWorldAnchor> SkinRootProperty { get { return SkinRoot; } }

        protected override BGroup ValidateComponent2(VRenderer renderer, VDevice device, BGroup groups)
        {
            // Any geometry change clears the bounding box flag so it is rebuilt from the new mesh.
            if ((groups & BGroup.A) != 0)
                haveBB = false;

            if ((groups & BGroup.B) != 0)
            {
                // Values are clamped as they are cached: Subset -5 becomes -1 (all subsets) and
                // Frame -0.5 becomes 0.
                subset2render = Math.Max(-1, Subset.Value);
                frame2render = Math.Max(0.0f, Frame.Value);

                // Subset or frame changes invalidate the world group on the render nodes, so they
                // validate again.
                if (absNodes != null)
                    absNodes.Invalidate(AbsGroup.World);
            }

            return base.ValidateComponent2(renderer, device, groups);
        }

        protected override VResGeometry GetGeometryUnchecked(VRenderer renderer, VDevice device, VResGeometry oldGeometry)
        {
            // The base call's result is discarded; the mesh always comes from the selected
            // geometry preset.
            base.GetGeometryUnchecked(renderer, device, oldGeometry);

            VResMesh geom = Geometry.Value.GetGeometry(renderer, device, oldGeometry);
            // A null mesh leaves the previous subset count in place.
            if (geom != null)
                subsetCount = geom.SubSetCount;
            return geom;
        }

        /// <summary>
        /// With 3 subsets and subset2render -1, ids 0 to 2 render; with subset2render 1 only id 1
        /// renders; with subset2render 5 nothing renders, because 5 is not below 3.
        /// </summary>
        protected override bool ShouldRenderSubset(int id)
        {
            if (id < subsetCount)
            {
                if (subset2render == -1)
                    return true;
                else if (id == subset2render)
                    return true;
                else
                    return false;
            }
            else
                return false;
        }

        protected override bool IsSingleSubset(ref int subsetToRender)
        {
            // Always writes subset2render out; the result is true only when a single subset is
            // selected.
            subsetToRender = subset2render;
            return (subsetToRender != -1);
        }

        protected override int GetSubsetToRender()
        {
            return subset2render;
        }

        protected override float GetFrameToRender()
        {
            return frame2render;
        }

        public override Image GetImage(IClassIconProvider classIconProvider, VRenderer renderer)
        {
            // Uses the geometry preset's image when it has one, and the base class image
            // otherwise, including when no preset is selected.
            var img = Geometry.Value?.GetImage(classIconProvider, renderer);
            return img ?? base.GetImage(classIconProvider, renderer);
        }

        bool IManagedCategories.CanSort { get { return true; } }

        string[] IManagedCategories.GetSortedCats()
        {
            return SORTED;
        }

        string[] IManagedCategories.GetDefaultCollapsed()
        {
            return COLLAPSED;
        }

        public ILocalTransformation GetLocalTransformation()
        {
            // Null when the "None" transform option is selected.
            return Transform.Value;
        }

        /// <summary>
        /// Select a PresetGroupProperty containing matrix transformation in the 'Transform' group
        /// </summary>
        /// <typeparam name="T">a transformation class</typeparam>
        /// <param name="setNull"></param>
        /// <returns>null if no PresetGroupProperty with needed type is available</returns>
        public T SetPresetTransform<T>(bool setNull = false) where T : PgTransformationBase
        {
            if (!setNull) return Transform.SelectPreset<T>();  // will check if there is a preset of given type
            else return Transform.SelectPreset(null, null, MigrationData.None) as T; // deselect the preset (or not if type is unkown)
        }

    }
}
