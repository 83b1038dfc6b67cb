/*
 * Covers two Atalasoft tasks: running an ImageCommand with explicit control over who owns and
 * disposes the input image, and loading an image from a URI or a raw stream. The URI overload only
 * opens and disposes a stream obtained through the renderer's UriManager and passes decoding to
 * the stream overload. The stream overload reads the whole stream into memory and turns any decode
 * failure into a logged error and a null result.
 */
using System;
using System.IO;
using Atalasoft.Imaging;
using Atalasoft.Imaging.ImageProcessing;

namespace Zalrafen.Kernel.Tools
{
    public class AtalaImageProcessing
    {
        /// <summary>
        ///apply command for "my own" image.<br/>
        ///source becomes disposed. <br/>
        /// </summary>
        static public AtalaImage ApplyImageCommand(AtalaImage source,
            ImageCommand command, bool keepSource)
        {
            // With keepSource false the caller hands the source over: it is disposed here unless
            // the command returned that same image, so the returned image stays valid in both
            // cases.
            if (!keepSource)
            {
                ImageResults result = command.Apply(source);
                if (!result.IsImageSourceImage)
                {
                    source.Dispose();
                }
                return result.Image;
            }
            else
            {
                // An in-place command would overwrite the caller's image, so it runs on a clone
                // instead; other commands produce a new image and leave source untouched.
                if (command.InPlaceProcessing)
                {
                    source = (AtalaImage)source.Clone();
                }
                return command.Apply(source).Image;
            }
        }

        public static AtalaImage LoadTGAImage(Zalrafen.Kernel.Gfx.VResourceManager manager, Uri uri, ProgressEventHandler progress)
        {
            AtalaImage result = null;

            using (Stream stream = manager.Renderer.UriManager.GetReadStream(uri))
            {
                result = LoadTGAImage(stream, progress);
            }

            return result;
        }

        /// <summary>
        /// 载入tga格式图片
        /// </summary>
        public static AtalaImage LoadTGAImage(Stream stream, ProgressEventHandler progress)
        {
            try
            {
                if (stream != null)
                {
                    // The buffer is sized from stream.Length, so the stream must report its
                    // length.
                    Byte[] tempBytes = new Byte[stream.Length];

                    stream.Read(tempBytes, 0, tempBytes.Length);

                    AtalaImage result = AtalaImage.FromByteArray(tempBytes, progress);

                    return result;
                }
            }
            catch (System.Exception ex)
            {
                VLog.Error("TGA Loader", string.Format(SR.E20201, ex.Message), VPopup.Never);
                return null;
            }

            return null;
        }
    }
}
