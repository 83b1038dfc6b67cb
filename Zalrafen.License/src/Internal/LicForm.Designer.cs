using System;
using System.Collections.Specialized;
using System.ComponentModel;
using System.Diagnostics;
using System.Drawing;
using System.Management;
using System.Net.NetworkInformation;
using System.Text;
using System.Text.RegularExpressions;
using System.Web;
using System.Windows.Forms;
using Desaware.MachineLicense;
using Zalrafen.License.Properties;

namespace Zalrafen.License.Internal
{
    public partial class LicForm : Form
    {
        private Dongle[] dongles;

        private LicForm()
        {
            this.InitializeComponent();
        }

        void LicInfo_DeviceChanged(object sender, EventArgs e)
        {
            this.Invoke(new VoidHandler(this.UpdateDongles));
        }

        public static bool DisplayDialog()
        {
            LicForm dlg = new LicForm();
            LicInfo.DeviceChanged += dlg.LicInfo_DeviceChanged;
            try
            {
                DialogResult result = dlg.ShowDialog();

                if (result == DialogResult.Cancel)
                {
                    return false;
                }
                return true;
            }
            finally
            {
                LicInfo.DeviceChanged -= dlg.LicInfo_DeviceChanged;
            }
        }

        private void LicForm_Load(object sender, EventArgs e)
        {
            foreach (Control control in lic1.Controls)
            {
                this.toolTip1.SetToolTip(control, this.toolTip1.GetToolTip(this.lic1));
            }
            this.UpdateDongles();
        }

        private void UpdateDongles()
        {
            this.dongles = Dongle.GetDongles();
            ValidateData();
        }

        private void tb_TextChanged(object sender, EventArgs e)
        {
            ValidateData();
        }

        private void lic1_LicenseCodeEntered(object Sender, Desaware.MachineLicense.CodeEntryEventArgs e)
        {
            ValidateData();
        }

        private void ValidateData()
        {
            bool ok = true;

            if (this.tbName.Text.Trim() == "") ok = false;
            if (this.tbCompany.Text.Trim() == "") ok = false;

            if (!Regex.IsMatch(tbEMail.Text, @"^([\w-\.]+)@((\[[0-9]{1,3}\.[0-9]{1,3}\.[0-9]{1,3}\.)|(([\w-]+\.)+))([a-zA-Z]{2,4}|[0-9]{1,3})(\]?)$"))
            {
                ok = false;
            }

            bool needPlKey = this.lic1.InstallCode == null || this.lic1.InstallCode == "";

            this.btTrial.Visible = needPlKey;

            this.lDongle.Text = "";
            this.lDongle.ForeColor = Color.Empty;
            this.toolTip1.SetToolTip(lDongle, "");


            bool DongleOk = false;

            if (!needPlKey)
            {
                if (this.saveLicCode != this.lic1.InstallCode)
                {
                    this.saveLicCode = this.lic1.InstallCode;
                    this.saveLic = LicenseBase.GetLicenseForCode(this.lic1.InstallCode);
                }

                var license = this.saveLic;


                if (license != null)
                {
                    this.btActivate.Enabled = false;
                    this.lLicTitle.Text = license.ToString();
                    if (license.NeedDongle)
                    {
                        if (this.dongles.Length == 0)
                        {
                            this.lDongle.Text = "Please insert Dongle!";
                            this.lDongle.ForeColor = Color.Red;
                            this.toolTip1.SetToolTip(lDongle, "Please insert write enabled Dongle");
                        }
                        else if (this.dongles.Length > 1)
                        {
                            this.lDongle.Text = "More than one Dongle found!";
                            this.lDongle.ForeColor = Color.Red;
                            this.toolTip1.SetToolTip(lDongle, "Only one Dongle accepted during license activation");
                        }
                        else
                        {
                            DongleOk = true;
                            this.lDongle.Text = "Dongle Ok!";
                            this.toolTip1.SetToolTip(lDongle, this.dongles[0].ToString());
                        }
                    }
                    else
                    {
                        DongleOk = true;
                    }
                }
                else
                {
                    this.btActivate.Enabled = false;
                    this.lLicTitle.Text = "invalid code";
                }
            }
            else
            {
                this.btActivate.Enabled = false;
                this.lLicTitle.Text = "";
            }

            this.btActivate.Enabled = ok && DongleOk;
        }

