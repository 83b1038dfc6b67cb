/*
 * Adds a delay effect to the image post-processing chain. When both Amount and Frames are above
 * zero, CreateIPPInternal appends a blend tail that mixes an earlier frame into the current one.
 * Amount and Frames live in value objects built by CreateMembers, and the serialization pair
 * writes and reads them in a fixed order. Cleanup returns the texture handles held in Queue to the
 * engine. It runs on dispose, on finalization, on exit from the screen-size runlevel and whenever
 * the effect switches itself off.
 */
using System;
using System.Collections.Generic;
using System.Runtime.Serialization;
using System.ComponentModel;
using System.Diagnostics.CodeAnalysis;

using Zalrafen.Kernel.CModel;
using Zalrafen.Kernel.Gfx;
using Zalrafen.Kernel.IO;
using Zalrafen.Kernel.Sys;
using Zalrafen.Kernel.Engine;
using Zalrafen.Utilities;

namespace Zalrafen.Kernel.Layers
{
    [MetaData]
    public class PgIppDelay : PgIppEffect, IRunlevel
    {
        public override string StaticName { get { return DN; } }
        public override string DisplayName { get { return ""; } }

        public override EffectFlag EffectFlags { get { return EffectFlag.None; } }

        /// <summary>
        /// Blend strength as a percentage. CreateIPPInternal maps the 0 to 100 range to a 0 to 1
        /// weight.
        /// </summary>
        protected VSingle _Amount;
        [Sort(10, 1)]
        [DefaultValue(100.0f)]
        [MinMax(0.0f, 100.0f, 0.1f)]
        [Percentage]
        public float Amount { get { return _Amount.Value; } set { _Amount.SetValue(value); } }

        /// <summary>
        /// How many frames back the blended frame lies. A value of zero switches the effect off
        /// through WantCreateIPP.
        /// </summary>
        protected VInt32 _Frames;
        [Sort(20, 2)]
        [DefaultValue(1)]
        [MinMax(0, 15)]
        public int Frames { get { return _Frames.Value; } set { _Frames.SetValue(value); } }

        private const int MaxFrames = 16;

        private TextureHandle[][] Queue;

        private bool ResetQueue;

        internal static readonly IEnumerable<PropertyGroupPreset> PRESETS = new PropertyGroupPreset[] {
		};

        #region Constructor/Destructor

        public PgIppDelay(IGroupProperty groupProperty, PropertyGroupPreset preset)
            : base(groupProperty, preset)
        {
            Runlevels.Register(this);
        }

        ~PgIppDelay()
        {
            Cleanup();
        }

        protected override void Dispose(bool disposing)
        {
            Cleanup();
            base.Dispose(disposing);
        }

        #endregion

        protected override void CreateMembers()
        {
            base.CreateMembers();

            // These initial values of 100 and 1 match the DefaultValue attributes on Amount and
            // Frames.
            _Amount = new VSingle(Zalrafen.Kernel.CModel.BGroup.A, Component, 100.0f);
            _Frames = new VInt32(Zalrafen.Kernel.CModel.BGroup.A, Component, 1);

        }

        #region Serialization

        protected override void Serialize(ISerializer serializer, StreamingContext context)
        {
            base.Serialize(serializer, context);

            // Deserialize reads Amount and then Frames after ReadVersion(1), so any change to this
            // order or version must be made there as well.
            serializer.WriteVersion(1);

            serializer.Write(_Amount);
            serializer.Write(_Frames);
        }

        protected override void Deserialize(IDeserializer deserializer, StreamingContext context)
        {
            base.Deserialize(deserializer, context);

            deserializer.ReadVersion(1);

            _Amount = (VSingle)deserializer.ReadObject();
            _Frames = (VInt32)deserializer.ReadObject();

            // Registered here as in the constructor, so a restored instance also receives runlevel
            // callbacks.
            Runlevels.Register(this);
        }

        #endregion

        private void DeviceLostHandler(object sender, EventArgs e)
        {
            Cleanup();
        }

        private void Cleanup()
        {

            // The handles in each non-null slot are recycled before Queue is set to null, so a
            // later call finds nothing and returns at once.
            if(Queue != null)
            {
                for(int i = 0; i <= MaxFrames; i++)
                {
                    if(Queue[i] != null)
                    {
                        foreach(TextureHandle th in Queue[i])
                            EngineApi.RecycleTexture(th);
                    }
                }

                Queue = null;
            }
        }

        /// <summary>
        /// Blends the frame Frames frames back over the current frame by Amount.
        /// </summary>
        protected override void CreateIPPInternal(IppBuilder ippBuilder, LayoutEngine layout, Action prepare)
        {
            var b = ippBuilder.NewTail(IppProcessType.Blend);
            // Amount becomes a clamped fraction: 50 gives 0.5, 150 gives 1, and any negative value
            // gives 0.
            ippBuilder.Current.TailBlend(b, Frames, Math.Max(0f, Math.Min(1f, Amount / 100f)));
        }

        protected override bool WantCreateIPP
        {
            get
            {
                // When the effect is off, the check also releases the queued textures straight
                // away instead of keeping them until dispose.
                bool want = Amount > 0 && Frames > 0;

                if(!want)
                    Cleanup();

                return want;
            }
        }

        #region IRunlevel Members

        void IRunlevel.OnInit(Runlevel level)
        {
        }

        bool IRunlevel.OnExit(Runlevel level)
        {
            Cleanup();
            // Returning false is the only exit result; the queued textures are freed first.
            return false;
        }

        /// <summary>
        /// Limits the callbacks to the ScreenSize runlevel.
        /// </summary>
        Runlevel IRunlevel.Filter { get { return Runlevel.ScreenSize; } }
        RunlevelPriority IRunlevel.Priority { get { return RunlevelPriority.Normal; } }

        #endregion
    }
}
