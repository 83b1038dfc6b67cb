using System;
using System.ComponentModel;

namespace Zalrafen.Kernel.CModel
{
   /// <summary>
   /// Event Args for dialogs with answer types Yes/No/Cancel
   /// </summary>
   public class YesNoCancelEventArgs : EventArgs
   {
      /// <summary>
      /// The user's answer: true for yes, false for no, null for cancel
      /// </summary>
      private bool? yesNoCancel;
      /// <summary>
      /// Gets or sets the user's answer: true for yes, false for no, null for cancel
      /// </summary>
      public bool? YesNoCancel
      {
         get { return yesNoCancel; }
         set { yesNoCancel = value; }
      }

      /// <summary>
      /// Returns true if the user answered yes
      /// </summary>
      public bool Yes
      {
         // Lifted comparison: null == true is false, so a cancelled answer never reads as yes.
         // Exactly one of Yes, No and Cancel is true for any value.
         get { return yesNoCancel == true; }
      }

      /// <summary>
      /// Returns true if the user answered no
      /// </summary>
      public bool No
      {
         get { return yesNoCancel == false; }
      }

      /// <summary>
      /// Returns true if the user aborted the operation
      /// </summary>
      public bool Cancel
      {
         // Cancel is derived, not stored, so setting YesNoCancel to null is the only way to
         // cancel.
         get { return yesNoCancel == null; }
      }

      /// <summary>
      /// Create a new args object with cancel answer (=default)
      /// </summary>
      public YesNoCancelEventArgs()
      {
         // Explicit for clarity; a nullable field already starts as null, so cancel is the
         // default.
         this.yesNoCancel = null;
      }

      /// <summary>
      /// Create a new args object with the given answer
      /// </summary>
      public YesNoCancelEventArgs(bool? yesNoCancel)
      {
         this.yesNoCancel = yesNoCancel;
      }

      /// <summary>
      /// Formats the Yes/No output string
      /// </summary>
      [Localizable(false)]
      public override string ToString()
      {
         // Null falls through both checks, so cancel prints as "Cancel".
         if (yesNoCancel == true) return "Yes";
         else if (yesNoCancel == false) return "No";
         else return "Cancel";
      }
   }
}
