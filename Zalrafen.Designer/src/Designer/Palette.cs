/*
 * A Windows Forms control that shows a set of color swatches (ColorItem), arranges them with a
 * flow layout and keeps their ARGB values in the project palette storage. On construction it loads
 * the saved palette, or falls back to a default set of primaries and grays. Dropping a Color onto
 * the control adds a swatch and saves, while dropping one of its own swatches onto the garbage
 * picture removes it and saves. Swatch clicks are passed on through ColorItemClicked.
 */
using System;
using System.Collections.Generic;
using System.Windows.Forms;
using System.Drawing;
using Zalrafen.Designer.Shared;
using static Zalrafen.Designer.Shared.VDesigner;

namespace Zalrafen.Designer
{
	class Palette : UserControl
	{
		private Syncfusion.Windows.Forms.Tools.FlowLayout flowLayout1;
		private PictureBox pGarbage;
		private System.ComponentModel.IContainer components;

		public event ColorItemEventHandler ColorItemClicked;


		public Palette()
		{
			this.SetStyle(ControlStyles.ResizeRedraw, true);
			InitializeComponent();

			this.AllowDrop = true;
			pGarbage.AllowDrop = true;

			InitPalette();
		}

		public void Clear()
		{
			this.SuspendLayout();

			// Walks backwards so that RemoveAt does not shift the controls not yet visited; only
			// ColorItem controls are removed, so the garbage picture stays.
			for (int i = this.Controls.Count - 1; i>= 0; --i)
			{
				Control ctrl = this.Controls[i];

				if (ctrl is ColorItem)
				{
					this.Controls.RemoveAt(i);
					ctrl.Dispose();
				}
			}

			this.ResumeLayout();
		}

		public void InitPalette()
		{
			Clear();

			// The built-in colors are used only when no stored palette could be read.
			if (!LoadPersistentPalette())
			{
				this.SuspendLayout();

				this.Controls.Add(new ColorItem(Color.Red));
				this.Controls.Add(new ColorItem(Color.Green));
				this.Controls.Add(new ColorItem(Color.Blue));

				this.Controls.Add(new ColorItem(Color.Black));
				this.Controls.Add(new ColorItem(Color.FromArgb(32, 32, 32)));
				this.Controls.Add(new ColorItem(Color.FromArgb(64, 64, 64)));
				this.Controls.Add(new ColorItem(Color.FromArgb(96, 96, 96)));
				this.Controls.Add(new ColorItem(Color.FromArgb(128, 128, 128)));
				this.Controls.Add(new ColorItem(Color.FromArgb(160, 160, 160)));
				this.Controls.Add(new ColorItem(Color.FromArgb(192, 192, 192)));
				this.Controls.Add(new ColorItem(Color.FromArgb(224, 224, 224)));
				this.Controls.Add(new ColorItem(Color.White));

				this.ResumeLayout();
			}
		}

		private bool LoadPersistentPalette()
		{
			// Makes two attempts, first with GetStream's first argument false and then true; any
			// exception moves on to the next attempt, and false is returned when both fail.
			for (int i = 0; i < 2; ++i)
				try
				{
					using (System.IO.Stream src = DesignIO.GetStream(i == 1, false, DesignIO.StdStorage.ProjectPalette, ZalrafenDesigner.UriManager.ProjectFile.ID))
					using (System.IO.BinaryReader input = new System.IO.BinaryReader(src))
					{
						// Each color is stored as one 4-byte Int32, so a 48-byte stream yields 12
						// swatches; trailing bytes short of 4 are ignored.
						int N = (int)(src.Length / 4);

						this.SuspendLayout();
						for (int n = 0; n < N; ++n)
						{
							this.Controls.Add(new ColorItem(Color.FromArgb(input.ReadInt32())));
						}
						this.ResumeLayout();
					}

					return true;
				}
				catch (Exception)
				{
					continue;
				}
			return false;
		}


		public bool SavePersistentPalette()
		{
			try
			{
				using (System.IO.Stream src = DesignIO.GetStream(false, true, DesignIO.StdStorage.ProjectPalette, ZalrafenDesigner.UriManager.ProjectFile.ID))
				using (System.IO.BinaryWriter output = new System.IO.BinaryWriter(src))
				{
					// Writes the swatches in Controls order as back-to-back ARGB integers, the
					// layout LoadPersistentPalette reads back.
					foreach (Control ctrl in this.Controls)
					{
						if (ctrl is ColorItem)
						{
							output.Write(((ColorItem)ctrl).Color.ToArgb());
						}
					}
				}

				return true;
			}
			catch (Exception)
			{
				return false;
			}
		}


		protected override void OnControlAdded(ControlEventArgs e)
		{
			ColorItem ci = e.Control as ColorItem;

			if (ci != null)
			{
				// Every swatch added to the palette has its Click routed to ci_Click, which raises
				// ColorItemClicked.
				ci.Click += new EventHandler(ci_Click);
			}

			base.OnControlAdded(e);
		}

