/*
 * Supplies a modal property editor that lets the user change AllParams in a shared TexGenEdit
 * dialog, and a control that shows an AtalaImage with zoom, panning and optional seamless tiling.
 * The viewer keeps its state in the zoom, panPosition and seamless fields. Every setter that
 * changes size or mode assigns PanPosition again so that the clamping or wrapping rules are
 * applied once more. OnPaint then draws from those fields.
 */
using System;
using System.Drawing.Design;
using System.ComponentModel;
using Zalrafen.ImageProc.FNG;
using Zalrafen.NodeSupport.Attributes;
using System.Windows.Forms;
using Atalasoft.Imaging;
using System.Drawing;

namespace Zalrafen.Nodes.Design
{
  sealed public class TexGenTypeEditor : UITypeEditor
  {
    /// <summary>
    /// Static, so one dialog is created on the first edit and reused by every instance of the
    /// editor.
    /// </summary>
    static TexGenEdit form = null;
    
    public TexGenTypeEditor()
    {
    }

    public override UITypeEditorEditStyle GetEditStyle(ITypeDescriptorContext context)
    {
      return UITypeEditorEditStyle.Modal;
    }

    public override object EditValue(ITypeDescriptorContext context, IServiceProvider provider, object value)
    {
      if (form == null)
        form = new TexGenEdit();
      // The dialog is given a clone, or fresh defaults when the value is not AllParams, so the
      // object the property currently holds is never edited in place.
      AllParams ap = value as AllParams;
      if (ap != null)
        ap = ap.Clone();
      else
        ap = new AllParams();
      AllParams res = form.ShowDialog(Zalrafen.Designer.Shared.VDesigner.ZalrafenDesigner.MainForm, ap);
      // A null result from the dialog leaves the property holding its original value.
      return res != null ? res : value;
    }
  }

  class VImageViewer : System.Windows.Forms.Control
  {
    Atalasoft.Imaging.AtalaImage image;

    [System.ComponentModel.DesignerSerializationVisibilityAttribute(DesignerSerializationVisibility.Visible),
    System.ComponentModel.DefaultValueAttribute(null),
    EditorAttribute(typeof(Atalasoft.Imaging.AtalaImageEditor),typeof(System.Drawing.Design.UITypeEditor))]
    public Atalasoft.Imaging.AtalaImage Image
    {
      get
      {
        return image;
      }
      set
      {
        if (image != value)
        {
          image = value;
          Invalidate();
        }
      }
    }

    double zoom = 1;

    [DefaultValue(1.0)]
    public double Zoom
    {
      get
      {
        return zoom;
      }
      set
      {
        // Negative zoom is clamped to 0, and OnPaint draws nothing at 0.
        if (value < 0)
          value = 0;
        if (value != zoom)
        {
          zoom = value;
          // The pan position is assigned to itself so it is clamped or wrapped again for the new
          // scaled size.
          PanPosition = panPosition;
          Invalidate();
          if(ZoomChanged != null)
            ZoomChanged(this,EventArgs.Empty);
        }
      }
    }

    public event EventHandler ZoomChanged;

    System.Drawing.Point panPosition;

    [System.ComponentModel.DesignerSerializationVisibilityAttribute(DesignerSerializationVisibility.Hidden)]
    public System.Drawing.Point PanPosition
    {
      get
      {
        return panPosition;
      }
      set
      {
        // With no image the assignment is ignored, so the stored position stays unchanged.
        if (image != null)
        {
          try
          {
            int w = (int)(image.Width * zoom);
            int h = (int)(image.Height * zoom);
            // Seamless mode wraps by whole scaled tiles into the range (-w, Width]; for example,
            // with w=100 and Width=200, X=350 becomes 250, then 150.
            if (seamless && w > 0 && h > 0)
            {
              while (value.X > Width)
                value.X -= w;
              while (value.X < -w)
                value.X += w;
              while (value.Y > Height)
                value.Y -= h;
              while (value.Y < -h)
                value.Y += h;
            }
            else
            {
              // A larger image is clamped to [Width-w, 0] so no gap shows; for example, with
              // Width=200 and w=500, X=50 becomes 0 and X=-400 becomes -300. A smaller image is
              // centred: with w=100, X=50.
              if (w > Width)
                value.X = Math.Max(Width - w, Math.Min(value.X, 0));
              else
                value.X = (Width - w) / 2;
              if (h > Height)
                value.Y = Math.Max(Height - h, Math.Min(value.Y, 0));
              else
                value.Y = (Height - h) / 2;
            }
          }
          catch (ObjectDisposedException) { }
          panPosition = value;
          Invalidate();
        }
      }
    }

