/*
 * Stores a layer layout's screen relation and alignment as one packed integer of enum flags and
 * writes it to a versioned stream. It also passes changes in the owner's binding sources to a
 * virtual hook. The constructor subscribes to the sources' Modified event, OnDeserialization adds
 * a BindingRemoved subscription, and Dispose removes both. LayerExtensions read and rewrite the
 * horizontal and vertical alignment bits of a Relations value and leave the other bits unchanged.
 */
namespace Zalrafen.Kernel.Layers
{
    using System.ComponentModel;
    using System.Runtime.Serialization;
    using Zalrafen.Kernel.CModel;
    using Zalrafen.Kernel.Gfx;
    using Zalrafen.Kernel.IO;

    using VAlignX = Zalrafen.Kernel.Gfx.VAlignmentX;
    using VAlignY = Zalrafen.Kernel.Gfx.VAlignmentY;

    [MetaDataAttribute()]
    public abstract class LayerLayoutOnScreen : LayerLayout
    {
        /// <summary>
        /// Three bit fields share one value: the relation under 0xE, vertical alignment under 0x30
        /// and horizontal alignment under 0xC0. Within a group the options are exclusive, and Right
        /// and Bottom are equal to their whole masks.
        /// </summary>
        [GroupName((int)Relations.RelationMask, "Relation")]
        [GroupName((int)Relations.AlignmentVMask, "Alignment Vertical")]
        [GroupName((int)Relations.AlignmentHMask, "Alignment Horizontal")]
        [System.FlagsAttribute()]
        public enum Relations
        {
            [Browsable(false)]
            RelationMask = 0xE,

            [GroupFlags((int)RelationMask, true, DisplayName = "Layer")]
            RelationLayer = 0x4,
            [GroupFlags((int)RelationMask, true, DisplayName = "Project")]
            RelationProject = 0x6,
            [GroupFlags((int)RelationMask, true, DisplayName = "Device")]
            RelationDevice = 0x8,

            [Browsable(false)]
            AlignmentHMask = 0xC0,

            [GroupFlags((int)AlignmentHMask, true, DisplayName = "Left")]
            AlignmentHLeft = 0x40,
            [GroupFlags((int)AlignmentHMask, true, DisplayName = "Center")]
            AlignmentHCenter = 0x80,
            [GroupFlags((int)AlignmentHMask, true, DisplayName = "Right")]
            AlignmentHRight = 0xC0,

            [Browsable(false)]
            AlignmentVMask = 0x30,

            [GroupFlags((int)AlignmentVMask, true, DisplayName = "Top")]
            AlignmentVTop = 0x10,
            [GroupFlags((int)AlignmentVMask, true, DisplayName = "Center")]
            AlignmentVCenter = 0x20,
            [GroupFlags((int)AlignmentVMask, true, DisplayName = "Bottom")]
            AlignmentVBottom = 0x30,

        }

        /// <summary>
        /// Backing storage for Relation, which holds the enum as its int value and casts it in the
        /// property.
        /// </summary>
        protected VInt32 _Relation;

        /// <summary>
        /// The default works out to 0x4 | 0x80 | 0x20 = 0xA4, the same literal that CreateMembers
        /// passes when it builds _Relation.
        /// </summary>
        [DefaultValue(Relations.RelationLayer | Relations.AlignmentHCenter | Relations.AlignmentVCenter), VCategory("Layout") , Sort(5, 0)]
        public Relations Relation { get { return (Relations)_Relation.Value; } set { _Relation.SetValue((int)value); } }

        public LayerLayoutOnScreen(IGroupProperty groupProperty, PropertyGroupPreset preset) : base(groupProperty, preset)
        {
            // Dispose removes this handler by building a new delegate the same way, which works
            // because delegate removal compares target and method.
            this.GroupProperty.Owner.Sources.Modified += new System.EventHandler(Sources_Modified);
        }

        protected override void CreateMembers()
        {
            base.CreateMembers();
            // The version 2 path of Deserialize builds the member with these same arguments and
            // Favored flag, so both paths give an equal starting member.
            _Relation = new VInt32(BGroup.A, Component, 0xA4) { Favored = true };
        }

        private void Sources_Modified(VBindingCollection bindings, VBinding binding)
        {
            if (Component.IsDisposed)
                return;

            var pb = binding as VPropertyBinding;
            // Only property bindings whose target property belongs to this group reach the hook,
            // so binding removals elsewhere in the owner are ignored.
            if (pb != null && pb.TargetP.PropertyDescriptor.PropertyGroup == this)
            {
                this.OnSourceModified();
            }
        }

        protected override void Dispose(bool disposing)
        {
            // Unsubscribes the BindingRemoved handler attached in OnDeserialization and the Modified
            // handler attached in the constructor, so neither calls into this disposed group.
            if (disposing)
            {
                this.GroupProperty.Owner.Sources.BindingRemoved -= new VBindingEventHandler(Sources_Modified);
                this.GroupProperty.Owner.Sources.Modified -= new System.EventHandler(Sources_Modified);
            }
            base.Dispose(disposing);
        }

