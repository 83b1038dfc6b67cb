/*
 * Implements the value editors that a property tree node hands its painting, mouse input and
 * editing to, one class per kind of property value. Each editor keeps its owning PropertyNode and
 * reads the value through the node's target (pt) into a cached paint value and display string. It
 * then calls the property editor's Invalidate so the control repaints. TypeConverterEditor works
 * through a TypeConverter and a UI type editor: it handles drag-to-adjust through the global mouse
 * capture, drop-down or modal editing, inline text editing, and expansion into child nodes whose
 * edits are written back to the parent. BooleanEditor toggles on click, EnumEditor and
 * StringEnumEditor pick from a blocking popup menu, and ProfileEditor shows an integer as an entry
 * of the active profile. Every OnMouseDown ignores input while the editor shows outputs only.
 */
using System;
using System.Drawing;
using System.Collections;
using System.ComponentModel;
using System.ComponentModel.Design;
using System.Windows.Forms;
using System.Resources;
using System.Reflection;
using SlimDX.Direct3D9;

using Zalrafen.Kernel;
using Zalrafen.Kernel.Gfx;
using Zalrafen.Kernel.CModel;
using IxsaZa;

namespace Zalrafen.Designer
{
    internal partial class PropertyEditor : PanControl, IServiceProvider, System.Windows.Forms.Design.IWindowsFormsEditorService
    {
        partial class PropertyNode : TreeNode, IContextSender
        {
            #region " Type Editors "

            partial class TypeConverterEditor : IPropTypeEditor
            {
                /// <summary>
                /// Converter-based values offer no hint text.
                /// </summary>
                public String GetHint()
                {
                    return null;
                }

                /// <summary>
                /// Left clicks fall into three cases. A single click off the type-edit button
                /// starts a drag on converters that support interactive moves. A single click on
                /// the hot button opens the UI type editor. A double click opens inline text
                /// editing. Only starting a drag returns true, and OnMouseUp returns true when that
                /// drag ends.
                /// </summary>
                public bool OnMouseDown(MouseEventArgs e)
                {
                    if (propNode.propertyEditor.outputsOnly)
                        return false;

                    if (e.Button == MouseButtons.Left)
                    {
                        // typeEditHot is kept current by OnMouseMove, so a press over the
                        // type-edit button never starts a drag even when the converter supports
                        // moving.
                        if (e.Clicks == 1 && !typeEditHot && (converter is IPropEditInteractiveMove))
                        {
                            moving = true;
                            ((IPropEditInteractiveMove)converter).Reset();
                            // The value of each target instance is captured at the press; Move
                            // later computes every new value from these start values rather than
                            // from the value left by the previous mouse event.
                            startValues = propNode.pt.ReadValues();

                            // The handler stays subscribed until a left-button release in
                            // OnMouseUp; until then every captured mouse event rewrites the
                            // values.
                            Global.MouseCapture.MouseEvent += MouseCapture_MouseEvent;

                            return true;
                        }

                        if (e.Clicks == 1 && typeEditHot)
                        {
                            switch (editStyle)
                            {
                            case System.Drawing.Design.UITypeEditorEditStyle.DropDown:
                            case System.Drawing.Design.UITypeEditorEditStyle.Modal:
                                {
                                    // Cleared before the blocking editor call, so the button is
                                    // not left painted as hot once the editor closes.
                                    typeEditHot = false;
                                    // The popup is anchored at the button's bottom-right corner,
                                    // moved from node-local into client space by the node's
                                    // absolute offset and then into screen space; for example, a
                                    // button right edge of 200 on a node at X 10 gives client X
                                    // 210.
                                    propNode.propertyEditor.popupDropDownPosition = propNode.propertyEditor.PointToScreen(new Point(typeEditRect.Right + propNode.absRect.X, typeEditRect.Bottom + propNode.absRect.Y));

                                    // EditValue does not return until the drop-down or dialog
                                    // closes; the property editor is passed as the
                                    // IServiceProvider, and it also implements
                                    // IWindowsFormsEditorService, which the UI type editor uses to
                                    // show its UI.
                                    object v = typeEditor.EditValue(new SimpleTypeDescriptorContext(propNode.propertyEditor, propNode.pt), propNode.propertyEditor, propNode.GetValue(true));
                                    // Whatever EditValue returns is written back, and the node and
                                    // control are refreshed before any follow-up editor is opened.
                                    propNode.pt.SetValue(v);

                                    propNode.Update();
                                    propNode.propertyEditor.Invalidate();

                                    // A texture shading result also opens the dedicated shader
                                    // editor for the same target.
                                    if (v is VTextureShading)
                                    {
                                        // Show texture shader editor
                                        propNode.propertyEditor.SetTextureShaderEditor(propNode.pt);
                                    }

                                    break;
                                }
                            }

                            // Returns false so the click is not treated as starting a capture.
                            return false;
                        }

                        // Skips the double click when this target is already the one under text
                        // edit, so the edit is not opened a second time.
                        if (e.Clicks == 2 && propNode.propertyEditor.textEditPT != propNode.pt)
                        {
                            // A double click over the button, or on a target that cannot be parsed
                            // from text, does not start text editing.
                            if (!typeEditHot && propNode.pt.CanConvertFromString)
                                DoEdit();
                        }
                    }

                    return false;
                }

