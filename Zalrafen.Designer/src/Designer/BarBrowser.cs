/*
 * Shows a list of owner-drawn BarBrowserItem rows in a docked Syncfusion TreeViewAdv, painting
 * each row's background, four text lines, a 70-pixel image and optional close and properties icons
 * itself. Mouse movement, mouse leave and wheel events all run through view_MouseMove, which works
 * out which item and icon are under the cursor, stores that in the hot field and raises HotChanged
 * only when it changes. The painting code and view_MouseMove compute the same icon rectangles
 * separately, so the two must be changed together. The static images and color matrices are built
 * once and shared by every instance.
 */
using System;
using System.ComponentModel;
using System.Drawing;
using System.Windows.Forms;
using Syncfusion.Drawing;
using Syncfusion.Windows.Forms.Tools;
using System.Drawing.Imaging;
using System.Drawing.Drawing2D;
using Atalasoft.Imaging;
using Atalasoft.Imaging.ImageProcessing.Filters;
using Zalrafen.Kernel;

using TreeViewAdv			= Syncfusion.Windows.Forms.Tools.TreeViewAdv;
using TreeNodeAdvStyleInfo	= Syncfusion.Windows.Forms.Tools.TreeNodeAdvStyleInfo;

namespace Zalrafen.Designer
{
    /// <summary>
    /// List of owner-drawn BarBrowserItem rows.
    /// </summary>
    internal class BarBrowser : System.Windows.Forms.UserControl
    {
        private TreeViewAdv view;
		private bool showIcons;
        private System.ComponentModel.Container components;
		static StringFormat strFmt;

		/// <summary>
		/// Source images loaded from embedded resources: BarBrowserItem frames every item image
		/// with BRACES and falls back to DEFAULT when an item has no image.
		/// </summary>
		public static readonly Image BRACES;
		public static readonly Image DEFAULT;

		static ImageAttributes shadowAttr;
		static ColorMatrix shadowMatrix;
		static ImageAttributes grayAttr;
		static ColorMatrix grayMatrix;
		/// <summary>
		/// The selected-row fill runs from near white to orange and back again along a forward
		/// diagonal.
		/// </summary>
		static Color filledBGcol1 = Color.FromArgb(255, 255, 253, 249);
		static Color filledBGcol2 = Color.FromArgb(255, 255, 213, 165);
		static Color[] filledBGcolors = new Color[]{ filledBGcol1, filledBGcol2, filledBGcol2,filledBGcol1 };
		/// <summary>
		/// The separator colors start and end fully transparent, so the gray bottom line fades out
		/// at both ends.
		/// </summary>
		static Color lineBGcol1 = Color.FromArgb(0, 0x91, 0x9b, 0x9c);
		static Color lineBGcol2 = Color.FromArgb(255, 0x91, 0x9b, 0x9c);
		static Color[] lineBGcolors = new Color[]{ lineBGcol1, lineBGcol2,lineBGcol2, lineBGcol2,lineBGcol2,lineBGcol1 };

		/// <summary>
		/// This format is changed during each paint, so each instance clones its own rather than
		/// sharing the static strFmt.
		/// </summary>
		StringFormat fmt = (StringFormat)StringFormat.GenericTypographic.Clone();
		
		BarBrowser.Hot hot;

		public TreeViewAdv View
		{
			get { return this.view; }
		}

		/// <summary>
		/// The inner view fills the whole control, so both get the color to keep the visible
		/// background the same.
		/// </summary>
		public override Color BackColor 
		{
			get { return base.BackColor;  }
			set { base.BackColor = this.view.BackColor = value;  }
		}
        
		public bool ShowIcons
		{
			get { return this.showIcons; }
			set { this.showIcons = value; this.Invalidate(); }
		}
        
