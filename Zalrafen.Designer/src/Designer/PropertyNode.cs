/*
 * Implements the value editors that the property tree uses for single nodes: a numeric editor
 * edited by typing or by dragging the mouse sideways, a color editor with a swatch, a drop-down
 * picker and per-channel child nodes, and an editor for other types built on a TypeConverter or
 * UITypeEditor. Each editor reads through the node's PropTarget (pt), keeps the raw value and its
 * display string, and paints into the rectangle the tree gives it. Paint also records editRect in
 * editor coordinates, offset by the node position and pan, so that a LabelEdit overlay opened
 * later lands on the value text. Every write goes back through pt and is followed by a re-read and
 * an invalidate. Text editing requires the editor's viewTargets flag, and mouse editing is refused
 * when outputsOnly is set.
 */
using System;
using System.Drawing;
using System.ComponentModel;
using System.Drawing.Design;
using System.Windows.Forms;
using System.Reflection;

using Zalrafen.Kernel;
using Zalrafen.Kernel.CModel;

namespace Zalrafen.Designer
{
    partial class PropertyEditor
    {
        partial class PropertyNode : TreeNode, IContextSender
        {
            #region NumericEditor

            partial class NumericEditor : IPropTypeEditor
            {
                /// <summary>
                /// Opens an inline LabelEdit over editRect, so it relies on Paint having run at
                /// least once to place it. A missing or error value starts the text as "0", and the
                /// result arrives in editDone.
                /// </summary>
                public void DoEdit()
                {
                    if (!CanEdit)
                        return;

                    LabelEdit le = new LabelEdit(
                        propNode.propertyEditor, 
                        propNode.propertyEditor.forePen.Color,
                        propNode.propertyEditor.BackColor, 
                        editRect, 
                        paintValue == PropTarget.NoValue || paintValue == PropTarget.ErrValue ? "0" : stringValue, 
                        editDone, null, HorizontalAlignment.Center, false);
                }

                /// <summary>
                /// Typing and the Paint overlays follow the editor's viewTargets flag; the drag in
                /// OnMouseDown checks only outputsOnly.
                /// </summary>
                public bool CanEdit
                {
                    get { return propNode.propertyEditor.viewTargets; }
                }

                #region IPropTypeEditor Members

                public void OnDragDrop(DragEventArgs e, bool doDrop)
                {
                }

                public string GetString()
                {
                    return stringValue;
                }

                public void Update()
                {
                    UpdateStringValue();
                }

                /// <summary>
                /// Acts only during a drag. It sets the accumulated offset back to zero and
                /// re-applies MoveIndexed for every target from the start value captured at mouse
                /// down, then repaints.
                /// </summary>
                public void Reset()
                {
                    if (moving)
                    {
                        moved = 0;
                        for (int i = 0; i < startValues.Length; i++)
                            propNode.pt.MoveIndexed(i, startValues[i], moved, out relChange);
                        UpdateStringValue();
                    }
                }

                /// <summary>
                /// Shared by the drag, the text edit and Reset. It re-reads the value and whether a
                /// reset is possible, takes the text from pt, and repaints only the value cell.
                /// </summary>
                public void UpdateStringValue()
                {
                    paintValue = propNode.pt.ReadValue(false);
                    canResetNow = propNode.pt.CanResetNow();

                    // When the targets report NoValue while a drag has produced relChange, that
                    // change is shown and also stored as pt.lastValue, so the display still
                    // follows the drag.
                    if (paintValue == PropTarget.NoValue && relChange != null)
                    {
                        paintValue = relChange;
                        propNode.pt.lastValue = relChange;
                    }

                    stringValue = propNode.pt.GetStringValue();
                    // displayPercent is refreshed only when a min/max display is active; otherwise
                    // it keeps its old value, and Paint's switch draws no bar for None anyway.
                    if (displayMode != MinMaxDisplayMode.None)
                        displayPercent = propNode.pt.GetPercentage(paintValue);

                    propNode.propertyEditor.Invalidate(editRect);
                }

