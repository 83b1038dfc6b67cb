/*
 * Draws the content of one container as a zoomable, pannable canvas and lets the user edit it.
 * Components from the source selection are drawn at their stored positions, grouped inside family
 * rectangles and joined by arrow lines built from their bindings. Setting Container resets the
 * source selection, whose Updated event refills the parallel component arrays, the visible
 * families and the selection, and marks the lines for rebuilding. Each OnPaint rebuilds the hit
 * areas that the mouse and drag handlers search in unzoomed, unpanned coordinates. Mouse gestures
 * are handed to one current Action object until it clears itself. Drag and drop, copy, paste and
 * delete move components through VAdvancedSelection data.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.ComponentModel;
using System.Drawing;
using System.Drawing.Drawing2D;
using System.Windows.Forms;

using SlimDX;

using Zalrafen.Data;
using Zalrafen.Designer.Shared;
using Zalrafen.Designer.Wizards;
using Zalrafen.ImageProc;
using Zalrafen.Kernel;
using Zalrafen.Kernel.CModel;
using Zalrafen.Kernel.IO;
using Zalrafen.Kernel.Sys;
using Zalrafen.Repository;

using Syncfusion.Windows.Forms;


namespace Zalrafen.Designer
{
	internal partial class ContentEditor : PanControl, IEditMenuWindow
	{
		#region General Preassignments

		/// <summary>
		/// Raised through OnPerformingAction; the event itself is also handed to BindToSourceHelper
		/// when a property or method drag begins.
		/// </summary>
		public event PerformingActionHandler PerformingAction;

		private void OnPerformingAction(string action)
		{
			if (PerformingAction != null) PerformingAction(this, action);
		}
		
		/// <summary>
		/// Handed with PerformingAction to BindToSourceHelper so a bind-to-source drop can be
		/// reverted.
		/// </summary>
		public event PerformingActionHandler RevertAction;

		private void OnRevertAction()
		{
			if (RevertAction != null) RevertAction(this, null);
		}

		/// <summary>
		/// Width of a component cell at normal size; PaintComponent subtracts 16 for small icons,
		/// so a small cell is 23 wide.
		/// </summary>
		const int XSize = 39;
		/// <summary>
		/// Height of a component cell; small cells are 23 high after the 16-pixel reduction in
		/// PaintComponent.
		/// </summary>
		const int YSize = 39;
		/// <summary>
		/// Icon width drawn inside the cell at an inset of 4; small icons are 16 wide.
		/// </summary>
		const int XIcon = 32;
		/// <summary>
		/// Icon height; small icons are 16 high.
		/// </summary>
		const int YIcon = 32;
		const int XDist = 10;
		const int YDist = 6;
		
		const int XOffset = 49;
		const int YOffset = 45;
		
		const int XOutputInflate = 10;
		const int YOutputInflate = 10;
		private System.Windows.Forms.ToolTip toolTip;

		#endregion
			
		#region Container handling

		/// <summary>
		/// True while the container is a VResourceContainer, whose Result component is drawn
		/// without a name and can't be selected or dragged.
		/// </summary>
		bool IsResEditor;
		/// <summary>
		/// The Result of a resource container, or null. SelectWithModifiers, the drag and select
		/// actions and rubber-band selection all skip it.
		/// </summary>
		IVComponent ResultComponent;

		/// <summary>
		/// The container being edited. Its design data holds the families and the zoom that is
		/// stored when another container replaces it.
		/// </summary>
		IVContainer container;
		
		[DesignerSerializationVisibility(DesignerSerializationVisibility.Hidden), Browsable(false)]
		public Zalrafen.Kernel.CModel.IVContainer Container
		{
			get	{return container;}
			// Switching containers saves the current zoom into the old container's design data and
			// loads the new one's, so each container keeps its own zoom; with no container the
			// zoom falls back to 1.
			set
			{
				if (container != value)
				{
					if (container != null) VComponentDT.Get(container).ContentZoom = zoom;
					container = value;
					if (container != null) zoom = VComponentDT.Get(container).ContentZoom; else zoom = 1;
					
					// The source selection is pointed at the new container; its Updated handler
					// fills the component arrays drawn by OnPaint.
					sourceSelection.Clear(container);
					IsResEditor = container is VResourceContainer;
					ResultComponent = IsResEditor ? ((VResourceContainer)container).Result : null;
					
					if (ContainerChanged != null) ContainerChanged(this, EventArgs.Empty);
				}
			}
		}
		public event EventHandler ContainerChanged;

		/// <summary>
		/// Holds the components shown on the canvas. Its IndirectSelection is drawn, its
		/// DirectSelection becomes the selection, and its Depth is changed by the plus and minus
		/// keys.
		/// </summary>
		VAdvancedSelection sourceSelection;

		public VAdvancedSelection SourceSelection
		{
			get { return sourceSelection; }
		}

		/// <summary>
		/// Used as a set (values are always null): ids of families that have at least one shown
		/// component. Only these families are painted, hit-tested and arranged.
		/// </summary>
		Dictionary<Guid, object> visibleFamilies = new Dictionary<Guid, object>();
		/// <summary>
		/// Used as a set of the shown components; CalcFamilySizes and ItemDragAction pass it on so
		/// family rectangles are sized from shown members only.
		/// </summary>
		Dictionary<IVComponent, object> visibleComponents = new Dictionary<IVComponent, object>();
		/// <summary>
		/// Components used as keys here are skipped by painting and auto-arrange, and
		/// LineDTCollection.Add redirects binding ends found here to the mapped component.
		/// </summary>
		Hashtable substitions = new Hashtable();

		/// <summary>
		/// Set whenever bindings or positions change in a way the lines must follow; OnPaint
		/// rebuilds the lines once and clears it.
		/// </summary>
		bool needCreateLine;
		/// <summary>
		/// components, expandable and typeOfInterests are parallel arrays: the same index describes
		/// the same component. They are rebuilt together in sourceSelection_Updated.
		/// </summary>
		IVComponent[] components;
		ExpandableMode[] expandable;
		TypeOfInterest[] typeOfInterests;

		/// <summary>
		/// Runs after every source-selection update. It rebuilds the parallel arrays, records each
		/// component's selection mode for the shadow drawn in PaintComponent, and collects visible
		/// families and components before family sizes are recalculated.
		/// </summary>
		private void sourceSelection_Updated(object sender, EventArgs e)
		{
			components = sourceSelection.IndirectSelection;
			int count = components.Length;
			visibleFamilies.Clear();
			visibleComponents.Clear();
			
			expandable = new ExpandableMode[count];
			typeOfInterests = new TypeOfInterest[count];
			for (int i=0; i<count; i++)
			{
				expandable[i] = sourceSelection.GetExpandableMode(components[i]);
				typeOfInterests[i] = sourceSelection.GetTypeOfInterest(components[i]);
				VComponentDT dt = VComponentDT.Get(components[i]);
				dt.SelectionMode = sourceSelection.IsSelected((VComponent)components[i]);
				
				// Guid.Empty means no family, so such components are arranged on their own and not
				// as part of a family block.
				if (dt.Family != Guid.Empty) visibleFamilies[dt.Family] = null;
				visibleComponents[components[i]] = null;
			}
			CalcFamilySizes();
			
			// The editor selection is replaced by the source selection's direct selection.
			// UpdateFromSourceSelection restores its own copy afterwards when the old selection
			// must survive.
			selection.Clear();
			selection.AddRange(sourceSelection.DirectSelection);
			OnSelectionChanged();
			// Lines are not rebuilt here; the next OnPaint does it after the component rectangles
			// are current.
			needCreateLine = true;
			Invalidate();
		}

		/// <summary>
		/// True when every target binding of c points at tgt; a component with no targets also
		/// gives true.
		/// </summary>
		private bool CheckOnlyOneTarget(IVComponent c, IVComponent tgt)
		{
			foreach (VBinding b in c.Targets) if (b.TargetC != tgt) return false;
			return true;
		}
		#endregion

		#region Constructor, Destructor
		public ContentEditor()
		{
			toolTip = new System.Windows.Forms.ToolTip();
			AllowDrop = true;

			// The source selection collects selectable, editable and detectable components to a
			// depth of 1000; the plus and minus keys change that depth later.
			sourceSelection = new VAdvancedSelection(SelectionType.Selectable | SelectionType.Editable | SelectionType.Detectable, 1000);
			sourceSelection.Updated += new EventHandler(sourceSelection_Updated);
			// The line collection gets the editor because each new line looks up its ends in this
			// editor's components and typeOfInterests arrays.
			lineDts = new LineDTCollection(this);
			
			// One-shot 200 ms timer for the right button: held that long it opens the context menu
			// through ContextMenuAction.TimerElapsed; released sooner, the click runs
			// ContextMenuAction.DoAction.
			ctxTimer = new System.Windows.Forms.Timer();
			ctxTimer.Interval = 200;
			ctxTimer.Tick += new EventHandler(ctxTimer_Tick);
			
			// VDesigner.EditorService is static, so the handler is removed in Dispose to keep the
			// static event from holding this control.
			VDesigner.EditorService += new EditorServiceHandler(VDesigner_EditorService);
		}
		
		protected override void Dispose(bool disposing)
		{
			if (toolTip != null) toolTip.Dispose();
			
			// Removing a new delegate works because delegates compare equal when target and method
			// match.
			VDesigner.EditorService -= new EditorServiceHandler(VDesigner_EditorService);
			
			base.Dispose (disposing);
		}

		#endregion

		#region Interface Event Handling
		public override void EndInit()
		{
			base.EndInit ();
		}
		#endregion

		#region Drag&Drop
		
		/// <summary>
		/// Only one of the following drag fields is set at a time; OnDragEnter chooses it from the
		/// data format and OnDragLeave clears them all.
		/// </summary>
		BindToSourceHelper bindToSourceHelper;
		VToolBoxDragDropItem ddToolBoxItem;
		IExcelLink ddExcelLink;
		RepItem ddRepItem;
		VAdvancedSelection ddSelection;
		InterfaceDecl ddInterfaceDecl;
		
		/// <summary>
		/// Screen point and time of the last bind-to-source drag move, used to detect the pointer
		/// resting for more than half a second.
		/// </summary>
		Point lastDDpos = new Point(-1, -1);
		DateTime lastDDhover;
		/// <summary>
		/// ddEnhancer is set while the right button is held during a toolbox or repository drag and
		/// the drop has already been done early; ddEnhancerUsed then stops the later Windows drop
		/// from adding a second instance.
		/// </summary>
		bool ddEnhancer;
		bool ddEnhancerUsed;

		/// <summary>
		/// Clears every drag field, then checks the data formats in a fixed order, so a data object
		/// with several formats is treated as the first that matches.
		/// </summary>
		protected override void OnDragEnter(DragEventArgs e)
		{
			Invalidate();
			
			ddRepItem = null;
			ddToolBoxItem = null;
			bindToSourceHelper = null;
			ddExcelLink = null;
			ddSelection = null;
			ddInterfaceDecl = null;
			
			if (e.Data.GetDataPresent(typeof(VAdvancedSelection)))
			{
				ddSelection = (VAdvancedSelection)e.Data.GetData(typeof(VAdvancedSelection));
				InterfaceDecl d = ddSelection.InterfaceDeclaration;
				Sealed seal;
				IVContainer c = ddSelection.IsSingleContainer(out seal);
				// An interface declaration is kept only when the dragged selection is a single,
				// non-linkable container; OnDragOver and OnDragDrop then let it fill an open
				// container.
				if (d != null && c != null && !(c is VLinkable)) ddInterfaceDecl = d;
			}
			else if (e.Data.GetDataPresent(typeof(DragDropProperty)))		// bind to source
			{
				DragDropProperty dd = (DragDropProperty)e.Data.GetData(typeof(DragDropProperty));
				bindToSourceHelper = new BindToSourceHelper(dd, PerformingAction, RevertAction);
			}
			else if (e.Data.GetDataPresent(typeof(DragDropMethod)))			// bind to source
			{
				DragDropMethod dd = (DragDropMethod)e.Data.GetData(typeof(DragDropMethod));
				bindToSourceHelper = new BindToSourceHelper(dd, PerformingAction, RevertAction);
			}
			else if (e.Data.GetDataPresent(typeof(VToolBoxDragDropItem)))
			{
				ddEnhancer = false;
				ddEnhancerUsed = false;
				ddToolBoxItem = (VToolBoxDragDropItem)e.Data.GetData(typeof(VToolBoxDragDropItem));

				// Toolbox items that create linkable types are not accepted; ddToolBoxItem is
				// cleared so no later branch handles them.
				if (typeof(VLinkable).IsAssignableFrom(ddToolBoxItem.Type))
					ddToolBoxItem = null;
			}
			else if (e.Data.GetDataPresent(typeof(RepItem)))
			{
				ddEnhancer = false;
				ddEnhancerUsed = false;
				ddRepItem = (RepItem)e.Data.GetData(typeof(RepItem));

				// Repository items are accepted only when their tag is a SelectionInfo for
				// something non-linkable; its interface declaration decides which containers or
				// lines can take it.
				if (ddRepItem.Tag is SelectionInfo)
				{
					SelectionInfo si = (SelectionInfo)ddRepItem.Tag;
					if (!si.IsLinkable)
					{
						ddInterfaceDecl = si.InterfaceDecl;
					}
					else
						ddRepItem = null;
				}
				else
					ddRepItem = null;
			}
			else
			{
				// Anything else is tried as an Excel link; if none is found, every drag field
				// stays null and the drop does nothing.
				IExcelLink el = ExcelLink.FromDataObject(e.Data);
				if (el != null)
					ddExcelLink = el;
			}
		}
		
		protected override void OnDragLeave(EventArgs e)
		{
			bindToSourceHelper = null;
			ddToolBoxItem = null;
			ddExcelLink = null;
			ddRepItem = null;
			ddSelection = null;
			ddInterfaceDecl = null;
			
			Invalidate();
		}

		/// <summary>
		/// State for the binding chooser popup opened by a drop on a line with several bindings;
		/// popC_CloseUp reads and then clears it.
		/// </summary>
		BindingsPopup transformPopup;
		IVComponent transformItem;
		BindingTransformerBase transformBT;
		InterfaceDecl transformInterfaceDecl;

		/// <summary>
		/// Runs for each drag move. The point is divided by zoom, so it is in canvas units with the
		/// pan still included, the same form FindSelAreaAtMouse and LineDTCollection.FindLine
		/// expect.
		/// </summary>
		protected override void OnDragOver(DragEventArgs e)
		{
			Point ScreenPoint = new Point(e.X, e.Y);
			Point ClientPoint = PointToClient(ScreenPoint);
			ClientPoint.X = (int) Math.Round(ClientPoint.X / zoom);
			ClientPoint.Y = (int)Math.Round(ClientPoint.Y / zoom);

			Point pRel;
			SelArea draggedOver = FindSelAreaAtMouse(ClientPoint, out pRel);
			
			if (bindToSourceHelper != null)
			{
				// A changed screen point restarts the hover clock; the same point seen again after
				// more than 0.5 s counts as a hover.
				if (ScreenPoint!=lastDDpos)
				{
					lastDDpos=ScreenPoint;
					lastDDhover=DateTime.Now;
				} 
				else 
				{
					TimeSpan t=DateTime.Now-lastDDhover;
					double i=t.TotalSeconds;
					if (i>0.5) 
					{
						// Setting X to -1 makes the next drag event look like a new point, so one
						// hover fires once and not on every later event.
						lastDDpos.X = -1;
						
						if (mouseOver.Used && mouseOver.Component != null && mouseOver.Hit == CHit.Component)
						{
							// The hover target is a square at the left of the component rectangle,
							// inset 12 from top and bottom. For a 39 by 50 rectangle it covers x 0
							// to 26 and y 12 to 38 relative to the rectangle.
							Rectangle r = mouseOver.Rectangle;
							r.X = 0;
							r.Y = 0;
							r.Inflate(0, -12);
							r.Width = r.Height;
							if ((mouseOver.Component is Zalrafen.Kernel.CModel.IVContainer) && r.Contains(pRel))
							{
								// Resting on that square of a container asks the owner to descend
								// into it, so a binding can be dropped on its inner components.
								if (WantDown != null) WantDown(this, new SubItemEventArgs((IVContainer)mouseOver.Component, null));
							}
							else
							{
								if (mouseOver.Component!=null) 
								{
									// Resting elsewhere on a component selects it, which lets its
									// properties be shown while the bind drag is still going.
									selection.Clear();
									selection.Add(mouseOver.Component);
									OnSelectionChanged();
									Focus();
									Invalidate();
								}
							}
						}
					}
				}

			}
			
			// mouseOver is updated only when the area under the pointer differs from the stored
			// one, so effects and repaints happen only on a change.
			if ((draggedOver == null && mouseOver.Used) || 
				((draggedOver != null) && !draggedOver.Equals(mouseOver)))
			{
				if (draggedOver != null) mouseOver.Copy(draggedOver);
				else mouseOver.Clear();
				Invalidate();
				OnMouseOverChanged();

				if (bindToSourceHelper != null)
				{
					if (mouseOver.Used && mouseOver.Component != null && mouseOver.Hit == CHit.Component)
					{
						// Passing false asks the helper for a preview; it sets the drag effect
						// without binding anything.
						bindToSourceHelper.DragDrop(mouseOver.Component, e, false);
					}
					else
						bindToSourceHelper.DragDrop(null, e, false);
				}
				else
					e.Effect = DragDropEffects.None;
			}
			
			if (ddExcelLink != null)
			{
				// Only an absolute single-cell link or a DSO link can be dropped.
				if ((!ddExcelLink.IsAbsPath || !ddExcelLink.SingleCell) && !ddExcelLink.IsDSO)
				{
					e.Effect = DragDropEffects.None;
				}
				else
				{
					if (mouseOver.Used)
					{
						mouseOver.Clear();
						Invalidate();
						OnMouseOverChanged();
					}

					e.Effect = DragDropEffects.Copy;
					// With Ctrl held the drop links to the Excel file; plain Copy makes OnDragDrop
					// import a file that is outside the project.
					if ((Control.ModifierKeys & Keys.Control) != 0) e.Effect = DragDropEffects.Link;
				}
			}

			if (ddToolBoxItem != null)
			{
				if (mouseOver.Used)
				{
					mouseOver.Clear();
					Invalidate();
					OnMouseOverChanged();
				}
				
				e.Effect = DragDropEffects.Copy;
				// The line under the pointer becomes the hot line, so a dropped component can be
				// inserted into those bindings.
				LineDTCollection.LineDT line = lineDts.FindLine(ClientPoint.X, ClientPoint.Y);
				if (line != lineDts.hotLine)
				{
					lineDts.hotLine = line;
					toolTip.SetToolTip(this, lineDts.hotLine == null ? null : lineDts.hotLine.ToString());
					Invalidate();
				}
				
				if (lineDts.hotLine != null)
				{
					BindingTransformerBase bt = BindingTransformerAttribute.GetTransformer(ddToolBoxItem.Type);
					// Over a line, the drop is allowed only when the item's type has a binding
					// transformer that accepts the line's bindings.
					if (bt == null || !bt.CanTransform(lineDts.hotLine.Bindings)) e.Effect = DragDropEffects.None;
				} 
				else if ((Control.MouseButtons & MouseButtons.Right) != 0)		// right button down
				{
					// With the right button held, the drop is done at once unless the toolbox item
					// will show its own popup. ddToolBoxItem is saved and restored because
					// OnDragDrop clears all drag fields when it finishes.
					if (!ddEnhancer && !ddToolBoxItem.TBItem.WillShowPopup)
					{
						ddEnhancer = true;
						VToolBoxDragDropItem s = ddToolBoxItem;
						OnDragDrop(e, false);
						ddEnhancerUsed = true;
						ddToolBoxItem = s;
					}
				}
				else
					ddEnhancer = false;
			} 
			
			if (ddSelection != null && ddInterfaceDecl != null)
			{
				// The dragged container must not be dropped onto itself, and the target must be an
				// open container under the pointer.
				if (ddSelection.DirectSelection[0] != mouseOver.Component && mouseOver.Used && mouseOver.Component is IVContainer && ((IVContainer)mouseOver.Component).Sealed == Sealed.Open && mouseOver.Hit == CHit.Component)
				{
					if (((IVContainer)mouseOver.Component).CanDropContent(ddInterfaceDecl, false))
					{
						e.Effect = DragDropEffects.Copy;
					} 
					else
						e.Effect = DragDropEffects.None;
				}
			}
			
			if (ddRepItem != null)
			{
				e.Effect = DragDropEffects.Copy;

				LineDTCollection.LineDT line = lineDts.FindLine(ClientPoint.X, ClientPoint.Y); 
				if (line != lineDts.hotLine)
				{
					lineDts.hotLine = line;
					toolTip.SetToolTip(this, lineDts.hotLine == null ? null : lineDts.hotLine.ToString());
					Invalidate();
				}
				
				if (line != null) 
				{
					// A repository item can go onto a line only when its interface declaration can
					// be transformed into the line's bindings.
					if (ddInterfaceDecl != null && BindingTransformerBase.CanTransform(ddInterfaceDecl, line.Bindings))
					{
						e.Effect = DragDropEffects.Copy;
					} 
					else
						e.Effect = DragDropEffects.None;
				} 
				else 
					ddEnhancer = false;
			}

		}

		/// <summary>
		/// Runs when the binding chooser closes. Tag holds the binding the user picked, or null
		/// when nothing was picked; only that one binding is transformed.
		/// </summary>
		void popC_CloseUp(object sender, PopupClosedEventArgs e)
		{
			try
			{
				VBinding[] bindings = new VBinding[] {transformPopup.Tag as VBinding};
				if (bindings[0] != null)
				{
					if (transformBT != null)
					{
						transformBT.Transform(bindings, transformItem);
						VDesigner.NotifyEditors(this, EditorServiceType.Refresh, container);
					}
					else if (transformInterfaceDecl != null)
					{
						BindingTransformerBase.Transform(transformInterfaceDecl, bindings, transformItem);
						VDesigner.NotifyEditors(this, EditorServiceType.Refresh, container);
					}
				}
			}
			finally
			{
				// The popup state is always cleared, so a failed transform can't leak into the
				// next drop.
				transformPopup = null;
				transformItem = null;
				transformBT = null;
				transformInterfaceDecl = null;
			}
		}

		/// <summary>
		/// Moves the keyboard focus into the popup's first control as soon as it opens.
		/// </summary>
		void popC_Popup(object sender, EventArgs e)
		{
			Syncfusion.Windows.Forms.PopupControlContainer c = sender as PopupControlContainer;
			c.Controls[0].Focus();
		}

		protected override void OnDragDrop(DragEventArgs e)
		{
			OnDragDrop(e, true);
		}

		/// <summary>
		/// byWindows is false when OnDragOver drops early for a held right button; the later real
		/// drop then sees ddEnhancerUsed and skips creating a second instance.
		/// </summary>
		void OnDragDrop(DragEventArgs e, bool byWindows)
		{
			try
			{
				// The drop point is converted to canvas units; subtracting PanPosition divided by
				// zoom below gives the position stored on components.
				Point p = PointToClient(new Point(e.X, e.Y));
				p.X = (int)Math.Round(p.X / zoom);
				p.Y = (int)Math.Round(p.Y / zoom);

				Point pRel;
				SelArea area = FindSelAreaAtMouse(p, out pRel);
				// Dropping onto a family rectangle makes the new component a member of that
				// family; otherwise it gets no family.
				Guid family = (area != null && area.Used && (area.Hit == CHit.Family)) ? area.Family : Guid.Empty;
			
				if (bindToSourceHelper != null)
				{
					try
					{
						if (mouseOver.Used && mouseOver.Component != null && mouseOver.Hit == CHit.Component)
						{
							Point p1d = new Point(e.X, e.Y);
							if (bindToSourceHelper.DragDrop(mouseOver.Component, e, true, this, p1d))
								VDesigner.NotifyEditors(this, EditorServiceType.Refresh, container);
						}
						else
							bindToSourceHelper.DragDrop(null, e, true);
						// The bind-to-source drop handles everything; the inner finally clears the
						// helper and the outer finally clears the other drag fields.
						return;
					}
					finally
					{
						bindToSourceHelper = null;
					}
				}

				if (ddExcelLink != null)
				{
					// BeginUpdate and EndUpdate wrap the workbook and cell creation so the site
					// sees it as one change.
					container.Site.BeginUpdate();
					try
					{
						ExcelWorkbook wb = null;
						ZalrafenUri file = ddExcelLink.GetZalrafenUri(Global.ProjectManager.CurrentProjectFile.UriManager);
						if (file != null)
						{
							// With Copy the file is imported into the project, so the workbook
							// then refers to the copy inside the project.
							if (!file.IsZalrafen && e.Effect == DragDropEffects.Copy)
							{
								file = ImportFile.Import(Global.ProjectManager.CurrentProjectFile.UriManager, DataPool.Windows, file);
								VLog.Info("CE", "You imported an Excel Workbook into your Project.\nMake sure, that you reopen the copy in excel for editing the workbook\nTo do so, select 'Open Excel Workbook' in the context menu of the ExcelWorksheet component",
									VPopup.DesignOnly);
							}

							// A workbook in the container for the same file is reused, so several
							// cells from one workbook share a single component.
							foreach (IVComponent c in container.Components)
							{
								ExcelWorkbook w = c as ExcelWorkbook;

								if (w != null && file.Equals(w.File))
								{
									wb = w;
									break;
								}
							}

							Point pt = p;
							pt.Offset(-(int)Math.Round(PanPosition.X / zoom),
									  -(int)Math.Round(PanPosition.Y / zoom));

							if (wb == null)
							{
								wb = new ExcelWorkbook(container.Site, ddExcelLink.File);
								VComponentDT wbdt = VComponentDT.Get(wb);
								wbdt.Position = pt;
								container.Components.Add(wb);
							}
							wb.File = file;

							// Each dropped cell becomes a new row/column component at the drop
							// point, bound to the workbook through its Workbook property.
							ExcelCellRowCol rc = new ExcelCellRowCol(container.Site, "");
							rc.Row = ddExcelLink.Row1;
							rc.Column = ddExcelLink.Col1;
							rc.SheetNameDD = ddExcelLink.Sheet;
							VComponentDT dt = VComponentDT.Get(rc);
							dt.Position = pt;
							dt.Family = family;
							container.Components.Add(rc);

							VBinding.BindProperty(wb, "Workbook", rc, "Workbook");

							VDesigner.NotifyEditors(this, EditorServiceType.Refresh, container);
						}
					}
					finally
					{
						container.Site.EndUpdate();
					}
				}

				if (ddToolBoxItem != null)
				{
					if (!ddEnhancerUsed || !byWindows)
					{
						// hotLine is kept in a local and written back after CreateInstance, so the
						// line that was under the drop point is still used afterwards.
						LineDTCollection.LineDT line = lineDts.hotLine;
						IVComponent c = VDesigner.ToolBox.CreateInstance(family, ddToolBoxItem.TBItem.ItemType, container, "");
						lineDts.hotLine = line;

						if (c != null)
						{
							container.Components.Add((VComponent)c);
							VComponentDT dt = VComponentDT.Get (c);
							Point pt = p;
							pt.Offset(-(int)Math.Round(PanPosition.X / zoom),
									  -(int)Math.Round(PanPosition.Y / zoom));
							dt.Position = pt;
							VDesigner.NotifyEditors(this, EditorServiceType.Refresh, container);
						}

						if (lineDts.hotLine != null && c != null)
						{
							try
							{
								BindingTransformerBase bt = BindingTransformerAttribute.GetTransformer(c.GetType());
								if (bt != null && bt.CanTransform(lineDts.hotLine.Bindings))
								{
									ICollection filter = bt.FilterBindings(lineDts.hotLine.Bindings);
									VBinding[] bindings = new VBinding[filter.Count];
									filter.CopyTo(bindings, 0);

									// With more than one matching binding the user picks one in a
									// popup; popC_CloseUp runs the transform later with the state
									// stored here.
									if (bindings.Length > 1)
									{
										Syncfusion.Windows.Forms.PopupControlContainer popC = new Syncfusion.Windows.Forms.PopupControlContainer();
										popC.Parent = this;
									
										BindingsPopup bindingsPopup = new BindingsPopup(toolTip, bindings, null, false);
										popC.Controls.Add(bindingsPopup);
										popC.Size = bindingsPopup.Size;
										popC.ForeColor = foreColor;
										popC.BackColor = SystemColors.Window;
										bindingsPopup.Dock = DockStyle.Fill;
										popC.Popup += new EventHandler(popC_Popup);
										popC.CloseUp += new PopupClosedEventHandler(popC_CloseUp);
										bindingsPopup.Tag = null;

										transformPopup = bindingsPopup;
										transformItem = c;
										transformBT = bt;
										transformInterfaceDecl = null;
										popC.ShowPopup(MousePosition);
									} 
									else
									{
										// Otherwise the transformer is applied right away to the
										// hot line's whole binding list.
										bt.Transform(lineDts.hotLine.Bindings, c);
										VDesigner.NotifyEditors(this, EditorServiceType.Refresh, container);
									}
								}
							}
							catch (Exception ex)
							{
								VLog.Error("BIND", "Error inserting Component", ex, VPopup.DesignOnly);
							}
						}
					}
				} 
				else if (ddSelection != null && ddInterfaceDecl != null)
				{
					if (area != null && area.Component is IVContainer && ((IVContainer)area.Component).Sealed == Sealed.Open)
					{
						try
						{
							// The dragged interface container is exchanged into the open container
							// under the drop point.
							VLinkManager.Exchange(ddSelection, area.Component, false);
						}
						catch (Exception ex)
						{
							VLog.Error("CE", "Drag&Drop filling interface failed", ex, VPopup.DesignOnly);
						}
					}
				}
				else if (ddRepItem != null)
				{
					if (!ddEnhancerUsed || !byWindows)
					{
						try
						{
							// An interface dropped onto an open container is imported without a
							// parent; it is used only if the import yields exactly one open
							// container, which is then exchanged into the target.
							if (ddInterfaceDecl != null && area != null && area.Component is IVContainer && ((IVContainer)area.Component).Sealed == Sealed.Open)
							{
								IVComponent[] c = Persistence.ImportSelection(
									ddRepItem.Repository.GetDataReader(ddRepItem),
									null,
									VDesigner.ZalrafenDesigner.UriManager,
									true,
									new UriCollectionEventHandler(Import_Uris),
									null) as IVComponent[];

								if (c != null && c.Length == 1 && c[0] is IVContainer && ((IVContainer)c[0]).Sealed == Sealed.Open)
								{
									VAdvancedSelection sel = new VAdvancedSelection(
										SelectionType.Moveable |
										SelectionType.Copyable |
										SelectionType.Linkable,
										uint.MaxValue);
									sel.Add(c[0]);

									VLinkManager.Exchange(sel, area.Component, false);
								}
							}
							else
							{
								// Otherwise the repository content is imported straight into this
								// container, and family data is cleaned up in case imported
								// families are empty or unknown.
								IVComponent[] c = Persistence.ImportSelection(
									ddRepItem.Repository.GetDataReader(ddRepItem),
									container,
									VDesigner.ZalrafenDesigner.UriManager,
									true,
									new UriCollectionEventHandler(Import_Uris),
									null) as IVComponent[];
								ContentFamilies.Cleanup(container);
								if (c != null)
								{
									for (int i=0; i<c.Length; i++)
									{
										IVComponent cc = c[i];
										VComponentDT dt = VComponentDT.Get(cc);

										// Every imported component is placed at the drop point;
										// auto-arrange in the next paint spreads overlapping ones
										// apart.
										Point pt = p;
										pt.Offset(-(int)Math.Round(PanPosition.X / zoom),
												  -(int)Math.Round(PanPosition.Y / zoom));
										dt.Position = pt;
									}
									// Only a single imported component joins the family under the
									// drop point.
									if (c.Length == 1) VComponentDT.SetFamily(c[0], family);

									if (c.Length == 1 && lineDts.hotLine!=null && ddInterfaceDecl != null 
										&& BindingTransformerBase.CanTransform(ddInterfaceDecl, lineDts.hotLine.Bindings))
									{
										ICollection filter = BindingTransformerBase.FilterBindings(ddInterfaceDecl,  lineDts.hotLine.Bindings);
										VBinding[] bindings = new VBinding[filter.Count];
										filter.CopyTo(bindings, 0);
										if (bindings.Length > 1)
										{
											Syncfusion.Windows.Forms.PopupControlContainer popC = new Syncfusion.Windows.Forms.PopupControlContainer();
											popC.Parent = this;
									
											BindingsPopup bindingsPopup = new BindingsPopup(toolTip, bindings, null, false);
											popC.Controls.Add(bindingsPopup);
											popC.Size = bindingsPopup.Size;
											popC.ForeColor = foreColor;
											popC.BackColor = SystemColors.Window;
											bindingsPopup.Dock = DockStyle.Fill;
											popC.Popup += new EventHandler(popC_Popup);
											popC.CloseUp += new PopupClosedEventHandler(popC_CloseUp);
											bindingsPopup.Tag = null;

											transformPopup = bindingsPopup;
											transformItem = c[0];
											transformBT = null;
											transformInterfaceDecl = ddInterfaceDecl;
											popC.ShowPopup(MousePosition);
										}
										else
											BindingTransformerBase.Transform(ddInterfaceDecl, lineDts.hotLine.Bindings, c[0]);
									}

                                    // The first imported component becomes the selection, so it is
                                    // shown as selected after the refresh.
                                    if (c.Length > 0)
                                    {
                                        selection.Clear();
                                        selection.Add(c[0]);
                                    }

									VDesigner.NotifyEditors(this, EditorServiceType.Refresh, container);
								}
							}
						}
						catch (Exception ex)
						{
							VLog.Error("CE", "Drag&Drop Repository Item failed", ex, VPopup.DesignOnly);
						}
					}
				}

				// ddToolBoxItem is cleared here and again in OnDragLeave, so OnDragOver's early
				// drop path can restore it only in its own local.
				ddToolBoxItem = null;
				bindToSourceHelper = null;
			}
			finally
			{
				OnDragLeave(null);
			}
		}

		/// <summary>
		/// Shows the resource import form for the URIs found in a repository item; a true result
		/// cancels the import, and the main form owns the dialog.
		/// </summary>
		private void Import_Uris(object sender, UriCollectionEventArgs e)
		{
			e.Cancel = VDesigner.ZalrafenDesigner.ShowUriCollectionForm(
				"Import Resources from Repository",
				e.UriCollection,
				UriCollectionFormSizes.Sizes,
				true, false);
			e.UseOwner = VDesigner.ZalrafenDesigner.MainForm;
		}

		#endregion

		#region Selection
		public event EventHandler SelectionChanged;

		/// <summary>
		/// action is the current mouse gesture; while it is set, mouse moves and releases go to it,
		/// and it sets itself back to null when done.
		/// </summary>
		System.Windows.Forms.Timer ctxTimer;
		Action action;
		/// <summary>
		/// Set by UpdateFromSourceSelection to stop SelectionChanged firing in the middle of a
		/// refresh.
		/// </summary>
		bool noSelectionChangedEvents;
		/// <summary>
		/// Set when Ctrl was held while selecting; the advanced selection and the copy selection
		/// then also take selectable components, not just editable ones.
		/// </summary>
		bool selectSingleContentNodes;

		/// <summary>
		/// Copies the plain selection into selectionAdv, whose type follows the Ctrl state.
		/// PaintComponent draws a shadow for every component selectionAdv reports as selected.
		/// </summary>
		private void OnSelectionChanged()
		{
			selectionAdv.Type = selectSingleContentNodes ? SelectionType.Selectable : SelectionType.Editable;
			selectionAdv.BeginUpdate();
			selectionAdv.Clear();
			foreach (IVComponent c in selection) selectionAdv.Add(c);
			selectionAdv.EndUpdate();
			if (!noSelectionChangedEvents && SelectionChanged != null) SelectionChanged(this, EventArgs.Empty);
		}

		VAdvancedSelection selectionAdv = new VAdvancedSelection(SelectionType.Editable, uint.MaxValue);

		/// <summary>
		/// The editor selection as IVComponent items in click order; Selection and
		/// SelectionInContent return copies of it.
		/// </summary>
		ArrayList selection = new ArrayList();

		public object[] Selection
		{
			get { return selection.ToArray(); }
		}

		public object[] SelectionInContent
		{
			get { return selection.ToArray(); }
		}

		/// <summary>
		/// Returns the component only when exactly one item is selected; with none or several it
		/// returns null.
		/// </summary>
		public VComponent GetTheSingleSelection()
		{
			if (selection.Count != 1) return null;
			return (VComponent)selection[0];
		}

		public void SetSelection(IVComponent component)
		{
			selection.Clear();
			if (component != null)
			{
				selection.Add(component);
				BringIntoView(component);
			}
			Invalidate();
			OnSelectionChanged();
		}

		/// <summary>
		/// Pans only for components directly inside the edited container with a known rectangle. It
		/// returns true even when no panning was needed.
		/// </summary>
		internal bool BringIntoView(IVComponent component)
		{
			if (component != null && component.Parent == container)
			{
				VComponentDT dt = VComponentDT.Get(component);
				Rectangle r = dt.RectangleContent;
				if (!r.IsEmpty)
				{
					// The view is the client area less ScrollPadding on each side, turned into
					// canvas units by dividing by zoom and moving by the pan.
					Rectangle view = ClientRectangle;
					view.Width -= 2 * ScrollPadding;
					view.Height -= 2 * ScrollPadding;
					view.Width = (int)Math.Round(view.Width / zoom);
					view.Height = (int)Math.Round(view.Height / zoom);
					view.Offset(-(int)(PanPosition.X / zoom), -(int)(PanPosition.Y / zoom));

					if (!view.Contains(r))
					{
						int dx = 0;
						int dy = 0;
						// A component wholly left of the view is moved to the padding. At zoom 1
						// with view.Left 0, Right -50 and Width 40, dx is 90 plus padding, so its
						// left edge lands at the padding; a partly visible component is not moved
						// on that axis.
						if (r.Right < view.Left) dx = (int)((view.Left - r.Right + r.Width) * zoom) + ScrollPadding;
						else if (r.Left > view.Right) dx = (int)((view.Right - r.Left - r.Width) * zoom) - ScrollPadding;

						if (r.Bottom < view.Top) dy = (int)((view.Top - r.Bottom + r.Height) * zoom) + ScrollPadding;
						else if (r.Top > view.Bottom) dy = (int)((view.Bottom - r.Top - r.Height) * zoom) - ScrollPadding;

						PanPosition = new Point(PanPosition.X + dx, PanPosition.Y + dy);
					}
					return true;
				}
			}
			return false;
		}

		private void SelectWithModifiers(IVComponent component, bool toggle)
		{
			// The Result component of a resource container can never be selected this way.
			if (component == ResultComponent) return;

			Keys modifiers = Control.ModifierKeys;
			// Without Shift the click starts a new selection; with Shift it adds to the present
			// one.
			if ((modifiers & Keys.Shift) == 0) selection.Clear();
			selectSingleContentNodes = (modifiers & Keys.Control) != 0;

			if (component != null)
			{
				// toggle adds an unselected component and removes a selected one; without toggle a
				// click only adds.
				if (toggle)
				{
					if (selection.Contains(component)) selection.Remove(component);
					else selection.Add(component);
				}
				else if (!selection.Contains(component))
					selection.Add(component);
			}
			Invalidate();
			OnSelectionChanged();
		}

		/// <summary>
		/// Fires once per right press: the timer is stopped first, then the menu is opened if a
		/// context-menu action is still current.
		/// </summary>
		private void ctxTimer_Tick(object sender, EventArgs e)
		{
			ctxTimer.Stop();
			if (action is ContextMenuAction)
			{
				((ContextMenuAction)action).TimerElapsed();
			}
		}

		/// <summary>
		/// The check keeps the depth from going past uint.MaxValue.
		/// </summary>
		private void IncreaseDepth() { if (sourceSelection.Depth < uint.MaxValue) sourceSelection.Depth ++;	 }
		/// <summary>
		/// The depth never goes below 1.
		/// </summary>
		private void DecreaseDepth() { if (sourceSelection.Depth > 1){sourceSelection.Depth--;}			 }
		private void MaximumDepth()  { sourceSelection.Depth = uint.MaxValue;								 }
		private void MinimumDepth()  { sourceSelection.Depth = 1;											 }
		
		/// <summary>
		/// Numpad plus and minus change how deep the source selection follows bindings; the Updated
		/// event then redraws the canvas.
		/// </summary>
		protected override void OnKeyDown(KeyEventArgs e)
		{
			switch (e.KeyCode)
			{
				case Keys.Add:
					IncreaseDepth();
					break;
				case Keys.Subtract:
					DecreaseDepth();
					break;
			}
			base.OnKeyDown(e);
		}

		public event EventHandler WantDown;
		public event EventHandler WantUp;

		protected override bool ProcessCmdKey(ref Message msg, Keys keyData)
		{
			return base.ProcessCmdKey (ref msg, keyData);
		}

		#endregion

		#region Painting

		/// <summary>
		/// Bounds of everything drawn, in canvas units; OnPaint resets them to opposite extremes
		/// and turns them into EditArea.
		/// </summary>
		private int editMinX, editMinY, editMaxX, editMaxY;

		LineDTCollection lineDts;

		/// <summary>
		/// Set by PaintComponent when a component's rectangle changed; OnPaint then recalculates
		/// family sizes and paints again.
		/// </summary>
		bool rearrange;

		/// <summary>
		/// Widens the painted bounds to include r; it only grows them.
		/// </summary>
		private void SetEditAreaGrow(Rectangle r)
		{
			if (r.Left < editMinX) editMinX = r.Left;
			if (r.Right > editMaxX) editMaxX = r.Right;
			if (r.Top < editMinY) editMinY = r.Top;
			if (r.Bottom > editMaxY) editMaxY = r.Bottom;
		}

		/// <summary>
		/// Each paint rebuilds the hit areas, draws families, components and lines, then
		/// auto-arranges. Layout changes start another paint, so positions settle over a few
		/// paints.
		/// </summary>
		protected override void OnPaint(PaintEventArgs e)
		{
			try
			{
				rearrange = false;
				editMinX = int.MaxValue;
				editMinY = int.MaxValue;
				editMaxX = int.MinValue;
				editMaxY = int.MinValue;

				// Hit areas are rebuilt during painting; between paints the mouse and drag
				// handlers search those from the last paint.
				ClearSelAreas();
				
				Graphics g = e.Graphics;
				System.Drawing.Drawing2D.Matrix mx = g.Transform;
				int x = PanPosition.X;
				int y = PanPosition.Y;
				
				// A pan outside ±100000 is drawn as 0 but is not written back to PanPosition.
				if (x <  -100000 || x > 100000) x = 0;
				if (y <  -100000 || y > 100000) y = 0;
				
				// Drawing happens in canvas units: translate by the pan in pixels, then scale by
				// zoom, so screen equals pan plus zoom times canvas.
				g.TranslateTransform(x, y);
				g.ScaleTransform(zoom, zoom);

				// High-quality smoothing is used only when zoomed out.
				if (zoom < 1) g.SmoothingMode = SmoothingMode.HighQuality;
				else g.SmoothingMode = SmoothingMode.Default;
				
				bool anyComponents = false;
				if (container != null)
				{
					foreach (ContentFamily cf in VComponentDT.Get(container).Families)
					{
						if (!visibleFamilies.ContainsKey(cf.ID)) continue;

						cf.Paint(e.Graphics, familyBrush, familyBorderPen);
						Rectangle r = cf.Rectangle;

						// Families are registered with no component; FindSelAreaAtMouse checks
						// them after components, so a click inside a member hits the member first.
						SelArea area = AddSelArea(r, null, false);
						if (r.Left < editMinX) editMinX = r.Left;
						// Family bounds add one pixel on the right and bottom, unlike components,
						// which go through SetEditAreaGrow.
						if (r.Right >= editMaxX) editMaxX = r.Right+1;
						if (r.Top < editMinY) editMinY = r.Top;
						if (r.Bottom >= editMaxY) editMaxY = r.Bottom+1;
						area.Family = cf.ID;
					}
				}
				
				Point p =  Point.Empty;
				if (components != null)
				{
					int len = components.Length;
					for (int i = 0; i < len; i++)
					{
						anyComponents = true;
                        // p carries the running layout point between components; PaintComponent
                        // moves it right only for linkables.
                        p = PaintComponent(g, components[i], expandable[i], typeOfInterests[i], p);
					}
				}

				if (needCreateLine)
				{
					// Lines are built after the components are painted, because each line reads
					// the component rectangles that PaintComponent has just stored.
					lineDts.CreateLines(sourceSelection.AllBindings, substitions);
					needCreateLine = false;
				}

				lineDts.PaintAll(e.Graphics, forePen, foreBrush, forePenHighLight, foreBrushHighLight, zoom);
				
				// EditArea is in screen pixels, so the canvas bounds are multiplied by zoom; with
				// no components it shrinks to one pixel.
				if(anyComponents) EditArea = new Rectangle((int)(editMinX * zoom), (int)(editMinY * zoom), (int)((editMaxX - editMinX) * zoom), (int)((editMaxY - editMinY) * zoom));
				else EditArea = new Rectangle(0, 0, 1, 1);

				// No auto-arrange while items are being dragged, so items can pass over each other
				// until the button is released.
				if((!(action is ItemDragAction)) && AutoArrangeItems())
				{
					Invalidate();
				}

				// Lets the current action draw on top, such as the rubber band of SelectAction.
				if (action != null) action.PostPaint(e);

				// The transform is restored before the base paint, which draws in screen pixels.
				g.Transform = mx;
				
				base.OnPaint(e);
				if (rearrange)
				{
					rearrange = false;
					CalcFamilySizes();
					Invalidate();
				}
			}
			catch (Exception ex) 
			{
				// Paint errors are only logged at debug level, so a failing paint leaves a partial
				// picture but no dialog.
				if (VLog.IsDebugLevel) VLog.Debug("CE", "OnPaint: " + ex.Message);
			}
		}

		/// <summary>
		/// Resizes every family of the container to fit its visible members.
		/// </summary>
		private void CalcFamilySizes()
		{
			if(container != null)
			{
				ContentFamilies cfamilies = VComponentDT.Get(container).Families;
				cfamilies.CalcSizes(visibleComponents);
			}
		}

		/// <summary>
		/// Returns true when anything moved. It first separates overlapping members inside each
		/// family, then treats each visible family and each component without a family as one block
		/// and separates overlapping blocks.
		/// </summary>
		private bool AutoArrangeItems() 
		{
			ContentFamilies cfamilies  = VComponentDT.Get(container).Families;

			Rectangle rect1, rect2;
			bool anyChange = false;
			bool continueCheck = false;
			bool famChanged = false;

			int complen = components == null ? 0 : components.Length;
			// Collision (intersect) of resources in families				
			foreach(ContentFamily cfam in cfamilies)
			{
				famChanged = false;
				do
				{
					continueCheck = false;

					for(int i1 = 0; i1 < complen; i1++)
					{
						// Substituted components are not drawn, so they are left out of the
						// overlap checks.
						if (substitions.ContainsKey(components[i1])) continue;

						VComponentDT dt1 = VComponentDT.Get(components[i1]);
						if(dt1.Family != cfam.ID) continue;
						rect1 = dt1.RectangleContent;
						
						for(int i2 = i1+1; i2 < complen; i2++)
						{
							if (substitions.ContainsKey(components[i2])) continue;

							VComponentDT dt2 = VComponentDT.Get(components[i2]);
							if(dt2.Family != dt1.Family) continue;
							rect2 = dt2.RectangleContent;
							
							if(rect1.IntersectsWith(rect2))
							{
								// Two rectangles overlap only when rect2 starts left of rect1's
								// right edge and above its bottom edge, so both shifts are
								// negative; their negation pushes rect2 right or down to an
								// 18-pixel gap.
								int shiftX = rect2.Left - rect1.Right - 2 - 16;
								int shiftY = rect2.Top - rect1.Bottom - 2 - 16;
								
								Point pos = dt2.Position;
									
								// The shift nearer zero is used. For rect1 (0,0,40,50) and rect2
								// (30,10,40,50), shiftX is -28 and shiftY is -58, so rect2 moves
								// right by 28 to x 58. Texture mappings always move sideways.
								if(shiftX >= shiftY || dt2.Component is TextureMappingBase)
								{
									rect2.Offset(-shiftX, 0);
									pos.Offset(-shiftX, 0);
								}
								else
								{
									rect2.Offset(0, -shiftY);
									pos.Offset(0, -shiftY);
								}

								dt2.Position = pos;
								dt2.RectangleContent = rect2;
								// Moving one pair can create a new overlap, so the family is
								// checked again until one full pass moves nothing.
								continueCheck = true;
								anyChange = true;
								famChanged = true;
							}
						}
					}
				}
				while(continueCheck);
			
				// The family rectangle is resized after its members move, before families are
				// compared with each other.
				if(famChanged) CalcFamilySizes();
			}
			
			if(anyChange) CalcFamilySizes();
				
			List<Rectangle> intersect = new List<Rectangle>();
			List<object > intersectDTs = new List<object>();
			
			foreach(ContentFamily cfam in cfamilies)
			{
				if (!visibleFamilies.ContainsKey(cfam.ID)) continue;
				// intersect and intersectDTs are parallel lists: rectangle and owner, either a
				// ContentFamily or a VComponentDT.
				intersect.Add(cfam.Rectangle); intersectDTs.Add(cfam);
			}

			// add !substitions components to intersection arrays
			//  (all components without family)
			for(int i = 0; i < complen; i++)
			{
				if (substitions.ContainsKey(components[i])) continue;

				VComponentDT dt = VComponentDT.Get(components[i]);
				if(dt.Family == Guid.Empty)
				{
					intersect.Add(dt.RectangleContent); intersectDTs.Add(dt);
				}
			}
			
			do
			{
				continueCheck = false;
				int count = intersect.Count;

				for(int i1 = 0; i1 < count; i1++)
				{
					for(int i2 = i1 + 1; i2 < count; i2++)
					{
						rect1 = intersect[i1];
						rect2 = intersect[i2];

						// shift minimum X or Y distance:
						if(rect1.IntersectsWith(rect2))
						{
							int shiftX = rect2.Left - rect1.Right - 2 - 16;
							int shiftY = rect2.Top - rect1.Bottom - 2 - 16;

							int xShift = 0;
							int yShift = 0;

							// Here the smaller absolute shift wins: in the example above Abs(-28)
							// < Abs(-58) gives a move of 28 to the right. When both are equal the
							// block moves down.
							if(Math.Abs(shiftX) < Math.Abs(shiftY)) xShift = -shiftX;
							else yShift = -shiftY;
								
							rect2.Offset(xShift, yShift);
							// A component block moves its own position and rectangle; a family
							// moves all its members through Shift.
							if(intersectDTs[i2] is VComponentDT)
							{
								Rectangle newComponentRect = ((VComponentDT)intersectDTs[i2]).RectangleContent;
								Point pos = ((VComponentDT)intersectDTs[i2]).Position;

								pos.Offset(xShift, yShift);
								newComponentRect.Offset(xShift, yShift);

								((VComponentDT)intersectDTs[i2]).Position = pos;
								((VComponentDT)intersectDTs[i2]).RectangleContent = newComponentRect;
							}
							else
							{
								((ContentFamily)intersectDTs[i2]).Shift(cfamilies.Owner, xShift, yShift);
							}
							
							// The moved rectangle is written back so later pairs in this pass
							// compare against the new place.
							intersect[i2] = rect2;
							continueCheck = true;
							anyChange = true;
						}
					}
				}
			}
			while(continueCheck);
			
			if(anyChange)
			{
				// Moved components change line end points, so lines are recalculated without
				// rebuilding them.
				lineDts.RecalcLines();
				CalcFamilySizes();
				Invalidate();
			}
			return anyChange;
		}

		/// <summary>
		/// Chooses between full annotation boxes and a small corner marker on components that have
		/// an annotation.
		/// </summary>
		public bool ShowAnnotations
		{
			get { return showAnnotations; }
			set 
			{
				if (showAnnotations != value) 
				{
					showAnnotations = value; 
					Invalidate();
				}
			}
		}

		/// <summary>
		/// Draws one component and registers its hit area. For linkables the result is the incoming
		/// point moved right by the drawn width plus 10; for other components the incoming point is
		/// returned unchanged.
		/// </summary>
		private Point PaintComponent(Graphics g, IVComponent component, ExpandableMode exp, TypeOfInterest typeOfInterest, Point pos)
		{
			if (substitions.ContainsKey(component))
				return pos;

			bool isLinkable = component is VLinkable;
			Point st = pos;

			VComponentDT dt = VComponentDT.Get(component);
			// A small cell needs both the component's own flag and the global small-icon setting;
			// linkables are never small.
			bool isSmall = !isLinkable && dt.SmallInCE;
			if (!VDesigner.Config.TreeEditors.CESmallIcons) isSmall = false;
			
			int xs = XSize;
			int ys = YSize;
			
			int xi = XIcon;
			int yi = YIcon;
			
			if (isSmall)
			{
				xs = xs-16;
				ys = ys-16;
				xi = xi-16;
				yi = yi-16;
			}

			if (!isLinkable) pos = dt.Position;

			System.Drawing.Image image = dt.Icon.Image;
	
			string strText = component == ResultComponent ? "" : component.Name;
			if (strText != null) strText = strText.Trim();
			if (strText == null || strText.Length == 0) strText = "";

			// A small, unnamed, non-expandable component is drawn without the vertical braces.
			bool hideExpand = isSmall && strText == string.Empty && ((exp & ExpandableMode.Expandable) == 0);
			
			Rectangle textRect = Rectangle.Empty;
			Rectangle imageRect = Rectangle.Empty;
			Rectangle compRect = Rectangle.Empty;
			bool paintText = false;
	
			
			if (isLinkable)
			{
				int textX = (int)g.MeasureString(strText, this.Font).Width;

				//size with text
				textRect = new Rectangle(dt.Position, new Size(textX + 3, ys));
				textRect.Offset(-xs / 2, -ys / 2);
				textRect.Offset(xs, 0);
				paintText = true;
				
				compRect = new Rectangle(dt.Position, new Size(xs + textRect.Width, ys));
				compRect.Offset(-xs / 2, -ys / 2);
				
				imageRect = new Rectangle(compRect.X + 4, compRect.Y + 4, xi, yi);
			} 
			else 
			{
				SizeF sf = g.MeasureString(strText, this.Font);
				textRect = new Rectangle(pos.X, pos.Y, (int) sf.Width , (int) sf.Height);
				// The text is centred under pos with its top half a cell below it. With pos
				// (100,100) and text 60 by 14, the rectangle becomes (68,118,64,16) after the
				// inflate.
				textRect.Offset(-textRect.Width/2, (ys)/2 );

				textRect.Inflate(2, 1);
			
				if (image != null) 
				{
					compRect = new Rectangle(pos.X - (xs/2), pos.Y - (ys/2), xs, ys);
					imageRect = new Rectangle(compRect.X + 4, compRect.Y + 4, xi, yi);
					
					// The cell is stretched down to the text's bottom and widened evenly when the
					// text is wider. In the example (81,81,39,39) becomes (69,81,63,53).
					compRect.Height = compRect.Height + (textRect.Bottom - compRect.Bottom);
					if (textRect.Width > compRect.Width) {
						compRect.Inflate((textRect.Width - compRect.Width)/2, 0);
					}
				} 
				else
				{
					// Without an icon the component is just its text rectangle.
					compRect = textRect;
					imageRect = Rectangle.Empty;
				}
				paintText = true;
			}

			// The rectangle is stored for hit testing, lines and auto-arrange; a change sets
			// rearrange so OnPaint recomputes family sizes and paints again.
			if (dt.RectangleContent != compRect)
			{
				rearrange = true;
				dt.RectangleContent = compRect;
			}

			SetEditAreaGrow(compRect);

			SelArea area = AddSelArea(compRect, component , false);
			area.TextRectangle = textRect;

			// The component under the pointer is drawn with the highlight pens and brush.
			bool hilite = (area.Component == mouseOver.Component) && (mouseOver.Hit == CHit.Component);
			Pen p = hilite ? forePenHighLight :  forePen;
			Pen pc = hilite ? forePenHighLight :  forePenComp;
			Brush b = hilite ? foreBrushHighLight :  foreBrush;
			
			if (component!=ResultComponent) 
			{
				if (isLinkable) 
				{

					PaintHelper.DrawBracesWithCollapsed(g, p, compRect, (exp & ExpandableMode.Expandable) != 0, 2);
					
					// Scene ports and interface containers get extra horizontal lines between the
					// braces.
					if (component is ScenePortBase || component is IVContainer && ((IVContainer)component).IsInterfaceContainer) 
					{
						g.DrawLine(p, compRect.Left + 7, compRect.Top, compRect.Right - 7, compRect.Top);
						g.DrawLine(p, compRect.Left + 7, compRect.Bottom, compRect.Right - 7, compRect.Bottom);
					}

					if( dt.SelectionMode == Zalrafen.Kernel.CModel.SelectionMode.Direct)
						PaintHelper.DrawShadow(g, compRect);
				}
				else
				{
					if (!hideExpand) 
					{
						PaintHelper.DrawBracesVerticalWithCollapsed(g, pc, compRect, (exp & ExpandableMode.Expandable) != 0, 2);
						if (component is IVContainer && ((IVContainer)component).IsInterfaceContainer) 
						{
							g.DrawLine(pc, compRect.Left, compRect.Top + 7, compRect.Left, compRect.Bottom - 7);
							g.DrawLine(pc, compRect.Right, compRect.Top + 7, compRect.Right, compRect.Bottom - 7);
						}
					}
					
					// Open containers show a small triangle at the top centre. FindSelAreaAtMouse
					// treats the top strip there as the arrow, used to drag the container out or
					// to descend into it.
					if (component is IVContainer && ((IVContainer)component).Sealed == Sealed.Open) 
					{
						int middle = compRect.Width / 2;
						int s = isSmall ? 4 : 6;
						Point[] p3pt = new Point[] { 
													   new Point(compRect.Left + middle - s, compRect.Top), 
													   new Point(compRect.Left + middle + s, compRect.Top), 
													   new Point(compRect.Left + middle, compRect.Top + s),
													   new Point(compRect.Left + middle - s, compRect.Top) };
						g.FillPolygon(hilite && mouseOver.OnArrow ? foreBrushHighLight : foreBrush, p3pt);

						// While an interface is being dragged, every interface container other
						// than the dragged one is framed twice, in red when under the pointer, to
						// show where it can be dropped.
						if (ddInterfaceDecl != null && (ddSelection == null || ddSelection.DirectSelection[0] != component) && ((IVContainer)component).IsInterfaceContainer)
						{
							if (hilite)
							{
								Rectangle frame=compRect;
								g.DrawRectangle(Pens.Red, frame);
								frame.Inflate(1, 1);
								g.DrawRectangle(Pens.Red, frame);
							}
							else
							{
								Rectangle frame=compRect;
								g.DrawRectangle(p, frame);
								frame.Inflate(1, 1);
								g.DrawRectangle(p, frame);
							}
						}
					}
				}
				
				if (dt.AnnotationCE != null)
				{
					if (!showAnnotations)
					{
						PaintHelper.DrawAnnotationCorner(g, compRect);
					} 
					else
					{
						bool pointerEnd = true;
						bool closeBox = area.Component == mouseOver.Component && mouseOver.Hit == CHit.AnnoClose;
					
						// The annotation box is stored relative to the component, so it is moved
						// by the component's location before it is hit-tested.
						HieraryEditor.PaintAnnotationBox(dt.AnnotationCE, this.Font, g, compRect, dt, p, b, pointerEnd, true, closeBox);
						Rectangle annotationArea = dt.AnnotationBoxCE;
						annotationArea.Offset (compRect.X, compRect.Y);
						if (component!=null) 
						{
							// Annotation areas are registered with isAnno true; FindSelAreaAtMouse
							// checks them before any component.
							AddSelArea(annotationArea, component, true);
						}
						else
							AddSelArea(annotationArea, component, true);

						SetEditAreaGrow(annotationArea);
					}
				}
			}

			Rectangle r = compRect;
			r.Inflate(2, 2);
			Point pp = PanPosition;
			// The name-selected frame is drawn only when the inflated rectangle, moved by the pan,
			// meets the client area.
			r.Offset(pp.X, pp.Y);
			
			if (r.IntersectsWith(ClientRectangle) && ((VComponent)component).OnCheckNameSelected())
			{
				Point pn = PanPosition;
				r.Offset(-pn.X, -pn.Y);
				g.DrawRectangle(HieraryEditor.selAnimPen, r);
			}

			if (paintText) 
			{
				// Externalized components have their name drawn in red.
				if ((component is IExternalizable)&&(((IExternalizable)component).Externalized))
					g.DrawString(strText, this.Font, Brushes.Red, textRect, stringFormat);
				else
					g.DrawString(strText, this.Font, b, textRect, stringFormat);
			}
			
			if (image != null) 
			{
				try
				{
					InterpolationMode im = g.InterpolationMode;
					if (isSmall)
					{
						// Small icons are scaled down with bicubic filtering; the previous mode is
						// restored afterwards.
						g.InterpolationMode = InterpolationMode.HighQualityBicubic;
						g.DrawImage(image, imageRect);
						g.InterpolationMode = im;
					} 
					else
						g.DrawImage(image, imageRect);
				}
				catch (Exception){}
			}
			// Components of no interest are faded with a 150-alpha layer in the family colour or
			// the background colour, unless they are highlighted.
			if (!hilite && typeOfInterest == TypeOfInterest.None)
			{
				Rectangle rc = compRect;
				rc.Inflate(2, 2);

				if (dt.Family != Guid.Empty) g.FillRectangle(new SolidBrush(Color.FromArgb(150, familyColor)), rc);
				else g.FillRectangle(new SolidBrush(Color.FromArgb(150, backColor)), rc);
			}

			if (selection.Contains(component))
			{
				Rectangle r2 = compRect;
				r2.Inflate(-2, -2);
				// A selected linkable with more than one link is also filled with the translucent
				// selection brush.
				if(isLinkable && ((VLinkable)component).Links.Count > 1) g.FillRectangle(selected1BrushTr, r2);
				g.DrawRectangle(selected1Pen, r2);
			}

			if (!(component is VLinkable) &&
				(selectionAdv.IsSelected((VComponent)component) != Zalrafen.Kernel.CModel.SelectionMode.None))
			{
                PaintHelper.DrawShadow(g, compRect);
			}
			
			Rectangle r1 = compRect;
			r1.Width = r1.Width + 1;
			r1.Height = r1.Height + 1;
			// The drawn rectangle is cut out of the clip, so anything painted later, including all
			// binding lines, stays off this component.
			g.SetClip(r1, CombineMode.Exclude);

			if (isLinkable)
			{
				pos.X = pos.X + ((compRect.Width + 10) ); 
				return pos;
			} 
			return st;
		}
		#endregion

		#region Mouse handling

		/// <summary>
		/// Canvas scale between 0.2 and 1, changed only by the mouse wheel and stored per container
		/// by the Container setter.
		/// </summary>
		float zoom = 1;
		SelArea overAnno;
		/// <summary>
		/// Which edges of the annotation under the pointer a drag will resize; All means the drag
		/// moves the whole box.
		/// </summary>
		AnnoSize annoSize;
		bool annoMoving;
		int annoMoveStartX;
		int annoMoveStartY;
		Rectangle annoRect;
		/// <summary>
		/// The open inline text editor, if any; mouse releases are ignored while it is set, and a
		/// zoom change commits it first.
		/// </summary>
		LabelEdit labelEdit;

		public event MouseEventHandler ContextMenuOnContent;

		public Zalrafen.Kernel.CModel.IVComponent MouseOver
		{
			get { return mouseOver.Used ? mouseOver.Component : null; }
		}

		public event EventHandler MouseOverChanged;

		private void OnMouseOverChanged()
		{
			if (MouseOverChanged != null) MouseOverChanged(this, EventArgs.Empty);
		}

		/// <summary>
		/// Each wheel notch of 120 changes zoom by 0.06, within 0.2 to 1.
		/// </summary>
		protected override void OnMouseWheel(MouseEventArgs e)
		{
			if (ClientRectangle.Contains(e.X, e.Y))
			{
				float newZoom = zoom + e.Delta / 2000f;
				if (newZoom > 1f) newZoom = 1f;
				else if (newZoom < 0.2f) newZoom = 0.2f;

				if (newZoom != zoom)
				{
					if (labelEdit != null) labelEdit.Commit();

					// The pan is adjusted so the canvas point under the pointer stays put. From
					// zoom 1 to 0.5 with the pointer at x 200 and pan 0, oldX is 200 and newX 400,
					// so the pan grows by 100 and (200 - 100) / 0.5 is again 200.
					Point pan = PanPosition;
					float oldX = (e.X - pan.X) / zoom;
					float oldY = (e.Y - pan.Y) / zoom;
					float newX = (e.X - pan.X) / newZoom;
					float newY = (e.Y - pan.Y) / newZoom;

					// EditArea is in screen pixels, so it is rescaled by newZoom / zoom together
					// with the pan.
					Rectangle area = EditArea;
					area.X = (int)(area.X / zoom * newZoom);
					area.Y = (int)(area.Y / zoom * newZoom);
					area.Width = (int)(area.Width / zoom * newZoom);
					area.Height = (int)(area.Height / zoom * newZoom);
					EditArea = area;

					pan.X += (int)Math.Round((newX - oldX) * newZoom);
					pan.Y += (int)Math.Round((newY - oldY) * newZoom);
					PanPosition = pan;
					zoom = newZoom;
					Invalidate();
				}
			}
		}

		protected override void OnMouseMove(MouseEventArgs e)
		{
			MouseEventArgs original = e;
			// From here on e is in canvas units with the pan still included, while the base class
			// gets the original event.
			e = new MouseEventArgs(e.Button, e.Clicks, (int)Math.Round(e.X / zoom), (int)Math.Round(e.Y / zoom), e.Delta);

			if (annoMoving)
			{
				int dx = e.X - annoMoveStartX;
				int dy = e.Y - annoMoveStartY;
				int x = annoRect.X;
				int y = annoRect.Y;
				int w = annoRect.Width;
				int h = annoRect.Height;

				VComponentDT dt = VComponentDT.Get(overAnno.Component);
				if (dt != null)
				{
					// A drag from the middle of the box moves it by the pointer offset since the
					// press.
					if (annoSize == AnnoSize.All)
					{
						dt.AnnotationBoxCE = new Rectangle(x + dx, y + dy, w, h);
						Invalidate();
					}
					else
					{
						if ((annoSize & AnnoSize.W) != 0)
						{
							// Resizing never makes the box smaller than 16. With width 40 and a
							// west drag of 30, width becomes 16 and x moves by 24, so the east
							// edge stays put.
							if (w - dx > 16) { x += dx; w -= dx; }
							else { x += dx + (w - dx - 16); w = 16; }
						}
						if ((annoSize & AnnoSize.E) != 0)
						{
							if (w + dx > 16) w += dx;
							else w = 16;
						}
						if ((annoSize & AnnoSize.N) != 0)
						{
							if (h - dy > 16) { y += dy; h -= dy; }
							else { y += dy + (h - dy - 16); h = 16; }
						}
						if ((annoSize & AnnoSize.S) != 0)
						{
							if (h + dy > 16) h += dy;
							else h = 16;
						}
						dt.AnnotationBoxCE = new Rectangle(x, y, w, h);
						Invalidate();
					}
					base.OnMouseMove(original);
					return;
				}
				// A missing component stops the annotation drag, and the move falls through to
				// normal handling.
				annoMoving = false;
			}

			if (action != null)
			{
				action.OnMouseMove(e);
			}
			else
			{
				Point pRel;
				SelArea area = FindSelAreaAtMouse(new Point(e.X, e.Y), out pRel);

				// SelArea.Equals compares content, so the tooltip and repaint are updated only
				// when the target really changes.
				if (!object.Equals(area, mouseOver))
				{
					if (area != null)
					{
						mouseOver.Copy(area);
						VComponent vc = area.Component as VComponent;
						if (vc != null)
						{
							string tip = vc.GetToolTip();
							if (area.OnArrow && area.Component is IVContainer && ((IVContainer)area.Component).Sealed == Sealed.Open)
								tip = tip + "\nDrag arrow to Drag&Drop this container";

							VComponentDT dt = VComponentDT.Get(vc);
							if (area.Hit == CHit.Annotation)
							{
								tip = "Annotation of\n" + tip;
								if (vc is VLinkable) tip = tip.Replace("\nDouble click on arrow to enter", "");
								tip = tip + "\nDouble click to edit";
							}
							else if (area.Hit == CHit.AnnoClose)
							{
								tip = tip + "\nDelete annotation";
							}
							else if (dt.AnnotationCE != null && !showAnnotations)
							{
								// A hidden annotation is added to the component's tooltip.
								tip = tip == null ? dt.AnnotationCE : tip + "\n" + dt.AnnotationCE;
							}
							toolTip.SetToolTip(this, tip);
						}
						else
							toolTip.SetToolTip(this, null);
					}
					else
						mouseOver.Clear();

					Invalidate();
					OnMouseOverChanged();
				}

				if (!annoMoving && area != null && area.IsAnnotation)
				{
					overAnno = area;
					// A pointer within about 3 pixels of an annotation edge selects that edge for
					// resizing; corners combine two edges and get a diagonal cursor.
					bool west = pRel.X < 3;
					bool east = pRel.X > area.Rectangle.Width - 4;
					bool north = pRel.Y < 3;
					bool south = pRel.Y > area.Rectangle.Height - 4;

					annoSize = AnnoSize.None;
					if (west) annoSize |= AnnoSize.W;
					if (east) annoSize |= AnnoSize.E;
					if (north) annoSize |= AnnoSize.N;
					if (south) annoSize |= AnnoSize.S;

					if (north && east || south && west) Cursor = Cursors.SizeNESW;
					else if (north && west || south && east) Cursor = Cursors.SizeNWSE;
					else if (north || south) Cursor = Cursors.SizeNS;
					else if (west || east) Cursor = Cursors.SizeWE;
					else
					{
						Cursor = Cursors.Default;
						annoSize = AnnoSize.All;
					}
				}
				else
				{
					Cursor = Cursors.Default;
					annoSize = AnnoSize.None;
				}

				// Lines are hit-tested only over empty space or a family, so a component above a
				// line takes the hover.
				LineDTCollection.LineDT line = (area == null || area.Hit == CHit.Family) ? lineDts.FindLine(e.X, e.Y) : null;
				if (line != lineDts.hotLine)
				{
					lineDts.hotLine = line;
					toolTip.SetToolTip(this, lineDts.hotLine == null ? null : lineDts.hotLine.ToString());
					Invalidate();
				}
			}
			base.OnMouseMove(original);
		}

		protected override void OnMouseDown(MouseEventArgs e)
		{
			MouseEventArgs original = e;
			e = new MouseEventArgs(e.Button, e.Clicks, (int)Math.Round(e.X / zoom), (int)Math.Round(e.Y / zoom), e.Delta);
			// The base class gets the original event before anything else runs, including the
			// early returns below.
			base.OnMouseDown(original);

			if (action != null)
			{
				action.OnMouseDown(e);
				return;
			}

			Point pRel;
			SelArea area = FindSelAreaAtMouse(new Point(e.X, e.Y), out pRel);

			// The back button asks the owner to go up a level, the forward button to descend into
			// the container under the pointer.
			if (e.Button == MouseButtons.XButton1 && WantUp != null)
			{
				WantUp(this, null);
				return;
			}

			if (e.Button == MouseButtons.XButton2 && area != null && area.Component is IVContainer)
			{
				if (WantDown != null) WantDown(this, new SubItemEventArgs((IVContainer)area.Component, null));
				return;
			}

			if (e.Button == MouseButtons.Left && e.Clicks == 2 && (area == null || !area.IsAnnotation))
			{
				bool goDown = false;
				if (area != null && area.Component is IVContainer)
				{
					// Linkable containers use the OnArrow flag from hit testing; other containers
					// use a 12 by 6 strip centred at the top of their rectangle.
					if (area.Component is VLinkableContainer)
					{
						goDown = area.OnArrow;
					}
					else
					{
						Rectangle arrow = area.Rectangle;
						arrow.X = arrow.Width / 2 - 6;
						arrow.Y = 0;
						arrow.Width = 12;
						arrow.Height = 6;
						goDown = arrow.Contains(pRel);
					}
				}

				// A double click away from the arrow edits the name or runs the default verb
				// instead of descending.
				if (!goDown)
				{
					BeginEdit(area, pRel);
					return;
				}

				if (WantDown != null) WantDown(this, new SubItemEventArgs((IVContainer)area.Component, null));
			}

			if (area != null && area.IsAnnotation && e.Button == MouseButtons.Left)
			{
				if (e.Clicks == 2)
				{
					annoMoving = false;
					// overAnno comes from the last mouse move over the annotation.
					BeginAnnoEdit(overAnno);
					return;
				}

				if (area.Hit == CHit.AnnoClose)
				{
					Console.WriteLine("CLOSE");
					VComponentDT dt = VComponentDT.Get(area.Component);
					dt.AnnotationCE = null;
					Invalidate();
					annoMoving = false;
				}
				else if (area.Hit == CHit.Annotation)
				{
					if (overAnno != null && overAnno.Component != null)
					{
						// The press point and the box are saved so OnMouseMove can apply offsets
						// to the original box.
						annoMoving = true;
						annoMoveStartX = e.X;
						annoMoveStartY = e.Y;
						annoRect = VComponentDT.Get(overAnno.Component).AnnotationBoxCE;
					}
				}
				else
					annoMoving = false;
			}

			if (area == null || !area.IsAnnotation)
			{
				// A left single click starts a select action and a right press a context-menu
				// action; once one is set, the other is not tried.
				if (action == null) SelectAction.TestAction(this, e, area);
				if (action == null) ContextMenuAction.TestAction(this, e, area);
			}
		}

		protected override void OnMouseUp(MouseEventArgs e)
		{
			MouseEventArgs original = e;
			e = new MouseEventArgs(e.Button, e.Clicks, (int)Math.Round(e.X / zoom), (int)Math.Round(e.Y / zoom), e.Delta);

			// While a label editor is open, releases are not passed to actions.
			if (labelEdit != null) return;

			if (action != null) action.OnMouseUp(e);

			if ((e.Button & MouseButtons.Left) != 0 && annoMoving)
			{
				annoMoving = false;
				Invalidate();
			}
			base.OnMouseUp(original);
		}

		public void EditName(IVComponent component)
		{
			if (component != null && component.CanChangeName)
			{
				SelArea area = GetSelArea(component);
				if (area == null) return;

				// The text rectangle is in canvas units; its location is scaled by zoom and moved
				// by the pan to place the editor in screen pixels.
				Rectangle r = area.TextRectangle;
				r.X = (int)Math.Round(r.X * zoom);
				r.Y = (int)Math.Round(r.Y * zoom);
				// An empty name gives a text rectangle too narrow to type in, so it is widened to
				// 20.
				if (r.Width < 3) r.Width = 20;
				r.Offset(PanPosition);

				string name = component.Name;
				if (name == null || name.Length == 0)
				{
					// An empty name is set to "." for the time of the edit so the component shows
					// text.
					component.Name = ".";
					Invalidate();
					name = "";
				}

				// The state carries the component and its name as it is when the editor opens;
				// EditDoneEvent restores that name on cancel.
				labelEdit = new LabelEdit(this, forePen.Color, Color.White, r, name,
					new LabelEditHandler(EditDoneEvent), new object[] { component, component.Name },
					HorizontalAlignment.Center, true);
				VDesigner.ZalrafenDesigner.UpdateEditMenu(null);
			}
		}

		/// <summary>
		/// Handles a double click away from the descend arrow: when the component has a default
		/// toolbox verb and the click is outside its name, the verb runs; otherwise the name is
		/// edited.
		/// </summary>
		private void BeginEdit(SelArea sel, Point pRel)
		{
			if (sel == null || sel.Component == null) return;

			ICustomVerbs verbs = CustomVerbsAttribute.Get(sel.Component);
			if (verbs != null && verbs.DefaultToolboxVerb >= 0)
			{
				Rectangle textRect = sel.TextRectangle;
				// pRel is relative to the hit area; adding the area's location puts it in the same
				// units as TextRectangle.
				pRel.Offset(sel.Rectangle.Location);
				if (!textRect.Contains(pRel))
				{
					verbs.InvokeVerb(verbs.DefaultToolboxVerb);
					return;
				}
			}
			EditName(sel.Component);
		}

		/// <summary>
		/// OK writes the new name and asks editors to repaint the component; any other result puts
		/// back the stored name. A rejected name is logged with a popup.
		/// </summary>
		private void EditDoneEvent(object sender, LabelEditEventArgs e)
		{
			labelEdit = null;
			object[] state = (object[])e.StateObject;
			IVComponent component = state[0] as IVComponent;
			try
			{
				if (component != null)
				{
					if (e.Result == DialogResult.OK)
					{
						component.Name = e.LabelText;
						VDesigner.NotifyEditors(this, EditorServiceType.Repaint, component);
					}
					else
						component.Name = state[1] as string;
				}
			}
			catch (Exception ex)
			{
				VLog.Error("Scene", "Rename failed", ex, VPopup.Popup);
			}
			VDesigner.ZalrafenDesigner.UpdateEditMenu(null);
		}

		private void BeginAnnoEdit(SelArea sel)
		{
			VComponentDT dt = VComponentDT.Get(sel.Component);
			string text = dt.AnnotationCE;
			if (text == null) text = "";

			Rectangle r = sel.Rectangle;
			r.Inflate(-2, -2);
			r.Offset(PanPosition);

			labelEdit = new LabelEdit(this, forePen.Color, Color.LightYellow, r, text,
				new LabelEditHandler(AnnoEditDoneEvent), sel.Component, HorizontalAlignment.Left, true, true);
			VDesigner.ZalrafenDesigner.UpdateEditMenu(null);
		}

		/// <summary>
		/// Trimmed empty text removes the annotation and its box, so a later annotation gets a new
		/// default box.
		/// </summary>
		private void AnnoEditDoneEvent(object sender, LabelEditEventArgs e)
		{
			labelEdit = null;
			IVComponent component = e.StateObject as IVComponent;
			if (e.Result == DialogResult.OK)
			{
				VComponentDT dt = VComponentDT.Get(component);
				string text = e.LabelText.Trim();
				if (text != "")
				{
					dt.AnnotationCE = text;
				}
				else
				{
					dt.AnnotationCE = null;
					dt.AnnotationBoxCE = Rectangle.Empty;
				}
			}
		}

		/// <summary>
		/// The SelArea objects are kept and only marked unused, so each paint reuses them instead
		/// of allocating new ones.
		/// </summary>
		private void ClearSelAreas()
		{
			if (selArea == null) return;
			for (int i = 0; i < selArea.Length; i++)
			{
				if (selArea[i] != null) selArea[i].Clear();
			}
			selAreaCount = 0;
		}

		/// <summary>
		/// The pool starts at 4 entries and doubles when full; the returned entry is valid only
		/// until the next ClearSelAreas.
		/// </summary>
		private SelArea AddSelArea(Rectangle r, IVComponent component, bool isAnno) 
		{
			if (selArea == null) 
			{
				selArea = new SelArea[4];
			} 
			else if (selAreaCount == selArea.Length) 
			{
				SelArea[] n = new SelArea[selArea.Length * 2];
				System.Array.Copy(selArea, 0, n, 0, selArea.Length);
				selArea = n;
			}

			if (selArea[selAreaCount] == null) 
			{
				selArea[selAreaCount] = new SelArea();
			}
			return selArea[selAreaCount++].Set(r, component , isAnno);
		}

		/// <summary>
		/// Finds the last painted component area of c, skipping annotations; null when c was not
		/// drawn in the last paint.
		/// </summary>
		private SelArea GetSelArea(IVComponent c)
		{
			for (int i = 0; i < selAreaCount; i++)
				if(selArea[i].Used && !selArea[i].IsAnnotation && (selArea[i].Component == c))
					return selArea[i];

			return null;
		}

		private SelArea FindSelAreaAtMouse(MouseEventArgs mouse)
		{
			Point pRel;
			return FindSelAreaAtMouse(new Point(mouse.X, mouse.Y), out pRel);
		}

		/// <summary>
		/// p is in canvas units with the pan included; subtracting the pan divided by zoom gives
		/// the units of the stored rectangles. Annotations are checked first, then components, then
		/// visible families, and the first match in paint order wins.
		/// </summary>
		private SelArea FindSelAreaAtMouse(Point p, out Point pRel)
		{
			p.Offset(
				-(int)Math.Round(PanPosition.X / zoom),
				-(int)Math.Round(PanPosition.Y / zoom));

			for (int i = 0; i < selAreaCount; i++)
			{
				if (!(selArea[i].IsAnnotation && selArea[i].Rectangle.Contains(p))) continue;
				
				Rectangle r = selArea[i].Rectangle;
				pRel = new Point(p.X - r.X, p.Y - r.Y);

				// A copy is returned so callers may keep it, as mouseOver does, while the pool
				// entries are reused in the next paint.
				SelArea sa = new SelArea();
				sa.Copy(selArea[i]);
				// The close box is the 6 by 6 square 3 pixels below the top and 3 pixels in from
				// the right edge of the annotation.
				Rectangle rClose = new Rectangle(r.Right - 9, r.Top + 3, 6, 6);
				sa.Hit = !rClose.Contains(p) ? CHit.Annotation : CHit.AnnoClose;
				sa.OnArrow = false;
				return sa;
			}

			for (int i = 0; i < selAreaCount; i++)
			{
				if (selArea[i].Component == null || !selArea[i].Rectangle.Contains(p)) continue;

				pRel = new Point(p.X - selArea[i].Rectangle.X, p.Y - selArea[i].Rectangle.Y);

				SelArea sa = new SelArea();
				sa.Copy(selArea[i]);
				sa.Hit = CHit.Component;
				sa.OnArrow = false;

				if (selArea[i].Component is IVContainer)
				{
					if (!(selArea[i].Component is VLinkable))
					{
						if (((IVContainer)selArea[i].Component).Sealed == Sealed.Open)
						{
							// The arrow zone is the top 6 pixels and about 10 pixels around the
							// centre: for width 39 it spans x 14 to 25.
							Rectangle r = new Rectangle(0, 0, selArea[i].Rectangle.Width, 6);
							r.Inflate(-(r.Width - 10) / 2, 0);
							sa.OnArrow = r.Contains(pRel);
						}
					}
				}

				return sa;
			}

			for (int i = 0; i < selAreaCount; i++)
			{
				if (selArea[i].Component != null || !selArea[i].Rectangle.Contains(p)) continue;
				if (selArea[i].Family == Guid.Empty || !visibleFamilies.ContainsKey(selArea[i].Family)) continue;

				pRel = new Point(p.X - selArea[i].Rectangle.X, p.Y - selArea[i].Rectangle.Y);

				SelArea sa = new SelArea();
				sa.Copy(selArea[i]);
				sa.Hit = CHit.Family;
				sa.OnArrow = false;
				return sa;
			}

			// With no hit, pRel is empty and null is returned.
			pRel = Point.Empty;
			return null;
		}
		#endregion

		#region Event Handling / Action handling

		/// <summary>
		/// A mouse gesture in progress; while it is the editor's action, it gets the mouse moves
		/// and releases and may draw after painting. Each method does nothing unless overridden.
		/// </summary>
		private class Action
		{
			protected ContentEditor editor;

			public Action(ContentEditor editor)
			{
				this.editor = editor;
			}
			
			public	virtual void OnMouseDown(MouseEventArgs e)
			{}

			public virtual   void OnMouseMove(MouseEventArgs e)
			{}

			public virtual void OnMouseUp(MouseEventArgs e)
			{}

			public virtual void PostPaint(System.Windows.Forms.PaintEventArgs e)
			{}
		}

		/// <summary>
		/// Moves the selected components, or all members of one family, by the pointer's offset
		/// since the drag began.
		/// </summary>
		private class ItemDragAction : Action
		{
		private VComponentDT[] dts;
		private Point[] pts;
		private int n;
		private Point startM = Point.Empty;
		private ContentFamily cf = null;
		private Point famPts = new Point();

		ShakeMe shakeMe;

		/// <summary>
		/// The start positions are saved, so each move sets positions from the start plus the
		/// offset and rounding doesn't add up.
		/// </summary>
		public ItemDragAction(ContentEditor editor, MouseEventArgs e, ContentFamily cf)
			: base(editor)
		{
			this.startM.X = e.X;
			this.startM.Y = e.Y;
			this.cf = cf;
			
			if(this.cf == null)
			{
				this.n = editor.selection.Count;
				this.dts = new VComponentDT[n];
				this.pts = new Point[n];
				
				for (int i = 0; i < n; i++)
				{
					IVComponent c = (IVComponent)editor.selection[i];
					this.dts[i] = VComponentDT.Get(c);
					this.pts[i] = dts[i].Position;
				}

				// A shake detector: shaking the dragged components cuts their outgoing bindings.
				shakeMe = new ShakeMe(e.X, e.Y);

				if (n == 1)
				{
					Point pRel;
					SelArea area = editor.FindSelAreaAtMouse(startM, out pRel);
					// Starting on a container's arrow turns the drag into a copy drag and disables
					// shaking.
					if (area != null && area.OnArrow)
					{
						shakeMe = null; 
						onArrow = true;
					}
				}
			} 
			else 	// Moving a whole family
			{
				List<VComponentDT> l1 = new List<VComponentDT>();
				List<Point> l2 = new List<Point>();

				foreach(IVComponent c in editor.container.Components)
				{
					VComponentDT dt = VComponentDT.Get(c);
					if(dt.Family == this.cf.ID)
					{
						l1.Add(dt);
						dt.Position = dt.Position;
						l2.Add(dt.Position);
					}

					this.n = l1.Count;
					this.dts = l1.ToArray();
					this.pts = l2.ToArray();
				}

				this.famPts = this.cf.Rectangle.Location;
			}
		}

		bool onArrow;

		public override void OnMouseMove (MouseEventArgs e)
		{
			// On the arrow, or with Ctrl in plain item mode, the action ends and the selection is
			// dragged out as copy data, which other editors or this one accept in OnDragEnter.
			if (onArrow || cf == null && ((Control.ModifierKeys & Keys.Control) != 0))
			{
				editor.action = null;

				DataObject dataObj = editor.GetCopyDataObject();
				if (dataObj != null)
					editor.DoDragDrop(dataObj, DragDropEffects.Copy);

				shakeMe = null;
				return;
			}

			int dx = e.X - startM.X;
			int dy = e.Y - startM.Y;

			ShiftComponents(dx, dy);

			if (shakeMe != null)
			{
				// After a shake, every target binding of the dragged components is disposed, last
				// first, and lines are rebuilt.
				if (shakeMe.Moved(e.X, e.Y))
				{
					shakeMe = null;

					for (int i = 0; i < n; i++)
					{
						VComponent comp = (VComponent)editor.selection[i];
						try
						{
							while (comp.Targets.Count > 0) comp.Targets[comp.Targets.Count - 1].Dispose();
						}
							catch (Exception ex)
						{
							VLog.Error("ContentEditor", "Could not delete Bindings", ex, VPopup.DesignOnly);
						}
					}

					editor.needCreateLine=true;
					editor.Invalidate();
				}
			}
			base.OnMouseMove (e);
		}

		/// <summary>
		/// Moves every saved position by dx, dy and resizes the family in family mode, then
		/// recalculates lines so they follow.
		/// </summary>
		private void ShiftComponents(int dx, int dy)
		{
			for (int i = 0; i < n; i++)
			{
				Point p = pts[i];
				p.Offset(dx, dy);
				dts[i].Position = p;
			}

			if(cf != null)
			{
				cf.CalcSize(editor.container, editor.visibleComponents);
			}
			
			editor.lineDts.RecalcLines();
			editor.Invalidate();
		}

		/// <summary>
		/// Releasing the left button tidies overlaps, resizes families, ends the drag and rebuilds
		/// the lines.
		/// </summary>
		public override void OnMouseUp(MouseEventArgs e)
		{
			if ((e.Button & MouseButtons.Left) != 0)
			{
				editor.AutoArrangeItems();
				editor.CalcFamilySizes();
				editor.action = null;
				editor.needCreateLine=true;				
				editor.Invalidate();
			}

			base.OnMouseUp (e);
		}
	}

		/// <summary>
		/// Counts direction changes of the pointer. The distance from the last turn is tracked as
		/// it grows; when it shrinks after passing minDist a turn is counted, and a pause longer
		/// than timeOut since the last turn or a reversal that is too short starts over. Moved
		/// returns true from the minEdges-th turn on.
		/// </summary>
		public class ShakeMe
		{
			int minDist;
			int minEdges;
			double timeOut;

			DateTime lastEdgeTime;
			int lastEdgeX;
			int lastEdgeY;
			int edgeCount;
			double lastDist;

			/// <summary>
			/// Defaults: reversals longer than 15 pixels, 6 of them, each within 0.2 s of the
			/// previous one.
			/// </summary>
			public ShakeMe(int initialX, int initialY)
				: this(initialX, initialY, 15, 6, 0.2)
			{
			}

            public ShakeMe(int initialX, int initialY, int minDist, int minEdges, double timeOut)
			{
				this.minDist = minDist;
				this.minEdges = minEdges;
				this.timeOut = timeOut;
				Reset(initialX, initialY);
			}

			void Reset(int x, int y)
			{
				lastEdgeTime = DateTime.Now;
				lastEdgeX = x;
				lastEdgeY = y;
				edgeCount = 0;
				lastDist = 0;
			}

			void Edge(int x, int y)
			{
				lastEdgeTime = DateTime.Now;
				lastEdgeX = x;
				lastEdgeY = y;
				lastDist = 0;
				edgeCount++;
			}

			public bool Moved(int x, int y)
			{
				int dx = x - lastEdgeX;
				int dy = y - lastEdgeY;
				double d = Math.Sqrt(dx * dx + dy * dy);

				TimeSpan ts = DateTime.Now - lastEdgeTime;
				if (ts.TotalSeconds > timeOut) Reset(x, y);
				else if (d > lastDist) lastDist = d;
				else if (lastDist > minDist) Edge(x, y);
				else Reset(x, y);

				return edgeCount >= minEdges;
			}
		}

		/// <summary>
		/// Starts from a left single click and becomes, on the first moves, a line click, a family
		/// drag, a single-item drag or a rubber-band selection.
		/// </summary>
		private class SelectAction : Action
		{
			private LineDTCollection.LineDT hotLine;

			private IVComponent component;
			private VComponentDT dt;
			private bool single;

			private ContentFamily cf;

			private Point startM = Point.Empty;
			private Point boxME = Point.Empty;

			static public void TestAction(ContentEditor editor, MouseEventArgs e, SelArea sel)
			{
				if ((e.Button & MouseButtons.Left) != 0 && e.Clicks == 1)
				{
					editor.action = new SelectAction(editor, e,  sel);
				}
			}

			/// <summary>
			/// Points are moved by the pan divided by zoom into the units of the stored rectangles.
			/// A hot line under the press takes precedence over everything else.
			/// </summary>
			public SelectAction(ContentEditor editor, MouseEventArgs e, SelArea sel)
				: base(editor)
			{
				if (editor.lineDts.hotLine != null)
				{
					hotLine = editor.lineDts.hotLine;
					return;
				}

				startM.X = e.X;
				startM.Y = e.Y;
				
				startM.Offset(
					-(int)Math.Round(editor.PanPosition.X / editor.zoom),
					-(int)Math.Round(editor.PanPosition.Y / editor.zoom));

			
				if (sel != null && sel.Hit == CHit.Family)		// work with whole family
				{
					cf = VComponentDT.Get(editor.Container).Families[sel.Family, false];
					return;
				}
				else if (sel != null && sel.Component != null)
				{
					component = sel.Component;
					dt = VComponentDT.Get(component);
					single = true;
				} 
				else 
				{
					boxME = this.startM;
					single = false;
				}
			}

			public override void OnMouseMove(MouseEventArgs e)
			{
				if (hotLine == null)
				{
					if (cf != null)
					{
						// In family mode any movement starts the family drag at once.
						editor.action = new ItemDragAction(editor, e, cf);
					}
					else if (this.single) 
					{
						Point p = e.Location;
						p.Offset(
							-(int)Math.Round(editor.PanPosition.X / editor.zoom),
							-(int)Math.Round(editor.PanPosition.Y / editor.zoom));

						int dx = startM.X - p.X;
						int dy = startM.Y - p.Y;
						// A single item starts dragging only after moving more than 2 pixels; the
						// selection is adjusted first so the clicked item is part of what moves.
						if ((Math.Abs(dx) > 2 || Math.Abs(dy) > 2) && component != editor.ResultComponent) 
						{
							if (!editor.selection.Contains(component)) editor.SelectWithModifiers(component, false);
							// The event is shifted back by dx, dy so the drag measures from the
							// press point and the first pixels of movement are kept.
							editor.action = new ItemDragAction(editor, new MouseEventArgs(e.Button, e.Clicks, e.X + dx, e.Y + dy, e.Delta), null);
						}
					} 
					else 
					{
						boxME.X = e.X;
						boxME.Y = e.Y;

						boxME.Offset(
							-(int)Math.Round(editor.PanPosition.X / editor.zoom),
							-(int)Math.Round(editor.PanPosition.Y / editor.zoom));

						editor.Invalidate();
					}
				}
				base.OnMouseMove (e);
			}

			/// <summary>
			/// The rubber band is drawn in canvas units because PostPaint runs while the paint
			/// transform is still applied.
			/// </summary>
			public override void PostPaint(PaintEventArgs e)
			{
				if (!single) 
				{
					int x = Math.Min(startM.X, boxME.X);
					int y = Math.Min(startM.Y, boxME.Y);
					int xx = Math.Abs(startM.X - boxME.X);
					int yy = Math.Abs(startM.Y - boxME.Y);

					e.Graphics.DrawRectangle(editor.selected1Pen, x, y, xx, yy);
				}
			}

			public override void OnMouseUp(MouseEventArgs e)
			{
				if ((e.Button & MouseButtons.Left) != 0)
				{
					// The bindings popup opens only if the same line is still hot at release.
					if (hotLine != null) {
						// show Bindings only if this item has not been moved and still has the mouse over
						if (hotLine == editor.lineDts.hotLine) 
							ContextMenuAction.ShowBindingsPopup(editor);
					}
					else if (cf == null)
					{
						if (single)
						{
							// A click without a drag toggles the clicked component if the pointer
							// is still over it.
							SelArea area = editor.FindSelAreaAtMouse(e);
							if (area != null && area.Component == component && component != editor.ResultComponent) 
								editor.SelectWithModifiers(area.Component, true);
						}
						else 
						{
							int x = Math.Min(startM.X, boxME.X);
							int y = Math.Min(startM.Y, boxME.Y);
							int xx = Math.Abs(startM.X - boxME.X);
							int yy = Math.Abs(startM.Y - boxME.Y);
							Rectangle r = new Rectangle(x, y, xx, yy);

							// Rubber-band selection follows the same Shift and Ctrl rules as
							// SelectWithModifiers and takes every drawn component whose rectangle
							// meets the band.
							if ((Control.ModifierKeys & Keys.Shift) == 0) editor.selection.Clear();
							editor.selectSingleContentNodes = (Control.ModifierKeys & Keys.Control) != 0;
							if (editor.components != null)
								foreach (VComponent c in editor.components) 
								{
									VComponentDT dt = VComponentDT.Get (c);
									if (dt.RectangleContent.IntersectsWith (r) && c != editor.ResultComponent) 
										editor.selection.Add (c);
								}
							editor.OnSelectionChanged();
						}
					}
					editor.action = null;
					editor.Invalidate();
				}
			}
		}

		private partial class ContextMenuAction : Action
		{
			static public void TestAction(ContentEditor editor, MouseEventArgs e, SelArea sel)
			{
				if ((e.Button & MouseButtons.Right) != 0)
				{
					editor.action = new ContextMenuAction(editor, e);
				}
			}

			/// <summary>
			/// The timer is restarted for each right press; over a line it isn't started, so only
			/// the release acts.
			/// </summary>
			public ContextMenuAction(ContentEditor editor, MouseEventArgs e)
				: base(editor)
			{
				editor.ctxTimer.Stop();
				if (editor.lineDts.hotLine == null) editor.ctxTimer.Start();
			}

			/// <summary>
			/// Runs when the right button is held for 200 ms. The component under the pointer is
			/// selected if needed and the context menu is requested at the point in canvas units
			/// with the pan included; the action then ends, so no release handling follows.
			/// </summary>
			public void TimerElapsed()
			{
				Point pRel;
				Point p1 = editor.PointToClient(MousePosition);
				p1.X = (int)Math.Round(p1.X / editor.zoom);
				p1.Y = (int)Math.Round(p1.Y / editor.zoom);
				SelArea area = editor.FindSelAreaAtMouse(p1, out pRel);

				if (area != null)
				{
					if (area.Component != null && !editor.selection.Contains(area.Component)) 
						editor.SelectWithModifiers(area.Component, false);

					if (editor.ContextMenuOnContent != null) editor.ContextMenuOnContent(editor, 
						new MouseEventArgs(MouseButtons.Right, 1, p1.X, p1.Y, 0));
				}
				editor.action = null;
				editor.Invalidate();
			}

			/// <summary>Lists the bindings of the line under the mouse in a popup at the mouse.</summary>
			public static void ShowBindingsPopup(ContentEditor editor)
			{
				LineDTCollection.LineDT line = editor.lineDts.hotLine;
				if (line == null) return;
				VBinding[] bindings = (VBinding[])line.Bindings.ToArray(typeof(VBinding));

				Syncfusion.Windows.Forms.PopupControlContainer popC = new Syncfusion.Windows.Forms.PopupControlContainer();
				popC.Parent = editor;
				popC.Tag = editor;
				BindingsPopup bindingsPopup = new BindingsPopup(editor.toolTip, bindings, null, true);
				bindingsPopup.Tag = editor;
				popC.Controls.Add(bindingsPopup);
				popC.Size = bindingsPopup.Size;
				popC.BackColor = SystemColors.Window;
				bindingsPopup.Dock = DockStyle.Fill;
				popC.Popup += new EventHandler(popC_Popup);
				popC.CloseUp += new PopupClosedEventHandler(popC_CloseUp);
				popC.ShowPopup(MousePosition);
			}

			/// <summary>
			/// Asks all editors to refresh the container of the editor stored in the popup's Tag.
			/// </summary>
			private static void bindingDeleted(object sender, EventArgs e)
			{
				BindingsPopup bp = sender as BindingsPopup;
				if (bp != null && bp.Tag is ContentEditor)	
					VDesigner.NotifyEditors(typeof(ContextMenuAction), EditorServiceType.Refresh, ((ContentEditor)bp.Tag).container);
			}

			private static void popC_Popup(object sender, EventArgs e)
			{
				Syncfusion.Windows.Forms.PopupControlContainer c = sender as PopupControlContainer;
				c.Controls[0].Focus();
			}

			/// <summary>
			/// The editor stored in Tag has its hot line cleared when the popup closes, so the line
			/// stops being highlighted.
			/// </summary>
			private static void popC_CloseUp(object sender, PopupClosedEventArgs e)
			{
				Syncfusion.Windows.Forms.PopupControlContainer c = sender as PopupControlContainer;
				if (c != null && c.Tag is ContentEditor)
					((ContentEditor)c.Tag).lineDts.hotLine = null;
			}

			/// <summary>
			/// Runs on a right click released within 200 ms: over a line it lists its bindings;
			/// over a component it flips whether the source selection follows its targets, updates
			/// the source selection and toggles the component.
			/// </summary>
			private void DoAction(MouseEventArgs e)
			{
				SelArea area = editor.FindSelAreaAtMouse(e);
				if (area != null && area.Component != null)
				{
					if (!editor.selection.Contains(area.Component)) editor.SelectWithModifiers(area.Component, false);
				}

				editor.action = null;
				editor.Invalidate();

				if (editor.lineDts.hotLine != null) 
				{
					ShowBindingsPopup(editor);
				} 
				else if (area != null && area.Component != null)
				{
					area.Component.FollowTargets = !area.Component.FollowTargets;
					editor.sourceSelection.Update();
					if (area.Component != editor.ResultComponent) 
						editor.SelectWithModifiers(area.Component, true);
				}
			}

			public override void OnMouseUp(MouseEventArgs e)
			{
				if ((e.Button & MouseButtons.Right) != 0)
				{
					editor.ctxTimer.Stop();
					DoAction(e);
				}
			}
		}
		#endregion

		#region Helper classes

		/// <summary>
		/// Holds one line per pair of connected components, built from bindings, plus the hot line
		/// under the pointer. Array slots past lineCount are unused.
		/// </summary>
		private class LineDTCollection
		{
			private LineDT[] lines;
			private int lineCount;
			ContentEditor editor;
			public LineDT hotLine;

			public LineDTCollection(ContentEditor editor)
			{
				this.editor = editor;
			}

			public void Clear()
			{
				if (lines == null) return;
				for (int i = 0; i < lines.Length; i++) lines[i] = null;
				lineCount = 0;
			}

			public LineDT FindLine(int x, int y)
			{
				x -= (int)Math.Round(editor.PanPosition.X / editor.zoom);
				y -= (int)Math.Round(editor.PanPosition.Y / editor.zoom);

				for (int i = 0; i < lineCount; i++)
				{
					if(lines[i].invisible) continue;

					PointF p2 = lines[i].p2;
					Vector2 v = new Vector2(p2.X - x, p2.Y - y);
					float len = v.Length();
					if (len < lines[i].lineLen)
					{
						v.Normalize();
						Vector2 n = Vector2.Subtract(lines[i].lineVN, v);
						float l = n.Length();

						if (l * len < 5f) return lines[i];
					}
				}
				return null;
			}

			/// <summary>
			/// Disposed bindings are skipped; every other binding is added to an existing or new
			/// line.
			/// </summary>
			public void CreateLines(System.Collections.IEnumerable enumerable, IDictionary substitions)
			{
				Clear();
				foreach (VBinding b in enumerable)
				{
					if(!b.IsDisposed) Add(b, substitions);
				}
			}

			public void RecalcLines()
			{
				for (int i = 0; i < lineCount; i++)
					lines[i].CalcLine();
			}

			public void PaintAll(Graphics g, Pen p, Brush b, Pen pHot, Brush bHot, float zoom)
			{
				// The arrow cap scales with zoom; antialiasing is used for the lines only and the
				// caller's mode is restored.
				LineDT.arrowCap.WidthScale = zoom;
				SmoothingMode sm = g.SmoothingMode;
				g.SmoothingMode = SmoothingMode.AntiAlias;

				for (int i = 0; i < lineCount; i++)
				{
					if (hotLine == lines[i]) lines[i].Paint(g, pHot);
					else lines[i].Paint(g, p);
				}

				g.SmoothingMode = sm;
			}

			/// <summary>
			/// Both ends are redirected through the substitution map; bindings whose ends become
			/// the same component are dropped. Bindings between the same pair share one line, and
			/// one in the opposite direction adds an arrowhead at the start.
			/// </summary>
			public void Add(VBinding binding, IDictionary substitions)
			{
				IVComponent a = binding.SourceProxyC;
				IVComponent b = binding.TargetProxyC;
				
				IVComponent s =	(IVComponent)substitions[a];
				IVComponent t =	(IVComponent)substitions[b];
				if (s != null) a = s;
				if (t != null) b = t;

				if (a == b) return;
				
				if (lines != null)
				{
					for (int i = 0; i < lineCount; i++)
					{
						if (lines[i].a == a && lines[i].b == b)
						{
							lines[i].Bindings.Add(binding);
							return;
						}

						if (lines[i].a == b && lines[i].b == a)
						{
							lines[i].Bindings.Add(binding);
							lines[i].SetBA();
							return;
						}
					}
				}

				if (lines == null) 
				{
					lines = new LineDT[4];
				} 
				else if (lineCount == lines.Length) 
				{
					// The array starts at 4 and doubles when full.
					LineDT[] l = new LineDT[lineCount * 2];
					System.Array.Copy(lines, 0, l, 0, lineCount);
					lines = l;
				}
				LineDT lt = new LineDT(this, a, b);
				lt.Bindings.Add(binding);

				lines[lineCount++] = lt;
			}

			/// <summary>
			/// One drawn connection between components a and b, with all bindings that join them
			/// and its end points on the rectangle edges.
			/// </summary>
			internal class LineDT
			{
				internal IVComponent a;
				internal IVComponent b;
				internal PointF p1;
				internal PointF p2;

				[Flags()]
				enum LineArrows
				{
					AB = 1, BA = 2, Both = 3
				}

				LineArrows arrows;

				internal bool invisible;
				internal Vector2 lineVN;
				internal float lineLen;

				/// <summary>
				/// One tooltip line per binding; null when there are none.
				/// </summary>
				public override string ToString()
				{
					string result = null;
					VComponent lastSource = null;
					for (int i=0; i<Bindings.Count; i++)
					{
						string bindingStr = GetBindingTooltip(Bindings[i], ref lastSource);
						result = result == null ? bindingStr : (result + "\n" + bindingStr);
					}

					return result;
				}

				/// <summary>
				/// The first binding fixes the source component; a later binding from a different
				/// component is written target ← source so all rows read from the same side. Other
				/// binding kinds give an empty row, and any error gives a fixed error text.
				/// </summary>
				static string GetBindingTooltip(object binding, ref VComponent source)
				{
					try
					{
						string s1 = null, s2 = null;
						VComponent newSource = null;

						if (binding is VPropertyBinding)
						{
							VPropertyBinding pb = (VPropertyBinding)binding;
							VProperty source1 = pb.SourceProxyP;
							s1 = source1 != null && source1.PropertyDescriptor != null ? 
								GetMemberLabel(source1.PropertyDescriptor.Category, source1.PropertyDescriptor.Name) : "???";
							VProperty dest = pb.TargetP;
							s2 = dest != null && dest.PropertyDescriptor != null ? 
								GetMemberLabel(dest.PropertyDescriptor.Category, dest.PropertyDescriptor.Name) : "???";
							newSource = pb.SourceProxyC as VComponent;
						}
						else if (binding is VEventBinding)
						{
							VEventBinding eb = (VEventBinding)binding;
							s1 = GetMemberLabel(eb.Event.Category, eb.Event.Name);
							s2 = GetMemberLabel(eb.Method.Category, eb.Method.Name);
							newSource = eb.Event.Owner as VComponent;
						} else return "";

						if (source == null || source == newSource) 
						{
							source = newSource;
							return string.Format("{0} {1} {2}", s1, '→', s2);
						} else return string.Format("{0} {1} {2}", s2, '←', s1);
					}
					catch (Exception) { return "<Unexpected Error>"; }
				}

				/// <summary>
				/// A name that begins with its category loses that prefix: category Color and name
				/// ColorRed give [Color] Red, while name Color gives [Color] Color.
				/// </summary>
				private static string GetMemberLabel(string cat, string name)
				{
					if (cat != null && cat != "")
						return (name.StartsWith(cat) && name.Length > cat.Length) 
							? string.Format("[{0}] {1}", cat, name.Substring(cat.Length)) 
							: string.Format("[{0}] {1}", cat, name); 
					return name;
				}

				internal ArrayList Bindings = new ArrayList();
				private PointF[] arrow1 = new PointF[3];
				private PointF[] arrow2 = new PointF[3];

				private LineDT() {}

				static public AdjustableArrowCap arrowCap = new AdjustableArrowCap(3, 4);

				TypeOfInterest ti_a, ti_b;

				public LineDT(LineDTCollection collection, IVComponent a, IVComponent b)
				{
					this.a = a;
					this.b = b;
					this.arrows = LineArrows.AB;

					// The interest of each end is found by its index in the editor's parallel
					// arrays; an end not found keeps the default value.
					int ti = Array.IndexOf(collection.editor.components, a);
					if (ti >= 0) ti_a = collection.editor.typeOfInterests[ti];
					ti = Array.IndexOf(collection.editor.components, b);
					if (ti >= 0) ti_b = collection.editor.typeOfInterests[ti];
					CalcLine();
				}

				public void SetBA()
				{
					arrows |= LineArrows.BA;
				}

				/// <summary>
				/// The line runs between the rectangle edges, with both rectangles grown by 2.
				/// Overlapping or empty rectangles, or a line shorter than 4, hide it from painting
				/// and hit testing.
				/// </summary>
				public void CalcLine()
				{
					Rectangle ra = VComponentDT.Get(a).RectangleContent;
					Rectangle rb = VComponentDT.Get(b).RectangleContent;

					ra.Inflate(2, 2);
					rb.Inflate(2, 2);
					if (ContentEditor.GetRectConnection(ra, rb, out this.p1, out this.p2))
					{
						Vector2 v = new Vector2(this.p2.X - this.p1.X, this.p2.Y - this.p1.Y);
						this.lineVN = Vector2.Normalize(v);
						this.lineLen = v.Length();
						if (this.lineLen < 4f)
						{
							this.invisible = true;
						} 
						else
						{
							this.invisible = false;
						}
					}

					else this.invisible = true;
				}
				
				public void Paint(Graphics g, Pen p)
				{
					if (!this.invisible)
					{
						g.DrawLine(p, p1, p2);

						// Ends whose component is not of interest are drawn in a much lighter
						// colour; if building the gradient fails, a solid brush is used.
						Brush brush;
						if (ti_a != TypeOfInterest.Interest || ti_b != TypeOfInterest.Interest)
						{
							try
							{
								Point p1i= Point.Truncate(p1), p2i= Point.Truncate(p2);
								Color c1 = ti_a == TypeOfInterest.Interest ? p.Color : ControlPaint.LightLight(p.Color);
								Color c2 = ti_b == TypeOfInterest.Interest ? p.Color : ControlPaint.LightLight(p.Color);
								brush = new LinearGradientBrush(p1i, p2i, c1,c2);
							}
							catch
							{
								brush = new SolidBrush(p.Color);
							}
						}
						else brush = new SolidBrush(p.Color);
						
						// The line is drawn again with the arrow pen so the arrowheads get the
						// same colouring; the start cap is added only when bindings run both ways.
						Pen arrowPen = new Pen(brush, 1);
						arrowPen.CustomEndCap = arrowCap;
						if ((arrows & LineArrows.BA) != 0) arrowPen.CustomStartCap = arrowCap;
						g.DrawLine(arrowPen, p1, p2);
					} 
				}
			}
		}
		private enum CHit
		{
			None,
			Component,
			Annotation,
			AnnoClose,
			Family
		}

		private class SelArea
		{
			public bool Used;
			public bool IsAnnotation;
			public CHit Hit;
			public Rectangle Rectangle;
			public IVComponent Component;
			public Rectangle TextRectangle;
			public Guid Family;
			public bool OnArrow;

			public void Clear()
			{
				Used = false;
				Hit = CHit.None;
				Rectangle = Rectangle.Empty;
				Family = Guid.Empty;
				Component = null;
			}

			public SelArea() { Clear(); }
			public SelArea Set(Rectangle r, IVComponent component, bool isAnno)
			{
				Used = true;
				IsAnnotation = isAnno;
				Rectangle = r;
				Component = component;
				Family = Guid.Empty;

				return this;
			}
			
			public void Copy(SelArea src)
			{
				Used = src.Used;
				IsAnnotation = src.IsAnnotation;
				Hit = src.Hit;
				Rectangle = src.Rectangle;
				Component = src.Component;
				Family = src.Family;
				TextRectangle = src.TextRectangle;
				OnArrow = src.OnArrow;
			}

			/// <summary>
			/// Compares every field except TextRectangle; OnMouseMove uses it to detect a change of
			/// hover target.
			/// </summary>
			public override bool Equals(object obj)
			{
				if (obj == this) return true;
				SelArea sa = obj as SelArea;
				if (sa == null) return false;
				return
					(sa.Used == this.Used) &&
					(sa.IsAnnotation == this.IsAnnotation) &&
					(sa.Hit == this.Hit) &&
					(sa.Rectangle == this.Rectangle) &&
					(sa.Component == this.Component) &&
					(sa.Family == this.Family) &&
					(sa.OnArrow == this.OnArrow);
			}

			/// <summary>
			/// Hashes the component, or the family when there is no component; equal areas always
			/// share both, so equal areas hash alike.
			/// </summary>
			public override int GetHashCode()
			{
				return Component == null ? Family.GetHashCode() : Component.GetHashCode();
			}
		}

		/// <summary>
		/// Edges of an annotation that a drag resizes; All means a plain move.
		/// </summary>
		[Flags()]
		enum AnnoSize
		{
			None = 0,
			N = 1, S = 2, W = 4, E = 8,
			NE = N | E, SE = S | E, NW = N | W, SW = S | W,
			All = N | S | W | E,
		}
		#endregion

		#region Other Private Variables
		
		bool showAnnotations;
		private SelArea[] selArea;
		private int selAreaCount;
		/// <summary>
		/// The area under the pointer, copied from FindSelAreaAtMouse results; Used false means
		/// nothing is under it.
		/// </summary>
		private SelArea mouseOver = new SelArea();

		#endregion

		#region Style
		
		System.Drawing.Color foreColor;
		System.Drawing.Color yesColorTr;
		System.Drawing.Color backColor;
		System.Drawing.Color familyColor;
		
		System.Drawing.Pen familyBorderPen;
		
		Pen forePen;
		Pen forePenHighLight;
		Pen forePenComp;
		Pen backPen;

		Brush foreBrush;
		Brush foreBrushTr;
		Brush foreBrushHighLight;
		
		Brush backBrush;
		Brush backBrushTr;
		Brush familyBrush;

		private static StringFormat stringFormat;
		
		/// <summary>
		/// Rebuilds all pens and brushes from the style, so colours follow a view-style change.
		/// </summary>
		protected override void OnViewStyleChanged (ViewStyle viewStyle)
		{
				foreColor				= ZalrafenStyle.DefaultForeColor;
				forePen					= new Pen (ZalrafenStyle.DefaultForeColor);
				forePenHighLight		= new Pen (ZalrafenStyle.DefaultSelectedForeColor);
				backPen					= new Pen (ZalrafenStyle.DocumentBackground);
				foreBrush				= new SolidBrush (ZalrafenStyle.DefaultForeColor);
				foreBrushHighLight		= new SolidBrush (ZalrafenStyle.DefaultSelectedForeColor);
				foreBrushTr				= new SolidBrush (Color.FromArgb (48, ZalrafenStyle.DefaultForeColor));
				backBrush				= new SolidBrush (ZalrafenStyle.DocumentBackground);
				backBrushTr				= new SolidBrush (Color.FromArgb (48, ZalrafenStyle.DocumentBackground));
				backColor				= ZalrafenStyle.DocumentBackground;
				familyColor				= ZalrafenStyle.FamilyBackground;
				familyBrush				= new SolidBrush (familyColor);
				familyBorderPen			= new Pen (ZalrafenStyle.FamilyBorder);
				yesColorTr				= viewStyle.Yes.ColorTr;
				forePenComp				= new Pen (Color.FromArgb (245, 123, 33));
				selected1Pen			= viewStyle.Selected1.Pen;
				selected1BrushTr		= viewStyle.Selected1.BrushTr;
				selected1PenOff			= viewStyle.Selected1Off.Pen;
				selected1BrushTrOff		= viewStyle.Selected1Off.BrushTr;
				base.OnViewStyleChanged(viewStyle);
		}

		/// <summary>
		/// Names are drawn centred both ways in their text rectangle with this format.
		/// </summary>
		static ContentEditor()
		{
			stringFormat = new StringFormat(StringFormat.GenericTypographic);
			stringFormat.Alignment = StringAlignment.Center;
			stringFormat.LineAlignment = StringAlignment.Center;
		}

		System.Drawing.Pen selected1Pen;
		System.Drawing.Brush selected1BrushTr;
		System.Drawing.Pen selected1PenOff;
		System.Drawing.Brush selected1BrushTrOff;
		#endregion

		/// <summary>
		/// Finds where the line between two rectangle centres crosses each rectangle's border. It
		/// returns false with NaN points when either rectangle is empty or they overlap.
		/// </summary>
		internal static bool GetRectConnection(RectangleF rect1, RectangleF rect2, out PointF p1, out PointF p2)
		{
			if (rect1.IsEmpty || rect2.IsEmpty || rect1.IntersectsWith(rect2)) 
			{
				p1 = new PointF(float.NaN, float.NaN);
				p2 = new PointF(float.NaN, float.NaN);
				return false;
			} 

			// 1 muss links sein
			bool swapped = false;
			// The rectangles are swapped so rect1 is the one whose centre is further left; the
			// points are swapped back at the end, so p1 always lies on the caller's first
			// rectangle.
			if (rect1.X + rect1.Width / 2 > rect2.X + rect2.Width / 2) 
			{
				RectangleF tmp = rect1;
				rect1 = rect2;
				rect2 = tmp;
				swapped = true;
			}
			// Convention: 1 = links, 2 = rechts
			
			// Middle: u = 1, v = 2
			float m1x = rect1.X + (rect1.Width / 2);
			float m1y = rect1.Y + (rect1.Height / 2);
			float m2x = rect2.X + (rect2.Width / 2);
			float m2y = rect2.Y + (rect2.Height / 2);
			
			// Bogenmaße
			double phiB1 = Math.Atan2(rect1.Bottom - m1y, rect1.Right - m1x);
			double phiB2 = Math.Atan2(rect2.Bottom - m2y, rect2.Right - m2x);
			
			double phiM = Math.Atan2(Math.Abs(m1y - m2y), m2x - m1x);
			double phiL = -(Math.PI - phiM);
			// Screen y grows downward, so the angles are negated when the second centre is lower,
			// making a positive angle mean upward.
			if (m1y < m2y) 
			{
				phiM = phiM * -1;
				phiL = phiL * -1;
			}

			// For rect1 (0,0,40,20) and rect2 (100,0,40,20) the angle is 0, below the corner angle
			// of about 0.46, so p1 is (40,10) on the right edge and p2 is (100,10) on the left
			// edge.
			if (Math.Abs(phiM) < phiB1) 
			{
				p1 = new PointF(rect1.Right, (float)-(Math.Tan(phiM) * rect1.Width / 2 - m1y));
			} 
			else if (phiM >= 0) 
			{
				p1 = new PointF((float)(Math.Tan(Math.PI / 2 - phiM) * rect1.Height / 2 + m1x), rect1.Top);
			} 
			else 
			{
				p1 = new PointF((float)-(Math.Tan(Math.PI / 2 - phiM) * rect1.Height / 2 - m1x), rect1.Bottom);
			}
			
			if (Math.Abs(phiL) > (Math.PI - phiB2)) 
			{
				p2 = new PointF(rect2.Left, (float)-(Math.Tan(Math.PI - phiL) * rect2.Width / 2 - m2y));
			} 
			else if (phiL >= 0) 
			{
				p2 = new PointF((float)(Math.Tan(Math.PI / 2 - phiL) * rect2.Height / 2 + m2x), rect2.Top);
			} 
			else 
			{
				p2 = new PointF((float)-(Math.Tan(Math.PI / 2 - phiL) * rect2.Height / 2 - m2x), rect2.Bottom);
			}
			
			if (swapped) 
			{
				PointF tmp = p1;
				p1 = p2;
				p2 = tmp;
			}
			
			return true;
		}

		/// <summary>
		/// Reacts to notices for no object, for the edited container or for its direct children:
		/// Repaint only redraws, Refresh updates the source selection.
		/// </summary>
		private void VDesigner_EditorService(object sender, EditorServiceType type, object obj)
		{
			IVComponent c = obj as IVComponent;
			if (c == null || c == container || c.Parent == container)
			{
				if (type == EditorServiceType.Repaint) Invalidate();

				if (type == EditorServiceType.Refresh) UpdateFromSourceSelection();
			}
		}

		/// <summary>
		/// The source-selection update would replace the selection with its direct selection, so
		/// the old selection is saved and put back, and SelectionChanged fires once at the end
		/// rather than during the update.
		/// </summary>
		public void UpdateFromSourceSelection()
		{
			object[] selectedItems = selection.ToArray();
			noSelectionChangedEvents = true;
			try
			{
				sourceSelection.Update();
				selection.Clear();
				selection.AddRange(selectedItems);
			} 
			finally
			{
				noSelectionChangedEvents = false;
			}
			OnSelectionChanged();
		}

		#region IEditMenuWindow Members

		/// <summary>
		/// Undo and redo are not offered by this editor.
		/// </summary>
		public bool CanUndo
		{
			get { return false; }
		}

		public void Undo()
		{}

		public bool CanRedo
		{
			get { return false; }
		}

		public void Redo()
		{}

		bool canCutNow;
		bool canCopyNow;
		bool canPasteNow;
		bool canDeleteNow;

		/// <summary>
		/// All edit commands are off unless the control has the focus; a linkable anywhere in the
		/// selection turns off cut, copy and delete, and paste depends only on the clipboard
		/// format.
		/// </summary>
		void UpdateEditStates()
		{
			if (Focused)
			{
				canCopyNow = selection.Count > 0;
				canCutNow = selection.Count > 0;
				canDeleteNow = selection.Count > 0;

				int count = selection.Count;
				for (int i=0; i<count; i++)
				{
					if (selection[i] is VLinkable)
					{
						canCopyNow = false;
						canCutNow = false;
						canDeleteNow = false;
						break;
					}
				}

				canPasteNow = System.Windows.Forms.Clipboard.ContainsData(VAdvancedSelection.ZALRAFENCOMPONENTSBIN);
			}
			else
			{
				canCutNow = false;
				canCopyNow = false;
				canPasteNow = false;
				canDeleteNow = false;
			}
		}

		bool IEditMenuWindow.CanCut
		{
			get { UpdateEditStates(); return canCutNow; }
		}

		bool IEditMenuWindow.CanCopy
		{
			get { UpdateEditStates(); return canCopyNow; }
		}

		bool IEditMenuWindow.CanPaste
		{
			get { UpdateEditStates(); return canPasteNow; }
		}

		bool IEditMenuWindow.CanDelete
		{
			get { UpdateEditStates(); return canDeleteNow; }
		}

		/// <summary>
		/// Cut is Copy followed by Delete.
		/// </summary>
		void IEditMenuWindow.Cut()
		{
			((IEditMenuWindow)this).Copy();
			((IEditMenuWindow)this).Delete();
		}

		void IEditMenuWindow.Copy()
		{
			DataObject dataObj = GetCopyDataObject();
			if (dataObj != null)
			{
				System.Windows.Forms.Clipboard.SetDataObject(dataObj);
				UpdateEditStates();
				VDesigner.ZalrafenDesigner.UpdateEditMenu(null);
			}
		}

		/// <summary>
		/// Linkables are left out. The data object holds the selection itself, which OnDragEnter of
		/// a content editor recognises, plus its serialized bytes under the component format that
		/// Paste reads, plus the selection info. Returns null when nothing can be copied.
		/// </summary>
		private DataObject GetCopyDataObject()
		{
			int count = selection.Count;
			if (count > 0)
			{
				// With Ctrl-selection the copy also takes selectable and detectable components,
				// matching selectionAdv.
				VAdvancedSelection sel = new VAdvancedSelection(selectSingleContentNodes ? 
					SelectionType.Editable | SelectionType.Selectable | SelectionType.Detectable :
					SelectionType.Editable,
					uint.MaxValue);
			
				sel.BeginUpdate();
				for (int i = 0; i < count; i++)
				{
					if (selection[i] is VLinkable) continue;
					sel.Add((VComponent)selection[i]);
				}
				sel.EndUpdate();

				if (sel.HasDirectSelection)
				{
					DataObject o = new DataObject();
					o.SetData(sel);
					o.SetData(VAdvancedSelection.ZALRAFENCOMPONENTSBIN, sel.Serialize());
					
					SelectionInfo si = HieraryEditor.GetSelectionInfo(sel);
					si.ToDataObject(o);

					return o;
				}
			}
			return null;
		}

		/// <summary>
		/// Clipboard components are deserialized straight into the edited container; family data is
		/// cleaned up and the canvas refreshed. Errors are logged instead of thrown.
		/// </summary>
		void IEditMenuWindow.Paste()
		{
			if (System.Windows.Forms.Clipboard.GetDataObject().GetDataPresent(VAdvancedSelection.ZALRAFENCOMPONENTSBIN))
			{
				try
				{
					byte[] d = (byte[])System.Windows.Forms.Clipboard.GetDataObject().GetData(VAdvancedSelection.ZALRAFENCOMPONENTSBIN);
					VAdvancedSelection.Deserialize(d, container);
					ContentFamilies.Cleanup(container);
					sourceSelection.Update();
				}
				catch (Exception ex)
				{
					VLog.Error("CE", "Paste failed", ex, VPopup.DesignOnly);
				}
			}
		}

		/// <summary>
		/// Linkables are skipped; the rest are deleted through VLinkManager, after which families,
		/// the canvas and the selection are refreshed.
		/// </summary>
		void IEditMenuWindow.Delete()
		{
			VAdvancedSelection sel = new VAdvancedSelection(SelectionType.Selectable, uint.MaxValue);
			sel.BeginUpdate();
			for (int i = 0; i < selection.Count; i++)
				if (!(selection[i] is VLinkable)) sel.Add((IVComponent)selection[i]);
			sel.EndUpdate();

			VLinkManager.Delete(sel);
			ContentFamilies.Cleanup(container);
			sourceSelection.Update();
			OnSelectionChanged();
			Invalidate();
		}

		#endregion

	}
}
