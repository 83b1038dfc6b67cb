/*
 * Exposes a serial port as a graph component: inputs configure the port and drive the RTS and DTR
 * lines, and outputs report the CTS, DSR, CD and Ring lines and a Break event. The abstract base
 * obtains the port as a shared resource through RG, keyed by a PS parameter set. It also
 * subscribes to pin-change events and records line state in lastPinStatus under lock(this). On
 * each validation pass, SerialCOM_Simple maps its Port number to a device name through the active
 * profile and rebuilds the port when IP inputs change. It then writes RTS and DTR, and copies the
 * recorded line state to its outputs, firing Break only once per received break.
 */
using System;
using System.Windows.Forms;
using System.ComponentModel;
using System.Runtime.Serialization;
using System.Text;

using Zalrafen.Kernel;
using Zalrafen.Kernel.Gfx;
using Zalrafen.Kernel.IO;
using Zalrafen.Kernel.CModel;
using Zalrafen.Kernel.Math;
using Zalrafen.Kernel.Sys;
using Zalrafen.Kernel.IO.Serial;

namespace Zalrafen.DeviceIO.Serial
{
	[ClassIcon("Icons.Serial.png", "Zalrafen.Nodes.Design")]
	[VToolBoxItem("Serial", "", "Icons.Serial.png", "Zalrafen.Nodes.Design")]
    [Sort(321)]
	[Category("I/O")]
    [EditorBrowsable(EditorBrowsableState.Always)]
	[Serializable]
	public abstract class SerialCOM : VComponent, IValueGenerator
	{
		public SerialCOM(VSite site, string name) : base(site, name) { }

		#region Port Hookup
		/// <summary>
		/// Line states as combinable flags. Break is sticky: it stays set in lastPinStatus until
		/// ValidateComponent2 takes and clears it.
		/// </summary>
		[Flags]
		protected enum Pins
		{
			None	    = 0x0000,
			CTS			= 0x0001,
			DSR			= 0x0002,
			CD			= 0x0004,
			Ring		= 0x0008,
			Break		= 0x0010,
		}

		/// <summary>
		/// Passed back into GetResource as the reuse argument, so the generator can swap the port
		/// inside the existing resource object.
		/// </summary>
		VResSerialCOM		resPort;
		protected SerialPort		serialPort;
		/// <summary>
		/// Written by UpdatePinStatus from the pin-change handler and read or cleared by
		/// ValidateComponent2; Break changes are guarded by lock(this).
		/// </summary>
		protected Pins				lastPinStatus = Pins.None;

		protected override VEdition Edition
		{
			get
			{
				return VEdition.LITE_OR_ABOVE;
			}
		}

		protected override void Dispose(bool disposing)
		{
			// Only the event subscription is removed here; the port itself is disposed only when
			// RG replaces it.
			UnhookPort();
			base.Dispose(disposing);
		}
		/// <summary>
		/// Removing a freshly built delegate works because delegates compare equal by target and
		/// method. serialPort is left unchanged.
		/// </summary>
		protected void UnhookPort()
		{
			if (serialPort != null)
			{
				serialPort.PinChanged -= new SerialPinChangedEventHandler(serialPort_PinChanged);
			}
		}
		protected bool CreatePort(VResourceManager manager, PS ps)
		{
			// Unhooking first keeps the handler off the old port and avoids a double subscription
			// if the same port comes back.
			UnhookPort();
			resPort = manager.GetResource(this, resPort, RG.SINGLETON, ps) as VResSerialCOM;

			if (resPort.IsValid)
			{
				serialPort = resPort.Port;
				serialPort.PinChanged += new SerialPinChangedEventHandler(serialPort_PinChanged);
				// Seeds lastPinStatus with the current lines and keeps any Break that is still
				// pending.
				UpdatePinStatus(false);
				return true;
			}
			else
			{
				serialPort = null;
				return false;
			}
		}

		/// <summary>
		/// Port settings used as the resource key. Equals compares all eight fields, but
		/// GetHashCode uses only Port, so two sets that differ only in baud share a hash yet are
		/// unequal. A null Port means no port.
		/// </summary>
		protected struct PS
		{
			public string Port;
			public int Baud;
			public Parity Parity;
			public int DataBits;
			public StopBits StopBits;
			public Handshake Handshake;
			public SerEncoding SerEncoding;
			public string NewLine;