        void Sources_Modified(object sender, System.EventArgs e)
        {
            this.OnSourceModified();
        }

        /// <summary>
        /// Empty hook for derived classes, called on every Modified event and on each matching
        /// BindingRemoved event.
        /// </summary>
        protected virtual void OnSourceModified()
        {

        }

        protected override void Serialize(ISerializer serializer, StreamingContext context)
        {
            base.Serialize(serializer, context);
            // Version 3 is the only format written, while Deserialize still accepts 1 and 2.
            serializer.WriteVersion(3);
            serializer.Write(_Relation);
        }

        protected override void Deserialize(IDeserializer deserializer, StreamingContext context)
        {
            base.Deserialize(deserializer, context);
            var v = deserializer.ReadVersion(3);

            // Version 1 streams hold ten objects in place of the relation. They are read to
            // advance the stream and disposed after the other deserialization callbacks have run,
            // and _Relation keeps the value it already had.
            if (v == 1)
            {
                var xx = new System.IDisposable[10];
                for (int i = 0; i < xx.Length; i++)
                    xx[i] = deserializer.ReadObject() as System.IDisposable;

                deserializer.AddDeserializationCallback(DeserializationCallbackRank.Last, x =>
                {
                    foreach(var d in xx) d.Dispose();
                }, null);
                return;
            }

            // Versions below 3 other than 1 carry no relation, so a new value is built as in
            // CreateMembers. From version 3 the stored VInt32 is read back.
            this._Relation = (v < 3) ? new VInt32(BGroup.A, Component, 0xA4) { Favored = true } : (VInt32)deserializer.ReadObject();
        }

        protected override void OnDeserialization(object sender)
        {
            base.OnDeserialization(sender);

            // This handler is attached only after deserialization, so a group that is never
            // deserialized lacks it, and Dispose removes it in either case.
            this.GroupProperty.Owner.Sources.BindingRemoved += new VBindingEventHandler(Sources_Modified);
        }

    }

    internal static class LayerExtensions
    {
        public static VAlignX GetAlignmentX(this LayerLayoutOnScreen.Relations relations)
        {
            // Example: 0xD4 (layer, right, top) masked with 0xC0 gives 0xC0. An empty horizontal
            // field (0) falls to Center.
            switch (relations & LayerLayoutOnScreen.Relations.AlignmentHMask)
            {
                case LayerLayoutOnScreen.Relations.AlignmentHLeft:
                    return VAlignX.Left;
                // AlignmentHMask equals AlignmentHRight, so this case matches right alignment.
                case LayerLayoutOnScreen.Relations.AlignmentHMask:
                    return VAlignX.Right;
                default:
                    return VAlignX.Center;
            }
        }

        public static VAlignY GetAlignmentY(this LayerLayoutOnScreen.Relations relations)
        {
            // Same scheme on bits 0x30: 0xD4 & 0x30 = 0x10 gives Top, 0x30 gives Bottom, and 0x20
            // or 0 gives Center.
            switch (relations & LayerLayoutOnScreen.Relations.AlignmentVMask)
            {
                case LayerLayoutOnScreen.Relations.AlignmentVTop:
                    return VAlignY.Top;
                case LayerLayoutOnScreen.Relations.AlignmentVMask:
                    return VAlignY.Bottom;
                default:
                    return VAlignY.Center;
            }
        }

        public static LayerLayoutOnScreen.Relations SetAlignmentX(this LayerLayoutOnScreen.Relations relations, VAlignX newValue)
        {
            // Only the horizontal bits are cleared, so the relation and vertical alignment stay.
            // For example, 0xD4 set to Left becomes 0x14 and then 0x54.
            relations &= ~LayerLayoutOnScreen.Relations.AlignmentHMask;

            switch (newValue)
            {
                case VAlignX.Left:
                    relations |= LayerLayoutOnScreen.Relations.AlignmentHLeft;
                    break;
                case VAlignX.Right:
                    relations |= LayerLayoutOnScreen.Relations.AlignmentHMask;
                    break;
                default:
                    // Any value other than Left or Right, Center included, stores center
                    // alignment.
                    relations |= LayerLayoutOnScreen.Relations.AlignmentHCenter;
                    break;
            }

            return relations;
        }

        public static LayerLayoutOnScreen.Relations SetAlignmentY(this LayerLayoutOnScreen.Relations relations, VAlignY newValue)
        {
            // Works like SetAlignmentX on the 0x30 field: 0xD4 set to Bottom becomes 0xC4 and then
            // 0xF4.
            relations &= ~LayerLayoutOnScreen.Relations.AlignmentVMask;

            switch (newValue)
            {
                case VAlignY.Top:
                    relations |= LayerLayoutOnScreen.Relations.AlignmentVTop;
                    break;
                case VAlignY.Bottom:
                    relations |= LayerLayoutOnScreen.Relations.AlignmentVMask;
                    break;
                default:
                    relations |= LayerLayoutOnScreen.Relations.AlignmentVCenter;
                    break;
            }

            return relations;
        }
    }

}
