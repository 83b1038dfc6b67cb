/*
 * Keeps editor-only layout and hover data for animation model objects (marks, states, connections,
 * keyframes, slices), and edits channel values shown in the editor. Each wrapper type is attached
 * to its model object through DesignTag. Its Get method reuses the wrapper already stored there
 * and creates and stores one only when none is present. Each group is rebuilt by Clear followed by
 * Add calls, then Find converts mouse coordinates into the space the rectangles were stored in and
 * returns the first item hit, in Add order. Value editors read the channel value from the selected
 * non-soft state or from the keyframe at the current time line, and their Value setter writes
 * through SetValue and then re-reads with UpdateValue.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.Windows.Forms;
using System.Drawing;
using Zalrafen.Kernel.Animation;
using Zalrafen.Kernel.CModel;
using Zalrafen.Kernel.IO;
using System.Runtime.Serialization;
using Zalrafen.Designer.Shared;

namespace Zalrafen.Designer
{
	partial class AnimationEditControl
	{
		/// <summary>
		/// Editor data for one StateMark: its hit rectangle, which is relative to stateArea, and a
		/// selection flag.
		/// </summary>
		class MarkerDT
		{
			public StateMark mark;
			public Rectangle Rectangle;
			public bool Selected;

			public MarkerDT(StateMark mark)
			{
				this.mark = mark;
			}

			/// <summary>
			/// If DesignTag is null, or holds an object that is not a MarkerDT, a new wrapper is
			/// created and replaces it. Later calls for the same mark then return that same
			/// instance, so Rectangle and Selected persist between layout passes.
			/// </summary>
			public static MarkerDT Get(StateMark stateMark)
			{
				MarkerDT dt = stateMark.DesignTag as MarkerDT;
				if (dt == null)
				{
					dt = new MarkerDT(stateMark);
					stateMark.DesignTag = dt;
				}
				return dt;
			}

			/// <summary>
			/// Only the version and the mark are written. Rectangle and Selected are not stored, so
			/// after Deserialize they hold their defaults. Deserialize must read back in the same
			/// order.
			/// </summary>
			public void Serialize(ISerializer serializer, StreamingContext context)
			{
				serializer.WriteVersion(1);
				serializer.Write(mark);
			}

			public void Deserialize(IDeserializer deserializer, StreamingContext context)
			{
				deserializer.ReadVersion(1);
				mark = (StateMark)deserializer.ReadObject();
			}
		}

		/// <summary>
		/// Holds the markers laid out in the current pass, in Add order, plus the marker under the
		/// mouse in Over.
		/// </summary>
		class MarkerDTGroup : IEnumerable
		{
			private AnimationEditControl edit;
			private MarkerDT[] dts;
			private int count;
			public MarkerDT Over;

			public int Count
			{
				get { return count; }
			}

			public MarkerDTGroup(AnimationEditControl edit)
			{
				this.edit = edit;
			}

			public MarkerDT Get(StateMark mark)
			{
				MarkerDT dt = mark.DesignTag as MarkerDT;
				if (dt == null)
				{
					dt = new MarkerDT(mark);
					mark.DesignTag = dt;
				}
				return dt;
			}

			/// <summary>
			/// Resets hover as well as the list, whereas Clear keeps Over pointing at the previous
			/// hovered marker.
			/// </summary>
			public void ClearAll()
			{
				Clear();
				Over = null;
			}

			/// <summary>
			/// Nulls the used slots but keeps the array, so its capacity is reused on the next pass
			/// and old wrappers are not kept reachable.
			/// </summary>
			public void Clear()
			{
				if (dts != null)
					Array.Clear(dts, 0, dts.Length);
				count = 0;
			}

			/// <summary>
			/// The first Add allocates 20 slots. When the array is full, its size doubles, so the
			/// 21st item copies into a 40-slot array and the 41st into an 80-slot one. Duplicates
			/// are not checked, and a wrapper added twice is tested twice.
			/// </summary>
			public void Add(MarkerDT dt)
			{
				if (dts == null)
				{
					dts = new MarkerDT[20];
				}
				else if (count == dts.Length)
				{
					MarkerDT[] newDts = new MarkerDT[dts.Length * 2];
					Array.Copy(dts, 0, newDts, 0, dts.Length);
					dts = newDts;
				}
				dts[count++] = dt;
			}

			/// <summary>
			/// Marker rectangles are stored relative to stateArea, so the mouse is shifted by its
			/// origin. For example, with stateArea at (100,50) and the mouse at (130,60), the point
			/// tested is (30,10). Rectangle.Contains includes the left and top edges but not the
			/// right and bottom ones. The loop returns the first marker hit and returns null on a
			/// miss.
			/// </summary>
			public MarkerDT Find(int mouseX, int mouseY)
			{
				Rectangle area = edit.stateArea;
				int x = mouseX - area.X;
				int y = mouseY - area.Y;
				for (int i = 0; i < count; i++)
				{
					MarkerDT dt = dts[i];
					if (dt.Rectangle.Contains(x, y))
						return dt;
				}
				return null;
			}

			public IEnumerator GetEnumerator()
			{
				return new MarkerDTGroupEnumerator(this);
			}

			/// <summary>
			/// Reads the group's live count and array with no change check, so items added or
			/// cleared during a loop are seen at once.
			/// </summary>
			class MarkerDTGroupEnumerator : IEnumerator
			{
				private MarkerDTGroup group;
				private int pos = -1;

				public MarkerDTGroupEnumerator(MarkerDTGroup group)
				{
					this.group = group;
				}

				public void Reset()
				{
					pos = -1;
				}

				public object Current
				{
					get
					{
						// Throws before the first MoveNext and after MoveNext has returned false.
						if (pos < 0 || pos >= group.count)
							throw new IndexOutOfRangeException();
						return group.dts[pos];
					}
				}

				/// <summary>
				/// pos keeps rising on each call past the end, so Current stays out of range until
				/// Reset.
				/// </summary>
				public bool MoveNext()
				{
					return ++pos < group.count;
				}
			}
		}

		/// <summary>
		/// Editor data for one State: the box rectangle, the label rectangle and its position, and
		/// selection. Serialization stores the state, the box rectangle and LabelPos;
		/// LabelRectangle and Selected are rebuilt or lost.
		/// </summary>
		class StateDT : IVSerializable
		{
			public State state;
			public StateLabelPos LabelPos;
			public bool Selected;
			public Rectangle Rectangle = Rectangle.Empty;
			public Rectangle LabelRectangle = Rectangle.Empty;

			public StateDT(State state)
			{
				this.state = state;
			}

			public void Serialize(ISerializer serializer, StreamingContext context)
			{
				serializer.WriteVersion(1);
				serializer.Write(state);
				serializer.Write(Rectangle.X);
				serializer.Write(Rectangle.Y);
				serializer.Write(Rectangle.Width);
				serializer.Write(Rectangle.Height);
				serializer.Write((int)LabelPos);
			}

			public void Deserialize(IDeserializer deserializer, StreamingContext context)
			{
				deserializer.ReadVersion(1);
				state = (State)deserializer.ReadObject();
				// The four reads run left to right as X, Y, Width, Height, which matches the write
				// order in Serialize.
				Rectangle = new Rectangle(deserializer.ReadInt32(), deserializer.ReadInt32(), deserializer.ReadInt32(), deserializer.ReadInt32());
				LabelPos = (StateLabelPos)deserializer.ReadInt32();
			}
		}

		/// <summary>
		/// Holds the states laid out in the current pass, and also tracks what is under the mouse:
		/// a state, whether its label was hit, or an annotation handle.
		/// </summary>
		class StateDTGroup : IEnumerable
		{
			private AnimationEditControl edit;
			private StateDT[] dts;
			private int count;
			public StateDT Over;
			public Annotation OverAnnotation;
			public AnnotationHandle OverAnnotationHandle;
			public bool OverLabel;

			public int Count
			{
				get { return count; }
			}

			public StateDTGroup(AnimationEditControl edit)
			{
				this.edit = edit;
			}

			public StateDT Get(State state)
			{
				StateDT dt = state.DesignTag as StateDT;
				if (dt == null)
				{
					dt = new StateDT(state);
					state.DesignTag = dt;
				}
				return dt;
			}

			/// <summary>
			/// Resets Over and OverAnnotation only; OverAnnotationHandle and OverLabel keep their
			/// last values.
			/// </summary>
			public void ClearAll()
			{
				Clear();
				Over = null;
				OverAnnotation = null;
			}

			public void Clear()
			{
				if (dts != null)
					Array.Clear(dts, 0, dts.Length);
				count = 0;
			}

			public void Add(StateDT dt)
			{
				if (dts == null)
				{
					dts = new StateDT[20];
				}
				else if (count == dts.Length)
				{
					StateDT[] newDts = new StateDT[dts.Length * 2];
					Array.Copy(dts, 0, newDts, 0, dts.Length);
					dts = newDts;
				}
				dts[count++] = dt;
			}

			/// <summary>
			/// Unlike markers, state rectangles are in logical coordinates, so the mouse goes
			/// through MouseToLogic. For each state, the box is tested before its label, and a
			/// state's label is tested before the next state's box. overLabel is true only when the
			/// label matched.
			/// </summary>
			public StateDT Find(int mouseX, int mouseY, out bool overLabel)
			{
				Point p = edit.MouseToLogic(mouseX, mouseY);
				overLabel = false;
				for (int i = 0; i < count; i++)
				{
					StateDT dt = dts[i];
					if (dt.Rectangle.Contains(p))
						return dt;
					if (dt.LabelRectangle.Contains(p))
					{
						overLabel = true;
						return dt;
					}
				}
				return null;
			}

			/// <summary>
			/// Ignores the group's items and walks the animation's annotations in collection order.
			/// It returns the first one whose GetHandle gives a handle other than None. With no
			/// animation loaded, or no hit, it returns null with handle None.
			/// </summary>
			public Annotation FindAnnotation(int mouseX, int mouseY, out AnnotationHandle handle)
			{
				Point p = edit.MouseToLogic(mouseX, mouseY);
				if (edit.animation != null)
				{
					foreach (Annotation annotation in edit.animation.Logic.Annotations)
					{
						AnnotationHandle h = annotation.GetHandle(p);
						if (h != AnnotationHandle.None)
						{
							handle = h;
							return annotation;
						}
					}
				}
				handle = AnnotationHandle.None;
				return null;
			}

			public IEnumerator GetEnumerator()
			{
				return new StateDTGroupEnumerator(this);
			}

			class StateDTGroupEnumerator : IEnumerator
			{
				private StateDTGroup group;
				private int pos = -1;

				public StateDTGroupEnumerator(StateDTGroup group)
				{
					this.group = group;
				}

				public void Reset()
				{
					pos = -1;
				}

				public object Current
				{
					get
					{
						if (pos < 0 || pos >= group.count)
							throw new IndexOutOfRangeException();
						return group.dts[pos];
					}
				}

				public bool MoveNext()
				{
					return ++pos < group.count;
				}
			}
		}

		/// <summary>
		/// Editor data for one StateConnection: the handle offset, Tension (1 by default), the loop
		/// point, and rectangles for the connection handle and two rule labels. Serialization
		/// stores everything but the rectangles and Selected.
		/// </summary>
		class ConnectionDT : IVSerializable
		{
			public StateConnection connection;
			public double HandleShiftX;
			public double HandleShiftY;
			public bool Selected;
			public Rectangle Rule1Rect;
			public Rectangle Rule2Rect;
			public double Tension = 1;
			public Point loopPoint = Point.Empty;
			public Rectangle Rectangle = Rectangle.Empty;

			public ConnectionDT(StateConnection connection)
			{
				this.connection = connection;
			}

			public void Serialize(ISerializer serializer, StreamingContext context)
			{
				serializer.WriteVersion(1);
				serializer.Write(connection);
				serializer.Write(HandleShiftX);
				serializer.Write(HandleShiftY);
				serializer.Write(Tension);
				serializer.Write(loopPoint.X);
				serializer.Write(loopPoint.Y);
			}

			public void Deserialize(IDeserializer deserializer, StreamingContext context)
			{
				deserializer.ReadVersion(1);
				connection = (StateConnection)deserializer.ReadObject();
				HandleShiftX = deserializer.ReadDouble();
				HandleShiftY = deserializer.ReadDouble();
				Tension = deserializer.ReadDouble();
				// Reads X then Y, in the same order Serialize wrote them.
				loopPoint = new Point(deserializer.ReadInt32(), deserializer.ReadInt32());
			}
		}

		class ConnectionDTGroup : IEnumerable
		{
			private AnimationEditControl edit;
			private ConnectionDT[] dts;
			private int count;
			public ConnectionDT Over;
			/// <summary>
			/// Set by the caller from Find's handleIndex: 0 for the main rectangle, 1 for
			/// Rule1Rect, 2 for Rule2Rect, and -1 for none. ClearAll does not reset it.
			/// </summary>
			public int OverHandleIndex;

			public int Count
			{
				get { return count; }
			}

			public ConnectionDTGroup(AnimationEditControl edit)
			{
				this.edit = edit;
			}

			public ConnectionDT Get(StateConnection connection)
			{
				ConnectionDT dt = connection.DesignTag as ConnectionDT;
				if (dt == null)
				{
					dt = new ConnectionDT(connection);
					connection.DesignTag = dt;
				}
				return dt;
			}

			public void ClearAll()
			{
				Clear();
				Over = null;
			}

			public void Clear()
			{
				if (dts != null)
					Array.Clear(dts, 0, dts.Length);
				count = 0;
			}

			public void Add(ConnectionDT dt)
			{
				if (dts == null)
				{
					dts = new ConnectionDT[20];
				}
				else if (count == dts.Length)
				{
					ConnectionDT[] newDts = new ConnectionDT[dts.Length * 2];
					Array.Copy(dts, 0, newDts, 0, dts.Length);
					dts = newDts;
				}
				dts[count++] = dt;
			}

			/// <summary>
			/// Works in logical coordinates. For each connection, it tests the main rectangle
			/// first, then Rule1Rect, then Rule2Rect, so overlapping areas resolve to the lower
			/// index.
			/// </summary>
			public ConnectionDT Find(int mouseX, int mouseY, out int handleIndex)
			{
				Point p = edit.MouseToLogic(mouseX, mouseY);
				for (int i = 0; i < count; i++)
				{
					ConnectionDT dt = dts[i];
					if (dt.Rectangle.Contains(p))
					{
						handleIndex = 0;
						return dt;
					}
					if (dt.Rule1Rect.Contains(p))
					{
						handleIndex = 1;
						return dt;
					}
					if (dt.Rule2Rect.Contains(p))
					{
						handleIndex = 2;
						return dt;
					}
				}
				handleIndex = -1;
				return null;
			}

			public IEnumerator GetEnumerator()
			{
				return new ConnectionDTGroupEnumerator(this);
			}

			class ConnectionDTGroupEnumerator : IEnumerator
			{
				private ConnectionDTGroup group;
				private int pos = -1;

				public ConnectionDTGroupEnumerator(ConnectionDTGroup group)
				{
					this.group = group;
				}

				public void Reset()
				{
					pos = -1;
				}

				public object Current
				{
					get
					{
						if (pos < 0 || pos >= group.count)
							throw new IndexOutOfRangeException();
						return group.dts[pos];
					}
				}

				public bool MoveNext()
				{
					return ++pos < group.count;
				}
			}
		}

		/// <summary>
		/// Layout of one keyframe: its marker rectangle and screen position, plus optional left and
		/// right control handles. HasLeft and HasRight decide whether the handle rectangles take
		/// part in hit tests.
		/// </summary>
		class KeyFrameDT
		{
			public KeyFrameBase kf;
			public bool Selected;
			public Rectangle Rectangle;
			public Point ScreenPos;
			public bool HasLeft;
			public bool HasRight;
			public Point RightPos;
			public Point LeftPos;
			public Point RightPosBezier;
			public Point LeftPosBezier;
			public Rectangle LeftRectangle;
			public Rectangle RightRectangle;

			public KeyFrameDT(KeyFrameBase kf)
			{
				this.kf = kf;
			}
		}

		class KeyFrameDTGroup : IEnumerable
		{
			private AnimationEditControl edit;
			private KeyFrameDT[] dts;
			private int count;
			public KeyFrameDT Over;
			/// <summary>
			/// Part of the hovered keyframe that Find reports: the keyframe itself, its left
			/// handle, or its right handle.
			/// </summary>
			public CPOver CPOver;

			public int Count
			{
				get { return count; }
			}

			public KeyFrameDTGroup(AnimationEditControl edit)
			{
				this.edit = edit;
			}

			public KeyFrameDT Get(KeyFrameBase kf)
			{
				KeyFrameDT dt = kf.DesignTag as KeyFrameDT;
				if (dt == null)
				{
					dt = new KeyFrameDT(kf);
					kf.DesignTag = dt;
				}
				return dt;
			}

			public void ClearAll()
			{
				Clear();
				Over = null;
			}

			public void Clear()
			{
				if (dts != null)
					Array.Clear(dts, 0, dts.Length);
				count = 0;
			}

			public void Add(KeyFrameDT dt)
			{
				if (dts == null)
				{
					dts = new KeyFrameDT[20];
				}
				else if (count == dts.Length)
				{
					KeyFrameDT[] newDts = new KeyFrameDT[dts.Length * 2];
					Array.Copy(dts, 0, newDts, 0, dts.Length);
					dts = newDts;
				}
				dts[count++] = dt;
			}

			/// <summary>
			/// The hit test depends on viewMode. In Time mode, rectangles are relative to
			/// diagramArea and also offset by treePos.Y. For example, with the area at (10,20),
			/// treePos.Y 15 and the mouse at (110,70), the point tested is (100,35). In Time mode
			/// cpOver is CP even on a miss. In Diagram mode there is no tree offset, each keyframe
			/// is tested as center, then left, then right handle, and a miss leaves None. Any other
			/// mode returns null.
			/// </summary>
			public KeyFrameDT Find(int mouseX, int mouseY, out CPOver cpOver)
			{
				cpOver = CPOver.None;
				if (edit.viewMode == AnimEditViewMode.Time)
				{
					cpOver = CPOver.CP;
					Rectangle area = edit.diagramArea;
					Point tree = edit.treePos;
					Point p = new Point(mouseX - area.X, mouseY - area.Y - tree.Y);
					for (int i = 0; i < count; i++)
					{
						KeyFrameDT dt = dts[i];
						if (dt.Rectangle.Contains(p))
							return dt;
					}
					return null;
				}
				if (edit.viewMode == AnimEditViewMode.Diagram)
				{
					Rectangle area = edit.diagramArea;
					Point p = new Point(mouseX - area.X, mouseY - area.Y);
					for (int i = 0; i < count; i++)
					{
						KeyFrameDT dt = dts[i];
						if (dt.Rectangle.Contains(p))
						{
							cpOver = CPOver.CP;
							return dt;
						}
						if (dt.HasLeft && dt.LeftRectangle.Contains(p))
						{
							cpOver = CPOver.Left;
							return dt;
						}
						if (dt.HasRight && dt.RightRectangle.Contains(p))
						{
							cpOver = CPOver.Right;
							return dt;
						}
					}
					return null;
				}
				return null;
			}

			public IEnumerator GetEnumerator()
			{
				return new KeyFrameDTGroupEnumerator(this);
			}

			class KeyFrameDTGroupEnumerator : IEnumerator
			{
				private KeyFrameDTGroup group;
				private int pos = -1;

				public KeyFrameDTGroupEnumerator(KeyFrameDTGroup group)
				{
					this.group = group;
				}

				public void Reset()
				{
					pos = -1;
				}

				public object Current
				{
					get
					{
						if (pos < 0 || pos >= group.count)
							throw new IndexOutOfRangeException();
						return group.dts[pos];
					}
				}

				public bool MoveNext()
				{
					return ++pos < group.count;
				}
			}
		}

		/// <summary>
		/// Editor display ranges for one Slice on the x and y axes. They start as
		/// DisplayRange.Empty until set, and are serialized as start and end pairs.
		/// </summary>
		class SliceDT : IVSerializable
		{
			public Slice slice;
			public DisplayRange xRange = DisplayRange.Empty;
			public DisplayRange yRange = DisplayRange.Empty;

			public SliceDT(Slice slice)
			{
				this.slice = slice;
			}

			public static SliceDT Get(Slice slice)
			{
				SliceDT dt = slice.DesignTag as SliceDT;
				if (dt == null)
				{
					dt = new SliceDT(slice);
					slice.DesignTag = dt;
				}
				return dt;
			}

			public void Serialize(ISerializer serializer, StreamingContext context)
			{
				serializer.WriteVersion(1);
				serializer.Write(slice);
				serializer.Write(xRange.Start);
				serializer.Write(xRange.End);
				serializer.Write(yRange.Start);
				serializer.Write(yRange.End);
			}

			public void Deserialize(IDeserializer deserializer, StreamingContext context)
			{
				deserializer.ReadVersion(1);
				slice = (Slice)deserializer.ReadObject();
				// Each DisplayRange takes two reads, start then end, in the order Serialize wrote
				// them.
				xRange = new DisplayRange(deserializer.ReadDouble(), deserializer.ReadDouble());
				yRange = new DisplayRange(deserializer.ReadDouble(), deserializer.ReadDouble());
			}
		}

		/// <summary>
		/// Base for the editor of one channel row. valueValid marks whether the cached value was
		/// read successfully; subclasses fill it in UpdateValue.
		/// </summary>
		abstract class ValueEditor
		{
			protected ChannelDT dt;
			protected ChannelBase channel;
			protected AnimationEditControl edit;
			
			#region Editing
			protected bool valueValid;

			protected abstract object GetValue();
			protected abstract void SetValue(object value);

			/// <summary>
			/// The getter re-reads only when the cache is invalid. The setter always re-reads after
			/// writing, so the cache reflects what the state or keyframe holds rather than the raw
			/// value passed in.
			/// </summary>
			public object Value
			{
				get 
				{ 
					if (!valueValid) UpdateValue();
					return GetValue();
				}
				set 
				{ 
					SetValue(value);
					UpdateValue();
				}
			}
			#endregion
			#region Public Methods

			/// <summary>
			/// The base version only invalidates the cache. Subclasses that read a value override
			/// it to fetch the value and set valueValid themselves.
			/// </summary>
			public virtual void UpdateValue()
			{
				valueValid = false;
			}
			/// <summary>
			/// The channel is taken from dt once here, so an editor stays tied to that channel.
			/// </summary>
			public ValueEditor(AnimationEditControl edit, ChannelDT dt)
			{
				this.edit = edit;
				this.dt	= dt;
				this.channel = dt.Channel;

			}
			#endregion
			#region Drawing
			public virtual void Paint(System.Drawing.Graphics g, bool highLight, Color fgd)
			{
			}

			public virtual Action MouseDown(System.Windows.Forms.MouseEventArgs e)
			{
				return null;
			}
			public virtual void MouseMove(System.Windows.Forms.MouseEventArgs e)
			{
			}
			public virtual void MouseUp(System.Windows.Forms.MouseEventArgs e)
			{
			}

			/// <summary>
			/// Rows are painted only after a successful read unless a subclass overrides this.
			/// </summary>
			public virtual bool ShouldPaint()
			{
				return valueValid;
			}
			public virtual void InvalidateValue()
			{
				valueValid = false;
			}

			#endregion
		}

		/// <summary>
		/// Editor for channels with nothing to show: it never paints, always reads null, and
		/// ignores writes.
		/// </summary>
		class NullValueEditor : ValueEditor
		{
			override public bool ShouldPaint()
			{
				return false;
			}

			protected override object GetValue()
			{
				return null;
			}
			protected override void SetValue(object value)
			{
			}
			override public void UpdateValue()
			{
				base.UpdateValue();
			}

			public NullValueEditor(AnimationEditControl edit, ChannelDT dt)  : base(edit, dt)
			{
			}

		}
		class ReadonlyValueEditor : ValueEditor
		{
			private object _value;

			/// <summary>
			/// For a selected non-soft state, the value comes from its Values table. Otherwise, it
			/// is the result of channel.SetValue(NOVALUE). The value is valid unless the result is
			/// the NOVALUE object itself.
			/// </summary>
			override public void UpdateValue()
			{
				if (edit.selectedState != null &&
					!edit.selectedState.IsSoftState) 
				{
					_value = edit.selectedState.Values[channel];
				}
				else
				{
					_value = channel.SetValue(KeyFrameBase.NOVALUE);
				}
				valueValid = (_value != KeyFrameBase.NOVALUE);
			}

			protected override object GetValue()
			{
				return _value;
			}
			protected override void SetValue(object value)
			{
			}

			public ReadonlyValueEditor(AnimationEditControl edit, ChannelDT dt)  : base(edit, dt)
			{
			}
			
			/// <summary>
			/// Does not check valueValid; callers rely on ShouldPaint. A null value is drawn as
			/// "&lt;null&gt;", in red when highlighted, trimmed and centered in the row rectangle.
			/// </summary>
			public override void Paint(System.Drawing.Graphics g, bool highLight, Color fgd)
			{
				string str;
				if( _value == null )
					str = "<null>";
				else
					str = _value.ToString();

				g.DrawString(str, edit.Font, new SolidBrush(highLight ? Color.Red : fgd), dt.Rectangle, fmtCenterTrimmed);
			}
		}
		/// <summary>
		/// Editor for event channels, shown as an AKFValue direction. States store only on/off,
		/// while keyframes hold the full direction.
		/// </summary>
		class EventChannelValueEditor : ValueEditor
		{
			private AKFValue _value;
			private KeyFrameBase boundToKeyFrame;
		
			override public void UpdateValue()
			{
				// Clearing the binding first means a failed lookup leaves nothing bound, so
				// SetValue and Paint then skip the keyframe path.
				this.boundToKeyFrame = null;
				if (edit.selectedState != null &&
					!edit.selectedState.IsSoftState) 
				{
					object o = edit.selectedState.Values[channel];
					if (o is bool)
					{
						// A stored bool is mapped to the event directions: false becomes None, true
						// becomes Both. SetValue writes back only (Direction != None), so
						// any other direction is stored as true.
						this._value.Direction = (((bool)o == false) ? AKFValueDirection.None : AKFValueDirection.Both);
						this.valueValid = true;
					}
				}
				else
				{
					// Any exception from the keyframe lookup is caught, leaving the binding and
					// valueValid as they were at that point.
					try
					{
						KeyFrameCollection kfc = edit.slice.GetKeyFrameCollection(channel);				
						if (kfc != null)
						{
							KeyFrameIndexRelation r;
							int i = kfc.FindIndex(edit.timeLine, out r);
							// Binds only to a keyframe lying exactly at the current time. Without
							// an exact hit, nothing is bound and valueValid is left unchanged.
							if (i >= 0 && r == KeyFrameIndexRelation.Exact)
							{
								this.boundToKeyFrame = kfc[i];
								object o2 = this.boundToKeyFrame.GetValue();
								if (o2 is bool) 
								{
									this._value.Direction = (((bool)o2 == false) ? AKFValueDirection.None : AKFValueDirection.Both);
									this.valueValid = true;
								}
								else if (o2 is AKFValue) 
								{
									this._value = (AKFValue)o2;
									this.valueValid = true;
								}
								else
									this.valueValid = false;

							}
						}
					}
					catch {}
				}
			}

			/// <summary>
			/// Reports null rather than a stale value when the last read failed.
			/// </summary>
			protected override object GetValue()
			{
				return valueValid ? (object)this._value : null;
			}
			/// <summary>
			/// A null value is ignored. A value that is neither bool nor AKFValue leaves _value
			/// unchanged but is still written back. With no selected non-soft state and no bound
			/// keyframe, only the local copy changes until the next UpdateValue.
			/// </summary>
			protected override void SetValue(object value)
			{
				if (value != null)
				{
					if (value is bool) 
					{
						this._value.Direction = (((bool)value == false) ? AKFValueDirection.None : AKFValueDirection.Both);
					}
					else if (value is AKFValue)
						this._value = (AKFValue)value;

					if (edit.selectedState != null &&
						!edit.selectedState.IsSoftState) 
					{
						// States store the event as a plain bool, so the Left and Right bits
						// collapse into one on/off value here.
						edit.selectedState.Values[channel] = (_value.Direction != AKFValueDirection.None);
						
					}
					else
					{
						if (this.boundToKeyFrame != null)
						{
							this.boundToKeyFrame.SetValue(this._value);
						}
					}
				}
			}
			
			public EventChannelValueEditor(AnimationEditControl edit, ChannelDT dt)  : base(edit, dt)
			{
			}

			/// <summary>
			/// In state mode, the on/off symbol is drawn only when the shared property editor is a
			/// PropertyEditorWindow. In keyframe mode, a box is drawn with two triangles around its
			/// center. For example, a rectangle at X 0 with Width 20 gives cx 10, so the right
			/// triangle spans x 13 to 18.
			/// </summary>
			public override void Paint(Graphics g, bool highLight, Color fgd)
			{
				if (valueValid)
				{
					if (edit.selectedState != null &&
						!edit.selectedState.IsSoftState) 
					{
						PropertyEditorWindow wnd = Zalrafen.Designer.Shared.VDesigner.PropertyEditor as PropertyEditorWindow;
						if( wnd != null )
							wnd.PaintBooleanSymbol(g, highLight, dt.Rectangle, this._value.Direction != AKFValueDirection.None);
					}
					else
					{
						if (this.boundToKeyFrame != null)
						{
							Rectangle r = dt.Rectangle;
							g.DrawRectangle(Pens.Black, r.X, r.Y, r.Width - 1, r.Height - 1);
							int cx = r.Left + (r.Right - r.Left) / 2;
							int cy = r.Top + (r.Bottom - r.Top) / 2;
							// The right-hand triangle shows the Right bit, filled when it is set
							// and outlined when it is not. The left-hand triangle below shows the
							// Left bit in the same way.
							if ((_value.Direction & AKFValueDirection.Right) != 0)
							{
								g.FillPolygon(new SolidBrush(fgd), new Point[] {
																				   new Point(cx + 3, cy - 5),
																				   new Point(cx + 8, cy),
																				   new Point(cx + 3, cy + 5),
																			   });
							}
							else
							{
								g.DrawPolygon(new Pen(fgd), new Point[] {
																			new Point(cx + 3, cy - 4),
																			new Point(cx + 7, cy),
																			new Point(cx + 3, cy + 4),
																		});
							}

							if ((_value.Direction & AKFValueDirection.Left) != 0)
							{
								g.FillPolygon(new SolidBrush(fgd), new Point[] {
																				   new Point(cx - 3, cy - 5),
																				   new Point(cx - 8, cy),
																				   new Point(cx - 3, cy + 5),
																			   });
							}
							else
							{
								g.DrawPolygon(new Pen(fgd), new Point[] {
																			new Point(cx - 4, cy - 4),
																			new Point(cx - 8, cy),
																			new Point(cx - 4, cy + 4),
																		});
							}
						}
					}
				}
			}

			/// <summary>
			/// Acts only on a left click with a valid value. In state mode it toggles between None
			/// and Both. Assigning through Value writes the change back and re-reads it before
			/// Invalidate repaints. Always returns null, so no Action is produced.
			/// </summary>
			public override Action MouseDown(System.Windows.Forms.MouseEventArgs e)
			{
				if (e.Button == MouseButtons.Left &&
					valueValid)
				{
					if (edit.selectedState != null &&
						!edit.selectedState.IsSoftState) 
					{
						AKFValue boolVal = this._value;
						boolVal.Direction = (this._value.Direction == AKFValueDirection.None) ? AKFValueDirection.Both : AKFValueDirection.None;
						this.Value = boolVal;
						edit.Invalidate();
					
					} 
					else
					{
						if (this.boundToKeyFrame != null)
						{
							// Steps the two direction bits through 0,1,2,3 and back to 0, so each
							// left click moves to the next combination of Left and Right.
							AKFValue next = this._value;
							next.Direction = (AKFValueDirection)(((int)this._value.Direction + 1) & 3);
							this.Value = next;
							edit.Invalidate();
						}
					}
				}
				return null;
			}

		
		}
		partial class NumberValueEditor : ValueEditor
		{
			int typeIndex;
			string format;
			string strValue;
			Type type;
			private PropertyChannel propChannel;
			private object _value;
			private KeyFrameBase boundToKeyFrame;
			private int moved;
			object _startValue;
			int startX;

			/// <summary>
			/// Returns the cached value without checking it; the base Value getter refreshes it
			/// through UpdateValue first when valueValid is false.
			/// </summary>
			override protected object GetValue()
			{
			
				return this._value;
			}
		}
	}
}