                /// <summary>
                /// paintRect grows the cell by one pixel each way and is used for clipping.
                /// editRect is the same rectangle shifted by the node's absolute location and the
                /// pan position, so that LabelEdit lands on it in editor coordinates.
                /// </summary>
                public void Paint(Graphics g, Rectangle r)
                {
                    Rectangle paintRect = new Rectangle(r.X, r.Y, r.Width + 1, r.Height + 1);
                    editRect = paintRect;
                    editRect.Offset(propNode.absRect.Location);
                    editRect.Offset(propNode.propertyEditor.PanPosition);


                    if (stringValue != null)
                    {
                        bool hot = (propNode.propertyEditor.hotNode == propNode);
                        Pen strPen = propNode.propertyEditor.GetForePen(hot,
                            false);
                        
                        Brush strBrush = propNode.propertyEditor.GetForeBrush(hot,
                            false);

                        // The clip is saved and restored so that the text and the bar cannot spill
                        // outside the value cell.
                        Region oldClip = g.Clip;
                        g.SetClip(paintRect);

                        g.DrawString(stringValue, propNode.propertyEditor.Font, strBrush, r, stringFormat);

                        // A NaN percentage, or one outside 0..1, draws no bar; only the text is
                        // shown.
                        if (!double.IsNaN(displayPercent) && displayPercent >= 0.0 && displayPercent <= 1.0)
                        {
                            // An alpha of 75 makes the bar a translucent overlay through which the
                            // text stays readable.
                            Color c = Color.FromArgb(75, propNode.propertyEditor.forePen.Color);

                            int width=0;
                            int mid, x, w;

                            switch (displayMode)
                            {
                                // Stripe fills from the left edge up to the value. For r.Width 99
                                // and a percentage of 0.25, the width is (int)(100 * 0.25) = 25
                                // pixels.
                                case MinMaxDisplayMode.Stripe:

                                    width = (int)((r.Width+1) * displayPercent);
                                    g.FillRectangle(new SolidBrush(c), r.X, r.Y, width, r.Height+1);
                                    break;

                                // Bar fills between the cell's midpoint and the value position, so
                                // low values grow leftward from the centre. For a 100-pixel cell
                                // at 0.2: width is 20 and mid is 50, giving x = 20 and w = 30
                                // (pixels 20..50). At 0.8 it gives x = 50 and w = 30.
                                case MinMaxDisplayMode.Bar:

                                    width = (int)((r.Width+1) * displayPercent);
                                    mid = (int)((r.Width+1) * 0.5);
                                    x=Math.Min(width, mid);
                                    w=Math.Max(width, mid)-x;

                                    g.FillRectangle(new SolidBrush(c), r.X + x, r.Top, w, r.Height+1);
                                    break;
                            }
                        
                        }

                        g.Clip = oldClip;
                    }
                }

                /// <summary>
                /// A double left click opens text editing. A single left press starts a drag and
                /// returns true so the caller treats the event as handled. Every other case returns
                /// false.
                /// </summary>
                public bool OnMouseDown(MouseEventArgs e)
                {
                    if (propNode.propertyEditor.outputsOnly)
                        return false;

                    if (e.Button == MouseButtons.Left)
                    {
                        if (e.Clicks == 2)
                        {
                            DoEdit();
                        }
                        else
                        {
                            try
                            {
                                // Refreshing first gives the cell the current text; ReadValues
                                // then captures one start value per target, and each later move is
                                // applied against those values.
                                UpdateStringValue();

                                startValues = propNode.pt.ReadValues();
                                paintValue = startValues[0];
                                moving = true;

                                Cursor.Current = propNode.propertyEditor.moveCursor;

                                moved = 0;

                                // Mouse movement is then delivered through the global capture
                                // handler rather than OnMouseMove, which is empty here.
                                propNode.propertyEditor.Capture = true;
                                Global.MouseCapture.MouseEvent += new DxMouseEventHandler(MouseCapture_MouseEvent);
                                return true;
                            }
                            catch { }
                        }
                    }
                    return false;
                }

                /// <summary>
                /// On OK the typed text is parsed by pt, the cell is refreshed, and the Tabbed flag
                /// is handed to EditTabbed. A parse or set failure is logged through VLog and not
                /// rethrown.
                /// </summary>
                void editDone(object sender, LabelEditEventArgs e)
                {
                    try
                    {
                        if (e.Result == DialogResult.OK)
                        {
                            propNode.pt.SetValueFromString(e.LabelText);

                            Update();
                            propNode.EditTabbed(propNode, e.Tabbed);
                        }
                    }
                    catch (Exception ex)
                    {
                        VLog.Error("PE", "Failed to set Value", ex, VPopup.Tabbed);
                    }
                }

