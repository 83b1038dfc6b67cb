/*
 * Mirrors scene data pushed by a sender into the kernel. A raw module decodes binary packets by a
 * leading int code and hands each payload to the manager, which keeps the latest value per sender
 * guid and pushes it into the kernel objects registered under that guid. Objects join through the
 * static RegisterObject, which writes the guid into custom tag slot 1 and files the object by
 * runtime type and guid; PostRegister then replays stored transformations, materials, cameras or
 * splines into it. Transformations, cameras and splines are applied through the bridge's sync
 * object when one exists and materials at once, while texture packets and EndAnimation only set
 * flags that PerformScheduledUpdates later turns into resource updates. Dirty flags let the
 * Get...File methods write files on request, and CleanupRegistry writes a persistent copy for
 * creators that lost their link before dropping unused entries.
 */
using Zalrafen.Basics;
using Zalrafen.Kernel.Animation;
using Zalrafen.Kernel.CModel;
using Zalrafen.Kernel.Engine;
using static Zalrafen.Kernel.Global;
using Zalrafen.Kernel.Gfx;
using Zalrafen.Kernel.IO;
using Zalrafen.Kernel.Nodes.Material;
using System;
using System.Collections.Generic;
using System.Collections.Concurrent;
using System.Drawing;
using System.Linq;
using System.Text;
using ColorType = Zalrafen.Kernel.Engine.ColorType;

namespace Zalrafen.Kernel.Sys
{
    public partial class Cinema4dManager
    {
        /// <summary>
        /// One-pixel white bitmap made in the constructor; UpdateTextureResource hands it to
        /// registered textures whose usage has no received bitmap, so a registered texture always
        /// receives some bitmap.
        /// </summary>
        private SourceBitmap WhiteBitmap;

        /// <summary>
        /// Returns the live dictionary, not a copy: setupTag selects the store filled by setup-tag
        /// name packets, otherwise the store filled by plain name packets and by
        /// ProcessTextureReceived. Callers see later changes, including removals by
        /// ProcessActiveGuids, and any writes they make change the manager's state.
        /// </summary>
        public ConcurrentDictionary<Guid, string> GetTagDictionary(bool setupTag = false)
        {
            if (!setupTag)
                return zalrafenTagDictionary;

            return setupTagDictionary;
        }

        /// <summary>
        /// Received stores hold only the most recent value per guid. ProcessActiveGuids prunes the
        /// geometry, texture and spline stores; transformations, materials, hierarchies and cameras
        /// stay until overwritten.
        /// </summary>
        ConcurrentDictionary<Guid, SourceGeometry> geometriesReceived = new ConcurrentDictionary<Guid, SourceGeometry>();
        /// <summary>
        /// Two levels: guid, then texture usage, to the bitmap last received for that pair, so one
        /// guid can carry several maps side by side.
        /// </summary>
        ConcurrentDictionary<Guid, ConcurrentDictionary<TextureUsage, SourceBitmap>> texturesReceived = new ConcurrentDictionary<Guid, ConcurrentDictionary<TextureUsage, SourceBitmap>>();
        ConcurrentDictionary<Guid, SourceTransformation> transformationsReceived = new ConcurrentDictionary<Guid, SourceTransformation>();
        ConcurrentDictionary<Guid, SourceMaterial> materialsReceived = new ConcurrentDictionary<Guid, SourceMaterial>();
        ConcurrentDictionary<Guid, SourceNode> hierarchiesReceived = new ConcurrentDictionary<Guid, SourceNode>();
        ConcurrentDictionary<Guid, SourceCamera> camerasReceived = new ConcurrentDictionary<Guid, SourceCamera>();
        /// <summary>
        /// Flag r is true while the path has been received but not yet written by
        /// GetSplinePathFile; ProcessSplineReceived sets it and a save request clears it through
        /// TryUpdate.
        /// </summary>
        ConcurrentDictionary<Guid, (SplinePath path,bool r)> splinesReceived= new ConcurrentDictionary<Guid, (SplinePath path,bool r)>();

        /// <summary>
        /// Meshes registered per guid, the inner dictionary used as a set keyed by mesh instance;
        /// the bool value is the cpuanim flag given at registration and passed on to
        /// UpdateGeometry.
        /// </summary>
        ConcurrentDictionary<Guid, ConcurrentDictionary<VResMesh, bool>> geometryResources = new ConcurrentDictionary<Guid, ConcurrentDictionary<VResMesh, bool>>();

        /// <summary>
        /// Spline-path resources per guid with their cpuanim flag; RegisterPathResource fills it
        /// and CleanupRegistry prunes it.
        /// </summary>
        ConcurrentDictionary<Guid, ConcurrentDictionary<VResSplinePath, bool>> pathResources = new ConcurrentDictionary<Guid, ConcurrentDictionary<VResSplinePath, bool>>();

        /// <summary>
        /// Textures registered per guid, the value being the usage each was registered for;
        /// UpdateTextureResource only touches entries whose value matches the usage being
        /// refreshed.
        /// </summary>
        ConcurrentDictionary<Guid, ConcurrentDictionary<VResTexture, TextureUsage>> textureResources = new ConcurrentDictionary<Guid, ConcurrentDictionary<VResTexture, TextureUsage>>();

        /// <summary>
        /// Registry of tagged kernel objects: exact runtime type, then guid, then the objects with
        /// a placeholder int value. Lookups go through typeof(T), so an object filed under a
        /// derived type is not returned by GetFromRegistry for its base type.
        /// </summary>
        ConcurrentDictionary<Type, ConcurrentDictionary<Guid, ConcurrentDictionary<ICustomTags, int>>> nodeRegistry = new ConcurrentDictionary<Type, ConcurrentDictionary<Guid, ConcurrentDictionary<ICustomTags, int>>>();

        /// <summary>
        /// Set to true by UpdateGeometryResource and cleared by GetGeometryFile on a save request,
        /// so repeated save requests with no change in between write the file once.
        /// </summary>
        ConcurrentDictionary<Guid, bool> dirtyGeometryDictionary = new ConcurrentDictionary<Guid, bool>();

        /// <summary>
        /// Scheduling flags: EndAnimation sets a guid to true, and PerformScheduledUpdates flips it
        /// back to false before running UpdateGeometryResource.
        /// </summary>
        ConcurrentDictionary<Guid, bool> updateGeometryDictionary = new ConcurrentDictionary<Guid, bool>();

        /// <summary>
        /// Dirty flags per guid and usage; UpdateTextureResource sets them, GetTextureFile clears
        /// them after a save attempt.
        /// </summary>
        ConcurrentDictionary<Guid, ConcurrentDictionary<TextureUsage, bool>> dirtyTextureDictionary = new ConcurrentDictionary<Guid, ConcurrentDictionary<TextureUsage, bool>>();

        /// <summary>
        /// Set by ProcessTextureReceived; PerformScheduledUpdates consumes it and refreshes all
        /// nine usage values of that guid.
        /// </summary>
        ConcurrentDictionary<Guid, bool> updateTextureDictionary = new ConcurrentDictionary<Guid, bool>();

        /// <summary>
        /// Names per guid from plain name packets; ProcessTextureReceived adds the guid's own
        /// string as name when none exists.
        /// </summary>
        ConcurrentDictionary<Guid, string> zalrafenTagDictionary = new ConcurrentDictionary<Guid, string>();

        /// <summary>
        /// Names per guid from name packets whose tag byte is non-zero.
        /// </summary>
        ConcurrentDictionary<Guid, string> setupTagDictionary = new ConcurrentDictionary<Guid, string>();

        /// <summary>
        /// Document names per guid from hierarchy-name packets, read back through GetDocumentName.
        /// </summary>
        ConcurrentDictionary<Guid, string> documentDictionary = new ConcurrentDictionary<Guid, string>();
        #region dictionary management
        /// <summary>
        /// The white fallback bitmap is created once per manager here.
        /// </summary>
        public Cinema4dManager()
        {
            WhiteBitmap = SourceBitmap.CreateOnePixel(Color.White);
        }
        /// <summary>
        /// Overwrites any earlier name for the guid; setupTag chooses which of the two name stores
        /// receives it.
        /// </summary>
        private void SetGuidName(Guid guid, string name, bool setupTag)
        {
            var dic = setupTag ? setupTagDictionary : zalrafenTagDictionary;
            dic[guid] = name;
        }
        private void SetDocumentName(Guid guid, string name)
        {
            documentDictionary[guid] = name;
        }

        /// <summary>
        /// Returns null for a guid with no stored name, the default that TryGetValue leaves in the
        /// out value.
        /// </summary>
        public string GetDocumentName(Guid guid)
        {
            string result;
            documentDictionary.TryGetValue(guid, out result);
            return result;
        }

        /// <summary>
        /// Unknown guids report false, the default bool left by TryGetValue.
        /// </summary>
        public bool IsGeometryDirty(Guid guid)
        {
            bool result;
            dirtyGeometryDictionary.TryGetValue(guid, out result);
            return result;
        }
        /// <summary>
        /// Both levels default to false: an unknown guid, or an unknown usage under a known guid,
        /// returns false.
        /// </summary>
        public bool IsTextureDirty(Guid guid, TextureUsage textureUsage)
        {
            var result = false;
            ConcurrentDictionary<TextureUsage, bool> textures;
            if (dirtyTextureDictionary.TryGetValue(guid, out textures))
            {
                textures.TryGetValue(textureUsage, out result);
            }
            return result;

        }

        /// <summary>
        /// Creates the per-guid usage map on first use, so even marking a never-seen guid clean
        /// leaves an entry behind.
        /// </summary>
        private void SetTextureDirty(Guid guid, TextureUsage textureUsage, bool setDirty)
        {
            var textures = dirtyTextureDictionary.GetOrAdd(guid, (g) => { return new ConcurrentDictionary<TextureUsage, bool>(); });
            textures[textureUsage] = setDirty;
        }

        /// <summary>
        /// Turns scheduled flags into resource updates. TryUpdate(key, false, true) flips a flag
        /// from true to false atomically, so a flag consumed by one caller is skipped by a
        /// concurrent one, and a flag set again during the update waits for the next call. Entries
        /// are reset to false, never removed.
        /// </summary>
        public void PerformScheduledUpdates()
        {
            // Enumerating a ConcurrentDictionary while other threads change it is allowed; keys
            // added during the loop may or may not be visited in this pass.
            foreach (var key in from item in updateGeometryDictionary select item.Key)
            {
                if (updateGeometryDictionary.TryUpdate(key, false, true))
                {
                    UpdateGeometryResource(key);
                }
            }

            foreach (var key in from item in updateTextureDictionary select item.Key)
            {
                if (updateTextureDictionary.TryUpdate(key, false, true))
                {
                    // textureUsage starts at 9 and the post-decrement test runs the body with 8,
                    // 7, down to 0, so the nine usage values 0 to 8 are refreshed, each falling
                    // back to the white bitmap when nothing was received for it.
                    var textureUsage = 9;
                    while (textureUsage-- > 0)
                    {
                        UpdateTextureResource(key, (TextureUsage)textureUsage);
                    }
                }
            }
        }
        /// <summary>
        /// Each resource pass checks every resource's creators against their current tags and
        /// unlinks those no longer tagged with the resource's guid; the final pass drops registered
        /// objects whose tag slot no longer holds a guid.
        /// </summary>
        public void CleanupRegistry()
        {
            CleanupRegistryResources(geometryResources);
            CleanupRegistryResources(textureResources);
            CleanupRegistryResources(pathResources);
            CleanupRegistryNodes();
        }

