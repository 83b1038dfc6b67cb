/*
 * Shows a file dialog for one data pool at a time and returns the chosen file as a ZalrafenUri or
 * a local path, or null on cancel. Each public entry point calls Setup first and then DoDialog;
 * Setup configures the shared ExtendedFileDialog and picks this pool's PoolState, which the event
 * handlers read afterwards, so that order is required. PoolState entries are cached per DataPool
 * and remember the last folder used for opening and for saving separately. Folder-change events
 * decide whether the dialog is inside the pool's root folder (inProject). DoDialog uses that flag
 * to choose between a pool-relative URI and a plain path, and to decide whether to report a
 * Reference selection.
 */
using System;
using System.Collections;
using System.ComponentModel;
using System.Drawing;
using System.Windows.Forms;
using System.IO;
using System.Web;

using Zalrafen.Kernel.IO;


namespace Zalrafen.Designer.Shared
{
	public class FileBrowser : System.ComponentModel.Component
	{
		private ExtendedFileDialog extendedFileDialog;
		private System.ComponentModel.Container components = null;

		/// <summary>
		/// Remembered settings for one data pool. The constructor starts both remembered folders at
		/// the pool root. Without a UriManager the root is null, so FixedRootInfo is null as well.
		/// IsExternAllowed and ShowLookIn are rewritten on every Setup.
		/// </summary>
		private class PoolState
		{
			public DataPool DataPool;
			public bool IsExternAllowed;
			public bool ShowLookIn;
			public string FixedRoot;
			public DirectoryInfo FixedRootInfo;
			public string SelectedFolderOpen;
			public string SelectedFolderSave;

			public PoolState(DataPool dataPool, string fixedRoot)
			{
				this.DataPool    = dataPool;
				this.FixedRoot   = fixedRoot;
				this.FixedRootInfo = (this.FixedRoot != null) ? new DirectoryInfo(this.FixedRoot) : null;
				this.SelectedFolderOpen = this.FixedRoot;
				this.SelectedFolderSave = this.FixedRoot;
			}
		}

		/// <summary>
		/// Maps a DataPool value to its PoolState. Setup clears it whenever a different UriManager
		/// is passed, because the roots come from that manager's scheme.
		/// </summary>
		Hashtable poolStates = new Hashtable();
		/// <summary>
		/// The entry for the pool being shown. It is null until the first Setup, and every dialog
		/// event handler dereferences it.
		/// </summary>
		PoolState poolState;

		DataPool          currentDataPool;
		ZalrafenProjectSchemeManager zalrafenScheme = null;
		UriManager uriManager;
		/// <summary>
		/// Set only through SetInProject on folder changes. When true, DoDialog returns a URI
		/// relative to the pool root instead of a plain path.
		/// </summary>
		bool inProject;
		/// <summary>
		/// Chooses which remembered folder Dialog_FolderChanged updates: the open folder when true,
		/// the save folder when false.
		/// </summary>
		bool open;

		ReferenceForm referenceForm;
		ImagePreviewForm imagePreviewForm;

		public FileBrowser() : this(null)
		{
		}

		public FileBrowser(System.ComponentModel.IContainer container)
		{
			if (container != null) container.Add(this);

			InitializeComponent();
		} 

		protected override void Dispose( bool disposing )
		{
			if( disposing )
			{
				if(components != null)
				{
					components.Dispose();
				}
			}
			base.Dispose( disposing );
		}

		#region Component Designer generated code
		/// <summary>
		/// Required method for Designer support - do not modify
		/// the contents of this method with the code editor.
		/// </summary>
		private void InitializeComponent()
		{
            this.extendedFileDialog = new ExtendedFileDialog(ExtendedFileDialog.FileDialogType.Open);

			this.extendedFileDialog.SelectionChange += new System.EventHandler(this.openFileDialog_SelectionChanged);
			this.extendedFileDialog.FolderChange += new System.EventHandler(this.Dialog_FolderChanged);
            this.extendedFileDialog.LevelUpNavigation += new System.ComponentModel.CancelEventHandler(this.Dialog_UpLevelNavigating);
            this.extendedFileDialog.Hide += new System.EventHandler(this.Dialog_Hide);
		}

