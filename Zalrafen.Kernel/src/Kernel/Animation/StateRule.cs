using System;
using System.Runtime.Serialization;
using Zalrafen.Kernel.IO;


using Zalrafen.Kernel.CModel;
using System.Drawing;
using System.ComponentModel;


namespace Zalrafen.Kernel.Animation
{
    [TypeConverter(typeof(StateRuleTypeConverter))]
    [JuicyObject(typeof(StateRule), "Animation", "State Rules")]
    public class StateRule : IVSerializable, IDisposable
    {

        protected State state;
        /// <summary>
        /// Forwards an animation change to the owning state.
        /// </summary>
        /// <param name="parameter"></param>
        internal void OnAnimationChanged(object parameter )
        {
  
            // The state can be null if the constructor got null or deserialization restored null.
            // The change is then silently dropped.
            if (state != null)
            {
                state.OnAnimationChanged(parameter);
            }
        }



        [Browsable(false)]
        public State State
        {
            get
            {
                return state;
            }
        }

        /// <summary>
        /// Gets an image representing the state rule. Returns null unless overridden in derived classes.
        /// </summary>
        [Browsable(false)]
        public virtual System.Drawing.Image Image
        {
            get
            {
                return null;
            }
        }

        /// <summary>
        /// Initializes a new instance of the <see cref="StateRule"/> class.
        /// </summary>
        /// <param name="state">The state.</param>
        public StateRule(State state)
        {
            this.state = state;
        }

        /// <summary>
        /// Performs the rule (or not)
        /// 
        /// </summary>
        /// <param name="testOnly"></param>
        /// <param name="sm"></param>
        /// <param name="method"></param>
        /// <param name="sender"></param>
        /// <param name="e"></param>
        /// <returns>-1 when to stop the state machine (and the sender)
        /// 0, with testOnly=true, when the method doesn't match
        /// 0, with testOnly=false, on success
        /// 1 when the method matched, but testOnly was set
        ///</returns>
        internal virtual int PerformRule(bool testOnly, StateMachine sm, VMethod method, object sender, EventArgs e)
        {
            // The base rule never matches: 0 means "no match" when testOnly is true and "success"
            // otherwise.
            return 0;
        }


        /// <summary>
        /// Doesn't do anything for anything but animation rules. 
        /// </summary>
        /// <param name="method"></param>
        /// <remarks>Doesn't do anything for anything but animation rules. </remarks>
        public virtual void ApplyMethodToRule(VAnimationMethod method)
        {

        }
        #region IVSerializable Members


        void IVSerializable.Serialize(ISerializer serializer, StreamingContext context)
        {
            Serialize(serializer, context);
        }
        void IVSerializable.Deserialize(IDeserializer deserializer, StreamingContext context)
        {
            Deserialize(deserializer, context);
        }

        protected virtual void Serialize(ISerializer serializer, StreamingContext context)
        {
            // The version is written before the state, and Deserialize reads them in the same
            // order. Overrides that add fields must keep Serialize and Deserialize in step.
            serializer.WriteVersion(1);

            serializer.Write(state);
        }

        protected virtual void Deserialize(IDeserializer deserializer, StreamingContext context)
        {
            deserializer.ReadVersion(1);

            // This replaces the state given to the constructor, so the owner after loading is
            // whatever was serialized, which may be null.
            state = (State)deserializer.ReadObject();
        }
        ~StateRule()
        {
            Dispose(false);
        }
        public void Dispose()
        {
            Dispose(true);
            // After an explicit Dispose the finalizer is skipped. Dispose(false) only runs for
            // rules that were never disposed.
            GC.SuppressFinalize(this);
        }
        protected virtual void Dispose(bool disposing)
        {
        }

        #endregion
    }
}
