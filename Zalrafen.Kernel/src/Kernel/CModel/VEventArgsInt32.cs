using System;
using System.Linq;

namespace Zalrafen.Kernel.CModel
{
    /// <summary>
    /// The event args to pass one Int32 to a method called from the 'Event' CModel element
    /// </summary>
    public class VEventArgsInt32 : EventArgs
    {
        int arg;

		/// <summary>
		/// The integer argument
		/// </summary>
        public int Arg { get { return arg; } }

		/// <summary>
		/// Constructor
		/// </summary>
        public VEventArgsInt32(int arg) { this.arg = arg; }

		/// <summary>
		/// To string method which returns the actual value
		/// </summary>
        public override string ToString()
        {
            return arg.ToString();
        }


        /// <summary>
        /// Shared instances for the common values 1 and 0; they stay safe to share because Arg has
        /// no setter.
        /// </summary>
        public static readonly VEventArgsInt32 One = new VEventArgsInt32(1);
        public static readonly VEventArgsInt32 Zero = new VEventArgsInt32(0);


    }
}
