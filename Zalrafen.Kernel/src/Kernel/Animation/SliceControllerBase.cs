/*
 * Drives a timeline through one named slice of its controlled animation. The persisted and
 * bindable choice is SliceName. Validating group A looks that name up in the animation's Slices
 * and assigns the result to Slice, and a warning is logged if the lookup throws. Slice's setter
 * subscribes to the slice's events: a rename updates SliceName, a change invalidates group A, and
 * disposal clears the slice. When the animation changes, a slice that does not belong to it is
 * dropped, and an unknown name falls back to the first slice's name.
 */
using System;
using Zalrafen.Kernel.CModel;
using Zalrafen.Kernel.Gfx;
using System.ComponentModel;
using System.Runtime.Serialization;
using Zalrafen.Kernel.IO;

namespace Zalrafen.Kernel.Animation
{
    [MetaData]
    public class SliceControllerBase : AnimController
    {
        protected override BGroup InputGroups
        {
            get
            {
                return BGroup.A;
            }
        }

        protected override AnimationControllerType GetControllerType()
        {
            return AnimationControllerType.TimeLine;
        }

        /// <summary>
        /// slice is the resolved object; _SliceName is the name it was resolved from, and the name
        /// is what drives validation.
        /// </summary>
        protected ISlice slice = null;
        protected VObject _Slice;

        protected VString _SliceName;

        public SliceControllerBase(VSite site, string name)
            :
            base(site, name)
        {
            _Slice = new VObject(BGroup.A, this, typeof(Slice), null);
            _SliceName = new VString(BGroup.A, this, "");

            // Invalidates group A so the first validation resolves the slice from the name.
            OnSliceChanged();

        }

        /// <summary>
        /// Version 2. Without a SelectionContext the slice is always written. With one, it is
        /// written only if it exists and its animation is selected; otherwise a null takes its
        /// place. The name is always written, so the slice can be resolved again later.
        /// </summary>
        protected override void Serialize(ISerializer serializer, StreamingContext context)
        {
            base.Serialize(serializer, context);
            serializer.WriteVersion(2);

            SelectionContext ctx = context.Context as SelectionContext;
            if (ctx == null || (slice != null && ctx.Selection.IsSelected(slice.Animation as VComponent) != SelectionMode.None))
                serializer.Write(slice);
            else
                serializer.WriteNull();

            serializer.Write(_SliceName);
        }

        /// <summary>
        /// The Slice setter is not used here, so the three slice events are subscribed directly for
        /// a slice that was read. Each of them is undone by the setter the next time the slice
        /// changes.
        /// </summary>
        protected override void Deserialize(IDeserializer deserializer, StreamingContext context)
        {
            base.Deserialize(deserializer, context);
            deserializer.ReadVersion(2);
            slice = (ISlice)deserializer.ReadObject();

            // to make sure the editor selects the right one
            _Slice = new VObject(BGroup.A, this, typeof(object), null);

            if (slice != null)
            {
                slice.Disposed += slice_Disposed;
                slice.SliceChanged += slice_SliceChanged;
                slice.NameChanged += slice_NameChanged;
            }

            _SliceName = (VString)deserializer.ReadObject();
        }

        /// <summary>
        /// The base restores the animation hooks first. The name is then refreshed from the loaded
        /// slice, and OnAnimationChanged checks both against the animation.
        /// </summary>
        protected override void OnDeserialization(object sender)
        {
            base.OnDeserialization(sender);
            if (slice != null)
                _SliceName.SetValue(slice.Name);

            OnAnimationChanged();
        }

        [VBindable(VBindableSupport.None)]
        [VCategory("Animation")]
        [DefaultValue(null)]
        [Browsable(false)]
        public ISlice Slice
        {
            get
            {
                return slice;
            }
            set
            {
                if (value != slice)
                {
                    if (slice != null)
                    {
                        slice.Disposed -= slice_Disposed;
                        slice.SliceChanged -= slice_SliceChanged;
                        slice.NameChanged -= slice_NameChanged;
                    }

                    slice = value;

                    if (slice != null)
                    {
                        slice.Disposed += slice_Disposed;
                        slice.SliceChanged += slice_SliceChanged;
                        slice.NameChanged += slice_NameChanged;
                    }
                    // Only a new slice invalidates group A, so validation assigning the same
                    // slice again leaves the controller valid.
                    OnSliceChanged();
                }
            }
        }

        /// <summary>
        /// Keeps the stored name in step when the bound slice is renamed.
        /// </summary>
        void slice_NameChanged(object sender, EventArgs e)
        {
            if (slice != null)
                SliceName = slice.Name;
        }

        [VBindable]
        [VCategory("Animation")]
        [DefaultValue("")]
        [Editor("Zalrafen.Designer.Wizards.SliceSelectionTypeEditor, Zalrafen.Designer", typeof(System.Drawing.Design.UITypeEditor))]
        public string SliceName
        {
            get
            {
                return _SliceName.Value;
            }
            set
            {
                _SliceName.SetValue(value);
            }
        }

        protected virtual void OnSliceChanged()
        {
            Invalidate(BGroup.A);
        }

        /// <summary>
        /// Drops a slice that is missing or does not belong to the current animation. If the
        /// animation has no slice with the stored name, the first slice's name is taken. For
        /// example, with slices "Intro" and "Loop" and a stored name of "Outro", the name becomes
        /// "Intro". Any exception thrown by the lookup or the indexing is swallowed and the name is
        /// left as it was.
        /// </summary>
        protected override void OnAnimationChanged()
        {
            if (animation == null || !animation.Slices.Contains(slice))
                Slice = null;

            if (animation != null)
                try
                {
                    if (animation.Slices.IndexOf(SliceName) < 0)
                        SliceName = animation.Slices[0].Name;
                }
                catch
                { }
            ValidateSlice();
            Invalidate(BGroup.A);
        }

        void slice_SliceChanged(object sender, ISlice slice)
        {
            OnSliceChanged();
        }

        /// <summary>
        /// Clearing the slice unhooks it. OnAnimationChanged may then choose a fallback name from
        /// the animation.
        /// </summary>
        void slice_Disposed(object sender, EventArgs e)
        {
            Slice = null;
            OnAnimationChanged();
        }

        /// <summary>
        /// For group A, resolves the name into a slice. An empty name or a missing animation leaves
        /// the slice null, as does a lookup that throws, which also logs a warning. Group a is
        /// added before the base runs, so the base class's validation of the controller follows
        /// whenever the slice is re-resolved.
        /// </summary>
        protected override BGroup ValidateComponent2(VRenderer renderer, VDevice device, BGroup groups)
        {
            if ((groups & BGroup.A) != 0)
            {
                // set the slice
                string slice = _SliceName.Value;
                ISlice n = null;
                if (slice != null && slice != "" && animation != null)
                    try
                    {
                        n = animation.Slices[slice];
                    }
                    catch
                    {
                        VLog.Warning(this, string.Format(SR.E22401, slice), VPopup.Never);
                    }
                Slice = n;
                ValidateSlice();
                groups |= BGroup.a;
            }

            return base.ValidateComponent2(renderer, device, groups);
        }

        public virtual void ValidateSlice()
        {
        }
    }
}
