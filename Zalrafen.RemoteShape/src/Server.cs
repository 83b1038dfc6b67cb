/*
 * Each tree node is one remote host, addressed by its node text. GetShapes opens a remoting proxy
 * on first use and keeps it, fetches the host's current shapes, and syncs the child Shape nodes to
 * them by ID. Disconnect clears that proxy and the proxies of the children. The text color shows
 * status: red after a failed call, the normal control color after a good one.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.Drawing;
using System.ComponentModel;
using System.Runtime.Remoting;
using System.Windows.Forms;
using Zalrafen.Kernel.Remoting;
using Zalrafen.Kernel;
using Syncfusion.Windows.Forms.Tools;

namespace Zalrafen.RemoteShape
{
	public class Server : TreeNodeAdv
	{
		ISolbeDoremoteShaping remoteShaping;
        string[] testPatterns;

		public string DisplayName
		{
            get { return String.Format("{0}", Text); }
		}
        public string[] TestPatterns
        {
            get { return testPatterns; }
        }
		public bool Connected
		{
			get { return remoteShaping != null; }
		}

		public Server(string name) : base(name)
		{
			this.Disconnect();
			this.SetErrorStatus(false);
		}

		/// <summary>
		/// Checks only an existing proxy and never reconnects; a failure turns the node red but
		/// keeps the proxy.
		/// </summary>
		public void Ping()
		{
			if (this.Connected == false)
				return;

			try
			{
				remoteShaping.Ping();
				this.SetErrorStatus(false);
			}
			catch
			{
				this.SetErrorStatus(true);
			}
		}

		public void GetShapes()
		{
			// Connects on demand, so the first call here is what creates the proxy.
			if (this.Connect() == false)
				return;

			try
			{
				IZalrafenShape[] list = remoteShaping.GetCurrentShapes();
				if (list == null)
					list = new IZalrafenShape[0];

				// Keyed by ID; shapes with a null or empty ID are skipped, and if two shapes share
				// an ID, the later one wins.
				Hashtable ht = new Hashtable();

				foreach (IZalrafenShape s in list)
				{
					string id = s.ID;
					if (id != null && id != "")
						ht[id] = s;
				}

				// Walks backwards so that RemoveAt never shifts the nodes still to be visited. For
				// example, children A,B against returned B,C: A is removed, B gets its new proxy,
				// and C stays in the table.
				for (int i = Nodes.Count - 1; i >= 0; i--)
				{
					string name = ((Shape)Nodes[i]).Text;
					if (ht.ContainsKey(name) == true)
					{
						((Shape)Nodes[i]).SetIShape((IZalrafenShape)ht[name]);
						ht.Remove(name);
					}
					else
					{
						Nodes.RemoveAt(i);
					}
				}

				// Whatever is left in the table has no child node yet, so a new one is made for
				// it.
				if (ht.Count > 0)
				{
					foreach (DictionaryEntry e in ht)
					{
						string name = (string)e.Key;
						IZalrafenShape iShape = (IZalrafenShape)e.Value;

                        Shape ss = new Shape(this, name);
						this.Nodes.Add(ss);

						ss.ExpandAll();
						ss.SetIShape(iShape);
					}
				}
                
                this.SetErrorStatus(false);
			}
			catch (Exception)
			{
				// Any remote failure drops the proxy, so the next GetShapes tries a fresh
				// connection.
				this.Disconnect();
				SetErrorStatus(true);
			}
		}

		private void Disconnect()
		{
			foreach (Shape s in Nodes)
			{
				s.SetIShape(null);
			}

			remoteShaping = null;
			// This gray is not kept: the constructor and a failed GetShapes overwrite it with
			// SetErrorStatus right away.
			this.TextColor = Color.Gray;
		}
		private bool Connect()
		{
			if (this.Connected == true)
				return true;

			try
			{
                // Check if hostname. Skip if data.
                if (this.Text.IndexOf('<') >= 0)
                    return false;

                // The URL is built from the node text and the fixed port 19200.
                ISolbeDoremoteShaping remShape = (ISolbeDoremoteShaping)
					Activator.GetObject(
						typeof(ISolbeDoremoteShaping),
							string.Format("tcp://{0}:19200/ZALRAFEN/SHAPING/1.0", Text));

				// Test connection...
				remShape.Ping();

				this.remoteShaping = remShape;
                // Test pattern names are read once, per connection.
                this.testPatterns = remoteShaping.TestPatternNames;
				this.TextColor = Color.Navy;
				this.SetErrorStatus(false);
				return true;
			}
			catch (Exception)
			{
				this.SetErrorStatus(true);
				this.remoteShaping = null;
				return false;
			}
		}

		private void SetErrorStatus(bool error)
		{
			this.TextColor = error ? Color.Red : SystemColors.ControlText;
		}
	}
}
