using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Reflection;
using System.Runtime.InteropServices;
using System.Windows.Forms;
using Xunit;
using Zalrafen.Basics;
using Zalrafen.Config;
using Zalrafen.Designer;
using Zalrafen.Designer.Shared;
using Zalrafen.Designer.Wizards;
using Zalrafen.Import;
using Zalrafen.Kernel.IO;
using Zalrafen.Kernel.Sys;
using Zalrafen.Repository;
using DataPool = Zalrafen.Remoting2.DataPool;
using Timer = System.Windows.Forms.Timer;

namespace Zalrafen.Tests
{
	/// <summary>The Designer's project jobs as its menu handlers run them: new project, new scene, exports, model import, repositories.</summary>
	public class DesignerProjectTests : IDisposable
	{
		private readonly string dir = Path.Combine(Path.GetTempPath(), "zalrafen-designer-" + Guid.NewGuid().ToString("N"));

		public DesignerProjectTests() { Directory.CreateDirectory(dir); }

		public void Dispose() { ForgetProjects(dir); }

		/// <summary>The projects opened in <paramref name="dir"/> leave the Designer's recent projects again; the folder goes.</summary>
		internal static void ForgetProjects(string dir)
		{
			MRUProjects recent = MRUProjects.Load();
			foreach (MRUProject p in recent.Projects.Cast<MRUProject>().Where(p => p.Path.StartsWith(dir)).ToArray()) recent.Remove(p.Path);
			recent.Save();
			Directory.Delete(dir, true);
		}

		private static T Field<T>(object o, string name)
		{
			return (T)o.GetType().GetField(name, BindingFlags.NonPublic | BindingFlags.Instance).GetValue(o);
		}

		/// <summary>
		/// The shared config dialog without an owner, as the Designer's only owner (its main window) never goes: Mono's
		/// ShowDialog keeps the owner a dialog last had when it is given none, here a form an earlier test disposed.
		/// </summary>
		internal static void ForgetConfigDialogOwner()
		{
			var dialog = (Form)typeof(ConfigForm).GetField("CONFIGFORM", BindingFlags.NonPublic | BindingFlags.Static).GetValue(null);
			if (dialog != null) dialog.Owner = null;
		}

		/// <summary>What the user does in the dialog of type T (the one <paramref name="which"/> names), once it shows.</summary>
		internal static void When<T>(Action<T> user, Func<T, bool> which = null) where T : Form
		{
			var timer = new Timer { Interval = 50 };
			timer.Tick += (sender, e) =>
			{
				T dialog = Application.OpenForms.OfType<T>().FirstOrDefault(f => f.Visible && (which == null || which(f)));
				if (dialog == null) return;
				timer.Stop();
				user(dialog);
			};
			timer.Start();
		}

		/// <summary>A project opened as File, Project, Open does, on the started machine; its documents open in <paramref name="mainForm"/>'s docking manager.</summary>
		internal static ProjectManager OpenProject(string dir, Form mainForm = null)
		{
			TestMachine.Start();
			string path = Path.Combine(dir, "Demo.vzp");
			using (FileStream fs = File.Create(path))
				new ProjectFile("Demo").ToStream(fs);
			var manager = new ProjectManager(null, mainForm == null ? new DocumentManager() : new DocumentManager(mainForm));
			Assert.True(manager.OpenProject(path));
			return manager;
		}

		/// <summary>
		/// The project browser's New: the project wizard browser, with the empty project template, names the
		/// project and its folder; the project is written with its data pool folders and becomes a recent project.
		/// </summary>
		[Fact]
		public void NewProjectIsWrittenWithItsFoldersAndListedAsRecent()
		{
			When<ProjectWizardBrowser>(browser =>
			{
				var templates = Field<BarBrowser>(browser, "browser");
				templates.View.SelectedNode = templates.View.Nodes[0];
				Field<TextBox>(browser, "tbFolder").Text = dir;
				Field<TextBox>(browser, "tbName").Text = "Demo";
				Field<Button>(browser, "btOk").PerformClick();
			});
			var manager = new ProjectManager(null, null);
			Assert.True(manager.CreateProjectFromTemplate(null));

			string path = Path.Combine(dir, "Demo", "Demo.vzp");
			Assert.Equal("Demo", manager.CurrentProjectFile.Config.General.Name);
			Assert.True(File.Exists(path));
			Assert.True(Directory.Exists(Path.Combine(dir, "Demo", "User")));
			Assert.True(Directory.Exists(Path.Combine(dir, "Demo", "Scenes")));
			MRUProject recent = MRUProjects.Load().Projects.Cast<MRUProject>().Single(p => p.Path == path);
			Assert.Equal("Demo", recent.Name);
		}

