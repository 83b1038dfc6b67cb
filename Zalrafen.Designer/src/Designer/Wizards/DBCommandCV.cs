using System;
using System.Windows.Forms;
using System.ComponentModel;

using Zalrafen.Kernel;
using Zalrafen.Data;

using Zalrafen.Designer.Shared;
using static Zalrafen.Designer.Shared.VDesigner;

using Zalrafen.Kernel.CModel;

namespace Zalrafen.Designer.Wizards
{
	// A Custom Verb for the ComponentViewer that will open the DBCommand in the Script Editor
	public class DBCommandCV : ICustomVerbs
	{
		private DBCommand dbCommand;

		public DBCommandCV() {}

		#region ICustomVerbs Members

		public object Instance
		{
			get {return dbCommand;}
			// A value that is not a DBCommand sets the field to null, which makes GetVerbs return
			// no verbs and InvokeVerb do nothing.
			set { dbCommand = value as DBCommand; }
		}

		public CustomVerb[] GetVerbs()
		{
			if (dbCommand == null) return new CustomVerb[]{};
			return new CustomVerb[]{
			new CustomVerb("Edit SQL","Edit SQL Text and Input/Output Properties as well Methods and Events", Properties.Resources.contract )};
		}

		public int DefaultToolboxVerb { get { return 0;}}

		public void InvokeVerb(int index)
		{
			// Index 0 is the only handled verb; any other index falls through without action.
			if (dbCommand == null) return;

			try
			{
				// The order of the cases has to match the order in getVerbs
				switch(index)
				{
					case 0:
						// Show and Init the Script Editor
						Zalrafen.Designer.ScriptEditor.ScriptEditorForm.ShowDialog(ZalrafenDesigner.MainForm, dbCommand);
						// Runs after the modal editor closes so other editors refresh with the
						// edited command.
						VDesigner.NotifyEditors(this, EditorServiceType.Refresh, dbCommand);
						break;
				}
			}
			catch(Exception ex)
			{
				// Failures from the editor or the refresh are logged and shown as an alert instead
				// of propagating to the viewer.
				VLog.Error("DBCommand", "Operation failed", ex, VPopup.Always);
			}
		}

		#endregion
	}
}