        /// <summary>
        /// Registering the same mesh again only overwrites its cpuanim flag. If geometry for the
        /// guid already arrived, the mesh is filled at once, so a mesh registered after the packet
        /// still gets its data; this also refreshes every other mesh under the guid and marks it
        /// dirty.
        /// </summary>
        public void RegisterGeometryResource(Guid id, VResMesh registeredGeometry, bool cpuanim)
        {
            var reg = geometryResources.GetOrAdd(id, g => { return new ConcurrentDictionary<VResMesh, bool>(); });
            reg[registeredGeometry] = cpuanim;

            if (WasGeometryReceived(id))
            {
                UpdateGeometryResource(id);
            }
        }
        /// <summary>
        /// Removes only the mesh entry; an emptied per-guid map stays until
        /// CleanupRegistryResources removes it. Unknown guids or meshes are ignored.
        /// </summary>
        public void UnRegisterGeometryResource(Guid id, VResMesh mesh)
        {
            ConcurrentDictionary<VResMesh, bool> reg;
            if (geometryResources.TryGetValue(id, out reg))
            {
                bool b;
                reg.TryRemove(mesh, out b);
            }
        }

        /// <summary>
        /// Unlike geometry and textures, registration triggers no update here; spline changes reach
        /// loaders through UpdateSpline.
        /// </summary>
        public void RegisterPathResource(Guid id, VResSplinePath registeredPath, bool cpuanim)
        {
            var reg = pathResources.GetOrAdd(id, g => { return new ConcurrentDictionary<VResSplinePath, bool>(); });
            reg[registeredPath] = cpuanim;
        }
        public void UnRegisterPathResource(Guid id, VResSplinePath path)
        {
            ConcurrentDictionary<VResSplinePath, bool> reg;
            if (pathResources.TryGetValue(id, out reg))
            {
                bool b;
                reg.TryRemove(path, out b);
            }
        }
        /// <summary>
        /// Marks the guid dirty even when no geometry or no mesh is present, then passes the
        /// received geometry and each mesh's cpuanim flag to UpdateGeometry. Creators that are
        /// VComponents are invalidated in group A afterwards, one call per creator per mesh.
        /// </summary>
        private void UpdateGeometryResource(Guid id)
        {
            dirtyGeometryDictionary[id] = true;

            SourceGeometry receivedGeometry;
            ConcurrentDictionary<VResMesh, bool> registeredGeometry;
            if (geometriesReceived.TryGetValue(id, out receivedGeometry) && geometryResources.TryGetValue(id, out registeredGeometry))
            {
                foreach (var res in registeredGeometry)
                {
                    res.Key.UpdateGeometry(receivedGeometry, res.Value);
                    foreach (var creator in res.Key.Creators)
                    {
                        if(creator is VComponent comp)
                        {
                            comp.Invalidate(BGroup.A);
                        }
                    }
                }
            }
        }

        /// <summary>
        /// Drops registered objects whose custom tag slot 1 no longer holds a guid, as happens
        /// after Unregister sets it to null. ToArray snapshots let entries be removed while
        /// iterating; a guid bucket is removed once emptied, type buckets are kept.
        /// </summary>
        private void CleanupRegistryNodes()
        {
            foreach (var types in nodeRegistry.ToArray())
            {
                foreach (var guids in types.Value.ToArray())
                {
                    var d = guids.Value;
                    foreach (var obj in d.Keys.ToArray())
                    {
                        if (GetCinema4dTag(obj) == Guid.Empty)
                        {
                            int i;
                            d.TryRemove(obj, out i);
                            if (d.Count == 0)
                            {
                                types.Value.TryRemove(guids.Key, out d);
                            }
                        }
                    }
                }
            }
        }
        /// <summary>
        /// For every resource entry, sorts its creators that implement ICustomTags into linked
        /// ones, whose own tag or some property value's tag equals the entry's guid, and unlinked
        /// ones. Unlinked creators are switched to a persistent copy through UnlinkResource; an
        /// entry with no linked creator is removed, and its guid bucket too once empty. Creators
        /// without ICustomTags count neither way, so a resource held only by them is removed.
        /// </summary>
        private void CleanupRegistryResources<T, TT>(ConcurrentDictionary<Guid, ConcurrentDictionary<T, TT>> registry)
        where T : VResource
        where TT : struct
        {
            // ToArray takes snapshots of both levels, so the TryRemove calls inside the loops do
            // not disturb enumeration.
            foreach (var rc in registry.ToArray())
            {
                var guid = rc.Key;
                var d = rc.Value;

                foreach (var r in d.ToArray())
                {
                    var key = r.Key;
                    var isUsed = false;

                    List<ICustomTags> unlink = null;

                    foreach (var c in key.Creators)
                    {
                        var comp = c as ICustomTags;
                        if (comp != null)
                        {
                            var compOk = GetCinema4dTag(comp) == guid;

                            // A creator not tagged with this guid may still hold a tagged object
                            // in one of its properties; the first matching property value then
                            // counts as the linked object.
                            if (!compOk && (c is VComponent))
                            {
                                var vcomp = c as VComponent;
                                foreach (VPropertyDescriptor p in vcomp.Properties)
                                {
                                    var val = p.GetValue(vcomp);
                                    var cval = val as ICustomTags;

                                    if (cval != null && GetCinema4dTag(cval) == guid)
                                    {
                                        comp = cval;
                                        compOk = true;
                                        break;
                                    }
                                }
                            }

                            // comp is still the creator itself here, because it is replaced only
                            // when a matching property value was found.
                            if (!compOk)
                            {
                                if (unlink == null)
                                {
                                    unlink = new List<ICustomTags>();
                                }
                                unlink.Add(comp);
                            }


                            isUsed = isUsed || compOk;
                        }
                    }

                    // One persistent copy is written per resource and shared by all unlinked
                    // creators; when writing fails, ruri is null and nothing is unlinked, though
                    // the entry may still be removed below.
                    if (unlink != null)
                    {
                        var ruri = CreatePersistentResource(key, guid, r.Value);
                        if (ruri != null)
                        {
                            foreach (var comp in unlink)
                            {
                                // Creators that are not live-linkable themselves pass the new URI
                                // to every live-linkable property value instead, whatever guid
                                // that value carries.
                                var ill = comp as ILiveLinkable;
                                if (ill != null)
                                {
                                    ill.UnlinkResource(key, ruri);
                                }
                                else if (comp is VComponent vcomp)
                                {
                                    foreach (VPropertyDescriptor p in vcomp.Properties)
                                    {
                                        var val = p.GetValue(vcomp);
                                        var cval = val as ILiveLinkable;

                                        if (cval != null)
                                        {
                                            cval.UnlinkResource(key, ruri);
                                        }
                                    }
                                }
                            }

                        }
                    }

                    // Removal depends only on whether some creator is still linked, not on whether
                    // the persistent copy was written.
                    if (!isUsed)
                    {
                        TT i;
                        d.TryRemove(key, out i);
                        if (d.Count == 0)
                        {
                            registry.TryRemove(guid, out d);
                        }
                    }
                }

            }
        }

        /// <summary>
        /// Picks a writer by resource type and a fresh random guid for the file name, so every call
        /// produces a new file. usageType is the registry's value type: for mesh and path
        /// registries it is the cpuanim bool and goes unused; for textures it holds the
        /// TextureUsage, converted through Convert.ToInt32 because the method is generic over
        /// structs. Other resource types give null.
        /// </summary>
        private Uri CreatePersistentResource<T>(VResource res, Guid tagGuid, T usageType)
        where T : struct
        {
            if (res is VResMesh geo)
            {
                return CreatePersistentResourceVResMesh(geo, CreateUriVResMesh(Guid.NewGuid(), "geo"));
            }
            if (res is VResSplinePath path)
            {
                return CreatePersistentResourceSplinePath(path.Path, CreateUriVResSplinePath(Guid.NewGuid(), "path"));
            }
            else if (res is VResTexture tex)
            {
                var textureUsage = (TextureUsage)Convert.ToInt32(usageType);
                return CreatePersistentResourceVResTexture(tex, tagGuid, textureUsage, CreateUriVResTexture(Guid.NewGuid(), textureUsage, "tex"));
            }

            return null;
        }

        /// <summary>
        /// Returns newUri only when the geometry handle is valid, a renderer with a URI manager
        /// exists and writing succeeds; any exception is swallowed and yields null.
        /// </summary>
        private Uri CreatePersistentResourceVResMesh(VResMesh geo, Uri newUri)
        {
            Uri result = null;
            var geoHandle = geo.Geometry;
            if (geoHandle.IsValid)
            {
                try
                {
                    var renderer = MachineManager.LocalInternal.Renderer;
                    var uriManager = renderer?.UriManager;

                    if (uriManager != null)
                    {
                        // The write stream is opened and closed with nothing written; the document
                        // is then written to the local file-system path of the same URI.
                        using (var tmp = uriManager.GetWriteStream(newUri))
                        { }

                        using (var fileOut = new FileFormat.Document())
                        {
                            fileOut.AddMesh(geoHandle, true);
                            fileOut.Write(uriManager.GetLocalFSPathUnchecked(newUri));
                        }

                        result = newUri;
                    }

                }
                catch { }
            }

            return result;
        }

