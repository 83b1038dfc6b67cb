/*
 * Provides the value cells that the animation edit control paints and edits for each channel row:
 * one editor each for numeric properties, booleans, animation controller channels and graph
 * controller channels. Each editor's UpdateValue reads its value either from the selected hard
 * state or from the key frame lying exactly on the current time line. That key frame is remembered
 * in boundToKeyFrame, and the cell gets a black frame when one is found. SetValue and the mouse
 * handlers write back to the same place. The numeric and graph editors start a drag on a single
 * left press by subscribing to the global mouse capture, and MouseUp unsubscribes; a double click
 * opens an inline LabelEdit instead. The file also holds several small enums and the DisplayRange
 * struct.
 */
using System;
using System.ComponentModel;
using System.Drawing;
using System.Data;
using System.Windows.Forms;
using System.Runtime.Remoting.Messaging;
using System.Runtime.CompilerServices;
using System.Xml.Serialization;

using Zalrafen.Kernel;
using Zalrafen.Kernel.Sys;
using Zalrafen.Kernel.CModel;
using Zalrafen.Kernel.IO;
using Zalrafen.Kernel.Animation;
using Zalrafen.Designer.Shared;
using Syncfusion.Windows.Forms.Tools.XPMenus;


namespace Zalrafen.Designer
{
	internal partial class AnimationEditControl : Control, ISupportInitialize
	{
		#region Helper Classes

		private partial class NumberValueEditor : ValueEditor
		{
			/// <summary>
			/// Values whose runtime type differs from the property type are ignored, so an int
			/// passed to a float channel changes nothing. The result of channel.SetValue becomes
			/// the editor's current value.
			/// </summary>
			protected override void SetValue(object value)
			{
				if (value == null) return;
				if (value.GetType() == this.type)
				{
					this._value = this.channel.SetValue(value);

					// A selected hard state takes priority over key frames. A soft state falls
					// through to the key frame path.
					if (this.edit.selectedState != null
						&& !this.edit.selectedState.IsSoftState)
					{
						this.edit.selectedState.Values[this.channel] = this._value;
					}
					else if (this.boundToKeyFrame != null)
					{
						// The key frame stores the value first, and then the channel is set again.
						// The result of that second call becomes the shown value.
						this.boundToKeyFrame.SetValue(this._value);
						this._value = this.channel.SetValue(value);
					}

					this.channel.Animation.InvalidateTargets();

					// channel.SetValue can yield null or the NOVALUE sentinel, and either one
					// leaves the cell showing empty text.
					this.valueValid = this._value != null
						&& this._value != KeyFrameBase.NOVALUE;
				}
			}

			public override void UpdateValue()
			{
				// Cleared first so that a key frame found at an earlier time line position is
				// never written to after the time line moves.
				this.boundToKeyFrame = null;

				if (this.edit.selectedState != null
					&& !this.edit.selectedState.IsSoftState)
				{
					this._value = this.edit.selectedState.Values[this.channel];
				}
				else
				{
					try
					{
						KeyFrameCollection kfc = this.edit.slice.GetKeyFrameCollection(this.channel);
						if (kfc != null)
						{
							KeyFrameIndexRelation rel;
							int idx = kfc.FindIndex(this.edit.timeLine, out rel);
							// Only an exact hit on the current time binds the cell. Positions
							// before or after a key frame leave it unbound.
							if (idx >= 0 && rel == KeyFrameIndexRelation.Exact)
							{
								this.boundToKeyFrame = kfc[idx];
								this._value = this.boundToKeyFrame.GetValue();
							}
						}
					}
					catch
					{
					}

					// Reached when there is no key frame collection, no exact key frame, or the
					// lookup threw. The channel is then reset to NOVALUE and that result is shown.
					if (this.boundToKeyFrame == null)
					{
						this._value = this.channel.SetValue(KeyFrameBase.NOVALUE);
					}
				}

				this.valueValid = this._value != null
					&& this._value != KeyFrameBase.NOVALUE;

				this.UpdateVisuals();
			}

			private void UpdateVisuals()
			{
				if (this.valueValid)
				{
					// For float, double and decimal the format keeps at least one and at most four
					// decimals: 2 shows as "2.0", 1.5 as "1.5" and 0.123456 as "0.1235". The
					// current culture's separator is used.
					this.strValue = string.Format(this.format, this._value);
				}
				else
				{
					this.strValue = "";
				}
			}

