using System;
using System.IO;
using System.Linq;
using System.Reflection;
using System.Text.RegularExpressions;
using System.Windows.Forms;
using ICSharpCode.SharpZipLib.Zip;
using Xunit;
using Zalrafen.Basics;
using Zalrafen.Designer;
using Zalrafen.Kernel;
using Zalrafen.Kernel.CModel;
using Zalrafen.Kernel.Gfx;
using Zalrafen.Kernel.IO;
using Zalrafen.Kernel.Sys;

namespace Zalrafen.Tests
{
	/// <summary>Scene and project files: the project's .vzp, the scene's .vzs, the Presenter's .vpr.</summary>
	public class ProjectFilesTests : IDisposable
	{
		private readonly string dir = Path.Combine(Path.GetTempPath(), "zalrafen-files-" + Guid.NewGuid().ToString("N"));

		public ProjectFilesTests() { Directory.CreateDirectory(dir); }

		public void Dispose() { DesignerProjectTests.ForgetProjects(dir); }

		[Fact]
		public void NewProjectIsWrittenToItsVzpAndOpensAgainWithItsSettings()
		{
			// The user fills the create project wizard and goes through its pages to Finish.
			DesignerProjectTests.When<CreateProjectWizard>(wizard =>
			{
				Func<string, Control> field = name => (Control)typeof(CreateProjectWizard).GetField(name, BindingFlags.NonPublic | BindingFlags.Instance).GetValue(wizard);
				field("tbProjectName").Text = "Demo";
				field("tbAuthor").Text = "Ann";
				field("tbFolder").Text = dir;
				for (int i = 0; i < 10 && wizard.Visible; i++)
					((Button)field("bNext")).PerformClick();
			});
			var manager = new ProjectManager(null, null);
			Assert.True(manager.CreateProject(null));

			ProjectFile created = manager.CurrentProjectFile;
			Assert.True(File.Exists(Path.Combine(dir, "Demo", "Demo.vzp")));
			Assert.Equal("Demo", created.Config.General.Name);
			Assert.Equal("Ann", created.Config.General.Author);
			Assert.NotNull(created.Config.ProjectData.ProjectDataModel);
			var again = new ProjectManager(null, null);
			Assert.True(again.OpenProject(Path.Combine(dir, "Demo", "Demo.vzp")));
			Func<ProjectFile, string> settings = p => Regex.Replace(p.ToXML(), "GenerationID=\"[^\"]*\"", "");
			Assert.Equal(settings(created), settings(again.CurrentProjectFile));
		}

		/// <summary>The wizard's rendering page: 16:10 chosen is the size (Format) of the written project.</summary>
		[Fact]
		public void NewProjectKeepsTheSizeChosenInTheWizard()
		{
			DesignerProjectTests.When<CreateProjectWizard>(wizard =>
			{
				Func<string, Control> field = name => (Control)typeof(CreateProjectWizard).GetField(name, BindingFlags.NonPublic | BindingFlags.Instance).GetValue(wizard);
				field("tbProjectName").Text = "Wide";
				field("tbFolder").Text = dir;
				((Button)field("bNext")).PerformClick();
				((RadioButton)field("rAspect_16_10")).PerformClick();
				for (int i = 0; i < 10 && wizard.Visible; i++)
					((Button)field("bNext")).PerformClick();
			});
			Assert.True(new ProjectManager(null, null).CreateProject(null));

			var written = new ProjectManager(null, null);
			Assert.True(written.OpenProject(Path.Combine(dir, "Wide", "Wide.vzp")));
			var format = written.CurrentProjectFile.Config.Format;
			Assert.Equal(new[] { 1680, 1050 }, new[] { format.Width, format.Height });
		}

