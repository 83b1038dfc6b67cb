/*
 * Samples a texture into a small CPU-readable copy each frame and sends its pixels out as DMX
 * channel data. ValidateComponent2 owns the GPU resources. It builds a render-target copy at
 * SizeX×SizeY and a ring of Delay+1 CPU-readable textures, stretches the source into them and
 * reads the oldest one back into pixelz. When Enabled, it then asks each strip in Strips to Send.
 * A strip (PgStrip1D or PgStrip2D) walks its line or grid of pixels in pixelz and orders each
 * pixel's bytes per Layout. It applies gain and gamma if set, then spreads the bytes over
 * consecutive DMX universes according to SpanMode.
 */
using System;
using System.Runtime.Serialization;

using Zalrafen.Kernel;
using Zalrafen.Kernel.Gfx;
using Zalrafen.Kernel.Engine;
using Zalrafen.Kernel.CModel;
using Zalrafen.Kernel.IO;
using Zalrafen.Kernel.DMX;

namespace Zalrafen.DeviceIO
{

    [MetaData]
    public class DMXFromTexture : VComponent, IValueGenerator, IGlobalComponent, IManagedCategories, IDoNotOptimize
    {
        public DMXFromTexture(VSite site, string name) : base(site, name)
        {

        }

        [OrdinaryProperty(BGroup = BGroup.A, Category = "Texture", Sort = 10)]
        VResourceProperty<VResTexture> Texture;

        [OrdinaryProperty(BGroup = BGroup.B, Category = "DMX", Sort = 1, Default = true)]
        [System.ComponentModel.Description("Output enabled")]
        VBoolean Enabled;

        [OrdinaryProperty(BGroup = BGroup.B, Category = "DMX", Sort = 2, PropertyType = typeof(Layouts), Default = Layouts.RGB)]
        [System.ComponentModel.Description("Channel layout")]
        VInt32 Layout;

        [OrdinaryProperty(BGroup = BGroup.B, Category = "DMX", Sort = 3, PropertyType = typeof(SpanModes), Default = SpanModes.Pixel)]
        [System.ComponentModel.Description("Universe span mode")]
        VInt32 SpanMode;

        [OrdinaryProperty(BGroup = BGroup.A, Category = "DMX", Sort = 4, Min = 1, Max = 20, Default = 1, Unit = "fr")]
        [System.ComponentModel.Description("Output delay")]
        VInt32 Delay;

        [OrdinaryProperty(BGroup = BGroup.A, Category = "Texture", Sort = 12, Min = 1, Max = 1024, Default = 32, Unit = "px")]
        VInt32 SizeX;

        [OrdinaryProperty(BGroup = BGroup.A, Category = "Texture", Sort = 13, Min = 1, Max = 1024, Default = 32, Unit = "px")]
        VInt32 SizeY;

        [OrdinaryProperty(BGroup = BGroup.B, Category = "Color Correction", Sort = 20, PropertyType = typeof(DMXGamma), Default = DMXGamma.None)]
        protected VInt32 ColorSpace;

        [OrdinaryProperty(BGroup = BGroup.B, Category = "Color Correction", Sort = 21, Min = 0.0f, Max = 2.0f, Step = 0.005f, Default = 1.0f)]
        [System.ComponentModel.Description("Gain for red channel")]
        protected VSingle GainR;

        [OrdinaryProperty(BGroup = BGroup.B, Category = "Color Correction", Sort = 22, Min = 0.0f, Max = 2.0f, Step = 0.005f, Default = 1.0f)]
        [System.ComponentModel.Description("Gain for green channel")]
        protected VSingle GainG;

        [OrdinaryProperty(BGroup = BGroup.B, Category = "Color Correction", Sort = 23, Min = 0.0f, Max = 2.0f, Step = 0.005f, Default = 1.0f)]
        [System.ComponentModel.Description("Gain for blue channel")]
        protected VSingle GainB;

        [OrdinaryProperty(BGroup = BGroup.B, Category = "Output", Sort = 100)]
        [PropertyGroupOption(typeof(PgStrip1D), typeof(PgStrip2D), Label = "Strips")]
        protected VGroupPropertyList<PgStripBase> Strips;

        protected override BGroup InputGroups => BGroup.A | BGroup.B | BGroup.Z | BGroup.PG;

        protected override void Serialize(ISerializer serializer, StreamingContext context)
        {
            base.Serialize(serializer, context);
            // Deserialize must read the same version, after the base data, in the same order.
            serializer.WriteVersion(0);
        }

