using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.Linq;
using System.Reflection;
using System.Windows.Forms;
using Zalrafen.Kernel;
using Zalrafen.Kernel.CModel;
using Zalrafen.Kernel.Gfx;
using Zalrafen.Designer.Shared;

namespace Zalrafen.Designer
{
    /// <summary>
    /// Texture shading editor window (a tool window the main form owns): edits the public fields of
    /// the VTextureShading value of the properties the property editor subscribes, and writes each
    /// change back to all of them.
    /// </summary>
    internal class TexShader : Form, ITextureShaderEditor
    {
        private readonly PropertyGrid grid = new PropertyGrid();
        private readonly Label lbNone = new Label();
        private readonly List<VPropertyDescriptor> targets = new List<VPropertyDescriptor>();
        private object value;

        public TexShader()
        {
            this.Name = "TexShader";
            this.Text = "Texture Shading Editor";
            this.FormBorderStyle = FormBorderStyle.SizableToolWindow;
            this.ShowInTaskbar = false;
            this.ClientSize = new System.Drawing.Size(300, 260);
            this.grid.Dock = DockStyle.Fill;
            this.grid.ToolbarVisible = false;
            this.grid.PropertyValueChanged += new PropertyValueChangedEventHandler(this.grid_PropertyValueChanged);
            this.lbNone.Dock = DockStyle.Fill;
            this.lbNone.TextAlign = System.Drawing.ContentAlignment.MiddleCenter;
            this.lbNone.Text = "No texture shading selected";
            this.Controls.Add(this.grid);
            this.Controls.Add(this.lbNone);
        }

        /// <summary>
        /// Null or no texture shading property clears the editor.
        /// </summary>
        public void Subscribe(VPropertyDescriptor[] vpds)
        {
            this.targets.Clear();
            if (vpds != null)
            {
                foreach (VPropertyDescriptor pd in vpds)
                {
                    if (pd != null && pd.PropertyType == typeof(VTextureShading)) this.targets.Add(pd);
                }
            }
            // A box of its own, so the grid's edits don't reach the targets' values before they are set.
            this.value = this.targets.Count > 0 ? (object)(VTextureShading)this.targets[0].GetValue(this.targets[0].Component) : null;
            this.grid.SelectedObject = this.value != null ? new Fields(this) : null;
            this.grid.Visible = this.value != null;
            this.lbNone.Visible = this.value == null;
        }

        private void grid_PropertyValueChanged(object s, PropertyValueChangedEventArgs e)
        {
            // The grid edits the fields of a boxed copy of the struct, which is then set on every target.
            foreach (VPropertyDescriptor pd in this.targets)
            {
                pd.SetValue(pd.Component, (VTextureShading)this.value);
            }
        }

        /// <summary>The user's close only hides the window, so View > Texture Shading Editor can show it again.</summary>
        protected override void OnFormClosing(FormClosingEventArgs e)
        {
            if (e.CloseReason == CloseReason.UserClosing)
            {
                e.Cancel = true;
                this.Hide();
            }
            base.OnFormClosing(e);
        }

        /// <summary>The grid's rows: the shading's public fields, each read from and written into the editor's boxed value.</summary>
        private class Fields : CustomTypeDescriptor
        {
            private readonly TexShader editor;

            public Fields(TexShader editor) { this.editor = editor; }

            public override PropertyDescriptorCollection GetProperties(Attribute[] attributes) { return GetProperties(); }

            public override PropertyDescriptorCollection GetProperties()
            {
                return new PropertyDescriptorCollection(typeof(VTextureShading).GetFields(BindingFlags.Public | BindingFlags.Instance)
                    .Select(f => (PropertyDescriptor)new Field(this.editor, f)).ToArray());
            }

            public override object GetPropertyOwner(PropertyDescriptor pd) { return this; }
        }

        private class Field : PropertyDescriptor
        {
            private readonly TexShader editor;
            private readonly FieldInfo field;

            public Field(TexShader editor, FieldInfo field) : base(field.Name, null)
            {
                this.editor = editor;
                this.field = field;
            }

            public override Type ComponentType { get { return typeof(Fields); } }
            public override Type PropertyType { get { return this.field.FieldType; } }
            public override bool IsReadOnly { get { return false; } }
            public override bool CanResetValue(object component) { return false; }
            public override void ResetValue(object component) { }
            public override bool ShouldSerializeValue(object component) { return false; }
            public override object GetValue(object component) { return this.field.GetValue(this.editor.value); }
            public override void SetValue(object component, object value) { this.field.SetValue(this.editor.value, value); }
        }
    }
}
