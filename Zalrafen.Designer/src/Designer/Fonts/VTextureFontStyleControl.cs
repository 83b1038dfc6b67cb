using System;
using System.Windows.Forms;

using Zalrafen.Fonts;

namespace Zalrafen.Designer.Fonts
{
  /// <summary>
  /// Style editor of a VTextureFontStyle (named by the style's Editor attribute, shown inside
  /// VFontStyleControl): one effect panel for each of its layers, front, main and shadow. A
  /// panel's change is written back into the style's layer at once.
  /// </summary>
  public class VTextureFontStyleControl : UserControl, IFontStyleEditor
  {
    readonly VTextureFontEffectControl frontEffect = new VTextureFontEffectControl();
    readonly VTextureFontEffectControl mainEffect = new VTextureFontEffectControl();
    readonly VTextureFontEffectControl shadowEffect = new VTextureFontEffectControl();
    VTextureFontStyle style;
    bool noEvents;

    public VTextureFontStyleControl()
    {
      this.frontEffect.Text = "Front";
      this.mainEffect.Text = "Main";
      this.shadowEffect.Text = "Shadow";

      // Docked to the top in reverse order, so front ends up first.
      foreach (VTextureFontEffectControl c in new[] { this.shadowEffect, this.mainEffect, this.frontEffect })
      {
        c.Dock = DockStyle.Top;
        c.EffectModified += new EventHandler(this.effect_EffectModified);
        this.Controls.Add(c);
      }
      this.AutoScroll = true;
    }

    public VFontStyle FontStyle
    {
      get { return this.style; }
      set
      {
        // A style of another kind leaves the panels empty.
        this.style = value as VTextureFontStyle;
        this.noEvents = true;
        try
        {
          this.frontEffect.TextureFontEffect = this.style == null ? null : this.style.FrontEffect;
          this.mainEffect.TextureFontEffect = this.style == null ? null : this.style.MainEffect;
          this.shadowEffect.TextureFontEffect = this.style == null ? null : this.style.ShadowEffect;
        }
        finally
        {
          this.noEvents = false;
        }
      }
    }

    void effect_EffectModified(object sender, EventArgs e)
    {
      if (this.noEvents || this.style == null) return;

      if (sender == this.frontEffect) this.style.FrontEffect = this.frontEffect.TextureFontEffect;
      else if (sender == this.mainEffect) this.style.MainEffect = this.mainEffect.TextureFontEffect;
      else if (sender == this.shadowEffect) this.style.ShadowEffect = this.shadowEffect.TextureFontEffect;
    }
  }
}
