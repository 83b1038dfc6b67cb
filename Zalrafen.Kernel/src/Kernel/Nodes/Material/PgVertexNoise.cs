/*
 * Holds vertex-noise settings and feeds them to the device's VertexCosine state during rendering.
 * All eleven values belong to group A, so any change makes Validate recompute the flags, the
 * frequency and amount vectors, the scale and the animate value. Setup saves the device's previous
 * VertexCosine state and writes the cached values. Restore puts the saved state back.
 */
using Zalrafen.Kernel.Engine;
using Zalrafen.Kernel.Gfx;
using Zalrafen.Kernel.IO;
using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.Drawing;
using System.Runtime.Serialization;
using Zalrafen.Kernel.CModel;
using Zalrafen.Kernel.Sys;

namespace Zalrafen.Kernel.Nodes.Material
{
    [MetaData]
    public class PgVertexNoise : PgMaterialElement, IDynamicIcon
    {
        public override string StaticName { get { return DN; } }
        public override string DisplayName => "";

        protected VBoolean _ApproximateNormals;
        /// <summary>
        /// This is the only value here marked VBindableSupport.None. The others carry a plain
        /// VBindable attribute.
        /// </summary>
        [Sort(11, 1)][VBindable(VBindableSupport.None)]
        [DefaultValue(true)]
        public bool ApproximateNormals { get { return _ApproximateNormals.Value; } set { _ApproximateNormals.SetValue(value); } }

        protected VSingle _Animate;
        [Sort(12, 1)][VBindable]
        [DefaultValue(0f)]
        [MinMax(float.MinValue, float.MaxValue, 0.01f)]
        public float Animate { get { return _Animate.Value; } set { _Animate.SetValue(value); } }

        protected VSingle _Scale;
        [Sort(21, 1)][VBindable]
        [DefaultValue(1f)]
        [MinMax(float.MinValue, float.MaxValue, 0.01f)]
        public float Scale { get { return _Scale.Value; } set { _Scale.SetValue(value); } }

        protected VSingle _FrequencyX;
        [Sort(22, 1)][VBindable]
        [DefaultValue(1.1f)]
        [MinMax(float.MinValue, float.MaxValue, 0.2f)]
        public float FrequencyX { get { return _FrequencyX.Value; } set { _FrequencyX.SetValue(value); } }
        protected VSingle _FrequencyY;
        [Sort(23, 1)][VBindable]
        [DefaultValue(1.3f)]
        [MinMax(float.MinValue, float.MaxValue, 0.2f)]
        public float FrequencyY { get { return _FrequencyY.Value; } set { _FrequencyY.SetValue(value); } }
        protected VSingle _FrequencyZ;
        [Sort(24, 1)][VBindable]
        [DefaultValue(1.7f)]
        [MinMax(float.MinValue, float.MaxValue, 0.2f)]
        public float FrequencyZ { get { return _FrequencyZ.Value; } set { _FrequencyZ.SetValue(value); } }
        protected VSingle _FrequencyAll;
        [Sort(25, 1)][VBindable]
        [DefaultValue(1f)]
        [MinMax(float.MinValue, float.MaxValue, 0.2f)]
        public float FrequencyAll { get { return _FrequencyAll.Value; } set { _FrequencyAll.SetValue(value); } }

        protected VSingle _AmountX;
        [Sort(26, 1)][VBindable]
        [DefaultValue(1f)]
        [MinMax(float.MinValue, float.MaxValue, 0.2f)]
        public float AmountX { get { return _AmountX.Value; } set { _AmountX.SetValue(value); } }
        protected VSingle _AmountY;
        [Sort(27, 1)][VBindable]
        [DefaultValue(1f)]
        [MinMax(float.MinValue, float.MaxValue, 0.01f)]
        public float AmountY { get { return _AmountY.Value; } set { _AmountY.SetValue(value); } }
        protected VSingle _AmountZ;
        [Sort(28, 1)][VBindable]
        [DefaultValue(1f)]
        [MinMax(float.MinValue, float.MaxValue, 0.01f)]
        public float AmountZ { get { return _AmountZ.Value; } set { _AmountZ.SetValue(value); } }
        protected VSingle _AmountAll;
        [Sort(29, 1)][VBindable]
        [DefaultValue(0.1f)]
        [MinMax(float.MinValue, float.MaxValue, 0.01f)]
        public float AmountAll { get { return _AmountAll.Value; } set { _AmountAll.SetValue(value); } }

        public PgVertexNoise(IGroupProperty groupProperty, PropertyGroupPreset preset) : base(groupProperty, preset) { }

        /// <summary>
        /// Every value is placed in group A, which is the only group Validate checks. The defaults
        /// match the DefaultValue attributes.
        /// </summary>
        protected override void CreateMembers()
        {
            base.CreateMembers();
            _Scale = new VSingle(BGroup.A, Component, 1);
            _FrequencyX = new VSingle(BGroup.A, Component, 1.1f);
            _FrequencyY = new VSingle(BGroup.A, Component, 1.3f);
            _FrequencyZ = new VSingle(BGroup.A, Component, 1.7f);
            _FrequencyAll = new VSingle(BGroup.A, Component, 1f);
            _AmountX = new VSingle(BGroup.A, Component, 1f);
            _AmountY = new VSingle(BGroup.A, Component, 1f);
            _AmountZ = new VSingle(BGroup.A, Component, 1f);
            _AmountAll = new VSingle(BGroup.A, Component, 0.1f);
            _Animate = new VSingle(BGroup.A, Component, 0f);
            _ApproximateNormals = new VBoolean(BGroup.A, Component, true);
        }

