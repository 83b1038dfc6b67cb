/*
 * Lets the user pick a texture font effect type from a list of descriptors and edit the chosen
 * effect in a hosted editor control, with a small preview image beside it. Setting
 * TextureFontEffect replaces the editor: the effect type's EditorAttribute names a Control class,
 * which is created, docked into pEffect and subscribed to. Picking a combo entry creates a fresh
 * effect through its descriptor and routes it through the same setter. Edits from either path
 * reach the owner through EffectModified.
 */
namespace Zalrafen.Designer.Fonts
{
  using System;
  using System.ComponentModel;
  using System.Drawing;
  using System.Windows.Forms;
  using Zalrafen.Fonts;

	public class VTextureFontEffectControl : UserControl
  {
    /// <summary>
    /// True while the TextureFontEffect setter runs, so the combo selection it makes does not loop
    /// back into cbEffect_SelectedIndexChanged.
    /// </summary>
    bool noEvents;
    private GroupBox gbLayer;
    private ComboBox cbEffect;
    private Panel pEffect;
    private Label lEffect;
    private PictureBox picPreview;
    private Panel panel1;
    private Panel panel2;
    private ITextureFontEffectEditor effectEditor = null;
    private ITextureFontEffect textureFontEffect;

    /// <summary>
    /// Required designer variable.
    /// </summary>
    private System.ComponentModel.Container components = null;

    public VTextureFontEffectControl()
    {
      // This call is required by the Windows.Forms Designer.
      InitializeComponent();

      this.cbEffect.BeginUpdate();
      this.cbEffect.Items.Clear();

      foreach (var item in Zalrafen.Fonts.VTextureFontStyle.GetEffectDescriptors())
      {
        this.cbEffect.Items.Add(item);
      }
      this.cbEffect.EndUpdate();
    }

    /// <summary>
    /// Forwards to the group box caption, and Browsable exposes it in the designer's property grid.
    /// </summary>
    [Browsable(true)]
    public override string Text
    {
      get
      {
        return this.gbLayer.Text;
      }
      set
      {
        this.gbLayer.Text = value;
      }
    }


    [Browsable(false),
    DesignerSerializationVisibility(DesignerSerializationVisibility.Hidden)]
    public ITextureFontEffect TextureFontEffect
    {
      get
      {
        return this.textureFontEffect;
      }
      set
      {
        this.noEvents = true;

        try
        {
          // The old editor is detached before disposal so it raises no more events into this
          // control; disposing a control also removes it from pEffect.
          if (effectEditor != null)
          {
            effectEditor.Effect = null;
            this.effectEditor.PreviewChanged -= this.effectEditor_PreviewChanged;
            this.effectEditor.EffectModified -= this.effectEditor_EffectModified;
            effectEditor.Dispose();
            effectEditor = null;
          }

          this.textureFontEffect = value;

          if (this.textureFontEffect != null)
          {
            // find Editor Attribute....
            var attributes = value.GetType().GetCustomAttributes(typeof(EditorAttribute), false);
            // An editor is created only when the first EditorAttribute's base type resolves to
            // ITextureFontEffectEditor and its editor type resolves, derives from Control and
            // implements that interface; otherwise the effect is kept with no editor and an empty,
            // hidden preview.
            if (attributes.Length > 0)
            {
              var att = (EditorAttribute) attributes[0];
              if (Type.GetType(att.EditorBaseTypeName) == typeof(ITextureFontEffectEditor))
              {
                var type = Type.GetType(att.EditorTypeName);
                if (type != null)
                {
                  if (type.IsSubclassOf(typeof(Control)) && typeof(ITextureFontEffectEditor).IsAssignableFrom(type))
                  {
                    Control control = (Control) Activator.CreateInstance(type);
                    this.effectEditor = (ITextureFontEffectEditor) control;
                    this.effectEditor.Effect = value;
                    control.Dock = DockStyle.Fill;
                    this.pEffect.Controls.Add(control);
                    effectEditor.PreviewChanged += this.effectEditor_PreviewChanged;
                    effectEditor.EffectModified += this.effectEditor_EffectModified;
                  }
                }
              }
            } 

            // Assigns the effect's runtime Type as the selection; noEvents keeps the resulting
            // change event from creating another effect.
            this.cbEffect.SelectedItem = this.textureFontEffect.GetType();
          }
          else
          {
            this.cbEffect.SelectedIndex = 0;
          }

          // Refreshes the preview from the new editor, or clears and hides it when there is none.
          this.effectEditor_PreviewChanged(this, EventArgs.Empty);
        }
        finally
        {
          // Cleared in finally so a failing editor construction cannot leave combo changes
          // permanently ignored.
          this.noEvents = false;
        }
      }
    }

    private void effectEditor_EffectModified(object sender, EventArgs e)
    {
      // The stored reference is refreshed from the editor's Effect before the owner is notified,
      // so a handler reading TextureFontEffect sees the editor's current value.
      this.textureFontEffect = effectEditor.Effect;
      this.OnEffectModified();
    }

    private void effectEditor_PreviewChanged(object sender, EventArgs e)
    {
      this.picPreview.Image = effectEditor == null ? null : this.effectEditor.Preview;
      picPreview.Visible = picPreview.Image != null;
    }

    public event EventHandler EffectModified;
    private void OnEffectModified()
    {
      if (EffectModified != null) EffectModified(this, EventArgs.Empty);
    }

