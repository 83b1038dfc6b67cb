/*
 * Loads a numbered series of image files into system memory as 32-bit ARGB frames and exposes one
 * frame at a time as a Direct3D texture. The file name picked by the user is turned into a
 * wildcard by replacing its last run of digits, and all matching files are loaded and sorted by
 * their URI text. During validation, the VertexShader group rebuilds the image-sequence resource
 * and a texture of matching size through the renderer's resource manager, then publishes width,
 * height and frame count. The PixelShader group copies the frame chosen by Index into the texture,
 * but only when Index has changed since the last copy. The same wildcard also lets GetURIs report
 * every file the sequence depends on.
 */
using System;
using System.ComponentModel;
using System.Data;
using System.Drawing;
using System.Windows.Forms;
using System.Drawing.Design;
using Atalasoft.Imaging;
using Microsoft.DirectX;
using Microsoft.DirectX.Direct3D;
using System.Runtime.InteropServices;
using Zalrafen.Kernel;
using Zalrafen.Kernel.CModel;
using Zalrafen.Kernel.Gfx;
using Zalrafen.Kernel.IO;

namespace Zalrafen.ImageProc
{
	[VToolBoxItem("Image Sequence", "ImageSeq", "Icons.ImageSequence.png", "Zalrafen.Nodes.Design", BaseItem=typeof(TextureBase), ParentItem=typeof(SetTexture))]
	[BrowsableAttribute(true), ClassIcon("Icons.ImageSequence.png", "Zalrafen.Nodes.Design"), Category("Texture")]
	public class ImageSequenceTexture : TextureBase, IUriLoader
	{
		#region CModel

		/// <summary>
		/// ValidateComponent2 treats the VertexShader group as a full reload of images and texture,
		/// and the PixelShader group as a frame upload.
		/// </summary>
		protected override BGroup InputGroups	{ get { return BGroup.VertexShader | BGroup.PixelShader; } }

		#endregion

		#region Properties

		[VBindable, Sort(1), Category("Sequence"), DefaultValue(null), DataPool(DataPool.Networking)]
		[Editor("Zalrafen.Designer.UriUITypeEditor, Zalrafen.Designer", typeof(UITypeEditor))]
		public ZalrafenUri File { get { return _File.Value; } set { _File.SetValue(value); } }
		private VUri _File;

		[VBindable, Sort(2), Category("Sequence"), DefaultValue(0)]
		public int Index { get { return _Index.Value; } set { _Index.SetValue(value); } }
		private VInt32 _Index;

		[VBindable(VBindableSupport.Get), Sort(1), Category("ImageSize")]
		public int ImageSizeWidth { get { return _ImageSizeWidth.Value; } }
		private VInt32 _ImageSizeWidth;

		[VBindable(VBindableSupport.Get), Sort(2), Category("ImageSize")]
		public int ImageSizeHeight { get { return _ImageSizeHeight.Value; } }
		private VInt32 _ImageSizeHeight;

		[VBindable(VBindableSupport.Get), Sort(1), Category("Sequence")]
		public int FrameCount { get { return _FrameCount.Value; } }
		private VInt32 _FrameCount;

		#endregion

		public ImageSequenceTexture(VSite site, string name) : base(site, name)
		{
			// File is registered in both groups, so a new file reaches the reload branch of
			// ValidateComponent2.
			_File = new VUri(BGroup.VertexShader | BGroup.PixelShader, this);
            _File.Favored = true;

			// Index is registered only in the PixelShader group, so changing the frame reaches
			// only the branch that copies pixels, never a reload.
			_Index = new VInt32(BGroup.PixelShader, this, 0);
            _Index.Favored = true;

			// These three values are outputs in the Framework group and are only set by validation
			// after the sequence loads; they read 0 until then.
			_ImageSizeWidth = new VInt32(BGroup.Framework, this, 0);
			_ImageSizeHeight = new VInt32(BGroup.Framework, this, 0);
			_FrameCount = new VInt32(BGroup.Framework, this, 0);

		}

		#region Serialization

		/// <summary>
		/// Fields are written after the base data under version 1; Deserialize must read them in
		/// exactly this order.
		/// </summary>
		protected override void Serialize(ISerializer serializer, System.Runtime.Serialization.StreamingContext context)
		{
			base.Serialize(serializer, context);

			serializer.WriteVersion(1); // Version
			serializer.Write(_File);
			serializer.Write(_Index);
			serializer.Write(_ImageSizeWidth);
			serializer.Write(_ImageSizeHeight);
			serializer.Write(_FrameCount);
		}

