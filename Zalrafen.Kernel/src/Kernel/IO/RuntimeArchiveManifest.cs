/*
 * Packs one scene and the files it uses into a zip archive for runtime use, and unpacks such an
 * archive through a UriManager. Write gathers the scene's UriCollection and adds the collections
 * of referenced scenes that are not yet in runtime format. It then selects items and lets a
 * handler adjust or cancel the choice, converts the scenes to runtime form, and writes the
 * Manifest, UriList and RuntimeScene entries followed by the resources. Read, called on a
 * deserialized manifest, copies RuntimeScene to the manifest's uri with a vrs extension. It also
 * copies each selected, available resource from the entry named by that resource's position in
 * UriList.
 */
using System;
using System.IO;
using Atalasoft.Imaging;
using Zalrafen.Kernel;
using Zalrafen.Kernel.Sys;
using Zalrafen.Kernel.IO.ZipCompression;
using Zalrafen.Kernel.IO.ZipCompression.Compression.DataStream;
using ICSharpCode.SharpZipLib.Zip;
using Zalrafen.License;

namespace Zalrafen.Kernel.IO
{
    public sealed class RuntimeArchiveManifest : BaseManifest
    {
        private Uri uri;
        private string identity;

        /// <summary>
        /// A null scene yields a manifest with a null uri and identity.
        /// </summary>
        private RuntimeArchiveManifest(ISceneHandle scene)
        {
            uri = scene == null ? null : scene.Uri;
            identity = scene == null ? null : scene.Identity;
        }

        protected override void Serialize(ISerializer serializer, System.Runtime.Serialization.StreamingContext context)
        {
            base.Serialize(serializer, context);
            serializer.WriteVersion(2, Zalrafen2008.R5_20, "Runtime Archive");
            serializer.Write(uri);
            serializer.Write(identity);
        }

        protected override void Deserialize(IDeserializer deserializer, System.Runtime.Serialization.StreamingContext context)
        {
            base.Deserialize(deserializer, context);
            short xver = deserializer.ReadVersion(2);
            uri = (Uri)deserializer.ReadObject();
            // Version 1 archives carry no identity, so it is left null.
            if (xver >= 2)
            {
                identity = deserializer.ReadString();
            }
        }

        protected override void OnDeserialization(object sender)
        {
            if (identity == null && uri != null)
            {
                SceneTools.GetIdentity(uri);
            }
            base.OnDeserialization(sender);
        }

        /// <summary>
        /// Uses the uri field filled by deserialization and replaces it with the vrs location it
        /// writes, which is also the return value. For example, a manifest uri ending in intro.abc
        /// writes and returns intro.vrs in the same folder.
        /// </summary>
        public override object Read(UriManager uriManager, ZipFile zip, bool importResources, UriCollectionEventHandler handler, ProgressItem progress, EventHandler overwriteUserQuery)
        {
            VBinaryFormatter formatter = new VBinaryFormatter();

            // The resource table is read first because each resource's index in it names its zip
            // entry.
            Stream s = zip.GetInputStream(zip.GetEntry("UriList"));
            UriCollection uriCollection = formatter.Deserialize(s) as UriCollection;
            UriCollectionEventArgs ea = new UriCollectionEventArgs(uriCollection);

            // Retrieve scene
            ZEntry se = zip.GetEntry("RuntimeScene");
            s = zip.GetInputStream(se);

            // --- Write runtime scene
            string runtimeUri = uri.AbsoluteUri;
            runtimeUri = Path.ChangeExtension(runtimeUri, "vrs");
            uri = ZalrafenUri.FromString(runtimeUri);
            Stream outStrm = uriManager.GetWriteStream(uri);
            try
            {
                // Copies the entry's recorded size from the archive stream to the target.
                IOUtils.CopyStream(s, outStrm, se.Size);
            }
            finally
            {
                if (outStrm != null) outStrm.Dispose();
            }

            // Copy Resources
            int resCount = uriCollection.Count;

            for (int i = 0; i < resCount; i++)
            {
                // Only items both selected and available are copied; each entry's name is the
                // item's index as text, so the fourth item is read from entry "3".
                if (uriCollection[i].Selected && uriCollection[i].Available)
                {
                    // Copy Files
                    se = zip.GetEntry(i.ToString());
                    // A missing entry is logged as a warning and skipped, and a failure while
                    // writing one resource is logged as an error; in both cases the loop
                    // continues, so Read still returns the scene uri.
                    if (se == null)
                    {
                        VLog.Warning("Import", "Missing archive entry: " + uriCollection[i].ZalrafenUri.DisplayPathLocal);
                        continue;
                    }
                    s = zip.GetInputStream(se);
                    try
                    {
                        outStrm = uriManager.GetWriteStream(uriCollection[i].ZalrafenUri);
                        try
                        {
                            IOUtils.CopyStream(s, outStrm, se.Size);
                        }
                        finally
                        {
                            if (outStrm != null) outStrm.Dispose();
                        }
                    }
                    catch (Exception ex)
                    {
                        VLog.Error("IO", "Could not copy resource file " + uriCollection[i].ZalrafenUri, ex);
                    }

                }
            }

            return uri;
        }

