// Stand-in for TD.SandDock's SandDockManager, DockControl and TabbedDocument, which no registry
// serves: the manager puts a TabControl into its DockSystemContainer, each opened TabbedDocument
// is a tab page hosting its control, and a right click on a tab offers to close it. Only the members the
// project calls.
using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.Drawing;
using System.Windows.Forms;
using TD.SandDock.Rendering;

namespace TD.SandDock
{
	public class SandDockManager : Component
	{
		readonly List<DockControl> dockControls = new List<DockControl>();
		TabControl tabs;
		Control dockSystemContainer;
		RendererBase renderer;

		/// <summary>The product key is the library maker's; the stand-in takes any.</summary>
		public static void ActivateProduct(string key) { }

		public bool IntegralClose { get; set; }
		public int MaximumDockContainerSize { get; set; }
		public Form OwnerForm { get; set; }

		public RendererBase Renderer
		{
			get { return renderer; }
			set { renderer = value; ApplyRenderer(); }
		}

		public Control DockSystemContainer
		{
			get { return dockSystemContainer; }
			set
			{
				dockSystemContainer = value;
				tabs = new TabControl { Dock = DockStyle.Fill, Visible = false };
				tabs.SelectedIndexChanged += delegate { OnActiveTabbedDocumentChanged(); };
				tabs.MouseUp += tabs_MouseUp;
				value.Controls.Add(tabs);
				// Front of the z-order, so the documents fill the room the docked controls leave.
				tabs.BringToFront();
				ApplyRenderer();
			}
		}

		public bool SelectTabsOnDrag { get; set; }
		public bool AllowMiddleButtonClosure { get; set; }
		public bool AllowKeyboardNavigation { get; set; }
		public bool EnableEmptyEnvironment { get; set; }
		public DocumentOverflowMode DocumentOverflow { get; set; }

		public event DockControlEventHandler DockControlActivated;
		public event DockControlEventHandler DockControlRemoved;
		public event DockControlClosingEventHandler DockControlClosing;
		public event ResolveDockControlEventHandler ResolveDockControl;
		public event ShowControlContextMenuEventHandler ShowControlContextMenu;

		internal void OnDockControlActivated(DockControl control)
		{
			if (DockControlActivated != null)
				DockControlActivated(this, new DockControlEventArgs(control));
		}

		internal void OnDockControlClosing(DockControlClosingEventArgs e)
		{
			if (DockControlClosing != null)
				DockControlClosing(this, e);
		}

		internal void OnDockControlRemoved(DockControl control)
		{
			if (DockControlRemoved != null)
				DockControlRemoved(this, new DockControlEventArgs(control));
		}

		internal void OnShowControlContextMenu(DockControl control, Point position)
		{
			if (ShowControlContextMenu != null)
				ShowControlContextMenu(this, new ShowControlContextMenuEventArgs(control, position, 0));
		}

		/// <summary>The dock controls by Guid and whether each is open, as XML.</summary>
		public string GetLayout()
		{
			var doc = new System.Xml.XmlDocument();
			System.Xml.XmlElement root = doc.CreateElement("Layout");
			doc.AppendChild(root);
			foreach (DockControl c in dockControls)
			{
				System.Xml.XmlElement e = doc.CreateElement("Window");
				e.SetAttribute("Guid", c.Guid.ToString());
				e.SetAttribute("Open", c.IsOpen ? "true" : "false");
				e.SetAttribute("Collapsed", c.Collapsed ? "true" : "false");
				root.AppendChild(e);
			}
			return doc.OuterXml;
		}

		/// <summary>Opens and closes the dock controls as a GetLayout text says; an unknown Guid is asked for through ResolveDockControl.</summary>
		public void SetLayout(string layout)
		{
			var doc = new System.Xml.XmlDocument();
			doc.LoadXml(layout);
			foreach (System.Xml.XmlElement e in doc.SelectNodes("/Layout/Window"))
			{
				var guid = new Guid(e.GetAttribute("Guid"));
				DockControl c = dockControls.Find(d => d.Guid == guid);
				if (c == null && ResolveDockControl != null)
				{
					var args = new ResolveDockControlEventArgs(guid);
					ResolveDockControl(this, args);
					c = args.DockControl;
				}
				if (c == null)
					continue;
				c.Guid = guid;
				if (e.GetAttribute("Open") == "true")
					c.Open();
				else if (c.IsOpen)
					c.Close();
				c.Collapsed = e.GetAttribute("Collapsed") == "true";
			}
		}

		public event EventHandler ActiveTabbedDocumentChanged;

		public DockControl ActiveTabbedDocument
		{
			get
			{
				if (tabs == null || tabs.SelectedTab == null || tabs.SelectedTab.Controls.Count == 0)
					return null;
				return tabs.SelectedTab.Controls[0] as DockControl;
			}
		}

		public DockControl[] GetDockControls() { return dockControls.ToArray(); }

