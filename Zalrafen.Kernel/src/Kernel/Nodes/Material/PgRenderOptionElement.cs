/*
 * Base for material options that change render state around drawing. Setup and Restore forward to
 * the subclass hooks only while the group is enabled.
 */
using Zalrafen.Kernel.CModel;
using Zalrafen.Kernel.Gfx;
using Zalrafen.Kernel.MetaData;
using Zalrafen.Kernel.Sys;
using System;

namespace Zalrafen.Kernel.Nodes.Material
{
    [MetaData]
    public abstract class PgRenderOptionElement : PgMaterialOption
    {
        #region ctor
        public PgRenderOptionElement(IGroupProperty groupProperty, PropertyGroupPreset preset)
            : base(groupProperty, preset) { }
        #endregion

        #region Copy
        #endregion
        #region Serialize/Deserialize
        #endregion

        #region Setup / Impl
        /// <summary>
        /// The MaterialContext argument is not passed on to the hook.
        /// </summary>
        public override void Setup(VRenderer renderer, VDevice device, VRenderContext context, AbsNodeBase absNode, MaterialContext mtrl)
        {
            if (IsEnabled)
                SetupInternal(renderer, device, context, absNode);
        }

        /// <summary>
        /// Restore checks the same IsEnabled flag, so it must not change between Setup and Restore
        /// or the calls would be unbalanced.
        /// </summary>
        public override void Restore(VRenderer renderer, VDevice device, VRenderContext context, AbsNodeBase absNode)
        {
            if (IsEnabled)
                RestoreInternal(renderer, device, context, absNode);
        }

        /// <summary>
        /// The hooks must undo in RestoreInternal whatever state SetupInternal changed.
        /// </summary>
        protected abstract void SetupInternal(VRenderer renderer, VDevice device, VRenderContext context, AbsNodeBase absNode);
        protected abstract void RestoreInternal(VRenderer renderer, VDevice device, VRenderContext context, AbsNodeBase absNode);
        #endregion

        #region Other
        /// <summary>
        /// Names the type whose icon represents this option; PgAlphaBase returns null here.
        /// </summary>
        public abstract Type IconClass { get;}
        #endregion
    }
}
