/*
 * Defines render-option elements for alpha blending and alpha testing, plus a shared base holding
 * the z-buffer test and write switches. Each concrete element pushes one device render state in
 * SetupInternal and calls that state's Restore in RestoreInternal, so the two run as a pair.
 * Configurable elements read their properties only when Validate receives group A. They cache the
 * converted values and an editor display name, add BGroup.pg to the groups, and then call
 * base.Validate. SetupInternal uses only the cached values, so it reflects the last such Validate.
 */
using System.Diagnostics.CodeAnalysis;
using System;
using System.Collections.Generic;
using System.Drawing;
using System.Linq;

using Zalrafen.Kernel.CModel;
using Zalrafen.Kernel.Engine;
using Zalrafen.Kernel.Gfx;
using Zalrafen.Kernel.Sys;



namespace Zalrafen.Kernel.Nodes.Material
{
    #region Alpha Blending

    /// <summary>
    /// Gives the off, preset and advanced blending elements the same blending icon.
    /// </summary>
    [MetaData]
    public abstract class PgAlphaBlendingBase : PgRenderOptionElement
    {
        public override Type IconClass { get { return typeof(MaterialV6.AliasBlending); } }
        public PgAlphaBlendingBase(IGroupProperty groupProperty, PropertyGroupPreset preset) : base(groupProperty, preset) { }
    }

    [MetaData]
    public class PgAlphaBlendingOff : PgAlphaBlendingBase
    {
        public override string StaticName { get { return DN; } }
        public override string DisplayName { get { return ""; } }
        public PgAlphaBlendingOff(IGroupProperty groupProperty, PropertyGroupPreset preset) : base(groupProperty, preset) { }
        /// <summary>
        /// Passes only YesNo.No, so no factors or operations are given for the disabled state.
        /// </summary>
        protected override void SetupInternal(VRenderer renderer, VDevice device, VRenderContext context, AbsNodeBase absNode) { device.VRS.AlphaBlending.Setup(YesNo.No); }
        protected override void RestoreInternal(VRenderer renderer, VDevice device, VRenderContext context, AbsNodeBase absNode) { device.VRS.AlphaBlending.Restore(); }
    }

    [MetaData]
    public class PgAlphaBlendingSimple : PgAlphaBlendingBase
    {
        [OrdinaryProperty(Default = VRSAlphaBlending.Preset.Normal, PropertyType = typeof(VRSAlphaBlending.Preset))]
        internal VInt32 Preset;

        /// <summary>
        /// Copies of Preset and its enum name, taken in Validate; DisplayName returns the name,
        /// which stays null until group A has been validated.
        /// </summary>
        VRSAlphaBlending.Preset preset;
        string displayName;

        /// <summary>
        /// Preset values by the names the material presets use. Premultiplied alpha is the Normal
        /// preset, which blends with Blending.Alpha (straight alpha is Blending.StraightAlpha).
        /// </summary>
        internal static class Preset_Enum
        {
            internal const int PreMultipliedAlpha = (int)VRSAlphaBlending.Preset.Normal;
        }

        public override string StaticName { get { return DN; } }
        public override string DisplayName { get { return displayName; } }

        public PgAlphaBlendingSimple(IGroupProperty groupProperty, PropertyGroupPreset preset) : base(groupProperty, preset) { }

        public override void Validate(VRenderer renderer, VDevice device, ref BGroup groups)
        {
            if ((groups & BGroup.A) != 0)
            {
                // The stored integer is cast straight to the enum, and its ToString becomes the
                // display name, so Normal shows as "Normal".
                preset = (VRSAlphaBlending.Preset)Preset.Value;
                displayName = preset.ToString();

                // Adding BGroup.pg carries this change into base.Validate along with the other
                // marked groups.
                groups |= BGroup.pg;
            }

            base.Validate(renderer, device, ref groups);
        }

