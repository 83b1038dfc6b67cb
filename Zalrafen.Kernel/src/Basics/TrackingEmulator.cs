/*
 * Turns per-field camera matrices into tracking packets for several vendor formats and sends them
 * to an external receiver. Send converts the view and projection matrices into position, Euler
 * angles and lens values on the shared Protocol object, serializes one packet with GenPacket and
 * queues it with its SDI timestamp. A background thread started by the constructor dequeues each
 * packet, may hold it until the SDI clock passes a fixed delay, and hands it to the Transport (UDP
 * or serial). The queue is guarded by its own lock, and Dispose stops the thread before it
 * releases the event and transport.
 */
namespace Zalrafen.Basics
{
	using System;
	using System.Net.Sockets;
	using System.Net;
	using System.Collections.Generic;
	using System.Text;
	using Zalrafen.Kernel.Engine;
	using Zalrafen.Video;
	using System.Threading;
	using Zalrafen.Kernel.Layers;
	using Zalrafen.Utilities;
	using System.Runtime.InteropServices;
	using Zalrafen.Kernel.Sys;


	public class TrackingEmulator : IDisposable
	{
		private class Packet
		{
			public long timeStamp;
			public byte[] data;
		}

		bool disposed = false;
		public enum Vendor : int
		{
			Trackmen = 1,
			Stype = 2,
			Mosys = 3,
		}

		private Protocol protocol;
		private Transport transport;
		private Thread sendThread;
		private Queue<Packet> packetQueue;
		private EventWaitHandle packetEvent;

		/// <summary>
		/// Length of one display frame in 100-ns ticks, computed as 10,000,000 * den / num; a rate
		/// of 60000/1001 gives 166,833 after integer division.
		/// </summary>
		private long FrameRateTicks;

		bool SendPacketImmediate;

		/// <summary>
		/// Copied into each packet and then incremented. Cast to int, the first value is -1024, and
		/// the counter reaches 0 after 1024 sends.
		/// </summary>
		private UInt32 FieldCounter = 0xFFFFFC00;

		public TrackingEmulator(Protocol protocol_,Transport transport_,bool immediate_)
		{
			protocol = protocol_;
			transport = transport_;
			SendPacketImmediate = immediate_;

			packetQueue = new Queue<Packet>();
			// Manual reset, so the event stays signalled until the send thread resets it when it
			// dequeues.
			packetEvent = new EventWaitHandle(false, EventResetMode.ManualReset);

			int num = MachineManager.LocalInternal.DisplayRateNum;
			int den = MachineManager.LocalInternal.DisplayRateDen;
			FrameRateTicks = 10000000L * den / num;

			sendThread = new Thread(ThreadFunc);
			sendThread.Start();
		}

		public abstract class Transport : IDisposable
		{
			public abstract void SendPacket(byte[] data);

			public void Dispose()
			{
				MyDispose();
			}

			public abstract void MyDispose();
		}
				
		public class TransportIP : Transport
		{
			public TransportIP(string ipAddress, int port)
				: this(ipAddress != null ? IPAddress.Parse(ipAddress) : IPAddress.Loopback, port)
			{
			}

			/// <summary>
			/// A null address string in the overload above becomes loopback, and the port defaults
			/// to 19888.
			/// </summary>
			public TransportIP(IPAddress ipAddress, int port = 19888)
				: this(new IPEndPoint(ipAddress, port))
			{
			}

			public TransportIP(IPEndPoint ipEndPoint)
			{
				this.ipEndPoint = ipEndPoint;
				socket = new Socket(AddressFamily.InterNetwork, SocketType.Dgram, ProtocolType.Udp);
				socket.SetSocketOption(SocketOptionLevel.IP, SocketOptionName.ReuseAddress, 10);
				// Multicast datagrams may cross up to 10 router hops.
				socket.SetSocketOption(SocketOptionLevel.IP, SocketOptionName.MulticastTimeToLive, 10);
			}

			public override void MyDispose()
			{
				if (socket != null)
				{
					socket.Close();
					socket = null;
				}
			}

