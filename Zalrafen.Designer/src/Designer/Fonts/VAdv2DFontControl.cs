/*
 * Ties a list of a V2DFontStyle's layers to a column of detail fields. Selecting a list entry
 * loads that layer into the fields, and any field change copies all the detail values back into
 * the selected layer through the style's indexer. Adding or removing a layer replaces the style's
 * whole StyleLayers array and rebuilds the list through FillList. While the code fills fields
 * itself, noEvents keeps detail_Changed from writing those changes back.
 */
using System;
using System.Collections.Generic;
using System.Drawing;
using System.Windows.Forms;

using Zalrafen.Fonts;
using DFLayer = Zalrafen.Fonts.VAdv2DTextureFont.DFLayer;
using DFLayerStyle = Zalrafen.Fonts.VAdv2DTextureFont.DFLayerStyle;
using Texturing = Zalrafen.Fonts.VAdv2DTextureFont.Texturing;

namespace Zalrafen.Designer.Fonts
{
  /// <summary>
  /// Style editor of a V2DFontStyle (named by the style's Editor attribute, shown inside
  /// VFontStyleControl): the list of its shader layers and the settings of the selected one
  /// (kind, colour, start offset, strength, blur, position, texturing). Layers can be added and
  /// removed, except the first plain layer that carries the letters. Each change is written into
  /// the style at once.
  /// </summary>
  public class VAdv2DFontControl : UserControl, IFontStyleEditor
  {
    readonly ListBox layers = new ListBox();
    readonly Button add = new Button { Text = "+", Width = 28 };
    readonly Button remove = new Button { Text = "-", Width = 28 };
    readonly ComboBox kind = new ComboBox { DropDownStyle = ComboBoxStyle.DropDownList };
    readonly Button color = new Button { FlatStyle = FlatStyle.Flat };
    readonly NumericUpDown startOffset = Number();
    readonly NumericUpDown strength = Number();
    readonly NumericUpDown blur = Number();
    readonly NumericUpDown x = Number(), y = Number(), z = Number();
    readonly ComboBox texturing = new ComboBox { DropDownStyle = ComboBoxStyle.DropDownList };
    V2DFontStyle style;
    /// <summary>
    /// True while the control writes its own fields; it tells detail_Changed not to copy them into
    /// the layer.
    /// </summary>
    bool noEvents;

    /// <summary>
    /// Common setup for every numeric field: two decimals, step 0.1 and range -1000 to 1000, so Set
    /// clamps any stored value outside that range before showing it.
    /// </summary>
    static NumericUpDown Number()
    {
      return new NumericUpDown { DecimalPlaces = 2, Increment = 0.1m, Minimum = -1000, Maximum = 1000, Width = 60 };
    }

    public VAdv2DFontControl()
    {
      // FirstPlain is left out of the kind list so that no other layer can be turned into it.
      foreach (DFLayerStyle s in Enum.GetValues(typeof(DFLayerStyle)))
        if (s != DFLayerStyle.FirstPlain) this.kind.Items.Add(s);
      foreach (Texturing t in Enum.GetValues(typeof(Texturing))) this.texturing.Items.Add(t);

      this.layers.SetBounds(8, 8, 120, 150);
      this.add.Location = new Point(8, 162);
      this.remove.Location = new Point(40, 162);
      this.Controls.AddRange(new Control[] { this.layers, this.add, this.remove });

      // Rows are 26 pixels apart starting at y 8, with labels at x 136 and fields from x 216; the
      // seven rows end at 190, so Height becomes 192.
      int top = 8;
      foreach (var row in new Tuple<string, Control[]>[] {
        Tuple.Create("Kind", new Control[] { this.kind }), Tuple.Create("Colour", new Control[] { this.color }),
        Tuple.Create("Start offset", new Control[] { this.startOffset }), Tuple.Create("Strength", new Control[] { this.strength }),
        Tuple.Create("Blur", new Control[] { this.blur }), Tuple.Create("Position", new Control[] { this.x, this.y, this.z }),
        Tuple.Create("Texturing", new Control[] { this.texturing }) })
      {
        this.Controls.Add(new Label { Text = row.Item1, AutoSize = true, Location = new Point(136, top + 3) });
        int left = 216;
        foreach (Control c in row.Item2)
        {
          c.Location = new Point(left, top);
          // Numeric fields keep the 60-pixel width set by Number, so the Position row places x, y
          // and z at 216, 280 and 344.
          if (!(c is NumericUpDown)) c.Width = 100;
          this.Controls.Add(c);
          left = c.Right + 4;
        }
        top += 26;
      }
      this.Height = Math.Max(top, 192);

      this.layers.SelectedIndexChanged += (s, e) => this.ShowLayer();
      this.add.Click += new EventHandler(this.add_Click);
      this.remove.Click += new EventHandler(this.remove_Click);
      this.color.Click += new EventHandler(this.color_Click);
      this.kind.SelectedIndexChanged += new EventHandler(this.detail_Changed);
      this.texturing.SelectedIndexChanged += new EventHandler(this.detail_Changed);
      foreach (NumericUpDown n in new[] { this.startOffset, this.strength, this.blur, this.x, this.y, this.z })
        n.ValueChanged += new EventHandler(this.detail_Changed);
    }

    public VFontStyle FontStyle
    {
      get { return this.style; }
      set
      {
        this.style = value as V2DFontStyle;
        this.Enabled = this.style != null;
        this.FillList(0);
      }
    }

