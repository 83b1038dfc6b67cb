using System;
using System.Runtime.Serialization;

namespace Zalrafen.Kernel.IO
{
	/// <summary>
	/// An object that writes itself to an <see cref="ISerializer"/> and reads itself back, field by
	/// field in the same order, from an <see cref="IDeserializer"/>.
	/// </summary>
	public interface IVSerializable
	{
		void Serialize(ISerializer serializer, StreamingContext context);
		void Deserialize(IDeserializer deserializer, StreamingContext context);
	}

	/// <summary>
	/// A serializable object that remembers the id it had in the stream it was read from.
	/// </summary>
	public interface IVSerializableEx
	{
		uint SerialisationID { get; set; }
	}

	/// <summary>
	/// Called once the whole object graph is read and every IDeserializationCallback and ranked
	/// callback has run.
	/// </summary>
	public interface IFinalDeserializationCallback
	{
		void OnDeserialization(object sender, StreamingContext context);
	}

	/// <summary>
	/// Order of the callbacks an object registers while it is read: lower ranks run first, all of
	/// them after the graph is read and the objects' IDeserializationCallbacks have run.
	/// Values between the names (Normal + 9999) are allowed.
	/// </summary>
	public enum DeserializationCallbackRank
	{
		PropertySet = 1000,
		PropertiesAndComponents = 2000,
		Children = 3000,
		OnResolvingLinksAndBindings = 4000,
		Layer = 5000,
		Normal = 10000,
		Late = 20000,
		Last = 30000,
		LastHot = 31000,
		AfterOtherCallbacks = 40000,
		AfterComplete = 50000,
		Finish = 60000,
		VeryLast = 70000,
	}

	/// <summary>Product releases, as given to versioned writes.</summary>
	public enum Zalrafen6
	{
		V6_00 = 600,
		V6_01 = 601,
		V6_02 = 602,
		V6_03 = 603,
		V6_04 = 604,
		V6_05 = 605,
		V6_06 = 606,
		V6_07 = 607,
	}

	/// <summary>Older product releases, as given to versioned writes.</summary>
	public enum Zalrafen2008
	{
		R5_13 = 513,
		R5_15 = 515,
		R5_16 = 516,
		R5_20 = 520,
		R5_25 = 525,
	}

	/// <summary>A ranked deserialization callback; it gets the state given with it.</summary>
	public delegate void DeserializationCallback(object state);

	/// <summary>
	/// Writes an object graph. Objects written with Write(object) are written once; later writes
	/// of the same object write a reference to it.
	/// </summary>
	public interface ISerializer
	{
		StreamingContext Context { get; }

		/// <summary>Raised when the whole graph is written.</summary>
		event EventHandler Finished;

		void WriteVersion(byte version);
		/// <summary>
		/// Writes a version that the release <paramref name="since"/> introduced for <paramref name="feature"/>;
		/// returns the version written. <paramref name="critical"/>: older releases can't read the data without it.
		/// </summary>
		short WriteVersion(byte version, Zalrafen6 since, string feature, bool critical = true);
		short WriteVersion(byte version, Zalrafen2008 since, string feature, bool critical = true);
		/// <summary>Fills up to <paramref name="size"/> bytes, the first of them the version.</summary>
		void WritePadding(byte version, int size);
		void WriteNull();
		void WriteType(Type type);
		void WriteStruct<T>(T value) where T : struct;

		void Write(object value);
		void Write(bool value);
		void Write(byte value);
		void Write(sbyte value);
		void Write(char value);
		void Write(short value);
		void Write(ushort value);
		void Write(int value);
		void Write(uint value);
		void Write(long value);
		void Write(ulong value);
		void Write(float value);
		void Write(double value);
		void Write(decimal value);
		void Write(string value);
		void Write(Guid value);
		void Write(DateTime value);
		void Write(TimeSpan value);
		void Write(System.Drawing.Color value);
	}

	/// <summary>
	/// Reads what an <see cref="ISerializer"/> wrote, in the same order.
	/// Late data are values an object leaves for its own (or another's) deserialization callbacks.
	/// </summary>
	public interface IDeserializer
	{
		StreamingContext Context { get; }

		/// <summary>The formatter that reads the stream.</summary>
		VBinaryFormatter Formatter { get; }

		/// <summary>An id that is unique to this read of a stream.</summary>
		Guid RunId { get; }

		/// <summary>Raised when the whole graph is read and all callbacks have run.</summary>
		event EventHandler Finished;

		/// <summary>Reads a version byte; throws when it is newer than <paramref name="maxVersion"/>.</summary>
		byte ReadVersion(byte maxVersion);
		/// <summary>The next version byte, without reading it.</summary>
		byte PeekVersion();
		/// <summary>Skips the padding written by WritePadding, returns its version.</summary>
		byte SkipPadding(int size);
		Type ReadType();
		T ReadStruct<T>() where T : struct;

		object ReadObject();
		T ReadObject<T>();
		bool ReadBoolean();
		byte ReadByte();
		sbyte ReadSByte();
		char ReadChar();
		short ReadInt16();
		ushort ReadUInt16();
		int ReadInt32();
		uint ReadUInt32();
		long ReadInt64();
		ulong ReadUInt64();
		float ReadSingle();
		double ReadDouble();
		decimal ReadDecimal();
		string ReadString();
		Guid ReadGuid();
		DateTime ReadDateTime();
		TimeSpan ReadTimeSpan();
		System.Drawing.Color ReadColor();
		Uri ReadUri();

		void AddLateData<T>(object owner, string key, T value);
		bool TryGetLateData<T>(object owner, string key, out T value);
		void AddDeserializationCallback(DeserializationCallbackRank rank, DeserializationCallback callback, object state = null);

		/// <summary>The version of the assembly that wrote the stream.</summary>
		Version DeserializedAssemblyVersion();
		/// <summary>The type named in the stream when it was read as another (newer) type.</summary>
		bool TryGetOriginalType(out Type originalType);
		/// <summary>The name of the type written in the stream, for types that no longer exist.</summary>
		bool TryGetOriginalType(out string originalTypeName);
		/// <summary>Maps a data binding tag of an older stream to the current one.</summary>
		string TranslateDataBindingTag(string tag);
	}

	/// <summary>
	/// Helpers for serializer callers.
	/// </summary>
	public static class SerializerExtensions
	{
		public static void WriteVersion<T>(this ISerializer serializer, T version) where T : struct, IConvertible
		{
			serializer.WriteVersion(version.ToByte(null));
		}

		public static T ReadVersion<T>(this IDeserializer deserializer, T maxVersion) where T : struct, IConvertible
		{
			return (T)Convert.ChangeType(deserializer.ReadVersion(maxVersion.ToByte(null)), typeof(T));
		}

		/// <summary>The full name of the type the object was written as, when it is read as another.</summary>
		public static bool TryGetOriginalType(this IDeserializer deserializer, out string originalTypeName)
		{
			Type t;
			bool r = deserializer.TryGetOriginalType(out t);
			originalTypeName = t != null ? t.FullName : null;
			return r;
		}

		/// <summary>Like TryGetLateData with out, but leaves <paramref name="value"/> as it is when there is none.</summary>
		public static bool TryGetLateData<T>(this IDeserializer deserializer, object owner, string key, ref T value)
		{
			T v;
			if (!deserializer.TryGetLateData(owner, key, out v)) return false;
			value = v;
			return true;
		}
	}
}
