/*
 * Handles painting, measuring, hit-testing, mouse and drag input for a tree of nodes starting at
 * root, and acts as the Windows Forms editor service that UI type editors call back into. Pointer
 * positions are shifted by PanPosition into tree coordinates, and then by a node's AbsRect into
 * that node's own coordinates. DoHotTrack keeps hotNode and hotTag under the cursor. A node that
 * accepts a mouse down becomes activeNode and gets every mouse event until its OnMouseUp returns
 * true. During a drag, bindToSourceHelper, when set, handles the drop before the hot node's own
 * drop handling. The nested PropTarget wraps the descriptors and instances behind one property row
 * and looks up its attributes lazily, caching most results.
 */
using System;
using System.Collections;
using System.ComponentModel;
using System.ComponentModel.Design;
using System.Data;
using System.Drawing;
using System.Drawing.Text;
using System.Drawing.Design;
using System.Windows.Forms;
using System.Windows.Forms.Design;



using Zalrafen.Kernel;
using Zalrafen.Kernel.CModel;
using Zalrafen.Kernel.Sys;
using Zalrafen.Kernel.IO;
using Zalrafen.Kernel.Animation;

using Syncfusion.Windows.Forms;

using Zalrafen.Designer.Shared;

namespace Zalrafen.Designer
{
	internal partial class PropertyEditor : PanControl, IServiceProvider, IWindowsFormsEditorService
	{
		/// <summary>
		/// Runs the same tree pass as OnPaint, with the last argument true and an empty clip, on a
		/// Graphics made from the control handle. The width comes back through w and the height is
		/// the final p.Y. The first argument is the font height plus 2, so 15 for a 13-pixel font.
		/// </summary>
		public Rectangle Measure()
		{
			Graphics g = Graphics.FromHwnd(this.Handle);
			g.TranslateTransform(PanPosition.X, PanPosition.Y);

			Point p = new Point(0,0);
			int w = 0;
			if (root != null)
			{
				root.Paint(this.Font.Height + 2, new PaintEventArgs(g, Rectangle.Empty), ref p, ref w, true);
			}
			return new Rectangle(0,0,w,p.Y);
		}
		
		/// <summary>
		/// The tree reports its width and height through w and p. EditArea is never narrower than
		/// the client width minus padding on both sides: with a client width of 300 and
		/// ScrollPadding 10, a 200-wide tree still gets a 280-wide EditArea.
		/// </summary>
		protected override void OnPaint(PaintEventArgs e)
		{
			Graphics g = e.Graphics;
			var old = g.Transform;

			g.TranslateTransform(PanPosition.X, PanPosition.Y);

			Point p = new Point(0,0);
			int w = 0;
			if (root != null)
			{
				root.Paint(this.Font.Height + 2, e, ref p, ref w, false);
			}

			int cw = this.ClientSize.Width - ScrollPadding*2;
			if (w < cw)
				w = cw;
			EditArea = new Rectangle(0, 0, w, p.Y);

			base.OnPaint (e);
		}

		/// <summary>
		/// Centers a cell the size of rImage inside rTarget, one pixel lower, and returns where it
		/// was drawn. A 20x20 target at (0,0) with a 16x16 cell gives offset (2, 3) and returns
		/// (2,3,16,16).
		/// </summary>
		private static Rectangle PaintImage(Graphics g, Image image, Rectangle rTarget, Rectangle rImage)
		{
			rTarget.Offset((rTarget.Width - rImage.Width) / 2, ((rTarget.Height - rImage.Height) / 2) + 1);
			rTarget.Size = rImage.Size;

			g.DrawImage(image, rTarget, rImage, GraphicsUnit.Pixel);

			return rTarget;
		}
		/// <summary>
		/// Picks a 16-pixel column from the exposedImage strip: Extern 0, Exposed 16,
		/// ExposedInterface 32, any other state 48. When not hot, 64 is added, so a non-hot Exposed
		/// icon is read from x 80. Reads reach x 127, so the strip needs eight cells in a row.
		/// </summary>
		static void PaintExposed(Graphics g, Rectangle r, ExposedState state, bool hot)
		{
			int x = 0;
			if (state == ExposedState.Extern)
				x = 0 * 16;
			else if (state == ExposedState.ExposedInterface)
				x = 2 * 16;
			else if (state == ExposedState.Exposed)
				x = 1 * 16;
			else
				x = 3 * 16;

			if (!hot)
				x += 4 * 16;

			PaintImage(g, exposedImage, r, new Rectangle(x, 0, 16, 16));
		}

