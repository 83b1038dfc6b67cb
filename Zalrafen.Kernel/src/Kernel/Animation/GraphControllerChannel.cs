/*
 * Drives a graph control from keyframes on animation slices. The controlled graph is set through
 * ControlledGraph or read back in Deserialize. While the channel holds it, the graph's Disposed
 * event is hooked, so the channel can release the graph and refresh every keyframe collection.
 * Binding changes on the channel's property restore or release references and ask the graph to
 * validate its controller property. The channel also keeps the last played keyframe and last value
 * for GraphControllerKeyFrame objects, and SeekFromState derives a graph offset from a state's
 * marks.
 */
namespace Zalrafen.Kernel.Animation
{
    using System;
    using System.Runtime.Serialization;

    using Zalrafen.Kernel.CModel;
    using Zalrafen.Kernel.IO;
    using Zalrafen.Kernel.Remoting;

    using Resources = SR;

    public class GraphControllerChannel : PropertyChannel, IGraphController, IControllerInterface
    {
        public override void Connected(IInterfaceMember interfaceMember, IMember peer)
        {
            if (peer == this.VProperty)
            {
                // We know that the Connected message is only send after
                // the HookUp, so we can use the TargetC member

                var tcomp = interfaceMember.Binding.TargetC;
                // A binding to a scene port resolves through the port's descriptor to the owner of
                // the real property; any other target is restored directly.
                if (interfaceMember.Binding is VPropertyBinding && tcomp is Sys.IScenePort)
                {
                    VPropertyBinding b = (VPropertyBinding)interfaceMember.Binding;
                    VPortInterfacePropertyDescriptor desc = b.TargetP.PropertyDescriptor as VPortInterfacePropertyDescriptor;

                    if (desc != null && desc.Connection != null)
                    {
                        this.RestoreReferences(desc.Connection.RealProp.Owner);
                    }
                }
                else
                {
                    this.RestoreReferences(tcomp);
                }
            }

            base.Connected(interfaceMember, peer);
        }

        public override void RestoreReferences(IVComponent targetC)
        {
            IGraphControl ctrl = targetC as IGraphControl;
            if (ctrl != null) 
                ctrl.ValidateControllerProperty();

            base.RestoreReferences(targetC);
        }

        public override void Disconnected(IInterfaceMember interfaceMember, IMember peer)
        {
            if (peer == this.VProperty)
                ReleaseReferences();

            base.Disconnected(interfaceMember, peer);
        }

        public override void ReleaseReferences()
        {
            // Detaching the Disposed handler comes before the reference is dropped, while the
            // graph can still be reached.
            UnhookGraph();

            if (this.controlledGraph != null)
            {
                // The graph is asked to validate its controller property while the reference still
                // exists.
                this.controlledGraph.ValidateControllerProperty();
            }
            
            this.controlledGraph = null;

            base.ReleaseReferences();
        }

        private IGraphControl controlledGraph;
        private VController<IGraphController> vGraphCtrl;

        /// <summary>
        /// Returned by both SetValue overloads. It starts as stop at offset 0 and is updated by
        /// keyframes through SetLastValue while animating.
        /// </summary>
        private GCKFValue lastValue = new GCKFValue(GCKFType.Stop, 0.0f);
        internal void SetLastValue(GCKFValue value)
        {
            lastValue = value;
        }

        /// <summary>
        /// The frame that last played. SetLastPlayed returns true only when it changes, so a
        /// playing frame records lastValue once when it takes over.
        /// </summary>
        private GraphControllerKeyFrame lastPlayedGCKF;

        public GraphControllerChannel(Animation animation)
            : base(animation, typeof(IGraphController))
        {
        }
        public override ChannelBase CreateCloneInstance(Animation forAnimation)
        {
            return new GraphControllerChannel(forAnimation);
        }

        public override PropertyChannel Clone(IVComponent newTarget)
        {
            // The clone belongs to the same animation; CloneChannel fills it in for newTarget.
            GraphControllerChannel result = new GraphControllerChannel(this.Animation);
            CloneChannel(result, newTarget);
            return result;
        }

        public override ChannelStyle Style
        {
            get { return ChannelStyle.GraphController; }
        }

        protected override void OnDeserialization(object sender)
        {
            base.OnDeserialization(sender);
            // Once deserialized, the property is cast back to the controller type and given this
            // channel as its value.
            vGraphCtrl = this.VProperty as VController<IGraphController>;
            vGraphCtrl.SetValueByOwner(this);
        }

        #region IO Stuff
        protected override void Serialize(ISerializer serializer, StreamingContext context)
        {
            base.Serialize(serializer, context);
            serializer.WriteVersion(1);
            // Order and version must match Deserialize, which also re-hooks the graph's Disposed
            // event.
            serializer.Write(controlledGraph);
        }

        protected override void Deserialize(IDeserializer deserializer, StreamingContext context)
        {
            base.Deserialize(deserializer, context);
            deserializer.ReadVersion(1);
            controlledGraph = (IGraphControl)deserializer.ReadObject();
            HookGraph();
        }
        #endregion

        protected override void ChangeBinding(ChannelBase toChannel)
        {
            base.ChangeBinding(toChannel);
        }

