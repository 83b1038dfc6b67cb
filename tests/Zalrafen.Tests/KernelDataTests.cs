using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Linq;
using System.Net;
using System.Net.Sockets;
using System.Text;
using Xunit;
using Zalrafen.Basics;
using Zalrafen.Data;
using Zalrafen.DeviceIO;
using Zalrafen.DeviceIO.MIDI;
using Zalrafen.DeviceIO.Serial;
using Zalrafen.Kernel;
using Zalrafen.Kernel.CModel;
using Zalrafen.Kernel.Script;
using Zalrafen.Kernel.Sys;

namespace Zalrafen.Tests
{
	/// <summary>
	/// Kernel nodes in a scene running frames on the test machine: database rows from the local MariaDB
	/// server (which .ci/run installs and starts, with its ODBC driver; the test makes its own database and
	/// user), a C# script, DMX output as Art-Net and sACN, and the MIDI and serial nodes on a machine without
	/// such devices.
	/// </summary>
	public class KernelDataTests
	{
		/// <summary>
		/// Makes the database and its user as root. MySql.Data 6.9 reads every collation id, which
		/// MariaDB leaves NULL for some unless old_mode says otherwise.
		/// </summary>
		static void MakeDatabase()
		{
			var psi = new ProcessStartInfo("mariadb") { UseShellExecute = false, RedirectStandardInput = true };
			using (var p = Process.Start(psi))
			{
				p.StandardInput.Write(
					"SET GLOBAL old_mode='UTF8_IS_UTF8MB3,NO_NULL_COLLATION_IDS';" +
					"CREATE DATABASE IF NOT EXISTS zalrafen_test;" +
					"GRANT ALL ON zalrafen_test.* TO zalrafen_test@localhost IDENTIFIED BY 'kd27';" +
					"GRANT ALL ON zalrafen_test.* TO zalrafen_test@'127.0.0.1' IDENTIFIED BY 'kd27';" +
					"CREATE OR REPLACE TABLE zalrafen_test.news (id INT, title VARCHAR(40), score FLOAT);" +
					"INSERT INTO zalrafen_test.news VALUES (1, 'Rain', 2.5), (2, 'Sun', 4);");
				p.StandardInput.Close();
				p.WaitForExit();
				Assert.Equal(0, p.ExitCode);
			}
		}

		static DBConnection Connection(VScene scene, string password)
		{
			return new DBConnection(scene, "conn")
			{
				Type = DBType.MySQL,
				ConnectionString = "Server=127.0.0.1;Database=zalrafen_test;User=zalrafen_test;Password=" + password,
			};
		}

		/// <summary>A query run at once on each change, its outputs named as the script editor names them.</summary>
		static DBQuery Query(VScene scene, DBConnection conn, string sql, params string[] outputs)
		{
			var query = new DBQuery(scene, "query") { ExecMode = DBExecMode.Immediate, ASync = false, MaxRows = 10 };
			VBinding.BindProperty(conn, "Database", query, "Database");
			var items = new List<ScriptItem>();
			foreach (string o in outputs)
				items.Add(new ScriptPropertyItem(o, "Data", true, typeof(string)));
			((IScriptSource)query).Commit(sql, null, null, items.ToArray());
			return query;
		}

		[Fact]
		public void QueryRowsReachItsOutputsADBRowAndAScalar()
		{
			MakeDatabase();
			var scene = new VScene();
			var conn = Connection(scene, "kd27");
			var query = Query(scene, conn, "SELECT title, score FROM news ORDER BY id", "title");
			var row = new DBRow(scene, "row") { Row = 1 };
			VBinding.BindProperty(query, "DataSet", row, "DataSet");
			IMember input, output;
			var model = (ICustomModel)row;
			model.AddItem(model.GetAddItems(CustomModelTypes.PropertyOutput)[0], "score", "Data", out input, out output);
			var scalar = new DBScalarQuery(scene, "sum") { ExecMode = DBExecMode.Immediate, ASync = false, Command = "SELECT SUM(score) FROM news" };
			VBinding.BindProperty(conn, "Database", scalar, "Database");

			TestMachine.RunFrames(scene, 3);

			Assert.Equal(2, query.Rows);
			Assert.True(query.DataValid);
			Assert.Equal("Rain", query.Properties["title"].GetValue(query));
			Assert.True(row.DataValid);
			Assert.Equal(4f, row.Properties["score"].GetValue(row));
			Assert.Equal(6.5f, scalar.Scalar);
		}

