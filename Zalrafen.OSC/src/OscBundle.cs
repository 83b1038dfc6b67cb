using System;
using System.Collections;
using System.IO;

namespace Zalrafen.OSC
{
	/// <summary>
	/// An OSC bundle: "#bundle", a 64-bit NTP time tag (seconds since 1900 UTC in the upper 32
	/// bits, the fraction in the lower 32), then each element as its size and its bytes.
	/// </summary>
	public class OscBundle : OscMessage
	{
		private ulong					timeTag;
		private ArrayList				elements = new ArrayList ();

		// --------------------------------------------------------
		/// <summary>
		/// A bundle with time tag 1, which OSC defines as "immediately".
		/// </summary>
		public OscBundle ()
			: this (1)
		{
		}

		// --------------------------------------------------------
		public OscBundle (ulong timeTag, params OscMessage[] elements)
		{
			this.timeTag = timeTag;
			if (elements != null)
				this.elements.AddRange (elements);
		}

		// --------------------------------------------------------
		public ulong TimeTag
		{
			get { return (timeTag); }
		}

		// --------------------------------------------------------
		/// <summary>
		/// The time tag as local time; DateTime.MinValue for the tags 0 and 1 (immediately).
		/// </summary>
		public DateTime DateTime
		{
			get
			{
				if (timeTag <= 1)
					return (DateTime.MinValue);

				long ticks = (long) (timeTag >> 32) * TimeSpan.TicksPerSecond
							+ (long) (((timeTag & 0xFFFFFFFF) * TimeSpan.TicksPerSecond) >> 32);
				return (new DateTime (1900, 1, 1, 0, 0, 0, DateTimeKind.Utc).AddTicks (ticks).ToLocalTime ());
			}
		}

		// --------------------------------------------------------
		/// <summary>
		/// The elements, OscElements and nested OscBundles, in order.
		/// </summary>
		public ArrayList Elements
		{
			get { return (elements); }
		}

		// --------------------------------------------------------
		public void AddElement (OscMessage element)
		{
			elements.Add (element);
		}

		#region Wire format
		// --------------------------------------------------------
		internal override void Write (Stream stream)
		{
			WriteString (stream, "#bundle");
			WriteInt64 (stream, (long) timeTag);

			foreach (OscMessage element in elements)
			{
				MemoryStream ms = new MemoryStream ();
				element.Write (ms);
				WriteInt32 (stream, (int) ms.Length);
				ms.WriteTo (stream);
			}
		}

		// --------------------------------------------------------
		internal static OscBundle ReadBody (byte[] data, ref int pos, int end)
		{
			OscBundle bundle = new OscBundle ((ulong) ReadInt64 (data, ref pos, end));

			while (pos < end)
			{
				int size = ReadInt32 (data, ref pos, end);
				if (size <= 0 || size > end - pos)
					throw new OscException ("OSC bundle element of a wrong size");

				int next = pos + size;
				bundle.AddElement (Read (data, ref pos, next));
				pos = next;
			}

			return (bundle);
		}
		#endregion

	} //..end of class OscBundle

}//.. end namespace
