/*
 * Builds and refreshes a node tree from a scene hierarchy that Cinema4dManager supplies for this
 * node's tag, rather than from a source file. The constructor hides most base import options, and
 * DocumentName is serialized after the base data under version 1. _DoImportRun turns the current
 * properties into a GeoImportPara. It then constructs an ImportRun, which does all its work in its
 * constructor inside a ProgressWorker: it creates or updates a scale Axis, then walks the
 * hierarchy recursively, creating Axis, material, camera, geometry and spline nodes stamped with
 * the run guid. The run guids are read from _ImportRunData and written back to it, so later runs
 * find and update the same nodes. Dispose removes the tags and registrations from sibling
 * components that carry this importer's run guid.
 */
using System;
using System.Linq;
using System.Collections.Generic;
using System.Collections.Concurrent;
using System.ComponentModel;
using System.Runtime.Serialization;
using System.Diagnostics.CodeAnalysis;
using Zalrafen.Kernel;
using Zalrafen.Kernel.Engine;
using Zalrafen.Kernel.Gfx;
using Zalrafen.Kernel.CModel;
using Zalrafen.Kernel.IO;
using Zalrafen.Kernel.Nodes;
using Zalrafen.Kernel.Nodes.Material;
using Zalrafen.Kernel.Sys;
using Zalrafen.Kernel.Input;
using System.Drawing;

namespace Zalrafen.Basics
{


    [CustomVerbs("Zalrafen.Designer.Wizards.GeometryLiveImportCV, Zalrafen.Designer", typeof(ICustomVerbs))]
    [MetaData()]
    [SuppressMessage("Microsoft.Maintainability", "CA1506:AvoidExcessiveClassCoupling", Justification = "Don't refactor now.")]
    [SuppressMessage("Microsoft.Design", "CA1001:TypesThatOwnDisposableFieldsShouldBeDisposable", Justification = "This isn't really a problem here.")]
    public class GeometryImportLive : GeometryImportBase, IDynamicIcon, IFinalDeserializationCallback
    {
        #region Fields

        /// <summary>
        /// Backing value for DocumentName. It is created in the constructor and replaced on
        /// deserialization, and each import run overwrites it with the name the manager reports for
        /// the linked tag.
        /// </summary>
        protected VString _DocumentName;

        #endregion

        #region Constructor

        public GeometryImportLive(VSite site, string name)
            : base(site, name)
        {

            // The same construction is used in Deserialize when the stream has no version-1 block,
            // so both paths start with an empty name.
            _DocumentName     = new VString(BGroup.a, this, "");   // 1.0.0


            // hide some base properties

            _AnimationSpeed.Hidden = true;
            _FlipNormals.Hidden = true;     // normals will be set by cinema4d, changing them here would corrupt imported normals.
            _FlipUV.Hidden = true;
            _FlipWindingOrder.Hidden = true;// winding order will be set by cinema4d, changing it here could corrupt imported windingorder.

            // These import and optimize options are hidden from the user, but their current values
            // are still copied into GeoImportPara by _DoImportRun.
            _ImportAnimations.Hidden = true;
            _ImportAnimationRigs.Hidden = true;
            _ImportMaterials.Hidden = true;
            _ImportCameras.Hidden = true;
            _ImportLights.Hidden = true;

            _OptimizeBakeTransformations.Hidden = true;
            _OptimizeMergeMaterials.Hidden = true;
            _OptimizeMergeSubsets.Hidden = true;
            _OptimizeMergeTransformations.Hidden = true;
            _OptimizeCleanAnimations.Hidden = true;
            _OptimizeMergeAnimationRigs.Hidden = true;

            _PreserveOffset.Hidden = true;
            // SingleAnimationNode is the one animation option left visible, and OnDeserialization
            // forces it visible again after loading.
            _SingleAnimationNode.Hidden = false;
            _MergeAnimationSlices.Hidden = true;

            _SortSubsetsBy.Hidden = true; // complexity doesn't really get us anywhere with the live-update, because of cache problems in the material conversion code.
            _SubDirectory.Hidden = true;

            _RepairWindingOrder.Hidden = true;
            _InvertAlpha.Hidden = true;

            // Hide the custom stuff (we provide our own nodes)
            _XAlignment.Hidden = true;
            _YAlignment.Hidden = true;
            _ZAlignment.Hidden = true;



            // changed parameter
            _Scale.Value = 1.0f;
            // Scale becomes GeoImportPara.ScaleFactor, which the import run writes to
            // ScalingFactorAll on the scale Axis that parents the whole imported tree.
            _Scale.Hidden = false;
        }

        #endregion