                /// <summary>
                /// Called when inline text editing ends. On OK the text is parsed into the target,
                /// the display is refreshed, and the Tabbed flag is passed on to the node's
                /// EditTabbed. A parse or write exception is logged rather than thrown out of the
                /// callback, and the refresh and EditTabbed calls are skipped.
                /// </summary>
                private void editDone(object sender, LabelEditEventArgs e)
                {
                    try
                    {
                        if (e.Result == System.Windows.Forms.DialogResult.OK)
                        {
                            propNode.pt.SetValueFromString(e.LabelText);
                            this.Update();

                            propNode.EditTabbed(propNode, e.Tabbed);
                        }
                    }
                    catch (Exception ex)
                    {
                        VLog.Error("PE", "Failed to set Value", ex);
                    }
                }

                /// <summary>
                /// Only a left-button release ends a drag; releasing another button keeps the
                /// capture subscription and the drag running.
                /// </summary>
                public bool OnMouseUp(MouseEventArgs e)
                {
                    if (moving)
                    {
                        if (e.Button == MouseButtons.Left)
                        {
                            moving = false;
                            Global.MouseCapture.MouseEvent -= MouseCapture_MouseEvent;
                            return true;
                        }
                    }

                    return false;
                }

                public void OnMouseMove(MouseEventArgs e)
                {
                    // Shifts the mouse X by the button's left edge minus the width of the value
                    // area before hit-testing; for example, e.X 5 with typeEditRect.X 180 and
                    // editRect.Width 170 gives a test X of 15.
                    Point hp = new Point(e.X + typeEditRect.X - editRect.Width, e.Y);

                    bool hot = typeEditRect.Contains(hp);

                    // The control is invalidated only when the hot state flips, not on every mouse
                    // move.
                    if (hot != typeEditHot)
                    {
                        typeEditHot = hot;
                        propNode.propertyEditor.Invalidate();
                    }
                }

                /// <summary>
                /// Runs for each captured mouse event during a drag. For each instance index, the
                /// converter's Move maps that instance's start value, state.X and the modifier keys
                /// to a new value, which is written to the same index. The display string is then
                /// refreshed.
                /// </summary>
                void MouseCapture_MouseEvent(object sender, DxMouseState state)
                {
                    if (moving)
                    {
                        try
                        {
                            for (int i = 0; i < startValues.Length; i++)
                            {
                                object newValue = ((IPropEditInteractiveMove)converter).Move(startValues[i], state.X, state.Modifier);
                                propNode.pt.SetValueIndexed(i, newValue);
                            }

                            // Reached only if every indexed write succeeded; an exception skips
                            // the string refresh for that event.
                            UpdateStringValue();
                        }
                        catch (Exception)
                        {
                            // We are quite tolerant, because move may cause all kinds of exceptin while we are engineering it
                        }
                    }
                }


                /// <summary>
                /// Subscribed only by OnExpand when the converter supplies no sub-properties. Any
                /// change to the parent value re-applies the current selection and favored-only
                /// flag so the tree is built again from the new value. Failures are logged without
                /// a popup.
                /// </summary>
                void localPT_Changed(object sender, EventArgs e)
                {
                    try
                    {
                        propNode.propertyEditor.SetSelectedObjects(propNode.propertyEditor.selectedObjects, propNode.propertyEditor.favoredOnly);
                    }
                    catch (Exception ex)
                    {
                        VLog.Error("PE", "Reselect failed due localPT_Changed in TypeConvEditor", ex, VPopup.None);
                    }
                }


