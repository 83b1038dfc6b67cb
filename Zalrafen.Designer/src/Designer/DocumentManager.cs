/*
 * Keeps a registry of open editor documents keyed by Uri and manages their lifecycle. Opening a
 * scene creates a SceneDocument2 inside a docked tab, and closing first runs a save prompt, then
 * disposes the form and the tab. A close started from the tab's own button and a close through
 * CloseDocument share one path, and the Closing, Closed and Disposed handlers drop the registry
 * entry and unhook themselves. allResult and multiClose carry a single save answer across a
 * close-all run and are reset when it ends. It also forwards config, culture, timer and navigation
 * calls to each document, drives autosave, and keeps a per-project recent Uri list.
 */
namespace Zalrafen.Designer
{
    using System;
    using System.Collections;
    using System.Diagnostics;
    using System.IO;
    using System.Windows.Forms;
    using TD.SandDock;
    using Zalrafen.Designer.Shared;
    using Zalrafen.Kernel;
    using Zalrafen.Kernel.IO;
    using Zalrafen.Kernel.Sys;
    using Zalrafen.License;
    internal class DocumentManager : IDocumentManager
    {
        // Fields
        private Hashtable editors = new Hashtable();
        private Form mdiParent;
        /// <summary>
        /// Holds ZalrafenUri values with the most recent first, capped at 9 by InsertRecentUri and
        /// persisted per project.
        /// </summary>
        private ArrayList recentUris = new ArrayList();
        /// <summary>
        /// Taken from the MDI parent, and its DockingManager hosts each new tab.
        /// </summary>
        private IZalrafenDesigner zalrafenDesigner;
        /// <summary>
        /// Holds a remembered answer for the rest of a close-all run. None means ask the user, and
        /// Discard or Save means apply that answer without a dialog. DiscardAll or SaveAll sets it.
        /// </summary>
        private SaveQueryResult allResult;
        /// <summary>
        /// True only inside a CloseAllDocuments run. It stops CloseDocument and tabbedDoc_Closing
        /// from resetting allResult between documents, and it is passed to the save dialog.
        /// </summary>
        private bool multiClose;

        // Events
        internal event DocumentEventHandler DocumentDisposing;
        public event EventHandler RecentUrisChanged;

        // Methods
        public DocumentManager()
        {
        }

        public DocumentManager(Form mdiParent)
        {
            this.editors = new Hashtable();
            this.recentUris = new ArrayList();
            this.mdiParent = mdiParent;
            this.zalrafenDesigner = mdiParent as IZalrafenDesigner;
            // Config changes are pushed to every open document through the handler below.
            VDesigner.ConfigChanged += new EventHandler(this.VDesigner_ConfigChanged);
        }

        private void VDesigner_ConfigChanged(object sender, EventArgs e)
        {
            foreach (IDocument doc in this.editors.Values)
            {
                doc.NotifyConfigChanged();
            }
        }

