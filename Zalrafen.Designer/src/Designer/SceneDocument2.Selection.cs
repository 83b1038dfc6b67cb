/*
 * Keeps the hierarchy tree editor (treeEdit) and the content editor (contentEdit) in step on
 * selection and navigation. It also mirrors the result into the property editor, the dynamic hint,
 * the animation editor and the component and edit menus. Tree and content events call SetPage to
 * change the shown container, or call SelectTreeSelection or SelectContentSelection. Those two
 * methods rebuild the shared currentSelection and currentSelectedLinks arrays and then call
 * UpdateComponentMenu. The ignoreSelectionEvents flag is set while one editor's selection is
 * pushed into the other, so the echoed change event does not start a second pass. The editor and
 * prevEditor fields decide which editor's selection is used.
 */
using System;
using System.Drawing;
using System.Collections;
using System.Collections.Generic;
using System.ComponentModel;
using System.Windows.Forms;
using System.Drawing.Drawing2D;
using TD.SandDock;

using Syncfusion.Windows.Forms;
using SandDock = TD.SandDock;

using Zalrafen.License;
using Zalrafen.Kernel.Tools;
using Zalrafen.Kernel.CModel;
using Zalrafen.Kernel.Sys;
using Zalrafen.Kernel;
using Zalrafen.Kernel.IO;

using Zalrafen.Designer.Shared;
using SelectionMode = Zalrafen.Kernel.CModel.SelectionMode;

namespace Zalrafen.Designer
{
	public partial class SceneDocument2 : System.Windows.Forms.Form, Zalrafen.Designer.Shared.IDocument, Zalrafen.Designer.Shared.IEditMenuWindow
	{
		/// <summary>
		/// Moves the view one container up. At the top container, it opens the scene whose
		/// component hosts this scene and selects that component there.
		/// </summary>
		private void treeEdit_WantUp(object sender, System.EventArgs e)
		{
			if (currentContainer != null)
			{
				if (currentContainer.Parent != null)
				{
					SetPage(currentContainer.Parent, false);
				}
				else
				{
					// This case applies when the top container sits in a scene whose handle port
					// is a component, so the scene is nested inside a component of another scene.
					VScene scene = currentContainer.Site as VScene;
					if (scene != null
                        && scene.SceneHandle.Port is VComponent)
                    {
                        VComponent oldsel = scene.SceneHandle.Port as VComponent;
                        // The same variable now holds the scene that contains the port component,
                        // which is the one to open.
                        scene = oldsel.Site as VScene;
						if (scene != null)
						{
							try
							{
								// The scene is loaded before its document is looked up. The
								// selection is applied only if that document is a SceneDocument2.
								Global.ProjectManager.LoadScene(scene.SceneHandle);
								IDocument dox = Global.ProjectManager.DocumentManager.GetDocument(scene.SceneHandle);
								if (dox is SceneDocument2)
								{
									((SceneDocument2)dox).SetSelection(oldsel);
								}
                            }
                            catch (Exception ex)
                            {
                                // Exceptions carrying an "INTERNAL" entry in their Data end the
                                // method without logging. All other exceptions are logged as a
                                // failed scene open.
                                if (ex.Data.Contains("INTERNAL"))
                                    return;

								VLog.Error("Scene", "Couldn't open scene", ex);
							}
						}
					}
				}
			}
		}

		private void treeEdit_PanPositionChanged (object sender, System.EventArgs e)
		{
			if (treeEdit.Container != null)
			{
				// The tree's pan position is stored on the design-time data of the container the
				// tree currently shows. A null container skips this.
				VComponentDT dt = VComponentDT.Get(treeEdit.Container);
				dt.TreePanPosition = treeEdit.PanPosition;
			}
		}

		private void treeEdit_MouseOverChanged(object sender, System.EventArgs e)
		{
			VComponent o = treeEdit.MouseOver;
			// The hovered component becomes the property editor's hot component. When nothing is
			// hovered, the hint falls back to the hierarchy editor's general hint.
			VDesigner.PropertyEditor.HotComponent = o;

			if (o != null)
			{
				VDesigner.DynamicHint.SetHintObject(VComponentDT.Get(o));
			}
			else
			{
				VDesigner.DynamicHint.SetHint("Zalrafen.Designer.HierarchyEditor");
			}
		}