			public PS(string Port, int Baud, Parity Parity, int DataBits, StopBits StopBits, Handshake Handshake, SerEncoding SerEncoding, string NewLine)
			{
				this.Port = Port;
				this.Baud = Baud;
				this.Parity = Parity;
				this.DataBits = DataBits;
				this.StopBits = StopBits;
				this.Handshake = Handshake;
				this.SerEncoding = SerEncoding;
				this.NewLine = NewLine;
			}
			/// <summary>
			/// Any SerEncoding value not listed falls back to ASCII.
			/// </summary>
			public System.Text.Encoding GetEncoding()
			{
				switch(SerEncoding)
				{
					case SerEncoding.ASCII:
						return System.Text.Encoding.ASCII;
					case SerEncoding.Unicode:
						return System.Text.Encoding.Unicode;
					case SerEncoding.BigEndianUnicode:
						return System.Text.Encoding.BigEndianUnicode;
					case SerEncoding.UTF7:
						return System.Text.Encoding.UTF7;
					case SerEncoding.UTF8:
						return System.Text.Encoding.UTF8;
				}
				return System.Text.Encoding.ASCII;
			}

			/// <summary>
			/// For example, "COM1" at 9600 baud, 8 data bits, Parity.None, StopBits.One,
			/// Handshake.None and ASCII gives "COM1 9600/8NoneOne None (ASCII)". NewLine is left
			/// out.
			/// </summary>
			public override string ToString()
			{
				if (this.Port != null)
					return string.Format("{0} {1}/{2}{3}{4} {5} ({6})", Port, Baud, DataBits, Parity, StopBits, Handshake, SerEncoding);
				else
					return "None";
			}

			public override int GetHashCode()
			{
				if (this.Port != null)
					return this.Port.GetHashCode();
				else
					return 0;
			}

			public override bool Equals(object obj)
			{
				if (!(obj is PS))
					return false;

				PS p = (PS) obj;

				return this.Port == p.Port && 
						Baud == p.Baud &&
						Parity == p.Parity &&
						DataBits == p.DataBits &&
						StopBits == p.StopBits &&
						Handshake == p.Handshake &&
						SerEncoding == p.SerEncoding &&
						NewLine == p.NewLine;
			}
		}

		/// <summary>
		/// Stateless generator. Before opening a new port it disposes the reused resource's old
		/// port, ignoring any exception.
		/// </summary>
		class RG : IResourceGenerator
		{
			public static readonly RG SINGLETON = new RG();
			public VResource GenerateResource(IVComponent creator, VResourceManager manager, VResource reuse, ValueType parameterSet, VDevice device)
			{
				VResSerialCOM resPort = reuse as VResSerialCOM;

				if (resPort!= null)
				{
					try
					{
						resPort.Port.Dispose();	
					}
					catch
					{
					}
				}

				// parameterSet must be a boxed PS, or this cast throws.
				PS ps = (PS) parameterSet;

				SerialPort p = null;

				try
				{
					// With a null Port, p stays null and the resource is built or updated with no
					// port.
					if (ps.Port != null)
					{
						p = new SerialPort(ps.Port, ps.Baud, ps.Parity, ps.DataBits, ps.StopBits);
						p.Encoding = ps.GetEncoding();
						p.Handshake = ps.Handshake;

						p.NewLine = ps.NewLine;
				
						p.Open();
					}
				}
				catch(Exception ex)
				{
					// The message uses PS.ToString. A partly built port is then disposed, and p is
					// set to null so the resource carries no port.
					VLog.Error("SERIAL", string.Format("Error opening serial port {0}", ps), ex);

					try
					{
						if (p != null)
							p.Dispose();
					}
					catch 
					{
					}
					p = null;
				}

				// Reusing the resource object keeps the same instance for its holders while the
				// port inside it changes.
				if (resPort != null)
				{
					resPort.SetPort(p);
					return resPort;
				}
				else
				{
					return new VResSerialCOM(manager, p);
				}
			}
		}

		#endregion