        protected override void SetupInternal(VRenderer renderer, VDevice device, VRenderContext context, AbsNodeBase absNode)
        { device.VRS.AlphaBlending.Setup(preset); }

        protected override void RestoreInternal(VRenderer renderer, VDevice device, VRenderContext context, AbsNodeBase absNode)
        { device.VRS.AlphaBlending.Restore(); }
    }

    [MetaData]
    public class PgAlphaBlendingAdvanced : PgAlphaBlendingBase
    {
        /// <summary>
        /// The properties are grouped as Color (1), Alpha (2) and Blend (3); each blend default
        /// matches the Normal entry of STD_BLEND_MODES.
        /// </summary>
        [OrdinaryProperty(Default = BlendArgument.ColorSource, PropertyType = typeof(BlendArgument), Group = 1, Sort = 1, Category = "Color")]
        internal VInt32 ColorSource;

        [OrdinaryProperty(Default = BlendArgument.ColorInvSource, PropertyType = typeof(BlendArgument), Group = 1, Sort = 2, Category = "Color")]
        internal VInt32 ColorDestination;

        [OrdinaryProperty(Default = BlendOperation.Add, PropertyType = typeof(BlendOperation), Group = 1, Sort = 3, Category = "Color")]
        internal VInt32 ColorOperation;

        [OrdinaryProperty(Default = BlendArgument.ColorSource, PropertyType = typeof(BlendArgument), Group = 2, Sort = 1, Category = "Alpha")]
        internal VInt32 AlphaSource;

        [OrdinaryProperty(Default = BlendArgument.ColorInvSource, PropertyType = typeof(BlendArgument), Group = 2, Sort = 2, Category = "Alpha")]
        internal VInt32 AlphaDestination;

        [OrdinaryProperty(Default = BlendOperation.Add, PropertyType = typeof(BlendOperation), Group = 2, Sort = 3, Category = "Alpha")]
        internal VInt32 AlphaOperation;

        [OrdinaryProperty(Default = "White", Group = 3, Sort = 1, Category = "Blend"), WithAlpha(withAlpha: true)]
        internal VColor BlendFactor;

        /// <summary>
        /// Cached color and alpha source, destination and operation, set in Validate and passed to
        /// Setup.
        /// </summary>
        BlendArgument cS;
        BlendArgument cD;
        BlendOperation cO;

        BlendArgument aS;
        BlendArgument aD;
        BlendOperation aO;

        /// <summary>
        /// BlendFactor as a packed ARGB integer, the form the blend state's Setup takes.
        /// </summary>
        int bf;
        string displayName;

        /// <summary>
        /// Named blend modes as (name, color source, color operation, color destination, alpha
        /// source, alpha operation, alpha destination); the operation sits between the two
        /// arguments, unlike the property order. Multiply, for instance, uses DestColor as the
        /// color source factor and Zero as the destination factor. Validate also searches this list
        /// to name the current setup.
        /// </summary>
        static List<(string, BlendArgument, BlendOperation, BlendArgument, BlendArgument, BlendOperation, BlendArgument)> STD_BLEND_MODES = new List<(string, BlendArgument, BlendOperation, BlendArgument, BlendArgument, BlendOperation, BlendArgument)>
        {
            ("Normal",           BlendArgument.ColorSource,    BlendOperation.Add, BlendArgument.ColorInvSource,    BlendArgument.ColorSource, BlendOperation.Add, BlendArgument.ColorInvSource   ),
            ("Multiply",         BlendArgument.DestColor,         BlendOperation.Add, BlendArgument.Zero,    BlendArgument.ColorSource, BlendOperation.Add, BlendArgument.ColorInvSource ),
            ("MultiplyX2",       BlendArgument.DestColor,         BlendOperation.Add, BlendArgument.SourceRepColor,    BlendArgument.ColorSource, BlendOperation.Add, BlendArgument.ColorInvSource ),
            ("LinearDodge",      BlendArgument.ColorSource,    BlendOperation.Add, BlendArgument.ColorSource,    BlendArgument.ColorSource, BlendOperation.Add, BlendArgument.ColorInvSource   ),
            ("Screen",           BlendArgument.ColorInvDest, BlendOperation.Add, BlendArgument.ColorSource,    BlendArgument.ColorSource, BlendOperation.Add, BlendArgument.ColorInvSource   ),
            ("Glow",             BlendArgument.ColorSource,    BlendOperation.Add, BlendArgument.ColorSource,    BlendArgument.Zero,   BlendOperation.Add, BlendArgument.ColorSource   ),
            ("Subtract",         BlendArgument.ColorSource,    BlendOperation.Subtract, BlendArgument.ColorSource,    BlendArgument.ColorSource, BlendOperation.Add, BlendArgument.ColorInvSource   ),
            ("SubtractRev",      BlendArgument.ColorSource,    BlendOperation.ReverseSubtract, BlendArgument.ColorSource,    BlendArgument.ColorSource, BlendOperation.Add, BlendArgument.ColorInvSource   ),
        };

