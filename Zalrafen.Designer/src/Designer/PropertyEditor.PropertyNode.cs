/*
 * Represents one property of the selected objects as a tree row in the property editor. The
 * constructor picks a value editor by property type and decides whether the row can expand. Paint
 * computes the row's hit rectangles: expose box, label, edit area, up/down buttons and reset. It
 * draws them, then paints the children below while advancing both pos and the graphics transform.
 * GetTag turns mouse coordinates into tag strings using the rectangles from the last Paint, so
 * Paint must have run first. The mouse handlers compare propertyEditor.hotTag with those tags to
 * start resets, repeating up/down steps, column-width drags, expose/externalize actions, favorite
 * toggles or drag-drop. Anything else is forwarded to the value editor with coordinates relative
 * to the inner edit rectangle.
 */
using System;
using System.CodeDom;
using System.ComponentModel;
using System.Drawing;
using System.Drawing.Design;
using System.Runtime.InteropServices;
using System.Windows.Forms;
using Zalrafen.Kernel;
using Zalrafen.Kernel.Gfx;
using Zalrafen.Designer.Shared;
using Zalrafen.Kernel.CModel;
using Attrib = System.ComponentModel.ReadOnlyAttribute;

namespace Zalrafen.Designer
{
	partial class PropertyEditor
	{


		private partial class PropertyNode : TreeNode, IContextSender
		{
			#region TAG STRING STATICS

			/// <summary>
			/// These tags name the hit regions returned by GetTag. The handlers compare them with
			/// == against hotTag, which for strings compares content.
			/// </summary>
			public static string TagExposed = "PropertyEditor.Property.Expose";
			private static string TagWidth   = "PropertyEditor.Property.Width";
			private static string TagWidth2  = "PropertyEditor.Property.Width2";
			private static string TagLabel   = "*";
			private static string TagFavored = "F";
			private static string TagEdit    = "PropertyEditor.Property.Edit";
			private static string TagUp      = "PropertyEditor.Property.Up";
			private static string TagDown    = "PropertyEditor.Property.Down";
			private static string TagReset   = "PropertyEditor.Property.Reset";

			#endregion

			
			#region VERB IMPLEMENTATIONS

			/// <summary>
			/// Each verb forwards to the property target, then invalidates the editor so the
			/// changed expose or extern state is repainted.
			/// </summary>
			public override void Expose(bool exposeDialog, bool allowInterfacePopup)
			{
				pt.Expose(exposeDialog, this, propertyEditor, allowInterfacePopup);
				propertyEditor.Invalidate();
			}

			public override void EditInterface()
			{
				pt.EditTemplate();
				propertyEditor.Invalidate();
			}

			public override void Extern(bool externDialog)
			{
				pt.Extern(externDialog);
				propertyEditor.Invalidate();
			}

			#endregion


			public override void OnDragDrop(DragEventArgs e, bool doDrop)
			{
				editor.OnDragDrop(e, doDrop);
			}

			/// <summary>
			/// Walks the parent's nodes from sender in the tab direction. It skips nulls,
			/// non-property nodes and nodes whose editor cannot edit, then starts editing on the
			/// first match.
			/// </summary>
			public void EditTabbed(TreeNode sender, Tabbed tabbed)
			{
				TreeNode node = sender;
				if (node == null || tabbed == Tabbed.None) return;
				do
				{
					if (tabbed == Tabbed.Next) node = parent.Nodes.GetNext(node, true);
					else
						if (tabbed == Tabbed.Prev) node = parent.Nodes.GetPrev(node, true);
					// Reaching the sender again ends the search without editing anything.
					if (node == sender) return;
				}
				while (node == null || !(node is PropertyNode) || !((PropertyNode)node).editor.CanEdit);
				((PropertyNode)node).editor.DoEdit();
			}

