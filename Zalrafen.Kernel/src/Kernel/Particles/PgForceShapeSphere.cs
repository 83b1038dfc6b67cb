/*
 * Configures a sphere-shaped force and has no editable properties of its own. Its only work is
 * done in UpdatePara, which always writes the SPHERE mode into the force parameter block;
 * construction passes straight to PgForceShape.
 */
using Zalrafen.Kernel.Gfx;

#region Pg
using Zalrafen.Kernel.Engine;
using Zalrafen.Kernel.CModel;
#endregion

namespace Zalrafen.Kernel.Particles
{
    [MetaData]
    public class PgForceShapeSphere : PgForceShape
    {
        #region Class Definitions and Constructor

        public override string StaticName
        {
            get { return DN; }
        }
        public override string DisplayName
        {
            get { return DN; }
        }

        public PgForceShapeSphere(IGroupProperty groupProperty, PropertyGroupPreset preset)
            : base(groupProperty, preset)
        {
            // empty
        }
        #endregion

        /// <summary>
        /// The mode is written unconditionally, because no setting affects it.
        /// </summary>
        public override unsafe void UpdatePara(ParaAnimForce* para)
        {
            para->Mode = ParaAnimForceMode.SPHERE;
        }
    }
}
