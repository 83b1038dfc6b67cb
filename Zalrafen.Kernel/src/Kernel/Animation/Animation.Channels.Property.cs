/*
 * Provides animation channels that each drive one typed VProperty owned by the animation.
 * PropertyChannel has the subclass create that property, tags it as data or animation usage, and
 * attaches a hidden, read-only VPropertyChannelPD descriptor to it. Bindings on the property are
 * found through the animation's Targets and Sources lists. When the last one is removed the
 * channel can remove itself, and ChangeBinding moves its outgoing bindings onto another channel.
 * SetAndConvertValue coerces incoming values to the property's type before the subclass's SetValue
 * stores them. SimpleChannel handles numeric, bool, Color, string and int-backed enum types,
 * choosing the property class, keyframe class and channel style from that type.
 */
using System;
using System.ComponentModel;
using System.Collections;
using System.Collections.Generic;
using System.Globalization;
using System.Runtime.Serialization;
using System.Drawing;

using Zalrafen.Kernel.IO;
using Zalrafen.Kernel.CModel;



namespace Zalrafen.Kernel.Animation
{
    /// <summary>
    /// Base for channels whose animated value lives in a VProperty created by the subclass; the
    /// property is both the channel's Member and the endpoint of its bindings.
    /// </summary>
    public abstract class PropertyChannel : ChannelBase
    {

        /// <summary>
        /// Declared value type of the channel; set before CreateVProperty runs and restored by
        /// Deserialize.
        /// </summary>
        Type propertyType;
        /// <summary>
        /// Owned by the channel: Dispose disposes it and sets it to null.
        /// </summary>
        VProperty vProperty;

        public abstract PropertyChannel Clone(IVComponent newTarget);

        /// <summary>
        /// Called from this constructor after propertyType is assigned but before any subclass
        /// constructor body has run, so implementations may read PropertyType but not fields the
        /// subclass sets in its own constructor.
        /// </summary>
        protected abstract VProperty CreateVProperty();

        protected PropertyChannel(Animation animation, Type propertyType)
        : base(animation)
        {
            if (propertyType == null)
                throw new ArgumentNullException("propertyType");

            this.propertyType = propertyType;
            this.vProperty = CreateVProperty();
            // Data channels are tagged by the kind of animation (scene data first, then project
            // data, otherwise plain animation data); every other channel is tagged as Animation.
            this.vProperty.AnimationChannel = (this is DataChannel)
                ? (animation.IsSceneData ? MemberUsage.SceneData : (animation.IsProjectData ? MemberUsage.ProjectData : MemberUsage.AnimationData))
                : MemberUsage.Animation;

            // The descriptor reads VProperty and PropertyType from this channel, so it must be
            // created after both are assigned; the instance is not kept in a field here.
            new VPropertyChannelPD(this);
        }

        public Type PropertyType
        {
            get
            {
                return this.propertyType;
            }
        }

        public VProperty VProperty
        {
            get
            {
                return this.vProperty;
            }
        }

        public override IMember Member
        {
            get { return this.vProperty; }
        }

        public override IMember Member2
        {
            get { return null; }
        }

        public override void Connecting(IInterfaceMember interfaceMember, IMember peer)
        {
            // Connection notifications about any other member are ignored, so only changes on this
            // channel's own property reach the base class.
            if (peer != this.vProperty)
                return;
            base.Connecting(interfaceMember, peer);
        }

        public override void Disconnecting(IInterfaceMember interfaceMember, IMember peer)
        {
            if (peer != this.vProperty)
                return;
            base.Disconnecting(interfaceMember, peer);
        }

