/*
 * A modal dialog that lets the user pick scene options and then builds a new scene from them.
 * CreateScene sets default choices on its first call, shows the dialog, and on OK builds a chain
 * of components from the main container's root. The chain is an axis scaled by 5, then a material
 * node, then an optional rectangle or cube. Each new component is added to the container, linked
 * from the previous output, and its own output becomes the next link source. When rotation is
 * chosen for a geometry, a mover is bound to the axis Y rotation.
 */
using System;
using System.Drawing;
using System.Drawing.Imaging;
using System.Windows.Forms;
using System.Xml.Schema;
using System.Xml.Serialization;

using Zalrafen.Kernel.IO;
using Zalrafen.Kernel.CModel;
using Zalrafen.Kernel.Properties;

using Zalrafen.Basics;
using Zalrafen.Kernel;
using Zalrafen.Kernel.Sys;

using Syncfusion.Windows.Forms.Tools;

namespace Zalrafen.Designer.Wizards
{
	/// <summary>
	/// Summary description for SimpleSceneForm.
	/// </summary>
	[Zalrafen.Kernel.Sys.Wizard(true)]
	public class SimpleSceneForm : System.Windows.Forms.Form, ICreateSceneWizard
	{
		private System.Windows.Forms.GroupBox gPersp;
		private System.Windows.Forms.GroupBox gView;
		private System.Windows.Forms.RadioButton viewCamera;
		private System.Windows.Forms.RadioButton viewLookAt;
		private System.Windows.Forms.GroupBox gLight;
		private System.Windows.Forms.RadioButton lightNone;
		private System.Windows.Forms.RadioButton lightDirectional;
		private System.Windows.Forms.GroupBox gGeom;
		private System.Windows.Forms.RadioButton geomNone;
		private System.Windows.Forms.RadioButton geomRect;
		private System.Windows.Forms.RadioButton geomCube;
		private System.Windows.Forms.CheckBox geomRotate;
		private System.Windows.Forms.Button btCancel;
		private System.Windows.Forms.Button btOk;
		private System.Windows.Forms.RadioButton projPersp;
		private System.Windows.Forms.RadioButton projPerspFovy;
		private System.Windows.Forms.RadioButton projOrtho;
		private System.Windows.Forms.RadioButton projOrthoShifted;
		
		/// <summary>
		/// Set by the first CreateScene call after it checks the default options. Later calls on
		/// the same form instance keep whatever the user chose last time.
		/// </summary>
		bool defaultSet;

		/// <summary>
		/// Required designer variable.
		/// </summary>
		private System.ComponentModel.Container components = null;

		public SimpleSceneForm()
		{
			//
			// Required for Windows Form Designer support
			//
			InitializeComponent();
			// Runs after InitializeComponent, so these style colors override any colors the
			// designer code sets.
			BackColor = ZalrafenStyle.PopupWindowBackground;
			ForeColor = ZalrafenStyle.DefaultForeColor;
		}

		/// <summary>
		/// Clean up any resources being used.
		/// </summary>
		protected override void Dispose( bool disposing )
		{
			// components stays null unless designer-managed components are created into it.
			if(disposing && components != null)
				components.Dispose();

			base.Dispose( disposing );
		}

