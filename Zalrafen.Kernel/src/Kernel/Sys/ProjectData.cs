/*
 * Holds the project-wide data model and the animation whose channels mirror the model's items, and
 * routes every get or set of that data through a Scheduler as queued DataCommands. The constructor
 * builds the channel tree and then queues the model's default values as a whole-model set. Process
 * runs due commands each frame before it checks for invalidated bindings. The scheduler reports
 * results back through the ISchedulerCallbacks members, which pass them on to each command's async
 * handler.
 */
using System;
using System.Diagnostics;
using System.IO;

using Microsoft.Win32;

using Zalrafen.Kernel;
using Zalrafen.Kernel.CModel;
using Zalrafen.Kernel.Animation;
using Zalrafen.Kernel.IO;
using Zalrafen.Kernel.Gfx;

using Zalrafen.Utilities;

using Zalrafen.Remoting4.SceneModel;
using Zalrafen.Remoting4.Templates;
using Zalrafen.Remoting2;
using Zalrafen.Remoting2.Scheduling;

namespace Zalrafen.Kernel.Sys
{
    using Animation = Zalrafen.Kernel.Animation.Animation;

    public class ProjectData : ISchedulerCallbacks
    {
        ProjectFile projectFile;
        DataModel dataModel;
        /// <summary>
        /// Cached XAML of dataModel, built on first read of DataModelXml; nothing here clears it,
        /// so later model changes don't show in the cached text.
        /// </summary>
        string dataModelXml;
        VSite projectSite;
        Animation animation;

        public const string _EDIT_PROJECT_DATA_ = "_EDIT_PROJECT_DATA_";

        Scheduler _scheduler;

        public DataModel DataModel
        {
            get
            {
                return this.dataModel;
            }
        }

        public string DataModelXml
        {
            get
            {
                // Locking on the instance keeps two first readers from serializing at once; the
                // first one fills the cache and later callers reuse it.
                lock (this)
                {
                    if (this.dataModelXml == null)
                    {
                        using (var sw = new System.IO.StringWriter())
                        {
                            System.Windows.Markup.XamlWriter.Save(this.dataModel, sw);
                            this.dataModelXml = sw.ToString();
                        }
                    }
                    return this.dataModelXml;
                }
            }
        }

        public Animation Animation
        {
            get
            {
                return this.animation;
            }
        }

        public ProjectData(ProjectFile projectFile)
        {
            this.projectFile = projectFile;
            dataModel = projectFile.Config.ProjectData.ProjectDataModel;

            // The scheduler is created before the default-value command below is queued, since
            // GetSetData inserts into it; it calls back into this object through
            // ISchedulerCallbacks.
            _scheduler = new Scheduler(this);

            projectSite = new VSite();
            animation = new Animation(projectSite, "_PROJECT_DATA_", AnimationFunction.ProjectData);
            // DesignTag lets code holding only the animation find this ProjectData again.
            animation.DesignTag = this;

            CreateDataChannels(animation, dataModel.Items, animation.Channels.RootData);

            // default values, this is sent to VPL via a cmd
            if (_scheduler != null)
            {
                try
                {
                    // The model's defaults are serialized to XML and sent as a whole-model set at
                    // time 0 with no item name, so they take the string-deserializing path of
                    // GetSetData; any failure is logged and construction still completes.
                    var td = new TemplateData(dataModel);
                    var defaultData = td.ToString(DataFormat.Xml);

                    ScheduledCommand cmd;
                    GetSetData(0, null, defaultData, true, null, out cmd);
                }
                catch (Exception ex)
                {
                    VLog.Error("Project Data", "Error setting default project data values", ex, VPopup.Never);
                }
            }
        }

        /// <summary>
        /// Walks the item tree recursively. An item the factory turns into a channel has that
        /// channel's value reset. An item with no channel but with a tree node is descended into if
        /// it is a Group, with its node as the new parent, so nested groups nest in the channel
        /// tree. An item with neither is skipped.
        /// </summary>
        internal static void CreateDataChannels(Animation animation, DataItemCollection items, ChannelTreeNode parentTreeNode)
        {
            foreach (var dataItem in items)
            {
                ChannelTreeNode treeNode;
                var channel = ChannelFactory.CreateChannel(dataItem, animation, parentTreeNode, out treeNode);

                if (channel == null)
                {
                    if (treeNode != null && dataItem is Group)
                        CreateDataChannels(animation, ((Group)dataItem).Items, treeNode);
                }
                else
                {
                    var dataChannel = channel as IDataChannel;
                    if (dataChannel != null)
                        dataChannel.ResetValue();
                }
            }
        }

        /// <summary>
        /// Builds a separate animation on its own site, named with the edit constant, with no
        /// scheduler or default-value command attached.
        /// </summary>
        public static Animation CreateEditableProjectDataAnimation(DataModel dataModel)
        {
            var projectSite = new VSite();
            var animation = new Animation(projectSite, ProjectData._EDIT_PROJECT_DATA_, AnimationFunction.ProjectData);
            CreateDataChannels(animation, dataModel.Items, animation.Channels.RootData);
            return animation;
        }

