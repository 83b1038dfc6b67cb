/*
 * Sets up point-sprite drawing and applies it to the device around the drawing of a node. Validate
 * turns the editable settings into cached values. Group A rebuilds the flags, billboard mode,
 * alignment and cull mode, and group B copies size, aspect, offsets, fade distance and rotation.
 * SetupInternal reads a reference matrix for the billboard modes that need one, saves each device
 * state value it is about to change, and writes the cached values and two matrix-derived vectors.
 * RestoreInternal writes every saved value back and pops the one render option pushed in
 * SetupInternal.
 */
#region Using Directives

using System;

using Zalrafen.Kernel;
using Zalrafen.Kernel.Sys;
using Zalrafen.Kernel.CModel;
using Zalrafen.Kernel.Nodes;
using Zalrafen.Kernel.Gfx;
using Zalrafen.Kernel.Engine;

#endregion Using Directives

namespace Zalrafen.Kernel.Nodes.Material
{
    [MetaData]
    public class PgDrawingSprites : PgDrawingBase
    {
        #region Parameters

        public override System.Type IconClass
        {
            get
            {
                return typeof (MaterialV6.AliasRenderSprites);
            }
        }

        /// <summary>
        /// CullMode.None means leave the device's cull mode alone: SetupInternal overrides culling
        /// only for other values, so None does not turn culling off.
        /// </summary>
        [OrdinaryProperty(BGroup = BGroup.A, Sort = 1, Default = CullMode.None, PropertyType = typeof(CullMode))] protected VInt32 Culling;

        /// <summary>
        /// Group B values are cached by Validate and written to the device in SetupInternal
        /// unchanged, except Rotation.
        /// </summary>
        [OrdinaryProperty(BGroup = BGroup.B, Sort = 11, Default = 0.1f, Step = 0.001f)] protected VSingle Scale;
        [OrdinaryProperty(BGroup = BGroup.B, Sort = 12, Default = 0.0f, Step = 0.001f)] protected VSingle Aspect;
        [OrdinaryProperty(BGroup = BGroup.B, Sort = 13, Group = 1, Default = 0.0f, Step = 0.001f)] protected VSingle OffsetX;
        [OrdinaryProperty(BGroup = BGroup.B, Sort = 14, Group = 1, Default = 0.0f, Step = 0.001f)] protected VSingle OffsetY;

        [OrdinaryProperty(BGroup = BGroup.A, Sort = 21, Group = 1, Default = PointSpriteEnum.Uv0, PropertyType = typeof(PointSpriteEnum))]
        protected VInt32 PointSpriteUv;

        /// <summary>
        /// When on, Validate adds ScaleSize to the sprite flags.
        /// </summary>
        [OrdinaryProperty(BGroup = BGroup.A, Sort = 22, Group = 1, Default = true)] protected VBoolean Scaling;

        [OrdinaryProperty(BGroup = BGroup.A, Sort = 41, Group = 2, Default = false)] protected VBoolean ZNearFadeoutEnable;
        /// <summary>
        /// The distance is always cached and written to the device; ZNearFadeoutEnable only decides
        /// whether the ZNearFadeout flag is set.
        /// </summary>
        [OrdinaryProperty(BGroup = BGroup.B, Sort = 42, Group = 2, Default = 1.0f / 8.0f, Step = 0.001f)] protected VSingle ZNearFadeout;

        /// <summary>
        /// Holds the mode in the low four bits and two toggles in bits 6 and 7; Validate splits
        /// them apart.
        /// </summary>
        [OrdinaryProperty(Sort = 45, Group = 3, BGroup = BGroup.A, PropertyType = typeof(PointSpriteBillboardSubset), Default = PointSpriteBillboardSubset.TowardCamera)]
        protected VInt32 Billboard;

        [GroupName(0xF, "Billboarding")]
        [Flags]
        public enum PointSpriteBillboardSubset : byte
        {
            /// <summary>
            /// Validate applies the same 0xF mask, so bits 6 and 7 never reach the device's
            /// billboard mode.
            /// </summary>
            [System.ComponentModel.Browsable(false)]
            Mask = 0x7 | 0x8,

