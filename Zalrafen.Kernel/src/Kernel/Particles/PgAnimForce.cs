/*
 * Runtime settings for a particle force are kept in sync with a native parameter block inside the
 * particle stream, and editor gizmos for the force are drawn from that block. Init asks the stream
 * for a Forces module and keeps a pointer to its ParaAnimForce block. Validate copies editor
 * properties into plain fields, and Update then writes those fields plus the placement matrix into
 * the block. PgForceShape subclasses fill the shape-specific part of the block through
 * UpdateShape. RenderGizmos reads the block back and draws markers and radii, sharing the temp
 * fields with its Render helpers for the length of one call.
 */
using global::System;
using Zalrafen.Kernel;
using Zalrafen.Kernel.IO;
using Zalrafen.Kernel.CModel;
using Zalrafen.Kernel.Engine;
using Zalrafen.Kernel.Gfx;
using System.Runtime.Serialization;

namespace Zalrafen.Kernel.Particles
{
    /// <summary>
    /// Base for the selectable force shapes; each one writes its own data into a force's parameter
    /// block when UpdatePara is called.
    /// </summary>
    [MetaData]
    public abstract class PgForceShape : PropertyGroup
    {
        public override bool Grouped { get { return true; } }

        /// <summary>
        /// Called by PgAnimForce.UpdateShape with the module's block, both at Init and on every
        /// changed Update, so it must tolerate being called repeatedly.
        /// </summary>
        public abstract unsafe void UpdatePara(ParaAnimForce* para);

        public bool dataChange = true;

        public PgForceShape(IGroupProperty groupProperty, PropertyGroupPreset preset)
            : base(groupProperty, preset)
        {
        }

        /// <summary>
        /// Writes version 0 after the base data; Deserialize reads the same version, so both must
        /// change together.
        /// </summary>
        protected override void Serialize(ISerializer serializer, StreamingContext context)
        {
            base.Serialize(serializer, context);
            serializer.WriteVersion(0);
        }

        protected override void Deserialize(IDeserializer deserializer, StreamingContext context)
        {
            base.Deserialize(deserializer, context);
            deserializer.ReadVersion(0);
        }

        /// <summary>
        /// Returns the class icon of the runtime shape type, so each subclass gets its own icon
        /// without overriding this.
        /// </summary>
        public System.Drawing.Image GetImage(IClassIconProvider classIconProvider, VRenderer renderer)
        {
            return classIconProvider.GetClassIcon(GetType());
        }
    }

    [MetaData]
    public abstract partial class PgAnimForceBase : PgParticleModule
    {
        /// <summary>
        /// Per-stream instance; Para points into memory handed out by the stream's AddModule, not
        /// into managed memory.
        /// </summary>
        protected class Instance : ParticleModuleInstance
        {
            public unsafe ParaAnimForce* Para;
        }

        /// <summary>
        /// Plain copies of the editor properties, filled by PgAnimForce.Validate and read by Update
        /// and Init.
        /// </summary>
        protected PgForceShape shape;
        protected bool perParticleAmount;
        protected PgRefMatrix position;

        protected bool rangeMode;
        protected bool scaleForceWithRange;

        // amount
        protected float amount = 100;
        protected float distanceBias;
        protected float randomDistanceBias;
        protected float range = 1;
        protected float falloff = 1;
        protected float amplifyForce = 1;
        protected float constantForce;
        protected float minimumDistance;

        /// <summary>
        /// Scratch state for Render, RenderRadius and RenderDist; it is set at the start of
        /// RenderGizmos and is valid only during that call.
        /// </summary>
        Matrix44A tempMs2Ws;
        Matrix44A tempMatrix;
        VDevice tempDevice;

        public PgAnimForceBase(IGroupProperty groupProperty, PropertyGroupPreset preset)
            : base(groupProperty, preset)
        {
        }