			public override void SendPacket(byte[] data)
			{
				// MyDispose nulls the socket, so a send after disposal throws here instead of
				// failing inside the socket.
				if (socket == null)
					throw new ObjectDisposedException("TransportIP");
				lock (this)
				{
					socket.SendTo(data, data.Length, SocketFlags.None, ipEndPoint);
				}
			}

			private Socket socket;
			private IPEndPoint ipEndPoint;
		}

		public class TransportSerial : Transport
		{
			public TransportSerial(string port, int baud)
			{
				// The frame format is odd parity, 8 data bits and one stop bit. The port opens in
				// the constructor, so an unavailable port makes construction throw.
				Port = new System.IO.Ports.SerialPort(
					port, baud,
					System.IO.Ports.Parity.Odd,
					8,
					System.IO.Ports.StopBits.One);

				// A write blocked longer than 500 ms throws TimeoutException; the send thread's
				// catch drops that packet.
				Port.ReadTimeout = 500;
				Port.WriteTimeout = 500;

				Port.Open();
			}

			public override void MyDispose()
			{
				if (Port != null)
				{
					Port.Close();
					Port = null;
				}
			}

			public override void SendPacket(byte[] data)
			{
				Port.Write(data, 0, data.Length);
			}
			private System.IO.Ports.SerialPort Port;
		}

		public abstract class Protocol
		{
			/// <summary>
			/// These fields are a scratch set that Send overwrites before every GenPacket call, not
			/// a per-packet copy.
			/// </summary>
			public int StudioID;
			public int CameraID;
			public int FieldCounter;
			public float PositionX;
			public float PositionY;
			public float PositionZ;
			public float Pan;
			public float Tilt;
			public float Roll;
			public float CCDWidth;
			public float CCDHeight;
			public float FocalLength;
			public float CenterShiftX;
			public float CenterShiftY;
			public float DistortionK1;
			public float DistortionK2;
			public float FovX;
			public float AspectRatio;
			public Vector4 DistortionN;
			public Vector4 DistortionD;
			public CameraInfo.DistortionModel DistortionModel;

			public abstract byte[] GenPacket();
		}