                /// <summary>
                /// Ends a drag on a left or right release. A right release first calls Reset, which
                /// puts the targets back at their start values; a left release keeps the values
                /// already written during the move.
                /// </summary>
                public bool OnMouseUp(MouseEventArgs e)
                {
                    if (moving)
                    {
                        if (e.Button == MouseButtons.Right)
                            Reset();

                        if (e.Button == MouseButtons.Left || e.Button == MouseButtons.Right)
                        {
                            Cursor.Current = Cursors.Default;
                            moving = false;
                            // Clearing relChange stops UpdateStringValue from substituting the
                            // drag result once the drag is over.
                            relChange = null;

                            propNode.propertyEditor.Capture = false;
                            // Removing a freshly made delegate works because delegates compare
                            // equal by target and method, so the handler added in OnMouseDown is
                            // detached.
                            Global.MouseCapture.MouseEvent -= new DxMouseEventHandler(MouseCapture_MouseEvent);

                            UpdateStringValue();

                            return true;
                        }
                    }
                    return false;
                }

                public void OnMouseMove(MouseEventArgs e)
                {
                }

                #region IPropTypeEditor Members


                public void OnExpand()
                {
                }

                #endregion

                #endregion

                #region IResetPropTypeEditor Members

                /// <summary>
                /// Always true here. The numeric editor also supports reset, and CanResetNow
                /// reports the state cached by the last UpdateStringValue.
                /// </summary>
                public bool CanUpDown
                {
                    get
                    {
                        return true;
                    }
                }

                public bool CanReset
                {
                    get
                    {
                        return true;
                    }
                }

                public bool CanResetNow
                {
                    get
                    {
                        return canResetNow;
                    }
                }


                /// <summary>
                /// Adds the horizontal movement XM to the running offset, then re-applies every
                /// target from its start value with the total offset. Rounding errors therefore do
                /// not pile up from step after step of relative moves. relChange ends up holding
                /// the result for the last index.
                /// </summary>
                void MouseCapture_MouseEvent(object sender, DxMouseState state)
                {
                    if (moving)
                    {
                        moved += state.XM;

                        for (int i = 0; i < startValues.Length; i++)
                            propNode.pt.MoveIndexed(i, startValues[i], moved, out relChange);

                        // Float and double results are rounded to four decimals before display;
                        // for example 0.123456 becomes 0.1235.
                        if (relChange is float)
                            relChange = (float)Math.Round((float)relChange, 4);
                        else if (relChange is double)
                            relChange = Math.Round((double)relChange, 4);

                        UpdateStringValue();
                    }
                }

                #endregion					
            }

            #endregion



            #region ColorEditor
            /// <summary>
            /// Edits Color properties three ways: by typed text, through a shared drop-down
            /// ColorTypeEditor opened from an icon, and through child nodes bound to a ColorClass
            /// wrapper that exposes each channel.
            /// </summary>
            private class ColorEditor : IPropTypeEditor
            {
                /// <summary>
                /// These static members are shared by every ColorEditor instance and are created
                /// once in the static constructor.
                /// </summary>
                static StringFormat stringFormat;
                static TextureBrush textureBrush;

                /// <summary>
                /// Builds the shared picker, a left-aligned, vertically centred string format that
                /// trims with an ellipsis, the checker texture, and the Color converter used for
                /// parsing text.
                /// </summary>
                static ColorEditor()
                {
                    colorTypeEditor = new ColorTypeEditor();

                    stringFormat = new StringFormat();
                    stringFormat.Alignment = StringAlignment.Near;
                    stringFormat.LineAlignment = StringAlignment.Center;
                    stringFormat.Trimming = StringTrimming.EllipsisWord;

                    // The texture is painted under colors that carry alpha, so that transparency
                    // shows in the swatch.
                    textureBrush = new TextureBrush(PropertyEditor.txBitmap);

                    colorConverter = VTypeDescriptor.GetConverter(typeof(Color));
                }

                public string GetHint()
                {
                    return null;
                }

                bool withAlpha;
                PropertyNode propNode;
                object paintValue;
                string stringValue;
                bool canResetNow = false;

                Rectangle editRect;

                Rectangle typeEditRect;
                bool typeEditHot;

                bool firstExpand = true;

                ColorClass colorClass;

