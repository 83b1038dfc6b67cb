/*
 * Exposes an Excel workbook and individual cells as render-graph components. ExcelWorkbook packs
 * its file, auto-update and async settings into a PS parameter set and asks the renderer's
 * resource manager for a VResExcelWorkbook, which the RG generator builds or rebuilds.
 * ExcelCellBase takes that resource through its bindable Workbook property. On validation it reads
 * one cell's number, text, comment, date, font and colours into Prepared-group properties, with
 * the cell chosen by the overridable GetRange. ExcelCellRowCol supplies GetRange from a 1-based
 * sheet, row and column and derives its display name from them; each class serializes a version
 * number followed by its properties in a fixed order that Deserialize reads back identically.
 */
using System;
using System.Collections;
using System.ComponentModel;
using System.ComponentModel.Design;
using System.Drawing;
using System.Drawing.Design;
using System.IO;
using Syncfusion.ExcelRW;
using Zalrafen.Windows.Forms;
using Zalrafen.Kernel;
using Zalrafen.Kernel.Gfx;
using Zalrafen.Kernel.CModel;
using Zalrafen.Kernel.IO;
using Zalrafen.Kernel.Nodes;
using Zalrafen.Kernel.Remoting;
using System.Runtime.Serialization;

namespace Zalrafen.Data
{
	#region Component

	[
	Serializable, ClassIconAttribute("Icons.ExcelWorkbook.png", "Zalrafen.Nodes.Design"), Category("Data"),
	VToolBoxItemAttribute("Excel Workbook", "Workbook", "Icons.ExcelWorkbook.png", "Zalrafen.Nodes.Design"),
	CustomVerbs("Zalrafen.Data.Design.ExcelWorkbookCV, Zalrafen.Nodes.Design", typeof(ICustomVerbs)),
	Sort(20),
	]
	public class ExcelWorkbook : VComponent, IUriLoader
	{
        /// <summary>
        /// Runs once for the type, so one ExcelEngine serves every workbook component; the
        /// library's throw-on-unsaved-destroy flag is switched off here, before any instance
        /// exists.
        /// </summary>
        static ExcelWorkbook()
        {
            EXCELENGINE = new Syncfusion.ExcelRW.ExcelEngine();
            Syncfusion.ExcelRW.ExcelUtils.ThrowNotSavedOnDestroy = false;
        }

        public ExcelWorkbook(VSite site, string name)
            : base(site, name)
        {
            // File, AutoUpdate and ASync sit in the Resource group, so changing any of them makes
            // ValidateComponent2 request the workbook again; the workbook property itself sits in
            // Loaded, which that method raises after the request.
            _File = new VUri(BGroup.Resource, this);
            _AutoUpdate = new VBoolean(BGroup.Resource, this, true);
            _Workbook = new VResourceProperty(BGroup.Loaded, this, typeof(VResExcelWorkbook));
            _ASync = new VBoolean(BGroup.Resource, this, false);
        }

        #region Excel

        /// <summary>
        /// Shared across the assembly and created in the static constructor, so it is ready before
        /// any instance is built.
        /// </summary>
        internal static Syncfusion.ExcelRW.ExcelEngine EXCELENGINE;

        #endregion

        #region Fields / Properties

        VResourceProperty _Workbook;
        VUri _File;
		VBoolean _AutoUpdate;
        VBoolean _ASync;

        #endregion

        #region Render

        /// <summary>
        /// Only a dirty Resource group drives this component's validation; its output lives in the
        /// Loaded group.
        /// </summary>
        protected override BGroup InputGroups
        {
            get 
            { 
                return BGroup.Resource; 
            }
        }

        [VBindable(VBindableSupport.Get)]
		public Zalrafen.Data.VResExcelWorkbook Workbook
        {
            // Holds whatever the resource manager last returned and keeps its initial value until
            // the first validation with the Resource group set.
            get { return (Zalrafen.Data.VResExcelWorkbook) _Workbook.Value; }
        }