        /// <summary>
        /// Decides whether the document at the Uri may close, saving it first if the user asks.
        /// True means close and false means keep it open.
        /// </summary>
        private bool CanClose(Uri documentUri)
        {
            IDocument doc = (IDocument)this.editors[documentUri];
            // Closes without a prompt for an unknown Uri, a document with no unsaved changes, or
            // an empty document.
            if ((doc == null) || !doc.NeedSave || doc.IsEmpty)
            {
                return true;
            }
            try
            {
                SaveQueryResult answer = SaveQueryResult.None;
                // Only file and zalrafen Uris can be saved in place. Any other scheme, such as
                // unsaved memory Uris, falls through to SaveSceneAs even when the answer is Save.
                bool savableInPlace = documentUri.IsFile || (string.Compare(documentUri.Scheme, "zalrafen", true) == 0);
                // Within a close-all run, after SaveAll or DiscardAll, the remembered answer
                // replaces the dialog.
                if (this.allResult == SaveQueryResult.None)
                {
                    string path;
                    // ZalrafenUri values show their local display path, and other Uris show path
                    // and query.
                    if (documentUri is ZalrafenUri)
                    {
                        path = ((ZalrafenUri)documentUri).DisplayPathLocal;
                    }
                    else
                    {
                        path = documentUri.PathAndQuery;
                    }
                    answer = SaveDocumentQueryForm.Show(path, savableInPlace, this.multiClose, false);
                }
                else
                {
                    answer = this.allResult;
                }
                // Save and SaveAll leave the switch and reach the save below, and SaveAs returns
                // the Save As result directly. Cancel keeps the document open, while None or any
                // other value lets it close.
                switch (answer)
                {
                    case SaveQueryResult.Discard:
                        return true;

                    case SaveQueryResult.DiscardAll:
                        this.allResult = SaveQueryResult.Discard;
                        return true;

                    case SaveQueryResult.Save:
                        break;

                    case SaveQueryResult.SaveAs:
                        return Global.ProjectManager.SaveSceneAs(documentUri);

                    case SaveQueryResult.SaveAll:
                        this.allResult = SaveQueryResult.Save;
                        break;

                    case SaveQueryResult.Cancel:
                        return false;

                    default:
                        return true;
                }
                // The close goes ahead only when the chosen save returns true.
                if (savableInPlace)
                {
                    return Global.ProjectManager.SaveScene(documentUri);
                }
                return Global.ProjectManager.SaveSceneAs(documentUri);
            }
            catch (Exception exception)
            {
                // A thrown save is logged as a dialog and treated like Cancel, so the document
                // stays open.
                VLog.Error("Scene", "Save failed", exception, VPopup.Dialog);
                return false;
            }
        }

        /// <summary>
        /// Runs the same prompt as the Uri overload for scene handles. Scenes with no changes,
        /// invalid scenes, internal scenes and runtime-format scenes close without asking.
        /// </summary>
        private bool CanClose(ISceneHandle sceneHandle)
        {
            if (((!sceneHandle.NeedSave || !sceneHandle.SceneValid) || sceneHandle.IsInternalScene) || sceneHandle.IsRuntimeScene)
            {
                return true;
            }
            try
            {
                SaveQueryResult query = SaveQueryResult.None;
                if (this.allResult == SaveQueryResult.None)
                {
                    // The scene's Identity is shown, and the dialog is told the scene can be saved
                    // in place.
                    query = SaveDocumentQueryForm.Show(sceneHandle.Identity, true, this.multiClose, true);
                }
                else
                {
                    query = this.allResult;
                }
                // Builds the save target in the project data pool from the identity, so Identity
                // "Intro" gives "Intro.vzs".
                Uri uri = ZalrafenUri.FromDataPool(DataPool.Project, sceneHandle.Identity + ".vzs");
                // Only Save and SaveAll reach the save call below. Cancel keeps the scene, and
                // every other answer lets it close.
                switch (query)
                {
                    case SaveQueryResult.Discard:
                        return true;

                    case SaveQueryResult.DiscardAll:
                        this.allResult = SaveQueryResult.Discard;
                        return true;

                    case SaveQueryResult.Save:
                        break;

                    case SaveQueryResult.SaveAs:
                        return true;

                    case SaveQueryResult.SaveAll:
                        this.allResult = SaveQueryResult.Save;
                        break;

                    case SaveQueryResult.Cancel:
                        return false;

                    default:
                        return true;
                }
                return Global.ProjectManager.SaveScene(sceneHandle, uri, false);
            }
            catch (Exception exception)
            {
                VLog.Error("Scene", "Save failed", exception, VPopup.Dialog);
                return false;
            }
        }

