using System;

namespace Zalrafen.Designer.Shared
{
    /// <summary>
    /// Event data holding only the object that raised the event.
    /// </summary>
    public class SenderEventArgs : EventArgs
    {
        private object sender;

        /// <summary>
        /// Gets the sender.
        /// </summary>
        /// <value>The sender.</value>
        public object Sender
        {
            get
            {
                return sender;
            }
        }

        /// <summary>
        /// Initializes a new instance of the <see cref="SenderEventArgs"/> class.
        /// </summary>
        /// <param name="sender">The sender.</param>
        public SenderEventArgs(object sender)
        {
            // Stored as given, null included, and exposed read-only through Sender.
            this.sender = sender;
        }
    }
}