			public static bool SupportsType(Type t)
			{
				return MinMaxAttribute.IsSupportedType(t);
			}

			public NumberValueEditor(
				AnimationEditControl edit,
				ChannelDT dt
				)
				: base(edit, dt)
			{
				// The channel must be a PropertyChannel, because the next line reads its
				// PropertyType through the as-cast result.
				this.propChannel = dt.Channel as PropertyChannel;
				this.type = this.propChannel.PropertyType;
				this.typeIndex = MinMaxAttribute.GetTypeIndex(this.type);

				if (this.type == typeof(float)
					|| this.type == typeof(double)
					|| this.type == typeof(decimal))
				{
					this.format = "{0:0.0###}";
				}
				else
				{
					this.format = "{0}";
				}
			}

			public override void Paint(Graphics g, bool highLight, Color fgd)
			{
				// The text is drawn in the foreground colour when the cell sits on a key frame or
				// matches the channel's last animated value; otherwise it is drawn in red.
				bool on =
					this.boundToKeyFrame != null
					|| ((_value != null)
					&& _value.Equals(dt.Channel.LastAnimatedValue));

				g.DrawString(
					this.strValue,
					edit.Font,
					new SolidBrush(
						on
						? fgd
						: Color.Red),
					dt.Rectangle,
					fmtCenterTrimmed);

				if (this.boundToKeyFrame != null)
				{
					// Width and height are reduced by one because DrawRectangle's outline extends
					// one pixel past the given size; this keeps the frame inside the cell.
					Rectangle r = dt.Rectangle;
					g.DrawRectangle(Pens.Black,
						r.X,
						r.Y,
						r.Width - 1,
						r.Height - 1);
				}
			}

			public override Action MouseDown(MouseEventArgs e)
			{
				// Invalid values cannot be dragged or edited inline.
				if (e.Button == MouseButtons.Left && this.valueValid)
				{
					if (e.Clicks == 2)
					{
						Rectangle r = dt.Rectangle;
						Rectangle b = this.edit.propArea;
						Point pos = this.edit.treePos;

						// The cell rectangle is relative to the property area and the tree's
						// scroll position, so it is shifted into control coordinates. It is then
						// narrowed by 5 pixels on each side for the text box.
						r.Offset(b.X, b.Y + pos.Y + 1);
						r.Inflate(-5, 0);

						new LabelEdit(
							this.edit,
							this.edit.ForeColor,
							this.edit.BackColor,
							r,
							this.strValue,
							new LabelEditHandler(EditDone),
							null,
							HorizontalAlignment.Center,
							false);
					}
					else
					{
						// The drag is measured from the value at the press, not applied step by
						// step, so rounding does not build up.
						this._startValue = this._value;

						this.startX = e.X;
						Global.MouseCapture.MouseEvent += new DxMouseEventHandler(MouseCapture_MouseEvent);
						this.moved = 0;

						// The returned action lets the control keep routing mouse events to this
						// editor until MouseUp clears edit.action.
						return new ValueEditorAction(edit, this);
					}
				}

				return null;
			}

			private void EditDone(object sender, LabelEditEventArgs le)
			{
				if (le.Result == DialogResult.OK)
				{
					try
					{
						// Blank input is read as zero. Parse failures are swallowed and leave the
						// value unchanged.
						string str = le.LabelText.Trim();
						if (str == "")
							str = "0";

						object o = MinMaxAttribute.Parse(this.typeIndex, str);

						if (o != null)
						{
							this.Value = o;
						}
					}
					catch
					{ }
				}
			}

			private void MouseCapture_MouseEvent(object sender, DxMouseState state)
			{
				try
				{
					// moved is the total horizontal mouse movement since the press. For example,
					// three events of +2 give moved = 6, and the new value is computed from
					// _startValue and 6.
					this.moved = this.moved + state.XM;

					object o = MinMaxAttribute.Move(
						this._startValue,
						this.moved, null,
						this.typeIndex,
						null, null, null);

					this.Value = o;
				}
				catch
				{ }

				// Repaints even if Move or the assignment threw.
				edit.Invalidate();
			}
			public override void MouseMove(MouseEventArgs e)
			{
			}

