/*
 * Asks the user for an array element count through a small modal dialog whose OK and Cancel
 * buttons carry DialogResult values and act as the Enter and Escape buttons. Number maps straight
 * to the NUM up-down control, so a caller can preset it before showing the form and read it
 * afterwards.
 */
using System;

namespace Zalrafen.Designer.Wizards
{
    using System.ComponentModel;
    using System.Drawing;
    using System.Windows.Forms;

    public class FloatArrayCreatorForm : System.Windows.Forms.Form
    {
        #region Properties
        public int Number
        {
            get
            {
                // The control's range is not set in InitializeComponent, so it keeps the
                // NumericUpDown defaults of 0 to 100, with 16 preset; the cast drops any fraction.
                return (int)NUM.Value;
            }

            set
            {
                // A value outside the control's Minimum to Maximum range makes the NumericUpDown
                // setter throw ArgumentOutOfRangeException.
                NUM.Value = (decimal)value;
            }
        }

        
        #endregion

        #region Constructor
        public FloatArrayCreatorForm()
        {
            //
            // Required for Windows Form Designer support
            //
            InitializeComponent();
            // Set after InitializeComponent so the shared style overrides the designer's colors.
            this.BackColor = Zalrafen.Kernel.ZalrafenStyle.PopupWindowBackground;
            this.ForeColor = Zalrafen.Kernel.ZalrafenStyle.DefaultForeColor;
        }
        #endregion

        #region Dispose
        /// <summary>
        /// Clean up any resources being used.
        /// </summary>
        protected override void Dispose(bool disposing)
        {
            if (disposing)
            {
                if (components != null)
                {
                    components.Dispose();
                }
            }
            base.Dispose(disposing);
        }
        #endregion

        #region Form tools and Components
        private System.Windows.Forms.NumericUpDown NUM;
        private System.Windows.Forms.Label L1;
        private System.Windows.Forms.Button BOK;
        private System.Windows.Forms.Button BCANCEL;
        /// <summary>
        /// Required designer variable.
        /// </summary>
        private System.ComponentModel.Container components = null;
        #endregion

        #region Windows Form Designer generated code
        /// <summary>
        /// Required method for Designer support - do not modify
        /// the contents of this method with the code editor.
        /// </summary>
        private void InitializeComponent()
        {
            this.NUM = new System.Windows.Forms.NumericUpDown();
            this.L1 = new System.Windows.Forms.Label();
            this.BOK = new System.Windows.Forms.Button();
            this.BCANCEL = new System.Windows.Forms.Button();
            ((System.ComponentModel.ISupportInitialize)(this.NUM)).BeginInit();
            this.SuspendLayout();
            // 
            // NUM
            // 
            this.NUM.Location = new System.Drawing.Point(72, 24);
            this.NUM.Name = "NUM";
            this.NUM.Size = new System.Drawing.Size(80, 20);
            this.NUM.TabIndex = 0;
            this.NUM.TextAlign = System.Windows.Forms.HorizontalAlignment.Center;
            this.NUM.Value = new decimal(new int[] {
                                                       16,
                                                       0,
                                                       0,
                                                       0});
            // 
            // L1
            // 
            this.L1.Location = new System.Drawing.Point(0, 0);
            this.L1.Name = "L1";
            this.L1.Size = new System.Drawing.Size(224, 23);
            this.L1.TabIndex = 1;
            this.L1.Text = "Please enter number of array elements";
            this.L1.TextAlign = System.Drawing.ContentAlignment.MiddleCenter;
            // 
            // BOK
            // 
            this.BOK.DialogResult = System.Windows.Forms.DialogResult.OK;
            this.BOK.Location = new System.Drawing.Point(112, 56);
            this.BOK.Name = "BOK";
            this.BOK.Size = new System.Drawing.Size(75, 23);
            this.BOK.TabIndex = 2;
            this.BOK.Text = "Ok";
            this.BOK.UseVisualStyleBackColor = true;
            // 
            // BCANCEL
            // 
            this.BCANCEL.DialogResult = System.Windows.Forms.DialogResult.Cancel;
            this.BCANCEL.Location = new System.Drawing.Point(32, 56);
            this.BCANCEL.Name = "BCANCEL";
            this.BCANCEL.Size = new System.Drawing.Size(75, 23);
            this.BCANCEL.TabIndex = 3;
            this.BCANCEL.Text = "Cancel";
            this.BCANCEL.UseVisualStyleBackColor = true;
            // 
            // FloatArrayCreatorForm
            // 
            this.AcceptButton = this.BOK;
            this.AutoScaleBaseSize = new System.Drawing.Size(5, 13);
            this.CancelButton = this.BCANCEL;
            this.ClientSize = new System.Drawing.Size(224, 88);
            this.Controls.Add(this.BCANCEL);
            this.Controls.Add(this.BOK);
            this.Controls.Add(this.L1);
            this.Controls.Add(this.NUM);
            this.FormBorderStyle = System.Windows.Forms.FormBorderStyle.FixedToolWindow;
            // After the border style: under Mono the buttons at the bottom are cut off otherwise.
            this.ControlBox = false;
            this.Name = "FloatArrayCreatorForm";
            this.ShowInTaskbar = false;
            this.StartPosition = System.Windows.Forms.FormStartPosition.CenterParent;
            this.Text = "Create new Float Array";
            ((System.ComponentModel.ISupportInitialize)(this.NUM)).EndInit();
            this.ResumeLayout(false);

        }
        #endregion

    }
}
