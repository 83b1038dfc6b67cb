using System;
using System.ComponentModel;
using System.Drawing;
using System.IO;
using System.Linq;
using System.Reflection;
using System.Windows.Forms;
using TD.SandDock;
using Xunit;
using Zalrafen.Basics;
using Zalrafen.Config;
using Zalrafen.Designer;
using Zalrafen.Designer.Shared;
using Zalrafen.Fonts;
using Zalrafen.Kernel;
using Zalrafen.Kernel.Animation;
using Zalrafen.Kernel.CModel;
using Zalrafen.Kernel.IO;
using Zalrafen.Kernel.Script;
using Zalrafen.Kernel.Sys;

namespace Zalrafen.Tests
{
	/// <summary>
	/// The Designer's editors made as Mainform's constructor and its Initialize* methods make them (Mainform itself
	/// can't be made: its static constructor ends the process), each doing its job on a scene of the kernel.
	/// </summary>
	public class DesignerEditorsTests
	{
		/// <summary>What the editors ask of the Designer's main window; the resources form is confirmed as it stands.</summary>
		internal class MainWindow : Form, IZalrafenDesigner
		{
			public void DoApplicationEvents() { Application.DoEvents(); }
			public Form MainForm { get { return this; } }
			public void SetWindowVisibility(DesignerWindow window, bool visible) { }
			public bool GetWindowVisibility(DesignerWindow window) { return true; }
			public bool ToggleWindowVisibility(DesignerWindow window) { return true; }
			public IDocumentManager DocumentManager { get { return null; } }
			public void UpdateEditMenu(IEditMenuWindow sender) { }
			public bool ShowUriCollectionForm(string title, UriCollection uriColl, UriCollectionFormSizes showSizes, bool zalrafenOnly, bool exporting) { return false; }
			public UriManager UriManager { get { return null; } }
			public SandDockManager DockingManager { get { return null; } }
			bool IZalrafenDesigner.ProcessCmdKey(ref Message msg, Keys keyData) { return false; }
			public void DockControlActivated(DockControl dockControl) { }
			public IDocument ActiveDocument { get { return null; } }
			public int GetMonitorCounter(VMethod vMethod) { return 0; }
			public int GetMonitorCounter(VEvent vEvent) { return 0; }
		}

		static object Field(object o, string name)
		{
			for (Type t = o.GetType(); ; t = t.BaseType)
			{
				FieldInfo f = t.GetField(name, BindingFlags.NonPublic | BindingFlags.Public | BindingFlags.Instance | BindingFlags.DeclaredOnly);
				if (f != null) return f.GetValue(o);
			}
		}

		static object Call(object o, string name, params object[] args) =>
			o.GetType().GetMethod(name, BindingFlags.NonPublic | BindingFlags.Instance | BindingFlags.Public).Invoke(o, args);

		static void Pump() { for (int i = 0; i < 10; i++) { Application.DoEvents(); System.Threading.Thread.Sleep(10); } }

		static T Shown<T>(T control, Size size) where T : Control
		{
			var form = new MainWindow { StartPosition = FormStartPosition.Manual, Location = Point.Empty, ClientSize = size };
			control.Dock = DockStyle.Fill;
			form.Controls.Add(control);
			form.Show();
			Pump();
			return control;
		}

		static (VScene scene, VModuleMainContainer main) Scene(params string[] axes)
		{
			var scene = new VScene();
			foreach (string name in axes)
			{
				var axis = new Axis(scene, name);
				scene.MainContainer.Components.Add(axis);
				((VSingleLinkable)scene.MainContainer.Root).Out.LinkTo(axis);
			}
			return (scene, scene.MainContainer);
		}