        /// <summary>
        /// Serializes the path as JSON straight into the URI manager's write stream; null when no
        /// renderer or URI manager is available or when any step throws.
        /// </summary>
        private Uri CreatePersistentResourceSplinePath(SplinePath path, Uri newUri)
        {
            try
            {
                var renderer = MachineManager.LocalInternal.Renderer;
                var uriManager = renderer?.UriManager;

                if (uriManager != null)
                {
                    using (var stream = uriManager.GetWriteStream(newUri))
                    {
                        path.ToJSON(stream);
                    }

                    return newUri;
                }
            }
            catch { }

            return null;
        }
        /// <summary>
        /// A received bitmap for tagGuid and usage takes precedence and is encoded into a texture
        /// document; only when none was received and a texture resource is given is the file named
        /// by tex.Name copied byte for byte. GetTextureFile passes null for tex, so it can write
        /// only from received bitmaps.
        /// </summary>
        private Uri CreatePersistentResourceVResTexture(VResTexture tex, Guid tagGuid, TextureUsage textureUsage, Uri newUri)
        {
            Uri result = null;

            if (texturesReceived.TryGetValue(tagGuid, out var texs) && texs.TryGetValue(textureUsage, out var bmp))
            {
                try
                {
                    var renderer = MachineManager.LocalInternal.Renderer;
                    var uriManager = renderer?.UriManager;

                    if (uriManager != null)
                    {
                        using (var tmp = uriManager.GetWriteStream(newUri))
                        { }

                        var para = new CreateTextureExPara();

                        // The parameter block is filled by reference from the bitmap before the
                        // pixel data is added.
                        bmp.FillCreateTextureExPara(ref para);

                        unsafe
                        {
                            // fixed pins the pixel array so its address stays valid while
                            // AddTextureEx reads Data.Length bytes from it.
                            fixed (byte* dat = bmp.Data)
                            using (var fileOut = new FileFormat.Document())
                            {
                                fileOut.AddTextureEx(ref para, (IntPtr)dat, bmp.Data.Length);
                                fileOut.Write(uriManager.GetLocalFSPathUnchecked(newUri));
                            }
                        }
                        result = newUri;

                    }
                }
                catch { }
            }
            else if (tex != null)
            {
                try
                {
                    var renderer = MachineManager.LocalInternal.Renderer;
                    var uriManager = renderer?.UriManager;
                    if (uriManager != null)
                    {
                        using (var output = uriManager.GetWriteStream(newUri))
                        using (var input = uriManager.GetReadStream(new Uri(tex.Name)))
                        {
                            IOUtils.CopyStream(input, output);
                        }

                        result = newUri;
                    }
                }
                catch { }
            }
            return result;
        }

        /// <summary>
        /// File name is baseName, an underscore, the guid in its default hyphenated form and .vzm,
        /// in the Misc pool: base geo gives geo_&lt;guid&gt;.vzm, and the livelinked base used by
        /// GetGeometryFile gives one stable name per guid.
        /// </summary>
        private Uri CreateUriVResMesh(Guid guid, string baseName)
        {
            return ZalrafenProjectSchemeManager.GetUri(DataPoolEx.Misc, baseName + "_" + guid.ToString() + ".vzm");
        }

        /// <summary>
        /// The usage enum name follows the guid with no separator, as in
        /// tex_&lt;guid&gt;DIFFUSE.vzt, so each usage of a guid gets its own file in the Textures
        /// pool.
        /// </summary>
        private Uri CreateUriVResTexture(Guid guid, TextureUsage textureUsage, string baseName)
        {
            return ZalrafenProjectSchemeManager.GetUri(DataPoolEx.Textures, baseName + "_" + guid.ToString() + textureUsage.ToString() + ".vzt");
        }

        /// <summary>
        /// Path files carry both the base prefix and a _path suffix, as in
        /// livelinked_&lt;guid&gt;_path.vpath.
        /// </summary>
        private Uri CreateUriVResSplinePath(Guid guid, string baseName)
        {
            return ZalrafenProjectSchemeManager.GetUri(DataPoolEx.Misc, baseName + "_" + guid.ToString() + "_path.vpath");
        }
        #endregion

        /// <summary>
        /// True from the moment a geometry for the guid is stored until ProcessActiveGuids drops
        /// it.
        /// </summary>
        public bool WasGeometryReceived(Guid guid)
        {
            return geometriesReceived.ContainsKey(guid);
        }

        /// <summary>
        /// Requires both the guid's usage map and an entry for that usage.
        /// </summary>
        public bool WasTextureReceived(Guid guid, TextureUsage textureUsage)
        {
            ConcurrentDictionary<TextureUsage, SourceBitmap> textures;
            return texturesReceived.TryGetValue(guid, out textures) && textures.ContainsKey(textureUsage);
        }

        /// <summary>
        /// Returns the stable livelinked URI for the guid, or null when a save was attempted and
        /// the write failed. With save set and the guid dirty, the first registered mesh is written
        /// there; the dirty flag is cleared even when no mesh is registered or writing fails.
        /// </summary>
        public Uri GetGeometryFile(Guid guid, bool save)
        {
            var uri = CreateUriVResMesh(guid, "livelinked");
            bool dirty;
            dirtyGeometryDictionary.TryGetValue(guid, out dirty);
            if (dirty && save)
            {
                if (geometryResources.TryGetValue(guid, out var res))
                {
                    // Which mesh comes first follows the dictionary's enumeration order; every
                    // mesh under a guid receives the same geometry in UpdateGeometryResource.
                    var geo = res.Select(item => item.Key).FirstOrDefault();
                    if (geo != null)
                        uri = CreatePersistentResourceVResMesh(geo, uri);
                }

                dirtyGeometryDictionary[guid] = false;
            }

            return uri;
        }
        /// <summary>
        /// Writes only when save is set and the path is flagged as received but unsaved. A failed
        /// write turns the returned URI into null.
        /// </summary>
        public Uri GetSplinePathFile(Guid guid, bool save)
        {
            var uri = CreateUriVResSplinePath(guid, "livelinked");

            if (save && splinesReceived.TryGetValue(guid, out var data) && data.r)
            {
                uri = CreatePersistentResourceSplinePath(data.path, uri);
                // The flag is cleared only if the stored entry still equals data, so a spline that
                // replaced it during the write keeps its flag and is saved on the next request.
                splinesReceived.TryUpdate(guid, (data.path, false), data);
            }

            return uri;
        }
        #region process animations
        /// <summary>
        /// Clears the animation of the stored geometry for the guid; unknown guids or geometry
        /// without animation are ignored. Nothing reaches meshes until EndAnimation schedules an
        /// update.
        /// </summary>
        public void BeginAnimation(Guid guid)
        {
            SourceGeometry receivedGeometry;
            if (geometriesReceived.TryGetValue(guid, out receivedGeometry))
            {
                if (receivedGeometry.Animation != null)
                {
                    receivedGeometry.Animation.Clear();
                }
            }
        }

        /// <summary>
        /// Only sets the scheduling flag; meshes are updated at the next PerformScheduledUpdates,
        /// on whatever thread calls it.
        /// </summary>
        public void EndAnimation(Guid guid)
        {
            updateGeometryDictionary[guid] = true;
        }

        /// <summary>
        /// Fixed wire record of a hierarchy packet: parent guid, child guid and an int of child
        /// flags, read field by field in Execute.
        /// </summary>
        public struct HierarchyLink
        {
            public Guid parentGuid;
            public Guid childGuid;
            public int childFlags;

            /// <summary>
            /// 2 * 16 + 4 = 36 bytes, the stride Execute uses to split the link list; sizeof(Guid)
            /// needs the unsafe context.
            /// </summary>
            public static unsafe int GetSize()
            {
                return 2 * sizeof(Guid) + 4;
            }
        }

        /// <summary>
        /// Builds a fresh tree from an empty root and replaces any earlier tree for the guid. A
        /// link is added only when GetNode finds its parent among the nodes added so far, so links
        /// must come parent before child; a link whose parent is not found is dropped. Registered
        /// GeometryImportLive objects are then flashed through the global bridge.
        /// </summary>
        public void SetHierarchy(Guid guid, HierarchyLink[] hierarchyLinks)
        {
            var node = new SourceNode();
            foreach (var link in hierarchyLinks)
            {
                var parentNode = node.GetNode(link.parentGuid);
                if (parentNode != null)
                {
                    parentNode.AddChild(new SourceNode { Guid = link.childGuid, Flags = (NodeFlags)link.childFlags });
                }
            }

            hierarchiesReceived[guid] = node;

            var imports = GetFromRegistry<GeometryImportLive>(guid);
            if (imports != null)
            {
                foreach (var item in imports)
                {
                    GLOBALBRIDGE.Flash(item);
                }
            }

        }

