/*
 * Loads a VMeshFontStyle into four fields when FontStyle is set and writes each user change
 * straight back. The numeric and bevel fields go through control_Changed, and the build list goes
 * bit by bit through flags_ItemCheck. noEvents silences both handlers while the setter fills the
 * fields.
 */
using System;
using System.Drawing;
using System.Windows.Forms;

using Zalrafen.Fonts;

namespace Zalrafen.Designer.Fonts
{
  /// <summary>
  /// Style editor of a VMeshFontStyle (named by the style's Editor attribute, shown inside
  /// VFontStyleControl): extrusion depth, bevel shape and size, and the sides and bevels that
  /// are built. Each change is written into the style at once.
  /// </summary>
  public class VMeshFontStyleControl : UserControl, IFontStyleEditor
  {
    /// <summary>
    /// The order defines the check list: item i of flags stands for FlagItems[i], both in the
    /// setter and in flags_ItemCheck.
    /// </summary>
    static readonly VMeshFontFlags[] FlagItems =
    {
      VMeshFontFlags.FrontSide, VMeshFontFlags.BackSide, VMeshFontFlags.Hull,
      VMeshFontFlags.FrontBevel, VMeshFontFlags.BackBevel
    };

    readonly NumericUpDown depth = new NumericUpDown();
    readonly ComboBox bevel = new ComboBox();
    readonly NumericUpDown bevelSize = new NumericUpDown();
    readonly CheckedListBox flags = new CheckedListBox();
    VMeshFontStyle style;
    bool noEvents;

    public VMeshFontStyleControl()
    {
      this.depth.DecimalPlaces = this.bevelSize.DecimalPlaces = 3;
      this.depth.Increment = this.bevelSize.Increment = 0.01m;
      // Minimum stays at NumericUpDown's default of 0, so negative depths or bevel sizes show as
      // 0.
      this.depth.Maximum = this.bevelSize.Maximum = 1000;
      this.bevel.DropDownStyle = ComboBoxStyle.DropDownList;
      foreach (VMeshFontBevel b in Enum.GetValues(typeof(VMeshFontBevel))) this.bevel.Items.Add(b);
      foreach (VMeshFontFlags f in FlagItems) this.flags.Items.Add(f);
      this.flags.CheckOnClick = true;
      // Sized to show all five items without scrolling: five rows of ItemHeight plus 2 each, plus
      // 4.
      this.flags.Height = FlagItems.Length * (this.flags.ItemHeight + 2) + 4;

      int y = 8;
      foreach (var row in new Tuple<string, Control>[] {
        Tuple.Create("Depth", (Control)this.depth), Tuple.Create("Bevel", (Control)this.bevel),
        Tuple.Create("Bevel size", (Control)this.bevelSize), Tuple.Create("Build", (Control)this.flags) })
      {
        this.Controls.Add(new Label { Text = row.Item1, Location = new Point(8, y + 3), AutoSize = true });
        row.Item2.Location = new Point(90, y);
        row.Item2.Width = 150;
        this.Controls.Add(row.Item2);
        // Each row starts 6 pixels below the previous control's bottom, so Height ends at the
        // build list's bottom plus 6.
        y = row.Item2.Bottom + 6;
      }
      this.Height = y;

      this.depth.ValueChanged += new EventHandler(this.control_Changed);
      this.bevel.SelectedIndexChanged += new EventHandler(this.control_Changed);
      this.bevelSize.ValueChanged += new EventHandler(this.control_Changed);
      this.flags.ItemCheck += new ItemCheckEventHandler(this.flags_ItemCheck);
    }

    public VFontStyle FontStyle
    {
      get { return this.style; }
      set
      {
        // A style of another kind leaves the controls disabled.
        this.style = value as VMeshFontStyle;
        this.noEvents = true;
        try
        {
          this.Enabled = this.style != null;
          // Returning inside try still runs finally, so noEvents is cleared on this path too.
          if (this.style == null) return;
          this.depth.Value = Clamp(this.depth, this.style.ExtrusionDepth);
          this.bevel.SelectedItem = this.style.Bevel;
          this.bevelSize.Value = Clamp(this.bevelSize, this.style.BevelSize);
          for (int i = 0; i < FlagItems.Length; i++)
            this.flags.SetItemChecked(i, (this.style.Flags & FlagItems[i]) != 0);
        }
        finally
        {
          this.noEvents = false;
        }
      }
    }

    static decimal Clamp(NumericUpDown n, float v)
    {
      // For example, a depth of 1500 shows as 1000 and -0.5 shows as 0; control_Changed writes the
      // clamped value back when any field changes.
      return Math.Max(n.Minimum, Math.Min(n.Maximum, (decimal)v));
    }

    void control_Changed(object sender, EventArgs e)
    {
      if (this.noEvents || this.style == null) return;
      // All three values are written, whichever field changed; with no bevel selected, Bevel keeps
      // its value.
      this.style.ExtrusionDepth = (float)this.depth.Value;
      if (this.bevel.SelectedItem != null) this.style.Bevel = (VMeshFontBevel)this.bevel.SelectedItem;
      this.style.BevelSize = (float)this.bevelSize.Value;
    }

    void flags_ItemCheck(object sender, ItemCheckEventArgs e)
    {
      if (this.noEvents || this.style == null) return;
      // Bits outside the listed sides and bevels (the bevel mode) are kept.
      VMeshFontFlags bit = FlagItems[e.Index];
      // ItemCheck fires before the check state changes, so e.NewValue decides whether the bit is
      // set or cleared.
      this.style.Flags = e.NewValue == CheckState.Checked ? this.style.Flags | bit : this.style.Flags & ~bit;
    }
  }
}
