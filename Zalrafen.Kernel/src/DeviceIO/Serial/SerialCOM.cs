/*
 * Abstract base for components that drive a serial port, with its settings held in the PS
 * parameter set. The private generator RG opens a SerialPort from a PS through the resource
 * manager, and reuses an existing resource object by re-opening its port. CreatePort asks the
 * manager for that resource, hooks the pin-change event and takes a first pin snapshot. UnhookPort
 * detaches the handler, both before each new port and on dispose. Pin state lives in
 * lastPinStatus, written under a lock on the instance because the event arrives on the port's own
 * thread.
 */
using System;
using System.IO.Ports;
using System.Runtime.Serialization;
using System.Windows.Forms.Design;
using System.ComponentModel;
using System.Text;

using Zalrafen.Kernel;
using Zalrafen.Kernel.Gfx;
using Zalrafen.Kernel.Input;
using Zalrafen.Kernel.IO;
using Zalrafen.Kernel.Script;
using Zalrafen.Kernel.Tools;
using Zalrafen.Kernel.CModel;

namespace Zalrafen.DeviceIO.Serial
{
	[MetaData]
    public abstract class SerialCOM : VComponent, IValueGenerator, IPipeIndexDependant
    {
		/// <summary>
		/// Values are single bits so they can be combined, e.g. CTS|CD is 5.
		/// </summary>
		[Flags]
        protected enum Pins : int
        {
			None	= 0,
			CTS		= 1,
			DSR		= 2,
			CD		= 4,
			Ring	= 8,
			Break	= 16
        }

		protected struct PS : IResourcePSName
		{
			public string		Port;
			public int			Baud;
			public Parity		Parity;
			public int			DataBits;
			public StopBits		StopBits;
			public Handshake	Handshake;
			public SerEncoding	SerEncoding;
			public string		NewLine;

			public PS(string Port, int Baud, Parity Parity, int DataBits, 
				StopBits StopBits, Handshake Handshake, SerEncoding SerEncoding,
				string NewLine)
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
			/// Any value outside the listed cases falls through to ISO_8859_1, which is code page
			/// 28591.
			/// </summary>
			public Encoding GetEncoding()
			{
				switch (SerEncoding)
				{
					case SerEncoding.ASCII:				return Encoding.ASCII;
					case SerEncoding.Unicode:			return Encoding.Unicode;
					case SerEncoding.BigEndianUnicode:	return Encoding.BigEndianUnicode;
					case SerEncoding.UTF7:				return Encoding.UTF7;
					case SerEncoding.UTF8:				return Encoding.UTF8;
					default:
					case SerEncoding.ISO_8859_1:		return Encoding.GetEncoding(28591);
				}
			}

			[System.ComponentModel.Localizable(false)]
			public override string ToString()
			{
				// A null Port stands for "no port configured", both here and in RG.
				if (Port == null) return "None";
				return string.Format("{0} {1}/{2}{3}{4} {5} ({6})",
					Port, Baud, DataBits, Parity, StopBits, Handshake, SerEncoding);
			}

			/// <summary>
			/// Only Port is hashed. This agrees with Equals, since equal sets share a Port; sets
			/// that differ only in baud collide but still compare unequal.
			/// </summary>
			public override int GetHashCode()
			{
				if (Port == null) return 0;
				return Port.GetHashCode();
			}

			public override bool Equals(object obj)
			{
				if (!(obj is PS)) return false;
				PS other = (PS)obj;
				if (Port != other.Port) return false;
				if (Baud != other.Baud) return false;
				if (Parity != other.Parity) return false;
				if (DataBits != other.DataBits) return false;
				if (StopBits != other.StopBits) return false;
				if (Handshake != other.Handshake) return false;
				if (SerEncoding != other.SerEncoding) return false;
				if (NewLine != other.NewLine) return false;
				return true;
			}

			[System.ComponentModel.Localizable(false)]
			public string GetResourcePSName()
			{
				return string.Format ("Serial COM: {0}", Port);
			}
		}

		private class RG : IResourceGenerator
		{
			public static readonly RG SINGLETON = new RG();

