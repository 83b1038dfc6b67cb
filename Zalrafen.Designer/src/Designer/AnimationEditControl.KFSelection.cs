using System;
using System.Collections;
using Zalrafen.Kernel.Animation;

namespace Zalrafen.Designer
{
	partial class AnimationEditControl
	{
		/// <summary>
		/// The selected keyframes, states, connections and state marks. Drawing data (KeyFrameDT,
		/// StateDT, ConnectionDT, MarkerDT) may be passed instead of the object it draws; the
		/// object is stored and its drawing data marked Selected. Changed fires after each change,
		/// or once at the outermost EndUpdate. MinKF/MaxKF span the selected keyframes' positions
		/// as of the last UpdateMinMax; the paint code stores their pixel columns.
		/// </summary>
		private class KFSelection
		{
			readonly AnimationEditControl edit;
			readonly ArrayList items = new ArrayList();
			int updateLevel;
			bool changedInUpdate;
			double minKF;
			double maxKF;

			public int MinKFpixel;
			public int MaxKFpixel;

			public event EventHandler Changed;

			public KFSelection(AnimationEditControl edit)
			{
				this.edit = edit;
			}

			public int Count { get { return items.Count; } }

			public int CountKF
			{
				get
				{
					int n = 0;
					foreach (object o in items) if (o is KeyFrameBase) n++;
					return n;
				}
			}

			public double MinKF { get { return minKF; } }
			public double MaxKF { get { return maxKF; } }

			/// <summary>At least two keyframes at different positions are selected.</summary>
			public bool MinMaxHasRange { get { return CountKF >= 2 && maxKF > minKF; } }

			static object Target(object o)
			{
				if (o is KeyFrameDT) return ((KeyFrameDT)o).kf;
				if (o is StateDT) return ((StateDT)o).state;
				if (o is ConnectionDT) return ((ConnectionDT)o).connection;
				if (o is MarkerDT) return ((MarkerDT)o).mark;
				return o;
			}

			void Mark(object o, bool selected)
			{
				if (o is KeyFrameBase) edit.keyFrameDTGroup.Get((KeyFrameBase)o).Selected = selected;
				else if (o is State) edit.stateDTGroup.Get((State)o).Selected = selected;
				else if (o is StateConnection) edit.connectionDTGroup.Get((StateConnection)o).Selected = selected;
				else if (o is StateMark) MarkerDT.Get((StateMark)o).Selected = selected;
			}

			public void Add(object o)
			{
				o = Target(o);
				if (o == null || items.Contains(o)) return;
				items.Add(o);
				Mark(o, true);
				OnChanged();
			}

			public void Remove(object o)
			{
				o = Target(o);
				if (!items.Contains(o)) return;
				items.Remove(o);
				Mark(o, false);
				OnChanged();
			}

			public void Clear()
			{
				if (items.Count == 0) return;
				foreach (object o in items) Mark(o, false);
				items.Clear();
				OnChanged();
			}

			/// <summary>For a channel: whether one of its keyframes is selected.</summary>
			public bool Contains(object o)
			{
				ChannelBase channel = o as ChannelBase;
				if (channel == null) return items.Contains(Target(o));
				foreach (object item in items)
				{
					KeyFrameBase kf = item as KeyFrameBase;
					if (kf != null && kf.Collection != null && kf.Collection.Channel == channel) return true;
				}
				return false;
			}

			/// <summary>A copy of the selected objects.</summary>
			public object[] Get()
			{
				return items.ToArray();
			}

			/// <summary>The state, when the selection is exactly one state; null otherwise.</summary>
			public State GetSingleSelectedState()
			{
				return items.Count == 1 ? items[0] as State : null;
			}

			public void BeginUpdate()
			{
				updateLevel++;
			}

			public void EndUpdate()
			{
				if (updateLevel > 0 && --updateLevel == 0 && changedInUpdate)
				{
					changedInUpdate = false;
					UpdateMinMax();
					if (Changed != null) Changed(this, EventArgs.Empty);
				}
			}

			public void UpdateMinMax()
			{
				bool any = false;
				foreach (object o in items)
				{
					KeyFrameBase kf = o as KeyFrameBase;
					if (kf == null) continue;
					if (!any || kf.Position < minKF) minKF = kf.Position;
					if (!any || kf.Position > maxKF) maxKF = kf.Position;
					any = true;
				}
				if (!any) minKF = maxKF = 0;
			}

			void OnChanged()
			{
				if (updateLevel > 0)
				{
					changedInUpdate = true;
					return;
				}
				UpdateMinMax();
				if (Changed != null) Changed(this, EventArgs.Empty);
			}
		}
	}
}
