/*
 * Exposes a serial port as a component with bindable settings, output pins and read-only input
 * pins. The constructor puts port settings in group G, the RTS and DTR outputs in group F and the
 * input pin values in group z; ValidateComponent2 acts on whichever groups it is passed. A G pass
 * resolves the port name from the machine entry for the current pipe index, recreates the port,
 * reapplies RTS and DTR and republishes the input pins. An F pass only reapplies the outputs, and
 * a Z pass republishes the pins when their status changed. Serialize and Deserialize carry the
 * same thirteen values in the same order.
 */
using System;
using System.IO.Ports;
using System.Runtime.Serialization;
using System.ComponentModel;

using Zalrafen.Kernel.Gfx;
using Zalrafen.Kernel.CModel;
using Zalrafen.Kernel;
using Zalrafen.Kernel.IO;
using Zalrafen.Config;

namespace Zalrafen.DeviceIO.Serial
{
	[MetaData]
	public class SerialCOM_Simple : SerialCOM
	{
		#region Init

		/// <summary>
		/// Each setting starts at the value its DefaultValue attribute names: port 0, 9600 baud, 8
		/// data bits, no parity, one stop bit, no handshake, outputs low.
		/// </summary>
		public SerialCOM_Simple (VSite site, string name)
			: base (site, name)
		{
			_Port = new VInt32(BGroup.G, this, 0);
			_Baud = new VInt32(BGroup.G, this, (int)BaudRate.B9600);
			_DataBits = new VInt32(BGroup.G, this, (int)DataBits.D8);
			_Parity = new VInt32(BGroup.G, this, (int)Parity.None);
			_StopBits = new VInt32(BGroup.G, this, (int)StopBits.One);
			_Handshake = new VInt32(BGroup.G, this, (int)Handshake.None);
			_RTS = new VBoolean(BGroup.F, this, false);
			_DTR = new VBoolean(BGroup.F, this, false);
			_CTS = new VBoolean(BGroup.z, this, false);
			_DSR = new VBoolean(BGroup.z, this, false);
			_CD = new VBoolean(BGroup.z, this, false);
			_Ring = new VBoolean(BGroup.z, this, false);
			_Break = new VStaticEvent(BGroup.z, this, "Break", "Pins");
			_Port.Favored = true;
		}
		#endregion

		#region SerialCOM Implement

		/// <summary>
		/// Input pin status applied by the last pin pass, stored without the Break bit so that a
		/// pending break always makes it differ from lastPinStatus.
		/// </summary>
		Pins lastValidatedPinStatus = 0;
		/// <summary>
		/// Pipe index the current port name was resolved for, or null when there was no positive
		/// index.
		/// </summary>
		int? lastPipeIndex = null;

		protected override void PipeIndexChanged(int? newPipeIndex)
		{
			// Compares against the index used at the last port creation, so G is invalidated, and
			// the port rebuilt, only when the pipe index actually changed.
			if (Site.PipeIndexPositive != lastPipeIndex) Invalidate(BGroup.G);
			base.PipeIndexChanged(newPipeIndex);
		}

