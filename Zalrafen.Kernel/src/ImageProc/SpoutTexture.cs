/*
 * Receives a texture shared over Spout and exposes it as this component's texture output, together
 * with its active state and size. When group A is flagged, validation refreshes the sender list
 * and builds receiver parameters from the sender name and options. It then asks the resource
 * manager for a receiver resource, passing the previous one and the singleton generator. Every
 * validation that has a resource calls Render, which polls the native receiver at most once per
 * cluster clock frame and swaps the wrapped texture when the handle changes. Serialization writes
 * every value field in a fixed order under version 2, and older data gets defaults for the fields
 * it lacks.
 */
using System;
using System.ComponentModel;
using System.Drawing;
using System.Drawing.Design;
using System.Linq;
using System.Runtime.Serialization;
using Zalrafen.Kernel;
using Zalrafen.Kernel.CModel;
using Zalrafen.Kernel.Engine;
using Zalrafen.Kernel.Gfx;
using Zalrafen.Kernel.IO;
using Zalrafen.Kernel.Nodes.Material;

namespace Zalrafen.ImageProc
{
    [MetaData]
    public class SpoutTexture : TextureBase, IValueGenerator, IExposeToSolidLayer, IDynamicIcon
    {
        [VBindable]
        [Sort(10, 1)]
        [Category("Spout")]
        [DefaultValue("")]
        [Editor("Zalrafen.Designer.Wizards.SpoutSourceTypeEditor, Zalrafen.Designer", typeof(UITypeEditor))]
        public virtual string SenderName
        {
            get => _SenderName.Value;
            set => _SenderName.SetValue(value);
        }

        [VBindable]
        [Sort(17, 1)]
        [Category("Spout")]
        [DefaultValue(false)]
        public virtual bool Mipmaps
        {
            get => _Mipmaps.Value;
            set => _Mipmaps.SetValue(value);
        }
        [VBindable(VBindableSupport.None)]
        [Sort(20, 1)]
        [Category("Spout")]
        [DefaultValue(false)]
        [Description("Tries to force the sender to align its frame rate to Zalrafen. This may fix sync/tearing issues but can also fail spectacularly. Use with caution.")]
        public virtual bool HardSync
        {
            get => _HardSync.Value;
            set => _HardSync.SetValue(value);
        }

        [VBindable]
        [Sort(14, 1)]
        [Category("Spout")]
        [DefaultValue(SpoutGamma.Auto)]
        public virtual SpoutGamma Gamma
        {
            get => (SpoutGamma)_Gamma.Value;
            set => _Gamma.SetValue((int)value);
        }
        [VBindable]
        [Sort(15, 1)]
        [Category("Spout")]
        [DefaultValue(false)]
        public virtual bool PremultiplyAlpha
        {
            get => _PremultiplyAlpha.Value;
            set => _PremultiplyAlpha.SetValue(value);
        }

        /// <summary>
        /// Filled by UpdateSenderList, which ValidateComponent2 calls whenever group A is flagged.
        /// </summary>
        [VBindable(VBindableSupport.Source)]
        [Sort(40, 1)]
        [Category("Spout")]
        public virtual string[] SenderList
        {
            get => _SenderList.Value;
            set => _SenderList.SetValue(value);
        }
        [VBindable(VBindableSupport.Source)]
        [Sort(30, 1)]
        [Category("State")]
        public virtual bool Active
        {
            get => _Active.Value;
            set => _Active.SetValue(value);
        }
        [VBindable(VBindableSupport.Source)]
        [Sort(20, 1)]
        [Category("Texture")]
        public virtual int TextureWidth
        {
            get => _TextureWidth.Value;
            set => _TextureWidth.SetValue(value);
        }
        [VBindable(VBindableSupport.Source)]
        [Sort(21, 1)]
        [Category("Texture")]
        public virtual int TextureHeight
        {
            get => _TextureHeight.Value;
            set => _TextureHeight.SetValue(value);
        }
        /// <summary>
        /// Also registered as the _UpdateSenderList static method entry; the sender and event
        /// arguments are not used.
        /// </summary>
        [VCategory("Spout")]
        [Sort(50, 2)]
        public void UpdateSenderList(object sender, System.EventArgs e)
        {
            // Drops the empty entries from the split, so "A\nB\n" becomes ["A","B"]; group b is
            // invalidated only when SetValue returns true.
            if (_SenderList.SetValue(EngineApi.GetSpoutSendersString().Split('\n').Where(s => !string.IsNullOrEmpty(s)).ToArray()))
            {
                Invalidate(BGroup.b);
            }
        }

        private VString _SenderName;
        private VBoolean _Mipmaps;
        private VBoolean _HardSync;
        private VInt32 _Gamma;
        private VBoolean _PremultiplyAlpha;
        private VArray<string> _SenderList;
        private VBoolean _Active;
        private VInt32 _TextureWidth, _TextureHeight;
        private VStaticMethod _UpdateSenderList;

