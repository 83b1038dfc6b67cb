/*
 * Holds designer toolbox wizards and a verb provider. Each wizard's Invoke picks component types
 * by the tbCreateInstanceData string, creates them in the container under the family id through
 * VDesigner.ToolBox, and wires them to the target instance with VBinding.BindProperty.
 * RenderPassesCV offers a single Cleanup verb for a render pass. EmptyProject is a
 * project-creation wizard whose CreateProject leaves the project file untouched.
 */
using System;
using System.Collections;
using System.Web;
using Zalrafen.Kernel;
using Zalrafen.Kernel.CModel;
using Zalrafen.Kernel.Sys;
using Zalrafen.ImageProc;
using Zalrafen.Designer.Shared;

namespace Zalrafen.Designer.Wizards
{
	#region ImageToTextureWizard

	public class ImageToTextureWizard : IToolBoxWizard
	{
        public ImageToTextureWizard()
        {
        }

		#region IToolBoxWizard Members

		public void Invoke(IDictionary tbItems, IVContainer container, IVComponent instance, object tbCreateInstanceData, Guid family)
		{
			Type t = null;
			IVComponent c = null;

			// "ExplorerImage" creates an ImageLoader and "NoSource" creates nothing, leaving c
			// null so no binding happens. Any other value, including null or a non-string, creates
			// an ImageProvider.
			if ((tbCreateInstanceData is string) && ((string)tbCreateInstanceData == "ExplorerImage"))
			{
				// Transform "IMAGES" file to Texture
				t = Type.GetType("Zalrafen.ImageProc.ImageLoader, Zalrafen.Kernel");
				c = VDesigner.ToolBox.CreateInstance(family, t, container, "");
			}
			else
				if ((tbCreateInstanceData is string) && ((string)tbCreateInstanceData == "NoSource"))
			{
				// Do-nothing ... skip insert of the ImageProvider
			}
			else
			{
				// Normal case, insert an ImageProvider
				t = Type.GetType("Zalrafen.ImageProc.ImageProvider, Zalrafen.Kernel");
				c = VDesigner.ToolBox.CreateInstance(family, t, container, "");
			}

			// The new component's Image feeds the instance's ImageSource; this is skipped when
			// nothing was created.
			if (c != null)
				VBinding.BindProperty((VComponent)c, "Image", (VComponent)instance, "ImageSource");
		}

		#endregion
	}
	
	#endregion

	#region SetAlphaMaskWizard

	public class SetAlphaMaskWizard : IToolBoxWizard
	{
		#region IToolBoxWizard Members

		public void Invoke(IDictionary tbItems, IVContainer container, IVComponent instance, object tbCreateInstanceData, Guid family)
		{
			// Insert a ImageLoader for the AlphaMask
			Type t = Type.GetType("Zalrafen.ImageProc.ImageLoader, Zalrafen.Kernel");
			// CreateInstance can return null, which is checked below before naming and binding.
			IVComponent c = VDesigner.ToolBox.CreateInstance(family, t, container, "");

			if (c != null)
			{
				c.Name = "Alpha Loader";

				// Bind it to the Component's "AlphaMask Source" property
				VBinding.BindProperty((VComponent)c, "Image", (VComponent)instance, "AlphaMaskSource");
			}
		}

		#endregion
	}

	#endregion

	#region TextureWizard

	public class TextureWizard : IToolBoxWizard
	{
        public TextureWizard()
        {
        }

		#region IToolBoxWizard Members

