/*
 * Configures an axis-shaped force, so that it pushes either along a tangent to the axis or
 * directly toward it. Validate copies the editable Tangential value into a private field when
 * BGroup.A is among the flags, and also adds BGroup.pg to the flags passed by ref. UpdatePara
 * later reads that private field, not the property, to choose between the two axis modes.
 */
using System;
using Zalrafen.Kernel.Gfx;

#region Pg
using Zalrafen.Kernel.Engine;
using Zalrafen.Kernel.CModel;
#endregion

namespace Zalrafen.Kernel.Particles
{   
    [MetaData]
    public class PgForceShapeAxis : PgForceShape
    {
        #region protected VBoolean Tangential

        /// <summary>
        /// Gets or sets the Tangential  
        /// Description: If true, forces apply at a tangent to the axis, otherwise they apply to it directly.
        /// </summary>
        [OrdinaryProperty(BGroup = BGroup.A, Sort = 1, Default = false)]
        protected VBoolean Tangential;

        /// <summary>
        /// It starts as false, so UpdatePara called before any Validate that includes BGroup.A
        /// writes the plain AXIS mode.
        /// </summary>
        private bool tangential = false;

        #endregion

        #region Class Definitions and Constructor

        public override string StaticName
        {
            get { return DN; }
        }
        public override string DisplayName
        {
            get { return DN; }
        }

        public PgForceShapeAxis(IGroupProperty groupProperty, PropertyGroupPreset preset)
            : base(groupProperty, preset)
        {
            // empty
        }
        #endregion

        public override void Validate(VRenderer renderer, VDevice device, ref BGroup groups)
        {
            base.Validate(renderer, device, ref groups);
            // Only group A holds Tangential, so other groups leave the cached value and the flags
            // unchanged.
            if (groups.HasFlag(BGroup.A))
            {
                tangential = Tangential.Value;
                groups |= BGroup.pg;
            }
        }

        public override unsafe void UpdatePara(ParaAnimForce* para)
        {
            // Only the Mode field of the block is written here.
            para->Mode = tangential ? ParaAnimForceMode.AXIS_TANGENTIAL : ParaAnimForceMode.AXIS;
        }
    }
}
