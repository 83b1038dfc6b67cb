/*
 * Maps each kind of stored designer setting to a file path and opens streams on those files. The
 * static constructor computes the base folders once: the executable's folder for shipped defaults,
 * a Zalrafen folder under the user's roaming application data for designer-wide and per-project
 * settings, and one under Documents for projects. The GetStream overloads fill in a missing id or
 * name and call GetPath, which resolves the storage kind through _GetPath and, when writing,
 * creates the parent folder. _GetStream then appends an optional file name and opens the file. The
 * old flag selects the earlier file name for kinds that have two.
 */
using System;
using System.IO;
using System.Windows.Forms;

namespace Zalrafen.Designer.Shared
{
    public class DesignIO
    {
        /// <summary>
        /// Kinds of stored settings; _GetPath turns each one into a file or folder path.
        /// </summary>
        public enum StdStorage
        {
            MRUProjects,
            _MRUProjectPaths,
            Layout_Project,
            Layout_Default,
            Toolbox_Project,
            Toolbox_Default,
            ImporterOptions,
            Recent_Files,
            DesignerOptions,
            Recent_Reps,
            LayoutExtras_Project,
            LayoutExtras_Default,
            ProjectPalette,
            DirectorOptions,
            PresentationOptions,
        }

        public static readonly string ApplicationPath;
        public static readonly string ApplicationDataPath;
        public static readonly string DesignerPath;
        public static readonly string DesignerProjectSettingPath;
        public static readonly string DocumentsPath;
        public static readonly string DocumentsProjectsPath;

        /// <summary>
        /// SpecialFolder.Personal is the user's Documents folder, so projects resolve to
        /// Documents\Zalrafen\Projects, while designer settings go to the roaming
        /// AppData\Zalrafen\Designer.
        /// </summary>
        static DesignIO()
        {
            ApplicationPath = Path.GetDirectoryName(System.Windows.Forms.Application.ExecutablePath);
            ApplicationDataPath = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.ApplicationData), "Zalrafen");
            DesignerPath = Path.Combine(ApplicationDataPath, "Designer");
            DesignerProjectSettingPath = Path.Combine(DesignerPath, "Project Settings");
            DocumentsPath = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.Personal), "Zalrafen");
            DocumentsProjectsPath = Path.Combine(DocumentsPath, "Projects");
        }

        /// <summary>
        /// Each project gets its own folder under Project Settings, named by the id in format "N"
        /// (32 hex digits, no hyphens or braces).
        /// </summary>
        public static string GetProjectSettingsPath(Guid id)
        {
            return Path.Combine(DesignerProjectSettingPath, id.ToString("N"));
        }

        public static Stream GetStream(bool old, bool forWrite, StdStorage storage)
        {
            return GetStream(old, forWrite, storage, Guid.Empty, null);
        }

        public static Stream GetStream(bool old, bool forWrite, StdStorage storage, string name)
        {
            return GetStream(old, forWrite, storage, Guid.Empty, name);
        }

        public static Stream GetStream(bool old, bool forWrite, StdStorage storage, Guid id)
        {
            return GetStream(old, forWrite, storage, id, null);
        }

        /// <summary>
        /// When name is given, the storage path acts as a folder and name is the file inside it;
        /// otherwise the storage path itself is opened.
        /// </summary>
        public static Stream GetStream(bool old, bool forWrite, StdStorage storage, Guid id, string name)
        {
            return _GetStream(forWrite, GetPath(old, forWrite, storage, id), name);
        }


        /// <summary>
        /// When writing, the folder of the final path is created; if name was appended, that folder
        /// is the storage path itself. FileMode.Create truncates an existing file. When reading,
        /// FileMode.Open throws if the file does not exist.
        /// </summary>
        static Stream _GetStream(bool forWrite, string path, string name)
        {
            if (name != null)
            {
                path = Path.Combine(path, name);
            }
            if (forWrite)
            {
                Directory.CreateDirectory(Path.GetDirectoryName(path));
            }
            return File.Open(path, forWrite ? FileMode.Create : FileMode.Open, 
                                   forWrite ? FileAccess.Write : FileAccess.Read);
        }


        public static string GetPath(bool old, bool forWrite, StdStorage storage)
        {
            return GetPath(old, forWrite, storage, Guid.Empty);
        }

        public static string GetPath(bool old, bool forWrite, StdStorage storage, Guid id)
        {
            string path = _GetPath(old, storage, id);
            // Only the parent of the storage path is created here. That is enough when the path is
            // a file, and _GetStream adds the deeper folder when a name follows.
            if (forWrite)
            {
                Directory.CreateDirectory(Path.GetDirectoryName(path));
            }
            return path;
        }


        /// <summary>
        /// Example: MRUProjects with old false gives DesignerPath\MRUProjects2, and with old true
        /// DesignerPath\MRUProjects. Per-project kinds are placed in the folder from
        /// GetProjectSettingsPath(id), and the _Default kinds sit beside the executable.
        /// </summary>
        static string _GetPath(bool old, StdStorage storage, Guid id)
        {
            switch (storage)
            {
                case StdStorage.MRUProjects: return Path.Combine(DesignerPath, (!old ? "MRUProjects2" : "MRUProjects"));

                case StdStorage._MRUProjectPaths: 
                    break;

                case StdStorage.Layout_Project: return Path.Combine(GetProjectSettingsPath(id), (!old ? "Window Layout 2" : "Window Layout"));
                case StdStorage.Layout_Default: return Path.Combine(ApplicationPath, (!old ? "DefaultLayout2" : "DefaultLayout"));

                
                // Toolbox, DirectorOptions and PresentationOptions have one name, so old has no
                // effect on them.
                case StdStorage.Toolbox_Project: return Path.Combine(GetProjectSettingsPath(id), "Toolbox");
                case StdStorage.Toolbox_Default: return Path.Combine(ApplicationPath, "Toolbox");
                
                case StdStorage.ImporterOptions: return Path.Combine(DesignerPath, (!old ? "Importer Options 2" : "Importer Options"));

                    
                case StdStorage.Recent_Files: return Path.Combine(GetProjectSettingsPath(id), (!old ? "Recent Files 2" : "Recent Files"));
                case StdStorage.DesignerOptions: return Path.Combine(DesignerPath, (!old ? "Designer Options 2" : "Designer Options"));
                    
                case StdStorage.Recent_Reps: return Path.Combine(GetProjectSettingsPath(id), (!old ? "Recent Repositories 2": "Recent Repositories"));


                case StdStorage.LayoutExtras_Project: return Path.Combine(GetProjectSettingsPath(id), (!old ? "Window Layout Extras 2" : "Window Layout Extras"));
                case StdStorage.LayoutExtras_Default: return Path.Combine(ApplicationPath, (!old ? "DefaultLayoutExtras2" : "DefaultLayoutExtras"));

                case StdStorage.ProjectPalette: return Path.Combine(GetProjectSettingsPath(id), (!old ? "Palette2" : "Palette"));

                case StdStorage.DirectorOptions: return Path.Combine(GetProjectSettingsPath(id), "DirectorOptions");
                case StdStorage.PresentationOptions: return Path.Combine(GetProjectSettingsPath(id), "PresentationOptions");

            }

            // Any storage value that does not return inside the switch ends here with an
            // IOException naming that value.
            throw new IOException(string.Format("unknown path: {0}", storage));
        }
    }
}
