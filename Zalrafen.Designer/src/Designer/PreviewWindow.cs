using System;
using System.Drawing;
using System.ComponentModel;
using System.Windows.Forms;

namespace Zalrafen.Designer
{
    /// <summary>
    /// Hosts a single preview control.
    /// </summary>
    internal class PreviewWindow : System.Windows.Forms.UserControl, IPreview
    {
        /// <summary>
        /// Required designer variable.
        /// </summary>
        private System.ComponentModel.Container components = null;

        public PreviewWindow()
        {
            // This call is required by the Windows.Forms Designer.
            InitializeComponent();
        }

        /// <summary>
        /// Clean up any resources being used.
        /// </summary>
        protected override void Dispose( bool disposing )
        {
            if( disposing )
            {
                if( components != null )
                    components.Dispose();
            }
            base.Dispose( disposing );
        }

        #region Designer generated code
        /// <summary>
        /// Required method for Designer support - do not modify
        /// the contents of this method with the code editor.
        /// </summary>
        private void InitializeComponent()
        {
            // 
            // PreviewWindow
            // 
            this.AutoScroll = true;
            this.BackColor = System.Drawing.Color.FromArgb(( ( System.Byte )( 222 ) ), ( ( System.Byte )( 222 ) ), ( ( System.Byte )( 222 ) ) );
            this.ForeColor = System.Drawing.Color.FromArgb(( ( System.Byte )( 122 ) ), ( ( System.Byte )( 122 ) ), ( ( System.Byte )( 122 ) ) );
            this.Name = "PreviewWindow";
            this.Size = new System.Drawing.Size( 160, 128 );

        }
        #endregion

        /// <summary>
        /// Removes every hosted control without disposing it.
        /// </summary>
        public void Clear( )
        {
            this.Controls.Clear( );
 
            // Returns early when the same control is already the only child, which avoids removing
            // and re-adding it.
            return;
        }

        /// <summary>
        /// Set the PreviewWindow control used in the Zalrafen.Designer forms
        /// </summary>
        /// <param name="control"></param>
        public void SetControl( System.Windows.Forms.Control control )
        {   
            if( control != null )
            {
                if( this.Controls.Count == 1 && this.Controls[ 0 ] == control)
                {
                    return;
                }

                Clear( );
                Controls.Add( control );

                //Ensure that the control is positioned within the client;
                this.ScrollControlIntoView( control );
            }
            else
            {
                Clear( );
            }

            return;
        }
    }
}
