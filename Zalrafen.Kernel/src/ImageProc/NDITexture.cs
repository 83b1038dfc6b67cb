/*
 * Wraps a native NDI receiver as a texture component. ValidateComponent2 turns the source and
 * quality settings into receiver parameters and gets a shared VresNDITexture for them from the
 * renderer's resource manager. That resource hooks the machine tick. On each tick it pushes the
 * merged audio settings to the receiver, renders the current frame and swaps its texture handle,
 * using an engine placeholder when no frame comes back. Each validation registers this component
 * as a user, with a tally value taken from its pipe, and copies connection state, size and
 * metadata back into the read-only properties; the pipe index kept in lastPipeIndex decides
 * whether it registers at all.
 */
using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.Drawing;
using System.Linq;
using System.Runtime.Serialization;

using Zalrafen.Kernel;
using Zalrafen.Kernel.CModel;
using Zalrafen.Kernel.Gfx;
using Zalrafen.Kernel.IO;
using Zalrafen.Kernel.Sys;
using Zalrafen.Kernel.Nodes.Material;
using static Zalrafen.Kernel.Tools.PerfMon;
using Zalrafen.Video;
using static Zalrafen.Video.ClipEngine.FFAPI;
using Engine = Zalrafen.Kernel.Engine;
using Gfx = Zalrafen.Kernel.Gfx;
using Sys = Zalrafen.Kernel.Sys;

namespace Zalrafen.ImageProc
{
    /// <summary>
    /// NDI video texture.
    /// </summary>
    [MetaData]
    [CustomVerbsAttribute("Zalrafen.Designer.Wizards.VideoSourceSelectorCV, Zalrafen.Designer", typeof(ICustomVerbs))]
    [CustomVerbsAttribute("Zalrafen.Designer.Wizards.NDIReceiverCV, Zalrafen.Designer", typeof(ICustomVerbs))]
    public class NDITexture : TextureBase, IValueGenerator, IExposeToSolidLayer, IDynamicIcon, IManagedCategories, IPipeIndexDependant
    {
        /// <summary>
        /// Fields in group A feed the receiver parameters built in ValidateComponent2, while volume
        /// belongs to group D and the audio stream list to group PG.
        /// </summary>
        private VString    _Source;
        private VBoolean   _LowBandwidth;
        private VBoolean   _LowLatency;
        private VBoolean   _Tally;
        private VBoolean   _Mipmaps;
        private VBoolean   _HighColorDepth;
        private VSingle    _Volume;
        protected VGroupPropertyList<PgAudioStream>  _AudioStreams;

        /// <summary>
        /// Output fields in group a, filled from the resource's size and stats at the end of
        /// ValidateComponent2.
        /// </summary>
        private VBoolean   _Connected;
        private VBoolean   _Active;
        private VInt32     _TextureWidth;
        private VInt32     _TextureHeight;
        private VString     _ConnectionMetaData;
        private VString     _FrameMetaData;
        private VBoolean   _OnPreview;
        private VBoolean   _OnProgram;
        private VString     _WebControlURL;

        protected override BGroup InputGroups { get { return BGroup.A | BGroup.B | BGroup.D | BGroup.Z | BGroup.PG; } }


        /// <summary>
        /// Pipe index of the site, or -1 when it has none; a negative value stops
        /// ValidateComponent2 from registering audio and active state with the resource.
        /// </summary>
        private int lastPipeIndex;


        /// <summary>
        /// Gets or sets the NDI source name.
        /// </summary>
        [VBindable(), SortAttribute(10, 1), Category("NDI")]
        [DefaultValue("")]
        [Editor("Zalrafen.Designer.Wizards.NDISourceTypeEditor, Zalrafen.Designer", typeof(System.Drawing.Design.UITypeEditor))]
        public virtual string Source { set { _Source.SetValue(value); } get { return _Source.Value; } }
        /// <summary>
        /// Gets or sets bandwidth.
        /// </summary>
        [VBindable(), SortAttribute(11, 1), Category("NDI")]
        [DefaultValue(false)]
        public virtual bool LowBandwidth { set { _LowBandwidth.SetValue(value); } get { return _LowBandwidth.Value; } }
        /// <summary>
        /// Gets or sets low latency.
        /// </summary>
        [VBindable(), SortAttribute(12, 1), Category("NDI")]
        [DefaultValue(false)]
        public virtual bool LowLatency { set { _LowLatency.SetValue(value); } get { return _LowLatency.Value; } }
        /// <summary>
        /// Gets or sets tally.
        /// </summary>
        [VBindable(), SortAttribute(13, 1), Category("NDI")]
        [DefaultValue(true)]
        public virtual bool Tally { set { _Tally.SetValue(value); } get { return _Tally.Value; } }


