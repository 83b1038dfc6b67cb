/*
 * Wraps one serial port as a resource that counts as valid and alive only while a port is held.
 * SetPort runs the full disposal, including the base's part, before storing the new port.
 * Exceptions from closing the port are ignored.
 */
using Zalrafen.Kernel.Gfx;

namespace Zalrafen.DeviceIO.Serial
{
	public class VResSerialCOM : VResource
	{
		private Zalrafen.Kernel.IO.Serial.SerialPort port;

		public override bool IsValid
		{
			get { return port != null; }
		}

		public override bool IsAlive
		{
			get { return port != null; }
		}

		public override object Value
		{
			get { return port; }
		}

		public Zalrafen.Kernel.IO.Serial.SerialPort Port
		{
			get { return port; }
		}

		public void SetPort(Zalrafen.Kernel.IO.Serial.SerialPort port)
		{
			DisposeResource();
			this.port = port;
		}

		public VResSerialCOM(VResourceManager manager, Zalrafen.Kernel.IO.Serial.SerialPort port)
			: base(manager, null, typeof(Zalrafen.Kernel.IO.Serial.SerialPort))
		{
			SetPort(port);
		}

		protected override void DisposeResource()
		{
			if (port != null)
			{
				try
				{
					port.Dispose();
				}
				catch { }
				// The port is cleared even if Dispose throws, so a second call finds no port.
				port = null;
			}
			base.DisposeResource();
		}

	}
}
