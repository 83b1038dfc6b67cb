namespace Zalrafen.Designer
{
    using System.Drawing;
    using System.ComponentModel;
    using System.Windows.Forms;
    using Zalrafen.Kernel;

    /// <summary>
    /// Summary description for SwitcherCreatorForm.
    /// </summary>
    public class SwitcherCreatorForm : System.Windows.Forms.Form
    {
    	private System.Windows.Forms.NumericUpDown NUM;
    	private System.Windows.Forms.Label L1;
    	private System.Windows.Forms.Button BOK;
    	private System.Windows.Forms.Button BCANCEL;
        /// <summary>
        /// Required designer variable.
        /// </summary>
        private System.ComponentModel.Container components = null;

        public int Number {
            get { return (int) NUM.Value; }
            set { NUM.Value = value; }
        }

        public SwitcherCreatorForm()
        {
            //
            // Required for Windows Form Designer support
            //
            InitializeComponent();

            this.BackColor = ZalrafenStyle.PopupWindowBackground;
            this.ForeColor = ZalrafenStyle.DefaultForeColor;

        }

        /// <summary>
        /// Clean up any resources being used.
        /// </summary>
        protected override void Dispose( bool disposing )
        {
            if( disposing )
            {
                if (components != null) 
                {
                    components.Dispose();
                }
            }
            base.Dispose( disposing );
        }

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
            this.NUM.Location = new System.Drawing.Point(72, 32);
            this.NUM.Name = "NUM";
            this.NUM.Size = new System.Drawing.Size(80, 20);
            this.NUM.TabIndex = 0;
            this.NUM.TextAlign = System.Windows.Forms.HorizontalAlignment.Center;
            this.NUM.Value = new decimal(new int[] {
            2,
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
            this.L1.Text = "Please enter number of required cases:";
            this.L1.TextAlign = System.Drawing.ContentAlignment.MiddleCenter;
            // 
            // BOK
            // 
            this.BOK.DialogResult = System.Windows.Forms.DialogResult.OK;
            this.BOK.FlatStyle = System.Windows.Forms.FlatStyle.System;
            this.BOK.Location = new System.Drawing.Point(112, 64);
            this.BOK.Name = "BOK";
            this.BOK.Size = new System.Drawing.Size(75, 23);
            this.BOK.TabIndex = 2;
            this.BOK.Text = "Ok";
            this.BOK.UseVisualStyleBackColor = true;
            // 
            // BCANCEL
            // 
            this.BCANCEL.DialogResult = System.Windows.Forms.DialogResult.Cancel;
            this.BCANCEL.FlatStyle = System.Windows.Forms.FlatStyle.System;
            this.BCANCEL.Location = new System.Drawing.Point(32, 64);
            this.BCANCEL.Name = "BCANCEL";
            this.BCANCEL.Size = new System.Drawing.Size(75, 23);
            this.BCANCEL.TabIndex = 3;
            this.BCANCEL.Text = "Cancel";
            this.BCANCEL.UseVisualStyleBackColor = true;
            // 
            // SwitcherCreatorForm
            // 
            this.AcceptButton = this.BOK;
            this.AutoScaleBaseSize = new System.Drawing.Size(5, 13);
            this.CancelButton = this.BCANCEL;
            this.ClientSize = new System.Drawing.Size(216, 96);
            this.Controls.Add(this.BCANCEL);
            this.Controls.Add(this.BOK);
            this.Controls.Add(this.L1);
            this.Controls.Add(this.NUM);
            this.FormBorderStyle = System.Windows.Forms.FormBorderStyle.FixedToolWindow;
            // After the border style: under Mono the buttons at the bottom are cut off otherwise.
            this.ControlBox = false;
            this.Name = "SwitcherCreatorForm";
            this.ShowInTaskbar = false;
            this.StartPosition = System.Windows.Forms.FormStartPosition.CenterParent;
            this.Text = "Create new Switcher";
            ((System.ComponentModel.ISupportInitialize)(this.NUM)).EndInit();
            this.ResumeLayout(false);

        }
        #endregion
    }
}
