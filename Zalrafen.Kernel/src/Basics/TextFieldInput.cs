/*
 * Collects typed text into a bindable string. The text comes from Windows keyboard KeyPress events
 * or from the InjectChar method, and both go through ProcessChar. ProcessChar skips Tab, fires
 * PressedEnter on carriage return or line feed, and removes the last character on backspace. Any
 * other character is appended, within MaxLength. Every completed edit invalidates group B, and
 * validating group B recomputes HasText from the text. The settings live in group A; the outputs
 * Text, HasText and PressedEnter live in group b.
 */
using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.Runtime.Serialization;
using System.Windows.Forms;

using Zalrafen.Kernel;
using Zalrafen.Kernel.CModel;
using Zalrafen.Kernel.Gfx;
using Zalrafen.Kernel.IO;
using Zalrafen.Kernel.Input;

namespace Zalrafen.Basics
{
	[MetaData]
	public class TextFieldInput : VComponent, IInputEventReceiver
	{
		public override VSourceType SourceType { get { return VSourceType.Input; } }
		protected override BGroup InputGroups
		{
			get { return BGroup.A | BGroup.B; }
		}

		protected VBoolean _Active;
		protected VBoolean _SingleLine;
		protected VInt32 _MaxLength;
		protected VStaticMethod _Clear;
		VStaticMethod _InjectChar;

		[VCategory("Control"), DefaultValue(true)]
		public bool Active
		{
			get { return _Active.Value; }
			set { _Active.SetValue(value); }
		}

		[VCategory("Control"), DefaultValue(true)]
		public bool SingleLine
		{
			get { return _SingleLine.Value; }
			set { _SingleLine.SetValue(value); }
		}

		/// <summary>
		/// A value of -1 means no limit. With MaxLength 5 and five characters already held, 5 + 1
		/// &lt;= 5 fails, so the next character or line break is dropped. Backspace is never
		/// limited.
		/// </summary>
		[VCategory("Control"), DefaultValue(-1), MinMax(-1, int.MaxValue)]
		public int MaxLength
		{
			get { return _MaxLength.Value; }
			set { _MaxLength.SetValue(value); }
		}
		
		[VCategory("Control")]
		[Zalrafen.Designer.Shared.ManagedIcon("AppIcons.Misc.Reset")]
		protected void Clear(object sender, EventArgs e)
		{
			_Text.SetValue("");
			Invalidate(BGroup.B);
		}

		[VCategory("Control"), Sort(9)]
		[Zalrafen.Designer.Shared.ManagedIcon("AppIcons.Misc.InjectChar")]
		public void InjectChar(object sender, EventArgs e)
		{
			// Injected characters must come as VEventArgsInt32. Any other arguments are logged and
			// ignored.
			var ea = e as VEventArgsInt32;
			if (ea == null)
			{
				VLog.Warning(this, global::SR.E20059, VPopup.Never);
				return;
			}

			// The argument is passed on whole, unlike key presses, which are cut to their low 16
			// bits before reaching ProcessChar.
			ProcessChar(ea.Arg);
		}

		VString _Text;

		[VBindable(VBindableSupport.Source)]
		public string Text
		{
			get { return _Text.Value; }
		}

		protected VBoolean _HasText;

		[VBindable(VBindableSupport.Source)]
		public bool HasText
		{
			get { return _HasText.Value; }
		}

		protected VStaticEvent _PressedEnter;

		public TextFieldInput(VSite site, string name) : base(site, name) 
		{
			_Active = new VBoolean(BGroup.A, this, true);
			_SingleLine = new VBoolean(BGroup.A, this, true);
			_MaxLength = new VInt32(BGroup.A, this, -1);
			_Clear = new VStaticMethod(BGroup.B, this, "Clear", "Clear");
			_InjectChar = new VStaticMethod(BGroup.B, this, "InjectChar", "InjectChar");

			_Text = new VString(BGroup.b, this, String.Empty);
			_HasText = new VBoolean(BGroup.b, this, false);

			_PressedEnter = new VStaticEvent(BGroup.b, this, "PressedEnter", "Misc", Kernel.MetaData.Nodes.TextFieldInput_Event_EnterPressed);
		}