		// The scene document's tree: a node copied and pasted below another (add), renamed in place, cut and pasted
		// (move) and deleted; each edit is pushed on the document's undo buffer while the Options' Tree Editors /
		// Undo is on, undo gives the scene back as it was before the delete, and nothing is pushed once it is off.
		[Fact]
		public void TreeEditsReachTheUndoBufferAsTheOptionsSay()
		{
			VDesigner.SetConfig(new DesignerConfig());
			var (scene, main) = Scene("a", "b");
			var a = (Axis)main.Components["a"];
			var b = (Axis)main.Components["b"];
			var undo = new UndoBuffer(10);
			var tree = new HieraryEditor();
			// as SceneDocument2's designer code and constructor set it up
			((ISupportInitialize)tree).BeginInit();
			((ISupportInitialize)tree).EndInit();
			tree.PerformingAction += (s, action) => undo.Push(action, scene);
			Shown(tree, new Size(300, 300));
			tree.Container = main;
			try
			{
				tree.SetSelection(a.Links[0]);
				tree.PasteRaw(tree.CopyRaw(), b.Out, -1);
				Assert.Single(b.Out);
				Pump();
				tree.EditName(b.Links[0]);
				var box = tree.Controls.OfType<TextBox>().Single();
				box.Text = "bee";
				Call(box, "OnKeyDown", new KeyEventArgs(Keys.Enter));
				Assert.Equal("bee", b.Name);
				tree.SetSelection(a.Links[0]);
				tree.Cut();
				tree.SetSelection(b.Links[0]);
				tree.Paste();
				Assert.Equal(2, b.Out.Count);
				Assert.Single(((VSingleLinkable)main.Root).Out);

				tree.SetSelection(b.Out[1]);
				tree.Delete();
				Assert.Single(b.Out);
				Assert.Equal("Unlink", undo.UndoAction);
				Assert.Equal(2, ((Axis)((VScene)undo.Pop()).Components["bee"]).Out.Count);

				VDesigner.Config.TreeEditors.UndoEnabled = false;
				tree.SetSelection(b.Out[0]);
				tree.Delete();
				Assert.Empty(b.Out);
				Assert.Equal("Paste", undo.UndoAction);
			}
			finally
			{
				VDesigner.SetConfig(new DesignerConfig());
				tree.FindForm().Dispose();
			}
		}

		// The scene document (opened as the document manager opens it, with the edition a licensed start leaves): a
		// node dropped from the toolbox into the content view is shown there, is selected by a click and Delete takes
		// it out of the scene. The texture shading editor, as InitializeTexShader makes it, opens as a window the main
		// window owns; ColorOp set in its grid on a SetTexture node's Shading, subscribed as the property editor does,
		// lands on the node.
		[Fact]
		public void ContentViewShowsAndDeletesADroppedNodeAndTheTextureShadingEditorSetsColorOp()
		{
			var edition = typeof(Zalrafen.License.LicInfo).GetField("edition", BindingFlags.NonPublic | BindingFlags.Static);
			edition.SetValue(null, Zalrafen.License.LicEdition.Professional);
			var projects = Zalrafen.Designer.Global.ProjectManager;
			Zalrafen.Designer.Global.ProjectManager = projects ?? new ProjectManager(null, null);
			var host = new MainWindow { StartPosition = FormStartPosition.Manual, Location = Point.Empty, ClientSize = new Size(800, 500) };
			VDesigner.SetZalrafenDesigner(host);
			VDesigner.SetConfig(new DesignerConfig());
			VDesigner.SetPropertyEditor(new PropertyEditorWindow());
			VDesigner.SetAnimationEditor(new AnimationEditor());
			VDesigner.SetDynamicHint(new HintBox());
			var toolBox = new VToolBox();
			VDesigner.SetToolBox(toolBox);
			toolBox.Initialize();
			var shader = new TexShader();
			try
			{
				var scene = new VScene();
				var doc = new SceneDocument2 { DocumentUri = new Uri("unsaved://memory/Content.vzs") };
				doc.DocumentInstance = scene;
				new VTabbedDocument(new SandDockManager { DockSystemContainer = host, OwnerForm = host }, doc).Open();
				host.Show();
				Pump();
				var content = (ContentEditor)Field(doc, "contentEdit");
				var data = new DataObject(toolBox.GetDragDropItem(typeof(FloatValue)));
				Point at = content.PointToScreen(new Point(60, 60));
				foreach (string drag in new[] { "OnDragEnter", "OnDragOver", "OnDragDrop" })
					typeof(Control).GetMethod(drag, BindingFlags.NonPublic | BindingFlags.Instance).Invoke(content, new object[] { new DragEventArgs(data, 0, at.X, at.Y, DragDropEffects.Copy, DragDropEffects.Copy) });
				var node = scene.MainContainer.Components.OfType<FloatValue>().Single();
				Pump();
				Rectangle shown = VComponentDT.Get(node).RectangleContent;
				Assert.False(shown.IsEmpty);
				Assert.Equal(TypeOfInterest.Interest, content.SourceSelection.GetTypeOfInterest(node));	// not dimmed: nothing else is selected
				var click = new MouseEventArgs(MouseButtons.Left, 1, shown.X + shown.Width / 2 + content.PanPosition.X, shown.Y + shown.Height / 2 + content.PanPosition.Y, 0);
				Call(content, "OnMouseDown", click);
				Call(content, "OnMouseUp", click);
				Assert.Equal(new object[] { node }, content.Selection);
				((IEditMenuWindow)content).Delete();
				Assert.True(node.IsDisposed);
				Assert.Empty(scene.MainContainer.Components.OfType<FloatValue>());
				Assert.Empty(content.SourceSelection.IndirectSelection);

				var texture = new Zalrafen.ImageProc.SetTexture(scene, "texture");
				shader.Subscribe(null);
				VDesigner.SetTextureShaderEditor(shader);
				VDesigner.TextureShaderEditor.Subscribe(new[] { (VPropertyDescriptor)TypeDescriptor.GetProperties(texture)["Shading"] });
				shader.Show(host);	// as Mainform's SetWindowVisibility shows a Form
				Pump();
				GridItem colorOp = ((PropertyGrid)Field(shader, "grid")).SelectedGridItem.Parent.GridItems["ColorOp"];
				Call(colorOp, "SetValue", Zalrafen.Kernel.Engine.LegacyTextureOp.Add, null);	// the grid's own set, which raises its change
				Assert.Equal(Zalrafen.Kernel.Engine.LegacyTextureOp.Add, texture.Shading.ColorOp);
			}
			finally
			{
				edition.SetValue(null, Zalrafen.License.LicEdition.None);
				shader.Dispose();
				host.Dispose();
				Zalrafen.Designer.Global.ProjectManager = projects;
			}
		}

