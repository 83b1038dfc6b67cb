/*
 * Holds one text message as event data; the message is formatted once with string.Format when the
 * object is built and returned unchanged by ToString.
 */
using System;

namespace Zalrafen.Kernel.Gfx
{
    public class ResourceMessageEventArgs : EventArgs
    {
        private string message;

        public ResourceMessageEventArgs(string message)
        {
            this.message = message;
        }

        public ResourceMessageEventArgs(string format, object arg1)
        {
            this.message = string.Format(format, arg1);
        }

        public ResourceMessageEventArgs(string format, object arg1, object arg2)
        {
            this.message = string.Format(format, arg1, arg2);
        }

        public ResourceMessageEventArgs(string format, object arg1, object arg2, object arg3)
        {
            this.message = string.Format(format, arg1, arg2, arg3);
        }

        /// <summary>
        /// Calls with more than three format arguments land here, because C# overload resolution
        /// prefers the fixed one-to-three-argument constructors.
        /// </summary>
        public ResourceMessageEventArgs(string format, params object[] args)
        {
            this.message = string.Format(format, args);
        }

        /// <summary>
        /// ToString is the only way to read the stored message back.
        /// </summary>
        public override string ToString()
        {
            return this.message;
        }
    }
}
