/*
 * Hosts a set of COM property pages for one object in a modal form, one tab per page. AddPage
 * creates each page from its CLSID and wraps it in a PPTabPage, which gives the page this form as
 * its site and the object to edit. ShowPages activates every page inside its tab, shows the
 * dialog, applies all pages on OK and then deactivates them whatever the result. As the page site,
 * the form enables Apply once a page reports itself dirty, and the tab layout handler grows the
 * form so the largest page fits.
 */
using System;
using System.Runtime.InteropServices;
using System.Drawing;
using System.ComponentModel;
using System.Windows.Forms;

namespace Zalrafen.Video
{
	/// <summary>
	/// Allows to wrap a set of filter property pages into the single dialog.
	/// </summary>
	[ComVisible(true)]
	public class PropertyDialog : System.Windows.Forms.Form, DShowInternal.IPropertyPageSite
	{
		private System.Windows.Forms.Panel btPanel;
		private System.Windows.Forms.Button btApply;
		private System.Windows.Forms.Button btCancel;
		private System.Windows.Forms.Button btOk;
		private System.Windows.Forms.TabControl tabControlAdv1;

		private System.ComponentModel.Container components = null;

		/// <summary>
		/// The caption falls back to "BaseFilter" when the filter has no friendly name; a filter
		/// named "Mixer" gives "Mixer Properties".
		/// </summary>
		public PropertyDialog(BaseFilter baseFilter)
		{
			InitializeComponent();

			string title = baseFilter.FriendlyName;
			if (title == null)
			{
				title = "BaseFilter";
			}

			Text = title + " Properties";
		}

		/// <summary>
		/// Clean up any resources being used.
		/// </summary>
		protected override void Dispose( bool disposing )
		{
			if( disposing )
			{
				if (components != null)
				{
					components.Dispose();
				}
			}
			base.Dispose( disposing );
		}

		/// <summary>
		/// Adds property pages from the array
		/// </summary>
		public void AddPages(Object iUnk, Guid[] pages)
		{
			if (pages != null)
			{
				foreach (Guid p in pages)
				{
					AddPage(iUnk, p);					
				}
			}
		}

		/// <summary>
		/// Adds property page with the specified id
		/// </summary>
		public void AddPage(Object iUnk, Guid page)
		{
			if (iUnk == null) return;

			// Any failure, such as an unknown CLSID or a created object that isn't an
			// IPropertyPage (the as cast gives null and the next call throws), is swallowed, so
			// that page is simply left out.
			try
			{
				// Create unmanaged interface

				DShowInternal.IPropertyPage interfacePage = 
					Zalrafen.Utilities.ComActivation.CreateInstance(Type.GetTypeFromCLSID(page)) as DShowInternal.IPropertyPage;
				
				DShowInternal.PROPPAGEINFO pgInfo;
				interfacePage.GetPageInfo(out pgInfo);

				// Add page

				PPTabPage pg = new PPTabPage(iUnk, interfacePage, this);
				tabControlAdv1.TabPages.Add(pg);
			}
			catch
			{
			}
		}

		/// <summary>
		/// Shows the pages.
		/// </summary>
		public DialogResult ShowPages(System.Windows.Forms.Form parent)
		{
			// With no pages the dialog is never shown and Cancel is returned.
			DialogResult dr = DialogResult.Cancel;

            if (tabControlAdv1.TabPages.Count == 0)
            {
                return dr;
            }

			// init & activate tabs

            foreach (PPTabPage tab in tabControlAdv1.TabPages)
            {
                // Each page is placed at the tab's origin with the size it reported, before the
                // form is shown.
                tab.Activate(new Rectangle(0, 0, tab.PageSize.Width, tab.PageSize.Height));
            }

			dr = ShowDialog(parent);

			// Ok commits the pages before they are deactivated.
			if (dr == DialogResult.OK)
			{
				foreach (PPTabPage tab in tabControlAdv1.TabPages)
				{
					tab.Apply();
				}
			}

			// Runs after OK and Cancel alike, so every activated page is deactivated before
			// returning.
			foreach (PPTabPage tab in tabControlAdv1.TabPages)
			{
				tab.Deactivate();
			}

			return dr;
		}
		
		#region Private Methods

