/*
 * Turns the Photoshop document named by the Asset URI into a tree of group and image layers under
 * this layer, and keeps that tree in step when the file is imported again. Setting Asset or
 * calling the importer interface goes through UpdateImport, which hands __UpdateImport to
 * Global.GLOBALBRIDGE.SyncObject.BeginInvoke (or runs it directly in testing mode); that method
 * may ask whether to delete or update existing children and then calls ImportPSD. ImportPSD wraps
 * an ImportRun in update scopes; the run reads the file, writes each layer's pixels and mask as
 * .vzt files, and creates or matches layers by GUID tags. ImportRunData is serialized with the
 * layer and keeps the run GUID and the PSD-layer-to-GUID map between runs, so a later import finds
 * the layers made earlier.
 */
using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.ComponentModel.Design;
using System.Drawing.Design;
using System.Diagnostics;
using System.Diagnostics.CodeAnalysis;
using System.IO;
using System.Linq;
using System.Runtime.InteropServices;
using System.Security.Permissions;
using System.Text;
using System.Text.RegularExpressions;
using Microsoft.WindowsAPICodePack.Dialogs;
using Zalrafen.Basics;
using Zalrafen.Kernel.CModel;
using Zalrafen.Kernel.Engine;
using Zalrafen.Kernel.Gfx;
using Zalrafen.Kernel.IO;
using Zalrafen.Kernel.Nodes.Material;
using Zalrafen.Kernel.Sys;

namespace Zalrafen.Kernel.Layers
{
    /// <summary>
    /// A layer group that acts as an offline importer: its children are produced from the PSD file
    /// in Asset, and the attributes hook it into the designer by type name.
    /// </summary>
    [CustomVerbs("Zalrafen.Designer.Wizards.OfflineImportCV, Zalrafen.Designer", typeof(ICustomVerbs))]
    [MetaData]
    public class LayerPhotoshopImport : LayerGroup, IDynamicEdit, IDynamicIcon, Basics.IOfflineImporter
    {
        static string _Description = SR.Layer_Photoshop;
        public override string Description { get { return _Description; } }
        public override bool CanNavigateToContent { get { return false; } }
        public override bool HasSubLayers { get { return true; } }
        public override bool CanAddLayersIntern { get { return true; } }

        #region Member Definitions

        /// <summary>
        /// The source PSD. Only a changed value is stored, and each change starts an import through
        /// UpdateImport, so assigning the same URI again does not re-import.
        /// </summary>
        [VBindable(VBindableSupport.None)]
        [System.ComponentModel.Editor("Zalrafen.Designer.UriReferenceUITypeEditor, Zalrafen.Designer", typeof(UITypeEditor))]
        [VCategory("Photoshop")]
        [Sort(10)]
        public System.Uri Asset
        {
            get
            {
                return _Asset.Value;
            }
            set
            {
                if (Asset != value)
                {
                    _Asset.SetValue(value);

                    UpdateImport();

                }
            }
        }

        /// <summary>
        /// Backing member for Asset; it is also returned as DefaultEditMember and is marked Favored
        /// in the constructor.
        /// </summary>
        protected VUri _Asset;


        /// <summary>
        /// When false, hidden layers and hidden groups with everything inside them are dropped by
        /// FilterLayers before any layer is created; when true, disabled masks are imported as
        /// well. Changing it does not start an import by itself.
        /// </summary>
        [VBindable(VBindableSupport.None)]
        [VCategory("Photoshop")]
        [Sort(20)]
        public bool LoadInvisible
        {
            get
            {
                return _LoadInvisible.Value;
            }
            set
            {
                _LoadInvisible.SetValue(value);
            }
        }

        protected VBoolean _LoadInvisible;


        /// <summary>
        /// Forwarded to PSDImport.ScanFile; a loaded composition layer maps to the run GUID in
        /// GetGuidForLayer instead of getting its own GUID. Changing it does not start an import by
        /// itself.
        /// </summary>
        [VBindable(VBindableSupport.None)]
        [VCategory("Photoshop")]
        [Sort(30)]
        public bool LoadCompositionLayer
        {
            get
            {
                return _LoadCompositionLayer.Value;
            }
            set
            {
                _LoadCompositionLayer.SetValue(value);
            }
        }

        protected VBoolean _LoadCompositionLayer;


        /// <summary>
        /// Identifies what this importer created: new layers and masks carry this GUID in custom
        /// tag slot 2, which IsImportedElement checks when looking for orphans and masks to remove.
        /// </summary>
        public Guid ImporterRunGuid
        {
            get { return _ImportRunData.importRunGuid; }
        }
        /// <summary>
        /// Kept across serialization; ImportRun adopts its GUID and layer map at the start of a run
        /// and writes both back at the end.
        /// </summary>
        protected ImportRunData _ImportRunData = new ImportRunData();


        #endregion
        #region Constructor

        /// <summary>
        /// The three value members start with false flags; Deserialize assigns them again from the
        /// stream.
        /// </summary>
        public LayerPhotoshopImport(VSite site, string name)
            : base(site, name)
        {
            _Asset = new VUri(BGroup.A, this) { Favored = true };
            _LoadInvisible = new VBoolean(BGroup.A, this, false);
            _LoadCompositionLayer = new VBoolean(BGroup.A, this, false);

            __RefreshProperties();
        }

        #endregion

        #region (de)serialization

        /// <summary>
        /// The write order here must match the read order in Deserialize; raising VERSION means
        /// adding a branch there for older streams.
        /// </summary>
        protected override void Serialize(ISerializer serializer, System.Runtime.Serialization.StreamingContext context)
        {
            base.Serialize(serializer, context);

            const byte VERSION = 4;
            serializer.WriteVersion(VERSION);

            serializer.Write(_Asset);
            serializer.Write(_ImportRunData);
            serializer.Write(_LoadInvisible);
            serializer.Write(_LoadCompositionLayer);
        }
        protected override void Deserialize(IDeserializer deserializer, System.Runtime.Serialization.StreamingContext context)
        {
            base.Deserialize(deserializer, context);

            // Reads the stored version, given 4 as the newest version Serialize writes. Streams up
            // to version 3 hold an extra VStaticMethod after the run data; it is parked as late
            // data under the key "Reload" so OnDeserialization can dispose it once the whole graph
            // is read.
            byte version = deserializer.ReadVersion(4);

            _Asset = (VUri)deserializer.ReadObject();
            _ImportRunData = (ImportRunData)deserializer.ReadObject();

            if (version <= 3)
                deserializer.AddLateData(this, "Reload", (VStaticMethod)deserializer.ReadObject());
            // Version 1 streams end before LoadInvisible and versions below 3 before
            // LoadCompositionLayer, so both fall back to new false members.
            _LoadInvisible = version >= 2 ? (VBoolean)deserializer.ReadObject() : new VBoolean(BGroup.A, this, false);
            _LoadCompositionLayer = version >= 3 ? (VBoolean)deserializer.ReadObject() : new VBoolean(BGroup.A, this, false);
        }
        protected override void OnDeserialization(object sender)
        {
            base.OnDeserialization(sender);

            // Disposes the VStaticMethod read from version 3 or older streams; newer streams leave
            // no late data under that key and nothing happens.
            VStaticMethod _reload;
            if (((IDeserializer)sender).TryGetLateData<VStaticMethod>(this, "Reload", out _reload)) _reload.Dispose();
        }