		public void Invoke(IDictionary tbItems, IVContainer container, IVComponent instance, object tbCreateInstanceData, Guid family)
		{
			// A missing family id is derived from the container and instance, so every component
			// this call creates shares one family.
			if (family == Guid.Empty)
				family = ContentFamilies.CreateFamilyID(container, instance);

			Type t = null;
			IVComponent c = null;

			// Both explorer cases pass the data string itself to CreateInstance, unlike the normal
			// case, which passes an empty string.
			if ((tbCreateInstanceData is string) && ((string)tbCreateInstanceData == "ExplorerImage"))
			{
				// Create new texture from "IMAGES" file
				t = Type.GetType("Zalrafen.ImageProc.AdvImageToTexture, Zalrafen.Kernel");
				c = VDesigner.ToolBox.CreateInstance(family, t, container, tbCreateInstanceData);
			}
			else
				if ((tbCreateInstanceData is string) && ((string)tbCreateInstanceData == "ExplorerTexture"))
			{
				// Create new texture from "TEXTURES" file
				t = Type.GetType("Zalrafen.ImageProc.DDSLoader, Zalrafen.Kernel");
				c = VDesigner.ToolBox.CreateInstance(family, t, container, tbCreateInstanceData);
			}
			else
			{
				// Create "normal" Texture
				t = Type.GetType("Zalrafen.ImageProc.TextureBase, Zalrafen.Kernel");
				c = VDesigner.ToolBox.CreateInstance(family, t, container, "");

				// Now insert the ImageProvider
				if (c is ImageProvider)
				{
					t = Type.GetType("Zalrafen.ImageProc.ImageToTexture, Zalrafen.Kernel");
					IVComponent newC = VDesigner.ToolBox.CreateInstance(family, t, container, "NoSource");

					// The texture's Image feeds the new component's ImageSource. c is then
					// replaced, so the ImageToTexture, not the texture, is bound to the instance's
					// Texture below.
					VBinding.BindProperty((VComponent)c, "Image", (VComponent)newC, "ImageSource");
					c = newC;
				}
			}

			// Bind the Texture property
			if (c != null)
				VBinding.BindProperty((VComponent)c, "Texture", (VComponent)instance, "Texture");

			// create / attach the Mapping
			t = Type.GetType("Zalrafen.ImageProc.TextureMapping2D, Zalrafen.Kernel");
			// The mapping is created and bound whichever texture branch ran, even when c was null.
			c = VDesigner.ToolBox.CreateInstance(family, t, container, "");
			if (c != null)
				VBinding.BindProperty((VComponent)c, "Mapping", (VComponent)instance, "Mapping");
		}

		#endregion
	}

	#endregion

	#region RenderPassesCV

	public class RenderPassesCV : ICustomVerbs
	{
        /// <summary>
        /// Set through Instance; any object that is not a RenderPassBase is stored as null.
        /// </summary>
        private Zalrafen.Kernel.Sys.RenderPassBase renderPass2Base;

        public RenderPassesCV()
        {
        }

        public object Instance
		{
            set
            {
                this.renderPass2Base = value as Zalrafen.Kernel.Sys.RenderPassBase;
            }
            get
            {
                return this.renderPass2Base;
            }
        }

        public CustomVerb[] GetVerbs()
        {
            // With no render pass, no verbs are offered.
            if (this.renderPass2Base == null)
                return new CustomVerb[0];

            CustomVerb[] verbs = new CustomVerb[1];
			verbs[0] = new CustomVerb("Cleanup", "Remove settings for unknown passes");
			return verbs;
		}

		public int DefaultToolboxVerb
		{
			get
			{
				// -1 lies outside the verb indices GetVerbs returns.
				return -1;
			}
		}

        public void InvokeVerb(int index)
        {
			// Index 0 is the single verb from GetVerbs; other indices are ignored.
			switch (index)
			{
				case 0:
					if (this.renderPass2Base != null)
					{
                        this.renderPass2Base.Cleanup();
                        // The Refresh notice is sent after Cleanup and names the same pass, so
                        // editors see it after its settings were removed.
                        VDesigner.NotifyEditors(this, EditorServiceType.Refresh, 
							                                    this.renderPass2Base);
					}
					break;
			}
		}
	}

	#endregion

	#region Create Project Wizard: Empty Project

	[WizardAttribute(true)]
	public class EmptyProject : ICreateProjectWizard
	{
        /// <summary>
        /// Cached by the Symbol getter.
        /// </summary>
        private System.Drawing.Image symbol;
		
		#region ICreateProjectWizard Members

		public Type WizardType
		{
			get
			{
				return typeof(ICreateProjectWizard);
			}
		}

		public string Title
		{
			get
			{
				return ("Empty Project");
			}
		}

		public string Description
		{
			get
			{
				return ("Creates an empty Project");
			}
		}

		public string Group
		{
			get
			{
				return ("Standard");
			}
		}

		public System.Drawing.Image Symbol
		{
            get
			{
				// Loaded lazily, with the resource resolved through EmptyScene's type. Any
				// exception is swallowed, leaving symbol null, so the getter returns null and
				// tries again on the next call.
				if (this.symbol == null)
				{
					try
					{
						this.symbol = Kernel.IO.ResourceHelper.GetImage(typeof(EmptyScene), "Wizards.EmptyProject.png");
					}
					catch{}
				} 
				return this.symbol;
			}
		}
		#endregion

		#region ICreateProjectWizard Members


        /// <summary>
        /// Empty body: the new project gets no content beyond what the caller created.
        /// </summary>
        public void CreateProject(Zalrafen.Kernel.Sys.ProjectFile projectFile)
		{
		}
		#endregion
	}

	#endregion
}
