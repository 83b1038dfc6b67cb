/*
 * A render-option component that sets the color write mask, backface culling, fill mode, line
 * antialiasing and last-pixel drawing. The four channel flags are stored as booleans and the modes
 * as integers, all in group A. When group A validates, ValidateComponent2 folds the flags into one
 * ColorWriteEnable mask, casts the integers to their enums, and caches the results in the state_
 * fields. SetupAbs sends only those cached values to the device's render options, and RestoreAbs
 * undoes them. Before the first validation the cached fields hold their zero defaults.
 */
using System.ComponentModel;
using System.Runtime.Serialization;
using Zalrafen.Kernel;
using Zalrafen.Kernel.CModel;
using Zalrafen.Kernel.Engine;
using Zalrafen.Kernel.Gfx;
using Zalrafen.Kernel.IO;
using Zalrafen.Kernel.Sys;

namespace Zalrafen.Basics
{
    [MetaData]
    public class RenderOptions : RenderOptionsBase, IManagedCategories
    {
        /// <summary>
        /// Category order returned by GetSortedCats; being static, the one array is shared by every
        /// instance.
        /// </summary>
        [Localizable(false)]
        static string[] SORTED = new string[] { "Backface", "FillMode", "ColorWrite", "Lines", "State" };


        protected VBoolean _ColorWriteR;
        protected VBoolean _ColorWriteG;
        protected VBoolean _ColorWriteB;
        protected VBoolean _ColorWriteA;

        protected VInt32 _BackfaceCulling;
        protected VInt32 _FillMode;

        protected VInt32 _LinesAntiAlias;
        protected VInt32 _LinesLastPixel;

        /// <summary>
        /// Values cached by ValidateComponent2 and consumed by SetupAbs.
        /// </summary>
        private ColorWriteEnable state_color;
        private CullMode state_cull;
        private FillMode state_fill;
        private YesNo state_line, state_last;

        public RenderOptions(VSite site, string name)
            : base(site, name)
        {
            _ColorWriteR = new VBoolean(BGroup.A, this, true);
            _ColorWriteG = new VBoolean(BGroup.A, this, true);
            _ColorWriteB = new VBoolean(BGroup.A, this, true);
            _ColorWriteA = new VBoolean(BGroup.A, this, true);

            // Enum modes are kept as VInt32 and converted back by casts in the getters and in
            // ValidateComponent2.
            _BackfaceCulling = new VInt32(BGroup.A, this, (int)CullMode.None);
            _FillMode = new VInt32(BGroup.A, this, (int)Zalrafen.Kernel.Engine.FillMode.Solid);

            _LinesAntiAlias = new VInt32(BGroup.A, this, (int)YesNo.Inherit);
            _LinesLastPixel = new VInt32(BGroup.A, this, (int)YesNo.Inherit);

            // Only culling and fill mode are marked Favored.
            _BackfaceCulling.Favored = true;
            _FillMode.Favored = true;
        }

        [VBindable]
        [VCategory("ColorWrite")]
        [DefaultValue(true)]

        [Sort(1)]
        public bool ColorWriteR
        {
            get { return _ColorWriteR.Value; }
            set { _ColorWriteR.SetValue(value); }
        }

        [VBindable]
        [VCategory("ColorWrite")]
        [DefaultValue(true)]
        [Sort(2)]
        public bool ColorWriteG
        {
            get { return _ColorWriteG.Value; }
            set { _ColorWriteG.SetValue(value); }
        }

        [VBindable]
        [VCategory("ColorWrite")]
        [DefaultValue(true)]
        [Sort(3)]
        public bool ColorWriteB
        {
            get { return _ColorWriteB.Value; }
            set { _ColorWriteB.SetValue(value); }
        }

        [VBindable]
        [VCategory("ColorWrite")]
        [DefaultValue(true)]
        [Sort(4)]
        public bool ColorWriteA
        {
            get { return _ColorWriteA.Value; }
            set { _ColorWriteA.SetValue(value); }
        }

        [VBindable]
        [VCategory("Backface")]
        [DefaultValue(CullMode.None)]
        public CullMode BackfaceCulling
        {
            // The int is narrowed to byte before the enum cast, which in an unchecked context
            // keeps its low 8 bits, so 257 reads back as 1.
            get { return (CullMode)(byte)_BackfaceCulling.Value; }
            set { _BackfaceCulling.SetValue((int)value); }
        }

