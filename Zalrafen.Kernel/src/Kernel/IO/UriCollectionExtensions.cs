/*
 * Gathers Uris from the IUriLoader elements of a VComponentList into a UriCollection. One path
 * appends every returned Uri as it is. The other builds a new collection with each distinct Uri
 * once, in first-seen order, and fills a dictionary, given to the collection's constructor, that
 * maps each Uri to the loaders that returned it.
 */
#nullable enable
using System;
using System.Collections;
using System.Collections.Generic;
using Zalrafen.Kernel.CModel;

namespace Zalrafen.Kernel.IO
{
    static class UriCollectionExtensions
    {
        /// <summary>
        /// Aggregates a list of <see cref="IUriLoader"/>s into a <see cref="UriCollection"/>
        /// without doing a deep check.
        /// </summary>
        /// <param name="uc">The UriCollection to add the Uris to. May not be null.</param>
        /// <param name="uriManager">The UriManager instance, if available</param>
        /// <param name="uriLoader">The loaders to use</param>
        /// <param name="context">The context object</param>
        public static void AddUrisFromComponents(this UriCollection uc, UriManager? uriManager, VComponentList? uriLoader, object? context) 
        {
            if(uriLoader is null || uriLoader.Count == 0)
                return;

            // The count is read once. Elements that are not IUriLoader are skipped, and Uris are
            // appended without removing duplicates.
            for(int i = uriLoader.Count, j = 0; j < i; j++)
            {
                if (uriLoader[j] is IUriLoader loader)
                {
                    Uri[]? uris = loader.GetURIs(uriManager, context);
                    if(uris is not null)
                        uc.AddRange(uris);
                }
            }
        }

        public static UriCollection CreateUriCollection(UriManager? uriManager, VComponentList? uriLoader, object? context)
        {
            var dict = new Dictionary<Uri, List<IUriLoader>>();
            // The dictionary is passed in empty and filled by the loop below.
            UriCollection uc = new(dict);

            if (uriLoader is null || uriLoader.Count == 0)
                return uc;

            int count = uriLoader.Count;
            ArrayList hs = new(count);
            for(int i = 0; i < count; i++)
            {
                IUriLoader? loader = uriLoader[i] as IUriLoader;
                Uri[]? uris = loader?.GetURIs(uriManager, context);
                if (uris is not null)
                {
                    for (int j = 0; j < uris.Length; j++)
                    {
                        Uri uri = uris[j];
                        if (uri != default)
                        {
                            // hs keeps each distinct Uri, so uc gets one entry per Uri: if loader
                            // A returns u1 and u2 and loader B returns u2, uc holds u1 and u2.
                            if (!hs.Contains(uri))
                            {
                                hs.Add(uri);
                                uc.Add(new UriCollectionEntry(uri));
                            }

                            // Repeats still record their loader, so u2 maps to A and B. A loader
                            // that returns a Uri twice is listed twice.
                            if (!dict.TryGetValue(uri, out var list))
                                dict[uri] = list = new List<IUriLoader>();

                            // loader is not null here, because uris is only non-null when loader
                            // is.
                            list.Add(loader!);
                        }
                    }
                }
            }

            return uc;
        }
    }
}