        #endregion
        #region (late) data

        /// <summary>
        /// Persistent data required for import run 
        /// </summary>
        public class ImportRunData : IVSerializable
        {
            /// <summary>
            /// The GUIDs of child layers that correspond to layers within PSD
            /// </summary>
            public Dictionary<int, Guid> psdLayerGuids;

            /// <summary>
            /// GUIDs of stuff imported during ongoing import run
            /// </summary>
            public Guid importRunGuid;

            /// <summary>
            /// Layout: version, run GUID, entry count, then key and GUID pairs. A null map is
            /// written as count 0.
            /// </summary>
            public void Serialize(ISerializer serializer, System.Runtime.Serialization.StreamingContext context)
            {
                serializer.WriteVersion(1);
                serializer.Write(importRunGuid);
                serializer.Write(psdLayerGuids != null ? psdLayerGuids.Count : 0);
                if (psdLayerGuids != null)
                {
                    foreach (var kvp in psdLayerGuids)
                    {
                        serializer.Write(kvp.Key);
                        serializer.Write(kvp.Value);
                    }
                }
            }

            public void Deserialize(IDeserializer deserializer, System.Runtime.Serialization.StreamingContext context)
            {
                deserializer.ReadVersion(1);
                importRunGuid = (Guid)deserializer.ReadObject();
                var n = deserializer.ReadInt32();
                // A count of 0 yields a null map rather than an empty one, so an empty map reads
                // back as null; DoImportRun replaces a null map with a new dictionary before use.
                psdLayerGuids = n > 0 ? new Dictionary<int, Guid>() : null;
                for (int i = 0; i < n; ++i)
                {
                    var key = deserializer.ReadInt32();
                    psdLayerGuids[key] = (Guid)deserializer.ReadObject();
                }
            }
        }
        #endregion
        #region Embedded Implementation

        #region IOfflineImporter

        /// <summary>
        /// A null nodesToUpdate means a full import: CreateNewLayers, UpdateLayout and
        /// RemoveOrphanedLayers are all on. With a collection all three are off and the collection
        /// is passed on as LayersToUpdate, so nothing is added, repositioned or removed.
        /// </summary>
        public void ImportPSD(IEnumerable<VComponent> nodesToUpdate = null)
        {
            ImportRun importRun = new ImportRun();
            var importPara = new ImportPara()
            {
                SourceFile = this.Asset,
                ImportLayer = this,
                LoadInvisible = this.LoadInvisible,
                LoadCompositionLayer = this.LoadCompositionLayer,
                RemoveOrphanedLayers = nodesToUpdate == null,
                CreateNewLayers = nodesToUpdate == null,
                UpdateLayout = nodesToUpdate == null,
                LayersToUpdate = nodesToUpdate,
            };

            // SubDirectory is not set in the initializer, so the folder name is always derived
            // from the file name: an Asset ending in poster.psd gives ImportedPSD_poster.
            if (string.IsNullOrWhiteSpace(importPara.SubDirectory))
                importPara.SubDirectory = "ImportedPSD_" + Path.GetFileNameWithoutExtension(importPara.SourceFile.AbsolutePath);

            // The update scopes are opened before the run and closed in finally in reverse order,
            // so they are closed even if the run throws; the structure change is then announced
            // once.
            try
            {
                Site.BeginUpdate();
                Site.BeginUpdateLinks();

                Parent.Components.BeginUpdate();
                importRun.DoImportRun(importPara, MachineManager.LocalInternal.Renderer, _ImportRunData);
            }
            finally
            {
                Parent.Components.EndUpdate();

                Site.EndUpdateLinks();
                Site.EndUpdate();

                LayerManager.NotifyStructureChanged(this);
            }

            // Issues collected by the run are copied to the log only after all update scopes have
            // been closed; the local renderer, when present, then gets NeedProgressOnValidation
            // set.
            ImportIssue.CopyToLog(importRun.Issues, this, true);

            VRenderer renderer = MachineManager.LocalInternal.Renderer;
            if (renderer != null) renderer.NeedProgressOnValidation = true;
        }
        bool Basics.IOfflineImporter.CanUpdate
        {
            // Updating is possible only once a source file has been assigned.
            get { return Asset != null; }
        }
        void Basics.IOfflineImporter.DoImportRun(IEnumerable<VComponent> nodesToUpdate)
        {
            // Goes through UpdateImport, so an update is dispatched the same way as an Asset
            // change.
            UpdateImport(nodesToUpdate);
        }


        /// <summary>
        /// Carries the nodes to update through the EventHandler signature used with BeginInvoke.
        /// </summary>
        private class UpdateEventArgs : EventArgs
        {
            public IEnumerable<VComponent> NodesToUpdate { get; set; }
        }

        /// <summary>
        /// Imports a PSD currently referenced in the 'Asset' property. 
        /// </summary>
        /// <param name="nodesToUpdate">Collection of previously imported layers to update; null for performing a fresh import</param>
        public void UpdateImport(IEnumerable<VComponent> nodesToUpdate = null)
        {
            // With a global bridge the import is queued through its SyncObject with BeginInvoke;
            // without one it runs inline only in testing mode, and otherwise nothing happens.
            if (Global.GLOBALBRIDGE != null)
            {
                Global.GLOBALBRIDGE.SyncObject.BeginInvoke(new EventHandler<UpdateEventArgs>(__UpdateImport), new object[] { this, new UpdateEventArgs { NodesToUpdate = nodesToUpdate } });
            }
            else if (UserStartupOptions.Testing)
            {
                __UpdateImport(this, new UpdateEventArgs { NodesToUpdate = nodesToUpdate });
            }
        }