		/// <summary>The dock controls in the given situation (None: the closed ones).</summary>
		public DockControl[] GetDockControls(DockSituation situation)
		{
			return dockControls.FindAll(c => c.DockSituation == situation).ToArray();
		}

		/// <summary>A right click on a tab offers to close it.</summary>
		void tabs_MouseUp(object sender, MouseEventArgs e)
		{
			if (e.Button != MouseButtons.Right)
				return;
			for (int i = 0; i < tabs.TabCount; i++)
				if (tabs.GetTabRect(i).Contains(e.Location))
				{
					DockControl control = tabs.TabPages[i].Controls[0] as DockControl;
					var menu = new ContextMenuStrip();
					menu.Items.Add("Close", null, delegate { control.Close(); });
					menu.Show(tabs, e.Location);
				}
		}

		void ApplyRenderer()
		{
			if (tabs != null && renderer != null)
				tabs.Parent.BackColor = renderer.Background;
		}

		void OnActiveTabbedDocumentChanged()
		{
			if (ActiveTabbedDocumentChanged != null)
				ActiveTabbedDocumentChanged(this, EventArgs.Empty);
		}

		internal void Register(DockControl control)
		{
			if (!dockControls.Contains(control))
				dockControls.Add(control);
		}

		internal void Open(DockControl control)
		{
			TabPage page = control.Parent as TabPage;
			if (page == null)
			{
				page = new TabPage(control.Text);
				control.Dock = DockStyle.Fill;
				// The tab shows the document's title as it changes (a scene saved under a new name).
				control.TextChanged += delegate { page.Text = control.Text; };
				page.Controls.Add(control);
				tabs.TabPages.Add(page);
				tabs.Visible = true;
			}
			if (tabs.SelectedTab != page)
				tabs.SelectedTab = page;
			else
				OnActiveTabbedDocumentChanged();
		}

		internal void Close(DockControl control)
		{
			TabPage page = control.Parent as TabPage;
			if (page == null)
				return;
			page.Controls.Remove(control);
			tabs.TabPages.Remove(page);
			dockControls.Remove(control);
			tabs.Visible = tabs.TabPages.Count > 0;
			if (tabs.TabPages.Count == 0)
				OnActiveTabbedDocumentChanged();
		}
	}

	public class DockControl : UserControl
	{
		protected readonly SandDockManager manager;
		SandDockManager assignedManager;
		Form floatingForm;
		bool collapsed;

		/// <summary>A dock control that the designer places into a container's layout system.</summary>
		protected DockControl()
		{
			Guid = Guid.NewGuid();
			AllowClose = true;
			FloatingSize = new Size(250, 400);
			DockingRules = new DockingRules();
		}

		protected DockControl(SandDockManager manager, Control control, string text) : this()
		{
			this.manager = manager;
			Text = text;
			// A form is hosted as a child window without its frame.
			Form form = control as Form;
			if (form != null)
			{
				form.TopLevel = false;
				form.FormBorderStyle = FormBorderStyle.None;
			}
			control.Dock = DockStyle.Fill;
			Controls.Add(control);
			control.Visible = true;
			manager.Register(this);
		}

		public event EventHandler Closed;
		public event DockControlClosingEventHandler Closing;

		public SandDockManager Manager
		{
			get { return manager ?? assignedManager; }
			set
			{
				assignedManager = value;
				if (value != null)
					value.Register(this);
			}
		}

		public new TD.SandDock.Rendering.BorderStyle BorderStyle { get; set; }
		public Guid Guid { get; set; }
		public Image TabImage { get; set; }
		public bool AllowClose { get; set; }
		/// <summary>Kept as set: the stand-in has no collapse button.</summary>
		public bool AllowCollapse { get; set; }
		public event EventHandler DockSituationChanged;
		public bool ShowOptions { get; set; }
		public Size FloatingSize { get; set; }
		public DockingRules DockingRules { get; set; }
		public DockControlCloseAction CloseAction { get; set; }

		/// <summary>The group of the container's layout that shows this control, if any.</summary>
		public ControlLayoutSystem LayoutSystem { get; internal set; }

		public bool IsOpen
		{
			get
			{
				if (floatingForm != null)
					return true;
				if (LayoutSystem != null)
					return LayoutSystem.IsShown(this);
				return Parent is System.Windows.Forms.TabPage && Parent.Parent != null;
			}
		}

		public DockSituation DockSituation
		{
			get
			{
				if (floatingForm != null)
					return DockSituation.Floating;
				if (!IsOpen)
					return DockSituation.None;
				return LayoutSystem != null && !(LayoutSystem is DocumentLayoutSystem) ? DockSituation.Docked : DockSituation.Document;
			}
		}

		/// <summary>A collapsed (auto-hidden) docked control leaves its container hidden.</summary>
		public bool Collapsed
		{
			get { return collapsed; }
			set
			{
				collapsed = value;
				if (LayoutSystem != null)
				{
					LayoutSystem.Collapsed = value;
					if (LayoutSystem.DockContainer != null)
						LayoutSystem.DockContainer.UpdateVisibility();
				}
			}
		}

