/*
 * Contract for one open document: its MDI parent form, tabbed document, Uri and underlying
 * instance, together with a NeedSave flag. The host calls it to show the document, refresh its
 * editors and title, handle timer ticks, ask about auto-save, pass on culture and configuration
 * changes, and navigate to a Guid.
 */
using System;
using System.Windows.Forms;
using Zalrafen.Kernel.IO;

namespace Zalrafen.Designer.Shared
{
  public interface IDocument
  {
    Form MdiParent
    {
      get;
      set;
    }

    bool NeedSave
    {
      get;
      set;
    }

    object DocumentInstance
    {
      get;
      set;
    }

    void Show();

    void UpdateEditors();

    void OneSecondTimerElapsed();

    bool IsEmpty
    {
      get;
    }

    bool QueryAutoSaveNow(int seconds);

    void NotifyCultureChanged();

    void NotifyConfigChanged();

    void UpdateDocumentTitle();

    Uri DocumentUri
    {
      get;
      set;
    }

    VTabbedDocument TabbedDocument
    {
      get;
      set;
    }

    bool Navigate(Guid id);
  }
}
