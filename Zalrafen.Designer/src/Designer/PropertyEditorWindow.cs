/*
 * Shows the properties of the current selection in one or two PropertyEditor controls. It also
 * offers a toolbar that picks the layout mode, a status strip of custom verb buttons for the
 * selected objects, and context menus for a single member. SetSelectedObjects hands the same
 * selection to both editors and then rebuilds the verb strip. Context requests from either editor
 * go to propEdit_OnShowContext. That method sets up the menu items and stores the editor, sender
 * and member in ctxMember.Tag, and every later click handler reads that three-element array back.
 * Closing either menu removes the items added for matches and bindings. Label and edit widths are
 * mirrored between the two editors under a flag that stops re-entry.
 */
using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.Drawing;
using System.Drawing.Drawing2D;
using System.Windows.Forms;
using Zalrafen.Kernel.CModel;
using Zalrafen.Kernel.Sys;
using Zalrafen.Kernel;

namespace Zalrafen.Designer
{
  /// <summary>
  /// Implements Shared.IPropertyEditor by taking selection reads from propEdit and sending
  /// selection, width and hot-component writes to both editors.
  /// </summary>
  class PropertyEditorWindow : UserControl, Shared.IPropertyEditor
  {
    /// <summary>
    /// Primary editor, whose selection SelectedObject and SelectedObjects report; it sits directly
    /// in the window in Inputs and Outputs modes and in the first table cell in the dual modes.
    /// </summary>
    private PropertyEditor propEdit;
    private System.Windows.Forms.ToolTip toolTip1;
    private System.Windows.Forms.ToolStrip tools;
    private System.Windows.Forms.ToolStripButton tsMonitor;
    private System.Windows.Forms.ToolStripButton tsInputs;
    private System.Windows.Forms.ToolStripButton tsOutputs;
    private System.Windows.Forms.ToolStripButton tsCustomModel;
    private System.Windows.Forms.StatusStrip stCustomVerbs;
    private System.Windows.Forms.ToolStripButton tsInputsAndOutputsH;
    private System.Windows.Forms.TableLayoutPanel tableLayoutPanel;
    /// <summary>
    /// Second editor, built with FixedOutputEditor set to true; it is only visible inside
    /// tableLayoutPanel in the dual modes, but it receives every selection, width and hot-component
    /// change anyway.
    /// </summary>
    private PropertyEditor propEditOut;
    private System.Windows.Forms.ToolStripButton tsInputsAndOutputsV;
    /// <summary>
    /// Full member context menu; its Tag holds the object[] { editor, sender, member } written by
    /// propEdit_OnShowContext, which all click handlers need, including those fired from
    /// ctxExposeAlone.
    /// </summary>
    private System.Windows.Forms.ContextMenuStrip ctxMember;
    private System.Windows.Forms.ToolStripMenuItem ctxExpose;
    private System.Windows.Forms.ToolStripMenuItem ctxExposeEdit;
    private System.Windows.Forms.ToolStripSeparator ctxExposeSep;
    private System.Windows.Forms.ToolStripMenuItem ctxExternalize;
    private System.Windows.Forms.ToolStripSeparator ctxSep1;
    private System.Windows.Forms.ToolStripMenuItem ctxFavored;
    private System.Windows.Forms.ToolStripMenuItem ctxExternalizeEdit;
    private System.Windows.Forms.ToolStripLabel ctxExposeLabel;
    private System.Windows.Forms.ToolStripMenuItem ctxNavigateToOrigin;
    private System.Windows.Forms.ToolStripMenuItem ctxNavigateToRootOrigin;
    private System.Windows.Forms.ToolStripMenuItem ctxNavigateToSource;
    private System.Windows.Forms.ToolStripMenuItem ctxInterfaceIncEdit2;
    private System.Windows.Forms.ToolStripMenuItem ctxNavigateToNode;
    /// <summary>
    /// Reduced menu shown for the "expose_to_interface" command; it repeats the expose edit item
    /// and the interface match items of ctxExpose.
    /// </summary>
    private System.Windows.Forms.ContextMenuStrip ctxExposeAlone;
    private System.Windows.Forms.ToolStripMenuItem ctxExposeAloneEdit;
    private System.Windows.Forms.ToolStripSeparator ctxExposeAloneSep;
    private System.Windows.Forms.ToolStripLabel ctxExposeAloneLabel;
    private System.ComponentModel.IContainer components;

    public PropertyEditorWindow()
    {
      InitializeComponent();
      
      // Right after InitializeComponent no mode button is checked, so the Outputs getter reports
      // PEMode.Outputs; setting Inputs therefore differs, and the setter runs its full layout
      // branch, docking propEdit and hiding the table.
      Outputs = PEMode.Inputs;

      propEdit.BackColor = ZalrafenStyle.ToolWindowBackground;
      propEditOut.BackColor = ZalrafenStyle.ToolWindowBackground;

      // When the license edition equals IK, value monitoring starts switched on, and GetMonitor
      // reports it as checked.
      if (License.LicInfo.Edition == License.LicEdition.IK)
        tsMonitor.Checked = true;
      // Only propEdit's selection change is relayed; both editors share one context handler, which
      // tells them apart through its propertyEditor argument.
      propEdit.SelectedObjectsChanged  += new EventHandler(propEdit_SelectedObjectsChanged);
      propEdit.OnShowContext += new ShowContextHandler(propEdit_OnShowContext);
      propEditOut.OnShowContext += new ShowContextHandler(propEdit_OnShowContext);

    }

