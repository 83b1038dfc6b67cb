/*
 * Holds an alpha percentage and alpha flags as editable properties and applies them to the
 * device's material state while a node draws. When the A group is dirty, Validate turns the raw
 * values into cached validated ones and raises BGroup.pg only if either one changed. In design
 * mode it also builds the display name. SetupInternal reads the cached values, so Validate has to
 * run before Setup for them to be current. RestoreInternal undoes the Setup.
 */
using Zalrafen.Kernel.CModel;
using Zalrafen.Kernel.Engine;
using Zalrafen.Kernel.Gfx;
using Zalrafen.Kernel.MetaData;
using Zalrafen.Kernel.Sys;
using SlimDX;
using System;

namespace Zalrafen.Kernel.Nodes.Material
{
	[MetaData]
	public class PgAlpha : PgAlphaBase
	{
        [OrdinaryProperty(100f, BGroup = BGroup.A, Category = "Alpha", Sort = 10, Group = 1, Min = 0, Max = 100, Step = 0.2f, Percentage = true)]
		internal VSingle AlphaValue;
		/// <summary>
		/// Last clamped alpha as a 0–1 fraction, written only by Validate; it stays 0 until the
		/// first validation with the A group set.
		/// </summary>
		float alphaValueValidated = 0;
		
		[OrdinaryProperty(Default = AlphaFlagsEnum.Relative | AlphaFlagsEnum.Blocking, BGroup = BGroup.A, Category = "Alpha", Sort = 11, Group = 1, PropertyType = typeof(AlphaFlagsEnum))]
        internal VInt32 AlphaFlags;
		AlphaFlagsEnum alphaFlagsValidated = 0;

        string displayName;

        #region PreSelects

        #endregion

        #region ctor
		public PgAlpha(IGroupProperty groupProperty, PropertyGroupPreset preset)
            : base(groupProperty, preset) { }
        #endregion

        #region Copy
        #endregion
        #region Serialize/Deserialize
        #endregion

        #region Setup / Impl
        public override void Validate(VRenderer renderer, VDevice device, ref BGroup groups)
		{
            if ((groups & BGroup.A) != 0)
            {
                // The property is a 0–100 percentage, so it is scaled to 0–1 and clamped: 50 gives
                // 0.5, 150 gives 1, and -20 gives 0.
                var alpha = Misc.Clamp(AlphaValue.Value / 100, 0, 1);
                if (alpha != alphaValueValidated)
                {
                    alphaValueValidated = alpha;
                    // The pg group is raised only on a real change, so an unchanged alpha does not
                    // mark the group dirty.
                    groups |= BGroup.pg;
                }

                var flags = (AlphaFlagsEnum)AlphaFlags.Value;
                if (flags != alphaFlagsValidated)
                {
                    alphaFlagsValidated = flags;
                    groups |= BGroup.pg;
                }

                if (Component?.DesignMode == true)
                {
                    // Exact 1 and 0 get fixed names; any other value is shown as a rounded
                    // percent, so 0.25 becomes "25%".
                    if (alphaValueValidated == 1)
                        displayName = PropertyGroups.PgAlpha_Value_FullAlpha;
                    else
                        if (alphaValueValidated == 0)
                            displayName = PropertyGroups.PgAlpha_Value_ZeroAlpha;
                        else
                            displayName = string.Format("{0:0}%", alphaValueValidated * 100);
                }
            }


            // The base validation runs whether or not the A group was set.
            base.Validate(renderer, device, ref groups);
		}

        public override string StaticName { get { return DN; } }
        public override string DisplayName { get { return displayName;} }
		public override string IconTag { get { return null; } }
        #endregion

        #region Setup / Impl
		protected override void SetupInternal(VRenderer renderer, VDevice device, VRenderContext context, AbsNodeBase absNode)
        {
            // A node that supplies its own alpha through IAbsAlpha overrides this group's value
            // and is always applied as absolute. Otherwise the Relative flag chooses between
            // relative and absolute.
            var absAlpha = absNode as IAbsAlpha;
            if (absAlpha != null)
                device.VRS.Material.Setup(absAlpha.AlphaValue, VRelation.Absolute);
            else
                device.VRS.Material.Setup(AlphaValidated, (alphaFlagsValidated & AlphaFlagsEnum.Relative) != 0 ? VRelation.Relative : VRelation.Absolute);
        }

        protected override void RestoreInternal(VRenderer renderer, VDevice device, VRenderContext context, AbsNodeBase absNode)
		{
            device.VRS.Material.Restore();
		}
        #endregion

		public override float Alpha
		{
			// Returns the raw 0–100 percentage, not the clamped fraction; use AlphaValidated for
			// the value that is applied.
			get { return AlphaValue.Value; }
			set { AlphaValue.SetValue(value); }
		}

		public override float AlphaValidated
		{
			get { return alphaValueValidated; }
		}

		public override AlphaFlagsEnum Flags
		{
			get { return (AlphaFlagsEnum)AlphaFlags.Value; }
			set { AlphaFlags.SetValue((int)value); }
		}

		public override AlphaFlagsEnum FlagsValidated
		{
			get { return alphaFlagsValidated; }
		}
	}
}