        private void btPaste1_Click(object sender, EventArgs e)
        {
            this.Paste(lic1);
        }

        string saveLicCode;
        LicenseBase saveLic;

        private void Paste(CodeEntryControl lic)
        {
            if (Clipboard.ContainsText())
            {
                string str = Clipboard.GetText(TextDataFormat.Text);
                if (str == null)
                {
                    return;
                }
                str = str.Trim();
                var items1 = str.Split(new[] { '-', ' ' });

                if (items1.Length >= 6)
                {
                    ((TextBox)lic.Controls[5]).Text = "";
                    ((TextBox)lic.Controls[4]).Text = "";
                    ((TextBox)lic.Controls[3]).Text = "";
                    ((TextBox)lic.Controls[2]).Text = "";
                    ((TextBox)lic.Controls[1]).Text = "";
                    ((TextBox)lic.Controls[0]).Text = "";

                    for (int i = 5, j = 0; i >= 0 && j < items1.Length; j++)
                    {
                        if (items1[j] != "")
                        {
                            ((TextBox)lic.Controls[i--]).Text = items1[j];
                        }
                    }
                    this.ValidateData();
                }
            }
        }

        private void btActivate_Click(object sender, EventArgs e)
        {
            if (this.InstallLicense())
            {
                this.DialogResult = DialogResult.OK;
                this.Close();
            }
        }

        private bool InstallLicense()
        {
            if (this.saveLic == null) return false;
            InstallErrorResults result;
            Exception exception = null;
            string code = lic1.InstallCode;
            string filename = "";
            Dongle dog = (this.dongles != null && this.dongles.Length > 0) ? this.dongles[0] : null;

            try
            {
                var d = new StringDictionary();
                d["name"] = this.tbName.Text.Trim();
                d["company"] = this.tbCompany.Text.Trim();
                d["email"] = this.tbEMail.Text.Trim();
                d["did"] = (dog == null) ? "0" : dog.Serial.ToString();


                result = this.saveLic.InstallLicense(code, dog, d, out filename);
            }
            catch (Exception ex)
            {
                exception = ex;
                result = InstallErrorResults.UnknownError;
            }



            switch (result)
            {
                case InstallErrorResults.Unknown:
                case InstallErrorResults.Success:
                    if (code != null)
                    {
                        MessageBox.Show(string.Format("Thank you for activating your {0} license!\nA license file has been generated and stored in the Zalrafen application folder.\n\n" +
                            "{1}\n\nPlease make a backup copy of this license file.\nThe license file can be used for future re-installations of Zalrafen on the same System.",
                            this.saveLic, filename),"Successfully Activated",MessageBoxButtons.OK,MessageBoxIcon.Asterisk);
                    }
                    else
                    {
                        MessageBox.Show("Thank you for activating your Zalrafen Demo license.\nThis license will be active for 30 days.", "Demo License Activated", MessageBoxButtons.OK, MessageBoxIcon.Asterisk);

                    }
                    return true;

                case InstallErrorResults.Cancelled:
                    return false;

                case InstallErrorResults.MachineDuplicate:
                case InstallErrorResults.UpgradeInvalid:
                    MessageBox.Show("Full License already granted","Trial Version", MessageBoxButtons.OK, MessageBoxIcon.Asterisk);
                    return false;

                case InstallErrorResults.DemoExpired:
                    MessageBox.Show("We are sorry to inform you that your Zalrafen Demo version license has expired.", "Demo Expired", MessageBoxButtons.OK, MessageBoxIcon.Asterisk);
                    return false;

                case InstallErrorResults.MaxUsageExceeded:
                    MessageBox.Show("We are sorry to inform you that the maximum amount of\n"
                        + "license activations with the entered license code has been reached.\n"
                        + "Please enter another license code or contact the Zalrafen support department\n"
                        + "at activation@vendor.example for further assistance.",
                        "Activation failed",MessageBoxButtons.OK, MessageBoxIcon.Hand);
                    return false;

                case InstallErrorResults.InvalidActivationCode:
                case InstallErrorResults.InvalidCodeType:
                case InstallErrorResults.InvalidCode:
                    MessageBox.Show("Invalid Activation Code","Activation failed",MessageBoxButtons.OK,MessageBoxIcon.Hand);
                    return false;

                case InstallErrorResults.Inconclusive:
                case InstallErrorResults.Unconnected:
                    MessageBox.Show("License Server not accessable.\nCheck you internet connection and try again.", "Activation failed", MessageBoxButtons.OK, MessageBoxIcon.Hand);
                    return false;

                case InstallErrorResults.CannotWriteToFolder:
                    MessageBox.Show("The license file could not been written at location:\n\n" + filename
                        + "\n\nPlease make sure that you have write access\nto the specified location and try again.", "Activation failed", MessageBoxButtons.OK, MessageBoxIcon.Hand);
                    return false;            

                default:
                  MessageBox.Show(string.Format("Unspecified error\n\n{0} {1}\n\nPlease contact the Zalrafen support department\nat activation@vendor.example for further assistance.", result, (exception != null) ? exception.Message : ""), "Activation failed", MessageBoxButtons.OK, MessageBoxIcon.Hand);
                    return false;
            }
        }