			public VResource GenerateResource(IVComponent creator, VResourceManager manager, VResource reuse, ValueType parameterSet, VDevice device)
			{
				// The old port is disposed before a new one is opened, so a port with the same
				// name is released first; errors from that dispose are ignored.
				VResSerialCOM v = (VResSerialCOM)reuse;

				if (v != null)
				{
					try { v.Port.Dispose(); }
					catch {}
				}

				PS ps = (PS)parameterSet;
				
				SerialPort port = null;

				try
				{
					// With a null Port no SerialPort is created and the resource is returned
					// holding a null port.
					if (ps.Port != null)
					{
						port = new SerialPort(ps.Port, ps.Baud, 
							(System.IO.Ports.Parity)ps.Parity,
							ps.DataBits,
							(System.IO.Ports.StopBits)ps.StopBits);

						port.Handshake = (System.IO.Ports.Handshake)ps.Handshake;
						port.Encoding = ps.GetEncoding();
						// An empty or null NewLine falls back to "\n".
						port.NewLine = string.IsNullOrEmpty(ps.NewLine) ? "\n" : ps.NewLine ;
						port.Open();
					}

				}
				catch (Exception ex)
				{
					// An open failure is logged without a popup. The half-built port is disposed
					// and the resource still comes back, but without a port.
					VLog.Error
						(creator, string.Format(SR.E21109, ps), ex,
						 VPopup.Never);
					if (port!= null) { try { port.Dispose();} catch {} }
					port = null;
				}

				// A reused resource keeps its identity and only swaps in the new port.
				if (v != null)
				{
					v.SetPort(port);
					return v;
				}

				return new VResSerialCOM(manager, port);
			}

			public Zalrafen.Kernel.Gfx.MemoryPools ResourceMemoryPool
			{
				get { return MemoryPools.System; }
			}

			public Zalrafen.Kernel.Tools.PerfMon.Token PerformanceToken
			{
				get { return VResourceManager.VResMiscToken; }
			}
		}

        private VResSerialCOM resPort;

		protected		SerialPort		serialPort;
		protected		Pins			lastPinStatus = Pins.None;

        public SerialCOM(VSite site, string name)
            : base(site, name)
        {
        }

        protected override void Dispose(bool disposing)
        {
			UnhookPort();

            base.Dispose(disposing);
        }

		protected void UnhookPort()
		{
			if (serialPort != null)
			{
				serialPort.PinChanged -= serialPort_PinChanged;
			}
		}

		protected bool CreatePort (VResourceManager manager, PS ps)
		{
			// The handler comes off before the manager can replace or dispose the old port, so it
			// is not left attached to that port.
			UnhookPort();
			resPort = (VResSerialCOM)manager.GetResource(this, resPort, RG.SINGLETON, ps);
			// An invalid resource clears serialPort and returns false, so callers must check the
			// result before touching the port.
			if (resPort.IsValid)
			{
				serialPort = resPort.Port;
				serialPort.PinChanged += serialPort_PinChanged;
				// Passing false records the current lines and keeps any Break already pending.
				UpdatePinStatus(false);
				return true;
			}

			serialPort = null;
			return false;
		}

        protected override void Serialize(ISerializer serializer, StreamingContext context)
        {
            base.Serialize(serializer, context);

            // The version is written after the base data, and Deserialize reads it in the same
            // order.
            serializer.WriteVersion(1);
        }

        protected override void Deserialize(IDeserializer deserializer, StreamingContext context)
        {
            base.Deserialize(deserializer, context);

            deserializer.ReadVersion(1);
        }

		private void serialPort_PinChanged(object sender, SerialPinChangedEventArgs e)
		{
			// A received Break stays pending through later pin changes until validation takes it.
			UpdatePinStatus(e.EventType == SerialPinChange.Break);
		}

		private void UpdatePinStatus (bool breakReceived)
		{
			Pins p = Pins.None;

			if (serialPort != null)
			{
				try
				{
					// Only CTS, DSR and CD are polled. If reading a line throws, p keeps whatever
					// bits were gathered before the exception.
					if (serialPort.CtsHolding) p |= SerialCOM.Pins.CTS;
					if (serialPort.DsrHolding) p |= SerialCOM.Pins.DSR;
					if (serialPort.CDHolding) p |= SerialCOM.Pins.CD;
				}
				catch {} // Just to be safe.
			}

			lock (this)
			{
				// For example, if lastPinStatus is CTS|Break (17) and only CD is now held, p
				// becomes CD|Break (20).
				if (breakReceived || (this.lastPinStatus & SerialCOM.Pins.Break) != 0) p |= SerialCOM.Pins.Break;

				this.lastPinStatus = p;
			}
		}

		/// <summary>
		/// The explicit interface member forwards to the protected virtual method so derived
		/// classes can override it.
		/// </summary>
		void IPipeIndexDependant.PipeIndexChanged (int? newPipeIndex)
		{
			PipeIndexChanged(newPipeIndex);
		}
		protected virtual void PipeIndexChanged (int? newPipeIndex)
		{
			// Just for deriving classes...
		}
	}
}