        internal void Process(UInt64 clusterFrameCounter)
        {
            // Due commands run first, so values they set are already reflected in invalidGroups
            // when the check below reads it.
            _scheduler.Process(clusterFrameCounter);


            // When the D or E group bits are marked invalid, every property binding that targets
            // the animation is invalidated; other binding kinds are left alone.
            if ((animation.invalidGroups & (BGroup.D | BGroup.E)) != 0)
            {
                foreach (VBinding binding in animation.Targets)
                {
                    var propertyBinding = binding as VPropertyBinding;
                    if (propertyBinding != null)
                    {
                        propertyBinding.InvalidateTarget();
                    }
                }
            }

            // Cleared every frame so the next call reacts only to changes made after this one.
            animation.invalidGroups = BGroup.None;
        }

        internal void OnEventFired(VEvent animationEvent, EventArgs e)
        {
            // The event fires on its own first, and then scene users are told about it.
            animationEvent.Fire(e, null, null);
            SceneUserBase.OnProjectEventFired(animationEvent, e);
        }

        /// <summary>
        /// A named item is looked up as the channel "Data" + name, so "Score" becomes "DataScore",
        /// and a missing channel throws. With no name, a set must carry a string, which is
        /// deserialized into TemplateData resolved against this model; a get starts from an empty
        /// TemplateData of the model, and a non-string set throws. Sets go through
        /// Transactions.Insert and gets straight into the scheduler; req receives the request id
        /// and cmd the command the insert returned.
        /// </summary>
        internal uint GetSetData(ulong when, string dataItem, object value, bool setValue, IAsyncHandler asyncHandler, out ScheduledCommand cmd)
        {
            cmd = null;
            ChannelBase channel = null;
            uint req;

            if (dataItem != null)
            {
                channel = animation.Channels["Data" + dataItem];
                if (channel == null)
                    throw new SolbeDoremotingException(SolbeDoremotingError.Unspecific, string.Format("{0} not found", dataItem));
            }
            else
            {
                if (setValue && value is string)
                {
                    // Without resolve template handling, this wont work for Project Data
                    using (var sr = new StringReader((string)value))
                        value = TemplateData.Deserialize(sr, false, new ResolveTemplateEventHandler((s, e) => { e.DataModel = dataModel; }));
                }
                else if (!setValue)
                    value = new TemplateData(dataModel);
                else
                    throw new SolbeDoremotingException(SolbeDoremotingError.Unspecific);
            }


            cmd = new DataCommand(this, when, channel, dataItem, value, setValue, asyncHandler);

            // cmd is overwritten with whatever the insert hands back, so callers see the scheduled
            // instance, not necessarily the one built above.
            if (setValue)
                cmd = Transactions.Insert(_scheduler, (DataCommand)cmd, VRenderer.IsMainThread, out req);
            else
                cmd = _scheduler.Insert((DataCommand)cmd, VRenderer.IsMainThread, out req);

            return req;
        }

        internal object GetValue(ScheduledCommand cmd)
        {
            // Any other command type yields null rather than throwing.
            if (!(cmd is DataCommand))
                return null;
            return ((DataCommand)cmd).Value;
        }
        void ISchedulerCallbacks.Finished(ScheduledCommand cmd, ulong time)
        {
            DataCommand command = cmd as DataCommand;
            // Only handlers implementing IAsyncHandler4 hear about success; anything the handler
            // throws is swallowed so it never reaches the scheduler.
            if (command != null &&
                command.AsyncHandler is IAsyncHandler4)
            {
                try
                {
                    ((IAsyncHandler4)command.AsyncHandler).Finished(command.CmdID, time, cmd);
                }
                catch { }
            }
        }
        void ISchedulerCallbacks.Failed(ScheduledCommand cmd, ulong time)
        {
            DataCommand command = cmd as DataCommand;
            if (command != null &&
                command.AsyncHandler != null)
            {
                try
                {
                    // A SolbeDoremotingException is passed on as is and any other exception is
                    // wrapped as Unspecific; a failed command with a null Exception reports
                    // nothing.
                    if (command.Exception is SolbeDoremotingException)
                        command.AsyncHandler.ASyncError(command.CmdID, time, (SolbeDoremotingException)command.Exception);
                    else if (command.Exception != null)
                        command.AsyncHandler.ASyncError(command.CmdID, time, new SolbeDoremotingException(SolbeDoremotingError.Unspecific, command.Exception));
                }
                catch { }
            }
        }

        /// <summary>
        /// Same lookup as GetValue but accepts any object, returning null when it isn't a
        /// DataCommand.
        /// </summary>
        internal object GetValueFromDataCommand(object cmd)
        {
            DataCommand command = cmd as DataCommand;
            if (command == null)
                return null;
            return command.Value;
        }