		/// <summary>
		/// Measured with categoryFormat and rounded up, so 57.2 becomes 58.
		/// </summary>
		public int GetCategoryWidth(Graphics g, string category)
		{
			var size = g.MeasureString(category, Font, 0, categoryFormat);
			return (int)Math.Ceiling(size.Width);
		}

		/// <summary>
		/// Keeps either the dragged property or the dragged method and clears the other, then
		/// builds the binding helper for it. Any other data format leaves the three fields as they
		/// were.
		/// </summary>
		protected override void OnDragEnter(DragEventArgs drgevent)
		{
			if (drgevent.Data.GetDataPresent(typeof(DragDropProperty)))
			{
				ddProperty	= (drgevent.Data.GetData(typeof(DragDropProperty)) as DragDropProperty);
				ddMethod	= null;
				bindToSourceHelper = new BindToSourceHelper(ddProperty, null, null);
			}
			else if (drgevent.Data.GetDataPresent(typeof(DragDropMethod)))
			{
				ddProperty	= null;
				ddMethod	= (drgevent.Data.GetData(typeof(DragDropMethod)) as DragDropMethod);
				bindToSourceHelper = new BindToSourceHelper(ddMethod, null, null);
			}
		}

		/// <summary>
		/// Clearing the helper makes DoBindDragDrop return false, so the hot node handles any later
		/// drag itself.
		/// </summary>
		protected override void OnDragLeave(System.EventArgs e)
		{
			ddProperty = null;
			ddMethod = null;
			bindToSourceHelper = null;
		}

		/// <summary>
		/// Returns true whenever a helper exists. The binding path then owns the event even when
		/// the target does not qualify, and in that case Effect is set to None. Only an unbound V
		/// component property with exactly one instance, or an event node with exactly one event,
		/// can take a binding. doDrop false only validates during drag over. The refresh runs only
		/// after a property drop succeeds.
		/// </summary>
		bool DoBindDragDrop(DragEventArgs drgevent, bool doDrop)
		{
			if (bindToSourceHelper != null && bindToSourceHelper != null)
			{
				if (this.hotNode is PropertyNode)
				{
					PropertyNode pn = (PropertyNode)this.hotNode;

					if (!pn.PropTarget.IsBound && pn.PropTarget.IsVComponent)
					{
						if (pn.PropTarget.Instances.Length == 1)
						{
							bool res = bindToSourceHelper.DragDropToVProperty(pn.PropTarget.VPD.VProperty, drgevent, doDrop);
							if (doDrop && res)
								VDesigner.NotifyEditors(this, EditorServiceType.Refresh, null);
							return true;
						}
					}
				}
				else if (this.hotNode is EventNode)
				{
					EventNode en = (EventNode)this.hotNode;
					if (en.events.Length == 1)
					{
						bindToSourceHelper.DragDropToVEvent(en.events[0], drgevent, doDrop);
						return true;
					}
				}
				drgevent.Effect = DragDropEffects.None;
				return true;
			}
			return false;
		}

		/// <summary>
		/// Converts screen coordinates to client coordinates and updates hot tracking, so the drop
		/// target follows the cursor. With no node under it, the drop is refused.
		/// </summary>
		protected override void OnDragOver(DragEventArgs drgevent)
		{
			Point p = this.PointToClient(new Point(drgevent.X, drgevent.Y));
			DoHotTrack(p.X, p.Y);

			if (hotNode != null)
			{
				if (!DoBindDragDrop(drgevent, false))
					hotNode.OnDragDrop( drgevent, false );
				return;
			}
			drgevent.Effect = DragDropEffects.None;
		}