    /// <summary>
    /// Needs exactly one member. A null command shows ctxMember. "expose_to_interface" shows
    /// ctxExposeAlone only when some match is unconnected. "o", "r", "s" and "p" run the matching
    /// navigation if that item is enabled and return true either way. Any other command returns
    /// false after the items have been set up.
    /// </summary>
    bool propEdit_OnShowContext(PropertyEditor propertyEditor, IContextSender sender, IMember[] members, string invokeMenuCommand)
    {
      if (propertyEditor == null || members == null || members.Length != 1)
        return false;

      // In expose mode the favored and externalize items stay hidden and the interface edit item
      // is not reconfigured.
      var expandAndCancel = invokeMenuCommand == "expose_to_interface";
      var showMenu        = false;

      IMember member = members[0];
      // Stored before anything is shown, because the shortcut commands below call
      // ctxNavigate_Click directly, and it reads the member back from this Tag.
      ctxMember.Tag = new object[] { propertyEditor, sender, member };

      // An owner without a parent marks a scene-root member; favored, externalize and expose are
      // never offered for it.
      bool _rootIsScene = member.Owner.Parent == null;
      VSite _at = propertyEditor.SelectedSite;
      VSite _for = member.Owner == null ? null : member.Owner.Site;

      // A potential of None hides both externalize and expose.
      VInterfaceMemberType interfacePopotential = member.GetPotentialInterfaceMemberType(null);
                   
      //  offer favored-option
      ctxFavored.Checked = member.Favored;
      ctxFavored.Visible = false;
      if (!expandAndCancel && propertyEditor.FavoredOnly == false && !_rootIsScene)
      {
        ctxFavored.Visible = true;
        showMenu = true;
      }

      //  offer externalize
      ctxExternalize.Visible = false;
      if (!expandAndCancel && member.IsExposed == false && !_rootIsScene && interfacePopotential != VInterfaceMemberType.None)
      {
        ctxExternalize.Visible = true;
        showMenu = true;
      }

      
      //  offer exposure
      var _exposeForClone = false;
      ctxExpose.Visible = false;
      if (member.IsExternal == false && !_rootIsScene && interfacePopotential != VInterfaceMemberType.None)
      {
        ctxExpose.Visible = true;
        showMenu = true;
      }

      // The expose edit items in both menus are kept identical; the text is "Edit ..." once the
      // member is exposed and "Expose ..." before, and both are hidden for exposed interface
      // members.
      ctxExposeEdit.Checked = member.IsExposed;
      ctxExposeEdit.Enabled = !member.IsExposedInterface;
      ctxExposeEdit.Visible = !member.IsExposedInterface;
      ctxExposeEdit.Text    = member.IsExposed ? "Edit ..." : "Expose ...";
      ctxExposeAloneEdit.Checked = member.IsExposed;
      ctxExposeAloneEdit.Enabled = !member.IsExposedInterface;
      ctxExposeAloneEdit.Visible = !member.IsExposedInterface;
      ctxExposeAloneEdit.Text    = member.IsExposed ? "Edit ..." : "Expose ...";

      ctxExposeSep.Visible = false;
      ctxExposeLabel.Visible = false;

      // Removes match items left from an earlier opening before new ones are added, so they cannot
      // pile up.
      ClearMatches();
      IVComponent parent = member.Owner.Parent;
      if (parent != null)
      {
        // Each match gets two separate menu items, one per menu, because a WinForms ToolStripItem
        // can belong to only one collection; both share the same InterfaceMatch in Tag.
        InterfaceMatch[] matches = InterfaceMatch.FindPossibleMatch(parent, member, null);
        foreach (InterfaceMatch match in matches)
        {
          ctxExposeSep.Visible = !member.IsExposedInterface;
          ctxExposeLabel.Visible = true;
          ctxExposeAloneSep.Visible = !member.IsExposedInterface;
          ctxExposeAloneLabel.Visible = true;

          // Owners whose parent is a VModuleMainContainer get the port interface wording on both
          // labels.
          if (member.Owner.Parent as VModuleMainContainer != null)
            ctxExposeAloneLabel.Text = ctxExposeLabel.Text = "Expose to Port Interface ...";
          else 
            ctxExposeAloneLabel.Text = ctxExposeLabel.Text = "Expose to Interface ...";

          ToolStripMenuItem item = new ToolStripMenuItem(match.AtMember.Name);
          item.Tag = match;
          item.Checked = match.AlreadyConnected;
          item.Click += new EventHandler(ctxConnectTo_Click);
          ctxExpose.DropDownItems.Add(item);
          
          item = new ToolStripMenuItem(match.AtMember.Name);
          item.Tag = match;
          item.Checked = match.AlreadyConnected;
          item.Click += new EventHandler(ctxConnectTo_Click);
          ctxExposeAlone.Items.Add(item);

          // For example, with two matches of which one is unconnected this becomes true, so expose
          // mode shows ctxExposeAlone; if both are already connected, expose mode returns false
          // and shows nothing.
          if (!match.AlreadyConnected) _exposeForClone = true;
       }
      }

      // Outside expose mode, the interface edit item shows for a scene-root interface member when
      // the editor's site differs from the owner's site, and for other interface members when
      // their status is not None.
      bool interfaceMember = member is IInterfaceMember;
      if (!expandAndCancel)
      {
        if (interfaceMember)
        {
          IInterfaceMember im = (IInterfaceMember)member;
          if (_rootIsScene)
          {
            if (_at != null && _at != _for)
            {
              ctxInterfaceIncEdit2.Visible = true;
              showMenu = true;
            }
            else
            {
              ctxInterfaceIncEdit2.Visible = false;
            }
          }
          else
          {
            // include menu-points
            ctxInterfaceIncEdit2.Visible = false;
            if (im.InterfaceMemberStatus != VInterfaceMemberStatus.None)
            {
              ctxInterfaceIncEdit2.Visible = true;
              showMenu = true;
            }
          }
        }
        else
        {
          showMenu = false;
          ctxInterfaceIncEdit2.Visible = false;
        }
      }

      // The separator above the navigation items follows showMenu, so it disappears when no action
      // item above it was offered.
      ctxSep1.Visible = showMenu;
      // A VMethod gets one sub-item per binding, each tagged with its binding; ctxNavigate_Click
      // later reads that Tag as a VEventBinding.
      ctxNavigateToSource.Enabled = member.IsBound;
      ctxNavigateToSource.DropDownItems.Clear();
      if (member is VMethod)
      {
        var bindings = (member as VMethod).Bindings;
        foreach (var b in bindings)
        {
          ToolStripMenuItem item = new ToolStripMenuItem(b.SourceProxyC.ToString());
          item.Tag = b;
          item.Click += new EventHandler(ctxNavigate_Click);

          ctxNavigateToSource.DropDownItems.Add(item);
        }
      }
      // The source display name appears only when no sub-items were added, because in that case
      // clicking the item itself navigates through member.Binding.
      ctxNavigateToSource.Text = ctxNavigateToSource.Enabled && ctxNavigateToSource.DropDownItems.Count == 0
        ? string.Format("to Source Node ({0})", VToolBox.GetItemDisplayName(member.Binding.SourceProxyC))
        : "to Source Node";

      // ORIGIN
      IVComponent originNode          = null;
      // The origin is the owner of the base member for interface members that have one, or, for
      // incorporated members on an IScenePort, the owner of whatever the port property, method or
      // event is connected to.
      IMember     originNodeParentMem = null;
      if (interfaceMember && member.BaseMember != null)
      {
        originNodeParentMem = member.BaseMember;
        originNode          = originNodeParentMem.Owner;
      }
      else if (member is IInterfaceMember && 
               member.Owner is IScenePort && 
               ((IInterfaceMember)member).InterfaceMemberStatus == VInterfaceMemberStatus.Incorporated)
      {

        // Port Interface member, go into where it's connected to, if any
        if (member is VProperty && 
            ((VProperty)member).PropertyDescriptor is VPortInterfacePropertyDescriptor)
        {
          var pi = ((VProperty)member).PropertyDescriptor as VPortInterfacePropertyDescriptor;
          if (pi != null && pi.Connection != null)
          {
            originNodeParentMem = pi.Connection;
            originNode          = originNodeParentMem.Owner;
          }
        }
        else if (member is VPortInterfaceMethod)
        {
          if (((VPortInterfaceMethod)member).ConnectedTo != null)
          {
            originNodeParentMem = ((VPortInterfaceMethod)member).ConnectedTo;
            originNode          = originNodeParentMem.Owner;
          }
        }
        else if (member is VPortInterfaceEvent)
        {
          if (((VPortInterfaceEvent)member).ConnectedTo != null)
          {
            originNodeParentMem = ((VPortInterfaceEvent)member).ConnectedTo;
            originNode          = originNodeParentMem.Owner;
          }
        }
      }
      // Origins inside sealed container content are dropped, which disables the item.
      if (originNode != null && 
            originNode.IsSealedContainerContent()) 
      {
        originNode = null;
      }
      ctxNavigateToOrigin.Enabled = originNode != null;
      ctxNavigateToOrigin.Text    = originNode == null ? "to Origin" : string.Format("to Origin ({0})", VToolBox.GetItemDisplayName(originNode));
      // A WeakReference keeps the menu from holding the node alive; NavigateToNode checks IsAlive
      // before it uses the target.
      ctxNavigateToOrigin.Tag     = originNode == null ? null : new WeakReference(originNode);
      
      

      // The root origin is the owner of the origin member's RealMember; it is listed only when it
      // exists and differs from the origin.
      IVComponent rootOriginNode = null;
      if (originNodeParentMem != null && originNodeParentMem.RealMember != null)
        rootOriginNode = originNodeParentMem.RealMember.Owner;

      if (rootOriginNode != null && 
            rootOriginNode.IsSealedContainerContent()) 
      {
        rootOriginNode = null;
      }
      ctxNavigateToRootOrigin.Enabled = rootOriginNode != null;
      ctxNavigateToRootOrigin.Text    = rootOriginNode == null ? "to Origin Root" : string.Format("to Origin Root ({0})", VToolBox.GetItemDisplayName(rootOriginNode));
      ctxNavigateToRootOrigin.Tag     = rootOriginNode == null ? null : new WeakReference(rootOriginNode);
      ctxNavigateToRootOrigin.Visible = (rootOriginNode != null) && rootOriginNode != originNode;

      // Navigating to the owner is offered only when the owner is in the same site as propEdit's
      // selection but not among the selected objects; the text then names it as Property, Method
      // or Event.
      if (Array.IndexOf(propEdit.SelectedObjects, member.Owner) < 0 &&
          propEdit.SelectedSite == member.Owner.Site)
      {
        ctxNavigateToNode.Enabled = true;
        ctxNavigateToNode.Text = string.Format("to {0} ({1})", member is VProperty ? "Property" : (member is VMethod ? "Method" : "Event"), VToolBox.GetItemDisplayName(member.Owner));
      }
      else
      {
        ctxNavigateToNode.Enabled = false;
        ctxNavigateToNode.Text = "to Property";
      }

      if (expandAndCancel)
      {
        if (!_exposeForClone)
          return false;

        ctxExposeAlone.Show(Control.MousePosition);
        return true;
      }

      switch (invokeMenuCommand)
      {
        case null:
          ctxMember.Show(Control.MousePosition);
          return true;

        case "o":
          if (ctxNavigateToOrigin.Enabled)
            ctxNavigate_Click(ctxNavigateToOrigin, EventArgs.Empty);
          return true;

        case "r":
          if (ctxNavigateToRootOrigin.Enabled)
            ctxNavigate_Click(ctxNavigateToRootOrigin, EventArgs.Empty);
          return true;

        case "s":
          if (ctxNavigateToSource.Enabled)
            ctxNavigate_Click(ctxNavigateToSource, EventArgs.Empty);
          return true;

        case "p":
          if (ctxNavigateToNode.Enabled)
            ctxNavigate_Click(ctxNavigateToNode, EventArgs.Empty);
          return true;
      }

      return false;
    }