        /// <summary>
        /// Does nothing while Asset is null. Any exception is logged as E20047 and rethrown only in
        /// testing mode.
        /// </summary>
        private void __UpdateImport(object sender, UpdateEventArgs e)
        {
            if (Asset != null)
            {
                try
                {
                    // No prompt when this layer has no children in its first link list or when
                    // specific nodes are to be updated; otherwise the user picks delete, update or
                    // nothing.
                    bool doImport = LinkLists[0].Count == 0 || e.NodesToUpdate != null;
                    if (!doImport)
                    {
                        TaskDialogResult result;
                        using (var dialog = new TaskDialog())
                        {
                            dialog.Caption = SR.Photoshop_Import_Caption;
                            dialog.InstructionText = SR.Photoshop_Import_Instruction;
                            dialog.Text = SR.Photoshop_Import_Query;

                            var btnDelete = new TaskDialogButton("btnDelete", SR.Photoshop_Import_Delete_Layers);
                            // Each button closes the dialog with its own result: delete maps to
                            // Yes, update to No, do nothing to Cancel.
                            btnDelete.Click += (o, ea) => ((TaskDialog)((TaskDialogButton)o).HostingDialog).Close(TaskDialogResult.Yes);
                            dialog.Controls.Add(btnDelete);

                            var btnUpdate = new TaskDialogButton("btnUpdate", SR.Photoshop_Import_Update_Layers);
                            btnUpdate.Click += (o, ea) => ((TaskDialog)((TaskDialogButton)o).HostingDialog).Close(TaskDialogResult.No);
                            dialog.Controls.Add(btnUpdate);

                            var btnCancel = new TaskDialogButton("btnCancel", SR.Photoshop_Import_Do_Nothing);
                            btnCancel.Click += (o, ea) => ((TaskDialog)((TaskDialogButton)o).HostingDialog).Close(TaskDialogResult.Cancel);
                            dialog.Controls.Add(btnCancel);

                            dialog.StartupLocation = TaskDialogStartupLocation.CenterScreen;
                            result = dialog.Show();
                        }

                        // Yes deletes every existing child before a fresh import; No keeps them so
                        // the import looks them up by GUID and updates them. The link list is
                        // copied to an array first because deleting layers changes it while it is
                        // walked.
                        doImport = result != TaskDialogResult.Cancel;
                        if (doImport && result == TaskDialogResult.Yes)
                        {
                            foreach (var link in LinkLists[0].Cast<object>().ToArray())
                            {
                                LayerManager.DeleteLayer((link as Zalrafen.Kernel.CModel.VLink).target as BaseLayer);
                            }
                        }
                    }

                    if (doImport)
                        ImportPSD(e.NodesToUpdate);
                }
                catch (Exception ex)
                {
                    VLog.Error(this, SR.E20047, ex, VPopup.DesignOnly);
                    if (UserStartupOptions.Testing)
                        throw;
                }
            }
        }
        #endregion

        #region IDynamicIcon

        public virtual System.Drawing.Image GetImage(IClassIconProvider classIconProvider, Zalrafen.Kernel.Gfx.VRenderer renderer)
        {
            // Always returns the class icon; the renderer argument is not used.
            return classIconProvider.GetClassIcon(typeof(LayerPhotoshopImport));
        }
        #endregion

        #region IDynamicEdit

        public virtual IMember DefaultEditMember
        {
            get
            {
                // Editing the layer by default edits the Asset URI.
                return _Asset;
            }
        }

        #endregion

        /// <summary>
        /// Options for one run, filled in by ImportPSD from the layer's properties.
        /// </summary>
        private class ImportPara
        {

            public BaseLayer ImportLayer;
            public System.Uri SourceFile { get; set; }

            /// <summary>
            /// Collection of previously imported layers to update...
            /// </summary>
            public IEnumerable<VComponent> LayersToUpdate { get; set; }

            /// <summary>
            /// If null or empty, the directory is auto-generated from the psd file name.
            /// </summary>
            public string SubDirectory { get; set; }

            /// <summary>
            /// Invisibles layers will be ignored when set to false.
            /// </summary>
            public bool LoadInvisible { get; set; }

            /// <summary>
            /// Forwarded to PSDImport.ScanFile.
            /// </summary>
            public bool LoadCompositionLayer { get; set; }

            /// <summary>
            /// Allow to create new layers...
            /// (But if RemoveOrphanedLayers is set then existing layers can be updated only)
            /// </summary>
            public bool CreateNewLayers { get; set; }

            /// <summary>
            /// When set, layers tagged with this run's GUID that were not handled during the pass
            /// are deleted at the end.
            /// </summary>
            public bool RemoveOrphanedLayers { get; set; }

            /// <summary>
            /// When set, blending, visibility, pixel layout and masks are written for each handled
            /// layer; when false, image content is still rewritten but these are left alone.
            /// </summary>
            public bool UpdateLayout { get; set; }
        }

        /// <summary>
        /// State of one pass over a PSD: the run GUID and para are inherited from ImportRunBase and
        /// used through this, and the map below ties PSD layer IDs to GUIDs.
        /// </summary>
        private class ImportRun : ImportRunBase<ImportPara>
        {
            /// <summary>
            /// The GUIDs of child layers that correspond to layers within PSD
            /// </summary>
            public Dictionary<Int32, Guid> psdLayerGuids;

            /// <summary>
            /// Coutner to produce fake GUIDs while running in test mode
            /// </summary>
            static Int32 fakeGuidIndex;

            /// <summary>
            /// The composition layer shares the run GUID. Other layers are keyed by lyID: a known
            /// ID gets its stored GUID, so a re-import finds the same layers; a new ID gets a fresh
            /// GUID, or in testing mode a predictable one (counter 3 gives
            /// 00000003-0000-0000-0000-000000000000), which is then stored in the map.
            /// </summary>
            internal Guid GetGuidForLayer(PSDImport.Layer layer)
            {
                Guid guid;
                if (layer.IsCompositionLayer)
                {
                    guid = this.importRunGuid;
                }
                else
                {
                    var id = layer.layerRecord.lyID;
                    if (!this.psdLayerGuids.TryGetValue(id, out guid))
                    {
                        if (!UserStartupOptions.Testing)
                        {
                            guid = Guid.NewGuid();
                        }
                        else
                        {
                            guid = new Guid(fakeGuidIndex++, 0, 0, new byte[8]);
                        }
                        this.psdLayerGuids[id] = guid;
                    }
                }
                return guid;
            }

