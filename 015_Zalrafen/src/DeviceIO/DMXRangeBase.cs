/*
 * Drives a block of consecutive DMX output channels from bindable integer values. DMXRangeBase
 * asks the renderer's resource manager for a DMX range covering Channel through Channel +
 * ChannelCount - 1, using the RG generator and a PS key. The subclasses DMXRange1 to DMXRange4 fix
 * ChannelCount and write their clamped values into that range. During ValidateComponent2 the steps
 * run in a set order: acquire the range, fill it, then trigger the driver send. The static SEND
 * guard is shared by all instances, so the driver sends at most once per renderer round trip
 * however many output nodes are validated.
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
    /// Base for DMX output nodes. Subclasses supply ChannelCount, which sets how many channels the
    /// range spans, and SetRange, which writes their values into it. The input groups combine
    /// CreatePrecondition, OrderRenderContent and Image, which are the three groups
    /// ValidateComponent2 acts on.
    /// </summary>
    [System.ComponentModel.EditorBrowsable(System.ComponentModel.EditorBrowsableState.Never)]
    [Serializable()]
    [Category("I/O")]
    [VToolBoxItem("DMX Out", "", "Icons.DMXRange.png", "Zalrafen.Nodes.Design", ParentItem = typeof(DMXRangeInOutBase), BaseItem = typeof(DMXRangeInOutBase))]
    [ClassIcon("Icons.DMXRange.png", "Zalrafen.Nodes.Design")]
    public abstract class DMXRangeBase : DMXRangeInOutBase, IValueGenerator
    {
        #region fields / properties

        /// <summary>
        /// Start channel of the range. It is created in the constructor with the CreatePrecondition
        /// group, the group under which ValidateComponent2 requests the range with the current
        /// channel. The value fields in the subclasses use OrderRenderContent instead.
        /// </summary>
        protected VInt32 _Channel;

        /// <summary>
        /// The attributes give the editor a 0 to 4095 range and a default of 0. The setter does no
        /// clamping of its own; it hands the value to the VInt32.
        /// </summary>
        [Category("DMX")]
        [MinMax(0, 4095)]
        [DefaultValue(0)]
        [VBindable]
        public int Channel
        {
            get { return _Channel.Value; }
            set { _Channel.SetValue(value); }
        }
        /// <summary>
        /// Range resource held across validations. It is passed back to GetResource as the reuse
        /// candidate and stays null until the first CreatePrecondition pass.
        /// </summary>
        private VResDMXRange resRange = null;

        /// <summary>
        /// Number of consecutive channels to claim, used as PS.Length. For example, a start of 10
        /// with a count of 3 claims channels 10, 11 and 12.
        /// </summary>
        protected abstract int ChannelCount { get; }
        /// <summary>
        /// Called with the acquired range to copy this node's values into it, using indexes from 0
        /// relative to Channel.
        /// </summary>
        protected abstract void SetRange(DMX.Range range);

        protected override BGroup InputGroups
        {
            get { return BGroup.CreatePrecondition | BGroup.OrderRenderContent | BGroup.Image; }
        }

        /// <summary>
        /// Round trip number of the last send. Because it is static, every DMXRangeBase instance
        /// shares it. It starts at uint.MaxValue, so the first round trip that uses any other
        /// number sends.
        /// </summary>
        private static uint ROUNDTRIP = uint.MaxValue;
        /// <summary>
        /// Triggers DMX.Driver.Send once per renderer round trip. Example: three output nodes
        /// validated in round trip 7 all call SEND(7); the first stores 7 and sends, and the other
        /// two see 7 and return.
        /// </summary>
        internal static void SEND(uint roundTrip)
        {
            if (ROUNDTRIP != roundTrip)
            {
                try
                {
                    // The round trip is stored before Send runs, so if Send throws, the exception
                    // is swallowed and the same round trip is not attempted again.
                    ROUNDTRIP = roundTrip;
                    DMX.Driver.Send();
                }
                catch { }
            }
        }

        /// <summary>
        /// Key passed to the resource manager, describing the wanted range by start channel and
        /// length.
        /// </summary>
        public struct PS
        {
            public int Channel;
            public int Length;
            public PS(int Channel, int Length)
            {
                this.Channel = Channel;
                this.Length = Length;
            }
            /// <summary>
            /// Shows the inclusive span; for example, Channel 10 with Length 3 gives "Channel 10 -
            /// 12".
            /// </summary>
            public override string ToString()
            {
                return string.Format("Channel {0} - {1}", Channel, Channel + Length - 1);
            }
        }
        
        /// <summary>
        /// Resource generator that claims the range from the driver. A single shared instance,
        /// SINGLETON, is passed to GetResource.
        /// </summary>
        public class RG : IResourceGenerator
        {
            public VResource GenerateResource(IVComponent creator, VResourceManager manager, VResource reuse, ValueType parameterSet, VDevice device)
            {
                PS P = (PS)parameterSet;
                DMX.Range dmx = null;
                try
                {
                    // A reused resource's old range is disposed before a new one is added, so the
                    // node holds one driver range at a time.
                    if (reuse != null && reuse.IsValid)
                        ((VResDMXRange)reuse).Range.Dispose();
                    // If Add throws, the error is logged and dmx stays null, so the returned
                    // resource then carries a null range.
                    dmx = DMX.Driver.Ranges.Add(P.Channel, P.Length);
                }
                catch (Exception ex)
                {
                    VLog.Error("DMXRange", "Failed to aquire DMX Range.", ex);
                }
                
                // With no resource to reuse, a new wrapper is created. Otherwise the existing
                // wrapper is kept and only its range is replaced, so holders of that wrapper see
                // the new range.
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
        /// Handles the three input groups in order: acquire the range, write the values, then send.
        /// Acquisition comes first so that a range obtained in this pass is filled in the same
        /// pass. The groups are returned unchanged.
        /// </summary>
        protected override BGroup ValidateComponent2(VRenderer renderer, VDevice device, BGroup groups)
        {
            if ((groups & BGroup.CreatePrecondition) != 0)
            {
                // The existing resRange is passed as the reuse candidate, and the key uses the
                // current channel and ChannelCount.
                resRange = (VResDMXRange)renderer.ResourceManager.GetResource(this, resRange, RG.SINGLETON, new PS(_Channel.Value, ChannelCount));
            }

            // Values are written only when a valid range exists; without one, this pass writes
            // nothing.
            if ((groups & BGroup.OrderRenderContent) != 0
                && resRange != null && resRange.IsValid)
                SetRange(resRange.Range);

            if ((groups & BGroup.Image) != 0)
            {
                // At the start of an image call SEND, but ensure to only send once per rendering!
                SEND(renderer.RoundTrip);
            }

            return groups;
        }
        #endregion
        #endregion


        #region ISimpleSerializer-Members
        /// <summary>
        /// Writes the base data first, then a version marker and the channel. Deserialize must read
        /// these in the same order, and subclasses append their values after this.
        /// </summary>
        protected override void Serialize(ISerializer serializer, StreamingContext context)
        {
            base.Serialize(serializer, context);
            serializer.WriteVersion(1);
            serializer.Write(_Channel);
        }
        
        protected override void Deserialize(IDeserializer deserializer, StreamingContext context)
        {
            base.Deserialize(deserializer, context);
            // Reads the version written by Serialize before reading the channel object.
            deserializer.ReadVersion(1);
            _Channel = (VInt32)deserializer.ReadObject();
        }
        #endregion

        /// <summary>
        /// The channel value is created here, before any subclass constructor body runs.
        /// </summary>
        public DMXRangeBase(VSite site, string name)
            : base(site, name)
        {
            _Channel = new VInt32(BGroup.CreatePrecondition, this);
        }

    }


    /// <summary>
    /// One-channel output node that writes Value0 at the start channel.
    /// </summary>
    [Serializable()]
    [VToolBoxItem("DMX out Range 1", "", "Icons.DMXRange.png", "Zalrafen.Nodes.Design", ParentItem = typeof(DMXRangeBase), BaseItem = typeof(DMXRangeBase))]
    [Category("I/O")]
    [ClassIcon("Icons.DMXRange.png", "Zalrafen.Nodes.Design")]
    [System.ComponentModel.EditorBrowsable(System.ComponentModel.EditorBrowsableState.Never)]
    public class DMXRange1 : DMXRangeBase, IValueGenerator
    {
        #region fields / properties
        /// <summary>
        /// Output value, created with OrderRenderContent, the group under which ValidateComponent2
        /// calls SetRange.
        /// </summary>
        private VInt32 _Value0;

        protected override int ChannelCount
        {
            get { return 1; }
        }

        [Category("Value")]
        [DefaultValue(0)]
        [MinMax(0, 255)]
        [VBindable]
        public int Value0
        {
            get { return _Value0.Value; }
            set { _Value0.SetValue(value); }
        }

        #endregion

        #region IGeneratorComponent Members
        /// <summary>
        /// Clamps to the DMX byte range before writing; for example, 300 becomes 255 and -5 becomes
        /// 0.
        /// </summary>
        protected override void SetRange(DMX.Range range)
        {
            int value = _Value0.Value;
            if (value < 0) value = 0;
            else if (value > 255) value = 255;
            range[0] = value;
        }
        #endregion


        #region ISimpleSerializer-Members
        /// <summary>
        /// Writes the base data first, then version 1 and the value, matching the read order in
        /// Deserialize.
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


        public DMXRange1(VSite site, string name)
            : base(site, name)
        {
            _Value0 = new VInt32(BGroup.OrderRenderContent, this);
        }
    }




    /// <summary>
    /// Two-channel output node; Value0 goes to Channel and Value1 goes to Channel + 1.
    /// </summary>
    [Serializable()]
    [VToolBoxItem("DMX out Range 2", "", "Icons.DMXRange.png", "Zalrafen.Nodes.Design", ParentItem = typeof(DMXRangeBase), BaseItem = typeof(DMXRangeBase))]
    [Category("I/O")]
    [ClassIcon("Icons.DMXRange.png", "Zalrafen.Nodes.Design")]
    [System.ComponentModel.EditorBrowsable(System.ComponentModel.EditorBrowsableState.Never)]
    public class DMXRange2 : DMXRangeBase, IValueGenerator
    {
        #region fields / properties
        private VInt32 _Value0;
        private VInt32 _Value1;

        protected override int ChannelCount
        {
            get { return 2; }
        }

        [Category("Value")]
        [VBindable]
        [DefaultValue(0)]
        [MinMax(0, 255)]
        public int Value0
        {
            get { return _Value0.Value; }
            set { _Value0.SetValue(value); }
        }

        [Category("Value")]
        [VBindable]
        [DefaultValue(0)]
        [MinMax(0, 255)]
        public int Value1
        {
            get { return _Value1.Value; }
            set { _Value1.SetValue(value); }
        }

        #endregion

        #region IGeneratorComponent Members
        /// <summary>
        /// Each value is clamped to 0..255 on its own and written to its offset within the range.
        /// </summary>
        protected override void SetRange(DMX.Range range)
        {
            int value = _Value0.Value;
            if (value < 0) value = 0;
            else if (value > 255) value = 255;
            range[0] = value;
            value = _Value1.Value;
            if (value < 0) value = 0;
            else if (value > 255) value = 255;
            range[1] = value;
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


        public DMXRange2(VSite site, string name)
            : base(site, name)
        {
            _Value0 = new VInt32(BGroup.OrderRenderContent, this);
            _Value1 = new VInt32(BGroup.OrderRenderContent, this);
        }
    }






    /// <summary>
    /// Three-channel output node covering Channel to Channel + 2.
    /// </summary>
    [Serializable()]
    [VToolBoxItem("DMX out Range 3", "", "Icons.DMXRange.png", "Zalrafen.Nodes.Design", ParentItem = typeof(DMXRangeBase), BaseItem = typeof(DMXRangeBase))]
    [Category("I/O")]
    [ClassIcon("Icons.DMXRange.png", "Zalrafen.Nodes.Design")]
    [System.ComponentModel.EditorBrowsable(System.ComponentModel.EditorBrowsableState.Never)]
    public class DMXRange3 : DMXRangeBase, IValueGenerator
    {
        #region fields / properties
        private VInt32 _Value0;
        private VInt32 _Value1;
        private VInt32 _Value2;


        protected override int ChannelCount
        {
            get { return 3; }
        }

        [Category("Value")]
        [VBindable]
        [DefaultValue(0)]
        [MinMax(0, 255)]
        public int Value0
        {
            get { return _Value0.Value; }
            set { _Value0.SetValue(value); }
        }

        [Category("Value")]
        [VBindable]
        [DefaultValue(0)]
        [MinMax(0, 255)]
        public int Value1
        {
            get { return _Value1.Value; }
            set { _Value1.SetValue(value); }
        }

        [Category("Value")]
        [VBindable]
        [DefaultValue(0)]
        [MinMax(0, 255)]
        public int Value2
        {
            get { return _Value2.Value; }
            set { _Value2.SetValue(value); }
        }

        #endregion

        #region IGeneratorComponent Members
        /// <summary>
        /// Uses the same clamping as the other variants, applied to offsets 0, 1 and 2.
        /// </summary>
        protected override void SetRange(DMX.Range range)
        {
            int value = _Value0.Value;
            if (value < 0) value = 0;
            else if (value > 255) value = 255;
            range[0] = value;
            value = _Value1.Value;
            if (value < 0) value = 0;
            else if (value > 255) value = 255;
            range[1] = value;
            value = _Value2.Value;
            if (value < 0) value = 0;
            else if (value > 255) value = 255;
            range[2] = value;
        }
        #endregion


        #region ISimpleSerializer-Members
        /// <summary>
        /// Values are written in index order and Deserialize reads them back in that order, so
        /// reordering one side breaks the loading of saved data.
        /// </summary>
        protected override void Serialize(ISerializer serializer, StreamingContext context)
        {
            base.Serialize(serializer, context);
            serializer.WriteVersion(1);
            serializer.Write(_Value0);
            serializer.Write(_Value1);
            serializer.Write(_Value2);
        }

        protected override void Deserialize(IDeserializer deserializer, StreamingContext context)
        {
            base.Deserialize(deserializer, context);
            deserializer.ReadVersion(1);
            _Value0 = (VInt32)deserializer.ReadObject();
            _Value1 = (VInt32)deserializer.ReadObject();
            _Value2 = (VInt32)deserializer.ReadObject();

        }
        #endregion


        public DMXRange3(VSite site, string name)
            : base(site, name)
        {
            _Value0 = new VInt32(BGroup.OrderRenderContent, this);
            _Value1 = new VInt32(BGroup.OrderRenderContent, this);
            _Value2 = new VInt32(BGroup.OrderRenderContent, this);
        }
    }




    /// <summary>
    /// Four-channel output node covering Channel to Channel + 3, the largest variant here.
    /// </summary>
    [Serializable()]
    [VToolBoxItem("DMX out Range 4", "", "Icons.DMXRange.png", "Zalrafen.Nodes.Design", ParentItem = typeof(DMXRangeBase), BaseItem = typeof(DMXRangeBase))]
    [Category("I/O")]
    [ClassIcon("Icons.DMXRange.png", "Zalrafen.Nodes.Design")]
    [System.ComponentModel.EditorBrowsable(System.ComponentModel.EditorBrowsableState.Never)]
    public class DMXRange4 : DMXRangeBase, IValueGenerator
    {
        #region fields / properties
        private VInt32 _Value0;
        private VInt32 _Value1;
        private VInt32 _Value2;
        private VInt32 _Value3;


        protected override int ChannelCount
        {
            get { return 4; }
        }

        [Category("Value")]
        [VBindable]
        [DefaultValue(0)]
        [MinMax(0, 255)]
        public int Value0
        {
            get { return _Value0.Value; }
            set { _Value0.SetValue(value); }
        }

        [Category("Value")]
        [VBindable]
        [DefaultValue(0)]
        [MinMax(0, 255)]
        public int Value1
        {
            get { return _Value1.Value; }
            set { _Value1.SetValue(value); }
        }

        [Category("Value")]
        [VBindable]
        [DefaultValue(0)]
        [MinMax(0, 255)]
        public int Value2
        {
            get { return _Value2.Value; }
            set { _Value2.SetValue(value); }
        }

        [Category("Value")]
        [VBindable]
        [DefaultValue(0)]
        [MinMax(0, 255)]
        public int Value3
        {
            get { return _Value3.Value; }
            set { _Value3.SetValue(value); }
        }
        #endregion

        #region IGeneratorComponent Members
        /// <summary>
        /// Writes offsets 0 to 3 after clamping each to 0..255. A ChannelCount of 4 matches the
        /// highest index written plus one.
        /// </summary>
        protected override void SetRange(DMX.Range range)
        {
            int value = _Value0.Value;
            if (value < 0) value = 0;
            else if (value > 255) value = 255;
            range[0] = value;
            value = _Value1.Value;
            if (value < 0) value = 0;
            else if (value > 255) value = 255;
            range[1] = value;
            value = _Value2.Value;
            if (value < 0) value = 0;
            else if (value > 255) value = 255;
            range[2] = value;
            value = _Value3.Value;
            if (value < 0) value = 0;
            else if (value > 255) value = 255;
            range[3] = value;
        }
        #endregion


        #region ISimpleSerializer-Members
        protected override void Serialize(ISerializer serializer, StreamingContext context)
        {
            base.Serialize(serializer, context);
            serializer.WriteVersion(1);
            serializer.Write(_Value0);
            serializer.Write(_Value1);
            serializer.Write(_Value2);
            serializer.Write(_Value3);
        }

        protected override void Deserialize(IDeserializer deserializer, StreamingContext context)
        {
            base.Deserialize(deserializer, context);
            deserializer.ReadVersion(1);
            _Value0 = (VInt32)deserializer.ReadObject();
            _Value1 = (VInt32)deserializer.ReadObject();
            _Value2 = (VInt32)deserializer.ReadObject();
            _Value3 = (VInt32)deserializer.ReadObject();

        }
        #endregion


        /// <summary>
        /// All four values are tied to OrderRenderContent, the group under which SetRange runs.
        /// </summary>
        public DMXRange4(VSite site, string name)
            : base(site, name)
        {
            _Value0 = new VInt32(BGroup.OrderRenderContent, this);
            _Value1 = new VInt32(BGroup.OrderRenderContent, this);
            _Value2 = new VInt32(BGroup.OrderRenderContent, this);
            _Value3 = new VInt32(BGroup.OrderRenderContent, this);
        }
    }
}