    /// <summary>
    /// Walks backwards so that RemoveAt does not shift items not yet visited, and removes only
    /// items tagged with an InterfaceMatch, which keeps the designer-made edit, separator and label
    /// items.
    /// </summary>
    private void ClearMatches()
    {
      for (int i = ctxExpose.DropDownItems.Count - 1; i >= 0; --i)
      {
        if (ctxExpose.DropDownItems[i].Tag is InterfaceMatch)
          ctxExpose.DropDownItems.RemoveAt(i);
      }

      for (int i = ctxExposeAlone.Items.Count - 1; i >= 0; --i)
      {
        if (ctxExposeAlone.Items[i].Tag is InterfaceMatch)
          ctxExposeAlone.Items.RemoveAt(i);
      }
    }

    /// <summary>
    /// Shared by both context menus, so binding sub-items and match items go away whichever menu
    /// closes.
    /// </summary>
    private void ctxMember_Closed(object sender, ToolStripDropDownClosedEventArgs e)
    {
      ctxNavigateToSource.DropDownItems.Clear();
      ClearMatches();
    }

    /// <summary>
    /// Flips Favored on the stored member, then invalidates the editor that raised the menu so it
    /// repaints.
    /// </summary>
    private void ctxFavored_Click(object sender, EventArgs e)
    {
      try
      {
        object[] p = ctxMember.Tag as object[];
        if (p == null || p.Length != 3)
          return;

        PropertyEditor propertyEditor = p[0] as PropertyEditor;
        IContextSender contextSender = p[1] as IContextSender;
        IMember member = p[2] as IMember;
        if (member != null && contextSender != null)
        {
          member.Favored = !member.Favored;
        }

        propertyEditor.Invalidate();
      }
      catch (Exception ex)
      {
        VLog.Error("Property", "Error setting favored status", ex);
      }
    }

    /// <summary>
    /// Used by the expose edit items of both menus; the action itself is done by the context
    /// sender.
    /// </summary>
    private void ctxExposeEdit_Click(object sender, EventArgs e)
    {
      try
      {
        object[] p = ctxMember.Tag as object[];
        if (p == null || p.Length != 3)
          return;

        IContextSender        contextSender = p[1] as IContextSender;
        IMember               member        = p[2] as IMember;

        if (member != null && contextSender != null)
        {
          contextSender.Expose(true, false);
        }
      }
      catch (Exception ex)
      {
        VLog.Error("Property", "Error exposing member", ex);
      }
    }

    private void ctxExternalize_Click(object sender, EventArgs e)
    {
      try
      {
        object[] p = ctxMember.Tag as object[];
        if (p == null || p.Length != 3)
          return;

        IContextSender contextSender = p[1] as IContextSender;
        IMember member = p[2] as IMember;
        if (member != null && contextSender != null)
        {
          contextSender.Extern(true);
        }
      }
      catch (Exception ex)
      {
        VLog.Error("Property", "Error externalizing member", ex);
      }
    }

    /// <summary>
    /// A checked match is toggled off by disconnecting its interface member; an unchecked one
    /// connects the stored member. Afterwards the editor repaints and the other editors are told to
    /// repaint for that member.
    /// </summary>
    private void ctxConnectTo_Click(object sender, EventArgs e)
    {
      try
      {
        object[] p = ctxMember.Tag as object[];
        if (p == null || p.Length != 3)
          return;

        PropertyEditor propertyEditor              = p[0] as PropertyEditor;
        IContextSender contextSender               = p[1] as IContextSender;
        IMember member                             = p[2] as IMember;
        InterfaceMatch match                       = ((ToolStripMenuItem)sender).Tag as InterfaceMatch;
        if (member != null && contextSender != null && match != null)
        {
          if (match.AlreadyConnected)
          {
            ((IInterfaceMember)match.AtMember).Disconnect();
          }
          else
          {
            // remove old interface-member, if any
            if (match.ForMember.FillingInterface != null)
              match.ForMember.FillingInterface.Disconnect();

            ((IInterfaceMember)match.AtMember).Connect(member, false);
          }

          propertyEditor.Invalidate();
          Shared.VDesigner.NotifyEditors(this, Shared.EditorServiceType.Repaint, member);
        }
      }
      catch (Exception ex)
      {
        VLog.Error("Property", "Error connecting to interface", ex);
      }
    }

    /// <summary>
    /// Hands interface editing to the context sender and then invalidates the editor that raised
    /// the menu.
    /// </summary>
    private void ctxInterfaceIncEdit_Click(object sender, EventArgs e)
    {
      try
      {
        object[] p = ctxMember.Tag as object[];
        if (p == null || p.Length != 3)
          return;

        PropertyEditor               propertyEditor       = p[0] as PropertyEditor;
        IContextSender               contextSender        = p[1] as IContextSender;
        IInterfaceMember member     = p[2] as IInterfaceMember;
        if (contextSender != null && member != null)
        {
          contextSender.EditInterface();
          propertyEditor.Invalidate();
        }
      }
      catch (Exception ex)
      {
        VLog.Error("Interface", "Error include and edit interface member", ex);
      }
    }

    /// <summary>
    /// The origin and root-origin items navigate through their WeakReference Tags and clear them,
    /// so a repeat needs the menu to be set up again. The owner item goes to member.Owner. The
    /// source item uses member.Binding when it has no sub-items, and a binding sub-item uses the
    /// VEventBinding in its Tag.
    /// </summary>
    private void ctxNavigate_Click(object sender, EventArgs e)
    {
      try
      {
        object[] p = ctxMember.Tag as object[];
        if (p == null || p.Length != 3)
          return;
        IMember member = p[2] as IMember;
        if (member == null)
          return;

        if (sender == ctxNavigateToOrigin)
        {
          NavigateToNode((WeakReference)ctxNavigateToOrigin.Tag);
          ctxNavigateToOrigin.Tag = null;
          return;
        }
        else if (sender == ctxNavigateToRootOrigin)
        {
          NavigateToNode((WeakReference)ctxNavigateToRootOrigin.Tag);
          ctxNavigateToRootOrigin.Tag = null;
          return;
        }
        else if (sender == ctxNavigateToNode)
        {
          NavigateToNode(member.Owner);
          return;
        }


        IVComponent node = null;
        if (sender == ctxNavigateToSource && ctxNavigateToSource.DropDownItems.Count == 0)
        {
          if (member.Binding != null)
            node = member.Binding.SourceProxyC;
        }
        else
        {
          ToolStripMenuItem item = sender as ToolStripMenuItem;
          if (item != null)
          {
            VEventBinding b = item.Tag as VEventBinding;
            if (b != null)
              node = b.SourceProxyC;
          }
        }

        if (node != null)
          NavigateToNode(node);

      }
      catch (Exception ex)
      {
        VLog.Error("Property", "Error navigating to node", ex);
      }
    }

    /// <summary>
    /// Does nothing when the reference is null, has been collected, or points to something that is
    /// not an IVComponent.
    /// </summary>
    void NavigateToNode(WeakReference wr)
    {
      if (wr != null && wr.IsAlive && wr.Target is IVComponent)
      {
        NavigateToNode((IVComponent)wr.Target);
      }
    }

    /// <summary>
    /// Works only for nodes whose Site is a VScene: it loads that scene, then selects the node in
    /// its SceneDocument2 if one is returned.
    /// </summary>
    void NavigateToNode(IVComponent node)
    {
      if (node != null)
      {
        VScene scene = node.Site as VScene;
        if (scene != null)
        {
          Global.ProjectManager.LoadScene(scene.SceneHandle);
          SceneDocument2 doc = Shared.VDesigner.ZalrafenDesigner.DocumentManager.GetDocument(scene) as SceneDocument2;
          if (doc != null)
          {
            doc.SetSelection(node);
          }
        }
      }
    }