		private void treeEdit_BindingsModified(object sender, System.EventArgs e)
		{
			// Changed bindings make the property editor reselect, so its shown values are reloaded
			// for the current selection.
			VDesigner.PropertyEditor.Reselect();
		}

		private void treeEdit_ContainerChanged(object sender, System.EventArgs e)
		{
			// The tree dock is open only while the tree has a container, and is placed left of the
			// content dock. The IsOpen checks keep it from being opened or closed twice.
			if (treeEdit.Container != null)
			{
				if (!dockedTree.IsOpen)
				{
					dockedTree.OpenBeside(dockedContent, DockSide.Left);
				}
			}
			else
			{
				if (dockedTree.IsOpen)
				{
					dockedTree.Close();
				}
			}
		}

		private void treeEdit_ContextMenuOnHierarchy(object sender, System.EventArgs e)
		{
			// The popup opens at the screen position of the mouse.
			this.sizablePccContainers.ShowPopup(Form.MousePosition);
		}

		private void contentEdit_SelectionChanged(object sender, System.EventArgs e)
		{
			// Skipped while a tree-driven update is writing into the content editor, and while the
			// tree editor is active. This keeps content events from overwriting a tree selection.
			if (ignoreSelectionEvents)
				return;

			if (editor == Editor.Content)
			{
				SelectContentSelection();
			}
		}

		private void contentEdit_MouseOverChanged(object sender, System.EventArgs e)
		{
			IVComponent o = contentEdit.MouseOver;
			VDesigner.PropertyEditor.HotComponent = o;

			if (o != null)
			{
				// Same hover handling as the tree editor, except that the fallback hint belongs to
				// the content editor.
				VDesigner.DynamicHint.SetHintObject(VComponentDT.Get(o));
			}
			else
			{
				VDesigner.DynamicHint.SetHint("Zalrafen.Designer.ContentEditor");
			}
		}

		private void contentEdit_BindingsModified(object sender, System.EventArgs e)
		{
		}

		private void contentEdit_WantDown(object sender, System.EventArgs e)
		{
			SubItemEventArgs se = e as SubItemEventArgs;
			// Only open subcontainers can be entered. Events without SubItemEventArgs, or with
			// sealed subcontainers, are ignored.
			if (se != null && se.SubContainer.Sealed == Kernel.CModel.Sealed.Open)
			{
				SetPage(se.SubContainer, false);
			}
		}

		private void contentEdit_WantUp(object sender, System.EventArgs e)
		{
			// Unlike the tree's WantUp, this stops at the top container and never switches scenes.
			if (currentContainer != null && currentContainer.Parent != null)
			{
				SetPage(currentContainer.Parent, false);
			}
		}

		/// <summary>
		/// With links selected, it selects every link in each distinct link list those links belong
		/// to. For example, two selected links in list A and one in list B select all links of A
		/// and B. Otherwise, a single linkable with no links expands to every unlinked linkable in
		/// the same parent, except the container root.
		/// </summary>
		private void SelectSibling()
		{
			if (currentSelectedLinks != null && currentSelectedLinks.Length > 0)
			{
				ArrayList sellists = new ArrayList();
				for (int i = 0; i < currentSelectedLinks.Length; ++i)
				{
					ILinkList list = currentSelectedLinks[i].LinkList;
					// The Contains check drops repeated lists, so each list's links are added
					// once.
					if (list != null && !sellists.Contains(list))
						sellists.Add(list);
				}

				ArrayList target = new ArrayList();
				for (int i = 0; i < sellists.Count; ++i )
				{
					ILinkList list = (ILinkList)sellists[i];
					foreach (VLink l in list)
					{
						target.Add(l);
					}
				}
				// An empty result leaves the tree selection as it was.
				if (target.Count > 0)
				{
					treeEdit.SetSelection((VLink[])target.ToArray(typeof(VLink)));
				}
			}
			else if (currentSelection != null
				&& currentSelection.Length == 1
				&& currentSelection[0] is VLinkable
				&& ((VLinkable)currentSelection[0]).Links.Count == 0)
			{
				IVContainer cont = currentSelection[0].Parent;
				List<VLinkable> lst = new List<VLinkable>();
				foreach (VComponent ccc in cont.Components)
				{
					if(ccc is VLinkable)
					{
						VLinkable linkable = (VLinkable)ccc;
						// Linkables that already have links are excluded, and so is the container
						// root.
						if(linkable.Links.Count <= 0 && 
							!(linkable is VContainerRoot))
						{
							lst.Add(linkable);
						}
					}
				}
                treeEdit.SetSelection(lst.ToArray());
				
			}
		}

