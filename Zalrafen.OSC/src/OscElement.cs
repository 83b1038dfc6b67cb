using System;
using System.IO;
using System.Text;

namespace Zalrafen.OSC
{
	/// <summary>
	/// An OSC message: an address (pattern) and its arguments. Arguments are int (i), float (f),
	/// string (s), byte[] (b), long (h), ulong (t, a time tag), double (d), bool (T/F) and null
	/// (N). OscUnicodeString and OscImage go out as tagged blobs and come back as string and
	/// Bitmap.
	/// </summary>
	public class OscElement : OscMessage
	{
		private string					address;
		private object[]				args;

		// --------------------------------------------------------
		public OscElement (string address, object[] args)
			: this (address, true, args)
		{
		}

		// --------------------------------------------------------
		/// <summary>
		/// With validate false the address is taken as it is, without the pattern check.
		/// </summary>
		public OscElement (string address, bool validate, params object[] args)
		{
			if (validate)
				ValidateAddressPattern (address);

			this.address = address;
			this.args = (args == null) ? new object[0] : args;
		}

		// --------------------------------------------------------
		public string Address
		{
			get { return (address); }
		}

		// --------------------------------------------------------
		public object[] Args
		{
			get { return (args); }
		}

		#region Addresses
		// --------------------------------------------------------
		/// <summary>
		/// Checks an address pattern as a sender may use it: it starts with '/', has no space, '#'
		/// or ',' outside of braces, and every '[' and '{' is closed within its part.
		/// </summary>
		public static void ValidateAddressPattern (string address)
		{
			CheckStart (address);

			for (int i = 0; i < address.Length; i++)
			{
				char c = address[i];
				if (c == ' ' || c == '#' || c == ',')
					throw new OscException (string.Format ("OSC address '{0}' holds '{1}'", address, c));

				if (c == '[' || c == '{')
				{
					int close = address.IndexOf (c == '[' ? ']' : '}', i);
					int slash = address.IndexOf ('/', i);
					if (close < 0 || (slash >= 0 && slash < close))
						throw new OscException (string.Format ("OSC address '{0}' does not close '{1}'", address, c));
					i = close;
				}
			}
		}

		// --------------------------------------------------------
		/// <summary>
		/// Checks the address of a receiver: it starts with '/' and holds none of the characters
		/// that patterns use.
		/// </summary>
		public static void ValidateServerAddress (string address)
		{
			CheckStart (address);

			int i = address.IndexOfAny (" #*,?[]{}".ToCharArray ());
			if (i >= 0)
				throw new OscException (string.Format ("OSC address '{0}' holds '{1}'", address, address[i]));
		}

		// --------------------------------------------------------
		private static void CheckStart (string address)
		{
			if (address == null || !address.StartsWith ("/"))
				throw new OscException (string.Format ("OSC address '{0}' must start with '/'", address));
		}

		// --------------------------------------------------------
		/// <summary>
		/// True when this element's address pattern matches the given address: '?' is one
		/// character, '*' any run of characters, "[a-c]" or "[!a-c]" one of a set, "{x,y}" one of
		/// the words; none of them crosses a '/'.
		/// </summary>
		public bool Match (string address)
		{
			return (this.address != null && address != null && Match (this.address, 0, address, 0));
		}

		// --------------------------------------------------------
		private static bool Match (string p, int pi, string s, int si)
		{
			while (pi < p.Length)
			{
				char c = p[pi];

				if (c == '*')
				{
					for (int k = si; ; k++)
					{
						if (Match (p, pi + 1, s, k))
							return (true);
						if (k >= s.Length || s[k] == '/')
							return (false);
					}
				}

				if (c == '{')
				{
					int close = p.IndexOf ('}', pi);
					if (close < 0)
						return (false);

					foreach (string word in p.Substring (pi + 1, close - pi - 1).Split (','))
						if (si + word.Length <= s.Length
							&& string.CompareOrdinal (s, si, word, 0, word.Length) == 0
							&& Match (p, close + 1, s, si + word.Length))
							return (true);
					return (false);
				}

				if (si >= s.Length)
					return (false);

				if (c == '[')
				{
					int close = p.IndexOf (']', pi);
					if (close < 0 || s[si] == '/')
						return (false);

					bool negate = (pi + 1 < close && p[pi + 1] == '!');
					bool found = false;
					for (int k = pi + (negate ? 2 : 1); k < close; k++)
					{
						if (k + 2 < close && p[k + 1] == '-')
						{
							found |= (s[si] >= p[k] && s[si] <= p[k + 2]);
							k += 2;
						}
						else
							found |= (s[si] == p[k]);
					}

					if (found == negate)
						return (false);
					pi = close;
				}
				else
				if (c == '?' ? s[si] == '/' : s[si] != c)
					return (false);

				pi++;
				si++;
			}

			return (si == s.Length);
		}
		#endregion