            /// <summary>
            /// Builds SubDirectory plus the layer GUID and .vzt, with _MASK before the extension
            /// for masks, in the PreProcessed pool; since the name comes from the GUID, a re-import
            /// writes over the same file.
            /// </summary>
            internal Uri GetLayerUri(PSDImport.Layer layer, bool isMask)
            {
                var lyrGuid = GetGuidForLayer(layer).ToString();
                if (isMask) lyrGuid += "_MASK";
                var path = Path.Combine(this.para.SubDirectory, lyrGuid.Replace("../", ""));
                return ZalrafenProjectSchemeManager.GetUri(DataPoolEx.PreProcessed, path + ".vzt");
            }

            #region impl.

            /// <summary>
            /// The whole run is one handler: in testing mode it runs at once with no progress
            /// worker, otherwise it goes to ProgressWorker.Run. The handler adopts the GUID and map
            /// from importRunData, sharing the same dictionary object, creates whichever is
            /// missing, and writes both back at the end so a new GUID and new IDs persist.
            /// </summary>
            public void DoImportRun(ImportPara para, VRenderer renderer, ImportRunData importRunData)
            {
                var progressHandler = new ProgressWorkerHandler<bool, bool>((IProgressWorker pw, bool param) =>
                {
                    if (importRunData != null)
                    {
                        this.importRunGuid = importRunData.importRunGuid;
                        this.psdLayerGuids = importRunData.psdLayerGuids;
                    }

                    this.para = para;

                    if (this.importRunGuid == Guid.Empty) this.importRunGuid = Guid.NewGuid();
                    if (this.psdLayerGuids == null) this.psdLayerGuids = new Dictionary<Int32, Guid>();

                    // Layers are only built when ScanFile succeeds; otherwise the handler goes
                    // straight to writing the run data back.
                    var srcFile = renderer.UriManager.GetLocalFSPath(para.SourceFile);
                    var psdImport = new PSDImport();
                    if (psdImport.ScanFile(srcFile, para.LoadCompositionLayer))
                    {
                        // The file stays open for the whole loop, because each layer's pixels and
                        // mask are read from this stream by SaveVZT and SaveMaskVZT.
                        using (var stream = File.OpenRead(srcFile))
                        {
                            //Setup root layer stuff

                            para.ImportLayer.LayoutMode = LayoutModes.Pixels;
                            // The import layer is sized to the document and anchored top-left; a
                            // group also gets a pixel space redefinition with the same width and
                            // height.
                            var pix = para.ImportLayer.Layout as LayerLayoutPixels;
                            pix.Height = psdImport.fileHeaderSection.height;
                            pix.Width = psdImport.fileHeaderSection.width;
                            pix.Relation = LayerLayoutOnScreen.Relations.AlignmentHLeft | LayerLayoutOnScreen.Relations.AlignmentVTop | LayerLayoutOnScreen.Relations.RelationLayer;

                            if (para.ImportLayer is LayerGroup)
                            {
                                var psLayerGroup = (para.ImportLayer as LayerGroup);
                                LayerPixelSpaceRedefinition psr = psLayerGroup.SetPixelSpaceProperty<LayerPixelSpaceRedefinition>(false);
                                psr.Height = psdImport.fileHeaderSection.height;
                                psr.Width = psdImport.fileHeaderSection.width;
                            }

                            //Let's create all the layers
                            var importedLayers = new List<BaseLayer>();

                            // The stack holds the current parent chain: an opening divider pushes
                            // its group, or null when none was found or created, and a closing
                            // divider pops it, so pushes and pops stay paired. lastLayer is the
                            // sibling the next layer is placed after; it becomes null when a group
                            // opens, because currentLayer stays null for that record, so the
                            // group's first child goes into the group itself.
                            var layerStack = new Stack<BaseLayer>();
                            layerStack.Push(para.ImportLayer);
                            BaseLayer lastLayer = null;
                            // Filtering comes before renumbering, so only layers kept for import
                            // take part in the ID check; renumbering must come before any GUID
                            // lookup because GetGuidForLayer keys on lyID.
                            var filteredLayers = FilterLayers(psdImport.GetLayers(), para.LoadInvisible);
                            EnsureUniqueLayerIDs(filteredLayers);

                            var totalLayers = filteredLayers.Count();
                            var progress = 0;
                            foreach (var layer in filteredLayers)
                            {
                                // Progress is reported before each layer; with 4 layers it reads
                                // 0, 25, 50 and 75. The loop body never runs when there are no
                                // layers, so the division never sees a zero total.
                                if (pw != null) pw.ReportProgress(100 * progress / totalLayers, SR.Photoshop_Import_Progress);
                                ++progress;

                                var layerGuid = GetGuidForLayer(layer);

                                var currentlyImportedNodes = FindImportedNodesByGuid(para.LayersToUpdate, para.ImportLayer, layerGuid);

                                BaseLayer currentLayer = null;
                                // sectionDividerType -1 marks an ordinary layer. Otherwise 3 opens
                                // a group and 1 or 2 closes one; any other value creates nothing
                                // and leaves currentLayer null.
                                if (layer.layerRecord.sectionDividerType != -1)
                                {
                                    switch (layer.layerRecord.sectionDividerType)
                                    {
                                        case 3:
                                            {
                                                var groups = currentlyImportedNodes.OfType<LayerGroup>().ToList();

                                                // create group layer
                                                if (groups.Count == 0 && para.CreateNewLayers)
                                                {
                                                    // A new group blends as PassThrough and is tagged
                                                    // with the run GUID in slot 2 and the layer GUID in
                                                    // slot 3, the pair IsImportedElement checks later.
                                                    var group = new LayerGroup(this.para.ImportLayer.Site, layer.layerRecord.name);
                                                    group.Blending.Mode = LayerBlending.BlendModes.PassThrough;
                                                    ((ICustomTags)group)[2] = importRunGuid;
                                                    ((ICustomTags)group)[3] = layerGuid;
                                                    groups.Add(group);
                                                }

                                                // Only the first matching group is used; further
                                                // matches are left as they are.
                                                var importedLayer = groups.Count > 0 ? groups[0] : null;

                                                if (importedLayer != null)
                                                {
                                                    // The name is read before AddLayer and set again
                                                    // after it, so the layer keeps that name.
                                                    var imLyrName = importedLayer.Name;

                                                    // If last layer exist, link this new layer to last layer
                                                    if (lastLayer != null)
                                                    {
                                                        LayerManager.AddLayer(LayerManager.GetMMC(this.para.ImportLayer), importedLayer, lastLayer, false);
                                                    }
                                                    else
                                                    {
                                                        var parentLayer = layerStack.Peek();
                                                        LayerManager.AddLayer(LayerManager.GetMMC(this.para.ImportLayer), importedLayer, parentLayer, true, !LayerManager.ContainsAnyLayer(parentLayer, importedLayers));
                                                    }
                                                    importedLayer.Name = imLyrName;
                                                    importedLayers.Add(importedLayer);
                                                }

                                                // Pushed even when null so the closing divider's Pop
                                                // stays paired with this push.
                                                layerStack.Push(importedLayer);
                                            }
                                            break;

                                        case 1:
                                        case 2:
                                            {
                                                // The closing record supplies the group's name and
                                                // state: 1 leaves it expanded, 2 collapsed. Making
                                                // the group currentLayer lets the layout step below
                                                // size it from children that are already placed.
                                                LayerGroup topLayer = layerStack.Pop() as LayerGroup;

                                                if (topLayer != null)
                                                {
                                                    topLayer.Name = layer.layerRecord.name;
                                                    topLayer.Expanded = layer.layerRecord.sectionDividerType == 1 ? true : false;
                                                    currentLayer = topLayer;
                                                }
                                            }
                                            break;
                                    }
                                }
                                else
                                {
                                    // Plain layers become SolidLayers, reusing the first one found
                                    // for this GUID or creating and tagging a new one when
                                    // creation is allowed.
                                    var solids = currentlyImportedNodes.OfType<SolidLayer>().ToList();

                                    // create solid layer
                                    if (solids.Count == 0 && para.CreateNewLayers)
                                    {
                                        var solid = new SolidLayer(this.para.ImportLayer.Site, layer.layerRecord.name);
                                        ((ICustomTags)solid)[2] = importRunGuid;
                                        ((ICustomTags)solid)[3] = layerGuid;
                                        solids.Add(solid);
                                    }

                                    var importedLayer = solids.Count > 0 ? solids[0] : null;

                                    if (importedLayer != null)
                                    {
                                        currentLayer = importedLayer;

                                        // The pixels are written to the layer's .vzt first, then
                                        // the layer gets the Image preset and its texture loader
                                        // points at that file; the resource and all groups are
                                        // invalidated because an update reuses the same URI.
                                        var tmpUri = GetLayerUri(layer, false);

                                        layer.SaveVZT(stream, tmpUri);
                                        var tex = importedLayer.ApplyPreset(SolidLayerRoot.ContentTypes.Image) as PgTextureLoader;
                                        tex.File = tmpUri;
                                        tex.InvalidateResource();
                                        tex.Invalidate(BGroup.All);

                                        var imLyrName = currentLayer.Name;

                                        // If last layer exist, link this new layer to last layer
                                        if (lastLayer != null)
                                        {
                                            LayerManager.AddLayer(LayerManager.GetMMC(this.para.ImportLayer), currentLayer, lastLayer, false);
                                        }
                                        else
                                        {
                                            BaseLayer parentLayer = layerStack.Peek();
                                            LayerManager.AddLayer(LayerManager.GetMMC(this.para.ImportLayer), currentLayer, parentLayer, true, !LayerManager.ContainsAnyLayer(parentLayer, importedLayers));
                                        }
                                        currentLayer.Name = imLyrName;
                                        importedLayers.Add(currentLayer);// indicate as being updated...
                                    }
                                }
                                // A closed group becomes lastLayer as well, so the next layer is
                                // placed after the group rather than inside it.
                                lastLayer = currentLayer;

                                if (currentLayer != null && para.UpdateLayout)
                                {
                                    var currentGroupLayer = currentLayer as LayerGroup;
                                    var creator = layer.layerRecord;

                                    //
                                    // Blend mode
                                    //
                                    var opacity = creator.opacity * 100.0f / 255.0f;
                                    // Opacity is scaled from 0..255 to percent (128 gives about
                                    // 50.2) before the blend key is mapped; an unknown key becomes
                                    // Normal.
                                    currentLayer.Blending.Mode = GetBlendMode(Encoding.ASCII.GetString(creator.blendModeKey), ref opacity);
                                    currentLayer.Blending.Opacity = opacity;
                                    // A hidden PSD layer is imported as an inactive layer.
                                    currentLayer.Inactive = !creator.IsVisible;

                                    // These start as the record's bounds and are replaced by the
                                    // computed group bounds below; the mask placement uses them.
                                    var width = creator.Width;
                                    var height = creator.Height;
                                    var top = creator.top;
                                    var left = creator.left;

                                    //
                                    // Layout
                                    //
                                    currentLayer.LayoutMode = LayoutModes.Pixels;
                                    var layer_pxl = currentLayer.Layout as LayerLayoutPixels;

                                    layer_pxl.Relation = LayerLayoutOnScreen.Relations.AlignmentHLeft | LayerLayoutOnScreen.Relations.AlignmentVTop | LayerLayoutOnScreen.Relations.RelationLayer;

                                    if (currentGroupLayer != null)
                                    {
                                        // For a group, max_x and max_y collect the smallest left
                                        // and top edges of its pixel-laid-out children and min_x
                                        // and min_y the largest right and bottom edges. Children
                                        // at (10,20) sized 30x40 and at (50,5) sized 10x10 give
                                        // max_x 10, min_x 60, max_y 5, min_y 60, so the group
                                        // becomes 50x55 at (10,5) and the children move to (0,15)
                                        // and (40,0).
                                        var min_x = int.MinValue;
                                        var min_y = int.MinValue;
                                        var max_x = int.MaxValue;
                                        var max_y = int.MaxValue;
                                        // Content of imported groups is already aligned to top-left.
                                        // Group is aligned to top-left of content.
                                        // now align content to top-left of group.
                                        foreach (var link in currentGroupLayer.LinkLists[0])
                                        {
                                            LayerLayoutPixels currentPixelLayout = null;

                                            var linkp = link as Zalrafen.Kernel.CModel.VLink;
                                            if (linkp != null)
                                            {
                                                if (linkp.Target is BaseLayer && ((BaseLayer)linkp.Target).Layout is LayerLayoutPixels)
                                                {
                                                    currentPixelLayout = (LayerLayoutPixels)((BaseLayer)linkp.Target).Layout;
                                                }
                                            }

                                            if (currentPixelLayout != null)
                                            {
                                                max_x = Math.Min(max_x, (int)currentPixelLayout.X);
                                                min_x = Math.Max(min_x, (int)currentPixelLayout.X + (int)currentPixelLayout.Width);

                                                max_y = Math.Min(max_y, (int)currentPixelLayout.Y);
                                                min_y = Math.Max(min_y, (int)currentPixelLayout.Y + (int)currentPixelLayout.Height);
                                            }
                                        }

                                        // When no child has a pixel layout the values stay at
                                        // int.MaxValue and int.MinValue, the test fails, and the
                                        // group's layout and the record bounds are kept.
                                        if (max_x < min_x)
                                        {
                                            layer_pxl.Width = min_x - max_x;
                                            layer_pxl.Height = min_y - max_y;
                                            layer_pxl.X = max_x;
                                            layer_pxl.Y = max_y;


                                            foreach (var link in currentGroupLayer.LinkLists[0])
                                            {
                                                LayerLayoutPixels currentPixelLayout = null;

                                                var linkp = link as Zalrafen.Kernel.CModel.VLink;
                                                if (linkp != null)
                                                {
                                                    if (linkp.Target is BaseLayer && ((BaseLayer)linkp.Target).Layout is LayerLayoutPixels)
                                                    {
                                                        currentPixelLayout = (LayerLayoutPixels)((BaseLayer)linkp.Target).Layout;
                                                    }
                                                }

                                                if (currentPixelLayout != null)
                                                {
                                                    currentPixelLayout.X -= max_x;
                                                    currentPixelLayout.Y -= max_y;
                                                }
                                            }

                                            // The mask below is placed relative to these computed
                                            // bounds.
                                            width = (int)layer_pxl.Width;
                                            height = (int)layer_pxl.Height;
                                            top = (int)layer_pxl.Y;
                                            left = (int)layer_pxl.X;
                                        }
                                    }
                                    else
                                    {
                                        // A plain layer takes its bounds straight from the record.
                                        layer_pxl.Width = creator.Width;
                                        layer_pxl.Height = creator.Height;
                                        layer_pxl.X = creator.left;
                                        layer_pxl.Y = creator.top;
                                    }

                                    // A mask is imported when the layer has one and it is enabled,
                                    // or when LoadInvisible is set, which brings in disabled masks
                                    // too; IsEnabled below then reflects the disabled flag.
                                    if (layer.HasMask && (!creator.adjustmentLayerData.IsLayerMaskDisabled || para.LoadInvisible))
                                    {
                                        //
                                        // Mask
                                        //
                                        var tmpUri = GetLayerUri(layer, true);
                                        // Mask pixels are written to the layer's _MASK file before
                                        // the mask's texture loader is pointed at it.
                                        layer.SaveMaskVZT(stream, tmpUri);
                                        var msk = GetOrCreate<PgIppMask, PgIppBaseMask>(currentLayer.Blending.M, mask => mask != null, true);
                                        // Mask is created/updated within a layer that has been import within a different import run
                                        // => update ownership of Mask to current import run
                                        ((ICustomTags)msk)[2] = importRunGuid;
                                        ((ICustomTags)msk)[3] = layerGuid;
                                        var pgl = msk.SetPresetTexture<PgTextureLoader>(false);
                                        pgl.File = tmpUri;

                                        // defaultColor 0 selects wrap sampling and any other value
                                        // border sampling; the mask reads the alpha channel.
                                        msk.Sampler = IppSamplerType.Horz_Parchwork | (creator.adjustmentLayerData.defaultColor == 0 ? IppSamplerType.SampleMode_Wrap : IppSamplerType.SampleMode_Border0);
                                        msk.Channel = IppMaskFlags.A;
                                        // Scale is the mask size in percent of the layer size, and
                                        // offset is the distance between mask and layer centres in
                                        // percent of the layer size. A layer at left 0, width 100
                                        // with a mask at left 50, width 50 gives ScaleX 50 and
                                        // OffsetX 100*(75-50)/100 = 25. Density is scaled from
                                        // 0..255 to percent.
                                        msk.ScaleX = 100 * (creator.adjustmentLayerData.Width) / (float)(width);
                                        msk.ScaleY = 100 * (creator.adjustmentLayerData.Height) / (float)(height);
                                        msk.OffsetX = (float)(100 * (creator.adjustmentLayerData.left + (creator.adjustmentLayerData.Width) / 2.0 - (left + width / 2.0)) / (width));
                                        msk.OffsetY = (float)(100 * (creator.adjustmentLayerData.top + (creator.adjustmentLayerData.Height) / 2.0 - (top + height / 2.0)) / (height));
                                        msk.Amount = 100 * creator.adjustmentLayerData.userMaskDensity / 255.0f;
                                        msk.IsEnabled = !creator.adjustmentLayerData.IsLayerMaskDisabled;

                                        pgl.InvalidateResource();
                                        pgl.Invalidate(BGroup.All);
                                    }
                                    else
                                    {
                                        //
                                        // Eventually delete existing Mask
                                        //
                                        var msk = GetOrCreate<PgIppMask, PgIppBaseMask>(currentLayer.Blending.M, mask => mask != null && IsImportedElement(mask, importRunGuid, layerGuid), false);
                                        // Only a mask tagged with this run's GUID and this layer's
                                        // GUID is removed from the effects list, so masks lacking
                                        // those tags are kept.
                                        if (msk != null)
                                        {
                                            currentLayer.Effects.FX.RemoveAt(currentLayer.Effects.FX.IndexOf(msk.GroupProperty));
                                        }
                                    }
                                }
                            }

                            // Orphans carry this run's tag (Guid.Empty skips the layer check) but
                            // were not handled in this pass, for example layers whose PSD layer is
                            // gone or was filtered out as hidden.
                            if (para.RemoveOrphanedLayers)
                            {
                                RemoveOrphanedLayers(para.ImportLayer, l => IsImportedElement(l, importRunGuid, Guid.Empty) && !importedLayers.Contains(l));
                            }
                        }
                    }

                    // Write-back also happens when ScanFile fails, and the run data then holds the
                    // same dictionary object the run filled.
                    if (importRunData != null)
                    {
                        importRunData.importRunGuid = this.importRunGuid;
                        importRunData.psdLayerGuids = this.psdLayerGuids;
                    }

                    return true;
                });

                if (UserStartupOptions.Testing)
                    progressHandler(null, false);
                else
                    ProgressWorker<bool, bool>.Run(Global.GLOBALBRIDGE, SR.Photoshop_Import_Module, SR.Photoshop_Import_Progress_message, null, null, 100, true, false, progressHandler);
            }