		// The property editor on a node, as a licensed Designer lists it (its filter holds the edition that a passed
		// licence check leaves; the test starts behind that check): a value typed in a row lands in the node, and
		// one out of the property's range is refused and logged, the node keeping its value.
		[Fact]
		public void PropertyEditorSetsATypedValueAndRefusesOneOutOfRange()
		{
			var edition = typeof(Zalrafen.License.LicInfo).GetField("editionBrowsable", BindingFlags.NonPublic | BindingFlags.Static);
			var window = Shown(new PropertyEditorWindow(), new Size(400, 600));
			var editor = (Control)Field(window, "propEdit");
			var filter = (Attribute[])editor.GetType().GetField("browsable", BindingFlags.NonPublic | BindingFlags.Static).GetValue(null);
			edition.SetValue(null, Activator.CreateInstance(typeof(Zalrafen.License.EditionBrowsableAttribute), BindingFlags.NonPublic | BindingFlags.Instance, null, new object[] { Zalrafen.License.LicEdition.Professional, true }, null));
			filter[1] = Zalrafen.License.LicInfo.EditionBrowsable;
			var messages = new System.Collections.Generic.List<string>();
			Action<int, string, string, Guid> log = (level, module, message, source) => messages.Add(module + ": " + message);
			VLog.MessageHandler += log;
			try
			{
				VDesigner.SetPropertyEditor(window);
				var alpha = new AlphaFunction(new VScene(), "alpha");
				VDesigner.PropertyEditor.SetSelectedObjects(new object[] { alpha }, false);
				Pump();
				Func<object, System.Collections.Generic.IEnumerable<object>> rows = null;
				rows = n => ((System.Collections.IEnumerable)Field(n, "nodes") ?? new object[0]).Cast<object>().SelectMany(c => rows(c).Prepend(c));
				var row = rows(Field(editor, "root")).Single(n => n.GetType().Name == "PropertyNode" && ((PropertyDescriptor)Field(Field(n, "pt"), "PD")).Name == "RefAlpha");
				foreach (string text in new[] { "128", "4294967296" })
				{
					Call(Field(row, "editor"), "DoEdit");
					var box = editor.Controls.OfType<TextBox>().Single();
					box.Text = text;
					Call(box, "ProcessDialogKey", Keys.Return);
					Assert.Equal(128, alpha.RefAlpha);
				}
				Assert.Contains(messages, m => m.StartsWith("PE: Failed to set Value"));
			}
			finally
			{
				VLog.MessageHandler -= log;
				edition.SetValue(null, null);
				filter[1] = null;
				VDesigner.SetPropertyEditor(null);
				window.FindForm().Dispose();
			}
		}

