using System;
using System.ComponentModel;
using System.Drawing;
using System.Windows.Forms;
using Zalrafen.Kernel;
using static Zalrafen.Kernel.Sys.ProjectConfig;
using CFG_General = Zalrafen.Kernel.Sys.ProjectConfig.CFG_General;
using Zalrafen.Designer.Shared;
using Atalasoft.Imaging;
using Atalasoft.Imaging.ImageProcessing.Transforms;
using Atalasoft.Imaging.ImageProcessing;
using Zalrafen.Kernel.Tools;

namespace Zalrafen.Designer
{
    [Description("General descriptive information of your project")]
    public partial class CP_ProjectInfo : UserControl, IConfigEditor
    {
        /// <summary>
        /// Keeps the picture box and currentIcon in step. Setting null shows the default image but
        /// stores null, so Deactivate never writes the default image into the config.
        /// </summary>
        private Image ProjectIcon
        {
            get { return (this.currentIcon == null) ? BarBrowser.DEFAULT : this.currentIcon; }
            set
            {
                if (value == null)
                {
                    picIcon.Image = BarBrowser.DEFAULT;
                    this.currentIcon = null;
                }
                else
                {
                    picIcon.Image = value;
                    this.currentIcon = value;
                }
            }
        }

        private Image currentIcon;
        private CFG_General cfgGeneral;

        public CP_ProjectInfo()
        {
            InitializeComponent();
        }

        private void btChange_Click(object sender, EventArgs e)
        {
            // A null filename leaves the current icon unchanged.
            string filename = UseFileDialogs.SelectImage();
            if (filename != null)
            {

                AtalaImage img;
                // LoadIcon returns null after logging a failure, and the icon then stays as it
                // was.
                if ((img = LoadIcon(filename, 48)) != null)
                {
                    ProjectIcon = img.ToBitmap();
                }
            }
        }

        private void btRemove_Click(object sender, EventArgs e)
        {
            ProjectIcon = null;
        }

        /// <summary>
        /// Converts the image to 32bpp BGRA and resamples it when either side exceeds size. Any
        /// side still short is then padded to a size-by-size canvas, centred, with transparent
        /// fill. Any exception is logged and null is returned.
        /// </summary>
        public static AtalaImage LoadIcon(string filename, int size)
        {

            try
            {
                AtalaImage bi = new AtalaImage(filename);

                // The later steps therefore work on an alpha-capable format, so the transparent
                // padding keeps its transparency.
                if (bi.PixelFormat != PixelFormat.Pixel32bppBgra)
                    bi = AtalaImageProcessing.ApplyImageCommand(bi, new ChangePixelFormatCommand(PixelFormat.Pixel32bppBgra), false);

                if (bi.Width > size || bi.Height > size)
                    bi = AtalaImageProcessing.ApplyImageCommand(bi, new ResampleCommand(size, ResampleMethod.Resample), false);

                // For example, a 48x30 image with size 48 is placed at offset ((48-48)/2,
                // (48-30)/2) = (0, 9) on a 48x48 canvas.
                if (bi.Width < size || bi.Height < size)
                    bi = AtalaImageProcessing.ApplyImageCommand(bi, new ResizeCanvasCommand(new Size(size, size), new Point((size - bi.Width) / 2, (size - bi.Height) / 2), Color.Transparent), false);

                return bi;
            }
            catch (Exception ex)
            {
                VLog.Error("Project", "Couldn't load Image", ex);
            }
            return null;
        }

        #region IConfigEditor Members

        public void Activate(object data)
        {
            // A null argument fails the is test as well and throws.
            if (!(data is CFG_General))
                throw new ArgumentException("No Config Data");
            this.cfgGeneral = data as CFG_General;
            UpdateAll();
        }

        public void Reset()
        {
            if (this.cfgGeneral != null)
            {
                this.cfgGeneral.Reset();
                UpdateAll();

            }
        }

        public object Deactivate()
        {
            cfgGeneral.Name = tbName.Text;
            cfgGeneral.Copyright = tbCopyright.Text;
            cfgGeneral.Category = tbCat.Text;
            cfgGeneral.Author = tbPublisher.Text;
            // The field is stored rather than ProjectIcon, so "no icon" stays null instead of
            // becoming the default image.
            cfgGeneral.Icon = currentIcon;

            return cfgGeneral;
        }

        private void UpdateAll()
        {
            tbName.Text = cfgGeneral.Name;
            tbCopyright.Text = cfgGeneral.Copyright;
            tbCat.Text = cfgGeneral.Category;
            tbPublisher.Text = cfgGeneral.Author;

            ProjectIcon = cfgGeneral.Icon;
        }

        #endregion
    }
}