		void serialPort_PinChanged(object sender, SerialPinChangedEventArgs e)
		{
			// Only a Break event marks a break; other changes just re-read the lines.
			UpdatePinStatus(e.EventType == SerialPinChange.Break);
		}
		/// <summary>
		/// Reads the lines outside the lock. If a read throws, the flags gathered before it are
		/// kept. Break is ORed with the earlier value, so it survives until consumed.
		/// </summary>
		void UpdatePinStatus(bool breakReceived)
		{
			Pins s = Pins.None;
			if (serialPort != null)
			{
				try
				{
					if (serialPort.CtsHolding) s |= Pins.CTS;
					if (serialPort.DsrHolding) s |= Pins.DSR;
					if (serialPort.CDHolding) s |= Pins.CD;
					if (serialPort.RingHolding) s |= Pins.Ring;
				}
				catch
				{
				}
			}
			lock (this)
			{
				if (breakReceived || (lastPinStatus & Pins.Break) != 0)
					s |= Pins.Break;
				lastPinStatus = s;
			}
		}

		#region Serialization


		protected override void Serialize(ISerializer serializer, StreamingContext context)
		{
			base.Serialize(serializer, context);
			serializer.WriteVersion(1);
		}

		protected override void Deserialize(IDeserializer deserializer, StreamingContext context)
		{
			base.Deserialize(deserializer, context);
			deserializer.ReadVersion(1);
		}

		#endregion
	}

	[System.ComponentModel.Browsable(false)]
	public class SerialCOM_Simple : SerialCOM
	{
		/// <summary>
		/// IP changes rebuild the port, Pins changes rewrite RTS/DTR, and ChangedPins refreshes the
		/// outputs.
		/// </summary>
		protected override BGroup InputGroups
		{
			get
			{
				return BGroup.Pins | BGroup.IP | BGroup.ChangedPins;
			}
		}

		/// <summary>
		/// Defaults: profile port 0, 9600 baud, 8 data bits, parity 0, one stop bit, handshake 0,
		/// with RTS and DTR low.
		/// </summary>
		public SerialCOM_Simple(VSite site, string name) : base(site, name) 
		{
			#region Pins
			_Port = new VInt32(BGroup.IP, this, 0);
			_Baud = new VInt32(BGroup.IP, this, 9600);
			_DataBits = new VInt32(BGroup.IP, this, 8);
			_Parity = new VInt32(BGroup.IP, this, 0);
			_StopBits = new VInt32(BGroup.IP, this, 1);
			_Handshake = new VInt32(BGroup.IP, this, 0);
			_RTS = new VBoolean(BGroup.IP, this, false);
			_DTR = new VBoolean(BGroup.IP, this, false);

			_CTS = new VBoolean(BGroup.OP, this, false);
			_DSR = new VBoolean(BGroup.OP, this, false);
			_CD = new VBoolean(BGroup.OP, this, false);
			_Ring = new VBoolean(BGroup.OP, this, false);

			_Break = new VStaticEvent(BGroup.OP, this, "Break", "Pins");
			#endregion

			_Port.Favored = true;
		}

