/*
 * Selects one of eight object inputs by an integer index and publishes it as Output. Index and
 * Value0 to Value7 live in BGroup.Proc, the only declared input group. On a Proc validation,
 * ValidateComponent2 clamps Index to 0..7 and copies the matching value into the Renderer-group
 * output. It then adds BGroup.Renderer to the returned groups. Serialization writes Output, Index
 * and the eight values in a fixed order, and Deserialize reads them back in the same order.
 */
namespace Zalrafen.Basics
{
	using System;
	using System.ComponentModel;
	using System.Drawing.Design;
    using System.Data.Common;
	using System.Runtime.Serialization;
	using System.Security.Permissions;

    using Zalrafen.Kernel;
    using Zalrafen.Kernel.IO;
    using Zalrafen.Kernel.CModel;
    using Zalrafen.Kernel.Sys;
    using Zalrafen.Kernel.Sys.CS;
    using Zalrafen.Kernel.Linq;
    using Zalrafen.Kernel.Gfx;

    using ex = Zalrafen.Kernel.Sys.VAbort;

    [ClassIconAttribute("Icons.ValueSwitch.png", "Zalrafen.Nodes.Design")]
    [Category("Logic")]
    [Sort(37)]
    [PropertyBindingTransformer("Value0", "Output")]
    [Small]
    [VToolBoxItem("Value Switch", "", "Icons.ValueSwitch.png", "Zalrafen.Nodes.Design")]
	public class ValueSwitcher : VComponent
    {
        #region Variables

        /// <summary>
        /// Holds the last selected value and is serialized too, so a loaded instance keeps that
        /// value until the next Proc validation recomputes it.
        /// </summary>
        private VAnyObject    _Output;

        protected VInt32        _Index;
        /// <summary>
        /// Eight fixed inputs rather than a collection; the switch in ValidateComponent2 and both
        /// serialization methods must stay in step with this list.
        /// </summary>
        protected VAnyObject    _Value0, _Value1, _Value2, _Value3, _Value4, _Value5, _Value6, _Value7;

        #endregion

        #region Variable Override

        protected override BGroup InputGroups { get { return BGroup.Proc; } }

        #endregion

        #region Constructor

        /// <summary>
        /// Index starts at 0 and every input at null, so a Proc validation before any value is set
        /// yields a null Output.
        /// </summary>
        public ValueSwitcher(Zalrafen.Kernel.CModel.VSite site, string name)
            : base(site, name)
        {
            _Index = new VInt32(BGroup.Proc, this, 0);
        
            _Value0 = new VAnyObject(BGroup.Proc, this, null);
            _Value1 = new VAnyObject(BGroup.Proc, this, null);
            _Value2 = new VAnyObject(BGroup.Proc, this, null);
            _Value3 = new VAnyObject(BGroup.Proc, this, null);
            _Value4 = new VAnyObject(BGroup.Proc, this, null);
            _Value5 = new VAnyObject(BGroup.Proc, this, null);
            _Value6 = new VAnyObject(BGroup.Proc, this, null);
            _Value7 = new VAnyObject(BGroup.Proc, this, null);

            _Output = new VAnyObject(BGroup.Renderer, this, null);
        }

        #endregion Constructor

        #region Properties

        [VBindableAttribute(VBindableSupport.ReadOnly)]
        public object Output
        {
            get { return _Output.Value; }
        }
     
        /// <summary>
        /// Nothing below relies on the MinMax range: ValidateComponent2 clamps any stored value,
        /// including bound values outside 0..7.
        /// </summary>
        [Category("Value")]
        [DefaultValue(0)]
        [MinMax(0,7)]
        public int Index
        {
            get { return _Index.Value; }
            set { _Index.SetValue(value); }
        }

        /// <summary>
        /// All eight setters pass the object unchanged to SetObjectValue; the getters return
        /// whatever was stored, null until set.
        /// </summary>
        [Category("Value")]
        [DefaultValue("Value")]
        public object Value0
        {
            get { return _Value0.Value; }
            set { _Value0.SetObjectValue(value); }
        }

        [Category("Value")]
        [DefaultValue("Value")]
        public object Value1
        {
            get { return _Value1.Value; }
            set { _Value1.SetObjectValue(value); }
        }

