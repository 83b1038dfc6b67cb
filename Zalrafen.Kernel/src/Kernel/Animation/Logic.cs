/*
 * Holds the state-machine data of one animation: states, the connections between them, state
 * marks, time marks and annotations, each created with this Logic as owner. Changes in the state
 * and mark collections surface through Modified, and animation change notifications are passed up
 * to the owning Animation. Serialization writes a version number and the six members in a fixed
 * order. After loading, OnDeserialization re-attaches the Modified handlers and checks the state
 * and connection collections for consistency.
 */
using System;
using System.ComponentModel;
using System.Runtime.Serialization;
using Zalrafen.Kernel.CModel;
using Zalrafen.Kernel.IO;
using Zalrafen.Kernel.Animation;

namespace Zalrafen.Kernel.Animation
{
    [JuicyObject(typeof(Logic), "Animation", "Logics")]
    public class Logic : IAnnotateable, Zalrafen.Kernel.IO.IVSerializable, System.Runtime.Serialization.IDeserializationCallback
    {
        #region Events
        /// <summary>
        /// Raised with null event args when the states or marks collection reports a change.
        /// </summary>
        public event EventHandler Modified;
        public void OnModified()
        {
            if (Modified != null) Modified(this, null);
        }
        #endregion

        #region Properties
        private Animation animation;
        public Animation Animation { get { return animation; } }


        private StateCollection states;
        public StateCollection States { get { return states; } }


        private StateConnectionCollection connections;
        public StateConnectionCollection Connections { get { return connections; } }


        private AllStateMarksCollection marks;
        public AllStateMarksCollection Marks { get { return marks; } }


        private TimeMarkCollection timeMarks;
        public TimeMarkCollection TimeMarks { get { return timeMarks; } }


        private AnnotationCollection annotations;
        public AnnotationCollection Annotations { get { return annotations; } }
        #endregion

        #region Constructors
        /// <summary>
        /// Leaves every field null; Deserialize assigns them.
        /// </summary>
        private Logic() { }
        internal Logic(Animation animation)
        {
            this.animation = animation;
            this.states = new StateCollection(this);
            // Only states and marks are wired to Modified; changes to time marks, connections or
            // annotations do not raise it.
            states.Modified += new EventHandler(states_Modified);

            this.marks = new AllStateMarksCollection(this);
            marks.Modified += new EventHandler(states_Modified);

            this.timeMarks = new TimeMarkCollection(this);

            this.connections = new StateConnectionCollection(this);
            this.annotations = new AnnotationCollection(this);
        }
        #endregion

        #region Serialization
        public void Serialize(ISerializer serializer, StreamingContext context)
        {
            // The write order here (annotations before time marks) must match the read order in
            // Deserialize exactly.
            serializer.WriteVersion(2);
            serializer.Write(animation);
            serializer.Write(states);
            serializer.Write(connections);
            serializer.Write(marks);
            serializer.Write(annotations);
            serializer.Write(timeMarks);
        }

        public void Deserialize(IDeserializer deserializer, StreamingContext context)
        {
            deserializer.ReadVersion(2);
            animation = (Animation)deserializer.ReadObject();
            states = (StateCollection)deserializer.ReadObject();
            connections = (StateConnectionCollection)deserializer.ReadObject();
            marks = (AllStateMarksCollection)deserializer.ReadObject();
            annotations = (AnnotationCollection)deserializer.ReadObject();
            timeMarks = (TimeMarkCollection)deserializer.ReadObject();
        }

        public void OnDeserialization(object sender)
        {
            // Event subscriptions are not part of the written data, so they are attached here;
            // this needs Deserialize to have assigned states and marks first.
            states.Modified += new EventHandler(states_Modified);
            marks.Modified += new EventHandler(states_Modified);
            // The result is not used; a failed check only logs an error.
            CheckStateLogicConsistency();
        }
        #endregion

        #region OnAnimationChanged
        internal void OnAnimationChanged(object parameter)
        {
            // Without an owning animation, the notification is dropped.
            if (animation != null)
            {
                animation.OnAnimationChanged(parameter);
            }
        }
		#endregion

		#region STATE TOPOLOGY / OTHER FUNCTIONS
		public event EventHandler StateTopologyChanged;
		public void NotifyStateTopologyChange()
		{
			if (this.StateTopologyChanged != null) StateTopologyChanged(this, System.EventArgs.Empty);
		}

		/// <summary>
		/// Returns true when neither the states nor the connections report a problem; any problem
		/// produces one design-time error naming the animation.
		/// </summary>
		private bool CheckStateLogicConsistency()
		{
			var error = false;
			bool a, b;
			states.CheckCollectionConsistency(false, out a, out b);
			if (a || b)
			{
				error = true;
			}

			// Reuses b for the connection check, so the states result must already be folded into
			// error.
			connections.CheckCollectionConsistency(false, out b);
			if (b)
			{
				error = true;
			}

			if (error)
			{
				VLog.Error(animation, string.Format(SR.E20010, animation.Name), VPopup.DesignOnly);
			}

			return !error;
		}
		#endregion

        private void states_Modified(object sender, EventArgs e)
        {
            OnModified();
        }
    }
}