        /// <summary>
        /// Gets or sets whether mipmaps are generated.
        /// </summary>
        [VBindable(), SortAttribute(21, 2), Category("Video")]
        [DefaultValue(true)]
        public virtual bool Mipmaps { set { _Mipmaps.SetValue(value); } get { return _Mipmaps.Value; } }
        /// <summary>
        /// Passed to the receiver as 1 or 0, like the other settings in group A.
        /// </summary>
        [VBindable(), SortAttribute(22, 2), Category("Video")]
        [DefaultValue(false)]
        public virtual bool HighColorDepth { set { _HighColorDepth.SetValue(value); } get { return _HighColorDepth.Value; } }

        /// <summary>
        /// Gets or sets the video's volume.
        /// </summary>
        [VBindable(), SortAttribute(31, 3)]
        [Percentage, VCategory("Audio"), DefaultValue(100.0F)]
        [MinMax(0F, 100F, 1F)]
        public float Volume { set { _Volume.SetValue(value); } get { return _Volume.Value; } }

        /// <summary>
        /// Gets AudioStreams
        /// </summary>
        [VBindable(VBindableSupport.None), SortAttribute(32, 2), VCategory("Audio")]
        [PropertyGroupOption(typeof(Zalrafen.Video.PgAudioStream))]
        public IGroupPropertyList<PgAudioStream> AudioStreams { get { return _AudioStreams.Value; } }

        /// <summary>
        /// Gets a value indicating whether connection to source is established.
        /// </summary>
        [VBindable(VBindableSupport.Source), SortAttribute(30, 1)]
        [Category("State")]
        public virtual bool Connected { set { _Connected.SetValue(value); } get { return _Connected.Value; } }
        /// <summary>
        /// Gets a value indicating whether the renderer is active. It is only rendering, if it is active.
        /// </summary>
        [VBindable(VBindableSupport.Source), SortAttribute(33, 1)]
        [Category("State")]
        public virtual bool Active { set { _Active.SetValue(value); } get { return _Active.Value; } }

        /// <summary>
        /// Gets the texture width.
        /// </summary>
        [VBindable(VBindableSupport.Source), SortAttribute(20, 1)]
        [Category("Texture")]
        public virtual int TextureWidth { set { _TextureWidth.SetValue(value); } get { return _TextureWidth.Value; } }
        /// <summary>
        /// Gets the texture height.
        /// </summary>
        [VBindable(VBindableSupport.Source), SortAttribute(21, 1)]
        [Category("Texture")]
        public virtual int TextureHeight { set { _TextureHeight.SetValue(value); } get { return _TextureHeight.Value; } }
        /// <summary>
        /// Connection metadata decoded as UTF-8 from the receiver's stats pointer; empty when that
        /// pointer is null.
        /// </summary>
        [VBindable(VBindableSupport.Source), SortAttribute(40, 1)]
        [Category("NDI")]
        public virtual string ConnectionMetaData { set { _ConnectionMetaData.SetValue(value); } get { return _ConnectionMetaData.Value; } }
        /// <summary>
        /// Frame metadata decoded the same way as the connection metadata, refreshed on every
        /// validation.
        /// </summary>
        [VBindable(VBindableSupport.Source), SortAttribute(41, 1)]
        [Category("NDI")]
        public virtual string FrameMetaData { set { _FrameMetaData.SetValue(value); } get { return _FrameMetaData.Value; } }

