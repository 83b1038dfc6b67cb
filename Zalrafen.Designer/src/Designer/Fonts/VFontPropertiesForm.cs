using System;
using System.ComponentModel;
using System.Drawing;
using System.Linq;
using System.Windows.Forms;
using Zalrafen.Fonts;
using Zalrafen.Kernel;
using Zalrafen.Kernel.IO;

namespace Zalrafen.Designer.Fonts
{
    /// <summary>
    /// Edits font properties (a typeface, texture or mesh style) in the editor that the properties'
    /// type names (its IFontPropertiesEditor). With presets, a list on the left picks the preset of
    /// the type to edit; edits are written into the presets handed in.
    /// </summary>
    public sealed class VFontPropertiesForm : Form
    {
        private readonly ListBox lbPresets = new ListBox();
        private readonly Panel pnEditor = new Panel();
        private readonly UriManager uriManager;
        private readonly VFontPropertiesRefCollection presets;
        private IFontPropertiesEditor editor;
        private string editedName;

        private VFontPropertiesForm(UriManager uriManager, VFontPropertiesRefCollection presets, VFontPresetType presetType)
        {
            this.uriManager = uriManager;
            this.presets = presets;
            Text = presetType + " Presets";
            StartPosition = FormStartPosition.CenterParent;
            MinimizeBox = ShowInTaskbar = false;
            ClientSize = new Size(presets == null ? 520 : 700, 480);

            var buttons = new Panel { Dock = DockStyle.Bottom, Width = ClientSize.Width, Height = 40 };
            var btOk = new Button { Text = "OK", Anchor = AnchorStyles.Right | AnchorStyles.Top };
            var btCancel = new Button { Text = "Cancel", DialogResult = DialogResult.Cancel, Anchor = AnchorStyles.Right | AnchorStyles.Top };
            btOk.SetBounds(ClientSize.Width - 168, 8, 75, 24);
            btCancel.SetBounds(ClientSize.Width - 87, 8, 75, 24);
            btOk.Click += delegate { Finish(); };
            buttons.Controls.AddRange(new Control[] { btOk, btCancel });
            AcceptButton = btOk;
            CancelButton = btCancel;

            pnEditor.Dock = DockStyle.Fill;
            Controls.Add(pnEditor);
            if (presets != null)
            {
                lbPresets.Dock = DockStyle.Left;
                lbPresets.Width = 180;
                lbPresets.Items.AddRange(presets.Names.OrderBy(n => n).ToArray());
                lbPresets.SelectedIndexChanged += delegate { ShowPreset(lbPresets.SelectedItem as string); };
                Controls.Add(lbPresets);
            }
            Controls.Add(buttons);
        }

        /// <summary>Puts an editor for <paramref name="properties"/> in the form; false when its type has none.</summary>
        private bool ShowProperties(VFontProperties properties)
        {
            CloseEditor();
            if (properties == null) return false;
            editor = TypeDescriptor.GetEditor(properties, typeof(IFontPropertiesEditor)) as IFontPropertiesEditor;
            if (editor == null) return false;
            // TypeDescriptor hands out one editor per type, and CloseEditor disposes it: the form makes its own.
            editor = (IFontPropertiesEditor)Activator.CreateInstance(editor.GetType());
            editor.UriManager = uriManager;
            editor.FontProperties = properties;
            editor.EditDone += delegate { Finish(); };
            var c = (Control)editor;
            c.Dock = DockStyle.Fill;
            pnEditor.Controls.Add(c);
            return true;
        }

        private void ShowPreset(string name)
        {
            if (name == editedName) return;
            Keep();
            editedName = name;
            ShowProperties(name == null ? null : presets[name]);
        }

        /// <summary>Writes the edited preset back into the presets.</summary>
        private void Keep()
        {
            if (editor != null && editedName != null && editor.FontProperties != null)
                presets[editedName] = editor.FontProperties;
        }

        private void Finish()
        {
            if (editor != null && !editor.DialogOk()) return;
            if (presets != null) Keep();
            DialogResult = DialogResult.OK;
        }

        private void CloseEditor()
        {
            if (editor == null) return;
            pnEditor.Controls.Remove((Control)editor);
            editor.Dispose();
            editor = null;
        }

        protected override void Dispose(bool disposing)
        {
            if (disposing) CloseEditor();
            base.Dispose(disposing);
        }

        /// <summary>
        /// Edits the presets of <paramref name="presetType"/> in <paramref name="presets"/>, starting
        /// with the one <paramref name="data"/> names; on OK <paramref name="data"/> refers to the
        /// preset shown last.
        /// </summary>
        public static bool ShowDialog(UriManager uriManager, IWin32Window owner, VFontPresets presets, ref VFontPropertiesRef data, VFontPresetType presetType)
        {
            VFontPropertiesRefCollection col = presets == null ? null : presets[presetType];
            if (col == null) return false;
            using (var form = new VFontPropertiesForm(uriManager, col, presetType))
            {
                if (data.HasName && col.HasPreset(data.Name))
                    form.lbPresets.SelectedItem = data.Name;
                else if (form.lbPresets.Items.Count > 0)
                    form.lbPresets.SelectedIndex = 0;
                if (form.ShowDialog(owner) != DialogResult.OK) return false;
                if (form.editedName != null)
                    data = new VFontPropertiesRef(form.editedName, col[form.editedName]);
                return true;
            }
        }

        /// <summary>
        /// Edits the properties that <paramref name="data"/> stands for (its preset's, looked up in
        /// the project, or its own); on OK <paramref name="data"/> carries the edited properties
        /// without a preset name.
        /// </summary>
        public static bool ShowDialog(UriManager uriManager, ref VFontPropertiesRef data, VFontPresetType presetType)
        {
            VFontProperties props = data.Properties;
            if (data.HasName && uriManager != null && uriManager.ProjectFile != null)
            {
                var col = uriManager.ProjectFile.Config.Fonts.FontPresets[presetType];
                if (col != null && col.HasPreset(data.Name)) props = col[data.Name];
            }
            if (props == null) return false;
            using (var form = new VFontPropertiesForm(uriManager, null, presetType))
            {
                if (!form.ShowProperties(props.Clone())) return false;
                if (form.ShowDialog(VDesignerOwner) != DialogResult.OK) return false;
                data = new VFontPropertiesRef(form.editor.FontProperties);
                return true;
            }
        }

        private static IWin32Window VDesignerOwner
        {
            get { return Zalrafen.Designer.Shared.VDesigner.ZalrafenDesigner == null ? null : Zalrafen.Designer.Shared.VDesigner.ZalrafenDesigner.MainForm; }
        }
    }
}
