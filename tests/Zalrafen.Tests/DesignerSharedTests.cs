using System;
using System.Drawing;
using System.IO;
using System.Linq;
using System.Reflection;
using System.Windows.Forms;
using Microsoft.Win32;
using Syncfusion.Windows.Forms;
using Xunit;
using Zalrafen.Config;
using Zalrafen.Designer;
using Zalrafen.Designer.Fonts;
using Zalrafen.Designer.Shared;
using Zalrafen.Fonts;
using Zalrafen.Kernel.IO;
using Zalrafen.License;
using static Zalrafen.Tests.DesignerEditorsTests;
using DataPool = Zalrafen.Remoting2.DataPool;
using VScene = Zalrafen.Kernel.Sys.VScene;

namespace Zalrafen.Tests
{
    /// <summary>
    /// The Designer's file dialogs (their filters come from the embedded file type list, FileTypes), imports, and the
    /// shared dialogs and drop-downs its commands open.
    /// </summary>
    public class DesignerSharedTests : IDisposable
    {
        private readonly string dir = Path.Combine(Path.GetTempPath(), "zalrafen-shared-" + Guid.NewGuid().ToString("N"));

        public DesignerSharedTests() { Directory.CreateDirectory(dir); }

        public void Dispose() { DesignerProjectTests.ForgetProjects(dir); }

        /// <summary>Whether <paramref name="c"/> lies wholly inside <paramref name="form"/>'s client area.</summary>
        static bool Inside(Form form, Control c) => form.ClientRectangle.Contains(form.RectangleToClient(c.RectangleToScreen(c.ClientRectangle)));

        /// <summary>
        /// Open: the pool's types after an "All supported" entry, then All Files; save: the types alone. A movie to open
        /// leaves out the MOV type, a movie output the WMV type. A file's pool follows its extension in any case.
        /// </summary>
        [Fact]
        public void FileDialogFiltersFollowTheEmbeddedTypeList()
        {
            string fonts = FileTypes.GetOpenFilter(DataPool.Fonts, DataPoolFlags.None);
            Assert.StartsWith("All supported ", fonts);
            Assert.EndsWith("|*.ttf;*.ttc;*.otf|TrueType Fonts (*.ttf)|*.ttf;*.ttc|OpenType Fonts (*.otf)|*.otf|All Files (*.*)|*.*", fonts);
            Assert.Equal("TrueType Font (*.ttf)|*.ttf;*.ttc|OpenType Font (*.otf)|*.otf", FileTypes.GetSaveFilter(DataPool.Fonts));

            Assert.DoesNotContain("*.mov", FileTypes.GetOpenFilter(DataPool.Movies, DataPoolFlags.None));
            Assert.Contains("*.wmv", FileTypes.GetOpenFilter(DataPool.Movies, DataPoolFlags.None));
            Assert.DoesNotContain("*.wmv", FileTypes.GetOpenFilter(DataPool.Movies, DataPoolFlags.SelectOutput));

            Assert.Equal(DataPool.Scenes, FileTypes.GetDataPool("/p/Scenes/a.VZS"));
            Assert.Equal(DataPool.None, FileTypes.GetDataPool("/p/a"));
        }

        /// <summary>
        /// A URI property's file (or a dropped file, or a font) picked outside the project is imported: saved under the
        /// name the save dialog offers, it lands in its pool. A layout's edit dialog shows its device settings.
        /// </summary>
        [Fact]
        public void ImportedFileLandsInThePoolAndALayoutShowsItsDeviceSettings()
        {
            string font = Path.Combine(dir, "Logo.ttf");
            File.WriteAllBytes(font, new byte[] { 1, 2, 3 });
            ProjectManager manager = DesignerProjectTests.OpenProject(Directory.CreateDirectory(Path.Combine(dir, "Show")).FullName);
            UriManager uris = manager.CurrentProjectFile.UriManager;
            DesignerProjectTests.When<Form>(dialog => ((Button)dialog.AcceptButton).PerformClick(), dialog => dialog.Text == "Save Font File");
            ZalrafenUri imported = ImportFile.Import(uris, DataPool.Fonts, ZalrafenUri.FromPath(font));

            Assert.Equal(ZalrafenUri.FromDataPool(DataPool.Fonts, "Logo.ttf"), imported);
            using (Stream s = uris.GetReadStream(imported))
                Assert.Equal(3, s.Length);

            // the Layouts page's New: the layout dialog's D3D Overrides tab shows the project's device settings (DevCfgControl)
            bool settingsShown = false;
            DesignerProjectTests.When<CP_AdvLayout_Edit>(edit =>
            {
                ((TabControl)Field(edit, "tabs")).SelectedIndex = 1;
                settingsShown = ((DevCfgControl)Field(edit, "devCfgControl1")).Visible;
                ((Button)edit.CancelButton).PerformClick();
            });
            var layout = new Zalrafen.Kernel.Sys.LayoutSceneMetaData("", "New Layout", "", null, Zalrafen.Kernel.Sys.LayoutSceneFlags.None, null, Zalrafen.Kernel.Sys.ProjectConfig.FormatFields.None);
            Assert.False(new CP_AdvLayout_Edit().ShowDialog(null, layout, manager.CurrentProjectFile.Config.DeviceConfig));
            Assert.True(settingsShown);
        }