            /// <summary>
            /// Gives every layer a distinct lyID by moving repeats to the lowest free ID. IDs 5, 5,
            /// 0 become 5, 1, 0: the first pass marks 5 and 0 as present, the second keeps the
            /// first 5, moves the second to 1 because 0 is taken, and keeps 0. The records are
            /// changed in place.
            /// </summary>
            internal static void EnsureUniqueLayerIDs(IEnumerable<PSDImport.Layer> srcLayers)
            {
                var idUsage = new Dictionary<Int32, Int32>();
                foreach (var layer in srcLayers)
                {
                    idUsage[layer.layerRecord.lyID] = 0;
                }
                foreach (var layer in srcLayers)
                {
                    var newID = layer.layerRecord.lyID;
                    var usage = idUsage[newID];
                    if (usage > 0)
                    {
                        newID = 0;
                        while (idUsage.ContainsKey(newID)) ++newID;
                        layer.layerRecord.lyID = newID;
                    }
                    idUsage[newID] = 1;
                }
            }

            /// <summary>
            /// With loadInvisible the layers are copied as they are. Otherwise a stack of lists
            /// mirrors the group nesting: an opening divider starts a list, visible plain layers
            /// join the top list, and a closing divider ends its list and copies it into the parent
            /// only if the closing record is visible. So [opening divider, visible A, hidden B,
            /// closing divider] keeps the divider, A and closing divider when the closing one is
            /// visible, and nothing otherwise.
            /// </summary>
            internal static IEnumerable<PSDImport.Layer> FilterLayers(IEnumerable<PSDImport.Layer> srcLayers, bool loadInvisible)
            {
                IEnumerable<PSDImport.Layer> layers = null;
                if (loadInvisible)
                {
                    layers = srcLayers.ToArray();
                }
                else
                {
                    var stack = new Stack<List<PSDImport.Layer>>();
                    stack.Push(new List<PSDImport.Layer>());
                    foreach (var layer in srcLayers)
                    {
                        if (layer.layerRecord.sectionDividerType != -1)
                        {
                            switch (layer.layerRecord.sectionDividerType)
                            {
                                case 3:
                                    var collector = new List<PSDImport.Layer>();
                                    collector.Add(layer);
                                    stack.Push(collector);
                                    break;
                                case 1:
                                case 2:
                                    var content = stack.Pop();
                                    content.Add(layer);

                                    if (layer.layerRecord.IsVisible)
                                    {
                                        var parent = stack.Peek();
                                        foreach (var child in content)
                                        {
                                            parent.Add(child);
                                        }
                                    }
                                    break;
                            }
                        }
                        else if (layer.layerRecord.IsVisible)
                        {
                            stack.Peek().Add(layer);
                        }
                    }
                    // Lists left open by unclosed groups are folded into their parents, so their
                    // layers are kept; the bottom list becomes the result.
                    while (stack.Count > 0)
                    {
                        var top = stack.Pop();
                        if (stack.Count > 0)
                        {
                            var parent = stack.Peek();
                            foreach (var child in top)
                            {
                                parent.Add(child);
                            }
                        }
                        else
                        {
                            System.Diagnostics.Debug.Assert(layers == null);
                            layers = top;
                        }
                    }
                }
                return layers;
            }

