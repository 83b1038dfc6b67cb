/*
 * Supply context verbs for three kinds of designer object. Each provider holds the object set
 * through Instance. Each GetVerbs returns an empty array when that field is null. The index passed
 * to InvokeVerb is the position of a verb in the array that GetVerbs returns. ScriptCV opens a
 * modal script editor and then tells the other editors to refresh. ScenePortCV loads the
 * referenced scene or moves the port's ordinal. ResourceLinkCV edits the linker's uri collection
 * in a dialog.
 */
using System;
using System.Drawing;
using System.Windows.Forms;
using System.ComponentModel;

using Zalrafen.Kernel;
using Zalrafen.Data;
using Zalrafen.Basics;
using Zalrafen.Kernel.Sys;
using Zalrafen.Kernel.CModel;
using Zalrafen.Kernel.IO;

using Zalrafen.Designer.ScriptEditor;
using static Zalrafen.Designer.Shared.VDesigner;

namespace Zalrafen.Designer.Wizards {
	public class ScriptCV : ICustomVerbs {
		Script script = null;
		
		public ScriptCV(){}

		#region ICustomVerbs Members

		public object Instance {
			get {
				return script;
			}
			set {
				// An object that is not a Script leaves the field null. GetVerbs then offers
				// nothing, and InvokeVerb does nothing.
				script = value as Script;
			}
		}

		public CustomVerb[] GetVerbs(){
			if(script == null)
				return new CustomVerb[0];
			return new CustomVerb[] { 
				new CustomVerb("Edit Script", "Edit Script Source and Input/Output Properties as well Methods and Events", Properties.Resources.contract)
			};
		}
		public int DefaultToolboxVerb {
			get {
				return 0;
			}
		}

		/// <summary>
		/// Only index 0 has an action; any other index falls through the switch and does nothing.
		/// Exceptions are logged.
		/// </summary>
		public void InvokeVerb(int index){
			if(script != null){
				try {
					switch (index) {
						case 0: {	// Script Editor
								ScriptEditorForm.ShowDialog(ZalrafenDesigner.MainForm, script);
								// This runs after the modal dialog closes, so the other editors
								// refresh against the edited script.
								Shared.VDesigner.NotifyEditors(this, Shared.EditorServiceType.Refresh, script);
								break;
							}
					}
				}catch(Exception ex){ VLog.Error("Script", "Operation failed", ex);}
			}
		}
		#endregion
		
	}

	public class ScenePortCV : ICustomVerbs{
		ScenePortBase scenePort = null;
		
		public ScenePortCV(){}

		#region ICustomVerbs Members

		public object Instance {
			get {
				return scenePort;
			}
			set {
				scenePort = value as ScenePortBase;
			}
		}

		public CustomVerb[] GetVerbs(){
			if(scenePort == null)
				return new CustomVerb[0];
			return new CustomVerb[] { 
				new CustomVerb("Open Scene", "Open Referenced Scene", Properties.Resources._04, ToolStripItemDisplayStyle.Image),
				new CustomVerb("Set Default", "Sets this ScenePort to the Default Ordinal", Properties.Resources.check2, ToolStripItemDisplayStyle.Image),
				new CustomVerb("Increase Ordinal", "Increases Scene Reference Ordinal", Properties.Resources.Add, ToolStripItemDisplayStyle.Image),
				new CustomVerb("Decrease Ordinal", "Decreases Scene Reference Ordinal", Properties.Resources.Sub, ToolStripItemDisplayStyle.Image)
			};
		}
		public int DefaultToolboxVerb {
			get {
				return 0;
			}
		}

		/// <summary>
		/// The indices follow the order in GetVerbs: 0 opens the scene, 1 sets the default, 2
		/// increases and 3 decreases the ordinal.
		/// </summary>
		public void InvokeVerb(int index){
			switch (index) {
				case 0: {	// Open Scene
						// When the port returns no scene handle, nothing is loaded.
						ISceneHandle h = ((IScenePort)scenePort).GetCurrentScene();
						if(h != null)
							Global.ProjectManager.LoadScene(h);
						break;
					}
				case 1: {	// Set Default
						// The loop takes each return value of OrdinalDecrease as the new ordinal
						// and stops at zero or below. For example, ordinal 3 gives three calls
						// returning 2, 1 and 0.
						int i = scenePort.Ordinal;
						while(i > 0)
							i = scenePort.OrdinalDecrease();
						break;
					}
				case 2:	// Increase
					scenePort.OrdinalIncrease();
					break;
				case 3: // Decrease
					scenePort.OrdinalDecrease();
					break;
			}
		}
		#endregion
	}

	public class ResourceLinkCV : ICustomVerbs{
		ResourceLinker resList = null;
		
		public ResourceLinkCV(){}

		#region ICustomVerbs Members

		public object Instance {
			get {
				return resList;
			}
			set {
				resList = value as ResourceLinker;
			}
		}

		public CustomVerb[] GetVerbs(){
			if(resList == null)
				return new CustomVerb[0];
			return new CustomVerb[] { 
				new CustomVerb("Link Resources", "Links resource URLs to current scene", Properties.Resources.Add)
			};
		}
		public int DefaultToolboxVerb {
			get {
				return 0;
			}
		}

		public void InvokeVerb(int index){
			if(resList != null){
				try {
					switch (index) {
						case 0: {	// Link Resources
								Shared.UriCollectionForm f = new Shared.UriCollectionForm();
								// Passing the field by ref lets the dialog replace the linker's
								// collection itself, not only change its contents.
								f.ShowDialog(ZalrafenDesigner.MainForm, "Link Resources", ref resList.uriCollection, ZalrafenDesigner.UriManager, Shared.UriCollectionFormSizes.Sizes);
								break;
							}
					}
				}catch(Exception ex){ VLog.Error("Add Resources", "Operation failed", ex);}
			}
		}
		#endregion
	}

}
