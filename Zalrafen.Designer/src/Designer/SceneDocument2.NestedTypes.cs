/*
 * Provides the helper types for the scene document's navigation UI: toolbar buttons for the scene
 * root and for shortcut containers, selection bookmarks, and tree nodes for the shortcut tree and
 * the container tree. Each toolbar button registers in the document's allBarItems map, keyed by
 * container, and in the shortcuts strip. Each button also subscribes to its container's Disposed
 * event. When a container is disposed, its button disposes itself, and the Dispose override
 * unhooks the handlers and undoes that registration. Shortcut tree nodes likewise remove
 * themselves from the document when their container goes away. IMyBarItem lets the document handle
 * root, non-root and bookmark buttons through one interface.
 */
using System;
using System.Drawing;
using System.Windows.Forms;
using System.Resources;
using System.Collections;
using System.ComponentModel;

using Zalrafen.Kernel;
using Zalrafen.Kernel.CModel;
using Zalrafen.Kernel.IO;
using Zalrafen.Kernel.Remoting;

using Zalrafen.Repository;

namespace Zalrafen.Designer
{
  public partial class SceneDocument2 : Form, Shared.IDocument, Shared.IEditMenuWindow
  {
    /// <summary>
    /// Pairs the selected components with the selected links; it keeps references to the arrays it
    /// is given rather than copying them.
    /// </summary>
    private class SavedSelection
    {
      public IVComponent[] currentSelection;
      public VLink[] currentSelectedLinks;

      public SavedSelection(IVComponent[] currentSelection, VLink[] currentSelectedLinks)
      {
        this.currentSelection = currentSelection;
        this.currentSelectedLinks = currentSelectedLinks;
      }
    }

    /// <summary>
    /// Temp marks a shortcut shown only transiently; root and bookmark buttons always report false
    /// and ignore the setter.
    /// </summary>
    private interface IMyBarItem
    {
      IVContainer VContainer { get; }
      bool Temp { get; set; }
      void Dispose();

      bool Checked { get; set; }

      bool RestoreSelection();
    }

    private partial class SelectionBookmark : ToolStripButton, IMyBarItem
    {
      /// <summary>
      /// Unhooks the Disposed handlers on the container, components and links so disposed objects
      /// stop calling into this button, then drops it from the bookmarks strip and saves the
      /// bookmarks again so the stored list loses this entry.
      /// </summary>
      protected override void Dispose(bool disposing)
      {
        if (disposing)
        {
          container.Disposed -= new EventHandler(container_Disposed);
          foreach (IVComponent comp in components)
          {
            comp.Disposed -= new EventHandler(component_Disposed);
          }
          foreach (var link in links)
          {
            link.Disposed -= new EventHandler(link_Disposed);
          }
          sceneDocument.bookmarks.Items.Remove(this);
          sceneDocument.SaveBookmarks();
        }
        base.Dispose(disposing);
      }

      public IVContainer VContainer { get { return container; } }
      public bool Temp { get { return false; } set { } }
      /// <summary>
      /// The explicit interface member simply forwards to ToolStripButton.Checked.
      /// </summary>
      bool IMyBarItem.Checked { get { return this.Checked; } set { this.Checked = value; } }
    }

    private class ShortCutNode : VTreeNode
    {
      private SceneDocument2 document;
      /// <summary>
      /// The parent link is what container_Disposed and RemoveShortcut fall back to when the
      /// deleted node is the selected one.
      /// </summary>
      private ShortCutNode parent;
      private IVContainer container;
      private bool selected;
      private bool temp;

      public IVContainer Container { get { return container; } }

      public ShortCutNode Parent { get { return parent; } set { parent = value; } }

      public bool Selected
      {
        get { return this.selected; }
        set
        {
          this.selected = value;
          // Alpha 32 gives a faint orange wash, the same colour ContainerTreeNode uses to mark the
          // current container.
          BackColor = value ? Color.FromArgb(32, 255, 128, 0) : Color.Empty;
        }
      }

      public bool Temp { get { return temp; } set { temp = value; } }

      public override Color GetForeColor()
      {
        // Temp nodes draw their text at alpha 128, so a base colour of black becomes ARGB (128, 0,
        // 0, 0) and looks dimmed.
        return Color.FromArgb(this.temp ? 128 : 255, base.GetForeColor());
      }

