/*
 * Shows the properties of the selected objects as a tree of nodes that a maintainer can view and
 * edit. Assigning SelectedObjects drives most of it: the setter removes duplicates, works out a
 * site shared by all objects, drops the old hot and active nodes, builds a new RootNode and scans
 * properties into it. The view and label flags rebuild the tree by assigning the current selection
 * back to SelectedObjects. Two timers hold state for deferred work: one delays showing the member
 * context menu, the other repeats up/down steps on the active node. The same selection also
 * attaches string properties to the shared text editor and property targets to the texture shader
 * editor.
 */
using System;
using System.ComponentModel;
using System.Collections;
using System.Collections.Generic;
using System.Drawing;
using System.Windows.Forms;
using System.Windows.Forms.Design;
using Zalrafen.Designer.Shared;
using Syncfusion.Windows.Forms;

using SlimDX;
using Zalrafen.Kernel;
using Zalrafen.Kernel.CModel;
using Zalrafen.Kernel.IO;

namespace Zalrafen.Designer
{
    /// <summary>
    /// Control to view properties and events
    /// </summary>
    [DynamicHintTag("PropertyEditor")]
    internal partial class PropertyEditor : PanControl, IServiceProvider, IWindowsFormsEditorService
    {
        #region customConverter

        /// <summary>
        /// Returns one shared TC_Matrix converter for Matrix properties, created on the first
        /// request and reused afterwards. For any other type the old converter is returned
        /// unchanged.
        /// </summary>
        private static System.ComponentModel.TypeConverter GetCustomConverter
            (System.ComponentModel.TypeConverter old, Type type)
        {
            if (type == typeof(Matrix))
            {
                if (TC_MATRIX == null)
                    TC_MATRIX = new TC_Matrix();
                return TC_MATRIX;
            }

            return old;
        }

        #endregion

        /// <summary>
        /// When true, SetTextEditor and SetTextureShaderEditor return at once, so selection changes
        /// leave the shared external editors alone.
        /// </summary>
        public bool FixedOutputEditor
        {
            get { return fixedOutputEditor; }
            set { fixedOutputEditor = value; }
        }

        #region viewSources, viewTargets, outputs Only
        [DefaultValue(true)]
        public bool ViewSources
        {
            get
            {
                return viewSources;
            }
            set
            {
                // Nothing happens when the value is unchanged, so assigning the same value does
                // not rebuild the tree.
                if (viewSources != value)
                {
                    viewSources = value;
                    // outputsOnly is true only when sources are shown and targets are hidden. For
                    // example, viewSources true and viewTargets false give true, and both true
                    // give false.
                    outputsOnly = viewSources && !viewTargets;
                    // Assigning the current selection back rebuilds the whole node tree under the
                    // new view flags.
                    SelectedObjects = selectedObjects;
                }
            }
        }

        [DefaultValue(true)]
        public bool ViewTargets
        {
            get
            {
                return viewTargets;
            }
            set
            {
                if (viewTargets != value)
                {
                    viewTargets = value;
                    outputsOnly = viewSources && !viewTargets;

                    SelectedObjects = selectedObjects;
                }
            }
        }

        public override Font Font
        {
            get
            {
                return base.Font;
            }
            set
            {
                // boldFont must follow every font change. The constructor assigns Font = Font so
                // that this setter creates boldFont once at startup.
                base.Font = value;

                boldFont = new Font(value, FontStyle.Bold);
            }
        }
        #endregion

        #region Context Menu on Members (e.g. Scripts)
        protected override void OnScrolled()
        {
            // Focus is taken on scroll, so keys typed after scrolling reach this control.
            Focus();

            base.OnScrolled();
        }


        protected override bool ProcessCmdKey(ref Message msg, Keys keyData)
        {
            // Escape resets the editor of the active property node. The key is reported as handled
            // even when no property node is active, so Escape never reaches base processing.
            if (keyData == Keys.Escape)
            {
                if (activeNode is PropertyEditor.PropertyNode)
                {
                    var pn = activeNode as PropertyEditor.PropertyNode;
                    if (pn != null)
                        pn.Editor.Reset();
                }

                return true;
            }

            return base.ProcessCmdKey(ref msg, keyData);
        }

