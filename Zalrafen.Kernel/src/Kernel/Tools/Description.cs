/*
 * Resolves display names and tooltips for values, mainly enum members, through a per-type cache
 * keyed by the value itself. Entries come from Add, which the static constructor calls for the
 * texture enums, or lazily from an enum member's DescriptionAttribute the first time Get meets it.
 * Any other value falls back to its ToString and is not cached. DescriptionExtensions copies the
 * result onto tool strip items.
 */
using System;
using System.Collections.Concurrent;
using System.ComponentModel;
using System.Reflection;
using System.Windows.Forms;
using Zalrafen.Kernel.Engine;

namespace Zalrafen.Kernel.Tools
{
    public sealed class Description
    {
        /// <summary>
        /// Returned for a null value, so callers get the text NULL instead of an exception.
        /// </summary>
        public static readonly Description NULL = new Description("NULL");
        public static readonly Description NONE = new Description(SR.No_Description);

        public string DisplayName { get; private set; }
        public string Tooltip { get; private set; }
        
        /// <summary>
        /// Private, so instances come only from the factories in this class.
        /// </summary>
        private Description(string displayName, string tooltip = null)
        {
            this.DisplayName = displayName;
            this.Tooltip = tooltip;
        }

        /// <summary>
        /// The outer key is the value's runtime type and the inner key is the boxed value. Boxed
        /// enums compare by value, so each member maps to a single entry.
        /// </summary>
        private static ConcurrentDictionary<Type, ConcurrentDictionary<object, Description>> types = new ConcurrentDictionary<Type, ConcurrentDictionary<object, Description>>();


        public static string GetDisplayName(object value)
        {
            return Get(value)?.DisplayName;
        }

        public static string GetTooltip(object value)
        {
            return Get(value)?.Tooltip;
        }

        /// <summary>
        /// Lookup order: the cache first, then the enum member's DescriptionAttribute, then
        /// ToString. A value registered through Add therefore wins over its attribute.
        /// </summary>
        public static Description Get(object value)
        {
            if (value == null) return NULL;

            var tt = value.GetType();

            ConcurrentDictionary<object, Description> dict;
            if (types.TryGetValue(tt, out dict) && dict.TryGetValue(value, out var d))
                return d;

            if (tt.IsEnum)
            {
                // GetField finds the member by its name. A combined flags value or an undefined
                // number has no such field, so it falls through to ToString.
                FieldInfo fi = tt.GetField(value.ToString(), BindingFlags.Static | BindingFlags.Public | BindingFlags.NonPublic);
                if (fi?.GetCustomAttribute(typeof(DescriptionAttribute)) is DescriptionAttribute da)
                {
                    dict = types.GetOrAdd(tt, t => new ConcurrentDictionary<object, Description>());
                    // Entries built from the attribute are cached without a tooltip. If another
                    // thread stored an entry first, GetOrAdd returns that one.
                    return dict.GetOrAdd(value, new Description(da.Description));
                }
            }

            // else
            return new Description(value.ToString());
        }

        /// <summary>
        /// Registers a display name and optional tooltip for a value. A null value throws
        /// ArgumentNullException. A value that already has an entry, including one cached earlier
        /// from a DescriptionAttribute, makes the update callback throw InvalidOperationException
        /// instead of replacing the entry.
        /// </summary>
        public static Description Add(object value, string displayName, string tooltip = null)
        {
            if (value == null) throw new ArgumentNullException();

            var dict = types.GetOrAdd(value.GetType(), t => new ConcurrentDictionary<object, Description>());

            return dict.AddOrUpdate(
                value,
                t => new Description(displayName, tooltip),
                (t, kvp) => { throw new InvalidOperationException("duplicate item"); });
        }