		[
		    Category("Excel Workbook"),
		    VBindable,
		    Sort(1), DefaultValue((string)null), 
		    DataPool(DataPool.Task), 
		    Editor("Zalrafen.Designer.UriUITypeEditor, Zalrafen.Designer", typeof(System.Drawing.Design.UITypeEditor)),
		]

		// File
		public ZalrafenUri File
		{
			get 
			{
                return _File.Value;
			}
			set
			{
				_File.SetValue(value);
				
			}

		}

		[
			Category("Excel Workbook"), 
			VBindable,
		    Sort(2),
			DefaultValue(false)
		]
		public bool AutoUpdate
		{
			get 
			{
				return _AutoUpdate.Value;
			}
			set
			{
				_AutoUpdate.SetValue(value);
			}
		}

		[
			VBindable,
			Category("Excel Workbook"), 
			Sort(3),
			DefaultValue(false)
		]
		public bool ASync
		{
			get 
			{
				return _ASync.Value;
			}
			set
			{
				_ASync.SetValue(value);
			}
		}

		#endregion
        #region Serialization

        protected override void Serialize(ISerializer serializer, StreamingContext context)
		{
			base.Serialize(serializer, context);
			// Version 2 appended ASync after AutoUpdate; the write order here must match
			// Deserialize exactly.
			serializer.WriteVersion(2);
			serializer.Write(_Workbook);
			serializer.Write(_File);
			serializer.Write(_AutoUpdate);
			serializer.Write(_ASync);
        }
        
        protected override void Deserialize(IDeserializer deserializer, StreamingContext context)
		{
			base.Deserialize(deserializer, context);
			// Version 1 data ends after AutoUpdate, so in that case ASync is created fresh as
			// false, the same default the constructor uses.
			short ver = deserializer.ReadVersion(2);
			_Workbook = (VResourceProperty) deserializer.ReadObject();
			_File = (VUri) deserializer.ReadObject();
			_AutoUpdate = (VBoolean) deserializer.ReadObject();
			if (ver >= 2)
				_ASync = (VBoolean) deserializer.ReadObject();
			else
				_ASync = new VBoolean(BGroup.Resource, this, false);

        }

        #endregion

        #region Render

        protected override BGroup ValidateComponent2(VRenderer renderer, VDevice device, BGroup groups)
		{
			if ((groups & BGroup.Resource) > 0)
			{
				bool a = false;
				a = _ASync.Value;
				// RG.SINGLETON builds the resource from a PS snapshot of the current file,
				// auto-update and async values; passing the current workbook value lets the
				// generator recycle it rather than make a new shell.
				_Workbook.SetValue(renderer.ResourceManager.GetResource(this, _Workbook.Value, RG.SINGLETON,
					new PS(_File.Value, _AutoUpdate.Value, a)));
			
				// Raising Loaded tells dependants, such as cells bound to Workbook, that the
				// resource may have changed.
				groups |= BGroup.Loaded;
			}
			return groups;
        }

        #endregion

        #region IResourceGenerator
        /// <summary>
        /// Parameter set handed to the resource manager as a ValueType and cast back in
        /// RG.GenerateResource; it carries the URI plus the two flags that decide how the workbook
        /// is read and whether it is watched.
        /// </summary>
        struct PS : IResourceMessage
        {
            public bool AutoUpdate;
            public ZalrafenUri Uri;
            public bool Async;
            bool dummy1, dummy2;
            public PS(ZalrafenUri Uri, bool AutoUpdate, bool Async)
            {
                this.Uri = Uri;
                this.AutoUpdate = AutoUpdate;
                dummy1 = dummy2 = false; // To remove compiler warning
                this.Async = Async;
            }

            override public string ToString()
            {
                // For example, a URI with AutoUpdate true formats as the URI followed by "
                // AutoUpdate"; the Async flag does not appear in this text.
                if (Uri == null) return "<empty>";
                return string.Format("{0}{1}", Uri, AutoUpdate ? " AutoUpdate" : "");
            }