		protected override void OnControlRemoved(ControlEventArgs e)
		{
			ColorItem ci = e.Control as ColorItem;

			if (ci != null)
			{
				// A new delegate for the same target and method compares equal, so this removes
				// the handler attached in OnControlAdded.
				ci.Click -= new EventHandler(ci_Click);
			}

			base.OnControlRemoved(e);
		}


		/// <summary> 
		/// Clean up any resources being used.
		/// </summary>
		protected override void Dispose(bool disposing)
		{
			if (disposing && (components != null))
			{
				components.Dispose();
			}
			base.Dispose(disposing);
		}

		#region Component Designer generated code
		/// <summary> 
		/// Required method for Designer support - do not modify 
		/// the contents of this method with the code editor.
		/// </summary>
		private void InitializeComponent()
		{
			this.components = new System.ComponentModel.Container();
			System.ComponentModel.ComponentResourceManager resources = new System.ComponentModel.ComponentResourceManager(typeof(Palette));
			this.flowLayout1 = new Syncfusion.Windows.Forms.Tools.FlowLayout(this.components);
			this.pGarbage = new System.Windows.Forms.PictureBox();
			((System.ComponentModel.ISupportInitialize)(this.flowLayout1)).BeginInit();
			((System.ComponentModel.ISupportInitialize)(this.pGarbage)).BeginInit();
			this.SuspendLayout();
			// 
			// flowLayout1
			// 
			this.flowLayout1.Alignment = Syncfusion.Windows.Forms.Tools.FlowAlignment.Near;
			this.flowLayout1.BottomMargin = 3;
			this.flowLayout1.ContainerControl = this;
			this.flowLayout1.HGap = 6;
			this.flowLayout1.HorzFarMargin = 3;
			this.flowLayout1.HorzNearMargin = 3;
			this.flowLayout1.TopMargin = 3;
			this.flowLayout1.VGap = 6;
			// 
			// pGarbage
			// 
			this.pGarbage.Image = ((System.Drawing.Image)(resources.GetObject("pGarbage.Image")));
			this.pGarbage.Location = new System.Drawing.Point(3, 3);
			this.pGarbage.Name = "pGarbage";
			this.pGarbage.Size = new System.Drawing.Size(16, 16);
			this.pGarbage.TabIndex = 11;
			this.pGarbage.TabStop = false;
			this.pGarbage.DragOver += new System.Windows.Forms.DragEventHandler(this.pGarbage_DragOver);
			this.pGarbage.DragDrop += new System.Windows.Forms.DragEventHandler(this.pGarbage_DragDrop);
			// 
			// Palette
			// 
			this.AutoScroll = true;
			this.Controls.Add(this.pGarbage);
			this.Name = "Palette";
			this.Size = new System.Drawing.Size(184, 96);
			this.DragOver += new System.Windows.Forms.DragEventHandler(this.Palette_DragOver);
			this.DragDrop += new System.Windows.Forms.DragEventHandler(this.Palette_DragDrop);
			((System.ComponentModel.ISupportInitialize)(this.flowLayout1)).EndInit();
			((System.ComponentModel.ISupportInitialize)(this.pGarbage)).EndInit();
			this.ResumeLayout(false);

		}
		#endregion

		private void Palette_DragOver(object sender, DragEventArgs e)
		{
      // Only a dragged Color is accepted, shown as a copy.
      if (e.Data.GetDataPresent(typeof(Color)))
      {
        e.Effect = DragDropEffects.Copy;
        return;
      }

			e.Effect = DragDropEffects.None;
		    }


		private void Palette_DragDrop(object sender, DragEventArgs e)
		    {
      if (e.Data.GetDataPresent(typeof(Color)))
        {
        Color color = (Color)e.Data.GetData(typeof(Color));

        this.Controls.Add(new ColorItem(color));

				SavePersistentPalette();
				}
		}

		private void ci_Click(object sender, EventArgs e)
    {
			if (ColorItemClicked != null)
				ColorItemClicked(this, ((ColorItem)sender));
    }

		private void pGarbage_DragOver(object sender, DragEventArgs e)
		{
			if (e.Data.GetDataPresent(typeof(ColorItem)))
			{
				e.Effect = DragDropEffects.Move;
				return;
			}

			e.Effect = DragDropEffects.None;
		}

		private void pGarbage_DragDrop(object sender, DragEventArgs e)
		{
			if (e.Data.GetDataPresent(typeof(ColorItem)))
			{
				ColorItem ci = (ColorItem)e.Data.GetData(typeof(ColorItem));

				// The Parent check limits removal to swatches that belong to this palette.
				if (ci != null && ci.Parent == this)
				{
					this.Controls.Remove(ci);
					ci.Dispose();

					SavePersistentPalette();
				}
			}
		}
	}
}