                static TypeConverter colorConverter;

                static ColorTypeEditor colorTypeEditor;

                /// <summary>
                /// withAlpha is true only when the property carries a WithAlphaAttribute whose
                /// WithAlpha is true; a missing attribute yields null and so false.
                /// </summary>
                public ColorEditor(PropertyNode propNode)
                {
                    this.propNode = propNode;

                    withAlpha = ((WithAlphaAttribute)propNode.pt.PD.Attributes[typeof(WithAlphaAttribute)])?.WithAlpha == true;

                    UpdateValue();
                }

                public static bool IsSupportedType(Type type)
                {
                    return (type == typeof(Color));
                }

                /// <summary>
                /// A value that is not a Color (for example NoValue) starts the text field empty
                /// instead of showing its string.
                /// </summary>
                public void DoEdit()
                {
                    if (!CanEdit)
                        return;

                    LabelEdit le = new LabelEdit(
                        propNode.propertyEditor,
                        propNode.propertyEditor.forePen.Color,
                        propNode.propertyEditor.BackColor,
                        editRect,
                        (!(paintValue is Color)) ? "" : stringValue,
                        editDone, null, HorizontalAlignment.Left, false);
                }

                public bool CanEdit
                {
                    get { return propNode.propertyEditor.viewTargets; }
                }

                #region IPropTypeEditor Members

                /// <summary>
                /// With doDrop false it only reports the effect, Move for Color data and None
                /// otherwise. With doDrop true it stores a dropped Color and refreshes; any other
                /// data is ignored.
                /// </summary>
                public void OnDragDrop(DragEventArgs e, bool doDrop)
                {
                    if (!doDrop)
                    {
                        if (e.Data.GetDataPresent(typeof(Color)))
                            e.Effect = DragDropEffects.Move;
                        else
                            e.Effect = DragDropEffects.None;
                        return;
                    }
                    else
                    {
                        if (e.Data.GetDataPresent(typeof(Color)))
                        {
                            Color fromClipboardColor = (Color)e.Data.GetData(typeof(Color));

                            propNode.pt.SetValue(fromClipboardColor);

                            Update();
                            propNode.propertyEditor.Invalidate();
                        }
                    }
                }

                public string GetString()
                {
                    return stringValue;
                }

                /// <summary>
                /// After the node has been expanded once, the new value is also pushed into the
                /// ColorClass and every child is updated. A non-Color value pushes Color.Empty.
                /// </summary>
                public void Update()
                {
                    UpdateValue();

                    if (colorClass != null)
                    {
                        // The ColorClass setter raises ColorChanged only when the color differs,
                        // so a value that has not changed does not write back to pt.
                        colorClass.Color = paintValue is Color ? (Color)paintValue : Color.Empty;

                        foreach (PropertyNode curPropNode in propNode.nodes)
                            curPropNode.Update();
                    }

                }

                /// <summary>
                /// Unlike the numeric editor, this invalidates the whole property editor rather
                /// than just the value cell.
                /// </summary>
                public void UpdateValue()
                {
                    paintValue = propNode.pt.ReadValue(false);
                    canResetNow = propNode.pt.CanResetNow();

                    stringValue = propNode.pt.GetStringValue();

                    propNode.propertyEditor.Invalidate();
                }

                public void Reset()
                {
                }