      public ShortCutNode(SceneDocument2 document, ShortCutNode parent, VTreeView treeView, IVContainer container)
        : base(treeView, container.Name)
      {
        this.document = document;
        this.parent = parent;
        this.container = container;

        if (this.container != null)
        {
          // These subscriptions stay live until Detatch runs, and they keep the node's text and
          // its existence in step with the container.
          this.container.Disposed += new EventHandler(container_Disposed);
          this.container.NameChanged += new EventHandler(container_NameChanged);
        }
      }

      /// <summary>
      /// After this call Container returns null and the node no longer follows renames or removal.
      /// </summary>
      public void Detatch()
      {
        if (container != null)
        {
          container.Disposed -= new EventHandler(container_Disposed);
          container.NameChanged -= new EventHandler(container_NameChanged);
        }

        container = null;
      }

      private void container_Disposed(object sender, EventArgs e)
      {
        // Keeps the currently selected node as the new selection while this node is deleted,
        // unless this node is the selected one, in which case selection moves to its parent.
        ShortCutNode newSelection = document.selectedShortCutNode;
        if (this == newSelection) newSelection = newSelection.Parent;
        document.DeleteNode(this, newSelection);
      }

      private void container_NameChanged(object sender, EventArgs e)
      {
        Text = container.Name;
      }

      public override string ToString()
      {
        // Builds a dotted path upward through the parents, with "-" at the top; a node "Room"
        // under a root node "Scene" gives "-.Scene.Room".
        return string.Format("{0}.{1}", (parent == null ? "-" : parent.ToString()), Text);
      }
    }

    private class MyBarItemNonRoot : ToolStripButton, IMyBarItem
    {
      private IVContainer container;
      private bool temp;
      private SceneDocument2 sceneDocument;

      public IVContainer VContainer
      {
        get { return container; }
      }

      public bool Temp
      {
        get
        {
          return temp;
        }
        set
        {
          this.temp = value;
          this.SetName();
        }
      }

      public bool RestoreSelection()
      {
        return false;
      }

      public MyBarItemNonRoot(SceneDocument2 sceneDocument, IVContainer container)
      {
        this.sceneDocument = sceneDocument;
        this.container = container;

        this.container.Disposed += new EventHandler(container_Disposed);
        this.container.NameChanged += new EventHandler(container_NameChanged);

        this.SetName();

        // A later button for the same container overwrites this map entry, which is why the
        // non-root Dispose removes the entry only when it still points to itself.
        this.sceneDocument.allBarItems[this.container] = this;
        this.sceneDocument.shortcuts.Items.Add(this);
        this.Click += new EventHandler(this.MyBarItem_Click);
      }

      protected override void OnMouseDown(MouseEventArgs e)
      {
        if (e.Button == System.Windows.Forms.MouseButtons.Right)
        {
          // The Tag tells the context menu's handlers which shortcut was right-clicked; the menu
          // opens at the screen cursor position.
          this.sceneDocument.ctxShortcuts.Tag = this;
          this.sceneDocument.ctxShortcuts.Show(MousePosition);
        }
        else
        {
          // Only non-right buttons reach the base handler, so a right-click does not also click
          // the button.
          base.OnMouseDown(e);
        }
      }

      public void RemoveShortcut()
      {
        // The call does nothing for a container with no parent, so the scene root cannot lose its
        // shortcut this way.
        if (this.container.Parent != null)
        {
          this.temp = true;

          ShortCutNode n = this.sceneDocument.FindShortCutNode(this.sceneDocument.shortCutTree.Nodes, this.container);
          if (n != null)
          {
            ShortCutNode newSelection = this.sceneDocument.selectedShortCutNode;
            // As in ShortCutNode.container_Disposed, deleting the selected node moves the
            // selection to its parent, and deleting any other node keeps the current selection.
            if (n == newSelection) newSelection = newSelection.Parent;
            this.sceneDocument.DeleteNode(n, newSelection);
          }
          this.sceneDocument.SetPage(this.sceneDocument.currentContainer, false, null);

          // Component.Dispose() goes through the Dispose(bool) override below, which also removes
          // the container from the scene's ShortCutContainers.
          base.Dispose();
        }
      }

      protected override void Dispose(bool disposing)
      {
        if (disposing)
        {
          this.container.Disposed -= new EventHandler(container_Disposed);
          this.container.NameChanged -= new EventHandler(container_NameChanged);
          this.sceneDocument.shortcuts.Items.Remove(this);

          if (this.sceneDocument.allBarItems[this.container] == this) this.sceneDocument.allBarItems.Remove(this.container);

          // The shortcut list is rebuilt without this container; ArrayList.Remove drops only the
          // first matching entry, and a null list is left as it is.
          IVContainer[] current = this.sceneDocument.sceneDT.ShortCutContainers;
          if (current != null)
          {
            ArrayList tmp = new ArrayList(current);
            tmp.Remove(this.container);
            this.sceneDocument.sceneDT.ShortCutContainers = (IVContainer[])tmp.ToArray(typeof(IVContainer));
          }
        }

        base.Dispose(disposing);
      }

