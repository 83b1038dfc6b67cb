/*
 * Shows and edits a VFontStyle's quality through four radio buttons, and hosts a style-specific
 * editor control in the panel below them. Assigning FontStyle unhooks the previous style and its
 * editor, picks an editor type from the style class's EditorAttribute, reuses or creates that
 * editor, docks it into the panel, then subscribes to the style's Updated event and refreshes the
 * buttons. UpdateAll copies the style's quality into the buttons, while user clicks flow the other
 * way into fontStyle.Quality.
 */
using System;
using System.ComponentModel;
using System.Drawing;
using System.Windows.Forms;

using Zalrafen.Kernel.IO;

using Zalrafen.Fonts;
using System.Collections.Generic;

namespace Zalrafen.Designer.Fonts
{
    public partial class VFontStyleControl : UserControl, IFontStyleEditor, IFontPropertiesEditor
    {
        /// <summary>
        /// True only while UpdateAll sets the buttons, so rbQuality_CheckedChanged ignores changes
        /// made by code rather than by the user.
        /// </summary>
        bool noEvents;
        UriManager uriManager;
        IFontStyleEditor styleEditor;
        VFontStyle fontStyle;

        /// <summary>
        /// One editor instance per editor type, created on first need and reused when later styles
        /// ask for the same type.
        /// </summary>
        Dictionary<Type, IFontStyleEditor> editors = new Dictionary<Type, IFontStyleEditor>();

        public VFontStyleControl()
        {
            this.InitializeComponent();

            // No style is set yet, so all four buttons start unchecked and disabled.
            this.UpdateAll();
        }
        
        void UpdateAll()
        {
            noEvents = true;
            try
            {
                if (fontStyle == null)
                {
                    rbQualityLow.Checked       = false;
                    rbQualityMedium.Checked    = false;
                    rbQualityHigh.Checked      = false;
                    rbQualityVeryHigh.Checked  = false;

                    rbQualityLow.Enabled = false;
                    rbQualityMedium.Enabled = false;
                    rbQualityHigh.Enabled = false;
                    rbQualityVeryHigh.Enabled = false;
                }
                else
                {
                    // A quality outside these four values leaves every button unchecked.
                    rbQualityLow.Checked = (fontStyle.Quality == VFontQuality.Low);
                    rbQualityMedium.Checked = (fontStyle.Quality == VFontQuality.Medium);
                    rbQualityHigh.Checked = (fontStyle.Quality == VFontQuality.High);
                    rbQualityVeryHigh.Checked = (fontStyle.Quality == VFontQuality.VeryHigh);

                    rbQualityLow.Enabled = true;
                    rbQualityMedium.Enabled = true;
                    rbQualityHigh.Enabled = true;
                    rbQualityVeryHigh.Enabled = true;
                }
            }
            finally
            {
                // Runs even if reading Quality throws, so user clicks are not ignored afterwards.
                noEvents = false;
            }
        }
        protected override void Dispose(bool disposing)
        {
            if (disposing)
            {
                if (this.components != null)
                {
                    this.components.Dispose();
                }
            }
            base.Dispose(disposing);
        }
        #region IFontEditor Members

        UriManager IFontPropertiesEditor.UriManager
        {
            set { this.uriManager = value; }
            get { return this.uriManager; }
        }
        VFontProperties IFontPropertiesEditor.FontProperties
        {
            get { return this.FontStyle; }
            // A value that is not a VFontStyle becomes null, which clears the hosted editor and
            // disables the buttons.
            set { this.FontStyle = value as VFontStyle; }
        }

        /// <summary>
        /// The accessors discard handlers, so subscribers are never called.
        /// </summary>
        public event EventHandler EditDone
        {
            add    { }
            remove { }
        }

        public bool DialogOk()
        {
            return true;
        }

        #endregion

        private void rbQuality_CheckedChanged(object sender, EventArgs e)
        {
            // Reads whichever button is checked rather than the sender, so the events from both
            // the newly checked and the unchecked button write the same value.
            if (noEvents ||(fontStyle == null)) return;

            if (rbQualityLow.Checked)
            {
                fontStyle.Quality = VFontQuality.Low;
            }
            else if (rbQualityMedium.Checked)
            {
                fontStyle.Quality = VFontQuality.Medium;
            }
            else if (rbQualityHigh.Checked)
            {
                fontStyle.Quality = VFontQuality.High;
            }
            else if (rbQualityVeryHigh.Checked)
            {
                fontStyle.Quality = VFontQuality.VeryHigh;
            }
        }
        [Browsable(false)]
        [DesignerSerializationVisibility(DesignerSerializationVisibility.Hidden)]
        public VFontStyle FontStyle
        {
            get { return this.fontStyle; }
            set
            {
                // Unhook first so the old style no longer refreshes this control.
                if (this.fontStyle != null) this.fontStyle.Updated -= new EventHandler(fontStyle_Updated);

                if (this.styleEditor != null)
                {
                    this.pStyleEditor.Controls.Remove(this.styleEditor as Control);
                    // The detached editor drops its style but stays cached in editors for reuse.
                    this.styleEditor.FontStyle = null;
                    this.styleEditor = null;
                }

                this.fontStyle = value;
                if (this.fontStyle != null)
                {
                    object[] atbs = value.GetType().GetCustomAttributes(typeof(EditorAttribute), true);

                    // Only the first attribute whose base type resolves to IFontStyleEditor
                    // counts; the break below also fires when its editor type cannot be resolved
                    // or is not a Control implementing IFontStyleEditor, and then no editor is
                    // shown.
                    foreach (EditorAttribute atb in atbs)
                    if (Type.GetType(atb.EditorBaseTypeName) == typeof(IFontStyleEditor))
                    {
                        Type styleEditorType = Type.GetType(atb.EditorTypeName);
                        if (styleEditorType != null && styleEditorType.IsSubclassOf(typeof(Control)) && typeof(IFontStyleEditor).IsAssignableFrom(styleEditorType))
                        {
                            // For example, two styles of the same class in a row share one editor;
                            // only the first creates it.
                            if (!editors.TryGetValue(styleEditorType, out styleEditor))
                            {
                                Control c = (Control)Activator.CreateInstance(styleEditorType);
                                styleEditor = c as IFontStyleEditor;
                                editors.Add(styleEditorType, styleEditor);
                            }
                            this.styleEditor.FontStyle = value;
                            (this.styleEditor as Control).Dock = DockStyle.Fill;
                            this.pStyleEditor.Controls.Add(this.styleEditor as Control);
                        }
                        break;
                    }

                }

                // Subscribe after the editor is set up, then sync the buttons to the new style.
                if (this.fontStyle != null) this.fontStyle.Updated += new EventHandler(fontStyle_Updated);
                this.UpdateAll();
            }
        }

        /// <summary>
        /// Quality changes from anywhere, including the click handler above, come back here and
        /// re-sync the buttons.
        /// </summary>
        void fontStyle_Updated(object sender, EventArgs e)
        {
            this.UpdateAll();
        }
    }
}
