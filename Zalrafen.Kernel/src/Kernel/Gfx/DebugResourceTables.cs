/*
 * Lists a resource manager's live resources in a table that Reload rebuilds from scratch: once at
 * construction, on each Refresh click, and on each ResourceMessage the manager raises. The handler
 * is attached in the constructor and detached in OnFormClosed, so the manager stops calling into
 * the form once it has closed.
 */
using System;
using System.Windows.Forms;

namespace Zalrafen.Kernel.Gfx
{
	/// <summary>
	/// The Designer's debug view of a resource manager's tables: one row per live resource. The
	/// manager's messages come from the loader threads; onWindowThread hands the reload to the window.
	/// </summary>
	public class DebugResourceTables : Form
	{
		private readonly VResourceManager manager;
		private readonly Action<Action> onWindowThread;
		private readonly ListView list = new ListView { Dock = DockStyle.Fill, View = View.Details, FullRowSelect = true };

		public DebugResourceTables(VResourceManager manager, Action<Action> onWindowThread)
		{
			this.manager = manager;
			this.onWindowThread = onWindowThread;
			Text = "Resource Tables";
			Width = 800; Height = 500;
			list.Columns.Add("Resource", 300);
			list.Columns.Add("Type", 200);
			list.Columns.Add("Creators", 70);
			list.Columns.Add("Valid", 60);
			list.Columns.Add("Device", 60);
			var refresh = new Button { Text = "Refresh", Dock = DockStyle.Bottom };
			refresh.Click += (s, e) => Reload();
			Controls.Add(list);
			Controls.Add(refresh);
			manager.ResourceMessage += Manager_ResourceMessage;
			Reload();
		}

		private void Manager_ResourceMessage(object sender, ResourceMessageEventArgs rme)
		{
			onWindowThread(Reload);
		}

		private void Reload()
		{
			// A reload handed over by onWindowThread may run after the form is disposed; this
			// return skips it.
			if (IsDisposed) return;
			// BeginUpdate and EndUpdate hold off repainting while every row is cleared and added
			// again.
			list.BeginUpdate();
			list.Items.Clear();
			foreach (VResource r in manager.GetResourceList())
				list.Items.Add(new ListViewItem(new[] { r.ToString(), r.GetType().Name, r.CreatorsCount.ToString(), r.IsValid.ToString(), (r.Device != null).ToString() }));
			list.EndUpdate();
		}

		protected override void OnFormClosed(FormClosedEventArgs e)
		{
			manager.ResourceMessage -= Manager_ResourceMessage;
			base.OnFormClosed(e);
		}
	}
}
