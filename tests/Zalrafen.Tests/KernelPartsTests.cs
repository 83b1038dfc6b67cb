using System;
using System.Collections;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Reflection;
using System.Runtime.Serialization;
using System.Text;
using Xunit;
using Zalrafen.ImageProc.FNG;
using Zalrafen.Kernel.CModel;
using Zalrafen.Kernel.Engine;
using Zalrafen.Kernel.Nodes.Material;
using Zalrafen.Kernel.Particles;

namespace Zalrafen.Tests
{
    /// <summary>
    /// Kernel parts that need little of the core: the noise generators, the OpenType tables read
    /// from a Debian font, the news feed reader, the spline path.
    /// </summary>
    public class KernelPartsTests
    {
        const string DejaVuSans = "/usr/share/fonts/truetype/dejavu/DejaVuSans.ttf";
        static readonly Assembly Kernel = typeof(Zalrafen.Utilities.BinaryReaderExtensions).Assembly;

        /// <summary>
        /// The bytes of one table, found in the font's table directory (tag, checksum, offset,
        /// length per 16-byte record after the 12-byte header).
        /// </summary>
        static byte[] FontTable(string path, string tag)
        {
            byte[] font = File.ReadAllBytes(path);
            Func<int, int> u32 = o => font[o] << 24 | font[o + 1] << 16 | font[o + 2] << 8 | font[o + 3];
            int count = font[4] << 8 | font[5];
            for (int i = 0; i < count; i++)
            {
                int rec = 12 + 16 * i;
                if (Encoding.ASCII.GetString(font, rec, 4) == tag)
                    return font.Skip(u32(rec + 8)).Take(u32(rec + 12)).ToArray();
            }
            throw new InvalidDataException(tag);
        }

        /// <summary>
        /// The table readers open a DirectWrite FontFace in their constructor, which Linux lacks;
        /// the parser runs on an instance made without it, as ParseTable() hands it the table bytes.
        /// </summary>
        static object ParseFontTable(string type, string tag, byte[] bytes = null)
        {
            Type t = Kernel.GetType("Zalrafen.Fonts." + type, true);
            object table = FormatterServices.GetUninitializedObject(t);
            MethodInfo parse = t.GetMethod("ParseTable", BindingFlags.Instance | BindingFlags.NonPublic, null, new[] { typeof(BinaryReader) }, null);
            using (var reader = new BinaryReader(new MemoryStream(bytes ?? FontTable(DejaVuSans, tag))))
                Assert.True((bool)parse.Invoke(table, new object[] { reader }));
            return table;
        }

        static object Field(object o, string name)
        {
            return o.GetType().GetField(name, BindingFlags.Instance | BindingFlags.NonPublic | BindingFlags.Public).GetValue(o);
        }

        [Fact]
        public void FontTables_GiveAscentAndDescentOfDejaVuSans()
        {
            object hhea = ParseFontTable("HheaTable", "hhea");
            Assert.Equal((short)1901, Field(hhea, "Ascender"));
            Assert.Equal((short)-483, Field(hhea, "Descender"));

            object os2 = ParseFontTable("OS2Table", "OS/2");
            Assert.Equal((short)1556, Field(os2, "TypoAscender"));
            Assert.Equal((short)-492, Field(os2, "TypoDescender"));
            Assert.Equal((ushort)1901, Field(os2, "WinAscent"));
            Assert.Equal((ushort)483, Field(os2, "WinDescent"));
        }

