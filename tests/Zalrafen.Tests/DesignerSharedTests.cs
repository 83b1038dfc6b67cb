using Xunit;
using Zalrafen.Designer.Shared;
using Zalrafen.Kernel.IO;
using DataPool = Zalrafen.Remoting2.DataPool;

namespace Zalrafen.Tests
{
    /// <summary>The Designer's file dialogs: their filters come from the embedded file type list (FileTypes).</summary>
    public class DesignerSharedTests
    {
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
    }
}
