/*
 * Finds wizard types in assemblies and keeps them grouped by the wizard interface each one
 * reports, so the designer can offer a choice of wizards for a task. Assemblies are scanned
 * through AddAssembly, which creates one instance per marked type and files it in a shared table
 * with a display name for its group. BrowseWizards later reads that table, adds one entry per
 * scene item in the open repositories when scenes are being created, and hands the list to a
 * WizardBrowser that is built once and reused.
 */
namespace Zalrafen.Designer
{
    using System;
    using System.IO;
    using System.Windows.Forms;
    using Zalrafen.Kernel.Sys;
    using Zalrafen.Designer.Shared;
    using System.Collections;
    using System.ComponentModel;
    using System.Reflection;
    using Zalrafen.Repository;
    using Zalrafen.Kernel.IO;

	internal class WizardManager
	{
        IWizard defaultWizard;
        WizardBrowser wizardBrowser;
        /// <summary>
        /// Maps a wizard interface type to the ArrayList of instances registered for it, in the
        /// order they were added.
        /// </summary>
        Hashtable wizardsByType = new Hashtable();
        /// <summary>
        /// Display name per key of wizardsByType, set once when that key's list is created.
        /// </summary>
        Hashtable nameByType = new Hashtable();

        public IWizard[] GetWizards(Type wizardType)
        {
            // An unregistered type yields an empty array, not null; a registered one is copied, so
            // callers cannot change the stored list.
            ArrayList al = (ArrayList) wizardsByType[wizardType];
            if(al == null)
                return new IWizard[0];
            return (IWizard[]) al.ToArray(typeof(IWizard));
        }

        public Type[] GetWizardTypes()
        {
            // Hashtable order is unspecified, so callers should not rely on the order of the
            // returned types.
            Type[] types = new Type[wizardsByType.Count];
            wizardsByType.Keys.CopyTo(types, 0);
            return types;
        }

        public string GetWizardName(Type wizardType)
        {
            // Null for a type that has no registered wizard.
            return (string)nameByType[wizardType];
        }

        public WizardManager()
        {
        }

        public void AddAssembly(string assemblyName)
        {
            AddAssembly(Assembly.Load(assemblyName));
        }

        public void AddAssembly(Assembly assembly)
        {
            Type[] types = assembly.GetTypes();
            foreach (Type type in types)
            {
                WizardAttribute attr = (WizardAttribute)TypeDescriptor.GetAttributes(type)[typeof(WizardAttribute)];
                if (attr.Wizard)
                {
                    // Needs a public parameterless constructor on each marked type; instances that
                    // are not IWizard, or that report no WizardType, are created and dropped.
                    object o = Activator.CreateInstance(type);
                    IWizard wiz = o as IWizard;
                    if (wiz != null)
                    {
                        Type wizardType = wiz.WizardType;
                        if (wizardType != null)
                        {
                            AddWizard(wizardType, wiz);

                            // Each later default-marked wizard replaces the earlier one, whatever
                            // its WizardType.
                            if (attr.IsDefault)
                                defaultWizard = wiz;
                        }
                    }
                }
            }
        }

        private void AddWizard(Type wizardType, object wizard)
        {
            ArrayList wizards = (ArrayList)wizardsByType[wizardType];

            if (wizards == null)
            {
                wizards = new ArrayList();
                wizardsByType.Add(wizardType, wizards);

                Zalrafen.Kernel.CModel.DisplayNameAttribute attr =
                    (Zalrafen.Kernel.CModel.DisplayNameAttribute)TypeDescriptor.GetAttributes(wizardType)[typeof(Zalrafen.Kernel.CModel.DisplayNameAttribute)];

                string name = attr != null ? attr.DisplayName : null;
                // Falls back to the type's short name, so a type without a DisplayNameAttribute,
                // such as ICreateSceneWizard, is shown as "ICreateSceneWizard".
                if (name == null)
                    name = wizardType.Name;
                nameByType[wizardType] = name; 
            }

            wizards.Add(wizard);
        }

        public IWizard BrowseWizards(Type wizardType, ref string nameTemplate, ref string path, string[] recentPaths, bool useDefault)
        {
            // Ignores wizardType and skips the browser, returning null if no default wizard was
            // registered.
            if (useDefault)
                return defaultWizard;

            if (wizardBrowser == null)
                wizardBrowser = new WizardBrowser();

            ArrayList wizards = new ArrayList();
            wizards.AddRange(GetWizards(wizardType));

            // Repository items are appended after the assembly wizards, one RepWizard per scene
            // item of every open repository.
            if (wizardType == typeof(ICreateSceneWizard))
            {
                RepItem[] ris;
                foreach (Repository rep in VDesigner.RepositoryManager.GetOpenRepositories())
                {
                    ris = rep.GetAllSceneItems();
                    foreach (RepItem ri in ris)
                        wizards.Add(new RepWizard(ri));
                }
            }

            return wizardBrowser.Browse(
                    (IWizard[])wizards.ToArray(typeof(IWizard)),
                    GetWizardName(wizardType),
                    ref nameTemplate, ref path, recentPaths);
        }

        /// <summary>
        /// Presents a stored repository scene as a scene-creation wizard; its title, image and
        /// description come straight from the item.
        /// </summary>
        class RepWizard : ICreateSceneWizard, IWizard
        {
            RepItem ri;
            public RepWizard(RepItem ri)
            { this.ri = ri; }

            #region ICreateSceneWizard Member

            public VScene CreateScene(IWin32Window parent, string name)
            {
                new VBinaryFormatter();

                // The data stream is closed once the archive has been read.
                using (Stream st = ri.Repository.GetDataReader(ri))
                {
                    // The `as` cast gives null when the archive does not hold a VScene.
                    return Zalrafen.Kernel.IO.Persistence.ReadArchive(
                        st,
                        Global.ProjectManager.CurrentProjectFile.UriManager,
                        true,
                        new UriCollectionEventHandler(Import_URIs),
                        null) as VScene;
                }
            }

            private void Import_URIs(object sender, UriCollectionEventArgs e)
            {
                // The form's return value decides e.Cancel.
                e.Cancel = VDesigner.ZalrafenDesigner.ShowUriCollectionForm(
                    "Select Resources to Import into Project", e.UriCollection,
                    UriCollectionFormSizes.Sizes, false, false);
                e.UseOwner = VDesigner.ZalrafenDesigner.MainForm;
            }

            #endregion

            #region IWizard Member

            public Type WizardType
            {
                get { return typeof(ICreateSceneWizard); }
            }

            public string Title
            {
                get { return ri.Name; }
            }

            public System.Drawing.Image Symbol
            {
                get { return ri.Image; }
            }

            public string Description
            {
                get { return ri.Hint; }
            }

            #endregion
        }
	}
}
