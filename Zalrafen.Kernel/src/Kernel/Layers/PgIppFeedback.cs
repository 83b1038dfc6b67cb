/*
 * Builds a feedback post-process step: when Amount is above zero, it appends a Blend tail to the
 * IppBuilder and passes it the amount, feedback, gain, drain and the combined scale, offset and
 * rotation settings. Each setting lives in a V* value object made in CreateMembers. Serialize and
 * Deserialize persist these objects in one fixed order behind a version number. The Reset and
 * Clear group methods only raise flags. Two texture-handle arrays are handed back to the engine by
 * Cleanup on Dispose, on finalization and when a runlevel exit reaches this object through
 * IRunlevel.
 */
using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.Runtime.Serialization;
using System.Drawing;
using System.Drawing.Design;

using Zalrafen.Kernel.Gfx;
using Zalrafen.Kernel.Engine;
using Zalrafen.Kernel.CModel;
using Zalrafen.Kernel.Sys;
using Zalrafen.Kernel.IO;

namespace Zalrafen.Kernel.Layers
{
    [MetaData()]
    public class PgIppFeedback : PgIppEffect, IRunlevel
    {
        #region Standard Preset Properties

        internal static readonly IEnumerable<PropertyGroupPreset> PRESETS = new PropertyGroupPreset[]
        {
        };

        #endregion

        #region Constructor

        /// <summary>
        /// Registering with Runlevels is what makes the IRunlevel members below take effect;
        /// Deserialize registers again in the same way.
        /// </summary>
        public PgIppFeedback(IGroupProperty groupProperty, PropertyGroupPreset preset)
            : base(groupProperty, preset)
        {
            Runlevels.Register(this);
        }

        /// <summary>
        /// The finalizer also releases the textures in case Dispose is never called. Cleanup nulls
        /// each array after recycling it, so a later call finds nothing and recycles no handle
        /// twice.
        /// </summary>
        ~PgIppFeedback()
        {
            Cleanup();
        }

        /// <summary>
        /// Textures are released before the base class disposes, whatever the value of disposing.
        /// </summary>
        protected override void Dispose(Boolean disposing)
        {
            Cleanup();
            base.Dispose(disposing);
        }

        #endregion

        /////////////////////////////////////////////////////////////////////////////

        #region Member Properties
        protected VSingle _Amount;
        /// <summary>
        /// Each V* field holds the live value behind the public property of the same name; those
        /// properties only forward to Value and SetValue.
        /// </summary>
        protected VSingle _Feedback;
        protected VBoolean _HighQuality;
        protected VSingle _OffsetX;
        protected VSingle _OffsetY;
        protected VSingle _ScaleX;
        protected VSingle _ScaleY;
        protected VSingle _ScaleAll;
        protected VSingle _Rotation;
        protected VSingle _Gain;
        protected VSingle _Drain;
        protected VColor _Tint;
        /// <summary>
        /// InvokeMethod tells these two group methods apart from others by reference equality
        /// against these fields.
        /// </summary>
        private VGroupMethod _Reset;
        private VGroupMethod _Clear;
        #endregion

        #region Public Properties

        public override string StaticName
        {
            get { return DN; }
        }

        public override string DisplayName
        {
            get { return ""; }
        }

        public override PgIppEffect.EffectFlag EffectFlags
        {
            // The two flags are OR-ed, so the effect reports both NeedMargin and LimitedCluster.
            get { return (PgIppEffect.EffectFlag.NeedMargin) | PgIppEffect.EffectFlag.LimitedCluster; }
        }

        /// <summary>
        /// Transparency of the added frame
        /// </summary>
        [Sort(10, 1)]
        [DefaultValue(100.0f)]
        [MinMax(0f, 100f, 0.1f)]
        [Percentage()]
        public float Amount { get { return _Amount.Value; } set { _Amount.SetValue(value); } }

