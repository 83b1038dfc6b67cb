/*
 * Declares the alpha contract that material groups such as PgAlpha implement: a raw editable Alpha
 * and Flags, each paired with a read-only validated counterpart. It also reports no icon class.
 */
using Zalrafen.Kernel.CModel;
using Zalrafen.Kernel.Gfx;
using Zalrafen.Kernel.MetaData;
using System;

namespace Zalrafen.Kernel.Nodes.Material
{
    [MetaData]
    public abstract class PgAlphaBase : PgRenderOptionElement
    {
        #region ctor
		public PgAlphaBase(IGroupProperty groupProperty, PropertyGroupPreset preset)
            : base(groupProperty, preset) { }
        #endregion

        #region Copy
        #endregion
        #region Serialize/Deserialize
        #endregion

        #region Setup / Impl
        #endregion

        #region Other
		/// <summary>
		/// In PgAlpha, Alpha is the unscaled 0–100 property, while AlphaValidated is the 0–1 value
		/// cached by Validate.
		/// </summary>
		public abstract float Alpha { get; set; }
		public abstract float AlphaValidated { get; }

		public abstract AlphaFlagsEnum Flags { get; set; }
		public abstract AlphaFlagsEnum FlagsValidated { get; }

		public override Type IconClass { get { return null; } }
        #endregion
    }
}
