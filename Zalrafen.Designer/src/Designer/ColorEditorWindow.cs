/*
 * A color picker control that keeps four views of one color in step: RGBA number fields, HSV
 * number fields, a hue and brightness/saturation editor, and an old/new swatch pair. An edit in
 * the RGBA or HSV fields rebuilds the color from that side, writes the other side and the editor,
 * then raises ColorChanged. SetColor pushes an outside color into every view; the old swatch,
 * palette picks and outside changes to the new swatch all go through it. The flags noRGBchanged,
 * noHSVchanged, noHueHuechanged, noBSchanged and newColorChangedByMe are set around each group of
 * writes so the handlers those writes fire return at once. Tab and Shift+Tab move the edit between
 * the seven number fields.
 */
using System;
using System.Windows.Forms;
using System.Drawing;

using Zalrafen.Kernel;
using Zalrafen.Kernel.Gfx;

namespace Zalrafen.Designer
{
  class ColorEditorWindow : System.Windows.Forms.UserControl
  {
    private ColorEditor colorEdit;
    private NumEdit numR;
    private System.Windows.Forms.Label label1;
    private System.Windows.Forms.Label label2;
    private NumEdit numG;
    private System.Windows.Forms.Label label3;
    private NumEdit numB;
    private System.Windows.Forms.Label label4;
    private NumEdit numA;
    private System.Windows.Forms.Label label5;
    private NumEdit numV;
    private System.Windows.Forms.Label label6;
    private NumEdit numH;
    private System.Windows.Forms.Label label7;
    private NumEdit numS;
    private ColorItem newColor;
    private ColorItem oldColor;
    private System.Windows.Forms.Panel panelRGBA;
    private System.Windows.Forms.Panel panelColor;
    private Palette palette;
    private System.Windows.Forms.Panel panelHSV;
    private System.Windows.Forms.Panel panelOldNew;
    private System.Windows.Forms.Panel panelEditArea;

    /// <summary>
    /// Rebuilds the palette only when the current project ID differs from the last one seen. If
    /// reading the ID throws, it counts as Guid.Empty.
    /// </summary>
    public void Init()
    {
      Guid newProjectID = Guid.Empty;
      try
      {
        newProjectID = Zalrafen.Designer.Shared.VDesigner.ZalrafenDesigner.UriManager.ProjectFile.ID;
      }
      catch { }

      if (newProjectID != lastProjectID)
      {
        lastProjectID = newProjectID;
        palette.InitPalette();
      }
    }

    /// <summary>
    /// Starts as Guid.Empty, so if no project ID can be read, the first Init leaves the palette as
    /// it is.
    /// </summary>
    private Guid lastProjectID;



    bool withAlpha = true;

    /// <summary>
    /// Hiding alpha only hides numA and its label. numRGBA_ValueChanged and numHSV_ValueChanged
    /// still read numA.Value into the color.
    /// </summary>
    public bool WithAlpha
    {
      get { return withAlpha; }
      set
      {
        withAlpha = value;
        numA.Visible = withAlpha;
        label4.Visible = withAlpha;
      }
    }

    /// <summary>
    /// The array order R, G, B, A, H, S, V is the Tab order used by num_EditDone.
    /// </summary>
    private NumEdit[] numEdits;


    public ColorEditorWindow()
    {
      InitializeComponent();

      BackColor = ZalrafenStyle.PopupWindowBackground;
      ForeColor = ZalrafenStyle.DefaultSelectedForeColor;
      panelEditArea.ForeColor = ZalrafenStyle.DefaultSelectedForeColor;

      // Cleared only after InitializeComponent, so the swatch colors assigned there are ignored by
      // newColor_ColorChanged.
      newColorChangedByMe = false;

      SetStyle(ControlStyles.Selectable, true);
      numR.EditDone += new LabelEditHandler(num_EditDone);
      numG.EditDone += new LabelEditHandler(num_EditDone);
      numB.EditDone += new LabelEditHandler(num_EditDone);
      numA.EditDone += new LabelEditHandler(num_EditDone);
      numH.EditDone += new LabelEditHandler(num_EditDone);
      numS.EditDone += new LabelEditHandler(num_EditDone);
      numV.EditDone += new LabelEditHandler(num_EditDone);

      numEdits = new NumEdit[] { numR, numG, numB, numA, numH, numS, numV };
    }