		[Fact]
		public void WrongTableOrPasswordIsLoggedAndGivesNoRows()
		{
			MakeDatabase();
			var messages = new List<string>();
			Action<int, string, string, Guid> log = (level, module, message, source) => { if (module == "query") messages.Add(message); };
			VLog.MessageHandler += log;
			try
			{
				var scene = new VScene();
				var table = Query(scene, Connection(scene, "kd27"), "SELECT title FROM nosuch", "title");
				TestMachine.RunFrames(scene, 2);
				Assert.Equal(0, table.Rows);
				Assert.Contains(messages, m => m.Contains("nosuch' doesn't exist"));

				scene = new VScene();
				var password = Query(scene, Connection(scene, "wrong"), "SELECT title FROM news", "title");
				TestMachine.RunFrames(scene, 2);
				Assert.Equal(0, password.Rows);
				Assert.Contains(messages, m => m.Contains("Access denied"));
			}
			finally
			{
				VLog.MessageHandler -= log;
			}
		}

		/// <summary>
		/// Asynchronous queries run on a worker, but their rows and value reach the outputs only in a frame,
		/// where the scene's other nodes read them.
		/// </summary>
		[Fact]
		public void AsyncQueryResultsReachTheOutputsInAFrame()
		{
			MakeDatabase();
			var scene = new VScene();
			var conn = Connection(scene, "kd27");
			var query = Query(scene, conn, "SELECT title FROM news ORDER BY id", "title");
			var scalar = new DBScalarQuery(scene, "sum") { ExecMode = DBExecMode.Immediate, Command = "SELECT SUM(score) FROM news" };
			VBinding.BindProperty(conn, "Database", scalar, "Database");
			query.ASync = true;

			TestMachine.RunFrames(scene, 1);
			for (var clock = Stopwatch.StartNew(); query.Properties["title"].GetValue(query) == null && scalar.Scalar == 0 && clock.ElapsedMilliseconds < 3000; System.Threading.Thread.Sleep(20)) { }
			Assert.Equal(0, query.Rows);
			Assert.Null(query.Properties["title"].GetValue(query));
			Assert.Equal(0f, scalar.Scalar);

			for (var clock = Stopwatch.StartNew(); (query.Rows == 0 || scalar.Scalar == 0) && clock.ElapsedMilliseconds < 10000; System.Threading.Thread.Sleep(20))
				TestMachine.RunFrames(scene, 1);
			Assert.Equal(2, query.Rows);
			Assert.Equal("Rain", query.Properties["title"].GetValue(query));
			Assert.Equal(6.5f, scalar.Scalar);
		}

		/// <summary>A C# script node with an input A and an output B, as the script editor commits it.</summary>
		static ScriptCSharp Script(VScene scene, string validateBody)
		{
			var script = new ScriptCSharp(scene, "script");
			var source = (IScriptSource)script;
			string code = source.GenerateSourceTemplate();
			code = code.Insert(code.IndexOf('{', code.IndexOf("void Validate()")) + 1, validateBody);
			source.Commit(code, null, source.References, new ScriptItem[]
			{
				new ScriptPropertyItem("A", "Input", false, typeof(float)),
				new ScriptPropertyItem("B", "Output", true, typeof(float)),
			});
			return script;
		}

		// An XML File node watching its file, read by an XPath node, in a scene running on the machine: a value written
		// into the file while the scene runs reaches the XPath's output in the frames that follow.
		[Fact]
		public void XmlFileNodeShowsAValueWrittenIntoItsFileWhileTheSceneRuns()
		{
			string path = System.IO.Path.Combine(System.IO.Path.GetTempPath(), "zalrafen-xml-" + Guid.NewGuid().ToString("N") + ".xml");
			System.IO.File.WriteAllText(path, "<root><item><name>Alpha</name></item><item><name>Beta</name></item></root>");
			var scene = new VScene();
			var xml = new VXmlDocument(scene, "xml") { File = new Uri(path), AutoUpdate = true };
			var xpath = new VXPathExpression(scene, "xpath") { Expression = "/root/item[2]/name" };
			VBinding.BindProperty(xml, "XmlDoc", xpath, "XmlDocument");
			TestMachine.RunFrames(scene, 1);
			Assert.Equal("Beta", xpath.ValueString);

			System.IO.File.WriteAllText(path, "<root><item><name>Alpha</name></item><item><name>Gamma</name></item></root>");
			for (var clock = Stopwatch.StartNew(); xpath.ValueString != "Gamma" && clock.ElapsedMilliseconds < 10000; System.Threading.Thread.Sleep(100))
				TestMachine.RunFrames(scene, 1);
			Assert.Equal("Gamma", xpath.ValueString);
			System.IO.File.Delete(path);
		}

