// Stand-in for TD.SandDock's dock containers and layout systems, which no registry serves: a
// DockContainer is a panel docked to an edge of its form; its layout system splits it (nested
// SplitContainers) into groups of dock controls, and each group shows its controls as tabbed
// pages. Also the event arguments and enumerations the project names.
using System;
using System.Collections;
using System.Collections.Generic;
using System.ComponentModel;
using System.Drawing;
using System.Windows.Forms;

namespace TD.SandDock
{
	public enum DockSituation { None, Docked, Document, Floating }
	public enum DockSide { None, Top, Bottom, Left, Right }
	public enum WindowOpenMethod { OnScreen, OnScreenSelect, OnScreenActivate }
	public enum DockControlCloseAction { HideOnly, Dispose }
	public enum DocumentOverflowMode { None, Scrollable, Menu }

	/// <summary>Where a dock control may go; kept as set, the stand-in neither drags nor floats.</summary>
	public class DockingRules
	{
		public DockingRules() { }

		public DockingRules(bool allowDock, bool allowFloat, bool allowTab)
		{
			AllowDockBottom = AllowDockLeft = AllowDockRight = AllowDockTop = allowDock;
			AllowFloat = allowFloat;
			AllowTab = allowTab;
		}

		public bool AllowDockBottom { get; set; }
		public bool AllowDockLeft { get; set; }
		public bool AllowDockRight { get; set; }
		public bool AllowDockTop { get; set; }
		public bool AllowFloat { get; set; }
		public bool AllowTab { get; set; }
	}

	public class DockControlEventArgs : EventArgs
	{
		public DockControlEventArgs(DockControl dockControl) { DockControl = dockControl; }
		public DockControl DockControl { get; private set; }
	}

	public delegate void DockControlEventHandler(object sender, DockControlEventArgs e);

	public class DockControlClosingEventArgs : DockControlEventArgs
	{
		public DockControlClosingEventArgs(DockControl dockControl, bool cancel) : base(dockControl) { Cancel = cancel; }
		public bool Cancel { get; set; }
	}

	public delegate void DockControlClosingEventHandler(object sender, DockControlClosingEventArgs e);

	public class ResolveDockControlEventArgs : EventArgs
	{
		public ResolveDockControlEventArgs(Guid guid) { Guid = guid; }
		public Guid Guid { get; private set; }
		public DockControl DockControl { get; set; }
	}

	public delegate void ResolveDockControlEventHandler(object sender, ResolveDockControlEventArgs e);

	public class ShowControlContextMenuEventArgs : EventArgs
	{
		public ShowControlContextMenuEventArgs(DockControl dockControl, Point position, int context)
		{
			DockControl = dockControl;
			Position = position;
			Context = context;
		}

		public DockControl DockControl { get; private set; }
		/// <summary>Where the menu goes, in the dock control's coordinates.</summary>
		public Point Position { get; private set; }
		public int Context { get; private set; }
	}

	public delegate void ShowControlContextMenuEventHandler(object sender, ShowControlContextMenuEventArgs e);

	/// <summary>A part of a dock container's layout.</summary>
	public abstract class LayoutSystemBase
	{
		protected LayoutSystemBase(SizeF workingSize) { WorkingSize = workingSize; }

		public SizeF WorkingSize { get; set; }
		public SplitLayoutSystem Parent { get; internal set; }

		/// <summary>The control that shows this part.</summary>
		internal abstract Control Build(DockContainer container);
	}

	/// <summary>Splits its room between its parts, one after another along the orientation's axis.</summary>
	public class SplitLayoutSystem : LayoutSystemBase
	{
		readonly List<LayoutSystemBase> layoutSystems = new List<LayoutSystemBase>();

		public SplitLayoutSystem(SizeF workingSize, Orientation splitMode, LayoutSystemBase[] layoutSystems) : base(workingSize)
		{
			SplitMode = splitMode;
			foreach (LayoutSystemBase ls in layoutSystems)
			{
				ls.Parent = this;
				this.layoutSystems.Add(ls);
			}
		}

		public Orientation SplitMode { get; set; }
		public IList<LayoutSystemBase> LayoutSystems { get { return layoutSystems; } }

		internal override Control Build(DockContainer container)
		{
			return Build(container, 0);
		}

