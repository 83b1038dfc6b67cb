/*
 * Gives the compositing node no default category, since the getter always returns null.
 */
using Zalrafen.Kernel.MetaData;

namespace Zalrafen.Basics
{
    partial class CompositeVio
    {
        public string DefaultCategory { get { return null; } }
    }
}