		// The XML number 2.5 read by an XPath node on a machine whose culture writes decimals with a comma.
		[Fact]
		public void XPathNumberFromAnXmlFileIsReadAlikeOnACommaCultureMachine()
		{
			string path = System.IO.Path.Combine(System.IO.Path.GetTempPath(), "zalrafen-xml-" + Guid.NewGuid().ToString("N") + ".xml");
			System.IO.File.WriteAllText(path, "<root><item><price>2.5</price></item></root>");
			var culture = System.Threading.Thread.CurrentThread.CurrentCulture;
			System.Threading.Thread.CurrentThread.CurrentCulture = new System.Globalization.CultureInfo("de-DE");
			try
			{
				var scene = new VScene();
				var xml = new VXmlDocument(scene, "xml") { File = new Uri(path) };
				var xpath = new VXPathExpression(scene, "xpath") { Expression = "/root/item/price" };
				VBinding.BindProperty(xml, "XmlDoc", xpath, "XmlDocument");
				TestMachine.RunFrames(scene, 1);
				Assert.Equal("2.5", xpath.ValueString);
				Assert.Equal(2.5f, xpath.ValueSingle);
			}
			finally
			{
				System.Threading.Thread.CurrentThread.CurrentCulture = culture;
				System.IO.File.Delete(path);
			}
		}

		// An XSL Transform node applying a stylesheet from an XML File node; the stylesheet input is then cleared.
		[Fact]
		public void XslTransformStopsApplyingAStylesheetThatIsCleared()
		{
			string xmlPath = System.IO.Path.Combine(System.IO.Path.GetTempPath(), "zalrafen-xml-" + Guid.NewGuid().ToString("N") + ".xml");
			string xslPath = System.IO.Path.ChangeExtension(xmlPath, ".xsl");
			System.IO.File.WriteAllText(xmlPath, "<root><item>Alpha</item></root>");
			System.IO.File.WriteAllText(xslPath, "<xsl:stylesheet version=\"1.0\" xmlns:xsl=\"http://www.w3.org/1999/XSL/Transform\">" +
				"<xsl:output method=\"text\"/><xsl:template match=\"/\">Item: <xsl:value-of select=\"/root/item\"/></xsl:template></xsl:stylesheet>");
			try
			{
				var scene = new VScene();
				var xml = new VXmlDocument(scene, "xml") { File = new Uri(xmlPath) };
				var xsl = new VXmlDocument(scene, "xsl") { File = new Uri(xslPath) };
				var transform = new VXSLTransform(scene, "transform");
				VBinding.BindProperty(xml, "XmlDoc", transform, "XML");
				TestMachine.RunFrames(scene, 1);
				transform.XSL = xsl.XmlDoc;
				TestMachine.RunFrames(scene, 1);
				Assert.Equal("Item: Alpha", transform.Transformed);

				transform.XSL = null;
				TestMachine.RunFrames(scene, 1);
				Assert.Equal("", transform.Transformed);
			}
			finally
			{
				System.IO.File.Delete(xmlPath);
				System.IO.File.Delete(xslPath);
			}
		}

		[Fact]
		public void ScriptComputesItsOutputEachFrame()
		{
			var scene = new VScene();
			var script = Script(scene, "B = A * 2 + 1;");
			var a = new FloatValue(scene, "a");
			var b = new FloatValue(scene, "b");
			VBinding.BindProperty(a, "Value", script, "A");
			VBinding.BindProperty(script, "B", b, "Value");
			foreach (float value in new[] { 3f, 5f })
			{
				a.Value = value;
				TestMachine.RunFrames(scene, 1);
				Assert.Equal(value * 2 + 1, b.Value);
			}
		}

		[Fact]
		public void ScriptSyntaxErrorIsReported()
		{
			var scene = new VScene();
			var script = Script(scene, "B = A * ;");
			TestMachine.RunFrames(scene, 1);
			Assert.Contains("CS1525", script.GetToolTip());
		}