        /// <summary>
        /// Registers a Forces module on the stream, which returns the block's address through temp;
        /// the block is then cast to ParaAnimForce and the two flags are stored in it as 0 or 1.
        /// </summary>
        internal override unsafe ParticleModuleInstance Init(ParticleStream stream, VRenderer renderer, VDevice device)
        {
            var inst = new Instance()
            {
                Pg = this,
            };


            IntPtr temp = IntPtr.Zero;
            inst.Module = stream.AddModule(ModuleName.Forces, ref temp);
            inst.Para = (ParaAnimForce*)temp;
            (*inst.Para).RangeMode = this.rangeMode ? 1 : 0;
            (*inst.Para).PerParticleAmount = this.perParticleAmount ? 1 : 0;


            // Fills the shape part of the block right away, so it is set before the first Update.
            UpdateShape(inst);

            return inst;
        }

        protected abstract void UpdateShape(Instance inst);

        /// <summary>
        /// Resolves the force's placement. If there is no position, or it yields no matrix,
        /// identity is used; the settable flag it returns is discarded here.
        /// </summary>
        Matrix44A GetMatrix(ref Matrix44A ms2ws)
        {
            var matrixsettable = false;
            Matrix44A? matrix = null;
            if (position != null)
            {
                matrix = position.GetMatrixDruingSetup(out matrixsettable, ref ms2ws);
            }

            return matrix ?? Matrix44A.Identity;
        }

        /// <summary>
        /// Copies the fields into the block. It does nothing until the module exists and the base's
        /// changedFlag is set.
        /// </summary>
        internal override unsafe void Update(ParticleModuleInstance geninst, ref Matrix44A ms2ws, bool matrixchanged)
        {
            var inst = geninst as Instance;
            if (inst.Module == null || !changedFlag)
                return;

            UpdateShape(inst);

            // This local only scales AmplifyForce and ConstantForce. Range itself always gets the
            // true range, e.g. range 3 with scaling on gives Range 3 and AmplifyForce
            // 3×amplifyForce, and with scaling off it gives Range 3 and AmplifyForce amplifyForce.
            var range = scaleForceWithRange ? this.range : 1;

            (*inst.Para).Matrix = GetMatrix(ref ms2ws);
            (*inst.Para).Amount = amount;
            (*inst.Para).Range = this.range;
            (*inst.Para).DistanceBias = distanceBias;
            (*inst.Para).RandomDistanceBias = randomDistanceBias;
            (*inst.Para).Power = falloff;
            (*inst.Para).AmplifyForce = amplifyForce * range;
            (*inst.Para).ConstantForce = constantForce * range;
            (*inst.Para).MinDistance = minimumDistance;
        }

        /// <summary>
        /// Draws the gizmo at the normalized force matrix combined with ms2ws, at unit size.
        /// </summary>
        void Render(GizmoRenderer.ObjectId id, uint color)
        {
            var mat = Matrix44A.Mul(ref tempMs2Ws, ref tempMatrix);
            tempDevice.gizmoRenderer.Render(id, ref mat, color);
        }

        /// <summary>
        /// Draws the object scaled by size on every axis. The unit gizmos have radius 0.5, so size
        /// is the diameter drawn.
        /// </summary>
        void RenderRadius(GizmoRenderer.ObjectId id, float size, uint color)
        {
            // Diagonal scale applied ahead of the placed matrix, so the gizmo is sized in the
            // force's own frame.
            var scale = Matrix44A.Identity;
            scale.i.x = size;
            scale.j.y = size;
            scale.k.z = size;
            var mat = Matrix44A.Mul(ref tempMs2Ws, ref tempMatrix);
            mat = Matrix44A.Mul(ref scale, ref mat);
            tempDevice.gizmoRenderer.Render(id, ref mat, color);
        }

        /// <summary>
        /// Draws the object moved by dist along its y axis, the normal of the grid's plane.
        /// </summary>
        void RenderDist(GizmoRenderer.ObjectId id, float dist, uint color)
        {
            // Translation on the y row only, combined ahead of the placed matrix so the shift is
            // along the force's local y.
            var move = Matrix44A.Identity;
            move.l.y = dist;
            var mat = Matrix44A.Mul(ref tempMs2Ws, ref tempMatrix);
            mat = Matrix44A.Mul(ref move, ref mat);
            tempDevice.gizmoRenderer.Render(id, ref mat, color);
        }