		/// <summary>The project wizard browser's Ok is enabled once a template is picked after the name and folder are filled in.</summary>
		[Fact]
		public void PickingTheTemplateLastEnablesOk()
		{
			bool enabled = false;
			When<ProjectWizardBrowser>(browser =>
			{
				var templates = Field<BarBrowser>(browser, "browser");
				templates.View.SelectedNode = null; // no template yet (Mono's tree selects its first node when shown)
				Field<TextBox>(browser, "tbFolder").Text = dir;
				Field<TextBox>(browser, "tbName").Text = "Demo";
				templates.View.SelectedNode = templates.View.Nodes[0];
				enabled = Field<Button>(browser, "btOk").Enabled;
				Field<Button>(browser, "btCancel").PerformClick();
			});
			Assert.False(new ProjectManager(null, null).CreateProjectFromTemplate(null));
			Assert.True(enabled);
		}

		/// <summary>File, New Scene...: the wizard browser offers the scene wizards; the one chosen makes the scene, named as typed.</summary>
		[Fact]
		public void NewSceneOffersTheWizardsAndMakesTheSceneChosen()
		{
			ProjectManager manager = OpenProject(dir);
			VDesigner.SetRepositoryManager(new RepositoryManager(new TD.SandDock.SandDockManager(), new ToolStripMenuItem(), new ToolStripMenuItem(), new ToolStripMenuItem(), null));
			string[] offered = null;
			When<WizardBrowser>(browser =>
			{
				var list = Field<Zalrafen.Repository.VListView>(browser, "listView");
				offered = list.Items.Cast<VListViewItem>().Select(i => i.Text).ToArray();
				typeof(Zalrafen.Repository.VListView).GetMethod("SelectItem", BindingFlags.NonPublic | BindingFlags.Instance).Invoke(list, new object[] { Array.IndexOf(offered, "Simple Scene") });
				Field<TextBox>(browser, "tbName").Text = "Intro";
				Field<Button>(browser, "buttonOk").PerformClick();
			});
			// The Simple Scene wizard then shows its options; OK keeps the defaults.
			When<SimpleSceneForm>(form => Field<Button>(form, "btOk").PerformClick());
			Uri uri;
			VScene scene = manager.MakeScene(false, out uri);

			Assert.Equal(new[] { "Empty Scene", "Simple Scene" }, offered);
			Assert.Equal("unsaved://memory/Intro.vzs", uri.ToString());
			Assert.Equal(uri, scene.SceneHandle.Uri);
			Assert.Equal(new[] { "Cube", "Rotate" }, new[] { scene.Components.OfType<VCube>().Single().Name, scene.Components.OfType<Mover>().Single().Name });
		}

		/// <summary>
		/// Project, Properties as the Designer runs it (EditCurrentProjectProperties, through EditProjectProperties): each
		/// page in turn, edited by <paramref name="edit"/> (its title, the page), then the dialog closed with <paramref name="button"/>.
		/// </summary>
		private static void EditProperties(ProjectManager manager, string button, Action<string, Control> edit)
		{
			Exception failure = null;
			When<ConfigForm>(form =>
			{
				try
				{
					foreach (ListViewItem item in Field<ListView>(form, "listView1").Items.Cast<ListViewItem>().ToList())
					{
						item.Selected = true;
						edit(Field<GroupBox>(form, "gbEdit").Text, Field<Panel>(form, "panEdit").Controls[0]);
					}
				}
				catch (Exception ex) { failure = ex; }
				Field<Button>(form, button).PerformClick();
			});
			ForgetConfigDialogOwner();
			manager.EditCurrentProjectProperties();
			if (failure != null) throw failure;
		}

