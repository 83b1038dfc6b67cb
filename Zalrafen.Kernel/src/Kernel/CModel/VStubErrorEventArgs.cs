/*
 * Carries a message and a severity level for a stub error event. As a CancelEventArgs, it lets
 * handlers set Cancel, which starts out false.
 */
namespace Zalrafen.Kernel.CModel {
	using System;
	using System.ComponentModel;

	public class VStubErrorEventArgs : CancelEventArgs {

		private string				message;
		private VStubErrorLevel		level;

		public string Message			{ get { return message; } }
		public VStubErrorLevel Level	{ get { return level; } }
		public bool Info			{ get { return level == VStubErrorLevel.Info; } }
		public bool Warning			{ get { return level == VStubErrorLevel.Warning; } }
		public bool Error			{ get { return level == VStubErrorLevel.Error; } }

		public VStubErrorEventArgs (string message, VStubErrorLevel level) : base (false) {
			this.message = message;
			this.level = level;
		}

		public override string ToString () {
			// Level comes first: level Error with message "x" gives "Error: x".
			return String.Format ("{0}: {1}", level, message);
		}
	}
}