    private void num_EditDone(object sender, LabelEditEventArgs e)
    {
      // Only Tab and Shift+Tab move to another field; ending an edit any other way does nothing
      // here.
      if (e == null || e.Tabbed == Tabbed.None || !(sender is NumEdit)) return;

      int index = Array.IndexOf(numEdits, (NumEdit)sender);
      if (index < 0) return;
      int len = numEdits.Length;

      // Wraps around both ways: Next from numV (index 6) goes to numR (0), Prev from numR gives (0
      // - 1 + 7) % 7 = 6.
      if (e.Tabbed == Tabbed.Next)
        index = (index + 1) % len;
      else if (e.Tabbed == Tabbed.Prev)
        index = (index - 1 + len) % len;
      else return;

      NumEdit n = numEdits[index];

      // A hidden field, such as numA when WithAlpha is false, is skipped by repeating the same
      // step from it.
      if (!n.Visible)
      {
        num_EditDone(n, e);
        return;
      }

      n.DoEdit();
    }

    /// <summary>
    /// Reads the new swatch. Setting the color also replaces the old swatch.
    /// </summary>
    public System.Drawing.Color Color
    {
      get { return newColor.Color; }
      set { SetColor(value, true); }
    }

    /// <summary>
    /// Writes the color into every view while the matching flags are set, so none of the field
    /// handlers runs and ColorChanged is not raised from here.
    /// </summary>
    private void SetColor(System.Drawing.Color value, bool withOldColor)
    {
      if (withOldColor) oldColor.Color = value;

      // Keeps newColor_ColorChanged from calling SetColor again for this change.
      newColorChangedByMe = true;
      newColor.Color = value;
      newColorChangedByMe = false;

      // The channels are set one at a time; without the flag each one would rebuild the color from
      // half-updated fields.
      noRGBchanged = true;
      numR.Value = (int)value.R;
      numG.Value = (int)value.G;
      numB.Value = (int)value.B;
      numA.Value = (int)value.A;
      noRGBchanged = false;

      ColorHSB hsv = ColorHSB.FromColor(value);
      noHSVchanged = true;
      // Values are truncated, not rounded: hue 0.5 gives 180, saturation 0.999 gives 99.
      numH.Value = (int)(hsv.H * 360);
      numS.Value = (int)(hsv.S * 100);
      numV.Value = (int)(hsv.B * 100);
      // The hue goes to the editor twice, once through SetBRHue and once through SetHueHue, before
      // brightness and saturation are set.
      colorEdit.SetBRHue(hsv.H);
      colorEdit.SetHueHue(hsv.H);
      colorEdit.SetBS(hsv.B, hsv.S);
      noHSVchanged = false;
    }

    protected override void Dispose(bool disposing)
    {
      base.Dispose(disposing);
    }