		/// <summary>
		/// The editors are refreshed after a drop, whichever handler took it.
		/// </summary>
		protected override void OnDragDrop(DragEventArgs drgevent)
		{
			if (hotNode != null)
			{
				if (!DoBindDragDrop(drgevent, true))
					hotNode.OnDragDrop(drgevent, true);
				VDesigner.NotifyEditors(this, EditorServiceType.Refresh, null);
			}
		}

		/// <summary>
		/// An active node gets every move, as if it held the mouse capture. Hints and tooltips are
		/// updated only for hover tracking.
		/// </summary>
		protected override void OnMouseMove(MouseEventArgs e)
		{
			if (activeNode != null)
			{
				activeNode.OnMouseMove(MakeMouseEventArgs(e, activeNode));
			}
			else
			{
				// The tooltip is reset only when the hot node or tag changed, not on every move.
				if (DoHotTrack(e.X, e.Y))
				{
					if (this.hotNode != null)
					{
						string hint = null;
						// If GetHint throws, hint stays null and the tooltip is cleared. Hints
						// longer than 500 characters are cut: a 620-character hint shows its first
						// 500 characters plus "...".
						try
						{
							hint = hotNode.GetHint(hotTag);
						}
						catch{}

						if (hint != null && hint.Length > 500)
							hint = hint.Substring(0, 500) + "...";
						toolTip.SetToolTip(this, hint);
					}
					else 
					{
						toolTip.SetToolTip(this, null);
					}
				}

				if (hotNode != null)
				{
					hotNode.OnMouseMove(MakeMouseEventArgs(e, hotNode));

					// A "*" tag asks the node for a hint tag and falls back to its description.
					// Any other tag is used directly. With no tag, the node itself becomes the
					// hint object.
					if (hotTag != null)
						if (hotTag == "*" && hotNode != null)
						{
							string desc;
							string tag = hotNode.GetHintTag(out desc);
							if (tag != null)
								VDesigner.DynamicHint.SetHint(tag);
							else
								VDesigner.DynamicHint.SetDescription(desc ?? "");
						}
						else
							VDesigner.DynamicHint.SetHint(hotTag);
					else
						VDesigner.DynamicHint.SetHintObject(hotNode);
				}
				else
				{
					if (VDesigner.DynamicHint != null)
						VDesigner.DynamicHint.SetHintObject(this);
				}
			}

			base.OnMouseMove (e);
		}

		/// <summary>
		/// Subtracts the pan offset to get tree coordinates. It invalidates and returns true only
		/// when the node or the tag under the cursor changed.
		/// </summary>
		bool	DoHotTrack(int x, int y)
		{
			string t;
			TreeNode h = this.GetTreeNode(x - this.PanPosition.X, y - this.PanPosition.Y, out t);
			if (h != hotNode || t != hotTag)
			{
				this.hotNode = h;
				this.hotTag = t;
				this.Invalidate();
				return true;
			}
			return false;
		}

		protected override void OnMouseWheel(MouseEventArgs e)
		{
			this.Focus();
			base.OnMouseWheel(e);
		}

		/// <summary>
		/// While a node is active, it takes the press. A right press on an expandable node, but not
		/// on its exposed icon, only arms collapsing and records popupAt; the toggle happens in
		/// OnMouseUp. Otherwise a node whose OnMouseDown returns true becomes active.
		/// </summary>
		protected override void OnMouseDown(MouseEventArgs e)
		{
			if (activeNode != null)
			{
				activeNode.OnMouseDown(MakeMouseEventArgs(e, activeNode));
				return;
			}
			
			if (e.Button == MouseButtons.Right && (hotNode != null) && hotNode.Expandable && hotTag != PropertyNode.TagExposed)
			{
				if (hotNode is PropertyNode)
					hotNode.OnMouseDown( MakeMouseEventArgs(e, hotNode ) );
					
				collapsing = true;
				popupAt = new Point(e.X, e.Y);
				return;
			}
			else
			{
				base.OnMouseDown(e);

				if (hotNode != null)
					if (hotNode.OnMouseDown( MakeMouseEventArgs(e, hotNode ) ))
						activeNode = hotNode;

			}
		}