    bool seamless;

    public bool Seamless
    {
      get
      {
        return seamless;
      }
      set
      {
        if (seamless != value)
        {
          seamless = value;
          PanPosition = panPosition;
          Invalidate();
        }
      }
    }

    public VImageViewer()
    {
      // Double buffering avoids flicker when tiles are redrawn, and Selectable lets the control
      // take focus.
      SetStyle(ControlStyles.DoubleBuffer | ControlStyles.UserPaint | ControlStyles.Selectable, true);
    }

    protected override void OnPaint(System.Windows.Forms.PaintEventArgs e)
    {
      if (image != null && zoom > 0)
      {
        try
        {
          int w = (int)(image.Width * zoom);
          int h = (int)(image.Height * zoom);
          if (seamless && w > 0 && h > 0)
          {
            // The start is moved left and up by whole tiles until it is at or before 0 so the
            // first tile covers the edge; for example, X=130 with w=100 gives x=-70.
            int x = panPosition.X;
            while (x > 0)
              x -= w;
            int y = panPosition.Y;
            while (y > 0)
              y -= h;
            while (y < Height)
            {
              int xx = x;
              // A do-while loop draws at least one tile per row.
              do
              {
                image.Draw(e.Graphics, new System.Drawing.Rectangle(xx, y, w, h));
                xx += w;
              } while (xx < Width);
              y += h;
            }
          }
          else
          {
            image.Draw(e.Graphics, new System.Drawing.Rectangle(panPosition.X, panPosition.Y, w, h));
          }
        }
        catch (ObjectDisposedException) { }
      }
      base.OnPaint(e);
    }

    bool panning;
    System.Drawing.Point panStart;
    /// <summary>
    /// Mouse location and pan position captured when a drag begins; OnMouseMove offsets the saved
    /// position by the drag distance.
    /// </summary>
    System.Drawing.Point panPosStart;

    protected override void OnMouseWheel(System.Windows.Forms.MouseEventArgs e)
    {
      // One wheel notch is 120 units, so smaller deltas give 0 steps and no change. Each step
      // scales by 10%; for example, zoom 1 with Delta 240 becomes 1.2, and Delta -120 gives about
      // 0.909. Zooming out stops once zoom is at or below 0.1.
      int nSteps = e.Delta / 120;
      if (nSteps > 0)
        Zoom = zoom * (1.0 + 0.1 * nSteps);
      else if (nSteps < 0 && zoom > 0.1)
        Zoom = zoom / (1.0 + 0.1 * -nSteps);
      base.OnMouseWheel(e);
    }

    protected override void OnMouseUp(System.Windows.Forms.MouseEventArgs e)
    {
      if (e.Button == System.Windows.Forms.MouseButtons.Middle)
      {
        // Releasing the middle button ends the drag.
        panning = false;
      }
      base.OnMouseUp(e);
    }

    protected override void OnMouseMove(System.Windows.Forms.MouseEventArgs e)
    {
      // The control takes focus on every mouse move so that wheel input is delivered to it.
      base.Focus();
      if (panning)
      {
        PanPosition = new System.Drawing.Point(
          panPosStart.X + e.X - panStart.X,
          panPosStart.Y + e.Y - panStart.Y);
      }
      base.OnMouseMove(e);
    }

    protected override void OnResize(EventArgs e)
    {
      // Re-applies centring or clamping against the new control size.
      PanPosition = panPosition;
      base.OnResize(e);
    }

  }


}
