/*
 * Turns the selected axis-transformation preset into the inherited matrix field and then hands
 * over to the base class validation. The preset lives in a group property, which is written after
 * the base data under version 1 and read back in the same order.
 */
using Zalrafen.Kernel;
using Zalrafen.Kernel.CModel;
using Zalrafen.Kernel.IO;
using Zalrafen.Kernel.Gfx;

namespace Zalrafen.Basics
{
    [MetaData]
    public class MatrixAxis : MatrixTransformation
    {
        protected VGroupProperty<PgTransformationBase> _Transform;

        public MatrixAxis(VSite site, string name) : base(site, name)
        {
            // The group property starts on the axis preset and expanded, so a new component shows
            // axis settings before anyone picks a preset.
            _Transform = new VGroupProperty<PgTransformationBase>(this, BGroup.A) { Favored = true };

            _Transform.SelectPreset<PgTransformationAxis>().Collapsed = false;
        }

        protected override void Serialize(ISerializer serializer, System.Runtime.Serialization.StreamingContext context)
        {
            base.Serialize(serializer, context);
            serializer.WriteVersion(1);

            serializer.Write(_Transform);
        }

        protected override void Deserialize(IDeserializer deserializer, System.Runtime.Serialization.StreamingContext context)
        {
            base.Deserialize(deserializer, context);
            var version = deserializer.ReadVersion(1);
            _Transform = (VGroupProperty<PgTransformationBase>)deserializer.ReadObject();
        }

        [PropertyGroupOption(typeof(PgTransformationAxis))]
        public PgTransformationBase Transform
        {
            get { return _Transform.Value; }
        }

        protected override BGroup InputGroups
        {
            get
            {
                return BGroup.A | BGroup.B | BGroup.PG;
            }
        }

        protected override BGroup ValidateComponent2(VRenderer renderer, VDevice device, BGroup groups)
        {
            // A change in either group A or group B rebuilds the matrix. A disabled transformation
            // gives the identity matrix instead of its local matrix.
            if ((groups & (BGroup.A | BGroup.B)) != 0)
            {
                bool isAbsolut;

                matrix = _Transform.Value.IsEnabled ? _Transform.Value.GetLocalMatrix(out isAbsolut) : SlimDX.Matrix.Identity;
            }

            return base.ValidateComponent2(renderer, device, groups);
        }

    }
}