            [GroupFlags(0xF, true, DisplayName = "Toward Camera")]
            TowardCamera = 0,
            [GroupFlags(0xF, true, DisplayName = "Along Normals")]
            AlongNormals = 1,

            /// <summary>
            /// No member has value 2.
            /// </summary>
            [GroupFlags(0xF, true, DisplayName = "Along Direction")]
            AlongDirection = 3,

            [GroupFlags(0xF, true, DisplayName = "Toward Position")]
            TowardPosition        = 4,
            [GroupFlags(0xF, true, DisplayName = "Toward Axis")]
            TowardAxis            = 5,
            [GroupFlags(0xF, true, DisplayName = "Normals Toward Position")]
            NormalsTowardPosition = 6,
            [GroupFlags(0xF, true, DisplayName = "Normals Toward Axis")]
            NormalsTowardAxis     = 7,

            /// <summary>
            /// Validate tests bit 6 by its number (0x40) and turns it into BillboardInvert.
            /// </summary>
            [GroupFlags(0x40, false, DisplayName = "Invert (for Position & Axis)")]
            Invert                = 1 << 6,
            /// <summary>
            /// Bit 7 (0x80) becomes BillboardUpdateNormal; the default TowardCamera value does not
            /// set it.
            /// </summary>
            [GroupFlags(0x80, false, DisplayName = "Update Normal (default)")]
            UpdateNormal          = 1 << 7,
        }

        /// <summary>
        /// Any value other than None adds the Anchor flag, but only in the three billboard modes
        /// Validate lists; the value is sent to the device as it is in every mode.
        /// </summary>
        [OrdinaryProperty(Sort = 46, Group = 3, BGroup = BGroup.A, PropertyType = typeof(PointSpriteAlign), Default = PointSpriteAlign.None)]
        protected VInt32 Alignment;

        /// <summary>
        /// Supplies the reference matrix read in SetupInternal, only for the direction, position
        /// and axis billboard modes; when it holds no group, the identity matrix is used.
        /// </summary>
        [OrdinaryProperty(BGroup = BGroup.B, Sort = 47, Group = 3)] 
        [PropertyGroupOption(typeof(Kernel.Particles.PgRefMatrixIdentity),
                             typeof(Kernel.Particles.PgRefMatrixManual),
                             typeof(Kernel.Particles.PgRefMatrixSimpleScale),
                             typeof(Kernel.Particles.PgRefMatrixAnchor),
                             typeof(Kernel.Particles.PgRefMatrixTransform),
                             typeof(Kernel.Particles.PgRefMatrixProperty))]
        protected VGroupProperty<Kernel.Particles.PgRefMatrix> BillboardReference;

        [OrdinaryProperty(BGroup = BGroup.A, Sort = 51, Group = 4, Default = false)] protected VBoolean EnableRotation;
        /// <summary>
        /// Validate divides this by 360 before caching, so 90 becomes 0.25 and 360 becomes 1.
        /// </summary>
        [OrdinaryProperty(BGroup = BGroup.B, Sort = 52, Group = 4, Default = 0f, Step=1f)] protected VSingle Rotation;

        /// <summary>
        /// Off matches no case in Validate, so neither UseUV0 nor UseUV1 is set.
        /// </summary>
        public enum PointSpriteEnum
        {
            Off = 0,
            Uv0 = 1,
            Uv1 = 2,
        }

        #endregion Parameters

        #region Shared Members

        /// <summary>
        /// Cached results of Validate and read in SetupInternal; each keeps its last value until
        /// its group is validated again.
        /// </summary>
        private float pointSpriteScale;
        private float pointSpriteAspect;

        private float pointSpriteOffsetX;
        private float pointSpriteOffsetY;

        private float pointSpriteZNearFadeout;

        private float pointSpriteRotation;

        private PointSpriteFlags pointSpriteFlags;
        private PointSpriteFlags2 pointSpriteFlags2;

        private CullMode cullMode;