            /// <summary>
            /// Walks children first, so nested orphans are handled before their parent is checked.
            /// Each child list is copied to an array because moving and deleting change it. An
            /// orphan's remaining children are passed to LayerManager.MoveOut before it is deleted,
            /// so layers handled in this run are not deleted along with it.
            /// </summary>
            internal static void RemoveOrphanedLayers(BaseLayer importLayer, Predicate<BaseLayer> isOrphaned)
            {
                foreach (var child in LayerManager.Layers(importLayer).ToArray())
                {
                    RemoveOrphanedLayers(child, isOrphaned);
                }
                if (isOrphaned(importLayer))
                {
                    foreach (var child in LayerManager.Layers(importLayer).ToArray())
                    {
                        LayerManager.MoveOut(child);
                    }

                    LayerManager.DeleteLayer(importLayer);
                }
            }

            /// <summary>
            /// True when slot 2 holds runGuid and, unless layerGuid is Guid.Empty, slot 3 holds
            /// layerGuid; a null tag holder or an empty slot gives false.
            /// </summary>
            internal static Boolean IsImportedElement(ICustomTags ct, Guid runGuid, Guid layerGuid)
            {
                var isImport = ct != null;
                if (isImport)
                {
                    var runMember = ct[2];
                    isImport = runMember != null && runGuid == (Guid)runMember;
                }
                if (isImport && layerGuid != Guid.Empty)
                {
                    var lyrMember = ct[3];
                    isImport = lyrMember != null && layerGuid == (Guid)lyrMember;
                }
                return isImport;
            }