		// Tools > Options: the General page shows its controls, OK returns the edited options, and Mainform saves them
		// where its constructor reads them back.
		[Fact]
		public void OptionsGeneralPageEditsAndTheOptionsAreSavedAndReadBack()
		{
			string file = DesignIO.GetPath(false, false, DesignIO.StdStorage.DesignerOptions);
			byte[] before = File.Exists(file) ? File.ReadAllBytes(file) : null;
			DesignerProjectTests.When<ConfigForm>(form =>
			{
				var page = ((Panel)Field(form, "panEdit")).Controls.OfType<CP_General>().Single();
				page.Controls.OfType<CheckBox>().Single().Checked = false;
				page.Controls.OfType<ComboBox>().Single().SelectedItem = Zalrafen.Kernel.Tools.StatisticsDisplayMode.FullPerSecondUpdate;
				((Button)Field(form, "btOk")).PerformClick();
			});
			try
			{
				IConfiguration edited;
				using (var owner = new Form())
					Assert.Equal(DialogResult.OK, ConfigForm.EditConfig(owner, new DesignerConfig(), out edited, null));
				using (Stream s = DesignIO.GetStream(false, true, DesignIO.StdStorage.DesignerOptions))
					((DesignerConfig)edited).Save(s);

				DesignerConfig read;
				using (Stream s = DesignIO.GetStream(false, false, DesignIO.StdStorage.DesignerOptions))
					read = DesignerConfig.Load(s);
				Assert.False(read.General.AutoUpdate);
				Assert.Equal(Zalrafen.Kernel.Tools.StatisticsDisplayMode.FullPerSecondUpdate, read.General.PerfStatsDisplayMode);
			}
			finally
			{
				if (before != null) File.WriteAllBytes(file, before); else File.Delete(file);
			}
		}

		// Find/Replace over the scene as Mainform's Find Next and Replace handlers run it; its buttons lie inside it.
		[Fact]
		public void FindReplaceFindsANodeOfTheSceneAndRenamesIt()
		{
			var (scene, main) = Scene("ball", "bat");
			VDesigner.SetFindForm(new FindForm());
			var find = VDesigner.FindForm;
			find.Show();
			Pump();
			foreach (string b in new[] { "btFindNext", "btReplace" })
				Assert.True(find.ClientRectangle.Contains(((Button)Field(find, b)).Bounds), b + " is cut off");

			((ComboBox)Field(find, "tbFind")).Text = "bat";
			((ComboBox)Field(find, "tbReplace")).Text = "wheel";
			var match = (VLink)find.FindNext(main, null);
			Assert.Equal("bat", match.Target.Name);
			object matching;
			Assert.True(find.SelectionMatches(main, match, out matching));
			Assert.True(find.Replace(matching));
			Assert.Equal("wheel", match.Target.Name);
			find.Hide();
		}

		// The dialogs that set ControlBox before their border style (the repository and folder dialogs, the copy and
		// auto-connect options, the toolbox's creators, the Simple Scene wizard) keep their buttons inside them.
		[Fact]
		public void DialogsKeepTheirButtonsInside()
		{
			foreach (Type t in new[] { typeof(Zalrafen.Repository.FolderEdit), typeof(Zalrafen.Repository.RepositoryEdit), typeof(AdvCopyDialog),
				typeof(AutoConnectOptionsForm), typeof(ZSortCreatorForm), typeof(SwitcherCreatorForm),
				typeof(Zalrafen.Designer.Wizards.FloatArrayCreatorForm), typeof(Zalrafen.Designer.Wizards.SimpleSceneForm) })
			{
				ConstructorInfo c = t.GetConstructors(BindingFlags.Public | BindingFlags.NonPublic | BindingFlags.Instance).OrderBy(x => x.GetParameters().Length).First();
				using (var form = (Form)c.Invoke(c.GetParameters().Select(x => x.ParameterType.IsValueType ? Activator.CreateInstance(x.ParameterType) : null).ToArray()))
				{
					form.Show();
					Pump();
					foreach (Button b in form.Controls.OfType<Button>())
						Assert.True(form.ClientRectangle.Contains(b.Bounds), t.Name + "." + b.Name + " is cut off");
				}
			}
		}

		// View > Externals on a scene with one external: the view is made and lists the external's folder.
		[Fact]
		public void ExternalsWindowOpensOnTheScenesExternals()
		{
			var scene = new VScene();
			var a = new FloatValue(scene, "a");
			a.Externalized = true;
			((VPropertyDescriptor)a.Properties["Value"]).VProperty.MakeExtern();
			using (var view = new ExternalizeView())
			{
				view.Instance = scene;
				var tree = (TreeView)Field(view, "tree");
				Assert.Single(tree.Nodes);
				Assert.Single(tree.Nodes[0].Nodes);
			}
		}