			public override void MouseUp(MouseEventArgs e)
			{
				if (e.Button == MouseButtons.Left)
				{
					edit.action = null;
					// A new delegate instance removes the earlier subscription because delegates
					// compare equal when their target and method match.
					Global.MouseCapture.MouseEvent -= new DxMouseEventHandler(MouseCapture_MouseEvent);
				}

				base.MouseUp(e);
			}
		}

		private class BooleanValueEditor : ValueEditor
		{
			private PropertyChannel propChannel;

			private object _value;
			private KeyFrameBase boundToKeyFrame;

			protected override object GetValue()
			{
				return this._value;
			}

			protected override void SetValue(object value)
			{
				if (value == null) return;
				if (value is bool)
				{
					this._value = this.channel.SetValue(value);

					if (this.edit.selectedState != null
						&& !this.edit.selectedState.IsSoftState)
					{
						// The state stores the incoming value itself, not the channel's returned
						// value, and the channel is then set again.
						this.edit.selectedState.Values[this.channel] = value;
						this.channel.SetValue(value);
					}
					else if (this.boundToKeyFrame != null)
					{
						this.boundToKeyFrame.SetValue(this._value);
						this._value = this.channel.SetValue(value);
					}

					this.channel.Animation.InvalidateTargets();

					// Valid only when the channel returned a bool.
					this.valueValid = this._value is bool;
				}
			}

			public override void UpdateValue()
			{
				this.boundToKeyFrame = null;

				if (this.edit.selectedState != null
					&& !this.edit.selectedState.IsSoftState)
				{
					this._value = this.edit.selectedState.Values[this.channel];
				}
				else
				{
					try
					{
						KeyFrameCollection kfc = this.edit.slice.GetKeyFrameCollection(this.channel);
						if (kfc != null)
						{
							KeyFrameIndexRelation rel;
							int idx = kfc.FindIndex(this.edit.timeLine, out rel);
							if (idx >= 0 && rel == KeyFrameIndexRelation.Exact)
							{
								this.boundToKeyFrame = kfc[idx];
								this._value = this.boundToKeyFrame.GetValue();
							}
						}
					}
					catch
					{
					}

					if (this.boundToKeyFrame == null)
					{
						this._value = this.channel.SetValue(KeyFrameBase.NOVALUE);
					}
				}

				this.valueValid = this._value is bool;
			}

			public static bool SupportsType(Type t)
			{
				return t == typeof(bool);
			}

			public BooleanValueEditor(
				AnimationEditControl edit,
				ChannelDT dt
				)
				: base(edit, dt)
			{
				this.propChannel = dt.Channel as PropertyChannel;
			}

			public override void Paint(Graphics g, bool highLight, Color fgd)
			{
				if (this._value is bool)
				{
					bool b = (bool)this._value;

					// Drawing is delegated to the property editor window, so nothing is drawn when
					// the designer's property editor is of another type.
					PropertyEditorWindow pw =
						VDesigner.PropertyEditor as PropertyEditorWindow;

					if (pw != null)
					{
						pw.PaintBooleanSymbol(g, highLight, dt.Rectangle, b);
					}
				}

				if (this.boundToKeyFrame != null)
				{
					Rectangle r = dt.Rectangle;
					g.DrawRectangle(Pens.Black,
						r.X,
						r.Y,
						r.Width - 1,
						r.Height - 1);
				}
			}

			public override Action MouseDown(MouseEventArgs e)
			{
				if (e.Button == MouseButtons.Left)
				{
					// Clicking an unset or invalid cell writes false; otherwise the current value
					// is toggled.
					bool b = false;

					if (this.valueValid)
					{
						b = !(bool)this._value;
					}

					this.Value = b;

					edit.Invalidate();
				}

				return null;
			}
		}

		private class AnimationValueEditor : ValueEditor
		{
			private AnimationControllerChannel animChannel;

			private object _value;
			private KeyFrameBase boundToKeyFrame;

			protected override object GetValue()
			{
				return this._value;
			}

			/// <summary>
			/// Only stores the value locally and updates valueValid. It writes to neither the
			/// channel nor any key frame, and anything other than a CKFValue or State marks the
			/// cell invalid.
			/// </summary>
			protected override void SetValue(object value)
			{
				if (value != null
					&& (value is CKFValue || value is State))
				{
					this._value = value;
					this.valueValid = true;
				}
				else
				{
					this.valueValid = false;
				}
			}

