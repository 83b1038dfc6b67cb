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
		internal class MainWindow : Form, IZalrafenDesigner, IDialogs
		{
			public DialogResult EditDataViaPropertyEditor(string caption, object data) { return PropEditDialog.ShowDialog(this, caption, data); }
			public void DoApplicationEvents() { Application.DoEvents(); }
			public Form MainForm { get { return this; } }
			public void SetWindowVisibility(DesignerWindow window, bool visible) { }
			public bool GetWindowVisibility(DesignerWindow window) { return true; }
			public bool ToggleWindowVisibility(DesignerWindow window) { return true; }
			public IDocumentManager DocumentManager { get { return null; } }
			public void UpdateEditMenu(IEditMenuWindow sender) { }
			public bool ShowUriCollectionForm(string title, UriCollection uriColl, UriCollectionFormSizes showSizes, bool zalrafenOnly, bool exporting) { return false; }
			public UriManager UriManager { get { return null; } }
			public SandDockManager DockingManager { get; set; }
			bool IZalrafenDesigner.ProcessCmdKey(ref Message msg, Keys keyData) { return false; }
			public void DockControlActivated(DockControl dockControl) { }
			public IDocument ActiveDocument { get { return null; } }
			public int GetMonitorCounter(VMethod vMethod) { return 0; }
			public int GetMonitorCounter(VEvent vEvent) { return 0; }
		}

		/// <summary>LicInfo's edition, set as a passed licence check leaves it (the tests start behind that check).</summary>
		internal static readonly FieldInfo LicInfoEdition = typeof(Zalrafen.License.LicInfo).GetField("edition", BindingFlags.NonPublic | BindingFlags.Static);

		internal static object Field(object o, string name)
		{
			for (Type t = o.GetType(); ; t = t.BaseType)
			{
				FieldInfo f = t.GetField(name, BindingFlags.NonPublic | BindingFlags.Public | BindingFlags.Instance | BindingFlags.DeclaredOnly);
				if (f != null) return f.GetValue(o);
			}
		}

		internal static object Call(object o, string name, params object[] args) =>
			o.GetType().GetMethod(name, BindingFlags.NonPublic | BindingFlags.Instance | BindingFlags.Public).Invoke(o, args);

		static void Pump() { for (int i = 0; i < 10; i++) { Application.DoEvents(); System.Threading.Thread.Sleep(10); } }

		internal static T Shown<T>(T control, Size size) where T : Control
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

		/// <summary>The editors a scene document asks for, as Mainform's Initialize* methods set them, and the started machine's renderer.</summary>
		static VToolBox SceneDocumentEditors(MainWindow host)
		{
			VDesigner.SetZalrafenDesigner(host);
			VDesigner.SetDialogs(host);
			VDesigner.SetPropertyEditor(new PropertyEditorWindow());
			VDesigner.SetAnimationEditor(new AnimationEditor());
			VDesigner.SetDynamicHint(new HintBox());
			Zalrafen.Designer.Global.Renderer = TestMachine.Start();
			return ToolboxTests.CreateToolBox();
		}

		// The scene document on a new scene, made as the document manager makes it (its constructor reads the edition
		// that a passed licence check leaves): a toolbox item dropped on a tree row is linked below it; a row selected
		// with a click enables Paste after Cut; Import Geometry of an OBJ, past its file and options dialogs, links the
		// OBJ's group with its mesh below the selected node; undoing the cut and then the drop takes the drop back.
		[Fact]
		public void SceneDocumentTreeTakesToolboxDropsCutPasteAndImportedGeometry()
		{
			string dir = Directory.CreateDirectory(Path.Combine(Path.GetTempPath(), "zalrafen-scenedoc-" + Guid.NewGuid().ToString("N"))).FullName;
			var host = new MainWindow();
			VToolBox toolBox = SceneDocumentEditors(host);
			Zalrafen.Designer.Global.ProjectManager = DesignerProjectTests.OpenProject(dir);
			Zalrafen.Import.ImportManager.Initialize();
			Uri uri;
			VScene scene = Zalrafen.Designer.Global.ProjectManager.MakeScene(true, out uri);
			FieldInfo edition = LicInfoEdition;
			edition.SetValue(null, Zalrafen.License.LicEdition.Professional);
			SceneDocument2 doc;
			try { doc = new SceneDocument2(); }
			finally { edition.SetValue(null, Zalrafen.License.LicEdition.None); }
			doc.DocumentUri = uri;
			doc.DocumentInstance = scene;
			doc.Show();
			Pump();
			var tree = (HieraryEditor)Field(doc, "treeEdit");
			((TD.SandDock.DockControl)Field(doc, "dockedTree")).Activate();	// the edit menu goes to the tree pane
			var root = (VLinkable)scene.MainContainer.Root;
			// rows are 20 pixels high from y = 4: the root, then the nodes below it
			Action<int, Type> drop = (row, type) =>
			{
				Point at = tree.PointToScreen(new Point(40, 14 + 20 * row));
				var e = new DragEventArgs(new DataObject(new VToolBoxDragDropItem(toolBox.GetAllItems().Single(i => i.ItemType == type))), 0, at.X, at.Y, DragDropEffects.Copy, DragDropEffects.None);
				foreach (string step in new[] { "OnDragEnter", "OnDragOver", "OnDragDrop" }) Call(tree, step, e);
				Pump();
			};
			try
			{
				drop(0, typeof(Axis));
				var axis = (Axis)root.LinkLists[0].Cast<VLink>().Single().Target;
				drop(1, typeof(VCube));
				Assert.IsType<VCube>(axis.Out.Cast<VLink>().Single().Target);
				Call(tree, "OnMouseDown", new MouseEventArgs(MouseButtons.Left, 1, 60, 54, 0));
				doc.Cut();
				Assert.Empty(axis.Out);
				Call(tree, "OnMouseDown", new MouseEventArgs(MouseButtons.Left, 1, 40, 34, 0));
				Assert.True(doc.CanPaste);

				DesignerProjectTests.When<Form>(dialog =>
				{
					// Mono's dialog starts in ~/Desktop, which this machine lacks: it is moved to My Computer first
					Call(dialog.Controls.Cast<Control>().SelectMany(c => c.Controls.Cast<Control>()).First(c => c.Text == "My Computer"), "OnClick", EventArgs.Empty);
					dialog.ActiveControl.Text = ImportTests.File("quad.obj");
					((Button)dialog.AcceptButton).PerformClick();
				}, dialog => dialog.Text == "Import Geometry");
				DesignerProjectTests.When<PropEditDialog>(options => ((Button)options.AcceptButton).PerformClick());
				Call(doc, "biFile_Click", Field(doc, "miFileImportGeometry"), EventArgs.Empty);
				var quad = (VLinkableContainer)axis.Out.Cast<VLink>().Single().Target;
				Assert.Equal("quad", quad.Name);
				Assert.Single(quad.Components.OfType<VMesh>());

				doc.Undo();
				doc.Undo();
				var before = (VLinkable)((VScene)doc.DocumentInstance).MainContainer.Root;
				Assert.Empty(((Axis)before.LinkLists[0].Cast<VLink>().Single().Target).Out);
			}
			finally
			{
				doc.Dispose();
				host.Dispose();
				VDesigner.SetZalrafenDesigner(null);
				Zalrafen.Designer.Global.ProjectManager = null;
				Zalrafen.Designer.Global.Renderer = null;
				DesignerProjectTests.ForgetProjects(dir);
			}
		}

		// File > New Scene, a node dropped on the document's tree, Edit > Undo, then File > Save: the name typed in the
		// Save Scene dialog binds the document to the saved file, which, closed and loaded again, holds the scene.
		[Fact]
		public void SceneDocumentSavedAfterUndoIsBoundToTheSavedFile()
		{
			string dir = Directory.CreateDirectory(Path.Combine(Path.GetTempPath(), "zalrafen-undosave-" + Guid.NewGuid().ToString("N"))).FullName;
			var host = new MainWindow();
			host.DockingManager = new SandDockManager { DockSystemContainer = host, OwnerForm = host };
			VToolBox toolBox = SceneDocumentEditors(host);
			ProjectManager manager = Zalrafen.Designer.Global.ProjectManager = DesignerProjectTests.OpenProject(dir, host);
			FieldInfo edition = LicInfoEdition;
			edition.SetValue(null, Zalrafen.License.LicEdition.Professional);
			try
			{
				var doc = (SceneDocument2)manager.NewScene(true);
				host.Show();
				Pump();
				var tree = (HieraryEditor)Field(doc, "treeEdit");
				Point at = tree.PointToScreen(new Point(40, 14));
				var e = new DragEventArgs(new DataObject(new VToolBoxDragDropItem(toolBox.GetAllItems().Single(i => i.ItemType == typeof(Axis)))), 0, at.X, at.Y, DragDropEffects.Copy, DragDropEffects.None);
				foreach (string step in new[] { "OnDragEnter", "OnDragOver", "OnDragDrop" }) Call(tree, step, e);
				doc.Undo();
				DesignerProjectTests.When<Form>(dialog =>
				{
					dialog.ActiveControl.Text = Path.Combine(dir, "Scenes", "DocScene.vzs");
					((Button)dialog.AcceptButton).PerformClick();
				}, dialog => dialog.Text == "Save Scene");
				Call(doc, "biFile_Click", Field(doc, "cmdFileSave"), EventArgs.Empty);

				Uri saved = ZalrafenUri.FromDataPool(Zalrafen.Remoting2.DataPool.Scenes, "DocScene.vzs");
				Assert.Equal(saved, doc.DocumentUri);
				Assert.Equal(saved, ((VScene)doc.DocumentInstance).SceneHandle.Uri);
				Assert.Equal("DocScene", doc.TabbedDocument.Text);
				Assert.True(manager.DocumentManager.CloseDocument(saved, false));
				var loaded = (VScene)manager.LoadScene(saved).DocumentInstance;
				Assert.Empty(((VLinkable)loaded.MainContainer.Root).LinkLists[0]);
			}
			finally
			{
				manager.DocumentManager.CloseAllDocuments(false);
				edition.SetValue(null, Zalrafen.License.LicEdition.None);
				host.Dispose();
				VDesigner.SetZalrafenDesigner(null);	// the dialogs of later tests take no disposed owner
				Zalrafen.Designer.Global.ProjectManager = null;
				Zalrafen.Designer.Global.Renderer = null;
				DesignerProjectTests.ForgetProjects(dir);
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
			FieldInfo edition = LicInfoEdition;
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
				VDesigner.SetZalrafenDesigner(null);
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
				DesignerProjectTests.ForgetConfigDialogOwner();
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

		// The scene document's Keywords dialog, shown again with no repository open (empty source lists) after a use
		// with one: OK returns the keywords passed in this time, not the rows left from the use before.
		[Fact]
		public void KeywordsDialogWithNoRepositoryReturnsTheKeywordsPassedIn()
		{
			var first = new System.Collections.Specialized.StringCollection { "old" };
			var sources = new[] { new System.Collections.Specialized.StringCollection { "shared" } };
			DesignerProjectTests.When<KeywordsForm>(form => ((Button)Field(form, "btOk")).PerformClick());
			Assert.Equal(new[] { "old" }, KeywordsForm.ShowDialog(null, first, new[] { "Repository" }, new object[] { null }, sources).Cast<string>());

			var next = new System.Collections.Specialized.StringCollection { "new" };
			DesignerProjectTests.When<KeywordsForm>(form => ((Button)Field(form, "btOk")).PerformClick());
			Assert.Equal(new[] { "new" }, KeywordsForm.ShowDialog(null, next, new string[0], new object[0], new System.Collections.Specialized.StringCollection[0]).Cast<string>());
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

		// The animation editor on an Arrange's ChainOffsetX, bound to an animation as a property dragged onto it is
		// bound, the channel's row clicked; keys added with the Add button at 0 and at lastKey, and the last one selected.
		static (AnimationEditor editor, AnimationEditControl edit, VScene scene, Animation anim, Arrange a, KeyFrameCollection keys) AnimationEditorOnAChannel(double lastKey)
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
			edit.TimeLine = lastKey;
			add.PerformClick();
			var keys = edit.Slice[(ChannelBase)anim.Channels.Cast<object>().Single()];
			Call(Field(edit, "kfSelection"), "Add", keys.Cast<object>().Last());	// as a click on the key selects it
			return (editor, edit, scene, anim, a, keys);
		}

		// A click in the animation editor's Pos or Val field, the text typed and Enter.
		static void TypeInto(AnimationEditor editor, string field, string text)
		{
			var value = (AnimEditValueControl)Field(editor, field);
			Call(value, "OnMouseDown", new MouseEventArgs(MouseButtons.Left, 1, 60, 5, 0));
			Call(value, "OnMouseUp", new MouseEventArgs(MouseButtons.Left, 1, 60, 5, 0));
			var box = value.Owner.Controls.OfType<TextBox>().Single();
			box.Text = text;
			Call(box, "ProcessDialogKey", Keys.Return);
		}

		// The animation editor on a scene whose node has a property animated: the channel is selected by a click in
		// its tree, keys are added with the Add button, one is moved and given a value by typing in the Pos and Val
		// fields; the time line between the keys gives the node an interpolated value, and Space (PlayManual) plays it on.
		[Fact]
		public void AnimationEditorAddsKeysMovesOneAndPlays()
		{
			var (editor, edit, scene, anim, a, keys) = AnimationEditorOnAChannel(2);
			Assert.Equal(new[] { 0.0, 2.0 }, keys.Cast<KeyFrameBase>().Select(k => k.Position));

			TypeInto(editor, "positionControl", "3");
			TypeInto(editor, "valueControl", "10");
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

		// The Add button with the time line a few millionths after the last key adds no second key there.
		[Fact]
		public void AnimationEditorAddsNoKeyJustAfterTheLastOne()
		{
			var (editor, edit, _, _, _, keys) = AnimationEditorOnAChannel(2);
			edit.TimeLine = 2.000004;
			((ToolStripButton)Field(editor, "tsKfAdd")).PerformClick();
			Assert.Equal(new[] { 0.0, 2.0 }, keys.Cast<KeyFrameBase>().Select(k => k.Position));
			editor.FindForm().Dispose();
		}

		// Create State Mark > New State at 2 between keys at 0 and 4 makes a state holding the channel's value there
		// and marks it; the drop-down's entry of that state marks it at 3 as well, its key taking the state's value.
		[Fact]
		public void AnimationEditorMarksANewStateAndMarksItAgain()
		{
			var (editor, edit, _, anim, _, keys) = AnimationEditorOnAChannel(4);
			TypeInto(editor, "valueControl", "8");
			edit.TimeLine = 2;
			((ToolStripMenuItem)Field(editor, "tsCreateSMNew")).PerformClick();
			var state = anim.Logic.States.Cast<State>().Single();
			Assert.Equal(4f, (float)state.Values[keys.Channel], 3);

			edit.TimeLine = 3;
			var menu = (ToolStripDropDownButton)Field(editor, "tsCreateStateMark");
			menu.ShowDropDown();
			menu.DropDownItems[3].PerformClick();
			Assert.Equal(new[] { 2.0, 3.0 }, state.Marks.Select(m => m.Position));
			Assert.Equal(4f, (float)keys.Cast<KeyFrameBase>().Single(k => k.Position == 3).GetValue(), 3);
			editor.FindForm().Dispose();
		}

		// Edit Custom Model on an expression node: Add > Float proposes "Float1", and Enter on it unchanged adds that
		// input; the next proposal, left with Escape, leaves no row behind and adds nothing.
		[Fact]
		public void CustomModelEditorAddsTheProposedInputAndDropsAnEscapedOne()
		{
			var window = Shown(new PropertyEditorWindow(), new Size(400, 600));
			VDesigner.SetZalrafenDesigner((MainWindow)window.FindForm());
			var expr = new ExprFloatDynamic(new VScene(), "expr");
			window.SetSelectedObjects(new object[] { expr }, false);
			var rows = new System.Collections.Generic.List<string>();
			DesignerProjectTests.When<CMEditForm>(form =>
			{
				var tree = (Syncfusion.Windows.Forms.Tools.TreeViewAdv)Field(form, "tree");
				var add = ((ToolStripDropDownItem)Field(form, "tiAddInputProp")).DropDownItems[0];
				foreach (Keys key in new[] { Keys.Enter, Keys.Escape })
				{
					add.PerformClick();
					var box = tree.Controls.OfType<TextBox>().Single(t => t.Visible);
					rows.Add(box.Text);
					// the key as the box's window procedure hands it on
					var args = new object[] { Message.Create(box.Handle, 0x100, (IntPtr)key, IntPtr.Zero) };
					Call(box, "ProcessKeyMessage", args);
				}
				Func<System.Collections.IEnumerable, System.Collections.Generic.IEnumerable<TreeNode>> all = null;
				all = nodes => nodes.Cast<TreeNode>().SelectMany(n => all(n.Nodes).Prepend(n));
				rows.AddRange(all(tree.Nodes).Select(n => n.Text));
				form.Close();
			});
			((ToolStripItem)Field(window, "tsCustomModel")).PerformClick();
			Assert.Equal(new[] { "Float1", "Float2", "Arguments", "A", "B", "C", "D", "Float1" }, rows);
			Assert.NotNull(TypeDescriptor.GetProperties(expr)["Float1"]);
			Assert.Null(TypeDescriptor.GetProperties(expr)["Float2"]);
			VDesigner.SetZalrafenDesigner(null);
			window.FindForm().Dispose();
		}

		// Renderer > Playout on the machine's renderer showing a scene: Start Capture with the dialog's defaults arms,
		// starts and stops a capture; Playout to an image sequence hands RenderToDisk that span in the renderer's frames,
		// which its licence check then ends.
		[Fact]
		public void PlayoutCapturesWithTheDefaultsAndHandsTheSpanInRendererFrames()
		{
			var scene = new VScene();
			TestMachine.RunFrames(scene, 100);
			Zalrafen.Designer.Global.Renderer = TestMachine.Renderer;
			var form = new PlayoutForm();
			ulong[] frames = null;
			Action<int, string, string, Guid> log = (level, module, message, source) =>
			{
				var r2d = typeof(Zalrafen.Kernel.Gfx.RenderToDisk).GetField("Singleton", BindingFlags.NonPublic | BindingFlags.Static).GetValue(null);
				if (module == "R2D_Module") frames = new[] { "R2DPrepareStart", "R2DFrameStart", "R2DFrameStop" }.Select(f => (ulong)Field(r2d, f)).ToArray();
			};
			try
			{
				form.Show();
				Pump();
				var capture = (Button)Field(form, "btRecordStart");
				foreach (int wait in new[] { 100, 200, 0 })
				{
					capture.PerformClick();
					System.Threading.Thread.Sleep(wait);
				}
				var config = (PlayoutConfig)Field(form, "config");
				Assert.Equal(PlayoutImageFormat.TIF, config.ImageFormat);
				((System.Windows.Forms.TabControl)Field(form, "outTabs")).SelectedTab = (System.Windows.Forms.TabPage)Field(form, "outTabImageSeq");
				DesignerProjectTests.When<Form>(dialog =>
				{
					((FolderBrowserDialog)Field(form, "folderBrowserDialog")).SelectedPath = Path.GetTempPath();
					dialog.DialogResult = DialogResult.OK;
				}, f => f.GetType().Name == "DialogForm");
				VLog.MessageHandler += log;
				((Button)Field(form, "btPlayout")).PerformClick();
				// armed 0.1 s before it started, and started 0.2 s (and the folder dialog) before the renderer's frame now,
				// at the renderer's 50 frames a second
				ulong now = TestMachine.Renderer.ClusterFrameCounter;
				Assert.InRange(frames[1] - frames[0], 5ul, 7ul);
				Assert.InRange(now - frames[1], 10ul, 100ul);
				Assert.Equal(frames[1] + (ulong)Math.Ceiling(config.CapturedTime * config.FPS), frames[2]);
			}
			finally
			{
				VLog.MessageHandler -= log;
				TestMachine.Renderer.CurrentItemChanged -= (EventHandler)Delegate.CreateDelegate(typeof(EventHandler), form, "RenderItems_CurrentItemChanged");
				Zalrafen.Designer.Global.Renderer = null;
				form.Dispose();
			}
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

		// The texture generator's preview, seamless, with a 2x2 image zoomed to 0.1 (tiles 0 pixels wide): panning and
		// painting end instead of looping for ever.
		[Fact]
		public void ImageViewerSeamlessWithZeroWideTilesPansAndPaints()
		{
			var paint = System.Threading.Tasks.Task.Run(() =>
			{
				var viewer = new Zalrafen.Designer.Wizards.VImageViewer { Size = new Size(50, 40), Seamless = true,
					Image = new Atalasoft.Imaging.AtalaImage(2, 2, Atalasoft.Imaging.PixelFormat.Pixel24bppBgr), Zoom = 0.1 };
				viewer.PanPosition = new Point(-5, 60);
				using (var bitmap = new Bitmap(50, 40))
					viewer.DrawToBitmap(bitmap, new Rectangle(0, 0, 50, 40));
			});
			Assert.True(paint.Wait(20000), "the viewer loops for ever");
		}

		// The scene document's shortcut tree, longer than its window: a click on the scroll bar's arrow (a line) and then on
		// its track (a page) each move the rows up.
		[Fact]
		public void TreeViewScrollBarArrowAndTrackMoveTheRows()
		{
			var tree = new Zalrafen.Repository.VTreeView { Size = new Size(100, 50) };
			tree.BeginInit();
			tree.EndInit();
			for (int i = 0; i < 20; i++)
				tree.Nodes.Add("Shortcut " + i);
			using (var bitmap = new Bitmap(100, 50))
				tree.DrawToBitmap(bitmap, new Rectangle(0, 0, 100, 50));
			MethodInfo wndProc = typeof(Control).GetMethod("WndProc", BindingFlags.NonPublic | BindingFlags.Instance);

			wndProc.Invoke(tree, new object[] { Message.Create(tree.Handle, 0x115, (IntPtr)1, IntPtr.Zero) });
			int line = ((Point)Field(tree, "panPosition")).Y;
			wndProc.Invoke(tree, new object[] { Message.Create(tree.Handle, 0x115, (IntPtr)3, IntPtr.Zero) });
			Assert.True(line < 0, "a line down moves nothing");
			Assert.True(((Point)Field(tree, "panPosition")).Y < line, "a page down moves nothing");
			tree.Dispose();
		}

		// A query's SQL opened in the script editor: Compile (menu and toolbar button alike) stays off, as SQL is not test-compiled.
		[Fact]
		public void ScriptEditorOffersNoCompileForSql()
		{
			var editor = Shown(new Zalrafen.Designer.ScriptEditor.ScriptEditorControl(), new Size(600, 400));
			try
			{
				editor.ScriptSource = new Zalrafen.Data.DBQuery(new VScene(), "query");
				Assert.False(((ToolStripItem)Field(editor, "miFileCompile")).Enabled);
				Assert.False(((ToolStripItem)Field(editor, "tsCompile")).Enabled);
			}
			finally { editor.FindForm().Dispose(); }
		}
	}
}
