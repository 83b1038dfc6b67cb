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

		protected DockControl(SandDockManager manager, Control control, string text)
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

		public void Open() { manager.Open(this); }

		public void Close()
		{
			manager.Close(this);
			if (Closed != null)
				Closed(this, EventArgs.Empty);
		}
	}

	public class TabbedDocument : DockControl
	{
		public TabbedDocument(SandDockManager manager, Control control, string text) : base(manager, control, text) { }
	}
}