    /// <summary>
    /// After the member stops being an interface member, assigning SelectedObjects to itself makes
    /// the editor take up the same selection again.
    /// </summary>
    private void ctxInterfaceExclude_Click(object sender, EventArgs e)
    {
      try
      {
        object[] p = ctxMember.Tag as object[];
        if (p == null || p.Length != 3)
          return;

        PropertyEditor propertyEditor           = p[0] as PropertyEditor;
        IContextSender inspector                = p[1] as IContextSender;
        IInterfaceMember member = p[2] as IInterfaceMember;
        if (inspector == null || member == null)
          return;

        member.UnmakeInterface();
        propertyEditor.SelectedObjects = propertyEditor.SelectedObjects;
      }
      catch (Exception ex)
      {
        VLog.Error("Interface", "Error excluding interface member", ex);
      }
    }

    /// <summary>
    /// Relays propEdit's change with this window as the sender.
    /// </summary>
    void propEdit_SelectedObjectsChanged(object sender, EventArgs e)
    {
      if (SelectedObjectsChanged != null)
        SelectedObjectsChanged(this, e);
    }

    #region IPropertyEditor Members

    public event EventHandler SelectedObjectsChanged;
    #endregion


    /// <summary> 
    /// Clean up any resources being used.
    /// </summary>
    protected override void Dispose(bool disposing)
    {
      if (disposing && (components != null))
      {
        components.Dispose();
      }
      base.Dispose(disposing);
    }

    internal void RefreshPropTargets()
    {
      propEdit.RefreshPropTargets();
      propEditOut.RefreshPropTargets();
    }

    #region Get/Set-Members

    /// <summary>
    /// Read from propEdit only; a write goes to both editors so their columns stay aligned.
    /// </summary>
    [DesignerSerializationVisibility(DesignerSerializationVisibility.Hidden)]
    public int LabelWidth
    {
      get
      {
        return propEdit.LabelWidth;
      }
      set
      {
        propEdit.LabelWidth = value;
        propEditOut.LabelWidth = value;
      }
    }
    [DesignerSerializationVisibility(DesignerSerializationVisibility.Hidden)]
    public int EditWidth
    {
      get
      {
        return propEdit.EditWidth;
      }
      set
      {
        propEdit.EditWidth = value;
        propEditOut.EditWidth = value;
      }
    }

    #endregion

    #region Component Designer generated code