		#endregion

		#region Open Image

		/// <summary>
		/// With a UriManager, the picked URI is resolved to a filesystem path through
		/// GetLocalFSPath, and both out values are discarded. Without one, uri.LocalPath is used.
		/// Both branches return null on cancel.
		/// </summary>
		public string OpenImage(UriManager uriManager)
		{
			Setup(true, DataPool.Images, uriManager, null, DataPoolFlags.None);

			FileSelectionType selType;
			ZalrafenUri uri = DoDialog(out selType);

			if (uriManager != null) 
			{
				if (uri != null) 
				{
					long szBegin, szEnd;
					return uriManager.GetLocalFSPath(uri, out szBegin, out szEnd);
				}
				return null;
			} 
			else
			{
				if (uri != null) 
				{
					return uri.LocalPath;
				}
				return null;
			}
		}

		#endregion 

		#region Open Project

		/// <summary>
		/// Runs without a UriManager, so the Project pool has no fixed root and the result is the
		/// selected file's local path.
		/// </summary>
		public string OpenProject()
		{
			Setup(true, DataPool.Project, null, null, DataPoolFlags.None);

			FileSelectionType selType;
			ZalrafenUri uri = DoDialog(out selType);
			if (uri != null) 
			{
				return uri.LocalPath;
			}
			return null;
		}

		#endregion 

		#region Open Repository

		/// <summary>
		/// Returns the ZalrafenUri typed as Uri, or null on cancel.
		/// </summary>
		public Uri OpenRepository()
		{
			Setup(true, DataPool.Repository, null, null, DataPoolFlags.None);

			FileSelectionType selType;
			return DoDialog(out selType);
		}

		#endregion 

		#region Open / Save File
	
		/// <summary>
		/// fileSelection reports Normal, Reference or CANCEL, as set by DoDialog.
		/// </summary>
		public ZalrafenUri OpenFile(DataPool dataPool, UriManager uriManager, out FileSelectionType fileSelection, DataPoolFlags flags)
		{
			Setup(true, dataPool, uriManager, null, flags);
			return DoDialog(out fileSelection);
		}


		/// <summary>
		/// When a template is given, its URL-decoded file name pre-fills the name box.
		/// </summary>
		public ZalrafenUri SaveFile(DataPool dataPool, UriManager uriManager, Uri template, DataPoolFlags flags)
		{
			Setup(false, dataPool, uriManager, template, flags);

			FileSelectionType selType;
			return DoDialog(out selType);
		}

		#endregion 

		#region general do dialog + setup

		/// <summary>
		/// The dialog is owned by the designer's main form when a designer instance exists, and has
		/// no owner otherwise.
		/// </summary>
		private ZalrafenUri DoDialog(out FileSelectionType fileSelection)
		{
			// assume normal file dialog
			fileSelection = FileSelectionType.Normal;

			DialogResult dr = extendedFileDialog.ShowDialog(VDesigner.ZalrafenDesigner == null ? null : VDesigner.ZalrafenDesigner.MainForm);
			if( dr == DialogResult.OK )
			{
				// The reference result is reported only when extern files are allowed, the
				// reference form exists, its checkbox is checked and the folder lies outside the
				// project root.
				if( poolState.IsExternAllowed && referenceForm != null && referenceForm.CBChecked && !inProject )
				{
					// user selected "Reference" checkbox!
					fileSelection = FileSelectionType.Reference;
				}

				string open = extendedFileDialog.Filename;

				// This branch strips the root prefix by length. For example, with root
				// C:\Proj\Images and file C:\Proj\Images\sub\a.tif, FromDataPool receives
				// "\sub\a.tif". The prefix test in Dialog_FolderChanged ignores case, and
				// Substring only uses the length, so a case difference in the path still cuts
				// correctly.
				if( inProject )
				{
					string dpRoot = Path.GetFullPath(poolState.FixedRoot);
					string filename = Path.GetFullPath(open);

                    return ZalrafenUri.FromDataPool(currentDataPool, filename.Substring(dpRoot.Length));
				}

                return ZalrafenUri.FromPath(open);
			}

			// Any result other than OK, such as Cancel, yields CANCEL and a null URI.
			fileSelection = FileSelectionType.CANCEL;
			return null;
		}