			public override void UpdateValue()
			{
				this.boundToKeyFrame = null;
				if (this.edit.selectedState != null
					&& !this.edit.selectedState.IsSoftState)
				{
					this._value = this.edit.selectedState.Values[this.channel];

					this.valueValid = true;
				}
				else
				{
					try
					{
						KeyFrameCollection kfc = this.edit.slice.GetKeyFrameCollection(this.channel);
						if (kfc != null)
						{
							KeyFrameIndexRelation rel;
							int idx = kfc.FindIndex(this.edit.timeLine, out rel);

							if (idx >= 0)
							{
								switch (rel)
								{
									// Before the found key frame: the value of the preceding key
									// frame is shown. If the time lies before the first key frame,
									// that frame's state connection is turned into the state it
									// starts from: Mark1, or Mark2 when reversed.
									case KeyFrameIndexRelation.Before:
										{
											this.boundToKeyFrame = null;

											if (idx > 0)
											{
												this._value = kfc[idx - 1].GetValue();
												this.valueValid = true;
											}
											else
											{
												this._value = kfc[0].GetValue();
												if (this._value is CKFValue)
												{
													CKFValue v = (CKFValue)this._value;
													if (v.StateConnection != null)
													{
														this._value = new CKFValue(
															!v.Reverse
															? v.StateConnection.Mark1.State
															: v.StateConnection.Mark2.State);
													}
													this.valueValid = true;
												}
											}
										}
										break;

									case KeyFrameIndexRelation.Exact:

										this.boundToKeyFrame = kfc[idx];
										this._value = this.boundToKeyFrame.GetValue();
										this.valueValid = true;

										break;

									case KeyFrameIndexRelation.After:
										{
											// After the found key frame: the loop walks backwards
											// from idx towards the first key frame and stops at
											// the first CKFValue. That value's state connection is
											// turned into the state it ends in: Mark2, or Mark1
											// when reversed.
											for (int i = 0; i <= idx; i++)
											{
												this._value = kfc[idx - i].GetValue();
												if (this._value != null
													&& this._value is CKFValue)
												{
													CKFValue v = (CKFValue)this._value;
													if (v.StateConnection != null)
													{
														this._value = new CKFValue(
															!v.Reverse
															? v.StateConnection.Mark2.State
															: v.StateConnection.Mark1.State);
													}

													this.valueValid = true;

													// Setting i past idx ends the loop after the first
													// match.
													i = idx + 1;
												}
											}
										}
										break;
								}
							}
						}
					}
					catch
					{
					}
				}
			}

			public AnimationValueEditor(
				AnimationEditControl edit,
				ChannelDT dt
				)
				: base(edit, dt)
			{
				this.animChannel = dt.Channel as AnimationControllerChannel;
			}

			public override void Paint(Graphics g, bool highLight, Color fgd)
			{
				if (this._value != null)
				{
					g.DrawString(
						this._value.ToString(),
						edit.Font,
						new SolidBrush(fgd),
						dt.Rectangle,
						fmtCenterTrimmed);
				}

				if (this.boundToKeyFrame != null)
				{
					Rectangle r = dt.Rectangle;
					g.DrawRectangle(Pens.Black,
						r.X,
						r.Y,
						r.Width - 1,
						r.Height - 1);
				}
			}

			public override Action MouseDown(MouseEventArgs e)
			{
				// Any mouse button on a cell bound to a controller key frame opens the key frame
				// editor.
				if (this.boundToKeyFrame is ControllerKeyFrame)
				{
					KeyFrameEditor.Edit(
						this.edit,
						(ControllerKeyFrame)this.boundToKeyFrame);
				}

				return null;
			}

			public override void MouseMove(MouseEventArgs e)
			{
			}

			public override void MouseUp(MouseEventArgs e)
			{
			}
		}

		private class GraphValueEditor : ValueEditor
		{
			private GraphControllerChannel graphChannel;

			private object _value;
			private KeyFrameBase boundToKeyFrame;

			protected override object GetValue()
			{
				return this._value;
			}

