// Stand-in for Syncfusion's DockingManager and its host classes (Syncfusion.Tools.Windows), which no
// registry serves: a control enabled for docking is wrapped in a DockHost, docked to an edge of the
// host form; the host's controller shows it on a page of a DockTabControl. Derived classes replace
// the host, controller and tab control through the Create methods.
using System.Collections.Generic;
using System.ComponentModel;
using System.Windows.Forms;

namespace Syncfusion.Windows.Forms.Tools
{
	public class DockingManager : Component
	{
		readonly Dictionary<Control, DockHost> hosts = new Dictionary<Control, DockHost>();

		public DockingManager() { }
		public DockingManager(IContainer container) : this() { if (container != null) container.Add(this); }

		protected virtual DockHost CreateDockHost(Control control)
		{
			return new DockHost(this, control);
		}
	}

	/// <summary>The frame around one docked control.</summary>
	public class DockHost : Panel
	{
		readonly DockingManager manager;
		readonly Control control;
		DockHostController controller;

		public DockHost(DockingManager manager, Control control)
		{
			this.manager = manager;
			this.control = control;
		}

		public DockHostController Controller
		{
			get
			{
				if (controller == null)
				{
					controller = CreateDockHostController(manager);
					controller.Dock = DockStyle.Fill;
					Controls.Add(controller);
				}
				return controller;
			}
		}

		protected override void OnCreateControl()
		{
			base.OnCreateControl();
			Controller.Show(control);
		}

		protected virtual DockHostController CreateDockHostController(DockingManager manager)
		{
			return new DockHostController(manager, this);
		}
	}

	/// <summary>Lays out what a dock host shows: its control on a page of the tab control.</summary>
	public class DockHostController : Panel
	{
		readonly DockingManager manager;
		readonly DockHost host;
		DockTabControl tabs;

		public DockHostController(DockingManager manager, DockHost host)
		{
			this.manager = manager;
			this.host = host;
		}

		public DockingManager DockingManager { get { return manager; } }

		public DockTabControl TabControl
		{
			get
			{
				if (tabs == null)
				{
					tabs = CreateDockTabControl();
					tabs.Dock = DockStyle.Fill;
					Controls.Add(tabs);
				}
				return tabs;
			}
		}

		internal void Show(Control control)
		{
			var page = new TabPageAdv(control.Text);
			control.Dock = DockStyle.Fill;
			page.Controls.Add(control);
			TabControl.TabPages.Add(page);
		}

		protected virtual DockTabControl CreateDockTabControl()
		{
			return new DockTabControl(manager, this);
		}
	}

	/// <summary>The tab control of a dock host.</summary>
	public class DockTabControl : TabControlAdv
	{
		public DockTabControl(DockingManager manager, DockHostController controller)
		{
			DockingManager = manager;
			Controller = controller;
			Alignment = TabAlignment.Bottom;
		}

		public DockingManager DockingManager { get; private set; }
		public DockHostController Controller { get; private set; }
	}
}