        /// <summary>
        /// Closes every open document, then checks each loaded non-internal valid scene, and
        /// returns false at the first refusal.
        /// </summary>
        public bool CloseAllDocuments(bool queryUser)
        {
            this.allResult = SaveQueryResult.None;
            this.multiClose = true;
            try
            {
                // Iterates a snapshot because each close removes an entry from editors through
                // tabbedDoc_Closed.
                IDocument[] arr = new IDocument[this.editors.Count];
                this.editors.Values.CopyTo(arr, 0);
                for (int i = arr.Length - 1; i >= 0; i--)
                {
                    if (!this.CloseDocument(arr[i].DocumentUri, queryUser))
                    {
                        return false;
                    }
                }
                // Scenes are only queried here, not closed. With queryUser false this loop never
                // prompts.
                ISceneHandle[] allScenes = SceneUserBase.GetAllScenes(SceneUserType.Any, true);
                for (int j = 0; j < allScenes.Length; j++)
                {
                    if (!allScenes[j].IsInternalScene && allScenes[j].SceneValid && queryUser && !this.CanClose(allScenes[j]))
                    {
                        return false;
                    }
                }
                return true;
            }
            finally
            {
                // Reset in finally so a later single close starts with no remembered answer, even
                // after an exception.
                this.allResult = SaveQueryResult.None;
                this.multiClose = false;
            }
        }

        /// <summary>
        /// Works like the first pass of CloseAllDocuments but skips butThis and does not check
        /// scenes. A null butThis closes every document.
        /// </summary>
        public bool CloseAllDocuments(bool queryUser, IDocument butThis)
        {
            this.allResult = SaveQueryResult.None;
            this.multiClose = true;
            try
            {
                IDocument[] arr = new IDocument[this.editors.Count];
                this.editors.Values.CopyTo(arr, 0);
                for (int i = arr.Length - 1; i >= 0; i--)
                {
                    if ((butThis == null) || (butThis != arr[i]))
                    {
                        if (!this.CloseDocument(arr[i].DocumentUri, queryUser))
                        {
                            return false;
                        }
                    }
                }
                return true;
            }
            finally
            {
                this.allResult = SaveQueryResult.None;
                this.multiClose = false;
            }
        }

        /// <summary>
        /// Returns true only when the document was found and its form is no longer created
        /// afterwards. It returns false for an unknown Uri, a refused save, or a form not hosted in
        /// a VTabbedDocument.
        /// </summary>
        public bool CloseDocument(Uri documentUri, bool queryUser)
        {
            // Outside a close-all run, each close starts with no remembered answer.
            if (!this.multiClose)
            {
                this.allResult = SaveQueryResult.None;
            }
            IDocument document = this.editors[documentUri] as IDocument;
            if (document != null)
            {
                if (queryUser && !this.CanClose(document.DocumentUri))
                {
                    return false;
                }
                Form form = document as Form;
                VTabbedDocument parent = form.Parent as VTabbedDocument;
                // The order matters. Disposing the form before parent.Close makes the Closing
                // raised by that call see a disposed form and skip a second prompt, and the Closed
                // handler then removes the registry entry.
                if (parent != null)
                {
                    this.OnDocumentDisposing(document);
                    form.Dispose();
                    parent.Close();
                    VDesigner.PropertyEditor.SetSelectedObjects(null, false);
                }
                // A form still created here was not closed, so the call reports failure.
                if (form.Created)
                {
                    return false;
                }
                return true;
            }
            return false;
        }

        /// <summary>
        /// Only a VScene gets an editor: a SceneDocument2 hosted in a new VTabbedDocument. Any
        /// other instance returns null and registers nothing, and null arguments or an already open
        /// Uri throw.
        /// </summary>
        private IDocument CreateEditorByInstance(object documentInstance, Uri documentUri)
        {
            if ((documentInstance == null) || (documentUri == null))
            {
                throw new ArgumentNullException("documentInstance, documentUri", "invalid call ");
            }
            if (this.editors.ContainsKey(documentUri))
            {
                throw new Exception(string.Format("Document {0} already exists !", documentUri));
            }
            if (documentInstance is VScene)
            {
                IDocument d = new SceneDocument2();
                this.editors[documentUri] = d;
                d.DocumentUri = documentUri;
                d.DocumentInstance = documentInstance;

                VTabbedDocument doc = new VTabbedDocument(this.zalrafenDesigner.DockingManager, (Form)d);
                d.TabbedDocument = doc;
                doc.Open();
                // Handlers are attached after Open. Closing routes the tab's close through
                // CloseDocument, Closed drops the registry entry, and Disposed detaches all three.
                doc.Closing += new DockControlClosingEventHandler(this.tabbedDoc_Closing);
                doc.Closed += new EventHandler(this.tabbedDoc_Closed);
                doc.Disposed += new EventHandler(this.tabbedDoc_Disposed);

                // Opening counts as use for the recent list, which ignores unsaved Uris.
                this.InsertRecentUri(documentUri);
                bool professionalFeatures = LicInfo.ProfessionalFeatures;
                return d;
            }
            return null;
        }

