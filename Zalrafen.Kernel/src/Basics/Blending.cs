/*
 * A render-option component that stores one integer alpha blending preset and applies it to the
 * device around rendering. ValidateComponent2 clamps the raw value when group A is validated and
 * caches it in SelectedPreset. SetupAbs reads only that cached value, so validation has to run
 * before setup for a change to take effect. RestoreAbs undoes the device change. Through
 * ILegacyComponentResolvable the component can also replace itself with a MaterialV6 that takes
 * over its Inactive, Blocked and Preset bindings.
 */
using System;


using Zalrafen.Kernel;
using Zalrafen.Kernel.CModel;
using Zalrafen.Kernel.IO;

using Zalrafen.Kernel.Gfx;
using Zalrafen.Kernel.Sys;

using Zalrafen.Kernel.Engine;
using Zalrafen.Kernel.Nodes.Material;
using System.ComponentModel;
using System.Resources;
using System.Runtime.Serialization;

namespace Zalrafen.Basics
{
    [MetaData]
    public class Blending : RenderOptionsBase, IManagedCategories, ILegacyComponentResolvable
    {
        #region Properties (PG.General)

        /// <summary>
        /// Raw integer store behind the Preset property, created in group A so that edits are
        /// picked up when group A validates.
        /// </summary>
        protected VInt32 _Preset;

        /// <summary>
        /// Clamped copy of _Preset written by ValidateComponent2 and read by SetupAbs; it keeps the
        /// value from the most recent validation of group A.
        /// </summary>
        VRSAlphaBlending.Preset SelectedPreset;

        #endregion

        [Localizable(false)]
        string ILegacyComponentResolvable.AutoResolve(bool justTest, out int sort, out int resolvingNodes)
        {
            // Both out values are assigned first so that every return path, the error returns
            // included, leaves them set.
            sort = 10;
            resolvingNodes = 1;

            // A non-null string reports why conversion is refused, and the null at the end reports
            // success.
            if (!ResolveHelper.IsType<Blending>(this))
                return "Invalid Type";

            VBinding[] i, o;
            // Refuses conversion when IsAnyBound reports a binding on any of the three named
            // members; i receives the binding array that is later handed to ReBind.
            if (ResolveHelper.IsAnyBound(this, null, out i, out o,
                "Blocked",
                "Inactive",
                "Preset"
                ))
                return "Properties or methods are bound";

            // When justTest is true, only the checks above run, and null tells the caller
            // conversion would succeed without creating anything.
            if (!justTest)
            {
                {
                    // Create new component
                    MaterialV6 newMat = new MaterialV6(this.Site, this.Name);

                    // Carry Properties and Bindings
                    PgMaterialDefinition def = newMat.MaterialDefinition as PgMaterialDefinition;
                    // The cast on null picks the PropertyGroupPreset overload of SelectPreset.
                    PgAlphaBlendingSimple grp = def.AlphaBlending.SelectPreset<PgAlphaBlendingSimple>((PropertyGroupPreset)null);

                    ResolveHelper.ReBind(
                        (IVComponent)newMat, "Inactive",
                        (IVComponent)this, "Inactive", i);
                    ResolveHelper.ReBind(
                        (IVComponent)newMat, "Blocked",
                        (IVComponent)this, "Blocked", i);

                    // The material exposes the value under a prefixed name, so this component's
                    // "Preset" is rebound to "MaterialAlphaBlendingPreset".
                    string prefix = "MaterialAlphaBlending";
                    ResolveHelper.ReBind(
                        (IVComponent)newMat, prefix + "Preset",
                        (IVComponent)this, "Preset", i);

                    // Exchange components
                    ResolveHelper.ExchangeLinkable(this, newMat);

                    // Dispose this
                    Dispose();
                }
            }
            return null;
        }

        protected override BGroup InputGroups
        {
            get
            {
                return BGroup.A;
            }
        }

        public Blending(VSite site, string name)
            : base(site, name)
        {
            // Initial raw value is 1; the Preset getter casts it to the enum unchanged.
            _Preset = new VInt32(BGroup.A, this, 1);
            _Preset.Favored = true;
        }

        #region Properties (Input)

        [VBindable]
        [VCategory("General")]
        [DefaultValue(VRSAlphaBlending.Preset.Normal)]

        [Sort(1)]
        public VRSAlphaBlending.Preset Preset
        {
            // The getter casts without clamping, so it can report a value that ValidateComponent2
            // would clamp.
            get { return (VRSAlphaBlending.Preset)_Preset.Value; }
            set { _Preset.SetValue((int)value); }
        }

        #endregion

        /// <summary>
        /// Writes the base data, then version 1, then _Preset; Deserialize must read in this same
        /// order.
        /// </summary>
        protected override void Serialize(ISerializer serializer, StreamingContext context)
        {
            base.Serialize(serializer, context);

            serializer.WriteVersion(1);
            serializer.Write(_Preset);
        }

        protected override void Deserialize(IDeserializer deserializer, StreamingContext context)
        {
            base.Deserialize(deserializer, context);

            deserializer.ReadVersion(1);
            _Preset = (VInt32)deserializer.ReadObject();
        }

        protected override BGroup ValidateComponent2(VRenderer renderer, VDevice device, BGroup groups)
        {
            if ((groups & BGroup.A) != 0)
            {
                // Keeps the raw value within 0..8 before the cast, so a stored 12 becomes 8 and -3
                // becomes 0.
                int p = Zalrafen.Kernel.Engine.Misc.Clamp(_Preset.Value, 0, 8);
                SelectedPreset = (VRSAlphaBlending.Preset)p;
            }

            return groups;
        }

        public override bool SetupAbs(Zalrafen.Kernel.Sys.AbsNodeBase absNode, Zalrafen.Kernel.Gfx.VRenderer renderer, Zalrafen.Kernel.Gfx.VDevice device, Zalrafen.Kernel.Gfx.VRenderContext context)
        {
            // Applies the cached preset; RestoreAbs is the matching call that undoes it.
            device.VRS.AlphaBlending.Setup(SelectedPreset);
            return true;
        }

        public override void RestoreAbs(Zalrafen.Kernel.Sys.AbsNodeBase absNode, Zalrafen.Kernel.Gfx.VRenderer renderer, Zalrafen.Kernel.Gfx.VDevice device, Zalrafen.Kernel.Gfx.VRenderContext context)
        {
            device.VRS.AlphaBlending.Restore();
        }



        /// <summary>
        /// Fixed category order handed out by GetSortedCats; the static array is shared by all
        /// instances.
        /// </summary>
        [Localizable(false)]
        static string[] SORTED = new string[] { "General", "State" };

        public bool CanSort { get { return true; } }

        public string[] GetDefaultCollapsed() 
        {
            return null;
        }

        public string[] GetSortedCats()
        {
            return SORTED;
        }
    }
}