        #region Properties

        [VBindable(VBindableSupport.Source)]
        [DefaultValue("")]
        public virtual string DocumentName
        {
            get { return _DocumentName.Value; }
            // A null value is stored as "", so the property never returns null and an unset name
            // matches DefaultValue("").
            set { _DocumentName.SetValue(value ?? ""); }
        }


        #endregion

        #region Serialization

        /// <summary>
        /// The write order is base data, then the version byte, then the name, and Deserialize must
        /// read back in exactly that order.
        /// </summary>
        protected override void Serialize(ISerializer serializer, StreamingContext context)
        {
            base.Serialize(serializer, context);

            serializer.WriteVersion(1);

            serializer.Write(_DocumentName);                    // 1.0.0
        }

        protected override void Deserialize(IDeserializer deserializer, StreamingContext context)
        {
            base.Deserialize(deserializer, context);

            // ReadVersion is given 1 as the highest version this class writes, and the returned
            // byte selects which fields follow.
            byte v = deserializer.ReadVersion(1);

            if (v >= 1)
            {
                // The object read from the stream replaces the field, so the VString created in
                // the constructor is discarded.
                _DocumentName = (VString)deserializer.ReadObject();
            }
            else
            {
                // Any version below 1 gets a fresh empty name, so _DocumentName is never left null
                // after loading.
                _DocumentName = new VString(BGroup.a, this, "");
            }
        }

        #endregion


        #region Callbacks

        public void OnDeserialization(object sender, StreamingContext context)
        {
            // unhide
            // without this, we may not be able to load the c4d document again.
            // required _in adition_ to the code in the deserialization

            _SingleAnimationNode.Hidden = false;

            // These flags are set after the whole object graph is restored, so they win over any
            // Hidden state that deserialization brought back.
            _CreateNodes.Hidden = false;
            _UpdateNodes.Hidden = false;
        }

        #endregion

        #region ICLIP Members

        /// <summary>
        /// Only a non-empty tag from the manager allows an update, and _DoImportRun returns
        /// immediately when this is false.
        /// </summary>
        public override bool CanUpdate => Cinema4DTag != Guid.Empty;

        #endregion

        #region Properties

        /// <summary>
        /// The tag is looked up from the manager on every access rather than cached, so CanUpdate
        /// and the icon follow the current link state.
        /// </summary>
        protected Guid Cinema4DTag => Cinema4dManager.GetCinema4dTag(this);

        #endregion

        #region IDynamicIcon Methods
        /// <summary>
        /// Icon index 1 marks a node that currently has a live tag, and index 0 marks one without a
        /// tag.
        /// </summary>
        Image IDynamicIcon.GetImage(IClassIconProvider classIconProvider, VRenderer renderer)
        {
            if (this.Cinema4DTag != Guid.Empty)
                return classIconProvider.GetClassIcon(typeof(GeometryImportLive), 1);
            return classIconProvider.GetClassIcon(typeof(GeometryImportLive), 0);
        }

        #endregion


        protected override void Dispose(bool disposing)
        {
            // The whole block is skipped while the site itself is disposing, and base.Dispose runs
            // in every case.
            if (disposing && !Site.IsDisposing)
            {
                foreach (var component in Parent.Components)
                {
                    // Only siblings whose custom tag slot 2 equals ImporterRunGuid are touched,
                    // and the importer itself is excluded.
                    if(component != this && component.HasCustomTags && ImporterRunGuid.Equals(component[2]))
                    {
                        Cinema4dManager.UnregisterObject(component);

                        // Reset geometry so the graphics can be reused if they are shared with other components
                        component[2] = null;
                        // Slots 2, 3 and 6 are cleared on the component so it no longer counts as
                        // belonging to this import run.
                        component[3] = null;
                        component[6] = null;

                        // The editors depend on the tags to remove backlins
                        // so make sure that we remove the tags even if the geometry is not registered
                        foreach (PropertyDescriptor property in component.Properties)
                        {
                            // Tags on property values are cleared when they carry the run guid, or
                            // when the manager reports a texture usage for them. Material stages
                            // created by FindOrCreatePg*Stage get a usage in slot 5 but no run
                            // guid, so the second test is what catches them.
                            if(property.GetValue(component) is ICustomTags tag && (ImporterRunGuid.Equals(tag[2]) || Cinema4dManager.GetTextureUsage(tag) != TextureUsage.NONE))
                            {
                                Cinema4dManager.UnregisterObject(tag);

                                tag[2] = null;
                                tag[3] = null;
                                tag[6] = null;
                                // Slot 5 is cleared here as well, because these property tags may
                                // be material stages that hold their texture usage in that slot.
                                tag[5] = null;
                            }
                        }
                    }
                }
            }

            base.Dispose(disposing);
        }


