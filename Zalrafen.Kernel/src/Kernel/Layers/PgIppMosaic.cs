/*
 * Defines a mosaic layer effect built from seven animatable values: amount, scale unit, per-axis
 * scale, per-axis offset and rotation. CreateMembers creates these values, Serialize and
 * Deserialize persist them in a fixed order, and typed properties expose them. When the
 * image-processing pipeline is built, WantCreateIPP admits the effect only for a positive amount.
 * CreateIPPInternal then turns the values into a 2D matrix measured in cells per layout cluster
 * and combines it with the layout margin. Unless the result is identity, it adds a ClusterRepeat
 * mosaic head.
 */
using System;
using System.ComponentModel;
using System.Runtime.Serialization;
using Zalrafen.Kernel;
using Zalrafen.Kernel.IO;
using Zalrafen.Kernel.Engine;
using Zalrafen.Kernel.CModel;
using DisplayNameAttribute = Zalrafen.Kernel.CModel.DisplayNameAttribute;

////////////////////////////////////////////////////////////

namespace Zalrafen.Kernel.Layers
{
    [MetaData]
    public class PgIppMosaic : PgIppEffect
    {
        /// <summary>
        /// Scale Unit
        /// </summary>
        public enum ScaleUnitEnum
        {
            [DisplayName("In Percent")]
            InPercent = 0,

            [DisplayName("In Pixels")]
            InPixels = 1
        }

        /// <summary>
        /// An empty array hides the inherited preset list.
        /// </summary>
        internal new static readonly System.Collections.Generic.IEnumerable<PropertyGroupPreset> PRESETS = new PropertyGroupPreset[] { };

        #region Properties

        /// <summary>
        /// Backing values for the public properties; each is created in CreateMembers and replaced
        /// by the stored instance in Deserialize.
        /// </summary>
        protected VSingle _Amount;
        protected VInt32 _ScaleUnit;
        protected VSingle _ScaleX;
        protected VSingle _ScaleY;
        protected VSingle _OffsetX;
        protected VSingle _OffsetY;
        protected VSingle _Rotation;

        #endregion

        #region StaticName


        public override string StaticName { get { return DN; } }
        public override string DisplayName { get { return String.Empty; } }

        #endregion

        #region EffectFlags

        /// <summary>
        /// NeedMargin goes with CreateIPPInternal, which multiplies the mosaic matrix by
        /// layout.margin.
        /// </summary>
        public override EffectFlag EffectFlags
        {
            get { return EffectFlag.NeedMargin; }
        }

        #endregion

        [Sort(10, 0)]
        [DefaultValue(100f)]
        [MinMax(0f, 100f, 0.1f)]
        [Percentage]
        public float Amount {
            get { return _Amount.Value; }
            set { _Amount.SetValue(value); }
        }

        [Sort(10, 1)]
        [DefaultValue(ScaleUnitEnum.InPercent)]
        public ScaleUnitEnum ScaleUnit {
            // Stored as an int; 0 and 1 map to InPercent and InPixels.
            get { return (ScaleUnitEnum) _ScaleUnit.Value; }
            set { _ScaleUnit.SetValue((int) value); }
        }

        [Sort(11, 1)]
        [DefaultValue(16f)]
        [MinMax(1f, float.MaxValue, 0.1f)]
        public float ScaleX {
            get { return _ScaleX.Value; }
            set { _ScaleX.SetValue(value); }
        }

        [Sort(12, 1)]
        [DefaultValue(16f)]
        [MinMax(1f, float.MaxValue, 0.1f)]
        public float ScaleY {
            get { return _ScaleY.Value; }
            set { _ScaleY.SetValue(value); }
        }

        [Sort(21, 1)]
        [DefaultValue(0f)]
        [MinMax(float.MinValue, float.MaxValue, 0.1f)]
        public float OffsetX {
            get { return _OffsetX.Value; }
            set { _OffsetX.SetValue(value); }
        }

        [Sort(22, 1)]
        [DefaultValue(0f)]
        [MinMax(float.MinValue, float.MaxValue, 0.1f)]
        public float OffsetY {
            get { return _OffsetY.Value; }
            set { _OffsetY.SetValue(value); }
        }

        [Sort(31, 0)]
        [DefaultValue(0f)]
        [MinMax(float.MinValue, float.MaxValue, 0.1f)]
        public float Rotation {
            get { return _Rotation.Value; }
            set { _Rotation.SetValue(value); }
        }

        #region Construction

        public PgIppMosaic(IGroupProperty groupProperty, PropertyGroupPreset preset)
            : base(groupProperty, preset)
        {
        }