        /// <summary>
        /// Null when no hierarchy was received for the guid.
        /// </summary>
        public SourceNode GetHierarchy(Guid guid)
        {
            SourceNode result;
            hierarchiesReceived.TryGetValue(guid, out result);
            return result;
        }
        #endregion process animations
        #region process transformations / camera
        /// <summary>
        /// The transformation is stored first so the possibly deferred update reads it; a newer
        /// packet arriving before the update runs overwrites it, and the update then applies the
        /// newer one.
        /// </summary>
        public void ProcessTransformationReceived(Guid guid, SourceTransformation transformation)
        {
            transformationsReceived[guid] = transformation;
            UpdateTransformation(guid);
        }
        /// <summary>
        /// With a global bridge the work is posted asynchronously through SyncObject.BeginInvoke,
        /// so the caller returns before the axes change; without one it runs on the calling thread.
        /// </summary>
        public void UpdateTransformation(Guid guid)
        {
            if (GLOBALBRIDGE != null)
            {
                GLOBALBRIDGE.SyncObject.BeginInvoke(new Action(()=> {
                    UpdateTransformationImpl(guid);
                }), null);
            }
            else
            {
                UpdateTransformationImpl(guid);
            }
        }
        /// <summary>
        /// Applies the stored transformation to every Axis registered under the guid. The first
        /// axis is the reference: its tag slot 6, when it holds a guid, names the Animation whose
        /// keyframe channels are rewritten from the packet. Each axis then gets scale, rotation
        /// order, rotation and position, and its properties for channels 0 to 8 are bound to or
        /// unbound from that animation.
        /// </summary>
        private void UpdateTransformationImpl(Guid guid)
        {
            SourceTransformation transformation;
            transformationsReceived.TryGetValue(guid, out transformation);

            if (transformation == null)
                return;

            var axisList = GetFromRegistry<Axis>(guid);
            if (axisList == null)
                return;

            // GetFromRegistry returns null rather than an empty sequence, which the check above
            // handles; the reference is simply whichever axis the registry yields first.
            var refAxis = axisList.First();

            Zalrafen.Kernel.Animation.Animation anim = null;
            if (((ICustomTags)refAxis)[6] is Guid anmatGuid_)
            {
                anim = GetFromRegistry<Zalrafen.Kernel.Animation.Animation>(anmatGuid_)?.FirstOrDefault();
            }

            var isAnimDirty = false;

            // Channels are rewritten once, on the reference axis; the other axes share them
            // because BindAnimation looks channels up by refAxis.
            if (anim != null && transformation.Channels != null)
            {
                UpdateAnimChannels(transformation.Channels, anim, refAxis);
                isAnimDirty = true;
            }

            foreach (var axis in axisList)
            {
                Zalrafen.Kernel.Engine.Vector3 v;

                v = transformation.Scale;
                axis.ScalingX = v.x;
                axis.ScalingY = v.y;
                axis.ScalingZ = v.z;

                v = transformation.Rotate;
                axis.RotationOrder = transformation.rotOrderAxis;
                axis.RotationX = v.x;
                axis.RotationY = v.y;
                axis.RotationZ = v.z;

                v = transformation.Translate;
                axis.PositionX = v.x;
                axis.PositionY = v.y;
                axis.PositionZ = v.z;

                // Indices 0 to 8 are inclusive and cover the scaling, rotation and position
                // entries of the channel tables; a true result means some binding changed, so the
                // axis editors are refreshed.
                if (BindAnimation(anim, refAxis, axis, transformation.Channels, 0, 8))
                {
                    Zalrafen.Kernel.Global.GLOBALBRIDGE?.RefreshEditors(axis, true);
                    isAnimDirty = true;
                }

                // Flash and NeedSave run for every axis, even when the values did not change.
                axis.Flash();
                axis.Site.NeedSave = true;
            }

            if (isAnimDirty && anim != null) // timeline needs refresh only if modified
            {
                anim.Reanimate();
                GLOBALBRIDGE?.RefreshEditors(anim, true);
            }

        }
        /// <summary>
        /// Rebuilds keyframes: for each source channel its Target picks name and component from the
        /// two tables, the animation channel is found or created on target, every key of that
        /// channel in the first Slice (created if the animation has none) is removed, and the
        /// received keys are added inside BeginUpdate and EndUpdate. A Target outside 0 to 11
        /// throws IndexOutOfRangeException at the table lookup.
        /// </summary>
        private void UpdateAnimChannels(IList<SourceAnimationChannel> channels, Zalrafen.Kernel.Animation.Animation animnode, VComponent target)
        {
            var slice = animnode.Slices.OfType<Zalrafen.Kernel.Animation.Slice>().FirstOrDefault();
            if (slice == null)
            {
                slice = animnode.AddSlice();
            }

            foreach (var channel in channels)
            {
                var lc = (int)channel.Target;
                var chname = AnimChannelNames[lc];
                var chcomp = AnimChannelComps[lc];

                var animChannel = GetAnimChannel(animnode, target, chname, chcomp, true);
                var animCollection = slice.GetKeyFrameCollection(animChannel);

                animCollection.BeginUpdate();
                while (animCollection.Count > 0)
                    animCollection.RemoveAt(0);

                foreach (var key in channel.Keys)
                {
                    // Key positions and the time part of each tangent are multiplied by 10: a key
                    // at 2.5 lands at 25 and a left tangent time of -0.1 becomes -1, keeping
                    // handle slopes consistent with the scaled positions.
                    const float c4dTimeScale = 10f;
                    double pos = key.Pos * c4dTimeScale;
                    float curVal = animCollection.GetValueAt(pos) is float f ? f : 0;

                    var frame = animCollection.CreateKeyFrame(pos) as SplineKeyFrameBase;
                    if (frame == null)
                    {
                        // if we already have a key present, at the exact same position, create a new one slightly afterwards
                        frame = animCollection.GetOrCreateKeyFrame(pos) as SplineKeyFrameBase;
                        // The existing key is made constant and the new key goes 0.0001 later, so
                        // two keys at 2.5 end up at 25 and 25.0001, giving a near-step between
                        // their values.
                        frame.Interpolation = SplineInterpolationMode.Const;
                        pos += 0.0001;
                        frame = animCollection.CreateKeyFrame(pos) as SplineKeyFrameBase;
                    }

                    // If a key exists at the shifted position as well, frame stays null and this
                    // received key is skipped.
                    if (frame != null)
                    {
                        frame.ValueY = key.Value;
                        frame.Interpolation = key.Interpolation;
                        frame.HandleMode = SplineHandleMode.None;
                        frame.HandleLeft = new DVector(key.TanLT * c4dTimeScale, key.TanLV);
                        frame.HandleRight = new DVector(key.TanRT * c4dTimeScale, key.TanRV);
                    }
                }

                animCollection.EndUpdate();
            }
        }
        /// <summary>
        /// Channels are identified by the triple of node, semantic name and component; with create
        /// set, a missing one is made as a float channel. A null animation gives null, so
        /// BindAnimation then treats every channel as unanimated.
        /// </summary>
        private PropertyChannel GetAnimChannel(Zalrafen.Kernel.Animation.Animation anim, INameObject node, string semantic, string comp, bool create = false)
        {
            if (anim == null)
                return null;

            object[] info = new object[] { node, semantic, comp };
            var ch = (PropertyChannel)anim.Channels.FindChannel(info);

            if (ch == null & create)
            {
                ch = (PropertyChannel)ChannelFactory.CreateChannel(anim, false, typeof(float), info);
            }

            return ch;
        }
        /// <summary>
        /// For each channel index from min to max inclusive, finds the target property labelled
        /// name plus component, such as PositionX or ProjectionFov. When the packet has a channel
        /// for that index and the animation holds it, the property is bound to it, rebinding if
        /// bound elsewhere. Otherwise a binding to an animation whose tag slots 2 and 3 match the
        /// reference object's is removed and other bindings stay. Returns true if any binding was
        /// created or removed.
        /// </summary>
        private bool BindAnimation(Zalrafen.Kernel.Animation.Animation anim, VComponent refAxis, VComponent target, IList<SourceAnimationChannel> sources, int min, int max)
        {
            var res = false;
            for (var lc = min; lc <= max; lc++)
            {
                var chname = AnimChannelNames[lc];
                var chcomp = AnimChannelComps[lc];
                var chlabel = chname + chcomp;

                // target must expose a property under each label in the range; the VProperty is
                // what gets bound or unbound.
                var vprop = ((VPropertyDescriptor)target.Properties[chlabel]).VProperty;

                var animChannel = sources != null && sources.Any(s => (int)s.Target == lc) ? GetAnimChannel(anim, refAxis, chname, chcomp) : null;
                if (animChannel != null)
                {

                    if (vprop.Binding != null && vprop.Binding.SourceP != animChannel.VProperty)
                    {
                        vprop.Unbind();
                    }

                    if (vprop.Binding == null)
                    {
                        vprop.BindTo(animChannel.VProperty);
                        res = true;
                    }
                }
                else
                {
                    // remove bound animation references, if the axis in question is referenced in the animation
                    if (vprop.Binding?.SourceP?.Owner is Zalrafen.Kernel.Animation.Animation candidate && ((ICustomTags)candidate)[2].Equals(((ICustomTags)refAxis)[2]))
                    {
                        var refIndex = ((ICustomTags)candidate)[3];
                        if (refIndex == null || refIndex.Equals(((ICustomTags)refAxis)[3])) // null index is not a content source
                        {
                            vprop.Unbind();
                            res = true;
                        }
                    }
                }
            }

            return res;
        }
        #endregion process transformations / camera
        #region process colors
        /// <summary>
        /// NORMAL maps to SELECT_ARG1; any mode without a case yields DISABLE.
        /// </summary>
        public static Zalrafen.Kernel.Engine.TexOperation GetTexOperation(TextureMixMode textureMixMode)
        {
            TexOperation texOperation = TexOperation.DISABLE;
            switch (textureMixMode)
            {
                case TextureMixMode.ADD: texOperation = TexOperation.ADD;
                    break;
                case TextureMixMode.MULTIPLY: texOperation = TexOperation.MULTIPLY;
                    break;
                case TextureMixMode.NORMAL: texOperation = TexOperation.SELECT_ARG1;
                    break;
                case TextureMixMode.SUBSTRACT: texOperation = TexOperation.SUBSTRACT;
                    break;
            }

            return texOperation;
        }
        /// <summary>
        /// Colors accumulate in one SourceMaterial per guid, created on first use; clear is true
        /// for packet code 11. Unlike transformations, the material update runs at once on the
        /// calling thread.
        /// </summary>
        public void ProcessColorReceived(Guid guid, SourceColor srcColor, bool clear)
        {
            SourceMaterial srcMaterial;
            if (!materialsReceived.TryGetValue(guid, out srcMaterial))
            {
                srcMaterial = new SourceMaterial();
                materialsReceived[guid] = srcMaterial;
            }

            srcMaterial.Apply(srcColor, clear);

            UpdateMaterial(guid);
        }
        /// <summary>
        /// Writes every channel present in the stored material into the Phong preset of each
        /// registered material definition, along with the mix settings of the texture stage
        /// matching that channel's usage. Absent channels leave the material as it is; Flash and
        /// NeedSave run only when at least one channel was applied.
        /// </summary>
        public void UpdateMaterial(Guid guid)
        {
            SourceMaterial srcMaterial;
            materialsReceived.TryGetValue(guid, out srcMaterial);

            if (srcMaterial == null)
                return;

            var materialList = GetFromRegistry<PgMaterialDefinition>(guid);
            if (materialList == null)
                return;

            foreach (var material in materialList)
            {
                var phong = material.LightingModel.SelectPreset<PgLightingPhong>();

                var dirty = false;

                if (srcMaterial.diffuse != null)
                {
                    phong.BaseColor = srcMaterial.diffuse.color;
                    SetColorToTexture(srcMaterial.diffuse, GetTexture(material, TextureUsage.DIFFUSE));
                    dirty = true;
                }
                if (srcMaterial.emissive != null)
                {
                    phong.Emissive = srcMaterial.emissive.color;
                    SetColorToTexture(srcMaterial.emissive, GetTexture(material, TextureUsage.EMISSIVE));
                    dirty = true;
                }
                if (srcMaterial.specular != null)
                {
                    phong.Specular = srcMaterial.specular.color;
                    SetColorToTexture(srcMaterial.specular, GetTexture(material, TextureUsage.SPECULAR));
                    dirty = true;
                }
                if (srcMaterial.specularMask != null)
                {
                    SetColorToTexture(srcMaterial.specularMask, GetTexture(material, TextureUsage.SPECULAR_MASK));
                    dirty = true;
                }
                if (srcMaterial.transparency != null)
                {
                    // Opacity in percent from a weighted gray of the transparency color, green 4,
                    // red 2, blue 1 over 7 * 255: white gives 0, black 100, and pure green (0,
                    // 255, 0) gives 100 * (1 - 1020 / 1785), about 42.9.
                    phong.Opacity = 100 * (1 - (4 * srcMaterial.transparency.color.G + 2 * srcMaterial.transparency.color.R + 1 * srcMaterial.transparency.color.B) / (7.0f * 255));
                    dirty = true;
                }

                if (srcMaterial.normal != null)
                {
                    var normalMap = GetNormalMap(material, TextureUsage.NORMAL);
                    if (normalMap != null)
                    {
                        // Mix strength becomes a percentage: 0.5 gives an amount of 50.
                        normalMap.Amount = srcMaterial.normal.textureMixStrength * 100;
                    }
                    dirty = true;
                }
                if (srcMaterial.displacement != null)
                {
                    var displacementMap = GetDisplacementMap(material, TextureUsage.DISPLACEMENT);
                    if (displacementMap != null)
                    {
                        // ADD keeps the strength with zero bias; any other mode doubles it around
                        // a 0.5 bias, so strength 0.3 gives amount 0.3 and bias 0 under ADD,
                        // otherwise 0.6 and 0.5.
                        if (srcMaterial.displacement.textureMixMode == TextureMixMode.ADD)
                        {
                            displacementMap.Amount = srcMaterial.displacement.textureMixStrength;
                            displacementMap.Bias = 0.0f;
                        }
                        else
                        {
                            displacementMap.Amount = 2.0f * srcMaterial.displacement.textureMixStrength;
                            displacementMap.Bias = 0.5f;
                        }
                    }
                    dirty = true;
                }

                if (dirty)
                {
                    material.Component.Flash();
                    material.Component.Site.NeedSave = true;
                }
            }
        }

