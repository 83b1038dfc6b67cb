/*
 * Exposes a workbook loaded from the File URI as a bindable resource, along with its sheet count
 * and sheet names. Validation asks the resource manager for a VResExcelWorkbook built by RG from a
 * PS of file, auto-update and async flags. That load happens either at once or on a background
 * thread. When the load is still pending after the A pass, a later Z pass publishes the outputs
 * once the resource reports it is no longer indetermined. Serialize and Deserialize keep the same
 * field order under version 5.
 */
using System;
using System.IO;
using System.Runtime.Serialization;
using Zalrafen.Kernel;
using Zalrafen.Kernel.CModel;
using Zalrafen.Kernel.Gfx;
using Zalrafen.Kernel.Input;
using Zalrafen.Kernel.IO;
using Zalrafen.Kernel.Sys;
using Zalrafen.Kernel.Tools;
using static Zalrafen.Kernel.Tools.PerfMon;
using Syncfusion.XlsIO;
using System.Drawing.Design;
using System.ComponentModel;
using System.Linq;

namespace Zalrafen.Data {
    [CustomVerbs("Zalrafen.Designer.Wizards.ExcelWorkbookCV, Zalrafen.Designer", typeof(ICustomVerbs))]
    [MetaData]
    public class ExcelWorkbook : VComponent, IUriLoader, IValueGenerator {

        /// <summary>
        /// Runs once before any instance exists, so closing an unsaved workbook, as
        /// VResExcelWorkbook.DisposeResourceInternal does, raises no not-saved exception.
        /// </summary>
        static ExcelWorkbook() {
            ExcelUtils.ThrowNotSavedOnDestroy = false;
        }

        private VResourceProperty _Workbook;

        private VInt32 _SheetCount;
        private VArray<string> _SheetNames;


        private VUri _File;
        private VBoolean _AutoUpdate;
        private VBoolean _ASync;


        /// <summary>
        /// A holds the File, AutoUpdate and ASync inputs; Z is the pass that picks up an async load
        /// finished since the last A pass.
        /// </summary>
        protected override BGroup InputGroups { get { return BGroup.A | BGroup.Z; } }

        [VBindable(VBindableSupport.Source)]
        [Sort(0, 0)]
        public VResExcelWorkbook Workbook { get { return (VResExcelWorkbook)_Workbook.Value; } }


        [VBindable(VBindableSupport.Source)]
        [VCategory("Misc")]
        [DefaultValue(0)]
        [Sort(1, 0)]
        public int SheetCount { get { return _SheetCount.Value; } }
        
        [VBindable(VBindableSupport.Source)]
        [VCategory("Misc")]
        [DefaultValue(null)]
        [Sort(2, 0)]
        public string[] SheetNames { get { return _SheetNames.Value; } }




        [VBindable]
        [VCategory("Excel Workbook")]
        [DefaultValue((string)null)]
        [Editor("Zalrafen.Designer.UriUITypeEditor, Zalrafen.Designer", typeof(UITypeEditor))]
        [DataPool(DataPoolEx.Data)]
        [Sort(1, 0)]
        public Uri File { get { return _File.Value; } set { _File.SetValue(value); } }

        [VBindable]
        [VCategory("Excel Workbook")]
        [DefaultValue(false)]
        [Sort(2, 0)]
        public bool AutoUpdate { get { return _AutoUpdate.Value; } set { _AutoUpdate.SetValue(value); } }
        
        [VBindable]
        [VCategory("Excel Workbook")]
        [DefaultValue(false)]
        [Sort(3, 0)]
        public bool ASync { get { return _ASync.Value; } set { _ASync.SetValue(value); } }



        [MetaData]
        public class AliasExcelWorkbookTB : VComponentAlias<ExcelWorkbook> {
            public AliasExcelWorkbookTB() : base() { }
        }



        /// <summary>
        /// Inputs are created in group A and outputs in group a, which ValidateComponent2 reports
        /// as changed whenever it publishes them.
        /// </summary>
        public ExcelWorkbook(VSite site, string name)
            : base(site, name) {
            _File = new VUri(BGroup.A, this);
            _AutoUpdate = new VBoolean(BGroup.A, this, true);
            _Workbook = new VResourceProperty(BGroup.a, this, typeof(VResExcelWorkbook));

            _SheetCount = new VInt32(BGroup.a, this, 0);
            _SheetNames = new VArray<string>(BGroup.a, this, null);

            _ASync = new VBoolean(BGroup.A, this, false);
        }