                /// <summary>
                /// Paint lays out the cell from right to left. With viewTargets set, an 11x11
                /// picker icon goes in typeEditRect in node-local coordinates, using the sixth
                /// 11-pixel tile of the icon strip. A COLOR_WIDTH swatch sits at the left, and the
                /// text fills the rest.
                /// </summary>
                public void Paint(Graphics g, Rectangle r)
                {
                    bool hot = (propNode.propertyEditor.hotNode == propNode);
                    Pen strPen = propNode.propertyEditor.GetForePen(hot,
                    false);
                    Brush strBrush = propNode.propertyEditor.GetForeBrush(hot,
                        false);

                    // The icon's hot state is dropped once the node itself is no longer hot, so
                    // that no highlight is left behind.
                    if (!hot)
                        typeEditHot = false;

                    if (propNode.propertyEditor.viewTargets)
                    {
                        PaintImage(g, typeEditHot ? propNode.propertyEditor.iconsHot : propNode.propertyEditor.iconsNorm, typeEditRect = new Rectangle(r.Right - r.Height, 0, 11, 11), new Rectangle(11 * 5, 0, 11, 11));
                        // Narrowing r by the icon width keeps the text and editRect clear of the
                        // icon.
                        r.Width -= typeEditRect.Width;
                    }
                    else
                        typeEditRect = Rectangle.Empty;



                    if (paintValue is Color)
                    {
                        Color c = (Color)paintValue;
                        Rectangle crect = r;
                        crect.Width = COLOR_WIDTH;

                        crect.Height += 1;
                        // For alpha colors the checker texture is drawn first and the color over
                        // it, so partial transparency shows.
                        if (withAlpha)
                            g.FillRectangle(textureBrush, crect);
                        g.FillRectangle(new SolidBrush(c), crect);
                        // The vertical line on the swatch's right edge separates it from the text.
                        g.DrawLine(strPen, crect.Right - 1, crect.Top, crect.Right - 1, crect.Bottom);
                    }

                    Rectangle trect = r;
                    trect.X += COLOR_WIDTH;
                    trect.Width -= COLOR_WIDTH;

                    // editRect covers only the text area, in editor coordinates, so the LabelEdit
                    // does not cover the swatch.
                    editRect = trect;
                    editRect.Offset(propNode.absRect.Location);
                    editRect.Offset(propNode.propertyEditor.PanPosition);

                    if (stringValue != null)
                    {
                        Region oldClip = g.Clip;
                        g.SetClip(trect);

                        g.DrawString(stringValue, propNode.propertyEditor.Font, strBrush, trect, stringFormat);
                        g.Clip = oldClip;
                    }
                }

                /// <summary>
                /// A single click while the icon is hot opens the shared picker, placed at the
                /// screen position of the icon's bottom-right corner. A double click away from the
                /// icon starts text editing. Both paths return false.
                /// </summary>
                public bool OnMouseDown(MouseEventArgs e)
                {
                    if (propNode.propertyEditor.outputsOnly)
                        return false;

                    if (e.Button == MouseButtons.Left)
                    {
                        if (e.Clicks == 1 && typeEditHot)
                        {
                            typeEditHot = false;
                            propNode.propertyEditor.popupDropDownPosition = propNode.propertyEditor.PointToScreen(new Point(propNode.propertyEditor.PanPosition.X + typeEditRect.Right + propNode.absRect.X, propNode.propertyEditor.PanPosition.Y + typeEditRect.Bottom + propNode.absRect.Y));
                            // While the picker is open, ColorChanged writes each intermediate
                            // color at once. The color returned by EditValue is then written
                            // again.
                            colorTypeEditor.ColorChanged += new ColorChangedEventHandler(colorTypeEditor_ColorChanged);
                            try
                            {
                                colorTypeEditor.WithAlpha = withAlpha;
                               

                                Color c = (Color)colorTypeEditor.EditValue(propNode.propertyEditor, propNode.GetValue(true));
                                {
                                    propNode.pt.SetValue(c);

                                    propNode.Update();
                                    propNode.propertyEditor.Invalidate();
                                }
                            }
                            finally
                            {
                                // The handler is removed in finally because the picker is static
                                // and shared; without this, later picks would also write to this
                                // node.
                                colorTypeEditor.ColorChanged -= new ColorChangedEventHandler(colorTypeEditor_ColorChanged);
                            }
                            return false;
                        }
                        else if (e.Clicks == 2 && !typeEditHot)
                            DoEdit();
                    }
                    return false;
                }

                /// <summary>
                /// Applies a color immediately while the picker is still open, then refreshes the
                /// node and repaints.
                /// </summary>
                void colorTypeEditor_ColorChanged(object sender, Color color)
                {
                    propNode.pt.SetValue(color);

                    propNode.Update();
                    propNode.propertyEditor.Invalidate();
                }


                /// <summary>
                /// Text is parsed with the Color TypeConverter. Without alpha the result is forced
                /// opaque, so a parsed alpha of 128 becomes 255. Parse or set failures are logged
                /// and not rethrown.
                /// </summary>
                void editDone(object sender, LabelEditEventArgs e)
                {
                    try
                    {
                        if (e.Result == DialogResult.OK)
                        {
                            Color c = (Color)colorConverter.ConvertFromString(e.LabelText);
                            if (!withAlpha)
                                c = Color.FromArgb(255, c);

                            propNode.pt.SetValue(c);

                            Update();
                            propNode.EditTabbed(propNode, e.Tabbed);
                        }
                    }
                    catch (Exception ex)
                    {
                        VLog.Error("PE", "Failed to set Value", ex, VPopup.Tabbed);
                    }
                }