        public bool Exists(Uri uri)
        {
            return this.editors.ContainsKey(uri);
        }

        /// <summary>
        /// Searches linearly over a snapshot and matches the scene handle of VScene instances by
        /// reference. Returns null when no editor holds the handle.
        /// </summary>
        public IDocument GetDocument(ISceneHandle sceneHandle)
        {
            foreach (IDocument doc in this.Documents)
            {
                if (((doc != null) && (doc.DocumentInstance is VScene)) && (((VScene)doc.DocumentInstance).SceneHandle == sceneHandle))
                {
                    return doc;
                }
            }
            return null;
        }

        public IDocument GetDocument(Uri documentUri)
        {
            return (this.editors[documentUri] as IDocument);
        }

        /// <summary>
        /// Uses reference equality on object, and the first match wins.
        /// </summary>
        public IDocument GetDocument(object documentInstance)
        {
            foreach (IDocument doc in this.editors.Values)
            {
                if (doc.DocumentInstance == documentInstance)
                {
                    return doc;
                }
            }
            return null;
        }

        /// <summary>
        /// Returns a copy, so callers may close documents while iterating it.
        /// </summary>
        public IDocument[] Documents
        {
            get
            {
                IDocument[] arr = new IDocument[this.editors.Count];
                this.editors.Values.CopyTo(arr, 0);
                return arr;
            }
        }

        public Uri GetMemoryUri(string name)
        {
            return new UriBuilder("unsaved", "memory") { Path = name }.Uri;
        }

        /// <summary>
        /// Returns the scene handle of the VScene open at the Uri and puts its document in
        /// inDocument. Both are null when no scene is open there.
        /// </summary>
        public ISceneHandle GetScene(Uri uri, out IDocument inDocument)
        {
            inDocument = null;
            IDocument document = this.editors[uri] as IDocument;
            if (((document != null) && (document.DocumentInstance is VScene)))
            {
                inDocument = document;
                return ((VScene)document.DocumentInstance).SceneHandle;
            }
            return null;
        }
        /// <summary>
        /// Rekeys an open document and records the new Uri in the recent list, returning false when
        /// nothing is open at oldUri. Hashtable.Add throws if newUri is already a key.
        /// </summary>
        public bool RenameDocument(Uri oldUri, Uri newUri)
        {
            IDocument document = this.editors[oldUri] as IDocument;
            if (document == null)
            {
                return false;
            }
            this.editors.Remove(oldUri);
            this.editors.Add(newUri, document);
            document.DocumentUri = newUri;
            this.InsertRecentUri(newUri);
            return true;
        }

        public void NotifyCultureChanged()
        {
            foreach (IDocument doc in this.editors.Values)
            {
                doc.NotifyCultureChanged();
            }
            bool professionalFeatures = LicInfo.ProfessionalFeatures;
        }

        public void UpdateDocumentTitles()
        {
            foreach (IDocument doc in this.editors.Values)
            {
                doc.UpdateDocumentTitle();
            }
        }

        /// <summary>
        /// Offers the id to each document in turn and stops at the first that handles it.
        /// Guid.Empty is refused without asking any document.
        /// </summary>
        public bool Navigate(Guid id)
        {
            if (id == Guid.Empty)
            {
                return false;
            }
            foreach (IDocument doc in this.editors.Values)
            {
                if (doc.Navigate(id))
                {
                    return true;
                }
            }
            return false;
        }