        [Fact]
        public void GSubTable_ReadsLookupsAndCoveredGlyphsPerScript()
        {
            object gsub = ParseFontTable("GSubTable", "GSUB");
            var lookups = (IList)Field(gsub, "lookups");
            Assert.Equal(40, lookups.Count);
            var chained = (IList)Field(lookups[1], "subTables");
            Assert.Equal("ChainContextSubst", chained[0].GetType().Name);

            MethodInfo covered = gsub.GetType().GetMethod("GetCoveredGlyphs", BindingFlags.Instance | BindingFlags.NonPublic);
            var latin = (List<ushort>)covered.Invoke(gsub, new object[] { new[] { "latn" } });
            // 'f' (glyph 73) starts the fi ligature (glyph 5042).
            Assert.Contains((ushort)73, latin);
            Assert.Contains((ushort)5042, latin);
            Assert.Empty((List<ushort>)covered.Invoke(gsub, new object[] { new[] { "zzzz" } }));
        }

        /// <summary>
        /// A GSUB table whose feature list lies near its end, so that its one feature sits past
        /// byte 65535 of the table: the glyphs of the lookup that feature uses are covered.
        /// </summary>
        [Fact]
        public void GSubTable_ReadsAFeaturePastByte65535()
        {
            var bytes = new byte[0x10006];
            Action<int, int[]> put = (at, words) =>
            {
                for (int i = 0; i < words.Length; i++) { bytes[at + 2 * i] = (byte)(words[i] >> 8); bytes[at + 2 * i + 1] = (byte)words[i]; }
            };
            // Version 1.0, script list at 10, feature list at 0xFFF0, lookup list at 32.
            put(0, new[] { 1, 0, 10, 0xFFF0, 32 });
            // Script "latn", whose default language system uses feature 0.
            put(10, new[] { 1, 'l' << 8 | 'a', 't' << 8 | 'n', 8, 4, 0, 0, 0xFFFF, 1, 0 });
            // One lookup: a single substitution of glyph 7 by 8.
            put(32, new[] { 1, 4, 1, 0, 1, 8, 1, 6, 1, 1, 1, 7 });
            // Feature "liga" at 0xFFF0 + 16, using lookup 0.
            put(0xFFF0, new[] { 1, 'l' << 8 | 'i', 'g' << 8 | 'a', 16 });
            put(0x10000, new[] { 0, 1, 0 });

            object gsub = ParseFontTable("GSubTable", "GSUB", bytes);
            MethodInfo covered = gsub.GetType().GetMethod("GetCoveredGlyphs", BindingFlags.Instance | BindingFlags.NonPublic);
            Assert.Equal(new ushort[] { 7, 8 }, (List<ushort>)covered.Invoke(gsub, new object[] { new[] { "latn" } }));
        }

        /// <summary>
        /// LTC at 25 fps in 48 kHz audio: 80 bits of 24 samples a frame, each bit changing level at
        /// its start and a 1 at its middle too. A frame of zeros and its sync word reads as 25 fps.
        /// </summary>
        [Fact]
        public void LtcWav_ReadsTimecodeOf25FpsAudioAs25Fps()
        {
            var ones = new[] { 66, 67, 68, 69, 70, 71, 72, 73, 74, 75, 76, 77, 79 };
            var samples = new List<short>();
            short level = 10000;
            for (int bit = 0; bit < 160; bit++)
                for (int s = 0; s < 24; s++)
                {
                    if (s == 0 || s == 12 && ones.Contains(bit % 80)) level = (short)-level;
                    samples.Add(level);
                }
            Type t = Kernel.GetType("Zalrafen.DeviceIO.LTCwav", true);
            object ltc = Activator.CreateInstance(t);
            t.GetMethod("AddData").Invoke(ltc, new object[] { samples.ToArray() });
            var args = new object[1];
            Assert.True((bool)t.GetMethod("Analyse").Invoke(ltc, args));
            Assert.Equal(Zalrafen.Config.MachineConfigFile.CTiming.CTimecodeFormat.F25, ((Zalrafen.DeviceIO.VTimeCode)args[0]).TimeCodeType);
        }
    
        static float[,] Noise(NoiseType type, int seed)
        {
            var p = new AllParams { NoiseType = type, StateSeed = seed, ImageWidth = 24, ImageHeight = 16, Seamless = true, NoiseWashAmount = 0.3f };
            var data = new NoiseData { AllParams = p };
            data.Generate();
            Assert.True(data.MinValue < data.MaxValue);
            return data.NoiseVals;
        }