        /// <summary>
        /// Feedback Damping Value
        /// </summary>
        [Sort(11, 1)]
        [DefaultValue(0.95f)]
        [MinMax(0f, 1f, 0.0002f)]
        public float Feedback { get { return _Feedback.Value; } set { _Feedback.SetValue(value); } }

        /// <summary>
        /// Gain of the previous frame (transparency or opacity)
        /// </summary>
        [Sort(31, 3)]
        [DefaultValue(1.0f)]
        [MinMax(0f, 4f, 0.001f)]
        public float Gain { get { return _Gain.Value; } set { _Gain.SetValue(value); } }

        /// <summary>
        /// Drain of the transparent corners
        /// </summary>
        [Sort(32, 3)]
        [DefaultValue(0.0f)]
        [MinMax(0f, 1f, 0.001f)]
        public float Drain { get { return _Drain.Value; } set { _Drain.SetValue(value); } }

        /// <summary>
        /// Tint of the previous frame
        /// </summary>
        [Sort(33, 3)]
        [DefaultValue(typeof(Color), "White")]
        public Color Tint { get { return _Tint.Value; } set { _Tint.SetValue(value); } }


        /// <summary>
        /// Transform of the previous frame (scale)
        /// </summary>
        [Sort(23, 2)]
        [DefaultValue(100.0f)]
        [MinMax(-3.4028235E+38f, 3.4028235E+38f, 0.1f)]
        [Percentage()]
        public float ScaleX { get { return _ScaleX.Value; } set { _ScaleX.SetValue(value); } }

        /// <summary>
        /// Transform of the previous frame (scale)
        /// </summary>
        [Sort(24, 2)]
        [DefaultValue((float)100)]
        [MinMax(-3.4028235E+38f, 3.4028235E+38f, 0.1f)]
        [Percentage()]
        public float ScaleY { get { return _ScaleY.Value; } set { _ScaleY.SetValue(value); } }

        /// <summary>
        /// Transform of the previous frame (scale uniform)
        /// </summary>
        [Sort(25, 2)]
        [DefaultValue((float)100)]
        [MinMax(-3.4028235E+38f, 3.4028235E+38f, 0.1f)]
        [Percentage()]
        public float ScaleAll { get { return _ScaleAll.Value; } set { _ScaleAll.SetValue(value); } }


        /// <summary>
        /// Transform of the previous frame (offset)
        /// </summary>
        [Sort(21, 2)]
        [DefaultValue(0.0f)]
        [MinMax(-3.4028235E+38f, 3.4028235E+38f, 0.001f)]
        public float OffsetX { get { return _OffsetX.Value; } set { _OffsetX.SetValue(value); } }
        /// <summary>
        /// Transform of the previous frame (offset)
        /// </summary>
        [Sort(22, 2)]
        [DefaultValue(0.0f)]
        [MinMax(-3.4028235E+38f, 3.4028235E+38f, 0.001f)]
        public float OffsetY { get { return _OffsetY.Value; } set { _OffsetY.SetValue(value); } }

        /// <summary>
        /// Transform of the previous frame (rotation Z-Axis only)
        /// </summary>
        [Sort(26, 2)]
        [DefaultValue(0.0f)]
        [MinMax(-3.4028235E+38f, 3.4028235E+38f, 0.1f)]
        public float Rotation { get { return _Rotation.Value; } set { _Rotation.SetValue(value); } }

        /// <summary>
        /// Use temporary higher accuracy textures that can contain more gamma
        /// </summary>
        [Sort(12, 1)]
        [DefaultValue(false)]
        public bool HighQuality { get { return _HighQuality.Value; } set { _HighQuality.SetValue(value); } }


        /// <summary>
        /// Offers a "None" choice or a nested PgIppFeedbackDistortion group; its value is kept in
        /// _Distortion, declared just below.
        /// </summary>
        [Sort(100, 5)]
        [PropertyGroupOption("None", new Type[] { typeof(PgIppFeedbackDistortion) })]
        public PgIppFeedbackDistortion Distortion
        {
            get { return _Distortion.Value; }
            set { _Distortion.SetValue(value); }
        }
        protected VGroupProperty<PgIppFeedbackDistortion> _Distortion;