		private void InitializeComponent()
		{
			this.btPanel = new System.Windows.Forms.Panel();
			this.btApply = new System.Windows.Forms.Button();
			this.btCancel = new System.Windows.Forms.Button();
			this.btOk = new System.Windows.Forms.Button();
			this.tabControlAdv1 = new System.Windows.Forms.TabControl();
			this.btPanel.SuspendLayout();
			this.SuspendLayout();
			// 
			// btPanel
			// 
			this.btPanel.Controls.Add(this.btApply);
			this.btPanel.Controls.Add(this.btCancel);
			this.btPanel.Controls.Add(this.btOk);
			this.btPanel.Dock = System.Windows.Forms.DockStyle.Bottom;
			this.btPanel.Location = new System.Drawing.Point(0, 86);
			this.btPanel.Name = "btPanel";
			this.btPanel.Size = new System.Drawing.Size(254, 40);
			this.btPanel.TabIndex = 1;
			// 
			// btApply
			// 
			this.btApply.Anchor = ((System.Windows.Forms.AnchorStyles)((System.Windows.Forms.AnchorStyles.Top | System.Windows.Forms.AnchorStyles.Right)));
			this.btApply.Enabled = false;
			this.btApply.FlatStyle = System.Windows.Forms.FlatStyle.System;
			this.btApply.Location = new System.Drawing.Point(172, 8);
			this.btApply.Name = "btApply";
			this.btApply.Size = new System.Drawing.Size(75, 23);
			this.btApply.TabIndex = 0;
			this.btApply.Text = "Apply";
			this.btApply.Click += new System.EventHandler(this.btApply_Click);
			// 
			// btCancel
			// 
			this.btCancel.Anchor = ((System.Windows.Forms.AnchorStyles)((System.Windows.Forms.AnchorStyles.Top | System.Windows.Forms.AnchorStyles.Right)));
			this.btCancel.DialogResult = System.Windows.Forms.DialogResult.Cancel;
			this.btCancel.FlatStyle = System.Windows.Forms.FlatStyle.System;
			this.btCancel.Location = new System.Drawing.Point(92, 8);
			this.btCancel.Name = "btCancel";
			this.btCancel.Size = new System.Drawing.Size(75, 23);
			this.btCancel.TabIndex = 0;
			this.btCancel.Text = "Cancel";
			// 
			// btOk
			// 
			this.btOk.Anchor = ((System.Windows.Forms.AnchorStyles)((System.Windows.Forms.AnchorStyles.Top | System.Windows.Forms.AnchorStyles.Right)));
			this.btOk.DialogResult = System.Windows.Forms.DialogResult.OK;
			this.btOk.FlatStyle = System.Windows.Forms.FlatStyle.System;
			this.btOk.Location = new System.Drawing.Point(12, 8);
			this.btOk.Name = "btOk";
			this.btOk.Size = new System.Drawing.Size(75, 23);
			this.btOk.TabIndex = 0;
			this.btOk.Text = "Ok";
			// 
			// tabControlAdv1
			//
			this.tabControlAdv1.Dock = System.Windows.Forms.DockStyle.Fill;
			this.tabControlAdv1.Location = new System.Drawing.Point(0, 0);
			this.tabControlAdv1.Name = "tabControlAdv1";
			this.tabControlAdv1.SelectedIndex = 0;
			this.tabControlAdv1.Size = new System.Drawing.Size(254, 86);
			this.tabControlAdv1.TabIndex = 2;
			this.tabControlAdv1.Layout += new LayoutEventHandler(tabControlAdv1_Layout);
			// 
			// PropertyDialog
			// 
			this.AcceptButton = this.btOk;
			this.AutoScaleBaseSize = new System.Drawing.Size(5, 13);
			this.CancelButton = this.btCancel;
			this.ClientSize = new System.Drawing.Size(254, 126);
			this.ControlBox = false;
			this.Controls.Add(this.tabControlAdv1);
			this.Controls.Add(this.btPanel);
			this.FormBorderStyle = System.Windows.Forms.FormBorderStyle.FixedToolWindow;
			this.MinimumSize = new System.Drawing.Size(256, 88);
			this.Name = "PropertyDialog";
			this.ShowInTaskbar = false;
			this.Text = "PropertyDialog";
			this.btPanel.ResumeLayout(false);
			this.ResumeLayout(false);
		}
		#endregion
	
		#region IPropertyPageSite Members

		/// <summary>
		/// Only the Dirty flag is acted on; nothing in this form disables Apply again once it is
		/// enabled.
		/// </summary>
		void DShowInternal.IPropertyPageSite.OnStatusChange(DShowInternal.PropPageStatus flags)
		{
			// enable buttons
			if ((flags & DShowInternal.PropPageStatus.Dirty) != 0)
			{
				btApply.Enabled = true;
			}
		}

