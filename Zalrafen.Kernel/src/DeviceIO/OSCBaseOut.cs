/*
 * Sends OSC messages over UDP from a component whose Port, IP and Address settings belong to group
 * A. When group A is validated, the component asks the renderer's resource manager for a
 * VResNetWriter identified by a NetWriterPS of port and IP. NetWriterRG builds that writer around
 * a UdpWriter. Each Send call fetches the writer's pending bundle and lets a subclass fill it
 * through AddElements, so several sends before a flush share one bundle. Validating group Z sends
 * that bundle and drops it, so the next Send starts a fresh one.
 */
using System;
using System.Drawing.Design;
using System.Runtime.Serialization;
using System.ComponentModel;


using Zalrafen;
using Zalrafen.Kernel;
using Zalrafen.Kernel.CModel;
using Zalrafen.Kernel.Gfx;
using Zalrafen.Kernel.IO;
using static Zalrafen.Kernel.Tools.PerfMon;

using Zalrafen.OSC;
using Zalrafen.Kernel.Remoting;

namespace Zalrafen.DeviceIO
{
    [MetaData]
    public class OSCBaseOut : VComponent,
        IValueGenerator,
        IManagedCategories,
        IDoNotOptimize
    {
        protected VInt32 _Port;
        protected VString _IP;
        protected VString _Address;
        VStaticMethod _Send;
        /// <summary>
        /// Stays null until group A validates with a non-blank IP; SendInternal and the group Z
        /// flush do nothing while it is null.
        /// </summary>
        internal VResNetWriter resNetWriter;
        /// <summary>
        /// Snapshot of the Address value taken at the last group A validation.
        /// </summary>
        protected string address;

        /// <summary>
        /// A change in group A re-acquires the writer, and a change in group Z flushes the pending
        /// bundle; both are handled in ValidateComponent2.
        /// </summary>
        protected override BGroup InputGroups { get { return BGroup.A | BGroup.Z; } }


        /// <summary>
        /// Range 1 to 65535, default 7000, the same value the constructor uses.
        /// </summary>
        [VBindable, VCategory("OSC")]
        [DefaultValue(7000)]
        [MinMax(1, 65535)]
        [Sort(10)]
        public int Port
        {
            get { return _Port.Value; }
            set
            {
                _Port.SetValue(value);
            }
        }

        [VBindable, VCategory("OSC")]
        [DefaultValue("")]
        [Sort(20)]
        [TextEditor(VTextType.PlainSingleLine, false)]
        [Editor("Zalrafen.Designer.TextTypeEditor, Zalrafen.Designer", typeof(UITypeEditor))]
        public string IP
        {
            get { return _IP.Value; }
            set
            {
                if (value == null)
                {
                    value = "";
                }
                _IP.SetValue(value);
            }
        }
        [Localizable(false)]
        [VBindable, VCategory("OSC")]
        [DefaultValue("")]
        [Sort(30)]
        [TextEditor(VTextType.PlainSingleLine, false)]
        [Editor("Zalrafen.Designer.TextTypeEditor, Zalrafen.Designer", typeof(UITypeEditor))]
        public string Address
        {
            get { return _Address.Value; }
            set
            {
                if (value == null)
                {
                    value = "";
                }
                else if (value != "" && !value.StartsWith("/"))
                {
                    value = "/" + value;
                }

                if (value != "")
                {
                    // An invalid pattern is only logged; the value is still stored below.
                    try
                    {
                        OscElement.ValidateAddressPattern(value);
                    }
                    catch (Exception e)
                    {
                        VLog.Error(this, SR.E20835, e);
                    }
                }

                _Address.SetValue(value);
            }
        }


        public OSCBaseOut(VSite site, String name)
            : base(site, name)
        {
            _Port = new VInt32(BGroup.A, this, 7000);
            _IP = new VString(BGroup.A, this, "");
            _Address = new VString(BGroup.A, this, "");

            // Exposes Send as a callable method of the component; it is serialized together with
            // the other values.
            _Send = new VStaticMethod(BGroup.A, this, "Send", "Send", true);
        }

        [VCategory("OSC")]
        protected void Send(object sender, EventArgs e)
        {
            SendInternal();
        }

        /// <summary>
        /// Nothing is added until a writer exists. GetBundle creates the bundle on first use, so
        /// repeated sends before the next group Z validation append to the same bundle.
        /// </summary>
        protected void SendInternal()
        {
            if (resNetWriter != null)
            {
                OscBundle b = resNetWriter.GetBundle();
                if (b != null)
                {
                    AddElements(b);
                }
            }
        }

        /// <summary>
        /// Override point where subclasses put their OSC elements into the pending bundle; the base
        /// version adds nothing.
        /// </summary>
        protected virtual void AddElements(OscBundle bundle)
        {
        }

        protected override void Serialize(ISerializer serializer, StreamingContext context)
        {
            base.Serialize(serializer, context);
            // The order of writes here must match the order of reads in Deserialize exactly.
            serializer.WriteVersion(1);
            serializer.Write(_Port);
            serializer.Write(_IP);
            serializer.Write(_Address);
            serializer.Write(_Send);
        }

        protected override void Deserialize(IDeserializer deserializer, StreamingContext context)
        {
            base.Deserialize(deserializer, context);
            deserializer.ReadVersion(1);
            // The fields are replaced by the stored objects, read back in the order Serialize
            // wrote them.
            _Port = (VInt32)deserializer.ReadObject();
            _IP = (VString)deserializer.ReadObject();
            _Address = (VString)deserializer.ReadObject();
            _Send = (VStaticMethod)deserializer.ReadObject();
        }
        

        protected override BGroup ValidateComponent2(VRenderer renderer, VDevice device, BGroup groups)
        {
            if ((groups & BGroup.A) != 0)
            {
                int port = _Port.Value;
                string ip = _IP.Value;
                string addr = _Address.Value;
                address = addr;

                // A null, empty or whitespace-only IP skips acquisition and leaves resNetWriter as
                // it was; otherwise the port and IP form the parameter set for the requested
                // writer.
                if (ip != null && ip.Trim() != "")
                {
                    resNetWriter = (VResNetWriter)renderer.ResourceManager.GetResource(
                                                this,
                                                resNetWriter,
                                                NetWriterRG.SINGLETON,
                                                new NetWriterPS(port, ip), 
                                                null
                        );
                }
            }

            if ((groups & BGroup.Z) != 0)
            {
                if (resNetWriter != null)
                {
                    // Sends whatever AddElements collected and discards the bundle, even when the
                    // send fails.
                    resNetWriter.SendBundle();
                }
            }
            return base.ValidateComponent2(renderer, device, groups);
        }


        [Localizable(false)]
        public override string GetToolTip()
        {
            // Produces, for example, "/foo @ myhost:7000".
            return string.Format("{0} @ {1}:{2}", _Address.Value, _IP.Value, _Port.Value);
        }

        /// <summary>
        /// Parameter set describing one writer by port and destination host.
        /// </summary>
        internal struct NetWriterPS : IResourcePSName
        {
            public int Port;
            public String Addr;
            public NetWriterPS(int Port, String Addr)
            {
                this.Port = Port;
                this.Addr = Addr;
            }

            [Localizable(false)]
            public override string ToString()
            {
                return string.Format("OSC NetWriter {0} {1}", Port, Addr);
            }

            public string GetResourcePSName()
            {
                // When Addr is null the name falls back to the port alone, such as "OSC Out:
                // 7000".
                if (Addr != null)
                {
                    return string.Format("OSC Out: {0}:{1}", Addr, Port);
                }
                else
                {
                    return string.Format("OSC Out: {0}", Port);
                }
            }
        }

        internal class NetWriterRG : IResourceGenerator
        {
            public static readonly NetWriterRG SINGLETON = new NetWriterRG();
            public VResource GenerateResource(
                IVComponent creator, 
                VResourceManager manager,
                VResource reuse, 
                System.ValueType parameterSet, 
                VDevice device)
            {
                // The cast requires a NetWriterPS; any other parameter set throws here, outside
                // the try block.
                NetWriterPS ps = (NetWriterPS)parameterSet;

                NetWriter nw = null;
                try
                {
                    // Detaching the reused resource disposes its old writer before the new socket
                    // is opened.
                    if (reuse != null && reuse is VResNetWriter)
                    {
                        ((VResNetWriter)reuse).SetNetWriter(null);
                    }
                    // If construction fails, the error is logged and nw stays null, so the
                    // returned resource reports IsValid and IsAlive as false.
                    nw = new UdpWriter(ps.Addr, ps.Port);
                }
                catch (Exception e)
                {
                    VLog.Error(creator, SR.E20836, e);
                }

                return new VResNetWriter(manager, nw);
            }

            public Zalrafen.Kernel.Gfx.MemoryPools ResourceMemoryPool
            {
                get { return MemoryPools.System; }
            }

            public Token PerformanceToken
            {
                get { return VResourceManager.VResMiscToken; }
            }
        }

        internal class VResNetWriter : VResource
        {
            NetWriter netWriter;
            /// <summary>
            /// Pending bundle; it is null between a flush and the next GetBundle call.
            /// </summary>
            OscBundle bundle = null;

            public OscBundle GetBundle()
            {
                if (bundle == null)
                {
                    bundle = new OscBundle();
                }
                return bundle;
            }

            public void SendBundle()
            {
                if (netWriter != null && bundle != null)
                {
                    // Exceptions from the send are swallowed, and the bundle is cleared below
                    // either way.
                    try
                    {
                        netWriter.Send(bundle);
                    }
                    catch { }
                }
                bundle = null;
            }

            protected override void DisposeResourceInternal()
            {
                if (netWriter != null)
                {
                    netWriter.Dispose();
                    netWriter = null;
                }
                base.DisposeResourceInternal();
            }


            public override object Value
            {
                get { return netWriter; }
            }

            /// <summary>
            /// False when writer creation failed or after disposal cleared the writer.
            /// </summary>
            public override bool IsValid
            {
                get { return netWriter != null; }
            }


            public override bool IsAlive
            {
                get { return netWriter != null; }
            }

            public override ResourceInfo ResourceInformation
            {
                get
                {
                    string name = null;
                    if (ParameterSet is IResourcePSName)
                    {
                        name = ((IResourcePSName)ParameterSet).GetResourcePSName();
                    }
                    return new ResourceInfo(ResourceCategories.Data, name);
                }
            }

            public override ResourceMemoryLoad ResourceMemoryUse
            {
                // Memory use is reported as none without a writer and as unknown while one exists.
                get
                {
                    if (netWriter == null)
                    {
                        return ResourceMemoryLoad.None;
                    }
                    return ResourceMemoryLoad.Unknown;
                }
            }



            public VResNetWriter(VResourceManager resManager, NetWriter netWriter)
                : base(resManager, null)
            {
                SetNetWriter(netWriter);
            }

            /// <summary>
            /// Disposes the writer it replaces and increments generation on every call, including
            /// when clearing with null.
            /// </summary>
            public void SetNetWriter(NetWriter netWriter)
            {
                if (this.netWriter != null)
                {
                    this.netWriter.Dispose();
                    this.netWriter = null;
                }
                this.netWriter = netWriter;
                this.generation++;
            }
        }

        #region IManagedCategories Members

        bool IManagedCategories.CanSort { get { return true; } }
        /// <summary>
        /// Categories are sorted with "OSC" first, then "Args".
        /// </summary>
        string[] IManagedCategories.GetSortedCats()
        {
            return new string[] { "OSC", "Args" };
        }

        string[] IManagedCategories.GetDefaultCollapsed()
        {
            return null;
        }
        #endregion

        #region IDoNotOptimize Members

        /// <summary>
        /// Reports Sender as the reason this component is banned from optimization.
        /// </summary>
        public OptimzationBanReason GetReason()
        {
            return OptimzationBanReason.Sender;
        }

        #endregion
    }
}