        /// <summary>
        /// Builds one preset per STD_BLEND_MODES entry, named by its first item, whose action
        /// writes the six blend properties and leaves BlendFactor as it is. STD_BLEND_MODES must
        /// stay declared above this field, because static initializers run in textual order and
        /// Select would otherwise see null. ToArray runs the projection once, so later enumerations
        /// reuse the same preset objects.
        /// </summary>
        public static IEnumerable<PropertyGroupPreset> PRESETS =
            STD_BLEND_MODES.Select(
                bm => new PropertyGroupPreset<PgAlphaBlendingAdvanced>(
                    bm.Item1,
                    pg =>
                    {
                        pg.ColorSource.SetValue((int)bm.Item2);
                        pg.ColorOperation.SetValue((int)bm.Item3);
                        pg.ColorDestination.SetValue((int)bm.Item4);

                        pg.AlphaSource.SetValue((int)bm.Item5);
                        pg.AlphaOperation.SetValue((int)bm.Item6);
                        pg.AlphaDestination.SetValue((int)bm.Item7);
                    }
                )
            ).ToArray();

        public override string StaticName { get { return DN; } }
        /// <summary>
        /// displayName is assigned only in design mode, so outside it this returns an empty string.
        /// </summary>
        public override string DisplayName { get { return displayName ?? ""; } }
        public override bool Grouped { get { return true; } }

        public PgAlphaBlendingAdvanced(IGroupProperty groupProperty, PropertyGroupPreset preset) : base(groupProperty, preset) { }

        public override void Validate(VRenderer renderer, VDevice device, ref BGroup groups)
        {
            if ((groups & BGroup.A) != 0)
            {
                cS = (BlendArgument)ColorSource.Value;
                cD = (BlendArgument)ColorDestination.Value;
                cO = (BlendOperation)ColorOperation.Value;

                // The alpha arguments pass through Basics.AlphaBlending.AlphaFix before caching,
                // so both Setup and the preset match below use the adjusted values rather than the
                // raw properties.
                aS = Basics.AlphaBlending.AlphaFix((BlendArgument)AlphaSource.Value);
                aD = Basics.AlphaBlending.AlphaFix((BlendArgument)AlphaDestination.Value);
                aO = (BlendOperation)AlphaOperation.Value;

                bf = BlendFactor.Value.ToArgb();

                // Names the setup only in design mode. The first entry whose six arguments and
                // operations all equal the cached ones supplies the name; otherwise the name stays
                // Custom. The blend factor plays no part in the match.
                if (Component.DesignMode)
                {
                    displayName = "Custom";

                    foreach (var d in STD_BLEND_MODES)
                        if (d.Item2 == cS && d.Item3 == cO && d.Item4 == cD
                        && d.Item5 == aS && d.Item6 == aO && d.Item7 == aD)
                        {
                            displayName = d.Item1;
                            break;
                        }
                }

                groups |= BGroup.pg;
            }

            base.Validate(renderer, device, ref groups);
        }