		// The animation editor on a scene whose node has a property animated: the channel is selected by a click in
		// its tree, keys are added with the Add button, one is moved and given a value by typing in the Pos and Val
		// fields; the time line between the keys gives the node an interpolated value, and Space (PlayManual) plays it on.
		[Fact]
		public void AnimationEditorAddsKeysMovesOneAndPlays()
		{
			var host = new MainWindow();
			VDesigner.SetZalrafenDesigner(host);
			VDesigner.SetPropertyEditor(new PropertyEditorWindow());
			var scene = new VScene();
			var a = new Arrange(scene, "a");
			scene.MainContainer.Components.Add(a);
			var anim = new Animation(scene, "anim");
			scene.MainContainer.Components.Add(anim);
			var vpd = (VPropertyDescriptor)TypeDescriptor.GetProperties(a)["ChainOffsetX"];
			new BindToSourceHelper(new DragDropProperty(new[] { vpd }, new object[] { a }, false), null, null).BindToAnimation(anim);

			var editor = Shown(new AnimationEditor(), new Size(900, 400));
			VDesigner.SetAnimationEditor(editor);
			editor.AnimationContainer = scene.MainContainer;
			var edit = (AnimationEditControl)Field(editor, "animEdit");
			using (var bitmap = new Bitmap(edit.Width, edit.Height))
				edit.DrawToBitmap(bitmap, new Rectangle(Point.Empty, bitmap.Size));
			int row = Enumerable.Range(0, edit.Height).First(y =>
			{
				Call(edit, "OnMouseMove", new MouseEventArgs(MouseButtons.None, 0, 80, y, 0));
				return Field(Field(edit, "treeNodeDTGroup"), "Over") != null;
			});
			Call(edit, "OnMouseDown", new MouseEventArgs(MouseButtons.Left, 1, 80, row, 0));
			Call(edit, "OnMouseUp", new MouseEventArgs(MouseButtons.Left, 1, 80, row, 0));
			var add = (ToolStripButton)Field(editor, "tsKfAdd");
			edit.TimeLine = 0;
			add.PerformClick();
			edit.TimeLine = 2;
			add.PerformClick();
			var keys = ((Slice)edit.Slice)[(ChannelBase)anim.Channels.Cast<object>().Single()];
			Assert.Equal(new[] { 0.0, 2.0 }, keys.Cast<KeyFrameBase>().Select(k => k.Position));

			Call(Field(edit, "kfSelection"), "Add", keys.Cast<object>().Last());	// as a click on the key selects it
			foreach (var (field, text) in new[] { ("positionControl", "3"), ("valueControl", "10") })
			{
				var value = (AnimEditValueControl)Field(editor, field);
				Call(value, "OnMouseDown", new MouseEventArgs(MouseButtons.Left, 1, 60, 5, 0));
				Call(value, "OnMouseUp", new MouseEventArgs(MouseButtons.Left, 1, 60, 5, 0));
				var box = value.Owner.Controls.OfType<TextBox>().Single();
				box.Text = text;
				Call(box, "ProcessDialogKey", Keys.Return);
			}
			Assert.Equal(new[] { "0=0", "3=10" }, keys.Cast<SplineKeyFrameBase>().Select(k => k.Position + "=" + k.ValueY));

			// the time line moved into the animation sets the node's value there (the scene validated as a frame does)
			edit.TimeLine = 1.5;
			edit.Jump(true);
			scene.Phase_Validate(null, null);
			float atTimeLine = a.ChainOffsetX;
			Assert.InRange(atTimeLine, 0.1f, 9.9f);
			edit.PlayManual(false);
			Assert.True(((IAnimation)anim).Playing);
			// played on the machine, the value moves on from the time line towards the last key
			TestMachine.RunFrames(scene, 2);
			Assert.InRange(a.ChainOffsetX, atTimeLine + 0.01f, 10f);
			((IAnimation)anim).Stop();
			editor.FindForm().Dispose();
		}