		private static IEnumerable<Control> Inputs(Control c)
		{
			return c.Controls.Cast<Control>().SelectMany(x => new[] { x }.Concat(Inputs(x)));
		}

		/// <summary>
		/// Project, Properties: every entry has its group and label and opens its page. What the Logo page and the
		/// Project Data page change is kept by OK and written to the .vzp; the project opened again shows it, and OK
		/// writes it again (its data item, now with the kernel's channel, still reads back). Cancel keeps the file.
		/// </summary>
		[Fact]
		public void ProjectPropertiesOpenEveryPageAndOkWritesTheirChangesToTheProject()
		{
			ProjectManager manager = OpenProject(dir);
			string path = Path.Combine(dir, "Demo.vzp");
			var pages = new List<string>();
			EditProperties(manager, "btOk", (title, page) =>
			{
				pages.Add(title + ": " + page.GetType().Name);
				List<Control> inputs = Inputs(page).ToList();
				if (page is CP_Logo)
				{
					inputs.OfType<CheckBox>().Single().Checked = true;
					inputs.OfType<ComboBox>().Single().SelectedIndex = 0;
					inputs.OfType<NumericUpDown>().Last().Value = 44;
				}
				if (page is CP_ProjectData)
				{
					inputs.OfType<ComboBox>().Single().SelectedIndex = 1;
					inputs.OfType<Button>().First().PerformClick();
				}
			});
			Assert.Equal(new[] { "Common Properties / General: CP_ProjectInfo", "Common Properties / Description: CP_ProjectDesc", "Data / Project Data: CP_ProjectData",
				"Security / Project License: CP_ProjectLicense", "Security / System Lock: CP_SystemLock", "Text / Fonts: CP_Fonts", "Text / Emojis: CP_Emojis",
				"Devices / Interaction: CP_Gestures", "Graphics / Format: DevCfgControl", "Graphics / Logo && Watermark: CP_Logo", "Graphics / Layout: CP_AdvLayout" }, pages);

			Assert.True(manager.CloseCurrentProject());
			Assert.True(manager.OpenProject(path));
			string[] items = null;
			EditProperties(manager, "btOk", (title, page) =>
			{
				if (page is CP_ProjectData) items = Inputs(page).OfType<ListBox>().Single().Items.Cast<Remoting4.SceneModel.DataItem>().Select(i => i.Name).ToArray();
				if (page is CP_Logo) Assert.True(Inputs(page).OfType<CheckBox>().Single().Checked);
			});
			Assert.Equal(new[] { "Boolean1" }, items);
			ProjectFile read;
			using (FileStream fs = File.OpenRead(path))
				read = ProjectFile.FromStream(fs, out _);
			Assert.True(read.Config.Logo.Show);
			Assert.Equal(ProjectConfig.CFG_Logo.Position.TL, read.Config.Logo.LogoPosition);
			Assert.Equal(44, read.Config.Logo.MarginV);
			Assert.IsType<Remoting4.SceneModel.Boolean>(read.Config.ProjectData.ProjectDataModel.Items.Single());

			byte[] written = File.ReadAllBytes(path);
			EditProperties(manager, "btCancel", (title, page) =>
			{
				if (page is CP_Logo) Inputs(page).OfType<CheckBox>().Single().Checked = false;
			});
			Assert.Equal(written, File.ReadAllBytes(path));
			Assert.True(manager.CurrentProjectFile.Config.Logo.Show);
		}

		/// <summary>A new scene with an axis "a" (which the licence counts as no node), saved as the project's Scenes/Axis.vzs.</summary>
		private static VScene SaveAxisScene(ProjectManager manager)
		{
			Uri memory;
			VScene scene = manager.MakeScene(true, out memory);
			scene.MainContainer.Components.Add(new Axis(scene, "a"));
			Uri uri = ZalrafenUri.FromDataPool(DataPool.Scenes, "Axis.vzs");
			Assert.True(manager.SaveScene(scene.SceneHandle, uri, false));
			manager.DesignerSceneUser.RenameScene(scene.SceneHandle, uri);
			return scene;
		}