        /// <summary>
        /// True when the receiver's stats report a nonzero preview flag.
        /// </summary>
        [VBindable(VBindableSupport.Source), SortAttribute(43, 1)]
        [Category("NDI")]
        public virtual bool OnPreview { set { _OnPreview.SetValue(value); } get { return _OnPreview.Value; } }
        /// <summary>
        /// True when the receiver's stats report a nonzero program flag.
        /// </summary>
        [VBindable(VBindableSupport.Source), SortAttribute(44, 1)]
        [Category("NDI")]
        public virtual bool OnProgram { set { _OnProgram.SetValue(value); } get { return _OnProgram.Value; } }
        /// <summary>
        /// Decoded from the receiver stats like the metadata strings; empty when the receiver gives
        /// no pointer.
        /// </summary>
        [VBindable(VBindableSupport.Source), SortAttribute(46, 1)]
        [Category("NDI")]
        public virtual string WebControlURL { set { _WebControlURL.SetValue(value); } get { return _WebControlURL.Value; } }

        public NDITexture(VSite site, string name)
            : base(site, name)
        {
            _Source = new VString(BGroup.A, this, ""){ Favored = true };
            _LowBandwidth = new VBoolean(BGroup.A, this, false); 
            _LowLatency = new VBoolean(BGroup.A, this, false);
            _Tally = new VBoolean(BGroup.A, this, true);
            _Mipmaps = new VBoolean(BGroup.A, this, true);
            _HighColorDepth = new VBoolean(BGroup.A, this, false);
            _Volume = new VSingle(BGroup.D, this, 100.0f) { Favored = true};
            _AudioStreams = new VGroupPropertyList<PgAudioStream>(this, BGroup.PG);
            // One audio stream entry exists from the start and is shown expanded in the property
            // editor.
            _AudioStreams.Add<PgAudioStream>(null).Collapsed = false;
            // Output values start at false, 0 or empty and stay that way until a resource exists
            // and reports stats.
            _Connected = new VBoolean(BGroup.a, this, false);
            _Active = new VBoolean(BGroup.a, this, false);
            _TextureWidth = new VInt32(BGroup.a, this, 0);
            _TextureHeight = new VInt32(BGroup.a, this, 0);
            _ConnectionMetaData = new VString(BGroup.a, this, "");
            _FrameMetaData = new VString(BGroup.a, this, "");
            _OnPreview = new VBoolean(BGroup.a, this, false);
            _OnProgram = new VBoolean(BGroup.a, this, false);
            _WebControlURL = new VString(BGroup.a, this, "");

            // GetValueOrDefault(-1) turns a missing pipe index into the negative value that means
            // not on a pipe.
            lastPipeIndex = site.PipeIndex.GetValueOrDefault(-1);

            __RefreshProperties();
        }

  

        /// <summary>
        /// Write order must match the read order in Deserialize, which reads each object
        /// positionally and casts it; version 3 is written, so every field is present.
        /// </summary>
        protected override void Serialize(ISerializer serializer, StreamingContext context)
        {
            base.Serialize(serializer, context);
            serializer.WriteVersion(3, Zalrafen6.V6_07, "NDITexture");
            serializer.Write(_Source);
            serializer.Write(_Mipmaps);
            serializer.Write(_LowBandwidth);
            serializer.Write(_LowLatency);
            serializer.Write(_Tally);
            serializer.Write(_HighColorDepth);
            serializer.Write(_Volume);
            serializer.Write(_AudioStreams);
            serializer.Write(_Connected);
            serializer.Write(_Active);
            serializer.Write(_TextureWidth);
            serializer.Write(_TextureHeight);
            serializer.Write(_ConnectionMetaData);
            serializer.Write(_FrameMetaData);
            serializer.Write(_OnPreview);
            serializer.Write(_OnProgram);
            serializer.Write(_WebControlURL);
        }

