/*
 * Shows a feedback dialog with a preselected category and hands the user's input back after it
 * closes, either as an XML fragment or as trimmed plain strings. Both ShowDialog methods clear the
 * message and refresh the Send button before the form opens. The change handlers keep that button
 * current while the user edits.
 */
using System;
using System.Windows.Forms;
using System.Xml;
using System.IO;
using Zalrafen.License;

namespace Zalrafen.Kernel
{
	internal partial class UserFeedbackForm : Form
	{
        public UserFeedbackForm()
        {
            InitializeComponent();
        }

        /// <summary>
        /// A true mood selects index 0 and false selects index 1. Null clears the selection, so
        /// Send stays disabled until the user picks a category.
        /// </summary>
        public DialogResult ShowDialog(IWin32Window owner, bool? mood)
        {
            if (mood != null)
            {
                if (mood == true)
                    cbType.SelectedIndex = 0;
                else
                    cbType.SelectedIndex = 1;
            }
            else
            {
                cbType.SelectedIndex = -1;
            }
            tbMessage.Text = "";
            UpdateSendButton();
            tbMessage.Focus();
            return ShowDialog(owner);
        }

		public DialogResult ShowDialogCrashDetails(IWin32Window owner)
		{
			cbType.SelectedIndex = 4; // Bug
			// Locking the list means a crash report can only be filed under index 4.
			cbType.Enabled = false;
			tbMessage.Text = "";
			UpdateSendButton();
			tbMessage.Focus();
			return ShowDialog(owner);
		}

		/// <summary>
		/// With no category selected this returns null and subject stays null. Otherwise subject is
		/// the category's template formatted with the product string, and type is one letter or
		/// sign, such as "F" for index 2.
		/// </summary>
		public string GetXML(out string subject)
		{
			subject = null;
			string type = null;
			switch (cbType.SelectedIndex)
			{
				case 0: subject = SR.UserFeedbackForm_HAPPY; type = "+"; break;
				case 1: subject = SR.UserFeedbackForm_SAD; type = "-"; break;
				case 2: subject = SR.UserFeedbackForm_FEATURE; type = "F"; break;
				case 3: subject = SR.UserFeedbackForm_CHANGE; type = "C"; break;
				case 4: subject = SR.UserFeedbackForm_BUG; type = "B"; break;
				default: return null;
			}

			string productVer = LicInfo.GetProductString(typeof(VLog));
			subject = string.Format(subject, productVer);

			StringWriter strw = new StringWriter();
			XmlWriterSettings settings = new XmlWriterSettings();
			settings.Indent = true;
			settings.OmitXmlDeclaration = true;
			settings.NewLineHandling = NewLineHandling.Replace;
			XmlWriter writer = XmlWriter.Create(strw, settings);

			writer.WriteStartElement("UserFeedback");
			// The trimmed value only decides whether the attribute is written, so an
			// all-whitespace address is left out; the untrimmed text is what gets written.
			string mail = tbEmail.Text.Trim();
			if (mail != "")
			{
				writer.WriteStartAttribute("email");
				writer.WriteString(tbEmail.Text);
				writer.WriteEndAttribute();
			}
			writer.WriteStartAttribute("version");
			writer.WriteString(productVer);
			writer.WriteEndAttribute();
			writer.WriteStartAttribute("type");
			writer.WriteString(type);
			writer.WriteEndAttribute();
			writer.WriteString(strw.NewLine);
			writer.WriteString(tbMessage.Text.Trim());
			writer.WriteString(strw.NewLine);
			writer.WriteEndElement();

			// The writer buffers, so it must be flushed before strw is read.
			writer.Flush();

			return strw.ToString();
		}

		public string GetUserTextAndEmail(out string email)
		{
			email = tbEmail.Text.Trim();
			return tbMessage.Text.Trim();
		}

		private void cbType_SelectedIndexChanged(object sender, EventArgs e)
		{
			UpdateSendButton();
		}

		private void tbMessage_TextChanged(object sender, EventArgs e)
		{
			UpdateSendButton();
		}

		private void UpdateSendButton()
		{
			// A message of only whitespace counts as empty.
			btSend.Enabled = (cbType.SelectedIndex >= 0 && tbMessage.Text.Trim() != "");
		}

		private void privacyPolicyLink_LinkClicked(object sender, LinkLabelLinkClickedEventArgs e)
		{
			System.Diagnostics.Process.Start(new System.Diagnostics.ProcessStartInfo("http://www.vendor.example/privacy-policy"));
		}
	}
}