		protected override BGroup ValidateComponent2(VRenderer renderer, VDevice device, BGroup groups)
		{
			// A G pass means the port settings changed, so the port name is looked up again and
			// the port is recreated with all settings, the encoding and the newline.
			if ((groups & BGroup.G) != 0)
			{
				lastPipeIndex = Site.PipeIndexPositive;
				// With no positive pipe index the name is null and the port is created without a
				// name.
				string n =
					lastPipeIndex == null
					? null
					: Zalrafen.Kernel.Sys.MachineManager.LocalInternal[lastPipeIndex].GetSerialCom(_Port.Value);

				CreatePort(renderer.ResourceManager, new PS(n, (int)Baud, Parity, (int)DataBits, StopBits, this.Handshake, GetEncoding(), GetNewLine()));
			}

			// A freshly created port needs its outputs set again, so a G pass also reapplies RTS
			// and DTR.
			if ((groups & BGroup.F) != 0 || (groups & BGroup.G) != 0)
			{
				if (serialPort != null)
				{
					try
					{
						// RTS is written only for handshake values 0 and 1; for any other
						// handshake the line is left untouched.
						switch ((int)this.Handshake)
						{
							case 0: // None
							case 1: // XOnXOff
								serialPort.RtsEnable = _RTS.Value;
								break;
						}
					}
					catch (Exception e)
					{
						// Failures are logged without a popup and do not stop DTR or the pin
						// update from running.
						VLog.Error(this, SR.E21107, e, VPopup.Never);
					}

					try { serialPort.DtrEnable = _DTR.Value; }
					catch (Exception e)
					{
						VLog.Error(this, SR.E21108, e, VPopup.Never);
					}
				}
			}

			if ((groups & BGroup.Z) != 0 || (groups & BGroup.G) != 0)
			{
				// Example: lastValidatedPinStatus is CTS and a break arrives, making lastPinStatus
				// CTS|Break; the two differ, so the pass runs, Break fires once and CTS stays
				// true.
				if (lastPinStatus != lastValidatedPinStatus || (groups & BGroup.G) != 0)
				{
					lastValidatedPinStatus = lastPinStatus & ~Pins.Break;

					// Break is a one-shot event, not a line level. It is taken from the shared flags
					// under the lock, so it fires once per break received and one arriving later
					// stays pending for the next pass.
					bool breakPending;
					lock (this)
					{
						breakPending = (lastPinStatus & Pins.Break) != 0;
						lastPinStatus &= ~Pins.Break;
					}
					if (breakPending)
						_Break.EnqueueFire(EventArgs.Empty, 0);
					// The pin values are read after the Break bit has been cleared, so they
					// reflect only line levels.
					_CTS.SetValue((lastPinStatus & Pins.CTS) != 0);
					_DSR.SetValue((lastPinStatus & Pins.DSR) != 0);
					_CD.SetValue((lastPinStatus & Pins.CD) != 0);
					_Ring.SetValue((lastPinStatus & Pins.Ring) != 0);


					groups |= BGroup.z;
				}
			}

			return groups;
		}
		#endregion
		#region Properties


		/// <summary>
		/// The port line follows this value only when an F or G pass applies it to the open port.
		/// </summary>
		[VCategory("Pins"), Sort(0, 0)]
		[System.ComponentModel.DefaultValue(false)]
		[VBindable]
		public bool RTS { get { return _RTS.Value; } set { _RTS.SetValue(value); } }

		[VCategory("Pins"), Sort(0, 0)]
		[System.ComponentModel.DefaultValue(false)]
		[VBindable]
		public bool DTR { get { return _DTR.Value; } set { _DTR.SetValue(value); } }

		/// <summary>
		/// Read-only input pins, set only by the pin pass in ValidateComponent2.
		/// </summary>
		[VCategory("Pins"), Sort(0, 0)]
		[VBindable(VBindableSupport.Source)]
		public bool CTS { get { return _CTS.Value; } }


		[VCategory("Pins"), Sort(1, 0)]
		[VBindable(VBindableSupport.Source)]
		public bool DSR { get { return _DSR.Value; } }


		[VCategory("Pins"), Sort(2, 0)]
		[VBindable(VBindableSupport.Source)]
		public bool CD { get { return _CD.Value; } }

		[VCategory("Pins"), Sort(3, 0)]
		[VBindable(VBindableSupport.Source)]
		public bool Ring { get { return _Ring.Value; } }

		/// <summary>
		/// Port number handed to the machine entry's GetSerialCom to get the system port name.
		/// </summary>
		[VCategory("Port"), Sort(0, 0)]
		[System.ComponentModel.DefaultValue(0)]
		[VBindable]
		[MinMax(0)]
		[VProfile(MachineDeviceType.SerialCom)]
		public int Port { get { return _Port.Value; } set { _Port.SetValue(value); } }