		/// <summary>
		/// The active node is released once its OnMouseUp returns true.
		/// </summary>
		protected override void OnMouseUp(MouseEventArgs e)
		{
			if (activeNode != null)
			{
				if (activeNode.OnMouseUp(MakeMouseEventArgs(e, activeNode)))
				{
					activeNode = null;
				}
			}
			else
			{
				// The context menu is stopped before the toggle. Invalidation happens only if the
				// Collapsed setter actually changed the value.
				if (e.Button == MouseButtons.Right && collapsing)
				{
					collapsing = false;
					StopMemberContextMenu();
					if (hotNode != null && hotTag != PropertyNode.TagExposed)
					{
						bool c = hotNode.Collapsed;
						hotNode.Collapsed = !c;
						if (c != hotNode.Collapsed) this.Invalidate();
					}
				}
			}
			base.OnMouseUp (e);
		}

		/// <summary>
		/// Converts control coordinates into the node's own coordinates. With e.X 150,
		/// PanPosition.X -40 and AbsRect.X 100, the node sees x 90.
		/// </summary>
		MouseEventArgs MakeMouseEventArgs(MouseEventArgs e, TreeNode node)
		{
			return new MouseEventArgs(
				e.Button,
				e.Clicks,
				e.X - this.PanPosition.X - node.AbsRect.X,
				e.Y - this.PanPosition.Y - node.AbsRect.Y,
				e.Delta
				);
		}

		/// <summary>
		/// With an empty tree, both the node and the tag come back null.
		/// </summary>
		TreeNode GetTreeNode(int x, int y, out string tag)
		{
			if (root == null) { tag = null; return null; }
			return root.GetTreeNode(x, y, out tag);
		}

		/// <summary>
		/// UI type editors ask the provider for IWindowsFormsEditorService and get this control.
		/// The control can also be reached by its own type. Any other service request returns null.
		/// </summary>
		object IServiceProvider.GetService(Type serviceType)
		{
			if (serviceType == typeof(IWindowsFormsEditorService)) return this;
			if (serviceType == typeof(PropertyEditor)) return this;
			return null;
		}

		public Point PopupDropDownPosition { get { return this.popupDropDownPosition; } }

		/// <summary>
		/// Hosts the editor's control in a popup whose right edge lines up with
		/// popupDropDownPosition: position (400,120) with a 250-wide control opens at (150,120).
		/// The loop then pumps application events until the popup is closed or hidden, so the call
		/// blocks the way UITypeEditor.EditValue expects.
		/// </summary>
		void IWindowsFormsEditorService.DropDownControl(Control control)
		{
			popupDropDown = new PopupControlContainer();

			Size sz = control.Size;

			popupDropDown.Controls.Add(control);
			control.Dock = DockStyle.Fill;
			popupDropDown.Parent = this;
			popupDropDown.FakeFocus = true;

			Point p = popupDropDownPosition;
			p.Offset(-sz.Width, 0);

			popupDropDown.CloseUp += new PopupClosedEventHandler(popupDropDown_CloseUp);

			control.Dock = DockStyle.Fill;
			popupDropDown.Dock = DockStyle.Fill;

			popupDropDown.PopupHost = new MyPopupHost();

			popupDropDown.PopupHost.Size = sz;
			popupDropDown.Location = p;

			popupDropDown.ShowPopup(p);
			popupDropDown.Popup += new EventHandler(popupDropDown_Popup);

			while (popupDropDown != null && popupDropDown.Created && popupDropDown.Visible)
			{
				VDesigner.ZalrafenDesigner.DoApplicationEvents();
			}
		}

		/// <summary>
		/// Descriptors with a SortAttribute come first, in ascending Value order; 2 sorts before 5.
		/// Descriptors with no SortAttribute sort after them by name. Objects that are not
		/// descriptors sort before any descriptor.
		/// </summary>
		class PDComparer : IComparer
		{
			public static PDComparer SINGLETON = new PDComparer();

			private PDComparer()
			{}

			#region IComparer 