		static BarBrowser() 
		{
			strFmt = new StringFormat(StringFormat.GenericTypographic);
			strFmt.Trimming = StringTrimming.EllipsisWord;
			strFmt.LineAlignment = StringAlignment.Center;
		
			BRACES = Image.FromStream(typeof(BarBrowser).Assembly.GetManifestResourceStream("Project.Braces54x54.png"));
			DEFAULT = Image.FromStream(typeof(BarBrowser).Assembly.GetManifestResourceStream("Project.DefaultProject.png"));

			// ShadowImage
			BarBrowser.shadowAttr		= new ImageAttributes();
			// With the RGB scales at zero and alpha scaled to 0.30, every pixel becomes black at
			// 30% of its original opacity, which is used for the drop shadow.
			BarBrowser.shadowMatrix		= new ColorMatrix();
			BarBrowser.shadowMatrix.Matrix00 = 0.0f;
			BarBrowser.shadowMatrix.Matrix11 = 0.0f;
			BarBrowser.shadowMatrix.Matrix22 = 0.0f;
			BarBrowser.shadowMatrix.Matrix33 = 0.30f;
			BarBrowser.shadowAttr.SetColorMatrix(shadowMatrix);

			// Gray
			BarBrowser.grayAttr			= new ImageAttributes();
			// Each output color channel becomes 0.2 of the sum of red, green and blue plus 0.4 of
			// alpha, and alpha is kept. An opaque pure red pixel (1,0,0,1) becomes gray 0.6, so
			// unavailable items look washed out.
			BarBrowser.grayMatrix		= new ColorMatrix();
			BarBrowser.grayMatrix.Matrix00 = 0.2f;
			BarBrowser.grayMatrix.Matrix01 = 0.2f;
			BarBrowser.grayMatrix.Matrix02 = 0.2f;

			BarBrowser.grayMatrix.Matrix10 = 0.2f;
			BarBrowser.grayMatrix.Matrix11 = 0.2f;
			BarBrowser.grayMatrix.Matrix12 = 0.2f;

			BarBrowser.grayMatrix.Matrix20 = 0.2f;
			BarBrowser.grayMatrix.Matrix21 = 0.2f;
			BarBrowser.grayMatrix.Matrix22 = 0.2f;

			BarBrowser.grayMatrix.Matrix30 = 0.4f;
			BarBrowser.grayMatrix.Matrix31 = 0.4f;
			BarBrowser.grayMatrix.Matrix32 = 0.4f;

			BarBrowser.grayMatrix.Matrix33 = 1.0f;

			BarBrowser.grayAttr.SetColorMatrix(BarBrowser.grayMatrix);
	
		}

        public BarBrowser()
        {
            // This call is required by the Windows.Forms Designer.
            InitializeComponent();
        }

        /// <summary> 
        /// Clean up any resources being used.
        /// </summary>
        protected override void Dispose( bool disposing ) {
            if( disposing ) {
                if (components != null) {
                    components.Dispose();
                }
            }
            base.Dispose( disposing );
        }