		// The text editor on a text node's Text, handed it as the property editor's SetTextEditor hands it: what is
		// typed lands in the node as it is typed (the property asks for live update).
		[Fact]
		public void TextEditorWritesTheTypedTextIntoTheNode()
		{
			VDesigner.SetConfig(new DesignerConfig());
			var text = new BlockText(new VScene(), "text") { Text = "Hello" };
			var editor = Shown(new TextEditor(), new Size(400, 200));
			editor.UnselectText();
			VDesigner.SetTextEditor(editor);
			var pd = TypeDescriptor.GetProperties(text)["Text"];
			var attr = (TextEditorAttribute)pd.Attributes[typeof(TextEditorAttribute)];
			VDesigner.TextEditor.SelectText(attr.TextType, (s, e) => pd.SetValue(text, VDesigner.TextEditor.GetText()), text.Text, attr.LiveUpdate, text, null, false, true);

			var box = editor.Controls.Cast<Control>().SelectMany(c => c.Controls.Cast<Control>().Prepend(c)).OfType<TextBox>().Single(t => t.Visible);
			Assert.Equal("Hello", box.Text);
			box.Text = "Hello World";
			Assert.Equal("Hello World", text.Text);
			VDesigner.SetTextEditor(null);
			editor.FindForm().Dispose();
		}

		// A script node's Edit Script verb opens the script editor; Save & Close commits the edited source to the node.
		[Fact]
		public void ScriptEditorCommitsTheEditedSourceToTheNode()
		{
			VDesigner.SetZalrafenDesigner(new MainWindow());
			var script = new ScriptCSharp(new VScene(), "script");
			DesignerProjectTests.When<Zalrafen.Designer.ScriptEditor.ScriptEditorForm>(form =>
			{
				var editor = Field(form, "editor");
				var source = (QWhale.Editor.SyntaxEdit)Field(editor, "syntaxEdit");
				source.SelectionStart = source.TextLength;
				source.SelectedText = "// edited";
				var tools = (ToolStrip)Field(editor, "tools");
				Call(tools, "OnItemClicked", new ToolStripItemClickedEventArgs((ToolStripItem)Field(editor, "tsSaveAndExit")));
				// a failed save leaves the dialog open: it is taken down, so the test fails instead of waiting
				if (form.DialogResult != DialogResult.OK) form.Dispose();
			});
			CustomVerbsAttribute.Get(script).InvokeVerb(0);

			bool readOnly;
			Assert.EndsWith("// edited", ((IScriptSource)script).GetSource(ScriptSourceType.PlainText, out readOnly));
		}

		// The stage editor on the machine's renderer lists its port with the scene shown and another loaded scene;
		// dropping that scene on the port puts it there.
		[Fact]
		public void StageEditorPutsADroppedSceneOnThePort()
		{
			var shown = new VScene();
			TestMachine.RunFrames(shown, 1);
			var other = new VScene();
			var user = new DesignerSceneUser();
			user.IngestScene(other, new Uri("unsaved://memory/Other.vzs"));
			Zalrafen.Designer.Global.Renderer = TestMachine.Renderer;
			var window = Shown(new StageEditorWindow(), new Size(400, 300));
			VDesigner.SetZalrafenDesigner((MainWindow)window.FindForm());
			try
			{
				window.Renderer = TestMachine.Renderer;
				window.FullUpdate();
				for (int i = 0; i < 3; i++) Pump();	// its rebuild waits for 100 ms of quiet
				var stage = window.Controls.Cast<Control>().SelectMany(c => c.Controls.Cast<Control>().Prepend(c)).OfType<StageEditorCtrl>().Single();
				var cells = ((Array)Field(stage, "cells")).Cast<object>().ToList();
				var port = cells.Single(c => Field(c, "Type").ToString() == "Port");
				var item = cells.Select(c => Field(c, "Object")).Single(o => o != null && o.GetType().Name == "SceneItem" && ((ISceneHandle)Field(o, "scene")).Scene == other);
				var portScene = (IScenePort)Field(Field(port, "Object"), "port");
				Assert.Same(shown.SceneHandle, portScene.GetCurrentScene());

				Call(stage, "OnMouseMove", new MouseEventArgs(MouseButtons.None, 0, 14, 10, 0));
				Point at = stage.PointToScreen(new Point(14, 10));
				Call(stage, "OnDragDrop", new DragEventArgs(new DataObject(item), 0, at.X, at.Y, DragDropEffects.Move, DragDropEffects.None));
				Assert.Same(other.SceneHandle, portScene.GetCurrentScene());
				portScene.SetCurrentScene(TestMachine.Renderer, shown.SceneHandle);
				portScene.Activate(TestMachine.Renderer);
			}
			finally
			{
				window.Renderer = null;
				Zalrafen.Designer.Global.Renderer = null;
				user.ReleaseScene(other.SceneHandle);
				window.FindForm().Dispose();
			}
		}
	}
}