			public int Compare(object x, object y)
			{
				PropertyDescriptor a = x as PropertyDescriptor;
				PropertyDescriptor b = y as PropertyDescriptor;

				if (a == b)	return 0;

				if (a == null)	return -1;
				if (b == null)  return 1;

				SortAttribute sa = (SortAttribute)a.Attributes[typeof(SortAttribute)];
				SortAttribute sb = (SortAttribute)b.Attributes[typeof(SortAttribute)];

				if (sa == null && sb == null) return a.Name.CompareTo(b.Name);
				if (sa == null)	return 1;
				if (sb == null) return -1;

				int ia = sa.Value;
				return ia.CompareTo(sb.Value);
			}
			#endregion
		}


		/// <summary>
		/// However the popup closes, it goes through the same teardown as an explicit
		/// CloseDropDown.
		/// </summary>
		private void popupDropDown_CloseUp(object sender, PopupClosedEventArgs e)
		{
			((IWindowsFormsEditorService)this).CloseDropDown();
		}

		/// <summary>
		/// Child controls are removed before Dispose so that disposing the container does not also
		/// dispose the editor's control. Nulling the field ends the wait loop in DropDownControl.
		/// </summary>
		void IWindowsFormsEditorService.CloseDropDown()
		{
			if (popupDropDown != null)
			{
				popupDropDown.HidePopup(PopupCloseType.Done);

				while (popupDropDown.Controls.Count > 0)
					popupDropDown.Controls.RemoveAt(0);
				
				popupDropDown.Dispose();
				popupDropDown = null;
			}
		}

		/// <summary>
		/// The dialog is shown modally with no owner.
		/// </summary>
		public DialogResult ShowDialog(Form dialog)
		{
			return dialog.ShowDialog();
		}

		private void VDesigner_EditorService(object sender, EditorServiceType type, object obj)
		{
			if (type == EditorServiceType.Repaint)
				this.Invalidate();
			// Refresh rebuilds the tree from the current selection; Repaint only repaints.
			if (type == EditorServiceType.Refresh)
				SetSelectedObjects(selectedObjects, favoredOnly);
		}

		/// <summary>
		/// Gives focus to the hosted editor control once the popup appears.
		/// </summary>
		private void popupDropDown_Popup(object sender, EventArgs e)
		{
			PopupControlContainer container = sender as PopupControlContainer;
			if (container != null && container.Controls.Count > 0)
				container.Controls[0].Focus();
		}

		internal partial class PropTarget
		{
			/// <summary>
			/// PD and VPD describe the first entry of PDS. PDS[i] is used with Instances[i], so PDS
			/// must be at least as long as Instances.
			/// </summary>
			public PropertyDescriptor			PD;
			public VPropertyDescriptor			VPD;
			public VProperty					SingleProperty;
			public PropertyDescriptor[]			PDS;
			public VPropertyDescriptor[]		VPDS;
			public object[]						Instances;
			/// <summary>
			/// Caches IsVComponent once it has been decided.
			/// </summary>
			bool								isVComponentChecked = false;
			bool								isVComponent = false;

			MinMaxAttribute						minMax = null;
			VisualFlag							visual = VisualFlag.NoVisuals;

			/// <summary>
			/// Filled by the string conversion lookup while needConverter is set.
			/// </summary>
			TypeConverter						fromStringConverter = null;
			TypeConverter						toStringConverter = null;

			protected bool						Percentage;

			protected VFontPresetTypeAttribute	fontPresetTypeAttribute = null;

			private VProfileAttribute			profileAttr = null;

			private Type editorType = null;
			private EditorAttribute editorAttribute = null;

			private Exception lastError = null;

			/// <summary>
			/// While needConverter is set, GetStringValue is called first, so the converter fields
			/// reflect its lookup before they are tested.
			/// </summary>
			public bool CanConvertFromString
			{
				get
				{
					if (needConverter) GetStringValue();
					return (fromStringConverter != null);
				}
			}

			public bool CanConvertToString
			{
				get
				{
					if (needConverter) GetStringValue();
					return (toStringConverter != null);
				}
			}

			/// <summary>
			/// One dialog is shared by every PropTarget and created on first use.
			/// </summary>
			static ExposeForm exposeForm = null;