        /// <summary>
        /// Runs autosave when the configured AutoSave value is above zero, then passes the tick to
        /// every document whether or not autosave ran.
        /// </summary>
        public void OneSecondTimerElapsed()
        {
            if ((VDesigner.Config != null) && (VDesigner.Config.LoadSave.AutoSave > 0))
            {
                foreach (IDocument doc in this.Documents)
                {
                    // Only ZalrafenUri documents outside the unsaved scheme take part, and each
                    // document decides from the AutoSave value whether a save is due now.
                    ZalrafenUri documentUri = doc.DocumentUri as ZalrafenUri;
                    if ((documentUri != null) && (documentUri.Scheme.ToLower() != "unsaved"))
                    {
                        // A failure is logged as a popup for that document and the loop continues
                        // with the others.
                        try
                        {
                            if (doc.QueryAutoSaveNow(VDesigner.Config.LoadSave.AutoSave))
                            {
                                Global.ProjectManager.AutoSaveScene(doc.DocumentUri);
                            }
                        }
                        catch (OutOfMemoryException exception)
                        {
                            string message = string.Format("Insufficient memory for Autosave of {0}: {1}", documentUri.ToString(), exception.Message);
                            VLog.Error("DocumentManager", message, VPopup.Popup);
                        }
                        catch (Exception exception)
                        {
                            string message = string.Format("Autosave failed for {0}: {1}", documentUri.ToString(), exception.Message);
                            VLog.Error("DocumentManager", message, VPopup.Popup);
                        }
                    }
                }
            }
            foreach (IDocument doc in this.Documents)
            {
                doc.OneSecondTimerElapsed();
            }
        }

        /// <summary>
        /// Resolves the Uri through the project's UriManager when a project is loaded, otherwise
        /// through its LocalPath.
        /// </summary>
        public void OpenInExplorer(Uri uri)
        {
            string path;
            if (!Global.ProjectManager.ProjectLoaded)
            {
                path = uri.LocalPath;
            }
            else
            {
                path = Global.ProjectManager.CurrentProjectFile.UriManager.GetLocalFSPath(uri, out long offset, out long length);
            }
            Process.Start(path);
        }

        /// <summary>
        /// A VScene must have a handle and be neither internal nor in runtime format. Other
        /// instances pass through and get null from CreateEditorByInstance.
        /// </summary>
        public IDocument OpenDocument(object documentInstance, Uri uri)
        {
            if (documentInstance == null)
            {
                throw new NullReferenceException("no document instance specified");
            }
            if (documentInstance is VScene)
            {
                ISceneHandle sceneHandle = ((VScene)documentInstance).SceneHandle;
                if (sceneHandle == null)
                {
                    throw new NullReferenceException("sceneHandle");
                }
                if (sceneHandle.IsInternalScene)
                {
                    InvalidOperationException exception = new InvalidOperationException("Can't open internal scenes");
                    // The INTERNAL key in Data lets a catcher tell this refusal apart from the
                    // runtime-format one.
                    exception.Data["INTERNAL"] = null;
                    throw exception;
                }
                if (sceneHandle.IsRuntimeScene)
                {
                    throw new InvalidOperationException("Can't open scenes in Runtime-Format");
                }
            }
            return this.CreateEditorByInstance(documentInstance, uri);
        }

        /// <summary>
        /// Runs once the close was allowed. It removes the registry entry and disposes the tab,
        /// which raises Disposed and detaches these handlers.
        /// </summary>
        private void tabbedDoc_Closed(object sender, EventArgs e)
        {
            if ((sender is VTabbedDocument doc) && (doc.Document != null))
            {
                IDocument doc2 = doc.Document;
                this.editors.Remove(doc2.DocumentUri);
                doc.Dispose();
            }
        }

        /// <summary>
        /// Handles closes started from the tab itself by calling CloseDocument through
        /// VDesigner.ZalrafenDesigner.DocumentManager, and cancels the close if that call refuses.
        /// </summary>
        private void tabbedDoc_Closing(object sender, DockControlClosingEventArgs e)
        {
            if (!this.multiClose)
            {
                this.allResult = SaveQueryResult.None;
            }
            if (e.DockControl is VTabbedDocument doc)
            {
                if (doc.Document == null)
                {
                    return;
                }
                Form document = doc.Document as Form;
                // A disposed form means CloseDocument already ran and is now closing the tab, so
                // returning here avoids a second prompt and a nested close.
                if ((document != null) && document.IsDisposed)
                {
                    return;
                }
                if (!VDesigner.ZalrafenDesigner.DocumentManager.CloseDocument(doc.Document.DocumentUri, true))
                {
                    e.Cancel = true;
                }
            }
        }