			/// <summary>
			/// Editor choice is ordered: profile property, then a string enum with exactly one
			/// instance, numeric, color, boolean, enum (only without a UI type editor), and a
			/// type-converter editor as the fallback.
			/// </summary>
			public PropertyNode(PropertyEditor propertyEditor, TreeNode parent, PropTarget pt, VProperty markAsSource) : base(propertyEditor, parent)
			{
				this.pt = pt;

				Type type = this.pt.PD.PropertyType;

				// markAsSource is true only when this node's property is the given VProperty. In
				// that case Paint draws the connector as a filled box.
				this.markAsSource = (markAsSource != null && pt.VPD != null && pt.VPD.VProperty == markAsSource);

				// Exposing needs a bindable property whose owner has a parent. Properties of an
				// owner without a parent get no expose box.
				exposable = (pt.VPD != null && pt.VPD.Bindable.Support != VBindableSupport.NotBindable && this.pt.VPD.VProperty.Owner.Parent != null);

				#region Select Editor

				if (pt.IsProfileProp)
					editor = (new ProfileEditor(this));
				else
				if (pt.PD.PropertyType == typeof(string) && pt.IsStringEnumProp && pt.Instances.Length == 1)
					editor = (new StringEnumEditor(this));
				else if (NumericEditor.IsSupportedType(type))
					editor = (new NumericEditor(this));
				else if (ColorEditor.IsSupportedType(type))
				{
					editor = (new ColorEditor(this));
					expandable = true;
					collapsed = true;
				}
				else if (BooleanEditor.IsSupportedType(type))
					editor = (new BooleanEditor(this));
				else if (!pt.HaveUITypeEditor() && EnumEditor.IsSupportedType(type))
					editor = (new EnumEditor(this));
				else
					editor = (new TypeConverterEditor(this));

				// Non-animation bindings inside the same container make the row expandable,
				// starting collapsed.
				if (pt.IsBound && !pt.IsBoundAnimation && pt.IsBoundSameContainer)
				{
					expandable = true;
					collapsed = true;

					if (pt.VPD.VProperty.Binding.DesignExpanded)
					{
						// With several instances tInst is null, the ancestor check is skipped and
						// the row always expands.
						var tInst = (pt.Instances.Length == 1) ? pt.Instances[0] : null;

						bool expand = true;
						if (tInst != null)
							for (var tFnd = parent; tFnd != null; tFnd = tFnd.Parent)
							{
								var tNode = tFnd as PropertyNode;
								// Ancestors that are not property nodes are skipped, but the walk
								// keeps going upward.
								if (tNode == null) continue;

								// If an ancestor row already shows this instance, the row stays
								// collapsed and is marked as a further appearance, so the same
								// instance is not expanded again below itself.
								if (Array.IndexOf(tNode.pt.Instances, tInst) >= 0)
								{
									expand = false;
									isFurtherAppearance = true;
									break;
								}
							}

						if (expand) Collapsed = false;
					}
				}
				else if (pt.Expandable && pt.CanConvertFromString && pt.CanConvertToString)
				{
					expandable = true;
					collapsed = true;
				}
				#endregion

				// Strips the category prefix from the shown name. For example, name "TextColor"
				// with category "Text" shows "Color". A name equal to its category stays whole
				// because of the length check.
				displayName = PropTarget.PD.Name;
				string category = PropTarget.PD.Category;
				if (category != null && displayName.StartsWith(category) && displayName.Length > category.Length)
					displayName = displayName.Substring(category.Length);

				// Unbound string and texture-shading properties also register with the editor's
				// separate text and shader editors.
				if (!pt.IsBound && type == typeof(string))
					propertyEditor.SetTextEditor(this.pt, false);

				if (!pt.IsBound && type == typeof(VTextureShading))
					propertyEditor.SetTextureShaderEditor(this.pt);

			}
			/// <summary>
			/// Hint text depends on the hit tag. Label and favored get the name, type, description
			/// and binding or drag advice. The expose box gets its expose/extern state. The edit
			/// area gets the editor's hint or its value string. Other tags get null.
			/// </summary>
			public override string GetHint(string tag)
			{
				string res;

				if (tag == TagLabel || tag == TagFavored)
				{
					string s1 = pt.PD.Description;
					// A non-empty description goes on its own line, for example "Width
					// (Int32)\nSets the width".
					if (s1.Length > 0) s1 = "\n" + s1;
					res = string.Format("{0} ({1}){2}", pt.PD.Name, pt.PD.PropertyType.Name, s1);
					if (pt.IsBound)
						res += "\n" + pt.VPD.VProperty.Binding;
					else if (propertyEditor.viewTargets && pt.VPD != null && pt.VPD.VProperty.Owner.Parent != null)
						res += "\nDrag&Drop this property to another Node to bind it";
					if (pt.VPD != null && pt.VPD.VProperty.Owner.Parent == null)
						res += "\nExposed property of the scene, double click to create an interface on the current port";
				}
				else if (tag == TagExposed)
				{
					if (pt.VPD != null)
					{
						if (pt.VPD.VProperty.Exposing != null)
							res = String.Format("{0}{1}", pt.VPD.VProperty.Exposing.PropertyDescriptor, "\nRight Click to un-expose");
						else if (pt.VPD.VProperty.External != null)
							res = String.Format("{0}{1}", pt.VPD.VProperty.External, "\nRight Click to un-externalize");
						else if (Exposable)
							res = "Click to Expose Property to higher Container Level or\nCtrl-Click to Externalize it for external Control\nDouble Click to edit options";
						else
							res = null;
					}
					else
						res = null;
				}
				else if (tag == TagEdit)
				{
					// The editor's own hint wins. Otherwise the plain value string is shown, which
					// may be null.
					string s = editor.GetHint();
					if (s != null) return s;
					return editor.GetString();
				}
				else
					return null;

				return res;
			}