			/// <summary>
			/// Acts only for a single, unexposed V property. Cancel undoes the externalization only
			/// if this call created it, while Abort always removes it. Failures are logged, not
			/// thrown.
			/// </summary>
			public void Extern(bool externDialog)
			{
				try
				{
					if (VPD.VProperty.Exposing == null && VPDS != null && VPDS.Length == 1)
					{
						bool doneExtern = false;
						if (VPDS[0].VProperty.External == null)
						{
							VPDS[0].VProperty.MakeExtern();
							doneExtern = true;
						}
						if (externDialog)
						{
							DialogResult dr = ExternalForm.ShowDialog(Global.Mainform, VPDS[0].VProperty.External);
							switch (dr)
							{
								case DialogResult.OK:
									break;
								case DialogResult.Cancel:
									if (doneExtern)
										VPDS[0].VProperty.UnmakeExternal();
									break;
								case DialogResult.Abort:
									VPDS[0].VProperty.UnmakeExternal();
									break;
							}
						}
					}
				}
				catch (Exception ex)
				{
					VLog.Error("PE", "externalize property failed", ex);
				}
			}

			/// <summary>
			/// Does nothing for a multi-selection or an externalized property. A context handler
			/// that returns true takes over instead of exposing. The dialog is skipped when the
			/// exposing member's owner has no parent and is already an interface member. OK stores
			/// the edited attributes and Abort unexposes the property.
			/// </summary>
			public void Expose(bool exposeDialog, IContextSender contextSender, PropertyEditor propertyEditor,
				bool allowInterfacePopup)
			{
				if (VPD != null)
				{
					if (VPDS.Length != 1) return;

					if (VPD.VProperty.External != null)
					{
						return;
					}

					if (allowInterfacePopup)
					{
						if (propertyEditor.OnShowContext?.Invoke(propertyEditor, contextSender, new IMember[] {VPD.VProperty}, "expose_to_interface") == true)
						{
							contextSender.ShowingContext();
							return;
						}
					}

					if (VPD.VProperty.Exposing == null)
						VPD.VProperty.Expose(null);

					if (exposeDialog)
					{
						if (VPD.VProperty.Exposing != null)
						{
							if (exposeForm == null)
							{
								exposeForm = new ExposeForm();
							}

							VExposurePropertyDescriptor v = (VExposurePropertyDescriptor)VPD.VProperty.Exposing.PropertyDescriptor;
							ExposeAttributes ea = v.ExposeAttributes;
							if (VPD.VProperty.Exposing.Owner.Parent == null
								&& VPD.VProperty.Exposing.InterfaceMemberStatus != VInterfaceMemberStatus.None)
								return;

							DialogResult dr = exposeForm.ShowExposeDialog(ref ea, v);
							switch (dr)
							{
								case DialogResult.OK:
									v.ExposeAttributes = ea;
									break;
								case DialogResult.Cancel:
									break;
								case DialogResult.Abort:
									VPD.VProperty.Unexpose(true);
									break;
							}
						}
					}
				}
			}

			/// <summary>
			/// Makes the property an interface member if it is not one yet. On a module main
			/// container, only a proxy's connected port proxy is edited, and its descriptor
			/// supplies the attributes. Abort removes the interface and refreshes the editors.
			/// </summary>
			public void EditTemplate()
			{
				if (VPD != null)
				{
					if (!(VPD is IExposeAttributes)) return;
					if (VPD.VProperty.InterfaceMemberStatus == VInterfaceMemberStatus.None)
					{
						VPD.VProperty.MakeInterface();
					}
				}

				if (VPD == null) return;

				VProperty			prop = VPD.VProperty;
				IExposeAttributes	ea = VPD as IExposeAttributes;
				ExposeAttributes	attr = ea.ExposeAttributes;

				if (VPD.VProperty.Owner is VModuleMainContainer)
				{
					if (VPD.VProperty.InterfaceMemberStatus != VInterfaceMemberStatus.Proxy) 
						return;

					VProperty p = VPD.VProperty.ConnectedPortProxy;

					if (p == null) 
						return;

					if (!(p.PropertyDescriptor is IExposeAttributes)) 
						return;

					prop = p;
					ea = (IExposeAttributes)p.PropertyDescriptor;
					attr = ea.ExposeAttributes;
				}
				
				if (prop != null && prop.InterfaceMemberStatus != VInterfaceMemberStatus.None)
				{
					if (exposeForm == null)
					{
						exposeForm = new ExposeForm();
					}

					DialogResult dr = exposeForm.ShowExposeDialog(ref attr, prop.PropertyDescriptor);
					switch (dr)
					{
						case DialogResult.OK:
							ea.ExposeAttributes = attr;
							break;
						case DialogResult.Cancel:
							break;
						case DialogResult.Abort:
							prop.UnmakeInterface();
							VDesigner.NotifyEditors(this, EditorServiceType.Refresh, null);
							break;
					}
				}
			}