    /// <summary> 
    /// Required method for Designer support - do not modify 
    /// the contents of this method with the code editor.
    /// </summary>
    private void InitializeComponent()
    {
      this.components = new System.ComponentModel.Container();
      System.ComponentModel.ComponentResourceManager resources = new System.ComponentModel.ComponentResourceManager(typeof(PropertyEditorWindow));
      this.toolTip1 = new System.Windows.Forms.ToolTip(this.components);
      this.tools = new System.Windows.Forms.ToolStrip();
      this.tsInputs = new System.Windows.Forms.ToolStripButton();
      this.tsOutputs = new System.Windows.Forms.ToolStripButton();
      this.tsMonitor = new System.Windows.Forms.ToolStripButton();
      this.tsInputsAndOutputsH = new System.Windows.Forms.ToolStripButton();
      this.tsInputsAndOutputsV = new System.Windows.Forms.ToolStripButton();
      this.stCustomVerbs = new System.Windows.Forms.StatusStrip();
      this.tsCustomModel = new System.Windows.Forms.ToolStripButton();
      this.tableLayoutPanel = new System.Windows.Forms.TableLayoutPanel();
      this.propEditOut = new Zalrafen.Designer.PropertyEditor();
      this.ctxMember = new System.Windows.Forms.ContextMenuStrip(this.components);
      this.ctxFavored = new System.Windows.Forms.ToolStripMenuItem();
      this.ctxExpose = new System.Windows.Forms.ToolStripMenuItem();
      this.ctxExposeEdit = new System.Windows.Forms.ToolStripMenuItem();
      this.ctxExposeSep = new System.Windows.Forms.ToolStripSeparator();
      this.ctxExposeLabel = new System.Windows.Forms.ToolStripLabel();
      this.ctxExternalize = new System.Windows.Forms.ToolStripMenuItem();
      this.ctxExternalizeEdit = new System.Windows.Forms.ToolStripMenuItem();
      this.ctxInterfaceIncEdit2 = new System.Windows.Forms.ToolStripMenuItem();
      this.ctxSep1 = new System.Windows.Forms.ToolStripSeparator();
      this.ctxNavigateToOrigin = new System.Windows.Forms.ToolStripMenuItem();
      this.ctxNavigateToRootOrigin = new System.Windows.Forms.ToolStripMenuItem();
      this.ctxNavigateToSource = new System.Windows.Forms.ToolStripMenuItem();
      this.ctxNavigateToNode = new System.Windows.Forms.ToolStripMenuItem();
      this.propEdit = new Zalrafen.Designer.PropertyEditor();
      this.ctxExposeAlone = new System.Windows.Forms.ContextMenuStrip(this.components);
      this.ctxExposeAloneEdit = new System.Windows.Forms.ToolStripMenuItem();
      this.ctxExposeAloneSep = new System.Windows.Forms.ToolStripSeparator();
      this.ctxExposeAloneLabel = new System.Windows.Forms.ToolStripLabel();
      this.tools.SuspendLayout();
      this.stCustomVerbs.SuspendLayout();
      this.tableLayoutPanel.SuspendLayout();
      ((System.ComponentModel.ISupportInitialize)(this.propEditOut)).BeginInit();
      this.ctxMember.SuspendLayout();
      ((System.ComponentModel.ISupportInitialize)(this.propEdit)).BeginInit();
      this.ctxExposeAlone.SuspendLayout();
      this.SuspendLayout();
      // 
      // tools
      // 
      this.tools.AllowDrop = true;
      this.tools.AutoSize = false;
      this.tools.GripStyle = System.Windows.Forms.ToolStripGripStyle.Hidden;
      this.tools.Items.AddRange(new System.Windows.Forms.ToolStripItem[] {
            this.tsInputs,
            this.tsOutputs,
            this.tsMonitor,
            this.tsInputsAndOutputsH,
            this.tsInputsAndOutputsV});
      this.tools.Location = new System.Drawing.Point(0, 0);
      this.tools.Name = "tools";
      this.tools.Size = new System.Drawing.Size(237, 25);
      this.tools.TabIndex = 8;
      this.tools.Text = "toolStrip1";
      this.tools.DragOver += new System.Windows.Forms.DragEventHandler(this.tools_DragOver);
      this.tools.ItemClicked += new System.Windows.Forms.ToolStripItemClickedEventHandler(this.tools_ItemClicked);
      // 
      // tsInputs
      // 
      this.tsInputs.Image = global::Zalrafen.Designer.Properties.Resources.PEIn;
      this.tsInputs.ImageTransparentColor = System.Drawing.Color.Magenta;
      this.tsInputs.Name = "tsInputs";
      this.tsInputs.Size = new System.Drawing.Size(60, 22);
      this.tsInputs.Text = "Inputs";
      this.tsInputs.ToolTipText = "Show Input Properties and Methods";
      this.tsInputs.Click += new System.EventHandler(this.tsInputOutput_Click);
      // 
      // tsOutputs
      // 
      this.tsOutputs.Image = global::Zalrafen.Designer.Properties.Resources.PEOut;
      this.tsOutputs.ImageTransparentColor = System.Drawing.Color.Magenta;
      this.tsOutputs.Name = "tsOutputs";
      this.tsOutputs.Size = new System.Drawing.Size(70, 22);
      this.tsOutputs.Text = "Outputs";
      this.tsOutputs.ToolTipText = "Show Output Properties and Events";
      this.tsOutputs.Click += new System.EventHandler(this.tsInputOutput_Click);
      // 
      // tsMonitor
      // 
      this.tsMonitor.Alignment = System.Windows.Forms.ToolStripItemAlignment.Right;
      this.tsMonitor.DisplayStyle = System.Windows.Forms.ToolStripItemDisplayStyle.Image;
      this.tsMonitor.Image = ((System.Drawing.Image)(resources.GetObject("tsMonitor.Image")));
      this.tsMonitor.ImageTransparentColor = System.Drawing.Color.Magenta;
      this.tsMonitor.Name = "tsMonitor";
      this.tsMonitor.Size = new System.Drawing.Size(23, 22);
      this.tsMonitor.Text = "Monitor Values\n(Please note, that monitoring values could interfere the 3D-render" +
    "ing performance)";
      this.tsMonitor.Click += new System.EventHandler(this.tsMonitor_Click);
      // 
      // tsInputsAndOutputsH
      // 
      this.tsInputsAndOutputsH.DisplayStyle = System.Windows.Forms.ToolStripItemDisplayStyle.Image;
      this.tsInputsAndOutputsH.Image = global::Zalrafen.Designer.Properties.Resources.PEDual;
      this.tsInputsAndOutputsH.ImageTransparentColor = System.Drawing.Color.Magenta;
      this.tsInputsAndOutputsH.Name = "tsInputsAndOutputsH";
      this.tsInputsAndOutputsH.Size = new System.Drawing.Size(23, 22);
      this.tsInputsAndOutputsH.Text = "Both";
      this.tsInputsAndOutputsH.ToolTipText = "Show Input and Output Properties horizontally aligned";
      this.tsInputsAndOutputsH.Click += new System.EventHandler(this.tsInputOutput_Click);
      // 
      // tsInputsAndOutputsV
      // 
      this.tsInputsAndOutputsV.DisplayStyle = System.Windows.Forms.ToolStripItemDisplayStyle.Image;
      this.tsInputsAndOutputsV.Image = global::Zalrafen.Designer.Properties.Resources.PEDualV;
      this.tsInputsAndOutputsV.ImageTransparentColor = System.Drawing.Color.Magenta;
      this.tsInputsAndOutputsV.Name = "tsInputsAndOutputsV";
      this.tsInputsAndOutputsV.Size = new System.Drawing.Size(23, 22);
      this.tsInputsAndOutputsV.Text = "Both";
      this.tsInputsAndOutputsV.ToolTipText = "Show Input and Output Properties vertically aligned";
      this.tsInputsAndOutputsV.Click += new System.EventHandler(this.tsInputOutput_Click);
      // 
      // stCustomVerbs
      // 
      this.stCustomVerbs.Items.AddRange(new System.Windows.Forms.ToolStripItem[] {
            this.tsCustomModel});
      this.stCustomVerbs.Location = new System.Drawing.Point(0, 257);
      this.stCustomVerbs.Name = "stCustomVerbs";
      this.stCustomVerbs.RenderMode = System.Windows.Forms.ToolStripRenderMode.ManagerRenderMode;
      this.stCustomVerbs.Size = new System.Drawing.Size(237, 22);
      this.stCustomVerbs.SizingGrip = false;
      this.stCustomVerbs.TabIndex = 9;
      this.stCustomVerbs.Text = "statusStrip1";
      // 
      // tsCustomModel
      // 
      this.tsCustomModel.DisplayStyle = System.Windows.Forms.ToolStripItemDisplayStyle.Image;
      this.tsCustomModel.Image = global::Zalrafen.Designer.Properties.Resources.contract;
      this.tsCustomModel.ImageTransparentColor = System.Drawing.Color.Magenta;
      this.tsCustomModel.Name = "tsCustomModel";
      this.tsCustomModel.Size = new System.Drawing.Size(23, 20);
      this.tsCustomModel.Text = "Edit Custom Model";
      this.tsCustomModel.Click += new System.EventHandler(this.tsCustomModel_Click);
      // 
      // tableLayoutPanel
      // 
      this.tableLayoutPanel.CellBorderStyle = System.Windows.Forms.TableLayoutPanelCellBorderStyle.Single;
      this.tableLayoutPanel.ColumnCount = 2;
      this.tableLayoutPanel.ColumnStyles.Add(new System.Windows.Forms.ColumnStyle(System.Windows.Forms.SizeType.Percent, 50F));
      this.tableLayoutPanel.ColumnStyles.Add(new System.Windows.Forms.ColumnStyle(System.Windows.Forms.SizeType.Percent, 50F));
      this.tableLayoutPanel.Controls.Add(this.propEditOut, 1, 0);
      this.tableLayoutPanel.Location = new System.Drawing.Point(156, 66);
      this.tableLayoutPanel.Name = "tableLayoutPanel";
      this.tableLayoutPanel.RowCount = 1;
      this.tableLayoutPanel.RowStyles.Add(new System.Windows.Forms.RowStyle(System.Windows.Forms.SizeType.Percent, 50F));
      this.tableLayoutPanel.RowStyles.Add(new System.Windows.Forms.RowStyle(System.Windows.Forms.SizeType.Percent, 50F));
      this.tableLayoutPanel.Size = new System.Drawing.Size(68, 137);
      this.tableLayoutPanel.TabIndex = 10;
      // 
      // propEditOut
      // 
      this.propEditOut.AllowDrop = true;
      this.propEditOut.BackColor = System.Drawing.SystemColors.ControlDark;
      this.propEditOut.Dock = System.Windows.Forms.DockStyle.Fill;
      this.propEditOut.FavoredOnly = false;
      this.propEditOut.FixedOutputEditor = true;
      this.propEditOut.Font = new System.Drawing.Font("Microsoft Sans Serif", 8.25F, System.Drawing.FontStyle.Regular, System.Drawing.GraphicsUnit.Point, ((byte)(0)));
      this.propEditOut.ForeColor = System.Drawing.SystemColors.ControlText;
      this.propEditOut.Location = new System.Drawing.Point(34, 1);
      this.propEditOut.Margin = new System.Windows.Forms.Padding(0);
      this.propEditOut.Name = "propEditOut";
      this.propEditOut.ScrollArrow = 10;
      this.propEditOut.ScrollPadding = 10;
      this.propEditOut.ScrollPage = 40;
      this.propEditOut.SelectedObject = null;
      this.propEditOut.SelectedObjects = new object[] {
        null};
      this.propEditOut.Size = new System.Drawing.Size(33, 135);
      this.propEditOut.TabIndex = 11;
      this.propEditOut.ViewTargets = false;
      this.propEditOut.LabelOrEditWidthChanged += new System.EventHandler(this.propEdit_LabelOrEditWidthChanged);
      // 
      // ctxMember
      // 
      this.ctxMember.Items.AddRange(new System.Windows.Forms.ToolStripItem[] {
            this.ctxFavored,
            this.ctxExpose,
            this.ctxExternalize,
            this.ctxInterfaceIncEdit2,
            this.ctxSep1,
            this.ctxNavigateToOrigin,
            this.ctxNavigateToRootOrigin,
            this.ctxNavigateToSource,
            this.ctxNavigateToNode});
      this.ctxMember.Name = "ctxMember";
      this.ctxMember.Size = new System.Drawing.Size(258, 186);
      this.ctxMember.Closed += new System.Windows.Forms.ToolStripDropDownClosedEventHandler(this.ctxMember_Closed);
      // 
      // ctxFavored
      // 
      this.ctxFavored.Name = "ctxFavored";
      this.ctxFavored.Size = new System.Drawing.Size(257, 22);
      this.ctxFavored.Text = "Favored";
      this.ctxFavored.Click += new System.EventHandler(this.ctxFavored_Click);
      // 
      // ctxExpose
      // 
      this.ctxExpose.DropDownItems.AddRange(new System.Windows.Forms.ToolStripItem[] {
            this.ctxExposeEdit,
            this.ctxExposeSep,
            this.ctxExposeLabel});
      this.ctxExpose.Image = global::Zalrafen.Designer.Properties.Resources.ExExp;
      this.ctxExpose.Name = "ctxExpose";
      this.ctxExpose.Size = new System.Drawing.Size(257, 22);
      this.ctxExpose.Text = "Expose";
      // 
      // ctxExposeEdit
      // 
      this.ctxExposeEdit.Name = "ctxExposeEdit";
      this.ctxExposeEdit.Size = new System.Drawing.Size(176, 22);
      this.ctxExposeEdit.Text = "Edit ...";
      this.ctxExposeEdit.Click += new System.EventHandler(this.ctxExposeEdit_Click);
      // 
      // ctxExposeSep
      // 
      this.ctxExposeSep.Name = "ctxExposeSep";
      this.ctxExposeSep.Size = new System.Drawing.Size(173, 6);
      // 
      // ctxExposeLabel
      // 
      this.ctxExposeLabel.Enabled = false;
      this.ctxExposeLabel.Font = new System.Drawing.Font("Segoe UI", 9F, System.Drawing.FontStyle.Italic);
      this.ctxExposeLabel.Name = "ctxExposeLabel";
      this.ctxExposeLabel.Size = new System.Drawing.Size(116, 15);
      this.ctxExposeLabel.Text = "Expose to Interface ...";
      // 
      // ctxExternalize
      // 
      this.ctxExternalize.DropDownItems.AddRange(new System.Windows.Forms.ToolStripItem[] {
            this.ctxExternalizeEdit});
      this.ctxExternalize.Image = global::Zalrafen.Designer.Properties.Resources.ExExt;
      this.ctxExternalize.Name = "ctxExternalize";
      this.ctxExternalize.Size = new System.Drawing.Size(257, 22);
      this.ctxExternalize.Text = "Externalize ...";
      // 
      // ctxExternalizeEdit
      // 
      this.ctxExternalizeEdit.Name = "ctxExternalizeEdit";
      this.ctxExternalizeEdit.Size = new System.Drawing.Size(106, 22);
      this.ctxExternalizeEdit.Text = "Edit ...";
      this.ctxExternalizeEdit.Click += new System.EventHandler(this.ctxExternalize_Click);
      // 
      // ctxInterfaceIncEdit2
      // 
      this.ctxInterfaceIncEdit2.Image = global::Zalrafen.Designer.Properties.Resources.ExTemplateEdit;
      this.ctxInterfaceIncEdit2.Name = "ctxInterfaceIncEdit2";
      this.ctxInterfaceIncEdit2.ShortcutKeyDisplayString = "Dbl-Click";
      this.ctxInterfaceIncEdit2.Size = new System.Drawing.Size(257, 22);
      this.ctxInterfaceIncEdit2.Text = "Edit Interface ...";
      this.ctxInterfaceIncEdit2.Click += new System.EventHandler(this.ctxInterfaceIncEdit_Click);
      // 
      // ctxSep1
      // 
      this.ctxSep1.Name = "ctxSep1";
      this.ctxSep1.Size = new System.Drawing.Size(254, 6);
      // 
      // ctxNavigateToOrigin
      // 
      this.ctxNavigateToOrigin.Image = global::Zalrafen.Designer.Properties.Resources.navOrigin;
      this.ctxNavigateToOrigin.Name = "ctxNavigateToOrigin";
      this.ctxNavigateToOrigin.ShortcutKeyDisplayString = "O";
      this.ctxNavigateToOrigin.Size = new System.Drawing.Size(257, 22);
      this.ctxNavigateToOrigin.Text = "Navigate to Origin";
      this.ctxNavigateToOrigin.ToolTipText = "Navigate to the root node providing this member";
      this.ctxNavigateToOrigin.Click += new System.EventHandler(this.ctxNavigate_Click);
      // 
      // ctxNavigateToRootOrigin
      // 
      this.ctxNavigateToRootOrigin.Image = global::Zalrafen.Designer.Properties.Resources.navOriginRoot;
      this.ctxNavigateToRootOrigin.Name = "ctxNavigateToRootOrigin";
      this.ctxNavigateToRootOrigin.ShortcutKeyDisplayString = "R";
      this.ctxNavigateToRootOrigin.Size = new System.Drawing.Size(257, 22);
      this.ctxNavigateToRootOrigin.Text = "Navigate to Origin Root";
      this.ctxNavigateToRootOrigin.Click += new System.EventHandler(this.ctxNavigate_Click);
      // 
      // ctxNavigateToSource
      // 
      this.ctxNavigateToSource.Image = global::Zalrafen.Designer.Properties.Resources.navSource;
      this.ctxNavigateToSource.Name = "ctxNavigateToSource";
      this.ctxNavigateToSource.ShortcutKeyDisplayString = "S";
      this.ctxNavigateToSource.Size = new System.Drawing.Size(257, 22);
      this.ctxNavigateToSource.Text = "Navigate to bound Source Node";
      this.ctxNavigateToSource.ToolTipText = "Navigate to the node bound to this member";
      this.ctxNavigateToSource.Click += new System.EventHandler(this.ctxNavigate_Click);
      // 
      // ctxNavigateToNode
      // 
      this.ctxNavigateToNode.Name = "ctxNavigateToNode";
      this.ctxNavigateToNode.ShortcutKeyDisplayString = "P";
      this.ctxNavigateToNode.Size = new System.Drawing.Size(257, 22);
      this.ctxNavigateToNode.Text = "Navigate to Property";
      this.ctxNavigateToNode.Click += new System.EventHandler(this.ctxNavigate_Click);
      // 
      // propEdit
      // 
      this.propEdit.AllowDrop = true;
      this.propEdit.BackColor = System.Drawing.SystemColors.ControlDark;
      this.propEdit.FavoredOnly = false;
      this.propEdit.FixedOutputEditor = false;
      this.propEdit.Font = new System.Drawing.Font("Microsoft Sans Serif", 8.25F, System.Drawing.FontStyle.Regular, System.Drawing.GraphicsUnit.Point, ((byte)(0)));
      this.propEdit.ForeColor = System.Drawing.SystemColors.ControlText;
      this.propEdit.Location = new System.Drawing.Point(0, 25);
      this.propEdit.Margin = new System.Windows.Forms.Padding(0);
      this.propEdit.Name = "propEdit";
      this.propEdit.ScrollArrow = 10;
      this.propEdit.ScrollPadding = 10;
      this.propEdit.ScrollPage = 40;
      this.propEdit.SelectedObject = null;
      this.propEdit.SelectedObjects = new object[] {
        null};
      this.propEdit.Size = new System.Drawing.Size(120, 232);
      this.propEdit.TabIndex = 0;
      this.propEdit.LabelOrEditWidthChanged += new System.EventHandler(this.propEdit_LabelOrEditWidthChanged);
      // 
      // ctxExposeAlone
      // 
      this.ctxExposeAlone.Items.AddRange(new System.Windows.Forms.ToolStripItem[] {
            this.ctxExposeAloneEdit,
            this.ctxExposeAloneSep,
            this.ctxExposeAloneLabel});
      this.ctxExposeAlone.Name = "contextMenuStrip1";
      this.ctxExposeAlone.Size = new System.Drawing.Size(177, 72);
      this.ctxExposeAlone.Closed += new System.Windows.Forms.ToolStripDropDownClosedEventHandler(this.ctxMember_Closed);
      // 
      // ctxExposeAloneEdit
      // 
      this.ctxExposeAloneEdit.Name = "ctxExposeAloneEdit";
      this.ctxExposeAloneEdit.Size = new System.Drawing.Size(176, 22);
      this.ctxExposeAloneEdit.Text = "Edit ...";
      this.ctxExposeAloneEdit.Click += new System.EventHandler(this.ctxExposeEdit_Click);
      // 
      // ctxExposeAloneSep
      // 
      this.ctxExposeAloneSep.Name = "ctxExposeAloneSep";
      this.ctxExposeAloneSep.Size = new System.Drawing.Size(173, 6);
      // 
      // ctxExposeAloneLabel
      // 
      this.ctxExposeAloneLabel.Enabled = false;
      this.ctxExposeAloneLabel.Font = new System.Drawing.Font("Segoe UI", 9F, System.Drawing.FontStyle.Italic);
      this.ctxExposeAloneLabel.Name = "ctxExposeAloneLabel";
      this.ctxExposeAloneLabel.Size = new System.Drawing.Size(116, 15);
      this.ctxExposeAloneLabel.Text = "Expose to Interface ...";
      // 
      // PropertyEditorWindow
      // 
      this.Controls.Add(this.tableLayoutPanel);
      this.Controls.Add(this.propEdit);
      this.Controls.Add(this.stCustomVerbs);
      this.Controls.Add(this.tools);
      this.Name = "PropertyEditorWindow";
      this.Size = new System.Drawing.Size(237, 279);
      this.tools.ResumeLayout(false);
      this.tools.PerformLayout();
      this.stCustomVerbs.ResumeLayout(false);
      this.stCustomVerbs.PerformLayout();
      this.tableLayoutPanel.ResumeLayout(false);
      ((System.ComponentModel.ISupportInitialize)(this.propEditOut)).EndInit();
      this.ctxMember.ResumeLayout(false);
      ((System.ComponentModel.ISupportInitialize)(this.propEdit)).EndInit();
      this.ctxExposeAlone.ResumeLayout(false);
      this.ResumeLayout(false);
      this.PerformLayout();

    }

