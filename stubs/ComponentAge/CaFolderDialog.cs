// Stand-in for ComponentAge's CaFolderDialog, which no registry serves: the folder dialog shown
// through WinForms' FolderBrowserDialog. The customisation forms (CustDlgParams) are kept as set.
using System;
using System.ComponentModel;
using System.Windows.Forms;

namespace ComponentAge.Dialogs
{
	public enum SpecialFolder
	{
		None = -1, Desktop = 0, Programs = 2, Personal = 5, Favorites = 6, StartMenu = 11,
		MyMusic = 13, DesktopDirectory = 16, MyComputer = 17, Network = 18, ApplicationData = 26,
		CommonApplicationData = 35, Windows = 36, System = 37, ProgramFiles = 38, MyPictures = 39,
	}

	/// <summary>Forms placed around the dialog and its owner and icon.</summary>
	public class CustomDialogParams
	{
		public Form BottomForm { get; set; }
		public string BottomFormClassName { get; set; }
		public System.Drawing.Icon Icon { get; set; }
		public Form LeftForm { get; set; }
		public string LeftFormClassName { get; set; }
		public Form OwnerForm { get; set; }
		public Form RightForm { get; set; }
		public string RightFormClassName { get; set; }
		public Form TopForm { get; set; }
		public string TopFormClassName { get; set; }
	}

	public class CaFolderDialog : Component
	{
		readonly CustomDialogParams custDlgParams = new CustomDialogParams();

		public CaFolderDialog() { }

		public CustomDialogParams CustDlgParams { get { return custDlgParams; } }
		public bool NewUserInterface { get; set; }
		/// <summary>A folder path the tree starts at; with none, SpecRootFolder or the desktop.</summary>
		public string RootFolder { get; set; }
		public string SelectedFolder { get; set; }
		public bool ShowNewFolderButton { get; set; }
		public SpecialFolder SpecRootFolder { get; set; }
		public string StatusText { get; set; }
		public string Title { get; set; }

		public DialogResult ShowDialog(IWin32Window owner)
		{
			using (var dlg = new FolderBrowserDialog())
			{
				dlg.Description = Title ?? StatusText ?? string.Empty;
				dlg.ShowNewFolderButton = ShowNewFolderButton;
				if (SpecRootFolder != SpecialFolder.None && Enum.IsDefined(typeof(Environment.SpecialFolder), (int)SpecRootFolder))
					dlg.RootFolder = (Environment.SpecialFolder)(int)SpecRootFolder;
				if (!string.IsNullOrEmpty(SelectedFolder))
					dlg.SelectedPath = SelectedFolder;
				else if (!string.IsNullOrEmpty(RootFolder))
					dlg.SelectedPath = RootFolder;
				// Of CustDlgParams only OwnerForm is used, as the fallback owner; the side forms,
				// icon and NewUserInterface change nothing here, whereas the ComponentAge dialog
				// places those forms around itself.
				if (owner == null)
					owner = custDlgParams.OwnerForm;
				DialogResult result = owner != null ? dlg.ShowDialog(owner) : dlg.ShowDialog();
				if (result == DialogResult.OK)
					SelectedFolder = dlg.SelectedPath;
				return result;
			}
		}
	}
}
