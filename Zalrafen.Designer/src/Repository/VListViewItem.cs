/*
 * Item model for a custom list view. It holds text, an image, border style and depth, background
 * and image-highlighting settings, along with static helpers that draw an item's background,
 * border and image. Each setter that actually changes a value raises its own change event, where
 * one exists, and then Modified. ForeColor raises nothing. Setting a Bitmap image stores a clone
 * that is blurred lazily the first time it is needed and then reused. Shadow and disabled drawing
 * use two color matrices built once in the static constructor. Items sort by their text.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.Drawing;
using System.Drawing.Drawing2D;
using System.Drawing.Imaging;

namespace Zalrafen.Repository
{
  public class VListViewItem : IComparable
  {
    private Color foreColor = Color.Empty;
    private bool enabled = true;
    private int borderDepth = 1;
    private Color background = Color.Empty;
    /// <summary>
    /// New items default to the blurred pop-up highlight, so a highlighted bitmap item triggers the
    /// blur on first paint.
    /// </summary>
    private VListViewImageHighlighting imageHighlighting = VListViewImageHighlighting.BlurPopup;

    /// <summary>
    /// True once blurImage holds its final, already blurred content; it is reset whenever a
    /// different bitmap is assigned.
    /// </summary>
    private bool imageBlured;
    private Bitmap blurImage;
    Bitmap BlurImage
    {
      get
      {
        // On the first read, the stored clone is replaced by a Gaussian-blurred copy with sigma
        // 1.0, and every later read returns that same bitmap.
        if (!imageBlured)
        {
          imageBlured = true;
          if (blurImage != null)
            blurImage = Blur(blurImage, 1.0);
        }
        return blurImage;
      }
      // Assigning the bitmap already held keeps the blurred state, so it is not blurred twice.
      set { if (blurImage != value) { imageBlured = false; blurImage = value; } }
    }

    Image image = null;

    public virtual Image Image
    {
      get { return image; }
      set
      {
        if (image != value)
        {
          image = value;
          // Only Bitmap images get a blur copy; any other Image type leaves it null, so highlight
          // drawing then has no blurred shadow to use.
          if (image != null && image is Bitmap)
            this.BlurImage = (Bitmap)image.Clone();
          else this.BlurImage = null;

          if (ImageChanged != null) ImageChanged(this, EventArgs.Empty);
          OnModified();
        }
      }
    }
    public event EventHandler ImageChanged;

    string text;

    public virtual string Text
    {
      get { return text; }
      set
      {
        if (text != value)
        {
          text = value;
          OnTextChanged();
          OnModified();
        }
      }
    }
    /// <summary>
    /// Overrides that skip the base call stop TextChanged from being raised.
    /// </summary>
    protected virtual void OnTextChanged()
    {
      if (TextChanged != null) TextChanged(this, EventArgs.Empty);
    }
    public event EventHandler TextChanged;

    /// <summary>
    /// Changing ForeColor raises neither a change event nor Modified, so listeners are not told.
    /// </summary>
    public Color ForeColor
    {
      get { return foreColor; }
      set { foreColor = value; }
    }

    public virtual bool Enabled
    {
      get { return enabled; }
      set
      {
        if (enabled != value)
        {
          enabled = value;
          OnModified();
        }
      }
    }

    VListViewBorder border;
    public virtual VListViewBorder Border
    {
      get { return border; }
      set 
      {
        if (border != value)
        {
          border = value;
          if (BorderChanged != null) BorderChanged(this, EventArgs.Empty);
          OnModified();
        }
      }
    }
    public event EventHandler BorderChanged;

    public virtual int BorderDepth
    {
      get { return borderDepth; }
      set
      {
        if (borderDepth != value)
        {
          borderDepth = value;
          if (BorderDepthChanged != null) BorderDepthChanged(this, EventArgs.Empty);
          OnModified();
        }
      }
    }
    public event EventHandler BorderDepthChanged;

    public virtual Color Background
    {
      get { return background; }
      set
      {
        if (background != value)
        {
          background = value;
          if (BackgroundChanged != null) BackgroundChanged(this, EventArgs.Empty);
          OnModified();
        }
      }
    }
    public event EventHandler BackgroundChanged;

    public virtual VListViewImageHighlighting ImageHighlighting
    {
      get { return imageHighlighting; }
      set 
      {
        if (imageHighlighting != value)
        {
          imageHighlighting = value;
          if (ImageHighlightingChanged != null) ImageHighlightingChanged(this, EventArgs.Empty);
          OnModified();
        }
      }
    }
    public event EventHandler ImageHighlightingChanged;
    
    /// <summary>
    /// Modified fires after any specific change event, so one handler here sees every raised change
    /// except ForeColor.
    /// </summary>
    protected virtual void OnModified()
    {
      if (Modified != null) Modified(this, EventArgs.Empty);
    }
    
    public event EventHandler Modified;

    /// <summary>
    /// In the shadow matrix, the red, green and blue diagonal is zeroed and alpha is halved, so any
    /// pixel becomes black at half opacity: (200,100,50,255) becomes (0,0,0,127). In the disabled
    /// matrix, every output channel is 0.36r+0.50g+0.14b and alpha is scaled by 0.3:
    /// (200,100,50,255) becomes gray 129 at alpha 76.
    /// </summary>
    static VListViewItem()
    {
      shadowAttr = new ImageAttributes();
      shadowMatrix = new ColorMatrix();
      shadowMatrix.Matrix00 = 0.0f;
      shadowMatrix.Matrix11 = 0.0f;
      shadowMatrix.Matrix22 = 0.0f;
      shadowMatrix.Matrix33 = 0.5f;
      shadowAttr.SetColorMatrix(shadowMatrix);

      disabledAttr = new ImageAttributes();
      disabledMatrix = new ColorMatrix();
      disabledMatrix.Matrix00 = 0.36f;
      disabledMatrix.Matrix10 = 0.50f;
      disabledMatrix.Matrix20 = 0.14f;
      disabledMatrix.Matrix01 = 0.36f;
      disabledMatrix.Matrix11 = 0.50f;
      disabledMatrix.Matrix21 = 0.14f;
      disabledMatrix.Matrix02 = 0.36f;
      disabledMatrix.Matrix12 = 0.50f;
      disabledMatrix.Matrix22 = 0.14f;
      disabledMatrix.Matrix33 = 0.3f;
      disabledAttr.SetColorMatrix(disabledMatrix);

    }
    public VListViewItem()
      : this(null, null, VListViewBorder.None)
    { }

    public VListViewItem(string text)
      : this(text, null, VListViewBorder.None)
    { }

    public VListViewItem(string text, Image image)
      : this(text, image, VListViewBorder.None)
    { }

    /// <summary>
    /// Text and border are stored directly, but the image goes through its property so the blur
    /// clone is prepared.
    /// </summary>
    public VListViewItem(string text, Image image, VListViewBorder border)
    {
      this.text   = text;
      this.Image  = image;
      this.border = border;
    }

    #region Paint-Helper methods

    public void PaintBackground(Graphics g, Rectangle r, int alpha)
    {
      PaintBackground(g, r, this.background, alpha);
    }

    /// <summary>
    /// Nothing is drawn at zero alpha or with Color.Empty. The fill grows by one pixel in width and
    /// height to cover the same area as a rectangle outline drawn at r. Because r is a struct copy,
    /// the caller's rectangle is not changed.
    /// </summary>
    public static void PaintBackground(Graphics g, Rectangle r, Color c, int alpha)
    {
      if (alpha == 0 || c == Color.Empty) return;
      r.Width += 1;
      r.Height += 1;
      g.FillRectangle(new SolidBrush(Color.FromArgb(alpha, c)), r);
    }

    public void PaintBorder(Graphics g, Rectangle r, Pen p)
    {
      PaintBorder(g, r, p, border, borderDepth);
    }

    public void PaintBorder(Graphics g, Rectangle r, Pen p, int depth)
    {
      PaintBorder(g, r, p, border, depth);
    }

    public static void PaintBorder(Graphics g, Rectangle r, Pen p, VListViewBorder border, int depth)
    {
      // Brace and corner arms default to 3 pixels.
      PaintBorder(g, r, p, border, depth, 3);
    }

    /// <summary>
    /// Pass 0 draws the chosen style inside r after shrinking it by one pixel. Each later pass
    /// shifts 2 pixels down and right and draws only Solid right and bottom edges, giving a stacked
    /// edge. Example: r=(0,0,20,10), depth 2: pass 0 spans 0..19 by 0..9, and pass 1 draws x=21
    /// from y=2 to 11 and y=11 from x=2 to 21. Depth 0 draws nothing, while None with depth above 1
    /// still draws the later edges.
    /// </summary>
    public static void PaintBorder(Graphics g, Rectangle r, Pen p, VListViewBorder border, int depth, int len)
    {
      r.Width -= 1;
      r.Height -= 1;
      for (int d = 0; d < depth; d++)
      {
        bool b = (d == 0);

        int l = r.Left, t = r.Top, ri = r.Right, bo = r.Bottom;
        switch (border)
        {
          case VListViewBorder.None:
            break;
          case VListViewBorder.HBraces:
            if (b)
            {
              g.DrawLine(p, l, t, l, bo);
              g.DrawLine(p, ri - len, t, ri, t);
              g.DrawLine(p, l + len, t, l, t);
            }
            g.DrawLine(p, ri, bo, ri - len, bo);
            g.DrawLine(p, ri, t, ri, bo);
            g.DrawLine(p, l, bo, l + len, bo);
            break;
          case VListViewBorder.VBraces:
            if (b)
            {
              g.DrawLine(p, l, t + len, l, t);
              g.DrawLine(p, l, t, ri, t);
              g.DrawLine(p, l, bo - len, l, bo);
            }
            g.DrawLine(p, ri, t, ri, t + len);
            g.DrawLine(p, l, bo, ri, bo);
            g.DrawLine(p, ri, bo, ri, bo - len);
            break;
          case VListViewBorder.Corners:
            if (b)
            {
              g.DrawLine(p, l, t, l + len, t);
              g.DrawLine(p, l, t, l, t + len);
              g.DrawLine(p, ri, t, ri - len, t);
              g.DrawLine(p, l, bo, l, bo - len);
            }
            g.DrawLine(p, ri, t, ri, t + len);
            g.DrawLine(p, l, bo, l + len, bo);
            g.DrawLine(p, ri, bo, ri - len, bo);
            g.DrawLine(p, ri, bo, ri, bo - len);
            break;
          case VListViewBorder.Solid:
            if (b)
            {
              g.DrawRectangle(p, l, t, ri - l, bo - t);
            }
            else
            {
              g.DrawLine(p, ri, t, ri, bo);
              g.DrawLine(p, l, bo, ri, bo);
            }
            break;
        }
        r.Offset(2, 2);
        border = VListViewBorder.Solid;
      }
    }


    /// <summary>
    /// A disabled item always paints in Disabled mode, whatever highlight or highlighting setting
    /// is passed. An enabled BlurPopup item asks for the blurred copy only while highlighted, which
    /// is when the blur is first computed.
    /// </summary>
    public void PaintImage(Graphics g, Rectangle r, bool highlight, Pen pen)
    {
      if (enabled)
      {
        if (imageHighlighting == VListViewImageHighlighting.BlurPopup)
          PaintImage(g, r, this.Image, highlight ? this.BlurImage : null, highlight, imageHighlighting, pen);
        else PaintImage(g, r, this.Image, null, highlight, imageHighlighting, pen);
      }
      else PaintImage(g, r, this.Image, this.BlurImage, highlight, VListViewImageHighlighting.Disabled, pen);
    }


    static ImageAttributes shadowAttr;
    static ColorMatrix shadowMatrix;
    /// <summary>
    /// Static so a view can paint any image with these rules. Shadow and pop-up drawing read and
    /// move r, a local copy.
    /// </summary>
    public static void PaintImage(Graphics g, Rectangle r, Image image, Image blurImage, 
      bool highlight, VListViewImageHighlighting imgHL, Pen pen)
    {
      if (image == null) return;

      InterpolationMode oldMode = g.InterpolationMode;
      // Scaled images use high-quality bilinear filtering. The offsets below never change r's
      // size, so the same test at the end restores the old mode.
      if (image.Size != r.Size)
        g.InterpolationMode = InterpolationMode.HighQualityBilinear;
      
      // Disabled mode ignores highlight and falls through to the grayed drawing.
      if (highlight && imgHL != VListViewImageHighlighting.Disabled)
      {
        switch (imgHL)
        {
          case VListViewImageHighlighting.None:
            g.DrawImage(image, r);
            break;
          case VListViewImageHighlighting.BlurPopup:
            // The shadow goes 1 pixel down-right and the image 1 pixel up-left of r. With r at
            // (10,10), the shadow is at (11,11) and the image at (9,9), so the image appears
            // lifted.
            r.Offset(1, 1);
            if (blurImage != null)
              g.DrawImage(blurImage, 
                r, 0, 0, blurImage.Width, blurImage.Height,
                GraphicsUnit.Pixel, shadowAttr);
            r.Offset(-2, -2);
            if (image != null)
              g.DrawImage(image, r);
            break;
          // DrawRectangle covers one pixel more than r in width and height, so the outline hugs
          // the image's right and bottom edges from outside.
          case VListViewImageHighlighting.Surrounding:
            g.DrawImage(image, r);
            g.DrawRectangle(pen, r);
            break;
          // Like BlurPopup, but the shadow uses the sharp image itself, so no blur copy is needed.
          case VListViewImageHighlighting.Shadow:
            r.Offset(1, 1);
            if (image != null)
              g.DrawImage(image,
                r, 0, 0, image.Width, image.Height,
                GraphicsUnit.Pixel, shadowAttr);
            r.Offset(-2, -2);
            if (image != null)
              g.DrawImage(image, r);
            break;
          default:
            break;
        }
      }
      else
      {
        // The disabled look prefers the blurred copy when one is passed, grayed and drawn at 30
        // percent of its alpha through disabledAttr.
        if (imgHL == VListViewImageHighlighting.Disabled)
          g.DrawImage(
            (blurImage == null ? image : blurImage), 
            r, 0, 0, image.Width, image.Height,
            GraphicsUnit.Pixel, disabledAttr);
        else g.DrawImage(image, r);
      }

      if (image.Size != r.Size)
        g.InterpolationMode = oldMode;
    }


    static ImageAttributes disabledAttr;
    static ColorMatrix disabledMatrix;

    /// <summary>
    /// Converts to the imaging library's image type, applies its Gaussian blur with the given
    /// sigma, and returns a new Bitmap. Both intermediate images are disposed by the using blocks.
    /// </summary>
    Bitmap Blur(Bitmap bm, double sigma)
    {
      Bitmap r;
      using (Atalasoft.Imaging.AtalaImage img = Atalasoft.Imaging.AtalaImage.FromBitmap(bm))
      {
        Atalasoft.Imaging.ImageProcessing.Filters.BlurGaussianCommand bl =
           new Atalasoft.Imaging.ImageProcessing.Filters.BlurGaussianCommand(sigma);

        using (Atalasoft.Imaging.AtalaImage img2 = bl.Apply(img).Image)
          r = img2.ToBitmap();
      }
      
      return r;
    }

    #endregion
    #region IListViewItem Member

    /// <summary>
    /// The tooltip is the item text in every view mode; subclasses can override it per mode.
    /// </summary>
    public virtual string GetItemToolTip(VListViewMode viewMode)
    {
      return text;
    }
    #endregion
    #region IComparable Member

    /// <summary>
    /// Any argument that is not a VListViewItem, including null, throws. Texts are compared with
    /// Comparer.Default, which is culture-aware for strings and puts a null text before any
    /// non-null text.
    /// </summary>
    public virtual int CompareTo(object obj)
    {
      if (!(obj is VListViewItem)) throw new ArgumentException();
      return Comparer.Default.Compare(text, ((VListViewItem)obj).Text);
    }

    #endregion
  }
}