		/// <summary>
		/// Required method for Designer support - do not modify
		/// the contents of this method with the code editor.
		/// </summary>
		private void InitializeComponent() 
		{			
			this.gPersp = new System.Windows.Forms.GroupBox();
			this.projPersp = new System.Windows.Forms.RadioButton();
			this.projPerspFovy = new System.Windows.Forms.RadioButton();
			this.projOrtho = new System.Windows.Forms.RadioButton();
			this.projOrthoShifted = new System.Windows.Forms.RadioButton();
			this.gView = new System.Windows.Forms.GroupBox();
			this.viewCamera = new System.Windows.Forms.RadioButton();
			this.viewLookAt = new System.Windows.Forms.RadioButton();
			this.gLight = new System.Windows.Forms.GroupBox();
			this.lightNone = new System.Windows.Forms.RadioButton();
			this.lightDirectional = new System.Windows.Forms.RadioButton();
			this.gGeom = new System.Windows.Forms.GroupBox();
			this.geomRotate = new System.Windows.Forms.CheckBox();
			this.geomNone = new System.Windows.Forms.RadioButton();
			this.geomRect = new System.Windows.Forms.RadioButton();
			this.geomCube = new System.Windows.Forms.RadioButton();
			this.btCancel = new System.Windows.Forms.Button();
			this.btOk = new System.Windows.Forms.Button();
			this.gPersp.SuspendLayout();
			this.gView.SuspendLayout();
			this.gLight.SuspendLayout();
			this.gGeom.SuspendLayout();
			this.SuspendLayout();
			// 
			// gPersp
			// 
			this.gPersp.Controls.AddRange(new System.Windows.Forms.Control[] {
																				 this.projPersp,
																				 this.projPerspFovy,
																				 this.projOrtho,
																				 this.projOrthoShifted});
			this.gPersp.FlatStyle = System.Windows.Forms.FlatStyle.System;
			this.gPersp.Location = new System.Drawing.Point(8, 8);
			this.gPersp.Name = "gPersp";
			this.gPersp.Size = new System.Drawing.Size(152, 128);
			this.gPersp.TabIndex = 0;
			this.gPersp.TabStop = false;
			this.gPersp.Text = "Projection";
			// 
			// projPersp
			// 
			this.projPersp.Location = new System.Drawing.Point(16, 24);
			this.projPersp.Name = "projPersp";
			this.projPersp.Size = new System.Drawing.Size(128, 24);
			this.projPersp.TabIndex = 0;
			this.projPersp.Text = "Perspective";
			// 
			// projPerspFovy
			// 
			this.projPerspFovy.Location = new System.Drawing.Point(16, 48);
			this.projPerspFovy.Name = "projPerspFovy";
			this.projPerspFovy.Size = new System.Drawing.Size(128, 24);
			this.projPerspFovy.TabIndex = 0;
			this.projPerspFovy.Text = "Perspective FOVY";
			// 
			// projOrtho
			// 
			this.projOrtho.Location = new System.Drawing.Point(16, 72);
			this.projOrtho.Name = "projOrtho";
			this.projOrtho.Size = new System.Drawing.Size(128, 24);
			this.projOrtho.TabIndex = 0;
			this.projOrtho.Text = "Orthogonal";
			// 
			// projOrthoShifted
			// 
			this.projOrthoShifted.Location = new System.Drawing.Point(16, 96);
			this.projOrthoShifted.Name = "projOrthoShifted";
			this.projOrthoShifted.Size = new System.Drawing.Size(128, 24);
			this.projOrthoShifted.TabIndex = 0;
			this.projOrthoShifted.Text = "Orthogonal Shifted";
			// 
			// gView
			// 
			this.gView.Controls.AddRange(new System.Windows.Forms.Control[] {
																				this.viewCamera,
																				this.viewLookAt});
			this.gView.FlatStyle = System.Windows.Forms.FlatStyle.System;
			this.gView.Location = new System.Drawing.Point(168, 8);
			this.gView.Name = "gView";
			this.gView.Size = new System.Drawing.Size(152, 128);
			this.gView.TabIndex = 0;
			this.gView.TabStop = false;
			this.gView.Text = "View";
			// 
			// viewCamera
			// 
			this.viewCamera.Location = new System.Drawing.Point(16, 24);
			this.viewCamera.Name = "viewCamera";
			this.viewCamera.Size = new System.Drawing.Size(128, 24);
			this.viewCamera.TabIndex = 0;
			this.viewCamera.Text = "Camera";
			// 
			// viewLookAt
			// 
			this.viewLookAt.Location = new System.Drawing.Point(16, 48);
			this.viewLookAt.Name = "viewLookAt";
			this.viewLookAt.Size = new System.Drawing.Size(128, 24);
			this.viewLookAt.TabIndex = 0;
			this.viewLookAt.Text = "LookAt";
			// 
			// gLight
			// 
			this.gLight.Controls.AddRange(new System.Windows.Forms.Control[] {
																				 this.lightNone,
																				 this.lightDirectional});
			this.gLight.FlatStyle = System.Windows.Forms.FlatStyle.System;
			this.gLight.Location = new System.Drawing.Point(8, 144);
			this.gLight.Name = "gLight";
			this.gLight.Size = new System.Drawing.Size(152, 136);
			this.gLight.TabIndex = 0;
			this.gLight.TabStop = false;
			this.gLight.Text = "Light";
			// 
			// lightNone
			// 
			this.lightNone.Location = new System.Drawing.Point(16, 24);
			this.lightNone.Name = "lightNone";
			this.lightNone.Size = new System.Drawing.Size(128, 24);
			this.lightNone.TabIndex = 0;
			this.lightNone.Text = "None";
			// 
			// lightDirectional
			// 
			this.lightDirectional.Location = new System.Drawing.Point(16, 48);
			this.lightDirectional.Name = "lightDirectional";
			this.lightDirectional.Size = new System.Drawing.Size(128, 24);
			this.lightDirectional.TabIndex = 0;
			this.lightDirectional.Text = "Directional";
			// 
			// gGeom
			// 
			this.gGeom.Controls.AddRange(new System.Windows.Forms.Control[] {
																				this.geomRotate,
																				this.geomNone,
																				this.geomRect,
																				this.geomCube});
			this.gGeom.FlatStyle = System.Windows.Forms.FlatStyle.System;
			this.gGeom.Location = new System.Drawing.Point(168, 144);
			this.gGeom.Name = "gGeom";
			this.gGeom.Size = new System.Drawing.Size(152, 136);
			this.gGeom.TabIndex = 0;
			this.gGeom.TabStop = false;
			this.gGeom.Text = "Geometry";
			// 
			// geomRotate
			// 
			this.geomRotate.Location = new System.Drawing.Point(16, 104);
			this.geomRotate.Name = "geomRotate";
			this.geomRotate.Size = new System.Drawing.Size(116, 21);
			this.geomRotate.TabIndex = 1;
			this.geomRotate.Text = "Rotate";
			// 
			// geomNone
			// 
			this.geomNone.Location = new System.Drawing.Point(16, 24);
			this.geomNone.Name = "geomNone";
			this.geomNone.Size = new System.Drawing.Size(128, 24);
			this.geomNone.TabIndex = 0;
			this.geomNone.Text = "None";
			// 
			// geomRect
			// 
			this.geomRect.Location = new System.Drawing.Point(16, 48);
			this.geomRect.Name = "geomRect";
			this.geomRect.Size = new System.Drawing.Size(128, 24);
			this.geomRect.TabIndex = 0;
			this.geomRect.Text = "Rectangle";
			// 
			// geomCube
			// 
			this.geomCube.Location = new System.Drawing.Point(16, 72);
			this.geomCube.Name = "geomCube";
			this.geomCube.Size = new System.Drawing.Size(128, 24);
			this.geomCube.TabIndex = 0;
			this.geomCube.Text = "Cube";
			// 
			// btCancel
			// 
			this.btCancel.DialogResult = System.Windows.Forms.DialogResult.Cancel;
			this.btCancel.Location = new System.Drawing.Point(240, 288);
			this.btCancel.Name = "btCancel";
			this.btCancel.Size = new System.Drawing.Size(75, 23);
			this.btCancel.TabIndex = 1;
			this.btCancel.Text = "Cancel";
			this.btCancel.UseVisualStyleBackColor = true;
			// 
			// btOk
			// 
			this.btOk.DialogResult = System.Windows.Forms.DialogResult.OK;
			this.btOk.Location = new System.Drawing.Point(160, 288);
			this.btOk.Name = "btOk";
			this.btOk.Size = new System.Drawing.Size(75, 23);
			this.btOk.TabIndex = 1;
			this.btOk.Text = "Ok";
			this.btOk.UseVisualStyleBackColor = true;
			// 
			// SimpleSceneForm
			// 
			this.AcceptButton = this.btOk;
			this.AutoScaleBaseSize = new System.Drawing.Size(5, 13);
			this.CancelButton = this.btCancel;
			this.ClientSize = new System.Drawing.Size(328, 320);
			this.Controls.AddRange(new System.Windows.Forms.Control[] {
																		  this.btCancel,
																		  this.gPersp,
																		  this.gView,
																		  this.gLight,
																		  this.gGeom,
																		  this.btOk});
			this.FormBorderStyle = System.Windows.Forms.FormBorderStyle.FixedToolWindow;
			// After the border style: under Mono the buttons at the bottom are cut off otherwise.
			this.ControlBox = false;
			this.Name = "SimpleSceneForm";
			this.ShowInTaskbar = false;
			this.StartPosition = System.Windows.Forms.FormStartPosition.CenterParent;
			this.Text = "Create Simple Scene";
			this.gPersp.ResumeLayout(false);
			this.gView.ResumeLayout(false);
			this.gLight.ResumeLayout(false);
			this.gGeom.ResumeLayout(false);
			this.ResumeLayout(false);

		}
		#region ICreateSceneWizard Members

