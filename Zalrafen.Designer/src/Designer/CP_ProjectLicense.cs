/*
 * Edits the project licence section as one settings page. A read-only path box with Browse and
 * Remove buttons chooses the licence file, and two SignSceneList controls hold when scenes are
 * signed and when the Designer asks first. The chosen file is kept in the file field as a Uri,
 * apart from the section object, until Deactivate copies it, together with both list values, into
 * the CFG_ProjectLicense object and returns that object. Activate and Reset load the object's
 * values through ShowFile, which keeps the field and the text box in step.
 */
using System;
using System.ComponentModel;
using System.Drawing;
using System.Windows.Forms;
using Zalrafen.Kernel;
using static Zalrafen.Kernel.Sys.ProjectConfig;

namespace Zalrafen.Designer
{
    /// <summary>
    /// Config page for the project licence (CFG_ProjectLicense): the project licence file whose key signs the
    /// project's scenes, when scenes are signed, and in which exports the Designer asks first. The page only
    /// names the file; the kernel reads it when it signs.
    /// </summary>
    [Description("The project licence file that signs the project's scenes, and when they are signed")]
    public class CP_ProjectLicense : UserControl, IConfigEditor
    {
        private TextBox tbFile;
        private Button btBrowse;
        private Button btRemove;
        private SignSceneList lWhen;
        private SignSceneList lAsk;
        private CFG_ProjectLicense license;
        /// <summary>
        /// This is the file chosen on the page, or null for none. The text box only displays it.
        /// </summary>
        private Uri file;

        public CP_ProjectLicense()
        {
            this.Controls.Add(new Label { Location = new Point(8, 8), Size = new Size(256, 16), Text = "Project licence file" });
            // The box is read-only, so the path changes only through the buttons, which keep the
            // file field in step.
            this.tbFile = new TextBox { Location = new Point(8, 26), Size = new Size(256, 20), Name = "tbFile", ReadOnly = true };
            this.btBrowse = new Button { Location = new Point(108, 52), Size = new Size(75, 23), Name = "btBrowse", Text = "Browse...", UseVisualStyleBackColor = true };
            this.btBrowse.Click += new EventHandler(this.btBrowse_Click);
            this.btRemove = new Button { Location = new Point(189, 52), Size = new Size(75, 23), Name = "btRemove", Text = "Remove", UseVisualStyleBackColor = true };
            this.btRemove.Click += new EventHandler(this.btRemove_Click);
            this.Controls.Add(new Label { Location = new Point(8, 84), Size = new Size(256, 16), Text = "Sign scenes when" });
            this.lWhen = new SignSceneList(false) { Location = new Point(8, 102), Size = new Size(256, 68), Name = "lWhen" };
            this.Controls.Add(new Label { Location = new Point(8, 176), Size = new Size(256, 16), Text = "Ask before signing when" });
            this.lAsk = new SignSceneList(true) { Location = new Point(8, 194), Size = new Size(256, 36), Name = "lAsk" };
            this.Controls.AddRange(new Control[] { this.tbFile, this.btBrowse, this.btRemove, this.lWhen, this.lAsk });
            this.Name = "CP_ProjectLicense";
            this.Size = new Size(272, 248);
        }

        private void btBrowse_Click(object sender, EventArgs e)
        {
            using (var dialog = new OpenFileDialog { Title = "Project Licence File", Filter = "Project licence (*.vpl)|*.vpl|All files (*.*)|*.*" })
            {
                // A cancelled dialog leaves the current file as it was.
                if (dialog.ShowDialog(this) == DialogResult.OK)
                    ShowFile(new Uri(dialog.FileName));
            }
        }

        private void btRemove_Click(object sender, EventArgs e)
        {
            // Clears both the field and the box, so Deactivate then stores null.
            ShowFile(null);
        }

        private void ShowFile(Uri uri)
        {
            file = uri;
            // A file URI shows as its local path, any other URI as its full text, and null as an
            // empty box.
            tbFile.Text = uri == null ? "" : uri.IsFile ? uri.LocalPath : uri.ToString();
        }

        public void Activate(object data)
        {
            if (!(data is CFG_ProjectLicense))
                throw new ArgumentException("No Config Data");
            license = (CFG_ProjectLicense)data;
            UpdateAll();
        }

        public void Reset()
        {
            // Before any Activate there is no section to reset.
            if (license != null)
            {
                license.Reset();
                UpdateAll();
            }
        }

        public object Deactivate()
        {
            // The field, not the box text, is what gets stored, so a file chosen on the page
            // reaches the section only here.
            license.VPL_File = file;
            license.SignSceneWhen = lWhen.Value;
            license.SignSceneAsk = lAsk.Value;
            return license;
        }

        private void UpdateAll()
        {
            // This goes through ShowFile so that both the field and the box take the stored file.
            ShowFile(license.VPL_File);
            lWhen.Value = license.SignSceneWhen;
            lAsk.Value = license.SignSceneAsk;
        }
    }
}
