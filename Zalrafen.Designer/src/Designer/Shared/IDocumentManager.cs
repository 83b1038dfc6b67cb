/*
 * Tracks the open IDocument set. It opens an instance under a Uri, finds a document by Uri or by
 * instance, and closes one by Uri with an optional user query. It also passes culture changes,
 * title updates and navigation by Guid on to the documents.
 */
using System;
using Zalrafen.Kernel.IO;

namespace Zalrafen.Designer.Shared
{
  public interface IDocumentManager
  {
    Uri GetMemoryUri(string name);

    IDocument OpenDocument(object documentInstance, Uri uri);

    void OpenInExplorer(Uri uri);

    IDocument GetDocument(Uri documentUri);

    IDocument GetDocument(object documentInstance);

    bool CloseDocument(Uri documentUri, bool queryUser);

    IDocument[] Documents
    {
      get;
    }

    void NotifyCultureChanged();

    void UpdateDocumentTitles();

    bool Navigate(Guid id);
  }
}