        #region Import run


        public override void _DoImportRun(IEnumerable<VComponent> nodesToUpdate = null)
        {
            // Without a live tag there is no hierarchy to read, so nothing is created, updated or
            // deleted.
            if (!CanUpdate)
                return;

            // The parameters are built from current property values, including the hidden ones, so
            // the defaults set in the constructor and base class apply.
            var para = new GeoImportPara
            {
                SourceFile = null, // only needed for compatibility, we use _ImportData handling,

                CreateNodes = CreateNodes,
                FlipUV = FlipUV,

                BakeTransformations = OptimizeBakeTransformations,

                SortSubsetsBy = SortSubsetsBy,

                XAlignment = XAlignment,
                YAlignment = YAlignment,
                ZAlignment = ZAlignment,

                PreserveOffset = PreserveOffset,

                ImportMaterials = ImportMaterials,
                ImportAnimations = ImportAnimations,
                ImportAnimationRigs = ImportAnimationRigs,
                SingleAnimationNode = SingleAnimationNode,
                AnimationSpeed = AnimationSpeed,
                MergeAnimationSlices = MergeAnimationSlices,

                UpdateNodes = UpdateNodes,
                DeleteNodes = DeleteNodes,
                NodesToUpdate = nodesToUpdate,      // if set, only this nodes and its sources are beeing updated, new nodes will not be created inside the run

                SubDirectory = SubDirectory,

                // Optimize
                OptimizeMergeMaterials = OptimizeMergeMaterials,
                OptimizeMergeSubsets = OptimizeMergeSubsets,
                OptimizeMergeTransformations = OptimizeMergeTransformations,
                OptimizeCleanAnimations = OptimizeCleanAnimations,
                OptimizeMergeAnimationRigs = OptimizeMergeAnimationRigs,

                // others
                ProcessNormals = FlipNormals,
                FlipWindingOrder = FlipWindingOrder,
                ScaleFactor = Scale,

                RepairWindingOrder = RepairWindingOrder,
                InvertAlpha = InvertAlpha,
                UseGeoProvider = UseGeometryProvider,
                UseMtrlProvider = UseMaterialProvider
            };

            // A non-null list turns the run into update-only mode, whatever the user settings are:
            // nothing is created and nothing is deleted. For example, DeleteNodes=true is
            // overridden to false here.
            if (nodesToUpdate != null)
            {
                para.CreateNodes = false;
                para.UpdateNodes = true;
                para.DeleteNodes = false;
            }

            // ImportRun does all its work in its constructor. The using block only scopes the run
            // so its issues can be copied to the log before it is disposed.
            using (ImportRun ld = new ImportRun(para, Cinema4DTag, MachineManager.LocalInternal.Renderer, this, _ImportRunData))
            {
                // Move issues
                ImportIssue.CopyToLog(ld.Issues, this, DoPopupOnErrors);             
            }

            var render = MachineManager.LocalInternal.Renderer;
            // The renderer can be null, in which case the progress flag is simply not set.
            if (render != null)
            {
                // Work around the fact that two progress steps are rendered directly after each other and so its deemed not 
                // needed that we get increased progress reports.
                render.NeedProgressOnValidation = true;
            }
        }


        /// <summary>
        /// A one-shot import. Constructing it performs the whole import, and its fields hold the
        /// parameters and guids for the recursive helpers.
        /// </summary>
        private class ImportRun : GeoImportRunBase, IDisposable
        {
            #region Fields
            /// <summary>
            /// Maps source node guids to names, and GetName reads it. It stays null when no manager
            /// is available, so every name then falls back to its default.
            /// </summary>
            public ConcurrentDictionary<Guid, string> tagDictionary;
            #endregion

