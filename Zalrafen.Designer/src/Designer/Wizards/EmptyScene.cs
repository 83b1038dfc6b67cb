/*
 * Provides the default scene-creation wizard, which returns a new VScene without adding anything
 * to it. Only in the trial edition does it attach a help annotation to the root of the scene's
 * main container. The symbol image is loaded on first request and cached in a field.
 */
using System;
using System.Drawing;
using System.Windows.Forms;
using Zalrafen.Kernel.Sys;
using Zalrafen.Kernel;
using Zalrafen.Kernel.IO;

namespace Zalrafen.Designer.Wizards
{
    [Wizard(true, IsDefault = true)]
    public class EmptyScene : ICreateSceneWizard
    {
        #region IWizard Members

        Image symbol;

        public Type WizardType
        {
            get { return typeof(ICreateSceneWizard); }
        }

        public string Title
        {
            get { return "Empty Scene"; }
        }

        public string Description
        {
            get { return "Creates an empty Scene without"; }
        }

        public string Group
        {
            get { return "Standard"; }
        }

        public Image Symbol
        {
            get
            {
                if (symbol == null)
                {
                    // If loading throws, the field stays null, the property returns null, and the
                    // next read tries to load it again.
                    try { symbol = ResourceHelper.GetImage(typeof(EmptyScene), "Wizards.EmptyScene.png"); }
                    catch { }
                }
                return symbol;
            }
        }

        #endregion

        #region ICreateSceneWizard Members

        public VScene CreateScene(IWin32Window parent, string name)
        {
            VScene r = new VScene();

            if (Zalrafen.License.LicInfo.Edition == Zalrafen.License.LicEdition.Trial)
            {
                // The annotation text and box are set on the object that VComponentDT.Get returns
                // for the root.
                var dt = VComponentDT.Get(r.MainContainer.Root);

                dt.AnnotationHE = "This is the root of the Scene\nDrag&Drop nodes from the Toolbox at this root.\nPress SPACE to access the Fast-Toolbox";
                // The annotation box starts at x -4, y -60 and is 240 wide and 44 high.
                dt.AnnotationBoxHE = new Rectangle(-4, -60, 240, 44);
            }

            return r;
        }

        #endregion
    }
}