		/// <summary>A DMX output node writing 200 and 17 from channel 3 of a universe.</summary>
		static void Output(VScene scene, string name, int universe)
		{
			var dmx = new DMXOutput(scene, name) { Universe = universe, BaseChannel = 3 };
			IMember input, output;
			object intItem = dmx.GetAddItems(CustomModelTypes.PropertyInput)[2];
			dmx.AddItem(intItem, "dimmer", "Channels", out input, out output);
			dmx.Properties["dimmer"].SetValue(dmx, 200);
			dmx.AddItem(intItem, "pan", "Channels", out input, out output);
			dmx.Properties["pan"].SetValue(dmx, 17);
		}

		/// <summary>
		/// The test machine's Art-Net sends on the loopback network: a listener on its broadcast address
		/// decodes the DMX packet of the universe written. Its sACN sends to this machine, where its own input
		/// universe (index 16, after Art-Net's 16) decodes it for a DMX input node.
		/// </summary>
		[Fact]
		public void DMXOutputSendsItsChannelsAsArtNetAndSacn()
		{
			TestMachine.Start();
			using (var listener = new UdpClient())
			{
				listener.Client.SetSocketOption(SocketOptionLevel.Socket, SocketOptionName.ReuseAddress, true);
				listener.Client.Bind(new IPEndPoint(IPAddress.Parse("127.255.255.255"), 6454));
				listener.Client.ReceiveTimeout = 5000;
				var scene = new VScene();
				Output(scene, "artNet", 1);
				Output(scene, "sacn", 16);
				var dmxIn = new DMXInput(scene, "in") { Universe = 16, BaseChannel = 4 };
				IMember input, output;
				dmxIn.AddItem(dmxIn.GetAddItems(CustomModelTypes.PropertyOutput)[2], "pan", "Channels", out input, out output);
				var watch = System.Diagnostics.Stopwatch.StartNew();
				while (watch.Elapsed.TotalSeconds < 10 && (int)dmxIn.Properties["pan"].GetValue(dmxIn) != 17)
				{
					TestMachine.RunFrames(scene, 1);
					System.Threading.Thread.Sleep(10);
				}
				Assert.Equal(17, dmxIn.Properties["pan"].GetValue(dmxIn));

				byte[] packet;
				do
				{
					var from = new IPEndPoint(IPAddress.Any, 0);
					packet = listener.Receive(ref from);
				}
				while (!(Encoding.ASCII.GetString(packet, 0, 8) == "Art-Net\0" && packet[8] == 0x00 && packet[9] == 0x50 && packet[14] == 1));
				Assert.Equal(512, (packet[16] << 8) | packet[17]);
				Assert.Equal(new byte[] { 0, 0, 200, 17, 0 }, packet.Skip(18).Take(5).ToArray());
			}
		}

		// A serial text node given a send message and a receive message of the same name, as its editor adds them.
		[Fact]
		public void SerialTextKeepsASendAndAReceiveMessageOfTheSameName()
		{
			var serial = new SerialCOMText(new VScene(), "serial");
			var model = (ICustomModel)serial;
			IMember input, output;
			Assert.True(model.AddItem(model.GetAddItems(CustomModelTypes.Method)[0], "Hello", model.DefaultCategory, out input, out output));
			Assert.True(model.AddItem(model.GetAddItems(CustomModelTypes.Event)[0], "Hello", model.DefaultCategory, out input, out output));
			Assert.Single(model.GetDeleteItems(CustomModelTypes.Method));
			Assert.Single(model.GetDeleteItems(CustomModelTypes.Event));
		}

		// A channel added to a DMX output node is reported as the node's new input, one added to a DMX input node as its new
		// output; either node's added channels can be deleted.
		[Fact]
		public void DMXChannelAddedIsReportedOnItsNodesSideAndCanBeDeleted()
		{
			var scene = new VScene();
			var dmxOut = new DMXOutput(scene, "out");
			var dmxIn = new DMXInput(scene, "in");
			IMember input, output;
			Assert.True(dmxOut.AddItem(dmxOut.GetAddItems(CustomModelTypes.PropertyInput)[2], "dimmer", "Channels", out input, out output));
			Assert.Equal("dimmer", input?.Name);
			Assert.Null(output);
			Assert.Equal(CustomModelTypes.PropertyInput, dmxOut.CanDelete);
			Assert.True(dmxIn.AddItem(dmxIn.GetAddItems(CustomModelTypes.PropertyOutput)[2], "pan", "Channels", out input, out output));
			Assert.Null(input);
			Assert.Equal("pan", output?.Name);
			Assert.Equal(CustomModelTypes.PropertyOutput, dmxIn.CanDelete);
		}