        internal const int MONITOR_CYCLES = 25;
        private const int MONITOR_ALPHA_FACTOR = 10;
        private const int CATEGORY_LINE_PAD = 5;
        private const int CATEGORY_TEXT_PAD = 8;
        private const int CATEGORY_AFTER_PAD = 2;
        private const int EXPOSED_WIDTH = 16;
        private const int TREE_INDENT = 24;
        private const int LINE_SPACE = 2;
        private const int LINE_DEPTH = 1;
        private const int UPDOWN_WIDTH = 13;
        private const int RESET_WIDTH = 13;
        private const int COLOR_WIDTH = 20;
        /// <summary>
        /// Timer intervals are in milliseconds: the first repeat comes after 300 ms and later
        /// repeats every 10 ms.
        /// </summary>
        private const int UPDOWN_FIRST_INTERVAL = 300;
        private const int UPDOWN_INTERVAL = 10;
        private const int UPDOWN_START_FACTOR = 16;
        private const int UPDOWN_SPEED_DOUBLE = 100;

        private static TC_Matrix TC_MATRIX;

        private bool fixedOutputEditor;
        private bool viewSources;
        private bool viewTargets;
        /// <summary>
        /// Derived from viewSources and viewTargets in their setters and never set on its own.
        /// </summary>
        private bool outputsOnly;

        private Font boldFont;
        /// <summary>
        /// The sender and members of a pending context request, kept until ctxTimer fires or
        /// StopMemberContextMenu clears them.
        /// </summary>
        private IContextSender ctxSender;
        private System.Windows.Forms.Timer ctxTimer;
        private object[] ctxMembers;

        private System.Windows.Forms.Timer timerUpDown;

        internal event ShowContextHandler OnShowContext;



        private void StartMemberContextMenu(IContextSender sender, object[] members)
        {
            // Restarting the timer on every call makes it a debounce. Only the last sender and
            // members are shown, once calls stop for one timer interval.
            ctxSender = sender;
            ctxMembers = members;
            ctxTimer.Stop();
            ctxTimer.Start();
        }
        private void StopMemberContextMenu()
        {
            ctxSender = null;
            ctxMembers = null;
            ctxTimer.Stop();
        }

        /// <summary>
        /// Stops first so each start gives one tick. Members that are not IMember are dropped, and
        /// nothing is shown when none remain.
        /// </summary>
        private void ctxTimer_Tick(object sender, EventArgs e)
        {
            ctxTimer.Stop();

            // DO SHOW CONTEXT
            if (ctxSender != null && OnShowContext != null)
            {
                var mems = new List<IMember>();

                for (var i = 0; ctxMembers != null && i < ctxMembers.Length; i++)
                {
                    if (ctxMembers[i] is IMember)
                        mems.Add((IMember)ctxMembers[i]);
                }

                if (mems.Count > 0)
                {
                    // Clears the hover node before the menu opens. If the handler reports that it
                    // showed the menu, the sender is told through ShowingContext.
                    hotNode = null;

                    if (OnShowContext(this, ctxSender, mems.ToArray(), null)) 
                        ctxSender.ShowingContext();
                }
            }
        }


        protected override void OnKeyPress(KeyPressEventArgs e)
        {
            if (OnShowContext != null)
            {
                // Typing while a context-capable node is hovered sends the typed character to the
                // context handler as initial text. When the handler accepts it, the key is marked
                // handled and base processing is skipped.
                if (hotNode is IContextSender)
                {
                    var members = hotNode.GetMembers();
                    if (members != null && members.Length > 0)
                    {
                        if (OnShowContext(this, (IContextSender)hotNode, members, e.KeyChar.ToString()))
                        {
                            e.Handled = true;
                            return;
                        }
                    }
                }
            }

            base.OnKeyPress(e);
        }
        #endregion

        #region Editor Service Methods


