/*
 * Writes a graph of objects to a tagged binary stream and reads it back. Serialize makes a Writer,
 * which writes the header and then the root through Write(object). That call recurses into arrays,
 * into IVSerializable objects (which call back through ISerializer) and into [Serializable]
 * objects. Each reference-type object gets a uint id the first time it is met, and later meetings
 * write only that id. Deserialize copies the input to memory, may hand an older-format stream to
 * UpgradeHandler, and then a Reader rebuilds the graph under the same ids and runs the callbacks
 * in three phases. Type and assembly names are written once per stream and then referred to by
 * ushort ids, so the Writer and the Reader must number them in the same first-seen order.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.IO;
using System.Reflection;
using System.Runtime.CompilerServices;
using System.Runtime.InteropServices;
using System.Runtime.Serialization;

namespace Zalrafen.Kernel.IO
{
	/// <summary>The object a formatter is about to write.</summary>
	public class SerializationEventArgs : EventArgs
	{
		public object Object { get; }
		public SerializationEventArgs(object obj) { Object = obj; }
	}

	public delegate void SerializationEventHandler(object sender, SerializationEventArgs e);

	/// <summary>
	/// Gets the text of the downgrade warning that Serialize builds.
	/// </summary>
	public delegate void VBinaryFormatterWarningHandler(string message);

	/// <summary>
	/// Writes an object graph of <see cref="IVSerializable"/> objects to a versioned binary stream
	/// and reads it back. Each object is written once; later writes of the same object write a
	/// reference to it, so shared and cyclic references survive. After the graph is read the
	/// objects' IDeserializationCallbacks run (innermost first), then the ranked callbacks the
	/// objects registered, then the IFinalDeserializationCallbacks.
	/// <para>
	/// Stream: header ("VBIN", format version, editions, writer assembly version, licence bytes),
	/// Body, the root item, EndBody, "VEND". Every item starts with a tag (<see cref="Tags"/>).
	/// </para>
	/// </summary>
	/// <summary>The level of a message of the <see cref="VBinaryFormatter"/>.</summary>
	public enum VBINMessageLevel
	{
		Debug,
		Info,
		Warning,
		Error,
	}

	public sealed class VBinaryFormatter
	{
		/// <summary>The tags that start each item of a stream.</summary>
		public enum Tags : byte
		{
			/// <summary>
			/// Every later tag takes its byte from its place in declaration order, so inserting,
			/// removing or reordering a member changes the bytes written and read. ReadObject's
			/// range test from TypeBool to TypeMatrix also depends on this order.
			/// </summary>
			None = 0,
			Body, EndBody, Table, EndTable,
			AssemblyRef, AssemblyRefV2, AssemblyFlat,
			TypeRef, TypeRefV2, TypeFlat,
			StringRef, StringRefV2, StringNext, String,
			ObjectNull, ObjectWT, ObjectWTPre, ObjectWPre, ObjectWTI, ObjectWTIPre, ObjectFlatPre, ObjectWTP, ObjectWTC,
			ObjectStdWP, ObjectStdWPre, ObjectStdWTPre, ObjectStdP, ObjectStdC, ObjectStdL,
			Array, ArrayPre, ArrayR, ArrayPrimitive, ArrayPrimitivePre, ArrayPWTPre, ArrayPWTPre_noData,
			TypeBool, TypeByte, TypeSByte, TypeChar, TypeInt16, TypeInt32, TypeInt64,
			TypeUInt16, TypeUInt32, TypeUInt64, TypeSingle, TypeDouble, TypeDecimal, TypeGuid, TypeColor, TypeMatrix,
			TypeEnum, TypeDateTime, TypeTimeSpan, TypeNull, TypeType,
			VBool, VSByte, VByte, VChar, VShort, VInt, VLong, VUShort, VUInt, VULong, VFloat, VDouble, VDecimal, VGuid, VColor, VMatrix16, VString,
			Struct, Struct_Fields__Begin, Struct_Fields__End,
			UID, UID_UID__Begin, UID_UID__End,
			UriNull, UriFlat, UriWPre, UriRPre,
			/// <summary>
			/// RawData is the last tag numbered by position. The alias after it reuses UriFlat's
			/// byte and adds no new tag.
			/// </summary>
			Color, Matrix, Version, RawData,
			/// <summary>A flat (not shared) uri.</summary>
			StringFlat = UriFlat,
		}

		/// <summary>
		/// Both marks are written and compared as Int32 through BinaryWriter and BinaryReader, so
		/// their byte order in the stream is little-endian.
		/// </summary>
		public const int MAGIC = 0x4E494256; // 'VBIN'
		public const int END = 0x444E4556; // 'VEND'
		/// <summary>
		/// This is the only format ReadDocument accepts. A stream whose header has a lower format
		/// value reaches UpgradeHandler first, and any other value is rejected.
		/// </summary>
		private const ushort VERSION_5 = 0x0005;

		/// <summary>
		/// Used only in warning and exception texts, where null shows as "VBIN".
		/// </summary>
		private readonly string name;

		public VBinaryFormatter() : this(null) { }

		/// <summary><paramref name="name"/> names what is stored (for messages).</summary>
		public VBinaryFormatter(string name)
		{
			this.name = name;
			// This context reaches every IVSerializable.Serialize and Deserialize call,
			// GetObjectData, and the deserialization constructors.
			Context = new StreamingContext(StreamingContextStates.All);
			// The static is copied when the formatter is built, so setting
			// VersionCompatibilityCheck later leaves existing formatters unchanged.
			TargetVersion = VersionCompatibilityCheck;
		}

		/// <summary>The release new formatters write for (their <see cref="TargetVersion"/>); null for the current one.</summary>
		public static Version VersionCompatibilityCheck { get; set; }

		/// <summary>Takes the write warnings in place of <see cref="MessageHandler"/> while set (the Designer logs them).</summary>
		public static event VBinaryFormatterWarningHandler WarningHandler;

		public StreamingContext Context { get; set; }

		/// <summary>The release a stream is written for; data newer than it is reported in <see cref="Downgrades"/>.</summary>
		public Version TargetVersion { get; set; }

		/// <summary>Raised for each object before it is written; a handler may stop the write by throwing.</summary>
		public event SerializationEventHandler SerializingObject;

		/// <summary>The version of the assembly that wrote the stream read last.</summary>
		public Version LastDeserializedAssemblyVersion { get; private set; }

		/// <summary>The features written in versions that <see cref="TargetVersion"/> can't read.</summary>
		public List<string> Downgrades { get; } = new List<string>();

		/// <summary>
		/// Receives the formatter's messages (level, module, message, popup in the Designer); the
		/// kernel's log sets it.
		/// </summary>
		public static Action<VBINMessageLevel, string, string, bool> MessageHandler { get; set; }

		/// <summary>What the header of a stream in an older format says: its format and what it stores.</summary>
		public sealed class StreamInfo
		{
			/// <summary>
			/// Built only by Deserialize, from the formatter's name and the format number read from
			/// the header.
			/// </summary>
			public StreamInfo(string name, ushort format) { Name = name; Format = format; }

			/// <summary>What the stream stores (the formatter's name; for messages).</summary>
			public string Name { get; private set; }

			/// <summary>The VBIN format version in the stream's header.</summary>
			public ushort Format { get; private set; }
		}

		/// <summary>
		/// Turns a stream in an older VBIN format into one this formatter reads; null leaves the
		/// stream as it is. The kernel's machine manager sets it.
		/// </summary>
		public static Func<StreamInfo, Stream, Stream> UpgradeHandler { get; set; }

		/// <summary>
		/// Same as the overload below, with the table of written objects thrown away.
		/// </summary>
		public void Serialize(Stream stream, object graph)
		{
			IDictionary serialized;
			Serialize(stream, graph, out serialized);
		}

		/// <summary>Writes the graph; <paramref name="serialized"/> holds each object written (by reference).</summary>
		public void Serialize(Stream stream, object graph, out IDictionary serialized)
		{
			if (stream == null) throw new ArgumentNullException("stream");
			// A new Writer for each call gives every stream its own object, type and assembly
			// numbering, starting at 1.
			var w = new Writer(this, stream);
			w.WriteDocument(graph);
			// Keys are the reference-type objects, compared by reference, and values are their
			// ids. Boxed value types are never entered.
			serialized = w.Objects;
			// This class adds to Downgrades and never empties it, so the warning names every
			// feature collected by this formatter's writes so far.
			if (Downgrades.Count > 0)
			{
				// Example: name "scene", TargetVersion 6.2 and Downgrades ["A", "B"] give "scene:
				// written for 6.2, without A, B".
				string warning = string.Format("{0}: written for {1}, without {2}", name ?? "VBIN", TargetVersion, string.Join(", ", Downgrades));
				// A subscribed WarningHandler takes the warning instead of MessageHandler. With
				// neither set, the warning goes nowhere.
				if (WarningHandler != null)
					WarningHandler(warning);
				else
					MessageHandler?.Invoke(VBINMessageLevel.Warning, "VBIN", warning, false);
			}
		}

		/// <summary>Reads the object graph; <paramref name="deserialized"/> holds each object read, by its id in the stream.</summary>
		public object Deserialize(Stream stream, out IDictionary deserialized)
		{
			// Stays null when reading throws.
			deserialized = null;
			if (stream == null) throw new ArgumentNullException("stream");
			// The whole input is copied into a MemoryStream, so the header can be peeked and
			// rewound and PeekTag can seek. The input is left at its end and is not closed.
			var ms = new MemoryStream();
			stream.CopyTo(ms);
			ms.Position = 0;
			// Six bytes are the Int32 magic plus the UInt16 format number, the least needed to
			// decide on an upgrade.
			if (UpgradeHandler != null && ms.Length >= 6)
			{
				// This reader is not disposed, because disposing a BinaryReader would close ms.
				var header = new BinaryReader(ms);
				int magic = header.ReadInt32();
				ushort format = header.ReadUInt16();
				ms.Position = 0;
				// Example: a header with the magic and format 4 goes to UpgradeHandler, and format
				// 5 skips it. A stream with other leading bytes goes straight to the Reader, which
				// throws "not a VBIN stream".
				if (magic == MAGIC && format < VERSION_5)
				{
					// A null result means the handler left the stream as it was, so the original
					// bytes are read from the start.
					var upgraded = UpgradeHandler(new StreamInfo(name, format), ms);
					if (upgraded != null)
					{
						// The result is copied into a fresh MemoryStream so the Reader always
						// works on a seekable stream at position 0, whatever kind of stream the
						// handler returned.
						ms = new MemoryStream();
						upgraded.CopyTo(ms);
						ms.Position = 0;
					}
					else ms.Position = 0;
				}
			}
			var r = new Reader(this, ms);
			try
			{
				var result = r.ReadDocument();
				deserialized = r.Objects;
				return result;
			}
			catch (EndOfStreamException ex)
			{
				// Running out of bytes inside BinaryReader becomes a SerializationException, and
				// ms.Position is the offset where reading stopped. SerializationExceptions thrown
				// while parsing pass through unchanged.
				throw new SerializationException(string.Format("{0}: the stream ends unexpectedly at byte {1}", name ?? "VBIN", ms.Position), ex);
			}
			finally
			{
				// Runs on failure too. The value is null when reading failed before the header's
				// version fields were read.
				LastDeserializedAssemblyVersion = r.DeserializedAssemblyVersion();
			}
		}

		/// <summary>Reads the object graph; throws <see cref="SerializationException"/> when the stream is not a complete VBIN stream.</summary>
		public object Deserialize(Stream stream)
		{
			IDictionary deserialized;
			return Deserialize(stream, out deserialized);
		}

		#region Types

		/// <summary>
		/// Looked up by exact runtime type. Enums are handled before this lookup, so they never
		/// reach it.
		/// </summary>
		private static readonly Dictionary<Type, Tags> primitiveTags = new Dictionary<Type, Tags>
		{
			{ typeof(bool), Tags.TypeBool }, { typeof(byte), Tags.TypeByte }, { typeof(sbyte), Tags.TypeSByte },
			{ typeof(char), Tags.TypeChar }, { typeof(short), Tags.TypeInt16 }, { typeof(int), Tags.TypeInt32 },
			{ typeof(long), Tags.TypeInt64 }, { typeof(ushort), Tags.TypeUInt16 }, { typeof(uint), Tags.TypeUInt32 },
			{ typeof(ulong), Tags.TypeUInt64 }, { typeof(float), Tags.TypeSingle }, { typeof(double), Tags.TypeDouble },
			{ typeof(decimal), Tags.TypeDecimal }, { typeof(Guid), Tags.TypeGuid }, { typeof(System.Drawing.Color), Tags.TypeColor },
			{ typeof(DateTime), Tags.TypeDateTime }, { typeof(TimeSpan), Tags.TypeTimeSpan },
		};

		/// <summary>
		/// Tries the type name qualified with the simple assembly name written by the Writer, then
		/// the bare name, then each assembly already loaded in the AppDomain. It throws only when
		/// all of these fail.
		/// </summary>
		private static Type ResolveType(string assemblyName, string typeName)
		{
			Type t = Type.GetType(typeName + ", " + assemblyName, false);
			if (t != null) return t;
			t = Type.GetType(typeName, false);
			if (t != null) return t;
			foreach (var a in AppDomain.CurrentDomain.GetAssemblies())
			{
				t = a.GetType(typeName, false);
				if (t != null) return t;
			}
			throw new SerializationException(string.Format("type {0} of {1} not found", typeName, assemblyName));
		}

		/// <summary>A new instance for reading: the parameterless constructor if there is one, an empty object otherwise.</summary>
		private static object CreateInstance(Type type)
		{
			// A value type gets its default value from Activator.
			if (type.IsValueType) return Activator.CreateInstance(type);
			// Non-public parameterless constructors count, so types can keep them private.
			var ctor = type.GetConstructor(BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic, null, Type.EmptyTypes, null);
			if (ctor != null && !type.IsAbstract) return ctor.Invoke(null);
			// Without a usable constructor, no constructor or field initializer runs. The object's
			// IVSerializable.Deserialize must then set every field it needs.
			return FormatterServices.GetUninitializedObject(type);
		}

		/// <summary>
		/// Objects that override Equals or GetHashCode still get one table entry per instance. This
		/// keeps shared references and cycles apart from objects that are merely equal.
		/// </summary>
		private sealed class RefComparer : IEqualityComparer<object>
		{
			public static readonly RefComparer Instance = new RefComparer();
			bool IEqualityComparer<object>.Equals(object x, object y) { return ReferenceEquals(x, y); }
			int IEqualityComparer<object>.GetHashCode(object obj) { return RuntimeHelpers.GetHashCode(obj); }
		}

		#endregion

		#region Writer

		private sealed class Writer : ISerializer
		{
			private readonly VBinaryFormatter owner;
			private readonly BinaryWriter bw;
			/// <summary>
			/// Ids start at 1 in the order objects are first written. The Reader's objects table
			/// keys the same numbers.
			/// </summary>
			private readonly Dictionary<object, uint> objects = new Dictionary<object, uint>(RefComparer.Instance);
			private readonly Dictionary<Type, ushort> types = new Dictionary<Type, ushort>();
			private readonly Dictionary<Assembly, ushort> assemblies = new Dictionary<Assembly, ushort>();

			public Writer(VBinaryFormatter owner, Stream stream)
			{
				this.owner = owner;
				// The BinaryWriter leaves the caller's stream open, and strings are written
				// length-prefixed in UTF-8.
				bw = new BinaryWriter(stream, System.Text.Encoding.UTF8, true);
			}

			public StreamingContext Context { get { return owner.Context; } }
			public event EventHandler Finished;
			public IDictionary Objects { get { return objects; } }

			/// <summary>
			/// Layout: magic, format, two Int32 editions, four Int32 version parts, three header
			/// bytes, then Body, the root item, EndBody and END. ReadDocument reads the same fields
			/// in this order.
			/// </summary>
			public void WriteDocument(object graph)
			{
				bw.Write(MAGIC);
				bw.Write(VERSION_5);
				bw.Write(0); // writer edition
				bw.Write(0); // feature edition
				// Unset Build or Revision parts are -1 in System.Version, so they are clamped to 0
				// before they are written.
				var v = typeof(VBinaryFormatter).Assembly.GetName().Version ?? new Version(0, 0, 0, 0);
				bw.Write(v.Major); bw.Write(v.Minor); bw.Write(Math.Max(v.Build, 0)); bw.Write(Math.Max(v.Revision, 0));
				bw.Write((byte)0); bw.Write((byte)0); bw.Write((byte)0); // licence edition, application, mode
				Tag(Tags.Body);
				Write(graph);
				Tag(Tags.EndBody);
				bw.Write(END);
				bw.Flush();
				// Raised only after the last byte is flushed.
				Finished?.Invoke(this, EventArgs.Empty);
			}

			private void Tag(Tags tag) { bw.Write((byte)tag); }

			public void WriteVersion(byte version)
			{
				Tag(Tags.Version);
				bw.Write(version);
			}

			public short WriteVersion(byte version, Zalrafen6 since, string feature, bool critical = true)
			{
				// Example: V6_03 is 603, and 603 / 100 = 6 with 603 % 100 = 3, so since becomes
				// Version 6.3. R5_25 likewise becomes 5.25.
				return WriteVersion(version, new Version((int)since / 100, (int)since % 100), feature, critical);
			}

			public short WriteVersion(byte version, Zalrafen2008 since, string feature, bool critical = true)
			{
				return WriteVersion(version, new Version((int)since / 100, (int)since % 100), feature, critical);
			}

			private short WriteVersion(byte version, Version since, string feature, bool critical)
			{
				// A feature is recorded only when a target is set, the target is older than since,
				// and the feature is critical. Example: a target of 6.2 and since 6.3 adds the
				// feature. The version byte is written either way.
				if (owner.TargetVersion != null && owner.TargetVersion < since && critical)
					owner.Downgrades.Add(feature);
				WriteVersion(version);
				return version;
			}

			public void WritePadding(byte version, int size)
			{
				Tag(Tags.RawData);
				// Example: size 0 writes length 1 and one byte holding the version, and size 8
				// writes the version then seven zero bytes. SkipPadding must be given the same
				// size.
				size = Math.Max(size, 1);
				bw.Write(size);
				var buf = new byte[size];
				buf[0] = version;
				bw.Write(buf);
			}

			public void WriteNull() { Tag(Tags.ObjectNull); }

			/// <summary>
			/// A type's first occurrence writes TypeRef with a new id, its assembly and its
			/// FullName. Later occurrences write TypeRefV2 and the id only. Stream order guarantees
			/// the Reader sees the full form first.
			/// </summary>
			public void WriteType(Type type)
			{
				if (type == null) { Tag(Tags.TypeNull); return; }
				ushort id;
				if (types.TryGetValue(type, out id))
				{
					Tag(Tags.TypeRefV2);
					bw.Write(id);
					return;
				}
				id = (ushort)(types.Count + 1);
				types[type] = id;
				Tag(Tags.TypeRef);
				bw.Write(id);
				// Only the assembly's simple name is stored, so ResolveType matches by name and
				// not by version.
				WriteAssembly(type.Assembly);
				bw.Write(type.FullName);
			}

			private void WriteAssembly(Assembly a)
			{
				ushort id;
				if (assemblies.TryGetValue(a, out id))
				{
					Tag(Tags.AssemblyRefV2);
					bw.Write(id);
					return;
				}
				id = (ushort)(assemblies.Count + 1);
				assemblies[a] = id;
				Tag(Tags.AssemblyRef);
				bw.Write(id);
				bw.Write(a.GetName().Name);
			}

			public void WriteStruct<T>(T value) where T : struct
			{
				// Struct, its type, its fields (raw), then the end marks.
				Tag(Tags.Struct);
				WriteType(typeof(T));
				// The struct is copied as its marshalled bytes, and Marshal.SizeOf sets their
				// count. ReadStruct compares that count with the reader's own SizeOf.
				int size = Marshal.SizeOf(typeof(T));
				var buf = new byte[size];
				var h = GCHandle.Alloc(buf, GCHandleType.Pinned);
				try { Marshal.StructureToPtr(value, h.AddrOfPinnedObject(), false); }
				finally { h.Free(); }
				// The bytes are length-prefixed, followed by the two field marks ReadStruct
				// expects.
				Tag(Tags.RawData);
				bw.Write(size);
				bw.Write(buf);
				Tag(Tags.Struct_Fields__Begin);
				Tag(Tags.Struct_Fields__End);
			}

			public void Write(bool value) { Tag(Tags.TypeBool); bw.Write(value); }
			public void Write(byte value) { Tag(Tags.TypeByte); bw.Write(value); }
			public void Write(sbyte value) { Tag(Tags.TypeSByte); bw.Write(value); }
			public void Write(char value) { Tag(Tags.TypeChar); bw.Write(value); }
			public void Write(short value) { Tag(Tags.TypeInt16); bw.Write(value); }
			public void Write(ushort value) { Tag(Tags.TypeUInt16); bw.Write(value); }
			public void Write(int value) { Tag(Tags.TypeInt32); bw.Write(value); }
			public void Write(uint value) { Tag(Tags.TypeUInt32); bw.Write(value); }
			public void Write(long value) { Tag(Tags.TypeInt64); bw.Write(value); }
			public void Write(ulong value) { Tag(Tags.TypeUInt64); bw.Write(value); }
			public void Write(float value) { Tag(Tags.TypeSingle); bw.Write(value); }
			public void Write(double value) { Tag(Tags.TypeDouble); bw.Write(value); }
			public void Write(decimal value) { Tag(Tags.TypeDecimal); bw.Write(value); }
			/// <summary>
			/// A Guid takes 16 bytes, DateTime goes through ToBinary so its Kind survives, and
			/// TimeSpan is stored as ticks.
			/// </summary>
			public void Write(Guid value) { Tag(Tags.TypeGuid); bw.Write(value.ToByteArray()); }
			public void Write(DateTime value) { Tag(Tags.TypeDateTime); bw.Write(value.ToBinary()); }
			public void Write(TimeSpan value) { Tag(Tags.TypeTimeSpan); bw.Write(value.Ticks); }
			/// <summary>
			/// Only the ARGB value is kept. On reading, Color.FromArgb gives the same channels but
			/// no known-color name.
			/// </summary>
			public void Write(System.Drawing.Color value) { Tag(Tags.TypeColor); bw.Write(value.ToArgb()); }

			public void Write(string value)
			{
				// Null is written as StringNext alone. ReadString and ReadObject both turn that
				// tag back into null.
				if (value == null) { Tag(Tags.StringNext); return; }
				Tag(Tags.String);
				bw.Write(value);
			}

			private void WriteUri(Uri uri)
			{
				Tag(Tags.UriFlat);
				// An "A" or "R" prefix records whether the uri is absolute. Example: relative
				// "a/b.png" becomes "Ra/b.png". Uris are not entered in the object table, so a uri
				// written twice is written in full twice.
				bw.Write((uri.IsAbsoluteUri ? "A" : "R") + uri.GetComponents(UriComponents.SerializationInfoString, UriFormat.UriEscaped));
			}

			/// <summary>
			/// The order of the checks decides the tag. Null, enums, primitives, strings, plain
			/// Uris and Types come first and are never shared. Then come references already
			/// written, arrays, IVSerializable objects and [Serializable] objects.
			/// </summary>
			public void Write(object value)
			{
				if (value == null) { WriteNull(); return; }
				Type t = value.GetType();

				if (t.IsEnum)
				{
					// An enum is stored as its type plus its value widened to Int64, so ReadObject
					// can rebuild it with Enum.ToObject.
					Tag(Tags.TypeEnum);
					WriteType(t);
					bw.Write(Convert.ToInt64(value));
					return;
				}
				Tags pt;
				if (primitiveTags.TryGetValue(t, out pt))
				{
					WriteBoxed(pt, value);
					return;
				}
				var s = value as string;
				if (s != null) { Write(s); return; }
				var u = value as Uri;
				// A Uri subclass that implements IVSerializable skips this branch and is written
				// as an object with its own Serialize.
				if (u != null && !(value is IVSerializable)) { WriteUri(u); return; }
				var ty = value as Type;
				if (ty != null) { Tag(Tags.TypeType); WriteType(ty); return; }

				uint id;
				if (!t.IsValueType && objects.TryGetValue(value, out id))
				{
					// A repeat writes ArrayR for arrays and ObjectWPre for other objects, each
					// followed by the id. ReadObject treats both alike.
					Tag(t.IsArray ? Tags.ArrayR : Tags.ObjectWPre);
					bw.Write(id);
					return;
				}
				// Raised once per reference-type object, on its first write, and for each
				// value-type object that reaches this point.
				owner.SerializingObject?.Invoke(owner, new SerializationEventArgs(value));
				// Value types take an id but are not stored, so the next new object gets the same
				// number. The Reader skips storing value types too, so the numbering on both sides
				// stays in step.
				id = (uint)(objects.Count + 1);
				// The object is registered before its contents are written. A child that refers
				// back to it writes a reference, which ends cycles.
				if (!t.IsValueType) objects[value] = id;

				var arr = value as Array;
				if (arr != null)
				{
					if (arr.Rank != 1) throw new SerializationException("only one-dimensional arrays can be written");
					Tag(Tags.Array);
					bw.Write(id);
					bw.Write(arr.Length);
					WriteType(t.GetElementType());
					// Each element goes through Write(object) with its own tag, so an object[] can
					// hold mixed kinds and shared elements.
					foreach (object o in arr) Write(o);
					return;
				}

				var vs = value as IVSerializable;
				if (vs != null)
				{
					// The tag is followed by the id and type, then whatever Serialize writes, then
					// two end tags. The Reader checks those tags to confirm that Deserialize
					// consumed exactly what Serialize wrote.
					Tag(Tags.ObjectWT);
					bw.Write(id);
					WriteType(t);
					vs.Serialize(this, Context);
					Tag(Tags.ObjectWTP);
					Tag(Tags.ObjectWTC);
					return;
				}

				if (t.IsSerializable)
				{
					// Other serializable objects (lists, dictionaries, ...): their serialization
					// info, as name/value pairs.
					Tag(Tags.ObjectStdWPre);
					bw.Write(id);
					WriteType(t);
					var info = new SerializationInfo(t, new FormatterConverter());
					var iser = value as ISerializable;
					if (iser != null)
						iser.GetObjectData(info, Context);
					else
					{
						// Without ISerializable, each serializable field is keyed as
						// DeclaringType.FullName + "+" + field name. Example: field count of class
						// Foo.Bar gives "Foo.Bar+count", so same-named fields of base and derived
						// classes stay apart. ReadStdObject builds the same keys.
						var members = FormatterServices.GetSerializableMembers(t, Context);
						var data = FormatterServices.GetObjectData(value, members);
						for (int i = 0; i < members.Length; i++)
							info.AddValue(members[i].DeclaringType.FullName + "+" + members[i].Name, data[i]);
					}
					foreach (SerializationEntry e in info)
					{
						// Each entry is ObjectStdP, its name as a string, and its value through
						// Write(object), so nested objects are shared as well.
						Tag(Tags.ObjectStdP);
						Write(e.Name);
						Write(e.Value);
					}
					Tag(Tags.ObjectStdC);
					Tag(Tags.ObjectStdL);
					return;
				}
				throw new SerializationException(string.Format("type {0} is not serializable", t.FullName));
			}

			/// <summary>
			/// Unboxes and calls the typed overload, so boxed and direct writes give identical
			/// bytes. Only keys of primitiveTags reach this switch.
			/// </summary>
			private void WriteBoxed(Tags tag, object value)
			{
				switch (tag)
				{
					case Tags.TypeBool: Write((bool)value); break;
					case Tags.TypeByte: Write((byte)value); break;
					case Tags.TypeSByte: Write((sbyte)value); break;
					case Tags.TypeChar: Write((char)value); break;
					case Tags.TypeInt16: Write((short)value); break;
					case Tags.TypeInt32: Write((int)value); break;
					case Tags.TypeInt64: Write((long)value); break;
					case Tags.TypeUInt16: Write((ushort)value); break;
					case Tags.TypeUInt32: Write((uint)value); break;
					case Tags.TypeUInt64: Write((ulong)value); break;
					case Tags.TypeSingle: Write((float)value); break;
					case Tags.TypeDouble: Write((double)value); break;
					case Tags.TypeDecimal: Write((decimal)value); break;
					case Tags.TypeGuid: Write((Guid)value); break;
					case Tags.TypeColor: Write((System.Drawing.Color)value); break;
					case Tags.TypeDateTime: Write((DateTime)value); break;
					case Tags.TypeTimeSpan: Write((TimeSpan)value); break;
				}
			}
		}

		#endregion

		#region Reader

		private sealed class Reader : IDeserializer
		{
			private readonly VBinaryFormatter owner;
			private readonly BinaryReader br;
			/// <summary>
			/// Filled as items are read, under the ids the Writer assigned.
			/// </summary>
			private readonly Dictionary<uint, object> objects = new Dictionary<uint, object>();
			private readonly Dictionary<ushort, Type> types = new Dictionary<ushort, Type>();
			private readonly Dictionary<ushort, string> assemblies = new Dictionary<ushort, string>();
			/// <summary>
			/// An object is added when its reading ends, so contained objects come before their
			/// containers. Callbacks run in this order.
			/// </summary>
			private readonly List<object> completed = new List<object>();
			private readonly Dictionary<object, Dictionary<string, object>> lateData = new Dictionary<object, Dictionary<string, object>>(RefComparer.Instance);
			/// <summary>
			/// Each entry holds the rank, the registration sequence, the delegate and its state.
			/// </summary>
			private readonly List<Tuple<int, int, DeserializationCallback, object>> callbacks = new List<Tuple<int, int, DeserializationCallback, object>>();
			private Version writerVersion;
			private int callbackSeq;
			/// <summary>
			/// A new value for each Reader, that is, for each Deserialize call.
			/// </summary>
			private readonly Guid runId = Guid.NewGuid();

			public Reader(VBinaryFormatter owner, Stream stream)
			{
				this.owner = owner;
				br = new BinaryReader(stream, System.Text.Encoding.UTF8, true);
			}

			public StreamingContext Context { get { return owner.Context; } }
			public Guid RunId { get { return runId; } }
			public IDictionary Objects { get { return objects; } }
			public VBinaryFormatter Formatter { get { return owner; } }
			public event EventHandler Finished;

			public object ReadDocument()
			{
				if (br.ReadInt32() != MAGIC) throw new SerializationException("not a VBIN stream");
				ushort format = br.ReadUInt16();
				if (format != VERSION_5) throw new SerializationException(string.Format("VBIN format {0} is not supported", format));
				// The editions and the three header bytes are skipped. Only the writer version is
				// kept.
				br.ReadInt32();
				br.ReadInt32();
				writerVersion = new Version(br.ReadInt32(), br.ReadInt32(), br.ReadInt32(), br.ReadInt32());
				br.ReadBytes(3);
				Expect(Tags.Body);
				object root = ReadObject();
				Expect(Tags.EndBody);
				if (br.ReadInt32() != END) throw new SerializationException("VBIN stream has no end mark");

				// The reader itself is passed as the sender.
				foreach (object o in completed)
					(o as IDeserializationCallback)?.OnDeserialization(this);

				// Callbacks may add callbacks; those run in the same rank order.
				while (callbacks.Count > 0)
				{
					// The list is re-sorted before each call, by rank and then by registration
					// order. Example: waiting Normal and Layer callbacks run Layer first. If that
					// Layer callback adds a PropertySet one, the new one runs next, even though
					// its rank is lower than the one just run.
					callbacks.Sort((a, b) => a.Item1 != b.Item1 ? a.Item1.CompareTo(b.Item1) : a.Item2.CompareTo(b.Item2));
					var first = callbacks[0];
					callbacks.RemoveAt(0);
					first.Item3(first.Item4);
				}

				// These run only after every ranked callback, including any added along the way,
				// has finished.
				foreach (object o in completed)
					(o as IFinalDeserializationCallback)?.OnDeserialization(this, Context);

				Finished?.Invoke(this, EventArgs.Empty);
				return root;
			}

			private Tags ReadTag() { return (Tags)br.ReadByte(); }

			private Tags PeekTag()
			{
				// Needs a seekable stream, which holds because Deserialize always passes a
				// MemoryStream.
				long pos = br.BaseStream.Position;
				Tags t = ReadTag();
				br.BaseStream.Position = pos;
				return t;
			}

			private void Expect(Tags tag)
			{
				Tags t = ReadTag();
				// Position - 1 is the offset of the tag just read.
				if (t != tag) throw new SerializationException(string.Format("{0} expected at byte {1}, found {2}", tag, br.BaseStream.Position - 1, t));
			}

			public byte ReadVersion(byte maxVersion)
			{
				Expect(Tags.Version);
				byte v = br.ReadByte();
				if (v > maxVersion)
					throw new SerializationException(string.Format("data version {0} is newer than {1}, the newest this program reads", v, maxVersion));
				return v;
			}

			public byte PeekVersion()
			{
				long pos = br.BaseStream.Position;
				Expect(Tags.Version);
				byte v = br.ReadByte();
				// The position is restored, so the following ReadVersion reads the same tag and
				// byte.
				br.BaseStream.Position = pos;
				return v;
			}

			public byte SkipPadding(int size)
			{
				Expect(Tags.RawData);
				int len = br.ReadInt32();
				// The length must equal the writer's size after its clamp to 1. The first byte is
				// the version WritePadding stored.
				if (len != Math.Max(size, 1)) throw new SerializationException(string.Format("padding of {0} bytes expected, found {1}", size, len));
				var buf = br.ReadBytes(len);
				if (buf.Length < len) throw new EndOfStreamException();
				return buf[0];
			}

			public Type ReadType()
			{
				Tags t = ReadTag();
				return ReadType(t);
			}

			private Type ReadType(Tags t)
			{
				switch (t)
				{
					case Tags.TypeNull:
						return null;
					case Tags.TypeRefV2:
						{
							ushort id = br.ReadUInt16();
							Type ty;
							if (!types.TryGetValue(id, out ty)) throw new SerializationException("unknown type reference " + id);
							return ty;
						}
					case Tags.TypeRef:
						{
							ushort id = br.ReadUInt16();
							string asm = ReadAssembly();
							string name = br.ReadString();
							Type ty = ResolveType(asm, name);
							// The id is registered here, so later TypeRefV2 tags with the same id
							// resolve without the name.
							types[id] = ty;
							return ty;
						}
				}
				throw new SerializationException(string.Format("type expected at byte {0}, found {1}", br.BaseStream.Position - 1, t));
			}

			private string ReadAssembly()
			{
				Tags t = ReadTag();
				ushort id = br.ReadUInt16();
				// The full form stores the name under its id, and AssemblyRefV2 looks it up.
				if (t == Tags.AssemblyRef)
				{
					string n = br.ReadString();
					assemblies[id] = n;
					return n;
				}
				string name;
				if (t == Tags.AssemblyRefV2 && assemblies.TryGetValue(id, out name)) return name;
				throw new SerializationException("unknown assembly reference " + id);
			}

			public T ReadStruct<T>() where T : struct
			{
				Expect(Tags.Struct);
				Type t = ReadType();
				// The exact type and its marshalled size on this machine must both match what was
				// written.
				if (t != typeof(T)) throw new SerializationException(string.Format("struct {0} expected, found {1}", typeof(T), t));
				Expect(Tags.RawData);
				int size = br.ReadInt32();
				if (size != Marshal.SizeOf(typeof(T))) throw new SerializationException(string.Format("struct {0} has {1} bytes, not {2}", t, Marshal.SizeOf(typeof(T)), size));
				var buf = br.ReadBytes(size);
				if (buf.Length < size) throw new EndOfStreamException();
				Expect(Tags.Struct_Fields__Begin);
				Expect(Tags.Struct_Fields__End);
				var h = GCHandle.Alloc(buf, GCHandleType.Pinned);
				try { return (T)Marshal.PtrToStructure(h.AddrOfPinnedObject(), typeof(T)); }
				finally { h.Free(); }
			}

			private object ReadPrimitive(Tags expected)
			{
				Tags t = ReadTag();
				// The tag must match exactly, so a value written as Int32 can't be read with
				// ReadInt64.
				if (t != expected)
					throw new SerializationException(string.Format("{0} expected at byte {1}, found {2}", expected, br.BaseStream.Position - 1, t));
				return ReadValue(t);
			}

			private object ReadValue(Tags t)
			{
				switch (t)
				{
					case Tags.TypeBool: return br.ReadBoolean();
					case Tags.TypeByte: return br.ReadByte();
					case Tags.TypeSByte: return br.ReadSByte();
					case Tags.TypeChar: return br.ReadChar();
					case Tags.TypeInt16: return br.ReadInt16();
					case Tags.TypeInt32: return br.ReadInt32();
					case Tags.TypeInt64: return br.ReadInt64();
					case Tags.TypeUInt16: return br.ReadUInt16();
					case Tags.TypeUInt32: return br.ReadUInt32();
					case Tags.TypeUInt64: return br.ReadUInt64();
					case Tags.TypeSingle: return br.ReadSingle();
					case Tags.TypeDouble: return br.ReadDouble();
					case Tags.TypeDecimal: return br.ReadDecimal();
					case Tags.TypeGuid:
						{
							var b = br.ReadBytes(16);
							if (b.Length < 16) throw new EndOfStreamException();
							return new Guid(b);
						}
					case Tags.TypeColor: return System.Drawing.Color.FromArgb(br.ReadInt32());
					case Tags.TypeDateTime: return DateTime.FromBinary(br.ReadInt64());
					case Tags.TypeTimeSpan: return new TimeSpan(br.ReadInt64());
				}
				throw new SerializationException("not a value: " + t);
			}

			public bool ReadBoolean() { return (bool)ReadPrimitive(Tags.TypeBool); }
			public byte ReadByte() { return (byte)ReadPrimitive(Tags.TypeByte); }
			public sbyte ReadSByte() { return (sbyte)ReadPrimitive(Tags.TypeSByte); }
			public char ReadChar() { return (char)ReadPrimitive(Tags.TypeChar); }
			public short ReadInt16() { return (short)ReadPrimitive(Tags.TypeInt16); }
			public ushort ReadUInt16() { return (ushort)ReadPrimitive(Tags.TypeUInt16); }
			public int ReadInt32()
			{
				// A float read as Int32 gives its raw bits: VSingle tells its LFO marker from a value so.
				if (PeekTag() != Tags.TypeSingle) return (int)ReadPrimitive(Tags.TypeInt32);
				ReadTag();
				return br.ReadInt32();
			}
			public uint ReadUInt32() { return (uint)ReadPrimitive(Tags.TypeUInt32); }
			public long ReadInt64() { return (long)ReadPrimitive(Tags.TypeInt64); }
			public ulong ReadUInt64() { return (ulong)ReadPrimitive(Tags.TypeUInt64); }
			public float ReadSingle() { return (float)ReadPrimitive(Tags.TypeSingle); }
			public double ReadDouble() { return (double)ReadPrimitive(Tags.TypeDouble); }
			public decimal ReadDecimal() { return (decimal)ReadPrimitive(Tags.TypeDecimal); }
			public Guid ReadGuid() { return (Guid)ReadPrimitive(Tags.TypeGuid); }
			public DateTime ReadDateTime() { return (DateTime)ReadPrimitive(Tags.TypeDateTime); }
			public TimeSpan ReadTimeSpan() { return (TimeSpan)ReadPrimitive(Tags.TypeTimeSpan); }
			public System.Drawing.Color ReadColor() { return (System.Drawing.Color)ReadPrimitive(Tags.TypeColor); }

			public string ReadString()
			{
				Tags t = ReadTag();
				// StringNext and ObjectNull both mean null.
				if (t == Tags.StringNext || t == Tags.ObjectNull) return null;
				if (t != Tags.String)
					throw new SerializationException(string.Format("String expected at byte {0}, found {1}", br.BaseStream.Position - 1, t));
				return br.ReadString();
			}

			public Uri ReadUri()
			{
				// Any object item is accepted here; a non-Uri result fails the cast with
				// InvalidCastException.
				return (Uri)ReadObject();
			}

			public T ReadObject<T>()
			{
				return (T)ReadObject();
			}

			public object ReadObject()
			{
				Tags t = ReadTag();
				switch (t)
				{
					case Tags.ObjectNull:
					case Tags.StringNext:
					case Tags.UriNull:
					case Tags.TypeNull:
						return null;
					case Tags.String:
						return br.ReadString();
					case Tags.UriFlat:
						{
							string s = br.ReadString();
							if (s.Length == 0) throw new SerializationException("empty uri");
							return new Uri(s.Substring(1), s[0] == 'A' ? UriKind.Absolute : UriKind.Relative);
						}
					case Tags.TypeType:
						return ReadType();
					case Tags.TypeEnum:
						{
							Type et = ReadType();
							return Enum.ToObject(et, br.ReadInt64());
						}
					case Tags.ObjectWPre:
					case Tags.ArrayR:
						{
							uint id = br.ReadUInt32();
							object o;
							if (!objects.TryGetValue(id, out o)) throw new SerializationException("reference to unknown object " + id);
							return o;
						}
					case Tags.Array:
						{
							uint id = br.ReadUInt32();
							int len = br.ReadInt32();
							if (len < 0) throw new SerializationException("invalid array length " + len);
							Type et = ReadType();
							Array arr = Array.CreateInstance(et, len);
							// The array is registered before its elements are read, so an element
							// that refers back to it resolves.
							objects[id] = arr;
							for (int i = 0; i < len; i++)
								arr.SetValue(ReadObject(), i);
							return arr;
						}
					case Tags.ObjectWT:
						{
							uint id = br.ReadUInt32();
							Type ot = ReadType();
							if (!typeof(IVSerializable).IsAssignableFrom(ot))
								throw new SerializationException(string.Format("type {0} is not IVSerializable", ot));
							object o = CreateInstance(ot);
							// Registered before Deserialize runs, so nested references to this
							// object resolve while its own fields are still being read.
							if (!ot.IsValueType) objects[id] = o;
							((IVSerializable)o).Deserialize(this, Context);
							Expect(Tags.ObjectWTP);
							Expect(Tags.ObjectWTC);
							// Added only after the end tags are checked, so inner objects read
							// during Deserialize come earlier in completed.
							completed.Add(o);
							return o;
						}
					case Tags.ObjectStdWPre:
						return ReadStdObject();
				}
				// Bare primitive items read through ReadObject come back boxed.
				if (t >= Tags.TypeBool && t <= Tags.TypeMatrix || t == Tags.TypeDateTime || t == Tags.TypeTimeSpan)
					return ReadValue(t);
				throw new SerializationException(string.Format("object expected at byte {0}, found {1}", br.BaseStream.Position - 1, t));
			}

			/// <summary>A serializable object written as its serialization info (name/value pairs).</summary>
			private object ReadStdObject()
			{
				uint id = br.ReadUInt32();
				Type ot = ReadType();
				if (ot == null || !ot.IsSerializable) throw new SerializationException(string.Format("type {0} is not serializable", ot));
				bool custom = typeof(ISerializable).IsAssignableFrom(ot);
				// A non-ISerializable object is created and registered before its entries are
				// read. An ISerializable one is made only after all entries are read and is
				// registered after its constructor runs.
				object o = null;
				if (!custom)
				{
					o = FormatterServices.GetUninitializedObject(ot);
					if (!ot.IsValueType) objects[id] = o;
				}
				var info = new SerializationInfo(ot, new FormatterConverter());
				for (Tags t = ReadTag(); t != Tags.ObjectStdC; t = ReadTag())
				{
					if (t != Tags.ObjectStdP)
						throw new SerializationException(string.Format("ObjectStdP expected at byte {0}, found {1}", br.BaseStream.Position - 1, t));
					string name = ReadString();
					object v = ReadObject();
					// Each value is stored with its runtime type, or with object when it is null.
					info.AddValue(name, v, v != null ? v.GetType() : typeof(object));
				}
				Expect(Tags.ObjectStdL);
				if (custom)
				{
					var ctor = ot.GetConstructor(BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic, null,
						new[] { typeof(SerializationInfo), typeof(StreamingContext) }, null);
					if (ctor == null) throw new SerializationException(string.Format("type {0} has no deserialization constructor", ot));
					o = FormatterServices.GetUninitializedObject(ot);
					// The constructor is invoked on the uninitialized instance, which fills it
					// from the info.
					ctor.Invoke(o, new object[] { info, Context });
					if (!ot.IsValueType) objects[id] = o;
				}
				else
				{
					var members = FormatterServices.GetSerializableMembers(ot, Context);
					var data = new object[members.Length];
					for (int i = 0; i < members.Length; i++)
						data[i] = info.GetValue(members[i].DeclaringType.FullName + "+" + members[i].Name, ((FieldInfo)members[i]).FieldType);
					o = FormatterServices.PopulateObjectMembers(o, members, data);
				}
				completed.Add(o);
				return o;
			}

			public void AddLateData<T>(object owner, string key, T value)
			{
				Dictionary<string, object> d;
				if (!lateData.TryGetValue(owner, out d))
					lateData[owner] = d = new Dictionary<string, object>();
				// Data are keyed by owner reference and then by key. A second add with the same
				// key replaces the first.
				d[key] = value;
			}

			public bool TryGetLateData<T>(object owner, string key, out T value)
			{
				Dictionary<string, object> d;
				object o;
				// A match needs a stored value of type T, or a null with a reference-type T.
				// Example: a stored int 5 asked for as long returns false, and value becomes 0.
				if (owner != null && lateData.TryGetValue(owner, out d) && d.TryGetValue(key, out o) && (o is T || (o == null && !typeof(T).IsValueType)))
				{
					value = (T)o;
					return true;
				}
				value = default(T);
				return false;
			}

			public void AddDeserializationCallback(DeserializationCallbackRank rank, DeserializationCallback callback, object state = null)
			{
				if (callback == null) throw new ArgumentNullException("callback");
				// The sequence number keeps registration order among callbacks of the same rank.
				callbacks.Add(Tuple.Create((int)rank, callbackSeq++, callback, state));
			}

			public Version DeserializedAssemblyVersion() { return writerVersion; }

			public bool TryGetOriginalType(out Type originalType)
			{
				// This reader never reads a stream as another type, so it always reports none.
				originalType = null;
				return false;
			}

			public bool TryGetOriginalType(out string originalTypeName)
			{
				Type t;
				bool found = TryGetOriginalType(out t);
				originalTypeName = t?.FullName;
				return found;
			}

			/// <summary>
			/// Tags are returned unchanged.
			/// </summary>
			public string TranslateDataBindingTag(string tag) { return tag; }
		}

		#endregion
	}
}
