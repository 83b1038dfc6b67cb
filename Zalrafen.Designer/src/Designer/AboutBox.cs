/*
 * Shows a fixed-size modal box with one label and an OK button. The label's lines, with product
 * name, assembly version, edition and licensee, are filled in on load from LicInfo.
 */
using System;
using System.Drawing;
using System.Windows.Forms;
using Zalrafen.License;

namespace Zalrafen.Designer
{
    /// <summary>
    /// Help / About: product, version, edition and licensee.
    /// </summary>
    internal class AboutBox : Form
    {
        private readonly Label lbInfo = new Label();
        private readonly Button btOK = new Button();

        public AboutBox()
        {
            this.Text = "About Zalrafen Designer";
            this.FormBorderStyle = FormBorderStyle.FixedDialog;
            this.MaximizeBox = this.MinimizeBox = false;
            this.ShowInTaskbar = false;
            this.StartPosition = FormStartPosition.CenterParent;
            this.ClientSize = new Size(380, 150);
            this.lbInfo.SetBounds(12, 12, 356, 90);
            // The button's right edge (293 plus 75) lines up with the label's (12 plus 356),
            // leaving 12 pixels to the 380-wide client edge.
            this.btOK.SetBounds(293, 115, 75, 23);
            this.btOK.Text = "OK";
            this.btOK.DialogResult = DialogResult.OK;
            // The same button is both the accept and the cancel button, so Enter and Esc both
            // close the box with OK.
            this.AcceptButton = this.CancelButton = this.btOK;
            this.Controls.Add(this.lbInfo);
            this.Controls.Add(this.btOK);
        }

        /// <summary>
        /// The text is built on each showing, so a licence change shows without a restart.
        /// </summary>
        protected override void OnLoad(EventArgs e)
        {
            this.lbInfo.Text = LicInfo.GetProductString(typeof(Mainform)) + "\n" +
                "Version " + typeof(Mainform).Assembly.GetName().Version + "\n" +
                "Edition: " + LicInfo.Edition + "\n\n" +
                "Licensed to " + LicInfo.LicencedName + "\n" + LicInfo.LicencedCompany;
            // The text is set before base.OnLoad raises Load, so Load handlers already see it.
            base.OnLoad(e);
        }
    }
}