        #region Component Designer generated code
        /// <summary> 
        /// Required method for Designer support - do not modify 
        /// the contents of this method with the code editor.
        /// </summary>
        private void InitializeComponent() {
			TreeNodeAdvStyleInfo style = new TreeNodeAdvStyleInfo();
            this.view = new TreeViewAdv();
            ((System.ComponentModel.ISupportInitialize)(this.view)).BeginInit();
            this.SuspendLayout();
            // 
            // style
            // 
            style.EnsureDefaultOptionedChild = true;
            style.ShowOptionButton = false;
            style.ShowPlusMinus = false;
            style.ThemesEnabled = true;
            this.view.BaseStylePairs.AddRange(new StyleNamePair[] {
                                                                      new StyleNamePair("Standard", style)});
            // 
            // view
            // 
            this.view.BackColor = System.Drawing.Color.White;
            this.view.BorderStyle = System.Windows.Forms.BorderStyle.None;
            this.view.Dock = System.Windows.Forms.DockStyle.Fill;
            this.view.DragOnText = false;
            this.view.ForeColor = System.Drawing.Color.FromArgb(((System.Byte)(145)), ((System.Byte)(155)), ((System.Byte)(156)));
            this.view.FullRowSelect = true;
            this.view.GutterSpace = 0;
            // 
            // view.HelpTextControl
            // 
            this.view.HelpTextControl.BorderStyle = System.Windows.Forms.BorderStyle.FixedSingle;
            this.view.HelpTextControl.Location = new System.Drawing.Point(732, 0);
            this.view.HelpTextControl.Name = "helpText";
            this.view.HelpTextControl.Size = new System.Drawing.Size(50, 17);
            this.view.HelpTextControl.TabIndex = 0;
            this.view.HelpTextControl.Text = "help text";
            this.view.HideSelection = false;
            this.view.HotTracking = true;
            this.view.IgnoreThemeBackground = true;
            this.view.ItemHeight = 78;
            this.view.Location = new System.Drawing.Point(0, 0);
            this.view.Name = "view";
            this.view.OwnerDrawNodes = true;
            this.view.OwnerDrawNodesBackground = true;
            this.view.SelectedNodeForeColor = System.Drawing.SystemColors.ControlText;
            this.view.ShowLines = false;
            this.view.ShowPlusMinus = false;
            this.view.ShowRootLines = false;
            this.view.Size = new System.Drawing.Size(440, 368);
            this.view.TabIndex = 2;
            this.view.Text = "view";
            this.view.ThemesEnabled = true;
            // 
            // view.ToolTipControl
            // 
            this.view.ToolTipControl.BackColor = System.Drawing.SystemColors.Info;
            this.view.ToolTipControl.BorderStyle = System.Windows.Forms.BorderStyle.FixedSingle;
            this.view.ToolTipControl.Location = new System.Drawing.Point(642, 0);
            this.view.ToolTipControl.Name = "toolTip";
            this.view.ToolTipControl.Size = new System.Drawing.Size(41, 17);
            this.view.ToolTipControl.TabIndex = 1;
            this.view.ToolTipControl.Text = "toolTip";
            this.view.AfterSelect += new EventHandler(view_AfterSelect);
            this.view.MouseMove += new System.Windows.Forms.MouseEventHandler(this.view_MouseMove);
            this.view.NodeBackgroundPaint += new TreeNodeAdvPaintBackgroundEventHandler(this.view_NodeBackgroundPaint);
            this.view.MouseLeave += new System.EventHandler(this.view_MouseLeave);
            this.view.AfterNodePaint+=new TreeNodeAdvPaintEventHandler(view_AfterNodePaint);
            this.view.BeforeNodePaint += new TreeNodeAdvPaintEventHandler(view_BeforeNodePaint);
            // 
            // BarBrowser
            // 
            this.Controls.Add(this.view);
            this.Name = "BarBrowser";
            this.Size = new System.Drawing.Size(440, 368);
            ((System.ComponentModel.ISupportInitialize)(this.view)).EndInit();
            this.ResumeLayout(false);

        }
        #endregion

        /// <summary>
        /// Snapshot of the hover state, compared by value in view_MouseMove to detect changes.
        /// </summary>
        private struct Hot 
		{
			public BarBrowserItem Item;
			public bool Close;
			public bool Props;
		}
		public BarBrowserItem HotItem { get { return this.hot.Item; } }
		public bool HotClose { get { return this.hot.Close; } }
		public bool HotProps { get { return this.hot.Props; } }
			
		private void view_NodeBackgroundPaint( object sender, TreeNodeAdvPaintBackgroundEventArgs e )
		{
				
			Rectangle r = e.Bounds;

			// The last pixel row is kept for the separator: with 78-pixel bounds at Y=0 the fill
			// covers rows 0 to 76 and the line lands on row 77.
			r.Height--;

			if (e.Selected)
				BrushPaint.FillRectangle(e.Graphics, r, Syncfusion.Drawing.GradientStyle.ForwardDiagonal, filledBGcolors);
			
			r.Y = r.Bottom;
			r.Height = 1;
			BrushPaint.FillRectangle(e.Graphics, r, Syncfusion.Drawing.GradientStyle.ForwardDiagonal, lineBGcolors);
				
			// Marking the event handled stops the tree view from drawing its own row background.
			e.Handled = true;
		}