			#region DUMP

			public override void Dump(string indent)
			{
			}
			#endregion

			/// <summary>
			/// Collapsed rows get an extra line along the bottom and right edges, shifted 2 pixels.
			/// For r = (0,0,100,20) it draws (2,22)-(102,22) and (102,2)-(102,22). The loop body
			/// runs once.
			/// </summary>
			private void DrawRectangle(Graphics g, Pen p, Rectangle r)
			{
				g.DrawRectangle(p, r);
				if (collapsed)
				{
					int left   = r.Left + 1;
					int right  = r.Right + 1;
					int top    = r.Top + 1;
					int bottom = r.Bottom + 1;
					for (int i = 0; i < 1; i++)
					{
						left++; right++; top++; bottom++;
						g.DrawLine(p, left, bottom, right, bottom);
						g.DrawLine(p, right, top, right, bottom);
					}
				}
			}

			/// <summary>
			/// Without a VPD there is no dynamic tag, and the custom description is empty.
			/// </summary>
			public override string GetHintTag(out string customDescription)
			{
				if (pt.VPD != null)
					return pt.VPD.GetDynamicHintTag(out customDescription);
				else
				{
					customDescription = "";
					return null;
				}
			}

			/// <summary>
			/// Tests the last painted rectangles in priority order. The 3-pixel width handles come
			/// before the label and edit areas they overlap. Any exception yields null.
			/// </summary>
			public override string GetTag(int x, int y)
			{
				try
				{
					if (pt.VPD != null && pt.VPD.VProperty.Owner.Parent != null && rPB.Contains(x, y))
						return TagExposed;
					if (rWidth.Contains(x, y))
						return TagWidth;
					if (rWidth2.Contains(x, y))
						return TagWidth2;
					if (rLabel.Contains(x, y))
					{
						// The first 6 pixels of the label are the favored marker strip that Paint
						// draws.
						if (x - rLabel.X < 6) return TagFavored;
						return TagLabel;
					}
					if (rEdit.Contains(x, y))
						return TagEdit;
					if (rUp.Contains(x, y))
						return TagUp;
					if (rDown.Contains(x, y))
						return TagDown;
					if (rReset.Contains(x, y))
						return TagReset;
					return null;
				}
				catch (Exception) { return null; }
			}

			public object GetValue(bool firstOnly)
			{
				return pt.ReadValue(firstOnly);
			}

			public void Update()
			{
				editor.Update();
			}