		public class ProtocolTrackmen : Protocol
		{
			public override byte[] GenPacket()
			{
				lock (this)
				{
					int bufferlen = 0;
					// The address has fixed width, so it is always 35 characters plus a
					// terminator, already a multiple of 4, making 36 bytes. The type tags start at
					// pos and the argument values start 32 bytes later at bufferlen.
					AppendString(String.Format(System.Globalization.CultureInfo.InvariantCulture, OscAddressFormat, StudioID, CameraID), ref bufferlen);
					int pos = bufferlen;
					// Reserve space for typetags
					bufferlen += 32;

					AppendByte(0x2c, ref pos); // ,
					AppendInt32(StudioID, ref bufferlen);
					AppendByte(0x69, ref pos); // i
					AppendInt32(CameraID, ref bufferlen);
					AppendByte(0x69, ref pos); // i
					AppendInt32(FieldCounter, ref bufferlen);
					AppendByte(0x69, ref pos); // i
					AppendSingle(PositionX, ref bufferlen);
					AppendByte(0x66, ref pos); // f
					// Position is written in X, Z, Y order.
					AppendSingle(PositionZ, ref bufferlen);
					AppendByte(0x66, ref pos); // f
					AppendSingle(PositionY, ref bufferlen);
					AppendByte(0x66, ref pos); // f
					AppendSingle(0.0f, ref bufferlen);
					AppendByte(0x66, ref pos); // f
					AppendSingle(0.0f, ref bufferlen);
					AppendByte(0x66, ref pos); // f
					AppendSingle(0.0f, ref bufferlen);
					AppendByte(0x66, ref pos); // f
					AppendSingle(0.0f, ref bufferlen);
					AppendByte(0x66, ref pos); // f
					AppendSingle(0.0f, ref bufferlen);
					AppendByte(0x66, ref pos); // f
					AppendSingle(0.0f, ref bufferlen);
					AppendByte(0x66, ref pos); // f
					AppendSingle(0.0f, ref bufferlen);
					AppendByte(0x66, ref pos); // f
					AppendSingle(0.0f, ref bufferlen);
					AppendByte(0x66, ref pos); // f
					AppendSingle(Pan, ref bufferlen);
					AppendByte(0x66, ref pos); // f
					AppendSingle(Tilt, ref bufferlen);
					AppendByte(0x66, ref pos); // f
					AppendSingle(Roll, ref bufferlen);
					AppendByte(0x66, ref pos); // f
					AppendSingle(CCDWidth, ref bufferlen);
					AppendByte(0x66, ref pos); // f
					AppendSingle(CCDHeight, ref bufferlen);
					AppendByte(0x66, ref pos); // f
					AppendSingle(FocalLength, ref bufferlen);
					AppendByte(0x66, ref pos); // f
					AppendSingle(CenterShiftX, ref bufferlen);
					AppendByte(0x66, ref pos); // f
					// CenterShiftY is sent negated.
					AppendSingle(-CenterShiftY, ref bufferlen);
					AppendByte(0x66, ref pos); // f
					AppendSingle(DistortionK1, ref bufferlen);
					AppendByte(0x66, ref pos); // f
					AppendSingle(DistortionK2, ref bufferlen);
					AppendByte(0x66, ref pos); // f
					AppendSingle(0.0f, ref bufferlen);
					AppendByte(0x66, ref pos); // f
					AppendSingle(0.0f, ref bufferlen);
					AppendByte(0x66, ref pos); // f
					// The comma, 3 'i' tags, 23 'f' tags and this terminator take 28 of the 32
					// reserved bytes. With 104 bytes of arguments, bufferlen ends at 36 + 32 + 104
					// = 172.
					AppendByte(0, ref pos);
					AppendPadding(ref pos);
					AppendPadding(ref bufferlen);

					mem.Position = 0;
					mem.SetLength(0);
					// Wraps the message in an OSC bundle: the "#bundle" string, an 8-byte time tag
					// written as zeros, and a big-endian element size, giving 8 + 8 + 4 + 172 =
					// 192 bytes.
					mem.Write(Encoding.ASCII.GetBytes("#bundle\0"), 0, 8);
					mem.WriteByte(0);
					mem.WriteByte(0);
					mem.WriteByte(0);
					mem.WriteByte(0);
					mem.WriteByte(0);
					mem.WriteByte(0);
					mem.WriteByte(0);
					mem.WriteByte(0);
					// Size of the data section
					byte[] a = BitConverter.GetBytes(bufferlen);
					mem.WriteByte(a[3]);
					mem.WriteByte(a[2]);
					mem.WriteByte(a[1]);
					mem.WriteByte(a[0]);
					mem.Write(buffer, 0, bufferlen);

					byte[] tmpbuffer = new byte[mem.Length];
					// GetBuffer can be longer than the stream, so only mem.Length bytes are copied
					// out.
					Array.Copy(mem.GetBuffer(), 0, tmpbuffer, 0, mem.Length);

					return tmpbuffer;
				}
			} // GenPacket
			/// <summary>
			/// Zero-fills up to the next multiple of 4; pos 35 becomes 36, and a pos already
			/// aligned is left unchanged.
			/// </summary>
			private void AppendPadding(ref int pos)
			{
				while ((pos & 3) != 0)
					buffer[pos++] = 0;
			}