        /// <summary>
        /// Full billboard value including the toggle bits, used only inside Validate.
        /// </summary>
        private PointSpriteBillboard pointSpriteBillboard;
        /// <summary>
        /// Low four bits of the billboard value; this is what SetupInternal switches on and writes
        /// to the device.
        /// </summary>
        private PointSpriteBillboard maskedBillboard;
        private PointSpriteAlign pointSpriteAlign;

        #endregion Shared Members

        #region Construction

        /// <summary>
        /// Creates a new Node.
        /// </summary>
        public PgDrawingSprites(IGroupProperty groupProperty, PropertyGroupPreset preset)
            : base(groupProperty, preset)
        {
        }

        #endregion Construction

        #region Overrides

        /// <summary>
        /// Groups A and B are handled independently, and a call naming neither one only forwards to
        /// the base.
        /// </summary>
        public override void Validate(VRenderer renderer, VDevice device, ref BGroup groups)
        {
            if ((groups & BGroup.A) != 0)
            {
                // Universal is always present, other flags are ORed on top, and the fields are
                // assigned only at the end of the branch.
                PointSpriteFlags f = PointSpriteFlags.Universal;
                PointSpriteFlags2 f2 = 0;
				
                pointSpriteBillboard = (PointSpriteBillboard)Billboard.Value;
                // Example: TowardPosition with Invert is 4 | 0x40 = 0x44; masking with 0xF leaves
                // 4, and the test below adds BillboardInvert.
                maskedBillboard = pointSpriteBillboard & (PointSpriteBillboard)0xF;
                cullMode = (CullMode)Culling.Value;
                pointSpriteAlign = (PointSpriteAlign)Alignment.Value;

                if (ZNearFadeoutEnable.Value) f |= PointSpriteFlags.ZNearFadeout;
                if (Scaling.Value) f |= PointSpriteFlags.ScaleSize;
                if (EnableRotation.Value) f |= PointSpriteFlags.UseRotation;

                if ((pointSpriteBillboard & (PointSpriteBillboard)0x40) == (PointSpriteBillboard)0x40)
                    f |= PointSpriteFlags.BillboardInvert;
                if ((pointSpriteBillboard & (PointSpriteBillboard)0x80) == (PointSpriteBillboard)0x80)
                    f |= PointSpriteFlags.BillboardUpdateNormal;

                // Anchor is added only for toward-camera and the two normals-toward modes, and
                // only when an alignment is chosen; in the other modes no Anchor flag is set.
                if (
                    (maskedBillboard == PointSpriteBillboard.TowardCamera) ||
                    (maskedBillboard == PointSpriteBillboard.NormalsTowardAxis) ||
                    (maskedBillboard == PointSpriteBillboard.NormalsTowardPosition)
                   )
                {
                    if (pointSpriteAlign != PointSpriteAlign.None)
                        f |= PointSpriteFlags.Anchor;
                }

                // Off matches no case, so f2 stays zero.
                switch ((PointSpriteEnum)PointSpriteUv.Value)
                {
                    case PointSpriteEnum.Uv0: f2 |= PointSpriteFlags2.UseUV0; break;
                    case PointSpriteEnum.Uv1: f2 |= PointSpriteFlags2.UseUV1; break;
                }
               
                pointSpriteFlags = f;
                pointSpriteFlags2 = f2;
            }

            if ((groups & BGroup.B) != 0)
            {
                pointSpriteScale = Scale.Value;
                pointSpriteAspect = Aspect.Value;

                pointSpriteOffsetX = OffsetX.Value;
                pointSpriteOffsetY = OffsetY.Value;

                pointSpriteZNearFadeout = ZNearFadeout.Value;

                pointSpriteRotation = Rotation.Value / 360;
            }


            base.Validate(renderer, device, ref groups);
        }

        #endregion Overrides

        #region Rendering

        public override string StaticName { get { return DN; } }
        public override string DisplayName { get { return ""; } }

        private Vector3 oldPointSpriteVector0;
        private Vector3 oldPointSpriteVector1;

        private PointSpriteFlags oldPointSpriteFlags;
        private PointSpriteFlags2 oldPointSpriteFlags2;