            public ImportRun(GeoImportPara para, Guid cinema4DTag, VRenderer renderer, VSingleLinkable linkable, ImportRunData importRunData)
            {

                // Guids stored by an earlier run are reused, so FindImportedNodesByGuid and the
                // tag comparisons match nodes that run created instead of making duplicates.
                if (importRunData != null)
                {
                    importRunGuid = importRunData.importRunGuid;
                    scaleNodeGuid = importRunData.scaleNodeGuid;
                    animNodeGuid = importRunData.animNodeGuid;
                }

                #region Checks / Init

                this.para = para;
                this.renderer = renderer;
                this.rootLinkable = linkable;

                // A guid that is still empty (a first run, or no importRunData) gets a fresh
                // value, so every later tag comparison uses a non-empty guid.
                if (importRunGuid == Guid.Empty)
                    importRunGuid = Guid.NewGuid();

                if (scaleNodeGuid == Guid.Empty)
                    scaleNodeGuid = Guid.NewGuid();

                if (animNodeGuid == Guid.Empty)
                    animNodeGuid = Guid.NewGuid();

                // This check runs after the guids are set up. On failure the constructor reports
                // the error and returns before BeginUpdate, and importRunData is left unchanged.
                if (this.para == null || this.renderer == null || this.rootLinkable == null)
                {
                    Error(SR.E20242);
                    return;
                }

#endregion

                try
                {
                    // Updates are batched on the site and the component collection, and the
                    // finally block ends both even when the worker throws.
                    this.rootLinkable.Site.BeginUpdate();
                    this.rootLinkable.Parent.Components.BeginUpdate();

                    #region Import


                    // The handler below runs the whole structural import. Its two progress reports
                    // are at 10 and 100 out of the initial maximum of 100.
                    ProgressWorker<bool, bool>.Run(Global.GLOBALBRIDGE,
                        SR.Progress_LiveLink_Title,
                        SR.Progress_LiveLink_msg,
                    null, null,

                    100,                     // initial max value 
                    true,                   // show progress bar animation

                    false,                   // false = must return in 2 seconds

                    (pw, a) =>              // the ProgressWorker handler               
                    {
                        pw.ReportProgress(10, SR.Progress_LiveLink_imprort_struct);

                        var c4dManager = MachineManager.LocalInternal.Cinema4dManager;

                        // With no manager, tagDictionary stays null and the import creates
                        // nothing, but progress still completes.
                        tagDictionary = c4dManager?.GetTagDictionary(false);
                        if (c4dManager != null)
                        {
                            // Now create all hierarchy nodes
                            VSingleLinkable target = linkable;

                            var rootNode = c4dManager.GetHierarchy(cinema4DTag);
                            // The scale Axis and the tree are built only when the root has at
                            // least one child. The root itself is then passed to CreateTree, so
                            // its own flags are processed as well.
                            if (rootNode != null && rootNode.Children.Count > 0)
                            {
                                c4dManager.GetTagDictionary(true).TryGetValue(cinema4DTag, out var documentName);
                                if (string.IsNullOrEmpty(documentName))
                                {
                                    // The scale Axis is named after the tag's dictionary entry.
                                    // When the entry is missing or empty, for example a tag with
                                    // no name, the name falls back to "Scale".
                                    documentName = "Scale";
                                }
                                
                                // The scale Axis is keyed by scaleNodeGuid with index -1, and its
                                // callback sets ScalingFactorAll from ScaleFactor on each run. It
                                // becomes the parent of every imported node.
                                target = (VSingleLinkable)CreateUpdateLinkable<Axis>(target, scaleNodeGuid, -1, documentName, false, false, axis => axis.ScalingFactorAll = para.ScaleFactor);
                                CreateTree(rootNode, target);
                            }

                            if (linkable is GeometryImportLive geoLink)
                            {
                                // The document name is refreshed even when the hierarchy was
                                // empty, and a null result from the manager is stored as "".
                                geoLink.DocumentName = c4dManager.GetDocumentName(cinema4DTag) ?? "";
                            }
                        }

                        pw.ReportProgress(100, SR.Progress_LiveLink_done);

                        return true;
                    }
                    );
#endregion
                } // try
                finally
                {
                    this.rootLinkable.Site.EndUpdate();
                    this.rootLinkable.Parent.Components.EndUpdate();
                }

                // The guids are written back so the next run on this importer reuses them.
                if (importRunData != null)
                {
                    importRunData.importRunGuid = importRunGuid;
                    importRunData.scaleNodeGuid = scaleNodeGuid;
                    importRunData.animNodeGuid = animNodeGuid;
                }
            }


            #region CreateTree

