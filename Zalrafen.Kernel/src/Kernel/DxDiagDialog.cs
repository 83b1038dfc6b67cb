/*
 * Collects graphics diagnostics as two XML documents. GetDiagnostics first builds a capability
 * report by reflecting over the Direct3D 9 capabilities of each adapter. It then shows a
 * borderless modal dialog whose Load handler starts dxdiag.exe writing its XML report to a
 * temporary file. A 250 ms timer polls the process and closes the dialog with OK once it exits,
 * while the progress bar loops. Cancel, disposal and a finished load all go through Kill, which
 * stops the process and deletes the temporary file.
 */
using System;
using System.IO;
using System.ComponentModel;
using System.Drawing;
using System.Diagnostics;
using System.Windows.Forms;
using System.Xml;

namespace Zalrafen.Kernel
{
	internal sealed class DxDiagDialog : Form
    { 
        Timer timer;
        System.Windows.Forms.PictureBox pic;
		private System.Windows.Forms.Label l1;
		private System.Windows.Forms.Label l2;
		private System.Windows.Forms.Button btCancel;
		private System.Windows.Forms.Panel panel1;
		private System.Windows.Forms.ProgressBar prog;
		/// <summary>
		/// Required designer variable.
		/// </summary>
		private System.ComponentModel.Container components = null;

		/// <summary>
		/// Null before Load and after the process exits or is killed.
		/// </summary>
		private Process dxDiagProc; 
        /// <summary>
        /// Set in Load; Kill deletes this file.
        /// </summary>
        private string fileName; 
        private int progress;

        public DxDiagDialog()
		{
			//
			// Required for Windows Form Designer support
			//
			InitializeComponent();
		}

        /// <summary>
        /// Returns true with both documents loaded, or false with diagDoc null when cancelled. Any
        /// failure, including a report that is not valid XML, is rethrown as a new Exception
        /// carrying only the original message.
        /// </summary>
        public static bool GetDiagnostics(IWin32Window parent, out XmlDocument capsDoc, out XmlDocument diagDoc)
        {
            try
            {
                // Set first so both out values are assigned on every normal return.
                capsDoc = null;
                diagDoc = null;

				DxDiagDialog f = new DxDiagDialog();

                capsDoc = new XmlDocument();
				capsDoc.LoadXml(DxCaps.ToXml());

                // ShowDialog blocks until the timer or Cancel sets DialogResult.
                if (f.ShowDialog(parent) == DialogResult.OK && f.fileName != null)
                {
                    try
                    {
                        diagDoc = new XmlDocument();
                        diagDoc.Load(f.fileName);

                        return true;
                    }
                    finally
                    {
                        // Deletes the temporary file once the report has been read or failed to
                        // load.
                        f.Kill();
                    }
                }
            }
            catch (Exception ex)
            {
                throw new Exception("Could not acquire DxDiagnostics: " + ex.Message);
            }
            return false;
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
				// Also stops the process and deletes the file when the dialog is closed without
				// Cancel.
				Kill();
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
                this.components = new System.ComponentModel.Container();
                System.Resources.ResourceManager resources = new System.Resources.ResourceManager(typeof(DxDiagDialog));
                this.timer = new System.Windows.Forms.Timer(this.components);
                this.pic = new System.Windows.Forms.PictureBox();
                this.l1 = new System.Windows.Forms.Label();
                this.l2 = new System.Windows.Forms.Label();
                this.btCancel = new System.Windows.Forms.Button();
                this.panel1 = new System.Windows.Forms.Panel();
                this.prog = new System.Windows.Forms.ProgressBar();
                this.panel1.SuspendLayout();
                this.SuspendLayout();
                // 
                // timer
                // 
                this.timer.Enabled = true;
                this.timer.Interval = 250;
                this.timer.Tick += new System.EventHandler(this.timer_Tick);
                // 
                // pic
                // 
                this.pic.Image = ((System.Drawing.Image)(resources.GetObject("pic.Image")));
                this.pic.Location = new System.Drawing.Point(8, 8);
                this.pic.Name = "pic";
                this.pic.Size = new System.Drawing.Size(64, 64);
                this.pic.TabIndex = 1;
                this.pic.TabStop = false;
                // 
                // l1
                // 
                this.l1.Location = new System.Drawing.Point(88, 8);
                this.l1.Name = "l1";
                this.l1.Size = new System.Drawing.Size(208, 16);
                this.l1.TabIndex = 2;
                this.l1.Text = "Collecting System Diagnostics (DxDiag)";
                // 
                // l2
                // 
                this.l2.Location = new System.Drawing.Point(88, 24);
                this.l2.Name = "l2";
                this.l2.Size = new System.Drawing.Size(208, 16);
                this.l2.TabIndex = 2;
                this.l2.Text = "Please wait.";
                // 
                // btCancel
                // 
                this.btCancel.BackColor = System.Drawing.SystemColors.Control;
                this.btCancel.Location = new System.Drawing.Point(216, 51);
                this.btCancel.Name = "btCancel";
                this.btCancel.TabIndex = 3;
                this.btCancel.Text = "Cancel";
                this.btCancel.Click += new System.EventHandler(this.btCancel_Click);
                // 
                // panel1
                // 
                this.panel1.BackColor = System.Drawing.Color.White;
                this.panel1.BorderStyle = System.Windows.Forms.BorderStyle.FixedSingle;
                this.panel1.Controls.Add(this.prog);
                this.panel1.Controls.Add(this.l2);
                this.panel1.Controls.Add(this.btCancel);
                this.panel1.Controls.Add(this.pic);
                this.panel1.Controls.Add(this.l1);
                this.panel1.Location = new System.Drawing.Point(0, 0);
                this.panel1.Name = "panel1";
                this.panel1.Size = new System.Drawing.Size(304, 82);
                this.panel1.TabIndex = 4;
                // 
                // prog
                // 
                this.prog.Location = new System.Drawing.Point(88, 57);
                this.prog.Maximum = 120;
                this.prog.Name = "prog";
                this.prog.Size = new System.Drawing.Size(120, 16);
                this.prog.Step = 1;
                this.prog.TabIndex = 4;
                this.prog.Value = 60;
                // 
                // DxDiagDialog
                // 
                this.AutoScaleBaseSize = new System.Drawing.Size(5, 13);
                this.ClientSize = new System.Drawing.Size(304, 82);
                this.Controls.Add(this.panel1);
                this.FormBorderStyle = System.Windows.Forms.FormBorderStyle.None;
                this.Name = "DxDiagDialog";
                this.StartPosition = System.Windows.Forms.FormStartPosition.CenterParent;
                this.Text = "DxDiagDialog";
                this.Load += new System.EventHandler(this.DxDiagDialog_Load);
                this.panel1.ResumeLayout(false);
                this.ResumeLayout(false);

            }
        #endregion