		/// <summary>
		/// A saved scene (an axis, which the licence counts as no node) exported as each menu item names it; the
		/// presentation is read as the Presenter reads it: its manifest, then its scene out of it.
		/// </summary>
		[Fact]
		public void EachExportWritesWhatItNamesAndThePresenterReadsThePresentation()
		{
			ProjectManager manager = OpenProject(dir);
			VScene scene = SaveAxisScene(manager);
			Uri uri = scene.SceneHandle.Uri;

			manager.ExportScenePresentation(scene.SceneHandle, ZalrafenUri.FromDataPool(DataPool.PresentationFile, "Axis.vpr"), null);
			Assert.True(manager.ExportSceneArchive(scene.SceneHandle, ZalrafenUri.FromDataPool(DataPool.Archive, "Axis.vza"), null));
			Assert.True(manager.ExportRuntimeArchive(scene.SceneHandle, ZalrafenUri.FromDataPool(DataPool.Archive, "Runtime.vza"), null));
			var options = new RuntimeOptions(manager.CurrentProjectFile.Config);
			options.Process.ExitOnAnyKey = true;
			manager.ExportDirector(ZalrafenUri.FromDataPool(DataPool.Director, "Demo.vzd"), options);

			Func<string, BaseManifest> manifest = file =>
			{
				ICSharpCode.SharpZipLib.Zip.ZipFile zip;
				return Persistence.GetManifest(File.OpenRead(Path.Combine(dir, file)), out zip);
			};
			Assert.IsType<SingleSceneArchiveManifest>(manifest("Archive/Axis.vza"));
			Assert.IsType<RuntimeArchiveManifest>(manifest("Archive/Runtime.vza"));
			Assert.True(((DirectorManifest)manifest("Demo.vzd")).Options.Process.ExitOnAnyKey);

			using (FileStream fs = File.OpenRead(Path.Combine(dir, "PresentationFile", "Axis.vpr")))
			{
				Zalrafen.Kernel.IO.ZipCompression.ZFileRead zip;
				var presentation = (SingleScenePresentationManifest)Persistence.GetManifest(fs, out zip);
				var uris = (UriCollection)new VBinaryFormatter().Deserialize(zip.GetInputStream(zip.GetEntry("UriList")));
				presentation.ProjectFile.Initialize(Path.Combine(dir, "PresentationFile"), uris, zip);
				Assert.Equal(uri.ToString(), presentation.Uris.Single().ToString());
				using (Stream s = presentation.ProjectFile.UriManager.GetReadStream(presentation.Uris[0]))
				{
					// As the Presenter's runner loads it (SceneUserBase.LoadScene of the stream): the scene as published, in VBIN.
					var played = (VScene)new VBinaryFormatter("Scene").Deserialize(s);
					Assert.IsType<Axis>(played.Components["a"]);
				}
			}
		}

		/// <summary>
		/// File, Import, Archive: the scene archive that File, Export, Scene Archive wrote in one project, chosen in the
		/// archive dialog of another, is read into it; its scene stands at its place in the project, as exported.
		/// </summary>
		[Fact]
		public void ImportArchiveReadsTheDesignersSceneArchiveIntoTheProject()
		{
			string studio = Directory.CreateDirectory(Path.Combine(dir, "Studio")).FullName;
			ProjectManager exporter = OpenProject(studio);
			VScene scene = SaveAxisScene(exporter);
			Assert.True(exporter.ExportSceneArchive(scene.SceneHandle, ZalrafenUri.FromDataPool(DataPool.Archive, "Axis.vza"), null));
			exporter.UnuseScene(scene);
			Assert.True(exporter.CloseCurrentProject());

			ProjectManager manager = OpenProject(Directory.CreateDirectory(Path.Combine(dir, "Show")).FullName);
			VDesigner.SetZalrafenDesigner(new DesignerEditorsTests.MainWindow());
			When<Form>(dialog =>
			{
				dialog.ActiveControl.Text = Path.Combine(studio, "Archive", "Axis.vza");
				((Button)dialog.AcceptButton).PerformClick();
			}, dialog => dialog.Text == "Open Archive");
			Uri read = manager.ReadArchive();

			Assert.Equal(ZalrafenUri.FromDataPool(DataPool.Scenes, "Axis.vzs"), read);
			Assert.True(File.Exists(Path.Combine(dir, "Show", "Scenes", "Axis.vzs")));
			ISceneHandle imported = manager.DesignerSceneUser.LoadScene(read, manager.CurrentProjectFile.UriManager, null);
			Assert.IsType<Axis>(imported.Scene.Components["a"]);
			manager.DesignerSceneUser.ReleaseScene(imported);
		}