        protected override void OnBindingChanged(VPropertyBinding b)
        {
            IGraphControl grctrl = b.TargetC as IGraphControl;

            if (grctrl != null)
            {
                grctrl.ValidateControllerProperty();
                this.UpdateAllKeyFrames();
            }
        }

        #region IChannel Members


        /// <summary>
        /// Pauses the graph before the base mutes the channel.
        /// </summary>
        public override void Mute()
        {
            if (ControlledGraph != null)
            {
                controlledGraph.Pause();
            }
            base.Mute();
        }
        #endregion

        protected override VProperty CreateVProperty()
        {
            vGraphCtrl = new VController<IGraphController>(BGroup.b, this.Animation, this);
            return vGraphCtrl;
        }

        #region IControllerInterface Members

        internal override KeyFrameCollection CreateControlPointCollection(Slice slice)
        {
            return new GraphControllerKeyFrameCollection(this, slice);
        }

        #endregion

        internal bool SetLastPlayed(GraphControllerKeyFrame gckf)
        {
            if (this.lastPlayedGCKF != gckf)
            {
                this.lastPlayedGCKF = gckf;
                return true;
            }
            return false;
        }

        /// <summary>
        /// Clearing the last played frame makes the next playing frame record its value again.
        /// </summary>
        public override object SetValue(object value)
        {
            SetLastPlayed(null);
            return lastValue;
        }

        /// <summary>
        /// With a state, the graph is scrubbed to the offset the state's marks agree on, if any.
        /// </summary>
        public override object SetValue(object value, State state)
        {
            SetLastPlayed(null);

            if (state != null)
            {
                float? offset = SeekFromState(state);

                if (offset != null && controlledGraph != null)
                {
                    controlledGraph.Scrub(offset.Value, false);
                }
            }

            return lastValue;
        }

        /// <summary>
        /// For each mark of the state, finds this channel's keyframe whose period contains the mark
        /// position and asks it for a seek offset. It starts at the first frame and steps by each
        /// nonzero FallInPeriod result until that returns 0. Marks that give no offset are skipped.
        /// Offsets 1.5 and 1.5 give 1.5, while 1.5 and 2.0 give null; a state with no offsets gives
        /// null.
        /// </summary>
        internal float? SeekFromState(State state)
        {
            float? offset = new float?();

            foreach (var mark in state.Marks)
            {
                GraphControllerKeyFrameCollection kfc
                    = mark.Slice.GetKeyFrameCollection(this) as GraphControllerKeyFrameCollection;

                if (kfc != null && kfc.Count > 0)
                {
                    GraphControllerKeyFrame ckf = (GraphControllerKeyFrame)kfc[0];
                    int fall = 0;

                    while ((fall = ckf.FallInPeriod(mark.Position)) != 0)
                    {
                        ckf = (GraphControllerKeyFrame)kfc[ckf.Index + fall];
                    }

                    if (ckf != null)
                    {
                        // The MEASURE_SEEK sender makes the keyframe return an offset instead of
                        // moving the graph.
                        object o = ckf.Animate(GraphControllerKeyFrame.MEASURE_SEEK, mark.Position, AnimateMode.Play, null);
                        if (o is float)
                        {
                            if (offset != null && (float)o != offset.Value)
                            {
                                offset = new float?();
                                break;
                            }
                            offset = (float)o;
                        }
                    }
                }
            }

            return offset;
        }

        public override string ToString()
        {
            string r = this.Animation.Name;
            if (r == null) r = "";
            return r;
        }

        void HookGraph()
        {
            if (this.controlledGraph != null)
            {
                this.controlledGraph.Disposed += controlledGraph_Disposed;
            }
        }

        void UnhookGraph()
        {
            if (this.controlledGraph != null)
            {
                this.controlledGraph.Disposed -= controlledGraph_Disposed;
            } 
        }

        public IGraphControl ControlledGraph
        {
            get
            {
                return controlledGraph;
            }
            set
            {
                // Only null-to-graph and graph-to-null changes are allowed; replacing one graph
                // with another throws, and setting the same value does nothing.
                if (this.controlledGraph != value)
                {
                    if (this.controlledGraph == null && value != null)
                    {
                        this.controlledGraph = value;
                        HookGraph();
                    }
                    else if (this.controlledGraph != null && value == null)
                    {
                        UnhookGraph();
                        this.controlledGraph = null;
                    }
                    else
                    {
                        throw new InvalidOperationException(Resources.E20009);
                    }
                }
            }
        }

        public void UpdateAllKeyFrames()
        {
            foreach(Slice sl in this.Animation.Slices)
            {
                // A failure in one slice is swallowed, so the remaining slices still update.
                try
                {
                    GraphControllerKeyFrameCollection gckf = sl.GetKeyFrameCollection(this) as GraphControllerKeyFrameCollection;

                    if (gckf != null)
                    {
                        gckf.UpdateAllKeyFrames();
                    }
                }
                catch { }
            }
        }

        private void controlledGraph_Disposed(object sender, EventArgs e)
        {
            
            // Setting null unhooks this handler before the keyframes are refreshed.
            ControlledGraph = null;
            try
            {
                UpdateAllKeyFrames();
            }
            catch { }
        }
    }
}