                /// <summary>
                /// Builds the child nodes on the first expansion only. It takes the converter's
                /// sorted properties when the converter supports them, and otherwise the
                /// TypeDescriptor properties of the cached value. Each child gets its own
                /// PropTarget over one descriptor and the shared instance.
                /// </summary>
                public void OnExpand()
                {
                    if (!propNode.expandable)
                        return;
                    if (subPropsScaned)
                        return;

                    // Set before scanning, so a second expand never adds duplicate children, even
                    // if this scan throws partway through.
                    subPropsScaned = true;

                    object val = this.paintValue;

                    PropertyDescriptorCollection props = null;

                    if (converter != null && converter.GetPropertiesSupported(null))
                    {
                        // The browsable field is passed as the attribute filter here and in the
                        // TypeDescriptor path.
                        props = converter.GetProperties(null, val, browsable).Sort();
                    }
                    else
                    {
                        // A null value leaves props null, so no children are added, but the
                        // Changed subscription below is still made.
                        if (val != null)
                        {
                            props = TypeDescriptor.GetProperties(val, browsable);
                        }
                        
                        propNode.pt.Changed += localPT_Changed;
                    }

                    // Children of a value type need a boxed instance to read from. A missing or
                    // sentinel cached value is re-read from the target, and if that also fails the
                    // type's default instance (all fields zero) is created.
                    if (propNode.pt.PD.PropertyType.IsValueType)
                    {
                        if (val == null || val == PropTarget.NoValue || val == PropTarget.ErrValue)
                        {
                            val = propNode.pt.ReadValue(true);

                            if (val == null || val == PropTarget.NoValue || val == PropTarget.ErrValue)
                            {
                                val = Activator.CreateInstance(propNode.pt.PD.PropertyType);
                            }
                        }
                    }

                    // The shared instance that every child target reads and writes. For a value
                    // type it is a boxed copy, so child edits change only this box, which is why
                    // pt_Changed rebuilds the parent value.
                    instance = val;

                    if (props != null)
                    {
                        foreach (PropertyDescriptor pd in props)
                        {
                            // One descriptor and one instance per child, so each child node edits
                            // exactly one sub-property of the shared instance.
                            PropTarget pt = new PropTarget(new PropertyDescriptor[]{pd}, new Object[]{instance});
                            pt.Changed += pt_Changed;

                            PropertyNode n = new PropertyNode(propNode.propertyEditor, propNode, pt, null);

                            propNode.nodes.Add(n);
                        }
                    }
                }

                /// <summary>
                /// Runs after any child changes. For a value type, every child's current value is
                /// collected by property name and the converter's CreateInstance builds the new
                /// parent value, which is assigned to the parent target. A child reporting NoValue
                /// or ErrValue stops this before anything is written and before the refresh. For a
                /// reference type the child already wrote into the shared object, so only the
                /// display is refreshed.
                /// </summary>
                void pt_Changed(object sender, EventArgs e)
                {
                    if (propNode.pt.PD.PropertyType.IsValueType)
                    {
                        Hashtable ht = new Hashtable();

                        foreach (PropertyNode n in propNode.nodes)
                        {
                            object v = n.GetValue(true);

                            if (v == PropTarget.NoValue || v == PropTarget.ErrValue)
                                return;

                            // Hashtable.Add throws if two children share a property name.
                            ht.Add(n.pt.PD.Name, v);
                        }

                        propNode.pt.SetValue(converter.CreateInstance(ht));
                    }

                    this.Update();
                }


                public bool CanUpDown
                {
                    get { return false; }
                }

                public bool CanReset
                {
                    get { return true; }
                }

                /// <summary>
                /// Returns the cached flag instead of querying the target on each call.
                /// </summary>
                public bool CanResetNow
                {
                    get { return canResetNow; }
                }
            }


            /// <summary>
            /// Edits a Boolean property by painting a check symbol and toggling the value on a left
            /// click; it has no text editing, drag-drop handling or children.
            /// </summary>
            class BooleanEditor : IPropTypeEditor
            {
                PropertyNode propNode;

                /// <summary>
                /// Last value read without forcing; Paint draws only when this is a Boolean, so a
                /// sentinel value paints nothing.
                /// </summary>
                Object paintValue;
                String stringValue;

                bool canResetNow;

                public String GetHint()
				{
					return null;
				}

                public BooleanEditor(PropertyNode propNode)
                {
                    this.propNode = propNode;
                    // Reads the value at construction so the first Paint already has data.
                    UpdateValue();
                }

                public static bool IsSupportedType(Type type)
                {
                    return type == typeof(Boolean);
                }

                public void DoEdit()
                {
                }

                public bool CanEdit
                {
                    get { return false; }
                }

                public void OnDragDrop(DragEventArgs e, bool doDrop)
                {
                }


                public String GetString()
                {
                    return stringValue;
                }

                public void Update()
                {
                    UpdateValue();
                }

                /// <summary>
                /// Refreshes the paint value, display string and reset flag, then invalidates the
                /// whole control.
                /// </summary>
                public void UpdateValue()
                {
                    Object val = paintValue = propNode.pt.ReadValue(false);
                    stringValue = propNode.pt.GetStringValue();

                    canResetNow = propNode.pt.CanResetNow();
                                        
                    propNode.propertyEditor.Invalidate();
                }

                public void Reset()
                {
                    return;
                }

                public void Paint(Graphics g, Rectangle r)
                {
                    if (paintValue is Boolean)
                    {
                        bool o = ((Boolean)paintValue);
						// The symbol is drawn highlighted while this node is the editor's hot
						// node.
						bool hot = propNode.propertyEditor.hotNode == propNode;
						propNode.propertyEditor.PaintBooleanSymbol(g, hot, r, o);
                    }
                }