        protected override void CreateMembers()
        {
            base.CreateMembers();

            // Initial values match the DefaultValue attributes: amount 100, percent units, scale
            // 16, and zero offsets and rotation.
            _Amount = new VSingle(BGroup.A, Component, 100f);

            _ScaleUnit = new VInt32(BGroup.A, Component, (int) ScaleUnitEnum.InPercent);

            _ScaleX = new VSingle(BGroup.A, Component, 16f);
            _ScaleY = new VSingle(BGroup.A, Component, 16f);

            _OffsetX = new VSingle(BGroup.A, Component, 0.0f);
            _OffsetY = new VSingle(BGroup.A, Component, 0.0f);
            _Rotation = new VSingle(BGroup.A, Component, 0.0f);
        }

        #endregion

        #region Serialization

        protected override void Serialize(ISerializer serializer, StreamingContext context)
        {
            base.Serialize(serializer, context);
            // Deserialize reads version 2, and the write order below must equal its read order, or
            // values land in the wrong fields or its casts fail.
            serializer.WriteVersion(2);

            serializer.Write(_Amount);
            serializer.Write(_ScaleUnit);
            serializer.Write(_ScaleX);
            serializer.Write(_ScaleY);
            serializer.Write(_OffsetX);
            serializer.Write(_OffsetY);
            serializer.Write(_Rotation);
        }

        protected override void Deserialize(IDeserializer deserializer, StreamingContext context)
        {
            base.Deserialize(deserializer, context);
            deserializer.ReadVersion(2);

            // Replaces the instances from CreateMembers with the stored ones, read in the order
            // Serialize wrote them.
            _Amount = (VSingle) deserializer.ReadObject();
            _ScaleUnit = (VInt32) deserializer.ReadObject();

            _ScaleX = (VSingle) deserializer.ReadObject();
            _ScaleY = (VSingle) deserializer.ReadObject();
            _OffsetX = (VSingle) deserializer.ReadObject();
            _OffsetY = (VSingle) deserializer.ReadObject();
            _Rotation = (VSingle) deserializer.ReadObject();
        }

        #endregion

        protected override bool WantCreateIPP
        {
            // Only a positive amount asks for a pipeline head; the property range keeps Amount
            // within 0 to 100.
            get { return Amount > 0.0f; }
        }

        protected override void CreateIPPInternal(IppBuilder ippBuilder, LayoutEngine layout, Action prepare)
        {
            Matrix44A m = Matrix44A.Identity;

            // Amount in percent becomes a 0..1 blend, clamped in case a stored value lies outside
            // the property range.
            float blend = _Amount.Value / 100.0f;
            if (blend < 0.0)
                blend = 0.0f;
            if (blend > 1.0)
                blend = 1.0f;

            // Calc scale factor
            float scaleX = _ScaleX.Value;
            float scaleY = _ScaleY.Value;
            // Percent scale is relative to the cluster: ScaleX 16 with clusterSizeX 512 gives a
            // cell 81.92 pixels wide.
            if (ScaleUnit == ScaleUnitEnum.InPercent)
            {
                scaleX = scaleX/100.0f*layout.clusterSizeX;
                scaleY = scaleY/100.0f*layout.clusterSizeY;
            }

            // Apply blend factor, do not allow infinite scale factors
            scaleX *= blend;
            scaleY *= blend;
            // Blend shrinks the cell toward one pixel; blend 0 would give a zero width and a
            // division by zero in the matrix, so the size is held at no less than 1.
            if (scaleX < 1.0f)
                scaleX = 1.0f;
            if (scaleY < 1.0f)
                scaleY = 1.0f;

            // Calc rotation sin/cos
            float rot = _Rotation.Value/180.0f*(float) Math.PI;

            // Calc matrix to get a mosaic pattern relative to Cluster
            m.i.x = (float) Math.Cos(rot)/scaleX*layout.clusterSizeX;
            m.i.y = (float) Math.Sin(rot)/scaleY*layout.clusterSizeX;
            m.j.x = -(float) Math.Sin(rot)/scaleX*layout.clusterSizeY;
            m.j.y = (float) Math.Cos(rot)/scaleY*layout.clusterSizeY;

            // The translation subtracts half the sum of the axis rows to center the pattern, then
            // adds the user offset and a half-unit shift.
            m.l.x = -(m.i.x + m.j.x)*0.5f + _OffsetX.Value - 0.5f;
            m.l.y = -(m.i.y + m.j.y)*0.5f + _OffsetY.Value - 0.5f;

            // Apply layout margin
            Matrix44A matrixMargin = new Matrix44A(ref layout.margin);
            // The mosaic matrix is the left operand and the margin matrix built from layout.margin
            // the right one.
            m = Matrix44A.Mul(ref m, ref matrixMargin);

            // Create mosaic unless it's identity
            if (!m.Equals(Matrix44A.Identity))
            {
                ippBuilder.NewHead(IppSampleMode.ClusterRepeat, false, false);
                ippBuilder.Current.HeadMosaic(ref m);
            }
        }
    }
}
