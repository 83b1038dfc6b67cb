/*
 * Base component for value interpolators. It holds the Value output, the Target input, the Active
 * switch and the Reached event, which derived classes such as Damper and Oscillator read, write
 * and fire. Its serialization writes version 3 and these four properties. Derived classes call
 * base.Serialize first and then append their own versioned block, so the base block precedes
 * theirs in the stream.
 */
using System;
using System.ComponentModel;
using System.Runtime.Serialization;
using Zalrafen.Kernel.IO;
using Zalrafen.Kernel.Gfx;
using Zalrafen.Kernel.CModel;

namespace Zalrafen.Basics
{
	[Small]
	[Serializable()]
	[VToolBoxItem("Math Effects", "IntPol", "Icons.InterpolatorBase.png", "Zalrafen.Nodes.Design")]
	[Category("Logic")]
	[ClassIcon("Icons.InterpolatorBase.png", "Zalrafen.Nodes.Design")]
	[PropertyBindingTransformer("Target", "Value")]
	[Sort(50)]
	public class InterpolatorBase : VComponent, Zalrafen.Kernel.CModel.IValueGenerator
	{
		#region class implementation
		#region Inputs / Output / Properties / Events ...

		// VProperties
		protected VStaticEvent _Reached;
		protected VSingle _Value;
		protected VSingle _Target;
		protected VBoolean _Active;	

		/// <summary>
		/// Only Input is declared here; Damper and Oscillator widen this to Input, Other and Frame.
		/// </summary>
		protected override BGroup InputGroups
		{
			get
			{
				return BGroup.Input;
			}
		}

		public InterpolatorBase(VSite site, string name)
			: base(site, name)
		{
			_Value = new VSingle(BGroup.Output, this, 0f);
			_Target = new VSingle(BGroup.Input, this, 0f);
			_Active = new VBoolean(BGroup.Input, this, true);
			// Reached is placed in BGroup.Event1, and derived classes queue it with EnqueueFire
			// when the value arrives at the target.
			_Reached = new VStaticEvent(BGroup.Event1, this, "Reached", "Target", "Occurs if Interpolator reaches target.");
		}

		
        // -- Serialization
        protected override void Serialize(ISerializer serializer, StreamingContext context)
        {
            base.Serialize(serializer, context);

            serializer.WriteVersion(3);
            serializer.Write(_Value);
            serializer.Write(_Target);
            serializer.Write(_Active);
            serializer.Write(_Reached);
        }
        protected override void Deserialize(IDeserializer deserializer, StreamingContext context)
		{
            base.Deserialize(deserializer, context);

            // Active appears in streams from version 2 and Reached from version 3. When a field is
            // missing, it is created with the constructor's defaults.
            short version = deserializer.ReadVersion(3);
            _Value = (VSingle)deserializer.ReadObject();
            _Target = (VSingle)deserializer.ReadObject();
            
            if (version > 1)
            {
                _Active = (VBoolean)deserializer.ReadObject();
            }
            else
            {
                _Active = new VBoolean(BGroup.Input, this, true);
            }

            if (version > 2)
            {
                _Reached = (VStaticEvent)deserializer.ReadObject();
            }
            else
            {
                _Reached = new VStaticEvent(BGroup.Event1, this, "Reached", "Target", "Occurs if Interpolator reaches target.");
            }
        }

        #endregion

        #region Value

        /// <summary>
        /// Value has no setter; derived classes assign _Value directly.
        /// </summary>
        [VBindable(VBindableSupport.ReadOnly)]
        [Category("Value")]
        public float Value
        {
            get { return _Value.Value; }
        }
        #endregion

        #region Target
        [DefaultValue(0f)]
        [VBindable()]
        [Category("Target")]
        public float Target
        {
            get { return _Target.Value; }
            set { _Target.SetValue(value); }
        }
        #endregion

        #region Active
        [Category("Interpolation"), DefaultValue(true)]
        public bool Active
		{
			get { return _Active.Value; }
			set { _Active.SetValue(value); }
		}
		#endregion
        #endregion
    }
}
