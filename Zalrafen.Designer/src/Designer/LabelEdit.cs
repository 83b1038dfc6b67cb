using System; 
using System.Windows.Forms;
using System.Drawing;

namespace Zalrafen.Designer
{
	/// <summary>
	/// Places a borderless TextBox over a label and reports the result once through the
	/// LabelEditHandler, along with the caller's stateObject.
	/// </summary>
	internal class LabelEdit
	{
		#region LabelEdit._txtBox

		// The TextBox that will be used to edit the label contents
		private class _TextBox  : TextBox 
		{
			private LabelEdit labelEdit;
			public _TextBox(LabelEdit labelEdit)
			{
				this.labelEdit = labelEdit;
			}
			
			protected override bool ProcessCmdKey(ref Message msg, Keys keyData)
			{
				// Escape is caught here as well as in ProcessDialogKey, so the edit is cancelled
				// whichever path sees the key first.
				if(keyData == Keys.Escape)
				{
					labelEdit.EndEdit(false, Tabbed.None );
					return true;
				}    
				return base.ProcessCmdKey (ref msg, keyData);
			}

			protected override bool ProcessDialogKey (Keys keyData ) 
			{
				if(keyData == Keys.Return)
				{
					labelEdit.EndEdit(true, Tabbed.None );
					return true;
				}    
				else if(keyData == Keys.Escape )
				{
					labelEdit.EndEdit(false, Tabbed.None);
					return true;			
				}
				else if (keyData == Keys.Tab )
				{
					// Tab accepts the edit and asks the caller to move to the next item. Shift+Tab
					// below moves to the previous one.
					labelEdit.EndEdit(true, Tabbed.Next);
					return true;			
				} 
				else if ( keyData == (Keys.Shift | Keys.Tab ))
				{
					labelEdit.EndEdit(true, Tabbed.Prev);
					return true;			
				}
    
				return base.ProcessDialogKey( keyData );
			}
		}
		#endregion

		#region Variables
		private LabelEditHandler handler;
		private _TextBox textBox;
		private Graphics g;
		private object stateObject;
		private int minW = 0;
		#endregion

		public void Commit()
		{
			EndEdit(true, Tabbed.None);
		}

		public LabelEdit( Control parent, Color foreColor, Color backColor,
			Rectangle position, string labelText, LabelEditHandler handler,
			object stateObject, HorizontalAlignment align, bool autoSize, int parentControlIndex)
			:this(parent, foreColor, backColor,
			position, labelText, handler,
			stateObject, align, autoSize, false)
		{
			// The z-order is applied after the main constructor has created and shown the box. If
			// the index is rejected, the exception is ignored and the box keeps its default
			// position.
			try { parent.Controls.SetChildIndex(textBox, parentControlIndex); }
			catch (Exception){ }
        }

        #region ConstructorLabelEdit(Parent, Color, Color, Rect, ..., HorAlign, bool) 
        /// <summary>Var declarations and ctor</summary>
        public LabelEdit( Control parent, Color foreColor, Color backColor,
			Rectangle position, string labelText, LabelEditHandler handler,
			object stateObject, HorizontalAlignment align, bool autoSize)
			:this(parent, foreColor, backColor,
			position, labelText, handler,
			stateObject, align, autoSize, false)
		{
		}
        #region ConstructorLabelEdit(Parent, Color, Color, Rect, ..., HorAlign, bool) [3]
        /// <summary>Init</summary>
        public LabelEdit(Control parent, Color foreColor, Color backColor,
            Rectangle position, string labelText, LabelEditHandler handler,
            object stateObject, HorizontalAlignment align, bool autoSize, bool multiline)
        {
            this.handler = handler;
            this.stateObject = stateObject;
            // The starting width is the floor for auto-growth, so a short label never shrinks the
            // box below the original slot.
            minW = position.Width;

            textBox = new _TextBox(this);
            textBox.AutoSize = autoSize;
            textBox.Visible = false;
            textBox.TextAlign = align;
            // Set the text box's ForeColor and BackColor
            textBox.ForeColor = foreColor;
            textBox.BackColor = backColor;
            textBox.Multiline = multiline;

            // THIS ISN'T IDEAL. But we need to know the size of the text, which requires a graphics context.
            // We're not drawing on the screen but rather just using it to get a graphics context we can measure the
            // text from.
            g = Graphics.FromHwnd(textBox.Handle);

