/*
 * Delegate for callbacks that pass a sender and an IDocument instance.
 */
using Zalrafen.Designer.Shared;

namespace Zalrafen.Designer
{
  internal delegate void DocumentEventHandler(object sender, IDocument document);
}