        /// <summary>
        /// The main entry point for the application.
        /// </summary>
        [STAThread]
		static void Main() 
		{
			ReportForm f = new ReportForm();
			f.ShowDialog();
		}

		private void DxDiagDialog_Load(object sender, System.EventArgs e)
		{
            // GetTempFileName creates an empty file with a unique name for dxdiag to fill.
            fileName = Path.GetTempFileName();

			// The path is quoted so a temp folder with spaces stays one argument.
			ProcessStartInfo info = new ProcessStartInfo("dxdiag.exe", "/x \"" + fileName + "\"");
			dxDiagProc = Process.Start(info);
		}

		private void timer_Tick(object sender, EventArgs e)
		{
            // Waits at most 10 ms so the UI thread stays responsive; setting DialogResult closes
            // the modal dialog.
            if (dxDiagProc != null && dxDiagProc.WaitForExit(10))
            {
                dxDiagProc = null;

                DialogResult = DialogResult.OK; 
            }

            // Wraps from 119 back to 0, so the bar shows activity rather than real progress.
            progress = (progress + 1) % prog.Maximum; 
            prog.Value = progress;
		}

        /// <summary>
        /// Can run more than once; errors from killing or deleting are swallowed.
        /// </summary>
        private void Kill()
        {
            if (dxDiagProc != null)
            {
                try
                {
                    dxDiagProc.Kill();
                }
                catch { }
                dxDiagProc = null;
            }

            if (fileName != null)
            {
                try
                {
                    File.Delete(fileName);
                }
                catch { }
                dxDiagProc = null;
            }
        }

		private void btCancel_Click(object sender, System.EventArgs e)
		{
            Kill();
            DialogResult = DialogResult.Cancel;
		}
	}

    /// <summary>
    /// The private constructor leaves only the static ToXml entry points.
    /// </summary>
    sealed class DxCaps
    {
        private DxCaps() { }

        /// <summary>
        /// text holds the element name built from the constructor argument.
        /// </summary>
        class Item
        {
            protected string text;

            protected void AddItem(System.Xml.XmlWriter xml, string label, object value)
            {
                // Drops a leading "Supports", so "SupportsFoo" is written as element Foo.
                if (label.StartsWith("Supports")) label = label.Substring(8);
                xml.WriteElementString(label, value.ToString());
            }

            public Item(System.Xml.XmlWriter xml, string text)
                : this(xml, text, true)
            {                
            }

            public Item(System.Xml.XmlWriter xml, string text, bool makeLabel)
            {
                this.text = makeLabel ? MakeLabel(text) : text;
            }

            /// <summary>
            /// Removes a trailing "Caps", e.g. "DeviceCaps" becomes "Device".
            /// </summary>
            public static string MakeLabel(string text)
            {
                if (text.EndsWith("Caps")) text = text.Substring(0, text.Length - 4);

                for (int i = 1; i < text.Length; ++i)
                    if (char.IsUpper(text[i]) && !char.IsUpper(text[i - 1])) i++;

                return text;
            }
        }