		/// <summary>A project file written by version 3 is read as version 3, so the font upgrade of older projects runs.</summary>
		[Fact]
		public void ProjectFileIsReadWithTheVersionThatWroteIt()
		{
			string xml = new Regex(" Version=\"[^\"]*\"").Replace(new ProjectFile("Demo").ToXML(), " Version=\"3.2.0.0\"", 1);
			Version version;
			using (var stream = new MemoryStream(System.Text.Encoding.UTF8.GetBytes(xml)))
				ProjectFile.FromStream(stream, out version);
			Assert.Equal(new Version(3, 2, 0, 0), version);
		}

		/// <summary>A binary project file whose culture is the machine's reads back with the machine's culture.</summary>
		[Fact]
		public void ProjectCultureOfTheMachineIsReadBack()
		{
			var pf = new ProjectFile("Demo");
			VCultureInfo machine = VCultureInfo.GetVCultureInfo("Machine");
			pf.Config.Culture.Culture = machine;
			var stream = new MemoryStream();
			IOUtils.Serialize(stream, pf);
			Assert.Same(machine, ProjectFile.FromStream(new MemoryStream(stream.ToArray()), out _).Config.Culture.Culture);
		}

		/// <summary>
		/// Two axes (the licence counts no axis as a node), the second's X bound to the first's, saved as the Designer
		/// saves a scene: taken in by its scene user, then SaveDesignerScene.
		/// </summary>
		private Uri SaveScene(ProjectFile pf)
		{
			TestMachine.Start();
			pf.Initialize(dir);
			var scene = new VScene();
			var a = new Axis(scene, "a");
			var b = new Axis(scene, "b");
			a.PositionX = 2.5f;
			a.RotationZ = 30f;
			VBinding.BindProperty(a, "PositionX", b, "PositionX");
			var uri = new Uri(Path.Combine(dir, "scene.vzs"));
			var user = new DesignerSceneUser();
			user.IngestScene(scene, uri);
			user.SaveDesignerScene(scene.SceneHandle, uri, pf.UriManager, null, null);
			user.ReleaseScene(scene.SceneHandle);
			return uri;
		}

		[Fact]
		public void SavedSceneLoadsBackTheSameInTheDesignersAndThePresentersFolder()
		{
			var pf = new ProjectFile("Demo");
			Uri uri = SaveScene(pf);
			var user = new DesignerSceneUser();
			ISceneHandle loaded = user.LoadScene(uri, pf.UriManager, null);
			Assert.Equal("2.5 30 2.5 7", SceneReader.Values(loaded.Scene));
			user.ReleaseScene(loaded);

			// The runner may shadow-copy the tests: their folder is the one the code base names.
			string tests = Path.GetDirectoryName(new Uri(typeof(SceneReader).Assembly.CodeBase).LocalPath);
			string presenter = Path.Combine(tests, "..", "..", "..", "..", "DorlaRo", "bin", Path.GetFileName(tests));
			AppDomain domain = AppDomain.CreateDomain("Presenter", null, new AppDomainSetup { ApplicationBase = Path.GetFullPath(presenter) });
			try
			{
				var reader = (SceneReader)domain.CreateInstanceFromAndUnwrap(Path.Combine(tests, "Zalrafen.Tests.dll"), typeof(SceneReader).FullName);
				Assert.Equal("2.5 30 2.5 7", reader.Read(uri.LocalPath));
			}
			finally
			{
				AppDomain.Unload(domain);
			}
		}

		/// <summary>
		/// A scene read from a stream leaves the stream to its reader (the scene manager's using closes it): the archive
		/// the read opened on it, once collected, closes nothing from the finalizer thread.
		/// </summary>
		[Fact]
		public void SceneReadFromAStreamLeavesTheStreamOpenToItsReader()
		{
			Uri uri = SaveScene(new ProjectFile("Demo"));
			using (FileStream fs = File.OpenRead(uri.LocalPath))
			{
				Assert.Equal("2.5 30 2.5 7", SceneReader.Read(fs));
				GC.Collect();
				GC.WaitForPendingFinalizers();
				Assert.True(fs.CanRead);
			}
		}

		/// <summary>Reads a scene file as the scene manager does, in the folder of the domain it runs in.</summary>
		public class SceneReader : MarshalByRefObject
		{
			public string Read(string path)
			{
				using (FileStream fs = File.OpenRead(path))
					return Read(fs);
			}