        /// <summary>
        /// Passes YesNo.Yes for both leading switches, together with the six cached factors and
        /// operations and the ARGB blend factor.
        /// </summary>
        protected override void SetupInternal(VRenderer renderer, VDevice device, VRenderContext context, AbsNodeBase absNode)
        { device.VRS.AlphaBlending.Setup(YesNo.Yes, YesNo.Yes, cS, cD, cO, aS, aD, aO, bf); }

        protected override void RestoreInternal(VRenderer renderer, VDevice device, VRenderContext context, AbsNodeBase absNode)
        { device.VRS.AlphaBlending.Restore(); }
    }
    #endregion

    #region Alpha Testing

    [MetaData]
    public abstract class PgAlphaTestingBase : PgRenderOptionElement
    {
        /// <summary>
        /// Gives the on, off and advanced elements the same alpha-testing icon.
        /// </summary>
        public override Type IconClass { get { return typeof(MaterialV6.AliasAlphaTesting); } }
        public PgAlphaTestingBase(IGroupProperty groupProperty, PropertyGroupPreset preset) : base(groupProperty, preset) { }
    }

    [MetaData]
    public class PgAlphaTestingOn : PgAlphaTestingBase
    {
        public override string StaticName { get { return DN; } }
        public override string DisplayName { get { return ""; } }
        public PgAlphaTestingOn(IGroupProperty groupProperty, PropertyGroupPreset preset) : base(groupProperty, preset) { }
        /// <summary>
        /// Enables alpha testing with Greater against reference 0, so a pixel passes only when its
        /// alpha is above zero.
        /// </summary>
        protected override void SetupInternal(VRenderer renderer, VDevice device, VRenderContext context, AbsNodeBase absNode) { device.VRS.AlphaFunction.Setup(YesNo.Yes, CompareFunc.Greater, false, 0); }
        protected override void RestoreInternal(VRenderer renderer, VDevice device, VRenderContext context, AbsNodeBase absNode) { device.VRS.AlphaFunction.Restore(); }
    }

    [MetaData]
    public class PgAlphaTestingOff : PgAlphaTestingBase
    {
        public override string StaticName { get { return DN; } }
        public override string DisplayName { get { return ""; } }
        public PgAlphaTestingOff(IGroupProperty groupProperty, PropertyGroupPreset preset) : base(groupProperty, preset) { }
        /// <summary>
        /// Disables alpha testing; the comparison and reference arguments repeat those of
        /// PgAlphaTestingOn.
        /// </summary>
        protected override void SetupInternal(VRenderer renderer, VDevice device, VRenderContext context, AbsNodeBase absNode) { device.VRS.AlphaFunction.Setup(YesNo.No, CompareFunc.Greater, false, 0); }
        protected override void RestoreInternal(VRenderer renderer, VDevice device, VRenderContext context, AbsNodeBase absNode) { device.VRS.AlphaFunction.Restore(); }
    }

    [MetaData]
    public class PgAlphaTestingAdvanced : PgAlphaTestingBase
    {
        /// <summary>
        /// Stored as a CompareFunc32 value and narrowed to CompareFunc in Validate.
        /// </summary>
        [OrdinaryProperty(Default = CompareFunc32.Greater, PropertyType = typeof(CompareFunc32), Sort = 10)]
        internal VInt32 Function;

        /// <summary>
        /// Edited as a percentage from 0 to 100 and turned into a 0–1 fraction in Validate.
        /// </summary>
        [OrdinaryProperty(Default = 0.0f, Sort = 11, Min = 0, Max = 100, Step = 0.1f, Percentage = true)]
        internal VSingle RefAlpha;