            public ResourceMessageEventArgs GetMessage()
            {
                // The message shows the URI, or "<null>" without one, and appends " (async)" when
                // Async is set.
                return new ResourceMessageEventArgs("Loading Excel {0}{1}", Uri != null ? Uri.ToString() : "<null>", Async ? " (async)" : "");
            }

        }


        /// <summary>
        /// Keeps no state, so a single shared instance serves every workbook component.
        /// </summary>
        class RG : IResourceGenerator
        {
            public static readonly RG SINGLETON = new RG();
            #region IResourceGenerator Member

            public Zalrafen.Kernel.Gfx.VResource GenerateResource(IVComponent creator, VResourceManager manager, Zalrafen.Kernel.Gfx.VResource reuse, ValueType parameterSet, VDevice device)
            {
                PS ps = (PS)parameterSet;

                // Create Shell:
                VResExcelWorkbook res = null;
                // With nothing to reuse, a new empty shell is created; otherwise the previous
                // resource is recycled.
                if (reuse == null)
                    res = new VResExcelWorkbook(manager, null);
                else
                {
                    res = (VResExcelWorkbook)reuse;
                    // Dropping the old watch first means a watch set up for earlier parameters
                    // does not survive into the new ones.
                    res.Unwatch();
                }

                // Load/Read Object:
                if (ps.Uri != null)
                {
                    try
                    {
                        // Synchronous mode reads the whole workbook through the URI manager before
                        // returning; async mode hands the URI to the resource, which does the
                        // loading itself.
                        if (ps.Async == false)
                        {
                            Syncfusion.ExcelRW.IWorkbook wb = VSimpleExcelImporter.ReadWorkbook(
                                manager.Renderer.UriManager,
                                ps.Uri);

                            res.SetWorkbook(wb);
                        }
                        else
                        {
                            res.SetWorkbookAsync(manager, ps.Uri);
                        }
                    }
                    catch (System.Exception e)
                    {
                        // A read failure is only logged; the shell is still returned, and its
                        // content is not replaced by this call.
                        VLog.Error("ExcelWorkbook", "Failed to read Excel Workbook.", e);
                    }
                }

                // Watching is set up after the load attempt, whether or not that attempt
                // succeeded.
                if (ps.AutoUpdate)
                    res.Watch(ps.Uri);

                return res;
            }
            
            #endregion
        }
        #endregion

		#region IUriLoader Member
		ZalrafenUri[] IUriLoader.GetURIs(UriManager uriManager)
		{
			// Returns null when there is no URI property or it holds nothing worth serializing;
			// otherwise returns a one-element array with the file.
			if (this._File == null || !this._File.ShouldSerializeUri())
				return null;
			return new ZalrafenUri[]{this._File.Value};
		}
		#endregion

		#region ICustomVerbs Members
		public string[] Verbs
		{
			get 
			{
				return new string[]{"Open Excel Document"};
			}
		}
		
		public void InvokeVerb(int index)
		{
            switch (index)
            {
                case 0:
                    break;
            }        
		}
		#endregion
	}
	#endregion

	#region ExcelCell

	/// <summary>
	/// Base for cell components: it binds to a workbook resource and copies one cell's values into
	/// read-only properties. Subclasses pick the cell by overriding GetRange; the base version
	/// returns null, so on its own it publishes only defaults.
	/// </summary>
	[
		Serializable, ClassIconAttribute("Icons.ExcelCell.png", "Zalrafen.Nodes.Design"), Category("Data"),
		VToolBoxItemAttribute("Excel Cell", "Cell", "Icons.ExcelCell.png", "Zalrafen.Nodes.Design", ParentItem = typeof(ExcelWorkbook)),
        Small,
    ]
	public class ExcelCellBase : VComponent
    {
        #region Fields / Properties