                public bool OnMouseUp(MouseEventArgs e)
                {
                    return false;
                }

                /// <summary>
                /// Moves the x coordinate by typeEditRect.X, less the text and swatch widths,
                /// before testing it against typeEditRect. A repaint is requested only when the hot
                /// state flips.
                /// </summary>
                public void OnMouseMove(MouseEventArgs e)
                {
                    Point p = new Point(e.X + typeEditRect.X - editRect.Width - COLOR_WIDTH, e.Y);
                    bool l = typeEditRect.Contains(p);
                    if (l != typeEditHot)
                    {
                        typeEditHot = l;
                        propNode.propertyEditor.Invalidate();
                    }
                }

                #region IPropTypeEditor Members

                /// <summary>
                /// Runs its body only on the first expansion. It wraps the current value in a
                /// ColorClass, listens for its changes, and adds one child node for each property
                /// returned by GetProperties for ColorClass with PropertyEditor.browsable.
                /// </summary>
                public void OnExpand()
                {
                    if (firstExpand)
                    {
                        firstExpand = false;

                        UpdateValue();
                        colorClass = new ColorClass(paintValue);
                        colorClass.ColorChanged += new EventHandler(colorClass_ColorChanged);

                        // Sort with these names puts R, G and B first in that order and sorts any
                        // remaining properties by name. A is skipped when alpha is disabled.
                        foreach (PropertyDescriptor pd in TypeDescriptor.GetProperties(typeof(ColorClass), PropertyEditor.browsable).Sort(new string[] {"R", "G", "B"}))
                        {
                            if (!withAlpha && pd.Name == "A")
                                continue;

                            // Every child targets the single ColorClass instance, so a channel
                            // edit goes through its clamping setter and raises ColorChanged. Reset
                            // is inhibited on each child.
                            PropTarget pt = new PropTarget(new PropertyDescriptor[] { pd }, new object[] { colorClass });
                            PropertyNode pn = new PropertyNode(propNode.propertyEditor, propNode, pt, null);
                            pn.InhibitReset = true;
                            propNode.nodes.Add(pn);
                        }
                    }
                }

                #endregion

                #endregion

                #region IResetPropTypeEditor Members

                public bool CanUpDown
                {
                    get { return false; }
                }

                public bool CanReset
                {
                    get
                    {
                        return true;
                    }
                }

                public bool CanResetNow
                {
                    get
                    {
                        return canResetNow;
                    }
                }

                #endregion					

                /// <summary>
                /// Sends a channel change back to the property. The color passes through the
                /// converter's invariant string form and back before SetValue, then the cached
                /// value is re-read.
                /// </summary>
                void colorClass_ColorChanged(object sender, EventArgs e)
                {
                    propNode.pt.SetValue((Color)colorConverter.ConvertFromInvariantString(colorConverter.ConvertToInvariantString(colorClass.Color)));

                    UpdateValue();
                }

                /// <summary>
                /// Channel wrapper shown as child nodes. Each int setter clamps to 0..255, so 300
                /// becomes 255 and -5 becomes 0, and it rebuilds the color through the Color
                /// setter.
                /// </summary>
                private class ColorClass
                {
                    private Color color;

                    [MinMax(0, 255)]
                    public int R
                    {
                        get { return color.R; }
                        set { Color = Color.FromArgb(color.A, value < 0 ? 0 : (value>255?255:value), color.G, color.B); }
                    }

                    [MinMax(0, 255)]
                    public int G
                    {
                        get { return color.G; }
                        set { Color = Color.FromArgb(color.A, color.R, value < 0 ? 0 : (value > 255 ? 255 : value), color.B); }
                    }

                    [MinMax(0, 255)]
                    public int B
                    {
                        get { return color.B; }
                        set { Color = Color.FromArgb(color.A, color.R, color.G, value < 0 ? 0 : (value > 255 ? 255 : value)); }
                    }

                    [MinMax(0, 255)]
                    public int A
                    {
                        get { return color.A; }
                        set { Color = Color.FromArgb(value < 0 ? 0 : (value>255?255:value), color.R, color.G, color.B); }
                    }