    private void InitializeComponent()
    {
      this.colorEdit = new ColorEditor();
      this.panelRGBA = new System.Windows.Forms.Panel();
      this.label2 = new System.Windows.Forms.Label();
      this.label4 = new System.Windows.Forms.Label();
      this.numA = new NumEdit();
      this.numG = new NumEdit();
      this.numB = new NumEdit();
      this.label1 = new System.Windows.Forms.Label();
      this.label3 = new System.Windows.Forms.Label();
      this.numR = new NumEdit();
      this.panelHSV = new System.Windows.Forms.Panel();
      this.numV = new NumEdit();
      this.label6 = new System.Windows.Forms.Label();
      this.numH = new NumEdit();
      this.label7 = new System.Windows.Forms.Label();
      this.label5 = new System.Windows.Forms.Label();
      this.numS = new NumEdit();
      this.panelOldNew = new System.Windows.Forms.Panel();
      this.oldColor = new Zalrafen.Designer.ColorItem();
      this.newColor = new Zalrafen.Designer.ColorItem();
      this.panelColor = new System.Windows.Forms.Panel();
      this.panelEditArea = new System.Windows.Forms.Panel();
      this.palette = new Zalrafen.Designer.Palette();
      ((System.ComponentModel.ISupportInitialize)(this.colorEdit)).BeginInit();
      this.panelRGBA.SuspendLayout();
      this.panelHSV.SuspendLayout();
      this.panelOldNew.SuspendLayout();
      this.oldColor.SuspendLayout();
      this.panelEditArea.SuspendLayout();
      this.SuspendLayout();
      // 
      // colorEdit
      // 
      this.colorEdit.ForeColor = System.Drawing.Color.FromArgb(((int)(((byte)(122)))), ((int)(((byte)(122)))), ((int)(((byte)(122)))));
      this.colorEdit.Gray = System.Drawing.Color.Empty;
      this.colorEdit.InnerHueCircle = 0.5F;
      this.colorEdit.Location = new System.Drawing.Point(8, 8);
      this.colorEdit.Name = "colorEdit";
      this.colorEdit.OuterHueCircle = 1F;
      this.colorEdit.OutLineWidth = 1F;
      this.colorEdit.Size = new System.Drawing.Size(192, 86);
      this.colorEdit.TabIndex = 5;
      this.colorEdit.TabStop = false;
      this.colorEdit.BSChanged += new System.EventHandler(this.colorEdit_BSChanged);
      this.colorEdit.GrayChanged += new System.EventHandler(this.colorEdit_GrayChanged);
      this.colorEdit.HueHueChanged += new System.EventHandler(this.colorEdit_HueHueChanged);
      // 
      // panelRGBA
      // 
      this.panelRGBA.Controls.Add(this.label2);
      this.panelRGBA.Controls.Add(this.label4);
      this.panelRGBA.Controls.Add(this.numA);
      this.panelRGBA.Controls.Add(this.numG);
      this.panelRGBA.Controls.Add(this.numB);
      this.panelRGBA.Controls.Add(this.label1);
      this.panelRGBA.Controls.Add(this.label3);
      this.panelRGBA.Controls.Add(this.numR);
      this.panelRGBA.Location = new System.Drawing.Point(8, 104);
      this.panelRGBA.Name = "panelRGBA";
      this.panelRGBA.Size = new System.Drawing.Size(56, 61);
      this.panelRGBA.TabIndex = 11;
      // 
      // label2
      // 
      this.label2.Location = new System.Drawing.Point(0, 15);
      this.label2.Name = "label2";
      this.label2.Size = new System.Drawing.Size(16, 16);
      this.label2.TabIndex = 9;
      this.label2.Text = "G";
      this.label2.TextAlign = System.Drawing.ContentAlignment.MiddleCenter;
      // 
      // label4
      // 
      this.label4.Location = new System.Drawing.Point(0, 45);
      this.label4.Name = "label4";
      this.label4.Size = new System.Drawing.Size(16, 16);
      this.label4.TabIndex = 9;
      this.label4.Text = "A";
      this.label4.TextAlign = System.Drawing.ContentAlignment.MiddleCenter;
      // 
      // numA
      // 
      this.numA.Location = new System.Drawing.Point(16, 45);
      this.numA.Max = 255;
      this.numA.Name = "numA";
      this.numA.Size = new System.Drawing.Size(40, 16);
      this.numA.TabIndex = 8;
      this.numA.Text = "123";
      this.numA.ValueChanged += new System.EventHandler(this.numRGBA_ValueChanged);
      // 
      // numG
      // 
      this.numG.Location = new System.Drawing.Point(16, 15);
      this.numG.Max = 255;
      this.numG.Name = "numG";
      this.numG.Size = new System.Drawing.Size(40, 16);
      this.numG.TabIndex = 8;
      this.numG.Text = "123";
      this.numG.ValueChanged += new System.EventHandler(this.numRGBA_ValueChanged);
      // 
      // numB
      // 
      this.numB.Location = new System.Drawing.Point(16, 30);
      this.numB.Max = 255;
      this.numB.Name = "numB";
      this.numB.Size = new System.Drawing.Size(40, 16);
      this.numB.TabIndex = 8;
      this.numB.Text = "123";
      this.numB.ValueChanged += new System.EventHandler(this.numRGBA_ValueChanged);
      // 
      // label1
      // 
      this.label1.Location = new System.Drawing.Point(0, 0);
      this.label1.Name = "label1";
      this.label1.Size = new System.Drawing.Size(16, 16);
      this.label1.TabIndex = 9;
      this.label1.Text = "R";
      this.label1.TextAlign = System.Drawing.ContentAlignment.MiddleCenter;
      // 
      // label3
      // 
      this.label3.Location = new System.Drawing.Point(0, 30);
      this.label3.Name = "label3";
      this.label3.Size = new System.Drawing.Size(16, 16);
      this.label3.TabIndex = 9;
      this.label3.Text = "B";
      this.label3.TextAlign = System.Drawing.ContentAlignment.MiddleCenter;
      // 
      // numR
      // 
      this.numR.Location = new System.Drawing.Point(16, 0);
      this.numR.Max = 255;
      this.numR.Name = "numR";
      this.numR.Size = new System.Drawing.Size(40, 16);
      this.numR.TabIndex = 8;
      this.numR.Text = "123";
      this.numR.ValueChanged += new System.EventHandler(this.numRGBA_ValueChanged);
      // 
      // panelHSV
      // 
      this.panelHSV.Controls.Add(this.numV);
      this.panelHSV.Controls.Add(this.label6);
      this.panelHSV.Controls.Add(this.numH);
      this.panelHSV.Controls.Add(this.label7);
      this.panelHSV.Controls.Add(this.label5);
      this.panelHSV.Controls.Add(this.numS);
      this.panelHSV.Location = new System.Drawing.Point(72, 104);
      this.panelHSV.Name = "panelHSV";
      this.panelHSV.Size = new System.Drawing.Size(56, 61);
      this.panelHSV.TabIndex = 12;
      // 
      // numV
      // 
      this.numV.Location = new System.Drawing.Point(16, 30);
      this.numV.Name = "numV";
      this.numV.Size = new System.Drawing.Size(40, 16);
      this.numV.TabIndex = 8;
      this.numV.Text = "123";
      this.numV.ValueChanged += new System.EventHandler(this.numHSV_ValueChanged);
      // 
      // label6
      // 
      this.label6.Location = new System.Drawing.Point(0, 30);
      this.label6.Name = "label6";
      this.label6.Size = new System.Drawing.Size(16, 16);
      this.label6.TabIndex = 9;
      this.label6.Text = "V";
      this.label6.TextAlign = System.Drawing.ContentAlignment.MiddleCenter;
      // 
      // numH
      // 
      this.numH.Location = new System.Drawing.Point(16, 0);
      this.numH.Max = 360;
      this.numH.Name = "numH";
      this.numH.Size = new System.Drawing.Size(40, 16);
      this.numH.TabIndex = 8;
      this.numH.Text = "123";
      this.numH.ValueChanged += new System.EventHandler(this.numHSV_ValueChanged);
      // 
      // label7
      // 
      this.label7.Location = new System.Drawing.Point(0, 15);
      this.label7.Name = "label7";
      this.label7.Size = new System.Drawing.Size(16, 16);
      this.label7.TabIndex = 9;
      this.label7.Text = "S";
      this.label7.TextAlign = System.Drawing.ContentAlignment.MiddleCenter;
      // 
      // label5
      // 
      this.label5.Location = new System.Drawing.Point(0, 0);
      this.label5.Name = "label5";
      this.label5.Size = new System.Drawing.Size(16, 16);
      this.label5.TabIndex = 9;
      this.label5.Text = "H";
      this.label5.TextAlign = System.Drawing.ContentAlignment.MiddleCenter;
      // 
      // numS
      // 
      this.numS.Location = new System.Drawing.Point(16, 15);
      this.numS.Name = "numS";
      this.numS.Size = new System.Drawing.Size(40, 16);
      this.numS.TabIndex = 8;
      this.numS.Text = "123";
      this.numS.ValueChanged += new System.EventHandler(this.numHSV_ValueChanged);
      // 
      // panelOldNew
      // 
      this.panelOldNew.Controls.Add(this.oldColor);
      this.panelOldNew.Location = new System.Drawing.Point(144, 104);
      this.panelOldNew.Name = "panelOldNew";
      this.panelOldNew.Size = new System.Drawing.Size(56, 61);
      this.panelOldNew.TabIndex = 13;
      // 
      // oldColor
      // 
      this.oldColor.AllowDrop = true;
      this.oldColor.Color = System.Drawing.Color.IndianRed;
      this.oldColor.Controls.Add(this.newColor);
      this.oldColor.Dock = System.Windows.Forms.DockStyle.Fill;
      this.oldColor.Location = new System.Drawing.Point(0, 0);
      this.oldColor.Name = "oldColor";
      this.oldColor.Size = new System.Drawing.Size(56, 61);
      this.oldColor.TabIndex = 10;
      this.oldColor.Click += new System.EventHandler(this.oldColor_Click);
      // 
      // newColor
      // 
      this.newColor.AllowDrop = true;
      this.newColor.Anchor = ((System.Windows.Forms.AnchorStyles)((System.Windows.Forms.AnchorStyles.Top | System.Windows.Forms.AnchorStyles.Right)));
      this.newColor.Color = System.Drawing.Color.Brown;
      this.newColor.Location = new System.Drawing.Point(8, 8);
      this.newColor.Name = "newColor";
      this.newColor.Size = new System.Drawing.Size(40, 45);
      this.newColor.TabIndex = 10;
      this.newColor.ColorChanged += new System.EventHandler(this.newColor_ColorChanged);
      // 
      // panelColor
      // 
      this.panelColor.Location = new System.Drawing.Point(0, 0);
      this.panelColor.Name = "panelColor";
      this.panelColor.Size = new System.Drawing.Size(200, 100);
      this.panelColor.TabIndex = 0;
      // 
      // panelEditArea
      // 
      this.panelEditArea.Controls.Add(this.panelOldNew);
      this.panelEditArea.Controls.Add(this.panelHSV);
      this.panelEditArea.Controls.Add(this.panelRGBA);
      this.panelEditArea.Controls.Add(this.colorEdit);
      this.panelEditArea.Dock = System.Windows.Forms.DockStyle.Top;
      this.panelEditArea.ForeColor = System.Drawing.Color.FromArgb(((int)(((byte)(122)))), ((int)(((byte)(122)))), ((int)(((byte)(122)))));
      this.panelEditArea.Location = new System.Drawing.Point(1, 1);
      this.panelEditArea.Name = "panelEditArea";
      this.panelEditArea.Size = new System.Drawing.Size(214, 176);
      this.panelEditArea.TabIndex = 14;
      // 
      // palette
      // 
      this.palette.AllowDrop = true;
      this.palette.AutoScroll = true;
      this.palette.Dock = System.Windows.Forms.DockStyle.Fill;
      this.palette.Location = new System.Drawing.Point(1, 177);
      this.palette.Name = "palette";
      this.palette.Size = new System.Drawing.Size(214, 102);
      this.palette.TabIndex = 15;
      this.palette.ColorItemClicked += new Zalrafen.Designer.ColorItemEventHandler(this.palette_ColorItemClicked);
      // 
      // ColorEditorWindow
      // 
      this.Controls.Add(this.palette);
      this.Controls.Add(this.panelEditArea);
      this.Name = "ColorEditorWindow";
      this.Padding = new System.Windows.Forms.Padding(1);
      this.Size = new System.Drawing.Size(216, 280);
      ((System.ComponentModel.ISupportInitialize)(this.colorEdit)).EndInit();
      this.panelRGBA.ResumeLayout(false);
      this.panelHSV.ResumeLayout(false);
      this.panelOldNew.ResumeLayout(false);
      this.oldColor.ResumeLayout(false);
      this.panelEditArea.ResumeLayout(false);
      this.ResumeLayout(false);

    }