			/// <summary>
			/// Decided by the first instance only and cached. A null Instances is not cached, so it
			/// is checked again later. An empty array caches false.
			/// </summary>
			public bool IsVComponent
			{ 
				get 
				{
					if (isVComponentChecked) return isVComponent;
					if (Instances == null) return false;
					isVComponentChecked = true;
					if (Instances.Length == 0) { isVComponent = false; return isVComponent; }
					isVComponent = (Instances[0] is VComponent);
					return isVComponent;
				}
			}

			/// <summary>
			/// Marks the scene that sites the first instance as needing to be saved.
			/// </summary>
			public void SetNeedSave()
			{
				if (this.IsVComponent)
				{
					VScene	scene = ((VComponent)Instances[0]).Site as VScene;
					if (scene != null) scene.NeedSave = true;
				}
			}

			/// <summary>
			/// Priority is ExposedInterface, then Exposed, then Extern; a non-V descriptor is None.
			/// </summary>
			internal ExposedState ExposedState
			{
				get
				{
					if (this.VPD != null)
					{
						if (this.VPD.VProperty.IsExposedInterface) return ExposedState.ExposedInterface;
						if (this.VPD.VProperty.IsExposed) return ExposedState.Exposed;
						if (this.VPD.VProperty.IsExternal) return ExposedState.Extern;
						return ExposedState.None;
					}
					return ExposedState.None;
				}
			}

			public bool IsExposed { get { return (VPD != null) ? VPD.VProperty.Exposing != null : false; } }
			public bool IsBound { get { return (VPD != null) ? VPD.VProperty.Binding != null : false; } }
			/// <summary>
			/// Bound within the same container means the binding source has the same parent as the
			/// property's owner.
			/// </summary>
			public bool IsBoundSameContainer { get { return (IsBound) ? VPD.VProperty.Binding.SourceProxyC.Parent == VPD.VProperty.Owner.Parent : false; } }
			public bool IsBoundAnimation { get { return (IsBound) ? VPD.VProperty.Binding.SourceProxyC is Animation : false; } }
			public object BoundSource { get { return (IsBound) ? VPD.VProperty.Binding.SourceProxyC : null; } }

			public bool IsBoundExposed { get { return false; } }

			public VisualFlag Visual { get { return this.visual; } }

			/// <summary>
			/// lastValue starts at NoValue. Each need flag makes its lookup happen once.
			/// </summary>
			internal object lastValue = NoValue;
			bool needConverter = true;
			bool needMinMax = true;
			bool needExpandable = true;
			bool needTypeEditor = true;
			bool first = true;

			/// <summary>
			/// PDS must not be empty. VPDS holds null wherever a descriptor is not a
			/// VPropertyDescriptor. SingleProperty is set only for exactly one V descriptor, and
			/// attributes are read from the first descriptor only.
			/// </summary>
			public PropTarget(PropertyDescriptor[] PDS, object[] instances)
			{
				this.PD = PDS[0];
				this.VPD = this.PD as VPropertyDescriptor;
				this.PDS = PDS;
				this.VPDS = new VPropertyDescriptor[PDS.Length];
				this.SingleProperty = (PDS.Length == 1 && VPD != null) ? VPD.VProperty : null;

				Percentage = (PD.Attributes[typeof(PercentageAttribute)] != null);

				fontPresetTypeAttribute = PD.Attributes[typeof(VFontPresetTypeAttribute)] as VFontPresetTypeAttribute;

				VisualAttribute vatt = (PD.Attributes[typeof(VisualAttribute)] as VisualAttribute);
				if (vatt != null)
					visual = vatt.Visual;

				for (int count = 0; count < PDS.Length; count++)
					VPDS[count] = this.PDS[count] as VPropertyDescriptor;

				this.Instances = instances;
			}

