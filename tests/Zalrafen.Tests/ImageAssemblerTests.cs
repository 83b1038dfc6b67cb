/*
 * Each test gets a fresh form, shown on construction, and its own temporary folder of generated
 * source images; Dispose disposes the form and deletes the folder. Setting FileNames drives the
 * grid count into the private frame width and height controls, which are read and changed by
 * reflection. RunAndSave invokes the private btRun_Click handler, writes the private result image
 * as a TIFF and reads it back, and AssertColor checks sampled pixels against the colours the
 * sources were drawn with.
 */
using System;
using System.Drawing;
using System.IO;
using System.Reflection;
using System.Windows.Forms;
using Xunit;

namespace Zalrafen.Tests
{
    // Drives Image Assembler's own form: its grid logic, its Run handler and the TIFF save it makes.
    public class ImageAssemblerTests : IDisposable
    {
        private readonly string dir = Path.Combine(Path.GetTempPath(), "ImageAssemblerTests" + Guid.NewGuid().ToString("N"));
        private readonly ImageAssembler.Form1 form = new ImageAssembler.Form1();

        public ImageAssemblerTests()
        {
            Directory.CreateDirectory(dir);
            form.Show(); // Load fills the format and filter lists
        }

        public void Dispose()
        {
            form.Dispose();
            Directory.Delete(dir, true);
        }

        /// <summary>
        /// Draws a source with its top half in one colour and the rest in another: height 30 splits
        /// at row 15, and an odd height 9 fills rows 4 to 8, so no row is left out.
        /// </summary>
        private string MakeImage(string name, int width, int height, Color top, Color bottom)
        {
            string path = Path.Combine(dir, name);
            using (Bitmap b = new Bitmap(width, height))
            {
                using (Graphics g = Graphics.FromImage(b))
                {
                    g.Clear(top);
                    g.FillRectangle(new SolidBrush(bottom), 0, height / 2, width, height - height / 2);
                }
                b.Save(path);
            }
            return path;
        }

        /// <summary>
        /// Looks up a private instance field of Form1 by name; a misspelt name yields a null
        /// FieldInfo and throws NullReferenceException.
        /// </summary>
        private T Field<T>(string name)
        {
            return (T)typeof(ImageAssembler.Form1).GetField(name, BindingFlags.NonPublic | BindingFlags.Instance).GetValue(form);
        }

        // Runs the Run button's handler, then saves the result as the Save button does; returns the TIFF read back.
        private Bitmap RunAndSave()
        {
            typeof(ImageAssembler.Form1).GetMethod("btRun_Click", BindingFlags.NonPublic | BindingFlags.Instance)
                .Invoke(form, new object[] { null, EventArgs.Empty });
            string tif = Path.Combine(dir, "sheet.tif");
            Field<Atalasoft.Imaging.AtalaImage>("resultImage").Save(tif, new Atalasoft.Imaging.Codec.TiffEncoder(), null);
            // Copied into a new Bitmap so the file, which Bitmap(string) keeps locked, is released
            // before Dispose deletes the folder.
            using (Bitmap read = new Bitmap(tif))
                return new Bitmap(read);
        }

        private static void AssertColor(Color expected, Bitmap sheet, int x, int y)
        {
            Color c = sheet.GetPixel(x, y);
            // Each of R, G and B may be off by up to 7; alpha is not compared.
            Assert.True(Math.Abs(c.R - expected.R) < 8 && Math.Abs(c.G - expected.G) < 8 && Math.Abs(c.B - expected.B) < 8,
                $"({x},{y}) is {c}, expected {expected}");
        }

        [Fact]
        public void FourImagesOfDifferentSizesTileA2x2Sheet()
        {
            form.FileNames = new[] {
                MakeImage("1.png", 40, 30, Color.Red, Color.Blue),
                MakeImage("2.bmp", 100, 20, Color.Green, Color.Green),
                MakeImage("3.png", 7, 9, Color.Yellow, Color.Yellow),
                MakeImage("4.jpg", 300, 200, Color.Magenta, Color.Cyan),
            };
            Assert.Equal(2, Field<NumericUpDown>("editFrameWidth").Value);
            Assert.Equal(2, Field<NumericUpDown>("editFrameHeight").Value);

            using (Bitmap sheet = RunAndSave())
            {
                Assert.Equal(new Size(512, 512), sheet.Size); // the default 512 x 512 sheet, 256 pixel tiles
                AssertColor(Color.Red, sheet, 0, 0);          // tile corners keep their colour: no edge bleed
                AssertColor(Color.Red, sheet, 255, 100);
                // The 40 x 30 source is stretched over the 256-pixel tile, so its blue lower half
                // covers rows 128 to 255.
                AssertColor(Color.Blue, sheet, 128, 250);
                AssertColor(Color.Green, sheet, 256, 0);
                AssertColor(Color.Green, sheet, 511, 255);
                AssertColor(Color.Yellow, sheet, 0, 511);
                AssertColor(Color.Yellow, sheet, 255, 256);
                // The 300 x 200 source fills the bottom-right tile: its magenta top half sits in
                // rows 256 to 383 and cyan below.
                AssertColor(Color.Magenta, sheet, 511, 300);
                AssertColor(Color.Cyan, sheet, 256, 511);
            }
        }

        [Fact]
        public void ChangedColumnsRecountRowsAndSpareCellsStayBlankInAnAlphaSheet()
        {
            form.FileNames = new[] {
                MakeImage("1.png", 10, 10, Color.Red, Color.Red),
                MakeImage("2.png", 20, 10, Color.Blue, Color.Blue),
                MakeImage("3.png", 10, 20, Color.White, Color.White),
            };
            // Three files: 2 x 2 with one spare cell.
            Assert.Equal(2, Field<NumericUpDown>("editFrameHeight").Value);
            Assert.Equal("1", Field<Label>("editFrameReduce").Text);

            // With one column the three files need three rows and leave no spare cell.
            Field<NumericUpDown>("editFrameWidth").Value = 1;
            Assert.Equal(3, Field<NumericUpDown>("editFrameHeight").Value);
            Assert.Equal("0", Field<Label>("editFrameReduce").Text);

            Field<NumericUpDown>("editFrameWidth").Value = 2;
            Field<ComboBox>("cbFormat").SelectedItem = "Pixel32bppBgra";
            using (Bitmap sheet = RunAndSave())
            {
                AssertColor(Color.Red, sheet, 128, 128);
                AssertColor(Color.Blue, sheet, 384, 128);
                AssertColor(Color.White, sheet, 128, 384);
                AssertColor(Color.Black, sheet, 384, 384); // the spare cell stays blank
            }
        }
    }
}