        /// <summary>
        /// Runs once, before the first use of Description. The static field initializers, the cache
        /// included, run before this body, so Add can use the cache. A duplicate registered here
        /// would surface as a TypeInitializationException.
        /// </summary>
        static Description()
        {
            // description extensions we need to handle ourselfs (not declared in the Engine by static error)
            Add(TexPreparation.Inv, SR.TexPreparation_Inv, SR.TexPreparation_Inv_desc);
            Add(TexPreparation.pma, SR.TexPreparation_pma, SR.TexPreparation_pma_desc);
            Add(TexPreparation.InvMask, SR.TexPreparation_InvMask, SR.TexPreparation_InvMask_desc);
            Add(TexPreparation.wa, SR.TexPreparation_wa, SR.TexPreparation_wa_desc);

            Add(TexOperation.Default, SR.TexOperation_def, SR.TexOperation_def_desc);
            Add(TexOperation.Overwrite, SR.TexOperation_ovwr, SR.TexOperation_ovwr_desc);
            Add(TexOperation.Multiply, SR.TexOperation_mul, SR.TexOperation_mul_desc);
            Add(TexOperation.MultiplyWithAlpha, SR.TexOperation_mul_wa, SR.TexOperation_mul_wa_desc);
            Add(TexOperation.LinearDodge, SR.TexOperation_linDg, SR.TexOperation_linDg_desc);
            Add(TexOperation.Subtract, SR.TexOperation_sub, SR.TexOperation_sub_desc);
            Add(TexOperation.RSubtract, SR.TexOperation_rsub, SR.TexOperation_rsub_desc);
            Add(TexOperation.Dark, SR.TexOperation_dark, SR.TexOperation_dark_desc);
            Add(TexOperation.Light, SR.TexOperation_light, SR.TexOperation_light_desc);
            Add(TexOperation.Screen, SR.TexOperation_screen, SR.TexOperation_screen_desc);
            Add(TexOperation.ColorBurn, SR.TexOperation_colburn, SR.TexOperation_colburn_desc);
            Add(TexOperation.LinearBurn, SR.TexOperation_linburn, SR.TexOperation_linburn_desc);
            Add(TexOperation.Difference, SR.TexOperation_diff, SR.TexOperation_diff_desc);
            Add(TexOperation.Exclusion, SR.TexOperation_excl, SR.TexOperation_excl_desc);
            Add(TexOperation.ColorDodge, SR.TexOperation_colDg, SR.TexOperation_colDg_desc);
            Add(TexOperation.Overlay, SR.TexOperation_ovl, SR.TexOperation_ovl_desc);
            Add(TexOperation.HardLight, SR.TexOperation_hardLight, SR.TexOperation_hardLight_desc);
            Add(TexOperation.VividLight, SR.TexOperation_vivid, SR.TexOperation_vivid_desc);
            Add(TexOperation.LinearLight, SR.TexOperation_linLight, SR.TexOperation_linLight_desc);
            Add(TexOperation.PinLight, SR.TexOperation_pinLight, SR.TexOperation_pinLight_desc);
            Add(TexOperation.Lighness, SR.TexOperation_lighness, SR.TexOperation_lighness_desc);
            Add(TexOperation.Desaturate, SR.TexOperation_desat, SR.TexOperation_desat_desc);
            Add(TexOperation.RSubtractWithAlpha, SR.TexOperation_rsubBlend, SR.TexOperation_rsubBlend_desc);

            Add(TexTarget.Off, SR.TexTarget_off, SR.TexTarget_off_desc);
            // Passing null for the tooltip leaves Tooltip null, and ApplyDescription passes that
            // null straight to the item.
            Add(TexTarget.Base, SR.TexTarget_base, null);
            Add(TexTarget.Emission, SR.TexTarget_emiss, SR.TexTarget_emiss_desc);
            Add(TexTarget.Specular, SR.TexTarget_spec, SR.TexTarget_spec_desc);
            Add(TexTarget.Diffuse, SR.TexTarget_diff, SR.TexTarget_diff_desc);
            Add(TexTarget.Ambient, SR.TexTarget_amb, SR.TexTarget_amb_desc);
            Add(TexTarget.Premultiplied, SR.TexTarget_pma, SR.TexTarget_pma_desc);
            Add(TexTarget.Alpha, SR.TexTarget_a, SR.TexTarget_a_desc);
            Add(TexTarget.Gloss, SR.TexTarget_gloss, null);
            Add(TexTarget.Opacity, SR.TexTarget_opac, SR.TexTarget_opac_desc);
            Add(TexTarget.Mask1, SR.TexTarget_mask1, null);
            Add(TexTarget.Mask2, SR.TexTarget_mask2, null);
            Add(TexTarget.DiffuseLight, SR.TexTarget_diffLight, SR.TexTarget_diffLight_desc);
            Add(TexTarget.SpecularLight, SR.TexTarget_specLight, SR.TexTarget_specLight_desc);
            Add(TexTarget.Roughness, SR.TexTarget_rough, SR.TexTarget_rough_desc);
            Add(TexTarget.DistortionBias, SR.TexTarget_distBias, SR.TexTarget_distBias_desc);
            Add(TexTarget.Distortion, SR.TexTarget_dist, SR.TexTarget_dist_desc);

            Add(TexMask.Off, SR.TexMask_off, SR.TexMask_off_desc);
            Add(TexMask.Alpha, SR.TexMask_a, SR.TexMask_a_desc);
            Add(TexMask.Mask1, SR.TexMask_mask1, SR.TexMask_mask1_desc);
            Add(TexMask.Mask2, SR.TexMask_mask2, SR.TexMask_mask2_desc);
            Add(TexMask.TextureAlpha, SR.TexMask_texA, SR.TexMask_texA_desc);
            Add(TexMask.Mask12, SR.TexMask_mask12, SR.TexMask_mask12_desc);
        }
    }
}