        public PropertyEditor()
        {
            // Defaults: both view flags on, labels and categories on, a label column of 60 and an
            // edit column of 120.
            viewSources = true;
            viewTargets = true;
            defaultWithLabels = true;
            defaultWithCategories = true;
            labelWidth = 60;
            editWidth = 120;

            Font = Font;

            timerUpDown = new System.Windows.Forms.Timer();
            timerUpDown.Enabled = false;
            // This 10 ms value is replaced by StartUpDownTimer before the timer is ever enabled.
            timerUpDown.Interval = 10;
            timerUpDown.Tick += new EventHandler(timerUpDown_Tick);

            toolTip = new ToolTip();

            AllowDrop = true;

            // Subscribes to a static event, which keeps a reference to this control until Dispose
            // unsubscribes.
            VDesigner.EditorService += new EditorServiceHandler(VDesigner_EditorService);

            // Context Menu
            ctxTimer = new System.Windows.Forms.Timer();
            // A 200 ms delay before a member context menu is shown.
            ctxTimer.Interval = 200;
            ctxTimer.Tick += ctxTimer_Tick;
        }


        protected override void Dispose(bool disposing)
        {
            // Unsubscribes even when disposing is false, so the static event no longer holds this
            // instance. Removing a new delegate works because delegates compare equal by target
            // and method.
            VDesigner.EditorService -= new EditorServiceHandler(VDesigner_EditorService);

            if (disposing)
            {
                timerUpDown.Dispose();
            }

            base.Dispose(disposing);
        }


        /// <summary>
        /// The first tick comes after UPDOWN_FIRST_INTERVAL; the tick handler then drops the
        /// interval to UPDOWN_INTERVAL. This gives a pause and then fast repeats while the button
        /// is held.
        /// </summary>
        private void StartUpDownTimer()
        {
            timerUpDown.Interval = UPDOWN_FIRST_INTERVAL;
            timerUpDown.Enabled = true;
        }

        private void StopUpDownTimer()
        {
            timerUpDown.Enabled = false;
        }

        private void timerUpDown_Tick(object sender, EventArgs e)
        {
            timerUpDown.Interval = UPDOWN_INTERVAL;

            // Each tick steps the active node. If the selection was replaced, activeNode is null
            // and the tick does nothing.
            if (activeNode != null)
            {
                activeNode.OnUpDownTimer();
            }
        }
        #endregion


        #region With Label

        private bool defaultWithLabels;
        private bool defaultWithCategories;
        private bool favoredOnly;

        [DefaultValue(true)]
        public bool WithLabels
        {
            get
            {
                return defaultWithLabels;
            }
            set
            {
                // Unlike ViewSources, this rebuilds the tree even when the value is unchanged.
                defaultWithLabels = value;
                SelectedObjects = SelectedObjects;
            }
        }

        [DefaultValue(true)]
        public bool WithCategories
        {
            get
            {
                return defaultWithCategories;
            }
            set
            {
                defaultWithCategories = value;
                SelectedObjects = SelectedObjects;
            }
        }
        #endregion

        public bool FavoredOnly
        {
            get { return favoredOnly; }
            // Setting this alone does not rebuild the tree. SetSelectedObjects sets it first and
            // then rebuilds through SelectedObjects.
            set { favoredOnly = value; }
        }

        public void SetSelectedObjects(object[] objects, bool onlyFavored)
        {
            FavoredOnly = onlyFavored;
            SelectedObjects = objects;
        }

        private object hotComponent;
        public object HotComponent
        {
            set
            {
                // The comparison is by reference, and the control repaints only when a different
                // object becomes hot.
                if (hotComponent != value)
                {
                    hotComponent = value;
                    Invalidate();
                }
            }
        }


        public object SelectedObject
        {
            get
            {
                // Returns the first selected object, or null for an empty selection. The setter
                // wraps one value, so a null value gives an empty selection because nulls are
                // filtered out.
                if (selectedObjects == null || selectedObjects.Length <= 0)
                    return null;
                return selectedObjects[0];
            }
            set
            {
                SelectedObjects = new object[] { value };
            }
        }

        private VSite selectedSite;

        public VSite SelectedSite
        {
            get
            {
                return selectedSite;
            }
        }