        private void toolTip1_Popup(object sender, PopupEventArgs e)
        {

        }

        private void btTrial_Click(object sender, EventArgs e)
        {
            try
            {
                UriBuilder u = new UriBuilder("http://www.vendor.example/products/professional/request_plekey.aspx");
                u.Query = "Name=" + HttpUtility.UrlEncode(this.tbName.Text.Trim())
                    + "&Company=" + HttpUtility.UrlEncode(this.tbCompany.Text.Trim())
                    + "&EMail=" + HttpUtility.UrlEncode(this.tbEMail.Text.Trim());
                
                Process.Start(u.Uri.ToString());
            }
            catch (Exception ex)
            {
                if (ex is System.ComponentModel.Win32Exception)
                {
                    if (((System.ComponentModel.Win32Exception)ex).NativeErrorCode == 2)
                    {
                        // Note: there is a warning about this, however
                        // MSDN suggests "You can use this number to identify a 
                        // Win32 error code, which is useful when you are attempting 
                        // to track down a system problem." and uses it as a 
                        // valid identifier like below
                        return;

                    }
                }
                MessageBox.Show("Please visit the Zalrafen Web Page to request a license for Zalrafen 2008 Professional Designer PLE", "Info", MessageBoxButtons.OK, MessageBoxIcon.Asterisk);


            }
        }

        private void lHeader_Click(object sender, EventArgs e)
        {
            if ((Control.ModifierKeys & Keys.Control) != 0)
            {
                MouseEventArgs evt = (MouseEventArgs)e;

                string[] lic = LicInfo.GetGranted();


				StringBuilder sb = new StringBuilder();
				sb.AppendLine("Licenses found:\n");
				foreach (var l in lic)
				{
					sb.AppendLine(l);
				}
				sb.AppendLine("\nDongles:\n");

                var dongles = Dongle.GetDongles();

                for (int i = 0; i < dongles.Length; i++)
				{
					sb.AppendLine(dongles[i].ToString());
				}
				string s = sb.ToString();
				Clipboard.SetText(s);
                this.toolTip1.Show(s, lHeader, 0, 0);
			}
        }


        private delegate void VoidHandler();

    }
}
