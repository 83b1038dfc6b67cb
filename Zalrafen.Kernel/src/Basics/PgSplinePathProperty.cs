/*
 * Supplies a spline path taken from a resource property rather than built from geometry: GetPath
 * returns the resource's current value, and Validate adds the pg flag whenever the A flag, which
 * Path is tagged with, is set.
 */
using Zalrafen.Kernel;
using Zalrafen.Kernel.CModel;
using Zalrafen.Kernel.Gfx;

namespace Zalrafen.Basics
{
    [MetaData]
    public class PgSplinePathProperty : PgSplinePathBase, IReferencePG
    {
        [OrdinaryProperty(null, BGroup = BGroup.A, Category = "Path", Sort = 10)]
        protected VResourceProperty<VResSplinePath> Path = null;

        public override string DisplayName => "";

        public override string StaticName => DN;

        public override MemberExtractionType CanExtract { get { return MemberExtractionType.None; } }

        public PgSplinePathProperty(IGroupProperty groupProperty, PropertyGroupPreset preset) : base(groupProperty, preset)
        {
        }

        public VProperty RefProperty => Path;

        public override void Validate(VRenderer renderer, VDevice device, ref BGroup groups)
        {
            base.Validate(renderer, device, ref groups);

            // The flag is only added, never cleared, and only after base.Validate has run.
            if ((groups & BGroup.A) != 0)
            {
                groups |= BGroup.pg;
            }
        }

        internal override VResSplinePath GetPath(VRenderer renderer, VDevice device, VResSplinePath oldGeometry)
        {
            // oldGeometry is ignored; `as` gives null when Path's value is not a VResSplinePath.
            return Path.Value as VResSplinePath;
        }
    }
}