			public override void Paint(int height, PaintEventArgs e, ref Point pos, ref int max, bool justMeasure)
			{
				int ofs = 0;
				// Interface members are shifted down one pixel and get a surrounding box. ofs
				// carries that pixel into the row advance.
				var vStatus = PropTarget.SingleProperty == null ? VInterfaceMemberStatus.None : PropTarget.SingleProperty.InterfaceMemberStatus;

				if (vStatus != VInterfaceMemberStatus.None)
				{
					e.Graphics.TranslateTransform(0, 1);
					pos.Y++;
					ofs = 1;
				}

				// Rectangles are laid out left to right in row-local coordinates, with label and
				// edit widths taken from the editor's column widths.
				rPB      = new Rectangle(0, 0, EXPOSED_WIDTH, height);
				rLabel   = new Rectangle(rPB.Right, 0, propertyEditor.labelWidth, height);
				rEdit    = new Rectangle(rLabel.Right, 0, propertyEditor.editWidth, height);
				// Handles are 3 pixels wide around the edit area's edges. An edit area at x=120
				// with width 100 gives handles at 119..121 and 219..221.
				rWidth   = new Rectangle(rEdit.Left - 1, rEdit.Top, 3, rEdit.Height);
				rWidth2  = new Rectangle(rEdit.Right - 1, rEdit.Top, 3, rEdit.Height);

				// The up/down column starts 2 pixels right of the edit area.
				Rectangle updown = new Rectangle(rEdit.Right + 2, 0, UPDOWN_WIDTH, height);
				rUp = updown;
				// Up takes the top half and down the same height below it. For height 17 both are
				// 8 pixels high, starting at y=0 and y=8.
				rUp.Height /= 2;
				rDown = updown;
				rDown.Y += rUp.Height;
				rDown.Height = rUp.Height;
				rReset = new Rectangle(updown.Right, 0, RESET_WIDTH, height);

				#region Calculate absolute rectangle
				absRect = new Rectangle(0, 0,
					rPB.Width + rLabel.Width + rEdit.Width + updown.Width + rReset.Width,
					height);
				// absRect is offset by pos to give absolute coordinates. max keeps the largest
				// right edge seen across painted rows.
				absRect.Offset(pos);
				if (absRect.Right > max) max = absRect.Right;
				#endregion

				var bHot     = (propertyEditor.hotNode == this);
				Pen pBorder  = propertyEditor.GetForePen(bHot, false);
				Brush fBorder = propertyEditor.GetForeBrush(bHot, false);

				Brush bmsgBack = propertyEditor.GetSelBrushTr(false);

				// In measure-only mode the layout, absRect, max and pos still advance, but nothing
				// is drawn.
				if (!justMeasure)
				{
					Graphics g = e.Graphics;

					// pre box
					if (!propertyEditor.favoredOnly && pt.VPD != null)
					{
						g.DrawLine(pBorder, rLabel.Left + 5, rLabel.Top, rLabel.Left + 5, rLabel.Bottom);
						if (pt.VPD.VProperty.Favored)
							g.FillRectangle(fBorder, rLabel.Left + 2, rLabel.Top + 2, 2, rLabel.Height - 3);
					}
					// ypb is the vertical center used for the horizontal connector to the tree
					// line.
					int ypb = rPB.Top + rPB.Height / 2;
					if (exposable)
					{
						PaintExposed(g, rPB, pt.ExposedState, bHot && TagExposed == propertyEditor.hotTag);
						// Connector stubs are skipped when the parent sits directly under the root
						// node.
						if (!(parent.Parent is RootNode))
						{
							int x1 = rPB.Left - 6;
							int x2 = rPB.Left;
							if (markAsSource)
							{
								g.FillRectangle(bmsgBack, x1, ypb - 1, x2 - x1 + 1, 4);
								g.DrawRectangle(pBorder, x1, ypb - 2, x2 - x1 + 1, 5);
							}
							else
								g.DrawLine(pBorder, x1, ypb, x2, ypb);
						}
					}
					else if (!(parent.Parent is RootNode))
						g.DrawLine(pBorder, rPB.Left - 6, ypb, rPB.Right, ypb);

					// bar
					if (!propertyEditor.outputsOnly && PropTarget.IsBound)
					{
						// Animation bindings fill the label green; other bindings use the
						// translucent selection brush.
						if (PropTarget.IsBoundAnimation)
							g.FillRectangle(new SolidBrush(Color.FromArgb(74, 205, 64)), rLabel);
						else
							g.FillRectangle(bmsgBack, rLabel);
					}

					// label
					DrawRectangle(g, pBorder, rLabel);
					Rectangle rStr = rLabel;
					rStr.X += 4;
					rStr.Width -= 4;
					g.DrawString(displayName, propertyEditor.Font, fBorder,
						rStr, labelFormat);

					// edit
					DrawRectangle(g, pBorder, rEdit);

					if (vStatus != VInterfaceMemberStatus.None)
					{
						Rectangle box= Rectangle.Union(rLabel, rEdit);
						box.Inflate(1,1);
						g.DrawRectangle(pBorder, box);
					}

					// rrEdit is the edit area inset by one pixel inside its border. Mouse events
					// are translated into this rectangle before reaching the value editor.
					rrEdit = rEdit;
					rrEdit.Inflate(-1, -1);
					editor.Paint(g, rrEdit);
					if (propertyEditor.textEditPT == pt)
						g.FillRectangle(propertyEditor.GetSelBrushTr(false), rEdit);


					if (propertyEditor.viewTargets && editor.CanUpDown)
					{
						// Icons are 11x11 cells from an icon strip: reset at x=0, up at x=11, down
						// at x=22.
						PaintImage(g, (bHot && TagUp == propertyEditor.hotTag) ? propertyEditor.iconsHot : propertyEditor.iconsNorm, updown, new Rectangle(11, 0, 11, 11));
						PaintImage(g, (bHot && TagDown == propertyEditor.hotTag) ? propertyEditor.iconsHot : propertyEditor.iconsNorm, updown, new Rectangle(22, 0, 11, 11));
					}
					if (propertyEditor.viewTargets && !inhibitReset && editor.CanReset)
					{
						// The reset icon is drawn from the disabled set when there is nothing to
						// reset right now.
						if (editor.CanResetNow)
							PaintImage(g, (bHot && TagReset == propertyEditor.hotTag) ? propertyEditor.iconsHot : propertyEditor.iconsNorm, rReset, new Rectangle(0, 0, 11, 11));
						else
							PaintImage(g, propertyEditor.iconsOff, rReset, new Rectangle(0, 0, 11, 11));
					}

					if (vStatus == VInterfaceMemberStatus.Disabled)
					{
						// Disabled interface members are dimmed by a half-transparent
						// background-colored overlay.
						g.FillRectangle(new SolidBrush(Color.FromArgb(128, propertyEditor.BackColor)), 0, -1, absRect.Width, height + 3);
					}
				}

				// The row advance is height + 2, plus 3 when expanded, plus ofs. For example,
				// height 18 on an expanded interface member gives 24. Both the transform and pos
				// move, so children and later siblings paint below.
				int offset = height + 2 + (collapsed ? 0 : 3) + ofs;

				e.Graphics.TranslateTransform(0, offset);
				pos.Y += offset;

				// If no child advances pos, childStartY equals lastY and no vertical indent line
				// is drawn.
				int childStartY = pos.Y;
				int lastY = childStartY;

				// children
				int lastH = 0;
				if (!collapsed && nodes != null)
				{
					// The child indent moves both the transform and pos; both are undone after the
					// loop.
					e.Graphics.TranslateTransform(TREE_INDENT, 0);
					pos.X += TREE_INDENT;

					foreach (TreeNode node in nodes)
					{
						node.Paint(height, e, ref pos, ref max, justMeasure);
						lastY = pos.Y;
						lastH = node.AbsRect.Height / 2;
					}
					// Undoes the child indent on pos and the transform, so later siblings start at
					// the same x as this row.
					pos.X -= TREE_INDENT;
					e.Graphics.TranslateTransform(-TREE_INDENT, 0);
				}

				#region Expander Line
				if (!justMeasure)
				{
					if (childStartY != lastY)
					{
						// The vertical line's coordinates are relative to the transform, which now
						// sits below the last child.
						var l = 18;

						// child indent V line
						e.Graphics.DrawLine(propertyEditor.GetForePen(false, false),
							l, -offset + lastH, l, -(lastY - childStartY + offset - height));

					}
				}
				#endregion
			}