        public SpoutTexture(VSite site, string name) : base(site, name)
        {
            // Options use group A, the group ValidateComponent2 checks before building receiver
            // parameters; read-only state uses a, and the sender list uses b.
            _SenderName = new VString(BGroup.A, this, "");
            _Mipmaps = new VBoolean(BGroup.A, this, false);
            _HardSync = new VBoolean(BGroup.A, this, false);
            _Gamma = new VInt32(BGroup.A, this, (int)SpoutGamma.Auto);
            _PremultiplyAlpha = new VBoolean(BGroup.A, this, false);
            _Active = new VBoolean(BGroup.a, this, false);
            _TextureWidth = new VInt32(BGroup.a, this, 0);
            _TextureHeight = new VInt32(BGroup.a, this, 0);
            _SenderList = new VArray<string>(BGroup.b, this, new string[] { });
            _UpdateSenderList = new VStaticMethod(BGroup.A, this, nameof(UpdateSenderList), nameof(UpdateSenderList));
        }

        /// <summary>
        /// Owns a native Spout receiver context, created in the constructor and destroyed on
        /// dispose. The inherited texture field is replaced from the receiver's handle instead of
        /// being passed in.
        /// </summary>
        private class VResSpoutTexture : VResTexture
        {
            public VResSpoutTexture(in EngineApi.SpoutReceiverPara para, VResourceManager resManager, VDevice device, VTexture texture, string name)
                : base(resManager, device, texture, name)
            {
                // Starting at MaxValue keeps the first Render call from matching the clock, so the
                // receiver is polled right away.
                lastFrame = ulong.MaxValue;
                spoutContext = EngineApi.CreateSpoutReceiver(in para);
            }
            private ulong lastFrame;

            private readonly IntPtr spoutContext;
            protected override void DisposeResourceInternal()
            {
                // The native receiver is released before base disposal runs.
                EngineApi.DestroySpoutReceiver(spoutContext);
                base.DisposeResourceInternal();
            }
            public void Render(VRenderer renderer)
            {
                var clock = renderer.ClusterClock.Frame;
                // Render can be reached on every validation; this guard polls the receiver only
                // once per clock frame value.
                if (clock == lastFrame)
                {
                    return;
                }
                lastFrame = clock;
                // A return of 0 means no texture is available, as the branches below treat it.
                uint newTexture = EngineApi.RenderSpoutReceiver(spoutContext);
                if (texture is null || texture.Handle.Handle != newTexture)
                {
                    if (newTexture != 0)
                    {
                        // The handle comes from the receiver rather than being created here, so
                        // the wrapper is flagged with DontDestoryTextureHandle.
                        texture = new VTexture(new TextureHandle(newTexture)) { DontDestoryTextureHandle = true };
                        // InvalidateCreators runs on both kinds of handle change: when a new
                        // handle arrives and when the texture is lost.
                        InvalidateCreators();
                        Active = true;
                    }
                    else if (texture != null)
                    {
                        texture = null;
                        InvalidateCreators();
                        Active = false;
                    }
                }
                // When the texture is lost, SizeX and SizeY keep their last values instead of
                // dropping to zero.
                if (texture != null)
                {
                    SizeX = texture.SizeX;
                    SizeY = texture.SizeY;
                }
            }
            public bool Active { get; private set; }
            public int SizeX { get; private set; }
            public int SizeY { get; private set; }
        }
        /// <summary>
        /// Resource parameter set carrying the receiver options; its name is built from the sender
        /// name.
        /// </summary>
        public struct PS : IResourcePSName
        {
            public EngineApi.SpoutReceiverPara Para;
            public PS(EngineApi.SpoutReceiverPara para)
            {
                Para = para;
            }
            public string GetResourcePSName()
            {
                return "Spout Texture: " + Para.SenderName;
            }
        }
        /// <summary>
        /// Stateless generator shared through SINGLETON. It does not use the reuse argument and
        /// always builds a new receiver with no initial texture.
        /// </summary>
        protected class RG : IResourceGenerator
        {
            public static RG SINGLETON = new RG();

            public MemoryPools ResourceMemoryPool => MemoryPools.Video;
            public Kernel.Tools.PerfMon.Token PerformanceToken => VResourceManager.VResTextureToken;