        private object[] selectedObjects;
        public object[] SelectedObjects
        {
            get
            {
                return selectedObjects;
            }
            set
            {
                // Detaches both external editors first. Their targets belong to the tree that is
                // about to be replaced.
                SetTextEditor(null, false);
                SetTextureShaderEditor(null);

                selectedSite = null;
                var newObjects = new System.Collections.ArrayList();

                if (value != null)
                {
                    // Nulls are skipped and duplicates, found by ArrayList.Contains with Equals,
                    // are kept once, in first-seen order. A null array gives an empty selection,
                    // never a null one.
                    foreach (object obj in value)
                    {
                        if (obj != null)
                        {
                            if (!newObjects.Contains(obj))
                                newObjects.Add(obj);
                        }
                    }
                }

                selectedObjects = (object[])newObjects.ToArray(typeof(object));

                // selectedSite stays set only when every object is an IVComponent and all share
                // the first object's Site. For example, [a on S, b on S] gives S, while [a on S, b
                // on T] or [a on S, plain object] gives null.
                for (var i = 0; i < selectedObjects.Length; i++)
                {
                    if (selectedObjects[i] is IVComponent)
                    {
                        if (i == 0)
                            selectedSite = ((IVComponent)(selectedObjects[i])).Site;
                        else if (((IVComponent)(selectedObjects[i])).Site != selectedSite)
                        {
                            selectedSite = null;
                            break;
                        }
                    }
                    else
                    {
                        selectedSite = null;
                        break;
                    }
                }

                // Hot and active nodes refer to the old tree, so they are cleared before the new
                // root replaces it.
                hotNode = null;
                hotTag = null;
                activeNode = null;

                root = new RootNode(this);

                // Fills the new root using the current category and label defaults, with no source
                // property to mark.
                ScanProperties(root, selectedObjects, defaultWithCategories, defaultWithLabels, null);

                Invalidate();

                // Raised after the tree is rebuilt and the repaint is requested.
                if (SelectedObjectsChanged != null)
                    SelectedObjectsChanged(this, EventArgs.Empty);
            }
        }
        public event EventHandler SelectedObjectsChanged;


        /// <summary>
        /// A null target unsubscribes the texture shader editor. Otherwise it subscribes to the
        /// target's VPDS.
        /// </summary>
        private void SetTextureShaderEditor(PropertyEditor.PropTarget pt)
        {
            if (fixedOutputEditor)
                return;

            if (VDesigner.TextureShaderEditor != null)
            {
                if (pt == null)
                {
                    VDesigner.TextureShaderEditor.Subscribe(null);
                }
                else
                    VDesigner.TextureShaderEditor.Subscribe(pt.VPDS);
            }
        }

        /// <summary>
        /// A null target clears the shared text editor and forgets textEditPT. A new target is
        /// attached only while none is attached, so the SelectedObjects setter clears it first with
        /// null.
        /// </summary>
        internal void SetTextEditor(PropertyEditor.PropTarget pt, bool setFocus)
        {
            if (fixedOutputEditor)
                return;

            if (VDesigner.TextEditor != null)
            {
                if (pt == null)
                {
                    VDesigner.TextEditor.UnselectText();
                    textEditPT = null;
                }
                else
                {
                    if (textEditPT == null)
                    {
                        try
                        {
                            // Attaches only for a single instance with a writable string property
                            // marked with TextEditorAttribute. Any other target is left
                            // unattached.
                            if (!fixedOutputEditor && pt.Instances != null && pt.Instances.Length == 1)
                                if (pt.PD.PropertyType == typeof(string) && !pt.PD.IsReadOnly)
                                {
                                    var attr = 
                                        pt.PD.Attributes[typeof(TextEditorAttribute)] as TextEditorAttribute;

                                    if (attr != null)
                                    {
                                        textEditPT = pt;
                                        string text = (string)pt.ReadValue(true);
                                        Font font = null;

                                        // Font comes from the instance when it is an
                                        // ITextEditorFontProvider and is null otherwise.
                                        // Right-to-left comes from IEditableText and defaults to
                                        // false.
                                        if (pt.Instances[0] is ITextEditorFontProvider)
                                            font = ((ITextEditorFontProvider)pt.Instances[0]).Font;

                                        var rtl = pt.Instances[0] as IEditableText;

                                        // TextEditorChanged is registered as the change callback,
                                        // so edits in the external editor flow back through
                                        // textEditPT.
                                        VDesigner.TextEditor.SelectText(attr.TextType,
                                            new EventHandler(TextEditorChanged),
                                            text,
                                            attr.LiveUpdate,
                                            pt.Instances[0],
                                            font,
                                            (rtl != null) ? rtl.RightToLeft : false,
                                            setFocus);

                                    }
                                }
                        }
                        catch (Exception)
                        {

                        }
                    }
                }
            }
        }
        private PropertyEditor.PropTarget textEditPT;