		/// <summary>
		/// resImages and lastIndex are not stored; the next VertexShader validation rebuilds them
		/// from File.
		/// </summary>
		protected override void Deserialize(IDeserializer deserializer, System.Runtime.Serialization.StreamingContext context)
		{
			base.Deserialize(deserializer, context);

			deserializer.ReadVersion(1);
			_File = (VUri)deserializer.ReadObject();
			_Index = (VInt32)deserializer.ReadObject();
			_ImageSizeWidth = (VInt32)deserializer.ReadObject();
			_ImageSizeHeight = (VInt32)deserializer.ReadObject();
			_FrameCount = (VInt32)deserializer.ReadObject();
		}
		#endregion

		#region Validation

		/// <summary>
		/// Second phase validation
		/// </summary>
		/// <param name="groups">what groups (validation-requests, framework-loops) need to be validated.</param>
		/// <returns>All finished groups.</returns>
		protected override BGroup ValidateComponent2(VRenderer renderer, VDevice device, BGroup groups)
		{
			if(BGroup.VertexShader == ((BGroup.VertexShader & groups)))
			{

				ZalrafenUri wildcard = null;
				try
				{
				    // GetWildcard throws on an empty path, and a null File also ends up here, so
				    // wildcard stays null and the resource generator yields an invalid, empty
				    // sequence.
				    wildcard = IMGSEQ.GetWildcard(_File.Value);
                }
				catch {	}
				// The current resImages is passed in as the resource to reuse, so ImageResRG swaps
				// the frames inside the same resource object.
				this.resImages = (VResImageSequence)renderer.ResourceManager.GetResource(this, this.resImages, ImageResRG.Singleton, new ImageResPS(wildcard));

				// When the sequence is invalid, all three outputs fall to 0, and the zero size
				// makes TextureRG create no Direct3D texture.
				int width = (this.resImages.IsValid) ? this.resImages.Images.Width : 0;
				int height = (this.resImages.IsValid) ? this.resImages.Images.Height : 0;
				int count = (this.resImages.IsValid) ? this.resImages.Images.Count : 0;
				_ImageSizeWidth.SetValue(width);
				_ImageSizeHeight.SetValue(height);
				_FrameCount.SetValue(count);
				// The parameter set carries this node's hash code with the frame size, so the
				// texture is regenerated whenever the sequence size changes.
				this._Texture.SetValue(renderer.ResourceManager.GetResource(this, this._Texture.Value, TextureRG.Singleton, new TexturePS(GetHashCode(), width, height), device));

                // Framework is reported as finished as well, because the three Framework-group
                // outputs were just set.
                groups |= BGroup.Framework;

				// This forces the PixelShader branch below to upload a frame into the newly
				// generated texture; a negative index would be refused by UpdateTexture anyway.
				lastIndex = int.MinValue;
			}

			if((groups & BGroup.PixelShader) == BGroup.PixelShader)
			{
				int index = this._Index.Value;
				// Uploads happen only on a change: validating again with Index still 3 copies
				// nothing.
				if(index != this.lastIndex)
				{
					
					this.lastIndex = index;
					// An out-of-range index still updates lastIndex, so the texture keeps its
					// previous frame until a different index arrives.
					this.UpdateTexture(this._Index.Value);

				}
			}
		

			return groups;
		}

		/// <summary>
		/// Raw byte copy between unmanaged pointers, used to move frame rows into the locked
		/// texture surface.
		/// </summary>
		[DllImport("kernel32.dll", SetLastError=false)]
		[System.Security.SuppressUnmanagedCodeSecurity]
		static extern void CopyMemory(IntPtr dst, IntPtr src, int length);