		/// <summary>
		/// The steps run in order: resolve the scheme manager, fetch or create the PoolState, pick
		/// the initial folder, set the filter, apply per-pool settings, then attach the reference
		/// form. The reference form must come after the switch because it needs the preview form's
		/// width. Throws InvalidOperationException when the UriManager has no "zalrafen" entry of
		/// type ZalrafenProjectSchemeManager.
		/// </summary>
		private void Setup(bool open, DataPool dataPool, UriManager uriManager, Uri template, DataPoolFlags flags)
		{
			// The variable is true when the NoExtern flag is not set, and it is used as the value for
			// PlacesBarVisible, IsExternAllowed and ShowLookIn for scenes and saved images and
			// textures.
			bool allow = (flags & DataPoolFlags.NoExtern) == DataPoolFlags.None;

			this.open = open;
            
			// This is a reference comparison. Switching managers, including to or from null,
			// discards the remembered folders of every pool.
			if (this.uriManager != uriManager) this.poolStates.Clear();
			this.uriManager = uriManager;

			if (this.uriManager != null) 
			{
				this.zalrafenScheme = this.uriManager.SchemeManagers["zalrafen"] as ZalrafenProjectSchemeManager;
				if (zalrafenScheme == null) 
				{
					throw new InvalidOperationException("no zalrafen scheme manager found");
				}
				// Called before FullPath reads this pool's root below.
				zalrafenScheme.EnsureFolder(dataPool);
			}
			else
			{
				this.zalrafenScheme = null;
			}

			currentDataPool = dataPool;

			extendedFileDialog.DialogType = open ? ExtendedFileDialog.FileDialogType.Open : ExtendedFileDialog.FileDialogType.Save;

			poolState = (PoolState)poolStates[currentDataPool];
			
			if (poolState == null) 
			{
                string fixedRoot = null;
                if (this.zalrafenScheme != null)
                    fixedRoot = this.zalrafenScheme.FullPath(currentDataPool);

                poolState = new PoolState(currentDataPool, fixedRoot);
					
				poolStates.Add(currentDataPool, poolState);
			}

			// Priority for the starting folder: the remembered folder for the current mode if it
			// still exists, then the pool root, then an empty string.
			if (open && poolState.SelectedFolderOpen != null && Directory.Exists(poolState.SelectedFolderOpen))
			{
				extendedFileDialog.InitialDirectory = poolState.SelectedFolderOpen;
			}
			else if ( !open && poolState.SelectedFolderSave != null && Directory.Exists(poolState.SelectedFolderSave))
			{
				extendedFileDialog.InitialDirectory = poolState.SelectedFolderSave;
			}
			else if (poolState.FixedRootInfo != null)
			{
				extendedFileDialog.InitialDirectory = poolState.FixedRootInfo.FullName;
			}
			else
			{
				extendedFileDialog.InitialDirectory = "";
			}
			
			// Reset here so that only Scenes, opening Images and opening Textures end up with a
			// preview form.
			extendedFileDialog.CustomRightForm = null;

			extendedFileDialog.Filter = (open) ? FileTypes.GetOpenFilter(currentDataPool, flags) : FileTypes.GetSaveFilter(currentDataPool);

			// preview form defaults
			switch (currentDataPool) 
			{
				// Each case sets the title, the default extension, the file name taken from the
				// template, the places bar and the pool's extern and Look In flags. Only Scenes
				// and the save side of Images and Textures follow the NoExtern flag; every other
				// case allows external folders.
				default:
					extendedFileDialog.Title = open ? "Open File" : "Save File";
					extendedFileDialog.DefaultExtension = "";
					extendedFileDialog.SelectedFile = (template != null) ? Path.GetFileName(HttpUtility.UrlDecode(template.PathAndQuery)) : "";
					extendedFileDialog.PlacesBarVisible = true;
					poolState.IsExternAllowed = true;
					poolState.ShowLookIn = true;
					break;
				case DataPool.Package:
					extendedFileDialog.Title = open ? "Open File" : "Save File";
					extendedFileDialog.DefaultExtension = "vpo";
					extendedFileDialog.SelectedFile = (template != null) ? Path.GetFileName(HttpUtility.UrlDecode(template.PathAndQuery)) : "";
					extendedFileDialog.PlacesBarVisible = true;
					poolState.IsExternAllowed = true;
					poolState.ShowLookIn = true;
					break;
				case DataPool.Project:
					extendedFileDialog.Title = "Open Project";
					extendedFileDialog.DefaultExtension = "vzp";
					extendedFileDialog.SelectedFile = (template != null) ? Path.GetFileName(HttpUtility.UrlDecode(template.PathAndQuery)) : "";
					extendedFileDialog.PlacesBarVisible = true;
					poolState.IsExternAllowed = true;
					poolState.ShowLookIn = true;
					break;
				case DataPool.Scenes:
					extendedFileDialog.Title = open ? "Open Scene" : "Save Scene";
					extendedFileDialog.DefaultExtension = "vzs";
					extendedFileDialog.SelectedFile = (template != null) ? Path.GetFileName(HttpUtility.UrlDecode(template.PathAndQuery)) : "";
					extendedFileDialog.PlacesBarVisible = allow;
					poolState.IsExternAllowed = allow;
					poolState.ShowLookIn = allow;
					extendedFileDialog.CustomRightForm = GetImgePreviewForm();
					break;
				case DataPool.Images:
					extendedFileDialog.Title = open ? "Open Image" : "Save Image";
					extendedFileDialog.DefaultExtension = open ? "" : "tif"; // special case because tga can not be written!
					extendedFileDialog.SelectedFile = (template != null) ? Path.GetFileName(HttpUtility.UrlDecode(template.PathAndQuery)) : "";
					if (open)
					{
						extendedFileDialog.CustomRightForm = GetImgePreviewForm();
						extendedFileDialog.PlacesBarVisible = true;
						poolState.IsExternAllowed = true;
						poolState.ShowLookIn = true;
					}
					else
					{
						extendedFileDialog.PlacesBarVisible = allow;
						poolState.IsExternAllowed = allow;
						poolState.ShowLookIn = allow;
					}
					break;
				case DataPool.Textures:
					extendedFileDialog.Title = open ? "Open Texture" : "Save Texture";
					extendedFileDialog.DefaultExtension = "dds";
					extendedFileDialog.SelectedFile = (template != null) ? Path.GetFileName(HttpUtility.UrlDecode(template.PathAndQuery)) : "";
					extendedFileDialog.PlacesBarVisible = true;
					if (open)
					{
						extendedFileDialog.CustomRightForm = GetImgePreviewForm();
						extendedFileDialog.PlacesBarVisible = true;
						poolState.IsExternAllowed = true;
						poolState.ShowLookIn = true;
					}
					else
					{
						extendedFileDialog.PlacesBarVisible = allow;
						poolState.IsExternAllowed = allow;
						poolState.ShowLookIn = allow;
					}
					break;
				case DataPool.CameraTrack:
					extendedFileDialog.Title = open ? "Open Data" : "Save Data";
					extendedFileDialog.DefaultExtension = "";
					extendedFileDialog.SelectedFile = (template != null) ? Path.GetFileName(HttpUtility.UrlDecode(template.PathAndQuery)) : "";
					extendedFileDialog.PlacesBarVisible = true;
					poolState.IsExternAllowed = true;
					poolState.ShowLookIn = true;
					break;
				case DataPool.Fonts:
					extendedFileDialog.Title = open ? "Open Font File" : "Save Font File";
					extendedFileDialog.DefaultExtension = "ttf";
					extendedFileDialog.SelectedFile = (template != null) ? Path.GetFileName(HttpUtility.UrlDecode(template.PathAndQuery)) : "";
					extendedFileDialog.PlacesBarVisible = true;
					poolState.IsExternAllowed = true;
					poolState.ShowLookIn = true;
					break;
				case DataPool.Repository:
					extendedFileDialog.Title = "Open Repository";
					extendedFileDialog.DefaultExtension = "vzr";
					extendedFileDialog.SelectedFile = (template != null) ? Path.GetFileName(HttpUtility.UrlDecode(template.PathAndQuery)) : "";
					extendedFileDialog.PlacesBarVisible = true;
					poolState.IsExternAllowed = true;
					poolState.ShowLookIn = true;
					break;
				case DataPool.Archive:
					extendedFileDialog.Title = open ? "Open Archive" : "Save Archive";
					extendedFileDialog.DefaultExtension = "vza";
					extendedFileDialog.SelectedFile = (template != null) ? Path.GetFileName(HttpUtility.UrlDecode(template.PathAndQuery)) : "";
					extendedFileDialog.PlacesBarVisible = true;
					poolState.IsExternAllowed = true;
					poolState.ShowLookIn = true;
					break;
				case DataPool.PresentationFile:
					extendedFileDialog.Title = open ? "Open Presentation" : "Save Presentation";
					extendedFileDialog.DefaultExtension = "vpr";
					extendedFileDialog.SelectedFile = (template != null) ? Path.GetFileName(HttpUtility.UrlDecode(template.PathAndQuery)) : "";
					extendedFileDialog.PlacesBarVisible = true;
					poolState.IsExternAllowed = true;
					poolState.ShowLookIn = true;
					break;
				case DataPool.Director:
					extendedFileDialog.Title = open ? "Open Director" : "Save Director";
					extendedFileDialog.DefaultExtension = "vzd";
					extendedFileDialog.SelectedFile = (template != null) ? Path.GetFileName(HttpUtility.UrlDecode(template.PathAndQuery)) : "";
					extendedFileDialog.PlacesBarVisible = true;
					poolState.IsExternAllowed = true;
					poolState.ShowLookIn = true;
					break;
			}

			// Without a UriManager there is no root to confine browsing to, so external folders
			// are allowed even when NoExtern was passed.
			if (uriManager == null) poolState.IsExternAllowed = true;

			// The reference checkbox form appears only when opening, with a UriManager, and with
			// external folders allowed. It is sized by the right-hand form's width, or 0 when
			// there is no preview. GetReferenceForm fills the referenceForm field used on the
			// following lines.
			if (poolState.IsExternAllowed && this.uriManager != null && open)
			{
				this.GetReferenceForm();
				extendedFileDialog.CustomBottomForm = referenceForm;
				referenceForm.Setup(extendedFileDialog.CustomRightForm == null ? 0 : extendedFileDialog.CustomRightForm.Width);
			}
			else
			{
				extendedFileDialog.CustomBottomForm = null;
			}

			extendedFileDialog.LookInEnabled = poolState.ShowLookIn;
		}

