/*
 * Handles the scene document's command menu: one click handler checks which menu item sent the
 * click and runs that command against the shared selection state. That state is currentSelection
 * (selected components), currentSelectedLinks (selected links) and currentContainer (the container
 * on show). Most commands end by invalidating both the tree editor and the content editor so they
 * repaint together. Edit-menu calls (cut, copy, paste, delete) go to whichever editor the dock
 * manager last activated, held in editMenu. The file also shows and hides floating dock windows
 * and offers wrappers that trigger file menu commands from outside the form.
 */
using System;
using System.ComponentModel;
using System.Drawing;
using System.Data;
using System.Collections.Specialized;
using System.Runtime.InteropServices;

using System.Windows.Forms;

using TD.SandDock;

using Zalrafen.Kernel.CModel;
using Zalrafen.Kernel.Sys;
using Zalrafen.Kernel;

using Zalrafen.Repository;
using Zalrafen.Designer.Shared;

namespace Zalrafen.Designer
{
  public partial class SceneDocument2 :
    System.Windows.Forms.Form,
    IDocument, IEditMenuWindow
  {
    #region GUI specific code

    /// <summary>
    /// Called when the user clicked a component related menu item
    /// </summary>
    private void biComponent_Click(object sender, System.EventArgs e)
    {
      // The new state is the inverse of the current check mark. It is stored on the scene's design
      // data and pushed to both editors, so the two views always agree on whether annotations are
      // visible.
      if (sender == cmdViewAnnotations)
      {
        bool state = !cmdViewAnnotations.Checked;
        cmdViewAnnotations.Checked = state;
        sceneDT.ShowAnnotations = state;

        treeEdit.ShowAnnotations = state;
        contentEdit.ShowAnnotations = state;
      }
      else if (sender == cmdLevelUp)
      {
        // Going up does nothing at the top level, that is, when there is no current container or
        // it has no parent. Otherwise SetPage shows the parent container.
        if (currentContainer == null)
        {
          return;
        }
        if (currentContainer.Parent == null)
        {
          return;
        }

        SetPage(currentContainer.Parent, false, null);
      }
      else if (sender == cmdLevelDown)
      {
        // Going down needs exactly one selected component, and it must be a container. For
        // example, selecting two containers, or one non-container, leaves the view unchanged.
        if (currentSelection == null)
        {
          return;
        }
        if (currentSelection.Length != 1)
        {
          return;
        }
        if (!(currentSelection[0] is IVContainer))
        {
          return;
        }

        SetPage((IVContainer) currentSelection[0], false, null);
      }
      else if (sender == cmdBlocked)
      {
        // The loop bound becomes 0 when there is no selection, so a null selection is skipped
        // rather than indexed. Only VLinkable items get the flag; other selected components are
        // ignored. The scene is marked as needing save, and UpdateComponentMenu refreshes the
        // menu's check states from the new values.
        bool state = !cmdBlocked.Checked;
        cmdBlocked.Checked = state;
        for (int i = 0; i < (currentSelection == null ? 0 : currentSelection.Length); i ++)
        {
          VLinkable lnk = currentSelection[i] as VLinkable;
          if (lnk != null)
          {
            lnk.Blocked = state;
          }
        }
        UpdateComponentMenu();
        scene.NeedSave = true;

        treeEdit.Invalidate();
        contentEdit.Invalidate();
      }
      else if (sender == cmdInactive)
      {
        // Same pattern as Blocked, applied to the Inactive flag of each selected VLinkable, with
        // the scene marked as needing save.
        bool state = !cmdInactive.Checked;
        cmdInactive.Checked = state;
        for (int i = 0; i < (currentSelection == null ? 0 : currentSelection.Length); i ++)
        {
          VLinkable lnk = currentSelection[i] as VLinkable;
          if (lnk != null)
          {
            lnk.Inactive = state;
          }
        }
        UpdateComponentMenu();
        scene.NeedSave = true;

        treeEdit.Invalidate();
        contentEdit.Invalidate();
      }
      else if (sender == cmdCollapse)
      {
        // Applies to the selected links, not the selected components. The check mark is not
        // written here; it is re-derived by UpdateComponentMenu from the links' new Collapsed
        // values.
        bool state = !cmdCollapse.Checked;

        for (int i = 0; i < (currentSelectedLinks == null ? 0 : currentSelectedLinks.Length); i ++)
        {
          currentSelectedLinks[i].Collapsed = state;
        }
        UpdateComponentMenu();

        treeEdit.Invalidate();
        contentEdit.Invalidate();
      }
      else if (sender == cmdSmall)
      {
        bool state = !cmdSmall.Checked;

        // The Small flag applies only to selected components that are not VLinkable. It is stored
        // as SmallInCE on each component's design data, so it affects only the content editor's
        // drawing.
        for (int i = 0; i < (currentSelection == null ? 0 : currentSelection.Length); i ++)
        {
          if (!(currentSelection[i] is VLinkable))
          {
            VComponentDT compDT = VComponentDT.Get(currentSelection[i]);
            
            compDT.SmallInCE = state;
          }
        }
        UpdateComponentMenu();

        treeEdit.Invalidate();
        contentEdit.Invalidate();
      }
      else if (sender == cmdRename)
      {
        // In the tree editor, the first selected linkable is renamed if there is one; otherwise
        // the first selected link is renamed. In the content editor, the first selected component
        // of any kind is renamed.
        if (editor == Editor.Tree)
        {
          VLinkable lnk = (currentSelection == null || currentSelection.Length < 1) ? null : currentSelection[0] as VLinkable;
          
          if (lnk != null)
          {
            treeEdit.EditName(lnk);
            return;
          }

          VLink applink = (currentSelectedLinks == null || currentSelectedLinks.Length < 1) ? null : currentSelectedLinks[0];
          if (applink != null)
          {
            treeEdit.EditName(applink);
            return;
          }
        }
        else if (editor == Editor.Content)
        {
          if (currentSelection == null || currentSelection.Length < 1)
          {
            return;
          }
          contentEdit.EditName(currentSelection[0]);
        }
      }
      else if (sender == cmdEditAnnotation)
      {
        // The annotation target falls back in order: the first selected component, then the target
        // of the first selected link, then the root of the tree editor's container.
        IVComponent component = (currentSelection == null || currentSelection.Length < 1) ? null : currentSelection[0];
        
        if (component == null)
        {
          component = (currentSelectedLinks == null || currentSelectedLinks.Length < 1) ? null : currentSelectedLinks[0].Target;

          if (component == null && treeEdit.Container != null)
          {
            component = treeEdit.Container.Root;
          }
        }

        if (component != null)
        {
          if (editor == Editor.Tree)
          {
            // Editing an annotation switches annotations on everywhere, so the text being created
            // is visible.
            if (!sceneDT.ShowAnnotations)
            {
              sceneDT.ShowAnnotations = true;
              treeEdit.ShowAnnotations = true;
              contentEdit.ShowAnnotations = true;
            }

            // The tree editor (HE fields) and the content editor (CE fields) keep separate
            // annotation boxes and texts. A component without a box gets a 100x20 box at (15,50)
            // and placeholder text; existing ones are left as they are.
            VComponentDT compDT = VComponentDT.Get(component);
            if (compDT.AnnotationBoxHE == Rectangle.Empty)
            {
              compDT.AnnotationBoxHE = new Rectangle(new Point(15, 50), new Size(100, 20));
            }

            if (compDT.AnnotationHE == null)
            {
              compDT.AnnotationHE = "Type here...";
            }
            treeEdit.Invalidate();
          }
          else if (editor == Editor.Content)
          {
            if (!sceneDT.ShowAnnotations)
            {
              sceneDT.ShowAnnotations = true;
              treeEdit.ShowAnnotations = true;
              contentEdit.ShowAnnotations = true;
            }

            VComponentDT compDT = VComponentDT.Get(component);
            if (compDT.AnnotationBoxCE == Rectangle.Empty)
            {
              compDT.AnnotationBoxCE = new Rectangle(new Point(15, 50), new Size(100, 20));
            }

            if (compDT.AnnotationCE == null)
            {
              compDT.AnnotationCE = "Type here...";
            }
            contentEdit.Invalidate();
          }
        }
      }
      else if (sender == cmdSetRenderPoint)
      {
        // A render point exists only when the current container's Site is a VModule. If one is
        // already set, it is cleared. Otherwise the first selected component, or else the first
        // link's target, becomes the render point, but only if it is a VLinkable.
        VModule module = currentContainer == null ? null : currentContainer.Site as VModule;

        if (module != null)
        {          
          // Reset Render Link
          if (module.RenderPoint != null)
          {
            module.RenderPoint = null;
          }
          else
          {
            // Select Node
            IVComponent component = (currentSelection == null || currentSelection.Length < 1) ? null : currentSelection[0];

            // Select Link
            if (component == null)
            {
              component = (currentSelectedLinks == null || currentSelectedLinks.Length < 1) ? null : currentSelectedLinks[0].Target;
            }

            if (component is VLinkable)
            {
              module.RenderPoint = (VLinkable)component;
              treeEdit.Invalidate();
            }
          }
        }
        // Menu state and both views are refreshed even when nothing changed, for example when the
        // container is not a module.
        UpdateComponentMenu();
        contentEdit.Invalidate();
        treeEdit.Invalidate();
      }
      else if (sender == cmdMerge)
      {
        // Get current link
        if (treeEdit.Selection.DirectLinksCount != 1)
        {
          return;
        }
        VLink lnk = treeEdit.Selection.DirectLinks[0];
        ILinkList ll = lnk.LinkList;
        int index = lnk.Index;

        // The selection is copied raw first. If the copy yields null, the command stops before
        // anything is deleted.
        byte[] data = treeEdit.CopyRaw();
        if (data == null)
        {
          return;
        }
        treeEdit.Delete();

        try
        {
          // create new link
          VLinkableContainer con = new VLinkableContainer(ll.Owner.Site, lnk.Target.Name);
          ll.Owner.Parent.Components.Add(con);
          ll.LinkTo(con, index);

          // Add Stuff below that link
          treeEdit.PasteRaw(data, ((VSingleLinkable) con.Root).Out, -1);
        }
        catch
        {
          throw;
        }
      }
      else if (sender == cmdIconExpose)
      {
        IVComponent component = (currentSelection == null || currentSelection.Length < 1) ? null : currentSelection[0];
        if (component == null)
        {
          component = (currentSelectedLinks == null || currentSelectedLinks.Length < 1) ? null : currentSelectedLinks[0].Target;
        }
        
        if (component == null)
        {
          return;
        }

        // The parent holds one IconExposer. Choosing the current exposer again clears it; choosing
        // any other component makes that component the exposer.
        if (component.Parent.IconExposer == component)
        {
          component.Parent.IconExposer = null;
        }
        else
        {
          component.Parent.IconExposer = component;
        }
        UpdateComponentMenu();

        contentEdit.Invalidate();
        treeEdit.Invalidate();
      }
      else if (sender == cmdIconOpen)
      {
        IVComponent component = (currentSelection == null || currentSelection.Length < 1) ? null : currentSelection[0];
        if (component == null)
        {
          component = (currentSelectedLinks == null || currentSelectedLinks.Length < 1) ? null : currentSelectedLinks[0].Target;
        }
        
        if (component == null)
        {
          return;
        }

        try
        {
          // Create Image Dialog
          string file = UseFileDialogs.SelectImage();

          if (file != null)
          {
            Atalasoft.Imaging.AtalaImage bmp = FolderEdit.LoadIcon(file, 32);
            if (bmp != null)
            {
              VComponentDT compDT = VComponentDT.Get(component);
              compDT.Icon = new IconDT(bmp.ToBitmap());
              
              treeEdit.Invalidate();
              contentEdit.Invalidate();
            }
          }

        }
        catch (Exception ex)
        {
          VLog.Error("Scene", "Error changing Icon", ex, VPopup.Always);
        }
      }
      else if (sender == cmdIconFromClipboard)
      {
        IVComponent component = (currentSelection == null || currentSelection.Length < 1) ? null : currentSelection[0];
        if (component == null)
        {
          component = (currentSelectedLinks == null || currentSelectedLinks.Length < 1) ? null : currentSelectedLinks[0].Target;
        }

        if (component == null)
        {
          return;
        }
        // From clipboard
        Bitmap bmp = Zalrafen.Kernel.Tools.Icons.FromClipboad(Handle, false);
        if (bmp == null)
        {
          return;
        }

        VComponentDT compDT = VComponentDT.Get(component);
        compDT.Icon = new IconDT(bmp);
        
        treeEdit.Invalidate();
        contentEdit.Invalidate();
      }
      else if (sender == cmdIconReset)
      {
        IVComponent component = (currentSelection == null || currentSelection.Length < 1) ? null : currentSelection[0];
        if (component == null)
        {
          component = (currentSelectedLinks == null || currentSelectedLinks.Length < 1) ? null : currentSelectedLinks[0].Target;
        }
        
        if (component == null)
        {
          return;
        }

        VComponentDT compDT = VComponentDT.Get(component);
        // Setting the icon to null removes the custom icon from the component's design data.
        compDT.Icon = null;
        
        treeEdit.Invalidate();
        contentEdit.Invalidate();
      }
      else if (sender == cmdEditKeywords)
      {
        ILinkList ll = null;
        // When the command comes from the context menu (SenderEventArgs from ctxEditKeywords), it
        // edits the link list under the mouse in the tree editor. Otherwise it uses the first link
        // list of a single selected linkable.
        if (e is SenderEventArgs && ((SenderEventArgs) e).Sender == this.ctxEditKeywords)
        {
          ll = treeEdit.MouseOverLinkList;
        }
        else if (currentSelection != null && currentSelection.Length == 1 && currentSelection[0] is VLinkable && ((VLinkable) currentSelection[0]).LinkLists.Count > 0)
        {          
          ll = ((VLinkable) currentSelection[0]).LinkLists[0];
        }
        if (ll == null)
        {
          return;
        }

        // Create Collections
        StringCollection sc = new StringCollection();

        // my current ones
        string[] k = ll.KeyWords;
        if (k != null)
        {
          sc.AddRange(k);
        }

        // Repository collections
        Zalrafen.Repository.Repository[] reps = VDesigner.RepositoryManager.GetOpenRepositories();
        string[] reps_names = new string[reps.Length];
        object[] reps_tags = new object[reps.Length];
        StringCollection[] reps_strings = new StringCollection[reps.Length];

        for (int i = 0; i < reps.Length; i ++)
        {
          reps_names[i] = reps[i].Name;
          reps_tags[i] = reps[i];

          reps_strings[i] = new StringCollection();
          reps_strings[i].AddRange( reps[i].GetAllUsedKeywords() );
        }

        // Show the Editor
        sc = KeywordsForm.ShowDialog(this, sc, reps_names, reps_tags, reps_strings);
        // A null result means the dialog was cancelled and the keywords are kept.
        if (sc == null)
        {
          return;
        }

        // And set
        if (sc.Count > 0)
        {
          k = new string[sc.Count];
          sc.CopyTo(k, 0);

          ll.KeyWords = k;
        }
        else
        {
          ll.KeyWords = null;
        }
      }
      else if (sender == cmdExternalized)
      {
        try
        {
          ((IExternalizable)currentSelection[0]).Externalized = !((IExternalizable)currentSelection[0]).Externalized;
        
          treeEdit.Invalidate();
          contentEdit.Invalidate();

          if (currentContainer != null && currentContainer.Site is VModule)
          {
            ((VModule) currentContainer.Site).OnExternalsModified();
          }
        }
        catch (Exception ex)
        {
          VLog.Error("Externlize", "externalisation failed", ex, VPopup.Always);
        }
      }
      else if (sender == cmdSealed)
      {
        IVContainer c = (IVContainer) currentSelection[0];

        // Sealing rules: an open container asks first, where Yes seals permanently, No seals
        // temporarily and Cancel does nothing. A temporarily sealed container reopens. A permanent
        // seal cannot be changed here.
        switch (c.Sealed)
        {
          case Sealed.Open:
            {
              DialogResult dr = MessageBox.Show(
                this, "Do you want to seal the Container permanently?\nPermanently sealed containers can't be opened anymore!\nConsider a backup of the container source if sealing permanently!",
                "Seal Container",
                MessageBoxButtons.YesNoCancel,
                MessageBoxIcon.Question,
                MessageBoxDefaultButton.Button2); 

              switch (dr) {
                case DialogResult.Yes:
                  {
                    c.Sealed = Sealed.Permanent;
                  }
                  break;
                case DialogResult.No:
                  {
                    c.Sealed = Sealed.Temporary;
                  }
                  break;
            
                default:
                  {
                    return;
                  }
              }
            
            }
            break;
          case Sealed.Temporary:
          {
            c.Sealed = Sealed.Open;
          }
            break;
          case Sealed.Permanent:
          {
            return;
          }
          default:
          {
            return;
          }
        }

        // Nodes are deleted for either kind of seal, temporary or permanent, but not when the
        // container was reopened.
        if (c.Sealed != Sealed.Open)
        {
          DeleteSealedNodes(c);
        }
        treeEdit.Invalidate();
        contentEdit.Invalidate();
        UpdateComponentMenu();
      }
      else if (sender == cmdCreateFamily)
      {
        // Builds a family from the current selection in the current container's design data, then
        // updates the content editor's source selection.
        VComponentDT.Get(this.currentContainer).Families.CreateFamily(this.currentSelection);

        this.contentEdit.SourceSelection.Update();

        treeEdit.Invalidate();
        contentEdit.Invalidate();
      }
    }
    #endregion

    #region Undo/Redo
    public bool CanUndo
    {
      get
      {
        // Without an undo buffer there is nothing to undo.
        if (undoBuffer == null)
        {
          return false;
        }
        return undoBuffer.UndoAction != null;
      }
    }

    public void Undo()
    {
      // PerformUndo runs only when the buffer holds a pending undo action.
      if (undoBuffer.UndoAction != null)
        this.PerformUndo();
    }

    public bool CanRedo
    {
      get
      {
        // Redo is never offered, and Redo() does nothing.
        return false;
      }
    }

    public void Redo()
    {
    }
    #endregion

    #region Editor

    #region IEditMenuWindow
    /// <summary>
    /// Used to enable/disable parts of the ui
    /// </summary>
    public bool CanCut
    {
      get
      {
        // Each Can* property asks the active editor and reports false when no editor is active,
        // which disables the matching UI.
        if (editMenu == null)
        {
          return false;
        }

        return editMenu.CanCut;
      }
    }

    public bool CanCopy
    {
      get
      {
        if (editMenu == null)
        {
          return false;
        }

        return editMenu.CanCopy;
      }
    }

    public bool CanPaste
    {
      get
      {
        // Asking whether paste is possible also refreshes the component menu.
        UpdateComponentMenu();
        
        if (editMenu == null)
        {
          return false;
        }
        return editMenu.CanPaste;

      }
    }

    public bool CanDelete
    {
      get
      {
        if (editMenu == null)
        {
          return false;
        }
        return editMenu.CanDelete;
      }
    }

    /// <summary>
    /// All these methods can just forward to the right editor
    /// </summary>
    public void Cut()
    {
      // Each call does nothing when no editor is active.
      if (editMenu != null) editMenu.Cut();
    }

    public void Copy()
    {
      if (editMenu != null) editMenu.Copy();
    }

    public void Paste()
    {
      if (editMenu != null) editMenu.Paste();
    }

    public void Delete()
    {
      if (editMenu != null) editMenu.Delete();
    }
    #endregion

    private void miEdit_Click(object sender, System.EventArgs e)
    {
      // Unlinks the selected links in the tree editor, selects a sibling, or pastes container
      // content from the clipboard.
      if (sender == this.miEditUnlink)
      {
        treeEdit.Unlink(currentSelectedLinks);
      }
      else if (sender == this.miEditSelectSibling)
      {
        this.SelectSibling();
      }
      else if (sender == miEditPasteConatinerContent)
      {
        PasteContentFromClipboard(false);
      }
      
    }

    /// <summary>
    /// With justTest true, returns whether the clipboard holds serialized components and something
    /// is selected, links or components. Otherwise, exactly one deserialized component replaces
    /// targets through VLinkManager.Exchange. If it is a linkable, it replaces the target of each
    /// selected link; if not, it replaces each selected component. Returns true once an exchange
    /// was done. Errors are logged with a popup, and false is returned.
    /// </summary>
    private bool PasteContentFromClipboard(bool justTest)
    {
      try
      {
        // Check for Paste from Child to Parent Container
        if (System.Windows.Forms.Clipboard.ContainsData(VAdvancedSelection.ZALRAFENCOMPONENTSBIN))
        {
          // Only do test?
          if (justTest)
          {
            if (currentSelectedLinks != null && currentSelectedLinks.Length > 0)
            {
              return true;
            }
            if (currentSelection != null && currentSelection.Length > 0)
            {
              return true;
            }

            return false;
          }

          IVComponent[] comps = VAdvancedSelection.Deserialize((byte[])System.Windows.Forms.Clipboard.GetData(VAdvancedSelection.ZALRAFENCOMPONENTSBIN));
          
          // Just only do that with exactly one container (the root container we're active on)
          if (comps == null || comps.Length != 1)
          {
            return false;
          }

          // Contains a Linkable?
          bool islinkable = comps[0] is VLinkable;

          // Create Selection
          VAdvancedSelection selection = new VAdvancedSelection(SelectionType.AnyLinkableWithConnection, uint.MaxValue);
          selection.Add(comps[0]);

          if (islinkable && currentSelectedLinks != null && currentSelectedLinks.Length > 0)
          {
            for (int i = 0; i < currentSelectedLinks.Length; i ++)
            {
              VLinkManager.Exchange(selection, currentSelectedLinks[i].Target, false);
            }

            return true;
          }
          else if (!islinkable && currentSelection != null && currentSelection.Length > 0)
          {

            for (int i = 0; i < currentSelection.Length; i ++)
            {
              VLinkManager.Exchange(selection, currentSelection[i], false);
            }

            return true;
          }
          // Reached only when the single component matched neither branch, for example a linkable
          // with no selected links.
          Shared.VDesigner.NotifyEditors(this, EditorServiceType.Refresh, null);
        }
      }
      catch (Exception ex)
      {
        VLog.Error("Scene", "Paste content failed", ex, VPopup.Show);
      }

      return false;
    }

    #endregion

    #region Dockings

    internal void HideFloatings()
    {
      // Closes every floating dock control.
      DockControl[] dockControls = sandDM.GetDockControls(DockSituation.Floating);
      for (int i = 0; i < dockControls.Length; i++)
      {
        DockControl dockControl = dockControls[i];
        
        dockControl.Close();
      }
    }

    internal void ShowFloatings()
    {
      // Dock controls that are not placed anywhere (DockSituation.None) are reopened as floating
      // windows, letting the user choose the screen position. This undoes HideFloatings.
      DockControl[] dockControls = sandDM.GetDockControls(DockSituation.None);
      for (int i = 0; i < dockControls.Length; i++)
      {
        DockControl dockControl = dockControls[i];
        
        dockControl.OpenFloating(WindowOpenMethod.OnScreenSelect);
      }
    }

    #region dock events
    
    private void docked_DockSituationChanged(object sender, EventArgs e)
    {
      DockControl dockedControl = (DockControl) sender;

      // A dock control that becomes a document is given DockingRules built with all three flags
      // true.
      if (dockedControl.DockSituation == DockSituation.Document)
      {
        dockedControl.DockingRules = new DockingRules(true, true, true);
      }
    }

    private void sandDM_DockControlActivated(object sender, TD.SandDock.DockControlEventArgs e)
    {
      // The tree and content dock controls set both editor and prevEditor and route edit commands
      // to their editor. Any other control sets editor to None and editMenu to null, so the edit
      // properties report false. SelectToEditors runs in every case.
      if (e.DockControl == dockedTree)
      {
        this.prevEditor = this.editor = Editor.Tree;
        editMenu = treeEdit;
        SelectToEditors();
      }
      else if (e.DockControl == dockedContent)
      {
        if (editor != Editor.None)
        {
          prevEditor = editor;
        }
        this.prevEditor = this.editor = Editor.Content;
        editMenu = contentEdit;
        SelectToEditors();
      }
      else
      {
        editor = Editor.None;
        editMenu = null;
        SelectToEditors();
      }

      // When a floating dock control is activated and this form sits in a VTabbedDocument, the
      // designer is told about the hosting dock control. This is skipped at design time or when no
      // designer exists.
      if (e.DockControl != null && this.Parent is VTabbedDocument && e.DockControl.DockSituation == DockSituation.Floating)
      {
        if (!this.DesignMode)
        {
          if (Shared.VDesigner.ZalrafenDesigner != null)
          {
            Shared.VDesigner.ZalrafenDesigner.DockControlActivated(this.Parent as DockControl);
          }
        }
      }
    }
    #endregion

    #endregion

    protected override void OnClosed(EventArgs e)
    {
      // Adds nothing beyond the base class's close handling.
      base.OnClosed (e);
    }

    #region AnyCPU
    /// <summary>
    /// The visibility handler is empty.
    /// </summary>
    private void SceneDocument2_VisibleChanged(object sender, System.EventArgs e)
    {
    }
    #endregion

    #region Menu Actions
    internal void ExportExcel()
    {
      // Each menu action calls biFile_Click with the matching file menu item as the sender, so it
      // takes the same path as a user clicking that item.
      this.biFile_Click(miFileExportExcel, EventArgs.Empty);
    }

    internal void ExportXML()
    {
      this.biFile_Click(miFileExportXmlSchema, EventArgs.Empty);
    }

    internal void ImportData()
    {
      this.biFile_Click(miFileImportSceneData, EventArgs.Empty);
    }
    #endregion
  }
}