		#region Wire format
		// --------------------------------------------------------
		internal override void Write (Stream stream)
		{
			StringBuilder tags = new StringBuilder (",");
			MemoryStream data = new MemoryStream ();

			foreach (object o in args)
			{
				if (o == null)					tags.Append ('N');
				else if (o is bool)				tags.Append ((bool) o ? 'T' : 'F');
				else if (o is int)				{ tags.Append ('i'); WriteInt32 (data, (int) o); }
				else if (o is float)			{ tags.Append ('f'); WriteInt32 (data, BitConverter.ToInt32 (BitConverter.GetBytes ((float) o), 0)); }
				else if (o is string)			{ tags.Append ('s'); WriteString (data, (string) o); }
				else if (o is long)				{ tags.Append ('h'); WriteInt64 (data, (long) o); }
				else if (o is ulong)			{ tags.Append ('t'); WriteInt64 (data, (long) (ulong) o); }
				else if (o is double)			{ tags.Append ('d'); WriteInt64 (data, BitConverter.DoubleToInt64Bits ((double) o)); }
				else if (o is byte[])			{ tags.Append ('b'); WriteBlob (data, (byte[]) o); }
				else if (o is OscUnicodeString)	{ tags.Append ('b'); WriteBlob (data, ((OscUnicodeString) o).GetBytes ()); }
				else if (o is OscImage)			{ tags.Append ('b'); WriteBlob (data, ((OscImage) o).GetBytes ()); }
				else
					throw new OscException (string.Format ("OSC cannot send an argument of type {0} to '{1}'", o.GetType (), address));
			}

			WriteString (stream, address);
			WriteString (stream, tags.ToString ());
			data.WriteTo (stream);
		}

		// --------------------------------------------------------
		internal static OscElement ReadBody (string address, byte[] data, ref int pos, int end)
		{
			// Old senders leave out the type tags of a message without arguments.
			if (pos >= end)
				return (new OscElement (address, false));

			string tags = ReadString (data, ref pos, end);
			if (!tags.StartsWith (","))
				throw new OscException ("OSC message without type tags: " + address);

			object[] args = new object[tags.Length - 1];
			for (int i = 0; i < args.Length; i++)
			{
				switch (tags[i + 1])
				{
					case 'i': args[i] = ReadInt32 (data, ref pos, end); break;
					case 'f': args[i] = BitConverter.ToSingle (BitConverter.GetBytes (ReadInt32 (data, ref pos, end)), 0); break;
					case 's': args[i] = ReadString (data, ref pos, end); break;
					case 'h': args[i] = ReadInt64 (data, ref pos, end); break;
					case 't': args[i] = (ulong) ReadInt64 (data, ref pos, end); break;
					case 'd': args[i] = BitConverter.Int64BitsToDouble (ReadInt64 (data, ref pos, end)); break;
					case 'T': args[i] = true; break;
					case 'F': args[i] = false; break;
					case 'N': args[i] = null; break;
					case 'b':
						byte[] blob = ReadBlob (data, ref pos, end);
						if (OscUnicodeString.IsOscUnicodeString (blob))
							args[i] = OscUnicodeString.GetString (blob);
						else if (OscImage.IsOscImage (blob))
							args[i] = OscImage.GetImage (blob);
						else
							args[i] = blob;
						break;
					default:
						throw new OscException (string.Format ("Unknown OSC type tag '{0}' in {1}", tags[i + 1], address));
				}
			}

			return (new OscElement (address, false, args));
		}
		#endregion

	} //..end of class OscElement

}//.. end namespace