    /// <summary>
    /// Builds the color from all four RGBA fields, with alpha first as FromArgb expects. It then
    /// updates the new swatch, the HSV fields and the editor before raising ColorChanged.
    /// </summary>
    private void numRGBA_ValueChanged(object sender, System.EventArgs e)
    {
      if (noRGBchanged) return;
      // Stops the HSV fields written below from converting back to RGB through their truncated
      // values.
      noHSVchanged = true;


      Color col = System.Drawing.Color.FromArgb(numA.Value, numR.Value, numG.Value, numB.Value);
      newColorChangedByMe = true;
      newColor.Color = col;
      newColorChangedByMe = false;

      ColorHSB hsv = ColorHSB.FromColor(col);

      numH.Value = (int)(hsv.H * 360);
      numS.Value = (int)(hsv.S * 100);
      numV.Value = (int)(hsv.B * 100);
      colorEdit.SetBRHue(hsv.H);
      colorEdit.SetHueHue(hsv.H);
      colorEdit.SetBS(hsv.B, hsv.S);

      noHSVchanged = false;
      OnColorChanged();
    }

    /// <summary>
    /// Divides H by 360 and S and V by 100 to get the 0 to 1 range ColorHSB takes. For example, H
    /// 180, S 50, V 100 gives 0.5, 0.5, 1.
    /// </summary>
    private void numHSV_ValueChanged(object sender, System.EventArgs e)
    {
      if (noHSVchanged) return;
      noRGBchanged = true;

      // Alpha comes from numA, so editing H, S or V keeps the current alpha.
      ColorHSB hsv = new ColorHSB((float)numH.Value / 360f, (float)numS.Value / 100, (float)numV.Value / 100, (float)numA.Value / 255);
      Color col = hsv.Color;
      newColorChangedByMe = true;
      newColor.Color = col;
      newColorChangedByMe = false;

      // numA is not written, since the alpha was read from it.
      numR.Value = col.R;
      numG.Value = col.G;
      numB.Value = col.B;

      colorEdit.SetBRHue(hsv.H);
      colorEdit.SetHueHue(hsv.H);
      colorEdit.SetBS(hsv.B, hsv.S);

      noRGBchanged = false;
      OnColorChanged();
    }