            /// <summary>
            /// Depth-first walk over the source hierarchy. A source node can yield an Axis, a
            /// material, a camera, a geometry and a spline node. The Axis and the material each
            /// become the parent for the later nodes of the same source node and for all its
            /// children, while the camera, geometry and spline are attached without changing the
            /// parent.
            /// </summary>
            void CreateTree(SourceNode node,
                VSingleLinkable parent)
            {

                #region Checks / Init

                if (node == null)
                    return;

                // Looked up once per source node and shared by every create-or-update call below,
                // so each kind of node is matched against the same candidates.
                var targetNodes = FindImportedNodesByGuid(para.NodesToUpdate, parent, node.Guid, -1);

                // Animation is applied only when the source node has animation and animation
                // import is enabled in the parameters.
                var importAnimation = (node.Flags & NodeFlags.ANIMATION) != 0 && para.ImportAnimations;

                #endregion

                #region Transform

                if ((node.Flags & NodeFlags.TRANSFORMATION) != 0)
                {

                    // always add Axis even for Objects without matrix
                    // Problem: Not all Nodes have a transformation e.g. Cameras
                    // But other Cinema4D Transformation nodes (Sphere, Floor, Cylinder...) have one. 
                    // We need and empty Axis here because the RigImport (which links the Animation with imported Nodes)
                    // wont find the nodes without transformations

                    var axis = CreateUpdateLinkable<Axis>(targetNodes, parent, node.Guid, -1, "", true, importAnimation, null);
                    // If the call yields nothing linkable, the previous parent is kept, so
                    // children are still attached somewhere.
                    parent = axis as VSingleLinkable ?? parent;
                }

#endregion

                #region Material

                //Visible material properties must be still updated, even if not their mode!
                if ((node.Flags & (NodeFlags.COLOR_DIFFUSE |
                    NodeFlags.COLOR_EMISSIVE |
                    NodeFlags.COLOR_SPECULAR |
                    NodeFlags.COLOR_SPECULAR_MASK |
                    NodeFlags.COLOR_TRANSPARENCY |
                    NodeFlags.TEXTURE_DIFFUSE |
                    NodeFlags.TEXTURE_DIFFUSION |
                    NodeFlags.TEXTURE_EMISSIVE |
                    NodeFlags.TEXTURE_NORMAL |
                    NodeFlags.TEXTURE_DISPLACEMENT |
                    NodeFlags.TEXTURE_SPECULAR |
                    NodeFlags.TEXTURE_SPECULAR_MASK)) != 0)
                {
                    // The material node becomes the new parent, so any camera, geometry or spline
                    // of this source node and all its children link below it. Its material
                    // definition is filled by CreateImportedMaterial.
                    parent = (VSingleLinkable)CreateUpdateLinkableProperty<MaterialV6, PgMaterialDefinition, PgMaterialDefinitionProperty, MaterialV6C>(
                        targetNodes,
                        node,
                        parent,
                        "Mtrl",
                        para.UseMtrlProvider,
                        (MaterialV6 mn) => mn.MaterialProperty,
                        mtrlDef => CreateImportedMaterial(node, mtrlDef));
                }

                #endregion

                #region Camera

                if ((node.Flags & NodeFlags.CAMERA) != 0)
                {
                    // The callback resets the camera to a pan/tilt/roll view with zero position
                    // and angles and selects a field-of-view projection.
                    CreateUpdateLinkable<Camera>(targetNodes, parent, node.Guid, -1, "", true, importAnimation, nodeObj =>
                    {
                        nodeObj._View.SelectPreset(typeof(Camera.CameraViewPanTiltRoll));
                        var cameraViewPanTiltRoll = (Camera.CameraViewPanTiltRoll)nodeObj.View;
                        cameraViewPanTiltRoll.PositionY = cameraViewPanTiltRoll.PositionZ = cameraViewPanTiltRoll.PositionX = 0;
                        cameraViewPanTiltRoll.Tilt = cameraViewPanTiltRoll.Roll = cameraViewPanTiltRoll.Pan = 0;

                        nodeObj._Projection.SelectPreset(typeof(Camera.CameraProjectionFOV));
                    });
                }

                #endregion

                #region Geometry

                if ((node.Flags & NodeFlags.GEOMETRY) != 0)
                {
                    // Geometry honours UseGeoProvider, and the mesh loader is set to take its
                    // animation from the CPU.
                    CreateUpdateLinkableProperty<GeoRenderer, PgMeshLoader, PgGeometryProperty, GeoProvider>(
                        targetNodes,
                        node,
                        parent,
                        "Geometry",
                        para.UseGeoProvider,
                        (GeoRenderer gn) => gn.GeometryProperty,
                        (PgMeshLoader loader) => loader.AnimationFromCpu.SetValue(true));
                }

                #endregion

                #region Spline

                if ((node.Flags & NodeFlags.SPLINE) != 0)
                {
                    // Splines always go through a provider, whatever the parameters say, and no
                    // fill action is applied.
                    CreateUpdateLinkableProperty<GeoRenderer, PgSplinePathLoader, PgSplinePathProperty, SplinePathProvider>(
                        targetNodes,
                        node,
                        parent,
                        "Path",
                        true,
                        (GeoRenderer gn) => gn.GeometryProperty.SelectPreset<PgSplinePathGeo>().Path,
                        null);
                }

                #endregion

                #region Node cleanup

                // Cleanup runs only under the parent reached after the steps above. For example, a
                // child link whose target has run guid slot 2 = importRunGuid and slot 3 = slot 1
                // = G is deleted when G is neither this node's guid nor the guid of any of its
                // source children.
                if (para.DeleteNodes)
                {
                    // Delete childnodes which are not in the Importer Any more
                    var links = new VAdvancedSelection();
                    foreach (var link in parent.GetChildLinks())
                    {
                        var linkTarget = link.Target;

                        if(linkTarget.HasCustomTags && importRunGuid.Equals(linkTarget[2]))
                        {
                            if (linkTarget[3] is Guid targetGuid &&
                                linkTarget[1] is Guid hierarchyGuid &&
                                targetGuid == hierarchyGuid &&
                                targetGuid != node.Guid &&
                                !node.Children.Any(nc => nc.Guid == targetGuid))
                            {
                                // Matching links are collected first and deleted in one call after
                                // the loop, so the child links are not changed while they are
                                // being enumerated.
                                links.Add(link);
                            }
                        }
                    }

                    VLinkManager.Delete(links, false);
                }
#endregion

                #region Children

                // Children are processed after cleanup and receive the parent as it stands after
                // the Axis and material steps.
                foreach (var child in node.Children)
                    CreateTree(child, parent);
                #endregion

            }
#endregion

