/*
 * A popup with a "Press Key" caption above a label that shows a DirectInput key. ListenDX(true)
 * subscribes to Global.KeyCapture's key event and ListenDX(false) unsubscribes, so the calls must
 * be paired. Each event sets keyInput.Key, which the owner can read through the public keyInput
 * field.
 */
using System;
using System.ComponentModel;
using System.Drawing;
using System.Windows.Forms;
using SlimDX.DirectInput;
using Zalrafen.Designer.Shared;
using Zalrafen.Kernel;
using Zalrafen.Kernel.CModel;

namespace Zalrafen.Designer
{
	internal class DxKeyTypeEditorPopup : System.Windows.Forms.UserControl
	{
		private System.Windows.Forms.Label label;
		public KeyInputLabel keyInput;
		private System.ComponentModel.Container components = null;

		public DxKeyTypeEditorPopup()
		{
			InitializeComponent();
		}
        protected override void Dispose(bool disposing)
        {
            if (disposing && components != null) components.Dispose();
            base.Dispose(disposing);
        }

		internal void ListenDX(bool listen)
		{
			if (listen)
			{
				Global.KeyCapture.KeyEvent += new DxKeyboardHandler(KeyCapture_KeyEvent);
			}
			else
			{
				// Removal with a fresh delegate works because delegates compare equal by target
				// and method.
				Global.KeyCapture.KeyEvent -= new DxKeyboardHandler(KeyCapture_KeyEvent);
			}
		}

		#region Component Designer generated code
		/// <summary>
		/// Required method for Designer support - do not modify
		/// the contents of this method with the code editor.
		/// </summary>
		private void InitializeComponent()
		{
			this.label = new System.Windows.Forms.Label();
			this.keyInput = new KeyInputLabel();
			this.SuspendLayout();
			// 
			// label
			// 
			this.label.BackColor = System.Drawing.SystemColors.ActiveCaption;
			this.label.Dock = System.Windows.Forms.DockStyle.Top;
			this.label.ForeColor = System.Drawing.SystemColors.ActiveCaptionText;
			this.label.Location = new System.Drawing.Point(0, 0);
			this.label.Name = "label";
			this.label.Size = new System.Drawing.Size(168, 16);
			this.label.TabIndex = 0;
			this.label.Text = "Press Key";
			this.label.TextAlign = System.Drawing.ContentAlignment.MiddleCenter;
			// 
			// keyInput
			// 
			this.keyInput.BackColor = System.Drawing.SystemColors.Window;
			this.keyInput.BorderStyle = System.Windows.Forms.BorderStyle.FixedSingle;
			this.keyInput.Dock = System.Windows.Forms.DockStyle.Fill;
			this.keyInput.Key = SlimDX.DirectInput.Key.D0;
			this.keyInput.Location = new System.Drawing.Point(0, 16);
			this.keyInput.Name = "keyInput";
			this.keyInput.Size = new System.Drawing.Size(168, 24);
			this.keyInput.TabIndex = 1;
			this.keyInput.TabStop = true;
			this.keyInput.Text = "None";
			this.keyInput.TextAlign = System.Drawing.ContentAlignment.MiddleCenter;
			// 
			// KeyTypeEditorPopup
			// 
			this.Controls.Add(this.keyInput);
			this.Controls.Add(this.label);
			this.Name = "KeyTypeEditorPopup";
			this.Size = new System.Drawing.Size(168, 40);
			this.ResumeLayout(false);

		}
		#endregion

		private void KeyCapture_KeyEvent(object sender, KeyboardState keyState)
		{
			// Only the first pressed key in enum value order is taken. If no key is pressed, Key
			// keeps its previous value.
			foreach (Key key in Enum.GetValues(typeof(Key)))
			{
				if (keyState.IsPressed(key))
				{
					this.keyInput.Key = key;
					break;
				}
			}
		}

		internal class KeyInputLabel : System.Windows.Forms.Label
		{
			Key key;

			public Key Key
			{
				get { return this.key; }
				// Invalidate triggers a repaint so the new key text is drawn.
				set { this.key = value; Invalidate(); }
			}

			private TypeConverter tc;

			/// <summary>
			/// The setter discards values, so the displayed text always comes from key. Unknown
			/// shows "&lt;unknown&gt;", and any other key goes through the converter.
			/// </summary>
			public override string Text
			{
				get
				{
					if (key == Key.Unknown) return "<unknown>";
					return tc.ConvertToInvariantString(key);
				}
				set { }
			}

			public KeyInputLabel()
			{
				// These styles let the label take focus and clicks like an input control.
				SetStyle(ControlStyles.Selectable, true);
				SetStyle(ControlStyles.StandardClick, true);

				TabStop = true;

				tc = VTypeDescriptor.GetConverter(typeof(Keys));
			}

			protected override void OnPaint(PaintEventArgs e)
			{
				base.OnPaint(e);

				Rectangle r = this.ClientRectangle;
				// DrawRectangle's outline extends one pixel past the given size, so shrinking by
				// one keeps the border inside the client area.
				r.Width--;
				r.Height--;
				e.Graphics.DrawRectangle(Pens.Red, r);


			}

		}
	}
}