    #endregion
  
    /// <summary>
    /// Drag operations always start from propEdit.
    /// </summary>
    public void StartDragDrop(VMethod[] methods)
    {
      propEdit.StartDragDrop(methods);
    }

    /// <summary>
    /// Reapplies the current selection and favored-only flag, which also rebuilds the verb strip.
    /// </summary>
    public void Reselect()
    {
      SetSelectedObjects(SelectedObjects, propEdit.FavoredOnly);
    }

    /// <summary>
    /// Write-only; passed to whichever editors exist.
    /// </summary>
    public object HotComponent
    {
      set 
      {
        if (this.propEdit != null) this.propEdit.HotComponent = value;
        if (this.propEditOut != null) this.propEditOut.HotComponent = value;
      }
    }

    #region IPropertyEditor Members
    [DesignerSerializationVisibility(DesignerSerializationVisibility.Hidden)]
    [Browsable(false)]
    public object SelectedObject
    {
      get
      {
          return this.propEdit != null ? this.propEdit.SelectedObject : null;
      }
    }
    [DesignerSerializationVisibility(DesignerSerializationVisibility.Hidden)]
    [Browsable(false)]
    public object[] SelectedObjects
    {
      get
      {
          return this.propEdit != null ? this.propEdit.SelectedObjects : null;
      }
    }
      
