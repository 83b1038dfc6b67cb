/*
 * Models a method port on an interface that can be bound to one exposed inner method. Connect
 * exposes the inner member, gives it this port's name and marks both sides as connected. While
 * connected, changes here to Name, Category, Description or tab name are copied to the exposed
 * method. Disconnect clears the link on both sides. The connection is not stored: serialization
 * writes only a version, and deserializing always starts disconnected.
 */
namespace Zalrafen.Kernel.CModel
{
    using Zalrafen.Kernel.IO;
    using System.Runtime.Serialization;
    using System.ComponentModel;

    public class VPortInterfaceMethod : VDynamicMethod, IInterfaceMember, IMethodEventAttributes
    {
        #region --  Fields (2) --

        private VInterfaceMemberStatus status;
        private VExposedMethod connectedTo;

        #endregion -- Fields --

        #region --  Properties (2) --

        public bool IsFixedInterface { get { return false; } }

        public override string Name
        {
            set
            {
                // The base value is set first and then copied to the exposed method, but only
                // while a connection exists.
                base.Name = value;
                if (this.connectedTo != null)
                {
                    this.connectedTo.Name = value;
                }
            }
        }

        public override void SetTabName(string value)
        {
            base.SetTabName(value);
            if (this.connectedTo != null)
            {
                this.connectedTo.SetTabName(value);
            }
        }


        public override string Category
        {
            set
            {
                base.Category = value;
                if (this.connectedTo != null)
                {
                    this.connectedTo.Category = value;
                }
            }
        }

        public override string Description
        {
            set
            {
                base.Description = value;
                if (this.connectedTo != null)
                {
                    this.connectedTo.Description = value;
                }
            }
        }
        #endregion -- Properties --

        #region -- Constructor (1) --

        public VPortInterfaceMethod(BGroup bGroup, IVComponent owner)
            : base(bGroup, owner)
        {
            this.status = VInterfaceMemberStatus.Disconnected;
        }

        #endregion -- Constructor --

        #region -- (De)-Serialization --

        protected override void Serialize(ISerializer serializer, StreamingContext context)
        {
            base.Serialize(serializer, context);
            serializer.WriteVersion(1);
        }

        protected override void Deserialize(IDeserializer deserializer, StreamingContext context)
        {
            base.Deserialize(deserializer, context);
            deserializer.ReadVersion(1);

            // The connection is not restored from the stream, so a loaded port has to be connected
            // again.
            this.status = VInterfaceMemberStatus.Disconnected;
        }

        #endregion -- (De)-Serialization --

        #region -- IVInterfaceMember Members --

        public VInterfaceMemberStatus InterfaceMemberStatus { get { return this.status; } }

        public VInterfaceMemberType InterfaceMemberType { get { return VInterfaceMemberType.Method; } }

        public System.Type InterfaceMemberSubType { get { return null; } }

        /// <summary>
        /// Always returns false and changes nothing.
        /// </summary>
        public bool MakeInterface()
        {
            return false;
        }

        public void UnmakeInterface()
        {
            // Disconnect runs before Dispose so the exposed method's back-reference to this port
            // is cleared first.
            this.Disconnect();
            this.Owner.Site.NeedSave = true;
            ((System.IDisposable)this).Dispose();
        }

        public bool Connect(IMember inner, bool justTest)
        {
            // Returns false if already connected. With justTest set, returns true without changing
            // anything.
            if (this.status != VInterfaceMemberStatus.Connected)
            {
                if (justTest)
                {
                    return true;
                }

                // If Expose does not give a VExposedMethod, the port stays disconnected, yet the
                // call still returns true.
                VExposedMethod m = inner.Expose(null) as VExposedMethod;

                if (m != null)
                {
                    // The inner method takes this port's current name. Later renames reach it
                    // through the Name setter.
                    m.Name = this.Name;
                    this.connectedTo = m;
                    this.status = VInterfaceMemberStatus.Connected;
                    m.ConnectedPortProxy = this;
                    m.InterfaceMemberStatus = VInterfaceMemberStatus.Connected;
                }

                return true;
            }

            return false;
        }

        public void Disconnect()
        {
            // Does nothing unless connected. The exposed side's status is set to No, while this
            // port's status becomes Disconnected.
            if (this.status == VInterfaceMemberStatus.Connected)
            {
                if (this.connectedTo != null)
                {
                    this.connectedTo.ConnectedPortProxy = null;
                    this.connectedTo.InterfaceMemberStatus = VInterfaceMemberStatus.No;
                }

                this.connectedTo = null;
                this.status = VInterfaceMemberStatus.Disconnected;
            }
        }

        public IMember ConnectedTo { get { return this.connectedTo; } }

        #endregion -- IVInterfaceMember Members --

        /// <summary>
        /// These prefixed getters return the same values as the matching unprefixed properties.
        /// </summary>
        public string _Name { get { return Name; } }
        public string _Category { get { return Category; } }
        public string _TabName { get { return TabName; } }
        public string _Description { get { return Description; } }
    }
}