		private void UpdateTexture(int number)
		{
			VResTexture rtex = this._Texture.Value as VResTexture;
			// Every source of a pointer or size must be present and valid, and the frame number
			// must lie in 0..Count-1, before any surface is locked.
			if(this.resImages != null && this.resImages.IsValid && rtex != null && rtex.IsValid && number >= 0 && number < this.resImages.Images.Count)
			{
				int w = this.resImages.Images.Width;
				int h = this.resImages.Images.Height;

				int stride;
				Surface surf = null;
				try
				{
					// The texture is created with a single mip level, so level 0 is the whole
					// image.
					surf = ((Texture)rtex.Texture).GetSurfaceLevel(0);
					IntPtr pdst = surf.LockRectangle(LockFlags.None, out stride).InternalData;
					IntPtr psrc = this.resImages.Images.GetData(number);
					int imgstride = this.resImages.Images.RowStride;

					// With matching row pitches the frame is one contiguous block of stride * h
					// bytes and is copied in a single call.
					if(imgstride == stride)
					{
						CopyMemory(pdst, psrc, stride * h);
					}
					else
					{
						// With different pitches each row is copied separately, w * 4 bytes
						// because frames are 32bpp; for w=100, imgstride=400 and stride=512, each
						// 400-byte row lands 512 bytes after the previous one.
						for(int y = 0; y < h; y++)
						{
							CopyMemory(new IntPtr(pdst.ToInt32() + stride * y),
								new IntPtr(psrc.ToInt32() + imgstride * y),
								w * 4);
						}
					}



					surf.UnlockRectangle();
					surf.Dispose();
				}
				catch (Exception)
				{
					// On failure the surface is unlocked and released, the exception is swallowed,
					// and the texture keeps whatever it held before.
					if(surf != null && surf.Disposed == false)
					{
						surf.UnlockRectangle();
						surf.Dispose();
					}
				}
			}

		}

		#endregion

		#region IClassIconProvider Members

		/// <summary>
		/// Supplies the node's icon by asking the provider for the icon registered for this runtime
		/// type.
		/// </summary>
		public Image GetImage(IClassIconProvider classIconProvider, VRenderer renderer)
		{
			return classIconProvider.GetClassIcon(this.GetType());
		}

		#endregion

		#region IUriLoader Member

		ZalrafenUri[] IUriLoader.GetURIs(UriManager uriManager)
		{
			// No URIs are reported when File holds nothing to serialize.
			if(_File == null || !_File.ShouldSerializeUri())
				return null;

			try
			{
				// Every file matching the digit wildcard counts as a dependency, not just the file
				// that was picked.
				ZalrafenUri wildcard = IMGSEQ.GetWildcard(_File.Value);
				if(wildcard != null)
				{
					Uri[] uris = uriManager.GetEntries(wildcard);
					ZalrafenUri[] rVal = new ZalrafenUri[uris.Length];
					// This copies from a Uri[] into a ZalrafenUri[]. Array.Copy throws if any
					// entry is not a ZalrafenUri, and that exception is caught below.
					Array.Copy(uris, rVal, uris.Length);
					return rVal;
				}
			}
			catch { } // wildcard not correct format

			return null;
		}

		#endregion

        #region PS/RG

        #region Image

        /// <summary>
        /// Parameter set that the resource manager hands to TextureRG; ToString gives a readable
        /// description of the requested size.
        /// </summary>
        private struct TexturePS
        {
            public TexturePS(int Hash, int Width, int Height)
            {
                this.Hash = Hash;
                this.Width = Width;
                this.Height = Height;
            }

            public override string ToString()
            {
                return string.Format("PS Image Sequence Texture {0}x{1}", this.Width, this.Height);
            }

            public int Hash;
            public int Width, Height;
        }

        /// <summary>
        /// Creates or refills the texture resource for a TexturePS; a failed or zero-size creation
        /// still returns a resource holding a null texture.
        /// </summary>
        private class TextureRG : IResourceGenerator
        {
            public static TextureRG Singleton = new TextureRG();

            public VResource GenerateResource(IVComponent creator, VResourceManager manager, VResource reuse, ValueType parameterSet, VDevice device)
            {
                TexturePS PS = (TexturePS)parameterSet;
                VResTextureSeq resTexture = (VResTextureSeq)reuse;

                Microsoft.DirectX.Direct3D.Texture texture = null;
                // Both scale factors stay 1 and VResTextureSeq does not use them.
                float fTU = 1f;
                float fTV = 1f;

                try
                {
                    if (PS.Width > 0 && PS.Height > 0)
                    {
                        int width  = PS.Width;
                        int height =  PS.Height;
                        // One mip level, A8R8G8B8 in the managed pool, matching the 32bpp ARGB
                        // layout that UpdateTexture copies byte for byte.
                        texture = new Microsoft.DirectX.Direct3D.Texture(device.Device, width, height, 1, 0, Format.A8R8G8B8, Pool.Managed);
                    }
                }
                catch (System.Exception e)
                {
                    VLog.Error("ImageSequence", "Error creating texture", e);
                }

                if (resTexture == null)
                {
                    resTexture = new VResTextureSeq(manager, device, texture, fTU, fTV);
                }
                else
                {
                    resTexture.SetTexture(texture, fTU, fTV);
                }

                return resTexture;
            }
        }

