/*
 * Shows a progress dialog owned by the main form, with a top bar for the current step and a second
 * bar for a sub-task that appears after CreateSubVisualisation. Progress sets the title, message
 * and top bar, empties the sub-task bar and shows the form on its first call. A Sub object writes
 * only to the second bar. The form and every Sub share the cancelled flag, set by the Cancel
 * button, and the disposed flag, set in Dispose, which turns later calls into no-ops. Both
 * Progress methods pump messages so the dialog stays responsive when the work runs on the UI
 * thread.
 */
using System;
using System.Drawing;
using System.ComponentModel;
using System.Windows.Forms;
using Zalrafen.Kernel;

namespace Zalrafen.Designer
{
	/// <summary>
	/// A general ProgressForm used by all progress reporting functions.
	/// It implements <see cref="Zalrafen.Kernel.IProgressVisualisation"/> and 
	/// can be easily instantiated using <see cref="Create"/>.
	/// </summary>
	public class ProgressForm : System.Windows.Forms.Form, Zalrafen.Kernel.IProgressVisualisation
	{
		#region constructor, destructor

        private Syncfusion.Windows.Forms.Tools.ProgressBarAdv progressBarAdv1;
        private Label lMessage;
        private Button bCancel;
        private Syncfusion.Windows.Forms.Tools.ProgressBarAdv progressBarAdv2;
		private System.ComponentModel.Container components;

        /// <summary>
        /// Checked first by Done and Progress, both on the form and on Sub.
        /// </summary>
        private bool disposed = false;
        /// <summary>
        /// Never cleared, so Cancelled stays true for the rest of the form's life once Cancel is
        /// clicked.
        /// </summary>
        private bool cancelled = false;

		/// <summary>
		/// Private, so callers go through Create, which also sets the owner.
		/// </summary>
		private ProgressForm()
		{
			//
			// Required for Windows Form Designer support
			//
			InitializeComponent();
            // The sub-task bar stays hidden until CreateSubVisualisation is called.
            progressBarAdv2.Visible = false;
            BackColor = ZalrafenStyle.PopupWindowBackground;

		}

		/// <summary>
		/// Creates a new ProgressForm.
		/// </summary>
		public static ProgressForm Create()
		{
			ProgressForm p = new ProgressForm();
			// Owned by the main form, so it stays above it and minimises with it.
			p.Owner = Global.Mainform;
			return p;
		}		

        // Clean up any private data
        protected override void Dispose(bool disposing)
        {
			// Set before base disposal so later Done or Progress calls from a running task do
			// nothing instead of touching disposed controls.
			disposed = true;
            if (disposing)
            {
				if(components != null)
					components.Dispose();
            }
            base.Dispose(disposing);
        }
		#endregion

		#region Windows Form Designer generated code

