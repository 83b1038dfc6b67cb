/*
 * Base class shared by QuicktimeMovie and QuicktimeAnimation. It adds read-only movie dimensions
 * and four picture adjustments (brightness, contrast, hue and saturation) on top of TextureBase.
 * The values live in wrapper fields that the properties read through Value and write through
 * SetValue. They are serialized in a fixed order after the base data. Derived classes override
 * InputGroups and VisualBGroup to choose their groups; here both return BGroup.None.
 */
using System.ComponentModel;
using System.Runtime.Serialization;
using Zalrafen.Kernel;
using Zalrafen.Kernel.CModel;
using Zalrafen.Kernel.IO;

namespace Zalrafen.Video
{
    [MetaData]
    public class QuicktimeBase : ImageProc.TextureBase, IValueGenerator
    {
        #region Members

        /// <summary>
        /// These are protected so derived classes can reach them. Width and height have only
        /// getters below, so nothing shown sets them outside Deserialize.
        /// </summary>
        protected VInt32 _MovieWidth;
        protected VInt32 _MovieHeight;
        protected VSingle _VisualBrightness;
        protected VSingle _VisualContrast;
        protected VSingle _VisualHue;
        protected VSingle _VisualSaturation;

        #endregion

        #region Platform

        /// <summary>
        /// The base node takes no input groups; QuicktimeAnimation and QuicktimeMovie widen this to
        /// A, B, C and Z.
        /// </summary>
        protected override BGroup InputGroups
        {
            get { return BGroup.None; }
        }

        #endregion

        #region Con-/Destructors

        public QuicktimeBase(VSite site, string name)
            : base(site, name)
        {
        }

        #endregion

        #region Movie

        [VCategory("Movie")]
        [VBindable(VBindableSupport.Source)]
        [Sort(2)]
        public int MovieWidth
        {
            get { return _MovieWidth.Value; }
        }

        [VCategory("Movie")]
        [VBindable(VBindableSupport.Source)]
        [Sort(3)]
        public int MovieHeight
        {
            get { return _MovieHeight.Value; }
        }

        #endregion

        #region Visual

        /// <summary>
        /// Virtual hook for derived classes to name a group, which is BGroup.C in
        /// QuicktimeAnimation and BGroup.B in QuicktimeMovie.
        /// </summary>
        protected virtual BGroup VisualBGroup
        {
            get { return BGroup.None; }
        }

        /// <summary>
        /// Brightness and hue range from -100 to 100 with a default of 0. Contrast and saturation
        /// range from 0 to 1000 with a default of 100, so each default is either a zero offset or
        /// 100 percent.
        /// </summary>
        [VCategory("Visual")]
        [Sort(0)]
        [DefaultValue(0f)]
        [MinMax(-100f, 100f, 1f, DisplayMode = MinMaxDisplayMode.Line)]
        [Percentage]
        public float VisualBrightness
        {
            get { return _VisualBrightness.Value; }
            set { _VisualBrightness.SetValue(value); }
        }

        [VCategory("Visual")]
        [Sort(1)]
        [DefaultValue(100f)]
        [MinMax(0f, 1000f, 1f, DisplayMode = MinMaxDisplayMode.Bar)]
        [Percentage]
        public float VisualContrast
        {
            get { return _VisualContrast.Value; }
            set { _VisualContrast.SetValue(value); }
        }

        [VCategory("Visual")]
        [Sort(2)]
        [DefaultValue(0f)]
        [MinMax(-100f, 100f, 1f, DisplayMode = MinMaxDisplayMode.Line)]
        [Percentage]
        public float VisualHue
        {
            get { return _VisualHue.Value; }
            set { _VisualHue.SetValue(value); }
        }

        [VCategory("Visual")]
        [Sort(3)]
        [DefaultValue(100f)]
        [MinMax(0f, 1000f, 1f, DisplayMode = MinMaxDisplayMode.Bar)]
        [Percentage]
        public float VisualSaturation
        {
            get { return _VisualSaturation.Value; }
            set { _VisualSaturation.SetValue(value); }
        }

        #endregion

        #region Serialization

        protected override void Serialize(ISerializer serializer, StreamingContext context)
        {
            base.Serialize(serializer, context);

            // Version 1 is written after the base data and before the six fields. Deserialize
            // expects the same version and the same order.
            serializer.WriteVersion(1);
            serializer.Write(_MovieWidth);
            serializer.Write(_MovieHeight);

            serializer.Write(_VisualBrightness);
            serializer.Write(_VisualContrast);
            serializer.Write(_VisualHue);
            serializer.Write(_VisualSaturation);
        }

        protected override void Deserialize(IDeserializer deserializer, StreamingContext context)
        {
            base.Deserialize(deserializer, context);

            deserializer.ReadVersion(1);
            // Reads mirror Serialize exactly: the dimensions first, then brightness, contrast, hue
            // and saturation. The four VSingle reads share one type, so reordering them would not
            // fail a cast but would silently swap the adjustments.
            _MovieWidth = (VInt32) deserializer.ReadObject();
            _MovieHeight = (VInt32) deserializer.ReadObject();
            _VisualBrightness = (VSingle) deserializer.ReadObject();
            _VisualContrast = (VSingle) deserializer.ReadObject();
            _VisualHue = (VSingle) deserializer.ReadObject();
            _VisualSaturation = (VSingle) deserializer.ReadObject();
        }

        #endregion
    }
}
