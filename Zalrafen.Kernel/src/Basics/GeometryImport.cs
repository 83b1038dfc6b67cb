/*
 * A scene component that imports one geometry asset. Setting a different Asset raises
 * AssetModified and starts another import. _DoImportRun copies the component's settings into a
 * GeoImportPara and chooses the glTF runner for .glb and .gltf files, and the Assimp runner for
 * everything else. It then copies the runner's issues to the log and disposes the runner. Nodes
 * created by a run carry this importer's run guid in custom tags, and disposing the component
 * clears those tags from its siblings.
 */
using SlimDX;
using Zalrafen.Kernel.Sys;
using System;
using System.Text;
using System.ComponentModel;
using System.Linq;
using System.IO.Compression;
using System.Security.Cryptography;
using System.Xml.Linq;
using Zalrafen.Kernel;
using Zalrafen.Kernel.CModel;
using Zalrafen.Kernel.Animation;
using Zalrafen.Kernel.Gfx;
using Zalrafen.Kernel.IO;
using System.Collections.Generic;
using System.ComponentModel.Design;

namespace Zalrafen.Basics
{
    #region GeometryImport

    // test on top level comp instead of gc - since changing parent normally kills the whole thing

    [CustomVerbsAttribute("Zalrafen.Designer.Wizards.OfflineImportCV, Zalrafen.Designer", typeof(ICustomVerbs))]

    [MetaData]
    public class GeometryImport : GeometryImportBase
    {
        /// <summary>
        /// Serialized as a VUri and attached to group B, both in the constructor and again after
        /// deserialization.
        /// </summary>
        protected VUri _Asset;
        [VBindable(VBindableSupport.None)]
        [VCategory("General"), Sort(1)]
        [System.ComponentModel.Editor("Zalrafen.Designer.UriReferenceUITypeEditor, Zalrafen.Designer", typeof(System.Drawing.Design.UITypeEditor))]
        public Uri Asset
        {
            get { return _Asset.Value; }
            set
            {
                // Assigning the current value again does nothing: no event fires and no import
                // runs.
                if (_Asset.Value != value)
                {
                    _Asset.SetValue(value);
                    AssetModified?.Invoke(this, null);
                    DoImportRun();
                }
            }
        }

        public event EventHandler AssetModified;
        #region setup

        public GeometryImport(VSite site, string name)
            : base(site, name)
        {
            // The three inherited options are hidden in the editor, but _DoImportRun still copies
            // their values into the parameters.
            _Asset = new VUri(BGroup.B, this) { Favored = true };

            _UseGeometryProvider.Hidden = _UseMaterialProvider.Hidden = _DeleteNodes.Hidden = true;
        }
        #endregion
        #region Serialisation

        /// <summary>
        /// Writes the base data, version byte 1, then the asset. Deserialize must read back in
        /// exactly this order.
        /// </summary>
        protected override void Serialize(ISerializer serializer, System.Runtime.Serialization.StreamingContext context)
        {
            base.Serialize(serializer, context);
            // CHANGE VERSION BELOW WHEN SERIALIZATION CHANGES!
            serializer.WriteVersion((byte)1);
            serializer.Write(_Asset);
            // CHANGE VERSION ABOVE WHEN SERIALIZATION CHANGES!
        }
        protected override void Deserialize(IDeserializer deserializer, System.Runtime.Serialization.StreamingContext context)
        {
            base.Deserialize(deserializer, context);

            // CHANGE VERSION BELOW WHEN SERIALIZATION CHANGES!
            // CHANGE VERSION ABOVE WHEN SERIALIZATION CHANGES!
            deserializer.ReadVersion((byte)1);
            // The VUri is replaced by the deserialized object, so OnDeserialization has to
            // re-attach it to group B.
            _Asset = (VUri)deserializer.ReadObject();
        }

        protected override void OnDeserialization(object sender)
        {
            base.OnDeserialization(sender);
            _Asset.SetBGroup(BGroup.B);
            // Repeats the constructor's hiding for the deserialized option fields.
            _UseGeometryProvider.Hidden = _UseMaterialProvider.Hidden = _DeleteNodes.Hidden = true;
        }
        #endregion


        /// <summary>
        /// Only in testing startup mode, the import re-runs whenever group B is validated. A
        /// failure is logged without a popup, and base validation runs either way.
        /// </summary>
        protected override BGroup ValidateComponent2(VRenderer renderer, VDevice device, BGroup groups)
        {
            if (UserStartupOptions.Testing)
            {
                try
                {
                    if ((groups & BGroup.B) != 0)
                        _DoImportRun();
                }
                catch (Exception ex)
                {
                    VLog.Error(SR.Import_Module, "_DoImportRun in ValidateComponent2 failed: ", ex, VPopup.Never);
                }
            }

            return base.ValidateComponent2(renderer, device, groups);
        }

        protected override void Dispose(bool disposing)
        {
            // Skipped when the whole site is being disposed. Otherwise the sibling nodes stay, but
            // lose the tags that tie them to this importer.
            if (disposing && !Site.IsDisposing)
            {
                // Cleaning up pointers -  as a service for the "Generic Import" removal.
                foreach (var c in Parent.Components)
                {
                    if (c != this && c.HasCustomTags && ImporterRunGuid.Equals(c[2]))
                    {


                        // Clears run (2), source guid (3), index (4) and animation link (6), so
                        // later imports no longer recognise these nodes as theirs.
                        c[2] = null; c[3] = null; c[6] = null; c[4] = null;

                        foreach (VPropertyDescriptor p in c.Properties)
                        {
                            // Property values carrying their own tags, such as materials, are
                            // untied the same way when they belong to this run.
                            if (p.GetValue(c) is ICustomTags ct)
                            {
                                if (ImporterRunGuid.Equals(ct[2]))
                                {
                                    ct[2] = null; ct[3] = null; ct[6] = null; ct[4] = null;
                                }
                            }
                        }
                    }
                }
            }
            base.Dispose(disposing);
        }