    /// <summary>
    /// Both editors get the same objects whatever the layout, so switching modes needs no new
    /// selection.
    /// </summary>
    public void SetSelectedObjects(object[] objects, bool onlyFavored)
    {
      if (this.propEdit != null) this.propEdit.SetSelectedObjects(objects, onlyFavored);
      if (this.propEditOut != null) this.propEditOut.SetSelectedObjects(objects, onlyFavored);
      SetupTools(objects);
    }

    /// <summary>
    /// CleanupVerbs removes every item, including tsCustomModel, which is added back only when the
    /// first object is an ICustomModel. Verbs come from CustomVerbsAttribute.Get; with several
    /// objects they appear only if the implementation is an ICustomVerbsMultiSelection. For
    /// example, three objects with a plain ICustomVerbs stop after the model button.
    /// </summary>
    private void SetupTools(object[] objects)
    {
        // Customm Verbs
      stCustomVerbs.ShowItemToolTips = true;
      CleanupVerbs();
      stCustomVerbs.Visible = false;
      tsCustomModel.Enabled = false;

      if (objects == null || objects.Length == 0 || objects[0] == null)
        return;
      if (objects[0] is ICustomModel)
      {
        tsCustomModel.Enabled = true;
        stCustomVerbs.Visible = true;
        stCustomVerbs.Items.Add(tsCustomModel);
      }
      ICustomVerbs verbImpl = CustomVerbsAttribute.Get(objects);

      if (verbImpl == null || !(verbImpl is ICustomVerbsMultiSelection || objects.Length == 1))
        return;

      CustomVerb[] verbs = verbImpl.GetVerbs();
      if (verbs == null)
        return;

      int idx = 0;

      foreach (CustomVerb v in verbs)
      {
        // A separator goes in before the first verb only when the model button is already in the
        // strip.
        if (idx == 0 && stCustomVerbs.Items.Count > 0)
          stCustomVerbs.Items.Add(new ToolStripSeparator());

        ToolStripButton item = new ToolStripButton(v.Verb, v.Image, cv_Click);
        if (v.Tooltip != null)
          item.ToolTipText = v.Tooltip;
        item.Enabled = v.Enabled;
        item.Checked = v.Checked;
        var v0 = v.Visible;
        item.Visible = v0;
        // idx counts every verb, hidden ones too, so it stays equal to the verb's position in the
        // GetVerbs array, which cv_Click passes to InvokeVerb.
        item.Tag = new object[] { idx++, verbImpl, v };
        item.DisplayStyle = v.PEDisplayStyle;
        stCustomVerbs.Items.Add(item);
        // The strip stays hidden unless the model button or at least one visible verb is present.
        if (v0)
          stCustomVerbs.Visible = true;
      }
    }

    /// <summary>
    /// Clears Instance on the implementation behind each verb button before all items are removed.
    /// </summary>
    private void CleanupVerbs()
    {
      foreach (var _i in stCustomVerbs.Items)
      {
        ToolStripButton i = _i as ToolStripButton;
        if (i != null && i.Tag is object[])
        {
          var p = (object[])i.Tag;
          var idx = (int)p[0];
          ICustomVerbs impl = (ICustomVerbs)p[1];
          CustomVerb cv = (CustomVerb)p[2];
          if (impl != null)
            impl.Instance = null;
        }
      }
      stCustomVerbs.Items.Clear();
    }

    /// <summary>
    /// After a verb runs, reads enabled, checked, visible, tooltip and display style again from the
    /// stored CustomVerb objects; the strip is hidden first and shown again if any verb is visible.
    /// </summary>
    private void RefreshVerbs()
    {
      stCustomVerbs.Visible = false;

      foreach (var _i in stCustomVerbs.Items)
      {
        ToolStripButton i = _i as ToolStripButton;
        if (i != null && i.Tag is object[])
        {
          var p = (object[])i.Tag;
          var idx = (int)p[0];
          ICustomVerbs impl = (ICustomVerbs)p[1];
          CustomVerb v = (CustomVerb)p[2];
          if (v.Tooltip != null)
            i.ToolTipText = v.Tooltip;
          i.Enabled = v.Enabled;
          i.Checked = v.Checked;
          var v0 = v.Visible;
          i.Visible = v0;
          i.DisplayStyle = v.PEDisplayStyle;
          if (v0)
            stCustomVerbs.Visible = true;
        }
      }
    }

    /// <summary>
    /// Invokes the verb by its stored index, refreshes the buttons, then asks the other editors to
    /// refresh for the implementation's instance; any exception is logged instead of propagating.
    /// </summary>
    void cv_Click(object sender, EventArgs e)
    {
      try
      {
        ToolStripButton i = sender as ToolStripButton;
        if (i == null)
          return;
        var p = i.Tag as object[];
        if (p == null)
          return;
        var idx = (int)p[0];
        ICustomVerbs impl = p[1] as ICustomVerbs;
        CustomVerb cv = p[2] as CustomVerb;
        impl.InvokeVerb(idx);
        RefreshVerbs();
        Zalrafen.Designer.Shared.VDesigner.NotifyEditors(this, Zalrafen.Designer.Shared.EditorServiceType.Refresh, impl.Instance);
      }
      catch (Exception ex)
      {
        VLog.Error("Node", "Error executing node function", ex);
      }
    }

    #endregion

    /// <summary>
    /// Painting of boolean symbols is always done by propEdit.
    /// </summary>
    internal void PaintBooleanSymbol(Graphics g, bool hot, Rectangle r, bool check)
    {
      propEdit.PaintBooleanSymbol(g, hot, r, check);
    }

    /// <summary>
    /// Assigns each editor's selection to itself so both take up their objects again.
    /// </summary>
    private void biRefresh_Click(object sender, EventArgs e)
    {
      propEdit.SelectedObjects = propEdit.SelectedObjects;
      propEditOut.SelectedObjects = propEditOut.SelectedObjects;
    }

    private void tabs_SelectedPageChanged(object sender, EventArgs e)
    {
        
    }

    protected override void OnResize(EventArgs e)
    {
      base.OnResize(e);
    }


    /// <summary>
    /// Created for each call of ShowCustomModelEditor and disposed and cleared once the modal
    /// dialog returns.
    /// </summary>
    CMEditForm cmEditForm = null;
    
    /// <summary>
    /// Null objects are ignored; after the dialog closes, all editors are notified with a Refresh
    /// and no specific object.
    /// </summary>
    public void ShowCustomModelEditor(ICustomModel cmObject)
    {
      if (cmObject == null)
        return;
      if (cmEditForm == null) cmEditForm = new CMEditForm();
      cmEditForm.ShowDialog(Shared.VDesigner.ZalrafenDesigner.MainForm, cmObject);
      cmEditForm.Dispose();
      cmEditForm = null;
      Shared.VDesigner.NotifyEditors(this, Shared.EditorServiceType.Refresh, null);
    }