		[VCategory("Port"), Sort(1, 0)]
		[System.ComponentModel.DefaultValue(BaudRate.B9600)]
		[VBindable]
		public BaudRate Baud { get { return (BaudRate)_Baud.Value; } set { _Baud.SetValue((int)value); } }


		[VCategory("Port"), Sort(2, 0)]
		[System.ComponentModel.DefaultValue(DataBits.D8)]
		[VBindable]
		public DataBits DataBits { get { return (DataBits)_DataBits.Value; } set { _DataBits.SetValue((int)value); } }


		[VCategory("Port"), Sort(3, 0)]
		[System.ComponentModel.DefaultValue(Parity.None)]
		[VBindable]
		public Parity Parity { get { return (Parity)_Parity.Value; } set { _Parity.SetValue((int)value); } }


		[VCategory("Port"), Sort(4, 0)]
		[System.ComponentModel.DefaultValue(StopBits.One)]
		[VBindable]
		public StopBits StopBits { get { return (StopBits)_StopBits.Value; } set { _StopBits.SetValue((int)value); } }


		[VCategory("Port"), Sort(5, 0)]
		[System.ComponentModel.DefaultValue(Handshake.None)]
		[VBindable]
		public Handshake Handshake { get { return (Handshake)_Handshake.Value; } set { _Handshake.SetValue((int)value); } }
		#endregion

		#region Properties intern
		protected VBoolean _RTS;
		protected VBoolean _DTR;
		protected VBoolean _CTS;
		protected VBoolean _DSR;
		protected VBoolean _CD;
		protected VBoolean _Ring;
		protected VStaticEvent _Break;
		protected VInt32 _Port;
		protected VInt32 _Baud;
		protected VInt32 _DataBits;
		protected VInt32 _Parity;
		protected VInt32 _StopBits;
		protected VInt32 _Handshake;
		
		#endregion

		#region IO

		protected override void Serialize (ISerializer serializer, StreamingContext context)
		{
			base.Serialize (serializer, context);
			// Version 2 must match the ReadVersion call in Deserialize, and the writes must stay
			// in the same order as the reads there.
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

		protected override void Deserialize (IDeserializer deserializer, StreamingContext context)
		{
			// Each value is read back in the order Serialize wrote it, so adding or reordering a
			// value means changing both methods and the version together.
			base.Deserialize (deserializer, context);
			deserializer.ReadVersion(2);
			_Port = (VInt32)deserializer.ReadObject();
			_Baud = (VInt32)deserializer.ReadObject();
			_DataBits = (VInt32)deserializer.ReadObject();
			_Parity = (VInt32)deserializer.ReadObject();
			_StopBits = (VInt32)deserializer.ReadObject();
			_Handshake = (VInt32)deserializer.ReadObject();
			_RTS = (VBoolean)deserializer.ReadObject();
			_DTR = (VBoolean)deserializer.ReadObject();
			_CTS = (VBoolean)deserializer.ReadObject();
			_DSR = (VBoolean)deserializer.ReadObject();
			_CD = (VBoolean)deserializer.ReadObject();
			_Ring = (VBoolean)deserializer.ReadObject();
			_Break = (VStaticEvent)deserializer.ReadObject();
		}
		#endregion

		#region Port
		/// <summary>
		/// specifies what Input Pins to you want to monitor
		/// Input Groups.
		/// </summary>
		protected override BGroup InputGroups
		{
			get
			{
				return BGroup.F | BGroup.G | BGroup.Z;
			}
		}
		#endregion
		#region SerialPort2

		/// <summary>
		/// The encoding and newline are passed into the PS settings each time the port is created;
		/// subclasses can override either one.
		/// </summary>
		protected virtual SerEncoding GetEncoding()
		{
			return SerEncoding.ISO_8859_1;
		}

		[Localizable(false)]
		protected virtual string GetNewLine()
		{
			return "\n";
		}

		#endregion
	}
}