			public static string Read(Stream stream)
			{
				return Values((VScene)Persistence.ReadArchive(stream, null, false, null, new ProgressItem("Reading", ProgressType.Percentage, 1)));
			}

			/// <summary>The axes' values, then b's X once a's X is 7.</summary>
			public static string Values(VScene scene)
			{
				var a = (Axis)scene.Components["a"];
				var b = (Axis)scene.Components["b"];
				string values = a.PositionX + " " + a.RotationZ + " " + b.PositionX;
				a.PositionX = 7f;
				scene.Phase_Validate(null, null);
				return values + " " + b.PositionX;
			}
		}

		// The Designer runs its machine in design mode: a loaded scene's model lists its issues for the Designer.
		[Fact]
		public void SavedSceneLoadsInTheDesignersMode()
		{
			var pf = new ProjectFile("Demo");
			Uri uri = SaveScene(pf);
			VRenderer.DesignMode = true;	// as the Designer's renderer.Initialize(true, …) sets it
			try
			{
				var user = new DesignerSceneUser();
				ISceneHandle loaded = user.LoadScene(uri, pf.UriManager, null);
				Assert.NotNull(loaded.Scene.SceneModel);
				Assert.Equal("2.5 30 2.5 7", SceneReader.Values(loaded.Scene));
				user.ReleaseScene(loaded);
			}
			finally
			{
				VRenderer.DesignMode = false;
			}
		}

		[Fact]
		public void TruncatedSceneIsRefused()
		{
			var pf = new ProjectFile("Demo");
			string path = SaveScene(pf).LocalPath;
			byte[] bytes = File.ReadAllBytes(path);
			File.WriteAllBytes(path, bytes.Take(bytes.Length / 2).ToArray());
			var ex = Assert.Throws<ZipException>(() => new DesignerSceneUser().LoadScene(new Uri(path), pf.UriManager, null));
			Assert.Contains("central directory", ex.Message);
		}

		/// <summary>A scene exported as archive with its snapshot: the snapshot is read back from the archive.</summary>
		[Fact]
		public void ExportedSceneArchiveGivesBackItsSnapshot()
		{
			var pf = new ProjectFile("Demo");
			Uri uri = SaveScene(pf);
			var user = new DesignerSceneUser();
			ISceneHandle scene = user.LoadScene(uri, pf.UriManager, null);
			var archive = new MemoryStream();
			var snapshot = new Atalasoft.Imaging.AtalaImage(8, 4, Atalasoft.Imaging.PixelFormat.Pixel24bppBgr);
			Assert.True(Persistence.ExportArchive(archive, pf.UriManager, scene, null, null, snapshot, false, null));
			user.ReleaseScene(scene);
			var image = Persistence.ReadImage(new MemoryStream(archive.ToArray()));
			Assert.Equal(new[] { 8, 4 }, new[] { image.Width, image.Height });
		}

		[Fact]
		public void DirectorPresentationIsReadAsThePresenterStartsIt()
		{
			var pf = new ProjectFile("Demo");
			pf.Config.General.Author = "Ann";
			pf.Initialize(dir);
			var uri = new Uri(Path.Combine(dir, "show.vpr"));
			DirectorManifest.Write(uri, pf, "profile", "*DefaultLayout*", new RuntimeOptions(), null);

			using (FileStream fs = File.OpenRead(uri.LocalPath))
			{
				Zalrafen.Kernel.IO.ZipCompression.ZFileRead zip;
				var manifest = (DirectorManifest)Persistence.GetManifest(fs, out zip);
				Assert.Equal("*DefaultLayout*", manifest.LayoutIdentity);
				Assert.Equal("Ann", manifest.ProjectFile.Config.General.Author);
				Assert.Equal("profile", new VBinaryFormatter().Deserialize(zip.GetInputStream(zip.GetEntry("Profile"))));
			}
		}
	}
}