            /// <summary>
            /// Integer pixel rectangle that ConvertLayoutMode passes down as a parent's reference;
            /// values are truncated from the float layouts.
            /// </summary>
            internal class PixelLayout
            {
                public int x;
                public int y;
                public int width;
                public int height;

                public PixelLayout() { }

                public PixelLayout(LayerLayoutPixels layoutPixels)
                {
                    x = (int)layoutPixels.X;
                    y = (int)layoutPixels.Y;
                    width = (int)layoutPixels.Width;
                    height = (int)layoutPixels.Height;
                }

                /// <summary>
                /// Derives a pixel rectangle from a percentage layout inside a parent. A parent
                /// 200x100 at y 0 with width 50, height 40, X 10 and Y 5 gives width 100, height
                /// 40, x 20 and y = 0 + 0.5*60*100/100 + 5 = 35.
                /// </summary>
                public PixelLayout(LayerLayoutPercentage percentage, PixelLayout parentPixels)
                {
                    var w = (percentage.Width * parentPixels.width) / 100f;
                    var h = (percentage.Height * parentPixels.height) / 100f;

                    // x offsets from left, y offsets from top (in contrast to Percentage layout, where it's relative to center)
                    x = (int)((percentage.X * parentPixels.width) / 100f);
                    y = (int)(parentPixels.y + ((0.5 * (100.0f - percentage.Height)) * parentPixels.height) / 100.0 + ((percentage.Y * parentPixels.height) / 100f));
                    width = (int)w;
                    height = (int)h;
                }