                public bool OnMouseDown(MouseEventArgs e)
                {
                    if (propNode.propertyEditor.outputsOnly)
                        return false;

                    if (e.Button == MouseButtons.Left)
                    {
						try
						{
							// Reads the target with forcing instead of using the cached paint
							// value, so the toggle starts from the target's current state.
							Object o = propNode.pt.ReadValue(true);

							if (o is Boolean)
							{
								// The write happens only when the fresh read is a Boolean;
								// exceptions from the read or the write are swallowed, and the
								// display keeps its last update.
								propNode.pt.SetValue(!((Boolean)o));
								this.UpdateValue();
							}
						}
						catch {}
                    }

                    // Returns false, so a click never captures the mouse.
                    return false;
                }

                public bool OnMouseUp(MouseEventArgs e)
                {
                    return false;
                }

                public void OnMouseMove(MouseEventArgs e)
                {
                }

                public void OnExpand()
                {
                }

                public bool CanUpDown
                {
                    get { return false; }
                }

                public bool CanReset
                {
                    get { return true; }
                }

                public bool CanResetNow
                {
                    get { return canResetNow; }
                }
            }



            
            /// <summary>
            /// Edits an enum property through a popup of the enum's named values, with an optional
            /// extension entry placed first in its own group.
            /// </summary>
            class EnumEditor : IPropTypeEditor
            {
                /// <summary>
                /// Shared by all instances and built once in the static constructor: text is
                /// left-aligned, centred vertically and trimmed with an ellipsis at a word
                /// boundary.
                /// </summary>
                static StringFormat stringFormat;

                PropertyNode propNode;

                Object paintValue;
                String stringValue;

                bool canResetNow;

                /// <summary>
                /// editRect is the value area shifted by node and pan offsets, typeEditRect is the
                /// node-local button, and typeEditHot says whether the pointer is over that button.
                /// </summary>
                Rectangle editRect;
                Rectangle typeEditRect;
                bool typeEditHot;

                public String GetHint()
                {
                    return null;
                }

                static EnumEditor()
                {
                    stringFormat = new StringFormat();
                    stringFormat.Alignment = StringAlignment.Near;
                    stringFormat.LineAlignment = StringAlignment.Center;
                    stringFormat.Trimming = StringTrimming.EllipsisWord;
                }

                /// <summary>
                /// DoPopup runs its body only while this is false.
                /// </summary>
                bool popupInited;
                public EnumEditor(PropertyNode propNode)
                {
                    this.propNode = propNode;
                    UpdateValue();
                }

                public static bool IsSupportedType(Type type)
                {
                    if (type != null)
                        return type.IsEnum;
                    return false;
                }

                public void DoEdit()
                {
                }

                public bool CanEdit
                {
                    get { return false; }
                }