        #region Import

        /// <summary>
        /// False for a null Asset or an empty original string, and _DoImportRun then returns
        /// without doing anything.
        /// </summary>
        public override bool CanUpdate { get { return Asset != null && !String.IsNullOrEmpty(Asset.OriginalString); } }


        public override void _DoImportRun(IEnumerable<VComponent> nodesToUpdate = null)
        {
            if (!CanUpdate)
                return;
            // ScaleFactor multiplies the user Scale by the format factor, e.g. Scale 2 on an .fbx
            // gives 0.02. ProcessNormals takes the FlipNormals setting.
            var para = new GeoImportPara
            {
                SourceFile = Asset,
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
                NodesToUpdate = nodesToUpdate,
                SubDirectory = SubDirectory,
                OptimizeMergeMaterials = OptimizeMergeMaterials,
                OptimizeMergeSubsets = OptimizeMergeSubsets,
                OptimizeMergeTransformations = OptimizeMergeTransformations,
                OptimizeCleanAnimations = OptimizeCleanAnimations,
                OptimizeMergeAnimationRigs = OptimizeMergeAnimationRigs,
                ProcessNormals = FlipNormals,
                FlipWindingOrder = FlipWindingOrder,
                ScaleFactor = Scale * GetFormatScale(Asset.ToString()), //added scale
                RepairWindingOrder = RepairWindingOrder,
                InvertAlpha = InvertAlpha,
                ImportCameras = ImportCameras,
                ImportLights = ImportLights,
                UseGeoProvider = UseGeometryProvider,
                UseMtrlProvider = UseMaterialProvider
            };
            // Re-importing given nodes forces update-only mode: nothing is created or deleted,
            // whatever the component's settings.
            if (nodesToUpdate != null)
            {
                para.CreateNodes = false;
                para.UpdateNodes = true;
                para.DeleteNodes = false;
            }

            // Lower-casing the extension sends "Model.GLB" down the glTF path too.
            var ext = System.IO.Path.GetExtension(Asset.ToString()).ToLower();
            GeoImportRunBase gir = null;

            switch (ext)
            {
                case ".glb":
                case ".gltf":
                    gir = new GeoImportRunGlTF2(para, MachineManager.LocalInternal.Renderer, this, this._ImportRunData);
                    break;
                default:
                    gir = new GeoImportRunAssimp(para, MachineManager.LocalInternal.Renderer, this, this._ImportRunData);
                    break;

            }

            // The runner is constructed, its issues are copied to the log, and it is disposed; no
            // other call on it happens here.
            ImportIssue.CopyToLog(gir.Issues, this, DoPopupOnErrors);
            gir.Dispose();
            var r = MachineManager.LocalInternal.Renderer;
            if (r != null) // important to do for possible imported images.
                r.NeedProgressOnValidation = true;
        }

        /// <summary>
        /// Builds a file-dialog filter from Assimp's import formats plus the glTF extensions. The
        /// HashSet drops a glTF extension Assimp already lists. For {".obj", ".glb"} the result is
        /// "All supported formats|*.obj;*.glb|.obj|*.obj|.glb|*.glb|All files (*.*)|*.*;", in the
        /// set's enumeration order. defaultExtension always stays null.
        /// </summary>
        public void GetFileExtensions(out string defaultExtension, out string filter)
        {
            defaultExtension = null;
            filter = null;

            HashSet<string> ext = new HashSet<string>();

            // The Assimp context is disposed as soon as its format list has been read.
            using (var ac = new Assimp.AssimpContext()) // lets see what assimp can do
            {
                foreach (var i in ac.GetSupportedImportFormats())
                {
                    ext.Add(i);

                }
            }

            ext.Add(".gltf"); ext.Add(".glb"); // gltf has its own runtime
            if (ext.Count > 0)
            {
                var sb = new StringBuilder();
                sb.AppendFormat("All supported formats|");
                bool first = true;
                foreach (string i in ext)
                {
                    if (!first)
                        sb.Append(@";");
                    sb.AppendFormat(@"*{0}", i);
                    first = false;
                }
                foreach (string i in ext)
                {
                    sb.AppendFormat(@"|{0}|*{0}", i);
                }
                sb.Append("|All files (*.*)|*.*;");
                filter = sb.ToString();
            }
        }

        /// <summary>
        /// returns the scale factor based on denoted format in path.
        /// </summary>
        /// <param name="path"></param>
        /// <returns></returns>
        internal float GetFormatScale(string path)
        {
            // The extension is lower-cased, so "scene.FBX" also yields 0.01. Every extension not
            // listed keeps the factor of 1.
            var ext = System.IO.Path.GetExtension(path).ToLower();
            float factor = 1;

            switch (ext)
            {
                case ".fbx":
                    factor = 0.01f;
                    break;

                case ".dae":
                    // Collada: This does not support units, but instead it has a globaly serialized unit of positive X to the right, positive Y up and positive Z backwards (right handed coordinate system).
                    factor = 1f;
                    break;

                case ".glb":
                case ".gltf":
                    // gltf use meter, and cinema4d imports it like that
                    // In gltf 2.0, the coordinate system is a right-handed coordinate system. That means, that the positive X axis points to the right, the positive Y axis points up and the positive Z axis points toward the viewer.
                    // This autumatically meens, that the gltf import does not need to handle the scaling factor
                    factor = 1f;
                    break;
            }
            return factor;
        }
        #endregion
    }
    #endregion
}