        protected override void Deserialize(IDeserializer deserializer, StreamingContext context)
        {
            base.Deserialize(deserializer, context);
            // The stored version decides which of the later fields exist in the stream.
            byte version = deserializer.ReadVersion(3);
 
            _Source = (VString)deserializer.ReadObject();
            _Mipmaps = (VBoolean)deserializer.ReadObject(); 
            _LowBandwidth = (VBoolean)deserializer.ReadObject();
            _LowLatency = (VBoolean)deserializer.ReadObject();
            // Fields added in later versions are read only when the stored version has them,
            // otherwise fresh defaults are built; for example a version 2 file reads
            // HighColorDepth and Connected but gets Tally false and empty metadata strings.
            _Tally = version >= 3 ? (VBoolean)deserializer.ReadObject() : new VBoolean(BGroup.A, this, false);
            _HighColorDepth = version >= 2 ? (VBoolean)deserializer.ReadObject() : new VBoolean(BGroup.A, this, false);
            _Volume = (VSingle)deserializer.ReadObject();
            _AudioStreams = (VGroupPropertyList<PgAudioStream>)deserializer.ReadObject();
            _Connected = version >= 2 ? (VBoolean)deserializer.ReadObject() : new VBoolean(BGroup.a, this, false);
            _Active = (VBoolean)deserializer.ReadObject();
            _TextureWidth = (VInt32)deserializer.ReadObject();
            _TextureHeight = (VInt32)deserializer.ReadObject();
            _ConnectionMetaData = version >= 3 ? (VString)deserializer.ReadObject() : new VString(BGroup.a, this, "");
            _FrameMetaData = version >= 3 ? (VString)deserializer.ReadObject() : new VString(BGroup.a, this, "");
            _OnPreview = version >= 3 ? (VBoolean)deserializer.ReadObject() : new VBoolean(BGroup.a, this, false);
            _OnProgram = version >= 3 ? (VBoolean)deserializer.ReadObject() : new VBoolean(BGroup.a, this, false);
            _WebControlURL = version >= 3 ? (VString)deserializer.ReadObject() : new VString(BGroup.a, this, "");
        }
        /// <summary>
        /// Runs once all fields are restored, so the properties are refreshed and the pipe index is
        /// taken from the restored site.
        /// </summary>
        protected override void OnDeserialization(object sender)
        {
            base.OnDeserialization(sender);

            __RefreshProperties();
            lastPipeIndex = Site.PipeIndex.GetValueOrDefault(-1);
        }

        /// <summary>
        /// Current receiver resource, passed back to GetResource together with each new parameter
        /// set.
        /// </summary>
        private VresNDITexture resource;
        protected override BGroup ValidateComponent2(VRenderer renderer, VDevice device, BGroup groups)
        {
            // Receiver parameters are rebuilt only when a group A setting has changed; the
            // booleans become 1 or 0 for the native structure.
            if (groups.HasFlag(BGroup.A))
            {
                string source = Source;
                var para = new Engine.EngineApi.NDIReceiverPara()
                {
                    SourceName = source,
                    LowBandwidth = LowBandwidth ? 1 : 0,
                    LowLatency = LowLatency ? 1 : 0,
                    Mipmaps = Mipmaps ? 1 : 0,
                    HighColorDepth = HighColorDepth ? 1 : 0
                };
                // The parameters are wrapped in PS and handed to the singleton generator RG, which
                // creates a VresNDITexture when the manager needs a new resource; the result
                // becomes this component's texture.
                resource = (VresNDITexture)renderer.ResourceManager.GetResource(this, resource, RG.SINGLETON, new PS(para), renderer.Device);
                _Texture.SetValue(resource);
                // Flagging group a marks the output properties as changed along with the new
                // resource.
                groups |= BGroup.a;
            }

            // When audio settings change, each stream's Stream entry is hidden, and the property
            // editor is refreshed only for entries that were still visible, so repeated
            // validations do not refresh it again.
            if (groups.HasFlag(BGroup.D))
            {
                foreach (var a in AudioStreams)
                {
                    var st = a.Value.Stream;
                    if (!st.Hidden)
                    {
                        st.Hidden = true;
                        Global.GLOBALBRIDGE?.RefreshPropertyEditor(this, false);
                    }
                }
            }
            // Everything below runs on every validation once a resource exists, not only when
            // settings change.
            if (resource != null)
            {
                // Only a component on a pipe registers as a user: it pushes its audio streams with
                // volume scaled from percent to a factor, so 100 becomes 1.0 and 50 becomes 0.5.
                if (lastPipeIndex >= 0)
                {
                    resource.SetAudio(this, PgAudioStream.GetAudioStreamPara(_AudioStreams.Value, _Volume.Value / 100.0f));
                    var flags = Sys.PipeTools.GetPipeFlags(lastPipeIndex, renderer.Device.renderContext.PipeUsage);
                    // With Tally on, the low two bits of the pipe flags are passed as the tally
                    // value, otherwise 0; OnTick sums these values across all active users.
                    resource.SetActive(this, true, Tally ? ((int)flags & 3) : 0);
                }
                // changed collects whether any SetValue call reported a new value, and only then
                // is group a added to the returned groups.
                resource.GetStats(out bool isConnected, out string connData, out string frameData, out bool onProgram, out bool onPreview, out string webControlURL);
                bool changed = _Active.SetValue(resource.Active);
                changed |= _TextureWidth.SetValue(resource.SizeX);
                changed |= _TextureHeight.SetValue(resource.SizeY);
                changed |= _Connected.SetValue(isConnected);
                changed |= _ConnectionMetaData.SetValue(connData);
                changed |= _FrameMetaData.SetValue(frameData);
                changed |= _OnPreview.SetValue(onPreview);
                changed |= _OnProgram.SetValue(onProgram);
                changed |= _WebControlURL.SetValue(webControlURL);
                if (changed) groups |= BGroup.a;
            }

            return base.ValidateComponent2(renderer, device, groups);
        }