                /// <summary>
                /// Set by bi_Click while the blocking popup is open; null after Show means no item
                /// was picked.
                /// </summary>
                object enumValue;
                /// <summary>
                /// Builds a popup listing the enum's named constants and shows it at the given
                /// control point. GetFields returns public fields, and the IsStatic test drops the
                /// enum's instance backing field, leaving only the constants. The picked value is
                /// written once the menu closes.
                /// </summary>
                private void DoPopup(int x, int y)
                {
                    if (!popupInited)
                    {
                        Type et = propNode.pt.PD.PropertyType;

                        System.Reflection.FieldInfo[] infos = et.GetFields();

                        Syncfusion.Windows.Forms.Tools.XPMenus.PopupMenu pm = new Syncfusion.Windows.Forms.Tools.XPMenus.PopupMenu();
                        // A synchronous popup makes Show block until the menu closes, so enumValue
                        // can be read right after it.
                        pm.SynchronousPopup = true;

                        Syncfusion.Windows.Forms.Tools.XPMenus.ParentBarItem pb = new Syncfusion.Windows.Forms.Tools.XPMenus.ParentBarItem();
                        pm.ParentBarItem = pb;

                        String extName;
                        // An optional extra value with its own label; when present it is listed
                        // first and checked if it equals the current value.
                        object ext = EnumEx.GetExtension(et, out extName);
                        bool groupNext = false;

                        if (ext != null)
                        {
                            Syncfusion.Windows.Forms.Tools.XPMenus.BarItem bi = new Syncfusion.Windows.Forms.Tools.XPMenus.BarItem(extName);
                            bi.Tag = ext;
                            bi.Checked = ext.Equals(this.paintValue);
                            bi.Click += this.bi_Click;

                            pb.Items.Add(bi);

                            // Makes the first enum item that follows start a new group, separating
                            // it from the extension entry.
                            groupNext = true;
                        }

                        for (int i = 0; i < infos.Length; i++)
                        {
                            if (infos[i].IsStatic)
                            {
                                String name = infos[i].Name;
                                object value = infos[i].GetValue(null);

                                object[] oAttrs = infos[i].GetCustomAttributes(typeof(System.ComponentModel.BrowsableAttribute), false);

                                // Fields marked Browsable(false) are left out of the menu.
                                if (oAttrs != null && oAttrs.Length > 0 && !((System.ComponentModel.BrowsableAttribute)oAttrs[0]).Browsable)
                                    continue;


                                // Check for DisplayName
                                {
                                    // The kernel's DisplayName attribute, when present, replaces
                                    // the field name as the item label.
                                    object[] oDNames = infos[i].GetCustomAttributes(typeof(Zalrafen.Kernel.CModel.DisplayNameAttribute), false);
                                    if (oDNames != null && oDNames.Length > 0)
                                        name = ((Zalrafen.Kernel.CModel.DisplayNameAttribute)oDNames[0]).DisplayName;
                                }

                                Syncfusion.Windows.Forms.Tools.XPMenus.BarItem bi = new Syncfusion.Windows.Forms.Tools.XPMenus.BarItem(name);
                                bi.Tag = value;
                                // Equals on boxed enums holds only for the same enum type and
                                // value, so a sentinel paint value checks no item.
                                bi.Checked = value.Equals(this.paintValue);
                                bi.Click += this.bi_Click;

                                pb.Items.Add(bi);


                                if (groupNext)
                                {
                                    groupNext = false;
                                    pb.BeginGroupAt(bi);
                                }
                            }
                        }

                        // Cleared before showing, so closing the menu without a pick writes
                        // nothing.
                        enumValue = null;
                        pm.Show(propNode.propertyEditor, new Point(x, y));

                        if (enumValue != null)
                        {
                            try
                            {
                                // Write failures are swallowed, and the display refresh is skipped
                                // with them.
                                propNode.pt.SetValue(enumValue);
                                UpdateValue();
                            }
                            catch
                            {
                            }
                        }
                    }
                }

                void bi_Click(object sender, EventArgs e)
                {
                    enumValue = ((Syncfusion.Windows.Forms.Tools.XPMenus.BarItem)sender).Tag;
                }

                /// <summary>
                /// On OK this only refreshes the display; nothing is parsed from the label text.
                /// </summary>
                private void editDone(object sender, LabelEditEventArgs e)
                {
                    try
                    {
                        if (e.Result == System.Windows.Forms.DialogResult.OK)
                        {
                            Update();
                        }
                    }
                    catch (Exception ex)
                    {
                        VLog.Error("PE", "Failed to set Value", ex);
                    }
                }

                /// <summary>
                /// Drops are refused.
                /// </summary>
                public void OnDragDrop(DragEventArgs e, bool doDrop)
                {
                    e.Effect = DragDropEffects.None;
                }

                public String GetString()
                {
                    return stringValue;
                }

                public void Update()
                {
                    UpdateValue();
                }

                /// <summary>
                /// Caches the forced-off read for painting, then the reset flag and display string,
                /// and requests a repaint.
                /// </summary>
                public void UpdateValue()
                {
                    Object val = paintValue = propNode.pt.ReadValue(false);

                    canResetNow = propNode.pt.CanResetNow();

                    stringValue = propNode.pt.GetStringValue();
                    propNode.propertyEditor.Invalidate();
                }

                public void Reset()
                {
                    return;
                }

                /// <summary>
                /// Paints the value text and, when targets are shown, a square button at the right
                /// end of the row. The button is as wide as the row is tall: a 200 by 16 row at X 0
                /// gives a button at X 184 of width 16 and leaves 184 for the text. Without targets
                /// the button rectangle is empty, so OnMouseMove never marks it hot.
                /// </summary>
                public void Paint(Graphics g, Rectangle r)
                {
					bool hot = propNode.propertyEditor.hotNode == propNode;
					Pen p = propNode.propertyEditor.GetForePen(hot, false);
					Brush b = propNode.propertyEditor.GetForeBrush(hot, false);

					// Moving off the node drops the button highlight even if no mouse move reached
					// this editor.
					if (!hot)
						typeEditHot = false;

					if (propNode.propertyEditor.viewTargets)
					{
						typeEditRect = r;
						typeEditRect.Width = r.Height;
						typeEditRect.X = r.Right - typeEditRect.Width;
						r.Width = r.Width - typeEditRect.Width;


						PaintImage(g, typeEditHot ? propNode.propertyEditor.iconsHot : propNode.propertyEditor.iconsNorm, typeEditRect, new Rectangle(55, 0, 11, 11));
					}
					else
					{
						typeEditRect = Rectangle.Empty;
					}


					Rectangle oR = r;

					// The value area in panned control coordinates; its width is what OnMouseMove
					// uses to map the pointer onto the button.
					editRect = oR;
					editRect.Offset(propNode.absRect.Location);
					editRect.Offset(propNode.propertyEditor.PanPosition);

					// Paint the actual value
					if (stringValue != null)
					{
						// The clip is saved and restored around the draw, so trimmed text cannot
						// spill into the button or neighbouring rows.
						System.Drawing.Region old = g.Clip;
						g.SetClip(oR);

						g.DrawString(stringValue, propNode.propertyEditor.Font, b, oR, stringFormat);

						g.Clip = old;
					}
                }

