using System;
using System.ComponentModel;

namespace Zalrafen.License.Names
{
    /// <summary>
    /// The resource manager that the kernel's forms and the metadata manager create for a type:
    /// it reads that type's resources as a ComponentResourceManager does.
    /// </summary>
    public class NamesComponentResourceManager : ComponentResourceManager
    {
        public NamesComponentResourceManager(Type t) : base(t)
        {
        }
    }
}
