/*
 * Switches drawing to solid fill with a chosen face culling, and clears the point-sprite and
 * thick-line flags while the node draws. Validate converts the culling property into a cached
 * CullMode and raises BGroup.pg every time the A group is set. SetupInternal applies that cached
 * state and saves the two flag sets. RestoreInternal puts the flags back and undoes both
 * render-option setups.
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
	public class PgDrawingSolid : PgDrawingBase
	{
		#region Enumerations
		/// <summary>
		/// The values start at 1 because Validate casts them straight to CullMode, so the numbers
		/// must keep matching CullMode's values.
		/// </summary>
		public enum SolidCulling
		{
			None = 1,
			Frontfaces,
			Backfaces
		}

		#endregion
		
		#region presets
		/// <summary>
		/// Preset that turns culling off so both faces of each triangle are drawn.
		/// </summary>
		internal static PropertyGroupPreset<PgDrawingSolid> PRESET_NEXUS_TRI = new PropertyGroupPreset<PgDrawingSolid>(
				"Nexus Triangles", pg =>
				{
                    pg.Culling.Value = (int)SolidCulling.None;
				});

		#endregion

		[OrdinaryProperty(Default = SolidCulling.Backfaces, PropertyType = typeof(SolidCulling))]
        internal VInt32 Culling = null;

		CullMode state_cull;

        string displayName;

        #region ctor
		public PgDrawingSolid(IGroupProperty groupProperty, PropertyGroupPreset preset) 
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
                // The CullMode is recomputed from the raw property on every A validation rather
                // than compared with the previous value.
                state_cull = (CullMode)(byte)this.Culling.Value;

                if (Component?.DesignMode == true)
                {

                    // The enum names the faces that are culled, while the display text names the
                    // faces that stay visible; Frontfaces therefore shows as backfaces only.
                    switch ((SolidCulling)this.Culling.Value)
                    {
                        case SolidCulling.None:
                            displayName = PropertyGroups.PgDrawingSolid_Name_DrawAll;
                            break;
                        case SolidCulling.Frontfaces:
                            displayName = PropertyGroups.PgDrawingSolid_Name_DrawBackfacesOnly;
                            break;
                        case SolidCulling.Backfaces:
                            displayName = PropertyGroups.PgDrawingSolid_Name_DrawFrontfacesOnly;
                            break;
                        default:
                            // A value outside the enum falls back to Enum.ToString, which prints
                            // the bare number.
                            displayName = ((SolidCulling)this.Culling.Value).ToString();
                            break;
                    }
                }

                groups |= BGroup.pg;
            }


            base.Validate(renderer, device, ref groups);
        }

        public override string StaticName { get { return DN; } }
        public override string DisplayName { get { return displayName; } }

        #endregion

        #region Setup / Impl
		/// <summary>
		/// These hold the device flags from Setup until RestoreInternal writes them back.
		/// </summary>
		ThickLineFlags oldThick;
		PointSpriteFlags oldSprite;

		protected override void SetupInternal(VRenderer renderer, VDevice device, VRenderContext context, AbsNodeBase absNode)
		{
			// Two separate Setup calls are made here, which is why RestoreInternal calls Restore
			// twice.
			device.VRS.RenderOptions.Setup(FillMode.Solid);
            device.VRS.RenderOptions.Setup(state_cull);

			oldSprite = device.GfxState.PointSpriteFlags;
			oldThick = device.GfxState.ThickLineFlags;

			// Both flag sets are cleared only for the span between Setup and Restore.
			device.GfxState.PointSpriteFlags = 0;
			device.GfxState.ThickLineFlags = 0;
		}

        protected override void RestoreInternal(VRenderer renderer, VDevice device, VRenderContext context, AbsNodeBase absNode)
		{
			// The saved flags are written back first, then both render-option setups are undone.
			device.GfxState.PointSpriteFlags = oldSprite;
			device.GfxState.ThickLineFlags = oldThick;

            device.VRS.RenderOptions.Restore();
			device.VRS.RenderOptions.Restore();
		}
        #endregion

        #region Other
        public override Type IconClass
        {
            get
            {
                return typeof(MaterialV6.AliasRenderSolid);
            }
        }
		#endregion
	}
}