			private void AppendByte(Byte value, ref int pos)
			{
				buffer[pos++] = value;
			}
			/// <summary>
			/// Writes the ASCII bytes and then a null. The terminator is written even when the
			/// length is already aligned, so a 36-character string takes 40 bytes.
			/// </summary>
			private void AppendString(String str, ref int pos)
			{
				byte[] tmpbuffer = Encoding.ASCII.GetBytes(str);
				Array.Copy(tmpbuffer, 0, buffer, pos, tmpbuffer.Length);
				pos += tmpbuffer.Length;
				buffer[pos++] = 0;
				AppendPadding(ref pos);
			}
			/// <summary>
			/// Reverses the BitConverter bytes so that on a little-endian host the value goes out
			/// big-endian; AppendSingle does the same for float bits.
			/// </summary>
			private void AppendInt32(Int32 value, ref int pos)
			{
				byte[] va = BitConverter.GetBytes(value);
				buffer[pos++] = va[3];
				buffer[pos++] = va[2];
				buffer[pos++] = va[1];
				buffer[pos++] = va[0];
			}
			private void AppendSingle(Single value, ref int pos)
			{
				byte[] va = BitConverter.GetBytes(value);
				buffer[pos++] = va[3];
				buffer[pos++] = va[2];
				buffer[pos++] = va[1];
				buffer[pos++] = va[0];
			}
			System.IO.MemoryStream mem = new System.IO.MemoryStream();
			private const string OscAddressFormat = "/Tracking/Camera/Trackmen/1_0/{0:00}/{1:00}";
			/// <summary>
			/// Static, so every Trackmen instance writes into this one 256-byte array.
			/// </summary>
			private static byte[] buffer = new byte[256];
		}

		public class ProtocolStype : Protocol
		{
			/// <summary>
			/// Pack = 1 removes padding: 6 header bytes plus 15 floats make 66 bytes, and the
			/// checksum byte brings the total to 67.
			/// </summary>
			[StructLayout(LayoutKind.Sequential, Pack = 1)]
			private struct StypePacket
			{
				public byte header;
				public byte command;
				public byte timecode_1;
				public byte timecode_2;
				public byte timecode_3;
				public byte Package_no;
				public float X;
				public float Y;
				public float Z;
				public float Pan;
				public float Tilt;
				public float Roll;
				public float FovX;
				public float AR;
				public float Focus;
				public float Zoom;
				public float K1;
				public float K2;
				public float CSX;
				public float CSY;
				public float PA_width;
				public byte checksum;
			}

			public override unsafe byte[] GenPacket()
			{
				StypePacket packet;
				packet = new StypePacket();

				packet.header = 0x0f;
				// Only the low byte of the counter is kept, so the first packet's -1024 becomes 0.
				packet.Package_no = (byte)((FieldCounter) & 0xFF);
				packet.X = PositionX;
				packet.Y = PositionY;
				// Z, Pan and CenterShiftY are negated for this format. Zoom is fixed at 1, and
				// command and timecode stay 0.
				packet.Z = -PositionZ;
				packet.Pan = -Pan;
				packet.Tilt = Tilt;
				packet.Roll = Roll;

				packet.FovX = FovX;
				packet.AR = AspectRatio;
				packet.Focus = FocalLength;
				packet.Zoom = 1;
				packet.K1 = DistortionK1;
				packet.K2 = DistortionK2;
				packet.CSX = CenterShiftX;
				packet.CSY = -CenterShiftY;
				packet.PA_width = CCDWidth;

				var size = Marshal.SizeOf(packet);
				byte[] ReturnPacket = new byte[size];

				// The struct is copied byte for byte, so the floats keep host byte order.
				Marshal.Copy(new IntPtr(&packet), ReturnPacket, 0, size);

				uint checksum = 0;

				// Sums header and payload bytes 0..65 and stores the low 8 bits in the checksum
				// byte, index 66.
				for (int i = 0; i < 66; i++)
				{
					checksum += ReturnPacket[i];
				}
				ReturnPacket[66] = (byte)(checksum & 0xFF);

				return ReturnPacket;
			}
		}

		public class ProtocolNCam : Protocol
		{

			[StructLayout(LayoutKind.Sequential, Pack = 1)]
			private struct NCamPacket
			{
				public byte header;
				public byte command;
				public byte timecode_1;
				public byte timecode_2;
				public byte timecode_3;
				public byte Package_no;
				public float X;
				public float Y;
				public float Z;
				public float Pan;
				public float Tilt;
				public float Roll;
				public float FovX;
				public float AR;
				public float Focus;
				public float Zoom;
				public float K1;
				public float K2;
				public float CSX;
				public float CSY;
				public float PA_width;
				public byte checksum;
			}

