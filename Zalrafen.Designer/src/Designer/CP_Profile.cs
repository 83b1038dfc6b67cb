/*
 * Lets the user pick the hardware profile stored in a CFG_Profile from the shared
 * VProfile.PROFILES list, and edit that list. Activate takes the config and fills the drop-down;
 * choosing an entry only updates currentProfileID, which Deactivate writes back into the config.
 * Activate must run before Deactivate, since cfgProfile is set only there.
 */
using System;
using System.ComponentModel;
using System.Windows.Forms;
using Zalrafen.Kernel;
using IxsaZa;
using static Zalrafen.Kernel.Sys.ProjectConfig;

namespace Zalrafen.Designer
{
    [Description("Hardware Profiles define the available hardware and make it accessible by your scene")]
    public class CP_Profile : UserControl, IConfigEditor
    {
        #region "GUI ELEMENTS"

        Button button1;
        Label lbTop;
        ComboBox cbProfiles;
        System.ComponentModel.Container components;

        private void InitializeComponent()
        {
            this.button1 = new System.Windows.Forms.Button();
            this.lbTop = new System.Windows.Forms.Label();
            this.cbProfiles = new System.Windows.Forms.ComboBox();
            this.SuspendLayout();
            // 
            // button1
            // 
            this.button1.Location = new System.Drawing.Point(206, 54);
            this.button1.Name = "button1";
            this.button1.Size = new System.Drawing.Size(56, 23);
            this.button1.TabIndex = 0;
            this.button1.Text = "Edit";
            this.button1.UseVisualStyleBackColor = true;
            this.button1.Click += new System.EventHandler(this.button1_Click);
            // 
            // lbTop
            // 
            this.lbTop.AutoSize = true;
            this.lbTop.Location = new System.Drawing.Point(13, 40);
            this.lbTop.Name = "lbTop";
            this.lbTop.Size = new System.Drawing.Size(133, 13);
            this.lbTop.TabIndex = 1;
            this.lbTop.Text = "Selected Hardware Profile:";
            // 
            // cbProfiles
            // 
            this.cbProfiles.DropDownStyle = System.Windows.Forms.ComboBoxStyle.DropDownList;
            this.cbProfiles.Location = new System.Drawing.Point(16, 56);
            this.cbProfiles.Name = "cbProfiles";
            this.cbProfiles.Size = new System.Drawing.Size(184, 21);
            this.cbProfiles.TabIndex = 2;
            this.cbProfiles.SelectedIndexChanged += new System.EventHandler(this.cbProfiles_SelectedIndexChanged);
            // 
            // CP_Profile
            // 
            this.Controls.Add(this.cbProfiles);
            this.Controls.Add(this.lbTop);
            this.Controls.Add(this.button1);
            this.Name = "CP_Profile";
            this.Size = new System.Drawing.Size(272, 248);
            this.ResumeLayout(false);
            this.PerformLayout();

        }

        #endregion

        #region "Templates"

        #region Construct / Destruct

        public CP_Profile()
        {
            // Required for Windows.Forms Class Composition Designer support
            InitializeComponent();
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

        #endregion

        #endregion

        #region "EXTRA CODE"

        // Methods of the Editor-Class

        #region IConfigEditor Members
        public void Activate(
            object data)
        {
            // Anything other than a CFG_Profile, null included, is rejected before any state
            // changes.
            if (!(data is CFG_Profile))
                throw new ArgumentException("No Config Data");
            cfgProfile = (CFG_Profile)data;

            UpdateAll();
        }
        public void Reset()
        {
            // Before Activate there is no config to reset, so the call does nothing.
            if (cfgProfile != null)
            {
                cfgProfile.Reset();
                UpdateAll();
            }
        }
        #endregion

        private void UpdateCombo()
        {
            cbProfiles.Items.Clear();

            int n = VProfile.PROFILES.Count;
            for (int i = 0; i < n; i++)
            {
                cbProfiles.Items.Add(VProfile.PROFILES[i]);
            }
        }


        private CFG_Profile cfgProfile;

        public object Deactivate()
        {
            // The choice is held in currentProfileID until this point, so the config changes only
            // when the editor is deactivated.
            cfgProfile.ProfileID = currentProfileID;
            return cfgProfile;
        }

        private Guid currentProfileID;

        private void UpdateAll()
        {
            // An ID not found in the list falls back to the profile stored under Guid.Empty.
            VProfile p = VProfile.PROFILES[cfgProfile.ProfileID];
            if (p == null)
                p = VProfile.PROFILES[Guid.Empty];
            // The items are refilled first so that SelectedItem can match an entry in the new
            // list.
            UpdateCombo();
            cbProfiles.SelectedItem = p;
            currentProfileID = p.ID;
        }

        private void button1_Click(object sender, EventArgs e)
        {
            // The current choice is kept because rebuilding the items clears the drop-down's
            // selection.
            Guid oldID = currentProfileID;
            // PROFILES is passed by ref, so the editor may replace the whole collection; the list
            // is saved and reloaded only when Edit returns true.
            if (VProfileCollection.Edit(
                TopLevelControl as Form,
                ref VProfile.PROFILES))
            {
                try
                {
                    VProfile.PROFILES.Save();
                }
                catch (Exception ex)
                {
                    // A failed save is logged with a popup instead of being thrown, and the
                    // drop-down is still refreshed.
                    VLog.Error("MAIN", "Error saving Profiles", ex, VPopup.Always);
                }
                currentProfileID = oldID;
                VProfile p = VProfile.PROFILES[currentProfileID];
                UpdateCombo();
                // If the earlier profile no longer exists, the first entry is selected instead.
                if (p != null)
                    cbProfiles.SelectedItem = p;
                else
                    cbProfiles.SelectedIndex = 0;
            }
        }

        private void cbProfiles_SelectedIndexChanged(object sender, EventArgs e)
        {
            VProfile p = cbProfiles.SelectedItem as VProfile;
            // Clearing the items leaves no selection, which is ignored so that currentProfileID
            // survives a refresh.
            if (p != null && p.ID != currentProfileID)
            {
                currentProfileID = p.ID;
            }
        }

        #endregion
    }
}