        protected override void Deserialize(IDeserializer deserializer, StreamingContext context)
        {
            base.Deserialize(deserializer, context);
            deserializer.ReadVersion(0);
        }

        protected override void Dispose(bool disposing)
        {
            base.Dispose(disposing);
            FreeResources();

            base.Dispose(disposing);
        }

        VTexture resizeTex;
        VTexture[] cpuTextures;
        int curCpuTex;
        /// <summary>
        /// Latest read-back frame, one packed uint per pixel in row-major order (index y * width +
        /// x). Strips take red from bits 16–23, green from 8–15 and blue from 0–7.
        /// </summary>
        uint[] pixelz;

        protected override unsafe BGroup ValidateComponent2(VRenderer renderer, VDevice device, BGroup groups)
        {
            var tex = Texture.Resource?.Texture;

            // Clamped to the same 1..1024 range that SendImpl uses, so both agree on the layout of
            // pixelz.
            int w = Misc.Clamp(SizeX.Value, 1, 1024);
            int h = Misc.Clamp(SizeY.Value, 1, 1024);

            if (tex != null)
            {
                // One more CPU texture than the delay, so the ring below can hold Delay older
                // frames. Changing Delay changes the array length and forces a rebuild.
                int bufSize = Delay.Value + 1;
                if (resizeTex != null)
                {
                    // A change of output size, source format or delay invalidates every buffer, so
                    // all are freed and rebuilt below rather than patched.
                    if (w != resizeTex.SizeX || h != resizeTex.SizeY || tex.Info.Format != resizeTex.Info.Format ||
                        bufSize != cpuTextures.Length)
                    {
                        FreeResources();
                    }
                }

                if (resizeTex == null)
                {
                    // Sized to the new output resolution. It is only reallocated together with the
                    // textures, so its length always matches w * h of resizeTex.
                    pixelz = new uint[w * h];

                    var ctp = new CreateTexturePara(
                        CreateTextureFlag.CPURead,
                        w, h, tex.Info.Format, 1);

                    cpuTextures = new VTexture[bufSize];
                    for (int i = 0; i < cpuTextures.Length; i++)
                    {
                        cpuTextures[i] = new VTexture(ref ctp);
                    }

                    ctp.Flags = CreateTextureFlag.GPURenderTarget | CreateTextureFlag.LinearSampling |
                        CreateTextureFlag.ClampX | CreateTextureFlag.ClampY;
                    resizeTex = new VTexture(ref ctp);
                }
            }



            // Readback and sending happen only on the main thread and only once resources exist;
            // otherwise the groups are returned unchanged with no output.
            if (tex != null && resizeTex != null && VRenderer.IsMainThread)
            {
                EngineApi.StretchRect(tex.Handle, resizeTex.Handle, 1, 1);

                EngineApi.StretchRect(resizeTex.Handle, cpuTextures[curCpuTex].Handle, 0, 1);

                // After writing, the next slot holds the oldest frame, written bufSize-1 frames
                // earlier, so reading it yields Delay frames of latency. For example, with Delay 1
                // (2 slots), slot 0 is written and slot 1 is read; the next frame writes 1 and
                // reads 0.
                curCpuTex = (curCpuTex + 1) % cpuTextures.Length;
                fixed (uint* ptr = pixelz)
                {
                    // Row pitch is 4 bytes times width, matching one uint per pixel in pixelz.
                    EngineApi.ReadTextureUnorm8(cpuTextures[curCpuTex].Handle, new IntPtr(ptr), 4 * w, w, h);
                }

                if (Enabled.Value)
                {
                    foreach (var s in Strips.Value)
                    {
                        s.Value.Send();
                    }
                }
            }

            return groups;
        }

        void FreeResources()
        {
            if (cpuTextures != null)
            {
                foreach (var b in cpuTextures)
                    b.Dispose();
            }

            cpuTextures = null;
            // Reset so the ring index stays inside a newly sized array.
            curCpuTex = 0;

            if (resizeTex != null)
                resizeTex.Dispose();
            resizeTex = null;
        }

        void IGlobalComponent.Activate(VRenderer renderer, int delay)
        {
        }

        void IGlobalComponent.Deactivate()
        {
        }

        void IGlobalComponent.DeviceReset(VRenderer renderer)
        {
            // Only drops the buffers; the next ValidateComponent2 finds resizeTex null and
            // rebuilds them.
            FreeResources();
        }

        void IGlobalComponent.DeviceCreated(VRenderer renderer)
        {
        }

        void IGlobalComponent.SceneHierarchyModified()
        {
        }