        /// <summary>
        /// Texture resource whose SetTexture lets TextureRG swap in a new Direct3D texture on a
        /// reused resource.
        /// </summary>
        private class VResTextureSeq : VResTexture
        {
            public void SetTexture(Microsoft.DirectX.Direct3D.Texture texture, float fTU, float fTV)
            {
                base.SetTexture(texture, "");
            }

            public VResTextureSeq(VResourceManager manager, VDevice device, Texture texture, float fTU, float fTV)
                : base(manager, device, texture, "")
            {
            }
        }

        #endregion

        #region Image Sequence

        /// <summary>
        /// resImages holds the loaded frames between validations; lastIndex is the frame last
        /// copied, or int.MinValue after a reload.
        /// </summary>
        private VResImageSequence resImages;
        private int lastIndex;

        /// <summary>
        /// Parameter set for ImageResRG, keyed by the wildcard; GetMessage supplies the progress
        /// text shown while loading.
        /// </summary>
        private struct ImageResPS : IResourceMessage
        {
            public ZalrafenUri Wildcard;

            public ImageResPS(ZalrafenUri Wildcard)
            {
                this.Wildcard = Wildcard;
            }

            public override string ToString()
            {
                return string.Format("PS Image Sequence {0}", (this.Wildcard != null)?this.Wildcard.ToString():"<null>");
            }

            public ResourceMessageEventArgs GetMessage()
            {
                return new ResourceMessageEventArgs("Loading Image Sequence {0}", (this.Wildcard != null)?this.Wildcard.ToString():"<null>");
            }
        }

        /// <summary>
        /// Loads the sequence for a wildcard; a null wildcard or a load exception leaves seq null,
        /// which makes the resource report IsValid false.
        /// </summary>
        private class ImageResRG : IResourceGenerator
        {
            public static ImageResRG Singleton = new ImageResRG();

            public VResource GenerateResource(IVComponent creator, VResourceManager manager, VResource reuse, ValueType parameterSet, VDevice device)
            {
                ImageResPS PS = (ImageResPS)parameterSet;
                VResImageSequence resImages = (VResImageSequence)reuse;

                IMGSEQ seq = null;
                try
                {
                    if (PS.Wildcard != null)
                        seq = new IMGSEQ(manager.Renderer.UriManager, PS.Wildcard);
                }
                catch (System.Exception e)
                {
                    VLog.Error("ImageSequence", "Error loading images", e);
                }

                if (resImages == null)
                {
                    resImages = new VResImageSequence(manager, seq);
                }
                else
                {
                    resImages.SetImages(seq);
                }

                return resImages;
            }
        }

        /// <summary>
        /// Holds every decoded frame of one sequence, together with the size and row stride shared
        /// by all frames.
        /// </summary>
        private class IMGSEQ : IDisposable
        {
            private Uri[] uris;
            private AtalaImage[] images;
            private int count;
            private int width, height;
            private int rowStride;

            public IntPtr GetData(int index)
            {
                return this.images[index].ImageData;
            }

            public int Count
            {
                get { return this.count; }
            }

            public int Width
            {
                get { return this.width; }
            }

            public int Height
            {
                get { return this.height; }
            }

            public int RowStride
            {
                get { return this.rowStride; }
            }