                /// <summary>
                /// A single left click anywhere on the value row opens the popup, not only a click
                /// on the button.
                /// </summary>
                public bool OnMouseDown(MouseEventArgs e)
                {
                    if (propNode.propertyEditor.outputsOnly)
                        return false;

                    if (e.Button == MouseButtons.Left)
                    {
                        if (e.Clicks == 1)
                        {
                            typeEditHot = false;

                            // The popup is anchored at the button's bottom-right corner, shifted
                            // by the node's absolute position and the pan offset.
                            DoPopup(typeEditRect.Right + propNode.absRect.X + propNode.propertyEditor.PanPosition.X, typeEditRect.Bottom + propNode.absRect.Y + propNode.propertyEditor.PanPosition.Y);
							// Runs after the blocking popup returns, clearing the row highlight.
							propNode.propertyEditor.hotNode = null;
                        }
                    }

                    return false;
                }

                public bool OnMouseUp(MouseEventArgs e)
                {
                    return false;
                }

                public void OnMouseMove(MouseEventArgs e)
                {
                    // Same pointer-to-button mapping as in the converter editor.
                    Point hp = new Point(e.X + typeEditRect.X - editRect.Width, e.Y);

                    bool hot = typeEditRect.Contains(hp);

                    if (hot != typeEditHot)
                    {
                        typeEditHot = hot;
                        propNode.propertyEditor.Invalidate();
                    }
                }

                public void OnExpand()
                {
                }

				public bool CanUpDown
				{
					get { return false; }
				}

				public bool CanReset
				{
					get { return true; }
				}

                public bool CanResetNow
                {
                    get { return canResetNow; }
                }
            }



            /// <summary>
            /// Edits a String property whose allowed values come from an IStringEnum component,
            /// choosing from a popup that lists those names.
            /// </summary>
            class StringEnumEditor : IPropTypeEditor
            {
                static StringFormat stringFormat;

                PropertyNode propNode;

                Object paintValue;
                String stringValue;

                bool canResetNow;
                Rectangle editRect;
                Rectangle typeEditRect;
                bool typeEditHot;

                public String GetHint()
                {
                    return null;
                }

                static StringEnumEditor()
                {
                    stringFormat = new StringFormat();
                    stringFormat.Alignment = StringAlignment.Near;
                    stringFormat.LineAlignment = StringAlignment.Center;
                    stringFormat.Trimming = StringTrimming.EllipsisWord;
                }

                public StringEnumEditor(PropertyNode propNode)
                {
                    this.propNode = propNode;
                    UpdateValue();
                }

                /// <summary>
                /// Accepts every String property type.
                /// </summary>
                public static bool IsSupportedType(Type type)
                {
                    return type == typeof(String);
                }

                public void DoEdit()
                {
                }

                public bool CanEdit
                {
                    get { return false; }
                }


                string enumValue;
                /// <summary>
                /// Finds the component and property name that supply the choices. For an exposure
                /// descriptor these are the real component and real property; otherwise they are
                /// the first target instance and the descriptor's name. If the component is not an
                /// IStringEnum, no menu is shown.
                /// </summary>
                private void DoPopup(int x, int y)
                {
                    IStringEnum obj = null;
                    String prop = null;

                    if (propNode.pt.VPD is VExposurePropertyDescriptor)
                    {
                        obj = ((VExposurePropertyDescriptor)propNode.pt.VPD).RealComponent as IStringEnum;
                        prop = ((VExposurePropertyDescriptor)propNode.pt.VPD).RealProperty.PropertyDescriptor.Name;
                    }
                    else
                    {
                        // Only the first instance is asked for names, even when several objects
                        // are selected.
                        obj = propNode.pt.Instances[0] as IStringEnum;
                        prop = propNode.pt.PD.Name;
                    }

                    if (obj == null || prop == null)
                        return;

                    String[] names = obj.GetNames(prop);

                    // A null list is treated as empty, so an empty menu is still shown.
                    if (names == null)
                        names = new String[0];

                    Syncfusion.Windows.Forms.Tools.XPMenus.PopupMenu pm = new Syncfusion.Windows.Forms.Tools.XPMenus.PopupMenu();
                    pm.SynchronousPopup = true;

                    Syncfusion.Windows.Forms.Tools.XPMenus.ParentBarItem pb = new Syncfusion.Windows.Forms.Tools.XPMenus.ParentBarItem();
                    pm.ParentBarItem = pb;

                    for (int i = 0; i < names.Length; i++)
                    {
                        Syncfusion.Windows.Forms.Tools.XPMenus.BarItem bi = new Syncfusion.Windows.Forms.Tools.XPMenus.BarItem(names[i]);
                        bi.Tag = names[i];
                        // String.Equals(object) is true only when the cached value is a string
                        // with the same characters, so at most the matching names are checked.
                        bi.Checked = names[i].Equals(this.paintValue);
                        bi.Click += this.bi_Click;

                        pb.Items.Add(bi);
                    }

                    // Cleared before the blocking Show, so closing without a pick writes nothing.
                    enumValue = null;
                    pm.Show(propNode.propertyEditor, new System.Drawing.Point(x, y));

                    if (enumValue != null)
                    {
                        try
                        {
                            propNode.pt.SetValue(enumValue);
                            UpdateValue();
                        }
                        catch { }
                    }
                }