		/// <summary>A DMX driver with one input universe, whose channels the test sets.</summary>
		sealed class OneUniverseDriver : Zalrafen.Kernel.DMX.IDMXDriver, Zalrafen.Kernel.DMX.IDMXInputUniverse
		{
			public readonly byte[] Channels = new byte[512];
			public bool Active => true;
			public byte[] GetChannels() => (byte[])Channels.Clone();
			public Zalrafen.Kernel.DMX.IDMXInputUniverse GetInputUniverse(int index) => this;
			public int GetInputUniverseCount() => 1;
			public Zalrafen.Kernel.DMX.IDMXOutputUniverse GetOutputUniverse(int index) => null;
			public int GetOutputUniverseCount() => 0;
			public bool GetTrigger(Zalrafen.Kernel.DMX.DMXTriggerType type, int index) => false;
			public void OnPreValidate() { }
			public void OnPostValidate() { }
			public void Dispose() { }
		}

		// A DMX input node with three channels, the first of which changes: its Changed event fires once in that frame.
		[Fact]
		public void DMXInputFiresChangedOncePerFrame()
		{
			var driver = new OneUniverseDriver();
			using (new BareLocalMachine(Zalrafen.Config.MachineConfigFile.CreateDefault()))
			{
				typeof(MachineManager).Assembly.GetType("Zalrafen.Kernel.Sys.MachineManagerInternal")
					.GetField("dmxDriver", System.Reflection.BindingFlags.NonPublic | System.Reflection.BindingFlags.Instance)
					.SetValue(MachineManager.Local, driver);
				var scene = new VScene();
				var dmxIn = new DMXInput(scene, "in");
				IMember input, output;
				foreach (string name in new[] { "a", "b", "c" })
					dmxIn.AddItem(dmxIn.GetAddItems(CustomModelTypes.PropertyOutput)[2], name, "Channels", out input, out output);
				int fired = 0;
				scene.EventFired += (item, ev, e) => { if (ev.Name == "Changed") fired++; };
				scene.Phase_Validate(null, null);

				driver.Channels[0] = 9;
				scene.Phase_GenerateValues(null, null);
				scene.Phase_Validate(null, null);
				scene.Phase_GenerateValues(null, null);
				Assert.Equal(9, dmxIn.Properties["a"].GetValue(dmxIn));
				Assert.Equal(1, fired);
			}
		}

		/// <summary>
		/// On this machine there is no MIDI device (no multimedia API) and no serial port at the index: the
		/// nodes open none, the MIDI nodes log that, and frames go on.
		/// </summary>
		[Fact]
		public void MidiAndSerialNodesWithoutADeviceOpenNone()
		{
			var messages = new List<string>();
			Action<int, string, string, Guid> log = (level, module, message, source) => messages.Add(module + ": " + message);
			VLog.MessageHandler += log;
			try
			{
				var scene = new VScene();
				new VMidiInNote(scene, "midiIn");
				new VMidiOutNote(scene, "midiOut");
				new SerialCOM_Simple(scene, "serial") { Port = 99 };
				TestMachine.RunFrames(scene, 2);
				Assert.Contains(messages, m => m.StartsWith("midiIn: E20810"));
				Assert.Contains(messages, m => m.StartsWith("midiOut: E20810"));
			}
			finally
			{
				VLog.MessageHandler -= log;
			}
		}

		/// <summary>
		/// A scalar query over ODBC, whose placeholders are positional: the inputs bind in the order the
		/// script gives them, whatever their names.
		/// </summary>
		[Fact]
		public void OdbcQueryBindsItsInputsInTheirOrder()
		{
			MakeDatabase();
			var scene = new VScene();
			var conn = new DBConnection(scene, "conn")
			{
				Type = DBType.ODBC,
				ConnectionString = "Driver={MariaDB Unicode};Server=127.0.0.1;Database=zalrafen_test;Uid=zalrafen_test;Pwd=kd27",
			};
			var scalar = new DBScalarQuery(scene, "difference") { ExecMode = DBExecMode.Immediate, ASync = false };
			VBinding.BindProperty(conn, "Database", scalar, "Database");
			((IScriptSource)scalar).Commit("SELECT ? - ?", null, null, new ScriptItem[]
			{
				new ScriptPropertyItem("A", "Input", false, typeof(float)),
				new ScriptPropertyItem("B", "Input", false, typeof(float)),
			});
			scalar.Properties["A"].SetValue(scalar, 5f);
			scalar.Properties["B"].SetValue(scalar, 2f);

			TestMachine.RunFrames(scene, 3);

			Assert.Equal(3f, scalar.Scalar);
		}
	}
}