        /// <summary>
        /// Registered in both the Children and Resource groups, so rebinding the workbook both
        /// refreshes the cached resource and rereads the cell.
        /// </summary>
        protected VResourceProperty _Workbook;
        protected VDouble _Number;
        protected VUri _Font;
        protected VColor _Foreground;
        protected VColor _Background;
        protected VString _Text;
        protected VString _Comment;
        protected VAnyObject _DateTime;
        
        /// <summary>
        /// Cached from _Workbook when the Resource group is validated; the Children step reads the
        /// cell through this cache.
        /// </summary>
        private VResExcelWorkbook resWB;

        #endregion

        #region Render

        public override VSourceType SourceType { get { return VSourceType.Scenegraph; } }
        protected override BGroup InputGroups { get { return BGroup.Children | BGroup.Resource; } }
        [Category("Excel"), VBindable]
        public VResExcelWorkbook Workbook
        {
            get { return (VResExcelWorkbook)_Workbook.Value; }
            set { _Workbook.SetValue(value); }
        }

        [VBindable(VBindableSupport.Get), Category("Value"), DefaultValue((string)null), Sort(5)]
        public double Number
        {
            get { return _Number.Value; }
        }

        [VBindable(VBindableSupport.Get), Category("Value"), DefaultValue((string)null), Sort(6)]
        public DateTime DateTime
        {
            get
            {
                // _DateTime is a loosely typed holder; any value other than a DateTime reads as
                // DateTime.MinValue.
                if (_DateTime.Value is DateTime)
                    return (DateTime)_DateTime.Value;
                return DateTime.MinValue;
            }
        }

        [VBindable(VBindableSupport.Get), Category("Value"), DefaultValue((string)null), Sort(7)]
        public ZalrafenUri Font
        {
            get { return _Font.Value; }
        }

        [VBindable(VBindableSupport.Get), Category("Value"), DefaultValue((string)null), Sort(1)]
        public Color Foreground
        {
            get { return _Foreground.Value; }
        }

        [VBindable(VBindableSupport.Get), Category("Value"), DefaultValue((string)null), Sort(2)]
        public Color Background
        {
            get { return _Background.Value; }
        }

        [VBindable(VBindableSupport.Get), Category("Value"), DefaultValue((string)null), Sort(3)]
        public string Text
        {
            get { return _Text.Value; }
        }

        [VBindable(VBindableSupport.Get), Category("Value"), DefaultValue((string)null), Sort(4)]
        public string Comment
        {
            get { return _Comment.Value; }
        }

        #endregion

        #region Construction

        public ExcelCellBase(VSite site, string name)
            : base(site, name)
        {
            // Every value property lives in Prepared, the group ValidateComponent2 raises after
            // rereading the cell. The defaults are 0, empty text, MinValue, no font, and white
            // text on black.
            _Workbook = new VResourceProperty(BGroup.Children | BGroup.Resource, this, typeof(VResExcelWorkbook));
            _Number = new VDouble(BGroup.Prepared, this, 0);
            _Text = new VString(BGroup.Prepared, this, "");
            _Comment = new VString(BGroup.Prepared, this, "");
            _DateTime = new VAnyObject(BGroup.Prepared, this, DateTime.MinValue);

            _Font = new VUri(BGroup.Prepared, this);
            _Foreground = new VColor(BGroup.Prepared, this, Color.White);
            _Background = new VColor(BGroup.Prepared, this, Color.Black);
        }


        #endregion

        #region Serialization

        protected override void Serialize(ISerializer serializer, StreamingContext context)
        {
            base.Serialize(serializer, context);
            serializer.WriteVersion(1);
            serializer.Write(_Workbook);
            serializer.Write(_Number);
            serializer.Write(_Text);
            serializer.Write(_Comment);
            serializer.Write(_DateTime);
            serializer.Write(_Font);
            serializer.Write(_Foreground);
            serializer.Write(_Background);
        }

