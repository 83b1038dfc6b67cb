/*
 * Receives OSC messages over UDP and turns those addressed to this node into node values and a
 * "Message" event. A single static OscDispatcher is shared by all instances. Each node subscribes
 * to its Element event and matches elements against its configured Address, or, when Address is
 * empty, against a path built from its names in the component hierarchy. The Port and MulticastIP
 * settings select a VResNetReader resource, built by NetReaderRG, which registers its reader with
 * the dispatcher. A match goes to the virtual GetValues and sets a flag. The next validation of
 * the internal-state group then purges the dispatcher once per round trip, calls ValidateValues
 * and queues the event.
 */
using System;
using System.Drawing.Design;
using System.Runtime.CompilerServices;
using System.Runtime.Serialization;

using DirectX = Microsoft.DirectX;

using Zalrafen.Kernel.Gfx;
using Zalrafen.Kernel.CModel;
using Zalrafen.Kernel.IO;
using Zalrafen.OSC;
using System.ComponentModel;
using Zalrafen.Kernel;

namespace DeviceIO
{
    /// <summary>
    /// Base OSC input node; the typed subclasses keep this receive path and override GetValues to
    /// copy the message arguments into their own values.
    /// </summary>
    [Serializable, VToolBoxItem("OSC Input", "", "Icons.OSC_IN.png", "Zalrafen.Nodes.Design", 
        BaseItem = typeof(DeviceIO.OSCBaseIO), ParentItem = typeof(DeviceIO.OSCBaseIO)),
     ClassIcon("Icons.OSC_IN.png", "Zalrafen.Nodes.Design"), EditorBrowsable(EditorBrowsableState.Advanced), 
     Sort(320),
     Category("I/O")]

    public class OSCBase : DeviceIO.OSCBaseIO, Zalrafen.Kernel.CModel.IValueGenerator
    {
        protected override VEdition Edition
        {
            get
            {
                return VEdition.PRO;
            }
        }

        /// <summary>
        /// Adds Value (port, multicast and address settings) and DeviceIOInternalState (the check
        /// for received messages), the two groups ValidateComponent2 handles here.
        /// </summary>
        protected override BGroup InputGroups
        {
            get
            {
                return base.InputGroups | BGroup.Value | BGroup.DeviceIOInternalState;
            }
        }

        /// <summary>
        /// UDP port given to the reader, limited to 1..65535 with 7000 as default; _Port belongs to
        /// the Value group, whose validation requests a reader for the current port.
        /// </summary>
        [Sort(10), Category("OSC"), DefaultValue(7000), MinMax(1, 65535), VBindable]
        public int Port
        {
            get
            {
                return this._Port.Value;
            }
            set
            {
                this._Port.SetValue(value);
            }
        }
        protected VInt32 _Port;

        /// <summary>
        /// Optional multicast address for the reader; null is stored as "", and ValidateComponent2
        /// turns "" back into null when building the reader parameters.
        /// </summary>
        [Sort(20), Category("OSC"), DefaultValue(""), VBindable, TextEditor(VTextType.OneLine, false),
        Editor("Zalrafen.Designer.TextTypeEditor, Zalrafen.Designer", typeof(UITypeEditor))]
        public string MulticastIP
        {
            get
            {
                return this._MulticastIP.Value;
            }
            set
            {
                if (value == null)
                    value = "";
                this._MulticastIP.SetValue(value);
            }
        }
        protected VString _MulticastIP;

        [Sort(30), Category("OSC"), DefaultValue(""), VBindable, TextEditor(VTextType.OneLine, false),
        Editor("Zalrafen.Designer.TextTypeEditor, Zalrafen.Designer", typeof(UITypeEditor))]
        public string Address
        {
            get
            {
                return this._Address.Value;
            }
            // Normalizes the address: null becomes "", and a non-empty value without a leading
            // slash gets one, so "mixer/fader" is stored as "/mixer/fader".
            set
            {
                if (value == null)
                    value = "";
                else
                    if (value != "" && !value.StartsWith("/"))
                        value = "/" + value;
                // A value that fails OscElement.ValidateServerAddress is only logged; it is still
                // stored below and used for matching.
                if (value != "")
                {
                    try
                    {
                        OscElement.ValidateServerAddress(value);
                    }
                    catch (Exception ex)
                    {
                        VLog.Error("OSC", "Invalid OSC Address", ex);
                    }
                }
                this._Address.SetValue(value);
            }
        }
        protected VString _Address;


        /// <summary>
        /// Event queued after newly matched values have been applied; it belongs to the Events
        /// group.
        /// </summary>
        VStaticEvent _Message;

        
        #region NetReader