		public Type WizardType
		{
			get { return typeof(ICreateSceneWizard); }
		}

		public string Title
		{
			get { return "Simple Scene"; }
		}

		public string Description
		{
			get { return "Creates simple scene where you can choose some Options"; }
		}

		public string Group
		{
			get { return "Standard"; }
		}

		System.Drawing.Image symbol;

		public System.Drawing.Image Symbol
		{
			get
			{
				// Loaded lazily on first access. Any load exception is swallowed, which leaves
				// symbol null, so the getter returns null and tries again on the next access.
				if(symbol == null)
				{
					try
					{
						symbol = ResourceHelper.GetImage(typeof(Zalrafen.Designer.Wizards.EmptyScene), "Wizards.SimpleScene.png");
					}
					catch {}
				}
				return symbol;
			}
		}

		public VScene CreateScene(IWin32Window parent, string name)
		{
			if(!defaultSet)
			{
				defaultSet = true;
				projPerspFovy.Checked = true;
				viewCamera.Checked = true;
				lightDirectional.Checked = true;
				geomCube.Checked = true;
				geomRotate.Checked = true;
			}

			// Cancel, whether from the button or Escape through CancelButton, returns null and
			// builds nothing.
			if(ShowDialog(parent) != DialogResult.OK)
				return null;

			// Create scene
			VScene rv = new VScene();
			// All additions are bracketed by BeginUpdate and EndUpdate. The finally block runs
			// EndUpdate even if an exception, such as the unhandled-geometry one, escapes.
			rv.BeginUpdate();
			try
			{
				// Main Container
				VLinkableContainer main = rv.MainContainer;

				// link "bundle"
				ILinkList sendTo = main.Root.Out;
				bool matSet = true;

				// "main bundle" Scalefactor 5
				var axis = new Axis(rv, "");
				main.Components.Add(axis);
				axis.Properties["ScalingFactorAll"].SetValue(axis, 5f);
				// sendTo always holds the output list to link the next component from, so each
				// link step must be followed by moving sendTo to the new component's Out.
				sendTo.LinkTo(axis);

				// link "bundle" to axis
				sendTo = axis.Out;

				// material yes no
				if(matSet)
				{
					SetMaterial setMat = new SetMaterial(rv, "");
					main.Components.Add(setMat);
					sendTo.LinkTo(setMat);
					sendTo = setMat.Out;
				}
				else
				{
					// color yes no
					SetColor setCol = new SetColor(rv, "");
					setCol.Color = Color.White;
					main.Components.Add(setCol);
					sendTo.LinkTo(setCol);
					sendTo = setCol.Out;
				}

				// geometry
				bool hadGeom = false;
				// If None is not checked and neither Rectangle nor Cube is checked, no geometry
				// applies and the throw below fires.
				if ( !geomNone.Checked )
				{
					if ( geomRect.Checked )
					{
						VRectangle rect = new VRectangle(rv, "Rectangle");
						main.Components.Add(rect);
						sendTo.LinkTo(rect);
						sendTo = rect.Out;
						hadGeom = true;
					}
					else if ( geomCube.Checked )
					{
						VCube cube = new VCube(rv, "Cube");
						main.Components.Add(cube);
						sendTo.LinkTo(cube);
						sendTo = cube.Out;
						hadGeom = true;
					}
					else throw new Exception("unhandled geometry type");
				}
				// rotate
				if ( hadGeom && geomRotate.Checked )
				{
					// The mover is not linked into the chain. It drives the axis through the
					// binding, ranging from 0 to 360 over a duration of 3 with Swing off. It is
					// only created when a geometry was added.
					Mover mover = new Mover(rv, "Rotate");
					main.Components.Add(mover);

					mover.Properties["Min"].SetValue(mover, 0.0f);
					mover.Properties["Max"].SetValue(mover, 360.0f);
					mover.Properties["Swing"].SetValue(mover, false);
					mover.Properties["Duration"].SetValue(mover, 3.0f);

					VBinding.BindProperty(mover, "Value", axis, "RotationY");
					// A fixed 30 tilt about X is set alongside the bound Y rotation.
					axis.Properties["RotationX"].SetValue(axis, 30f);
				}
			}
			finally
			{
				rv.EndUpdate();
			}
			return rv;
		}

		#endregion
	}
}