		#endregion

		#region additional forms creation

		/// <summary>
		/// Created once and reused for every dialog, so the HomeClicked handler is attached only
		/// once.
		/// </summary>
		private ReferenceForm GetReferenceForm() 
		{
			if (referenceForm == null)
			{
				referenceForm = new ReferenceForm();
				referenceForm.HomeClicked += new EventHandler(referenceForm_HomeClicked);
			}
			return referenceForm;
		}

		/// <summary>
		/// Created lazily and then shared by every pool that shows a preview.
		/// </summary>
		private ImagePreviewForm GetImgePreviewForm() 
		{
			if (imagePreviewForm == null)
			{
				imagePreviewForm = new ImagePreviewForm();
			}
			return imagePreviewForm;
		}

		#endregion 

		#region extended file dialog event handlers

		/// <summary>
		/// Clears the preview's file when the dialog hides, so the next pool's preview does not
		/// start with the previous image.
		/// </summary>
		private void Dialog_Hide(object sender, EventArgs e)
		{
			if (extendedFileDialog.CustomRightForm is ImagePreviewForm)
			{
				ImagePreviewForm previewForm = (ImagePreviewForm)extendedFileDialog.CustomRightForm;
				previewForm.FileName = null;
			}
		}

		/// <summary>
		/// When external folders are not allowed, going up a level is cancelled at the pool root,
		/// or everywhere if the pool has no root. The root check is an exact, case-sensitive
		/// comparison of full paths.
		/// </summary>
		private void Dialog_UpLevelNavigating(object sender, CancelEventArgs e)
		{
			if (!poolState.IsExternAllowed)
			{
                DirectoryInfo diSelectedFolder = new DirectoryInfo(extendedFileDialog.SelectedFolder);
				if (poolState.FixedRootInfo == null || diSelectedFolder.FullName == poolState.FixedRootInfo.FullName)
				{
				e.Cancel = true;
			}
		}
		}