        /// <summary>
        /// Parameter set handed to the resource manager; its name is built from the source name for
        /// labelling.
        /// </summary>
        public struct PS : IResourcePSName
        {
            public Engine.EngineApi.NDIReceiverPara Para;
            public PS(Engine.EngineApi.NDIReceiverPara para)
            {
                Para = para;
            }
            public string GetResourcePSName()
            {
                return "NDI Texture: " + Para.SourceName;
            }
        }
        /// <summary>
        /// Stateless generator shared through SINGLETON; it books its resources to the video memory
        /// pool and the video input performance token.
        /// </summary>
        protected class RG : IResourceGenerator
        {
            public static RG SINGLETON = new RG();
            public MemoryPools ResourceMemoryPool => MemoryPools.Video;
            public Token PerformanceToken => VResourceManager.VResVideoInToken;

            public VResource GenerateResource(IVComponent creator, VResourceManager manager, VResource reuse, ValueType parameterSet, VDevice device)
            {
                var ps = (PS)parameterSet;
                // No texture is passed in, because the VresNDITexture constructor builds its own
                // placeholder texture.
                return new VresNDITexture(in ps.Para, manager, device, null, "NDI: " + ps.Para.SourceName);
            }
        }
        /// <summary>
        /// Owns one native receiver context and a texture whose handle OnTick swaps in place.
        /// Several components can share it: AudioPara and Actives map each creator object to its
        /// own settings, and entries whose creator is no longer in Creators are dropped on the next
        /// tick.
        /// </summary>
        private class VresNDITexture : VResTexture
        {
            /// <summary>
            /// Engine placeholder handle, shown whenever the receiver returns no frame.
            /// </summary>
            private Engine.TextureHandle emptyTexture;

            private readonly IntPtr NDIContext;

            public VresNDITexture(in Engine.EngineApi.NDIReceiverPara para, VResourceManager resManager, Gfx.VDevice device, VTexture texture, string name)
                : base(resManager, device, texture, name)
            {
                AudioPara = new Dictionary<object, AudioStreamPara[]>();
                Actives = new Dictionary<object, int>();

                // The native context is created once per resource; a change of parameters goes
                // through GetResource rather than changing this context.
                NDIContext = Engine.EngineApi.CreateNDIReceiver(in para);

                // The tick subscription is what drives frame updates, and DisposeResourceInternal
                // removes it before the native context is destroyed.
                MachineManager.LocalInternal.OnTick += OnTick;

                // no frame => empty texture
                emptyTexture = Engine.EngineApi.GetTexResource(Engine.DeviceTexResource.PINK);
                // The placeholder comes from the engine's device resources, and the wrapper is
                // flagged not to destroy its handle.
                this.texture = new VTexture(emptyTexture) { DontDestoryTextureHandle = true };
            }