        [Fact]
        public void NoiseData_SameSeedSameGrid_OtherSeedOtherGrid()
        {
            float[,] a = Noise(NoiseType.FBM, 7);
            Assert.Equal(24 * 16, a.Length);
            Assert.Equal(a.Cast<float>(), Noise(NoiseType.FBM, 7).Cast<float>());
            Assert.NotEqual(a.Cast<float>(), Noise(NoiseType.FBM, 8).Cast<float>());
        }

        /// <summary>
        /// The noise image's colour table: a hard edge (two stops at 0) starts on the second stop's colour,
        /// and fewer samples than the map has segments stay on the stops they fall between.
        /// </summary>
        [Fact]
        public void ColorMapFill_HardEdgeAndFewSamples()
        {
            var edge = new ColorMap("Edge");
            edge.Add(0f, System.Drawing.Color.Red);
            edge.Add(0f, System.Drawing.Color.Blue);
            edge.Add(1f, System.Drawing.Color.White);
            var colors = new System.Drawing.Color[256];
            edge.Fill(colors, new LinearColorInterpolator());
            Assert.Equal(edge[1].Color.ToArgb(), colors[0].ToArgb());

            // Twelve stripes into eight colours: sample 3 (0.375) lies an eighth of the way from stop 4 (white,
            // 4/11) to stop 5 (black).
            colors = new System.Drawing.Color[8];
            ColorMap.Stripes.Fill(colors, new LinearColorInterpolator());
            Assert.Equal(223, colors[3].R);
        }

        /// <summary>
        /// An open path of one span evaluated just short of its end (AxisFromPath's Position
        /// 99.99999 % gives 0.9999999): the point lies at the span's end.
        /// </summary>
        [Fact]
        public void SplinePath_OneSpanJustShortOfItsEndGivesItsEndPoint()
        {
            Func<float, Zalrafen.Kernel.Gfx.SplinePath.Point> point = x => new Zalrafen.Kernel.Gfx.SplinePath.Point { pos = new Zalrafen.Kernel.Gfx.SplinePath.Vector3WithTangents(new Zalrafen.Kernel.Engine.Vector3(x, 0, 0)) };
            var path = new Zalrafen.Kernel.Gfx.SplinePath { segments = new[] { new Zalrafen.Kernel.Gfx.SplinePath.Segment { points = new[] { point(0), point(10) } } } };
            Assert.Equal(10f, path.Eval(0, 0.9999999f).position.x, 3);
        }

        /// <summary>
        /// The renderer's meter keeps values in its three sets: the frame times (as DemoON and
        /// BroadcastBoard's "R" timer add them) and the system and GPU memory, added directly.
        /// </summary>
        [Fact]
        public void RendererPerfMeter_KeepsValuesInItsThreeSets()
        {
            var meter = new Zalrafen.Kernel.Gfx.VRenderer().PerfMeter;
            meter.AddValue(Zalrafen.Kernel.Gfx.VRenderer.PERFORM, "R", 7.1, System.Drawing.Color.Yellow);
            meter.CumulateValue(Zalrafen.Kernel.Gfx.VRenderer.PERFORM);
            meter.AddValue(Zalrafen.Kernel.Gfx.VRenderer.PERFORM, "R", 9.1, System.Drawing.Color.Yellow);
            meter.CumulateValue(Zalrafen.Kernel.Gfx.VRenderer.PERFORM);
            meter.ResetCumulation(Zalrafen.Kernel.Gfx.VRenderer.PERFORM);
            meter.AddValue(Zalrafen.Kernel.Gfx.VRenderer.SysMem, "CPU", 1014, System.Drawing.Color.LightGray);
            meter.AddValue(Zalrafen.Kernel.Gfx.VRenderer.GPUMem, "Fix", 32, System.Drawing.Color.Yellow);

            var sets = (IDictionary)typeof(Zalrafen.Kernel.Tools.PerforMeter).GetField("performanceSets", BindingFlags.NonPublic | BindingFlags.Instance).GetValue(meter);
            var frame = (Zalrafen.Kernel.Tools.PerforMeter.PerfSet)sets[Zalrafen.Kernel.Gfx.VRenderer.PERFORM];
            Assert.Equal("R: 9.1ms ", frame.ToString());
            Assert.Equal("R: 8.1ms ", frame.ToString(true));   // the average of the cumulated frames
            Assert.Equal("CPU: 1014.0Mb ", sets[Zalrafen.Kernel.Gfx.VRenderer.SysMem].ToString());
            Assert.Equal("Fix: 32.0Mb ", sets[Zalrafen.Kernel.Gfx.VRenderer.GPUMem].ToString());
        }