        static internal ExcelEngine EXCELENGINE = new ExcelEngine();

        /// <summary>
        /// Fields are written in the exact order Deserialize reads them back, so both methods must
        /// change together.
        /// </summary>
        protected override void Serialize(ISerializer serializer, StreamingContext context) {
            base.Serialize(serializer, context);
            serializer.WriteVersion(5);

            serializer.Write(_Workbook);

            serializer.Write(_File);
            serializer.Write(_AutoUpdate);
            serializer.Write(_ASync);

            serializer.Write(_SheetCount);
            serializer.Write(_SheetNames);
        }

        /// <summary>
        /// Replaces the property objects built by the constructor with the stored ones, in the
        /// order Serialize wrote them.
        /// </summary>
        protected override void Deserialize(IDeserializer deserializer, StreamingContext context) {
            base.Deserialize(deserializer, context);
            deserializer.ReadVersion(5);

            _Workbook = (VResourceProperty)deserializer.ReadObject();

            _File = (VUri)deserializer.ReadObject();
            _AutoUpdate = (VBoolean)deserializer.ReadObject();
            _ASync = (VBoolean)deserializer.ReadObject();


            _SheetCount = (VInt32)deserializer.ReadObject();
            _SheetNames = (VArray<string>)deserializer.ReadObject();
        }



        /// <summary>
        /// Parameter set handed to GetResource and cast back in RG.GenerateResource;
        /// VResExcelWorkbook uses its IResourcePSName text for resource information.
        /// </summary>
        struct PS : IResourceMessage, IResourcePSName {
            public Uri Uri;
            public bool AutoUpdate;
            public bool Async;
            bool dummy1;
            bool dummy2;

            public PS(Uri Uri, bool AutoUpdate, bool Async) {
                this.Uri = Uri;
                this.AutoUpdate = AutoUpdate;
                this.Async = Async;
                dummy1 = false;
                dummy2 = dummy1;
            }

            [Localizable(false)]
            public override string ToString() {
                if (Uri == null)
                    return "<empty>";
                // For example, a file URI with AutoUpdate set gives the URI followed by "
                // AutoUpdate"; with AutoUpdate clear it gives the URI alone.
                return string.Format("{0}{1}", Uri, (AutoUpdate ? " AutoUpdate" : ""));
            }

            [Localizable(false)]
            public ResourceMessageEventArgs GetMessage() {
                return new ResourceMessageEventArgs("Loading Excel {0}{1}", (Uri != null) ? Uri.ToString() : "<null>", (Async ? " (async)" : ""));
            }

            [Localizable(false)]
            public string GetResourcePSName() {
                return String.Format("Excel Workbook: {0}", (Uri != null) ? Uri.ToString() : "<empty>");
            }

        }

        /// <summary>
        /// Stateless generator shared through SINGLETON; all per-load data arrives in the PS.
        /// </summary>
        class RG : IResourceGenerator {

            static public RG SINGLETON = new RG();

            public VResource GenerateResource(IVComponent creator, VResourceManager manager, VResource reuse, ValueType parameterSet, VDevice device) {

                PS ps = (PS)parameterSet;

                VResExcelWorkbook res = null;

                // A reused resource first drops its file watch, because the watch is set up again
                // below for the new parameters.
                if (reuse == null) {
                    res = new VResExcelWorkbook(manager, null, 0);
                }
                else {
                    res = (VResExcelWorkbook)reuse;
                    res.Unwatch();
                }

                try {

                    // Loads at once when async is off or the renderer forces sync validation.
                    // Memory is estimated as five times the file size, so a 2,000,000-byte file
                    // counts as 10,000,000 bytes.
                    if (!ps.Async || MachineManager.LocalInternal.Renderer.ForceSyncValidation) {

                        long size = 0;
                        var wb = ExcelHelper.ReadWorkbook(manager.Renderer.UriManager, ps.Uri, ref size);
                        res.Indetermined = false;
                        res.SetWorkbook(wb, (uint)(size * 5));

                    }
                    else {
                        // Returns at once with no workbook yet; the background callback later
                        // fills it in and clears the indetermined state.
                        res.Indetermined = true;
                        res.SetWorkbookAsync(manager, ps.Uri);
                    }


                }
                catch (Exception ex) {
                    // A failed load still yields a resource, just without a workbook, so the
                    // component reports zero sheets instead of failing.
                    VLog.Error(creator, SR.E20203, ex, VPopup.Never);
                    res.Indetermined = false;
                    res.SetWorkbook(null, 0);
                }

                // The watch is set whenever AutoUpdate is on, even if loading failed.
                if (ps.AutoUpdate) {
                    res.Watch(ps.Uri);
                }

                return res;
            }