            private readonly Dictionary<object, AudioStreamPara[]> AudioPara;
            private Dictionary<object, int> Actives;

            /// <summary>
            /// Memory use is read live from the native receiver stats on each access, split into
            /// CPU and GPU amounts.
            /// </summary>
            public override ResourceMemoryLoad ResourceMemoryUse
            {
                get
                {
                    var mem = Engine.EngineApi.GetNDIReceiverStats(NDIContext);
                    return new ResourceMemoryLoad(
                        new MemoryUsage(mem.CPUMemory), new MemoryUsage(mem.GPUMemory));
                }
            }

            protected override void DisposeResourceInternal()
            {
                MachineManager.LocalInternal.OnTick -= OnTick;
                // A zero context is not passed to DestroyNDIReceiver.
                if(NDIContext != IntPtr.Zero) Engine.EngineApi.DestroyNDIReceiver(NDIContext);
                base.DisposeResourceInternal();
            }

            /// <summary>
            /// Called with the machine clock on each tick; it first sends the audio setup, then
            /// renders a frame under the performance token.
            /// </summary>
            public unsafe void OnTick(long clock)
            {
                // Audio entries from every creator still in Creators are joined into one list;
                // stale creators are removed while looping over a copy of the keys, so the
                // dictionary is not changed during enumeration.
                var paras = new List<AudioStreamPara>();
                foreach (var k in AudioPara.Keys.ToArray())
                {
                    if (Creators.Contains(k)) paras.AddRange(AudioPara[k]);
                    else AudioPara.Remove(k);
                }
                if (paras.Count > 0)
                {
                    var arr = paras.ToArray();
                    // fixed pins the array so the native call gets a stable pointer to its first
                    // element; with no entries a null pointer and a count of 0 clear the
                    // receiver's audio.
                    fixed (AudioStreamPara* p = &(arr[0]))
                    {
                        Engine.EngineApi.SetNDIReceiverAudio(NDIContext, (IntPtr)p, arr.Length);
                    }
                }
                else Engine.EngineApi.SetNDIReceiverAudio(NDIContext, IntPtr.Zero, 0);

                using (PerfToken.MeasureCpuAndGpu)
                {
                    {
                        // Creators that no longer hold the resource are removed from Actives, and
                        // the dictionary is then rebuilt from the keys still in Creators.
                        HashSet<object> remove = null;
                        foreach (var a in Actives)
                        {
                            if (!Creators.Contains(a.Key))
                            {
                                remove = remove ?? new HashSet<object>();
                                remove.Add(a.Key);
                            }
                        }
                        if (remove != null)
                        {
                            foreach (var k in remove) Actives.Remove(k);
                        }
                        Actives = Actives.Keys.Intersect(Creators).ToDictionary(k => k, k => Actives[k]);
                    }

                    // Rendering is requested when at least one creator is active, and the tally
                    // argument is the sum of their values; two users with tallies 1 and 2 pass 3.
                    var vid = Engine.EngineApi.RenderNDIReceiver(
                        NDIContext, (ulong)clock, Actives.Count > 0 ? 1 : 0, Actives.Aggregate(0, (a, v) => a + v.Value));

                    // Work is done only when the returned handle differs from the current one; a
                    // result of 0 means no frame, marks the resource inactive and shows the
                    // placeholder instead.
                    if (texture.Handle.Handle != vid)
                    {
                        Active = (vid != 0);

                        if (!Active)
                        {
                            // replace with empty texture
                            vid = emptyTexture.Handle;
                        }

                        texture.UpdateHandle(new Engine.TextureHandle(vid), true);

                        // Sizes are read after the handle update, so they describe the frame or
                        // placeholder now shown.
                        SizeX = texture.SizeX;
                        SizeY = texture.SizeY;
                    }
                }
            }
            /// <summary>
            /// A null or empty array removes the creator's entry, which OnTick then leaves out of
            /// the merged audio list.
            /// </summary>
            public void SetAudio(object creator, AudioStreamPara[] streams)
            {
                if (streams == null || streams.Length == 0)
                {
                    AudioPara.Remove(creator);
                    return;
                }

                AudioPara[creator] = streams;
            }
            /// <summary>
            /// Inactive creators are removed instead of being stored with a zero, so they do not
            /// count toward the render request in OnTick.
            /// </summary>
            public void SetActive(object creator, bool active, int tally)
            {
                if (active)
                    Actives[creator] = tally;
                else
                    Actives.Remove(creator);
            }
            public bool Active { get; private set; }
            public int SizeX { get; private set; }
            public int SizeY { get; private set; }
            /// <summary>
            /// Reads a null-terminated byte string: counts bytes up to the first zero and decodes
            /// that many as UTF-8; a null pointer yields an empty string.
            /// </summary>
            unsafe private static string IntPtrToUTF8(IntPtr ptr)
            {
                if (ptr == IntPtr.Zero)
                    return "";

                var p = (byte*)ptr;
                int len = 0;
                while (p[len] != 0) ++len;
                return System.Text.Encoding.UTF8.GetString(p, len);
            }

