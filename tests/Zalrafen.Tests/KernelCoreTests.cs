/*
 * Serializes object graphs with VBinaryFormatter into a memory stream and reads them back through
 * the Write and Read helpers, each of which builds its own formatter with the same "Test"
 * argument. The tests check that several value kinds survive the round trip and that shared and
 * cyclic references come back as single instances. They also check that the internal document
 * model rewrites a stream byte for byte, that deserialization callbacks run in rank order, and
 * that truncated or foreign streams fail with SerializationException.
 */
using System;
using System.IO;
using System.Runtime.Serialization;
using Xunit;
using Zalrafen.ImageProc;
using Zalrafen.Kernel.IO;
using Zalrafen.Kernel.Sys.Broadcast;

namespace Zalrafen.Tests
{
	/// <summary>The kernel core: the object graph format of VBinaryFormatter.</summary>
	public class KernelCoreTests
	{
		private static byte[] Write(object graph)
		{
			var ms = new MemoryStream();
			new VBinaryFormatter("Test").Serialize(ms, graph);
			// ToArray returns every written byte whatever the stream position, so no rewind is
			// needed here.
			return ms.ToArray();
		}

		private static object Read(byte[] data)
		{
			// A new MemoryStream starts at position 0, so reading begins at the first byte Write
			// produced.
			return new VBinaryFormatter("Test").Deserialize(new MemoryStream(data));
		}

		[Fact]
		public void GraphRoundTripKeepsValuesAndSharedReferences()
		{
			// shared appears twice in graph and once more inside the list, so the reader must
			// resolve all three references to one instance, as the Assert.Same checks require.
			var shared = new object[] { "text", null, new Uri("zalrafen://project/a.png"), Guid.Empty };
			var cycle = new object[2];
			// cycle holds itself, so the format must rebuild the loop rather than recursing into
			// it without end.
			cycle[0] = cycle;
			var graph = new object[]
			{
				new ColorPickerPoint { X = 3, Y = -7 },
				new GenlockSource("Black burst", 2),
				shared, shared, cycle, 1.5f, (byte)9, DateTimeKind.Utc,
				new System.Collections.Generic.List<object> { shared, 'x' },
				new System.Collections.Generic.Dictionary<string, int> { { "a", 1 }, { "b", 2 } },
			};

			var back = (object[])Read(Write(graph));

			var p = (ColorPickerPoint)back[0];
			Assert.Equal(3, p.X);
			Assert.Equal(-7, p.Y);
			var g = (GenlockSource)back[1];
			Assert.Equal("Black burst", g.Name);
			Assert.Equal(2, g.Value);
			var s = (object[])back[2];
			Assert.Same(s, back[3]);
			Assert.Equal("text", s[0]);
			Assert.Null(s[1]);
			Assert.Equal(new Uri("zalrafen://project/a.png"), s[2]);
			var c = (object[])back[4];
			Assert.Same(c, c[0]);
			Assert.Equal(1.5f, back[5]);
			Assert.Equal((byte)9, back[6]);
			Assert.Equal(DateTimeKind.Utc, back[7]);
			var list = (System.Collections.Generic.List<object>)back[8];
			Assert.Same(s, list[0]);
			Assert.Equal('x', list[1]);
			var dict = (System.Collections.Generic.Dictionary<string, int>)back[9];
			Assert.Equal(2, dict["b"]);
		}

		[Fact]
		public void VbinDomReadsTheStreamAndWritesItBackUnchanged()
		{
			byte[] data = Write(new object[] { new ColorPickerPoint { X = 3, Y = 4 }, "s", null, new Uri("a/b", UriKind.Relative),
				'c', Guid.NewGuid(), DateTimeKind.Local, new System.Collections.Generic.List<string> { "q" } });

			// The kernel's VBIN document model (internal) reads a stream item by item and writes it again.
			var docType = typeof(VBinaryFormatter).Assembly.GetType("Zalrafen.Kernel.CModel.VBINDOM.VBinDocument");
			// FromStream is static, hence the null target.
			var doc = docType.GetMethod("FromStream").Invoke(null, new object[] { new MemoryStream(data), false });
			var again = new MemoryStream();
			docType.GetMethod("ToStream").Invoke(doc, new object[] { again });

			// Equal on byte arrays compares element by element, so any difference in the rewritten
			// bytes fails the test.
			Assert.Equal(data, again.ToArray());
		}

