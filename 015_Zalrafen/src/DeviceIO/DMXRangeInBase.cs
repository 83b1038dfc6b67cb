/*
 * Reads a block of consecutive DMX input channels into read-only integer outputs. DMXRangeInBase
 * acquires a range from the resource manager in the same way as the output nodes, keyed by start
 * channel and ChannelCount. On each CaptureTrigger pass it calls a static CAPTURE guard, which
 * runs the driver capture once per renderer round trip and caches the result. When that result is
 * true, the subclass copies the captured values into its outputs through CheckNewValues, and any
 * reported change adds the Output group to the returned groups. DMXRangeIn1 and DMXRangeIn2 fix
 * the count at one and two channels.
 */
using System;
using Zalrafen.Kernel.Gfx;
using Zalrafen.Kernel.CModel;
using System.ComponentModel;
using System.Runtime.Serialization;
using Zalrafen.Kernel.IO;
using Zalrafen.Kernel;
using System.Drawing.Design;
using Zalrafen.DeviceIO.DMX;

namespace Zalrafen.DeviceIO
{
    /// <summary>
    /// Base for DMX input nodes. Subclasses supply ChannelCount and CheckNewValues, which copies
    /// captured values into their outputs and reports whether to flag Output.
    /// </summary>
    [System.ComponentModel.EditorBrowsable(System.ComponentModel.EditorBrowsableState.Never)]
    [Serializable()]
    [Category("I/O")]
    [VToolBoxItem("DMX In", "", "Icons.DMX_IN.png", "Zalrafen.Nodes.Design", ParentItem = typeof(DMXRangeInOutBase), BaseItem = typeof(DMXRangeInOutBase))]
    [ClassIcon("Icons.DMX_IN.png", "Zalrafen.Nodes.Design")]
    public abstract class DMXRangeInBase : DMXRangeInOutBase, IValueGenerator
    {
        #region fields / properties

        /// <summary>
        /// Start channel, tied to CreatePrecondition, the group under which ValidateComponent2
        /// requests the range.
        /// </summary>
        protected VInt32 _Channel;

        [Category("DMX")]
        [MinMax(0, 4095)]
        [DefaultValue(0)]
        [VBindable]
        public int Channel
        {
            get { return _Channel.Value; }
            set { _Channel.SetValue(value); }
        }
        private VResDMXRange resRange = null;

        /// <summary>
        /// Number of channels read, used as the range length in PS.
        /// </summary>
        protected abstract int ChannelCount { get; }
        protected abstract bool CheckNewValues(DMX.Range range);

        protected override BGroup InputGroups
        {
            get { return BGroup.CreatePrecondition | BGroup.CaptureTrigger; }
        }

        /// <summary>
        /// The last round trip captured and, below it, the driver's result for that round trip.
        /// Both are static, so all input nodes share them.
        /// </summary>
        private static uint ROUNDTRIP = uint.MaxValue;
        private static bool lastResult = false;
        /// <summary>
        /// Calls DMX.Driver.Capture only on the first call of a round trip and returns the cached
        /// result to later callers in that round trip. If Capture throws, the round trip is still
        /// recorded and lastResult keeps its earlier value.
        /// </summary>
        internal static bool CAPTURE(uint roundTrip)
        {
            if (ROUNDTRIP != roundTrip)
            {
                try
                {
                    ROUNDTRIP = roundTrip;
                    lastResult = DMX.Driver.Capture();
                }
                catch { }
            }
            return lastResult;
        }

        public struct PS
        {
            public int Channel;
            public int Length;
            public PS(int Channel, int Length)
            {
                this.Channel = Channel;
                this.Length = Length;
            }
            public override string ToString()
            {
                return string.Format("Channel {0} - {1}", Channel, Channel + Length - 1);
            }
        }
        
        /// <summary>
        /// Works the same way as the output generator: it disposes a reused range, adds a new one,
        /// and on failure logs the error and leaves a null range.
        /// </summary>
        public class RG : IResourceGenerator
        {
            public VResource GenerateResource(IVComponent creator, VResourceManager manager, VResource reuse, ValueType parameterSet, VDevice device)
            {
                PS P = (PS)parameterSet;
                DMX.Range dmx = null;
                try
                {
                    if (reuse != null && reuse.IsValid)
                        ((VResDMXRange)reuse).Range.Dispose();
                    dmx = DMX.Driver.Ranges.Add(P.Channel, P.Length);
                }
                catch (Exception ex)
                {
                    VLog.Error("DMXRange", "Failed to aquire DMX Range.", ex);
                }

                if (reuse == null)
                    return new VResDMXRange(manager, dmx);
                ((VResDMXRange)reuse).SetRange(dmx);
                return reuse;
            }

            public static RG SINGLETON = new RG();
        }
        
        #endregion

        #region IGeneratorComponent Members
        #region ValidateComponent
        /// <summary>
        /// Acquires the range under CreatePrecondition. Then, under CaptureTrigger, it reads values
        /// and may add Output to the returned groups.
        /// </summary>
        protected override BGroup ValidateComponent2(VRenderer renderer, VDevice device, BGroup groups)
        {
            if ((groups & BGroup.CreatePrecondition) != 0)
            {
                resRange = (VResDMXRange)renderer.ResourceManager.GetResource(this, resRange, RG.SINGLETON, new PS(_Channel.Value, ChannelCount));
            }

            if ((groups & BGroup.CaptureTrigger) != 0)
            {
                if (CAPTURE(renderer.RoundTrip))
                {
                    // CheckNewValues reads the range before this pass's Range.Capture call below.
                    // A null resource gives a null range, for which both subclasses return false.
                    if (CheckNewValues(resRange != null ? resRange.Range : null))
                        groups |= BGroup.Output;
                }

                // Runs whenever a range exists, whether or not the driver capture returned true.
                if (resRange != null && resRange.Range != null)
                    resRange.Range.Capture();
            }

            return groups;
        }
        #endregion
        #endregion