		/// <summary>
		/// The scene document's Import Geometry, past its file and options dialogs: the X importer with its default options.
		/// The cube's frame moves it up by 2.
		/// </summary>
		[Fact]
		public void XCubeImportsWithItsEightCorners()
		{
			var pf = new ProjectFile("Import");
			pf.Initialize(dir);
			var scene = new VScene();
			IImporter importer = new XImporter();
			Assert.True(importer.Import(ImportTests.NewDevice(), ImportTests.File("cube.x"), pf.UriManager, scene.MainContainer, null, null));

			VMesh mesh = scene.Components.OfType<VMesh>().Single();
			Assert.Equal(System.Drawing.Color.FromArgb(255, 0, 0), scene.Components.OfType<SetMaterial>().Single().Diffuse);
			var corners = new HashSet<string>();
			int version, vertices, indices, subsets;
			IntPtr v, i, s;
			using (Stream file = pf.UriManager.GetReadStream(mesh.File))
			{
				var geometry = Zalrafen.Kernel.Gfx.VEncapsulatedMesh.LoadV5(file, out version, true);
				Assert.True(Zalrafen.Kernel.Native.NativeRenderer.GetGeometry(geometry.Handle, out vertices, out indices, out subsets, out v, out i, out s));
				int stride = Zalrafen.Kernel.Native.NativeRenderer.GetGeometryStride(geometry.Handle);
				for (int k = 0; k < vertices; k++)
				{
					var p = new float[3];
					Marshal.Copy(v + k * stride, p, 0, 3);
					corners.Add(string.Join(" ", p));
				}
			}
			Assert.Equal(36, indices);
			Assert.Equal(new[] { "-1 1 -1", "-1 1 1", "-1 3 -1", "-1 3 1", "1 1 -1", "1 1 1", "1 3 -1", "1 3 1" }, corners.OrderBy(c => c, StringComparer.Ordinal));
		}

		/// <summary>
		/// The repository server (stubs/RepositoryServer) on a port of this machine: a repository created there is
		/// opened from the Designer's repository manager by its URL; its browser adds and changes a folder (the
		/// folder dialog), an item goes in and out, and while a second client holds the lock, changes are refused.
		/// A repository whose name has a space opens by its URL too.
		/// </summary>
		[Fact]
		public void RemoteRepositoryIsCreatedFilledAndLockedAgainstASecondClient()
		{
			int port = TestMachine.FreeTcpPort();
			string exe = Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "Zalrafen.RepositoryServer.exe");
			Process server = Process.Start(new ProcessStartInfo(Process.GetCurrentProcess().MainModule.FileName, "\"" + exe + "\" \"" + Path.Combine(dir, "Server") + "\" " + port) { UseShellExecute = false, RedirectStandardOutput = true });
			try
			{
				Assert.StartsWith("Repositories of", server.StandardOutput.ReadLine());
				RemoteRepFileStorage.Create(new Uri("tcp://localhost:" + port + "/Repositories"), "Assets", "shared art", null);
				Zalrafen.Designer.Global.ProjectManager = OpenProject(dir);
				var form = new Form();
				var dock = new TD.SandDock.SandDockManager { DockSystemContainer = form, OwnerForm = form };
				var repositories = new RepositoryManager(dock, new ToolStripMenuItem(), new ToolStripMenuItem(), new ToolStripMenuItem(), null);
				var url = new Uri("tcp://localhost:" + port + "/Repositories?name=Assets");
				repositories.OpenRepository(RepositoryBookmark.FromUri(url));
				RepositoryControl browser = dock.GetDockControls().OfType<DockedRepository>().Single().RepositoryControl;

				When<FolderEdit>(edit => { edit.FolderName = "Logos"; Field<Button>(edit, "btOk").PerformClick(); });
				browser.AddFolder(browser.Repository.Root, "Tab");
				RepItem item = browser.Repository.AddItem(RepItemType.Data, browser.Repository.Root.Items["Logos"], "Bug", "corner bug", null, null, null, 1, RepToolboxCategory.Geometry, null, "SceneInfo", "tag", new byte[] { 7, 8 });
				When<FolderEdit>(edit => { edit.FolderHint = "channel logos"; Field<Button>(edit, "btOk").PerformClick(); });
				browser.ChangeFolder(browser.Repository.Root.Items["Logos"]);

				Zalrafen.Repository.Repository other = RemoteRepFileStorage.Open(url);
				RepItem seen = other.Root.Items["Logos"].Items["Bug"];
				Assert.Equal("channel logos", other.Root.Items["Logos"].Hint);
				using (Stream data = other.GetDataReader(seen))
				{
					var bytes = new byte[4];
					Assert.Equal(2, data.Read(bytes, 0, 4));
					Assert.Equal(new byte[] { 7, 8 }, bytes.Take(2));
				}
				other.BeginUpdate();
				var refused = Assert.Throws<RepositoryException>(() => browser.Repository.DeleteItem(browser.Repository[item.ID]));
				Assert.Contains("locked", refused.Message);
				other.EndUpdate();

				browser.Repository.DeleteItem(browser.Repository[item.ID]);
				browser.DeleteFolder(browser.Repository.Root.Items["Logos"]);
				Assert.Empty(RemoteRepFileStorage.Open(url).Root.Items);
				Assert.Empty(Directory.GetFiles(Path.Combine(dir, "Server", "Assets", "Data")));

				// a name with a space, as the URL escapes it
				RemoteRepFileStorage.Create(new Uri("tcp://localhost:" + port + "/Repositories"), "Shared Art", null, null);
				Assert.Equal("Shared Art", RemoteRepFileStorage.Open(new Uri("tcp://localhost:" + port + "/Repositories?name=Shared Art")).Name);
			}
			finally
			{
				server.Kill();
				server.WaitForExit();
			}
		}