		/// <summary>Records what the deserializer lets it do, in order.</summary>
		private sealed class Recorder : IVSerializable, IDeserializationCallback, IFinalDeserializationCallback
		{
			public System.Collections.Generic.List<string> Log = new System.Collections.Generic.List<string>();
			public Recorder Other;

			void IVSerializable.Serialize(ISerializer serializer, StreamingContext context)
			{
				serializer.WriteVersion(1);
				serializer.Write(Other);
			}

			void IVSerializable.Deserialize(IDeserializer deserializer, StreamingContext context)
			{
				deserializer.ReadVersion(1);
				Other = (Recorder)deserializer.ReadObject();
				// Log is replaced here, so it holds only the entries that the callbacks registered
				// below add.
				Log = new System.Collections.Generic.List<string>();
				deserializer.AddLateData(this, "late", 42);
				// The state "x" is handed to the callback as o, which produces the entry "Last x".
				deserializer.AddDeserializationCallback(DeserializationCallbackRank.Last, o => Log.Add("Last " + o), "x");
				deserializer.AddDeserializationCallback(DeserializationCallbackRank.OnResolvingLinksAndBindings, o => Log.Add("Links"));
				deserializer.AddDeserializationCallback(DeserializationCallbackRank.Normal + 1, o => Log.Add("Normal+1"));
			}

			void IDeserializationCallback.OnDeserialization(object sender)
			{
				int late;
				// The value 42 stored by AddLateData during Deserialize is found here, giving
				// "callback 42".
				Log.Add(((IDeserializer)sender).TryGetLateData(this, "late", out late) ? "callback " + late : "callback");
			}

			void IFinalDeserializationCallback.OnDeserialization(object sender, StreamingContext context)
			{
				Log.Add("final");
			}
		}

		[Fact]
		public void CallbacksRunAfterTheGraphInRankOrder()
		{
			var a = new Recorder();
			// The two recorders refer to each other, so writing a must handle a reference cycle
			// between separate objects.
			a.Other = new Recorder { Other = a };

			var back = (Recorder)Read(Write(a));

			Assert.Same(back, back.Other.Other);
			// The expected order puts the IDeserializationCallback entry first, then the ranked
			// callbacks as Links, Normal+1 and Last, then the final callback.
			Assert.Equal(new[] { "callback 42", "Links", "Normal+1", "Last x", "final" }, back.Log);
		}

		[Fact]
		public void TruncatedStreamFailsAsSerializationError()
		{
			byte[] data = Write(new object[] { new ColorPickerPoint { X = 1, Y = 2 }, "after" });
			// Each pass drops cut trailing bytes, with cut stepping 1, 8, 15 and so on while it
			// stays below the length; every shortened copy must throw SerializationException and
			// no other exception type.
			for (int cut = 1; cut < data.Length; cut += 7)
			{
				var part = new byte[data.Length - cut];
				Array.Copy(data, part, part.Length);
				Assert.Throws<SerializationException>(() => Read(part));
			}
		}

		[Fact]
		public void SymbolKeepsItsNameThroughTheFormat()
		{
			var symbol = new Zalrafen.Kernel.CModel.Symbol("pos2", Zalrafen.Kernel.Remoting.Description.SymbolReaderScope.Global, (Zalrafen.Kernel.CModel.VMethod)null);
			Assert.Equal("pos2", ((Zalrafen.Kernel.CModel.Symbol)Read(Write(symbol))).Name);
		}

		[Fact]
		public void StreamThatIsNoVbinIsRefused()
		{
			// These eight bytes are not a VBIN stream, and the error message must name the format.
			var ex = Assert.Throws<SerializationException>(() => Read(new byte[] { 1, 2, 3, 4, 5, 6, 7, 8 }));
			Assert.Contains("VBIN", ex.Message);
		}
	}
}