		public void Open()
		{
			if (floatingForm != null)
			{
				floatingForm.Activate();
				return;
			}
			if (LayoutSystem != null)
			{
				LayoutSystem.ShowPage(this);
				Activate();
				return;
			}
			Manager.Open(this);
		}

		/// <summary>Opens the control in the group of another one.</summary>
		public void OpenWith(DockControl other)
		{
			if (other != null && other.LayoutSystem != null)
			{
				if (!other.LayoutSystem.Controls.Contains(this))
					other.LayoutSystem.Controls.Add(this);
				LayoutSystem = other.LayoutSystem;
			}
			Open();
		}

		/// <summary>Shows the control in a tool window of its own.</summary>
		public void OpenFloating()
		{
			if (floatingForm != null)
				return;
			if (LayoutSystem != null)
				LayoutSystem.HidePage(this);
			var form = new Form
			{
				Text = Text,
				FormBorderStyle = FormBorderStyle.SizableToolWindow,
				ShowInTaskbar = false,
				ClientSize = FloatingSize,
				StartPosition = FormStartPosition.CenterParent,
			};
			if (Parent != null)
				Parent.Controls.Remove(this);
			Dock = DockStyle.Fill;
			form.Controls.Add(this);
			Visible = true;
			form.FormClosing += delegate(object sender, FormClosingEventArgs e)
			{
				if (e.CloseReason != CloseReason.UserClosing)
					return;
				e.Cancel = true;
				OpenDocked();
			};
			floatingForm = form;
			form.Show(Manager != null ? Manager.OwnerForm : null);
			OnDockSituationChanged();
		}

		protected virtual void OnDockSituationChanged()
		{
			if (DockSituationChanged != null)
				DockSituationChanged(this, EventArgs.Empty);
		}

		/// <summary>Puts a floating control back into its group.</summary>
		public void OpenDocked()
		{
			Form form = floatingForm;
			if (form == null)
			{
				Open();
				return;
			}
			floatingForm = null;
			FloatingSize = form.ClientSize;
			form.Controls.Remove(this);
			form.Hide();
			form.Dispose();
			Open();
			OnDockSituationChanged();
		}

		/// <summary>The stand-in keeps a single document group, so the control just stays open in it.</summary>
		public void Split(DockSide side) { Open(); }

		/// <summary>Opens in the group of the other control (the stand-in lays out no sides).</summary>
		public void OpenBeside(DockControl other, DockSide side) { OpenWith(other); }

		/// <summary>OnScreenActivate also gives the control the focus.</summary>
		public void Open(WindowOpenMethod method)
		{
			Open();
			if (method == WindowOpenMethod.OnScreenActivate)
				Activate();
		}

		public void OpenFloating(WindowOpenMethod method)
		{
			OpenFloating();
			if (method != WindowOpenMethod.OnScreen && floatingForm != null)
				floatingForm.Activate();
		}

		public new void Activate()
		{
			if (LayoutSystem != null)
				LayoutSystem.ShowPage(this);
			Focus();
			if (Manager != null)
				Manager.OnDockControlActivated(this);
		}

		/// <summary>A control on a page of its group stays visible; the page decides whether it shows.</summary>
		protected override void SetVisibleCore(bool value)
		{
			base.SetVisibleCore(value || (LayoutSystem != null && Parent is System.Windows.Forms.TabPage));
		}

		protected override void OnEnter(EventArgs e)
		{
			base.OnEnter(e);
			if (Manager != null)
				Manager.OnDockControlActivated(this);
		}

		protected virtual void OnClosing(DockControlClosingEventArgs e)
		{
			if (Closing != null)
				Closing(this, e);
			if (!e.Cancel && Manager != null)
				Manager.OnDockControlClosing(e);
		}

		public void Close()
		{
			var args = new DockControlClosingEventArgs(this, false);
			OnClosing(args);
			if (args.Cancel)
				return;
			if (floatingForm != null)
				OpenDocked();
			if (LayoutSystem != null)
				LayoutSystem.HidePage(this);
			else
				Manager.Close(this);
			if (Closed != null)
				Closed(this, EventArgs.Empty);
			if (CloseAction == DockControlCloseAction.Dispose && Manager != null)
				Manager.OnDockControlRemoved(this);
		}
	}

	public class TabbedDocument : DockControl
	{
		public TabbedDocument() { CloseAction = DockControlCloseAction.Dispose; }
		public TabbedDocument(SandDockManager manager, Control control, string text) : base(manager, control, text) { CloseAction = DockControlCloseAction.Dispose; }
	}

	/// <summary>A tool window: docked in a container's layout, or opened as a tab when made in code.</summary>
	public class DockableWindow : DockControl
	{
		public DockableWindow() { }
		public DockableWindow(SandDockManager manager, Control control, string text) : base(manager, control, text) { }
	}
}
