/*
 * A render-option component holding two boolean inputs, Fill and Key, both in group A and
 * defaulting to true. The values are stored, bound and serialized, but none of its methods uses
 * them to change device state. ValidateComponent2 passes the groups through without caching
 * anything, SetupAbs only returns true, and RestoreAbs is empty. The component reports "Key" then
 * "State" as its category order.
 */
using Zalrafen.Kernel;
using Zalrafen.Kernel.CModel;
using Zalrafen.Kernel.IO;

using Zalrafen.Kernel.Gfx;
using Zalrafen.Kernel.Sys;

using Zalrafen.Kernel.Engine;
using System.ComponentModel;
using System.Resources;
using System.Runtime.Serialization;

namespace Zalrafen.Basics
{
    [MetaData]
    public class KeyMode : RenderOptionsBase, IManagedCategories
    {
        #region Properties (PG.General)

        /// <summary>
        /// Both flags are created in group A with true as their initial value, matching their
        /// DefaultValue attributes.
        /// </summary>
        protected VBoolean _Fill;
        protected VBoolean _Key;

        #endregion

        protected override BGroup InputGroups
        {
            get
            {
                return BGroup.A;
            }
        }

        public KeyMode(VSite site, string name)
            : base(site, name)
        {
            _Fill = new VBoolean(BGroup.A, this, true);
            _Key = new VBoolean(BGroup.A, this, true);

            _Key.Favored = true;
            _Fill.Favored = true;
        }

        #region Properties (Input)

        [VBindable]
        [VCategory("Key")]
        [DefaultValue(true)]

        [Sort(1)]
        public bool Fill
        {
            get { return _Fill.Value; }
            set { _Fill.SetValue(value); }
        }

        [VBindable]
        [VCategory("Key")]
        [DefaultValue(true)]

        [Sort(2)]
        public bool Key
        {
            get { return _Key.Value; }
            set { _Key.SetValue(value); }
        }



        #endregion

        /// <summary>
        /// Writes the base data, version 1, Fill, then Key; Deserialize reads in exactly this
        /// order.
        /// </summary>
        protected override void Serialize(ISerializer serializer, StreamingContext context)
        {
            base.Serialize(serializer, context);

            serializer.WriteVersion(1);
            serializer.Write(_Fill);
            serializer.Write(_Key);
        }

        protected override void Deserialize(IDeserializer deserializer, StreamingContext context)
        {
            base.Deserialize(deserializer, context);

            deserializer.ReadVersion(1);
            // The deserialized objects replace the ones made in the constructor, so properties set
            // there are lost.
            _Fill = (VBoolean)deserializer.ReadObject();
            _Key = (VBoolean)deserializer.ReadObject();

            // Favored is set again because the objects read just above replaced the constructor's
            // Favored ones.
            _Fill.Favored = true;
            _Key.Favored = true;
        }

        /// <summary>
        /// Nothing is cached from group A, so the groups are returned unchanged.
        /// </summary>
        protected override BGroup ValidateComponent2(VRenderer renderer, VDevice device, BGroup groups)
        {
            return groups;
        }

        /// <summary>
        /// Reports success without touching the device.
        /// </summary>
        public override bool SetupAbs(Zalrafen.Kernel.Sys.AbsNodeBase absNode, Zalrafen.Kernel.Gfx.VRenderer renderer, Zalrafen.Kernel.Gfx.VDevice device, Zalrafen.Kernel.Gfx.VRenderContext context)
        {
            // Special Case
            return true;
        }

        /// <summary>
        /// Nothing to undo, because SetupAbs changes no device state.
        /// </summary>
        public override void RestoreAbs(Zalrafen.Kernel.Sys.AbsNodeBase absNode, Zalrafen.Kernel.Gfx.VRenderer renderer, Zalrafen.Kernel.Gfx.VDevice device, Zalrafen.Kernel.Gfx.VRenderContext context)
        {
            // Special Case
        }

        /// <summary>
        /// Category order returned by GetSortedCats; the static array is shared across instances.
        /// </summary>
        [Localizable(false)]
        static string[] SORTED = new string[] { "Key", "State" };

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