            #region Helper methods

            /// <summary>
            /// Creates or updates a hierarchy node keyed by the source guid. Its callback finds or
            /// creates the loader property group for that guid, either on a separate provider
            /// component or on the hierarchy node's own group property. It then fills the loader,
            /// binds the hierarchy node to the provider output, names the component and flashes it.
            /// </summary>
            VLinkable CreateUpdateLinkableProperty<THierarchyNode, TPgLoader, TPgReference, TProviderNode>(
                IEnumerable<VComponent> targetNodes,
                SourceNode node,
                VSingleLinkable linkTo,
                string defaultName,
                bool useProvider,
                Func<THierarchyNode, IGroupProperty> getHNodeProp,
                Action<TPgLoader> fillPG)
                where THierarchyNode : VLinkable
                where TPgLoader : PropertyGroup
                where TPgReference : PropertyGroup, IReferencePG
                where TProviderNode : VComponent, IProviderNode
            {
                return CreateUpdateLinkable<THierarchyNode>(targetNodes, linkTo, node.Guid, -1, defaultName, false, false, hnode =>
                {
                    // The loader is searched in the hierarchy node's parent by source guid, so a
                    // provider created in an earlier run is found again.
                    var loader = FindImportedPropertyGroupByID<TPgLoader>(hnode.Parent, node.Guid);
                    var update = para.UpdateNodes;
                    var name = GetName(node.Guid, defaultName);

                    if (loader == null)
                    {
                        IGroupProperty groupProperty = null;

                        if (useProvider && para.CreateNodes)
                        {
                            // The provider type is constructed by reflection with (Site, name), so
                            // every TProviderNode needs a constructor with that signature.
                            var provider = (TProviderNode)Activator.CreateInstance(typeof(TProviderNode), linkTo.Site, name);
                            linkTo.Parent.Components.Add(provider);
                            provider[2] = importRunGuid;
                            provider[3] = node.Guid;
                            groupProperty = (IGroupProperty)provider.SourceProperty;
                            // A freshly created provider is always filled, even when UpdateNodes
                            // is false.
                            update = true;
                        }

                        // When a provider is wanted but CreateNodes is false, no group property is
                        // chosen, so the loader stays null and nothing is filled or bound.
                        if (!useProvider && update)
                            groupProperty = getHNodeProp(hnode);

                        if (groupProperty != null)
                        {
                            loader = (TPgLoader)groupProperty.SelectPreset(typeof(TPgLoader));
                            var tags = (ICustomTags)loader;
                            tags[2] = importRunGuid;
                            tags[3] = node.Guid;
                            // The new loader carries the run guid in slot 2 and the source guid in
                            // slot 3, and it is registered with the manager under the source guid.
                            Cinema4dManager.RegisterObject(node.Guid, tags);
                        }
                    }

                    if (update && loader != null)
                    {
                        fillPG?.Invoke(loader);

                        // When the loader lives on a separate provider, the hierarchy node's
                        // property is switched to the reference preset. A binding to any other
                        // source is removed first, and a binding to the same output is kept.
                        if ((object)loader.Component != hnode && loader.Component is IProviderNode providerNode)
                        {
                            var output = providerNode.OutputProperty;
                            var reference = ((TPgReference)getHNodeProp(hnode).SelectPreset(typeof(TPgReference))).RefProperty;

                            if (reference.Binding != null && reference.Binding.SourceP != output)
                                reference.Unbind();

                            if (reference.Binding == null)
                                reference.BindTo(output);
                        }

                        // Only an empty or still-default name is replaced, so a name the user
                        // typed survives later runs.
                        if (string.IsNullOrEmpty(loader.Component.Name) || loader.Component.Name == defaultName)
                            loader.Component.Name = name;

                        loader.Component.Flash();
                    }
                });
            }