        protected override void Deserialize(IDeserializer deserializer, StreamingContext context)
        {
            base.Deserialize(deserializer, context);

            // The version value is read but not branched on; the field order must match Serialize
            // one to one.
            deserializer.ReadVersion(1);
            _Workbook = (VResourceProperty)deserializer.ReadObject();
            _Number = (VDouble)deserializer.ReadObject();
            _Text = (VString)deserializer.ReadObject();
            _Comment = (VString)deserializer.ReadObject();
            _DateTime = (VAnyObject)deserializer.ReadObject();

            _Font = (VUri)deserializer.ReadObject();
            _Foreground = (VColor)deserializer.ReadObject();
            _Background = (VColor)deserializer.ReadObject();
        }

        #endregion

        #region ExcelCell

        /// <summary>
        /// Static and shared by every cell, keyed by the system-font URL string, so cells with the
        /// same font name and bold/italic style reuse one parsed ZalrafenUri.
        /// </summary>
        static System.Collections.Hashtable chachedUrls = new System.Collections.Hashtable();
        protected override BGroup ValidateComponent2(VRenderer renderer, VDevice device, BGroup groups)
        {
            if ((groups & BGroup.Resource) > 0)
            {
                resWB = _Workbook.Value as VResExcelWorkbook;
                groups |= BGroup.Loaded;
            }

            if ((groups & BGroup.Children) > 0)
            {
                // Without a valid workbook this step still raises Prepared, but the value
                // properties keep whatever they held before.
                if (resWB != null && resWB.IsValid)
                {
                    Syncfusion.ExcelRW.IWorkbook wb = resWB.Workbook;

                    // These defaults are published when no range is found; if a read fails
                    // partway, values read before the failure are kept.
                    double d = 0;
                    DateTime dt = DateTime.MinValue;
                    string txt = "";
                    string txtcomment = "";
                    ZalrafenUri f = null;
                    Color fg = Color.White;
                    Color bg = Color.Black;

                    try
                    {
                        Syncfusion.ExcelRW.IRange r = GetRange(wb);

                        if (r != null)
                        {
                            // A formula gives its computed number and a plain number gives its
                            // value; anything else, or an exception, gives 0.
                            try { if (r.HasFormula) d = r.FormulaNumberValue; else if (r.HasNumber) d = r.Number; else d = 0; }
                            catch { d = 0; }
                            // Infinite and NaN results are normalized to 0, so the published
                            // number is finite.
                            if (double.IsInfinity(d) || double.IsNaN(d)) d = 0;

                            // Formula cells use the computed string and other cells the displayed
                            // text; a null result becomes empty.
                            try { if (r.HasFormula) txt = r.FormulaStringValue; else txt = r.Text; }
                            catch { txt = ""; }
                            if (txt == null) txt = "";

                            // Each style read below has its own try block, so a failure in font,
                            // fill or colour leaves only that one value at its default.
                            Syncfusion.ExcelRW.IStyle xlStyle = r.CellStyle;

                            try
                            {
                                System.Drawing.FontStyle fs = System.Drawing.FontStyle.Regular;
                                if (xlStyle.Font.Bold)
                                    fs |= System.Drawing.FontStyle.Bold;
                                if (xlStyle.Font.Italic)
                                    fs |= System.Drawing.FontStyle.Italic;

                                // Only the font name and the bold and italic flags feed the font
                                // URL; size, underline and other style bits are ignored.
                                string s = ZalrafenUri.MakeSystemFontUrl(xlStyle.Font.FontName, fs);

                                f = (ZalrafenUri)chachedUrls[s];
                                if (f == null)
                                {
                                    f = ZalrafenUri.FromString(s);
                                    chachedUrls[s] = f;
                                }
                            }
                            catch { }

                            try
                            {
                                // Colour indexes 0 to 63 are looked up in the palette through the
                                // bound Workbook property; an index of 70, for example, falls back
                                // to black.
                                int i = (int)xlStyle.FillBackground;
                                if (i >= 0 && i < 64)
                                    bg = Workbook.Workbook.Palettte[i];
                                else
                                    bg = Color.Black;
                            }
                            catch { }

                            try
                            {
                                // The font colour uses the same palette lookup and falls back to
                                // white outside 0 to 63.
                                int i = (int)xlStyle.Font.Color;
                                if (i >= 0 && i < 64)
                                    fg = Workbook.Workbook.Palettte[i];
                                else
                                    fg = Color.White;
                            }
                            catch { }

                            try
                            {
                                // The cell number, or a formula's computed number, is always
                                // interpreted as an OLE Automation date, so a plain number also
                                // yields a date. Values outside the range FromOADate accepts leave
                                // DateTime.MinValue.
                                dt = DateTime.FromOADate(r.HasFormula ? r.FormulaNumberValue : r.Number);
                            }
                            catch { }

                            // A missing comment gives empty text; an exception here leaves the
                            // default, which is also empty.
                            try { if (r.Comment != null) txtcomment = ((Syncfusion.ExcelRW.IComment)r.Comment).Text; else txtcomment = ""; }
                            catch {}
                        }
                    }
                    catch (System.Exception e)
                    {
                        VLog.Error("ExcelCellBase", "Failed to read Excel Cell.", e);
                    }

                    // The results are written after the outer try block, so even after a logged
                    // failure whatever was gathered gets published.
                    _Number.Value = d;
                    _Text.Value = txt;
                    _Comment.Value = txtcomment;
                    _DateTime.Value = dt;
                    _Font.Value = f;
                    _Foreground.Value = fg;
                    _Background.Value = bg;
                }
                groups |= BGroup.Prepared;
            }
            return groups;
        }