        /// <summary>
        /// A null stage is ignored. Amount is the mix strength in percent and the color function's
        /// operation follows the mix mode; the function is read, changed and assigned back, so the
        /// change reaches the texture even if the property returns a copy.
        /// </summary>
        internal void SetColorToTexture(SourceColor color, PgTexture texture)
        {
            if (texture == null)
                return;

            texture.Amount = color.textureMixStrength * 100;
            var func = texture.Color;
            func.Operation = GetTexOperation(color.textureMixMode);
            texture.Color = func;
        }

        internal PgTexture GetTexture(PgMaterialDefinition material, TextureUsage textureUsage)
        {
            return GetTextureStage(material, textureUsage) as PgTexture;
        }
        internal PgNormalMap GetNormalMap(PgMaterialDefinition material, TextureUsage textureUsage)
        {
            return GetTextureStage(material, textureUsage) as PgNormalMap;
        }

        internal PgDisplacementMap GetDisplacementMap(PgMaterialDefinition material, TextureUsage textureUsage)
        {
            return GetTextureStage(material, textureUsage) as PgDisplacementMap;
        }

        /// <summary>
        /// Scans the material definition entries in order, trying each entry's property group and
        /// then its value, and returns the first constant color whose usage tag equals
        /// textureUsage; null when none matches.
        /// </summary>
        internal PgConstColor GetColorStage(PgMaterialDefinition material, TextureUsage textureUsage)
        {
            PgConstColor res = null;
            foreach (var elem in material.MaterialDefinition.M)
            {
                res = elem.PropertyGroup as PgConstColor;
                if (res == null)
                {
                    res = elem.Value as PgConstColor;
                }

                if (res != null && GetTextureUsage(res) == textureUsage)
                {
                    return res;
                }
            }

            return null;
        }

        /// <summary>
        /// Same scan as GetColorStage, but the usage tag is read from the stage's Texture rather
        /// than the stage. GetTexture, GetNormalMap and GetDisplacementMap cast the result, so a
        /// stage of another kind for that usage gives null.
        /// </summary>
        internal PgTextureStage GetTextureStage(PgMaterialDefinition material, TextureUsage textureUsage)
        {
            PgTextureStage res = null;
            foreach (var elem in material.MaterialDefinition.M)
            {
                res = elem.PropertyGroup as PgTextureStage;
                if (res == null)
                {
                    res = elem.Value as PgTextureStage;
                }

                if (res != null && GetTextureUsage(res.Texture) == textureUsage)
                {
                    return res;
                }
            }

            return null;
        }
        #endregion process colors
        #region process textures

        /// <summary>
        /// Registering the same texture again replaces its usage. When a bitmap for the guid and
        /// usage already arrived it is pushed at once; otherwise the texture waits for the next
        /// update of the guid.
        /// </summary>
        public void RegisterTextureResource(Guid id, TextureUsage textureUsage, VResTexture registeredTexture)
        {
            var reg = textureResources.GetOrAdd(id, g => { return new ConcurrentDictionary<VResTexture, TextureUsage>(); });
            reg[registeredTexture] = textureUsage;

            if (WasTextureReceived(id, textureUsage))
            {
                UpdateTextureResource(id, textureUsage);
            }
        }

        public void UnRegisterTextureResource(Guid id, VResTexture texture)
        {
            ConcurrentDictionary<VResTexture, TextureUsage> reg;
            if (textureResources.TryGetValue(id, out reg))
            {
                TextureUsage c;
                reg.TryRemove(texture, out c);
            }
        }
        /// <summary>
        /// Marks the pair dirty, then hands the received bitmap, or WhiteBitmap when none exists,
        /// to each texture registered under the guid with that usage. The ToArray snapshot lets
        /// registrations change during the loop.
        /// </summary>
        private void UpdateTextureResource(Guid id, TextureUsage textureUsage)
        {
            SetTextureDirty(id, textureUsage, true);

            SourceBitmap receivedTexture = null;
            ConcurrentDictionary<VResTexture, TextureUsage> registeredTexture;
            ConcurrentDictionary<TextureUsage, SourceBitmap> texs;
            texturesReceived.TryGetValue(id, out texs);
            if (texs != null)
            {
                texs.TryGetValue(textureUsage, out receivedTexture);
            }

            if (receivedTexture == null)
            {
                receivedTexture = WhiteBitmap;
            }

            if (textureResources.TryGetValue(id, out registeredTexture))
            {
                foreach (var item in registeredTexture.ToArray())
                {
                    if (item.Value == textureUsage)
                        item.Key.UpdateTexture(receivedTexture);
                }
            }
        }

        /// <summary>
        /// AddOrUpdate returning the existing value acts as get-or-add for the guid's usage map; a
        /// second bitmap for the same usage replaces the first. The update is only scheduled here
        /// and reaches textures at the next PerformScheduledUpdates.
        /// </summary>
        private void ProcessTextureReceived(SourceBitmap receivedTexture)
        {
            var textures = texturesReceived.AddOrUpdate(receivedTexture.ID,
                key => { return new ConcurrentDictionary<TextureUsage, SourceBitmap>(); },
                (key, value) => { return value; });

            textures[receivedTexture.TextureUsage] = receivedTexture;
            // The name is added only when absent, so a name sent in a name packet is not
            // overwritten by the guid string.
            if (!zalrafenTagDictionary.ContainsKey(receivedTexture.ID))
            {
                zalrafenTagDictionary[receivedTexture.ID] = receivedTexture.ID.ToString();
            }

            updateTextureDictionary[receivedTexture.ID] = true;
        }

        /// <summary>
        /// NONE has no file and gives null. Otherwise the stable livelinked URI is returned whether
        /// or not the write succeeds; tex is null, so only a received bitmap can be written, and
        /// the dirty flag is cleared after the attempt.
        /// </summary>
        public Uri GetTextureFile(Guid guid, TextureUsage textureUsage, bool save)
        {
            if (textureUsage == TextureUsage.NONE)
                return null;

            var uri = CreateUriVResTexture(guid, textureUsage, "livelinked");

            if (save && IsTextureDirty(guid, textureUsage))
            {
                CreatePersistentResourceVResTexture(null, guid, textureUsage, uri);
                SetTextureDirty(guid, textureUsage, false);
            }

            return uri;
        }
        #endregion process textures

        #region process group guids
        /// <summary>
        /// Drops every entry of the two name stores and of the received geometry, texture and
        /// spline stores whose guid is missing from the list. Registrations, dirty and scheduling
        /// flags and the other received data stay. Contains on the array is a linear search per
        /// key.
        /// </summary>
        private void ProcessActiveGuids(Guid[] activeGuids)
        {
            foreach (var key in from item in zalrafenTagDictionary.Keys
                                where !activeGuids.Contains(item)
                                select item)
            {
                string name;
                zalrafenTagDictionary.TryRemove(key, out name);
            }

            foreach (var key in from item in setupTagDictionary.Keys
                                where !activeGuids.Contains(item)
                                select item)
            {
                string name;
                setupTagDictionary.TryRemove(key, out name);
            }

            foreach (var key in from item in geometriesReceived.Keys
                                where !activeGuids.Contains(item)
                                select item)
            {
                SourceGeometry geo;
                geometriesReceived.TryRemove(key, out geo);
            }

            foreach (var key in from item in texturesReceived.Keys
                                where !activeGuids.Contains(item)
                                select item)
            {
                ConcurrentDictionary<TextureUsage, SourceBitmap> c;
                texturesReceived.TryRemove(key, out c);
            }

            foreach (var key in from item in splinesReceived.Keys
                                where !activeGuids.Contains(item)
                                select item)
            {
                (SplinePath path, bool r) v;
                splinesReceived.TryRemove(key, out v);
            }
        }
        #endregion process group guids

        #region global objects handling
        /// <summary>
        /// Re-registers an object under the guid already in its tag slot; objects without custom
        /// tags or without a guid are ignored.
        /// </summary>
        public static void RegisterObject(Zalrafen.Kernel.CModel.ICustomTags objectToRegister)
        {
            if (objectToRegister.HasCustomTags)
            {
                Guid guid = GetCinema4dTag(objectToRegister);
                if (guid != Guid.Empty)
                {
                    RegisterObject(guid, objectToRegister);
                }
            }
        }

        /// <summary>
        /// Objects that carry no guid are skipped, as there is nothing to remove.
        /// </summary>
        public static void UnregisterObject(Zalrafen.Kernel.CModel.ICustomTags objectToRegister)
        {
            if (objectToRegister.HasCustomTags)
            {
                Guid guid = GetCinema4dTag(objectToRegister);
                if (guid != Guid.Empty)
                {
                    RegisterObject(Guid.Empty, objectToRegister); //unregister is actuall nothing else than register with an empty guid :)
                }
            }
        }

        /// <summary>
        /// Central path for tag changes: a different old guid is unregistered first, the new one
        /// registered, ILiveEvents told of a change, and for a non-empty guid PostRegister replays
        /// stored data; ILiveLinkable.OnRegister runs only when the guid changed. Nothing happens
        /// when the local machine has no manager.
        /// </summary>
        public static void RegisterObject(Guid newGuid, Zalrafen.Kernel.CModel.ICustomTags objectToRegister)
        {
            Cinema4dManager cinema4dmanager = MachineManager.LocalInternal.Cinema4dManager;
            if (cinema4dmanager != null)
            {
                Guid oldGuid = GetCinema4dTag(objectToRegister);
                if (oldGuid != Guid.Empty && oldGuid != newGuid)
                {
                    // Must run before Register, because Unregister finds the old bucket by reading
                    // the guid still in slot 1, which Register overwrites.
                    cinema4dmanager.Unregister(objectToRegister);
                }

                if (newGuid != Guid.Empty)
                {
                    cinema4dmanager.Register(newGuid, objectToRegister);
                }

                if (oldGuid != newGuid)
                {
                    if (objectToRegister is Zalrafen.Kernel.CModel.ILiveEvents liveEvents)
                    {
                        liveEvents.OnCinema4DTagChanged(newGuid);
                    }
                }

                if (newGuid != Guid.Empty)
                {
                    cinema4dmanager.PostRegister(newGuid, objectToRegister);
                    if (newGuid != oldGuid)
                    {
                        if (objectToRegister is Zalrafen.Kernel.CModel.ILiveLinkable liveLinkable)
                        {
                            liveLinkable.OnRegister(newGuid);
                        }
                    }
                }
            }
        }