		/// <summary>
		/// The editor is chosen by prevEditor, not editor. Content returns the first selected
		/// component; any other value returns the first selected link. It returns null when that
		/// array is empty. The container output is always the current container.
		/// </summary>
		public object GetCurrentSelection(out IVContainer container)
		{
			container = currentContainer;
			switch (prevEditor)
			{
				case Editor.Content:
					if (currentSelection != null && currentSelection.Length > 0)
						return currentSelection[0];
					break;

				default:
					if (currentSelectedLinks != null && currentSelectedLinks.Length > 0)
						return currentSelectedLinks[0];
					break;
			}
			return null;
		}

		public void SetSelection(object obj)
		{
			SetSelection(obj, false);
		}

		public void SetSelection(object obj, bool forceContentSelection)
		{
			// The module's main container is never selected.
			if (obj is VModuleMainContainer)
				return;

			if (obj is VLink)
			{
                var link = (VLink)obj;
                IVComponent target = link.Target;
				// A link is shown by opening its target's parent page and selecting the link in
				// the tree. This is skipped when the target is sealed container content.
				if (!target.IsSealedContainerContent())
				{
					SetPage(target.Parent, false);
					treeEdit.SetSelection((VLink)obj);
				}
			}
			if (obj is IVComponent)
			{
				if (!((IVComponent)obj).IsSealedContainerContent())
				{
					// Each candidate linkable is put alone into selLink, which is asked whether it
					// covers obj. The first linkable that covers obj decides which page opens and
					// which tree link is selected.
					VAdvancedSelection selLink = new VAdvancedSelection(SelectionType.UseCurrentLinks, uint.MaxValue);

					VAdvancedSelection selComp
						= new VAdvancedSelection(SelectionType.UseMouseOverComponent, uint.MaxValue);
					selComp.Add((IVComponent)obj);

					bool done = false;
					if(!forceContentSelection)
					{
						// A non-linkable object is first tried against the linkables of the
						// component selection, without their children. Linkables, and objects not
						// matched there, are tried against the direct selection.
						if (!(obj is VLinkable))
						{
							foreach (VLinkable linkable in selComp.LinkablesWithoutChildren)
							{
								selLink.Clear();
								selLink.Add(linkable);

								if (selLink.IsSelected(obj as VComponent) != SelectionMode.None)
								{
									SetPage(linkable.Parent, false);
									// A matching linkable with no links still sets the page, but
									// the tree selection is not changed.
									if (linkable.Links.Count > 0)
									{
										treeEdit.SetSelection(linkable.Links[0]);
									}
									done = true;
									break;
								}
                            }
                        }
						if (!done)
						{
							foreach (IVComponent c in selComp.DirectSelection)
							{
								VLinkable linkable = c as VLinkable;
								if (linkable != null)
								{
									selLink.Clear();
									selLink.Add(linkable);

									if (selLink.IsSelected(obj as VComponent) != SelectionMode.None)
									{
										SetPage(linkable.Parent, false);
										if (linkable.Links.Count > 0)
										{
											treeEdit.SetSelection(linkable.Links[0]);
										}
										done = true;
										break;
									}
								}

                            }
                        }
					}
					// With no match, or when content selection is forced, the page is simply the
					// object's own parent.
					if (!done)
					{
						SetPage(((IVComponent)obj).Parent, false);
					}


					// Forcing content selection skips the tree search and makes the content editor
					// active and focused before it selects.
					if (forceContentSelection)
					{
						editor = Editor.Content;
						contentEdit.Focus();
					}
					contentEdit.SetSelection((IVComponent)obj);
					// Setting prevEditor to Content makes GetCurrentSelection read
					// currentSelection afterwards.
					prevEditor = Editor.Content;
				}
			}
		}