			/// <summary>
			/// Like the animation editor, this only stores a GCKFValue locally; the mouse paths
			/// write to boundToKeyFrame directly.
			/// </summary>
			protected override void SetValue(object value)
			{
				if (value != null
					&& value is GCKFValue)
				{
					this._value = value;
					this.valueValid = true;
				}
				else
				{
					this.valueValid = false;
				}
			}

			public override void UpdateValue()
			{
				this.boundToKeyFrame = null;
				if (this.edit.selectedState != null
					&& !this.edit.selectedState.IsSoftState)
				{
					this._value = this.edit.selectedState.Values[this.channel];

					this.valueValid = true;
				}
				else
				{
					try
					{
						KeyFrameCollection kfc = this.edit.slice.GetKeyFrameCollection(this.channel);
						if (kfc != null)
						{
							KeyFrameIndexRelation rel;
							int idx = kfc.FindIndex(this.edit.timeLine, out rel);
							if (idx >= 0 && rel == KeyFrameIndexRelation.Exact)
							{
								this.boundToKeyFrame = kfc[idx];
								this._value = this.boundToKeyFrame.GetValue();
								this.valueValid = true;
							}
							else
							{
								this.boundToKeyFrame = null;
								// Without an exact key frame the channel is reset to NOVALUE, and
								// the cell is still marked valid so the result is painted.
								this._value = this.channel.SetValue(KeyFrameBase.NOVALUE);
								this.valueValid = true;
							}
						}
					}
					catch
					{
					}
				}
			}

			private int typeIndex;

			public GraphValueEditor(
				AnimationEditControl edit,
				ChannelDT dt
				)
				: base(edit, dt)
			{
				this.graphChannel = dt.Channel as GraphControllerChannel;
				// Drags and typed input are handled as float values.
				this.typeIndex = MinMaxAttribute.GetTypeIndex(typeof(float));
			}

			public override void Paint(Graphics g, bool highLight, Color fgd)
			{
				if (this._value != null)
				{
					// The "v" format is used only when a state is selected or a key frame is
					// bound.
					string formatstr =
						this.edit.selectedState == null
						&& this.boundToKeyFrame == null
						? "{0}"
						: "{0:v}";

					g.DrawString(
						string.Format(formatstr, _value),
						edit.Font,
						new SolidBrush(fgd),
						dt.Rectangle,
						fmtCenterTrimmed);

					if (this.boundToKeyFrame != null)
					{
						Rectangle r = dt.Rectangle;
						g.DrawRectangle(
							Pens.Black,
							r.X,
							r.Y,
							r.Width - 1,
							r.Height - 1
							);
					}
				}
			}

			public override Action MouseDown(MouseEventArgs e)
			{
				if (e.Button == MouseButtons.Left &&
					this.boundToKeyFrame is GraphControllerKeyFrame &&
					this._value is GCKFValue)
				{
					GCKFValue v = (GCKFValue)this._value;

					// Only Pause values can be dragged or typed. A double click on a Stop value
					// turns it into a Pause with offset 0.
					if (v.Type == GCKFType.Pause)
					{
						if (e.Clicks == 2)
						{
							Rectangle r = dt.Rectangle;
							Rectangle b = this.edit.propArea;
							Point pos = this.edit.treePos;

							r.Offset(b.X, b.Y + pos.Y + 1);
							r.Inflate(-5, 0);

							new LabelEdit(
								this.edit,
								this.edit.ForeColor,
								this.edit.BackColor,
								r,
								v.ToString(),
								new LabelEditHandler(EditDone),
								null,
								HorizontalAlignment.Center,
								false);
						}
						else
						{
							// The drag starts from the pause offset, not from the whole GCKFValue.
							this._startValue = v.Offset;

							this.startX = e.X;
							Global.MouseCapture.MouseEvent += new DxMouseEventHandler(MouseCapture_MouseEvent);
							this.moved = 0;

							return new ValueEditorAction(edit, this);
						}
					}
					else if (v.Type == GCKFType.Stop)
					{
						if (e.Clicks == 2)
						{
							this._value = new GCKFValue(GCKFType.Pause, 0f);
							this.boundToKeyFrame.SetValue(this._value);

							this.edit.Invalidate();
						}
					}
				}

				return null;
			}

			private int moved = 0;

