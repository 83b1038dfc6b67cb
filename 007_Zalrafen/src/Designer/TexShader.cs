using System;
using System.Collections.Generic;
using System.Windows.Forms;
using Zalrafen.Kernel;
using Zalrafen.Kernel.CModel;
using Zalrafen.Kernel.Gfx;
using Zalrafen.Designer.Shared;

namespace Zalrafen.Designer
{
    /// <summary>
    /// Texture shading editor window: edits the VTextureShading value of the properties the
    /// property editor subscribes, and writes each change back to all of them.
    /// </summary>
    internal class TexShader : UserControl, ITextureShaderEditor
    {
        private readonly PropertyGrid grid = new PropertyGrid();
        private readonly Label lbNone = new Label();
        private readonly List<VPropertyDescriptor> targets = new List<VPropertyDescriptor>();
        private object value;

        public TexShader()
        {
            this.Name = "TexShader";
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
            this.value = this.targets.Count > 0 ? this.targets[0].GetValue(this.targets[0].Component) : null;
            this.grid.SelectedObject = this.value;
            this.grid.Visible = this.value != null;
            this.lbNone.Visible = this.value == null;
        }

        private void grid_PropertyValueChanged(object s, PropertyValueChangedEventArgs e)
        {
            // The grid edits a boxed copy of the struct, which is then set on every target.
            this.value = this.grid.SelectedObject;
            foreach (VPropertyDescriptor pd in this.targets)
            {
                pd.SetValue(pd.Component, this.value);
            }
        }
    }
}
