/*
 * Edits a CFG_TextEdit settings object through a font picker and an input-method combo box, as one
 * page behind IConfigEditor. Activate keeps the object it is given and fills the controls from it.
 * From then on every font or IME change is written straight into that same object, and Deactivate
 * returns that reference. Reset restores the object's own defaults and then refills the controls.
 */
using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.Drawing;
using System.Data;
using System.Windows.Forms;

using Zalrafen.Kernel;

namespace Zalrafen.Designer
{
  using Zalrafen.Designer.Shared;
  /// <summary>
  /// Summary description for CP_TextEdit.
  /// </summary>
  [Description("General settings for the Text Editor")]
  public class CP_TextEdit : System.Windows.Forms.UserControl, IConfigEditor
	{
    #region Controls / Vars

    private System.Windows.Forms.FontDialog fontDialog1;
    private System.ComponentModel.Container components = null;

    /// <summary>
    /// Boxed ImeMode values, so the combo's SelectedItem can be cast straight back to ImeMode and
    /// matched by value against the stored mode.
    /// </summary>
    private static object[] IME = new object[]
			{
				ImeMode.NoControl,
				ImeMode.On,
				ImeMode.Off,
				ImeMode.Disable,
				ImeMode.Hiragana,
				ImeMode.Katakana,
				ImeMode.KatakanaHalf,
				ImeMode.AlphaFull,
				ImeMode.Alpha,
				ImeMode.HangulFull,
				ImeMode.Hangul,
				ImeMode.Close,
				ImeMode.OnHalf
			};
    private ToolTip toolTip1;
    private System.Windows.Forms.GroupBox gbSyntax;
    private System.Windows.Forms.GroupBox gbText;
    private System.Windows.Forms.ComboBox cbIME;
    private System.Windows.Forms.Button btTextFont;
    private System.Windows.Forms.TextBox tbTextFont;
    private System.Windows.Forms.Label lIME;
    private System.Windows.Forms.Label lTextFont;


    #endregion
    #region Init

    /// <summary>
    /// Creates a new CP_TextEdit instance.
    /// </summary>
    public CP_TextEdit()
		{
			// The combo is filled once here, so it always lists the same modes in this order
			// whichever config object is activated later.
			InitializeComponent();

			// Setup Controls
			cbIME.BeginUpdate();
			cbIME.Items.Clear();
			cbIME.Items.AddRange( IME );
			cbIME.EndUpdate();
		}