            /// <summary>
            /// Looks for the first PgConstColor whose texture usage matches. A new stage is created
            /// only when enabled is true, and a stage that is found or created is then switched to
            /// the given enabled state.
            /// </summary>
            void FindOrCreatePgColorStage(IMaterialDefinition mtrlDef, TextureUsage textureUsage, Guid nodeGuid, bool enabled)
            {
                PgConstColor foundStage = null;
                foreach (var mel in mtrlDef.M)
                {
                    foundStage = mel.Value as PgConstColor;
                    if (foundStage != null)
                    {
                        if (Cinema4dManager.GetTextureUsage(foundStage) == textureUsage)
                        {
                            break;
                        }
                        // The variable is reset after a non-matching stage, so after the loop it
                        // is non-null only when the loop ended on a match.
                        foundStage = null;
                    }
                }

                if(foundStage == null && enabled)
                {
                    foundStage = mtrlDef.M.Add<PgConstColor>(PgConstColor.PRESETS.First());
                    if(foundStage != null)
                    {
                        ICustomTags tags = foundStage;
                        // Slot 5 records the usage on the new stage, and the stage is registered
                        // under the source node guid before its colour target is set.
                        tags[5] = textureUsage;
                        Cinema4dManager.RegisterObject(nodeGuid, tags);

                        foundStage.Color = SetupColorFunction(foundStage.Color, textureUsage);
                    }
                }

                if(foundStage != null)
                    foundStage.IsEnabled = enabled;
            }

            /// <summary>
            /// Same find-or-create-then-enable pattern as the colour stage, except that the match
            /// is made on the usage of the stage's Texture.
            /// </summary>
            void FindOrCreatePgTextureStage(IMaterialDefinition mtrlDef, TextureUsage textureUsage, Guid nodeGuid, bool enabled)
            {
                PgTextureStage foundStage = null;

                foreach (var mel in mtrlDef.M)
                {
                    foundStage = mel.Value as PgTextureStage;
                    if(foundStage != null)
                    {
                        if (Cinema4dManager.GetTextureUsage(foundStage.Texture) == textureUsage)
                        {
                            break;
                        }
                        foundStage = null;
                    }
                }

                if (foundStage == null && enabled)
                {
                    PgTexture texStage;
                    // The six colour-like usages get a base-alpha PgTexture, NORMAL gets a normal
                    // map whose alpha function sets an unknown target, and DISPLACEMENT gets a
                    // displacement map. Any other usage creates nothing.
                    switch (textureUsage)
                    {
                        case TextureUsage.EMISSIVE:
                        case TextureUsage.DIFFUSE:
                        case TextureUsage.SPECULAR:
                        case TextureUsage.DIFFUSION:
                        case TextureUsage.SPECULAR_MASK:
                        case TextureUsage.TRANSPARENCY:
                            foundStage = mtrlDef.M.Add<PgTexture>(PgTexture.PRESET_BASE_ALPHA);
                            break;
                        case TextureUsage.NORMAL:
                            {
                                var normalMap = mtrlDef.M.Add<PgNormalMap>();
                                normalMap.Alpha = new ComponentFunction() { Target = TexTarget.Unknown, Operation = TexOperation.Set };
                                foundStage = normalMap;
                                break;
                            }
                        case TextureUsage.DISPLACEMENT:
                            foundStage = mtrlDef.M.Add<PgDisplacementMap>();
                            break;
                    }
                    if (foundStage != null)
                    {
                        ICustomTags tags = foundStage.Texture;
                        tags[5] = textureUsage;
                        Cinema4dManager.RegisterObject(nodeGuid, tags);
                    }
                    // Only a plain PgTexture gets a colour target, so normal and displacement maps
                    // keep their own colour setup.
                    if ((texStage = foundStage as PgTexture) != null)
                    {
                        texStage.Color = SetupColorFunction(texStage.Color, textureUsage);
                    }
                }

                if(foundStage != null)
                    foundStage.IsEnabled = enabled;

            }


