/*
 * Turns an alpha percentage into a 0 to 1 fraction, together with a relation and a block flag, and
 * passes it to rendering through a nested node. When the A group changes, ValidateComponent2
 * caches the clamped fraction and flags and invalidates the alpha of the linked nodes. It also
 * tracks entering and leaving the blocked state (block on with alpha zero), invalidating the
 * reverse nodes at each transition. The nested node copies the cached values in Setup and applies
 * them to the device material, which Restore undoes. Validation must therefore run before Setup
 * for Setup to get current values. MaterialBase only forwards its constructor.
 */
using System.ComponentModel;

using Zalrafen.Kernel.CModel;
using Zalrafen.Kernel;
using Zalrafen.Kernel.Sys;
using Zalrafen.Kernel.Gfx;
using Zalrafen.Kernel.IO;
using System.Runtime.Serialization;

namespace Zalrafen.Basics
{
    [ClassIcon("Icons.Alpha.png", "Zalrafen.Nodes.Design")]
    [Sort(30)]
    [VToolBoxItem("Alpha", "", "Icons.Alpha.png", "Zalrafen.Nodes.Design")]
    [Category("Color")]
    public class SetAlpha : VSingleLinkable
    {
        protected VSingle _AlphaValue;
        protected VInt32 _AlphaRelation;
        protected VBoolean _AlphaBlock;

        /// <summary>
        /// blocking stays true from the validation where alpha reaches zero with block on until one
        /// where alpha rises or block is turned off. unblocked marks only that leaving validation
        /// and is cleared at the start of the next A validation.
        /// </summary>
        private bool blocking = false;
        private bool unblocked = false;

        public SetAlpha(VSite site, string name)
            : base(site, name)
        {

            // All three inputs are in BGroup.A, the only input group, so any edit re-caches the
            // state.
            _AlphaValue = new VSingle(BGroup.A, this, 100.0f);
            _AlphaRelation = new VInt32(BGroup.A, this, (int)VRelation.Override);
            _AlphaBlock = new VBoolean(BGroup.A, this, true);

            _AlphaValue.Favored = true;
        }

        protected override BGroup InputGroups { get { return BGroup.A; } }

        #region Properties

        [MinMax(0.0f, 100.0f, 1.0f)]
        [Category("Alpha")]
        [Percentage]
        [DefaultValue(100.0f)]
        public float AlphaValue { get { return _AlphaValue.Value; } set { _AlphaValue.SetValue(value); } }
        [Category("Alpha")]
        [DefaultValue(VRelation.Override)]
        public VRelation AlphaRelation { get { return (VRelation)_AlphaRelation.Value; } set { _AlphaRelation.SetValue((int)value); } }
        [Category("Alpha")]
        [DefaultValue(true)]
        public bool AlphaBlock { get { return _AlphaBlock.Value; } set { _AlphaBlock.SetValue(value); } }

        #endregion //Properties



        #region Serialization
        protected override void Serialize(ISerializer serializer, StreamingContext context)
        {
            base.Serialize(serializer, context);

            serializer.WriteVersion(1);

            serializer.Write(_AlphaValue);
            serializer.Write(_AlphaRelation);
            serializer.Write(_AlphaBlock);
        }

        protected override void Deserialize(IDeserializer deserializer, StreamingContext context)
        {
            base.Deserialize(deserializer, context);
            deserializer.ReadVersion(1);

            _AlphaValue = (VSingle)deserializer.ReadObject();
            _AlphaRelation = (VInt32)deserializer.ReadObject();
            _AlphaBlock = (VBoolean)deserializer.ReadObject();
        }
        #endregion Serialization

        #region Abs

        bool state_alphablock;

        float state_alpha;
        VRelation state_alpha_relation;

        protected override BGroup ValidateComponent2(VRenderer renderer, VDevice device, BGroup groups)
        {
            if((groups & BGroup.A) != 0)
            {
                unblocked = false;

                    state_alphablock = _AlphaBlock.Value;

                    // Worked case: an AlphaValue of 150 gives 1.5, which is clamped to 1, and an
                    // AlphaValue of 40 gives 0.4.
                    state_alpha = _AlphaValue.Value / 100.0f;

                    if (state_alpha < 0) state_alpha = 0;
                    else if (state_alpha > 1) state_alpha = 1;

                    state_alpha_relation = (VRelation)_AlphaRelation.Value;

                // Linked nodes must re-read the alpha, because their Setup copies it from these
                // cached fields.
                if (absNodes != null)
                    absNodes.Invalidate(AbsGroup.Alpha);

                // While blocked, this runs on every A validation and invalidates the reverse nodes
                // again each time.
                if (state_alphablock && state_alpha == 0)
                {
                    blocking = true;
                    if (absNodes != null)
                        absNodes.InvalidateRevNodes();
                }

                if (blocking)
                {
                    // Turning the block flag off also leaves the blocked state, even when alpha is
                    // still zero.
                    if (state_alpha > 0 || !state_alphablock)
                    {
                        blocking = false;
                        unblocked = true;

                        if (absNodes != null)
                            absNodes.InvalidateRevNodes();
                    }
                }
            }


            return groups;
        }

        protected override AbsNodeBase CreateAbsNode()
        {
            return new ABS(this);
        }

        /// <summary>
        /// Render node built by CreateAbsNode for its owner. It reads the owner's cached state
        /// fields directly.
        /// </summary>
        class ABS : AbsNode, IAbsAlpha
        {
            SetAlpha setAlpha;
            VRelation relation;

            float alphaValue = 0;

            public ABS(SetAlpha setAlpha)
                : base(setAlpha)
            {
                this.setAlpha = setAlpha;

            }

            protected override bool Setup(VRenderer renderer, VDevice device, VRenderContext context)
            {
                // Values are copied at setup, so Relation and AlphaValue report what was applied
                // even if the owner re-validates before the next Setup.
                alphaValue = setAlpha.state_alpha;
                relation = setAlpha.state_alpha_relation;
                device.VRS.Material.Setup(alphaValue);
                return true;
            }

            protected override void Restore(VRenderer renderer, VDevice device, VRenderContext context)
            {
                // Undoes the Material.Setup made in Setup.
                device.VRS.Material.Restore();
            }

            public VRelation Relation { get { return relation; } }
            public float AlphaValue { get { return alphaValue; } }

            private float prevAlpha = -1f;
            /// <summary>
            /// Blocked only while the owner's block flag is on and the owner's alpha is exactly
            /// zero.
            /// </summary>
            public bool AutoBlocked { get { return setAlpha.state_alphablock && setAlpha.state_alpha == 0.0f; } }
        }
        #endregion Abs
    }


    /// <summary>
    /// Adds nothing beyond passing the site and name to VSingleLinkable.
    /// </summary>
    public abstract class MaterialBase : VSingleLinkable
    {
        public MaterialBase(VSite site, string name)
            : base(site, name)
        {
        }
    }
}