    public ToolStrip ToolStrip
    {
      get { return tools; }
    }

    public bool GetMonitor()
    {
      return this.tsMonitor.Checked;
    }

    /// <summary>
    /// Toggles Checked by hand on each click; GetMonitor reads this state.
    /// </summary>
    private void tsMonitor_Click(object sender, EventArgs e)
    {
      this.tsMonitor.Checked = !tsMonitor.Checked;
    }

    /// <summary>
    /// Opens the editor only for a single selected ICustomModel.
    /// </summary>
    private void tsCustomModel_Click(object sender, EventArgs e)
    {
      object[] i = SelectedObjects;
      if (i != null && i.Length == 1 && i[0] is ICustomModel)
        this.ShowCustomModelEditor((ICustomModel)i[0]);
    }

    private void tabs_SelectedIndexChanged(object sender, EventArgs e)
    {

    }

    private void tools_ItemClicked(object sender, ToolStripItemClickedEventArgs e)
    {

    }

    #region Data Model

    /// <summary>
    /// The getter checks H, then V, then Inputs, and reports Outputs when none of them is checked.
    /// </summary>
    [DesignerSerializationVisibility(DesignerSerializationVisibility.Hidden)]
    public PEMode Outputs
    {
      get
      {
        if (this.tsInputsAndOutputsH.Checked) return PEMode.InputsAndOutputsH;
        if (this.tsInputsAndOutputsV.Checked) return PEMode.InputsAndOutputsV;
        if (this.tsInputs.Checked) return PEMode.Inputs;
        return PEMode.Outputs;
      }
      set
      {
        // Returning early on an unchanged mode avoids re-docking, so repeated DragOver events over
        // the same button cost nothing.
        if (value == Outputs) return;
        switch (value)
        {
          // Inputs shows sources and targets, while Outputs below differs only by hiding targets.
          // Both single modes put propEdit straight into the window; adding it there also takes it
          // out of the table if it was inside.
          case PEMode.Inputs :
            this.SuspendLayout();
            propEdit.ViewSources = true;
            propEdit.ViewTargets = true;
            propEdit.Dock = DockStyle.Fill;
            this.Controls.Remove(tableLayoutPanel);
            this.Controls.Add(propEdit);
            // Index 0 puts propEdit first in z-order, and WinForms docks such a control last, so
            // its Fill takes the space left by the toolbar and status strip.
            this.Controls.SetChildIndex(propEdit, 0);
            tableLayoutPanel.Dock = DockStyle.Fill;
            tableLayoutPanel.Visible = false;
            this.tsInputs.Checked = true;
            this.tsOutputs.Checked = false;
            this.tsInputsAndOutputsH.Checked = false;
            this.tsInputsAndOutputsV.Checked = false;
            propEdit.Focus();
            this.ResumeLayout();
            break;

          case PEMode.Outputs:
            this.SuspendLayout();
            propEdit.ViewSources = true;
            propEdit.ViewTargets = false;
            propEdit.Dock = DockStyle.Fill;
            this.Controls.Remove(tableLayoutPanel);
            this.Controls.Add(propEdit);
            this.Controls.SetChildIndex(propEdit, 0);
            tableLayoutPanel.Dock = DockStyle.Fill;
            tableLayoutPanel.Visible = false;
            this.tsInputs.Checked = false;
            this.tsOutputs.Checked = true;
            this.tsInputsAndOutputsH.Checked = false;
            this.tsInputsAndOutputsV.Checked = false;
            propEdit.Focus();
            this.ResumeLayout();
            break;

          // Two columns and one row put the editors side by side; clearing the table first fixes
          // the order so propEdit takes the first cell and propEditOut the second.
          case PEMode.InputsAndOutputsH:
            this.SuspendLayout();
            propEdit.ViewSources = true;
            propEdit.ViewTargets = true;
            propEdit.Dock = DockStyle.Fill;
            this.Controls.Remove(propEdit);
            this.Controls.Add(tableLayoutPanel);
            this.Controls.SetChildIndex(tableLayoutPanel, 0);
            tableLayoutPanel.ColumnCount = 2;
            tableLayoutPanel.RowCount = 1;
            tableLayoutPanel.Controls.Clear();
            tableLayoutPanel.Controls.Add(propEdit);
            tableLayoutPanel.Controls.Add(propEditOut);
            tableLayoutPanel.Dock = DockStyle.Fill;
            tableLayoutPanel.Visible = true;
            this.tsInputs.Checked = false;
            this.tsOutputs.Checked = false;
            this.tsInputsAndOutputsH.Checked = true;
            this.tsInputsAndOutputsV.Checked = false;
            propEdit.Focus();
            this.ResumeLayout();
            break;

          // One column and two rows stack propEdit above propEditOut.
          case PEMode.InputsAndOutputsV:
            this.SuspendLayout();
            propEdit.ViewSources = true;
            propEdit.ViewTargets = true;
            propEdit.Dock = DockStyle.Fill;
            this.Controls.Remove(propEdit);
            this.Controls.Add(tableLayoutPanel);
            this.Controls.SetChildIndex(tableLayoutPanel, 0);
            tableLayoutPanel.ColumnCount = 1;
            tableLayoutPanel.RowCount = 2;
            tableLayoutPanel.Controls.Clear();
            tableLayoutPanel.Controls.Add(propEdit);
            tableLayoutPanel.Controls.Add(propEditOut);
            tableLayoutPanel.Dock = DockStyle.Fill;
            tableLayoutPanel.Visible = true;
            this.tsInputs.Checked = false;
            this.tsOutputs.Checked = false;
            this.tsInputsAndOutputsH.Checked = false;
            this.tsInputsAndOutputsV.Checked = true;
            propEdit.Focus();
            this.ResumeLayout();
            break;
        }
      }
    }

    #endregion

    /// <summary>
    /// Hovering a drag over a mode button switches to that mode, so the view can change while
    /// something is being dragged.
    /// </summary>
    private void tools_DragOver(object sender, DragEventArgs e)
    {
      Point p = tools.PointToClient(new Point(e.X, e.Y));

      var item = tools.GetItemAt(p);
      if (item == tsInputs)
      {
        Outputs = PEMode.Inputs;
      }
      else if (item == tsOutputs)
      {
        Outputs = PEMode.Outputs;
      }
      else if (item == tsInputsAndOutputsH)
      {
        Outputs = PEMode.InputsAndOutputsH;
      }
      else if (item == tsInputsAndOutputsV)
      {
        Outputs = PEMode.InputsAndOutputsV;
      }

    }

    /// <summary>
    /// Maps each mode button to its PEMode; the Outputs setter updates the checked states.
    /// </summary>
    private void tsInputOutput_Click(object sender, EventArgs e)
    {
      if (sender == this.tsInputs)
      {
        Outputs = PEMode.Inputs;
        return;
      }
      if (sender == this.tsOutputs)
      {
        Outputs = PEMode.Outputs;
        return;
      }
      if (sender == this.tsInputsAndOutputsH)
      {
        Outputs = PEMode.InputsAndOutputsH;
        return;
      }
      if (sender == this.tsInputsAndOutputsV)
      {
        Outputs = PEMode.InputsAndOutputsV;
        return;
      }
    }

    /// <summary>
    /// Set while widths are being copied, because writing to the other editor can raise its
    /// LabelOrEditWidthChanged and would otherwise copy the values back in a loop.
    /// </summary>
    bool no_propEdit_LabelOrEditWidthChanged = false;

    /// <summary>
    /// Copies both widths from whichever editor changed to the other one; the finally block clears
    /// the flag even if a setter throws.
    /// </summary>
    private void propEdit_LabelOrEditWidthChanged(object sender, EventArgs e)
    {
      if (no_propEdit_LabelOrEditWidthChanged)
        return;
 
      no_propEdit_LabelOrEditWidthChanged = true;
      try
      {
        if (sender == propEdit)
        {
          this.propEditOut.LabelWidth = this.propEdit.LabelWidth;
          this.propEditOut.EditWidth = this.propEdit.EditWidth;
        }
        else if (sender == propEditOut)
        {
          this.propEdit.LabelWidth = this.propEditOut.LabelWidth;
          this.propEdit.EditWidth = this.propEditOut.EditWidth;
        }
      } 
      finally
      {
        no_propEdit_LabelOrEditWidthChanged = false;
      }
    }
    
  }
}