    /// <summary>
    /// Clean up any resources being used.
    /// </summary>
    protected override void Dispose( bool disposing )
    {
      if( disposing )
      {
        if( components != null )
        {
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
    private void InitializeComponent()
    {
      this.components = new System.ComponentModel.Container();
      System.ComponentModel.ComponentResourceManager resources = new System.ComponentModel.ComponentResourceManager(typeof(CP_TextEdit));
      this.gbSyntax = new System.Windows.Forms.GroupBox();
      this.gbText = new System.Windows.Forms.GroupBox();
      this.cbIME = new System.Windows.Forms.ComboBox();
      this.btTextFont = new System.Windows.Forms.Button();
      this.tbTextFont = new System.Windows.Forms.TextBox();
      this.lIME = new System.Windows.Forms.Label();
      this.lTextFont = new System.Windows.Forms.Label();
      this.fontDialog1 = new System.Windows.Forms.FontDialog();
      this.toolTip1 = new System.Windows.Forms.ToolTip(this.components);
      this.gbText.SuspendLayout();
      this.SuspendLayout();
      // 
      // gbSyntax
      // 
      this.gbSyntax.FlatStyle = System.Windows.Forms.FlatStyle.System;
      this.gbSyntax.Location = new System.Drawing.Point(8, 92);
      this.gbSyntax.Name = "gbSyntax";
      this.gbSyntax.Size = new System.Drawing.Size(256, 153);
      this.gbSyntax.TabIndex = 8;
      this.gbSyntax.TabStop = false;
      this.gbSyntax.Text = "Script / Expression / SyntaxEditor";
      this.gbSyntax.Visible = false;
      // 
      // gbText
      // 
      this.gbText.Controls.Add(this.cbIME);
      this.gbText.Controls.Add(this.btTextFont);
      this.gbText.Controls.Add(this.tbTextFont);
      this.gbText.Controls.Add(this.lIME);
      this.gbText.Controls.Add(this.lTextFont);
      this.gbText.FlatStyle = System.Windows.Forms.FlatStyle.System;
      this.gbText.Location = new System.Drawing.Point(8, 8);
      this.gbText.Name = "gbText";
      this.gbText.Size = new System.Drawing.Size(256, 78);
      this.gbText.TabIndex = 9;
      this.gbText.TabStop = false;
      this.gbText.Text = "Text Editor";
      // 
      // cbIME
      // 
      this.cbIME.DropDownStyle = System.Windows.Forms.ComboBoxStyle.DropDownList;
      this.cbIME.FormattingEnabled = true;
      this.cbIME.Location = new System.Drawing.Point(83, 45);
      this.cbIME.Name = "cbIME";
      this.cbIME.Size = new System.Drawing.Size(163, 21);
      this.cbIME.TabIndex = 3;
      this.toolTip1.SetToolTip(this.cbIME, "selecte the IME mode (Input Method Editor) for text editor inside Zalrafen Designer.\r\nSpecial languages like, Chinese require special IME settings depending on the used keyboards.");
      this.cbIME.SelectedIndexChanged += new System.EventHandler(this.cbIME_SelectedIndexChanged);
      // 
      // btTextFont
      // 
      this.btTextFont.Location = new System.Drawing.Point(221, 17);
      this.btTextFont.Name = "btTextFont";
      this.btTextFont.Size = new System.Drawing.Size(25, 23);
      this.btTextFont.TabIndex = 2;
      this.btTextFont.Text = "...";
      this.btTextFont.UseVisualStyleBackColor = true;
      this.btTextFont.Click += new System.EventHandler(this.btTextFont_Click);
      // 
      // tbTextFont
      // 
      this.tbTextFont.Location = new System.Drawing.Point(83, 19);
      this.tbTextFont.Name = "tbTextFont";
      this.tbTextFont.ReadOnly = true;
      this.tbTextFont.Size = new System.Drawing.Size(132, 20);
      this.tbTextFont.TabIndex = 1;
      this.toolTip1.SetToolTip(this.tbTextFont, resources.GetString("tbTextFont.ToolTip"));
      // 
      // lIME
      // 
      this.lIME.AutoSize = true;
      this.lIME.Location = new System.Drawing.Point(16, 48);
      this.lIME.Name = "lIME";
      this.lIME.Size = new System.Drawing.Size(59, 13);
      this.lIME.TabIndex = 0;
      this.lIME.Text = "IME Mode:";
      // 
      // lTextFont
      // 
      this.lTextFont.AutoSize = true;
      this.lTextFont.Location = new System.Drawing.Point(16, 22);
      this.lTextFont.Name = "lTextFont";
      this.lTextFont.Size = new System.Drawing.Size(31, 13);
      this.lTextFont.TabIndex = 0;
      this.lTextFont.Text = "Font:";
      // 
      // CP_TextEdit
      // 
      this.Controls.Add(this.gbText);
      this.Controls.Add(this.gbSyntax);
      this.Name = "CP_TextEdit";
      this.Size = new System.Drawing.Size(272, 248);
      this.gbText.ResumeLayout(false);
      this.gbText.PerformLayout();
      this.ResumeLayout(false);

    }
    #endregion

    #endregion

    public void Activate(object data)
    {
      // Only a CFG_TextEdit is accepted; anything else, null included, throws before the stored
      // object is replaced, so the previous object and controls stay as they were.
      if (!(data is CFG_TextEdit)) throw new ArgumentException("No Config Data");
      this.textEdit = (CFG_TextEdit)data;
      UpdateAll();
    }

    public void Reset()
    {
      // Before the first Activate there is no object to reset, so the call does nothing.
      if (this.textEdit != null)
      {
        this.textEdit.Reset();
        UpdateAll();
      }
    }

    public object Deactivate()
    {
      return this.textEdit;
    }

    private void UpdateAll()
    {
      tbTextFont.Text = this.textEdit.TextEditFont;
      // Assigning the selection raises SelectedIndexChanged, which writes the mode back into the
      // same object.
      cbIME.SelectedItem = this.textEdit.TextEditImeMode;
    }


    private void btTextFont_Click(object sender, EventArgs e)
    {
      try
      {
        // Seeds the dialog with the current font, so Cancel leaves the object untouched; after OK
        // the text box shows the object's own string form of the font, not the dialog's.
        fontDialog1.Font = this.textEdit.GetTextEditFont();
        if (fontDialog1.ShowDialog(this.TopLevelControl) == DialogResult.OK)
        {
          this.textEdit.SetTextEditFont(fontDialog1.Font);
          this.tbTextFont.Text = this.textEdit.TextEditFont;
        }
      }
      catch
      {
      }
    }

    private void cbIME_SelectedIndexChanged(object sender, EventArgs e)
    {
      try
      {
        this.textEdit.TextEditImeMode = (ImeMode)cbIME.SelectedItem;
      }
      catch
      {
      }
    }

    private CFG_TextEdit textEdit = null;
  }
}
