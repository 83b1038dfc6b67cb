/*
 * Runs a modal four-page wizard that edits a cloned ProjectConfig and gives it back only when the
 * user finishes. The static ShowDialog builds the form: the constructor tags the aspect presets,
 * and Init fills the controls from the config and the registry, builds the side labels and caches
 * each tab page's content. SetPage moves the cached content into pContent, recolours the side
 * labels and calls ValidateUI, which alone decides whether Next is enabled; entering the summary
 * page also runs UpdateSummary. Finish copies every control value back into the clone, sets
 * DialogResult to OK and closes, and ShowDialog then returns the clone and the chosen folder.
 * LoadIcon is a static helper that turns a custom icon file into a padded 48x48 image.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Text;
using System.Windows.Forms;
using Zalrafen.Kernel.Sys;
using System.Drawing;
using System.IO;
using Microsoft.Win32;
using Zalrafen.Kernel;
using System.ComponentModel;
using System.Reflection;
using Zalrafen.Kernel.Tools;
using Atalasoft.Imaging;
using Atalasoft.Imaging.ImageProcessing;
using Atalasoft.Imaging.ImageProcessing.Transforms;

namespace Zalrafen.Designer
{
    /// <summary>
    /// The constructor is private, so instances are made only through the static ShowDialog. The
    /// tabs control stays invisible and serves only as the source of the page panels that SetPage
    /// shows in pContent.
    /// </summary>
    internal class CreateProjectWizard : Form
    {
        #region Wizard Pages

        /// <summary>
        /// Indexed by tbAntialias.Value, whose range is 0..2 (Maximum = 2).
        /// </summary>
        private string[] qualities = { "low",
                                       "medium",
                                       "best" };

        /// <summary>
        /// These are indices into pageLabels and pageContents, which follow the tab page order in
        /// tabs. Reordering tab pages shifts their meaning.
        /// </summary>
        const int PAGE_NAME         = 0;
        /// <summary>
        /// Index 1 is the page left out when BroadcastFeatures is set, so ValidateUI's case for it
        /// is then never reached.
        /// </summary>
        const int PAGE_RENDERING    = 1;
        /// <summary>
        /// The culture page sits at index 2 whether or not the rendering page is shown, because
        /// skipped pages keep a null slot.
        /// </summary>
        const int PAGE_CULTURE      = 2;
        /// <summary>
        /// Index 3 is both the last page and the summary, so the Finish label and the Finish action
        /// fall on the same page.
        /// </summary>
        const int PAGE_SUMMARY      = 3;
        #endregion
                
        #region Code

        /// <summary>
        /// Counts tab pages including null placeholders, so SetPage's clamp to 0..pageCount-1 spans
        /// the skipped slot too; with four tab pages it is 4.
        /// </summary>
        private int pageCount;
        /// <summary>
        /// One side label per tab page, null where a page is skipped; SetPage paints the current
        /// one in colorBold and the rest in colorNormal.
        /// </summary>
        private List<Label> pageLabels = new List<Label>();
        /// <summary>
        /// The cached first control of each tab page, or null for a skipped or empty page; SetPage
        /// recurses past null entries.
        /// </summary>
        private List<Control> pageContents = new List<Control>();
        /// <summary>
        /// Shared by every side label built in Init, so it must be created before Init runs.
        /// </summary>
        private Font fontBold;
        /// <summary>
        /// Colour of the current page's side label; Init also uses it as each label's starting
        /// colour.
        /// </summary>
        private Color colorBold;
        /// <summary>
        /// Colour of every side label other than the current one.
        /// </summary>
        private Color colorNormal;
        /// <summary>
        /// -1 means no page is shown yet, so the first SetPage(1) lands on page 0 and counts as a
        /// change.
        /// </summary>
        private int page = -1;
        /// <summary>
        /// The clone being edited; Finish writes into it and ShowDialog returns this same object on
        /// OK.
        /// </summary>
        private ProjectConfig cfg;

        /// <summary>
        /// cats fills the category list, cfg seeds the controls and lastProjectPath seeds the
        /// folder box; each of the three may be null.
        /// </summary>
        private CreateProjectWizard(string[] cats, ProjectConfig cfg, string lastProjectPath)
        {
            // The wizard works on a clone, so cancelling leaves the caller's config unchanged. A
            // null config starts from defaults.
            this.cfg = cfg == null ? new ProjectConfig() : (ProjectConfig)cfg.Clone();

            // Has to run before the tags and Init below, since both use the controls it creates.
            InitializeComponent();

            // Preset pixel sizes for each ratio, for example 16:9 as 1280x720. Init and
            // UpdateSummary compare the current size against these tags, and
            // rAspect_CheckedChanged copies them into the numeric fields.
            rAspect_4_3.Tag = new Point(1024, 768);
            rAspect_5_4.Tag = new Point(1280, 1024);
            rAspect_16_9.Tag = new Point(1280, 720);
            rAspect_16_10.Tag = new Point(1680, 1050);

            // Font and colours are set before Init because Init's label loop reads all three.
            fontBold = new Font("Arial", 9, FontStyle.Bold);
            colorBold = Color.Black;
            colorNormal = Color.DarkGray;
            
            // Runs last, so the preset tags, font and colours already exist when Init compares
            // sizes and builds labels.
            Init(cats, lastProjectPath);

        }
        /// <summary>
        /// Returns null when the key is absent or the value is missing or not a string.
        /// </summary>
        private string GetHKLMString(string subkey, string name)
        {
            RegistryKey key;
            // Reads from the machine-wide hive, not the current user's; the key opened here is
            // read once and then left.
            key = Registry.LocalMachine.OpenSubKey(subkey);
            if (key == null) return null;
            return key.GetValue(name) as string;
        }

        private void Init(string[] cats, string lastProjectPath)
        {
            // Both values come from the same Windows NT CurrentVersion key; either may be null and
            // is then replaced by a fallback below.
            string userOrg = GetHKLMString("SOFTWARE\\Microsoft\\Windows NT\\CurrentVersion", "RegisteredOrganization");
            string userNam = GetHKLMString("SOFTWARE\\Microsoft\\Windows NT\\CurrentVersion", "RegisteredOwner");


            // The logged-on user name wins. The registered owner is used only when UserName is
            // null.
            tbAuthor.Text = SystemInformation.UserName ?? userNam ?? "";

            tbCopyright.Text = userOrg ?? "";


            // Separate from i because skipped tab pages get no label and must not leave a gap.
            int labelCounter = 0;
            for (int i = 0; i < tabs.TabPages.Count; i++)
            {
                // With BroadcastFeatures, tab page 1 is left out of the wizard. The null
                // placeholders keep list positions equal to tab indices, so the PAGE_ constants
                // still match. labelCounter counts only visible labels, so the side labels stack
                // without a gap. For example, the third visible label sits at y = 86 + 2 * 57 =
                // 200.
                if (Zalrafen.License.LicInfo.BroadcastFeatures && i == 1)
                {
                    pageLabels.Add(null);
                    pageContents.Add(null);
                }
                else
                {
                    // Each label takes the tab page's Text, so renaming a tab page renames its
                    // step in the side panel.
                    var label = new Label();
                    label.Font = fontBold;
                    label.Size = new Size(150, 38);
                    label.Location = new Point(12, 86 + labelCounter * 57);
                    label.Text = tabs.TabPages[i].Text;
                    label.ForeColor = colorBold;
                    // Added to pLeft beside its fixed controls, whose own positions don't depend
                    // on these labels.
                    pLeft.Controls.Add(label);
                    pageLabels.Add(label);
	
                    labelCounter++;

                    // The first control of each tab page is cached here because SetPage re-parents
                    // it into pContent, and after that the hidden tab page no longer holds it.
                    pageContents.Add(tabs.TabPages[i].Controls.Count > 0 ? tabs.TabPages[i].Controls[0] : null);
                }
            }
            pLeft.ResumeLayout();

            // Taken after the loop, so it includes the null placeholders and always equals the tab
            // page count.
            pageCount = pageLabels.Count;

            // The items are just the numbers 0..n-1; cbIcon_DrawItem and
            // cbIcon_SelectedIndexChanged use an item's index to pick from defaultIcons, so with
            // three images the items are 0, 1 and 2.
            for (int i = 0; i < defaultIcons.Images.Count; ++i)
                cbIcon.Items.Add(i);

            // Show first page

            page = -1;
            // Runs before the fields are filled, so page 0 validates an empty name. Setting
            // tbProjectName.Text below raises TextChanged and validates again.
            SetPage(1);
			

            // Init Controls

            cbCategory.Items.Clear();
            // The empty first entry lets the user keep the category blank; the combo is editable,
            // so free text is accepted too.
            cbCategory.Items.Add("");
            if (cats != null)
                cbCategory.Items.AddRange(cats);

            // Raises TextChanged, which re-runs ValidateUI for page 0 with the real name.
            tbProjectName.Text = cfg.General.Name;

            // Non-empty config values replace the registry defaults set above; empty ones leave
            // those defaults in place.
            if(cfg.General.Author != "")
                tbAuthor.Text = cfg.General.Author;
            if(cfg.General.Copyright != "")
                tbCopyright.Text = cfg.General.Copyright;

            // Setting Text works even for a category missing from cats, because the combo is not a
            // drop-down list.
            cbCategory.Text = cfg.General.Category;
            tbDescription.Text = cfg.Description.Description;
            // A custom icon from the config keeps cbIcon at no selection, so its edit area draws
            // pbIcon.Image.
            pbIcon.Image = cfg.General.Icon;
            // With no icon in the config, selecting index 0 fires cbIcon_SelectedIndexChanged,
            // which puts the first default icon into pbIcon.
            if (pbIcon.Image == null)
                cbIcon.SelectedIndex = 0;

            // Kept as a Point so it compares by value with the Point tags of the presets.
            Point size = new Point(cfg.DeviceConfig.SizeWidth, cfg.DeviceConfig.SizeHeight);

            // Checking a preset raises rAspect_CheckedChanged, which copies the preset's tag into
            // the numeric fields; for a match those are the same numbers written below.
            if ((Point)rAspect_4_3.Tag == size)
                rAspect_4_3.Checked = true;
            else if ((Point)rAspect_5_4.Tag == size)
                rAspect_5_4.Checked = true;
            else if ((Point)rAspect_16_9.Tag == size)
                rAspect_16_9.Checked = true;
            else if ((Point)rAspect_16_10.Tag == size)
                rAspect_16_10.Checked = true;
            else
                rAspect_Custom.Checked = true;

            // A 0x0 size matches no preset, so Custom is checked and the fields fall back to
            // 1024x768.
            if (!size.IsEmpty)
            {
                // Both stored dimensions must lie in 1..65536, the range set on the numeric
                // fields.
                numAspectW.Value = size.X;
                numAspectHeight.Value = size.Y;
            }
            else
            {
                numAspectW.Value = 1024;
                numAspectHeight.Value = 768;
            }

            // Custom's CheckedChanged only fires on a change. When a preset was checked above,
            // this call is what hides the custom width and height fields.
            rAspect_Custom_CheckedChanged(this, null);

            #region Prepare Charsets

            // Fills the rendering-page option even when that page is skipped, so Finish writes
            // back the config's own value.
            cbMouse.Checked = cfg.DeviceConfig.ShowPointer;

            // Each tooltip is the DescriptionAttribute text of one CharacterSets member, read
            // through GetDescription.
            toolTip1.SetToolTip(cbArabic, GetDescription(CharacterSets.Arabic));
            toolTip1.SetToolTip(cbCyrillic, GetDescription(CharacterSets.Cyrillic));
            toolTip1.SetToolTip(cbGreek, GetDescription(CharacterSets.Greek));
            toolTip1.SetToolTip(cbSymbols, GetDescription(CharacterSets.Symbols));
            // The Far East box stands for three flags, so its tooltip joins their three
            // descriptions with newlines.
            toolTip1.SetToolTip(cbFarEast, GetDescription(CharacterSets.SpecialLanguages1) + "\n" +
                                            GetDescription(CharacterSets.Extended) + "\n" +
                                            GetDescription(CharacterSets.SpecialLanguages2));

            cbCulture.Items.Clear();
            // The list is rebuilt on each Init, so entries from the designer don't survive.
            cbCulture.Items.AddRange(VCultureInfo.GetCultures());
            // The first entry returned by VCultureInfo.GetCultures is not offered as a choice.
            cbCulture.Items.RemoveAt(0);
            // IndexOf finds the config's culture only when it equals one of the listed entries.
            int now = cfg.Culture.Culture == null ? -1 : cbCulture.Items.IndexOf(cfg.Culture.Culture);
            // A null culture, or one not in the list, falls back to the first remaining entry.
            if (now < 0) now = 0;
            // Fires cbCulture_SelectedIndexChanged, which re-runs ValidateUI.
            cbCulture.SelectedIndex = now;

            // Each flag is tested on its own, so a config holding several sets checks several
            // boxes.
            CharacterSets cs = cfg.Culture.CharacterSets;

            cbArabic.Checked =  ((cs & CharacterSets.Arabic) != 0);
            cbCyrillic.Checked =  ((cs & CharacterSets.Cyrillic) != 0);
            cbGreek.Checked =  ((cs & CharacterSets.Greek) != 0);
            cbSymbols.Checked =  ((cs & CharacterSets.Symbols) != 0);

            // One checkbox stands for three flags. All set shows checked, none shows unchecked,
            // and a partial set shows Indeterminate. CheckBox.Checked is also true when
            // Indeterminate, so Finish writes all three flags for an untouched Indeterminate box.
            var FE = CharacterSets.SpecialLanguages1 | CharacterSets.Extended | CharacterSets.SpecialLanguages2;
            if((cs & FE) == FE)
                cbFarEast.Checked = true;
            else if ((cs & FE) == 0)
                cbFarEast.Checked = false;
            else
                cbFarEast.CheckState = CheckState.Indeterminate;

            #endregion
            
            // A null path clears the folder box, which keeps Finish disabled until a folder is
            // chosen.
            if (lastProjectPath != null)
            {
                // Raises TextChanged, so the folder check runs at once.
                tbFolder.Text = lastProjectPath;
            }
            else
                tbFolder.Text = "";
        }

        /// <summary>
        /// Reads the DescriptionAttribute of a single enum member. It returns null when the member
        /// has no attribute, or when the value is not one named member: a combined flags value
        /// formats as a list, and no field has that name.
        /// </summary>
        private string GetDescription(CharacterSets cs)
        {
            // For one named member such as CharacterSets.Greek, ToString yields "Greek", which is
            // also the name of the enum field.
            FieldInfo m = typeof(CharacterSets).GetField(cs.ToString());
            if (m == null) return null;
            // Passing false skips inherited attributes; only the first DescriptionAttribute found
            // is used.
            DescriptionAttribute[] d = (DescriptionAttribute[])m.GetCustomAttributes(typeof(DescriptionAttribute), false);
            if (d.Length > 0)
                return d[0].Description;

            return null;
        }

        /// <summary>
        /// Moves by add_dec and clamps the result to 0..pageCount-1. When the target page has no
        /// content (a skipped null entry), it recurses with the same step, so skipping keeps the
        /// direction: +1 from page 0 over a null page 1 lands on 2, and -1 from 2 lands on 0. At
        /// either end the clamp leaves page unchanged, so the recursion stops.
        /// </summary>
        private bool SetPage(int add_dec)
        {
            // add_dec is +1 or -1 from the buttons; from the initial -1, a step of +1 targets page
            // 0.
            int newpage = page + add_dec;

            if (newpage >= pageCount)
                newpage = pageCount - 1;
            else if (newpage < 0)
                newpage = 0;

            // When the clamp leaves the page unchanged, for example Next on the last page, the
            // content stays and only buttons, validation and summary refresh.
            if (newpage != page)
            {
                page = newpage;

                // Null labels belong to skipped pages and are not recoloured.
                for (int i = 0; i < pageLabels.Count; i++)
                {
                    if (pageLabels[i] != null)
                        pageLabels[i].ForeColor = i == page ? colorBold : colorNormal;
                }

                // Clears the previously shown page before docking the new one. Each page control
                // is moved between parents rather than copied.
                while (pContent.Controls.Count > 0)
                    pContent.Controls.RemoveAt(0);

                // Read after page is updated, so the recursion below starts from the skipped index
                // and keeps stepping.
                Control p = pageContents[page];
                if (p != null)
                {
                    pContent.Controls.Add(p);
                    p.Dock = DockStyle.Fill;
                }
                else
                    return SetPage(add_dec);
            }

            // Back is disabled only on page 0, the first reachable page.
            bBack.Enabled = page > 0;
            // With pageCount 4, page 3 shows "Finish"; every earlier page shows "Next >".
            bNext.Text = page >= pageCount - 1 ? "Finish" : "Next >";

            // Has to run after page is set, because ValidateUI switches on it.
            ValidateUI();

            // Runs on every visit to the summary, so edits made on earlier pages show up there.
            if (page == PAGE_SUMMARY)
                UpdateSummary();

            return true;
        }
      
        #endregion

        #region Events

        /// <summary>
        /// SetPage skips placeholder pages backwards and stops at page 0.
        /// </summary>
        private void bBack_Click(object sender, EventArgs e)
        {
            this.SetPage(-1);
        }
        /// <summary>
        /// Next stays disabled until ValidateUI accepts the current page, so this runs only for a
        /// valid page.
        /// </summary>
        private void bNext_Click(object sender, EventArgs e)
        {
            // On the summary page Next acts as Finish. ValidateUI enables it there only for an
            // existing folder.
            if (page == PAGE_SUMMARY)
            {
                Finish();
            }
            else
            {
                SetPage(1);
            }
        }
        /// <summary>
        /// Closing a modal form without setting DialogResult yields Cancel, so the static
        /// ShowDialog returns null and cfg is dropped.
        /// </summary>
        private void bCancel_Click(object sender, EventArgs e)
        {
            this.Close();
        }
        #endregion
        /// <summary>
        /// Only enables or greys the slider; UpdateSummary and Finish test the checkbox, not the
        /// slider's enabled state.
        /// </summary>
        private void cbAntialiasEnabled_CheckedChanged(object sender, EventArgs e)
        {
            tbAntialias.Enabled = cbAntialiasEnabled.Checked;
        }
        /// <summary>
        /// Sets only bNext.Enabled; ok starts false, so a page index not listed in the switch
        /// disables Next.
        /// </summary>
        private void ValidateUI()
        {
            bool ok = false;
            switch (page)
            {
                case PAGE_NAME:
                    // The name must contain at least one non-whitespace character.
                    ok = tbProjectName.Text.Trim() != string.Empty;
                    break;
                case PAGE_RENDERING:
                    ok = true;
                    break;
                case PAGE_CULTURE:
                    // The combo is a drop-down list, so -1 means nothing is selected.
                    ok = cbCulture.SelectedIndex >= 0;
                    break;
                case PAGE_SUMMARY:
                    // The folder must already exist; the wizard does not create it. Any exception
                    // from the path check leaves Finish disabled.
                    try
                    {
                        // The empty test comes first, so an empty box never reaches
                        // Directory.Exists.
                        ok = tbFolder.Text != string.Empty && Directory.Exists(tbFolder.Text);
                    }
                    catch
                    {
                    }
                    break;
            }

            // Back and Cancel are never disabled here; only Next depends on the page's inputs.
            bNext.Enabled = ok;

        }
        /// <summary>
        /// Each keystroke in the name box updates Next on page 0.
        /// </summary>
        private void tbProjectName_TextChanged(object sender, EventArgs e)
        {
            ValidateUI();
        }
        /// <summary>
        /// Keeps Next in step with the culture selection.
        /// </summary>
        private void cbCulture_SelectedIndexChanged(object sender, EventArgs e)
        {
            ValidateUI();
        }
        /// <summary>
        /// Covers both typing and the path written by the folder browser.
        /// </summary>
        private void tbFolder_TextChanged(object sender, EventArgs e)
        {
            ValidateUI();
        }
        /// <summary>
        /// Presets show only their radio buttons; the width and height fields appear only for
        /// Custom.
        /// </summary>
        private void rAspect_Custom_CheckedChanged(object sender, EventArgs e)
        {
            bool b = rAspect_Custom.Checked;
            numAspectW.Visible = b;
            lAspectDots.Visible = b;
            numAspectHeight.Visible = b;
        }
        /// <summary>
        /// Reads controls only and leaves cfg untouched; blank text fields are shown as "-".
        /// </summary>
        private void UpdateSummary()
        {
            #region Workspace creation
            // No dash fallback here, since page 0 already required a non-blank name.
            lsName.Text = tbProjectName.Text.Trim();
            lsAuthor.Text = tbAuthor.Text.Trim() == "" ? "-" : tbAuthor.Text.Trim();
            lsCopyright.Text = tbCopyright.Text.Trim() == "" ? "-" : tbCopyright.Text.Trim();
            lsCategory.Text = cbCategory.Text.Trim() == "" ? "-" : cbCategory.Text.Trim();
            lsDesc.Text = tbDescription.Text.Trim() == "" ? "-" : tbDescription.Text.Trim();

            // Descriptions longer than 20 characters, measured untrimmed, move the icon frame to
            // the left column.
            pbBraces.Location = tbDescription.Text.Length > 20 ? new Point(21, 135) : new Point(114, 135);

            // Recomputed from the numeric fields, so custom values equal to a preset are shown
            // under the preset's name. For example, a custom 1280x720 shows as "16:9", while
            // 800x600 shows as "800:600".
            Point size = new Point((int)numAspectW.Value, (int)numAspectHeight.Value);
            // Checks the same preset order as Init, so a size matching a tag shows that radio
            // button's label.
            if ((Point)rAspect_4_3.Tag == size)
                lsAspect.Text = rAspect_4_3.Text;
            else if ((Point)rAspect_5_4.Tag == size)
                lsAspect.Text = rAspect_5_4.Text;
            else if ((Point)rAspect_16_9.Tag == size)
                lsAspect.Text = rAspect_16_9.Text;
            else if ((Point)rAspect_16_10.Tag == size)
                lsAspect.Text = rAspect_16_10.Text;
            else
                lsAspect.Text = string.Format("{0}:{1}", size.X, size.Y);

            // The slider value 0..2 picks the word, for example 1 gives "medium"; an unchecked box
            // shows "off" whatever the slider holds.
            lsAntialias.Text = cbAntialiasEnabled.Checked ? qualities[tbAntialias.Value] : "off";

            // Shown from the checkbox, which Init filled from ShowPointer.
            lsMouseCursor.Text = cbMouse.Checked ? "yes" : "no";

            // Not null here, because Next on the culture page stays disabled until an entry is
            // selected.
            lsCulture.Text = cbCulture.SelectedItem.ToString();

            // Collects the chosen character sets into one line; Latin is not listed, although
            // Finish always stores it.
            StringBuilder sb = new StringBuilder();
            
            // A separator goes in only once text is present, for example "Arabic, Greek". Symbols
            // are listed on their own line.
            if(cbArabic.Checked) sb.AppendFormat("{0}Arabic", sb.Length > 0 ? ", " : "");
            if (cbCyrillic.Checked) sb.AppendFormat("{0}Cyrillic", sb.Length > 0 ? ", " : "");
            if (cbGreek.Checked) sb.AppendFormat("{0}Greek", sb.Length > 0 ? ", " : "");
            // "&&" makes the label show a single ampersand instead of a mnemonic underline.
            if (cbFarEast.Checked) sb.AppendFormat("{0}Far East && others", sb.Length > 0 ? ", " : "");
            
            // With no set chosen the line shows "-".
            lsCharSets.Text = sb.Length <= 0 ? "-" : sb.ToString();
            // Symbols get their own "yes" or "no" line rather than a place in the list above.
            lsSymbols.Text = cbSymbols.Checked ? "yes" : "no";
            #endregion
        }
        /// <summary>
        /// Opens the folder browser at the current path; the dialog does not create the folder that
        /// ValidateUI requires.
        /// </summary>
        private void bBrowseFolder_Click(object sender, EventArgs e)
        {
            // Preselects the folder already in the box, which may be empty or invalid.
            folderBrowserDialog1.SelectedPath = tbFolder.Text;

            // The dialog is rooted at Documents only when the current path starts with it
            // (case-insensitive); otherwise it is rooted at Desktop.
            if (tbFolder.Text.StartsWith(Environment.GetFolderPath(Environment.SpecialFolder.Personal), StringComparison.InvariantCultureIgnoreCase))
                folderBrowserDialog1.RootFolder = Environment.SpecialFolder.Personal;
            else
                folderBrowserDialog1.RootFolder = Environment.SpecialFolder.Desktop;

            // Owned by the wizard so it stays on top; a cancelled dialog leaves tbFolder
            // unchanged.
            if (folderBrowserDialog1.ShowDialog(this) == DialogResult.OK)
            {
                tbFolder.Text = folderBrowserDialog1.SelectedPath;
                // TextChanged already validates when the text changes; this call also covers
                // picking the same path again.
                ValidateUI();
            }
        }

        /// <summary>
        /// The 54x56 frame matches pbBraces and the 48x48 icon at offset (3,4) matches pbIcon
        /// inside it. Index -1 (custom image) draws pbIcon.Image in the edit area.
        /// </summary>
        private void cbIcon_DrawItem(object sender, DrawItemEventArgs e)
        {
            // Clears the whole item rectangle first, so a frame from an earlier selected state
            // disappears.
            e.Graphics.FillRectangle(new SolidBrush(cbIcon.BackColor), e.Bounds);
            
            // Both rectangles start at the item's top-left corner.
            Rectangle r = e.Bounds;

            // 54x56 matches pbBraces and the combo's ItemHeight of 56.
            r = new Rectangle(r.Location, new Size(54, 56));

            // The frame appears for highlighted list items and for the edit area.
            if ((e.State & (DrawItemState.Selected | DrawItemState.ComboBoxEdit)) != 0)
                e.Graphics.DrawImage(pbBraces.BackgroundImage, r.Location);

            // Shrinks to the 48x48 icon area, moved 3 right and 4 down inside the frame.
            r.Size = new Size(48, 48);
            r.Offset(3, 4);

            // Valid indices draw a default icon and return, so the custom image is drawn only for
            // index -1.
            if (e.Index >= 0 && e.Index < defaultIcons.Images.Count)
            {
                e.Graphics.DrawImage(defaultIcons.Images[e.Index], r);
                return;
            }

            // With no selection and no pbIcon image, only the background and frame are drawn.
            if (pbIcon.Image != null)
                e.Graphics.DrawImage(pbIcon.Image, r);
        }

        /// <summary>
        /// Index -1, set when a custom image is chosen, leaves pbIcon untouched.
        /// </summary>
        private void cbIcon_SelectedIndexChanged(object sender, EventArgs e)
        {
            // With three default icons the index is 0, 1, 2 or -1.
            int i = cbIcon.SelectedIndex;

            if (i >= 0)
                pbIcon.Image = defaultIcons.Images[i];
        }
        /// <summary>
        /// Loads a user-chosen image, shapes it to 48x48 and shows it in pbIcon as the custom icon.
        /// </summary>
        private void bBrowseIcon_Click(object sender, EventArgs e)
        {
            // A null result means the user picked nothing, and the current icon stays.
            string selected = Zalrafen.Designer.Shared.UseFileDialogs.SelectImage();
            if (selected != null)
            {
                // 48 matches pbIcon's size, so the image is shown without scaling.
                AtalaImage img = LoadIcon(selected, 48);
                if (img != null)
                {
                    // The image is converted to a Bitmap for the picture box; Finish later stores
                    // a clone of it.
                    pbIcon.Image = img.ToBitmap();
                    // Set after pbIcon.Image, because index -1 makes SelectedIndexChanged leave
                    // pbIcon untouched. The edit area then draws the custom image.
                    cbIcon.SelectedIndex = -1;
                }
            }
            // Redraws the combo even when SelectedIndex was already -1, so the edit area shows the
            // new image.
            cbIcon.Invalidate();
        }

        /// <summary>
        /// Returns a 32bpp BGRA image no larger than size x size, padded to exactly size x size and
        /// centred on transparent. For example, a 32x20 source with size 48 is placed at offset
        /// (8,14). Any failure is logged and returns null.
        /// </summary>
        static public AtalaImage LoadIcon(string filename, int size)
        {
            // Loading and every processing step share one handler, so any failure gives null
            // rather than an exception.
            try
            {

                // Loads the image straight from the file path.
                AtalaImage ai = new AtalaImage(filename);

                // Change pixelformat
                if (ai.PixelFormat != PixelFormat.Pixel32bppBgra)
                {
                    // Converts before padding, so the transparent border added below has an alpha
                    // channel to hold.
                    ChangePixelFormatCommand c = new ChangePixelFormatCommand(PixelFormat.Pixel32bppBgra);

                    // Each step replaces ai with the image the command returns.
                    ai = AtalaImageProcessing.ApplyImageCommand(ai, c, false);
                }

                // Downscale image
                if (ai.Width > size || ai.Height > size)
                {
                    // Runs only when either side exceeds size; smaller images keep their
                    // resolution and are padded instead.
                    ResampleCommand c = new ResampleCommand(size, ResampleMethod.Bicubic);

                    ai = AtalaImageProcessing.ApplyImageCommand(ai, c, false);
                }

                // Pad image

                if (ai.Width < size || ai.Height < size)
                {
                    // Integer division sends an odd leftover pixel to the right or bottom: a 47x30
                    // image at size 48 sits at (0,9).
                    ResizeCanvasCommand c = new ResizeCanvasCommand(
                        new Size(size, size),
                        new Point((size - ai.Width) / 2, (size - ai.Height) / 2),
                        Color.Transparent);

                    ai = AtalaImageProcessing.ApplyImageCommand(ai, c, false);
                }


                // At this point the image is 32bpp BGRA and at most size by size on each side.
                return ai;
            }
            catch (Exception x)
            {
                // Logged under the "Project" category with the exception, and the caller sees only
                // null.
                VLog.Error("Project", "Couldn't load Image", x);
            }

            // Reached only through the catch block.
            return null;
        }

        /// <summary>
        /// Called only from bNext_Click on the summary page, after ValidateUI accepted an existing
        /// folder.
        /// </summary>
        private void Finish()
        {
            // Trimmed to match the check on page 0 and the summary text.
            cfg.General.Name = tbProjectName.Text.Trim();
            cfg.General.Author = tbAuthor.Text.Trim();
            cfg.General.Copyright = tbCopyright.Text.Trim();
            // A blank category is stored as an empty string, otherwise the trimmed text.
            cfg.General.Category = cbCategory.Text.Trim() == "" ? "" : cbCategory.Text.Trim();
            // Stores a copy, so the config's icon does not share the picture box's image.
            cfg.General.Icon = pbIcon.Image == null ? null : (Image)pbIcon.Image.Clone();
            cfg.Description.Description = tbDescription.Text.Trim() == "" ? "" : tbDescription.Text.Trim();

            // The fields hold whole numbers in 1..65536, so the cast to int loses nothing.
            cfg.DeviceConfig.SizeWidth = (int)numAspectW.Value;
            cfg.DeviceConfig.SizeHeight = (int)numAspectHeight.Value;
            // The project file stores the size as its Format (the device configuration is not written there).
            cfg.Format.Width = cfg.DeviceConfig.SizeWidth;
            // Width and Height hold the same numbers as the device size just set.
            cfg.Format.Height = cfg.DeviceConfig.SizeHeight;

            // Maps the quality slider to the stored value: disabled is 0, slider 0 is -3, 1 is -1
            // and 2 is -2. The order is not monotonic, so keep this table and qualities in step
            // when changing either.
            if (!cbAntialiasEnabled.Checked)
                cfg.DeviceConfig.Multisampling = 0;
            else if (cbAntialiasEnabled.Checked && tbAntialias.Value == 0)
                cfg.DeviceConfig.Multisampling = -3;
            else if (cbAntialiasEnabled.Checked && tbAntialias.Value == 1)
                cfg.DeviceConfig.Multisampling = -1;
            else if (cbAntialiasEnabled.Checked && tbAntialias.Value == 2)
                cfg.DeviceConfig.Multisampling = -2;

            // Written back even when the rendering page was skipped, keeping the value Init
            // loaded.
            cfg.DeviceConfig.ShowPointer = cbMouse.Checked;
            // SelectedItem is one of the VCultureInfo entries added in Init, so the cast holds.
            cfg.Culture.Culture = (VCultureInfo)cbCulture.SelectedItem;

            // Latin is the base of every result; the checkboxes can only add sets, never remove
            // it.
            CharacterSets cs = CharacterSets.Latin;

            // Each checkbox adds one flag; unchecked boxes add nothing.
            if (cbArabic.Checked) cs |= CharacterSets.Arabic;
            if (cbCyrillic.Checked) cs |= CharacterSets.Cyrillic;
            if (cbGreek.Checked) cs |= CharacterSets.Greek;
            if (cbSymbols.Checked) cs |= CharacterSets.Symbols;
            // One checkbox adds three flags together, matching how Init read them.
            if (cbFarEast.Checked)
            {
                cs |= CharacterSets.SpecialLanguages1;
                cs |= CharacterSets.Extended;
                cs |= CharacterSets.SpecialLanguages2;
            }

            // Replaces the config's previous character sets completely.
            cfg.Culture.CharacterSets = cs;
        

            // The OK result is what makes the static ShowDialog return cfg and write the folder
            // back.
            this.DialogResult = DialogResult.OK;
            this.Close();


        }

        /// <summary>
        /// Shared by the four preset radio buttons; Custom has its own handler, which only toggles
        /// the fields' visibility.
        /// </summary>
        private void rAspect_CheckedChanged(object sender, EventArgs e)
        {
            // The cast gives null for any sender that is not a radio button, and the block below
            // is then skipped.
            var b = sender as RadioButton;
            // Unchecking also raises this event, so only the newly checked preset acts. Custom has
            // no Point tag, so choosing it keeps the current values.
            if (b != null && b.Tag is Point && b.Checked)
            {
                // For 16:10 this is (1680,1050), written below into width and height.
                var pt = (Point)b.Tag;

                // Setting the fields raises no validation, since no page's check depends on the
                // size.
                numAspectW.Value = pt.X;
                numAspectHeight.Value = pt.Y;
            }
        }

        #region Static

        /// <summary>
        /// Returns null on cancel and leaves lastProjectPath unchanged. On OK it writes the chosen
        /// folder back.
        /// </summary>
        public static ProjectConfig ShowDialog(IWin32Window owner, string[] cats, ProjectConfig cfg, ref string lastProjectPath)
        {
            // Init runs inside the constructor, so all controls are filled before the form is
            // shown.
            CreateProjectWizard createProjectWizard = new CreateProjectWizard(cats, cfg, lastProjectPath);
            // Blocks until the wizard closes through Finish, Cancel or the window's close box.
            if (createProjectWizard.ShowDialog() == DialogResult.OK)
            {
                // A closed modal form is not disposed, so its controls can still be read here.
                lastProjectPath = createProjectWizard.tbFolder.Text;
                return createProjectWizard.cfg;
            }

            // Cancel or closing the window returns null, and the caller's config and path stay as
            // they were.
            return null;
        }

        #endregion

        #region Windows Form Designer generated code

        /// <summary>
        /// Holds defaultIcons and toolTip1, which are created with it and disposed through it.
        /// </summary>
        private System.ComponentModel.IContainer components = null;

        /// <summary>
        /// Disposes the container's components only for an explicit dispose, then the form itself.
        /// </summary>
        protected override void Dispose(bool disposing)
        {
            if (disposing && (components != null))
            {
                components.Dispose();
            }
            base.Dispose(disposing);
        }

        /// <summary>
        /// Creates, places and wires all controls; tabs is hidden, and its four pages hold the
        /// panels page1 to page4 that Init caches.
        /// </summary>
        private void InitializeComponent()
        {
            this.components = new System.ComponentModel.Container();
            System.ComponentModel.ComponentResourceManager resources = new System.ComponentModel.ComponentResourceManager(typeof(CreateProjectWizard));
            this.tabs = new System.Windows.Forms.TabControl();
            this.tabPage1 = new System.Windows.Forms.TabPage();
            this.page1 = new System.Windows.Forms.Panel();
            this.cbCategory = new System.Windows.Forms.ComboBox();
            this.bBrowseIcon = new System.Windows.Forms.Button();
            this.cbIcon = new System.Windows.Forms.ComboBox();
            this.tbDescription = new System.Windows.Forms.TextBox();
            this.tbCopyright = new System.Windows.Forms.TextBox();
            this.tbAuthor = new System.Windows.Forms.TextBox();
            this.tbProjectName = new System.Windows.Forms.TextBox();
            this.pbCategory = new System.Windows.Forms.PictureBox();
            this.pbStar = new System.Windows.Forms.PictureBox();
            this.lProjectIcon2 = new System.Windows.Forms.Label();
            this.lDescription = new System.Windows.Forms.Label();
            this.lCopyright = new System.Windows.Forms.Label();
            this.lAuthor = new System.Windows.Forms.Label();
            this.lProjectName2 = new System.Windows.Forms.Label();
            this.lProjectIconDesc = new System.Windows.Forms.Label();
            this.lCategoryDesc = new System.Windows.Forms.Label();
            this.lProjectNameDesc = new System.Windows.Forms.Label();
            this.lProjectIcon = new System.Windows.Forms.Label();
            this.lCategory = new System.Windows.Forms.Label();
            this.lProjectName = new System.Windows.Forms.Label();
            this.tabPage2 = new System.Windows.Forms.TabPage();
            this.page2 = new System.Windows.Forms.Panel();
            this.cbMouse = new System.Windows.Forms.CheckBox();
            this.pAspect = new System.Windows.Forms.Panel();
            this.rAspect_4_3 = new System.Windows.Forms.RadioButton();
            this.rAspect_16_9 = new System.Windows.Forms.RadioButton();
            this.numAspectHeight = new System.Windows.Forms.NumericUpDown();
            this.rAspect_5_4 = new System.Windows.Forms.RadioButton();
            this.numAspectW = new System.Windows.Forms.NumericUpDown();
            this.rAspect_16_10 = new System.Windows.Forms.RadioButton();
            this.lAspectDots = new System.Windows.Forms.Label();
            this.rAspect_Custom = new System.Windows.Forms.RadioButton();
            this.pQuality = new System.Windows.Forms.Panel();
            this.lAAHigh = new System.Windows.Forms.Label();
            this.lAAMedium = new System.Windows.Forms.Label();
            this.lAALow = new System.Windows.Forms.Label();
            this.cbAntialiasEnabled = new System.Windows.Forms.CheckBox();
            this.tbAntialias = new System.Windows.Forms.TrackBar();
            this.lMouseDesc = new System.Windows.Forms.Label();
            this.lQualityDesc = new System.Windows.Forms.Label();
            this.lMouse = new System.Windows.Forms.Label();
            this.lQuality = new System.Windows.Forms.Label();
            this.lAspectDesc = new System.Windows.Forms.Label();
            this.lAspect = new System.Windows.Forms.Label();
            this.tabPage3 = new System.Windows.Forms.TabPage();
            this.page3 = new System.Windows.Forms.Panel();
            this.cbGreek = new System.Windows.Forms.CheckBox();
            this.cbCyrillic = new System.Windows.Forms.CheckBox();
            this.cbFarEast = new System.Windows.Forms.CheckBox();
            this.cbSymbols = new System.Windows.Forms.CheckBox();
            this.cbArabic = new System.Windows.Forms.CheckBox();
            this.cbCulture = new System.Windows.Forms.ComboBox();
            this.lSymbolsDesc = new System.Windows.Forms.Label();
            this.lCharsetsDesc2 = new System.Windows.Forms.Label();
            this.lCharsetsDesc = new System.Windows.Forms.Label();
            this.lCultureDesc = new System.Windows.Forms.Label();
            this.lSymbols = new System.Windows.Forms.Label();
            this.lCharsets = new System.Windows.Forms.Label();
            this.lCulture = new System.Windows.Forms.Label();
            this.tabPage4 = new System.Windows.Forms.TabPage();
            this.page4 = new System.Windows.Forms.Panel();
            this.pictureBox2 = new System.Windows.Forms.PictureBox();
            this.bBrowseFolder = new System.Windows.Forms.Button();
            this.tbFolder = new System.Windows.Forms.TextBox();
            this.pbBraces = new System.Windows.Forms.Panel();
            this.pbIcon = new System.Windows.Forms.PictureBox();
            this.lSummary0 = new System.Windows.Forms.Label();
            this.lSummary4 = new System.Windows.Forms.Label();
            this.lSummary10 = new System.Windows.Forms.Label();
            this.lSummary7 = new System.Windows.Forms.Label();
            this.lSummary9 = new System.Windows.Forms.Label();
            this.lSummary3 = new System.Windows.Forms.Label();
            this.lSummary6 = new System.Windows.Forms.Label();
            this.lSummary2 = new System.Windows.Forms.Label();
            this.lsSymbols = new System.Windows.Forms.Label();
            this.lsDesc = new System.Windows.Forms.Label();
            this.lsCategory = new System.Windows.Forms.Label();
            this.lsCharSets = new System.Windows.Forms.Label();
            this.lsMouseCursor = new System.Windows.Forms.Label();
            this.lsAntialias = new System.Windows.Forms.Label();
            this.lsCulture = new System.Windows.Forms.Label();
            this.lsCopyright = new System.Windows.Forms.Label();
            this.lsAspect = new System.Windows.Forms.Label();
            this.lSummary8 = new System.Windows.Forms.Label();
            this.lsAuthor = new System.Windows.Forms.Label();
            this.lSummary5 = new System.Windows.Forms.Label();
            this.lsName = new System.Windows.Forms.Label();
            this.lFinish = new System.Windows.Forms.Label();
            this.lFolderDesc = new System.Windows.Forms.Label();
            this.lSummary1 = new System.Windows.Forms.Label();
            this.lFolder = new System.Windows.Forms.Label();
            this.lSummary = new System.Windows.Forms.Label();
            this.pbSettings = new System.Windows.Forms.PictureBox();
            this.lModify = new System.Windows.Forms.Label();
            this.pLeft = new System.Windows.Forms.Panel();
            this.lCreationProgress = new System.Windows.Forms.Label();
            this.lRemeber = new System.Windows.Forms.Label();
            this.pContent = new System.Windows.Forms.Panel();
            this.pButtons = new Syncfusion.Windows.Forms.Tools.GradientPanel();
            this.bBack = new System.Windows.Forms.Button();
            this.bNext = new System.Windows.Forms.Button();
            this.bCancel = new System.Windows.Forms.Button();
            this.defaultIcons = new System.Windows.Forms.ImageList(this.components);
            this.toolTip1 = new System.Windows.Forms.ToolTip(this.components);
            this.folderBrowserDialog1 = new System.Windows.Forms.FolderBrowserDialog();
            this.tabs.SuspendLayout();
            this.tabPage1.SuspendLayout();
            this.page1.SuspendLayout();
            ((System.ComponentModel.ISupportInitialize)(this.pbCategory)).BeginInit();
            ((System.ComponentModel.ISupportInitialize)(this.pbStar)).BeginInit();
            this.tabPage2.SuspendLayout();
            this.page2.SuspendLayout();
            this.pAspect.SuspendLayout();
            ((System.ComponentModel.ISupportInitialize)(this.numAspectHeight)).BeginInit();
            ((System.ComponentModel.ISupportInitialize)(this.numAspectW)).BeginInit();
            this.pQuality.SuspendLayout();
            ((System.ComponentModel.ISupportInitialize)(this.tbAntialias)).BeginInit();
            this.tabPage3.SuspendLayout();
            this.page3.SuspendLayout();
            this.tabPage4.SuspendLayout();
            this.page4.SuspendLayout();
            ((System.ComponentModel.ISupportInitialize)(this.pictureBox2)).BeginInit();
            this.pbBraces.SuspendLayout();
            ((System.ComponentModel.ISupportInitialize)(this.pbIcon)).BeginInit();
            ((System.ComponentModel.ISupportInitialize)(this.pbSettings)).BeginInit();
            this.pLeft.SuspendLayout();
            this.pContent.SuspendLayout();
            ((System.ComponentModel.ISupportInitialize)(this.pButtons)).BeginInit();
            this.pButtons.SuspendLayout();
            this.SuspendLayout();
            // 
            // tabs
            // 
            this.tabs.Controls.Add(this.tabPage1);
            this.tabs.Controls.Add(this.tabPage2);
            this.tabs.Controls.Add(this.tabPage3);
            this.tabs.Controls.Add(this.tabPage4);
            this.tabs.Dock = System.Windows.Forms.DockStyle.Fill;
            this.tabs.Location = new System.Drawing.Point(0, 0);
            this.tabs.Name = "tabs";
            this.tabs.SelectedIndex = 0;
            this.tabs.Size = new System.Drawing.Size(372, 535);
            this.tabs.SizeMode = System.Windows.Forms.TabSizeMode.Fixed;
            this.tabs.TabIndex = 0;
            this.tabs.Visible = false;
            // 
            // tabPage1
            // 
            this.tabPage1.Controls.Add(this.page1);
            this.tabPage1.Location = new System.Drawing.Point(4, 23);
            this.tabPage1.Name = "tabPage1";
            this.tabPage1.Padding = new System.Windows.Forms.Padding(3);
            this.tabPage1.Size = new System.Drawing.Size(364, 508);
            this.tabPage1.TabIndex = 0;
            this.tabPage1.Text = "Project name, category and icon";
            this.tabPage1.UseVisualStyleBackColor = true;
            // 
            // page1
            // 
            this.page1.Controls.Add(this.cbCategory);
            this.page1.Controls.Add(this.bBrowseIcon);
            this.page1.Controls.Add(this.cbIcon);
            this.page1.Controls.Add(this.tbDescription);
            this.page1.Controls.Add(this.tbCopyright);
            this.page1.Controls.Add(this.tbAuthor);
            this.page1.Controls.Add(this.tbProjectName);
            this.page1.Controls.Add(this.pbCategory);
            this.page1.Controls.Add(this.pbStar);
            this.page1.Controls.Add(this.lProjectIcon2);
            this.page1.Controls.Add(this.lDescription);
            this.page1.Controls.Add(this.lCopyright);
            this.page1.Controls.Add(this.lAuthor);
            this.page1.Controls.Add(this.lProjectName2);
            this.page1.Controls.Add(this.lProjectIconDesc);
            this.page1.Controls.Add(this.lCategoryDesc);
            this.page1.Controls.Add(this.lProjectNameDesc);
            this.page1.Controls.Add(this.lProjectIcon);
            this.page1.Controls.Add(this.lCategory);
            this.page1.Controls.Add(this.lProjectName);
            this.page1.Dock = System.Windows.Forms.DockStyle.Fill;
            this.page1.Location = new System.Drawing.Point(3, 3);
            this.page1.Name = "page1";
            this.page1.Size = new System.Drawing.Size(358, 502);
            this.page1.TabIndex = 0;
            // 
            // cbCategory
            // 
            this.cbCategory.FormattingEnabled = true;
            this.cbCategory.Location = new System.Drawing.Point(22, 341);
            this.cbCategory.Name = "cbCategory";
            this.cbCategory.Size = new System.Drawing.Size(191, 22);
            this.cbCategory.TabIndex = 21;
            // 
            // bBrowseIcon
            // 
            this.bBrowseIcon.Location = new System.Drawing.Point(123, 445);
            this.bBrowseIcon.Name = "bBrowseIcon";
            this.bBrowseIcon.Size = new System.Drawing.Size(75, 23);
            this.bBrowseIcon.TabIndex = 32;
            this.bBrowseIcon.Text = "Browse ...";
            this.bBrowseIcon.UseVisualStyleBackColor = true;
            this.bBrowseIcon.Click += new System.EventHandler(this.bBrowseIcon_Click);
            // 
            // cbIcon
            // 
            this.cbIcon.DrawMode = System.Windows.Forms.DrawMode.OwnerDrawFixed;
            this.cbIcon.DropDownStyle = System.Windows.Forms.ComboBoxStyle.DropDownList;
            this.cbIcon.FormattingEnabled = true;
            this.cbIcon.ItemHeight = 56;
            this.cbIcon.Location = new System.Drawing.Point(22, 445);
            this.cbIcon.Name = "cbIcon";
            this.cbIcon.Size = new System.Drawing.Size(78, 62);
            this.cbIcon.TabIndex = 31;
            this.cbIcon.DrawItem += new System.Windows.Forms.DrawItemEventHandler(this.cbIcon_DrawItem);
            this.cbIcon.SelectedIndexChanged += new System.EventHandler(this.cbIcon_SelectedIndexChanged);
            // 
            // tbDescription
            // 
            this.tbDescription.Location = new System.Drawing.Point(108, 163);
            this.tbDescription.Multiline = true;
            this.tbDescription.Name = "tbDescription";
            this.tbDescription.Size = new System.Drawing.Size(230, 49);
            this.tbDescription.TabIndex = 14;
            // 
            // tbCopyright
            // 
            this.tbCopyright.Location = new System.Drawing.Point(108, 136);
            this.tbCopyright.Name = "tbCopyright";
            this.tbCopyright.Size = new System.Drawing.Size(230, 20);
            this.tbCopyright.TabIndex = 13;
            // 
            // tbAuthor
            // 
            this.tbAuthor.Location = new System.Drawing.Point(108, 110);
            this.tbAuthor.Name = "tbAuthor";
            this.tbAuthor.Size = new System.Drawing.Size(230, 20);
            this.tbAuthor.TabIndex = 12;
            // 
            // tbProjectName
            // 
            this.tbProjectName.Location = new System.Drawing.Point(108, 84);
            this.tbProjectName.Name = "tbProjectName";
            this.tbProjectName.Size = new System.Drawing.Size(230, 20);
            this.tbProjectName.TabIndex = 11;
            this.tbProjectName.TextChanged += new System.EventHandler(this.tbProjectName_TextChanged);
            // 
            // pbCategory
            // 
            this.pbCategory.Image = ((System.Drawing.Image)(resources.GetObject("pbCategory.Image")));
            this.pbCategory.Location = new System.Drawing.Point(22, 312);
            this.pbCategory.Name = "pbCategory";
            this.pbCategory.Size = new System.Drawing.Size(305, 23);
            this.pbCategory.TabIndex = 2;
            this.pbCategory.TabStop = false;
            // 
            // pbStar
            // 
            this.pbStar.Image = ((System.Drawing.Image)(resources.GetObject("pbStar.Image")));
            this.pbStar.Location = new System.Drawing.Point(341, 86);
            this.pbStar.Name = "pbStar";
            this.pbStar.Size = new System.Drawing.Size(16, 16);
            this.pbStar.TabIndex = 2;
            this.pbStar.TabStop = false;
            // 
            // lProjectIcon2
            // 
            this.lProjectIcon2.ForeColor = System.Drawing.Color.DarkGray;
            this.lProjectIcon2.Location = new System.Drawing.Point(120, 471);
            this.lProjectIcon2.Name = "lProjectIcon2";
            this.lProjectIcon2.Size = new System.Drawing.Size(187, 20);
            this.lProjectIcon2.TabIndex = 1;
            this.lProjectIcon2.Text = "(recommended dimensions: 48x48)";
            // 
            // lDescription
            // 
            this.lDescription.Location = new System.Drawing.Point(19, 165);
            this.lDescription.Name = "lDescription";
            this.lDescription.Size = new System.Drawing.Size(90, 20);
            this.lDescription.TabIndex = 1;
            this.lDescription.Text = "Description";
            // 
            // lCopyright
            // 
            this.lCopyright.Location = new System.Drawing.Point(19, 139);
            this.lCopyright.Name = "lCopyright";
            this.lCopyright.Size = new System.Drawing.Size(90, 20);
            this.lCopyright.TabIndex = 1;
            this.lCopyright.Text = "Copyright";
            // 
            // lAuthor
            // 
            this.lAuthor.Location = new System.Drawing.Point(19, 113);
            this.lAuthor.Name = "lAuthor";
            this.lAuthor.Size = new System.Drawing.Size(90, 20);
            this.lAuthor.TabIndex = 1;
            this.lAuthor.Text = "Author";
            // 
            // lProjectName2
            // 
            this.lProjectName2.Location = new System.Drawing.Point(19, 87);
            this.lProjectName2.Name = "lProjectName2";
            this.lProjectName2.Size = new System.Drawing.Size(90, 20);
            this.lProjectName2.TabIndex = 1;
            this.lProjectName2.Text = "Project name";
            // 
            // lProjectIconDesc
            // 
            this.lProjectIconDesc.ForeColor = System.Drawing.Color.DarkGray;
            this.lProjectIconDesc.Location = new System.Drawing.Point(19, 399);
            this.lProjectIconDesc.Name = "lProjectIconDesc";
            this.lProjectIconDesc.Size = new System.Drawing.Size(334, 44);
            this.lProjectIconDesc.TabIndex = 1;
            this.lProjectIconDesc.Text = "Choose an image from below or browse and use a custom image as Project icon.";
            // 
            // lCategoryDesc
            // 
            this.lCategoryDesc.ForeColor = System.Drawing.Color.DarkGray;
            this.lCategoryDesc.Location = new System.Drawing.Point(19, 248);
            this.lCategoryDesc.Name = "lCategoryDesc";
            this.lCategoryDesc.Size = new System.Drawing.Size(338, 65);
            this.lCategoryDesc.TabIndex = 1;
            this.lCategoryDesc.Text = resources.GetString("lCategoryDesc.Text");
            // 
            // lProjectNameDesc
            // 
            this.lProjectNameDesc.ForeColor = System.Drawing.Color.DarkGray;
            this.lProjectNameDesc.Location = new System.Drawing.Point(19, 43);
            this.lProjectNameDesc.Name = "lProjectNameDesc";
            this.lProjectNameDesc.Size = new System.Drawing.Size(338, 36);
            this.lProjectNameDesc.TabIndex = 1;
            this.lProjectNameDesc.Text = "Please specify the name for your Zalrafen project.\r\nYou can also enter author and copyright information.";
            // 
            // lProjectIcon
            // 
            this.lProjectIcon.AutoSize = true;
            this.lProjectIcon.Font = new System.Drawing.Font("Arial", 9F, System.Drawing.FontStyle.Bold, System.Drawing.GraphicsUnit.Point, ((byte)(0)));
            this.lProjectIcon.Location = new System.Drawing.Point(19, 379);
            this.lProjectIcon.Name = "lProjectIcon";
            this.lProjectIcon.Size = new System.Drawing.Size(75, 15);
            this.lProjectIcon.TabIndex = 0;
            this.lProjectIcon.Text = "Project icon";
            // 
            // lCategory
            // 
            this.lCategory.AutoSize = true;
            this.lCategory.Font = new System.Drawing.Font("Arial", 9F, System.Drawing.FontStyle.Bold, System.Drawing.GraphicsUnit.Point, ((byte)(0)));
            this.lCategory.Location = new System.Drawing.Point(19, 229);
            this.lCategory.Name = "lCategory";
            this.lCategory.Size = new System.Drawing.Size(101, 15);
            this.lCategory.TabIndex = 0;
            this.lCategory.Text = "Project category";
            // 
            // lProjectName
            // 
            this.lProjectName.AutoSize = true;
            this.lProjectName.Font = new System.Drawing.Font("Arial", 9F, System.Drawing.FontStyle.Bold, System.Drawing.GraphicsUnit.Point, ((byte)(0)));
            this.lProjectName.Location = new System.Drawing.Point(19, 22);
            this.lProjectName.Name = "lProjectName";
            this.lProjectName.Size = new System.Drawing.Size(83, 15);
            this.lProjectName.TabIndex = 0;
            this.lProjectName.Text = "Project name";
            // 
            // tabPage2
            // 
            this.tabPage2.Controls.Add(this.page2);
            this.tabPage2.Location = new System.Drawing.Point(4, 23);
            this.tabPage2.Name = "tabPage2";
            this.tabPage2.Padding = new System.Windows.Forms.Padding(3);
            this.tabPage2.Size = new System.Drawing.Size(364, 508);
            this.tabPage2.TabIndex = 1;
            this.tabPage2.Text = "Render aspect ratio and quality";
            this.tabPage2.UseVisualStyleBackColor = true;
            // 
            // page2
            // 
            this.page2.Controls.Add(this.cbMouse);
            this.page2.Controls.Add(this.pAspect);
            this.page2.Controls.Add(this.pQuality);
            this.page2.Controls.Add(this.lMouseDesc);
            this.page2.Controls.Add(this.lQualityDesc);
            this.page2.Controls.Add(this.lMouse);
            this.page2.Controls.Add(this.lQuality);
            this.page2.Controls.Add(this.lAspectDesc);
            this.page2.Controls.Add(this.lAspect);
            this.page2.Dock = System.Windows.Forms.DockStyle.Fill;
            this.page2.Location = new System.Drawing.Point(3, 3);
            this.page2.Name = "page2";
            this.page2.Size = new System.Drawing.Size(358, 502);
            this.page2.TabIndex = 1;
            // 
            // cbMouse
            // 
            this.cbMouse.AutoSize = true;
            this.cbMouse.Location = new System.Drawing.Point(22, 469);
            this.cbMouse.Name = "cbMouse";
            this.cbMouse.Size = new System.Drawing.Size(125, 18);
            this.cbMouse.TabIndex = 31;
            this.cbMouse.Text = "Show mouse cursor";
            this.cbMouse.UseVisualStyleBackColor = true;
            // 
            // pAspect
            // 
            this.pAspect.Controls.Add(this.rAspect_4_3);
            this.pAspect.Controls.Add(this.rAspect_16_9);
            this.pAspect.Controls.Add(this.numAspectHeight);
            this.pAspect.Controls.Add(this.rAspect_5_4);
            this.pAspect.Controls.Add(this.numAspectW);
            this.pAspect.Controls.Add(this.rAspect_16_10);
            this.pAspect.Controls.Add(this.lAspectDots);
            this.pAspect.Controls.Add(this.rAspect_Custom);
            this.pAspect.Location = new System.Drawing.Point(22, 74);
            this.pAspect.Name = "pAspect";
            this.pAspect.Size = new System.Drawing.Size(316, 86);
            this.pAspect.TabIndex = 10;
            // 
            // rAspect_4_3
            // 
            this.rAspect_4_3.AutoSize = true;
            this.rAspect_4_3.Location = new System.Drawing.Point(3, 9);
            this.rAspect_4_3.Name = "rAspect_4_3";
            this.rAspect_4_3.Size = new System.Drawing.Size(40, 18);
            this.rAspect_4_3.TabIndex = 10;
            this.rAspect_4_3.TabStop = true;
            this.rAspect_4_3.Text = "4:3";
            this.rAspect_4_3.UseVisualStyleBackColor = true;
            this.rAspect_4_3.CheckedChanged += new System.EventHandler(this.rAspect_CheckedChanged);
            // 
            // rAspect_16_9
            // 
            this.rAspect_16_9.AutoSize = true;
            this.rAspect_16_9.Location = new System.Drawing.Point(3, 35);
            this.rAspect_16_9.Name = "rAspect_16_9";
            this.rAspect_16_9.Size = new System.Drawing.Size(46, 18);
            this.rAspect_16_9.TabIndex = 11;
            this.rAspect_16_9.TabStop = true;
            this.rAspect_16_9.Text = "16:9";
            this.rAspect_16_9.UseVisualStyleBackColor = true;
            this.rAspect_16_9.CheckedChanged += new System.EventHandler(this.rAspect_CheckedChanged);
            // 
            // numAspectHeight
            // 
            this.numAspectHeight.Location = new System.Drawing.Point(214, 33);
            this.numAspectHeight.Maximum = new decimal(new int[] { 65536, 0, 0, 0 });
            this.numAspectHeight.Minimum = new decimal(new int[] { 1, 0, 0, 0 });
            this.numAspectHeight.Name = "numAspectHeight";
            this.numAspectHeight.Size = new System.Drawing.Size(57, 20);
            this.numAspectHeight.TabIndex = 16;
            this.numAspectHeight.TextAlign = System.Windows.Forms.HorizontalAlignment.Center;
            this.numAspectHeight.Value = new decimal(new int[] { 768, 0, 0, 0 });
            // 
            // rAspect_5_4
            // 
            this.rAspect_5_4.AutoSize = true;
            this.rAspect_5_4.Location = new System.Drawing.Point(70, 9);
            this.rAspect_5_4.Name = "rAspect_5_4";
            this.rAspect_5_4.Size = new System.Drawing.Size(40, 18);
            this.rAspect_5_4.TabIndex = 12;
            this.rAspect_5_4.TabStop = true;
            this.rAspect_5_4.Text = "5:4";
            this.rAspect_5_4.UseVisualStyleBackColor = true;
            this.rAspect_5_4.CheckedChanged += new System.EventHandler(this.rAspect_CheckedChanged);
            // 
            // numAspectW
            // 
            this.numAspectW.Location = new System.Drawing.Point(151, 33);
            this.numAspectW.Maximum = new decimal(new int[] { 65536, 0, 0, 0 });
            this.numAspectW.Minimum = new decimal(new int[] { 1, 0, 0, 0 });
            this.numAspectW.Name = "numAspectW";
            this.numAspectW.Size = new System.Drawing.Size(57, 20);
            this.numAspectW.TabIndex = 15;
            this.numAspectW.TextAlign = System.Windows.Forms.HorizontalAlignment.Center;
            this.numAspectW.UpDownAlign = System.Windows.Forms.LeftRightAlignment.Left;
            this.numAspectW.Value = new decimal(new int[] { 1024, 0, 0, 0 });
            // 
            // rAspect_16_10
            // 
            this.rAspect_16_10.AutoSize = true;
            this.rAspect_16_10.Location = new System.Drawing.Point(70, 35);
            this.rAspect_16_10.Name = "rAspect_16_10";
            this.rAspect_16_10.Size = new System.Drawing.Size(52, 18);
            this.rAspect_16_10.TabIndex = 13;
            this.rAspect_16_10.TabStop = true;
            this.rAspect_16_10.Text = "16:10";
            this.rAspect_16_10.UseVisualStyleBackColor = true;
            this.rAspect_16_10.CheckedChanged += new System.EventHandler(this.rAspect_CheckedChanged);
            // 
            // lAspectDots
            // 
            this.lAspectDots.AutoSize = true;
            this.lAspectDots.Location = new System.Drawing.Point(208, 35);
            this.lAspectDots.Name = "lAspectDots";
            this.lAspectDots.Size = new System.Drawing.Size(10, 14);
            this.lAspectDots.TabIndex = 11;
            this.lAspectDots.Text = ":";
            this.lAspectDots.TextAlign = System.Drawing.ContentAlignment.TopCenter;
            // 
            // rAspect_Custom
            // 
            this.rAspect_Custom.AutoSize = true;
            this.rAspect_Custom.Location = new System.Drawing.Point(151, 9);
            this.rAspect_Custom.Name = "rAspect_Custom";
            this.rAspect_Custom.Size = new System.Drawing.Size(61, 18);
            this.rAspect_Custom.TabIndex = 14;
            this.rAspect_Custom.TabStop = true;
            this.rAspect_Custom.Text = "Custom";
            this.rAspect_Custom.UseVisualStyleBackColor = true;
            this.rAspect_Custom.CheckedChanged += new System.EventHandler(this.rAspect_Custom_CheckedChanged);
            // 
            // pQuality
            // 
            this.pQuality.Controls.Add(this.lAAHigh);
            this.pQuality.Controls.Add(this.lAAMedium);
            this.pQuality.Controls.Add(this.lAALow);
            this.pQuality.Controls.Add(this.cbAntialiasEnabled);
            this.pQuality.Controls.Add(this.tbAntialias);
            this.pQuality.Location = new System.Drawing.Point(22, 301);
            this.pQuality.Name = "pQuality";
            this.pQuality.Size = new System.Drawing.Size(316, 91);
            this.pQuality.TabIndex = 20;
            // 
            // lAAHigh
            // 
            this.lAAHigh.AutoSize = true;
            this.lAAHigh.Location = new System.Drawing.Point(236, 69);
            this.lAAHigh.Name = "lAAHigh";
            this.lAAHigh.Size = new System.Drawing.Size(27, 14);
            this.lAAHigh.TabIndex = 9;
            this.lAAHigh.Text = "high";
            this.lAAHigh.TextAlign = System.Drawing.ContentAlignment.MiddleCenter;
            // 
            // lAAMedium
            // 
            this.lAAMedium.AutoSize = true;
            this.lAAMedium.Location = new System.Drawing.Point(142, 69);
            this.lAAMedium.Name = "lAAMedium";
            this.lAAMedium.Size = new System.Drawing.Size(43, 14);
            this.lAAMedium.TabIndex = 9;
            this.lAAMedium.Text = "medium";
            this.lAAMedium.TextAlign = System.Drawing.ContentAlignment.MiddleCenter;
            // 
            // lAALow
            // 
            this.lAALow.AutoSize = true;
            this.lAALow.Location = new System.Drawing.Point(61, 69);
            this.lAALow.Name = "lAALow";
            this.lAALow.Size = new System.Drawing.Size(25, 14);
            this.lAALow.TabIndex = 9;
            this.lAALow.Text = "low";
            this.lAALow.TextAlign = System.Drawing.ContentAlignment.MiddleCenter;
            // 
            // cbAntialiasEnabled
            // 
            this.cbAntialiasEnabled.AutoSize = true;
            this.cbAntialiasEnabled.Checked = true;
            this.cbAntialiasEnabled.CheckState = System.Windows.Forms.CheckState.Checked;
            this.cbAntialiasEnabled.Location = new System.Drawing.Point(64, 12);
            this.cbAntialiasEnabled.Name = "cbAntialiasEnabled";
            this.cbAntialiasEnabled.Size = new System.Drawing.Size(124, 18);
            this.cbAntialiasEnabled.TabIndex = 21;
            this.cbAntialiasEnabled.Text = "Enable multisampling";
            this.cbAntialiasEnabled.UseVisualStyleBackColor = true;
            this.cbAntialiasEnabled.CheckedChanged += new System.EventHandler(this.cbAntialiasEnabled_CheckedChanged);
            // 
            // tbAntialias
            // 
            this.tbAntialias.BackColor = System.Drawing.Color.White;
            this.tbAntialias.LargeChange = 3;
            this.tbAntialias.Location = new System.Drawing.Point(60, 36);
            this.tbAntialias.Maximum = 2;
            this.tbAntialias.Name = "tbAntialias";
            this.tbAntialias.Size = new System.Drawing.Size(201, 45);
            this.tbAntialias.TabIndex = 22;
            this.tbAntialias.Value = 2;
            // 
            // lMouseDesc
            // 
            this.lMouseDesc.ForeColor = System.Drawing.Color.DarkGray;
            this.lMouseDesc.Location = new System.Drawing.Point(19, 440);
            this.lMouseDesc.Name = "lMouseDesc";
            this.lMouseDesc.Size = new System.Drawing.Size(343, 32);
            this.lMouseDesc.TabIndex = 2;
            this.lMouseDesc.Text = "Specify if the Windows mouse cursor is visible on the render output.";
            // 
            // lQualityDesc
            // 
            this.lQualityDesc.ForeColor = System.Drawing.Color.DarkGray;
            this.lQualityDesc.Location = new System.Drawing.Point(19, 208);
            this.lQualityDesc.Name = "lQualityDesc";
            this.lQualityDesc.Size = new System.Drawing.Size(338, 89);
            this.lQualityDesc.TabIndex = 2;
            this.lQualityDesc.Text = resources.GetString("lQualityDesc.Text");
            // 
            // lMouse
            // 
            this.lMouse.AutoSize = true;
            this.lMouse.Font = new System.Drawing.Font("Arial", 9F, System.Drawing.FontStyle.Bold, System.Drawing.GraphicsUnit.Point, ((byte)(0)));
            this.lMouse.Location = new System.Drawing.Point(19, 419);
            this.lMouse.Name = "lMouse";
            this.lMouse.Size = new System.Drawing.Size(122, 15);
            this.lMouse.TabIndex = 1;
            this.lMouse.Text = "Show mouse cursor";
            // 
            // lQuality
            // 
            this.lQuality.AutoSize = true;
            this.lQuality.Font = new System.Drawing.Font("Arial", 9F, System.Drawing.FontStyle.Bold, System.Drawing.GraphicsUnit.Point, ((byte)(0)));
            this.lQuality.Location = new System.Drawing.Point(19, 187);
            this.lQuality.Name = "lQuality";
            this.lQuality.Size = new System.Drawing.Size(184, 15);
            this.lQuality.TabIndex = 1;
            this.lQuality.Text = "Render quality and anti-aliasing";
            // 
            // lAspectDesc
            // 
            this.lAspectDesc.ForeColor = System.Drawing.Color.DarkGray;
            this.lAspectDesc.Location = new System.Drawing.Point(19, 43);
            this.lAspectDesc.Name = "lAspectDesc";
            this.lAspectDesc.Size = new System.Drawing.Size(338, 28);
            this.lAspectDesc.TabIndex = 2;
            this.lAspectDesc.Text = "Select the aspect (ratio between width and height)\r\nor choose 'Custom' and enter your desired values.";
            // 
            // lAspect
            // 
            this.lAspect.AutoSize = true;
            this.lAspect.Font = new System.Drawing.Font("Arial", 9F, System.Drawing.FontStyle.Bold, System.Drawing.GraphicsUnit.Point, ((byte)(0)));
            this.lAspect.Location = new System.Drawing.Point(19, 22);
            this.lAspect.Name = "lAspect";
            this.lAspect.Size = new System.Drawing.Size(119, 15);
            this.lAspect.TabIndex = 1;
            this.lAspect.Text = "Render aspect ratio";
            // 
            // tabPage3
            // 
            this.tabPage3.Controls.Add(this.page3);
            this.tabPage3.Location = new System.Drawing.Point(4, 23);
            this.tabPage3.Name = "tabPage3";
            this.tabPage3.Size = new System.Drawing.Size(364, 508);
            this.tabPage3.TabIndex = 2;
            this.tabPage3.Text = "Culture and character type settings";
            this.tabPage3.UseVisualStyleBackColor = true;
            // 
            // page3
            // 
            this.page3.Controls.Add(this.cbGreek);
            this.page3.Controls.Add(this.cbCyrillic);
            this.page3.Controls.Add(this.cbFarEast);
            this.page3.Controls.Add(this.cbSymbols);
            this.page3.Controls.Add(this.cbArabic);
            this.page3.Controls.Add(this.cbCulture);
            this.page3.Controls.Add(this.lSymbolsDesc);
            this.page3.Controls.Add(this.lCharsetsDesc2);
            this.page3.Controls.Add(this.lCharsetsDesc);
            this.page3.Controls.Add(this.lCultureDesc);
            this.page3.Controls.Add(this.lSymbols);
            this.page3.Controls.Add(this.lCharsets);
            this.page3.Controls.Add(this.lCulture);
            this.page3.Dock = System.Windows.Forms.DockStyle.Fill;
            this.page3.Location = new System.Drawing.Point(0, 0);
            this.page3.Name = "page3";
            this.page3.Size = new System.Drawing.Size(364, 508);
            this.page3.TabIndex = 1;
            // 
            // cbGreek
            // 
            this.cbGreek.AutoSize = true;
            this.cbGreek.Location = new System.Drawing.Point(22, 309);
            this.cbGreek.Name = "cbGreek";
            this.cbGreek.Size = new System.Drawing.Size(55, 18);
            this.cbGreek.TabIndex = 23;
            this.cbGreek.Text = "Greek";
            this.cbGreek.UseVisualStyleBackColor = true;
            // 
            // cbCyrillic
            // 
            this.cbCyrillic.AutoSize = true;
            this.cbCyrillic.Location = new System.Drawing.Point(22, 285);
            this.cbCyrillic.Name = "cbCyrillic";
            this.cbCyrillic.Size = new System.Drawing.Size(57, 18);
            this.cbCyrillic.TabIndex = 22;
            this.cbCyrillic.Text = "Cyrillic";
            this.cbCyrillic.UseVisualStyleBackColor = true;
            // 
            // cbFarEast
            // 
            this.cbFarEast.AutoSize = true;
            this.cbFarEast.Location = new System.Drawing.Point(108, 261);
            this.cbFarEast.Name = "cbFarEast";
            this.cbFarEast.Size = new System.Drawing.Size(151, 18);
            this.cbFarEast.TabIndex = 24;
            this.cbFarEast.Text = "Far East (CJK) and others";
            this.cbFarEast.UseVisualStyleBackColor = true;
            // 
            // cbSymbols
            // 
            this.cbSymbols.AutoSize = true;
            this.cbSymbols.Location = new System.Drawing.Point(19, 495);
            this.cbSymbols.Name = "cbSymbols";
            this.cbSymbols.Size = new System.Drawing.Size(155, 18);
            this.cbSymbols.TabIndex = 31;
            this.cbSymbols.Text = "Include Symbol Characters";
            this.cbSymbols.UseVisualStyleBackColor = true;
            // 
            // cbArabic
            // 
            this.cbArabic.AutoSize = true;
            this.cbArabic.Location = new System.Drawing.Point(22, 261);
            this.cbArabic.Name = "cbArabic";
            this.cbArabic.Size = new System.Drawing.Size(58, 18);
            this.cbArabic.TabIndex = 21;
            this.cbArabic.Text = "Arabic";
            this.cbArabic.UseVisualStyleBackColor = true;
            // 
            // cbCulture
            // 
            this.cbCulture.DropDownStyle = System.Windows.Forms.ComboBoxStyle.DropDownList;
            this.cbCulture.FormattingEnabled = true;
            this.cbCulture.Location = new System.Drawing.Point(22, 110);
            this.cbCulture.Name = "cbCulture";
            this.cbCulture.Size = new System.Drawing.Size(230, 22);
            this.cbCulture.TabIndex = 11;
            this.cbCulture.SelectedIndexChanged += new System.EventHandler(this.cbCulture_SelectedIndexChanged);
            // 
            // lSymbolsDesc
            // 
            this.lSymbolsDesc.ForeColor = System.Drawing.Color.DarkGray;
            this.lSymbolsDesc.Location = new System.Drawing.Point(19, 431);
            this.lSymbolsDesc.Name = "lSymbolsDesc";
            this.lSymbolsDesc.Size = new System.Drawing.Size(345, 61);
            this.lSymbolsDesc.TabIndex = 3;
            this.lSymbolsDesc.Text = resources.GetString("lSymbolsDesc.Text");
            // 
            // lCharsetsDesc2
            // 
            this.lCharsetsDesc2.ForeColor = System.Drawing.Color.DarkGray;
            this.lCharsetsDesc2.Location = new System.Drawing.Point(19, 330);
            this.lCharsetsDesc2.Name = "lCharsetsDesc2";
            this.lCharsetsDesc2.Size = new System.Drawing.Size(345, 51);
            this.lCharsetsDesc2.TabIndex = 3;
            this.lCharsetsDesc2.Text = "Please note that the used fonts must contain the actual characters.\r\nZalrafen does not (in contrast to Windows) substitute missed characters against a default font!";
            // 
            // lCharsetsDesc
            // 
            this.lCharsetsDesc.ForeColor = System.Drawing.Color.DarkGray;
            this.lCharsetsDesc.Location = new System.Drawing.Point(19, 183);
            this.lCharsetsDesc.Name = "lCharsetsDesc";
            this.lCharsetsDesc.Size = new System.Drawing.Size(345, 75);
            this.lCharsetsDesc.TabIndex = 3;
            this.lCharsetsDesc.Text = resources.GetString("lCharsetsDesc.Text");
            // 
            // lCultureDesc
            // 
            this.lCultureDesc.ForeColor = System.Drawing.Color.DarkGray;
            this.lCultureDesc.Location = new System.Drawing.Point(19, 43);
            this.lCultureDesc.Name = "lCultureDesc";
            this.lCultureDesc.Size = new System.Drawing.Size(345, 64);
            this.lCultureDesc.TabIndex = 3;
            this.lCultureDesc.Text = resources.GetString("lCultureDesc.Text");
            // 
            // lSymbols
            // 
            this.lSymbols.AutoSize = true;
            this.lSymbols.Font = new System.Drawing.Font("Arial", 9F, System.Drawing.FontStyle.Bold, System.Drawing.GraphicsUnit.Point, ((byte)(0)));
            this.lSymbols.Location = new System.Drawing.Point(18, 407);
            this.lSymbols.Name = "lSymbols";
            this.lSymbols.Size = new System.Drawing.Size(160, 15);
            this.lSymbols.TabIndex = 2;
            this.lSymbols.Text = "Include Symbol Characters";
            // 
            // lCharsets
            // 
            this.lCharsets.AutoSize = true;
            this.lCharsets.Font = new System.Drawing.Font("Arial", 9F, System.Drawing.FontStyle.Bold, System.Drawing.GraphicsUnit.Point, ((byte)(0)));
            this.lCharsets.Location = new System.Drawing.Point(19, 157);
            this.lCharsets.Name = "lCharsets";
            this.lCharsets.Size = new System.Drawing.Size(152, 15);
            this.lCharsets.TabIndex = 2;
            this.lCharsets.Text = "Additional Character Sets";
            // 
            // lCulture
            // 
            this.lCulture.AutoSize = true;
            this.lCulture.Font = new System.Drawing.Font("Arial", 9F, System.Drawing.FontStyle.Bold, System.Drawing.GraphicsUnit.Point, ((byte)(0)));
            this.lCulture.Location = new System.Drawing.Point(19, 22);
            this.lCulture.Name = "lCulture";
            this.lCulture.Size = new System.Drawing.Size(176, 15);
            this.lCulture.TabIndex = 2;
            this.lCulture.Text = "Culture and language settings";
            // 
            // tabPage4
            // 
            this.tabPage4.Controls.Add(this.page4);
            this.tabPage4.Location = new System.Drawing.Point(4, 23);
            this.tabPage4.Name = "tabPage4";
            this.tabPage4.Size = new System.Drawing.Size(364, 508);
            this.tabPage4.TabIndex = 3;
            this.tabPage4.Text = "Summary";
            this.tabPage4.UseVisualStyleBackColor = true;
            // 
            // page4
            // 
            this.page4.Controls.Add(this.pictureBox2);
            this.page4.Controls.Add(this.bBrowseFolder);
            this.page4.Controls.Add(this.tbFolder);
            this.page4.Controls.Add(this.pbBraces);
            this.page4.Controls.Add(this.lSummary0);
            this.page4.Controls.Add(this.lSummary4);
            this.page4.Controls.Add(this.lSummary10);
            this.page4.Controls.Add(this.lSummary7);
            this.page4.Controls.Add(this.lSummary9);
            this.page4.Controls.Add(this.lSummary3);
            this.page4.Controls.Add(this.lSummary6);
            this.page4.Controls.Add(this.lSummary2);
            this.page4.Controls.Add(this.lsSymbols);
            this.page4.Controls.Add(this.lsDesc);
            this.page4.Controls.Add(this.lsCategory);
            this.page4.Controls.Add(this.lsCharSets);
            this.page4.Controls.Add(this.lsMouseCursor);
            this.page4.Controls.Add(this.lsAntialias);
            this.page4.Controls.Add(this.lsCulture);
            this.page4.Controls.Add(this.lsCopyright);
            this.page4.Controls.Add(this.lsAspect);
            this.page4.Controls.Add(this.lSummary8);
            this.page4.Controls.Add(this.lsAuthor);
            this.page4.Controls.Add(this.lSummary5);
            this.page4.Controls.Add(this.lsName);
            this.page4.Controls.Add(this.lFinish);
            this.page4.Controls.Add(this.lFolderDesc);
            this.page4.Controls.Add(this.lSummary1);
            this.page4.Controls.Add(this.lFolder);
            this.page4.Controls.Add(this.lSummary);
            this.page4.Dock = System.Windows.Forms.DockStyle.Fill;
            this.page4.Location = new System.Drawing.Point(0, 0);
            this.page4.Name = "page4";
            this.page4.Size = new System.Drawing.Size(364, 508);
            this.page4.TabIndex = 0;
            // 
            // pictureBox2
            // 
            this.pictureBox2.Image = ((System.Drawing.Image)(resources.GetObject("pictureBox2.Image")));
            this.pictureBox2.Location = new System.Drawing.Point(337, 413);
            this.pictureBox2.Name = "pictureBox2";
            this.pictureBox2.Size = new System.Drawing.Size(16, 16);
            this.pictureBox2.TabIndex = 9;
            this.pictureBox2.TabStop = false;
            // 
            // bBrowseFolder
            // 
            this.bBrowseFolder.Location = new System.Drawing.Point(21, 439);
            this.bBrowseFolder.Name = "bBrowseFolder";
            this.bBrowseFolder.Size = new System.Drawing.Size(75, 23);
            this.bBrowseFolder.TabIndex = 12;
            this.bBrowseFolder.Text = "Browse ...";
            this.bBrowseFolder.UseVisualStyleBackColor = true;
            this.bBrowseFolder.Click += new System.EventHandler(this.bBrowseFolder_Click);
            // 
            // tbFolder
            // 
            this.tbFolder.Location = new System.Drawing.Point(22, 413);
            this.tbFolder.Name = "tbFolder";
            this.tbFolder.Size = new System.Drawing.Size(312, 20);
            this.tbFolder.TabIndex = 11;
            this.tbFolder.TextChanged += new System.EventHandler(this.tbFolder_TextChanged);
            // 
            // pbBraces
            // 
            this.pbBraces.BackgroundImage = ((System.Drawing.Image)(resources.GetObject("pbBraces.BackgroundImage")));
            this.pbBraces.Controls.Add(this.pbIcon);
            this.pbBraces.Location = new System.Drawing.Point(21, 135);
            this.pbBraces.Name = "pbBraces";
            this.pbBraces.Size = new System.Drawing.Size(54, 56);
            this.pbBraces.TabIndex = 6;
            // 
            // pbIcon
            // 
            this.pbIcon.BackColor = System.Drawing.Color.Gainsboro;
            this.pbIcon.Location = new System.Drawing.Point(3, 4);
            this.pbIcon.Name = "pbIcon";
            this.pbIcon.Size = new System.Drawing.Size(48, 48);
            this.pbIcon.TabIndex = 7;
            this.pbIcon.TabStop = false;
            // 
            // lSummary0
            // 
            this.lSummary0.AutoSize = true;
            this.lSummary0.ForeColor = System.Drawing.Color.DarkGray;
            this.lSummary0.Location = new System.Drawing.Point(19, 113);
            this.lSummary0.Name = "lSummary0";
            this.lSummary0.Size = new System.Drawing.Size(61, 14);
            this.lSummary0.TabIndex = 4;
            this.lSummary0.Text = "Description";
            // 
            // lSummary4
            // 
            this.lSummary4.AutoSize = true;
            this.lSummary4.ForeColor = System.Drawing.Color.DarkGray;
            this.lSummary4.Location = new System.Drawing.Point(19, 96);
            this.lSummary4.Name = "lSummary4";
            this.lSummary4.Size = new System.Drawing.Size(51, 14);
            this.lSummary4.TabIndex = 4;
            this.lSummary4.Text = "Category";
            // 
            // lSummary10
            // 
            this.lSummary10.AutoSize = true;
            this.lSummary10.ForeColor = System.Drawing.Color.DarkGray;
            this.lSummary10.Location = new System.Drawing.Point(19, 289);
            this.lSummary10.Name = "lSummary10";
            this.lSummary10.Size = new System.Drawing.Size(85, 14);
            this.lSummary10.TabIndex = 4;
            this.lSummary10.Text = "Include Symbols";
            // 
            // lSummary7
            // 
            this.lSummary7.AutoSize = true;
            this.lSummary7.ForeColor = System.Drawing.Color.DarkGray;
            this.lSummary7.Location = new System.Drawing.Point(19, 230);
            this.lSummary7.Name = "lSummary7";
            this.lSummary7.Size = new System.Drawing.Size(74, 14);
            this.lSummary7.TabIndex = 4;
            this.lSummary7.Text = "Mouse cursor";
            // 
            // lSummary9
            // 
            this.lSummary9.AutoSize = true;
            this.lSummary9.ForeColor = System.Drawing.Color.DarkGray;
            this.lSummary9.Location = new System.Drawing.Point(19, 273);
            this.lSummary9.Name = "lSummary9";
            this.lSummary9.Size = new System.Drawing.Size(86, 14);
            this.lSummary9.TabIndex = 4;
            this.lSummary9.Text = "Add. characters";
            // 
            // lSummary3
            // 
            this.lSummary3.AutoSize = true;
            this.lSummary3.ForeColor = System.Drawing.Color.DarkGray;
            this.lSummary3.Location = new System.Drawing.Point(19, 80);
            this.lSummary3.Name = "lSummary3";
            this.lSummary3.Size = new System.Drawing.Size(53, 14);
            this.lSummary3.TabIndex = 4;
            this.lSummary3.Text = "Copyright";
            // 
            // lSummary6
            // 
            this.lSummary6.AutoSize = true;
            this.lSummary6.ForeColor = System.Drawing.Color.DarkGray;
            this.lSummary6.Location = new System.Drawing.Point(19, 214);
            this.lSummary6.Name = "lSummary6";
            this.lSummary6.Size = new System.Drawing.Size(66, 14);
            this.lSummary6.TabIndex = 4;
            this.lSummary6.Text = "Anti-aliasing";
            // 
            // lSummary2
            // 
            this.lSummary2.AutoSize = true;
            this.lSummary2.ForeColor = System.Drawing.Color.DarkGray;
            this.lSummary2.Location = new System.Drawing.Point(19, 64);
            this.lSummary2.Name = "lSummary2";
            this.lSummary2.Size = new System.Drawing.Size(40, 14);
            this.lSummary2.TabIndex = 4;
            this.lSummary2.Text = "Author";
            // 
            // lsSymbols
            // 
            this.lsSymbols.Location = new System.Drawing.Point(111, 289);
            this.lsSymbols.Name = "lsSymbols";
            this.lsSymbols.Size = new System.Drawing.Size(230, 14);
            this.lsSymbols.TabIndex = 4;
            this.lsSymbols.Text = "Yes";
            // 
            // lsDesc
            // 
            this.lsDesc.Location = new System.Drawing.Point(111, 113);
            this.lsDesc.Name = "lsDesc";
            this.lsDesc.Size = new System.Drawing.Size(245, 70);
            this.lsDesc.TabIndex = 4;
            this.lsDesc.Text = "Description over multiple lines. Description over multiple lines. Description over multiple lines. Description over multiple lines. ";
            // 
            // lsCategory
            // 
            this.lsCategory.Location = new System.Drawing.Point(111, 96);
            this.lsCategory.Name = "lsCategory";
            this.lsCategory.Size = new System.Drawing.Size(230, 14);
            this.lsCategory.TabIndex = 4;
            this.lsCategory.Text = "Demos";
            // 
            // lsCharSets
            // 
            this.lsCharSets.Location = new System.Drawing.Point(111, 273);
            this.lsCharSets.Name = "lsCharSets";
            this.lsCharSets.Size = new System.Drawing.Size(230, 14);
            this.lsCharSets.TabIndex = 4;
            this.lsCharSets.Text = "Arabic";
            // 
            // lsMouseCursor
            // 
            this.lsMouseCursor.Location = new System.Drawing.Point(111, 230);
            this.lsMouseCursor.Name = "lsMouseCursor";
            this.lsMouseCursor.Size = new System.Drawing.Size(230, 14);
            this.lsMouseCursor.TabIndex = 4;
            this.lsMouseCursor.Text = "Yes";
            // 
            // lsAntialias
            // 
            this.lsAntialias.Location = new System.Drawing.Point(111, 214);
            this.lsAntialias.Name = "lsAntialias";
            this.lsAntialias.Size = new System.Drawing.Size(230, 14);
            this.lsAntialias.TabIndex = 4;
            this.lsAntialias.Text = "Best";
            // 
            // lsCulture
            // 
            this.lsCulture.Location = new System.Drawing.Point(111, 257);
            this.lsCulture.Name = "lsCulture";
            this.lsCulture.Size = new System.Drawing.Size(230, 14);
            this.lsCulture.TabIndex = 4;
            this.lsCulture.Text = "System";
            // 
            // lsCopyright
            // 
            this.lsCopyright.Location = new System.Drawing.Point(111, 80);
            this.lsCopyright.Name = "lsCopyright";
            this.lsCopyright.Size = new System.Drawing.Size(230, 14);
            this.lsCopyright.TabIndex = 4;
            this.lsCopyright.Text = "Invisible Co";
            // 
            // lsAspect
            // 
            this.lsAspect.Location = new System.Drawing.Point(111, 198);
            this.lsAspect.Name = "lsAspect";
            this.lsAspect.Size = new System.Drawing.Size(230, 14);
            this.lsAspect.TabIndex = 4;
            this.lsAspect.Text = "16:9";
            // 
            // lSummary8
            // 
            this.lSummary8.AutoSize = true;
            this.lSummary8.ForeColor = System.Drawing.Color.DarkGray;
            this.lSummary8.Location = new System.Drawing.Point(19, 257);
            this.lSummary8.Name = "lSummary8";
            this.lSummary8.Size = new System.Drawing.Size(41, 14);
            this.lSummary8.TabIndex = 4;
            this.lSummary8.Text = "Culture";
            // 
            // lsAuthor
            // 
            this.lsAuthor.Location = new System.Drawing.Point(111, 64);
            this.lsAuthor.Name = "lsAuthor";
            this.lsAuthor.Size = new System.Drawing.Size(230, 14);
            this.lsAuthor.TabIndex = 4;
            this.lsAuthor.Text = "John Doe";
            // 
            // lSummary5
            // 
            this.lSummary5.AutoSize = true;
            this.lSummary5.ForeColor = System.Drawing.Color.DarkGray;
            this.lSummary5.Location = new System.Drawing.Point(19, 198);
            this.lSummary5.Name = "lSummary5";
            this.lSummary5.Size = new System.Drawing.Size(66, 14);
            this.lSummary5.TabIndex = 4;
            this.lSummary5.Text = "Aspect ratio";
            // 
            // lsName
            // 
            this.lsName.Font = new System.Drawing.Font("Arial", 8.25F, System.Drawing.FontStyle.Bold, System.Drawing.GraphicsUnit.Point, ((byte)(0)));
            this.lsName.Location = new System.Drawing.Point(111, 48);
            this.lsName.Name = "lsName";
            this.lsName.Size = new System.Drawing.Size(230, 14);
            this.lsName.TabIndex = 4;
            this.lsName.Text = "The Ultimative V Project";
            // 
            // lFinish
            // 
            this.lFinish.Font = new System.Drawing.Font("Arial", 8.25F, System.Drawing.FontStyle.Regular, System.Drawing.GraphicsUnit.Point, ((byte)(0)));
            this.lFinish.ForeColor = System.Drawing.Color.FromArgb(((int)(((byte)(255)))), ((int)(((byte)(128)))), ((int)(((byte)(0)))));
            this.lFinish.Location = new System.Drawing.Point(20, 505);
            this.lFinish.Name = "lFinish";
            this.lFinish.Size = new System.Drawing.Size(345, 19);
            this.lFinish.TabIndex = 4;
            this.lFinish.Text = "Click the 'Finish' button below to create your Zalrafen Project.";
            // 
            // lFolderDesc
            // 
            this.lFolderDesc.ForeColor = System.Drawing.Color.DarkGray;
            this.lFolderDesc.Location = new System.Drawing.Point(19, 358);
            this.lFolderDesc.Name = "lFolderDesc";
            this.lFolderDesc.Size = new System.Drawing.Size(342, 52);
            this.lFolderDesc.TabIndex = 4;
            this.lFolderDesc.Text = "Finally specify where you want to store your Zalrafen project.\r\nZalrafen will create a sub folder at the given location to store all project related data.";
            // 
            // lSummary1
            // 
            this.lSummary1.AutoSize = true;
            this.lSummary1.ForeColor = System.Drawing.Color.DarkGray;
            this.lSummary1.Location = new System.Drawing.Point(19, 48);
            this.lSummary1.Name = "lSummary1";
            this.lSummary1.Size = new System.Drawing.Size(34, 14);
            this.lSummary1.TabIndex = 4;
            this.lSummary1.Text = "Name";
            // 
            // lFolder
            // 
            this.lFolder.AutoSize = true;
            this.lFolder.Font = new System.Drawing.Font("Arial", 9F, System.Drawing.FontStyle.Bold, System.Drawing.GraphicsUnit.Point, ((byte)(0)));
            this.lFolder.Location = new System.Drawing.Point(19, 329);
            this.lFolder.Name = "lFolder";
            this.lFolder.Size = new System.Drawing.Size(126, 15);
            this.lFolder.TabIndex = 3;
            this.lFolder.Text = "Zalrafen Project folder";
            // 
            // lSummary
            // 
            this.lSummary.AutoSize = true;
            this.lSummary.Font = new System.Drawing.Font("Arial", 9F, System.Drawing.FontStyle.Bold, System.Drawing.GraphicsUnit.Point, ((byte)(0)));
            this.lSummary.Location = new System.Drawing.Point(19, 22);
            this.lSummary.Name = "lSummary";
            this.lSummary.Size = new System.Drawing.Size(62, 15);
            this.lSummary.TabIndex = 3;
            this.lSummary.Text = "Summary";
            // 
            // pbSettings
            // 
            this.pbSettings.Anchor = ((System.Windows.Forms.AnchorStyles)((System.Windows.Forms.AnchorStyles.Bottom | System.Windows.Forms.AnchorStyles.Left)));
            this.pbSettings.Image = ((System.Drawing.Image)(resources.GetObject("pbSettings.Image")));
            this.pbSettings.Location = new System.Drawing.Point(131, 513);
            this.pbSettings.Name = "pbSettings";
            this.pbSettings.Size = new System.Drawing.Size(16, 16);
            this.pbSettings.TabIndex = 2;
            this.pbSettings.TabStop = false;
            // 
            // lModify
            // 
            this.lModify.Anchor = ((System.Windows.Forms.AnchorStyles)((System.Windows.Forms.AnchorStyles.Bottom | System.Windows.Forms.AnchorStyles.Left)));
            this.lModify.Location = new System.Drawing.Point(12, 472);
            this.lModify.Name = "lModify";
            this.lModify.Size = new System.Drawing.Size(144, 64);
            this.lModify.TabIndex = 1;
            this.lModify.Text = "You can change all settings\r\n(except the project path) \r\nat any time later in the \r\nproject settings dialog.";
            // 
            // pLeft
            // 
            this.pLeft.BackColor = System.Drawing.Color.FromArgb(((int)(((byte)(208)))), ((int)(((byte)(212)))), ((int)(((byte)(221)))));
            this.pLeft.Controls.Add(this.pbSettings);
            this.pLeft.Controls.Add(this.lModify);
            this.pLeft.Controls.Add(this.lCreationProgress);
            this.pLeft.Controls.Add(this.lRemeber);
            this.pLeft.Dock = System.Windows.Forms.DockStyle.Left;
            this.pLeft.Location = new System.Drawing.Point(0, 0);
            this.pLeft.Name = "pLeft";
            this.pLeft.Padding = new System.Windows.Forms.Padding(12, 0, 12, 0);
            this.pLeft.Size = new System.Drawing.Size(162, 535);
            this.pLeft.TabIndex = 1;
            // 
            // lCreationProgress
            // 
            this.lCreationProgress.AutoSize = true;
            this.lCreationProgress.Font = new System.Drawing.Font("Arial", 9F, System.Drawing.FontStyle.Bold, System.Drawing.GraphicsUnit.Point, ((byte)(0)));
            this.lCreationProgress.ForeColor = System.Drawing.Color.White;
            this.lCreationProgress.Location = new System.Drawing.Point(12, 22);
            this.lCreationProgress.Name = "lCreationProgress";
            this.lCreationProgress.Size = new System.Drawing.Size(60, 15);
            this.lCreationProgress.TabIndex = 0;
            this.lCreationProgress.Text = "Progress";
            // 
            // lRemeber
            // 
            this.lRemeber.Anchor = ((System.Windows.Forms.AnchorStyles)((System.Windows.Forms.AnchorStyles.Bottom | System.Windows.Forms.AnchorStyles.Left)));
            this.lRemeber.AutoSize = true;
            this.lRemeber.Font = new System.Drawing.Font("Arial", 9F, System.Drawing.FontStyle.Bold, System.Drawing.GraphicsUnit.Point, ((byte)(0)));
            this.lRemeber.Location = new System.Drawing.Point(12, 456);
            this.lRemeber.Name = "lRemeber";
            this.lRemeber.Size = new System.Drawing.Size(70, 15);
            this.lRemeber.TabIndex = 0;
            this.lRemeber.Text = "Remember";
            // 
            // pContent
            // 
            this.pContent.BackColor = System.Drawing.Color.White;
            this.pContent.Controls.Add(this.tabs);
            this.pContent.Dock = System.Windows.Forms.DockStyle.Fill;
            this.pContent.Location = new System.Drawing.Point(162, 0);
            this.pContent.Name = "pContent";
            this.pContent.Size = new System.Drawing.Size(372, 535);
            this.pContent.TabIndex = 2;
            // 
            // pButtons
            // 
            this.pButtons.Border3DStyle = System.Windows.Forms.Border3DStyle.Etched;
            this.pButtons.BorderColor = System.Drawing.Color.Black;
            this.pButtons.BorderSides = System.Windows.Forms.Border3DSide.Top;
            this.pButtons.Controls.Add(this.bBack);
            this.pButtons.Controls.Add(this.bNext);
            this.pButtons.Controls.Add(this.bCancel);
            this.pButtons.Dock = System.Windows.Forms.DockStyle.Bottom;
            this.pButtons.Location = new System.Drawing.Point(0, 535);
            this.pButtons.Name = "pButtons";
            this.pButtons.Size = new System.Drawing.Size(534, 43);
            this.pButtons.TabIndex = 0;
            // 
            // bBack
            // 
            this.bBack.Anchor = ((System.Windows.Forms.AnchorStyles)((System.Windows.Forms.AnchorStyles.Top | System.Windows.Forms.AnchorStyles.Right)));
            this.bBack.Location = new System.Drawing.Point(259, 8);
            this.bBack.Name = "bBack";
            this.bBack.Size = new System.Drawing.Size(75, 23);
            this.bBack.TabIndex = 101;
            this.bBack.Text = "< Back";
            this.bBack.UseVisualStyleBackColor = true;
            this.bBack.Click += new System.EventHandler(this.bBack_Click);
            // 
            // bNext
            // 
            this.bNext.Anchor = ((System.Windows.Forms.AnchorStyles)((System.Windows.Forms.AnchorStyles.Top | System.Windows.Forms.AnchorStyles.Right)));
            this.bNext.Location = new System.Drawing.Point(340, 8);
            this.bNext.Name = "bNext";
            this.bNext.Size = new System.Drawing.Size(75, 23);
            this.bNext.TabIndex = 102;
            this.bNext.Text = "Next >";
            this.bNext.UseVisualStyleBackColor = true;
            this.bNext.Click += new System.EventHandler(this.bNext_Click);
            // 
            // bCancel
            // 
            this.bCancel.Anchor = ((System.Windows.Forms.AnchorStyles)((System.Windows.Forms.AnchorStyles.Top | System.Windows.Forms.AnchorStyles.Right)));
            this.bCancel.Location = new System.Drawing.Point(445, 8);
            this.bCancel.Name = "bCancel";
            this.bCancel.Size = new System.Drawing.Size(75, 23);
            this.bCancel.TabIndex = 103;
            this.bCancel.Text = "Cancel";
            this.bCancel.UseVisualStyleBackColor = true;
            this.bCancel.Click += new System.EventHandler(this.bCancel_Click);
            // 
            // defaultIcons
            // 
            this.defaultIcons.ImageStream = ((System.Windows.Forms.ImageListStreamer)(resources.GetObject("defaultIcons.ImageStream")));
            this.defaultIcons.TransparentColor = System.Drawing.Color.Transparent;
            this.defaultIcons.Images.SetKeyName(0, "createProjectWizardIcons_V.png");
            this.defaultIcons.Images.SetKeyName(1, "createProjectWizardIcons_repositories.png");
            this.defaultIcons.Images.SetKeyName(2, "createProjectWizardIcons_tutorials.png");
            // 
            // toolTip1
            // 
            this.toolTip1.AutoPopDelay = 15000;
            this.toolTip1.InitialDelay = 500;
            this.toolTip1.ReshowDelay = 100;
            this.toolTip1.ShowAlways = true;
            // 
            // folderBrowserDialog1
            // 
            this.folderBrowserDialog1.Description = "Select Project Folder";
            this.folderBrowserDialog1.RootFolder = System.Environment.SpecialFolder.MyComputer;
            // 
            // CreateProjectWizard
            // 
            this.AutoScaleDimensions = new System.Drawing.SizeF(6F, 14F);
            this.AutoScaleMode = System.Windows.Forms.AutoScaleMode.Font;
            this.ClientSize = new System.Drawing.Size(534, 578);
            this.Controls.Add(this.pContent);
            this.Controls.Add(this.pLeft);
            this.Controls.Add(this.pButtons);
            this.Font = new System.Drawing.Font("Arial", 8.25F, System.Drawing.FontStyle.Regular, System.Drawing.GraphicsUnit.Point, ((byte)(0)));
            this.FormBorderStyle = System.Windows.Forms.FormBorderStyle.FixedDialog;
            this.MaximizeBox = false;
            this.MinimizeBox = false;
            this.Name = "CreateProjectWizard";
            this.ShowInTaskbar = false;
            this.StartPosition = System.Windows.Forms.FormStartPosition.CenterParent;
            this.Text = "Create Project";
            this.tabs.ResumeLayout(false);
            this.tabPage1.ResumeLayout(false);
            this.page1.ResumeLayout(false);
            this.page1.PerformLayout();
            ((System.ComponentModel.ISupportInitialize)(this.pbCategory)).EndInit();
            ((System.ComponentModel.ISupportInitialize)(this.pbStar)).EndInit();
            this.tabPage2.ResumeLayout(false);
            this.page2.ResumeLayout(false);
            this.page2.PerformLayout();
            this.pAspect.ResumeLayout(false);
            this.pAspect.PerformLayout();
            ((System.ComponentModel.ISupportInitialize)(this.numAspectHeight)).EndInit();
            ((System.ComponentModel.ISupportInitialize)(this.numAspectW)).EndInit();
            this.pQuality.ResumeLayout(false);
            this.pQuality.PerformLayout();
            ((System.ComponentModel.ISupportInitialize)(this.tbAntialias)).EndInit();
            this.tabPage3.ResumeLayout(false);
            this.page3.ResumeLayout(false);
            this.page3.PerformLayout();
            this.tabPage4.ResumeLayout(false);
            this.page4.ResumeLayout(false);
            this.page4.PerformLayout();
            ((System.ComponentModel.ISupportInitialize)(this.pictureBox2)).EndInit();
            this.pbBraces.ResumeLayout(false);
            ((System.ComponentModel.ISupportInitialize)(this.pbIcon)).EndInit();
            ((System.ComponentModel.ISupportInitialize)(this.pbSettings)).EndInit();
            this.pLeft.ResumeLayout(false);
            this.pLeft.PerformLayout();
            this.pContent.ResumeLayout(false);
            ((System.ComponentModel.ISupportInitialize)(this.pButtons)).EndInit();
            this.pButtons.ResumeLayout(false);
            this.ResumeLayout(false);

        }

        /// <summary>
        /// Never shown; it only supplies the page panels and the step titles for the side labels.
        /// </summary>
        private System.Windows.Forms.TabControl tabs;
        private System.Windows.Forms.TabPage tabPage1;
        private System.Windows.Forms.TabPage tabPage2;
        private System.Windows.Forms.TabPage tabPage3;
        private System.Windows.Forms.TabPage tabPage4;
        private System.Windows.Forms.Panel page4;
        /// <summary>
        /// The side panel that receives the step labels built in Init.
        /// </summary>
        private System.Windows.Forms.Panel pLeft;
        /// <summary>
        /// Shows one page panel at a time, moved in by SetPage.
        /// </summary>
        private System.Windows.Forms.Panel pContent;
        /// <summary>
        /// Hosts Back, Next and Cancel along the bottom of the form.
        /// </summary>
        private Syncfusion.Windows.Forms.Tools.GradientPanel pButtons;
        private System.Windows.Forms.Button bBack;
        /// <summary>
        /// Its Text switches between "Next &gt;" and "Finish", and its Enabled state comes from
        /// ValidateUI.
        /// </summary>
        private System.Windows.Forms.Button bNext;
        private System.Windows.Forms.Button bCancel;
        private System.Windows.Forms.Panel page1;
        private System.Windows.Forms.Panel page2;
        private System.Windows.Forms.Panel page3;
        private System.Windows.Forms.Label lProjectNameDesc;
        private System.Windows.Forms.Label lProjectName;
        private System.Windows.Forms.PictureBox pbSettings;
        private System.Windows.Forms.Label lModify;
        private System.Windows.Forms.TextBox tbCopyright;
        private System.Windows.Forms.TextBox tbAuthor;
        private System.Windows.Forms.TextBox tbProjectName;
        private System.Windows.Forms.Label lCopyright;
        private System.Windows.Forms.Label lAuthor;
        private System.Windows.Forms.Label lProjectName2;
        private System.Windows.Forms.Label lCategoryDesc;
        private System.Windows.Forms.Label lCategory;
        private System.Windows.Forms.PictureBox pbStar;
        /// <summary>
        /// Owner-drawn, with indices into defaultIcons as its items; -1 marks a custom image.
        /// </summary>
        private System.Windows.Forms.ComboBox cbIcon;
        /// <summary>
        /// Supplies the default icons; its count sets how many items cbIcon has.
        /// </summary>
        private System.Windows.Forms.ImageList defaultIcons;
        private System.Windows.Forms.Button bBrowseIcon;
        private System.Windows.Forms.Label lRemeber;
        private System.Windows.Forms.Label lCreationProgress;
        private System.Windows.Forms.Label lProjectIconDesc;
        private System.Windows.Forms.Label lProjectIcon;
        private System.Windows.Forms.PictureBox pbCategory;
        private System.Windows.Forms.Label lProjectIcon2;
        private System.Windows.Forms.Label lAspectDesc;
        private System.Windows.Forms.Label lAspect;
        /// <summary>
        /// Width field, visible only when Custom is checked; Finish reads it whatever preset is
        /// chosen.
        /// </summary>
        private System.Windows.Forms.NumericUpDown numAspectW;
        private System.Windows.Forms.RadioButton rAspect_Custom;
        private System.Windows.Forms.RadioButton rAspect_16_10;
        private System.Windows.Forms.RadioButton rAspect_5_4;
        private System.Windows.Forms.RadioButton rAspect_16_9;
        private System.Windows.Forms.RadioButton rAspect_4_3;
        /// <summary>
        /// Height field paired with numAspectW and read the same way.
        /// </summary>
        private System.Windows.Forms.NumericUpDown numAspectHeight;
        private System.Windows.Forms.Label lAspectDots;
        private System.Windows.Forms.Label lQualityDesc;
        private System.Windows.Forms.Label lQuality;
        private System.Windows.Forms.Panel pQuality;
        private System.Windows.Forms.CheckBox cbMouse;
        private System.Windows.Forms.Panel pAspect;
        private System.Windows.Forms.Label lMouseDesc;
        private System.Windows.Forms.Label lMouse;
        private System.Windows.Forms.Label lCultureDesc;
        private System.Windows.Forms.Label lCulture;
        /// <summary>
        /// Lists VCultureInfo entries without the first one; its selection gates Next on the
        /// culture page.
        /// </summary>
        private System.Windows.Forms.ComboBox cbCulture;
        private System.Windows.Forms.Label lCharsetsDesc;
        private System.Windows.Forms.Label lCharsets;
        private System.Windows.Forms.CheckBox cbGreek;
        private System.Windows.Forms.CheckBox cbCyrillic;
        /// <summary>
        /// May show Indeterminate when the config holds only some of its three flags.
        /// </summary>
        private System.Windows.Forms.CheckBox cbFarEast;
        private System.Windows.Forms.CheckBox cbArabic;
        private System.Windows.Forms.Label lSymbolsDesc;
        private System.Windows.Forms.Label lCharsetsDesc2;
        private System.Windows.Forms.Label lSymbols;
        private System.Windows.Forms.CheckBox cbSymbols;
        private System.Windows.Forms.Label lSummary1;
        private System.Windows.Forms.Label lSummary;
        /// <summary>
        /// Frame panel around pbIcon on the summary page; its background image also serves as the
        /// frame in cbIcon_DrawItem.
        /// </summary>
        private System.Windows.Forms.Panel pbBraces;
        /// <summary>
        /// Holds the current icon, default or custom, that Finish clones into the config.
        /// </summary>
        private System.Windows.Forms.PictureBox pbIcon;
        private System.Windows.Forms.Label lSummary4;
        private System.Windows.Forms.Label lSummary10;
        private System.Windows.Forms.Label lSummary7;
        private System.Windows.Forms.Label lSummary9;
        private System.Windows.Forms.Label lSummary3;
        private System.Windows.Forms.Label lSummary6;
        private System.Windows.Forms.Label lSummary2;
        private System.Windows.Forms.Label lsSymbols;
        private System.Windows.Forms.Label lsCategory;
        private System.Windows.Forms.Label lsCharSets;
        private System.Windows.Forms.Label lsMouseCursor;
        private System.Windows.Forms.Label lsAntialias;
        private System.Windows.Forms.Label lsCulture;
        private System.Windows.Forms.Label lsCopyright;
        /// <summary>
        /// Shows a preset's label when the size matches a tag, otherwise width:height.
        /// </summary>
        private System.Windows.Forms.Label lsAspect;
        private System.Windows.Forms.Label lSummary8;
        private System.Windows.Forms.Label lsAuthor;
        private System.Windows.Forms.Label lSummary5;
        private System.Windows.Forms.Label lsName;
        private System.Windows.Forms.Label lFolderDesc;
        private System.Windows.Forms.Label lFolder;
        private System.Windows.Forms.Button bBrowseFolder;
        /// <summary>
        /// Its text must name an existing folder before Finish is enabled, and it is returned to
        /// the caller on OK.
        /// </summary>
        private System.Windows.Forms.TextBox tbFolder;
        private System.Windows.Forms.Label lFinish;
        private System.Windows.Forms.ComboBox cbCategory;
        private System.Windows.Forms.TextBox tbDescription;
        private System.Windows.Forms.Label lDescription;
        private System.Windows.Forms.PictureBox pictureBox2;
        private System.Windows.Forms.Label lAAHigh;
        private System.Windows.Forms.Label lAAMedium;
        private System.Windows.Forms.Label lAALow;
        private System.Windows.Forms.CheckBox cbAntialiasEnabled;
        /// <summary>
        /// Range 0..2 indexes qualities and selects the multisampling value in Finish.
        /// </summary>
        private System.Windows.Forms.TrackBar tbAntialias;
        /// <summary>
        /// Shows the character set descriptions set in Init.
        /// </summary>
        private System.Windows.Forms.ToolTip toolTip1;
        private System.Windows.Forms.Label lsDesc;
        private System.Windows.Forms.Label lSummary0;
        /// <summary>
        /// Its RootFolder is replaced in bBrowseFolder_Click before every use.
        /// </summary>
        private System.Windows.Forms.FolderBrowserDialog folderBrowserDialog1;

        #endregion
    }
}
