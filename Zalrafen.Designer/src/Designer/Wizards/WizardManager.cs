/*
 * Keeps a registry of wizard objects grouped by the wizard type each one reports, and lets the
 * user pick one through a browser dialog. AddAssembly scans an assembly for classes marked as
 * wizards, creates one instance of each and files it under its WizardType, recording a display
 * name the first time a type appears. A wizard marked default is returned when browsing with
 * useDefault. For scene-creation wizards, BrowseWizards also offers each scene held in open
 * repositories, wrapped in RepWizard, which reads the stored archive into a new scene.
 */
using System;
using System.Windows.Forms;
using System.Collections;
using System.ComponentModel;
using System.Security.Policy;
using System.IO;
using System.Reflection;
using Zalrafen.Kernel;
using Zalrafen.Kernel.Sys;
using Zalrafen.Kernel.IO;
using Zalrafen.Designer.Shared;

namespace Zalrafen.Designer.Wizards
{
	internal class WizardManager
	{
		/// <summary>
		/// Maps each wizard type to an ArrayList of its wizards; a type becomes a key only once a
		/// wizard has been added for it.
		/// </summary>
		private Hashtable wizardsByType = new Hashtable ();
		/// <summary>
		/// Display name per wizard type, taken from its DisplayNameAttribute or otherwise from the
		/// type's short name.
		/// </summary>
		private Hashtable nameByType = new Hashtable ();
		IWizard defaultWizard;
		WizardBrowser wizardBrowser;

		public IWizard [] GetWizards (Type wizardType)
		{
			ArrayList al = (ArrayList)this.wizardsByType[wizardType];

			// A type with no registered wizards gives an empty array, never null.
			if (al == null)
				return new IWizard [0];

			return (IWizard [])al.ToArray (typeof (IWizard));
		}

		// Gets all wizard types that are associated with at least one wizard.
		public Type [] GetWizardTypes ()
		{
			// Keys come back in Hashtable order, not in registration order.
			Type [] curType = new Type [this.wizardsByType.Count];
			wizardsByType.Keys.CopyTo (curType, 0);
			return curType;
		}

		// Gets wizard type names, which can be used in a user interface, of the specified type.
		public string GetWizardName (Type wizardType)
		{
			// Returns null for a type that has no registered wizard.
			return (string)this.nameByType[wizardType];
		}

		/// <summary>
		/// Adds an assembly to the wizard's database
		/// </summary>
		/// <param name="assemblyName"></param>
		public void AddAssembly (string assemblyName)
		{
			this.AddAssembly (Assembly.Load (assemblyName));
		}

		// Adds an assembly that contain wizards to a wizard's database.
		public void AddAssembly (Assembly assembly)
		{
			try
			{
				Type [] types = assembly.GetTypes ();

				foreach (Type t in types)
				{
					Zalrafen.Kernel.Sys.WizardAttribute wc = 
						(Zalrafen.Kernel.Sys.WizardAttribute)TypeDescriptor.GetAttributes(t)[typeof (Zalrafen.Kernel.Sys.WizardAttribute)];

					if (wc.Wizard)
					{
						IWizard wizard = Activator.CreateInstance (t) as IWizard;

						if (wizard != null)
						{
							Type wt = wizard.WizardType;

							if (wt != null)
							{
								this.AddWizard (wt, wizard);

								if (wc.IsDefault)
								{
									// If several wizards are marked default, the last one scanned
									// wins.
									this.defaultWizard = wizard;
								}                
							}
						}
					}
				}
			}
			catch (ReflectionTypeLoadException rex)
			{
				// Load failures are shown one message box at a time: the summary first, then every
				// loader exception followed by each inner exception in its chain.
				MessageBox.Show(rex.ToString());
				if (rex.LoaderExceptions != null)
				{
					foreach (Exception ex in rex.LoaderExceptions)
					{
						Exception localEx = ex;
						while (localEx != null)
						{
							MessageBox.Show (localEx.ToString());
							localEx = localEx.InnerException;
						}
					}
				}
			}
			catch (Exception ex)
			{
				for ( ; ex != null; ex = ex.InnerException)
				{
					MessageBox.Show(ex.ToString());
				}
			}
		}

