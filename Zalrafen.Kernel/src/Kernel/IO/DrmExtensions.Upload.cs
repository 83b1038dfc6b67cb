/*
 * Reads the project file, and optionally a preview image, out of a ZIP archive on an HTTP server
 * without downloading the whole archive. A HEAD request gives the size, a ranged GET fetches the
 * archive's tail into memory, and ZipWindowStream opens that tail together with its offset in the
 * remote file. Each wanted root-level entry is then fetched with its own ranged request through
 * GetZipRange, which rebinds the shared ZipFile to the new response stream. If opening the tail
 * fails with a "NEGSEEK:" error, the buffer is enlarged once and the tail is fetched again.
 * Download copies a whole resource to disk and removes the partial file on any error.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.IO;
using System.ComponentModel;
using System.Net;
using System.Drawing;
using System.Security.Cryptography;
using System.Security.Cryptography.X509Certificates;

namespace Zalrafen.Kernel.IO
{
  public static partial class ProjectManagement
  {
        /// <summary>
        /// Gets the Zalrafen Project File Belonging to Archive by Uri (HTTP Only)
        /// </summary>
        public static Sys.ProjectFile GetProjectFileFromOnlineArchive(Uri uri, out Version assemblyVersion, out long fileSize)
        {
            // The image out value is discarded; passing false means no preview entry is decoded at
            // all.
            Image img;
            return GetProjectFileFromOnlineArchive(uri, out assemblyVersion, out fileSize, out img, false);
        }

        /// <summary>
        /// Gets the Zalrafen Project File Belonging to Archive by Uri (HTTP Only)
        /// </summary>
        public static Sys.ProjectFile GetProjectFileFromOnlineArchive(Uri uri, out Version assemblyVersion, out long fileSize, out Image image)
        {
            // Same lookup as the private overload, but image entries are decoded too.
            return GetProjectFileFromOnlineArchive(uri, out assemblyVersion, out fileSize, out image, true);
        }

        /// <summary>
        /// Gets the Zalrafen Project File Belonging to Archive by Uri (HTTP Only)
        /// </summary>
        private static Sys.ProjectFile GetProjectFileFromOnlineArchive(Uri uri, out Version assemblyVersion, out long fileSize, out Image image, bool withPreview)
        {
            // The out values are set before the try so they are defined even when an exception is
            // swallowed below; fileSize can still hold the HEAD result after a later failure.
            image = null;
            Sys.ProjectFile file = null;

            assemblyVersion = null;
            fileSize = 0;

            try
            {
                // Set Buffer Size
                var bufferSize = 10 * 1024; // 10KB
                // Limits the buffer enlargement to a single retry, so the loop below runs at most
                // twice.
                bool retried = false;

                HttpWebRequest webRq;
                WebResponse response;
                int offset;
                ICSharpCode.SharpZipLib.Zip.ZipFile zip;

                // Each pass repeats the HEAD and ranged requests, using the bufferSize left by the
                // previous pass.
                while (true)
                {
                    // Get Size of remote File
                    webRq = (HttpWebRequest)HttpWebRequest.Create(uri);
                    webRq.Method = "HEAD";
                    response = webRq.GetResponse();
                    // Example: a 50,000-byte archive with the 10,240-byte buffer gives an offset
                    // of 39,760, so only the last 10,240 bytes are requested; a smaller file, or a
                    // ContentLength of -1 when the size is unknown, clamps the offset to 0 and
                    // fetches everything.
                    fileSize = response.ContentLength;

                    // Calculate Offsets
                    offset = Math.Max(0, (int)(fileSize - bufferSize));
                    response.Close();

                    // Create Ranged Request
                    webRq = (HttpWebRequest)HttpWebRequest.Create(uri);
                    // A range with only a start requests everything from the offset to the end of
                    // the resource.
                    webRq.AddRange(offset);
                    response = webRq.GetResponse();

                    // The tail is held in memory so the ZIP reader can seek within it; it is
                    // rewound before opening.
                    var MemoryStream = new System.IO.MemoryStream();
                    using (System.IO.Stream Stream = response.GetResponseStream())
                        IOUtils.CopyStream(Stream, MemoryStream, response.ContentLength);
                    MemoryStream.Position = 0;
                    response.Close();

                    try
                    {
                        // The offset lets positions in the remote archive be related to positions
                        // in this buffered tail.
                        zip = ZipWindowStream.OpenZip(MemoryStream, offset);
                        break;
                    }
                    catch (System.IO.IOException ex)
                    {
                        // The error message carries a negative number after this prefix when the
                        // reader needed data before the buffered window.
                        var m = "NEGSEEK:";

                        if (!retried && ex.Message.StartsWith(m))
                        {
                            // The magnitude of this value is added to the buffer (rounded up), so
                            // the next pass starts at least that many bytes earlier; a second
                            // failure, or any other IOException, is rethrown and ends in the outer
                            // catch, which returns null.
                            var indexDiff = long.Parse(ex.Message.Substring(m.Length)); // negativ

                            // Enlarge the buffer by the missing range and try once more
                            bufferSize += (int)((-indexDiff + 1023L) & 0xFFFFFFFFFFCL);
                            retried = true;
                            continue;
                        }
                        throw ex;
                    }
                }

                // Entries are examined in archive order; only names without a '/' (root entries)
                // are considered.
                foreach (ICSharpCode.SharpZipLib.Zip.ZipEntry ze in zip)
                {
                    // We are only interested in the Root
                    if (ze.Name.IndexOf("/") >= 0)
                        continue;

                    // A name without an extension maps to "" and so matches no case.
                    switch (System.IO.Path.GetExtension(ze.Name)?.ToLowerInvariant() ?? "")
                    {
                        case ".vzp":
                            // The first project file that was read successfully wins; if reading
                            // fails, file stays null and a later .vzp entry is tried.
                            if (file != null)
                                break;

                            try
                            {
                                System.IO.Stream s = null;
                                try
                                {
                                    // GetZipRange rebinds the shared zip object, so each entry
                                    // stream has to be fully consumed here before the next entry
                                    // is fetched; the raw web stream comes back through s and is
                                    // disposed after the entry stream.
                                    using (var ns = GetZipRange(uri, zip, ze, out s))
                                    {
                                        file = Sys.ProjectFile.FromStream(ns, out Version assVer);
                                        assemblyVersion = assVer;
                                    }
                                }
                                finally
                                {
                                    if (s != null) s.Dispose();
                                }
                            }
                            catch { }
                            break;

                        case ".jpg":
                        case ".png":
                            // Unlike GetPreviewFromArchive, any root .jpg or .png is taken, not
                            // only one named preview, and only the first that decodes is kept.
                            if (withPreview && (image == null))
                            {
                                try
                                {
                                    System.IO.Stream s = null;
                                    try
                                    {
                                        using (var ns = GetZipRange(uri, zip, ze, out s))
                                        {
                                            // The image keeps reading its source stream, so it gets its own in-memory copy.
                                            var ms = new System.IO.MemoryStream();
                                            ns.CopyTo(ms);
                                            ms.Position = 0;
                                            image = Image.FromStream(ms);
                                        }                                        
                                    }
                                    finally
                                    {
                                        // Closing the web stream is safe here because the image
                                        // reads from its own memory copy.
                                        if (s != null) s.Dispose();
                                    }  
                                }
                                catch { }
                            }                            
                            break;
                    }
                }

                // Null when no root .vzp entry could be read, even though the archive itself
                // opened.
                return file;

            }
            catch
            {
            }

            // Reached only when an exception escaped the steps above; every failure is reported as
            // null.
            return null;

        }


        /// <summary>
        /// Opens a single archive entry by a ranged request (HTTP Only)
        /// </summary>
        private static Stream GetZipRange(Uri uri, ICSharpCode.SharpZipLib.Zip.ZipFile zip, ICSharpCode.SharpZipLib.Zip.ZipEntry entry, out Stream webStream)
        {
            // entry.Offset is where the entry starts in the remote file; the extra 1024 bytes
            // leave room for the entry header in front of the compressed data. Example: offset
            // 5,000 and 20,000 compressed bytes request bytes 5,000 to 26,024.
            var chunkStart = entry.Offset;
            var chunkLength = (entry.CompressedSize + 1024);

            HttpWebRequest webRq = (HttpWebRequest)HttpWebRequest.Create(uri);
            // AddRange takes int positions here, so ranges ending at or beyond int.MaxValue are
            // refused.
            if ((chunkStart + chunkLength) >= int.MaxValue)
                throw new Exception("Error reading ZIP ranger >2GB");

            webRq.AddRange((int)chunkStart, (int)(chunkStart + chunkLength));
            var rs = webRq.GetResponse();
            webStream = rs.GetResponseStream();
            // The zip object is pointed at this response stream and told that it begins at
            // chunkStart, so the entry stream opened next reads from this range.
            zip.ChangeStream(webStream, chunkStart);
            // The caller owns both the returned entry stream and webStream and must dispose both.
            return zip.GetInputStream(entry);
        }

        /// <summary>
        /// Downloads a file to the local File System
        /// </summary>
        public static void Download(Uri uri, string targetPath, ProgressChangedEventHandler progressChanged)
        {
            if (uri == null)
            {
                throw new ArgumentNullException("uri");
            }
            if (targetPath == null)
            {
                throw new ArgumentNullException("targetPath");
            }


            try
            {
                // Try to Access Target Folder and create if missing
                string dir = Path.GetDirectoryName(targetPath);
                // An empty directory part means a bare file name, which is created relative to the
                // current directory.
                if (!string.IsNullOrEmpty(dir) && Directory.Exists(dir) == false)
                    Directory.CreateDirectory(dir);

                // Open Local File and Request on the Web, then copy the given Stream
                using (Stream fs = File.Create(targetPath))
                {
                    System.Net.WebRequest webRq = WebRequest.Create(uri);
                    System.Net.WebResponse response = webRq.GetResponse();

                    using (Stream read = response.GetResponseStream())
                        IOUtils.CopyStreamPCEH(read, fs, response.ContentLength, progressChanged);
                }
            }
            catch (Exception)
            {
                // Try to Delete the Corrupted file on Any FileSystem Error
                try { File.Delete(targetPath); }
                catch { }
                // The original exception is rethrown after the cleanup attempt; a failing delete
                // is ignored so that it cannot hide it.
                throw;
            }
        }


    }
}