			public override string ToString()
			{
				return string.Format("{0} of {1} instances", PD.Name, (Instances != null) ? Instances.Length : 0);
			}

			public VProfileAttribute ProfileAttribute { get { return this.profileAttr; } }

			/// <summary>
			/// Storing VProfileAttribute.None when the attribute is missing marks the lookup as
			/// done, so it runs only once.
			/// </summary>
			public bool IsProfileProp
			{
				get
				{
					if (this.profileAttr == null)
					{
						VProfileAttribute pas = (VProfileAttribute)PD.Attributes[typeof(VProfileAttribute)];
						if (pas != null)
							this.profileAttr = pas;
						else
							this.profileAttr = VProfileAttribute.None;
					}
					return (this.profileAttr != VProfileAttribute.None);
				}
			}

			public bool IsStringEnumProp
			{
				get
				{
					StringEnumAttribute att = (StringEnumAttribute)PD.Attributes[typeof(StringEnumAttribute)];
					return (att != null);
				}
			}

			/// <summary>
			/// The flag is cleared before the lookup, so a failed or throwing lookup is never
			/// retried. Only an editor whose base type resolves to UITypeEditor is accepted, and
			/// Type.GetType returns null for names it cannot resolve.
			/// </summary>
			public bool HaveUITypeEditor()
			{
				if (needTypeEditor)
				{
					needTypeEditor = false;
					try
					{
						EditorAttribute att = (EditorAttribute)PD.Attributes[typeof(EditorAttribute)];
						if (att == null)	return false;

						if (Type.GetType(att.EditorBaseTypeName) == typeof(UITypeEditor))
						{
							Type t = Type.GetType(att.EditorTypeName);
							if (t != null)
							{
								editorAttribute = att;
								editorType = t;
							}
						}
					}
					catch{}
				}
				return (editorType != null);
			}

			/// <summary>
			/// Returns one instance per editor type from the shared typeEditors cache and creates
			/// it on the first request.
			/// </summary>
			public UITypeEditor CreateUITypeEditor()
			{
				if (!HaveUITypeEditor())
					return null;

				Object o = typeEditors[editorType];
				if (o is UITypeEditor) return (UITypeEditor)o;

				o = System.Activator.CreateInstance(editorType) as UITypeEditor;
				if (o is UITypeEditor) typeEditors.Add(editorType, o);

				return (UITypeEditor)o;
			}

			bool expandable = false;
			TypeConverter expandableConverter = null;
			
			/// <summary>
			/// Expandable only if the type's converter supports both GetProperties and
			/// CreateInstance. This is computed once.
			/// </summary>
			public bool Expandable
			{
				get
				{
					if (needExpandable)
					{
						needExpandable = false;
						TypeConverter tc = VTypeDescriptor.GetConverter(PD.PropertyType);
						if (tc.GetPropertiesSupported() && tc.GetCreateInstanceSupported())
						{
							expandableConverter = tc;
							expandable = true;
						}
					}
					return expandable;
				}
			}

			/// <summary>
			/// True as soon as any instance can be reset. An exception for one instance is written
			/// to the console and that instance is skipped. A null Instances gives false.
			/// </summary>
			public bool CanResetNow()
			{
				if (Instances != null)
					for (int count = 0; count < Instances.Length; count++)
					{
						try
						{
							if (PDS[count].CanResetValue(Instances[count]))
							{
								return true;
							}
						}
						catch (Exception ex)
						{
							Console.WriteLine(ex);
						}
					}
				return false;

			}

			EventHandler	changeHandler;
		}
	}
}