		void DShowInternal.IPropertyPageSite.GetLocaleID(ref Guid localeID)
		{
			localeID = Guid.Empty;
		}

		void DShowInternal.IPropertyPageSite.GetPageContainer(out object container)
		{
			container = null;
		}

		void DShowInternal.IPropertyPageSite.TranslateAccelerator(ref Message pMsg)
		{
		}

		#endregion

		/// <summary>
		/// Applies only the selected tab's page, whereas OK in ShowPages applies every page.
		/// </summary>
		private void btApply_Click(object sender, System.EventArgs e)
		{
			PPTabPage tab = tabControlAdv1.SelectedTab as PPTabPage;
			
			if (tab != null)
			{
				tab.Apply();
			}
		}
		private void btHelp_Click(object sender, System.EventArgs e)
		{
			PPTabPage tab = tabControlAdv1.SelectedTab as PPTabPage;

			if (tab != null)
			{
				tab.Help();
			}
		}

		#region PPTabPage implementation

		private class PPTabPage : TabPage
		{
			private DShowInternal.IPropertyPage pp = null;
			private DShowInternal.PROPPAGEINFO ppi;

			public Size PageSize
			{
				get
				{
					return ppi.Size;
				}
			}

			public bool IsDirty
			{
				get
				{
					return !(pp.IsPageDirty() == 0);
				}
			}

			/// <summary>
			/// Errors go to a message box instead of being thrown, so in ShowPages one failing page
			/// doesn't stop the rest from being applied.
			/// </summary>
			public void Apply()
			{
				try
				{
					pp.Apply();
				}
				catch (Exception ex)
				{
                    System.Windows.Forms.MessageBox.Show(ex.Message);
				}
			}

			public void Help()
			{
				try
				{
					pp.Help(null);
				}
				catch (Exception ex)
				{
					System.Windows.Forms.MessageBox.Show(ex.Message);
				}
			}
			
			/// <summary>
			/// The page gets its site first, then the single object to edit; the page info read
			/// afterwards supplies the tab title and PageSize.
			/// </summary>
			public PPTabPage(Object iUnk, DShowInternal.IPropertyPage pp, DShowInternal.IPropertyPageSite site)
			{
				// save property page

				this.pp = pp;

                // set site

				this.pp.SetPageSite(site);

				// object to edit

				this.pp.SetObjects(1, new object[] { iUnk });

				// store page info

				pp.GetPageInfo(out ppi);

				// set page title

				Text = ppi.Title;
			}

			// Create outside client rect of tab & show page
			public void Activate(System.Drawing.Rectangle rect)
			{
				Rectangle r = rect;
				// Reading Handle creates the tab's window if needed so the page has a parent;
				// false asks for a modeless activation.
				pp.Activate(Handle, ref r, false);
				pp.Show((uint)SHOWSTATE.SW_SHOW);
			}

			public void Deactivate()
			{
				pp.Deactivate();
			}
		}
		#endregion

		/// <summary>
		/// Grows the form by the gap between the largest page and the tab's client area, then
		/// clamps to MinimumSize; width and height maxima are taken separately and the client size
		/// is the last tab's. A largest page of 300x200, tab client 246x60 and form 262x160 give dx
		/// 54, dy 140 and a 316x300 form; with no tabs both gaps are 0.
		/// </summary>
		private void tabControlAdv1_Layout(object sender, System.Windows.Forms.LayoutEventArgs e)
		{
			// adjust tab page size

			Size maxPageSize = new Size(0, 0);
			Size maxClientSize	= new Size(0, 0);

            foreach (PPTabPage tab in tabControlAdv1.TabPages)
            {
                Size pageSize = tab.PageSize;
                if (pageSize.Width > maxPageSize.Width)
                {
                    maxPageSize.Width = pageSize.Width;
                }
                if (pageSize.Height > maxPageSize.Height)
                {
                    maxPageSize.Height = pageSize.Height;
                }

                maxClientSize = tab.ClientSize;
            }

			int dx = maxPageSize.Width - maxClientSize.Width;
			int dy = maxPageSize.Height - maxClientSize.Height;

			// adjust form size

			int x = Size.Width + dx;
            x = Math.Max(x, MinimumSize.Width);

            int y = Size.Height + dy;
            y = Math.Max(y, MinimumSize.Height);

			Size = new Size(x, y);
		}
	}
}