		/// <summary>The project preferences' Ok with the name emptied keeps the dialog open; the name typed then is kept.</summary>
		[Fact]
		public void PreferencesOkWithEmptyNameKeepsTheDialogOpen()
		{
			var project = new ProjectFile("Demo");
			DialogResult afterEmpty = DialogResult.OK;
			When<ProjectPrefForm>(form =>
			{
				Field<TextBox>(form, "tbName").Text = " ";
				Field<Button>(form, "btOk").PerformClick();
				afterEmpty = form.DialogResult;
				Field<TextBox>(form, "tbName").Text = "Show";
				Field<Button>(form, "btOk").PerformClick();
			});
			Assert.True(new ProjectPrefForm().Edit(null, project));
			Assert.Equal(DialogResult.None, afterEmpty);
			Assert.Equal("Show", project.Config.General.Name);
		}

		/// <summary>The project preferences' Ok on a project without an icon, or after Remove, leaves it without one.</summary>
		[Fact]
		public void PreferencesOkKeepsAProjectWithoutAnIconWithoutOne()
		{
			var project = new ProjectFile("Demo");
			When<ProjectPrefForm>(form => Field<Button>(form, "btOk").PerformClick());
			new ProjectPrefForm().Edit(null, project);
			Assert.Null(project.Config.General.Icon);
		}

		/// <summary>The project preferences show the project's culture, and the culture picked there is the project's after Ok.</summary>
		[Fact]
		public void PreferencesShowAndKeepTheProjectCulture()
		{
			var project = new ProjectFile("Demo");
			project.Config.Culture.Culture = Zalrafen.Kernel.VCultureInfo.InvariantCulture;
			object shown = null;
			When<ProjectPrefForm>(form =>
			{
				var cultures = Field<ComboBox>(form, "cbCulture");
				shown = cultures.SelectedItem;
				cultures.SelectedIndex = cultures.Items.Count - 1;
				Field<Button>(form, "btOk").PerformClick();
			});
			new ProjectPrefForm().Edit(null, project);
			Assert.Same(Zalrafen.Kernel.VCultureInfo.InvariantCulture, shown);
			Assert.Same(Zalrafen.Kernel.VCultureInfo.GetCultures().Last(), project.Config.Culture.Culture);
		}
	}
}