			/// <summary>
			/// Left-only actions (reset, up/down, width handles, expose box) are checked first,
			/// then label, favored and expose for left or right. Anything else reaches the value
			/// editor only when the hot tag is the edit area.
			/// </summary>
			public override bool OnMouseDown(MouseEventArgs e)
			{
				if (e.Button == MouseButtons.Left)
				{
					string tag = propertyEditor.hotTag;
					// Resets the value, refreshes the editor's cached state and repaints.
					if (!inhibitReset && editor.CanResetNow && TagReset == tag)
					{
						// reset
						pt.Reset();
						editor.Update();
						propertyEditor.Invalidate();
						return false;
					}
					if (editor.CanUpDown && (TagUp == tag || TagDown == tag))
					{
						// enable up/down
						upDownActive = true;
						// A non-null upDownOldValue is what lets OnUpDownTimer step; mouse up
						// clears it.
						upDownOldValue = GetValue(true);
						// upDownCount starts at +1 for up or -1 for down, and upDownDirection
						// keeps that sign for later ticks.
						upDownCount = TagUp == tag ? 1 : -1;
						upDownDirection = upDownCount;
						// The repeat interval starts at UPDOWN_START_FACTOR ticks and halves every
						// UPDOWN_SPEED_DOUBLE ticks, so holding the button accelerates.
						upDownFactor = UPDOWN_START_FACTOR;
						upDownFactorCount = upDownFactor;
						upDownSpeedDouble = UPDOWN_SPEED_DOUBLE;
						// Start values are captured once. Every step moves each instance from its
						// start value by the accumulated count. The first step is applied here
						// right away, scaled by the modifier multiplier.
						startValues = pt.ReadValues();

						object dummy;
						for (int i = 0; i < startValues.Length; i++)
							pt.MoveIndexed(i, startValues[i], DxMouseState.GetModifier() * upDownCount, out dummy);
						
						editor.Update();
						propertyEditor.StartUpDownTimer();
						return true;
					}
					if (tag == TagWidth)
					{
						// start width drag
						dragWidth = true;
						dragWidth2 = false;
						// Records the mouse position and current column width; OnMouseMove adds
						// the horizontal delta to that width.
						dragWidthStartPos = new Point(e.X, e.Y);
						dragWidthStart = propertyEditor.labelWidth;
						Cursor.Current = Cursors.VSplit;
						return true;
					}
					if (tag == TagWidth2)
					{
						// start width drag
						dragWidth = true;
						dragWidth2 = true;
						dragWidthStartPos = new Point(e.X, e.Y);
						dragWidthStart = propertyEditor.editWidth;
						Cursor.Current = Cursors.VSplit;
						return true;
					}
					else if (tag == TagExposed)
					{
						// Only the click count is stored here; the action is decided on mouse up
						// over the same node.
						mayExpose = e.Clicks;
						mayExposeNode = propertyEditor.hotNode;
						return true;
					}
				}
				if (e.Button== MouseButtons.Left || e.Button == MouseButtons.Right)
				{
					string tag = propertyEditor.hotTag;
					if (tag == TagLabel || tag == TagFavored)
					{
						if (e.Clicks == 2 && e.Button == MouseButtons.Left)
						{
							if (tag == TagFavored)
							{
								if (propertyEditor.favoredOnly || pt.VPDS == null || pt.VPDS.Length == 0 || pt.VPDS[0] == null)
									return false;

								// All descriptors are set to the inverse of the first one's state.
								// If the first is favored, a mixed selection becomes entirely
								// unfavored.
								bool on = !pt.VPDS[0].VProperty.Favored;
								foreach (VPropertyDescriptor vpd in pt.VPDS)
									vpd.VProperty.Favored = on;
								propertyEditor.Invalidate();
							}
							else if (tag == TagLabel && PropTarget.SingleProperty != null)
							{
								EditInterface();
								// Reapplies the current selection after the interface has been
								// edited.
								propertyEditor.SelectedObjects = propertyEditor.selectedObjects;
							}

							return false;
						}
						else if (tag == TagLabel && e.Button == MouseButtons.Right)
						{
							if (PropTarget.SingleProperty != null)
								propertyEditor.StartMemberContextMenu(this, GetMembers());
						}
						
						if (pt.VPD == null) return false;

						// This only arms a drag. OnMouseMove starts it after the pointer moves 2
						// pixels.
						mayStartDragDrop = true;
						mayStartDragDropRightMouse = e.Button == MouseButtons.Right;
						mayStartDragDropPos = new Point(e.X, e.Y);
						return true;
					}
					else if (tag == TagExposed)
					{
						mayExpose = e.Clicks;
						mayExposeNode = propertyEditor.hotNode;
						return true;
					}
				}
				return propertyEditor.hotTag == TagEdit &&
					editor.OnMouseDown(new MouseEventArgs(e.Button, e.Clicks, e.X - rrEdit.X, e.Y - rrEdit.Y, e.Delta));
			}

