using System;

namespace SubstanceInterop {
    /// <summary>
    /// Thrown when a native Substance call returns a code other than Error_None; the message is
    /// the code's name in the ErrorCodes enum of the calling class.
    /// </summary>
    public class SubstanceException : Exception {
        public uint ErrorCode { get; private set; }

        public SubstanceException(uint errorCode, string message) : base(message) {
            ErrorCode = errorCode;
        }
    }
}