      private void container_Disposed(object sender, EventArgs e)
      {
        // Disposing the button when its container is disposed runs the full cleanup in
        // Dispose(bool).
        base.Dispose();
      }

      private void container_NameChanged(object sender, EventArgs e)
      {
        this.SetName();
      }

      private void SetName()
      {
        string name = this.container.Name;
        // An empty or null name leaves the button text blank, but both branches still set the
        // tooltip to the full container path.
        if (name == null || name == "")
        {
          this.Text = "";
          this.ToolTipText = SceneDocument2.GetContainerPathName(this.container);
        }
        else
        {
          this.Text = name;
          this.ToolTipText = SceneDocument2.GetContainerPathName(this.container);
        }
      }

      private void MyBarItem_Click(object sender, EventArgs e)
      {
        // Every bar button forwards to the document's shared click handler with itself as sender,
        // so that handler can find which container was clicked.
        this.sceneDocument.barItem_Click(sender, e);
      }

      bool IMyBarItem.Checked { get { return this.Checked; } set { this.Checked = value; } }
    }

    /// <summary>
    /// The scene-root button has a fixed image and tooltip and does not follow renames; its Dispose
    /// removes the map entry without checking which button the entry holds.
    /// </summary>
    private class MyBarItemRoot : ToolStripButton, IMyBarItem
    {
      private IVContainer container;
      private SceneDocument2 sceneDocument;

      public IVContainer VContainer
      {
        get { return container; }
      }

      public bool Temp
      {
        get
        {
          return false;
        }
        set
        {
        }
      }

      public bool RestoreSelection()
      {
        return false;
      }

      public MyBarItemRoot(SceneDocument2 sceneDocument, IVContainer container)
      {
        this.sceneDocument = sceneDocument;
        this.container = container;

        this.container.Disposed += new EventHandler(container_Disposed);

        this.sceneDocument.allBarItems[this.container] = this;
        this.sceneDocument.shortcuts.Items.Add(this);
        this.Click += new EventHandler(this.MyBarItem_Click);

        this.Temp = false;

        this.ToolTipText = "Click to navigate to the Scene Root";
        this.Image = Zalrafen.Designer.Properties.Resources.Nodes19;
      }

      protected override void Dispose(bool disposing)
      {
        if (disposing)
        {
          this.container.Disposed -= new EventHandler(container_Disposed);
          this.sceneDocument.shortcuts.Items.Remove(this);
          this.sceneDocument.allBarItems.Remove(this.container);
        }

        base.Dispose(disposing);
      }

      private void container_Disposed(object sender, EventArgs e)
      {
        base.Dispose();
      }

      private void MyBarItem_Click(object sender, EventArgs e)
      {
        this.sceneDocument.barItem_Click(sender, e);
      }

      bool IMyBarItem.Checked { get { return this.Checked; } set { this.Checked = value; } }
    }

    private class ContainerTreeNode : VTreeNode
    {
      public IVContainer Container;

      /// <summary>
      /// The node shows the container's name, marked when it is the current container.
      /// </summary>
      public ContainerTreeNode(VTreeView treeView, IVContainer container, IVContainer currentContainer)
        : base(treeView, container.Name)
      {
        this.Container = container;
        SetCurrentContainer(currentContainer);
      }

      protected override void OnCollapsedChanged()
      {
        // Any collapse is undone at once, so container nodes always stay expanded.
        if (Collapsed) Collapsed = false;
        base.OnCollapsedChanged();
      }

      public void SetCurrentContainer(IVContainer currentContainer)
      {
        if (this.Container == currentContainer)
        {
          BackColor = Color.FromArgb(32, 255, 128, 0);
          // The tree's Tag records the node for the current container; it is only overwritten by
          // another match and is not cleared when a node stops being current.
          TreeView.Tag = this;
        }
        else
        {
          BackColor = Color.Empty;
        }
        // The tree is repainted on every call so the highlight change shows at once.
        TreeView.Invalidate();
      }
    }

    private enum Editor
    {
      None, Tree, Content
    }
  }
}
