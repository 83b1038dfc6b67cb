/*
 * Writes the Message text to the performance monitor's console log or frame log. The log kind
 * comes from the bits of Type under TypeMask. Console and Frame kinds log whenever validation sees
 * group Z, ConsoleOnChange logs when group A is validated, and OnTrigger logs only when the
 * Trigger method is invoked. All three routes share LogMessage, which checks visibility, can add a
 * frame-counter prefix, and substitutes the trigger argument into OnTrigger text. Five fields are
 * serialized under version 2.
 */
using System;
using Zalrafen.Kernel;
using Zalrafen.Kernel.CModel;
using Zalrafen.Kernel.IO;
using Zalrafen.Kernel.Sys;
using Zalrafen.Kernel.Gfx;
using Zalrafen.Kernel.Tools;

namespace Zalrafen.Text
{
	[MetaData]
	public class LogNode : VComponent, IValueGenerator, IDoNotOptimize
	{
		#region Local Variables + Const

		protected VBoolean _Enabled;
		protected VInt32 _Type;
		protected VString _Message;

		/// <summary>
		/// Static-method parameters bound by name to the private Trigger and ClearConsole handlers
		/// below.
		/// </summary>
		protected VStaticMethod _Trigger;
		protected VStaticMethod _ClearConsole;

		#endregion

		#region InputGroups

		protected override BGroup InputGroups
		{
			get
			{
				// Z is the group ValidateComponent2 checks for Console and Frame logging; A holds
				// the parameters and drives ConsoleOnChange.
				return BGroup.A | BGroup.Z;
			}
		}

		#endregion

		#region Init / Serialization

		public LogNode(VSite site, string name)
			: base(site, name)
		{
			_Enabled = new VBoolean(BGroup.A, this, true);
			_Type = new VInt32(BGroup.A, this, (int)LogType.ConsoleOnChange);
			_Message = new VString(BGroup.A, this, "");

			_Trigger = new VStaticMethod(BGroup.A, this, "Trigger", "Trigger");
			_ClearConsole = new VStaticMethod(BGroup.A, this, "ClearConsole", "ClearConsole");
		}

		#endregion

		[Sort(0, 0), VCategory("Log"), System.ComponentModel.DefaultValue(true), VBindable]
		public bool Enabled
		{
			get { return _Enabled.Value; }
			set { _Enabled.SetValue(value); }
		}

		[Sort(1, 0), VCategory("Log"), System.ComponentModel.DefaultValue(LogType.ConsoleOnChange), VBindable(VBindableSupport.None)]
		public LogType Type
		{
			get { return (LogType)_Type.Value; }
			set { _Type.SetValue((int)value); }
		}

		[Sort(2, 0), VCategory("Log"), System.ComponentModel.DefaultValue(""),
		System.ComponentModel.Editor("Zalrafen.Designer.TextTypeEditor, Zalrafen.Designer", typeof(System.Drawing.Design.UITypeEditor)),
		TextEditor(VTextType.PlainMultiLine, false)]
		public string Message
		{
			get { return _Message.Value; }
			set { _Message.SetValue(value); }
		}

		[VCategory("Log")]
		void Trigger(object sender, EventArgs e)
		{
			LogType type = Type;
			// Only the bits under TypeMask select the log kind; the remaining bits, such as Clock,
			// act as flags.
			LogType LT = type & LogType.TypeMask;
			if (LT != LogType.OnTrigger) return;		// wrong type

			// The full Type, flags included, is passed on so LogMessage can add the Clock prefix,
			// and e supplies the value for {0}.
			if (_Enabled.Value)
				LogMessage(Type, Message, e as VEventArgsInt32);
		}

		[VCategory("Log")]
		void ClearConsole(object sender, EventArgs e)
		{
			if (_Enabled.Value)
			{
                PerfMon.ClearConsole();
			}
		}

		#region Serialization Methods