            /// <summary>
            /// With no matching files, count is 0 and images stays null; the object still exists,
            /// but Width and Count are 0, so no texture is made.
            /// </summary>
            public IMGSEQ(UriManager uriManager, ZalrafenUri wildcard)
            {
                this.uris = uriManager.GetEntries(wildcard);
                this.count = this.uris.Length;
                if (this.count == 0)
                    return;

                string[] strings = new string[this.count];
                for (int i = 0; i < this.count; i++)
                {
                    strings[i] = this.uris[i].AbsoluteUri;
                }

                // Sorting is by URI string, so frames order numerically only when their digit
                // counts match; img10 sorts before img2.
                Array.Sort(strings, this.uris);

                this.images = new AtalaImage[this.count];
                try
                {
                for (int i = 0; i < this.count; i++)
                {
                    AtalaImage img = new AtalaImage(uriManager.GetReadStream(uris[i]));

                    // Frames are converted to 32bpp ARGB so that every row is width * 4 bytes, as
                    // UpdateTexture assumes.
                    if (img.PixelFormat != PixelFormat.Pixel32bppArgb)
                    {
                        Atalasoft.Imaging.ImageProcessing.ChangePixelFormatCommand cpf = new Atalasoft.Imaging.ImageProcessing.ChangePixelFormatCommand(PixelFormat.Pixel32bppArgb);
                        images[i] = cpf.ApplyToImage(img);

                        // When the conversion produced a new image, the decoded original is
                        // released here.
                        if (!cpf.InPlaceProcessing)
                            img.Dispose();
                    }
                    else
                    {
                        this.images[i] = img;
                    }

                    // The first frame fixes the size and stride that all later frames must match.
                    if (i == 0)
                    {
                        this.width = this.images[0].Width;
                        this.height = this.images[0].Height;
                        this.rowStride = this.images[0].RowStride;

						// The estimate is computed in long arithmetic to avoid overflow: height
						// 1080, stride 7680 and 300 frames give 2,488,320,000 bytes, which is
						// about 2373 MB and triggers the warning.
						int aprxSize = (int)(((long)this.height * this.rowStride * this.count) / 1024 / 1024);

						if(aprxSize > 200)
						{
							Zalrafen.Kernel.VLog.Warning("Image Sequence", String.Format("Large sequence will use more than {0} MB of system memory", aprxSize));
						}
						else
						{
							if(Zalrafen.Kernel.VLog.VERBOSE)
								Zalrafen.Kernel.VLog.Verbose("Image Sequence", String.Format("Large sequence will use about {0} MB of system memory", aprxSize));
						}
                    }
                }

                // Any frame whose width, height or row stride differs from the first one rejects
                // the whole sequence.
                for (int i = 1; i < count; i++)
                {
                    if (this.images[i].Width != this.width || this.images[i].Height != this.height || this.images[i].RowStride != this.rowStride)
                        throw new System.InvalidOperationException(string.Format("image {0} differs in size", this.uris[i].ToString()));
                }
                }
                catch
                {
                    // Frames loaded so far are released before rethrowing; ImageResRG catches and
                    // logs the exception.
                    this.Dispose();
                    throw;
                }

            }

            /// <summary>
            /// Replaces the last run of digits in the absolute URI with '*'. For example, a/f12.png
            /// scans back to "12" and becomes a/f*.png. A URI without digits is returned unchanged,
            /// and so is one whose digit run reaches the very start of the string.
            /// </summary>
            public static ZalrafenUri GetWildcard(ZalrafenUri uri)
            {
                string path = uri.AbsoluteUri;
                if (path == null || path == "")
                    throw new ArgumentNullException("path");

                int start = -1, end = -1;
                for (int i = path.Length - 1; i >= 0; i--)
                {
                    if (end < 0)
                    {
                        if (char.IsDigit(path, i))
                            end = i + 1;
                    }
                    else
                    {
                        if (!char.IsDigit(path, i))
                        {
                            start = i + 1;
                            break;
                        }
                    }
                }

                if (start < 0)
                    return uri;

                return ZalrafenUri.FromAbsoluteUri(path.Substring(0, start) + "*" + path.Substring(end));
            }


            #region IDisposable Member

            /// <summary>
            /// Entries are set to null after disposal, so a second call finds nothing left to
            /// release.
            /// </summary>
            public void Dispose()
            {
                for (int i = 0; i < this.count; i++)
                {
                    if (this.images != null && this.images[i] != null)
                    {
                        this.images[i].Dispose();
                        this.images[i] = null;
                    }
                }
            }

            #endregion
        };

        /// <summary>
        /// Resource wrapper around an IMGSEQ; it counts as alive and valid exactly while a sequence
        /// is attached.
        /// </summary>
        private class VResImageSequence : VResource
        {
            private IMGSEQ imgSeq;

            public override bool IsAlive
            {
                get
                {
                    return this.imgSeq != null;
                }
            }

            public override bool IsValid
            {
                get
                {
                    return this.imgSeq != null;
                }
            }

            protected override void DisposeResource()
            {
                if (this.imgSeq != null)
                    this.imgSeq.Dispose();
                base.DisposeResource();
            }

            public IMGSEQ Images
            {
                get { return this.imgSeq; }
            }

            public override object Value
            {
                get
                {
                    return this.imgSeq;
                }
            }

            /// <summary>
            /// The previous sequence is disposed before replacement, so a reload through ImageResRG
            /// frees the old frames.
            /// </summary>
            public void SetImages(IMGSEQ images)
            {
                if (this.imgSeq != null)
                {
                    this.imgSeq.Dispose();
                }

                this.imgSeq = images;
            }

            /// <summary>
            /// The base constructor is given no device, because the frames live in system memory
            /// rather than on the graphics device.
            /// </summary>
            public VResImageSequence(VResourceManager manager, IMGSEQ images)
                : base(manager, null, typeof(IMGSEQ))
            {
                this.SetImages(images);
            }
        }

        #endregion

        #endregion
    }
}