        /// <summary>
        /// Removes the object from its type and guid bucket and clears tag slot 1, then prunes only
        /// the resource registry that its loader type feeds, so resources it created get a
        /// persistent copy and are unlinked.
        /// </summary>
        private void Unregister(Zalrafen.Kernel.CModel.ICustomTags objectToUnregister)
        {
            if (objectToUnregister != null)
            {
                Guid guid = GetCinema4dTag(objectToUnregister);
                if (guid != Guid.Empty)
                {
                    ConcurrentDictionary<ICustomTags, int> dict;
                    if (GetRegistry(objectToUnregister.GetType()).TryGetValue(guid, out dict))
                    {
                        int c;
                        dict.TryRemove(objectToUnregister, out c);
                    }

                    // Clearing slot 1 makes GetCinema4dTag return Guid.Empty for this object,
                    // which the resource cleanup below relies on to treat it as unlinked.
                    objectToUnregister[1] = null;

                    if (objectToUnregister is PgTextureLoader)
                    {
                        CleanupRegistryResources(textureResources);
                    }
                    else if (objectToUnregister is PgMeshLoader)
                    {
                        CleanupRegistryResources(geometryResources);
                    }
                    else if (objectToUnregister is PgSplinePathLoader)
                    {
                        CleanupRegistryResources(pathResources);
                    }
                }
            }
        }

        /// <summary>
        /// Files the object under its exact runtime type and guid and writes the guid into slot 1.
        /// The Disposed handler is attached only on first insertion into a bucket, so
        /// re-registering under the same guid does not stack handlers; the handler removes the
        /// object from the bucket captured at that time.
        /// </summary>
        private void Register(Guid guid, Zalrafen.Kernel.CModel.ICustomTags objectToRegister)
        {
            if (objectToRegister != null && guid != Guid.Empty)
            {
                var dict = GetRegistry(objectToRegister.GetType()).GetOrAdd(guid, g => { return new ConcurrentDictionary<ICustomTags, int>(); });

                if (!dict.ContainsKey(objectToRegister))
                {
                    dict[objectToRegister] = 1;

                    if (objectToRegister is Zalrafen.Kernel.IDisposableEx disposeable)
                    {
                        disposeable.Disposed += (s, e) =>
                        {
                            int x;
                            dict.TryRemove(objectToRegister, out x);
                        };
                    }
                }

                objectToRegister[1] = guid;
            }
        }

        /// <summary>
        /// Replays data already received for the guid into a newly registered object; types without
        /// a case get nothing here.
        /// </summary>
        private void PostRegister(Guid guid, Zalrafen.Kernel.CModel.ICustomTags objectToRegister)
        {
            switch (objectToRegister)
            {
                case Zalrafen.Basics.Axis axis:
                    UpdateTransformation(guid);
                    break;
                case Zalrafen.Kernel.Nodes.Material.PgMaterialDefinition material:
                    UpdateMaterial(guid);
                    break;
                case Zalrafen.Basics.Camera camera:
                    UpdateCamera(guid);
                    break;
                case Zalrafen.Basics.PgSplinePathLoader spline:
                    UpdateSpline(guid);
                    break;
            }
        }

        private ConcurrentDictionary<Guid, ConcurrentDictionary<ICustomTags, int>> GetRegistry(Type type)
        {
            return nodeRegistry.GetOrAdd(type, (_) => { return new ConcurrentDictionary<Guid, ConcurrentDictionary<ICustomTags, int>>(); });
        }

        private ConcurrentDictionary<Guid, ConcurrentDictionary<ICustomTags, int>> GetRegistry<T>() where T : ICustomTags
        {
            return GetRegistry(typeof(T));
        }

        /// <summary>
        /// Returns null, not an empty sequence, when nothing is registered; otherwise the bucket's
        /// keys cast to T.
        /// </summary>
        private IEnumerable<T> GetFromRegistry<T>(Guid guid) where T : ICustomTags
        {
            if (GetRegistry<T>().TryGetValue(guid, out var set) && set.Count > 0)
            {
                return set.Keys.Cast<T>();
            }

            return null;
        }

        /// <summary>
        /// Parallel tables indexed by a channel's Target value: 0 to 8 give Scaling, Rotation and
        /// Position with X, Y, Z, and 9 to 11 give Projection with Fov, X and Y. Joined they form
        /// property labels such as RotationY.
        /// </summary>
        private readonly static string[] AnimChannelNames = { "Scaling", "Scaling", "Scaling", "Rotation", "Rotation", "Rotation", "Position", "Position", "Position", "Projection", "Projection", "Projection" };
        private readonly static string[] AnimChannelComps = { "X", "Y", "Z", "X", "Y", "Z", "X", "Y", "Z", "Fov", "X", "Y" };

        /// <summary>
        /// Slot 1 of the custom tags holds the guid; anything else there, or a null object, yields
        /// Guid.Empty.
        /// </summary>
        public static Guid GetCinema4dTag(ICustomTags customTags)
        {
            return (customTags?[1] is Guid ctTag) ? ctTag : Guid.Empty;
        }

        /// <summary>
        /// Slot 5 holds the usage when it is a TextureUsage; otherwise NONE.
        /// </summary>
        public static TextureUsage GetTextureUsage(ICustomTags customTags)
        {
            return (customTags?[5] is TextureUsage ctUsage) ? ctUsage : TextureUsage.NONE;
        }
        #endregion global objects handling

        #region process camera

        /// <summary>
        /// Stored first, as with transformations, so the possibly deferred update applies the
        /// latest camera.
        /// </summary>
        public void ProcessCameraReceived(Guid guid, SourceCamera camera)
        {
            camerasReceived[guid] = camera;
            UpdateCamera(guid);
        }

        public void UpdateCamera(Guid guid)
        {
            if(GLOBALBRIDGE != null)
            {
                GLOBALBRIDGE.SyncObject.BeginInvoke(new Action(()=> {
                    UpdateCameraImpl(guid);
                }), null);
            }
            else
            {
                UpdateCameraImpl(guid);
            }
        }

        /// <summary>
        /// Mirrors UpdateTransformationImpl for Camera objects: the first registered camera is the
        /// reference for the animation lookup, channels 9 to 11 are bound, and only cameras with a
        /// FOV projection are changed. The FOV axis is set to horizontal to match the FovX value
        /// carried by the packet.
        /// </summary>
        private void UpdateCameraImpl(Guid guid)
        {
            SourceCamera srcCamera;
            camerasReceived.TryGetValue(guid, out srcCamera);

            if (srcCamera == null)
                return;

            var cameraList = GetFromRegistry<Zalrafen.Basics.Camera>(guid);
            if (cameraList == null)
                return;

            var refCamera = cameraList.First();

            Zalrafen.Kernel.Animation.Animation anim = null;
            if (((ICustomTags)refCamera)[6] is Guid anmatGuid_)
            {
                anim = GetFromRegistry<Zalrafen.Kernel.Animation.Animation>(anmatGuid_)?.FirstOrDefault();
            }

            var isAnimDirty = false;

            if (anim != null && srcCamera.Channels != null)
            {
                UpdateAnimChannels(srcCamera.Channels, anim, refCamera);
                isAnimDirty = true;
            }

            foreach (var camera in cameraList)
            {
                var projection = camera.Projection as Zalrafen.Basics.Camera.CameraProjectionFOV;
                if (projection != null)
                {
                    projection.FovAxis = Zalrafen.Basics.Camera.CameraProjectionFOV.FovAxisType.Horizontal;
                    projection.Fov = srcCamera.FovX;
                    projection.X = srcCamera.ShiftX;
                    projection.Y = srcCamera.ShiftY;

                    if (BindAnimation(anim, refCamera, camera, srcCamera.Channels, 9, 11))
                    {
                        Zalrafen.Kernel.Global.GLOBALBRIDGE?.RefreshEditors(camera, true);
                        isAnimDirty = true;
                    }

                    camera.Flash();
                    camera.Site.NeedSave = true;
                }
            }

            if (isAnimDirty && anim != null)
            {
                GLOBALBRIDGE?.RefreshEditors(anim, true);
                anim.Reanimate();
            }
        }
        #endregion process camera

        #region process splines
        /// <summary>
        /// Converts each segment's points into SplinePath points with the received position and
        /// tangents and fixed extras: up (0, 1, 0), white color and size 1, all with zero tangents.
        /// After FixZeroTangents and FixUpVectors the path replaces any earlier one with its
        /// unsaved flag set, and loaders are refreshed.
        /// </summary>
        public void ProcessSplineReceived(Guid guid, SourceSpline spline)
        {
            SplinePath.ValueWithTangents Constant(double value)
            {
                return new SplinePath.ValueWithTangents { value = value, tanL = 0, tanR = 0 };
            }

            var path = new SplinePath
            {
                segments = spline.segments.Select(s => new SplinePath.Segment
                {
                    isClosed = s.flags.HasFlag(SourceSpline.Flags.Closed),
                    points = s.points.Select(p => new SplinePath.Point
                    {
                        pos = new SplinePath.Vector3WithTangents
                        {
                            x = new SplinePath.ValueWithTangents { value = p.pos.x, tanL = p.tanLeft.x, tanR = p.tanRight.x },
                            y = new SplinePath.ValueWithTangents { value = p.pos.y, tanL = p.tanLeft.y, tanR = p.tanRight.y },
                            z = new SplinePath.ValueWithTangents { value = p.pos.z, tanL = p.tanLeft.z, tanR = p.tanRight.z }
                        },
                        up = new SplinePath.Vector3WithTangents { x = Constant(0), y = Constant(1), z = Constant(0) },
                        color = new SplinePath.Vector4WithTangents { x = Constant(1), y = Constant(1), z = Constant(1), w = Constant(1) },
                        size = Constant(1)
                    }).ToArray()
                }).ToArray()
            };

            (SplinePath path, bool r) received = (path.FixZeroTangents().FixUpVectors(), true);
            splinesReceived.AddOrUpdate(guid, received, (g, old) => received);

            UpdateSpline(guid);
        }