            public MemoryPools ResourceMemoryPool {
                get { return MemoryPools.System; }
            }

            public Token PerformanceToken {
                get { return VResourceManager.VResMiscToken; }
            }
        }

        /// <summary>
        /// workbookResource is kept so the next GetResource call can reuse it. indetermined records
        /// that the last A pass left an async load pending.
        /// </summary>
        VResource workbookResource;
        bool indetermined;

        protected override BGroup ValidateComponent2(VRenderer renderer, VDevice device, BGroup groups) {
            if ((groups & BGroup.A) != 0) {

                bool isAsync = _ASync.Value && !renderer.ForceSyncValidation;

                workbookResource = renderer.ResourceManager.GetResource(this, workbookResource, RG.SINGLETON, new PS(_File.Value, _AutoUpdate.Value, _ASync.Value));
                indetermined = workbookResource.Indetermined;

                // Publishes now unless an async load is still running; in that case the outputs
                // keep their previous values until the Z pass below.
                if (!isAsync || !indetermined) {

                    indetermined = false;
                    _Workbook.SetValue(workbookResource);

                    // A missing workbook publishes 0 and null, so bound consumers see an empty set
                    // rather than stale names.
                    if (((VResExcelWorkbook)workbookResource).Workbook != null) {

                        var ws = ((VResExcelWorkbook)workbookResource).Workbook.Worksheets;
                        _SheetCount.SetValue(ws.Count);
                        _SheetNames.SetValue(ws.Cast<IWorksheet>().Select(w => w.Name).ToArray());
                    }
                    else {
                        _SheetCount.SetValue(0);
                        _SheetNames.SetValue(null);
                    }

                    groups |= BGroup.a;
                }
            }

            // Acts only when the last A pass left the load pending and the resource has since
            // finished; the publishing steps mirror the A branch.
            if ((groups & BGroup.Z) != 0 && indetermined && !workbookResource.Indetermined) {

                indetermined = false;
                _Workbook.SetValue(workbookResource);

                if (((VResExcelWorkbook)workbookResource).Workbook != null) {

                    var ws = ((VResExcelWorkbook)workbookResource).Workbook.Worksheets;
                    _SheetCount.SetValue(ws.Count);
                    _SheetNames.SetValue(ws.Cast<IWorksheet>().Select(w => w.Name).ToArray());
                }
                else {
                    _SheetCount.SetValue(0);
                    _SheetNames.SetValue(null);
                }

                groups |= BGroup.a;
            }

            return groups;
        }


        public string[] Verbs {
            get { return new string[] {SR.Excel_verb_Open }; }
        }

        public void InvokeVerb(int index) {
        }


        #region IUriLoader members

        /// <summary>
        /// In the optimization context the decision passes to VModule. Otherwise the file is
        /// reported only when _File.ShouldSerializeUri holds, and null is returned when there is
        /// nothing to report.
        /// </summary>
        Uri[] IUriLoader.GetURIs(UriManager uriManager, object context) {
            if (context == VModule.OptimizationContext) {
                return VModule.OptimizeUriLoader(_File);

            }

            if (_File == null || !_File.ShouldSerializeUri()) {
                return null;
            }

            return new Uri[] { _File.Value };
        }

        /// <summary>
        /// With test set, this answers whether the URI may be replaced, which is refused only when
        /// File is bound. Without test, it stores the new URI and invalidates group A so the next
        /// validation reloads, returning true even if File is bound.
        /// </summary>
        public bool SetNewUri(Uri newUri, Uri oldUri, bool test) {
            if (!test) {
                _File.SetValue(newUri);
                Invalidate(_File.BGroup);
            }

            else if (_File.IsBound)
                return false;

            return true;
        }

        #endregion

        /// <summary>
        /// Shows the file's local path when a file is set, otherwise the base tooltip.
        /// </summary>
        public override string GetToolTip() {
            if (_File.Value != null) {
                return _File.Value.LocalPath;
            }

            return base.GetToolTip();
        }
    }
}
