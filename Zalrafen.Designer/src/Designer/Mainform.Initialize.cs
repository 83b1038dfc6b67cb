/*
 * Part of the main designer form: hands the docked editor controls (property editor, animation
 * editor, toolbox, text editor, hint box, texture shader editor) to VDesigner, creates the
 * document and project managers and subscribes the form to their events, and reapplies designer
 * settings when the configuration changes. SetupMainForm then shows or hides menus, toolbars and
 * docked windows depending on whether a project is loaded, the license's professional features and
 * its edition. The project manager is built around the current documentManager field, so
 * InitializeDocumentManager has to run before InitializeProjectManager, and SetupMainForm needs
 * Global.ProjectManager to exist.
 */
namespace Zalrafen.Designer
{
  using System;
  using System.ComponentModel;
  using System.Windows.Forms;
  using Syncfusion.Windows.Forms;
  
  using Zalrafen.Kernel;
  using Zalrafen.Kernel.Sys;
  using Zalrafen.Kernel.IO;
  using Zalrafen.Designer.Shared;

  public partial class Mainform :
    Syncfusion.Windows.Forms.Office2007Form,
    Zalrafen.Designer.Shared.IZalrafenDesigner,
    Zalrafen.Designer.Shared.IDialogs,
    Zalrafen.Kernel.Sys.VModuleRef.ILoadDesignScene,
    Zalrafen.Kernel.IGlobalBridge
  {
    private void InitializePropertyEditor()
    {
      VDesigner.SetPropertyEditor(propertyEditor);
    }

    private void InitializeAnimationEditor()
    {
      VDesigner.SetAnimationEditor(animationEditor);
      animationEditor.OnSetTitle();
    }

    /// <summary>
    /// Puts the title text reported by the animation editor onto its docked pane.
    /// </summary>
    void animationEditor_SetTitle(object sender, string title)
    {
      dockedAnimation.Text = title;
    }


    private void InitializeToolbox()
    {
      VDesigner.SetToolBox(toolBox);
    }

    private void VDesigner_ConfigChanged(object sender, System.EventArgs e)
    {
      // The renderer may not exist yet, so the statistics mode is applied only when one is
      // present.
      if (Global.Renderer != null)
      {
        Global.Renderer.StatisticsMode = VDesigner.Config.General.PerfStatsDisplayMode;
      }
      
      // The load/save compatibility setting goes into a static VBinaryFormatter flag, so it
      // affects every later load or save, not just this form's; the toolbox is then rebuilt under
      // the new settings.
      VBinaryFormatter.VersionCompatibilityCheck = VDesigner.Config.LoadSave.CompatibilityCheck;
      toolBox.Initialize();
    }


	private void InitializeTextEditor()
	{
		textEditor.UnselectText();
		VDesigner.SetTextEditor(textEditor);
	}

	private void InitializeDynamicHint()
	{
    hintBox.Clear();
		VDesigner.SetDynamicHint(hintBox);
  }

  private void InitializeTexShader()
  {
    // Each call creates a new TexShader and replaces the one held in the field before it is
    // registered with VDesigner.
    this.texShader = new TexShader();
    this.texShader.Subscribe(null);
    VDesigner.SetTextureShaderEditor(texShader);
  }

  private void InitializeProjectManager()
  {
    // Passes the current documentManager field, so the document manager must already be created or
    // the project manager receives null.
    Global.ProjectManager = new ProjectManager(this, documentManager);
    Global.ProjectManager.ProjectChanged           += new EventHandler(projectManager_ProjectChanged);
    Global.ProjectManager.ProjectClosing           += new CancelEventHandler(ProjectManager_ProjectClosing);
    Global.ProjectManager.ProjectPropertiesChanged += new ProjectManager.ProjectPropertiesEventHandler(projectManager_ProjectPropetiesChanged);
  }

  private void InitializeDocumentManager()
  {
    documentManager = new DocumentManager(this);
    documentManager.RecentUrisChanged  += new EventHandler(documentManager_RecentUrisChanged);
    documentManager.DocumentDisposing += new Zalrafen.Designer.DocumentEventHandler(documentManager_DocumentDisposing);
  }

  private void SetupMainForm()
  {
    try
    {
      // The menus, toolbars and find commands below are tied to whether a project is loaded; with
      // no project manager this throws and the catch at the end logs it as fatal.
      miView.Visible = Global.ProjectManager.ProjectLoaded;
      miToolsShapeEditor.Visible = Global.ProjectManager.ProjectLoaded;
      toolsRenderer.Visible = Global.ProjectManager.ProjectLoaded;
      toolsMain.Visible = Global.ProjectManager.ProjectLoaded;
      miRenderer.Visible = Global.ProjectManager.ProjectLoaded;
      cmdEditFind.Enabled = Global.ProjectManager.ProjectLoaded;
      cmdEditFindNext.Enabled = Global.ProjectManager.ProjectLoaded;
      miRepository.Visible = Global.ProjectManager.ProjectLoaded;
      miEdit.Visible       = Global.ProjectManager.ProjectLoaded;


      // With no project every docked editor window is hidden and the repositories are
      // uninitialized.
      if (!Global.ProjectManager.ProjectLoaded)
      {
        SetWindowVisibility(Designer.Shared.DesignerWindow.PropertyEditor, false);
        SetWindowVisibility(Designer.Shared.DesignerWindow.ToolBox, false);
        SetWindowVisibility(Designer.Shared.DesignerWindow.Renderer, false);
        SetWindowVisibility(Designer.Shared.DesignerWindow.AnimationEditor, false);
        SetWindowVisibility(Designer.Shared.DesignerWindow.TextEditor, false);
        SetWindowVisibility(Designer.Shared.DesignerWindow.HintBox, false);
        SetWindowVisibility(Designer.Shared.DesignerWindow.TextureShaderEditor, false);
        SetWindowVisibility(Designer.Shared.DesignerWindow.Externalize, false);
        SetWindowVisibility(Designer.Shared.DesignerWindow.Messages, false);
        SetWindowVisibility(Designer.Shared.DesignerWindow.StageEditor, false);

        if (repositoryManager != null)
        {
          repositoryManager.Uninitialize();
        }
      }
      else
      {
        miToolsShapeEditor.Visible = true;
        if (Zalrafen.License.LicInfo.ProfessionalFeatures)
        {
          miFileExportDirector.Enabled = true;
          miViewStageEditor.Enabled = true;
        }
        else
        {
          // Without professional features the stage editor stays disabled, while director export
          // keeps whatever enabled state it already had.
          miViewStageEditor.Enabled = false;
        }
        miFileExportPresentation.Enabled = true;

        // Only the first five windows open for a loaded project; the hint box, texture shader,
        // externalize, messages and stage editor panes stay closed until shown by other code.
        SetWindowVisibility(Designer.Shared.DesignerWindow.PropertyEditor, true);
        SetWindowVisibility(Designer.Shared.DesignerWindow.ToolBox, true);
        SetWindowVisibility(Designer.Shared.DesignerWindow.Renderer, true);
        SetWindowVisibility(Designer.Shared.DesignerWindow.AnimationEditor, true);
        SetWindowVisibility(Designer.Shared.DesignerWindow.TextEditor, true);
        SetWindowVisibility(Designer.Shared.DesignerWindow.HintBox, false);
        SetWindowVisibility(Designer.Shared.DesignerWindow.TextureShaderEditor, false);
        SetWindowVisibility(Designer.Shared.DesignerWindow.Externalize, false);
        SetWindowVisibility(Designer.Shared.DesignerWindow.Messages, false);
        SetWindowVisibility(Designer.Shared.DesignerWindow.StageEditor, false);

        if (repositoryManager != null)
        {
          repositoryManager.Initialize();
        }

        bool ok;
        // Applies the project layout; the repositories are opened only when that step reports
        // success through ok.
        this.PersistLayout(LayoutType.Project, false, out ok);

        if (ok)
        {
          repositoryManager.OpenProjectRepositories(false);
        }
      }
      // Node edition hides the fullscreen renderer command unless the video output is DVI; every
      // other edition hides the show-alpha command instead.
      if (Zalrafen.License.LicInfo.Edition == Zalrafen.License.LicEdition.Node)
      {
        // Node has an invisible fullscreen command and a visible Alpha View
        if (!Zalrafen.Kernel.Sys.MachineConfig.CONFIG.VideoOut.IsDVI)
        {
          this.cmdRendererFullscreen.Visible = false;
        }
      }
      else
      {
        this.cmdRendererShowAlpha.Visible = false;
      }
    }
    catch (System.Exception ex)
    {
      // Any exception from the steps above is logged as fatal and shown in an error box, leaving
      // the menus and windows partly updated.
      VLog.Fatal("MAIN", "SetupMainForm failed", ex, VPopup.ErrorBox);
    }
  }
}
}