        #region ISimpleSerializer-Members
        protected override void Serialize(ISerializer serializer, StreamingContext context)
        {
            base.Serialize(serializer, context);
            serializer.WriteVersion(1);
            serializer.Write(_Channel);
        }
        
        protected override void Deserialize(IDeserializer deserializer, StreamingContext context)
        {
            base.Deserialize(deserializer, context);
            deserializer.ReadVersion(1);
            _Channel = (VInt32)deserializer.ReadObject();
        }
        #endregion

        public DMXRangeInBase(VSite site, string name)
            : base(site, name)
        {
            _Channel = new VInt32(BGroup.CreatePrecondition, this);
        }

    }


    [Serializable()]
    [VToolBoxItem("DMX In Range 1", "", "Icons.DMX_IN.png", "Zalrafen.Nodes.Design", ParentItem = typeof(DMXRangeInBase), BaseItem = typeof(DMXRangeInBase))]
    [Category("I/O")]
    [ClassIcon("Icons.DMX_IN.png", "Zalrafen.Nodes.Design")]
    [System.ComponentModel.EditorBrowsable(System.ComponentModel.EditorBrowsableState.Never)]
    public class DMXRangeIn1 : DMXRangeInBase, IValueGenerator
	{
        #region fields / properties
        private VInt32 _Value0;

        protected override int ChannelCount
        {
            get { return 1; }
        }

        /// <summary>
        /// Read-only output. Its only writer here is CheckNewValues, and it is created with the
        /// Output group.
        /// </summary>
        [Category("Value")]
        [VBindable(VBindableSupport.Read)]
        public int Value0
        {
            get { return _Value0.Value; }
        }
        
        #endregion

        #region ISimpleSerializer-Members
        /// <summary>
        /// Saves the last captured value after the base data; Deserialize reads it back in the same
        /// order.
        /// </summary>
        protected override void Serialize(ISerializer serializer, StreamingContext context)
        {
            base.Serialize(serializer, context);
            serializer.WriteVersion(1);
            serializer.Write(_Value0);
        }
        
        protected override void Deserialize(IDeserializer deserializer, StreamingContext context)
        {
            base.Deserialize(deserializer, context);
            deserializer.ReadVersion(1);
            _Value0 = (VInt32)deserializer.ReadObject();

        }
        #endregion


        /// <summary>
        /// Returns what SetValue returns for the captured value at offset 0. A null range yields
        /// false and leaves Value0 as it was.
        /// </summary>
        protected override bool CheckNewValues(DMX.Range range)
        {
            if (range != null)
            {
                bool result = false;
                result |= _Value0.SetValue(range.GetCaptureValue(0));
                return result;
            }
            return false;
        }

        public DMXRangeIn1(VSite site, string name)
            : base(site, name)
        {
            _Value0 = new VInt32(BGroup.Output, this);
        }
	}



    /// <summary>
    /// Two-channel input node that reads Channel and Channel + 1 into Value0 and Value1.
    /// </summary>
    [Serializable()]
    [VToolBoxItem("DMX In Range 2", "", "Icons.DMX_IN.png", "Zalrafen.Nodes.Design", ParentItem = typeof(DMXRangeInBase), BaseItem = typeof(DMXRangeInBase))]
    [Category("I/O")]
    [ClassIcon("Icons.DMX_IN.png", "Zalrafen.Nodes.Design")]
    [System.ComponentModel.EditorBrowsable(System.ComponentModel.EditorBrowsableState.Never)]
    public class DMXRangeIn2 : DMXRangeInBase, IValueGenerator
    {
        #region fields / properties
        private VInt32 _Value0;
        private VInt32 _Value1;

        protected override int ChannelCount
        {
            get { return 2; }
        }

        [Category("Value")]
        [VBindable(VBindableSupport.Read)]
        public int Value0
        {
            get { return _Value0.Value; }
        }

        [Category("Value")]
        [VBindable(VBindableSupport.Read)]
        public int Value1
        {
            get { return _Value1.Value; }
        }
        
        #endregion

        #region ISimpleSerializer-Members
        protected override void Serialize(ISerializer serializer, StreamingContext context)
        {
            base.Serialize(serializer, context);
            serializer.WriteVersion(1);
            serializer.Write(_Value0);
            serializer.Write(_Value1);
        }
        
        protected override void Deserialize(IDeserializer deserializer, StreamingContext context)
        {
            base.Deserialize(deserializer, context);
            deserializer.ReadVersion(1);
            _Value0 = (VInt32)deserializer.ReadObject();
            _Value1 = (VInt32)deserializer.ReadObject();

        }
        #endregion


        protected override bool CheckNewValues(DMX.Range range)
        {
            if (range != null)
            {
                bool result = false;
                // Uses |= rather than || so both SetValue calls always run. For example, if Value0
                // returns false and Value1 returns true, the result is true and both values have
                // been set.
                result |= _Value0.SetValue(range.GetCaptureValue(0));
                result |= _Value1.SetValue(range.GetCaptureValue(1));
                return result;
            }
            return false;
        }
        
        /// <summary>
        /// Both outputs use the Output group, which is the group ValidateComponent2 adds when
        /// CheckNewValues returns true.
        /// </summary>
        public DMXRangeIn2(VSite site, string name)
            : base(site, name)
        {
            _Value0 = new VInt32(BGroup.Output, this);
            _Value1 = new VInt32(BGroup.Output, this);
        }
    }
}
