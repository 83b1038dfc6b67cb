/*
 * CreateIPP first checks IsEnabled and then WantCreateIPP. Only if both pass does it run the
 * caller's prepare callback and hand off to the subclass's CreateIPPInternal. Subclasses declare
 * EffectFlags and may override WantCreateIPP with state they compute themselves. The icon comes
 * from the class icon provider, keyed by the runtime type. Serialization appends a version marker
 * of 1 after the base data.
 */
using System;
using System.Drawing;
using Zalrafen.Basics;
using Zalrafen.Kernel.CModel;
using Zalrafen.Kernel.Engine;
using Zalrafen.Kernel.IO;
using Zalrafen.Kernel.Layers;

namespace Zalrafen.Kernel.Layers
{
	// IPP effects are creating the IPP commands used to process the rendered results

	[MetaData]
    public abstract class PgIppEffect : DeferrablePropertyGroup, IDynamicEdit, IDynamicIcon
    {
        /// <summary>
        /// The bit values are powers of two, so a subclass can combine several with |; None is 0,
        /// and PgIppGray and PgIppInvert both return it.
        /// </summary>
        [Flags]
        public enum EffectFlag
        {
            None = 0,
            NeedMargin = 1 << 0,
            BreaksWithMargin = 1 << 1,
            LimitedCluster = 1 << 2,
            NoCluster = 1 << 3,
        }
		public abstract EffectFlag EffectFlags { get; }

		public override Boolean Grouped { get { return true; } }

        public PgIppEffect(IGroupProperty groupProperty, PropertyGroupPreset preset)
            : base(groupProperty, preset)
        {
        }

		protected override void CreateMembers()
		{
			base.CreateMembers();
		}

		protected override void Serialize(ISerializer serializer, System.Runtime.Serialization.StreamingContext context)
		{
		    base.Serialize(serializer, context);
            serializer.WriteVersion(1);
		}

		protected override void Deserialize(IDeserializer deserializer, System.Runtime.Serialization.StreamingContext context)
		{
			base.Deserialize(deserializer, context);
            deserializer.ReadVersion(1);
		}

		public void CreateIPP(IppBuilder ippBuilder, LayoutEngine layout, Action prepare)
		{
			if (!IsEnabled)
				return;

			if(!WantCreateIPP)
				return;

			// The callback runs only after both checks pass, so disabled or no-op effects never
			// trigger it; it is also passed on to CreateIPPInternal.
			prepare();
		    this.CreateIPPInternal(ippBuilder, layout, prepare);
		}

		/// <summary>
		/// PgIppInvert overrides this so that a zero amount skips the effect entirely.
		/// </summary>
		protected virtual Boolean WantCreateIPP { get { return true; } }

        protected abstract void CreateIPPInternal(IppBuilder ippBuilder, LayoutEngine layout, System.Action prepare);

		public virtual IMember DefaultEditMember { get { return null; } }

		public virtual Image GetImage(IClassIconProvider classIconProvider, Gfx.VRenderer renderer)
		{
			return classIconProvider.GetClassIcon(GetType());
		}

        /// <summary>
        /// The as cast yields null when Component is not a BaseLayer.
        /// </summary>
        protected BaseLayer Layer { get { return Component as BaseLayer; } }
    }
}
