/*
 * Edits an emoji configuration section as one page of the settings dialog. Activate keeps the
 * CFG_Emojis object it is given and copies its font name and flags into the controls. Deactivate
 * writes the controls back into that same object and returns it. Reset restores the object's
 * defaults and shows them again. The page holds only the object from the last Activate, so
 * Deactivate needs an Activate before it. The font list is filled once, from the files found in
 * the Emojis folder when the page is built, but the box also accepts a typed name.
 */
using System;
using System.ComponentModel;
using System.Drawing;
using System.IO;
using System.Linq;
using System.Windows.Forms;
using Zalrafen.Fonts;
using Zalrafen.Kernel;
using Zalrafen.Kernel.IO;
using static Zalrafen.Kernel.Sys.ProjectConfig;

namespace Zalrafen.Designer
{
    /// <summary>
    /// Config page for the emojis (CFG_Emojis) of the project's block and scroll texts: the emoji font file, a
    /// name in the Emojis folder (IOConstants.EMOJIS), and the characters that stay text.
    /// </summary>
    [Description("The emoji font of the project's texts, and the characters that are never drawn as emojis")]
    public class CP_Emojis : UserControl, IConfigEditor
    {
        private ComboBox cbFile;
        private CheckBox cbNoDigits;
        private CheckBox cbNo8BitASCII;
        private CheckBox cbNoTrademark;
        private CFG_Emojis emojis;

        public CP_Emojis()
        {
            this.Controls.Add(new Label { Location = new Point(8, 8), Size = new Size(256, 16), Text = "Emoji font (in " + IOConstants.EMOJIS + ")" });
            this.cbFile = new ComboBox { Location = new Point(8, 26), Size = new Size(256, 21), Name = "cbFile" };
            // Without the folder the list stays empty and a name can still be typed. Only file
            // names are listed, without the folder path, so picking an entry stores just the name.
            if (Directory.Exists(IOConstants.EMOJIS))
                this.cbFile.Items.AddRange(Directory.GetFiles(IOConstants.EMOJIS).Select(Path.GetFileName).ToArray());
            this.cbNoDigits = new CheckBox { Location = new Point(8, 60), Size = new Size(256, 24), Name = "cbNoDigits", Text = "No emojis for digits" };
            this.cbNo8BitASCII = new CheckBox { Location = new Point(8, 86), Size = new Size(256, 24), Name = "cbNo8BitASCII", Text = "No emojis for 8-bit ASCII characters" };
            this.cbNoTrademark = new CheckBox { Location = new Point(8, 112), Size = new Size(256, 24), Name = "cbNoTrademark", Text = "No emoji for the trademark sign" };
            this.Controls.AddRange(new Control[] { this.cbFile, this.cbNoDigits, this.cbNo8BitASCII, this.cbNoTrademark });
            this.Name = "CP_Emojis";
            this.Size = new Size(272, 248);
        }

        public void Activate(object data)
        {
            if (!(data is CFG_Emojis))
                throw new ArgumentException("No Config Data");
            // The section object is kept, not copied, so Deactivate writes into this same
            // instance.
            emojis = (CFG_Emojis)data;
            UpdateAll();
        }

        public void Reset()
        {
            // Before any Activate there is nothing to reset.
            if (emojis != null)
            {
                // Reset changes the section's values in place, so the controls must be read from
                // it again.
                emojis.Reset();
                UpdateAll();
            }
        }

        public object Deactivate()
        {
            // No name, no emoji font: the texts load none.
            emojis.Filename = string.IsNullOrWhiteSpace(cbFile.Text) ? null : cbFile.Text.Trim();
            // Each checked box adds its flag, and with none checked the result is EmojiFlags.None.
            // For example, with digits and trademark checked, Flags becomes NoDigits |
            // NoTrademark.
            emojis.Flags = (cbNoDigits.Checked ? EmojiFlags.NoDigits : EmojiFlags.None)
                | (cbNo8BitASCII.Checked ? EmojiFlags.No8BitASCII : EmojiFlags.None)
                | (cbNoTrademark.Checked ? EmojiFlags.NoTrademark : EmojiFlags.None);
            return emojis;
        }

        private void UpdateAll()
        {
            // A null name shows as an empty box, which Deactivate turns back into null.
            cbFile.Text = emojis.Filename ?? "";
            // Each box shows one bit of Flags. Deactivate rebuilds Flags from these three boxes
            // alone.
            cbNoDigits.Checked = (emojis.Flags & EmojiFlags.NoDigits) != 0;
            cbNo8BitASCII.Checked = (emojis.Flags & EmojiFlags.No8BitASCII) != 0;
            cbNoTrademark.Checked = (emojis.Flags & EmojiFlags.NoTrademark) != 0;
        }
    }
}