		// Adds the specified wizard to this wizard manager.
		private void AddWizard (Type wizardType, object wizard)
		{
			ArrayList al = (ArrayList)this.wizardsByType[wizardType];
			if (al == null)
			{
				al = new ArrayList ();
				this.wizardsByType.Add (wizardType, al);

				Zalrafen.Kernel.CModel.DisplayNameAttribute dnac = (Zalrafen.Kernel.CModel.DisplayNameAttribute)
					TypeDescriptor.GetAttributes(wizardType)[typeof (Zalrafen.Kernel.CModel.DisplayNameAttribute)];

				string nameAttribute = dnac == null ? null : dnac.DisplayName;

				this.nameByType[wizardType] = nameAttribute ?? wizardType.Name;
			}

			al.Add (wizard);
		}

		// Displays wizard browse dialog. Returns specified object.
		public IWizard BrowseWizards (Type wizardType, 
					ref string nameTemplate, ref string path, string [] recentPaths, bool useDefault)
		{
			// Returns defaultWizard directly, which is null when no scanned wizard was marked
			// default.
			if (useDefault) 
				return this.defaultWizard;

			// The browser dialog is created once and reused for later calls.
			if (wizardBrowser == null) wizardBrowser = new WizardBrowser();

			ArrayList files = new ArrayList ();
			files.AddRange (GetWizards (wizardType));

			if (wizardType == typeof (Zalrafen.Kernel.Sys.ICreateSceneWizard))
			{
				foreach (Zalrafen.Repository.Repository r in VDesigner.RepositoryManager.GetOpenRepositories())
				{
					foreach (Zalrafen.Repository.RepItem ri in r.GetAllSceneItems())
					{
						files.Add (new RepWizard (ri));
					}
				}
			}

			// nameTemplate and path are passed by reference so the dialog can update them.
			return this.wizardBrowser.Browse ((IWizard[])files.ToArray (typeof(IWizard)), 
				this.GetWizardName(wizardType), ref nameTemplate, ref path, recentPaths);
		}



		private class RepWizard : Zalrafen.Kernel.Sys.ICreateSceneWizard
		{
			private Zalrafen.Repository.RepItem ri;

			public RepWizard (Zalrafen.Repository.RepItem ri)
			{
				this.ri = ri;
			}

			public VScene CreateScene(System.Windows.Forms.IWin32Window parent, string name)
			{
				VBinaryFormatter vbf = new VBinaryFormatter ();

				// The finally block disposes the repository stream even when reading the archive
				// throws.
				System.IO.Stream s = this.ri.Repository.GetDataReader (this.ri);
				VScene vscRet;

				try
				{
					// The as cast gives null when the archive holds something other than a scene.
					vscRet = Persistence.ReadArchive (s, 
						Global.ProjectManager.CurrentProjectFile.UriManager, 
						true, new UriCollectionEventHandler(Import_URIs), null, null) as VScene;
				}
				finally
				{
					if (s != null) s.Dispose ();
				}

				return vscRet;
			}


			private void Import_URIs (object sender, UriCollectionEventArgs e)
			{
				// Asks the user which referenced resources to import; the form's result becomes
				// Cancel, and the main form is set as owner.
				e.Cancel = VDesigner.ZalrafenDesigner.ShowUriCollectionForm ("Select Resources to Import into Project",
					e.UriCollection, UriCollectionFormSizes.Sizes, false, false);

				e.UseOwner = VDesigner.ZalrafenDesigner.MainForm;
			}

			#region ICreateSceneWizard Members

			public Type WizardType
			{
				get
				{
					return typeof (Zalrafen.Kernel.Sys.ICreateSceneWizard);
				}
			}

			public string Title
			{
				get
				{
					return ri.Name;
				}
			}

			public System.Drawing.Image Symbol
			{
				get
				{
					return ri.Image;
				}
			}

			public string Description
			{
				get
				{
					return ri.Hint;
				}
			}

			// Repository scenes are grouped by the repository that holds them.
			public string Group
			{
				get
				{
					return ri.Repository.Name;
				}
			}

			#endregion
		}
	}
}
