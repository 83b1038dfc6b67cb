/*
 * Resource that owns one Syncfusion workbook and its estimated memory size. SetWorkbook disposes
 * any previous workbook before storing the new one and bumping the generation. Async loading runs
 * ExcelHelper.ReadWorkbook through a delegate's BeginInvoke, and the completion callback installs
 * the result. Watch and Unwatch register this resource with the UriManager for the watched URI.
 */
using System;
using Zalrafen.Kernel.Gfx;
using Syncfusion.XlsIO;

namespace Zalrafen.Data {
    public class VResExcelWorkbook : VResource {
        private IWorkbook workbook;
        private uint memorySize;

        private Uri watchUri;

        #region Async Loading

        delegate void SetWorkbookAsync_DL(VResourceManager manager, Uri uri);

        private IWorkbook asyncWorkbook;
        internal IAsyncResult asyncResult;
        private readonly object asyncResultLock = new object();

        /// <summary>
        /// A request made while asyncResult is set is ignored, so a reload during loading waits on
        /// the first load.
        /// </summary>
        internal void SetWorkbookAsync(VResourceManager manager, Uri uri) {
            if (asyncResult != null) {
                // Already loading async
                return;
            }


            var ar = new SetWorkbookAsync_DL(SetWorkbookAsync_AS);
            lock (asyncResultLock)
                asyncResult = ar.BeginInvoke(manager, uri, SetWorkbookAsync_CB, ar);
        }

        /// <summary>
        /// Runs on the worker thread. The workbook is parked in asyncWorkbook and the size
        /// estimate, five times the stream length, in memorySize until the callback installs them.
        /// </summary>
        private void SetWorkbookAsync_AS(VResourceManager manager, Uri uri) {
            long size = 0;

            asyncWorkbook = null;
            asyncWorkbook = ExcelHelper.ReadWorkbook(manager.Renderer.UriManager, uri, ref size);
            memorySize = (uint)(size * 5);
        }

        /// <summary>
        /// If reading failed, asyncWorkbook is still null, so an empty workbook is installed and
        /// EndInvoke rethrows the worker's exception, which gets logged. In every case asyncResult
        /// and indetermined are cleared, so a later load can start and the component's Z pass sees
        /// completion.
        /// </summary>
        private void SetWorkbookAsync_CB(IAsyncResult ar) {
            try {
                var cb = (SetWorkbookAsync_DL)ar.AsyncState;

                SetWorkbook(asyncWorkbook, memorySize);
                asyncWorkbook = null;

                cb.EndInvoke(ar);

            }
            catch (Exception ex) {
                Kernel.VLog.Error(SR.Excel_Module, SR.E20202, ex, Kernel.VPopup.Never);
            }

            lock (asyncResultLock)
                asyncResult = null;
            indetermined = false;
        }

        #endregion



        public override bool IsValid { get { return this.workbook != null; } }
        public override bool IsAlive { get { return workbook != null; } }

        public override object Value { get { return workbook; } }







        public override ResourceInfo ResourceInformation {
            get {
                string info = null;
                if (ParameterSet is IResourcePSName)
                    info = ((IResourcePSName)ParameterSet).GetResourcePSName();

                return new ResourceInfo(ResourceCategories.Data, info);
            }
        }

        /// <summary>
        /// The memory estimate is reported only while a workbook is held.
        /// </summary>
        public override ResourceMemoryLoad ResourceMemoryUse {
            get {

                if (workbook == null) {
                    return ResourceMemoryLoad.None;
                }


                return new ResourceMemoryLoad(new MemoryUsage(memorySize, true), MemoryUsage.None);
            }
        }

        public IWorkbook Workbook {
            get { return this.workbook; }
        }

        /// <summary>
        /// The old workbook is closed first, and generation increments on every call, even when the
        /// new workbook is null.
        /// </summary>
        public void SetWorkbook(IWorkbook workbook, uint memorySize) {
            DisposeResource();

            this.workbook = workbook;
            this.memorySize = memorySize;
            this.generation++;
        }

        public VResExcelWorkbook(VResourceManager manager, IWorkbook workbook, uint memorySize)
            : base(manager, null) {
            SetWorkbook(workbook, memorySize);
        }

        /// <summary>
        /// Close errors are swallowed so disposal always clears the reference and reaches the base
        /// cleanup.
        /// </summary>
        protected override void DisposeResourceInternal() {

            if (workbook != null) {


                try {
                    workbook.Close();
                }
                catch { }

                workbook = null;
            }

            base.DisposeResourceInternal();
        }

        /// <summary>
        /// Replaces any earlier watch; if registration throws, watchUri stays null so Unwatch does
        /// nothing.
        /// </summary>
        public override void Watch(Uri uri) {
            Unwatch();
            if (uri != null) {
                try {
                    ResourceManager.Renderer.UriManager.Watch(uri, ResourceManager, this);
                    watchUri = uri;
                }
                catch {
                    watchUri = null;
                }
            }
        }

        public override void Unwatch() {
            if (watchUri != null) {
                try {
                    ResourceManager.Renderer.UriManager.Unwatch(watchUri, ResourceManager, this);
                }
                finally {
                    // Cleared even when Unwatch throws, though the exception still propagates to
                    // the caller.
                    watchUri = null;
                }
            }
        }


        [System.ComponentModel.Localizable(false)]
        public override string ToString() {
            if (workbook == null)
                return "<none>";
            return "Workbook " + ParameterSet.ToString();
        }
    }




}
