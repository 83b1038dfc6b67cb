/*
 * Edits a culture config object through a dropdown of cultures and one checkbox per character-set
 * value. Activate binds a CFG_Culture and copies its values into the controls through UpdateAll.
 * Deactivate writes the selection and the checked boxes back into that same object and returns it.
 * Reset restores the object's own defaults and refreshes the controls. Activate must run before
 * Deactivate or UpdateAll, since both read cfgCulture.
 */
using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.Reflection;
using System.Windows.Forms;
using System.ComponentModel.Design;
using Zalrafen.Kernel;
using Zalrafen.Designer.Shared;
using Sys = Zalrafen.Kernel.Sys;

namespace Zalrafen.Designer
{
    [Description("Settings to define which characters will be included for rendering as well which culture (language) Zalrafen has to use for Text formatting")]
    public partial class CP_Culture : UserControl, IConfigEditor
    {
        private Sys.ProjectConfig.CFG_Culture cfgCulture;

        public CP_Culture()
        {
            InitializeComponent();

            cbCulture.Items.Clear();
            cbCulture.Items.AddRange(VCultureInfo.GetCultures());
            // The first entry returned by GetCultures is dropped, so it can never be selected;
            // UpdateAll's fallback index 0 is then the second culture returned.
            cbCulture.Items.RemoveAt(0);

            foreach (Sys.CharacterSets cs in Enum.GetValues(typeof(Sys.CharacterSets)))
            {
                // All gets no checkbox of its own; Deactivate rebuilds any combination by OR-ing
                // the tags of the checked boxes.
                if (cs == Sys.CharacterSets.All)
                    continue;
                CheckBox cb = new CheckBox();
                cb.Text = cs.ToString();
                cb.Tag = cs;
                cb.AutoSize = true;
                flowCharacterSets.Controls.Add(cb);

                // The Description attribute on the matching enum field, when present, becomes the
                // checkbox tooltip.
                object[] attr = typeof(Sys.CharacterSets).GetField(cs.ToString()).GetCustomAttributes(typeof(DescriptionAttribute), false);
                if (attr.Length > 0)
                    toolTip.SetToolTip(cb, ((DescriptionAttribute)attr[0]).Description);

            }
        }

        #region IConfigEditor Members

        public void Activate(object data)
        {
            if (!(data is Sys.ProjectConfig.CFG_Culture))
                throw new ArgumentException("No Config Data");
            this.cfgCulture = data as Sys.ProjectConfig.CFG_Culture;
            UpdateAll();
        }

        public void Reset()
        {
            if (this.cfgCulture != null)
            {
                this.cfgCulture.Reset();
                UpdateAll();
            }
        }

        public object Deactivate()
        {
            // The as cast gives null if the selected item is not a VCultureInfo.
            cfgCulture.Culture = cbCulture.Items[cbCulture.SelectedIndex] as VCultureInfo;

            // Starts empty, so with no box checked CharacterSets is stored as 0.
            Sys.CharacterSets cs = 0;
            foreach (CheckBox cb in flowCharacterSets.Controls)
                if (cb.Checked)
                    cs |= (Sys.CharacterSets)cb.Tag;

            cfgCulture.CharacterSets = cs;

            return cfgCulture;
        }

        private void UpdateAll()
        {
            // A null culture, or one not found in the list, falls back to index 0.
            int idx = (cfgCulture.Culture == null) ? -1 : cbCulture.Items.IndexOf(cfgCulture.Culture);

            cbCulture.SelectedIndex = (idx >= 0) ? idx : 0;

            Sys.CharacterSets cs = cfgCulture.CharacterSets;
            // A box is checked when its value shares at least one bit with the stored mask.
            foreach (CheckBox cb in flowCharacterSets.Controls)
                cb.Checked = (((Sys.CharacterSets)cb.Tag & cs) != 0);
        }

        #endregion
    }
}