        /// <summary>
        /// This method is required for Windows Forms designer support.
        /// </summary>
        /// <remarks>Do not modify the contents of this method with a code editor</remarks>
        private void InitializeComponent()
        {
            this.progressBarAdv1 = new Syncfusion.Windows.Forms.Tools.ProgressBarAdv();
            this.lMessage = new System.Windows.Forms.Label();
            this.bCancel = new System.Windows.Forms.Button();
            this.progressBarAdv2 = new Syncfusion.Windows.Forms.Tools.ProgressBarAdv();
            ((System.ComponentModel.ISupportInitialize)(this.progressBarAdv1)).BeginInit();
            ((System.ComponentModel.ISupportInitialize)(this.progressBarAdv2)).BeginInit();
            this.SuspendLayout();
            // 
            // progressBarAdv1
            // 
            this.progressBarAdv1.BackGradientEndColor = System.Drawing.Color.White;
            this.progressBarAdv1.BackGradientStartColor = System.Drawing.Color.LightGray;
            this.progressBarAdv1.BackgroundStyle = Syncfusion.Windows.Forms.Tools.ProgressBarBackgroundStyles.Tube;
            this.progressBarAdv1.BackMultipleColors = new System.Drawing.Color[0];
            this.progressBarAdv1.BackSegments = false;
            this.progressBarAdv1.BackTubeEndColor = System.Drawing.Color.White;
            this.progressBarAdv1.BackTubeStartColor = System.Drawing.Color.LightGray;
            this.progressBarAdv1.BorderColor = System.Drawing.Color.Black;
            this.progressBarAdv1.CustomWaitingRender = false;
            this.progressBarAdv1.FontColor = System.Drawing.Color.White;
            this.progressBarAdv1.ForeColor = System.Drawing.Color.FromArgb(((System.Byte)(255)), ((System.Byte)(128)), ((System.Byte)(0)));
            this.progressBarAdv1.ForegroundImage = null;
            this.progressBarAdv1.GradientEndColor = System.Drawing.Color.Lime;
            this.progressBarAdv1.GradientStartColor = System.Drawing.Color.Red;
            this.progressBarAdv1.Location = new System.Drawing.Point(8, 32);
            this.progressBarAdv1.MultipleColors = new System.Drawing.Color[0];
            this.progressBarAdv1.Name = "progressBarAdv1";
            this.progressBarAdv1.ProgressStyle = Syncfusion.Windows.Forms.Tools.ProgressBarStyles.Tube;
            this.progressBarAdv1.SegmentWidth = 5;
            this.progressBarAdv1.Size = new System.Drawing.Size(240, 16);
            this.progressBarAdv1.Step = 1;
            this.progressBarAdv1.TabIndex = 0;
            this.progressBarAdv1.Text = "progressBarAdv1";
            this.progressBarAdv1.TextStyle = Syncfusion.Windows.Forms.Tools.ProgressBarTextStyles.Both;
            this.progressBarAdv1.ThemesEnabled = false;
            this.progressBarAdv1.TubeEndColor = System.Drawing.Color.Transparent;
            this.progressBarAdv1.TubeStartColor = System.Drawing.Color.FromArgb(((System.Byte)(255)), ((System.Byte)(128)), ((System.Byte)(0)));
            this.progressBarAdv1.WaitingGradientWidth = 400;
            // 
            // lMessage
            // 
            this.lMessage.AutoSize = true;
            this.lMessage.Location = new System.Drawing.Point(8, 8);
            this.lMessage.Name = "lMessage";
            this.lMessage.Size = new System.Drawing.Size(50, 16);
            this.lMessage.TabIndex = 1;
            this.lMessage.Text = "Message";
            this.lMessage.TextAlign = System.Drawing.ContentAlignment.MiddleLeft;
            // 
            // bCancel
            // 
            this.bCancel.DialogResult = System.Windows.Forms.DialogResult.Cancel;
            this.bCancel.Location = new System.Drawing.Point(88, 72);
            this.bCancel.Name = "bCancel";
            this.bCancel.TabIndex = 2;
            this.bCancel.Text = "Cancel";
            this.bCancel.Click += new System.EventHandler(this.bCancel_Click);
            // 
            // progressBarAdv2
            // 
            this.progressBarAdv2.BackGradientEndColor = System.Drawing.Color.White;
            this.progressBarAdv2.BackGradientStartColor = System.Drawing.Color.LightGray;
            this.progressBarAdv2.BackgroundStyle = Syncfusion.Windows.Forms.Tools.ProgressBarBackgroundStyles.Tube;
            this.progressBarAdv2.BackMultipleColors = new System.Drawing.Color[0];
            this.progressBarAdv2.BackSegments = false;
            this.progressBarAdv2.BackTubeEndColor = System.Drawing.Color.White;
            this.progressBarAdv2.BackTubeStartColor = System.Drawing.Color.LightGray;
            this.progressBarAdv2.BorderColor = System.Drawing.Color.Black;
            this.progressBarAdv2.CustomWaitingRender = false;
            this.progressBarAdv2.FontColor = System.Drawing.Color.White;
            this.progressBarAdv2.ForeColor = System.Drawing.Color.FromArgb(((System.Byte)(255)), ((System.Byte)(128)), ((System.Byte)(0)));
            this.progressBarAdv2.ForegroundImage = null;
            this.progressBarAdv2.GradientEndColor = System.Drawing.Color.Lime;
            this.progressBarAdv2.GradientStartColor = System.Drawing.Color.Red;
            this.progressBarAdv2.Location = new System.Drawing.Point(8, 48);
            this.progressBarAdv2.MultipleColors = new System.Drawing.Color[0];
            this.progressBarAdv2.Name = "progressBarAdv2";
            this.progressBarAdv2.ProgressStyle = Syncfusion.Windows.Forms.Tools.ProgressBarStyles.Tube;
            this.progressBarAdv2.SegmentWidth = 5;
            this.progressBarAdv2.Size = new System.Drawing.Size(240, 16);
            this.progressBarAdv2.Step = 1;
            this.progressBarAdv2.TabIndex = 0;
            this.progressBarAdv2.Text = "progressBarAdv1";
            this.progressBarAdv2.TextStyle = Syncfusion.Windows.Forms.Tools.ProgressBarTextStyles.Both;
            this.progressBarAdv2.ThemesEnabled = false;
            this.progressBarAdv2.TubeEndColor = System.Drawing.Color.Transparent;
            this.progressBarAdv2.TubeStartColor = System.Drawing.Color.FromArgb(((System.Byte)(255)), ((System.Byte)(128)), ((System.Byte)(0)));
            this.progressBarAdv2.WaitingGradientWidth = 400;
            // 
            // ProgressForm
            // 
            this.AutoScaleBaseSize = new System.Drawing.Size(5, 13);
            this.CancelButton = this.bCancel;
            this.ClientSize = new System.Drawing.Size(258, 104);
            this.ControlBox = false;
            this.Controls.Add(this.bCancel);
            this.Controls.Add(this.lMessage);
            this.Controls.Add(this.progressBarAdv1);
            this.Controls.Add(this.progressBarAdv2);
            this.FormBorderStyle = System.Windows.Forms.FormBorderStyle.FixedToolWindow;
            this.Name = "ProgressForm";
            this.ShowInTaskbar = false;
            this.StartPosition = System.Windows.Forms.FormStartPosition.CenterScreen;
            this.Text = "Action";
            ((System.ComponentModel.ISupportInitialize)(this.progressBarAdv1)).EndInit();
            ((System.ComponentModel.ISupportInitialize)(this.progressBarAdv2)).EndInit();
            this.ResumeLayout(false);

        }
		#endregion