        internal override unsafe void RenderGizmos(ParticleModuleInstance geninst, VRenderer renderer, VDevice device, ref Matrix44A ms2ws)
        {
            var inst = geninst as Instance;
            if (inst.Module == null)
                return;

            // The axes are normalized so the transform's scale does not change gizmo sizes; only
            // rotation and position are kept, and the radii below come purely from the block's
            // values.
            var matrix = GetMatrix(ref ms2ws);
            matrix.i = Vector40.Normalize(ref matrix.i);
            matrix.j = Vector40.Normalize(ref matrix.j);
            matrix.k = Vector40.Normalize(ref matrix.k);

            this.tempMatrix = matrix;
            this.tempMs2Ws = ms2ws;
            this.tempDevice = device;

            {
                var range = 1f;
                // Mode is read from the block, so the gizmo reflects what the shape last wrote,
                // not the editor properties.
                switch ((*inst.Para).Mode)
                {
                    case ParaAnimForceMode.General:
                    case ParaAnimForceMode.Plane:
                    case ParaAnimForceMode.Sphere:
                        {
                            // General mode draws full spheres; Plane and Sphere draw hemispheres.
                            var o = (*inst.Para).Mode == ParaAnimForceMode.General ? GizmoRenderer.ObjectId.Sphere : GizmoRenderer.ObjectId.Hemisphere;
                            // The unit gizmo has radius 0.5, so a diameter of Range×2 draws radius
                            // Range; e.g. Range 3 gives 6. Outside range mode the factor stays 1.
                            range = (*inst.Para).RangeMode != 0 ? (*inst.Para).Range * 2 : 1f;

                            Render(GizmoRenderer.ObjectId.Cross, 0xffff0000);

                            if ((*inst.Para).RangeMode != 0)
                            {
                                RenderRadius(o, range, 0xffff0000);
                            }
                            else
                            {
                                // With a random bias the two shells are at DistanceBias ±
                                // RandomDistanceBias/2. For example, bias 2 and random 1 give
                                // diameters 5 and 3, that is radii 2.5 and 1.5; the inner shell is
                                // skipped when its diameter is not positive.
                                if ((*inst.Para).RandomDistanceBias != 0)
                                {
                                    RenderRadius(o, ((*inst.Para).DistanceBias * 2 + (*inst.Para).RandomDistanceBias) * range, 0xffff8000);
                                    if ((*inst.Para).DistanceBias * 2 - (*inst.Para).RandomDistanceBias > 0)
                                        RenderRadius(o, ((*inst.Para).DistanceBias * 2 - (*inst.Para).RandomDistanceBias) * range, 0xffff8000);
                                }
                                else if ((*inst.Para).DistanceBias > 0)
                                {
                                    RenderRadius(o, (*inst.Para).DistanceBias * 2 * range, 0xff7f0000);
                                }

                                // Widens the outer bias by MinDistance and shrinks the inner one.
                                // For example, bias 2, random 1 and MinDistance 0.5 give diameters
                                // 6 and 2; absolute values keep negative biases from flipping the
                                // shells.
                                if ((*inst.Para).MinDistance != 0)
                                {
                                    float distanceBias = Math.Abs((*inst.Para).DistanceBias) + Math.Abs((*inst.Para).RandomDistanceBias) * 0.5f;
                                    float distanceBiasInner = Math.Abs((*inst.Para).DistanceBias) - Math.Abs((*inst.Para).RandomDistanceBias) * 0.5f;
                                    RenderRadius(o, (distanceBias * 2 + (*inst.Para).MinDistance * 2) * range, 0xff7f0000);
                                    if (distanceBiasInner * 2 - (*inst.Para).MinDistance * 2 > 0)
                                        RenderRadius(o, (distanceBiasInner * 2 - (*inst.Para).MinDistance * 2) * range, 0xff7f0000);
                                }
                            }
                        }
                        break;
                    case ParaAnimForceMode.Axis:
                        {
                            // Axis mode draws planes shifted along local y instead of spheres.
                            // Only the MinDistance planes are multiplied by range; the bias planes
                            // use raw distances.
                            range = (*inst.Para).RangeMode != 0 ? (*inst.Para).Range * 2 : 1f;
                            if ((*inst.Para).RandomDistanceBias != 0)
                            {
                                RenderDist(GizmoRenderer.ObjectId.Grid, (*inst.Para).DistanceBias + (*inst.Para).RandomDistanceBias * 0.5f, 0xffff0000);
                                RenderDist(GizmoRenderer.ObjectId.Grid, (*inst.Para).DistanceBias - (*inst.Para).RandomDistanceBias * 0.5f, 0xffff0000);
                            }
                            else
                            {
                                RenderDist(GizmoRenderer.ObjectId.Grid, (*inst.Para).DistanceBias, 0xffff0000);
                            }
                            if ((*inst.Para).MinDistance != 0)
                            {
                                // Same bounds as the sphere case but signed: bias 2, random 1 and
                                // MinDistance 0.5 place planes at 3 and 1.
                                float distanceBias = (*inst.Para).DistanceBias + (*inst.Para).RandomDistanceBias * 0.5f;
                                float distanceBiasInner = (*inst.Para).DistanceBias - (*inst.Para).RandomDistanceBias * 0.5f;
                                RenderDist(GizmoRenderer.ObjectId.Grid, (distanceBias + (*inst.Para).MinDistance) * range, 0xff7f0000);
                                RenderDist(GizmoRenderer.ObjectId.Grid, (distanceBiasInner - (*inst.Para).MinDistance) * range, 0xff7f0000);
                            }
                        }
                        break;
                }
            }
            // Clears the device reference so it is not kept between gizmo passes.
            this.tempDevice = null;
        }
    }