                    [Browsable(false)]
                    public Color Color
                    {
                        get { return color; }
                        set
                        {
                            // Setting an equal color does nothing. This stops the loop in which
                            // Update sets Color, the event calls SetValue, and UpdateValue
                            // follows.
                            if (value != color)
                            {
                                color = value;
                                OnColorChanged();
                            }
                        }
                    }

                    public event EventHandler ColorChanged;
                    void OnColorChanged()
                    {
                        if (ColorChanged != null)
                            ColorChanged(this, null);
                    }

                    /// <summary>
                    /// A value that is not a Color leaves the default color. Any event raised here
                    /// has no handler yet, since the editor subscribes only after construction.
                    /// </summary>
                    public ColorClass(object c)
                    {
                        if (c is Color)
                            Color = (Color)c;
                    }
                }
            }

            #endregion


            #region TypeConverterEditor

            private partial class TypeConverterEditor : IPropTypeEditor
            {
                /// <summary>
                /// This format is shared by every instance: left-aligned, vertically centred, and
                /// trimmed with an ellipsis.
                /// </summary>
                static StringFormat stringFormat;

                TypeConverter converter;
                UITypeEditor typeEditor;


                PropertyNode propNode;
                string stringValue;
                object paintValue;
                bool canResetNow = false;

                Rectangle typeEditRect;
                bool typeEditHot;

                Rectangle editRect;

                bool moving = false;

                object[] startValues;

                /// <summary>
                /// When subPropsScaned is set, UpdateStringValue rebinds the child nodes to the
                /// current value through instance.
                /// </summary>
                bool subPropsScaned;
                object instance;

                /// <summary>
                /// The edit style comes from the UITypeEditor, if there is one, and selects which
                /// icon Paint draws, if any.
                /// </summary>
                UITypeEditorEditStyle editStyle = UITypeEditorEditStyle.None;

                static TypeConverterEditor()
                {
                    stringFormat = new StringFormat();
                    stringFormat.Alignment = StringAlignment.Near;
                    stringFormat.LineAlignment = StringAlignment.Center;
                    stringFormat.Trimming = StringTrimming.EllipsisWord;
                }

                /// <summary>
                /// Sets up expansion and the optional type editor, then reads the value and runs
                /// OnExpand at once.
                /// </summary>
                public TypeConverterEditor(PropertyNode propNode)
                {
                    this.propNode = propNode;

                    if (!propNode.pt.PD.PropertyType.IsValueType)
                    {
                        // Type is a "class"

                        VExpandable vsubexp = (VExpandable)propNode.pt.PD.Attributes[typeof(VExpandable)];
                        // A reference-type property can expand only when exactly one object is
                        // selected, it has VExpandable with Expandable true, and its current value
                        // is not null. It starts collapsed unless DefaultExpanded is set.
                        if (propNode.propertyEditor.SelectedObjects.Length == 1 && vsubexp != null && vsubexp.Expandable && propNode.pt.PD.GetValue(propNode.pt.Instances[0]) != null)
                        {
                            propNode.expandable = true;
                            propNode.collapsed = !vsubexp.DefaultExpanded;
                        }
                        else
                        {
                            propNode.expandable = false;
                            propNode.collapsed = false;
                        }
                    }
                    else
                    {
                        // For value types, a missing converter or the plain base TypeConverter is
                        // replaced by GetCustomConverter. The node can expand when the converter
                        // supports properties, and it then starts collapsed. Reference types leave
                        // converter null.
                        converter = VTypeDescriptor.GetConverter(propNode.pt.PD.PropertyType);
                        if (converter == null || converter.GetType()==typeof(TypeConverter))
                            converter = GetCustomConverter(converter, propNode.pt.PD.PropertyType);
                    
                        if (converter != null)
                        {
                            propNode.expandable = converter.GetPropertiesSupported();
                            propNode.collapsed = propNode.expandable;
                        }
                    }

                    // The edit style is taken only when pt reports a UITypeEditor and creating one
                    // returns an instance; otherwise it stays None.
                    if (propNode.pt.HaveUITypeEditor())
                    {
                        typeEditor = propNode.pt.CreateUITypeEditor();
                        if (typeEditor != null)
                            editStyle = typeEditor.GetEditStyle();
                    }

                    UpdateStringValue();
                    OnExpand();
                }