                void bi_Click(object sender, EventArgs e)
                {
                    // Tags are always set from names, so the cast back to string holds.
                    enumValue = (string)((Syncfusion.Windows.Forms.Tools.XPMenus.BarItem)sender).Tag;
                }

                private void editDone(object sender, LabelEditEventArgs e)
                {
                    try
                    {
                        if (e.Result == System.Windows.Forms.DialogResult.OK)
                        {
                            Update();
                        }
                    }
                    catch (Exception ex)
                    {
                        VLog.Error("PE", "Failed to set Value", ex);
                    }
                }

                public void OnDragDrop(DragEventArgs e, bool doDrop)
                {
                    e.Effect = DragDropEffects.None;
                }

                public String GetString()
                {
                    return stringValue;
                }

                public void Update()
                {
                    UpdateValue();
                }

                public void UpdateValue()
                {
                    Object val = paintValue = propNode.pt.ReadValue(false);

                    canResetNow = propNode.pt.CanResetNow();

                    stringValue = propNode.pt.GetStringValue();
                    propNode.propertyEditor.Invalidate();
                }

                public void Reset()
                {
                    return;
                }

                public void Paint(Graphics g, Rectangle r)
                {
					bool hot = propNode.propertyEditor.hotNode == propNode;
					Pen p = propNode.propertyEditor.GetForePen(hot, false);
					Brush b = propNode.propertyEditor.GetForeBrush(hot, false);

					if (!hot)
						typeEditHot = false;
                    
					// Unlike the enum editor, the button is reserved on every paint, whether or
					// not targets are shown.
					typeEditRect = r;
					typeEditRect.Width = r.Height;
					typeEditRect.X = r.Right - typeEditRect.Width;
					r.Width = r.Width - typeEditRect.Width;


					PaintImage(g, typeEditHot ? propNode.propertyEditor.iconsHot : propNode.propertyEditor.iconsNorm, typeEditRect, new Rectangle(55, 0, 11, 11));


					Rectangle oR = r;


					// The value area in panned control coordinates, used by OnMouseMove for hit
					// testing.
					editRect = oR;
					editRect.Offset(propNode.absRect.Location);
					editRect.Offset(propNode.propertyEditor.PanPosition);

					// Paint the actual value
					if (stringValue != null)
					{
						// Clip saved and restored so the trimmed text stays inside the value area.
						System.Drawing.Region old = g.Clip;
						g.SetClip(oR);

						g.DrawString(stringValue, propNode.propertyEditor.Font, b, oR, stringFormat);

						g.Clip = old;
					}
                }

                /// <summary>
                /// Any single left click on the row opens the choices popup at the button's
                /// bottom-right corner, then clears the hot node.
                /// </summary>
                public bool OnMouseDown(MouseEventArgs e)
                {
                    if (propNode.propertyEditor.outputsOnly)
                        return false;

                    if (e.Button == MouseButtons.Left)
                    {
                        if (e.Clicks == 1)
                        {
                            typeEditHot = false;

                            DoPopup(typeEditRect.Right + propNode.absRect.X + propNode.propertyEditor.PanPosition.X, typeEditRect.Bottom + propNode.absRect.Y + propNode.propertyEditor.PanPosition.Y);
							propNode.propertyEditor.hotNode = null;
                        }
                    }

                    return false;
                }

                public bool OnMouseUp(MouseEventArgs e)
                {
                    return false;
                }
                
                public void OnMouseMove(MouseEventArgs e)
                {
                    // Same pointer-to-button mapping as the other editors.
                    Point hp = new Point(e.X + typeEditRect.X - editRect.Width, e.Y);

                    bool hot = typeEditRect.Contains(hp);

                    if (hot != typeEditHot)
                    {
                        typeEditHot = hot;
                        propNode.propertyEditor.Invalidate();
                    }
                }

