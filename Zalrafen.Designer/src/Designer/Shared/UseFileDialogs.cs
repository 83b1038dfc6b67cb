/*
 * Static entry points for the designer's file dialogs, all sharing one lazily created FileBrowser.
 * Each method makes sure the browser exists and then delegates to it, passing the data pool, URI
 * manager and flags it received.
 */
using System;
using System.Windows.Forms;
using System.Xml.Serialization;
using System.ComponentModel;

using Zalrafen.Kernel.IO;

namespace Zalrafen.Designer.Shared
{
	public static class UseFileDialogs {
        private static FileBrowser fileBrowser;

        /// <summary>
        /// Only the first call creates the browser; the container given on later calls is ignored,
        /// and the other methods here pass null.
        /// </summary>
        public static void InitializeFileSelector(IContainer container)
        {
            if (fileBrowser == null)
            {
                fileBrowser = new FileBrowser(container);
            }
        }

        public static string SelectProject()
		{
            InitializeFileSelector(null);
            return fileBrowser.OpenProject();
		}


		public static Uri OpenRepository()
		{
            InitializeFileSelector(null);
            return fileBrowser.OpenRepository();
		}


		public static string SelectImage()
		{
			// When no project is loaded the browser gets a null URI manager.
			UriManager uriManager = Global.ProjectManager.ProjectLoaded ? Global.ProjectManager.CurrentProjectFile.UriManager : null;
            InitializeFileSelector(null);
            return fileBrowser.OpenImage(uriManager);
		}

		public static ZalrafenUri SelectFileToOpen( DataPool dataPool, UriManager uriManager, System.Uri template, out FileSelectionType selectionType )
		{
			// These overloads forward with DataPoolFlags.None.
			return SelectFileToOpen(dataPool, uriManager, template, out selectionType, DataPoolFlags.None);
		}
		
		public static ZalrafenUri SelectFileToOpen(DataPool dataPool, UriManager uriManager, System.Uri template, out FileSelectionType selectionType, DataPoolFlags flags)
		{
            InitializeFileSelector(null);
            return fileBrowser.OpenFile(dataPool, uriManager, out selectionType, flags);
		}


		public static ZalrafenUri SelectFileForSave( DataPool dataPool, UriManager uriManager, System.Uri template )
		{
			return SelectFileForSave(dataPool, uriManager, template, DataPoolFlags.None);
		}

		public static ZalrafenUri SelectFileForSave(DataPool dataPool, UriManager uriManager, System.Uri template, DataPoolFlags flags)
		{
            InitializeFileSelector(null);
            return fileBrowser.SaveFile(dataPool, uriManager, template, flags);
		}
    }
}
