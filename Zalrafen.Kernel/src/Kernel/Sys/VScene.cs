/*
 * Defines the scene module VScene and a ValidationHelper that groups validation results by the
 * object they concern. VScene ties a scene handle to a lazily built scene model: the model, its
 * templates, helper and validation are created together under a static lock the first time any of
 * them is read, and InvalidateModel drops them together so the next read rebuilds them.
 * Serialization writes and reads project licence data and a list of serials with access flags, and
 * OnDeserialization rejects the scene when the signature or the serials don't check out. In design
 * mode, each freshly built model's validation is fed into the ValidationHelper.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using Zalrafen.Kernel.Gfx;
using Zalrafen.Kernel.CModel;
using Zalrafen.Kernel.IO;
using System.Runtime.Serialization;
using System.Runtime.Serialization.Formatters.Binary;
using Zalrafen.Kernel.Animation;
using System.Windows.Markup;
using System.Windows;
using System.Security.Cryptography;
using System.IO;
using Zalrafen.Kernel.Input;
using System.Diagnostics;
using Zalrafen.Remoting4.SceneModel;
using Zalrafen.Remoting4.Templates;
using Zalrafen.License;

using StTimelineID = System.Int32;
using StTimelineID2 = System.Int32;
using StStateID = System.Int32;
using StStateID2 = System.UInt16;
using StStateFlag = System.Byte;
using FtTweenID = System.Int32;
using System.Collections.ObjectModel;
using Zalrafen.OSC;

namespace Zalrafen.Kernel.Sys
{
    /// <summary>
    /// Holds the latest validation results, keyed by the object each result resolves to. Both
    /// methods lock on the instance, so Update swaps the whole dictionary while readers wait.
    /// </summary>
    public class ValidationHelper
    {
        public class IssueList
        {
            public Severity Severity { get; private set; }
            public List<ValidationResult> List { get; private set; }

            public IssueList()
            {
                List = new List<ValidationResult>();
            }

            public void Add(ValidationResult result)
            {
                List.Add(result);
                // Severity collects the bitwise OR of every added result's severity, so it reports
                // each kind present rather than only the last one.
                Severity |= result.Severity;
            }
        };

        Dictionary<object, IssueList> validationIssues;

        public void Update(Zalrafen.Remoting4.SceneModel.Validation validation)
        {
            lock (this)
            {
                // A new dictionary is made before the empty check, so a null or empty validation
                // clears all earlier issues instead of leaving them in place.
                validationIssues = new Dictionary<object, IssueList>();

                if (validation == null || validation.Count == 0)
                {
                    return;
                }

                foreach (Zalrafen.Remoting4.SceneModel.ValidationResult result in validation)
                {
                    object tag = result.Tag;

                    // Results are keyed by what they concern: a DataItem is replaced by its Tag,
                    // and a DataItemTag by its channel if it has one, else by its tree node.
                    // Results whose key ends up null are dropped.
                    if (tag is Zalrafen.Remoting4.SceneModel.DataItem)
                    {
                        tag = ((Zalrafen.Remoting4.SceneModel.DataItem)tag).Tag;
                    }

                    if (tag is DataItemTag)
                    {
                        object chan = ((DataItemTag)tag).Channel;
                        if (chan != null)
                        {
                            tag = chan;
                        }
                        else
                        {
                            tag = ((DataItemTag)tag).TreeNode;
                        }
                    }

                    if (tag != null)
                    {
                        IssueList issue;
                        // Results with the same key share one IssueList, kept in the order of the
                        // validation.
                        if (!validationIssues.TryGetValue(tag, out issue))
                        {
                            issue = new IssueList();
                            validationIssues.Add(tag, issue);
                        }

                        issue.Add(result);
                    }
                }
            }
        }

        /// <summary>
        /// Returns 0 and a null list when no Update has run, the tag is null or nothing was
        /// recorded for it. Otherwise it returns the stored list itself, not a copy, together with
        /// its combined severity.
        /// </summary>
        public Severity GetValidationIssue(object tag, out List<ValidationResult> issues)
        {
            issues = null;

            lock (this)
            {
                if (validationIssues == null || tag == null)
                {
                    return 0;
                }

                IssueList ret;
                if (!validationIssues.TryGetValue(tag, out ret))
                {
                    return 0;
                }

                issues = ret.List;
                return ret.Severity;
            }
        }
    }

    [Serializable]
    [VDocumentEditorAttribute("Zalrafen.Designer.SceneDocument, Zalrafen.Designer", "Zalrafen.Designer.MDIDocumentEditor, Zalrafen.Designer")]
    public class VScene : VModule, Zalrafen.Remoting4.IMetadata
    {
        private ISceneHandle sceneHandle = null;

        /// <summary>
        /// The handle to the scene. Handle lives as long as the Scene is loaded and the video mixer reference to it is
        /// kept.
        /// </summary>
        public ISceneHandle SceneHandle
        {
            get
            {
                return sceneHandle;
            }
            // Each non-null handle's identity is remembered in aliveName; setting null keeps the
            // last identity so that Name can still show it.
            set
            {
                sceneHandle = value;
                if (sceneHandle != null)
                {
                    aliveName = sceneHandle.Identity;
                }
            }
        }

        public override bool NeedSave
        {
            get
            {
                if (sceneHandle == null)
                {
                    return false;
                }
                else
                {
                    return sceneHandle.NeedSave;
                }
            }
            // Ignored while disposing or without a handle. Change notifications go out only when
            // the value actually differs from the handle's.
            set
            {
                if (IsDisposing) return;
                if (sceneHandle != null && sceneHandle.NeedSave != value)
                {
                    sceneHandle.NeedSave = value;
                    OnNeedSaveChanged();
                    SceneUserBase.NotifyNeedSaveChanged(sceneHandle);
                }
            }
        }

        /// <summary>
        /// With a handle, the name is its identity. After the handle is cleared, the last identity
        /// is shown wrapped, so "Intro" becomes "~~Intro~~". A scene that never had a handle uses
        /// the base name.
        /// </summary>
        public override string Name
        {
            get
            {
                if (sceneHandle != null)
                {
                    return sceneHandle.Identity;
                }
                else if (aliveName != null)
                {
                    return string.Format("~~{0}~~", aliveName);
                }
                else
                {
                    return base.Name;
                }
            }
        }

        private string aliveName;

        #region Serialization
        /// <summary>
        /// Filled by Deserialize and consumed by OnDeserialization; serials is cleared once
        /// checked.
        /// </summary>
        private string projectName;
        private string licensee;
        private byte[] sig;
        private long[] serials;

        /// <summary>
        /// The layout must match Deserialize: version 4, a licence flag followed by project name,
        /// licensee and signature, then a serial count followed by a serial and an access value per
        /// entry. pc.Access must be at least as long as pc.Serials, since both are indexed in step.
        /// </summary>
        protected override void Serialize(ISerializer serializer, StreamingContext context)
        {
            base.Serialize(serializer, context);

            serializer.WriteVersion(4);

            PublishContext pc = context.Context as PublishContext;
            if (pc != null && pc.ProjectLicense != null)
            {
                serializer.Write(true);
                VLog.Debug(SR.Scene_Module, string.Format(SR.E20041, pc.ProjectLicense.ProjectName, pc.ProjectLicense.Licensee));
                serializer.Write(pc.ProjectLicense.ProjectName);
                serializer.Write(pc.ProjectLicense.Licensee);
                serializer.Write((object)pc.ProjectLicense.GetSignature());
            }
            else
            {
                serializer.Write(false);
            }

            if (pc != null && pc.Serials != null)
            {
                long[] ser = pc.Serials;
                ProjectConfig.SysLockAccess[] acc = pc.Access;
                serializer.Write(ser.Length);
                VLog.Info(SR.Project_Module, SR.E20040);
                for (int i = 0; i < ser.Length; i++)
                {
                    serializer.Write(ser[i]);
                    serializer.Write((int)acc[i]);
                }
            }
            else
            {
                // A count of 0 keeps the layout readable when there is no publish context or no
                // serials.
                serializer.Write(0);
            }
        }

        protected override void Deserialize(IDeserializer deserializer, StreamingContext context)
        {
            base.Deserialize(deserializer, context);

            object verObj = deserializer.ReadVersion(4);
            byte ver = Convert.ToByte(verObj);

            bool hasLicense = deserializer.ReadBoolean();
            if (hasLicense)
            {
                projectName = deserializer.ReadString();
                licensee = deserializer.ReadString();
                // The project name and licensee are published to LicInfo here, before
                // OnDeserialization has checked the signature.
                LicInfo.CurrentProjectName = projectName;
                LicInfo.CurrentLicensee = licensee;
                sig = (byte[])deserializer.ReadObject();
            }

            // Whatever signature was read is replaced by a non-null empty array, so
            // OnDeserialization never takes its unsigned-scene branch for this context.
            if (object.Equals(context.Context, "SPLASH"))
            {
                // Let it play, doesn't matter.
                sig = new byte[0];
            }

            int len = deserializer.ReadInt32();
            serials = new long[len];
            ProjectConfig.SysLockAccess[] acc = new ProjectConfig.SysLockAccess[len];
            for (int i = 0; i < len; i++)
            {
                serials[i] = deserializer.ReadInt64();
                // Version 4 stores the access flags separately. Older data encodes them in the
                // serial's sign: -1234 is read as serial 1234 with DesRT access, and 1234 as
                // serial 1234 with RT access.
                if (ver >= 4)
                {
                    acc[i] = (ProjectConfig.SysLockAccess)deserializer.ReadInt32();
                }
                else
                {
                    if (serials[i] < 0)
                    {
                        serials[i] = -serials[i];
                        acc[i] = ProjectConfig.SysLockAccess.DesRT;
                    }
                    else
                    {
                        acc[i] = ProjectConfig.SysLockAccess.RT;
                    }
                }

                // In design mode, a serial whose access lacks DesRT is replaced by 0 before
                // OnDeserialization compares the serials.
                if (VCommonRemoting2.DesignMode && !acc[i].HasFlag(ProjectConfig.SysLockAccess.DesRT))
                {
                    // Don't "break" if not supposed to be able to run in the designer
                    serials[i] = 0;
                }
            }
        }

        /// <summary>
        /// Runs after the fields above are read. A failed signature check throws, except for a
        /// scene with no signature that is opened in design mode, or read through a deserializer
        /// whose format context is a SceneFormat with the Internal flag. After that, at least one
        /// stored serial must be among LicInfo.GetSerials(), unless the scene stored none.
        /// </summary>
        protected override void OnDeserialization(object sender)
        {
            base.OnDeserialization(sender);
            if (!VProjectLicense.VerifySignature(sig))
            {
                if (sig != null)
                {
                    sig = null; // Clear sig, no longer needed!
                    throw new SerializationException(string.Format(SR.E20042, projectName, licensee));
                }
                else // No Signature (old scene)
                {
                    if (!VCommonRemoting2.DesignMode)
                    {
                        // In Runtime, the following platform does not at the moment correctly support signatures
                        // so ignore the absense if the following situation is detected
                        IDeserializer d = sender as IDeserializer;
                        if (d != null)
                        {
                            if (d.Formatter.Context.Context is SceneFormat &&
                                ((SceneFormat)d.Formatter.Context.Context).HasFlag(SceneFormat.Internal))
                            {
                                // Returning here also skips the serial check below.
                                return;
                            }
                        }

                        // In Runtime, we don't allow unsigned scenes!!!
                        throw new SerializationException(SR.E20043);
                    }
                }
            }

            long? devId = null;
            char? magic = null;

            if (serials != null)
            {
                try
                {
                    // An empty serial list passes without a check; a non-empty one fails when
                    // GetSerials returns null.
                    if (serials.Length > 0)
                    {
                        bool ok = false;
                        long[] s = LicInfo.GetSerials();
                        for (int i = 0; i < serials.Length; i++)
                        {
                            if (s != null && Array.IndexOf(s, serials[i]) >= 0)
                            {
                                ok = true;
                                break;
                            }
                        }
                        if (!ok)
                        {
                            throw new SerializationException(SR.Project_Module);
                        }
                    }
                }
                finally
                {
                    // Cleared whether the check passes or throws, so a second call finds nothing
                    // to check.
                    serials = null;
                }
            }
        }

        protected override void OnFinalDeserialization(object sender, StreamingContext context)
        {
            base.OnFinalDeserialization(sender, context);
        }


        #endregion

        /// <summary>
        /// The scene's nodes that the licence counts (MachineManagerInternal.UpdateLicensedNodes):
        /// every network node (DeviceIO.Network.NetworkBase) counts once as a project network node.
        /// </summary>
        public System.Collections.Generic.Dictionary<License.Flow.LicDetail, int> LicensedNodes
        {
            get
            {
                // Built fresh on each read from a snapshot of the components. With three network
                // nodes the result is {NetNodePrj: 3}; with none it is empty rather than holding a
                // zero entry.
                var counts = new System.Collections.Generic.Dictionary<License.Flow.LicDetail, int>();
                int net = 0;
                foreach (VComponent c in Components.ToArray())
                    if (c is Zalrafen.DeviceIO.Network.NetworkBase) net++;
                if (net > 0) counts[License.Flow.LicDetail.NetNodePrj] = net;
                return counts;
            }
        }

        /// <summary>A new scene has its scene data (the animation of the scene's data channels, the model's items).</summary>
        public VScene() 
        {
            new Zalrafen.Kernel.Animation.Animation(this, "_SCENE_DATA_", AnimationFunction.SceneData);
        }

        /// <summary>
        /// Writes the scene model as XAML; reading SceneModel may build the model first. Returns
        /// false when there is no model or saving fails, and logs the failure without a popup.
        /// </summary>
        bool Zalrafen.Remoting4.IMetadata.WriteMetaData(Stream strm)
        {
            SceneModel m = this.SceneModel;
            if (m == null)
            {
                return false;
            }
            try
            {
                XamlWriter.Save(m, strm);
                return true;
            }
            catch (Exception e)
            {
                Zalrafen.Kernel.VLog.Error(SR.Scene_Module, SR.E20045, e, VPopup.Never);
                return false;
            }
        }

        internal override void Phase_Validate(VRenderer renderer, VDevice device, ProgressItem progress)
        {
            base.Phase_Validate(renderer, device, progress);

            if (sceneHandle != null)
            {
                // The handle is marked fully validated only after base validation has finished.
                sceneHandle.Validated = Validated.Fully;
            }
        }

        public override void InvalidateModel()
        {
            // A disposing or disposed scene without a model returns early and skips the base call;
            // otherwise the invalidation runs as usual.
            if (IsDisposing || IsDisposed)
            {
                if (sceneModel == null) return;
            }
            lock (SceneModelLock)
            {
                // Listeners hear of the invalidation only when a model existed. All four cached
                // objects are cleared together, so the next read of any of them rebuilds the whole
                // set.
                if (sceneModel != null)
                {
                    SceneUserBase.OnSceneModelInvalidated(sceneHandle);
                }
                sceneModel = null;
                sceneTemplates = null;
                sceneModelHelper = null;
                sceneModelValidation = null;
            }
            base.InvalidateModel();
        }

        /// <summary>
        /// Resolves a data-tree node to its asynchronous address through the helper, which may
        /// build the model. Non-data nodes, unresolved nodes and any exception all give null.
        /// </summary>
        public string GetFullPath(Zalrafen.Kernel.Animation.ChannelTreeNode treeNode)
        {
            try
            {
                DataItemTag dct;
                if (treeNode != null && treeNode.IsDataTree && SceneModelHelper.TryResolve(treeNode, out dct))
                {
                    return dct.ASyncAddress;
                }
                return null;
            }
            catch (Exception)
            {
                return null;
            }
        }

        private SceneModelHelper sceneModelHelper;
        private SceneTemplates sceneTemplates;
        private SceneModel sceneModel;
        private Validation sceneModelValidation;

        /// <summary>
        /// One static lock shared by every scene. CreateSceneModel takes it before the handle's own
        /// lock, and InvalidateModel takes it alone.
        /// </summary>
        internal static object SceneModelLock = new object();

        /// <summary>
        /// Each of these getters builds the model first if needed, so they can return null while
        /// there is no handle or the scene is not valid.
        /// </summary>
        internal SceneModelHelper SceneModelHelper
        {
            get 
            {
                CreateSceneModel();
                return sceneModelHelper; 
            }
        }

        public SceneTemplates SceneTemplates
        {
            get 
            {
                CreateSceneModel();
                return sceneTemplates; 
            }
        }


        public SceneModel SceneModel
        {
            get
            {
                CreateSceneModel();
                return sceneModel;
            }
        }

        public Validation SceneModelValidation
        {
            get
            {
                CreateSceneModel();
                return sceneModelValidation;
            }
        }

        public override ValidationHelper ValidationHelper
        {
            get 
            {
                CreateSceneModel();
                return base.ValidationHelper;
            }
        }

        /// <summary>
        /// Returns the base helper without calling CreateSceneModel, so it neither builds the model
        /// nor takes SceneModelLock.
        /// </summary>
        public ValidationHelper ValidationHelperForPaint
        {
            get
            {
                return base.ValidationHelper;
            }
        }

        /// <summary>
        /// Builds the model, templates, helper and validation as one set. Nothing happens while a
        /// model exists, there is no handle, or the handle's scene is not valid; the event at the
        /// end is raised only after a build.
        /// </summary>
        void CreateSceneModel()
        {
            lock (SceneModelLock)
            {
                if ((sceneModel != null) || (sceneHandle == null) || !sceneHandle.SceneValid)
                {
                    return;
                }
                lock (sceneHandle)
                {
                    SceneModel newSceneModel = new SceneModel
                    {
                        Identity = sceneHandle.Identity,
                        DataModel = new DataModel(),
                        DataModelScene = new DataModel(),
                    };

                    try
                    {
                        VModuleMainContainer mc = MainContainer;
                        if (mc != null)
                        {
                            newSceneModel.DisplayName = mc.DisplayName;
                            newSceneModel.Category = mc.Category;
                            newSceneModel.ChannelIds = mc.ChannelIds != null ? string.Join(",", mc.ChannelIds) : null;
                            newSceneModel.Description = mc.Description;
                            newSceneModel.Keywords = mc.Keywords != null ? Remoting4.Templates.Template.KeywordsToCSV(new ReadOnlyCollection<string>(mc.Keywords)) : null;
                            if (mc.Thumbnail != null)
                            {
                                using (MemoryStream ms = new MemoryStream())
                                {
                                    mc.Thumbnail.Save(ms, System.Drawing.Imaging.ImageFormat.Png);
                                    newSceneModel.Thumbnail = Convert.ToBase64String(ms.ToArray());
                                }
                            }
                            // The container's thumbnail area is divided by 100 and rounded to
                            // three places: X = 25 gives 0.25, and a width of 33.3333 gives 0.333.
                            newSceneModel.ThumbnailArea = new Rect(
                                Math.Round(mc.ThumbnailArea.X / 100f, 3),
                                Math.Round(mc.ThumbnailArea.Y / 100f, 3),
                                Math.Round(mc.ThumbnailArea.Width / 100f, 3),
                                Math.Round(mc.ThumbnailArea.Height / 100f, 3)
                                );
                        }

                        // The data model is built without a state and then receives the externals;
                        // the scene data model is built for the first logic state.
                        newSceneModel.DataModel = SceneData.Channels.CreateDataModel(null);
                        AddExternals(newSceneModel.DataModel.Items, CollectExternals());
                        newSceneModel.DataModelScene = SceneData.Channels.CreateDataModel(SceneData.Logic.States[0]);
                        foreach (var am in SceneData.AnimationModel.Animations)
                        {
                            newSceneModel.Animations.Add(am);
                        }

                        sceneModelValidation = new Remoting4.SceneModel.Validation(newSceneModel, this);
                        // A model with validation errors is swapped for an empty one, but the
                        // validation kept is still the one describing the rejected model, so its
                        // errors remain visible.
                        if (sceneModelValidation.HasErrors) 
                        {
                            newSceneModel = new SceneModel
                                {
                                    Identity = sceneHandle.Identity,
                                    DataModel = new DataModel(),
                                    DataModelScene = new DataModel(),
                                };
                        }

                        // The empty model is non-null too, so it stays cached until
                        // InvalidateModel clears it.
                        sceneModel = newSceneModel;
                        sceneTemplates = new SceneTemplates(sceneModel);
                        sceneModelHelper = new SceneModelHelper(sceneModel, sceneTemplates);
                    }
                    catch (Exception e)
                    {
                        VLog.Error(SR.Scene_Module, SR.E20046, e, VPopup.DesignOnly);
                        sceneModel = new SceneModel
                        {
                            Identity = sceneHandle.Identity,
                            DataModel = new DataModel(),
                            DataModelScene = new DataModel(),
                        };
                        sceneModelValidation = new Remoting4.SceneModel.Validation(sceneModel, this);
                        sceneTemplates = new SceneTemplates(sceneModel);
                        sceneModelHelper = new SceneModelHelper(sceneModel, sceneTemplates);
                    }

                    // The ValidationHelper is refreshed in design mode only, in the same call and
                    // still under both locks, so readers see the new issues as soon as the model
                    // exists.
                    if (DesignMode)
                    {
                        validationHelper.Update(sceneModelValidation);
                    }
                }
                // Raised while SceneModelLock is still held, for every build, including one that
                // fell back to an empty model.
                SceneUserBase.SceneEvent?.Invoke(SceneEventType.SceneModelUpdated, sceneHandle, null, null, null);
            }
        }

        /// <summary>
        /// The scene's externals (VExternal) as items of the model, under the names the stub generators
        /// give them: a property as a value, a method as a trigger (events, which remoting doesn't support, stay
        /// out), the externals of an externalized node in a group of its name. Names the model can't take, or
        /// takes already, are left out.
        /// </summary>
        static void AddExternals(DataItemCollection items, VExternalCollection folder)
        {
            // Each folder's own externals are added before its subfolders, so a subfolder whose
            // name an external already took is left out.
            foreach (VExternal ext in folder)
            {
                // A property becomes a data item of its type and a method becomes a trigger; any
                // other kind gets null and is skipped. For example, an input property Speed
                // becomes an item with Write mode, while an external named class is skipped as a
                // keyword.
                DataItem item = ext is VExternalProperty ? DataChannel.CreateDataItem(ext.DataType) : ext is VExternalMethod ? new Trigger() : null;
                if (item == null || !Fits(items, ext.Name)) continue;
                item.Name = ext.Name;
                // The mode always carries LegacyExternal, plus Read for an output and Write for an
                // input; an external that is both gets both.
                item.Mode = DataItemMode.LegacyExternal | (ext.IsOutput ? DataMode.Read : 0) | (ext.IsInput ? DataMode.Write : 0);
                item.GetDataItemTag().External = ext;
                items.Add(item);
            }
            foreach (VExternalCollection sub in folder.SubFolders)
            {
                if (!Fits(items, sub.Name)) continue;
                var group = new Group { Name = sub.Name };
                AddExternals(group.Items, sub);
                // A subfolder that added nothing leaves no empty group behind.
                if (!group.IsEmpty) items.Add(group);
            }
        }

        /// <summary>
        /// A name fits when it is a valid item name, is not a C# keyword and is not already in
        /// items, so the first of two equal names wins.
        /// </summary>
        static bool Fits(DataItemCollection items, string name)
        {
            return Validation.IsValidDataItemName(name) && !Validation.IsCSharpKeyword(name) && items[name] == null;
        }

        /// <summary>Raised when the scene's components changed (the site's model was modified).</summary>
        public event EventHandler SiteModified
        {
            // Forwards to ModelModified, so subscribers are attached to that event itself.
            add { ModelModified += value; }
            remove { ModelModified -= value; }
        }

        private readonly object internalValidationLock = new object();

        /// <summary>Serializes the validations of this scene.</summary>
        internal object InternalValidationLock { get { return internalValidationLock; } }

        /// <summary>
        /// The components below <paramref name="container"/> whose class is marked legacy in the
        /// meta data, also those inside nested containers unless <paramref name="onlyDirectChildren"/>.
        /// </summary>
        public IEnumerable<VComponent> GetLegacyComponents(IVContainer container, bool onlyDirectChildren)
        {
            // A null container yields nothing. Each level iterates a snapshot, and results come
            // depth first: a legacy container is yielded before the legacy components inside it.
            // As an iterator, nothing runs until the result is enumerated.
            if (container == null) yield break;
            foreach (VComponent c in container.Components.ToArray())
            {
                Zalrafen.Kernel.MetaData.MetaDataItem.LegacyClass lc;
                if (Zalrafen.Kernel.MetaData.MetaDataManager.TryGetLegacy(c, out lc)) yield return c;
                IVContainer inner = c as IVContainer;
                if (!onlyDirectChildren && inner != null)
                    foreach (VComponent n in GetLegacyComponents(inner, false)) yield return n;
            }
        }

        /// <summary>Tells the scene's nodes that format by culture (numbers, dates) that the culture changed.</summary>
        public void NotifyCultureChanged()
        {
            // Walks a snapshot of Components; components without INotifyCultureChanged are
            // skipped.
            foreach (IVComponent c in Components.ToArray())
            {
                INotifyCultureChanged n = c as INotifyCultureChanged;
                if (n != null) n.NotifyCultureChanged();
            }
        }

        /// <summary>
        /// An empty Guid throws. Returns the first component with the Guid, or null when none
        /// matches or the match is not a VComponent. Unlike the other loops, this one enumerates
        /// Components directly, without a snapshot.
        /// </summary>
        internal VComponent GetNodeByGUID(Guid guid)
        {
            if (guid == Guid.Empty) throw new ArgumentException("Empty Guid is not valid as Node Guid!");
            foreach (IVComponent c in Components)
            {
                if (c.ID == guid) return c as VComponent;
            }
            return null;
        }

        private class IssueList
        {
            public Severity Severity { get; private set; }
            public List<ValidationResult> List { get; private set; }

            public IssueList()
            {
                List = new List<ValidationResult>();
            }

            public void Add(ValidationResult result)
            {
                List.Add(result);
                Severity |= result.Severity;
            }
        }

    }
}