        /// <summary>
        /// The write order differs from the declaration order and must match the read order in
        /// Deserialize exactly.
        /// </summary>
        protected override void Serialize(ISerializer serializer, StreamingContext context)
        {
            base.Serialize(serializer, context);
            serializer.WriteVersion(1);
            serializer.Write(_Scale);
            serializer.Write(_FrequencyX);
            serializer.Write(_FrequencyY);
            serializer.Write(_FrequencyZ);
            serializer.Write(_FrequencyAll);
            serializer.Write(_AmountX);
            serializer.Write(_AmountY);
            serializer.Write(_AmountZ);
            serializer.Write(_AmountAll);
            serializer.Write(_Animate);
            serializer.Write(_ApproximateNormals);
        }

        protected override void Deserialize(IDeserializer deserializer, StreamingContext context)
        {
            base.Deserialize(deserializer, context);
            // The version is read but not checked, so all eleven values are expected in every
            // stream.
            int ver = deserializer.ReadVersion(1);
            _Scale = (VSingle)deserializer.ReadObject();
            _FrequencyX = (VSingle)deserializer.ReadObject();
            _FrequencyY = (VSingle)deserializer.ReadObject();
            _FrequencyZ = (VSingle)deserializer.ReadObject();
            _FrequencyAll = (VSingle)deserializer.ReadObject();
            _AmountX = (VSingle)deserializer.ReadObject();
            _AmountY = (VSingle)deserializer.ReadObject();
            _AmountZ = (VSingle)deserializer.ReadObject();
            _AmountAll = (VSingle)deserializer.ReadObject();
            _Animate = (VSingle)deserializer.ReadObject();
            _ApproximateNormals = (VBoolean)deserializer.ReadObject();
        }

        /// <summary>
        /// This is an empty preset list.
        /// </summary>
        internal static readonly IEnumerable<PropertyGroupPreset> PRESETS = new PropertyGroupPreset[] {};

        /// <summary>
        /// These are the cached results of Validate that Setup pushes to the device.
        /// </summary>
        private VertexCosineEnum flags;
        private Vector3 freq;
        private Vector3 amount;
        private float scale;
        private float animate;

        public override void Validate(VRenderer renderer, VDevice device, ref BGroup groups)
        {
            if (groups.HasFlag(BGroup.A))
            {
                // The per-axis frequencies are scaled by FrequencyAll × 2π. With the defaults,
                // freq.X = 1.1 × 1 × 6.2832 ≈ 6.91 and freq.Z ≈ 10.68.
                var all = FrequencyAll * (float)Math.PI * 2;
                // Enable is always set, and Approx is added only when ApproximateNormals is true.
                flags = VertexCosineEnum.Enable;
                if (ApproximateNormals)
                    flags |= VertexCosineEnum.Approx;
                freq = new Vector3(FrequencyX * all, FrequencyY * all, FrequencyZ * all);
                // The same variable is reused as the amount multiplier. With the defaults each
                // amount axis becomes 1 × 0.1 = 0.1.
                all = AmountAll;
                amount = new Vector3(AmountX * all, AmountY * all, AmountZ * all);
                scale = Scale;
                animate = Animate;
            }
        }

        /// <summary>
        /// These hold the previous VertexCosine state captured by Setup.
        /// </summary>
        VertexCosineEnum oldFlags;
        Vector3 oldFreq;
        Vector3 oldAmount;
        float oldScale;
        float oldAnimate;

        public override void Setup(VRenderer renderer, VDevice device, VRenderContext context, AbsNodeBase absNode, MaterialContext mtrl)
        {
            oldFlags = device.GfxState.VertexCosine;
            // The four parameters are saved only when the previous state had Enable set. Otherwise
            // these fields keep whatever an earlier Setup stored.
            if (((int) oldFlags & (int) VertexCosineEnum.Enable) != 0)
            {
                oldFreq = device.GfxState.VertexCosineFreq;
                oldAmount = device.GfxState.VertexCosineAmount;
                oldScale = device.GfxState.VertexCosineScale;
                oldAnimate = device.GfxState.VertexCosineAnimate;
            }
            // All five values are written unconditionally. If Validate has never run with group A
            // set, the default-initialised fields are written.
            device.GfxState.VertexCosine = flags;
            device.GfxState.VertexCosineFreq = freq;
            device.GfxState.VertexCosineAmount = amount;
            device.GfxState.VertexCosineScale = scale;
            device.GfxState.VertexCosineAnimate = animate;
        }

        public override void Restore(VRenderer renderer, VDevice device, VRenderContext context, AbsNodeBase absNode)
        {
            device.GfxState.VertexCosine = oldFlags;
            // The parameters are restored only when the saved flags had Enable set, matching the
            // condition under which Setup saved them.
            if (((int) oldFlags & (int) VertexCosineEnum.Enable) != 0)
            {
                device.GfxState.VertexCosineFreq = oldFreq;
                device.GfxState.VertexCosineAmount = oldAmount;
                device.GfxState.VertexCosineScale = oldScale;
                device.GfxState.VertexCosineAnimate = oldAnimate;
            }
        }

        /// <summary>
        /// The icon is always the class icon, independent of the settings.
        /// </summary>
        public Image GetImage(IClassIconProvider classIconProvider, VRenderer renderer)
        {
            return classIconProvider.GetClassIcon(typeof (PgVertexNoise));
        }

        /// <summary>
        /// Returns null, so no member is offered as the default one to edit. Derived classes can
        /// override it.
        /// </summary>
        public virtual CModel.IMember DefaultEditMember { get { return null; } }
    }
}