		void view_BeforeNodePaint( object sender, TreeNodeAdvPaintEventArgs e  )
		{
			BarBrowserItem nn = e.Node as BarBrowserItem;
			if (nn == null)
				return;

			// Text
			bool hotText = e.Node.Bounds.Contains( this.view.PointToClient( Control.MousePosition ) );
			// Hover is tested against the live cursor position rather than the stored hot state,
			// so the text changes color whenever the row repaints under the mouse.
			Brush textBrush;
            
			if (!hotText)
				textBrush = new SolidBrush(ZalrafenStyle.DefaultForeColor);
			else
				textBrush = new SolidBrush(ZalrafenStyle.DefaultSelectedForeColor);
			
			fmt.Trimming = StringTrimming.EllipsisPath;
			fmt.FormatFlags |= StringFormatFlags.NoWrap;

			// The text column starts 110 pixels in, past the 20-pixel margin and the 70-pixel
			// image, and stops 30 pixels short of the right edge, clear of the close icon at
			// Right-24. The four lines sit at offsets 8, 25, 40 and 55.
			Rectangle r1 = e.Bounds;
			r1.X += 110;
			r1.Width -= 140;
			r1.Y += 8;
			
			e.Graphics.DrawString(nn.Text1, e.Node.Font, textBrush, r1, fmt);
			r1.Y += 17;
			e.Graphics.DrawString(nn.Text2, e.Node.Font, textBrush, r1, fmt);
			r1.Y += 15;
			e.Graphics.DrawString(nn.Text3, e.Node.Font, textBrush, r1, fmt);
			r1.Y += 15;
			e.Graphics.DrawString(nn.Text4, e.Node.Font, textBrush, r1, fmt);
			
			// MultiLineText is drawn over the same column in addition to Text1 to Text4, with
			// wrapping and word ellipsis, in a box 16 pixels shorter than the item height.
			if (nn.MultiLineText != null)
			{
				e.Graphics.DrawString(nn.MultiLineText, e.Node.Font, textBrush, new RectangleF(e.Bounds.X+110, e.Bounds.Top + 8, e.Bounds.Width -110 -10, this.view.ItemHeight-16), strFmt);
			}

			// Icon
			Rectangle r = e.Bounds;
			// The 70-pixel image is centered vertically: with the 78-pixel item height it starts 4
			// pixels below the top.
			r.Width = 70;
			r.Height = 70;
			r.X += 20;
			r.Y = r.Y + (e.Bounds.Height - 70) / 2;

			// Icons
			if (this.showIcons)
			{
				// The close icon is 16 pixels square, 24 pixels in from the right and 6 down.
				// view_MouseMove uses the same rectangle for hit testing.
				Rectangle ri = e.Bounds;
				ri.X = ri.Right - 24;
				ri.Y += 6;
				ri.Width = 16;
				ri.Height = 16;
				bool close = ri.Contains( this.view.PointToClient( Control.MousePosition ) );

				e.Graphics.DrawImage(close ? Properties.Resources.CloseHot : Properties.Resources.Close, ri);

				if (e.Selected && nn.Available)
				{
					// The 24-pixel properties icon is shown only for a selected, available item, 4
					// pixels left of the close icon and 30 pixels above the bottom.
					Rectangle rp = ri;
					rp.X -= 4;
					rp.Y = e.Bounds.Bottom - 30;
					rp.Width = 24;
					rp.Height = 24;
					bool props = rp.Contains( this.view.PointToClient( Control.MousePosition ) );
							
					e.Graphics.DrawImage(props ? Properties.Resources.PropsHot : Properties.Resources.Props, rp);
				}
				else
				{
					nn.PropsHot = false;
				}
				
			}
			else
			{
				// When icons are hidden, the item's hot flags are cleared so neither stays set.
				nn.CloseHot = false;
				nn.PropsHot = false;
			}

			// Image
			if (hotText || e.Selected)
			{
				// The shadow is drawn one pixel down and right of the rest position and the image
				// one pixel up and left, lifting hovered or selected images by a two-pixel offset.
				r.Offset(1,1);
				if (nn.BlurImage != null)
					e.Graphics.DrawImage(nn.BlurImage, r, 0, 0, 70, 70, GraphicsUnit.Pixel, shadowAttr);
                
				r.Offset(-2,-2);
				if (nn.Available)
				{
					if (nn.NormalImage != null)
						e.Graphics.DrawImage(nn.NormalImage, r);
				}
				else
				{
					if (nn.NormalImage != null)
						e.Graphics.DrawImage(nn.NormalImage, r, 0, 0, 70, 70, GraphicsUnit.Pixel, grayAttr);
				}
			}
			else
			{
				// Unavailable items go through the gray matrix. The 70 by 70 source size matches
				// the composite bitmap that BarBrowserItem builds.
				if (nn.Available)
				{
					if (nn.NormalImage != null)
						e.Graphics.DrawImage(nn.NormalImage, r);
				}
				else
				{
					if (nn.NormalImage != null)
						e.Graphics.DrawImage(nn.NormalImage, r, 0, 0, 70, 70, GraphicsUnit.Pixel, grayAttr);
				}
			}
			
			e.Handled = true;
				
				
		}