		/// <summary>
		/// Runs three stages in order: rebuild the port, then drive the output lines, then publish
		/// the input lines. An IP change triggers all three, because a new port needs its lines set
		/// again and its state reported.
		/// </summary>
		protected override BGroup ValidateComponent2(VRenderer renderer, VDevice device, BGroup groups)
		{
			if ((groups & BGroup.IP) != 0)
			{
				string port = null;

				// With no profile, no serial set or no matching entry, port stays null and
				// serialPort ends up null.
				if (ActiveProfile.Profile != null)
				{
					IProfile_HardwareSet set = ActiveProfile.Profile[HardwareSetType.Serial];

					if (set != null)
					{
						IProfile_Serial pSerial = set[Port] as IProfile_Serial;

						if (pSerial != null)
						{
							port = pSerial.GetDeviceName();
						}
					}
				}

				// (int) Baud gives back the stored integer, 9600 by default.
				CreatePort(renderer.ResourceManager, new PS(port, (int) Baud, Parity, (int) DataBits, StopBits, Handshake, GetEncoding(), GetNewLine()));
			}

			if ((groups & BGroup.Pins) != 0 || (groups & BGroup.IP) != 0)
			{
				if (serialPort != null)
				{
					try
					{
						// RTS is written only when the handshake mode does not itself use RTS;
						// other modes leave it to the port.
						switch (Handshake)
						{
							case Handshake.None:
							case Handshake.XOnXOff:
								serialPort.RtsEnable = _RTS.Value;
								break;
						}
					}
					catch(Exception ex)
					{
						VLog.Error("SERIAL", "Unable to set RTS line", ex);
					}
					try
					{
						serialPort.DtrEnable = _DTR.Value;
					}
					catch (Exception ex)
					{
						VLog.Error("SERIAL", "Unable to set DTR line", ex);
					}
				}
			}

			if ((groups & BGroup.ChangedPins) != 0 || (groups & BGroup.IP) != 0)
			{
				// lastValidatedPinStatus never holds Break, so a pending Break alone makes the
				// statuses differ and forces this refresh.
				if (lastPinStatus != lastValidatedPinStatus || (groups & BGroup.IP) != 0)
				{
					lastValidatedPinStatus = lastPinStatus & ~Pins.Break;

					// Break is one-shot: it is cleared once taken so the next pass does not fire
					// it again. A break that arrives after this point stays pending for the next pass.
					bool breakPending;
					lock (this)
					{
						breakPending = (lastPinStatus & Pins.Break) != 0;
						lastPinStatus &= ~Pins.Break;
					}
					if (breakPending)
						_Break.EnqueueFire(EventArgs.Empty);

					_CTS.SetValue((lastPinStatus & Pins.CTS) != 0);
					_DSR.SetValue((lastPinStatus & Pins.DSR) != 0);
					_CD.SetValue((lastPinStatus & Pins.CD) != 0);
					_Ring.SetValue((lastPinStatus & Pins.Ring) != 0);

					// Marks the outputs as changed for the caller.
					groups |= BGroup.OP;
				}
			}

			return groups;
		}

		/// <summary>
		/// Line state last copied to the outputs, without Break.
		/// </summary>
		Pins		lastValidatedPinStatus = Pins.None;

		#region Properties / IO

		protected VBoolean		_RTS;
		protected VBoolean		_DTR;
		protected VBoolean		_CTS;
		protected VBoolean		_DSR;
		protected VBoolean		_CD;
		protected VBoolean		_Ring;
		protected VStaticEvent	_Break;

		protected VInt32		_Port;
		protected VInt32		_Baud;
		protected VInt32		_DataBits;
		protected VInt32		_Parity;
		protected VInt32		_StopBits;
		protected VInt32		_Handshake;

		[Sort(0)]
		[VBindable]
		[Category("Pins")]
		[DefaultValue(false)]
		public bool RTS
		{
			get	{return _RTS.Value;		}
			set	{_RTS.SetValue(value);	}
		}
		[Sort(0)]
		[VBindable]
		[Category("Pins")]
		[DefaultValue(false)]
		public bool DTR
		{
			get	{return _DTR.Value;		}
			set	{_DTR.SetValue(value);	}
		}
		[Sort(0)]
		[VBindable(VBindableSupport.Output)]
		[Category("Pins")]
		public bool CTS
		{
			get	{return _CTS.Value;		}
		}
		[Sort(1)]
		[VBindable(VBindableSupport.Output)]
		[Category("Pins")]
		public bool DSR
		{
			get	{return _DSR.Value;		}
		}
		[Sort(2)]
		[VBindable(VBindableSupport.Output)]
		[Category("Pins")]
		public bool CD
		{
			get	{return _CD.Value;		}
		}
		[Sort(3)]
		[VBindable(VBindableSupport.Output)]
		[Category("Pins")]
		public bool Ring
		{
			get	{return _Ring.Value;		}
		}