		private void Dialog_DesktopNavigating(object sender, CancelEventArgs e)
		{
			if (!poolState.IsExternAllowed) e.Cancel = true;
		}

		/// <summary>
		/// A folder is remembered only if it exists. It goes into the open or save slot according
		/// to the mode, and then inProject is recomputed from the new folder.
		/// </summary>
		private void Dialog_FolderChanged(object sender, EventArgs e)
		{
			string dir = extendedFileDialog.SelectedFolder;

			if (Directory.Exists(dir))
			{
				if (open)
				{
					poolState.SelectedFolderOpen = dir;
				}
				else
				{
					poolState.SelectedFolderSave = dir;
				}

				DirectoryInfo newFolder = new DirectoryInfo(dir);

				if (poolState.FixedRootInfo != null)
				{
					// Prefix test on lower-cased full paths, so "C:\Proj" and "c:\proj\img" count
					// as inside; a sibling such as "C:\Proj2" does not.
					string rootPath = poolState.FixedRootInfo.FullName.TrimEnd(Path.DirectorySeparatorChar).ToLower();
					string folderPath = newFolder.FullName.ToLower();
					SetInProject(folderPath == rootPath || folderPath.StartsWith(rootPath + Path.DirectorySeparatorChar));
				}
				else
				{
					SetInProject(false);
				}
			}
		}

