using System;
using System.IO;
using System.Linq;
using Xunit;
using Zalrafen.Remoting4;
using Zalrafen.Remoting4.Internal;
using Zalrafen.Remoting4.SceneModel;
using Zalrafen.Remoting4.Templates;

namespace Zalrafen.Tests
{
    public class Remoting4Tests
    {
        // The session writes its responses with OscWriter and reads requests with OscMessage: a plain
        // packet and a bundle written one after the other must come back in order, each telling its length.
        [Fact]
        public void PacketsWrittenByOscWriterAreReadBackWithTheirLengths()
        {
            var w = new OscWriter(true);
            w.BeginPacket();
            w.BeginElement("/1/Ports").WriteInt32(7).WriteString("näme").WriteSingle(1.5f).WriteValue(null).WriteValue(new[] { 3, 4 }).EndElement();
            w.EndPacket();
            IArrayWriter aw = w.BeginPacket().BeginBundle(123456789012L).BeginElement("/Error");
            aw.WriteInt32(9);
            aw.BeginArray("si"); aw.BeginArrayElement(); aw.WriteString("a"); aw.WriteInt32(2); aw.EndArrayElement(); aw.EndArray();
            w.EndElement().EndBundle().EndPacket();
            var seg = w.Close();

            var m = new OscMessage(new OscDataSegment(seg.Data, seg.Offset, seg.Count));
            Assert.False(m.IncompleteData);
            Assert.Equal(OscMessageType.Message, m.MessageType);
            Assert.Equal("/1/Ports", m.Address);
            var el = m.Elements.ToArray();
            Assert.Equal(new object[] { 7, "näme", 1.5f, null }, el.Take(4));
            Assert.True(((OscMessage)el[4]).TryGetSimpleArray(out var arr));
            Assert.Equal(new[] { 3, 4 }, (int[])arr);
            var len = (int)(uint)el[5];

            var b = new OscMessage(new OscDataSegment(seg.Data, len, seg.Count - len));
            Assert.Equal(OscMessageType.Bundle, b.MessageType);
            Assert.Equal(123456789012L, b.TimeTag);
            var inner = (OscMessage)b.Elements[0];
            Assert.Equal("/Error", inner.Address);
            Assert.Equal(9, inner.Elements[0]);
            var item = (OscMessage)((OscMessage)inner.Elements[1]).Elements[0];
            Assert.False(((OscMessage)inner.Elements[1]).TryGetSimpleArray(out _));
            Assert.Equal(new object[] { "a", 2 }, item.Elements);
            Assert.Equal(seg.Count - len, (int)(uint)b.Elements.Last());

            // A packet cut short is reported incomplete, not read; garbage is malformed.
            Assert.True(new OscMessage(new OscDataSegment(seg.Data, 0, len - 1)).IncompleteData);
            var bad = new byte[] { 0, 0, 0, 8, (byte)'/', 0, 0, 0, (byte)',', (byte)'x', 0, 0 };
            Assert.Throws<OscMalformedDataException>(() => new OscMessage(new OscDataSegment(bad, 0, bad.Length)));
        }

        // SceneHandle makes its IID from the instance id without '?', and the server turns it back
        // into "?" + iid to find the scene; pipes are numbers.
        [Fact]
        public void IidStringFormsRoundTrip()
        {
            var scene = (IID)"QWER";
            Assert.False(scene.IsPipe);
            Assert.Equal("QWER", scene.ToString());
            Assert.True(IID.TryFromString("3", out var pipe));
            Assert.True(pipe.IsPipe);
            Assert.Equal(3, (int)pipe);
            Assert.Equal(scene, (IID)(int)scene);
            Assert.False(IID.TryFromString("AB1C", out _));
        }

        // Animation.RouteTo plays the connections that Routing finds; a connection that only routes
        // forward must not be taken backward.
        [Fact]
        public void RoutingFindsShortestWayAlongAllowedDirections()
        {
            var m = new AnimationModel();
            m.Connections.Add(new Connection { ID = 1, From = 1, To = 2, RoutingDirection = Connection.Direction.Forward | Connection.Direction.Backward });
            m.Connections.Add(new Connection { ID = 2, From = 2, To = 3, RoutingDirection = Connection.Direction.Forward });
            m.Connections.Add(new Connection { ID = 3, From = 1, To = 3, RoutingDirection = Connection.Direction.Forward });
            var r = new Routing(m);
            Assert.Equal(new[] { 3 }, r.CalculateShortestRoute(1, 3));
            Assert.Equal(new[] { -1 }, r.CalculateShortestRoute(2, 1));
            Assert.Null(r.CalculateShortestRoute(3, 1));
        }

        // ProjectData stores template data as ToString(Binary, …) and reads it with Deserialize.
        [Fact]
        public void TemplateDataSurvivesBinaryTextRoundTrip()
        {
            var dm = new DataModel();
            dm.Items.Add(new Integer { Name = "Count", Default = "1" });
            var g = new Group { Name = "G" };
            g.Items.Add(new Zalrafen.Remoting4.SceneModel.String { Name = "Title" });
            dm.Items.Add(g);
            var td = new TemplateData(dm);
            td[0].GetDataStorage().SetValue("Count", 5);
            object sub = null;
            Assert.True(td.GetDataStorage().TryGetValue("G", ref sub));
            ((IDataStorage)sub).SetValue("Title", "Hello");

            var text = td.ToString(DataFormat.Binary, DataOptions.Optimize | DataOptions.ExcludeDefaults);
            var back = TemplateData.Deserialize(new StringReader(text), false, (s, e) => e.DataModel = dm);
            var values = back[0].GetDataStorage().GetValues<ITemplateDataValue>().ToDictionary(kv => kv.Key, kv => kv.Value.GetValue());
            Assert.Equal(5, values["Count"]);
            Assert.Equal("Hello", values["G.Title"]);
        }
            class Md : IMetadata
        {
            public bool WriteMetaData(Stream strm) { strm.Write(new byte[] { 1, 2, 3 }, 0, 3); return true; }
        }

        // Scene files get their scene model appended after the archive; the loader finds it at the end.
        [Fact]
        public void MetadataAppendedToAFileIsFoundAgain()
        {
            var ms = new MemoryStream();
            ms.Write(new byte[] { 9, 9, 9, 9, 9 }, 0, 5);
            ms.Position = ms.Length;
            long size = 0;
            Metadata.WriteMetadata(new Md(), ms, ref size);
            Assert.Equal(ms.Length - 5, size);
            Assert.Equal(new byte[] { 1, 2, 3 }, ((MemoryStream)Metadata.GetMetadataStream(ms)).ToArray());
            Assert.Null(Metadata.GetMetadataStream(new MemoryStream(new byte[20])));
        }

        // VScene refuses a scene model whose data item names are invalid or repeated.
        [Fact]
        public void ValidationReportsBadAndRepeatedNames()
        {
            var sm = new Zalrafen.Remoting4.SceneModel.SceneModel { DataModel = new DataModel() };
            var g = new Group { Name = "G" };
            g.Items.Add(new Integer { Name = "class" });
            sm.DataModel.Items.Add(g);
            sm.DataModel.Items.Add(new Float { Name = "G" });
            var v = new Validation(sm, this);
            Assert.True(v.HasErrors);
            Assert.Equal(new object[] { g.Items[0], sm.DataModel.Items[1] }, v.Select(r => r.Tag).OrderBy(o => o is Float));
            Assert.False(new Validation(new Zalrafen.Remoting4.SceneModel.SceneModel { DataModel = new DataModel() }, this).HasErrors);
        }
    }
}