                /// <summary>
                /// Same overlay as the numeric editor but left-aligned. NoValue and ErrValue start
                /// the text as "0".
                /// </summary>
                public void DoEdit()
                {
                    if (!CanEdit)
                        return;

                    LabelEdit le = new LabelEdit(propNode.propertyEditor, propNode.propertyEditor.forePen.Color,
                        propNode.propertyEditor.BackColor, editRect, 
                        paintValue == PropTarget.NoValue || paintValue == PropTarget.ErrValue ? "0" : stringValue, 
                        editDone, null, HorizontalAlignment.Left, false);
                }

                /// <summary>
                /// Text editing needs both viewTargets and a target that can convert from a string.
                /// </summary>
                public bool CanEdit
                {
                    get 
                    {
                        if (propNode.propertyEditor.viewTargets)
                        {
                            return propNode.pt.CanConvertFromString;
                        }
                        return false;
                    }
                }

                #region IPropTypeEditor Members

                public void OnDragDrop(DragEventArgs e, bool doDrop)
                {
                }

                public string GetString()
                {
                    return stringValue;
                }

                public void Update()
                {
                    UpdateStringValue();
                }

                public void Reset()
                {
                }

                /// <summary>
                /// Refreshes the cached value and text and repaints the value cell. It also rebinds
                /// the children, as described below.
                /// </summary>
                public void UpdateStringValue()
                {
                    paintValue = propNode.pt.ReadValue(false);
                    canResetNow = propNode.pt.CanResetNow();

                    stringValue = propNode.pt.GetStringValue();

                    propNode.propertyEditor.Invalidate(editRect);

                    // After the sub-properties have been scanned, each child PropertyNode's first
                    // instance is set to the newly read value, so the children read and write that
                    // object. Any exception while rebinding is swallowed.
                    if (subPropsScaned)
                    {
                        instance = paintValue;
                        try
                        {
                            foreach (TreeNode tn in propNode.nodes)
                            {
                                PropertyNode pn = tn as PropertyNode;
                                if (pn != null)
                                    pn.pt.Instances[0] = instance;
                            }
                        }
                        catch { }
                    }
                }


                /// <summary>
                /// Picks the icon by edit style: DropDown uses the seventh 11-pixel tile and Modal
                /// the sixth. None, or any other style, draws no icon and clears typeEditRect, and
                /// so does viewTargets being off.
                /// </summary>
                public void Paint(Graphics g, Rectangle r)
                {
                    bool hot = (propNode.propertyEditor.hotNode == propNode);
                    Pen strPen = propNode.propertyEditor.GetForePen(hot, false);
                    Brush strBrush = propNode.propertyEditor.GetForeBrush(hot, false);

                    if (!hot)
                        typeEditHot = false;

                    if (propNode.propertyEditor.viewTargets)
                    {
                        switch (editStyle)
                        {
                            default:
                            case UITypeEditorEditStyle.None: 
                                typeEditRect = Rectangle.Empty;
                                break;

                            case UITypeEditorEditStyle.DropDown:
                                PaintImage(g, typeEditHot ? propNode.propertyEditor.iconsHot : propNode.propertyEditor.iconsNorm, typeEditRect = new Rectangle(r.Right - r.Height, 0, 11, 11), new Rectangle(11 * 6, 0, 11, 11));
                                r.Width -= typeEditRect.Width;
                                break;
                            case UITypeEditorEditStyle.Modal:
                                PaintImage(g, typeEditHot ? propNode.propertyEditor.iconsHot : propNode.propertyEditor.iconsNorm, typeEditRect = new Rectangle(r.Right - r.Height, 0, 11, 11), new Rectangle(11 * 5, 0, 11, 11));
                                r.Width -= typeEditRect.Width;
                                break;
                        }
                    }
                    else
                        typeEditRect = Rectangle.Empty;

                    // editRect is recorded after the icon width is removed, so the LabelEdit
                    // overlay never covers the icon.
                    editRect = r;
                    editRect.Offset(propNode.absRect.Location);
                    editRect.Offset(propNode.propertyEditor.PanPosition);

                    g.DrawString(stringValue, propNode.propertyEditor.Font, strBrush, r, stringFormat);
                }

                #endregion
            }

            #endregion

        }
    }
}
