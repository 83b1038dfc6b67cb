/*
 * Switches drawing to wireframe fill with a chosen face culling and optional antialiasing, and
 * clears the point-sprite and thick-line flags while the node draws. Validate caches the culling
 * and antialiasing values and raises BGroup.pg every time the A group is set. SetupInternal
 * applies them in one render-option call and saves the flags. RestoreInternal reverses both.
 */
using Zalrafen.Kernel.CModel;
using Zalrafen.Kernel.Engine;
using Zalrafen.Kernel.Gfx;
using Zalrafen.Kernel.MetaData;
using Zalrafen.Kernel.Sys;
using System;
using System.Linq;

namespace Zalrafen.Kernel.Nodes.Material
{
	[MetaData]
	public class PgDrawingWireframe : PgDrawingBase
	{
		/// <summary>
		/// Explicit values 1–3, because Validate casts them straight to CullMode.
		/// </summary>
		public enum WireframeCulling
		{
			None = 1,
			Frontfaces = 2,
			Backfaces = 3
		}

		[OrdinaryProperty(Default = false, Sort = 1)]
        protected VBoolean Antialiased = null;

        [OrdinaryProperty(Default = WireframeCulling.Backfaces, PropertyType = typeof(WireframeCulling))]
        protected VInt32 Culling = null;

		CullMode state_cull;
		bool state_antialiased;

		string displayName;

		#region ctor
		public PgDrawingWireframe(IGroupProperty groupProperty, PropertyGroupPreset preset)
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
				// Both cached states are refreshed on every A validation, and SetupInternal reads
				// only these copies.
				state_antialiased = this.Antialiased.Value;
				state_cull = (CullMode)(byte)this.Culling.Value;

                if (Component?.DesignMode == true)
                {
                    // As in PgDrawingSolid, the enum names the culled faces while the display text
                    // names the faces that remain visible.
                    switch ((WireframeCulling)this.Culling.Value)
                    {
                        case WireframeCulling.None:
                            displayName = PropertyGroups.PgDrawingWireframe_Name_AllFaces;
                            break;
                        case WireframeCulling.Frontfaces:
                            displayName = PropertyGroups.PgDrawingWireframe_Name_BackfacesOnly;
                            break;
                        case WireframeCulling.Backfaces:
                            displayName = PropertyGroups.PgDrawingWireframe_Name_FronfacesOnly;
                            break;
                        default:
                            displayName = ((WireframeCulling)this.Culling.Value).ToString();
                            break;
                    }

                    // The antialiased suffix is added after the culling name, so its text always
                    // comes last.
                    if (state_antialiased)
                    {
                        displayName += PropertyGroups.PgDrawingWireframe_Name_appended_Antialiased;
                    }
                }

                groups |= BGroup.pg;
            }


            base.Validate(renderer, device, ref groups);
        }
		
        public override string StaticName { get { return DN; } }
        public override string DisplayName { get { return displayName;} }
		#endregion

        #region Setup / Impl
		ThickLineFlags oldThick;
		PointSpriteFlags oldSprite;

		protected override void SetupInternal(VRenderer renderer, VDevice device, VRenderContext context, AbsNodeBase absNode)
		{
			// One Setup call carries color writes, culling, wireframe fill, the antialias switch
			// and a fixed No, so a single Restore undoes it.
			device.VRS.RenderOptions.Setup(
					ColorWriteEnable.All,  
					state_cull, 
					FillMode.Wireframe, 
					state_antialiased ? YesNo.Yes : YesNo.No, YesNo.No
			);

			// The current flags are saved before being cleared, so RestoreInternal can return them
			// unchanged.
			oldSprite = device.GfxState.PointSpriteFlags;
			oldThick = device.GfxState.ThickLineFlags;

			device.GfxState.PointSpriteFlags = 0;
			device.GfxState.ThickLineFlags = 0;
		}

        protected override void RestoreInternal(VRenderer renderer, VDevice device, VRenderContext context, AbsNodeBase absNode)
		{
			device.GfxState.PointSpriteFlags = oldSprite;
			device.GfxState.ThickLineFlags = oldThick;

			device.VRS.RenderOptions.Restore();
		}
        #endregion

        #region Other
        public override Type IconClass
        {
            get
            {
                return typeof(MaterialV6.AliasRenderWireframe);
            }
        }
		#endregion
	}
}