        public override UriCollection ReadUriCollection(ZipFile zip)
        {
            return ReadUriCollection(zip, "UriList");
        }

        /// <summary>
        /// Returns false when the handler cancels or WriteResources reports a negative result, and
        /// true once the archive is finished. Any exception, including one thrown by the handler,
        /// is rethrown wrapped.
        /// </summary>
        public static bool Write(Stream strm, UriManager uriManager, ISceneHandle scene, UriCollectionEventHandler handler, AtalaImage snapshot, ProgressItem progress, VProjectLicense lic, PublishOptions publishOptions)
        {
            try
            {

                PublishContext publishContext = new PublishContext(lic, publishOptions);

                UriCollection uriCollection = scene.Scene.GetUriCollection(uriManager, publishContext);
                UriCollection uris = uriCollection.GetSceneUris();

                int cnt = uris.Count;
                for (int i = 0; i < cnt; i++)
                {
                    if (!Persistence.IsZalrafen2008(uriManager, uris[i].ZalrafenUri)) // a designer scene, no 2008 runtime scene
                    {
                        UriCollection prep = Persistence.ReadUriCollection(uris[i].ZalrafenUri, uriManager);
                        uriCollection.Add(prep);
                    }
                }

                // Query all Zalrafen files, make these to required, only the scene itself optional
                uriCollection.SelectZalrafenOnly();
                // Runs before the handler so it sees the chosen items, and again after it, because
                // the handler may change the selection.
                uriCollection.MakeSelectedAvailable();

                // Show Resources/Scans/Preview Picture
                if (handler != null)
                {
                    UriCollectionEventArgs ea = new UriCollectionEventArgs(uriCollection);
                    handler(null, ea);
                    if (ea.Cancel) return false;
                }

                uriCollection.MakeSelectedAvailable();

                // Convert all designer scenes into runtime ones
                uriCollection.MakeRuntimeScenesOnly();

                ZStreamOut zos = new ZStreamOut(strm);
                try
                {
                    // Max allows for the fixed steps plus one per selected item.
                    if (progress != null) progress.Max = 4 + uriCollection.CountSelected();

                    VBinaryFormatter formatter = new VBinaryFormatter();

                    // -------- Write Manifest -------- //
                    if (progress != null) progress.Increase("Writing Manifest");
                    zos.PutNextEntry(new ZEntry(MANIFEST_NAME));
                    formatter.Serialize(zos, new RuntimeArchiveManifest(scene));
                    zos.CloseEntry();

                    // -------- Write Resource Table -------- //
                    if (progress != null) progress.Increase("Writing Resource Table");
                    zos.PutNextEntry(new ZEntry("UriList"));
                    formatter.Serialize(zos, uriCollection);
                    zos.CloseEntry();

                    // -------- Write Scene -------- //
                    if (progress != null) progress.Increase("Writing Scene");
                    zos.PutNextEntry(new ZEntry("RuntimeScene"));
                    // The scene is serialized into memory first, and the publish context is set
                    // only at this point, so the manifest and UriList above were serialized
                    // without it.
                    using (MemoryStream ms = new MemoryStream())
                    {
                        formatter.Context = new System.Runtime.Serialization.StreamingContext(System.Runtime.Serialization.StreamingContextStates.Persistence, publishContext);
                        formatter.Serialize(ms, scene.Scene);

                        ms.Position = 0;
                        IOUtils.CopyStream(ms, zos);
                    }
                    zos.CloseEntry();


                    // Files
                    if (BaseManifest.WriteResources(zos, uriCollection, uriManager, progress, publishContext) < 0) { if (progress != null) progress.Finish(); return false; }


                    // Reached only when WriteResources did not report failure; on that early
                    // return, the finally block still disposes zos.
                    zos.Finish();
                    if (progress != null) progress.Finish();
                    return true;
                }
                finally
                {
                    if (zos != null) zos.Dispose();
                }
            }
            catch (Exception ex)
            {
                throw new Exception("Couldn't write Runtime Archive", ex);
            }
        }

        public override AtalaImage ReadImage(ZipFile zip)
        {
            ZEntry entry = zip.GetEntry("Scene");
            Stream s = zip.GetInputStream(entry);
            return Persistence.ReadImage(s);
        }
    }
}