        /// <summary>
        /// Override point for choosing the cell; returning null leaves every published value at its
        /// default.
        /// </summary>
        protected virtual Syncfusion.ExcelRW.IRange GetRange(IWorkbook wb)
        {
            return null;
        }
        #endregion

	}

    [
		Serializable, ClassIconAttribute("Icons.ExcelCell.png", "Zalrafen.Nodes.Design"), Category("Data"),
		VToolBoxItemAttribute("Excel Cell (Row,Column)", "", "Icons.ExcelCell.png", "Zalrafen.Nodes.Design", BaseItem = typeof(ExcelCellBase)),
    ]
    public class ExcelCellRowCol : ExcelCellBase
    {
        /// <summary>
        /// A sheet name set from outside; GetRange resolves it once into the 1-based Sheet index
        /// and then clears it.
        /// </summary>
        string sheetName = null;
        protected VInt32 _Sheet;
        protected VInt32 _Row;
        protected VInt32 _Column;

        /// <summary>
        /// Renaming is blocked because the name is computed from sheet, column and row.
        /// </summary>
        public override bool CanChangeName { get { return false; } }
        /// <summary>
        /// Name of the sheet GetRange last resolved; it is "???" before the first lookup and when
        /// the sheet is not found.
        /// </summary>
        string displaySheetName = "???";
        public override string Name
        {
            get
            {
                if (_Column == null || _Row == null)
                    return "";

                // Builds an absolute A1-style reference. Column 28, Row 5 on Sheet1 gives x=27,
                // xl=1, xh=1, so the letters are "A" then "B" and the result is "Sheet1!$AB$5".
                // Column 1 gives x=0 and the single letter "A".
                int x = _Column.Value - 1;
                int y = _Row.Value;

                int xl = x % 26;
                int xh = x / 26;

                if (xh != 0)
                    return string.Format("{0}!${1}{2}${3}", displaySheetName, (char)('A' + xh - 1), (char)('A' + xl), y);
                else
                    return string.Format("{0}!${1}${2}", displaySheetName, (char)('A' + xl), y);
            }
        }

        [Browsable(false)]
        public string SheetName 
        {
            set
            {
                this.sheetName = value;
            }
        }

        [Category("Excel"), VBindable, MinMax(1), DefaultValue(0), Sort(3)]
        public int Sheet
        {
            get { return _Sheet.Value; }
            set { _Sheet.SetValue(value); }
        }