			public override IMember[] GetMembers()
			{
				return PropTarget.SingleProperty != null ? new IMember[] { PropTarget.SingleProperty } : null;
			}

			/// <summary>
			/// Each tick counts down upDownFactorCount. At zero, the count grows by the modifier in
			/// the held direction and all instances are rewritten from their start values. Every
			/// UPDOWN_SPEED_DOUBLE ticks the factor halves with integer division, for example 8, 4,
			/// 2, 1, 0. At 0 every tick steps.
			/// </summary>
			public override void OnUpDownTimer()
			{
				if (upDownActive && upDownOldValue != null)
				{
					if (--upDownFactorCount <= 0)
					{
						object dummy;
						upDownFactorCount = upDownFactor;
						upDownCount += DxMouseState.GetModifier() * upDownDirection;

						for (int i = 0; i < startValues.Length; i++)
							pt.MoveIndexed(i, startValues[i], upDownCount, out dummy);

						editor.Update();
					}
					if (--upDownSpeedDouble <= 0)
					{
						upDownSpeedDouble = UPDOWN_SPEED_DOUBLE;
						if (upDownFactor > 0)
							upDownFactor /= 2;
					}
				}
			}

			/// <summary>
			/// Clears pending drag and expose state and the editor's active and hot state, so
			/// opening a context menu leaves no action armed.
			/// </summary>
			public void ShowingContext()
			{
				mayStartDragDrop = false;
				mayExpose = 0;
				mayExposeNode = null;
				propertyEditor.collapsing = false;
				propertyEditor.activeNode = null;
				propertyEditor.hotTag = null;
			}

