/*
 * Receives OSC messages over UDP and routes those matching a configured or hierarchy-derived
 * address to this component, whose subclasses turn them into values. A change in BGroup.A makes
 * ValidateComponent2 request a VResNetReader from the resource manager; its generator opens a
 * UdpReader, and the resource registers it with one static OscDispatcher shared by every instance.
 * Every OSCBase subscribes to that dispatcher's ElementEx event, and its handler keeps only
 * elements whose address matches and whose reader belongs to its own resource, calling GetValues
 * and setting newValues. The next BGroup.Z validation purges the dispatcher once per round trip,
 * lets the subclass apply values through ValidateValues, adds BGroup.z and fires the Message
 * event.
 */
using System;
using Zalrafen.Kernel.CModel;
using Zalrafen.Kernel.IO;
using Zalrafen.OSC;
using Zalrafen.Kernel;
using Zalrafen.Kernel.Sys;
using Zalrafen.Kernel.Tools;
using Zalrafen.Kernel.Gfx;
using System.ComponentModel;
using System.Drawing.Design;

namespace Zalrafen.DeviceIO
{
    [MetaData]
    public class OSCBase : OSCBaseIO, IValueGenerator, IManagedCategories
    {
        #region OSC input resource

        /// <summary>
        /// Parameter set that identifies a reader resource by port and optional multicast address;
        /// a null MulticastAddr selects the plain form of both name strings.
        /// </summary>
        private struct NetReaderPS : IResourcePSName
        {
            public int Port;
            public string MulticastAddr;

            public NetReaderPS(int Port, string MulticastAddr)
            {
                this.Port = Port;
                this.MulticastAddr = MulticastAddr;
            }

            [Localizable(false)]
            public override string ToString()
            {
                // Example: Port 7000 with no multicast address gives "OSC NetReader 7000"; with an
                // address, the address is appended after the port.
                if (MulticastAddr != null)
                    return string.Format("OSC NetReader {0} {1}", Port, MulticastAddr);
                else
                    return string.Format("OSC NetReader {0}", Port);
            }

            public string GetResourcePSName()
            {
                // Name shown for the resource, e.g. "OSC Input 7000", or with multicast the
                // address before the port, as in "OSC Input <addr>: 7000".
                if (MulticastAddr != null)
                    return string.Format("OSC Input {0}: {1}", MulticastAddr, Port);
                else
                    return string.Format("OSC Input {0}", Port);

            }
        }

        /// <summary>
        /// Stateless generator used through SINGLETON; it always returns a fresh VResNetReader
        /// rather than handing back the passed-in one.
        /// </summary>
        private class NetReaderRG : IResourceGenerator
        {
            public VResource GenerateResource(IVComponent creator, VResourceManager manager, VResource reuse, ValueType parameterSet, Zalrafen.Kernel.Gfx.VDevice device)
            {
                var ps = (NetReaderPS)parameterSet;

                NetReader netReader = null;
                try
                {
                    // Detaching the reused resource's reader disposes it and removes it from the
                    // dispatcher before a replacement UdpReader is created for the new parameters.
                    if (reuse != null && reuse is VResNetReader)
                        ((VResNetReader)reuse).SetNetReader(null);

                    // The port is passed negated to UdpReader; the multicast address may be null.
                    netReader = new UdpReader(-ps.Port, ps.MulticastAddr);
                }
                catch (Exception ex)
                {
                    // On failure the error is logged without a popup and netReader stays null, so
                    // the returned resource reports IsValid and IsAlive as false; an empty
                    // multicast address is shown as "<localhost>" in the message.
                    string ma = ps.MulticastAddr;
                    if (string.IsNullOrEmpty(ma))
                        ma = "<localhost>";
                    string Msg = string.Format(SR.E20839, ma, ps.Port);
                    VLog.Error(creator, Msg, ex, VPopup.Never);
                }

                return new VResNetReader(manager, netReader);
            }

            public MemoryPools ResourceMemoryPool
            {
                get
                {
                    return MemoryPools.System;
                }
            }