        /// <summary>
        /// Carries one get or set request until the scheduler runs it; the value field is the input
        /// and, after ExecuteCommand, the result read back through Value.
        /// </summary>
        private class DataCommand : ScheduledCommand
        {
            ProjectData projectData;
            ChannelBase channel;
            string dataItem;
            object value;
            bool setValue;

            public IAsyncHandler AsyncHandler { get; private set; }

            public object Value { get { return value; } }

            public DataCommand(ProjectData projectData, ulong when, ChannelBase channel, string dataItem, object value, bool setValue, IAsyncHandler asyncHandler)
                : base(when, false)
            {
                this.projectData = projectData;
                this.channel = channel;
                this.dataItem = dataItem;
                this.value = value;
                this.setValue = setValue;
                this.AsyncHandler = asyncHandler;
            }

            protected override void ExecuteCommand(ulong time, ISchedulerCallbacks schedulerCallbacks)
            {
                // The channel kind is checked before the value type, and only whole-model requests
                // have a null channel, so the TemplateData branches serve those requests.
                if (setValue)
                {
                    if (channel is EventChannel)
                    {
                        try
                        {
                            // A trigger's value becomes an int payload when Convert.ToInt32
                            // accepts it, for example the string "5" becomes 5; a value it rejects
                            // quietly falls back to EventArgs.Empty.
                            int? v = null;
                            if (value != null)
                            {
                                try
                                {
                                    v = Convert.ToInt32(value, System.Globalization.CultureInfo.InvariantCulture);
                                }
                                catch { }
                            }
                            // Cleared so a fired trigger reports null as its result.
                            value = null;
                            projectData.OnEventFired(((EventChannel)channel).Event, v == null ? EventArgs.Empty : new VEventArgsInt32(v.Value));
                        }
                        catch (Exception ex)
                        {
                            VCommonRemoting2.Exception(SolbeDoremotingError.Unspecific, "Invoking Project Trigger failed {0}: {1}", dataItem, ex.Message);
                        }
                    }
                    else if (channel is PropertyChannel)
                    {
                        try
                        {
                            // Converted to the channel's property type with the invariant culture,
                            // and the value the channel returns from SetValue becomes the
                            // command's result.
                            value = VConvert.ChangeType(value, ((PropertyChannel)channel).PropertyType, System.Globalization.CultureInfo.InvariantCulture);
                            value = channel.SetValue(value);
                            // Listeners are told about the change only after the set succeeded; a
                            // failure nulls the result instead.
                            projectData.animation.OnChannelValuesChanged(null);
                        }
                        catch (Exception ex)
                        {
                            value = null;
                            VCommonRemoting2.Exception(SolbeDoremotingError.Unspecific, "Set Project Data failed {0}: {1}", dataItem, ex.Message);
                        }
                    }
                    else if (value is TemplateData)
                    {
                        try
                        {
                            // Applies the first template entry's data storage onto the channel
                            // tree from RootData, then raises one change notification for the
                            // whole batch.
                            projectData.animation.ApplyData(((TemplateData)value)[0].GetDataStorage(), projectData.animation.Channels.RootData, true);
                            projectData.animation.OnChannelValuesChanged(null);
                        }
                        catch (Exception ex)
                        {
                            value = null;
                            VCommonRemoting2.Exception(SolbeDoremotingError.Unspecific, "Set Project Data failed: {0}", ex.Message);
                        }
                    }
                    else if (value != null)
                    {
                        // A non-null value that fits no branch is reported as invalid, while a
                        // null value is ignored.
                        VCommonRemoting2.Exception(SolbeDoremotingError.Unspecific, "Set Project Data failed! Invalid value.");
                    }
                }
                else
                {
                    if (channel is EventChannel)
                    {
                        // Triggers hold no readable value, so a get on one is reported as an
                        // error.
                        VCommonRemoting2.Exception(SolbeDoremotingError.Unspecific, "Can't get value of a trigger: {0}", dataItem);
                    }
                    else if (channel is PropertyChannel)
                    {
                        try
                        {
                            // A get passes NOVALUE to SetValue and keeps what the channel returns
                            // as the current value.
                            value = channel.SetValue(KeyFrameBase.NOVALUE);
                        }
                        catch (Exception ex)
                        {
                            value = null;
                            VCommonRemoting2.Exception(SolbeDoremotingError.Unspecific, "Get Project Data failed {0}: {1}", dataItem, ex.Message);
                        }
                    }
                    else if (value is TemplateData)
                    {
                        try
                        {
                            // The same ApplyData call runs with false here, and the template is
                            // then serialized to binary with defaults excluded; that serialized
                            // form replaces value as the result.
                            projectData.animation.ApplyData(((TemplateData)value)[0].GetDataStorage(), projectData.animation.Channels.RootData, false);

                            value = ((TemplateData)value).ToString(DataFormat.Binary, DataOptions.Optimize | DataOptions.ExcludeDefaults );
                        }
                        catch (Exception ex)
                        {
                            VCommonRemoting2.Exception(SolbeDoremotingError.Unspecific, "Get Project Data failed: {0}", ex.Message);
                        }
                    }
                }
            }

        }
    }


}
