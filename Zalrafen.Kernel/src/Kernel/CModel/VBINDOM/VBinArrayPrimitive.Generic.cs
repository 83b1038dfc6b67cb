/*
 * Serializes arrays of one fixed element type and supplies the per-type encoding that single
 * primitive values reuse. A static constructor, run once per closed type T, picks a reader
 * delegate, a writer delegate and a type tag. ReadData then fills Array by calling the reader
 * Length times, and Write emits a header followed by each element through the writer. Only the
 * types tested in the static constructor are accepted.
 */
using System;
using System.Collections.Generic;
using System.Drawing;
using System.IO;
using System.Linq;
using Zalrafen.Kernel.IO;
using static Zalrafen.Kernel.IO.VBinaryFormatter;

namespace Zalrafen.Kernel.CModel.VBINDOM
{
	internal class VBinArrayPrimitive<T> : VBinArrayPrimitive
	{
		/// <summary>
		/// Backing store, kept in step with Length by the Array setter.
		/// </summary>
		T[] array;

		internal static Tags _TypeTag;
		/// <summary>
		/// These are shared per closed T, so every array and every VBinPrimitive&lt;T&gt; of the
		/// same T reads and writes identical bytes.
		/// </summary>
		internal static Func<VBinItem, BinReader, T> ReadFunction;
		internal static Action<T, BinWriter> WriteAction;

		/// <summary>
		/// The type checks run in order and the first match wins. An unsupported T throws here,
		/// which surfaces as a TypeInitializationException the first time the closed type is used,
		/// including through VBinPrimitive&lt;T&gt;.
		/// </summary>
		static VBinArrayPrimitive()
		{
			if (typeof(T) == typeof(bool))
			{
				ReadFunction = (parent, bin) => (T)(object)bin.ReadBoolean();
				WriteAction = (value, bin) => bin.Write((bool)(object)value);
				_TypeTag = VBinaryFormatter.Tags.TypeBool;
			} else
			if (typeof(T) == typeof(sbyte))
			{
				ReadFunction = (parent, bin) => (T)(object)bin.ReadSByte();
				WriteAction = (value, bin) => bin.Write((sbyte)(object)value);
				_TypeTag = VBinaryFormatter.Tags.TypeSByte;
			} else
			if (typeof(T) == typeof(byte))
			{
				ReadFunction = (parent, bin) => (T)(object)bin.ReadByte();
				WriteAction = (value, bin) => bin.Write((byte)(object)value);
				_TypeTag = VBinaryFormatter.Tags.TypeByte;
			} else
			if (typeof(T) == typeof(char))
			{
				ReadFunction = (parent, bin) => (T)(object)bin.ReadChar();
				WriteAction = (value, bin) => bin.Write((char)(object)value);
				_TypeTag = VBinaryFormatter.Tags.TypeChar;
			} else
			if (typeof(T) == typeof(short))
			{
				ReadFunction = (parent, bin) => (T)(object)bin.ReadInt16();
				WriteAction = (value, bin) => bin.Write((short)(object)value);
				_TypeTag = VBinaryFormatter.Tags.TypeInt16;
			} else
			if (typeof(T) == typeof(int))
			{
				ReadFunction = (parent, bin) => (T)(object)bin.ReadInt32();
				WriteAction = (value, bin) => bin.Write((int)(object)value);
				_TypeTag = VBinaryFormatter.Tags.TypeInt32;
			} else
			if (typeof(T) == typeof(long))
			{
				ReadFunction = (parent, bin) => (T)(object)bin.ReadInt64();
				WriteAction = (value, bin) => bin.Write((long)(object)value);
				_TypeTag = VBinaryFormatter.Tags.TypeInt64;
			} else
			if (typeof(T) == typeof(ushort))
			{
				ReadFunction = (parent, bin) => (T)(object)bin.ReadUInt16();
				WriteAction = (value, bin) => bin.Write((ushort)(object)value);
				_TypeTag = VBinaryFormatter.Tags.TypeUInt16;
			} else
			if (typeof(T) == typeof(uint))
			{
				ReadFunction = (parent, bin) => (T)(object)bin.ReadUInt32();
				WriteAction = (value, bin) => bin.Write((uint)(object)value);
				_TypeTag = VBinaryFormatter.Tags.TypeUInt32;
			} else
			if (typeof(T) == typeof(ulong))
			{
				ReadFunction = (parent, bin) => (T)(object)bin.ReadUInt64();
				WriteAction = (value, bin) => bin.Write((ulong)(object)value);
				_TypeTag = VBinaryFormatter.Tags.TypeUInt64;
			} else
			if (typeof(T) == typeof(float))
			{
				ReadFunction = (parent, bin) => (T)(object)bin.ReadSingle();
				WriteAction = (value, bin) => bin.Write((float)(object)value);
				_TypeTag = VBinaryFormatter.Tags.TypeSingle;
			} else
			if (typeof(T) == typeof(double))
			{
				ReadFunction = (parent, bin) => (T)(object)bin.ReadDouble();
				WriteAction = (value, bin) => bin.Write((double)(object)value);
				_TypeTag = VBinaryFormatter.Tags.TypeDouble;
			} else
			if (typeof(T) == typeof(decimal))
			{
				ReadFunction = (parent, bin) => (T)(object)bin.ReadDecimal();
				WriteAction = (value, bin) => bin.Write((decimal)(object)value);
				_TypeTag = VBinaryFormatter.Tags.TypeDecimal;
			} else
			if (typeof(T) == typeof(Guid))
			{
				// A Guid goes out as exactly 16 bytes in ToByteArray order, so a read must take 16
				// bytes to keep the stream aligned.
				ReadFunction = (parent, bin) => (T)(object)new Guid(bin.ReadBytes(16));
				WriteAction = (value, bin) => bin.Write(((Guid)(object)value).ToByteArray());
				_TypeTag = VBinaryFormatter.Tags.TypeGuid;
			} else
			if (typeof(T) == typeof(Color))
			{
				// A Color is stored as its 32-bit ARGB value, so a named color comes back as a
				// plain ARGB color.
				ReadFunction = (parent, bin) => (T)(object)Color.FromArgb(bin.ReadInt32());
				WriteAction = (value, bin) => bin.Write(((Color)(object)value).ToArgb());
				_TypeTag = VBinaryFormatter.Tags.TypeColor;
			}
			else
			if (typeof(T) == typeof(Matrix))
			{
				ReadFunction = (parent, bin) =>
				{
					// A Matrix occupies 16 consecutive singles, which must be read in the order
					// ToFloatArray yields them in the writer below.
					var m = Enumerable.Range(0, 16).Select(r => bin.ReadSingle()).ToArray();
					return (T)(object) new Matrix(m);
				};

				WriteAction = (value, bin) =>
				{
					foreach (var f in ((Matrix)(object)value).ToFloatArray())
						bin.Write(f);
				};
				_TypeTag = VBinaryFormatter.Tags.TypeMatrix;
			}
			else
			if (typeof(T) == typeof(VBinString))
			{
				// String elements are full items read through the item reader with the supplied
				// parent, rather than raw values.
				ReadFunction = (parent, bin) => (T) (object)bin.ReadVBinItem<VBinString>(parent);
				WriteAction = (value, bin) => ((VBinString)(object)value).Write(bin);
				_TypeTag = VBinaryFormatter.Tags.String;
			}
			else
				throw new Exception($"invalid type for VBinArrayPrimitive ({typeof(T)})");
		}