        /// <summary>
        /// A board that lists only the progressive 1080 formats gets one of them as its default
        /// video format, so the board can start with it.
        /// </summary>
        [Fact]
        public void BroadcastDefault_OfProgressiveOnlyBoard_IsAFormatItLists()
        {
            var board = new Zalrafen.Kernel.Sys.BoardDescriptor(Zalrafen.Kernel.Sys.Broadcast.BroadcastManager.NONE.Vendor, "p", Zalrafen.Kernel.Sys.Broadcast.BoardOperationModes.Fullscreen,
                Zalrafen.Kernel.Sys.Broadcast.VideoFormat.HD1080p, "P", null, null);
            var config = new Zalrafen.Kernel.Sys.Broadcast.BroadcastConfiguration();
            config.SetDefault(board);
            Assert.Equal(Zalrafen.Kernel.Sys.Broadcast.VideoFormat.HD1080p_29_97, config.VideoFormat);
        }

        /// <summary>A turn of 30 degrees about Y, then 90 about X (YXZ, the gimbal lock) reads back as those angles.</summary>
        [Fact]
        public void EulerAnglesYxz_AtNinetyDegreesX_ReadBackAsTurned()
        {
            var m = SlimDX.Matrix.RotationY((float)Math.PI / 6) * SlimDX.Matrix.RotationX((float)Math.PI / 2);
            Zalrafen.Kernel.Gfx.MatrixDecomposition.ExtractEulerAngles(m, Zalrafen.Basics.Axis.AxisRotationOrder.YXZ, out float x, out float y, out float z, out bool gimbalLock);
            Assert.Equal(new[] { 90f, 30f, 0f }, new[] { x, y, z }.Select(a => (float)Math.Round(a, 3)));
        }

        /// <summary>A transform scaled to nothing on every axis splits into no rotation.</summary>
        [Fact]
        public void PolarDecomposition_OfZeroScale_GivesNoRotation()
        {
            Zalrafen.Kernel.Gfx.PolarDecomposition.Decompose(SlimDX.Matrix.Scaling(0, 0, 0), out SlimDX.Vector3 scale, out SlimDX.Quaternion rot, out SlimDX.Vector3 pos);
            Assert.Equal(SlimDX.Quaternion.Identity, rot);
        }

        /// <summary>
        /// The "Show Rim" choice of the thick line material culls the two other line parts, the
        /// front and back lines.
        /// </summary>
        [Fact]
        public void DrawingLines_ShowRim_CullsFrontAndBack()
        {
            var md = new MaterialV6(new Zalrafen.Kernel.Sys.VScene(), "m").MaterialDefinition;
            var lines = ((VGroupProperty<PgDrawingBase>)Field(md, "Drawing")).SelectPreset<PgDrawingLines>();
            ((VInt32)Field(lines, "LineCulling")).SetValue(3);
            var groups = BGroup.A;
            lines.Validate(null, null, ref groups);
            Assert.Equal(ThickLineFlags.CullFront | ThickLineFlags.CullBack, (ThickLineFlags)Field(lines, "flags") & (ThickLineFlags.CullFront | ThickLineFlags.CullRim | ThickLineFlags.CullBack));
        }