        bool IManagedCategories.CanSort
        {
            get
            {
                return true;
            }
        }

        [System.ComponentModel.Localizable(false)]
        string[] IManagedCategories.GetSortedCats()
        {
            // Order in which the property categories are listed.
            return new string[]
            {
                "DMX",
                "Texture",
                "Color Correction",
                "Output",
            };
        }

        [System.ComponentModel.Localizable(false)]
        string[] IManagedCategories.GetDefaultCollapsed()
        {
            return new string[]
            {
                "Color Correction",
            };
        }

        public OptimzationBanReason GetReason()
        {
            // Reports this component as a sender when it opts out of optimization.
            return OptimzationBanReason.Sender;
        }

        /// <summary>
        /// Byte order of the three color channels in each DMX pixel. The X variants add a fourth
        /// channel per pixel, which is left at zero.
        /// </summary>
        public enum Layouts
        {
            RGB,
            RBG,
            GRB,
            GBR,
            BRG,
            BGR,
            RGBX,
            RBGX,
            GRBX,
            GBRX,
            BRGX,
            BGRX,
        }

        /// <summary>
        /// How a strip that overflows a 512-channel universe continues. None sends only the first
        /// universe, Channel splits anywhere, and Pixel moves whole pixels to the next universe.
        /// </summary>
        public enum SpanModes
        {
            None,
            Channel,
            Pixel,
        }

        [MetaData]
        public abstract class PgStripBase : PropertyGroup, IDynamicIcon
        {
            public PgStripBase(Zalrafen.Kernel.CModel.IGroupProperty groupProperty, PropertyGroupPreset preset) : base(groupProperty, preset)
            {
            }

            [OrdinaryProperty(BGroup = BGroup.B, Sort = 1, Min = 0, Default = 0)]
            [Zalrafen.Kernel.CModel.CustomStringConverter("Zalrafen.Designer.Wizards.DMXOutputUniverseConverter, Zalrafen.Designer")]
            protected VInt32 Universe;

            [OrdinaryProperty(BGroup = BGroup.B, Sort = 2, Min = 1, Max = 512, Default = 1)]
            protected VInt32 Channel;

            /// <summary>
            /// First universe number of this strip; outUnis[i] is the output for universe baseUni +
            /// i.
            /// </summary>
            int baseUni;
            System.Collections.Generic.List<IDMXOutputUniverse> outUnis;


            public override void Validate(VRenderer renderer, VDevice device, ref BGroup groups)
            {
                // Only a B-group change can alter Universe. If it did, cached outputs are disposed
                // so SendImpl fetches new ones from the new base.
                if (groups.HasFlag(BGroup.B))
                {
                    var u = Universe.Value;
                    if (u != baseUni)
                    {
                        if (outUnis != null)
                        {
                            foreach (var x in outUnis)
                                x.Dispose();
                            outUnis = null;
                        }

                        baseUni = u;
                    }
                }

            }

            protected override void Dispose(bool disposing)
            {
                base.Dispose(disposing);

                if (outUnis != null)
                {
                    foreach (var x in outUnis)
                        x.Dispose();
                    outUnis = null;
                }

            }

            public System.Drawing.Image GetImage(IClassIconProvider classIconProvider, VRenderer renderer)
            {
                return classIconProvider.GetClassIcon(GetType());
            }

            public enum StripDirection
            {
                Up,
                Down,
                Left,
                Right,
            }

            public abstract void Send();

