/*
 * Delegate for callbacks that identify a document only by its Uri.
 */
using System;
using Zalrafen.Kernel;
using Zalrafen.Kernel.IO;
using Zalrafen.Designer.Shared;

namespace Zalrafen.Designer
{
  internal delegate void DocumentHandler(object sender, Uri documentUri);
}