        /// <summary>
        /// Writes the external editor's text into the attached target and refreshes the whole tree,
        /// so dependent nodes show the new value. Exceptions are ignored.
        /// </summary>
        private void TextEditorChanged(object sender, EventArgs e)
        {
            if (textEditPT != null)
            {
                try
                {
                    textEditPT.SetValue(VDesigner.TextEditor.GetText());
                    root.UpdateRecursive();
                }
                catch (Exception)
                {

                }
            }
        }

        internal void RefreshPropTargets()
        {
            // Walks the tree depth first from the root and refreshes each node's displayed value
            // in place, without rebuilding the tree.
            _RefreshPropTargets2(root);
        }

        private void _RefreshPropTargets2(TreeNode node)
        {
            if (node == null)
                return;

            // Property nodes re-read their value, and event and method nodes refresh their monitor
            // value. Children are visited after their parent in every case.
            if (node is PropertyEditor.PropertyNode)
            {
                PropertyEditor.PropertyNode pn = (PropertyEditor.PropertyNode)node;
                pn.Update();
            }
            else if (node is EventNode)
            {
                EventNode en = (EventNode)node;
                en.UpdateMonitorValue();
            }
            else if (node is MethodNode)
            {
                MethodNode en = (MethodNode)node;
                en.UpdateMonitorValue();
            }

            if (node.Nodes.Count > 0)
            {
                foreach (PropertyEditor.TreeNode child in node.Nodes)
                    _RefreshPropTargets2(child);
            }
        }

        /// <summary>
        /// Holds the shared attribute set used to filter browsable members.
        /// </summary>
        private static System.Attribute[] browsable = new Attribute[] 
        { 
            BrowsableAttribute.Yes,
            Zalrafen.License.LicInfo.EditionBrowsable
        };

        private RootNode root;

        private void ScanProperties(TreeNode node, object[] objects
            , bool withCategories, bool withLabel, VProperty markAsSource)
        {
            // Forwards to the full scan with its two extra parameters as null.
            __ScanProperties(node, objects, withCategories, withLabel, markAsSource, null, null);
        }


        private static StringFormat ddStringFormat;
        private Cursor ddPropNorm;
        private Cursor ddPropGreen;
        private Bitmap ddPropNormBM;
        private Bitmap ddPropGreenBM;

        private int labelWidth;
        private int editWidth;
        private System.EventHandler layoutChanged;

        private ViewStyle viewStyle;

        private Pen forePen;
        private Pen forePenHighLight;
        private Pen forePenTr;
        private Brush foreBrush;
        private Brush foreBrushHighLight;
        private Brush foreBrushTr;
        private Brush selBrush;
        private Brush selBrushOff;
        private Brush selBrushTr;
        private Brush selBrushTrOff;
        private Brush backBrush;
        private static StringFormat labelFormat;
        private static StringFormat methodLabelFormat;
        private static StringFormat categoryFormat;
        private static readonly StringFormat nearFormat;

        private static Bitmap exposedImage;
        private static Bitmap bwIcons;
        private static Bitmap txBitmap;
        private Bitmap iconsNorm;
        private Bitmap iconsOff;
        private Bitmap iconsHot;
        private Cursor moveCursor;

        private DragDropProperty ddProperty;
        private DragDropMethod ddMethod;
        private BindToSourceHelper bindToSourceHelper;
        private ToolTip toolTip;
        private TreeNode hotNode;
        private TreeNode activeNode;
        private string hotTag;
        private bool collapsing;
        private Point popupAt;
        private PopupControlContainer popupDropDown;
        private Point popupDropDownPosition;