            // We need to detect every time the text box's size gets changed so that we can manually detect the text length
            // and increase or decrease the textbox length appropriately. We also need to detect when the text has been
            // changed.
            if (autoSize)
            {
                // Growing with the text happens only when autoSize is set. Otherwise the box keeps
                // the given size.
                textBox.SizeChanged += new EventHandler(textBox_SizeChanged);
                textBox.TextChanged += new EventHandler(textBox_TextChanged);
            }

            textBox.LostFocus += new EventHandler(textBox_LostFocus);

            textBox.Parent = parent;
            textBox.Text = labelText;
            textBox.Location = position.Location;
            textBox.Size = position.Size;
            textBox.BorderStyle = BorderStyle.None;
            textBox.AcceptsReturn = true;
            textBox.SelectAll();

            // A box shorter than the slot is centred vertically. For example, with a slot height
            // of 20 and a box height of 14, it sits 3 pixels below position.Y.
            if (textBox.Height < position.Height)
                textBox.Location = new Point(position.X, position.Y + (position.Height - textBox.Height) / 2);

            textBox.Show();
            textBox.Focus();
        }
        #endregion
        #endregion

        #region EndEdit(), Textbox.LostFocus(), SizeChanged(), TextChanged()
        private void EndEdit(bool ok, Tabbed tabbed)
		{
			// EndEdit can be reached from keys, Commit and LostFocus, but it only acts while the
			// box exists. It clears textBox at the end, so every later call does nothing.
			if(textBox != null && textBox.Created)
			{
				// The text is captured first, so the handler gets the typed text even after the
				// box is gone.
				string saveLabelText = textBox.Text;

				// Remove the event handlers
				textBox.SizeChanged -= new EventHandler(textBox_SizeChanged);
				// The handlers are unhooked before the handler is called and the box is removed.
				// Otherwise losing focus during removal would call EndEdit again with ok=true.
				textBox.LostFocus -= new EventHandler(textBox_LostFocus);
				textBox.TextChanged -= new EventHandler(textBox_TextChanged);

                LabelEditHandler hDelegate;
                // The delegate is copied to a local, so the null check and the call use the same
                // value.
                if (null != (hDelegate = handler))
                    hDelegate.Invoke(this,
                        new LabelEditEventArgs(ok ? DialogResult.OK : DialogResult.Cancel, tabbed, saveLabelText, stateObject));

				// Remove the text box from the list of controls.
				// This will kill the text box, since the WinForms code removes it
				// from the parent's Controls array.
				textBox.Parent.Controls.Remove(textBox);
				// Nulling the field marks the edit as finished for the guard above.
				textBox = null;
 			}  
		}

		// If we lose focus on the text box, we'll just accept our modifications.
		private void textBox_LostFocus(object sender, System.EventArgs e)
		{
			EndEdit(true, Tabbed.None);
		}

		// We need to keep the size of the text box with a reasonable width. This will detect every time the size has
		// changed and will keep it at a minimum width of 5.
		private void textBox_SizeChanged(object sender, System.EventArgs e)
		{
			if (textBox.Width < 5)
				textBox.Width = 5;
		}

		// This will detect every time the text is changed and will manually convert the size of the text (in pixels) into
		// a compatible measurement, which will be passed to the textbox size. This will increase or decrease the textbox
		// size appropriately.
		private void textBox_TextChanged(object sender, System.EventArgs e)
		{
			int sel = textBox.SelectionStart;
			// The width of the text box will be roughly the width of the text as it would be on the screen.
			int width;
			SizeF sz = g.MeasureString(textBox.Text, textBox.Font, 1000,
				StringFormat.GenericTypographic);
			// The measurement wraps at 1000 pixels, and 5 pixels of padding are added. A text
			// measuring 80.4 gives 85, and minW still applies.
			width = (int)sz.Width + 5;
            if (width < minW)
                width = minW;
			textBox.Width = width;
			
			// Jumping to 0 and back forces the view to scroll from the start, so the caret stays
			// visible after the width changes.
			textBox.SelectionStart = 0;
			textBox.SelectionStart = sel;
			textBox.ScrollToCaret();
		}
		#endregion

	}
}