        public override void OnBindingRemoved(VBinding binding)
        {
            // Channels marked KeepChannel survive losing their bindings.
            if (KeepChannel)
                return;

            // In Player mode, whether the channel is deleted depends on a separate static flag for
            // data channels and for animation channels.
            if (Sys.MachineManager.Local.Mode == Remoting4.MachineMode.Player && IsDataChannel && ChannelBase.DeleteDataChannelOnLostBinding == false)
                return;
            if (Sys.MachineManager.Local.Mode == Remoting4.MachineMode.Player && !IsDataChannel && ChannelBase.DeleteAnimChannelOnLostBinding == false)
                return;

            VPropertyBinding b = binding as VPropertyBinding;
            if (b != null && ((b.SourceP == this.vProperty) || (b.TargetP == this.vProperty)))
            {
                // don't delete if doing a diconnect
                if (connectingState != 0)
                    return;

                // A binding that still reads from this property keeps the channel alive.
                foreach (VBinding bi in this.Animation.Targets)
                {
                    VPropertyBinding pb = bi as VPropertyBinding;
                    if (pb == null)
                        continue;
                    if (pb.SourceP == this.vProperty)
                        return;
                }
                // Likewise for a binding that still writes into this property.
                foreach (VBinding bi in this.Animation.Sources)
                {
                    VPropertyBinding pb = bi as VPropertyBinding;
                    if (pb == null)
                        continue;
                    if (pb.TargetP == this.vProperty)
                        return;
                }

                // Only when no binding is left is the channel removed, and never in a ProjectData
                // animation.
                if (animation.AnimationFunction != AnimationFunction.ProjectData)
                    this.Animation.Channels.RemoveChannel(this, true);
            }
        }

        public virtual object SetAndConvertValue(object value)
        {

            // NOVALUE means "no value": nothing is set and the current value comes back.
            if (value != KeyFrameBase.NOVALUE)
            {
                Type d = this.VProperty.PropertyDescriptor.PropertyType;
                // StringEnumAttribute-typed properties hold strings, so conversion targets string.
                if (d == typeof(StringEnumAttribute))
                    d = typeof(string);

                // Null is passed straight to SetValue without conversion.
                if (value == null)
                {
                    return SetValue(value);
                }
                else if (d.IsAssignableFrom(value.GetType()))
                {
                    return SetValue(value);
                }
                else if (d.IsEnum)
                {
                    try
                    {
                        // Enum.ToObject accepts integral values, e.g. 2 becomes the enum member
                        // with value 2; for other inputs it throws, and the ChangeType attempt
                        // below runs instead.
                        return SetValue(Enum.ToObject(d, value));
                    }
                    catch { }
                }
                try
                {
                    // Conversion uses the invariant culture, so "1.5" becomes 1.5 for a double
                    // property whatever the machine culture; a double 2.7 for an int property
                    // becomes 3.
                    return SetValue(Convert.ChangeType(value, d, CultureInfo.InvariantCulture));
                }
                catch { }
            }
            // If every conversion failed, or the value was NOVALUE, the property keeps its value
            // and that current value is returned.
            return VProperty.Value;
        }


        protected override void Dispose(bool disposing)
        {
            if (disposing)
            {
                // The property belongs to the channel and is released with it.
                if (this.vProperty != null)
                {
                    this.vProperty.Dispose();
                }
                this.vProperty = null;
            }

            base.Dispose(disposing);
        }

        protected override void ChangeBinding(ChannelBase toChannel)
        {
            // Only bindings between property channels can be moved.
            if (!(toChannel is PropertyChannel))
                return;

            ArrayList l = new ArrayList();
            ArrayList r = new ArrayList();

            // Collect the target of every binding that reads from this channel's property, along
            // with the binding itself.
            foreach (VBinding bi in this.Animation.Targets)
            {
                VPropertyBinding pb = bi as VPropertyBinding;
                if (pb == null)
                    continue;
                if (pb.SourceP == this.VProperty)
                {
                    l.Add(pb.TargetP);
                    r.Add(pb);
                }
            }

            // The old bindings are disposed before any new one is created.
            foreach (VPropertyBinding vpb in r)
                vpb.Dispose();

            // Records targets already rebound, so a property bound more than once is bound to the
            // new channel only once.
            Hashtable ht = new Hashtable();
            foreach (VProperty p in l)
                if (!ht.ContainsKey(p))
                {
                    ht[p] = null;
                    VProperty myT = ((PropertyChannel)toChannel).VProperty;
                    VProperty targetP = p;

                    // Walks up the Exposing chain until it reaches the property exposed at the
                    // same level (same Owner.Parent) as the new channel's property, and binds that
                    // property instead of the original target.
                    for (; targetP.Owner.Parent != myT.Owner.Parent; targetP = targetP.Exposing) ;
                    ht[targetP] = null;
                    OnBindingChanged(targetP.BindTo(myT));
                }
        }