        /// <summary>
        /// The cached comparison and reference fraction used by Setup, plus the editor name built
        /// in design mode.
        /// </summary>
        CompareFunc state_func;
        float state_refAlpha;
        string displayName;

        public override string StaticName { get { return DN; } }
        public override string DisplayName { get { return displayName ?? ""; } }

        public PgAlphaTestingAdvanced(IGroupProperty groupProperty, PropertyGroupPreset preset) : base(groupProperty, preset) { }

        public override void Validate(VRenderer renderer, VDevice device, ref BGroup groups)
        {
            if ((groups & BGroup.A) != 0)
            {
                // The value passes through a byte cast, so only its low eight bits select the
                // CompareFunc member.
                state_func = (CompareFunc)(byte)Function.Value;
                // Converts the percent to a fraction clamped to 0..1: 50 gives 0.5, and 150 gives
                // 1.
                state_refAlpha = Engine.Misc.Clamp(RefAlpha.Value / 100, 0, 1);

                // A null Component counts as not being in design mode, which leaves displayName
                // unchanged.
                if (Component?.DesignMode ?? false)
                {
                    // Never, Always and Other show by name. Other comparisons show an operator and
                    // the reference as a percent with one decimal, so Greater at 0.5 gives >50.0%.
                    // Unlisted values show the enum text followed by the percent.
                    switch (state_func)
                    {
                    case CompareFunc.Never:
                    case CompareFunc.Always:
                    case CompareFunc.Other:
                        displayName = state_func.ToString();
                        break;
                    case CompareFunc.Equal:
                        displayName = string.Format("={0:0.0}%", state_refAlpha * 100);
                        break;
                    case CompareFunc.NotEqual:
                        displayName = string.Format("<>{0:0.0}%", state_refAlpha * 100);
                        break;
                    case CompareFunc.Greater:
                        displayName = string.Format(">{0:0.0}%", state_refAlpha * 100);
                        break;
                    case CompareFunc.Greater_Equals:
                        displayName = string.Format(">={0:0.0}%", state_refAlpha * 100);
                        break;
                    case CompareFunc.Less:
                        displayName = string.Format("<{0:0.0}%", state_refAlpha * 100);
                        break;
                    case CompareFunc.Less_Equals:
                        displayName = string.Format("<={0:0.0}%", state_refAlpha * 100);
                        break;
                    default:
                        displayName = string.Format("{0} {1:0.0}%", state_func, state_refAlpha * 100);
                        break;
                    }
                }

                groups |= BGroup.pg;
            }

            base.Validate(renderer, device, ref groups);
        }

        /// <summary>
        /// The fraction is scaled to 0–255 by truncation: 0.5 gives 127.5, which is passed as 127.
        /// </summary>
        protected override void SetupInternal(VRenderer renderer, VDevice device, VRenderContext context, AbsNodeBase absNode)
        { device.VRS.AlphaFunction.Setup(YesNo.Yes, state_func, false, (int)(state_refAlpha * 255)); }

        protected override void RestoreInternal(VRenderer renderer, VDevice device, VRenderContext context, AbsNodeBase absNode)
        { device.VRS.AlphaFunction.Restore(); }
    }
    #endregion

    #region ZBuffer

    /// <summary>
    /// Holds the Test and Write switches, both true by default, for derived z-buffer elements; it
    /// sets no device state itself.
    /// </summary>
    [MetaData]
    public abstract class PgZBufferBase : PgRenderOptionElement
    {
        [OrdinaryProperty(Default = true, Sort = 1)]
        internal VBoolean Test;

        [OrdinaryProperty(Default = true, Sort = 2)]
        internal VBoolean Write;

        public override Type IconClass { get { return typeof(MaterialV6.AliasZFunction); } }

        public PgZBufferBase(IGroupProperty groupProperty, PropertyGroupPreset preset) : base(groupProperty, preset) { }
    }


    #endregion
}