        [Category("Value")]
        [DefaultValue("Value")]
        public object Value2
        {
            get { return _Value2.Value; }
            set { _Value2.SetObjectValue(value); }
        }

        [Category("Value")]
        [DefaultValue("Value")]
        public object Value3
        {
            get { return _Value3.Value; }
            set { _Value3.SetObjectValue(value); }
        }

        [Category("Value")]
        [DefaultValue("Value")]
        public object Value4
        {
            get { return _Value4.Value; }
            set { _Value4.SetObjectValue(value); }
        }

        [Category("Value")]
        [DefaultValue("Value")]
        public object Value5
        {
            get { return _Value5.Value; }
            set { _Value5.SetObjectValue(value); }
        }

        [Category("Value")]
        [DefaultValue("Value")]
        public object Value6
        {
            get { return _Value6.Value; }
            set { _Value6.SetObjectValue(value); }
        }

        [Category("Value")]
        [DefaultValue("Value")]
        public object Value7
        {
            get { return _Value7.Value; }
            set { _Value7.SetObjectValue(value); }
        }

        #endregion Properties

        #region Content Serialization

        protected override void Serialize(ISerializer serializer, StreamingContext context)
        {
            base.Serialize(serializer, context);

            // Every field is read unconditionally, so a new field would need a higher version here
            // and a version check in Deserialize for version 1 streams to keep loading.
            serializer.WriteVersion(1);

            // Deserialize reads Output, Index, then Value0 to Value7 in exactly this order and
            // casts each object, so changing the order misassigns inputs or fails the cast for
            // Index.
            serializer.Write(_Output);

            serializer.Write(_Index);

            serializer.Write(_Value0);
            serializer.Write(_Value1);
            serializer.Write(_Value2);
            serializer.Write(_Value3);
            serializer.Write(_Value4);
            serializer.Write(_Value5);
            serializer.Write(_Value6);
            serializer.Write(_Value7);
        }

        protected override void Deserialize(IDeserializer deserializer, StreamingContext context)
        {
            base.Deserialize(deserializer, context);

            // The returned version is not used.
            deserializer.ReadVersion(1);

            _Output = (VAnyObject)deserializer.ReadObject();

            _Index = (VInt32)deserializer.ReadObject();
          
            _Value0 = (VAnyObject)deserializer.ReadObject();
            _Value1 = (VAnyObject)deserializer.ReadObject();
            _Value2 = (VAnyObject)deserializer.ReadObject();
            _Value3 = (VAnyObject)deserializer.ReadObject();
            _Value4 = (VAnyObject)deserializer.ReadObject();
            _Value5 = (VAnyObject)deserializer.ReadObject();
            _Value6 = (VAnyObject)deserializer.ReadObject();
            _Value7 = (VAnyObject)deserializer.ReadObject();
        }

        #endregion

        #region Methods

        protected override BGroup ValidateComponent2(VRenderer renderer, VDevice device, BGroup groups)
        {
            if ((groups & BGroup.Proc) != 0)
            {
                // Compute Index
                int index = _Index.Value;
                // Out-of-range indexes are clamped rather than rejected: -3 selects Value0 and 12
                // selects Value7, so the switch below always matches a case.
                if (index < 0)
                    index = 0;
                else if (index > 7)
                    index = 7;
              
                // Set Active Value
                switch (index)
                {
                    case 0:
                        _Output.Value = _Value0.Value;
                        break;
                    case 1:
                        _Output.Value = _Value1.Value;
                        break;
                    case 2:
                        _Output.Value = _Value2.Value;
                        break;
                    case 3:
                        _Output.Value = _Value3.Value;
                        break;
                    case 4:
                        _Output.Value = _Value4.Value;
                        break;
                    case 5:
                        _Output.Value = _Value5.Value;
                        break;
                    case 6:
                        _Output.Value = _Value6.Value;
                        break;
                    case 7:
                        _Output.Value = _Value7.Value;
                        break;
                }

                // Added after every Proc pass, even when the selected value is unchanged.
                groups |= BGroup.Renderer;
            }

            return groups;
        }
        #endregion Methods
    }
}
