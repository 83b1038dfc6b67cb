/*
 * Builds the designer's default palette of ten StyleColor entries and funnels their individual
 * change notifications into a single StyleChanged event. Each entry is created in the constructor
 * from a fixed RGB value, some with an explicit alpha for their translucent pen and brush, and is
 * subscribed to OnStyleChanged right after creation. Consumers read the entries through read-only
 * properties, may change an entry's Color, and listen to StyleChanged to repaint.
 */
using System;
using System.Collections.Generic;

namespace Zalrafen.Designer
{
  using Drawing = System.Drawing;
  internal class ViewStyle
  {
    #region Colors
    StyleColor foreGround;
    StyleColor foreGroundHighLight;
    StyleColor backGround;
    StyleColor backGroundOff;
    StyleColor selected1;
    StyleColor selected1Off;
    StyleColor selected2;
    StyleColor selected2Off;
    StyleColor no;
    StyleColor yes;

    public StyleColor ForeGround { get { return foreGround; } }
    public StyleColor ForeGroundHighLight { get { return foreGroundHighLight; } }
    public StyleColor BackGround { get { return backGround; } }
    public StyleColor BackGroundOff { get { return backGroundOff; } }
    public StyleColor Selected1 { get { return selected1; } }
    public StyleColor Selected1Off { get { return selected1Off; } }
    public StyleColor Selected2 { get { return selected2; } }
    public StyleColor Selected2Off { get { return selected2Off; } }
    public StyleColor No { get { return no; } }
    public StyleColor Yes { get { return yes; } }


    #endregion

    /// <summary>
    /// Entries given no second argument keep StyleColor's default alpha of 48. Handlers are
    /// attached after each entry is constructed, so the initial color assignment inside StyleColor
    /// raises no StyleChanged.
    /// </summary>
    public ViewStyle()
    {
      // default style

      foreGround = new StyleColor(Drawing.Color.FromArgb(122, 122, 122), 150);
      foreGround.ColorChanged += new EventHandler(OnStyleChanged);
      
      foreGroundHighLight = new StyleColor(Drawing.Color.FromArgb(0, 0, 0), 150);
      foreGroundHighLight.ColorChanged += new EventHandler(OnStyleChanged);

      backGround = new StyleColor(Drawing.Color.FromArgb(222, 222, 222));
      backGround.ColorChanged += new EventHandler(OnStyleChanged);

      backGroundOff = new StyleColor(Drawing.Color.FromArgb(218, 218, 218));
      backGroundOff.ColorChanged += new EventHandler(OnStyleChanged);

      selected1 = new StyleColor(Drawing.Color.FromArgb(255, 128, 0));
      selected1.ColorChanged += new EventHandler(OnStyleChanged);

      selected1Off = new StyleColor(Drawing.Color.FromArgb(191, 128, 64));
      selected1Off.ColorChanged += new EventHandler(OnStyleChanged);

      selected2 = new StyleColor(Drawing.Color.FromArgb(128, 255, 128), 150);
      selected2.ColorChanged += new EventHandler(OnStyleChanged);

      selected2Off = new StyleColor(Drawing.Color.FromArgb(191, 191, 64), 150);
      selected2Off.ColorChanged += new EventHandler(OnStyleChanged);

      // yes and no use alpha 100, making their translucent fills more transparent than those of
      // the entries at 150.
      yes = new StyleColor(Drawing.Color.FromArgb(128, 255, 128), 100);
      yes.ColorChanged += new EventHandler(OnStyleChanged);

      no = new StyleColor(Drawing.Color.FromArgb(255, 128, 128), 100);
      no.ColorChanged += new EventHandler(OnStyleChanged);
    }

    event EventHandler styleChanged;
    public event EventHandler StyleChanged
    {
      [System.Runtime.CompilerServices.MethodImpl(System.Runtime.CompilerServices.MethodImplOptions.Synchronized)]
      add 
      { styleChanged = (EventHandler)Delegate.Combine(styleChanged, value); }
      [System.Runtime.CompilerServices.MethodImpl(System.Runtime.CompilerServices.MethodImplOptions.Synchronized)]
      remove 
      { styleChanged = (EventHandler)Delegate.Remove(styleChanged, value); }
    }


    #region MyRegion

    /// <summary>
    /// Drops the identity of the entry that changed and re-raises with the ViewStyle as sender and
    /// empty arguments, so listeners cannot tell which color changed and must refresh everything
    /// drawn with the style.
    /// </summary>
    private void OnStyleChanged(object sender, EventArgs e)
    {

      if (styleChanged != null)
        styleChanged(this, EventArgs.Empty);
    }


    #endregion
  }
}