        private PointSpriteBillboard oldBillboard;
        private PointSpriteAlign oldAlign;
        private ThickLineFlags oldThick;
        private CullMode oldCullMode;
        private float oldPointSpriteScale;
        private float oldPointSpriteAspect;

        private float oldPointSpriteOffsetX;
        private float oldPointSpriteOffsetY;

        private float oldPointSpriteZNearFadeout;

        private float oldPointSpriteRotation;

        private bool oldSimple;

        protected override void SetupInternal(VRenderer renderer, VDevice device, VRenderContext context, AbsNodeBase absNode)
        {
            device.VRS.RenderOptions.Setup(FillMode.Solid);

            bool identity = false;
            Matrix44A refmatrix = Matrix44A.Identity;
            // Stays identity when BillboardReference holds no group or GetMatrixDruingSetup
            // returns null, so a mode that needs a matrix still reads rows of the identity.
            Matrix44A matrix = Matrix44A.Identity;

            // Both vectors stay zero for TowardCamera and AlongNormals, which match no case below.
            Vector3 vector0 = default(Vector3);
            Vector3 vector1 = default(Vector3);
            
            switch (maskedBillboard)
            {
                // Direction mode uses rows i and j of the matrix as the two vectors.
                case PointSpriteBillboard.AlongDirection:
                    {
                        var refmatrixGroup = BillboardReference.Value;
                        if (refmatrixGroup != null)
                        {
                            var x = refmatrixGroup.GetMatrixDruingSetup(out identity, ref refmatrix);
                            if (x != null) matrix = x.Value;
                        }

                        vector0 = new Vector3(ref matrix.i);
                        vector1 = new Vector3(ref matrix.j);
                        break;
                    }

                // Position modes use only row l, so vector1 stays zero.
                case PointSpriteBillboard.TowardPosition:
                case PointSpriteBillboard.NormalsTowardPosition:
                    {
                        var refmatrixGroup = BillboardReference.Value;
                        if (refmatrixGroup != null)
                        {
                            var x = refmatrixGroup.GetMatrixDruingSetup(out identity, ref refmatrix);
                            if (x != null) matrix = x.Value;
                        }

                        vector0 = new Vector3(ref matrix.l);
                        break;
                    }

                case PointSpriteBillboard.TowardAxis:
                case PointSpriteBillboard.NormalsTowardAxis:
                    {
                        var refmatrixGroup = BillboardReference.Value;
                        if (refmatrixGroup != null)
                        {
                            var x = refmatrixGroup.GetMatrixDruingSetup(out identity, ref refmatrix);
                            if (x != null) matrix = x.Value;
                        }

                        // Row l (axis origin) goes in the first vector and row k (axis direction) in the second.
                        vector0 = new Vector3(ref matrix.l);
                        vector1 = new Vector3(ref matrix.k);
                        break;
                    }
            }

            // Every value written below is saved first so RestoreInternal can put it back; the
            // fields hold one saved set, so a second SetupInternal before RestoreInternal would
            // replace it.
            oldPointSpriteScale = device.GfxState.PointSpriteScale;
            oldPointSpriteAspect = device.GfxState.PointSpriteAspect;

            oldPointSpriteOffsetX = device.GfxState.PointSpriteOffsetX;
            oldPointSpriteOffsetY = device.GfxState.PointSpriteOffsetY;

            oldPointSpriteZNearFadeout = device.GfxState.PointSpriteZNearFadeout;

            oldPointSpriteRotation = device.GfxState.PointSpriteRotation;

            oldPointSpriteFlags = device.GfxState.PointSpriteFlags;
            oldPointSpriteFlags2 = device.GfxState.PointSpriteFlags2;

            oldBillboard = device.GfxState.PointSpriteBillboard;
            oldAlign = device.GfxState.PointSpriteAlign;
            oldThick = device.GfxState.ThickLineFlags;
            oldCullMode = device.GfxState.CullMode;
            // Point size and point scale are saved as two vectors because the six slots are reused
            // below to carry vector0 and vector1.
            oldPointSpriteVector0.x = device.GfxState.PointSize;
            oldPointSpriteVector0.y = device.GfxState.PointSizeMin;
            oldPointSpriteVector0.z = device.GfxState.PointSizeMax;
            oldPointSpriteVector1.x = device.GfxState.PointScaleA;
            oldPointSpriteVector1.y = device.GfxState.PointScaleB;
            oldPointSpriteVector1.z = device.GfxState.PointScaleC;

            oldSimple = device.GfxState.SimpleShadowCasterShader;

            device.GfxState.PointSpriteScale = pointSpriteScale;
            device.GfxState.PointSpriteAspect = pointSpriteAspect;

            device.GfxState.PointSpriteOffsetX = pointSpriteOffsetX;
            device.GfxState.PointSpriteOffsetY = pointSpriteOffsetY;

            device.GfxState.PointSpriteZNearFadeout = pointSpriteZNearFadeout;
            device.GfxState.PointSpriteRotation = pointSpriteRotation;

            device.GfxState.PointSpriteFlags = pointSpriteFlags;
            device.GfxState.PointSpriteFlags2 = pointSpriteFlags2;
            
            // The device gets the masked mode; the toggle bits reach it only through the flags.
            device.GfxState.PointSpriteBillboard = maskedBillboard;
            device.GfxState.PointSpriteAlign = pointSpriteAlign;

            // Thick-line flags are cleared while sprites draw and restored in RestoreInternal.
            device.GfxState.ThickLineFlags = 0;
			
            // The reference vectors travel in the point size and scale slots: vector0 in
            // PointSize, PointSizeMin and PointSizeMax, vector1 in PointScaleA, PointScaleB and
            // PointScaleC.
            device.GfxState.PointSize = vector0.x;
            device.GfxState.PointSizeMin = vector0.y;
            device.GfxState.PointSizeMax = vector0.z;
            device.GfxState.PointScaleA = vector1.x;
            device.GfxState.PointScaleB = vector1.y;
            device.GfxState.PointScaleC = vector1.z;

            device.GfxState.SimpleShadowCasterShader = false;

            // RestoreInternal writes back the saved cull mode even when this branch did not run,
            // and that write restores the value the device already held.
            if (cullMode != CullMode.None)
            {
                device.GfxState.CullMode = cullMode;
            }
        }

