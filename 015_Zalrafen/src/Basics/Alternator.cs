/*
 * Produces a boolean that flips on a repeating cycle: true for DurationTrue seconds, then false
 * for DurationFalse seconds, with Offset shifting the cycle against the renderer's uptime. When
 * the Constant group changes, ValidateComponent2 copies the three timing inputs into double
 * fields. The ValueGenerator group then runs GenerateValue, which reads the shared clock and
 * reports BGroup.A only when Value actually changes. No value is produced until a Constant
 * validation has filled the cached fields.
 */
using System;

using System.ComponentModel;

using Zalrafen.Kernel.CModel;
using Zalrafen.Kernel.IO;
using Zalrafen.Kernel.Gfx;


namespace Zalrafen.Basics
{
    [Serializable()]
    [ClassIcon("Icons.Alternator.png", "Zalrafen.Nodes.Design")]
    [Sort(30)]
    [VToolBoxItem("Alternator", "Alt*", "Icons.Alternator.png", "Zalrafen.Nodes.Design")]
    [Category("Animation")]
    public class Alternator : VComponent, IValueGenerator
    {
        /// <summary>
        /// The timing inputs belong to BGroup.Constant, so editing any of them re-caches durT, durF
        /// and offset on the next validation.
        /// </summary>
        private VSingle _DurationTrue;
        private VSingle _DurationFalse;
        private VSingle _Offset;

        private VBoolean _Value;

        public Alternator(VSite site, string name)
            : base(site, name)
        {
            _DurationTrue = new VSingle(BGroup.Constant, this, 1.0f);
            _DurationFalse = new VSingle(BGroup.Constant, this, 1.0f);
            _Offset = new VSingle(BGroup.Constant, this, 0.0f);

            // The output lives in BGroup.A, and GenerateValue adds A to the returned groups only
            // when this value changes.
            _Value = new VBoolean(BGroup.A, this, false);

            _DurationTrue.Favored = true;
            _DurationFalse.Favored = true;
        }

        public override VSourceType SourceType { get { return VSourceType.Component; } }
        protected override BGroup InputGroups { get { return BGroup.Constant | BGroup.ValueGenerator; } }

        [VBindable]
        [Category("Speed")]
        [MinMax(0.0f)]
        [DefaultValue(1.0f)]
        public float DurationTrue
        {
            get { return _DurationTrue.Value; }
            set { _DurationTrue.SetValue(value); }
        }

        [VBindable]
        [Category("Speed")]
        [MinMax(0.0f)]
        [DefaultValue(1.0f)]
        public float DurationFalse
        {
            get { return _DurationFalse.Value; }
            set { _DurationFalse.SetValue(value); }
        }

        [VBindable]
        [Category("Speed")]
        [DefaultValue(0.0f)]
        public float Offset
        {
            get { return _Offset.Value; }
            set { _Offset.SetValue(value); }
        }


        [VBindable(VBindableSupport.Get)]
        [Category("Value")]
        public bool Value
        {
            get { return _Value.Value; }
        }


        protected override void Serialize(ISerializer serializer, System.Runtime.Serialization.StreamingContext context)
        {
            base.Serialize(serializer, context);

            // Deserialize reads the same four objects back in exactly this order, so the version
            // and the sequence of writes must stay in step with it.
            serializer.WriteVersion(1);

            serializer.Write(_DurationTrue);
            serializer.Write(_DurationFalse);
            serializer.Write(_Offset);
            serializer.Write(_Value);
        }

        protected override void Deserialize(IDeserializer deserializer, System.Runtime.Serialization.StreamingContext context)
        {
            base.Deserialize(deserializer, context);
            short version = deserializer.ReadVersion(1);

            _DurationTrue = (VSingle)deserializer.ReadObject();
            _DurationFalse = (VSingle)deserializer.ReadObject();
            _Offset = (VSingle)deserializer.ReadObject();
            _Value = (VBoolean)deserializer.ReadObject();
         }


        #region IValueGenerator Members

        private double durT;
        private double durF;
        private double offset;
        /// <summary>
        /// Stays false until the first Constant validation, so GenerateValue does nothing before
        /// the cached timings exist.
        /// </summary>
        private bool valuesOk;

        protected override BGroup ValidateComponent2(Zalrafen.Kernel.Gfx.VRenderer renderer, VDevice device, BGroup groups)
        {
            if ((groups & BGroup.Constant) != 0)
            {
                durT = _DurationTrue.Value;
                durF = _DurationFalse.Value;
                offset = _Offset.Value;
                valuesOk = true;
            }

            if ((groups & BGroup.ValueGenerator) != 0)
                GenerateValue(renderer, ref groups);

            return groups;
        }

        public void GenerateValue(Zalrafen.Kernel.Gfx.VRenderer renderer, ref BGroup groups)
        {
            if (valuesOk)
            {
                // Negative durations are clamped to zero in the cached copy only; the bound
                // property keeps whatever was set.
                if (durT < 0.0)
                    durT = 0.0;

                if (durF < 0.0)
                    durF = 0.0;

                // Worked case: durT 1 and durF 2 give a period of 3. An uptime of 10 plus an
                // offset of 0.5 gives t 10.5 and a remainder of 1.5, which is not below 1, so
                // Value becomes false. If both durations are zero the remainder is NaN and the
                // comparison yields false.
                double period = durT + durF;
                double t = VRenderer.RendererUpTime;

                t += offset;
                // The C# remainder keeps the sign of t, so a negative t gives a negative section,
                // which is below durT and reads as true.
                double tsection = t % period;

                if (_Value.SetValue(tsection < durT))
                    groups |= BGroup.A;
            }
        }

        #endregion
    }
}
