/*
 * Shows a modal dialog where the user enters a name, a company, an e-mail address and an
 * installation code, and hands these back to the caller of the static ShowDialog. Each text change
 * and each code entry reruns Validate_Input. It enables OK only when every field is filled, the
 * e-mail matches a pattern, and the code matched one of the supplied ClientLicense objects. The
 * code-entry handler finds that license and keeps its index in codeValidationChecked, which
 * ShowDialog returns as licIndex. Through key preview, Ctrl+V in the code control's box at
 * Controls[5] is caught and spread over the code boxes by Paste.
 */
using System;
using System.Drawing;
using System.ComponentModel;
using System.Windows.Forms;
using System.Runtime.InteropServices;
using System.Security;

using Desaware.MachineLicense;

namespace Zalrafen.Kernel 
{
	// Code Entry Form for users to enter their licenses

	// This form is intended to be a model for integrating Desaware's licensing system
	// into an applicaton. Customers are encouraged to modify the form to match their
	// style and perferences, but we suggest that all elements of the form be left intact
	// for a correct end user experience.
	
	/// <summary>
	/// The license enter form
	/// License ClientLicense
	/// </summary>
	internal sealed class LicenseEnterForm : System.Windows.Forms.Form
	{
		private System.Windows.Forms.TextBox  tbName;
		private System.Windows.Forms.TextBox  tbCompany;
		private System.Windows.Forms.TextBox  tbEMail;
		private System.Windows.Forms.Button   btCancel;
		private System.Windows.Forms.Button   btDemo;
		private System.Windows.Forms.Button   btOk;
		private System.Windows.Forms.Label	  lbMessage;
		private System.Windows.Forms.Label	  lbMessage2;
		private ClientLicense[] lics;

		/// <summary>
		/// Required designer variable.
		/// </summary>
		private System.ComponentModel.Container components = null;

		/// <summary>
		/// flags to determine whether the license code has been checked for validity
		/// and whether all parts of the license information have been validated also.
		/// </summary>
		private bool inputIsValid = false;
		private bool codeIsValid = false;

		/// <summary>
		/// Holds the index into lics of the first license that accepted the install code, or -1
		/// while no license has matched.
		/// </summary>
		private int codeValidationChecked = -1;
		private Desaware.MachineLicense.CodeEntryControl tbCodeEntry;

		private System.Text.RegularExpressions.Regex emailRegex = new System.Text.RegularExpressions.Regex("");

		[DllImport("User32.dll", CharSet=CharSet.Auto)][SuppressUnmanagedCodeSecurity]
		public static extern IntPtr SendMessage(IntPtr windowHandle, int msg, int w, Keys l);

		/// <summary>
		/// Show the license dialog.
		/// Returns the user entered information in cData, an install code in installCode
		/// and the index of the matching license in licIndex.
		/// If the dialog is not confirmed, installCode is null and licIndex is -1.
		/// </summary>
		public static DialogResult ShowDialog(IWin32Window owner, ClientLicense[] lics, out string installCode, out int licIndex, out System.Collections.Specialized.StringDictionary cData)
		{		
            // The form is shown modally before any field is read, so the values below are the ones
            // left when the dialog closed.
            LicenseEnterForm le = new LicenseEnterForm(lics);
            DialogResult result = le.ShowDialog(owner);

			installCode = null;
            licIndex = -1;
            cData = new System.Collections.Specialized.StringDictionary();

            // The contact data is collected even when the dialog is cancelled; a key is added only
            // when its trimmed value is not blank.
            if (le.tbName.Text.Trim() != "")
                cData.Add("NAME", le.tbName.Text.Trim());

            if (le.tbCompany.Text.Trim() != "")
                cData.Add("COMPANY", le.tbCompany.Text.Trim());

            if (le.tbEMail.Text.Trim() != "")
                cData.Add("EMAIL", le.tbEMail.Text.Trim());

            // OK can only be pressed once Validate_Input has seen codeValidationChecked at 0 or
            // more, so licIndex is then a real index into lics.
            if (result == DialogResult.OK)
            {
                installCode = le.tbCodeEntry.InstallCode;
                licIndex = le.codeValidationChecked;
            }

			return result;
		}