            /// <summary>
            /// Builds one byte buffer for the whole strip and then hands slices of it to
            /// consecutive universes. len1 pixels run along dir1 and len2 rows step along dir2,
            /// with rows optionally alternating direction.
            /// </summary>
            protected void SendImpl(int startX, int startY,
                StripDirection dir1, int len1,
                StripDirection dir2, int len2,
                bool zigzag)
            {
                var r = Component as DMXFromTexture;
                var l = (Layouts)r.Layout.Value;
                var spanMode = (SpanModes)r.SpanMode.Value;

                int resX = Misc.Clamp(r.SizeX.Value, 1, 1024);
                int resY = Misc.Clamp(r.SizeY.Value, 1, 1024);

                var pixels = r.pixelz;

                // Layouts from RGBX on are the four-channel ones, so the enum order matters here.
                // For example, 8 RGB pixels give 24 bytes and 8 RGBX pixels give 32.
                int srcComp = l >= Layouts.RGBX ? 4 : 3;
                int total = len1 * len2 * srcComp;

                var buf = new byte[total];

                float GainR = r.GainR.Value;
                float GainG = r.GainG.Value;
                float GainB = r.GainB.Value;
                var dmxGamma = (DMXGamma)r.ColorSpace.Value;

                // Skips the float path entirely when gains are all 1 and no gamma is chosen.
                bool doCorrect = GainR != 1.0f || GainG != 1.0f || GainB != 1.0f || dmxGamma != DMXGamma.None;

                int p1dx = 0, p1dy = 0;
                int p2dx = 0, p2dy = 0;

                switch (dir1)
                {
                    case StripDirection.Up: p1dy = -1; break;
                    case StripDirection.Down: p1dy = 1; break;
                    case StripDirection.Left: p1dx = -1; break;
                    case StripDirection.Right: p1dx = 1; break;
                }
                switch (dir2)
                {
                    case StripDirection.Up: p2dy = -1; break;
                    case StripDirection.Down: p2dy = 1; break;
                    case StripDirection.Left: p2dx = -1; break;
                    case StripDirection.Right: p2dx = 1; break;
                }

                // cr, cg and cb are the offsets of red, green and blue within one pixel's bytes.
                // GRB, for instance, gives green at 0, red at 1 and blue at 2.
                int cr = 0;
                int cg = 0;
                int cb = 0;
                switch (l)
                {
                    case Layouts.RGB:
                    case Layouts.RGBX:
                        cr = 0; cg = 1; cb = 2; break;
                    case Layouts.RBG:
                    case Layouts.RBGX:
                        cr = 0; cg = 2; cb = 1; break;
                    case Layouts.GRB:
                    case Layouts.GRBX:
                        cr = 1; cg = 0; cb = 2; break;
                    case Layouts.GBR:
                    case Layouts.GBRX:
                        cr = 2; cg = 0; cb = 1; break;
                    case Layouts.BRG:
                    case Layouts.BRGX:
                        cr = 1; cg = 2; cb = 0; break;
                    case Layouts.BGR:
                    case Layouts.BGRX:
                        cr = 2; cg = 1; cb = 0; break;
                }
                int pixelIndex = 0;
                {
                    int bufIndex = 0;
                    while (bufIndex < total)
                    {
                        int segIndex = pixelIndex % len1; // X axis of the strip
                        int inc = pixelIndex / len1; // Y axis of the strip

                        // Zigzag reverses every odd row. With len1 = 8, pixelIndex 9 is row 1,
                        // segIndex 1, which becomes 8 - 1 - 1 = 6.
                        if (zigzag && ((inc & 0x1) != 0))
                            segIndex = len1 - 1 - segIndex;

                        // Coordinates wrap around the texture. C# % keeps the sign, so a negative
                        // result is shifted up: startX 0 stepping Left gives -1, which becomes 31
                        // at width 32.
                        int x = (startX + segIndex * p1dx + inc * p2dx) % resX;
                        if (x < 0) x += resX;

                        int y = (startY + segIndex * p1dy + inc * p2dy) % resY;
                        if (y < 0) y += resY;

                        var pix = pixels[y * resX + x];
                        if (doCorrect)
                        {
                            float fr = (pix >> 0x10) & 0xFF;
                            float fg = (pix >> 8) & 0xFF;
                            float fb = (pix >> 0) & 0xFF;

                            DMXOutput.ColorCorrect(ref fr, ref fg, ref fb,
                                GainR, GainG, GainB,
                                dmxGamma);

                            buf[bufIndex + cr] = (byte)fr;
                            buf[bufIndex + cg] = (byte)fg;
                            buf[bufIndex + cb] = (byte)fb;
                        }
                        else
                        {
                            buf[bufIndex + cr] = (byte)((pix >> 0x10) & 0xFF);
                            buf[bufIndex + cg] = (byte)((pix >> 8) & 0xFF);
                            buf[bufIndex + cb] = (byte)((pix >> 0) & 0xFF);
                        }

                        pixelIndex++;
                        bufIndex += srcComp;
                    }
                }

                int offs = 0;
                int o = 0;
                // DMX channels are 1-based in the property and 0-based in SetChannels.
                int ch = Channel.Value - 1;

                if (outUnis == null)
                    outUnis = new System.Collections.Generic.List<IDMXOutputUniverse>();

                while (offs < total)
                {
                    int channelCount = total - offs;
                    // Channels left in the current universe, from 512 - ch, always at least 1
                    // since Channel is at most 512.
                    int space = 512 - ch;
                    if (channelCount > space)
                    {
                        channelCount = space;
                        // Pixel and None round down to whole pixels. For example, Channel 505 with
                        // RGB gives ch 504, space 8 and 6 channels (two pixels), and the third
                        // pixel starts at channel 0 of the next universe. If not even one pixel
                        // fits, this universe gets zero channels.
                        if (spanMode != SpanModes.Channel)
                            channelCount = channelCount / srcComp * srcComp;
                    }

                    // Outputs are fetched lazily and cached, one per universe offset o, until
                    // Validate or Dispose clears them.
                    if (o >= outUnis.Count)
                        outUnis.Add(Kernel.Sys.MachineManager.LocalInternal.DMXDriver.GetOutputUniverse(o + baseUni));

                    outUnis[o].SetChannels(ch, buf, channelCount, offs);

                    // None stops after the first universe, so any bytes beyond its space are
                    // dropped.
                    if (spanMode == SpanModes.None)
                        break;

                    offs += channelCount;
                    ch = 0;
                    o++;
                }
            }
        }