        [VBindable]
        [VCategory("FillMode")]
        [DefaultValue(Zalrafen.Kernel.Engine.FillMode.Solid)]
        public Zalrafen.Kernel.Engine.FillMode FillMode
        {
            get { return (Zalrafen.Kernel.Engine.FillMode)(byte)_FillMode.Value; }
            set { _FillMode.SetValue((int)value); }
        }

        [VBindable]
        [VCategory("Lines")]
        [DefaultValue(YesNo.Inherit)]
        public YesNo LinesAntiAlias
        {
            // Unlike culling and fill mode, the YesNo values are cast straight from int without
            // narrowing.
            get { return (YesNo)_LinesAntiAlias.Value; }
            set { _LinesAntiAlias.SetValue((int)value); }
        }

        [VBindable]
        [VCategory("Lines")]
        [DefaultValue(YesNo.Inherit)]
        public YesNo LinesLastPixel
        {
            get { return (YesNo)_LinesLastPixel.Value; }
            set { _LinesLastPixel.SetValue((int)value); }
        }

        /// <summary>
        /// Writes the base data, version 1, the four channel flags, culling, fill mode and the two
        /// line settings; Deserialize reads in exactly this order.
        /// </summary>
        protected override void Serialize(ISerializer serializer, StreamingContext context)
        {
            base.Serialize(serializer, context);

            serializer.WriteVersion(1);

            serializer.Write(_ColorWriteR);
            serializer.Write(_ColorWriteG);
            serializer.Write(_ColorWriteB);
            serializer.Write(_ColorWriteA);
            serializer.Write(_BackfaceCulling);
            serializer.Write(_FillMode);
            serializer.Write(_LinesAntiAlias);
            serializer.Write(_LinesLastPixel);
        }

        protected override void Deserialize(IDeserializer deserializer, StreamingContext context)
        {
            base.Deserialize(deserializer, context);

            deserializer.ReadVersion(1);

            _ColorWriteR = (VBoolean)deserializer.ReadObject();
            _ColorWriteG = (VBoolean)deserializer.ReadObject();
            _ColorWriteB = (VBoolean)deserializer.ReadObject();
            _ColorWriteA = (VBoolean)deserializer.ReadObject();
            _BackfaceCulling = (VInt32)deserializer.ReadObject();
            _FillMode = (VInt32)deserializer.ReadObject();
            _LinesAntiAlias = (VInt32)deserializer.ReadObject();
            _LinesLastPixel = (VInt32)deserializer.ReadObject();
        }

        protected override BGroup ValidateComponent2(VRenderer renderer, VDevice device, BGroup groups)
        {
            if ((groups & BGroup.A) != 0)
            {
                // Starts empty and ORs in a bit per enabled channel, so R and A on with G and B
                // off gives Red|Alpha, and all four off leaves 0.
                ColorWriteEnable color = 0;
                if (_ColorWriteR.Value) color |= ColorWriteEnable.Red;
                if (_ColorWriteG.Value) color |= ColorWriteEnable.Green;
                if (_ColorWriteB.Value) color |= ColorWriteEnable.Blue;
                if (_ColorWriteA.Value) color |= ColorWriteEnable.Alpha;

                state_color = color;
                // Uses the same byte narrowing as the getters, so the cached mode equals what the
                // properties report.
                state_cull = (CullMode)(byte)_BackfaceCulling.Value;
                state_fill = (Zalrafen.Kernel.Engine.FillMode)(byte)_FillMode.Value;
                state_line = (YesNo)_LinesAntiAlias.Value;
                state_last = (YesNo)_LinesLastPixel.Value;
            }

            return groups;
        }

        public override bool SetupAbs(Zalrafen.Kernel.Sys.AbsNodeBase absNode, Zalrafen.Kernel.Gfx.VRenderer renderer, Zalrafen.Kernel.Gfx.VDevice device, Zalrafen.Kernel.Gfx.VRenderContext context)
        {
            // Argument order is mask, cull, fill, antialias, last pixel; RestoreAbs later undoes
            // this setup.
            device.VRS.RenderOptions.Setup(
                state_color,
                state_cull,
                state_fill,
                state_line,
                state_last
                );
            return true;
        }

        public override void RestoreAbs(Zalrafen.Kernel.Sys.AbsNodeBase absNode, Zalrafen.Kernel.Gfx.VRenderer renderer, Zalrafen.Kernel.Gfx.VDevice device, Zalrafen.Kernel.Gfx.VRenderContext context)
        {
            device.VRS.RenderOptions.Restore();
        }

        public bool CanSort { get { return true; } }

        public string[] GetDefaultCollapsed()
        {
            return null;
        }

        public string[] GetSortedCats()
        {
            return SORTED;
        }
    }
}