		public event EventHandler HotChanged;

		void view_AfterNodePaint( object sender, TreeNodeAdvPaintEventArgs e  )
		{
		}

		/// <summary>
		/// Scrolling moves rows under a cursor that has not moved, so the hot state is recomputed
		/// first.
		/// </summary>
		protected override void OnMouseWheel(MouseEventArgs e)
		{
			this.view_MouseMove(this, e);

			base.OnMouseWheel (e);
		}

        void view_AfterSelect( object sender, EventArgs e )
        {
			// Scrolls the newly selected row fully into view.
			if (this.view.SelectedNode != null)
				this.view.SelectedNode.BringIntoView();
        }

		private void view_MouseMove( object sender, MouseEventArgs e )
		{
			// A null argument, sent by view_MouseLeave, yields no item, so the hot state becomes
			// empty.
			var item = e == null ? null : this.view.GetNodeAtPoint(e.Location) as BarBrowserItem;
			var nn = item;
			BarBrowser.Hot newH;
			newH = new BarBrowser.Hot();

			if (nn != null)
			{
				newH.Item = nn;
				Rectangle r = nn.Bounds;
				r.X = r.Right - 24;
				r.Y += 6;
				r.Width = 16;
				r.Height = 16;

				// Icons are hit-tested against Control.MousePosition converted to view
				// coordinates, as in painting, rather than against e.Location.
				nn.CloseHot = this.showIcons && r.Contains( this.view.PointToClient( Control.MousePosition ) );
				newH.Close = nn.CloseHot;

				// The properties icon counts only under the same conditions in which it is drawn:
				// icons shown, and the item available and selected.
				if (this.showIcons && nn.Available && this.view.SelectedNodes.Contains( nn ))
				{
					Rectangle rp = r;
					rp.X -= 4;
					rp.Y = nn.Bounds.Bottom - 30;
					rp.Width = 24;
					rp.Height = 24;

					nn.PropsHot = rp.Contains( this.view.PointToClient( Control.MousePosition ) );
					newH.Props = nn.PropsHot;
				}
				else
				{
					nn.PropsHot = false;
				}
				
			}

			// The struct's value equality compares item, close and props, so repainting and
			// HotChanged happen only on a real change, not on every mouse move.
			if (!newH.Equals(this.hot))
			{
				this.hot = newH;
				this.Invalidate();
				if (this.HotChanged != null)
					this.HotChanged(this, EventArgs.Empty);
			}
		}

		private void view_MouseLeave( object sender, EventArgs e )
		{
			// Reuses the move logic with null to clear the hot state when the cursor leaves.
			this.view_MouseMove(this, null);
		}
	}
}