        /// <summary>
        /// Resource wrapping one NetReader; while it holds a reader, that reader is registered with
        /// the shared dispatcher, and it is unregistered again on replacement or disposal.
        /// </summary>
        protected class VResNetReader : VResource
        {
            /// <summary>
            /// Static, so every reader and every OSC node uses this one dispatcher; nodes subscribe
            /// to its Element event.
            /// </summary>
            public static OscDispatcher DISPATCHER = new OscDispatcher();
            /// <summary>
            /// Round trip of the last purge; it starts at 0, so a first call with round trip 0 does
            /// not purge.
            /// </summary>
            private static uint lastRoundTrip;
            /// <summary>
            /// Purges at most once per round trip: the first node validated in a new round trip
            /// runs it, and later calls with the same value return at once. lastRoundTrip is
            /// updated before the purge, so a purge that throws is logged and not retried in that
            /// round trip.
            /// </summary>
            public static void Purge(uint roundTrip)
            {
                if (lastRoundTrip != roundTrip)
                {
                    lastRoundTrip = roundTrip;
                    try
                    {
                        DISPATCHER.Purge();
                    }
                    catch (Exception exception)
                    {
                        VLog.Error("OSC Purge", "Error purging messages", exception);
                    }
                }
            }

            /// <summary>
            /// Null when the reader could not be created or has been released; IsValid and IsAlive
            /// then report false.
            /// </summary>
            NetReader netReader = null;

            public override object Value
            {
                get
                {
                    return this.netReader;
                }
            }

            /// <summary>
            /// Disposes and unregisters the reader before the base cleanup and leaves netReader
            /// null, so a second call does nothing here.
            /// </summary>
            protected override void DisposeResource()
            {
                if (netReader != null)
                {
                    netReader.Dispose();
                    DISPATCHER.RemoveNetReader(netReader);
                    netReader = null;
                }
                base.DisposeResource();
            }

            public override bool IsValid
            {
                get { return netReader != null; }
            }

            public override bool IsAlive
            {
                get
                {
                    return netReader != null;
                }
            }

            /// <summary>
            /// A null reader is accepted; NetReaderRG passes one when UdpReader construction fails.
            /// </summary>
            public VResNetReader(VResourceManager resManager, NetReader netReader)
                : base(resManager, null, typeof(NetReader))
            {
                SetNetReader(netReader);
            }

            /// <summary>
            /// Replaces the reader under the dispatcher lock: the old one is disposed and
            /// unregistered first, then the new one, if any, is registered. Passing null just
            /// releases the current reader.
            /// </summary>
            public void SetNetReader(NetReader netReader)
            {
                lock (DISPATCHER)
                {
                    if (this.netReader != null)
                    {
                        this.netReader.Dispose();
                        DISPATCHER.RemoveNetReader(this.netReader);
                        this.netReader = null;
                    }

                    this.netReader = netReader;

                    if (this.netReader != null)
                        DISPATCHER.AddNetReader(this.netReader);
                }
            }

        }

        protected VResNetReader resNetReader;
        /// <summary>
        /// Parameter set for GetResource: the port plus the multicast address, null for none.
        /// ToString gives "OSC NetReader 7000", or the port followed by the address when a
        /// multicast address is set.
        /// </summary>
        private struct NetReaderPS
        {
            public int Port;
            public string MulticastAddr;
            public NetReaderPS(int Port, string MulticastAddr)
            {
                this.Port = Port;
                this.MulticastAddr = MulticastAddr;
            }
            public override string ToString()
            {
                if (MulticastAddr != null)
                    return string.Format("OSC NetReader {0} {1}", Port, MulticastAddr);
                else
                    return string.Format("OSC NetReader {0}", Port);
            }
        }

        /// <summary>
        /// Stateless generator shared through SINGLETON that turns a NetReaderPS into a
        /// VResNetReader.
        /// </summary>
        private class NetReaderRG : IResourceGenerator
        {
            #region IResourceGenerator Members

            public static readonly NetReaderRG SINGLETON = new NetReaderRG();
            /// <summary>
            /// parameterSet must be a NetReaderPS or the cast throws. When reuse is a
            /// VResNetReader, its reader is disposed and unregistered before the new one is built.
            /// A new wrapper is always returned, never reuse itself.
            /// </summary>
            public VResource GenerateResource(IVComponent creator, VResourceManager manager, VResource reuse, ValueType parameterSet, VDevice device)
            {
                NetReaderPS ps = (NetReaderPS)parameterSet;

                NetReader reader = null;
                try
                {
                    if (reuse != null && reuse is VResNetReader)
                        ((VResNetReader)reuse).SetNetReader(null);

                    // If this throws, the error is logged, reader stays null and the returned
                    // wrapper holds no reader, so IsValid is false.
                    reader = new UdpReader(ps.Port, ps.MulticastAddr);
                }
                catch (Exception ex)
                {
                    VLog.Error("OSC", "Couldn't initialize OSC NetReader", ex);
                }
                return new VResNetReader(manager, reader);
            }

            #endregion
        }

        #endregion

        #region Constructor / Deconstructor

        /// <summary>
        /// Creates the settings with their defaults (port 7000, empty multicast and address) and
        /// subscribes this node to the shared dispatcher.
        /// </summary>
        public OSCBase(VSite site, string name)
            : base(site, name)
        {
            _Port = new VInt32(BGroup.Value, this, 7000);
            _MulticastIP = new VString(BGroup.Value, this, "");
            _Address = new VString(BGroup.Value, this, "");
            _Message = new VStaticEvent(BGroup.Events, this, "Message", "OSC");  // "Message" is unlocalized on purpose!

            VResNetReader.DISPATCHER.Element += this.DISPATCHER_Element;
        }