		private LicenseEnterForm(ClientLicense[] lics)
		{
			//
			// Required for Windows Form Designer support
			//
			this.InitializeComponent();

            // The background image depends on whether the entry assembly defines a type named
            // Launcher.DESIGNER.
            bool IsDesignerCall = System.Reflection.Assembly.GetEntryAssembly().GetType("Launcher.DESIGNER") != null;

            // Disposing the demo button removes it from the form, leaving only OK and Cancel.
            this.btDemo.Dispose();

            System.IO.Stream s = typeof(LicenseEnterForm).Assembly.GetManifestResourceStream(IsDesignerCall ? "lic_pro.jpg" : "lic_pro_pre.jpg");
            this.BackgroundImage = Image.FromStream(s);

            // This replaces the designer text, and clearing lbMessage2 hides the designer's hint
            // about leaving the code empty.
            lbMessage.Text = "Please fill out all fields in the form below in order to activate your copy of Zalrafen Professional Edition on the Zalrafen-USB-Dongle.\nYour license will be activated by our online licensing server.\nNo further personal or private data will be transferred. Please ensure that your Internet connectivity is working before proceeding.";
            lbMessage2.Text = "";

            this.lics = lics;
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

		#region Windows Forms Designer generated code
		/// <summary>
		/// Required method for Designer support. Do not modify
		/// the contents of this method with the code editor.
		/// </summary>
		private void InitializeComponent() 
		{
            this.tbCodeEntry = new Desaware.MachineLicense.CodeEntryControl();
			this.tbName = new System.Windows.Forms.TextBox();
			this.tbCompany = new System.Windows.Forms.TextBox();
			this.tbEMail = new System.Windows.Forms.TextBox();
			this.btCancel = new System.Windows.Forms.Button();
			this.btDemo = new System.Windows.Forms.Button();
			this.btOk = new System.Windows.Forms.Button();
            this.lbMessage = new System.Windows.Forms.Label();
            this.lbMessage2 = new System.Windows.Forms.Label();
			this.SuspendLayout();
			// 
            // tbCodeEntry
            // 
            this.tbCodeEntry.License = null;
            this.tbCodeEntry.Location = new System.Drawing.Point(304, 305);
            this.tbCodeEntry.Name = "tbCodeEntry";
            this.tbCodeEntry.Size = new System.Drawing.Size(353, 20);
            this.tbCodeEntry.TabIndex = 4;
            this.tbCodeEntry.LicenseCodeEntered += new Desaware.MachineLicense.CodeEntryControl.LicenseCodeEnteredEventHandler(this.tbCodeEntry_LicenseCodeEntered);
            // 
			// tbName
			// 
			this.tbName.Location = new System.Drawing.Point(304, 209);
			this.tbName.Name = "tbName";
			this.tbName.Size = new System.Drawing.Size(352, 20);
			this.tbName.TabIndex = 1;
			this.tbName.Text = "";
			this.tbName.TextChanged += new System.EventHandler(this.Validate_Input);
			// 
			// tbCompany
			// 
			this.tbCompany.Location = new System.Drawing.Point(304, 241);
			this.tbCompany.Name = "tbCompany";
			this.tbCompany.Size = new System.Drawing.Size(352, 20);
			this.tbCompany.TabIndex = 2;
			this.tbCompany.Text = "";
			this.tbCompany.TextChanged += new System.EventHandler(this.Validate_Input);
			// 
			// tbEMail
			// 
			this.tbEMail.Location = new System.Drawing.Point(304, 273);
			this.tbEMail.Name = "tbEMail";
			this.tbEMail.Size = new System.Drawing.Size(352, 20);
			this.tbEMail.TabIndex = 3;
			this.tbEMail.Text = "";
			this.tbEMail.TextChanged += new System.EventHandler(this.Validate_Input);
			// 
			// btCancel
			// 
			this.btCancel.BackColor = System.Drawing.SystemColors.Control;
			this.btCancel.DialogResult = System.Windows.Forms.DialogResult.Cancel;
			this.btCancel.Location = new System.Drawing.Point(584, 400);
			this.btCancel.Name = "btCancel";
			this.btCancel.TabIndex = 7;
			this.btCancel.Text = "Cancel";
			// 
			// btDemo
			// 
			this.btDemo.BackColor = System.Drawing.SystemColors.Control;
			this.btDemo.DialogResult = System.Windows.Forms.DialogResult.Ignore;
			this.btDemo.Location = new System.Drawing.Point(304, 400);
			this.btDemo.Name = "btDemo";
			this.btDemo.Size = new System.Drawing.Size(176, 23);
			this.btDemo.TabIndex = 8;
			this.btDemo.Text = "30 Days Demo";
			// 
			// btOk
			// 
			this.btOk.BackColor = System.Drawing.SystemColors.Control;
			this.btOk.DialogResult = System.Windows.Forms.DialogResult.OK;
            this.btOk.Enabled = false;
			this.btOk.Location = new System.Drawing.Point(496, 400);
			this.btOk.Name = "btOk";
			this.btOk.TabIndex = 6;
			this.btOk.Text = "Ok";

			//
            // lbMessage
            //
            this.lbMessage.BackColor = System.Drawing.Color.Transparent;                        
            this.lbMessage.ForeColor = System.Drawing.Color.FromArgb(122, 122, 122);
            this.lbMessage.Location = new System.Drawing.Point(302, 133);
            this.lbMessage.Name = "lbMessage";
            this.lbMessage.Size = new System.Drawing.Size(362, 72);
            this.lbMessage.TabIndex = 11;
            this.lbMessage.Text = "Please fill out all fields in the form below in order to activate your copy of Zalrafen Professional Edition on the Zalrafen-USB-Dongle. Your license will be activated by our online licensing server. No further personal details will be transferred.";


            //
            // lbMessage2
            //
            this.lbMessage2.BackColor = System.Drawing.Color.Transparent; 
            this.lbMessage2.ForeColor = System.Drawing.Color.FromArgb(122, 122, 122);                                    
            this.lbMessage2.Location = new System.Drawing.Point(302, 328);
            this.lbMessage2.Name = "lbMessage2";
            this.lbMessage2.Size = new System.Drawing.Size(322, 16);
            this.lbMessage2.TabIndex = 11;
            this.lbMessage2.Text = "Leave this field emtpy to activate the 30 days demo/trial period";

			// 
			// form
			// 
			this.AutoScaleBaseSize = new System.Drawing.Size(5, 13);
			this.BackColor = System.Drawing.Color.White;
			this.ClientSize = new System.Drawing.Size(688, 444);
			this.ControlBox = false;
			this.Controls.Add(this.lbMessage);
            this.Controls.Add(btCancel);
            this.Controls.Add(tbName);
            this.Controls.Add(tbCodeEntry);
            this.Controls.Add(tbCompany);
            this.Controls.Add(tbEMail);
            this.Controls.Add(btDemo);
			this.Controls.Add(btOk);
            this.Controls.Add(this.lbMessage2);
			this.Font = new System.Drawing.Font("Microsoft Sans Serif", 8.25F, System.Drawing.FontStyle.Regular, System.Drawing.GraphicsUnit.Point, ((System.Byte)(0)));
			this.FormBorderStyle = System.Windows.Forms.FormBorderStyle.FixedToolWindow;
			this.KeyPreview = true;
			this.Name = "LicenseEnterForm";
			this.ShowInTaskbar = false;
			this.StartPosition = System.Windows.Forms.FormStartPosition.CenterScreen;
			this.KeyDown += new System.Windows.Forms.KeyEventHandler(this.LicenseEnterForm_KeyDown);
			this.ResumeLayout(false);
		}
		
		#endregion

        
		/// <summary>
		/// Starts from valid and lets any failed check clear the flag, so every rule must pass for
		/// OK to be enabled.
		/// </summary>
		private void Validate_Input(object sender, System.EventArgs e)
		{
			inputIsValid = true;

			if(tbName.Text.Trim()=="")
			{
				inputIsValid = false;
			}

			if(tbCompany.Text.Trim()=="")
			{
				inputIsValid = false;
			}

			if(!System.Text.RegularExpressions.Regex.IsMatch(tbEMail.Text,"^([\\w-\\.]+)@((\\[[0-9]{1,3}\\.[0-9]{1,3}\\.[0-9]{1,3}\\.)|(([\\w-]+\\.)+))([a-zA-Z]{2,4}|[0-9]{1,3})(\\]?)$"))
			{
                inputIsValid = false;
			}

			if(tbCodeEntry.InstallCode == null || tbCodeEntry.InstallCode.Trim() == "")
			{
				inputIsValid = false;
			}

			if(codeIsValid == false)
			{
				inputIsValid = false;
			}

            if (codeValidationChecked < 0)
            {
                inputIsValid = false;
            }
			
			btOk.Enabled = inputIsValid;

		
		}

		// Handles the code entered event from the code entry control.

		// Validate the code and set a flag - the licensekeydata field will be
		// filled in by the code entry control
		private void tbCodeEntry_LicenseCodeEntered(object Sender, Desaware.MachineLicense.CodeEntryEventArgs e)
		{
			codeIsValid = e.IsValid;

            // Reset first, so a code that no longer matches cannot keep an old license index.
            codeValidationChecked = -1;

            // With lics as {null, A, B}, where A rejects the code and B accepts it, the null is
            // skipped and codeValidationChecked becomes 2; a null lics leaves -1.
            if (codeIsValid == true && lics != null)
            {
                for (int n = 0; n < lics.Length; n++)
                {
                    if (lics[n] != null && lics[n].VerifyInstallationCode(tbCodeEntry.InstallCode) == true)
                    {
                        codeValidationChecked = n;
                        break;
                    }
                }
            }

			// Rechecks the whole form, because the code result alone does not enable OK.
			Validate_Input(this, null);
        
        }

        protected override void WndProc(ref Message m)
        {
            // Writes each key-down window message to the console before normal handling.
            if (m.Msg == 0x100)
            {
                Console.WriteLine(m);
            }
            base.WndProc(ref m);
        }

        private void Paste(object sender, EventArgs e)
        {
            IDataObject iData = Clipboard.GetDataObject();
            string data = (string)iData.GetData(typeof(string));

            if (data == null)
                return;

            string strKey = "";
            int sLen = data.Length;
            int digits = 0;

            // Fewer than 26 characters cannot hold the 26 letters or digits a key needs.
            if (sLen < 26)
                return;


            // Separators are skipped; from "abcde-fghij-klmno-pqrst-uvwxy-z" the 26 characters
            // "abcde…z" are kept and anything after the 26th is ignored.
            for (int i = 0; i < sLen && digits < 26; i++)
            {
                char ch = data[i];
                if (char.IsLetterOrDigit(ch))
                {
                    strKey += ch;
                    digits++;
                }
            }

            if (digits < 26)
                return;


            // The five-character groups go to Controls[5] down to Controls[1] and the last
            // character to Controls[0], all in upper case.
            tbCodeEntry.ClearText();

            ((System.Windows.Forms.TextBox)tbCodeEntry.Controls[5]).Text = strKey.Substring(0, 5).ToUpper();
            ((System.Windows.Forms.TextBox)tbCodeEntry.Controls[4]).Text = strKey.Substring(5, 5).ToUpper();
            ((System.Windows.Forms.TextBox)tbCodeEntry.Controls[3]).Text = strKey.Substring(10, 5).ToUpper();
            ((System.Windows.Forms.TextBox)tbCodeEntry.Controls[2]).Text = strKey.Substring(15, 5).ToUpper();
            ((System.Windows.Forms.TextBox)tbCodeEntry.Controls[1]).Text = strKey.Substring(20, 5).ToUpper();
            ((System.Windows.Forms.TextBox)tbCodeEntry.Controls[0]).Text = strKey.Substring(25, 1).ToUpper();

            // Reruns the code-entry handler with these event arguments so that codeIsValid and the
            // matching license index are recomputed for the pasted key.
            tbCodeEntry_LicenseCodeEntered(this, new Desaware.MachineLicense.CodeEntryEventArgs(false, true));
            Validate_Input(this, null);
        }

        private void LicenseEnterForm_KeyDown(object sender, KeyEventArgs e)
        {
            // Modifiers must equal Control exactly, so Ctrl+Shift+V does not trigger the paste.
            if (e.KeyCode == Keys.V
                && e.Modifiers == Keys.Control)
            {
                if (tbCodeEntry.Controls[5].Focused)
                {
                    Paste(this, null);
                    // Marking the key handled stops the default paste, so the raw clipboard text
                    // is not inserted into the box.
                    e.Handled = true;
                }
            }
        }
	}




}