		#region IProgressVisualisation Members

		//See: ProgressItem
		public void Done(Zalrafen.Kernel.ProgressItem progress)
		{
			if (disposed)
				return;

			// Close on a form shown with Show also disposes it, which sets disposed.
			Close();
		}

		// See: ProgressItem
		// See: ProgressType
		public void Progress(Zalrafen.Kernel.ProgressItem progress, string message)
		{
			if (disposed)
				return;

			// The item's Name replaces the designer title "Action".
			Text = progress.Name;
            // Each new top-level step empties the sub-task bar.
            progressBarAdv2.Value = 0;
            // Value is set to 0 first, so it fits this Maximum of 1 and the bar shows empty until
            // a Sub reports.
            progressBarAdv2.Maximum = 1;

			if (progress.Type == ProgressType.Absolute)
			{
				progressBarAdv1.Maximum = progress.Max;
				progressBarAdv1.Value = progress.Count;
                // Restores the text style, because an earlier percent update on this bar may have
                // set it to None.
                progressBarAdv1.TextStyle = Syncfusion.Windows.Forms.Tools.ProgressBarTextStyles.Both;
			}
			else
			{
				// Percent is mapped to 1000 steps, so 0.25 gives 250; the cast truncates, so
				// 0.2509 also gives 250.
				progressBarAdv1.Maximum = 1000;
				progressBarAdv1.Value = (int)(progress.Percent * 1000);
				progressBarAdv1.TextStyle = Syncfusion.Windows.Forms.Tools.ProgressBarTextStyles.None;
			}
			
			lMessage.Text = message;
            // Create alone shows nothing; the form appears on the first Progress call only.
            if(!Visible)
			    Show();

			// Pumps pending messages so the dialog repaints and a Cancel click is handled while
			// the task runs on the UI thread.
			Application.DoEvents();
		}

		#endregion

		#region Sub Visualisation

		/// <summary>
		/// Only the Cancel button sets this; tasks must poll it to stop.
		/// </summary>
		public bool Cancelled
		{
			get { return cancelled; }
		}

		public Zalrafen.Kernel.IProgressVisualisation CreateSubVisualisation()
		{
            // Calling this again keeps the same bar visible and returns another Sub writing to it.
            progressBarAdv2.Visible = true;
			// The Sub writes to progressBarAdv2 and shares this form's cancelled and disposed
			// state.
			return new Sub(this);
		}

		private class Sub : Zalrafen.Kernel.IProgressVisualisation
		{
			ProgressForm progressForm = null;

			public Sub(ProgressForm progressForm)
			{
				this.progressForm = progressForm;
			}

			#region IProgressVisualisation Members

			public void Done(Zalrafen.Kernel.ProgressItem progress)
			{
				if (progressForm.disposed)
					return;
                
                // Empties the sub-task bar but leaves it visible for the next sub-task; the form
                // stays open.
                progressForm.progressBarAdv2.Value = 0;
				progressForm.progressBarAdv2.Maximum = 1;
			}

			/// <summary>
			/// Callers below a Sub get null and must handle it before reporting a deeper level.
			/// </summary>
			public Zalrafen.Kernel.IProgressVisualisation CreateSubVisualisation()
			{
				// Only one level of nesting is supported.
				return null;
			}

			public bool Cancelled
			{
				get { return progressForm.cancelled; }
			}

			public void Progress(Zalrafen.Kernel.ProgressItem progress, string message)
			{
				if (progressForm.disposed)
					return;

				// Uses the same Absolute and percent mapping as the form's Progress, but without
				// touching the title, message or top bar.
				if (progress.Type == ProgressType.Absolute)
				{
					progressForm.progressBarAdv2.Maximum = progress.Max;
					progressForm.progressBarAdv2.Value = progress.Count;
                    progressForm.progressBarAdv2.TextStyle = Syncfusion.Windows.Forms.Tools.ProgressBarTextStyles.Both;
				}
				else
				{
					progressForm.progressBarAdv2.Maximum = 1000;
                    progressForm.progressBarAdv2.Value = (int)(progress.Percent * 1000);
                    progressForm.progressBarAdv2.TextStyle = Syncfusion.Windows.Forms.Tools.ProgressBarTextStyles.None;
				}

				// Pumps messages so the sub-task bar repaints and a Cancel click is seen between
				// steps.
				Application.DoEvents();
			}

			#endregion
		}
		#endregion

	    private void bCancel_Click(object sender, System.EventArgs e)
	    {
			// Tasks see this through Cancelled on the form or on any Sub the next time they poll.
			cancelled = true;
	    }
    }
}
