/*
 * A modal dialog that edits a layout's name, scene, description, icon and config overrides on a
 * clone of the layout. ShowDialog fills the controls from the clone and wraps the original DevCfg
 * with the clone's override values and fields for devCfgControl1. Only on OK does it read the
 * controls and override arrays back and copy the clone into the caller's layout. The two buttons
 * update the scene text and icon preview that are read at that point.
 */
using System;
using System.Drawing;
using System.ComponentModel;
using System.Windows.Forms;

using Zalrafen.Kernel;
using Zalrafen.Kernel.IO;
using Zalrafen.Kernel.Gfx;
using Zalrafen.Kernel.Sys;
using Zalrafen.Config;
using Zalrafen.Designer.Shared;

namespace Zalrafen.Designer
{
	public partial class CP_AdvLayout_Edit : Form
	{
		/// <summary>
		/// Working copy, so a cancelled dialog leaves the caller's layout unchanged.
		/// </summary>
		LayoutSceneMetaData layoutClone;
		OverrideDevCfg overrideDevCfg;

		public CP_AdvLayout_Edit()
		{
			InitializeComponent();

			BackColor = ZalrafenStyle.ToolWindowBackground;
			ForeColor = ZalrafenStyle.DefaultForeColor  ;
		}

		public bool ShowDialog(IWin32Window owner, LayoutSceneMetaData layout, DevCfg original)
		{
			// A null layout returns false without showing the dialog.
			if(layout == null) return false;
			layoutClone    = layout.Clone();

			tbDisplayName.Text  = layoutClone.DisplayName       == null ? "" : layoutClone.DisplayName     ;
			tbScene      .Text  = layoutClone.SceneIdentity     == null ? "" : layoutClone.SceneIdentity   ;
			tbDescription.Text  = layoutClone.Description       == null ? "" : layoutClone.Description     ;
			pbImage      .Image = layoutClone.Image;

			overrideDevCfg = new OverrideDevCfg(original, layoutClone.CfgOverrideValues, layoutClone.CfgOverrideFields);
			devCfgControl1.Activate(overrideDevCfg);

			if(ShowDialog(owner) != DialogResult.OK) return false;

			layoutClone.DisplayName     = tbDisplayName  .Text  ;
			layoutClone.SceneIdentity   = tbScene.Text  ;
			layoutClone.Description     = tbDescription  .Text  ;
			layoutClone.Image           = pbImage.Image;

			devCfgControl1.Deactivate();
			layoutClone.CfgOverrideValues = overrideDevCfg.overrides;
			layoutClone.CfgOverrideFields = overrideDevCfg.fields;


			// The only step that changes the caller's layout.
			layout.CopyFrom(layoutClone);

			return true;
		}

		private void btScene_Click(object sender, EventArgs e)
		{
			// Scene browsing needs the project's URI manager, so it only logs when none is set.
			if(VDesigner.ZalrafenDesigner.UriManager == null)
			{
				VLog.Info("Project", "Project must be open to browse for scenes");
				return;
			}

			FileSelectionType selectionType;
			Uri tmp = UseFileDialogs.SelectFileToOpen(DataPool.Zalrafen,VDesigner.ZalrafenDesigner.UriManager, null, out selectionType);
			if(tmp == null) return;
			
			// The scene box is read-only, so this button is the only way to change it.
			tbScene.Text = SceneTools.GetIdentity(tmp);
		}

		private void btImage_Click(object sender, EventArgs e)
		{
			// A null name means no image was chosen; load errors are logged and the old icon
			// stays.
			var name = UseFileDialogs.SelectImage();
			if(name != null)
			{
				try
				{
					var ai = new Atalasoft.Imaging.AtalaImage(name);
					if(ai != null)
					{
						//resize image, because windows forms tree list can't handle big images!
						pbImage.Image = Zalrafen.Repository.FolderEdit.MakeIcon(ai, 16).ToBitmap();
					}
				}
				catch(Exception ex)
				{
					VLog.Error("Project", "Error loading image", ex);
				}
			}
		}
	}
}