    void FillList(int select)
    {
      this.noEvents = true;
      try
      {
        this.layers.Items.Clear();
        for (int i = 0; this.style != null && i < this.style.LayerCount; i++)
          this.layers.Items.Add(string.Format("{0}: {1}", i + 1, this.style[i].Style));
      }
      finally
      {
        this.noEvents = false;
      }
      // select is clamped to the last entry. Asking for 5 with three layers selects index 2, and
      // with no layers Min(0, -1) gives -1, which clears the selection.
      this.layers.SelectedIndex = Math.Min(select, this.layers.Items.Count - 1);
      // Called directly because SelectedIndexChanged does not fire when the index is unchanged,
      // yet the entry at that index may now be a different layer.
      this.ShowLayer();
    }

    void ShowLayer()
    {
      int i = this.layers.SelectedIndex;
      // has is false when there is no style or no selection; then every detail field is disabled
      // and the method returns before reading a layer.
      bool has = this.style != null && i >= 0;
      foreach (Control c in new Control[] { this.kind, this.color, this.startOffset, this.strength, this.blur, this.x, this.y, this.z, this.texturing })
        c.Enabled = has;
      this.remove.Enabled = has && this.style[i].Style != DFLayerStyle.FirstPlain;
      if (!has) return;

      DFLayer l = this.style[i];
      // Filling the fields raises their change events; noEvents keeps detail_Changed from writing
      // back while the fields still hold a mix of old and new values.
      this.noEvents = true;
      try
      {
        // The first plain layer keeps its kind.
        this.kind.Enabled = l.Style != DFLayerStyle.FirstPlain;
        this.kind.SelectedItem = l.Style == DFLayerStyle.FirstPlain ? (object)DFLayerStyle.Plain : l.Style;
        this.color.BackColor = l.Color.ToColor();
        Set(this.startOffset, l.StartOffset);
        Set(this.strength, l.Strength);
        Set(this.blur, l.Blur);
        Set(this.x, l.Position.X);
        Set(this.y, l.Position.Y);
        Set(this.z, l.Position.Z);
        this.texturing.SelectedItem = l.TextureMode;
      }
      finally
      {
        this.noEvents = false;
      }
    }

    static void Set(NumericUpDown n, float v)
    {
      // Clamps to the field's range first, because NumericUpDown.Value throws
      // ArgumentOutOfRangeException outside Minimum to Maximum; for example, 1500 shows as 1000.
      n.Value = Math.Max(n.Minimum, Math.Min(n.Maximum, (decimal)v));
    }

    void detail_Changed(object sender, EventArgs e)
    {
      int i = this.layers.SelectedIndex;
      if (this.noEvents || this.style == null || i < 0) return;

      // Every field is copied, not only the one that changed, and the whole layer is written back
      // through the indexer.
      DFLayer l = this.style[i];
      // The first plain layer's kind is never taken from the box, which shows Plain for it, so
      // that layer stays FirstPlain.
      if (l.Style != DFLayerStyle.FirstPlain && this.kind.SelectedItem != null) l.Style = (DFLayerStyle)this.kind.SelectedItem;
      l.StartOffset = (float)this.startOffset.Value;
      l.Strength = (float)this.strength.Value;
      l.Blur = (float)this.blur.Value;
      l.Position = new SlimDX.Vector3((float)this.x.Value, (float)this.y.Value, (float)this.z.Value);
      if (this.texturing.SelectedItem != null) l.TextureMode = (Texturing)this.texturing.SelectedItem;
      this.style[i] = l;

      this.noEvents = true;
      try
      {
        // Refreshes the entry's label after a kind change; for example, the layer at index 2 reads
        // "3: Plain".
        this.layers.Items[i] = string.Format("{0}: {1}", i + 1, l.Style);
      }
      finally
      {
        this.noEvents = false;
      }
    }

    void color_Click(object sender, EventArgs e)
    {
      int i = this.layers.SelectedIndex;
      if (this.style == null || i < 0) return;
      // The dialog opens on the colour the button currently shows; any result other than OK leaves
      // the layer unchanged.
      using (ColorDialog dlg = new ColorDialog { Color = this.color.BackColor, FullOpen = true })
      {
        if (dlg.ShowDialog(this) != DialogResult.OK) return;
        DFLayer l = this.style[i];
        l.Color = new SlimDX.Color4(dlg.Color);
        this.style[i] = l;
        this.color.BackColor = dlg.Color;
      }
    }

    void add_Click(object sender, EventArgs e)
    {
      if (this.style == null) return;
      // A null StyleLayers counts as empty; the copy is extended and the style receives a new
      // array.
      List<DFLayer> list = new List<DFLayer>(this.style.StyleLayers ?? new DFLayer[0]);
      list.Add(DFLayer.Outline);
      this.style.StyleLayers = list.ToArray();
      // Selects the new last entry: with two layers, the added outline is at index 2.
      this.FillList(list.Count - 1);
    }

    void remove_Click(object sender, EventArgs e)
    {
      int i = this.layers.SelectedIndex;
      if (this.style == null || i < 0 || this.style[i].Style == DFLayerStyle.FirstPlain) return;
      List<DFLayer> list = new List<DFLayer>(this.style.StyleLayers);
      list.RemoveAt(i);
      this.style.StyleLayers = list.ToArray();
      // Keeps the selection at the removed position. Removing index 2 of three layers selects
      // index 1, which is the new last entry.
      this.FillList(i);
    }
  }
}