            /// <summary>
            /// Queries the native stats once per call; nonzero flags become true and the text
            /// pointers are decoded.
            /// </summary>
            public void GetStats(out bool isConnected, out string connData, out string frameData, out bool onProgram, out bool onPreview, out string webControlURL)
            {
                var stats = Engine.EngineApi.GetNDIReceiverStats(NDIContext);
                isConnected = stats.Connected != 0;
                connData = IntPtrToUTF8(stats.ConnMetaData);
                frameData = IntPtrToUTF8(stats.FrameMetaData);
                onProgram = stats.OnProgram != 0;
                onPreview = stats.OnPreview != 0;
                webControlURL = IntPtrToUTF8(stats.WebControlURL);
            }

            /// <summary>
            /// Performance token under which each tick's audio and frame work is measured.
            /// </summary>
            private static readonly Token PerfToken = new Token("NDI", 0xFF202080);
        }

        /// <summary>
        /// Only source, tally, bandwidth, mipmaps and volume are exposed; low latency, high color
        /// depth and the audio streams are not.
        /// </summary>
        void IExposeToSolidLayer.ExposeToSolidLayer()
        {
            _Source.Expose(null);
            _Tally.Expose(null);
            _LowBandwidth.Expose(null);
            _Mipmaps.Expose(null);
            _Volume.Expose(null);
        }

        /// <summary>
        /// The icon is the static class icon for the runtime type; the renderer argument is not
        /// used.
        /// </summary>
        public Image GetImage(IClassIconProvider classIconProvider, VRenderer renderer)
        {
            return classIconProvider.GetClassIcon(GetType());
        }

        bool IManagedCategories.CanSort { get { return true; } }

        /// <summary>
        /// Category order for the property editor, matching the Category and VCategory names on the
        /// properties.
        /// </summary>
        [Localizable(false)]
        string[] IManagedCategories.GetSortedCats()
        {
            return new string[] { 
                "NDI",
                "Video",
                "Audio",
                "Texture",
                "State"
        };
        }

        /// <summary>
        /// An empty list leaves no category collapsed by default.
        /// </summary>
        string[] IManagedCategories.GetDefaultCollapsed()
        {
            return new string[]
            {
            };
        }

        /// <summary>
        /// Leaving the pipe, whether the index is null or negative, withdraws this component's
        /// active state and audio from the shared receiver; joining a pipe takes effect at the next
        /// validation.
        /// </summary>
        void IPipeIndexDependant.PipeIndexChanged(int? newPipeIndex)
        {
            lastPipeIndex = newPipeIndex.GetValueOrDefault(-1);
            if (lastPipeIndex < 0 && resource != null)
            {
                resource.SetActive(this, false, 0);
                resource.SetAudio(this, null);
            }
        }
    }
}