    /// <summary>
    /// Raised only from the two field handlers, with null event args.
    /// </summary>
    public event EventHandler ColorChanged;

    private void OnColorChanged()
    {
      if (ColorChanged != null) ColorChanged(this, null);
    }

    /// <summary>
    /// These flags break the update loops between the RGB fields, the HSV fields and the color
    /// editor.
    /// </summary>
    private bool  /* no"On"Changed :-) */
      noRGBchanged = false,
      noHSVchanged = false,
      noHueHuechanged = false,
      noBSchanged = false;

    /// <summary>
    /// Writing numH runs numHSV_ValueChanged, which calls SetHueHue on the editor. The flag makes a
    /// second HueHueChanged from that call return.
    /// </summary>
    private void colorEdit_HueHueChanged(object sender, System.EventArgs e)
    {
      if (noHueHuechanged) return;
      noHueHuechanged = true;

      numH.Value = (int)(colorEdit.GetHueHue() * 360);

      noHueHuechanged = false;
    }

    /// <summary>
    /// Gray has equal channels, so its R is written to all three fields. The flag is cleared before
    /// numB, so only that last write runs numRGBA_ValueChanged, once, with all three fields already
    /// set.
    /// </summary>
    private void colorEdit_GrayChanged(object sender, System.EventArgs e)
    {
      noRGBchanged = true;

      Color col = colorEdit.Gray;
      numR.Value = col.R;
      numG.Value = col.R;
      noRGBchanged = false;
      numB.Value = col.R;
    }