    private void cbEffect_SelectedIndexChanged(object sender, EventArgs e)
    {
      if (noEvents) return;
      // A null selection or a non-descriptor item yields a null effect, which the setter turns
      // into selecting the first entry; either way the owner is told the effect changed.
      this.TextureFontEffect = (this.cbEffect.SelectedItem as VTextureFontEffectDescriptor)?.CreateInstance();
      this.OnEffectModified();
    }

    /// <summary> 
    /// Clean up any resources being used.
    /// </summary>
    protected override void Dispose(bool disposing)
    {
      if (disposing)
      {
        if (components != null)
        {
          components.Dispose();
        }
      }
      base.Dispose(disposing);
    }

    #region Component Designer generated code
    /// <summary> 
    /// Required method for Designer support - do not modify 
    /// the contents of this method with the code editor.
    /// </summary>
    private void InitializeComponent()
    {
      this.gbLayer = new System.Windows.Forms.GroupBox();
      this.pEffect = new System.Windows.Forms.Panel();
      this.panel2 = new System.Windows.Forms.Panel();
      this.picPreview = new System.Windows.Forms.PictureBox();
      this.panel1 = new System.Windows.Forms.Panel();
      this.cbEffect = new System.Windows.Forms.ComboBox();
      this.lEffect = new System.Windows.Forms.Label();
      this.gbLayer.SuspendLayout();
      this.panel2.SuspendLayout();
      ((System.ComponentModel.ISupportInitialize)(this.picPreview)).BeginInit();
      this.panel1.SuspendLayout();
      this.SuspendLayout();
      // 
      // gbLayer
      // 
      this.gbLayer.Controls.Add(this.pEffect);
      this.gbLayer.Controls.Add(this.panel2);
      this.gbLayer.Controls.Add(this.panel1);
      this.gbLayer.Dock = System.Windows.Forms.DockStyle.Fill;
      this.gbLayer.Location = new System.Drawing.Point(0, 0);
      this.gbLayer.Name = "gbLayer";
      this.gbLayer.Size = new System.Drawing.Size(300, 123);
      this.gbLayer.TabIndex = 1;
      this.gbLayer.TabStop = false;
      this.gbLayer.Text = "Front Layer";
      // 
      // pEffect
      // 
      this.pEffect.Dock = System.Windows.Forms.DockStyle.Fill;
      this.pEffect.Location = new System.Drawing.Point(58, 42);
      this.pEffect.Name = "pEffect";
      this.pEffect.Size = new System.Drawing.Size(239, 78);
      this.pEffect.TabIndex = 1;
      // 
      // panel2
      // 
      this.panel2.Controls.Add(this.picPreview);
      this.panel2.Dock = System.Windows.Forms.DockStyle.Left;
      this.panel2.Location = new System.Drawing.Point(3, 42);
      this.panel2.Name = "panel2";
      this.panel2.Size = new System.Drawing.Size(55, 78);
      this.panel2.TabIndex = 5;
      // 
      // picPreview
      // 
      this.picPreview.BackColor = System.Drawing.Color.Black;
      this.picPreview.Location = new System.Drawing.Point(0, 0);
      this.picPreview.Name = "picPreview";
      this.picPreview.Size = new System.Drawing.Size(48, 48);
      this.picPreview.TabIndex = 3;
      this.picPreview.TabStop = false;
      // 
      // panel1
      // 
      this.panel1.AutoSize = true;
      this.panel1.Controls.Add(this.cbEffect);
      this.panel1.Controls.Add(this.lEffect);
      this.panel1.Dock = System.Windows.Forms.DockStyle.Top;
      this.panel1.Location = new System.Drawing.Point(3, 16);
      this.panel1.Name = "panel1";
      this.panel1.Size = new System.Drawing.Size(294, 26);
      this.panel1.TabIndex = 4;
      // 
      // cbEffect
      // 
      this.cbEffect.DropDownStyle = System.Windows.Forms.ComboBoxStyle.DropDownList;
      this.cbEffect.FormattingEnabled = true;
      this.cbEffect.Location = new System.Drawing.Point(55, 2);
      this.cbEffect.Name = "cbEffect";
      this.cbEffect.Size = new System.Drawing.Size(121, 21);
      this.cbEffect.TabIndex = 0;
      this.cbEffect.SelectedIndexChanged += new System.EventHandler(this.cbEffect_SelectedIndexChanged);
      // 
      // lEffect
      // 
      this.lEffect.Location = new System.Drawing.Point(3, 1);
      this.lEffect.Name = "lEffect";
      this.lEffect.Size = new System.Drawing.Size(39, 21);
      this.lEffect.TabIndex = 2;
      this.lEffect.Text = "Effect";
      this.lEffect.TextAlign = System.Drawing.ContentAlignment.MiddleLeft;
      // 
      // VTextureFontEffectControl
      // 
      this.AutoScaleDimensions = new System.Drawing.SizeF(6F, 13F);
      this.AutoScaleMode = System.Windows.Forms.AutoScaleMode.Font;
      this.Controls.Add(this.gbLayer);
      this.Name = "VTextureFontEffectControl";
      this.Size = new System.Drawing.Size(300, 123);
      this.gbLayer.ResumeLayout(false);
      this.gbLayer.PerformLayout();
      this.panel2.ResumeLayout(false);
      ((System.ComponentModel.ISupportInitialize)(this.picPreview)).EndInit();
      this.panel1.ResumeLayout(false);
      this.ResumeLayout(false);

    }
    #endregion
  }
}