        #endregion


        /////////////////////////////////////////////////////////////////////////////

        #region Serialization
        protected override void CreateMembers()
        {
            base.CreateMembers();

            // These start values must stay equal to the DefaultValue attributes above: for example
            // 100 for Amount and the scales, 0.95 for Feedback, 1 for Gain and White for Tint.
            _Amount = new VSingle(BGroup.A, Component, 100.0f);
            _Feedback = new VSingle(BGroup.A, Component, 0.95f);
            _HighQuality = new VBoolean(BGroup.A, Component, false);
            _OffsetX = new VSingle(BGroup.A, Component, 0.0f);
            _OffsetY = new VSingle(BGroup.A, Component, 0.0f);
            _ScaleX = new VSingle(BGroup.A, Component, 100.0f);
            _ScaleY = new VSingle(BGroup.A, Component, 100.0f);
            _ScaleAll = new VSingle(BGroup.A, Component, 100.0f);
            _Rotation = new VSingle(BGroup.A, Component, 0.0f);
            _Gain = new VSingle(BGroup.A, Component, 1.0f);
            _Drain = new VSingle(BGroup.A, Component, 0.0f);
            _Tint = new VColor(BGroup.A, Component, Color.White);

            // The distortion group gets this effect as its owner, unlike the plain values, which
            // take Component.
            _Distortion = new VGroupProperty<PgIppFeedbackDistortion>(this, BGroup.A);

            // Reset and Clear are both placed in group 4.
            _Reset = new VGroupMethod(this, "Reset", false, "*") { Group = 4 };
            _Clear = new VGroupMethod(this, "Clear", false, "*") { Group = 4 };
        }

        protected override void Serialize(ISerializer serializer, StreamingContext context)
        {
            base.Serialize(serializer, context);

            // Version 1 follows the base class data, and Deserialize reads the same version at the
            // same point.
            serializer.WriteVersion(1);

            // This write order is the file format. Deserialize must read in exactly the same
            // order, or a cast such as (VBoolean) would be applied to the wrong object and fail. A
            // new member goes at the end of both lists.
            serializer.Write(_Amount);
            serializer.Write(_Feedback);
            serializer.Write(_HighQuality);
            serializer.Write(_OffsetX);
            serializer.Write(_OffsetY);
            serializer.Write(_ScaleX);
            serializer.Write(_ScaleY);
            serializer.Write(_ScaleAll);
            serializer.Write(_Rotation);
            serializer.Write(_Gain);
            serializer.Write(_Drain);
            serializer.Write(_Tint);
            serializer.Write(_Distortion);

            serializer.Write(_Reset);
            serializer.Write(_Clear);
        }

        protected override void Deserialize(IDeserializer deserializer, StreamingContext context)
        {
            base.Deserialize(deserializer, context);

            deserializer.ReadVersion(1);

            _Amount = (VSingle)deserializer.ReadObject();
            _Feedback = (VSingle)deserializer.ReadObject();
            _HighQuality = (VBoolean)deserializer.ReadObject();
            _OffsetX = (VSingle)deserializer.ReadObject();
            _OffsetY = (VSingle)deserializer.ReadObject();
            _ScaleX = (VSingle)deserializer.ReadObject();
            _ScaleY = (VSingle)deserializer.ReadObject();
            _ScaleAll = (VSingle)deserializer.ReadObject();
            _Rotation = (VSingle)deserializer.ReadObject();
            _Gain = (VSingle)deserializer.ReadObject();
            _Drain = (VSingle)deserializer.ReadObject();
            _Tint = (VColor)deserializer.ReadObject();
            _Distortion = (VGroupProperty<PgIppFeedbackDistortion>)deserializer.ReadObject();

            _Reset = (VGroupMethod)deserializer.ReadObject();
            _Clear = (VGroupMethod)deserializer.ReadObject();

            // Runlevel registration is repeated here, matching the constructor.
            Runlevels.Register(this);

            // A loaded effect ends with ClearFlag raised, the same state the field starts in.
            ClearFlag = true;
        }
        #endregion