                public static PixelLayout TryCreate(LayerLayoutPixels src)
                {
                    // Returns null for a null layout, which lets ConvertLayoutMode fall back to
                    // the percentage constructor.
                    if (src == null) return null;

                    return new PixelLayout(src);
                }
            }

            /// <summary>
            /// Recursively turns pixel layouts into percentage layouts relative to the parent
            /// rectangle. A layer with children first works out its own rectangle, from its pixel
            /// layout or from its percentage layout applied to parentPixels, and passes it down;
            /// then a layer with a pixel layout and a parent rectangle switches to Percentage. A
            /// call with null parentPixels leaves that layer's own layout unchanged.
            /// </summary>
            internal static void ConvertLayoutMode(BaseLayer layer, PixelLayout parentPixels)
            {
                if (layer != null)
                {
                    var layerPixels = layer.Layout as LayerLayoutPixels;
                    if (layer.LinkLists != null && layer.LinkLists.Count > 0)
                    {
                        // If current layer is group or any other kind with sublayers,
                        // filter siblings to find pixel reference for percentual layout.
                        var pixels = PixelLayout.TryCreate(layerPixels);
                        if (pixels == null && parentPixels != null)
                        {
                            var percentage = layer.Layout as LayerLayoutPercentage;
                            if (percentage != null)
                            {
                                pixels = new PixelLayout(percentage, parentPixels);
                            }
                        }

                        foreach (var child in layer.LinkLists[0])
                        {
                            ConvertLayoutMode((child as Zalrafen.Kernel.CModel.VLink).target as BaseLayer, pixels);
                        }
                    }
                    // if current layout is pixel based & parent is Percentage based then convert to percentage layout
                    if (layerPixels != null && parentPixels != null && layer.LayoutMode == LayoutModes.Pixels)
                    {
                        // Sizes become percent of the parent and positions the offset between
                        // centres in percent; the parent x and y cancel out. A child at X 20,
                        // width 50 in a parent 200 wide gives width 25 and X = 100*(20+25-100)/200
                        // = -27.5.
                        layer.LayoutMode = LayoutModes.Percentage;
                        var layerPercentage = layer.Layout as LayerLayoutPercentage;

                        // position in PSD file depends on realwidth of parent layer => sizes in percent
                        layerPercentage.Width = (100.0f * layerPixels.Width) / parentPixels.width;
                        layerPercentage.Height = (100.0f * layerPixels.Height) / parentPixels.height;
                        // offset of centers aligned at layout anchor: LxA + sign(layout anchor/2) * layout Width - (LxA + sign(parent anchor/2) * parent Width) where LxA is parent alignment
                        layerPercentage.X = (float)(100.0 * ((parentPixels.x + layerPixels.X) + (layerPixels.Width / 2.0) - (parentPixels.x + (parentPixels.width / 2.0))) / parentPixels.width);
                        layerPercentage.Y = (float)(100.0 * ((parentPixels.y + layerPixels.Y) + (layerPixels.Height / 2.0) - (parentPixels.y + (parentPixels.height / 2.0))) / parentPixels.height);
                    }
                }
            }

            /// <summary>
            /// Maps the four-character blend key to a blend mode; keys not listed give Normal.
            /// opacity is passed by ref but left unchanged here.
            /// </summary>
            internal static LayerBlending.BlendModes GetBlendMode(string key, ref float opacity)
            {
                LayerBlending.BlendModes blendMode = LayerBlending.BlendModes.Normal;
                switch (key)
                {
                    case "pass": blendMode = LayerBlending.BlendModes.PassThrough; break;
                    case "idiv": blendMode = LayerBlending.BlendModes.ColorBurn; break;
                    case "div ": blendMode = LayerBlending.BlendModes.ColorDodge; break;
                    case "dark": blendMode = LayerBlending.BlendModes.Darken; break;
                    case "diff": blendMode = LayerBlending.BlendModes.Difference; break;
                    case "fdiv": blendMode = LayerBlending.BlendModes.Divide; break;
                    case "smud": blendMode = LayerBlending.BlendModes.Exclusion; break;
                    case "hLit": blendMode = LayerBlending.BlendModes.HardLight; break;
                    case "hMix": blendMode = LayerBlending.BlendModes.HardMix; break;
                    case "lite": blendMode = LayerBlending.BlendModes.Lighten; break;
                    case "lbrn": blendMode = LayerBlending.BlendModes.LinearBurn; break;
                    case "lddg": blendMode = LayerBlending.BlendModes.LinearDodgeAdd; break;
                    case "mul ": blendMode = LayerBlending.BlendModes.Multiply; break;
                    case "norm": blendMode = LayerBlending.BlendModes.Normal; break;
                    case "over": blendMode = LayerBlending.BlendModes.Overlay; break;
                    case "pLit": blendMode = LayerBlending.BlendModes.PinLight; break;
                    case "scrn": blendMode = LayerBlending.BlendModes.Screen; break;
                    case "sLit": blendMode = LayerBlending.BlendModes.SoftLight; break;
                    case "fsub": blendMode = LayerBlending.BlendModes.Subtract; break;
                    case "vLit": blendMode = LayerBlending.BlendModes.VividLight; break;
                    case "hue ": blendMode = LayerBlending.BlendModes.Hue; break;
                    case "sat ": blendMode = LayerBlending.BlendModes.Saturation; break;
                    case "colr": blendMode = LayerBlending.BlendModes.Color; break;
                    case "lum ": blendMode = LayerBlending.BlendModes.Luminosity; break;
                    case "dkCl": blendMode = LayerBlending.BlendModes.DarkerColor; break;
                    case "lgCl": blendMode = LayerBlending.BlendModes.LighterColor; break;
                    case "lLit": blendMode = LayerBlending.BlendModes.LinearLight; break;
                }

                return blendMode;
            }
        }
        #endregion
        #endregion

        public void GetFileExtensions(out string defaultExtension, out string filter)
        {
            // Supplies the open-dialog filter for PSD files or all files, with no default
            // extension.
            defaultExtension = null;

            filter = "Photoshop Document|*.psd|All files (*.*)|*.*;";
        }
    }
}