        /// <summary>
        /// Static lookup through the local machine's manager; false with a null path when there is
        /// no manager or no spline for the guid.
        /// </summary>
        public static bool GetSplinePath(Guid guid, out SplinePath path)
        {
            var mgr = MachineManager.LocalInternal.Cinema4dManager;
            if (mgr == null)
            {
                path = null;
                return false;
            }

            var found = mgr.splinesReceived.TryGetValue(guid, out var data);
            path = data.path;
            return found;
        }

        /// <summary>
        /// Same marshalling as UpdateTransformation: posted through SyncObject when a bridge
        /// exists, run directly otherwise.
        /// </summary>
        public void UpdateSpline(Guid guid)
        {
            if (GLOBALBRIDGE != null)
            {
                GLOBALBRIDGE.SyncObject.BeginInvoke(new Action(() => {
                    UpdateSplineImpl(guid);
                }), null);
            }
            else
            {
                UpdateSplineImpl(guid);
            }
        }

        /// <summary>
        /// Passes no path data; it invalidates each registered loader in group A and its component
        /// in groups A and PG, then flashes the component.
        /// </summary>
        public void UpdateSplineImpl(Guid guid)
        {
            var loaders = GetFromRegistry<PgSplinePathLoader>(guid);
            if (loaders == null)
                return;

            foreach (var loader in loaders)
            {
                loader.Invalidate(BGroup.A);
                loader.Component.Invalidate(BGroup.A | BGroup.PG);
                GLOBALBRIDGE?.Flash(loader.Component);
            }
        }
        #endregion process splines

        /// <summary>The raw module through which Cinema 4D sends geometry, textures and animations.</summary>
        internal static IRawModule CreateRawModule() => new Cinema4dRawModule();

        private partial class Cinema4dRawModule : IRawModule
        {
            /// <summary>
            /// Shared zero-length reply; Execute returns it for every packet, handled or not.
            /// </summary>
            byte[] emptyArray = new byte[0];

            public string Name { get { return "Cinema4dManager"; } }

            /// <summary>
            /// The first four bytes hold an int code in machine byte order and the rest is the
            /// payload, handed to each parser as an ArraySegment. Packets of four bytes or less,
            /// unknown codes and payloads a parser rejects are ignored.
            /// </summary>
            public byte[] Execute(byte[] data, VRenderer renderer)
            {
                var mgr = MachineManager.LocalInternal.Cinema4dManager;
                if (mgr != null && data.Length > 4)
                {
                    var code = BitConverter.ToInt32(data, 0);
                    switch (code)
                    {
                        case 1: // geometry
                            {
                                // A null result from ReadGeometry drops the packet.
                                var geo = ReadGeometry(new ArraySegment<byte>(data, 4, data.Length - 4));
                                if (geo != null)
                                {
                                    mgr.ProcessGeometryReceived(geo);
                                }
                            }
                            break;
                        case 2: // texture 
                            {
                                var dat = ReadBitmap(new ArraySegment<byte>(data, 4, data.Length - 4));
                                if (dat != null)
                                {
                                    mgr.ProcessTextureReceived(dat);
                                }
                            }
                            break;
                        case 3: // guid -> name
                            {
                                Guid guid;
                                bool setupTag;
                                // The name store is chosen by the tag byte parsed along with guid
                                // and name.
                                string name = GetGuidNameAndTag(new ArraySegment<byte>(data, 4, data.Length - 4), out guid, out setupTag);
                                if (name != null)
                                {
                                    mgr.SetGuidName(guid, name, setupTag);
                                }
                            }
                            break;
                        case 4: // guid -> transformation
                            {
                                Guid guid;
                                SourceTransformation transformation = GetGuidAndTransformation(new ArraySegment<byte>(data, 4, data.Length - 4), out guid);
                                if (transformation != null)
                                {
                                    mgr.ProcessTransformationReceived(guid, transformation);
                                }
                            }
                            break;

                        case 5: // active guids
                            {
                                var activeGuids = GetGuids(new ArraySegment<byte>(data, 4, data.Length - 4));
                                if (activeGuids != null)
                                {
                                    mgr.ProcessActiveGuids(activeGuids);
                                }
                            }
                            break;

                        case 6: // color
                        // Code 11 shares the parsing of code 6 and differs only in the clear flag.
                        case 11:// color, clearing the material first
                            {
                                Guid guid;
                                var color = GetGuidAndColor(new ArraySegment<byte>(data, 4, data.Length - 4), out guid);
                                if (color != null)
                                {
                                    mgr.ProcessColorReceived(guid, color, code == 11);
                                }
                            }
                            break;

                        case 7:// begin anim
                        case 8:// end anim
                            {
                                const int guidSize = 16;
                                // At least 20 bytes, the code plus the guid; any bytes after the
                                // guid are ignored.
                                if (data.Length < guidSize + 4)
                                    break;

                                Guid guid = new Guid(new ArraySegment<byte>(data, 4, data.Length - 4).Take(guidSize).ToArray());
                                switch (code)
                                {
                                    case 7: mgr.BeginAnimation(guid); break;
                                    case 8: mgr.EndAnimation(guid); break;
                                }
                            }
                            break;
                        case 9: // hierarchy
                            {
                                const int guidSize = 16;
                                if (data.Length < guidSize + 4)
                                    break;

                                int cur = 4;

                                Guid guid = new Guid(new ArraySegment<byte>(data, cur, guidSize).Take(guidSize).ToArray());
                                cur += guidSize;

                                // rest counts the bytes after code and root guid and must be a
                                // whole number of 36-byte links: 92 bytes give rest 72 and two
                                // links, while 90 bytes drop the packet.
                                var rest = data.Length - (guidSize + 4);
                                var structSize = HierarchyLink.GetSize();

                                if (rest % structSize != 0)
                                    break;

                                int n = rest / structSize;
                                var links = new HierarchyLink[n];
                                for (int lc = 0; lc < n; ++lc)
                                {
                                    HierarchyLink h = new HierarchyLink();

                                    h.parentGuid = new Guid(new ArraySegment<byte>(data, cur, guidSize).Take(guidSize).ToArray());
                                    cur += guidSize;

                                    h.childGuid = new Guid(new ArraySegment<byte>(data, cur, guidSize).Take(guidSize).ToArray());
                                    cur += guidSize;

                                    h.childFlags = BitConverter.ToInt32(data, cur);
                                    cur += 4;

                                    links[lc] = h;
                                }

                                mgr.SetHierarchy(guid, links);
                            }
                            break;

                        case 10: // hierarchy name
                            {
                                Guid guid;

                                string name = GetGuidAndName(new ArraySegment<byte>(data, 4, data.Length - 4), out guid);
                                if (name != null)
                                {
                                    mgr.SetDocumentName(guid, name);
                                }
                            }
                            break;

                        case 12: // camera
                            {
                                Guid guid;
                                var camera = GetGuidAndCamera(new ArraySegment<byte>(data, 4, data.Length - 4), out guid);
                                if (camera != null)
                                {
                                    mgr.ProcessCameraReceived(guid, camera);
                                }
                            }
                            break;

                        case 13: // spline path
                            {
                                Guid guid;
                                var spline = GetGuidAndSpline(new ArraySegment<byte>(data, 4, data.Length - 4), out guid);
                                if (spline != null)
                                {
                                    mgr.ProcessSplineReceived(guid, spline);
                                }
                            }
                            break;
                    }
                }

                return emptyArray;
            }

            /// <summary>
            /// Header: 16-byte guid, then six ints x, y, width, height, bits per pixel and usage,
            /// 40 bytes in all; width * height * (bitsPerPixel / 8) pixel bytes follow. For 4 by 2
            /// pixels at 32 bits that is 32 bytes, so at least 72 bytes are needed. Negative sizes,
            /// too few bytes or any exception give null.
            /// </summary>
            private unsafe SourceBitmap ReadBitmap(ArraySegment<byte> buffer)
            {
                SourceBitmap result = null;

                try
                {
                    const int headerSize = 16 + 6 * sizeof(int);
                    if (buffer.Count < headerSize)
                        return null;

                    fixed (byte* dat = buffer.Array)
                    {
                        var ptr = dat + buffer.Offset;
                        var guid = new Guid(buffer.Take(16).ToArray());
                        ptr += 16;

                        var iptr = (int*)ptr;
                        var x = *iptr++;
                        var y = *iptr++;
                        var width = *iptr++;
                        var height = *iptr++;
                        var bitsPerPixel = *iptr++;
                        var textureUsage = *iptr++;

                        if (width < 0 || height < 0 || bitsPerPixel < 0)
                            return null;

                        // bitsPerPixel / 8 is integer division, so 12 bits counts as 1 byte per
                        // pixel; the long product avoids int overflow before the length check.
                        long pixelBytes = (long)width * height * (bitsPerPixel / 8);
                        if (pixelBytes > buffer.Count - headerSize)
                            return null;

                        byte[] pixels = new byte[pixelBytes];

                        ptr = (byte*)iptr;

                        fixed (byte* pixelsPtr = pixels)
                        {
                            byte* from = ptr;
                            byte* to = pixelsPtr;
                            var len = pixels.Length;
                            // Byte-wise copy of the pixel block from the packet into the new
                            // array.
                            while (len-- > 0)
                                *to++ = *from++;

                            ptr = from;
                        }

                        result = new SourceBitmap()
                        {
                            ID = guid,
                            X = x,
                            Y = y,
                            Width = width,
                            Height = height,
                            Data = pixels,
                            BitsPerPixel = bitsPerPixel,
                            TextureUsage = (TextureUsage)textureUsage
                        };
                    }
                }
                catch { }

                return result;
            }

            /// <summary>
            /// Layout: 16-byte guid, one tag byte where non-zero means setup tag, then the UTF-8
            /// name filling the rest. Count must exceed 17, so the name has at least one byte;
            /// shorter payloads return null and Execute drops them.
            /// </summary>
            private string GetGuidNameAndTag(ArraySegment<byte> buffer, out Guid guid, out bool setupTag)
            {
                string name = null;
                guid = Guid.Empty;
                setupTag = false;
                try
                {
                    const int guidSize = 16;
                    const int tagLength = 1;
                    int offset = guidSize + tagLength;
                    if (buffer.Count > offset)
                    {
                        guid = new Guid(buffer.Take(guidSize).ToArray());
                        setupTag = buffer.Array[guidSize + buffer.Offset] != 0;

                        name = Encoding.UTF8.GetString(buffer.Array, buffer.Offset + offset, buffer.Count - offset);
                    }
                }
                catch { }

                return name;
            }

