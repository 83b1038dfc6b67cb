using System.Drawing;
using Xunit;
using Zalrafen.Designer;

namespace Zalrafen.Tests
{
    /// <summary>The resources the Designer's editors read by name, as they read them.</summary>
    public class ResourceFilesTests
    {
        // The property editor's static constructor reads its three icon strips from the Designer assembly;
        // drawn onto a bitmap, it tints the strip and cuts the move cursor out of it.
        [Fact]
        public void PropertyEditorLoadsItsIconStripsAndPaints()
        {
            using (var editor = new PropertyEditor { Size = new Size(200, 100) })
            using (var bitmap = new Bitmap(200, 100))
                editor.DrawToBitmap(bitmap, new Rectangle(0, 0, 200, 100));
        }
    }
}