    /// <summary>
    /// Editor-facing force whose properties feed the base class fields through Validate.
    /// </summary>
    [MetaData]
    public class PgAnimForce : PgAnimForceBase, IDynamicIcon
    {
        /// <summary>
        /// Group A members are the shape and mode switches, and Validate copies them along with
        /// calling UpdateHidden. Group B members are the numeric values.
        /// </summary>
        [OrdinaryProperty(BGroup = BGroup.A, Sort = 1)]
        [PropertyGroupOption(typeof(PgForceShapeSphere), typeof(PgForceShapePlane), typeof(PgForceShapeAxis))]
        internal VGroupProperty<PgForceShape> Shape;

        /// <summary>
        /// Shown as a percentage from 0 to 100. The default of 100 matches the base field's initial
        /// amount.
        /// </summary>
        [OrdinaryProperty(BGroup = BGroup.B, Sort = 1, Default = 100, Step = 1, Min = 0, Max = 100, Percentage = true)]
        protected VSingle Amount;

        [OrdinaryProperty(BGroup = BGroup.A, Sort = 2, Default = false)]
        protected VBoolean PerParticleAmount;

        [OrdinaryProperty(BGroup = BGroup.B, Sort = 3, OldNames = "Position")]
        [PropertyGroupOption(typeof(PgRefMatrixIdentity), typeof(PgRefMatrixManual), typeof(PgRefMatrixSimpleScale), typeof(PgRefMatrixAnchor), typeof(PgRefMatrixTransform), typeof(PgRefMatrixProperty))]
        protected VGroupProperty<PgRefMatrix> Transform;

        [OrdinaryProperty(BGroup = BGroup.A, Sort = 11, Group = 1, Default = false)]
        protected VBoolean RangeMode;

        [OrdinaryProperty(BGroup = BGroup.B, Sort = 12, Group = 1, Default = 1, Step = 0.01f, Min = 0, Max = float.MaxValue)]
        protected VSingle Range;

        [OrdinaryProperty(BGroup = BGroup.A, Sort = 13, Group = 1, Default = false)]
        protected VBoolean ScaleForceWithRange;

        [OrdinaryProperty(BGroup = BGroup.B, Sort = 21, Group = 2, Default = 0, Step = 0.01f)]
        protected VSingle DistanceBias;

        [OrdinaryProperty(BGroup = BGroup.B, Sort = 22, Group = 2, Default = 0, Step = 0.01f, Min = 0)]
        protected VSingle RandomDistanceBias;