        /// <summary>Closing the project with a changed scene asks to save it: the dialog's text and buttons show; Discard All closes.</summary>
        [Fact]
        public void SaveChangesDialogShowsItsButtons()
        {
            ProjectManager manager = DesignerProjectTests.OpenProject(dir);
            Uri uri;
            VScene scene = manager.MakeScene(true, out uri);
            scene.MainContainer.Components.Add(new Zalrafen.Basics.Axis(scene, "a"));
            Control[] cut = null;
            DesignerProjectTests.When<Form>(dialog =>
            {
                var buttons = dialog.Controls.Cast<Control>().SelectMany(c => c.Controls.OfType<Button>()).ToList();
                cut = dialog.Controls.Cast<Control>().Concat(buttons).Where(c => !Inside(dialog, c)).ToArray();
                buttons.Single(b => b.Text == "Discard All").PerformClick();
            }, dialog => dialog.Text == "Save Changes");
            Assert.True(manager.CloseCurrentProject());
            manager.UnuseScene(scene);
            Assert.Empty(cut);
        }

        /// <summary>
        /// A drop-down editor that closes itself on a pick (the video source and particle stream editors' list), run with
        /// the property editor as its editor service as a row's drop-down button runs it: the picked value comes back.
        /// </summary>
        [Fact]
        public void DropDownEditorThatClosesItselfSetsTheValue()
        {
            VDesigner.SetZalrafenDesigner(new MainWindow());
            var window = Shown(new PropertyEditorWindow(), new Size(300, 400));
            var service = (System.Windows.Forms.Design.IWindowsFormsEditorService)Field(window, "propEdit");
            DesignerProjectTests.When<PopupHost>(host =>
            {
                var list = host.Controls.Cast<Control>().SelectMany(c => c.Controls.OfType<ListBox>()).Single();
                list.SelectedIndex = 1;
                Call(list, "OnClick", EventArgs.Empty);
            });
            try
            {
                Assert.Equal("CAM 2", VideoSourceTypeEditor.DropDownList(service, new object[] { "CAM 1", "CAM 2" }, "CAM 1"));
            }
            finally { window.FindForm().Dispose(); }
        }

        /// <summary>The Free edition's start shows the welcome page; "Don't show this screen again" is stored for the next start.</summary>
        [Fact]
        public void WelcomePageOpensForTheFreeEditionAndRemembersDontShowAgain()
        {
            const string key = @"Software\Zalrafen Technology Group\Zalrafen 2008";
            FieldInfo edition = DesignerEditorsTests.LicInfoEdition;
            object before = Registry.CurrentUser.OpenSubKey(key)?.GetValue("WelcomeScreen");
            Registry.CurrentUser.CreateSubKey(key).DeleteValue("WelcomeScreen", false);
            object was = edition.GetValue(null);
            edition.SetValue(null, LicEdition.Free);
            try
            {
                DesignerProjectTests.When<WelcomeForm>(page =>
                {
                    var box = (Rectangle)Field(page, "disableButton");
                    foreach (string m in new[] { "OnMouseMove", "OnMouseDown", "OnMouseUp" })
                        Call(page, m, new MouseEventArgs(MouseButtons.Left, 1, box.X + box.Width / 2, box.Y + box.Height / 2, 0));
                    Call(page, "ProcessCmdKey", new Message(), Keys.Escape);
                });
                WelcomeForm.Display(null);
                Assert.Equal(1, Registry.CurrentUser.OpenSubKey(key).GetValue("WelcomeScreen"));
            }
            finally
            {
                edition.SetValue(null, was);
                if (before != null) Registry.CurrentUser.CreateSubKey(key).SetValue("WelcomeScreen", before);
                else Registry.CurrentUser.CreateSubKey(key).DeleteValue("WelcomeScreen", false);
            }
        }

        /// <summary>A texture text's Style, Edit...: the style dialog's OK and Cancel lie inside it, each time it opens.</summary>
        [Fact]
        public void FontStyleDialogKeepsItsButtonsInside()
        {
            VFontPropertiesRef style = new RenderTextureText(new VScene(), "text").Style;
            for (int i = 0; i < 2; i++)
            {
                bool[] inside = null;
                DesignerProjectTests.When<VFontPropertiesForm>(form =>
                {
                    inside = new[] { (Control)form.AcceptButton, (Control)form.CancelButton }.Select(b => Inside(form, b)).ToArray();
                    ((Button)form.CancelButton).PerformClick();
                });
                Assert.False(VFontPropertiesForm.ShowDialog(null, ref style, VFontPresetType.TextureStyle));
                Assert.Equal(new[] { true, true }, inside);
            }
        }

        /// <summary>The Layouts page activated with its layouts alone (no project config): New opens the layout dialog.</summary>
        [Fact]
        public void LayoutsPageWithoutProjectOpensTheLayoutDialog()
        {
            VDesigner.SetZalrafenDesigner(new MainWindow());
            var page = Shown(new CP_AdvLayout(), new Size(300, 300));
            bool opened = false;
            DesignerProjectTests.When<CP_AdvLayout_Edit>(edit =>
            {
                opened = true;
                ((Button)edit.CancelButton).PerformClick();
            });
            try
            {
                page.Activate(new Zalrafen.Kernel.Sys.ProjectConfig.CFG_AdvLayout());
                ((Button)Field(page, "btNew")).PerformClick();
                Assert.True(opened);
            }
            finally { page.FindForm().Dispose(); }
        }
    }
}