			private float _startValue;
			private int startX;
			private void MouseCapture_MouseEvent(object sender, DxMouseState state)
			{
				try
				{
					this.moved = this.moved + state.XM;

					// Unlike the number editor, this passes 0f and 0.01f to Move.
					object o = MinMaxAttribute.Move(
						this._startValue,
						this.moved, null,
						this.typeIndex,
						0f, null, 0.01f);

					this._value = new GCKFValue(GCKFType.Pause, (float)o);

					// The key frame is written on every mouse event, so the change is live while
					// dragging.
					this.boundToKeyFrame.SetValue(this._value);
				}
				catch
				{ }

				this.edit.Invalidate();
			}

			private void EditDone(object sender, LabelEditEventArgs le)
			{
				if (le.Result == DialogResult.OK)
				{
					try
					{
						string str = le.LabelText.Trim();
						// Clearing the text turns the key frame into a Stop. A typed number
						// becomes a Pause with that offset, and other parse results are ignored.
						if (str == "")
						{
							this._value = GCKFValue.STOP;
							this.boundToKeyFrame.SetValue(this._value);
						}
						else
						{
							object o = MinMaxAttribute.Parse(typeIndex, str);
							if (o is float)
							{
								this._value = new GCKFValue(GCKFType.Pause, (float)o);
								this.boundToKeyFrame.SetValue(this._value);
							}
						}
					}
					catch
					{ }
				}
			}

			public override void MouseMove(MouseEventArgs e)
			{
			}

			public override void MouseUp(MouseEventArgs e)
			{
				if (e.Button == MouseButtons.Left)
				{
					edit.action = null;
					Global.MouseCapture.MouseEvent -= new DxMouseEventHandler(MouseCapture_MouseEvent);
				}

				base.MouseUp(e);
			}
		}

		private enum CPOver
		{
			None,
			CP,
			Left,
			Right,
		}

		private enum Direction
		{
			Left,
			Right,
			Up,
			Down,
		}

		private enum MouseOver
		{
			None,
			SplitterL,
			SplitterR,
			Arrow,
			Tree,
			Diagram,
			Scale,
			Status,
			Slice,
			State,
			Values,
			ValueTitle,
			Logic,
		}

		private enum MouseOverSlice
		{
			None,
			Name,
		}

		private enum StateLabelPos
		{
			Bottom,
			Top,
			Left,
			Right,
			TopLeft,
			TopRight,
			BottomLeft,
			BottomRight,
		}

		private enum TLM
		{
			Status,
			Scale,
			Diagram,
		}

		private enum TreeNodeDD
		{
			None,
			Before,
			After,
			AsChild,
		}

		private enum TreeNodeSelection
		{
			No,
			Partial,
			Yes,
		}

		#endregion
	}

	public struct DisplayRange
	{
		/// <summary>
		/// Both ends are NaN, so Valid is false. Because NaN never equals NaN, Empty.Equals(Empty)
		/// also returns false.
		/// </summary>
		public static readonly DisplayRange Empty
			= new DisplayRange(double.NaN, double.NaN);

		private double start;
		private double end;

		public double Start
		{
			get { return this.start; }
			set { this.start = value; }
		}

		public double End
		{
			get { return this.end; }
			set { this.end = value; }
		}

		/// <summary>
		/// Negative when end is before start. Move leaves it unchanged.
		/// </summary>
		public double Range { get { return this.end - this.start; } }

		public void Move(double offset)
		{
			this.start = this.start + offset;
			this.end = this.end + offset;
		}

		public DisplayRange(double start, double end)
		{
			this.start = start;
			this.end = end;
		}

		public override bool Equals(object obj)
		{
			if (!(obj is DisplayRange)) return false;
			DisplayRange rhs = (DisplayRange)obj;

			if (this.start != rhs.start) return false;
			if (this.end != rhs.end) return false;
			return true;
		}

		public bool Valid
		{
			get
			{
				// Zero-width ranges are invalid too: (2, 2) fails end > start.
				return (!double.IsNaN(start)) && (!double.IsNaN(end))
					&& end > start;
			}
		}

		public override int GetHashCode()
		{
			// XOR makes (a, b) and (b, a) hash alike, which only costs hash spread.
			return start.GetHashCode() ^ end.GetHashCode();
		}
	}
}
