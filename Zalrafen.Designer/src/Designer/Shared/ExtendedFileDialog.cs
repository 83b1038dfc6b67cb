using System;
using System.ComponentModel;
using System.IO;
using System.Windows.Forms;

namespace Zalrafen.Designer.Shared
{
	/// <summary>
	/// The file dialog FileBrowser reuses for every open and save: a standard open or save dialog
	/// with the filter, title, folder and file set beforehand. After the user picks a file it
	/// reports the chosen folder (FolderChange) and file (SelectionChange), then Hide. The custom
	/// right and bottom forms (preview, reference checkbox) are kept for the caller to read;
	/// the standard dialog has no room for them.
	/// </summary>
	public class ExtendedFileDialog
	{
		public enum FileDialogType
		{
			Open,
			Save,
		}

		public ExtendedFileDialog(FileDialogType dialogType)
		{
			DialogType = dialogType;
		}

		public event EventHandler SelectionChange;
		public event EventHandler FolderChange;
		/// <summary>Raised before the dialog goes up one folder; the standard dialog never asks.</summary>
		public event CancelEventHandler LevelUpNavigation;
		public event EventHandler Hide;

		public FileDialogType DialogType { get; set; }
		public string Title { get; set; }
		public string Filter { get; set; }
		public string DefaultExtension { get; set; }
		public string InitialDirectory { get; set; }
		/// <summary>File name (without folder) proposed when the dialog opens.</summary>
		public string SelectedFile { get; set; }
		public bool PlacesBarVisible { get; set; }
		public bool LookInEnabled { get; set; }
		public Form CustomRightForm { get; set; }
		public Form CustomBottomForm { get; set; }

		/// <summary>Full path of the chosen file after OK.</summary>
		public string Filename { get; private set; }

		public string SelectedFileAbsPath
		{
			get { return Filename; }
		}

		string selectedFolder;
		/// <summary>The folder the dialog shows; setting it moves the dialog there.</summary>
		public string SelectedFolder
		{
			get { return selectedFolder; }
			set
			{
				selectedFolder = value;
				InitialDirectory = value;
			}
		}

		public DialogResult ShowDialog(IWin32Window owner)
		{
			FileDialog dlg = DialogType == FileDialogType.Open ? (FileDialog)new OpenFileDialog() : new SaveFileDialog();
			using (dlg)
			{
				dlg.Title = Title ?? "";
				dlg.Filter = Filter ?? "";
				dlg.DefaultExt = DefaultExtension ?? "";
				dlg.AddExtension = !string.IsNullOrEmpty(DefaultExtension);
				dlg.InitialDirectory = InitialDirectory ?? "";
				dlg.FileName = SelectedFile ?? "";
				dlg.RestoreDirectory = true;

				DialogResult result = dlg.ShowDialog(owner);
				if (result == DialogResult.OK)
				{
					Filename = dlg.FileName;
					selectedFolder = Path.GetDirectoryName(Path.GetFullPath(dlg.FileName));
					FolderChange?.Invoke(this, EventArgs.Empty);
					SelectionChange?.Invoke(this, EventArgs.Empty);
				}
				Hide?.Invoke(this, EventArgs.Empty);
				return result;
			}
		}
	}
}
