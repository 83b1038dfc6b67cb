using System;
using System.Windows.Forms;
using System.ComponentModel;
using System.Drawing;
using System.Drawing.Design;

namespace Zalrafen.Kernel.CModel
{
    /// <summary>
    /// A command for a toolbar or context menu; new verbs start unchecked, enabled and visible.
    /// </summary>
    public class CustomVerb
    {
        public static readonly CustomVerb[] Empty = new CustomVerb[0];

        private string verb;
        private string tooltip;
        private Image image;
        private ToolStripItemDisplayStyle peDisplayStyle;

        private bool checkedState;

        private bool enabled;

        private bool visible;

        public ToolStripItemDisplayStyle PEDisplayStyle
        {
            get { return peDisplayStyle; }
            set { this.peDisplayStyle = value; }
        }

        /// <summary>
        /// Gets the verb caption shown in the toolbar or context menu
        /// </summary>
        public string Verb
        {
            get { return verb; }
        }

        /// <summary>
        /// Gets the tooltip text that is shown in the toolbar or context menu
        /// </summary>
        public string Tooltip
        {
            get { return tooltip; }
        }

        /// <summary>
        /// Gets or sets the image shown in the toolbar or the context menu
        /// </summary>
        public Image Image
        {
            get { return image; }
            set { this.image = value; }
        }

        [System.ComponentModel.Localizable(false)]
        public string ImageName { get; set; }

        /// <summary>
        /// Gets or sets a value indicating whether the verb is checked or not
        /// </summary>
        public bool Checked
        {
            get { return checkedState; }
            set { this.checkedState = value; }
        }

        /// <summary>
        /// Gets or sets a value indicating whether the verb is enabled (and therefore clickable) or not
        /// </summary>
        public bool Enabled
        {
            get { return enabled; }
            set { this.enabled = value; }
        }

        /// <summary>
        /// Gets or sets a value indicating whether the verb is visible or not
        /// </summary>
        public bool Visible
        {
            get { return visible; }
            set { this.visible = value; }
        }

        public ToolStripItem ToolStripItem { get; set; }

        /// <summary>
        /// With one argument the caption doubles as the tooltip.
        /// </summary>
        public CustomVerb(string verb) : this(verb, verb, null, ToolStripItemDisplayStyle.ImageAndText) { }
        public CustomVerb(string verb, string tooltip) : this(verb, tooltip, null, ToolStripItemDisplayStyle.ImageAndText) { }
        public CustomVerb(string verb, string tooltip, Image image) : this(verb, tooltip, image, ToolStripItemDisplayStyle.ImageAndText) { }
        public CustomVerb(string verb, string tooltip, Image image, ToolStripItemDisplayStyle peDisplayStyle)
        {
            this.verb = verb;
            this.tooltip = tooltip;
            this.image = image;
            this.peDisplayStyle = peDisplayStyle;
            this.checkedState = false;
            this.enabled = true;
            this.visible = true;
        }

        public override string ToString()
        {
            return verb;
        }
	}

    public class CustomVerbAction : CustomVerb
    {
        public object[] Objects { get; private set; }

        private Action<CustomVerbAction> action;
        public CustomVerbAction(string verb, string tooltip, Image image, ToolStripItemDisplayStyle peDisplayStyle,
            object[] objects, 
            Action<CustomVerbAction> action) : 
            base(verb, tooltip, image, peDisplayStyle)
        {
            this.Objects = objects;
            this.action = action;
        }

        /// <summary>
        /// Does nothing when no action was given; the action receives this verb and so can reach
        /// Objects.
        /// </summary>
        public void InvokeAction()
        {
            if (action != null)
                action(this);
        }

    }
}