            public PerfMon.Token PerformanceToken
            {
                get { return VResourceManager.VResMiscToken; }
            }

            public static readonly NetReaderRG SINGLETON = new NetReaderRG();
        }

        /// <summary>
        /// Implementation of the resource logic for a netreader.
        /// </summary>
        internal class VResNetReader : VResource
        {
            /// <summary>
            /// Swaps the wrapped reader under the dispatcher lock: the old reader is disposed and
            /// unregistered, the new one registered, and generation is incremented even when both
            /// are null, so every call counts as a change.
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

                    generation++;
                }
            }

            /// <summary>
            /// Shared by all readers and all OSCBase instances; it also serves as the lock object
            /// for reader registration.
            /// </summary>
            public static OscDispatcher DISPATCHER = new OscDispatcher();
            private static uint lastRoundTrip = 0;

            /// <summary>
            /// Called by every OSCBase on BGroup.Z validation, but the static lastRoundTrip lets
            /// only the first call per round trip purge; e.g. ten components validating in round
            /// trip 5 trigger a single Purge. Exceptions from Purge are logged, not propagated.
            /// </summary>
            public static void Purge(uint roundTrip)
            {
                // Purge
                if (lastRoundTrip != roundTrip)
                {
                    lastRoundTrip = roundTrip;
                    try
                    {
                        DISPATCHER.Purge();
                    }
                    catch (Exception ex)
                    {
                        VLog.Error(SR.OSC_Module, SR.E20838, ex, VPopup.Never);
                    }
                }
            }

            private NetReader netReader;

            #region dispose managerment

            /// <summary>
            /// Disposes and unregisters the reader before the base disposal, mirroring the first
            /// half of SetNetReader.
            /// </summary>
            protected override void DisposeResourceInternal()
            {
                if (netReader != null)
                {
                    netReader.Dispose();
                    DISPATCHER.RemoveNetReader(netReader);
                    netReader = null;
                }

                base.DisposeResourceInternal();
            }

            #endregion

            #region Resource Implementation

            public override object Value
            {
                get
                {
                    return netReader;
                }
            }

            public override bool IsValid
            {
                get
                {
                    // A resource whose UdpReader could not be created holds a null reader and is
                    // therefore neither valid nor alive.
                    return netReader != null;
                }
            }

            public override bool IsAlive
            {
                get
                {
                    return netReader != null;
                }
            }

            public NetReader NetReader
            {
                get { return netReader; }
            }

            public override ResourceInfo ResourceInformation
            {
                get
                {
                    string s = null;
                    // When ParameterSet is a NetReaderPS, its GetResourcePSName supplies the
                    // display name; otherwise the name is null.
                    if (ParameterSet is IResourcePSName)
                        s = ((IResourcePSName)ParameterSet).GetResourcePSName();

                    return new ResourceInfo(ResourceCategories.Data, s);
                }

            }

            public override ResourceMemoryLoad ResourceMemoryUse
            {
                get
                {
                    // No reader means no memory load; an existing reader's use is not measured.
                    if (netReader == null)
                        return ResourceMemoryLoad.None;

                    return ResourceMemoryLoad.Unknown;
                }
            }

            #endregion

