/*
 * Exposes the six face images and the edge size of the cube texture component as bindable,
 * categorized properties. Each one reads and writes the matching property object declared in the
 * resource part. The nested CubeEdgeSize enum limits edges to powers of two from 1 to 4096.
 */
using Zalrafen.Kernel;
using Zalrafen.Kernel.CModel;
using Zalrafen.Kernel.Gfx;
using Zalrafen.Kernel.Engine;
using Zalrafen.Kernel.Tools;

using Atalasoft.Imaging;
using Atalasoft.Imaging.ImageProcessing;


namespace Zalrafen.ImageProc
{
    [System.ComponentModel.Localizable(false)]
    [Small]
    [MetaData]
    public partial class ImagesToCubeTexture : TextureBase, IManagedCategories, IDynamicIcon
    {
        /// <summary>
        /// Category order returned by GetSortedCats for the designer.
        /// </summary>
        [System.ComponentModel.Localizable(false)]
        static string[] SORTED = new string[]
        {
            "MipMap",
            "Images",
            "Asset",
        };

        /// <summary>
        /// Getters cast the stored value to VResImage, and setters go through SetValue. The first
        /// Sort argument ranks the faces: Top 1, Left 2, Front 3, Right 4, Back 5, Bottom 6.
        /// </summary>
        [VCategory("Images"), VBindable(Substitutable = true), Sort(4, 0)]
        public VResImage ImagesRight { get { return (VResImage)_ImagesRight.Value; } set { _ImagesRight.SetValue(value); } }
        
        [VCategory("Images"), VBindable(Substitutable = true), Sort(2, 0)]
        public VResImage ImagesLeft { get { return (VResImage)_ImagesLeft.Value; } set { _ImagesLeft.SetValue(value); } }
        
        [VCategory("Images"), VBindable(Substitutable = true), Sort(1, 0)]
        public VResImage ImagesTop { get { return (VResImage)_ImagesTop.Value; } set { _ImagesTop.SetValue(value); } }
        
        [VCategory("Images"), VBindable(Substitutable = true), Sort(6, 0)]
        public VResImage ImagesBottom { get { return (VResImage)_ImagesBottom.Value; } set { _ImagesBottom.SetValue(value); } }
        
        [VCategory("Images"), VBindable(Substitutable = true), Sort(5, 0)]
        public VResImage ImagesBack { get { return (VResImage)_ImagesBack.Value; } set { _ImagesBack.SetValue(value); } }
        
        [VCategory("Images"), VBindable(Substitutable = true), Sort(3, 0)]
        public VResImage ImagesFront { get { return (VResImage)_ImagesFront.Value; } set { _ImagesFront.SetValue(value); } }

        /// <summary>
        /// Size is stored as a plain int in _Size and cast back to the enum on read. The generator
        /// uses that int directly as the edge length in pixels.
        /// </summary>
        [VCategory("Cube"), System.ComponentModel.DefaultValue(CubeEdgeSize.S512)]
        public CubeEdgeSize Size { get { return (CubeEdgeSize)_Size.Value; } set { _Size.SetValue((int)value); } }

        /// <summary>
        /// Each member's value is its edge length in pixels, and DisplayName shows that number.
        /// </summary>
        public enum CubeEdgeSize
        {
            [DisplayName("1")]
            S1 = 1,

            [DisplayName("2")]
            S2 = 2,

            [DisplayName("4")]
            S4 = 4,

            [DisplayName("8")]
            S8 = 8,

            [DisplayName("16")]
            S16 = 16,

            [DisplayName("32")]
            S32 = 32,

            [DisplayName("64")]
            S64 = 64,

            [DisplayName("128")]
            S128 = 128,

            [DisplayName("256")]
            S256 = 256,

            [DisplayName("512")]
            S512 = 512,

            [DisplayName("1024")]
            S1024 = 1024,

            [DisplayName("2048")]
            S2048 = 2048,

            [DisplayName("4096")]
            S4096 = 4096,
        }

    }
}