        [MetaData]
        public class PgStrip1D : PgStripBase
        {
            public override string DisplayName => string.Format("{0} {1} @ {2},{3}", Length.Value, (StripDirection)Direction.Value, X.Value, Y.Value);

            public override string StaticName => DN;

            [OrdinaryProperty(BGroup = BGroup.A, Sort = 10, Min = 0, Max = 1024, Unit = "px")]
            VInt32 X;

            [OrdinaryProperty(BGroup = BGroup.A, Sort = 11, Min = 0, Max = 1024, Unit = "px")]
            VInt32 Y;

            [OrdinaryProperty(BGroup = BGroup.A, Sort = 12, Default = StripDirection.Up, PropertyType = typeof(StripDirection))]
            VInt32 Direction;

            [OrdinaryProperty(BGroup = BGroup.A, Sort = 13, Min = 0, Max = 1024, Default = 8, Unit = "px")]
            VInt32 Length;

            public PgStrip1D(Zalrafen.Kernel.CModel.IGroupProperty groupProperty, PropertyGroupPreset preset) : base(groupProperty, preset)
            {
            }

            public override void Send()
            {
                // A single row: the second axis has length 1, so its direction never moves a
                // pixel.
                SendImpl(X.Value, Y.Value, (StripDirection)Direction.Value, Length.Value, StripDirection.Down, 1, false);
            }
        }

        [MetaData]
        public class PgStrip2D : PgStripBase
        {
            public override string DisplayName => string.Format("{0} {1}, {2} {3} @ {4},{5}", Length1.Value, (StripDirection)Direction1.Value, Length2.Value, (StripDirection)Direction2.Value, X.Value, Y.Value);

            public override string StaticName => DN;

            [OrdinaryProperty(BGroup = BGroup.A, Sort = 10, Min = 0, Max = 1024, Default = 0, Unit = "px")]
            VInt32 X;

            [OrdinaryProperty(BGroup = BGroup.A, Sort = 11, Min = 0, Max = 1024, Default = 0, Unit = "px")]
            VInt32 Y;

            [OrdinaryProperty(BGroup = BGroup.A, Sort = 12, PropertyType = typeof(StripDirection), Default = StripDirection.Right)]
            VInt32 Direction1;

            /// <summary>
            /// Lengths start at 1 here, so a 2D strip always has at least one pixel.
            /// </summary>
            [OrdinaryProperty(BGroup = BGroup.A, Sort = 13, Min = 1, Max = 1024, Default = 8, Unit = "px")]
            VInt32 Length1;

            [OrdinaryProperty(BGroup = BGroup.A, Sort = 14, PropertyType = typeof(StripDirection), Default = StripDirection.Down)]
            VInt32 Direction2;

            [OrdinaryProperty(BGroup = BGroup.A, Sort = 15, Min = 1, Max = 1024, Default = 8, Unit = "px")]
            VInt32 Length2;

            [OrdinaryProperty(BGroup = BGroup.A, Sort = 16, Default = true)]
            VBoolean Zigzag;

            public PgStrip2D(Zalrafen.Kernel.CModel.IGroupProperty groupProperty, PropertyGroupPreset preset) : base(groupProperty, preset)
            {
            }

            public override void Send()
            {
                // Length1 pixels run along Direction1 and Length2 rows step along Direction2.
                // Zigzag lets alternate rows run back, as in serpentine wiring.
                SendImpl(X.Value, Y.Value, (StripDirection)Direction1.Value, Length1.Value, (StripDirection)Direction2.Value, Length2.Value, Zigzag.Value);
            }
        }
    }
}