            public VResNetReader(VResourceManager resManager, NetReader netReader) : base(resManager, null)
            {
                // Registers the reader with the dispatcher immediately; a null reader only bumps
                // generation.
                SetNetReader(netReader);
            }
        }
        #endregion
        #region Properties

        protected VInt32 _Port;

        [VBindable]
        [VCategory("OSC")]
        [DefaultValue(7000)]
        [MinMax(1, 65535)]
        [Sort(10, 0)]
        public int Port
        {
            get { return _Port.Value; }
            set { _Port.SetValue(value); }
        }

        protected VString _MulticastIP;

        [VBindable]
        [VCategory("OSC")]
        [DefaultValue("")]
        [Sort(20, 0)]
        [TextEditor(VTextType.PlainSingleLine, false)]
        [Editor("Zalrafen.Designer.TextTypeEditor, Zalrafen.Designer", typeof(UITypeEditor))]
        public string MulticastIP
        {
            get { return _MulticastIP.Value; }
            set
            {
                // Null is stored as an empty string, and ValidateComponent2 turns an empty value
                // into null, meaning no multicast group.
                if (value == null)
                    value = "";

                _MulticastIP.SetValue(value);
            }
        }

        protected VString _Address;

        [Localizable(false)]
        [VBindable]
        [VCategory("OSC")]
        [DefaultValue("")]
        [Sort(30, 0)]
        [TextEditor(VTextType.PlainSingleLine, false)]
        [Editor("Zalrafen.Designer.TextTypeEditor, Zalrafen.Designer", typeof(UITypeEditor))]
        public string Address
        {
            get { return _Address.Value; }
            set
            {
                // Null becomes "", and a missing leading slash is added, so "fader/1" is stored as
                // "/fader/1".
                if (value == null)
                    value = "";
                else if (value != "" && !value.StartsWith("/"))
                    value = "/" + value;

                if (value != "")
                {
                    try
                    {
                        // An invalid address is logged but still stored; the setter never rejects
                        // a value.
                        OscElement.ValidateServerAddress(value);
                    }
                    catch(Exception ex)
                    {
                        VLog.Error(this, SR.E20835, ex, VPopup.Never);
                    }
                }

                _Address.SetValue(value);
            }
        }

        #endregion

        #region Serialization

        public OSCBase(VSite site, string name) : base(site, name)
        {
            _Port = new VInt32(BGroup.A, this, 7000);
            _MulticastIP = new VString(BGroup.A, this, "");
            _Address = new VString(BGroup.A, this, "");
            _Message = new VStaticEvent(BGroup.z, this, "Message", "OSC");

            // Subscribes to the shared dispatcher so this component sees elements from every
            // reader; Dispose removes the handler.
            VResNetReader.DISPATCHER.ElementEx += DISPATCHER_Element;
        }

        protected override void Dispose(bool disposing)
        {
            VResNetReader.DISPATCHER.ElementEx -= DISPATCHER_Element;

            base.Dispose(disposing);
        }

        protected override void Serialize(ISerializer serializer, System.Runtime.Serialization.StreamingContext context)
        {
            base.Serialize(serializer, context);
            serializer.WriteVersion(1);
            serializer.Write(_Port);
            serializer.Write(_MulticastIP);
            serializer.Write(_Address);
            serializer.Write(_Message);
        }

        protected override void Deserialize(IDeserializer deserializer, System.Runtime.Serialization.StreamingContext context)
        {
            base.Deserialize(deserializer, context);
            deserializer.ReadVersion(1);
            _Port = (VInt32)deserializer.ReadObject();
            _MulticastIP = (VString)deserializer.ReadObject();
            _Address = (VString)deserializer.ReadObject();
            _Message = (VStaticEvent)deserializer.ReadObject();

            // Deserialize also subscribes, so a component restored from a stream receives elements
            // too.
            VResNetReader.DISPATCHER.ElementEx += DISPATCHER_Element;
        }

        #endregion

        #region VComponent members

        /// <summary>
        /// resNetReader and address are set by ValidateComponent2 and read by DISPATCHER_Element;
        /// newValues is set by that handler and cleared on BGroup.Z validation.
        /// </summary>
        internal VResNetReader resNetReader;
        private string address = null;
        private bool newValues = false;

        protected override BGroup InputGroups
        {
            get
            {
                return base.InputGroups | BGroup.A | BGroup.Z;
            }
        }

        protected override BGroup ValidateComponent2(VRenderer renderer, VDevice device, BGroup groups)
        {
            if ((groups & BGroup.A) != 0)
            {
                int port = _Port.Value;
                string muAddr = _MulticastIP.Value;
                string address = _Address.Value;

                // Empty strings from the properties become null: a null multicast address selects
                // the plain reader parameters, and a null address makes the handler fall back to
                // the hierarchy path.
                if (muAddr == "")
                    muAddr = null;

                if (address == "")
                    address = null;

                this.address = address;

                // Passing the current resource as reuse lets the generator release its old reader;
                // the parameter set distinguishes resources by port and multicast address.
                resNetReader = (VResNetReader)renderer.ResourceManager.GetResource(this, resNetReader, NetReaderRG.SINGLETON, new NetReaderPS(port, muAddr), null);
            }

            if ((groups & BGroup.Z) != 0)
            {
                // Runs the once-per-round-trip purge before checking for new values.
                VResNetReader.Purge(renderer.RoundTrip);

                if (newValues)
                {
                    // Reached only when the handler matched at least one element since the last Z
                    // validation; subclasses convert the stored values here, then BGroup.z is
                    // added to the groups passed to the base class and Message is queued.
                    groups = ValidateValues(renderer, device, groups);

                    groups |= BGroup.z;

                    _Message.EnqueueFire(EventArgs.Empty);
                }

                // Cleared unconditionally, so values matched between two Z validations are applied
                // at most once.
                newValues = false;
            }


            return base.ValidateComponent2(renderer, device, groups);
        }

        /// <summary>
        /// Get everything between the node itself and the root of the hierarchy starting with '/'
        /// </summary>
        [Localizable(false)]
        protected string GetHierarchyAddress()
        {
            // Walks up the Parent chain and stops before the root, so the root's name is excluded:
            // for root > "Scene" > "Osc1" the result is "/Scene/Osc1"; a component without a
            // parent gets "".
            IVComponent current = this;
            string hierarchy = "";

            for (; current.Parent != null; current = current.Parent)
            {
                hierarchy = "/" + current.Name + hierarchy;
            }
            return hierarchy;
        }

        private void DISPATCHER_Element(OscDispatcher dispatcher, OscElement element, NetReader netReader)
        {
            if (!Deactivated)
            {
                // An explicit Address takes precedence; otherwise the path is rebuilt for every
                // element, so renaming or moving the component changes what it matches.
                string myAddress = address != null ? address : GetHierarchyAddress();

                // The reader check ignores elements that arrived on another component's reader,
                // since all readers feed one dispatcher.
                if (element.Match(myAddress) && resNetReader != null && resNetReader.NetReader == netReader)
                {
                    GetValues(element);
                    newValues = true;
                }
            }
        }

        /// <summary>
        /// Hook for subclasses, called during BGroup.Z validation only after new values arrived;
        /// the base returns groups unchanged.
        /// </summary>
        protected virtual BGroup ValidateValues(VRenderer renderer, VDevice device, BGroup groups)
        {
            return groups;
        }

        /// <summary>
        /// Hook for subclasses to copy arguments out of a matched element; it is called from the
        /// dispatcher handler, not during validation.
        /// </summary>
        protected virtual void GetValues(OscElement element)
        {
        }

        #endregion
        #region Linkable

        public override string GetToolTip()
        {
            string host;
            if (string.IsNullOrEmpty(_MulticastIP.Value))
                host = "<localhost>";
            else
                host = _MulticastIP.Value;

            // Example: address "/fader", no multicast address and port 7000 give "/fader @
            // <localhost>:7000".
            return string.Format("{0} @ {1}:{2}", _Address.Value, host, _Port.Value);
        }

        #endregion
        #region IManagedCategories members

        /// <summary>
        /// Event queued through EnqueueFire whenever a Z validation finds new values; it is created
        /// in BGroup.z.
        /// </summary>
        private VStaticEvent _Message;

        bool IManagedCategories.CanSort { get { return true; } }
        string[] IManagedCategories.GetSortedCats()
        {
            // Property categories are shown in this order, the OSC settings before the argument
            // properties.
            return new string[] { "OSC", "Args" };
        }
        string[] IManagedCategories.GetDefaultCollapsed() { return null; }

        #endregion
    }
}
