/*
 * Carries the outcome of a label edit to event handlers: the dialog result, the entered text, the
 * Tabbed instance concerned and a caller-supplied state object.
 */
using System;
using System.Windows.Forms;

using Syncfusion.Windows.Forms.Tools;

using Timer = System.Windows.Forms.Timer;

namespace Zalrafen.Designer
{
    internal class LabelEditEventArgs : EventArgs
    {
        private DialogResult result;
        private string labelText;
        private object stateObject;

        private Tabbed tabbed;

        public DialogResult Result
        {
            get { return this.result; }
        } // END: Result

        public string LabelText
        {
            get { return this.labelText; }
        } // END: LabelText

        public object StateObject
        {
            get { return this.stateObject; }
        }

        public Tabbed Tabbed
        {
            get { return this.tabbed; }
        }

        /// <summary>
        /// All four values are fixed here and exposed only through read-only properties, so
        /// handlers cannot change them.
        /// </summary>
        public LabelEditEventArgs(DialogResult result, Tabbed tabbed, string labelText, object stateObject)
        {
            this.result = result;
            this.tabbed = tabbed;
            this.labelText = labelText;
            this.stateObject = stateObject;
        }
    }// END: class LabelEditEventArgs
}
