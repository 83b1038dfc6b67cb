/*
 * Wraps one drawing color with a pen, a brush and translucent variants built from a configurable
 * alpha. Setting Color is the one path that rebuilds all of them and then raises ColorChanged,
 * which ViewStyle subscribes to for each of its entries.
 */
using System;
using System.Collections.Generic;

namespace Zalrafen.Designer
{
  using Drawing = System.Drawing;
  internal class StyleColor
  {
    #region private color
    /// <summary>
    /// Alpha for the translucent variants; it must be 0–255, or Color.FromArgb throws when the
    /// color is applied.
    /// </summary>
    int alpha = 48;
    Drawing.Color color;
    Drawing.Color colorTr;
    Drawing.Pen pen;
    Drawing.Pen penTr;
    Drawing.Brush brush;
    Drawing.Brush brushTr;

    public Drawing.Color Color
    {
      get { return color; }
      set
      {

        // Assigning an equal color skips the rebuild and the event.
        if (color != value)
        {
          color = value;
          OnColorChanged();
        }
      }
    }

    public Drawing.Color ColorTr
    {
      get { return colorTr; }
    }

    public Drawing.Pen Pen
    {
      get { return pen; }
    }

    public Drawing.Pen PenTr
    {
      get { return penTr; }
    }

    
    public Drawing.Brush Brush
    {
      get { return brush; }
    }

       
    public Drawing.Brush BrushTr
    {
      get { return brushTr; }
    }

    private void OnColorChanged()
    {
      pen = new Drawing.Pen(color, 1.0F);
      brush = new Drawing.SolidBrush(color);
      // Keeps the RGB and replaces the alpha; e.g. alpha 48 on (255,128,0) gives ARGB
      // (48,255,128,0).
      colorTr = Drawing.Color.FromArgb(alpha, color);
      penTr = new Drawing.Pen(colorTr, 1.0F);
      brushTr = new Drawing.SolidBrush(colorTr);

      if (colorChanged != null)
        colorChanged(this, EventArgs.Empty);
    }

    event EventHandler colorChanged;
    public event EventHandler ColorChanged
    {
      // Synchronized on the instance, so concurrent subscriptions and removals cannot drop
      // handlers.
      [System.Runtime.CompilerServices.MethodImpl(System.Runtime.CompilerServices.MethodImplOptions.Synchronized)]
      add 
      { colorChanged = (EventHandler)Delegate.Combine(colorChanged, value); }
      [System.Runtime.CompilerServices.MethodImpl(System.Runtime.CompilerServices.MethodImplOptions.Synchronized)]
      remove 
      { colorChanged = (EventHandler)Delegate.Remove(colorChanged, value); }
    }

    #endregion

    public StyleColor(Drawing.Color color)
    {
      // If color equals the field's default value, the setter sees no change and the pens, brushes
      // and ColorTr stay unset.
      Color = color;
    }

    public StyleColor(Drawing.Color color, int alpha)
    {
      // Stored before Color is set because the setter builds the translucent variants from it at
      // once.
      this.alpha = alpha;
      Color = color;
    }
  }
}