        /// <summary>The display text of an off texture function reads back as off.</summary>
        [Fact]
        public void ComponentFunctionDisplayText_OfOff_ReadsBackAsOff()
        {
            var tc = new ComponentFunctionDisplayTypeConverter();
            Assert.Equal(TexTarget.Off, ((ComponentFunction)tc.ConvertFromString(tc.ConvertToString(ComponentFunction.Off))).Target);
        }

        /// <summary>
        /// A material node's shade mode as it starts (Inherit), shown by the property editor's
        /// converter and read back, stays Inherit.
        /// </summary>
        [Fact]
        public void ShadeModeInherit_ShownAndReadBack_StaysInherit()
        {
            var tc = Zalrafen.Kernel.EnumEx.TranslateConverter(null, typeof(ShadeMode));
            Assert.Equal(ShadeMode.Inherit, tc.ConvertFromString(tc.ConvertToString(ShadeMode.Inherit)));
        }

        /// <summary>
        /// A nexus edge layer whose material source references no material validates to no material
        /// instead of failing.
        /// </summary>
        [Fact]
        public void NexusEdges_WithoutMaterialSource_ValidateToNoMaterial()
        {
            var host = new ParticleSystem(new Zalrafen.Kernel.Sys.VScene(), "p");
            var edges = new VGroupProperty<PgNexusPrimEdge>(host, BGroup.A).SelectPreset<PgNexusPrimEdge>();
            ((VGroupProperty<PgMaterialDefinitionSource>)Field(edges, "Material")).SelectPreset<PgMaterialDefinitionProperty>();
            var groups = BGroup.B;
            edges.Validate(null, null, ref groups);
            Assert.Null(Field(edges, "material"));
        }

        /// <summary>
        /// Emitter data with Color alone reads 4 floats a particle: 8 floats give two particles
        /// their colours.
        /// </summary>
        [Fact]
        public void EmitDataMulti_ColorAlone_ReadsFourFloatsAParticle()
        {
            var host = new ParticleSystem(new Zalrafen.Kernel.Sys.VScene(), "p");
            var multi = new VGroupProperty<PgEmitDataProvider>(host, BGroup.A).SelectPreset<PgEmitDataMulti>();
            ((VInt32)Field(multi, "Attributes")).SetValue((int)ParaEmitDataAttr.Color);
            ((VArray<float>)Field(multi, "Data")).SetValue(new float[] { 1, 2, 3, 4, 5, 6, 7, 8 });
            var groups = BGroup.A | BGroup.B;
            multi.Validate(null, null, ref groups);
            var dest = new float[8];
            DesignerEditorsTests.Call(multi, "UpdateParticleData", 2, new EmitDataLayout { Stride = 4 }, dest);
            Assert.Equal(new float[] { 1, 2, 3, 4, 5, 6, 7, 8 }, dest);
        }

        /// <summary>
        /// Emitter data with Size, Width and Rotation puts each value of a record in its own slot of
        /// the data emitter's layout.
        /// </summary>
        [Fact]
        public void EmitDataMulti_SizeWidthRotation_FillTheirOwnSlots()
        {
            var host = new ParticleSystem(new Zalrafen.Kernel.Sys.VScene(), "p");
            var multi = new VGroupProperty<PgEmitDataProvider>(host, BGroup.A).SelectPreset<PgEmitDataMulti>();
            var attributes = ParaEmitDataAttr.Size | ParaEmitDataAttr.Width | ParaEmitDataAttr.Rotation;
            ((VInt32)Field(multi, "Attributes")).SetValue((int)attributes);
            ((VArray<float>)Field(multi, "Data")).SetValue(new float[] { 2, 3, 4 });
            var groups = BGroup.A | BGroup.B;
            multi.Validate(null, null, ref groups);
            var layout = (EmitDataLayout)typeof(PgEmitData).GetMethod("MakeLayout", BindingFlags.Static | BindingFlags.NonPublic).Invoke(null, new object[] { attributes });
            var dest = new float[layout.Stride];
            DesignerEditorsTests.Call(multi, "UpdateParticleData", 1, layout, dest);
            Assert.Equal(new float[] { 2, 3, 4 }, dest);
        }