		/// <summary>
		/// For Fonts the reference checkbox stays disabled. For other pools it is enabled only
		/// outside the project root, which matches the !inProject condition DoDialog checks before
		/// reporting Reference.
		/// </summary>
		private void SetInProject(bool inProject)
		{
			this.inProject = inProject;
			if (referenceForm != null)
			{
				if( currentDataPool == DataPool.Fonts)
				{
					referenceForm.CBEnabled = false;
				}
				else
				{
					referenceForm.CBEnabled = !this.inProject;
				}
			}
		}

		/// <summary>
		/// Passes the selected absolute path to the preview. Null or empty becomes null, and any
		/// exception while reading it clears the preview instead of propagating.
		/// </summary>
		private void openFileDialog_SelectionChanged(object sender, System.EventArgs e)
		{
			if (extendedFileDialog.CustomRightForm is ImagePreviewForm)
			{
				ImagePreviewForm previewForm = (ImagePreviewForm)extendedFileDialog.CustomRightForm;

				try
				{
                    string tmp = extendedFileDialog.SelectedFileAbsPath != null && extendedFileDialog.SelectedFileAbsPath != "" ? extendedFileDialog.SelectedFileAbsPath : null;
					previewForm.FileName = tmp;
				}
				catch(Exception) 
				{
					previewForm.FileName = null;
				}
			}
		}

		/// <summary>
		/// Moves the dialog back to the pool root. This is null when Setup ran without a
		/// UriManager.
		/// </summary>
		private void referenceForm_HomeClicked(object sender, EventArgs e)
		{
			extendedFileDialog.SelectedFolder = poolState.FixedRoot;
		}

		#endregion
	}
}