		Control Build(DockContainer container, int first)
		{
			Control head = layoutSystems.Count > first ? layoutSystems[first].Build(container) : new Panel();
			if (layoutSystems.Count - first <= 1)
				return head;
			var split = new SplitContainer { Orientation = SplitMode, Dock = DockStyle.Fill };
			head.Dock = DockStyle.Fill;
			split.Panel1.Controls.Add(head);
			Control rest = Build(container, first + 1);
			rest.Dock = DockStyle.Fill;
			split.Panel2.Controls.Add(rest);
			return split;
		}
	}

	/// <summary>A group of dock controls shown as tabbed pages, one of them selected.</summary>
	public class ControlLayoutSystem : LayoutSystemBase
	{
		readonly List<DockControl> controls = new List<DockControl>();
		System.Windows.Forms.TabControl tabs;
		DockContainer container;

		public ControlLayoutSystem(SizeF workingSize, DockControl[] controls, DockControl selectedControl) : base(workingSize)
		{
			this.controls.AddRange(controls);
			SelectedControl = selectedControl;
		}

		public IList<DockControl> Controls { get { return controls; } }
		public DockControl SelectedControl { get; set; }
		public bool Collapsed { get; set; }
		public DockContainer DockContainer { get { return container; } }

		protected virtual TabAlignment TabAlignment { get { return TabAlignment.Bottom; } }

		internal override Control Build(DockContainer container)
		{
			this.container = container;
			tabs = new System.Windows.Forms.TabControl { Dock = DockStyle.Fill, Alignment = TabAlignment };
			foreach (DockControl c in controls)
				AddPage(c);
			if (SelectedControl != null && SelectedControl.Parent != null)
				tabs.SelectedTab = (System.Windows.Forms.TabPage)SelectedControl.Parent;
			tabs.SelectedIndexChanged += delegate
			{
				if (tabs.SelectedTab != null && tabs.SelectedTab.Controls.Count > 0)
				{
					SelectedControl = tabs.SelectedTab.Controls[0] as DockControl;
					if (SelectedControl != null && container.Manager != null)
						container.Manager.OnDockControlActivated(SelectedControl);
				}
			};
			tabs.MouseUp += tabs_MouseUp;
			return tabs;
		}

		void tabs_MouseUp(object sender, MouseEventArgs e)
		{
			if (e.Button != MouseButtons.Right || container.Manager == null)
				return;
			for (int i = 0; i < tabs.TabCount; i++)
				if (tabs.GetTabRect(i).Contains(e.Location) && tabs.TabPages[i].Controls.Count > 0)
				{
					var dc = tabs.TabPages[i].Controls[0] as DockControl;
					if (dc != null)
						container.Manager.OnShowControlContextMenu(dc, dc.PointToClient(tabs.PointToScreen(e.Location)));
				}
		}

		void AddPage(DockControl c)
		{
			var page = new System.Windows.Forms.TabPage(c.Text);
			c.Dock = DockStyle.Fill;
			c.TextChanged += delegate { page.Text = c.Text; };
			c.LayoutSystem = this;
			if (c.TabImage != null)
			{
				if (tabs.ImageList == null)
					tabs.ImageList = new ImageList { ColorDepth = ColorDepth.Depth32Bit, ImageSize = new Size(16, 16) };
				tabs.ImageList.Images.Add(c.TabImage);
				page.ImageIndex = tabs.ImageList.Images.Count - 1;
			}
			page.Controls.Add(c);
			c.Visible = true;
			tabs.TabPages.Add(page);
		}

		/// <summary>Shows the control's page again (after Close) and selects it.</summary>
		internal void ShowPage(DockControl c)
		{
			if (tabs == null)
				return;
			var page = c.Parent as System.Windows.Forms.TabPage;
			if (page == null)
			{
				page = new System.Windows.Forms.TabPage(c.Text);
				page.Controls.Add(c);
			}
			if (!tabs.TabPages.Contains(page))
			{
				int at = 0;
				foreach (DockControl other in controls)
				{
					if (other == c)
						break;
					if (other.Parent != null && tabs.TabPages.Contains((System.Windows.Forms.TabPage)other.Parent))
						at++;
				}
				tabs.TabPages.Insert(at, page);
			}
			c.Visible = true;
			tabs.SelectedTab = page;
			container.UpdateVisibility();
		}