			public override unsafe byte[] GenPacket()
			{
				NCamPacket packet;
				packet = new NCamPacket();

				// Same 67-byte layout and checksum as the Stype packet, but with header 255, no
				// sign flips, and a timecode.
				packet.header = 255;
				packet.Package_no = (byte)((FieldCounter) & 0xFF);
				packet.X = PositionX;
				packet.Y = PositionY;
				packet.Z = PositionZ;
				packet.Pan = Pan;
				packet.Tilt = Tilt;
				packet.Roll = Roll;

				packet.FovX = FovX;
				packet.AR = AspectRatio;
				packet.Focus = FocalLength;
				packet.Zoom = 1;
				packet.K1 = DistortionK1;
				packet.K2 = DistortionK2;
				packet.CSX = CenterShiftX;
				packet.CSY = CenterShiftY;
				packet.PA_width = CCDWidth;

				{
					var s = MachineManager.LocalInternal[0].GetVideoOut();
					if (s != null)
					{
						// Turns on timecode linking on the first machine's video output before
						// reading the outgoing timecode. Only frames, seconds and minutes fit into
						// the three bytes; hours are dropped. Without an output, the timecode
						// bytes stay 0.
						s.SetOption(VideoPipe.StreamOption.TimecodeLink, 1);
						int _h, _m, _s, _f;
						s.GetTimecodeSend(out _h, out _m, out _s, out _f);

						packet.timecode_1 = (byte)_f;
						packet.timecode_2 = (byte)_s;
						packet.timecode_3 = (byte)_m;
					}
				}

				var size = Marshal.SizeOf(packet);
				byte[] ReturnPacket = new byte[size];

				Marshal.Copy(new IntPtr(&packet), ReturnPacket, 0, size);

				uint checksum = 0;

				for (int i = 0; i < 66; i++)
				{
					checksum += ReturnPacket[i];
				}
				ReturnPacket[66] = (byte)(checksum & 0xFF);

				return ReturnPacket;
			}
		}

		public class ProtocolMosysF4 : Protocol
		{
			private byte[] buffer = new byte[256];
			private int index;
			private int sequence;
			/// <summary>
			/// Writes the id, the flags and the low 24 bits of value big-endian; any higher bits
			/// are lost.
			/// </summary>
			private void Axis(int id, int flags, int value)
			{
				buffer[index++] = (byte)id;
				buffer[index++] = (byte)flags;
				buffer[index++] = (byte)((value >> 16) & 0xFF);
				buffer[index++] = (byte)((value >> 8) & 0xFF);
				buffer[index++] = (byte)(value & 0xFF);
			}

			/// <summary>
			/// Writes the id and the raw IEEE-754 bits of value, most significant byte first.
			/// </summary>
			private unsafe void AxisF(int id, float value)
			{
				uint x = *(uint*)&value;
				buffer[index++] = (byte)id;
				buffer[index++] = (byte)((x >> 24) & 0xFF);
				buffer[index++] = (byte)((x >> 16) & 0xFF);
				buffer[index++] = (byte)((x >> 8) & 0xFF);
				buffer[index++] = (byte)(x & 0xFF);
			}
			private unsafe void AxisF(float value)
			{
				uint x = *(uint*)&value;
				buffer[index++] = (byte)((x >> 24) & 0xFF);
				buffer[index++] = (byte)((x >> 16) & 0xFF);
				buffer[index++] = (byte)((x >> 8) & 0xFF);
				buffer[index++] = (byte)(x & 0xFF);
			}