        /// <summary>
        /// Called with each binding that ChangeBinding creates; does nothing unless a subclass
        /// overrides it.
        /// </summary>
        protected virtual void OnBindingChanged(VPropertyBinding b)
        {
        }

        #region IVSerializable Member

        /// <summary>
        /// Serialized the channel to a writer
        /// </summary>
        /// <param name="serializer">the serializer</param>
        protected override void Serialize(ISerializer serializer, StreamingContext context)
        {
            base.Serialize(serializer, context);

            // Written after the base data as version 2: the type, then the property; Deserialize
            // reads them back in the same order.
            serializer.WriteVersion(2);
            serializer.WriteType(this.propertyType);
            serializer.Write(this.vProperty);
        }

        /// <summary>
        /// Deserializes the channel from a reader
        /// </summary>
        /// <param name="deserializer">The deserializer</param>
        protected override void Deserialize(IDeserializer deserializer, StreamingContext context)
        {
            base.Deserialize(deserializer, context);

            deserializer.ReadVersion(2);
            this.propertyType = deserializer.ReadType();
            this.vProperty = (VProperty)deserializer.ReadObject();
        }

        protected override void OnDeserialization(object sender)
        {
            base.OnDeserialization(sender);

            // Neither the descriptor nor the usage tag is read back by Deserialize, so both are
            // rebuilt here once the property exists.
            if (vProperty != null) {
                new VPropertyChannelPD(this);
                this.vProperty.AnimationChannel = (this is DataChannel)
                    ? (animation.IsSceneData ? MemberUsage.SceneData : (animation.IsProjectData ? MemberUsage.ProjectData : MemberUsage.AnimationData))
                    : MemberUsage.Animation;
            }
        }

        #endregion


        /// <summary>
        /// Yields lazily from the animation's Targets every binding in which this channel's
        /// property is source or target; the cast is valid because IsBindingAttached accepts only
        /// VPropertyBinding.
        /// </summary>
        public IEnumerable<VPropertyBinding> Targets
        {
            get
            {
                if (this.animation != null)
                {
                    foreach (VBinding b in this.animation.Targets)
                    {
                        if (this.IsBindingAttached(b))
                            yield return (VPropertyBinding)b;
                    }
                }
            }
        }

        internal override bool IsBindingAttached(VBinding binding)
        {
            VPropertyBinding b = binding as VPropertyBinding;
            // A binding counts as attached when this property is at either end.
            return (b != null) && ((b.SourceP == this.vProperty) || (b.TargetP == this.vProperty));
        }

        internal override void MergeTo(Animation target)
        {
            // The property moves to the merged animation first. Bindings that read from it then
            // get their source component switched to that animation as well.
            this.vProperty.SetOwner(target);

            foreach (VBinding b in this.Animation.Targets)
            {
                VPropertyBinding vb = b as VPropertyBinding;
                if (vb != null && vb.SourceP == this.vProperty)
                    vb.SetSourceC(target);
            }

            base.MergeTo(target);
        }

        #region VPropertyChannelPD

        /// <summary>
        /// Hidden, read-only descriptor for a channel's property: it reports the channel's type and
        /// full tree name, GetValue returns null and SetValue does nothing.
        /// </summary>
        [Localizable(false)]
        public class VPropertyChannelPD : VPropertyDescriptor
        {

            /// <summary>
            /// Shared by all instances: not browsable, and usable only as a binding source.
            /// </summary>
            private static Attribute[] attrs = new Attribute[] { BrowsableAttribute.No, VBindableAttribute.SourceOnly };

            /// <summary>
            /// Validation generation in which the descriptor was last marked invalid; 0 when its
            /// property has no owning Animation.
            /// </summary>
            int invalidInGeneration = 0;
            /// <summary>
            /// True for controller-interface channels, which report invalid in every generation.
            /// </summary>
            bool alwaysInvalid = false;