            /// <summary>
            /// Layout: 16-byte guid followed by the UTF-8 name; a payload of 16 bytes or less
            /// returns null.
            /// </summary>
            private string GetGuidAndName(ArraySegment<byte> buffer, out Guid guid)
            {
                string name = null;
                guid = Guid.Empty;
                try
                {
                    const int guidSize = 16;
                    int offset = guidSize;
                    if (buffer.Count > offset)
                    {
                        guid = new Guid(buffer.Take(guidSize).ToArray());

                        name = Encoding.UTF8.GetString(buffer.Array, buffer.Offset + offset, buffer.Count - offset);
                    }
                }
                catch { }

                return name;
            }

            /// <summary>
            /// Layout: 16-byte guid, nine floats for scale, rotation and translation, an int
            /// rotation order, an int float count, then keyframe floats; 60 bytes minimum. Order 0
            /// to 5 maps to XYZ through ZYX; other values leave rotOrderAxis as initialized.
            /// </summary>
            private unsafe SourceTransformation GetGuidAndTransformation(ArraySegment<byte> buffer, out Guid guid)
            {
                SourceTransformation transformation = null;
                guid = Guid.Empty;
                try
                {
                    const int guidSize = 16;
                    const int transformationSize = 4 * (3 + 3 + 3);
                    const int orderSize = 4;

                    if (buffer.Count >= guidSize + transformationSize + orderSize + sizeof(int))
                    {
                        transformation = new SourceTransformation();

                        int order;
                        fixed (byte* dat = buffer.Array)
                        {
                            var ptr = dat + buffer.Offset;
                            guid = new Guid(buffer.Take(guidSize).ToArray());
                            ptr += guidSize;

                            float* fptr = (float*)ptr;

                            transformation.Scale.x = *fptr++;
                            transformation.Scale.y = *fptr++;
                            transformation.Scale.z = *fptr++;

                            transformation.Rotate.x = *fptr++;
                            transformation.Rotate.y = *fptr++;
                            transformation.Rotate.z = *fptr++;

                            transformation.Translate.x = *fptr++;
                            transformation.Translate.y = *fptr++;
                            transformation.Translate.z = *fptr++;

                            ptr = (byte*)fptr;

                            order = *(int*)ptr;
                            ptr += sizeof(int);

                            // additional data for keyframing, no more floats than the buffer holds
                            int kflen = Math.Min(*(int*)ptr, (buffer.Count - (guidSize + transformationSize + orderSize + sizeof(int))) / sizeof(float));
                            ptr += sizeof(int);

                            // For a 100-byte payload at most (100 - 60) / 4 = 10 floats are read,
                            // whatever count the packet claims.
                            GetAnimationData((float*)(ptr), kflen, ref transformation.Channels);
                        }


                        switch (order)
                        {
                            case 0: transformation.rotOrderAxis = Axis.AxisRotationOrder.XYZ; break;
                            case 1: transformation.rotOrderAxis = Axis.AxisRotationOrder.XZY; break;
                            case 2: transformation.rotOrderAxis = Axis.AxisRotationOrder.YXZ; break;
                            case 3: transformation.rotOrderAxis = Axis.AxisRotationOrder.YZX; break;
                            case 4: transformation.rotOrderAxis = Axis.AxisRotationOrder.ZXY; break;
                            case 5: transformation.rotOrderAxis = Axis.AxisRotationOrder.ZYX; break;
                        }
                    }
                }
                catch { }

                return transformation;
            }

            /// <summary>
            /// Layout: guid, an int length that is read but not used further, then floats: segment
            /// count, and per segment a point count, flags and nine floats per point (position,
            /// left and right tangent). Counts are floats cast to int and checked against the bytes
            /// left before lists are sized; any shortfall returns null.
            /// </summary>
            private unsafe SourceSpline GetGuidAndSpline(ArraySegment<byte> buffer, out Guid guid)
            {
                SourceSpline spline = null;
                guid = Guid.Empty;
                try
                {
                    const int guidSize = 16;

                    if (buffer.Count >= guidSize + 4)
                    {
                        fixed (byte* dat = buffer.Array)
                        {
                            var ptr = dat + buffer.Offset;
                            guid = new Guid(buffer.Take(guidSize).ToArray());
                            ptr += guidSize;

                            var dataLen = *(int*)ptr;
                            ptr += 4;

                            byte* end = dat + buffer.Offset + buffer.Count;

                            var fptr = (float*)ptr;

                            if (end - (byte*)fptr < sizeof(float))
                                return null;

                            spline = new SourceSpline();

                            var segmentCount = (int)*fptr++;
                            // Each segment needs at least two floats, so the count may not exceed
                            // the remaining bytes / 8.
                            if (segmentCount < 0 || segmentCount > (end - (byte*)fptr) / (2 * sizeof(float)))
                                return null;

                            spline.segments = new List<SourceSpline.Segment>(segmentCount);
                            for (int sc = 0; sc < segmentCount; ++sc)
                            {
                                if (end - (byte*)fptr < 2 * sizeof(float))
                                    return null;

                                SourceSpline.Segment segment = new SourceSpline.Segment();
                                var pointCount = (int)*fptr++;
                                segment.flags = (SourceSpline.Flags)(int)*fptr++;
                                // Each point takes 36 bytes: 100 bytes left allow at most 2
                                // points.
                                if (pointCount < 0 || pointCount > (end - (byte*)fptr) / (9 * sizeof(float)))
                                    return null;

                                segment.points = new List<SourceSpline.Point>(pointCount);

                                for (int pc = 0; pc < pointCount; ++pc)
                                {
                                    SourceSpline.Point point = new SourceSpline.Point();
                                    point.pos.x = *fptr++;
                                    point.pos.y = *fptr++;
                                    point.pos.z = *fptr++;
                                    point.tanLeft.x = *fptr++;
                                    point.tanLeft.y = *fptr++;
                                    point.tanLeft.z = *fptr++;
                                    point.tanRight.x = *fptr++;
                                    point.tanRight.y = *fptr++;
                                    point.tanRight.z = *fptr++;

                                    segment.points.Add(point);
                                }

                                spline.segments.Add(segment);

                            }
                        }
                    }
                }
                catch { }

                return spline;
            }

            /// <summary>
            /// Layout: guid, FovX, ShiftX and ShiftY as floats, an int count of keyframe floats,
            /// then those floats; 32 bytes minimum, and the count is capped by the bytes actually
            /// present.
            /// </summary>
            private unsafe SourceCamera GetGuidAndCamera(ArraySegment<byte> buffer, out Guid guid)
            {
                SourceCamera camera = null;
                guid = Guid.Empty;
                try
                {
                    const int guidSize = 16;
                    const int cameraSize = 4 * 3;

                    if (buffer.Count >= guidSize + cameraSize + 4)
                    {
                        camera = new SourceCamera();
                        fixed (byte* dat = buffer.Array)
                        {
                            var ptr = dat + buffer.Offset;
                            guid = new Guid(buffer.Take(guidSize).ToArray());
                            ptr += guidSize;

                            float* fptr = (float*)ptr;
                            camera.FovX = *fptr++;
                            camera.ShiftX = *fptr++;
                            camera.ShiftY = *fptr++;

                            ptr = (byte*)fptr;

                            // additional data for keyframing, no more floats than the buffer holds
                            int kflen = Math.Min(*(int*)ptr, (buffer.Count - (guidSize + cameraSize + 4)) / sizeof(float));
                            ptr += sizeof(int);

                            GetAnimationData((float*)(ptr), kflen, ref camera.Channels);
                        }
                    }
                }
                catch { }

                return camera;
            }

            /// <summary>
            /// Layout: guid, int color type, three RGB floats, int mix mode and float mix strength,
            /// 40 bytes. Each channel is clamped to 0..1 and truncated to a byte: 0.5 gives 127,
            /// 1.2 gives 255, -0.1 gives 0.
            /// </summary>
            private unsafe SourceColor GetGuidAndColor(ArraySegment<byte> buffer, out Guid guid)
            {
                SourceColor color = null;
                guid = Guid.Empty;
                try
                {
                    const int guidSize = 16;
                    const int typeSize = 4;
                    const int textureMixModeSize = 4;
                    const int textureMixStrengthSize = 4;
                    const int colorSize = 3 * sizeof(float);

                    if (buffer.Count >= guidSize + typeSize + textureMixModeSize + textureMixStrengthSize + colorSize)
                    {
                        color = new SourceColor();
                        fixed (byte* dat = buffer.Array)
                        {
                            var ptr = dat + buffer.Offset;
                            guid = new Guid(buffer.Take(guidSize).ToArray());
                            ptr += guidSize;

                            color.colorType = (ColorType)(*(int*)ptr);

                            ptr += typeSize;

                            float* rgb = (float*)ptr;
                            var red = (int)(255.0f * Engine.Misc.Clamp(rgb[0], 0.0f, 1.0f));
                            var green = (int)(255.0f * Engine.Misc.Clamp(rgb[1], 0.0f, 1.0f));
                            var blue = (int)(255.0f * Engine.Misc.Clamp(rgb[2], 0.0f, 1.0f));
                            color.color = Color.FromArgb(red, green, blue);


                            ptr = (byte*)(rgb + 3);
                            color.textureMixMode = (TextureMixMode)(*(int*)ptr);

                            ptr += textureMixModeSize;

                            color.textureMixStrength = *(float*)ptr;

                            ptr += textureMixStrengthSize;
                        }

                    }
                }
                catch { }

                return color;
            }

            /// <summary>
            /// An int count, then that many 16-byte guids: 3 guids need 52 bytes. A shorter payload
            /// gives null, a negative count makes the allocation throw and also ends in null, and a
            /// count of 0 yields an empty array that makes ProcessActiveGuids clear every store it
            /// prunes.
            /// </summary>
            private unsafe Guid[] GetGuids(ArraySegment<byte> buffer)
            {
                Guid[] guids = null;
                try
                {

                    if (buffer.Count >= 4)
                    {
                        var groupGuidsCount = BitConverter.ToInt32(buffer.Array, buffer.Offset);
                        var completeGuidSize = sizeof(Guid) * groupGuidsCount;

                        if (buffer.Count >= 4 + completeGuidSize)
                        {
                            guids = new Guid[groupGuidsCount];
                            for (int i = 0; i < groupGuidsCount; i++)
                            {
                                guids[i] = new Guid(buffer.Skip(4 + i * sizeof(Guid)).Take(sizeof(Guid)).ToArray());
                            }
                        }
                    }
                }
                catch { }

                return guids;
            }

            /// <summary>
            /// No per-frame work; every packet is handled in Execute.
            /// </summary>
            void IRawModule.OnBeginFrame(VRenderer renderer, long? clusterClock)
            {
            }

            private static readonly SplineInterpolationMode[] interpolModes = new SplineInterpolationMode[] { SplineInterpolationMode.Const, SplineInterpolationMode.Bezier, SplineInterpolationMode.Linear, SplineInterpolationMode.Const, SplineInterpolationMode.Const };

        } // end of class Cinema4dRawModule()


    } //class Cinema4dManager
}