        [Category("Excel"), VBindable, MinMax(1), DefaultValue(1), Sort(1), Visual(VisualFlag.ShowInSceneGraph | VisualFlag.ShowInToolbox | VisualFlag.ShowInLog | VisualFlag.ShowInBindingsInTimeline |  VisualFlag.ShowInAssetBrowser | VisualFlag.ShowInAnimator | VisualFlag.ShowInDebugging | VisualFlag.ShowInEvents | VisualFlag.ShowInPreview | VisualFlag.ShowInInspector)]
        public int Row
        {
            get { return _Row.Value; }
            set { _Row.SetValue(value); }
        }

        [Category("Excel"), VBindable, MinMax(1), DefaultValue(1), Sort(2), Visual(VisualFlag.ShowInSceneGraph | VisualFlag.ShowInToolbox | VisualFlag.ShowInLog | VisualFlag.ShowInBindingsInTimeline |  VisualFlag.ShowInAssetBrowser | VisualFlag.ShowInAnimator | VisualFlag.ShowInDebugging | VisualFlag.ShowInEvents | VisualFlag.ShowInPreview | VisualFlag.ShowInInspector)]
        public int Column
        {
            get { return _Column.Value; }
            set { _Column.SetValue(value); }
        }

        #region Construction

        public ExcelCellRowCol(VSite site, string name)
            : base(site, name)
        {
            // Sheet, row and column are 1-based and sit in the Children group, so changing any of
            // them rereads the cell.
            _Sheet = new VInt32(BGroup.Children, this, 1);
            _Row = new VInt32(BGroup.Children, this, 1);
            _Column = new VInt32(BGroup.Children, this, 1);
        }


        #endregion

        #region Serialization

        protected override void Serialize(ISerializer serializer, StreamingContext context)
        {
            base.Serialize(serializer, context);
            serializer.WriteVersion(1);
            serializer.Write(_Sheet);
            serializer.Write(_Row);
            serializer.Write(_Column);
        }

        protected override void Deserialize(IDeserializer deserializer, StreamingContext context)
        {
            base.Deserialize(deserializer, context);

            deserializer.ReadVersion(1);
            _Sheet = (VInt32)deserializer.ReadObject();
            _Row = (VInt32)deserializer.ReadObject();
            _Column = (VInt32)deserializer.ReadObject();
        }

        #endregion

        #region ExcelCell

        /// <summary>
        /// Snapshot of the row and column, taken when the Children group is dirty; GetRange reads
        /// these rather than the live properties.
        /// </summary>
        int row, col;
        protected override BGroup ValidateComponent2(VRenderer renderer, VDevice device, BGroup groups)
        {
            if ((groups & BGroup.Children) > 0)
            {
                row = _Row.Value;
                col = _Column.Value;
            }
            // The snapshot must be taken before calling the base, because the base's Children step
            // calls GetRange.
            return base.ValidateComponent2(renderer, device, groups);
        }

        protected override Syncfusion.ExcelRW.IRange GetRange(IWorkbook wb)
        {
            try
            {
                if (wb == null)
                    return null;

                try 
                {
                    // A pending sheet name takes precedence over the current Sheet index. It is
                    // looked up by name and converted to 1-based; a failed lookup leaves Sheet
                    // unchanged.
                    if (sheetName != null)
                    {
                        string s = sheetName;
                        _Sheet.Value = wb.Worksheets[s].Index + 1;
                    }
                }
                catch {}

                // Cleared even when the lookup failed, so a given name is applied at most once.
                this.sheetName = null;

                // Sheet is 1-based, so Sheet 1 selects the worksheet at index 0.
                IWorksheet ws = wb.Worksheets[_Sheet.Value - 1];
                if (ws == null)
                {
                    displaySheetName = "???";
                    return null;
                }

                // The stored sheet name feeds Name; the range is taken from the row and column
                // snapshot exactly as given.
                displaySheetName = ws.Name;
                return ws.Range[row, col];

            }
            catch 
            {
                // Any exception during the lookup yields no cell, so the base publishes its
                // defaults.
                return null;
            }
        }
        #endregion
    }
    #endregion
}