		private void SelectToEditors()
		{
			// A disposed form does nothing, because the editors and menus it would update may be
			// gone.
			if (disposed)
				return;

			// Fire the apropriate select
            switch (editor)
            {
                case Editor.Tree:
                    SelectTreeSelection();
                    break;
                case Editor.Content:
                    SelectContentSelection();
                    break;
                default:
                    // With neither editor active, both selections are emptied. The property editor
                    // is cleared only when this document is the active one.
                    currentSelection = new IVComponent[0];
                    currentSelectedLinks = new VLink[0];
                    if (VDesigner.ZalrafenDesigner.ActiveDocument == this)
                        VDesigner.PropertyEditor.SetSelectedObjects(currentSelection, false);

					UpdateComponentMenu();
                    VDesigner.ZalrafenDesigner.UpdateEditMenu(this);

					VDesigner.AnimationEditor.SetHeCeSelection(currentSelection);
                    break;
            }
        }
        private void SelectTreeSelection()
        {
			// The guard is set for the whole update. Content selection changes made here raise
			// contentEdit_SelectionChanged, which must return early.
			if (ignoreSelectionEvents)
				return;
			if (disposed)
                return;

            ignoreSelectionEvents = true;
            try
            {
                VAdvancedSelection s = treeEdit.Selection;
                IVComponent[] comps = s.DirectSelection;
                VLink[] links = s.DirectLinks;

                if (comps.Length > 0)
                {
                    VAdvancedSelection contSel = contentEdit.SourceSelection;
                    // The clear and the adds are batched between BeginUpdate and EndUpdate.
                    contSel.BeginUpdate();
                    contSel.Clear();
                    for (int i = 0; i < comps.Length; ++i)
                        contSel.Add(comps[i]);
                    contSel.EndUpdate();

                    currentSelection = comps;
                    currentSelectedLinks = links;

                    if (VDesigner.ZalrafenDesigner.ActiveDocument == this)
                        VDesigner.PropertyEditor.SetSelectedObjects(currentSelection, VDesigner.Config.TreeEditors.HEFavoredOnly);

                    // If the first component cannot be scrolled into view, pending window messages
                    // are processed and one more try is made. The second result is not checked.
                    if (!contentEdit.BringIntoView(comps[0]))
                    {
                        Application.DoEvents();
                        contentEdit.BringIntoView(currentSelection[0]);
                    }
                }
                else
                {
                    contentEdit.SourceSelection.Clear();
                    // Components are cleared, but a container is still selected, so the property
                    // editor shows that container itself.
                    if (s.Container != null)
                    {
                        // "Only clicked in the lines..."
                        currentSelection = new IVComponent[0];
                        currentSelectedLinks = new VLink[0];
                        if (VDesigner.ZalrafenDesigner.ActiveDocument == this)
                            VDesigner.PropertyEditor.SetSelectedObjects(new object[] { s.Container }, false);
                    }
                    else
                    {
                        // Clicked into empty space...
                        currentSelection = new IVComponent[0];
                        currentSelectedLinks = new VLink[0];
                        if (VDesigner.ZalrafenDesigner.ActiveDocument == this)
                            VDesigner.PropertyEditor.SetSelectedObjects(currentSelection, VDesigner.Config.TreeEditors.HEFavoredOnly);
                    }

                }
				UpdateComponentMenu();
				VDesigner.ZalrafenDesigner.UpdateEditMenu(this);
				// The scene gets the tree's direct components, which is an empty array when
				// nothing is selected.
				scene.SetSelectedComponents(comps);

                VDesigner.AnimationEditor.SetHeCeSelection(currentSelection);
            }
            finally { ignoreSelectionEvents = false; }

            // Runs after the guard is released. The first animation among the content editor's
            // indirect selection becomes current; if there is none, the current animation is kept.
            IVComponent[] ahh = contentEdit.SourceSelection.IndirectSelection;
            foreach (IVComponent c in ahh)
            {
                if (c is Zalrafen.Kernel.Animation.IAnimation)
                {
                    VDesigner.AnimationEditor.CurrentAnimation = c as Zalrafen.Kernel.Animation.IAnimation;
                    return;
                }
			}

		}

