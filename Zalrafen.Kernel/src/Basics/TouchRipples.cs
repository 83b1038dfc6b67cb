/*
 * Tracks several touches or markers at once and publishes each one through its own slot of output
 * properties (active flag, X, Y, Z, pressure, marker ID, angle), each slot paired with a link list
 * of the same name. Four control settings live in VInt32 values and are copied into cached
 * properties in ValidateComponent2, and the touch handlers of the nested ABS node read only those
 * cached copies. On the first visit of a tree, AbsScanDown builds one ABS node per link list, and
 * later visits of the same tree walk each list's targets in turn. Touch events are acted on only
 * by the ABS node whose index is -1. That node claims free slots through AddTouch, writes the slot
 * values and sets HasUpdatedValues, so the next validation adds BGroup.z and moves the slot node's
 * world matrix to the touch point.
 */
using System;
using System.Collections.Generic;
using System.Linq;

using Zalrafen.Kernel.CModel;
using Zalrafen.Kernel.Engine;
using Zalrafen.Kernel.Input;
using Zalrafen.Kernel.IO;
using Zalrafen.Kernel.Remoting;
using Zalrafen.Kernel.Sys;
using Zalrafen.Kernel.Gfx;
using System.Linq.Expressions;
using SlimDX;
using Zalrafen.Kernel.Layers;
using Vector2 = SlimDX.Vector2;
using Vector3 = SlimDX.Vector3;