        [OrdinaryProperty(BGroup = BGroup.B, Sort = 23, Group = 2, Default = 0, Step = 0.001f, Min = 0, Max = float.MaxValue)]
        protected VSingle MinimumDistance;

        [OrdinaryProperty(BGroup = BGroup.B, Sort = 31, Group = 3, Default = 1, Step = 0.01f, Min = 0, Max = float.MaxValue, OldNames = "Power")]
        protected VSingle Falloff;

        [OrdinaryProperty(BGroup = BGroup.B, Sort = 41, Group = 4, Default = 1, Step = 0.01f)]
        protected VSingle AmplifyForce;

        [OrdinaryProperty(BGroup = BGroup.B, Sort = 42, Group = 4, Default = 0, Step = 0.01f)]
        protected VSingle ConstantForce;

        public override string StaticName { get { return DN; } }

        /// <summary>
        /// Picks a sphere shape and identity transform as presets, then syncs visibility with the
        /// RangeMode default.
        /// </summary>
        public PgAnimForce(IGroupProperty groupProperty, PropertyGroupPreset preset)
            : base(groupProperty, preset)
        {
            Shape.SelectPreset<PgForceShapeSphere>();

            Transform.SelectPreset<PgRefMatrixIdentity>();

            UpdateHidden();
        }

        /// <summary>
        /// With no shape selected the block's shape part is left unchanged.
        /// </summary>
        protected override unsafe void UpdateShape(Instance inst)
        {
            if (shape != null)
                shape.UpdatePara(inst.Para);
        }

        /// <summary>
        /// Only the flagged groups are copied, so a change limited to B leaves shape and flags
        /// untouched, and vice versa. The base Validate runs last, after the fields are current.
        /// </summary>
        public override void Validate(VRenderer renderer, VDevice device, ref BGroup groups)
        {
            if (groups.HasFlag(BGroup.B))
            {
                this.amount = Amount.Value;
                this.position = Transform.Value;

                this.range = Range.Value;

                this.distanceBias = DistanceBias.Value;
                this.randomDistanceBias = RandomDistanceBias.Value;
                this.minimumDistance = MinimumDistance.Value;

                // Clamped so that a Falloff of 0 or below reaches Power as 1e-15 rather than as
                // zero or a negative value.
                this.falloff = Math.Max(1e-15f, Falloff.Value);
                this.amplifyForce = AmplifyForce.Value;
                this.constantForce = ConstantForce.Value;
            }

            if (groups.HasFlag(BGroup.A))
            {
                this.shape = Shape.Value;
                this.perParticleAmount = PerParticleAmount.Value;

                this.rangeMode = RangeMode.Value;
                this.scaleForceWithRange = ScaleForceWithRange.Value;
                UpdateHidden();
            }

            base.Validate(renderer, device, ref groups);
        }

        /// <summary>
        /// Reapplies visibility after loading, since a stored RangeMode may differ from the
        /// constructor's default.
        /// </summary>
        protected override void OnDeserialization(object sender)
        {
            base.OnDeserialization(sender);
            UpdateHidden();
        }


        /// <summary>
        /// Range mode hides the two bias properties and shows Range and ScaleForceWithRange;
        /// turning it off does the reverse. Each Hidden flag is assigned only when it would change.
        /// </summary>
        private void UpdateHidden()
        {
            bool rangeMode = RangeMode.Value;

            if (DistanceBias.Hidden != rangeMode)
            {
                DistanceBias.Hidden = rangeMode;
            }
            if (RandomDistanceBias.Hidden != rangeMode)
            {
                RandomDistanceBias.Hidden = rangeMode;
            }

            rangeMode = !rangeMode;
            if (Range.Hidden != rangeMode)
            {
                Range.Hidden = rangeMode;
            }
            if (ScaleForceWithRange.Hidden != rangeMode)
            {
                ScaleForceWithRange.Hidden = rangeMode;
            }
        }

        /// <summary>
        /// Always returns the class icon of PgAnimRangeForce, whatever the current settings are.
        /// </summary>
        public System.Drawing.Image GetImage(IClassIconProvider classIconProvider, VRenderer renderer)
        {
            return classIconProvider.GetClassIcon(typeof(PgAnimRangeForce));
        }
    }
}