        /// <summary>
        /// Builds the shared string formats once for all instances. Labels are right-aligned with
        /// an ellipsis, method labels are centered on one line, and the category, near and
        /// drag-drop formats do not trim. Then loads the embedded images.
        /// </summary>
        static PropertyEditor()
        {
            labelFormat = new StringFormat();
            labelFormat.Alignment = StringAlignment.Far;
            labelFormat.LineAlignment = StringAlignment.Center;
            labelFormat.Trimming = StringTrimming.EllipsisCharacter;

            methodLabelFormat = new StringFormat();
            methodLabelFormat.Alignment = StringAlignment.Center;
            methodLabelFormat.LineAlignment = StringAlignment.Center;
            methodLabelFormat.Trimming = StringTrimming.EllipsisCharacter;
            methodLabelFormat.FormatFlags = StringFormatFlags.NoWrap;

            categoryFormat = new StringFormat();
            categoryFormat.Alignment = StringAlignment.Center;
            categoryFormat.LineAlignment = StringAlignment.Center;
            categoryFormat.Trimming = StringTrimming.None;

            nearFormat = new StringFormat();
            nearFormat.Alignment = StringAlignment.Near;
            nearFormat.LineAlignment = StringAlignment.Center;
            nearFormat.Trimming = StringTrimming.None;

            ddStringFormat = new StringFormat();
            ddStringFormat.Alignment = StringAlignment.Center;
            ddStringFormat.LineAlignment = StringAlignment.Center;
            ddStringFormat.Trimming = StringTrimming.None;

            exposedImage = (Bitmap)ResourceHelper.GetImage(typeof(PropertyEditor),
                "Images.PropertyEditorPB.bmp");
            // White pixels of this image become transparent, so it can be drawn over any
            // background.
            exposedImage.MakeTransparent(Color.White);

            bwIcons = (Bitmap)ResourceHelper.GetImage(typeof(PropertyEditor),
                "Images.PropertyEditor.bmp");

            txBitmap = (Bitmap)ResourceHelper.GetImage(typeof(PropertyEditor), 
                "Images.PropertyEditorTX.bmp");
        }

        /// <summary>
        /// Builds three tinted copies of the black-and-white icon strip. A pixel whose red channel
        /// is above 128 gets the norm, off or hot color; every other pixel becomes Color.Empty,
        /// which is fully transparent in 32bpp ARGB. For example, a pixel (200,200,200) takes the
        /// given color and (50,50,50) becomes transparent.
        /// </summary>
        private void MakeIcons(Color norm, Color hot, Color off)
        {
            int iw = bwIcons.Width;
            int ih = bwIcons.Height;

            iconsNorm = new Bitmap(iw, ih, System.Drawing.Imaging.PixelFormat.Format32bppArgb);
            iconsOff = new Bitmap(iw, ih, System.Drawing.Imaging.PixelFormat.Format32bppArgb);
            iconsHot = new Bitmap(iw, ih, System.Drawing.Imaging.PixelFormat.Format32bppArgb);

            for (var x = 0; x < iw; x++)
            {
                for (var y = 0; y < ih; y++)
                {
                    Color c = bwIcons.GetPixel(x, y);
                    if (c.R > 128)
                    {
                        iconsNorm.SetPixel(x, y, norm);
                        iconsOff.SetPixel(x, y, off);
                        iconsHot.SetPixel(x, y, hot);
                    }
                    else
                    {
                        iconsNorm.SetPixel(x, y, Color.Empty);
                        iconsOff.SetPixel(x, y, Color.Empty);
                        iconsHot.SetPixel(x, y, Color.Empty);
                    }
                }
            }

            // Copies the 11×11 cell that starts at x=77 of the normal-colored icons into its own
            // bitmap.
            Bitmap xb = new Bitmap(11, 11, System.Drawing.Imaging.PixelFormat.Format32bppArgb);
            Graphics xg = Graphics.FromImage(xb);
            xg.DrawImage(iconsNorm
                , new Rectangle(0, 0, 11, 11)
                , new Rectangle(77, 0, 11, 11)
                , GraphicsUnit.Pixel);

            // Builds the move cursor from that bitmap through a native icon handle.
            moveCursor = new Cursor(xb.GetHicon());
        }
    }
}
