/*
 * Hosts one document form in a tab, keeps the tab caption equal to the form's Text, and exposes
 * the form as IDocument, or null when it is not one.
 */
namespace Zalrafen.Designer
{
    using System;
    using System.Windows.Forms;
    using TD.SandDock;
    using Zalrafen.Designer.Shared;

    public class VTabbedDocument : ShorcutForwardingTabbedDocument
    {
        // Fields
        private System.Windows.Forms.Form form;

        // Methods
        public VTabbedDocument(SandDockManager dm, Form form) : base(dm, form, form.Text)
        {
            this.form = form;
            this.form.TextChanged += new EventHandler(this.control_TextChanged);
            this.BorderStyle = TD.SandDock.Rendering.BorderStyle.None;
        }

        private void control_TextChanged(object sender, EventArgs e)
        {
            this.Text = form.Text;
        }

        /// <summary>
        /// Detaches the caption handler added in the constructor before base disposal.
        /// </summary>
        protected override void Dispose(bool disposing)
        {
            this.form.TextChanged -= new EventHandler(this.control_TextChanged);
            base.Dispose(disposing);
        }

        // Properties
        public IDocument Document
        {
            get
            {
                return (form as IDocument);
            }
        }
    }
}