		public VBinArrayPrimitive(VBinItem parent) : base(parent) { }

		public T[] Array
		{
			get { return array; }
			set
			{
				// Rejecting null keeps Length matching a real array, and every assignment
				// overwrites Length with the new array's size.
				if (value == null) throw new ArgumentNullException();
				array = value;
				Length = array.Length;
			}
		}
		
		public override string ToString()
		{
			return $"Array ({ID}) Type {typeof(T).Name} Length {Length}";
		}

		protected override VBinArrayPrimitive ReadData(VBinItem parent, BinReader bin)
		{
			// Length must already hold the declared count before this runs. A negative count can
			// only come from corrupt data.
			var len = Length;
			if (len < 0)
				throw new InvalidDataException($"invalid array length {len}");
			// The capacity is capped so a corrupt huge count cannot force a large allocation up
			// front. For example, a declared length of 1,000,000 starts with 4096 slots, and the
			// list grows only as elements are actually read.
			var list = new List<T>(Math.Min(len, 4096));
			for (int i = 0; i < len; i++)
				list.Add(ReadFunction(parent, bin));
			Array = list.ToArray();
			return this;
		}

		public override void Write(BinWriter bin)
		{
			// A null array is written in the Pre form: tag, ID, Length and element type tag, with
			// no element data after them.
			bin.Write(array != null ? Tags.ArrayPrimitive : Tags.ArrayPrimitivePre);
			bin.Write(ID.Value);
			bin.Write(Length);
			bin.Write(_TypeTag);
			if (array != null) foreach (var v in array)
				WriteAction(v, bin);
		}
	}
}