        private void SelectContentSelection()
        {
			if (ignoreSelectionEvents)
				return;
			if (disposed)
				return;
			ignoreSelectionEvents = true;
			try
			{
				// Content selection never selects links, so currentSelectedLinks is always empty
				// after this method.
				currentSelection = new IVComponent[0];
				currentSelectedLinks = new VLink[0];
				object[] so = contentEdit.Selection;
				// With the tree closed and nothing selected, the property editor shows the content
				// editor's container instead.
				if ((!dockedTree.IsOpen)
					&& (so == null || so.Length == 0))
				{
					if (VDesigner.ZalrafenDesigner.ActiveDocument == this)
						VDesigner.PropertyEditor.SetSelectedObjects(new object[] {contentEdit.Container}, false);
					currentSelection = new IVComponent[0];
				}
				else
				{
					ArrayList lst = new ArrayList();
					bool foundAnim = false;
					if (so != null)
					{
						// Only IVComponent entries go into currentSelection, while the property
						// editor gets the full array, including other objects. The first
						// IAnimation found becomes the current animation.
						for (int i = 0; i < so.Length; ++i)
						{
							if (so[i] is IVComponent)
							{
								lst.Add(so[i]);
							}
							if (!foundAnim && so[i] is Zalrafen.Kernel.Animation.IAnimation)
							{
								foundAnim = true;
								VDesigner.AnimationEditor.CurrentAnimation = so[i] as Zalrafen.Kernel.Animation.IAnimation;
							}

						}
					}
					currentSelection = (IVComponent[])lst.ToArray(typeof(IVComponent));

					if (VDesigner.ZalrafenDesigner.ActiveDocument == this)
					{
						VDesigner.PropertyEditor.SetSelectedObjects(so, false);
					}
				}
				UpdateComponentMenu();
				VDesigner.ZalrafenDesigner.UpdateEditMenu(this);
				VDesigner.AnimationEditor.SetHeCeSelection(currentSelection);
			}
			finally
			{
				ignoreSelectionEvents = false;;
			}

		}