        /////////////////////////////////////////////////////////////////////////////
        #region Methods

        public override void InvokeMethod(VGroupMethod method, object sender, EventArgs e, IRenderItem renderItem, MethodCalledEventHandler MethodCalled)
        {
            // Reset and Clear only set their flags and return without calling the base class. Any
            // other method is passed on to PgIppEffect.
            if (method == _Reset)
            {
                ResetFlag = true;
                return;
            }
            else if (method == _Clear)
            {
                ClearFlag = true;
                return;
            }
            base.InvokeMethod(method, sender, e, renderItem, MethodCalled);
        }

        /// <summary>
        /// ClearFlag starts true. It is raised again by the Clear method and after Deserialize, and
        /// ResetFlag is raised by the Reset method.
        /// </summary>
        private Boolean ClearFlag = true;
        private Boolean OverrideAmount;
        private Boolean ResetFlag;
        private Boolean NeedResetAfterAmountChange;

        /// <summary>
        /// Cleanup returns every handle in these arrays to the engine through
        /// EngineApi.RecycleTexture.
        /// </summary>
        private TextureHandle[] RecycleTex;
        private TextureHandle[] LastFrameTex;

        /// <summary>
        /// Cleanup can be called any number of times. It runs from the finalizer, from Dispose and
        /// from IRunlevel.OnExit, and each array is skipped when null.
        /// </summary>
        private void Cleanup()
        {
            if (RecycleTex != null)
            {
                foreach (var r in RecycleTex)
                    EngineApi.RecycleTexture(r);
                RecycleTex = null;
            }

            if (LastFrameTex != null)
            {
                foreach (var l in LastFrameTex)
                    EngineApi.RecycleTexture(l);
                LastFrameTex = null;
            }
        }

        #endregion

        /////////////////////////////////////////////////////////////////////////////
        #region Internal

        /// <summary>
        /// Blends the previous output, scaled, moved and turned by the transform settings, back
        /// over the current frame: Feedback weighs the previous output, Gain and Drain its colour.
        /// </summary>
        protected override void CreateIPPInternal(IppBuilder ippBuilder, LayoutEngine layout, Action prepare)
        {
            // A new Blend tail is made first, and the current builder node then configures it
            // through TailBlend.
            var b = ippBuilder.NewTail(IppProcessType.Blend);
            // Amount is a percentage and is passed as 0 to 1, so 100 becomes 1. Each axis scale is
            // its own percentage times ScaleAll divided by 10000: ScaleX 150 and ScaleAll 50 give
            // 150 × 50 / 10000 = 0.75. Offsets and Rotation are passed as they are.
            ippBuilder.Current.TailBlend(b, Amount / 100f, Feedback, Gain, Drain,
                new Vector2(ScaleX * ScaleAll / 10000f, ScaleY * ScaleAll / 10000f), new Vector2(OffsetX, OffsetY), Rotation);
        }

        protected override bool WantCreateIPP
        {
            // With Amount at 0, its MinMax lower bound, no feedback step is built at all.
            get { return Amount > 0; }
        }

        #endregion

        #region IRunlevel Members

        void IRunlevel.OnInit(Runlevel level)
        {
        }

        /// <summary>
        /// Leaving the runlevel releases both texture arrays, and the method returns false.
        /// </summary>
        bool IRunlevel.OnExit(Runlevel level)
        {
            Cleanup();
            return false;
        }

        Runlevel IRunlevel.Filter
        {
            // Reports ScreenSize as this effect's runlevel filter.
            get { return Runlevel.ScreenSize; }
        }

        RunlevelPriority IRunlevel.Priority
        {
            get { return RunlevelPriority.Normal; }
        }

        #endregion
    }
}