		protected override void Serialize(ISerializer serializer, System.Runtime.Serialization.StreamingContext context)
		{
			base.Serialize(serializer, context);
			// Version 2 covers all five fields in this order, including both method parameters.
			serializer.WriteVersion(2);
			serializer.Write(_Enabled);
			serializer.Write(_Type);
			serializer.Write(_Message);
			serializer.Write(_Trigger);
			serializer.Write(_ClearConsole);
		}

		protected override void Deserialize(IDeserializer deserializer, System.Runtime.Serialization.StreamingContext context)
		{
			base.Deserialize(deserializer, context);
			deserializer.ReadVersion(2);
			_Enabled = (VBoolean)deserializer.ReadObject();
			_Type = (VInt32)deserializer.ReadObject();
			_Message = (VString)deserializer.ReadObject();
			_Trigger = (VStaticMethod)deserializer.ReadObject();
			_ClearConsole = (VStaticMethod)deserializer.ReadObject();
		}

		protected override void OnDeserialization(object sender)
		{
			base.OnDeserialization(sender);

            // A stored type of zero is replaced by 4 after loading.
            if (_Type.Value == 0)
                _Type.SetValue(4);
		}

		#endregion

		#region Validate

		protected override BGroup ValidateComponent2(VRenderer renderer, VDevice device, BGroup groups)
		{
			if(_Enabled.Value)
			{
				LogType type = Type;
				LogType LT = type & LogType.TypeMask;

				// Console and Frame kinds log on every validation that includes Z. ConsoleOnChange
				// logs only when group A, which holds the parameters, is being validated.
				if ((LT == LogType.Console || LT == LogType.Frame) && groups.HasFlag(BGroup.Z))
					LogMessage(type, Message, null);
				else if (LT == LogType.ConsoleOnChange && groups.HasFlag(BGroup.A))
					LogMessage(type, Message, null);
			}

			// All incoming groups are returned unchanged.
			return groups;
		}

		#endregion


        [System.ComponentModel.Localizable(false)]
		internal static void LogMessage(LogType t, string message, VEventArgsInt32 e)
		{
            // Null, empty or whitespace-only messages produce no output.
            if (string.IsNullOrWhiteSpace(message)) return;

            LogType LT = t & LogType.TypeMask;

            // Returns early when the target log is hidden: the frame log for Frame, the console
            // log for every other kind.
            if(PerfMon.ShowConsoleLog == false && PerfMon.ShowFrameLog == false) return;
            if (LT == LogType.Frame && PerfMon.ShowFrameLog == false) return;
            if (LT != LogType.Frame && PerfMon.ShowConsoleLog == false) return;

            // The newline is added before the prefix and formatting, so it ends up at the end of
            // the final text.
            message += "\n";

            // With Clock set and frame counter 42, "Hi" becomes "000042: Hi\n". Without a counter,
            // the dashes stand in for the frame number.
            if((t & LogType.Clock) != 0)
            {
                var FC = MachineManager.LocalInternal?.Renderer?.ClusterFrameCounter;
                if (FC != null)
                    message = string.Format("{0:000000}: {1}", FC.Value, message);
                else
                    message = string.Format("-------: {0}", message);
            }

			// For OnTrigger, "Count {0}" with e.Arg 5 becomes "Count 5\n". With no args, "-" is
			// substituted. A format error leaves the message unchanged.
			if (LT == LogType.OnTrigger)
			{
				if (e != null)
				{
					try { message = string.Format(message, e.Arg); }
					catch { }
				}
				else
				{
					try { message = string.Format(message, "-"); }
					catch { }
				}
			}

            // OnTrigger and ConsoleOnChange print to the console like Console; any other masked
            // value prints nothing.
            switch (LT)
            {
                case LogType.Frame:
                    PerfMon.PrintFrame(message);
                    break;
                case LogType.OnTrigger:
                case LogType.Console:
                    PerfMon.PrintConsole(message);
                    break;
                case LogType.ConsoleOnChange:
                    PerfMon.PrintConsole(message);
                    break;
            }
        }

		#region IDoNotOptimize Member

		public OptimzationBanReason GetReason()
		{
			// Tells the optimizer this node must not be optimized away, giving Sender as the
			// reason.
			return OptimzationBanReason.Sender;
		}

		#endregion
	}
}