        protected override void RestoreInternal(VRenderer renderer, VDevice device, VRenderContext context, AbsNodeBase absNode)
        {
            device.GfxState.PointSpriteScale = oldPointSpriteScale;
            device.GfxState.PointSpriteAspect = oldPointSpriteAspect;

            device.GfxState.PointSpriteOffsetX = oldPointSpriteOffsetX;
            device.GfxState.PointSpriteOffsetY = oldPointSpriteOffsetY;

            device.GfxState.PointSpriteZNearFadeout = oldPointSpriteZNearFadeout;

            device.GfxState.PointSpriteRotation = oldPointSpriteRotation;
			
            device.GfxState.PointSpriteFlags = oldPointSpriteFlags;
            device.GfxState.PointSpriteFlags2 = oldPointSpriteFlags2;

            device.GfxState.PointSpriteBillboard = oldBillboard;
            device.GfxState.PointSpriteAlign = oldAlign;
            device.GfxState.ThickLineFlags = oldThick;
			
            device.GfxState.PointSize = oldPointSpriteVector0.x;
            device.GfxState.PointSizeMin = oldPointSpriteVector0.y;
            device.GfxState.PointSizeMax = oldPointSpriteVector0.z;
            device.GfxState.PointScaleA = oldPointSpriteVector1.x;
            device.GfxState.PointScaleB = oldPointSpriteVector1.y;
            device.GfxState.PointScaleC = oldPointSpriteVector1.z;	
            device.GfxState.CullMode = oldCullMode;

            device.GfxState.SimpleShadowCasterShader = oldSimple;
            // This single pop matches the FillMode push, since culling here is set on GfxState
            // rather than pushed as a render option.
            device.VRS.RenderOptions.Restore();
        }

        #endregion Rendering
    }
}