			public override bool OnMouseUp(MouseEventArgs e)
			{
				// A right release over the same expose box first calls the un-expose with true.
				// Its result gates the call with false, which runs only for a single click.
				if (e.Button == MouseButtons.Right && mayExpose > 0)
				{
					var c = mayExpose;
					mayExpose = 0;

					if (mayExposeNode != null)
						if (propertyEditor.hotTag == TagExposed && mayExposeNode == propertyEditor.hotNode)
							if (mayExposeNode.UnExpose_or_UnExternalize(true))
								if (c == 1)
								{
									mayExposeNode.UnExpose_or_UnExternalize(false);
									propertyEditor.Invalidate();
								}
					mayExposeNode = null;
					return true;
				}
				if (e.Button == MouseButtons.Left)
				{
					if (dragWidth)
					{
						dragWidth = false;
						return true;
					}
					// Stops the repeat timer; the values stay where the last step put them.
					if (upDownActive)
					{
						upDownActive = false;
						propertyEditor.StopUpDownTimer();
						upDownOldValue = null;
						return true;
					}
					if (mayStartDragDrop)
					{
						mayStartDragDrop = false;
						Cursor.Current = Cursors.Default;

						// A Ctrl release without dragging, on an unbound property with one
						// descriptor whose owner has a parent, binds the property to the current
						// animation. If there is none, one is first created in the owner's parent.
						if (Control.ModifierKeys == Keys.Control &&
								!pt.IsBound &&
								!(pt.VPDS == null || pt.VPDS.Length != 1 ||
									pt.VPD.VProperty.Owner.Parent == null))
							// Ctrl-drag
							try
							{
								var anim = VDesigner.AnimationEditor.CurrentAnimation;
								if (anim == null)
										anim = VDesigner.ToolBox.CreateInstance(Guid.Empty, typeof(Zalrafen.Kernel.Animation.Animation), pt.VPD.VProperty.Owner.Parent, "") as Zalrafen.Kernel.Animation.IAnimation;
								// Binding goes ahead only when the animation shares the property
								// owner's parent; otherwise a warning is shown.
								if (anim is IVComponent &&
										((IVComponent)anim).Parent == pt.VPD.VProperty.Owner.Parent)
								{
									var bsh = new BindToSourceHelper(new DragDropProperty(pt.VPDS, pt.Instances, false), null, null);
									bsh.BindToAnimation(anim);

									// Send update to all other editors
									VDesigner.NotifyEditors(propertyEditor,
										EditorServiceType.FastAnimateSpecial,
										((VComponent) anim).Parent);
								}
								else
									VLog.Warning("PE",
										"Unable to fast-animate.\nUnlock the Animation Editor before using fast-animate!",
										VPopup.Balloon);
							}
							catch (Exception exc)
							{
								VLog.Error("PE", "Error animating Property", exc, VPopup.Balloon);
							}

						return true;
					}
					if (mayExpose > 0)
					{
						var c = mayExpose;
						mayExpose = 0;

						if (mayExposeNode != null)
							if (propertyEditor.hotTag == TagExposed && mayExposeNode == propertyEditor.hotNode)
								if (mayExposeNode.Exposable)
								{
									// A single click exposes, or externalizes with Ctrl. A double
									// click opens the expose dialog if the property is already
									// exposed, and the extern dialog otherwise.
									if (c == 1)
									{
										if ((Control.ModifierKeys & Keys.Control) == 0)
											mayExposeNode.Expose(false, true);
										else
											mayExposeNode.Extern(false);
									}
									else
									{
										if (mayExposeNode.IsExposed)
											mayExposeNode.Expose(true, true);
										else
											mayExposeNode.Extern(true);
									}
								}
						mayExposeNode = null;
						return true;
					}
				}
				// Unlike mouse down, the release is forwarded to the value editor whatever the hot
				// tag is.
				return editor.OnMouseUp(new MouseEventArgs(e.Button, e.Clicks, e.X - rrEdit.X, e.Y - rrEdit.Y, e.Delta));
			}

