/*
 * Shows a help strip whose SetHelp call swaps in the icon and both text lines, with null text
 * shown as empty.
 */
using System.ComponentModel;
using System.Drawing;
using System.Windows.Forms;

namespace Zalrafen.Designer.DH {
    public partial class LCBar : UserControl {
        public LCBar() {
            InitializeComponent();
        }
        public void SetHelp(Image image, string line1, string line2, bool movieAvailable) {
            this.helpImage.Image = image;
            this.helpLine1.Text = line1 ?? "";
            this.helpLine2.Text = line2 ?? "";
            movieImage.Visible = movieAvailable;
            // The F1 caption's second line follows the same flag that shows or hides the movie
            // icon.
            f1LabelBottom.Text = movieAvailable ? "for Video" : "for more";
        }
    }

}
