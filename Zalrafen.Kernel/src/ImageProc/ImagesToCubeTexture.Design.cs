/*
 * Supplies designer behaviour for the cube texture component: its categories can be sorted using
 * the shared SORTED list, none start collapsed, its content can collapse, and its icon comes from
 * the right face image when one is set.
 */
using System.Drawing;
using System.Windows.Forms;
using Zalrafen.Designer;
using Zalrafen.Kernel.CModel;
using Zalrafen.Kernel.Gfx;

namespace Zalrafen.ImageProc
{
    public partial class ImagesToCubeTexture : IManagedCategories, IDynamicIcon
    {
        public bool CanSort
        {
            get { return true; }
        }

        public string[] GetDefaultCollapsed()
        {
            return null;
        }

        public string[] GetSortedCats()
        {
            return SORTED;
        }

        public Image GetImage(IClassIconProvider classIconProvider, VRenderer renderer)
        {

            // A right face that is unset or not a VResImage falls back to the generic class icon.
            VResImage img = _ImagesRight.Value as VResImage;

            if(img != null)
                return img.GetIcon(renderer);

            return classIconProvider.GetClassIcon(this.GetType());
        }

        public override bool CanCollapseContent
        {
            get
            {
                return true;
            }
        }

    }
}
