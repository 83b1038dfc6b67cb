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
using Zalrafen.Kernel.IO;
using Zalrafen.Kernel.Sys;

namespace Zalrafen.Tests
{
	/// <summary>Scene and project files: the project's .vzp, the scene's .vzs, the Presenter's .vpr.</summary>
	public class ProjectFilesTests : IDisposable
	{
		private readonly string dir = Path.Combine(Path.GetTempPath(), "zalrafen-files-" + Guid.NewGuid().ToString("N"));

		public ProjectFilesTests() { Directory.CreateDirectory(dir); }

		public void Dispose() { Directory.Delete(dir, true); }

		[Fact]
		public void NewProjectIsWrittenToItsVzpAndOpensAgainWithItsSettings()
		{
			// The user fills the create project wizard and goes through its pages to Finish.
			var timer = new Timer { Interval = 50 };
			timer.Tick += (sender, e) =>
			{
				Form wizard = Application.OpenForms.OfType<CreateProjectWizard>().FirstOrDefault();
				if (wizard == null) return;
				timer.Stop();
				Func<string, Control> field = name => (Control)typeof(CreateProjectWizard).GetField(name, BindingFlags.NonPublic | BindingFlags.Instance).GetValue(wizard);
				field("tbProjectName").Text = "Demo";
				field("tbAuthor").Text = "Ann";
				field("tbFolder").Text = dir;
				for (int i = 0; i < 10 && wizard.Visible; i++)
					((Button)field("bNext")).PerformClick();
			};
			timer.Start();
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

		/// <summary>Two axes (the licence counts no axis as a node), the second's X bound to the first's.</summary>
		private string SaveScene()
		{
			var pf = new ProjectFile("Demo");
			pf.Initialize(dir);
			var scene = new VScene();
			var a = new Axis(scene, "a");
			var b = new Axis(scene, "b");
			a.PositionX = 2.5f;
			a.RotationZ = 30f;
			VBinding.BindProperty(a, "PositionX", b, "PositionX");
			string path = Path.Combine(dir, "scene.vzs");
			using (FileStream fs = File.Create(path))
				Persistence.WriteScene(fs, pf.UriManager, scene, scene.GetUriCollection(pf.UriManager, null), null, null);
			return path;
		}

		[Fact]
		public void SavedSceneLoadsBackTheSameInTheDesignersAndThePresentersFolder()
		{
			string path = SaveScene();
			Assert.Equal("2.5 30 2.5 7", SceneReader.Read(path));

			// The runner may shadow-copy the tests: their folder is the one the code base names.
			string tests = Path.GetDirectoryName(new Uri(typeof(SceneReader).Assembly.CodeBase).LocalPath);
			string presenter = Path.Combine(tests, "..", "..", "..", "..", "020_DorlaRo", "bin", Path.GetFileName(tests));
			AppDomain domain = AppDomain.CreateDomain("Presenter", null, new AppDomainSetup { ApplicationBase = Path.GetFullPath(presenter) });
			try
			{
				var reader = (SceneReader)domain.CreateInstanceFromAndUnwrap(Path.Combine(tests, "Zalrafen.Tests.dll"), typeof(SceneReader).FullName);
				Assert.Equal("2.5 30 2.5 7", reader.ReadThere(path));
			}
			finally
			{
				AppDomain.Unload(domain);
			}
		}

		/// <summary>Reads a scene as the scene manager does, in the folder of the domain it runs in.</summary>
		public class SceneReader : MarshalByRefObject
		{
			public string ReadThere(string path) { return Read(path); }

			public static string Read(string path)
			{
				VScene scene;
				using (FileStream fs = File.OpenRead(path))
					scene = (VScene)Persistence.ReadArchive(fs, null, false, null, new ProgressItem("Reading", ProgressType.Percentage, 1));
				var a = (Axis)scene.Components["a"];
				var b = (Axis)scene.Components["b"];
				string values = a.PositionX + " " + a.RotationZ + " " + b.PositionX;
				a.PositionX = 7f;
				scene.Phase_Validate(null, null);
				return values + " " + b.PositionX;
			}
		}

		[Fact]
		public void TruncatedSceneIsRefused()
		{
			byte[] bytes = File.ReadAllBytes(SaveScene());
			var truncated = new MemoryStream(bytes, 0, bytes.Length - 20);
			var ex = Assert.Throws<ZipException>(() => Persistence.ReadArchive(truncated, null, false, null, new ProgressItem("Reading", ProgressType.Percentage, 1)));
			Assert.Contains("central directory", ex.Message);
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