			public override void OnMouseMove(MouseEventArgs e)
			{
				if (mayStartDragDrop)
				{
					int dx = Math.Abs(mayStartDragDropPos.X - e.X);
					int dy = Math.Abs(mayStartDragDropPos.Y - e.Y);
					// A move of 2 or more pixels on either axis turns the armed press into a
					// drag-drop.
					if (dx >= 2 || dy >= 2)
					{
						propertyEditor.StopMemberContextMenu();
						mayStartDragDrop = false;
						if (pt.VPD != null && pt.IsVComponent && !pt.IsBound)
						{
							// Color rows always start the drag with the right-mouse flag set.
							if (Editor is ColorEditor)
								mayStartDragDropRightMouse = true;

							propertyEditor.StartDragDrop(pt, mayStartDragDropRightMouse);

							propertyEditor.activeNode = null;
							mayStartDragDrop = false;
						}
					}
				}
				if (dragWidth)
				{
					// New width is the start width plus the horizontal delta, with a floor of 16.
					// For example, start 120 and delta -110 gives 10, which becomes 16.
					int start = dragWidthStart + (e.X - dragWidthStartPos.X);
					if (start < 16) start = 16;
					if (dragWidth2)
						propertyEditor.EditWidth = start;
					else
						propertyEditor.LabelWidth = start;
					propertyEditor.Invalidate();
				}
				// Outside drags, the cursor shows a splitter only while hovering a width handle.
				if (!dragWidth && !mayStartDragDrop)
				{
					if (propertyEditor.hotTag == TagWidth || propertyEditor.hotTag == TagWidth2)
						Cursor.Current = Cursors.VSplit;
					else
						Cursor.Current = Cursors.Default;
				}
				// Every move is also forwarded to the value editor in rrEdit-relative coordinates,
				// which its interactive drag editing relies on.
				editor.OnMouseMove(new MouseEventArgs(e.Button, e.Clicks, e.X - rrEdit.X, e.Y - rrEdit.Y, e.Delta));
			}

			public override string ToString()
			{
				return pt.ToString();
			}
		}


	}
}