			public override byte[] GenPacket()
			{
				byte size = 6; // Header
				size += 6;     // Features
				index = 0;
				buffer[index++] = 0xF4;
				buffer[index++] = 1;
				// The third header byte carries size, which is 12 here.
				buffer[index++] = size;
				// The low 4 bits of sequence, with bit 6 set on odd counts: sequence 5 gives 5 |
				// 64 = 69, and sequence 16 gives 0.
				buffer[index++] = (byte)((sequence & 15) | ((sequence & 1) << 6));
				sequence++;
				// Positions are scaled by 100,000 and angles by 1,000 before they are truncated to
				// int.
				Axis(5, 0, (int)(this.PositionX * 1000 * 100));
				Axis(6, 0, (int)(this.PositionZ * 1000 * 100));
				Axis(7, 0, (int)(this.PositionY * 1000 * 100));
				Axis(1, 0, (int)(this.Pan * 1000));
				Axis(2, 0, (int)(this.Tilt * 1000));
				Axis(19, 0, (int)(this.Roll * 1000));

				float iw = 1920;
				float ih = 1080;
				// rx is the sensor width per pixel of a 1920-wide image. With CCDWidth 9.6 and
				// FocalLength 36, rx = 0.005, and the 'HEFL' value below is 7200.
				float rx = this.CCDWidth / iw;
				float ry = this.CCDHeight / ih;

				var r = 1 / (iw * iw);
				var r2 = 1 / (iw * iw * iw * iw);

				AxisF(80, 0); // 'P1'
				// K1 is scaled by (CCDWidth/1920)^2 and K2 by (CCDWidth/1920)^4. Both center
				// shifts are converted with the width.
				AxisF(81, this.DistortionK1 * r * this.CCDWidth * this.CCDWidth); //'P2'
				AxisF(82, this.DistortionK2 * r2 * this.CCDWidth * this.CCDWidth * this.CCDWidth * this.CCDWidth); // 'P3'
				AxisF(83, this.FocalLength / rx); // 'HEFL'
				AxisF(84, this.CenterShiftX / this.CCDWidth * iw); // 'C13'
				AxisF(85, this.CenterShiftY / this.CCDWidth * iw); // 'S13'

				// The header is 4 bytes and twelve axes of 5 bytes make 60, so 64 bytes are
				// summed. The checksum byte is 64 minus that sum, so all 65 bytes add up to 64
				// modulo 256.
				int checksum = 64;
				for (int i = 0; i < index; i++)
					checksum -= buffer[i];

				buffer[index++] = (byte)(checksum & 255);
				byte[] tmpbuffer = new byte[index];
				Array.Copy(buffer, tmpbuffer, index);
				return tmpbuffer;
			}
		}

		public void Dispose()
		{
			Dispose(true);
			GC.SuppressFinalize(this);
		}

		/// <summary>
		/// A second call returns early. The thread is aborted and joined before the event and
		/// transport it uses are disposed.
		/// </summary>
		protected virtual void Dispose(bool disposing)
		{
			if (disposed)
			{
				return;
			}

			sendThread.Abort();
			sendThread.Join();

			packetEvent.Dispose();
			transport.Dispose();
			disposed = true;
		}

		/// <summary>
		/// Returns radians as (x = tilt, y = pan, z = roll), which is how Send uses them. The axes
		/// are normalized first so that scale does not distort the angles.
		/// </summary>
		private Vector3 FindEulerTrackmen(Matrix44A m)
		{
			m.i = Vector40.Normalize(ref m.i);
			m.j = Vector40.Normalize(ref m.j);
			m.k = Vector40.Normalize(ref m.k);

			float ex, ey, ez;
			float sy = m.k.y;

			// Near gimbal lock, when k.y is within 1e-7 of ±1, tilt is clamped to ±90°, pan is set
			// to 0, and roll is taken from the i axis alone.
			if (sy > 0.9999999f)
			{
				ex = Misc.Pi * 0.5f;
				ey = 0;
				ez = Misc.ATan2(m.i.z, m.i.x);
			}
			else if (sy < -0.9999999f)
			{
				ex = -Misc.Pi * 0.5f;
				ey = 0;
				ez = -Misc.ATan2(m.i.z, m.i.x);
			}
			else
			{
				ex = Misc.ASin(sy);
				ey = Misc.ATan2(-m.k.x, m.k.z);
				ez = Misc.ATan2(-m.i.y, m.j.y);
			}
			return new Vector3(ex, ey, ez);
		}