		/// <summary>Takes the control's page out; the control keeps its place in the group.</summary>
		internal void HidePage(DockControl c)
		{
			var page = c.Parent as System.Windows.Forms.TabPage;
			if (tabs != null && page != null)
			{
				// Mono's TabControl still selects the index of a focused page it takes out, past its last page:
				// the first page is selected before.
				if (tabs.SelectedTab == page && tabs.SelectedIndex > 0)
					tabs.SelectedIndex = 0;
				tabs.TabPages.Remove(page);
			}
			container.UpdateVisibility();
		}

		internal bool IsShown(DockControl c)
		{
			var page = c.Parent as System.Windows.Forms.TabPage;
			return tabs != null && page != null && tabs.TabPages.Contains(page);
		}

		internal int ShownCount { get { return tabs == null ? 0 : tabs.TabCount; } }
	}

	/// <summary>The document group: its tabs stand at the top.</summary>
	public class DocumentLayoutSystem : ControlLayoutSystem
	{
		public DocumentLayoutSystem(SizeF workingSize, DockControl[] controls, DockControl selectedControl) : base(workingSize, controls, selectedControl) { }

		protected override TabAlignment TabAlignment { get { return TabAlignment.Top; } }
	}

	/// <summary>A panel docked to an edge of the form that lays out dock controls.</summary>
	public class DockContainer : ContainerControl
	{
		LayoutSystemBase layoutSystem;
		int contentSize = 200;

		public DockContainer() { }

		SandDockManager manager;

		/// <summary>The manager; the dock controls of the layout report to it.</summary>
		public SandDockManager Manager
		{
			get { return manager; }
			set
			{
				manager = value;
				AssignManager(layoutSystem);
			}
		}

		void AssignManager(LayoutSystemBase ls)
		{
			var control = ls as ControlLayoutSystem;
			if (control != null && manager != null)
				foreach (DockControl c in control.Controls)
					if (c.Manager == null)
						c.Manager = manager;
			var split = ls as SplitLayoutSystem;
			if (split != null)
				foreach (LayoutSystemBase child in split.LayoutSystems)
					AssignManager(child);
		}

		/// <summary>The width (left or right) or height (top or bottom) of the content.</summary>
		public int ContentSize
		{
			get { return contentSize; }
			set
			{
				contentSize = value;
				ApplyContentSize();
			}
		}

		public LayoutSystemBase LayoutSystem
		{
			get { return layoutSystem; }
			set
			{
				layoutSystem = value;
				SuspendLayout();
				Controls.Clear();
				if (value != null)
				{
					Control content = value.Build(this);
					content.Dock = DockStyle.Fill;
					Controls.Add(content);
				}
				ResumeLayout();
				AssignManager(value);
				UpdateVisibility();
			}
		}

		protected override void OnDockChanged(EventArgs e)
		{
			base.OnDockChanged(e);
			ApplyContentSize();
		}

		void ApplyContentSize()
		{
			if (Dock == DockStyle.Left || Dock == DockStyle.Right)
				Width = contentSize + 4;
			else if (Dock == DockStyle.Top || Dock == DockStyle.Bottom)
				Height = contentSize + 4;
		}

		/// <summary>The container hides when none of its controls is open.</summary>
		internal void UpdateVisibility()
		{
			Visible = CountShown(layoutSystem) > 0 && !AllCollapsed(layoutSystem);
		}

		static bool AllCollapsed(LayoutSystemBase ls)
		{
			var control = ls as ControlLayoutSystem;
			if (control != null)
				return control.Collapsed || control.ShownCount == 0;
			var split = ls as SplitLayoutSystem;
			if (split != null)
				foreach (LayoutSystemBase child in split.LayoutSystems)
					if (!AllCollapsed(child))
						return false;
			return true;
		}

		static int CountShown(LayoutSystemBase ls)
		{
			var control = ls as ControlLayoutSystem;
			if (control != null)
				return control.ShownCount;
			var split = ls as SplitLayoutSystem;
			int n = 0;
			if (split != null)
				foreach (LayoutSystemBase child in split.LayoutSystems)
					n += CountShown(child);
			return n;
		}
	}

	/// <summary>The container of the tabbed documents; it fills the room the dock containers leave.</summary>
	public class DocumentContainer : DockContainer
	{
		public DocumentContainer() { Dock = DockStyle.Fill; }
	}
}