        class AdapterItem : Item
        {
            /// <summary>
            /// Writes an Adapter element holding the adapter details and then the hardware and
            /// reference capability trees.
            /// </summary>
            public AdapterItem(XmlWriter xml, SlimDX.Direct3D9.AdapterInformation adapterInfo) : base(xml, adapterInfo.Details.Description, false)
            {
                xml.WriteStartElement("Adapter");
                AddItem(xml, "Adapter", adapterInfo.Adapter);
                AddItem(xml, "Description", adapterInfo.Details.Description);
                AddItem(xml, "DeviceId", adapterInfo.Details.DeviceId);
                AddItem(xml, "DeviceIdentifier", adapterInfo.Details.DeviceIdentifier);
                AddItem(xml, "DeviceName", adapterInfo.Details.DeviceName);
                AddItem(xml, "DriverName", adapterInfo.Details.DriverName);
                AddItem(xml, "DriverVersion", adapterInfo.Details.DriverVersion);
                AddItem(xml, "Revision", adapterInfo.Details.Revision);
                AddItem(xml, "SubSystemId", adapterInfo.Details.SubsystemId);
                AddItem(xml, "VendorId", adapterInfo.Details.VendorId);
                AddItem(xml, "WhqlLevel", adapterInfo.Details.WhqlLevel);

                new CapsTreeNode(xml, adapterInfo.Adapter, SlimDX.Direct3D9.DeviceType.Hardware);
                new CapsTreeNode(xml, adapterInfo.Adapter, SlimDX.Direct3D9.DeviceType.Reference);

                xml.WriteEndElement();
            }
        }

        class CapsTreeNode : Item
        {
            /// <summary>
            /// Opens an element named after the device type, e.g. Hardware. A failure while reading
            /// capabilities is swallowed, so the element is still closed.
            /// </summary>
            public CapsTreeNode(XmlWriter xml, int adapter, SlimDX.Direct3D9.DeviceType devicetype)
                : base(xml, devicetype.ToString())
            {
                if (!string.IsNullOrEmpty(text))
                    xml.WriteStartElement(text);

                try
                {
                    SlimDX.Direct3D9.Capabilities caps = Zalrafen.Kernel.Gfx.Manager.Direct3D.GetDeviceCaps(adapter, devicetype);
                    // Sorted by name so the element order does not depend on reflection order.
                    PropertyDescriptorCollection col = TypeDescriptor.GetProperties(caps).Sort();

                    foreach (PropertyDescriptor pd in col)
                    {
                        object value = pd.GetValue(caps);
                        // Primitive values become elements. Any other value is expanded
                        // recursively into its own properties. Enums and strings are written as text.
                        if (pd.PropertyType.IsPrimitive || pd.PropertyType.IsEnum || pd.PropertyType == typeof(string))
                            AddItem(xml, pd.Name, value);
                        else
                            new SubTreeNode(xml, pd.Name, value);
                    }
                }
                catch { }

                if (!string.IsNullOrEmpty(text))
                    xml.WriteEndElement();
            }
        }

        /// <summary>
        /// Recurses into nested objects and has no catch of its own; its exceptions reach the catch
        /// in CapsTreeNode.
        /// </summary>
        class SubTreeNode : Item
        {
            public SubTreeNode(XmlWriter xml, string name, object instance)
                : base(xml, name)
            {
                if (!string.IsNullOrEmpty(text))
                    xml.WriteStartElement(text);

                PropertyDescriptorCollection col = TypeDescriptor.GetProperties(instance).Sort();

                foreach (PropertyDescriptor pd in col)
                {
                    object value = pd.GetValue(instance);
                    if (pd.PropertyType.IsPrimitive || pd.PropertyType.IsEnum || pd.PropertyType == typeof(string))
                        AddItem(xml, pd.Name, value);
                    else
                        new SubTreeNode(xml, pd.Name, value);
                }

                if (!string.IsNullOrEmpty(text))
                    xml.WriteEndElement();
            }
        }

        public static string ToXml()
        {
            System.IO.StringWriter w = new System.IO.StringWriter();
            ToXml(w);
            return w.ToString();
        }

        public static void ToXml(System.IO.TextWriter writer)
        {
            // Flushed but not closed, so the caller's TextWriter stays open.
            XmlTextWriter xml = new XmlTextWriter(writer);
            xml.Formatting = Formatting.Indented;

            xml.WriteStartElement("DxCaps");

            // One Adapter element for each adapter the shared Direct3D object reports.
            foreach (SlimDX.Direct3D9.AdapterInformation ai in Zalrafen.Kernel.Gfx.Manager.Direct3D.Adapters)
                new AdapterItem(xml, ai);

            xml.WriteEndElement();

            xml.Flush();
        }
    }
}