		protected override void Serialize(ISerializer serializer, StreamingContext context)
		{
			base.Serialize(serializer, context);

			// Version 3 layout. MaxLength and InjectChar are written after PressedEnter rather
			// than in declaration order, and Deserialize must read the objects in this same order.
			serializer.WriteVersion(3);
			serializer.Write(_Active);
			serializer.Write(_SingleLine);
			serializer.Write(_Clear);
			serializer.Write(_Text);
			serializer.Write(_HasText);
			serializer.Write(_PressedEnter);
			serializer.Write(_MaxLength);
			serializer.Write(_InjectChar);
		}

		protected override void Deserialize(IDeserializer deserializer, StreamingContext context)
		{
			base.Deserialize(deserializer, context);

			deserializer.ReadVersion(3);
			_Active = (VBoolean)deserializer.ReadObject();
			_SingleLine = (VBoolean)deserializer.ReadObject();
			_Clear = (VStaticMethod)deserializer.ReadObject();
			_Text = (VString)deserializer.ReadObject();
			_HasText = (VBoolean)deserializer.ReadObject();
			_PressedEnter = (VStaticEvent)deserializer.ReadObject();
			_MaxLength = (VInt32)deserializer.ReadObject();
			_InjectChar = (VStaticMethod)deserializer.ReadObject();
		}

		protected override BGroup ValidateComponent2(VRenderer renderer, VDevice device, BGroup groups)
		{
			if ((groups & BGroup.A) != 0)
			{
				// Every validation of group A marks group a as well, without checking which
				// setting changed.
				groups |= BGroup.a;
			}

			if ((groups & BGroup.B) != 0)
			{
				// HasText is derived from the text here instead of where the text is edited, so
				// Clear, InjectChar and typing all keep it in step.
				_HasText.SetValue(_Text.Value.Length > 0);

				groups |= BGroup.b;
			}

			return base.ValidateComponent2(renderer, device, groups);
		}

		public bool OnInputEvent(VRenderer renderer, VDevice device, EventAtom atom)
		{
			// Active is read from its value on each event, not from a copy taken during
			// validation, so a change applies to the very next key press.
			if (_Active.Value && atom.DeviceType == DeviceTypes.WindowsKeyboard && atom.ID == "KeyPress")
			{
				// Only the low 16 bits of the event value are used as the character code.
				ProcessChar((ushort)(atom as EventAtomInt).Value);
			}

			return false;
		}

		void ProcessChar(int keyChar)
		{
			try
			{
				string curtext = _Text.Value;

				// Tab returns before the invalidation at the end, so the text is unchanged and
				// group B is not invalidated.
				if (keyChar == 9)
				{
					//skip Tab
					return;
				}

				if (keyChar == '\r' || keyChar == '\n')
				{
					// PressedEnter fires even when no line break is appended, as in single-line
					// mode or when the text is already at MaxLength.
					this._PressedEnter.EnqueueFire(EventArgs.Empty);
					//append linebreak if not singleline and the maxlength is ok
					if (!this._SingleLine.Value && (this._MaxLength.Value == -1 || this.Text.Length + 1 <= this._MaxLength.Value))
					{
						this._Text.SetValue(this._Text.Value + "\n");
					}
				}
				else if (keyChar == '\b')
				{
					// backspace pressed, remove last char if possible
					if (curtext.Length > 0)
					{
						// Remove with the last index drops exactly one character from the end; an
						// empty text is left as it is.
						this._Text.SetValue(curtext.Remove(curtext.Length - 1));
					}
				}
				else
				{
					// valid char pressed
					if (this._MaxLength.Value == -1 || this.Text.Length + 1 <= this._MaxLength.Value)
					{
						// ConvertFromUtf32 throws for surrogate code points; the catch below logs
						// this and leaves the text unchanged.
						this._Text.SetValue(this._Text.Value + char.ConvertFromUtf32(keyChar));
					}
				}

				// Invalidate Group B to update "HasText"
				Invalidate(BGroup.B);
			}
			catch (Exception ex)
			{
				// Any exception from the edit is logged without a popup. The text keeps its last
				// value, and group B is not invalidated by this call.
				VLog.Error(this, global::SR.E20060, ex, VPopup.Never);
			}
		}
	}
}