        private void UpdateComponentMenu()
        {
            if (disposed)
                return;

            // Level down needs exactly one selected container that is open.
            cmdLevelDown.Enabled = (currentSelection != null) && (currentSelection.Length == 1)
                && (currentSelection[0] is IVContainer)
                && (((IVContainer)currentSelection[0]).Sealed == Kernel.CModel.Sealed.Open);

            cmdLevelUp.Enabled = currentContainer != null && currentContainer.Parent != null;

            if (LicInfo.ProfessionalFeatures)
            {
                // Externalizing needs professional features and exactly one externalizable
                // component. Because of the short-circuit, Checked reads Externalized only when
                // that cast is valid.
                cmdExternalized.Enabled = (currentSelection != null) && (currentSelection.Length == 1)
                    && (currentSelection[0] is Kernel.CModel.IExternalizable);

                cmdExternalized.Checked = cmdExternalized.Enabled
                    && ((Kernel.CModel.IExternalizable)currentSelection[0]).Externalized;
            }
            else
            {
                cmdExternalized.Enabled = false;
                cmdExternalized.Checked = false;
            }

            // Seal can be toggled only where the container is not sealed by inherited pins; it
            // shows checked for a user seal (temporary or permanent).
            cmdSealed.Enabled = (currentSelection != null) && (currentSelection.Length == 1)
                && (currentSelection[0] is IVContainer)
                && (((IVContainer)currentSelection[0]).Sealed != Kernel.CModel.Sealed.InheritedVPins);

            // This short-circuit also means the cast runs only when exactly one container is
            // selected.
            cmdSealed.Checked = cmdSealed.Enabled
                && ((IVContainer)currentSelection[0]).Sealed != Kernel.CModel.Sealed.Open;

            miNodeRename.Enabled = ((currentSelection != null) && (currentSelection.Length == 1))
                                    || ((currentSelectedLinks != null) && (currentSelectedLinks.Length == 1));

            // Annotation editing is also enabled in the tree editor when both selections are
            // empty, which is the state left by clicking on lines or empty space.
            cmdEditAnnotation.Enabled = ((currentSelection != null) && (currentSelection.Length == 1))
                                        || ((currentSelectedLinks != null) && (currentSelectedLinks.Length == 1))
                                        || ((this.editor == Editor.Tree)
                                           && (currentSelection != null) && (currentSelection.Length == 0)
                                           && (currentSelectedLinks != null) && (currentSelectedLinks.Length == 0));

            cmdIconExpose.Enabled =
                ((currentSelection != null) && (currentSelection.Length == 1))
                || ((currentSelectedLinks != null) && (currentSelectedLinks.Length == 1));

            // Icon commands need exactly one component or exactly one link. Otherwise they are
            // disabled, and Reset is hidden.
            if (((currentSelection == null) || (currentSelection.Length != 1))
                && ((currentSelectedLinks == null) || (currentSelectedLinks.Length != 1)))
            {
                cmdIconOpen.Enabled = false;
                cmdIconFromClipboard.Enabled = false;
                cmdIconReset.Enabled = false;

                cmdIconOpen.Visible = true;
                cmdIconFromClipboard.Visible = true;
                cmdIconReset.Visible = false;
            }
            else
            {
                IVComponent c = currentSelection == null ? currentSelectedLinks[0].Target : currentSelection[0];
                VComponentDT dt = VComponentDT.Get(c);


                cmdIconOpen.Enabled = true;
                // Paste is offered only when the clipboard holds an image. Reset is offered only
                // when the icon was set by hand.
                cmdIconFromClipboard.Enabled = Icons.IsImageInClipboard(this.Handle);
                cmdIconReset.Enabled = dt.Icon.IsManualIcon;
            }

            cmdMerge.Enabled = (editor == Editor.Tree) && (currentSelectedLinks != null) && (currentSelectedLinks.Length == 1);
            cmdCreateFamily.Enabled = (editor == Editor.Content) && (currentSelection != null) && (currentSelection.Length > 0);
            cmdEditKeywords.Enabled = treeEdit.MouseOverLinkList != null;

            VModule module = currentContainer == null ? null : currentContainer.Site as VModule;
            // Render point works only in the tree editor of a module. It needs an existing render
            // point, or exactly one selected component or link.
            cmdSetRenderPoint.Enabled = (editor == Editor.Tree) && (module != null)
                    && (module.RenderPoint != null
                        || ((currentSelection != null) && (currentSelection.Length == 1))
                        || ((currentSelectedLinks != null) && (currentSelectedLinks.Length == 1)));
            cmdSetRenderPoint.Checked = module != null && (module.RenderPoint != null);

            if (cmdIconExpose.Enabled)
            {
                // The single selected component is used; otherwise the target of the single link.
                // Expose is checked when that component is its parent's icon exposer.
                IVComponent c = (currentSelection == null || currentSelection.Length != 1) ? currentSelectedLinks[0].Target : currentSelection[0];

                cmdIconExpose.Checked = c != null && c.Parent != null && c.Parent.IconExposer == c;
            }
            else
            {
                cmdIconExpose.Checked = false;
            }

			// Paste component
			this.miEditPasteConatinerContent.Enabled = this.PasteContentFromClipboard(true);

            miEditUnlink.Enabled = currentSelectedLinks != null
                                   && (currentSelectedLinks.Length > 0);

			// Blocked / Active
			bool blocked = false;
			bool inactive = false;
			bool collapsed = false;
			bool hasLinks = false;
			bool hasComponents = false;
			bool small = false;
			bool hasNonLinkables = false;

			int count = currentSelection == null ? 0 : currentSelection.Length;

			// Blocked and inactive are set if any selected linkable is blocked or inactive. The
			// loop stops once both are found, since nothing can change after that.
			for (int i = 0; i < count; ++i)
			{
                VLinkable linkable = currentSelection[i] as VLinkable;
				if (linkable != null)
				{
					hasComponents = true;
					if (linkable.Blocked)
						blocked = true;
					if (linkable.Inactive)
						inactive = true;

					if (blocked && inactive)
						break;
				}
            }

            count = currentSelectedLinks == null ? 0 : currentSelectedLinks.Length;
            // Any selected link enables Collapse. Collapse is checked if any link is collapsed,
            // and the loop stops at the first one.
            for (int i = 0; i < count; ++i)
			{
				hasLinks = true;

				VLink link = currentSelectedLinks[i];
				if (link.Collapsed)
				{
					collapsed = true;
					break;
				}
			}

			count = currentSelection == null ? 0 : currentSelection.Length;
			// Any non-linkable enables Small. Small is checked when one of them is shown small in
			// the content editor.
			for (int i = 0; i < count; ++i)
			{
				if (!(currentSelection[i] is VLinkable))
				{
					hasNonLinkables = true;
					VComponentDT dt = VComponentDT.Get(currentSelection[i]);
					if (dt.SmallInCE)
					{
						small = true;
						break;
					}
				}
            }

            cmdBlocked.Enabled = hasComponents;
            cmdInactive.Enabled = hasComponents;
            cmdCollapse.Enabled = hasLinks;
            // Small also needs the small-icon setting for content editors.
            cmdSmall.Enabled = VDesigner.Config.TreeEditors.CESmallIcons && (hasNonLinkables);
            cmdBlocked.Checked = blocked;
            cmdInactive.Checked = inactive;
            cmdCollapse.Checked = collapsed;
            cmdSmall.Checked = small;
        }
    }
}
