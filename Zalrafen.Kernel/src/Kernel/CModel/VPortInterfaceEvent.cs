/*
 * A dynamic event on a port that acts as an interface proxy. Connect exposes one inner member as a
 * VExposedEvent, and while connected, changes to the name, tab name, category and description are
 * mirrored onto that exposed event. Connect and Disconnect keep the status field and the exposed
 * event's back reference in step. Connection state is not serialized: status resets to
 * Disconnected on load, so Connect must be called again. Inner events are forwarded to the owner
 * only when it is a ScenePortBase.
 */
using System;
using System.ComponentModel;
using Zalrafen.Kernel.IO;
using System.Runtime.Serialization;
using Zalrafen.Kernel.Gfx;
namespace Zalrafen.Kernel.CModel
{
    public class VPortInterfaceEvent : VDynamicEvent, IInterfaceMember, IMethodEventAttributes
    {
        public bool IsFixedInterface { get { return false; } }

        public VPortInterfaceEvent(CModel.BGroup bGroup, IVComponent owner)
            : base (bGroup, owner)
        {
            // Until Connect succeeds, connectedTo is null and the setters below change only this
            // event.
            this.status = VInterfaceMemberStatus.Disconnected;            
        }

        
        //
        // Methods that pass interface status attributes to proxy
        //


        public override string Name
        {
            set
            {
                // The base value is set first, then copied, so the exposed event keeps the same
                // name as the proxy.
                base.Name = value;
                if (connectedTo != null)
                    connectedTo.Name = value;
            }
        }
        public override void SetTabName(string value)
        {
            base.SetTabName(value);
            if (connectedTo != null)
                connectedTo.SetTabName(value);
        }
        public override string Category
        {
            set
            {
                base.Category = value;
                if (connectedTo != null)
                    connectedTo.Category = value;

            }
        }
        public override string Description
        {
            set
            {
                base.Description = value;
                if (connectedTo != null)
                    connectedTo.Description = value;
            }
        }

        protected override void Serialize(ISerializer serializer, StreamingContext context)
        {
            base.Serialize(serializer, context);
            // Version 1 writes no fields of its own, so the link to the exposed event is lost on
            // save.
            serializer.WriteVersion(1);
        }

        protected override void Deserialize(IDeserializer deserializer, StreamingContext context)
        {
            base.Deserialize(deserializer, context);
            var version =deserializer.ReadVersion(1);

            // connectedTo is not restored, so status is reset to match it.
            this.status = VInterfaceMemberStatus.Disconnected;
        }


        public VInterfaceMemberStatus InterfaceMemberStatus { get { return this.status; } }
        public VInterfaceMemberType InterfaceMemberType { get { return VInterfaceMemberType.Method; } }
        public Type InterfaceMemberSubType { get { return null; } }


        /// <summary>
        /// Returns false because no conversion is needed.
        /// </summary>
        public bool MakeInterface()
        {
            // We are already an interface type.
            return false;
        }

        public void UnmakeInterface()
        {
            // Disconnecting first clears the exposed event's back reference and status before the
            // proxy is disposed and the site is marked as needing a save.
            this.Disconnect();

            // Chop us off.

            this.Owner.Site.NeedSave = true;
            ((IDisposable)this).Dispose();
        }


        public bool Connect(IMember inner, bool justTest)
        {
            // Any status other than Connected allows a connection; with justTest set, it reports
            // true without changing anything.
            if (this.status != VInterfaceMemberStatus.Connected)
            {
                if (justTest)
                    return true;

                // If Expose does not give a VExposedEvent, true is still returned but status stays
                // unchanged.
                var exposed = inner.Expose(null) as VExposedEvent;
                if (exposed != null)
                {
                    // The exposed event takes the proxy's name, so later renames stay consistent.
                    exposed.Name = this.Name;

                    this.connectedTo = exposed;
                    this.status = VInterfaceMemberStatus.Connected;

                    exposed.ConnectedPortProxy = this;
                    exposed.InterfaceMemberStatus = VInterfaceMemberStatus.Connected;
                }

                return true;
            }
            // False only when already connected.
            return false;
        }

        public void Disconnect()
        {
            // Does nothing unless currently connected.
            if (this.status == VInterfaceMemberStatus.Connected)
            {
                if (this.connectedTo != null)
                {
                    this.connectedTo.ConnectedPortProxy = null;
                    // The exposed event goes back to status No, while the proxy itself becomes
                    // Disconnected.
                    this.connectedTo.InterfaceMemberStatus = VInterfaceMemberStatus.No;
                }

                this.connectedTo = null;
                this.status = VInterfaceMemberStatus.Disconnected;
            }
        }

        public IMember ConnectedTo { get { return this.connectedTo; } }


        //
        // Wrapper to access underlying non virtual props
        //
        // as we still need the vprop's name, category, etc, we call the old methods        

        //
        // Private
        //

        public string _Name { get { return this.Name; } }
        /// <summary>
        /// These return the current property values, the same values that are forwarded to the
        /// exposed event.
        /// </summary>
        public string _Category { get { return this.Category; } }
        public string _TabName { get { return this.TabName; } }
        public string _Description { get { return this.Description; } }



        private VInterfaceMemberStatus status;
        private VExposedEvent connectedTo;
    
        #region EventFired

        internal void InnerEventFired(EventArgs e, IRenderItem renderItem, EventFiredEventHandler EventFired)
        {
            // Passes this proxy as the source, so the port can tell which interface event fired;
            // for any other owner type, nothing happens.
            if (owner is Sys.ScenePortBase)
                ((Sys.ScenePortBase)owner).InnerEventFired(this, e, renderItem);
        }

        #endregion
    }
}