            public void SetInvalid()
            {
                // Stamps the current validation generation of the animation that owns the
                // property.
                invalidInGeneration =
                    (this.vProperty?.Owner as Animation)?.GetValidationGeneration() ?? 0;
            }

            public bool IsInvalid(int validationGeneration)
            {
                // If SetInvalid ran while the generation was 5, IsInvalid(5) returns true and
                // IsInvalid(6) returns false unless alwaysInvalid is set.
                return (validationGeneration == invalidInGeneration || alwaysInvalid);
            }

            private PropertyChannel channel;
            public PropertyChannel Channel
            {
                get { return this.channel; }
            }


            public VPropertyChannelPD(PropertyChannel channel)
            : base("Animation", channel.Animation, channel.VProperty)
            {
                this.channel = channel;
                this.AttributeArray = attrs;

                // Set when the channel's type is, or implements, IControllerInterface.
                alwaysInvalid =
                    typeof(IControllerInterface).IsAssignableFrom(channel.PropertyType);

                // A new descriptor starts out invalid for the current generation.
                SetInvalid();
            }


            public override bool IsBrowsable
            {
                get
                {
                    return false;
                }
            }



            public override string Name
            {
                get
                {
                    // The descriptor is named by the channel's tree-node full name.
                    return this.channel.TreeNode.FullName;
                }
            }

            public override object GetValue(object component)
            {
                return null;
            }

            public override void SetValue(object component, object value)
            {
            }

            public override bool CanResetValue(object component)
            {
                return false;
            }

            public override void ResetValue(object component)
            {
            }

            public override Type PropertyType
            {
                get
                {
                    return this.channel.PropertyType;
                }
            }

            public override bool IsReadOnly
            {
                get { return true; }
            }
        }

        #endregion
    }


    [Localizable(false)]
    public class SimpleChannel : PropertyChannel
    {
        /// <summary>
        /// Index into both SupportedTypes and ChannelStyles; the two arrays are parallel and must
        /// stay in the same order.
        /// </summary>
        int typeIndex;

        static readonly Type[] SupportedTypes = new Type[]
                {
                    typeof(double),
                    typeof(float),
                    typeof(int),
                    typeof(bool),
                    typeof(Color),
                    typeof(string),
                    typeof(StringEnumAttribute),
                    typeof(Enum),
                    typeof(byte)
                };

        /// <summary>
        /// double, float, int and byte map to Spline; bool, Color, string, StringEnumAttribute and
        /// enums map to Boolean.
        /// </summary>
        static readonly ChannelStyle[] ChannelStyles = new ChannelStyle[]
                {
                    ChannelStyle.Spline,
                    ChannelStyle.Spline,
                    ChannelStyle.Spline,
                    ChannelStyle.Boolean,
                    ChannelStyle.Boolean,
                    ChannelStyle.Boolean,
                    ChannelStyle.Boolean,
                    ChannelStyle.Boolean,
                    ChannelStyle.Spline
                };




        public SimpleChannel(Animation animation, Type forType)
        : base(animation, forType)
        {
            // The base constructor has already run CreateVProperty, which throws for most
            // unsupported types; this check catches enums with a non-int underlying type, e.g. a
            // byte-backed enum gets a VInt32 but an index of -1.
            typeIndex = GetTypeIndex(forType);
            if (typeIndex < 0)
                throw new ArgumentException(String.Format("Type {0} not supported", forType.Name), "forType");
        }

        protected override void OnDeserialization(object sender)
        {
            // typeIndex is not serialized and is recomputed from PropertyType; an unsupported type
            // falls back to index 0 (Spline).
            this.typeIndex = Math.Max(0, GetTypeIndex(this.PropertyType));
            base.OnDeserialization(sender);
        }

        public override PropertyChannel Clone(IVComponent newTarget)
        {
            // The clone is built on this channel's own Animation; CloneChannel receives the new
            // target.
            SimpleChannel r = new SimpleChannel(Animation, this.PropertyType);
            CloneChannel(r, newTarget);
            return r;
        }