namespace Zalrafen.Basics
{
    /// <summary>
    /// The component exposes its first output link list through Out for ISingleLinkable and gives a
    /// fixed reason from GetReason for IDoNotOptimize.
    /// </summary>
    [Zalrafen.Kernel.CModel.CustomVerbs("Zalrafen.Designer.Wizards.RipplesCV, Zalrafen.Designer",
     typeof(ICustomVerbs))]
    [Zalrafen.Kernel.MetaData]
    public class TouchRipples
          : GestureBase, ISingleLinkable, IValueGenerator, IDoNotOptimize
    {
        /// <summary>
        /// These are the groups this component reacts to. ValidateComponent2 tests both of them:
        /// BGroup.A to refresh the cached settings, and BGroup.Z to decide whether to add BGroup.z.
        /// </summary>
        protected override BGroup InputGroups
        {
            get
            {
                return BGroup.A | BGroup.Z;
            }
        }

        [VBindable(VBindableSupport.None)]
        [VCategory("Control")]
        [System.ComponentModel.DefaultValue(TrackingMode.All)]
        public TrackingMode ControlTrackingMode
        {
            // The enum is stored as its integer value in the VInt32, so the getter casts back. For
            // example, the constructor's initial 0 reads back as TrackingMode.All.
            get { return (TrackingMode)_ControlTrackingMode.Value; }
            set { _ControlTrackingMode.SetValue((int)value); }
        }

        [VBindable(VBindableSupport.None)]
        [VCategory("Control")]
        [System.ComponentModel.DefaultValue(CoordinateSystem.Default)]
        public CoordinateSystem ControlCoordinateSystem
        {
            // Stored as the raw flag value, so Local | Pixel is held as 3. ComputeCoordinates maps
            // any value other than 0 to 3 to a zero vector.
            get { return (CoordinateSystem)_ControlCoordinateSystem.Value; }
            set { _ControlCoordinateSystem.SetValue((int)value); }
        }

        [VCategory("Control")]
        [VBindable(VBindableSupport.None)]
        [System.ComponentModel.DefaultValue(TouchTypes.Touch)]
        public TouchTypes ControlTouchTypes
        {
            // The value is read as flags, and the handlers test Touch and Marker separately. The
            // constructor's initial 1 reads back as TouchTypes.Touch, so markers are ignored until
            // the Marker flag is set.
            get { return (TouchTypes)_ControlTouchTypes.Value; }
            set { _ControlTouchTypes.SetValue((int)value); }
        }

        [VCategory("Control")]
        [VBindable(VBindableSupport.None)]
        [System.ComponentModel.DefaultValue(RecyclingMode.First)]
        public RecyclingMode ControlRecyclingMode
        {
            // The constructor's initial 1 reads back as RecyclingMode.First, so by default the
            // lowest-numbered free slot is reused.
            get { return (RecyclingMode)_ControlRecyclingMode.Value; }
            set { _ControlRecyclingMode.SetValue((int)value); }
        }

        /// <summary>
        /// The control values are created in BGroup.A and are serialized in a fixed order that
        /// Deserialize must mirror.
        /// </summary>
        protected VInt32 _ControlTrackingMode;
        protected VInt32 _ControlCoordinateSystem;
        protected VInt32 _ControlTouchTypes;
        protected VInt32 _ControlRecyclingMode;

        /// <summary>
        /// Groups the seven dynamic output properties of one slot with the ABS node that represents
        /// the slot in the current tree. AbsNode stays null until AbsScanDown assigns it, and
        /// AddTouch reads AbsNode.ActiveTouch to tell whether the slot is free.
        /// </summary>
        private class TouchPropertySet
        {
            public ABS AbsNode { get; set; }

            public VDynamicPropertyDescriptor IsActive { get; set; }
            public VDynamicPropertyDescriptor X { get; set; }
            public VDynamicPropertyDescriptor Y { get; set; }
            public VDynamicPropertyDescriptor Z { get; set; }
            public VDynamicPropertyDescriptor Pressure { get; set; }
            public VDynamicPropertyDescriptor MarkerID { get; set; }
            public VDynamicPropertyDescriptor Angle { get; set; }

            // Resets the values of the created touch property descriptors.
            public void ResetValues()
            {
                // Writes the values straight to the underlying properties, without the SetValue
                // calls the handlers use. OnDeserialization calls this so restored slots start
                // inactive with zeroed values and no marker ID, whatever was saved.
                IsActive.VProperty.Value = false;
                X.VProperty.Value = 0.0f;
                Y.VProperty.Value = 0.0f;
                Z.VProperty.Value = 0.0f;
                Pressure.VProperty.Value = 0.0f;
                MarkerID.VProperty.Value = null;
                Angle.VProperty.Value = 0.0f;
            }
        }

        
        public enum TrackingMode
        {
            All,
            NonCaptured,
        }

        [Flags]
        [System.ComponentModel.Editor(typeof(FlagsAttribute), typeof(Attribute))]
        public enum CoordinateSystem
        {
            [System.ComponentModel.Browsable(false)]
            Default = 0x00,
            Local = 0x01,
            Pixel = 0x02,
        }

        [Flags]
        [System.ComponentModel.Editor(typeof(FlagsAttribute), typeof(Attribute))]
        public enum TouchTypes
        {
            [System.ComponentModel.Browsable(false)]
            None = 0x00,
            Touch = 0x01,
            Marker = 0x02,
        }

        public enum RecyclingMode
        {
            Cycle,
            First
        }

        /// <summary>
        /// Map of active touch properties, keyed by touch instance.
        /// </summary>
        private Dictionary<Touch2D, TouchPropertySet> activeTouches;

        /// <summary>
        /// List of all available touch property sets.
        /// </summary>
        private List<TouchPropertySet> touchPropertySets;

        /// <summary>
        /// Index of the last touch property set used for recycling.
        /// Used when <see cref="CachedRecyclingMode"/> is set to
        /// <see cref="RecyclingMode.Cycle"/>.
        /// </summary>
        private int lastRecycleIndex;

        /// <summary>
        /// The current abstract tree the scan will be applied to.
        /// </summary>
        private AbsTree lastAbsTreeSwitcher;

        /// <summary>
        /// Initializes the component with the given signal sites.
        /// </summary>
        /// <remarks>
        /// The component will have five touch outputs.
        /// </remarks>
        /// <param name="site">The signal site of the component.</param>
        /// <param name="name">The name of the component.</param>
        public TouchRipples(VSite site, string name)
            : this(site, name, 5)
        {
        }

        /// <summary>
        /// Initializes the component with the given signal sites.
        /// </summary>
        /// <remarks>
        /// The component will have the given number of touch outputs.
        /// </remarks>
        /// <param name="site">The signal site of the component.</param>
        /// <param name="name">The name of the component.</param>
        /// <param name="numOutputs">The number of RIPPLES outputs to be created.</param>
        public TouchRipples( VSite site, string name, int numOutputs )
            : base( site, name )
        {
            activeTouches = new Dictionary<Touch2D, TouchPropertySet>();
            touchPropertySets = new List<TouchPropertySet>();

            // The initial integers match the DefaultValue attributes on the public properties:
            // All, Touch, Default and First.
            _ControlTrackingMode = new VInt32(BGroup.A, this, 0) { Favored = true };
            _ControlTouchTypes = new VInt32(BGroup.A, this, 1) { Favored = true };
            _ControlCoordinateSystem = new VInt32(BGroup.A, this, 0);
            _ControlRecyclingMode = new VInt32(BGroup.A, this, 1);

            // hide unused properties inherited from GestureBase
            _BehaviorApply.Hidden = true;
            _ControlEnabled.Hidden = true;
            _ResetOnLoad.Hidden = true;
            _Reset.Hidden = true;
            _TouchInside.Hidden = true;
            _TouchPressed.Hidden = true;
            _TouchProcessing.Hidden = true;
            _TouchBegin.Hidden = true;
            _TouchEnd.Hidden = true;
            _TouchEnter.Hidden = true;
            _TouchLeave.Hidden = true;

            // Both update scopes are closed in the finally block in reverse order, so an exception
            // while building outputs still leaves the site balanced.
            Site.BeginUpdate();
            Site.BeginUpdateLinks();
            try
            {
                // delete the inherited link list
                LinkLists.DeleteLinkList( LinkLists[ 0 ] );

                // The inherited list is deleted first, so after the loop the link lists are
                // exactly one per slot, in slot order. AbsScanDown and RemoveTouchOutput rely on
                // that pairing by index.
                Site.LinksModified();

                // create the spcified number of outputs
                for ( int i = 0; i < numOutputs; i++ )
                    AddTouchOutput();
            }
            finally
            {
                Site.EndUpdateLinks();
                Site.EndUpdate();
            }
        }

        /// <summary>
        /// Serializes the component to the given stream.
        /// </summary>
        /// <param name="serializer">The stream to serialize to.</param>
        /// <param name="context">The serialization context.</param>
        protected override void Serialize( ISerializer serializer, System.Runtime.Serialization.StreamingContext context )
        {
            // The base data is written first, then version 1, the four control values and the
            // slots, in the same order Deserialize reads them.
            base.Serialize( serializer, context );

            // save the component version to support backwards compatibility
            serializer.WriteVersion( 1 );

            // serialize any custom data like properties or fields here
            serializer.Write( _ControlTrackingMode );
            serializer.Write( _ControlTouchTypes );
            serializer.Write( _ControlCoordinateSystem );
            serializer.Write( _ControlRecyclingMode );

            // serialize the touch property sets
            foreach ( var propertySet in touchPropertySets ) {
                // Each slot is written as a true marker followed by seven tags in a fixed order
                // (IsActive, X, Y, Z, Pressure, MarkerID, Angle). OnDeserialization rebuilds the
                // slots by that position.
                serializer.Write( true );
                serializer.Write( new VDynamicPropertyDescriptor.SerialisationTag( propertySet.IsActive ) );
                serializer.Write( new VDynamicPropertyDescriptor.SerialisationTag( propertySet.X ) );
                serializer.Write( new VDynamicPropertyDescriptor.SerialisationTag( propertySet.Y ) );
                serializer.Write( new VDynamicPropertyDescriptor.SerialisationTag( propertySet.Z ) );
                serializer.Write( new VDynamicPropertyDescriptor.SerialisationTag( propertySet.Pressure ) );
                serializer.Write( new VDynamicPropertyDescriptor.SerialisationTag( propertySet.MarkerID ) );
                serializer.Write( new VDynamicPropertyDescriptor.SerialisationTag( propertySet.Angle ) );
            }
            // The false marker ends the slot sequence. With five slots the stream holds five true
            // markers, thirty-five tags and one false.
            serializer.Write( false );
        }

        /// <summary>
        /// Deserializes the component from the given stream.
        /// </summary>
        /// <param name="deserializer">The stream to deserialize from.</param>
        /// <param name="context">The deserialization context.</param>
        protected override void Deserialize( IDeserializer deserializer, System.Runtime.Serialization.StreamingContext context )
        {
            // Both collections are replaced before anything is read, so the restored component
            // tracks no touches and has no slots until OnDeserialization rebuilds them from the
            // late data.
            activeTouches = new Dictionary<Touch2D, TouchPropertySet>();
            touchPropertySets = new List<TouchPropertySet>();

            base.Deserialize( deserializer, context );

            // read the component version to support backwards compatibility
            deserializer.ReadVersion( 1 );

            // deserialize any custom data like properties or fields here
            _ControlTrackingMode = (VInt32)deserializer.ReadObject();
            _ControlTouchTypes = (VInt32)deserializer.ReadObject();
            _ControlCoordinateSystem = (VInt32)deserializer.ReadObject();
            _ControlRecyclingMode = (VInt32)deserializer.ReadObject();

            // deserialize the touch property sets
            List<object> valuesMap = new List<object>();
            // Reads seven objects for every true marker, so valuesMap grows in blocks of seven and
            // its count is a multiple of seven when the stream matches Serialize.
            while ( deserializer.ReadBoolean() ) {
                valuesMap.Add( deserializer.ReadObject() );
                valuesMap.Add( deserializer.ReadObject() );
                valuesMap.Add( deserializer.ReadObject() );
                valuesMap.Add( deserializer.ReadObject() );
                valuesMap.Add( deserializer.ReadObject() );
                valuesMap.Add( deserializer.ReadObject() );
                valuesMap.Add( deserializer.ReadObject() );
            }

            // The slots cannot be built yet. The tags are kept as late data under this key and
            // turned into property descriptors in OnDeserialization, after every object has been
            // read.
            deserializer.AddLateData( this, "CM", valuesMap );

            // Restores the -1 value that the handlers of the ABS node require and that AbsScanDown
            // resets after a complete scan.
            this.index = -1;
        }

        /// <summary>
        /// Called once all objects have been descrialized.
        /// Should contain all code that must run after all objects
        /// have been created and deserialized.
        /// </summary>
        protected override void OnDeserialization( object sender )
        {
            base.OnDeserialization( sender );

            // restore touch property sets
            List<object> valuesMap;
            // If no late data was stored under the key, no slots are restored and
            // touchPropertySets stays empty, so CanAddTouch accepts no touch.
            if ( ((IDeserializer)sender).TryGetLateData( this, "CM", out valuesMap ) ) {
                // Steps by seven because each slot occupies seven consecutive entries. Entry i + 0
                // is IsActive and entry i + 6 is Angle, matching the write order in Serialize.
                for ( int i = 0; i < valuesMap.Count; i += 7 ) {
                    TouchPropertySet propertySet = new TouchPropertySet();
                    propertySet.IsActive = (valuesMap[ i + 0 ] as VDynamicPropertyDescriptor.SerialisationTag).Create();
                    propertySet.X = (valuesMap[ i + 1 ] as VDynamicPropertyDescriptor.SerialisationTag).Create();
                    propertySet.Y = (valuesMap[ i + 2 ] as VDynamicPropertyDescriptor.SerialisationTag).Create();
                    propertySet.Z = (valuesMap[ i + 3 ] as VDynamicPropertyDescriptor.SerialisationTag).Create();
                    propertySet.Pressure = (valuesMap[ i + 4 ] as VDynamicPropertyDescriptor.SerialisationTag).Create();
                    propertySet.MarkerID = (valuesMap[ i + 5 ] as VDynamicPropertyDescriptor.SerialisationTag).Create();
                    propertySet.Angle = (valuesMap[ i + 6 ] as VDynamicPropertyDescriptor.SerialisationTag).Create();

                    propertySet.ResetValues();
                    touchPropertySets.Add( propertySet );

                    // The descriptors are added to Properties in the same order AddTouchOutput
                    // uses. The restored slots keep the names stored in their tags.
                    Properties.Add(propertySet.IsActive);
                    Properties.Add(propertySet.X);
                    Properties.Add(propertySet.Y);
                    Properties.Add(propertySet.Z);
                    Properties.Add(propertySet.Pressure);
                    Properties.Add(propertySet.MarkerID);
                    Properties.Add(propertySet.Angle);
                }
            }

            // hide unused properties inherited from GestureBase
            _BehaviorApply.Hidden = true;
            _ControlEnabled.Hidden = true;
            _ResetOnLoad.Hidden = true;
            _Reset.Hidden = true;
            _TouchInside.Hidden = true;
            _TouchPressed.Hidden = true;
            _TouchProcessing.Hidden = true;
            _TouchBegin.Hidden = true;
            _TouchEnd.Hidden = true;
            _TouchEnter.Hidden = true;
            _TouchLeave.Hidden = true;
        }

        /// <summary>
        /// Gets or sets the tracking mode to use when searching suitable renderer instances
        /// to handle incoming touch inputs.
        /// </summary>
        private TrackingMode CachedTrackingMode
        {
            // This and the following cached settings are written only in ValidateComponent2 when
            // BGroup.A is invalid. The ABS handlers read them, so a setting change takes effect
            // after the next validation.
            get;
            set;
        }

        /// <summary>
        /// Gets or sets the touch types this component will react to.
        /// </summary>
        private TouchTypes CachedTouchTypes
        {
            get;
            set;
        }

        /// <summary>
        /// Gets or sets the coordinate system all touch coordinates shall be
        /// mapped into.
        /// </summary>
        private CoordinateSystem CachedCoordinateSystem
        {
            get;
            set;
        }

        /// <summary>
        /// Gets or sets the recycling mode to be used to recycle all ripple outputs
        /// before processing.
        /// </summary>
        private RecyclingMode CachedRecyclingMode
        {
            get;
            set;
        }

        /// <summary>
        /// Gets or sets whether any updated values are present to be pushed to the link lists.
        /// </summary>
        private bool HasUpdatedValues 
        { 
            // Set by the handlers and RemoveTouch whenever a slot value changes, and cleared in
            // ValidateComponent2 once BGroup.z has been added to the returned groups.
            get; 
            set; 
        }

        /// <summary>
        /// Checks whether a new touch can be added.
        /// </summary>
        /// <param name="touch">The touch instance to check.</param>
        /// <returns>True if the touch can be added.</returns>
        private bool CanAddTouch(Touch2D touch)
        {
            // Refuses a touch already held in a slot and any touch once every slot is occupied.
            // For example, with five slots and five tracked touches, a sixth is rejected.
            return activeTouches.Count < touchPropertySets.Count && !activeTouches.ContainsKey(touch);
        }

        /// <summary>
        /// Adds a new touch instance.
        /// </summary>
        /// <param name="touch">The touch instance to add.</param>
        /// <returns>The touch property entry.</returns>
        private TouchPropertySet AddTouch(Touch2D touch)
        {
            // A slot counts as free when its ABS node holds no ActiveTouch, so every slot's
            // AbsNode must have been assigned by AbsScanDown before this runs.
            TouchPropertySet set = null;
            switch (CachedRecyclingMode) {

            case RecyclingMode.Cycle:
                for (int i = 0; i < touchPropertySets.Count; i++) {
                    // The search starts just after the slot used last and wraps around. With five
                    // slots and lastRecycleIndex 2, it tries slots 3, 4, 0, 1, 2 and takes the
                    // first free one.
                    int index = (i + 1 + lastRecycleIndex) % touchPropertySets.Count;
                    TouchPropertySet tmpSet = touchPropertySets[index];
                    if (tmpSet.AbsNode.ActiveTouch == null) {
                        lastRecycleIndex = index;
                        set = tmpSet;
                        break;
                    }
                }
                break;

            case RecyclingMode.First:
                // Always scans from slot 0, so a touch released from a low slot is refilled before
                // higher slots are reused.
                set = touchPropertySets.FirstOrDefault(x => x.AbsNode.ActiveTouch == null);
                break;

            default:
                // Any value outside the two modes claims no slot and returns null.
                return null;
            }

            if (set == null)
                return null;

            // Marks the slot node as busy and records the mapping. Both AddTouch and RemoveTouch
            // keep these two links in step.
            set.AbsNode.ActiveTouch = touch;
            activeTouches[touch] = set;

            return set;
        }

        /// <summary>
        /// Gets the touch properties entry for the specified touch instance.
        /// </summary>
        /// <param name="touch">The touch instance to get.</param>
        /// <returns>The touch properties entry or null if the touch cannot be found.</returns>
        private TouchPropertySet GetTouch(Touch2D touch)
        {
            // Returns null for a touch that never got a slot, for example because all slots were
            // taken when it began.
            if (!activeTouches.ContainsKey(touch))
                return null;
            return activeTouches[touch];
        }

        /// <summary>
        /// Removes the given touch instance from the list.
        /// </summary>
        /// <param name="touch">The touch to remove.</param>
        /// <returns>The touch property entry.</returns>
        private TouchPropertySet RemoveTouch(Touch2D touch)
        {
            // Touches without a slot are ignored and null is returned, so calling this twice for
            // the same touch is harmless.
            TouchPropertySet set = GetTouch(touch);
            if (set == null)
                return null;

            ((set.IsActive.VProperty) as VBoolean).SetValue(false);

            // Clearing ActiveTouch frees the slot for AddTouch, and the node's Validate2 then
            // falls back to the parent world matrix.
            set.AbsNode.ActiveTouch = null;
            HasUpdatedValues = true;
            activeTouches.Remove(touch);

            return set;
        }

        /// <summary>
        /// Removes all touch instances from the list.
        /// </summary>
        private void RemoveAllTouches()
        {
            // Copies the keys first, because RemoveTouch removes entries from activeTouches and
            // enumerating the live key collection while it changes would throw.
            foreach (var touch in activeTouches.Keys.ToList())
                RemoveTouch(touch);
        }



        /// <summary>
        /// Creates a new ripple output.
        /// </summary>
        public void AddTouchOutput()
        {
            // The number comes from the current slot count, so on a component with five slots the
            // new output is "Touch6", with properties such as "Touch6X" and a link list named
            // "Touch6".
            string outputName = string.Concat("Touch", touchPropertySets.Count + 1);

            TouchPropertySet set = new TouchPropertySet();

            // The output properties are created in BGroup.z, the group ValidateComponent2 adds
            // when HasUpdatedValues is set.
            set.IsActive = new VDynamicPropertyDescriptor(outputName + "Active", outputName, false, new VBoolean(BGroup.z, this, false), typeof(bool));
            set.IsActive.VProperty.Favored = true;
            Properties.Add(set.IsActive);

            set.X = new VDynamicPropertyDescriptor(outputName + "X", outputName, false, new VSingle(BGroup.z, this, 0.0f), typeof(float));
            Properties.Add(set.X);

            set.Y = new VDynamicPropertyDescriptor(outputName + "Y", outputName, false, new VSingle(BGroup.z, this, 0.0f), typeof(float));
            Properties.Add(set.Y);

            set.Z = new VDynamicPropertyDescriptor(outputName + "Z", outputName, false, new VSingle(BGroup.z, this, 0.0f), typeof(float));
            // Z is still written by the handlers but is hidden from the property list.
            set.Z.VProperty.Hidden = true;
            Properties.Add(set.Z);

            set.Pressure = new VDynamicPropertyDescriptor(outputName + "Pressure", outputName, false, new VSingle(BGroup.z, this, 0.0f), typeof(float));
            Properties.Add(set.Pressure);

            set.MarkerID = new VDynamicPropertyDescriptor(outputName + "MarkerID", outputName, false, new VString(BGroup.z, this, null), typeof(string));
            Properties.Add(set.MarkerID);

            set.Angle = new VDynamicPropertyDescriptor(outputName + "Angle", outputName, false, new VSingle(BGroup.z, this, 0.0f), typeof(float));
            Properties.Add(set.Angle);

            // The slot is added before its link list is created, which keeps slot i paired with
            // link list i.
            touchPropertySets.Add(set);

            Site.BeginUpdateLinks();
            try {
                LinkLists.CreateLinkList(outputName, -1);
                Site.LinksModified();
            }
            finally {
                Site.EndUpdateLinks();
            }
        }

        /// <summary>
        /// Removes the ripple output from the end of the list.
        /// </summary>
        public void RemoveTouchOutput()
        {// Ensure we always have at least one ripple to dub as 'the ripple'.
            // Keeps at least one slot, so the component never ends up without an output.
            if (touchPropertySets.Count <= 1)
                return;

            Site.BeginUpdateLinks();
            try {

                //Remove last touch output
                int lastIndex = this.LinkLists.Count - 1;
                // Only the last link list and the last slot are removed, relying on the one-to-one
                // order set up by the constructor and AddTouchOutput.
                if (lastIndex >= 0) {
                    // A list that still has links is not removed. The exception leaves the slot
                    // and its properties in place, and the finally block closes the update scope.
                    if (this.LinkLists[lastIndex].Count == 0) {
                        this.LinkLists.DeleteLinkList(this.LinkLists[lastIndex]);
                        Site.LinksModified();

                        TouchPropertySet set = touchPropertySets[touchPropertySets.Count - 1];
                        Properties.Remove(set.IsActive);
                        Properties.Remove(set.X);
                        Properties.Remove(set.Y);
                        Properties.Remove(set.Z);
                        Properties.Remove(set.Pressure);
                        Properties.Remove(set.MarkerID);
                        Properties.Remove(set.Angle);
                        touchPropertySets.Remove(set);
                    }
                    else
                        throw new Exception("Out must be empty");
                }
            }
            finally {
                Site.EndUpdateLinks();
            }
        }


        /// <summary>
        /// Re-checks groups and updates all values that are to be pushed to
        /// outgoing link lists.
        /// </summary>
        /// <param name="renderer">The active renderer.</param>
        /// <param name="device">The active device.</param>
        /// <param name="groups">The updated groups.</param>
        /// <returns>The updated groups.</returns>
        protected override BGroup ValidateComponent2( VRenderer renderer, VDevice device, BGroup groups )
        {
            // The base result is computed first, and this method only widens it.
            groups = base.ValidateComponent2( renderer, device, groups );

            // Copies all four settings at once, so the handlers never see a partly updated set of
            // settings within one validation.
            if ((groups & BGroup.A) != 0)
            {
                CachedTrackingMode = (TrackingMode)_ControlTrackingMode.Value;
                CachedTouchTypes = (TouchTypes)_ControlTouchTypes.Value;
                CachedCoordinateSystem = (CoordinateSystem)_ControlCoordinateSystem.Value;
                CachedRecyclingMode = (RecyclingMode)_ControlRecyclingMode.Value;
            }

            // Do not validate the inactive groups here but in the output nodes instead.
            if ((groups & BGroup.Z) != 0 && HasUpdatedValues) {
                HasUpdatedValues = false;
                groups |= BGroup.z;
            }

            return groups;
        }

        /// <summary>
        /// One instance is created per scan position. The instance with index -1 receives touch
        /// events and assigns them to slots, while each slot instance holds its ActiveTouch and
        /// builds a world matrix that places its linked targets at the touch point.
        /// </summary>
        protected class ABS : GestureBase.ABS, IAbsWorld, IAbsBaseExt, IAbsBase, IAbsView, IAbsRenderSetup, IAbsViewport, IAbsProjection
        {
            private TouchRipples ripples;
            
            /// <summary>
            /// Null marks the slot as free for AddTouch. It is set and cleared by the outer class,
            /// not by this node.
            /// </summary>
            public Touch2D ActiveTouch { get; set; }
            public int index { get; private set; }
            private SlimDX.Matrix world;

            public ABS( TouchRipples ripples, int index )
                : base( ripples )
            {
                this.ripples = ripples;
                this.index = index;
            }

            /// <summary>
            /// Prefixes the scan index, for example "#-1 " for the node that handles touches.
            /// </summary>
            public override string ToString()
            {
                return string.Format("#{0} {1}", index, base.ToString());
            }

            protected override bool Setup(VRenderer renderer, VDevice device, VRenderContext context)
            {
                // Pushes this node as the world source on the render state, and Restore pops it
                // again after rendering.
                device.VRS.World.Setup( this );
                return true;
            }

            protected override void Restore(VRenderer renderer, VDevice device, VRenderContext context)
            {
                device.VRS.World.Restore();
            }

            public override GestureMappingType GetGestureMappingType()
            {
                // All maps to Ubiquitous and NonCaptured maps to ScreenSpace, and any other value
                // is treated like All.
                switch (ripples.CachedTrackingMode)
                {
                    case TrackingMode.All: return GestureMappingType.Ubiquitous;
                    case TrackingMode.NonCaptured: return GestureMappingType.ScreenSpace;
                    default: return GestureMappingType.Ubiquitous;
                }
            }

            public override bool HasBoundTouch( Touch touch )
            {
                // Reports no touch as bound to this node.
                return false;
            }

            public override bool CanHandleTouchType(Touch.TouchType type, TouchGroup touchGroup, TouchMethodEnum touchMethod) {
                // Accepts any defined type whose group overlaps GroupFilter. Touch and Marker are
                // filtered later in the handlers through CachedTouchTypes.
                return type != Touch.TouchType.Undefined && (ripples.GroupFilter & touchGroup) != TouchGroup.None;
            }

            /// <summary>
            /// Slot nodes have indices of 0 or more and return at once. Touches of types other than
            /// Touch and Marker pass the flag check unchanged.
            /// </summary>
            public override void HandleTouchBegin( VRenderer renderer, DeviceMultiTouch.TouchEventEntry teEntry )
            {
                // ignore if not processed by the first instance
                if ( index != -1 )
                    return;

                // check incoming touch type
                if ( ( teEntry.Touch.Type == Touch.TouchType.Touch && !ripples.CachedTouchTypes.HasFlag( TouchTypes.Touch ) ) ||
                     ( teEntry.Touch.Type == Touch.TouchType.Marker && !ripples.CachedTouchTypes.HasFlag( TouchTypes.Marker ) ) )
                    return;

                TryAddTouch( renderer, teEntry );
            }

            /// <summary>
            /// A tracked touch has its slot values refreshed. MarkerID is not rewritten here
            /// because it is fixed when the slot is claimed, and Angle is updated only for markers.
            /// </summary>
            public override void HandleTouchUpdate( VRenderer renderer, DeviceMultiTouch.TouchEventEntry teEntry )
            {
                // ignore if not processed by the first instance
                if ( index != -1 )
                    return;

                // check incoming touch type
                if ( ( teEntry.Touch.Type == Touch.TouchType.Touch && !ripples.CachedTouchTypes.HasFlag( TouchTypes.Touch ) ) ||
                     ( teEntry.Touch.Type == Touch.TouchType.Marker && !ripples.CachedTouchTypes.HasFlag( TouchTypes.Marker ) ) )
                    return;

                TouchPropertySet set = ripples.GetTouch( teEntry.Touch );
                if ( set != null ) {
                    
                    // update values
                    ((set.IsActive.VProperty) as VBoolean).SetValue(true);

                    Vector2 coords = ComputeCoordinates( renderer.Device, teEntry );

                    ((set.X.VProperty) as VSingle).SetValue(coords.X);
                    ((set.Y.VProperty) as VSingle).SetValue(coords.Y);
                    ((set.Z.VProperty) as VSingle).SetValue(teEntry.Z);
                    ((set.Pressure.VProperty) as VSingle).SetValue(teEntry.Pressure);
                    if ( teEntry.Touch.Type == Touch.TouchType.Marker )
                        ((set.Angle.VProperty) as VSingle).SetValue(teEntry.Angle);

                    ripples.HasUpdatedValues = true;

                    // update link node
                    set.AbsNode.UpdateWorld(renderer.Device);
                    set.AbsNode.InvalidateWorld();
                }
                else {
                    // try to add touch
                    TryAddTouch( renderer, teEntry );
                }

            }

            public override void HandleTouchRemove( VRenderer renderer, DeviceMultiTouch.TouchEventEntry teEntry, bool isCanceled )
            {
                // ignore if not processed by the first instance
                if ( index != -1 )
                    return;

                // check incoming touch type
                if ( ( teEntry.Touch.Type == Touch.TouchType.Touch && !ripples.CachedTouchTypes.HasFlag( TouchTypes.Touch ) ) ||
                     ( teEntry.Touch.Type == Touch.TouchType.Marker && !ripples.CachedTouchTypes.HasFlag( TouchTypes.Marker ) ) )
                    return;

                // RemoveTouch already clears the flag and frees the slot, and returns null for
                // untracked touches, so those do nothing here.
                TouchPropertySet set = ripples.RemoveTouch( teEntry.Touch );
                if ( set != null) {
                    ((set.IsActive.VProperty) as VBoolean).SetValue(false);
                    ripples.HasUpdatedValues = true;
                }
            }

            /// <summary>
            /// Does nothing when CanAddTouch refuses. Otherwise it claims a slot and fills every
            /// value, so nothing left from the slot's previous touch survives.
            /// </summary>
            private void TryAddTouch( VRenderer renderer, DeviceMultiTouch.TouchEventEntry teEntry )
            {
                if ( ripples.CanAddTouch( teEntry.Touch ) ) {

                    // add new touch
                    TouchPropertySet set = ripples.AddTouch( teEntry.Touch );
                    
                    // update values
                    ((set.IsActive.VProperty) as VBoolean).SetValue(true);
                    
                    Vector2 coords = ComputeCoordinates( renderer.Device, teEntry );
                    
                    ((set.X.VProperty) as VSingle).SetValue(coords.X);
                    ((set.Y.VProperty) as VSingle).SetValue(coords.Y);
                    ((set.Z.VProperty) as VSingle).SetValue(teEntry.Z);
                    ((set.Pressure.VProperty) as VSingle).SetValue(teEntry.Pressure);

                    // The marker ID is derived from the touch's ID. Plain touches get a null ID
                    // and a zero angle, which clears any marker data left in a reused slot.
                    if ( teEntry.Touch.Type == Touch.TouchType.Marker) {
                        ((set.MarkerID.VProperty) as VString).SetValue(DeviceMultiTouch.MarkerIDFromComplexID(teEntry.Touch.ID));
                        ((set.Angle.VProperty) as VSingle).SetValue(teEntry.Angle);
                    }
                    else {
                        ((set.MarkerID.VProperty) as VString).SetValue(null);
                        ((set.Angle.VProperty) as VSingle).SetValue(0.0f);
                    }

                    ripples.HasUpdatedValues = true;

                    // update link node
                    set.AbsNode.UpdateWorld(renderer.Device);
                    set.AbsNode.InvalidateWorld();
                }
            }

            /// <summary>
            /// Returns the raw touch coordinates or maps them. With Pixel and a cluster viewport
            /// 1920 wide, an X of 0.5 becomes 960. With Local | Pixel, the point is first mapped
            /// into machine space and then scaled by the machine viewport.
            /// </summary>
            private Vector2 ComputeCoordinates( VDevice device, DeviceMultiTouch.TouchEventEntry teEntry )
            {
                if ( ripples.CachedCoordinateSystem == CoordinateSystem.Default ) {
                    return new Vector2( teEntry.X, teEntry.Y );
                }
                else if ( ripples.CachedCoordinateSystem == CoordinateSystem.Local ) {
                    // The machine manager is looked up by the site's positive pipe index, and its
                    // render setup performs the cluster-to-machine mapping.
                    var manager = MachineManager.LocalInternal[ ripples.Site.PipeIndexPositive ];
                    return manager.RenderSetup.MapClusterInPointToMachineInPoint( teEntry.X, teEntry.Y );
                }
                else if ( ripples.CachedCoordinateSystem == CoordinateSystem.Pixel ) {
                    var manager = MachineManager.LocalInternal[ ripples.Site.PipeIndexPositive ];
                    var setup = manager.RenderSetup;

                    return new Vector2( teEntry.X * setup.ClusterViewport.Width, teEntry.Y * setup.ClusterViewport.Height );
                }
                else if ( ripples.CachedCoordinateSystem == ( CoordinateSystem.Local | CoordinateSystem.Pixel ) ) {
                    var manager = MachineManager.LocalInternal[ ripples.Site.PipeIndexPositive ];
                    var setup = manager.RenderSetup;

                    var xy = setup.MapClusterInPointToMachineInPoint( teEntry.X, teEntry.Y );
                    return new Vector2( xy.X * setup.MachineViewport.Width, xy.Y * setup.MachineViewport.Height );
                }

                return Vector2.Zero;
            }

            public override void Validate(VRenderer renderer, VDevice device)
            {
                // handle blocking - if no other gesture handler has successfully handled the blocking
                if ((InvalidGroups & AbsGroup.Blocking) != 0) {
                    // When blocking is pending, every slot is released before the base validation
                    // runs, and each release sets IsActive to false.
                    ripples.RemoveAllTouches();
                }

                base.Validate(renderer, device);
            }


            protected override void Validate2(VRenderer renderer, VDevice device, bool manualBlocked)
            {
                // Since the output nodes are actually more involved to validate,
                // we do not call the base implementation here.

                if (!manualBlocked && (InvalidGroups & (AbsGroup.World | AbsGroup.View | AbsGroup.Projection | AbsGroup.Viewport | AbsGroup.RenderSetup | AbsGroup.Inactive)) != 0) {

                    // A free slot, or an inactive component, uses the parent world unchanged. An
                    // occupied slot is translated to its touch point.
                    if (ripples.__inactive || ActiveTouch == null) {
                        // set inactive world matrix
                        world = World.WorldMatrix;
                    }
                    else {
                        // update world matrix
                        UpdateWorld(device);
                    }

                    // validate inverse world matrix
                    if ((InvalidGroups & AbsGroup.InactiveWorld) != 0) {
                        // When the inactive world is invalid, the world is also marked as changed
                        // so dependants revalidate.
                        InvalidateWorld();
                    }
                }
            }

            private void UpdateWorld(VDevice device)
            {
                Vector3 origin;
                // The touch point is mapped onto the local XY plane. If that mapping fails, the
                // previous matrix is kept.
                if (MapTouchToLocalPlane(device, ActiveTouch.X, ActiveTouch.Y, MappingPlane.XY, out origin)) {
                    var world = World.WorldMatrix;
                    var translation = SlimDX.Matrix.Translation(origin);

                    // The result is translation times parent world, so with SlimDX's row-vector
                    // order the offset is applied in the parent's local space before the parent
                    // transform.
                    SlimDX.Matrix.Multiply(ref translation, ref world, out this.world);
                }
            }

            #region IAbsWorld Members


            /// <summary>
            /// Hides the inherited member so consumers get this slot's matrix, either the
            /// translated one or the copied parent world.
            /// </summary>
            public new SlimDX.Matrix WorldMatrix { get { return world; } }

            public GeoSystem GetGeoSystem
            {
                get { return World.GetGeoSystem; }
            }

            public void ApplyWorld(VDevice device)
            {
                // Sets the device's model-to-world transform from the slot's own matrix rather
                // than the parent's.
                device.GfxState.SetMs2Ws(ref world);
            }
            #endregion


            #region IAbsView
            SlimDX.Matrix IAbsView.ViewMatrix { get { return View.ViewMatrix; } }
            SlimDX.Vector3 IAbsView.ViewDirection { get { return View.ViewDirection; } }
            SlimDX.Vector3 IAbsView.ViewPosition { get { return View.ViewPosition; } }
            Matrix IAbsView.ViewOrigin { get { return View.ViewOrigin; } }
            /// <summary>
            /// When allowedSetup includes Use, the flags come from the render setup with default
            /// input. Otherwise allowedSetup is passed through unchanged.
            /// </summary>
            void IAbsView.ApplyView(VDevice device, RenderSetupManipulator allowedSetup)
            {
                Matrix m = View.ViewMatrix;
                if (allowedSetup.HasFlag(RenderSetupManipulator.Use))
                    device.SetTransformRef(TransformState.VIEW, RenderSetup.RenderSetupFlags(default(RenderSetupManipulator)), ref m);
                else
                    device.SetTransformRef(TransformState.VIEW, allowedSetup, ref m);

            }
            /// <summary>
            /// Asks the render setup, which belongs to the scan context, for the flags that apply.
            /// </summary>
            public RenderSetupManipulator RenderSetupFlags(RenderSetupManipulator currentFlags = default(RenderSetupManipulator))
            {
                return RenderSetup.RenderSetupFlags(currentFlags);
            }
            #endregion IAbsView


            #region IAbsProjection
            /// <summary>
            /// View, projection and viewport data are taken from the context objects unchanged.
            /// Only the world transform is specific to this node.
            /// </summary>
            Matrix IAbsProjection.GetProjectionMatrix(VDevice device, RenderSetupManipulator allowedSetup, Viewport? viewport)
            {
                return Projection.GetProjectionMatrix(device, allowedSetup, viewport);
            }

            void IAbsProjection.ApplyProjection(VDevice device, RenderSetupManipulator allowedSetup)
            {
                // The projection is built for this node's viewport, as resolved in device space.
                var m = Projection.GetProjectionMatrix(device, allowedSetup, GetViewport(device));
                device.SetTransformRef(TransformState.PROJECTION, RenderSetupFlags(), ref m);
            }

            #endregion IAbsProjection


            #region IAbsViewport Members

            public Viewport RootViewport
            {
                get { return Viewport.RootViewport; }
            }

            public Viewport ViewportD3D
            {
                get { return Viewport.ViewportD3D; }
            }

            /// <summary>
            /// Passes inClusterSpace through, so callers choose the space in which the viewport is
            /// reported.
            /// </summary>
            public Viewport GetViewport(Zalrafen.Kernel.Gfx.VDevice device, bool inClusterSpace = false)
            {
                return Viewport.GetViewport(device, inClusterSpace);
            }

            public void ApplyViewport(VDevice device)
            {
                Viewport.ApplyViewport(device);
            }

            /// <summary>
            /// Reads and writes go directly to the shared viewport, so a change here is visible to
            /// every node that uses that viewport.
            /// </summary>
            public bool Cleared
            {
                get
                {
                    return Viewport.Cleared;
                }
                set
                {
                    Viewport.Cleared = value;
                }
            }
            #endregion IAbsViewport Members

            #region IAbsRenderSetup Members

            /// <summary>
            /// Delegates to the viewport's layout engine.
            /// </summary>
            public LayoutEngine Layoutengine
            {
                get
                {
                    return this.Viewport.Layoutengine;
                }
            }

            #endregion

        }

        public ILinkList Out
        {
            // Returns the first link list, which is "Touch1" after construction, or null when no
            // lists exist.
            get { return this.LinkLists.Count > 0 ? this.LinkLists[ 0 ] : null; }
        }

        public OptimzationBanReason GetReason()
        {
            // Reports a fixed reason that keeps optimisation away from this component.
            return OptimzationBanReason.HierarchyLogic;
        }

        protected override AbsNodeBase CreateAbsNode()
        {
            // Passes the current scan index, so each node records the position at which it was
            // created.
            return new ABS( this, index );
        }

        /// <summary>
        /// Holds -1 when no scan is in progress. During a scan it counts the link lists already
        /// visited.
        /// </summary>
        private int index = -1;
        protected override bool AbsScanDown(AbsTree tree, AbsScanContext context, int depth)
        {
            // A new tree means any nodes from an earlier tree are stale, so every touch is
            // released before new slot nodes are created.
            if (lastAbsTreeSwitcher != tree) {
                RemoveAllTouches();

                // reset tree manager
                this.treeGeneration = tree.Generation;
                this.lastAbsTreeSwitcher = tree;

                // reset sequence
                this.index = 0;

                for (int i = 0; i < LinkLists.Count; i++) {
                    // Assumes one link list per slot in the same order. The nodes returned by the
                    // scan become the slot nodes that AddTouch and RemoveTouch use.
                    touchPropertySets[i].AbsNode = AbsScan(tree, context, depth + 1) as ABS;
                }

                return true;
            }
            else {
                // Advances to the next link list. The first re-entry makes index 1 and scans the
                // targets of list 0.
                this.index++;

                bool hasValidEntry = false;
                ILinkList list = LinkLists[ index - 1 ];
                var count = list.Count;
                if (count > 0) {
                    for (int i = 0; i < count; i++) {
                        // if one targetnode can be validated, return true
                        hasValidEntry = true;
                        list[ i ].Target.AbsScan(tree, context, depth + 1);
                    }
                }

                // After the last list, the state is reset, so the next call with this tree is
                // treated as a new tree. With five lists, the fifth re-entry restores -1.
                if (this.index >= LinkLists.Count) {
                    this.index = -1;
                    this.lastAbsTreeSwitcher = null;
                }

                return hasValidEntry;
            }
        }

        /// <summary>
        /// Reports the gesture as active whether or not any touch is tracked.
        /// </summary>
        public override bool IsGestureActive
        {
            get
            {
                // always active
                return true;
            }
        }

        protected override void OnGestureReset()
        {
            // Adds no reset of its own. Tracked touches stay in their slots unless blocking or a
            // tree change releases them.
            base.OnGestureReset();
        }
    }
}
