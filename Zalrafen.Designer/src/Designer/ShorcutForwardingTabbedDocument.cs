/*
 * A docked tab that passes its command keys to the main designer window, so shortcuts also work
 * while focus is inside the tab.
 */
namespace Zalrafen.Designer
{
    using System;
    using System.Windows.Forms;
    using TD.SandDock;
    using Zalrafen.Designer.Shared;
    public class ShorcutForwardingTabbedDocument : TabbedDocument
    {
        // Fields
        private bool itsMe;

        // Methods
        public ShorcutForwardingTabbedDocument()
        {
        }

        public ShorcutForwardingTabbedDocument(SandDockManager manager, Control control, string text) : base(manager, control, text)
        {
        }

        /// <summary>
        /// itsMe blocks re-entry, so a key routed back into this tab returns false instead of
        /// recursing. Design mode and exceptions report the key as unhandled.
        /// </summary>
        protected override bool ProcessCmdKey(ref Message msg, Keys keyData)
        {
            if (this.itsMe)
            {
                return false;
            }
            this.itsMe = true;
            try
            {
                if (!base.DesignMode && (VDesigner.ZalrafenDesigner != null))
                {
                    return VDesigner.ZalrafenDesigner.ProcessCmdKey(ref msg, keyData);
                }
                return false;
            }
            catch (Exception)
            {
                return false;
            }
            finally
            {
                this.itsMe = false;
            }
        }
    }
}