        /// <summary>
        /// Detaches the three handlers added in CreateEditorByInstance.
        /// </summary>
        private void tabbedDoc_Disposed(object sender, EventArgs e)
        {
            if (sender is VTabbedDocument doc)
            {
                doc.Closing -= new DockControlClosingEventHandler(this.tabbedDoc_Closing);
                doc.Closed -= new EventHandler(this.tabbedDoc_Closed);
                doc.Disposed -= new EventHandler(this.tabbedDoc_Disposed);
            }
        }

        /// <summary>
        /// Moves the Uri to the front with no duplicates and keeps at most 9 entries. Unsaved Uris
        /// and non-ZalrafenUri Uris are ignored.
        /// </summary>
        private void InsertRecentUri(Uri uri)
        {
            if (uri is ZalrafenUri vu)
            {
                if ((vu == null) || (vu.Scheme.ToLower() == "unsaved"))
                {
                    return;
                }
                // Every equal copy is removed first, so inserting B into [A, B, C] gives [B, A,
                // C]. The trim below then drops entries past the ninth from the end.
                while (this.recentUris.Contains(vu))
                {
                    this.recentUris.Remove(vu);
                }
                this.recentUris.Insert(0, vu);
                while (this.recentUris.Count > 9)
                {
                    this.recentUris.RemoveAt(this.recentUris.Count - 1);
                }
                this.SaveRecentUris();
                this.OnRecentUrisChanged();
            }
        }

        /// <summary>
        /// Writes the list to recent-files storage under the current project's ID. Without a
        /// project it does nothing, and any exception is ignored.
        /// </summary>
        private void SaveRecentUris()
        {
            try
            {
                if (Global.ProjectManager.ProjectLoaded)
                {
                    using (Stream fs = DesignIO.GetStream(false, true, DesignIO.StdStorage.Recent_Files, Global.ProjectManager.CurrentProjectFile.ID))
                    {
                        new VBinaryFormatter().Serialize(fs, this.recentUris.ToArray());
                    }
                }
            }
            catch
            {
            }
        }

        /// <summary>
        /// Replaces the list from project storage, trying GetStream first with its first argument
        /// false and then true, and keeping the first read that succeeds. With no project or two
        /// failures the list stays empty, and RecentUrisChanged fires in every case.
        /// </summary>
        public void LoadRecentUris()
        {
            this.recentUris.Clear();
            for (int i = 0; i < 2; i++)
            {
                try
                {
                    if (Global.ProjectManager.ProjectLoaded)
                    {
                        using (Stream fs = DesignIO.GetStream(i == 1, false, DesignIO.StdStorage.Recent_Files, Global.ProjectManager.CurrentProjectFile.ID))
                        {
                            this.recentUris = new ArrayList((object[])new VBinaryFormatter().Deserialize(fs));
                        }
                        break;
                    }
                }
                catch
                {
                }
            }
            this.OnRecentUrisChanged();
        }

        private void OnRecentUrisChanged()
        {
            if (this.RecentUrisChanged != null)
            {
                // Raised with null EventArgs.
                this.RecentUrisChanged(this, null);
            }
        }

        /// <summary>
        /// Each name is the ToString of the Uri at the same index returned by GetRecentUrisTags.
        /// </summary>
        public string[] GetRecentUrisNames()
        {
            string[] names = new string[this.recentUris.Count];
            for (int i = 0; i < this.recentUris.Count; i++)
            {
                names[i] = this.recentUris[i].ToString();
            }
            return names;
        }

        public object[] GetRecentUrisTags()
        {
            return this.recentUris.ToArray();
        }

        private void OnDocumentDisposing(IDocument document)
        {
            if (this.DocumentDisposing != null)
            {
                this.DocumentDisposing(this, document);
            }
        }
    }
}