            ComponentFunction SetupColorFunction(ComponentFunction func, TextureUsage usage)
            {
                // DIFFUSE and DIFFUSION map to the diffuse target, EMISSIVE to emissive, and
                // SPECULAR and SPECULAR_MASK to specular. Any other usage, for example
                // TRANSPARENCY, leaves the target unchanged. Callers assign the returned value
                // back to Color.
                switch (usage)
                {
                    case TextureUsage.DIFFUSE:
                    case TextureUsage.DIFFUSION:
                        func.Target = TexTarget.Diffuse;
                        break;
                    case TextureUsage.EMISSIVE:
                        func.Target = TexTarget.Emissive;
                        break;
                    case TextureUsage.SPECULAR:
                    case TextureUsage.SPECULAR_MASK:
                        func.Target = TexTarget.Specular;
                        break;
                }
                return func;
            }

            protected override string GetName(Guid guid, string defaultName = "")
            {
                string name = null;
                // A missing dictionary or a missing entry both leave name null, which then falls
                // back to defaultName.
                tagDictionary?.TryGetValue(guid, out name);
                return name ?? defaultName;
            }

            /// <summary>
            /// Nothing is released here; the method exists so ImportRun can be used in the using
            /// block of _DoImportRun.
            /// </summary>
            public override void Dispose()
            {
            }

#endregion

            #region Material

            /// <summary>
            /// Fills a material definition from the source flags: a Phong lighting model with
            /// neutral values for colour channels that are absent, alpha testing chosen by whether
            /// specular is used, and one texture stage per texture flag.
            /// </summary>
            void CreateImportedMaterial(SourceNode node, PgMaterialDefinition mtrlDef)
            {
                IMaterialDefinition mat = mtrlDef;

                if ((node.Flags & NodeFlags.COLOR) != 0)
                {
                    var phn = mat.SetPresetLightingModel<PgLightingPhong>();

                    // Channels the source does not provide get neutral values: a white base, black
                    // specular and emissive, and an opacity of 100.
                    if (!node.Flags.HasFlag(NodeFlags.COLOR_DIFFUSE))
                        phn.BaseColor = System.Drawing.Color.White;

                    if (!node.Flags.HasFlag(NodeFlags.COLOR_SPECULAR))
                        phn.Specular = System.Drawing.Color.Black;
                    if (!node.Flags.HasFlag(NodeFlags.COLOR_EMISSIVE))
                        phn.Emissive = System.Drawing.Color.Black;
                    if (!node.Flags.HasFlag(NodeFlags.COLOR_TRANSPARENCY))
                        phn.Opacity = 100;

                    // if specular is used, there is no alpha->coverage mapping for transparency control
                    // so we switch it off in this case
                    if ((node.Flags & (NodeFlags.COLOR_SPECULAR | NodeFlags.TEXTURE_SPECULAR)) != 0)
                    {
                        mtrlDef.AlphaTesting.SelectPreset<PgAlphaTestingOff>();
                    }
                    else
                    {
                        mtrlDef.AlphaTesting.SelectPreset<PgAlphaTestingOn>();
                    }
                }

                // Pairs each texture flag with its usage. For a node with only TEXTURE_DIFFUSE
                // set, the diffuse stage is created or enabled, an existing normal stage is
                // disabled, and no stage is created for the other usages.
                var textureUsages = new (NodeFlags nodeflag, TextureUsage textureUsage)[]
                    {
                        (NodeFlags.TEXTURE_DIFFUSE, TextureUsage.DIFFUSE),
                        (NodeFlags.TEXTURE_EMISSIVE, TextureUsage.EMISSIVE),
                        (NodeFlags.TEXTURE_SPECULAR, TextureUsage.SPECULAR),
                        (NodeFlags.TEXTURE_SPECULAR_MASK, TextureUsage.SPECULAR_MASK),
                        (NodeFlags.TEXTURE_DIFFUSION, TextureUsage.DIFFUSION),
                        (NodeFlags.TEXTURE_NORMAL, TextureUsage.NORMAL),
                        (NodeFlags.TEXTURE_DISPLACEMENT, TextureUsage.DISPLACEMENT)
                    };

                foreach(var (nf, tu) in textureUsages)
                {
                    // Stages are only created for active textures; existing stages are
                    // enabled or disabled according to the current flags.
                    FindOrCreatePgTextureStage(mtrlDef, tu, node.Guid, node.Flags.HasFlag(nf));
                }
                


                // After the stages are set up, the manager is asked to update the material for
                // this source guid. The call is skipped when no manager exists.
                var c4dManager = MachineManager.LocalInternal.Cinema4dManager;
                c4dManager?.UpdateMaterial(node.Guid);
            }

#endregion
        }

        #endregion

    }
}