                public void OnExpand()
                {
                }

				public bool CanUpDown
				{
					get { return false; }
				}

				public bool CanReset
				{
					get { return true; }
				}

                public bool CanResetNow
                {
                    get { return canResetNow; }
                }
            }


            partial class ProfileEditor : IPropTypeEditor
            {
                static StringFormat stringFormat;

                /// <summary>
                /// Hardware set type taken from the target's profile attribute at construction; it
                /// selects which table of the active profile the integer value indexes.
                /// </summary>
                HardwareSetType hwType;

                PropertyNode propNode;

                Object paintValue;
                String stringValue;

                bool canResetNow;
                Rectangle editRect;
                Rectangle typeEditRect;
                bool typeEditHot;

                public String GetHint()
                {
                    return null;
                }

                static ProfileEditor()
                {
                    stringFormat = new StringFormat();
                    stringFormat.Alignment = StringAlignment.Near;
                    stringFormat.LineAlignment = StringAlignment.Center;
                    stringFormat.Trimming = StringTrimming.EllipsisWord;
                }

                bool popupInited;
                /// <summary>
                /// Dereferences the target's ProfileAttribute, so the target must carry one.
                /// </summary>
                public ProfileEditor(PropertyNode propNode)
                {
                    this.propNode = propNode;
                    this.hwType = propNode.pt.ProfileAttribute.Type;
                    UpdateValue();
                }

                public static bool IsSupportedType(Type type)
                {
                    // Accepts any enum type.
                    return type.IsEnum;
                }

                public void DoEdit()
                {
                }

                public bool CanEdit
                {
                    get { return false; }
                }

                object popupValue;

                public void OnDragDrop(DragEventArgs e, bool doDrop)
                {
                    e.Effect = DragDropEffects.None;
                }

                public String GetString()
                {
                    return stringValue;
                }

                public void Update()
                {
                    UpdateValue();
                }

                public void UpdateValue()
                {
                    Object val = paintValue = propNode.pt.ReadValue(false);

                    canResetNow = propNode.pt.CanResetNow();

                    if (paintValue is Int32 && Zalrafen.Kernel.Sys.ActiveProfile.Profile != null)
                    {
                        object entry = null;
                        try
                        {
                            entry = Zalrafen.Kernel.Sys.ActiveProfile.Profile[hwType][(int)paintValue];
                        }
                        catch
                        {
                        }

                        this.stringValue = (entry == null ? "<none>" : entry.ToString());
                    }
                    else
                    {
                        stringValue = "";
                    }
                    propNode.propertyEditor.Invalidate();
                }

                public void Reset()
                {
                    return;
                }

                /// <summary>
                /// Same layout as the string choice editor: a square button is reserved at the
                /// right of the row on every paint, and the entry text is drawn clipped to the
                /// rest.
                /// </summary>
                public void Paint(Graphics g, Rectangle r)
                {
					bool hot = propNode.propertyEditor.hotNode == propNode;
					Pen p = propNode.propertyEditor.GetForePen(hot, false);
					Brush b = propNode.propertyEditor.GetForeBrush(hot, false);

					if (!hot)
						typeEditHot = false;

					typeEditRect = r;
					typeEditRect.Width = r.Height;
					typeEditRect.X = r.Right - typeEditRect.Width;
					r.Width = r.Width - typeEditRect.Width;


					PaintImage(g, typeEditHot ? propNode.propertyEditor.iconsHot : propNode.propertyEditor.iconsNorm, typeEditRect, new Rectangle(55, 0, 11, 11));


					Rectangle oR = r;


					// Panned value area, kept for button hit testing.
					editRect = oR;
					editRect.Offset(propNode.absRect.Location);
					editRect.Offset(propNode.propertyEditor.PanPosition);

					// Paint the actual value
					if (stringValue != null)
					{
						System.Drawing.Region old = g.Clip;
						g.SetClip(oR);

						g.DrawString(stringValue, propNode.propertyEditor.Font, b, oR, stringFormat);

						g.Clip = old;
					}
                }

                /// <summary>
                /// A single left click on the row opens the popup at the button's bottom-right
                /// corner in panned coordinates, then clears the hot node so the row is no longer
                /// highlighted.
                /// </summary>
                public bool OnMouseDown(MouseEventArgs e)
                {
                    if (propNode.propertyEditor.outputsOnly)
                        return false;

                    if (e.Button == MouseButtons.Left)
                    {
                        if (e.Clicks == 1)
                        {
                            typeEditHot = false;

                            DoPopup(typeEditRect.Right + propNode.absRect.X + propNode.propertyEditor.PanPosition.X, typeEditRect.Bottom + propNode.absRect.Y + propNode.propertyEditor.PanPosition.Y);
							propNode.propertyEditor.hotNode = null;
                        }
                    }

                    return false;
                }
            }

            #endregion
        }
    }
}
