/*
 * Shows a "Press Key" caption above a nested label that records one keystroke. The label catches
 * key-down messages before normal processing and merges the virtual-key code with the modifier
 * keys held at that moment into a Keys value. It shows that value as text through the Keys type
 * converter. Focus changes trigger a repaint, so a red frame appears only while the label has
 * focus, and a click gives it focus.
 */
namespace Zalrafen.Designer
{
  using System;
  using System.Drawing;
  using System.Drawing.Design;
  using System.ComponentModel;
  using System.ComponentModel.Design;
  using System.Windows.Forms;
  using System.Windows.Forms.Design;

  internal class KeyTypeEditorPopup : UserControl
  {
    private System.Windows.Forms.Label label;
    public KeyInputLabel keyInput;

    private System.ComponentModel.Container components = null;

    public KeyTypeEditorPopup()
    {
      // This call is required by the Windows.Forms Designer.
      InitializeComponent();
    }

    protected override void Dispose( bool disposing )
    {
      if( disposing && components != null )
      {
        components.Dispose();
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
      this.label = new System.Windows.Forms.Label();
      this.keyInput = new KeyInputLabel();
      this.SuspendLayout();
      // 
      // label
      // 
      this.label.BackColor = System.Drawing.SystemColors.ActiveCaption;
      this.label.Dock = System.Windows.Forms.DockStyle.Top;
      this.label.ForeColor = System.Drawing.SystemColors.ActiveCaptionText;
      this.label.Location = new System.Drawing.Point(0, 0);
      this.label.Name = "label";
      this.label.Size = new System.Drawing.Size(168, 16);
      this.label.TabIndex = 0;
      this.label.Text = "Press Key";
      this.label.TextAlign = System.Drawing.ContentAlignment.MiddleCenter;
      // 
      // keyInput
      // 
      this.keyInput.BackColor = System.Drawing.SystemColors.Window;
      this.keyInput.BorderStyle = System.Windows.Forms.BorderStyle.FixedSingle;
      this.keyInput.Dock = System.Windows.Forms.DockStyle.Fill;
      this.keyInput.Key = System.Windows.Forms.Keys.None;
      this.keyInput.Location = new System.Drawing.Point(0, 16);
      this.keyInput.Name = "keyInput";
      this.keyInput.Size = new System.Drawing.Size(168, 24);
      this.keyInput.TabIndex = 1;
      this.keyInput.TabStop = true;
      this.keyInput.Text = "None";
      this.keyInput.TextAlign = System.Drawing.ContentAlignment.MiddleCenter;
      // 
      // KeyTypeEditorPopup
      // 
      this.Controls.Add(this.keyInput);
      this.Controls.Add(this.label);
      this.Name = "KeyTypeEditorPopup";
      this.Size = new System.Drawing.Size(168, 40);
      this.ResumeLayout(false);

    }
    #endregion


    internal class KeyInputLabel : System.Windows.Forms.Label
    {
      private System.Windows.Forms.Keys key;
      private System.ComponentModel.TypeConverter tc;

      public System.Windows.Forms.Keys Key
      {
        get { return key; }

        set 
        { 
          key = value;
          Invalidate();
        }
      }

      public override string Text
      {
        // Text is always derived from key, and the empty setter drops any assignment, so the
        // designer's "None" text has no effect.
        get { return tc.ConvertToInvariantString(key); }
        set { }
      }

      public KeyInputLabel()
      {
        // Plain labels cannot take focus; these styles make it focusable and clickable, which it
        // needs in order to receive key messages.
        SetStyle(ControlStyles.Selectable, true);
        SetStyle(ControlStyles.StandardClick, true);
        this.TabStop = true;

        tc = TypeDescriptor.GetConverter(typeof(Keys));
      }

      public override bool PreProcessMessage(ref Message msg)
      {
        switch (msg.Msg)
        {
          // The system variant carries Alt combinations, so both key-down messages must be
          // captured.
          case (int)NativeMethods.WindowMessage.KeyDown:
          case (int)NativeMethods.WindowMessage.SystemKeyDown:
            // For example, pressing A (WParam 0x41) with Control held gives Keys.A | Keys.Control.
            Key = (Keys)((int)msg.WParam | (int)ModifierKeys);
            return true; 

          // Key-up messages are marked handled without changing Key, so releasing keys keeps the
          // recorded combination.
          case (int)NativeMethods.WindowMessage.KeyUp:
          case (int)NativeMethods.WindowMessage.SystemKeyUp:
            return true;
        }

        return base.PreProcessMessage(ref msg);
      }

      protected override void OnGotFocus(EventArgs e)
      {
        Invalidate();
        base.OnGotFocus (e);
      }
    
      protected override void OnLostFocus(EventArgs e)
      {
        Invalidate();
        base.OnLostFocus (e);
      }

      protected override void OnPaint(PaintEventArgs e)
      {
        base.OnPaint (e);

        if (Focused)
        {
          Rectangle r = ClientRectangle;
          // DrawRectangle spans Width+1 by Height+1 pixels, so shrinking by one keeps the right
          // and bottom edges visible.
          r.Width--;
          r.Height--;
          e.Graphics.DrawRectangle(Pens.Red, r);
        }
      }

      protected override void OnClick(EventArgs e)
      {
        Focus();
        base.OnClick (e);
      }
    }
  }
}