		public void Send(SlimDX.Matrix cs2ss, SlimDX.Matrix ws2cs, bool secondfield, long SdiTimestamp)
		{
			Matrix44A ws2csA = Matrix44A.FromSlim(ref ws2cs);
			// The inverse is camera-to-world, so its translation row l is the camera position in
			// world space.
			ws2csA = ws2csA.Invert();
			Vector3 ws2Euler = FindEulerTrackmen(ws2csA);

			protocol.StudioID = 1;
			protocol.CameraID = 1;
			protocol.FieldCounter = (int)FieldCounter++;
			protocol.FocalLength = 36;

			protocol.CCDWidth = PgIppUvLens.TrackingCcdx;
			protocol.CCDHeight = PgIppUvLens.TrackingCcdy;
			protocol.DistortionK1 = PgIppUvLens.TrackingK1;
			protocol.DistortionK2 = PgIppUvLens.TrackingK2;

			protocol.DistortionN = PgIppUvLens.TrackingN;
			protocol.DistortionD = PgIppUvLens.TrackingD;
			protocol.DistortionModel = PgIppUvLens.TrackingModel;

			protocol.CenterShiftX = (PgIppUvLens.TrackingCenterX);
			protocol.CenterShiftY = (PgIppUvLens.TrackingCenterY);

			protocol.PositionX = ws2csA.l.x;
			protocol.PositionY = ws2csA.l.y;
			protocol.PositionZ = ws2csA.l.z;

			{
				// This replaces the 36 set above. With M22 = 2 and CCDHeight 5.4, the focal length
				// is 5.4.
				protocol.FocalLength = (cs2ss.M22 * protocol.CCDHeight * 0.5f);
				// 2*atan(1/M11) in degrees; M11 = 1 gives a 90° horizontal field of view.
				protocol.FovX = Misc.ATan(1 / cs2ss.M11) * (360 / Misc.Pi);
				protocol.AspectRatio = (cs2ss.M22 / cs2ss.M11);
				protocol.Pan = (ws2Euler.y * 360 / (2 * Misc.Pi));
				protocol.Tilt = (ws2Euler.x * 360 / (2 * Misc.Pi));
				protocol.Roll = (ws2Euler.z * 360 / (2 * Misc.Pi));
			}

			// GenPacket runs under the queue lock, and Set wakes the send thread.
			lock (packetQueue)
			{
				Packet p = new Packet();
				p.data = protocol.GenPacket();
				p.timeStamp = SdiTimestamp;
				packetQueue.Enqueue(p);
				packetEvent.Set();
			}
		}

		void ThreadFunc()
		{
			while (true)
			{
				try
				{
					Packet p = null;
					int Psize = 0;
					// Waits up to 5 ms per pass when the queue is empty. Because the loop checks
					// Count and not the event, packets queued before a Reset are still drained on
					// the next pass.
					while (p == null)
					{
						lock (packetQueue)
						{
							Psize = packetQueue.Count;
							if (Psize > 0)
							{
								p = packetQueue.Dequeue();
								packetEvent.Reset();
							}
						}
						if (p == null)
						{
							packetEvent.WaitOne(5);
						}
					}

					// Timestamps are treated as microseconds: the difference times 10 gives 100-ns
					// TimeSpan ticks, so the 66,000 offset holds a packet 66 ms. A zero timestamp
					// or immediate mode sends at once.
					long sendAt = p.timeStamp + 3300 * 20;

					long currentSdiTimestamp = Video.VideoPipe.currentSdiTimestamp;

					if ((currentSdiTimestamp < sendAt) && ((p.timeStamp != 0) && (!SendPacketImmediate)))
						Thread.Sleep(new TimeSpan((sendAt - currentSdiTimestamp) * 10));

					// Any exception drops the current packet, and the loop continues with the next
					// one.
					transport.SendPacket(p.data);
				}
				catch
				{
				}
			}
		}
	}
}