            public VResource GenerateResource(IVComponent creator, VResourceManager manager, VResource reuse, ValueType parameterSet, VDevice device)
            {
                // Unboxing throws InvalidCastException if the parameter set is not a PS.
                PS ps = (PS)parameterSet;
                return new VResSpoutTexture(in ps.Para, manager, device, null, "Spout: " + ps.Para.SenderName);
            }
        }
        private VResSpoutTexture resource;
        protected override BGroup InputGroups => BGroup.A | BGroup.Z;
        protected override Kernel.CModel.BGroup ValidateComponent2(VRenderer renderer, VDevice device, BGroup groups)
        {
            // Group A carries the receiver options, so only an A change rebuilds the parameters
            // and re-requests the resource.
            if (groups.HasFlag(BGroup.A))
            {
                //refresh sender list
                UpdateSenderList(this, null);
                string senderName = SenderName;
                if (!string.IsNullOrEmpty(senderName))
                {
                    //generate resource
                    var senderPara = new EngineApi.SpoutReceiverPara()
                    {
                        SenderName = senderName,
                        Gamma = Gamma,
                        Premultiply = PremultiplyAlpha ? 1 : 0,
                        Mipmaps = Mipmaps ? 1 : 0,
                        HardSync = HardSync ? 1 : 0,
                    };
                    // The previous resource is passed to the manager; the cast relies on RG being
                    // the generator, which only produces VResSpoutTexture.
                    resource = (VResSpoutTexture)renderer.ResourceManager.GetResource(this, resource, RG.SINGLETON, new PS(senderPara), renderer.Device);
                    _Texture.SetValue(resource);
                    groups |= BGroup.a;
                }
                else
                {
                    // An empty sender name clears the texture and Active but leaves TextureWidth
                    // and TextureHeight at their last values.
                    resource = null;//It is fine to have no resource
                    _Texture.SetValue((VResTexture)null);
                    _Active.SetValue(false);
                    groups |= BGroup.a;
                }
            }

            // This runs on every validation, not just after an A change, so new frames and handle
            // swaps keep arriving.
            if (resource != null)
            {
                resource.Render(renderer);
                // `|=` rather than `||` makes sure all three SetValue calls run even after an
                // earlier one reports a change.
                bool changed = _Active.SetValue(resource.Active);
                changed |= _TextureWidth.SetValue(resource.SizeX);
                changed |= _TextureHeight.SetValue(resource.SizeY);
                if (changed)
                {
                    groups |= BGroup.a;
                }
            }
            return base.ValidateComponent2(renderer, device, groups);
        }
        protected override void Serialize(ISerializer serializer, StreamingContext context)
        {
            base.Serialize(serializer, context);
            // The write order here must match the read order in Deserialize exactly, since fields
            // are read back by position.
            serializer.WriteVersion(2);
            serializer.Write(_SenderName);
            serializer.Write(_Mipmaps);
            serializer.Write(_HardSync);
            serializer.Write(_Gamma);
            serializer.Write(_PremultiplyAlpha);
            serializer.Write(_Active);
            serializer.Write(_TextureWidth);
            serializer.Write(_TextureHeight);
            serializer.Write(_SenderList);
            serializer.Write(_UpdateSenderList);
        }

        protected override void Deserialize(IDeserializer deserializer, StreamingContext context)
        {
            base.Deserialize(deserializer, context);
            // Version 1 data has no premultiply, sender list or refresh method entries, so those
            // three are rebuilt with the same defaults the constructor uses, and the remaining
            // fields are read in the same order.
            byte ver = deserializer.ReadVersion(2);
            _SenderName = (VString)deserializer.ReadObject();
            _Mipmaps = (VBoolean)deserializer.ReadObject();
            _HardSync = (VBoolean)deserializer.ReadObject();
            _Gamma = (VInt32)deserializer.ReadObject();
            _PremultiplyAlpha = ver >= 2 ? deserializer.ReadObject<VBoolean>() : new VBoolean(BGroup.A, this, false);
            _Active = (VBoolean)deserializer.ReadObject();
            _TextureWidth = (VInt32)deserializer.ReadObject();
            _TextureHeight = (VInt32)deserializer.ReadObject();
            _SenderList = ver >= 2 ? deserializer.ReadObject<VArray<string>>() : new VArray<string>(BGroup.b, this, new string[] { });
            _UpdateSenderList = ver >= 2 ? deserializer.ReadObject<VStaticMethod>() : new VStaticMethod(BGroup.A, this, nameof(UpdateSenderList), nameof(UpdateSenderList));
        }
        /// <summary>
        /// HardSync and the read-only outputs are left unexposed; only these four settings are
        /// exposed.
        /// </summary>
        void IExposeToSolidLayer.ExposeToSolidLayer()
        {
            _SenderName.Expose();
            _Gamma.Expose();
            _PremultiplyAlpha.Expose();
            _Mipmaps.Expose();
        }

        public Image GetImage(IClassIconProvider classIconProvider, VRenderer renderer)
        {
            return classIconProvider.GetClassIcon(GetType());
        }
        /// <summary>
        /// Stored in the VInt32 _Gamma through int casts in the Gamma property; Auto (1) is the
        /// default.
        /// </summary>
        public enum SpoutGamma : uint
        {
            [Kernel.CModel.DisplayName("Not a color")]
            NotAColor = 0,
            [Kernel.CModel.DisplayName("Auto")]
            Auto = 1,
            [Kernel.CModel.DisplayName("sRGB")]
            sRGB = 2,
            [Kernel.CModel.DisplayName("Linear")]
            Linear = 4,
        }
    }
}