    /// <summary>
    /// Each of the two writes runs numHSV_ValueChanged separately, and that handler calls SetBS
    /// back on the editor. The flag makes the resulting BSChanged return.
    /// </summary>
    private void colorEdit_BSChanged(object sender, System.EventArgs e)
    {
      if (noBSchanged) return;
      noBSchanged = true;

      float s, v;
      s = colorEdit.GetBS().Y;
      // In GetBS, X holds brightness and Y holds saturation.
      v = colorEdit.GetBS().X;
      numS.Value = (int)(s * 100);
      numV.Value = (int)(v * 100);

      noBSchanged = false;
    }

    private void oldColor_Click(object sender, System.EventArgs e)
    {
      // Passing true resets the old color as well; palette picks below pass false so the old color
      // stays for comparison.
      SetColor(oldColor.Color, true);
    }

    private void palette_ColorItemClicked(Palette palette, ColorItem colorItem)
    {
      SetColor(colorItem.Color, false);
    }

   

    /// <summary>
    /// Starts true so the swatch colors set in InitializeComponent do not go through SetColor.
    /// </summary>
    private bool newColorChangedByMe = true;
    private void newColor_ColorChanged(object sender, System.EventArgs e)
    {
      // Changes from outside this class go through SetColor so the fields follow, but leave the
      // old color as it was.
      if (!newColorChangedByMe) SetColor(newColor.Color, false);
    }
  }
}