        /// <summary>
        /// A collision plane with events off reports no event link name; with events on it reports
        /// its event name.
        /// </summary>
        [Fact]
        public void CollisionPlane_ReportsItsEventNameOnlyWithEventsOn()
        {
            var plane = new VGroupProperty<PgParticleModule>(new ParticleSystem(new Zalrafen.Kernel.Sys.VScene(), "p"), BGroup.A).SelectPreset<PgAnimCollisionPlane>();
            var stream = new ParticleEngine().AddStream(10);
            foreach (var on in new[] { false, true })
            {
                ((VBoolean)Field(plane, "EventEnable")).SetValue(on);
                DesignerEditorsTests.Call(plane, "Init", stream, null, null);
                var names = new List<string>();
                DesignerEditorsTests.Call(plane, "AllLinkNames", names);
                Assert.Equal(on ? new[] { "LinkName" } : new string[0], names);
            }
        }

        /// <summary>A gain effect at Gain 50 with a white tint multiplies the layer's colour by a half and keeps its alpha.</summary>
        [Fact]
        public void IppGain_AtGainFifty_HalvesTheColour()
        {
            var gain = new VGroupProperty<Zalrafen.Kernel.Layers.PgIppEffect>(new ParticleSystem(new Zalrafen.Kernel.Sys.VScene(), "p"), BGroup.A).SelectPreset<Zalrafen.Kernel.Layers.PgIppGain>();
            gain.Gain = 50;
            var builder = new Zalrafen.Kernel.Layers.IppBuilder();
            gain.CreateIPP(builder, null, () => { });
            var mul = (Vector4)builder.Current.Steps.Single(s => s.Name == "TailColorMul").Args[1];
            Assert.Equal(new[] { 0.5f, 0.5f, 0.5f, 1f }, new[] { mul.x, mul.y, mul.z, mul.w });
        }

        /// <summary>
        /// A hue shift of the colour difference keyer (and of the video pipe's keyer) turns the colours about the
        /// luma axis, so grey stays grey of the same brightness.
        /// </summary>
        [Fact]
        public void ColorDiffKey_HueShift_KeepsGrey()
        {
            var key = new VGroupProperty<Zalrafen.Kernel.Layers.PgIppEffect>(new ParticleSystem(new Zalrafen.Kernel.Sys.VScene(), "p"), BGroup.A).SelectPreset<Zalrafen.Kernel.Layers.PpIppColorDiffKey>();
            key.HueShift = 90;
            var groups = BGroup.B;
            key.Validate(null, null, ref groups);
            var video = new IppState.TailColorDiffKeyPara();
            video.SetHue((float)Math.PI / 2, 0, 50, 0, 0);
            foreach (var p in new[] { (IppState.TailColorDiffKeyPara)Field(key, "para"), video })
                Assert.Equal(new[] { 1f, 1f, 1f }, new[] { p.mati.x + p.matj.x + p.matk.x, p.mati.y + p.matj.y + p.matk.y, p.mati.z + p.matj.z + p.matk.z }.Select(v => (float)Math.Round(v, 3)));
        }

        /// <summary>A tracking receiver's UDP reader, whose socket is bound and never connected, closes it on Dispose.</summary>
        [Fact]
        public void WaitingUdpReader_Dispose_ClosesItsBoundSocket()
        {
            var reader = new Zalrafen.Kernel.Sys.WaitingUdpReader(0);
            reader.Dispose();
            Assert.False(reader.Wait(0));
        }
    }
}