		/// <summary>
		/// An index into the profile's serial hardware set, not a device name.
		/// </summary>
		[Sort(0)]
		[Category("Port")]
		[VBindable]
		[DefaultValue(0)]
		[MinMax(0)]
		[VProfile(HardwareSetType.Serial)]
		public int Port
		{
			get	{return _Port.Value;		}
			set	{_Port.SetValue(value);	}
		}
		[Sort(1)]
		[Category("Port")]
		[VBindable]
		[DefaultValue(BaudRate.Baud_9600)]
		public BaudRate Baud
		{
			get	{return (BaudRate) _Baud.Value;		}
			set	{_Baud.SetValue((int) value);		}
		}
		[Sort(2)]
		[Category("Port")]
		[VBindable]
		[DefaultValue(DataBits.DataBits_8)]
		public DataBits DataBits
		{
			get	{return (DataBits) _DataBits.Value;		}
			set	{_DataBits.SetValue((int) value);		}
		}
		[Sort(3)]
		[Category("Port")]
		[VBindable]
		[DefaultValue(Parity.None)]
		public Parity Parity
		{
			get	{return (Parity) _Parity.Value;		}
			set	{_Parity.SetValue((int) value);		}
		}
		[Sort(4)]
		[Category("Port")]
		[VBindable]
		[DefaultValue(StopBits.One)]
		public StopBits StopBits
		{
			get	{return (StopBits) _StopBits.Value;		}
			set	{_StopBits.SetValue((int) value);		}
		}
		[Sort(5)]
		[Category("Port")]
		[VBindable]
		[DefaultValue(Handshake.None)]
		public Handshake Handshake
		{
			get	{return (Handshake) _Handshake.Value;		}
			set	{_Handshake.SetValue((int) value);		}
		}
		#endregion

		#region Serialization

		protected override void Serialize(ISerializer serializer, StreamingContext context)
		{
			base.Serialize(serializer, context);
			// Version 2 writes the six settings and then the seven line values. Deserialize must
			// read them in the same order.
			serializer.WriteVersion(2);

			serializer.Write(_Port);
			serializer.Write(_Baud);
			serializer.Write(_DataBits);
			serializer.Write(_Parity);
			serializer.Write(_StopBits);
			serializer.Write(_Handshake);
			serializer.Write(_RTS);
			serializer.Write(_DTR);
			serializer.Write(_CTS);
			serializer.Write(_DSR);
			serializer.Write(_CD);
			serializer.Write(_Ring);
			serializer.Write(_Break);
		}

		protected override void Deserialize(IDeserializer deserializer, StreamingContext context)
		{
			base.Deserialize(deserializer, context);

			byte version = deserializer.ReadVersion(2);

			_Port		= (VInt32) deserializer.ReadObject();
			_Baud		= (VInt32) deserializer.ReadObject();
			_DataBits	= (VInt32) deserializer.ReadObject();
			_Parity		= (VInt32) deserializer.ReadObject();
			_StopBits	= (VInt32) deserializer.ReadObject();
			_Handshake	= (VInt32) deserializer.ReadObject();
			// Version 1 streams hold only the six settings, so the line values are made fresh.
			// _Break is left to OnDeserialization.
			if (version >= 2)
			{
				_RTS = (VBoolean) deserializer.ReadObject();
				_DTR = (VBoolean) deserializer.ReadObject();
				_CTS = (VBoolean) deserializer.ReadObject();
				_DSR = (VBoolean) deserializer.ReadObject();
				_CD = (VBoolean) deserializer.ReadObject();
				_Ring = (VBoolean) deserializer.ReadObject();
				_Break = (VStaticEvent) deserializer.ReadObject();
			}
			else
			{
				_RTS = new VBoolean(BGroup.IP, this, false);
				_DTR = new VBoolean(BGroup.IP, this, false);

				_CTS = new VBoolean(BGroup.OP, this, false);
				_DSR = new VBoolean(BGroup.OP, this, false);
				_CD = new VBoolean(BGroup.OP, this, false);
				_Ring = new VBoolean(BGroup.OP, this, false);
			}
		}

		protected override void OnDeserialization(object sender)
		{
			// Covers version 1 streams, where no Break event was stored.
			if (_Break == null)
			{
				_Break = new VStaticEvent(BGroup.OP, this, "Break", "Pins");
			}

			base.OnDeserialization (sender);
		}

		/// <summary>
		/// Hook for subclasses; the default is ASCII with "\n" as the line end, and both feed the
		/// PS built in ValidateComponent2.
		/// </summary>
		protected virtual SerEncoding GetEncoding()
		{
			return SerEncoding.ASCII;
		}
		protected virtual string GetNewLine()
		{
			return "\n";
		}

		#endregion
	}
}