        /// <summary>
        /// Unsubscribes before base disposal so the static dispatcher no longer holds or calls this
        /// node.
        /// </summary>
        protected override void Dispose(bool disposing)
        {
            VResNetReader.DISPATCHER.Element -= DISPATCHER_Element;

            base.Dispose(disposing);
        }

        #endregion

        #region Serialize / Deserialize

        /// <summary>
        /// Writes version 1, then Port, MulticastIP, Address and Message; Deserialize reads them
        /// back in this same order.
        /// </summary>
        protected override void Serialize(ISerializer serializer, StreamingContext context)
        {
            base.Serialize(serializer, context);
            serializer.WriteVersion(1);
            serializer.Write(_Port);
            serializer.Write(_MulticastIP);
            serializer.Write(_Address);
            serializer.Write(_Message);

        }

        /// <summary>
        /// Reads the fields in the order Serialize wrote them, then subscribes to the dispatcher.
        /// </summary>
        protected override void Deserialize(IDeserializer deserializer, StreamingContext context)
        {
            base.Deserialize(deserializer, context);
            deserializer.ReadVersion(1);
            _Port = (VInt32)deserializer.ReadObject();
            _MulticastIP = (VString)deserializer.ReadObject();
            _Address = (VString)deserializer.ReadObject();

            _Message = (VStaticEvent)deserializer.ReadObject();

            VResNetReader.DISPATCHER.Element += this.DISPATCHER_Element;
        }

        #endregion

        /// <summary>
        /// Handles the two groups this class adds, then passes the possibly widened groups on to
        /// the base.
        /// </summary>
        protected override BGroup ValidateComponent2(VRenderer renderer, VDevice device, BGroup groups)
        {
            if ((groups & BGroup.Value) != 0)
            {
                int port = this._Port.Value;
                string mc = this._MulticastIP.Value;
                string adr = this._Address.Value;
                // Empty strings mean "not set": an empty multicast becomes null for the reader,
                // and an empty address makes DISPATCHER_Element fall back to the hierarchy path.
                if (mc == "")
                    mc = null;
                if (adr == "")
                    adr = null;
                this.address = adr;
                resNetReader = (VResNetReader)renderer.ResourceManager.GetResource(this, resNetReader,
                    NetReaderRG.SINGLETON, new NetReaderPS(port, mc), null); 
            }

            if ((groups & BGroup.DeviceIOInternalState) != 0)
            {
                // Runs the once-per-round-trip purge.
                VResNetReader.Purge(renderer.RoundTrip);

                // Set by DISPATCHER_Element after a match: the subclass's ValidateValues runs, the
                // Events group is added and Message is queued.
                if (newValues)
                {
                    groups = ValidateValues(renderer, device, groups);
                    groups |= BGroup.Events;
                    _Message.EnqueueFire(EventArgs.Empty);
                }
                // Cleared here, so several matches between two validations queue Message only
                // once.
                newValues = false;
            }

            return base.ValidateComponent2(renderer, device, groups);
        }

        #region Filter & Receive Messages

        /// <summary>
        /// Configured address, or null when Address is empty; it is set in ValidateComponent2, so a
        /// new Address takes effect only after the Value group is validated.
        /// </summary>
        string address;

        /// <summary>
        /// Prefixes each name from this node upward with "/", stopping below the top component. A
        /// node "Fader" under "Mixer" under the root gives "/Mixer/Fader", and a node with no
        /// parent gives "".
        /// </summary>
        protected string GetHierarchyAddress()
        {
            IVComponent n = this;
            string ret = "";
            while (n.Parent != null)
            {
                ret = "/" + n.Name + ret;
                n = n.Parent;
            }
            return ret;
        }

        /// <summary>
        /// Set by DISPATCHER_Element; read and cleared in ValidateComponent2.
        /// </summary>
        bool newValues = false;


        /// <summary>
        /// Called by the shared dispatcher for each element it delivers; every subscribed node
        /// tests the element against its own address and ignores it while Deactivated.
        /// </summary>
        void DISPATCHER_Element(OscDispatcher dispatcher, OscElement element)
        {
            if (!Deactivated)
            {
                string adr = (address != null) ? address : GetHierarchyAddress();
                if (element.Match(adr))
                {
                    // Arguments are copied at once; newValues defers the event to the next
                    // validation.
                    GetValues(element);
                    newValues = true;
                }
            }
        }

        /// <summary>
        /// Hook for subclasses to react to new values; here groups is returned unchanged.
        /// </summary>
        protected virtual BGroup ValidateValues(VRenderer renderer, VDevice device, BGroup groups)
        {
            return groups;
        }

        /// <summary>
        /// Hook for copying the element's arguments into the node's values; the base keeps none.
        /// </summary>
        protected virtual void GetValues(OscElement element)
        {
        }

        #endregion



    }
}