        public override ChannelBase CreateCloneInstance(Animation forAnimation)
        {
            return new SimpleChannel(forAnimation, PropertyType);
        }

        static int GetTypeIndex(Type type)
        {
            // Exact type matches first, so typeof(bool) gives 3.
            int i = Array.IndexOf(SimpleChannel.SupportedTypes, type);
            if (i >= 0)
                return i;

            // Any enum backed by int shares the Enum slot at index 7; enums with other underlying
            // types return -1.
            if (type.IsEnum && Enum.GetUnderlyingType(type) == typeof(int))
                return 7;

            return -1;
        }

        public static bool IsSupportedType(Type type)
        {
            return GetTypeIndex(type) >= 0;
        }


        public override ChannelStyle Style
        {
            get { return ChannelStyles[typeIndex]; }
        }

        protected override VProperty CreateVProperty()
        {
            // byte and enum properties are stored as VInt32; string and StringEnumAttribute both
            // use VString starting at "".
            if (this.PropertyType == typeof(Double))
                return new VDouble(BGroup.a, Animation, 0);
            if (this.PropertyType == typeof(Single))
                return new VSingle(BGroup.a, Animation, 0);
            if (this.PropertyType == typeof(byte))
                return new VInt32(BGroup.a, Animation, 0);
            if (this.PropertyType == typeof(int))
                return new VInt32(BGroup.a, Animation, 0);
            if (this.PropertyType == typeof(bool))
                return new VBoolean(BGroup.a, Animation, false);
            if (this.PropertyType == typeof(Color))
                return new VColor(BGroup.a, Animation, Color.Black);
            if (this.PropertyType == typeof(string))
                return new VString(BGroup.a, Animation, "");
            if (this.PropertyType == typeof(StringEnumAttribute))
                return new VString(BGroup.a, Animation, "");
            if (this.PropertyType.IsEnum)
                return new VInt32(BGroup.a, Animation, 0);


            throw new Exception("internal Error: SimpleChannel.CreateVProperty() failed");
        }

        /// <summary>
        /// Chooses the keyframe class from the property type; these checks must stay consistent
        /// with CreateVProperty for the same type.
        /// </summary>
        internal override KeyFrameCollection CreateControlPointCollection(Slice slice)
        {
            if (this.PropertyType == typeof(Double))
                return new SimpleKeyFrameCollection(this, slice, typeof(KfDouble));
            if (this.PropertyType == typeof(Single))
                return new SimpleKeyFrameCollection(this, slice, typeof(KfSingle));
            if (this.PropertyType == typeof(byte))
                return new SimpleKeyFrameCollection(this, slice, typeof(KfInt32));
            if (this.PropertyType == typeof(int))
                return new SimpleKeyFrameCollection(this, slice, typeof(KfInt32));
            if (this.PropertyType == typeof(bool))
                return new SimpleKeyFrameCollection(this, slice, typeof(KfBoolean));
            if (this.PropertyType == typeof(Color))
                return new SimpleKeyFrameCollection(this, slice, typeof(KfColor));
            if (this.PropertyType == typeof(string))
                return new SimpleKeyFrameCollection(this, slice, typeof(KfString));
            if (this.PropertyType == typeof(StringEnumAttribute))
                return new SimpleKeyFrameCollection(this, slice, typeof(KfString));
            // Only int-backed enums get KfEnum32; any other type reaching this point throws.
            if (this.PropertyType.IsEnum && Enum.GetUnderlyingType(this.PropertyType) == typeof(int))
                return new SimpleKeyFrameCollection(this, slice, typeof(KfEnum32));

            throw new Exception("internal Error: SimpleChannel.CreateControlPointCollection() failed");
        }


        public override object SetValue(object value)
        {
            if (value != KeyFrameBase.NOVALUE) {
                this.VProperty.Value = value;
                // Marks the animation's outputs for recomputation after each real assignment.
                this.animation.invalidateOutputs = true;
            }
            return VProperty.Value;
        }
    }
}
